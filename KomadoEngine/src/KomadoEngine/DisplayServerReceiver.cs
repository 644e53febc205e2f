/*
 * Server-side receiving end: it forwards image requests to a ReceiverImplement and turns accepted
 * connections, received packets and peer closes into CallbackEvent and ReceiveImageEvent. Unlike
 * the client receiver, OnReceive raises the image event for every packet, including one whose
 * renewal rectangle is empty. Before that it raises SCREEN_CHANGE whenever the screen rectangle
 * differs from the last one seen. An accepted peer always counts as success: the running flag is
 * set and CONNECT is raised. A peer close raises PEER_CLOSE and then clears the flag.
 */
using System;
using System.Drawing;
using System.Net;
using System.Runtime.CompilerServices;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	/// <summary>
	/// Summary description for DisplayServerReceiver.
	/// </summary>
	internal partial class DisplayServerReceiver : IAntennaReceiver, IReceiverServerEventReceiver, IDisposable
	{
		#region IAntennaReceiver implementation

		public virtual bool IsRunning()
		{
			return m_receiverImpl.IsRunning();
		}

		/// <summary>
		/// Display a specified rectangle area image.
		/// </summary>
		/// <param name="rect">The rectangle area.</param>
		/// <param name="codec">The codec kind.</param>
		public virtual void RequireImage(Rectangle rect, CodecKind codec)
		{
			m_receiverImpl.Require(rect, codec);
		}

		#endregion

		#region Events

		public virtual event KomadoCallbackHandler CallbackEvent
		{
			// Synchronized accessors serialize delegate combination per instance, so no handler is
			// lost under concurrent subscription.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				CallbackEvent_Event = (KomadoCallbackHandler)Delegate.Combine(CallbackEvent_Event, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				CallbackEvent_Event = (KomadoCallbackHandler)Delegate.Remove(CallbackEvent_Event, value);
			}
		}

		public virtual event ReceiveImageHandler ReceiveImageEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				ReceiveImageEvent_Event = (ReceiveImageHandler)Delegate.Combine(ReceiveImageEvent_Event, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				ReceiveImageEvent_Event = (ReceiveImageHandler)Delegate.Remove(ReceiveImageEvent_Event, value);
			}
		}

		protected virtual void raise_ReceiveImageEvent(Image image, Rectangle renewalRect, Rectangle screenRect)
		{
			// The local copy keeps the null check and the call on the same delegate even if a
			// handler is removed meanwhile.
			ReceiveImageHandler eventHandler = ReceiveImageEvent_Event;
			if (eventHandler != null)
			{
				eventHandler(image, renewalRect, screenRect);
			}

		}
		#endregion

		#region IReceiverServerEventReceiver implementation
		public virtual unsafe bool OnReceive(komado.IReceiverArguments* packet)
		{
			DecompressedImage info = m_receiverImpl.Decompress(packet);

			//<<SCREEN CHANGE EVENT>> 
			if (!(m_prevScreenRectangle.Equals(info.ScreenRect))){
				// With m_prevScreenRectangle starting at Rectangle.Empty, the first packet raises
				// SCREEN_CHANGE unless its screen size is 0 by 0.
				raise_CallbackEvent(true, CallbackCause.SCREEN_CHANGE, "対象ディスプレイ変更");
			}
			// Remembered after the comparison, so the next packet is compared with this one.
			m_prevScreenRectangle = info.ScreenRect;

			raise_ReceiveImageEvent(info.Image, info.RenewalRect, info.ScreenRect);

			return true;
		}

		/// <summary>
		/// Called when the server accepts a client connection.
		/// </summary>
		/// <param name="addr">The peer address.</param>
		public virtual unsafe bool OnTcpServerAccept(sockaddr_in* addr)
		{
			//<<CONNECT EVENT>> 
			m_receiverImpl.SetRunningMode(true);
			// The flag is set before CONNECT is raised, so IsRunning reads true inside the
			// handler.
			raise_CallbackEvent(true, CallbackCause.CONNECT, "接続完了");

			return true;
		}

		public virtual void OnTcpServerPeerClose()
		{
			//<<PEER CLOSE EVENT>> 
			raise_CallbackEvent(true, CallbackCause.PEER_CLOSE, "切断完了");			
			m_receiverImpl.SetRunningMode(false);
		}
		#endregion

		private KomadoCallbackHandler CallbackEvent_Event;

		private ReceiveImageHandler ReceiveImageEvent_Event;

		private unsafe komado.KmdReceiverServer* m_pReceiverServer;

		private unsafe WrapReceiverServerListener* m_pListener;

		private ImageDecompressor m_imageDecompressor;

		private ReceiverImplement m_receiverImpl;

		private Rectangle m_prevScreenRectangle;

		private IPEndPoint m_ep;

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
