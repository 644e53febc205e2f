/*
 * On the sender side, listens on the beacon port and answers discovery requests. When a KMD_A
 * arrives it raises FoundEvent with the requester's address and enters an answering state. In that
 * state a KMD_Z is sent to the latest remote endpoint on every loop round, until Timeout seconds
 * pass with no new KMD_A. Expiry raises a Timeout error and stops the replies but keeps listening.
 * Run wraps RunBeacon in a retry loop, but RunBeacon clears continueFlag on every exit.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
    /// <summary>KomadoSender用のビーコンクラスである。</summary>
	internal class BeaconSender : BeaconBase
    {
        //========================================================
        /// <summary>コンストラクタ・デストラクタ</summary>
        //========================================================
        public BeaconSender( int port, Signature sign )
            :base( port, sign )
        {

        }
        //--------------------------------------------------------

        //========================================================
        /// <summary>privateメソッド</summary>
        //========================================================
        private void ReleaseResources()
        {
            this.Stop();
        }

        //--------------------------------------------------------

        //========================================================
        /// <summary>publicメソッド</summary>
        //========================================================
        protected override void Run()
        {
            // RunBeacon clears continueFlag whenever it returns, so this body normally executes
            // once per Start. The catch only sees exceptions that escape RunBeacon's own handlers,
            // such as one thrown from an error-event subscriber.
            while( continueFlag.Test() )
            {
                try
                {
                    RunBeacon();
                }
                catch( Exception )
                {
                    Debug.WriteLine( "catch beacon exception. but continue to it." );
                }
            }
        }

        //ビーコンスレッドの実体
        private void RunBeacon()
        {
            //送信スケルトン
			{
				Debug.WriteLine("start of beacon sender");
				
				UdpClient udpServer = null;
				IPEndPoint remoteEP = null;
				try
				{
					udpServer = new UdpClient( Port );
					// With a one-second receive timeout, an idle loop still wakes about once a
					// second to check the flag and the timer and to resend KMD_Z.
					udpServer.Client.ReceiveTimeout = 1000;
                    // bAnswer is true while a KMD_A has been seen within the last Timeout seconds.
                    bool bAnswer = false;
					while( continueFlag.Test() )
					{
						//UDPデータグラムをレシーブする
						byte[] recvBytes = null;
						try
						{
							recvBytes = udpServer.Receive( ref remoteEP );
						}
						catch( ObjectDisposedException ex )
						{
							Debug.WriteLine("beacon thread ObjectDisposedException");
							Debug.WriteLine(ex.StackTrace);
							throw;
						}
						catch( SocketException ex )
						{
							if( (int)SocketError.TimedOut == ex.ErrorCode || (int)SocketError.ConnectionReset == ex.ErrorCode )
							{
								//timeout
							}
							else
							{
								Debug.WriteLine("beacon thread SocketException error code = " + ex.ErrorCode);
								Debug.WriteLine(ex.StackTrace);
								throw;
							}
						}
                        if (null != recvBytes)
						{
                            CallingCardPacket packet = DecodePacket(recvBytes);
                            if ( null != packet && CallingCardPacket.PacketKind.KMD_A == packet.Kind )
							{
								Debug.WriteLine("Recv KMDa");

                                //メタヘッダの"KMDa"を受けとり、バイトデータの場合
                                //"KMDz"を返送する
                                bAnswer = true;
                                // Every KMD_A restarts the timer, so the answering window runs
                                // Timeout seconds from the latest request.
                                ResetTimer();

                                raise_FoundEvent( new KomadoPoint( remoteEP.Address ));
							}
						}

                        // Expiry only applies while answering. For example, with Timeout 10 and
                        // the last KMD_A at t=0, replies continue until the first check at t>=10.
                        // Then one Timeout error is raised and replies stop until the next KMD_A.
                        if (bAnswer && CheckToExpire() )
                        {
                            raise_FoundErrorEvent( BeaconErrorCause.Timeout, null );
						    bAnswer = false;
                            ResetTimer();
                            Debug.WriteLine("beacon timeout");
						}

						// remoteEP is updated by every successful receive, so replies go to the
						// sender of the most recent datagram of any kind.
						if( bAnswer && null != remoteEP )
						{
                            byte[] bytes = MakePacket( CallingCardPacket.PacketKind.KMD_Z ).ToByteArray();
                            udpServer.Send( bytes, bytes.Length, remoteEP);
							Debug.WriteLine("Send KMDz");
						}
					}
				}
				catch( Exception ex )
				{
                    // After any non-timeout error the socket is closed and the flag is cleared, so
                    // the beacon stops until Start is called again.
                    raise_FoundErrorEvent( BeaconErrorCause.Exception, ex );
				}
				finally
				{
					if( null != udpServer )
						udpServer.Close();
				}
				continueFlag.Set( false );
				Debug.WriteLine("end of beacon sender");
			}
        }
        //--------------------------------------------------------


        protected override void Dispose( bool b )
        {
            if( true == b )
            {
                try
                {
                    this.ReleaseResources();
                }
                finally
                {
                    base.Dispose( true );
                }
            }
            else
            {
                base.Dispose( false );
            }
        }
    }
}
