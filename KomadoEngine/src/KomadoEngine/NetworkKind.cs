/*
 * Names the two TCP roles: a listening server or a connecting client.
 */
namespace Quasalia.Komado.KomadoEngine
{
    public enum NetworkKind
    {
        TcpServer,
        TcpClient
    }
}
