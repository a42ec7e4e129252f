/*
 * Carries the outcome of a combat for one hero as a "combataward" response: the combat id, win
 * flag, hero id, gold and one award given as a type and an id. The factory writes these into
 * body/params and revalidates the action through the constructor. Getters re-read the parsed body
 * on every call, and the AwardId setter edits that same body in place, so a change made through it
 * shows in later reads. Only an AwardType of 2 allows that edit.
 */
using System;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    /// Response for "combataward" reporting win or loss, gold and one award.
    /// </summary>
    public class CombatAwardPdu : PDU
    {
        public CombatAwardPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "combataward")
                throw new Exception("Can't create CombatAwardPdu. The msg action is invalid");
        }
        public CombatAwardPdu(string msg)
            : base(msg)
        {
            if (this.Action != "combataward")
                throw new Exception("Can't create CombatAwardPdu. The msg action is invalid");
        }
        public static CombatAwardPdu createResponsePDU(string userGuid, ErrorCode rtcode, string msg,
            string combatId, long heroid, bool bWin, int gold, int awardType, int awardId)
        {
            // The win flag goes out under the element name result, written as "True" or "False",
            // which IsWin reads back with bool.Parse.
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatId) + "</combatid>" +
                "<result>" + bWin + "</result>" +
                "<heroid>" + heroid + "</heroid>" +
                "<gold>" + gold + "</gold>" +
                "<awardtype>" + awardType + "</awardtype>" +
                "<awardid>" + awardId + "</awardid>";
            PDU sydanoMsg = PDU.createResponsePDU(userGuid, "combataward", rtcode, msg, attachInfo);
            return new CombatAwardPdu(sydanoMsg);
        }
        public string CombatId
        {
            get
            {
                System.Xml.XmlNode combatId = this.domBody.SelectSingleNode("body/params/combatid");
                return combatId.InnerText;
            }
        }
        public bool IsWin
        {
            get
            {
                System.Xml.XmlNode bWin = this.domBody.SelectSingleNode("body/params/result");
                return bool.Parse(bWin.InnerText);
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
        public int AwardType
        {
            get
            {
                System.Xml.XmlNode awardtype = this.domBody.SelectSingleNode("body/params/awardtype");
                // Parsed as a plain int; this class gives no meaning to any value except that 2
                // permits the AwardId setter.
                return int.Parse(awardtype.InnerText);
            }
        }
        public int AwardId
        {
            get
            {
                System.Xml.XmlNode awardid = this.domBody.SelectSingleNode("body/params/awardid");
                return int.Parse(awardid.InnerText);
            }
            // awardid can only be rewritten when AwardType is 2; any other type throws
            // InvalidOperationException.
            set
            {
                // AwardType is parsed again from the body on each assignment, so the check follows
                // the stored award type. For example, with awardtype 2, setting AwardId to 15
                // stores "15"; with awardtype 1 the setter throws and the body is left unchanged.
                if (AwardType == 2)
                {
                    System.Xml.XmlNode awardid = this.domBody.SelectSingleNode("body/params/awardid");
                    // Writes straight into the parsed body, so later reads of AwardId and the
                    // serialized message see the new value.
                    awardid.InnerText = value.ToString();
                } else {
                    throw new InvalidOperationException();
                }
            }
        }
        public int Gold
        {
            get
            {
                System.Xml.XmlNode gold = this.domBody.SelectSingleNode("body/params/gold");
                return int.Parse(gold.InnerText);
            }
        }
    }
}
