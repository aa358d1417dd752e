namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A peer's answer to a share-list request: the names and access rights it shares.
    /// </summary>
    public class ShareListReceivedEventArgs
    {
        public ShareListReceivedEventArgs(object a_Classroom, object a_Destination, object a_Sender, object a_Shares)
        {
            Classroom = a_Classroom;
            Destination = a_Destination;
            Sender = a_Sender;
            Shares = a_Shares;
        }

        public object Classroom { get; }

        public object Destination { get; }

        public object Sender { get; }

        public object Shares { get; }
    }
}
