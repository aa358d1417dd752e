/*
 * Lists the error codes for a transfer: OK is zero, and the other ten codes have explicit values
 * from one to ten.
 */
namespace SYNEVEL.FileUtility
{
    public enum FileTransferError
    {
        OK = 0,
        FileNotFound = 1,
        PathNotShared = 2,
        NoReceivers = 3,
        TooManyLostPackets = 4,
        StreamOpenFailed = 5,
        StreamNotSet = 6,
        TransferCorrupted = 7,
        SocketReadFailed = 8,
        AllReceiversAborted = 9,
        SocketOpenFailed = 10
    }
}
