/*
 * Places a lock on a file, optionally through a proxy base URI, and converts the returned FileLock
 * into a response with its id, type, owner and expiry. The call implements ITriggersEnsEvent, so
 * after a successful run MeldaRixApi asks it for the change notification it will cause. The event
 * detector can then recognise that notification as self-induced.
 */
using System;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using SyncCommon.SyncEngine.ENS;
using EnsEventType = SyncCommon.SyncEngine.ENS.EnsEventType;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class FileLockCreateCall : IApiCall<FileLock, FileLockCreateResponse>, ITriggersEnsEvent
    {
        public string FileId { get; set; }
        public string ZKProxyUriBase { get; set; }

        public IQuery<FileLock> Query(IInternalMeldaRixClient api)
        {
            // The lock is sent with no properties set.
            var fileLock = new FileLock();
            return api.FileLock.CreateByItem(api.Items.GetUri(FileId, ZKProxyUriBase), fileLock);
        }

        public FileLockCreateResponse Result(FileLock result)
        {
            return new FileLockCreateResponse(result);
        }

        public bool ValidateParameters()
        {
            return ParameterValidation.ValidateItemId(FileId);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall FileLockCreate: FileId='{0}'", FileId);
        }
        public ExpectedEnsEvent ExpectedEvent(DateTimeOffset callExecutionStarted, DateTimeOffset callExecutionEnded)
        {
            // Describes a Modify notification for this file, bounded by the call's start and end
            // times.
            return new ExpectedEnsEvent
            {
                ApiCallName = "FileLockCreateCall",
                ItemId = FileId,
                Action = EnsEventType.Modify,
                ApiCallStarted = callExecutionStarted,
                ApiCallEnded = callExecutionEnded
            };
        }
    }

    public class FileLockCreateResponse
    {
        public string LockId { get; internal set; }
        public LockType? LockType { get; internal set; }
        public Principal Owner { get; internal set; }
        public int? ExpirationTimeInMinutes { get; internal set; }

        internal FileLockCreateResponse() { }
        /// <summary>
        /// LockType is unwrapped to its enum value. The internal constructors keep construction of
        /// this response inside this assembly.
        /// </summary>
        internal FileLockCreateResponse(FileLock filelock)
        {
            LockId = filelock.LockId;
            LockType = filelock.LockType.Enum;
            Owner = filelock.Owner;
            ExpirationTimeInMinutes = filelock.ExpirationTimeInMinutes;
        }
    }
}
