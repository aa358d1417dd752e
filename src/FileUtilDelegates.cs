/*
 * Declares the handler signatures for file-utility and transfer events; each takes one
 * event-arguments object and returns nothing, and the events in IFileUtilEvents and
 * IFileTransferEvents use these types.
 */
namespace SYNEVEL.FileUtility
{
    public delegate void FileUtilFileListReceived(FileListReceivedEventArgs a_Args);
    public delegate void FileUtilFolderShare(FolderShareEventArgs a_Args);
    public delegate void FileUtilFolderUpdated(FolderUpdatedEventArgs a_Args);
    public delegate void FileUtilShareListReceived(ShareListReceivedEventArgs a_Args);
    public delegate void FileUtilStartTransfer(StartTransferEventArgs a_Args);
    public delegate void FileTransferEnded(TransferEndedEventArgs a_Args);
    public delegate void FileTransferUpdated(TransferUpdatedEventArgs a_Args);
}
