/*
 * Carries a hero id, a hero type, an in-battle flag and a map id under action "herofight", with
 * the same four fields in requests and responses. The factories serialize the values into a params
 * fragment, pass it with the action to the PDU factories and wrap the result, whose constructor
 * checks the action. Each getter selects its element by XPath and parses the text back to its
 * original type.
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
    ///         <herotype></herotype>
    ///         <inbattle></inbattle>
    ///         <mapid></mapid>
    ///     </params>
    ///  </body>
    ///  
    ///  
    ///<body>
    ///     <params>
    ///         <heroid></heroid>
    ///         <herotype></herotype>
    ///         <inbattle></inbattle>
    ///         <mapid></mapid>
    ///     </params>
    ///  </body>
    /// </summary>
    public class HeroFightPdu : PDU
    {
        public HeroFightPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "herofight")
                throw (new System.Exception("Can't create HeroFight. The msg action is invalid"));
        }

        public HeroFightPdu(string msg)
            : base(msg)
        {
            if (this.Action != "herofight")
                throw (new System.Exception("Can't create HeroFight. The msg action is invalid"));
        }

        public static HeroFightPdu createRequestPDU(string userGuid, long heroid, CombatHeroType cht, bool IsInBattle, string mapid)
        {
            // The enum is written as its integer value and the bool as "True" or "False", which
            // are the forms the Int32 cast and Boolean.Parse in the getters expect; mapid is the
            // only free string, so it alone is escaped.
            String bodyparams = "<heroid>" + heroid + "</heroid><herotype>" + ((int)cht) + "</herotype><inbattle>" + IsInBattle + "</inbattle><mapid>" + SecurityElement.Escape(mapid) + "</mapid>";
            PDU pdu = PDU.createRequestPDU(userGuid, "herofight", bodyparams);
            return new HeroFightPdu(pdu);
        }

        public static HeroFightPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, long heroid, CombatHeroType cht, bool IsInBattle, string mapid)
        {
            String bodyparams = "<heroid>" + heroid + "</heroid><herotype>" + ((int)cht) + "</herotype><inbattle>" + IsInBattle + "</inbattle><mapid>" + SecurityElement.Escape(mapid) + "</mapid>";
            PDU pdu = PDU.createResponsePDU(userGuid, "herofight", ret, retmsg, bodyparams);
            return new HeroFightPdu(pdu);
        }

        public long HeroId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/heroid");
                return Int64.Parse(node.InnerText);
            }
        }

        public CombatHeroType HeroType
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/herotype");
                // Any integer parses and casts without error, even one that names no
                // CombatHeroType member; a missing herotype element leaves node null, and reading
                // InnerText then throws.
                return (CombatHeroType)Int32.Parse(node.InnerText);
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

        public bool isFight
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/inbattle");
                // Boolean.Parse ignores case and surrounding white space but throws
                // FormatException for any text other than true or false, such as "1".
                return Boolean.Parse(node.InnerText);
            }
        }

    }
}
