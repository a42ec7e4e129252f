/*
 * Immediate-mode widgets built on Unity's GUI: textured buttons, a toggle, labels, borders, a text
 * field, a drag-to-scroll view, star ratings, a slider and full-screen window frames. Each widget
 * is called on every GUI event with the same rect. Input widgets get a control id, take
 * GUIUtility.hotControl on a MouseDown inside their rect and report a click on the matching
 * MouseUp, while drawing happens on Repaint. Textures are fetched by path through
 * Globals.LoadResource. Static state is shared between calls: a lazily created skin used by Label,
 * and per-control pointer positions plus a scrolling flag used by BeginScrollView, whose two
 * opened groups EndScrollView must close.
 */
using UnityEngine;
using System;
using System.Collections;
using Sydano.Common;
using Sydano.Common.Client;

namespace Sydano.Common.Client
{
	public partial class XGUI : GUI
	{
		public XGUI()
		{
		}

		public enum DialogResult
		{
			None = 0,
			OK = 1,
			Cancel = 2,
			Help = 3
		}

		public enum DialogStyle
		{
			Close = 0,
			OKCancel = 1,
		}

		public enum PressButtonStatus
		{
			Normal = 0,
			Down = 1,
			Up = 2,
		};

		/// <summary>
		/// Created on the first read of XSkin and then reused. Label rewrites its label style on
		/// each call, so settings from one call stay until the next call overwrites them.
		/// </summary>
		static GUISkin xskin = null;
		public static GUISkin XSkin
		{
			get
			{
				if (xskin == null)
				{
					xskin = ScriptableObject.CreateInstance<GUISkin>();
				}

				return xskin;
			}
		}

		/// <summary>
		/// Maps a scroll view's control id to the last pointer position, stored as a boxed Vector2.
		/// </summary>
		static Hashtable hashControls = new Hashtable();
		/// <summary>
		/// Set when a drag actually scrolled, so the MouseUp that ends it is consumed and does not
		/// reach other controls.
		/// </summary>
		static bool scrolling = false;

		/// <summary>
		/// The label is drawn after the image button so the 16-point black text appears on top of
		/// the default button texture.
		/// </summary>
		public static bool Button(Rect position, string text)
		{
			Texture image = (Texture)Globals.LoadResource("menus/defaultbtn");
			bool bReturn = Button(position, image);
			Label(position, text, TextAlignment.Center, 16, Color.black);
			return bReturn;
		}

		/// <summary>
		/// Handles input only and draws nothing. It returns true only on the MouseUp that follows
		/// its own MouseDown, and only if the pointer is still inside position.
		/// </summary>
		public static bool Button(Rect position)
		{
			int id = GUIUtility.GetControlID(FocusType.Native, position);
			switch (Event.current.GetTypeForControl(id))
			{
				case EventType.MouseDown:
					if (position.Contains(Event.current.mousePosition))
					{
						GUIUtility.hotControl = id;
						Event.current.Use();
					}
					// A press never reports a click; the result is decided on release.
					return false;
				case EventType.MouseUp:
					if (GUIUtility.hotControl == id)
					{
						// A release clears the finger tip and plays the sound even when it ends
						// outside the rect and the method returns false.
						Globals.fingerCode = TaskTipFinger.END;
						GUIUtility.hotControl = 0;
						Event.current.Use();
						AnimationHelper.PlaySound("press");
						return (position.Contains(Event.current.mousePosition));
					}
					return false;
			}
			return false;
		}

		/// <summary>
		/// Reports both edges of a press. It returns Down on the press inside the rect and Up on a
		/// release inside after its own press; every other case returns Normal. Here the sound
		/// plays on press rather than on release.
		/// </summary>
		public static PressButtonStatus PressButton(Rect position, Texture image)
		{
			int id = GUIUtility.GetControlID(FocusType.Native, position);
			switch (Event.current.GetTypeForControl(id))
			{
				case EventType.MouseDown:
					// The hotControl check keeps a second Down from being reported while this
					// control is already held.
					if (position.Contains(Event.current.mousePosition) && GUIUtility.hotControl != id)
					{
						Globals.fingerCode = TaskTipFinger.END;
						GUIUtility.hotControl = id;
						Event.current.Use();
						AnimationHelper.PlaySound("press");
						return PressButtonStatus.Down;
					}
					return PressButtonStatus.Normal;
				case EventType.MouseUp:
					if (GUIUtility.hotControl == id)
					{
						GUIUtility.hotControl = 0;
						Event.current.Use();
						if (position.Contains(Event.current.mousePosition))
						{
							return PressButtonStatus.Up;
						}
					}
					return PressButtonStatus.Normal;
				case EventType.Repaint:
					if (image != null)
					{
						GUI.DrawTexture(position, image);
					}
					break;
			}
			return PressButtonStatus.Normal;
		}

