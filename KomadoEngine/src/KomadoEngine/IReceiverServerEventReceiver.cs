/*
 * Callbacks a receiver gets as a TCP server: packets, accepted peer, and peer close.
 */
using komado;

namespace Quasalia.Komado.KomadoEngine
{
    unsafe interface IReceiverServerEventReceiver
    {
        bool OnReceive(IReceiverArguments* packet);
        bool OnTcpServerAccept(sockaddr_in* addr);
        void OnTcpServerPeerClose(); 
    }
}
