/*
 * Runs engine senders and receivers over loopback TCP against the screens the display manager
 * lists. A red borderless form at the screen's top-left lets captured pixels be checked. Receivers
 * ask for rectangles and get images, while a raw peer on the same port sends text commands
 * directly. Errors arrive through callbacks or the static thread-exception event, and a reflector
 * relays a receiver's request to the sender and the image back.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using Quasalia.Komado.KomadoCore;
using Quasalia.Komado.KomadoEngine;
using Xunit;

namespace Komado.Tests
{
    public class EngineTests
    {
        static readonly Color Red = Color.FromArgb(255, 0, 0);

        /// <summary>
        /// Returns the first display flagged primary; the tests below expect it to be 1024 by 768
        /// at the origin.
        /// </summary>
        static Display Primary()
        {
            return Manager.MakeDisplayManager().EnumerateDisplayInfo().First(d => d.IsPrimaryDisplay);
        }

        static void AssertAll(Bitmap image, Color colour)
        {
            // Checks every fifth pixel in each direction. Packed ARGB values are compared rather
            // than Color values, since Color equality also weighs how a colour was made.
            for (int y = 0; y < image.Height; y += 5)
                for (int x = 0; x < image.Width; x += 5)
                    Assert.Equal(colour.ToArgb(), image.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void DisplaysAreTheXScreensOnePrimary()
        {
            var displays = Manager.MakeDisplayManager().EnumerateDisplayInfo();

            // There must be exactly two displays, one primary at 1024 by 768 from the origin and
            // another of 800 by 600.
            Assert.Equal(2, displays.Count);
            Assert.Single(displays, d => d.IsPrimaryDisplay);
            Assert.Equal(new Rectangle(0, 0, 1024, 768), Primary().CurrentResolution.Rect);
            Assert.Contains(displays, d => d.CurrentResolution.Rect.Size == new Size(800, 600));
        }

        [Fact]
        public void SenderAsServerServesReceiverAsClient()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, 17001);
            // The form covers 0..300 by 0..200, so the rectangle requested below (x 10..110, y
            // 20..70) lies wholly inside it.
            using (new ColourForm(Red, new Rectangle(0, 0, 300, 200)))
            using (var sender = Manager.MakeKomadoSender(NetworkKind.TcpServer, ep, Guid.NewGuid(), 4))
            {
                var senderEvents = Watch.Callbacks(sender);
                sender.SelectedDisplay = Primary();
                // Waiting for SCREEN_CHANGE means a display is already set when the receiver
                // connects.
                senderEvents.Take(c => c == CallbackCause.SCREEN_CHANGE);

                var receiver = Manager.MakeKomadoReceiver(NetworkKind.TcpClient, ep, Guid.NewGuid());
                var receiverEvents = Watch.Callbacks(receiver);
                var images = Watch.Images(receiver);
                // Both sides raise CONNECT, and the order of the two waits does not matter, since
                // each inbox keeps its events.
                receiverEvents.Take(c => c == CallbackCause.CONNECT);
                senderEvents.Take(c => c == CallbackCause.CONNECT);
                Assert.True(sender.IsRunning());
                Assert.True(receiver.IsRunning());

                receiver.RequireImage(new Rectangle(10, 20, 100, 50), CodecKind.Png);
                var got = images.Take();
                // The reply echoes the request as Renewal and gives the whole primary screen as
                // Screen. The image is exactly the requested size and, lying inside the form, all
                // red.
                Assert.Equal(new Rectangle(10, 20, 100, 50), got.Renewal);
                Assert.Equal(new Rectangle(0, 0, 1024, 768), got.Screen);
                Assert.Equal(new Size(100, 50), got.Image.Size);
                AssertAll(got.Image, Red);

                using (var peer = new RawPeer(ep.Port))
                {
                    // The zero-sized GET is answered with Right 1024, the screen's right edge.
                    string get = "GET " + Guid.NewGuid() + " 0 0 0 0 Jpeg\r\n";
                    peer.Write(get);
                    var better = (IKmdTcpImagePacket)peer.ReadAnswer();
                    // Quality changes between two identical requests, so the smaller answer must
                    // come from the lower quality.
                    sender.Quality = 10;
                    peer.Write(get);
                    var worse = (IKmdTcpImagePacket)peer.ReadAnswer();
                    Assert.Equal(1024, better.Right);
                    Assert.Equal((uint)CodecKind.Jpeg, better.EncodeType);
                    Assert.True(worse.ImageSize < better.ImageSize);
                }

                receiver.Dispose();
                // The sender raises PEER_CLOSE before IsRunning turns false, hence the polling
                // after it.
                senderEvents.Take(c => c == CallbackCause.PEER_CLOSE);
                Watch.Until(() => !sender.IsRunning());
            }
        }

        [Fact]
        public void SenderAsClientServesReceiverAsServer()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, 17002);
            using (new ColourForm(Red, new Rectangle(0, 0, 300, 200)))
            using (var receiver = Manager.MakeKomadoReceiver(NetworkKind.TcpServer, ep, Guid.NewGuid()))
            {
                var receiverEvents = Watch.Callbacks(receiver);
                var images = Watch.Images(receiver);
                // This sender is not in a using block; it is disposed below to close the
                // connection from the sender side.
                var sender = Manager.MakeKomadoSender(NetworkKind.TcpClient, ep, Guid.NewGuid(), 1);
                var senderEvents = Watch.Callbacks(sender);
                sender.SelectedDisplay = Primary();
                senderEvents.Take(c => c == CallbackCause.CONNECT);
                receiverEvents.Take(c => c == CallbackCause.CONNECT);
                Assert.True(sender.IsRunning());

                receiver.RequireImage(new Rectangle(1000, 700, 100, 100), CodecKind.Bmp);
                var got = images.Take();
                // The request runs past the 1024 by 768 screen and is clipped: 1024 − 1000 = 24
                // wide and 768 − 700 = 68 high.
                Assert.Equal(new Rectangle(1000, 700, 24, 68), got.Renewal);
                Assert.Equal(new Size(24, 68), got.Image.Size);

                sender.Dispose();
                receiverEvents.Take(c => c == CallbackCause.PEER_CLOSE);
                Watch.Until(() => !receiver.IsRunning());
            }
        }
    
        [Fact]
        public void ErrorsReachTheCallerAndNoImage()
        {
            // Only the empty uuid differs from the next call, and it makes the factory throw
            // instead of returning a receiver.
            Assert.Throws<KomadoEngineException>(() => Manager.MakeKomadoReceiver(NetworkKind.TcpClient, new IPEndPoint(IPAddress.Loopback, 17003), Guid.Empty));

            // Nothing listens on 17003, so creation succeeds and the failed connect arrives as
            // ACTIVE_ERROR.
            using (var nowhere = Manager.MakeKomadoReceiver(NetworkKind.TcpClient, new IPEndPoint(IPAddress.Loopback, 17003), Guid.NewGuid()))
                Watch.Callbacks(nowhere).Take(c => c == CallbackCause.ACTIVE_ERROR);

            var ep = new IPEndPoint(IPAddress.Loopback, 17004);
            using (var sender = Manager.MakeKomadoSender(NetworkKind.TcpServer, ep, Guid.NewGuid(), 2))
            using (var receiver = Manager.MakeKomadoReceiver(NetworkKind.TcpClient, ep, Guid.NewGuid()))
            using (var peer = new RawPeer(ep.Port))
            {
                var images = Watch.Images(receiver);
                Watch.Callbacks(receiver).Take(c => c == CallbackCause.CONNECT);
                // No display has been selected yet, so the sender answers a raw GET with an error
                // packet.
                peer.Write("GET " + Guid.NewGuid() + " 0 0 10 10 Png\r\n");
                Assert.IsAssignableFrom<IKmdTcpErrorPacket>(peer.ReadAnswer());

                receiver.RequireImage(new Rectangle(0, 0, 10, 10), CodecKind.Png);
                // The receiver's own request in the same state yields no image within a second.
                Assert.True(images.IsEmptyFor(1000));
                // Once a display is selected, the same request brings back an image.
                sender.SelectedDisplay = Primary();
                receiver.RequireImage(new Rectangle(0, 0, 10, 10), CodecKind.Png);
                Assert.Equal(new Rectangle(0, 0, 10, 10), images.Take().Renewal);
            }
        }

        [Fact]
        public void AHeaderOfAnotherKindClosesTheConnectionAndIsReported()
        {
            // A plain listener plays the sender, so the test can write a header the receiver does
            // not expect.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 17007);
            listener.Start();
            var reported = new Inbox<string>();
            // Exceptions on engine threads arrive here as text. The handler is removed in finally
            // because the event is static and would outlive the test.
            Manager.ThreadExceptionHandler report = reported.Add;
            Manager.ThreadExceptionEvent += report;
            try
            {
                using (var receiver = Manager.MakeKomadoReceiver(NetworkKind.TcpClient, new IPEndPoint(IPAddress.Loopback, 17007), Guid.NewGuid()))
                using (var actual = listener.AcceptTcpClient())
                {
                    var events = Watch.Callbacks(receiver);
                    // The signature is right, but the kind is one no parser accepts.
                    var header = CoreTests.Header(0x6B6D6443, 0x78787878).ToArray();
                    actual.GetStream().Write(header, 0, header.Length);
                    events.Take(c => c == CallbackCause.PEER_CLOSE);
                    // The connection closes and the report names InvalidDataException.
                    Assert.Contains("InvalidDataException", reported.Take());
                }
            }
            finally
            {
                Manager.ThreadExceptionEvent -= report;
                listener.Stop();
            }
        }

        [Fact]
        public void ReceiverGetsImagesThroughTheReflector()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, 17005);
            var uuid = Guid.NewGuid();
            using (new ColourForm(Red, new Rectangle(0, 0, 300, 200)))
            using (var sender = Manager.MakeKomadoSender(NetworkKind.TcpServer, ep, Guid.NewGuid(), 2))
            {
                sender.SelectedDisplay = Primary();
                var reflector = Quasalia.Komado.KomadoReflector.Manager.MakeReflectorServer();
                var connected = new Inbox<bool>();
                reflector.ActualConnected += (r, ok) => connected.Add(ok);
                // The reflector connects to the sender on 17005 and takes up to 4 receivers on
                // 17006; true means that connect succeeded.
                reflector.Start(ep, 17006, 4);
                Assert.True(connected.Take());

                using (var receiver = Manager.MakeKomadoReceiver(NetworkKind.TcpClient, new IPEndPoint(IPAddress.Loopback, 17006), uuid))
                {
                    var images = Watch.Images(receiver);
                    Watch.Callbacks(receiver).Take(c => c == CallbackCause.CONNECT);
                    receiver.RequireImage(new Rectangle(5, 5, 40, 30), CodecKind.Jpeg);
                    var got = images.Take();
                    Assert.Equal(new Rectangle(5, 5, 40, 30), got.Renewal);
                    Assert.Equal(new Rectangle(0, 0, 1024, 768), got.Screen);
                    // Pixel 20,15 of the 40 by 30 image is screen point 25,20, inside the red
                    // form. JPEG is lossy, so only a red channel above 240 is checked.
                    Assert.True(got.Image.GetPixel(20, 15).R > 240);
                    // The reflector lists the receiver under the uuid it was created with.
                    Assert.Equal(uuid, Assert.Single(reflector.Peers).Uuid);
                }
                reflector.Stop();
            }
        }
    }
}
