/*
 * Moves files between networked peers and serves folder shares over a packet protocol. Outgoing
 * requests and replies are built as RawPacket objects holding indexed properties and passed to the
 * owner's SendData. Incoming packets arrive through PassData, which reads the command from the
 * PRODUCT property and dispatches on it. Active FileTransfer objects live in m_Transfers, where
 * they are found again by local or remote id and removed once they abort, complete or report a
 * final status. Shares are kept in m_Shares, keyed by classroom and destination, and folder
 * watching goes to m_Watcher. A send to a single receiver opens a TCP listener whose thread gives
 * an accepted socket to the transfer whose handshake string the client sends.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;

using SYNEVELCommon;
using IXVIRO.Objects;
using STM;
using STM.Objects;

namespace SYNEVEL.FileUtility
{
    internal partial class FileUtil : IFileTransferOwner, IWatcherOwner, IDisposable
    {
        /// <summary>
        /// delegateAbortTransfer, delegateRemoveShare and delegateShare take the same parameters as
        /// AbortTransfer, RemoveShare and Share below.
        /// </summary>
        public delegate void delegateAbortTransfer( string a_IP );
        public delegate void delegateGet(object a_Classroom, object a_Dest, string a_RemotePath, string a_File, string a_IP, object a_Tag );
        public delegate void delegateRemoveShare( object a_Classroom, object a_Dest, string a_Name );
        public delegate void delegateSend(object a_Classroom, object a_Dest, string a_RemotePath, string a_File, string a_IP, object a_Tag, bool a_UseUDPUnicast );
        public delegate void delegateShare(object a_Classroom, object a_Dest, string a_Path, string a_Name, int a_AccessRights);

        // Packet property indexes
        private static class PacketProperties
        {
            /// <summary>
            /// Each constant is a property type id inside a RawPacket. Several ids share a value
            /// (3, 6, 8 and 9), so what such a slot means depends on the command in PRODUCT. For
            /// example, id 9 carries a share path in a New request and a share name in a ShareList
            /// reply.
            /// </summary>
            public const int CLIENT_ID = 0;
            public const int SERVER_ID = 1;
            public const int PRODUCT = 2;
            public const int DATA_VALUE = 3;
            public const int SHARE_FILES = 3;
            public const int FILE_NAME = 4;
            public const int TRANSFER_TYPE = 5;
            public const int TRANSFER_SIZE = 6;
            public const int PLACE_LENGTH = 6;
            public const int STATUS = 7;
            public const int SHARE_SIZE = 8;
            public const int NUMBER_OF_MISSING = 8;
            public const int SHARE_PATH = 9;
            public const int SHARE_NAME = 9;
            public const int PATH = 9;
            public const int PLACE_INDEX = 12;
            public const int ACCESS_RIGHTS = 13;
            public const int ADDRESS = 14;
            public const int HASH = 15;
            public const int ERROR_TYPE = 16;
            public const int TAG = 17;
            public const int UPDATE = 18;
            public const int MULTICAST_TRANSFER = 19;
            public const int HANDSHAKE_STRING = 20;
            public const int SPEED = 21;
            public const int PORT = 22;
            public const int UDP_UNI = 23;
        }

        /// <summary>
        /// Backing delegates for the five events. They are changed only through the synchronized
        /// add/remove accessors and read by the raise_ methods.
        /// </summary>
        private FileUtilFolderShare    m_FolderShare;
        private FileUtilFileListReceived  m_FileListReceived;
		private FileUtilShareListReceived m_ShareListReceived;
    	private FileUtilStartTransfer     m_StartTransfer;
        private FileUtilFolderUpdated  m_FolderUpdated;


        /// <summary>
        /// Synchronized accessors on an instance member lock the FileUtil object itself, so
        /// concurrent subscribe and unsubscribe calls cannot lose each other's Delegate.Combine or
        /// Delegate.Remove result.
        /// </summary>
        public event FileUtilFolderShare eventFolderShare {
			[MethodImpl(MethodImplOptions.Synchronized)]
				add {
					this.m_FolderShare = ( FileUtilFolderShare ) Delegate.Combine( this.m_FolderShare, value );
				}
			[MethodImpl(MethodImplOptions.Synchronized)]
				remove {
					this.m_FolderShare = ( FileUtilFolderShare ) Delegate.Remove( this.m_FolderShare, value );
				}
		}
		
		protected void raise_eventFolderShare( FolderShareEventArgs a_Args ) {
			// The field is copied to a local first. A handler removed on another thread between
			// the null check and the call then cannot set the field to null under the invocation.
			FileUtilFolderShare v_Handler = this.m_FolderShare;
			if ( v_Handler != null ) {
				v_Handler( a_Args );
			}
		}

		public event FileUtilFileListReceived eventFileListReceived {
			[MethodImpl(MethodImplOptions.Synchronized)]
				add {
					this.m_FileListReceived = ( FileUtilFileListReceived ) Delegate.Combine( this.m_FileListReceived, value );
				}
			[MethodImpl(MethodImplOptions.Synchronized)]
				remove {
					this.m_FileListReceived = ( FileUtilFileListReceived ) Delegate.Remove( this.m_FileListReceived, value );
				}
		}
		
		protected void raise_eventFileListReceived( FileListReceivedEventArgs a_Args ) {
			// Same snapshot-then-invoke pattern as raise_eventFolderShare. Handlers run on
			// whichever thread called PassData.
			FileUtilFileListReceived v_Handler = this.m_FileListReceived;
			if ( v_Handler != null ) {
				v_Handler( a_Args );
			}
		}

		public event FileUtilShareListReceived eventShareListReceived {
			[MethodImpl(MethodImplOptions.Synchronized)]
				add {
					this.m_ShareListReceived = ( FileUtilShareListReceived ) Delegate.Combine( this.m_ShareListReceived, value );
				}
			[MethodImpl(MethodImplOptions.Synchronized)]
				remove {
					this.m_ShareListReceived = ( FileUtilShareListReceived ) Delegate.Remove( this.m_ShareListReceived, value );
				}
		}
		
		protected void raise_eventShareListReceived( ShareListReceivedEventArgs a_Args ) {
			// Raised from PassData after a ShareList reply has been parsed into ShareItem objects
			// whose path is null and whose name holds the remote share name.
			FileUtilShareListReceived v_Handler = this.m_ShareListReceived;
			if ( v_Handler != null ) {
				v_Handler( a_Args );
			}
		}

        // Event
        public event FileUtilStartTransfer eventStartTransfer 
        {
        	[MethodImpl(MethodImplOptions.Synchronized)]
      			add {
				this.m_StartTransfer = ( FileUtilStartTransfer ) Delegate.Combine( this.m_StartTransfer, value );
			}		
			[MethodImpl(MethodImplOptions.Synchronized)]
    			remove {
				this.m_StartTransfer = ( FileUtilStartTransfer ) Delegate.Remove( this.m_StartTransfer, value );
			}		
        		
        }
    	protected void raise_eventStartTransfer( StartTransferEventArgs a_Args ) {
			// Raised for each new incoming send, and for each Error packet, before the transfer's
			// status is changed or the transfer is started. Handlers therefore see the transfer
			// while it is still Waiting, or while it still carries its error.
			FileUtilStartTransfer v_Handler = this.m_StartTransfer;
			if ( v_Handler != null ) {
				v_Handler( a_Args );
			}
		}

		public event FileUtilFolderUpdated eventFolderUpdated {
			[MethodImpl(MethodImplOptions.Synchronized)]
				add {
					this.m_FolderUpdated = ( FileUtilFolderUpdated ) Delegate.Combine( this.m_FolderUpdated, value );
				}
			[MethodImpl(MethodImplOptions.Synchronized)]
				remove {
					this.m_FolderUpdated = ( FileUtilFolderUpdated ) Delegate.Remove( this.m_FolderUpdated, value );
				}
		}
		
		protected void raise_eventFolderUpdated( FolderUpdatedEventArgs a_Args ) {
			// Raised for FolderUpdated packets, which SendFolderUpdated on the remote side
			// produces.
			FileUtilFolderUpdated v_Handler = this.m_FolderUpdated;
			if ( v_Handler != null ) {
				v_Handler( a_Args );
			}
		}
        // Event

        private IFileUtilOwner  m_Owner;
		/// <summary>
		/// All live FileTransfer objects. Code that touches the list locks the list object itself.
		/// Close sets the field to null, which is why several methods take a local snapshot and
		/// test it for null before locking.
		/// </summary>
		private ArrayList m_Transfers;
		/// <summary>
		/// Keeps folder watches and listener registrations. FileUtil is passed in as its owner.
		/// </summary>
		private Watcher m_Watcher;

        /// <summary>
        /// Counter read by NextId. It starts at 0.
        /// </summary>
        private Int32 m_Id;
        /// <summary>
        /// Shares known to this instance. Each share is tagged with a ShareCompareObject so that
        /// lookups are limited to one classroom and destination pair.
        /// </summary>
        private ShareList m_Shares;

        private Byte[] m_Data;
        private Int32  m_DataLen;
        private Int32 m_HandshakeCounter;

        /// <summary>
        /// Counter read by NextPacketId. It starts at 0.
        /// </summary>
        private Int32 m_PacketId;

		/// <summary>
		/// Per-instance lock object, exposed through LockObject.
		/// </summary>
		private Object  m_Monitor;

        /// <summary>
        /// State of the TCP listener used by unicast sends. m_ListenerThreadRunning is the loop
        /// condition of ListenerThreadProc, and StopListen clears it.
        /// </summary>
        private Thread m_ListenerThread;
        private bool m_ListenerThreadRunning;
        private TcpListener m_Listener;
        private Int32 m_ListenPort;

		/// <summary>
		/// Forwards share add and remove notifications from m_Shares to this class's own
		/// eventFolderShare subscribers.
		/// </summary>
		private void OnFolderShare( FolderShareEventArgs a_Args )
		{
            raise_eventFolderShare(a_Args);
		}

        /// <summary>
        /// Throws at once when the owner is null, because every outgoing packet goes through
        /// m_Owner.SendData.
        /// </summary>
        public FileUtil(IFileUtilOwner a_Owner) 
        {
            if (a_Owner == null)
            {
                throw new ArgumentNullException("Owner interface was NULL!");
            }

            m_HandshakeCounter = 0;
            m_Monitor = new Object();
            // Replaces the static lock shared through Misc. Close and ReleaseResources lock on
            // whatever object this holds when they run.
            Misc.MonitorObject = new Object();
            m_Owner = a_Owner;
            m_Id = 0;
            m_PacketId = 0;
            m_Transfers = new ArrayList();
            // The watcher gets this instance as its owner. This happens before m_Shares exists, so
            // the watcher must not reach shares while it is being constructed.
            m_Watcher = new Watcher( this );
            m_Shares = new ShareList();

            m_Data = null;
            m_DataLen = 0;

            m_ListenerThreadRunning = false;
            m_ListenerThread = null;
            m_Listener = null;

            // This subscription is undone in ReleaseResources. The removal works because delegates
            // to the same target and method compare equal.
            m_Shares.eventFolderShare += new FileUtilFolderShare(OnFolderShare);
        }

		private void ReleaseResources()
        {
            lock (Misc.MonitorObject)
            {
                // Closed first, so that each share's removal still reaches the owner.
                Close();

                if (m_Shares != null)
                {
                    m_Shares.eventFolderShare -= new FileUtilFolderShare(OnFolderShare);
                }
            }
        }

        //
        // Close all the File Utility things
        //
        public void Close()
        {
            
            // Everything runs under the shared Misc lock, so two shutdowns cannot interleave.
            lock (Misc.MonitorObject)
            {
                Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "File utility goind down...");
                FileTransfer v_Transfer = null;
                // The listener is stopped first so that no accepted socket is handed to a transfer
                // that is about to be aborted.
                StopListen();
                ArrayList v_List = m_Transfers;
                if (v_List != null)
                {
                    lock (v_List)
				    {
                        // Walks backwards so that the indexes still left to visit stay valid if
                        // aborting a transfer removes it from the list. An index-based loop over a
                        // shrinking list would otherwise skip entries.
                        for (int v_i = (m_Transfers.Count - 1); v_i >= 0; v_i--)
                        {
                            v_Transfer = ((FileTransfer)m_Transfers[v_i]);
                            v_Transfer.Abort(true);
                        }
                        // After this, the null checks in RemoveTransfer, GetTransfer,
                        // AbortTransfer and the listener thread make those methods do nothing.
                        m_Transfers = null;
                    }
                }
                Watcher v_Watcher = m_Watcher;
                if (v_Watcher != null)
                {
                    // The watcher is closed before its reference is dropped, so its watches end
                    // even though nothing else holds it.
                    v_Watcher.Close();
                    m_Watcher = null;
                }
                ShareList v_Shares = m_Shares;
                if (v_Shares != null)
                {
                    // RemoveAll runs while OnFolderShare is still subscribed, so each removed
                    // share still raises eventFolderShare.
                    m_Shares.RemoveAll();
                    m_Shares = null;
                }
            }
        }

        /// <summary>
        /// Decodes one incoming packet and acts on its command. Ids, type and file name are read
        /// once up front, and the matching transfer is looked up before the switch. Properties that
        /// are absent fall back to defaults: command New, ids -1, type Send. Any exception inside
        /// is logged and aborts the transfer found or created, instead of propagating. a_DataLen is
        /// not read; RawPacket parses the whole array. Throws ArgumentNullException when any
        /// argument is null.
        /// </summary>
        public virtual void PassData(object a_Classroom, object a_Dest, object a_Sender, byte [] a_Data, Int32 a_DataLen)
        {
			if (a_Classroom != null && a_Dest != null && a_Sender != null && a_Data != null)
			{
				RawPacket v_InPacket = null;
				RawPacket.Property v_Prop = null;
				RawPacket.Property v_RawTag = null;
				PacketCommands v_PacketCmd = PacketCommands.New;
				FileTransferType v_Type = FileTransferType.Send;
				string    v_Path = null;
				FileTransfer v_Transfer = null;
				string    v_FilePath = null;
				string    v_Hash = null;
				ShareItem v_Share = null;
				FileInfo[]  v_Files = null;
				string    v_RemoteIP = null;
				FileTransferError  v_Error = FileTransferError.OK;
				object    v_Tag = null;
				// Multicast is assumed when a TransferMethod packet lacks the MULTICAST_TRANSFER
				// property.
				bool      v_Multicast = true;

        		try // try
        		{
        			v_InPacket = new RawPacket( a_Data );
        			v_Prop = v_InPacket.GetType(PacketProperties.PRODUCT);
        			if (v_Prop != null)
        			{
	    				// Senders store the command as an int. Enum.Parse accepts a numeric string
	    				// as well as a member name, so either form decodes. A value that is
	    				// neither throws and is handled by the outer catch.
	    				v_PacketCmd = (PacketCommands)Enum.Parse(typeof(PacketCommands), v_Prop.ValueString);
        			}

        			v_Prop = v_InPacket.GetType(PacketProperties.CLIENT_ID);
				    int v_ClientId;
				    if (v_Prop != null)
					{
                	    v_ClientId = Convert.ToInt32( v_Prop.Value );
					}
					else
					{
						// -1 marks an absent id. GetTransfer returns null when both ids are -1.
						v_ClientId = -1;
					}
					v_Prop = v_InPacket.GetType(PacketProperties.SERVER_ID);
					int v_ServerId;
					if (v_Prop != null)
					{
	            	    v_ServerId = Convert.ToInt32( v_Prop.Value );
					}
					else
					{
						v_ServerId = -1;
					}
					v_Prop = v_InPacket.GetType(PacketProperties.TRANSFER_TYPE);
					if (v_Prop != null)
					{
						v_Type = (FileTransferType)Enum.Parse(typeof(FileTransferType), v_Prop.ValueString);
					}
					v_Prop = v_InPacket.GetType(PacketProperties.FILE_NAME);
					if (v_Prop != null)
					{
            		    v_FilePath = v_Prop.ValueString;
					}
					// Get transfer
                	v_Transfer = GetTransfer(v_ServerId, v_ClientId, a_Sender);

					switch (v_PacketCmd)
					{
						case PacketCommands.New:	// Request sending file	
							
							// A New packet always starts a fresh transfer, so any transfer already
							// found under these ids is aborted and forgotten first.
							if (v_Transfer != null)
							{
								Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Error! Old file transfer exists with the same id, removing it");
								v_Transfer.Abort(false);
								v_Transfer = null;
							}

							v_Prop = v_InPacket.GetType(PacketProperties.ADDRESS);
							if (v_Prop != null)
							{
								v_RemoteIP = v_Prop.ValueString;
							}

							// v_RawTag keeps the undecoded TAG property when deserialization
							// fails. Only the file request branch below falls back to it.
							v_RawTag = null;
							v_Prop = v_InPacket.GetType(PacketProperties.TAG);
							if (v_Prop != null)
							{
								try
								{
									v_Tag = Misc.Deserialize(v_Prop.Data);
								}
								catch ( Exception v_Exception )
                				{
								    Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception );
									v_RawTag = v_Prop;
								}
							}

                			// Send type means the peer wants to push a file here. A Receive
                			// transfer is created locally under the peer's CLIENT_ID.
                			if (v_Type == FileTransferType.Send)
                			{
                                v_Prop = v_InPacket.GetType(PacketProperties.TRANSFER_SIZE);
                				Int32 v_TransferSize;
                				if (v_Prop != null)
                				{
                                    v_TransferSize = Convert.ToInt32( v_Prop.Value );
                				}
                				else
                				{
                					// A missing TRANSFER_SIZE is taken as 0 bytes instead of
                					// failing the request.
                					v_TransferSize = 0;
                				}

				                v_Prop = v_InPacket.GetType(PacketProperties.HASH);
				                if (v_Prop != null)
        	                    {
        	                    	v_Hash = v_Prop.ValueString;
        	                    }

                				v_Prop = v_InPacket.GetType(PacketProperties.SHARE_PATH);		
                				if (v_Prop != null)
                            	{
                                	v_Path = v_Prop.ValueString;
                            		if (!v_Path.Equals(""))
                            		{
                            			// Check if this path is accepted (set to share in this machine)
		                                v_Share = GetLocalShare(a_Classroom, a_Dest, v_Path);
		                                if (v_Share == null)
		                                {
                							// Create a new transfer, set tag, error and abord it so that StopProcessAllEvents can give the right error
	        			                    v_Transfer = FileTransfer.InitReceiving(this, a_Classroom, a_Dest, a_Sender, v_FilePath, v_TransferSize, v_ClientId); 
	                                        v_Transfer.Tag = v_Tag;
    	        	                        v_Transfer.Error = FileTransferError.PathNotShared;
        	            	                v_Transfer.Abort();
		                                    break;
		                                }
                            			// For example, a share whose Path is "D:\Share\" and an
                            			// incoming name "docs\a.txt" give "D:\Share\a.txt" below,
                            			// provided Misc.GetFileName returns the last part of the
                            			// name.
                            			v_Path = v_Share.Path; // Set real path
									}
								}
								else
								{
									v_Path = "";
								}

                                // Only the name's last part is taken, so the file stays in the share (or in SaveTo)
                                v_Transfer = FileTransfer.InitReceiving(this, a_Classroom, a_Dest, a_Sender, v_Path + Misc.GetFileName(v_FilePath), v_TransferSize, v_ClientId);
                                v_Transfer.Hash = v_Hash;
                                v_Transfer.IP = v_RemoteIP;

                                v_Transfer.Tag = v_Tag;
								// Registered before Start so that packets arriving for the
								// transfer, such as TransferMethod, find it. AddTransfer also
								// re-evaluates whether the TCP listener is needed.
								AddTransfer(v_Transfer);

                                // Status and event are set before Start so that StartTransfer
                                // handlers see a Waiting transfer and can act on it, for example
                                // by setting its tag or target, before data flows.
                                v_Transfer.Status = FileTransferStatus.Waiting;
                                raise_eventStartTransfer(new StartTransferEventArgs(v_Transfer));
                                v_Transfer.Start();
                			}
                			else if (v_Type == FileTransferType.Receive)	// Request sending file list
                			{
				                // Receive type means the peer asks this side to send it a file.
				                // The file must lie inside a share of this classroom and
				                // destination and must exist on disk. Without a SHARE_PATH, v_Path
				                // stays null, GetLocalShare throws ArgumentNullException, and the
				                // outer catch logs it.
				                v_Prop = v_InPacket.GetType(PacketProperties.SHARE_PATH);		
                				if (v_Prop != null)
                            	{
                                	v_Path = v_Prop.ValueString;
								}
                				v_Share = GetLocalShare(a_Classroom, a_Dest, v_Path);
                				// Misc.InFolder is applied to the share's local path and the
                				// requested name, so a name that leaves the share is refused with
                				// PathNotShared.
                				if (v_Share == null || !Misc.InFolder(v_Share.Path, v_FilePath))
                				{
                					SendError(a_Classroom, a_Sender, v_FilePath, FileTransferType.Receive, v_Tag, FileTransferError.PathNotShared);
                					break;
                				}
                				if (!System.IO.File.Exists(v_Share.Path + v_FilePath))
                				{
                					SendError(a_Classroom, a_Sender, v_FilePath, FileTransferType.Receive, v_Tag, FileTransferError.FileNotFound);
                					break;
                				}
                				// The reply reuses the Send path with UDP unicast off. The decoded
                				// tag is echoed back, or the raw TAG property if it could not be
                				// deserialized.
                				Send(a_Classroom, a_Sender, null, v_Share.Path + v_FilePath, v_RemoteIP, v_Tag != null ? v_Tag : v_RawTag, false );
                			}
                			else
                			{
                				// Unknown transfer type
            	    		}
							break;
					    // Abort(false) is used here, while Close and AbortTransfer use Abort(true)
					    // for aborts started on this side.
					    case PacketCommands.Abort:			// Abort sending file
							if (v_Transfer == null)
							{
								Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Error! Got abort but could not find corresponding transfer");
							}
							else
							{
								v_Transfer.Abort(false);
							}							
						break;
						case PacketCommands.Pause:
							if (v_Transfer == null)
							{
								Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Error! Got pause but could not find corresponding transfer");
							}
							else
							{
								// The flag passed to Pause depends on whether the local transfer
								// is sending or receiving.
								if (v_Transfer.Type == FileTransferType.Send)
								{
									v_Transfer.Pause(true);
								}
								else
								{
									v_Transfer.Pause(false);
								}
							}							
						break;
						case PacketCommands.Continue:
							if (v_Transfer == null)
							{
								Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Error! Got continue but could not find corresponding transfer");
							}
							else
							{
								v_Transfer.Continue(a_Sender, false);
							}							
						break;
						case PacketCommands.Data:
							if (v_Transfer == null)
							{
								Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Error! Got data but could not find corresponding transfer");
							}
							else
							{
            					// PLACE_INDEX gives the byte position of the chunk. It is -1 when
            					// absent, and AddReceivedData decides what -1 means.
            					v_Prop = v_InPacket.GetType(PacketProperties.PLACE_INDEX);
            					int v_Pos;
            					if (v_Prop != null)
            					{
                    				v_Pos = Convert.ToInt32( v_Prop.Value );
            					}
            					else
            					{
            						v_Pos = -1;
            					}
	              				v_Prop = v_InPacket.GetType(PacketProperties.DATA_VALUE);
                  				// The payload is passed as the property's underlying buffer with
                  				// its offset and length. If DATA_VALUE is missing, v_Prop is null
                  				// here, and the resulting exception aborts the transfer through
                  				// the outer catch.
                  				v_Transfer.AddReceivedData(v_Prop.OriginalData, v_Prop.DataIndex, v_Prop.DataLength, v_Pos);
							}							
						break;
						case PacketCommands.Error:
							// A transfer object is built here only to report the error. It is
							// never passed to AddTransfer. Its direction mirrors the reported
							// type, and v_Path is still null, which concatenates as empty, so the
							// receiving name is just the file path. For any other type, v_Transfer
							// keeps whatever GetTransfer returned.
							if (v_Type == FileTransferType.Send)
                            {
                                v_Transfer = FileTransfer.InitSending(this,  a_Classroom, a_Dest, v_FilePath, 0, false);
                            }
                            else if (v_Type == FileTransferType.Receive)
                            {
                                v_Transfer = FileTransfer.InitReceiving(this, a_Classroom, a_Dest, a_Sender, v_Path + v_FilePath, 0, 0);
                            }
                            v_Prop = v_InPacket.GetType(PacketProperties.ERROR_TYPE);
                			// Nothing is reported unless the packet carries ERROR_TYPE. A present
                			// property with a null value is reported as TransferCorrupted.
                			if (v_Prop != null)
                			{
                                if (v_Prop.Value != null)
                				{
                					v_Error = (FileTransferError)Enum.Parse(typeof(FileTransferError), v_Prop.ValueString);
                				}
                				else
                				{
                					v_Error = FileTransferError.TransferCorrupted;
                				}

                				v_Prop = v_InPacket.GetType(PacketProperties.TAG);
                    			if (v_Prop != null)
                    			{
                					v_Tag = Misc.Deserialize(v_Prop.Data);
                				}

                				v_Transfer.Tag = v_Tag;
                				v_Transfer.Error = v_Error;
                				// The event is raised before the status becomes Aborted, so
                				// handlers see the error while the status is still the initial
                				// one.
                				raise_eventStartTransfer(new StartTransferEventArgs(v_Transfer));
                				v_Transfer.Status = FileTransferStatus.Aborted;
							}
						break;
						case PacketCommands.ShareList:	// Create file list
							// Send type is a reply to GetShareList. After the SHARE_SIZE entry the
							// packet holds count pairs of name and access rights. With SHARE_SIZE
							// 2 at position p, the loop reads positions p+1 and p+2, then p+3 and
							// p+4, and stops before p+5, which is p + 2*2 + 1.
							if (v_Type == FileTransferType.Send)
							{
				                v_Prop = v_InPacket.GetType(PacketProperties.SHARE_SIZE);
				                int v_ShareLen;
				                if (v_Prop != null)
				                {
                                	v_ShareLen = Convert.ToInt32( v_Prop.Value );
				                }
			                    else
			                    {
			                    	v_ShareLen = 0;
			                    }
                                // A missing SHARE_SIZE gives an empty array, and an empty share
                                // list is still raised.
                                ShareItem[] v_ShareArr = new ShareItem[v_ShareLen];
				                int v_i = v_InPacket.IndexOf(PacketProperties.SHARE_SIZE) + 1;
				            	int v_j = 0;
				                while (v_i < ((v_ShareLen*2) + v_InPacket.IndexOf(PacketProperties.SHARE_SIZE) + 1))
                	            {
                      				v_Prop = v_InPacket.GetAt(v_i);
			                    	if (v_Prop != null)
	                            	{
	                                	v_Path = v_Prop.ValueString;
		                            }

			                    	v_Prop = v_InPacket.GetAt(v_i+1);
			                    	int v_AccessRights;
					                if (v_Prop != null)
					                {
		                            	v_AccessRights = Convert.ToInt32( v_Prop.Value );
					                }
					                else
					                {
					                	v_AccessRights = 0;
					                }
                       				// The remote name goes into the name slot and the local path
                       				// is null, because only the name is sent over the wire.
                       				v_ShareArr[v_j] = new ShareItem(null, v_Path, v_AccessRights);
                       				v_i += 2;
                       				v_j++;
                    			}

								raise_eventShareListReceived(new ShareListReceivedEventArgs(a_Classroom, a_Dest, a_Sender, v_ShareArr));
							}
							else if (v_Type == FileTransferType.Receive)	// Request listing of shares
							{
								// Receive type is a request, and the reply is sent back to the
								// sender rather than to a_Dest.
								ListShares( a_Classroom, a_Dest, a_Sender );
							}
						break;
						case PacketCommands.ShareFileList:
							// Send type is a file listing reply. The FileInfo array travels
							// serialized in slot 3. If the payload deserializes to any other type,
							// the as cast gives null, and the event carries a null list.
							if (v_Type == FileTransferType.Send)
							{            
                				v_Prop = v_InPacket.GetType(PacketProperties.SHARE_PATH);
                				if (v_Prop != null)
                            	{
                                	v_Path = v_Prop.ValueString;
								}
				                v_Prop = v_InPacket.GetType(PacketProperties.UPDATE);
				                bool v_Update;
				                if (v_Prop != null)
				                {
	                            	v_Update = v_Prop.Get;
				                }
				                else
				                {
				                	v_Update = false;
				                }
				                v_Prop = v_InPacket.GetType(PacketProperties.SHARE_FILES);
			                    if (v_Prop != null)
			                    {
                                	v_Files = Misc.Deserialize(v_Prop.Data) as FileInfo[];
								}
                                raise_eventFileListReceived( new FileListReceivedEventArgs( a_Classroom, a_Sender, v_Path, v_Files, v_Update ) );
							}
							else if (v_Type == FileTransferType.Receive)	// Request file listing
							{
                            	v_Prop = v_InPacket.GetType(PacketProperties.SHARE_PATH);
                            	if (v_Prop != null)
                            	{
                                	v_Path = v_Prop.ValueString;
								}
								// Receive type asks for a listing of a share path. A null path is
								// passed on when SHARE_PATH is absent.
								ListShareFiles( a_Classroom, a_Dest, v_Path, a_Sender );
                            }
						break;
						case PacketCommands.Missing:
							if (v_Transfer != null)
							{
                           		// Receive type comes from a peer's GetMissingPackets. The local
                           		// sending transfer records the ranges that receiver lacks. Each
                           		// receiver may report once, and only during the CollectMissing
                           		// phase; duplicate or late reports are logged and dropped.
                           		if (v_Type == FileTransferType.Receive)
                           		{
                           			TransferReceiver v_Rcv = null;
                           			
                           			IUser v_Client;
                           			int v_i, v_Pos, v_Len, v_Num = 0;
                           			
                           			v_Client = a_Sender as IUser;
                           			
                           			// The receiver entry is found by passing IndexOf a new
                           			// TransferReceiver built around the sender, which relies on
                           			// TransferReceiver's equality to match an existing entry.
                           			v_i = v_Transfer.Receivers.IndexOf(new TransferReceiver(v_Client));
                           			if (v_i == -1)
                           			{
                           				Logger.LoggerClient.Log.LogInformation("File",  "FILE: " + "Unexisting client sending missing packet request!");
                           				break;
                           			}
                           			
                           			v_Rcv = v_Transfer.Receivers[v_i] as TransferReceiver;
                           			
                           			if (v_Rcv.MissingReceived)
                           			{
                           				Logger.LoggerClient.Log.LogInformation("File",  "FILE: " + "Client has already sent missing packets request!");
                           				break;
                           			}

                           			if (v_Transfer.Phase != FileTransferPhase.CollectMissing)
                           			{
                           				Logger.LoggerClient.Log.LogInformation("File",  "FILE: " + "Client requesting missing packets, but send is not in collect phase!");
                           				break;
                           			}

                					// After NUMBER_OF_MISSING come position and length pairs,
                					// written as PLACE_INDEX and PLACE_LENGTH by
                					// GetMissingPackets. For 3 missing pieces the loop reads 6
                					// entries starting just after the count.
                					v_Prop = v_InPacket.GetType(PacketProperties.NUMBER_OF_MISSING);
                					if (v_Prop != null)
                					{
                	    				v_Num = Convert.ToInt32( v_Prop.Value );
									}
                            		
                           			v_i = v_InPacket.IndexOf(PacketProperties.NUMBER_OF_MISSING) + 1;

                            		int v_j;
                            		v_j = 0;
                            		v_Len = 0;
                           			v_Pos = 0;
                           			
                            		while (v_i < ((v_Num * 2) + v_InPacket.IndexOf(PacketProperties.NUMBER_OF_MISSING) + 1))
                                    {
                      					v_Prop = v_InPacket.GetAt(v_i);
                      					if (v_Prop != null)
                      					{
                    						v_Pos = Convert.ToInt32( v_Prop.Value );
										}

                      					v_Prop = v_InPacket.GetAt(v_i+1);
                      					if (v_Prop != null)
                      					{
                    						v_Len = Convert.ToInt32( v_Prop.Value );
										}
                            
                           				v_Transfer.Tracker.Add(v_Pos, v_Len);
                           				v_i += 2;
                           				v_j++;
                        			}
                        			
                        			// The receiver is marked only after all of its ranges are in
                        			// the tracker, so a second report from it is ignored by the
                        			// check above.
                        			v_Rcv.MissingReceived = true;
                        		}
                        		else
                        		{
                        			// Any other type, such as the transfer's own type sent by
                        			// SendGetMissing, tells a receiving transfer to work out and
                        			// request its missing pieces.
                        			v_Transfer.CheckMissingPackets();
                        		}
							}
							else
							{
								Logger.LoggerClient.Log.LogInformation("File",  "FILE: " + "Error! Got missing packets request/send but could not find corresponding transfer");
							}							
						break;
						case PacketCommands.Sending_Done:
						break;
						case PacketCommands.Status:
							if (v_Transfer == null)
							{
								Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Error! Got data but could not find corresponding transfer");
							}
							else
							{
   								// Paused is the default when STATUS is absent. v_Error stays OK
   								// unless ERROR_TYPE is present, matching SendStatus, which only
   								// adds ERROR_TYPE for non-OK errors.
   								FileTransferStatus v_Status = FileTransferStatus.Paused;

								v_Prop = v_InPacket.GetType(PacketProperties.ERROR_TYPE);
                				if (v_Prop != null)
                				{
	    							v_Error = (FileTransferError)Enum.Parse(typeof(FileTransferError), v_Prop.ValueString);
                				}
								v_Prop = v_InPacket.GetType(PacketProperties.STATUS);
                				if (v_Prop != null)
                				{
                					v_Status = (FileTransferStatus)Enum.Parse(typeof(FileTransferStatus), v_Prop.ValueString);
								}
								v_Transfer.SetRemoteStatus(a_Sender, v_Status, v_Error);
							}							
						break;
						case PacketCommands.KeepAlive:
							// SendKeepAlive sends only CLIENT_ID, so this lookup always matches on
							// RemoteId plus sender.
							if (v_Transfer == null)
							{
								Logger.LoggerClient.Log.LogInformation("File",  "FILE: " + "Error! Got keepalive but could not find corresponding transfer" );
							}
							else
							{
								  // Resetting the timer keeps an otherwise quiet transfer from
								  // timing out.
								  v_Transfer.ResetTimeoutTimer();
							}
						break;
						case PacketCommands.ListenFolder:
							// A path naming a share of this classroom and destination is turned
							// into the share's real path. Any other path is normalized by
							// CheckPath, so the watcher key matches what WatchFolder and
							// ListenFolder use locally.
							v_Prop = v_InPacket.GetType(PacketProperties.PATH);
                			if (v_Prop != null)
                			{
                    			v_Path = v_Prop.ValueString;
							}
							v_Share = m_Shares.GetShare(m_Shares.GetShares(new ShareCompareObject(a_Classroom, a_Dest)), v_Path);
							if (v_Share != null)
							{
								v_Path = v_Share.Path;
							}
							else
							{
								v_Path = ShareList.CheckPath( v_Path );
							}
							m_Watcher.AddListener(a_Classroom, a_Dest, v_Path, a_Sender);
						break;
						case PacketCommands.RemoveListenFolder:
							v_Prop = v_InPacket.GetType(PacketProperties.PATH);
                			if (v_Prop != null)
                			{
                    			v_Path = v_Prop.ValueString;
							}
							v_Share = m_Shares.GetShare(m_Shares.GetShares(new ShareCompareObject(a_Classroom, a_Dest)), v_Path);
							if (v_Share != null)
							{
								v_Path = v_Share.Path;
							}
							else
							{
								// Resolution mirrors ListenFolder so that the same key is removed
								// that was added.
								v_Path = ShareList.CheckPath( v_Path );
							}
							m_Watcher.RemoveListener(a_Classroom, a_Dest, v_Path, a_Sender);
						break;
						case PacketCommands.FolderUpdated:
							v_Prop = v_InPacket.GetType(PacketProperties.SHARE_PATH);
                			if (v_Prop != null)
                			{
                    			v_Path = v_Prop.ValueString;
							}
				            // UPDATE is true when the sender resolved the folder to a share root,
				            // as set in SendFolderUpdated.
				            v_Prop = v_InPacket.GetType(PacketProperties.UPDATE);
				            bool v_UpdateF;
				            if (v_Prop != null)
				            {
                            	v_UpdateF = v_Prop.Get;
				            }
			                else
			                {
			                	v_UpdateF = false;
			                }
				            raise_eventFolderUpdated(new FolderUpdatedEventArgs(a_Classroom, a_Sender, v_Path, v_UpdateF));
						break;
						case PacketCommands.TransferMethod:
							// Parse RawPacket.Property and start networking
							string v_Handshake = null;
							string v_Address = null;
							// Port used when the packet carries no PORT property.
							int    v_Port = 6131;

							if (v_Transfer == null)
							{
								Logger.LoggerClient.Log.LogInformation("File",  "FILE: " + "Error! Got transfer method but could not find corresponding transfer" );
							}
							else
							{
								v_Prop = v_InPacket.GetType(PacketProperties.ADDRESS);
                				if (v_Prop != null)
                				{
                					v_Address = v_Prop.ValueString;
								}
								v_Prop = v_InPacket.GetType(PacketProperties.HANDSHAKE_STRING);
                				if (v_Prop != null)
                				{
                					v_Handshake = v_Prop.ValueString;
								}
								v_Prop = v_InPacket.GetType(PacketProperties.PORT);
                				if (v_Prop != null)
                				{
                					v_Port = v_Prop.ValueInt;
                				}
								v_Prop = v_InPacket.GetType(PacketProperties.MULTICAST_TRANSFER);
                				if (v_Prop != null)
                				{
                					v_Multicast = v_Prop.ValueInt != 0;
								}
								v_Prop = v_InPacket.GetType(PacketProperties.UDP_UNI);
                				if (v_Prop != null)
                				{
        		    				// UseUdpUnicast is changed only when the sender included
        		    				// UDP_UNI. Otherwise the transfer keeps its current value.
        		    				v_Transfer.UseUdpUnicast = v_Prop.ValueInt != 0;
								}

                				// These values come from the peer's ClientsCollected: its IPv4
                				// address and listening port for TCP, or the transfer IP for
                				// multicast, plus the handshake string to present on connect. All
                				// of them are set before StartNetworking reads them.
                				v_Transfer.IP = v_Address;
                				v_Transfer.Port = v_Port;
                				v_Transfer.UseMulticast = v_Multicast;
                				v_Transfer.HandshakeString = v_Handshake;
                				v_Transfer.StartNetworking();
							}
						break;
						case PacketCommands.MaxTransferRate:
							if (v_Transfer == null)
							{
								Logger.LoggerClient.Log.LogInformation( "File",  "FILE: " + "Error! Got data but could not find corresponding transfer" );
							}
							else
							{
								v_Prop = v_InPacket.GetType(PacketProperties.SPEED);
    							if (v_Prop != null)
	                			{
		    						// Convert.ToInt32 throws on a value that does not fit or
		    						// parse. The outer catch then aborts the transfer.
		    						int v_Rate = Convert.ToInt32( v_Prop.Value );
									v_Transfer.MaxRate = v_Rate;
								}
							}
						break;
					}
				}
        		catch ( Exception v_Exception )
        		{
	        		// The command is logged as its number. It is still New if the failure happened
	        		// before or while PRODUCT was parsed.
	        		Logger.LoggerClient.Log.LogInformation( "File", "FILE: " + string.Format("Exception while handling {0}. Message: {1}", (int)v_PacketCmd, v_Exception ));
					if (v_Transfer != null)
        			{
						v_Transfer.Abort();
					}
        		}
 			}
 			else
 			{
				// Raised outside the try, so a null argument reaches the caller instead of being
				// logged.
				throw new ArgumentNullException();
 			}
        }

        /// <summary>
        /// Entry point for untyped data. Only a byte array is accepted, and its full length is
        /// passed on.
        /// </summary>
        public void PassData(object a_Classroom, object a_Dest, object a_Sender, object a_Data)
        {
			if (a_Classroom != null && a_Dest != null && a_Sender != null && a_Data != null)
			{
				Byte[] v_Data = a_Data as Byte[];
				if (v_Data == null)
				{
					throw new NotSupportedException("Data must be a byte array");
				}
				PassData(a_Classroom, a_Dest, a_Sender, v_Data, v_Data.Length);
			}
			else
			{
				throw new ArgumentNullException();
			}
        }

        //
        // Aborts all transfers to a certain IP
        //
        public void AbortTransfer( string a_IP )
        {
			int i;
			// The snapshot guards against Close having set m_Transfers to null. Iterating
			// backwards keeps the indexes still to visit valid if Abort removes entries.
			ArrayList aList = m_Transfers;
            if (aList != null)
            {
				lock (aList)
				{
					for (i = m_Transfers.Count-1; i >= 0; i--)
					{
                    	FileTransfer v_Transfer = ((FileTransfer)m_Transfers[i]);
                        // The comparison is an exact string match on the transfer's IP. Every
                        // matching transfer is aborted, not just the first one.
                        if (v_Transfer.IP.Equals(a_IP))
                        {
                            v_Transfer.Abort(true);
                        }
                    }
                }
            }
        }

        //
        // Add share
        //
        public void Share(object a_Classroom, object a_Dest, string a_Path, string a_Name, int a_AccessRights)
        {
            try
            {
                // A null or empty path is ignored without logging. Any exception, including one
                // from a null a_Dest in the log line, is logged and not rethrown.
                if (((a_Path != null) && (!a_Path.Equals(""))))
                {
					Logger.LoggerClient.Log.LogInformation("File",  "FILE: " + string.Format("Share: to {0}, path {1}, name: {2}",a_Dest.ToString(),a_Path,a_Name));
                    ShareItem v_WorkShare = new ShareItem(a_Path, a_Name, a_AccessRights);
                    // The compare object limits the share to this classroom and destination.
                    // Lookups elsewhere in this file filter with an equal ShareCompareObject built
                    // from the same pair.
                    v_WorkShare.AddCompareObject(new ShareCompareObject(a_Classroom, a_Dest));
                    m_Shares.Add(v_WorkShare);
                }
            }
            catch (Exception v_Exception)
            {
            	Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception);
            }
        }

        //
        // Remove share
        //
        public void RemoveShare(object a_Classroom, object a_Dest, string a_Name)
        {
			Logger.LoggerClient.Log.LogInformation("File",  "FILE: " + string.Format("Remove share: to {0}, name: {1}",a_Dest.ToString(),a_Name));
            // A probe item carrying only the name and the classroom and destination key is handed
            // to ShareList.Remove to select the share to drop.
            ShareItem v_WorkShare = new ShareItem(null, a_Name, 0);
            v_WorkShare.AddCompareObject(new ShareCompareObject(a_Classroom, a_Dest));
            m_Shares.Remove(v_WorkShare);                
        }

        //
        // Returns a list of shared folders
        //
        public void ListShares( object a_Classroom, object a_Dest, object a_SendTo )
        {
			// Reply layout: PRODUCT, TRANSFER_TYPE Send, SHARE_SIZE, then one name and rights pair
			// per share. Two shares give 3 + 4 = 7 properties, which is the layout the ShareList
			// branch of PassData reads by position.
			ShareItem[]  v_Shares = m_Shares.GetShares(new ShareCompareObject(a_Classroom, a_Dest));
			
			RawPacket v_Packet;

			v_Packet = new RawPacket();
            RawPacket.Property v_Prop;

            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.ShareList);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.TRANSFER_TYPE, FileTransferType.Send);
			v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.SHARE_SIZE, v_Shares.Length);
            v_Packet.Add(v_Prop);

            for (int i = 0; i < (v_Shares.Length); i++)
            {
                // SHARE_NAME has the same id as SHARE_PATH. The reader takes these entries by
                // position after SHARE_SIZE, not by id.
                v_Prop = new RawPacket.Property(PacketProperties.SHARE_NAME, v_Shares[i].Name);
                v_Packet.Add(v_Prop);
                v_Prop = new RawPacket.Property(PacketProperties.ACCESS_RIGHTS, v_Shares[i].AccessRights);
                v_Packet.Add(v_Prop);
            }
            SendPacket(a_Classroom, a_SendTo, v_Packet);  	                        
        }

        /// <summary>
        /// Resolves a value sent by a peer to one of this classroom and destination's shares. It
        /// returns null when none matches, and ShareList.GetShare does the matching.
        /// </summary>
        public ShareItem GetLocalShare(object a_Classroom, object a_Dest, string a_Path)
        {
			if (a_Classroom == null || a_Dest == null || a_Path == null)
			{
				throw new ArgumentNullException();
			}
			return m_Shares.GetShare(m_Shares.GetShares(new ShareCompareObject(a_Classroom, a_Dest)), a_Path);
        }

		/// <summary>
		/// Asks a_Dest for its shares. The peer's PassData answers through ListShares, and the
		/// reply raises eventShareListReceived here.
		/// </summary>
		public void GetShareList(object a_Classroom, object a_Dest)
		{
			if (a_Classroom == null || a_Dest == null)
			{
				throw new ArgumentNullException();
			}
			RawPacket v_Packet;

			v_Packet = new RawPacket();
			RawPacket.Property v_Prop;

            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.ShareList);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.TRANSFER_TYPE, FileTransferType.Receive);
            v_Packet.Add(v_Prop);
            
            SendPacket(a_Classroom, a_Dest, v_Packet);  	                        
		}

		/// <summary>
		/// Asks a_Dest for the files under a_Path. The reply raises eventFileListReceived. a_Path
		/// is not checked and may be null.
		/// </summary>
		public void GetShareFileList(object a_Classroom, object a_Dest, string a_Path)
		{
			if (a_Classroom == null || a_Dest == null)
			{
				throw new ArgumentNullException();
			}
			RawPacket v_Packet;

			v_Packet = new RawPacket();
			RawPacket.Property v_Prop;


            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.ShareFileList);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.TRANSFER_TYPE, FileTransferType.Receive);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.SHARE_PATH, a_Path);
            v_Packet.Add(v_Prop);

            SendPacket(a_Classroom, a_Dest, v_Packet);  	                        
		}

		//
		// Watch for folder changes
		//
		public void WatchFolder( object a_Classroom, object a_Dest, string a_Path )
		{
			string v_Path;
			// Is this a share name?
			ShareItem v_Share = m_Shares.GetShare( m_Shares.GetShares( new ShareCompareObject( a_Classroom, a_Dest ) ), a_Path );
			if ( v_Share != null )
			{
				// It is, get real path
				v_Path = v_Share.Path;
			}
			else
			{
				// Not a share name, add ending backslash if not exsists
				v_Path = ShareList.CheckPath( a_Path );
			}
			m_Watcher.AddFolder( a_Classroom, a_Dest, v_Path );
		}

		/// <summary>
		/// Must resolve the path exactly as WatchFolder does, or the watcher is asked to remove a
		/// key it never stored.
		/// </summary>
		public void RemoveWatchFolder( object a_Classroom, object a_Dest, string a_Path )
		{
			string v_Path;
			ShareItem v_Share = m_Shares.GetShare( m_Shares.GetShares( new ShareCompareObject( a_Classroom, a_Dest ) ), a_Path );
			if ( v_Share != null )
			{
				v_Path = v_Share.Path;
			}
			else
			{
				v_Path = ShareList.CheckPath( a_Path );
			}
			m_Watcher.RemoveFolder( a_Classroom, a_Dest, v_Path );
		}

		/// <summary>
		/// Registers a_Listener with the watcher for a folder on this side. The share-or-path
		/// resolution matches the ListenFolder packet branch in PassData.
		/// </summary>
		public void ListenFolder( object a_Classroom, object a_Dest, object a_Listener, string a_RemotePath )
		{
			string v_Path;
			ShareItem v_Share = m_Shares.GetShare( m_Shares.GetShares( new ShareCompareObject( a_Classroom, a_Dest ) ), a_RemotePath );
			if ( v_Share != null )
			{
				v_Path = v_Share.Path;
			}
			else
			{
				v_Path = ShareList.CheckPath( a_RemotePath );
			}
			// Add
			m_Watcher.AddListener( a_Classroom, a_Dest, v_Path, a_Listener );
		}

		/// <summary>
		/// Mirror of ListenFolder. Identical resolution yields the key used when the listener was
		/// added.
		/// </summary>
		public void RemoveListenFolder( object a_Classroom, object a_Dest, object a_Listener, string a_RemotePath )
		{
			string v_Path;
			ShareItem v_Share = m_Shares.GetShare( m_Shares.GetShares( new ShareCompareObject( a_Classroom, a_Dest ) ), a_RemotePath );
			if ( v_Share != null )
			{
				// Get real path
				v_Path = v_Share.Path;
			}
			else
			{
				v_Path = ShareList.CheckPath( a_RemotePath );
			}
			m_Watcher.RemoveListener( a_Classroom, a_Dest, v_Path, a_Listener );
		}

        //
        // Starts fetching missing pieces of transfer
        //
        public virtual void GetMissingPackets( FileTransfer a_Transfer )
        {
			// Builds a Missing packet of type Receive that lists the tracker's gaps. The packet
			// goes to the transfer's Sender, whose PassData records them in its own tracker.
			if ( a_Transfer == null )
			{
				throw new ArgumentNullException();
			}
            ArrayList v_Pieces = a_Transfer.Tracker.GetMissing();
            if (v_Pieces.Count == 0)
            {
                // No packet is sent when nothing is missing, so the peer never sees an empty
                // request.
                return;
            }

		    Logger.LoggerClient.Log.LogInformation("File", "FILE: " + string.Format("Request missing pieces: file: {0}, pieces: {1}", Misc.GetFileName(a_Transfer.Filename), v_Pieces.Count));

			RawPacket v_Packet;

            v_Packet = new RawPacket();
            RawPacket.Property v_Prop;

            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.Missing);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.TRANSFER_TYPE, FileTransferType.Receive);
            v_Packet.Add(v_Prop);
            // Own id in CLIENT_ID and the peer's id in SERVER_ID, so the peer's GetTransfer
            // matches the SERVER_ID against its MyId.
            v_Prop = new RawPacket.Property(PacketProperties.CLIENT_ID,a_Transfer.MyId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.SERVER_ID,a_Transfer.RemoteId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.NUMBER_OF_MISSING,v_Pieces.Count);
            v_Packet.Add(v_Prop);

            for (int i = 0; i < v_Pieces.Count; i++)
            {
                Missing v_Miss = v_Pieces[i] as Missing;
                // PLACE_LENGTH shares id 6 with TRANSFER_SIZE. The reader takes the pairs by
                // position after NUMBER_OF_MISSING.
                v_Prop = new RawPacket.Property(PacketProperties.PLACE_INDEX,v_Miss.Pos);
                v_Packet.Add(v_Prop);
                v_Prop = new RawPacket.Property(PacketProperties.PLACE_LENGTH,v_Miss.Len);
                v_Packet.Add(v_Prop);
            }
            
            SendPacket(a_Transfer.Classroom, a_Transfer.Sender, v_Packet);  
        }

        /************************************************/
        /* Functions needed by Sender                   */
        /* NEVER need to overwrite these 5!             */
        /************************************************/

        //
        // Send Abort
        //
		public virtual void SendAbort(FileTransfer a_Transfer, object a_Dest)
		{
			// Sends Abort to an explicit endpoint instead of the transfer's remote end.
			SendCommand (a_Transfer, a_Dest, PacketCommands.Abort);
		}

        public virtual void SendAbort( FileTransfer a_Transfer)
		{
			// The target is whatever FileTransfer.GetRemoteEnd gives for this transfer. The other
			// Send helpers below use the same target.
			SendCommand(a_Transfer, FileTransfer.GetRemoteEnd(a_Transfer), PacketCommands.Abort);
		}
		
		//
		// Send Pause
		//
		public virtual void SendPause( FileTransfer a_Transfer )
		{
			SendCommand(a_Transfer, FileTransfer.GetRemoteEnd(a_Transfer), PacketCommands.Pause);
		}
		
		//
		// Send Continue
		//
		public virtual void SendContinue( FileTransfer a_Transfer )
		{
			SendCommand(a_Transfer, FileTransfer.GetRemoteEnd(a_Transfer), PacketCommands.Continue);
		}
		
		//
		// Send Data
		//
		public virtual void SendData(FileTransfer a_Transfer, Byte[] a_Data, Int32 a_Length, Int32 a_Position)
        {
            // This class does not carry file data in RawPackets, so any call throws.
            throw new Exception("Sending data with RawPacket is not supported!");
		}
		
        /************************************************/
        /* Functions needed by Sender and Receiver      */
        /************************************************/

        //
        // Abort file sending
        //
		public virtual void Abort(FileTransfer a_Transfer)
        {
			if (a_Transfer == null)
			{
				throw new ArgumentNullException();
			}
			// Abort is skipped for a transfer already Aborted. The transfer is still closed and
			// removed in either case.
			if (a_Transfer.Status != FileTransferStatus.Aborted)
			{
            	a_Transfer.Abort();
			}
            RemoveTransfer(a_Transfer);
        }
        
        //
        // Called when transfer is complete
        //
        public virtual void Completed(FileTransfer a_Transfer)
        {
			if (a_Transfer == null)
			{
				throw new ArgumentNullException();
			}
			// Completion only closes the transfer and removes it from the list.
			RemoveTransfer(a_Transfer);
        }

        //
        // Called when the sender has set clients to the list
        // and it's time to use networking to transfer the file
        //
        public virtual void ClientsCollected( FileTransfer a_Transfer )
        {
			RawPacket v_Packet;
            string v_Hostname = null;
            Int32 v_Port = -1;

            // If only 1 client is receiving -> use TCP
            // If more -> use multicast

			if (a_Transfer == null)
			{
				throw new ArgumentNullException();
			}
            // Exactly one receiver in Receiving status selects TCP. Zero receivers, like two or
            // more, take the multicast branch.
            if (TransferReceiver.GetClientsWith(a_Transfer.Receivers, FileTransferStatus.Receiving).Count == 1)
            {
                a_Transfer.UseMulticast = false;

                // Find local address
                IPHostEntry v_hostentry = Dns.GetHostEntry(Dns.GetHostName());
                // The first IPv4 address of the local host is advertised. When there is none,
                // v_Hostname stays null, and the transfer fails below with SocketOpenFailed.
                for (int i = 0; i < v_hostentry.AddressList.Length; i++)
                {
                    IPAddress v_ip = v_hostentry.AddressList[i];
                    if (v_ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        v_Hostname = v_ip.ToString();
                        break;
                    }
                }
        
                // Sixteen random bytes become a 32-character hex string, with BitConverter's
                // dashes removed. The client must send exactly this string on connect, and
                // ListenerThreadProc compares the ASCII text it receives against it.
                byte[] v_Secret = new byte[16];
                new System.Security.Cryptography.RNGCryptoServiceProvider().GetBytes(v_Secret);
                a_Transfer.HandshakeString = BitConverter.ToString(v_Secret).Replace("-", "");
                
                // A port left at -1 by StartListen is treated as failure. The error is reported to
                // the destination and the transfer is dropped.
                StartListen( ref v_Port );
                if ( v_Port == -1 )
                {
                    SendError( a_Transfer.Classroom, a_Transfer.Destination, a_Transfer.Filename, a_Transfer.Type, a_Transfer.Tag, FileTransferError.SocketOpenFailed );
                    RemoveTransfer( a_Transfer );
                    return;
                }
                a_Transfer.Port = v_Port;
		
                if (v_Hostname == null)
                {
                    SendError( a_Transfer.Classroom, a_Transfer.Destination, a_Transfer.Filename, a_Transfer.Type, a_Transfer.Tag, FileTransferError.SocketOpenFailed );
                    RemoveTransfer( a_Transfer );
                    // The listener may already have been started for this transfer, so the need
                    // for it is checked again after removal.
                    CheckListenerThreadNeed();
                    return;
                }
            }
            else
            {
                a_Transfer.UseMulticast = true;
                // Multicast uses the transfer's own IP as the address sent to receivers.
                v_Hostname = a_Transfer.IP;
	        }
	        
	        // Start networking
            a_Transfer.StartNetworking();

			v_Packet = new RawPacket();
            RawPacket.Property v_Prop;

            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.TransferMethod);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.CLIENT_ID, a_Transfer.MyId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.SERVER_ID, a_Transfer.RemoteId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.MULTICAST_TRANSFER, a_Transfer.UseMulticast ? 1 : 0);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.UDP_UNI, a_Transfer.UseUdpUnicast ? 1 : 0);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.HANDSHAKE_STRING, a_Transfer.HandshakeString);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.ADDRESS, v_Hostname);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.PORT, a_Transfer.Port);
            v_Packet.Add(v_Prop);
           
            // v_Port is logged and stays -1 on the multicast branch. The port actually sent is
            // a_Transfer.Port.
            Logger.LoggerClient.Log.LogInformation("File", "FILE: " + string.Format("Sending transfer format: {0} {1} port:{2}",a_Transfer.UseMulticast ? "Multicast" : "TCP", v_Hostname, v_Port));
 
            SendPacket( a_Transfer.Classroom, a_Transfer.Destination, v_Packet );
        }
        
        

        /// <summary>
        /// Minimal control packet: command, both ids and transfer type. The peer locates the
        /// transfer from those ids.
        /// </summary>
        public void SendCommand( FileTransfer a_Transfer, object a_Dest, PacketCommands a_Cmd)
        {
			if (a_Transfer == null)
			{
				throw new ArgumentNullException();
			}
			RawPacket v_Packet;

			v_Packet = new RawPacket();
			RawPacket.Property v_Prop;

            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)a_Cmd);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.CLIENT_ID, a_Transfer.MyId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.SERVER_ID, a_Transfer.RemoteId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.TRANSFER_TYPE, a_Transfer.Type);
            v_Packet.Add(v_Prop);
            SendPacket( a_Transfer.Classroom, a_Dest, v_Packet );
        }

        public void SendCommand(FileTransfer a_Transfer, PacketCommands a_Cmd)
        {
        	SendCommand(a_Transfer, FileTransfer.GetRemoteEnd(a_Transfer), a_Cmd);
        }

        //
        // Send file transfer status to receiver
        //
        public virtual void SendStatus( FileTransfer a_Transfer, FileTransferStatus a_Status )
        {
			if (a_Transfer == null)
			{
				throw new ArgumentNullException();
			}
            RawPacket v_Packet;

			v_Packet = new RawPacket();
			RawPacket.Property v_Prop;

            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.Status);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.CLIENT_ID,a_Transfer.MyId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.SERVER_ID, a_Transfer.RemoteId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.TRANSFER_TYPE, a_Transfer.Type);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.STATUS, a_Status);
            v_Packet.Add(v_Prop);
            // ERROR_TYPE is omitted when the error is OK. The receiving side then keeps OK as its
            // default.
            if (a_Transfer.Error != FileTransferError.OK)
            {
				v_Prop = new RawPacket.Property(PacketProperties.ERROR_TYPE, a_Transfer.Error);
				v_Packet.Add(v_Prop);
            }
            // The packet is sent before RemoveTransfer closes the transfer, because the packet
            // still reads the transfer's ids and error.
            SendPacket( a_Transfer.Classroom, FileTransfer.GetRemoteEnd(a_Transfer), v_Packet );

            // Remove if finished
            if (a_Status == FileTransferStatus.Aborted || a_Status == FileTransferStatus.Completed)
            {
                RemoveTransfer(a_Transfer);
            }
        }

        //
        // Send file transfer keepalive status to receiver
        //
        public virtual void SendKeepAlive( FileTransfer a_Transfer )
        {
			if (a_Transfer == null)
			{
				throw new ArgumentNullException();
			}
            RawPacket v_Packet;

			v_Packet = new RawPacket();
			RawPacket.Property v_Prop;

            // Only CLIENT_ID is sent, so the peer finds the transfer through RemoteId and sender,
            // not through its own id.
            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.KeepAlive);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.CLIENT_ID,a_Transfer.MyId);
            v_Packet.Add(v_Prop);
            SendPacket( a_Transfer.Classroom, FileTransfer.GetRemoteEnd(a_Transfer), v_Packet );
        }
        
        //
        // Notify that change folder has been updated
        //
        public virtual void SendFolderUpdated( object a_Classroom, object a_Dest, object a_Receiver, string a_Path )
        {
			RawPacket v_Packet;

            string    v_Share;

			// CheckPath normalizes the path before the share lookup, so a folder given with or
			// without its trailing separator resolves the same way.
			string v_Path = ShareList.CheckPath( a_Path );

			// Is this a share name?
			ShareItem v_WorkShare = m_Shares.GetShareByPath(m_Shares.GetShares( new ShareCompareObject( a_Classroom, a_Dest ) ), v_Path );
			// Set 'update' property
			bool v_Update;
			// Is it a share name?
			if ( v_WorkShare != null )
			{
				// its a share name, set it to return
				v_Share = v_WorkShare.Name;
				// update set true, i.e. send files and folders in root
				v_Update = true;
			}
			else
			{
				// Its not, set v_Path.  Upadte: do nothing i.e. send only subfolders
				v_Share = v_Path;
				v_Update = false;
			}
            v_Packet = new RawPacket();
            RawPacket.Property v_Prop;
                
            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.FolderUpdated);
            v_Packet.Add(v_Prop);
            // The receiver's FolderUpdated branch reads these two properties and raises
            // eventFolderUpdated.
            v_Prop = new RawPacket.Property(PacketProperties.SHARE_PATH, v_Share);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.UPDATE, v_Update);
            v_Packet.Add(v_Prop);
            SendPacket( a_Classroom, a_Receiver, v_Packet );
        }

        //
        // Send request for missing pieces
        //
        public virtual void SendGetMissing( FileTransfer a_Transfer )
        {
        	// Sent with the transfer's own type. Any type other than Receive makes the peer call
        	// CheckMissingPackets.
        	SendCommand(a_Transfer, FileTransfer.GetRemoteEnd(a_Transfer), PacketCommands.Missing);
        }

        //
        // Sends max transfer rate
        //
        public virtual void SendMaxRate( FileTransfer a_Transfer, int a_Rate )
        {
			if (a_Transfer == null)
			{
				throw new ArgumentNullException();
			}
            RawPacket v_Packet;

			v_Packet = new RawPacket();
			RawPacket.Property v_Prop;

            v_Prop = new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.MaxTransferRate);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.CLIENT_ID,a_Transfer.MyId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.SERVER_ID,a_Transfer.RemoteId);
            v_Packet.Add(v_Prop);
            v_Prop = new RawPacket.Property(PacketProperties.TRANSFER_TYPE,a_Transfer.Type);
            v_Packet.Add(v_Prop);
            // The peer applies this value to its transfer's MaxRate when it handles
            // MaxTransferRate.
            v_Prop = new RawPacket.Property(PacketProperties.SPEED,a_Rate);
            v_Packet.Add(v_Prop);
            SendPacket( a_Transfer.Classroom, FileTransfer.GetRemoteEnd(a_Transfer), v_Packet );
        }

        //
        // Get monitoring object
        //
        public virtual object LockObject
        {
            get
            {
                // Returns the per-instance object created in the constructor. It is not the static
                // Misc.MonitorObject that Close locks.
                return m_Monitor;
            }
        }

        //
        // Add transfer to lists
        //
        public void AddTransfer(FileTransfer a_Transfer)
        {
			lock(m_Transfers)
			{
            	// Only the list mutation is under the lock. The listener check that follows takes
            	// the same lock again.
            	m_Transfers.Add(a_Transfer);
	        }
            // A new unicast send without a socket yet makes the listener start.
            CheckListenerThreadNeed();           
        }

        //
        // Removes a transfer
        //
		public virtual void RemoveTransfer( FileTransfer a_Transfer )
		{
			if (a_Transfer == null)
			{
				throw new ArgumentNullException();
			}
			// The transfer is closed even if it is not, or no longer, in the list.
			a_Transfer.Close();
			Logger.LoggerClient.Log.LogInformation( "File", "FILE: " + "Transfer closed" );
			ArrayList v_List = m_Transfers;
			if (v_List != null)
			{
				lock (v_List)
				{
					// The Contains check makes repeat removals and removals after Close harmless.
					if (m_Transfers.Contains(a_Transfer))
					{
						m_Transfers.Remove(a_Transfer);
						Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Transfer removed");
					}
				}
			}
		}

        //
        // Start or stop listener thread
        //
        public void CheckListenerThreadNeed()
        {
            // The listener is needed while any non-multicast Send transfer still lacks a socket.
            // Once every such transfer has one, or none exist, it is stopped.
            lock (m_Transfers)
            {
            	FileTransfer v_Transfer;
            	bool v_Found = false;

                v_Transfer = null;
                for (int i = 0; i < m_Transfers.Count; i++)
                {
                    v_Transfer = m_Transfers[i] as FileTransfer;
                    if ((!v_Transfer.UseMulticast) && (v_Transfer.Type == FileTransferType.Send) && 
                    (v_Transfer.SocketInterface == null))
                    {
                        v_Found = true;
                        break;
                    }
                }

                if (v_Found)
                {
					Int32 v_Port = -1;
                    // A fresh -1 is passed each time. The port StartListen reports is not used
                    // here.
                    StartListen(ref v_Port);
                }
                else
                {
                    StopListen();
                }
            }
        }

        //
        // Returns a transfer with certain id
        //
        private FileTransfer GetTransfer(int a_MyId, int a_RemoteId, object a_Sender)
        {
            // Both ids absent means the packet does not refer to an existing transfer.
            if (a_MyId == -1 && a_RemoteId == -1)
            {
                return null;
            }

            FileTransfer v_Transfer;
            ArrayList v_List = m_Transfers;
            if (v_List != null)
            {
                lock (v_List)
			    {
                    for (int i = 0; i < m_Transfers.Count; i++)
                    {
                        v_Transfer = m_Transfers[i] as FileTransfer;
                        // A known local id wins. The remote id is only compared when no local id
                        // was given, and then the sender must also match, because remote ids from
                        // different peers may coincide.
                        if (a_MyId != -1)
                        {
	                        if (v_Transfer.MyId == a_MyId)
    	                    {
							    return v_Transfer;
        	                }
					    }
                        else if (a_RemoteId != -1)
                        {
	                        if (v_Transfer.RemoteId == a_RemoteId && v_Transfer.Sender.Equals(a_Sender))
    	                    {
							    return v_Transfer;
        	                }
					    }
				    }
			    }
            }
			return null;
        }

        private void SendPacket( object a_Classroom, object a_Dest, RawPacket a_Packet )
        {
        	// Only the serialized packet bytes travel. The owner routes them by classroom and
        	// destination and tags them with Misc.PacketClass.
        	m_Owner.SendData(a_Classroom, a_Dest, a_Packet.Data, Misc.PacketClass);        	
        }

        /*******************************************************/
        /* Thread handling for TCP connections                 */
        /*******************************************************/

        private int NextId()
        {
            // Post-increment returns the value before the step: 0 on the first call, then 1, and
            // so on.
            return m_Id++;
        }

        private int NextPacketId
        {
            get
            {
                // Same post-increment scheme as NextId, with its own counter.
                return m_PacketId++;
            }
        }


        private bool ListenerThread
        {
            get
			{
				return m_ListenerThreadRunning;
			}	
        }

        private void StopListen()
        {
        	// Does nothing when the listener is not running, so repeated calls are harmless.
        	if (m_ListenerThreadRunning)
        	{
	      		// The flag is cleared before Stop. Stopping makes a blocked AcceptSocket throw,
	      		// which ends the loop through its catch, and the cleared flag ends the loop after
	      		// a connection that was already being handled.
	      		m_ListenerThreadRunning = false;

	      		TcpListener v_Listener = m_Listener;
	       		if (v_Listener != null)
	       		{
		 			v_Listener.Stop();
		          	m_Listener = null;
				}
	       		if (m_ListenerThread != null)
                {
                    // The thread is not joined. The reference is dropped, and the thread ends on
                    // its own once the loop exits.
                    m_ListenerThread = null;
                }
            }
        }

        private void ListenerThreadProc()
        {
	       	try
	       	{
				Logger.LoggerClient.Log.LogInformation( "File",  "FILE: " + "Listener thread started" );
				int v_Received;
				FileTransfer v_Transfer = null;
				Socket v_Sock = null;
				IPAddress v_Addr = null;
				Byte[] v_Data = null;
				string v_Str = null;

                int v_i;
                Boolean v_Ready;

                v_Transfer = null;
                v_Sock = null;
                v_Addr = null;
                v_Data = null;
                v_Str = null;
		
                try
                {
                    do
                    {
                        // Blocks until a client connects, or throws once StopListen stops the
                        // listener.
                        v_Sock = m_Listener.AcceptSocket();
                        v_Addr = ((IPEndPoint)v_Sock.RemoteEndPoint).Address;
                        Logger.LoggerClient.Log.LogInformation( "File", "FILE: " + string.Format("Incoming connection from {0}", v_Addr.ToString()) );
                        // One read of at most 128 bytes must hold the whole handshake. A
                        // 32-character hex string fits.
                        v_Data = new Byte[128];
                        Array.Clear(v_Data, 0, 128);
                        // A client that sends nothing holds the listener for the ten tries only
                        v_Sock.ReceiveTimeout = 300;
                        v_Str = null;
                        // Each try waits up to 300 ms in Receive and then sleeps 300 ms, so a
                        // silent client is dropped after about 6 seconds. A client that closes at
                        // once returns 0 without waiting, and the limit is then about 3 seconds.
                        for (v_i = 0; v_i < 10; v_i++)
                        {
                            v_Received = 0;
                            try
                            {
                                v_Received = v_Sock.Receive(v_Data);
                            }
                            catch ( Exception v_Exception )
                            {
                            	Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception);
                            }
                            if (v_Received != 0)
                            {
                                v_Str = Encoding.ASCII.GetString(v_Data, 0, v_Received);
                                break;
                            }
                            Thread.Sleep(300);
                        }
                        if (v_Str == null)
                        {
                            Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "No handshake attempt, discarding connection." );
                            v_Sock.Close();
                            continue;
                        }

                        // Every Send transfer that has no socket yet and whose handshake matches
                        // gets this socket and moves to Sending.
                        v_Ready = false;
                        ArrayList v_List = m_Transfers;
                        if (v_List != null)
                        {
                            lock (v_List)
                            {
                            for (v_i = v_List.Count-1; v_i>=0; v_i--)
                            {
                                v_Transfer = v_List[v_i] as FileTransfer;
                                if ((v_Transfer.Type == FileTransferType.Send) && 
                                (v_Transfer.SocketInterface == null) &&
                                (v_Transfer.HandshakeString != null) &&
                                (v_Transfer.HandshakeString.Equals(v_Str)))
                                {
                                    Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Connection accepted!");
                                    v_Transfer.SocketInterface = v_Sock;
                                    v_Transfer.Status = FileTransferStatus.Sending;
                                    v_Ready = true;
                                }
                            }
                            }
                        }
                        if(!v_Ready)
                        {
                            Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Connection discarded.");
                            v_Sock.Close();
                        }
                        // Re-checked after every connection so the loop ends once no send is
                        // waiting for a socket.
                        CheckListenerThreadNeed();
                    } while (m_ListenerThreadRunning);
                }
                catch ( Exception v_Exception )
                {
                     // Any failure, including the exception from a stopped listener, ends the
                     // thread after logging.
                     Logger.LoggerClient.Log.LogInformation( "File", "FILE: " + string.Format("Listener thread exception: {0}", v_Exception ));
                }
            }
            finally
            {
                Logger.LoggerClient.Log.LogInformation( "File", "FILE: " + "Listener thread closed" );
            }
        }

        #region IDisposable Members

        ///<summary> Dispose resources used by this class. </summary>
        protected virtual void Dispose ( bool a_Disposing )
        {
            //common dispose operation
            if (a_Disposing)
            {
                // Resources are released only on an explicit Dispose. No finalizer is shown, so
                // the false path does nothing.
                ReleaseResources (  );
            }
        }

        ///<summary> Dispose resources used by this class, call Dispose </summary>
        public void Dispose (  )
        {

            //dispose
            Dispose ( true ) ;
            // Do not allow this object to be finalized again.
            GC.SuppressFinalize ( this ) ;
            
        }
        #endregion
    }
}
