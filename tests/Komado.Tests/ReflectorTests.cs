using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Quasalia.Komado.KomadoCore;
using Quasalia.Komado.ReflectorCore;
using Xunit;
using Engine = Quasalia.Komado.KomadoEngine;
using Reflector = Quasalia.Komado.KomadoReflector;

namespace Komado.Tests
{
    public class ReflectorTests
    {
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
                    Assert.IsAssignableFrom<IKmdTcpErrorPacket>(peer.ReadAnswer());
                    var seen = Assert.Single(reflector.Peers);
                    Assert.Equal(uuid, seen.Uuid);
                    Assert.Equal(IPAddress.Loopback, seen.Address);

                    using (var second = new RawPeer(17102))
                        Assert.Throws<EndOfStreamException>(() => second.Read(1)); // past the limit

                    sender.SelectedDisplay = Engine.Manager.MakeDisplayManager().EnumerateDisplayInfo()[0];
                    peer.Write(Get(uuid).Substring(0, 20));
                    Thread.Sleep(300);
                    peer.Write(Get(uuid).Substring(20) + "\r\n");
                    Assert.Equal(8, ((IKmdTcpImagePacket)peer.ReadAnswer()).Right);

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

        static byte[] Datagram(string magic)
        {
            var stream = new MemoryStream();
            stream.Write(Encoding.ASCII.GetBytes(magic), 0, 4);
            stream.Write(new byte[] { 0, 0, 0, 28, 0, 0, 0, 100 }, 0, 8);
            stream.Write(Guid.NewGuid().ToByteArray(), 0, 16);
            return stream.ToArray();
        }

        [Fact]
        public void ReflectorBeaconRepliesToEachYeller()
        {
            var beacon = Reflector.Manager.MakeSenderBeacon(17103, Guid.NewGuid());
            var found = new Inbox<IPAddress>();
            var errors = new Inbox<BeaconErrorCause>();
            beacon.FoundEvent += p => found.Add(p.Address);
            beacon.FoundErrorEvent += (cause, e) => errors.Add(cause);
            beacon.Start(10);
            try
            {
                using (var yeller = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    var to = new IPEndPoint(IPAddress.Loopback, 17103);
                    yeller.Client.ReceiveTimeout = 5000;
                    yeller.Send(Datagram("KMDz"), 28, to);
                    var yell = Datagram("KMDa");
                    IPAddress address = null;
                    for (int i = 0; i < 20 && address == null; i++) // until the beacon has bound its port
                    {
                        yeller.Send(yell, 28, to);
                        try { address = found.Take(1); } catch (TimeoutException) { }
                    }
                    Assert.Equal(IPAddress.Loopback, address);
                    IPEndPoint from = null;
                    var reply = KmdUdpIamHere.FromStream(new MemoryStream(yeller.Receive(ref from)));
                    Assert.Equal(KmdUdpIamHere.Kind.Reply, reply.KindIdentity);
                    yeller.Receive(ref from); // again about a second later

                    yeller.Send(Datagram("XXXX"), 28, to);
                    Assert.Equal(BeaconErrorCause.ErrorOfReceive, errors.Take());
                    Assert.True(found.IsEmptyFor(500)); // the reply was no yell, the yeller is known
                }
            }
            finally
            {
                beacon.Stop();
            }
        }
    }
}
