/*
 * Removes the lock named by LockId from a file, optionally through a proxy base URI. Like the
 * create call, it describes the Modify notification the removal will cause, so MeldaRixApi can
 * register it as expected.
 */
using System;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Requests;
using SyncCommon.SyncEngine.ENS;

namespace Obrotro.MeldaRix.ApiV3.ApiCalls
{
    public class FileLockDeleteCall : IApiCall, ITriggersEnsEvent
    {
        public string FileId { get; set; }
        public string LockId { get; set; }
        public string ZKProxyUriBase { get; set; }

        public IQuery Query(IInternalMeldaRixClient api)
        {
            return api.FileLock.DeleteByItem(api.Items.GetUri(FileId, ZKProxyUriBase), LockId);
        }

        public bool ValidateParameters()
        {
            // Only FileId is validated; LockId is passed to the service as given.
            return ParameterValidation.ValidateItemId(FileId);
        }

        public string ParametersToString()
        {
            return string.Format("ApiCall FileLockCreate: FileId='{0}'", FileId);
        }

        public ExpectedEnsEvent ExpectedEvent(DateTimeOffset callExecutionStarted, DateTimeOffset callExecutionEnded)
        {
            return new ExpectedEnsEvent
            {
                ApiCallName = "FileLockDeleteCall",
                Action = EnsEventType.Modify,
                ItemId = FileId,
                ApiCallStarted = callExecutionStarted,
                ApiCallEnded = callExecutionEnded
            };
        }
    }
}
