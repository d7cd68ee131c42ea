using JalvaRa.Diagnostics;
using Obrotro.MeldaRix.GarsaVan.Interop;
using SyncCommon.Settings;
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan.OS.Mono
{
    /// <summary>
    /// The OS Specific functionality Workstation Session capabilities
    /// </summary>
   internal class SessionListener :ISessionListener
    {
       /// <summary>
       /// The handler is never stored or called, yet this always reports success.
       /// </summary>
       public bool SetHandler(SessionEventHandler handler)
       {
           return true;
       }
    }
}
