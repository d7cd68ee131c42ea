/*
 * Signs request parameters by hashing a shared secret together with the values using SHA-1, as
 * reported by Name. Hash joins the secret and each value with colons, encodes the result as UTF-8
 * and returns lowercase hex. Verify recomputes that hash and compares the strings exactly.
 */
using System.Security.Cryptography;
using System.Text;

namespace Obrotro.MeldaRix.Sync.Authentication
{
    internal class ParameterHash : IHashAlgorithm
    {
        private string sharedSecret;
        public string Name
        {
            get
            {
                return "SHA1";
            }
        }

        public ParameterHash(string sharedSecret)
        {
            this.sharedSecret = sharedSecret;
        }

        /// <summary>
        /// For example, with secret k, Hash(a, b) hashes k:a:b, and with no values it hashes the
        /// secret alone, so the order of values matters.
        /// </summary>
        public string Hash(params string[] values)
        {
            StringBuilder b = new StringBuilder();
            b.Append(sharedSecret);
            foreach (var val in values)
            {
                b.Append(":");
                b.Append(val);
            }
            return GetSha1String(b.ToString());
        }

        public bool Verify(string authToken, params string[] parameters)
        {
            var expectedhash = Hash(parameters);
            return authToken == expectedhash;
        }

        #region Hashing helpers
        /// <summary>
        /// x2 gives two lowercase digits per byte, so a 20-byte SHA-1 becomes 40 characters.
        /// </summary>
        static string GetHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();

            foreach (byte b in data)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        static byte[] GetSha1Bytes(byte[] data)
        {
            return SHA1.Create().ComputeHash(data);
        }
        static byte[] GetSha1Bytes(string data)
        {
            return GetSha1Bytes(Encoding.UTF8.GetBytes(data));
        }
        static string GetSha1String(byte[] data)
        {
            return GetHexString(GetSha1Bytes(data));
        }
        static string GetSha1String(string data)
        {
            return GetSha1String(Encoding.UTF8.GetBytes(data));
        }

        #endregion
    }
}
