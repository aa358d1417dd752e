/*
 * Nine transfer states with implicit values, so Paused is zero and reordering the members changes
 * their numbers.
 */
namespace SYNEVEL.FileUtility
{
    public enum FileTransferStatus
    {
        Paused,
        Waiting,
        Aborted,
        Sending,
        Receiving,
        Completed,
        Waiting_Complete,
        Repairing,
        Checking_Hash
    }
}
