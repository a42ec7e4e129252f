/*
 * PDU with action "updateposition" carrying a hero id, a map id and an x/y position. It has the
 * same params layout as MoveHeroPdu but a different action, so each class accepts only its own
 * messages; the getters read either requests or responses.
 */
using System;
using System.Xml;

namespace Sydano.Common
{
	public class UpdatePositionPdu : PDU
	{
        public UpdatePositionPdu(PDU msg):base(msg.ToString())
        {
            // Throws unless the re-parsed action is "updateposition", e.g. a movehero message with
            // identical params is rejected.
            if(Action != "updateposition") 
                throw new Exception("Can't create UpdatePosition. The msg action is invalid");
        }

        public UpdatePositionPdu(string msg):base(msg)
        {
            if(Action != "updateposition") 
                throw new Exception("Can't create UpdatePosition. The msg action is invalid");
        }

        public static UpdatePositionPdu createResponsePDU(string userGuid, ErrorCode retCode, 
                                             string retMsg, long heroid, string toMapId, 
                                             int toXPos, int toYPos)
        {
            string   param;
            // E.g. heroid 7 to map "m2" at 3, 4 gives
            // "<heroid>7</heroid><mapid>m2</mapid><xpos>3</xpos><ypos>4</ypos>".
            param   = "<heroid>" +  heroid + "</heroid><mapid>" + toMapId + "</mapid><xpos>" + toXPos + "</xpos><ypos>" + toYPos + "</ypos>";
            
            PDU pdu = PDU.createResponsePDU(userGuid, "updateposition", retCode, retMsg, param);

            return new UpdatePositionPdu(pdu);
        }

        public static UpdatePositionPdu createRequestPDU(string userGuid, long heroid, string MapId, int XPos, int YPos)
        {
            string   param;
            param   = "<heroid>" +  heroid + "</heroid><mapid>" + MapId + "</mapid><xpos>" + XPos + "</xpos><ypos>" + YPos + "</ypos>";
            
            // The request is signed with CommonGlobals.commKey inside PDU.createRequestPDU and
            // then re-parsed into this typed wrapper.
            PDU pdu = PDU.createRequestPDU(userGuid, "updateposition", param);

            return new UpdatePositionPdu(pdu);
        }

        public string MapId
        {
            get
            {
                XmlNode tempNode = domBody.SelectSingleNode("body/params/mapid");
                return tempNode.InnerText;
            }
        }

        public int XPos
        {
            get
            {
                XmlNode tempNode = domBody.SelectSingleNode("body/params/xpos");
                // XPos and YPos re-parse the body text on each read; a non-integer value throws
                // FormatException.
                return int.Parse(tempNode.InnerText);
            }
        }

        public int YPos
        {
            get
            {
                XmlNode tempNode = domBody.SelectSingleNode("body/params/ypos");
                return int.Parse(tempNode.InnerText);
            }
        }

        public long HeroId
        {
            get
            {
                XmlNode heroidnode = domBody.SelectSingleNode("body/params/heroid");
                return long.Parse(heroidnode.InnerText);
            }
        }
	}
}
