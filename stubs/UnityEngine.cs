// Stand-in for the Unity engine, not Unity: a plain engine made from what the game's code calls. Every game
// is a World of its own inside this one process, with its own objects, scene, input and microphone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using N = System.Numerics;

namespace UnityEngine {
	public class World {
		public static List<World> all = new();
		public static World current;
		static bool inFrame;
		public List<GameObject> objects = new();
		public string scene = "";
		string pending;
		// what the player holds in the coming frames, set by the start
		public HashSet<string> keys = new();
		public Dictionary<string, float> axes = new();
		internal HashSet<string> now = new(), last = new();
		public Queue<float> micInput = new();
		internal AudioClip recording;
		internal int recorded;

		public World() => all.Add(this);
		public int number => all.IndexOf(this);

		public static void Run(World w, Action a) {
			var was = current;
			current = w;
			try { a(); } finally { current = was; }
		}

		// one frame of every world; scene loads asked for during it happen at its end
		public static void Frame() {
			inFrame = true;
			Time.time += Time.deltaTime;
			foreach (var w in all.ToList()) {
				current = w;
				(w.last, w.now) = (w.now, new(w.keys));
				var r = w.recording;
				for (int i = r == null ? 0 : (int)(r.frequency * Time.deltaTime); i > 0 && w.recorded < r.data.Length; i--)
					r.data[w.recorded++] = w.micInput.TryDequeue(out var sample) ? sample : 0;
				foreach (var c in w.Running()) {
					if (c is Behaviour { started: false } b) {
						b.started = true;
						Object.Call(c, "Start");
					}
					Object.Call(c, "FixedUpdate");
				}
				foreach (var c in w.Running()) Object.Call(c, "Update");
			}
			inFrame = false;
			foreach (var w in all.Where(w => w.pending != null).ToList()) w.Load(w.pending);
		}

		List<Component> Running() => objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).Where(c => c is not Behaviour { enabled: false }).ToList();

