/*
 * Receive logic used by the client and server receivers: it sends GET commands through the native
 * receiver, decodes incoming image packets, and keeps an interlocked running flag that the
 * receivers set on connect and clear on close.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	/// <summary>
	/// Summary description for ReceiverImplement.
	/// </summary>
	internal class ReceiverImplement : IDisposable
	{
		private unsafe komado.IKmdReceiver* m_pKmdReceiver;
		private ImageDecompressor m_imageDecompressor;
        private Signature signature;

        private readonly Utils.InterlockedFlag m_running;

		public unsafe ReceiverImplement(komado.IKmdReceiver* pKmdReceiver, Signature sign)
		{
			this.m_pKmdReceiver = pKmdReceiver;
			this.signature = sign;
            m_running = new Utils.InterlockedFlag();
            m_imageDecompressor= new ImageDecompressor();
		}

		private void ReleaseResources()
		{
			IDisposable disposable = m_imageDecompressor as IDisposable;
			if(disposable != null)
			{
				disposable.Dispose();
			}
		}

		public unsafe void Require(Rectangle rect, CodecKind codec)
		{
			// The command carries the signature's UUID with the requested rectangle and codec,
			// serialized by GetCommand.ToBytes.
			m_pKmdReceiver->SendCommand(new GetCommand(signature.Uuid, rect, codec).ToBytes());
		}

		public unsafe DecompressedImage Decompress(komado.IReceiverArguments* packet)
		{
			IKmdTcpImagePacket header = packet->Header;
			Image image = m_imageDecompressor.Decompress((komado.CodecType)header.EncodeType, packet->data, (int)header.ImageSize);
			// The renewal rectangle comes from edges, e.g. left 10, top 20, right 110, bottom 70
			// gives a 100 by 50 area at (10, 20); the screen rectangle is anchored at the origin
			// with the sender's display size.
			return new DecompressedImage(image,
				Rectangle.FromLTRB(header.Left, header.Top, header.Right, header.Bottom),
				new Rectangle(0, 0, header.OffsetWidth, header.OffsetHeight));
		}

        //接続状況を保持するbool。
        public bool IsRunning()
		{
			return m_running.Test();
		}

		public void SetRunningMode(bool b)
		{
            m_running.Set(b);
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
}
