using System.Net;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	internal unsafe partial class DisplayServerReceiver
	{
		public DisplayServerReceiver(IPEndPoint ep, Signature sign)
		{
			m_ep = ep;
			m_pListener = WrapReceiverServerListener.Create(this);
			m_pRecieverServer = komado.KmdReceiverServer.Create(m_pListener, m_ep);
			m_receiverImpl = new ReceiverImplement((komado.IKmdReceiver*)m_pRecieverServer, sign);
			m_pRecieverServer->receiver.Start();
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
			if (m_pRecieverServer == null)
			{
				return;
			}
			komado.KmdReceiverServer.Destroy(m_pRecieverServer);
			m_pRecieverServer = null;
			WrapReceiverServerListener.Destroy(m_pListener);
			m_receiverImpl.Dispose();
		}
	}
}
