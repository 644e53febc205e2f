/*
 * Static entry point of the engine. It builds the display manager, the sender and receiver engines
 * for a NetworkKind, and the discovery beacons. Every engine and beacon it creates gets a
 * Signature built from the caller's UUID and the protocol version held in resources. It also
 * exposes a static event through which any thread can report an exception message, and a Terminate
 * call that performs Winsock cleanup.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	/// <summary>エンジンを管理するクラスです。。</summary>
    public class Manager
    {
		//========================================================
		/// <summary>イベント</summary>
		//========================================================
		public delegate void ThreadExceptionHandler( string message );
        /// <summary>
        /// The event is static, so subscribers stay referenced until they unsubscribe.
        /// </summary>
        public  static event ThreadExceptionHandler ThreadExceptionEvent;

        /// <summary>
        /// Handlers run synchronously on the thread that calls this.
        /// </summary>
        public static void FireThreadException(string message)
        {
            raise_ThreadExceptionEvent(message);
        }
        //--------------------------------------------------------

		//========================================================
		/// <summary>コンストラクタ・デストラクタ</summary>
		//========================================================
        private Manager()
        {
        }

        [DllImport("ws2_32.dll")]
        private static extern int WSACleanup();

        /// <summary>
        /// WSACleanup's return code is discarded.
        /// </summary>
        static public void Terminate() { WSACleanup(); }

        static public IDisplayManager MakeDisplayManager()
        {
            return new DisplayEnumerator();
        }

        static public IAntennaSender MakeKomadoSender(NetworkKind k, IPEndPoint ep, Guid uuid, int nMaxClients)
        {
            IAntennaSender senderEngine = null;
            // Any NetworkKind other than these two returns null without building a Signature.
            switch (k)
            {
                case NetworkKind.TcpServer:
                    // The server variant takes the whole endpoint and the client limit. The client
                    // variant below takes the host as a string plus the port.
                    senderEngine = new DisplayServerSender( ep, CreateSignature(uuid), nMaxClients);
                    break;
                case NetworkKind.TcpClient:
                    senderEngine = new DisplayClientSender( ep.Address.ToString(), ep.Port, CreateSignature( uuid ) );
                    break;
            }

            return (senderEngine);
        }

        public static IAntennaReceiver MakeKomadoReceiver(NetworkKind k, IPEndPoint ep, Guid uuid )
        {
            IAntennaReceiver receiverEngine = null;
            switch (k)
            {
                case NetworkKind.TcpServer:
                    receiverEngine = new DisplayServerReceiver(ep, CreateSignature(uuid));
                    break;
                case NetworkKind.TcpClient:
                    // The receiver follows the same kind-to-class mapping as MakeKomadoSender,
                    // with no client limit.
                    receiverEngine = new DisplayClientReceiver(ep.Address.ToString(), ep.Port, CreateSignature(uuid));
                    break;
            }
            return (receiverEngine);
        }

        static public IBeacon MakeSenderBeacon(int port, Guid uuid)
        {
            return new BeaconSender(port, CreateSignature(uuid));
        }

        static public IBeacon MakeReceiverBeacon(int port, Guid uuid)
        {
            return new BeaconReceiver(port, CreateSignature(uuid));
        }


        static private Signature CreateSignature(Guid uuid)
        {
            // A UUID equal to Guid.Empty throws here, so the beacon factories and the two known
            // engine kinds fail before constructing anything.
            if( uuid.Equals( Guid.Empty ) )
                throw new KomadoEngineException();

            string ver = ResourceLoader.GetInstance().GetString("KOMADO_COMMUNICATIONS_VERSION");
            // The version resource is expected as "major.minor". For example, "1.2" gives 1 and 2.
            // A string without a dot throws IndexOutOfRangeException at splitVer[1], parts after
            // the second are ignored, and non-numeric parts throw FormatException.
            string[] splitVer = ver.Split('.');
            int nMajor = int.Parse(splitVer[0]);
            int nMinor = int.Parse( splitVer[1] );

            return new Signature( uuid, nMajor, nMinor );
        }
		//--------------------------------------------------------   

		//========================================================
		/// <summary>privateメソッド</summary>
		//========================================================
        static protected void raise_ThreadExceptionEvent( string message )
        {
            // The handler is copied to a local for the same null-check race reason as in the
            // beacons.
            ThreadExceptionHandler eventHandler = ThreadExceptionEvent;
            if( null != eventHandler )
                eventHandler(message);
        }
		//--------------------------------------------------------
    }
}
