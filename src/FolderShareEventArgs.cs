namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A share was added, or removed when Removed is true.
    /// </summary>
    public class FolderShareEventArgs
    {
        public FolderShareEventArgs(IShareItem a_Share, bool a_Removed)
        {
            Share = a_Share;
            Removed = a_Removed;
        }

        public IShareItem Share { get; }

        public bool Removed { get; }
    }
}
