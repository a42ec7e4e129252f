/*
 * Keeps the table of localized UI text that ToLoc reads, with the key itself as the fallback. The
 * table starts with built-in loading-status texts. Init then fills it from a cached loc.xml under
 * the persistent data path, or from the server when that file is missing or has an older version,
 * and saves the download as the new cache. FillHashtable and ToLoc lock the same SyncRoot, so a
 * lookup never sees the table while it is being filled.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using UnityEngine;

namespace Others
{
	public class LocText
	{
		string locPath;
		Hashtable stringTable;
		
		public LocText ()
		{
			// Entries are keyed by LoadingStatus member names, so they can be shown before any
			// loc.xml has been loaded.
			stringTable = new Hashtable ();
			locPath = Application.persistentDataPath + "/loc.xml";
			
			//Hardcoded loading status hint
			stringTable.Add (LoadingStatus.Init.ToString (), "初始化游戏中");
			stringTable.Add (LoadingStatus.UpdateCore.ToString (), "更新主程序");
			stringTable.Add (LoadingStatus.UpdatePatch.ToString (), "更新补丁");
			stringTable.Add (LoadingStatus.UpdateMenuAb.ToString (), "更新界面资源包");
			stringTable.Add (LoadingStatus.UpdateCardAb.ToString (), "更新卡牌资源包");
			stringTable.Add (LoadingStatus.UpdateMonsterAb.ToString (), "更新怪兽资源包");
			stringTable.Add (LoadingStatus.UpdateMediaAb.ToString (), "更新多媒体资源包");
			stringTable.Add (LoadingStatus.UpdateMiscAb.ToString (), "更新其它资源包");
			stringTable.Add (LoadingStatus.UpdateLoc.ToString (), "更新本地化资源包");
			stringTable.Add (LoadingStatus.UpdateCardProtoType.ToString (), "更新卡牌数据");
			stringTable.Add (LoadingStatus.UpdateMonsterProtoType.ToString (), "更新怪兽数据");
			stringTable.Add (LoadingStatus.UpdateTips.ToString (), "更新地图数据");
			stringTable.Add (LoadingStatus.LoginGame.ToString (), "加载游戏中.");
			stringTable.Add (LoadingStatus.Step1.ToString (), "加载游戏中..");
			stringTable.Add (LoadingStatus.Step2.ToString (), "加载游戏中...");
			stringTable.Add (LoadingStatus.Step3.ToString (), "加载游戏中....");
		}

		/// <summary>
		/// this() runs first and sets locPath and the built-in entries; then the given table
		/// replaces them, so only keys in hash are found.
		/// </summary>
		public LocText (Hashtable hash) : this()
		{
			stringTable = hash;
		}
		
		/// <summary>
		/// Returns the same table object in every case. On any exception, such as a missing ver
		/// attribute, bad version text or a reply that does not parse, the error is logged and the
		/// entries added before the failure stay.
		/// </summary>
		public Hashtable Init (string lang, string remoteVersion, string url, string commkey, string token)
		{
			try {
				XmlDocument xmldom = new XmlDocument ();
				xmldom.XmlResolver = null;
				
				if (File.Exists (locPath)) {
					xmldom.Load (locPath);
					string ver = xmldom.SelectSingleNode ("/loc/@ver").Value;
					Version localVersion = new Version (ver);
					Version newVersion = new Version (remoteVersion);
					
					// Versions compare component by component, so a cached 1.9 is older than a
					// remote 1.10 and is replaced from the network.
					if (localVersion < newVersion) {
						InitFromNetwork (lang, url, commkey, token);
					} else {
						FillHashtable (xmldom);
					}
				} else {
					InitFromNetwork (lang, url, commkey, token);
				}
			} catch (Exception e) {
				Utils.WriteLog ("InitLoc returns " + e);
			}
			return stringTable;
		}
		
		void InitFromNetwork (string lang, string url, string commkey, string token)
		{
			string postdata = "lang=" + lang;
			XmlDocument xmldom = new XmlDocument ();
			xmldom.XmlResolver = null;
			string xml = Utils.PostWebRequest (url, postdata, commkey, token);
			
			// A reply containing error or invalid anywhere counts as a failure and leaves both the
			// table and the cached file unchanged.
			if (xml.Contains ("error") || xml.Contains ("invalid")) {
				Utils.WriteLog ("LocText.InitFromNetwork failed:" + xml);
				return;
			}
			
			xmldom.LoadXml (xml);
			FillHashtable (xmldom);
			// The cache is written only after FillHashtable succeeds, so a reply that does not
			// parse or fill never replaces loc.xml.
			xmldom.Save (locPath);
		}

		void FillHashtable (XmlDocument xmldom)
		{
			XmlNodeList nodeList = xmldom.SelectNodes ("/loc/string");
			
			lock (stringTable.SyncRoot) {
				foreach (XmlNode node in nodeList) {
					string key = node.SelectSingleNode ("item").InnerText;
					string value = node.SelectSingleNode ("content").InnerText;
					// Add throws on a key that is already present, including a built-in
					// loading-status key; Init catches that, and the entries added so far stay.
					stringTable.Add (key, value);
				}
			}
		}

		public string ToLoc (string content)
		{
			string s;
			lock (stringTable.SyncRoot) {
				// An unknown key comes back unchanged, so a missing translation shows the key text
				// itself.
				if (stringTable.ContainsKey (content)) {
					s = (string)stringTable [content];
				} else {
					s = content;
				}
			}
			
			return s;
		}
	}
}
