/*
 * Exercises share bookkeeping and folder watching on peers from Join, checking results through the
 * strings a peer records in Calls and the event names it records in Events. Share and RemoveShare
 * act locally. Share lists, file lists and folder reports come from another peer and arrive later,
 * so those tests wait with Peer.WaitFor until the expected number of calls is recorded before
 * asserting.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FileUtility.Tests
{
    /// <summary>
    /// Shares, share lists, file lists and folder watching, through IFileUtil between joined peers.
    /// </summary>
    public class ShareJobTests : PeerTest
    {
        [Fact]
        public void ShareRemoveAndLookUp()
        {
            Peer a = Join("A")[0];
            string v_Folder = Folder("docs");
            a.Util.Share(Peer.Room, a, v_Folder, "Docs", 3);
            // The stored path gains a trailing backslash, so a folder ending in "docs" comes back
            // ending in "docs\".
            Assert.Equal(v_Folder + "\\", a.Util.GetLocalShare(Peer.Room, a, "Docs").Path);
            // Lookup is keyed by destination as well as by name: the same share name under
            // destination "elsewhere" finds nothing.
            Assert.Null(a.Util.GetLocalShare(Peer.Room, "elsewhere", "Docs"));

            a.Util.RemoveShare(Peer.Room, a, "Docs");
            Assert.Null(a.Util.GetLocalShare(Peer.Room, a, "Docs"));
            // Share records "+Docs" and RemoveShare records "-Docs", and each raises one
            // FolderShare event.
            Assert.Equal(new[] { "+Docs", "-Docs" }, Peer.Snapshot(a.Calls));
            Assert.Equal(new[] { "FolderShare", "FolderShare" }, Peer.Snapshot(a.Events));
        }

        [Fact]
        public void ShareListHoldsWhatIsSharedWithThatDestination()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            b.Util.Share(Peer.Room, b, Folder("docs"), "Docs", 3);
            // This share goes to destination "others", not b, so it must not appear in the list A
            // gets back.
            b.Util.Share(Peer.Room, "others", Folder("private"), "Private", 1);

            a.Util.GetShareList(Peer.Room, b);
            Peer.WaitFor(() => Peer.Snapshot(a.Calls).Count == 1);
            // The entry is written as name=the number passed to Share, and only the share made for
            // destination b is listed.
            Assert.Equal("Docs=3", a.Calls[0]);
            Assert.Equal(new[] { "ShareList" }, Peer.Snapshot(a.Events));
        }

        [Fact]
        public void FileListOfAShare()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            MakeFile("docs", "b.txt", 10);
            MakeFile("docs", "a.txt", 10);
            // An empty subfolder checks that folders are listed along with files.
            Directory.CreateDirectory(Path.Combine(Dir, "docs", "sub"));
            b.Util.Share(Peer.Room, b, Path.Combine(Dir, "docs"), "Docs", 3);

            a.Util.GetShareFileList(Peer.Room, b, "Docs");
            a.Util.GetShareFileList(Peer.Room, b, "Nope");
            Peer.WaitFor(() => Peer.Snapshot(a.Calls).Count == 2);
            // Entries come back sorted by name (a.txt before b.txt, even though b.txt was made
            // first), with "sub" included; an unknown share reports False and null.
            Assert.Equal(new[] { "B Docs:True a.txt,b.txt,sub", "B Nope:False null" }, a.Calls);
            Assert.Equal(new[] { "FileList", "FileList" }, Peer.Snapshot(a.Events));
        }

        /// <summary>
        /// The listener hears the first poll of both folders; after it stops listening to one, a
        /// change there is not reported, while the other folder's change still is.
        /// </summary>
        [Fact]
        public void WatchedFoldersReportToTheirListener()
        {
            Peer[] v_Peers = Join("A", "B");
            Peer a = v_Peers[0], b = v_Peers[1];
            b.Util.Share(Peer.Room, b, Folder("docs"), "Docs", 3);
            string v_Other = Folder("other");
            // One folder is watched by its share name and the other by its raw path.
            b.Util.WatchFolder(Peer.Room, b, "Docs");
            b.Util.WatchFolder(Peer.Room, b, v_Other);
            b.Util.ListenFolder(Peer.Room, b, a, "Docs");
            b.Util.ListenFolder(Peer.Room, b, a, v_Other);
            Peer.WaitFor(() => Peer.Snapshot(a.Calls).Count == 2);
            // The two first reports can arrive in either order, hence the sort; the raw path is
            // reported with a trailing backslash and False, the share name with True.
            Assert.Equal(new[] { "B " + v_Other + "\\:False", "B Docs:True" }, a.Calls.OrderBy(a_Call => a_Call));

            // Only a's listening to the raw-path folder is dropped; the Docs listener stays.
            b.Util.RemoveListenFolder(Peer.Room, b, a, v_Other);
            MakeFile("docs", "new.txt", 1);
            MakeFile("other", "new.txt", 1);
            Peer.WaitFor(() => Peer.Snapshot(a.Calls).Count == 3);
            Assert.Equal("B Docs:True", a.Calls[2]);
            // The 11-second wait gives any late report from the other folder time to show up as a
            // fourth call.
            Thread.Sleep(11000);
            Assert.Equal(3, Peer.Snapshot(a.Calls).Count);
            // Each of the three reports raised one FolderUpdated event.
            Assert.Equal(3, Peer.Snapshot(a.Events).Count(a_Event => a_Event == "FolderUpdated"));
        }
    }
}
