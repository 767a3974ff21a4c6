// Stand-in for Unity Netcode's NetworkManager (Unity.Netcode.NetworkManager, NetworkConfig, NetworkSpawnManager):
// a host or client session over plain TCP at the transport's address. Socket threads only queue what
// arrives; messages, connects and disconnects are handled on the main thread in Update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkConfig
{
    public NetworkTransport NetworkTransport;
}

public class NetworkSpawnManager
{
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    internal NetworkSpawnManager() { }
}

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    public static NetworkManager Singleton { get; private set; }

    public NetworkConfig NetworkConfig = new NetworkConfig();
    public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
    // A new one per started session; null while not listening.
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    public bool IsListening { get; internal set; }
    public bool IsServer { get; private set; }
    public ulong LocalClientId { get; internal set; }
    // Host: itself and every connected client. Client: the host and itself.
    public IReadOnlyList<ulong> ConnectedClientsIds => clients;
    public event Action<ulong> OnClientConnectedCallback;
    public event Action<ulong> OnClientDisconnectCallback;

    private readonly List<ulong> clients = new();

    private void Awake() => Singleton = this;

    private UnityTransport.ConnectionAddressData Connection =>
        NetworkConfig.NetworkTransport is UnityTransport t ? t.ConnectionData : default;

    // Listens at the transport's address and port; with no port (0) the host plays alone, with no socket.
    public bool StartHost()
    {
        if (IsListening) return false;
        UnityTransport.ConnectionAddressData c = Connection;
        NetSession s;
        try { s = NetSession.Host(c.Address, c.Port); }
        catch (SocketException) { return false; }
        Begin(s, true);
        return true;
    }

    // Connects to the transport's address and port, blocking until told its client id (retrying ~5 s while
    // the host is not up); false if never.
    public bool StartClient()
    {
        if (IsListening) return false;
        UnityTransport.ConnectionAddressData c = Connection;
        NetSession s = NetSession.Join(c.Address, c.Port);
        if (s == null) return false;
        Begin(s, false);
        return true;
    }

    private void Begin(NetSession s, bool server)
    {
        CustomMessagingManager = new CustomMessagingManager(s);
        IsServer = server;
        IsListening = true;
        LocalClientId = s.LocalId;
        clients.Clear();
        clients.Add(ServerClientId);
        if (!server) clients.Add(s.LocalId);
        // Its own connect fires OnClientConnectedCallback in the next Update (the host's id is 0).
        s.Enqueue(NetSession.Connect, s.LocalId, null, null);
    }

    public void Shutdown()
    {
        CustomMessagingManager?.Session.Close();
        CustomMessagingManager = null;
        IsListening = IsServer = false;
        LocalClientId = 0;
        clients.Clear();
        foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values) o.IsSpawned = false;
        SpawnManager.SpawnedObjects.Clear();
    }

    // Called by the frame loop: everything the socket threads queued since the last frame, in order.
    internal void Update()
    {
        CustomMessagingManager cmm = CustomMessagingManager;
        if (cmm == null) return;
        foreach (var (kind, id, name, payload) in cmm.Session.TakeAll())
        {
            if (CustomMessagingManager != cmm) return; // a handler or callback shut the session down
            try
            {
                if (kind == NetSession.Message) cmm.Dispatch(name, id, payload);
                else if (kind == NetSession.Connect)
                {
                    if (!clients.Contains(id)) clients.Add(id);
                    OnClientConnectedCallback?.Invoke(id);
                }
                else if (IsServer)
                {
                    cmm.Session.Drop(id);
                    clients.Remove(id);
                    OnClientDisconnectCallback?.Invoke(id);
                }
                else
                {
                    // The host is gone: the client stops and reports its own id.
                    ulong me = LocalClientId;
                    Shutdown();
                    OnClientDisconnectCallback?.Invoke(me);
                }
            }
            catch (Exception) { } // a throwing handler or callback must not stop the loop
        }
    }
}

