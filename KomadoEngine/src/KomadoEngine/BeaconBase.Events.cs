using System;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
    internal abstract partial class BeaconBase
    {
        protected virtual void raise_FoundErrorEvent( BeaconErrorCause value0, Exception value1 )
        {
            FoundPointErrorHandler eventHandler = null;
            eventHandler = this.FoundErrorEvent;
            if( null != eventHandler )
                eventHandler(value0, value1);
        }
    }
}
