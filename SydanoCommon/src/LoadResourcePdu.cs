/*
 * Asks for, and answers with, the objects on one map. A request carries the map id and a restype
 * bit mask whose bits (MONSTER 1, CITY 2, MATERIAL 4, GATE 8) pick which kinds to load; the isX
 * getters test that mask. A response carries the map id, a caller-supplied fragment with the map's
 * owner, race, level, name and location, and lists of city, monster, material and gate elements,
 * which the array getters turn into objects. Request-only and response-only getters throw
 * NotImplementedException on the other kind, and every getter re-reads the XML on each call.
 */
using System;
using System.Collections;
using System.Xml;

namespace Sydano.Common
{
	public class LoadResourcePdu : PDU
	{
        /// <summary>
        /// Flags are combined with bitwise OR, e.g. MONSTER | GATE = 9 asks for monsters and gates.
        /// </summary>
        public const int MONSTER = 1 ;
        public const int CITY    = 2 ;
        public const int MATERIAL= 4 ;
        public const int GATE    = 8 ;

        /// <summary>
        /// Parses each body/params/cities/city element into a City; entries are boxed in an
        /// ArrayList and callers cast them back.
        /// </summary>
        public ArrayList arrayCities
        {
            get
            {
                if(isResponse)
                {
                    ArrayList  arrayCities = new ArrayList();

                    // Any missing child or unparsable number is logged and ends the loop, so the
                    // list keeps only the cities parsed before the bad one.
                    try
                    {
                        // SelectNodes returns an empty list when no cities element exists, so the
                        // result is then empty rather than an error.
                        XmlNodeList cityNodes = domBody.SelectNodes("body/params/cities/city");

                        foreach(XmlNode city in cityNodes)
                        {
                            City      c     = new City();
                    
                            c.id            = int.Parse(city.SelectSingleNode("id").InnerText);
                            // raceid is stored as the HeroRace enum's integer value.
                            c.raceid        = (HeroRace)int.Parse(city.SelectSingleNode("raceid").InnerText);
                            c.ownerid       = city.SelectSingleNode("ownerid").InnerText;
                            c.name          = city.SelectSingleNode("name").InnerText;
                            c.mapid         = city.SelectSingleNode("mapid").InnerText;
                            c.xpos          = int.Parse(city.SelectSingleNode("xpos").InnerText);
                            c.ypos          = int.Parse(city.SelectSingleNode("ypos").InnerText);
                            // inbattle must be "true" or "false" in any letter case, the forms
                            // bool.Parse accepts.
                            c.bInBattle     = bool.Parse(city.SelectSingleNode("inbattle").InnerText);
                    
                            arrayCities.Add(c);
                        }
                    }catch (Exception e)
                    {
                        Utils.WriteLog("arrayCities occurs error:" + e, LogLevel.Error);
                    }
                    return arrayCities;
                }
                else
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Same pattern as arrayCities for body/params/monsters/monster, yielding Monster objects;
        /// a parse failure is logged and the list is cut off at the failing entry.
        /// </summary>
        public ArrayList arrayMonsters
        {
            get
            {
                if(isResponse)
                {
                    ArrayList  arrayMonsters = new ArrayList();

                    try
                    {
                        XmlNodeList monNodes     = domBody.SelectNodes("body/params/monsters/monster");

                        foreach(XmlNode mon in monNodes)
                        {
                            Monster m         = new Monster();
                    
                            // Each monster element needs id, mapid, xpos, ypos, monid, num and
                            // inbattle; any missing one ends the list here.
                            m.id              = int.Parse(mon.SelectSingleNode("id").InnerText);
                            m.mapid           = mon.SelectSingleNode("mapid").InnerText;
                            m.xpos            = int.Parse(mon.SelectSingleNode("xpos").InnerText);
                            m.ypos            = int.Parse(mon.SelectSingleNode("ypos").InnerText);
                            m.monid           = int.Parse(mon.SelectSingleNode("monid").InnerText);
                            m.num             = int.Parse(mon.SelectSingleNode("num").InnerText);
                            m.bInBattle       = bool.Parse(mon.SelectSingleNode("inbattle").InnerText);
                    
                            arrayMonsters.Add(m);
                        }
                    }catch (Exception e)
                    {
                        Utils.WriteLog("arrayMonsters occurs error:" + e, LogLevel.Error);
                    }

                    return arrayMonsters;
                }
                else
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Same pattern for body/params/materials/material, yielding MagicMaterial objects with
        /// owner and resid.
        /// </summary>
        public ArrayList arrayMaterials
        {
            get
            {
                if(isResponse)
                {
                    ArrayList  arrayMaterials = new ArrayList();
                    try
                    {
                        XmlNodeList materialNodes = domBody.SelectNodes("body/params/materials/material");

                        foreach(XmlNode mat in materialNodes)
                        {
                            MagicMaterial    m         = new MagicMaterial();
                    
                            // Material elements need id, mapid, xpos, ypos, ownerid, resid and
                            // inbattle children.
                            m.id              = int.Parse(mat.SelectSingleNode("id").InnerText);
                            m.mapid           = mat.SelectSingleNode("mapid").InnerText;
                            m.xpos            = int.Parse(mat.SelectSingleNode("xpos").InnerText);
                            m.ypos            = int.Parse(mat.SelectSingleNode("ypos").InnerText);
                            m.ownerid         = mat.SelectSingleNode("ownerid").InnerText;
                            m.resid           = int.Parse(mat.SelectSingleNode("resid").InnerText);
                            m.bInBattle       = bool.Parse(mat.SelectSingleNode("inbattle").InnerText);
                    
                            arrayMaterials.Add(m);
                        }
                    }catch (Exception e)
                    {
                        Utils.WriteLog("arrayMaterials occurs error:" + e, LogLevel.Error);
                    }

                    return arrayMaterials;
                }
                else
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Same pattern for body/params/gates/gate; unlike the others a gate has target, used and
        /// cost but no inbattle flag.
        /// </summary>
        public ArrayList arrayGates
        {
            get
            {
                if(isResponse)
                {
                    ArrayList  arrayGates = new ArrayList();
                    try
                    {
                        XmlNodeList gateNodes = domBody.SelectNodes("body/params/gates/gate");

                        foreach(XmlNode gate in gateNodes)
                        {
                            Gate        g         = new Gate();
                    
                            g.id              = int.Parse(gate.SelectSingleNode("id").InnerText);
                            g.mapid           = gate.SelectSingleNode("mapid").InnerText;
                            g.target          = gate.SelectSingleNode("target").InnerText;
                            g.xpos            = int.Parse(gate.SelectSingleNode("xpos").InnerText);
                            g.ypos            = int.Parse(gate.SelectSingleNode("ypos").InnerText);
                            g.ownerid         = gate.SelectSingleNode("ownerid").InnerText;
                            // used and cost must be integers; a non-numeric value stops the gate
                            // list at this entry.
                            g.used            = int.Parse(gate.SelectSingleNode("used").InnerText);
                            g.cost            = int.Parse(gate.SelectSingleNode("cost").InnerText);

                            arrayGates.Add(g);
                        }
                    }catch (Exception e)
                    {
                        Utils.WriteLog("arrayGates occurs error:" + e, LogLevel.Error);
                    }
                    return arrayGates ;
                }
                else
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Works on both requests and responses, since both factory methods write a mapid element.
        /// </summary>
        public string MapId
        {
            get
            {
                XmlNode mapnode = domBody.SelectSingleNode("body/params/mapid");
                return mapnode.InnerText;
            }
        }
        /// <summary>
        /// ownerid, raceid, level, name, province, city and district are not written by
        /// createResponsePDU itself; they must arrive inside its xml argument, or these getters
        /// throw a NullReferenceException.
        /// </summary>
        public string MapOwnerId
        {
            get
            {
                if(isResponse)
                {
                    XmlNode ownerId = domBody.SelectSingleNode("body/params/ownerid");
                    return ownerId.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public HeroRace MapOwnerRace
        {
            get
            {
                if(isResponse)
                {
                    XmlNode raceId = domBody.SelectSingleNode("body/params/raceid");
                    // The integer is cast to HeroRace without a range check, so an unknown number
                    // yields an unnamed enum value.
                    int race = int.Parse(raceId.InnerText);
                    return (HeroRace) race ;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public int Level
        {
            get
            {
                if(isResponse)
                {
                    XmlNode levelnode = domBody.SelectSingleNode("body/params/level");
                    // level must be an integer string; otherwise int.Parse throws FormatException.
                    return int.Parse(levelnode.InnerText);
                }
                else
                    throw new NotImplementedException();
            }
        }

        public string Name
        {
            get
            {
                if(isResponse)
                {
                    XmlNode nameNode = domBody.SelectSingleNode("body/params/name");
                    return nameNode.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public string Province
        {
            get
            {
                if(isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/province");
                    return node.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public string City
        {
            get
            {
                if(isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/city");
                    return node.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        public string District
        {
            get
            {
                if(isResponse)
                {
                    XmlNode node = domBody.SelectSingleNode("body/params/district");
                    return node.InnerText;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Request only: the restype mask written by createRequestPDU; on a response it throws
        /// NotImplementedException.
        /// </summary>
        public int ResType 
        {
            get
            {
                if(!isResponse)
                {
                    XmlNode typeNode = domBody.SelectSingleNode("body/params/restype");
                    return int.Parse(typeNode.InnerText);
                }
                else
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Tests the MATERIAL bit of ResType, so it inherits ResType's request-only rule; e.g.
        /// restype 6 (CITY|MATERIAL) gives true.
        /// </summary>
        public bool isMaterial
        {
            get
            {
                // Each isX getter re-reads and re-parses restype, so reading several flags parses
                // the body several times.
                int type = ResType;
                if((type & MATERIAL) != 0)
                    return true ;
                return false ;
            }
        }

        /// <summary>
        /// Tests the GATE bit; restype 6 gives false, 9 gives true.
        /// </summary>
        public bool isGate
        {
            get
            {
                int type = ResType;
                if((type & GATE) != 0)
                    return true ;
                return false ;
            }
        }

        /// <summary>
        /// Tests the MONSTER bit; restype 9 gives true.
        /// </summary>
        public bool isMonster
        {
            get
            {
                int type = ResType;
                if((type & MONSTER) != 0)
                    return true ;
                return false ;
            }
        }

        /// <summary>
        /// Tests the CITY bit; restype 6 gives true, 9 gives false.
        /// </summary>
        public bool isCity
        {
            get
            {
                int type = ResType;
                if((type & CITY) != 0)
                    return true ;
                return false ;
            }
        }

        /// <summary>
        /// Re-parses the given PDU's text and throws unless its action is "loadresource".
        /// </summary>
        public LoadResourcePdu(PDU msg):base(msg.ToString())
        {
            if(Action != "loadresource") 
                throw new Exception("Can't create LoadResource. The msg action is invalid");
        }

        public LoadResourcePdu(string msg):base(msg)
        {
            if(Action != "loadresource") 
                throw new Exception("Can't create loadresource. The msg action is invalid");
        }

        public static LoadResourcePdu createRequestPDU(string userGuid, string mapid, int restype)
        {
            string   param;
            // E.g. mapid "m1" with restype 3 gives "<mapid>m1</mapid><restype>3</restype>", a
            // request for monsters and cities.
            param   = "<mapid>" + mapid + "</mapid><restype>" + restype + "</restype>";
            
            PDU pdu = PDU.createRequestPDU(userGuid, "loadresource", param);

            return new LoadResourcePdu(pdu);
        }

        /// <summary>
        /// Server-side builder: xml and the four list strings are inserted verbatim, so xml must
        /// hold the owner and location elements and each list must already be a run of
        /// &lt;city&gt;, &lt;monster&gt;, &lt;material&gt; or &lt;gate&gt; elements. An empty list
        /// string still yields an empty wrapper, which the matching getter reads as zero entries.
        /// </summary>
        public static LoadResourcePdu createResponsePDU(string userGuid, ErrorCode retCode, string retMessage,
                                                        string mapid, string xml, 
                                                        string cities, string monsters, string materials, string gates )
        {
            string   param;
            param   = "<mapid>" + mapid + "</mapid>" +
                      xml + 
                      "<cities>" + cities + "</cities>" +
                      "<monsters>" + monsters + "</monsters>" +
                      "<materials>" + materials + "</materials>" +
                      "<gates>" + gates + "</gates>";

            PDU pdu = PDU.createResponsePDU(userGuid, "loadresource",
                                            retCode, retMessage, param);

            return new LoadResourcePdu(pdu);
        }
	}
}
