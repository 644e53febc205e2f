/*
 * Callbacks a sender gets as a TCP client: commands, connection outcome with error code, and
 * close.
 */
using komado;

namespace Quasalia.Komado.KomadoEngine
{
    unsafe interface ISenderClientEventReceiver
    {
        bool OnCommand(ISenderArguments* pCommand);
        bool OnTcpClientConnect( sockaddr_in* addr, bool bSuccess, uint dwErrorCode);
        bool OnTcpClientClose();
    }
}
