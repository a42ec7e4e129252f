// Plain stand-in for the game's battle server, not the real one: sets fights up (map server
// createcombatsession; battle UDP createnewplayercombatsession and quickjoincombat), runs each
// fight's TCP session (joins, start, dealt cards, turns, auto-fight, quit) and replays every
// action on its own CombatHero copies with the client's seeds (the shared Sydano.Common rules),
// so the fight ends when one side's HP is gone; then the award and the map updates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Sydano.Common;

namespace Sydano.GameServer
{
	/// <summary>A fighter's combathero record, written by the shared CombatHero.ToString.</summary>
	public class Fighter : CombatHero
	{
		/// <summary>A hero (stats, troop, armor cards) as the shared rules take it.</summary>
		public Fighter(Hero h, int seed, CombatRole role)
			: base(h)
		{
			this.seed = seed;
			Role = role;
		}

		/// <summary>A monster, city, fortified point or material guarded by the troop.</summary>
		public Fighter(Monster troop, int seed, CombatHeroType type, long id, string name, string img, int raceid)
		{
			this.seed = seed;
			this.troop = troop;
			this.raceId = raceid;
			Id = id;
			this.name = name;
			ownerId = "";
			ownerName = name;
			picurl = img;
			chType = type;
			Role = CombatRole.Fanzhei;
			Rank = troop.rank;
			baseHP = troop.num;
			MagicPower = MaxMagicPower;
		}

		/// <summary>The server's copy: the record read back as the client reads it.</summary>
		public static CombatHero Copy(CombatHero ch, string combatId, CombatType ct, string mapid)
		{
			ch.combatId = combatId;
			ch.combatType = ct;
			CombatHero c = new CombatHero(ch.ToString());
			c.mapid = mapid;
			return c;
		}
	}

	public class Fight
	{
		public string Id;
		public Player Player;
		public Hero Hero;
		public CombatType Type;
		public string MapId;
		/// <summary>Monster, MapCity, MagicMaterial, Block (fortified point), Hero, or null.</summary>
		public object Target;
		public CombatHero Me, Enemy;
		public ArrayList MyCards = new ArrayList(), EnemyCards = new ArrayList();
		public TcpClient Conn;
		public bool Started, Prompted, Auto, Over;
	}

	public class Battle
	{
		private readonly World world;
		private readonly Data data;
		private readonly MapServer map;
		private readonly int port;
		private readonly TcpListener tcp;
		private readonly Dictionary<string, Fight> fights = new Dictionary<string, Fight>();
		private int nextFightId = 1;

		public Battle(World world, Data data, MapServer map, Web web, int port)
		{
			this.world = world;
			this.data = data;
			this.map = map;
			this.port = port;
			map.Data.On("createcombatsession", CreateCombatSession);
			map.Battle.On("createnewplayercombatsession", CreateNewPlayerCombatSession);
			map.Battle.On("quickjoincombat", QuickJoinCombat);
			map.Data.On("herofight", HeroFight);
			web.On("addhero", AddHero);
			web.On("loadcard", LoadCard);
			tcp = new TcpListener(IPAddress.Loopback, port);
			tcp.Start();
			Thread th = new Thread(AcceptLoop);
			th.IsBackground = true;
			th.Start();
		}

