using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using IXVIRO.Objects;

namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// One send or receive. A send first collects the receivers that answer its New packet, then
    /// sends by TCP to a single receiver, or by UDP to the group (or to each receiver with UDP
    /// unicast) and repairs what the receivers report missing. Each transfer has one thread that
    /// moves the data, sends keep-alives and watches the timeout; control packets go through the
    /// owner.
    /// </summary>
    internal class FileTransfer : IFileTransfer
    {
        /// <summary>How long a send waits for receivers to answer, in milliseconds.</summary>
        private const int COLLECT_TIME = 1000;

        /// <summary>How long a UDP send waits for every receiver's hello, in milliseconds.</summary>
        private const int HELLO_TIME = 2000;

        private const int KEEPALIVE_INTERVAL = 1000;

        private const int UPDATE_INTERVAL = 200;

        /// <summary>Repair rounds after which a UDP send ends with TooManyLostPackets.</summary>
        private const int MAX_REPAIR_ROUNDS = 10;

        private const int DEFAULT_PACKET_SIZE = 8192;

        private static int s_LastId;

        public event FileTransferUpdated eventTransferUpdated;

        public event FileTransferEnded eventTransferEnded;

        private IFileTransferOwner m_Owner;
        private object m_Classroom;
        private object m_Destination;
        private object m_Sender;
        private FileTransferType m_Type;
        private string m_Filename;
        private int m_Length;
        private int m_MyId;
        private int m_RemoteId;

        private FileTransferStatus m_Status;
        private FileTransferStatus m_StatusBeforePause;
        private FileTransferError m_Error;
        private FileTransferPhase m_Phase;
        private bool m_Ended;
        private bool m_Closed;

        private FileStream m_Stream;
        private FileStream m_SaveTo;
        private Tracker m_Tracker;
        private ArrayList m_Receivers;
        private ArrayList m_Endpoints;
        private Hashtable m_Hellos;
        private Socket m_Socket;
        private Socket m_Udp;
        private Thread m_Thread;
        private byte[] m_HelloBuffer;

        private int m_MaxRate;
        private int m_RateBytes;
        private DateTime m_RateStart;
        private int m_ProcessedBytes;
        private int m_WritePos;
        private DateTime m_DataStart;
        private DateTime m_LastHeard;
        private DateTime m_LastKeepAlive;
        private DateTime m_LastUpdate;
        private int m_LastUpdateBytes;

        private FileTransfer(IFileTransferOwner a_Owner, object a_Classroom, object a_Dest, object a_Sender,
            FileTransferType a_Type, string a_Filename, int a_Length)
        {
            m_Owner = a_Owner;
            m_Classroom = a_Classroom;
            m_Destination = a_Dest;
            m_Sender = a_Sender;
            m_Type = a_Type;
            m_Filename = a_Filename;
            m_Length = a_Length;
            m_MyId = Interlocked.Increment(ref s_LastId);
            m_RemoteId = -1;
            m_Status = FileTransferStatus.Waiting;
            m_Error = FileTransferError.OK;
            m_Phase = FileTransferPhase.None;
            m_Tracker = new Tracker(a_Length);
            m_Receivers = new ArrayList();
            m_Endpoints = new ArrayList();
            m_Hellos = new Hashtable();
            PacketSize = DEFAULT_PACKET_SIZE;
            Timeout = 30000;
            UseTimeout = true;
            m_LastHeard = DateTime.Now;
        }

        public static FileTransfer InitSending(IFileTransferOwner a_Owner, object a_Classroom, object a_Dest,
            string a_Filename, int a_Length, bool a_UseUdpUnicast)
        {
            FileTransfer v_Transfer = new FileTransfer(a_Owner, a_Classroom, a_Dest, null, FileTransferType.Send, a_Filename, a_Length);
            v_Transfer.UseUdpUnicast = a_UseUdpUnicast;
            v_Transfer.m_Phase = FileTransferPhase.CollectClients;
            return v_Transfer;
        }

        public static FileTransfer InitReceiving(IFileTransferOwner a_Owner, object a_Classroom, object a_Dest,
            object a_Sender, string a_Filename, int a_Length, int a_RemoteId)
        {
            FileTransfer v_Transfer = new FileTransfer(a_Owner, a_Classroom, a_Dest, a_Sender, FileTransferType.Receive, a_Filename, a_Length);
            v_Transfer.m_RemoteId = a_RemoteId;
            return v_Transfer;
        }

        /// <summary>
        /// Where control packets for this transfer go: a send's destination, a receive's sender.
        /// </summary>
        public static object GetRemoteEnd(FileTransfer a_Transfer)
        {
            return a_Transfer.Type == FileTransferType.Send ? a_Transfer.Destination : a_Transfer.Sender;
        }

        public object Classroom => m_Classroom;

        public object Destination => m_Destination;

        public object Sender => m_Sender;

        public object Tag { get; set; }

        public FileTransferError Error
        {
            get => m_Error;
            set => m_Error = value;
        }

        public string Filename => Misc.GetFileName(m_Filename);

        public string FullFilename => m_Filename;

        public int Length => m_Length;

        public int PacketSize { get; private set; }

        public FileTransferType Type => m_Type;

        public FileTransferPhase Phase
        {
            get => m_Phase;
            set => m_Phase = value;
        }

        public FileStream SaveTo
        {
            get => m_SaveTo;
            set => m_SaveTo = value;
        }

        /// <summary>
        /// Bytes per second the sender may send, 0 for no limit. A receiver's value is passed on to
        /// the sender.
        /// </summary>
        public int MaxRate
        {
            get => m_MaxRate;
            set
            {
                lock (m_Owner.LockObject)
                {
                    m_MaxRate = value;
                    m_RateBytes = 0;
                    m_RateStart = DateTime.Now;
                }
                if (m_Type == FileTransferType.Receive)
                {
                    m_Owner.SendMaxRate(this, value);
                }
            }
        }

        public double BytesPerSec
        {
            get
            {
                double v_Seconds = (DateTime.Now - m_DataStart).TotalSeconds;
                return (m_DataStart == DateTime.MinValue || v_Seconds <= 0) ? 0 : m_ProcessedBytes / v_Seconds;
            }
        }

        /// <summary>
        /// Milliseconds without hearing from the other side after which the transfer is aborted,
        /// when UseTimeout is set.
        /// </summary>
        public int Timeout { get; set; }

        public bool UseTimeout { get; set; }

        public string IP { get; set; }

        public bool UseMulticast { get; set; }

        public bool UseUdpUnicast { get; set; }

        public int Port { get; set; }

        public int Parity { get; set; }

        public string Hash { get; set; }

        public string HandshakeString { get; set; }

        public int ProcessedBytes => m_ProcessedBytes;

        public ArrayList Receivers => m_Receivers;

        public Tracker Tracker => m_Tracker;

        public int MyId => m_MyId;

        public int RemoteId => m_RemoteId;

        /// <summary>
        /// The TCP connection of a single-receiver send, set when the receiver connects.
        /// </summary>
        public Socket SocketInterface
        {
            get => m_Socket;
            set => m_Socket = value;
        }

        public FileTransferStatus Status
        {
            get => m_Status;
            set
            {
                if (ChangeStatus(value))
                {
                    RaiseStatus();
                }
            }
        }

        /// <summary>
        /// Sets the status; false when the transfer has already ended or already had it. Completed
        /// and Aborted end the transfer.
        /// </summary>
        private bool ChangeStatus(FileTransferStatus a_Status)
        {
            lock (m_Owner.LockObject)
            {
                if (m_Ended || m_Status == a_Status)
                {
                    return false;
                }
                m_Status = a_Status;
                m_Ended = a_Status == FileTransferStatus.Aborted || a_Status == FileTransferStatus.Completed;
                return true;
            }
        }

        private void RaiseStatus()
        {
            if (m_Ended)
            {
                eventTransferEnded?.Invoke(new TransferEndedEventArgs(this));
            }
            else
            {
                eventTransferUpdated?.Invoke(new TransferUpdatedEventArgs(this));
            }
        }

        /// <summary>
        /// Ends the transfer: tells the other side when a_Notify is set (SendStatus also removes
        /// it), else just removes it, then raises eventTransferEnded.
        /// </summary>
        private void End(FileTransferStatus a_Status, bool a_Notify)
        {
            if (!ChangeStatus(a_Status))
            {
                return;
            }
            Logger.LoggerClient.Log.LogInformation("File", "FILE: " + string.Format("Transfer of {0} ended {1}, error {2}", Filename, a_Status, m_Error));
            if (a_Notify)
            {
                m_Owner.SendStatus(this, a_Status);
            }
            else if (a_Status == FileTransferStatus.Completed)
            {
                m_Owner.Completed(this);
            }
            else
            {
                m_Owner.RemoveTransfer(this);
            }
            RaiseStatus();
        }

        /// <summary>
        /// Opens the file to send and takes its length and hash. On failure Error says why.
        /// </summary>
        public bool OpenFile()
        {
            if (!File.Exists(m_Filename))
            {
                m_Error = FileTransferError.FileNotFound;
                return false;
            }
            try
            {
                m_Stream = new FileStream(m_Filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                m_Length = (int)m_Stream.Length;
                m_Tracker = new Tracker(m_Length);
                Hash = ComputeHash(m_Stream);
                return true;
            }
            catch (Exception v_Exception)
            {
                Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception);
                m_Error = FileTransferError.StreamOpenFailed;
                return false;
            }
        }

        private static string ComputeHash(Stream a_Stream)
        {
            a_Stream.Position = 0;
            using (MD5 v_Md5 = MD5.Create())
            {
                return BitConverter.ToString(v_Md5.ComputeHash(a_Stream));
            }
        }

        /// <summary>
        /// Starts the transfer's thread. A receive first makes sure it has somewhere to write: the
        /// SaveTo stream its host set, or the file named by the remote path; then it answers the
        /// sender that it is receiving.
        /// </summary>
        public void Start()
        {
            if (m_Ended)
            {
                return;
            }
            if (m_Type == FileTransferType.Receive)
            {
                if (m_SaveTo == null)
                {
                    if (Filename.Equals(m_Filename))
                    {
                        m_Error = FileTransferError.StreamNotSet;
                        Abort(true);
                        return;
                    }
                    try
                    {
                        m_SaveTo = new FileStream(m_Filename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    }
                    catch (Exception v_Exception)
                    {
                        Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception);
                        m_Error = FileTransferError.StreamOpenFailed;
                        Abort(true);
                        return;
                    }
                }
                Status = FileTransferStatus.Receiving;
                m_Owner.SendStatus(this, FileTransferStatus.Receiving);
            }
            m_LastHeard = DateTime.Now;
            m_Thread = new Thread(m_Type == FileTransferType.Send ? new ThreadStart(SendThread) : new ThreadStart(ReceiveThread));
            m_Thread.IsBackground = true;
            m_Thread.Name = "File transfer " + m_MyId;
            m_Thread.Start();
        }

        /// <summary>
        /// Opens the data connection once the transfer method is known. A receive connects to the
        /// sender by TCP and sends the handshake, or binds a UDP socket (joined to the group for
        /// multicast); a UDP send binds the socket it sends from, and the group port with it.
        /// </summary>
        public void StartNetworking()
        {
            try
            {
                if (m_Type == FileTransferType.Send)
                {
                    if (UseMulticast)
                    {
                        HandshakeString = Guid.NewGuid().ToString("N");
                        m_Udp = CreateUdpSocket(0);
                        Port = ((IPEndPoint)m_Udp.LocalEndPoint).Port;
                    }
                    return;
                }
                m_Phase = FileTransferPhase.Send;
                if (!UseMulticast)
                {
                    Socket v_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    v_Socket.Connect(IPAddress.Parse(IP), Port);
                    v_Socket.Send(Encoding.ASCII.GetBytes(HandshakeString));
                    m_Socket = v_Socket;
                }
                else
                {
                    m_Udp = UseUdpUnicast ? CreateUdpSocket(-1) : CreateUdpSocket(Port);
                }
                m_DataStart = DateTime.Now;
            }
            catch (Exception v_Exception)
            {
                Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception);
                m_Error = FileTransferError.SocketOpenFailed;
                Abort(true);
            }
        }

        /// <summary>
        /// A UDP socket that sends multicast on this machine's own address. A port of -1 binds that
        /// address alone (a unicast receiver); any other port is shared with the group's other
        /// sockets here, and joins the group.
        /// </summary>
        private Socket CreateUdpSocket(int a_Port)
        {
            IPAddress v_Local = Misc.LocalAddress();
            Socket v_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            v_Socket.ReceiveBufferSize = 1 << 20;
            v_Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, v_Local.GetAddressBytes());
            if (a_Port == -1)
            {
                v_Socket.Bind(new IPEndPoint(v_Local, 0));
                return v_Socket;
            }
            v_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            v_Socket.Bind(new IPEndPoint(IPAddress.Any, a_Port));
            v_Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(IP), v_Local));
            return v_Socket;
        }

        /// <summary>
        /// A datagram: the handshake string's length and bytes, so that transfers don't mix, the
        /// position in the file (-1 for a receiver's hello, followed by its id), then the data.
        /// </summary>
        private byte[] MakeDatagram(int a_Pos, byte[] a_Data, int a_Length)
        {
            byte[] v_Token = Encoding.ASCII.GetBytes(HandshakeString);
            byte[] v_Datagram = new byte[1 + v_Token.Length + 4 + a_Length];
            v_Datagram[0] = (byte)v_Token.Length;
            Buffer.BlockCopy(v_Token, 0, v_Datagram, 1, v_Token.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(a_Pos), 0, v_Datagram, 1 + v_Token.Length, 4);
            Buffer.BlockCopy(a_Data, 0, v_Datagram, 5 + v_Token.Length, a_Length);
            return v_Datagram;
        }

        /// <summary>
        /// The position of a datagram of this transfer, or null for another transfer's.
        /// </summary>
        private int? ReadDatagram(byte[] a_Datagram, int a_Length)
        {
            byte[] v_Token = Encoding.ASCII.GetBytes(HandshakeString);
            if (a_Length < 5 + v_Token.Length || a_Datagram[0] != v_Token.Length ||
                Encoding.ASCII.GetString(a_Datagram, 1, v_Token.Length) != HandshakeString)
            {
                return null;
            }
            return BitConverter.ToInt32(a_Datagram, 1 + v_Token.Length);
        }

        /// <summary>
        /// Data that arrived for a receive, at a_Pos in the file, or after the last data for -1.
        /// The receive completes when every byte is there.
        /// </summary>
        public void AddReceivedData(byte[] a_Data, int a_Index, int a_Length, int a_Pos)
        {
            ResetTimeoutTimer();
            lock (m_Owner.LockObject)
            {
                if (m_Ended || m_SaveTo == null)
                {
                    return;
                }
                if (a_Pos == -1)
                {
                    a_Pos = m_WritePos;
                }
                m_SaveTo.Position = a_Pos;
                m_SaveTo.Write(a_Data, a_Index, a_Length);
                m_WritePos = a_Pos + a_Length;
                m_Tracker.Add(a_Pos, a_Length);
                m_ProcessedBytes = m_Tracker.Count;
            }
            if (m_ProcessedBytes >= m_Length)
            {
                FinishReceiving();
            }
        }

        /// <summary>
        /// A receive with every byte checks the file against the sender's hash and ends Completed,
        /// or Aborted with TransferCorrupted; the sender is told either way.
        /// </summary>
        private void FinishReceiving()
        {
            if (!ChangeStatus(FileTransferStatus.Checking_Hash))
            {
                return;
            }
            RaiseStatus();
            string v_Hash;
            lock (m_Owner.LockObject)
            {
                m_SaveTo.Flush();
                if (m_SaveTo.CanRead)
                {
                    v_Hash = ComputeHash(m_SaveTo);
                }
                else
                {
                    using (FileStream v_Stream = new FileStream(m_SaveTo.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        v_Hash = ComputeHash(v_Stream);
                    }
                }
                m_SaveTo.Close();
            }
            if (v_Hash.Equals(Hash))
            {
                End(FileTransferStatus.Completed, true);
            }
            else
            {
                m_Error = FileTransferError.TransferCorrupted;
                Abort(true);
            }
        }

        /// <summary>
        /// The sender asks for missing pieces: a complete receive finishes, another reports its gaps.
        /// </summary>
        public void CheckMissingPackets()
        {
            ResetTimeoutTimer();
            if (m_ProcessedBytes >= m_Length)
            {
                FinishReceiving();
                return;
            }
            Status = FileTransferStatus.Repairing;
            m_Owner.GetMissingPackets(this);
        }

        /// <summary>
        /// The other side's status. A receive follows its sender's abort. A send records its
        /// receiver's status (one that answers after collecting is told to abort), and ends once
        /// every receiver has.
        /// </summary>
        public void SetRemoteStatus(object a_Client, FileTransferStatus a_Status, FileTransferError a_Error)
        {
            ResetTimeoutTimer();
            if (m_Type == FileTransferType.Receive)
            {
                if (a_Status == FileTransferStatus.Aborted)
                {
                    if (a_Error != FileTransferError.OK)
                    {
                        m_Error = a_Error;
                    }
                    Abort(false);
                }
                return;
            }
            int v_Index;
            lock (m_Owner.LockObject)
            {
                v_Index = m_Receivers.IndexOf(new TransferReceiver(a_Client as IUser));
                if (v_Index == -1 && m_Phase != FileTransferPhase.CollectClients)
                {
                    v_Index = -2;
                }
                else if (v_Index == -1)
                {
                    m_Receivers.Add(new TransferReceiver(a_Client as IUser) { Status = a_Status, Error = a_Error });
                }
                else
                {
                    TransferReceiver v_Receiver = m_Receivers[v_Index] as TransferReceiver;
                    v_Receiver.Status = a_Status;
                    v_Receiver.Error = a_Error;
                }
            }
            if (v_Index == -2)
            {
                Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Receiver answered too late, aborting it");
                m_Owner.SendAbort(this, a_Client);
                return;
            }
            RaiseStatus();
            CheckReceiversEnded();
        }

        /// <summary>
        /// Past collecting, a send whose receivers have all ended ends too: Completed if one of them
        /// completed, else Aborted with the error of its only receiver, or AllReceiversAborted.
        /// </summary>
        private void CheckReceiversEnded()
        {
            if (m_Phase == FileTransferPhase.CollectClients)
            {
                return;
            }
            ArrayList v_Completed = TransferReceiver.GetClientsWith(m_Receivers, FileTransferStatus.Completed);
            ArrayList v_Aborted = TransferReceiver.GetClientsWith(m_Receivers, FileTransferStatus.Aborted);
            if (v_Completed.Count + v_Aborted.Count < m_Receivers.Count)
            {
                return;
            }
            if (v_Completed.Count > 0)
            {
                End(FileTransferStatus.Completed, false);
                return;
            }
            if (m_Receivers.Count == 1)
            {
                m_Error = (m_Receivers[0] as TransferReceiver).Error;
            }
            else if (m_Receivers.Count > 1)
            {
                m_Error = FileTransferError.AllReceiversAborted;
            }
            else
            {
                m_Error = FileTransferError.NoReceivers;
            }
            Abort(true);
        }

        public void ResetTimeoutTimer()
        {
            m_LastHeard = DateTime.Now;
        }

        public void Abort()
        {
            Abort(true);
        }

        /// <summary>
        /// Ends the transfer Aborted, telling the other side when a_Notify is set.
        /// </summary>
        public void Abort(bool a_Notify)
        {
            End(FileTransferStatus.Aborted, a_Notify);
        }

        public void Pause()
        {
            Pause(true);
        }

        /// <summary>
        /// Pauses, and tells the other side when a_Send is set.
        /// </summary>
        public void Pause(bool a_Send)
        {
            lock (m_Owner.LockObject)
            {
                if (m_Ended || m_Status == FileTransferStatus.Paused)
                {
                    return;
                }
                m_StatusBeforePause = m_Status;
                m_Status = FileTransferStatus.Paused;
            }
            RaiseStatus();
            if (a_Send)
            {
                m_Owner.SendPause(this);
            }
        }

        public void Continue()
        {
            Continue(null, true);
        }

        /// <summary>
        /// Goes on from a pause, and tells the other side when a_Send is set. a_Client is the peer
        /// that asked, null when asked here.
        /// </summary>
        public void Continue(object a_Client, bool a_Send)
        {
            lock (m_Owner.LockObject)
            {
                if (m_Ended || m_Status != FileTransferStatus.Paused)
                {
                    return;
                }
                m_Status = m_StatusBeforePause;
                m_RateBytes = 0;
                m_RateStart = DateTime.Now;
                m_LastHeard = DateTime.Now;
            }
            RaiseStatus();
            if (a_Send)
            {
                m_Owner.SendContinue(this);
            }
        }

        /// <summary>
        /// Keep-alives, the timeout and progress events, between steps of the thread. False once
        /// the transfer is closed.
        /// </summary>
        private bool Tick()
        {
            if (m_Closed)
            {
                return false;
            }
            DateTime v_Now = DateTime.Now;
            if (m_Type == FileTransferType.Send && (v_Now - m_LastKeepAlive).TotalMilliseconds >= KEEPALIVE_INTERVAL)
            {
                m_LastKeepAlive = v_Now;
                m_Owner.SendKeepAlive(this);
            }
            if (UseTimeout && m_Status != FileTransferStatus.Paused && m_Phase != FileTransferPhase.CollectMissing &&
                (v_Now - m_LastHeard).TotalMilliseconds > Timeout)
            {
                Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Transfer timed out");
                m_Owner.Abort(this);
                return false;
            }
            if ((v_Now - m_LastUpdate).TotalMilliseconds >= UPDATE_INTERVAL && m_LastUpdateBytes != m_ProcessedBytes)
            {
                m_LastUpdate = v_Now;
                m_LastUpdateBytes = m_ProcessedBytes;
                RaiseStatus();
            }
            if (m_Udp != null && m_Type == FileTransferType.Send)
            {
                ReadHellos();
            }
            return !m_Closed;
        }

        /// <summary>
        /// Waits a_Milliseconds, ticking; false once the transfer is closed.
        /// </summary>
        private bool Wait(int a_Milliseconds)
        {
            DateTime v_Until = DateTime.Now.AddMilliseconds(a_Milliseconds);
            do
            {
                if (!Tick())
                {
                    return false;
                }
                Thread.Sleep(10);
            } while (DateTime.Now < v_Until);
            return true;
        }

        /// <summary>
        /// The sender's thread: collect receivers, choose the method (the owner's ClientsCollected),
        /// send, repair for UDP, then wait until every receiver has ended.
        /// </summary>
        private void SendThread()
        {
            try
            {
                if (!Wait(COLLECT_TIME))
                {
                    return;
                }
                lock (m_Owner.LockObject)
                {
                    m_Phase = FileTransferPhase.Send;
                }
                if (TransferReceiver.GetClientsWith(m_Receivers, FileTransferStatus.Receiving).Count == 0)
                {
                    CheckReceiversEnded();
                    return;
                }
                Status = FileTransferStatus.Sending;
                m_Owner.ClientsCollected(this);
                if (m_Closed && !m_Ended)
                {
                    // ClientsCollected could not open the listener and removed the transfer.
                    m_Error = FileTransferError.SocketOpenFailed;
                    Status = FileTransferStatus.Aborted;
                    return;
                }
                if (!UseMulticast)
                {
                    while (m_Socket == null)
                    {
                        if (!Wait(10))
                        {
                            return;
                        }
                    }
                    m_DataStart = DateTime.Now;
                    SendPieces(new ArrayList { new Missing(0, m_Length) });
                    Status = FileTransferStatus.Waiting_Complete;
                }
                else if (!SendUdp())
                {
                    return;
                }
                while (Tick())
                {
                    Thread.Sleep(10);
                }
            }
            catch (Exception v_Exception)
            {
                if (!m_Closed)
                {
                    Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception);
                    Abort(true);
                }
            }
        }

        /// <summary>
        /// UDP rounds: wait for the receivers' hellos, send everything, then until all receivers
        /// have completed or ended ask for missing pieces and resend them. Receivers that stay
        /// silent for Timeout are aborted; too many rounds end the send with TooManyLostPackets.
        /// </summary>
        private bool SendUdp()
        {
            int v_Receiving = TransferReceiver.GetClientsWith(m_Receivers, FileTransferStatus.Receiving).Count;
            DateTime v_Until = DateTime.Now.AddMilliseconds(HELLO_TIME);
            while (m_Hellos.Count < v_Receiving && DateTime.Now < v_Until)
            {
                if (!Wait(10))
                {
                    return false;
                }
            }
            m_DataStart = DateTime.Now;
            ArrayList v_Pieces = new ArrayList { new Missing(0, m_Length) };
            for (int v_Round = 0; v_Round <= MAX_REPAIR_ROUNDS; v_Round++)
            {
                if (!SendPieces(v_Pieces))
                {
                    return false;
                }
                ArrayList v_Active;
                lock (m_Owner.LockObject)
                {
                    TransferReceiver.SetMissingReceived(m_Receivers, false);
                    m_Phase = FileTransferPhase.CollectMissing;
                }
                Status = FileTransferStatus.Waiting_Complete;
                DateTime v_RoundStart = DateTime.Now;
                while (TransferReceiver.GetClientsWithMissingValue(v_Active = ActiveReceivers(), false).Count > 0)
                {
                    if (UseTimeout && (DateTime.Now - v_RoundStart).TotalMilliseconds > Timeout)
                    {
                        foreach (TransferReceiver v_Silent in TransferReceiver.GetClientsWithMissingValue(v_Active, false))
                        {
                            Logger.LoggerClient.Log.LogInformation("File", "FILE: " + "Receiver fell silent, aborting it");
                            m_Owner.SendAbort(this, v_Silent.Client);
                            SetRemoteStatus(v_Silent.Client, FileTransferStatus.Aborted, FileTransferError.OK);
                        }
                        break;
                    }
                    m_Owner.SendGetMissing(this);
                    if (!Wait(500))
                    {
                        return false;
                    }
                }
                lock (m_Owner.LockObject)
                {
                    m_Phase = FileTransferPhase.Send;
                    v_Pieces = m_Tracker.TakeAdded();
                }
                CheckReceiversEnded();
                if (m_Ended || v_Pieces.Count == 0)
                {
                    return !m_Ended;
                }
                Status = FileTransferStatus.Repairing;
            }
            m_Error = FileTransferError.TooManyLostPackets;
            Abort(true);
            return false;
        }

        /// <summary>
        /// Receivers that have neither completed nor ended.
        /// </summary>
        private ArrayList ActiveReceivers()
        {
            lock (m_Owner.LockObject)
            {
                ArrayList v_Active = TransferReceiver.GetClientsWithout(m_Receivers, FileTransferStatus.Completed);
                return TransferReceiver.GetClientsWithout(v_Active, FileTransferStatus.Aborted);
            }
        }

        /// <summary>
        /// Sends the given ranges of the file in packets, by TCP or UDP, keeping to MaxRate and
        /// waiting while paused. False once the transfer is closed.
        /// </summary>
        private bool SendPieces(ArrayList a_Pieces)
        {
            byte[] v_Buffer = new byte[PacketSize];
            int v_Packets = 0;
            m_RateBytes = 0;
            m_RateStart = DateTime.Now;
            foreach (Missing v_Piece in a_Pieces)
            {
                int v_Pos = v_Piece.Pos;
                while (v_Pos < v_Piece.Pos + v_Piece.Len)
                {
                    if (!Tick())
                    {
                        return false;
                    }
                    if (m_Status == FileTransferStatus.Paused ||
                        (m_MaxRate > 0 && m_RateBytes > m_MaxRate * (DateTime.Now - m_RateStart).TotalSeconds))
                    {
                        Thread.Sleep(5);
                        continue;
                    }
                    int v_Read;
                    lock (m_Owner.LockObject)
                    {
                        m_Stream.Position = v_Pos;
                        v_Read = m_Stream.Read(v_Buffer, 0, Math.Min(PacketSize, v_Piece.Pos + v_Piece.Len - v_Pos));
                    }
                    if (m_Udp == null)
                    {
                        m_Socket.Send(v_Buffer, 0, v_Read, SocketFlags.None);
                    }
                    else
                    {
                        SendDatagram(MakeDatagram(v_Pos, v_Buffer, v_Read));
                        // Paces a burst so that the receivers' socket buffers keep up.
                        if (++v_Packets % 4 == 0)
                        {
                            Thread.Sleep(1);
                        }
                    }
                    v_Pos += v_Read;
                    m_RateBytes += v_Read;
                    m_ProcessedBytes = Math.Max(m_ProcessedBytes, v_Pos);
                    ResetTimeoutTimer();
                }
            }
            return true;
        }

        /// <summary>
        /// To the group, or with UDP unicast to each receiver whose hello came.
        /// </summary>
        private void SendDatagram(byte[] a_Datagram)
        {
            if (!UseUdpUnicast)
            {
                m_Udp.SendTo(a_Datagram, new IPEndPoint(IPAddress.Parse(IP), Port));
                return;
            }
            foreach (EndPoint v_EndPoint in m_Endpoints.ToArray())
            {
                m_Udp.SendTo(a_Datagram, v_EndPoint);
            }
        }

        /// <summary>
        /// A UDP send learns from its receivers' hellos that they listen, and where (for unicast).
        /// </summary>
        private void ReadHellos()
        {
            if (m_Udp.Available == 0)
            {
                return;
            }
            // Kept between calls: a multicast sender reads its own looped-back data here too.
            byte[] v_Buffer = m_HelloBuffer ?? (m_HelloBuffer = new byte[PacketSize + 64]);
            while (m_Udp.Available > 0)
            {
                EndPoint v_From = new IPEndPoint(IPAddress.Any, 0);
                int v_Length = m_Udp.ReceiveFrom(v_Buffer, ref v_From);
                int? v_Pos = ReadDatagram(v_Buffer, v_Length);
                if (v_Pos == -1 && v_Length >= 9 + HandshakeString.Length)
                {
                    ResetTimeoutTimer();
                    int v_Id = BitConverter.ToInt32(v_Buffer, 5 + HandshakeString.Length);
                    if (!m_Hellos.ContainsKey(v_Id))
                    {
                        m_Hellos[v_Id] = v_From;
                        m_Endpoints.Add(v_From);
                    }
                }
            }
        }

        /// <summary>
        /// The receiver's thread: reads the TCP connection or the UDP socket into the file, says
        /// hello to a UDP sender until data comes, and watches the timeout.
        /// </summary>
        private void ReceiveThread()
        {
            byte[] v_Buffer = new byte[DEFAULT_PACKET_SIZE * 8];
            DateTime v_LastHello = DateTime.MinValue;
            try
            {
                while (Tick())
                {
                    if (m_Socket != null)
                    {
                        if (m_ProcessedBytes >= m_Length)
                        {
                            FinishReceiving();
                        }
                        else if (m_Socket.Poll(10000, SelectMode.SelectRead))
                        {
                            int v_Received = m_Socket.Receive(v_Buffer);
                            if (v_Received == 0)
                            {
                                m_Error = FileTransferError.SocketReadFailed;
                                Abort(true);
                                return;
                            }
                            AddReceivedData(v_Buffer, 0, v_Received, -1);
                        }
                    }
                    else if (m_Udp != null)
                    {
                        if (m_ProcessedBytes == 0 && (DateTime.Now - v_LastHello).TotalMilliseconds >= 200)
                        {
                            v_LastHello = DateTime.Now;
                            byte[] v_Hello = MakeDatagram(-1, BitConverter.GetBytes(m_MyId), 4);
                            m_Udp.SendTo(v_Hello, new IPEndPoint(IPAddress.Parse(IP), Port));
                        }
                        while (m_Udp.Poll(10000, SelectMode.SelectRead))
                        {
                            int v_Received = m_Udp.Receive(v_Buffer);
                            int? v_Pos = ReadDatagram(v_Buffer, v_Received);
                            if (v_Pos >= 0)
                            {
                                int v_Header = 5 + HandshakeString.Length;
                                AddReceivedData(v_Buffer, v_Header, v_Received - v_Header, v_Pos.Value);
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception v_Exception)
            {
                if (!m_Closed)
                {
                    Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception);
                    m_Error = FileTransferError.SocketReadFailed;
                    Abort(true);
                }
            }
        }

        /// <summary>
        /// Releases the sockets and streams; the thread ends at its next step.
        /// </summary>
        public void Close()
        {
            lock (m_Owner.LockObject)
            {
                if (m_Closed)
                {
                    return;
                }
                m_Closed = true;
                m_Socket?.Close();
                m_Udp?.Close();
                m_Stream?.Close();
                m_SaveTo?.Close();
            }
        }

        /// <summary>
        /// Aborts a transfer that is still running.
        /// </summary>
        public void Dispose()
        {
            Abort();
        }
    }
}
