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
        private void SendToTwo(Peer[] a_Peers, bool a_UseUdpUnicast, Action<Peer> a_Started)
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
            Assert.Equal(2, v_Sent.Receivers.Count);
            Assert.All(v_Sent.Receivers.Cast<ITransferReceiver>(), a_Receiver => Assert.Equal(FileTransferStatus.Completed, a_Receiver.Status));
            foreach (Peer v_Peer in a_Peers.Skip(1))
            {
                Assert.Equal(File.ReadAllBytes(v_File), File.ReadAllBytes(Path.Combine(Dir, "in", v_Peer.Name + ".bin")));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SendToTwoReceivers(bool a_UseUdpUnicast)
        {
            SendToTwo(Join("A", "B", "C"), a_UseUdpUnicast, a_Peer => { });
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
            SendToTwo(v_Peers, false, a_Peer =>
            {
                if (a_Peer == c)
                {
                    c.Hold();
                }
            });
            Assert.Contains(FileTransferStatus.Repairing, Peer.Snapshot(a.Statuses));
        }
    }
}
