namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// The host's side of IFileUtil: it carries the control packets to other peers (SendData out,
    /// IFileUtil.PassData in) and gets the callbacks after the matching IFileUtil event.
    /// </summary>
    public interface IFileUtilOwner
    {
        void SendData(object a_Classroom, object a_Dest, byte[] a_Data, string a_PacketClass);

        void OnFolderShare(IShareItem a_Share, bool a_Removed);

        void OnFileListReceived(object a_Classroom, object a_Client, string a_Path, object[] a_Files, bool a_IsShare);

        void OnShareListReceived(object a_Classroom, object a_Dest, object[] a_Shares);

        void OnStartTransfer(IFileTransfer a_Transfer);

        void OnFolderUpdated(object a_Classroom, object a_Sender, string a_Path, bool a_IsShare);
    }
}
