namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A transfer was created on this machine, sending or receiving.
    /// </summary>
    public class StartTransferEventArgs
    {
        public StartTransferEventArgs(IFileTransfer a_Transfer)
        {
            Transfer = a_Transfer;
        }

        public IFileTransfer Transfer { get; }
    }
}
