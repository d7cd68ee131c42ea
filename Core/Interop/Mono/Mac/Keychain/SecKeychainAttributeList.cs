using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    /// <summary>
    /// Managed list of attributes. It owns only the packed array of native structs. Each
    /// attribute's data buffer stays with its SecKeychainAttribute.
    /// </summary>
    public class SecKeychainAttributeList : IDisposable
    {

        /// <summary>
        /// Alias to the native structure used in the keychain API.
        /// </summary>
        public struct _secKeychainAttributeList
        {
            /// <summary>
            /// Number of contiguous _secKeychainAttribute structs that attr points to.
            /// </summary>
            public uint count;
            public IntPtr attr;
        }

        public List<SecKeychainAttribute> List { get; private set; }

        private IntPtr _attrs = IntPtr.Zero;
        private int _packedCount;
        public SecKeychainAttributeList()
        {
            List = new List<SecKeychainAttribute>();
        }

        public SecKeychainAttributeList(SecKeychainAttribute[] attributes)
        {
            List = new List<SecKeychainAttribute>(attributes);
        }
         
        /// <summary>
        /// Packs the native structs contiguously on the first call and reuses the array afterwards,
        /// until the list's count changes, which packs them again.
        /// On 64-bit a struct is 4+4+8 = 16 bytes, so two attributes take 32 bytes.
        /// </summary>
        public _secKeychainAttributeList GetNativeStructure()
        {
            
            _secKeychainAttributeList retValue = new _secKeychainAttributeList();
            if (_attrs != IntPtr.Zero && _packedCount != List.Count)
            {
                Marshal.FreeHGlobal(_attrs);
                _attrs = IntPtr.Zero;
            }
            if (_attrs == IntPtr.Zero)
            {
                var pnatives = new List<SecKeychainAttribute._secKeychainAttribute>();
                foreach(var item in List)
                {
                    pnatives.Add(item.GetNativeStructure());
                }

               _attrs = Marshal.AllocHGlobal(pnatives.Count * Marshal.SizeOf(new SecKeychainAttribute._secKeychainAttribute()));
                IntPtr ptr = _attrs;
                for(int i = 0; i < pnatives.Count; i++)
                {
                    Marshal.StructureToPtr(pnatives[i], ptr,false);
                    ptr = new IntPtr(ptr.ToInt64() + Marshal.SizeOf(new SecKeychainAttribute._secKeychainAttribute()));
                }
                _packedCount = pnatives.Count;
            }

            retValue.count = (uint)List.Count;
            retValue.attr = _attrs;
            return retValue;
        }

        /// <summary>
        /// Reads count structs from the native array. The result owns no native memory, and entries
        /// with unhandled tags are null.
        /// </summary>
        public static SecKeychainAttributeList FromNativeStructure(_secKeychainAttributeList nativeStruct)
        {
             var ret = new SecKeychainAttributeList();
            var pNatives = nativeStruct.attr;
            for(uint i = 0; i < nativeStruct.count; i++)
            {
                var native = new SecKeychainAttribute._secKeychainAttribute();
                native = (SecKeychainAttribute._secKeychainAttribute)Marshal.PtrToStructure(pNatives, typeof(SecKeychainAttribute._secKeychainAttribute));
                ret.List.Add(SecKeychainAttribute.FromNativeStructure(native));
                // Advances by the marshaled size of one struct.
                pNatives = new IntPtr(pNatives.ToInt64() + Marshal.SizeOf(native));
            }
            return ret;
        }

        protected virtual void Dispose(bool disposing)
        {

             if(_attrs != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_attrs);
                _attrs = IntPtr.Zero;
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SecKeychainAttributeList()
        {
            Dispose(false);
        }
    }
}
