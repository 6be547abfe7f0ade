/*
 * Adds a settable Data payload to ApiResult; ApiResult.Failure<TData> fills it with
 * default(TData).
 */
using System;

namespace LantaTix.Common
{
    public class ApiResult<TData> : ApiResult
    {
        public ApiResult()
        { }

        public ApiResult(string result, TData data, string resultCode = null, Exception error = null)
            : base(result, resultCode, error)
        {
            Data = data;
        }

        public TData Data { get; set; }
    }
}
