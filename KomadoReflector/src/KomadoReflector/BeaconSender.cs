/*
 * Answers UDP beacons: a worker thread listens on one port, records each endpoint that sends a
 * Yell packet, and sends a reply carrying this instance's Guid to every recorded endpoint about
 * once a second and after each packet. Only one receive is outstanding at a time: the callback
 * sets receivedSignal and the worker loop then issues the next BeginReceive. The endpoint list is
 * shared by the callback and the worker under lock(this), and entries silent for
 * UdpYellReceiveTimeout seconds are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoReflector
{
    internal class BeaconSender : IBeacon
    {
        /// <summary>
        /// One remembered sender endpoint and the time its latest Yell arrived.
        /// </summary>
        private class BeaconPoint
        {
            IPEndPoint ep;
            DateTime dt;

            public BeaconPoint(IPEndPoint ep, DateTime d)
            {
                this.ep = ep;
                this.dt = d;
            }

            public IPEndPoint EndPoint
            {
                get { return (ep); }
            }

            public DateTime ReceivedTime
            {
                get { return (dt); }
                set { dt = value; }
            }

            /// <summary>
            /// Expired once at least expireSecond seconds have passed; e.g. expireSecond 10 and a
            /// Yell received 12.5 s before baseTime gives 10 &lt;= 12.5, so true.
            /// </summary>
            public bool TestExpire(int expireSecond, DateTime baseTime)
            {
                return (expireSecond <= (baseTime - this.ReceivedTime).TotalSeconds);
            }
        }

        private int port;
        private Guid uuid;

        /// <summary>
        /// One entry per endpoint, where address and port both count, so two ports on one host are
        /// two entries.
        /// </summary>
        private List<BeaconPoint> receivedBeaconPoints;
        private Thread thread;
        private AutoResetEvent receivedSignal;
        /// <summary>
        /// Manual-reset, so it stays set after Stop until Start resets it.
        /// </summary>
        private ManualResetEvent stopSignal;

        private FoundPointHandler foundPointEvent;
        private FoundPointErrorHandler foundErrorEvent;

        public BeaconSender(int port, Guid uuid)
        {
            this.port = (port == 0) ? KomadoSettings.DefaultUdpPort : port;
            this.uuid = uuid;

            this.receivedBeaconPoints = new List<BeaconPoint>();
            this.receivedSignal = new AutoResetEvent(false);
            this.stopSignal = new ManualResetEvent(false);

            // Empty handlers let the events be invoked without a null check when nobody has
            // subscribed.
            foundPointEvent = (b => { });
            foundErrorEvent = (b, d) => { };
        }

        private void ReceiveCallback(IAsyncResult rc)
        {
            // Zero-timeout poll: once Stop has been requested, the completed receive is not
            // processed and receivedSignal is not set, so no further receive starts.
            if (WaitHandle.WaitAny(new WaitHandle[]{stopSignal}, 0) != WaitHandle.WaitTimeout)
            {
                return;
            }

            UdpClient r = (UdpClient)rc.AsyncState;
            try
            {
                IPEndPoint source = null;
                byte[] received = r.EndReceive(rc, ref source);
                // Packets shorter than the fixed KmdUdpIamHere size are ignored.
                if (received.Length >= KmdUdpIamHere.Size)
                {
                    KmdUdpIamHere kind = KmdUdpIamHere.FromStream(new MemoryStream(received, 0, received.Length, false));

                    if (kind.KindIdentity == KmdUdpIamHere.Kind.Yell)
                    {
                        List<IPEndPoint> pool = new List<IPEndPoint>();

                        lock (this)
                        {
                            // A known endpoint only has its time refreshed; a new one is added and
                            // queued for the found event.
                            int i = this.receivedBeaconPoints.FindIndex(p => p.EndPoint.Equals(source));
                            if (0 > i)
                            {
                                this.receivedBeaconPoints.Add(new BeaconPoint(source, DateTime.Now));
                                pool.Add(source);
                            }
                            else
                            {
                                this.receivedBeaconPoints[i].ReceivedTime = DateTime.Now;
                            }
                        }

                        // Raised after the lock is released, so handlers never run while the list
                        // is locked; only the address is passed on, not the port.
                        foreach (var item in pool)
                        {
                            foundPointEvent(new KomadoPoint(item.Address));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                foundErrorEvent(BeaconErrorCause.ErrorOfReceive, e);
            }
            finally
            {
                // Set on success or failure, so the worker loop re-arms the receive.
                receivedSignal.Set();
            }
        }

        private void DoThreadWork()
        {
            UdpClient udp = null;
            try
            {
                udp = new UdpClient(this.port);
                udp.BeginReceive(new AsyncCallback(ReceiveCallback), udp);

                while (true)
                {
                    WaitHandle[] handles = new WaitHandle[] { this.stopSignal, this.receivedSignal };
                    // Wakes on stop, on a completed receive, or after 1000 ms, so replies and
                    // expiry also run when no packets arrive.
                    int id = WaitHandle.WaitAny(handles, 1000);

                    if (WaitHandle.WaitTimeout != id)
                    {
                        if (this.stopSignal == handles[id])
                        {
                            break;
                        }
                        else if (this.receivedSignal == handles[id])
                        {
                            udp.BeginReceive(new AsyncCallback(ReceiveCallback), udp);
                        }
                    }

                    this.SendReply(udp);

                    this.ExpirePeer();
                }
            }
            catch (Exception e)
            {
                // A failure in setup or the loop, such as the port already being bound, ends the
                // worker and is reported as BeaconErrorCause.Exception.
                foundErrorEvent(BeaconErrorCause.Exception, e);
            }
            finally
            {
                if (null != udp)
                {
                    try
                    {
                        udp.Close();
                    }
                    catch
                    {
                    }
                }
            }

        }

        private void SendReply(UdpClient udp)
        {
            // Serialized once into a Size-byte buffer; the same bytes go to every recorded
            // endpoint.
            var item = KmdUdpIamHere.MakeReply(this.uuid);
            byte[] bin = new byte[KmdUdpIamHere.Size];
            item.WriteStream(new MemoryStream(bin, true));

            lock (this)
            {
                foreach (var p in this.receivedBeaconPoints)
                {
                    udp.Send(bin, bin.Length, p.EndPoint);
                }
            }

        }

        private void ExpirePeer()
        {
            DateTime now = DateTime.Now;
            int expire = KomadoSettings.UdpYellReceiveTimeout;

            lock (this)
            {
                this.receivedBeaconPoints.RemoveAll(p => p.TestExpire(expire, now));
            }
        }

        #region IBeacon

        public void Start(int timeout)
        {
            // Stopping any earlier worker and resetting stopSignal lets Start be called again
            // after Stop.
            this.Stop();
            this.stopSignal.Reset();
            this.thread = new Thread(this.DoThreadWork);
            this.thread.Start();

        }

        public void Stop()
        {
            if (this.thread == null)
            {
                return;
            }
            if (!this.thread.IsAlive)
            {
                return;
            }

            // Join blocks until the worker sees stopSignal, within about one 1000 ms wait, and
            // closes the socket.
            this.stopSignal.Set();
            this.thread.Join();
        }

        public event FoundPointHandler FoundEvent
        {
            // Synchronized instance accessors lock on this object, the same lock that guards the
            // endpoint list.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { foundPointEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { foundPointEvent -= value; }
        }

        public event FoundPointErrorHandler FoundErrorEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { foundErrorEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { foundErrorEvent -= value; }
        }
        #endregion
    }
}
