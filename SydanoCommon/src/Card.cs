/*
 * Represents one game card: per-instance fields (id, hero, armed slot) plus shared attributes
 * looked up by cardId in the card-type XML held in CommonGlobals. A card is built either from a
 * server XML string, which reads the instance fields first, or from a bare cardId. Both paths end
 * in InitByCardId, which fills name, type, cost, cd and the cmds fragment, then parses that
 * fragment into Command objects. ToString writes the card back out as XML, and UpdateForOwner
 * posts id, heroId and armed to the server. combatCardType classifies the card from its first
 * command.
 */
using System;
using System.Collections;
using System.Security;
using System.Xml;

namespace Sydano.Common
{
	public class Card
	{
        // 每张卡各自有其uniqueId，相同的card可以有不同的uniqueId，对应着同一种类型的卡的不同卡牌，作用于通信,uniqueId包含在cardXmlString中
        public int id;
        public int cardId; // 同一种类型的卡的共有属性，在此为相同的cardId, 只有当从网络初始化或者生产实体卡牌时，cardId会被附上
        public string ownerId; // 为空时，为怪物ackBack，需要继续设定，不为空时，是人物身上的
        public long heroId;		//归谁所有,主要用于服务器端区别
        public int armed; // 是否装备在某个hero身上，armed=0代表在bag中，   armed=1在hand，   armed=2，在面板中（部分card才有此状况）
        //----------------------------
        public string name;
        public string desc;
        //----------------------------
        public CardType cardType; 

        public int levelInternal;
        public int piecesNeeds;
		//----------
		public ArrayList arrayCommands = new ArrayList();
		//----------
        private string cmds;
        public int cd; // 卡片固有的充能cd
        public int turnsOfNotUse; // 卡片使用后的积累时间: -1,0,1,2,..
		public int cost;

        // 发送至服务器，让server帮忙取管理着内存数据
        public bool UpdateForOwner()
        {
            string url = CommonGlobals.serverRouter.updateCardRep_Url;
            string postData;
            postData = "cardid=" + id + "&heroid=" + heroId + "&armed=" + armed;
            string ret = Utils.PostWebRequest(url, postData, CommonGlobals.commKey, CommonGlobals.token);

            // Any response containing "invalid" or "error" anywhere counts as failure; every other
            // response text, including an empty one, returns true.
            if (ret.Contains("invalid") || ret.Contains("error"))
            {
                Utils.WriteLog("UpdateForRep returns " + ret, LogLevel.Error);
                return false;
            }
            return true;
        }

        public Card()
        {
            
        }
        // 从服务器返回的描述卡的xmlString中初始化
        public Card(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            id = int.Parse(doc.SelectSingleNode("/card/id").InnerText);
			ownerId = doc.SelectSingleNode("/card/ownerid").InnerText;
            heroId = long.Parse(doc.SelectSingleNode("/card/heroid").InnerText);
            armed = int.Parse(doc.SelectSingleNode("/card/armed").InnerText);
            // cardId is read last because it drives InitByCardId, which sets name, desc, type and
            // the other shared attributes from the card-type table rather than from this XML.
            cardId= int.Parse(doc.SelectSingleNode("/card/cardid").InnerText);
            InitByCardId(cardId);
        }

        public Card(int cid)
        {
            cardId = cid;
        	this.ownerId = "";
            InitByCardId(cid);
        }

