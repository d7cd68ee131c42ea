/*
 * Exposes network availability and a Change signal of type AutoResetSignal; disposable.
 */
using System;
using SyncCommon.Utils;

namespace SyncCommon.Network
{
    public interface IFrameworkEventReceiver : IDisposable
    {
        AutoResetSignal Change { get; }
        bool NetworkAvailable { get; }
    }
}
