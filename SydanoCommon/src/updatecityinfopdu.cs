/*
 * Carries a single change to a city field under action "updatecityinfo": the city id, a field name
 * and the new value as text, in the same shape for request and response. The factories build that
 * fragment, pass it to the generic PDU factories and wrap the result, and the getters read each
 * element back by XPath.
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
    ///         <cityid></cityid>
    ///         <field></field>
    ///         <value></value>
    ///     </params>
    ///  </body>
    ///  
    ///  
    ///<body>
    ///     <params>
    ///         <cityid></cityid>
    ///         <field></field>
    ///         <value></value>
    ///     </params>
    ///  </body>
    /// </summary>
    public class UpdateCityInfoPdu : PDU
    {
        public UpdateCityInfoPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "updatecityinfo")
                throw (new System.Exception("Can't create UpdateCityInfo. The msg action is invalid"));
        }

        public UpdateCityInfoPdu(string msg)
            : base(msg)
        {
            if (this.Action != "updatecityinfo")
                throw (new System.Exception("Can't create UpdateCityInfo. The msg action is invalid"));
        }

        public static UpdateCityInfoPdu createRequestPDU(string userGuid, int cityId, string field, string val)
        {
            // field and val are escaped, so any string survives the round trip; a val of "5&6" is
            // written as "5&amp;6" and Value returns "5&6".
            String bodyparams = "<cityid>" + cityId + "</cityid><field>" + SecurityElement.Escape(field) + "</field><value>" + SecurityElement.Escape(val) + "</value>";
            PDU pdu = PDU.createRequestPDU(userGuid, "updatecityinfo", bodyparams);
            return new UpdateCityInfoPdu(pdu);
        }

        public static UpdateCityInfoPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, int cityId, string field, string val)
        {
            String bodyparams = "<cityid>" + cityId + "</cityid><field>" + SecurityElement.Escape(field) + "</field><value>" + SecurityElement.Escape(val) + "</value>";
            PDU pdu = PDU.createResponsePDU(userGuid, "updatecityinfo", ret, retmsg, bodyparams);
            return new UpdateCityInfoPdu(pdu);
        }

        public string Field
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/field");
                return node.InnerText;
            }
        }

        public int CityId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/cityid");
                // Int32.Parse throws when cityid holds non-numeric text or a value outside the int
                // range.
                return Int32.Parse(node.InnerText);
            }
        }

        public string Value
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/value");
                // The value is returned as raw text, and any conversion to the field's type is
                // left to the caller; this class does not check field names.
                return node.InnerText;
            }
        }

    }
}
