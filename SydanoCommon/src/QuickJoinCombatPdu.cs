/*
 * Carries the "quickjoincombat" exchange, in which a hero asks to join a combat by type, map and
 * target without naming a combat id. The request writes hero id, type, map id and target id. The
 * response writes these plus the combat id, ip and port, in a different element order. Order does
 * not matter to the getters, which select each element by name under body/params on every call.
 * CombatId, Ip and Port check isResponse first and throw NotImplementedException on a request.
 */
using System;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    /// Message for "quickjoincombat"; the request names hero, type, map and target, and the
    /// response adds the combat id and server address.
    /// </summary>
    public class QuickJoinCombatPdu : PDU
    {
        public QuickJoinCombatPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "quickjoincombat")
                throw new Exception("Can't create QuickJoinCombatPdu. The msg action is invalid");
        }
        public QuickJoinCombatPdu(string msg)
            : base(msg)
        {
            if (this.Action != "quickjoincombat")
                throw new Exception("Can't create QuickJoinCombatPdu. The msg action is invalid");
        }

        public static QuickJoinCombatPdu createRequestPDU(string userGuid, long heroid, CombatType type,
            string mapid, int targetid)
        {
            // CombatType is written as its integer value and read back by the Type cast; targetid
            // is an int here, while heroid is a long.
            string attachInfo = "<heroid>" + heroid + "</heroid>" +
                "<type>" + (int)type + "</type>" +
                "<mapid>" + SecurityElement.Escape(mapid) + "</mapid>" +
                "<targetid>" + targetid + "</targetid>";
            PDU msg = PDU.createRequestPDU(userGuid, "quickjoincombat", attachInfo);
            return new QuickJoinCombatPdu(msg);
        }
        public static QuickJoinCombatPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, 
            string combatid, string mapid, long heroid, int targetid, CombatType type, string ip, int port)
        {
            // combatid, ip and port exist only in responses; their getters guard on isResponse.
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>" +
                "<mapid>" + SecurityElement.Escape(mapid) + "</mapid>" +
                "<heroid>" + heroid + "</heroid>" +
                "<type>" + (int)type + "</type>" +
                "<targetid>" + targetid + "</targetid>" +
                "<ip>" + SecurityElement.Escape(ip) + "</ip>" +
                "<port>" + port + "</port>";
            // Passing through the constructor checks the action name again and reparses the text
            // built by the base factory.
            PDU msg = PDU.createResponsePDU(userGuid, "quickjoincombat", ret, retmsg, attachInfo);
            return new QuickJoinCombatPdu(msg);
        }
        public long HeroId
        {
            get
            {
                System.Xml.XmlNode heroid = this.domBody.SelectSingleNode("body/params/heroid");
                // Readable on both requests and responses, since both factories write heroid.
                return long.Parse(heroid.InnerText);
            }
        }
        public string MapId
        {
            get
            {
                System.Xml.XmlNode mapid = this.domBody.SelectSingleNode("body/params/mapid");
                // Returns the unescaped map id; an absent mapid element throws
                // NullReferenceException.
                return mapid.InnerText;
            }
        }
        public int TargetId
        {
            get
            {
                System.Xml.XmlNode targetid = this.domBody.SelectSingleNode("body/params/targetid");
                // targetid is parsed as int, matching the int written by both factories.
                return int.Parse(targetid.InnerText);
            }
        }
        public CombatType Type
        {
            get
            {
                System.Xml.XmlNode type = this.domBody.SelectSingleNode("body/params/type");
                // Any integer round-trips through the cast, including one with no named CombatType
                // member.
                return (CombatType)int.Parse(type.InnerText);
            }
        }
        

        public string CombatId
        {
            get
            {
                // Requests carry no combatid, so this throws instead of dereferencing a missing
                // node.
                if(isResponse)
                {
                    System.Xml.XmlNode combatid = this.domBody.SelectSingleNode("body/params/combatid");
                    return combatid.InnerText;
                }
                throw new NotImplementedException();
            }
        }
        public string Ip
        {
            get
            {
                // Same response-only guard as CombatId.
                if (isResponse)
                {
                    System.Xml.XmlNode Ip = this.domBody.SelectSingleNode("body/params/ip");
                    // InnerText reverses the escaping applied by the factory, so an address
                    // containing markup characters reads back unchanged.
                    return Ip.InnerText;
                }
                throw new NotImplementedException();
            }
        }
        public int Port
        {
            get
            {
                // Same response-only guard; port parses as int.
                if (isResponse)
                {
                    System.Xml.XmlNode port = this.domBody.SelectSingleNode("body/params/port");
                    // Throws FormatException on non-numeric text and OverflowException outside int
                    // range.
                    return int.Parse(port.InnerText);
                }
                throw new NotImplementedException();
            }
        }
    }
}
