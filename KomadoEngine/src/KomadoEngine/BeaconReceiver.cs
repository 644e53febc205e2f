/*
 * On the client side, broadcasts KMD_A requests and waits for a KMD_Z reply. Each loop round sends
 * one request to the next subnet broadcast address in turn, then waits briefly for a datagram. The
 * first KMD_Z raises FoundEvent with the replier's IP address and ends the loop. If Timeout
 * elapses first, a Timeout error is raised instead. Any other failure raises an Exception error.
 * On every exit the socket is closed and continueFlag is cleared, so Start can run it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Management;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{
	/// <summary>KomadoClient用のビーコンクラスです。</summary>
    internal class BeaconReceiver : BeaconBase
	{
		//========================================================
		/// <summary>コンストラクタ・デストラクタ</summary>
		//========================================================
        public BeaconReceiver(int port, Signature sign)
            :base(port, sign)
            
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
            Debug.WriteLine("start of beacon sender");
            UdpClient udp = null;
            IPEndPoint ep = null;
            try
            {
                IList<IPAddress> addressList = GetBroadcastAddress();
                // The per-round wait is one second divided among the addresses: with 4 addresses
                // each receive waits 250 ms, so a full cycle spends about a second waiting. With
                // no adapters, Count is 0 and the division throws DivideByZeroException, which the
                // outer catch reports as an Exception error.
                int timeoutOnce = 1000 / addressList.Count;          
                // The socket is bound to the same port the requests are sent to, so a reply
                // addressed back to the request's source endpoint lands on this socket.
                udp = new UdpClient(Port);
                udp.Client.EnableBroadcast = true;
                udp.Client.ReceiveTimeout = timeoutOnce;
                // The list is cycled round-robin, one address per loop round.
                LoopBufferAddress buf = new LoopBufferAddress(addressList, Port);
                while (this.continueFlag.Test())
                {
                    {
                        //ブロードキャストを繰り返す
                        byte[] bytes = MakePacket(CallingCardPacket.PacketKind.KMD_A).ToByteArray();
                        udp.Send(bytes, bytes.Length, buf.Next() );
                    }

                    //パケットをレシーブする
                    byte[] recvBytes = null;
                    try
                    {
                        // ep is overwritten with the endpoint of whoever sent the datagram, and
                        // 240 uses it.
                        recvBytes = udp.Receive(ref ep);
                    }
                    catch (ObjectDisposedException ex)
                    {
                        Debug.WriteLine("beacon thread ObjectDisposedException");
                        Debug.WriteLine(ex.StackTrace);
                        throw;
                    }
                    catch (SocketException ex)
                    {
                        // A timeout or connection reset just means nothing arrived this round.
                        // recvBytes stays null and the loop carries on to the expiry check.
                        if ((int)SocketError.TimedOut == ex.ErrorCode || (int)SocketError.ConnectionReset == ex.ErrorCode)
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
                        // Only a well-formed KMD_Z ends the search, and any KMD_A received is
                        // ignored.
                        if (null != packet && CallingCardPacket.PacketKind.KMD_Z == packet.Kind)
                        {
                            // Only the address is passed on, and the replier's port is dropped.
                            raise_FoundEvent(new KomadoPoint(ep.Address));
                            break;
                        }
                    }

                    // Expiry is checked every round, whether or not a datagram arrived.
                    if (CheckToExpire())
                    {
                        raise_FoundErrorEvent(BeaconErrorCause.Timeout, null);
                        ResetTimer();
                        Debug.WriteLine("beacon timeout");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                raise_FoundErrorEvent(BeaconErrorCause.Exception, ex);
            }
            finally
            {
                if (null != udp)
                    udp.Close();
            }

            // Clearing the flag here is what lets BeaconBase.Start launch a new worker later,
            // because its guard checks the flag.
            continueFlag.Set(false);
            Debug.WriteLine("end of beacon sender");
        }

        protected IList<IPAddress> GetBroadcastAddress()
        {
            List<IPAddress> list = new List<IPAddress>();
            ManagementObjectSearcher objSearch = new ManagementObjectSearcher(
                "select * from Win32_NetworkAdapterConfiguration where IPEnabled = True");
            foreach (ManagementObject info in objSearch.Get())
            {
                string[] subnetMasks = (string[])info["IPSubnet"];
                string[] ipAddresses = (string[])info["IPAddress"];
                IPAddress subnetMask = IPAddress.Parse(subnetMasks[0]);
                byte[] blist8 = subnetMask.GetAddressBytes();
                IPAddress ipAdr = IPAddress.Parse(ipAddresses[0]);
                byte[] ipAdrList8 = ipAdr.GetAddressBytes();
                byte[] addrList8 = new byte[ipAdrList8.Length];
                for (int i = 0; i < ipAdrList8.Length; i++)
                {
                    // Host bits are forced to 1 and network bits are kept, so a mask byte of 255
                    // keeps the address byte and a mask byte of 0 yields 255.
                    addrList8[i] = (byte)((ipAdrList8[i] & blist8[i]) | ~blist8[i]);
                }
                list.Add(new IPAddress(addrList8));
            }
            return(list);
        }

         //ビーコンスレッドの実体
        protected void RunBeacon()
        {
            // Run clears continueFlag before it returns, so this loop ends after a single Run
            // unless the flag is set again in the meantime.
            while (continueFlag.Test())
            {
                try
                {
                    Run();
                }
                catch (Exception)
                {
                    Debug.WriteLine("catch beacon exception. but continue to it.");
                }
            }
        }
		//--------------------------------------------------------
        protected override void Dispose(bool b)
        {
            // ReleaseResources stops the worker first. The base Dispose then calls Stop again,
            // which finds the flag already cleared and returns.
            if (true == b)
            {
                try
                {
                    this.ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
