/*
 * Holds the web-service URLs used for client-to-server requests, plus the endpoints of the map,
 * battle and chat servers. Init copies each URL out of a Hashtable of named globals and then calls
 * InitMapServers. InitMapServers posts to the map-server URL and turns the XML reply into MapSvr
 * records and IPEndPoints. IsMapHost, MapDataEp, MapPicEp and BattleEp read the map and battle
 * lists under each ArrayList's SyncRoot, the same locks taken when UpdateServers clears the lists
 * and InitMapServers refills them. Init must run before UpdateServers or any lookup, because
 * getMapServer_Url is only assigned there.
 */
using System;
using System.Collections;
using System.Net;

namespace Sydano.Common
{
	/// <summary>
	/// Server Router that handle redirecting client's request to different server 
	/// according to its http request
	/// </summary>
	public class ServerRouter
	{
        /// <summary>
        /// The URL fields are plain strings filled by Init. A key missing from the Hashtable leaves
        /// its field null, because the Hashtable indexer returns null for absent keys.
        /// </summary>
        public String getUserInfo_Url;
        public String getLoc_Url;
        public String getTips_Url;
        public String getName_Url;
        public String getCardType_Url;
        public String updateCardType_Url;
        public String getHeroType_Url;
        public String updateHeroType_Url;
        public String getMonsterType_Url;
        public String updateMonsterType_Url;
        public String getTalentType_Url;

        public String getMapServer_Url; //Get URL for map server

        public String getMiscServer_Url; //Get URL for misc server

        public String getGeo_Url;    //Get URL for getting the geographic information
        public String getTransfer_Url;
        public String saveTransfer_Url;
        public ArrayList arrayMapServers;   //Array for storing the map servers' information for requesting loccation information when user loign the system 
        /// <summary>
        /// Filled only with endpoints whose svrtype is 0; BattleEp hands them out in turn.
        /// </summary>
        public ArrayList arrayBattleServers;    //Array for storing the battle servers' end points
        /// <summary>
        /// Receives every battlesvrs entry whose svrtype is not 0. Unlike the other two lists, it
        /// is filled and cleared without taking a lock.
        /// </summary>
        private ArrayList arrayChatServers;        //Array for storing TCP's chatting Server when user login
        /// <summary>
        /// Index of the battle endpoint handed out last. BattleEp advances it before reading, so
        /// the first call returns index 1 whenever more than one battle server is known.
        /// </summary>
        private int battleEpIdx = 0; // Next battle server.
        public String registerMiscServer_Url;
        public String unregisterMiscServer_Url;

        public String uploadDebugLog_Url;
        public String setMainHero_Url;
        public String getHeroInfo_Url;
        public String getUserResource_Url;
        public String getHerosByCityId_Url;
        public String getCityTroops_Url;
        public String getCityInfo_Url;
        public String updateCityInfo_Url;
        public String login_Url;
        public String createHero_Url;
        public String buildCity_Url;
        public String buildItem_Url;
        public String getBuildingCost_Url;
        public String updateHeroCity_Url;
        public String makeFriend_Url;
        public String loadFriends_Url;
        public String sendChatMessage_Url;
        public String loadMessages_Url;
        public String uploadVoice_Url;
        public String voiceStorage_Url;
        public String updateResources_Url;
        public String updateMagicPower_Url;
        public String updateHeroXP_Url;
        public String getAchievements_Url;
        public String updateAchievements_Url;

        public String loadPlayerTasks_Url;
        public String loadMyAcceptTasks_Url;
        public String publishTask_Url;
        public String acceptPlayerTask_Url;
        public String getChildOrg_Url;

        public String mergeCards_Url;
        public String mergeHeros_Url;
        public String mergePieces_Url;

        public String getCardPieces_Url;
        public String updateCardRep_Url;

        public String updateCityBuilding_Url;
        public String recruitHero_Url;
        public String recruitTroop_Url;
        public String buyTroop_Url;

