using System;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using Quasalia.Komado.KomadoCore;

namespace komado
{
    /// <summary>The codec of an image answer; the same names and values as CodecKind.</summary>
    internal enum CodecType
    {
        /// <summary>
        /// The values are cast from CodecKind, so a cast between the two enums keeps the codec, as
        /// ServeCommands does with command.Codec.
        /// </summary>
        Jpeg = CodecKind.Jpeg,
        Png = CodecKind.Png,
        Bmp = CodecKind.Bmp
    }

    /// <summary>The 32-byte common part of an answer's header, in host byte order.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct HeaderCommon
    {
        public uint signature1;
        public uint headerSize;
        public int version;
        /// <summary>
        /// The uuid takes bytes 12 to 27 of the header, the range Reply leaves unswapped; adding or
        /// moving a field before it moves that range.
        /// </summary>
        public fixed byte uuid[16];
        public uint dataKind;
    }

    /// <summary>The 72-byte header of an image answer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ImageTransferHeader
    {
        public HeaderCommon common;
        /// <summary>
        /// After the 32 common bytes come ten 4-byte fields: 32 + 40 = 72.
        /// </summary>
        public uint sequence;
        public uint encodeType;
        public int left;
        public int top;
        public int right;
        public int bottom;
        public uint headerByteSize;
        public uint dataByteSize;
        public int offsetWidth;
        public int offsetHeight;
    }

    /// <summary>The 40-byte header of an error answer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ErrorHeader
    {
        public HeaderCommon common;
        public uint errorCode1;
        public uint errorCode2;
    }

    /// <summary>One GET a sender received, and the way to answer on its connection.</summary>
    internal unsafe struct ISenderArguments
    {
        public Rectangle rect;
        public CodecType codec;
        private IntPtr m_connection; // GCHandle of the connection's stream

        public ISenderArguments(Rectangle rect, CodecType codec, IntPtr connection)
        {
            this.rect = rect;
            this.codec = codec;
            this.m_connection = connection;
        }

        /// <summary>Sends the answer: a header in host byte order, then its data, nSize bytes in all.</summary>
        public void Reply(HeaderCommon* packet, int nSize)
        {
            // nSize must be at least headerSize, or BitConverter reads past the copied bytes and
            // throws.
            byte[] bytes = new byte[nSize];
            Marshal.Copy((IntPtr)packet, bytes, 0, nSize);
            // Every 4-byte word of the header is swapped except the uuid's; the data after
            // headerSize is sent as it is. A 72-byte image header has 18 words and swaps 14; a
            // 40-byte error header swaps 6.
            for (int i = 0; i < packet->headerSize; i += 4)
            {
                if (i < 12 || i >= 28) // the uuid's 16 bytes stay as they are
                {
                    int value = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(bytes, i));
                    BitConverter.GetBytes(value).CopyTo(bytes, i);
                }
            }
            ((System.IO.Stream)GCHandle.FromIntPtr(m_connection).Target).Write(bytes, 0, nSize);
        }
    }

    /// <summary>One image answer a receiver received: its header and its data.</summary>
    internal unsafe struct IReceiverArguments
    {
        private IntPtr m_header; // GCHandle of the IKmdTcpImagePacket
        public byte* data;

        public IReceiverArguments(IntPtr header, byte* data)
        {
            this.m_header = header;
            this.data = data;
        }

        public IKmdTcpImagePacket Header
        {
            // Valid only while OnPacket runs: ServeAnswers frees this handle and unpins data as
            // soon as the call returns.
            get { return (IKmdTcpImagePacket)GCHandle.FromIntPtr(m_header).Target; }
        }
    }
}
