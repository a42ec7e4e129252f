/*
 * Static helpers for the client: MD5-signed form POSTs to the server, a cache-or-download step for
 * four versioned XML data files, and an append-only log with timestamps. XGUI adds press-release
 * buttons and a truncating label to Unity's immediate-mode GUI. Each Init method compares the
 * version attribute of its cached file with the version it is given. When the file is missing or
 * older, it calls InitProtoTypeFromNetwork, which goes through PostWebRequest. Failures are logged
 * through WriteLog and come back as null or as error text, not as exceptions.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Xml;
using System.IO;
using UnityEngine;
using Sydano.Common.Client;

namespace Others
{
	public class Utils
	{
		/// <summary>
		/// The path is relative, so the log goes to the process working directory until LogFilePath
		/// is set.
		/// </summary>
		static string logFilePath = "debug.log";
		
		static string webKeyEncode (string commKey, string data)
		{
			return EncodeMD5 (commKey + data);
		}

		/// <summary>
		/// Hashes the UTF-8 bytes and writes each of the 16 result bytes as two lowercase hex
		/// digits, giving a 32-character string.
		/// </summary>
		public static string EncodeMD5 (string source)
		{
			MD5 md5 = MD5.Create ();
			
			byte[] bResult = md5.ComputeHash (System.Text.Encoding.UTF8.GetBytes (source));
			
			StringBuilder strResult = new StringBuilder ();
			for (int i = 0; i < bResult.Length; i++) {
				strResult.Append (bResult [i].ToString ("x2"));
			}

			return strResult.ToString ();
		}

		public static string PostWebRequest (string url, string data, string commKey, string token)
		{
			Stream stream = null;
			StreamReader input = null;
			WebRequest webReq = null;
			WebResponse webRes = null;
			string strResult = "error";
			
			// The body is data&key=signature&token=token, where the signature is the MD5 of
			// commKey followed directly by data. Only data is signed, and token is appended as
			// given.
			string postedData = data + "&key=" + webKeyEncode (commKey, data) + "&token=" + token;
			
			try {
				UnsafeSecurityPolicy.Instate ();
				webReq = WebRequest.Create (url);
				webReq.Method = "POST";

				byte[] bPostData = System.Text.Encoding.UTF8.GetBytes (postedData);

				webReq.ContentType = "application/x-www-form-urlencoded";
				// ContentLength is the UTF-8 byte count, which differs from the character count
				// once the text has non-ASCII characters.
				webReq.ContentLength = bPostData.Length;

				stream = webReq.GetRequestStream ();
				stream.Write (bPostData, 0, bPostData.Length);
				stream.Close ();

				webRes = webReq.GetResponse ();
				stream = webRes.GetResponseStream ();
				
				input = new StreamReader (stream);
				strResult = input.ReadToEnd ();
				input.Close ();
				stream.Close ();
				webRes.Close ();
			} catch (Exception ex) {
				// A failure returns text that starts with PostWebRequest returns: and does not
				// throw, so callers must inspect the string. LocText looks for error or invalid in
				// it; otherwise the text reaches LoadXml and fails to parse there.
				strResult = "PostWebRequest returns:" + ex.Message;
			}

			return strResult;
		}

		public static string InitCardType (string cachePath, string commkey, string token, string cardVersion, string getCardType_Url)
		{
			string strXml = null;
			
			//get the card type
			string xmlfile = cachePath + "/cardtype.xml";
			XmlDocument xmldom = new XmlDocument ();
			xmldom.XmlResolver = null;
			try {
				if (File.Exists (xmlfile)) {
					xmldom.Load (xmlfile);
					string ver = xmldom.SelectSingleNode ("/cardtype/@ver").Value;
					Version localVersion = new Version (ver);
					Version newVersion = new Version (cardVersion);
					// Equal versions keep the cache; only a strictly newer cardVersion triggers a
					// download, such as 2.0.1 against a cached 2.0.
					if (localVersion < newVersion) {
						strXml = InitProtoTypeFromNetwork (getCardType_Url, xmlfile, commkey, token);
					} else {
						strXml = xmldom.OuterXml;
					}
				} else {
					strXml = InitProtoTypeFromNetwork (getCardType_Url, xmlfile, commkey, token);
				}
			} catch (Exception e) {
				WriteLog ("InitCardType occurs error:" + e);
			}
			
			return strXml;
		}

		public static string InitTips (string cachePath, string commkey, string token, string tipsVersion, string getTips_Url)
		{
			string strXml = null;
			
			//get the default tips
			string xmlfile = cachePath + "/tips.xml";
			XmlDocument xmldom = new XmlDocument ();
			xmldom.XmlResolver = null;
			try {
				if (File.Exists (xmlfile)) {
					xmldom.Load (xmlfile);
					string ver = xmldom.SelectSingleNode ("/tips/@ver").Value;
					Version localVersion = new Version (ver);
					Version newVersion = new Version (tipsVersion);
					if (localVersion < newVersion) {
                        strXml = InitProtoTypeFromNetwork(getTips_Url, xmlfile, commkey, token);
					} else {
						strXml = xmldom.OuterXml;
					}
				} else {
                    strXml = InitProtoTypeFromNetwork(getTips_Url, xmlfile, commkey, token);
				}
			} catch (Exception e) {
				WriteLog ("InitTips occurs error:" + e);
			}
			
			return strXml;
		}

		public static string InitMonsterType (string cachePath, string commkey, string token, string monsterVersion, string getMonsterType_Url)
		{
			string strXml = null;
			
			//get the monster type
			string xmlfile = cachePath + "/monster.xml";
			XmlDocument xmldom = new XmlDocument ();
			xmldom.XmlResolver = null;
			
			try {
				if (File.Exists (xmlfile)) {
					xmldom.Load (xmlfile);
					string ver = xmldom.SelectSingleNode ("/monsters/@ver").Value;
					Version localVersion = new Version (ver);
					Version newVersion = new Version (monsterVersion);
					
					if (localVersion < newVersion) {
						strXml = InitProtoTypeFromNetwork (getMonsterType_Url, xmlfile, commkey, token);
					} else {
						strXml = xmldom.OuterXml;
					}
				} else {
					strXml = InitProtoTypeFromNetwork (getMonsterType_Url, xmlfile, commkey, token);
				}
			} catch (Exception e) {
				WriteLog ("InitMonsterType occurs error:" + e);
			}
			
			return strXml;
		}

		public static string InitHeroType (string cachePath, string commkey, string token, string heroVersion, string getHeroType_Url)
		{
			string strXml = null;
			
			//get the hero type
			string xmlfile = cachePath + "/herotype.xml";
			XmlDocument xmldom = new XmlDocument ();
			xmldom.XmlResolver = null;
			
			try {
				if (File.Exists (xmlfile)) {
					xmldom.Load (xmlfile);
					string ver = xmldom.SelectSingleNode ("/herotype/@ver").Value;
					Version localVersion = new Version (ver);
					Version newVersion = new Version (heroVersion);
					
					if (localVersion < newVersion) {
						strXml = InitProtoTypeFromNetwork (getHeroType_Url, xmlfile, commkey, token);
					} else {
						strXml = xmldom.OuterXml;
					}
				} else {
					strXml = InitProtoTypeFromNetwork (getHeroType_Url, xmlfile, commkey, token);
				}
			} catch (Exception e) {
				WriteLog ("InitMonsterType occurs error:" + e);
			}
			
			return strXml;
		}

		/// <summary>
		/// Always posts lang=chs, whoever the caller is. Only well-formedness is checked: any reply
		/// that parses overwrites protoPath and is returned as received, while a reply that does
		/// not parse is logged and gives null, leaving the cache untouched.
		/// </summary>
		static string InitProtoTypeFromNetwork (string url, string protoPath, string commkey, string token)
		{
			string postdata = "lang=chs";
			string xml = Utils.PostWebRequest (url, postdata, commkey, token);
			
			XmlDocument xmldom = new XmlDocument ();
			xmldom.XmlResolver = null;
			try {
				xmldom.LoadXml (xml);
			} catch (XmlException) {
				WriteLog ("InitProtoTypeFromNetwork returns error:" + xml);
				return null;
			}
			xmldom.Save (protoPath);
			return xml;
		}

		/// <summary>
		/// Set this before the first WriteLog call so that every later line goes to the new path.
		/// </summary>
		public static string LogFilePath {
			get {
				return logFilePath;
			}
			set {
				logFilePath = value;
			}
		}
		
		/// <summary>
		/// Each call opens the file in append mode, writes one line of the form Info#local time:
		/// msg, and closes the file again. FileShare.ReadWrite lets other handles stay open on the
		/// same file. Every exception is swallowed, so logging never fails the caller.
		/// </summary>
		public static void WriteLog (string msg)
		{
			try {
				string szFullMsg = "Info#" + System.DateTime.Now.ToString ();
				szFullMsg += ": " + msg;

				using (FileStream outputFile = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
				{
					using (StreamWriter output = new StreamWriter(outputFile))
					{
						output.WriteLine (szFullMsg);
						output.Flush();
						output.Close();
					}
					outputFile.Close();
				}
			} catch {
			}
		}

	}
	
	/// <summary>
	/// X gui.
	/// </summary>
	public class XGUI : UnityEngine.GUI
	{
		static GUISkin xskin = null;
		
		/// <summary>
		/// Created once on first use and shared by every Label call, each of which overwrites the
		/// label font size and text color.
		/// </summary>
		public static GUISkin XSkin {
			get {
				if(xskin==null)
				{
					xskin = ScriptableObject.CreateInstance<UnityEngine.GUISkin>();
				}
				return xskin;
			}
		}

		/// <summary>
		/// A button that draws nothing. A press inside position takes hotControl, and the matching
		/// release returns true only if the pointer is still inside, so dragging off the button
		/// cancels the click.
		/// </summary>
		public static bool Button (Rect position)
		{
			int controlID = GUIUtility.GetControlID (FocusType.Native, position);
			switch (Event.current.GetTypeForControl (controlID)) {
			case EventType.mouseDown:
				if (position.Contains (Event.current.mousePosition)) {
					GUIUtility.hotControl = controlID;
					Event.current.Use ();
				}
				return false;

			case EventType.mouseUp:
				if (GUIUtility.hotControl == controlID) {
					GUIUtility.hotControl = 0;
					Event.current.Use ();
					return position.Contains (Event.current.mousePosition);
				}
				break;
			}
			return false;
		}
		
		public static bool Button (Rect position, Texture image)
		{
			return Button (position, image, false);
		}
		
		/// <summary>
		/// Same press-release logic as Button(Rect), plus a press sound. On repaint it draws the
		/// image, or an empty box when image is null, and adds a 20 by 20 selected marker at the
		/// top-left corner when bSelected is true.
		/// </summary>
		public static bool Button (Rect position, Texture image, bool bSelected)
		{
			int controlID = GUIUtility.GetControlID (FocusType.Native, position);
			switch (Event.current.GetTypeForControl (controlID)) {
			case EventType.mouseDown:
				if (position.Contains (Event.current.mousePosition)) {
					GUIUtility.hotControl = controlID;
					Event.current.Use ();
					
					AnimationHelper_Init.PlaySound ("press");
				}
				return false;

			case EventType.mouseUp:
				if (GUIUtility.hotControl == controlID) {
					GUIUtility.hotControl = 0;
					Event.current.Use ();
					return position.Contains (Event.current.mousePosition);
				}
				break;

			case EventType.repaint:
				if (image != null)
					GUI.DrawTexture (position, image);
				else
					GUI.Box (position, string.Empty);

				if (bSelected) {
					Texture t = (Texture)Resources.Load ("xgui/selected");
					GUI.DrawTexture (new Rect (position.x, position.y, 20, 20), t);
				}
				break;
			}
			return false;
		}
		
		public static void Label(Rect position, string text, TextAlignment align, int fontSize, Color color)
		{
			GUISkin oldSkin = GUI.skin;
			
			//Adjust font size
			XGUI.XSkin.label.fontSize = fontSize;
			XGUI.XSkin.label.normal.textColor = color;
			GUI.skin = XSkin;
			
			// The style is looked up by name after GUI.skin is switched, so the text is measured
			// with XSkin's label at the font size just set.
			GUIStyle labelStyle = (GUIStyle)"Label";
			Vector2 size = labelStyle.CalcSize(new GUIContent(text));
			//Truncate too long title
			string txt = string.Empty;
			if(size.x > position.width)
			{
				// Cuts the same share of characters as the share of excess width, plus two to make
				// room for the dots. For example, 20 characters measuring 200 in a 150-wide rect
				// give percent 0.25 and nCutChars 7, so 13 characters plus ... are drawn.
				float percent = 1 - position.width / size.x;
				int nCutChars = (int)(text.Length * percent) + 2;
				if (nCutChars > text.Length) nCutChars = text.Length; //clip end
				txt = text.Substring(0, text.Length - nCutChars) + "...";
			}
			else
				txt = text;
			
			//Calculate label position
			if (align == TextAlignment.Center)
				position.x += (position.width - size.x) / 2;
			else if (align == TextAlignment.Right)
				position.x += position.width - size.x;
			
			// The Center and Right offsets use the measured width of the full text, not of the
			// truncated text.
			GUI.Label(position, txt);
			GUI.skin = oldSkin;
		}
	}
}

namespace Sydano.Common.Client
{
    /// <summary>
    /// A grid point with coordinates x and y, two integer values G and H, and father, which links
    /// to another point so that a chain of points can be followed back.
    /// </summary>
    public class AStarPoint
    {
        public int y = 0;
        public int x = 0;
        public int G = 0;
        public int H = 0;
        public AStarPoint father = null;

        public AStarPoint() { }
        public AStarPoint(int x0, int y0, int G0, int H0, AStarPoint father0)
        {
            x = x0;
            y = y0;
            G = G0;
            H = H0;
            father = father0;
        }
    }
}