        public String refreshTroops_Url;

        public String loadBuildingItems_Url;
        public String updateBuildingItem_Url;
        public String openTBox_Url;
        public String checkIn_Url;
        public String loadReports_Url;
        public String readReport_Url;
        public String awardHero_Url;
        public String updateMaterialOwnership_Url;
        

        public String loadCard_Url;
        public String getPlayerNameById_Url;
        public String loadCardsByHeroId_Url;
        public String loadSellingCards_Url;
        public String sellCard_Url;
        public String buyOrCancelSellCard_Url;
        public String addCardOrPiece_Url;
        public String getUserTBox_Url;
        public String updateTBox_Url;
        public String addHero_Url;
        public String loadRank_Url;
        
		/// <summary>
		/// Constructor for routers
		/// </summary>
		public ServerRouter()
		{
            // Creating the lists here means lookups made before Init find empty lists rather than
            // null references. IsMapHost then returns false, and MapDataEp, MapPicEp and BattleEp
            // return null after logging a warning.
            arrayMapServers = new System.Collections.ArrayList();
            arrayBattleServers = new System.Collections.ArrayList();
            arrayChatServers = new System.Collections.ArrayList();
		}

        /// <summary>
        /// Reads each URL by its lower-case key. A value that is not a string makes the cast throw
        /// InvalidCastException. commKey is only used for the server-list request at the end.
        /// </summary>
        public void Init(System.Collections.Hashtable colWebGlobals, string commKey)
        {
            //Init web service pages that need to be used for client -> server communication
            getLoc_Url = (string)colWebGlobals["getloc"];
            getTips_Url = (string)colWebGlobals["gettips"];
            getName_Url = (string)colWebGlobals["getname"];
            getCardType_Url = (string)colWebGlobals["getcardtype"];
            updateCardType_Url = (string)colWebGlobals["updatecardtype"];
            getMonsterType_Url = (string)colWebGlobals["getmonstertype"];
            updateMonsterType_Url = (string)colWebGlobals["updatemonstertype"];
            getHeroType_Url = (string)colWebGlobals["getherotype"];
            updateHeroType_Url = (string)colWebGlobals["updateherotype"];
            getTalentType_Url = (string)colWebGlobals["gettalenttype"];
            uploadDebugLog_Url = (string)colWebGlobals["uploaddebuglog"];
            // Must be assigned before the InitMapServers call at the end of this method, which
            // posts to this URL.
            getMapServer_Url = (string)colWebGlobals["getmapserver"];
            getMiscServer_Url = (string)colWebGlobals["getmiscserver"];
            getUserInfo_Url = (string)colWebGlobals["getuserinfo"];
            login_Url = (string)colWebGlobals["login"];
            createHero_Url = (string)colWebGlobals["createhero"];
            getHeroInfo_Url = (string)colWebGlobals["getheroinfo"];
            buildCity_Url = (string)colWebGlobals["buildcity"];
            makeFriend_Url = (string)colWebGlobals["makefriend"];
            loadFriends_Url = (string)colWebGlobals["loadfriends"];
            sendChatMessage_Url = (string)colWebGlobals["sendchatmessage"];
            loadMessages_Url = (string)colWebGlobals["loadmessages"];
            uploadVoice_Url = (string)colWebGlobals["uploadvoice"];
            voiceStorage_Url = (string)colWebGlobals["voicestorage"];
            // Key names do not always match field names: digtreasure feeds addCardOrPiece_Url,
            // loadbuilditems feeds loadBuildingItems_Url, and buyorcancelsell feeds
            // buyOrCancelSellCard_Url.
            addCardOrPiece_Url = (string)colWebGlobals["digtreasure"];
            getAchievements_Url = (string)colWebGlobals["getachievements"];
            updateAchievements_Url = (string)colWebGlobals["updateachievements"];

            loadPlayerTasks_Url = (string)colWebGlobals["loadplayertasks"];
            loadMyAcceptTasks_Url = (string)colWebGlobals["loadmyaccepttasks"];
            publishTask_Url = (string)colWebGlobals["publishtask"];
            acceptPlayerTask_Url = (string)colWebGlobals["acceptplayertask"];
            getTransfer_Url = (string)colWebGlobals["gettransfer"];
            saveTransfer_Url = (string)colWebGlobals["savetransfer"];
            getChildOrg_Url = (string)colWebGlobals["getchildorg"];
            getUserResource_Url = (string)colWebGlobals["getuserresource"];
            getHerosByCityId_Url = (string)colWebGlobals["getherosbycityid"];
            getCityTroops_Url = (string)colWebGlobals["getcitytroops"];
            getCityInfo_Url = (string)colWebGlobals["getcityinfo"];
            updateCityInfo_Url = (string)colWebGlobals["updatecityinfo"];
            getBuildingCost_Url = (string)colWebGlobals["getbuildingcost"];
            buildItem_Url = (string)colWebGlobals["builditem"];
            updateHeroCity_Url = (string)colWebGlobals["updateherocity"];

            mergeCards_Url = (string)colWebGlobals["mergecards"];
            mergeHeros_Url = (string)colWebGlobals["mergeheros"];
            mergePieces_Url = (string)colWebGlobals["mergepieces"];

            getCardPieces_Url = ((string)colWebGlobals["getcardpieces"]);
            getUserTBox_Url = (string)colWebGlobals["getusertbox"];
            updateTBox_Url = (string)colWebGlobals["updatetbox"];
            
            updateCardRep_Url = (string)colWebGlobals["updatecardrep"];
            
            updateCityBuilding_Url = (string)colWebGlobals["updatecitybuilding"];
            recruitHero_Url = (string)colWebGlobals["recruithero"];
            recruitTroop_Url = (string)colWebGlobals["recruittroop"];
            buyTroop_Url = (string)colWebGlobals["buytroop"];
            updateResources_Url = (string)colWebGlobals["updateresources"];
            updateMagicPower_Url = (string)colWebGlobals["updatemagicpower"];
            updateHeroXP_Url = (string)colWebGlobals["updateheroxp"];
            refreshTroops_Url = (string)colWebGlobals["refreshtroops"];
            loadBuildingItems_Url = (string)colWebGlobals["loadbuilditems"];
            updateBuildingItem_Url = (string)colWebGlobals["updatebuilditem"];
            openTBox_Url = (string)colWebGlobals["opentbox"];

            addHero_Url = (string)colWebGlobals["addhero"];
            setMainHero_Url = (string)colWebGlobals["setmainhero"];
            loadRank_Url = (string)colWebGlobals["loadrank"];
            getGeo_Url = (string)colWebGlobals["getgeo"];
            checkIn_Url = (string)colWebGlobals["checkin"];
            loadReports_Url = (string)colWebGlobals["loadreports"];
            readReport_Url = (string)colWebGlobals["readreport"];

            // Misc Server
            registerMiscServer_Url = (string)colWebGlobals["registermiscserver"];
            unregisterMiscServer_Url = (string)colWebGlobals["unregistermiscserver"];
            awardHero_Url = (string)colWebGlobals["awardhero"];
            updateMaterialOwnership_Url = (string)colWebGlobals["updatematerialownership"];

            loadCard_Url = (string)colWebGlobals["loadcard"];
            getPlayerNameById_Url = (string)colWebGlobals["getplayernamebyid"];
            loadCardsByHeroId_Url = (string)colWebGlobals["loadcardsbyheroid"];
            loadSellingCards_Url = (string)colWebGlobals["loadsellingcards"];
            sellCard_Url = (string)colWebGlobals["sellcard"];
            buyOrCancelSellCard_Url = (string)colWebGlobals["buyorcancelsell"];


            
            // Runs last so that getMapServer_Url, assigned above, is already set when the server
            // lists are fetched.
            InitMapServers(commKey);
        }


