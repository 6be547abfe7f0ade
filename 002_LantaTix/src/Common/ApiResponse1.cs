/*
 * Immutable outcome of a request: a numeric response code and message plus either a text payload,
 * a byte payload or a caught exception, each set by its own constructor. IsValidString and
 * IsValidBytes tell a caller whether the code is below 300 and the matching payload is present.
 */
using System;

namespace LantaTix.Common
{
    public class ApiResponse1
    {
        private readonly int responseCode;
        private readonly string responseMessage;
        private readonly string payloadAsString;
        private readonly byte[] payloadAsBytes;
        private readonly Exception exception;

        public ApiResponse1(int responseCode, string responseMessage, string payload)
        {
            this.responseCode = responseCode;
            this.responseMessage = responseMessage;
            this.payloadAsString = payload;
        }

        public ApiResponse1(int responseCode, string responseMessage, byte[] payload)
        {
            this.responseCode = responseCode;
            this.responseMessage = responseMessage;
            this.payloadAsBytes = payload;
        }
        
        /// <summary>
        /// An exception result reports code 0 and the exception's message and sets no payload, so
        /// both validity checks return false even though 0 is below 300.
        /// </summary>
        public ApiResponse1(Exception exception)
        {
            if (exception == null) throw new ArgumentNullException(nameof(exception));

            this.exception = exception;
            this.responseCode = 0;
            this.responseMessage = exception.Message;
        }
        
        public int ResponseCode => responseCode;
        
        public string ResponseMessage => responseMessage;
        
        public string PayloadAsString => payloadAsString;
        
        public byte[] PayloadAsBytes => payloadAsBytes;

        public Exception Exception => exception;

        /// <summary>
        /// Only an upper bound is checked, so any code under 300 passes; a string payload fails
        /// IsValidBytes because the byte field stays null.
        /// </summary>
        public bool IsValidString => (responseCode < 300 && payloadAsString != null);
        
        public bool IsValidBytes => (responseCode < 300 && payloadAsBytes != null);
    }
}
