using System.Collections.Generic;
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls.Anonymous
{
    /// <summary>
    /// Lists out the sso information in datatypes ready for the Sync lib
    /// </summary>
    public class GetSsoInfoResponse
    {
        /// <summary>
        /// Received directly from ApiV3
        /// </summary>
        public string AppControlPlane { get; internal set; }

        /// <summary>
        /// Received directly from ApiV3
        /// </summary>
        public string ApiControlPlane { get; internal set; }

        /// <summary>
        /// Jumbled list of sso, also including Forms (no SSO) providers
        /// </summary>
        public IList<GetSsoInfoResponseItem> SsoEntries { get; internal set; }
    }

    /// <summary>
    /// The sso (or forms) information that ApiV3 has provided us.
    /// </summary>
    public class GetSsoInfoResponseItem
    {
        /// <summary>
        /// The protocol we map to.
        /// </summary>
        public SfAuthenticationType AuthType { get; internal set; }

        /// <summary>
        /// e.g. 'saml-adfs2010'
        /// </summary>
        public string AuthTypeRaw { get; internal set; }

        /// <summary>
        /// The url of the entry.
        /// </summary>
        public string Url { get; internal set; }
    }
}
