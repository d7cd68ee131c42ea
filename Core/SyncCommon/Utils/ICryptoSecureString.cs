/*
 * Turns a SecureString into an encrypted string and back again.
 */
using System.Security;

namespace SyncCommon.Utils
{
    internal interface ICryptoSecureString
    {
        string Encrypt(SecureString secure);
        SecureString Decrypt(string encrypted);
    }
}
