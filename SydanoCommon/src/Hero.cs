using System;
using System.Collections;
using System.Xml;

namespace Sydano.Common
{
	/// <summary>
	/// A hero on the map. Read from the hero XML (login, recruithero, addhero, loadfriends,
	/// getheroinfo); limits and stats come from the herotype prototype by typeid and rank.
	/// </summary>
	public class Hero : ObjectOnMap
	{
		public static int CombatCDSeconds = 30;

		public string name;
		public string ownerName;
		public HeroRace raceId;
		public int typeid;
		public int rank;
		public int exp;
		public bool bMainHero;
		public bool bPlayer;

		public int strength;
		public int intelligence;
		public int agile;
		public int luck;
		public int magicPower;

		public Monster Troop;
		public int food;
		public int maxTroopNum;
		public int maxFoodNum;
		public int maxInvBox;
		public int maxArmedBox;

		public ArrayList CardsInHeroPacket = new ArrayList();

		public int targetX;
		public int targetY;

		public bool bAttacker;
		public string combatId;
		public string Ip;
		public int Port;
		public DateTime lastCombatTime = DateTime.MinValue;

		public Hero()
		{
		}

		/// <summary>
		/// Loads the hero from the game center; an error reply throws.
		/// </summary>
		public Hero(long heroid)
		{
			string url = CommonGlobals.serverRouter.getHeroInfo_Url;
			string data = "id=" + heroid;
			string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
			if (result.Contains("error") || result.Contains("invalid"))
			{
				Utils.WriteLog("Can't create Hero. result=" + result + "\ndata=" + data, LogLevel.Warning);
				throw new Exception("Can't create Hero. result=" + result);
			}
			InitByXml(result);
		}

		public Hero(string xml)
		{
			InitByXml(xml);
		}

		/// <summary>
		/// Every element is required except cards. Limits come from InitByTypeRank; the stats in
		/// the XML then replace the prototype's.
		/// </summary>
		private void InitByXml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			XmlNode node = doc.SelectSingleNode("hero");

			id = long.Parse(node.SelectSingleNode("id").InnerText);
			mapid = node.SelectSingleNode("mapid").InnerText;
			ownerid = node.SelectSingleNode("ownerid").InnerText;
			ownerName = node.SelectSingleNode("ownername").InnerText;
			typeid = int.Parse(node.SelectSingleNode("typeid").InnerText);
			exp = int.Parse(node.SelectSingleNode("exp").InnerText);
			rank = int.Parse(node.SelectSingleNode("rank").InnerText);
			bMainHero = bool.Parse(node.SelectSingleNode("ismain").InnerText);
			bInBattle = bool.Parse(node.SelectSingleNode("inbattle").InnerText);
			xpos = int.Parse(node.SelectSingleNode("xpos").InnerText);
			ypos = int.Parse(node.SelectSingleNode("ypos").InnerText);

			InitByTypeRank();

			name = node.SelectSingleNode("name").InnerText;
			bPlayer = bool.Parse(node.SelectSingleNode("isplayer").InnerText);
			raceId = (HeroRace)int.Parse(node.SelectSingleNode("raceid").InnerText);
			strength = int.Parse(node.SelectSingleNode("strength").InnerText);
			intelligence = int.Parse(node.SelectSingleNode("intelligence").InnerText);
			agile = int.Parse(node.SelectSingleNode("agile").InnerText);
			luck = int.Parse(node.SelectSingleNode("luck").InnerText);
			magicPower = int.Parse(node.SelectSingleNode("magicpower").InnerText);
			Troop = Monster.Create(int.Parse(node.SelectSingleNode("trooptype").InnerText),
								int.Parse(node.SelectSingleNode("troopnum").InnerText));
			food = int.Parse(node.SelectSingleNode("food").InnerText);

			foreach (XmlNode cardNode in node.SelectNodes("cards/card"))
			{
				CardsInHeroPacket.Add(new Card(cardNode.OuterXml));
			}
		}

		/// <summary>
		/// Fills race, stats and limits from CommonGlobals.xmlHeroType by typeid and rank; the name
		/// only when the hero has none. Each grown value is base + base * growrate% * (rank - 1).
		/// </summary>
		public void InitByTypeRank()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(CommonGlobals.xmlHeroType);
			XmlNode node = doc.SelectSingleNode("herotype/hero[@id=" + typeid + "]");
			int grow = int.Parse(node.SelectSingleNode("growrate").InnerText) * (rank - 1);

