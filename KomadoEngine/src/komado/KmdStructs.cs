using System;
using System.Net;

namespace komado
{
    /// <summary>Sends a command on a receiver's connection; KmdReceiverServer and KmdReceiverClient start with it.</summary>
    internal struct IKmdReceiver
    {
        /// <summary>
        /// The block KmdHandle.Alloc made holds only this handle, so a pointer to the block is a
        /// pointer to this struct.
        /// </summary>
        private IntPtr m_worker; // GCHandle of the KmdTcpWorker

        public void SendCommand(byte[] command)
        {
            ((KmdTcpWorker)KmdHandle.Target(m_worker)).Send(command);
        }

        public void Start()
        {
            ((KmdTcpWorker)KmdHandle.Target(m_worker)).Start();
        }
    }

    /// <summary>Listens for receivers, up to nMaxClients connections, and reads their commands.</summary>
    internal unsafe struct KmdSenderServer
    {
        private IntPtr m_worker; // GCHandle of the KmdTcpWorker

        public static KmdSenderServer* Create(WrapSenderServerListener* pListener, IPEndPoint ep, int nMaxClients)
        {
            // *pListener boxes a copy of the wrapper, and the copy shares its GCHandle, so the
            // listener must not be destroyed while this worker runs. true: the worker reads
            // commands.
            return (KmdSenderServer*)KmdTcpWorker.Create(*pListener, ep, nMaxClients, true);
        }

        public void Start() { ((KmdTcpWorker)KmdHandle.Target(m_worker)).Start(); }

        public static void Destroy(KmdSenderServer* p) { KmdTcpWorker.Destroy((IntPtr)p); }
    }

    /// <summary>Connects to a listening receiver and reads its commands.</summary>
    internal unsafe struct KmdSenderClient
    {
        private IntPtr m_worker; // GCHandle of the KmdTcpWorker

        public static KmdSenderClient* Create(WrapSenderClientListener* pListener, string address, int port)
        {
            // nMaxClients 0 makes the worker connect instead of listen. IPAddress.Parse throws
            // FormatException on a host name, so address must be a literal IP.
            return (KmdSenderClient*)KmdTcpWorker.Create(*pListener, new IPEndPoint(IPAddress.Parse(address), port), 0, true);
        }

        public void Start() { ((KmdTcpWorker)KmdHandle.Target(m_worker)).Start(); }

        public static void Destroy(KmdSenderClient* p) { KmdTcpWorker.Destroy((IntPtr)p); }
    }

    /// <summary>Listens for a sender and reads its answers.</summary>
    internal unsafe struct KmdReceiverServer
    {
        public IKmdReceiver receiver;

        public static KmdReceiverServer* Create(WrapReceiverServerListener* pListener, IPEndPoint ep)
        {
            // One connection at most: a second sender is accepted and closed at once, without
            // OnOpen.
            return (KmdReceiverServer*)KmdTcpWorker.Create(*pListener, ep, 1, false);
        }

        public static void Destroy(KmdReceiverServer* p) { KmdTcpWorker.Destroy((IntPtr)p); }
    }

    /// <summary>Connects to a sender, or to the reflector, and reads its answers.</summary>
    internal unsafe struct KmdReceiverClient
    {
        public IKmdReceiver receiver;

        public static KmdReceiverClient* Create(WrapReceiverClientListener* pListener, string address, int port)
        {
            // false: the worker reads answers, not commands.
            return (KmdReceiverClient*)KmdTcpWorker.Create(*pListener, new IPEndPoint(IPAddress.Parse(address), port), 0, false);
        }

        public static void Destroy(KmdReceiverClient* p) { KmdTcpWorker.Destroy((IntPtr)p); }
    }
}
