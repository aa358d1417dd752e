/*
 * Declares a single callback that sends a folder-updated notice for a path to a receiver.
 */
using IXVIRO.Serialization;

namespace SYNEVEL.FileUtility
{
    internal interface IWatcherOwner
    {
        void SendFolderUpdated(object a_Classroom, object a_Dest, object a_Receiver, string a_Path);
    }
}
