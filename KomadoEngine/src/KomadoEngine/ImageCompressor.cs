/*
 * Encodes a captured bitmap into a byte buffer for transfer. ImageCompressor.Convert saves the
 * bitmap into a MemoryStream in the format that Codec maps from the requested codec type, adding
 * the stored quality only for JPEG. It then wraps the stream's buffer in a CompressedImage, which
 * a caller copies into unmanaged memory.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	internal class CompressedImage: IDisposable
	{
		int m_nSize;
		byte[] m_data;
		komado.CodecType m_encode;

		public CompressedImage(komado.CodecType ct, int size, byte[] data)
		{
			m_nSize = size;
			m_data = data;
			m_encode = ct;
		}

		public int Size
		{
			get
			{
				return m_nSize;
			}
		}

		public komado.CodecType CodecKind
		{
			get
			{
				return m_encode;
			}
		}

		public  unsafe void Copy(byte* pDst, int nSize)
		{
			IntPtr dst = new IntPtr(pDst);
			// GetBuffer can return a buffer longer than the stream, so only the m_nSize bytes
			// recorded from stream.Length are copied; the destination must hold at least Size
			// bytes.
			Marshal.Copy(m_data, 0, dst, m_nSize);
		}
		private void ReleaseResources()
		{
			m_data = null;
		}

		protected virtual void Dispose(bool b)
		{
			if (b)
			{
				ReleaseResources();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	}

    internal class ImageCompressor{

	    private int m_nQuality = 95;

	    public ImageCompressor()
		{
		}

		public CompressedImage Convert(Bitmap srcBitmap, komado.CodecType encode)
		{
			EncoderParameters param = null;
			MemoryStream stream = new MemoryStream();
			ImageFormat format = Codec.GetKindOfCodec(encode);

			if (format.Equals(ImageFormat.Jpeg))
			{
				param = new EncoderParameters(1);
				param.Param[0] = new EncoderParameter(Encoder.Quality, (long)m_nQuality);
			}

			//　イメージフォーマットが一致するコーデックを指定する.
			if (null != param){
				srcBitmap.Save(stream, GetEncoder(format), param);
			}else{
				srcBitmap.Save(stream, format);
			}
			return new CompressedImage(encode, (int)stream.Length, stream.GetBuffer());
		}

		public virtual int Quality
		{
			get
			{
				return m_nQuality;
			}

			set
			{
				// Clamps to 0–100, e.g. 120 becomes 100 and -3 becomes 0, so the JPEG quality
				// parameter stays in range.
				value = (value < 0) ? 0 : value;
				value = (value > 100) ? 100 : value;
				m_nQuality = value;		
			}
		}

		/// <summary>
		/// イメージフォーマットが一致するコーデックを探す.
		/// </summary>
		/// <param name="format">イメージフォーマット</param>
		private ImageCodecInfo GetEncoder(ImageFormat format)
		{
			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

			foreach(ImageCodecInfo codec in codecs)
			{
				if(codec.FormatID == format.Guid)
				{
					return codec;
				}
			}

			return null;
		}
    }
}
