/*
 * Drives transfers between two joined peers over loopback TCP. One side calls Send or Get, and the
 * test reads the IFileTransfer each side reports, using WaitEnded to get the finished transfer.
 * The Started hook on a peer steers its side as a transfer begins, setting SaveTo, MaxRate or
 * Timeout. Outcomes are checked through Status, Error, Tag, ProcessedBytes and the bytes on disk.
 * StartSlowSend gives the abort and dispose tests a transfer that is still running when they act
 * on it.
 */
using System.IO;
using System.Linq;
using System.Threading;
using SYNEVEL.FileUtility;
using Xunit;

namespace FileUtility.Tests
{
    /// <summary>
    /// Sends and gets between two joined peers by TCP, steering them, and closing.
    /// </summary>
    public class TransferJobTests : PeerTest
    {
        /// <summary>
        /// Loopback address used for every Send and Get, and as the key that AbortTransfer matches.
        /// </summary>
        private const string IP = "127.0.0.1";

        [Fact]
        public void SendIntoTheRemoteShare()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            string v_File = MakeFile("out", "data.bin", 300000);
            b.Util.Share(Peer.Room, b, Folder("in"), "In", 3);

            // The remote path "In" names B's share, so the file lands under Dir\in with its own
            // name, and the tag travels to the receiver.
            a.Util.Send(Peer.Room, b, "In", v_File, IP, "tag", false);
            IFileTransfer v_Sent = a.WaitEnded(), v_Received = b.WaitEnded();
            Assert.Equal(FileTransferStatus.Completed, v_Received.Status);
            Assert.Equal(FileTransferStatus.Completed, v_Sent.Status);
            Assert.Equal(File.ReadAllBytes(v_File), File.ReadAllBytes(Path.Combine(Dir, "in", "data.bin")));
            Assert.Equal("tag", v_Received.Tag);
            // The receiver counts the whole 300000-byte file.
            Assert.Equal(300000, v_Received.ProcessedBytes);
            // The receiver passes through Checking_Hash before Completed, and the sender passes
            // through Sending.
            Assert.Contains(FileTransferStatus.Checking_Hash, Peer.Snapshot(b.Statuses));
            Assert.Contains(FileTransferStatus.Sending, Peer.Snapshot(a.Statuses));
            Assert.Contains("StartTransfer", Peer.Snapshot(a.Events));
            Assert.Contains("StartTransfer", Peer.Snapshot(b.Events));
        }

        [Fact]
        public void SendWithoutRemotePathWritesToSaveTo()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            string v_File = MakeFile("out", "data.bin", 5000);
            string v_Target = Path.Combine(Folder("in"), "saved.bin");
            // With no remote path there is no share to write into, so the receiver's Started hook
            // supplies the output stream.
            b.Started = a_Transfer => a_Transfer.SaveTo = File.Create(v_Target);

