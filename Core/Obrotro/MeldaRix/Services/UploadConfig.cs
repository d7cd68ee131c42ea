/*
 * Bundles threaded upload settings with a factory that builds an HttpClient from credentials and
 * cookies; both stay null until set.
 */
using System;
using System.Net;
using System.Net.Http;
using MeldaRix.Api.Client.Credentials;

namespace Obrotro.MeldaRix.Services;

public class UploadConfig
{
    public ThreadedUploadParameters ThreadedUploadParams { get; set; }

    public Func<ICredentialCache, CookieContainer, HttpClient> HttpClientFactory { get; set; }
}
