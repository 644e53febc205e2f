/*
 * Exercises the discovery beacons over loopback UDP. An engine sender beacon or a reflector beacon
 * answers an engine receiver beacon, and each side reports the other. Beacons drop datagrams of
 * the wrong magic or length and report Timeout when nobody yells. A port held exclusively by
 * another socket is reported once as Exception. Each test uses its own fixed port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Quasalia.Komado.KomadoCore;
using Xunit;
using Engine = Quasalia.Komado.KomadoEngine;
using Reflector = Quasalia.Komado.KomadoReflector;

namespace Komado.Tests
{
    public class BeaconTests
    {
        /// <summary>
        /// Both events land in one inbox as strings, either the found peer's address or the error
        /// cause's name, so a test can wait for either one in the order they arrive.
        /// </summary>
        static Inbox<string> Watch(IBeacon beacon)
        {
            var inbox = new Inbox<string>();
            beacon.FoundEvent += p => inbox.Add(p.Address.ToString());
            beacon.FoundErrorEvent += (cause, e) => inbox.Add(cause.ToString());
            return inbox;
        }

        /// <summary>The answering beacon binds first (a test yell tells when), then the receiver beacon finds it.</summary>
        static void AssertFound(IBeacon answering, int port)
        {
            // The inbox is attached before Start so that no early event is missed.
            var answeringFound = Watch(answering);
            answering.Start(2);
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                Assert.Equal("127.0.0.1", Yell.Until(probe, Yell.Datagram("KMDa"), port, answeringFound));

            var receiver = Engine.Manager.MakeReceiverBeacon(port, Guid.NewGuid());
            var receiverFound = Watch(receiver);
            receiver.Start(10);
            // The receiver finds the answering beacon, and the answering beacon in turn reports
            // the receiver's yell as found.
            Assert.Equal("127.0.0.1", receiverFound.Take());
            Assert.Equal("127.0.0.1", answeringFound.Take());
            receiver.Stop();
        }

        [Fact]
        public void ReceiverBeaconFindsSenderBeaconWhichThenTimesOut()
        {
            var sender = Engine.Manager.MakeSenderBeacon(17201, Guid.NewGuid());
            AssertFound(sender, 17201);
            // A fresh inbox is attached here; the 2 passed to Start lets Timeout arrive well
            // within the 5-second wait.
            Watch(sender).Take(s => s == "Timeout", 5); // after the yells, each told of as found
            sender.Stop();
        }

        [Fact]
        public void ReceiverBeaconFindsReflectorBeacon()
        {
            var reflector = Reflector.Manager.MakeSenderBeacon(17202, Guid.NewGuid());
            AssertFound(reflector, 17202);
            reflector.Stop();
        }

        [Fact]
        public void BeaconsIgnoreStrangeDatagramsAndTimeOutAlone()
        {
            var lonely = Engine.Manager.MakeReceiverBeacon(17203, Guid.NewGuid());
            var lonelyTold = Watch(lonely);
            lonely.Start(1);
            // With 1 passed to Start and nothing yelling, the first and only event expected is
            // Timeout.
            Assert.Equal("Timeout", lonelyTold.Take(5));

            var sender = Engine.Manager.MakeSenderBeacon(17204, Guid.NewGuid());
            var senderTold = Watch(sender);
            sender.Start(10);
            var receiver = Engine.Manager.MakeReceiverBeacon(17205, Guid.NewGuid());
            var receiverTold = Watch(receiver);
            receiver.Start(30);
            using (var stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // These four bytes are shorter than the 28-byte datagram. If they, or the
                // wrong-magic datagram below, made a beacon report anything, that cause would be
                // taken first and the equality would fail.
                var shortYell = new byte[] { 0x4b, 0x4d, 0x44, 0x61 };
                Assert.Equal("127.0.0.1", Yell.Until(stranger, Yell.Datagram("KMDa"), 17204, senderTold, shortYell));
                Assert.Equal("127.0.0.1", Yell.Until(stranger, Yell.Datagram("KMDz"), 17205, receiverTold, Yell.Datagram("KMDq")));
            }
            sender.Stop();
            receiver.Stop();
        }

        [Fact]
        public void BeaconsTellOnceOfTheirPortInUse()
        {
            // ExclusiveAddressUse keeps every beacon below from sharing port 17206, so each bind
            // fails.
            using (var holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
            {
                holder.Bind(new IPEndPoint(IPAddress.Any, 17206));
                foreach (var beacon in new[] { Engine.Manager.MakeSenderBeacon(17206, Guid.NewGuid()),
                                               Engine.Manager.MakeReceiverBeacon(17206, Guid.NewGuid()),
                                               Reflector.Manager.MakeSenderBeacon(17206, Guid.NewGuid()) })
                {
                    var told = Watch(beacon);
                    beacon.Start(10);
                    // The failure arrives as the cause name Exception, and it arrives only once.
                    Assert.Equal("Exception", told.Take(5));
                    Assert.True(told.IsEmptyFor(1000)); // not tried again
                    beacon.Stop();
                }
            }
        }
    }
}
