// Plain stand-in for Unity 4's immediate-mode GUI (GUI, GUIUtility, GUIStyle, GUISkin, Event),
// not Unity. OnGUI runs once per event as in Unity: a frame with a click runs a MouseDown pass
// and a MouseUp pass, then every frame a Repaint pass whose drawing (absolute rects) is kept as
// the frame the host prints.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
	public enum EventType
	{
		MouseDown,
		MouseUp,
		MouseDrag,
		Repaint,
		Used,
		mouseDown = MouseDown,
		mouseUp = MouseUp,
		repaint = Repaint,
	}

	public enum FocusType
	{
		Native,
	}

	public enum ScaleMode
	{
		StretchToFill,
		ScaleToFit,
	}

	public enum TextAlignment
	{
		Left = 0,
		Center = 1,
		Right = 2,
	}

	public enum TextAnchor
	{
		UpperLeft,
		UpperCenter,
		MiddleLeft,
		MiddleCenter,
		MiddleRight,
		LowerRight,
	}

	public class GUIContent
	{
		public string text;

		public GUIContent(string text)
		{
			this.text = text;
		}
	}

	public class GUIStyleState
	{
		public Color textColor = Color.black;
		public Texture2D background;
	}

	public class GUIStyle
	{
		public string name = string.Empty;
		public GUIStyleState normal = new GUIStyleState();
		public GUIStyleState hover = new GUIStyleState();
		public GUIStyleState active = new GUIStyleState();
		public TextAnchor alignment;
		public bool wordWrap;
		public float fixedWidth;
		public float fixedHeight;
		public int fontSize;

		/// <summary>Measures with a plain font: wide characters take the font size, others a little over half.</summary>
		public Vector2 CalcSize(GUIContent content)
		{
			float size = fontSize > 0 ? fontSize : 14;
			float width = 0;
			int lines = 1;
			string text = content.text ?? string.Empty;
			foreach (char c in text)
			{
				if (c == '\n')
				{
					lines++;
				}
				else
				{
					width += c >= 0x2E80 ? size : size * 0.55f;
				}
			}
			return new Vector2(width + 6, lines * size * 1.2f + 6);
		}

		public static implicit operator GUIStyle(string str)
		{
			GUISkin skin = GUI.skin;
			if (string.Equals(str, "label", StringComparison.OrdinalIgnoreCase))
			{
				return skin.label;
			}
			if (string.Equals(str, "horizontalslider", StringComparison.OrdinalIgnoreCase))
			{
				return skin.horizontalSlider;
			}
			if (string.Equals(str, "horizontalsliderthumb", StringComparison.OrdinalIgnoreCase))
			{
				return skin.horizontalSliderThumb;
			}
			GUIStyle style = new GUIStyle();
			style.name = str;
			return style;
		}
	}

	public sealed class GUISkin : ScriptableObject
	{
		public GUIStyle label = new GUIStyle();
		public GUIStyle horizontalSlider = new GUIStyle();
		public GUIStyle horizontalSliderThumb = new GUIStyle();
	}

	public class Event
	{
		internal EventType kind;
		internal Vector2 absolute;

		public static Event current
		{
			get { return GUIState.evt; }
		}

		public EventType type
		{
			get { return kind; }
			set { kind = value; }
		}

		/// <summary>In the current group's coordinates, as in Unity.</summary>
		public Vector2 mousePosition
		{
			get { return absolute - GUIState.offset; }
			set { absolute = value + GUIState.offset; }
		}

		public EventType GetTypeForControl(int controlID)
		{
			return kind;
		}

		public void Use()
		{
			kind = EventType.Used;
		}
	}

	public class GUIUtility
	{
		public static int hotControl
		{
			get { return GUIState.hot; }
			set { GUIState.hot = value; }
		}

		public static int GetControlID(FocusType focus, Rect position)
		{
			int id = GUIState.NextId();
			GUIState.Record("control", position, null, null);
			return id;
		}

		public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
		{
			return guiPoint + GUIState.offset;
		}
	}

	public class GUI
	{
		public delegate void WindowFunction(int id);

		public static Color color
		{
			get { return GUIState.color; }
			set { GUIState.color = value; }
		}

		public static GUISkin skin
		{
			get { return GUIState.skin; }
			set { GUIState.skin = value ?? GUIState.defaultSkin; }
		}

		public static int depth
		{
			get { return GUIState.depth; }
			set { GUIState.depth = value; }
		}

		public static void BeginGroup(Rect position)
		{
			Vector2 origin = new Vector2(position.x, position.y) + GUIState.offset;
			GUIState.Push(origin, new Rect(origin.x, origin.y, position.width, position.height));
		}

		public static void EndGroup()
		{
			GUIState.Pop();
		}

		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
		{
			return BeginScrollView(position, scrollPosition, viewRect, false, false);
		}

		/// <summary>Content is drawn in viewRect's space (its top left at position's), shifted by the (clamped) scroll position and clipped to position.</summary>
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
		{
			scrollPosition.x = Math.Max(0, Math.Min(scrollPosition.x, viewRect.width - position.width));
			scrollPosition.y = Math.Max(0, Math.Min(scrollPosition.y, viewRect.height - position.height));
			Vector2 origin = new Vector2(position.x, position.y) + GUIState.offset;
			GUIState.Push(origin - scrollPosition - new Vector2(viewRect.x, viewRect.y), new Rect(origin.x, origin.y, position.width, position.height));
			return scrollPosition;
		}

		public static void EndScrollView()
		{
			GUIState.Pop();
		}

		public static bool Button(Rect position, string text)
		{
			int id = GUIState.NextId();
			Event e = GUIState.evt;
			switch (e.kind)
			{
				case EventType.MouseDown:
					if (position.Contains(e.mousePosition))
					{
						GUIState.hot = id;
						e.Use();
					}
					break;
				case EventType.MouseUp:
					if (GUIState.hot == id)
					{
						GUIState.hot = 0;
						e.Use();
						return position.Contains(e.mousePosition);
					}
					break;
				case EventType.Repaint:
					GUIState.Record("button", position, text, null);
					break;
			}
			return false;
		}

		/// <summary>A click selects the field; text typed after it comes back from the next call for that field.</summary>
		public static string TextField(Rect position, string text)
		{
			GUIState.NextId();
			Event e = GUIState.evt;
			Rect abs = GUIState.Absolute(position);
			if (e.kind == EventType.MouseDown && position.Contains(e.mousePosition))
			{
				GUIState.focus = abs;
				e.Use();
			}
			if (GUIState.typed != null && (GUIState.focus == null ? !GUIState.fieldSeen : GUIState.focus.Value.Equals(abs)))
			{
				text = GUIState.typed;
				GUIState.typed = null;
			}
			GUIState.fieldSeen = true;
			if (e.kind == EventType.Repaint)
			{
				GUIState.Record("field", position, text ?? string.Empty, null);
			}
			return text;
		}

		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
		{
			return Slide("slider", position, value, 0, leftValue, rightValue);
		}

		public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue)
		{
			return Slide("scrollbar", position, value, size, leftValue, rightValue);
		}

		static float Slide(string kind, Rect position, float value, float size, float left, float right)
		{
			int id = GUIState.NextId();
			Event e = GUIState.evt;
			switch (e.kind)
			{
				case EventType.MouseDown:
					if (position.Contains(e.mousePosition) && position.width > 0)
					{
						float f = (e.mousePosition.x - position.x) / position.width;
						value = left + f * (right - size - left);
						GUIState.hot = id;
						e.Use();
					}
					break;
				case EventType.MouseUp:
					if (GUIState.hot == id)
					{
						GUIState.hot = 0;
						e.Use();
					}
					break;
			}
			float lo = Math.Min(left, right - size);
			float hi = Math.Max(left, right - size);
			value = Math.Max(lo, Math.Min(hi, value));
			if (e.kind == EventType.Repaint)
			{
				GUIState.Record(kind, position, value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), null);
			}
			return value;
		}

		public static void Box(Rect position, string text)
		{
			if (GUIState.evt.kind == EventType.Repaint)
			{
				GUIState.Record("box", position, text, null);
			}
		}

		public static void Label(Rect position, string text)
		{
			if (GUIState.evt.kind == EventType.Repaint)
			{
				GUIState.Record("label", position, text, null);
			}
		}

		public static void DrawTexture(Rect position, Texture image)
		{
			DrawTexture(position, image, ScaleMode.StretchToFill);
		}

		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
		{
			if (GUIState.evt.kind == EventType.Repaint && image != null)
			{
				// A picture made in code (e.g. a map picture from LoadImage) has no name: show its size.
				GUIState.Record("texture", position, null, string.IsNullOrEmpty(image.name) ? "(image " + image.width + "x" + image.height + ")" : image.name);
			}
		}

		/// <summary>
		/// Windows are drawn over everything else and get the events first, as in Unity: in the
		/// Repaint pass the function runs after all OnGUI calls; in event passes the windows drawn
		/// last run before the OnGUI calls, so here it only gives back the rect.
		/// </summary>
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
		{
			if (GUIState.evt.kind == EventType.Repaint)
			{
				GUIState.windows.Add(new GUIState.WindowCall { id = id, rect = GUIState.Absolute(clientRect), func = func, text = text });
			}
			return clientRect;
		}
	}

	/// <summary>One thing a frame drew (not a Unity type): rects are absolute screen pixels, origin top left.</summary>
	public class GUIItem
	{
		public string Kind;
		public Rect Rect;
		public Rect Visible;
		public string Text;
		public string Texture;
		public bool Focused;
		/// <summary>For buttons and controls: the texts and texture names drawn on them.</summary>
		public string Name;

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(Kind.PadRight(8));
			if (Kind == "button" || Kind == "control")
			{
				sb.Append(" \"").Append(Name).Append('"');
			}
			else
			{
				if (Texture != null)
				{
					sb.Append(' ').Append(Texture);
				}
				if (Text != null)
				{
					sb.Append(" \"").Append(Text.Replace("\n", "\\n")).Append('"');
				}
			}
			sb.Append(' ').Append(Rect);
			if (Focused)
			{
				sb.Append(" (focused)");
			}
			return sb.ToString();
		}
	}

	/// <summary>What one Repaint pass drew, in drawing order (back to front).</summary>
	public class GUIFrame
	{
		public readonly List<GUIItem> Items = new List<GUIItem>();
		public int FrameCount;
		public float Time;

		/// <summary>Buttons (GUI.Button and the scripts' own controls) front to back.</summary>
		public IEnumerable<GUIItem> Buttons()
		{
			for (int i = Items.Count - 1; i >= 0; i--)
			{
				if (Items[i].Kind == "button" || Items[i].Kind == "control")
				{
					yield return Items[i];
				}
			}
		}

		/// <summary>The front-most button whose name (text or texture names) contains name.</summary>
		public GUIItem FindButton(string name)
		{
			foreach (GUIItem b in Buttons())
			{
				if (b.Name != null && b.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return b;
				}
			}
			return null;
		}

		/// <summary>All texts shown (labels, boxes, buttons, fields), one string.</summary>
		public string AllText()
		{
			StringBuilder sb = new StringBuilder();
			foreach (GUIItem item in Items)
			{
				if (!string.IsNullOrEmpty(item.Text))
				{
					sb.Append(item.Text).Append('\n');
				}
			}
			return sb.ToString();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "frame {0}, time {1:0.00}, screen {2}x{3}\n", FrameCount, Time, Screen.width, Screen.height);
			foreach (GUIItem item in Items)
			{
				if ((item.Kind == "box" && string.IsNullOrEmpty(item.Text)) || (item.Kind == "control" && string.IsNullOrEmpty(item.Name)))
				{
					continue;
				}
				sb.Append(item).Append('\n');
			}
			return sb.ToString();
		}

		/// <summary>Names each control by the texts and textures drawn on it next to it (between its neighbours).</summary>
		internal void Finish()
		{
			List<int> controls = new List<int>();
			for (int i = 0; i < Items.Count; i++)
			{
				if (Items[i].Kind == "control" || Items[i].Kind == "button")
				{
					controls.Add(i);
				}
			}
			for (int k = 0; k < controls.Count; k++)
			{
				GUIItem c = Items[controls[k]];
				List<string> names = new List<string>();
				if (!string.IsNullOrEmpty(c.Text))
				{
					names.Add(c.Text);
				}
				int from = k > 0 ? controls[k - 1] + 1 : 0;
				int to = k + 1 < controls.Count ? controls[k + 1] : Items.Count;
				for (int i = from; i < to; i++)
				{
					GUIItem item = Items[i];
					if (item == c || item.Kind == "control" || item.Kind == "button" || item.Kind == "field" || item.Kind == "window")
					{
						continue;
					}
					Vector2 centre = new Vector2(item.Rect.x + item.Rect.width / 2, item.Rect.y + item.Rect.height / 2);
					if (c.Rect.Contains(centre) && item.Rect.width <= c.Rect.width * 1.5f + 1 && item.Rect.height <= c.Rect.height * 1.5f + 1)
					{
						string n = item.Texture ?? item.Text;
						if (!string.IsNullOrEmpty(n))
						{
							names.Add(n.Replace("\n", " "));
						}
					}
				}
				c.Name = string.Join(" | ", names);
			}
		}
	}

	/// <summary>The GUI's state while OnGUI runs (the stand-in's own).</summary>
	internal static class GUIState
	{
		internal class WindowCall
		{
			public int id;
			public Rect rect;
			public GUI.WindowFunction func;
			public string text;
		}

		internal static readonly GUISkin defaultSkin = new GUISkin();
		internal static Event evt = new Event();
		internal static GUIFrame lastFrame = new GUIFrame();
		internal static GUIFrame recording;
		internal static List<WindowCall> windows = new List<WindowCall>();
		static List<WindowCall> lastWindows = new List<WindowCall>();
		/// <summary>Window ids back to front.</summary>
		static List<int> zorder = new List<int>();
		internal static Vector2 offset;
		static Rect clip;
		static readonly Stack<KeyValuePair<Vector2, Rect>> groups = new Stack<KeyValuePair<Vector2, Rect>>();
		internal static Color color = Color.white;
		internal static GUISkin skin = defaultSkin;
		internal static int depth;
		internal static int hot;
		static int idBase;
		static int idCount;
		internal static Rect? focus;
		internal static string typed;
		internal static bool fieldSeen;
		static Vector2 mouse;

		internal static void Reset()
		{
			lastFrame = new GUIFrame();
			lastWindows = new List<WindowCall>();
			focus = null;
			typed = null;
			hot = 0;
			mouse = Vector2.zero;
		}

		internal static int NextId()
		{
			return idBase + (++idCount);
		}

		internal static Rect Absolute(Rect r)
		{
			return new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);
		}

		internal static void Push(Vector2 origin, Rect area)
		{
			groups.Push(new KeyValuePair<Vector2, Rect>(offset, clip));
			offset = origin;
			clip = Intersect(clip, area);
		}

		internal static void Pop()
		{
			if (groups.Count > 0)
			{
				KeyValuePair<Vector2, Rect> g = groups.Pop();
				offset = g.Key;
				clip = g.Value;
			}
		}

		static Rect Intersect(Rect a, Rect b)
		{
			float x = Math.Max(a.x, b.x);
			float y = Math.Max(a.y, b.y);
			float r = Math.Min(a.x + a.width, b.x + b.width);
			float btm = Math.Min(a.y + a.height, b.y + b.height);
			return new Rect(x, y, Math.Max(0, r - x), Math.Max(0, btm - y));
		}

		internal static void Record(string kind, Rect position, string text, string texture)
		{
			if (recording == null || evt.kind != EventType.Repaint)
			{
				return;
			}
			Rect abs = Absolute(position);
			Rect visible = Intersect(clip, abs);
			if (visible.width <= 0 || visible.height <= 0)
			{
				return;
			}
			GUIItem item = new GUIItem { Kind = kind, Rect = abs, Visible = visible, Text = text, Texture = texture };
			item.Focused = kind == "field" && focus != null && focus.Value.Equals(abs);
			recording.Items.Add(item);
		}

		static void Begin(int id)
		{
			groups.Clear();
			offset = Vector2.zero;
			clip = new Rect(0, 0, Screen.width, Screen.height);
			color = Color.white;
			skin = defaultSkin;
			idBase = id;
			idCount = 0;
		}

		/// <summary>Runs OnGUI on the behaviours: MouseDown and MouseUp passes for a click, then Repaint.</summary>
		internal static void RunOnGUI(List<MonoBehaviour> behaviours)
		{
			List<MonoBehaviour> guis = new List<MonoBehaviour>();
			foreach (MonoBehaviour b in behaviours)
			{
				if (b.started && PlayerLoop.HasMessage(b, "OnGUI"))
				{
					guis.Add(b);
				}
			}
			fieldSeen = false;
			if (Input.click != null)
			{
				mouse = Input.click.Value;
				focus = null;
				Pass(EventType.MouseDown, guis);
				Pass(EventType.MouseUp, guis);
				hot = 0;
			}
			Pass(EventType.Repaint, guis);
		}

		static void Pass(EventType type, List<MonoBehaviour> guis)
		{
			evt = new Event { kind = type, absolute = mouse };
			bool repaint = type == EventType.Repaint;
			List<MonoBehaviour> order = new List<MonoBehaviour>(guis);
			if (repaint)
			{
				// Back to front: higher depth first.
				order.Sort((a, b) => a.guiDepth != b.guiDepth ? b.guiDepth.CompareTo(a.guiDepth) : a.serial.CompareTo(b.serial));
				recording = new GUIFrame { FrameCount = PlayerLoop.frameCount, Time = Time.time };
				windows = new List<WindowCall>();
			}
			else
			{
				// Front to back: the windows drawn last, then lower depth first. As in Unity, a window
				// takes a press inside it: what lies behind never sees that press.
				order.Sort((a, b) => a.guiDepth != b.guiDepth ? a.guiDepth.CompareTo(b.guiDepth) : b.serial.CompareTo(a.serial));
				for (int i = lastWindows.Count - 1; i >= 0 && evt.kind == type; i--)
				{
					WindowCall w = lastWindows[i];
					if (w.rect.Contains(mouse))
					{
						RunWindow(w);
						evt.Use();
					}
				}
			}
			foreach (MonoBehaviour b in order)
			{
				Begin(b.serial * 10000);
				depth = b.guiDepth;
				PlayerLoop.Invoke(b, "OnGUI", null);
				b.guiDepth = depth;
				evt.absolute = mouse;
			}
			if (repaint)
			{
				// As in Unity, a window shown for the first time comes in front of those already open.
				foreach (WindowCall w in windows)
					if (!zorder.Contains(w.id))
						zorder.Add(w.id);
				zorder.RemoveAll(id => !windows.Exists(w => w.id == id));
				List<WindowCall> sorted = new List<WindowCall>();
				foreach (int id in zorder)
					sorted.AddRange(windows.FindAll(w => w.id == id));
				windows = sorted;
				for (int i = 0; i < windows.Count; i++)
				{
					RunWindow(windows[i]);
				}
				lastWindows = windows;
				recording.Finish();
				lastFrame = recording;
				recording = null;
			}
			Begin(0);
		}

		static void RunWindow(WindowCall w)
		{
			Begin(1000000000 + w.id * 10000);
			Record("window", w.rect, w.text, null);
			Push(new Vector2(w.rect.x, w.rect.y), w.rect);
			try
			{
				w.func(w.id);
			}
			catch (Exception e)
			{
				PlayerLoop.LogException("window " + w.id, e);
			}
			evt.absolute = mouse;
		}
	}
}
