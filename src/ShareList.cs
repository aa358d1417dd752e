/*
 * Keeps a list of ShareItem objects whose folder paths are normalised, and raises eventFolderShare
 * each time one is added or removed. Every public method, and the static CheckPath, enters the
 * shared Misc.MonitorObject. That lock is reentrant for the thread holding it, so Add can call
 * Remove and CheckPath while it holds the lock. Stored paths always end in exactly one backslash,
 * so lookups by path must use the same form. Handlers of eventFolderShare run on the calling
 * thread while the shared lock is still held.
 */
using System;
using System.Collections;
using System.Threading;

namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// Summary description for ShareList.
    /// </summary>
    internal class ShareList : IDisposable
    {
        private ArrayList m_Shares;
        private object m_Monitor;

        public ShareList()
        {
            m_Monitor = new object();
            m_Shares = new ArrayList();
        }

        /// <summary>
        /// Normalises the path first so that the Contains check and the stored items agree on the
        /// trailing separator. An item already present is removed, which raises a removal event,
        /// and is then appended at the end, followed by an added event.
        /// </summary>
        public void Add(ShareItem a_Share)
        {
            Monitor.Enter(Misc.MonitorObject);
            try
            {
                a_Share.Path = CheckPath(a_Share.Path);
                if (m_Shares.Contains(a_Share))
                {
                    Remove(a_Share);
                }
                m_Shares.Add(a_Share);

                // Raise event when every share is added
                raise_eventFolderShare(new FolderShareEventArgs(a_Share, false));
            }
            finally
            {
                Monitor.Exit(Misc.MonitorObject);
            }
        }

        /// <summary>
        /// The removal event is raised even when the item was not in the list, so handlers see one
        /// event per call.
        /// </summary>
        public void Remove(ShareItem a_Share)
        {
            Monitor.Enter(Misc.MonitorObject);
            try
            {
                int index = m_Shares.IndexOf(a_Share);
                if (index != -1)
                {
                    a_Share.Path = CheckPath(a_Share.Path);
                    m_Shares.RemoveAt(index);
                }
                raise_eventFolderShare(new FolderShareEventArgs(a_Share, true));
            }
            finally
            {
                Monitor.Exit(Misc.MonitorObject);
            }
        }

        /// <summary>
        /// Walks from the last index down so that RemoveAt never shifts an item still to be
        /// visited. One removal event is raised per item, last item first, and an empty list raises
        /// none.
        /// </summary>
        public void RemoveAll()
        {
            Monitor.Enter(Misc.MonitorObject);
            try
            {
                ShareItem share = null;
                for (int i = m_Shares.Count -1; i >= 0; i--)
                {
                    share = m_Shares[i] as ShareItem;
                    m_Shares.RemoveAt(i);
                    raise_eventFolderShare(new FolderShareEventArgs(share, true));
                }
            }
            finally
            {
                Monitor.Exit(Misc.MonitorObject);
            }
        }

        /// <summary>
        /// Searches the given array, not this list, and returns the first item whose Path matches
        /// exactly under a case-sensitive compare. A null array or no match gives null. Because
        /// stored paths end in one backslash, "C:\Data" finds nothing where "C:\Data\" does, so
        /// pass a_Path through CheckPath first.
        /// </summary>
        public ShareItem GetShareByPath(ShareItem[] a_Shares, string a_Path)
        {
            Monitor.Enter(Misc.MonitorObject);
            try
            {
                if (a_Shares != null)
                {
                    for (int i = 0; i < a_Shares.Length; i++)
                    {
                        if (a_Shares[i].Path.Equals(a_Path) == true)
                        {
                            return a_Shares[i];
                        }
                    }
                }
                return null;
            }
            finally
            {
                Monitor.Exit(Misc.MonitorObject);
            }
        }

        /// <summary>
        /// Same first-match search as GetShareByPath, but compares Name instead of Path.
        /// </summary>
        public ShareItem GetShare(ShareItem[] a_Shares, string a_ShareName)
        {
            Monitor.Enter(Misc.MonitorObject);
            try
            {
                if (a_Shares != null)
                {
                    for (int i = 0; i < a_Shares.Length; i++)
                    {
                        if (a_Shares[i].Name.Equals(a_ShareName) == true)
                        {
                            return a_Shares[i];
                        }
                    }
                }
                return null;
            }
            finally
            {
                Monitor.Exit(Misc.MonitorObject);
            }
        }

        /// <summary>
        /// Keeps the items whose ContainsCompareObject returns true and copies them into a new
        /// array, so callers can iterate the result without holding the lock. With no match the
        /// result is an empty array, not null.
        /// </summary>
        public ShareItem[] GetShares(ShareCompareObject a_CompareObject)
        {
            Monitor.Enter(Misc.MonitorObject);
            try
            {
                ArrayList list = new ArrayList();

                IEnumerator myEnumerator = m_Shares.GetEnumerator();
                ShareItem[] sharearray = null;
                ShareItem share = null;
                while (myEnumerator.MoveNext() == true)
                {
                    share = myEnumerator.Current as ShareItem;
                    if (share.ContainsCompareObject(a_CompareObject) == true)
                    {
                        list.Add(share);
                    }
                }
                sharearray = new ShareItem[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    sharearray[i] = list[i] as ShareItem;
                }
                return sharearray;
            }
            finally
            {
                Monitor.Exit(Misc.MonitorObject);
            }
        }

        public bool IsShared(ShareItem a_Share)
        {
            Monitor.Enter(Misc.MonitorObject);
            try
            {
                return m_Shares.Contains(a_Share);
            }
            finally
            {
                Monitor.Exit(Misc.MonitorObject);
            }
        }

        /// <summary>
        /// Clear up method.
        /// </summary>
        private void ClearUp()
        {
            RemoveAll();
        }


        public virtual event FileUtilFolderShare eventFolderShare;


        /// <summary>
        /// The delegate is copied to a local so that a handler removed by another thread between
        /// the null check and the call cannot lead to a call on null.
        /// </summary>
        protected virtual void raise_eventFolderShare(FolderShareEventArgs a_Args)
        {
            FileUtilFolderShare handler
           = eventFolderShare;
            if (handler != null)
            {
                handler(a_Args);
            }
        }

        /// <summary>
        /// Strips every trailing backslash and space and then appends one backslash: "C:\Data \\ "
        /// becomes "C:\Data\", "C:\" stays "C:\", an empty string becomes "\", and null stays null.
        /// </summary>
        public static string CheckPath(string a_Path)
        {
            Monitor.Enter(Misc.MonitorObject);
            try
            {
                if (a_Path != null)
                {
                    return (a_Path.TrimEnd(new char[] { '\\', ' ' }) + @"\");
                }
                return null;
            }
            finally
            {
                Monitor.Exit(Misc.MonitorObject);
            }
        }

        /// <summary>
        /// Disposing empties the list through RemoveAll, so subscribers get a removal event for
        /// every share that remains.
        /// </summary>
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
