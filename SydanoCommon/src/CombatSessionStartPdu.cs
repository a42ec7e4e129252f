/*
 * Wraps a PDU whose action is "combatsessionstart" and whose params carry one combatid, in the
 * same shape for requests and responses. The static factories build the body fragment, hand it
 * with the action name to the generic PDU factories, and wrap the result through the PDU
 * constructor, which rejects any other action. CombatId reads the value back by XPath.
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
    ///         <combatid></combatid>
    ///     </params>
    ///  </body>
    ///  
    ///  
    ///<body>
    ///     <params>
    ///         <combatid></combatid>
    ///     </params>
    ///  </body>
    /// </summary>
    public class CombatSessionStartPdu : PDU
    {
        public CombatSessionStartPdu(PDU msg)
            : base(msg.ToString())
        {
            // The comparison is ordinal and case-sensitive, so "CombatSessionStart" is rejected
            // too; the check runs after the base constructor has run.
            if (this.Action != "combatsessionstart")
                throw (new System.Exception("Can't create CombatSessionStart. The msg action is invalid"));
        }

        public CombatSessionStartPdu(string msg)
            : base(msg)
        {
            if (this.Action != "combatsessionstart")
                throw (new System.Exception("Can't create CombatSessionStart. The msg action is invalid"));
        }

        public static CombatSessionStartPdu createRequestPDU(string userGuid, string combatid)
        {
            // Escape turns XML markup characters into entities, so a combatid of "a<b" is sent as
            // "a&lt;b" and CombatId returns "a<b" again through InnerText.
            String bodyparams = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>";
            PDU pdu = PDU.createRequestPDU(userGuid, "combatsessionstart", bodyparams);
            return new CombatSessionStartPdu(pdu);
        }

        public static CombatSessionStartPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, string combatid)
        {
            String bodyparams = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>";
            PDU pdu = PDU.createResponsePDU(userGuid, "combatsessionstart", ret, retmsg, bodyparams);
            return new CombatSessionStartPdu(pdu);
        }

        public string CombatId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/combatid");
                return node.InnerText;
            }
        }

    }
}
