/*
 * Handle to one process: its path, running state, waiting for exit and termination.
 */
namespace Obrotro.Sync.Unlink.Interfaces
{
    public interface IProcessWrapper
    {
        void Terminate();

        bool IsRunning();

        string Path { get; }

        bool WaitForExit();
    }
}
