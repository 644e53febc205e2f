/*
 * Factory that exposes the reflector server and beacon sender only through their IReflector and
 * IBeacon interfaces.
 */
using System;
using Quasalia.Komado.ReflectorCore;
using Quasalia.Komado.KomadoCore;


namespace Quasalia.Komado.KomadoReflector
{
    public static class Manager
    {  
        public static IReflector MakeReflectorServer()
        {
            return new ReflectorTcpServer();
        }

        public static IBeacon MakeSenderBeacon(int port, Guid uuid)
        {
            return new BeaconSender(port, uuid);
        }
    }
}
