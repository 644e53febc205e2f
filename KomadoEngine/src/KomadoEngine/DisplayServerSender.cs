/*
 * Serves a display as a TCP-server sender. Display, quality and command calls go straight to a
 * SenderImplement. TCP accept and peer-close events switch its running mode and raise callbacks to
 * subscribers. On accept, running mode is turned on before CONNECT is raised; on peer close,
 * PEER_CLOSE is raised before running mode is turned off. Dispose(true) releases resources and
 * suppresses finalization.
 */
using System;
using System.Collections.Generic;
using Quasalia.Komado.KomadoCore;
using System.Net;
using komado;

namespace Quasalia.Komado.KomadoEngine
{
    unsafe partial class DisplayServerSender : IAntennaSender, ISenderServerEventReceiver, IDisposable
    {
        KomadoCallbackHandler m_callback;
        int m_nMaxClients;
        WrapSenderServerListener* m_pListener;
        KmdSenderServer* m_pSenderServer;
        SenderImplement m_senderImpl;
        IPEndPoint m_ep;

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
                // Every assignment raises SCREEN_CHANGE after the display is stored, even when the
                // new value equals the old one.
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
                m_senderImpl.Quality = value;
            }
        }

        public virtual bool OnCommand(ISenderArguments* pCommand)
        {
            return m_senderImpl.OnCommand(pCommand);
        }

        public virtual bool OnTcpServerAccept(sockaddr_in* addr)
        {
            // No connection is refused: true is returned for every peer, and the address argument
            // is never read.
            m_senderImpl.SetRunningMode(true);
            raise_CallbackEvent(true, CallbackCause.CONNECT, "接続完了");
            return true;
        }

        public virtual void OnTcpServerPeerClose()
        {
            raise_CallbackEvent(true, CallbackCause.PEER_CLOSE, "切断完了");
            m_senderImpl.SetRunningMode(false);
        }

        public virtual event KomadoCallbackHandler CallbackEvent
        {
            // Synchronized locks on the instance, so concurrent add and remove calls cannot lose a
            // handler while the delegate is rebuilt.
            [System.Runtime.CompilerServices.MethodImpl(
                System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                m_callback = (KomadoCallbackHandler)Delegate.Combine(m_callback, value);
            }

            [System.Runtime.CompilerServices.MethodImpl(
                System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                m_callback = (KomadoCallbackHandler)Delegate.Remove(m_callback, value);
            }
        }

        protected virtual void Dispose(bool b)
        {
            // Resources are released only on explicit disposal; a false argument does nothing
            // here.
            if (b)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