            a.Util.Send(Peer.Room, b, null, v_File, IP, null, false);
            Assert.Equal(FileTransferStatus.Completed, b.WaitEnded().Status);
            Assert.Equal(FileTransferStatus.Completed, a.WaitEnded().Status);
            Assert.Equal(File.ReadAllBytes(v_File), File.ReadAllBytes(v_Target));
        }

        /// <summary>
        /// Each error ends the send Aborted with it on the sending side.
        /// </summary>
        [Theory]
        [InlineData("Nope", "data.bin", FileTransferError.PathNotShared)]
        [InlineData("In", "missing.bin", FileTransferError.FileNotFound)]
        [InlineData(null, "data.bin", FileTransferError.StreamNotSet)]
        [InlineData("Gone", "data.bin", FileTransferError.StreamOpenFailed)]
        public void SendErrorsAbortTheSender(string a_RemotePath, string a_Name, FileTransferError a_Error)
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            MakeFile("out", "data.bin", 100);
            b.Util.Share(Peer.Room, b, Folder("in"), "In", 3);
            // Path.Combine only names the folder; unlike Folder("in"), nothing here makes it
            // exist.
            b.Util.Share(Peer.Room, b, Path.Combine(Dir, "gone"), "Gone", 3);

            a.Util.Send(Peer.Room, b, a_RemotePath, Path.Combine(Dir, "out", a_Name), IP, null, false);
            IFileTransfer v_Sent = a.WaitEnded();
            Assert.Equal(FileTransferStatus.Aborted, v_Sent.Status);
            Assert.Equal(a_Error, v_Sent.Error);
        }

        [Fact]
        public void GetFromAShare()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            string v_File = MakeFile("docs", "data.bin", 20000);
            b.Util.Share(Peer.Room, b, Path.Combine(Dir, "docs"), "Docs", 3);
            string v_Target = Path.Combine(Folder("in"), "got.bin");
            // In a Get the fetching side writes the file, so A's Started hook, not B's, sets
            // SaveTo.
            a.Started = a_Transfer => a_Transfer.SaveTo = File.Create(v_Target);

            a.Util.Get(Peer.Room, b, "Docs", "data.bin", IP, "mine");
            IFileTransfer v_Received = a.WaitEnded();
            Assert.Equal(FileTransferStatus.Completed, v_Received.Status);
            // The side that called Get holds a Receive transfer.
            Assert.Equal(FileTransferType.Receive, v_Received.Type);
            Assert.Equal("mine", v_Received.Tag);
            Assert.Equal(File.ReadAllBytes(v_File), File.ReadAllBytes(v_Target));
        }

        [Theory]
        [InlineData("Docs", "missing.bin", FileTransferError.FileNotFound)]
        [InlineData("Nope", "data.bin", FileTransferError.PathNotShared)]
        [InlineData("Docs", "..\\out\\data.bin", FileTransferError.PathNotShared)]
        public void GetErrorsComeBackWithTheTag(string a_RemotePath, string a_Name, FileTransferError a_Error)
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            MakeFile("docs", "data.bin", 100);
            // This file exists only so that the ..\ case fails for leaving the share, not for a
            // missing file.
            MakeFile("out", "data.bin", 100);
            b.Util.Share(Peer.Room, b, Path.Combine(Dir, "docs"), "Docs", 3);

            a.Util.Get(Peer.Room, b, a_RemotePath, a_Name, IP, "mine");
            IFileTransfer v_Received = a.WaitEnded();
            Assert.Equal(FileTransferStatus.Aborted, v_Received.Status);
            Assert.Equal(a_Error, v_Received.Error);
            // The tag given to Get comes back even when the transfer is aborted.
            Assert.Equal("mine", v_Received.Tag);
        }

        /// <summary>
        /// The receiver's MaxRate reaches the sender and slows it; a pause on the sender holds both
        /// sides until it continues.
        /// </summary>
        [Fact]
        public void PauseContinueAndMaxRate()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            string v_File = MakeFile("out", "data.bin", 200000);
            b.Util.Share(Peer.Room, b, Folder("in"), "In", 3);
            // The cap is set on the receiving side only; the next assertion shows it reaching the
            // sender.
            b.Started = a_Transfer => a_Transfer.MaxRate = 100000;

            a.Util.Send(Peer.Room, b, "In", v_File, IP, null, false);
            // Waits until bytes are flowing, so the pause lands mid-transfer.
            Peer.WaitFor(() => Peer.Snapshot(b.Transfers).Count == 1 && b.Transfers[0].ProcessedBytes > 0);
            IFileTransfer v_Sent = a.Transfers[0], v_Received = b.Transfers[0];
            Assert.Equal(100000, v_Sent.MaxRate);
            v_Sent.Pause();
            Peer.WaitFor(() => v_Received.Status == FileTransferStatus.Paused);
            int v_Bytes = v_Received.ProcessedBytes;
            Thread.Sleep(500);
            // While paused, the receiver's count holds still for 500 ms.
            Assert.Equal(v_Bytes, v_Received.ProcessedBytes);
            // 130000 leaves 30% headroom above the 100000 cap for measurement noise.
            Assert.True(v_Sent.BytesPerSec < 130000, "rate " + v_Sent.BytesPerSec);

            v_Sent.Continue();
            Assert.Equal(FileTransferStatus.Completed, b.WaitEnded().Status);
            Assert.Equal(FileTransferStatus.Completed, a.WaitEnded().Status);
        }

        /// <summary>
        /// A sends into B's share, slowed by B's MaxRate; returns A and B once data flows.
        /// </summary>
        private Peer[] StartSlowSend()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer b = v_Peers[1];
            b.Util.Share(Peer.Room, b, Folder("in"), "In", 3);
            // A 50000 cap on a 200000-byte file keeps the send running long enough for the caller
            // to act on it.
            b.Started = a_Transfer => a_Transfer.MaxRate = 50000;
            v_Peers[0].Util.Send(Peer.Room, b, "In", MakeFile("out", "data.bin", 200000), IP, null, false);
            // Returns only once B has received some bytes, so the transfer is in flight.
            Peer.WaitFor(() => Peer.Snapshot(b.Transfers).Count == 1 && b.Transfers[0].ProcessedBytes > 0);
            return v_Peers;
        }

        [Fact]
        public void AbortOnOneSideEndsTheOther()
        {
            Peer[] v_Peers = StartSlowSend();
            Peer a = v_Peers[0], b = v_Peers[1];
            // The abort is issued on the receiving side; the sender must also end Aborted.
            b.Transfers[0].Abort();
            Assert.Equal(FileTransferStatus.Aborted, a.WaitEnded().Status);
            Assert.Equal(FileTransferStatus.Aborted, b.WaitEnded().Status);
        }

        [Fact]
        public void ASideThatHearsNothingTimesOut()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            b.Util.Share(Peer.Room, b, Folder("in"), "In", 3);
            b.Started = a_Transfer =>
            {
                // Set inside Started so that it applies to this transfer: B gives up after 1500 ms
                // of silence.
                a_Transfer.Timeout = 1500;
                // From then on, A's Deliver returns false, so B hears nothing further, times out,
                // and both sides end Aborted.
                a.Deliver = a_Peer => false;
            };

            a.Util.Send(Peer.Room, b, "In", MakeFile("out", "data.bin", 1000), IP, null, false);
            Assert.Equal(FileTransferStatus.Aborted, b.WaitEnded().Status);
            Assert.Equal(FileTransferStatus.Aborted, a.WaitEnded().Status);
        }

        [Fact]
        public void AbortTransferEndsTheTransfersWithThatIP()
        {
            Peer[] v_Peers = StartSlowSend();
            Peer a = v_Peers[0], b = v_Peers[1];
            // A's abort by IP also ends B's side of the same transfer.
            a.Util.AbortTransfer(IP);
            Assert.Equal(FileTransferStatus.Aborted, a.WaitEnded().Status);
            Assert.Equal(FileTransferStatus.Aborted, b.WaitEnded().Status);
        }

        /// <summary>
        /// Disposing ends the running transfer on both sides and removes each share.
        /// </summary>
        [Fact]
        public void DisposeEndsTransfersAndShares()
        {
            Peer[] v_Peers = StartSlowSend();
            Peer a = v_Peers[0], b = v_Peers[1];
            // This share is added after the send has started, so dispose has both a running
            // transfer and a share to end.
            a.Util.Share(Peer.Room, a, Folder("docs"), "Docs", 3);
            a.Dispose();
            Assert.Equal(FileTransferStatus.Aborted, a.WaitEnded().Status);
            Assert.Equal(FileTransferStatus.Aborted, b.WaitEnded().Status);
            // Disposing records "-Docs" for the share, the same call RemoveShare records.
            Assert.Equal(new[] { "+Docs", "-Docs" }, Peer.Snapshot(a.Calls));
        }
    }
}
