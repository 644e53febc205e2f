/*
 * Runs the TCP side of the display link on managed sockets. A worker either listens for up to a
 * set number of peers or connects to one endpoint, and serves each connection on its own
 * background thread. A sender worker reads ASCII command lines and hands each GET to its listener
 * with a way to reply on that stream. A receiver worker reads binary answer headers and image data
 * and hands each image answer on. Workers are reached through unmanaged blocks holding a GCHandle:
 * Create makes one, Start must follow, and Destroy closes the worker before freeing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Quasalia.Komado.KomadoCore;
using Quasalia.Komado.KomadoEngine;

namespace komado
{
    /// <summary>The layer's events, as a Wrap…Listener struct hands them on.</summary>
    internal unsafe interface IKmdListener
    {
        /// <summary>
        /// Gets ISenderArguments from a sender worker or IReceiverArguments from a receiver worker;
        /// the pointer is valid only during the call, and the worker ignores the result.
        /// </summary>
        bool OnPacket(void* pArguments);
        /// <summary>
        /// Raised once per connection: with the peer's address and true on accept or connect, or
        /// with null, false and the socket error code when a client connect fails.
        /// </summary>
        void OnOpen(sockaddr_in* addr, bool bSuccess, uint dwErrorCode);
        /// <summary>
        /// Raised when a served connection ends while the worker is not closed; a failed connect
        /// raises none.
        /// </summary>
        void OnClose();
    }

    /// <summary>A struct of the layer that starts with a GCHandle to a managed object.</summary>
    internal static class KmdHandle
    {
        public static IntPtr Alloc(object target)
        {
            // The block is pointer-sized and holds only the handle, so a struct pointer to it
            // reads the handle as its first field. The normal handle keeps the target alive until
            // Free.
            IntPtr p = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(p, GCHandle.ToIntPtr(GCHandle.Alloc(target)));
            return p;
        }

        /// <summary>
        /// Takes the handle value itself, as read from such a block, not the block's address.
        /// </summary>
        public static object Target(IntPtr handle)
        {
            return GCHandle.FromIntPtr(handle).Target;
        }

        /// <summary>
        /// Takes the block's address: frees the handle stored in it, then the block itself.
        /// </summary>
        public static void Free(IntPtr p)
        {
            GCHandle.FromIntPtr(Marshal.ReadIntPtr(p)).Free();
            Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>The managed socket worker behind KmdSender…/KmdReceiver…: listens or connects, and reads each connection on its own thread.</summary>
    internal unsafe class KmdTcpWorker
    {
        private readonly IKmdListener m_listener;
        private readonly IPEndPoint m_ep;
        private readonly int m_nMaxClients; // 0: connects to m_ep as a client
        /// <summary>
        /// True reads commands with ServeCommands; false reads answers with ServeAnswers.
        /// </summary>
        private readonly bool m_bSender;
        /// <summary>
        /// Guarded by locking the list itself, because Accept, Serve, Send and Close run on
        /// different threads.
        /// </summary>
        private readonly List<TcpClient> m_connections = new List<TcpClient>();
        private TcpListener m_tcpListener;
        /// <summary>
        /// Set once by Close and read by every serving thread; volatile lets them see it without a
        /// lock.
        /// </summary>
        private volatile bool m_bClosed;

        public KmdTcpWorker(IKmdListener listener, IPEndPoint ep, int nMaxClients, bool bSender)
        {
            m_listener = listener;
            m_ep = ep;
            m_nMaxClients = nMaxClients;
            m_bSender = bSender;
        }

        public static IntPtr Create(IKmdListener listener, IPEndPoint ep, int nMaxClients, bool bSender)
        {
            return KmdHandle.Alloc(new KmdTcpWorker(listener, ep, nMaxClients, bSender));
        }

        public static void Destroy(IntPtr p)
        {
            ((KmdTcpWorker)KmdHandle.Target(Marshal.ReadIntPtr(p))).Close();
            // The handle is read out of the block for Close before Free releases both.
            KmdHandle.Free(p);
        }

        public void Start()
        {
            if (m_nMaxClients > 0)
            {
                m_tcpListener = new TcpListener(m_ep);
                // The bind happens on the caller's thread, so a bind failure throws to the caller;
                // only the accepting runs in the background.
                m_tcpListener.Start();
                StartThread(Accept);
            }
            else
            {
                StartThread(Connect);
            }
        }

        /// <summary>Sends a command on every connection.</summary>
        public void Send(byte[] bytes)
        {
            lock (m_connections)
            {
                // Holding the lock keeps Accept and Serve from changing the list during the loop.
                // A write that throws ends the loop and reaches the caller.
                foreach (TcpClient client in m_connections)
                {
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
        }

        private void Close()
        {
            // The flag is set before the sockets are torn down, so the exceptions this causes in
            // serving threads are neither reported nor followed by OnClose.
            m_bClosed = true;
            if (m_tcpListener != null)
            {
                // Stopping the listener makes a blocked AcceptTcpClient throw, which ends the
                // Accept thread.
                m_tcpListener.Stop();
            }
            lock (m_connections)
            {
                // Shutdown ends blocked reads. The connections stay in the list, and each Serve's
                // finally removes and closes its own.
                foreach (TcpClient client in m_connections)
                {
                    try
                    {
                        client.Client.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }

        private void StartThread(ThreadStart work)
        {
            // A failure after Close is expected from torn-down sockets and is dropped; any other
            // is passed as text to Manager.FireThreadException.
            Thread thread = new Thread(() =>
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    if (!m_bClosed)
                    {
                        Manager.FireThreadException(e.ToString());
                    }
                }
            });
            // Background threads do not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        private void Accept()
        {
            // The loop ends only through the exception AcceptTcpClient throws after the listener
            // is stopped.
            while (true)
            {
                TcpClient client = m_tcpListener.AcceptTcpClient();
                lock (m_connections)
                {
                    // Extra peers are closed at once. For example, a receiver server made with a
                    // limit of 1 turns away a second sender until Serve removes the first; sharing
                    // the lock with that removal keeps the count exact.
                    if (m_bClosed || m_connections.Count >= m_nMaxClients)
                    {
                        client.Close();
                        continue;
                    }
                    m_connections.Add(client);
                }
                // client is declared inside the loop, so each lambda captures its own connection.
                StartThread(() => Serve(client));
            }
        }

        private void Connect()
        {
            // Manager hands the antenna to its caller only after this thread has started: give the caller
            // the time to subscribe to CallbackEvent before CONNECT or ACTIVE_ERROR is raised.
            Thread.Sleep(200);
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(m_ep);
            }
            catch (SocketException e)
            {
                // On failure the listener hears OnOpen with false and the error code, and no
                // OnClose follows.
                client.Close();
                m_listener.OnOpen(null, false, (uint)e.ErrorCode);
                return;
            }
            lock (m_connections)
            {
                if (m_bClosed)
                {
                    client.Close(); // destroyed while this thread slept or connected
                    return;
                }
                m_connections.Add(client);
            }
            Serve(client);
        }

        private void Serve(TcpClient client)
        {
            try
            {
                // The peer is reported before any read, so OnOpen always comes before that
                // connection's packets.
                IPEndPoint peer = (IPEndPoint)client.Client.RemoteEndPoint;
                sockaddr_in addr = new sockaddr_in();
                addr.sin_family = (short)peer.AddressFamily;
                // The port goes in network byte order; for example, port 5900 (0x170C) is stored
                // as 0x0C17.
                addr.sin_port = (ushort)IPAddress.HostToNetworkOrder((short)peer.Port);
                // The four address bytes keep the order they have on the wire.
                addr.sin_addr = BitConverter.ToUInt32(peer.Address.GetAddressBytes(), 0);
                m_listener.OnOpen(&addr, true, 0);

                if (m_bSender)
                {
                    ServeCommands(client.GetStream());
                }
                else
                {
                    ServeAnswers(client.GetStream());
                }
            }
            catch (IOException)
            {
                // the peer or this side closed the connection
            }
            finally
            {
                // Runs however serving ends: removal under the lock, close, then OnClose only when
                // Close did not cause the end.
                lock (m_connections)
                {
                    m_connections.Remove(client);
                }
                client.Close();
                if (!m_bClosed)
                {
                    m_listener.OnClose();
                }
            }
        }

        private void ServeCommands(NetworkStream stream)
        {
            // Each line is one command; ASCII gives one byte per character, so line.Length is also
            // the byte count.
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string line;
            while (null != (line = reader.ReadLine()))
            {
                GetCommand command = CommandMaker.FromBytes(Encoding.ASCII.GetBytes(line), 0, line.Length) as GetCommand;
                // Lines that are not GET commands, and lines read after Close, are skipped.
                if (null == command || m_bClosed)
                {
                    continue;
                }
                // The stream's handle lives only for the OnPacket call, so any Reply must happen
                // inside the handler.
                GCHandle connection = GCHandle.Alloc(stream);
                try
                {
                    ISenderArguments arguments = new ISenderArguments(command.Rect, (CodecType)command.Codec, GCHandle.ToIntPtr(connection));
                    m_listener.OnPacket(&arguments);
                }
                finally
                {
                    connection.Free();
                }
            }
        }

        private void ServeAnswers(NetworkStream stream)
        {
            while (true)
            {
                // The 32-byte common part is read first because its HeaderSize gives the full
                // header length. For example, a 72-byte image header needs 40 more bytes and a
                // 40-byte error header needs 8; the bytes already read are kept.
                byte[] header = ReadFully(stream, new byte[0], 32);
                header = ReadFully(stream, header, (int)KmdBase.FromStream(new MemoryStream(header)).HeaderSize);
                IKmdTcpImagePacket packet = KmdTcpPacketMaker.FromStream(new MemoryStream(header)) as IKmdTcpImagePacket;
                if (null == packet || m_bClosed)
                {
                    continue; // an error answer is read and dropped
                }
                // An image header is followed by ImageSize bytes of data.
                byte[] data = ReadFully(stream, new byte[0], (int)packet.ImageSize);
                GCHandle handle = GCHandle.Alloc(packet);
                try
                {
                    // The data is pinned only for the call, so the handler must not keep the
                    // pointer.
                    fixed (byte* pData = data)
                    {
                        IReceiverArguments arguments = new IReceiverArguments(GCHandle.ToIntPtr(handle), pData);
                        m_listener.OnPacket(&arguments);
                    }
                }
                finally
                {
                    handle.Free();
                }
            }
        }

        /// <summary>size bytes: those of start, then the rest read from the stream.</summary>
        private static byte[] ReadFully(Stream stream, byte[] start, int size)
        {
            // For example, 32 bytes of start and a size of 72 copy the 32 and then read from
            // offset 32 until 72 bytes are filled. A size below start.Length truncates start and
            // reads nothing.
            byte[] buffer = new byte[size];
            Array.Copy(start, buffer, Math.Min(start.Length, size));
            for (int pos = start.Length; pos < size; )
            {
                int n = stream.Read(buffer, pos, size - pos);
                // A read of zero means the peer closed. EndOfStreamException is an IOException, so
                // Serve treats it as the end of the connection.
                if (0 == n)
                {
                    throw new EndOfStreamException();
                }
                pos += n;
            }
            return buffer;
        }
    }
}
