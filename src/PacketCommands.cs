/*
 * Command codes for transfer packets, numbered implicitly from New = 0, so inserting or reordering
 * members changes every value after it.
 */
namespace SYNEVEL.FileUtility
{
    public enum PacketCommands
    {
        New,
        Abort,
        Pause,
        Continue,
        Data,
        Error,
        ShareList,
        ShareFileList,
        Missing,
        Sending_Done,
        Status,
        KeepAlive,
        ListenFolder,
        RemoveListenFolder,
        FolderUpdated,
        TransferMethod,
        MaxTransferRate
    }
}
