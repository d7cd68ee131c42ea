namespace JalvaRa.Utils
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Parameter hashing utility.
    /// </summary>
    public static class ParameterHash
    {
        /// <summary>
        /// Generate hash of provided parameters.
        /// </summary>
        /// <param name="sharedSecret">A shared secret that should be known to both the producer and consumer of the parameters.</param>
        /// <param name="parameters">Parameters.</param>
        /// <returns>Hash value over the provided parameters.</returns>
        public static string Generate(string sharedSecret, params string[] parameters)
        {
            // The input is the secret followed by ':' and each parameter, so secret "s" with "a"
            // and "b" hashes "s:a:b". With no parameters only the secret is hashed. The result is
            // 40 lowercase hex chars.
            var sb = new StringBuilder();
            sb.Append(sharedSecret);
            foreach (var param in parameters)
            {
                sb.Append(":");
                sb.Append(param);
            }

            return GetSha1String(sb.ToString());
        }

        /// <summary>
        /// Verify parameters.
        /// </summary>
        /// <param name="authToken">Token to check against.</param>
        /// <param name="sharedSecret">Shared secret to generate new hash against.</param>
        /// <param name="parameters">Parameters of hash.</param>
        /// <returns>True for verified otherwise false.</returns>
        public static bool Verify(string authToken, string sharedSecret, params string[] parameters)
        {
            string hashedToken = Generate(sharedSecret, parameters);
            // The comparison is case-sensitive, so authToken must be lowercase hex as produced
            // here.
            return FixedTimeEquals(authToken, hashedToken);
        }

        /// <summary>
        /// Compare two strings in time that does not depend on where they differ.
        /// </summary>
        /// <param name="left">First string.</param>
        /// <param name="right">Second string.</param>
        /// <returns>True if both strings are equal, otherwise false.</returns>
        private static bool FixedTimeEquals(string left, string right)
        {
            // Two nulls compare equal; a single null never matches.
            if (left == null || right == null)
            {
                return left == right;
            }

            // A length mismatch leaves diff nonzero before the loop, and the loop never stops
            // early, so run time does not show where the strings first differ. "ab" against "abc"
            // gives diff 1 and returns false.
            int diff = left.Length ^ right.Length;
            for (int i = 0; i < left.Length && i < right.Length; i++)
            {
                diff |= left[i] ^ right[i];
            }

            return diff == 0;
        }

        /// <summary>
        /// Get hex representation of data.
        /// </summary>
        /// <param name="data">Data to get hex value for.</param>
        /// <returns>Hex representation of data.</returns>
        private static string GetHexString(byte[] data)
        {
            var sb = new StringBuilder();
            foreach (var hex in data)
            {
                // Two lowercase digits per byte, so a 20-byte SHA-1 gives 40 characters.
                sb.Append(hex.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Compute SHA1 over some data.
        /// </summary>
        /// <param name="data">Data to compute SHA1 on.</param>
        /// <returns>Bytes of computed SHA1.</returns>
        private static byte[] GetSha1Bytes(byte[] data)
        {
            var sha1 = new SHA1Managed();
            return sha1.ComputeHash(data);
        }

        /// <summary>
        /// Compute SHA1 over some data.
        /// </summary>
        /// <param name="data">Data to compute SHA1 on.</param>
        /// <returns>Bytes of computed SHA1.</returns>
        private static byte[] GetSha1Bytes(string data)
        {
            return GetSha1Bytes(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Compute SHA1 over some data.
        /// </summary>
        /// <param name="data">Data to compute SHA1 on.</param>
        /// <returns>String of computed SHA1.</returns>
        private static string GetSha1String(byte[] data)
        {
            return GetHexString(GetSha1Bytes(data));
        }

        /// <summary>
        /// Compute SHA1 over some data.
        /// </summary>
        /// <param name="data">Data to compute SHA1 on.</param>
        /// <returns>String of computed SHA1.</returns>
        private static string GetSha1String(string data)
        {
            return GetSha1String(Encoding.UTF8.GetBytes(data));
        }
    }
}
