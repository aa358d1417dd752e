/*
 * Joins several hosts in one process so tests can drive IFileUtil end to end. SendData turns each
 * outgoing packet into an action on the target peer's queue, and a background thread per peer runs
 * those actions in order, calling that peer's PassData with the sending peer as sender. Hold and
 * Release park a peer's incoming actions and later replay them, which lets a test delay what a
 * peer hears. Library callbacks and events are appended under a lock to public lists, which the
 * test thread reads through Snapshot and polls with WaitFor and WaitEnded. Others stays empty
 * until Join fills it, so a peer made alone reaches nobody.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IXVIRO.Objects;
using SYNEVEL.FileUtility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileUtility.Tests
{
    /// <summary>
    /// A test host, joined to the other peers in one process as the example joins them: each
    /// SendData goes, in order, to the addressed peer's PassData on that peer's delivery thread;
    /// a destination that is not a peer reaches every other peer. It records what it hears.
    /// </summary>
    internal sealed class Peer : IUser, IFileUtilOwner, IDisposable
    {
        public const string Room = "Room";

        /// <summary>
        /// A destination that is not a Peer, so SendData hands it to every other peer; tests pass
        /// it as the group of a multicast send.
        /// </summary>
        public const string Group = "239.255.0.1";

        public readonly string Name;
        public readonly IFileUtil Util;
        public Peer[] Others = new Peer[0];

        /// <summary>False drops the packets this peer sends to the given peer.</summary>
        public Func<Peer, bool> Deliver = a_Peer => true;

        /// <summary>Runs in OnStartTransfer, where a host sets SaveTo and the like.</summary>
        public Action<IFileTransfer> Started = a_Transfer => { };

        /// <summary>
        /// These lists are filled from delivery and pool threads, so read them only through
        /// Snapshot.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        public readonly List<string> Calls = new List<string>();
        public readonly List<IFileTransfer> Transfers = new List<IFileTransfer>();
        public readonly List<FileTransferStatus> Statuses = new List<FileTransferStatus>();
        public readonly List<IFileTransfer> Ended = new List<IFileTransfer>();

        /// <summary>
        /// Each entry is one delivery to this peer; the thread started in the constructor runs them
        /// one at a time in arrival order, so packets from every sender reach PassData serially.
        /// </summary>
        private readonly BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();
        /// <summary>
        /// Deliveries parked while m_Holding is set, and also the lock guarding m_Holding; Release
        /// moves them to m_Queue in the order they arrived.
        /// </summary>
        private readonly List<Action> m_Held = new List<Action>();
        private bool m_Holding;

        public Peer(string a_Name)
        {
            Name = a_Name;
            Util = new IFileUtil(this);
            Util.eventFolderShare += a_Args => Record(Events, "FolderShare");
            Util.eventShareListReceived += a_Args => Record(Events, "ShareList");
            Util.eventFileListReceived += a_Args => Record(Events, "FileList");
            Util.eventFolderUpdated += a_Args => Record(Events, "FolderUpdated");
            Util.eventStartTransfer += a_Args => Record(Events, "StartTransfer");
            // The loop ends once Dispose calls CompleteAdding and the queue drains; IsBackground
            // keeps a blocked thread from holding the test process open.
            new Thread(() =>
            {
                foreach (Action v_Action in m_Queue.GetConsumingEnumerable())
                {
                    v_Action();
                }
            }) { IsBackground = true }.Start();
        }

        public static Peer[] Join(params string[] a_Names)
        {
            Peer[] v_Peers = a_Names.Select(a_Name => new Peer(a_Name)).ToArray();
            foreach (Peer v_Peer in v_Peers)
            {
                // Each peer's Others is every peer of this call but itself, so peers from separate
                // Join calls never reach one another.
                v_Peer.Others = v_Peers.Where(a_Peer => a_Peer != v_Peer).ToArray();
            }
            return v_Peers;
        }

        /// <summary>Packets to this peer wait until Release.</summary>
        public void Hold()
        {
            lock (m_Held)
            {
                m_Holding = true;
            }
        }

        public void Release()
        {
            // Taking the same lock as Enqueue makes a delivery that arrives during Release wait,
            // so it lands behind the held ones.
            lock (m_Held)
            {
                m_Holding = false;
                m_Held.ForEach(m_Queue.Add);
                m_Held.Clear();
            }
        }

        private void Enqueue(Action a_Action)
        {
            lock (m_Held)
            {
                // While held, deliveries are parked. After Dispose has completed the queue, Add
                // would throw InvalidOperationException, so late deliveries are dropped instead.
                if (m_Holding)
                {
                    m_Held.Add(a_Action);
                }
                else if (!m_Queue.IsAddingCompleted)
                {
                    m_Queue.Add(a_Action);
                }
            }
        }

        public void SendData(object a_Classroom, object a_Dest, byte[] a_Data, string a_PacketClass)
        {
            // A Peer destination gets the packet alone; any other destination, such as Group or
            // null, goes to each of Others. Deliver is asked per target, so a test can drop one
            // link while keeping the rest.
            Peer v_To = a_Dest as Peer;
            foreach (Peer v_Peer in v_To != null ? new[] { v_To } : Others)
            {
                if (Deliver(v_Peer))
                {
                    // The library's own a_Dest is passed on unchanged, with this peer as sender.
                    v_Peer.Enqueue(() => v_Peer.Util.PassData(a_Classroom, a_Dest, this, a_Data));
                }
            }
        }

        public void OnFolderShare(IShareItem a_Share, bool a_Removed)
        {
            Record(Calls, (a_Removed ? "-" : "+") + a_Share.Name);
        }

        public void OnFileListReceived(object a_Classroom, object a_Client, string a_Path, object[] a_Files, bool a_IsShare)
        {
            // A null file list is recorded as the word null, which keeps it apart from an empty
            // list, which records nothing after the last space.
            string v_Names = a_Files == null ? "null" : string.Join(",", a_Files.Cast<FileInfo>().Select(a_File => a_File.Name));
            Record(Calls, string.Format("{0} {1}:{2} {3}", ((Peer)a_Client).Name, a_Path, a_IsShare, v_Names));
        }

        public void OnShareListReceived(object a_Classroom, object a_Dest, object[] a_Shares)
        {
            // Each share is recorded as Name=AccessRights, joined by commas in the order given.
            Record(Calls, string.Join(",", a_Shares.Cast<IShareItem>().Select(a_Share => a_Share.Name + "=" + a_Share.AccessRights)));
        }

        public void OnStartTransfer(IFileTransfer a_Transfer)
        {
            // Handlers are attached before Started runs, so status changes fired during the host's
            // setup are recorded too.
            a_Transfer.eventTransferUpdated += a_Args => Record(Statuses, a_Args.Transfer.Status);
            a_Transfer.eventTransferEnded += a_Args => Record(Ended, a_Args.Transfer);
            Record(Transfers, a_Transfer);
            Started(a_Transfer);
        }

        public void OnFolderUpdated(object a_Classroom, object a_Sender, string a_Path, bool a_IsShare)
        {
            Record(Calls, string.Format("{0} {1}:{2}", ((Peer)a_Sender).Name, a_Path, a_IsShare));
        }

        private static void Record<T>(List<T> a_List, T a_Item)
        {
            // Each list is its own lock, shared with Snapshot, because appends come from delivery
            // and pool threads while the test thread reads.
            lock (a_List)
            {
                a_List.Add(a_Item);
            }
        }

        public static List<T> Snapshot<T>(List<T> a_List)
        {
            lock (a_List)
            {
                // Returns a copy taken under the lock, which the caller can enumerate while
                // appends go on.
                return a_List.ToList();
            }
        }

        /// <summary>Waits until the condition holds, failing after a_Seconds.</summary>
        public static void WaitFor(Func<bool> a_Condition, int a_Seconds = 20)
        {
            DateTime v_Until = DateTime.Now.AddSeconds(a_Seconds);
            // Polls every 20 ms. Only a check that still fails after the deadline fails the test
            // with timed out.
            while (!a_Condition())
            {
                Assert.True(DateTime.Now < v_Until, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>This peer's transfer once it has ended.</summary>
        public IFileTransfer WaitEnded(int a_Count = 1)
        {
            // a_Count counts from 1: a value of 2 waits for the second transfer this peer has seen
            // end and returns that one.
            WaitFor(() => Snapshot(Ended).Count >= a_Count);
            return Snapshot(Ended)[a_Count - 1];
        }

        public void Dispose()
        {
            // Only the first Dispose disposes Util. CompleteAdding then lets the delivery thread
            // run what is queued and exit.
            if (!m_Queue.IsAddingCompleted)
            {
                Util.Dispose();
            }
            m_Queue.CompleteAdding();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
