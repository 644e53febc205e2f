/*
 * Test helpers shared by the test classes. An inbox gathers values raised on other threads and
 * waits for them against a deadline, and watchers route antenna events into such inboxes. A yeller
 * repeats a UDP datagram until a beacon reacts, and a raw TCP peer writes commands and reads whole
 * answers. A form of one colour runs on its own UI thread. Tests in the assembly run one at a
 * time, as they share fixed ports, static events and the screen.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Quasalia.Komado.KomadoCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Komado.Tests
{
    /// <summary>Collects what arrives on other threads and waits for it.</summary>
    class Inbox<T>
    {
        readonly BlockingCollection<T> items = new BlockingCollection<T>();

        public void Add(T item) { items.Add(item); }

        /// <summary>
        /// Items that fail wanted are dropped, not kept for a later Take. Each wait is what remains
        /// of the deadline, clamped at zero, so one immediate TryTake still runs once the deadline
        /// has passed before TimeoutException.
        /// </summary>
        public T Take(Func<T, bool> wanted, int seconds = 10)
        {
            T item;
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (items.TryTake(out item, Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds)))
                if (wanted(item)) return item;
            throw new TimeoutException("nothing wanted arrived");
        }

        public T Take(int seconds = 10) { return Take(x => true, seconds); }

        public bool IsEmptyFor(int milliseconds)
        {
            T item;
            // An item that does arrive is removed and lost, and the method returns false.
            return !items.TryTake(out item, milliseconds);
        }
    }

    class Received
    {
        public Bitmap Image;
        public Rectangle Renewal, Screen;
    }

    static class Watch
    {
        /// <summary>Waits until the condition holds: an antenna raises PEER_CLOSE before IsRunning turns false.</summary>
        public static void Until(Func<bool> condition)
        {
            // The condition is checked up to 100 times 100 ms apart, about ten seconds, before the
            // assertion fails.
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 100, "the condition never held");
                Thread.Sleep(100);
            }
        }

        public static Inbox<CallbackCause> Callbacks(IAntennaSender sender)
        {
            var inbox = new Inbox<CallbackCause>();
            sender.CallbackEvent += (ok, cause, message) => inbox.Add(cause);
            return inbox;
        }

        public static Inbox<CallbackCause> Callbacks(IAntennaReceiver receiver)
        {
            var inbox = new Inbox<CallbackCause>();
            receiver.CallbackEvent += (ok, cause, message) => inbox.Add(cause);
            return inbox;
        }

        public static Inbox<Received> Images(IAntennaReceiver receiver)
        {
            var inbox = new Inbox<Received>();
            receiver.ReceiveImageEvent += (image, renewal, screen) =>
                inbox.Add(new Received { Image = new Bitmap(image), Renewal = renewal, Screen = screen });
            return inbox;
        }
    }

    static class Yell
    {
        public static byte[] Datagram(string magic)
        {
            // The datagram is 28 bytes: four magic characters, then two big-endian words holding
            // 28 (the datagram's own length) and 100, then a random 16-byte UUID.
            var stream = new MemoryStream();
            stream.Write(Encoding.ASCII.GetBytes(magic), 0, 4);
            stream.Write(new byte[] { 0, 0, 0, 28, 0, 0, 0, 100 }, 0, 8);
            stream.Write(Guid.NewGuid().ToByteArray(), 0, 16);
            return stream.ToArray();
        }

        /// <summary>Sends the datagram (after a stranger one, if given) to the beacon on port until it tells of something:
        /// then it has bound its port.</summary>
        public static T Until<T>(UdpClient yeller, byte[] datagram, int port, Inbox<T> told, byte[] strangerFirst = null)
        {
            // Each round sends and then waits one second. The TimeoutException is rethrown at i ==
            // 20, so after 21 rounds, about 21 seconds.
            for (int i = 0; ; i++)
            {
                if (strangerFirst != null)
                    yeller.Send(strangerFirst, strangerFirst.Length, new IPEndPoint(IPAddress.Loopback, port));
                yeller.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                try { return told.Take(1); }
                catch (TimeoutException) { if (i == 20) throw; }
            }
        }
    }

    /// <summary>A test-side TCP peer that speaks the wire format.</summary>
    sealed class RawPeer : IDisposable
    {
        readonly TcpClient client = new TcpClient();
        readonly NetworkStream stream;

        public RawPeer(int port)
        {
            // The loop's step is the sleep, which runs only after a failed try, because success
            // breaks out. The twentieth failure rethrows.
            for (int tries = 20; ; Thread.Sleep(100)) // a listener may start just after the event that tells of it
            {
                try { client.Connect(IPAddress.Loopback, port); break; }
                catch (SocketException) { if (--tries == 0) throw; }
            }
            stream = client.GetStream();
            // A read that waits over ten seconds throws an IOException instead of hanging the
            // test.
            stream.ReadTimeout = 10000;
        }

        public void Write(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public byte[] Read(int size)
        {
            var buffer = new byte[size];
            // One Read may return fewer bytes than asked, hence the loop. Zero means the peer
            // closed, which surfaces as EndOfStreamException.
            for (int pos = 0, n; pos < size; pos += n)
                if ((n = stream.Read(buffer, pos, size - pos)) == 0) throw new EndOfStreamException();
            return buffer;
        }

        /// <summary>One answer: its header, and the image data read past.</summary>
        public KmdBase ReadAnswer()
        {
            // The first 32 bytes carry HeaderSize, so a 40-byte header needs 8 more bytes before
            // the whole is parsed by its kind. Reading past the image leaves the stream at the
            // next answer.
            var common = Read(32);
            var header = common.Concat(Read((int)KmdBase.FromStream(new MemoryStream(common)).HeaderSize - 32)).ToArray();
            var packet = KmdTcpPacketMaker.FromStream(new MemoryStream(header));
            if (packet is IKmdTcpImagePacket) Read((int)((IKmdTcpImagePacket)packet).ImageSize);
            return packet;
        }

        /// <summary>
        /// This counts bytes received but not yet read; the tests use it to show that nothing was
        /// answered.
        /// </summary>
        public int Available { get { return client.Available; } }

        public void Dispose() { client.Close(); }
    }

    /// <summary>A borderless form of one colour at a set place of the screen, so that captured pixels can be checked.</summary>
    sealed class ColourForm : IDisposable
    {
        Form form;
        readonly Thread thread;

        public ColourForm(Color colour, Rectangle bounds)
        {
            var shown = new ManualResetEvent(false);
            // The form is created and run on a thread of its own, which owns its message loop. The
            // constructor waits up to ten seconds for Shown.
            thread = new Thread(() =>
            {
                form = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = colour, TopMost = true,
                                  StartPosition = FormStartPosition.Manual, Bounds = bounds };
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            thread.Start();
            Assert.True(shown.WaitOne(10000));
            Thread.Sleep(500); // let the X server draw it
        }

        public void Dispose()
        {
            // Close has to run on the form's own thread, so it goes through Invoke. Closing ends
            // Application.Run and so the thread, which Join waits for.
            form.Invoke(new Action(form.Close));
            thread.Join();
        }
    }
}
