/*
 * Run, stop and interrupt states of a zone under player sync.
 */
namespace TorroRen.Client.Sync
{
    public enum ZoneState
    {
        Running,
        Stopping,
        Stopped,
        Interrupted,
        InterruptInProgress
    }
}
