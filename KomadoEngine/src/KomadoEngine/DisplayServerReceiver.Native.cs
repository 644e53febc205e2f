/*
 * Builds a receiver that listens on an endpoint for a sender and takes its answers. The server is
 * created with a limit of one, so a second sender is turned away while one is connected.
 */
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
			m_pReceiverServer = komado.KmdReceiverServer.Create(m_pListener, m_ep);
			// The cast holds because KmdReceiverServer begins with its IKmdReceiver.
			m_receiverImpl = new ReceiverImplement((komado.IKmdReceiver*)m_pReceiverServer, sign);
			// Listening starts last, after the ReceiverImplement exists.
			m_pReceiverServer->receiver.Start();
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
			// Guards against a repeated release.
			if (m_pReceiverServer == null)
			{
				return;
			}
			// Closing the worker first keeps its connections from raising events through the
			// wrapper freed next.
			komado.KmdReceiverServer.Destroy(m_pReceiverServer);
			m_pReceiverServer = null;
			WrapReceiverServerListener.Destroy(m_pListener);
			m_receiverImpl.Dispose();
		}
	}
}