        /// <summary>
        /// Empties all three server lists and fetches them again with the given key. If the reply
        /// contains "invalid", the lists stay empty, so lookups return false or null until a later
        /// refresh succeeds.
        /// </summary>
        public void UpdateServers(string commkey)
        {
            lock (arrayMapServers.SyncRoot)
            {
                arrayMapServers.Clear();
            }
            lock (arrayBattleServers.SyncRoot)
            {
                arrayBattleServers.Clear();
            }
            // battleEpIdx is not reset here. The modulo in BattleEp brings it back into range on
            // the next call.
            arrayChatServers.Clear();
            InitMapServers(commkey);
        }
        


        /// <summary>
        /// Get all the map servers
        /// </summary>
        private void InitMapServers(string commKey)
        {
            string url = getMapServer_Url;
            string param = "tmp=1";
            // The body is always the fixed "tmp=1". CommonGlobals.token is read at the moment of
            // the call, so it must already hold its value.
            string res = Utils.PostWebRequest(url, param, commKey, CommonGlobals.token);
            // A reply containing "invalid" anywhere in its text counts as an error. The method
            // then returns without touching the lists.
            if(res.Contains("invalid"))
            {
                Utils.WriteLog("getMapServer returns error:" + res, LogLevel.Error);
                return;
            }

            System.Xml.XmlDocument objDom = new System.Xml.XmlDocument();
            // A reply that is not well-formed XML makes LoadXml throw XmlException, which reaches
            // the caller of Init or UpdateServers with no servers added.
            objDom.LoadXml(res);

            System.Xml.XmlNodeList itemList = objDom.SelectNodes("/servers/mapsvrs/svr");

            System.Xml.XmlNode item;
            MapSvr svr;
            foreach (Object o in itemList)
            {
                item = (System.Xml.XmlNode)o;
                // Each svr node is handed whole to MapSvr, which supplies the ip, ports and bounds
                // that the lookups use.
                svr = new MapSvr(item);
                lock (arrayMapServers.SyncRoot)
                {
                    // The lock is taken once per add, so a lookup that runs between adds sees only
                    // the servers added so far.
                    arrayMapServers.Add(svr);
                }
            }

            // Get all Battle Servers.
            itemList = objDom.SelectNodes("/servers/battlesvrs/svr");
            
            foreach (Object o in itemList)
            {
                item = (System.Xml.XmlNode)o;
                // A missing ip, port or svrtype child makes SelectSingleNode return null and
                // InnerText throw NullReferenceException. A non-numeric value makes int.Parse
                // throw FormatException. In both cases, entries added before the bad one stay in
                // the lists.
                String ip = item.SelectSingleNode("ip").InnerText;
                int port = int.Parse(item.SelectSingleNode("port").InnerText);
                int svrType = int.Parse(item.SelectSingleNode("svrtype").InnerText);

                // IPAddress.Parse throws FormatException if the ip text is not a valid address.
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ip), port);

