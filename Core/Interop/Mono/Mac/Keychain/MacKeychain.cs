using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using JalvaRa.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using MonoMac.CoreFoundation;

namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    /// <summary>
    /// Wraps the macOS Security framework calls that store, read and delete keychain passwords.
    /// Native references obtained here are released with CFRelease once the method is done with
    /// them.
    /// </summary>
    public class MacKeychain
    {

        #region DLLImports

        /// <summary>
        /// Full path to the Security framework binary, shared by every Security DllImport below.
        /// </summary>
        public const string SecurityLibrary = "/System/Library/Frameworks/Security.framework/security";

        /// <summary>
        /// Drops one reference on a CoreFoundation object. Used for item and search references
        /// returned by the Security calls.
        /// </summary>
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern System.IntPtr CFRelease([In]System.IntPtr handle);

        [DllImport(SecurityLibrary)]
        private static extern int SecKeychainItemDelete(
            [In]System.IntPtr itemRef);

        /// <summary>
        /// Name lengths are UTF-8 byte counts, and the buffers carry no terminator. A zero keychain
        /// reference searches the default keychain search list.
        /// </summary>
        [DllImport(SecurityLibrary)]
        private static extern int SecKeychainFindGenericPassword(
            [In]System.IntPtr keyChainRef,
            [In]int serviceNameLength,
            [In]byte[] serviceName,
            [In]int accountNameLength,
            [In]byte[] accountName,
            [In][Out]ref int passwordLength,
            [In][Out]ref System.IntPtr password,
            [In][Out]ref System.IntPtr itemRef);

        [DllImport(SecurityLibrary)]
        private static extern int SecKeychainItemFreeContent(
            [In]System.IntPtr attrList,
            [In]System.IntPtr data);

        /// <summary>
        /// itemClass is a four-character code taken from SecItemClass.Value.
        /// </summary>
        [DllImport(SecurityLibrary)]
        private static extern int SecKeychainSearchCreateFromAttributes(
            [In]System.IntPtr keychainOrArray,
            [In]uint itemClass,
            [In]System.IntPtr attrs,
            out System.IntPtr searchRef);

        [DllImport(SecurityLibrary)]
        private static extern int SecKeychainSearchCopyNext(
            [In]System.IntPtr searchRef,
            out System.IntPtr itemRef);

        /// <summary>
        /// The attribute list and data returned here must be freed with
        /// SecKeychainItemFreeAttributesAndData.
        /// </summary>
        [DllImport(SecurityLibrary)]
        private static extern int SecKeychainItemCopyAttributesAndData(
            [In]System.IntPtr itemRef,
            [In]System.IntPtr pInfo,
            out uint itemClass,
            out System.IntPtr pAttrList,
            out int length,
            out System.IntPtr outData);

        [DllImport(SecurityLibrary)]
        private static extern int SecKeychainItemFreeAttributesAndData(
            [In]System.IntPtr pAttrList,
            [In]System.IntPtr pData);

        /// <summary>
        /// A zero keychainRef stores the item in the default keychain. initialAccess sets which
        /// applications may read the item.
        /// </summary>
        [DllImport(SecurityLibrary)]
        private static extern int SecKeychainItemCreateFromContent(
            [In]uint secItemClass,
            [In]System.IntPtr attrList,
            [In]uint length,
            [In]System.IntPtr data,
            [In]System.IntPtr keychainRef,
            [In]System.IntPtr initialAccess,
            [In][Out]ref System.IntPtr itemRef);
        #endregion

        /// <summary>
        /// descriptor is a CFString description. trustedList is a CFArray of trusted application
        /// references.
        /// </summary>
        [DllImport(SecurityLibrary, SetLastError = false)]
        private static extern int SecAccessCreate(
            [In]System.IntPtr descriptor,
            [In]System.IntPtr trustedList,
            out System.IntPtr accessRef);

        /// <summary>
        /// The path must be a null-terminated UTF-8 byte string in unmanaged memory.
        /// </summary>
        [DllImport(SecurityLibrary, SetLastError = false)]
        private static extern int SecTrustedApplicationCreateFromPath(
            [In]System.IntPtr charArrayPath,
            out System.IntPtr app);

        /// <summary>
        /// Searches internet passwords matching the attributes and reads only the first match. Both
        /// outputs stay empty unless the search, the first match and the attribute copy all
        /// succeed. Only the tags SecKeychainAttribute knows how to marshal carry data. Any other
        /// tag goes out with zero length and a null pointer.
        /// </summary>
        public bool FindCredentialsForAttributes(SecKeychainAttributeList attributes, out string userName, out string password)
        {
            userName = string.Empty;
            password = string.Empty;

            // The native list points into buffers owned by attributes. Those buffers stay valid
            // until the caller disposes attributes, and they are not freed here.
            var nativeAttributes = attributes.GetNativeStructure();
            IntPtr pSecKeyChainAttributeList = Marshal.AllocHGlobal(Marshal.SizeOf(nativeAttributes));
            Marshal.StructureToPtr(nativeAttributes, pSecKeyChainAttributeList, false);

            IntPtr searchHandle;
            // A zero keychain reference searches the default search list.
            int result = SecKeychainSearchCreateFromAttributes(IntPtr.Zero, SecItemClass.kSecInternetPasswordItemClass.Value, pSecKeyChainAttributeList, out searchHandle);
            if (result == 0)
            {
                //Get the next available item
                IntPtr itemRef;
                // Only the first matching item is read, and later matches are ignored.
                result = SecKeychainSearchCopyNext(searchHandle, out itemRef);
                if (result == 0)
                {
                    SecKeychainAttributeList secKeychainAttributes = null;
                    SecKeychainAttributeInfo attributesInfo = null;
                    try
                    {
                        // Get the account information from the item
                        attributesInfo = new SecKeychainAttributeInfo(new SecItemAttr[] { SecItemAttr.kSecAccountItemAttr }, new CSSM_DB_ATTRIBUTE_FORMAT[1]);
                        // Requests only the account attribute. The single format entry keeps its
                        // default value.
                        var attributesInfoNative = attributesInfo.GetNativeStruct();
                        var pAttributesInfo = Marshal.AllocHGlobal(Marshal.SizeOf(attributesInfoNative));
                        Marshal.StructureToPtr(attributesInfoNative, pAttributesInfo, false);
                        IntPtr secKeyChainAttributeList = IntPtr.Zero;
                        IntPtr outData = IntPtr.Zero;
                        int length = 0;
                        uint itemClass = 0;
                        // outData receives the password bytes, length bytes long. The attribute
                        // list receives the account.
                        result = SecKeychainItemCopyAttributesAndData(itemRef, pAttributesInfo, out itemClass, out secKeyChainAttributeList, out length, out outData);
                        if(result == 0)
                        {
                            // Reads exactly length bytes, because the returned data is not relied
                            // on to be null-terminated.
                            password = Marshal.PtrToStringAnsi(outData, length);
                            secKeychainAttributes = SecKeychainAttributeList.FromNativeStructure(
                                (SecKeychainAttributeList._secKeychainAttributeList)Marshal.PtrToStructure(secKeyChainAttributeList, typeof(SecKeychainAttributeList._secKeychainAttributeList))
                            );
                         
                            // List[0] is the account, since it was the only tag requested.
                            // FromNativeStructure returns it as a string.
                            userName = (string)secKeychainAttributes.List[0].Data;
                            // Must come after the reads above, because password and userName were
                            // copied out of these native buffers.
                            SecKeychainItemFreeAttributesAndData(secKeyChainAttributeList, outData);
                        }
                        if(pAttributesInfo != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(pAttributesInfo);
                        }
                    }
                    finally
                    {
                        if (secKeychainAttributes != null)
                        {
                            secKeychainAttributes.Dispose();
                        }
                        if (attributesInfo != null)
                        {
                            attributesInfo.Dispose();
                        }
                    }
                }
                // Releases the item from SecKeychainSearchCopyNext whether or not its attributes
                // could be read.
                if (itemRef != IntPtr.Zero)
                {
                    CFRelease(itemRef);
                }
            }
            if (searchHandle != IntPtr.Zero)
            {
                CFRelease(searchHandle);
            }

            Marshal.FreeHGlobal(pSecKeyChainAttributeList);
            // result holds the last native status, so true means an item was found and its
            // attributes were copied.
            if (result == 0)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Reads a generic password by service and account. The item reference is released at once
        /// because only the password is returned. When nothing is found, the method returns false
        /// and password stays empty.
        /// </summary>
        public bool RetrivePassword(string serviceName, string accountName, out string password)
        {
            IntPtr itemRef = IntPtr.Zero;
            var ret = RetrievePasswordInternal(serviceName, accountName, out password, out itemRef);
            if(itemRef != IntPtr.Zero)
                CFRelease(itemRef);

            return ret;
        }

        /// <summary>
        /// Deletes the generic password item for the service and account. The return value reports
        /// whether the item was found. The status of SecKeychainItemDelete is not checked.
        /// </summary>
        public  bool RemovePassword(string serviceName, string accountName)
        {
            var itemRef = IntPtr.Zero;
            var pass = string.Empty;
            var ret = RetrievePasswordInternal(serviceName, accountName, out pass, out itemRef);
            if (itemRef != IntPtr.Zero)
            {
                // The reference must still be valid for the delete, so it is released only
                // afterwards.
                SecKeychainItemDelete(itemRef);
                CFRelease(itemRef);
            }
            return ret;
        }

        /// <summary>
        /// The caller owns itemRef and must CFRelease it when it is non-zero. Neither name may be
        /// null, since TrimEnd is called on both.
        /// </summary>
        private bool RetrievePasswordInternal(string serviceName, string accountName, out string password, out System.IntPtr itemRef)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool ret = false;
            password = string.Empty;
            // Trailing null characters are stripped so they do not count toward the byte length
            // sent. For example, "svc\0" is sent as 3 bytes.
            serviceName = serviceName.TrimEnd(new char[] { '\0' });
            accountName = accountName.TrimEnd(new char[] { '\0' });

            trace.Log("Retrieving password for service name {0} and account name {1}.", serviceName, accountName);
            byte[] serviceNameBuffer = System.Text.Encoding.UTF8.GetBytes(serviceName); ;
            byte[] accountNameBuffer = System.Text.Encoding.UTF8.GetBytes(accountName);

            // Get the password from keychain
            int passwordLength = 0;
            System.IntPtr pass = System.IntPtr.Zero;
            itemRef = System.IntPtr.Zero;
            int result = SecKeychainFindGenericPassword(
                System.IntPtr.Zero,
                serviceNameBuffer.Length,
                serviceNameBuffer,
                accountNameBuffer.Length,
                accountNameBuffer,
                ref passwordLength,
                ref pass,
                ref itemRef
                );

            if (result == 0)
            {
                // Make a managed copy of the buffer
                var passBuffer = new byte[passwordLength];
                // The native buffer belongs to the Security framework. The bytes are copied before
                // SecKeychainItemFreeContent frees it, while itemRef stays with the caller.
                Marshal.Copy(pass, passBuffer, 0, passwordLength);
                password = System.Text.Encoding.UTF8.GetString(passBuffer);
                
                // Clean up the native buffer
                SecKeychainItemFreeContent(IntPtr.Zero, pass);
                ret = true;
            }
            else
            {
                // result is the OSStatus code from the lookup.
                trace.Error("SecKeychainFindGenericPassword returned {0}.", result);
            }
            trace.Exit();
            return ret;
        }

        /// <summary>
        /// Adds a generic password to the keychain, readable by the given trusted applications.
        /// </summary>
        /// <param name="serviceName">name for the entry in the keychain</param>
        /// <param name="accountName">username/app identifier</param>
        /// <param name="password">secret value</param>
        /// <param name="appPaths">paths to trusted applications to retrive password without user credential prompt</param>
        /// <returns>true if stored, false if failed</returns>
        public bool AddGenericPassword(string serviceName, string accountName, string password, List<String> appPaths)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            SecCFObject accessObj = null;
            SecKeychainAttributeList keyChainAttributeList = null;
            try
            {
                // Get the trusted app access object
                trace.Log("Getting Security Descriptors");
                // The access object comes first. If it cannot be built, nothing is stored and
                // false is returned. The literal becomes the access description.
                bool accessSucceeded = this.CreateSecurityAccessForAppPaths("GarsaVanEngineAccess", appPaths, out accessObj);
                if (!accessSucceeded)
                {
                    trace.Exit();
                    return accessSucceeded;
                }

                // Build the attribute list
                SecKeychainAttribute account = new SecKeychainAttribute(
                    SecItemAttr.kSecAccountItemAttr, accountName
                    );
                SecKeychainAttribute service = new SecKeychainAttribute(
                    SecItemAttr.kSecServiceItemAttr, serviceName
                    );
                // Account and service are the only attributes stored on the item.
                keyChainAttributeList = new SecKeychainAttributeList(
                    new SecKeychainAttribute[] { account, service }
                    );
                var keyChaintAttributeListNative = keyChainAttributeList.GetNativeStructure();
                IntPtr attrList = Marshal.AllocHGlobal(Marshal.SizeOf(keyChaintAttributeListNative));
                Marshal.StructureToPtr(keyChaintAttributeListNative, attrList, true);

                //Get the data
                byte[] passwordBuffer = System.Text.Encoding.UTF8.GetBytes(password);

                //Store the data
                IntPtr passwordData = Marshal.AllocHGlobal(passwordBuffer.Length);
                // Unmanaged copy of the UTF-8 password bytes passed as the item data.
                Marshal.Copy(passwordBuffer, 0, passwordData, passwordBuffer.Length);
                IntPtr item = IntPtr.Zero;
                // A zero keychain reference stores the item in the default keychain. The access
                // object restricts which applications can read it without a prompt.
                int result = SecKeychainItemCreateFromContent(
                    SecItemClass.kSecGenericPasswordItemClass.Value,
                    attrList,
                    (uint)passwordBuffer.Length,
                    passwordData,
                    IntPtr.Zero,
                    accessObj.Handle,
                    ref item);

                // Both native buffers are freed whether or not the item was created.
                if (attrList != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(attrList);
                }

                if (passwordData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(passwordData);
                }

                // Success is judged by a non-zero item reference. result is only logged on
                // failure.
                if (item != IntPtr.Zero)
                {
                    trace.Log("Password added successfuly.");
                    // No item reference is returned to the caller, so it is released here.
                    CFRelease(item);
                    item = IntPtr.Zero;
                    trace.Exit();
                    return true;
                }
                else
                {
                    trace.Error("There was an error trying to store the password. Error:{0}",
                        result.ToString());
                    trace.Exit();
                    return false;
                }
            }
            finally
            {
                
                // Runs on every return path, including the early return when access creation
                // fails.
                if (keyChainAttributeList != null)
                {
                    keyChainAttributeList.Dispose();
                }

                if (accessObj != null)
                {
                    accessObj.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates one trusted-application object per path and wraps them in a SecAccess. The
        /// method stops with false at the first path that fails. secAccess is set only when true is
        /// returned. An empty appPaths gives an access with an empty trusted-application array.
        /// </summary>
        private bool CreateSecurityAccessForAppPaths(string description, List<String> appPaths, out SecCFObject secAccess)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            List<CFObject> trustedApps = new List<CFObject>();
            secAccess = null;
            int result = 0;

            foreach (var item in appPaths)
            {
                trace.Log("Creating Security Object for {0}", item);
                IntPtr accessObject = IntPtr.Zero;
                IntPtr appPath = IntPtr.Zero;
                List<byte> pathByteArray = new List<byte>(Encoding.UTF8.GetBytes(item));
                // Appends the null terminator the native call expects. For example, a 10-byte path
                // is copied as 11 bytes.
                pathByteArray.Add(Encoding.UTF8.GetBytes("\0")[0]);
                try
                {
                    appPath = Marshal.AllocHGlobal(pathByteArray.Count);
                    Marshal.Copy(pathByteArray.ToArray(), 0, appPath, pathByteArray.Count);
                }
                catch (Exception ex)
                {
                    trace.Error("There was a problem allocating memory for this call.");
                    trace.Except(ex);
                    trace.Exit();
                    return false;
                }

                // Success is judged by a non-zero application object. result is only logged.
                result = SecTrustedApplicationCreateFromPath(appPath, out accessObject);
                if (accessObject != IntPtr.Zero)
                {
                    // FromHandle does not retain, so the wrapper takes over the reference from the
                    // create call.
                    trustedApps.Add(SecCFObject.FromHandle(accessObject));
                    Marshal.FreeHGlobal(appPath);
                }
                else
                {
                    trace.Error("There was a problem trying to create the trusted app object for path {0}. Error {1}.",
                        item, result.ToString());
                    trace.Exit();
                    return false;
                }
            }

            using (var cfarrApps = CFArray.Create(trustedApps.ToArray()))
            {
                using (var cfsDesc = CFString.Create(description))
                {
                    IntPtr accessRef;
                    result = SecAccessCreate(cfsDesc.Handle, cfarrApps.Handle, out accessRef);
                    if (accessRef != IntPtr.Zero)
                    {
                        // Ownership passes to the caller, which disposes secAccess.
                        secAccess = SecCFObject.FromHandle(accessRef);
                    }
                    else
                    {
                        trace.Error("There was a problem trying to create the new Security object for {0}. Error {1}.",
                            cfsDesc.ToString(), result.ToString());
                        trace.Exit();
                        return false;
                    }

                    trace.Exit();
                    return true;
                }
            }
        }
    }
}
