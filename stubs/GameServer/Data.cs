// Plain stand-in for the game center's prototype and dictionary data, not the real data: loads
// the small XML files in data/ (cards, monsters, hero types, tips, loc strings, names, building
// costs) and serves them in the shapes the client reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Sydano.Common;

namespace Sydano.GameServer
{
	public class Data
	{
		public string CardTypeXml, MonsterXml, HeroTypeXml, TipsXml, LocXml;
		public string CardVersion, MonsterVersion, HeroVersion, TipsVersion, LocVersion;
		public string BuildingCostXml;

		public List<string> Surnames = new List<string>(), Givens = new List<string>();
		public List<string> CityNames = new List<string>(), Streets = new List<string>();
		public List<string> StreetSuffixes = new List<string>(), Districts = new List<string>();
		public List<string> Provinces = new List<string>();

		public List<int> WildMonsters = new List<int>();
		public Dictionary<int, int> MonsterHp = new Dictionary<int, int>();
		public List<int> HeroTypes = new List<int>();

		public Data(string dir)
		{
			CardTypeXml = Load(dir, "cardtype.xml", out CardVersion);
			MonsterXml = Load(dir, "monster.xml", out MonsterVersion);
			HeroTypeXml = Load(dir, "herotype.xml", out HeroVersion);
			TipsXml = Load(dir, "tips.xml", out TipsVersion);
			LocXml = Load(dir, "loc.xml", out LocVersion);

			// The shared library's Card, Monster and Hero read the prototypes from these.
			CommonGlobals.xmlCardType = CardTypeXml;
			CommonGlobals.xmlMonsterType = MonsterXml;
			CommonGlobals.xmlHeroType = HeroTypeXml;
			CommonGlobals.xmlTips = TipsXml;

			XmlDocument doc = Doc(MonsterXml);
			foreach (XmlNode n in doc.SelectNodes("monsters/monster"))
			{
				int id = int.Parse(n.Attributes["id"].Value);
				MonsterHp[id] = int.Parse(n.SelectSingleNode("hp").InnerText);
				XmlNode onmap = n.SelectSingleNode("onmap");
				if (onmap != null && bool.Parse(onmap.InnerText))
					WildMonsters.Add(id);
			}
			doc = Doc(HeroTypeXml);
			foreach (XmlNode n in doc.SelectNodes("herotype/hero"))
				HeroTypes.Add(int.Parse(n.Attributes["id"].Value));
			doc = Doc(LocXml);
			foreach (XmlNode n in doc.SelectNodes("loc/string[@kind='province']/content"))
				Provinces.Add(n.InnerText);

			string ver;
			doc = Doc(Load(dir, "names.xml", out ver));
			Fill(doc, "names/surname", Surnames);
			Fill(doc, "names/given", Givens);
			Fill(doc, "names/city", CityNames);
			Fill(doc, "names/street", Streets);
			Fill(doc, "names/suffix", StreetSuffixes);
			Fill(doc, "names/district", Districts);

			BuildingCostXml = BuildCosts(Doc(Load(dir, "buildingcost.xml", out ver)));
		}

		private static string Load(string dir, string file, out string ver)
		{
			string xml = File.ReadAllText(Path.Combine(dir, file), Encoding.UTF8);
			XmlAttribute a = Doc(xml).DocumentElement.Attributes["ver"];
			ver = a != null ? a.Value : "";
			return xml;
		}

		public static XmlDocument Doc(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			return doc;
		}

		private static void Fill(XmlDocument doc, string xpath, List<string> list)
		{
			foreach (XmlNode n in doc.SelectNodes(xpath))
				list.Add(n.InnerText);
		}

		/// <summary>
		/// The file gives each building's level-1 cost; level L costs L * L times that. The reply is
		/// /costs/item[@id]/level[@id]/res[@id] for levels 1..10.
		/// </summary>
		private static string BuildCosts(XmlDocument doc)
		{
			StringBuilder sb = new StringBuilder("<costs>");
			foreach (XmlNode b in doc.SelectNodes("buildings/building"))
			{
				sb.Append("<item id=\"" + b.Attributes["id"].Value + "\">");
				for (int level = 1; level <= 10; level++)
				{
					sb.Append("<level id=\"" + level + "\">");
					foreach (XmlNode r in b.SelectNodes("res"))
						sb.Append("<res id=\"" + r.Attributes["id"].Value + "\">" + int.Parse(r.InnerText) * level * level + "</res>");
					sb.Append("</level>");
				}
				sb.Append("</item>");
			}
			return sb.Append("</costs>").ToString();
		}

		public string RandomName(Random rnd)
		{
			string name = Surnames[rnd.Next(Surnames.Count)] + Givens[rnd.Next(Givens.Count)];
			if (rnd.Next(2) == 0)
				name += Givens[rnd.Next(Givens.Count)];
			return name;
		}
	}
}
