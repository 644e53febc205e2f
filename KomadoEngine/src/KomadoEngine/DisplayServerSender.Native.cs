using System.Net;
using Quasalia.Komado.KomadoCore;
using komado;

namespace Quasalia.Komado.KomadoEngine
{
    unsafe partial class DisplayServerSender
    {
        public DisplayServerSender(IPEndPoint ep, Signature sign, int nMaxClients)
        {
            m_ep = ep;
            m_nMaxClients = nMaxClients;
            m_senderImpl = new SenderImplement(sign);
            m_pListener = WrapSenderServerListener.Create(this);
            m_pSenderServer = KmdSenderServer.Create(m_pListener, m_ep, m_nMaxClients);
            m_pSenderServer->Start();
        }

        protected virtual void raise_CallbackEvent(bool value0, CallbackCause value1, string value2)
        {
            KomadoCallbackHandler eventHandler = m_callback;
            if (null != eventHandler)
                eventHandler(value0, value1, value2);
        }

        private void destruct_Native()
        {
            if (null == m_pSenderServer)
                return;
            KmdSenderServer.Destroy(m_pSenderServer);
            m_pSenderServer = null;
            WrapSenderServerListener.Destroy(m_pListener);
            m_senderImpl.Dispose();
        }
    }
}
