/*
 * Sending logic that answers each GET command with a captured, compressed image of the requested
 * area of the selected display, or with an error packet. OnCommand captures through
 * DesktopPhotographer and encodes through ImageCompressor. It then lays out an image header,
 * followed directly by the encoded bytes, in one unmanaged buffer and hands it to the command's
 * Reply. The header helpers fill the common fields first and then the kind-specific ones. The
 * owning sender sets the running flag on connect and clears it on close.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{

	internal class SenderImplement : IDisposable
	{
		private DesktopPhotographer m_photographer;
		private ImageCompressor m_compressor;

		private Display m_captureDisplay;

		private readonly Utils.InterlockedFlag m_running;

		private Signature signature;

		public SenderImplement(Signature sign)
		{
			m_running = new Utils.InterlockedFlag();
			this.signature = sign;
			m_photographer = new DesktopPhotographer();
			m_compressor = new ImageCompressor();
		}

		private void ReleaseResources()
		{
			IDisposable disposable;
			IDisposable iDisposable = m_photographer;
			if (iDisposable != null)
			{
				iDisposable.Dispose();
			}
			disposable = m_compressor as IDisposable;
			if(disposable != null)
			{
				disposable.Dispose();
			}
		}

		public virtual Display Display
		{
			get
			{
				return m_photographer.TargetDisplay;
			}

			set
			{
				m_photographer.TargetDisplay = value;
			}
		}

        public virtual bool IsRunning()
		{
            return m_running.Test();
		}

        public virtual void SetRunningMode(bool b)
		{
            m_running.Set(b);
		}

		public virtual int Quality
		{
			get
			{
				return m_compressor.Quality;
			}
			set
			{
				m_compressor.Quality = value;
			}
		}

		/// <summary>
		/// Answers a GET with the image of the requested area, or with an error when no display is selected or the capture fails.
		/// </summary>
		public unsafe bool OnCommand(komado.ISenderArguments* pCommand)
		{
			// The display is read once, so the capture and the header's size fields refer to the
			// same display even if it is changed meanwhile.
			Display display = Display;
			CaptureImage capture = null;
			try
			{
				if (display != null)
				{
					capture = m_photographer.Capture(pCommand->rect);
				}
			}
			catch (Exception)
			{
				// answered with an error below
			}

			// Both a missing selected display and a failed capture reach here, and each is
			// answered with error codes 1 and 0 while still returning true.
			if (capture == null)
			{
				komado.ErrorHeader error;
				FillHostErrorHeader(&error, 1u, 0u);
				pCommand->Reply((komado.HeaderCommon*)&error, sizeof(komado.ErrorHeader));
				return true;
			}

			using (capture)
			using (CompressedImage compressed = m_compressor.Convert(capture.Image, pCommand->codec))
			{
				// The encoded data is placed right after the header, so the buffer holds the
				// header size plus the encoded length.
				int nSize = sizeof(komado.ImageTransferHeader) + compressed.Size;
				IntPtr buffer = Marshal.AllocHGlobal(nSize);
				try
				{
					komado.ImageTransferHeader* header = (komado.ImageTransferHeader*)buffer;
					FillHostImageHeader(header, display, compressed.CodecKind, capture.ClipRect, compressed.Size);
					compressed.Copy((byte*)(header + 1), compressed.Size);
					pCommand->Reply((komado.HeaderCommon*)header, nSize);
				}
				finally
				{
					// Freed in finally so a failure while filling, copying or replying does not
					// leak the buffer; the capture and encoded image are disposed after the reply.
					Marshal.FreeHGlobal(buffer);
				}
			}
			return true;
		}

		private unsafe void FillCommonHeader(komado.HeaderCommon* common, uint ulHeaderSize, uint ulDataKind)
		{
			byte[] uuid = UuidUtility.Uuid2Array(signature.Uuid);
			common->signature1 = KmdBase.Signature;
			common->headerSize = ulHeaderSize;
			// Major and minor versions pack into one number, e.g. 1.2 becomes 102.
			common->version = signature.MajorVersion * 100 + signature.MinorVersion;
			IntPtr dst = new IntPtr(common->uuid);
			Marshal.Copy(uuid, 0, dst, 16);
			common->dataKind = ulDataKind;
		}

		private unsafe void FillHostImageHeader(komado.ImageTransferHeader* header, Display display, komado.CodecType codecType, Rectangle rect, int nDataSize)
		{
			FillCommonHeader((komado.HeaderCommon*)header, 72u, KmdBase.ImageKind);
			header->sequence = 0;
			header->encodeType = (uint)(codecType);
			// An empty clip rectangle is sent as zero edges with dataByteSize 0, which the
			// receiving side reads back as Rectangle.Empty.
			if (rect.Equals(Rectangle.Empty))  //Nullだった場合は,画面サイズになるように設定する.
			{
				header->left = 0;
				header->top = 0;
				header->right = 0;
				header->bottom = 0;
				header->headerByteSize = 32;
				header->dataByteSize = 0;
			}
			else{
				header->left = rect.Left;
				header->top = rect.Top;
				header->right = rect.Right;
				header->bottom = rect.Bottom;
				header->headerByteSize = 32;
				header->dataByteSize = (uint)(nDataSize);
			}
			header->offsetWidth = display.CurrentResolution.Rect.Width;
			header->offsetHeight = display.CurrentResolution.Rect.Height;
		}

		private unsafe void FillHostErrorHeader(komado.ErrorHeader* header, uint error1, uint error2)
		{
			FillCommonHeader((komado.HeaderCommon*)header, 40u, KmdBase.ErrorKind);
			header->errorCode1 = error1;
			header->errorCode2 = error2;
		}

		protected virtual void Dispose(bool b)
		{
			if(b)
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
}
