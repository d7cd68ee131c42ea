/*
 * Represents keychain protocol types as objects holding a four-character code. Each code is built
 * from a four-letter ASCII tag by MacUtils.CreateFourCharCode. The constructor is private, so the
 * static instances listed below are the only values. Callers pass their Value to code that expects
 * the numeric form.
 */
using System.Text;
using JalvaRa.Interop.Mono.Mac.CoreFoundation;

namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    internal class SecProtocolType
    {
        /// <summary>
        /// Reads exactly the first four bytes, so longer text is cut off. A shorter string throws
        /// IndexOutOfRangeException during static initialization, which surfaces as
        /// TypeInitializationException on first use of the class. Encoding.ASCII turns any
        /// non-ASCII character into '?'.
        /// </summary>
        private SecProtocolType(string value)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            Value = MacUtils.CreateFourCharCode(bytes[0], bytes[1], bytes[2], bytes[3]);
        }

        /// <summary>
        /// Set once in the constructor, so each instance's code never changes afterwards.
        /// </summary>
        public uint Value { get; private set; }

        #region CF exports

        /// <summary>
        /// All of these run in declaration order the first time the class is touched. A bad tag
        /// anywhere in the list makes the whole class unusable.
        /// </summary>
        public static readonly SecProtocolType kSecProtocolTypeFTP = new SecProtocolType("ftp ");
        public static readonly SecProtocolType kSecProtocolTypeFTPAccount = new SecProtocolType("ftpa");
        public static readonly SecProtocolType kSecProtocolTypeHTTP = new SecProtocolType("http");
        /// <summary>
        /// Tags shorter than four letters carry trailing spaces, as in "irc " or "ssh ", so the
        /// constructor always finds four bytes.
        /// </summary>
        public static readonly SecProtocolType kSecProtocolTypeIRC = new SecProtocolType("irc ");
        public static readonly SecProtocolType kSecProtocolTypeNNTP = new SecProtocolType("nntp");
        public static readonly SecProtocolType kSecProtocolTypePOP3 = new SecProtocolType("pop3");
        public static readonly SecProtocolType kSecProtocolTypeSMTP = new SecProtocolType("smtp");
        public static readonly SecProtocolType kSecProtocolTypeSOCKS = new SecProtocolType("sox ");
        public static readonly SecProtocolType kSecProtocolTypeIMAP = new SecProtocolType("imap");
        public static readonly SecProtocolType kSecProtocolTypeLDAP = new SecProtocolType("ldap");
        public static readonly SecProtocolType kSecProtocolTypeAppleTalk = new SecProtocolType("atlk");
        public static readonly SecProtocolType kSecProtocolTypeAFP = new SecProtocolType("afp ");
        public static readonly SecProtocolType kSecProtocolTypeTelnet = new SecProtocolType("teln");
        public static readonly SecProtocolType kSecProtocolTypeSSH = new SecProtocolType("ssh ");
        public static readonly SecProtocolType kSecProtocolTypeFTPS = new SecProtocolType("ftps");
        public static readonly SecProtocolType kSecProtocolTypeHTTPS = new SecProtocolType("htps");

        public static readonly SecProtocolType kSecProtocolTypeHTTPProxy = new SecProtocolType("htpx");
        public static readonly SecProtocolType kSecProtocolTypeHTTPSProx = new SecProtocolType("htsx");
        public static readonly SecProtocolType kSecProtocolTypeFTPProxy = new SecProtocolType("ftpx");
        public static readonly SecProtocolType kSecProtocolTypeCIFS = new SecProtocolType("cifs");
        public static readonly SecProtocolType kSecProtocolTypeSMB = new SecProtocolType("smb ");
        public static readonly SecProtocolType kSecProtocolTypeRTSP = new SecProtocolType("rtsp");
        public static readonly SecProtocolType kSecProtocolTypeRTSPProxy = new SecProtocolType("rtsx");
        public static readonly SecProtocolType kSecProtocolTypeDAAP = new SecProtocolType("daap");
        public static readonly SecProtocolType kSecProtocolTypeEPPC = new SecProtocolType("eppc");
        public static readonly SecProtocolType kSecProtocolTypeIPP = new SecProtocolType("ipp ");
        public static readonly SecProtocolType kSecProtocolTypeNNTPS = new SecProtocolType("ntps");
        public static readonly SecProtocolType kSecProtocolTypeLDAPS = new SecProtocolType("ldps");
        public static readonly SecProtocolType kSecProtocolTypeTelnetS = new SecProtocolType("tels");
        public static readonly SecProtocolType kSecProtocolTypeIMAPS = new SecProtocolType("imps");
        public static readonly SecProtocolType kSecProtocolTypeIRCS = new SecProtocolType("ircs");
        public static readonly SecProtocolType kSecProtocolTypePOP3S = new SecProtocolType("pops");
        public static readonly SecProtocolType kSecProtocolTypeCVSpserver = new SecProtocolType("cvsp");
        public static readonly SecProtocolType kSecProtocolTypeSVN = new SecProtocolType("svn ");
        /// <summary>
        /// Four NUL characters encode to four zero bytes, which satisfies the constructor's
        /// four-byte read without any visible letters.
        /// </summary>
        public static readonly SecProtocolType kSecProtocolTypeAny = new SecProtocolType("\0\0\0\0");

        #endregion

    }
}
