/*
 * Defines sync event types that all implement ISyncEvent. Most carry no data, so the class alone
 * identifies what happened. A few carry a job id, a queue state or progress counts taken from
 * primary constructors.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Actions;

public class DisplayPasswordResetEvent : ISyncEvent
{
}

public class DisplayPreferencesEvent : ISyncEvent
{
}

public class UnpauseEngineNeededEvent : ISyncEvent
{
}

// "[CHANGE...]" or hyperlink in ques balloon clicked
public class DisplayInitialSetupEvent : ISyncEvent
{
}

//[CHANGE ACCOUNT] is clicked when sync is already configured.
public class DisplaySyncConfiguredBalloonEvent : ISyncEvent
{
}

public class RestartSyncClickedEvent : ISyncEvent
{
}

public class ReportAnIssueClickedEvent : ISyncEvent
{
}

public class SubmitFeedbackClickedEvent : ISyncEvent
{
}

public class DisplayNeedConfigurationBalloonEvent : ISyncEvent
{
}

public class CloudOrLocalCheckCompletedEvent : ISyncEvent
{
}

/// <summary>
/// The primary-constructor parameter is copied into a settable property, so the job id can still be
/// changed after construction.
/// </summary>
public class SyncJobRootFolderNotFoundEvent(uint jobId) : ISyncEvent
{
    public uint JobId { get; set; } = jobId;
}

public class CloudOrLocalCheckStartedEvent : ISyncEvent
{
}

public class SyncQueueStateChangeEvent(GarsaVanQueueState newState) : ISyncEvent
{
    public GarsaVanQueueState NewState { get; set; } = newState;
}

public class SyncingProgressChangeEvent(uint jobId, long countTotal, long countDone) : ISyncEvent
{
    /// <summary>
    /// These three values are get-only, unlike JobId and NewState above, so progress values are
    /// fixed once the event is built.
    /// </summary>
    public uint JobId { get; } = jobId;
    public long CountTotal { get; } = countTotal;
    public long CountDone { get; } = countDone;
}

public class SyncExitClickedEvent : ISyncEvent
{
}
