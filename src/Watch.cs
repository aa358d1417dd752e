/*
 * Describes one polled folder, identified by a classroom, a destination and a path. It also holds
 * the last file snapshot taken of that folder and the clients to notify when the snapshot changes.
 * Equality rests on the three identifying values, so a new Watch built from the same arguments
 * locates the stored one in an ArrayList.
 */
using System;
using System.Collections;
using System.IO;

namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// Summary description for Watch.
    /// </summary>
    internal class Watch : IDisposable
    {
        public object Classroom;
        public object Dest;
        public string Path;
        public FileInfo[] Files;
        public ArrayList Listeners;

        /// <summary>
        /// All three identifying values must be non-null, which lets Equals call them without
        /// checks. Files starts as null to mark that no snapshot has been taken yet.
        /// </summary>
        public Watch(object a_Classroom, object a_Dest, string a_Path)
        {
            if (a_Classroom != null && a_Dest != null && a_Path != null)
            {
                this.Classroom = a_Classroom;
                this.Dest = a_Dest;
                this.Path = a_Path;
                this.Files = null;
                this.Listeners = new ArrayList();
            }
            else
            {
                throw new ArgumentNullException("Add watch");
            }
        }

        /// <summary>
        /// Adding a client that is already present does nothing, so each client is held once and is
        /// notified once per change.
        /// </summary>
        public void AddListener(object a_Client)
        {
            if (Listeners.Contains(a_Client) == false)
            {
                Listeners.Add(a_Client);
            }
        }
        
        /// <summary>
        /// ArrayList.Remove leaves the list unchanged when the client is not present.
        /// </summary>
        public void RemoveListener(object a_Client)
        {
            try
            {
                Listeners.Remove(a_Client);
            }
            catch (Exception ex)
            {
                Logger.LoggerClient.Log.LogInformation("File", ("FILE: " + ex));
            }
        }
        
        /// <summary>
        /// The exact-type check means an instance of a subclass never compares equal. Path is
        /// compared case-sensitively, so "C:\a" and "c:\a" are different watches.
        /// </summary>
        public override bool Equals(object o)
        {
            if (o != null && o.GetType().Equals(typeof(Watch)) == true)
            {
                Watch other = o as Watch;
                if ((Classroom.Equals(other.Classroom) == true) &&
                    (Dest.Equals(other.Dest) == true) &&
                    (Path.Equals(other.Path) == true))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Watcher reads this count to decide whether the polling thread may stop.
        /// </summary>
        public int Count
        {
            get
            {
                return Listeners.Count;
            }
        }


        /// <summary>
        /// Clear up method.
        /// </summary>
        private void ClearUp()
        {
            Listeners = null;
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
