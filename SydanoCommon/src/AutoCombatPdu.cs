/*
 * Wraps one "autocombat" protocol message as typed fields over the XML body held by the PDU base
 * class. The two factories build an escaped params fragment and hand it to the matching base
 * factory with the action name. They then pass the result to the PDU constructor, which reparses
 * its text and rejects any other action. Each getter queries body/params with an XPath on every
 * call, so nothing is cached and a missing element throws NullReferenceException.
 */
using System;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    /// Message for "autocombat", switching automatic fighting on or off for one hero in a combat.
    /// </summary>
    public class AutoCombatPdu : PDU
    {
        /// <summary>
        /// Builds from the serialized text of msg rather than using msg directly, then checks the
        /// action name; a mismatch throws a plain Exception.
        /// </summary>
        public AutoCombatPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "autocombat")
                throw new Exception("Can't create AutoCombatPdu. The msg action is invalid");
        }
        public AutoCombatPdu(string msg)
            : base(msg)
        {
            if (this.Action != "autocombat")
                throw new Exception("Can't create AutoCombatPdu. The msg action is invalid");
        }
        public static AutoCombatPdu createRequestPDU(string userGuid, string combatId,
            string herokey, bool bAutoFight)
        {
            // Request and response carry identical fields; only the envelope from the base class
            // differs.
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatId) + "</combatid>" +
                "<herokey>" + SecurityElement.Escape(herokey) + "</herokey>" +
                "<autofight>" + bAutoFight + "</autofight>";
            PDU sydanoMsg = PDU.createRequestPDU(userGuid, "autocombat", attachInfo);
            return new AutoCombatPdu(sydanoMsg);
        }
        public static AutoCombatPdu createResponsePDU(string userGuid, ErrorCode rtcode, string msg,
            string combatId, string herokey, bool bAutoFight)
        {
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatId) + "</combatid>" +
                "<herokey>" + SecurityElement.Escape(herokey) + "</herokey>" +
                "<autofight>" + bAutoFight + "</autofight>";
            PDU sydanoMsg = PDU.createResponsePDU(userGuid, "autocombat", rtcode, msg, attachInfo);
            return new AutoCombatPdu(sydanoMsg);
        }
        /// <summary>
        /// Returns the text unescaped, since InnerText decodes the entities written by
        /// SecurityElement.Escape; for example a combat id "a&lt;b" travels as "a&amp;lt;b" and
        /// reads back as "a&lt;b".
        /// </summary>
        public string CombatId
        {
            get
            {
                System.Xml.XmlNode combatId = this.domBody.SelectSingleNode("body/params/combatid");
                return combatId.InnerText;
            }
        }
        public string HeroKey
        {
            get
            {
                System.Xml.XmlNode heroKey = this.domBody.SelectSingleNode("body/params/herokey");
                return heroKey.InnerText;
            }
        }
        public bool AutoFight
        {
            get
            {
                System.Xml.XmlNode bAuto = this.domBody.SelectSingleNode("body/params/autofight");
                // Throws FormatException on anything other than true or false, ignoring case.
                return bool.Parse(bAuto.InnerText);
            }
        }
    }
}
