/*
 * Copies nSize bytes from an unmanaged buffer into a managed array and lets GDI+ detect the image
 * format through Image.FromStream. The codec argument is not consulted.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Quasalia.Komado.KomadoEngine
{
    /// <summary>圧縮されたイメージを伸展するクラスです。</summary>
    internal class ImageDecompressor
    {
        /// <summary>
        /// コーデックと圧縮データの領域とサイズを与えて、イメージオブジェクトを返します
        /// </summary>
        public unsafe Image Decompress(komado.CodecType codec, byte* pData, int nSize)
        {
            byte[] imageBytes = new byte[nSize];
            MemoryStream ms = null;
            // pData must point at nSize readable bytes. A negative nSize already fails at the
            // array allocation above.
            Marshal.Copy(new IntPtr(pData), imageBytes, 0, nSize);

            try
            {
                ms = new MemoryStream(imageBytes);
                Image image = Image.FromStream(ms);
                // Image.FromStream needs its stream to stay open for the Image's lifetime. Nulling
                // ms keeps the finally block from closing it on success, while a failed decode
                // still disposes it.
                ms = null; // イメージが生きている間はストリームを開いたままにする
                return (image);
            }
            finally
            {
                if (null != ms)
                    ms.Dispose();
                imageBytes = null;
            }
        }
    }
}
