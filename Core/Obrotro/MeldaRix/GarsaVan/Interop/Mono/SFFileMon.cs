/*
 * Connects a native file-monitoring library to managed callbacks. Register stores the caller's
 * callback under a new integer id, maps the lowercased path to that id, and gives native code the
 * id as its context together with one shared static delegate. When native code fires,
 * CallbackManager turns the context back into the id, finds the callback under the lock, decodes
 * the UTF-8 path buffers and invokes it. Unregister removes both map entries before asking native
 * code to stop. The class also exposes other native calls: trashing a file, posting a file state
 * change, getting a SAML token and checking whether a file is hidden.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using JalvaRa.Diagnostics;

using JalvaRa.SyncEngine;


namespace Obrotro.MeldaRix.GarsaVan.Interop.Mono
{
	public class SFFileMon
	{
		// File monitor callbacks.
		private static int _nextCallbackId = 0;
		private static object _lock = new object();
		private static Dictionary<int, SfFileEventCallback> _idToCallback = new Dictionary<int, SfFileEventCallback>();
		private static Dictionary<string, int> _pathToId = new Dictionary<string, int>();
		/// <summary>
		/// Kept in a static readonly field so the delegate marshalled as a function pointer stays
		/// reachable while native code may still call it.
		/// </summary>
		private static readonly SfFileEventCallbackInternal _callbackManager = CallbackManager;
		
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void SfFileEventCallbackInternal(IntPtr context, IntPtr orgfile, int orgsize, IntPtr modfile, int modsize, SfFileNotificationReason reason);
		
		[DllImport("libSFFileMonitor.I")]
		private static extern int SfRegisterFileNotificationHandler(
			[In] string monitored_path,
			[In, MarshalAs(UnmanagedType.FunctionPtr)]SfFileEventCallbackInternal pfnFileChangedHandler,
			[In] IntPtr context);
		
		[DllImport("libSFFileMonitor.I")]
		private static extern int SfUnregisterFileNotificationHandler([In] string monitored_path);
		
		public static void Register(string path, SfFileEventCallback callback)
		{
			int index;
			IntPtr ptr;
		
			lock (_lock) {
				// The id itself, not an address, becomes the context pointer; the third
				// registration passes new IntPtr(2).
				index = _nextCallbackId++;
				ptr = new IntPtr(index);
				_idToCallback.Add(index, callback);
				// Keys are lowercased, so registering "/A" after "/a" throws here, after the
				// callback was already added under its id.
				_pathToId.Add(path.ToLower(), index);
			}
			
			SfRegisterFileNotificationHandler(path, _callbackManager, ptr);
		}
		
		public static void Unregister(string path)
		{
			lock (_lock) {
				// An unknown path skips this cleanup, but the native unregister below still runs.
				if (_pathToId.ContainsKey(path.ToLower()))
				{
					int index = _pathToId[path.ToLower()];
					_pathToId.Remove(path.ToLower());
			
					if (_idToCallback.ContainsKey(index)) {
						_idToCallback.Remove(index);
					}
				}
			}
			
			SfUnregisterFileNotificationHandler(path);
		}
		
		private static void CallbackManager(IntPtr context, IntPtr orgfile, int orgsize, IntPtr modfile, int modsize, SfFileNotificationReason reason)
		{
			SfFileEventCallback callback = null;
			int index = context.ToInt32();
			lock (_lock) {
				// If Unregister has already removed this id, callback stays null and the event is
				// dropped.
				if (_idToCallback.ContainsKey(index))
					callback = _idToCallback[index];
			}
			
			if (callback != null)
			{
				string srcFile = string.Empty;
				string dstFile = string.Empty;
			
				if (orgfile != IntPtr.Zero)
				{
					// Sizes are byte counts, and trailing NULs are trimmed after decoding; six
					// bytes "a.txt\0" give "a.txt".
					byte[] orgfilebytes = new byte[orgsize];
					Marshal.Copy(orgfile, orgfilebytes, 0, orgfilebytes.Length);
					srcFile = Encoding.UTF8.GetString(orgfilebytes).TrimEnd('\0');
				}
			
				if (modfile != IntPtr.Zero)
				{
					byte[] modfilebytes = new byte[modsize];
					Marshal.Copy(modfile, modfilebytes, 0, modfilebytes.Length);
					dstFile = Encoding.UTF8.GetString(modfilebytes).TrimEnd('\0');
				}
			
				// Runs outside the lock, so other threads can register or unregister while the
				// callback executes.
				callback(srcFile, dstFile, reason);
			}
		}
		
		[DllImport("libSFFileMonitor.I")]
		public static extern int SfFileMonitorTrashFile(
			[In] string path_to_trash);
		
		[DllImport("libSFFileMonitor.I")]
		public static extern SfResult SfPostFileStateChangeToDistributedNotificationCenter(
			[In] string filename, [In] int newState);

		internal static bool IsFileHidden(string path)
		{
			FunctionTrace fnTrace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug, "path = '{0}'", path);
			bool hidden = false;
			SfResult res = SfIsHiddenWithXAttr(path, out hidden);
			// Any result other than success is logged and reported as not hidden.
			if (res != SfResult.SF_ERROR_SUCCESS) {
				fnTrace.Error("SfIsHiddenWithXAttr() returned {0} for path '{1}'", res.ToString(), path);
				fnTrace.Exit("File hidden = false");
				return false;
			}
			fnTrace.Exit("File hidden = {0}", hidden);
			return hidden;
		}
		
		[DllImport("libSFFileMonitor.I")]
		internal static extern SfResult SfGetSamlToken(
			[In] string subdomain,
			[In] string user_id,
			[In] string password,
			[In, Out] ref string saml_token);

		[DllImport("libSFFileMonitor.I")]
		private static extern SfResult SfIsHiddenWithXAttr(
			[In] string path, 
			out bool hidden);
	}
}