        protected void InitByCardId(int cid)
        {
            // 获取对应的card的属性  name,desc,levelInternal,
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(CommonGlobals.xmlCardType);
			// The XPath matches the id attribute, e.g. cid=7 selects cardtype/card[@id=7]. If
			// nothing matches, the method logs and returns, leaving the shared fields and
			// arrayCommands untouched.
			XmlNode node = doc.SelectSingleNode("cardtype/card[@id=" + cid + "]");
            if ( null == node )
            {
			    Utils.WriteLog("InitByCardId failed with cid=" + cid, LogLevel.Error);
			    return;
            }

			name = node.SelectSingleNode("name").InnerText;
			desc = node.SelectSingleNode("description").InnerText;
            cardType = (CardType)int.Parse(node.SelectSingleNode("type").InnerText);
			levelInternal = int.Parse(node.SelectSingleNode("level").InnerText);
			piecesNeeds = int.Parse(node.SelectSingleNode("pieces").InnerText);
			// OuterXml keeps the enclosing cmds element, so the stored string is a whole document
			// that InitCommands can load and ToString can append verbatim.
			cmds = node.SelectSingleNode("cmds").OuterXml;
            cd = int.Parse(node.SelectSingleNode("cd").InnerText);
			cost = int.Parse(node.SelectSingleNode("cost").InnerText);
            // turnsOfNotUse starts equal to cd, while Execute later resets it to -1.
            turnsOfNotUse = cd;   // CD为负时并不表示不能使用

			//parse command
			InitCommands();
		}
		public override string ToString()
		{
			string ret = "";
            ret += "<card>";
            ret += "<id>" + id + "</id>";
            ret += "<cardid>" + cardId + "</cardid>";
			// Only the free-text fields are escaped, so characters such as < or & cannot break the
			// produced XML; the numeric fields need no escaping.
			ret += "<ownerid>" + SecurityElement.Escape(ownerId) + "</ownerid>";
            ret += "<heroid>" + heroId + "</heroid>";
			ret += "<name>" + SecurityElement.Escape(name) + "</name>";
			ret += "<desc>" + SecurityElement.Escape(desc) + "</desc>";
            ret += "<armed>" + armed + "</armed>";
            ret += "<type>" + (int)cardType + "</type>";
			ret += "<level>" + levelInternal + "</level>";
			ret += "<pieces>" + piecesNeeds + "</pieces>";
            ret += "<cd>" + cd + "</cd>";
            ret += "<cost>" + cost + "</cost>";
			ret += cmds;
			ret += "</card>";
			return ret;
		}
        //  从xml描述文件中拿取并初始化对应的执行command
		private void InitCommands()
		{
			// Clearing first stops commands from an earlier InitByCardId call from piling up.
			arrayCommands.Clear();
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(cmds);
			XmlNodeList listCmd = doc.SelectNodes("cmds/cmd");
			foreach (XmlNode node in listCmd)
			{
				Command cmd = new Command(node.OuterXml);
				arrayCommands.Add(cmd);
			}
		}
		static Random ran = new Random();
		public static Card GetRandomCard(int rank)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(CommonGlobals.xmlCardType);
			// Rank 0 draws from every card; any other rank filters on the level element, e.g. rank
			// 2 gives cardtype/card[level=2]. The selected list must not be empty for a card to be
			// drawn.
			string xpath = (rank == 0) ? "cardtype/card" : "cardtype/card[level=" + rank + "]";
			XmlNodeList allcards = doc.SelectNodes(xpath);
			int i = ran.Next(0, allcards.Count);
			XmlNode node = allcards.Item(i);
			int cardId = int.Parse(node.SelectSingleNode("@id").Value);
			// Built through the parameterless constructor, so ownerId stays null and id, heroId
			// and armed stay 0 until the caller sets them.
			Card card = new Card();
            card.InitByCardId(cardId);
			return card;
		}
        // 判断卡是否需要目标,只需要判断arrayCmd[0]?
		public bool NeedsAnyTarget()
		{
			// Scans every command, not just the first, and returns true as soon as one targets
			// CommandTarget.Any.
			for (int i = 0; i < arrayCommands.Count; i++)
			{
				 Command cmd = (Command)arrayCommands[i];
				if (cmd.cmdTarget == CommandTarget.Any)
					return true;
			}
			return false;
		}
        // 装备时需要外面把cost给扣了
        public void Execute()
        {
            turnsOfNotUse = -1;
        }

        /// <summary>
        /// To determine the type of this card. The first command is checked.
        /// </summary>
        public CombatCardType combatCardType
        {
            get
            {
                // The order of checks matters. A Damage first command is Attack whatever its
                // target; an HP Heal is Heal; otherwise Me or Friends targets give AttrMe and any
                // other target gives AttrOthers. A card with no commands is Others.
                if (arrayCommands.Count > 0)
                {
                    Command command = (Command)arrayCommands[0];
                    if (CommandField.Damage == command.cmdField)
                        return CombatCardType.Attack;
                    if (CommandField.HP == command.cmdField && CommandEffect.Heal == command.effect)
                        return CombatCardType.Heal;
                    if (CommandTarget.Me == command.cmdTarget || CommandTarget.Friends == command.cmdTarget)
                        return CombatCardType.AttrMe;
                    return CombatCardType.AttrOthers;
                }
                return CombatCardType.Others;
            }
        }
	}
}
