// Plain stand-in for the game servers' world state, not the real database: players kept in memory
// by device token (their heroes, cards, resources, boxes, task strings) and the map blocks, whose
// monsters, cities, materials, mines and gates are placed from the block id on first use and then
// kept, so later changes (a beaten monster, a taken material) stay.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;
using Sydano.Common;

namespace Sydano.GameServer
{
	public class Player
	{
		public string Token;
		public string Name = "";
		public int RaceId;
		public int Money = 100;
		public int Checkin;
		public DateTime LastCheckin = new DateTime(2000, 1, 1);
		public int RoyalScore, AchieveScore, Nobility, Combats, Wins;
		public Dictionary<long, Hero> Heroes = new Dictionary<long, Hero>();
		/// <summary>wood, stone, iron, crystal, gold, then the mines held (MaterialType order); a new
		/// player starts with 1000 of each material.</summary>
		public int[] Resources = { 1000, 1000, 1000, 1000, 1000, 0, 0, 0, 0, 0 };
		/// <summary>Mines still being built, wood to gold.</summary>
		public int[] KuangBuilding = new int[5];
		public int Judian;
		/// <summary>Cards in the repository (heroid -1) and card pieces by catalog id.</summary>
		public List<Card> Repository = new List<Card>();
		public Dictionary<int, int> Pieces = new Dictionary<int, int>();
		/// <summary>Box counts by BoxType: wood, iron, cuprum, silver, gold.</summary>
		public int[] Boxes = new int[5];
		public string Tasks = "", AcceptedTasks = "", Achievements = "";
		/// <summary>Counters by AchieveCategory: pk players, monsters, cities, friends, main-hero pk
		/// monsters, weekly tasks, dragons (owned cards are counted from the cards).</summary>
		public int[] AchieveStatus = new int[8];
		public double Latitude, Longitude;
		/// <summary>Where this player's map datagrams come from, and the block it looks at.</summary>
		public IPEndPoint MapEp;
		public string ViewMapId;
		/// <summary>The player's own cities (buildcity adds them here and on their block).</summary>
		public List<MapCity> Cities = new List<MapCity>();
		/// <summary>The building queue and battle reports (CityJobs.cs).</summary>
		public List<BuildItem> BuildQueue = new List<BuildItem>();
		public List<Report> Reports = new List<Report>();
	}

	/// <summary>A city on the map with the troop that defends it.</summary>
	public class MapCity : City
	{
		public int TroopType;
		public int TroopNum;
		/// <summary>An own city's building levels by BuildingType (all 1 in a new city, as the client
		/// makes it), defender (-1 none) and troop batch in production (CityJobs.cs).</summary>
		public int[] Buildings = { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
		public long HeroId = -1;
		public DateTime RecruitTime;
		public int RecruitNum;
	}

	public class Block
	{
		public string MapId;
		public int IdxLat, IdxLon;
		public string OwnerId = "";
		public int OwnerRace;
		public int Level;
		public string Province, City, District, Name;
		public List<MapCity> Cities = new List<MapCity>();
		/// <summary>The fortified point's map city, made when its owner first asks for it (CityJobs.cs).</summary>
		public MapCity FortCity;
		public List<Monster> Monsters = new List<Monster>();
		public List<MagicMaterial> Materials = new List<MagicMaterial>();
		public List<Gate> Gates = new List<Gate>();
	}

	public class World
	{
		public const int X = 11, Y = 5;
		public const int FortX = 5, FortY = 2;
		public readonly object Sync = new object();
		public readonly Data Data;
		private readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
		private readonly Dictionary<string, Block> blocks = new Dictionary<string, Block>();
		private readonly Random rnd = new Random();
		private long nextHeroId = 1001;
		private int nextCardId = 1;
		private int nextObjectId = 1;
		private int nextVoiceId = 1;
		/// <summary>Uploaded voice clips: id to the base64 WAV.</summary>
		private readonly Dictionary<string, string> voices = new Dictionary<string, string>();

		public World(Data data)
		{
			Data = data;
		}

		public Random Rnd
		{
			get { return rnd; }
		}

		public Player FindPlayer(string token)
		{
			Player p;
			return players.TryGetValue(token ?? "", out p) ? p : null;
		}

