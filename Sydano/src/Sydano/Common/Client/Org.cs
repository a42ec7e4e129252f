/*
 * Models an organisation tree of provinces, cities and districts, each with a name, owner and map
 * id. A ProvinceOrg is created from a name only and fetches its cities on the first read of
 * Cities, posting the name to the child-org URL and parsing province/cities/city nodes. Each city
 * node builds its districts from its districts/district children. Parse failures are logged rather
 * than thrown, so a caller may get a partly filled object or an empty table.
 */
using System;
using System.Collections;
using System.Xml;

namespace Sydano.Common.Client
{
    public class Org
    {
        public string Name;
        public string OwnerId;
        public string OwnerName;
        public string MapId;
    }

    public class DistrictOrg : Org
    {
        public DistrictOrg(XmlNode dom)
        {
            try
            {
                // A missing element throws inside the try. Fields read before it keep their
                // values, and the rest stay null.
                OwnerId = dom.SelectSingleNode("ownerid").InnerText;
                OwnerName = dom.SelectSingleNode("ownername").InnerText;
                MapId = dom.SelectSingleNode("mapid").InnerText;
                Name = dom.SelectSingleNode("name").InnerText;
            }
            catch (Exception e)
            {
                Utils.WriteLog("CityOrg occurs error:" + dom.OuterXml + "\nex=" + e, LogLevel.Warning);
            }
        }
    }

    public class CityOrg : Org
    {
        private Hashtable hashDistricts;
        public CityOrg(XmlNode dom)
        {
            try
            {
                // The table is created before any parsing, so Districts is non-null even when a
                // later read fails.
                hashDistricts = new Hashtable();
                OwnerId = dom.SelectSingleNode("ownerid").InnerText;
                OwnerName = dom.SelectSingleNode("ownername").InnerText;
                MapId = dom.SelectSingleNode("mapid").InnerText;
                Name = dom.SelectSingleNode("name").InnerText;
                XmlNodeList districtNoeds = dom.SelectNodes("districts/district");
                foreach(XmlNode n in districtNoeds)
                {
                    DistrictOrg district = new DistrictOrg(n);
                    // Districts are keyed by name; one without a name is skipped, and a later
                    // district with the same name is dropped.
                    if (district.Name != null && !hashDistricts.Contains(district.Name))
                        hashDistricts.Add(district.Name, district);
                }
            }
            catch (Exception e)
            {
                Utils.WriteLog("CityOrg occurs error:" + dom.OuterXml + "\nex=" + e, LogLevel.Warning);
            }
        }

        public Hashtable Districts
        {
            get { return hashDistricts; }
        }
    }

    public class ProvinceOrg : Org
    {
        private Hashtable hashCities;

        public ProvinceOrg(string name)
        {
            Name = name;
        }

        public Hashtable Cities
        {
            get {
                // Loaded on first read and cached. LoadCities always returns a table, so after a
                // failed load the empty table is cached and the request is not repeated.
                if (hashCities == null)
                {
                    hashCities  = LoadCities();
                }
                return hashCities; 
            }
        }

        private Hashtable LoadCities()
        {
            Hashtable cities = new Hashtable();
            string url = CommonGlobals.serverRouter.getChildOrg_Url;
            string data = "name=" + this.Name;
            string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            UnityEngine.Debug.Log(result);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("Province.LoadCities occurs error:" + result + "\ndata=" + data, LogLevel.Warning);
            }
            else
            {
                try
                {
                    XmlDocument dom = new XmlDocument();
                    dom.LoadXml(result);
                    UnityEngine.Debug.Log(result);
                    // The province's owner and map id are set only here, so they stay null until
                    // Cities is first read.
                    OwnerId = dom.SelectSingleNode("province/ownerid").InnerText;
                    OwnerName = dom.SelectSingleNode("province/ownername").InnerText;
                    MapId = dom.SelectSingleNode("province/mapid").InnerText;
                    XmlNodeList cityNoeds = dom.SelectNodes("province/cities/city");
                    foreach (XmlNode n in cityNoeds)
                    {
                        CityOrg city = new CityOrg(n);
                        // Cities are keyed by name; one without a name is skipped, and the first
                        // city with a given name wins.
                        if (city.Name != null && !cities.Contains(city.Name))
                            cities.Add(city.Name, city);
                    }
                }
                catch (Exception e)
                {
                    // A failure part way through keeps the cities added so far in the returned
                    // table.
                    Utils.WriteLog("Province.LoadCities occurs error:" + result + "\nex=" + e, LogLevel.Warning);
                }
            }

            return cities;
        }
    }
}
