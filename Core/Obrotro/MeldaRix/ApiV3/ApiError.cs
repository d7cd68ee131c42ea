/*
 * A value type describing an API failure. A code of None means success, and every copy of the
 * struct is independent.
 */
using System;

namespace Obrotro.MeldaRix.ApiV3
{
    public struct ApiError
    {
        public static ApiError None
        {
            get { return new ApiError { Code = ApiErrorCode.None }; }
        }

        public ApiErrorCode Code;
        public string Message;
        public Exception InnerException;

        public string CodeString { get { return Code.ToString(); } }
    }
}
