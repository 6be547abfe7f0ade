/*
 * Result type where success means no error tag: it may carry the ApiResponse1 that was received,
 * or an exception caught instead, plus a tag naming the failure. The failure constructors reject
 * null arguments, so any result with a tag also holds either a response or an exception.
 */
using System;

namespace LantaTix.Common
{
    public class ApiResult1
    {
        private readonly Exception exception;
        private readonly ApiResponse1 response;
        private readonly string errorTag;

        /// <summary>
        /// Sets neither response nor tag, so IsSuccess is true.
        /// </summary>
        public ApiResult1()
        { }

        public ApiResult1(ApiResponse1 response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            this.response = response;
        }

        /// <summary>
        /// A response was received but is treated as a failure under the given tag.
        /// </summary>
        public ApiResult1(ApiResponse1 response, string errorTag)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            if (errorTag == null) throw new ArgumentNullException(nameof(errorTag));
            this.response = response;
            this.errorTag = errorTag;
        }

        public ApiResult1(Exception exception, string errorTag)
        {
            if (exception == null) throw new ArgumentNullException(nameof(exception));
            if (errorTag == null) throw new ArgumentNullException(nameof(errorTag));
            this.exception = exception;
            this.errorTag = errorTag;
        }
        
        public ApiResponse1 Response => response;
        
        public Exception Exception => exception;
        
        public string ErrorTag => errorTag;
        
        public bool IsSuccess => (errorTag == null);
    }
}
