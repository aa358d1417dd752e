/*
 * Polls a set of folders on a background thread and tells the owner, once per listening client,
 * whenever a folder's file list changes. Folders are registered with AddFolder, and the thread
 * starts only when a listener is attached through AddListener. When no folder has a listener left,
 * RemoveListener stops the thread. The Watch list, the run flag, the interval and the thread
 * reference are guarded by m_MonitorObject. Notifications are sent while also holding
 * Misc.MonitorObject, the lock that ShareList uses.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;

namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// Summary description for Watcher.
    /// </summary>
    internal class Watcher : IDisposable
    {
        /// <summary>
        /// The polling loop reads this flag on every 100 ms step; clearing it ends the loop at its
        /// next check.
        /// </summary>
        private bool m_RunThread;
        private object m_MonitorObject;
        private IWatcherOwner m_Owner;
        private ArrayList m_Watches;
        /// <summary>
        /// Wait between polls in milliseconds, ten seconds by default.
        /// </summary>
        private int m_Interval;
        private Thread m_Thread;

        public Watcher(IWatcherOwner a_Owner)
        {
            m_Owner = a_Owner;
            m_Watches = new ArrayList();
            m_Interval = 10000;
            m_MonitorObject = new object();
            m_RunThread = false;
        }

        /// <summary>
        /// The thread is stopped before the list is dropped so that the loop never reads a null
        /// list.
        /// </summary>
        public void Close()
        {
            StopThread();
            m_Watches = null;
        }

        /// <summary>
        /// Matching uses Watch.Equals, so adding the same classroom, destination and path twice
        /// keeps one entry. Null arguments throw from the Watch constructor, and the finally block
        /// still releases the lock.
        /// </summary>
        public void AddFolder(object a_Classroom, object a_Dest, string a_Path)
        {
            Monitor.Enter(m_MonitorObject);
            try
            {
                Watch watch = new Watch(a_Classroom, a_Dest, a_Path);
                if (m_Watches.Contains(watch) == false)
                {
                    m_Watches.Add(watch);
                }
            }
            finally
            {
                Monitor.Exit(m_MonitorObject);
            }
        }

        /// <summary>
        /// A temporary Watch serves as the lookup key. ArrayList.Remove drops the first equal
        /// entry, together with its listeners, and does nothing when no entry matches.
        /// </summary>
        public void RemoveFolder(object a_Classroom, object a_Dest, string a_Path)
        {
            Monitor.Enter(m_MonitorObject);
            try
            {
                Watch watch = new Watch(a_Classroom, a_Dest, a_Path);
                try
                {
                    m_Watches.Remove(watch);
                }
                catch (Exception ex)
                {
                    Logger.LoggerClient.Log.LogInformation("File", ("FILE: " + ex));
                }
            }
            finally
            {
                Monitor.Exit(m_MonitorObject);
            }
        }

        /// <summary>
        /// A listener can only attach to a folder already added with AddFolder; otherwise the call
        /// returns without starting the thread. StartThread does nothing when the thread is already
        /// running.
        /// </summary>
        public void AddListener(object a_Classroom, object a_Dest, string a_Path, object a_Client)
        {
            Monitor.Enter(m_MonitorObject);
            try
            {
                Watch watch = new Watch(a_Classroom, a_Dest, a_Path);
                int index = m_Watches.IndexOf(watch);
                if (index == -1)
                {
                    return;
                }
                (m_Watches[index] as Watch).AddListener(a_Client);

                StartThread();
            }
            finally
            {
                Monitor.Exit(m_MonitorObject);
            }
        }

        public void RemoveListener(object a_Classroom, object a_Dest, string a_Path, object a_Client)
        {
            bool stopthread = false;
            Monitor.Enter(m_MonitorObject);
            try
            {
                Watch watch = new Watch(a_Classroom, a_Dest, a_Path);
                int index = m_Watches.IndexOf(watch);
                if (index == -1)
                {
                    return;
                }
                watch = m_Watches[index] as Watch;
                watch.RemoveListener(a_Client);
                // Stops the whole thread only when no folder has a listener left.
                stopthread = true;
                for (int i = 0; i < m_Watches.Count; i++)
                {
                    if ((m_Watches[i] as Watch).Count > 0)
                    {
                        stopthread = false;
                        break;
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_MonitorObject);
            }
            // StopThread runs after the lock is released because it joins the polling thread,
            // which needs m_MonitorObject to read RunThread. Joining while holding the lock would
            // block that thread until the 1000 ms join timed out and the thread was aborted.
            if (stopthread == true)
            {
                StopThread();
            }
        }

        /// <summary>
        /// Returns true for any added folder, whether or not it has listeners.
        /// </summary>
        public bool IsUnderWatch(object a_Classroom, object a_Dest, string a_Path)
        {
            Monitor.Enter(m_MonitorObject);
            try
            {
                Watch watch = new Watch(a_Classroom, a_Dest, a_Path);
                return m_Watches.Contains(watch);
            }
            finally
            {
                Monitor.Exit(m_MonitorObject);
            }
        }

        /// <summary>
        /// The waiting loop reads this value on each 100 ms step, so a new value takes effect
        /// during the current wait.
        /// </summary>
        public int Interval
        {
            get
            {
                Monitor.Enter(m_MonitorObject);
                try
                {
                    return m_Interval;
                }
                finally
                {
                    Monitor.Exit(m_MonitorObject);
                }
            }
            set
            {
                Monitor.Enter(m_MonitorObject);
                try
                {
                    m_Interval = value;
                }
                finally
                {
                    Monitor.Exit(m_MonitorObject);
                }
            }
        }


        private bool RunThread
        {
            get
            {
                Monitor.Enter(m_MonitorObject);
                try
                {
                    return m_RunThread;
                }
                finally
                {
                    Monitor.Exit(m_MonitorObject);
                }
            }
            set
            {
                Monitor.Enter(m_MonitorObject);
                try
                {
                    m_RunThread = value;
                }
                finally
                {
                    Monitor.Exit(m_MonitorObject);
                }
            }
        }

        /// <summary>
        /// The flag is checked and set under one lock, so two concurrent callers start at most one
        /// thread.
        /// </summary>
        private void StartThread()
        {
            Monitor.Enter(m_MonitorObject);
            try
            {
                if (RunThread == true)
                {
                    return;
                }
                RunThread = true;
                m_Thread = new Thread(new ThreadStart(WatcherThread));
                m_Thread.Priority = ThreadPriority.BelowNormal;
                m_Thread.Name = "Folder watcher";
                m_Thread.Start();
            }
            finally
            {
                Monitor.Exit(m_MonitorObject);
            }
        }

        private void StopThread()
        {
            // The flag and the thread are taken together under the monitor, so a thread that
            // AddListener starts meanwhile is neither joined nor lost.
            Thread thread = null;
            lock (m_MonitorObject)
            {
                if (RunThread == true)
                {
                    RunThread = false;
                    thread = m_Thread;
                    m_Thread = null;
                }
            }
            if (thread != null)
            {
                Logger.LoggerClient.Log.LogInformation("File", ("FILE: " + "Stopping watcher thread"));
                // The loop notices the cleared flag within about 100 ms, so the one-second join
                // normally succeeds. Abort is used only when the thread is still busy, for example
                // inside a listing or an owner callback.
                if (thread.Join(1000) == false)
                {
                    Logger.LoggerClient.Log.LogInformation("File", ("FILE: " + "Watcher thread did not respond to terminate command, aborting"));
                    thread.Abort();
                }
            }
        }

        private void WatcherThread()
        {
            Watch watch = null;
            FileInfo[] fileinfo = null;
            // This list is reused on every pass and cleared at the start of each scan.
            ArrayList watches_update = new ArrayList();

            Logger.LoggerClient.Log.LogInformation("File", ("FILE: " + "Watcher thread started"));
            while (RunThread == true)
            {
                int diff = 0;
                // The wait is split into 100 ms sleeps so that a stop request is seen quickly. The
                // total rounds up to a multiple of 100: an Interval of 250 gives three sleeps, 300
                // ms in all.
                while (RunThread == true && diff < Interval)
                {
                    Thread.Sleep(100);
                    diff += 100;
                }
                // The flag is checked again so that a stop requested during the wait skips the
                // scan.
                if (RunThread == true)
                {
                    Monitor.Enter(m_MonitorObject);
                    try
                    {
                        watches_update.Clear();

                        // get all files
                        for (int i = 0; i < m_Watches.Count; i++)
                        {
                            watch = m_Watches[i] as Watch;
                            try
                            {
                                fileinfo = FileList.Get(watch.Path);
                            }
                            catch (DirectoryNotFoundException dnfex)
                            {
                                Logger.LoggerClient.Log.LogInformation("File", ("FILE: " + dnfex));
                                // A folder that no longer exists is treated as empty. If it held
                                // files before, its listeners are told that it changed.
                                fileinfo = new FileInfo[0];
                            }
                            // different is true as initial read
                            bool different = true;
                            // Only the count and the name at each position are compared; sizes and
                            // timestamps are not. The same names in a different order count as a
                            // change.
                            if (watch.Files != null)
                            {                                    
                                different = false;
                                // first check if counts equal
                                if (fileinfo.Length != watch.Files.Length)
                                {
                                    different = true;
                                }
                                else
                                {
                                    for (int j = 0; j < fileinfo.Length; j++)
                                    {
                                        if (fileinfo[j].Name.Equals(watch.Files[j].Name) == false)
                                        {
                                            different = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            // For example, a snapshot of {a.txt, b.txt} and a new listing of
                            // {a.txt, c.txt} have equal counts but differ at index 1, so the
                            // folder is queued.
                            if (different == true)
                            {
                                watches_update.Add(watch);
                            }
                            // The snapshot is replaced on every pass, changed or not, so the next
                            // pass compares against this listing.
                            watch.Files = fileinfo;
                            Thread.Sleep(1);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(m_MonitorObject);
                    }

                    // send updates
                    if (watches_update.Count > 0)
                    {
                        // Misc.MonitorObject is taken first here and m_MonitorObject second, after
                        // the scan has released it.
                        Monitor.Enter(Misc.MonitorObject);
                        try
                        {
                            // Listeners are read under m_MonitorObject, so a listener change on another
                            // thread waits until the updates are sent.
                            lock (m_MonitorObject)
                            {
                            for (int i = 0; i < watches_update.Count; i++)
                            {
                                watch = watches_update[i] as Watch;

                                // Each listener of each changed folder gets one SendFolderUpdated
                                // call carrying that folder's classroom, destination and path.
                                for (int j = 0; j < watch.Listeners.Count; j++)
                                {
                                    m_Owner.SendFolderUpdated(watch.Classroom, watch.Dest, watch.Listeners[j], watch.Path);
                                }
                            }
                            }
                        }
                        finally
                        {
                            Monitor.Exit(Misc.MonitorObject);
                        }
                    }
                }
            }
            Logger.LoggerClient.Log.LogInformation("File", ("FILE: " + "Watcher thread stopped"));
        }

        /// <summary>
        /// Clear up method.
        /// </summary>
        private void ClearUp()
        {
            // The thread is stopped before the list is dropped so that the loop never reads a null
            // list.
            StopThread();
            m_Watches = null;
        }


        protected virtual void Dispose(bool a_Disposing)
        {
            if (a_Disposing)
            {
                // Cleaning managed recources
                ClearUp();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
