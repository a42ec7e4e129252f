/*
 * Maps text keys to localized strings held in a Hashtable. Init compares the version in the cached
 * loc.xml under the persistent data path with a remote version. When the cache is missing or
 * older, it downloads the strings, fills the table and saves the cache; otherwise it fills the
 * table from the cache. ToLoc returns the mapped string or the key itself.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using UnityEngine;

namespace Sydano.Common.Client
{
    public class LocText
    {
        private string locPath;

        private Hashtable stringTable;

        private string Lang;

        public LocText()
        {
            stringTable = new Hashtable();
            locPath = Application.persistentDataPath + "/loc.xml";
        }

        public LocText(Hashtable hash)
            : this()
        {
            // The parameterless constructor runs first to set locPath; the caller's table then
            // replaces the empty one, so Init adds into that shared table.
            stringTable = hash;
        }

        public Hashtable Init(string lang, string remoteVersion)
        {
            try
            {
                XmlDocument xmldom = new XmlDocument();
                xmldom.XmlResolver = null;
                if (File.Exists(locPath))
                {
                    xmldom.Load(locPath);
                    // Version compares numerically, so "1.10" is newer than "1.9". A missing ver
                    // attribute throws, which Init logs before returning the table unchanged.
                    string ver = xmldom.SelectSingleNode("loc/@ver").Value;
                    Version localVer = new Version(ver);
                    Version remoteVer = new Version(remoteVersion);
                    // Only a strictly older cache triggers a download; an equal or newer one is
                    // used as is.
                    if (localVer < remoteVer)
                    {
                        InitFromNetwork(lang);
                    }
                    else
                    {
                        FillHashtable(xmldom);
                    }
                }
                else
                {
                    InitFromNetwork(lang);
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog("InitLoc returns " + ex, LogLevel.Error);
            }

            // The same table instance is returned even after a failure, possibly partly filled.
            return stringTable;
        }

        private void InitFromNetwork(string lang)
        {
            Lang = lang;

            string data = "lang=" + lang;
            string serverUrl = CommonGlobals.serverRouter.getLoc_Url;
            XmlDocument xmldom = new XmlDocument();
            xmldom.XmlResolver = null;
            string content = Utils.PostWebRequest(serverUrl, data, CommonGlobals.commKey, CommonGlobals.token);
            // A response containing "error" or "invalid" anywhere is rejected, leaving the table
            // and the cache untouched.
            if (content.Contains("error") || content.Contains("invalid"))
            {
                Utils.WriteLog("LocText.InitFromNetwork failed:" + content, LogLevel.Error);
                return;
            }

            xmldom.LoadXml(content);

            FillHashtable(xmldom);
            // The cache is written only after parsing succeeds, so the next Init can compare
            // versions.
            xmldom.Save(locPath);
        }

        private void FillHashtable(XmlDocument xmldom)
        {
            XmlNodeList strNodes = xmldom.SelectNodes("/loc/string");

            // The lock keeps ToLoc from reading during the fill. Add throws on a key already
            // present, for example on a second Init, and the exception reaches Init's catch.
            lock (stringTable.SyncRoot)
            {
                foreach (XmlNode node in strNodes)
                {
                    string key = node.SelectSingleNode("item").InnerText;
                    string value = node.SelectSingleNode("content").InnerText;
                    stringTable.Add(key, value);
                }
            }
        }

        public string ToLoc(string content)
        {
            string ret;
            lock (stringTable.SyncRoot)
            {
                // An unknown key comes back unchanged, so ToLoc("Attack") with no entry returns
                // "Attack".
                if (stringTable.ContainsKey(content))
                    ret = (string)stringTable[content];
                else
                    ret = content;
            }
            return ret;
        }
    }
}
