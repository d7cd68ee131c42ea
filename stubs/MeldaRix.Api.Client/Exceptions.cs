// Stand-in for the maker's cloud SDK: the exceptions a failed request raises.
using System;
using System.Net;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Api.Client.Exceptions
{
    public class ODataExceptionMessage
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// An error answer of the API, with its HTTP status.
    /// </summary>
    public class ODataException : Exception
    {
        public ODataException(HttpStatusCode code, string message) : base(message)
        {
            Code = code;
            ODataExceptionMessage = new ODataExceptionMessage { Message = message };
        }

        public HttpStatusCode Code { get; }
        public ODataExceptionMessage ODataExceptionMessage { get; }
        public SafeEnum<ExceptionReason> ExceptionReason { get; set; } = new SafeEnum<ExceptionReason>();
    }

    /// <summary>
    /// The request was refused for want of valid credentials (HTTP 401).
    /// </summary>
    public class WebAuthenticationException : Exception
    {
        public WebAuthenticationException(Uri requestUri) : base("Authentication failed for " + requestUri)
        {
            RequestUri = requestUri;
        }

        public Uri RequestUri { get; }
    }

    public class EntityNotFoundException : Exception
    {
    }

    public class InvalidApiResponseException : Exception
    {
        public InvalidApiResponseException(HttpStatusCode statusCode, string message, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    public enum UploadStatusCode
    {
        Unknown,
        Cancelled
    }

    public class UploadException : Exception
    {
        public UploadException(string message, UploadStatusCode statusCode, Exception innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode? HttpStatusCode { get; set; }
        public UploadStatusCode StatusCode { get; }
    }

    public class ProxyAuthenticationException : Exception
    {
    }

    public class HttpsExpectedException : Exception
    {
        public Uri RedirectUri { get; set; }
    }
}