		/// <summary>
		/// The image will be displayed at given posisition, and the return
		/// value determines whether the button is pressed
		/// </summary>
		/// <param name="position">position of the button</param>
		/// <param name="image">image to be displayed on the buton</param>
		public static bool Button(Rect position, Texture image)
		{
			return Button(position, image, false);
		}

		/// <summary>
		/// The image will be displayed at given posisition with that issue
		/// whether selected flag e 
		/// and the return value determines whether the button is pressed
		/// </summary>
		/// <param name="position">position of the button</param>
		/// <param name="image">image to be displayed on the buton</param>
		/// <param name="bSelected">whether it is selected</param>
		public static bool Button(Rect position, Texture image, bool bSelected)
		{
			int id = GUIUtility.GetControlID(FocusType.Native, position);
			switch (Event.current.GetTypeForControl(id))
			{
				case EventType.MouseDown:
					if (position.Contains(Event.current.mousePosition))
					{
						GUIUtility.hotControl = id;
						Event.current.Use();
					}
					return false;
				case EventType.MouseUp:
					if (GUIUtility.hotControl == id)
					{
						Globals.fingerCode = TaskTipFinger.END;
						GUIUtility.hotControl = 0;
						Event.current.Use();
						AnimationHelper.PlaySound("press");
						return (position.Contains(Event.current.mousePosition));
					}
					return false;
				// A null image falls back to an empty box. The 20x20 selected marker is drawn over
				// the top-left corner of the button.
				case EventType.Repaint:
					if (image != null)
					{
						GUI.DrawTexture(position, image);
					}
					else
					{
						GUI.Box(position, string.Empty);
					}
					if (bSelected)
					{
						Texture selected = (Texture)Globals.LoadResource("xgui/selected");
						GUI.DrawTexture(new Rect(position.x, position.y, 20, 20), selected);
					}
					break;
			}
			return false;
		}

		/// <summary>
		/// Returns the flipped value only on a release inside the rect after a press inside it, so
		/// the caller must store the result. A null-free marker is drawn only while value is true.
		/// </summary>
		public static bool Toggle(Rect position, bool value)
		{
			int id = GUIUtility.GetControlID(FocusType.Native, position);
			switch (Event.current.GetTypeForControl(id))
			{
				case EventType.MouseDown:
					if (position.Contains(Event.current.mousePosition))
					{
						GUIUtility.hotControl = id;
						Event.current.Use();
					}
					break;
				case EventType.MouseUp:
					if (GUIUtility.hotControl == id)
					{
						GUIUtility.hotControl = 0;
						Event.current.Use();
						if (position.Contains(Event.current.mousePosition))
						{
							return !value;
						}
					}
					break;
				// While the toggle is held, drag events are consumed so controls underneath do not
				// react to them.
				case EventType.MouseDrag:
					if (GUIUtility.hotControl == id)
					{
						Event.current.Use();
					}
					break;
				case EventType.Repaint:
					Texture selected;
					// The 30x30 marker's top sits 10 above the vertical centre. For example, y 100
					// and height 40 put it at y 110.
					Rect rcSelected = new Rect(position.x, position.y + position.height / 2 - 10, 30, 30);
					if (value)
					{
						selected = (Texture)Globals.LoadResource("xgui/selected");
						GUI.DrawTexture(rcSelected, selected);
					}
					break;
			}
			return value;
		}

