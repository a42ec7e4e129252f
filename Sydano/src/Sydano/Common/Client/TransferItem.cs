/*
 * Represents a saved transfer point (map id and cell) read from XML, shown with the localized
 * "Empty" label when it has no name. Save overwrites the point with a given position and the
 * current map block's name, then posts it to the server.
 */
using System;
using System.Xml;

namespace Sydano.Common.Client
{
    public class TransferItem
    {
        public int id;
        public string mapid;
        public string name;
        public int xpos;
        public int ypos;

        public TransferItem() { }

        public TransferItem(XmlNode node):this()
        {
            id = int.Parse(node.SelectSingleNode("id").InnerText);
            mapid = node.SelectSingleNode("mapid").InnerText;
            name = node.SelectSingleNode("name").InnerText;
            xpos = int.Parse(node.SelectSingleNode("xpos").InnerText);
            ypos = int.Parse(node.SelectSingleNode("ypos").InnerText);

            if (string.IsNullOrEmpty(name))
            {
                name = Globals.locHelper.ToLoc("Empty");
            }
        }

        public void Save(string Mapid, int Xpos, int Ypos)
        {
            // A point with id -1 cannot be saved; the user is told, and no field changes.
            if (id == -1)
            {
                MessageBox.Show(Globals.locHelper.ToLoc("TransferCannotSave"));
                return;
            }
            // The stored name always comes from the current map block, whatever position is passed
            // in.
            name = Globals.mapAgent.CurrentMapBlock.name;
            mapid = Mapid;
            xpos = Xpos;
            ypos = Ypos;
            string url = CommonGlobals.serverRouter.saveTransfer_Url;
            string data = String.Format("id={0}&name={1}&mapid={2}&xpos={3}&ypos={4}", id, name, mapid, xpos, ypos);
            string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            // The failure is only logged; the local fields keep the new values.
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("TransferItem->Save occurs error:" + result + "\ndata=" + data, LogLevel.Warning);
            }
        }
    }
}