		// destroys all but the DontDestroyOnLoad objects, then builds the scene
		public void Load(string name) {
			pending = inFrame ? name : null;
			if (!inFrame) Run(this, () => {
				foreach (var o in objects.Where(o => !o.keep && o.transform.parent == null).ToList()) Object.Destroy(o);
				scene = name;
				SceneManager.builder(name);
				SceneManager.sceneLoaded?.Invoke(new Scene { name = name });
			});
		}
	}

	public class Object {
		internal bool destroyed;
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		public static implicit operator bool(Object o) => o is not null && !o.destroyed;

		internal static void Call(Component c, string name) {
			try { c.GetType().GetMethod(name, All, Type.EmptyTypes)?.Invoke(c, null); }
			catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
		}

		public static void DontDestroyOnLoad(GameObject go) => go.keep = true;

		/// <summary>
		/// Destroys the object and its children at once, OnDestroy included; Unity waits until the
		/// current frame's updates have ended.
		/// </summary>
		public static void Destroy(GameObject go) {
			foreach (var t in go.transform.children.ToList()) Destroy(t.gameObject);
			go.world?.objects.Remove(go);
			go.transform.parent?.children.Remove(go.transform);
			go.destroyed = true;
			World.Run(go.world, () => go.components.ForEach(c => { Call(c, "OnDestroy"); c.destroyed = true; }));
		}

		// clones the hierarchy into the current world and points references inside it at the clone's parts
		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) {
			var map = new Dictionary<Object, Object>();
			var go = Clone(original, null, map);
			go.transform.localPosition = position;
			go.transform.localRotation = rotation;
			var made = map.Values.OfType<Component>().ToList();
			foreach (var c in made)
				for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
					foreach (var f in t.GetFields(All | BindingFlags.DeclaredOnly))
						if (f.GetValue(c) is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
			// Awake runs on every clone's components even when the object is inactive, and no
			// OnEnable follows; Unity holds Awake back until an object is active.
			made.ForEach(c => Call(c, "Awake"));
			return go;
		}

		static GameObject Clone(GameObject o, Transform parent, Dictionary<Object, Object> map) {
			var go = new GameObject(o.name, parent) { tag = o.tag, layer = o.layer, activeSelf = o.activeSelf };
			(go.transform.localPosition, go.transform.localRotation) = (o.transform.localPosition, o.transform.localRotation);
			(map[o], map[o.transform]) = (go, go.transform);
			foreach (var c in o.components) {
				// MemberwiseClone leaves lists, dictionaries and arrays shared with the original;
				// Unity's Instantiate gives the clone its own copies of serialized collections.
				var copy = (Component)c.MemberwiseClone();
				go.components.Add(copy);
				map[c] = copy;
			}
			foreach (var t in o.transform.children) Clone(t.gameObject, go.transform, map);
			return go;
		}
	}

	public class GameObject : Object {
		public string name, tag = "Untagged";
		public int layer;
		public bool activeSelf = true;
		public Transform transform;
		internal List<Component> components = new();
		internal World world = World.current;
		internal bool keep;

		public GameObject(string name, Transform parent = null) {
			this.name = name;
			transform = new Transform { gameObject = this, parent = parent };
			parent?.children.Add(transform);
			world?.objects.Add(this);
		}

		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		public void SetActive(bool value) => activeSelf = value;
		public static GameObject Find(string name) => World.current.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
		/// <summary>
		/// No Awake runs for the added component, while Unity calls Awake at once on an active
		/// object.
		/// </summary>
		public T AddComponent<T>() where T : Component, new() {
			var c = new T { gameObject = this };
			components.Add(c);
			return c;
		}

		public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
		public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();
		/// <summary>
		/// Searches inactive children too; Unity's GetComponentInChildren skips inactive objects
		/// unless asked to include them.
		/// </summary>
		public T GetComponentInChildren<T>() where T : Component =>
			GetComponent<T>() ?? transform.children.Select(t => t.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
	}

	public class Component : Object {
		public GameObject gameObject;
		public Transform transform => gameObject.transform;
		public string tag { get => gameObject.tag; set => gameObject.tag = value; }
		public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
	}

	public class Behaviour : Component {
		public bool enabled = true;
		internal bool started;
	}

	public class MonoBehaviour : Behaviour { }

	public class Transform : Component {
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Transform parent;
		internal List<Transform> children = new();

		// the game sets these on root objects alone
		public Vector3 position {
			get => parent ? parent.position + parent.rotation * localPosition : localPosition;
			// The value is stored as the local position even under a parent, whereas Unity
			// converts a world value into the parent's space.
			set => localPosition = value;
		}
		public Quaternion rotation {
			get => parent ? parent.rotation * localRotation : localRotation;
			set => localRotation = value;
		}
		public Vector3 right => rotation * Vector3.right;
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 TransformDirection(Vector3 v) => rotation * v;
		public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers.x, eulers.y, eulers.z);
		public Transform GetChild(int i) => children[i];
		public int childCount => children.Count;
	}

	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
		public static Vector3 up => new(0, 1, 0);
		public static Vector3 right => new(1, 0, 0);
		public static Vector3 forward => new(0, 0, 1);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1;
		public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
		internal float this[int i] => i == 0 ? x : i == 1 ? y : z;
		public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
	}

	// rotations in degrees, applied z, then x, then y, as Unity does
	public struct Quaternion {
		N.Quaternion q;
		public static Quaternion identity => new() { q = N.Quaternion.Identity };
		public static Quaternion Euler(float x, float y, float z) => new() { q = N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad) };
		public static Quaternion Inverse(Quaternion r) => new() { q = N.Quaternion.Inverse(r.q) };
		public static Quaternion operator *(Quaternion a, Quaternion b) => new() { q = a.q * b.q };
		public static Vector3 operator *(Quaternion r, Vector3 v) {
			var t = N.Vector3.Transform(new(v.x, v.y, v.z), r.q);
			return new(t.X, t.Y, t.Z);
		}
		public Vector3 eulerAngles {
			get {
				Vector3 f = this * Vector3.forward, r = this * Vector3.right, u = this * Vector3.up;
				Func<float, float> degrees = a => (a * Mathf.Rad2Deg + 360) % 360;
				return new(degrees(MathF.Asin(-f.y)), degrees(MathF.Atan2(f.x, f.z)), degrees(MathF.Atan2(r.y, u.y)));
			}
		}
	}

	public static class Mathf {
		public const float PI = MathF.PI, Deg2Rad = PI / 180, Rad2Deg = 180 / PI;
		public static float Sqrt(float f) => MathF.Sqrt(f);
		public static float Asin(float f) => MathF.Asin(f);
		public static float Atan2(float y, float x) => MathF.Atan2(y, x);
		public static float Pow(float f, float p) => MathF.Pow(f, p);
		public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
	}

	public struct Color {
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
		public static Color blue => new(0, 0, 1);
		public static Color red => new(1, 0, 0);
		public static Color yellow => new(1, 0.92f, 0.016f);
		public static Color green => new(0, 1, 0);
		public static Color magenta => new(1, 0, 1);
		public static Color black => new(0, 0, 0);
		public static Color gray => new(0.5f, 0.5f, 0.5f);
		public static Color cyan => new(0, 1, 1);
		public static Color clear => new(0, 0, 0, 0);
		/// <summary>
		/// Compares exactly, field by field; Unity's Color == treats colours within a tiny
		/// tolerance as equal.
		/// </summary>
		public static bool operator ==(Color x, Color y) => x.Equals(y);
		public static bool operator !=(Color x, Color y) => !x.Equals(y);
	}

	public static class Random {
		static System.Random random = new();
		public static int Range(int min, int max) => random.Next(min, max);
	}

	public static class Debug {
		public static void Log(object message) => Console.WriteLine($"[game {World.current?.number}] {message}");
		public static void LogError(object message) => Log("error: " + message);
	}

	public static class Time {
		/// <summary>
		/// deltaTime never changes here, and World.Frame calls FixedUpdate once per frame. In
		/// Unity, deltaTime varies from frame to frame and FixedUpdate may run zero or several
		/// times in one frame.
		/// </summary>
		public static float time, deltaTime = 1 / 50f;
	}

	public static class Input {
		public static float GetAxis(string name) => World.current.axes.GetValueOrDefault(name);
		public static bool GetKey(string name) => World.current.now.Contains(name);
		public static bool GetKeyDown(string name) => GetKey(name) && !World.current.last.Contains(name);
		public static bool GetKeyUp(string name) => !GetKey(name) && World.current.last.Contains(name);
		public static bool GetButton(string name) => GetKey(name);
		public static bool GetButtonDown(string name) => GetKeyDown(name);
		public static bool GetButtonUp(string name) => GetKeyUp(name);
	}

	public struct LayerMask {
		public int value;
		// stands for the project's layer settings: each name gets a number of its own
		static Dictionary<string, int> layers = new();
		/// <summary>
		/// A name that no layer has still gets the next number from 8 up, whereas Unity gives -1.
		/// </summary>
		public static int NameToLayer(string name) => layers.TryGetValue(name, out var l) ? l : layers[name] = 8 + layers.Count;
		public static implicit operator int(LayerMask m) => m.value;
		public static implicit operator LayerMask(int v) => new() { value = v };
	}

	public struct RaycastHit {
		public Transform transform;
	}

	public static class Physics {
		// each box collider, and each character controller as a 1x2x1 box, of the current world
		static IEnumerable<(GameObject go, Vector3 min, Vector3 max, bool solid)> Boxes() =>
			from o in World.current.objects.Where(o => o.activeInHierarchy).ToList()
			from c in o.components
			let half = c is BoxCollider b ? b.size * 0.5f : new Vector3(0.5f, 1, 0.5f)
			where c is BoxCollider || c is CharacterController
			select (o, o.transform.position - half, o.transform.position + half, c is BoxCollider { isTrigger: false });

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) {
			hit = default;
			foreach (var b in Boxes()) {
				float near = 0, far = maxDistance;
				for (int i = 0; i < 3; i++) {
					float t1 = (b.min[i] - origin[i]) / direction[i], t2 = (b.max[i] - origin[i]) / direction[i];
					(near, far) = float.IsNaN(t1) || float.IsNaN(t2) ? (near, -1) : (Math.Max(near, Math.Min(t1, t2)), Math.Min(far, Math.Max(t1, t2)));
				}
				if (near > 0 && near <= far && near < maxDistance) (maxDistance, hit.transform) = (near, b.go.transform);
			}
			return hit.transform != null;
		}

		public static bool CheckSphere(Vector3 position, float radius, int layerMask) => Boxes().Any(b => (layerMask >> b.go.layer & 1) != 0
			&& Enumerable.Range(0, 3).Sum(i => MathF.Pow(Math.Max(0, Math.Max(b.min[i] - position[i], position[i] - b.max[i])), 2)) <= radius * radius);

		// the height that a box of this half size, moving from one centre to the other, stops at on top of a solid box
		internal static float? Land(GameObject self, Vector3 from, Vector3 to, Vector3 half, int excludeLayers) => Boxes()
			.Where(b => b.solid && b.go != self && (excludeLayers >> b.go.layer & 1) == 0 && from.y - half.y >= b.max.y - 1e-4f && to.y - half.y < b.max.y
				&& to.x + half.x > b.min.x && to.x - half.x < b.max.x && to.z + half.z > b.min.z && to.z - half.z < b.max.z)
			.Max(b => (float?)(b.max.y + half.y));
	}

	public class BoxCollider : Component {
		public Vector3 size = new(1, 1, 1);
		public bool isTrigger;
	}

	public class CharacterController : Component {
		public int excludeLayers;

		/// <summary>
		/// Only stops a move on top of a solid box, so sideways moves pass through boxes; Unity's
		/// controller would collide with them and slide along.
		/// </summary>
		public void Move(Vector3 motion) {
			var to = transform.position + motion;
			to.y = Physics.Land(gameObject, transform.position, to, new(0.5f, 1, 0.5f), excludeLayers) ?? to.y;
			transform.position = to;
		}
	}

	public enum ForceMode { VelocityChange }

	public class Rigidbody : Component {
		public bool isKinematic;
		public Vector3 velocity;

		public void AddForce(Vector3 force, ForceMode mode) => velocity = velocity + force;

		// falls under gravity and comes to rest on what is under it
		void FixedUpdate() {
			if (isKinematic) return;
			velocity.y -= 9.81f * Time.deltaTime;
			var to = transform.position + velocity * Time.deltaTime;
			var land = Physics.Land(gameObject, transform.position, to, GetComponent<BoxCollider>().size * 0.5f, 0);
			if (land != null) (to.y, velocity) = (land.Value, default);
			transform.position = to;
		}
	}

	public class Animator : Component {
		public Dictionary<string, bool> bools;
		public string trigger;
		public void SetBool(string name, bool value) => (bools ??= new())[name] = value;
		public void SetTrigger(string name) => trigger = name;
	}

	// each renderer holds its own material's colour
	public class Renderer : Component {
		public Color color;
		public Material[] materials => new[] { new Material { renderer = this } };
	}

	public class Material {
		internal Renderer renderer;
		public void SetColor(string name, Color value) => renderer.color = value;
		public Color GetColor(string name) => renderer.color;
	}

	public class Camera : Behaviour {
		public float fieldOfView = 60;
		public int cullingMask = -1;
	}

	public class AudioClip {
		public float[] data;
		public int frequency;
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { data = new float[lengthSamples], frequency = frequency };
		public void GetData(float[] samples, int offset) => Array.Copy(data, offset, samples, 0, samples.Length);
		public void SetData(float[] samples, int offset) => samples.CopyTo(data, offset);
	}

	// prints what a speaker would give out
	public class AudioSource : Behaviour {
		public AudioClip clip;
		public bool mute;

		public void Play() {
			float loudest = clip.data.Max(MathF.Abs);
			if (enabled && !mute && loudest > 0) Debug.Log($"{gameObject.name} plays {clip.data.Length} samples, loudest {loudest:F2}");
		}
	}

	// records the world's microphone input as frames pass
	public static class Microphone {
		public static AudioClip Start(string device, bool loop, int lengthSec, int frequency) {
			// loop is ignored, so recording stops once the clip is full; in Unity, with loop set,
			// it wraps round to the start.
			World.current.recorded = 0;
			return World.current.recording = AudioClip.Create(device, lengthSec * frequency, 1, frequency, false);
		}
		public static void End(string device) => World.current.recording = null;
		public static bool IsRecording(string device) => World.current.recording?.data.Length > World.current.recorded;
		public static int GetPosition(string device) => World.current.recorded;
	}

	public class HeaderAttribute : Attribute {
		public HeaderAttribute(string header) { }
	}
}

namespace UnityEngine.SceneManagement {
	public struct Scene {
		public string name;
	}

	public static class SceneManager {
		// builds a scene's objects in the current world: scenes are engine assets, so the start hands this in
		public static Action<string> builder;
		public static Action<Scene> sceneLoaded;
		public static Scene GetActiveScene() => new() { name = World.current.scene };
	}
}

namespace UnityEngine.UI {
	public class RawImage : Behaviour {
		public Color color;
	}

	public class Slider : Behaviour {
		/// <summary>
		/// Any value is kept; Unity's Slider clamps it to its minimum and maximum, which are 0 and
		/// 1 by default.
		/// </summary>
		public float value;
	}
}

namespace UnityEngine.EventSystems {
	public class EventSystem : Behaviour { }
}
