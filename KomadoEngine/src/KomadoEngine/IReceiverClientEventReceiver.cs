/*
 * Callbacks a receiver gets as a TCP client: packets, connection outcome with error code, and
 * close.
 */
using komado;

namespace Quasalia.Komado.KomadoEngine
{
    unsafe interface IReceiverClientEventReceiver
    {
        bool OnReceive(IReceiverArguments* packet);
        bool OnTcpClientConnect(sockaddr_in* addr, bool bSuccess, uint dwErrorCode);
        bool OnTcpClientClose();
    }
}