// The TCP side of one session. Frames are a string name (BinaryWriter's length-prefixed UTF-8), an int32
// payload length and the payload, all little-endian; on accepting a client the host first sends its ulong id.
// A client's frames come from that client; the host's always from 0.
internal sealed class NetSession
{
    public const int Message = 0, Connect = 1, Disconnect = 2;
    public readonly ulong LocalId;
    private readonly bool server;
    private readonly Queue<(int Kind, ulong Id, string Name, byte[] Payload)> inbox = new();
    private readonly Dictionary<ulong, NetworkStream> links = new(); // host: by client id; client: 0, the host
    private TcpListener listener;
    private ulong nextId = 1;
    private bool closed;

    private NetSession(bool server, ulong localId) { this.server = server; LocalId = localId; }

    public static NetSession Host(string address, ushort port)
    {
        var s = new NetSession(true, NetworkManager.ServerClientId);
        if (port == 0) return s;
        s.listener = new TcpListener(IPAddress.Parse(address), port);
        s.listener.Start();
        Run(s.Accept);
        return s;
    }

    public static NetSession Join(string address, ushort port)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                tcp.Connect(IPAddress.Parse(address), port);
                NetworkStream st = tcp.GetStream();
                st.ReadTimeout = 5000;
                var s = new NetSession(false, new BinaryReader(st).ReadUInt64());
                st.ReadTimeout = Timeout.Infinite;
                s.links[NetworkManager.ServerClientId] = st;
                Run(() => s.Read(NetworkManager.ServerClientId, st));
                return s;
            }
            catch (Exception)
            {
                tcp.Dispose();
                if (DateTime.UtcNow > until) return null;
                Thread.Sleep(100);
            }
        }
    }

    private static void Run(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

    public void Enqueue(int kind, ulong id, string name, byte[] payload)
    {
        lock (inbox) inbox.Enqueue((kind, id, name, payload));
    }

    public (int Kind, ulong Id, string Name, byte[] Payload)[] TakeAll()
    {
        lock (inbox)
        {
            var all = inbox.ToArray();
            inbox.Clear();
            return all;
        }
    }

    // Ids 1, 2, ... in join order.
    private void Accept()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = listener.AcceptTcpClient(); }
            catch (Exception) { return; } // the listener was stopped
            try
            {
                tcp.NoDelay = true;
                NetworkStream st = tcp.GetStream();
                ulong id;
                lock (links) id = nextId++;
                new BinaryWriter(st).Write(id);
                lock (links)
                {
                    if (closed) { tcp.Dispose(); return; }
                    links[id] = st;
                }
                Enqueue(Connect, id, null, null);
                Run(() => Read(id, st));
            }
            catch (Exception) { tcp.Dispose(); }
        }
    }

    private void Read(ulong from, NetworkStream st)
    {
        try
        {
            var r = new BinaryReader(st);
            while (true)
            {
                string name = r.ReadString();
                int n = r.ReadInt32();
                byte[] payload = r.ReadBytes(n);
                if (payload.Length < n) break;
                Enqueue(Message, from, name, payload);
            }
        }
        catch (Exception) { } // closed
        Enqueue(Disconnect, from, null, null);
    }

    // A client's message always goes to the host; to itself or to an unknown id it is dropped.
    public void Send(string name, ulong to, byte[] payload)
    {
        if (to == LocalId) return;
        if (!server) to = NetworkManager.ServerClientId;
        NetworkStream st;
        lock (links) if (!links.TryGetValue(to, out st)) return;
        var frame = new MemoryStream();
        var w = new BinaryWriter(frame);
        w.Write(name);
        w.Write(payload.Length);
        w.Write(payload);
        try { st.Write(frame.GetBuffer(), 0, (int)frame.Length); }
        catch (Exception) { } // the reader thread reports the closed link
    }

    public void Drop(ulong id)
    {
        lock (links) if (links.Remove(id, out NetworkStream st)) st.Close();
    }

    public void Close()
    {
        lock (links)
        {
            closed = true;
            foreach (NetworkStream st in links.Values) st.Close();
            links.Clear();
        }
        listener?.Stop();
    }
}
