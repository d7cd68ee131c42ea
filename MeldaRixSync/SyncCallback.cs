/*
 * Declares a callback type that takes a job id and an error code.
 */
namespace Obrotro.MeldaRixSync.Monitor
{
    public delegate void SyncCallback(int jobId, int errorCode);
}
