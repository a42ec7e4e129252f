/*
 * Wraps the message that sets up a combat session. A static factory serializes a combat id, hero
 * key, role and card list into XML, and the properties read those values back out of the parsed
 * body under body/params. Both constructors reparse text and reject any action other than
 * "initcombatsession", so the factory's own result is checked on the way back in.
 */
using System;
using System.Collections;
using System.Security;

namespace Sydano.Common
{
    public class InitCombatSessionPdu : PDU
    {
        public InitCombatSessionPdu(PDU msg)
            : base(msg.ToString())
        {
            // Construction throws a plain Exception rather than returning, so wrapping a PDU of
            // another action fails at this point.
            if (this.Action != "initcombatsession")
                throw new Exception("Can't create InitCombatSessionPdu. The msg action is invalid");
        }
        public InitCombatSessionPdu(string msg)
            : base(msg)
        {
            if (this.Action != "initcombatsession")
                throw new Exception("Can't create InitCombatSessionPdu. The msg action is invalid");
        }
        public static InitCombatSessionPdu createResponsePDU(string userGuid, ErrorCode rtcode, string msg,
            string combatId, string herokey, CombatRole cr, ArrayList arrayCards)
        {
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatId) + "</combatid>" +
                "<herokey>" + SecurityElement.Escape(herokey) + "</herokey>" +
                "<role>" + (int)cr + "</role>";
            attachInfo += "<cards>";
            // Every list element must be a Card; any other type throws InvalidCastException at the
            // cast below. An empty list still writes an empty cards element.
            for (int i = 0; i < arrayCards.Count; i++)
            {
                Card card = (Card)arrayCards[i];
                attachInfo += "<card><id>" + card.id + "</id><cardid>" + card.cardId + "</cardid></card>";
            }
            attachInfo += "</cards>";

                PDU sydanoMsg = PDU.createResponsePDU(userGuid, "initcombatsession", rtcode, msg, attachInfo);
                // The built PDU is turned back into text and parsed again by the constructor, so
                // the returned object reads its values from XML, not from these arguments.
                return new InitCombatSessionPdu(sydanoMsg);
        }
        public string CombatId
        {
            get
            {
                System.Xml.XmlNode combatId = this.domBody.SelectSingleNode("body/params/combatid");
                // A missing combatid element makes SelectSingleNode return null, and InnerText
                // then throws NullReferenceException; the other getters behave the same way.
                return combatId.InnerText;
            }
        }
        public string HeroKey
        {
            get
            {
                System.Xml.XmlNode heroKey = this.domBody.SelectSingleNode("body/params/herokey");
                return heroKey.InnerText;
            }
        }
        public CombatRole Role
        {
            get
            {
                System.Xml.XmlNode role = this.domBody.SelectSingleNode("body/params/role");
                // An integer with no matching CombatRole member is cast without error; non-numeric
                // text throws FormatException.
                return (CombatRole)int.Parse(role.InnerText);
            }
        }
        public ArrayList BoardCards
        {
            get
            {
                // The hero id is the second underscore-separated segment of the hero key, e.g.
                // "h_42_x" gives 42. A key without an underscore throws IndexOutOfRangeException.
                string[] keyItems = HeroKey.Split('_');
                long heroId = long.Parse(keyItems[1]);
                ArrayList ar = new ArrayList();
                System.Xml.XmlNodeList cardsNode = this.domBody.SelectNodes("body/params/cards/card");
                // Each access builds new Card objects, so nothing is cached. Every card is marked
                // armed and given this message's UserGuid as owner.
                foreach (System.Xml.XmlNode cardNode in cardsNode)
                {
                    int cardId = int.Parse(cardNode.SelectSingleNode("cardid").InnerText);
                    int id = int.Parse(cardNode.SelectSingleNode("id").InnerText);
                    string str = "<card>";
                    str += "<id>" + id + "</id>";
                    str += "<ownerid>" + SecurityElement.Escape(this.UserGuid) + "</ownerid>";
                    str += "<heroid>" + heroId + "</heroid>";
                    str += "<armed>1</armed>";
                    str += "<cardid>" + cardId + "</cardid>";
                    str += "</card>";
                    Card c = new Card(str);
                    ar.Add(c);
                }
                return ar;
            }
        }
    }
}
