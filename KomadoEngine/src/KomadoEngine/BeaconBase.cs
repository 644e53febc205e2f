/*
 * Runs a subclass's Run loop on its own worker thread and controls it through the shared
 * continueFlag. Start sets the flag and Stop clears it, and subclasses poll the flag to decide
 * when to leave their loops. Subclasses also get a stopwatch, where ResetTimer and CheckToExpire
 * measure against the Timeout given to Start. Outgoing packets are stamped with this beacon's
 * Signature, and incoming datagrams are decoded to null when they don't parse. Dispose stops the
 * worker through Stop.
 */
using System;
using System.Threading;
using System.Resources;
using System.Net.Sockets;
using Quasalia.Komado.KomadoCore;
using System.Management;
using Quasalia.Komado.KomadoEngine.Utils;

namespace Quasalia.Komado.KomadoEngine
{
    /// <summary>全てのビーコンのスーパクラスです。</summary>
    internal abstract partial class BeaconBase : IBeacon, IDisposable
	{
		//========================================================
		/// <summary>データメンバー</summary>
		//========================================================
        protected readonly InterlockedFlag continueFlag = new InterlockedFlag(false);
        protected Signature signature;
		private Thread    workerThread    = null;
        private int       timeout;
		private int       udpPort;
		private DateTime  beginTime;
        //--------------------------------------------------------

		//========================================================
		/// <summary>コンストラクタ・デストラクタ</summary>
		//========================================================
        public BeaconBase( int port, Signature sign )
        {
            signature = sign;
            udpPort = port;
            // A port of 0 is replaced by the integer resource under the key shown.
            if( 0 == port )
                udpPort = ResourceLoader.GetInstance().GetInt( "KOMADO_TCP_PORT" );
        }
		//--------------------------------------------------------

		//========================================================
		/// <summary>privateメソッド</summary>
		//========================================================
		private void ReleaseResources()
		{
			Stop();
		}
		//--------------------------------------------------------

		//========================================================
		/// <summary>publicメソッド</summary>
		//========================================================
		public virtual void Start( int timeout )
		{
            // A second Start while a worker exists and the flag is still set does nothing, and
            // keeps the old timeout. Once the worker has cleared the flag itself, Start launches a
            // fresh thread.
            if( null != workerThread && continueFlag.Test() )
                return;
            this.timeout = timeout;

			// The flag must be set before the thread starts, or Run's loop would see it cleared
			// and exit at once.
			continueFlag.Set( true );
			workerThread = new Thread( WorkerThread );
			workerThread.Start();
		}

		public virtual void Stop()
		{
            if( null == workerThread )
				return;
			// If the worker has already ended its loop and cleared the flag, there is nothing to
			// signal or wait for.
			if( continueFlag.Test() )
			{
				continueFlag.Set( false );
				// Waits up to one second for Run to notice the cleared flag, then falls back to
				// Thread.Abort.
				if( false == workerThread.Join( 1000 ) )
					workerThread.Abort();
			}
		}

        public virtual event FoundPointHandler FoundEvent;
        protected virtual void raise_FoundEvent( KomadoPoint point )
        {
            // Copying the delegate to a local means an unsubscribe on another thread between the
            // null check and the call cannot leave a null to invoke.
            FoundPointHandler eventHandler = this.FoundEvent;
            if( null != eventHandler )
                eventHandler(point);
        }

        public virtual event FoundPointErrorHandler FoundErrorEvent;

        public int  Port        { get { return udpPort; } }
        public int  Timeout     { get { return timeout; } }

        //
        // ストップウォッチをリセットする
        //
        protected void ResetTimer()
        {
            beginTime = DateTime.Now;
        }

        //
        // ストップウォッチが既定値で過ぎた場合Trueを返します。
        //
        protected bool CheckToExpire()
        {
            TimeSpan span = DateTime.Now - beginTime;
            // Expiry uses wall-clock time. For example, with Timeout 5 and a reset at 10:00:00,
            // this returns true from 10:00:05. A Timeout of 0 or less is expired at the first
            // check.
            return span.TotalSeconds >= Timeout;
        }

        protected CallingCardPacket MakePacket( CallingCardPacket.PacketKind newKind )
        {
            // The version and UUID always come from the Signature passed to the constructor.
            return CallingCardPacket.FromParams( newKind, signature.MajorVersion, signature.MinorVersion, signature.Uuid );
        }

        protected CallingCardPacket DecodePacket( byte []bytes )
        {
            CallingCardPacket packet = null;
            try
            {
                // FromBytes throws KomadoEngineException for short datagrams or an unknown tag.
                // Only that exception type is swallowed, and any other propagates to Run.
                packet = CallingCardPacket.FromBytes( bytes );
            }
            catch( KomadoEngineException )
            {
                // 短い、または未知のデータグラムは無視する
            }
            // Null tells the caller to ignore the datagram.
            return packet;
        }

        //
        // ビーコンスレッド
        //
        private void WorkerThread( Object data )
        {
            // The timer is reset here, so Timeout counts from when the thread starts rather than
            // from construction.
            ResetTimer();
            Run();
        }

        /// <summary>スーパークラスから),適切なデータグラムを送受信するループを作ります。 </summary>
        protected abstract void Run();

        protected virtual void Dispose( bool b )
        {
            // Only the disposing path stops the worker. Dispose(false) does nothing.
            if( true == b )
                ReleaseResources();
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
