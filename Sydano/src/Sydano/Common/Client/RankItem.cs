/*
 * Holds one ranking row read from XML as display strings. The race id becomes a localized race
 * name, and an empty name is shown as the localized "Unknown".
 */
using System.Xml;

namespace Sydano.Common.Client
{
        public class RankItem
	{
		public string no;
		public string name;
		public string nobility;
		public string race;
		public string score;
		
		public RankItem ()
		{

		}
		
		public RankItem (XmlNode node)
		{
			no = node.SelectSingleNode ("no").InnerText;
			name = node.SelectSingleNode ("name").InnerText;
            nobility = node.SelectSingleNode("nobility").InnerText;
            race = Globals.locHelper.ToLoc(((HeroRace)int.Parse(node.SelectSingleNode("raceid").InnerText)).ToString());
			score = node.SelectSingleNode ("score").InnerText;
			if (string.IsNullOrEmpty(name))
			{
				name = Globals.locHelper.ToLoc("Unknown");
			}
		}
		
	}
}