		/// <summary>A device seen for the first time becomes a new player without heroes.</summary>
		public Player LoginPlayer(string token)
		{
			Player p = FindPlayer(token);
			if (p == null)
			{
				p = new Player();
				p.Token = token;
				players.Add(token, p);
			}
			return p;
		}

		public IEnumerable<Player> Players
		{
			get { return players.Values; }
		}

		public Hero FindHero(long id, out Player owner)
		{
			foreach (Player p in players.Values)
			{
				Hero h;
				if (p.Heroes.TryGetValue(id, out h))
				{
					owner = p;
					return h;
				}
			}
			owner = null;
			return null;
		}

		public long NextHeroId()
		{
			return nextHeroId++;
		}

		public Card NewCard(Player p, long heroid, int cardid, int armed)
		{
			Card c = new Card(cardid);
			c.id = nextCardId++;
			c.ownerId = p.Token;
			c.heroId = heroid;
			c.armed = armed;
			return c;
		}

		/// <summary>
		/// The player's avatar: stats and limits from the hero type, the race's default troop (10 or
		/// 26) at full strength, full food, and the starting skill and armor cards in hand.
		/// </summary>
		public Hero CreatePlayerHero(Player p, string name, int raceid, int typeid)
		{
			Hero h = new Hero();
			h.id = nextHeroId++;
			h.typeid = typeid;
			h.rank = 1;
			h.InitByTypeRank();
			h.name = name;
			h.raceId = (HeroRace)raceid;
			h.bPlayer = true;
			h.ownerid = p.Token;
			h.ownerName = name;
			int x, y;
			Utils.LonLat2MapIdxPos(p.Latitude, p.Longitude, out h.mapid, out x, out y);
			h.xpos = x;
			h.ypos = y;
			h.Troop = Monster.Create(raceid == 0 ? 10 : 26, h.maxTroopNum);
			h.food = h.maxFoodNum;
			foreach (int cardid in new int[] { 1, 2, 3, 7 })
				h.AddCard(NewCard(p, h.id, cardid, 1));
			p.Name = name;
			p.RaceId = raceid;
			p.Heroes.Add(h.id, h);
			return h;
		}

		public string AddVoice(string base64)
		{
			string id = "voice" + nextVoiceId++;
			voices.Add(id, base64);
			return id;
		}

		public string FindVoice(string id)
		{
			string v;
			return voices.TryGetValue(id, out v) ? v : null;
		}

		/// <summary>Escapes text for the XML replies.</summary>
		internal static string E(string s)
		{
			return SecurityElement.Escape(s ?? "");
		}

		public static string CardXml(Card c)
		{
			return "<card><id>" + c.id + "</id><ownerid>" + E(c.ownerId) + "</ownerid><heroid>" + c.heroId
				+ "</heroid><armed>" + c.armed + "</armed><cardid>" + c.cardId + "</cardid></card>";
		}

		public static string HeroXml(Hero h)
		{
			StringBuilder sb = new StringBuilder("<hero>");
			sb.Append("<id>" + h.id + "</id><mapid>" + E(h.mapid) + "</mapid><ownerid>" + E(h.ownerid) + "</ownerid>");
			sb.Append("<ownername>" + E(h.ownerName) + "</ownername><typeid>" + h.typeid + "</typeid><exp>" + h.exp + "</exp>");
			sb.Append("<rank>" + h.rank + "</rank><ismain>" + h.bMainHero + "</ismain><inbattle>" + h.bInBattle + "</inbattle>");
			sb.Append("<xpos>" + h.xpos + "</xpos><ypos>" + h.ypos + "</ypos><name>" + E(h.name) + "</name>");
			sb.Append("<isplayer>" + h.bPlayer + "</isplayer><raceid>" + (int)h.raceId + "</raceid>");
			sb.Append("<strength>" + h.strength + "</strength><intelligence>" + h.intelligence + "</intelligence>");
			sb.Append("<agile>" + h.agile + "</agile><luck>" + h.luck + "</luck><magicpower>" + h.magicPower + "</magicpower>");
			sb.Append("<trooptype>" + h.Troop.monid + "</trooptype><troopnum>" + h.Troop.num + "</troopnum><food>" + h.food + "</food>");
			sb.Append("<cards>");
			foreach (Card c in h.CardsInHeroPacket)
				sb.Append(CardXml(c));
			sb.Append("</cards></hero>");
			return sb.ToString();
		}

