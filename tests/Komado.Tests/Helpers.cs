using System;
using System.Collections.Concurrent;
using System.Drawing;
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

    /// <summary>A borderless form of one colour at a set place of the screen, so that captured pixels can be checked.</summary>
    sealed class ColourForm : IDisposable
    {
        Form form;
        readonly Thread thread;

        public ColourForm(Color colour, Rectangle bounds)
        {
            var shown = new ManualResetEvent(false);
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
            form.Invoke(new Action(form.Close));
            thread.Join();
        }
    }
}