		private static void Log(string s)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " battle " + s);
		}

		// ---- set-up ----

		private Fight NewFight(Player p, Hero h, CombatType ct, string mapid, object target, CombatHero enemy)
		{
			Fight f = new Fight();
			f.Id = (nextFightId++).ToString();
			f.Player = p;
			f.Hero = h;
			f.Type = ct;
			f.MapId = mapid;
			f.Target = target;
			f.Me = Fighter.Copy(new Fighter(h, world.Rnd.Next(1, 65535), CombatRole.Zhugong), f.Id, ct, mapid);
			f.Enemy = Fighter.Copy(enemy, f.Id, ct, mapid);
			// Skill cards come only with initcombatsession: the hero's armed ones, the troop's for the others.
			foreach (Card c in h.CardsInHeroPacket)
				if (c.armed > 0 && c.cardType == CardType.Skill)
					f.MyCards.Add(NewCard(c.id, c.cardId));
			Monster troop = Monster.Create(f.Enemy.troop.monid);
			for (int i = 0; i < troop.Cards.Count; i++)
				if (((Card)troop.Cards[i]).cardType == CardType.Skill)
					f.EnemyCards.Add(NewCard(i + 1, ((Card)troop.Cards[i]).cardId));
			f.Me.skillCards.AddRange(f.MyCards);
			f.Enemy.skillCards.AddRange(f.EnemyCards);
			h.bInBattle = true;
			if (target is ObjectOnMap)
				((ObjectOnMap)target).bInBattle = true;
			fights.Add(f.Id, f);
			Log("fight " + f.Id + " " + ct + ": " + f.Me.Key + " (" + f.Me.HP + ") against " + f.Enemy.Key + " (" + f.Enemy.HP + ")");
			return f;
		}

		private static Card NewCard(int id, int cardid)
		{
			Card c = new Card(cardid);
			c.id = id;
			c.armed = 1;
			return c;
		}

		private CombatHero MonsterFighter(Monster m, int monid, CombatHeroType type, long id, string img)
		{
			Monster troop = Monster.Create(monid);
			if (m != null)
				troop.num = m.num;
			return new Fighter(troop, world.Rnd.Next(1, 65535), type, id, troop.name, img, 0);
		}

		/// <summary>A fight on the map, from the map server; the answer names this server's TCP address.</summary>
		private void CreateCombatSession(PDU pdu, IPEndPoint from)
		{
			CreateCombatSessionPdu cc = new CreateCombatSessionPdu(pdu);
			Player p = world.FindPlayer(pdu.UserGuid);
			Hero h = null;
			Block b = world.GetBlock(cc.MapId);
			if (p == null || !p.Heroes.TryGetValue(cc.HeroId, out h) || b == null || h.bInBattle)
			{
				Refuse(cc, from, "CombatNotAllowed");
				return;
			}
			p.MapEp = from;
			object target = null;
			CombatHero enemy = null;
			switch (cc.Type)
			{
			case CombatType.AttackMonster:
				// The tutorial sends -1/-2 (the race's default troop) for the monster the hero stands on.
				Monster m = null;
				foreach (Monster o in b.Monsters)
					if (cc.TargetId < 0 ? m == null || Distance(o, h) < Distance(m, h) : o.id == cc.TargetId)
						m = o;
				if (m == null || m.bInBattle)
					break;
				target = m;
				if (cc.TargetId < 0)
					enemy = MonsterFighter(null, cc.TargetId == -1 ? 10 : 26, CombatHeroType.Monster, cc.TargetId, "monsters/" + (cc.TargetId == -1 ? 10 : 26));
				else
					enemy = MonsterFighter(m, m.monid, CombatHeroType.Monster, m.id, "monsters/" + m.monid);
				break;
			case CombatType.AttackCity:
				MapCity c = b.Cities.Find(o => o.id == cc.TargetId);
				if (c == null || c.bInBattle || c.ownerid == p.Token)
					break;
				target = c;
				enemy = new Fighter(Monster.Create(c.TroopType, c.TroopNum), world.Rnd.Next(1, 65535), CombatHeroType.City, c.id,
					c.name, "cities/icon/" + (int)c.raceid, (int)c.raceid);
				break;
			case CombatType.AttackFortifiedPoint:
				// The block's centre, held by its owner's race troop (an unowned one by Empire knights).
				if (b.OwnerId == p.Token)
					break;
				target = b;
				enemy = new Fighter(Monster.Create(b.OwnerRace == 0 ? 11 : 27, 200 + 200 * b.Level), world.Rnd.Next(1, 65535),
					CombatHeroType.FortifiedPoint, 0, b.Name, "cities/icon/map/" + b.OwnerRace, b.OwnerRace);
				break;
			case CombatType.AttackMaterial:
				// A material is guarded by the weakest monster on the map.
				MagicMaterial mm = b.Materials.Find(o => o.id == cc.TargetId);
				if (mm == null || mm.bInBattle || mm.resid > 4)
					break;
				target = mm;
				enemy = MonsterFighter(null, data.WildMonsters[0], CombatHeroType.MagicMaterial, mm.id, "materials/" + mm.resid);
				break;
			case CombatType.NEWPLAYER:
			case CombatType.AttackHero:
				Player owner;
				Hero t = world.FindHero(cc.TargetId, out owner);
				if (t == null || owner == p || t.bInBattle)
					break;
				target = t;
				enemy = new Fighter(t, world.Rnd.Next(1, 65535), CombatRole.Fanzhei);
				break;
			}
			if (enemy == null)
			{
				Refuse(cc, from, "CombatNotAllowed");
				return;
			}
			Fight f = NewFight(p, h, cc.Type, cc.MapId, target, enemy);
			map.Data.Send(CreateCombatSessionPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", f.Id, cc.MapId,
				h.id, cc.TargetId, cc.Type, "127.0.0.1", port), from);
		}

		private static int Distance(ObjectOnMap a, Hero h)
		{
			return Math.Abs(a.xpos - h.xpos) + Math.Abs(a.ypos - h.ypos);
		}

		private void Refuse(CreateCombatSessionPdu cc, IPEndPoint from, string msg)
		{
			map.Data.Send(CreateCombatSessionPdu.createResponsePDU(cc.UserGuid, (ErrorCode)1, msg, "", cc.MapId, cc.HeroId,
				cc.TargetId, cc.Type, "", 0), from);
		}

		/// <summary>The new player's dream fight: the player hero against the other race's default troop.</summary>
		private void CreateNewPlayerCombatSession(PDU pdu, IPEndPoint from)
		{
			CreateNewPlayerCombatSessionPdu cn = new CreateNewPlayerCombatSessionPdu(pdu);
			Player p = world.FindPlayer(pdu.UserGuid);
			Hero h;
			if (p == null || !p.Heroes.TryGetValue(cn.HeroId, out h))
				return;
			p.MapEp = from;
			int monid = cn.RaceId == HeroRace.Empire ? 26 : 10;
			Fight f = NewFight(p, h, CombatType.NEWPLAYER, h.mapid, null,
				MonsterFighter(null, monid, CombatHeroType.Monster, 1, "monsters/" + monid));
			map.Battle.Send(CreateNewPlayerCombatSessionPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", f.Id,
				h.id, cn.RaceId, "127.0.0.1", port), from);
		}

		/// <summary>A quick join: a fight against a monster of the hero's block.</summary>
		private void QuickJoinCombat(PDU pdu, IPEndPoint from)
		{
			QuickJoinCombatPdu q = new QuickJoinCombatPdu(pdu);
			Player p = world.FindPlayer(pdu.UserGuid);
			Hero h;
			if (p == null || !p.Heroes.TryGetValue(q.HeroId, out h))
				return;
			p.MapEp = from;
			int monid = data.WildMonsters[world.Rnd.Next(data.WildMonsters.Count)];
			Fight f = NewFight(p, h, q.Type, q.MapId, null, MonsterFighter(null, monid, CombatHeroType.Monster, 1, "monsters/" + monid));
			map.Battle.Send(QuickJoinCombatPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", f.Id, q.MapId, h.id,
				q.TargetId, q.Type, "127.0.0.1", port), from);
		}

		// ---- the TCP session ----

		private void AcceptLoop()
		{
			while (true)
			{
				TcpClient c;
				try
				{
					c = tcp.AcceptTcpClient();
				}
				catch (Exception)
				{
					return;
				}
				Thread th = new Thread(() => Session(c));
				th.IsBackground = true;
				th.Start();
			}
		}

		/// <summary>[Int32 length][zlib PDUs] frames in, each answered under World.Sync.</summary>
		private void Session(TcpClient c)
		{
			Fight f = null;
			try
			{
				NetworkStream s = c.GetStream();
				while (true)
				{
					byte[] msg = Read(s, BitConverter.ToInt32(Read(s, 4), 0));
					foreach (PDU pdu in PDU.FromMsg(msg))
					{
						Log(pdu.Action);
						lock (world.Sync)
							f = Handle(c, f, pdu) ?? f;
					}
				}
			}
			catch (Exception ex)
			{
				if (!(ex is IOException || ex is EndOfStreamException || ex is ObjectDisposedException))
					Log("session failed: " + ex);
			}
			lock (world.Sync)
				if (f != null && !f.Over)
					End(f, null);
			c.Close();
		}

		private static byte[] Read(NetworkStream s, int n)
		{
			byte[] b = new byte[n];
			for (int got = 0; got < n; )
			{
				int r = s.Read(b, got, n - got);
				if (r == 0)
					throw new EndOfStreamException();
				got += r;
			}
			return b;
		}

		/// <summary>Length and payload in one write: the client reads the length with one Receive.</summary>
		private static void Send(Fight f, PDU pdu)
		{
			byte[] b = pdu.ToBytes();
			byte[] frame = new byte[4 + b.Length];
			BitConverter.GetBytes(b.Length).CopyTo(frame, 0);
			b.CopyTo(frame, 4);
			try
			{
				f.Conn.GetStream().Write(frame, 0, frame.Length);
			}
			catch (Exception ex)
			{
				Log("send failed: " + ex.Message);
			}
		}

		private Fight Handle(TcpClient c, Fight f, PDU pdu)
		{
			switch (pdu.Action)
			{
			case "joincombatsession":
				JoinCombatSessionPdu j = new JoinCombatSessionPdu(pdu);
				if (!fights.TryGetValue(j.CombatId, out f) || f.Hero.id != j.HeroId || f.Conn != null)
					return null;
				f.Conn = c;
				// Every participant's record, the player's own first.
				Send(f, JoinCombatSessionPdu.createResponsePDU(f.Player.Token, ErrorCode.Success, "success", f.Id, f.Me));
				Send(f, JoinCombatSessionPdu.createResponsePDU(f.Enemy.ownerId, ErrorCode.Success, "success", f.Id, f.Enemy));
				return f;
			case "combatsessionready":
				if (f == null || f.Started)
					return null;
				f.Started = true;
				Send(f, CombatSessionReadyPdu.createResponsePDU(f.Player.Token, ErrorCode.Success, "success", f.Id, f.Me.Id, f.Me.chType));
				Send(f, CombatSessionStartPdu.createResponsePDU(f.Player.Token, ErrorCode.Success, "success", f.Id));
				Send(f, InitCombatSessionPdu.createResponsePDU(f.Player.Token, ErrorCode.Success, "success", f.Id, f.Me.Key, f.Me.Role, f.MyCards));
				Send(f, InitCombatSessionPdu.createResponsePDU(f.Enemy.ownerId, ErrorCode.Success, "success", f.Id, f.Enemy.Key, f.Enemy.Role, f.EnemyCards));
				Prompt(f);
				return null;
			case "getcombataction":
				GetCombatActionPdu a = new GetCombatActionPdu(pdu);
				if (f == null || f.Over || !f.Prompted || f.Auto || !a.isResponse)
					return null;
				PlayerAction(f, a.CardId, a.TargetKey);
				return null;
			case "autocombat":
				AutoCombatPdu ac = new AutoCombatPdu(pdu);
				if (f == null || f.Over || ac.HeroKey != f.Me.Key)
					return null;
				f.Auto = ac.AutoFight;
				Send(f, AutoCombatPdu.createResponsePDU(f.Player.Token, ErrorCode.Success, "success", f.Id, f.Me.Key, f.Auto));
				if (f.Auto && f.Prompted)
					AutoAction(f);
				return null;
			case "quitcombatsession":
				if (f != null && !f.Over)
					End(f, null);
				return null;
			default:
				Log("not handled by this stand-in: " + pdu.Action);
				return null;
			}
		}

		/// <summary>The player's turn: the client ticks its statuses on the prompt, and so does this copy.</summary>
		private void Prompt(Fight f)
		{
			f.Me.ExecuteStatusAttributeCmd();
			f.Prompted = true;
			Send(f, GetCombatActionPdu.createRequestPDU(f.Player.Token, f.Id, f.Hero.id, CombatHeroType.Hero));
			if (f.Auto)
				AutoAction(f);
		}

		private void AutoAction(Fight f)
		{
			Card c = Choose(f.Me, f.Enemy);
			PlayerAction(f, c != null ? c.id : -2, c != null && c.NeedsAnyTarget() ? Target(f.Me, f.Enemy, c).Key : "");
		}

		/// <summary>
		/// The player's action, echoed back as the client applies it (a card on cooldown or beyond the
		/// MP is a pass); then the other side's answer; each replayed here, until one side's HP is gone.
		/// </summary>
		private void PlayerAction(Fight f, int cardid, string targetKey)
		{
			f.Prompted = false;
			Card c = Find(f.Me, cardid);
			if (c == null || !Usable(f.Me, c))
				cardid = -2;
			Send(f, GetCombatActionPdu.createResponsePDU(f.Player.Token, ErrorCode.Success, "success", f.Id, f.Hero.id,
				CombatHeroType.Hero, cardid, targetKey ?? ""));
			Apply(f, f.Me, cardid, targetKey);
			if (CheckEnd(f))
				return;
			Card e = f.Enemy.CanNotAction() ? null : Choose(f.Enemy, f.Me);
			cardid = e != null ? e.id : -2;
			targetKey = e != null && e.NeedsAnyTarget() ? Target(f.Enemy, f.Me, e).Key : "";
			Send(f, GetCombatActionPdu.createResponsePDU(f.Enemy.ownerId, ErrorCode.Success, "success", f.Id, f.Enemy.Id,
				f.Enemy.chType, cardid, targetKey));
			Apply(f, f.Enemy, cardid, targetKey);
			if (!CheckEnd(f))
				Prompt(f);
		}

		public static Card Find(CombatHero ch, int id)
		{
			foreach (Card c in ch.skillCards)
				if (c.id == id)
					return c;
			return null;
		}

		/// <summary>As the battle screen allows a card: its cooldown is over and the MP covers its cost.</summary>
		public static bool Usable(CombatHero ch, Card c)
		{
			return c.turnsOfNotUse >= c.cd && c.cost <= ch.MagicPower;
		}

		/// <summary>The shared AI: the card CombatHero.Compare ranks first, if it can be cast.</summary>
		public static Card Choose(CombatHero ch, CombatHero enemy)
		{
			if (!ch.CanAttackSomeone(enemy))
				return null;
			ArrayList cards = new ArrayList(ch.skillCards);
			cards.Sort(ch);
			return cards.Count > 0 && Usable(ch, (Card)cards[0]) ? (Card)cards[0] : null;
		}

		/// <summary>An attack or a spell on others goes to the enemy, anything else to oneself.</summary>
		public static CombatHero Target(CombatHero ch, CombatHero enemy, Card c)
		{
			CombatCardType t = c.combatCardType;
			return t == CombatCardType.Attack || t == CombatCardType.AttrOthers ? enemy : ch;
		}

		/// <summary>BattleAgent.ExecuteCombatAction's steps, with the client's list order (Others, then My).</summary>
		public static void Apply(Fight f, CombatHero from, int cardid, string targetKey)
		{
			if (from != f.Me)
				from.ExecuteStatusAttributeCmd();
			if (cardid >= -1)
			{
				Card c = Find(from, cardid);
				if (c == null)
					return;
				CombatHero to = f.Me.Key == targetKey ? f.Me : f.Enemy.Key == targetKey ? f.Enemy : null;
				from.ExecuteCard(c, to, new ArrayList { f.Enemy, f.Me });
			}
			from.ExecuteCDs();
		}

		private bool CheckEnd(Fight f)
		{
			if (f.Me.HP > 0 && f.Enemy.HP > 0)
				return false;
			End(f, f.Me.HP > 0);
			return true;
		}

		// ---- the end ----

		/// <summary>
		/// win null = the player quit or left. Otherwise the award (gold; a box for a monster or the
		/// dream fight, a card for a city, fortified point or hero; the gold is added here too, the client
		/// adds it, boxes and materials itself and sends its totals), the hero's troop, then the map
		/// updates over UDP.
		/// </summary>
		private void End(Fight f, bool? win)
		{
			f.Over = true;
			fights.Remove(f.Id);
			Player p = f.Player;
			Hero h = f.Hero;
			h.bInBattle = false;
			if (f.Target is ObjectOnMap)
				((ObjectOnMap)f.Target).bInBattle = false;
			if (win == null)
			{
				Log("fight " + f.Id + " quit");
				return;
			}
			bool won = win.Value;
			h.Troop.num = Math.Max(f.Me.HP, 0);
			p.Combats++;
			int gold = 0, awardType = 0, awardId = 0;
			if (won)
			{
				p.Wins++;
				gold = Monster.Create(f.Enemy.troop.monid).gold;
				p.Resources[4] += gold;
				if (f.Enemy.chType == CombatHeroType.Monster)
				{
					awardType = 1;
					awardId = Math.Min(Math.Max(f.Enemy.Rank, 1), 5);
				}
				else if (f.Enemy.chType != CombatHeroType.MagicMaterial)
				{
					Card card = world.NewCard(p, h.id, 1 + world.Rnd.Next(6), 0);
					h.AddCard(card);
					awardType = 2;
					awardId = card.id;
				}
			}
			Log("fight " + f.Id + (won ? " won" : " lost") + ": " + f.Me.HP + " to " + f.Enemy.HP + ", gold " + gold + ", award " + awardType + "/" + awardId);
			Send(f, CombatAwardPdu.createResponsePDU(p.Token, ErrorCode.Success, "success", f.Id, h.id, won, gold, awardType, awardId));

			string mapid = f.MapId;
			string report = h.name + (won ? " beat " : " lost to ") + f.Enemy.name;
			CityJobs.AddReport(p, report);
			Tell(p, UpdateCombatHeroStatusPdu.createResponsePDU(p.Token, ErrorCode.Success, report, f.Id, h.id, f.Type,
				CombatHeroType.Hero, won, f.Me.HP + "#" + f.Me.MagicPower, mapid), mapid);
			Tell(p, HeroFightPdu.createResponsePDU(p.Token, ErrorCode.Success, "success", h.id, CombatHeroType.Hero, false, mapid), mapid);
			if (!won)
				return;
			Block b = world.FindBlock(mapid);
			long loserId = f.Enemy.Id;
			if (f.Target is Monster)
			{
				loserId = ((Monster)f.Target).id;
				b.Monsters.Remove((Monster)f.Target);
			}
			else if (f.Target is Block)
			{
				// The fortified point, and the block's mines with it, go to the winner; heroid carries the race.
				b.OwnerId = p.Token;
				b.OwnerRace = p.RaceId;
				foreach (MagicMaterial m in b.Materials)
					if (m.resid >= 5)
						m.ownerid = p.Token;
				p.Judian++;
				loserId = p.RaceId;
			}
			else if (f.Target is MagicMaterial)
			{
				MagicMaterial m = (MagicMaterial)f.Target;
				b.Materials.Remove(m);
			}
			if (f.Target != null && !(f.Target is Hero))
				Tell(p, UpdateCombatHeroStatusPdu.createResponsePDU(p.Token, ErrorCode.Success, report, f.Id, loserId, f.Type,
					f.Enemy.chType, false, p.Token, mapid), mapid);
			if (f.Target is MagicMaterial)
				Tell(p, AwardMaterialPdu.createResponsePDU(p.Token, ErrorCode.Success, "success", h.id, (MagicMaterial)f.Target,
					int.Parse(((MagicMaterial)f.Target).ownerid)), mapid);
		}

		/// <summary>
		/// A client leaving a fight (quit, network error): its fight ends as a quit (its target is free
		/// too), its hero is free again, and the block hears it.
		/// </summary>
		private void HeroFight(PDU pdu, IPEndPoint from)
		{
			HeroFightPdu hf = new HeroFightPdu(pdu);
			Player owner;
			Hero h = world.FindHero(hf.HeroId, out owner);
			if (h == null || owner.Token != pdu.UserGuid)
				return;
			owner.MapEp = from;
			if (!hf.isFight)
				foreach (Fight f in new List<Fight>(fights.Values))
					if (f.Hero == h)
						End(f, null);
			h.bInBattle = hf.isFight;
			Tell(owner, HeroFightPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", h.id, CombatHeroType.Hero,
				hf.isFight, hf.MapId), hf.MapId);
		}

		/// <summary>To the player and to every other player looking at the block.</summary>
		private void Tell(Player to, PDU pdu, string mapid)
		{
			foreach (Player p in world.Players)
				if (p.MapEp != null && (p == to || p.ViewMapId == mapid))
					map.Data.Send(pdu, p.MapEp);
		}

		// ---- web ----

		/// <summary>
		/// addhero (task award "hero"): a hero of the type at the owner's player hero; the first
		/// non-player hero becomes the main hero, with its race's default troop.
		/// </summary>
		private string AddHero(Web.Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			Hero ph = null;
			if (p != null)
				foreach (Hero o in p.Heroes.Values)
					if (o.bPlayer)
						ph = o;
			if (ph == null || !data.HeroTypes.Contains(r.Int("typeid")))
				return "invalid ownerid or typeid";
			// A new hero id, the type's stats and the starting cards, as a player hero is made.
			Hero h = world.CreatePlayerHero(p, null, p.RaceId, r.Int("typeid"));
			p.Name = ph.name;
			h.bPlayer = false;
			h.rank = Math.Max(r.Int("rank"), 1);
			h.InitByTypeRank();
			h.ownerName = p.Name;
			h.mapid = ph.mapid;
			h.xpos = ph.xpos;
			h.ypos = ph.ypos;
			h.Troop = Monster.Create(p.RaceId == 0 ? 10 : 26, 100);
			h.bMainHero = true;
			foreach (Hero o in p.Heroes.Values)
				if (o != h && o.bMainHero)
					h.bMainHero = false;
			return World.HeroXml(h);
		}

		/// <summary>loadcard id=: one of the player's cards (a card won in a fight) by its id.</summary>
		private string LoadCard(Web.Request r)
		{
			int id = r.Int("id");
			foreach (Player p in world.Players)
				foreach (Hero h in p.Heroes.Values)
					foreach (Card c in h.CardsInHeroPacket)
						if (c.id == id)
							return World.CardXml(c);
			return "invalid card id";
		}
	}
}
