using System.Net;
using JalvaRa.API;

namespace JalvaRa.Network
{
    /// <summary>
    /// Web requests of the client, with its user agent and proxy.
    /// </summary>
    public static class HttpWebRequestFactory
    {
        private static string _userAgentVersion;

        /// <summary>
        /// A version added to the user agent of later requests.
        /// </summary>
        public static void SetUserAgentVersionString(string version)
        {
            _userAgentVersion = version;
        }

        public static HttpWebRequest CreateWebRequest(string url, CookieContainer cookies, bool enableCookies)
        {
            var request = WebRequest.CreateHttp(url);
            request.UserAgent = string.IsNullOrEmpty(_userAgentVersion) ? Tool.GetUserAgentString() : Tool.GetUserAgentString() + " " + _userAgentVersion;
            request.Proxy = new ProxyConfiguration().GetProxy();
            if (enableCookies)
            {
                request.CookieContainer = cookies ?? new CookieContainer();
            }

            return request;
        }
    }
}
