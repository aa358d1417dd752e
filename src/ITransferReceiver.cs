/*
 * Gives a read-only view of one transfer receiver: its client, status and error.
 */
using IXVIRO.Objects;

namespace SYNEVEL.FileUtility
{
    public interface ITransferReceiver
    {
        IUser Client { get; }

        FileTransferStatus Status { get; }

        FileTransferError Error { get; }
    }
}
