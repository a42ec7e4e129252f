/*
 * Client-side model of one city: building levels, defending hero, default troop and an in-progress
 * recruitment, all filled from server XML. Constructors either parse a given node or post to the
 * city-info URL and parse the "city" node of the reply, throwing when the reply contains "error"
 * or "invalid". Methods that change state post to the server first and change local fields only
 * after a reply without those words. Recruitment takes two calls: the first RecruitTroops starts a
 * batch and charges resources, and the next adds the batch to defaultTroop and clears the count.
 */
using Sydano.Common;
using System;
using System.Xml;
using System.Net;

namespace Sydano.Common.Client
{
    public class GameCity : City
    {
        /// <summary>
        /// Id of the defending hero, looked up in Globals.Me.hashHeros by GetDefendHero. It becomes
        /// -1 after UpdateDefendingHero(null).
        /// </summary>
        private long heroid;
        /// <summary>
        /// Level of each building, indexed by (int)BuildingType; DestroyCityBuilding sets an entry
        /// to 0.
        /// </summary>
        public int[] CityBuildings;
        public Monster defaultTroop;
        /// <summary>
        /// Start time of the current batch; MinValue when the XML gave none.
        /// </summary>
        private DateTime recruitTime;
        /// <summary>
        /// Size of the running batch; 0 means no recruitment is in progress, which RecruitTroops
        /// uses to choose between starting and collecting.
        /// </summary>
        private int recruitNum;

        public GameCity()
        {
            // Types from CityHall up to but not including END start at level 1 until InitByXml
            // overwrites them.
            CityBuildings = new int[(int)BuildingType.END];
            //init building info.
            for (BuildingType bt = BuildingType.CityHall; bt < BuildingType.END; bt++)
            {
                CityBuildings[(int)bt] = 1;
            }
        }

        public GameCity(MapBlock mb) : this()
        {
            name = mb.name;
            // The request is sent with id -1 and the block's map id; the city's id is then taken
            // from the reply by InitByXml.
            id = -1;
            mapid = mb.MapId;

            string url = CommonGlobals.serverRouter.getCityInfo_Url;
            string data = string.Format("id={0}&mapid={1}", id, mapid);
            string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("Can't create GameCity. result=" + result + "\ndata=" + data, LogLevel.Warning);
                // Failure surfaces as a NullReferenceException, so callers must catch that type to
                // handle a city that could not be loaded.
                throw new NullReferenceException("Can't create GameCity. result=" + result);
            }

            XmlDocument dom = new XmlDocument();
            dom.LoadXml(result);
            XmlNode node = dom.SelectSingleNode("city");
            InitByXml(node);
        }

        public GameCity(long id): this()
        {
            string url = CommonGlobals.serverRouter.getCityInfo_Url;
            string data = string.Format("id={0}&mapid={1}", id, mapid);
            string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("Can't create GameCity. result=" + result + "\ndata=" + data, LogLevel.Warning);
                throw new NullReferenceException("Can't create GameCity. result=" + result);
            }

