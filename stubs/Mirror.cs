// Stand-in for the Mirror networking library, not Mirror: does its work between the worlds of this one
// process. The weaver in stubs/Weaver makes each [Command], [ClientRpc] and [TargetRpc] call SendRpc.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public enum NetworkManagerMode { Offline, ServerOnly, ClientOnly, Host }

    public class SyncVarAttribute : Attribute { public string hook; }
    public class CommandAttribute : Attribute { }
    public class ClientRpcAttribute : Attribute { public bool includeOwner = true; }
    public class TargetRpcAttribute : Attribute { }
    public class ServerCallbackAttribute : Attribute { }

    // the game keeps its match state on the connections
    public class NetworkConnection
    {
        public bool dead, imposter, matchStarted;
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public int connectionId;
        public bool isReady = true;
        internal NetworkManager manager;
        internal uint netId;
        internal World world => manager.gameObject.world;
    }

    public class NetworkIdentity : Component
    {
        public uint netId;
        public bool isLocalPlayer;
        public NetworkConnectionToClient connectionToClient;
    }

    public static class NetworkClient
    {
        internal static Dictionary<World, NetworkConnection> worlds = new Dictionary<World, NetworkConnection>();
        public static NetworkConnection connection => worlds.GetValueOrDefault(World.current);
    }

    public static class NetworkServer
    {
        internal static World world;
        public static bool matchStarted;
        public static Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static bool active => world != null && World.current == world;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public bool isLocalPlayer => GetComponent<NetworkIdentity>().isLocalPlayer;
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }

        // the woven method hands its call here; its body is in UserCode_<name>
        protected void SendRpc(string name, object[] args)
        {
            var method = GetType().GetMethod(name, All);
            var body = GetType().GetMethod("UserCode_" + name, All);
            var server = Copy(NetworkServer.world);
            if (method.IsDefined(typeof(CommandAttribute)))
            {
                if (!isLocalPlayer || !server) return;
                var fields = SyncVars(GetType());
                var before = fields.Select(f => f.GetValue(server)).ToList();
                server.Run(body, args);
                foreach (var copy in NetworkClient.worlds.Keys.Select(Copy).Where(c => c).ToList())
                    for (int i = 0; i < fields.Length; i++)
                        if (!Equals(before[i], fields[i].GetValue(server)))
                            copy.Sync(fields[i], copy == server ? before[i] : fields[i].GetValue(copy), fields[i].GetValue(server));
            }
            else if (method.GetCustomAttribute<ClientRpcAttribute>() is ClientRpcAttribute rpc)
            {
                foreach (var copy in NetworkClient.worlds.Keys.Select(Copy).Where(c => c && (rpc.includeOwner || !c.isLocalPlayer)).ToList())
                    copy.Run(body, args);
            }
            else
            {
                var target = args.FirstOrDefault() as NetworkConnectionToClient ?? GetComponent<NetworkIdentity>().connectionToClient;
                var copy = Copy(target.world);
                if (copy) copy.Run(body, args);
            }
        }

        // this object's copy in another world, by netId
        NetworkBehaviour Copy(World w) => (NetworkBehaviour)NetworkManager.Find(w, GetComponent<NetworkIdentity>().netId)?.gameObject.components
            .FirstOrDefault(c => c.GetType() == GetType());

        // runs the body in this copy's world, with GameObject arguments swapped for their copies there
        void Run(MethodInfo body, object[] args)
        {
            var w = gameObject.world;
            var swapped = args.Select(a => a is GameObject g ? NetworkManager.Find(w, g.GetComponent<NetworkIdentity>().netId)?.gameObject : a).ToArray();
            if (swapped.Count(a => a is GameObject) == args.Count(a => a is GameObject)) World.Run(w, () => body.Invoke(this, swapped));
        }

        internal static FieldInfo[] SyncVars(Type t) => t.GetFields(All).Where(f => f.IsDefined(typeof(SyncVarAttribute))).ToArray();

        internal void Sync(FieldInfo field, object old, object value)
        {
            field.SetValue(this, value);
            var hook = GetType().GetMethod(field.GetCustomAttribute<SyncVarAttribute>().hook, All);
            World.Run(gameObject.world, () => hook?.Invoke(this, new[] { old, value }));
        }

        // a client's new copy gets the server copy's values
        internal void SyncFrom(NetworkBehaviour server)
        {
            foreach (var f in SyncVars(GetType()).Where(f => !Equals(f.GetValue(this), f.GetValue(server))))
                Sync(f, f.GetValue(this), f.GetValue(server));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public NetworkManagerMode mode;
        public GameObject playerPrefab;
        public string onlineScene, offlineScene;
        static NetworkManager server;
        static int nextConnectionId = 1;
        static uint nextNetId = 1;

        static NetworkManager()
        {
            SceneManager.sceneLoaded += scene => Loaded(World.current);
        }

        static IEnumerable<World> Worlds() => NetworkClient.worlds.Keys.Prepend(NetworkServer.world).Where(w => w != null).Distinct().ToList();

        static IEnumerable<NetworkIdentity> Identities(World w) => w.objects.Select(o => o.GetComponent<NetworkIdentity>()).Where(i => i).ToList();

        internal static NetworkIdentity Find(World w, uint netId) => w == null ? null : Identities(w).FirstOrDefault(i => i.netId == netId);

        public void StartServer()
        {
            mode = NetworkManagerMode.ServerOnly;
            server = this;
            NetworkServer.world = gameObject.world;
            gameObject.world.Load(onlineScene);
        }

        public void StartHost()
        {
            mode = NetworkManagerMode.Host;
            server = this;
            NetworkServer.world = gameObject.world;
            Connect(0);
        }

        public void StartClient()
        {
            if (NetworkServer.world == null)
            {
                Debug.LogError("no server to join");
                return;
            }
            mode = NetworkManagerMode.ClientOnly;
            Connect(nextConnectionId++);
        }

        void Connect(int id)
        {
            var c = new NetworkConnectionToClient { connectionId = id, manager = this, netId = nextNetId++ };
            NetworkServer.connections[id] = c;
            foreach (var w in Worlds().Where(w => w != gameObject.world)) Spawn(w, new[] { c });
            NetworkClient.worlds[gameObject.world] = new NetworkConnection();
            gameObject.world.Load(id == 0 ? onlineScene : NetworkServer.world.scene);
        }

        // scene objects get the same netId in every world; then every connection's player is made there
        static void Loaded(World w)
        {
            if (!Worlds().Contains(w)) return;
            uint sceneId = 1000;
            foreach (var i in Identities(w).Where(i => i.netId == 0)) i.netId = sceneId++;
            Spawn(w, NetworkServer.connections.Values.ToArray());
        }

        static void Spawn(World w, NetworkConnectionToClient[] connections)
        {
            World.Run(w, () =>
            {
                var made = connections.SelectMany(c =>
                {
                    var go = Instantiate(server.playerPrefab, server.playerPrefab.transform.position + Vector3.right * (2 * c.connectionId), Quaternion.identity);
                    var identity = go.GetComponent<NetworkIdentity>();
                    identity.netId = c.netId;
                    identity.isLocalPlayer = c.world == w;
                    if (w == NetworkServer.world) identity.connectionToClient = c;
                    var behaviours = go.GetComponents<NetworkBehaviour>();
                    foreach (var b in w == NetworkServer.world ? new NetworkBehaviour[0] : behaviours)
                        b.SyncFrom((NetworkBehaviour)Find(NetworkServer.world, c.netId).gameObject.components.First(s => s.GetType() == b.GetType()));
                    return behaviours;
                }).ToList();
                if (w == NetworkServer.world) foreach (var b in made) b.OnStartServer();
                if (NetworkClient.worlds.ContainsKey(w)) foreach (var b in made) b.OnStartClient();
            });
        }

        public void ServerChangeScene(string newSceneName)
        {
            foreach (var w in Worlds()) w.Load(newSceneName);
        }

        public void StopClient() => Drop(NetworkServer.connections.Values.First(c => c.manager == this));

        // the host's stop ends every client's game
        public void StopHost()
        {
            foreach (var c in NetworkServer.connections.Values.ToList()) Drop(c);
            NetworkServer.world = null;
            if (mode != NetworkManagerMode.Offline) Stop();
        }

        static void Drop(NetworkConnectionToClient c)
        {
            foreach (var w in Worlds()) foreach (var i in Identities(w).Where(i => i.netId == c.netId)) Destroy(i.gameObject);
            NetworkServer.connections.Remove(c.connectionId);
            NetworkClient.worlds.Remove(c.world);
            c.manager.Stop();
        }

        void Stop()
        {
            mode = NetworkManagerMode.Offline;
            if (!string.IsNullOrEmpty(offlineScene)) gameObject.world.Load(offlineScene);
        }
    }
}
