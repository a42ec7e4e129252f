/*
 * Models the "createcombatsession" exchange. The request names a hero, a CombatType, a map and a
 * target id; the response returns the same fields plus a combat id, an ip and a port. The static
 * factories build the params text, pass it with the action to the generic PDU factories, and wrap
 * the result so the constructors confirm the action. Getters for shared fields work in both
 * directions. CombatId, Ip and Port check isResponse and throw NotImplementedException on
 * requests, and IsResponse exposes that flag so callers can choose.
 */
using System;
using System.Xml;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    /// 
    ///  <body>
    ///     <params>
    ///         <heroid></heroid>
    ///         <type></type>
    ///         <mapid></mapid>
    ///         <targetid></targetid>
    ///     </params>
    ///  </body>
    ///  
    ///  
    ///<body>
    ///     <params>
    ///         <combatid></combatid>
    ///         <mapid></mapid>
    ///         <heroid></heroid>
    ///         <type></type>
    ///         <targetid></targetid>
    ///         <ip></ip>
    ///         <port></port>
    ///     </params>
    ///  </body>
    /// </summary>
    public class CreateCombatSessionPdu : PDU
    {
        public CreateCombatSessionPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "createcombatsession")
                throw (new System.Exception("Can't create CreateCombatSession. The msg action is invalid"));
        }

        public CreateCombatSessionPdu(string msg)
            : base(msg)
        {
            if (this.Action != "createcombatsession")
                throw (new System.Exception("Can't create CreateCombatSession. The msg action is invalid"));
        }

        public static CreateCombatSessionPdu createRequestPDU(string userGuid, long heroid, CombatType type, string mapid, int targetid)
        {
            // Type is written as its integer value and read back through the Type getter's Int32
            // cast; mapid is escaped because it is text, while the numeric fields need no
            // escaping.
            String bodyparams = "<heroid>" + heroid + "</heroid><type>" + ((int)type) + "</type><mapid>" + SecurityElement.Escape(mapid) + "</mapid><targetid>" + targetid + "</targetid>";
            PDU pdu = PDU.createRequestPDU(userGuid, "createcombatsession", bodyparams);
            return new CreateCombatSessionPdu(pdu);
        }

        public static CreateCombatSessionPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, string combatid, string mapid, long heroid, long targetid, CombatType type, string ip, int port)
        {
            // The three text fields, combatid, mapid and ip, are each escaped, and port and the
            // ids are plain numbers. The element order differs from the request's, but the XPath
            // lookups in the getters do not depend on order.
            String bodyparams = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid><mapid>" + SecurityElement.Escape(mapid) + "</mapid><heroid>" + heroid + "</heroid><type>" + ((int)type) + "</type><targetid>" + targetid + "</targetid><ip>" + SecurityElement.Escape(ip) + "</ip><port>" + port + "</port>";
            PDU pdu = PDU.createResponsePDU(userGuid, "createcombatsession", ret, retmsg, bodyparams);
            return new CreateCombatSessionPdu(pdu);
        }

        public long HeroId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/heroid");
                return Int64.Parse(node.InnerText);
            }
        }

        public string MapId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/mapid");
                return node.InnerText;
            }
        }

        public int TargetId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/targetid");
                // Int32.Parse accepts only values in the int range; a larger number in targetid
                // throws OverflowException.
                return Int32.Parse(node.InnerText);
            }
        }

        public CombatType Type
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/type");
                return (CombatType)Int32.Parse(node.InnerText);
            }
        }

        public string CombatId
        {
            get
            {
                if (isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/combatid");
                    return node.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public string Ip
        {
            get
            {
                // Only a response has an ip element; on a request this getter throws rather than
                // returning null, so callers should check IsResponse first.
                if (isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/ip");
                    return node.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public int Port
        {
            get
            {
                if (isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/port");
                    return Int32.Parse(node.InnerText);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Public view of the base class's isResponse flag, which lets callers decide whether
        /// CombatId, Ip and Port may be read.
        /// </summary>
        public bool IsResponse
        {
            get
            {
                return isResponse;
            }
        }

    }
}