            XmlDocument dom = new XmlDocument();
            dom.LoadXml(result);
            XmlNode node = dom.SelectSingleNode("city");
            InitByXml(node);
        }

        public GameCity(XmlNode dom): this()
        {
            InitByXml(dom);
        }

        public int MaxProduceNum
        {
            // Capacity grows by 1000 troops per TroopCamp level; for example, level 3 allows 3000.
            get { return CityBuildings[(int)BuildingType.TroopCamp] * 1000; }
        }
        public int ProduceNum
        {
            get { return recruitNum; }
        }

        public Hero GetDefendHero()
        {
            // The lookup holds the shared hero table's SyncRoot, so it does not interleave with
            // other code that takes the same lock.
            lock (Globals.Me.hashHeros.SyncRoot)
            {
                if (Globals.Me.hashHeros.Contains(heroid))
                {
                    return (Hero)Globals.Me.hashHeros[heroid];
                }
            }

            return null;
        }

        public bool UpdateDefendingHero(Hero h)
        {
            // A null hero is sent and stored as heroid -1.
            long heroid = -1;
            if (h != null)
            {
                heroid = h.id;
            }

            string url = CommonGlobals.serverRouter.updateHeroCity_Url;
            string data = String.Format("heroid={0}&cityid={1}&mapid={2}", heroid, id, mapid);
            string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                UnityEngine.Debug.Log("UpdateHeroCityOrg returns error:" + result);
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                return false;
            }

            // The local field changes only after the server accepted the update.
            this.heroid = heroid;

            return true;
        }

        public void UpdateName()
        {
            // Only cities with a positive id are renamed. The PDU is sent to the map-data endpoint
            // chosen by this city's mapid.
            if (id > 0)
            {
                UpdateCityInfoPdu spdu = UpdateCityInfoPdu.createRequestPDU(Globals.Me.guidUser, (int)id, "name", name);

                System.Net.IPEndPoint svrEp = CommonGlobals.serverRouter.MapDataEp(mapid);
                Utils.SendBigPacket(Globals.clientMapData, spdu.ToBytes(), svrEp);
            }
        }

        public bool DestroyCityBuilding(BuildingType bt)
        {
            string url = CommonGlobals.serverRouter.updateCityBuilding_Url;
            string data = String.Format("op=destroy&cityid={0}&btype={1}", id, bt.ToString());
            string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                UnityEngine.Debug.Log("DestroyCityBuilding returns " + result);
                return false;
            }

            // The building's local level becomes 0, so CanBeBuilt sees ct = 0 for it.
            CityBuildings[(int)bt] = 0;
            return true;
        }

        /// <summary>
        /// Returns the hero experience for reaching a level, from a ten-entry table per building
        /// group. The level must be 1 to 10, or the array index goes out of range. For example,
        /// CityHall reaching level 3 gives hall[2] = 45; unlisted types give 0 without touching a
        /// table.
        /// </summary>
        private int UpgradeExp(BuildingType bt, int level)
        {
            int[] pop = new int[] { 5, 13, 23, 38, 63, 98, 148, 208, 288, 388 };
            int[] fac = new int[] { 6, 15, 26, 42, 70, 110, 165, 230, 320, 430 };
            int[] hall = new int[] { 10, 25, 45, 70, 105, 160, 240, 330, 480, 730 };
            int[] wall = new int[] { 7, 17, 29, 47, 77, 122, 182, 257, 357, 507 };
            int[] tower = new int[] { 8, 20, 35, 57, 89, 139, 214, 294, 424, 604 };

            int exp = 0;
            switch (bt)
            {
                case BuildingType.woodKuang:
                case BuildingType.stoneKuang:
                case BuildingType.ironKuang:
                case BuildingType.crystalKuang:
                    exp = pop[level - 1];
                    break;
                case BuildingType.TroopCamp:
                    exp = fac[level - 1];
                    break;
                case BuildingType.CityHall:
                    exp = hall[level - 1];
                    break;
                case BuildingType.Wall:
                    exp = wall[level - 1];
                    break;
                case BuildingType.Tower:
                    exp = tower[level - 1];
                    break;
                default:
                    exp = 0;
                    break;
            }
            return exp;
        }

        public int UpgradeCityBuilding(BuildingType bt)
        {
            int result = 0;
            string url = CommonGlobals.serverRouter.updateCityBuilding_Url;
            string data = string.Format("op=upgrade&cityid={0}&btype={1}", id, bt.ToString());
            string ret = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            if (ret.Contains("error") || ret.Contains("invalid"))
            {
                Utils.WriteLog("UpdateCityBuilding returns " + ret + "\ndata=" + data, LogLevel.Warning);
                UnityEngine.Debug.Log("UpdateCityBuilding returns " + ret);
                return 0;
            }

            // The local level is capped at 10, matching the length of the experience tables.
            if (CityBuildings[(int)bt] < 10)
                CityBuildings[(int)bt]++;
            // The new level is returned, so callers can tell success apart from the 0 returned
            // when the request fails.
            result = CityBuildings[(int)bt];

            // Drops this city's queue entry for the building now that the upgrade has been
            // applied.
            Globals.Me.RemoveBuildingItem(id, bt);

            //增加英雄经验
            Globals.Me.AddHeroExp(Globals.Me.PlayerHero, UpgradeExp(bt, result));

            //升级五座建筑或五级城墙，触发任务
            //生产类建筑除外
            try
            {
                // Types numbered 3 to 6 are skipped. For the others, reaching level 5 looks up a
                // task named "Build" + type name + "5". Enum.Parse throws when no such task
                // exists, and the catch only logs it, so the upgrade still returns its level.
                if ((int)bt <= 2 || (int)bt >= 7)
                {
                    if (result == 5)
                    {
                        TaskName tn = (TaskName)Enum.Parse(typeof(TaskName), "Build" + bt.ToString() + "5");
                        if (!Globals.Me.IsTaskCompleted(tn))
                        {
                            MessageBox.ShowTaskAward(tn);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog("When build " + bt + ", task complete occurs error:" + ex, LogLevel.Warning);
            }

            return result;
        }

        private void InitByXml(XmlNode dom)
        {
            long parsedId;
            // A non-numeric id becomes -1; every other field uses Parse and throws on bad text.
            id = (long.TryParse(dom.SelectSingleNode("id").InnerText, out parsedId)) ? (parsedId) : (-1);
            raceid = (HeroRace)int.Parse(dom.SelectSingleNode("raceid").InnerText);
            ownerid = dom.SelectSingleNode("ownerid").InnerText;
            name = dom.SelectSingleNode("name").InnerText;
            mapid = dom.SelectSingleNode("mapid").InnerText;
            xpos = int.Parse(dom.SelectSingleNode("xpos").InnerText);
            ypos = int.Parse(dom.SelectSingleNode("ypos").InnerText);
            heroid = long.Parse(dom.SelectSingleNode("heroid").InnerText);
            for (BuildingType bt = BuildingType.CityHall; bt < BuildingType.END; bt++)
            {
                // Each level is read from a child element named after the enum member, for example
                // <CityHall>.
                CityBuildings[(int)bt] = int.Parse(dom.SelectSingleNode(bt.ToString()).InnerText);
            }

            int ttype = int.Parse(dom.SelectSingleNode("trooptype").InnerText);
            int tnum = int.Parse(dom.SelectSingleNode("troopnum").InnerText);
            // The default troop is rebuilt from the type and count in the XML.
            defaultTroop = Monster.Create(ttype, tnum);
            string recruitTimeText = dom.SelectSingleNode("recruittime").InnerText;
            // An empty recruittime text maps to DateTime.MinValue instead of being parsed.
            if (string.IsNullOrEmpty(recruitTimeText))
            {
                recruitTime = DateTime.MinValue;
            }
            else
            {
                recruitTime = DateTime.Parse(dom.SelectSingleNode("recruittime").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            recruitNum = int.Parse(dom.SelectSingleNode("recruitnum").InnerText);
        }

        public bool CanBeBuilt(BuildingType bt)
        {
            // Decides whether a building can go up one level, from its current level ct and the
            // CityHall level hl. The capped types follow tiers: below 3 needs hall 1+, below 6
            // needs hall 4+, below 9 needs hall 7+, and 9 needs hall exactly 10. For example, ct 5
            // with hl 3 gives false, and ct 5 with hl 4 gives true. Bar, BlackSmith, Repository
            // and RoyalCenter need only hall 1+.
            int hl = CityBuildings[(int)BuildingType.CityHall];
            int ct = CityBuildings[(int)bt];
            switch (bt)
            {
                case BuildingType.CityHall:
                    return true;
                case BuildingType.Bar:
                    if (hl >= 1)
                        return true;
                    break;
                case BuildingType.BlackSmith:
                    if (hl >= 1)
                        return true;
                    break;
                case BuildingType.TroopCamp:   //军营
                    {
                        if (hl >= 1 && ct < 3)
                            return true;
                        if (ct < 6 && hl >= 4)
                            return true;
                        if (ct < 9 && hl >= 7)
                            return true;
                        if (ct == 9 && hl == 10)
                            return true;
                    }
                    break;
                case BuildingType.Repository:
                    if (hl >= 1)
                        return true;
                    break;
                case BuildingType.RoyalCenter:
                    if (hl >= 1)
                        return true;
                    break;
                case BuildingType.Wall:
                case BuildingType.Tower:
                case BuildingType.woodKuang:
                case BuildingType.stoneKuang:
                case BuildingType.ironKuang:
                case BuildingType.crystalKuang:
                    {
                        if (hl >= 1 && ct < 3)
                            return true;
                        if (ct < 6 && hl >= 4)
                            return true;
                        if (ct < 9 && hl >= 7)
                            return true;
                        if (ct == 9 && hl == 10)
                            return true;
                    }
                    break;
                default:
                    break;
            }
            return false;
        }

        public TimeSpan ProduceRemainingTime
        {
            get
            {
                // The duration is growRate × recruitNum / 10 seconds, using integer division. For
                // example, growRate 30 with 25 troops gives 75 seconds.
                TimeSpan du = GetProduceTime(recruitNum);

                if (DateTime.Now.Subtract(recruitTime) >= du)
                    return TimeSpan.Zero;

                TimeSpan rt = du - DateTime.Now.Subtract(recruitTime);
                return new TimeSpan(rt.Hours, rt.Minutes, rt.Seconds);
            }
        }

        public bool IsInProduce
        {
            // Production counts as running from the call to RecruitTroops that starts a batch
            // until the call that collects it.
            get { return recruitNum > 0; }
        }

        public bool IsProduceDone
        {
            get
            {
                // Uses the same formula as GetProduceTime; with recruitNum 0 the duration is zero,
                // so this reports done.
                TimeSpan du = new TimeSpan(0, 0, (defaultTroop.growRate * recruitNum / 10));
                if (DateTime.Now.Subtract(recruitTime) >= du)
                    return true;
                return false;
            }
        }

        public TimeSpan GetProduceTime(int recruitNum)
        {
            return new TimeSpan(0, 0, (defaultTroop.growRate * recruitNum / 10));
        }

        public void RecruitTroops(int num)
        {
            // A call with no batch running starts one. A call while a batch is running collects
            // it; in that case num is still sent but not used locally.
            bool bNew = (recruitNum == 0);

            string url = CommonGlobals.serverRouter.refreshTroops_Url;
            // bNew is sent as the produce flag together with the troop type of defaultTroop.
            string data = string.Format("id={0}&mapid={1}&num={2}&trooptype={3}&produce={4}", id, mapid, num, defaultTroop.monid, bNew);
            string result = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                Utils.WriteLog("RecruitTroops returns error:" + result + "\ndata=" + data, LogLevel.Warning);
                return;
            }

            if (bNew)
            {
                recruitTime = DateTime.Now;
                recruitNum = num;

                // Each resource is charged per troop; for example, 20 troops at 5 wood each take
                // 100 wood.
                Globals.Me.AllResources.wood -= recruitNum * defaultTroop.wood;
                Globals.Me.AllResources.stone -= recruitNum * defaultTroop.stone;
                Globals.Me.AllResources.iron -= recruitNum * defaultTroop.iron;
                Globals.Me.AllResources.crystal -= recruitNum * defaultTroop.crystal;
                Globals.Me.AllResources.gold -= recruitNum * defaultTroop.gold;
            }
            else
            {
                // Collecting adds the whole batch to defaultTroop.num and resets recruitNum to 0,
                // so the next call starts a new batch.
                defaultTroop.num += this.recruitNum;
                recruitNum = 0;
            }
        }
    }
}
