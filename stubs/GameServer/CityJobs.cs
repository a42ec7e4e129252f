// Plain stand-in for the game center's city services, not the real ones: the player's own cities
// (buildings, build queue, troop production, defender), the bar, the repository and blacksmith,
// the daily check-in, battle reports and rank lists, answered from the request and the player's
// state in World; plus the map server's updatecityinfo (rename) datagram.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using Sydano.Common;

namespace Sydano.GameServer
{
	/// <summary>A building upgrade in the queue (at most three per player).</summary>
	public class BuildItem
	{
		public long CityId;
		public int Bid, Level;
		public DateTime BuildTime;
	}

	public class Report
	{
		public int Id;
		public string Message;
		public bool Read;
		public DateTime Time;
	}

	public static class CityJobs
	{
		public const int MaxBuildQueue = 3;
		/// <summary>BuildingType.TroopCamp: each level lets a city produce 1000 troops at a time.</summary>
		public const int TroopCamp = 7;
		/// <summary>Bar prices by slot: gold 1000, gold 5000, diamonds 50.</summary>
		public static readonly int[] RecruitPrice = { 1000, 5000, 50 };
		/// <summary>Check-in awards by day 1..7: gold, the second material (MaterialType, -1 none) and its amount, diamonds.</summary>
		private static readonly int[,] CheckinAward = { { 5000, -1, 0, 0 }, { 5000, 3, 5000, 0 }, { 8000, 1, 8000, 0 },
			{ 12000, 0, 12000, 0 }, { 18000, 2, 18000, 0 }, { 25000, -1, 0, 10 }, { 30000, -1, 0, 20 } };
		private static readonly string[] BuildingNames = { "CityHall", "Wall", "Tower", "Bar", "RoyalCenter", "BlackSmith",
			"Repository", "TroopCamp", "woodKuang", "stoneKuang", "ironKuang", "crystalKuang" };
				private static int nextReportId = 1;
		private static World world;
		private static Data data;

		public static void Register(World w, Data d, Web web, MapServer map)
		{
			world = w;
			data = d;
			web.On("getcityinfo", GetCityInfo);
			web.On("updateherocity", UpdateHeroCity);
			web.On("loadbuilditems", LoadBuildItems);
			web.On("updatebuilditem", UpdateBuildItem);
			web.On("updatecitybuilding", UpdateCityBuilding);
			web.On("refreshtroops", RefreshTroops);
			web.On("recruittroop", RecruitTroop);
			web.On("recruithero", RecruitHero);
			web.On("setmainhero", SetMainHero);
			web.On("loadcardsbyheroid", LoadCardsByHeroId);
			web.On("mergeheros", MergeHeros);
			web.On("mergecards", MergeCards);
			web.On("getcardpieces", GetCardPieces);
			web.On("mergepieces", MergePieces);
			web.On("digtreasure", DigTreasure);
			web.On("checkin", Checkin);
			web.On("loadreports", LoadReports);
			web.On("readreport", ReadReport);
			web.On("loadrank", LoadRank);
			map.Data.On("updatecityinfo", (pdu, from) => UpdateCityInfo(map, pdu, from));
			map.Data.On("removehero", (pdu, from) => RemoveHero(map, pdu, from));
		}

		// ---- cities ----

		public static string CityXml(MapCity c)
		{
			StringBuilder sb = new StringBuilder("<city>");
			sb.Append("<id>" + c.id + "</id><raceid>" + (int)c.raceid + "</raceid><ownerid>" + World.E(c.ownerid) + "</ownerid><name>"
				+ World.E(c.name) + "</name><mapid>" + c.mapid + "</mapid><xpos>" + c.xpos + "</xpos><ypos>" + c.ypos + "</ypos><heroid>"
				+ c.HeroId + "</heroid>");
			for (int i = 0; i < BuildingNames.Length; i++)
				sb.Append("<" + BuildingNames[i] + ">" + c.Buildings[i] + "</" + BuildingNames[i] + ">");
			sb.Append("<trooptype>" + c.TroopType + "</trooptype><troopnum>" + c.TroopNum + "</troopnum><recruittime>"
				+ (c.RecruitNum > 0 ? c.RecruitTime.ToString("yyyy-MM-dd HH:mm:ss") : "") + "</recruittime><recruitnum>"
				+ c.RecruitNum + "</recruitnum></city>");
			return sb.ToString();
		}

