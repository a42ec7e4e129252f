/*
 * Carries an order to join a combat. The request and response factories write the same ten
 * parameter elements: combat id, ip, port, map, hero, sponsor, target, type, attack flag and must
 * flag. The response adds a return code and message through the base factory. Each property looks
 * up one element under body/params and parses it again on every access. Both constructors accept
 * only the "involvecombat" action and throw for any other.
 */
using System;
using System.Security;

namespace Sydano.Common
{
    public class InvolveCombatPdu : PDU
    {
        public InvolveCombatPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "involvecombat")
                throw new Exception("Can't create InvolveCombat. The msg action is invalid");
        }
        public InvolveCombatPdu(string msg)
            : base(msg)
        {
            if (this.Action != "involvecombat")
                throw new Exception("Can't create InvolveCombat. The msg action is invalid");
        }
        public static InvolveCombatPdu createRequestPDU(string userGuid, string combatid, string ip, int port, 
            string mapId, long heroid, string sponsorName, string targetName, CombatType ct, bool isAttacker, bool mustJoin)
        {
            // Numbers are appended without escaping, since their text holds no markup. Bools go
            // through bool.ToString as "True" or "False", which bool.Parse in isAttacker and Must
            // reads back.
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>" + "<ip>" + SecurityElement.Escape(ip) + "</ip>" + "<port>" +
                port + "</port>" + "<mapid>" + SecurityElement.Escape(mapId) + "</mapid>" +
                "<heroid>" + heroid + "</heroid>" + "<sponsor>" + SecurityElement.Escape(sponsorName) + "</sponsor>" +
                "<target>" + SecurityElement.Escape(targetName) + "</target>" + "<type>" + (int)ct +  "</type>" +
                "<isattack>" + isAttacker + "</isattack>" + "<must>" + mustJoin + "</must>";
            PDU msg = PDU.createRequestPDU(userGuid, "involvecombat", attachInfo);
            return new InvolveCombatPdu(msg);
        }
        /// <summary>
        /// The element layout matches the request exactly, so the same properties read either
        /// direction. Only the return code and message differ, and the base response factory adds
        /// those.
        /// </summary>
        public static InvolveCombatPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, string combatid,
            string ip, int port, string mapId, long heroid, string sponsorName, string targetName, CombatType ct, 
            bool isAttacker, bool mustJoin)
        {
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>" + "<ip>" + SecurityElement.Escape(ip) + "</ip>" + "<port>" + 
                port + "</port>" + "<mapid>" + SecurityElement.Escape(mapId) + "</mapid>" +
                "<heroid>" + heroid + "</heroid>" + "<sponsor>" + SecurityElement.Escape(sponsorName) + "</sponsor>" +
                "<target>" + SecurityElement.Escape(targetName) + "</target>" + "<type>" + (int)ct + "</type>" +
                "<isattack>" + isAttacker + "</isattack>" + "<must>" + mustJoin + "</must>";
            PDU msg = PDU.createResponsePDU(userGuid, "involvecombat", ret, retmsg, attachInfo);
            return new InvolveCombatPdu(msg);
        }

        public string MapId
        {
            get
            {
                System.Xml.XmlNode mapid = this.domBody.SelectSingleNode("body/params/mapid");
                // The XML parser undoes SecurityElement.Escape, so text such as "A&B" comes back
                // as it was passed to the factory.
                return mapid.InnerText;
            }
        }
        public long HeroId
        {
            get
            {
                System.Xml.XmlNode heroid = this.domBody.SelectSingleNode("body/params/heroid");
                // long.Parse throws FormatException on non-numeric text and OverflowException on
                // values outside the long range.
                return long.Parse(heroid.InnerText);
            }
        }
        public bool isAttacker
        {
            get
            {
                System.Xml.XmlNode isattacker = this.domBody.SelectSingleNode("body/params/isattack");
                // bool.Parse ignores case, so "True" from the factories parses; "1" or "yes" throw
                // FormatException.
                return bool.Parse(isattacker.InnerText);
            }
        }
        public string Sponsor
        {
            get
            {
                System.Xml.XmlNode sponsor = this.domBody.SelectSingleNode("body/params/sponsor");
                // The sponsor name comes back unescaped, exactly as given to the factory.
                return sponsor.InnerText;
            }
        }
        public string Target
        {
            get
            {
                System.Xml.XmlNode target = this.domBody.SelectSingleNode("body/params/target");
                return target.InnerText;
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
        public string Ip
        {
            get
            {
                System.Xml.XmlNode Ip = this.domBody.SelectSingleNode("body/params/ip");
                return Ip.InnerText;
            }
        }
        public int Port
        {
            get
            {
                System.Xml.XmlNode port = this.domBody.SelectSingleNode("body/params/port");
                // The port is not range-checked, so any int the sender wrote is returned as is.
                return int.Parse(port.InnerText);
            }
        }
        public CombatType Type
        {
            get
            {
                System.Xml.XmlNode type = this.domBody.SelectSingleNode("body/params/type");
                // The type was written as its integer value; an unknown integer casts to a
                // CombatType with no named member instead of failing.
                return (CombatType)int.Parse(type.InnerText);
            }
        }
        public bool Must
        {
            get
            {
                System.Xml.XmlNode must = this.domBody.SelectSingleNode("body/params/must");
                // Reads the flag written from the mustJoin argument, with the same parsing rules
                // as isAttacker.
                return bool.Parse(must.InnerText);
            }
        }
       

    }
}
