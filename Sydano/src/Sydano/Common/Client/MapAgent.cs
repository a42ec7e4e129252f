/*
 * Runs the client side of the map: a background thread receives UDP packets from the map servers,
 * splits them into PDUs and dispatches each by its action name to a handler. Each handler updates
 * the cached map blocks, the user's own heroes, cities and resources, and posts work for the UI
 * thread to a message queue. The public methods run on the calling thread and send requests over
 * the same UDP socket: moves, position changes, city building, chat, combat and resource or hero
 * loads. Map blocks are kept in a synchronized hashtable plus a most-recently-used linked list
 * that caps how many stay cached. Map pictures are cached on disk as JPEG files, and evicting a
 * block deletes its file. Construct the agent, call Start once, select a block with GotoMapBlock
 * before using methods that read the current block, and call Stop at the end.
 */
using System;
using System.Collections;
using Sydano.Common;
using Sydano.Common.Client;
using System.Xml.XPath;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using System.IO;
using System.Collections.Generic;

namespace Sydano.Common.Client
{
	/// <summary>
	/// One instance owns the receive thread and the block cache. Many handlers read and write
	/// shared state on Globals, so they interleave with UI-thread calls and rely on SyncRoot locks.
	/// </summary>
	public class MapAgent
	{
		/// <summary>
		/// Eviction runs only when the hash holds more than this many blocks, and it removes one
		/// block. Adding the 501st block therefore brings the count back to 500.
		/// </summary>
		const int MaxBlockNum = 500;

		/// <summary>
		/// Start sets this before the thread starts so the loop does not exit at once. Stop clears
		/// it so the loop ends on its next check.
		/// </summary>
		private bool isRunning = false;
		/// <summary>
		/// Created once in the constructor. A Thread can be started only once, so this agent cannot
		/// be restarted after Stop.
		/// </summary>
		private Thread thAgent;

		/// <summary>
		/// Head of the MRU list, linked through MapBlock.Prev and Next. Only UpdateMapBlockCache
		/// changes this and the tail.
		/// </summary>
		private MapBlock headRecentUsed = null;
		/// <summary>
		/// Tail of the MRU list. It is the block removed when the cache grows past MaxBlockNum.
		/// </summary>
		private MapBlock tailLessRecentUsed = null;
		/// <summary>
		/// Keyed by map id. The synchronized wrapper covers single calls, but lookups followed by
		/// adds, and enumeration, still take SyncRoot.
		/// </summary>
		private Hashtable hashMapblocks;
		/// <summary>
		/// Keyed by the localized province name, the same string passed to each ProvinceOrg.
		/// </summary>
		public Hashtable hashProvinces;
		public Hashtable hashFakeHeros = new Hashtable();
		/// <summary>
		/// Holds every chat message received, capped by AddMessageSlider. Readers should lock
		/// SyncRoot, as the agent thread appends here.
		/// </summary>
		public ArrayList arrayAllMessages = new ArrayList();
		/// <summary>
		/// Holds only World and Map range messages, with the same cap.
		/// </summary>
		public ArrayList arrayWorldMessages = new ArrayList();

		/// <summary>
		/// Set only by GotoMapBlock. Most handlers and UI methods dereference it, so they need a
		/// block selected first.
		/// </summary>
		private MapBlock currentMapBlock;
		/// <summary>
		/// Each map picture is stored here as the map id plus ".jpg". UpdateMapBlockCache deletes
		/// the file when it evicts the block.
		/// </summary>
		private readonly string cachePath = Application.persistentDataPath + "/cache/";
		private System.Random rnd = new System.Random();
		/// <summary>
		/// Set when the user takes a fortified point before that task is complete. Nothing in this
		/// class clears it.
		/// </summary>
		public bool bShowFortifiedTask = false;
		/// <summary>
		/// Set by CreateNewPlayerCombat. Nothing in this class clears it.
		/// </summary>
		public bool bInNewPlayerCombat = false;
		public System.DateTime lastCombatTime = DateTime.MinValue;

		/// <summary>
		/// Builds the thread without starting it. It also replaces the shared Globals.waiting4Move
		/// and Globals.movingHeros collections, so a second agent would reset them.
		/// </summary>
		public MapAgent()
		{
			thAgent = new Thread (new ThreadStart (ThreadProc));
			Globals.waiting4Move = new ArrayList ();
			Globals.movingHeros = new Hashtable ();
			hashMapblocks = Hashtable.Synchronized (new Hashtable ());
			hashProvinces = new Hashtable ();
			// Fills one ProvinceOrg for every Province value from HuBei up to, but not including,
			// END. The localized name is used as the key, so two provinces with the same
			// localized name would make Add throw.
			for(Province i = Province.HuBei; i < Province.END; i++)
			{
				ProvinceOrg pOrg = new ProvinceOrg(Globals.locHelper.ToLoc(i.ToString()));
				hashProvinces.Add(Globals.locHelper.ToLoc(i.ToString()), pOrg);
			}
		}

        /// <summary>
        /// Returns the live synchronized table. A caller that enumerates it must lock SyncRoot,
        /// because the agent thread adds and evicts blocks.
        /// </summary>
        public Hashtable MapBlocks
        {
            get
            {
                return hashMapblocks;
            }
        }

        public MapBlock CurrentMapBlock
        {
            get
            {
                return currentMapBlock;
            }
        }

		/// <summary>
		/// Port 0 binds the socket to any free local port; replies come back to that port. The
		/// receive buffer is set to 512000 bytes before the thread begins reading.
		/// </summary>
		public void Start()
		{
			Globals.clientMapData = new UdpClient(0);
			Globals.clientMapData.Client.ReceiveBufferSize = 512000;
			isRunning = true;
			thAgent.Start ();
		}

		/// <summary>
		/// Any exception from closing the socket or joining the thread is ignored, so Stop never
		/// throws.
		/// </summary>
		public void Stop()
		{
			try 
			{
				isRunning = false; 
				Globals.clientMapData.Close ();
				// Clearing isRunning first makes the loop exit on its next check. Closing the
				// socket unblocks the pending receive. Join then waits for the thread to finish,
				// so Start must not be called again on this agent, because the thread object has
				// been used.
				// Wait until thread is really finished
				thAgent.Join ();	// 等待thAgent真的退出
			} 
			catch (Exception ) 
			{
			}
		}

		//判断中点是否处于战斗状态
		private bool IsCellInBattle(int x, int y)
		{
			// Returns false for an empty cell. Otherwise it returns the occupant's battle flag,
			// which HandleHeroFight keeps current.
			ObjectOnMap obj = (ObjectOnMap)currentMapBlock.Matrix [x, y];
			if(obj == null)
			{
				return false;
			}
			return obj.bInBattle;
		}

		/// <summary>
		/// Runs in two passes because removing items while walking the list by index would skip the
		/// item after each removal. The lock keeps other threads from changing the queue between
		/// the passes.
		/// </summary>
		public void ClearWaitingMoving(long heroid)
		{
			ArrayList removedArray = new ArrayList();
			lock(Globals.waiting4Move.SyncRoot)
			{
				for (int i = 0; i < Globals.waiting4Move.Count; i++) 
				{
					WaitingMoveHero wmh = (WaitingMoveHero)Globals.waiting4Move [i];
					if (wmh.mh.Id == heroid) 
					{
						removedArray.Add (wmh);
					}
				}
				for (int j = 0; j < removedArray.Count; j++)
				{
					WaitingMoveHero removedWmh = (WaitingMoveHero)removedArray [j];
					Globals.waiting4Move.Remove (removedWmh);
				}
			}
		}

		/// <summary>
		/// A* runs here only to check that a path exists. The request carries just the target cell,
		/// not the path. A null path returns quietly. A path of one point means the hero is already
		/// at the target, so nothing is sent. Any queued steps for this hero are dropped before the
		/// request goes out. A NullReferenceException, for example when no block is selected, shows
		/// the "HeroNotMove" message box; other errors are only logged.
		/// </summary>
		public void MoveHeroToPos(Hero h, int xpos, int ypos)
		{
			string currentMapId = string.Empty;
			AStarPoint sp = new AStarPoint();
			sp.x = h.xpos;
			sp.y = h.ypos;
			AStarPoint sp_t = new AStarPoint();
			sp_t.x = xpos;
			sp_t.y = ypos;
			AStar astar = new AStar(h.ownerid);
			try
			{
                currentMapId = CurrentMapBlock.MapId;
                Stack trace = astar.FindWay(sp, sp_t, currentMapBlock.Matrix);
				if(trace == null)
				{
					return ;
				}
				else
				{
					if(trace.Count > 1)
					{
						ClearWaitingMoving(h.id);
						MoveHeroPdu mhPdu = MoveHeroPdu.createRequestPDU(CommonGlobals.token, h.id, currentMapId, xpos, ypos);
						System.Net.IPEndPoint serverIp = CommonGlobals.serverRouter.MapDataEp(currentMapId);
						Utils.SendBigPacket(Globals.clientMapData, mhPdu.ToBytes(), serverIp);
					}
					else
					{
						Debug.Log("can't move");
					}
				}
			}
			catch(NullReferenceException )
			{
				MessageBox.Show(Globals.locHelper.ToLoc("HeroNotMove"));
			}
			catch(Exception e)
			{
				Utils.WriteLog("MoveHeroToPos occurs error:" + e + ",currentMap=" + currentMapId + ",hero mapid=" + h.mapid, LogLevel.Info);
				Debug.Log(e);
			}
		}

		// Called by Unity UI Thread only
		public void SetHeroPosition(long heroid, string mapid, int xpos, int ypos)
		{
			// Only heroes in the user's own table can be moved. Other ids are logged and ignored.
			if(!Globals.Me.hashHeros.ContainsKey(heroid))
			{
                Utils.WriteLog("It's not my hero. Can't move the hero id=" + heroid, LogLevel.Info);
				return;	//It's not my hero...
			}
			Hero h = (Hero)Globals.Me.hashHeros[heroid];
			// Skips the request when the hero is already at that map and cell.
			if(h.mapid == mapid && h.xpos == xpos && h.ypos == ypos)
			{
				//same position, no need to move
				return;
			}
            UpdatePositionPdu upPdu = UpdatePositionPdu.createRequestPDU(Globals.Me.guidUser, (int)heroid, mapid, xpos, ypos);
            // A move within one map goes to that map's server only.
            if (h.mapid == mapid)
            {
				System.Net.IPEndPoint serverIp = CommonGlobals.serverRouter.MapDataEp(mapid);
                Utils.SendBigPacket(Globals.clientMapData, upPdu.ToBytes(), serverIp);
            }
            else
            {
                // A move across maps is sent to the server of the hero's current map. If the
                // target map is served by a different endpoint, it is sent there too, so each
                // server learns of the change.
                System.Net.IPEndPoint curServer = CommonGlobals.serverRouter.MapDataEp(h.mapid);
				System.Net.IPEndPoint targetServer = CommonGlobals.serverRouter.MapDataEp(mapid);
                Utils.SendBigPacket(Globals.clientMapData, upPdu.ToBytes(), curServer);
                if (!curServer.Equals(targetServer))
                {
                    Utils.SendBigPacket(Globals.clientMapData, upPdu.ToBytes(), targetServer);
                }
            }
        }

