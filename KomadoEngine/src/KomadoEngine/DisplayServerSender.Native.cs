/*
 * Builds a sender that listens on an endpoint for up to a given number of receivers, answers their
 * commands through SenderImplement, and releases the native parts in reverse order.
 */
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
            // nMaxClients must be above zero: the worker listens only then, and with 0 it would
            // instead connect to ep as a client.
            m_nMaxClients = nMaxClients;
            m_senderImpl = new SenderImplement(sign);
            m_pListener = WrapSenderServerListener.Create(this);
            m_pSenderServer = KmdSenderServer.Create(m_pListener, m_ep, m_nMaxClients);
            m_pSenderServer->Start();
        }

        protected virtual void raise_CallbackEvent(bool bSuccess, CallbackCause cause, string message)
        {
            // The local copy of m_callback keeps a concurrent change from nulling the delegate
            // between the check and the call.
            KomadoCallbackHandler eventHandler = m_callback;
            if (null != eventHandler)
                eventHandler(bSuccess, cause, message);
        }

        private void ReleaseResources()
        {
            // A repeated call returns here.
            if (null == m_pSenderServer)
                return;
            // The worker is closed before the wrapper's handle is freed, so its threads stop
            // reporting first.
            KmdSenderServer.Destroy(m_pSenderServer);
            m_pSenderServer = null;
            WrapSenderServerListener.Destroy(m_pListener);
            m_senderImpl.Dispose();
        }
    }
}
