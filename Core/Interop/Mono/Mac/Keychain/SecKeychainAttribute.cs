using System;
using System.Text;
using System.Runtime.InteropServices;

namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    /// <summary>
    /// Managed form of one keychain attribute. It owns the unmanaged data buffer built for its
    /// native form until disposed.
    /// </summary>
    public class SecKeychainAttribute : IDisposable
    {
        /// <summary>
        /// Data must match the tag: a string for server, account and service, an int for port, and
        /// a SecProtocolType for protocol. A mismatch throws InvalidCastException in
        /// GetNativeStructure.
        /// </summary>
        public SecKeychainAttribute(SecItemAttr tag, object data)
        {
            Tag = tag;
            Data = data;
        }

        private bool disposed = false;

        /// <summary>
        /// Field order and widths mirror the native attribute: tag, byte length, data pointer.
        /// </summary>
        public struct _secKeychainAttribute
        {
            public UInt32 tag;
            public UInt32 length;
            public IntPtr data;
        }
        
        public SecItemAttr Tag { get; private set; }
        public object Data { get; private set; }

        private IntPtr _pData = IntPtr.Zero;
        private uint _length;

        /// <summary>
        /// The data buffer is built on the first call and kept until Dispose. Tags not handled
        /// below get zero length and a null data pointer.
        /// </summary>
        public _secKeychainAttribute GetNativeStructure()
        {
            _secKeychainAttribute ad = new _secKeychainAttribute();
            if(_pData == IntPtr.Zero)
            {
                // Strings are stored as UTF-8 with no terminator, and length is the byte count.
                // For example, "é" takes 2 bytes.
                if(this.Tag == SecItemAttr.kSecServerItemAttr)
                {
                    string strData = (string)Data;
                    ad.length = (uint)Encoding.UTF8.GetByteCount(strData);
                    _pData = Marshal.AllocHGlobal((int)ad.length);
                    Marshal.Copy(Encoding.UTF8.GetBytes(strData), 0, _pData, (int)ad.length);
                }
                else if (this.Tag == SecItemAttr.kSecPortItemAttr)
                {
                    int intData = (int)Data;
                    // Port is stored as a 4-byte Int32.
                    ad.length = (uint)Marshal.SizeOf(intData);
                    _pData = Marshal.AllocHGlobal((int)ad.length);
                    Marshal.WriteInt32(_pData, intData);
                }
                else if (this.Tag == SecItemAttr.kSecProtocolItemAttr)
                {
                    // Protocol is stored as its 4-byte code value.
                    SecProtocolType protoType = (SecProtocolType)Data;
                    ad.length = 4;
                    _pData = Marshal.AllocHGlobal(4);
                    Marshal.WriteInt32(_pData, (int)protoType.Value);
                }
                else if (this.Tag == SecItemAttr.kSecAccountItemAttr)
                {
                    var strData = (string)Data;
                    ad.length = (uint)Encoding.UTF8.GetByteCount(strData);
                    _pData = Marshal.AllocHGlobal((int)ad.length);
                    Marshal.Copy(Encoding.UTF8.GetBytes(strData), 0, _pData, (int)ad.length);
                }
                else if (this.Tag == SecItemAttr.kSecServiceItemAttr)
                {
                    var strData = (string)Data;
                    ad.length = (uint)Encoding.UTF8.GetByteCount(strData);
                    _pData = Marshal.AllocHGlobal((int)ad.length);
                    Marshal.Copy(Encoding.UTF8.GetBytes(strData), 0, _pData, (int)ad.length);
                }
                _length = ad.length;
            }
            ad.tag = Tag.Value;
            ad.length = _length;
            ad.data = _pData;
            return ad;
        }

        /// <summary>
        /// Maps server, account, port and protocol back to managed values. Any other tag, service
        /// included, yields null. Protocol comes back as a uint code.
        /// </summary>
        public static SecKeychainAttribute FromNativeStructure(_secKeychainAttribute nativeStruct)
        {
            SecKeychainAttribute ret = null;
            if(nativeStruct.tag == SecItemAttr.kSecServerItemAttr.Value)
            {
                var tag = SecItemAttr.kSecServerItemAttr;
                // Reads exactly length bytes, so no terminator is needed.
                var data = Marshal.PtrToStringAnsi(nativeStruct.data, (int)nativeStruct.length);
                ret = new SecKeychainAttribute(tag, data);
            }
            else if(nativeStruct.tag == SecItemAttr.kSecAccountItemAttr.Value)
            {
                var tag = SecItemAttr.kSecAccountItemAttr;
                var data = Marshal.PtrToStringAnsi(nativeStruct.data, (int)nativeStruct.length);
                ret = new SecKeychainAttribute(tag, data);
            }
            else if (nativeStruct.tag == SecItemAttr.kSecPortItemAttr.Value)
            {
                var tag = SecItemAttr.kSecPortItemAttr;
                int data = Marshal.ReadInt32(nativeStruct.data);
                ret = new SecKeychainAttribute(tag, data);
            }
            else if (nativeStruct.tag == SecItemAttr.kSecProtocolItemAttr.Value)
            {
                var tag = SecItemAttr.kSecProtocolItemAttr;
                uint protocolType = (uint)Marshal.ReadInt32(nativeStruct.data);
                ret = new SecKeychainAttribute(tag, protocolType);
            }

            return ret;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag keeps the data buffer from being freed a second time.
            if (!this.disposed)
            {
                if (_pData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_pData);
                }

                this.disposed = true;
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SecKeychainAttribute()
        {
            Dispose(false);
        }
    }
}