		/// <summary>The login reply's own cities.</summary>
		public static string CitiesXml(Player p)
		{
			StringBuilder sb = new StringBuilder("<cities>");
			foreach (MapCity c in p.Cities)
				sb.Append(CityXml(c));
			return sb.Append("</cities>").ToString();
		}

		/// <summary>The login reply's map cities: the fortified points the player holds.</summary>
		public static string MapsXml(Player p)
		{
			StringBuilder sb = new StringBuilder("<maps>");
			foreach (Block b in world.Blocks)
				if (b.OwnerId == p.Token)
					sb.Append(CityXml(FortCity(b)));
			return sb.Append("</maps>").ToString();
		}

		/// <summary>
		/// The block's fortified point as a map city (id -1, the client keys it by mapid), made on
		/// first use and kept; it belongs to whoever holds the point.
		/// </summary>
		private static MapCity FortCity(Block b)
		{
			if (b.FortCity == null)
			{
				b.FortCity = new MapCity();
				b.FortCity.id = -1;
				b.FortCity.mapid = b.MapId;
				b.FortCity.xpos = World.FortX;
				b.FortCity.ypos = World.FortY;
				b.FortCity.name = b.Name;
			}
			b.FortCity.ownerid = b.OwnerId;
			b.FortCity.raceid = (HeroRace)b.OwnerRace;
			b.FortCity.TroopType = b.OwnerRace == 0 ? 10 : 26;
			return b.FortCity;
		}

		/// <summary>An own city by id, or (id -1) the map city of the player's fortified point on mapid.</summary>
		private static MapCity FindCity(Player p, long id, string mapid = "")
		{
			Block b = world.FindBlock(mapid ?? "");
			if (id == -1 && p != null && b != null && b.OwnerId == p.Token)
				return FortCity(b);
			if (p != null)
				foreach (MapCity c in p.Cities)
					if (c.id == id)
						return c;
			return null;
		}

		private static Hero OwnHero(Player p, long id)
		{
			Hero h;
			return p != null && p.Heroes.TryGetValue(id, out h) ? h : null;
		}

		/// <summary>An own city by id, or (id -1) the map city of the sender's fortified point on mapid.</summary>
		private static string GetCityInfo(Web.Request r)
		{
			MapCity m = FindCity(world.FindPlayer(r.Token), r.Long("id"), r["mapid"]);
			if (m != null)
				return CityXml(m);
			foreach (Player p in world.Players)
			{
				MapCity c = FindCity(p, r.Long("id"));
				if (c != null)
					return CityXml(c);
			}
			return "invalid city";
		}

