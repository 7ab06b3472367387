// Stand-in for the Mirror networking library, not Mirror: does its work between the worlds of this one
// process. The weaver in stubs/Weaver makes each [Command], [ClientRpc] and [TargetRpc] call SendRpc.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror {
	public enum NetworkManagerMode { Offline, ServerOnly, ClientOnly, Host }
	public class SyncVarAttribute : Attribute { public string hook; }
	public class CommandAttribute : Attribute { }
	public class ClientRpcAttribute : Attribute { public bool includeOwner = true; }
	public class TargetRpcAttribute : Attribute { }
	public class ServerCallbackAttribute : Attribute { }

	// the game keeps its match state on the connections
	public class NetworkConnection {
		public bool dead, imposter, matchStarted;
	}

	public class NetworkConnectionToClient : NetworkConnection {
		public int connectionId;
		public bool isReady = true;
		internal NetworkManager manager;
		internal uint netId;
		internal World world => manager.gameObject.world;
	}

	public class NetworkIdentity : Component {
		public uint netId;
		public bool isLocalPlayer;
		public NetworkConnectionToClient connectionToClient;
	}

	public static class NetworkClient {
		internal static Dictionary<World, NetworkConnection> worlds = new();
		public static NetworkConnection connection => worlds.GetValueOrDefault(World.current);
	}

	public static class NetworkServer {
		internal static World world;
		public static bool matchStarted;
		public static Dictionary<int, NetworkConnectionToClient> connections = new();
		public static bool active => world != null && World.current == world;
	}

	public class NetworkBehaviour : MonoBehaviour {
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		public bool isLocalPlayer => GetComponent<NetworkIdentity>().isLocalPlayer;
		public virtual void OnStartServer() { }
		public virtual void OnStartClient() { }

		// each woven method hands its call here; its body is in UserCode_<name>
		protected void SendRpc(string name, object[] args) {
			var method = GetType().GetMethod(name, All);
			var body = GetType().GetMethod("UserCode_" + name, All);
			var server = Copy(NetworkServer.world);
			var clients = NetworkClient.worlds.Keys.Select(Copy).Where(c => c).ToList();
			if (method.IsDefined(typeof(CommandAttribute))) {
				if (!isLocalPlayer || !server) return;
				// SyncVars reach clients only here, from values that differ on the server copy
				// before and after a command, and through SyncFrom when a player is spawned.
				// Mirror sends a SyncVar change made on the server by any code.
				var before = SyncVars().Select(f => f.GetValue(server)).ToList();
				server.Run(body, args);
				foreach (var (f, old) in SyncVars().Zip(before).Where(v => !Equals(v.Second, v.First.GetValue(server))))
					clients.ForEach(c => c.Sync(f, c == server ? old : f.GetValue(c), f.GetValue(server)));
			} else if (method.GetCustomAttribute<ClientRpcAttribute>() is ClientRpcAttribute rpc)
				clients.Where(c => rpc.includeOwner || !c.isLocalPlayer).ToList().ForEach(c => c.Run(body, args));
			else if (Copy((args.FirstOrDefault() as NetworkConnectionToClient ?? GetComponent<NetworkIdentity>().connectionToClient).world) is var target && target)
				target.Run(body, args);
		}

		// this object's copy in a world, by netId
		internal NetworkBehaviour Copy(World w) =>
			(NetworkBehaviour)NetworkManager.Find(w, GetComponent<NetworkIdentity>().netId)?.gameObject.components.FirstOrDefault(c => c.GetType() == GetType());

		// runs the body in this copy's world, with GameObject arguments swapped for their copies there; skipped where one is gone
		void Run(MethodInfo body, object[] args) {
			var swapped = args.Select(a => a is GameObject g ? NetworkManager.Find(gameObject.world, g.GetComponent<NetworkIdentity>().netId)?.gameObject : a).ToArray();
			// A call whose GameObject argument has no copy in the receiving world is skipped;
			// Mirror would run it with null for that argument.
			if (swapped.Count(a => a is GameObject) == args.Count(a => a is GameObject)) World.Run(gameObject.world, () => body.Invoke(this, swapped));
		}

		IEnumerable<FieldInfo> SyncVars() => GetType().GetFields(All).Where(f => f.IsDefined(typeof(SyncVarAttribute)));

		void Sync(FieldInfo field, object old, object value) {
			field.SetValue(this, value);
			var hook = GetType().GetMethod(field.GetCustomAttribute<SyncVarAttribute>().hook, All);
			World.Run(gameObject.world, () => hook?.Invoke(this, new[] { old, value }));
		}

		// a client's new copy gets the server copy's values
		internal void SyncFrom(NetworkBehaviour server) {
			foreach (var f in SyncVars().Where(f => !Equals(f.GetValue(this), f.GetValue(server)))) Sync(f, f.GetValue(this), f.GetValue(server));
		}
	}

	public class NetworkManager : MonoBehaviour {
		public NetworkManagerMode mode;
		public GameObject playerPrefab;
		public string onlineScene, offlineScene;
		static NetworkManager server;
		static int nextConnectionId = 1;
		static uint nextNetId = 1;

		static NetworkManager() => SceneManager.sceneLoaded += scene => Loaded(World.current);

		static List<World> Worlds() => NetworkClient.worlds.Keys.Prepend(NetworkServer.world).Where(w => w != null).Distinct().ToList();

		static List<NetworkIdentity> Identities(World w) => w.objects.Select(o => o.GetComponent<NetworkIdentity>()).Where(i => i).ToList();

		internal static NetworkIdentity Find(World w, uint netId) => w == null ? null : Identities(w).FirstOrDefault(i => i.netId == netId);

		void Serve(NetworkManagerMode mode) => (this.mode, server, NetworkServer.world) = (mode, this, gameObject.world);

		public void StartServer() {
			Serve(NetworkManagerMode.ServerOnly);
			gameObject.world.Load(onlineScene);
		}

		public void StartHost() {
			Serve(NetworkManagerMode.Host);
			Connect(0);
		}

		public void StartClient() {
			if (NetworkServer.world == null) Debug.LogError("no server to join");
			else {
				mode = NetworkManagerMode.ClientOnly;
				Connect(nextConnectionId++);
			}
		}

		// the new player is made in the other worlds; its own world then loads the server's scene
		void Connect(int id) {
			var c = new NetworkConnectionToClient { connectionId = id, manager = this, netId = nextNetId++ };
			NetworkServer.connections[id] = c;
			Worlds().Where(w => w != gameObject.world).ToList().ForEach(w => Spawn(w, c));
			NetworkClient.worlds[gameObject.world] = new();
			gameObject.world.Load(id == 0 ? onlineScene : NetworkServer.world.scene);
		}

		// scene objects get the same netId in every world; then every connection's player is made there
		static void Loaded(World w) {
			if (!Worlds().Contains(w)) return;
			uint sceneId = 1000;
			Identities(w).Where(i => i.netId == 0).ToList().ForEach(i => i.netId = sceneId++);
			Spawn(w, NetworkServer.connections.Values.ToArray());
		}

		static void Spawn(World w, params NetworkConnectionToClient[] connections) => World.Run(w, () => {
			var made = connections.SelectMany(c => {
				// Each player is placed 2 units to the right per connection id from the prefab's
				// position; Mirror's NetworkManager uses the prefab's own position when no start
				// positions are set.
				var go = Instantiate(server.playerPrefab, server.playerPrefab.transform.position + Vector3.right * (2 * c.connectionId), Quaternion.identity);
				var identity = go.GetComponent<NetworkIdentity>();
				(identity.netId, identity.isLocalPlayer) = (c.netId, c.world == w);
				if (w == NetworkServer.world) identity.connectionToClient = c;
				else foreach (var b in go.GetComponents<NetworkBehaviour>()) b.SyncFrom(b.Copy(NetworkServer.world));
				return go.GetComponents<NetworkBehaviour>();
			}).ToList();
			if (w == NetworkServer.world) made.ForEach(b => b.OnStartServer());
			if (NetworkClient.worlds.ContainsKey(w)) made.ForEach(b => b.OnStartClient());
		});

		public void ServerChangeScene(string newSceneName) => Worlds().ForEach(w => w.Load(newSceneName));

		public void StopClient() => Drop(NetworkServer.connections.Values.First(c => c.manager == this));

		// the host's stop ends every client's game
		public void StopHost() {
			NetworkServer.connections.Values.ToList().ForEach(Drop);
			NetworkServer.world = null;
			if (mode != NetworkManagerMode.Offline) Stop();
		}

		static void Drop(NetworkConnectionToClient c) {
			Worlds().ForEach(w => Identities(w).Where(i => i.netId == c.netId).ToList().ForEach(i => Destroy(i.gameObject)));
			NetworkServer.connections.Remove(c.connectionId);
			NetworkClient.worlds.Remove(c.world);
			c.manager.Stop();
		}

		void Stop() {
			mode = NetworkManagerMode.Offline;
			if (!string.IsNullOrEmpty(offlineScene)) gameObject.world.Load(offlineScene);
		}
	}
}
