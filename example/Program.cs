// The start: plays the engine's part (scenes, prefabs, the player's hands) for the game's code, on
// commands typed one a line; see README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Runs several copies of the game in one process from standard input: a player prefab built
// outside every world, one scene layout handed to SceneManager, then a loop of typed commands.
// host, server and join each make a new World, load menuScene in it and start networking there. as
// switches worlds, a number advances every world by that many frames, and the other commands act
// on the chosen world, whose state is printed after each accepted line. The invariant culture
// keeps decimal points as dots when numbers are parsed and printed.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
// The first layer name asked for gets 8 in this engine, so ground is 8 and groundMask below is 1
// << 8 = 256; the floor and crate carry this layer.
int ground = LayerMask.NameToLayer("ground");

GameObject Make(string name, GameObject parent = null, float y = 0, string tag = "Untagged") {
	var go = new GameObject(name, parent?.transform) { tag = tag };
	go.transform.localPosition = new Vector3(0, y, 0);
	return go;
}

GameObject Box(string name, float x, float y, float z, float width, float height, float depth, string tag) {
	var go = Make(name, null, 0, tag);
	go.transform.localPosition = new Vector3(x, y, z);
	go.AddComponent<BoxCollider>().size = new Vector3(width, height, depth);
	return go;
}

// the prefabs, outside every world
var player = Make("Player", null, 1, "Player");
// References set on the prefab point into its own tree, and Instantiate repoints them at each
// clone's matching part; deadPlayer is a separate root, so every clone's field still holds this
// one object, which is outside every world.
var pm = player.AddComponent<playerManager>();
pm.controller = player.AddComponent<CharacterController>();
pm.animator = player.AddComponent<Animator>();
player.AddComponent<AudioSource>();
player.AddComponent<NetworkIdentity>();
pm.body = Make("body", player);
pm.body.AddComponent<Renderer>();
pm.camera = Make("camera", player, 0.6f);
pm.camera.AddComponent<Camera>();
pm.camera.AddComponent<mouseLook>().playerBody = player.transform;
pm.groundCheck = Make("groundCheck", player, -1).transform;
pm.groundMask = 1 << ground;
pm.nameTag_go = Make("nameTag", player).AddComponent<TMP_Text>();
pm.deadPlayer = Box("deadPlayer", 0, 0, 0, 2, 1, 2, "deadPlayer");
Make("name", pm.deadPlayer).AddComponent<TMP_Text>();
Make("body", pm.deadPlayer).AddComponent<Renderer>();

// one layout serves menuScene, lobbyScene and mainScene
UnityEngine.SceneManagement.SceneManager.builder = scene => {
	Make("EventSystem").AddComponent<EventSystem>();
	var canvas = Make("Canvas");
	var ui = canvas.AddComponent<UIManager>();
	ui.container = Make("prompts", canvas);
	foreach (var name in new[] { "colour", "start", "kill", "emergency", "report" }) {
		var prompt = Make(name, ui.container);
		prompt.SetActive(false);
		Make("text", prompt).AddComponent<TMP_Text>().text = name;
	}
	ui.playerColourPanel = Make("playerColourPanel", canvas);
	ui.playerColourPanel.AddComponent<RawImage>();
	var pause = canvas.AddComponent<pauseMenu>();
	// Sliders start at 0, which pauseMenu turns into sensitivity 10 and field of view 30 while
	// paused; the slide command sets them.
	pause.sensitivity = Make("sensitivity", canvas).AddComponent<Slider>();
	pause.fov = Make("fov", canvas).AddComponent<Slider>();
	if (!GameObject.Find("NetworkManager")) {
		var manager = Make("NetworkManager");
		UnityEngine.Object.DontDestroyOnLoad(manager);
		var m = manager.AddComponent<MynetworkManager>();
		m.playerPrefab = player;
		m.onlineScene = "lobbyScene";
	}
	Box("floor", 0, -0.5f, 0, 40, 1, 40, "Untagged").layer = ground;
	Box("colour station", 0, 1.5f, 4, 1, 1, 1, "colourChange");
	Box("start button", 0, 1.5f, -4, 1, 1, 1, "startMatch");
	Box("emergency button", -4, 1.5f, 0, 1, 1, 1, "emergency");
	// Centred at y 0.5 with height 1, the crate rests on the floor's top at 0. When a networked
	// world's scene loads, the crate is the only identity without a netId, so it gets netId 1000
	// in each such world.
	var crate = Box("crate", 0, 0.5f, 2, 1, 1, 1, "grabbable");
	crate.layer = ground;
	crate.AddComponent<Rigidbody>();
	crate.AddComponent<rigidBodyManager>();
	crate.AddComponent<NetworkIdentity>();
};

string Name(Color c) => typeof(Color).GetProperties(BindingFlags.Static | BindingFlags.Public).FirstOrDefault(p => (Color)p.GetValue(null) == c)?.Name;
MynetworkManager Manager() => GameObject.Find("NetworkManager").GetComponent<MynetworkManager>();
T Find<T>(string name) where T : Component => GameObject.Find(name)?.GetComponent<T>();

