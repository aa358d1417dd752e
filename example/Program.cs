/*
 * Runs three in-process peers, A, B and C, which exchange packets through per-peer queues rather
 * than a network, and drives a fixed script of share and transfer steps between them. Each Peer
 * owns an IFileUtil. Its SendData puts the packet on the receiving peer's queue, and that peer's
 * background thread passes the packets to its own IFileUtil one at a time, in arrival order. Main
 * sets every peer's Others before any step. It then runs each step through Run, which waits until
 * the shared Ended counter has grown by the number of transfers the step should end.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using IXVIRO.Objects;

namespace SYNEVEL.FileUtility.Example
{
    /// <summary>
    /// One peer of the example host: its own IFileUtil, and a delivery thread that hands it, in
    /// order, what the other peers send it. A destination that is not a peer reaches all others.
    /// </summary>
    internal class Peer : IUser, IFileUtilOwner
    {
        public const string Room = "Room";

        /// <summary>Transfers ended so far, in every peer.</summary>
        public static int Ended;

        public readonly string Name;
        public readonly IFileUtil Util;
        /// <summary>
        /// Must be set before SendData gets a destination that is not a Peer, since that case
        /// iterates this array; Main fills it right after creating all peers.
        /// </summary>
        public Peer[] Others;
        public string SaveFolder;
        /// <summary>
        /// Only the peer's own delivery thread runs these actions, so PassData calls for one peer
        /// never overlap and keep the order in which they were added.
        /// </summary>
        private readonly BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();

        public Peer(string a_Name, string a_SaveFolder)
        {
            Name = a_Name;
            SaveFolder = a_SaveFolder;
            Util = new IFileUtil(this);
            // The queue is never completed, so this loop blocks forever; being a background thread
            // lets the process exit when Main returns.
            new Thread(() =>
            {
                foreach (Action v_Action in m_Queue.GetConsumingEnumerable())
                {
                    v_Action();
                }
            }) { IsBackground = true }.Start();
        }

        public void SendData(object a_Classroom, object a_Dest, byte[] a_Data, string a_PacketClass)
        {
            Peer v_To = a_Dest as Peer;
            // A Peer destination gets the packet alone; anything else, such as "all", goes to
            // every other peer and never back to the sender. For example, A sending to "all"
            // queues the packet on B and C.
            foreach (Peer v_Peer in v_To != null ? new[] { v_To } : Others)
            {
                // The foreach variable is captured per iteration, so each action targets its own
                // peer; this peer is passed on as the packet's sender.
                v_Peer.m_Queue.Add(() => v_Peer.Util.PassData(a_Classroom, a_Dest, this, a_Data));
            }
        }

        public void OnFolderShare(IShareItem a_Share, bool a_Removed)
        {
            Console.WriteLine("{0}: share {1} {2}", Name, a_Share.Name, a_Removed ? "removed" : "added");
        }

        public void OnShareListReceived(object a_Classroom, object a_Dest, object[] a_Shares)
        {
            Console.WriteLine("{0}: shares: {1}", Name,
                string.Join(", ", a_Shares.Cast<IShareItem>().Select(a_Share => a_Share.Name + " (rights " + a_Share.AccessRights + ")")));
        }

        public void OnFileListReceived(object a_Classroom, object a_Client, string a_Path, object[] a_Files, bool a_IsShare)
        {
            Console.WriteLine("{0}: files of {1} {2}: {3}", Name, a_Client, a_Path,
                a_Files == null ? "none" : string.Join(", ", a_Files.Cast<FileInfo>().Select(a_File => a_File.Name)));
        }

        public void OnFolderUpdated(object a_Classroom, object a_Sender, string a_Path, bool a_IsShare)
        {
            Console.WriteLine("{0}: folder {1} of {2} updated", Name, a_Path, a_Sender);
        }

        /// <summary>
        /// A receive with no remote path is saved as this peer's copy in the save folder.
        /// </summary>
        public void OnStartTransfer(IFileTransfer a_Transfer)
        {
            Console.WriteLine("{0}: start {1} {2}, tag {3}", Name, a_Transfer.Type, a_Transfer.Filename, a_Transfer.Tag);
            // FileTransfer.Start aborts a receive with StreamNotSet when SaveTo is unset and the
            // name has no folder part. Setting it here gives such receives a file, for example
            // B-report.txt in the save folder.
            if (a_Transfer.Type == FileTransferType.Receive && a_Transfer.FullFilename == a_Transfer.Filename)
            {
                a_Transfer.SaveTo = File.Create(Path.Combine(SaveFolder, Name + "-" + a_Transfer.Filename));
            }
            // Kept in the closure so that only status changes are printed, not every progress
            // update.
            FileTransferStatus v_Last = a_Transfer.Status;
            a_Transfer.eventTransferUpdated += a_Args =>
            {
                if (a_Args.Transfer.Status != v_Last)
                {
                    v_Last = a_Args.Transfer.Status;
                    Console.WriteLine("{0}: {1} {2} {3}", Name, a_Transfer.Type, a_Transfer.Filename, v_Last);
                }
            };
            a_Transfer.eventTransferEnded += a_Args =>
            {
                Console.WriteLine("{0}: {1} {2} ended {3}, error {4}, {5} bytes", Name, a_Transfer.Type, a_Transfer.Filename,
                    a_Transfer.Status, a_Transfer.Error, a_Transfer.ProcessedBytes);
                // Interlocked keeps the shared count exact if transfers end on different threads.
                Interlocked.Increment(ref Ended);
            };
        }

        public override string ToString()
        {
            return Name;
        }
    }

    internal static class Program
    {
        private static void Run(string a_Title, int a_Ended, Action a_Job)
        {
            Console.WriteLine("-- " + a_Title);
            // Counting from the current value lets steps run one after another. The wait lasts at
            // most 600 × 100 ms, about 60 seconds.
            int v_Until = Peer.Ended + a_Ended;
            a_Job();
            // With a_Ended 0 the loop ends at once, which is why Main sleeps after the listing
            // steps, whose replies arrive on the delivery threads.
            for (int i = 0; i < 600 && Peer.Ended < v_Until; i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Shares the folder on B; A lists B's shares and the share's files, sends the file into
        /// the share, gets it back, then sends it to B and C at once by multicast.
        /// </summary>
        private static int Main(string[] a_Args)
        {
            if (a_Args.Length < 2 || !Directory.Exists(a_Args[0]) || !File.Exists(a_Args[1]))
            {
                Console.WriteLine("usage: Example.exe FOLDER FILE [MULTICAST-GROUP]  (FILE outside FOLDER)");
                return 1;
            }
            string v_Folder = Path.GetFullPath(a_Args[0]);
            string v_File = Path.GetFullPath(a_Args[1]);
            string v_Group = a_Args.Length > 2 ? a_Args[2] : "239.255.0.1";
            string v_Name = Path.GetFileName(v_File);
            string v_SaveFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fileutil-example")).FullName;
            Peer[] v_Peers = new[] { "A", "B", "C" }.Select(a_Name => new Peer(a_Name, v_SaveFolder)).ToArray();
            foreach (Peer v_Peer in v_Peers)
            {
                // Excludes the peer itself, so a broadcast never loops back to its sender.
                v_Peer.Others = v_Peers.Where(a_Peer => a_Peer != v_Peer).ToArray();
            }
            Peer a = v_Peers[0], b = v_Peers[1];

            b.Util.Share(Peer.Room, b, v_Folder, "Docs", 1);
            Run("A lists B's shares", 0, () => a.Util.GetShareList(Peer.Room, b));
            Thread.Sleep(500);
            Run("A lists the files of Docs", 0, () => a.Util.GetShareFileList(Peer.Room, b, "Docs"));
            Thread.Sleep(500);
            // Two transfers end: A's send and B's receive into the share.
            Run("A sends " + v_Name + " into Docs", 2, () => a.Util.Send(Peer.Room, b, "Docs", v_File, v_Group, "send", false));
            Run("A gets " + v_Name + " back from Docs", 2, () => a.Util.Get(Peer.Room, b, "Docs", v_Name, v_Group, "get"));
            // Three transfers end: A's send plus the receives on B and C. With a null remote path
            // they are saved via OnStartTransfer.
            Run("A sends " + v_Name + " to B and C by multicast", 3, () => a.Util.Send(Peer.Room, "all", null, v_File, v_Group, "multicast", false));
            Console.WriteLine("-- copies saved in " + v_SaveFolder);
            foreach (Peer v_Peer in v_Peers)
            {
                v_Peer.Util.Dispose();
            }
            return 0;
        }
    }
}
