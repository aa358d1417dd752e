/*
 * Sets the internal callback contract a FileTransfer uses to reach the object that manages it. The
 * contract offers a shared lock object and calls that send control and data messages (abort,
 * pause, continue, status, keep-alive, missing-packet requests, rate). It also offers calls that
 * report when the transfer aborts, completes, has collected its clients or needs missing packets.
 */
using IXVIRO.Net;
using IXVIRO.Objects;

namespace SYNEVEL.FileUtility
{
    internal interface IFileTransferOwner
    {
        object LockObject { get; }

        void PassData(object a_Classroom, object a_Dest, object a_Sender, byte[] a_Data, int a_DataLen);

        void RemoveTransfer(FileTransfer a_Transfer);

        void SendAbort(FileTransfer a_Transfer, object a_Client);

        /// <summary>
        /// The overload with no client argument, next to the per-client overload above.
        /// </summary>
        void SendAbort(FileTransfer a_Transfer);

        void SendPause(FileTransfer a_Transfer);

        void SendContinue(FileTransfer a_Transfer);

        void SendData(FileTransfer a_Transfer, byte[] a_Data, int a_Length, int a_Position);

        void SendStatus(FileTransfer a_Transfer, FileTransferStatus a_Status);

        void SendKeepAlive(FileTransfer a_Transfer);

        void SendGetMissing(FileTransfer a_Transfer);

        void SendMaxRate(FileTransfer a_Transfer, int a_Rate);

        void Abort(FileTransfer a_Transfer);

        void Completed(FileTransfer a_Transfer);

        void ClientsCollected(FileTransfer a_Transfer);

        void GetMissingPackets(FileTransfer a_Transfer);
    }
}
