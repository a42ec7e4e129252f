/*
 * Builds and reads "dig" messages for a map cell. The request holds only the map id and the x, y
 * position; the response repeats them and adds the dig result type and a count. Both factories
 * send their fragment through the base PDU factory and then through the constructor, which
 * reparses the text and insists on the "dig" action. Getters look up their element on each call,
 * so response-only fields fail on a request.
 */
using System;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    /// Message for "dig" at a map position; the response adds what was found and how much.
    /// </summary>
    public class DigPdu : PDU
    {
        public DigPdu(PDU msg) : base(msg.ToString())
        {
            if (this.Action != "dig")
                throw new Exception("Can't create DigPdu. The msg action is invalid");
        }
        public DigPdu(string msg) : base(msg)
        {
            if (this.Action != "dig")
                throw new Exception("Can't create DigPdu. The msg action is invalid");
        }
        public static DigPdu createRequestPDU(string userGuid, string mapid, int xpos, int ypos)
        {
            string attachInfo = "<mapid>" + SecurityElement.Escape(mapid) + "</mapid>" +
                "<xpos>" + xpos + "</xpos>" +
                "<ypos>" + ypos + "</ypos>";
            PDU msg = PDU.createRequestPDU(userGuid, "dig", attachInfo);
            return new DigPdu(msg);
        }
        public static DigPdu createResponsePDU(string userGuid, ErrorCode retCode, string retMsg, 
            string mapid, int xpos, int ypos, DigType dt, int num)
        {
            // The DigType is written as its underlying integer, so a member with value 3 becomes
            // "<digtype>3</digtype>", and DigId casts it back to the same member.
            string attachInfo = "<mapid>" + SecurityElement.Escape(mapid) + "</mapid>" +
                "<xpos>" + xpos + "</xpos>" + "<ypos>" + ypos + "</ypos>" + 
                "<digtype>" + (int)dt + "</digtype>" + "<num>" + num + "</num>";
            PDU msg = PDU.createResponsePDU(userGuid, "dig", retCode, retMsg, attachInfo);
            return new DigPdu(msg);
        }
        public string MapId
        {
            get
            {
                System.Xml.XmlNode mapId = this.domBody.SelectSingleNode("body/params/mapid");
                return mapId.InnerText;
            }
        }
        public int XPos
        {
            get
            {
                System.Xml.XmlNode xpos = this.domBody.SelectSingleNode("body/params/xpos");
                // Throws FormatException on non-numeric text and OverflowException outside int
                // range.
                return int.Parse(xpos.InnerText);
            }
        }
        public int YPos
        {
            get
            {
                System.Xml.XmlNode ypos = this.domBody.SelectSingleNode("body/params/ypos");
                return int.Parse(ypos.InnerText);
            }
        }
        public DigType DigId
        {
            get
            {
                // Like Num, this throws NullReferenceException on a request, which writes no
                // digtype element.
                System.Xml.XmlNode dig = this.domBody.SelectSingleNode("body/params/digtype");
                // The cast accepts any integer, even one without a named DigType member.
                return (DigType)int.Parse(dig.InnerText);
            }
        }
        public int Num
        {
            get
            {
                System.Xml.XmlNode num = this.domBody.SelectSingleNode("body/params/num");
                // Throws NullReferenceException on a request, which has no num element.
                return int.Parse(num.InnerText);
            }
        }
        
    }
}
