/*
 * Checks single library rules directly, outside a full transfer: how shares match and replace one
 * another, how Tracker merges ranges, how receiver lists pick entries, and that a bad hash aborts
 * a receive. It also checks that Watcher keeps delivering when a listener is removed during an
 * update, and that PassData rejects bad arguments but survives bad packets.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using IXVIRO.Objects;
using SYNEVEL.FileUtility;
using Xunit;

namespace FileUtility.Tests
{
    /// <summary>
    /// The rules the jobs rest on: share matching, the tracker's ranges, the receiver lists, the
    /// hash check, and PassData's error paths.
    /// </summary>
    public class RuleTests : PeerTest
    {
        /// <summary>
        /// A bare IUser; two instances differ only by reference, which the receiver-list test
        /// relies on.
        /// </summary>
        private class Client : IUser
        {
        }

        [Fact]
        public void SharesMatchByNameAndCompareObject()
        {
            ShareList v_List = new ShareList();
            var v_Events = new System.Collections.Generic.List<string>();
            v_List.eventFolderShare += a_Args => v_Events.Add((a_Args.Removed ? "-" : "+") + a_Args.Share.Path);
            ShareCompareObject v_Compare = new ShareCompareObject("Room", "B");
            ShareItem v_Share = new ShareItem("x \\", "Docs", 1);
            v_Share.AddCompareObject(v_Compare);
            v_List.Add(v_Share);
            // Same name as v_Share and an equal but separate compare object, so the test expects
            // it to replace v_Share. GetShares then finds only v_Again, and the events show a
            // removal then an addition, both with the new path.
            ShareItem v_Again = new ShareItem("y", "Docs", 2);
            v_Again.AddCompareObject(new ShareCompareObject("Room", "B"));
            v_List.Add(v_Again);

            ShareItem[] v_Shares = v_List.GetShares(v_Compare);
            Assert.Same(v_Again, v_Shares.Single());
            Assert.Empty(v_List.GetShares(new ShareCompareObject("Room", "C")));
            Assert.Same(v_Again, v_List.GetShare(v_Shares, "Docs"));
            Assert.Same(v_Again, v_List.GetShareByPath(v_Shares, "y\\"));
            // Name lookup is expected to be case-sensitive.
            Assert.Null(v_List.GetShare(v_Shares, "docs"));

            // Removal is expected to match by name and compare object; this item's null path plays
            // no part.
            ShareItem v_ByName = new ShareItem(null, "Docs", 0);
            v_ByName.AddCompareObject(new ShareCompareObject("Room", "B"));
            v_List.Remove(v_ByName);
            Assert.Empty(v_List.GetShares(v_Compare));
            // Paths are expected with a trailing backslash and the blank before it gone, so x \\
            // becomes x\\ and y becomes y\\. The removal event carries v_ByName's null path, hence
            // the bare minus.
            Assert.Equal(new[] { "+x\\", "-y\\", "+y\\", "-" }, v_Events.Select(a_Event => a_Event.TrimEnd()));
        }

        [Fact]
        public void TrackerMergesRangesAndFindsGaps()
        {
            Tracker v_Tracker = new Tracker(100);
            // Ranges arrive out of order: 0+10 and 10+5 join into 0..15, leaving 15+5 and 30+70 of
            // the 100 missing.
            v_Tracker.Add(20, 10);
            v_Tracker.Add(0, 10);
            v_Tracker.Add(10, 5);
            Assert.Equal(new[] { "15+5", "30+70" }, Ranges(v_Tracker.GetMissing()));
            // 5+20 overlaps both held ranges and closes the gap, giving 0..30; with 90+10 the only
            // gap is 30+60, and Count is 30 + 10 = 40.
            v_Tracker.Add(5, 20);
            v_Tracker.Add(90, 10);
            Assert.Equal(new[] { "30+60" }, Ranges(v_Tracker.GetMissing()));
            Assert.Equal(40, v_Tracker.Count);
            // TakeAdded returns the merged ranges and empties the tracker, so afterwards all 100
            // bytes read as missing again.
            Assert.Equal(new[] { "0+30", "90+10" }, Ranges(v_Tracker.TakeAdded()));
            Assert.Equal(new[] { "0+100" }, Ranges(v_Tracker.GetMissing()));
        }

        private static string[] Ranges(ArrayList a_Ranges)
        {
            return a_Ranges.Cast<Missing>().Select(a_Range => a_Range.Pos + "+" + a_Range.Len).ToArray();
        }

        [Fact]
        public void ReceiverListsSelectByClientStatusAndMissingFlag()
        {
            Client v_One = new Client(), v_Two = new Client();
            // v_One has two entries, first and third.
            ArrayList v_Receivers = new ArrayList { new TransferReceiver(v_One), new TransferReceiver(v_Two), new TransferReceiver(v_One) };
            // Only the first entry for v_One becomes Completed, as GetClientsWith later finds
            // entry 0 alone; a client with no entry gives false.
            Assert.True(TransferReceiver.SetStatus(v_Receivers, v_One, FileTransferStatus.Completed));
            Assert.False(TransferReceiver.SetStatus(v_Receivers, new Client(), FileTransferStatus.Completed));
            // Entries compare equal by client, so a new entry for v_One finds index 0.
            Assert.Equal(0, v_Receivers.IndexOf(new TransferReceiver(v_One)));
            Assert.Equal(new object[] { v_Receivers[0] }, TransferReceiver.GetClientsWith(v_Receivers, FileTransferStatus.Completed).ToArray());
            // v_Two's entry and the third entry, still for v_One but not Completed, make 2.
            Assert.Equal(2, TransferReceiver.GetClientsWithout(v_Receivers, FileTransferStatus.Completed).Count);

            // Clears every flag first, so only the one set by hand is selected.
            TransferReceiver.SetMissingReceived(v_Receivers, false);
            (v_Receivers[1] as TransferReceiver).MissingReceived = true;
            Assert.Equal(new object[] { v_Receivers[1] }, TransferReceiver.GetClientsWithMissingValue(v_Receivers, true).ToArray());
        }

        /// <summary>
        /// Hands the receiver of each folder update to Sent, so the test sees who was notified.
        /// </summary>
        private class WatchOwner : IWatcherOwner
        {
            public Action<object> Sent;

            public void SendFolderUpdated(object a_Classroom, object a_Dest, object a_Receiver, string a_Path)
            {
                Sent(a_Receiver);
            }
        }

        /// <summary>
        /// A listener removed on another thread while the updates go out waits for them, so the
        /// listener after it still gets its update.
        /// </summary>
        [Fact]
        public void AListenerRemovedDuringTheUpdatesLeavesTheOthersTheirs()
        {
            var v_Heard = new System.Collections.Generic.List<object>();
            WatchOwner v_Owner = new WatchOwner();
            Watcher v_Watcher = new Watcher(v_Owner);
            v_Owner.Sent = a_Receiver =>
            {
                lock (v_Heard)
                {
                    v_Heard.Add(a_Receiver);
                }
                if ("first".Equals(a_Receiver))
                {
                    // Removes first on another thread while its update is still going out.
                    // Join(500) bounds the wait, since the removal is expected to wait for the
                    // updates under way.
                    System.Threading.Thread v_Remover = new System.Threading.Thread(() => v_Watcher.RemoveListener("Room", "B", Dir, "first"));
                    v_Remover.Start();
                    v_Remover.Join(500);
                }
            };
            v_Watcher.Interval = 100;
            v_Watcher.AddFolder("Room", "B", Dir);
            v_Watcher.AddListener("Room", "B", Dir, "first");
            v_Watcher.AddListener("Room", "B", Dir, "second");
            // About fifteen intervals pass. The test expects first and second to be heard once
            // each: first never again after its removal, and second not skipped.
            System.Threading.Thread.Sleep(1500);
            v_Watcher.Dispose();
            Assert.Equal(new object[] { "first", "second" }, Peer.Snapshot(v_Heard));
        }

        [Fact]
        public void AReceiveWhoseHashDiffersIsCorrupted()
        {
            Peer[] v_Peers = Join("A", "B");
            string v_Target = Path.Combine(Folder("in"), "data.bin");
            // A FileUtil built directly on B, which PeerTest's Dispose does not reach, so it is
            // disposed by hand at the end.
            FileUtil v_Util = new FileUtil(v_Peers[1]);
            FileTransfer v_Transfer = FileTransfer.InitReceiving(v_Util, Peer.Room, v_Peers[1], v_Peers[0], v_Target, 4, 7);
            // A hash that will not match the data, so finishing the receive has to fail the check.
            v_Transfer.Hash = "not the hash";
            v_Transfer.SaveTo = File.Create(v_Target);
            // The test expects these bytes to finish the receive, and the hash check then to abort
            // it as TransferCorrupted.
            v_Transfer.AddReceivedData(new byte[] { 1, 2, 3, 4 }, 0, 4, 0);
            Assert.Equal(FileTransferStatus.Aborted, v_Transfer.Status);
            Assert.Equal(FileTransferError.TransferCorrupted, v_Transfer.Error);
            v_Util.Dispose();
        }

        [Fact]
        public void PassDataRefusesMissingOrWrongDataAndSurvivesBadPackets()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            // A null sender throws ArgumentNullException, and data that is not a byte array throws
            // NotSupportedException.
            Assert.Throws<ArgumentNullException>(() => a.Util.PassData(Peer.Room, a, null, new byte[0]));
            Assert.Throws<NotSupportedException>(() => a.Util.PassData(Peer.Room, a, b, "text"));
            // Three bytes are too few to hold a packet, yet PassData is expected to return
            // normally.
            a.Util.PassData(Peer.Room, a, b, new byte[] { 1, 2, 3 });
            STM.RawPacket v_Packet = new STM.RawPacket();
            // An Abort command with nothing at A to match. The test expects no exception and no
            // host callback in Calls.
            v_Packet.Add(new STM.RawPacket.Property(2, (int)PacketCommands.Abort));
            v_Packet.Add(new STM.RawPacket.Property(0, 42));
            a.Util.PassData(Peer.Room, a, b, v_Packet.Data);
            Assert.Empty(Peer.Snapshot(a.Calls));
        }
    }
}
