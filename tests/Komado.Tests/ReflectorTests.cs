/*
 * Drives a reflector between an engine sender on one port and raw peers on another. It reports
 * failure when no sender listens and holds just one peer under a limit of one. It answers GET
 * commands that arrive split or batched, ignores an unknown command and a line ended without CR,
 * and drops idle peers. It closes its sockets when a caller's handler throws. Its beacon answers
 * each yeller once and replies to it repeatedly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quasalia.Komado.KomadoCore;
using Xunit;
using Engine = Quasalia.Komado.KomadoEngine;
using Reflector = Quasalia.Komado.KomadoReflector;

namespace Komado.Tests
{
    public class ReflectorTests
    {
        /// <summary>
        /// Returns the text of a GET for an 8 by 8 PNG at the origin without its line end, so that
        /// callers can split the text or end it as they choose.
        /// </summary>
        static string Get(Guid uuid) { return "GET " + uuid + " 0 0 8 8 Png"; }

        [Fact]
        public void ReflectorRelaysEachPeerAndExpiresIdleOnes()
        {
            var actual = new IPEndPoint(IPAddress.Loopback, 17101);
            var reflector = Reflector.Manager.MakeReflectorServer();
            var actualEvents = new Inbox<string>();
            var peerEvents = new Inbox<string>();
            reflector.ActualConnected += (r, ok) => actualEvents.Add("connected " + ok);
            reflector.ActualDisconnected += (r, ok) => actualEvents.Add("disconnected");
            reflector.Connected += (r, p, ok) => peerEvents.Add("connected");
            reflector.Disconnected += (r, p, ok) => peerEvents.Add("disconnected");

            reflector.Start(actual, 17102, 1);
            // Nothing listens on 17101 yet, so the first Start fails. The same reflector is
            // started again once a sender exists.
            Assert.Equal("connected False", actualEvents.Take());

            using (var sender = Engine.Manager.MakeKomadoSender(Engine.NetworkKind.TcpServer, actual, Guid.NewGuid(), 1))
            {
                reflector.Start(actual, 17102, 1);
                Assert.Equal("connected True", actualEvents.Take());
                var uuid = Guid.NewGuid();
                using (var peer = new RawPeer(17102))
                {
                    peerEvents.Take(e => e == "connected");
                    peer.Write(Get(uuid) + "\r\n");
                    // No display is selected yet, so the answer is an error packet. The reflector
                    // has already recorded the peer under the uuid in the command and its loopback
                    // address.
                    Assert.IsAssignableFrom<IKmdTcpErrorPacket>(peer.ReadAnswer());
                    var seen = Assert.Single(reflector.Peers);
                    Assert.Equal(uuid, seen.Uuid);
                    Assert.Equal(IPAddress.Loopback, seen.Address);

                    // With a limit of one, the second connection is closed at once.
                    using (var second = new RawPeer(17102))
                        Assert.Throws<EndOfStreamException>(() => second.Read(1)); // past the limit

                    sender.SelectedDisplay = Engine.Manager.MakeDisplayManager().EnumerateDisplayInfo()[0];
                    // The first 20 characters end inside the uuid, and the rest follows 300 ms
                    // later. The reflector joins them into one line, and Right 8 shows that the
                    // 8-wide request came back.
                    peer.Write(Get(uuid).Substring(0, 20));
                    Thread.Sleep(300);
                    peer.Write(Get(uuid).Substring(20) + "\r\n");
                    Assert.Equal(8, ((IKmdTcpImagePacket)peer.ReadAnswer()).Right);
                    peer.Write(Get(uuid) + "\r\n" + Get(uuid).Substring(0, 20)); // a command and the start of the next
                    Thread.Sleep(300);
                    peer.Write(Get(uuid).Substring(20) + "\r\n");
                    Assert.IsAssignableFrom<IKmdTcpImagePacket>(peer.ReadAnswer());
                    // One answer comes for each of the two commands.
                    Assert.IsAssignableFrom<IKmdTcpImagePacket>(peer.ReadAnswer());

                    // Neither this PUT nor the next line, which ends with LF alone, is answered.
                    // Only the third write gets a reply.
                    peer.Write("PUT " + uuid + "\r\n");
                    Thread.Sleep(300);
                    peer.Write(Get(uuid) + "\n");
                    Thread.Sleep(300);
                    peer.Write(Get(uuid) + "\r\n");
                    Assert.IsAssignableFrom<IKmdTcpImagePacket>(peer.ReadAnswer());
                    Thread.Sleep(500);
                    Assert.Equal(0, peer.Available); // nothing for the unknown command and the line without CR

                    peerEvents.Take(e => e == "disconnected", 15); // idle for CLIENT_EXPIRE_SECOND
                    Assert.Empty(reflector.Peers);
                }
                reflector.Stop();
                Assert.Equal("disconnected", actualEvents.Take());
            }
        }

        [Fact]
        public void AFailingReflectorLeavesNoSocketOpen()
        {
            var actual = new IPEndPoint(IPAddress.Loopback, 17104);
            var reflector = Reflector.Manager.MakeReflectorServer();
            var actualEvents = new Inbox<bool>();
            reflector.ActualConnected += (r, ok) => actualEvents.Add(ok);
            reflector.ActualDisconnected += (r, ok) => actualEvents.Add(ok);
            // This handler throws on each peer connection, which is raised when the peer below
            // connects.
            reflector.Connected += (r, p, ok) => { throw new InvalidOperationException("a caller's handler fails"); };

            // Counts this process's open descriptors through /proc on Linux. Twenty failed Starts
            // must add fewer than ten.
            int open = Directory.GetFiles("/proc/self/fd").Length;
            for (int i = 0; i < 20; i++)
            {
                reflector.Start(actual, 17105, 1);
                Assert.False(actualEvents.Take());
            }
            Assert.True(Directory.GetFiles("/proc/self/fd").Length < open + 10); // no socket kept by a failed connect

            using (Engine.Manager.MakeKomadoSender(Engine.NetworkKind.TcpServer, actual, Guid.NewGuid(), 1))
            {
                reflector.Start(actual, 17105, 1);
                // With a sender listening on 17104, the connect now succeeds.
                Assert.True(actualEvents.Take());
                using (var peer = new RawPeer(17105))
                {
                    Assert.False(actualEvents.Take()); // the loop ended in the handler's exception
                    // The peer's connection is closed rather than left open.
                    Assert.Throws<EndOfStreamException>(() => peer.Read(1));
                }
            }
        }

        [Fact]
        public void ReflectorBeaconRepliesToEachYeller()
        {
            var beacon = Reflector.Manager.MakeSenderBeacon(17103, Guid.NewGuid());
            var found = new Inbox<string>();
            var errors = new Inbox<BeaconErrorCause>();
            beacon.FoundEvent += p => found.Add(p.Address.ToString());
            beacon.FoundErrorEvent += (cause, e) => errors.Add(cause);
            beacon.Start(10);
            try
            {
                using (var yeller = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    var to = new IPEndPoint(IPAddress.Loopback, 17103);
                    // A receive gives up after five seconds instead of blocking.
                    yeller.Client.ReceiveTimeout = 5000;
                    Assert.Equal("127.0.0.1", Yell.Until(yeller, Yell.Datagram("KMDa"), 17103, found));
                    IPEndPoint from = null;
                    // The beacon replies to the yeller's own port with a packet of the Reply kind.
                    var reply = KmdUdpIamHere.FromStream(new MemoryStream(yeller.Receive(ref from)));
                    Assert.Equal(KmdUdpIamHere.Kind.Reply, reply.KindIdentity);
                    yeller.Receive(ref from); // again about a second later

                    using (var replier = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                        replier.Send(Yell.Datagram("KMDz"), 28, to);
                    yeller.Send(Yell.Datagram("XXXX"), 28, to);
                    Assert.Equal(BeaconErrorCause.ErrorOfReceive, errors.Take());
                    Assert.True(found.IsEmptyFor(500)); // a reply is no yell

                    // Eleven yells one second apart outlast the 10 passed to Start.
                    for (int second = 0; second < 11; second++, Thread.Sleep(1000))
                        yeller.Send(Yell.Datagram("KMDa"), 28, to);
                    Assert.True(found.IsEmptyFor(500)); // a yeller that keeps yelling is found once, past its expiry
                }
            }
            finally
            {
                beacon.Stop();
            }
        }
    }
}
