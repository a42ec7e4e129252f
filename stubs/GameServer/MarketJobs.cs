// Plain stand-in for the game center's market, bounty-task and debug-log answers (card sales page
// by page, buying, selling, taking down; players' published tasks; the uploaded debug log), not
// the real servers: each answer is computed from the request, the card catalog and the players'
// state kept in World.
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;
using Sydano.Common;

namespace Sydano.GameServer
{
	public class MarketJobs
	{
		/// <summary>The owner id of the mall's listings.</summary>
		public const string Mall = "GameSystem";
		/// <summary>A mall card costs this many diamonds per star.</summary>
		public const int MallPricePerStar = 10;

		private class Sale
		{
			public int Id;
			public string OwnerId, OwnerName;
			public int Price;
			public Card Card;
		}

		private class Bounty
		{
			public int Id;
			public string OwnerId, Name, MapId, BigMapId;
			public int Award, X, Y, Level;
			public DateTime Created;
			public List<string> Attenders = new List<string>();
		}

		private readonly World world;
		private readonly List<Sale> sales = new List<Sale>();
		private readonly List<Bounty> bounties = new List<Bounty>();
		private int nextSaleId = 1, nextBountyId = 1;

		public MarketJobs(World world, Data data, Web web)
		{
			this.world = world;
			// The mall sells every skill, armor and treasure-box card of the catalog, for good.
			foreach (XmlNode n in Data.Doc(data.CardTypeXml).SelectNodes("cardtype/card"))
			{
				int cardid = int.Parse(n.Attributes["id"].Value);
				Card c = new Card(cardid);
				if (cardid == 0 || c.cardType == CardType.Tools)
					continue;
				sales.Add(new Sale { Id = nextSaleId++, OwnerId = Mall, OwnerName = Mall, Price = MallPricePerStar * c.levelInternal, Card = c });
			}
			web.On("loadsellingcards", LoadSellingCards);
			web.On("sellcard", SellCard);
			web.On("buyorcancelsell", BuyOrCancelSell);
			web.On("loadplayertasks", LoadPlayerTasks);
			web.On("loadmyaccepttasks", LoadMyAcceptTasks);
			web.On("publishtask", PublishTask);
			web.On("acceptplayertask", AcceptPlayerTask);
			web.On("uploaddebuglog", UploadDebugLog);
		}

		/// <summary>Items page*num.. of the list; num -1 = all.</summary>
		private static List<T> Page<T>(List<T> list, int page, int num)
		{
			if (num < 0)
				return list;
			int from = Math.Max(0, page) * num;
			return list.GetRange(Math.Min(from, list.Count), Math.Max(0, Math.Min(num, list.Count - from)));
		}

		// ---- market ----

		/// <summary>ownerid GameSystem = the mall, all = every player's listing, else that player's;
		/// type -1 / star 0 = any.</summary>
		private string LoadSellingCards(Web.Request r)
		{
			string owner = r["ownerid"];
			int type = r.Int("type"), star = r.Int("star");
			List<Sale> list = sales.FindAll(s => (owner == "all" ? s.OwnerId != Mall : s.OwnerId == owner)
				&& (type < 0 || (int)s.Card.cardType == type) && (star == 0 || s.Card.levelInternal == star));
			StringBuilder sb = new StringBuilder("<cards>");
			foreach (Sale s in Page(list, r.Int("page"), r.Int("num")))
				sb.Append("<card><id>" + s.Id + "</id><ownerid>" + World.E(s.OwnerId) + "</ownerid><ownername>" + World.E(s.OwnerName)
					+ "</ownername><price>" + s.Price + "</price><cardid>" + s.Card.cardId + "</cardid></card>");
			return sb.Append("</cards>").ToString();
		}

		/// <summary>
		/// Lists a card the player holds unarmed (repository or hero bag) at a price above 0; tools
		/// and treasure-box cards are not sold. Reply: the sale id.
		/// </summary>
		private string SellCard(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			if (p == null || p.Token != r["ownerid"])
				return "invalid ownerid";
			int price = r.Int("price");
			if (price <= 0)
				return "invalid price";
			Hero holder;
			Card c = CityJobs.FindCard(p, r.Int("cid"), out holder);
			if (c == null || c.cardId != r.Int("cardid") || c.armed != 0)
				return "invalid card";
			if (c.cardType == CardType.Tools || c.cardType == CardType.TBox)
				return "invalid: tools and box cards are not sold";
			if (c.heroId == -1)
				p.Repository.Remove(c);
			else
				p.Heroes[c.heroId].RemoveCard(c);
			Sale s = new Sale { Id = nextSaleId++, OwnerId = p.Token, OwnerName = p.Name, Price = price, Card = c };
			sales.Add(s);
			return s.Id.ToString();
		}

		/// <summary>
		/// op=buy: the price moves from buyer to seller and the card to the buyer's repository (a
		/// mall card is a new one and the mall keeps selling; a box card is not kept, the client turns
		/// it into resources). op=cancelsell: the seller's own card back to its repository.
		/// Reply: the card's XML.
		/// </summary>
		private string BuyOrCancelSell(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			Sale s = sales.Find(x => x.Id == r.Int("id"));
			if (p == null || s == null)
				return "invalid sale id";
			Card c = s.Card;
			if (r["op"] == "cancelsell")
			{
				if (s.OwnerId != p.Token)
					return "invalid: not your sale";
				sales.Remove(s);
			}
			else if (r["op"] == "buy")
			{
				if (p.Money < s.Price)
					return "invalid: not enough money";
				p.Money -= s.Price;
				if (s.OwnerId == Mall)
				{
					c = world.NewCard(p, -1, c.cardId, 0);
					if (c.cardType == CardType.TBox)
						return World.CardXml(c);
				}
				else
				{
					sales.Remove(s);
					Player seller = world.FindPlayer(s.OwnerId);
					if (seller != null)
						seller.Money += s.Price;
				}
			}
			else
				return "invalid op";
			c.ownerId = p.Token;
			c.heroId = -1;
			c.armed = 0;
			p.Repository.Add(c);
			return World.CardXml(c);
		}

