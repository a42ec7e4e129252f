using UnityEngine;
using System;
using Sydano.Common;

namespace Sydano.Common.Client
{
	/// <summary>
	/// Popup windows: the frame, the title and the buttons are drawn in screen coordinates, then a
	/// group is opened on the client area, which EndPopupWindow closes. rcSub is the client area
	/// in that group's coordinates.
	/// </summary>
	public partial class XGUI : GUI
	{
		/// <summary>
		/// Screen rect of the OK button of the last OKCancel popup drawn (the tutorial finger's
		/// default spot for confirm buttons).
		/// </summary>
		public static Rect LastOKButton;

		/// <summary>
		/// A Close popup; bNoTitle leaves out the title banner (the hero sheets draw their own
		/// header) and gives its room to the client area.
		/// </summary>
		public static DialogResult PopupWindow(Rect rcMain, string title, bool bNoTitle, out Rect rcSub)
		{
			return DrawPopupWindow(rcMain, title, DialogStyle.Close, bNoTitle, out rcSub);
		}

		public static DialogResult PopupWindow(Rect rcMain, string title, DialogStyle style, out Rect rcSub)
		{
			return DrawPopupWindow(rcMain, title, style, false, out rcSub);
		}

		public static DialogResult ConfirmPopupWindow(Rect rcMain, string title, bool bNoTitle, out Rect rcSub)
		{
			return DrawPopupWindow(rcMain, title, DialogStyle.OKCancel, bNoTitle, out rcSub);
		}

		/// <summary>
		/// Close: a close button at the top right gives Cancel. OKCancel: OK at
		/// (x+.12w, y+.78h, .28w, .13h) and Cancel at (x+.60w, y+.78h, .28w, .13h) under the client
		/// area. None while nothing is pressed.
		/// </summary>
		private static DialogResult DrawPopupWindow(Rect rcMain, string title, DialogStyle style, bool bNoTitle, out Rect rcSub)
		{
			DialogResult result = DialogResult.None;
			GUI.DrawTexture(rcMain, (Texture)Globals.LoadResource("menus/defaultwin"));

			float top = 0.05f;
			if (!bNoTitle)
			{
				Rect rcTitle = new Rect(rcMain.x + rcMain.width * 0.25f, rcMain.y, rcMain.width * 0.5f, rcMain.height * 0.12f);
				GUI.DrawTexture(rcTitle, (Texture)Globals.LoadResource("menus/title1"));
				Label(rcTitle, Globals.locHelper.ToLoc(title), TextAlignment.Center, Globals.MFont, Color.red);
				top = 0.13f;
			}

			float bottom = 0.95f;
			if (style == DialogStyle.OKCancel)
			{
				Rect rcOK = new Rect(rcMain.x + rcMain.width * 0.12f, rcMain.y + rcMain.height * 0.78f, rcMain.width * 0.28f, rcMain.height * 0.13f);
				Rect rcCancel = new Rect(rcMain.x + rcMain.width * 0.60f, rcOK.y, rcOK.width, rcOK.height);
				Vector2 ptOK = GUIUtility.GUIToScreenPoint(new Vector2(rcOK.x, rcOK.y));
				LastOKButton = new Rect(ptOK.x, ptOK.y, rcOK.width, rcOK.height);
				if (Button(rcOK, (Texture)Globals.LoadResource("menus/ok")))
				{
					result = DialogResult.OK;
				}
				if (Button(rcCancel, (Texture)Globals.LoadResource("menus/cancel")))
				{
					result = DialogResult.Cancel;
				}
				bottom = 0.76f;
			}
			else
			{
				float size = Math.Min(rcMain.width, rcMain.height) * 0.1f;
				Rect rcClose = new Rect(rcMain.x + rcMain.width - size, rcMain.y, size, size);
				if (Button(rcClose, (Texture)Globals.LoadResource("menus/cancel")))
				{
					result = DialogResult.Cancel;
				}
			}

			Rect rcClient = new Rect(rcMain.x + rcMain.width * 0.05f, rcMain.y + rcMain.height * top, rcMain.width * 0.9f, rcMain.height * (bottom - top));
			GUI.BeginGroup(rcClient);
			rcSub = new Rect(0, 0, rcClient.width, rcClient.height);
			return result;
		}
	}
}