                // Only 0 means a battle server. Any other value, such as 1 or -1, sends the
                // endpoint to the chat list.
                if (svrType == 0)
                {
                    lock (arrayBattleServers.SyncRoot)
                    {
                        arrayBattleServers.Add(ep);
                    }
                }
                else
                    arrayChatServers.Add(ep);

            }

        }
        
        /// <summary>
        /// Check whether the specified end point belongs to a map server
        /// </summary>
        
        public bool IsMapHost(IPEndPoint ep)
        {
            // Matches on the address alone and ignores the port. It returns true at the first map
            // server with the same address.
            MapSvr svr;
            lock (arrayMapServers.SyncRoot)
            {
                for (int i = 0; i < arrayMapServers.Count; ++i)
                {
                    svr = (MapSvr)arrayMapServers[i];
                    // This is an exact text comparison, so svr.ip must be written in the same form
                    // that IPAddress.ToString produces.
                    if (svr.ip == ep.Address.ToString())
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get end point for a particular MapId
        /// </summary>
        /// <param name="mapid">MapId for the map that we wanna get the client to its data server</param>
        public IPEndPoint MapDataEp(string mapid)
        {
            IPEndPoint ep = null;
            // mapid is expected as corner_grid. For example, "12_40" gives cornerid 12 and gridid
            // 40, and any further parts such as "_7" are ignored. A mapid without an underscore
            // makes strids[1] throw IndexOutOfRangeException, and non-numeric parts make int.Parse
            // throw FormatException.
            string[] strids = mapid.Split('_');
            int cornerid = int.Parse(strids[0]);
            int gridid = int.Parse(strids[1]);

            MapSvr svr;
            lock (arrayMapServers.SyncRoot)
            {
                for (int i = 0; i < arrayMapServers.Count; ++i)
                {
                    svr = (MapSvr)arrayMapServers[i];
                    // All four bounds are strict. A server with left 0, right 100, top 0 and
                    // bottom 50 accepts gridid 1 to 99 and cornerid 1 to 49, so a value exactly on
                    // an edge is not matched by that server. When boxes overlap, the first server
                    // in list order wins.
                    if (gridid > svr.left && gridid < svr.right &&
                        cornerid < svr.bottom && cornerid > svr.top)
                    {
                        // Builds a new endpoint from the server's data port on each call, parsing
                        // svr.ip again each time.
                        ep = new IPEndPoint(IPAddress.Parse(svr.ip), svr.dataport);
                        return ep;
                    }
                }
            }
            // Callers get null when no box contains the id and must check for it before
            // connecting.
            Utils.WriteLog("Can't find the map data server for MapId:" + mapid, LogLevel.Warning);
            return null;
        }

        /// <summary>
        /// Parses and searches exactly like MapDataEp, with the same corner_grid format, strict
        /// bounds and first-match rule. It differs only in returning the picture port and in its
        /// log text.
        /// </summary>
        public IPEndPoint MapPicEp(string mapid)
        {
            IPEndPoint ep = null;
            string[] strids = mapid.Split('_');
            int cornerid = int.Parse(strids[0]);
            int gridid = int.Parse(strids[1]);

            MapSvr svr;
            lock (arrayMapServers.SyncRoot)
            {
                for (int i = 0; i < arrayMapServers.Count; ++i)
                {
                    svr = (MapSvr)arrayMapServers[i];
                    if (gridid > svr.left && gridid < svr.right && 
                        cornerid < svr.bottom && cornerid > svr.top)
                    {
                        ep = new IPEndPoint(IPAddress.Parse(svr.ip), svr.picport);
                        return ep;
                    }
                }
            }
            Utils.WriteLog("Can't find the map picture server for MapId:" + mapid, LogLevel.Warning);
            return null;
        }

        /// <summary>
        /// Hands out battle endpoints in rotation. It returns null with a warning while the list is
        /// empty, for example before Init or after a refresh whose reply was rejected.
        /// </summary>
        public IPEndPoint BattleEp
        {
            get
            {
                IPEndPoint ep;
                lock (arrayBattleServers.SyncRoot)
                {
                    if (arrayBattleServers.Count == 0)
                    {
                        Utils.WriteLog("Can't find a battle server", LogLevel.Warning);
                        return null;
                    }
                    // With 3 servers and the index at 0, successive calls return indexes 1, 2, 0,
                    // 1. If a refresh shrinks the list to 2 while the index is 4, the next call
                    // uses (4 + 1) % 2 = 1, so the index is always back in range before it is
                    // read.
                    battleEpIdx = (battleEpIdx + 1) % arrayBattleServers.Count;
                    ep = (IPEndPoint)arrayBattleServers[battleEpIdx];
                }
                return ep;
            }
        }


	}
}
