namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A transfer ended, Completed or Aborted.
    /// </summary>
    public class TransferEndedEventArgs
    {
        public TransferEndedEventArgs(IFileTransfer a_Transfer)
        {
            Transfer = a_Transfer;
        }

        public IFileTransfer Transfer { get; }
    }
}
