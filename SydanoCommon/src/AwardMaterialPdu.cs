/*
 * Builds and reads the "awardmaterial" response, which reports a resource award as hero id, map
 * id, x and y position, resource id and count. createResponsePDU copies the map id, position and
 * resource id from a MagicMaterial and takes the count from its own argument. It passes that
 * params fragment to the base response factory and rewraps the result through the action-checking
 * constructor. Each getter runs its own XPath lookup on body/params and parses the text, so reads
 * share no state and throw when an element is missing or malformed.
 */
using System;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    /// Response-only message for "awardmaterial": a resource amount given to a hero at a map
    /// position.
    /// </summary>
    public class AwardMaterialPdu : PDU
    {
        public AwardMaterialPdu(PDU msg) : base(msg.ToString())
        {
            if (this.Action != "awardmaterial")
                throw new Exception("Can't create AwardMaterial. The msg action is invalid");
        }
        public AwardMaterialPdu(string msg) : base(msg)
        {
            if (this.Action != "awardmaterial")
                throw new Exception("Can't create AwardMaterial. The msg action is invalid");
        }
        public static AwardMaterialPdu createResponsePDU(string userGuid, 
            ErrorCode retCode, string retMsg, long heroid, MagicMaterial mm, int num)
        {
            // Only mapid is converted to text and escaped; heroid, xpos, ypos, resid and num are
            // concatenated as numbers. This class has no request factory, so it builds messages
            // only as responses; the string constructor parses received text.
            string attachInfo = "<heroid>" + heroid + "</heroid>" + 
                "<mapid>" + SecurityElement.Escape(Convert.ToString(mm.mapid)) + "</mapid>" +
                "<xpos>" + mm.xpos + "</xpos>" + "<ypos>" + mm.ypos + "</ypos>" +
                "<resid>" + mm.resid + "</resid>" + "<num>" + num + "</num>";
            PDU msg = PDU.createResponsePDU(userGuid, "awardmaterial", retCode, retMsg, attachInfo);
            return new AwardMaterialPdu(msg);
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
                // Text beyond int range throws OverflowException, and non-numeric text throws
                // FormatException.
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
        public long HeroId
        {
            get
            {
                System.Xml.XmlNode heroid = this.domBody.SelectSingleNode("body/params/heroid");
                return long.Parse(heroid.InnerText);
            }
        }
        public int ResId
        {
            get
            {
                System.Xml.XmlNode id = this.domBody.SelectSingleNode("body/params/resid");
                return int.Parse(id.InnerText);
            }
        }
        public int ResNum
        {
            get
            {
                System.Xml.XmlNode num = this.domBody.SelectSingleNode("body/params/num");
                // Throws FormatException if num is missing text or non-numeric.
                return int.Parse(num.InnerText);
            }
        }
    }
}
