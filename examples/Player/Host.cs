// The part of the game that Unity's scene files and player did: the three scenes the scripts
// load, and a loop thread that runs frames in real time (about 30 a second) while the caller
// clicks, types and waits. Tests drive the game through this class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Sydano.Player
{
	public class Host
	{
		const int FrameMilliseconds = 33;

		Thread loop;
		volatile bool stop;
		int errorsShown;

		/// <summary>The scenes as the game's scene files held them.</summary>
		public static void RegisterScenes()
		{
			PlayerLoop.RegisterScene("Loader", () =>
			{
				GameObject go = new GameObject("Loader");
				go.AddComponent(typeof(AudioSource));
				go.AddComponent(typeof(MessageBox_Init));
				go.AddComponent(typeof(AnimationHelper_Init));
				GameLoader loader = (GameLoader)go.AddComponent(typeof(GameLoader));
				// The inspector's pictures: plain textures named for what they show.
				loader.backgroundImage = new Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height) { name = "loader/background" };
				loader.progressImage = new Texture2D(UnityEngine.Screen.width / 2, 20) { name = "loader/progress" };
			});
			PlayerLoop.RegisterScene("Create", () =>
			{
				GameObject go = new GameObject("Create");
				go.AddComponent(typeof(AudioSource));
				go.AddComponent(typeof(GameLoaderCreate));
			});
			PlayerLoop.RegisterScene("Game", () =>
			{
				new GameObject("Map").AddComponent(typeof(AudioSource));
				new GameObject("City").AddComponent(typeof(AudioSource));
				new GameObject("Combat").AddComponent(typeof(AudioSource));
				new GameObject("MessageBox");
				new GameObject("AnimationObj").AddComponent(typeof(AudioSource));
				new GameObject("Game").AddComponent(typeof(GameLoaderGame));
			});
		}

		/// <summary>Starts the loop thread on the "Loader" scene.</summary>
		public void Start()
		{
			PlayerLoop.Reset();
			RegisterScenes();
			errorsShown = 0;
			stop = false;
			ManualResetEvent loaded = new ManualResetEvent(false);
			loop = new Thread(() =>
			{
				PlayerLoop.LoadLevel("Loader");
				loaded.Set();
				Stopwatch sw = Stopwatch.StartNew();
				while (!stop && PlayerLoop.Running)
				{
					long begin = sw.ElapsedMilliseconds;
					PlayerLoop.Frame();
					int rest = FrameMilliseconds - (int)(sw.ElapsedMilliseconds - begin);
					if (rest > 0)
					{
						Thread.Sleep(rest);
					}
				}
			});
			loop.Name = "Unity main";
			loop.IsBackground = true;
			loop.Start();
			loaded.WaitOne();
			WaitFrames(2);
		}

		public bool Running
		{
			get { return loop != null && loop.IsAlive; }
		}

		/// <summary>Clicks at x,y (pixels from the top left) and returns the screen after it.</summary>
		public string Click(float x, float y)
		{
			PlayerLoop.Click(x, y);
			WaitFrames(2);
			return Screen();
		}

		/// <summary>Clicks the centre of the front-most button whose text or texture name holds name.</summary>
		public string Click(string name)
		{
			GUIItem button = PlayerLoop.LastFrame.FindButton(name);
			if (button == null)
			{
				return "no button \"" + name + "\"\n" + Screen();
			}
			Rect r = button.Visible;
			return Click(r.x + r.width / 2, r.y + r.height / 2);
		}

		/// <summary>Gives text to the text field clicked last (it replaces the field's text).</summary>
		public string Type(string text)
		{
			PlayerLoop.Type(text);
			WaitFrames(2);
			return Screen();
		}

		/// <summary>Lets the game run for the given seconds.</summary>
		public string Wait(double seconds)
		{
			Thread.Sleep(TimeSpan.FromSeconds(seconds));
			WaitFrames(1);
			return Screen();
		}

		/// <summary>Runs until the screen shows text (true) or the seconds are over (false).</summary>
		public bool WaitFor(string text, double seconds)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (sw.Elapsed.TotalSeconds < seconds && Running)
			{
				if (Screen().Contains(text))
				{
					return true;
				}
				Thread.Sleep(FrameMilliseconds);
			}
			return Screen().Contains(text);
		}

		/// <summary>The phone leaves the game (true) or returns to it (false).</summary>
		public string Pause(bool paused)
		{
			PlayerLoop.Pause(paused);
			WaitFrames(2);
			return Screen();
		}

		/// <summary>
		/// The phone reports a new place, "LON#LAT": its location callback goes to the "Map" object as
		/// the native code sends it, and the location service reports the same place (lat,lon).
		/// </summary>
		public string Gps(string lonlat)
		{
			string[] parts = lonlat.Split('#');
			if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
			{
				Environment.SetEnvironmentVariable("UNITY_LOCATION", parts[1] + "," + parts[0]);
			}
			PlayerLoop.UnitySendMessage("Map", "UpdateGPS", lonlat);
			return Wait(1);
		}

		/// <summary>What the last frame drew, with the scripts' errors since the last call.</summary>
		public string Screen()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("scene ").Append(PlayerLoop.LoadedLevel).Append(", ").Append(PlayerLoop.LastFrame.ToString());
			// Each new error once, with how often it came (scripts may throw every frame).
			List<string> firstLines = new List<string>();
			Dictionary<string, int> counts = new Dictionary<string, int>();
			lock (PlayerLoop.Errors)
			{
				for (; errorsShown < PlayerLoop.Errors.Count; errorsShown++)
				{
					string e = PlayerLoop.Errors[errorsShown];
					int nl = e.IndexOf('\n');
					e = nl > 0 ? e.Substring(0, nl).TrimEnd() : e;
					int n;
					counts.TryGetValue(e, out n);
					if (n == 0)
					{
						firstLines.Add(e);
					}
					counts[e] = n + 1;
				}
			}
			foreach (string e in firstLines)
			{
				sb.Append("error   ").Append(e).Append(counts[e] > 1 ? " (x" + counts[e] + ")" : string.Empty).Append('\n');
			}
			return sb.ToString();
		}

		/// <summary>Quits as the phone does: OnApplicationQuit runs, then the loop ends.</summary>
		public void Quit()
		{
			if (loop == null)
			{
				return;
			}
			PlayerLoop.Quit();
			if (!loop.Join(TimeSpan.FromSeconds(60)))
			{
				stop = true;
				loop.Join(TimeSpan.FromSeconds(5));
			}
			loop = null;
		}

		/// <summary>Waits until the inputs given are taken and n more frames are drawn.</summary>
		void WaitFrames(int n)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (PlayerLoop.PendingInputs > 0 && Running && sw.Elapsed.TotalSeconds < 120)
			{
				Thread.Sleep(5);
			}
			int target = PlayerLoop.frameCount + n;
			while (PlayerLoop.frameCount < target && Running && sw.Elapsed.TotalSeconds < 120)
			{
				Thread.Sleep(5);
			}
		}
	}
}
