/*
 * Builds a receiver that connects to an address and port, routes the network layer's events back
 * to this object through a listener wrapper, and releases the native parts in reverse order.
 */
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	internal unsafe partial class DisplayClientReceiver
	{
		public DisplayClientReceiver(string address, int port, Signature sign)
		{
			m_address = address;
			m_nPort = port;
			m_listener = this;
			// The wrapper must exist before the client, because the client is created with it.
			m_pListener = WrapReceiverClientListener.Create(m_listener);
			m_pReceiverClient = komado.KmdReceiverClient.Create(m_pListener, m_address, m_nPort);
			// The cast holds because KmdReceiverClient begins with its IKmdReceiver.
			m_receiverImplement = new ReceiverImplement((komado.IKmdReceiver*)m_pReceiverClient, sign);
			// Start comes last, once every field the events touch is set.
			m_pReceiverClient->receiver.Start();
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
			// A second call finds the pointer null and returns, so the release runs once.
			if (m_pReceiverClient == null)
			{
				return;
			}
			// Destroying the client first marks its worker closed, so connections that end later
			// raise no OnClose through the listener freed next.
			komado.KmdReceiverClient.Destroy(m_pReceiverClient);
			m_pReceiverClient = null;
			WrapReceiverClientListener.Destroy(m_pListener);
			m_receiverImplement.Dispose();
		}
	}
}
