/*
 * Parameterless exception thrown by the engine for rejected input, such as an unparseable packet
 * or an empty UUID.
 */
using System;

namespace Quasalia.Komado.KomadoEngine
{
    public class KomadoEngineException : ApplicationException
    {
        public KomadoEngineException()
        {
        }
    }
}
