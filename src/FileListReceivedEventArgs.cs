namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A peer's answer to a file-list request: the entries of Path, IsShare when Path is a share name.
    /// </summary>
    public class FileListReceivedEventArgs
    {
        public FileListReceivedEventArgs(object a_Classroom, object a_Client, string a_Path, object a_Files, bool a_IsShare)
        {
            Classroom = a_Classroom;
            Client = a_Client;
            Path = a_Path;
            Files = a_Files;
            IsShare = a_IsShare;
        }

        public object Classroom { get; }

        public object Client { get; }

        public string Path { get; }

        public object Files { get; }

        public bool IsShare { get; }
    }
}
