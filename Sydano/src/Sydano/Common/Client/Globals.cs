/*
 * Holds the client's shared static state and runs startup in three steps that must be called in
 * order. InitStep1 reads the launcher's parameter table into version, URL, key and token fields,
 * the five asset bundles and the localization table, and creates the map agent, battle agent,
 * message queue and server router. InitStep2 reads log settings, XML definition strings and
 * optional fallback coordinates, starts the map agent created in step one and logs in. InitStep3
 * turns the player's position into a map block and moves there. Each step logs any exception and
 * returns false instead of throwing.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using UnityEngine;
using System.Xml;

namespace Sydano.Common.Client
{
    public class Globals : CommonGlobals
    {
        /// <summary>
        /// Fallback coordinates used while the device reports zero; SetDefaultLocation replaces
        /// them, and InitStep2 calls it when the parameters carry both latitude and longitude.
        /// </summary>
        private static double defaultLat = 28.86833;
        private static double defaultLon = 121.54399;
        public static int gameMapDataPort;
        public static int gameMapPicPort;
        public static string gameMapServerIp;
        public static GamePlayer Me;
        public static ArrayList waiting4Move;
        public static Hashtable movingHeros;
        public static LocText locHelper;
        public static string tipString;
        public static bool bLoadMap;
        public static bool bUploadLog;
        public static MessageQueue globalMsg = new MessageQueue();
        public static TaskTipFinger fingerCode = TaskTipFinger.END;

        public static int BFont
        {
            // Screen height picks one of three sizes: below 400 gives 20, 400 to 599 gives 28, 600
            // and above gives 32; for example a 480-pixel screen gets 28. MFont and SFont use the
            // same two thresholds.
            get { return Screen.height < 400 ? 20 : Screen.height < 600 ? 28 : 32; }
        }

        public static int MFont
        {
            get { return Screen.height < 400 ? 14 : Screen.height < 600 ? 16 : 17; }
        }

        public static int SFont
        {
            get { return Screen.height < 400 ? 10 : Screen.height < 600 ? 13 : 15; }
        }

        public static int cost4City
        {
            get
            {
                // A player's first city costs nothing and every further one costs 100000; Me must
                // already be set.
                if (Me.hashCities.Count > 0)
                    return 100000;
                else
                    return 0;
            }
        }
        public static UdpClient clientMapData;

        public static MessageQueue msgQueue;

        public static MapAgent mapAgent;

        public static BattleAgent battleAgent;

        public static CityBuildingCost buildingCost;

        public static void SetDefaultLocation(double lat, double lon)
        {
            defaultLat = lat;
            defaultLon = lon;
        }

        public static double playerLatitude
        {
            get
            {
                // A reading of exactly zero is treated as having no fix, so the fallback latitude
                // is returned instead.
                if (Input.location.lastData.latitude == 0)
                    return defaultLat;
                return Input.location.lastData.latitude;
            }
        }

        public static double playerLongitude
        {
            get
            {
                if (Input.location.lastData.longitude == 0)
                    return defaultLon;
                return Input.location.lastData.longitude;
            }
        }

        public static void LoadGameObject(string name)
        {
            // Exactly one of the three root objects stays active, and any other name deactivates
            // all three; the objects must be assigned before this is called.
            goCity.SetActive(name == "City");
            goMap.SetActive(name == "Map");
            goCombat.SetActive(name == "Combat");

            if (name == "Map")
            {
                bLoadMap = true;
                // Entering the map sets bLoadMap and moves the map agent to the block of the
                // active hero.
                mapAgent.GotoMapBlock(((ObjectOnMap)Me.ActiveHero).mapid);
            }


            // Assets the previous view held are released, then a collection is forced, after every
            // switch.
            Resources.UnloadUnusedAssets();
            GC.Collect();
        }

        public static void UpdateTips()
        {
            System.Random rnd = new System.Random();
            XmlDocument tipsDoc = new XmlDocument();
            // Without a resolver, external entities in the tips XML are not fetched.
            tipsDoc.XmlResolver = null;
            tipsDoc.LoadXml(CommonGlobals.xmlTips);
            XmlNodeList nodeList = tipsDoc.SelectNodes("tips/tip");
            // The upper bound is exclusive, so with five tip nodes the index runs from 0 to 4.
            int tipIndex = rnd.Next(0, nodeList.Count);
            tipString = nodeList.Item(tipIndex).InnerText;
        }

        private static AssetBundle abMenus;
        private static AssetBundle abCards;
        private static AssetBundle abMonsters;
        private static AssetBundle abMedia;
        private static AssetBundle abMisc;

        public static UnityEngine.GameObject goMap;

        public static UnityEngine.GameObject goCity;

        public static UnityEngine.GameObject goCombat;

        public static UnityEngine.Object LoadResource(string path)
        {
            UnityEngine.Object asset = null;
            // The first matching prefix wins: "cards/x" loads from abCards, "audio/y" from
            // abMedia, and any unlisted prefix from abMisc. When that bundle is null,
            // Resources.Load is tried with the same path.
            if (path.StartsWith("menus"))
                asset = abMenus != null ? abMenus.Load(path) : Resources.Load(path);
            else
                if (path.StartsWith("cards"))
                    asset = abCards != null ? abCards.Load(path) : Resources.Load(path);
                else
                    if (path.StartsWith("monsters"))
                        asset = abMonsters != null ? abMonsters.Load(path) : Resources.Load(path);
                    else
                        if (path.StartsWith("animations") || path.StartsWith("audio") || path.StartsWith("status"))
                            asset = abMedia != null ? abMedia.Load(path) : Resources.Load(path);
                        else
                            asset = abMisc != null ? abMisc.Load(path) : Resources.Load(path);

            return asset;
        }

        public static bool IsNewUser()
        {
            // A missing player is logged and counted as a new user.
            if (Me == null)
            {
                Utils.WriteLog("Globals.Me is null", LogLevel.Error);
                return true;
            }

            // Only a player with at least one hero counts as returning.
            if (Me.hashHeros.Count > 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 退出游戏
        /// </summary>
        public static void QuitApp()
        {
            mapAgent.Stop();
        }

        // 从模块启动到显示登录界面
        public static bool InitStep1(Hashtable colParams)
        {
            try
            {
                // The log path is set first so that errors later in this step reach the log file.
                Utils.LogFilePath = Application.persistentDataPath + "/gamelog.txt";

                // A value of the wrong type throws and the step returns false. A missing key
                // yields null, so an absent bundle leaves its field null and LoadResource falls
                // back to Resources.
                CommonGlobals.version = (string)colParams["version"];
                CommonGlobals.gameCenterUrl = (string)colParams["gameCenterUrl"];
				CommonGlobals.commKey = (string)colParams["commkey"];

                abMenus = (AssetBundle)colParams["menuab"];
                abCards = (AssetBundle)colParams["cardab"];
                abMonsters = (AssetBundle)colParams["monsterab"];
                abMedia = (AssetBundle)colParams["mediaab"];
                abMisc = (AssetBundle)colParams["miscab"];

                // The localization table is taken ready-made from the parameters rather than
                // loaded through LocText.Init.
                locHelper = new LocText((Hashtable)colParams["hashloc"]);


                mapAgent = new MapAgent();
                battleAgent = new BattleAgent();
                msgQueue = new MessageQueue();

                CommonGlobals.token = (string)colParams["token"];
                CommonGlobals.serverRouter = new ServerRouter();
                // The router receives the whole parameter table and relies on commKey, which is
                // read above.
                CommonGlobals.serverRouter.Init(colParams, CommonGlobals.commKey);
            }
            catch (Exception ex)
            {
                Utils.WriteLog("Error occurs in step1. ex=" + ex, LogLevel.Error);
                return false;
            }
            return true;
        }

        // 从登录成功到主界面显示
        public static bool InitStep2(Hashtable colParams)
        {
            try
            {
                // Both settings arrive as strings; a parse failure ends the step with false.
                // LogLevel is parsed as an integer and cast.
                bUploadLog = Boolean.Parse((string)colParams["UploadLog"]);
                Utils.logLevel = (LogLevel)(int.Parse((string)colParams["LogLevel"]));

                CommonGlobals.xmlCardType = (string)colParams["xmlcardtype"];
                CommonGlobals.xmlMonsterType = (string)colParams["xmlmonstertype"];
                CommonGlobals.xmlTips = (string)colParams["xmltips"];
                CommonGlobals.xmlHeroType = (string)colParams["xmlherotype"];

                // The fallback location changes only when both coordinates are present, and each
                // must be a boxed double.
                if (colParams.Contains("latitude") && colParams.Contains("longitude"))
                {
                    double latitude = (double)colParams["latitude"];
                    double longitude = (double)colParams["longitude"];
                    SetDefaultLocation(latitude, longitude);
                }

                // The map agent is started before login, so it runs even when login fails.
                mapAgent.Start();

                // A failed login returns false without throwing.
                if (!GamePlayer.Login())
                {
                    Utils.WriteLog("Login failed in step2.", LogLevel.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog("Error occurs in step2. ex=" + ex, LogLevel.Error);
                return false;
            }
            return true;
        }

        // 从主界面显示到进入游戏
        public static bool InitStep3(Hashtable colParams)
        {
            try
            {
                string mapid;
                int x, y;
                // The position comes from the device or the fallback coordinates; only the map id
                // is used here.
                Utils.LonLat2MapIdxPos(playerLatitude, playerLongitude, out mapid, out x, out y);
                mapAgent.GotoMapBlock(mapid);
            }
            catch (Exception ex)
            {
                Utils.WriteLog("Error occurs in step2. ex=" + ex, LogLevel.Error);
                return false;
            }

            return true;
        }
    }
}
