/*
 * Describes how peers on the network are found through beacon datagrams, and the fixed 28-byte
 * wire form of those datagrams. An IBeacon is started with a timeout and reports each found
 * KomadoPoint through its events, or else an error cause with its exception. KmdUdpIamHere parses
 * either a yell or a reply from a stream. It can only be built locally as a reply, stamped with
 * this side's Version and a caller-given uuid.
 */
using System;
using System.IO;
using System.Net;

namespace Quasalia.Komado.KomadoCore
{
    public enum BeaconErrorCause
    {
        ErrorOfReceive,
        Timeout,
        Exception
    }

    public delegate void FoundPointHandler(KomadoPoint point);

    public delegate void FoundPointErrorHandler(BeaconErrorCause cause, Exception e);

    public interface IBeacon
    {
        void Start(int timeout);
        void Stop();

        event FoundPointHandler FoundEvent;
        event FoundPointErrorHandler FoundErrorEvent;
    }

    public class KomadoPoint
    {
        private IPAddress address;

        public KomadoPoint(IPAddress address)
        {
            this.address = address;
        }

        public IPAddress Address
        {
            get { return (address); }
        }
    }

    public static class KomadoSettings
    {
        /// <summary>The port of beacons and of the engine's TCP, as the engine's KOMADO_TCP_PORT resource.</summary>
        public const int DefaultUdpPort = 7623;

        /// <summary>Seconds a yeller is answered after its yell.</summary>
        public const int UdpYellReceiveTimeout = 10;

        /// <summary>"1.0" as major * 100 + minor.</summary>
        internal const uint Version = 100;
    }

    /// <summary>The 28-byte beacon datagram: "KMDa" (yell) or "KMDz" (reply), size, version, uuid.</summary>
    public class KmdUdpIamHere
    {
        public enum Kind
        {
            Yell,
            Reply
        }

        public const int Size = 28;

        private const uint Yell = 0x4B4D4461; // "KMDa"
        private const uint Reply = 0x4B4D447A; // "KMDz"

        private Kind kind;
        private uint version;
        private Guid uuid;

        private KmdUdpIamHere(Kind kind, uint version, Guid uuid)
        {
            this.kind = kind;
            this.version = version;
            this.uuid = uuid;
        }

        public Kind KindIdentity
        {
            get { return (kind); }
        }

        public static KmdUdpIamHere MakeReply(Guid uuid)
        {
            return new KmdUdpIamHere(Kind.Reply, KomadoSettings.Version, uuid);
        }

        public static KmdUdpIamHere FromStream(Stream stream)
        {
            var reader = new NetworkOrderReader(stream);
            uint magic = reader.ReadUInt32();
            // Any other leading word rejects the datagram before more bytes are read.
            if (magic != Yell && magic != Reply)
            {
                throw new InvalidDataException("not a beacon datagram");
            }
            // The size field is read only to move past it; its value is not checked against Size.
            reader.ReadUInt32();
            uint version = reader.ReadUInt32();
            return new KmdUdpIamHere(magic == Yell ? Kind.Yell : Kind.Reply, version, reader.ReadUuid());
        }

        public void WriteStream(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            // Each integer is swapped to network order before BinaryWriter writes it, so on a
            // little-endian host the fields go out big-endian and match NetworkOrderReader; the 28
            // bytes are 4 of magic, 4 of size, 4 of version and 16 of uuid.
            writer.Write(IPAddress.HostToNetworkOrder((int)(kind == Kind.Yell ? Yell : Reply)));
            writer.Write(IPAddress.HostToNetworkOrder(Size));
            writer.Write(IPAddress.HostToNetworkOrder((int)version));
            writer.Write(uuid.ToByteArray());
            // Flushing instead of disposing keeps the caller's stream open, since disposing a
            // BinaryWriter closes the stream beneath it.
            writer.Flush();
        }
    }
}
