/*
 * Copies what a TCP stream delivers into bufferStream through tmpBuffer until a read throws, and
 * returns the bytes appended; e.g. reads of 100 and 40 bytes followed by an IOException return
 * 140.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace Quasalia.Komado.KomadoReflector
{
    static class Utilities
    {
        #region Continue reading to the end.

        public static int ContinueTcpRead(NetworkStream tcpStream, Stream bufferStream, byte[] tmpBuffer)
        {
            long startPosition = bufferStream.Position;

            int recv = 0;
            try
            {
                recv = tcpStream.Read(tmpBuffer, 0, tmpBuffer.Length);
                // A zero-byte read means the peer closed the connection, so -1 is returned even if
                // earlier chunks were already written.
                if (recv == 0)
                {
                    return (-1);
                }
            }
            catch (IOException)
            {
                recv = 0;
            }

            while (recv > 0)
            {
                bufferStream.Write(tmpBuffer, 0, recv);

                try
                {

                    recv = tcpStream.Read(tmpBuffer, 0, tmpBuffer.Length);
                    if (recv == 0)
                    {
                        return (-1);
                    }
                }
                catch (Exception)
                {
                    recv = 0;
                }
            }

            long endPosition = bufferStream.Position;
            return ((int)(endPosition - startPosition));
        }
        #endregion
    }
}
