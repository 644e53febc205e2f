/*
 * Turns Socket.BeginReceive into a waitable job: ReceiveAsync allocates a buffer of the requested
 * size, starts the receive and returns the job, and the caller waits on Signal before reading
 * Buffer, Size and Error. With atOnce the job completes after the first successful read, however
 * short; otherwise the callback keeps receiving into the remaining space until the buffer is full.
 * A zero-byte read is reported as SocketError.IsConnected and any exception as
 * SocketError.SocketError.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Quasalia.Komado.KomadoReflector
{
    class BufferedReceiver
    {
        public interface IJob
        {
            Socket Socket { get; }
            byte[] Buffer { get; }
            int Size { get; }
            WaitHandle Signal { get; }
            SocketError Error { get; }
        }

        private class Job : IJob
        {
            Socket socket;
            byte[] buffer;
            /// <summary>
            /// Bytes received so far; exposed both as Size and as Position.
            /// </summary>
            int pos;
            AutoResetEvent receivedSignal;
            SocketError err;
            bool atOnce;

            public Job(Socket s, int size, bool atOnce)
            {
                this.socket = s;
                this.buffer = new byte[size];
                pos = 0;
                this.atOnce = atOnce;

                this.receivedSignal = new AutoResetEvent(false);
            }

            public Socket Socket
            {
                get { return (this.socket); }
            }

            public byte[] Buffer
            {
                get { return (this.buffer); }
            }

            public int Size
            {
                get { return (this.pos); }
            }

            public WaitHandle Signal
            {
                get { return (this.receivedSignal); }
            }

            public SocketError Error
            {
                get { return (this.err); }
                set { this.err = value; }
            }

            public int Position
            {
                get { return (this.pos); }
                set { this.pos = value; }
            }

            public bool AtOnce
            {
                get { return (this.atOnce); }
            }

            public void SetSignal()
            {
                this.receivedSignal.Set();
            }
        }

        #region Receive

        public BufferedReceiver()
        {
        }

        public IJob ReceiveAsync(Socket s, int requestSize, bool atOnce)
        {
            Job job = new Job(s, requestSize, atOnce);
            s.BeginReceive(job.Buffer, 0, job.Buffer.Length, SocketFlags.None, new AsyncCallback(this.ReceiveCallback), job);

            return (job);
        }

        public void ReceiveCallback(IAsyncResult ar)
        {
            Job j = (Job)ar.AsyncState;

            try
            {
                SocketError error = SocketError.Success;
                int recv = j.Socket.EndReceive(ar, out error);
                // A successful read of zero bytes means the peer closed the connection; mapping it
                // to IsConnected gives callers a non-Success error.
                j.Error = ((error == SocketError.Success) && (recv == 0)) ? SocketError.IsConnected : error;

                if (j.Error == SocketError.Success)
                {
                    if (j.AtOnce)
                    {
                        j.Position = recv;
                        j.SetSignal();
                    }
                    else
                    {
                        // Partial reads accumulate: with an 8-byte buffer, a 3-byte read sets
                        // Position to 3 and asks for the last 5 bytes, and a following 5-byte read
                        // reaches 8 and signals.
                        j.Position += recv;
                        if (j.Position == j.Buffer.Length)
                        {
                            j.SetSignal();
                        }
                        else
                        {
                            j.Socket.BeginReceive(j.Buffer, j.Position, j.Buffer.Length - j.Position, SocketFlags.None, new AsyncCallback(this.ReceiveCallback), j);
                        }
                    }
                }
                else
                {
                    j.SetSignal();
                }
            }
            catch (Exception)
            {
                // The job is still signalled so a caller waiting on Signal is not left blocked.
                j.Error = SocketError.SocketError;
                j.SetSignal();
            }
        }
        #endregion
    }
}
