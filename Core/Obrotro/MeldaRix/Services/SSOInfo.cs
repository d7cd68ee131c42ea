/*
 * Pairs an SSO method name with a properties dictionary; the constructor does not parse the
 * serialized argument but stores it whole under the single key "url".
 */
using System.Collections.Generic;

namespace Obrotro.MeldaRix.Services;

public class SSOInfo
{
    public string SSOMethod { get; private set; }
    public IDictionary<string, string> Properties { get; private set; }

    public SSOInfo(string ssoMethod, string serializedProperties)
    {
        SSOMethod = ssoMethod;
        Properties = new Dictionary<string, string>();
        Properties.Add("url", serializedProperties);
    }
}
