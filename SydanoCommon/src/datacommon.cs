/*
 * Models game data parsed from XML strings and passes messages between threads. Player reads one
 * user document and keeps its heroes in a Hashtable keyed by hero id, and two properties pick
 * heroes out of that table. MessageQueue holds a normal and a high-priority queue: PostMessage
 * returns at once, while SendMessage blocks its caller until a consumer calls Done on the message.
 * MapSvr reads a server endpoint and converts its block edges into map indices. The Monster
 * factories build monsters from the monster-type XML held in CommonGlobals, either at random
 * within a rank or by monster id.
 */
using System;
using System.Collections;
using System.Xml;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace Sydano.Common
{
	/// <summary>
	/// Holds player-specific data and stats, loaded from xml.
	/// </summary>
	public class Player
	{
		/// <summary>
		/// Identifier of the player's device
		/// </summary>
        public string guidUser;

        public string name;

        public int money;

        protected int checkin;

        protected DateTime lastCheckIn;

        public int royalScore;

        public int achieveScore;
        public int nobility;
        public int combats;
        public int wins;

        public HeroRace raceid;
        public DateTime lastUpdate;

        public Hashtable hashHeros;
        public IPEndPoint remoteClient;

        /// <summary>
        /// Scans under the table's lock and returns the first non-player hero flagged as main. If
        /// none is flagged, it returns the last non-player hero in the Hashtable's enumeration
        /// order and sets that hero's flag, so the getter changes state. It returns null when every
        /// hero is a player hero or the table is empty.
        /// </summary>
        public Hero MainHero 
        {
            get {
                Hero fallbackHero = null;
                Hero hero;
                lock(hashHeros.SyncRoot)
                {
                    foreach (DictionaryEntry entry in hashHeros)
                    {
                        hero = (Hero)entry.Value;
                        if (!hero.bPlayer)
                            fallbackHero = hero;
                        if (hero.bMainHero && !hero.bPlayer)
                            return hero;
                    }
                }
                if (fallbackHero != null)
                    fallbackHero.bMainHero = true;
                return fallbackHero;
            }
        }

        /// <summary>
        /// Returns the first hero with bPlayer set, in the Hashtable's enumeration order, or null
        /// if there is none.
        /// </summary>
        public Hero PlayerHero 
        {
            get {
                Hero hero;
                lock(hashHeros.SyncRoot)
                {
                    foreach (DictionaryEntry entry in hashHeros)
                    {
                        hero = (Hero)entry.Value;
                        if (hero.bPlayer)
                            return hero;
                    }
                }
                return null;
            }
        }

		/// <summary>
		/// Every /user element read here must exist, or reading InnerText on the null node throws.
		/// The integers are parsed with the current culture, while lastcheckin uses the invariant
		/// culture.
		/// </summary>
		public Player(IPEndPoint host, string xml)
		{
            remoteClient = host;
            XmlDocument playerXml = new XmlDocument();
            playerXml.LoadXml(xml);
            guidUser = playerXml.SelectSingleNode("/user/deviceid").InnerText;
            name = playerXml.SelectSingleNode("/user/name").InnerText;
            money = int.Parse(playerXml.SelectSingleNode("/user/money").InnerText);
            checkin = int.Parse(playerXml.SelectSingleNode("/user/checkin").InnerText);
            lastCheckIn = DateTime.Parse(playerXml.SelectSingleNode("/user/lastcheckin").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            royalScore = int.Parse(playerXml.SelectSingleNode("/user/royalscore").InnerText);
            achieveScore = int.Parse(playerXml.SelectSingleNode("/user/achievescore").InnerText);
            nobility = int.Parse(playerXml.SelectSingleNode("/user/nobility").InnerText);
			combats  = int.Parse(playerXml.SelectSingleNode("/user/combats").InnerText);
            wins  = int.Parse(playerXml.SelectSingleNode("/user/wins").InnerText);
            // Any integer passes this cast, including values that match no HeroRace member.
            raceid = (HeroRace) int.Parse(playerXml.SelectSingleNode("/user/raceid").InnerText);
            // The table must exist before the hero loop and before MainHero or PlayerHero runs,
            // because both lock its SyncRoot.
            hashHeros = new Hashtable();

            XmlNodeList xmlHeros = playerXml.SelectNodes("/user/heros/hero");
            Hero hero;
            foreach (XmlNode node in xmlHeros)
            {
                hero = new Hero(node.OuterXml);
                // Two hero nodes with the same id make Hashtable.Add throw, which aborts the
                // constructor.
                hashHeros.Add(hero.id, hero);
            }
		}
	}
	
	/// <summary>
	/// Consumers poll with GetMessage, which is non-blocking, and must call Done on sent messages
	/// to release their senders.
	/// </summary>
	public class MessageQueue
	{
		public class Message
		{
			public MessageType message;
			public object wparam;
			public object lparam;
			/// <summary>
			/// Starts unsignaled. SendMessage resets it before each wait, and Done signals it.
			/// </summary>
			internal ManualResetEvent msgEvent = new ManualResetEvent(false);

			/// <summary>
			/// This releases the thread blocked in SendMessage on this message. Call it once the
			/// message has been handled.
			/// </summary>
			public void Done()
			{
				msgEvent.Set();
			}
		}

		public enum MessagePriority
		{
			Normal,
			High
		};

		public enum MessageType 
		{ 
			WM_PDU_PACKET = 0,  
			WM_CLIENT_FILLRESOURCE,
			WM_CLIENT_FILLHERO, 
			WM_CLIENT_MOVE2BLOCK,
			WM_CLIENT_ADDCITY, 
			WM_CLIENT_ENTERCITY, 
            WM_CLIENT_ENTERMAPCITY, 
			WM_CLIENT_ENTERBATTLE,
            WM_CLIENT_WORLDHEROS,
			WM_CLIENT_AWARDMATERIAL,
            WM_CLIENT_UPDATEMAP,
            WM_SHOW_BATTLE,
            WM_CLIENT_STARTBATTLE,
            WM_CLIENT_DIG,
            WM_SHOW_MSGBOX,
            WM_SHOW_CONFIRMMSGBOX,
            WM_SHOW_BUYCONFIRMBOX,
            WM_SHOW_TASKAWARD,
            WM_SHOW_TBOXAWARD,
			WM_BATTLE_INITSESSION,
			WM_BATTLE_GETACTION,
			WM_BATTLE_AWARDHERO,
			WM_BATTLE_COMBAT,
			WM_BATTLE_QUITSESSION,
			WM_BATTLE_NETWORKDISCONNECT,
            WM_BATTLE_CHAT,
            WM_VOICE_UPLOAD,
            WM_VOICE_PLAY,
            WM_CLIENT_MAPINFO,
			WM_END 
		}

		/// <summary>
		/// The normal queue takes sent messages and normal-priority posts. The high queue takes
		/// only high-priority posts, and each queue has its own lock.
		/// </summary>
		Queue msgQueue;
		Queue highQueue;
		public MessageQueue()
		{
			msgQueue = new Queue();
			highQueue = new Queue();
		}

		public void SendMessage(ref Message msg)
		{
            // Reset comes before the enqueue so an earlier Done cannot release this call. The call
            // then blocks until a consumer calls Done on this message, and it has no timeout.
            msg.msgEvent.Reset();
            lock (msgQueue.SyncRoot)
			{
                // Sent messages join the normal queue, so any pending high-priority posts are
                // handled before them.
                msgQueue.Enqueue(msg);
			}
			msg.msgEvent.WaitOne();
		}

		/// <summary>
		/// Returns without waiting. Calling Done on a posted message just sets an event that no
		/// thread is waiting on.
		/// </summary>
		public void PostMessage(Message msg, MessagePriority priority)
		{
			if (priority == MessagePriority.High)
			{
				lock (highQueue.SyncRoot)
				{
                    highQueue.Enqueue(msg);
				}

			}
			else
			{
				lock (msgQueue.SyncRoot)
				{
					msgQueue.Enqueue(msg);
				}
			}

		}

		public void PostMessage(Message msg)
		{
			this.PostMessage(msg, MessagePriority.Normal);
		}

		/// <summary>
		/// Drains the high queue before the normal one, and returns null when both are empty. The
		/// two locks are taken one after the other, so a high-priority post that lands after the
		/// first check can be passed over for a normal message in this call.
		/// </summary>
		public Message GetMessage()
		{
			Message msg = null;
			lock (highQueue.SyncRoot)
			{
				if (highQueue.Count > 0)
				{
					msg = (Message)highQueue.Dequeue();
					return msg;
				}
			}
			lock (msgQueue.SyncRoot)
			{
				if (msgQueue.Count > 0)
					msg = (Message)msgQueue.Dequeue();
			}
			return msg;
		}

		/// <summary>
		/// Uses the same order as GetMessage but removes nothing. Another consumer can take the
		/// message before a following GetMessage call runs.
		/// </summary>
		public Message PeekMessage()
		{
			Message msg = null;
			lock (highQueue.SyncRoot)
			{
				if (highQueue.Count > 0)
				{
					msg = (Message)highQueue.Peek();
					return msg;
				}
			}
			lock (msgQueue.SyncRoot)
			{
				if (msgQueue.Count > 0)
					msg = (Message)msgQueue.Peek();
			}
			return msg;
		}

	}

	public class MapSvr{
		public string ip;
		public int dataport;
		public int picport;
		public int left;
		public int top;
		public int right;
		public int bottom;

		/// <summary>
		/// Each child element must be present. The four edges are parsed as doubles with the
		/// current culture.
		/// </summary>
		public MapSvr(XmlNode node)
		{
			this.ip = node.SelectSingleNode("ip").InnerText;
			this.dataport = Int32.Parse(node.SelectSingleNode("dataport").InnerText);
			this.picport = Int32.Parse(node.SelectSingleNode("picport").InnerText);

			double left = Double.Parse(node.SelectSingleNode("blockleft").InnerText);
			double right = Double.Parse(node.SelectSingleNode("blockright").InnerText);
			double top = Double.Parse(node.SelectSingleNode("blocktop").InnerText);
			double bottom = Double.Parse(node.SelectSingleNode("blockbottom").InnerText);

			// The (blocktop, blockleft) pair becomes the top/left indices, and (blockbottom,
			// blockright) becomes the bottom/right indices.
			Utils.LonLat2MapIndex(top, left, out this.top, out this.left);

			Utils.LonLat2MapIndex(bottom, right, out this.bottom, out this.right);

		}
	} 

    /// <summary>
	/// Base class of the objects placed on the map: Gate, FortifiedPoint, City, MagicMaterial, Monster.
	/// </summary>
	public class ObjectOnMap
	{
		public long id;
        public string mapid;
        public string ownerid;
        public int xpos;
        public int ypos;

        public bool bInBattle;   
        
        public ObjectOnMap() { }
	}

    public class Gate : ObjectOnMap
    {
        public int used;
        public string target;
        public int cost;
        public Gate() { }
    }

    public class FortifiedPoint : ObjectOnMap
    {
        public HeroRace raceId;
        public FortifiedPoint() { }
    }

    public class City : ObjectOnMap
    {
        public string name;
        public HeroRace raceid;
        public City() { }
    }

    public class MagicMaterial : ObjectOnMap
    {
        public int resid;
        public MagicMaterial() { }
    }

    public class Monster : ObjectOnMap
    {
        public string name;
        public int monid;
        public int num;
        public int MagicAttack;
        public int MagicDefend;
        public int PhysicalAttack;
        public int PhysicalDefend;
        public int gold;
        public int wood;
        public int stone;
        public int iron;
        public int crystal;
        public int growRate;
        public int rank;
        /// <summary>
        /// Filled by the factory methods. Create gives each card an id, while GetRandomMonster
        /// leaves card ids as the Card constructor set them.
        /// </summary>
        public ArrayList Cards;
        /// <summary>
        /// A single static generator serves every GetRandomMonster call.
        /// </summary>
        static Random rand = new Random();
        
        /// <summary>
        /// The whole monster XML is loaded again on every call. Rank 0 draws from all monsters, and
        /// any other rank draws only monsters with that rank element. If nothing matches,
        /// nodes.Count is 0, rand.Next(0) returns 0, and Item(0) returns null, so the next line
        /// throws.
        /// </summary>
        public static Monster GetRandomMonster(int rank)
        {
            Monster monster = new Monster();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(CommonGlobals.xmlMonsterType);
            string xpath;
            if (rank == 0)
            {
                xpath = "monsters/monster";
            } else {
                xpath = "monsters/monster[rank="+rank+"]";
            }
            XmlNodeList nodes = doc.SelectNodes(xpath);
            int index = rand.Next(nodes.Count);
            XmlNode node = nodes.Item(index);

            // The monster id comes from the id attribute, not from a child element.
            monster.monid = int.Parse(node.SelectSingleNode("@id").InnerText);
            monster.name = node.SelectSingleNode("name").InnerText;
            monster.PhysicalAttack = Int32.Parse(node.SelectSingleNode("pattack").InnerText);
            monster.PhysicalDefend = Int32.Parse(node.SelectSingleNode("pdefend").InnerText);
            monster.MagicAttack = Int32.Parse(node.SelectSingleNode("mattack").InnerText);
            monster.MagicDefend = Int32.Parse(node.SelectSingleNode("mdefend").InnerText);
            monster.gold = Int32.Parse(node.SelectSingleNode("gold").InnerText);
            monster.wood = Int32.Parse(node.SelectSingleNode("wood").InnerText);
            monster.stone = Int32.Parse(node.SelectSingleNode("stone").InnerText);
            monster.iron = Int32.Parse(node.SelectSingleNode("iron").InnerText);
            monster.crystal = Int32.Parse(node.SelectSingleNode("crystal").InnerText);
            monster.growRate = Int32.Parse(node.SelectSingleNode("growrate").InnerText);
            monster.rank = Int32.Parse(node.SelectSingleNode("rank").InnerText);
            // num is filled from the hp element.
            monster.num = Int32.Parse(node.SelectSingleNode("hp").InnerText);
            monster.Cards = new ArrayList(); 
            // A missing cardids element or a part that is not an integer is swallowed here. Cards
            // added before the failure stay, so "3#x#5" keeps only card 3, and an empty string
            // splits to one empty part and yields no cards.
            try
            {
                string cardids = node.SelectSingleNode("cardids").InnerText;
                string[] arrCardId = cardids.Split('#');
                if (arrCardId != null && arrCardId.Length > 0)
                {
                    for (int i=0;i < arrCardId.Length;i++)
                    {
                        int cardId = int.Parse(arrCardId[i]);
                        Card card = new Card(cardId);
                        monster.Cards.Add(card);
                    }
                }
            }
            catch (Exception)
            {
            }
            return monster;

        }

        /// <summary>
        /// Returns 0 when the id is unknown, which is the same value GetRandomMonster treats as any
        /// rank.
        /// </summary>
        public static int GetRankByMonsterId(int monid)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(CommonGlobals.xmlMonsterType);
            XmlNode node = doc.SelectSingleNode("monsters/monster[@id=" + monid + "]");
            if (node == null)
                return 0;
            return Int32.Parse(node.SelectSingleNode("rank").InnerText);
        }

        /// <summary>
        /// Builds the monster for id 10 through Create, so an unknown id falls back to the first
        /// monster. It then sets a placeholder map id and a negative object id.
        /// </summary>
        public static Monster CreateHumanDefault()
        {
            Monster monster = Monster.Create(10);
            monster.mapid = "new";
            monster.id = -1;
            return monster;
        }

        /// <summary>
        /// Same as CreateHumanDefault, but for monster 26 and object id -2.
        /// </summary>
        public static Monster CreateWanglinDefault()
        {
            Monster monster = Monster.Create(26);
            monster.mapid = "new";
            monster.id = -2;
            return monster;
        }

        /// <summary>
        /// Overrides the count that Create took from the hp element.
        /// </summary>
        public static Monster Create(int monid, int num)
        {
            Monster monster = Monster.Create(monid);
            monster.num = num;
            return monster;
        }

        /// <summary>
        /// An unknown id falls back to the first monster element, and monid is replaced with that
        /// element's id so it matches the data read below. If the XML has no monster at all, the
        /// fallback node is null and the call throws.
        /// </summary>
        public static Monster Create(int monid)
        {
            Monster monster = new Monster(); 

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(CommonGlobals.xmlMonsterType);
            XmlNode node = doc.SelectSingleNode("monsters/monster[@id=" + monid + "]");
            if (node == null) {
                node = doc.SelectSingleNode("monsters/monster");
                monid = int.Parse(node.SelectSingleNode("@id").InnerText);
            }

            monster.monid = monid;
            monster.name = node.SelectSingleNode("name").InnerText;
            monster.PhysicalAttack = Int32.Parse(node.SelectSingleNode("pattack").InnerText);
            monster.PhysicalDefend = Int32.Parse(node.SelectSingleNode("pdefend").InnerText);
            monster.MagicAttack = Int32.Parse(node.SelectSingleNode("mattack").InnerText);
            monster.MagicDefend = Int32.Parse(node.SelectSingleNode("mdefend").InnerText);
            monster.gold = Int32.Parse(node.SelectSingleNode("gold").InnerText);
            monster.wood = Int32.Parse(node.SelectSingleNode("wood").InnerText);
            monster.stone = Int32.Parse(node.SelectSingleNode("stone").InnerText);
            monster.iron = Int32.Parse(node.SelectSingleNode("iron").InnerText);
            monster.crystal = Int32.Parse(node.SelectSingleNode("crystal").InnerText);
            monster.growRate = Int32.Parse(node.SelectSingleNode("growrate").InnerText);
            monster.rank = Int32.Parse(node.SelectSingleNode("rank").InnerText);
            monster.num = Int32.Parse(node.SelectSingleNode("hp").InnerText);
            monster.Cards = new ArrayList(); 
            try
            {
                string cardids = node.SelectSingleNode("cardids").InnerText;
                string[] arrCardId = cardids.Split('#');
                if (arrCardId != null && arrCardId.Length > 0)
                {
                    for (int i=0;i < arrCardId.Length;i++)
                    {
                        int cardId = int.Parse(arrCardId[i]);
                        Card card = new Card(cardId);
                        // ArrayList.Add returns the new index, so card ids run from 2 upward:
                        // "7#9" gives card 7 the id 2 and card 9 the id 3.
                        int cid = monster.Cards.Add(card) + 2; 
                        card.id = cid; 
                    }
                }
            }
            catch (Exception) {
            }
            return monster;
        }
    }
}
