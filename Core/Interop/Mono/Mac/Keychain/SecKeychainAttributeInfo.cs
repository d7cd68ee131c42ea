using System;
using System.Runtime.InteropServices;

namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    /// <summary>
    /// Parallel arrays of tags and formats that tell SecKeychainItemCopyAttributesAndData which
    /// attributes to return.
    /// </summary>
    class SecKeychainAttributeInfo : IDisposable
    {
        /// <summary>
        /// count is taken from the tags, so formats needs at least as many entries as
        /// attributeTags.
        /// </summary>
        public SecKeychainAttributeInfo(SecItemAttr[] attributeTags, CSSM_DB_ATTRIBUTE_FORMAT[] formats)
        {
            AttributeTags = attributeTags;
            Formats = formats;
        }

        public SecItemAttr[] AttributeTags { get; private set; }
        public CSSM_DB_ATTRIBUTE_FORMAT[] Formats { get; private set; }

        internal struct _secKeychainAttributeInfo
        {
            public Int32 count;
            public IntPtr tag;
            public IntPtr format;
        }

        IntPtr _pTags = IntPtr.Zero;
        IntPtr _pFormats = IntPtr.Zero;

        public _secKeychainAttributeInfo GetNativeStruct()
        {
            var retValue = new _secKeychainAttributeInfo();
            if(_pTags == IntPtr.Zero)
            {
                // Each tag and format is a 32-bit value, so each takes 4 bytes. For example, one
                // tag needs a 4-byte buffer.
                _pTags = Marshal.AllocHGlobal(AttributeTags.Length * 4);
                _pFormats = Marshal.AllocHGlobal(Formats.Length * 4);

                for(var i = 0; i < AttributeTags.Length; i++)
                {
                    Marshal.WriteInt32(_pTags, (i * 4), (Int32)AttributeTags[i].Value);
                }

                for(var i = 0; i < Formats.Length; i++)
                {
                    Marshal.WriteInt32(_pFormats, (i * 4), (Int32)Formats[i]);
                }
            }

            retValue.count = AttributeTags.Length;
            retValue.tag = _pTags;
            retValue.format = _pFormats;
            
            return retValue;
        }

        
        protected virtual void Dispose(bool disposing)
        {
            if (_pTags != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_pTags);
                _pTags = IntPtr.Zero;
            }

            if (_pFormats != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_pFormats);
                _pFormats = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SecKeychainAttributeInfo()
        {
            Dispose(false);
        }
    }
}
