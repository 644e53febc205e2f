/*
 * Runs one round trip on the loopback address. A sender engine serves the primary display, a
 * reflector connects to it and listens on its own port, and a receiver connects to the reflector
 * and asks for an image. One AutoResetEvent paces three waits in turn, each bounded by ten
 * seconds: the reflector's sender connection, the receiver's CONNECT callback, then the first
 * image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Threading;
using Quasalia.Komado.KomadoCore;
using Engine = Quasalia.Komado.KomadoEngine;
using Reflector = Quasalia.Komado.KomadoReflector;

/// <summary>Sends the primary display through a reflector to a receiver, and writes the image it gets as PNG.</summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: KomadoExample OUTPUT.png");
            return 2;
        }
        var senderEP = new IPEndPoint(IPAddress.Loopback, 7623);
        var reflectorEP = new IPEndPoint(IPAddress.Loopback, 7624);
        // An AutoResetEvent clears itself when a wait returns, so each Set releases only the next
        // WaitOne.
        var ready = new AutoResetEvent(false);

        var sender = Engine.Manager.MakeKomadoSender(Engine.NetworkKind.TcpServer, senderEP, Guid.NewGuid(), 1);
        sender.CallbackEvent += (ok, cause, message) => Console.WriteLine("sender: " + cause);
        sender.SelectedDisplay = Engine.Manager.MakeDisplayManager().EnumerateDisplayInfo().First(d => d.IsPrimaryDisplay);

        var reflector = Reflector.Manager.MakeReflectorServer();
        reflector.ActualConnected += (r, ok) => { Console.WriteLine("reflector: sender connected " + ok); ready.Set(); };
        reflector.ActualDisconnected += (r, ok) => Console.WriteLine("reflector: sender disconnected");
        reflector.Connected += (r, peer, ok) => Console.WriteLine("reflector: peer connected from " + peer.Address);
        reflector.Disconnected += (r, peer, ok) => Console.WriteLine("reflector: peer " + peer.Uuid + " disconnected");
        reflector.Start(senderEP, reflectorEP.Port, 4);
        ready.WaitOne(10000);

        var receiver = Engine.Manager.MakeKomadoReceiver(Engine.NetworkKind.TcpClient, reflectorEP, Guid.NewGuid());
        receiver.CallbackEvent += (ok, cause, message) =>
        {
            Console.WriteLine("receiver: " + cause);
            if (cause == CallbackCause.CONNECT) ready.Set();
        };
        receiver.ReceiveImageEvent += (image, renewal, screen) =>
        {
            image.Save(args[0], ImageFormat.Png);
            Console.WriteLine("receiver: image of " + renewal + " written to " + args[0]);
            ready.Set();
        };
        ready.WaitOne(10000);
        receiver.RequireImage(Rectangle.Empty, CodecKind.Png);
        // Only this last wait decides the exit code: 0 when an image arrived in time, 1 otherwise;
        // the first two waits simply go on after their timeout.
        bool received = ready.WaitOne(10000);
        foreach (var peer in reflector.Peers)
        {
            Console.WriteLine("reflector: peer " + peer.Uuid + " at " + peer.Address);
        }

        // The receiver, reflector and sender are shut down in the reverse order of setup, before
        // Engine.Manager.Terminate.
        receiver.Dispose();
        reflector.Stop();
        sender.Dispose();
        Engine.Manager.Terminate();
        return received ? 0 : 1;
    }
}
