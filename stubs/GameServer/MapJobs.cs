// Plain stand-in for the map server's and game center's answers to the map screen's jobs (moving,
// digging, building a city, the zoom view's provinces, transfer points, the hero bag, chat and
// followers), not the real servers: each answer is computed from the request and the players'
// state kept in World.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;
using Sydano.Common;

namespace Sydano.GameServer
{
	public class MapJobs
	{
		/// <summary>Globals.cost4City: the first city is free, each later one costs this much of every material.</summary>
		public const int CityCost = 100000;
		public const int TransferSlots = 4;

		private class Transfer
		{
			public int Id;
			public string MapId = "", Name = "";
			public int X, Y;
		}

		private readonly World world;
		private readonly MapServer map;
		private readonly HashSet<string> dug = new HashSet<string>();
		private readonly Dictionary<string, List<Transfer>> transfers = new Dictionary<string, List<Transfer>>();
		private readonly Dictionary<string, HashSet<string>> follows = new Dictionary<string, HashSet<string>>();
		private readonly List<ChatMessage> messages = new List<ChatMessage>();
		private int nextTransferId = 1;
		private int nextCityId = 100001;

		public MapJobs(World world, MapServer map, Web web)
		{
			this.world = world;
			this.map = map;
			map.Data.On("movehero", MoveHero);
			map.Data.On("dig", Dig);
			map.Data.On("buildcity", BuildCity);
			map.Data.On("chat", Chat);
			web.On("updatecardrep", UpdateCardRep);
			web.On("gettransfer", GetTransfer);
			web.On("savetransfer", SaveTransfer);
			web.On("getchildorg", GetChildOrg);
			web.On("loadmessages", LoadMessages);
			web.On("loadfriends", LoadFriends);
			web.On("makefriend", MakeFriend);
		}

