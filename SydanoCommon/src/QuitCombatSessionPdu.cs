/*
 * Asks to leave, or confirms leaving, a combat session. Both factories write the same three
 * elements (combat id, hero id and hero type), and the getters parse them back from body/params.
 * Constructors throw when the action is not "quitcombatsession".
 */
using System;
using System.Security;

namespace Sydano.Common
{
    public class QuitCombatSessionPdu : PDU
    {
        public QuitCombatSessionPdu(PDU msg) : base(msg.ToString())
        {
            if (this.Action != "quitcombatsession")
                throw new Exception("Can't create QuitCombatSession. The msg action is invalid");
        }
        public QuitCombatSessionPdu(string msg) : base(msg)
        {
            if (this.Action != "quitcombatsession")
                throw new Exception("Can't create QuitCombatSessionPdu. The msg action is invalid");
        }
        public static QuitCombatSessionPdu createRequestPDU(string userGuid, string combatid, long heroid, CombatHeroType cht)
        {
            // The hero type is stored as its integer value, e.g. a member with value 2 writes
            // <herotype>2</herotype>, and HeroType casts it back.
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>" +
                "<heroid>" + heroid + "</heroid>" + "<herotype>" + (int)cht + "</herotype>";
            PDU msg = PDU.createRequestPDU(userGuid, "quitcombatsession", attachInfo);
            return new QuitCombatSessionPdu(msg);
        }
        public static QuitCombatSessionPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg,
            string combatid, long heroid, CombatHeroType cht)
        {
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>" +
                "<heroid>" + heroid + "</heroid>" + "<herotype>" + (int)cht + "</herotype>";
            // The base response factory adds the return code and message; the parameters match the
            // request, so the same getters work on both.
            PDU msg = PDU.createResponsePDU(userGuid, "quitcombatsession", ret, retmsg, attachInfo);
            return new QuitCombatSessionPdu(msg);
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
                // A missing element throws NullReferenceException, and non-numeric text throws
                // FormatException.
                return long.Parse(heroid.InnerText);
            }
        }
        public CombatHeroType HeroType
        {
            get
            {
                System.Xml.XmlNode herotype = this.domBody.SelectSingleNode("body/params/herotype");
                // An integer outside the defined CombatHeroType members is cast without error.
                return (CombatHeroType)int.Parse(herotype.InnerText);
            }
        }
                
    }
}
