/*
 * Pairs an ApiError with an optional value, and IsError is true for any code other than None. The
 * static Success and Err factories set Error and Value, whose setters are not public, so callers
 * build responses only through them. Err<T> leaves Value at default(T).
 */
namespace Obrotro.MeldaRix.ApiV3
{
    public class ApiResponse
    {
        public ApiError Error { get; protected set; }
        public bool IsError { get { return Error.Code != ApiErrorCode.None; } }

        public static ApiResponse Success()
        {
            return new ApiResponse
            {
                Error = ApiError.None
            };
        }

        public static ApiResponse<T> Success<T>(T val)
        {
            return ApiResponse<T>.Success(val);
        }

        public static ApiResponse Err(ApiError err)
        {
            return new ApiResponse
            {
                Error = err
            };
        }

        public static ApiResponse<T> Err<T>(ApiError err)
        {
            return new ApiResponse<T>
            {
                Error = err
            };
        }
    }

    public class ApiResponse<T> : ApiResponse
    {
        public T Value { get; private set; }

        /// <summary>
        /// The new modifier hides the base Success(). Success&lt;T&gt; on the base class forwards
        /// here.
        /// </summary>
        public static new ApiResponse<T> Success(T val)
        {
            return new ApiResponse<T>
            {
                Value = val,
                Error = ApiError.None
            };
        }
    }
}
