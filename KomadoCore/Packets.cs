/*
 * Reads the binary headers that precede answers on the TCP stream. Every header starts with a
 * 32-byte common part checked by KmdBase.ReadCommon. KmdTcpPacketMaker reads that part, then
 * either returns an error packet at once or goes on to read the image fields. It does both through
 * one NetworkOrderReader, so the stream position carries over. Callers tell the two results apart
 * by testing for IKmdTcpImagePacket or IKmdTcpErrorPacket.
 */
using System;
using System.IO;
using System.Net;

namespace Quasalia.Komado.KomadoCore
{
    /// <summary>Reads the big-endian integers of the wire format.</summary>
    internal class NetworkOrderReader
    {
        private BinaryReader reader;

        public NetworkOrderReader(Stream stream)
        {
            this.reader = new BinaryReader(stream);
        }

        public uint ReadUInt32()
        {
            // The signed result is cast back with its bits kept, so values above int.MaxValue,
            // such as the signature words, come out unchanged.
            return (uint)IPAddress.NetworkToHostOrder(reader.ReadInt32());
        }

        public int ReadInt32()
        {
            return IPAddress.NetworkToHostOrder(reader.ReadInt32());
        }

        public Guid ReadUuid()
        {
            // The 16 bytes go to the Guid constructor as they are, in the layout that
            // Guid.ToByteArray writes, with no byte swapping; a stream that ends early gives fewer
            // bytes, and the constructor throws.
            return new Guid(reader.ReadBytes(16));
        }
    }

    public interface IKmdTcpImagePacket
    {
        uint EncodeType { get; }
        int Left { get; }
        int Top { get; }
        int Right { get; }
        int Bottom { get; }
        uint ImageSize { get; }
        int OffsetWidth { get; }
        int OffsetHeight { get; }
    }

    public interface IKmdTcpErrorPacket
    {
    }

    /// <summary>The 32-byte common part of an answer's header.</summary>
    public class KmdBase
    {
        public const uint Signature = 0x6B6D6443; // "kmdC"
        public const uint ImageKind = 0x696D6167; // "imag"
        public const uint ErrorKind = 0x6572726F; // "erro"

        internal uint headerSize;
        internal uint dataKind;

        public uint HeaderSize
        {
            get { return (headerSize); }
        }

        public static KmdBase FromStream(Stream stream)
        {
            var common = new KmdBase();
            common.ReadCommon(new NetworkOrderReader(stream));
            return common;
        }

        /// <summary>
        /// Fields in order are a 4-byte signature, the header size, the version, a 16-byte uuid and
        /// the data kind, which is 4 + 4 + 4 + 16 + 4 = 32 bytes.
        /// </summary>
        internal void ReadCommon(NetworkOrderReader reader)
        {
            if (reader.ReadUInt32() != Signature)
            {
                throw new InvalidDataException("not a Komado header");
            }
            headerSize = reader.ReadUInt32();
            reader.ReadUInt32(); // version
            reader.ReadUuid();
            dataKind = reader.ReadUInt32();
        }
    }

    public static class KmdTcpPacketMaker
    {
        private class ImagePacket : KmdBase, IKmdTcpImagePacket
        {
            public uint EncodeType { get; set; }
            public int Left { get; set; }
            public int Top { get; set; }
            public int Right { get; set; }
            public int Bottom { get; set; }
            public uint ImageSize { get; set; }
            public int OffsetWidth { get; set; }
            public int OffsetHeight { get; set; }
        }

        private class ErrorPacket : KmdBase, IKmdTcpErrorPacket
        {
        }

        /// <summary>Reads a whole header: an image packet or an error packet.</summary>
        public static KmdBase FromStream(Stream stream)
        {
            var reader = new NetworkOrderReader(stream);
            var common = new KmdBase();
            common.ReadCommon(reader);

            if (common.dataKind == KmdBase.ErrorKind)
            {
                // An error header ends after the common part, so only its size and kind are copied
                // into the packet.
                return new ErrorPacket { headerSize = common.headerSize, dataKind = common.dataKind };
            }
            if (common.dataKind != KmdBase.ImageKind)
            {
                throw new InvalidDataException("unknown data kind");
            }

            var packet = new ImagePacket { headerSize = common.headerSize, dataKind = common.dataKind };
            // The image part adds ten 4-byte fields, 40 bytes, so an image header is 72 bytes in
            // all; the sequence and the header byte size are skipped.
            reader.ReadUInt32(); // sequence
            packet.EncodeType = reader.ReadUInt32();
            packet.Left = reader.ReadInt32();
            packet.Top = reader.ReadInt32();
            packet.Right = reader.ReadInt32();
            packet.Bottom = reader.ReadInt32();
            reader.ReadUInt32(); // headerByteSize
            packet.ImageSize = reader.ReadUInt32();
            packet.OffsetWidth = reader.ReadInt32();
            packet.OffsetHeight = reader.ReadInt32();
            return packet;
        }
    }
}
