/*
 * Adapts the API client's ILogger to FunctionTrace. The constructor enters one trace, for the
 * given method or else for the constructor itself, and every log call writes through that single
 * trace. Each overload that takes an exception logs the message first and then the exception. The
 * level reported to the client is worked out from FunctionTrace.MaxLevel on every read.
 */
using JalvaRa.Diagnostics;
using System;
using System.Reflection;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    /// <summary>
    /// Passes the MeldaRix API client's log calls to FunctionTrace.
    /// </summary>
    public class ClientApiLogger : global::MeldaRix.Api.Client.Logging.ILogger
    {
        FunctionTrace _trace;

        public bool LogCallerMember => false;

        public ClientApiLogger(MethodBase method = null)
        {
            _trace = FunctionTrace.Enter(method ?? MethodBase.GetCurrentMethod());
        }

        public global::MeldaRix.Api.Client.Logging.LogLevel LogLevel
        {
            get
            {
                // Maps the trace ceiling onto client levels case by case. For example, Data gives
                // Trace, Warning gives Debug, Error gives Warn, and Entry, General and Verbose all
                // give Info. Any value not listed gives Off.
                switch (FunctionTrace.MaxLevel)
                {
                    case FunctionTraceLevel.Off: return global::MeldaRix.Api.Client.Logging.LogLevel.Off;
                    case FunctionTraceLevel.Error: return global::MeldaRix.Api.Client.Logging.LogLevel.Warn;
                    case FunctionTraceLevel.Entry:
                    case FunctionTraceLevel.General:
                    case FunctionTraceLevel.Verbose:
                        return global::MeldaRix.Api.Client.Logging.LogLevel.Info;
                    case FunctionTraceLevel.Warning: return global::MeldaRix.Api.Client.Logging.LogLevel.Debug;
                    case FunctionTraceLevel.Data: return global::MeldaRix.Api.Client.Logging.LogLevel.Trace;
                    default: return global::MeldaRix.Api.Client.Logging.LogLevel.Off;
                }
            }

            // Values assigned by the client are discarded, so the level always follows
            // FunctionTrace.MaxLevel.
            set
            {
            }
        }

        public void Trace(string message)
        {
            // Client Trace messages are written at the Entry level and Debug messages at the Data
            // level.
            _trace.Log(FunctionTraceLevel.Entry, message);
        }

        public void Trace(Exception exception, string message)
        {
            _trace.Log(FunctionTraceLevel.Entry, message);
            _trace.Except(exception);
        }

        public void Debug(string message)
        {
            _trace.Log(FunctionTraceLevel.Data, message);
        }

        public void Debug(Exception exception, string message)
        {
            _trace.Log(FunctionTraceLevel.Data, message);
            _trace.Except(exception);
        }

        public void Info(string message)
        {
            // Info messages are written at General and Warn messages at Warning.
            _trace.Log(FunctionTraceLevel.General, message);
        }

        public void Info(Exception exception, string message)
        {
            _trace.Log(FunctionTraceLevel.General, message);
            _trace.Except(exception);
        }

        public void Warn(string message)
        {
            _trace.Log(FunctionTraceLevel.Warning, message);
        }

        public void Warn(Exception exception, string message)
        {
            _trace.Log(FunctionTraceLevel.Warning, message);
            _trace.Except(exception);
        }

        /// <summary>
        /// Error and Fatal both go through the trace's Error call, so the trace output does not
        /// distinguish them.
        /// </summary>
        public void Error(string message)
        {
            _trace.Error(message);
        }

        public void Error(Exception exception, string message)
        {
            _trace.Error(message);
            _trace.Except(exception);
        }

        public void Fatal(string message)
        {
            _trace.Error(message);
        }

        public void Fatal(Exception exception, string message)
        {
            _trace.Error(message);
            _trace.Except(exception);
        }
    }
}
