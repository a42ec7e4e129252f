/*
 * Builds and reads "buildcity" messages. A request names a map, an x/y position, a hero and a
 * count; a response repeats those and adds a city id and a race id. The factories assemble the
 * params fragment as text, hand it to the PDU factories and wrap the result, whose constructors
 * reject any other action. Getters read each element by XPath. CityId and RaceId check the base
 * isResponse flag first, because only responses carry those elements.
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
    ///         <mapid></mapid>
    ///         <xpos></xpos>
    ///         <ypos></ypos>
    ///         <heroid></heroid>
    ///         <count></count>
    ///     </params>
    ///  </body>
    ///  
    ///  
    ///<body>
    ///     <params>
    ///         <cityid></cityid>
    ///         <raceid></raceid>
    ///         <mapid></mapid>
    ///         <xpos></xpos>
    ///         <ypos></ypos>
    ///         <heroid></heroid>
    ///         <count></count>       
    ///     </params>
    ///  </body>
    /// </summary>
    public class BuildCityPdu : PDU
    {
        public BuildCityPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "buildcity")
                throw (new System.Exception("Can't create BuildCity. The msg action is invalid"));
        }

        public BuildCityPdu(string msg)
            : base(msg)
        {
            if (this.Action != "buildcity")
                throw (new System.Exception("Can't create BuildCity. The msg action is invalid"));
        }


        public static BuildCityPdu createRequestPDU(string userGuid, string mapid, int xpos, int ypos, long heroid, int count)
        {
            // Numbers are concatenated in their default string form, so an xpos of -3 becomes
            // "<xpos>-3</xpos>" and is read back by Int32.Parse; mapid is escaped because it is
            // the only free-text value.
            String bodyparams = "<mapid>" + SecurityElement.Escape(mapid) + "</mapid><xpos>" + xpos + "</xpos><ypos>" + ypos + "</ypos><heroid>" + heroid + "</heroid><count>" + count + "</count>";
            PDU pdu = PDU.createRequestPDU(userGuid, "buildcity", bodyparams);
            return new BuildCityPdu(pdu);
        }

        public static BuildCityPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, int cityid, int raceid, string mapid, int xpos, int ypos, long heroid, int count)
        {
            // The response body carries cityid and raceid first, then the request's five fields,
            // so every getter in this class can read a response.
            String bodyparams = ("<cityid>" + cityid + "</cityid><raceid>" + raceid + "</raceid><mapid>" + SecurityElement.Escape(mapid) + "</mapid><xpos>" + xpos + "</xpos><ypos>" + ypos + "</ypos><heroid>" + heroid + "</heroid><count>" + count + "</count>");
            PDU pdu = PDU.createResponsePDU(userGuid, "buildcity", ret, retmsg, bodyparams);
            return new BuildCityPdu(pdu);
        }

        public string MapId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/mapid");
                return node.InnerText;
            }
        }

        public int XPos
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/xpos");
                // Int32.Parse throws FormatException for non-numeric text and OverflowException
                // for values outside the int range; no default is substituted.
                return Int32.Parse(node.InnerText);
            }
        }

        public int YPos
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/ypos");
                return Int32.Parse(node.InnerText);
            }
        }

        public long HeroId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/heroid");
                return Int64.Parse(node.InnerText);
            }
        }

        public int CityId
        {
            get
            {
                // A request has no cityid element, so the getter throws NotImplementedException
                // instead of reading; check the message direction before calling CityId or RaceId.
                if (isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/cityid");
                    return Int32.Parse(node.InnerText);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public int RaceId
        {
            get
            {
                if (isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/raceid");
                    return Int32.Parse(node.InnerText);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public int Count
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/count");
                return Int32.Parse(node.InnerText);
            }
        }
    }
}
