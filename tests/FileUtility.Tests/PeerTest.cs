/*
 * Gives each test a fresh folder under the temp path. When the test ends, it disposes every peer
 * made through Join and then deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FileUtility.Tests
{
    /// <summary>
    /// A temporary folder and the peers of one test, removed after it.
    /// </summary>
    public abstract class PeerTest : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps the folders of separate tests apart.
        /// </summary>
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "fileutil-" + Guid.NewGuid().ToString("N"));
        private readonly List<Peer> m_Peers = new List<Peer>();

        protected PeerTest()
        {
            Directory.CreateDirectory(Dir);
        }

        internal Peer[] Join(params string[] a_Names)
        {
            Peer[] v_Peers = Peer.Join(a_Names);
            m_Peers.AddRange(v_Peers);
            return v_Peers;
        }

        /// <summary>A folder under the test's folder, with a file of a_Size random bytes.</summary>
        internal string MakeFile(string a_Folder, string a_Name, int a_Size)
        {
            string v_Folder = Path.Combine(Dir, a_Folder);
            Directory.CreateDirectory(v_Folder);
            byte[] v_Data = new byte[a_Size];
            // Seeding Random with the size makes the same size give the same bytes on each run.
            new Random(a_Size).NextBytes(v_Data);
            File.WriteAllBytes(Path.Combine(v_Folder, a_Name), v_Data);
            return Path.Combine(v_Folder, a_Name);
        }

        internal string Folder(string a_Folder)
        {
            // Creating a folder that already exists is allowed, so tests may call this more than
            // once.
            return Directory.CreateDirectory(Path.Combine(Dir, a_Folder)).FullName;
        }

        public void Dispose()
        {
            // Peers are disposed first, then the whole folder is deleted recursively.
            m_Peers.ForEach(a_Peer => a_Peer.Dispose());
            Directory.Delete(Dir, true);
        }
    }
}
