using System;
using SyncCommon.SyncEngine.ENS;

namespace Obrotro.MeldaRix.ApiV3
{
    /// <summary>
    /// If an event expected after an api call is executed, this allows
    /// the api to describe that expected event.
    /// </summary>
    public interface ITriggersEnsEvent
    {
        /// <summary>
        /// Fetch the expected event description.
        /// </summary>
        ExpectedEnsEvent ExpectedEvent(DateTimeOffset callExecutionStarted, DateTimeOffset callExecutionEnded);
    }
}