        // 玩家点击切换地图
		public void GotoMapBlock(string mapid)
		{
			// Selecting the block that is already current does nothing. This keeps repeated clicks
			// from sending new hero and resource requests.
			if(currentMapBlock != null && mapid == CurrentMapBlock.MapId)
			{
				return;
			}
			MapBlock mb = GetMapBlock(mapid);
			// The current block is set before the requests go out. The replies for this map id
			// then pass the current-map checks in the handlers.
			currentMapBlock = mb;
			currentMapBlock.AsyncUpdateMapPic();
			currentMapBlock.AsyncUpdateName();
            RequestHerosFromServer(mapid);
			RequestResourceFromServer(mapid);
		}

		/// <summary>
		/// Picks one of the four edge midpoints with equal chance. For example, with X_Desktop 20
		/// and Y_Desktop 10 the cell is (0,5), (19,5), (10,0) or (10,9).
		/// </summary>
		private void GetRandomGate(ref int xpos, ref int ypos)
		{
			switch (rnd.Next(4))
			{
			case 0:
				xpos = 0;
				ypos = CommonGlobals.Y_Desktop / 2;
				break;
			case 1:
				xpos = CommonGlobals.X_Desktop - 1;
				ypos = CommonGlobals.Y_Desktop / 2;
				break;
			case 2:
				xpos = CommonGlobals.X_Desktop / 2;
				ypos = 0;
				break;
			default:
				xpos = CommonGlobals.X_Desktop / 2;
				ypos = CommonGlobals.Y_Desktop - 1;
				break;
			}
		}

		/// <summary>
		/// Makes a hero from a fixed id list walk on the current block without any server. The
		/// owner "test1" is what OnArrivePosition checks to remove such heroes when they reach a
		/// gate.
		/// </summary>
		public void FakeHeroAction()
		{
			long[] heroIds = {18, 19, 22, 24, 79, 87, 102, 103, 106, 107};
			// Minute / 11 gives 0 to 5. rnd.Next(n, n + 4) then picks index n to n + 3, so the
			// index stays at 8 or below, within the 10 ids. At minute 37, n is 3, so the hero is
			// one of indices 3 to 6.
			int nFirstIndex = DateTime.Now.Minute / 11;      //0~5
			long heroid = heroIds [rnd.Next (nFirstIndex, nFirstIndex + 4)];
			int targetX = 0;
			int targetY = 0;
			string targetMapId = CurrentMapBlock.MapId;
			// The target is, with even chance, either a gate midpoint or any cell of the desktop
			// grid.
			if (rnd.Next (2) == 0) 
			{
				//返回从四个大门中随机选取一个目标点
				GetRandomGate(ref targetX, ref targetY);
			} 
			else 
			{
				//随机从整个地图中选目标位置
				targetX = rnd.Next (CommonGlobals.X_Desktop);
				targetY = rnd.Next (CommonGlobals.Y_Desktop);
			}
			Hero h;
			// An id already on the block is reused from its MovingHero. Otherwise a new hero is
			// created and added to the block's hero table.
			if(!CurrentMapBlock.HasHero(heroid))
			{
				h = new Hero();
				h.id = heroid;
				h.ownerid = "test1";
                h.typeid = rnd.Next(0, 8);
                h.rank = 2;
				// A new fake hero spawns at a random gate, and the move starts from the spawn cell
				// towards the target chosen above.
				int spawnX = 0;
				int spawnY = 0;
				GetRandomGate (ref spawnX, ref spawnY);  //填充heroid的出生点
				h.xpos = spawnX;
				h.ypos = spawnY;
				h.mapid = CurrentMapBlock.MapId;
				MovingHero mh = new MovingHero(h, CurrentMapBlock.MapId, spawnX, spawnY);
				CurrentMapBlock.hashHeros.Add(heroid, mh);
			}
			else
			{
				h = ((MovingHero)CurrentMapBlock.hashHeros[heroid]).hero;
			}
			// Runs A* from the hero's current cell and queues each step on the block.
			StartMoveHero(h, CurrentMapBlock.MapId, targetX, targetY);
		}


        /// <summary>
        /// Converts the coordinate to grid indices and builds the key with zoom digit 0. The string
        /// overload then selects that block.
        /// </summary>
        public void GotoMapBlock(double lat, double lon)
        {
            int index_lat = 0, index_lon = 0;
            Utils.LonLat2MapIndex(lat, lon, out index_lat, out index_lon);
            string mapId = Utils.getMapKey(index_lat, index_lon, 0);
            GotoMapBlock(mapId);
        }
			
		/// <summary>
		/// The hero must already stand on the build cell, and that cell must be empty.
		/// </summary>
		public void BuildCity(Hero h)
		{
			//这里假设h已经到达了build的位置
			string mapid = h.mapid;
			long heroid = h.id;
			int xpos = h.xpos;
			int ypos = h.ypos;
			if(CurrentMapBlock.Matrix[xpos, ypos] != null)
			{
				MessageBox.Show(Globals.locHelper.ToLoc("CannotBuildCity"));
				return;
			}
			int nNextCityCost = Globals.cost4City;
			int nCurCityNum = Globals.Me.hashCities.Count;
			// The first city has no cost. Later cities need each of the five resources to be at
			// least cost4City; if any one falls short, the request is refused. Resources are
			// deducted only when the server's buildcity reply arrives, in HandleBuildCity.
			if (nCurCityNum > 0) 
			{
				if (Globals.Me.AllResources.gold < nNextCityCost
				    || Globals.Me.AllResources.crystal < nNextCityCost
				    || Globals.Me.AllResources.iron < nNextCityCost
				    || Globals.Me.AllResources.stone < nNextCityCost
				    || Globals.Me.AllResources.wood < nNextCityCost)
				{
					MessageBox.Show (Globals.locHelper.ToLoc("NotEnoughMoney4City"));
					return;
				}
			}
			// The current city count is sent with the request.
			BuildCityPdu buildCityPdu = BuildCityPdu.createRequestPDU (Globals.Me.guidUser, mapid, xpos, ypos, 
				                            heroid, nCurCityNum);	
			System.Net.IPEndPoint serverEp = CommonGlobals.serverRouter.MapDataEp (mapid);
			Utils.SendBigPacket (Globals.clientMapData, buildCityPdu.ToBytes (), serverEp);
			AnimationHelper.Waiting (30);
		}

		//Ask server group
		public bool RequestHerosFromServer(string mapid)
		{
			bool ret = true;
            try
            {
                System.Net.IPEndPoint ipObj = null;
                if (mapid == "All")
                {
                    ipObj = CommonGlobals.serverRouter.MapDataEp(currentMapBlock.MapId);
                }
                else
                {
                    ipObj = CommonGlobals.serverRouter.MapDataEp(mapid);
                }
                LoadHeroPdu lhPdu = LoadHeroPdu.createRequestPDU(Globals.Me.guidUser, mapid);
                Utils.SendBigPacket(Globals.clientMapData, lhPdu.ToBytes(), ipObj);
            }
			catch(Exception e)
			{
				ret = false;
				Utils.WriteLog("RequestHerosFromServer occurs error:" + e, LogLevel.Info);
			}
			return ret;
		}
		//根据当前的缩放级比例是3级的，我们新建的是9级的，级差为2
		//故先计算当前3级的位置，然后根据3个偏移量确定以该位置向外5层，形成11 x 11的周围资源显示
		public void RequestResourcesNearbyFromServer(string localZoomMapid)
		{
			int currentIndex_lat, currentIndex_lon, currentZoomLevel;
			Utils.Mapid2MapIndex (localZoomMapid, out currentIndex_lat, out currentIndex_lon, out currentZoomLevel);
			for (int i = currentIndex_lat - 5; i <= currentIndex_lat + 5; i++) 
			{
				for (int j = currentIndex_lon - 5; j <= currentIndex_lon + 5; j++) 
				{
					string mapid = Utils.getMapKey(i, j);
					if (mapid != CurrentMapBlock.MapId) 
					{
						// The nearby blocks request only MATERIAL resources, while a single block goes
						// through the overload that uses 15.
						RequestResourceFromServer (mapid, LoadResourcePdu.MATERIAL);
					}
				}
			}
		}
		/// <summary>
		/// The single-argument form always asks for resource type 15.
		/// </summary>
		private bool RequestResourceFromServer(string mapid)
		{
			return RequestResourceFromServer (mapid, 15);
		}
		/// <summary>
		/// Sends one LoadResourcePdu to the map's data server. Returns false only when an exception
		/// was caught and logged. HandleLoadResources handles the reply.
		/// </summary>
		public bool RequestResourceFromServer(string mapid, int restype)
		{
			bool ret = true;
			try
			{
				System.Net.IPEndPoint ipObj = CommonGlobals.serverRouter.MapDataEp(mapid);
				LoadResourcePdu lrPdu = LoadResourcePdu.createRequestPDU(Globals.Me.guidUser, mapid, restype);
				Utils.SendBigPacket(Globals.clientMapData, lrPdu.ToBytes(), ipObj);
			}
			catch(Exception e)
			{
				ret = false;
				Utils.WriteLog("RequestResourceFromServer occurs error:" + e, LogLevel.Info);
			}
			return ret;
		}

		/// <summary>
		/// Converts a coordinate to the zoom-0 key and delegates to the string overload.
		/// </summary>
		private byte[] LoadMapPicFromServerOrCache(double lat, double lon)
		{
            int index_lat = 0, index_lon = 0;
            Utils.LonLat2MapIndex(lat, lon, out index_lat, out index_lon);
            string mapId = Utils.getMapKey(index_lat, index_lon, 0);
            return LoadMapPicFromServerOrCache(mapId);
		}

