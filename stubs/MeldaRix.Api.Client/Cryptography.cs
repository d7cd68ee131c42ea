// Stand-in for the maker's cloud SDK: the MD5 hash of file contents, in the form the cloud
// reports item hashes (lower-case hex).
using System;
using System.Security.Cryptography;

namespace MeldaRix.Api.Client.Security.Cryptography
{
    public static class MD5HashProviderFactory
    {
        public static MD5HashProvider GetHashProvider()
        {
            return new MD5HashProvider();
        }
    }

    public class MD5HashProvider
    {
        public MD5Hash CreateHash()
        {
            return new MD5Hash();
        }
    }

    public class MD5Hash
    {
        private readonly MD5 _md5 = MD5.Create();

        public void Append(byte[] buffer, int offset, int count)
        {
            _md5.TransformBlock(buffer, offset, count, null, 0);
        }

        public void Finalize(byte[] buffer, int offset, int count)
        {
            _md5.TransformFinalBlock(buffer, offset, count);
        }

        public string GetComputedHashAsString()
        {
            return BitConverter.ToString(_md5.Hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
