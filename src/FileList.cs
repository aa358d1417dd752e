using System;
using System.IO;

namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// Lists a folder's entries, files and subfolders, as FileInfo sorted by name.
    /// </summary>
    internal static class FileList
    {
        /// <summary>
        /// Throws DirectoryNotFoundException for a missing folder.
        /// </summary>
        public static FileInfo[] Get(string a_Path)
        {
            FileSystemInfo[] v_Entries = new DirectoryInfo(a_Path).GetFileSystemInfos();
            FileInfo[] v_Files = new FileInfo[v_Entries.Length];
            for (int i = 0; i < v_Entries.Length; i++)
            {
                v_Files[i] = new FileInfo(v_Entries[i].FullName);
            }
            Array.Sort(v_Files, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            return v_Files;
        }
    }
}
