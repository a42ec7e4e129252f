/*
 * Keeps a client copy of one player's treasure-box counts. The constructor loads them from the
 * server, and Update posts all five back. OpenBox asks the server to open one box, then lowers the
 * local count and applies the returned award to Globals.Me itself. Count and SetCount map a
 * BoxType to its field, so OpenBox needs no code for each type.
 */
using System;
using System.Xml;

namespace Sydano.Common.Client
{
    /// <summary>
    /// The player's treasure boxes, one count per BoxType. Loaded from getusertbox
    /// (&lt;tbox&gt;&lt;woodbox/&gt;&lt;ironbox/&gt;&lt;cuprumbox/&gt;&lt;silverbox/&gt;&lt;goldbox/&gt;&lt;/tbox&gt;) and saved whole
    /// by updatetbox.
    /// </summary>
    public class TBox
    {
        private string guidUser;

        public int woodBox;
        public int ironBox;
        public int cuprumBox;
        public int silverBox;
        public int goldBox;

        public TBox(string guidUser)
        {
            this.guidUser = guidUser;
            string requestURI = CommonGlobals.serverRouter.getUserTBox_Url;
            string requestParams = "ownerid=" + guidUser;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            // On a failure reply every count stays at its default of 0.
            if (data.Contains("error") || data.Contains("invalid"))
            {
                Utils.WriteLog("getusertbox returns:" + data + "\ndata=" + requestParams, LogLevel.Error);
                return;
            }
            try
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(data);
                // Each line stands alone: a missing element or bad number throws into the catch,
                // leaving the earlier counts set and the later ones at 0.
                this.woodBox = int.Parse(document.SelectSingleNode("tbox/woodbox").InnerText);
                this.ironBox = int.Parse(document.SelectSingleNode("tbox/ironbox").InnerText);
                this.cuprumBox = int.Parse(document.SelectSingleNode("tbox/cuprumbox").InnerText);
                this.silverBox = int.Parse(document.SelectSingleNode("tbox/silverbox").InnerText);
                this.goldBox = int.Parse(document.SelectSingleNode("tbox/goldbox").InnerText);
            }
            catch (Exception exception)
            {
                Utils.WriteLog("TBox occurs error:" + exception + "\nresult=" + data, LogLevel.Error);
            }
        }

        public void Update()
        {
            string requestURI = CommonGlobals.serverRouter.updateTBox_Url;
            // Absolute counts, as the fields hold them now.
            string requestParams = "ownerid=" + this.guidUser + "&woodbox=" + this.woodBox + "&ironbox=" + this.ironBox
                + "&cuprumbox=" + this.cuprumBox + "&silverbox=" + this.silverBox + "&goldbox=" + this.goldBox;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("updatetbox returns:" + result + "\ndata=" + requestParams, LogLevel.Error);
            }
        }

        /// <summary>
        /// Opens one box of the type. The server takes the box, picks the award and credits it
        /// (&lt;award&gt;&lt;type&gt;resource|piece|card|money&lt;/type&gt;&lt;value/&gt;[&lt;card&gt;Card XML&lt;/card&gt;]&lt;/award&gt;);
        /// the same award is applied here and shown by MessageBox.ShowTBoxAward.
        /// </summary>
        public void OpenBox(BoxType bt)
        {
            // No request is made when the local count is 0 or below, or when the type is none of
            // the five, since Count then gives 0.
            if (this.Count(bt) <= 0)
            {
                return;
            }
            string requestURI = CommonGlobals.serverRouter.openTBox_Url;
            // The box type travels as its BoxType integer value.
            string requestParams = "ownerid=" + this.guidUser + "&boxtype=" + (int)bt;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("error") || data.Contains("invalid"))
            {
                Utils.WriteLog("opentbox returns:" + data + "\ndata=" + requestParams, LogLevel.Error);
                // The player sees a failure message, and the local count stays unchanged.
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                return;
            }
            // This part has no try block: a reply that is not XML, or lacks award/type or
            // award/value, throws to the caller before the count is lowered.
            XmlDocument document = new XmlDocument();
            document.LoadXml(data);
            string type = document.SelectSingleNode("award/type").InnerText;
            string value = document.SelectSingleNode("award/value").InnerText;
            // The count drops only after a reply without an error.
            this.SetCount(bt, this.Count(bt) - 1);
            switch (type)
            {
                case "resource":
                    // The value has the form "A#B": A is cast to MaterialType and B is the amount,
                    // so "2#1000" adds 1000 of the material whose MaterialType value is 2.
                    string[] sa = value.Split('#');
                    Globals.Me.AddResource((MaterialType)int.Parse(sa[0]), int.Parse(sa[1]), false);
                    break;

                case "piece":
                    Globals.Me.PutCardPiece(int.Parse(value));
                    break;

                case "card":
                    // The card's own XML is the award/card element, including the element itself.
                    Card card = new Card(document.SelectSingleNode("award/card").OuterXml);
                    // Adds under the repository's SyncRoot, the same lock other code can take
                    // around this list.
                    lock (Globals.Me.CardsInRepository.SyncRoot)
                    {
                        Globals.Me.CardsInRepository.Add(card);
                    }
                    Globals.Me.CleanupCardsCache();
                    break;

                case "money":
                    Globals.Me.money += int.Parse(value);
                    break;
            }
            // Shown for every award type, including one not handled above, which credits nothing
            // here.
            MessageBox.ShowTBoxAward(type, value);
        }

        private int Count(BoxType bt)
        {
            switch (bt)
            {
                case BoxType.woodBox:
                    return this.woodBox;
                case BoxType.ironBox:
                    return this.ironBox;
                case BoxType.cuprumBox:
                    return this.cuprumBox;
                case BoxType.silverBox:
                    return this.silverBox;
                case BoxType.goldBox:
                    return this.goldBox;
            }
            // A BoxType outside the five counts as no boxes.
            return 0;
        }

        /// <summary>
        /// A BoxType outside the five changes nothing.
        /// </summary>
        private void SetCount(BoxType bt, int num)
        {
            switch (bt)
            {
                case BoxType.woodBox:
                    this.woodBox = num;
                    break;
                case BoxType.ironBox:
                    this.ironBox = num;
                    break;
                case BoxType.cuprumBox:
                    this.cuprumBox = num;
                    break;
                case BoxType.silverBox:
                    this.silverBox = num;
                    break;
                case BoxType.goldBox:
                    this.goldBox = num;
                    break;
            }
        }
    }
}
