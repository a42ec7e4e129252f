/*
 * Wraps the combatsessionready message, whose body carries a combat id, a hero id and a hero type.
 * The factories build the params XML and pass it to PDU's request or response builder. The
 * constructors reject any PDU with another action, and the properties read the three values back
 * from the parsed body.
 */
using System;
using System.Xml;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    ///  <body>
    ///     <params>
    ///         <combatid></combatid>
    ///         <heroid></heroid>
    ///         <herotype></herotype>
    ///     </params>
    ///  </body>
    /// </summary>
    public class CombatSessionReadyPdu : PDU
    {
        /// <summary>
        /// Action must be "combatsessionready". Request and response have the same body.
        /// </summary>
        public CombatSessionReadyPdu(PDU msg)
            : base(msg.ToString())
        {
            // Re-parses the text of msg, then throws a plain Exception if the action differs.
            if (this.Action != "combatsessionready")
                throw (new System.Exception("Can't create CombatSessionReady. The msg action is invalid"));
        }

        public CombatSessionReadyPdu(string msg)
            : base(msg)
        {
            if (this.Action != "combatsessionready")
                throw (new System.Exception("Can't create CombatSessionReady. The msg action is invalid"));
        }

        /// <summary>
        /// Combat id is escaped because it is a string id; hero id and type are numeric.
        /// </summary>
        public static CombatSessionReadyPdu createRequestPDU(string userGuid, string combatid, long heroid, CombatHeroType cht)
        {
            // Combat id "c<1", hero 42 and a type whose value is 3 give
            // "<combatid>c&lt;1</combatid><heroid>42</heroid><herotype>3</herotype>".
            String bodyparams = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid><heroid>" + heroid + "</heroid><herotype>" + ((int)cht) + "</herotype>";
            PDU pdu = PDU.createRequestPDU(userGuid, "combatsessionready", bodyparams);
            return new CombatSessionReadyPdu(pdu);
        }

        public static CombatSessionReadyPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, string combatid, long heroid, CombatHeroType cht)
        {
            // Same params as the request, so the same properties read both directions; ret and
            // retmsg go to PDU's builder.
            String bodyparams = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid><heroid>" + heroid + "</heroid><herotype>" + ((int)cht) + "</herotype>";
            PDU pdu = PDU.createResponsePDU(userGuid, "combatsessionready", ret, retmsg, bodyparams);
            return new CombatSessionReadyPdu(pdu);
        }

        public string CombatId
        {
            get
            {
                // InnerText undoes the escaping, so "c&lt;1" reads back as "c<1"; a missing node
                // throws NullReferenceException.
                XmlNode node = domBody.SelectSingleNode("body/params/combatid");
                return node.InnerText;
            }
        }

        public long HeroId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/heroid");
                // Throws FormatException if the text is not a whole number.
                return Int64.Parse(node.InnerText);
            }
        }

        public CombatHeroType HeroType
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/herotype");
                // An unknown integer casts to an undefined CombatHeroType without error.
                return (CombatHeroType)Int32.Parse(node.InnerText);
            }
        }
    }
}