		/// <summary>
		/// Draw a Border around position
		/// </summary>
		/// <param name="position"></param>
		public static void Border(Rect position)
		{
			Texture image = (Texture)Globals.LoadResource("xgui/border");
			GUI.DrawTexture(position, image);
		}

		/// <summary>
		/// Uses the plain image Button, so it has the same press-and-release rule and no label.
		/// </summary>
		public static bool ReturnButton(Rect position)
		{
			Texture image = (Texture)Globals.LoadResource("xgui/return");
			return Button(position, image);
		}

		public static void Border1(Rect position)
		{
			Texture image = (Texture)Globals.LoadResource("xgui/border1");
			GUI.DrawTexture(position, image);
		}


		public static void Border2(Rect position)
		{
			Texture image = (Texture)Globals.LoadResource("xgui/border2");
			GUI.DrawTexture(position, image);
		}

		public static void Border3(Rect position)
		{
			Texture image = (Texture)Globals.LoadResource("xgui/border3");
			GUI.DrawTexture(position, image);
		}

		public static void Border4(Rect position)
		{
			Texture image = (Texture)Globals.LoadResource("xgui/border4");
			GUI.DrawTexture(position, image);
		}

		/// <summary>
		/// The edit area is inset inside the frame texture. A 300x60 field gives an inner rect of
		/// 210x35, offset 20 right and 15 down.
		/// </summary>
		public static string TextField(Rect position, string text)
		{
			Texture image = (Texture)Globals.LoadResource("xgui/textfield");
			GUI.DrawTexture(position, image);

			Rect rcText = new Rect(position.x + 20, position.y + 15, position.width * 4 / 5 - 30, position.height - 25);
			return GUI.TextField(rcText, text);
		}

		public static void Box(Rect position, string text)
		{
			// The inner box width is estimated at 15 per character. For "Hello" in a 200-wide box,
			// this gives 75 wide, starting 62.5 from the left.
			int width =  text.Length * 15 ;
			int height = 25;
			GUI.Box(position, string.Empty);
			Rect rcBox = new Rect((position.width - width) / 2 + position.x, (position.height - height) / 2 + position.y, width, height);

			GUI.Box(rcBox, text);
		}

		#region Label
		/// <summary>
		/// Each alignment maps to a vertically centred anchor, and any value other than Center or
		/// Left becomes MiddleRight.
		/// </summary>
		public static void Label(Rect position, string text, TextAlignment align, int fontSize, Color color)
		{
			TextAnchor anchor;
			if (align == TextAlignment.Center)
			{
				anchor = TextAnchor.MiddleCenter;
			}
			else if (align == TextAlignment.Left)
			{
				anchor = TextAnchor.MiddleLeft;
			}
			else
			{
				anchor = TextAnchor.MiddleRight;
			}
			Label(position, text, anchor, fontSize, color);
		}

		/// <summary>
		/// GUI.skin is swapped to XSkin only for this draw and then put back. The modified XSkin
		/// label style itself is kept.
		/// </summary>
		public static void Label(Rect position, string text, TextAnchor align, int fontSize, Color color)
		{
			GUISkin old = GUI.skin;

			XSkin.label.fontSize = fontSize;
			XSkin.label.normal.textColor = color;
			XSkin.label.alignment = align;
			XSkin.label.wordWrap = true;

			GUI.skin = XSkin;
			GUI.Label(position, text);
			GUI.skin = old;
		}

		/// <summary>
		/// Draws one texture per character, loaded from a folder named by the colour's string form.
		/// Cells keep a height no greater than 1.8 times their width.
		/// </summary>
		public static void Label2(Rect position, string text, TextAlignment align, Color c)
		{
			float width = position.width / text.Length;

			float height = position.height;
			float fRatio = 1.8f;

			// For example, 200x40 with 4 characters gives a width of 50. Since 40 is not above 90,
			// the width becomes 40/1.8≈22.2, the run is ≈88.9 wide and centring starts ≈55.6 in.
			if (height > fRatio * width) 
			{
				height = fRatio * width;
			}
			else
			{
				 width = height / fRatio;
			}
			float FromX = 0.0f;
			if (align == TextAlignment.Center)
				FromX = (position.width - width * text.Length) * 0.5f;
			else if (align == TextAlignment.Right)
				FromX = (position.width - width * text.Length);

			float FromY = (position.height - height) * 0.5f;
			for (int i = 0; i < text.Length; i++) 
			{
				Rect rcPos = new Rect(position.x + FromX + i * width, position.y + FromY, width, height);
				char character = text[i];
				Texture digit = (Texture)Globals.LoadResource("text/" + c.ToString() + "/" + character);
				GUI.DrawTexture(rcPos, digit, ScaleMode.ScaleToFit);
			}
		}