		private static void Log(string s)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " map " + s);
		}

		private Player Sender(PDU pdu, IPEndPoint from)
		{
			Player p = world.FindPlayer(pdu.UserGuid);
			if (p != null)
				p.MapEp = from;
			return p;
		}

		/// <summary>To the sender and to every other player looking at the block.</summary>
		private void Tell(PDU pdu, IPEndPoint sender, string mapid)
		{
			map.Data.Send(pdu, sender);
			foreach (Player p in world.Players)
				if (p.MapEp != null && !p.MapEp.Equals(sender) && p.ViewMapId == mapid)
					map.Data.Send(pdu, p.MapEp);
		}

		/// <summary>True when nothing stands on the cell of the block (its fortified point counts).</summary>
		private static bool IsFree(Block b, int x, int y)
		{
			if (x == World.FortX && y == World.FortY)
				return false;
			foreach (ObjectOnMap o in b.Cities) if (o.xpos == x && o.ypos == y) return false;
			foreach (ObjectOnMap o in b.Monsters) if (o.xpos == x && o.ypos == y) return false;
			foreach (ObjectOnMap o in b.Materials) if (o.xpos == x && o.ypos == y) return false;
			foreach (ObjectOnMap o in b.Gates) if (o.xpos == x && o.ypos == y) return false;
			return true;
		}

		private static bool InBlock(int x, int y)
		{
			return x >= 0 && x < World.X && y >= 0 && y < World.Y;
		}

		// ---- map data ----

		/// <summary>A move of the sender's hero within its block: the hero's new cell, echoed (the client walks on the echo).</summary>
		private void MoveHero(PDU pdu, IPEndPoint from)
		{
			MoveHeroPdu mh = new MoveHeroPdu(pdu);
			Player p = Sender(pdu, from);
			Hero h;
			if (p == null || !p.Heroes.TryGetValue(mh.HeroId, out h) || h.mapid != mh.MapId || !InBlock(mh.XPos, mh.YPos))
			{
				Log("movehero refused: hero " + mh.HeroId + " to " + mh.MapId + " " + mh.XPos + "," + mh.YPos);
				return;
			}
			h.xpos = mh.XPos;
			h.ypos = mh.YPos;
			Tell(MoveHeroPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", h.id, h.mapid, h.xpos, h.ypos), from, h.mapid);
		}

		/// <summary>
		/// What lies under a free cell is fixed by the cell, like the block's objects: a material
		/// the client credits (wood, stone, iron, crystal: 100..500) in half the cells, a box in a
		/// fifth (the better the box, the rarer), else nothing. A cell dug once (or holding an
		/// object) gives nothing. The find is credited here too.
		/// </summary>
		private void Dig(PDU pdu, IPEndPoint from)
		{
			DigPdu d = new DigPdu(pdu);
			Player p = Sender(pdu, from);
			Block b = world.GetBlock(d.MapId);
			if (p == null || b == null || !InBlock(d.XPos, d.YPos))
				return;
			DigType found = DigType.None;
			int num = 0;
			if (IsFree(b, d.XPos, d.YPos) && dug.Add(d.MapId + "#" + d.XPos + "#" + d.YPos))
			{
				Random r = new Random(World.Seed(b.IdxLat * World.X + d.XPos, b.IdxLon * World.Y + d.YPos, 21));
				int roll = r.Next(10);
				if (roll < 5)
				{
					found = (DigType)r.Next(4);
					num = 100 * (1 + r.Next(5));
					p.Resources[(int)found] += num;
				}
				else if (roll < 7)
				{
					int box = Math.Min(r.Next(8), r.Next(5));
					found = DigType.WoodBox + box;
					num = 1;
					p.Boxes[box]++;
				}
			}
			Log("dig " + d.MapId + " " + d.XPos + "," + d.YPos + ": " + found + " " + num);
			Tell(DigPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", d.MapId, d.XPos, d.YPos, found, num), from, d.MapId);
		}

		/// <summary>
		/// A city on the free cell the sender's hero stands on: the first is free, later ones cost
		/// CityCost of each material. A refused build gets no answer (the client reads no ret).
		/// </summary>
		private void BuildCity(PDU pdu, IPEndPoint from)
		{
			BuildCityPdu bc = new BuildCityPdu(pdu);
			Player p = Sender(pdu, from);
			Block b = world.GetBlock(bc.MapId);
			Hero h = null;
			string why = null;
			if (p == null || b == null || !p.Heroes.TryGetValue(bc.HeroId, out h))
				why = "not the sender's hero";
			else if (h.mapid != bc.MapId || h.xpos != bc.XPos || h.ypos != bc.YPos || !IsFree(b, bc.XPos, bc.YPos))
				why = "the hero's cell is not free";
			else if (p.Cities.Count > 0 && (p.Resources[0] < CityCost || p.Resources[1] < CityCost || p.Resources[2] < CityCost
				|| p.Resources[3] < CityCost || p.Resources[4] < CityCost))
				why = "too few resources";
			if (why != null)
			{
				Log("buildcity refused: " + why);
				return;
			}
			if (p.Cities.Count > 0)
				for (int i = 0; i < 5; i++)
					p.Resources[i] -= CityCost;
			MapCity c = new MapCity();
			c.id = nextCityId++;
			c.mapid = b.MapId;
			c.xpos = bc.XPos;
			c.ypos = bc.YPos;
			c.ownerid = p.Token;
			c.raceid = (HeroRace)p.RaceId;
			c.name = world.Data.CityNames[world.Rnd.Next(world.Data.CityNames.Count)];
			c.TroopType = 10;
			c.TroopNum = 0;
			b.Cities.Add(c);
			p.Cities.Add(c);
			Tell(BuildCityPdu.createResponsePDU(p.Token, ErrorCode.Success, c.name, (int)c.id, p.RaceId, b.MapId,
				c.xpos, c.ypos, h.id, p.Cities.Count), from, b.MapId);
		}

		/// <summary>World and zoom chat go to every player on the map server; private chat to its target only.</summary>
		private void Chat(PDU pdu, IPEndPoint from)
		{
			ChatPdu cp = new ChatPdu(pdu);
			Player p = Sender(pdu, from);
			ChatMessage m = cp.MessageContent;
			if (p == null || m.SpeakerId != p.Token)
				return;
			PDU reply = ChatPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", cp.Range, m);
			if (cp.Range == ChatRange.Personal)
			{
				messages.Add(m);
				Player target = world.FindPlayer(m.TargetId);
				if (target != null && target.MapEp != null)
					map.Data.Send(reply, target.MapEp);
				return;
			}
			foreach (Player o in world.Players)
				if (o.MapEp != null)
					map.Data.Send(reply, o.MapEp);
		}

		// ---- web ----

		/// <summary>Moves one of the player's cards to a hero of theirs (heroid) or the repository (-1), armed or not.</summary>
		private string UpdateCardRep(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			if (p == null)
				return "invalid token";
			int cardid = r.Int("cardid");
			long heroid = r.Long("heroid");
			int armed = r.Int("armed");
			Hero to = null;
			if (heroid != -1 && !p.Heroes.TryGetValue(heroid, out to))
				return "invalid heroid";
			Card card = p.Repository.Find(c => c.id == cardid);
			Hero holder = null;
			foreach (Hero h in p.Heroes.Values)
				foreach (Card c in h.CardsInHeroPacket)
					if (c.id == cardid)
					{
						card = c;
						holder = h;
					}
			if (card == null)
				return "invalid cardid";
			if (to == null ? armed != 0 : armed > 0 && card.armed == 0 && to.CardsInHeroArmed.Count >= to.maxArmedBox)
				return "invalid armed";
			if (holder != null)
				holder.RemoveCard(card);
			else
				p.Repository.Remove(card);
			card.heroId = heroid;
			card.armed = armed;
			if (to != null)
				to.AddCard(card);
			else
				p.Repository.Add(card);
			return "<ok/>";
		}

		private List<Transfer> Transfers(Player p)
		{
			List<Transfer> list;
			if (!transfers.TryGetValue(p.Token, out list))
			{
				list = new List<Transfer>();
				for (int i = 0; i < TransferSlots; i++)
					list.Add(new Transfer { Id = nextTransferId++ });
				transfers.Add(p.Token, list);
			}
			return list;
		}

		/// <summary>The player's transfer slots; a slot never saved has an empty name.</summary>
		private string GetTransfer(Web.Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			StringBuilder sb = new StringBuilder("<transfers>");
			foreach (Transfer t in Transfers(p))
				sb.Append("<transfer><id>" + t.Id + "</id><mapid>" + World.E(t.MapId) + "</mapid><name>" + World.E(t.Name) + "</name><xpos>"
					+ t.X + "</xpos><ypos>" + t.Y + "</ypos></transfer>");
			return sb.Append("</transfers>").ToString();
		}

		private string SaveTransfer(Web.Request r)
		{
			Player p = world.FindPlayer(r.Token);
			if (p == null)
				return "invalid token";
			Transfer t = Transfers(p).Find(s => s.Id == r.Int("id"));
			int x = r.Int("xpos"), y = r.Int("ypos");
			if (t == null || world.GetBlock(r["mapid"]) == null || !InBlock(x, y))
				return "invalid transfer";
			t.Name = r["name"];
			t.MapId = r["mapid"];
			t.X = x;
			t.Y = y;
			return "<ok/>";
		}

		/// <summary>
		/// The province of that name nearest to the player (provinces are 64x64-block squares,
		/// cities 16x16, districts 4x4), each with the block at its centre and no owner.
		/// </summary>
		private string GetChildOrg(Web.Request r)
		{
			string name = r["name"];
			if (!world.Data.Provinces.Contains(name))
				name = Uri.UnescapeDataString(name);
			Player p = world.FindPlayer(r.Token);
			int lat = 0, lon = 0;
			if (p != null)
				Utils.LonLat2MapIndex(p.Latitude, p.Longitude, out lat, out lon);
			for (int d = 0; d <= 24; d++)
				for (int i = -d; i <= d; i++)
					for (int j = -d; j <= d; j++)
					{
						if (Math.Max(Math.Abs(i), Math.Abs(j)) != d)
							continue;
						int plat = (lat >> 6) + i, plon = (lon >> 6) + j;
						string province, city, district, street;
						world.Address(plat << 6, plon << 6, out province, out city, out district, out street);
						if (province == name)
							return Province(province, plat, plon);
					}
			return "invalid province";
		}

		private string Province(string name, int plat, int plon)
		{
			StringBuilder sb = new StringBuilder("<province><ownerid></ownerid><ownername></ownername><mapid>"
				+ Utils.getMapKey((plat << 6) + 32, (plon << 6) + 32) + "</mapid><cities>");
			for (int ci = 0; ci < 16; ci++)
			{
				int clat = (plat << 2) + ci / 4, clon = (plon << 2) + ci % 4;
				string province, city, district, street;
				world.Address(clat << 4, clon << 4, out province, out city, out district, out street);
				sb.Append("<city><ownerid></ownerid><ownername></ownername><mapid>" + Utils.getMapKey((clat << 4) + 8, (clon << 4) + 8)
					+ "</mapid><name>" + World.E(city) + "</name><districts>");
				for (int di = 0; di < 16; di++)
				{
					int dlat = (clat << 2) + di / 4, dlon = (clon << 2) + di % 4;
					world.Address(dlat << 2, dlon << 2, out province, out city, out district, out street);
					sb.Append("<district><ownerid></ownerid><ownername></ownername><mapid>" + Utils.getMapKey((dlat << 2) + 2, (dlon << 2) + 2)
						+ "</mapid><name>" + World.E(district) + "</name></district>");
				}
				sb.Append("</districts></city>");
			}
			return sb.Append("</cities></province>").ToString();
		}

		/// <summary>The private messages the player sent or received.</summary>
		private string LoadMessages(Web.Request r)
		{
			string me = r["ownerid"];
			if (world.FindPlayer(me) == null)
				return "invalid ownerid";
			StringBuilder sb = new StringBuilder("<messages>");
			foreach (ChatMessage m in messages)
				if (m.SpeakerId == me || m.TargetId == me)
					sb.Append(m.ToString());
			return sb.Append("</messages>").ToString();
		}

		private HashSet<string> Follows(string follower)
		{
			HashSet<string> set;
			if (!follows.TryGetValue(follower, out set))
			{
				set = new HashSet<string>();
				follows.Add(follower, set);
			}
			return set;
		}

		/// <summary>The player heroes of the players this one follows.</summary>
		private string LoadFriends(Web.Request r)
		{
			if (world.FindPlayer(r["followerid"]) == null)
				return "invalid followerid";
			StringBuilder sb = new StringBuilder("<heros>");
			foreach (string owner in Follows(r["followerid"]))
			{
				Player o = world.FindPlayer(owner);
				foreach (Hero h in o.Heroes.Values)
					if (h.bPlayer)
						sb.Append(World.HeroXml(h));
			}
			return sb.Append("</heros>").ToString();
		}

		/// <summary>op=add follows the target player, op=remove stops following; the client needs "success".</summary>
		private string MakeFriend(Web.Request r)
		{
			string follower = r["followerid"], target = r["targetid"];
			if (world.FindPlayer(follower) == null || world.FindPlayer(target) == null || follower == target)
				return "invalid player";
			if (r["op"] == "add")
				Follows(follower).Add(target);
			else if (r["op"] == "remove")
				Follows(follower).Remove(target);
			else
				return "invalid op";
			return "success";
		}
	}
}
