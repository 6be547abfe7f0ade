/*
 * Extends ApiResult1 with a typed result that the success constructors require to be non-null; the
 * failure constructors leave Result null.
 */
using System;

namespace LantaTix.Common
{
    public class ApiResult1<T> : ApiResult1
        where T : class
    {
        private readonly T result;
        
        /// <summary>
        /// Chains to the parameterless base constructor, so Response stays null while IsSuccess is
        /// true.
        /// </summary>
        public ApiResult1(T result)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            this.result = result;
        }

        public ApiResult1(ApiResponse1 response, T result)
            : base(response)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            this.result = result;
        }

        public ApiResult1(ApiResponse1 response, string errorTag)
            : base(response, errorTag)
        { }

        public ApiResult1(Exception exception, string errorTag)
            : base(exception, errorTag)
        { }

        public T Result => result;
    }
}