		#endregion

		#region ScrollView
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
		{
			return BeginScrollView(position, scrollPosition, viewRect, false, false);
		}

		/// <summary>
		/// Scrolls by dragging inside position rather than by scrollbars. It returns the updated
		/// scrollPosition, which the caller keeps and passes back on the next call, and each call
		/// must be matched by EndScrollView.
		/// </summary>
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool bShowVertical, bool bShowHorizontal)
		{
			// First we do all the input and event handling to get
			// scrolling to work without the mouse leaving the ScrollView
			Vector2 delta = Vector2.zero;
			int id = GUIUtility.GetControlID(FocusType.Native, position);
			// True when viewRect's bottom lines up exactly with position's bottom. It decides
			// which end the snapping below assigns.
			bool bBottom = viewRect.y == (position.y + position.height - viewRect.height);
			switch (Event.current.GetTypeForControl(id))
			{
				case EventType.MouseDown:
					if (position.Contains(Event.current.mousePosition))
					{
						GUIUtility.hotControl = id;
						// The pointer's last point is kept per control id and never removed, so a
						// later drag inside position still scrolls even after the press has ended.
						hashControls[id] = Event.current.mousePosition;
					}
					break;
				case EventType.MouseUp:
					if (GUIUtility.hotControl == id)
					{
						GUIUtility.hotControl = 0;
						if (scrolling)
						{
							Event.current.Use();
							scrolling = false;
						}
					}
					break;
				case EventType.MouseDrag:
					if (position.Contains(Event.current.mousePosition) && hashControls.ContainsKey(id))
					{
						Vector2 previousPos = (Vector2)hashControls[id];
						delta = Event.current.mousePosition - previousPos;
						// Each drag event scrolls by the distance since the previous one.
						hashControls[id] = Event.current.mousePosition;
						// Drag distance is scaled down by five, so a 50-pixel drag scrolls 10
						// units.
						delta /= 5;
						float x = viewRect.x - position.x + scrollPosition.x + delta.x;
						float y = viewRect.y - position.y + scrollPosition.y + delta.y;
						// An axis scrolls only while the new offset stays between 0 and position
						// size minus view size. For example, a height of 200 with content of 500
						// allows y from -300 to 0.
						if (x <= 0.0f && x >= position.width - viewRect.width)
						{
							scrollPosition.x += delta.x;
						}
						if (y <= 0.0f && y >= position.height - viewRect.height)
						{
							scrollPosition.y += delta.y;
						}
						Event.current.Use();
						scrolling = true;
					}
					break;

			}

			// Now figure out where the scrollbars go
			Rect viewClip = position;
			if (bShowVertical)
			{
			}
			if (bShowHorizontal)
			{
				// The bar sits 5 below and 5 right of position and is 10 high. Its return value is
				// not used, so it only shows the offset.
				Rect hSliderRect = new Rect(position.x + 5, position.y + 5 + position.height, position.width, 10);
				GUI.HorizontalScrollbar(hSliderRect, scrollPosition.x, viewClip.width, 0.0f, viewRect.width);
			}

			// Handle the scrolling for vertical 
			if (viewRect.height > position.height)
			{
				// viewRect.y becomes the content offset relative to position, with the scroll
				// applied.
				viewRect.y = viewRect.y - position.y + scrollPosition.y;
				// A downward drag that comes within 5 of the top snaps the content to the top
				// edge. An upward drag within 5 of the lowest offset snaps it to the bottom.
				if (delta.y > 0.0f && viewRect.y > -5)
				{
					viewRect.y = 0.0f;
					if (bBottom)
						scrollPosition.y = position.height - viewRect.height;
					else
						scrollPosition.y = 0.0f;

				}
				if (delta.y < 0.0f && viewRect.y < position.height - viewRect.height + 5)
				{
					viewRect.y = position.y + position.height - viewRect.height;
					if (!bBottom)
						scrollPosition.y = position.height - viewRect.height;
					else
						scrollPosition.y = 0.0f;
				}
			}
			else
			{
				// Content that fits vertically is pinned at the top, and its scroll is reset.
				viewRect.y = 0.0f;
				scrollPosition.y = 0.0f;
			}

			// Handle the scrolling for horizontal
			if (viewRect.width > position.width)
			{
				viewRect.x = viewRect.x - position.x + scrollPosition.x;
				// The horizontal snap uses a 30-unit margin instead of the vertical 5.
				if (delta.x > 0.0f && viewRect.x > -30)
				{
					viewRect.x = 0.0f;
					scrollPosition.x = 0.0f;
				}
				if (delta.x < 0.0f && viewRect.x < position.width - viewRect.width + 30)
				{
					viewRect.x = position.width - viewRect.width;
					scrollPosition.x = position.width - viewRect.width;
				}
			}
			else
			{
				viewRect.x = 0.0f;
				scrollPosition.x = 0.0f;
			}


			// We are using BeginGroup - so we should call EndGroup late
			GUI.BeginGroup(position);
			GUI.BeginGroup(viewRect);
			return scrollPosition;
		}

