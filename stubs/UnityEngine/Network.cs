// Stand-in for the Unity engine: legacy networking and the master server, as an unconnected game
// answers.
using System;

namespace UnityEngine
{
    public enum NetworkPeerType { Disconnected, Server, Client, Connecting }

    public enum NetworkConnectionError { NoError, CreateSocketOrThreadFailure, ConnectionFailed }

    public enum NetworkDisconnection { LostConnection, Disconnected }

    public enum RPCMode { Server, Others, OthersBuffered, All, AllBuffered }

    public enum MasterServerEvent { RegistrationFailedGameName, RegistrationFailedGameType, RegistrationFailedNoServer, RegistrationSucceeded, HostListReceived }

    public struct NetworkPlayer
    {
        public string guid { get; internal set; }
    }

    public struct NetworkViewID
    {
        internal int id;
    }

    public class HostData
    {
        public string gameName;
        public string[] ip;
        public int port;
    }

    public class NetworkView : Behaviour
    {
        public NetworkViewID viewID { get; internal set; }

        public bool isMine => true;

        public void RPC(string name, RPCMode mode, params object[] args) { }

        public void RPC(string name, NetworkPlayer target, params object[] args) { }
    }

    public static class Network
    {
        public static NetworkPeerType peerType => NetworkPeerType.Disconnected;

        public static bool isServer => peerType == NetworkPeerType.Server;

        public static NetworkConnectionError InitializeServer(int connections, int listenPort, bool useNat) => NetworkConnectionError.CreateSocketOrThreadFailure;

        public static NetworkConnectionError Connect(HostData hostData) => NetworkConnectionError.ConnectionFailed;

        public static void Disconnect() { }

        public static bool HavePublicAddress() => false;

        public static Object Instantiate(Object prefab, Vector3 position, Quaternion rotation, int group) => Object.Instantiate(prefab, position, rotation);

        public static void Destroy(GameObject gameObject) => Object.Destroy(gameObject);

        public static void RemoveRPCs(NetworkPlayer player) { }

        public static void RemoveRPCs(NetworkViewID viewID) { }

        public static void DestroyPlayerObjects(NetworkPlayer player) { }
    }

    public static class MasterServer
    {
        public static string ipAddress = "127.0.0.1";
        public static int port = 23466;

        public static void RegisterHost(string gameTypeName, string gameName) { }

        public static void RequestHostList(string gameTypeName) { }

        public static HostData[] PollHostList() => new HostData[0];
    }
}