		//此方法会被外部调用，做公共地图的管理
		public byte[] LoadMapPicFromServerOrCache(string mapid)
		{
			int scale = int.Parse(mapid.Substring(mapid.Length-1));
            string fileName = mapid;
			string fullFileName = cachePath + fileName + ".jpg";
			// The directory is created on first use, so the File.Exists check and the write below
			// have a place to go.
			if(!Directory.Exists(cachePath))
			{
				Directory.CreateDirectory(cachePath);
			}
			byte[] img;
			if(File.Exists(fullFileName))
			{
				using (FileStream stream = new FileStream(fullFileName, FileMode.Open))
				{
					int streamLength = (int)stream.Length;

					img = new byte[streamLength];
					int rcvLen = (int)stream.Length;
					int startIndex = 0;
					// Read may return fewer bytes than asked. The loop advances startIndex until
					// all bytes are in or Read returns 0 at end of file.
					while(rcvLen > 0)
					{
						int numBytesRead = stream.Read(img, startIndex, rcvLen);
						if(numBytesRead == 0)
							break;
						startIndex += numBytesRead;
						rcvLen -= numBytesRead;
					}
				}
			}
			else
			{
                System.Net.IPEndPoint ipObj = CommonGlobals.serverRouter.MapPicEp(mapid);
                LoadMapPdu lmPdu = LoadMapPdu.createRequestPDU(Globals.Me.guidUser, mapid, scale);
				img = lmPdu.ToBytes();

				// One connection per picture: send the LoadMapPdu, read one reply packet, then
				// close. That reply is both cached and returned.
				TcpClient tmpClient = new TcpClient();
				tmpClient.Connect(ipObj);
				Utils.SendBigPacket(tmpClient, img);

				img = Utils.ReceiveBigPacket(tmpClient);
				using(FileStream stream = File.OpenWrite(fullFileName))
				{
					stream.Write(img, 0, img.Length);
				}

				tmpClient.Close();
			}
			return img;	
		} 

		/// <summary>
		/// Each received packet may hold several PDUs, and each is dispatched in order on this
		/// thread. So the handlers must post UI work to the message queue rather than touch views.
		/// A SocketException is ignored; after Stop closes the socket, the loop then ends because
		/// isRunning is false. Other exceptions are logged and the loop continues, so one bad
		/// packet does not end the thread.
		/// </summary>
		protected void ThreadProc()
		{
		    byte[] ret = null;
			while (isRunning)
			{
				try
				{
					ret = Utils.ReceiveBigPacket(Globals.clientMapData);
					// A null packet is skipped and the thread goes back to receiving.
					if(ret == null)
						continue;
					PDU[] pdus = PDU.FromMsg(ret);
					if(pdus == null)
					{
						Utils.WriteLog("Received null response in ThreadProc", LogLevel.Error);
						continue;
					}
					for(int i = 0; i < pdus.Length; i++)
					{
						PDU pdu = pdus[i];
						// Callback for Location updated
						switch(pdu.Action)
						{
						case "removehero":
							HandleRemoveHero(pdu);
							break;
						case "loadresource":
							HandleLoadResources(pdu);
							break;
						case "updateposition":
							HandleUpdatePosition(pdu);
							break;
						case "movehero":
							HandleMoveHero(pdu);
							break;
						case "loadhero":
						    HandleLoadHero(pdu);
							break;
						case "buildcity":
							HandleBuildCity(pdu);
							break;
						case "createcombatsession":
							HandleCreateCombatSession(pdu);
							break;
                        case "createnewplayercombatsession":
                            HandleCreateNewPlayerCombatSession(pdu);
                            break;
						case "quickjoincombat":
							HandleQuickJoinCombat(pdu);
							break;
						case "updatecityinfo":
							HandleUpdateCityInfo(pdu);
							break;
						case "herofight":
							HandleHeroFight(pdu);
							break;
						case "updatecombatherostatus":
							HandleUpdateCombatHeroStatus(pdu);
							break;
						case "involvecombat":
							HandleInvolveCombat(pdu);
							break;
                        case "chat":
                            HandleChat(pdu);
                            break;
						case "awardmaterial":
							HandleAwardMaterial(pdu);
							break;
						case "dig":
							HandleDigPdu(pdu);
							break;
						default:
							Debug.Log("MapAgent-Received unknown action PDU:" + pdu.Action);
							break;
						}
					}
				}
			    catch (SocketException)
                {
			    }
                catch (ThreadAbortException )
                {
                }
                catch (Exception e)
                {
                    Utils.WriteLog("ThreadProc occur error:" + e, LogLevel.Info);
                }
			}
		}
		
		/// <summary>
		/// Digs on other maps are ignored. For the current map, every dig, by anyone, is posted to
		/// the UI. Only a dig by this user then adds loot: materials add num, while each box type
		/// adds exactly one box. Dig types not listed add nothing.
		/// </summary>
		private void HandleDigPdu(PDU pdu)
		{
			DigPdu dPdu = new DigPdu(pdu);
			MessageQueue.Message msg = null;
			string mapid = dPdu.MapId;
			int xpos = dPdu.XPos;
			int ypos = dPdu.YPos;
			DigType digType = dPdu.DigId;
			int num = dPdu.Num;
			if (mapid != currentMapBlock.MapId) 
			{
				return;
			}
			msg = new MessageQueue.Message ();
			msg.message = MessageQueue.MessageType.WM_CLIENT_DIG;
			msg.wparam = dPdu;
			Globals.msgQueue.PostMessage (msg);
			if (dPdu.UserGuid != Globals.Me.guidUser) 
			{
				Debug.Log ("Not me in dig?");
				return;
			}
			// Resource add
			switch(digType) 
			{
			case DigType.Wood:
				Globals.Me.AddResource(MaterialType.wood, num);
				break;
			case DigType.Stone:
				Globals.Me.AddResource(MaterialType.stone, num);
				break;
			case DigType.food:
				Globals.Me.AddResource(MaterialType.FOOD, num);
				break;
			case DigType.Iron:
				Globals.Me.AddResource(MaterialType.iron, num);
				break;
			case DigType.Crystal:
				Globals.Me.AddResource(MaterialType.crystal, num);
				break;
			case DigType.WoodBox:
				Globals.Me.AddTBox(BoxType.woodBox, 1);
				break;
			case DigType.IronBox:
				Globals.Me.AddTBox(BoxType.ironBox, 1);
				break;
			case DigType.CuprumBox:
				Globals.Me.AddTBox(BoxType.cuprumBox, 1);
				break;
			case DigType.SilverBox:
				Globals.Me.AddTBox(BoxType.silverBox, 1);
				break;
			case DigType.GoldBox:
				Globals.Me.AddTBox(BoxType.goldBox, 1);
				break;
			default:
				break;
			}
		}
		
		/// <summary>
		/// The hero's block is found through GetHeroCurrentMapBlock's search order. If no cached
		/// block holds the hero, nothing changes.
		/// </summary>
		private void HandleRemoveHero(PDU pdu)
		{
			RemoveHeroPdu rmPdu = new RemoveHeroPdu(pdu);
			string mapid = rmPdu.MapId;
			long heroid = rmPdu.HeroId;
			MapBlock mb = GetHeroCurrentMapBlock(heroid, mapid);
			if(mb != null)
			{
				mb.RemoveHero(heroid);
			}
		}

		/// <summary>
		/// Applies to any cached block, not only the current one. The lock keeps the ContainsKey
		/// check and the read together, so an eviction cannot fall between them. Unknown maps are
		/// ignored.
		/// </summary>
		private void HandleAwardMaterial(PDU pdu)
		{
			AwardMaterialPdu ampdu = new AwardMaterialPdu(pdu);
			string mapid = ampdu.MapId;
			lock(hashMapblocks.SyncRoot)
			{
				if(hashMapblocks.ContainsKey(mapid))
				{
					MapBlock mb = (MapBlock)hashMapblocks[mapid];
					mb.RemoveMaterial(ampdu.XPos, ampdu.YPos, ampdu.ResId);
				}
			}
		}
		/// <summary>
		/// Each list is trimmed only when it holds more than 100 entries, before the add, so it
		/// levels off at 101 messages. Only World and Map messages go into the world list.
		/// </summary>
		private void AddMessageSlider(ChatMessage m, ChatRange cr)
		{
			lock (arrayAllMessages.SyncRoot) 
			{
				if (arrayAllMessages.Count > 100) {
					arrayAllMessages.RemoveAt (0);
				}
				arrayAllMessages.Add (m);
			}
			if(cr == ChatRange.World || cr == ChatRange.Map)
			{
				lock (arrayWorldMessages.SyncRoot) 
				{
					if (arrayWorldMessages.Count > 100) {
						arrayWorldMessages.RemoveAt (0);
					}
					arrayWorldMessages.Add (m);
				}
			}
		}
		
		/// <summary>
		/// Every message goes to the slider lists first. Only Personal messages are also stored per
		/// conversation, keyed by the other party's guid. A personal message where the user is
		/// neither speaker nor target is logged and not stored, although it stays in the slider
		/// lists.
		/// </summary>
		private void HandleChat(PDU pdu)
		{
			ChatPdu charPdu = new ChatPdu(pdu);
			ChatMessage msg = charPdu.MessageContent;
			AddMessageSlider (msg, charPdu.Range);
			string other;
			ArrayList messages;
			if (charPdu.Range == ChatRange.Personal)
			{
				if(msg.TargetId == Globals.Me.guidUser)
				{
					other = msg.SpeakerId;
				}
				else if(msg.SpeakerId == Globals.Me.guidUser)
				{
					other = msg.TargetId;
				}
				else
				{
					Debug.Log("Received wrong chat pdu:" + pdu.ToString());
					return;
				}
				// Getting or creating the conversation list happens under the dictionary lock. The
				// list itself is then appended to under its own lock.
				lock(Globals.Me.ChatMessages.SyncRoot)
				{
					if(Globals.Me.ChatMessages.ContainsKey(other))
					{
						messages = (ArrayList)Globals.Me.ChatMessages[other];							
					}
					else
					{
						messages = new ArrayList();
						Globals.Me.ChatMessages.Add(other, messages);
					}
				}
				lock(messages.SyncRoot)
				{
					messages.Add(msg);
				}
				// For voice messages, the message text is passed to VoiceRecorder.Play.
				if (msg.Type == ChatType.Voice)
				{
					VoiceRecorder.Play(msg.Text);
				}
			}
		}
		
