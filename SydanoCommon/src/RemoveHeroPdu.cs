/*
 * PDU with action "removehero" that names a hero id and a map id; request and response carry the
 * same two params, so MapId and HeroId read either kind.
 */
using System;
using System.Xml;

namespace Sydano.Common
{
    public class RemoveHeroPdu : PDU
    {
        public RemoveHeroPdu(PDU msg)
            : base(msg.ToString())
        {
            // Throws unless the re-parsed action is "removehero".
            if (Action != "removehero")
                throw new Exception("Can't create RemoveHeroPdu. The msg action is invalid");
        }

        public RemoveHeroPdu(string msg)
            : base(msg)
        {
            if (Action != "removehero")
                throw new Exception("Can't create RemoveHeroPdu. The msg action is invalid");
        }

        public static RemoveHeroPdu createResponsePDU(string userGuid, ErrorCode retCode,
                                             string retMsg, long heroid, string MapId)
        {
            string param;
            // E.g. heroid 7 and map "m2" give "<heroid>7</heroid><mapid>m2</mapid>"; MapId is
            // inserted without escaping.
            param = "<heroid>" + heroid + "</heroid><mapid>" + MapId + "</mapid>";

            // retCode and retMsg are placed in the shared body by PDU.createResponsePDU, where
            // RetCode and RetMsg read them.
            PDU pdu = PDU.createResponsePDU(userGuid, "removehero", retCode, retMsg, param);

            return new RemoveHeroPdu(pdu);
        }

        public static RemoveHeroPdu createRequestPDU(string userGuid, long heroid, string MapId)
        {
            string param;
            param = "<heroid>" + heroid + "</heroid><mapid>" + MapId + "</mapid>";

            PDU pdu = PDU.createRequestPDU(userGuid, "removehero", param);

            return new RemoveHeroPdu(pdu);
        }

        public string MapId
        {
            get
            {
                XmlNode tempNode = domBody.SelectSingleNode("body/params/mapid");
                return tempNode.InnerText;
            }
        }

        public long HeroId
        {
            get
            {
                XmlNode tempNode = domBody.SelectSingleNode("body/params/heroid");
                // Parsed as long; a missing heroid element throws NullReferenceException, a
                // non-numeric one FormatException.
                return long.Parse(tempNode.InnerText);
            }
        }
    }
}
