using System;
using System.Threading.Tasks;

namespace SyncCommon.Network
{
    //abstract out ping functionality
    public interface IAvailabilityTest : IDisposable
    {
        /// <summary>
        /// Asynchronous, so a slow probe does not block the caller.
        /// </summary>
        Task<bool> CheckNetworkUp();
    }
}
