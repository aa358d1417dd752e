/*
 * Marks the direction of a transfer: Send is zero and Receive is one.
 */
namespace SYNEVEL.FileUtility
{
    public enum FileTransferType
    {
        Send,
        Receive
    }
}
