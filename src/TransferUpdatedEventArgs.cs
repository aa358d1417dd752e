namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A transfer's status or progress changed.
    /// </summary>
    public class TransferUpdatedEventArgs
    {
        public TransferUpdatedEventArgs(IFileTransfer a_Transfer)
        {
            Transfer = a_Transfer;
        }

        public IFileTransfer Transfer { get; }
    }
}
