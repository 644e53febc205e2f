/*
 * Raises FoundErrorEvent with the cause and the exception, and does nothing when no handler is
 * subscribed.
 */
using System;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
    internal abstract partial class BeaconBase
    {
        protected virtual void raise_FoundErrorEvent( BeaconErrorCause cause, Exception e )
        {
            // The local copy keeps a handler removed between the null check and the call from
            // leaving a null delegate to invoke.
            FoundPointErrorHandler eventHandler = this.FoundErrorEvent;
            if( null != eventHandler )
                eventHandler(cause, e);
        }
    }
}
