/*
 * Client-side sending end: it passes each incoming command to a SenderImplement, which captures,
 * compresses and replies, and it reports connection changes through CallbackEvent. The display and
 * quality properties read and write straight through to that SenderImplement, and the compressor
 * clamps quality to 0–100. A successful connect sets the running flag before CONNECT is raised. A
 * failed connect raises ACTIVE_ERROR and leaves the flag as it was. A peer close raises PEER_CLOSE
 * and only then clears the flag.
 */
using System;
using System.Runtime.CompilerServices;
using System.Drawing.Imaging;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	/// <summary>
	/// Summary description for DisplayClientSender.
	/// </summary>
	internal partial class DisplayClientSender : IAntennaSender, ISenderClientEventReceiver, IDisposable
	{
		#region IAntennaSender implementation

		public virtual bool IsRunning()
		{
			return m_senderImpl.IsRunning();
		}

		public virtual Display SelectedDisplay
		{
			get
			{
				return m_senderImpl.Display;
			}
			set
			{
				m_senderImpl.Display = value;
				// SCREEN_CHANGE is raised on every assignment, including null or the display
				// already selected, since no comparison is made.
				raise_CallbackEvent(true, CallbackCause.SCREEN_CHANGE, "対象ディスプレイ変更");
			}
		}

		public virtual int Quality
		{
			get
			{
				return m_senderImpl.Quality;
			}
			set
			{
				// Out-of-range values are clamped downstream, e.g. 150 is stored as 100 and -5 as
				// 0.
				m_senderImpl.Quality = value;
			}
		}
 

		public virtual event KomadoCallbackHandler CallbackEvent
		{
			// Locking the instance keeps concurrent subscribe and unsubscribe calls from
			// overwriting each other's combined delegate.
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
		
		#endregion

		#region ISenderClientEventReceiver

		public virtual unsafe bool OnCommand(komado.ISenderArguments* pCommand)
		{
			return m_senderImpl.OnCommand(pCommand);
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
				m_senderImpl.SetRunningMode(true);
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
			m_senderImpl.SetRunningMode(false);

			return true;
		}
		#endregion
		
		private KomadoCallbackHandler CallbackEvent_Event;

		private unsafe WrapSenderClientListener* m_pListener;

		private unsafe komado.KmdSenderClient* m_pSenderClient;

		private SenderImplement m_senderImpl;

		private string m_strAddress;

		private int m_nPort;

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
