/*
 * Obtains a SAML assertion without user interaction by replaying a browser login. It requests the
 * service's SAML login URL for a subdomain and control plane, then follows redirects and
 * auto-submitting HTML forms, sending the given network credentials to each server that asks for
 * them. Follow carries one cookie container and the last form's fields from hop to hop. When the
 * next URL reaches the /saml/acs endpoint, the SAMLResponse field of the form that would post
 * there is returned instead of making that request. The whole chain runs on a background task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    public class SamlAuthentication
    {
        /// <summary>
        /// Follow throws when called with a count of 20, so at most 20 requests are made (counts 0
        /// through 19).
        /// </summary>
        private const int MAX_REDIRECTS = 20;
        private const string startUrlFormat = "https://{0}.{1}/saml/login?profile=active";
        private const string stopUrlFormat = "https://{0}.{1}/saml/acs";
        private readonly string _subdomain;
        private readonly string _appControlPlane;
        private readonly string _preferredSamlProvider;
        /// <summary>
        /// Defaults to WebRequest.Create when no factory is given.
        /// </summary>
        private readonly Func<string, HttpWebRequest> _webRequestFactory;

        public SamlAuthentication(string subdomain, string appControlPlane,
            Func<string, HttpWebRequest> webRequestFactory = null, string preferredSamlProvider = null)
        {
            _subdomain = subdomain;
            _appControlPlane = appControlPlane;
            _webRequestFactory = webRequestFactory ?? ((url) => (HttpWebRequest)WebRequest.Create(url));
            _preferredSamlProvider = preferredSamlProvider;
        }

        public Task<SamlAuthenticationResponse> GetSamlToken(NetworkCredential credentials)
        {
            var startUrl = string.Format(startUrlFormat, _subdomain, _appControlPlane).ToLower();
            if (!_preferredSamlProvider.IsNullOrEmpty())
            {
                startUrl = string.Format("{0}&idpentityid={1}",
                   startUrl, Uri.EscapeDataString(_preferredSamlProvider)).ToLower();
            }
           var stopUrl = string.Format(stopUrlFormat, _subdomain, _appControlPlane).ToLower();

            // Each call gets its own empty post data and cookie container, with the redirect count
            // starting at 0.
            return Task.Factory.StartNew<SamlAuthenticationResponse>(() =>
            {
                var samlToken = Follow(startUrl, stopUrl, 
                                       new Dictionary<string, List<string>>(),
                                       new CookieContainer(),
                                       credentials, 0);
                return new SamlAuthenticationResponse()
                {
                    SamlToken = samlToken,
                    Subdomain = _subdomain,
                    AppControlPlane = _appControlPlane,
                };
            });
        }

        /// <summary>
        /// Handles one hop: requests nextUrl with postData, works out the next URL and its post
        /// data, then either recurses or stops.
        /// </summary>
        private string Follow(string nextUrl, string stopUrl,
            IDictionary<string, List<string>> postData, CookieContainer cookies, NetworkCredential credentials, int numRedirects)
        {
             if (numRedirects >= MAX_REDIRECTS)
            {
                throw new Exception("Exceeded redirect limit.");
            }

            using (var resp = BuildRequest(nextUrl, postData, cookies, credentials).GetResponse())
            {
                var body = resp.GetBody();

                // Without a Location header the page is taken to be an auto-posting form, so its
                // input fields become the next POST body and its action becomes the next URL.
                // Grouping by name keeps every value of a repeated field.
                if (String.IsNullOrEmpty(resp.Headers[HttpResponseHeader.Location]))
                {
                    postData = GetFormFields(body).ToLookup(kvp => kvp.Key, kvp => kvp.Value)
                                                  .ToDictionary(pair => pair.Key, pair => pair.ToList());
                    nextUrl = GetSubmitUrlFromBody(body);
                }
                else
                {
                    // A redirect is followed as a GET, because empty post data makes BuildRequest
                    // skip the body.
                    postData = new Dictionary<string, List<string>>();
                    nextUrl = resp.Headers[HttpResponseHeader.Location];
                }

                if (!nextUrl.StartsWith("https://", ignoreCase: false, culture: CultureInfo.InvariantCulture))
                {
                    nextUrl = "https://" + resp.ResponseUri.Host + nextUrl;
                }

                // Cookies are stored against the next URL rather than the response URL, and any
                // cookie that CookieContainer rejects is skipped.
                foreach (var cookie in ParseSetCookies(resp.Headers[HttpResponseHeader.SetCookie], resp.ResponseUri.Host))
                {
                    try
                    {
                        cookies.Add(new Uri(nextUrl), cookie);
                    }
                    catch { }
                }
            }

            // Only host and path are compared, ignoring case, so a query string does not prevent a
            // match with the stop URL.
            var comparison = Uri.Compare(new Uri(nextUrl), new Uri(stopUrl), UriComponents.Host | UriComponents.Path,
                              UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase);
            if (comparison == 0)
            {
                const string samlResponseField = "SAMLResponse";
                if (postData.ContainsKey(samlResponseField))
                {
                    // If the field repeats, only its first value is returned.
                    return postData[samlResponseField][0];
                }
                else
                {
                    throw new Exception(string.Format("{0} value not found on return to /saml/acs.", samlResponseField));
                }
            }

            return Follow(nextUrl, stopUrl, postData, cookies, credentials, numRedirects + 1);
        }

        #region HTML Form Utilities
        /// <summary>
        /// Redirects are disabled so that Follow sees each Location header and can carry cookies
        /// and count hops itself. A body is written only when there is post data, so an empty
        /// dictionary makes a GET.
        /// </summary>
        private WebRequest BuildRequest(string url, IDictionary<string, List<string>> data, CookieContainer cookies, NetworkCredential credentials)
        {
            var req = _webRequestFactory(url);

            req.AllowAutoRedirect = false;
            req.CookieContainer = cookies;
            req.Credentials = credentials;
            if (data != null && data.Count > 0)
            {
                req.AddPostData(data);
            }
            return req;
        }

        /// <summary>
        /// Scans for each &lt;input tag and yields its name and value only when both attributes
        /// start before the tag's closing &gt;. The +6 and +7 skip name=" and value=", so both
        /// attributes must be double-quoted.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> GetFormFields(string html)
        {
            int inputStart = 0;
            while (true)
            {
                inputStart = html.IndexOf("<input", inputStart + 1);
                if (inputStart == -1)
                    break;
                int inputEnd = html.IndexOf(">", inputStart);

                var nameStart = html.IndexOf("name=", inputStart) + 6;
                var nameEnd = html.IndexOf("\"", nameStart);
                var name = html.Substring(nameStart, nameEnd - nameStart);

                var valueStart = html.IndexOf("value=", inputStart) + 7;
                var valueEnd = html.IndexOf("\"", valueStart);
                var value = html.Substring(valueStart, valueEnd - valueStart);

                if (nameStart < inputEnd && valueStart < inputEnd)
                {
                    yield return new KeyValuePair<string, string>(name, value);
                }
            }
        }

        /// <summary>
        /// Takes the first  action=" in the page; the +9 skips the leading space, action= and the
        /// opening quote.
        /// </summary>
        private static string GetSubmitUrlFromBody(string body)
        {
            int urlStart = body.IndexOf(" action=") + 9;
            int urlEnd = body.IndexOf("\"", urlStart);
            return body.Substring(urlStart, urlEnd - urlStart);
        }

        /// <summary>
        /// Splits a Set-Cookie header that may hold several cookies joined by commas, using a state
        /// machine over the name, the value, and then the semicolon-separated properties. A comma
        /// or the end of the header finishes a cookie. A cookie without a Domain property gets the
        /// responding host.
        /// </summary>
        private static IEnumerable<Cookie> ParseSetCookies(string setCookie, string host)
        {
            if (string.IsNullOrEmpty(setCookie))
            {
                yield break;
            }

            string cookieName = "";
            string cookieValue = "";
            var properties = new Dictionary<string, string>();
            string propertyName = "";
            string propertyValue = "";
            int startToken = 0;
            ParseCookieState parseState = ParseCookieState.CookieName;

            for (int i = 0; i < setCookie.Length; i++)
            {
                if (parseState == ParseCookieState.CookieName && setCookie[i] == '=')
                {
                    cookieName = setCookie.Substring(startToken, i - startToken).Trim();
                    parseState = ParseCookieState.CookieValue;
                    startToken = i + 1;
                }
                else if (parseState == ParseCookieState.PropertyName && setCookie[i] == '=')
                {
                    propertyName = setCookie.Substring(startToken, i - startToken).Trim();
                    parseState = ParseCookieState.PropertyValue;
                    startToken = i + 1;
                }
                else if (parseState == ParseCookieState.PropertyName && setCookie[i] == ';')
                {
                    propertyName = setCookie.Substring(startToken, i - startToken).Trim();
                    properties.Add(propertyName, "");
                    parseState = ParseCookieState.PropertyName;
                    startToken = i + 1;
                }
                else if (parseState == ParseCookieState.PropertyName && (setCookie[i] == ',' || i == setCookie.Length - 1))
                {
                    propertyName = setCookie.Substring(startToken, (setCookie[i] == ',' ? i : i + 1) - startToken).Trim();
                    properties.Add(propertyName, "");
                    parseState = ParseCookieState.CookieDone;
                    startToken = i + 1;
                }
                else if (parseState == ParseCookieState.CookieValue && setCookie[i] == ';')
                {
                    cookieValue = setCookie.Substring(startToken, i - startToken).Trim();
                    parseState = ParseCookieState.PropertyName;
                    startToken = i + 1;
                }
                else if (parseState == ParseCookieState.CookieValue && (setCookie[i] == ',' || i == setCookie.Length - 1))
                {
                    cookieValue = setCookie.Substring(startToken, (setCookie[i] == ',' ? i : i + 1) - startToken).Trim();
                    parseState = ParseCookieState.CookieDone;
                    startToken = i + 1;
                }
                else if (parseState == ParseCookieState.PropertyValue && setCookie[i] == ';')
                {
                    propertyValue = setCookie.Substring(startToken, i - startToken).Trim();
                    properties.Add(propertyName, propertyValue);
                    parseState = ParseCookieState.PropertyName;
                    startToken = i + 1;
                }
                else if (parseState == ParseCookieState.PropertyValue && (setCookie[i] == ',' && (propertyName.ToLower() != "expires" || (i - startToken) >= 4) || i == setCookie.Length - 1))
                {
                    propertyValue = setCookie.Substring(startToken, (setCookie[i] == ',' ? i : i + 1) - startToken).Trim();
                    properties.Add(propertyName, propertyValue);
                    parseState = ParseCookieState.CookieDone;
                    startToken = i + 1;
                }

                if (parseState == ParseCookieState.CookieDone)
                {
                    Cookie cookie = null;
                    try
                    {
                        cookie = new Cookie(cookieName, cookieValue);
                        foreach (var kvp in properties)
                        {
                            switch (kvp.Key.ToLower())
                            {
                                case "path":
                                    cookie.Path = kvp.Value;
                                    break;
                                case "secure":
                                    cookie.Secure = true;
                                    break;
                                case "httponly":
                                    cookie.HttpOnly = true;
                                    break;
                                case "domain":
                                    // A leading dot is removed, so .h.example is stored as
                                    // h.example.
                                    cookie.Domain = kvp.Value.TrimStart('.');
                                    break;
                                case "expires":
                                    cookie.Expires = DateTime.Parse(kvp.Value);
                                    break;
                            }
                        }
                        if (string.IsNullOrEmpty(cookie.Domain))
                        {
                            cookie.Domain = host;
                        }
                    }
                    catch { }

                    // If the Cookie constructor throws, cookie stays null and nothing is yielded.
                    // The properties are cleared for the next cookie in either case.
                    if (cookie != null) yield return cookie;
                    properties.Clear();
                    parseState = ParseCookieState.CookieName;
                }
            }
        }

        enum ParseCookieState
        {
            CookieName,
            CookieValue,
            PropertyName,
            PropertyValue,
            CookieDone,
        }
        #endregion
    }

    /// <summary>
    /// Carries the assertion together with the subdomain and control plane it was requested for,
    /// which the token exchange sends back.
    /// </summary>
    public class SamlAuthenticationResponse
    {
        public string SamlToken { get; set; }
        public string Subdomain { get; set; }
        public string AppControlPlane { get; set; }
    }
}
