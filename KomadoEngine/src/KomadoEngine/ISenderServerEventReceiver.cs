/*
 * Callbacks a sender gets as a TCP server; DisplayServerSender implements this set.
 */
using komado;

namespace Quasalia.Komado.KomadoEngine
{
    unsafe interface ISenderServerEventReceiver
    {
        bool OnCommand(ISenderArguments* pCommand);
        bool OnTcpServerAccept(sockaddr_in* addr);
        void OnTcpServerPeerClose();
    }
}
