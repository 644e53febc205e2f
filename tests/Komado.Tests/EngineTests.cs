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

        static Display Primary()
        {
            return Manager.MakeDisplayManager().EnumerateDisplayInfo().First(d => d.IsPrimaryDisplay);
        }

        static void AssertAll(Bitmap image, Color colour)
        {
            for (int y = 0; y < image.Height; y += 5)
                for (int x = 0; x < image.Width; x += 5)
                    Assert.Equal(colour.ToArgb(), image.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void DisplaysAreTheXScreensOnePrimary()
        {
            var displays = Manager.MakeDisplayManager().EnumerateDisplayInfo();

            Assert.Equal(2, displays.Count);
            Assert.Single(displays, d => d.IsPrimaryDisplay);
            Assert.Equal(new Rectangle(0, 0, 1024, 768), Primary().CurrentResolution.Rect);
            Assert.Contains(displays, d => d.CurrentResolution.Rect.Size == new Size(800, 600));
        }

        [Fact]
        public void SenderAsServerServesReceiverAsClient()
        {
            var ep = new IPEndPoint(IPAddress.Loopback, 17001);
            using (new ColourForm(Red, new Rectangle(0, 0, 300, 200)))
            using (var sender = Manager.MakeKomadoSender(NetworkKind.TcpServer, ep, Guid.NewGuid(), 4))
            {
                var senderEvents = Watch.Callbacks(sender);
                sender.SelectedDisplay = Primary();
                senderEvents.Take(c => c == CallbackCause.SCREEN_CHANGE);

                var receiver = Manager.MakeKomadoReceiver(NetworkKind.TcpClient, ep, Guid.NewGuid());
                var receiverEvents = Watch.Callbacks(receiver);
                var images = Watch.Images(receiver);
                receiverEvents.Take(c => c == CallbackCause.CONNECT);
                senderEvents.Take(c => c == CallbackCause.CONNECT);
                Assert.True(sender.IsRunning());
                Assert.True(receiver.IsRunning());

                receiver.RequireImage(new Rectangle(10, 20, 100, 50), CodecKind.Png);
                var got = images.Take();
                Assert.Equal(new Rectangle(10, 20, 100, 50), got.Renewal);
                Assert.Equal(new Rectangle(0, 0, 1024, 768), got.Screen);
                Assert.Equal(new Size(100, 50), got.Image.Size);
                AssertAll(got.Image, Red);

                receiver.Dispose();
                senderEvents.Take(c => c == CallbackCause.PEER_CLOSE);
                Assert.False(sender.IsRunning());
            }
        }
    }
}