		/// <summary>
		/// Closes the two groups opened by BeginScrollView. A missing call leaves later GUI drawn
		/// inside the clip.
		/// </summary>
		public static void EndScrollView()
		{
			GUI.EndGroup();
			GUI.EndGroup();
		}
		#endregion


		/// <summary>
		/// Stars are squares sized by the height, shrunk to width/5 when five would not fit. For
		/// example, 100x40 gives 20x20 stars moved 10 down. A num of zero or less draws nothing.
		/// </summary>
		public static void Stars(Rect position, int num)
		{
			Rect rcStar = new Rect(position.x, position.y, position.height, position.height);
			if (rcStar.width * 5 > position.width)
			{
				rcStar.width = position.width / 5;
				rcStar.height = rcStar.width;
				rcStar.y = rcStar.y + (position.height - rcStar.height) / 2;
			}
			Texture star = (Texture)Globals.LoadResource("xgui/star");
			for (int i = 0; i < num; i++)
			{
				GUI.DrawTexture(rcStar, star);
				rcStar.x += rcStar.width;
			}
		}

		public static float Slider(Rect position, float value, float min, float max)
		{
			GUISkin old = GUI.skin;

			// The styles are changed on the current skin object itself, so they remain after the
			// call. The assignment at the end sets that same skin back.
			GUI.skin.horizontalSliderThumb.normal.background = (Texture2D)Globals.LoadResource("xgui/sliderthumber");
			GUI.skin.horizontalSliderThumb.hover.background = (Texture2D)Globals.LoadResource("xgui/sliderthumber");
			GUI.skin.horizontalSliderThumb.active.background = GUI.skin.horizontalSliderThumb.normal.background;
			GUI.skin.horizontalSliderThumb.fixedHeight = position.height;
			// The thumb is as tall as the slider and 1.2 times as wide as it is tall.
			GUI.skin.horizontalSliderThumb.fixedWidth = position.height * 1.2f;
			GUI.skin.horizontalSlider.normal.background = (Texture2D)Globals.LoadResource("xgui/slider");
			GUI.skin.horizontalSlider.fixedHeight = position.height;
			GUI.skin.horizontalSlider.fixedWidth = position.width;
			float xValue = GUI.HorizontalSlider(position, value, min, max);
			GUI.skin = old;
			return xValue;
		}

		public static void Line(Rect rcLine)
		{
			Texture line = (Texture)Globals.LoadResource("menus/orangeline");
			GUI.DrawTexture(rcLine, line);
		}

