// Stand-in for the game engine (UnityEngine and UnityEngine.UI), which these machines lack: only
// the members that src/ and example/ call. It holds the scene's objects, runs the frames, and
// prints one console line for each thing the screen or the speakers would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y) { this.x = x; this.y = y; }

		public static Vector2 zero => new Vector2(0, 0);
		public float magnitude => (float)Math.Sqrt(x * x + y * y);

		public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
		public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
		public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
		public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
		public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);

		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static Vector3 zero => new Vector3(0, 0, 0);
		public static Vector3 forward => new Vector3(0, 0, 1);
		public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
		/// <summary>
		/// Compares exactly, where Unity's == treats vectors closer than about 1e-5 as equal.
		/// </summary>
		public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

		public override bool Equals(object other) => other is Vector3 v && this == v;
		public override int GetHashCode() => (x, y, z).GetHashCode();
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
	}

	public struct Quaternion { public static Quaternion identity => new Quaternion(); }

	public struct Color { public static Color red => new Color(); }

	public static class Mathf
	{
		public static float Pow(float f, float p) => (float)Math.Pow(f, p);
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine("log " + message);

		// Editor-only lines: nothing to show.
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
	}

	public static class Time
	{
		public static float time { get; internal set; }
		/// <summary>
		/// A fixed 0.02 s every frame, where Unity measures each frame's real duration.
		/// </summary>
		public static float deltaTime => 0.02f;
	}

	public static class Input
	{
		// Fed by the host; the stand-in's screen is in world units.
		public static Vector3 mousePosition;
	}

	public class Object
	{
		public string name;

		internal void Call(string method) =>
			GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			// The copy keeps the original's name, where Unity appends " (Clone)".
			var copy = new GameObject(original.name) { active = original.active };
			copy.transform.parent = parent;
			copy.transform.position = original.transform.position - (original.transform.parent?.position ?? Vector3.zero) + (parent?.position ?? Vector3.zero);
			foreach (Component component in original.components)
			{
				var clone = (Component)component.MemberwiseClone();
				clone.gameObject = copy;
				copy.components.Add(clone);
			}
			foreach (Transform child in original.transform.children)
				Instantiate(child.gameObject, copy.transform);
			return copy;
		}

		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
		{
			GameObject copy = Instantiate(original, parent);
			copy.transform.position = position;
			return copy;
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool active = true;
		public readonly Transform transform;

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform { gameObject = this };
			Engine.objects.Add(this);
		}

		public GameObject gameObject => this;
		internal bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public T AddComponent<T>() where T : Component, new()
		{
			var component = new T { gameObject = this };
			components.Add(component);
			return component;
		}

		public void SetActive(bool value)
		{
			active = value;
			Console.WriteLine((value ? "shown " : "hidden ") + name);
		}

		public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

		/// <summary>
		/// Includes components on inactive objects, where Unity's default leaves them out.
		/// </summary>
		public T[] GetComponentsInChildren<T>() =>
			components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

		public void SendMessage(string methodName)
		{
			// A component without the method is skipped silently, where Unity's default
			// SendMessage logs an error when nothing receives the message.
			foreach (Component component in components.ToArray())
				component.Call(methodName);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
		public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();
		Transform parentTransform;
		Vector3 world;

		// Keeps the world position, as the engine's default does.
		public Transform parent
		{
			get => parentTransform;
			set
			{
				parentTransform?.children.Remove(this);
				parentTransform = value;
				value?.children.Add(this);
			}
		}

		// The children move with it.
		public Vector3 position
		{
			get => world;
			set
			{
				foreach (Transform child in children)
					child.position += value - world;
				world = value;
			}
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		public void Invoke(string methodName, float time) => Engine.invokes.Add((this, methodName, Time.time + time));
	}

	public class Camera : Behaviour
	{
		public static Camera main;

		/// <summary>
		/// Any new camera becomes main, where Unity's Camera.main is the first enabled camera
		/// tagged MainCamera.
		/// </summary>
		public Camera() { main = this; }

		/// <summary>
		/// Returns the point unchanged, where Unity maps screen pixels into world space and takes z
		/// as the distance from the camera.
		/// </summary>
		public Vector3 ScreenToWorldPoint(Vector3 position) => position;
	}

	public class Collider2D : Behaviour { }

	public class TrailRenderer : Behaviour { }

	public class LineRenderer : Component
	{
		Vector3[] points = new Vector3[0];

		public int positionCount => points.Length;
		public Vector3 GetPosition(int index) => points[index];
		public void SetPositions(Vector3[] positions) => points = positions.ToArray();
	}

	public class TextMesh : Component
	{
		string value;

		public string text
		{
			get => value;
			set { this.value = value; Console.WriteLine("text " + gameObject.name + ": " + value); }
		}
	}

	public class AudioClip : Object { }

	public class AudioSource : Behaviour
	{
		public AudioClip clip;

		public void Play() => PlayOneShot(clip, 1);
		public void PlayOneShot(AudioClip clip, float volumeScale) => Console.WriteLine("sound " + gameObject.name + ": " + clip.name);
	}

	public class Animator : Behaviour
	{
		public float speed = 1;

		public void Play(string stateName) => Console.WriteLine("animation " + gameObject.name + ": " + stateName);
	}

	public static class PlayerPrefs
	{
		const string FileName = "PlayerPrefs.txt";
		static readonly Dictionary<string, int> values = File.Exists(FileName)
			? File.ReadAllLines(FileName).Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]))
			: new Dictionary<string, int>();

		public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out int value) ? value : defaultValue;
		public static void SetInt(string key, int value) => values[key] = value;
		public static void Save() => File.WriteAllLines(FileName, values.Select(p => p.Key + "=" + p.Value));
	}

	public static class Application
	{
		public static int loadedLevel { get; internal set; } = -1;

		public static void LoadLevel(int index) => Engine.pendingLevel = index;
		public static void LoadLevel(string name) => LoadLevel(Array.FindIndex(Engine.scenes, s => s.name == name));

		// The stand-in has no renderer: the screenshot is a blank 1x1 image.
		public static void CaptureScreenshot(string filename)
		{
			File.WriteAllBytes(filename, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg=="));
			Console.WriteLine("file " + filename);
		}
	}

	// The player loop, driven by the host program.
	public static class Engine
	{
		// The scenes in build order, each built by the host.
		public static (string name, Action build)[] scenes;
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<(MonoBehaviour target, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();
		internal static int pendingLevel = -1;
		static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

		static List<MonoBehaviour> Behaviours() =>
			objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();

		// One frame: Start where due, the host's input, Update, the due Invokes, then a pending load.
		public static void Frame(Action input = null)
		{
			Time.time += Time.deltaTime;
			List<MonoBehaviour> fresh;
			while ((fresh = Behaviours().Where(started.Add).ToList()).Count > 0)
				fresh.ForEach(b => b.Call("Start"));
			input?.Invoke();
			Behaviours().ForEach(b => b.Call("Update"));
			foreach (var due in invokes.Where(i => i.time <= Time.time).OrderBy(i => i.time).ToList())
			{
				invokes.Remove(due);
				due.target.Call(due.method);
			}
			if (pendingLevel < 0)
				return;
			objects.Clear();
			invokes.Clear();
			started.Clear();
			Application.loadedLevel = pendingLevel;
			pendingLevel = -1;
			Console.WriteLine("scene " + scenes[Application.loadedLevel].name);
			scenes[Application.loadedLevel].build();
		}
	}
}

namespace UnityEngine.UI
{
	// Shows its text as TextMesh does.
	public class Text : TextMesh { }
}
