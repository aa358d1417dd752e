/*
 * Defines the public face of one file transfer: read-only identity and progress values, a few
 * settable tuning values (SaveTo, MaxRate, Timeout, UseTimeout, Parity), the receiver list, and
 * the Abort, Pause and Continue controls. It inherits the update and end events from
 * IFileTransferEvents and the Dispose contract from IDisposable.
 */
using System.Collections;
using System.IO;
using IXVIRO.Objects;

namespace SYNEVEL.FileUtility
{
    public interface IFileTransfer : IFileTransferEvents, System.IDisposable
    {
        object Classroom { get; }

        object Destination { get; }

        object Sender { get; }

        object Tag { get; }

        FileTransferStatus Status { get; }

        FileTransferError Error { get; }

        string Filename { get; }

        int Length { get; }

        int PacketSize { get; }

        FileTransferType Type { get; }

        FileStream SaveTo { get; set; }

        int MaxRate { get; set; }

        double BytesPerSec { get; }

        int Timeout { get; set; }

        bool UseTimeout
        {
            get;
            set;
        }

        string IP { get; }

        bool UseMulticast
        {
            get;
        }

        int Port { get; }

        int Parity { get; set; }

        string FullFilename { get; }

        int ProcessedBytes { get; }

        /// <summary>
        /// A non-generic list, so callers must cast each element to its real type.
        /// </summary>
        ArrayList Receivers { get; }

        void Abort();

        void Pause();

        void Continue();
    }
}
