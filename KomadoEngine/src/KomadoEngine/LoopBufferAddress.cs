/*
 * Hands out endpoints that cycle endlessly over a list of addresses, each paired with one fixed
 * port. Each Next returns the following entry.
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.Net.Sockets;

namespace Quasalia.Komado.KomadoEngine
{
    class LoopBufferAddress
    {
        private int n;
        private int port;
        IList<IPAddress> address;

        public LoopBufferAddress( IList<IPAddress> adr, int p )
        {
            n = 0;
            port = p;
            address = adr;
        }

        public IPEndPoint Next()
        {
            // An empty list makes the indexer throw. With 3 addresses, successive calls use
            // indexes 0, 1, 2, 0 and so on.
            IPAddress a = address[n];
            ++n;
            if( n >= address.Count )
                n = 0;
            return new IPEndPoint( a, port );
        }
    }
}
