/*
 * Four adapters, one per role, pass the network layer's IKmdListener events to the object that
 * role's display class supplies. Each lives in an unmanaged block made by KmdHandle.Alloc whose
 * only field is that object's GCHandle. The worker holds a copy of the struct with the same handle
 * and resolves it on every event, so the display classes destroy the worker before the adapter.
 * Sender adapters read packets as ISenderArguments and receiver adapters as IReceiverArguments,
 * which matches the worker because sender structs create theirs with bSender true.
 */
using komado;
using Quasalia.Komado.KomadoEngine;

/// <summary>Hands a sender server's events to its ISenderServerEventReceiver.</summary>
internal unsafe struct WrapSenderServerListener : IKmdListener
{
    /// <summary>
    /// This must stay the only field, since the block holds just this handle.
    /// </summary>
    private System.IntPtr m_receiver; // GCHandle of the ISenderServerEventReceiver

    public static WrapSenderServerListener* Create(ISenderServerEventReceiver receiver)
    {
        // Pair each Create with one Destroy, made after the worker using this listener is
        // destroyed.
        return (WrapSenderServerListener*)KmdHandle.Alloc(receiver);
    }

    public static void Destroy(WrapSenderServerListener* p) { KmdHandle.Free((System.IntPtr)p); }

    /// <summary>
    /// Resolved from the handle on each event, and valid only until Destroy frees it.
    /// </summary>
    private ISenderServerEventReceiver Receiver { get { return (ISenderServerEventReceiver)KmdHandle.Target(m_receiver); } }

    /// <summary>
    /// A sender worker hands ISenderArguments, valid only during this call.
    /// </summary>
    public bool OnPacket(void* pArguments) { return Receiver.OnCommand((ISenderArguments*)pArguments); }

    /// <summary>
    /// A server opens connections only by accepting, which is reported with true and no error code,
    /// so only the address is passed on.
    /// </summary>
    public void OnOpen(sockaddr_in* addr, bool bSuccess, uint dwErrorCode) { Receiver.OnTcpServerAccept(addr); }

    /// <summary>
    /// Raised per accepted connection that ends before the worker is destroyed.
    /// </summary>
    public void OnClose() { Receiver.OnTcpServerPeerClose(); }
}

/// <summary>Hands a sender client's events to its ISenderClientEventReceiver.</summary>
internal unsafe struct WrapSenderClientListener : IKmdListener
{
    private System.IntPtr m_receiver; // GCHandle of the ISenderClientEventReceiver

    public static WrapSenderClientListener* Create(ISenderClientEventReceiver receiver)
    {
        return (WrapSenderClientListener*)KmdHandle.Alloc(receiver);
    }

    public static void Destroy(WrapSenderClientListener* p) { KmdHandle.Free((System.IntPtr)p); }

    private ISenderClientEventReceiver Receiver { get { return (ISenderClientEventReceiver)KmdHandle.Target(m_receiver); } }

    public bool OnPacket(void* pArguments) { return Receiver.OnCommand((ISenderArguments*)pArguments); }

    /// <summary>
    /// All three arguments pass on: a failed connect arrives with a null address, false and the
    /// socket error code.
    /// </summary>
    public void OnOpen(sockaddr_in* addr, bool bSuccess, uint dwErrorCode) { Receiver.OnTcpClientConnect(addr, bSuccess, dwErrorCode); }

    /// <summary>
    /// Follows only a connect that succeeded.
    /// </summary>
    public void OnClose() { Receiver.OnTcpClientClose(); }
}

/// <summary>Hands a receiver server's events to its IReceiverServerEventReceiver.</summary>
internal unsafe struct WrapReceiverServerListener : IKmdListener
{
    private System.IntPtr m_receiver; // GCHandle of the IReceiverServerEventReceiver

    public static WrapReceiverServerListener* Create(IReceiverServerEventReceiver receiver)
    {
        return (WrapReceiverServerListener*)KmdHandle.Alloc(receiver);
    }

    public static void Destroy(WrapReceiverServerListener* p) { KmdHandle.Free((System.IntPtr)p); }

    private IReceiverServerEventReceiver Receiver { get { return (IReceiverServerEventReceiver)KmdHandle.Target(m_receiver); } }

    /// <summary>
    /// A receiver worker hands IReceiverArguments whose data stays pinned only during this call.
    /// </summary>
    public bool OnPacket(void* pArguments) { return Receiver.OnReceive((IReceiverArguments*)pArguments); }

    /// <summary>
    /// Accepts are always reported as successful, so only the address matters.
    /// </summary>
    public void OnOpen(sockaddr_in* addr, bool bSuccess, uint dwErrorCode) { Receiver.OnTcpServerAccept(addr); }

    public void OnClose() { Receiver.OnTcpServerPeerClose(); }
}

/// <summary>Hands a receiver client's events to its IReceiverClientEventReceiver.</summary>
internal unsafe struct WrapReceiverClientListener : IKmdListener
{
    private System.IntPtr m_receiver; // GCHandle of the IReceiverClientEventReceiver

    public static WrapReceiverClientListener* Create(IReceiverClientEventReceiver receiver)
    {
        return (WrapReceiverClientListener*)KmdHandle.Alloc(receiver);
    }

    public static void Destroy(WrapReceiverClientListener* p) { KmdHandle.Free((System.IntPtr)p); }

    private IReceiverClientEventReceiver Receiver { get { return (IReceiverClientEventReceiver)KmdHandle.Target(m_receiver); } }

    /// <summary>
    /// The header handle and the data pointer are valid only during this call.
    /// </summary>
    public bool OnPacket(void* pArguments) { return Receiver.OnReceive((IReceiverArguments*)pArguments); }

    /// <summary>
    /// A failed connect gives a null address, false and the error code.
    /// </summary>
    public void OnOpen(sockaddr_in* addr, bool bSuccess, uint dwErrorCode) { Receiver.OnTcpClientConnect(addr, bSuccess, dwErrorCode); }

    public void OnClose() { Receiver.OnTcpClientClose(); }
}
