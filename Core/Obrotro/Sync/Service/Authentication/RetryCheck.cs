/*
 * Decides whether a failed API call should be retried. An exception qualifies only when three
 * conditions hold. It must be one of the listed network or OData types. Its HTTP status, when one
 * can be found, must be 500 or 503. Fewer than three earlier attempts must have been made. Callers
 * pass the count of earlier attempts and recurse with it incremented.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using MeldaRix.Api.Client.Exceptions;
using JalvaRa.Diagnostics;

namespace Obrotro.Sync.Service.Authentication
{
    internal static class RetryCheck
    {
        private const int REFRESH_RETRY_ATTEMPTS = 3;

        /// <summary>
        /// For example, a SocketException yields no status, so counts 0 to 2 return true and 3
        /// returns false; a WebException carrying a 404 response returns false at once.
        /// </summary>
        public static bool ShouldRetry(Exception exceptionReturned, int attempts)
        {
            if (IsExceptionToBeRetried(exceptionReturned))
            {
                var statusCode = GetStatusCode(exceptionReturned);
                if (statusCode == null || IsStatusCodeToBeRetried(statusCode))
                {
                    return AreThereStillAttempts(attempts);
                }
            }
            return false;
        }

        /// <summary>
        /// Determines if an exception should be retried
        /// </summary>
        /// <param name="exceptionReturned">Exception to check</param>
        /// <returns>True if the exception should be retried, otherwise false</returns>
        private static bool IsExceptionToBeRetried(Exception exceptionReturned)
        {
            return exceptionReturned is WebException
                   || exceptionReturned is TimeoutException
                   || exceptionReturned is SocketException
                   || exceptionReturned is ODataException //need access to http status code
                   || exceptionReturned is HttpRequestException;
        }

        /// <summary>
        /// Checks if a status code is to be retried
        /// </summary>
        /// <param name="statusCode"></param>
        /// <returns>True if the status code is to be retried, otherwise false</returns>
        private static bool IsStatusCodeToBeRetried(HttpStatusCode? statusCode)
        {
            return (statusCode == HttpStatusCode.InternalServerError
                    || statusCode == HttpStatusCode.ServiceUnavailable);
        }

        private static bool AreThereStillAttempts(int attempts)
        {
            if (attempts >= REFRESH_RETRY_ATTEMPTS)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the status from the exception's own code for OData, from the inner exception for
        /// HttpRequestException, and from the exception itself otherwise. ShouldRetry treats a null
        /// result as retryable; a null comes from a missing HTTP response or a non-web inner
        /// exception.
        /// </summary>
        private static HttpStatusCode? GetStatusCode(Exception exception)
        {
            HttpStatusCode? statusCode;
            if (exception is ODataException)
            {
                statusCode = ((ODataException)exception).Code;
            }
            else if (exception is HttpRequestException)
            {
                statusCode = GetStatusCodeIfWebException(exception.InnerException);
            }
            else
            {
                statusCode = GetStatusCodeIfWebException(exception);
            }

            return statusCode;
        }

        /// <summary>
        /// Null unless the exception is a WebException whose response is an HttpWebResponse; the
        /// null-conditional also covers a null exception.
        /// </summary>
        private static HttpStatusCode? GetStatusCodeIfWebException(Exception exception)
        {
            HttpStatusCode? statusCode = null;
            var we = exception as WebException;
            if (we?.Response is HttpWebResponse)
            {
                statusCode = ((HttpWebResponse)we.Response).StatusCode;
            }
            return statusCode;
        }
    }
}
