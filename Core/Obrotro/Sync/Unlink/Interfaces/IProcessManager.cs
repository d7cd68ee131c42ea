/*
 * Starts a process from a path or finds one by name, returning IProcessWrapper.
 */
namespace Obrotro.Sync.Unlink.Interfaces
{
    public interface IProcessManager
    {
        IProcessWrapper Start(string path);

        IProcessWrapper GetByName(string procName);
    }
}
