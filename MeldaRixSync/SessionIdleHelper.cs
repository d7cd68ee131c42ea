using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;


namespace Obrotro.MeldaRixSync.Monitor
{
   /// @class SessionIdleHelper
    /// @brief This class exposes interfaces for managing the SessionIdle event.
    ///        Client applications like SyncMonitor and ConfigTool can use the SessionIdle event
    ///        to track and react correctly to the logged in user's activity.
    public class SessionIdleHelper
    {
        #region Class Constants

        /// Event name
        protected const string _cSessionIdleEventName = @"Global\MeldaRixSyncSessionIdleEvent";

        #endregion

        #region Class Data

        /// The event object for the known IdleTimeout event
        protected EventWaitHandle _sessionIdleEvent = null;

        /// Lock object
        protected static readonly object _lock = new object();

        /// Singleton static instance
        protected static volatile SessionIdleHelper _instance = null;

        #endregion

        #region DLL Interop

        protected struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 cbSize;

            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTime;
        }

        ///<summary>Gets the time of the last input event.</summary>
        ///<param name="plii">The structure that receives the information.</param>
        ///<returns>true if the function succeeds, otherwise false.</returns>
        [DllImport("user32.dll", SetLastError = true)]
        protected static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// GetTickCount interop to get uptime of the system in ms
        [DllImport("kernel32.dll")]
        static extern uint GetTickCount();

        #endregion

        /// Protected constructor.
        protected SessionIdleHelper()
            : base()
        {

        }

        /// Singleton instance creation routine
        public static SessionIdleHelper Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                // Double-checked locking; the volatile field makes the unlocked read see a fully
                // constructed instance.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new SessionIdleHelper();
                    }

                    return _instance;
                }
            }
        }

        /// Updates the session idle event based on the last user input time
        /// The caller needs to make sure that the appropriate LockSessionIdle calls are called 
        /// before making the call or getting the event.
        public void UpdateSessionIdleEvent()
        {
            var methodBase = System.Reflection.MethodBase.GetCurrentMethod();
            
            // First create the event
            CreateSessionIdleEvent();

            // Creation failures are only traced inside CreateSessionIdleEvent, so a null handle
            // here means this call cannot update the event.
            if (null == _sessionIdleEvent)
            {
                // We don't have a valid session idle event
                // Nothing we can do now
                return;
            }

            try
            {
                // Get the last user input time
                LASTINPUTINFO lastInputInfo = new LASTINPUTINFO();
                // The API rejects the structure unless cbSize holds its marshalled size, 8 bytes
                // for two 32-bit fields.
                lastInputInfo.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
                lastInputInfo.dwTime = 0;

                bool getInputInfo = GetLastInputInfo(ref lastInputInfo);

                if (!getInputInfo)
                {
                    // The failure is only traced; execution continues with dwTime still 0, so the
                    // idle time becomes the full system uptime and usually sets the event.
                    Trace.TraceError("SyncMonitor:{0}:GetLastInputError failed with last error: {1}", methodBase, Marshal.GetLastWin32Error());
                }

                uint uiLastInputTime = lastInputInfo.dwTime;

                // Get the OS time (in milliseconds) when the system has been started
                UInt32 systemUpTime = GetTickCount();

                UInt32 elapsedMillisecondsSinceLastUserInput = 0;

                // Both values are 32-bit millisecond tick counts that wrap after about 49.7 days;
                // equal values count as zero idle time.
                if (!(systemUpTime < uiLastInputTime))
                {
                    elapsedMillisecondsSinceLastUserInput = systemUpTime - uiLastInputTime;
                }
                else
                {
                    // GetTickCount has internal rollover counter
                    // https://msdn.microsoft.com/en-us/library/windows/desktop/ms724408(v=vs.85).aspx
                    elapsedMillisecondsSinceLastUserInput = UInt32.MaxValue - uiLastInputTime;
                    // The +1 accounts for the step from UInt32.MaxValue back to 0. Example: last
                    // input 4294967000, uptime 200 gives 295 + 1 + 200 = 496 ms.
                    elapsedMillisecondsSinceLastUserInput = elapsedMillisecondsSinceLastUserInput + 1;
                    elapsedMillisecondsSinceLastUserInput = elapsedMillisecondsSinceLastUserInput + systemUpTime;
                }

                // Check and set/reset the session idle event
                if (elapsedMillisecondsSinceLastUserInput > (1000 * 60))
                {
                    // The event is manual-reset, so it stays signalled for every waiter until a
                    // later call sees fresh input and resets it.
                    getInputInfo = _sessionIdleEvent.Set();

                    if (!getInputInfo)
                    {
                        Trace.TraceError("SyncMonitor:{0}:EventWaitHandle.Set: failed", methodBase);
                    }
                }
                else
                {
                    getInputInfo = _sessionIdleEvent.Reset();

                    if (!getInputInfo)
                    {
                        Trace.TraceError("SyncMonitor:{0}:EventWaitHandle.Reset: failed", methodBase);
                    }
                }

            }
            catch (Exception e)
            {
                Trace.TraceError("SyncMonitor:{0} Exception: {1}", methodBase, e.ToString());
            }
        }

        /// Creates the session idle event with appropriate rights handling
        /// Daemon token and GlobalEvents is an SH_PROTECTED kind of access, so should work for any user
        protected void CreateSessionIdleEvent()
        {
            var methodBase = System.Reflection.MethodBase.GetCurrentMethod();

            // The identity is only needed to build the ACL; disposing it does not affect the event
            // handle.
            using (WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent())
            {
                try
                {
                    // The handle is created once per instance and reused; concurrent first calls
                    // are not serialised, so two handles to the same named event can be opened.
                    if (null == _sessionIdleEvent)
                    {
                        bool eventCreatedNew = false;

                        // Create the SecurityAttributes that will be applied to the event object
                        // GA for the current user, GA for daemon token, Deny GA for anonymous

                        // Everything granted for the current user
                        EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();

                        // The Owner SID of the current process token, which may be a group such as
                        // Administrators rather than the user SID.
                        EventWaitHandleAccessRule currentUserFullControl =
                            new EventWaitHandleAccessRule(windowsIdentity.Owner,
                            EventWaitHandleRights.FullControl,
                            AccessControlType.Allow);

                        // Full control rights for the Daemon token user
                        EventWaitHandleAccessRule daemonUserFullControl =
                            new EventWaitHandleAccessRule(new SecurityIdentifier("S-1-5-18"),
                            EventWaitHandleRights.FullControl,
                            AccessControlType.Allow);

                        // Deny Full control rights for anonymous
                        EventWaitHandleAccessRule denyAnonymousFullControl =
                            new EventWaitHandleAccessRule(new SecurityIdentifier("S-1-5-2"),
                            EventWaitHandleRights.FullControl,
                            AccessControlType.Deny);

                        // SetAccessRule replaces any earlier rule for the same identity, so each
                        // of the three identities ends up with exactly one rule.
                        eventSecurity.SetAccessRule(currentUserFullControl);
                        eventSecurity.SetAccessRule(daemonUserFullControl);
                        eventSecurity.SetAccessRule(denyAnonymousFullControl);

                        // Opening an existing named event returns it without applying
                        // eventSecurity; eventCreatedNew tells which case happened but is not
                        // used.
                        _sessionIdleEvent = new EventWaitHandle(false,
                            EventResetMode.ManualReset,
                            _cSessionIdleEventName, out eventCreatedNew,
                            eventSecurity);
                    }
                }
                catch(Exception e)
                {
                    Trace.TraceError("SyncMonitor:{0} Exception: {1}", methodBase, e.ToString());
                }
            }
        }
    }
}
