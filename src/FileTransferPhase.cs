/*
 * Four transfer phases with implicit values, so None is zero.
 */
namespace SYNEVEL.FileUtility
{
    public enum FileTransferPhase
    {
        None,
        CollectClients,
        CollectMissing,
        Send
    }
}
