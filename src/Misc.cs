using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// Shared helpers: the monitor that shares and the watcher lock on, the packet class handed to
    /// the owner's SendData, and the serializing of tags and file lists.
    /// </summary>
    internal static class Misc
    {
        public const string PacketClass = "File";

        public static object MonitorObject = new object();

        public static byte[] Serialize(object a_Object)
        {
            MemoryStream v_Stream = new MemoryStream();
            new BinaryFormatter().Serialize(v_Stream, a_Object);
            return v_Stream.ToArray();
        }

        public static object Deserialize(byte[] a_Data)
        {
            return new BinaryFormatter().Deserialize(new MemoryStream(a_Data));
        }

        /// <summary>
        /// The part after the last backslash or slash, so Windows paths split on any platform.
        /// </summary>
        public static string GetFileName(string a_Path)
        {
            return a_Path.Substring(a_Path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        /// <summary>
        /// Whether a file name put after a folder, as the transfers put it, stays inside that
        /// folder. Backslashes count as separators, as GetFileName counts them.
        /// </summary>
        public static bool InFolder(string a_Folder, string a_File)
        {
            char v_Separator = Path.DirectorySeparatorChar;
            string v_Folder = Path.GetFullPath(a_Folder.Replace('\\', v_Separator)).TrimEnd(v_Separator) + v_Separator;
            return Path.GetFullPath((a_Folder + a_File).Replace('\\', v_Separator)).StartsWith(v_Folder, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// This machine's own IPv4 address, found as FileUtil.ClientsCollected finds it.
        /// </summary>
        public static IPAddress LocalAddress()
        {
            foreach (IPAddress v_ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (v_ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return v_ip;
                }
            }
            return null;
        }
    }
}
