using System.Text;

namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    /// <summary>
    /// This class is a container to the the values defined in sec_item.h in the 
    /// Mac Security API Framework.
    /// </summary>
    public sealed class SecItemAttr
    {
        /// <summary>
        /// Only the first four characters are used, each as one ASCII byte, most significant first.
        /// A value shorter than four characters throws IndexOutOfRangeException.
        /// </summary>
        private SecItemAttr(string value)
        {
            byte[] buffer = Encoding.ASCII.GetBytes(value);
            this.Value = MacUtils.CreateFourCharCode(buffer[0], buffer[1], buffer[2], buffer[3]);
        }
        /// <summary>
        /// Compared against the tag field of native attributes when they are read back.
        /// </summary>
        public uint Value { get; private set; }
        /// <summary>
        /// Instances exist only as these static fields because the constructor is private. That is
        /// why SecKeychainAttribute can match tags by reference. For example, "svce" packs to
        /// 0x73766365.
        /// </summary>
        public static readonly SecItemAttr kSecCreationDateItemAttr = new SecItemAttr("cdat");
        public static readonly SecItemAttr kSecModDateItemAttr = new SecItemAttr("mdat");
        public static readonly SecItemAttr kSecDescriptionItemAttr = new SecItemAttr("desc");
        public static readonly SecItemAttr kSecCommentItemAttr = new SecItemAttr("icmt");
        public static readonly SecItemAttr kSecCreatorItemAttr = new SecItemAttr("crtr");
        public static readonly SecItemAttr kSecTypeItemAttr = new SecItemAttr("type");
        public static readonly SecItemAttr kSecScriptCodeItemAttr = new SecItemAttr("scrp");
        public static readonly SecItemAttr kSecLabelItemAttr = new SecItemAttr("labl");
        public static readonly SecItemAttr kSecInvisibleItemAttr = new SecItemAttr("invi");
        public static readonly SecItemAttr kSecNegativeItemAttr = new SecItemAttr("nega");
        public static readonly SecItemAttr kSecCustomIconItemAttr = new SecItemAttr("cusi");
        /// <summary>
        /// Account and service are the two attributes stored on generic password items here.
        /// </summary>
        public static readonly SecItemAttr kSecAccountItemAttr = new SecItemAttr("acct");
        public static readonly SecItemAttr kSecServiceItemAttr = new SecItemAttr("svce");
        public static readonly SecItemAttr kSecGenericItemAttr = new SecItemAttr("gena");
        public static readonly SecItemAttr kSecSecurityDomainItemAttr = new SecItemAttr("sdmn");
        public static readonly SecItemAttr kSecServerItemAttr = new SecItemAttr("srvr");
        public static readonly SecItemAttr kSecAuthenticationTypeItemAttr = new SecItemAttr("atyp");
        public static readonly SecItemAttr kSecPortItemAttr = new SecItemAttr("port");
        public static readonly SecItemAttr kSecPathItemAttr = new SecItemAttr("path");
        public static readonly SecItemAttr kSecVolumeItemAttr = new SecItemAttr("vlme");
        public static readonly SecItemAttr kSecAddressItemAttr = new SecItemAttr("addr");
        public static readonly SecItemAttr kSecSignatureItemAttr = new SecItemAttr("ssig");
        public static readonly SecItemAttr kSecProtocolItemAttr = new SecItemAttr("ptcl");
        public static readonly SecItemAttr kSecCertificateType = new SecItemAttr("ctyp");
        public static readonly SecItemAttr kSecCertificateEncoding = new SecItemAttr("cenc");
        public static readonly SecItemAttr kSecCrlType = new SecItemAttr("crtp");
        public static readonly SecItemAttr kSecCrlEncoding = new SecItemAttr("crnc");
        public static readonly SecItemAttr kSecAlias = new SecItemAttr("alis");
    }
}
