/*
 * Carries a token state notification to subscribers as a result code plus an identifier. It
 * reports no job or file: JobId is always 0 and FilePath is always empty.
 */
using JalvaRa.SyncEngine;

namespace SyncEngineDirectAPI
{
    public class AuthenticationStateChangeEventArgs : SyncEngineEventArgs
    {
        private SfResult _result;
        private string _authId;

        public AuthenticationStateChangeEventArgs(SfResult result, string authId)
        {
            // ArgType is a get-only auto-property, so this constructor is the only place it can be
            // set.
            ArgType = EventArgumentType.TokenStateChange;
            _result = result;
            _authId = authId;
        }

        public SfResult Result
        {
            get
            {
                return _result;
            }
        }

        public string AuthId
        {
            get
            {
                return _authId;
            }
        }

        public override EventArgumentType ArgType
        {
            get;
        }

        public override uint JobId
        {
            get { return 0; }
        }

        public override string FilePath
        {
            get { return string.Empty; }
        }
    }
}