			if (String.IsNullOrEmpty(name))
				name = node.SelectSingleNode("name").InnerText;
			raceId = (HeroRace)int.Parse(node.SelectSingleNode("raceid").InnerText);
			strength = Grow(node, "strength", grow);
			intelligence = Grow(node, "intelligence", grow);
			agile = Grow(node, "agile", grow);
			luck = Grow(node, "luck", grow);
			magicPower = Grow(node, "magicpower", grow);
			maxTroopNum = Grow(node, "maxtroop", grow);
			maxFoodNum = Grow(node, "maxfood", grow);
			maxInvBox = int.Parse(node.SelectSingleNode("invbox").InnerText);
			maxArmedBox = int.Parse(node.SelectSingleNode("armedbox").InnerText);
		}

		private static int Grow(XmlNode node, string field, int grow)
		{
			int value = int.Parse(node.SelectSingleNode(field).InnerText);
			return value + value * grow / 100;
		}

		public int level
		{
			get
			{
				return Exp2Level(exp);
			}
		}

		/// <summary>
		/// Level L needs 100 * (L - 1)^2 experience: 0, 100, 400, 900, ...
		/// </summary>
		public static int Level2Exp(int level)
		{
			return 100 * (level - 1) * (level - 1);
		}

		public static int Exp2Level(int exp)
		{
			return (int)Math.Sqrt(exp / 100) + 1;
		}

		public static int Level2MaxHP(int level)
		{
			return 1000 + 200 * (level - 1);
		}

		private string picurl
		{
			get
			{
				return bPlayer ? "heros/players/" + typeid : "heros/" + typeid;
			}
		}

		public string iconPic
		{
			get
			{
				return picurl + "/icon";
			}
		}

		public string cardPic
		{
			get
			{
				return picurl + "/card";
			}
		}

		public ArrayList CardsInHeroArmed
		{
			get
			{
				ArrayList cards = new ArrayList();
				foreach (Card c in CardsInHeroPacket)
				{
					if (c.armed > 0)
						cards.Add(c);
				}
				return cards;
			}
		}

		public ArrayList CardsInHeroUnarmed
		{
			get
			{
				ArrayList cards = new ArrayList();
				foreach (Card c in CardsInHeroPacket)
				{
					if (c.armed == 0)
						cards.Add(c);
				}
				return cards;
			}
		}

		public void AddCard(Card c)
		{
			CardsInHeroPacket.Add(c);
		}

		public void RemoveCard(Card c)
		{
			CardsInHeroPacket.Remove(c);
		}

		/// <summary>
		/// Puts the card in the hand (armed=1) and tells the game center; a failure leaves it as it was.
		/// </summary>
		public void ArmedCard(Card c)
		{
			c.armed = 1;
			if (!c.UpdateForOwner())
				c.armed = 0;
		}

		public void UnarmedCard(Card c)
		{
			int armed = c.armed;
			c.armed = 0;
			if (!c.UpdateForOwner())
				c.armed = armed;
		}

		/// <summary>
		/// One move eats one food; with no food left one soldier of the troop is lost instead.
		/// </summary>
		public void ConsumeFoodOrTroop()
		{
			if (food > 0)
				food--;
			else if (Troop != null && Troop.num > 0)
				Troop.num--;
		}

		public void SetFightStatus(bool bInBattle, bool bAttacker, string combatId, string ip, int port)
		{
			this.bInBattle = bInBattle;
			this.bAttacker = bAttacker;
			this.combatId = combatId;
			this.Ip = ip;
			this.Port = port;
		}

		/// <summary>
		/// True once CombatCDSeconds have passed since the last fight.
		/// </summary>
		public bool IsCombatCDed()
		{
			return (DateTime.Now - lastCombatTime).TotalSeconds >= CombatCDSeconds;
		}

		public void UpdateXP()
		{
			string url = CommonGlobals.serverRouter.updateHeroXP_Url;
			string data = "heroid=" + id + "&exp=" + exp;
			string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
			if (result.Contains("error") || result.Contains("invalid"))
				Utils.WriteLog("UpdateXP returns " + result + "\ndata=" + data, LogLevel.Error);
		}

		public object Clone()
		{
			Hero h = (Hero)MemberwiseClone();
			h.CardsInHeroPacket = new ArrayList(CardsInHeroPacket);
			return h;
		}
	}
}
