/*
 * Accepts TCP peers on a reflection port and relays their text commands, one at a time, to a
 * single upstream connection made by ActualConnectorClient, then sends each upstream response back
 * to the peer that asked. A worker thread first waits for the upstream connection and only then
 * listens. It waits on stop, accept and each peer's receive signal, with a one-second timeout so
 * idle peers can be expired. Peers double as the queued commands: OnReceiveSignal enqueues a peer
 * when it completes a line, Pop hands it to the upstream client, and client_Received writes the
 * reply to it. lock(this) guards peers, the queue and the accept state.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;
using Quasalia.Komado.ReflectorCore;
using Quasalia.Komado.KomadoReflector.Properties;
using Quasalia.Komado.KomadoCore;

using System.Threading;
using System.IO;
using System.Collections.Generic;

namespace Quasalia.Komado.KomadoReflector
{
    class ReflectorTcpServer : IReflector, ICommandFeeder
    {
        ManualResetEvent stopSignal = new ManualResetEvent(false);
        AutoResetEvent connectedSignal = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset so it stays signalled while commandQueue holds entries; Pop resets it when
        /// the last entry leaves.
        /// </summary>
        ManualResetEvent feedSignal = new ManualResetEvent(false);
        List<PeerConnection> peers = new List<PeerConnection>();

        /// <summary>
        /// Holds peers, not commands. A peer appears at most once, and its latest parsed command is
        /// read only when the upstream client pops it, so a newer line from the same peer before
        /// that replaces the older one.
        /// </summary>
        Queue<PeerConnection> commandQueue = new Queue<PeerConnection>();

        IPEndPoint actualEP;
        ActualConnectorClient client;

        int reflectionPort;
        Thread thread;

        int limit;
        int clientExpireSecond;

        public ReflectorTcpServer()
        {
            clientExpireSecond = int.Parse(Resources.CLIENT_EXPIRE_SECOND);
        }

        public void Start(IPEndPoint actualEP, int reflectionPort, int limit)
        {
            // Any previous worker is stopped before reconfiguring; Stop leaves stopSignal set,
            // hence the Reset.
            Stop();
            stopSignal.Reset();

            int allowedLimit = int.Parse(Resources.CONNECTION_LIMIT);
            // Clamps to the configured maximum: if CONNECTION_LIMIT parsed to 10, a requested 5
            // stays 5, while 0, -1 or 20 become 10.
            this.limit = limit > allowedLimit || limit <= 0 ? allowedLimit : limit;
            
            this.actualEP = actualEP;
            this.reflectionPort = reflectionPort;

            thread = new Thread(DoThreadWork);
            thread.Start();
        }

        public void Stop()
        {
            lock (this)
            {
                if (thread == null || thread.IsAlive == false) return;
                stopSignal.Set();
            }

            // Join is outside the lock because the worker takes lock(this) in ExpirePeers,
            // OnReceiveSignal and OnAcceptSignal; waiting while holding the lock could deadlock.
            thread.Join();
        }

        /// <summary>
        /// No-op initial handlers let the worker raise events without null checks. The Synchronized
        /// accessors lock this, the same monitor the worker locks.
        /// </summary>
        private ActualEventHandler actualConnectedHandler = (IReflector sender, bool success) => {; };
        public event ActualEventHandler ActualConnected 
        { 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]add { actualConnectedHandler += value; } 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]remove { actualConnectedHandler -= value; } 
        }

        private ActualEventHandler actualDisconnectedHandler = (IReflector sender, bool success) => {; };
        public event ActualEventHandler ActualDisconnected
        { 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]add { actualDisconnectedHandler += value; } 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]remove { actualDisconnectedHandler -= value; } 
        }

        private ReflectorHandler connectedHandler = (IReflector sender, IPeer peer, bool success) => {; };
        public event ReflectorHandler Connected
        { 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]add { connectedHandler += value; } 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]remove { connectedHandler -= value; } 
        }

        private ReflectorHandler disconnectedHandler = (IReflector sender, IPeer peer, bool success) => {; };
        public event ReflectorHandler Disconnected
        { 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]add { disconnectedHandler += value; } 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]remove { disconnectedHandler -= value; } 
        }

        public IList<IPeer> Peers
        {
            get 
            {
                var list = new List<IPeer>();

                lock (this)
                    peers.ForEach(p => list.Add(p));

                return list;
            }
        }

        private void DoThreadWork()
        {
            // The server passes itself as the command feeder, so the upstream client waits on
            // feedSignal and calls Pop.
            client = new ActualConnectorClient(actualEP, this);
            client.Connected += client_Connected;
            client.Disconnected += client_Disconnected;
            client.Received += client_Received;
            client.Start();

            // client_Connected sets connectedSignal on success and stopSignal on failure, so index
            // 0 covers both a failed upstream connect and an external Stop.
            var index = WaitHandle.WaitAny(new WaitHandle[] { stopSignal, connectedSignal });

            if (index == 0) // when stopSignal invoke
            {
                actualConnectedHandler(this, false);
                return;
            }
            else
            {
                actualConnectedHandler(this, true);
            }

            TcpListener listener = null;
            bool bSuccess = true;
            try
            {
                listener = new TcpListener(IPAddress.Any, reflectionPort);
                listener.Start();
                // Only one accept is outstanding at a time; OnAcceptSignal starts the next one
                // after it has handled the previous one.
                listener.BeginAcceptTcpClient(AcceptCallback, listener);

                while (true)
                {
                    // Rebuilt on every pass because peers change. Each listed peer has a live
                    // receive job, so its ReceivedSignal is non-null.
                    var events = new List<WaitHandle>();
                    events.Add(stopSignal);
                    events.Add(acceptSignal);

                    foreach (var peer in peers)
                        events.Add(peer.ReceivedSignal);

                    // The timeout lets ExpirePeers run at least once a second even when no socket
                    // is active.
                    int result = WaitHandle.WaitAny(events.ToArray(), 1000);

                    if (WaitHandle.WaitTimeout != result)
                    {
                        if (stopSignal == events[result]) break;
                        else if (acceptSignal == events[result]) OnAcceptSignal(listener);
                        else OnReceiveSignal(events[result]);
                    }

                    ExpirePeers();
                }
            }
            catch (Exception)
            {
                bSuccess = false;
            }
            finally
            {
                // On any exit, every peer is closed under its own lock, then the upstream client
                // and the listener are stopped, ignoring close errors. ActualDisconnected then
                // reports false only if the loop threw.
                foreach (var peer in peers)
                {
                    lock (peer)
                    {
                        try
                        {
                            peer.TcpClient.Close();
                        }
                        catch { }
                    }
                }

                if (client != null)
                {
                    try
                    {
                        client.Stop();
                    }
                    catch { }
                }

                if (listener != null)
                {
                    try
                    {
                        listener.Stop();
                    }
                    catch { }
                }
            }
            
            actualDisconnectedHandler(this, bSuccess);
        }

        /// <summary>
        /// Closes peers idle longer than clientExpireSecond. They are not removed here;
        /// OnReceiveSignal's RemoveAll drops them once their receive stops reporting Success.
        /// </summary>
        private void ExpirePeers()
        {
            lock (this)
            {
                peers.ForEach(p =>
                    {
                        bool expire = p.Expire();
                        if (expire)
                        {
                            try { p.TcpClient.Close(); }
                            catch { }
                        }
                    }
                );
            }
        }

        void OnReceiveSignal(WaitHandle signal)
        {
            // Peers to report and close are collected under lock(this) but handled after it, so
            // Disconnected handlers and Close run without holding the server lock.
            List<PeerConnection> closeList = new List<PeerConnection>();

            lock (this)
            {
                foreach (var peer in peers)
                {
                    if (peer.ReceivedSignal == signal)
                    {
                        peer.UpdateTime();
                        if (SocketError.Success == peer.SocketError)
                        {
                            var cmd = peer.ParseCommand();

                            if (cmd != null)
                            {
                                if (commandQueue.Contains(peer) == false)
                                {
                                    commandQueue.Enqueue(peer);
                                    feedSignal.Set();
                                }
                            }
                           
                            try
                            {
                                // Re-arms the receive. If it throws, the peer's job becomes null
                                // and its SocketError reads SocketError, so the RemoveAll below
                                // drops it.
                                peer.ReceiveAsync();
                            }
                            catch (Exception)
                            {
                                closeList.Add(peer);
                            }

                            continue;
                        }
                        closeList.Add(peer);
                    }
                }

                // Drops every peer whose last receive failed or could not be restarted, which
                // covers everything in closeList.
                peers.RemoveAll(p => false == (SocketError.Success == p.SocketError));
            }

            closeList.ForEach(p =>
            {
                disconnectedHandler(this, p, true);
                lock (p)
                {
                    try
                    {
                        p.TcpClient.Close();
                    }
                    catch { }
                }
            });
        }

        void OnAcceptSignal(TcpListener listener)
        {
            lock (this)
            {
                // acceptSuccess is false when the callback rejected the client or threw, and in
                // that case entryPeers is empty. A peer joins peers only after its first
                // ReceiveAsync succeeds.
                if (acceptSuccess)
                {
                    foreach (var c in entryPeers)
                    {
                        try
                        {
                            c.ReceiveAsync();
                            peers.Add(c);
                        }
                        catch (Exception) { }
                    }
                }
            }

            // Connected is raised outside the lock, and only for entries that actually made it
            // into peers.
            if (acceptSuccess) entryPeers.FindAll(peers.Contains).ForEach(p => connectedHandler(this, p, true));
            entryPeers.Clear();

            // The next accept starts only after entryPeers is cleared. This keeps entryPeers to at
            // most one entry, and the limit check in AcceptCallback sees every earlier accepted
            // peer in peers.Count.
            listener.BeginAcceptTcpClient(AcceptCallback, listener);
        }

        AutoResetEvent acceptSignal = new AutoResetEvent(false);
        bool acceptSuccess = true;
        List<PeerConnection> entryPeers = new List<PeerConnection>();
        /// <summary>
        /// Runs on a callback thread when an accept completes. With limit 3 and three peers already
        /// listed, the new client is closed and acceptSuccess is false; any exception also leaves
        /// it false. Either way, acceptSignal hands control to OnAcceptSignal on the worker.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                lock (this)
                {
                    acceptSuccess = true;
                    TcpListener listener = (TcpListener)ar.AsyncState;

                    var client = listener.EndAcceptTcpClient(ar);

                    if (limit > peers.Count)
                    {
                        entryPeers.Add(new PeerConnection(client, clientExpireSecond));
                        acceptSuccess = true;
                    }
                    else
                    {
                        try { client.Close(); }
                        catch { }
                        
                        acceptSuccess = false;
                    }
                }
            }
            catch (Exception)
            {
                lock (this)
                { 
                    acceptSuccess = false; 
                }
            }

            acceptSignal.Set();
        }

        /// <summary>
        /// command is the PeerConnection that Pop returned, so the upstream response goes back to
        /// the peer that sent the line. A failed write is ignored.
        /// </summary>
        void client_Received(IActualConnector sender, byte[] buffer, int size, ICommand command)
        {
            var peer = (PeerConnection)command;

            lock (peer)
            {
                try
                {
                    peer.Send(buffer, 0, size);
                }
                catch (Exception)
                { }
            }
        }

        void client_Disconnected(IActualConnector sender, bool bSuccess, Exception e)
        {
            // Losing the upstream connection stops the whole server: the worker's loop breaks on
            // stopSignal, and its cleanup closes all peers.
            stopSignal.Set();
        }

        void client_Connected(IActualConnector sender, bool bSuccess, Exception e)
        {
            if (bSuccess)
            {
                connectedSignal.Set();
            }
            else
            {
                stopSignal.Set();
            }
        }

        /// <summary>
        /// One accepted client. It gathers received bytes into CRLF-terminated lines, remembers the
        /// newest parsed command and the Uuid from the latest GetCommand, and records the time of
        /// its last receive for expiry.
        /// </summary>
        class PeerConnection : ICommand, IPeer
        {
            TcpClient client;
            BufferedReceiver receiver;
            NetworkStream ns;
            MemoryStream commandBuffer = new MemoryStream();

            DateTime latestTime;
            int expireSecond;
            IPEndPoint peerEp;

            KomadoCore.IKomadoCommand latestCmd;


            bool connected;
            byte[] tmpBuffer = new byte[1024];
            Guid uuid = Guid.Empty;

            public PeerConnection(TcpClient client, int expireSecond)
            {
                this.receiver = new BufferedReceiver();
                this.expireSecond = expireSecond;
                this.client = client;
                this.ns = client.GetStream();
                this.latestTime = DateTime.Now;
                this.peerEp = (client.Client.RemoteEndPoint as IPEndPoint);
            }

            public void UpdateTime()
            {
                latestTime = DateTime.Now;
            }

            public bool Expire()
            {
                // With expireSecond 30, a peer last heard from 31 seconds ago expires, while one
                // heard from exactly 30 seconds ago does not.
                return (DateTime.Now - latestTime).TotalSeconds > expireSecond;
            }

            public TcpClient TcpClient { get { return client; } }

            public bool Connected { get { return connected; } }

            BufferedReceiver.IJob receiverJob; 

            public void ReceiveAsync()
            {
                try
                {
                    receiverJob = receiver.ReceiveAsync(TcpClient.Client, 1024, true);
                }
                catch
                {
                    // A null job makes SocketError report SocketError.SocketError, which
                    // OnReceiveSignal treats as a closed peer.
                    receiverJob = null;
                    throw;
                }
            }

            public SocketError SocketError
            { get 
                {
                    if (receiverJob == null) return SocketError.SocketError;
                    else return receiverJob.Error;
                } 
            }

            public WaitHandle ReceivedSignal { get { return receiverJob.Signal; } }

            /// <summary>
            /// Appends the newest chunk and finds the last '\n' among all buffered bytes. With no
            /// '\n', the bytes are kept for later. A '\n' at position 0, or one not preceded by
            /// '\r', discards the whole buffer.
            /// </summary>
            public KomadoCore.IKomadoCommand ParseCommand()
            {
                if (receiverJob == null) return null;

                commandBuffer.Write(receiverJob.Buffer, 0, receiverJob.Size);
                int index = Array.FindLastIndex<Byte>(commandBuffer.GetBuffer(), (int)commandBuffer.Position - 1, (int)commandBuffer.Position, b => b == (byte)'\n');

                if (index == -1) return null;
                else if (index == 0)
                {
                    commandBuffer.Seek(0L, SeekOrigin.Begin);
                    return null;
                }
                else
                {
                    if ((int)'\r' != commandBuffer.GetBuffer()[index - 1])
                    {
                        commandBuffer.Seek(0L, SeekOrigin.Begin);
                        return null;
                    }
                }

                // the newest whole line is the command; what follows it starts the next one
                int start = Array.LastIndexOf<Byte>(commandBuffer.GetBuffer(), (byte)'\n', index - 1) + 1;
                // With the 7 buffered bytes 'A\r\nB\r\nC', index is 5 and start is 3, so 'B\r\n'
                // (length 3) is parsed. 'A\r\n' is dropped, and rest = 1 moves 'C' to the front.
                var cmd = KomadoCore.CommandMaker.FromBytes(commandBuffer.GetBuffer(), start, index + 1 - start);

                if (cmd is GetCommand)
                    uuid = ((GetCommand)cmd).Uuid;

                int rest = (int)commandBuffer.Position - index - 1;
                Buffer.BlockCopy(commandBuffer.GetBuffer(), index + 1, commandBuffer.GetBuffer(), 0, rest);
                commandBuffer.Seek(rest, SeekOrigin.Begin);
                latestCmd = cmd;

                return cmd;
            }
            
            public void Send(byte[] bytes, int start, int length)
            {
                ns.Write(bytes, start, length);
            }

            #region ICommand Members

            public byte[] Command { get { return latestCmd.ToBytes(); } }

            #endregion


            #region IPeer Members

            public Guid Uuid
            {
                get { return uuid; }
            }

            public System.Net.IPAddress Address { get { return peerEp.Address; } }

            #endregion
        }

        #region ICommandFeeder Members

        public WaitHandle HasCommandEvent
        {
            get { return feedSignal; }
        }

        public ICommand Pop()
        {
            ICommand cmd;

            lock (this)
            {
                cmd = commandQueue.Dequeue();

                // Reset only when the queue empties, so the manual-reset event stays signalled
                // while entries remain and each wake of the upstream client pops one.
                if (commandQueue.Count == 0) feedSignal.Reset();
            }

            return cmd;
        }

        #endregion
    }
}
