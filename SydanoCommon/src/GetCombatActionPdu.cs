/*
 * Carries the "getcombataction" exchange for one combatant in a combat. Requests identify the
 * combat, hero id and hero type; responses repeat these and add the card id and target key. Both
 * factories build a params fragment, pass it to the base factory and rewrap the result through the
 * action-checking constructor. CardId and TargetKey consult the isResponse flag first, so reading
 * them on a request throws NotImplementedException instead of failing on a missing node.
 */
using System;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    /// Message for "getcombataction"; only the response carries the chosen cardid and targetkey.
    /// </summary>
    public class GetCombatActionPdu : PDU
    {
        public GetCombatActionPdu(PDU msg) : base(msg.ToString())
        {
            if (this.Action != "getcombataction")
                throw new Exception("Can't create GetCombatActionPdu. The msg action is invalid");
        }
        public GetCombatActionPdu(string msg) : base(msg)
        {
            if (this.Action != "getcombataction")
                throw new Exception("Can't create GetCombatActionPdu. The msg action is invalid");
        }
        public static GetCombatActionPdu createRequestPDU(string userGuid, string combatid, long heroid, CombatHeroType cht)
        {
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>" +
                "<heroid>" + heroid + "</heroid>" + "<herotype>" + (int)cht + "</herotype>";
            PDU msg = PDU.createRequestPDU(userGuid, "getcombataction", attachInfo);
            return new GetCombatActionPdu(msg);
        }
        public static GetCombatActionPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, 
            string combatid, long heroid, CombatHeroType cht, int cardid, string targetkey)
        {
            // cardid is written raw and targetkey is escaped. The herotype closing tag and the
            // cardid opening tag sit in one literal, so any edit to this line must keep the
            // element nesting intact.
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>" +
                "<heroid>" + heroid + "</heroid>" + "<herotype>" + (int)cht + 
                "</herotype><cardid>" + cardid + "</cardid><targetkey>" + SecurityElement.Escape(targetkey) + "</targetkey>";
            PDU msg = PDU.createResponsePDU(userGuid, "getcombataction", ret, retmsg, attachInfo);
            return new GetCombatActionPdu(msg);
        }
        /// <summary>
        /// Exposes the base isResponse flag so callers can check before reading response-only fields.
        /// </summary>
        public new bool isResponse
        {
            get
            {
                // The new modifier hides the base member rather than overriding it, so code
                // holding this object as a PDU reads base.isResponse directly; both return the
                // same value here.
                return base.isResponse;
            }
        }
        public string CombatId
        {
            get
            {
                System.Xml.XmlNode combatid = this.domBody.SelectSingleNode("body/params/combatid");
                return combatid.InnerText;
            }
        }
        public long HeroId
        {
            get
            {
                System.Xml.XmlNode heroid = this.domBody.SelectSingleNode("body/params/heroid");
                // Parsed as long, matching the long heroid written by both factories.
                return long.Parse(heroid.InnerText);
            }
        }
        public CombatHeroType HeroType
        {
            get
            {
                System.Xml.XmlNode herotype = this.domBody.SelectSingleNode("body/params/herotype");
                // The cast accepts any integer, so a herotype with no named CombatHeroType member
                // comes back as that raw number.
                return (CombatHeroType)int.Parse(herotype.InnerText);
            }
        }
        public int CardId
        {
            get
            {
                // Request messages lack cardid, so this throws rather than dereferencing a missing
                // node.
                if( isResponse )
                {
                    System.Xml.XmlNode cardid = this.domBody.SelectSingleNode("body/params/cardid");
                    return int.Parse(cardid.InnerText);
                } else {
                    throw new NotImplementedException();
                }
            }
        }
        public string TargetKey
        {
            get
            {
                // Same guard as CardId: targetkey exists only in responses.
                if (isResponse)
                {
                    System.Xml.XmlNode targetkey = this.domBody.SelectSingleNode("body/params/targetkey");
                    return targetkey.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

    }
}