		public static string UserXml(Player p)
		{
			StringBuilder sb = new StringBuilder("<user>");
			sb.Append("<deviceid>" + E(p.Token) + "</deviceid><name>" + E(p.Name) + "</name><money>" + p.Money + "</money>");
			sb.Append("<checkin>" + p.Checkin + "</checkin><lastcheckin>" + p.LastCheckin.ToString("yyyy-MM-dd HH:mm:ss") + "</lastcheckin>");
			sb.Append("<royalscore>" + p.RoyalScore + "</royalscore><achievescore>" + p.AchieveScore + "</achievescore>");
			sb.Append("<nobility>" + p.Nobility + "</nobility><combats>" + p.Combats + "</combats><wins>" + p.Wins + "</wins>");
			sb.Append("<raceid>" + p.RaceId + "</raceid><heros>");
			foreach (Hero h in p.Heroes.Values)
				sb.Append(HeroXml(h));
			sb.Append("</heros>" + CityJobs.CitiesXml(p) + CityJobs.MapsXml(p) + "</user>");
			return sb.ToString();
		}

		/// <summary>Name of an NPC city owner, or of a player.</summary>
		public string OwnerName(string ownerid)
		{
			Player p = FindPlayer(ownerid);
			if (p != null)
				return p.Name;
			if (ownerid.StartsWith("npc_"))
				return Data.RandomName(new Random(ownerid.GetHashCode32()));
			return null;
		}

		// ---- map blocks ----

		public static int Seed(int a, int b, int salt)
		{
			unchecked
			{
				int h = a * 73856093 ^ b * 19349663 ^ salt * 83492791;
				h ^= h >> 13;
				return h * 0x5bd1e995 & 0x7fffffff;
			}
		}

		public static bool ParseMapId(string mapid, out int idxLat, out int idxLon, out int zoom)
		{
			idxLat = idxLon = zoom = 0;
			string[] s = (mapid ?? "").Split('_');
			return s.Length == 3 && int.TryParse(s[0], out idxLat) && int.TryParse(s[1], out idxLon) && int.TryParse(s[2], out zoom);
		}

		/// <summary>Province for 64x64 blocks, city for 16x16, district for 4x4, street per block.</summary>
		public void Address(int idxLat, int idxLon, out string province, out string city, out string district, out string street)
		{
			province = Data.Provinces[Seed(idxLat >> 6, idxLon >> 6, 11) % Data.Provinces.Count];
			city = Data.CityNames[Seed(idxLat >> 4, idxLon >> 4, 12) % Data.CityNames.Count];
			district = Data.Districts[Seed(idxLat >> 2, idxLon >> 2, 13) % Data.Districts.Count];
			street = Data.Streets[Seed(idxLat, idxLon, 14) % Data.Streets.Count]
				+ Data.StreetSuffixes[Seed(idxLat, idxLon, 15) % Data.StreetSuffixes.Count];
		}

		/// <summary>The block, placed on first use; null for a map id that is not row_col_zoom.</summary>
		public Block GetBlock(string mapid)
		{
			Block b;
			if (blocks.TryGetValue(mapid, out b))
				return b;
			int lat, lon, zoom;
			if (!ParseMapId(mapid, out lat, out lon, out zoom))
				return null;
			b = Generate(mapid, lat, lon);
			blocks.Add(mapid, b);
			return b;
		}

		public IEnumerable<Block> Blocks
		{
			get { return blocks.Values; }
		}

		public Block FindBlock(string mapid)
		{
			Block b;
			return blocks.TryGetValue(mapid, out b) ? b : null;
		}

		/// <summary>A gate between two neighbouring blocks exists for both or neither (3 in 4).</summary>
		private static bool EdgeOpen(int lat, int lon, int salt)
		{
			return Seed(lat, lon, salt) % 4 != 0;
		}

