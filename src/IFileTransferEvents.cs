/*
 * Declares the two events every transfer exposes: progress updates and the end.
 */
namespace SYNEVEL.FileUtility
{
    public interface IFileTransferEvents
    {
        event FileTransferUpdated eventTransferUpdated;

        event FileTransferEnded eventTransferEnded;
    }
}
