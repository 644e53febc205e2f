/*
 * Runs a background thread that connects over TCP to one endpoint, then repeatedly takes a command
 * from an ICommandFeeder, writes it, and reads back one response before taking the next. Each
 * response is read into a reused MemoryStream in up to three steps: a 32-byte base header, the
 * rest of the header whose size that base header gives, and, for image packets, the image bytes.
 * Connected, Disconnected and Received report the outcome of each stage. Start and Stop share
 * stopSignal, which also cuts short any pending wait or receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Quasalia.Komado.KomadoCore;
using System.IO;

namespace Quasalia.Komado.KomadoReflector
{
    class ActualConnectorClient : IActualConnector
    {
        enum ReceiveResult
        { 
            Success, Error, SignalStop
        }

        /// <summary>
        /// Set by Stop and included in every wait the worker makes, so a WaitAny blocked on a
        /// command or on socket data returns at once.
        /// </summary>
        ManualResetEvent stopSignal = new ManualResetEvent(false);

        IPEndPoint actualEP;
        TcpClient tcpClient;

        Thread thread;
        ICommandFeeder feeder;

        public ActualConnectorClient(IPEndPoint actualEP, ICommandFeeder feeder)
        {
            this.actualEP = actualEP;
            this.feeder = feeder;
        }

        void DoThreadWork()
        {
            NetworkStream stream = null;
            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(actualEP);
                stream = tcpClient.GetStream();
            }
            catch (Exception e)
            {
                // On connect failure the socket is closed here and Connected reports false with
                // the exception; the method returns without raising Disconnected.
                tcpClient.Close();
                connectedEvent(this, false, e);
                return;
            }

            connectedEvent(this, true, null);


            try
            {
                var receiver = new BufferedReceiver();
                MemoryStream totalBuffer = new MemoryStream();

                while (true)
                {
                    // The buffer is rewound rather than recreated, so it is reused for every
                    // response; its Position after the reads is the response length handed to
                    // Received.
                    totalBuffer.Seek(0L, SeekOrigin.Begin);
                    ICommand cmd = null;

                    // A command is written before anything is read, so each response belongs to
                    // the command popped in this iteration and is passed back with it in Received.
                    var events = new WaitHandle[] { feeder.HasCommandEvent, stopSignal };

                    int index = WaitHandle.WaitAny(events);
                    if (feeder.HasCommandEvent == events[index])
                    {
                        cmd = feeder.Pop();
                        stream.Write(cmd.Command, 0, cmd.Command.Length);
                    }
                    else if (stopSignal == events[index])
                    {
                        disconnectedEvent(this, true, null);
                        break;
                    }

                    KmdBase header = null;
                    var result = ReceiveSocket(receiver, 32, totalBuffer);
                    if (ReceiveResult.Success == result)
                    {
                        header = KmdBase.FromStream(new MemoryStream(totalBuffer.GetBuffer(), 0, 32, false));
                    }
                    else
                    {
                        // The bool is true when the read ended because of stopSignal and false on
                        // a socket error.
                        disconnectedEvent(this, ReceiveResult.SignalStop == result, null);
                        break;
                    }

                    // Reads the rest of the header: with HeaderSize 48 this requests 16 more
                    // bytes, so the first 48 bytes of the buffer hold the whole header parsed
                    // below.
                    result = ReceiveSocket(receiver, (int)header.HeaderSize - 32, totalBuffer);
                    if (ReceiveResult.Success != result)
                    {
                        disconnectedEvent(this, ReceiveResult.SignalStop == result, null);
                        break;
                    }

                    var packet = KmdTcpPacketMaker.FromStream(new MemoryStream(totalBuffer.GetBuffer(), 0, (int)header.HeaderSize));

                    // With HeaderSize 48 and ImageSize 1000, the three reads request 32, 16 and
                    // 1000 bytes, and Received gets header and image together. Error packets
                    // report only the header bytes. Any other packet type raises nothing, and the
                    // loop goes back to waiting for a command.
                    if (packet is IKmdTcpImagePacket)
                    {
                        var imgPacket = (IKmdTcpImagePacket)packet;
                        result = ReceiveSocket(receiver, (int)imgPacket.ImageSize, totalBuffer);

                        if (ReceiveResult.Success == result)
                        {
                            receivedEvent(this, totalBuffer.GetBuffer(), (int)totalBuffer.Position, cmd);
                        }
                        else
                        {
                            disconnectedEvent(this, ReceiveResult.SignalStop == result, null);
                            break;
                        }
                        continue;
                    }
                    else if (packet is IKmdTcpErrorPacket)
                    {
                        receivedEvent(this, totalBuffer.GetBuffer(), (int)totalBuffer.Position, cmd);
                    }
                }
            }
            catch (Exception e)
            {
                disconnectedEvent(this, false, e);
            }

            // Reached after every exit from the loop, once Disconnected has been raised, so close
            // errors are ignored.
            try
            {
                tcpClient.Close();
            }
            catch { }
        }

        /// <summary>
        /// Waits for one receive of size bytes or for stopSignal, whichever comes first, and
        /// appends the bytes to ms only on success.
        /// </summary>
        ReceiveResult ReceiveSocket(BufferedReceiver receiver, int size, MemoryStream ms)
        {
            ReceiveResult result = ReceiveResult.Success;

            var job = receiver.ReceiveAsync(tcpClient.Client, size, false);

            var events = new WaitHandle[] { job.Signal, stopSignal };

            int index = WaitHandle.WaitAny(events);

            if (job.Signal == events[index])
            {
                if (SocketError.Success == job.Error)
                {
                    ms.Write(job.Buffer, 0, job.Buffer.Length);
                    result = ReceiveResult.Success;
                }
                else
                {
                    result = ReceiveResult.Error;
                }
            }
            else if (stopSignal == events[index])
            {
                result = ReceiveResult.SignalStop;
            }

            return result;
        }

        #region IActualConnector Members

        public void Start()
        {
            // Stop runs first so that at most one worker exists; it leaves stopSignal set, so the
            // signal must be reset before the new thread waits on it.
            Stop();
            stopSignal.Reset();
            thread = new Thread(DoThreadWork);
            thread.Start();
        }

        public void Stop()
        {
            // The lock makes the alive check and Set atomic against a concurrent Stop; Join runs
            // outside the lock.
            lock (this)
            {
                if (thread == null || thread.IsAlive == false) return;
                stopSignal.Set();
            }

            thread.Join();
        }

        /// <summary>
        /// Handlers start as a no-op delegate, so the worker invokes them without a null check. The
        /// Synchronized accessors lock this instance.
        /// </summary>
        ConnectorHandler connectedEvent = (IActualConnector sender, bool success, Exception error) => {; };
        public event ConnectorHandler Connected 
        { 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]add { connectedEvent += value; } 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]remove { connectedEvent -= value; } 
        }

        ConnectorHandler disconnectedEvent = (IActualConnector sender, bool success, Exception error) => {; };
        public event ConnectorHandler Disconnected
        { 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]add { disconnectedEvent += value; } 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]remove { disconnectedEvent -= value; } 
        }

        ReceivedHandler receivedEvent = (IActualConnector sender, byte[] buffer, int size, ICommand command) => {; };
        public event ReceivedHandler Received
        { 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]add { receivedEvent += value; } 
            [MethodImplAttribute(MethodImplOptions.Synchronized)]remove { receivedEvent -= value; } 
        }

        #endregion
    }
}
