// Stand-in for the account's web site (https://<subdomain>.<tld>), a server that can't be had
// here: the one page this tree calls, rest/getloginurl.aspx?authid=<authid> (007
// SyncEngineService.GetFolderUrl). For the AuthId of a session in the local cloud store
// ($MELDARIX_CLOUD) it answers one line, the user's sign-in address on the site with a query that
// the engine extends; for an unknown or ended AuthId a line that starts "ERROR:". Anything else
// gets 404.
//
// The program reaches the site by its host name through its proxy setting: the stand-in listens
// on this machine at the port given as its first argument (0: any free one) as that proxy, takes
// "CONNECT <host>:443" and answers over TLS with a certificate for the host that it makes itself
// and keeps in the folder given as its second argument (<host>.pem, which
// "cert-sync --user <host>.pem" makes Mono trust, and <host>.pfx with its key). At its start it
// makes the certificate of the account's site and prints the proxy's address and that file.
//
//     mono WebSite.exe <port> <certificate folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MeldaRix.Api.Client.LocalCloud;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace MeldaRix.WebSite
{
    internal static class Program
    {
        private const string LoginUrlPage = "/rest/getloginurl.aspx";
        private const string PfxPassword = "WebSite";

        private static readonly object CertificateLock = new object();
        private static string _certificateFolder;
        private static CloudStore _store;
        private static string _siteHost;

        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono WebSite.exe <port> <certificate folder>");
                return 2;
            }

            _certificateFolder = Directory.CreateDirectory(args[1]).FullName;
            _store = CloudStore.Open();
            var account = _store.Account;
            _siteHost = account.Subdomain + "." + account.ControlPlane;
            CertificateFor(_siteHost);
            var address = Dns.GetHostAddresses("localhost").First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var listener = new TcpListener(address, port);
            listener.Start();
            Console.WriteLine("Proxy: http://localhost:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.WriteLine("Certificate of {0}: {1}", _siteHost, Path.Combine(_certificateFolder, _siteHost + ".pem"));
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// One connection to the proxy: a CONNECT, then one request over TLS to that host.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var connect = ReadHead(stream)[0].Split(' ');
                    if (connect[0] != "CONNECT" || connect.Length < 2)
                    {
                        Respond(stream, "404 Not Found", string.Empty);
                        return;
                    }

                    var host = connect[1].Split(':')[0];
                    Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                    using (var tls = new SslStream(stream))
                    {
                        tls.AuthenticateAsServer(CertificateFor(host), false, SslProtocols.Tls12, false);
                        var request = ReadHead(tls)[0].Split(' ');
                        string line;
                        if (request[0] == "GET" && request.Length > 1 && string.Equals(host, _siteHost, StringComparison.OrdinalIgnoreCase)
                            && TryLoginUrl(host, request[1], out line))
                        {
                            Respond(tls, "200 OK", line + "\r\n");
                        }
                        else
                        {
                            Respond(tls, "404 Not Found", string.Empty);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// The line of the sign-in page for target, or false for another page.
        /// </summary>
        private static bool TryLoginUrl(string host, string target, out string line)
        {
            var parts = target.Split(new[] { '?' }, 2);
            line = null;
            if (parts[0] != LoginUrlPage)
            {
                return false;
            }

            var authId = (parts.Length > 1 ? parts[1] : string.Empty).Split('&')
                .Where(p => p.StartsWith("authid=", StringComparison.Ordinal))
                .Select(p => Uri.UnescapeDataString(p.Substring("authid=".Length))).FirstOrDefault();
            var userName = string.IsNullOrEmpty(authId) ? null : _store.SessionUserName(authId);
            line = userName == null
                ? "ERROR: no session for this authid"
                : string.Format("https://{0}/login.aspx?username={1}&authid={2}", host, Uri.EscapeDataString(userName), Uri.EscapeDataString(authId));
            return true;
        }

        /// <summary>
        /// The certificate of host, with its key, from the folder: made and written there the
        /// first time, with BouncyCastle, as CertificateRequest is not supported by Mono 6.8.
        /// </summary>
        private static X509Certificate2 CertificateFor(string host)
        {
            lock (CertificateLock)
            {
                var pfx = Path.Combine(_certificateFolder, host + ".pfx");
                if (!File.Exists(pfx))
                {
                    using (var key = new RSACryptoServiceProvider(2048))
                    {
                        var keys = DotNetUtilities.GetRsaKeyPair(key);
                        var name = new X509Name("CN=" + host);
                        var generator = new X509V3CertificateGenerator();
                        generator.SetSerialNumber(new BigInteger(1, Guid.NewGuid().ToByteArray()));
                        generator.SetIssuerDN(name);
                        generator.SetSubjectDN(name);
                        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                        generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
                        generator.SetPublicKey(keys.Public);
                        generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, host)));
                        var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private)).GetEncoded();
                        File.WriteAllText(Path.Combine(_certificateFolder, host + ".pem"), "-----BEGIN CERTIFICATE-----\n"
                            + Convert.ToBase64String(certificate, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
                        using (var withKey = new X509Certificate2(certificate).CopyWithPrivateKey(key))
                        {
                            File.WriteAllBytes(pfx, withKey.Export(X509ContentType.Pfx, PfxPassword));
                        }
                    }
                }

                return new X509Certificate2(pfx, PfxPassword);
            }
        }

        /// <summary>
        /// The lines of a request's head, read up to the blank line.
        /// </summary>
        private static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                var b = stream.ReadByte();
                if (b < 0)
                {
                    break;
                }

                head.Append((char)b);
            }

            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
        }

        private static void Respond(Stream stream, string status, string body)
        {
            Write(stream, string.Format("HTTP/1.1 {0}\r\nContent-Type: text/plain\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n{2}",
                status, Encoding.UTF8.GetByteCount(body), body));
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
