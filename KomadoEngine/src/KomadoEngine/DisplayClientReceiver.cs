/*
 * Client-side receiving end: it forwards image requests to a ReceiverImplement and turns the
 * native receive, connect and close callbacks into CallbackEvent and ReceiveImageEvent. Each
 * received packet is decompressed, and packets with an empty renewal rectangle are dropped. If the
 * screen rectangle differs from the previous packet's, SCREEN_CHANGE is raised before the image
 * event. A successful connect sets the running flag before raising CONNECT. A close raises
 * PEER_CLOSE first and only then clears the flag, so IsRunning reads true inside both handlers.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	/// <summary>
	/// Summary description for DisplayClientReceiver.
	/// </summary>
	internal partial class DisplayClientReceiver : IAntennaReceiver, IReceiverClientEventReceiver, IDisposable
	{
		#region IAntennaReceiver implementation

		public virtual bool IsRunning()
		{
			return m_receiverImplement.IsRunning();
		}

		/// <summary>
		/// Display a specified rectangle area image.
		/// </summary>
		/// <param name="rect">The rectangle area.</param>
		/// <param name="codec">The codec kind.</param>
		public virtual void RequireImage(Rectangle rect, CodecKind codec)
		{
			m_receiverImplement.Require(rect, codec);
		}
		#endregion

		#region Events

		public virtual event KomadoCallbackHandler CallbackEvent
		{
			// Subscribe and unsubscribe lock the instance, so two threads combining delegates at
			// once cannot lose one another's handler.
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
			// Reading the field once into a local keeps a concurrent unsubscribe, landing between
			// the null check and the call, from causing a null reference.
			ReceiveImageHandler eventHandler = ReceiveImageEvent_Event;
			if (eventHandler != null)
			{
				eventHandler(image, renewalRect, screenRect);
			}

		}
		#endregion

		#region IReceiverClientEventReceiver implementation
		public virtual unsafe bool OnReceive(komado.IReceiverArguments* packet)
		{
			DecompressedImage attachDat = m_receiverImplement.Decompress(packet);
			// The sender writes all-zero edges when its clip rectangle is empty, which FromLTRB
			// turns into Rectangle.Empty; such packets raise nothing and leave the remembered
			// screen rectangle untouched.
			if (attachDat.RenewalRect.Equals(Rectangle.Empty) == false)
			{
				//<<SCREEN CHANGE EVENT>> 
				if (!(m_prevScreenRectangle.Equals(attachDat.ScreenRect)))
				{
					// m_prevScreenRectangle starts as Rectangle.Empty, so the first image packet,
					// e.g. with screen 0,0,1024,768, raises SCREEN_CHANGE; later packets with the
					// same size do not.
					raise_CallbackEvent(true, CallbackCause.SCREEN_CHANGE, "対象ディスプレイ変更");
				}
				m_prevScreenRectangle = attachDat.ScreenRect;

				raise_ReceiveImageEvent(attachDat.Image, attachDat.RenewalRect, attachDat.ScreenRect);
			}
			return true;
		}

		/// <summary>
		/// Called when the connection attempt completes.
		/// </summary>
		/// <param name="bSuccess">Result of the connection</param>
		public virtual unsafe bool OnTcpClientConnect(sockaddr_in* addr, bool bSuccess, uint dwErrorCode)
		{	
			if (bSuccess)
			{
				//<<CONNECT EVENT>> 
				m_receiverImplement.SetRunningMode(true);
				raise_CallbackEvent(bSuccess, CallbackCause.CONNECT, "接続完了");
			}else{
				raise_CallbackEvent(bSuccess, CallbackCause.ACTIVE_ERROR, "接続エラー");
			}

			return true;
		}

		public virtual bool OnTcpClientClose()
		{
			//<<PEER CLOSE EVENT>> 
			raise_CallbackEvent(true, CallbackCause.PEER_CLOSE, "切断完了");			
			m_receiverImplement.SetRunningMode(false);

			return true;
		}
		#endregion
		
		private KomadoCallbackHandler CallbackEvent_Event;

		private ReceiveImageHandler ReceiveImageEvent_Event;

		private IReceiverClientEventReceiver m_listener;

		private ReceiverImplement m_receiverImplement;

		private unsafe komado.KmdReceiverClient* m_pReceiverClient;

		private unsafe WrapReceiverClientListener* m_pListener;

		private Rectangle m_prevScreenRectangle;

		private int m_nPort;

		private string m_address;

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
