// Plain stand-in for the Unity 4 engine (UnityEngine.dll), not Unity: the object model, the
// player loop, coroutines, time, application and the value types, holding only what the game
// scripts call. PlayerLoop is the host's side: it registers scenes and runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	/// <summary>
	/// Imitates the parts of Unity's object model and frame loop that the scripts use. Each
	/// GameObject registers itself with PlayerLoop, whose Frame starts new behaviours, then sends
	/// FixedUpdate and Update, steps coroutines and runs OnGUI, calling scripts by reflection in
	/// creation order. Level changes and quit are applied at the frame's end.
	/// </summary>
	public class Object
	{
		public string name;

		/// <summary>
		/// Gives the bare name, and Object has no == overload, unlike Unity, which adds the type in
		/// brackets and treats destroyed objects as equal to null.
		/// </summary>
		public override string ToString()
		{
			return name;
		}
	}

	public class Component : Object
	{
		internal GameObject owner;
		internal bool started;
		internal int serial;
		internal int guiDepth;

		public GameObject gameObject
		{
			get { return owner; }
		}

		public Component GetComponent(string type)
		{
			return owner.GetComponent(type);
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		public AudioSource audio
		{
			get { return (AudioSource)owner.GetComponent("AudioSource"); }
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return PlayerLoop.StartCoroutine(this, routine);
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject, new()
		{
			return new T();
		}
	}

	public class TextAsset : Object
	{
		public byte[] bytes;

		public string text
		{
			get { return System.Text.Encoding.UTF8.GetString(bytes); }
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool destroyed;
		bool active = true;

		/// <summary>
		/// No Transform is added, unlike Unity, where every GameObject has one.
		/// </summary>
		public GameObject(string name)
		{
			this.name = name;
			PlayerLoop.AddObject(this);
		}

		public bool activeSelf
		{
			get { return active; }
		}

		public void SetActive(bool value)
		{
			if (active && !value)
			{
				// Deactivating an object stops the coroutines of its behaviours, as in Unity.
				PlayerLoop.StopCoroutines(this);
			}
			active = value;
		}

		public Component AddComponent(Type componentType)
		{
			if (componentType == null)
			{
				throw new ArgumentNullException("componentType");
			}
			// Awake and OnEnable are never sent in this stub, unlike Unity, which calls them as
			// the component is added.
			Component c = (Component)Activator.CreateInstance(componentType, true);
			c.owner = this;
			c.name = name;
			c.serial = PlayerLoop.NextSerial();
			lock (components)
			{
				components.Add(c);
			}
			return c;
		}

		public Component GetComponent(string type)
		{
			lock (components)
			{
				foreach (Component c in components)
				{
					for (Type t = c.GetType(); t != null; t = t.BaseType)
					{
						if (t.Name == type)
						{
							return c;
						}
					}
				}
			}
			return null;
		}

		internal Component[] Components()
		{
			lock (components)
			{
				return components.ToArray();
			}
		}

		public static GameObject Find(string name)
		{
			foreach (GameObject go in PlayerLoop.Objects())
			{
				if (go.active && go.name == name)
				{
					return go;
				}
			}
			return null;
		}
	}

	public class YieldInstruction
	{
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal IEnumerator routine;
		internal MonoBehaviour owner;
		internal object waitFor;
		internal float waitUntil;
		internal int yieldFrame;
		internal bool done;
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public class AsyncOperation : YieldInstruction
	{
		public bool isDone
		{
			// Always true, unlike Unity, where an operation reads false until it finishes.
			get { return true; }
		}
	}

	public static class Time
	{
		public static float time
		{
			// Inside FixedUpdate this still gives the frame's time, unlike Unity, which gives the
			// fixed-step time there.
			get { return PlayerLoop.time; }
		}
	}

	public static class Application
	{
		public static bool isEditor
		{
			// Always true, unlike Unity, which gives false in a built player.
			get { return true; }
		}

		public static string persistentDataPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
				if (string.IsNullOrEmpty(path))
				{
					path = Path.Combine(Path.GetTempPath(), "unity-data");
				}
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static void LoadLevel(string name)
		{
			PlayerLoop.RequestLevel(name);
		}

		public static void Quit()
		{
			PlayerLoop.RequestQuit();
		}
	}

	public static class Debug
	{
		static readonly object sync = new object();

		// Unity writes the log to a file beside the player; here it is Player.log in the data folder.
		public static void Log(object message)
		{
			lock (sync)
			{
				try
				{
					File.AppendAllText(Path.Combine(Application.persistentDataPath, "Player.log"), DateTime.Now.ToString("HH:mm:ss.fff ") + message + Environment.NewLine);
				}
				catch (IOException)
				{
				}
			}
		}
	}

	public static class Profiler
	{
		public static uint usedHeapSize
		{
			get
			{
				long size = GC.GetGCMemoryInfo().HeapSizeBytes;
				return (uint)Math.Min(size > 0 ? size : GC.GetTotalMemory(false), uint.MaxValue);
			}
		}
	}

	public static class Mathf
	{
		public static float Abs(float f)
		{
			return Math.Abs(f);
		}
	}

	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero
		{
			get { return new Vector2(0, 0); }
		}

		public static Vector2 operator -(Vector2 a, Vector2 b)
		{
			return new Vector2(a.x - b.x, a.y - b.y);
		}

		public static Vector2 operator +(Vector2 a, Vector2 b)
		{
			return new Vector2(a.x + b.x, a.y + b.y);
		}

		public static Vector2 operator /(Vector2 a, float d)
		{
			return new Vector2(a.x / d, a.y / d);
		}

		/// <summary>
		/// An exact comparison in this stub, unlike Unity, which counts vectors within a tiny
		/// distance of each other as equal.
		/// </summary>
		public static bool operator ==(Vector2 a, Vector2 b)
		{
			return a.x == b.x && a.y == b.y;
		}

		public static bool operator !=(Vector2 a, Vector2 b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return other is Vector2 && this == (Vector2)other;
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ (y.GetHashCode() << 2);
		}

		public override string ToString()
		{
			return string.Format("({0:F1}, {1:F1})", x, y);
		}
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	public struct Rect
	{
		public float x;
		public float y;
		public float width;
		public float height;

		public Rect(float left, float top, float width, float height)
		{
			x = left;
			y = top;
			this.width = width;
			this.height = height;
		}

		public bool Contains(Vector2 point)
		{
			return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
		}

		public override bool Equals(object other)
		{
			if (!(other is Rect))
			{
				return false;
			}
			Rect r = (Rect)other;
			return x == r.x && y == r.y && width == r.width && height == r.height;
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1);
		}

		public override string ToString()
		{
			return string.Format("[{0:0},{1:0} {2:0}x{3:0}]", x, y, width, height);
		}
	}

	public struct Color
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color black { get { return new Color(0, 0, 0, 1); } }
		public static Color blue { get { return new Color(0, 0, 1, 1); } }
		public static Color green { get { return new Color(0, 1, 0, 1); } }
		public static Color grey { get { return new Color(0.5f, 0.5f, 0.5f, 1); } }
		public static Color red { get { return new Color(1, 0, 0, 1); } }
		public static Color white { get { return new Color(1, 1, 1, 1); } }
		public static Color yellow { get { return new Color(1, 1, 0, 1); } }

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
		}
	}

	/// <summary>
	/// The host's side of the stand-in (not a Unity type): scenes, the frame, the input the
	/// host gives, and what the last frame drew. Frames run on one thread, the host's loop thread;
	/// Click, Type, Pause and Quit may come from any thread and take effect in the next frame.
	/// </summary>
	public static class PlayerLoop
	{
		public const float FixedStep = 0.02f;

		static readonly object sync = new object();
		static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		static readonly List<GameObject> objects = new List<GameObject>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
		static readonly Queue<KeyValuePair<bool, Action>> inputs = new Queue<KeyValuePair<bool, Action>>();
		static Stopwatch clock = new Stopwatch();
		static float fixedTime;
		static string pendingLevel;
		static bool quitRequested;
		static bool stopped;
		static int serials;

		internal static float time;
		public static volatile int frameCount;

		/// <summary>Exceptions the scripts threw (Unity logs them and goes on).</summary>
		public static readonly List<string> Errors = new List<string>();

		/// <summary>Names of the clips AudioSources played, in order.</summary>
		public static readonly List<string> Sounds = new List<string>();

		public static string LoadedLevel;

		public static bool Running
		{
			get { return !stopped; }
		}

		public static void RegisterScene(string name, Action build)
		{
			scenes[name] = build;
		}

		/// <summary>Forgets every object, coroutine and input; restarts the clock.</summary>
		public static void Reset()
		{
			lock (sync)
			{
				foreach (GameObject go in objects)
				{
					go.destroyed = true;
				}
				objects.Clear();
				coroutines.Clear();
				inputs.Clear();
				pendingLevel = null;
				quitRequested = false;
				stopped = false;
				LoadedLevel = null;
			}
			lock (Errors)
			{
				Errors.Clear();
			}
			lock (Sounds)
			{
				Sounds.Clear();
			}
			clock = Stopwatch.StartNew();
			time = 0;
			fixedTime = 0;
			frameCount = 0;
			GUIState.Reset();
			Input.Reset();
		}

		/// <summary>Loads the scene now (the first scene); scripts' LoadLevel waits for the frame's end.</summary>
		public static void LoadLevel(string name)
		{
			Action build;
			if (!scenes.TryGetValue(name, out build))
			{
				throw new ArgumentException("Scene '" + name + "' is not registered");
			}
			lock (sync)
			{
				foreach (GameObject go in objects)
				{
					go.destroyed = true;
				}
				objects.Clear();
				coroutines.Clear();
			}
			LoadedLevel = name;
			build();
		}

		/// <summary>A click at x,y (GUI pixels, origin top left), taken by the next frame.</summary>
		public static void Click(float x, float y)
		{
			lock (sync)
			{
				inputs.Enqueue(new KeyValuePair<bool, Action>(true, () => Input.click = new Vector2(x, y)));
			}
		}

		/// <summary>Text typed into the text field clicked last, taken by the next frame.</summary>
		public static void Type(string text)
		{
			lock (sync)
			{
				inputs.Enqueue(new KeyValuePair<bool, Action>(false, () => GUIState.typed = text));
			}
		}

		/// <summary>The phone leaves the game (true) or comes back to it (false).</summary>
		public static void Pause(bool paused)
		{
			lock (sync)
			{
				if (paused)
				{
					inputs.Enqueue(new KeyValuePair<bool, Action>(false, () => { SendMessage("OnApplicationFocus", false); SendMessage("OnApplicationPause", true); }));
				}
				else
				{
					inputs.Enqueue(new KeyValuePair<bool, Action>(false, () => { SendMessage("OnApplicationPause", false); SendMessage("OnApplicationFocus", true); }));
				}
			}
		}

		/// <summary>
		/// A message from the phone's native code to the named object's scripts (UnitySendMessage),
		/// run by the next frame; a script's exception is logged and the game goes on.
		/// </summary>
		public static void UnitySendMessage(string objectName, string message, string value)
		{
			lock (sync)
			{
				inputs.Enqueue(new KeyValuePair<bool, Action>(false, () =>
				{
					foreach (MonoBehaviour b in Behaviours())
					{
						if (b.owner.name == objectName)
						{
							Invoke(b, message, value);
						}
					}
				}));
			}
		}

		/// <summary>Quits as Application.Quit does: OnApplicationQuit at the end of the next frame.</summary>
		public static void Quit()
		{
			RequestQuit();
		}

		/// <summary>Inputs given and not yet taken by a frame.</summary>
		public static int PendingInputs
		{
			get { lock (sync) { return inputs.Count; } }
		}

		/// <summary>The last frame's drawing.</summary>
		public static GUIFrame LastFrame
		{
			get { return GUIState.lastFrame; }
		}

		internal static void RequestLevel(string name)
		{
			lock (sync)
			{
				pendingLevel = name;
			}
		}

		internal static void RequestQuit()
		{
			lock (sync)
			{
				quitRequested = true;
			}
		}

		internal static int NextSerial()
		{
			return Interlocked.Increment(ref serials);
		}

		internal static void AddObject(GameObject go)
		{
			lock (sync)
			{
				objects.Add(go);
			}
		}

		internal static GameObject[] Objects()
		{
			lock (sync)
			{
				return objects.ToArray();
			}
		}

		/// <summary>Runs one frame: input, Start, FixedUpdate, Update, coroutines, OnGUI, level change, quit.</summary>
		public static void Frame()
		{
			if (stopped)
			{
				return;
			}
			frameCount++;
			time = (float)clock.Elapsed.TotalSeconds;
			Input.BeginFrame();
			// One click per frame: the inputs up to and with the first click; the rest wait.
			List<Action> actions = new List<Action>();
			lock (sync)
			{
				while (inputs.Count > 0)
				{
					KeyValuePair<bool, Action> input = inputs.Dequeue();
					actions.Add(input.Value);
					if (input.Key)
					{
						break;
					}
				}
			}
			foreach (Action a in actions)
			{
				a();
			}
			Input.TookClick();

			StartNew();
			int steps = 0;
			while (fixedTime + FixedStep <= time)
			{
				fixedTime += FixedStep;
				if (++steps > 10)
				{
					// Far behind (a blocking call in a script): catch up without replaying every step.
					fixedTime = time;
				}
				SendMessage("FixedUpdate");
			}
			SendMessage("Update");
			RunCoroutines();
			StartNew();
			GUIState.RunOnGUI(Behaviours());

			string level;
			bool quit;
			lock (sync)
			{
				level = pendingLevel;
				pendingLevel = null;
				quit = quitRequested;
			}
			if (quit)
			{
				SendMessage("OnApplicationQuit");
				stopped = true;
				return;
			}
			if (level != null)
			{
				LoadLevel(level);
			}
		}

		static void StartNew()
		{
			bool again = true;
			while (again)
			{
				again = false;
				foreach (MonoBehaviour b in Behaviours())
				{
					if (!b.started)
					{
						b.started = true;
						again = true;
						Invoke(b, "Start", null);
					}
				}
			}
		}

		/// <summary>Enabled behaviours of active objects, in the order they were added.</summary>
		internal static List<MonoBehaviour> Behaviours()
		{
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			foreach (GameObject go in Objects())
			{
				if (!go.activeSelf || go.destroyed)
				{
					continue;
				}
				foreach (Component c in go.Components())
				{
					MonoBehaviour b = c as MonoBehaviour;
					if (b != null && b.enabled)
					{
						list.Add(b);
					}
				}
			}
			list.Sort((a, b) => a.serial.CompareTo(b.serial));
			return list;
		}

		static void SendMessage(string message)
		{
			foreach (MonoBehaviour b in Behaviours())
			{
				if (b.started && b.owner.activeSelf && !b.owner.destroyed)
				{
					Invoke(b, message, null);
				}
			}
		}

		static void SendMessage(string message, bool value)
		{
			foreach (MonoBehaviour b in Behaviours())
			{
				Invoke(b, message, value);
			}
		}

		internal static bool HasMessage(MonoBehaviour b, string message)
		{
			return Find(b.GetType(), message) != null;
		}

		internal static void Invoke(MonoBehaviour b, string message, object arg)
		{
			MethodInfo m = Find(b.GetType(), message);
			if (m == null)
			{
				return;
			}
			try
			{
				m.Invoke(b, m.GetParameters().Length == 1 ? new object[] { arg ?? false } : null);
			}
			catch (TargetInvocationException e)
			{
				LogException(b.GetType().Name + "." + message, e.InnerException);
			}
			catch (Exception e)
			{
				LogException(b.GetType().Name + "." + message, e);
			}
		}

		internal static void LogException(string where, Exception e)
		{
			string text = where + ": " + e;
			lock (Errors)
			{
				Errors.Add(text);
			}
			Debug.Log(text);
		}

		static MethodInfo Find(Type type, string message)
		{
			lock (messages)
			{
				Dictionary<string, MethodInfo> found;
				if (!messages.TryGetValue(type, out found))
				{
					found = new Dictionary<string, MethodInfo>();
					messages[type] = found;
				}
				MethodInfo m;
				if (found.TryGetValue(message, out m))
				{
					return m;
				}
				for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				{
					foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						ParameterInfo[] ps = candidate.GetParameters();
						if (candidate.Name == message && (ps.Length == 0 || (ps.Length == 1 && (ps[0].ParameterType == typeof(bool) || ps[0].ParameterType == typeof(string)))))
						{
							m = candidate;
							break;
						}
					}
					if (m != null)
					{
						break;
					}
				}
				found[message] = m;
				return m;
			}
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine c = new Coroutine();
			c.routine = routine;
			c.owner = owner;
			Step(c);
			if (!c.done)
			{
				lock (sync)
				{
					coroutines.Add(c);
				}
			}
			return c;
		}

		internal static void StopCoroutines(GameObject go)
		{
			lock (sync)
			{
				foreach (Coroutine c in coroutines)
				{
					if (c.owner.owner == go)
					{
						c.done = true;
					}
				}
				coroutines.RemoveAll(c => c.done);
			}
		}

		static void Step(Coroutine c)
		{
			try
			{
				if (!c.routine.MoveNext())
				{
					c.done = true;
					return;
				}
			}
			catch (Exception e)
			{
				c.done = true;
				LogException(c.owner.GetType().Name + " coroutine", e);
				return;
			}
			object y = c.routine.Current;
			c.waitFor = y;
			c.yieldFrame = frameCount;
			if (y is WaitForSeconds)
			{
				c.waitUntil = time + ((WaitForSeconds)y).seconds;
			}
			else if (y is IEnumerator)
			{
				c.waitFor = StartCoroutine(c.owner, (IEnumerator)y);
			}
		}

		static bool Ready(Coroutine c)
		{
			object y = c.waitFor;
			if (y is Coroutine)
			{
				return ((Coroutine)y).done;
			}
			if (y is WWW)
			{
				return ((WWW)y).isDone;
			}
			if (y is WaitForSeconds)
			{
				return time >= c.waitUntil;
			}
			return frameCount > c.yieldFrame;
		}

		static void RunCoroutines()
		{
			Coroutine[] list;
			lock (sync)
			{
				list = coroutines.ToArray();
			}
			foreach (Coroutine c in list)
			{
				if (!c.done && !c.owner.owner.destroyed && Ready(c))
				{
					Step(c);
				}
			}
			lock (sync)
			{
				coroutines.RemoveAll(c => c.done || c.owner.owner.destroyed);
			}
		}
	}
}
