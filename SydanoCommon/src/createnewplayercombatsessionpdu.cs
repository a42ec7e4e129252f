/*
 * Wraps the "createnewplayercombatsession" exchange. A request carries a hero id and a HeroRace; a
 * response returns a combat id, the same hero and race, and an ip and port. The factories turn the
 * arguments into params text, send it through the generic PDU factories with that action, and wrap
 * the result in this class, whose constructors refuse any other action. HeroId and RaceId can be
 * read in both directions. CombatId, Ip and Port are response-only and throw on requests, which
 * callers can test with IsResponse.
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
    ///         <raceid></raceid>
    ///     </params>
    ///  </body>
    ///  
    ///  
    ///<body>
    ///     <params>
    ///         <combatid></combatid>
    ///         <heroid></heroid>
    ///         <raceid></raceid>
    ///         <ip></ip>
    ///         <port></port>
    ///     </params>
    ///  </body>
    /// </summary>
    public class CreateNewPlayerCombatSessionPdu : PDU
    {
        public CreateNewPlayerCombatSessionPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "createnewplayercombatsession")
                throw (new System.Exception("Can't create CreateNewPlayerCombatSession. The msg action is invalid"));
        }

        public CreateNewPlayerCombatSessionPdu(string msg)
            : base(msg)
        {
            if (this.Action != "createnewplayercombatsession")
                throw (new System.Exception("Can't create CreateNewPlayerCombatSession. The msg action is invalid"));
        }

        public static CreateNewPlayerCombatSessionPdu createRequestPDU(string userGuid, long heroid, HeroRace raceid)
        {
            // Both request fields are numeric, with the race written as its integer value, so
            // nothing needs escaping; heroid 42 and a race whose value is 2 give
            // "<heroid>42</heroid><raceid>2</raceid>".
            String bodyparams = "<heroid>" + heroid + "</heroid><raceid>" + ((int)raceid) + "</raceid>";
            PDU pdu = PDU.createRequestPDU(userGuid, "createnewplayercombatsession", bodyparams);
            return new CreateNewPlayerCombatSessionPdu(pdu);
        }

        public static CreateNewPlayerCombatSessionPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, string combatid, long heroid, HeroRace raceid, string ip, int port)
        {
            // combatid and ip are escaped as text; port is written as a plain number and read back
            // later by Int32.Parse.
            string bodyparams = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid><heroid>" + heroid + "</heroid><raceid>" + ((int)raceid) + "</raceid><ip>" + SecurityElement.Escape(ip) + "</ip><port>" + port + "</port>";
            PDU pdu = PDU.createResponsePDU(userGuid, "createnewplayercombatsession", ret, retmsg, bodyparams);
            return new CreateNewPlayerCombatSessionPdu(pdu);
        }

        public long HeroId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/heroid");
                return Int64.Parse(node.InnerText);
            }
        }

        public HeroRace RaceId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/raceid");
                // The integer is cast without checking that HeroRace defines it, so an unknown
                // value passes through as a bare enum number.
                return (HeroRace)Int32.Parse(node.InnerText);
            }
        }

        public string CombatId
        {
            get
            {
                // The isResponse test guards against requests, whose body has no combatid; without
                // it SelectSingleNode would return null and reading InnerText would throw
                // NullReferenceException.
                if (isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/combatid");
                    return node.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public string Ip
        {
            get
            {
                if (isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/ip");
                    return node.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public int Port
        {
            get
            {
                if (isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/port");
                    return Int32.Parse(node.InnerText);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public bool IsResponse
        {
            get
            {
                return isResponse;
            }
        }

    }
}
