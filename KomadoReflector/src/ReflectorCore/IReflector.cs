/*
 * Declares what a relay exposes: its callback shapes, a read-only view of each connected peer, and
 * an interface to start, stop and watch it and list its current peers.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Quasalia.Komado.ReflectorCore
{
    public delegate void ActualEventHandler(IReflector sender, bool success);

    public delegate void ReflectorHandler(IReflector sender, IPeer peer, bool success);

    public interface IPeer
    {
        Guid Uuid { get; }
        IPAddress Address { get; }
    }

    /// <summary>Relays one sender (the actual) to many receivers.</summary>
    public interface IReflector
    {
        /// <summary>
        /// actualEP is the sender to connect to and reflectionPort is where receivers connect. With
        /// a limit of 1, a second receiver's connection is closed at once.
        /// </summary>
        void Start(IPEndPoint actualEP, int reflectionPort, int limit);
        void Stop();

        event ActualEventHandler ActualConnected;
        event ActualEventHandler ActualDisconnected;
        event ReflectorHandler Connected;
        event ReflectorHandler Disconnected;

        IList<IPeer> Peers { get; }
    }
}
