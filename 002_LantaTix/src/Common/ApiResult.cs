/*
 * Result wrapper with a string outcome, an optional result code and an optional exception; the
 * static helpers build "OK" successes and "ERROR" failures, the generic ones returning
 * ApiResult<TData> with data.
 */
using System;

namespace LantaTix.Common
{
    public class ApiResult
    {
        public ApiResult()
        { }

        public ApiResult(string result, string resultCode = null, Exception error = null)
        {
            Result = result;
            ResultCode = resultCode;
            Error = error;
        }

        public string Result { get; set; }

        public string ResultCode { get; set; }
        
        public Exception Error { get; private set; }

        /// <summary>
        /// Exact, case-sensitive match on "OK"; the parameterless constructor leaves Result null,
        /// so such a result counts as failed.
        /// </summary>
        public bool IsSuccess => (Result == "OK");

        public static ApiResult Success() => new ApiResult("OK");
        
        public static ApiResult<TData> Success<TData>(TData data) => new ApiResult<TData>("OK", data);
        
        /// <summary>
        /// The error tag is stored as ResultCode.
        /// </summary>
        public static ApiResult Failure(string errorTag, Exception error = null) => new ApiResult("ERROR", errorTag, error);
    
        public static ApiResult<TData> Failure<TData>(string errorTag, Exception error = null) => new ApiResult<TData>("ERROR", default, errorTag, error);
    }
}
