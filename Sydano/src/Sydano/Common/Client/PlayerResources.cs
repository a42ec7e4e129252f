/*
 * Keeps a client copy of one player's material, mine and fortified-point counters. Construction
 * loads them at once through Refresh, game code edits the public fields, and Update posts them
 * back as absolute values under the stored owner id. Both calls wait for the string
 * Utils.PostWebRequest returns, and they report failures only in the log.
 */
using System;
using System.Xml;

namespace Sydano.Common.Client
{
    /// <summary>
    /// The player's materials, mines and fortified points. Loaded from getuserresource and saved
    /// whole (absolute values) by updateresources:
    /// &lt;resource&gt;&lt;wood/&gt;&lt;stone/&gt;&lt;iron/&gt;&lt;crystal/&gt;&lt;gold/&gt;&lt;woodkuang/&gt;&lt;stonekuang/&gt;&lt;ironkuang/&gt;&lt;crystalkuang/&gt;&lt;goldkuang/&gt;
    /// &lt;woodkuangbuilding/&gt;&lt;stonekuangbuilding/&gt;&lt;ironkuangbuilding/&gt;&lt;crystalkuangbuilding/&gt;&lt;goldkuangbuilding/&gt;&lt;judian/&gt;&lt;/resource&gt;
    /// </summary>
    public class PlayerResources
    {
        /// <summary>
        /// Sent as ownerid with every request.
        /// </summary>
        private string guidUser;

        public int wood;
        public int stone;
        public int iron;
        public int crystal;
        public int gold;

        // mines held
        public int woodKuang;
        public int stoneKuang;
        public int ironKuang;
        public int crystallKuang;
        public int goldKuang;

        // mines still being built
        public int woodKuangBuilding;
        public int stoneKuangBuilding;
        public int ironKuangBuilding;
        public int crystalKuangBuilding;
        public int goldKuangBuilding;

        // fortified points held
        public int judian;

        /// <summary>
        /// Construction makes a server round trip before returning.
        /// </summary>
        public PlayerResources(string guidUser)
        {
            this.guidUser = guidUser;
            this.Refresh();
        }

        /// <summary>
        /// Reloads every counter from the server; on an error reply the old values stay.
        /// </summary>
        public void Refresh()
        {
            string requestURI = CommonGlobals.serverRouter.getUserResource_Url;
            string requestParams = "ownerid=" + this.guidUser;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            // Any reply containing "error" or "invalid" anywhere counts as a failure; the counters
            // then keep their values, which are 0 on the first load.
            if (data.Contains("error") || data.Contains("invalid"))
            {
                Utils.WriteLog("getuserresource returns:" + data + "\ndata=" + requestParams, LogLevel.Error);
                return;
            }
            try
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(data);
                // Without a resource root, node is null and the first ReadInt throws, which the
                // catch below logs.
                XmlNode node = document.SelectSingleNode("resource");
                // Fields are set one at a time, so if a later element is missing or not a number,
                // the earlier fields already hold new values and the rest keep their old ones.
                this.wood = ReadInt(node, "wood");
                this.stone = ReadInt(node, "stone");
                this.iron = ReadInt(node, "iron");
                this.crystal = ReadInt(node, "crystal");
                this.gold = ReadInt(node, "gold");
                this.woodKuang = ReadInt(node, "woodkuang");
                this.stoneKuang = ReadInt(node, "stonekuang");
                this.ironKuang = ReadInt(node, "ironkuang");
                this.crystallKuang = ReadInt(node, "crystalkuang");
                this.goldKuang = ReadInt(node, "goldkuang");
                this.woodKuangBuilding = ReadInt(node, "woodkuangbuilding");
                this.stoneKuangBuilding = ReadInt(node, "stonekuangbuilding");
                this.ironKuangBuilding = ReadInt(node, "ironkuangbuilding");
                this.crystalKuangBuilding = ReadInt(node, "crystalkuangbuilding");
                this.goldKuangBuilding = ReadInt(node, "goldkuangbuilding");
                this.judian = ReadInt(node, "judian");
            }
            catch (Exception exception)
            {
                Utils.WriteLog("PlayerResources.Refresh occurs error:" + exception + "\nresult=" + data, LogLevel.Error);
            }
        }

        /// <summary>
        /// Saves the counters as they are now; an error reply is only logged.
        /// </summary>
        public void Update()
        {
            string requestURI = CommonGlobals.serverRouter.updateResources_Url;
            // Sends only the materials, the held mines and judian, for example
            // "ownerid=...&wood=1200&stone=800..."; the five building counters come from the
            // server in Refresh and are not sent here.
            string requestParams = "ownerid=" + this.guidUser + "&wood=" + this.wood + "&stone=" + this.stone + "&iron=" + this.iron
                + "&crystal=" + this.crystal + "&gold=" + this.gold + "&woodkuang=" + this.woodKuang + "&stonekuang=" + this.stoneKuang
                + "&ironkuang=" + this.ironKuang + "&crystalkuang=" + this.crystallKuang + "&goldkuang=" + this.goldKuang + "&judian=" + this.judian;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            // The reply is not otherwise used, and the local fields stay as they are.
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("updateresources returns:" + result + "\ndata=" + requestParams, LogLevel.Error);
            }
        }

        private static int ReadInt(XmlNode node, string name)
        {
            // A missing element gives null and so a NullReferenceException, and non-integer text
            // gives a FormatException; Refresh catches both.
            return int.Parse(node.SelectSingleNode(name).InnerText);
        }
    }
}