		// ---- bounty tasks ----

		private static string TasksXml(IEnumerable<Bounty> list)
		{
			StringBuilder sb = new StringBuilder("<playertasks>");
			foreach (Bounty b in list)
				sb.Append("<task><id>" + b.Id + "</id><ownerid>" + World.E(b.OwnerId) + "</ownerid><name>" + World.E(b.Name) + "</name><award>"
					+ b.Award + "</award><createdate>" + b.Created.ToString("yyyy-MM-dd HH:mm:ss") + "</createdate><mapid>" + World.E(b.MapId)
					+ "</mapid><xpos>" + b.X + "</xpos><ypos>" + b.Y + "</ypos><level>" + b.Level + "</level><attends>"
					+ b.Attenders.Count + "</attends><bigmapid>" + World.E(b.BigMapId) + "</bigmapid></task>");
			return sb.Append("</playertasks>").ToString();
		}

		/// <summary>ownerid all = everyone's tasks, newest first; else that player's.</summary>
		private string LoadPlayerTasks(Web.Request r)
		{
			string owner = r["ownerid"];
			List<Bounty> list = bounties.FindAll(b => owner == "all" || b.OwnerId == owner);
			list.Reverse();
			return TasksXml(Page(list, r.Int("page"), r.Int("num")));
		}

		private string LoadMyAcceptTasks(Web.Request r)
		{
			string owner = r["ownerid"];
			return TasksXml(Page(bounties.FindAll(b => b.Attenders.Contains(owner)), r.Int("page"), r.Int("num")));
		}

		/// <summary>A named task with an award above 0 that the owner's diamonds cover; the award is
		/// held from the owner. Level = the player hero's level.</summary>
		private string PublishTask(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			if (p == null || p.Token != r["ownerid"])
				return "invalid ownerid";
			int award = r.Int("award");
			if (r["name"].Trim() == "" || award <= 0 || award > p.Money)
				return "invalid name or award";
			int level = 1;
			foreach (Hero h in p.Heroes.Values)
				if (h.bPlayer)
					level = h.level;
			Bounty b = new Bounty { Id = nextBountyId++, OwnerId = p.Token, Name = r["name"], Award = award, MapId = r["mapid"],
				X = r.Int("xpos"), Y = r.Int("ypos"), BigMapId = r["bigmapid"], Level = level, Created = DateTime.Now };
			p.Money -= award;
			bounties.Add(b);
			return TasksXml(new[] { b });
		}

		/// <summary>Someone else's task, once; accepting costs one diamond.</summary>
		private string AcceptPlayerTask(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			Bounty b = bounties.Find(x => x.Id == r.Int("taskid"));
			if (p == null || p.Token != r["ownerid"] || b == null)
				return "invalid task";
			if (b.OwnerId == p.Token || b.Attenders.Contains(p.Token) || p.Money < 1)
				return "invalid: own task, accepted already or no money";
			b.Attenders.Add(p.Token);
			p.Money--;
			return "ok";
		}

		// ---- debug log ----

		/// <summary>
		/// multipart/form-data: name, token, key = md5(md5(token + "init.php") + "name=" + name) and
		/// file = the log as UTF-16 text, whose size is printed on the console.
		/// </summary>
		private string UploadDebugLog(Web.Request r)
		{
			Dictionary<string, byte[]> parts = Multipart(r);
			if (parts == null || !parts.ContainsKey("name") || !parts.ContainsKey("token") || !parts.ContainsKey("key") || !parts.ContainsKey("file"))
				return "invalid form";
			string token = Encoding.UTF8.GetString(parts["token"]);
			string name = Encoding.UTF8.GetString(parts["name"]);
			if (world.FindPlayer(token) == null
				|| Encoding.UTF8.GetString(parts["key"]) != Utils.EncodeMD5(Utils.EncodeMD5(token + "init.php") + "name=" + name))
				return "invalid token or key";
			string text = Encoding.Unicode.GetString(parts["file"]);
			Web.Log("uploaddebuglog " + name + " from " + token + ": " + text.Length + " characters");
			return "ok";
		}

		/// <summary>The parts of a multipart body by field name (null when it is not one).</summary>
		private static Dictionary<string, byte[]> Multipart(Web.Request r)
		{
			int b = (r.ContentType ?? "").IndexOf("boundary=");
			if (b < 0 || r.Raw == null)
				return null;
			string boundary = "--" + r.ContentType.Substring(b + 9).Trim('"');
			// Latin-1 keeps one char per byte, so the parts' bytes come back unchanged.
			string body = Encoding.Latin1.GetString(r.Raw);
			Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
			foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None))
			{
				int end = part.IndexOf("\r\n\r\n");
				int n = part.IndexOf("name=");
				if (end < 0 || n < 0 || n > end)
					continue;
				string name = part.Substring(n + 5).Split(';', '\r')[0].Trim('"');
				string content = part.Substring(end + 4);
				if (content.EndsWith("\r\n"))
					content = content.Substring(0, content.Length - 2);
				parts[name] = Encoding.Latin1.GetBytes(content);
			}
			return parts;
		}
	}
}
