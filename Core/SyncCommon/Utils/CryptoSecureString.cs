/*
 * Converts a SecureString to and from Base64 text with Windows DPAPI, with the UI forbidden and no
 * extra entropy. Encrypt copies the string into a BSTR, protects its UTF-16 bytes and copies the
 * ciphertext into a managed array. Decrypt decodes the Base64, unprotects it into an unmanaged
 * buffer and rebuilds the SecureString one char at a time. Both methods zero and release their
 * unmanaged buffers in finally blocks, so the plaintext is wiped even when the protect or
 * unprotect call throws.
 */
using JalvaRa.Interop.Windows;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace SyncCommon.Utils
{
    class CryptoSecureString : ICryptoSecureString
    {
        public string Encrypt(SecureString secure)
        {
            if (secure == null)
            {
                throw new ArgumentNullException("secure");
            }

            byte[] encryptedData;
            IntPtr pstr = IntPtr.Zero;
            DATA_BLOB plainTextBlob = new DATA_BLOB();
            DATA_BLOB cipherTextBlob = new DATA_BLOB();

            try
            {
                pstr = Marshal.SecureStringToBSTR(secure);

                // A BSTR keeps its byte length, without the terminator, in the four bytes before
                // the pointer. The blob then covers exactly the UTF-16 text: "abc" gives 6.
                plainTextBlob.cbData = (uint)Marshal.ReadInt32(pstr, -4);
                plainTextBlob.pbData = pstr;
                DATA_BLOB entropyBlob = GetEntropyBlob();
                CRYPTPROTECT_PROMPTSTRUCT prompt = new CRYPTPROTECT_PROMPTSTRUCT()
                {                    
                    cdSize = (uint)Marshal.SizeOf(typeof(CRYPTPROTECT_PROMPTSTRUCT)),
                    dwPromptFlags = CryptProtectPromptFlags.None,
                    hwndApp = IntPtr.Zero,
                    szPrompt = null
                };

                // CRYPTPROTECT_UI_FORBIDDEN makes the call fail rather than show a prompt. The
                // empty string is the description stored alongside the data.
                if ( 
                    !Crypt32.CryptProtectData(
                        ref plainTextBlob, 
                        string.Empty, 
                        ref entropyBlob, 
                        IntPtr.Zero, 
                        ref prompt, 
                        CryptProtectFlags.CRYPTPROTECT_UI_FORBIDDEN, 
                        ref cipherTextBlob
                    )
                )
                {
                    // GetLastWin32Error carries the native failure code into the exception.
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                encryptedData = new byte[cipherTextBlob.cbData];
                Marshal.Copy(cipherTextBlob.pbData, encryptedData, 0, encryptedData.Length);
            }
            finally
            {
                if (pstr != IntPtr.Zero)
                {
                    // The BSTR holds the plaintext, so it is zeroed before it is freed.
                    Marshal.ZeroFreeBSTR(pstr);
                }
                // The plaintext blob is not freed here because it only points into the BSTR
                // released above. The ciphertext buffer was allocated by CryptProtectData.
                FreeDataBlob(cipherTextBlob);
            }

            return Convert.ToBase64String(encryptedData);
        }

        public SecureString Decrypt(string encrypted)
        {
            if (String.IsNullOrEmpty(encrypted))
            {
                // An empty string is rejected the same way as null.
                throw new ArgumentNullException("encrypted");
            }

            SecureString secure = new SecureString();

            DATA_BLOB cipherTextBlob = new DATA_BLOB();
            DATA_BLOB plainTextBlob = new DATA_BLOB();

            try
            {
                // Malformed Base64 throws FormatException before any unmanaged memory is taken.
                // The finally block then sees only zero pointers.
                byte[] enc = Convert.FromBase64String(encrypted);

                // Copy protected data to ciphertext blob.
                cipherTextBlob.pbData = Marshal.AllocHGlobal(enc.Length);
                cipherTextBlob.cbData = (uint)enc.Length;

                Marshal.Copy(enc, 0, cipherTextBlob.pbData, enc.Length);

                // Unprotect the data.
                DATA_BLOB entropyBlob = GetEntropyBlob();
                CRYPTPROTECT_PROMPTSTRUCT prompt = new CRYPTPROTECT_PROMPTSTRUCT()
                {                
                    cdSize = (uint)Marshal.SizeOf(typeof(CRYPTPROTECT_PROMPTSTRUCT)),
                    dwPromptFlags = CryptProtectPromptFlags.None,
                    hwndApp = IntPtr.Zero,
                    szPrompt = null
                };

                string description;
                if (
                    !Crypt32.CryptUnprotectData(
                        ref cipherTextBlob,
                        out description,
                        ref entropyBlob, 
                        IntPtr.Zero, 
                        ref prompt, 
                        CryptProtectFlags.CRYPTPROTECT_UI_FORBIDDEN, 
                        out plainTextBlob
                    )
                )
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                // copy the decrypted bytes into a secure string
                for (int count = 0; count < plainTextBlob.cbData; count = count + 2)
                {
                    // Marshal.ReadInt16 knows how to deal with unicode chars
                    char convertedChar = (char)Marshal.ReadInt16(plainTextBlob.pbData, count);
                    // Each pair of bytes becomes one char: a 6-byte plaintext yields 3 chars.
                    secure.AppendChar(convertedChar);
                }
            }
            finally
            {
                // Both buffers are zeroed before release; the plaintext one holds the decrypted
                // secret.
                FreeDataBlob(cipherTextBlob);
                FreeDataBlob(plainTextBlob);
            }

            return secure;
        }

        private void FreeDataBlob(DATA_BLOB blob)
        {
            if (blob.pbData != IntPtr.Zero)
            {
                Kernel32.RtlSecureZeroMemory(blob.pbData, blob.cbData);
                Kernel32.LocalFree(blob.pbData);
            }
        }

        private DATA_BLOB GetEntropyBlob()
        {
            // Encrypt and Decrypt both take their entropy from here, so they always agree on it.
            return new DATA_BLOB() { cbData = 0, pbData = IntPtr.Zero };
        }
    }
}
