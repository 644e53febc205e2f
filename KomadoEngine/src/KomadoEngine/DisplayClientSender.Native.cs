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
			m_pListener = WrapSenderClientListener.Create(this);
			m_pSenderClient = komado.KmdSenderClient.Create(m_pListener, m_strAddress, m_nPort);
			m_pSenderClient->Start();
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
			if (m_pSenderClient == null)
			{
				return;
			}
			komado.KmdSenderClient.Destroy(m_pSenderClient);
			m_pSenderClient = null;
			WrapSenderClientListener.Destroy(m_pListener);
			m_senderImpl.Dispose();
		}
	}
}
