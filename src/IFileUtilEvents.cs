/*
 * Declares the five events IFileUtil implements: one for each FileUtil delegate in
 * FileUtilDelegates, leaving out the two transfer delegates.
 */
namespace SYNEVEL.FileUtility
{
    public interface IFileUtilEvents
    {
        event FileUtilFolderShare eventFolderShare;

        event FileUtilFileListReceived eventFileListReceived;

        event FileUtilShareListReceived eventShareListReceived;

        event FileUtilStartTransfer eventStartTransfer;

        event FileUtilFolderUpdated eventFolderUpdated;
    }
}