		/// <summary>
		/// Moves on other maps are ignored. An echo for the active hero already at that cell is
		/// also skipped.
		/// </summary>
		private void HandleMoveHero(PDU pdu)
		{
			MoveHeroPdu mhPdu = new MoveHeroPdu(pdu);
			string mapid = mhPdu.MapId;
			int xpos = mhPdu.XPos;
			int ypos = mhPdu.YPos;
			long heroid = mhPdu.HeroId;
			if (mapid != CurrentMapBlock.MapId)
			{
				return;
			}
			if(Globals.Me.activeHeroId == heroid && 
			   Globals.Me.ActiveHero.mapid == mapid && Globals.Me.ActiveHero.xpos == xpos && Globals.Me.ActiveHero.ypos == ypos)
			{
				return;
			}
			lock(this.CurrentMapBlock.hashHeros.SyncRoot)
			{
				// A known hero walks a computed path to the cell. A hero not yet on the block is
				// instead placed at a random gate: a success UpdatePositionPdu is built for that
				// gate cell and passed to HandleUpdatePosition, which adds the hero through
				// MoveHeroIn.
				if(CurrentMapBlock.hashHeros.Contains(heroid))
				{	
					MovingHero mh = (MovingHero)CurrentMapBlock.hashHeros[heroid];
					StartMoveHero(mh.hero, mapid, xpos, ypos);
				}
				else
				{
					GetRandomGate(ref xpos, ref ypos);
					UpdatePositionPdu upPdu = UpdatePositionPdu.createResponsePDU(
						mhPdu.UserGuid, ErrorCode.Success, "success", heroid, mapid, xpos, ypos);
					HandleUpdatePosition(upPdu);
				}
			}
		}
		
		//Cal by caller thread
		private void StartMoveHero(Hero h, string mapid, int xpos, int ypos)
		{
			try
			{
				AStarPoint bg = new AStarPoint();
				bg.x = h.xpos;
				bg.y = h.ypos;
				AStarPoint ed = new AStarPoint();
				ed.x = xpos;
				ed.y = ypos;

				h.targetX = xpos;
				h.targetY = ypos;
				AStar astar = new AStar(h.ownerid);
				Stack trace = astar.FindWay(bg, ed, currentMapBlock.Matrix);

				if (trace == null) 
				{
					return;
				} 
				else 
				{
					trace.Pop (); 	// 源头点不要加入waitlist
					while (trace.Count > 0) 
					{
						AStarPoint point = (AStarPoint)trace.Pop ();
						object obj = currentMapBlock.Matrix [point.x, point.y];
						if (obj != null && IsCellInBattle (point.x, point.y))
						{
							Debug.Log ("Target cell is in battle. Let's stop moving");
							break;
						}
						CurrentMapBlock.StartMoveHero (h.id, mapid, point.x, point.y);
					}
				}
			}
			catch(Exception e)
			{
				Utils.WriteLog("StartMoveHero occurs an error:" + e, LogLevel.Info);
			}
		}
		
		/// <summary>
		/// Combat assignments for heroes that are not the user's are logged and dropped. For the
		/// user's own hero, the old battle state is cleaned up first. The hero's fight status and
		/// session endpoint are set, the battle agent joins, and the UI is told to show the battle.
		/// </summary>
		private void HandleQuickJoinCombat(PDU pdu)
		{
			QuickJoinCombatPdu qjcPdu = new QuickJoinCombatPdu(pdu);
			string ip = qjcPdu.Ip;
			int port = qjcPdu.Port;
			long heroid = qjcPdu.HeroId;
			CombatType ct = qjcPdu.Type;
			
			if (!Globals.Me.hashHeros.Contains (heroid)) 
			{
				Debug.Log ("Received an QuickJoinCombatPdu from other hero. pdu=" + qjcPdu.ToString());
				return;
			} 
			else 
			{
				Globals.battleAgent.Cleanup();

				Hero h = (Hero)Globals.Me.hashHeros [heroid];
				AnimationHelper.StopWaiting();
				
				h.SetFightStatus(true, true, qjcPdu.CombatId, ip, port);
				
				MessageQueue.Message msg = new MessageQueue.Message ();
				Globals.battleAgent.JoinCombat (h, ct);
				
				msg.message = MessageQueue.MessageType.WM_SHOW_BATTLE;
				Globals.globalMsg.PostMessage (msg);
			}
		}
		
		/// <summary>
		/// Only invitations with Must set are acted on, and only for a hero found in the user's
		/// table. That hero becomes the active hero. If it is already in battle nothing more
		/// happens; otherwise it joins the session like a quick join, but with the second
		/// SetFightStatus flag false.
		/// </summary>
		private void HandleInvolveCombat (PDU pdu)
		{
			InvolveCombatPdu icPdu = new InvolveCombatPdu (pdu);
			string ip = icPdu.Ip;
			int port = icPdu.Port;
			long heroid = icPdu.HeroId;
			CombatType ct = icPdu.Type;
			
			
			if (icPdu.Must) {
				Hero h = (Hero)Globals.Me.hashHeros [heroid];
				if ((Hero)Globals.Me.hashHeros [heroid] == null) {
					Debug.Log ("HandleInvolveCombat: heroid=" + heroid + " not found. PDU=" + pdu.ToString ()); 
					return;
				}
				Globals.Me.activeHeroId = h.id; 

				if (h.bInBattle) {
				} else {
					Globals.battleAgent.Cleanup ();
					MessageQueue.Message msg = new MessageQueue.Message ();

					h.SetFightStatus (true, false, icPdu.CombatId, ip, port);
					Globals.battleAgent.JoinCombat (h, ct);

					msg.message = MessageQueue.MessageType.WM_SHOW_BATTLE;
					Globals.globalMsg.PostMessage (msg);
				}
			} else {
			}
		}
		
		/// <summary>
		/// Applies the result of a finished combat to one participant. The block is looked up in
		/// the cache by map id. The City, MagicMaterial, FortifiedPoint and Monster branches run
		/// only for the losing side. The Hero branch runs for winners and losers alike.
		/// </summary>
		private void HandleUpdateCombatHeroStatus (PDU pdu)
		{
			UpdateCombatHeroStatusPdu uchsPdu = new UpdateCombatHeroStatusPdu (pdu);
			Sydano.Common.CombatHeroType combatHeroType = uchsPdu.HeroType;
			long heroid = uchsPdu.HeroId;
			string mapid = uchsPdu.MapId;
			MapBlock mb = (MapBlock)hashMapblocks [mapid];
			if (!uchsPdu.isWinner)
			{
				if (combatHeroType == Sydano.Common.CombatHeroType.City) 
				{
					lock (mb.arrayCities.SyncRoot)
					{
						for (int mbIndex = 0; mbIndex < mb.arrayCities.Count; mbIndex++)
						{
							City tmpCity = (City)mb.arrayCities [mbIndex];
							if (tmpCity.id == heroid)
							{
								// When the user's own city loses, each of the five resources drops
								// to 80 percent, truncated. For example, wood 1234 becomes 987.
								// When someone else's city loses, the AttackCity task award is
								// shown instead.
								if (tmpCity.ownerid == Globals.Me.guidUser)
								{
									Globals.Me.AllResources.wood = (int)(Globals.Me.AllResources.wood * 0.8f);
									Globals.Me.AllResources.stone = (int)(Globals.Me.AllResources.stone * 0.8f);
									Globals.Me.AllResources.iron = (int)(Globals.Me.AllResources.iron * 0.8f);
									Globals.Me.AllResources.crystal = (int)(Globals.Me.AllResources.crystal * 0.8f);
									Globals.Me.AllResources.gold = (int)(Globals.Me.AllResources.gold * 0.8f);
								}
								else
								{
									MessageBox.ShowTaskAward(TaskName.AttackCity);
								}
								Globals.Me.AddReport(uchsPdu.RetMsg);
								break;
							}
						}
					}
				}
				if (combatHeroType == Sydano.Common.CombatHeroType.MagicMaterial)
				{
					lock (mb.arrayMaterials.SyncRoot)
					{
						for (int mbIndex = 0; mbIndex < mb.arrayMaterials.Count; mbIndex++)
						{
							MagicMaterial tmpMat = (MagicMaterial)mb.arrayMaterials [mbIndex];
							if (tmpMat.id == heroid) 
							{
								// Ownership moves to the PDU's owner. The user's count of that
								// material drops by one if the user held it and rises by one if
								// the user gains it, so a user who keeps it ends with no change.
								if (tmpMat.ownerid == Globals.Me.guidUser)
								{
									Globals.Me.AddResource ((MaterialType)tmpMat.resid, -1);
								}
								if (uchsPdu.OwnerId == Globals.Me.guidUser) 
								{
									Globals.Me.AddResource ((MaterialType)tmpMat.resid, 1);
								}
								tmpMat.ownerid = uchsPdu.OwnerId;
								break;
							}
						}
					}
				}
				if (combatHeroType == Sydano.Common.CombatHeroType.FortifiedPoint) 
				{
					lock(mb.arrayMaterials.SyncRoot)
					{
						for(int mbIndex = 0; mbIndex < mb.arrayMaterials.Count; mbIndex++)
						{
							MagicMaterial tmpMat = (MagicMaterial)mb.arrayMaterials[mbIndex];
							// Only materials with resid 5 or more change hands with the fortified
							// point. Lower ids are skipped.
							if(tmpMat.resid < 5)
							{
								continue;
							}
							if(tmpMat.ownerid == Globals.Me.guidUser)
							{
								Globals.Me.AddResource((MaterialType)tmpMat.resid, -1, false);
							}
							if(uchsPdu.OwnerId == Globals.Me.guidUser)
							{
								Globals.Me.AddResource((MaterialType)tmpMat.resid, 1, false);
							}
							tmpMat.ownerid = uchsPdu.OwnerId;
						}
					}
					// A report is added only when the user owned the point before. Then the
					// block's owner and race switch to the winner, and the map owner and fortified
					// display are refreshed.
					if(mb.ownerId == Globals.Me.guidUser)
					{
						Globals.Me.AddReport(uchsPdu.RetMsg);
					}
					mb.ownerId = uchsPdu.OwnerId;
					mb.ownerRace = (HeroRace)uchsPdu.RaceId;
					mb.AsyncUpdateMapOwner();
					mb.UpdateFortifiedPoint();
					// Taking the point adds one judian and turns the whole block into a GameCity
					// for the user.
					if(uchsPdu.OwnerId == Globals.Me.guidUser)
					{
						Globals.Me.AllResources.judian++;
						GameCity cityObj = new GameCity(mb);
						Globals.Me.AddCity(cityObj);
						if(!Globals.Me.IsTaskCompleted(TaskName.OccupyFortified))
						{
							bShowFortifiedTask = true;
						}
					}
				}
				if (combatHeroType == Sydano.Common.CombatHeroType.Monster) 
				{
					if(uchsPdu.OwnerId == Globals.Me.guidUser)
					{
						Monster monster = mb.GetMonster(heroid);
						if(monster != null && monster.rank == 1 && 
							Globals.Me.IsTaskCompleted(TaskName.Combat) && !Globals.Me.IsTaskCompleted(TaskName.Kill5Spider))
						{
							MessageBox.ShowTaskAward(TaskName.Kill5Spider);
						}
					}
					// The monster is removed whether or not the user won it. The task award shows
					// only for a rank 1 monster, after the Combat task is complete and before
					// Kill5Spider is.
					mb.RemoveMonster(heroid);
				}
			}
			if (combatHeroType == CombatHeroType.Hero)
			{
				lock (Globals.Me.hashHeros.SyncRoot)
				{
					if (Globals.Me.hashHeros.ContainsKey(heroid))
					{
						// The troop count is overwritten with the HP from the PDU, and the battle
						// flags are cleared on the user's copy of the hero. The combat counter
						// always rises; the win counter rises only on a win.
						Hero tmpHero = (Hero)Globals.Me.hashHeros[heroid];
						tmpHero.Troop.num = uchsPdu.HP;
						tmpHero.SetFightStatus(false, false, string.Empty, string.Empty, 0);
						Globals.Me.combats++;
						if (uchsPdu.isWinner)
						{
							Globals.Me.wins++;
						}
						// No report is added for Compete fights, or when this user has only one
						// hero.
						if(uchsPdu.combatType != CombatType.Compete
							&& Globals.Me.hashHeros.Count > 1)
						{
							Globals.Me.AddReport(uchsPdu.RetMsg);
						}
					}
				}
				// The block keeps its own Hero object inside MovingHero, so its battle flags are
				// cleared as well.
				lock (mb.hashHeros.SyncRoot)
				{
					if (mb.hashHeros.ContainsKey(heroid))
					{
						Hero tmpHero = ((MovingHero)mb.hashHeros[heroid]).hero;
						tmpHero.SetFightStatus(false, false, string.Empty, string.Empty, 0);
					}
				}
			}
		}
		
