/*
 * Small helpers: mapping a wire codec to an ImageFormat, converting a uuid to and from its 16
 * bytes, and comparing byte arrays by content.
 */
using System;
using System.Drawing.Imaging;

namespace Quasalia.Komado.KomadoEngine
{
    internal static class Codec
    {
        public static ImageFormat GetKindOfCodec(komado.CodecType codec)
        {
            switch (codec)
            {
                case komado.CodecType.Jpeg:
                    return ImageFormat.Jpeg;
                case komado.CodecType.Bmp:
                    return ImageFormat.Bmp;
                // Png covers Png itself and any value outside the three names.
                default:
                    return ImageFormat.Png;
            }
        }
    }

    /// <summary>A uuid on the wire: its 16 bytes in Guid.ToByteArray order.</summary>
    internal static class UuidUtility
    {
        public static byte[] Uuid2Array(Guid uuid)
        {
            return uuid.ToByteArray();
        }

        /// <summary>
        /// bytes must hold exactly 16 items, or the Guid constructor throws; Uuid2Array output
        /// round-trips unchanged.
        /// </summary>
        public static Guid Array2Uuid(byte[] bytes)
        {
            return new Guid(bytes);
        }
    }

    internal static class ArrayUtil
    {
        public static bool IsEqualBytes(byte[] left, byte[] right)
        {
            // A null argument throws here. Two empty arrays compare equal.
            if (left.Length != right.Length)
                return false;
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                    return false;
            }
            return true;
        }
    }
}