		/// <summary>Map server: cityid, field name, value; echoed to the sender.</summary>
		private static void UpdateCityInfo(MapServer map, PDU pdu, IPEndPoint from)
		{
			UpdateCityInfoPdu u = new UpdateCityInfoPdu(pdu);
			Player p = world.FindPlayer(pdu.UserGuid);
			MapCity c = FindCity(p, u.CityId);
			if (c == null || u.Field != "name" || u.Value.Trim() == "")
			{
				Console.WriteLine("map updatecityinfo refused: city " + u.CityId + " " + u.Field);
				return;
			}
			c.name = u.Value;
			map.Data.Send(UpdateCityInfoPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", (int)c.id, "name", c.name), from);
		}

		/// <summary>
		/// Map server: a hero of the sender leaves the map (the blacksmith's material heroes, which
		/// mergeheros already took); the sender and the block's viewers are told.
		/// </summary>
		private static void RemoveHero(MapServer map, PDU pdu, IPEndPoint from)
		{
			RemoveHeroPdu rh = new RemoveHeroPdu(pdu);
			Player p = world.FindPlayer(pdu.UserGuid);
			Player owner;
			if (p == null || (world.FindHero(rh.HeroId, out owner) != null && (owner != p || owner.Heroes[rh.HeroId].bPlayer)))
				return;
			p.Heroes.Remove(rh.HeroId);
			PDU reply = RemoveHeroPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", rh.HeroId, rh.MapId);
			map.Data.Send(reply, from);
			foreach (Player o in world.Players)
				if (o != p && o.MapEp != null && o.ViewMapId == rh.MapId)
					map.Data.Send(reply, o.MapEp);
		}

		private static string UpdateHeroCity(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			MapCity c = FindCity(p, r.Long("cityid"), r["mapid"]);
			long heroid = r.Long("heroid");
			if (c == null || (heroid != -1 && OwnHero(p, heroid) == null))
				return "invalid city or hero";
			c.HeroId = heroid;
			return "ok";
		}

		// ---- buildings ----

		/// <summary>Cost of a building level: the getbuildingcost table, material id to amount.</summary>
		public static Dictionary<int, int> Cost(int bid, int level)
		{
			Dictionary<int, int> cost = new Dictionary<int, int>();
			XmlNode n = Data.Doc(data.BuildingCostXml).SelectSingleNode("costs/item[@id=" + bid + "]/level[@id=" + level + "]");
			if (n != null)
				foreach (XmlNode res in n.SelectNodes("res"))
					cost[int.Parse(res.Attributes["id"].Value)] = int.Parse(res.InnerText);
			return cost;
		}

		/// <summary>
		/// The upgrade time as the client computes it (BuildingQueueItem.UpgradeTime): 30 minutes
		/// doubled per level, so level 1 takes 1 hour, level 2 2 hours, level 7 64 hours.
		/// </summary>
		public static TimeSpan UpgradeTime(int level)
		{
			int minutes = 30 << level;
			return new TimeSpan(minutes / 60 / 24, minutes / 60 % 24, minutes % 60, 0);
		}

		private static string LoadBuildItems(Web.Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			StringBuilder sb = new StringBuilder("<buildingitems>");
			foreach (BuildItem b in p.BuildQueue)
				sb.Append("<builditem><cityid>" + b.CityId + "</cityid><bid>" + b.Bid + "</bid><level>" + b.Level + "</level><buildtime>"
					+ b.BuildTime.ToString("yyyy-MM-dd HH:mm:ss") + "</buildtime></builditem>");
			return sb.Append("</buildingitems>").ToString();
		}

		/// <summary>op=add queues the next level of a building and takes its cost; op=del drops it.</summary>
		private static string UpdateBuildItem(Web.Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			// The upgrades send id -1 with no mapid: the map city of the block the sender is on.
			MapCity c = FindCity(p, r.Long("cityid"), p?.ViewMapId);
			int bid = r.Int("bid");
			if (c == null || bid < 0 || bid >= BuildingNames.Length)
				return "invalid city or building";
			BuildItem queued = p.BuildQueue.Find(b => b.CityId == c.id && b.Bid == bid);
			if (r["op"] == "del")
			{
				p.BuildQueue.Remove(queued);
				return "ok";
			}
			if (r["op"] != "add" || queued != null || r.Int("level") != c.Buildings[bid] + 1 || c.Buildings[bid] >= 10)
				return "invalid building level";
			if (p.BuildQueue.Count >= MaxBuildQueue)
				return "invalid: the build queue is full";
			Dictionary<int, int> cost = Cost(bid, c.Buildings[bid] + 1);
			foreach (KeyValuePair<int, int> kv in cost)
				if (p.Resources[kv.Key] < kv.Value)
					return "invalid: not enough resources";
			foreach (KeyValuePair<int, int> kv in cost)
				p.Resources[kv.Key] -= kv.Value;
			BuildItem item = new BuildItem();
			item.CityId = c.id;
			item.Bid = bid;
			item.Level = c.Buildings[bid] + 1;
			item.BuildTime = DateTime.Now;
			p.BuildQueue.Add(item);
			return "ok";
		}

		/// <summary>
		/// op=upgrade finishes a queued upgrade: when its time is not up it costs the quick-finish
		/// diamonds (2 per target level). op=destroy sets the level to 0.
		/// </summary>
		private static string UpdateCityBuilding(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			MapCity c = FindCity(p, r.Long("cityid"), p?.ViewMapId);
			int bid = Array.IndexOf(BuildingNames, r["btype"]);
			if (c == null || bid < 0)
				return "invalid city or building";
			if (r["op"] == "destroy")
			{
				c.Buildings[bid] = 0;
				return "ok";
			}
			BuildItem queued = p.BuildQueue.Find(b => b.CityId == c.id && b.Bid == bid);
			if (r["op"] != "upgrade" || queued == null)
				return "invalid: nothing is being built";
			if (DateTime.Now - queued.BuildTime < UpgradeTime(queued.Level))
			{
				if (p.Money < 2 * queued.Level)
					return "invalid: not enough money";
				p.Money -= 2 * queued.Level;
			}
			if (c.Buildings[bid] < 10)
				c.Buildings[bid]++;
			return "ok";
		}

		// ---- troops ----

		/// <summary>
		/// produce=True starts a batch of num troops (at most 1000 per troop camp level) and takes
		/// its cost; produce=False collects it, costing a diamond per 100 s left when collected early.
		/// </summary>
		private static string RefreshTroops(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			MapCity c = FindCity(p, r.Long("id"), r["mapid"]);
			int num = r.Int("num");
			if (c == null)
				return "invalid city";
			Monster m = Monster.Create(c.TroopType, num);
			if (r["produce"] == "True")
			{
				if (c.RecruitNum > 0 || num < 0 || num > c.Buildings[TroopCamp] * 1000)
					return "invalid troop number";
				int[] cost = { m.wood * num, m.stone * num, m.iron * num, m.crystal * num, m.gold * num };
				for (int i = 0; i < cost.Length; i++)
					if (p.Resources[i] < cost[i])
						return "invalid: not enough resources";
				for (int i = 0; i < cost.Length; i++)
					p.Resources[i] -= cost[i];
				c.RecruitNum = num;
				c.RecruitTime = DateTime.Now;
				return "ok";
			}
			if (c.RecruitNum == 0)
				return "invalid: nothing is produced";
			double left = TimeSpan.FromSeconds(m.growRate * c.RecruitNum / 10).TotalSeconds - (DateTime.Now - c.RecruitTime).TotalSeconds;
			if (left > 0)
			{
				int coin = Math.Max(1, (int)left / 100);
				if (p.Money < coin)
					return "invalid: not enough money";
				p.Money -= coin;
			}
			c.TroopNum += c.RecruitNum;
			c.RecruitNum = 0;
			return "ok";
		}

		/// <summary>Troops from a city to a hero (a different type replaces the hero's), and food for crystal.</summary>
		private static string RecruitTroop(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			MapCity c = FindCity(p, r.Long("cityid"), r["mapid"]);
			Hero h = OwnHero(p, r.Long("heroid"));
			int num = r.Int("troopnum"), food = r.Int("food"), type = r.Int("trooptype");
			if (c == null || h == null || h.bPlayer || num < 0 || food < 0 || type != c.TroopType)
				return "invalid city, hero or troop";
			int total = h.Troop.monid == type ? h.Troop.num + num : num;
			if (num > c.TroopNum || total > h.maxTroopNum || food > p.Resources[(int)MaterialType.crystal] || h.food + food > h.maxFoodNum)
				return "invalid: too many troops or too much food";
			c.TroopNum -= num;
			if (h.Troop.monid == type)
				h.Troop.num = total;
			else if (num > 0)
				h.Troop = Monster.Create(type, num);
			p.Resources[(int)MaterialType.crystal] -= food;
			h.food += food;
			return "ok";
		}

		// ---- heroes ----

		/// <summary>
		/// price 0 / 1 (gold 1000 / 5000) or 2 (50 diamonds): a hero of the player's race of rank
		/// price + 1, with 100 of the race's troop, food 100 and two cards in the bag, next to the
		/// player hero.
		/// </summary>
		private static string RecruitHero(Web.Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			int price = r.Int("price");
			if (p == null || price < 0 || price > 2)
				return "invalid ownerid or price";
			if (price < 2 ? p.Resources[(int)MaterialType.gold] < RecruitPrice[price] : p.Money < RecruitPrice[price])
				return "invalid: not enough gold or money";
			Hero player = null;
			foreach (Hero ph in p.Heroes.Values)
				if (ph.bPlayer)
					player = ph;
			if (player == null)
				return "invalid: no player hero";
			List<int> types = new List<int>();
			foreach (XmlNode n in Data.Doc(data.HeroTypeXml).SelectNodes("herotype/hero[raceid=" + p.RaceId + "]"))
				types.Add(int.Parse(n.Attributes["id"].Value));
			if (price < 2)
				p.Resources[(int)MaterialType.gold] -= RecruitPrice[price];
			else
				p.Money -= RecruitPrice[price];
			Hero h = new Hero();
			h.id = world.NextHeroId();
			h.typeid = types[world.Rnd.Next(types.Count)];
			h.rank = price + 1;
			h.InitByTypeRank();
			h.ownerid = p.Token;
			h.ownerName = p.Name;
			h.mapid = player.mapid;
			h.xpos = player.xpos;
			h.ypos = player.ypos;
			h.Troop = Monster.Create(p.RaceId == 0 ? 10 : 26, 100);
			h.food = 100;
			List<int> cards = CardIds(c => c.type <= 1 && c.id != 0 && c.level <= h.rank);
			for (int i = 0; i < 2; i++)
				h.AddCard(world.NewCard(p, h.id, cards[world.Rnd.Next(cards.Count)], 0));
			p.Heroes.Add(h.id, h);
			return World.HeroXml(h);
		}

		private static string SetMainHero(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			Hero h = OwnHero(p, r.Long("heroid"));
			if (h == null || h.bPlayer)
				return "invalid hero";
			foreach (Hero o in p.Heroes.Values)
				o.bMainHero = o == h;
			return "ok";
		}

		// ---- cards ----

		private class CardProto
		{
			public int id, type, level, pieces;
		}

		private static List<int> CardIds(Predicate<CardProto> match)
		{
			List<int> ids = new List<int>();
			foreach (XmlNode n in Data.Doc(data.CardTypeXml).SelectNodes("cardtype/card"))
			{
				CardProto t = new CardProto();
				t.id = int.Parse(n.Attributes["id"].Value);
				t.type = int.Parse(n.SelectSingleNode("type").InnerText);
				t.level = int.Parse(n.SelectSingleNode("level").InnerText);
				t.pieces = int.Parse(n.SelectSingleNode("pieces").InnerText);
				if (match(t))
					ids.Add(t.id);
			}
			return ids;
		}

		/// <summary>A card of the player by instance id, with the hero holding it (null = repository).</summary>
		internal static Card FindCard(Player p, int id, out Hero holder)
		{
			holder = null;
			foreach (Card c in p.Repository)
				if (c.id == id)
					return c;
			foreach (Hero h in p.Heroes.Values)
				foreach (Card c in h.CardsInHeroPacket)
					if (c.id == id)
					{
						holder = h;
						return c;
					}
			return null;
		}

		private static void RemoveCard(Player p, Card c, Hero holder)
		{
			if (holder != null)
				holder.RemoveCard(c);
			else
				p.Repository.Remove(c);
		}

		/// <summary>id -1: the repository; else that hero's cards.</summary>
		private static string LoadCardsByHeroId(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			long id = r.Long("id");
			Hero h = OwnHero(p, id);
			if (p == null || (id != -1 && h == null))
				return "invalid id";
			StringBuilder sb = new StringBuilder("<cards>");
			foreach (Card c in id == -1 ? (System.Collections.IEnumerable)p.Repository : h.CardsInHeroPacket)
				sb.Append(World.CardXml(c));
			return sb.Append("</cards>").ToString();
		}

		/// <summary>
		/// Takes the gold, the material heroes and the tools; the target gains a rank with the given
		/// success rate (always while the MergeHero task is open: tools=task).
		/// </summary>
		private static string MergeHeros(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			Hero target = OwnHero(p, r.Long("targethero"));
			if (target == null || target.bPlayer)
				return "invalid target";
			List<Hero> materials = new List<Hero>();
			foreach (string s in r["heros"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				Hero m = OwnHero(p, long.Parse(s));
				if (m == null || m == target || m.bPlayer)
					return "invalid material hero";
				materials.Add(m);
			}
			int cost = r.Int("cost");
			if (materials.Count == 0 || cost < 0 || p.Resources[(int)MaterialType.gold] < cost)
				return "invalid: no material heroes or not enough gold";
			p.Resources[(int)MaterialType.gold] -= cost;
			foreach (Hero m in materials)
				p.Heroes.Remove(m.id);
			TakeTools(p, r["tools"]);
			if (r["tools"] != "task" && world.Rnd.Next(100) >= r.Int("rate"))
				return "error: the merge failed";
			target.rank++;
			target.InitByTypeRank();
			return "ok";
		}

		private static void TakeTools(Player p, string tools)
		{
			if (tools == "task")
				return;
			foreach (string s in tools.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				Hero holder;
				Card c = FindCard(p, int.Parse(s), out holder);
				if (c != null)
					RemoveCard(p, c, holder);
			}
		}

		/// <summary>
		/// Cards of one level (and tools) and the gold go; with the success rate (always while the
		/// MergeCard task is open) a card of the next level of the first card's kind comes back
		/// (same level at the top); empty reply = failed.
		/// </summary>
		private static string MergeCards(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			if (p == null)
				return "invalid token";
			List<Card> cards = new List<Card>();
			List<Hero> holders = new List<Hero>();
			foreach (string s in r["cards"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				Hero holder;
				Card c = FindCard(p, int.Parse(s), out holder);
				if (c == null || c.levelInternal != (cards.Count > 0 ? cards[0] : c).levelInternal)
					return "invalid card";
				cards.Add(c);
				holders.Add(holder);
			}
			int cost = r.Int("cost");
			if (cards.Count == 0 || cost < 0 || p.Resources[(int)MaterialType.gold] < cost)
				return "invalid: no cards or not enough gold";
			p.Resources[(int)MaterialType.gold] -= cost;
			for (int i = 0; i < cards.Count; i++)
				RemoveCard(p, cards[i], holders[i]);
			TakeTools(p, r["tools"]);
			if (r["tools"] != "task" && world.Rnd.Next(100) >= r.Int("rate"))
				return "";
			Card first = cards[0];
			List<int> next = CardIds(t => t.type == (int)first.cardType && t.id != 0 && t.level == first.levelInternal + 1);
			if (next.Count == 0)
				next.Add(first.cardId);
			Card made = world.NewCard(p, -1, next[world.Rnd.Next(next.Count)], 0);
			p.Repository.Add(made);
			return World.CardXml(made);
		}

		private static string GetCardPieces(Web.Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			StringBuilder sb = new StringBuilder("<pieces>");
			foreach (KeyValuePair<int, int> kv in p.Pieces)
				sb.Append("<piece><cardid>" + kv.Key + "</cardid><count>" + kv.Value + "</count></piece>");
			return sb.Append("</pieces>").ToString();
		}

		/// <summary>A task award: type=1 one piece of the card, type=2 the card for the hero (heroid, -1 repository).</summary>
		private static string DigTreasure(Web.Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			int cardid = r.Int("cardid");
			long heroid = r.Long("heroid");
			Hero h = OwnHero(p, heroid);
			if (p == null || CardIds(t => t.id == cardid).Count == 0 || (r["type"] == "2" && heroid != -1 && h == null))
				return "invalid card or hero";
			if (r["type"] == "1")
			{
				int had;
				p.Pieces.TryGetValue(cardid, out had);
				p.Pieces[cardid] = had + 1;
				return "ok";
			}
			if (r["type"] != "2")
				return "invalid type";
			Card c = world.NewCard(p, heroid, cardid, 0);
			if (h != null)
				h.AddCard(c);
			else
				p.Repository.Add(c);
			return World.CardXml(c);
		}

		/// <summary>Enough pieces (cardtype pieces) make the card, put into the repository.</summary>
		private static string MergePieces(Web.Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			int cardid = r.Int("cardid");
			int have;
			if (p == null || !p.Pieces.TryGetValue(cardid, out have) || have < new Card(cardid).piecesNeeds)
				return "invalid: not enough pieces";
			p.Pieces[cardid] = have - new Card(cardid).piecesNeeds;
			Card c = world.NewCard(p, -1, cardid, 0);
			p.Repository.Add(c);
			return World.CardXml(c);
		}

		// ---- check-in, reports, ranks ----

		/// <summary>Once a day: day n of a run (a missed day starts again at 1), credited as the client shows it.</summary>
		private static string Checkin(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			if (p == null)
				return "invalid token";
			int days = (DateTime.Today - p.LastCheckin.Date).Days;
			if (days == 0)
				return "invalid: already checked in today";
			int n = days > 1 ? 1 : p.Checkin % 7 + 1;
			if (r.Int("checkin") != n)
				return "invalid check-in day";
			p.Checkin = n;
			p.LastCheckin = DateTime.Today;
			p.Resources[(int)MaterialType.gold] += CheckinAward[n - 1, 0];
			if (CheckinAward[n - 1, 1] >= 0)
				p.Resources[CheckinAward[n - 1, 1]] += CheckinAward[n - 1, 2];
			p.Money += CheckinAward[n - 1, 3];
			return "ok";
		}

		/// <summary>For the battle parts: a report for the player's list.</summary>
		public static void AddReport(Player p, string message)
		{
			Report rep = new Report();
			rep.Id = nextReportId++;
			rep.Message = message;
			rep.Time = DateTime.Now;
			p.Reports.Add(rep);
		}

		private static string LoadReports(Web.Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			StringBuilder sb = new StringBuilder("<reports>");
			foreach (Report rep in p.Reports)
				sb.Append("<report><id>" + rep.Id + "</id><message>" + World.E(rep.Message) + "</message><read>" + (rep.Read ? 1 : 0)
					+ "</read><updatetime>" + rep.Time.ToString("yyyy-MM-dd HH:mm:ss") + "</updatetime></report>");
			return sb.Append("</reports>").ToString();
		}

		private static string ReadReport(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			Report rep = p == null ? null : p.Reports.Find(x => x.Id == r.Int("id"));
			if (rep == null)
				return "invalid report";
			rep.Read = true;
			return "ok";
		}

		/// <summary>class 0 royal score, 1 fortified points, 2 gold, 3 achievement score: the top ten players.</summary>
		private static string LoadRank(Web.Request r)
		{
			int cls = r.Int("class");
			if (cls < 0 || cls > 3)
				return "invalid class";
			List<Player> all = new List<Player>();
			foreach (Player p in world.Players)
				if (p.Name != "")
					all.Add(p);
			Func<Player, int> score = p => cls == 0 ? p.RoyalScore : cls == 1 ? p.Judian : cls == 2 ? p.Resources[(int)MaterialType.gold] : p.AchieveScore;
			all.Sort((a, b) => score(b).CompareTo(score(a)));
			StringBuilder sb = new StringBuilder("<ranks>");
			for (int i = 0; i < all.Count && i < 10; i++)
				sb.Append("<rank><no>" + (i + 1) + "</no><name>" + World.E(all[i].Name) + "</name><nobility>" + all[i].Nobility + "</nobility><raceid>"
					+ all[i].RaceId + "</raceid><score>" + score(all[i]) + "</score></rank>");
			return sb.Append("</ranks>").ToString();
		}
	}
}
