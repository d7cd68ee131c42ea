/*
 * Translates exceptions thrown by API calls into ApiError values, so nothing is rethrown.
 * HandleApiException tests the type in a fixed order, unwraps AggregateException recursively, and
 * hands web, HTTP, OData and HTTPS-redirect cases to helpers. Status codes pass through
 * HandleErrorHttpStatus, whose results carry only a Code, so callers add Message and
 * InnerException afterwards. The base URI given at construction is used only to decide which of
 * two codes an authentication failure gets.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

using Newtonsoft.Json;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;

namespace Obrotro.MeldaRix.ApiV3
{
    internal class ExceptionMapper
    {
        /// <summary>
        /// Must be non-null whenever a WebAuthenticationException is mapped, because
        /// IsSfApiControlPlane reads its Host.
        /// </summary>
        private Uri _sfClientBaseUri;

        public ExceptionMapper(Uri sfClientBaseUri)
        {
            _sfClientBaseUri = sfClientBaseUri;
        }

        public ApiError HandleApiException(Exception ex)
        {
            // Null maps to Unknown with no message or inner exception. This happens when an
            // AggregateException has no inner exceptions. Branches are tested in order, so an
            // exception that derives from an earlier-tested type gets that earlier mapping.
            if (ex == null)
            {
                return new ApiError {Code = ApiErrorCode.Unknown };
            }

            else if (ex is System.TimeoutException)
            {
                return new ApiError
                {
                    Code = ApiErrorCode.NetworkError,
                    InnerException = ex
                };
            }

            else if (ex is AggregateException)
            {
                var aggregateEx = ex as AggregateException;
                // Only the first inner exception is mapped and any others are dropped. Nested
                // aggregates unwrap through the recursion.
                return HandleApiException(aggregateEx.InnerException);
            }

            else if (ex is SocketException)
            {
                return new ApiError
                {
                    Code = ApiErrorCode.NetworkError,
                    InnerException = ex
                };
            }
            else if (ex is WebException)
            {
                var webEx = ex as WebException;
                return HandleWebException(webEx);
            }

            else if (ex is HttpRequestException)
            {
                var httpEx = ex as HttpRequestException;
                return HandleHttpRequestException(httpEx);
            }

            else if (ex is ODataException)
            {
                var odataEx = ex as ODataException;
                return HandleODataException(odataEx);
            }

            else if (ex is WebAuthenticationException)
            {
                // Control-plane detection compares hosts only, ignoring case, scheme, port and
                // path.
                var webAuthEx = ex as WebAuthenticationException;

                // the call we were trying to make was to our Control Plane so it must have been an AuthEp
                // related failure, this can happen when we are using locally stored AuthEp but it has expired
                if (IsSfApiControlPlane(webAuthEx.RequestUri))
                {

                    return new ApiError()
                    {
                        Code = ApiErrorCode.AuthEpNeeded,
                        InnerException = webAuthEx
                    };

                }

                // if the call was not to our Control Plane but we received WebAuthenticationException, 
                // it might be a OAuthEp related issue, when user did not granted meldarix offline access 
                // to access his/her account when customer has SAML authentication enabled
                return new ApiError()
                {
                    Code = ApiErrorCode.OAuthNeeded,
                    InnerException = webAuthEx
                };
            }

            else if (ex is ProxyAuthenticationException)
            {
                var proxyAuthEx = ex as ProxyAuthenticationException;
                return new ApiError
                {
                    Code = ApiErrorCode.ProxyAuthFailed,
                    InnerException = proxyAuthEx
                };
            }

            else if (ex is EntityNotFoundException)
            {
                var notFoundEx = ex as EntityNotFoundException;
                return new ApiError
                {
                    Code = ApiErrorCode.notfound,
                    InnerException = notFoundEx
                };
            }

            else if (ex is InvalidApiResponseException)
            {
                var invalidApiResponseException = ex as InvalidApiResponseException;

                // A response body that failed to parse as JSON becomes PlatformError whatever its
                // status code was.
                if (invalidApiResponseException.InnerException is JsonException)
                {
                    return new ApiError
                    {
                        Code = ApiErrorCode.PlatformError,
                        InnerException = invalidApiResponseException.InnerException
                    };
                }

                // Otherwise the status decides the code. The wrapper's inner exception is kept
                // rather than the wrapper itself, so InnerException may be null.
                var error = HandleErrorHttpStatus(invalidApiResponseException.StatusCode);
                error.InnerException = invalidApiResponseException.InnerException;
                return error;
            }
            else if (ex is UploadException)
            {
                var uploadException = ex as UploadException;

                // The status code is checked before cancellation, so a cancelled upload that also
                // carries an HTTP status is mapped by that status, not as CancellationRequested.
                if(uploadException.HttpStatusCode != null)
                {
                    var error = HandleErrorHttpStatus(uploadException.HttpStatusCode.Value);
                    error.InnerException = uploadException.InnerException ?? uploadException;
                    return error;
                }

                else if(uploadException.InnerException is HttpRequestException)
                {
                    var httpEx = uploadException.InnerException as HttpRequestException;
                    return HandleHttpRequestException(httpEx);
                }

                else if(uploadException.InnerException is ODataException)
                {
                    var odataEx = uploadException.InnerException as ODataException;
                    return HandleODataException(odataEx);
                }
                else if(uploadException.StatusCode == UploadStatusCode.Cancelled)
                {
                    return new ApiError()
                    {
                        Code = ApiErrorCode.CancellationRequested,
                        Message = uploadException.Message,
                        InnerException = uploadException.InnerException ?? uploadException
                    };
                }

                // Upload failures matching none of the checks above become PlatformError with no
                // Message.
                return new ApiError
                {
                    Code = ApiErrorCode.PlatformError,
                    InnerException = uploadException
                };
            }
            else if (ex is HttpsExpectedException)
            {
                var httpsExpected = (HttpsExpectedException)ex;
                return HandleHttpsExpectedException(httpsExpected);
            }

            else
            {
                // Unrecognised exception types keep their own message so the detail is not lost.
                return new ApiError
                {
                    Code = ApiErrorCode.Unknown,
                    Message = ex.Message,
                    InnerException = ex
                };
            }
        }

        private ApiError HandleHttpsExpectedException(HttpsExpectedException httpsExpected)
        {
            // RedirectUri is followed directly by the URI with no separator, then a comma and the
            // exception message.
            return new ApiError
            {
                Code = ApiErrorCode.Unknown,
                InnerException = httpsExpected,
                Message = string.Format("RedirectUri{0}, {1}", httpsExpected.RedirectUri, httpsExpected.Message),
            };
        }

        private ApiError HandleODataException(ODataException odataEx)
        {
            // The OData status code picks the base error. The server-supplied message is preferred
            // over the exception's own Message when it is present.
            var error = HandleErrorHttpStatus(odataEx.Code);
            error.Message = odataEx.ODataExceptionMessage != null ? odataEx.ODataExceptionMessage.Message : odataEx.Message;
            error.InnerException = odataEx;

            // Only AccountMaintenance replaces the status-derived code. For example, a 503 with
            // that reason becomes AccountMaintenance instead of ServiceUnavailable, and any other
            // reason keeps the status mapping.
            if (odataEx.ExceptionReason.Enum.HasValue)
            {
                var exceptionReason = odataEx.ExceptionReason.Enum.Value;

                switch (exceptionReason)
                {
                    case global::MeldaRix.Api.Client.Models.ExceptionReason.AccountMaintenance:
                        error.Code = ApiErrorCode.AccountMaintenance;
                        break;
                }
            }

            return error;
        }

        private ApiError HandleWebException(WebException webEx)
        {
            // A placeholder that both branches overwrite.
            ApiError error = ApiError.None;

            // The type test also rules out null. A missing or non-HTTP response means the server
            // never returned a status, so the result is NetworkError.
            if (webEx.Response != null && webEx.Response is HttpWebResponse)
            {
                var httpRes = webEx.Response as HttpWebResponse;
                error = HandleErrorHttpStatus(httpRes.StatusCode);
            }
            else
            {
                error = new ApiError
                {
                    Code = ApiErrorCode.NetworkError
                };
            }

            // Both kinds of result get the WebException's message and the exception itself, since
            // the status mapping sets neither.
            error.Message = webEx.Message;
            error.InnerException = webEx;

            return error;
        }

        private ApiError HandleHttpRequestException(HttpRequestException httpEx)
        {
            // A wrapped WebException is mapped by its HTTP response when one exists. Every other
            // HttpRequestException becomes NetworkError.
            if (httpEx.InnerException is WebException)
            {
                var webEx = httpEx.InnerException as WebException;
                return HandleWebException(webEx);
            }

            return new ApiError
            {
                Code = ApiErrorCode.NetworkError,
                InnerException = httpEx
            };
        }


        /// <summary>
        /// Each listed status maps to exactly one code. Every other value, including success codes
        /// and 400, falls through to Unknown.
        /// </summary>
        private ApiError HandleErrorHttpStatus(HttpStatusCode code)
        {
            switch (code)
            {
                case HttpStatusCode.InternalServerError:
                    {
                        return new ApiError { Code = ApiErrorCode.PlatformError };
                    }
                case HttpStatusCode.Forbidden:
                    {
                        return new ApiError { Code = ApiErrorCode.AccessDenied };
                    }
                case HttpStatusCode.MethodNotAllowed:
                    {
                        return new ApiError { Code = ApiErrorCode.MethodNotAllowed };
                    }
                case HttpStatusCode.NotFound:
                    {
                        return new ApiError { Code = ApiErrorCode.notfound };
                    }
                case HttpStatusCode.Unauthorized:
                    {
                        return new ApiError { Code = ApiErrorCode.AuthFailed };
                    }
                case HttpStatusCode.Conflict:
                    {
                        return new ApiError { Code = ApiErrorCode.Conflict };
                    }
                case HttpStatusCode.RequestEntityTooLarge:
                    {
                        return new ApiError { Code = ApiErrorCode.FileExceedsMaxSize };
                    }
                case HttpStatusCode.ServiceUnavailable:
                    {
                        return new ApiError { Code = ApiErrorCode.ServiceUnavailable };
                    }
            }

            return new ApiError { Code = ApiErrorCode.Unknown };
        }

        private bool IsSfApiControlPlane(Uri requestUri)
        {
            // A null requestUri would throw here, so the caller must supply the request URI of the
            // failed call.
            return string.Equals(_sfClientBaseUri.Host, requestUri.Host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
