using System;
using System.IO;
using System.Linq;
using SYNEVEL.FileUtility;
using Xunit;

namespace FileUtility.Tests
{
    /// <summary>
    /// Sends to two receivers at once, by multicast and by UDP unicast, and the repair of what a
    /// receiver missed.
    /// </summary>
    public class MulticastTests : PeerTest
    {
        /// <summary>
        /// A sends to the group; B and C save into files of their own, then run a_Started.
        /// </summary>
        private IFileTransfer SendToTwo(Peer[] a_Peers, bool a_UseUdpUnicast, Action<Peer> a_Started)
        {
            string v_File = MakeFile("out", "data.bin", 400000);
            foreach (Peer v_Peer in a_Peers.Skip(1))
            {
                string v_Target = Path.Combine(Folder("in"), v_Peer.Name + ".bin");
                v_Peer.Started = a_Transfer =>
                {
                    a_Transfer.SaveTo = File.Create(v_Target);
                    a_Started(v_Peer);
                };
            }
            a_Peers[0].Util.Send(Peer.Room, "all", null, v_File, Peer.Group, null, a_UseUdpUnicast);
            IFileTransfer v_Sent = a_Peers[0].WaitEnded();
            Assert.Equal(FileTransferStatus.Completed, v_Sent.Status);
            Assert.True(v_Sent.UseMulticast);
            return v_Sent;
        }

        /// <summary>
        /// Each given receiver's copy equals the file, and the send lists it Completed.
        /// </summary>
        private void AssertReceived(IFileTransfer a_Sent, params Peer[] a_Receivers)
        {
            foreach (Peer v_Peer in a_Receivers)
            {
                Assert.Equal(FileTransferStatus.Completed, a_Sent.Receivers.Cast<ITransferReceiver>().Single(a_Receiver => a_Receiver.Client == v_Peer).Status);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Dir, "out", "data.bin")), File.ReadAllBytes(Path.Combine(Dir, "in", v_Peer.Name + ".bin")));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SendToTwoReceivers(bool a_UseUdpUnicast)
        {
            Peer[] v_Peers = Join("A", "B", "C");
            AssertReceived(SendToTwo(v_Peers, a_UseUdpUnicast, a_Peer => { }), v_Peers[1], v_Peers[2]);
        }

        /// <summary>
        /// A send that no receiver takes ends Aborted: NoReceivers when none answers,
        /// AllReceiversAborted when each one refuses it (having no SaveTo).
        /// </summary>
        [Theory]
        [InlineData(1, FileTransferError.NoReceivers)]
        [InlineData(3, FileTransferError.AllReceiversAborted)]
        public void NobodyReceives(int a_Peers, FileTransferError a_Error)
        {
            Peer a = Join(new[] { "A", "B", "C" }.Take(a_Peers).ToArray())[0];
            a.Util.Send(Peer.Room, "all", null, MakeFile("out", "data.bin", 100), Peer.Group, null, false);
            IFileTransfer v_Sent = a.WaitEnded();
            Assert.Equal(FileTransferStatus.Aborted, v_Sent.Status);
            Assert.Equal(a_Error, v_Sent.Error);
        }

        /// <summary>
        /// C hears nothing after answering, so it never reports its missing pieces: A aborts it
        /// after its Timeout, and completes with B.
        /// </summary>
        [Fact]
        public void ASilentReceiverDoesNotStopTheOthers()
        {
            Peer[] v_Peers = Join("A", "B", "C");
            Peer c = v_Peers[2];
            v_Peers[0].Started = a_Transfer => a_Transfer.Timeout = 3000;
            IFileTransfer v_Sent = SendToTwo(v_Peers, false, a_Peer =>
            {
                if (a_Peer == c)
                {
                    c.Hold();
                }
            });
            AssertReceived(v_Sent, v_Peers[1]);
            Assert.Equal(FileTransferStatus.Aborted, v_Sent.Receivers.Cast<ITransferReceiver>().Single(a_Receiver => a_Receiver.Client == c).Status);
        }

        /// <summary>
        /// C hears of the transfer method only after the data went out, reports it all missing,
        /// and gets it from the resend.
        /// </summary>
        [Fact]
        public void MissingPiecesAreResent()
        {
            Peer[] v_Peers = Join("A", "B", "C");
            Peer a = v_Peers[0], c = v_Peers[2];
            a.Started = a_Transfer => a_Transfer.eventTransferUpdated += a_Args =>
            {
                if (a_Args.Transfer.Status == FileTransferStatus.Waiting_Complete)
                {
                    c.Release();
                }
            };
            IFileTransfer v_Sent = SendToTwo(v_Peers, false, a_Peer =>
            {
                if (a_Peer == c)
                {
                    c.Hold();
                }
            });
            AssertReceived(v_Sent, v_Peers[1], c);
            Assert.Contains(FileTransferStatus.Repairing, Peer.Snapshot(a.Statuses));
        }
    }
}