// game N's screen
void Show() {
	var me = World.current.objects.Select(o => o.GetComponent<playerManager>()).FirstOrDefault(p => p && p.isLocalPlayer);
	var c = NetworkClient.connection;
	var m = Manager();
	var flags = new[] { (me && me.animator.bools?.GetValueOrDefault("isWalking") == true, "walking"), (me && me.animator.trigger == "isDancing", "dancing"),
		(c?.dead == true, "dead"), (c?.imposter == true, "imposter"), (c?.matchStarted == true, "match started"), (m.isPaused, "paused") };
	var prompt = Enumerable.Range(0, 5).Select(Find<UIManager>("Canvas").container.transform.GetChild).FirstOrDefault(t => t.gameObject.activeSelf);
	Console.WriteLine($"game {World.current.number}: {World.current.scene} {m.mode}" + (me ? $" | {me.getTag()} {Name(Find<RawImage>("playerColourPanel").color)}"
		+ $" at {me.transform.position} looking {me.camera.transform.forward} | sensitivity {me.camera.GetComponent<mouseLook>().mouseSensitivity:F1}"
		+ $" fov {me.camera.GetComponent<Camera>().fieldOfView:F1}" : "") + string.Concat(flags.Where(f => f.Item1).Select(f => " | " + f.Item2))
		+ (prompt ? $" | prompt {prompt.gameObject.name}: {prompt.GetComponentInChildren<TMP_Text>().text}" : ""));
	foreach (var o in World.current.objects.Where(o => o.activeInHierarchy).ToList()) {
		var p = o.GetComponent<playerManager>();
		if (p && p != me) Console.WriteLine($"  player {p.getTag()} {Name(p.body.GetComponent<Renderer>().color)} at {o.transform.position}{(p.camera.activeSelf ? " camera on" : "")}");
		if (o.tag == "deadPlayer") Console.WriteLine($"  body {o.GetComponentInChildren<TMP_Text>().text} {Name(o.GetComponentInChildren<Renderer>().color)} at {o.transform.position}");
		if (o.name == "crate") Console.WriteLine($"  crate at {o.transform.position}");
	}
}

// Index into World.all of the chosen world. It starts at 0 before any world is made, so until
// host, server or join runs, World.current is null and other commands are rejected.
int n = 0;
string line;
while ((line = Console.ReadLine()) != null) {
	// Splits on whitespace but keeps Mouse X=value and Mouse Y=value whole, because those axis
	// names hold a space: 10 w Mouse X=0.5 gives 10, w and Mouse X=0.5.
	var a = Regex.Matches(line, @"Mouse [XY]=\S+|\S+").Select(m => m.Value).ToArray();
	if (a.Length == 0) continue;
	World.current = World.all.ElementAtOrDefault(n);
	try {
		if (a[0] is "host" or "server" or "join") {
			World.current = new World();
			n = World.current.number;
			World.current.Load("menuScene");
			if (a.Length > 1) Manager().nameTag = string.Join(" ", a.Skip(1));
			if (a[0] == "host") Manager().StartHost();
			else if (a[0] == "server") Manager().StartServer();
			else Manager().StartClient();
		} else if (a[0] == "as" && a.Length == 2 && int.TryParse(a[1], out int k) && k >= 0 && k < World.all.Count) n = k;
		else if (World.current == null) throw new FormatException();
		else if (int.TryParse(a[0], out int frames)) {
			// Keys and axes are held in this world only, while every world advances. For example,
			// 50 w is one second at 1/50 s a frame with w down, and GetKeyDown sees w on the first
			// of those frames at most.
			var w = World.current;
			// A repeated axis name makes ToDictionary throw ArgumentException, and a bad number
			// makes float.Parse throw FormatException; the catch below reports the line before any
			// key is held.
			w.axes = a.Skip(1).Where(i => i.Contains('=')).ToDictionary(i => i.Split('=')[0], i => float.Parse(i.Split('=')[1]));
			w.keys.UnionWith(a.Skip(1).Where(i => !i.Contains('=')));
			for (int i = 0; i < frames; i++) World.Frame();
			// Emptying the sets releases everything on the next frame, when GetKeyUp reports the
			// keys.
			w.keys.Clear();
			w.axes.Clear();
		} else if (a[0] == "mic" && a.Length == 2) {
			// Reads 16-bit samples after a 44-byte header, scaled so 16384 gives 0.5. A 144-byte
			// file queues 50 samples, which World.Frame moves into a recording as frames pass. A
			// missing file throws IOException, and a file of 42 bytes or fewer throws
			// ArgumentException.
			var wav = File.ReadAllBytes(a[1]);
			World.current.micInput = new(Enumerable.Range(0, (wav.Length - 44) / 2).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i) / 32768f));
		} else if (line is "ptt on" or "ptt off") Manager().pushToTalk = a[1] == "on";
		else if (a[0] == "slide" && a.Length == 3 && Find<Slider>(a[1]) is Slider slider) slider.value = float.Parse(a[2]);
		else if (line == "leave" && Manager().mode != NetworkManagerMode.Offline) {
			if (Manager().mode == NetworkManagerMode.ClientOnly) Manager().StopClient();
			else Manager().StopHost();
		} else throw new FormatException();
	}
	catch (Exception e) when (e is FormatException or IOException or ArgumentException) {
		Console.WriteLine("? can't read: " + line);
		continue;
	}
	// World.Frame leaves World.current at the last world it ran, so the chosen world is set back
	// before printing.
	World.current = World.all[n];
	Show();
}
