// Stand-in for the Unity engine: legacy networking (Network, NetworkView) over TCP on 127.0.0.1
// in Unity's star topology (clients talk to the server, which relays), and the master server's
// client side (the master server program is stubs/MasterServer).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine
{
    public enum NetworkPeerType { Disconnected, Server, Client, Connecting }

    public enum NetworkConnectionError { NoError, CreateSocketOrThreadFailure, ConnectionFailed }

    public enum NetworkDisconnection { LostConnection, Disconnected }

    public enum RPCMode { Server, Others, OthersBuffered, All, AllBuffered }

    public enum MasterServerEvent { RegistrationFailedGameName, RegistrationFailedGameType, RegistrationFailedNoServer, RegistrationSucceeded, HostListReceived }

    /// <summary>A peer: the server is 0, joiners are 1, 2, ... in the order they came.</summary>
    public struct NetworkPlayer
    {
        internal int index;

        public string guid { get; internal set; }

        public override string ToString() => index.ToString();
    }

    public struct NetworkViewID
    {
        internal int id;

        public override string ToString() => "ViewID " + id;
    }

    /// <summary>
    /// Only these three fields are filled here; Unity's HostData also carries the player count and
    /// limit, comment, guid and NAT and password flags.
    /// </summary>
    public class HostData
    {
        public string gameName;
        public string[] ip;
        public int port;
    }

    public class NetworkView : Behaviour
    {
        // Not copied by Instantiate: a copy is a new view until the network numbers it.
        [field: NonSerialized] public NetworkViewID viewID { get; internal set; }
        [NonSerialized] internal int owner;
        [NonSerialized] internal Vector3 sentPosition;
        [NonSerialized] internal Quaternion sentRotation;

        static NetworkView() => Network.Hook();

        public bool isMine => viewID.id == 0 || owner == Network.me;

        public void RPC(string name, RPCMode mode, params object[] args) =>
            Network.SendRPC(this, name, mode == RPCMode.Server ? 0 : -1, mode == RPCMode.OthersBuffered || mode == RPCMode.AllBuffered,
                mode == RPCMode.All || mode == RPCMode.AllBuffered, args);

        public void RPC(string name, NetworkPlayer target, params object[] args) => Network.SendRPC(this, name, target.index, false, false, args);
    }

    public static class Network
    {
        // One message kind a letter. Sent: W welcome (view = the joiner's index, name = its guid),
        // I instantiate (name = prefab, args = position, rotation), R RPC, T transform, D destroy,
        // P and V RemoveRPCs by player or view (to the server), Q the server leaves. Made here: J a
        // joiner, L a lost connection, M a master server answer.
        internal sealed class Msg
        {
            internal char kind;
            internal int from, to = -1, view; // to: -1 every other peer, else that player (0 the server)
            internal bool buffered;
            internal string name = "";
            internal object[] args = new object[0];
            internal Peer peer;
            internal byte[] bytes;
        }

        internal sealed class Peer
        {
            internal TcpClient tcp;
            internal NetworkPlayer player;
        }

        const int IdsPerPlayer = 1000000;
        static readonly ConcurrentQueue<Msg> inbox = new ConcurrentQueue<Msg>();
        static readonly List<Peer> clients = new List<Peer>();
        static readonly List<Msg> buffer = new List<Msg>(), held = new List<Msg>();
        static readonly Dictionary<int, NetworkView> views = new Dictionary<int, NetworkView>();
        static readonly HashSet<int> gone = new HashSet<int>();
        static TcpListener listener;
        static Peer server;
        static int maxConnections, lastPlayer, made, loadedAt = -1;
        internal static int me, listenPort;

        static Network()
        {
            Engine.BeforeFrame += Pump;
            Engine.SceneLoaded += NumberSceneViews;
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Disconnect();
        }

        internal static void Hook() { }

        internal static void Post(Msg m) => inbox.Enqueue(m);

        public static NetworkPeerType peerType { get; private set; }

        public static bool isServer => peerType == NetworkPeerType.Server;

        public static NetworkConnectionError InitializeServer(int connections, int listenPort, bool useNat)
        {
            if (peerType != NetworkPeerType.Disconnected)
                return NetworkConnectionError.CreateSocketOrThreadFailure;
            // useNat is ignored, and the server listens on the loopback address only. If the port
            // is taken, the next ports up to 100 higher are tried in turn; Unity reports a taken
            // port as a failure instead.
            for (int port = listenPort; listener == null; port++)
            {
                try
                {
                    listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    Network.listenPort = port;
                }
                catch (SocketException) when (port < listenPort + 100)
                {
                    listener = null;
                }
            }
            if (Network.listenPort != listenPort)
                Debug.Log("Port " + listenPort + " is taken: the server listens on port " + Network.listenPort);
            (maxConnections, lastPlayer, me, peerType) = (connections, 0, 0, NetworkPeerType.Server);
            var l = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var peer = new Peer { tcp = l.AcceptTcpClient() };
                        Post(new Msg { kind = 'J', peer = peer });
                        Listen(peer);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return NetworkConnectionError.NoError;
        }

        public static NetworkConnectionError Connect(HostData hostData)
        {
            Disconnect();
            var tcp = new TcpClient();
            try
            {
                // Connect blocks here for up to 5 seconds and reports a failure through its return
                // value; Unity's Connect returns at once and reports the failure later through
                // OnFailedToConnect. Only the first address in hostData.ip is tried.
                if (!tcp.ConnectAsync(hostData.ip[0], hostData.port).Wait(5000))
                    throw new SocketException();
            }
            catch (Exception)
            {
                tcp.Dispose();
                return NetworkConnectionError.ConnectionFailed;
            }
            server = new Peer { tcp = tcp };
            peerType = NetworkPeerType.Connecting;
            Listen(server);
            return NetworkConnectionError.NoError;
        }

        static void Listen(Peer peer)
        {
            peer.tcp.NoDelay = true;
            new Thread(() =>
            {
                try
                {
                    var r = new BinaryReader(new BufferedStream(peer.tcp.GetStream()));
                    while (true)
                    {
                        var m = new Msg { peer = peer, kind = r.ReadChar(), from = r.ReadInt32(), to = r.ReadInt32(), view = r.ReadInt32(),
                            buffered = r.ReadBoolean(), name = r.ReadString(), args = new object[r.ReadInt32()] };
                        for (int i = 0; i < m.args.Length; i++)
                            m.args[i] = r.ReadChar() switch
                            {
                                's' => r.ReadString(),
                                'i' => r.ReadInt32(),
                                'f' => r.ReadSingle(),
                                'b' => r.ReadBoolean(),
                                'v' => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                                'q' => (object)new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                                _ => throw new InvalidDataException(),
                            };
                        Post(m);
                    }
                }
                catch (Exception) { }
                Post(new Msg { kind = 'L', peer = peer });
            }) { IsBackground = true }.Start();
        }

        static byte[] Encode(Msg m)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write(m.kind); w.Write(m.from); w.Write(m.to); w.Write(m.view); w.Write(m.buffered); w.Write(m.name ?? ""); w.Write(m.args.Length);
            foreach (var a in m.args)
            {
                switch (a)
                {
                    case string v: w.Write('s'); w.Write(v); break;
                    case int v: w.Write('i'); w.Write(v); break;
                    case float v: w.Write('f'); w.Write(v); break;
                    case bool v: w.Write('b'); w.Write(v); break;
                    case Vector3 v: w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                    case Quaternion v: w.Write('q'); w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); break;
                    // NetworkPlayer and NetworkViewID arguments, which Unity's RPCs can carry,
                    // throw here, as does any type outside this list.
                    default: throw new ArgumentException("Network: an RPC can't send " + (a?.GetType().Name ?? "null"));
                }
            }
            return s.ToArray();
        }

        static void Write(Peer peer, Msg m)
        {
            try
            {
                peer.tcp.GetStream().Write(m.bytes ??= Encode(m));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { }
        }

        /// <summary>From this peer to the others: the server sends it on, a client hands it to the server.</summary>
        static void Send(Msg m)
        {
            m.from = me;
            m.bytes = Encode(m);
            if (isServer)
                Route(m);
            else if (server != null)
                Write(server, m);
        }

        // The server keeps what is buffered and passes the message to its receivers but the sender.
        static void Route(Msg m)
        {
            if (m.buffered)
                buffer.Add(m);
            foreach (var c in clients.ToList())
                if (c.player.index != m.from && (m.to == -1 || m.to == c.player.index))
                    Write(c, m);
        }

        internal static void SendRPC(NetworkView view, string name, int to, bool buffered, bool local, object[] args)
        {
            if (to == me)
                Call(view, name, args);
            else
            {
                Send(new Msg { kind = 'R', view = view.viewID.id, name = name, to = to, buffered = buffered, args = args ?? new object[0] });
                if (local)
                    Call(view, name, args);
            }
        }

        /// <summary>
        /// Any method with that name is called here, whether or not it is marked [RPC]; Unity's
        /// legacy networking invokes only methods with that attribute.
        /// </summary>
        static void Call(NetworkView view, string name, object[] args)
        {
            foreach (var b in view.gameObject.components.OfType<MonoBehaviour>().ToList())
                Engine.Call(b, name, args ?? new object[0]);
        }

        /// <summary>
        /// Nothing is sent to the scene here; Unity calls OnDisconnectedFromServer on this peer,
        /// server or client, when it disconnects.
        /// </summary>
        public static void Disconnect()
        {
            if (peerType == NetworkPeerType.Disconnected)
                return;
            foreach (var c in clients)
                Write(c, new Msg { kind = 'Q' });
            Reset();
        }

        static void Reset()
        {
            listener?.Stop();
            listener = null;
            foreach (var c in clients.Append(server).Where(c => c != null))
                c.tcp.Close();
            server = null;
            clients.Clear();
            MasterServer.Unregister();
            buffer.Clear();
            held.Clear();
            gone.Clear();
            (me, peerType) = (0, NetworkPeerType.Disconnected);
        }

        /// <summary>
        /// Always false here; Unity reports whether the machine has a public IP address.
        /// </summary>
        public static bool HavePublicAddress() => false;

        /// <summary>
        /// group is ignored here; Unity records it on the new view so that sending and receiving
        /// can be switched per group.
        /// </summary>
        public static Object Instantiate(Object prefab, Vector3 position, Quaternion rotation, int group)
        {
            var id = 0;
            if (peerType != NetworkPeerType.Disconnected)
            {
                id = (me + 1) * IdsPerPlayer + ++made;
                var source = prefab as GameObject ?? ((Component)prefab).gameObject;
                Send(new Msg { kind = 'I', view = id, name = source.name, buffered = true, args = new object[] { position, rotation } });
            }
            var copy = Object.Instantiate(prefab, position, rotation);
            Own((copy as GameObject ?? ((Component)copy).gameObject).networkView, id, me);
            return copy;
        }

        static void Own(NetworkView view, int id, int owner)
        {
            if (view == null || id == 0)
                return;
            view.viewID = new NetworkViewID { id = id };
            view.owner = owner;
            view.sentPosition = view.transform.position;
            view.sentRotation = view.transform.rotation;
            views[id] = view;
        }

        static NetworkView Find(int id) => views.TryGetValue(id, out var v) && v != null ? v : null;

        public static void Destroy(GameObject gameObject)
        {
            var id = gameObject.networkView?.viewID.id ?? 0;
            if (id != 0)
            {
                Send(new Msg { kind = 'D', view = id });
                gone.Add(id);
            }
            Object.Destroy(gameObject);
        }

        public static void RemoveRPCs(NetworkPlayer player)
        {
            if (isServer)
                buffer.RemoveAll(m => m.from == player.index);
            else
                Send(new Msg { kind = 'P', to = 0, view = player.index });
        }

        public static void RemoveRPCs(NetworkViewID viewID)
        {
            if (isServer)
                buffer.RemoveAll(m => m.view == viewID.id);
            else
                Send(new Msg { kind = 'V', to = 0, view = viewID.id });
        }

        public static void DestroyPlayerObjects(NetworkPlayer player)
        {
            foreach (var v in views.Values.Where(v => v != null && v.owner == player.index && v.viewID.id > IdsPerPlayer).ToList())
                Destroy(v.gameObject);
        }

        // Scene views are numbered 1, 2, ... in creation order on every peer, owned by the server.
        static void NumberSceneViews()
        {
            loadedAt = Engine.FrameCount;
            held.Clear();
            gone.RemoveWhere(id => id < IdsPerPlayer);
            var n = 0;
            foreach (var v in Engine.Objects.SelectMany(o => o.components.OfType<NetworkView>()).Where(v => v.viewID.id == 0).ToList())
                Own(v, ++n, 0);
        }

        // Each frame: messages held for views that now exist, then what came in (until a level
        // load is asked for), then the transforms of this peer's views that moved. As in Unity,
        // a new scene's Start calls come before its first messages.
        static void Pump()
        {
            // Incoming messages wait here while a level load is pending and during the frame in
            // which a scene was loaded; Unity keeps delivering them unless
            // Network.isMessageQueueRunning is set to false.
            if (Engine.pendingLevel != null || Engine.FrameCount == loadedAt)
                return;
            foreach (var m in held.ToList())
            {
                if (gone.Contains(m.view))
                    held.Remove(m);
                else if (Find(m.view) != null)
                {
                    held.Remove(m);
                    Apply(m, true);
                }
            }
            while (Engine.pendingLevel == null && inbox.TryDequeue(out var m))
                Handle(m);
            if (peerType != NetworkPeerType.Server && peerType != NetworkPeerType.Client)
                return;
            // Each numbered view this peer owns sends its transform whenever it moves, whatever
            // the view observes or how it is set to synchronize; Unity syncs only the view's
            // observed component, by its stateSynchronization setting, and calls
            // OnSerializeNetworkView for scripts.
            foreach (var (id, v) in views.ToList())
            {
                if (v == null)
                    views.Remove(id);
                else if (v.owner == me && (v.transform.position != v.sentPosition || !v.transform.rotation.Equals(v.sentRotation)))
                    SendTransform(v, null);
            }
        }

        static void SendTransform(NetworkView v, Peer to)
        {
            (v.sentPosition, v.sentRotation) = (v.transform.position, v.transform.rotation);
            var m = new Msg { kind = 'T', from = me, view = v.viewID.id, args = new object[] { v.sentPosition, v.sentRotation } };
            if (to == null)
                Send(m);
            else
                Write(to, m);
        }

        static void Handle(Msg m)
        {
            if (m.kind == 'M')
            {
                if (m.args.Length > 1)
                    MasterServer.hosts = (HostData[])m.args[1];
                Engine.Broadcast(m.name, m.args[0]);
            }
            else if (m.kind == 'J')
                Join(m.peer);
            else if (m.peer != server && !clients.Contains(m.peer))
                return; // from a connection that is closed
            else if (m.kind == 'L' || m.kind == 'Q')
                Lost(m.peer, m.kind == 'Q');
            else if (isServer)
            {
                m.from = m.peer.player.index;
                m.bytes = null;
                Route(m);
                if (m.to == -1 || m.to == 0)
                    Apply(m, false);
            }
            else
                Apply(m, false);
        }

        static void Join(Peer peer)
        {
            // A peer beyond the limit is simply cut off, so it reports ConnectionFailed; Unity
            // tells it TooManyConnectedPlayers.
            if (!isServer || clients.Count >= maxConnections)
            {
                peer.tcp.Close();
                return;
            }
            peer.player = new NetworkPlayer { index = ++lastPlayer, guid = Guid.NewGuid().ToString("N") };
            Write(peer, new Msg { kind = 'W', view = peer.player.index, name = peer.player.guid });
            // The server's OnPlayerConnected speaks to the new peer before what is buffered, so
            // that its options come before a running match's StartGame.
            var replay = buffer.ToList();
            clients.Add(peer);
            Engine.Broadcast("OnPlayerConnected", peer.player);
            foreach (var m in replay)
                Write(peer, m);
            foreach (var v in views.Values.Where(v => v != null && v.viewID.id > IdsPerPlayer).ToList())
                SendTransform(v, peer);
        }

        static void Lost(Peer peer, bool told)
        {
            if (isServer)
            {
                clients.Remove(peer);
                peer.tcp.Close();
                Engine.Broadcast("OnPlayerDisconnected", peer.player);
                return;
            }
            var connecting = peerType == NetworkPeerType.Connecting;
            Reset();
            if (connecting)
                Engine.Broadcast("OnFailedToConnect", NetworkConnectionError.ConnectionFailed);
            else
                Engine.Broadcast("OnDisconnectedFromServer", told ? NetworkDisconnection.Disconnected : NetworkDisconnection.LostConnection);
        }

        static void Apply(Msg m, bool retry)
        {
            switch (m.kind)
            {
                case 'W':
                    (me, peerType) = (m.view, NetworkPeerType.Client);
                    Engine.Broadcast("OnConnectedToServer");
                    return;
                case 'I':
                    var prefab = Engine.FindPrefab(m.name);
                    if (prefab == null)
                        Debug.Log("Network.Instantiate: there is no prefab named " + m.name);
                    else
                        Own(((GameObject)Object.Instantiate(prefab, (Vector3)m.args[0], (Quaternion)m.args[1])).networkView, m.view, m.from);
                    return;
                case 'P':
                    RemoveRPCs(new NetworkPlayer { index = m.view });
                    return;
                case 'V':
                    RemoveRPCs(new NetworkViewID { id = m.view });
                    return;
            }
            var view = Find(m.view);
            var wait = !retry && held.Any(h => h.view == m.view);
            // Unity drops a message whose view it can't find and logs a warning, rather than
            // holding it.
            if (view == null || wait)
            {
                // Held, in order, until the view is made (dropped if it is gone).
                if (m.kind == 'D' && !wait)
                    gone.Add(m.view);
                else if (!gone.Contains(m.view))
                    held.Add(m);
                return;
            }
            if (m.kind == 'D')
            {
                gone.Add(m.view);
                Object.Destroy(view.gameObject);
            }
            else if (m.kind == 'R')
                Call(view, m.name, m.args);
            else if (m.kind == 'T')
            {
                // Moved as a body would be, so that the server's triggers see other peers' players.
                (view.sentPosition, view.sentRotation) = ((Vector3)m.args[0], (Quaternion)m.args[1]);
                view.rigidbody?.MovePosition(view.sentPosition);
                view.transform.position = view.sentPosition;
                view.transform.rotation = view.sentRotation;
            }
        }
    }

    /// <summary>
    /// Talks one line at a time to the master server: "REGISTER type port name" on a connection
    /// kept while the host runs (answered "OK"), or "LIST type" (answered "HOST ip port name"
    /// lines, then "END").
    /// </summary>
    public static class MasterServer
    {
        public static string ipAddress = "127.0.0.1";
        public static int port = 23466;
        internal static HostData[] hosts = new HostData[0];
        static TcpClient registration;

        public static void RegisterHost(string gameTypeName, string gameName)
        {
            if (!Network.isServer)
                return;
            Unregister();
            var line = "REGISTER " + gameTypeName + " " + Network.listenPort + " " + (gameName ?? "").Replace('\n', ' ');
            var tcp = registration = new TcpClient();
            Ask(tcp, line, r => r.ReadLine() == "OK" ? new object[] { MasterServerEvent.RegistrationSucceeded } : null);
        }

        public static HostData[] PollHostList() => hosts;

        internal static void Unregister()
        {
            registration?.Dispose();
            registration = null;
        }

        public static void RequestHostList(string gameTypeName)
        {
            Ask(new TcpClient(), "LIST " + gameTypeName, r =>
            {
                var list = new List<HostData>();
                for (string line; (line = r.ReadLine()) != null && line != "END";)
                {
                    var f = line.Split(' ', 4);
                    list.Add(new HostData { ip = new[] { f[1] }, port = int.Parse(f[2]), gameName = f.Length > 3 ? f[3] : "" });
                }
                return new object[] { MasterServerEvent.HostListReceived, list.ToArray() };
            });
        }

        // Asks on a thread; the answer reaches the scene's MonoBehaviours on the main thread.
        static void Ask(TcpClient tcp, string line, Func<StreamReader, object[]> read)
        {
            var (ip, p) = (ipAddress, port);
            new Thread(() =>
            {
                object[] answer = null;
                try
                {
                    tcp.Connect(ip, p);
                    var s = tcp.GetStream();
                    new StreamWriter(s) { AutoFlush = true }.WriteLine(line);
                    answer = read(new StreamReader(s));
                }
                catch (Exception) { }
                if (answer == null)
                    Network.Post(new Network.Msg { kind = 'M', name = "OnFailedToConnectToMasterServer", args = new object[] { NetworkConnectionError.ConnectionFailed } });
                else
                    Network.Post(new Network.Msg { kind = 'M', name = "OnMasterServerEvent", args = answer });
                if (tcp != registration)
                    tcp.Dispose();
            }) { IsBackground = true }.Start();
        }
    }
}