		/// <summary>
		/// Fills the screen with a background and draws the title frame over the middle half of the
		/// top 16%. At 1280x720, the frame is 640x115.2 at x 320.
		/// </summary>
		public static void Window2(string title)
		{
			Rect rcMenu = new Rect(0, 0, Screen.width, Screen.height);
			Texture image = (Texture)Globals.LoadResource("menus/defaultwin");
			GUI.DrawTexture(rcMenu, image);

			Rect rcFrame = new Rect(rcMenu.x + rcMenu.width * 0.25f, rcMenu.y , rcMenu.width * 0.5f, rcMenu.height * 0.16f);
			Texture imgWin = (Texture)Globals.LoadResource("menus/title1");
			GUI.DrawTexture(rcFrame, imgWin);

			// The title text sits from 6% to 16% of the screen height, inside the frame, in red at
			// Globals.BFont size.
			Rect rcTitle = new Rect(rcMenu.x + rcMenu.width * 0.25f, rcMenu.y + rcMenu.height * 0.06f, rcMenu.width * 0.5f, rcMenu.height * 0.1f);
			Label(rcTitle, title, TextAlignment.Center, Globals.BFont, Color.red);
		}

		/// <summary>
		/// Uses the same title placement as Window2 over a different full-screen texture, without
		/// the separate title frame.
		/// </summary>
		public static void Window(string title)
		{
			Rect rcMenu = new Rect(0, 0, Screen.width, Screen.height);
			Texture image = (Texture)Globals.LoadResource("menus/winframe");
			GUI.DrawTexture(rcMenu, image);

			Rect rcTitle = new Rect(rcMenu.x + rcMenu.width * 0.25f, rcMenu.y + rcMenu.height * 0.06f, rcMenu.width * 0.5f, rcMenu.height * 0.1f);
			Label(rcTitle, title, TextAlignment.Center, Globals.BFont, Color.red);
		}
		

		/// <summary>
		/// Forwards to the four-argument overload with the flag false, and rcSub is filled by that
		/// call.
		/// </summary>
		public static DialogResult ConfirmPopupWindow(Rect rcMain, string title, out Rect rcSub)
		{
			return ConfirmPopupWindow(rcMain, title, false, out rcSub);
		}

		public static DialogResult PopupWindow(Rect rcMain, string title, out Rect rcSub)
		{
			return PopupWindow(rcMain, title, false, out rcSub);
		}

		/// <summary>
		/// Closes a single GUI group.
		/// </summary>
		public static void EndPopupWindow()
		{
			GUI.EndGroup();
		}

		public static bool DefaultButton2(Rect rcPos, string title)
		{
			// The font grows with button height. For example, a height of 50 adds 6.5 to
			// Globals.SFont before the sum is truncated to int.
			int fontSize = (int)(Globals.SFont + rcPos.height * 0.13f);
			Texture image = (Texture)Globals.LoadResource("menus/defaultbtn");

			bool bReturn = Button(rcPos, image);
			Label(rcPos, title, TextAlignment.Center, fontSize, Color.black);
			if (bReturn)
				Utils.WriteLog("Button " + title + " is pressed");
			return bReturn;
		}

		public static bool DefaultButton(Rect rcPos, string title)
		{
			return DefaultButton(rcPos, title, Color.yellow);
		}

		/// <summary>
		/// Works like DefaultButton2 with a different texture and a caller-chosen text colour,
		/// which defaults to yellow. Each press is logged with the title.
		/// </summary>
		public static bool DefaultButton(Rect rcPos, string title, Color c)
		{
			int fontSize = (int)(Globals.SFont + rcPos.height * 0.13f);
			Texture image = (Texture)Globals.LoadResource("menus/button");

			bool bReturn = Button(rcPos, image);
			Label(rcPos, title, TextAlignment.Center, fontSize, c);
			if (bReturn)
				Utils.WriteLog("Button " + title + " is pressed");
			return bReturn;
		}

		/// <summary>
		/// Converts only the top-left corner from group-local GUI coordinates to screen
		/// coordinates, and keeps the size unchanged.
		/// </summary>
		public static Rect DumpRect(Rect rc)
		{
			Vector2 guiPoint = new Vector2(rc.x, rc.y);
			Vector2 screenPoint = GUIUtility.GUIToScreenPoint(guiPoint);

			return new Rect(screenPoint.x, screenPoint.y, rc.width, rc.height);
		}

	}
}
