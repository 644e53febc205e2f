/*
 * Builds a sender that connects to a listening receiver at an address and port, takes its commands
 * through a listener wrapper, and releases the native parts in reverse order.
 */
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	internal unsafe partial class DisplayClientSender
	{
		public DisplayClientSender(string address, int port, Signature sign)
		{
			m_strAddress = address;
			m_nPort = port;
			m_senderImpl = new SenderImplement(sign);
			// The wrapper comes before the client, which is created with it.
			m_pListener = WrapSenderClientListener.Create(this);
			m_pSenderClient = komado.KmdSenderClient.Create(m_pListener, m_strAddress, m_nPort);
			// The connect starts only after the SenderImplement and every other field are set.
			m_pSenderClient->Start();
		}

		protected virtual void raise_CallbackEvent(bool bSuccess, CallbackCause cause, string message)
		{
			KomadoCallbackHandler eventHandler = CallbackEvent_Event;
			if (eventHandler != null)
			{
				eventHandler(bSuccess, cause, message);
			}
		}

		private void ReleaseResources()
		{
			// A repeated call returns here, so nothing is destroyed twice.
			if (m_pSenderClient == null)
			{
				return;
			}
			// The worker is closed before the wrapper's handle is freed.
			komado.KmdSenderClient.Destroy(m_pSenderClient);
			m_pSenderClient = null;
			WrapSenderClientListener.Destroy(m_pListener);
			m_senderImpl.Dispose();
		}
	}
}
