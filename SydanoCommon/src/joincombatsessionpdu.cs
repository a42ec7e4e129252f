/*
 * Handles "joincombatsession". A request names the hero that joins, by id and CombatHeroType, the
 * combat and the map, and adds an info string and an auto-combat flag; a response returns the
 * combat id plus a serialized CombatHero. The factories build params text and wrap the PDU
 * returned by the generic factories, and the constructors check the action. Most getters are split
 * by direction through the base isResponse flag and throw NotImplementedException on the wrong
 * side; CombatId alone reads in both. MonId, MonNum and CityId also depend on HeroType to decide
 * how info is read.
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
    ///         <combatid></combatid>
    ///         <info></info>
    ///         <mapid></mapid>
    ///         <auto></auto>
    ///     </params>
    ///  </body>
    ///  
    ///  
    ///<body>
    ///     <params>
    ///         <combatid></combatid>
    ///         <combathero></combathero>
    ///     </params>
    ///  </body>
    /// </summary>
    public class JoinCombatSessionPdu : PDU
    {
        public JoinCombatSessionPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "joincombatsession")
                throw (new System.Exception("Can't create JoinCombatSession. The msg action is invalid"));
        }

        public JoinCombatSessionPdu(string msg)
            : base(msg)
        {
            if (this.Action != "joincombatsession")
                throw (new System.Exception("Can't create JoinCombatSession. The msg action is invalid"));
        }

        public static JoinCombatSessionPdu createRequestPDU(string userGuid, string combatid, CombatHeroType type, long heroid, string info, string mapid, bool autocombat)
        {
            // info is escaped as free text, and its layout depends on the hero type, as MonId,
            // MonNum and CityId show. autocombat is written as "True" or "False" so that
            // Boolean.Parse can read it back.
            String bodyparams = "<heroid>" + heroid + "</heroid><herotype>" + ((int)type) + "</herotype><combatid>" + SecurityElement.Escape(combatid) + "</combatid><info>" + SecurityElement.Escape(info) + "</info><mapid>" + SecurityElement.Escape(mapid) + "</mapid><auto>" + autocombat + "</auto>";
            PDU pdu = PDU.createRequestPDU(userGuid, "joincombatsession", bodyparams);
            return new JoinCombatSessionPdu(pdu);
        }

        public static JoinCombatSessionPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, string combatid, CombatHero ch)
        {
            // ch.ToString() is appended unescaped after combatid, so it must produce well-formed
            // XML containing the combathero element that the combatHero getter selects.
            String bodyparams = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>" + ch.ToString();
            PDU pdu = PDU.createResponsePDU(userGuid, "joincombatsession", ret, retmsg, bodyparams);
            return new JoinCombatSessionPdu(pdu);
        }

        public long HeroId
        {
            get
            {
                if (!isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/heroid");
                    return Int64.Parse(node.InnerText);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public string MapId
        {
            get
            {
                if (!isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/mapid");
                    return node.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public string CombatId
        {
            get
            {
                XmlNode node = domBody.SelectSingleNode("body/params/combatid");
                return node.InnerText;
            }
        }

        public int MonId
        {
            get
            {
                // !isResponse is tested first, so HeroType, which itself throws on responses, is
                // read only for requests; each of the up to three comparisons runs its XPath query
                // again.
                if (!isResponse && (HeroType == CombatHeroType.MagicMaterial || HeroType == CombatHeroType.Monster || HeroType == CombatHeroType.FortifiedPoint))
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/info");
                    string info = node.InnerText;
                    // For monster, magic-material and fortified-point heroes, info is two numbers
                    // joined by '#'. For example, "12#3" splits into ["12", "3"], giving MonId 12
                    // and MonNum 3.
                    string[] ss = info.Split('#');
                    return Int32.Parse(ss[0]);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public int MonNum
        {
            get
            {
                if (!isResponse && (HeroType == CombatHeroType.FortifiedPoint || HeroType == CombatHeroType.Monster || HeroType == CombatHeroType.MagicMaterial))
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/info");
                    string info = node.InnerText;
                    string[] ss = info.Split('#');
                    // An info string without '#' yields a one-element array, so ss[1] throws
                    // IndexOutOfRangeException; any segments after the second are ignored.
                    return Int32.Parse(ss[1]);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public long CityId
        {
            get
            {
                // For a City hero, the whole info text is one number parsed as a long, so "305"
                // gives 305; the '#' layout does not apply here.
                if (!isResponse && HeroType == CombatHeroType.City)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/info");
                    return Int64.Parse(node.InnerText);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public CombatHeroType HeroType
        {
            get
            {
                if (!isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/herotype");
                    return (CombatHeroType)Int32.Parse(node.InnerText);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public bool AutoFight
        {
            get
            {
                if (!isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/auto");
                    return Boolean.Parse(node.InnerText);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public CombatHero combatHero
        {
            get
            {
                if (isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/combathero");
                    // OuterXml includes the combathero element itself, not only its children, and
                    // that full element is what the CombatHero string constructor receives.
                    return new CombatHero(node.OuterXml);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

    }
}
