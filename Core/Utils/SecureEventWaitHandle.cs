namespace JalvaRa.Utils
{
    using System;
    using System.Diagnostics;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using JalvaRa.Diagnostics;

    /// <summary>
    /// Wraps an <see cref="System.Threading.EventWaitHandle"/>.
    /// Adds security around cross-application event access.
    /// </summary>
    public class SecureEventWaitHandle : IDisposable
    {

        #region Wrapped EventWaitHandle

        /// <summary>
        /// The <see cref="System.Threading.EventWaitHandle"/> wrapped by this instance.
        /// </summary>
        protected EventWaitHandle ewh;
        /// <summary>
        /// Set at most once through ConfigureTrace. When null, errors go to
        /// System.Diagnostics.Trace.
        /// </summary>
        private FunctionTrace configuredTrace;

        /// <summary>
        /// Protected constructor.
        /// Accepts an initialized EventWaitHandle to be wrapped by this instance.
        /// </summary>
        /// <param name="ewh"><see cref="System.Threading.EventWaitHandle"/> to wrap in this instance.</param>
        protected SecureEventWaitHandle(EventWaitHandle ewh)
        {
            // ewh may be null: Create and Open return an unavailable instance instead of throwing
            // when the event cannot be created or opened.
            this.ewh = ewh;
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~SecureEventWaitHandle()
        {
            // Passing false leaves the wrapped handle to its own finalization; only Dispose()
            // releases it here.
            Dispose(false);
        }

        /// <summary>
        /// Calls <see cref="Dispose(System.Boolean)"/> with <c>true</c> and calls <see cref="GC.SuppressFinalize(object)"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes and clears the referenced <see cref="System.Threading.EventWaitHandle"/>.
        /// </summary>
        /// <param name="disposing">Set to <c>false</c> if disposed by the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (ewh != null)
                {
                    // Clearing the field makes repeated Dispose calls no-ops, turns IsAvailable
                    // false, and makes later members throw InvalidOperationException.
                    ewh.Dispose();
                    ewh = null;
                }
                configuredTrace = null;
            }
        }

        #endregion Wrapped EventWaitHandle

        #region Internal tracing

        /// <summary>
        /// Configure the diagnostic <see cref="FunctionTrace"/> for this instance.
        /// </summary>
        /// <param name="trace"><see cref="FunctionTrace"/> for diagnostic.</param>
        public void ConfigureTrace(FunctionTrace trace)
        {
            // The first non-null trace wins, and later calls cannot replace it.
            if (configuredTrace == null && trace != null)
            {
                configuredTrace = trace;
            }
        }

        /// <summary>
        /// Wrapper for <see cref="FunctionTrace.Log(JalvaRa.Diagnostics.FunctionTrace)"/>.
        /// </summary>
        /// <param name="trace">Active trace.</param>
        /// <param name="format">Formattable message to trace.</param>
        /// <param name="args">Arguments to format into trace.</param>
        private static void TraceLog(FunctionTrace trace, String format, params Object[] args)
        {
            if (trace != null)
            {
                trace.Log(format, args);
            }
            else
            {
                // String.Format throws FormatException if format and args do not match, so
                // messages must stay in step with their arguments.
                Trace.WriteLine(String.Format(format, args));
            }
        }

        /// <summary>
        /// Wrapper for <see cref="FunctionTrace.Error(JalvaRa.Diagnostics.FunctionTrace)"/>.
        /// </summary>
        /// <param name="trace">Active trace.</param>
        /// <param name="format">Formattable message to trace.</param>
        /// <param name="args">Arguments to format into trace.</param>
        private static void TraceError(FunctionTrace trace, String format, params Object[] args)
        {
            if (trace != null)
            {
                trace.Error(format, args);
            }
            else
            {
                Trace.WriteLine(String.Format(format, args));
            }
        }

        #endregion Internal tracing

        #region Safe construction

        /// <summary>
        /// Attempts to create an event.
        /// 
        /// If an event is created, arranges Modify and Synchronize rights for all users (i.e. for Authenticated Users and Everyone).
        /// The creation parameters also ensure that the creator is the event owner, and can delete the event.
        /// </summary>
        /// <param name="mode">Defines if the event is Auto or Manual reset.</param>
        /// <param name="name">The cross-process identifier for the event.</param>
        /// <param name="trace">Logger for diagnostic information.</param>
        /// <param name="openExisting">Whether to attempt to open a pre-existing event handle if the attempt to create fails.</param>
        /// <returns><see cref="SecureEventWaitHandle"/> wrapping a <see cref="System.Threading.EventWaitHandle"/> on success, or an instance with a null <see cref="System.Threading.EventWaitHandle"/> on failure.</returns>
        public static SecureEventWaitHandle Create(
            EventResetMode mode,
            string name,
            FunctionTrace trace = null,
            bool openExisting = true)
        {
            // This is the only case that throws. A name is needed for the event to be shared
            // across processes.
            if (String.IsNullOrEmpty(name))
            {
                TraceError(trace, "Invalid event wait handle name.");
                throw new ArgumentException("Value cannot be null or empty.", "name");
            }

            EventWaitHandleSecurity security = null;
            // On Windows the ACL grants the World SID Modify and Synchronize, so processes under
            // other accounts can set, reset and wait on the event. Mono gets no ACL.
            if (!CommonUtils.IsMono)
            {
                EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize,
                    AccessControlType.Allow);

                security = new EventWaitHandleSecurity();
                security.AddAccessRule(rule);
            }

            EventWaitHandle ewh = null;
            try
            {
                if (CommonUtils.IsMono)
                {
                    ewh = new EventWaitHandle(false, mode, name);
                }
                else
                {
                    bool createdNew = false;
                    // The event starts unsignaled. If one with this name already exists, it is
                    // opened and the security argument is not applied. createdNew is not read, so
                    // callers cannot tell which happened.
                    ewh = new EventWaitHandle(false, mode, name, out createdNew, security);
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Thrown when the name cannot be used for an event, for example when another kind
                // of synchronization object holds it. The result is then unavailable.
                TraceLog(trace, "Unable to create the EventWaitHandle named: {0}", name);
            }
            catch (UnauthorizedAccessException)
            {
                TraceLog(trace, "Unable to access the EventWaitHandle named: {0}", name);
                // An existing event whose ACL denies full access may still grant Modify and
                // Synchronize, the rights requested below. Any failure of that open is swallowed,
                // and the handle stays null.
                if (openExisting)
                {
                    try
                    {
                        ewh = EventWaitHandle.OpenExisting(name, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                    }
                    catch { }
                }
            }

            // Always returns an instance, so callers check IsAvailable before use. Exceptions
            // other than the two caught above reach the caller.
            SecureEventWaitHandle ewht = new SecureEventWaitHandle(ewh);
            ewht.ConfigureTrace(trace);
            return ewht;
        }

        /// <summary>
        /// Attempts to open an event.
        /// 
        /// Access rights opened (success or failure) on the event are as follows: Modify and Synchronize.
        /// </summary>
        /// <param name="name">The cross-process identifier for the event.</param>
        /// <param name="trace">Logger for diagnostic information.</param>
        /// <returns><see cref="SecureEventWaitHandle"/> wrapping a <see cref="System.Threading.EventWaitHandle"/> on success, or an instance with a null <see cref="System.Threading.EventWaitHandle"/> on failure.</returns>
        public static SecureEventWaitHandle Open(string name, FunctionTrace trace = null)
        {
            if (String.IsNullOrEmpty(name))
            {
                TraceError(trace, "Invalid event wait handle name.");
                throw new ArgumentException("Value cannot be null or empty.", "name");
            }

            EventWaitHandle ewh = null;
            try
            {
                if (CommonUtils.IsMono)
                {
                    ewh = EventWaitHandle.OpenExisting(name);
                }
                else
                {
                    // Requests only Modify and Synchronize, the rights Create grants to everyone,
                    // so events created under another account can still be opened.
                    ewh = EventWaitHandle.OpenExisting(name, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                TraceLog(trace, "Unable to find the EventWaitHandle named: {0}", name);
            }
            catch (UnauthorizedAccessException)
            {
                TraceLog(trace, "Unable to open the EventWaitHandle named: {0}", name);
            }

            // Failures above are logged only; the result is then unavailable rather than an
            // exception.
            SecureEventWaitHandle ewht = new SecureEventWaitHandle(ewh);
            ewht.ConfigureTrace(trace);
            return ewht;
        }

        #endregion Safe construction

        #region EventWaitHandle methods

        /// <summary>
        /// Is the instance referencing an event.
        /// </summary>
        public Boolean IsAvailable
        {
            get
            {
                // Also false after Dispose.
                return ewh != null;
            }
        }

        /// <summary>
        /// Gets a <see cref="System.Threading.WaitHandle"/> that is used to wait for the event to receive a signal.
        /// </summary>
        public WaitHandle WaitHandle
        {
            get
            {
                if (ewh == null)
                {
                    TraceError(configuredTrace, "Invalid use of null event wait handle: WaitHandle.");
                    throw new InvalidOperationException("Attempted to reference null WaitHandle.");
                }
                // The inner handle itself is returned, and disposing this wrapper disposes it too.
                return ewh;
            }
        }

        /// <summary>
        /// Sends a signal to unblock one or more threads waiting on the event.
        /// </summary>
        /// <returns><c>true</c> if the call succeeds; otherwise, <c>false</c>.</returns>
        public Boolean Set()
        {
            // Every member that needs the handle logs to the configured trace and throws
            // InvalidOperationException when it is null.
            if (ewh == null)
            {
                TraceError(configuredTrace, "Invalid use of null event wait handle: Set.");
                throw new InvalidOperationException("Attempted to set null WaitHandle.");
            }
            // In AutoReset mode one waiter is released and the event resets. In ManualReset mode
            // it stays signaled until Reset.
            return ewh.Set();
        }

        /// <summary>
        /// Clears the signal, causing threads to block, if the reset mode is Manual. This method has no effect if the reset mode is Auto.
        /// </summary>
        /// <returns><c>true</c> if the call succeeds; otherwise, <c>false</c>.</returns>
        public Boolean Reset()
        {
            if (ewh == null)
            {
                TraceError(configuredTrace, "Invalid use of null event wait handle: Reset.");
                throw new InvalidOperationException("Attempted to reset null WaitHandle.");
            }
            return ewh.Reset();
        }

        /// <summary>
        /// Blocks the current thread until the event receives a signal, using a 32-bit signed integer to specify the time interval in milliseconds and specifying whether to exit the synchronization domain before the wait.
        /// </summary>
        /// <returns><c>true</c> if the event is set; otherwise, <c>false</c>.</returns>
        public Boolean WaitOne()
        {
            if (ewh == null)
            {
                TraceError(configuredTrace, "Invalid use of null event wait handle: WaitOne.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }
            // Blocks with no timeout.
            return ewh.WaitOne();
        }

        /// <summary>
        /// Blocks the current thread until the event receives a signal, using a 32-bit signed integer to specify the time interval in milliseconds and specifying whether to exit the synchronization domain before the wait.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or <c>Timeout.Infinite</c> (-1) to wait indefinitely.</param>
        /// <returns><c>true</c> if the event is set; otherwise, <c>false</c>.</returns>
        public Boolean WaitOne(Int32 millisecondsTimeout)
        {
            if (ewh == null)
            {
                TraceError(configuredTrace, "Invalid use of null event wait handle: WaitOne.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }
            // -1 waits forever, and 0 tests the state without blocking.
            return ewh.WaitOne(millisecondsTimeout);
        }

        /// <summary>
        /// Blocks the current thread until the event receives a signal, using a <c>TimeSpan</c> to specify the time interval.
        /// </summary>
        /// <param name="timeout">A <c>TimeSpan</c> that represents the number of milliseconds to wait, or a <c>TimeSpan</c> that represents -1 milliseconds to wait indefinitely.</param>
        /// <returns><c>true</c> if the event is set; otherwise, <c>false</c>.</returns>
        public Boolean WaitOne(TimeSpan timeout)
        {
            if (ewh == null)
            {
                TraceError(configuredTrace, "Invalid use of null event wait handle: WaitOne.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }
            return ewh.WaitOne(timeout);
        }

        /// <summary>
        /// Blocks the current thread until the event receives a signal, using a 32-bit signed integer to specify the time interval in milliseconds and specifying whether to exit the synchronization domain before the wait.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or <c>Timeout.Infinite</c> (-1) to wait indefinitely.</param>
        /// <param name="exitContext"><c>true</c> to exit the synchronization domain for the context before the wait (if in a synchronized context), and reacquire it; otherwise, <c>false</c>.</param>
        /// <returns><c>true</c> if the event is set; otherwise, <c>false</c>.</returns>
        public Boolean WaitOne(Int32 millisecondsTimeout, Boolean exitContext)
        {
            if (ewh == null)
            {
                TraceError(configuredTrace, "Invalid use of null event wait handle: WaitOne.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }
            return ewh.WaitOne(millisecondsTimeout, exitContext);
        }

        /// <summary>
        /// Blocks the current thread until the event receives a signal, using a <c>TimeSpan</c> to specify the time interval and specifying whether to exit the synchronization domain before the wait.
        /// </summary>
        /// <param name="timeout">A <c>TimeSpan</c> that represents the number of milliseconds to wait, or a <c>TimeSpan</c> that represents -1 milliseconds to wait indefinitely.</param>
        /// <param name="exitContext"><c>true</c> to exit the synchronization domain for the context before the wait (if in a synchronized context), and reacquire it; otherwise, <c>false</c>.</param>
        /// <returns><c>true</c> if the event is set; otherwise, <c>false</c>.</returns>
        public Boolean WaitOne(TimeSpan timeout, Boolean exitContext)
        {
            if (ewh == null)
            {
                TraceError(configuredTrace, "Invalid use of null event wait handle: WaitOne.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }
            return ewh.WaitOne(timeout, exitContext);
        }
        #endregion EventWaitHandle methods
    }
}
