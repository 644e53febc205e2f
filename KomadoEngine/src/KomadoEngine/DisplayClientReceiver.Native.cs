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
			m_plistener = WrapReceiverClientListener.Create(m_listener);
			m_pReceiverClient = komado.KmdReceiverClient.Create(m_plistener, m_address, m_nPort);
			m_receiverImplement = new ReceiverImplement((komado.IKmdReceiver*)m_pReceiverClient, sign);
			m_pReceiverClient->receiver.Start();
		}

		protected virtual void raise_CallbackEvent(bool value0, CallbackCause value1, string value2)
		{
			KomadoCallbackHandler eventHandlerTemp = CallbackEvent_Event;
			if (eventHandlerTemp != null)
			{
				eventHandlerTemp(value0, value1, value2);
			}
		}

		private void this_Dispose()
		{
			if (m_pReceiverClient == null)
			{
				return;
			}
			komado.KmdReceiverClient.Destroy(m_pReceiverClient);
			m_pReceiverClient = null;
			WrapReceiverClientListener.Destroy(m_plistener);
			m_receiverImplement.Dispose();
		}
	}
}