		private void HandleUpdateCityInfo (PDU pdu)
		{
			UpdateCityInfoPdu ucPdu = new UpdateCityInfoPdu (pdu);
			Debug.Log("Received UpdateCityInfo:" + pdu);
			// A failed reply is dropped only when it belongs to this user. For other users, the
			// field is applied whatever the RetCode.
			if (ucPdu.RetCode != ErrorCode.Success && ucPdu.UserGuid == Globals.Me.guidUser) 
			{
				Debug.Log ("can't update city info");
				return;
			}
			int cityId = ucPdu.CityId;
			int count = currentMapBlock.arrayCities.Count;
			string field = ucPdu.Field;
			string value = ucPdu.Value;
			// Only cities on the current block are searched. Only the "name" field is applied; it
			// goes to the map's City and, when the user owns the city, to the GameCity in
			// hashCities.
			for (int i = 0; i < count; i++) 
			{
				City c = (City)currentMapBlock.arrayCities [i];
				if (c.id == cityId) 
				{
					GameCity gc = (GameCity)Globals.Me.hashCities [(long)cityId];
					switch(ucPdu.Field)
					{
					case "name":
						c.name = value;
						if(gc != null)
						{
							gc.name = value;
						}
						break;
					default:
						Debug.Log ("Try to update unsupport fields:" + field + ",value=" + value);
						break;
					}
					break;
				}
			}
		}
		
		/// <summary>
		/// Uses the active hero's session id, IP and port and sends -1 as the hero id. The request
		/// goes to the current map's data server.
		/// </summary>
		public void InviteHerosOnCurrentMap (CombatType ct, string targetName)
		{
			string mapid = currentMapBlock.MapId;
			InvolveCombatPdu icPdu = InvolveCombatPdu.createRequestPDU (Globals.Me.guidUser, Globals.Me.ActiveHero.combatId, Globals.Me.ActiveHero.Ip, 
                Globals.Me.ActiveHero.Port, mapid, -1, Globals.Me.ActiveHero.ownerName, targetName, ct, true, false);
			Utils.SendBigPacket (Globals.clientMapData, icPdu.ToBytes (), CommonGlobals.serverRouter.MapDataEp (mapid));
		}

        public void Chat(ChatMessage msg)
        {
            string mapid = currentMapBlock.MapId;
			// A target of "World" sends to range World. Any other target is treated as a private
			// chat.
			ChatRange cr = (msg.TargetId == "World") ? ChatRange.World : ChatRange.Personal;
			// A target of "World" is sent with range World; any other target is sent as a Personal
			// chat.
			ChatPdu cPdu = ChatPdu.createRequestPDU(Globals.Me.guidUser, cr, msg);
            Utils.SendBigPacket(Globals.clientMapData, cPdu.ToBytes(), CommonGlobals.serverRouter.MapDataEp(mapid));
        }

        /// <summary>
        /// A hero that is not the player hero is only logged, and the request is still sent. It
        /// goes to the battle server from the map socket, so the reply arrives on this agent's
        /// thread.
        /// </summary>
        public void CreateNewPlayerCombat(Hero me)
		{
            if (!me.bPlayer)
            {
                Utils.WriteLog("NewPlayerCombat not player. It's unexpected!", LogLevel.Info);
            }
			bInNewPlayerCombat = true;
			CreateNewPlayerCombatSessionPdu cncsPdu = CreateNewPlayerCombatSessionPdu.createRequestPDU (Globals.Me.guidUser, me.id, me.raceId);
			System.Net.IPEndPoint battleServer = CommonGlobals.serverRouter.BattleEp;
			Utils.SendBigPacket (Globals.clientMapData, cncsPdu.ToBytes (), battleServer);
		}

		/// <summary>
		/// A player hero is replaced by the main hero before the request. The current block is read
		/// through Globals.mapAgent, not this instance.
		/// </summary>
		public void QuickJoinCompeteCombat(Hero me, int targetid)
		{
			if (me.bPlayer)
			{
				me = Globals.Me.MainHero;
			}
			string currentMapId = Globals.mapAgent.CurrentMapBlock.MapId;
			CombatType combatType = CombatType.Compete;
			QuickJoinCombatPdu qjcPdu = QuickJoinCombatPdu.createRequestPDU (Globals.Me.guidUser, me.id, combatType, currentMapId, targetid);
			System.Net.IPEndPoint battleServer = CommonGlobals.serverRouter.BattleEp;
			Utils.SendBigPacket (Globals.clientMapData, qjcPdu.ToBytes (), battleServer);
		}

