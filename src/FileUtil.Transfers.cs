/*
 * Builds and sends the control packets for file transfers and share listings, and starts a TCP
 * listener thread. Each sending method fills a RawPacket with a PRODUCT command and its
 * properties, appends any tag through AddTag, and hands the packet to SendPacket. Send also
 * creates a FileTransfer, registers it and raises the start event before its announcement goes
 * out. Get and SendError create no local transfer, and ListShareFiles answers with the file list
 * of a share. StartListen, guarded by m_Monitor, starts the listener once and reports the port it
 * listens on.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using STM;

namespace SYNEVEL.FileUtility
{
    internal partial class FileUtil
    {
        //
        // Sends a file: announces it with a New packet and starts collecting the receivers that
        // answer. Nothing here waits for an answer, as PassData calls this on the host's thread.
        //
        public void Send(object a_Classroom, object a_Dest, string a_RemotePath, string a_File, string a_IP, object a_Tag, bool a_UseUDPUnicast)
        {
            FileTransfer v_Transfer = FileTransfer.InitSending(this, a_Classroom, a_Dest, a_File, 0, a_UseUDPUnicast);
            v_Transfer.Tag = a_Tag;
            v_Transfer.IP = a_IP;
            // If the file cannot be opened, the start event still fires so the owner sees the
            // transfer. It is marked Aborted only after that event, and it is neither added nor
            // announced.
            if (!v_Transfer.OpenFile())
            {
                raise_eventStartTransfer(new StartTransferEventArgs(v_Transfer));
                v_Transfer.Status = FileTransferStatus.Aborted;
                return;
            }
            // The transfer is registered, and its event raised, before the New packet is sent, so
            // it is known here before any peer is told of it.
            AddTransfer(v_Transfer);
            raise_eventStartTransfer(new StartTransferEventArgs(v_Transfer));

            RawPacket v_Packet = new RawPacket();
            v_Packet.Add(new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.New));
            v_Packet.Add(new RawPacket.Property(PacketProperties.CLIENT_ID, v_Transfer.MyId));
            v_Packet.Add(new RawPacket.Property(PacketProperties.TRANSFER_TYPE, FileTransferType.Send));
            v_Packet.Add(new RawPacket.Property(PacketProperties.FILE_NAME, v_Transfer.Filename));
            v_Packet.Add(new RawPacket.Property(PacketProperties.TRANSFER_SIZE, v_Transfer.Length));
            v_Packet.Add(new RawPacket.Property(PacketProperties.HASH, v_Transfer.Hash));
            // A null remote path goes out as an empty string.
            v_Packet.Add(new RawPacket.Property(PacketProperties.SHARE_PATH, a_RemotePath ?? ""));
            v_Packet.Add(new RawPacket.Property(PacketProperties.ADDRESS, a_IP));
            AddTag(v_Packet, a_Tag);
            v_Transfer.Start();
            SendPacket(a_Classroom, a_Dest, v_Packet);
        }

        //
        // Asks a peer to send a file of its share back to this machine
        //
        public void Get(object a_Classroom, object a_Dest, string a_RemotePath, string a_File, string a_IP, object a_Tag)
        {
            // Unlike Send, this carries no CLIENT_ID, size or hash, and TRANSFER_TYPE is Receive,
            // since the peer is the one asked to send.
            RawPacket v_Packet = new RawPacket();
            v_Packet.Add(new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.New));
            v_Packet.Add(new RawPacket.Property(PacketProperties.TRANSFER_TYPE, FileTransferType.Receive));
            v_Packet.Add(new RawPacket.Property(PacketProperties.FILE_NAME, a_File));
            v_Packet.Add(new RawPacket.Property(PacketProperties.SHARE_PATH, a_RemotePath ?? ""));
            v_Packet.Add(new RawPacket.Property(PacketProperties.ADDRESS, a_IP));
            AddTag(v_Packet, a_Tag);
            SendPacket(a_Classroom, a_Dest, v_Packet);
        }

        //
        // Tells a peer that its transfer request failed
        //
        public void SendError(object a_Classroom, object a_Dest, string a_Filename, FileTransferType a_Type, object a_Tag, FileTransferError a_Error)
        {
            RawPacket v_Packet = new RawPacket();
            v_Packet.Add(new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.Error));
            v_Packet.Add(new RawPacket.Property(PacketProperties.TRANSFER_TYPE, a_Type));
            v_Packet.Add(new RawPacket.Property(PacketProperties.FILE_NAME, a_Filename));
            v_Packet.Add(new RawPacket.Property(PacketProperties.ERROR_TYPE, a_Error));
            AddTag(v_Packet, a_Tag);
            SendPacket(a_Classroom, a_Dest, v_Packet);
        }

        //
        // A tag that could not be read here goes back as the bytes it came in
        //
        private static void AddTag(RawPacket a_Packet, object a_Tag)
        {
            // A null tag adds no TAG property at all.
            if (a_Tag != null)
            {
                // A tag that is already a RawPacket.Property is passed on as its Data bytes. Any
                // other tag goes through Misc.Serialize, a BinaryFormatter, so it must be
                // serializable or the send throws.
                RawPacket.Property v_Prop = a_Tag as RawPacket.Property;
                a_Packet.Add(new RawPacket.Property(PacketProperties.TAG, v_Prop != null ? v_Prop.Data : Misc.Serialize(a_Tag)));
            }
        }

        //
        // Sends the entries of a share to the peer that asked for them; no entries if the path is
        // not a share name
        //
        public void ListShareFiles(object a_Classroom, object a_Dest, string a_Path, object a_SendTo)
        {
            FileInfo[] v_Files = null;
            // Only shares visible to this classroom and destination pair are searched, matched
            // through ShareCompareObject equality, and a_Path is looked up among them.
            ShareItem v_Share = m_Shares.GetShare(m_Shares.GetShares(new ShareCompareObject(a_Classroom, a_Dest)), a_Path);
            if (v_Share != null)
            {
                // A missing folder is logged and leaves v_Files null, so the reply has no
                // SHARE_FILES property. Other exceptions are not caught here.
                try
                {
                    v_Files = FileList.Get(v_Share.Path);
                }
                catch (DirectoryNotFoundException v_Exception)
                {
                    Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception);
                }
            }

            RawPacket v_Packet = new RawPacket();
            v_Packet.Add(new RawPacket.Property(PacketProperties.PRODUCT, (int)PacketCommands.ShareFileList));
            v_Packet.Add(new RawPacket.Property(PacketProperties.TRANSFER_TYPE, FileTransferType.Send));
            v_Packet.Add(new RawPacket.Property(PacketProperties.SHARE_PATH, a_Path));
            // UPDATE tells the peer whether the path named a share, even when its folder could not
            // be listed.
            v_Packet.Add(new RawPacket.Property(PacketProperties.UPDATE, v_Share != null));
            if (v_Files != null)
            {
                v_Packet.Add(new RawPacket.Property(PacketProperties.SHARE_FILES, Misc.Serialize(v_Files)));
            }
            // The reply goes to a_SendTo, which need not be the a_Dest used to pick the visible
            // shares.
            SendPacket(a_Classroom, a_SendTo, v_Packet);
        }

        //
        // Starts the TCP listener on this machine's own address if it is not running, and gives
        // its port; the port stays -1 if it cannot be opened
        //
        private void StartListen(ref int a_Port)
        {
            // The lock makes the running check, the listener start and the port read one step, so
            // racing callers start only one listener.
            lock (m_Monitor)
            {
                if (!m_ListenerThreadRunning)
                {
                    try
                    {
                        // Port 0 lets the system choose a free port, which is then read back from
                        // LocalEndpoint. A null address from LocalAddress makes this constructor
                        // throw, which lands in the catch below.
                        m_Listener = new TcpListener(Misc.LocalAddress(), 0);
                        m_Listener.Start();
                        m_ListenPort = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
                    }
                    catch (Exception v_Exception)
                    {
                        // On failure the method returns without assigning a_Port, so the caller
                        // keeps its value, such as -1. The running flag stays false, so a later
                        // call tries again.
                        Logger.LoggerClient.Log.LogInformation("File", "FILE: " + v_Exception);
                        m_Listener = null;
                        return;
                    }
                    m_ListenerThreadRunning = true;
                    m_ListenerThread = new Thread(new ThreadStart(ListenerThreadProc));
                    // As a background thread it does not keep the process alive on exit.
                    m_ListenerThread.IsBackground = true;
                    m_ListenerThread.Name = "File listener";
                    m_ListenerThread.Start();
                }
                // When the listener is already running, the port from the first successful start
                // is returned.
                a_Port = m_ListenPort;
            }
        }
    }
}
