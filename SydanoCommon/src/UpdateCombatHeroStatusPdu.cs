/*
 * Reports one combatant's status in an "updatecombatherostatus" response: combat id, hero id,
 * combat type, hero type, winner flag, map id and a free-form info string. The factory escapes the
 * string fields, passes the fragment to the base response factory and rewraps it through the
 * action-checking constructor. HeroType decides how the other fields are read. For a hero, info
 * splits into HP and MP; for other types info is returned as an owner id, and for a fortified
 * point heroid doubles as a race id. Each of these getters re-reads HeroType from the body, and
 * reading a field that does not apply throws NotImplementedException.
 */
using System;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    /// Response-only message reporting one combatant's state after a combat change.
    /// </summary>
    public class UpdateCombatHeroStatusPdu : PDU
    {
        public UpdateCombatHeroStatusPdu(PDU msg) : base(msg.ToString())
        {
            if (this.Action != "updatecombatherostatus")
                throw new Exception("Can't create UpdateCombatHeroStatusPdu. The msg action is invalid");
        }
        public UpdateCombatHeroStatusPdu(string msg) : base(msg)
        {
            if (this.Action != "updatecombatherostatus")
                throw new Exception("Can't create UpdateCombatHeroStatusPdu. The msg action is invalid");
        }
        public static UpdateCombatHeroStatusPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, 
            string combatid, long heroid, CombatType ct, CombatHeroType cht, bool isWinner, string info, string mapid)
        {
            // info is a free-form field whose layout depends on herotype; see HP, MP and OwnerId.
            string attachInfo = "<combatid>" + SecurityElement.Escape(combatid) + "</combatid>" +
                "<heroid>" + heroid + "</heroid>" + "<combattype>" + (int)ct + "</combattype>" + 
                "<herotype>" + (int)cht + "</herotype>" + "<winner>" + isWinner + "</winner>" + 
                "<info>" + SecurityElement.Escape(info) + "</info>" + "<mapid>" + SecurityElement.Escape(mapid) + "</mapid>";
            PDU msg = PDU.createResponsePDU(userGuid, "updatecombatherostatus", ret, retmsg, attachInfo);
            return new UpdateCombatHeroStatusPdu(msg);
        }
        public string CombatId
        {
            get
            {
                System.Xml.XmlNode combatid = this.domBody.SelectSingleNode("body/params/combatid");
                // InnerText decodes the entities written by SecurityElement.Escape, so the combat
                // id reads back as it was passed in.
                return combatid.InnerText;
            }
        }
        public string MapId
        {
            get
            {
                System.Xml.XmlNode mapid = this.domBody.SelectSingleNode("body/params/mapid");
                return mapid.InnerText;
            }
        }
        public long HeroId
        {
            get
            {
                System.Xml.XmlNode heroid = this.domBody.SelectSingleNode("body/params/heroid");
                // For a fortified point, RaceId reads this same element as an int, so HeroId and
                // RaceId return the same number whenever it fits in int.
                return long.Parse(heroid.InnerText);
            }
        }
        public CombatType combatType
        {
            get
            {
                System.Xml.XmlNode ct = this.domBody.SelectSingleNode("body/params/combattype");
                // The cast accepts any integer, including values with no named CombatType member.
                return (CombatType)int.Parse(ct.InnerText);
            }
        }
        public CombatHeroType HeroType
        {
            get
            {
                System.Xml.XmlNode heroType = domBody.SelectSingleNode("body/params/herotype");
                // HP, MP, OwnerId and RaceId call this getter, so each of their reads parses
                // herotype again.
                return (CombatHeroType)int.Parse(heroType.InnerText);
            }
        }
        public bool isWinner
        {
            get
            {
                System.Xml.XmlNode winner = this.domBody.SelectSingleNode("body/params/winner");
                // Boolean.Parse reads the "True" or "False" text written from isWinner, ignoring
                // case.
                return Boolean.Parse(winner.InnerText);
            }
        }
        public int RaceId
        {
            get
            {
                // For a fortified point the heroid element is read again as an int race id; values
                // above int range throw OverflowException.
                if (HeroType == CombatHeroType.FortifiedPoint)
                {
                    string s = domBody.SelectSingleNode("body/params/heroid").InnerText;
                    return int.Parse(s);
                }
                else
                {
                    // Reached for every hero type except FortifiedPoint.
                    throw new NotImplementedException();
                }
            }
        }
        public int HP
        {
            get
            {
                if (HeroType == CombatHeroType.Hero)
                {
                    // For a hero, info is "hp#mp", for example "120#40" gives HP 120.
                    string s = domBody.SelectSingleNode("body/params/info").InnerText;
                    // Split keeps empty parts, so an info of "#40" yields an empty first item, and
                    // int.Parse then throws FormatException.
                    string[] items = s.Split('#');
                    // An info with no '#' still parses here but makes MP throw
                    // IndexOutOfRangeException.
                    return int.Parse(items[0]);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }
        public int MP
        {
            get
            {
                if (HeroType == CombatHeroType.Hero)
                {
                    string s = domBody.SelectSingleNode("body/params/info").InnerText;
                    // Extra '#' fields are ignored, so "120#40#5" still gives MP 40.
                    string[] items = s.Split('#');
                    // Second '#' field, so "120#40" gives MP 40.
                    return int.Parse(items[1]);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }
        public string OwnerId
        {
            get
            {
                // For non-hero types info is returned whole as the owner id; for heroes it holds
                // hp#mp instead.
                if (HeroType == CombatHeroType.Hero)
                {
                    throw new NotImplementedException();
                }
                else
                {
                    // Returned without splitting, so any '#' inside an owner id stays part of the
                    // value; InnerText undoes the escaping the factory applied.
                    return domBody.SelectSingleNode("body/params/info").InnerText;
                }
            }
        }
    }
}