		//由UI线程发起
		//如果是玩家，用主英雄攻击，如果是英雄，用关键字会存储的英雄攻击
		public void StartCombatOnMap(Hero me, object target)
		{
			int xpos, ypos;
            if (me.bPlayer)
            {
                if (Globals.Me.MainHero == null)
                {
                    Utils.WriteLog("Player has no hero, but try to fight", LogLevel.Error);
                    return;
                }
                me = Globals.Me.MainHero;
            }
            if(!me.IsCombatCDed() && target.GetType() != typeof(MagicMaterial))
            {
                MessageBox.Show(Globals.locHelper.ToLoc("CombatNeedCD"));
                return;
            }
			long destid = 0;
			CombatType combatType;
			string currentMapId = Globals.mapAgent.CurrentMapBlock.MapId;
			AnimationHelper.Waiting();
			if (target.GetType() != typeof(Hero))
			{
				ObjectOnMap tempObject = (ObjectOnMap)target;
				destid = tempObject.id;
				// Attacking an object the attacker already owns returns without a request.
				if (tempObject.ownerid == me.ownerid) 
				{
					AnimationHelper.StopWaiting();
					return;
				}
			}
			if (target is City)
			{
				combatType = CombatType.AttackCity;
			} 
			else if (target.GetType() == typeof(Monster)) 
			{
                combatType = CombatType.AttackMonster;
                // Until the Combat task is complete, the monster id is replaced by -1, or by -2
                // for the Union race.
                if (!Globals.Me.IsTaskCompleted(TaskName.Combat))
                {
					if(Globals.Me.raceid == HeroRace.Union)
						destid = -2;
					else
                   		destid = -1;
                }
			}
			else if (target.GetType() == typeof(FortifiedPoint))
			{
				combatType = CombatType.AttackFortifiedPoint;
				// For fortified points, the id sent is 1 once the OccupyFortified task is complete
				// and 0 before that. Until then the task's hint fingers are also marked as shown.
				if (Globals.Me.IsTaskCompleted (TaskName.OccupyFortified)) 
				{
					destid = 1;
				} 
				else
				{
					destid = 0;
					Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.OccupyFortified, TaskTipFinger.FortifiedRgn);
					Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.OccupyFortified, TaskTipFinger.GateRgn);
				}
			}
			else if (target.GetType() == typeof(MagicMaterial))
			{
				combatType = CombatType.AttackMaterial;
				MagicMaterial mat = (MagicMaterial)target;
				destid = mat.id;
				int resid = mat.resid;
				// Only materials with resid 4 or less are handled here; others stop the animation
				// and return. The owner field holds a count. A positive count is collected at
				// once: food goes to the active hero, other types to the user's resources. The
				// block's material is removed and the award animation plays. The combat request is
				// still sent afterwards.
				if (resid <= 4) 
				{
					int resNum = int.Parse(mat.ownerid);
					if(resNum > 0)
					{
						xpos = mat.xpos;
						ypos = mat.ypos;
						CurrentMapBlock.RemoveMaterial(xpos, ypos, resid);
						if(resid != (int)MaterialType.FOOD)
						{
							Globals.Me.AddResource((MaterialType)resid, resNum);
						}
						else
						{
							Globals.Me.ActiveHero.food += resNum;
						}
						AnimationHelper.StopWaiting();
						Rect rt = MapBlock.GetMapCellRect(xpos, ypos);
						AnimationHelper.AwardMaterial(resid, resNum, rt);
					}
				}
				else
				{
					AnimationHelper.StopWaiting();
					return;
				}
			}
			else if (target.GetType () == typeof(Hero))
            {
                combatType = CombatType.NEWPLAYER;
				Hero enemy = (Hero)target;
                destid = enemy.id;
				// Attacking a hero of the same owner returns without a request.
				if (enemy.ownerid == me.ownerid)
				{
					AnimationHelper.StopWaiting();
					return ;
				}
            }
            else
            {
                Debug.Log("Unexpected type to attack:" + target.GetType());
                AnimationHelper.StopWaiting();
                return;
            }
			// The target id is sent as an int.
			CreateCombatSessionPdu ccsPdu = CreateCombatSessionPdu.createRequestPDU (Globals.Me.guidUser, 
				                               me.id, combatType, currentMapId, (int)destid);
			Utils.SendBigPacket (Globals.clientMapData, ccsPdu.ToBytes (), 
				CommonGlobals.serverRouter.MapDataEp (currentMapId));
		}

        /// <summary>
        /// Replies for heroes that are not the user's are logged and dropped. On success the old
        /// battle state is cleaned up and the hero joins as NEWPLAYER. On failure the localized
        /// RetMsg is shown. The waiting animation stops on both paths.
        /// </summary>
        private void HandleCreateNewPlayerCombatSession (PDU pdu)
        {
            CreateNewPlayerCombatSessionPdu cncsPdu = new CreateNewPlayerCombatSessionPdu (pdu);
            long heroid = cncsPdu.HeroId;
            if (!Globals.Me.hashHeros.ContainsKey (heroid)) 
			{
				Debug.Log ("The combat doesn't occur in my hero. It's heroid=" + heroid);
				Utils.WriteLog ("HandleCreateNewPlayerCombatSession received unexpected pdu:" + pdu.ToString (), LogLevel.Info);
				return;
			}
            MessageQueue.Message msg = new MessageQueue.Message ();

            if (cncsPdu.RetCode == ErrorCode.Success && Globals.Me.hashHeros.ContainsKey(heroid))
            {
                Globals.battleAgent.Cleanup();
            	AnimationHelper.StopWaiting();
                Hero h = (Hero)Globals.Me.hashHeros [heroid];
                h.SetFightStatus (true, true, cncsPdu.CombatId, cncsPdu.Ip, cncsPdu.Port);
                Globals.battleAgent.JoinCombat (h, CombatType.NEWPLAYER);

                msg.message = MessageQueue.MessageType.WM_SHOW_BATTLE;
                Globals.globalMsg.PostMessage (msg);
            }
            else
            {
            	if (Globals.Me.hashHeros.ContainsKey(heroid))
				{
                    MessageBox.Show(Globals.locHelper.ToLoc(cncsPdu.RetMsg));
				}	
            }
            AnimationHelper.StopWaiting();
        }

        /// <summary>
        /// Matches HandleCreateNewPlayerCombatSession, but joins with the combat type carried in
        /// the reply.
        /// </summary>
        private void HandleCreateCombatSession(PDU pdu)
        {
			CreateCombatSessionPdu ccsPdu = new CreateCombatSessionPdu(pdu);
			long heroid = ccsPdu.HeroId;
			if (!Globals.Me.hashHeros.ContainsKey (heroid)) 
			{
				Debug.Log ("The combat doesn't occur in my hero. It's heroid=" + heroid);
				Utils.WriteLog ("HandleCreateCombatSession received unexpected pdu:" + pdu.ToString (), LogLevel.Info);
				return;
			}
			MessageQueue.Message msg = new MessageQueue.Message ();

			if (ccsPdu.RetCode == ErrorCode.Success && Globals.Me.hashHeros.ContainsKey(heroid)) 
            {
				Globals.battleAgent.Cleanup();
				AnimationHelper.StopWaiting();
				Hero h = (Hero)Globals.Me.hashHeros [heroid];
				h.SetFightStatus (true, true, ccsPdu.CombatId, ccsPdu.Ip, ccsPdu.Port);
				Globals.battleAgent.JoinCombat (h, ccsPdu.Type);

				msg.message = MessageQueue.MessageType.WM_SHOW_BATTLE;
				Globals.globalMsg.PostMessage (msg);
            }
            else
            {
            	if (Globals.Me.hashHeros.ContainsKey(heroid))
				{
                    MessageBox.Show(Globals.locHelper.ToLoc(ccsPdu.RetMsg));
				}
            }
			AnimationHelper.StopWaiting();
        }
        
        /// <summary>
        /// Keeps the map blocks in a most-recently-used list: the head is the block used last, and
        /// the tail is the first to be evicted. The loop unlinks the block where it is listed, so
        /// a block that is already listed is moved to the head rather than added twice.
        /// </summary>
        private void UpdateMapBlockCache (MapBlock mb)
        {
            MapBlock tmp = headRecentUsed;
            while (tmp != null) 
            {
                if (tmp == mb) 
                {
                    MapBlock tmpPrev = (MapBlock)tmp.Prev;
                    MapBlock tmpNext = (MapBlock)tmp.Next;
                    if (tmpPrev != null) 
                    {
                        tmpPrev.Next = tmpNext;
                    }
                    if (tmpNext != null) 
                    {
                        tmpNext.Prev = tmpPrev;
                    }
                    if (headRecentUsed == tmp) 
                    {
                        headRecentUsed = tmpNext;
                    }
                    if (tailLessRecentUsed == tmp) 
                    {
                        tailLessRecentUsed = tmpPrev;
                    }
                }
                tmp = (MapBlock)tmp.Next;
            }
            // The block is pushed at the head. On an empty list it also becomes the tail. For
            // example, with list A, B, touching B unlinks it, which makes A the tail, then pushes
            // it to give B, A.
            mb.Next = headRecentUsed;
            mb.Prev = null;
            if (headRecentUsed == null || tailLessRecentUsed == null) 
            {
                tailLessRecentUsed = mb;
            } 
            else 
            {
                headRecentUsed.Prev = mb;
            }
            headRecentUsed = mb;
            // Only one block, the tail, is evicted per call. Its predecessor becomes the new tail.
            if (hashMapblocks.Count > MaxBlockNum)
            {
                MapBlock mbRemoved = tailLessRecentUsed;
                MapBlock tlruPrev = (MapBlock)tailLessRecentUsed.Prev;
                tlruPrev.Next = null;
                tailLessRecentUsed = tlruPrev;
				// The hash key is the one the block was stored under, whatever its zoom digit.
				string removedMapId = null;
				lock (hashMapblocks.SyncRoot) 
				{
					// The scan looks for the key whose value is the evicted block. That key is
					// then used to remove it from the hash and to name its cached picture file,
					// which is deleted before the block is disposed.
					foreach (DictionaryEntry kv in hashMapblocks)
					{
						if (kv.Value == mbRemoved)
						{
							removedMapId = (string)kv.Key;
						}
					}
					if(removedMapId != null) 
					{
						hashMapblocks.Remove(removedMapId);
                        string fullFileName = cachePath + removedMapId + ".jpg";
						if(File.Exists(fullFileName))
						{
							File.Delete(fullFileName);
						}
						mbRemoved.Dispose();
					}
					else
					{
						Utils.WriteLog("Error: the mapblock doesn't exist in hash", LogLevel.Info);
					}
				}
            }
        }
        
        /// <summary>
        /// Returns null for "Quit". A cache miss creates an empty block holding only its grid
        /// indices; HandleLoadResources and HandleLoadHero fill it in when the server replies.
        /// </summary>
        private MapBlock GetMapBlock (string mapid)
        {
			if(mapid == "Quit")
			{
				return null;
			}
            MapBlock desMapBlock;
            lock (hashMapblocks.SyncRoot)
			{
				if(hashMapblocks.ContainsKey(mapid))
				{
					desMapBlock = (MapBlock)hashMapblocks[mapid];
				}
				else
				{
                    int index_lat, index_lon;
                    Utils.Mapid2MapIndex(mapid, out index_lat, out index_lon);
					desMapBlock = new MapBlock();
					desMapBlock.idxLat = index_lat;
					desMapBlock.idxLon = index_lon;
					hashMapblocks.Add(mapid, desMapBlock);
				}
                // Every lookup, hit or miss, counts as a use and moves the block to the head of the
                // MRU list. This call runs under the hash lock, as the agent thread and the UI thread
                // both look blocks up.
                UpdateMapBlockCache(desMapBlock);
            }
            return desMapBlock;
        }

        /// <summary>
        /// Each hero becomes a MovingHero at its reported map and cell, keyed by its id. For "All",
        /// the raw hero table is posted to the UI and no block changes. Otherwise the block's hero
        /// table is replaced by the new one.
        /// </summary>
        private void HandleLoadHero(PDU pdu)
        {
           	MessageQueue.Message msg = new MessageQueue.Message();
		    LoadHeroPdu lhPdu = new LoadHeroPdu(pdu);
            string mapid = lhPdu.MapId;
            Hashtable hashHeros = lhPdu.hashHeros;
            Hashtable hashMHeros = new Hashtable();
            foreach(DictionaryEntry kv in hashHeros)
            {
                Hero h = (Hero)kv.Value;
                MovingHero mh = new MovingHero(h, h.mapid, h.xpos, h.ypos);
                hashMHeros.Add(mh.Id, mh);
            }		
		    if(mapid == "All")
		    {
                msg.message = MessageQueue.MessageType.WM_CLIENT_WORLDHEROS;
                msg.wparam = hashHeros;
		    }
		    else
		    {
                MapBlock mb = GetMapBlock(mapid);
                lock(mb.hashHeros.SyncRoot)
                {
				    // The old table is cleared under its own lock before the swap. Code still
				    // holding the old reference then sees it empty rather than stale.
				    mb.hashHeros.Clear();
				    mb.hashHeros = hashMHeros;
                }
                msg.message = MessageQueue.MessageType.WM_CLIENT_FILLHERO;
			    msg.wparam = mapid;
			    msg.lparam = mb;
            }
		    Globals.msgQueue.PostMessage(msg);
        }
        /// <summary>
        /// Only updates battle flags; blocks not in the cache are logged and ignored. A hero's flag
        /// is set on both the block's copy and the user's copy. Cities, monsters and materials are
        /// searched only when the PDU is for the current block. These flags are what IsCellInBattle
        /// reads to stop a path.
        /// </summary>
        private void HandleHeroFight(PDU pdu)
        {
            MapBlock mb = null;
            HeroFightPdu hfPdu = new HeroFightPdu(pdu);
            long heroid = hfPdu.HeroId;
            Sydano.Common.CombatHeroType combatHeroType = hfPdu.HeroType;
            string mapid = hfPdu.MapId;
            if (!hashMapblocks.ContainsKey(mapid))
            {
                Utils.WriteLog("HeroFight PDU occurs not in any visible map block. MapId=" + hfPdu.MapId + ",Heroid=" + heroid, LogLevel.Info);
                return;
            }
            mb = (MapBlock)hashMapblocks[mapid];
            if(mb == null)
            {
                return;
            }
            if (combatHeroType == Sydano.Common.CombatHeroType.Hero)
            {
                lock (mb.hashHeros.SyncRoot)
                {
                    MovingHero mh = (MovingHero)mb.hashHeros[heroid];
                    Hero h = (mh != null) ? mh.hero : null;
                    if (h != null)
                    {
                        h.bInBattle = hfPdu.isFight;
                    }
                }
                lock (Globals.Me.hashHeros.SyncRoot)
                {
                    if (Globals.Me.hashHeros.ContainsKey(heroid))
                    {
                        Hero h = (Hero)Globals.Me.hashHeros[heroid];
                        h.bInBattle = hfPdu.isFight;
                    }
                }
            }
            else if (combatHeroType == Sydano.Common.CombatHeroType.City && mapid == CurrentMapBlock.MapId)
            {
                for (int i = 0; i < CurrentMapBlock.arrayCities.Count; i++)
                {
                    City c = (City)CurrentMapBlock.arrayCities[i];
                    if (c.id == heroid)
                    {
                        c.bInBattle = hfPdu.isFight;
                        break;
                    }
                }
            }
            else if (combatHeroType == Sydano.Common.CombatHeroType.Monster && mapid == CurrentMapBlock.MapId)
            {
                for (int i = 0; i < CurrentMapBlock.arrayMonsters.Count; i++)
                {
                    Monster m = (Monster)CurrentMapBlock.arrayMonsters[i];
                    if (m.id == heroid)
                    {
                        m.bInBattle = hfPdu.isFight;
                        break;
                    }
                }
            }
            else if (combatHeroType == Sydano.Common.CombatHeroType.MagicMaterial && mapid == CurrentMapBlock.MapId)
            {
                for (int i = 0; i < CurrentMapBlock.arrayMaterials.Count; i++)
                {
                    MagicMaterial mat = (MagicMaterial)CurrentMapBlock.arrayMaterials[i];
                    if (mat.id == heroid)
                    {
                        mat.bInBattle = hfPdu.isFight;
                        break;
                    }
                }				
            }
        }

		//我所在的mapblock获取我指定的英雄所在的certain mapblock
		//如果当前的mapblock中没有指定英雄，则返回名为mapid的mapblock
		//这样可以保证返回的mapblock中一定有指定的英雄
		private MapBlock GetHeroCurrentMapBlock(long heroid, string mapid)
		{
			if(CurrentMapBlock != null && CurrentMapBlock.hashHeros != null 
				&& CurrentMapBlock.hashHeros.ContainsKey(heroid))
			{
				return CurrentMapBlock;
			}
			lock(hashMapblocks.SyncRoot)
			{
				// This is for Active hero, current is other hero. Search current blocks first
				string newMapId;
				if(heroid == Globals.Me.activeHeroId)
				{
					newMapId = Globals.Me.ActiveHero.mapid;
				}
				else
				{
					newMapId = mapid;
				}
				MapBlock mb = (MapBlock)hashMapblocks[newMapId];
				if(mb != null && mb.hashHeros.ContainsKey(heroid))
				{
					return mb;
				}
			}
			lock(hashMapblocks.SyncRoot)
			{
				//Search all
				foreach(DictionaryEntry kv in hashMapblocks)
				{
					MapBlock mb = (MapBlock)kv.Value;
					if(mb != null && mb.hashHeros.ContainsKey(heroid))
					{
						return mb;
					}
				}
			}
			return null;
		}
		
		private void HandleUpdatePosition(PDU pdu)
		{
			string mapid;
			int xpos, ypos;
			long heroid;
			UpdatePositionPdu upPdu = new UpdatePositionPdu(pdu);
			mapid = upPdu.MapId;
			xpos = upPdu.XPos;
			ypos = upPdu.YPos;
			heroid = upPdu.HeroId;
			if(	Globals.Me.activeHeroId == heroid && 
			   Globals.Me.ActiveHero.mapid == mapid && Globals.Me.ActiveHero.xpos == xpos && Globals.Me.ActiveHero.ypos == ypos)
			{
				return;	//Myself position, no need update
			}
		
		//There are 3 scenarios.
		// 1. The hero in different map? do MoveOut and MoveIn
		// 2. The hero in same map but different position. Do StartMove
		// 3. The hero in no map? Do MoveIn
			MapBlock mbCurrent = GetHeroCurrentMapBlock(heroid, mapid);	//包含targetmapblock
			// GetMapBlock creates the target block if it is missing, so a hero entering an unseen
			// map adds a cache entry.
			MapBlock targetMB = GetMapBlock(mapid);

		if(targetMB == null)
		{
			Utils.WriteLog("targetMB " + mapid + " is null", LogLevel.Info);
			return;
		}
		if(mbCurrent != null && mbCurrent.MapId == targetMB.MapId)
		{
			//当前地图
			mbCurrent.StartMoveHero(heroid, mapid, xpos, ypos);
		}
		else if(mbCurrent == null)
		{
			//这是一个新进来的英雄
			targetMB.MoveHeroIn(heroid, xpos, ypos);
			// When the user's active hero first appears, the view switches to its block and the
			// waiting animation stops.
			if(Globals.Me.activeHeroId == heroid)
			{
				//He is myself. Wait for Palace load
				GotoMapBlock(mapid);
				AnimationHelper.StopWaiting();
			}
		}
		else if(mbCurrent.MapId != targetMB.MapId)
		{
			//Not current map block and not new coming

			if(Globals.Me.activeHeroId != heroid)
			{
				// Other's hero cross MB
				mbCurrent.MoveHeroOut(heroid);
				targetMB.MoveHeroIn(heroid, xpos, ypos);
			}
			else
			{
				// It's my hero
				//clear the waiting move queue for this hero
				ClearWaitingMoving (heroid);

				mbCurrent.MoveHeroOut(heroid);
				targetMB.MoveHeroIn(heroid, xpos, ypos);
				GotoMapBlock(mapid);
				AnimationHelper.StopWaiting();
			}

		}
		}

		/// <summary>
		/// Starts a new thread for each call, so loading the picture over TCP does not block the
		/// caller.
		/// </summary>
		public void AsyncLoadZoomHeroResource(string mapid)
		{
			Thread eventThread = new Thread (new ParameterizedThreadStart(LoadZoomHeroResource));
			eventThread.Start (mapid);
		}
		
		/// <summary>
		/// In order, it converts the zoom map id, requests heroes and nearby resources, loads the
		/// picture from cache or server, and posts it to the UI at high priority. The ZoomPalace
		/// task is completed the first time this succeeds. Any error is logged and shows
		/// "NetworkFailed". The waiting animation stops on every path.
		/// </summary>
		private void LoadZoomHeroResource(object arg)
		{
	        string mapid = (string)arg;
	        try
	        {
		        // The converted id replaces the argument, so the error log shows the id that was
		        // actually requested.
		        mapid = Utils.ZommMapid2LocalZoomMapid(mapid);
				AnimationHelper.Waiting (30);
		        RequestHerosFromServer(mapid);
      			RequestResourcesNearbyFromServer (mapid);
	            byte[] img = LoadMapPicFromServerOrCache(mapid);
	            MessageQueue.Message msg = new MessageQueue.Message();
	            msg.message = MessageQueue.MessageType.WM_CLIENT_UPDATEMAP;
	            msg.wparam = mapid;
	            msg.lparam = img;
				Globals.msgQueue.PostMessage(msg, MessageQueue.MessagePriority.High);
				//如果是地球地图转换到国家地图，则到此，进入国家地图
				//如果是国家地图转换到大陆地图，则到此，进入大陆地图
				if(!Globals.Me.IsTaskCompleted(TaskName.ZoomPalace))
				{
					Globals.Me.CompleteTask(TaskName.ZoomPalace);
				}
			    return;
	        }
	        catch(Exception e)
	        {
	            Utils.WriteLog("LoadZoomHeroResource occurs error:" + e + ", mapid=" + mapid, LogLevel.Info);
	            MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
	        }
	        finally
	        {
	            AnimationHelper.StopWaiting();
	        }
		}

		//传送门中移动英雄
		//如果是玩家英雄，则异常
		private void GateTransferHero(long heroid, int xpos, int ypos)
		{
			// The player hero may not use a gate once the user owns a city; other heroes may.
			if (heroid == Globals.Me.PlayerHero.id && Globals.Me.hashCities.Count > 0) 
			{
				Utils.WriteLog("Player try to across gate with player hero", LogLevel.Error);
				MessageBox.Show(Globals.locHelper.ToLoc("MainHeroNoTransfer"));
			} 
			else 
			{
				Gate g = (Gate)currentMapBlock.Matrix [xpos, ypos];
				// The gate target is split on '#' into map id, x and y. A target of "abc#3#7"
				// sends the hero to map abc, cell (3,7). The hero moves only when the server's
				// updateposition reply arrives.
				string []arrayInfo = g.target.Split (new char[]{ '#' });
				string newMap = arrayInfo [0];
				int targetIndexX = int.Parse (arrayInfo [1]);
				int targetIndexY = int.Parse (arrayInfo [2]);

                AnimationHelper.Waiting();
                SetHeroPosition(heroid, newMap, targetIndexX, targetIndexY);
			}
		}

		//Both the player and heros can coming in a new map block
		public void OnArrivePosition(MovingHero mh)
		{
			long heroid = mh.Id;
			string mapid = mh.mapid;
			int xpos = mh.targetX;
			int ypos = mh.targetY;
			//我想移动的目标还是当前block的情况
			if (mh.mapid == CurrentMapBlock.MapId) 
			{
				CurrentMapBlock.SetHeroPos (mh, xpos, ypos);
			} 
			else 
			{
				//It's unexpected
				Debug.Log("OnArrive not current block");
			}

			// Both blocks are read after SetHeroPos. A difference between them means the arrival
			// crossed into another block.
			MapBlock currentMB = GetHeroCurrentMapBlock(mh.Id, mh.mapid);
			MapBlock targetMapBlock = GetMapBlock(mh.mapid);	//包含mapblock

            // Heroes whose owner starts with "test" are removed from the block, and their queued
            // steps dropped, when they land on a gate.
            if (mh.hero.ownerid.StartsWith("test"))
            {
				if (CurrentMapBlock.Matrix [xpos, ypos] != null)
				{
					if(CurrentMapBlock.Matrix[xpos, ypos].GetType() == typeof(Gate))
					{
                    	currentMapBlock.MoveHeroOut (heroid);	//Cleanup
						ClearWaitingMoving(heroid);
					}
				}
			}
			// The arrival is stored before the auto actions, so a gate transfer's server echo
			// is not overwritten by the old block and the gate cell.
			lock (Globals.Me.hashHeros.SyncRoot)
			{
				if (Globals.Me.hashHeros.ContainsKey(heroid))
				{
					Hero hero = (Hero)Globals.Me.hashHeros[heroid];
					hero.mapid = mapid;
					hero.xpos = xpos;
					hero.ypos = ypos;
				}
			}
			if (heroid == Globals.Me.activeHeroId) 
			{
				// After crossing into another block, the view switches only when that block
				// already has gates loaded.
				if(currentMB != targetMapBlock)
				{
					//Moved to new mapblock
					if(targetMapBlock.arrayGates != null && targetMapBlock.arrayGates.Count > 0)
					{
						// Come to a new mapblock
						GotoMapBlock (mapid);
						AnimationHelper.StopWaiting();
					}
				}
				else
				{
					// On the same block, a gate starts a transfer. The user's own city or
					// fortified point is entered only if this cell was the hero's final target.
					// Anything else posts a battle prompt, but only when CanAttack allows it.
					if(CurrentMapBlock.Matrix[xpos, ypos] != null)
					{				
						if(CurrentMapBlock.Matrix[xpos, ypos].GetType() == typeof(Gate))
						{
							// 我是玩家说，在当前mapblock上, 手动迁移中靠进了传送门
							GateTransferHero(heroid, xpos, ypos);
						}
						else
						{
							MessageQueue.Message msg = new MessageQueue.Message();
							ObjectOnMap target = (ObjectOnMap)currentMapBlock.Matrix[xpos, ypos];
							if(target.ownerid == Globals.Me.guidUser)
							{
								//自已的民居 or 设防点
								if(target is City)
								{
									if (xpos == mh.hero.targetX && ypos == mh.hero.targetY)
									{
										msg.wparam = target;
										msg.lparam = heroid;
										msg.message = MessageQueue.MessageType.WM_CLIENT_ENTERCITY;
										Globals.msgQueue.PostMessage(msg);
									}
								}
								else if(target.GetType() == typeof(FortifiedPoint))
								{
									// Entering a fortified point needs a map city registered for
									// the current block in hashMapCities.
									if (xpos == mh.hero.targetX && ypos == mh.hero.targetY 
									    && Globals.Me.hashMapCities.Contains(CurrentMapBlock.MapId))
									{
										msg.wparam = Globals.Me.hashMapCities[CurrentMapBlock.MapId];
										msg.lparam = CurrentMapBlock.MapId;
										msg.message = MessageQueue.MessageType.WM_CLIENT_ENTERMAPCITY;
										Globals.msgQueue.PostMessage(msg);
									}
								}
							}
							else 
							{
								//别人的民居 or 设防点 or 小怪
								if(CanAttack(target))
								{
									msg.wparam = target;
									msg.lparam = heroid;
									msg.message = MessageQueue.MessageType.WM_CLIENT_STARTBATTLE;	//Request UI
									Globals.msgQueue.PostMessage(msg);
								}
							}
						}
					}
				}
			}
            lock (Globals.Me.hashHeros.SyncRoot)
            {
                if (Globals.Me.hashHeros.ContainsKey(heroid))
                {
            	    Hero hero = (Hero)Globals.Me.hashHeros[heroid];
    				// The player hero consumes nothing and gets no warnings.
    				if(hero.bPlayer)
					    return;
                    hero.ConsumeFoodOrTroop();
                    // Warnings begin when food is below 40 percent of maxFoodNum; with a maximum
                    // of 100, that is below 40. Each warning is tied to a task, so it shows only
                    // once. Each one also stops the hero's queued steps.
                    if (hero.food < hero.maxFoodNum * 0.4f)
                    {
                        if (hero.food > 0 && !Globals.Me.IsTaskCompleted(TaskName.FoodWarning))
                        {
                            Globals.Me.CompleteTask(TaskName.FoodWarning);
                            ClearWaitingMoving(hero.id);
                            MessageBox.Show(Globals.locHelper.ToLoc("FoodWarning"));
                        }
                        if (hero.food <= 0 && !Globals.Me.IsTaskCompleted(TaskName.TroopHungry))
                        {
                            Globals.Me.CompleteTask(TaskName.TroopHungry);
                            ClearWaitingMoving(hero.id);
                            MessageBox.Show(Globals.locHelper.ToLoc("TroopHungry"));
                        }
                    }
                }
            }
		}

		/// <summary>
		/// Only these are attackable: another user's city of another race; a fortified point with
		/// no owner, or owned by another user of another race; a material with resid 4 or less; and
		/// any monster. Checks use exact types, except City.
		/// </summary>
		private bool CanAttack(object obj)
		{
			if(obj is City
                && ((City)obj).ownerid != Globals.Me.guidUser
				&& ((City)obj).raceid != Globals.Me.raceid)
			{
				return true;
			}
			if(obj.GetType() == typeof(FortifiedPoint))
			{
				if(string.IsNullOrEmpty(((FortifiedPoint)obj).ownerid))
				{
					return true;
				}
				if(((FortifiedPoint)obj).ownerid != Globals.Me.guidUser 
				   && ((FortifiedPoint)obj).raceId != Globals.Me.raceid)
				{
					return true;
				}
			}
			if(obj.GetType() == typeof(MagicMaterial) && ((MagicMaterial)obj).resid <= 4)
			{
				return true;
			}
			if(obj.GetType() == typeof(Monster))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// The block's cities, materials, monsters and gates are replaced with the lists in the
		/// reply. The block is created through GetMapBlock if it is not cached.
		/// </summary>
		private void HandleLoadResources(PDU pdu)
		{
			LoadResourcePdu lrPdu = new LoadResourcePdu(pdu);
			string mapid = lrPdu.MapId;
			MapBlock mb = GetMapBlock(mapid);	//包含mapblock
			mb.arrayCities = lrPdu.arrayCities;
			mb.arrayMaterials = lrPdu.arrayMaterials;
			mb.arrayMonsters = lrPdu.arrayMonsters;
			mb.arrayGates = lrPdu.arrayGates;
			mb.ownerId = lrPdu.MapOwnerId;
			mb.level = lrPdu.Level;
			mb.provinceOrg = lrPdu.Province;
			mb.cityOrg = lrPdu.City;
			mb.districtOrg = lrPdu.District;
			// Level 3, 2 and 1 blocks are named after their province, city or district plus the
			// localized "Palace". Other levels use the name sent by the server.
			if(mb.level == 3)
			{
                mb.name = mb.provinceOrg + Globals.locHelper.ToLoc("Palace");	
			}
			else if(mb.level == 2)
			{
                mb.name = mb.cityOrg + Globals.locHelper.ToLoc("Palace");
			}
			else if(mb.level == 1)
			{
                mb.name = mb.districtOrg + Globals.locHelper.ToLoc("Palace");
			}
			else
			{
				mb.name = lrPdu.Name;
			}
			// The owner race changes only when an owner is set, so a block with its owner cleared
			// keeps its previous race.
			if(!string.IsNullOrEmpty(mb.ownerId))
			{
				mb.ownerRace = lrPdu.MapOwnerRace;
			}
			MessageQueue.Message msg = new MessageQueue.Message ();
			msg.message = MessageQueue.MessageType.WM_CLIENT_FILLRESOURCE;
			msg.wparam = mapid;
			msg.lparam = mb;
			Globals.msgQueue.PostMessage(msg);
		}

		private void HandleBuildCity(PDU pdu)
		{
			//Start a Dlg or Main view invalidate
			BuildCityPdu bcPdu = new BuildCityPdu(pdu);
			// The reply is dropped only when it is both on another map and by another user. The
			// user's own cities on any map get through.
			if(bcPdu.MapId != currentMapBlock.MapId
			    && bcPdu.UserGuid != Globals.Me.guidUser)
			{
				return;
			}
			GameCity gc = new GameCity();
			gc.id = bcPdu.CityId;
			gc.mapid = bcPdu.MapId;
			gc.ownerid = bcPdu.UserGuid;
			gc.raceid = (HeroRace)bcPdu.RaceId;
			gc.xpos = bcPdu.XPos;
			gc.ypos = bcPdu.YPos;
			gc.name = bcPdu.RetMsg;
            gc.defaultTroop = Monster.Create(10, 0);
			// Resources for the user's own city are deducted here, on the server's confirmation,
			// not when BuildCity sends the request.
			if (gc.ownerid == Globals.Me.guidUser) 
			{
				Globals.Me.CutResource4BuildCity ();
				AnimationHelper.StopWaiting();
			}
			lock (Globals.Me.hashCities.SyncRoot) 
			{
				// The city is posted to the UI only if its id is not already in the user's city
				// table. This stops a repeated reply from adding it twice.
				if (!Globals.Me.hashCities.ContainsKey (gc.id)) 
				{
					MessageQueue.Message msg = new MessageQueue.Message ();
					msg.message = MessageQueue.MessageType.WM_CLIENT_ADDCITY;
					msg.wparam = gc;
					msg.lparam = currentMapBlock;
					Globals.msgQueue.PostMessage (msg);
				}
			}
		}
	}
}
