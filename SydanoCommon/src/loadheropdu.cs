/*
 * Carries "loadhero" messages. A request names a map; a response echoes the map and lists heroes,
 * each with an id, map, owner, type, experience, rank, flags and position. createResponsePDU walks
 * a Hashtable of Hero values and writes one hero element per entry. hashHeros parses those
 * elements back into new Hero objects keyed by id, and only on responses. MapId reads the
 * params-level mapid, which both directions carry.
 */
using System;
using System.Xml;
using System.Collections;
using System.Security;

namespace Sydano.Common
{
    /// <summary>
    /// 
    ///  <body>
    ///     <params>
    ///         <mapid></mapid>
    ///     </params>
    ///  </body>
    ///  
    ///  
    ///<body>
    ///     <params>
    ///         <mapid></mapid>
    ///         <heros>
    ///             <hero>
    ///                 <id></id>
    ///                 <mapid></mapid>
    ///                 <ownerid></ownerid>
    ///                 <ownername></ownername>
    ///                 <typeid></typeid>
    ///                 <exp></exp>
    ///                 <rank></rank>
    ///                 <ismain></ismain>
    ///                 <inbattle></inbattle>
    ///                 <xpos></xpos>
    ///                 <ypos></ypos>
    ///         </hero>
    ///         </heros>
    ///     </params>
    ///  </body>
    /// </summary>
    public class LoadHeroPdu : PDU
    {
        public LoadHeroPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "loadhero")
                throw (new System.Exception("Can't create LoadHero. The msg action is invalid"));
        }

        public LoadHeroPdu(string msg)
            : base(msg)
        {
            if (this.Action != "loadhero")
                throw (new System.Exception("Can't create LoadHero. The msg action is invalid"));
        }

        public static LoadHeroPdu createRequestPDU(string userGuid, string mapid)
        {
            String bodyparams = "<mapid>" + SecurityElement.Escape(mapid) + "</mapid>";
            PDU pdu = PDU.createRequestPDU(userGuid, "loadhero", bodyparams);
            return new LoadHeroPdu(pdu);
        }

        public static LoadHeroPdu createResponsePDU(string userGuid, ErrorCode ret, string retmsg, string mapid, Hashtable heros)
        {
            String bodyparams = "<mapid>" + SecurityElement.Escape(mapid) + "</mapid>";
            bodyparams += "<heros>";
            // A null table still yields an empty heros element, so readers see zero heroes rather
            // than a missing node.
            if (heros != null)
            {
                // Locking SyncRoot keeps this enumeration from overlapping with other code that
                // changes the table under the same lock; a change made without that lock can still
                // make the foreach throw InvalidOperationException.
                lock (heros.SyncRoot)
                {
                    foreach (DictionaryEntry de in heros)
                    {
                        bodyparams += "<hero>";
                        // Keys are ignored and only values are serialized. Each value must be a
                        // Hero, or the cast throws InvalidCastException. Text fields are escaped;
                        // numbers and booleans are written in their default string form.
                        Hero hero = (Hero)de.Value;
                        bodyparams += "<id>" + hero.id + "</id>";
                        bodyparams += "<mapid>" + SecurityElement.Escape(hero.mapid) + "</mapid>";
                        bodyparams += "<ownerid>" + SecurityElement.Escape(hero.ownerid) + "</ownerid>";
                        bodyparams += "<ownername>" + SecurityElement.Escape(hero.ownerName) + "</ownername>";
                        bodyparams += "<typeid>" + hero.typeid + "</typeid>";
                        bodyparams += "<exp>" + hero.exp + "</exp>";
                        bodyparams += "<rank>" + hero.rank + "</rank>";
                        bodyparams += "<ismain>" + hero.bMainHero + "</ismain>";
                        bodyparams += "<inbattle>" + hero.bInBattle + "</inbattle>";
                        bodyparams += "<xpos>" + hero.xpos + "</xpos>";
                        bodyparams += "<ypos>" + hero.ypos + "</ypos>";
                        bodyparams += "</hero>";
                    }
                }
            }
            bodyparams += "</heros>";
            PDU pdu = PDU.createResponsePDU(userGuid, "loadhero", ret, retmsg, bodyparams);
            return new LoadHeroPdu(pdu);
        }

        public string MapId
        {
            get
            {
                // The path matches only the mapid directly under params; the per-hero mapid
                // elements sit under heros/hero and are not selected.
                XmlNode node = domBody.SelectSingleNode("body/params/mapid");
                return node.InnerText;
            }
        }

        public Hashtable hashHeros
        {
            get
            {
                if (isResponse)
                {
                    // A new table is built on every read, so repeated reads parse the XML again
                    // and return separate Hero objects.
                    Hashtable hashHeros = new Hashtable();
                    try
                    {
                        XmlNodeList list = domBody.SelectNodes("body/params/heros/hero");
                        Hero hero;
                        foreach (XmlNode node in list)
                        {
                            hero = new Hero();
                            hero.id = Int32.Parse(node.SelectSingleNode("id").InnerText);
                            hero.mapid = node.SelectSingleNode("mapid").InnerText;
                            hero.ownerid = node.SelectSingleNode("ownerid").InnerText;
                            hero.ownerName = node.SelectSingleNode("ownername").InnerText;
                            hero.exp = Int32.Parse(node.SelectSingleNode("exp").InnerText);
                            hero.xpos = Int32.Parse(node.SelectSingleNode("xpos").InnerText);
                            hero.ypos = Int32.Parse(node.SelectSingleNode("ypos").InnerText);
                            hero.typeid = Int32.Parse(node.SelectSingleNode("typeid").InnerText);
                            hero.rank = Int32.Parse(node.SelectSingleNode("rank").InnerText);
                            hero.bMainHero = Boolean.Parse(node.SelectSingleNode("ismain").InnerText);
                            hero.bInBattle = Boolean.Parse(node.SelectSingleNode("inbattle").InnerText);
                            // InitByTypeRank is called only after every parsed field, including
                            // typeid and rank, has been assigned to the hero.
                            hero.InitByTypeRank();
                            // Keys are the int hero ids; a repeated id makes Add throw
                            // ArgumentException.
                            hashHeros.Add(hero.id, hero);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, whether a missing child element, a bad number or a
                        // duplicate id, stops parsing at that hero. The failure is logged and the
                        // returned table holds only the heroes added before it, so the error does
                        // not reach the caller.
                        Utils.WriteLog("arrayHeros occurs error:" + ex, LogLevel.Error);
                    }
                    return hashHeros;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }
    }
}
