using System;
using System.Xml;

namespace Sydano.Common.Client
{
	/// <summary>
	/// Loads the server's building-cost table once, when the object is built, and answers cost
	/// queries from that XML.
	/// </summary>
	public class CityBuildingCost
	{
		public class Resource
		{
			private int[] materialId;
			private int[] buildingCost;

			public Resource ()
			{
				materialId = new int[3];
				buildingCost = new int[3];
			}
		}
		
		private XmlDocument dom;
		
		public CityBuildingCost ()
		{

			string url = CommonGlobals.serverRouter.getBuildingCost_Url;
			string data = string.Empty;
            string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            // On an "invalid" or "error" reply, dom stays null and every level counts as not
            // listed.
            if (result.Contains("invalid") || result.Contains("error"))
            {
                Utils.WriteLog("Init CityBuildingCost returns:" + result, LogLevel.Warning);
                return;
            }

			dom = new XmlDocument ();
			dom.LoadXml (result);
		}
		
		/// <summary>
		/// Returns row 0 = material ids and row 1 = amounts, one column per res node. Returns null
		/// when the level is not listed, or the table did not load.
		/// </summary>
		public int[,] GetBuildingCost (BuildingType bt, int level)
		{
			int buildingId = (int)bt;
			if (dom == null) {
				return null;
			}
		
			XmlNode node = dom.SelectSingleNode ("costs/item[@id='" + buildingId + "']");
			// Throws if the building id itself is not in the table, because node is not
			// null-checked.
			XmlNode levelNode = node.SelectSingleNode ("level[@id='" + level + "']");
			if (levelNode == null) {
				return null;
			}
			XmlNodeList resNodes = levelNode.SelectNodes ("res");
				
			// Room for exactly three res entries. A fourth would go out of range.
			int[,] result = new int[2, 3];
			int i = 0;				
			foreach (XmlNode n in resNodes) {
				result [0, i] = int.Parse (n.SelectSingleNode ("@id").Value);
				result [1, i] = int.Parse (n.InnerText);
				i++;

			}
			
			return result;
		}
	}
}