		private Block Generate(string mapid, int lat, int lon)
		{
			Block b = new Block();
			b.MapId = mapid;
			b.IdxLat = lat;
			b.IdxLon = lon;
			string street;
			Address(lat, lon, out b.Province, out b.City, out b.District, out street);
			b.Name = street;
			// One block of each province, city and district is its palace (level 3, 2, 1), each
			// on a block of its own.
			if ((lat & 63) == 35 && (lon & 63) == 35)
				b.Level = 3;
			else if ((lat & 15) == 6 && (lon & 15) == 6)
				b.Level = 2;
			else if ((lat & 3) == 1 && (lon & 3) == 1)
				b.Level = 1;
			Random r = new Random(Seed(lat, lon, 1));

			// Edge gates lead to the neighbour's cell next to its opposite gate; the centre (5,2) is
			// the block's fortified point; gate and arrival cells stay free.
			bool[,] used = new bool[X, Y];
			used[FortX, FortY] = true;
			used[0, 2] = used[10, 2] = used[5, 0] = used[5, 4] = true;
			used[1, 2] = used[9, 2] = used[5, 1] = used[5, 3] = true;
			if (EdgeOpen(lat, lon - 1, 2)) AddGate(b, 0, 2, lat, lon - 1, 9, 2);
			if (EdgeOpen(lat, lon, 2)) AddGate(b, 10, 2, lat, lon + 1, 1, 2);
			if (EdgeOpen(lat - 1, lon, 3)) AddGate(b, 5, 0, lat - 1, lon, 5, 3);
			if (EdgeOpen(lat, lon, 3)) AddGate(b, 5, 4, lat + 1, lon, 5, 1);

			List<int[]> free = new List<int[]>();
			for (int x = 0; x < X; x++)
				for (int y = 0; y < Y; y++)
					if (!used[x, y])
						free.Add(new int[] { x, y });
			for (int i = free.Count - 1; i > 0; i--)
			{
				int j = r.Next(i + 1);
				int[] t = free[i]; free[i] = free[j]; free[j] = t;
			}
			int next = 0;

			if (r.Next(3) == 0)
			{
				MapCity c = new MapCity();
				Place(c, b, free[next++]);
				c.raceid = (HeroRace)r.Next(2);
				c.ownerid = "npc_" + lat + "_" + lon;
				c.name = Data.CityNames[r.Next(Data.CityNames.Count)];
				c.TroopType = c.raceid == HeroRace.Empire ? 11 : 27;
				c.TroopNum = 100 * (1 + r.Next(4));
				b.Cities.Add(c);
			}
			int monsters = 2 + r.Next(3);
			for (int i = 0; i < monsters; i++)
			{
				Monster m = new Monster();
				Place(m, b, free[next++]);
				m.monid = Data.WildMonsters[r.Next(Data.WildMonsters.Count)];
				m.num = Data.MonsterHp[m.monid];
				m.ownerid = "";
				b.Monsters.Add(m);
			}
			int materials = 1 + r.Next(3);
			for (int i = 0; i < materials; i++)
			{
				// A raw material (resid 0..4) carries the amount to collect as its ownerid.
				MagicMaterial m = new MagicMaterial();
				Place(m, b, free[next++]);
				m.resid = r.Next(5);
				m.ownerid = (100 * (1 + r.Next(5))).ToString();
				b.Materials.Add(m);
			}
			if (r.Next(3) == 0)
			{
				// A mine (resid 5..9) belongs to whoever holds the block's fortified point.
				MagicMaterial m = new MagicMaterial();
				Place(m, b, free[next++]);
				m.resid = 5 + r.Next(5);
				m.ownerid = b.OwnerId;
				b.Materials.Add(m);
			}
			return b;
		}

		private void Place(ObjectOnMap o, Block b, int[] cell)
		{
			o.id = nextObjectId++;
			o.mapid = b.MapId;
			o.xpos = cell[0];
			o.ypos = cell[1];
		}

		private void AddGate(Block b, int x, int y, int toLat, int toLon, int toX, int toY)
		{
			Gate g = new Gate();
			Place(g, b, new int[] { x, y });
			g.ownerid = "";
			g.target = Utils.getMapKey(toLat, toLon) + "#" + toX + "#" + toY;
			b.Gates.Add(g);
		}
	}

	public static class StringHash
	{
		/// <summary>A hash that is the same in every run (string.GetHashCode is not).</summary>
		public static int GetHashCode32(this string s)
		{
			unchecked
			{
				int h = 17;
				foreach (char c in s)
					h = h * 31 + c;
				return h & 0x7fffffff;
			}
		}
	}
}
