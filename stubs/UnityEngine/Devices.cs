// Plain stand-in for Unity 4's device and asset side (Screen, Input, location, SystemInfo,
// Resources, textures, audio, microphone, Android bridge), not Unity. Devices read the
// environment: UNITY_DEVICE_ID, UNITY_LOCATION ("lat,lon"), UNITY_SCREEN ("WxH", default
// 800x480); assets come from the game's Sydano/Resources folder (or UNITY_RESOURCES).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	/// <summary>
	/// Imitates Unity's device, input and asset classes from environment variables and files on
	/// disk. Screen and Resources keep what they last parsed or loaded, Input's click is set and
	/// cleared by PlayerLoop each frame, textures hold only a size and clips only their samples.
	/// </summary>
	public static class Screen
	{
		// The setting and its parsed size in one object, so other threads see a consistent pair.
		static Tuple<string, int, int> size = Tuple.Create((string)null, 800, 480);

		public static int width
		{
			get { return Size().Item2; }
		}

		public static int height
		{
			get { return Size().Item3; }
		}

		/// <summary>
		/// Only stored here; unlike Unity, setting it does not change when the device sleeps.
		/// </summary>
		public static int sleepTimeout { get; set; }

		static Tuple<string, int, int> Size()
		{
			string s = Environment.GetEnvironmentVariable("UNITY_SCREEN") ?? string.Empty;
			Tuple<string, int, int> known = size;
			if (s == known.Item1)
			{
				return known;
			}
			int pw, ph;
			string[] parts = s.ToLowerInvariant().Split('x');
			if (parts.Length != 2 || !int.TryParse(parts[0], out pw) || !int.TryParse(parts[1], out ph))
			{
				pw = 800;
				ph = 480;
			}
			known = Tuple.Create(s, pw, ph);
			size = known;
			return known;
		}
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
	}

	public static class SystemInfo
	{
		public static string deviceUniqueIdentifier
		{
			get { return Environment.GetEnvironmentVariable("UNITY_DEVICE_ID") ?? "editor"; }
		}

		public static string deviceModel
		{
			// A fixed text in this stub, unlike Unity, which gives the real device's model.
			get { return "Stand-in device"; }
		}

		public static string operatingSystem
		{
			get { return RuntimeInformation.OSDescription; }
		}
	}

	public enum TouchPhase
	{
		Began,
	}

	public struct Touch
	{
		public TouchPhase phase;
		public Vector2 position;
	}

	/// <summary>The mouse is the host's clicks (as in the editor): no touches are reported.</summary>
	public static class Input
	{
		internal static Vector2? click;
		static Vector2 lastMouse;
		static LocationService service = new LocationService();

		public static LocationService location
		{
			get { return service; }
		}

		public static int touchCount
		{
			get { return 0; }
		}

		public static Touch GetTouch(int index)
		{
			throw new ArgumentException("Index out of bounds.");
		}

		/// <summary>Screen pixels with the origin at the bottom left, as Unity reports them.</summary>
		public static Vector3 mousePosition
		{
			get { return new Vector3(lastMouse.x, Screen.height - lastMouse.y, 0); }
		}

		public static bool GetMouseButtonDown(int button)
		{
			// Only button 0 is ever down in this stub, unlike Unity, which reports the other mouse
			// buttons too.
			return button == 0 && click != null;
		}

		internal static void BeginFrame()
		{
			click = null;
		}

		internal static void TookClick()
		{
			if (click != null)
			{
				lastMouse = click.Value;
			}
		}

		internal static void Reset()
		{
			click = null;
			lastMouse = Vector2.zero;
			service = new LocationService();
		}
	}

	public enum LocationServiceStatus
	{
		Stopped = 0,
		Initializing = 1,
		Running = 2,
		Failed = 3,
	}

	public struct LocationInfo
	{
		public float latitude;
		public float longitude;
	}

	/// <summary>Runs with UNITY_LOCATION ("lat,lon"); without it the service fails, as on a phone with GPS off.</summary>
	public class LocationService
	{
		LocationServiceStatus state = LocationServiceStatus.Stopped;
		LocationInfo data;

		public bool isEnabledByUser
		{
			get { return Read(out data); }
		}

		public LocationServiceStatus status
		{
			get { return state; }
		}

		public LocationInfo lastData
		{
			get
			{
				if (state == LocationServiceStatus.Running)
				{
					Read(out data);
				}
				return data;
			}
		}

		public void Start()
		{
			// Goes straight to Running or Failed, where Unity passes through Initializing first,
			// so status is never Initializing here.
			state = Read(out data) ? LocationServiceStatus.Running : LocationServiceStatus.Failed;
		}

		static bool Read(out LocationInfo info)
		{
			info = new LocationInfo();
			string s = Environment.GetEnvironmentVariable("UNITY_LOCATION");
			if (string.IsNullOrEmpty(s))
			{
				return false;
			}
			string[] parts = s.Split(',');
			float lat, lon;
			if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
			{
				return false;
			}
			info.latitude = lat;
			info.longitude = lon;
			return true;
		}
	}

	public enum FilterMode
	{
		Bilinear,
	}

	public class Texture : Object
	{
		public FilterMode filterMode = FilterMode.Bilinear;
		public float mipMapBias;
		internal int w;
		internal int h;

		public int width
		{
			get { return w; }
		}

		public int height
		{
			get { return h; }
		}
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height)
		{
			w = width;
			h = height;
			name = string.Empty;
		}

		/// <summary>Takes the size from PNG or JPEG bytes; anything else gives false.</summary>
		public bool LoadImage(byte[] data)
		{
			// Only the size is read and no pixels are decoded, unlike Unity, which decodes the
			// image into the texture.
			int width, height;
			if (!ImageSize(data, out width, out height))
			{
				w = 8;
				h = 8;
				return false;
			}
			w = width;
			h = height;
			return true;
		}

		internal static bool ImageSize(byte[] d, out int width, out int height)
		{
			width = height = 0;
			if (d == null)
			{
				return false;
			}
			if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
			{
				width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
				height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
				return true;
			}
			if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
			{
				int i = 2;
				while (i + 9 < d.Length)
				{
					if (d[i] != 0xFF)
					{
						i++;
						continue;
					}
					byte marker = d[i + 1];
					if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7) || marker == 0xFF)
					{
						i++;
						continue;
					}
					int len = (d[i + 2] << 8) | d[i + 3];
					if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
					{
						height = (d[i + 5] << 8) | d[i + 6];
						width = (d[i + 7] << 8) | d[i + 8];
						return true;
					}
					i += 2 + len;
				}
			}
			return false;
		}
	}

	public class AudioClip : Object
	{
		internal float[] data;
		internal int channelCount;
		internal int rate;

		public int samples
		{
			get { return channelCount > 0 ? data.Length / channelCount : 0; }
		}

		public int channels
		{
			get { return channelCount; }
		}

		public int frequency
		{
			get { return rate; }
		}

		public float length
		{
			get { return rate > 0 ? (float)samples / rate : 0; }
		}

		/// <summary>
		/// The _3D and stream arguments are ignored in this stub, unlike Unity, where they set how
		/// the clip plays and loads.
		/// </summary>
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream)
		{
			AudioClip clip = new AudioClip();
			clip.name = name;
			clip.channelCount = channels;
			clip.rate = frequency;
			clip.data = new float[lengthSamples * channels];
			return clip;
		}

		public bool GetData(float[] data, int offsetSamples)
		{
			lock (this)
			{
				int start = offsetSamples * channelCount;
				int n = Math.Min(data.Length, this.data.Length - start);
				if (n < 0)
				{
					return false;
				}
				Array.Copy(this.data, start, data, 0, n);
				return true;
			}
		}

		public bool SetData(float[] data, int offsetSamples)
		{
			lock (this)
			{
				int start = offsetSamples * channelCount;
				int n = Math.Min(data.Length, this.data.Length - start);
				if (n < 0)
				{
					return false;
				}
				Array.Copy(data, 0, this.data, start, n);
				return true;
			}
		}

		/// <summary>Reads a PCM WAV file (8 or 16 bit).</summary>
		internal static AudioClip FromWav(string name, byte[] b)
		{
			AudioClip clip = new AudioClip();
			clip.name = name;
			clip.channelCount = 1;
			clip.rate = 44100;
			clip.data = new float[0];
			int bits = 16;
			int i = 12;
			while (i + 8 <= b.Length)
			{
				string id = System.Text.Encoding.ASCII.GetString(b, i, 4);
				int len = BitConverter.ToInt32(b, i + 4);
				if (id == "fmt " && i + 24 <= b.Length)
				{
					clip.channelCount = Math.Max(1, (int)BitConverter.ToInt16(b, i + 10));
					clip.rate = BitConverter.ToInt32(b, i + 12);
					bits = BitConverter.ToInt16(b, i + 22);
				}
				else if (id == "data")
				{
					len = Math.Min(len, b.Length - i - 8);
					int bytes = bits / 8;
					float[] f = new float[len / Math.Max(1, bytes)];
					for (int k = 0; k < f.Length; k++)
					{
						int at = i + 8 + k * bytes;
						f[k] = bytes == 2 ? BitConverter.ToInt16(b, at) / 32768f : (b[at] - 128) / 128f;
					}
					clip.data = f;
					break;
				}
				i += 8 + len + (len & 1);
			}
			return clip;
		}
	}

	/// <summary>Plays nothing aloud: records each clip it plays in PlayerLoop.Sounds.</summary>
	public class AudioSource : Component
	{
		public AudioClip clip;
		public bool playOnAwake = true;

		public void Play()
		{
			Played(clip);
		}

		public void PlayOneShot(AudioClip clip)
		{
			Played(clip);
		}

		static void Played(AudioClip c)
		{
			if (c == null)
			{
				return;
			}
			lock (PlayerLoop.Sounds)
			{
				PlayerLoop.Sounds.Add(c.name);
			}
		}
	}

	/// <summary>One microphone that records silence (there is no sound card), in real time.</summary>
	public static class Microphone
	{
		static AudioClip recording;
		static Stopwatch since;
		static bool looping;

		public static string[] devices
		{
			get { return new string[] { "Microphone" }; }
		}

		public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
		{
			recording = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false, false);
			looping = loop;
			since = Stopwatch.StartNew();
			return recording;
		}

		public static void End(string deviceName)
		{
			if (since != null)
			{
				since.Stop();
			}
			since = null;
		}

		public static bool IsRecording(string deviceName)
		{
			return since != null && (looping || GetPosition(deviceName) < recording.samples);
		}

		public static int GetPosition(string deviceName)
		{
			if (since == null || recording == null || recording.samples == 0)
			{
				return 0;
			}
			long n = (long)(since.Elapsed.TotalSeconds * recording.frequency);
			return looping ? (int)(n % recording.samples) : (int)Math.Min(n, recording.samples);
		}
	}

	/// <summary>Loads the game's Resources folder: path.png/.jpg as Texture2D, .wav as AudioClip, .txt as TextAsset.</summary>
	public static class Resources
	{
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
		static string root;

		/// <summary>UNITY_RESOURCES, else the Sydano/Resources folder above the program or the working folder.</summary>
		public static string Root
		{
			get
			{
				string env = Environment.GetEnvironmentVariable("UNITY_RESOURCES");
				if (!string.IsNullOrEmpty(env))
				{
					return env;
				}
				if (root == null)
				{
					root = Above(AppContext.BaseDirectory) ?? Above(Directory.GetCurrentDirectory());
				}
				return root;
			}
		}

		static string Above(string dir)
		{
			for (DirectoryInfo d = new DirectoryInfo(dir); d != null; d = d.Parent)
			{
				string candidate = Path.Combine(d.FullName, "Sydano", "Resources");
				if (Directory.Exists(candidate))
				{
					return candidate;
				}
			}
			return null;
		}

		public static Object Load(string path)
		{
			string dir = Root;
			if (dir == null || string.IsNullOrEmpty(path))
			{
				return null;
			}
			string key = dir + "|" + path;
			lock (loaded)
			{
				Object obj;
				if (loaded.TryGetValue(key, out obj))
				{
					return obj;
				}
				string file = Path.Combine(dir, path);
				if (File.Exists(file + ".png") || File.Exists(file + ".jpg"))
				{
					byte[] bytes = File.ReadAllBytes(File.Exists(file + ".png") ? file + ".png" : file + ".jpg");
					Texture2D t = new Texture2D(2, 2);
					t.LoadImage(bytes);
					t.name = path;
					obj = t;
				}
				else if (File.Exists(file + ".wav"))
				{
					obj = AudioClip.FromWav(path, File.ReadAllBytes(file + ".wav"));
				}
				else if (File.Exists(file + ".txt"))
				{
					TextAsset ta = new TextAsset();
					ta.name = path;
					ta.bytes = File.ReadAllBytes(file + ".txt");
					obj = ta;
				}
				loaded[key] = obj;
				return obj;
			}
		}

		/// <summary>
		/// Nothing is freed and Load's cache keeps every asset, unlike Unity, which unloads assets
		/// nothing refers to.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets()
		{
			return new AsyncOperation();
		}
	}

	/// <summary>There is no Android here: every use throws.</summary>
	public class AndroidJavaObject
	{
		public AndroidJavaObject()
		{
			throw new NotSupportedException("AndroidJavaObject: there is no Android here");
		}

		public FieldType GetStatic<FieldType>(string fieldName)
		{
			throw new NotSupportedException("AndroidJavaObject: there is no Android here");
		}

		public ReturnType Call<ReturnType>(string methodName, params object[] args)
		{
			throw new NotSupportedException("AndroidJavaObject: there is no Android here");
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className)
		{
		}
	}
}
