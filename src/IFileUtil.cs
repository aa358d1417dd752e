/*
 * Wraps one FileUtil and republishes its five events: each handler raises this object's matching
 * event first and then calls the IFileUtilOwner given at construction, if that owner is not null.
 * Send, Get and AbortTransfer pack their arguments into an object array and queue the FileUtil
 * call on the thread pool, so they return before the work runs. Share and RemoveShare make the
 * same kind of packed call synchronously through DynamicInvoke, and the remaining methods call
 * FileUtil directly on the caller's thread. Dispose disposes FileUtil, then unhooks the handlers
 * and drops the reference.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using SYNEVELCommon;
using IXVIRO.Objects;

namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A concrete, inheritable class; its events and raise methods are virtual, so a subclass can
    /// change how subscriptions are stored or raised.
    /// </summary>
    public class IFileUtil : IFileUtilEvents, IDisposable
    {
        public virtual event FileUtilFolderShare eventFolderShare
        {
            // Synchronized locks on the instance for add and remove, so two threads subscribing at
            // once cannot overwrite each other's Combine result.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_FolderShare = (FileUtilFolderShare)System.Delegate.Combine(m_FolderShare, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_FolderShare = (FileUtilFolderShare)System.Delegate.Remove(m_FolderShare, value);
            }
        }

        protected virtual void raise_eventFolderShare(FolderShareEventArgs a_Args)
        {
            // Copying the delegate to a local first means an unsubscribe on another thread,
            // between the null check and the call, cannot leave a null to invoke.
            var @event = m_FolderShare;
            @event?.Invoke(a_Args);
        }

        /// <summary>
        /// Follows the same pattern as eventFolderShare, and each event below repeats it with its
        /// own backing field.
        /// </summary>
        public virtual event FileUtilFileListReceived eventFileListReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_FileListReceived = (FileUtilFileListReceived)System.Delegate.Combine(m_FileListReceived, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_FileListReceived = (FileUtilFileListReceived)System.Delegate.Remove(m_FileListReceived, value);
            }
        }

        protected virtual void raise_eventFileListReceived(FileListReceivedEventArgs a_Args)
        {
            var @event = m_FileListReceived;
            @event?.Invoke(a_Args);
        }

        public virtual event FileUtilShareListReceived eventShareListReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_ShareListReceived = (FileUtilShareListReceived)System.Delegate.Combine(m_ShareListReceived, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_ShareListReceived = (FileUtilShareListReceived)System.Delegate.Remove(m_ShareListReceived, value);
            }
        }

        protected virtual void raise_eventShareListReceived(ShareListReceivedEventArgs a_Args)
        {
            var @event = m_ShareListReceived;
            @event?.Invoke(a_Args);
        }

        public virtual event FileUtilStartTransfer eventStartTransfer
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_StartTransfer = (FileUtilStartTransfer)System.Delegate.Combine(m_StartTransfer, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_StartTransfer = (FileUtilStartTransfer)System.Delegate.Remove(m_StartTransfer, value);
            }
        }

        protected virtual void raise_eventStartTransfer(StartTransferEventArgs a_Args)
        {
            var @event = m_StartTransfer;
            @event?.Invoke(a_Args);
        }

        public virtual event FileUtilFolderUpdated eventFolderUpdated
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_FolderUpdated = (FileUtilFolderUpdated)System.Delegate.Combine(m_FolderUpdated, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_FolderUpdated = (FileUtilFolderUpdated)System.Delegate.Remove(m_FolderUpdated, value);
            }
        }

        protected virtual void raise_eventFolderUpdated(FolderUpdatedEventArgs a_Args)
        {
            var @event = m_FolderUpdated;
            @event?.Invoke(a_Args);
        }

        /// <summary>
        /// The five backing delegates stay null until a handler is added, and they become null
        /// again when the last handler is removed.
        /// </summary>
        private FileUtilFolderShare m_FolderShare;

        private FileUtilFileListReceived m_FileListReceived;

        private FileUtilShareListReceived m_ShareListReceived;

        private FileUtilStartTransfer m_StartTransfer;

        private FileUtilFolderUpdated m_FolderUpdated;

        /// <summary>
        /// Set in the constructor and set to null by DetachEvents during Dispose.
        /// </summary>
        private FileUtil m_FileUtil;

        /// <summary>
        /// May be null; every forwarding handler checks it with ?. before calling.
        /// </summary>
        private IFileUtilOwner m_Owner;

        /// <summary>
        /// The same owner goes to FileUtil and is kept here. The five subscriptions made here must
        /// match the five removals in DetachEvents, or a handler stays attached.
        /// </summary>
        public IFileUtil(IFileUtilOwner a_Owner)
        {
            m_Owner = a_Owner;
            m_FileUtil = new FileUtil(a_Owner);
            m_FileUtil.eventStartTransfer += OnStartTransfer;
            m_FileUtil.eventFileListReceived += OnFileListReceived;
            m_FileUtil.eventShareListReceived += OnShareListReceived;
            m_FileUtil.eventFolderShare += OnFolderShare;
            m_FileUtil.eventFolderUpdated += OnFolderUpdated;
        }

        /// <summary>
        /// While a handler remains attached, FileUtil keeps a reference to this wrapper and keeps
        /// calling into it.
        /// </summary>
        private void DetachEvents()
        {
            m_FileUtil.eventStartTransfer -= OnStartTransfer;
            m_FileUtil.eventFileListReceived -= OnFileListReceived;
            m_FileUtil.eventShareListReceived -= OnShareListReceived;
            m_FileUtil.eventFolderShare -= OnFolderShare;
            m_FileUtil.eventFolderUpdated -= OnFolderUpdated;
            // After this line, any method that forwards to m_FileUtil must not be called, because
            // it would dereference null.
            m_FileUtil = null;
        }

        /// <summary>
        /// Closes FileUtil but keeps the event hooks and the reference; only Dispose removes them.
        /// </summary>
        public void Close()
        {
            m_FileUtil.Close();
        }

        /// <summary>
        /// Runs on the caller's thread, unlike Send and Get.
        /// </summary>
        public void PassData(object a_Classroom, object a_Dest, object a_Sender, object a_Data)
        {
            m_FileUtil.PassData(a_Classroom, a_Dest, a_Sender, a_Data);
        }

        /// <summary>
        /// Returns at once, and FileUtil.Send runs later on a thread-pool thread, so several calls
        /// made in quick succession may start in any order.
        /// </summary>
        public void Send(object a_Classroom, object a_Dest, string a_RemotePath, string a_File, string a_IP,
            object a_Tag, bool a_UseUDPUnicast)
        {
            // The elements are packed in the order of FileUtil.Send's parameters, and
            // a_UseUDPUnicast is boxed as the seventh.
            var array = new object[7];
            array[0] = a_Classroom;
            array[1] = a_Dest;
            array[2] = a_RemotePath;
            array[3] = a_File;
            array[4] = a_IP;
            array[5] = a_Tag;
            array[6] = a_UseUDPUnicast;
            // DelegateArgs pairs the bound delegate with its arguments, because the pool callback
            // receives only one state object.
            var args = new DelegateArgs(new FileUtil.delegateSend(m_FileUtil.Send), array);
            ThreadPool.QueueUserWorkItem(DelegateArgs.Invoke, args);
        }

        /// <summary>
        /// Uses the same queued pattern as Send, with six arguments and no unicast flag.
        /// </summary>
        public void Get(object a_Classroom, object a_Dest, string a_RemotePath, string a_File, string a_IP,
            object a_Tag)
        {
            var array = new object[6];
            array[0] = a_Classroom;
            array[1] = a_Dest;
            array[2] = a_RemotePath;
            array[3] = a_File;
            array[4] = a_IP;
            array[5] = a_Tag;
            var args = new DelegateArgs(new FileUtil.delegateGet(m_FileUtil.Get), array);
            ThreadPool.QueueUserWorkItem(DelegateArgs.Invoke, args);
        }

        /// <summary>
        /// Queued like Send, so the transfer may still be running when this call returns.
        /// </summary>
        public void AbortTransfer(string a_IP)
        {
            var array = new object[1];
            array[0] = a_IP;
            var args = new DelegateArgs(new FileUtil.delegateAbortTransfer(m_FileUtil.AbortTransfer), array);
            ThreadPool.QueueUserWorkItem(DelegateArgs.Invoke, args);
        }

        /// <summary>
        /// Unlike Send, this runs synchronously: DynamicInvoke passes the array's elements to
        /// FileUtil.Share as its parameters in order, with a_AccessRights boxed. An exception
        /// thrown inside reaches the caller wrapped in a TargetInvocationException.
        /// </summary>
        public void Share(object a_Classroom, object a_Dest, string a_Path, string a_Name, int a_AccessRights)
        {
            var array = new object[5];
            array[0] = a_Classroom;
            array[1] = a_Dest;
            array[2] = a_Path;
            array[3] = a_Name;
            array[4] = a_AccessRights;
            var delegateArgs = new DelegateArgs(new FileUtil.delegateShare(m_FileUtil.Share), array);
            delegateArgs.D.DynamicInvoke(delegateArgs.A);
        }

        /// <summary>
        /// Synchronous, the same way as Share, so an exception also arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        public void RemoveShare(object a_Classroom, object a_Dest, string a_Name)
        {
            var array = new object[3];
            array[0] = a_Classroom;
            array[1] = a_Dest;
            array[2] = a_Name;
            var delegateArgs = new DelegateArgs(new FileUtil.delegateRemoveShare(m_FileUtil.RemoveShare), array);
            delegateArgs.D.DynamicInvoke(delegateArgs.A);
        }

        /// <summary>
        /// A direct synchronous call, and the only method here that returns a value.
        /// </summary>
        public IShareItem GetLocalShare(object a_Classroom, object a_Dest, string a_Path)
        {
            return m_FileUtil.GetLocalShare(a_Classroom, a_Dest, a_Path);
        }

        /// <summary>
        /// This call and the watch and listen methods below go straight to FileUtil on the caller's
        /// thread.
        /// </summary>
        public void GetShareList(object a_Classroom, object a_Dest)
        {
            m_FileUtil.GetShareList(a_Classroom, a_Dest);
        }

        public void GetShareFileList(object a_Classroom, object a_Dest, string a_Path)
        {
            m_FileUtil.GetShareFileList(a_Classroom, a_Dest, a_Path);
        }

        public void WatchFolder(object a_Classroom, object a_Dest, string a_Path)
        {
            m_FileUtil.WatchFolder(a_Classroom, a_Dest, a_Path);
        }

        public void RemoveWatchFolder(object a_Classroom, object a_Dest, string a_Path)
        {
            m_FileUtil.RemoveWatchFolder(a_Classroom, a_Dest, a_Path);
        }

        public void ListenFolder(object a_Classroom, object a_Dest, object a_Listener, string a_RemotePath)
        {
            m_FileUtil.ListenFolder(a_Classroom, a_Dest, a_Listener, a_RemotePath);
        }

        public void RemoveListenFolder(object a_Classroom, object a_Dest, object a_Listener, string a_RemotePath)
        {
            m_FileUtil.RemoveListenFolder(a_Classroom, a_Dest, a_Listener, a_RemotePath);
        }

        /// <summary>
        /// Local subscribers run before the owner, so if a subscriber throws, the owner is not
        /// called for that event.
        /// </summary>
        private void OnFolderUpdated(FolderUpdatedEventArgs a_Args)
        {
            raise_eventFolderUpdated(a_Args);
            // The owner receives the unpacked fields rather than the arguments object.
            m_Owner?.OnFolderUpdated(a_Args.Classroom, a_Args.Sender, a_Args.Path, a_Args.IsShare);
        }

        private void OnFolderShare(FolderShareEventArgs a_Args)
        {
            raise_eventFolderShare(a_Args);
            m_Owner?.OnFolderShare(a_Args.Share, a_Args.Removed);
        }

        private void OnFileListReceived(FileListReceivedEventArgs a_Args)
        {
            raise_eventFileListReceived(a_Args);
            // The cast needs Files to be null or an array of a reference type (covariance lets a
            // string[] through); any other value throws InvalidCastException before the owner is
            // called.
            m_Owner?.OnFileListReceived(a_Args.Classroom, a_Args.Client, a_Args.Path, (object[])a_Args.Files, a_Args.IsShare);
        }

        private void OnShareListReceived(ShareListReceivedEventArgs a_Args)
        {
            raise_eventShareListReceived(a_Args);
            // The same cast rule applies to Shares.
            m_Owner?.OnShareListReceived(a_Args.Classroom, a_Args.Destination, (object[])a_Args.Shares);
        }

        private void OnStartTransfer(StartTransferEventArgs a_Args)
        {
            raise_eventStartTransfer(a_Args);
            m_Owner?.OnStartTransfer(a_Args.Transfer);
        }

        /// <summary>
        /// Only managed cleanup; the false path does nothing. FileUtil is disposed before the
        /// events are detached, so the owner still hears each share's removal.
        /// </summary>
        protected virtual void Dispose(bool a_Disposing)
        {
            // A second Dispose finds m_FileUtil already null and does nothing.
            if (a_Disposing && m_FileUtil != null)
            {
                m_FileUtil.Dispose();
                DetachEvents();
            }
        }

        /// <summary>
        /// GC.SuppressFinalize only has an effect if a subclass adds a finalizer, since none is
        /// declared here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
