/*
 * Entry point that hands one SyncUpdateService instance to the service control manager.
 */
using System.ServiceProcess;

namespace SyncUpdateService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new SyncUpdateService() });
        }
    }
}
