namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A watched folder of the sending peer changed; Path is its share name when IsShare is true.
    /// </summary>
    public class FolderUpdatedEventArgs
    {
        public FolderUpdatedEventArgs(object a_Classroom, object a_Sender, string a_Path, bool a_IsShare)
        {
            Classroom = a_Classroom;
            Sender = a_Sender;
            Path = a_Path;
            IsShare = a_IsShare;
        }

        public object Classroom { get; }

        public object Sender { get; }

        public string Path { get; }

        public bool IsShare { get; }
    }
}
