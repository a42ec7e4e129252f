/*
 * Client-side model of the signed-in player, built from the login XML and backed by a remote
 * server that every state change is posted to. Most collections (cards, friends, ranks, tasks,
 * messages, resources, reports) are cached lazily. A property getter fills its field on first
 * read, and the field is reset to null so that the next read reloads or rebuilds it. Each server
 * call posts URL-encoded parameters and treats a reply containing "error" or "invalid" as failure;
 * otherwise it parses XML and updates the local copy. Login creates the single instance held in
 * Globals.Me, which many methods reach through instead of this. City and hero browsing keep sorted
 * snapshots with a cursor, and system tasks use a progress array plus a stack of interrupted
 * tasks.
 */
namespace Sydano.Common.Client
{
    using Sydano.Common;
    using System;
    using System.Collections;
    using System.Net;
    using System.Xml;
    using UnityEngine;

    /// <summary>
    /// Extends Player with the game-side state; hashHeros, PlayerHero, MainHero, guidUser, money
    /// and royalScore come from the base class and are shared with every method here.
    /// </summary>
    public class GamePlayer : Player
    {
        /// <summary>
        /// Length of the tasks and acceptedtasks arrays and the bound for task indices;
        /// IsTaskCompleted and IsTaskAccepted treat any TaskName at or past this value as done.
        /// </summary>
        private const int NumOfTasks = 34;
        /// <summary>
        /// Number of digits read from the achievements string in LoadAchievements; extra characters
        /// in the server reply are ignored.
        /// </summary>
        private const int NumOfAchieves = 0x40;
        /// <summary>
        /// Size of achieveStatus, which is indexed by the AchieveCategory values filled in
        /// LoadAchievements.
        /// </summary>
        private const int NumOfAchieveStatus = 8;
        /// <summary>
        /// Cities the player owns, keyed by city id; the constructor and AddCity fill it, and
        /// SortCities, ActiveCity and the transfer list read it.
        /// </summary>
        public Hashtable hashCities;
        private Hashtable hashRanks = new Hashtable();
        /// <summary>
        /// Map cities keyed by mapid rather than id; AddCity routes a city here when its id is not
        /// positive, and the first city seen for a mapid is kept.
        /// </summary>
        public Hashtable hashMapCities;
        public GameTask sysTaskHelper;
        private ArrayList arrayTransfer;
        private ArrayList arrayBuildingItems;
        private ArrayList arrayCardCandidates4Sell;
        private ArrayList arrayCards;
        private ArrayList arrayCardsOnSale;
        /// <summary>
        /// Page index sent by CardsOnSale; it stays 0 unless changed elsewhere, so only the first
        /// page of four listings is fetched.
        /// </summary>
        private int currentPage;
        private Hashtable hashChatMessages;
        private ArrayList arrayFriends;
        private Hashtable hashCardPieces;
        private ArrayList arrayMyPubTasks;
        private ArrayList arrayMyAcceptTasks;
        private TBox myboxes;
        private PlayerResources resources;
        private Hashtable itemsInRep;
        private ArrayList cardsInRep;
        private int[] collectedcards;
        private int[] achievements;
        private int[] tasks;
        private int[] acceptedtasks;
        private int[] achieveStatus;
        /// <summary>
        /// Task currently guided in the UI; END means none. Paired with stackTask, which holds
        /// tasks interrupted by a newer one so they resume once it completes.
        /// </summary>
        private TaskName currentTask = TaskName.END;
        private Stack stackTask = new Stack();
        /// <summary>
        /// Cursor into sortedCities that SwitchedCity reads and PrevCity/NextCity move; SortCities
        /// resets it to the active city's position.
        /// </summary>
        public int indexSortedCities;
        private ArrayList sortedCities;
        /// <summary>
        /// Cursor into sortedHeros that PrevHero/NextHero wrap around and SortHeros sets from
        /// activeHeroId.
        /// </summary>
        public int indexSortedHeros;
        private ArrayList sortedHeros;
        /// <summary>
        /// Conversation key for the built-in support chat; LoadMessages adds a greeting under this
        /// key when the server returned no such conversation.
        /// </summary>
        public readonly string customerServiceId = "CustomerService";
        /// <summary>
        /// Minus one means no hero is selected; Login sets it to the player hero, and ActiveHero
        /// redirects it to the main hero when it doesn't name another hero.
        /// </summary>
        public long activeHeroId = -1L;
        /// <summary>
        /// Minus one means no city is selected; the constructor leaves it at the last owned city in
        /// the login XML.
        /// </summary>
        public long activeCityId = -1L;
        /// <summary>
        /// Listing limit checked by SellCard against CardsOnSale.Count.
        /// </summary>
        public readonly int maxSellCards = 10;
        /// <summary>
        /// Repository capacity checked by BuyCard and CancelSellCard before a card is moved into
        /// the repository.
        /// </summary>
        public readonly int maxRepBox = 20;
        /// <summary>
        /// Page sent by LoadMyAcceptTasks, which asks for five tasks per page.
        /// </summary>
        private int currentPage4MyAcceptTask;
        private ArrayList alReports;
        /// <summary>
        /// Cumulative royalScore thresholds: Level is the first index whose value exceeds the
        /// score, and Exp4NextLevel reads the value at that index, so the table must stay
        /// ascending.
        /// </summary>
        private int[] exp4level = new int[] {
            0, 90, 188, 293, 406, 854, 1330, 1834, 2366, 2926, 3976, 5076, 6226, 7426, 8676, 9976, 
            11326, 12726, 14176, 15676, 17807, 20007, 22276, 24614, 27020, 29495, 32039, 34652, 37333, 40083
         };

        /// <summary>
        /// Parses the login reply. The base Player constructor receives the same XML, which is
        /// reparsed here for the city lists.
        /// </summary>
        public GamePlayer(string xml) : base(null, xml)
        {
            this.hashCities = new Hashtable();
            this.hashMapCities = new Hashtable();
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            // Each owned city overwrites activeCityId in document order, so the last city in
            // /user/cities becomes active; with no cities it stays minus one.
            this.activeCityId = -1L;
            XmlNodeList list = document.SelectNodes("/user/cities/city");
            foreach (XmlNode node in list)
            {
                GameCity city = new GameCity(node);
                // Hashtable.Add throws on a repeated city id, and that exception leaves the
                // constructor; Login catches it and reports failure.
                this.hashCities.Add(city.id, city);
                this.activeCityId = city.id;
            }
            list = document.SelectNodes("/user/maps/city");
            foreach (XmlNode cityNode in list)
            {
                GameCity mapCity = new GameCity(cityNode);
                // Map cities are keyed by mapid, and a second city with the same mapid is dropped,
                // so the first one in the XML wins.
                if (!this.hashMapCities.Contains(mapCity.mapid))
                {
                    this.hashMapCities.Add(mapCity.mapid, mapCity);
                }
            }
        }

        /// <summary>
        /// Teleport destinations, fetched once; AddCity nulls the cache so the home entry follows
        /// newly added cities.
        /// </summary>
        public ArrayList Transfers
        {
            get
            {
                if (this.arrayTransfer == null)
                {
                    this.arrayTransfer = this.LoadTransfers();
                }
                return this.arrayTransfer;
            }
        }

        /// <summary>
        /// Every rank getter follows the same pattern: under the table's lock it loads the list for
        /// its RankClass if none is cached, then reads the entry after the lock is released. A
        /// failed load caches an empty list, so no retry happens until the entry is removed.
        /// </summary>
        public ArrayList RoyaltyRank
        {
            get
            {
                lock (this.hashRanks.SyncRoot)
                {
                    if (!this.hashRanks.Contains(RankClass.Royalty) || (this.hashRanks[RankClass.Royalty] == null))
                    {
                        ArrayList al = this.LoadRank(RankClass.Royalty);
                        this.hashRanks.Add(RankClass.Royalty, al);
                    }
                }
                return (this.hashRanks[RankClass.Royalty] as ArrayList);
            }
        }

        public ArrayList FortuneRank
        {
            get
            {
                lock (this.hashRanks.SyncRoot)
                {
                    if (!this.hashRanks.Contains(RankClass.Fortune) || (this.hashRanks[RankClass.Fortune] == null))
                    {
                        ArrayList al = this.LoadRank(RankClass.Fortune);
                        this.hashRanks.Add(RankClass.Fortune, al);
                    }
                }
                return (this.hashRanks[RankClass.Fortune] as ArrayList);
            }
        }

        public ArrayList JudianRank
        {
            get
            {
                lock (this.hashRanks.SyncRoot)
                {
                    if (!this.hashRanks.Contains(RankClass.Judian) || (this.hashRanks[RankClass.Judian] == null))
                    {
                        ArrayList al = this.LoadRank(RankClass.Judian);
                        this.hashRanks.Add(RankClass.Judian, al);
                    }
                }
                return (this.hashRanks[RankClass.Judian] as ArrayList);
            }
        }

        public ArrayList AchieveRank
        {
            get
            {
                lock (this.hashRanks.SyncRoot)
                {
                    if (!this.hashRanks.Contains(RankClass.AchieveScore) || (this.hashRanks[RankClass.AchieveScore] == null))
                    {
                        ArrayList al = this.LoadRank(RankClass.AchieveScore);
                        this.hashRanks.Add(RankClass.AchieveScore, al);
                    }
                }
                return (this.hashRanks[RankClass.AchieveScore] as ArrayList);
            }
        }

        /// <summary>
        /// Construction queue fetched from the server on first use; AddBuildingItem and
        /// RemoveBuildingItem then edit this same list rather than refetching.
        /// </summary>
        public ArrayList BuildingItems
        {
            get
            {
                if (this.arrayBuildingItems == null)
                {
                    this.arrayBuildingItems = this.LoadBuildingItems();
                }
                return this.arrayBuildingItems;
            }
        }

        /// <summary>
        /// Sellable cards are those from Cards that are not armed (armed == 0) and not of type
        /// TBox; the result is cached until CleanupCardsCache drops it.
        /// </summary>
        public ArrayList CardCandidates4Sell
        {
            get
            {
                if (this.arrayCardCandidates4Sell == null)
                {
                    this.arrayCardCandidates4Sell = new ArrayList();
                    for (int i = 0; i < this.Cards.Count; i++)
                    {
                        Card card = (Card) this.Cards[i];
                        if ((card.armed == 0) && (card.cardType != CardType.TBox))
                        {
                            this.arrayCardCandidates4Sell.Add(card);
                        }
                    }
                }
                return this.arrayCardCandidates4Sell;
            }
        }

        /// <summary>
        /// All owned cards: repository cards first, then each hero's packet in hashHeros order. Any
        /// method that moves a card sets arrayCards to null so this list is rebuilt on next access.
        /// </summary>
        public ArrayList Cards
        {
            get
            {
                if (this.arrayCards == null)
                {
                    this.arrayCards = new ArrayList();
                    this.arrayCards.AddRange(this.CardsInRepository);
                    // Heroes are read under the hero table's lock so AddHero or RemoveHero running
                    // elsewhere can't change the table during the walk.
                    lock (base.hashHeros.SyncRoot)
                    {
                        foreach (DictionaryEntry entry in base.hashHeros)
                        {
                            Hero hero = (Hero) entry.Value;
                            this.arrayCards.AddRange(hero.CardsInHeroPacket);
                        }
                    }
                }
                return this.arrayCards;
            }
        }

        public ArrayList CardsOnSale
        {
            get
            {
                if (this.arrayCardsOnSale == null)
                {
                    // Fetches only page currentPage with four entries, with no type or star
                    // filter; SellCard and CancelSellCard then edit the cached list locally.
                    this.arrayCardsOnSale = LoadCardsOnSale(base.guidUser, this.currentPage, 4);
                }
                return this.arrayCardsOnSale;
            }
        }

        public Hashtable ChatMessages
        {
            get
            {
                if (this.hashChatMessages == null)
                {
                    this.hashChatMessages = this.LoadMessages();
                }
                return this.hashChatMessages;
            }
        }

        /// <summary>
        /// Friends are kept as Hero objects; IsFriend matches on ownerid and MakeFriend removes on
        /// id plus ownerid.
        /// </summary>
        public ArrayList Friends
        {
            get
            {
                if (this.arrayFriends == null)
                {
                    this.arrayFriends = new ArrayList();
                    this.arrayFriends.AddRange(this.LoadFriends());
                }
                return this.arrayFriends;
            }
        }

        public Hashtable CardPieces
        {
            get
            {
                if (this.hashCardPieces == null)
                {
                    this.hashCardPieces = this.LoadPieces();
                }
                return this.hashCardPieces;
            }
        }

        /// <summary>
        /// Loaded once; PublishTask appends new tasks to this list, so a failed load leaves an
        /// empty list that later publishes still add to.
        /// </summary>
        public ArrayList MyPubTasks
        {
            get
            {
                if (this.arrayMyPubTasks == null)
                {
                    Debug.Log("MyPubTasks");
                    this.LoadMyPubTasks();
                }
                return this.arrayMyPubTasks;
            }
        }

        /// <summary>
        /// Loaded on first use, one page of five; calling LoadMyAcceptTasks again replaces the list
        /// with the page given by currentPage4MyAcceptTask.
        /// </summary>
        public ArrayList MyAcceptTasks
        {
            get
            {
                if (this.arrayMyAcceptTasks == null)
                {
                    this.LoadMyAcceptTasks();
                }
                return this.arrayMyAcceptTasks;
            }
        }

        public TBox MyBoxes
        {
            get
            {
                if (this.myboxes == null)
                {
                    this.myboxes = new TBox(base.guidUser);
                }
                return this.myboxes;
            }
        }

        /// <summary>
        /// Resources are created from the user guid on first read; code that writes the resources
        /// field directly, such as BuyHeroTroop, HaveEnoughResource and CutResource4Build, depends
        /// on this getter having run at least once.
        /// </summary>
        public PlayerResources AllResources
        {
            get
            {
                if (this.resources == null)
                {
                    this.resources = this.LoadResources();
                }
                return this.resources;
            }
        }

        /// <summary>
        /// A mixed table built by LoadItemsInRep; InvalidateRepItems clears it after any change to
        /// boxes or repository cards.
        /// </summary>
        public Hashtable ItemsInRepository
        {
            get
            {
                if (this.itemsInRep == null)
                {
                    this.itemsInRep = this.LoadItemsInRep();
                }
                return this.itemsInRep;
            }
        }

        public ArrayList CardsInRepository
        {
            get
            {
                if (this.cardsInRep == null)
                {
                    this.LoadCardsInRep();
                }
                return this.cardsInRep;
            }
        }

        /// <summary>
        /// CollectedCards, Achievements, Tasks, AcceptedTasks and AchieveStatus all come from the
        /// single LoadAchievements call, and the first of them read fills all five arrays.
        /// </summary>
        public int[] CollectedCards
        {
            get
            {
                if (this.collectedcards == null)
                {
                    this.LoadAchievements();
                }
                return this.collectedcards;
            }
        }

        public int[] Achievements
        {
            get
            {
                if (this.achievements == null)
                {
                    this.LoadAchievements();
                }
                return this.achievements;
            }
        }

        public int[] Tasks
        {
            get
            {
                if (this.tasks == null)
                {
                    this.LoadAchievements();
                }
                return this.tasks;
            }
        }

        /// <summary>
        /// Reading may advance the guide: when the current task is completed, the most recently
        /// interrupted task is popped, or END if the stack is empty. It pops at most once per read.
        /// </summary>
        public TaskName CurrentTask
        {
            get
            {
                if (this.IsTaskCompleted(this.currentTask))
                {
                    if (this.stackTask.Count > 0)
                    {
                        this.currentTask = (TaskName) ((int) this.stackTask.Pop());
                    }
                    else
                    {
                        this.currentTask = TaskName.END;
                    }
                }
                return this.currentTask;
            }
            // Setting a task pushes the one in progress so it resumes later. Setting END when a
            // task is current pushes then immediately pops that same task, so the current task
            // stays; only with current END does END pop an older task.
            set
            {
                if (this.currentTask != TaskName.END)
                {
                    this.stackTask.Push(this.currentTask);
                }
                if (value != TaskName.END)
                {
                    this.currentTask = value;
                }
                else if (this.stackTask.Count > 0)
                {
                    this.currentTask = (TaskName) ((int) this.stackTask.Pop());
                }
                else
                {
                    this.currentTask = TaskName.END;
                }
            }
        }

        /// <summary>
        /// Returns the first task, from CombatInDream upward, whose progress is still 0; for
        /// example progress 1,1,0,... gives the third task. END means every task from CombatInDream
        /// onward has progress.
        /// </summary>
        public TaskName LatestTask
        {
            get
            {
                for (TaskName name = TaskName.CombatInDream; (int) name < NumOfTasks; name += 1)
                {
                    if (this.Tasks[(int) name] == 0)
                    {
                        return name;
                    }
                }
                return TaskName.END;
            }
        }

        public int[] AcceptedTasks
        {
            get
            {
                if (this.acceptedtasks == null)
                {
                    this.LoadAchievements();
                }
                return this.acceptedtasks;
            }
        }

        public int[] AchieveStatus
        {
            get
            {
                if (this.achieveStatus == null)
                {
                    this.LoadAchievements();
                }
                return this.achieveStatus;
            }
        }

        /// <summary>
        /// Returns the city at the browsing cursor, building the snapshot first when none exists;
        /// the snapshot ends with a BuildCity placeholder whose id is minus one.
        /// </summary>
        public GameCity SwitchedCity
        {
            get
            {
                if ((this.sortedCities == null) || (this.sortedCities.Count == 0))
                {
                    this.sortedCities = this.SortCities();
                }
                return (GameCity) this.sortedCities[this.indexSortedCities];
            }
        }

        /// <summary>
        /// Returns the city named by activeCityId; if that id is unknown, it returns whichever city
        /// Hashtable enumeration gives first, and null only when the player owns no cities.
        /// </summary>
        public GameCity ActiveCity
        {
            get
            {
                if (this.hashCities.ContainsKey(this.activeCityId))
                {
                    return (GameCity) this.hashCities[this.activeCityId];
                }
                lock (this.hashCities.SyncRoot)
                {
                    foreach (DictionaryEntry entry in this.hashCities)
                    {
                        return (GameCity) entry.Value;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Builds the teleport list: a synthetic "ReturnHome" entry with id minus one at the active
        /// city's position comes first when the player owns cities, followed by the server's
        /// transfer points. It reads Globals.Me rather than this, so it assumes this object is the
        /// global player.
        /// </summary>
        private ArrayList LoadTransfers()
        {
            ArrayList list = new ArrayList();
            string requestURI = CommonGlobals.serverRouter.getTransfer_Url;
            string requestParams = "ownerid=" + base.guidUser;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("error") || data.Contains("invalid"))
            {
                Utils.WriteLog("LoadTransfers occurs error:" + data + "\ndata=" + requestParams, LogLevel.Error);
                return list;
            }
            XmlDocument document = new XmlDocument();
            document.LoadXml(data);
            XmlNodeList transferNodes = document.SelectNodes("transfers/transfer");
            if (Globals.Me.hashCities.Count > 0)
            {
                TransferItem item = new TransferItem();
                item.id = -1;
                item.mapid = Globals.Me.ActiveCity.mapid;
                item.xpos = Globals.Me.ActiveCity.xpos;
                item.ypos = Globals.Me.ActiveCity.ypos;
                item.name = Globals.locHelper.ToLoc("ReturnHome");
                list.Add(item);
            }
            foreach (XmlNode node in transferNodes)
            {
                TransferItem transfer = new TransferItem(node);
                list.Add(transfer);
            }
            return list;
        }

        /// <summary>
        /// Posts the rank class as its integer value and turns each ranks/rank node into a
        /// RankItem; a failure reply is logged and gives an empty list.
        /// </summary>
        public ArrayList LoadRank(RankClass rc)
        {
            ArrayList list = new ArrayList();
            string requestURI = CommonGlobals.serverRouter.loadRank_Url;
            string requestParams = "ownerid=" + base.guidUser + "&class=" + ((int) rc).ToString();
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("error") || data.Contains("invalid"))
            {
                Utils.WriteLog("LoadRank occurs error:" + data + "\ndata=" + requestParams, LogLevel.Error);
                return list;
            }
            XmlDocument document = new XmlDocument();
            document.LoadXml(data);
            XmlNodeList rankNodes = document.SelectNodes("ranks/rank");
            foreach (XmlNode node in rankNodes)
            {
                RankItem item = new RankItem(node);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Snapshots owned cities in Hashtable order, appends a BuildCity placeholder (id minus
        /// one) at the active hero's map, and points indexSortedCities at the active city. If
        /// activeCityId isn't found, the cursor keeps its old value.
        /// </summary>
        private ArrayList SortCities()
        {
            ArrayList list;
            lock (hashCities.SyncRoot)
            {
                list = new ArrayList(hashCities.Values);
                GameCity item = new GameCity();
                item.id = -1L;
                item.name = Globals.locHelper.ToLoc("BuildCity");
                item.mapid = Globals.Me.ActiveHero.mapid;
                list.Add(item);
                for (int i = 0; i < list.Count; i++)
                {
                    GameCity city = (GameCity) list[i];
                    if (city.id == this.activeCityId)
                    {
                        this.indexSortedCities = i;
                        break;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Moves the cursor back one place, stopping at 0. When bShowBuild is false and the cursor
        /// lands on the placeholder, it steps forward again. Only a real city becomes active, so
        /// stopping on the placeholder leaves activeCityId unchanged.
        /// </summary>
        public void PrevCity(bool bShowBuild)
        {
            if ((this.sortedCities == null) || (this.sortedCities.Count == 0))
            {
                this.sortedCities = this.SortCities();
            }
            if (this.indexSortedCities > 0)
            {
                this.indexSortedCities--;
            }
            if (!bShowBuild && (((GameCity) this.sortedCities[this.indexSortedCities]).id == -1L))
            {
                this.indexSortedCities++;
            }
            if (((GameCity) this.sortedCities[this.indexSortedCities]).id != -1L)
            {
                this.activeCityId = ((GameCity) this.sortedCities[this.indexSortedCities]).id;
            }
        }

        /// <summary>
        /// Moves forward one place without wrapping. With three real cities plus the placeholder at
        /// index 3, going next from index 2 reaches 3; if bShowBuild is false, the cursor returns
        /// to 2 and city 2 stays active.
        /// </summary>
        public void NextCity(bool bShowBuild)
        {
            if ((this.sortedCities == null) || (this.sortedCities.Count == 0))
            {
                this.sortedCities = this.SortCities();
            }
            if (this.indexSortedCities < (this.sortedCities.Count - 1))
            {
                this.indexSortedCities++;
            }
            if (!bShowBuild && (((GameCity) this.sortedCities[this.indexSortedCities]).id == -1L))
            {
                this.indexSortedCities--;
            }
            if (((GameCity) this.sortedCities[this.indexSortedCities]).id != -1L)
            {
                this.activeCityId = ((GameCity) this.sortedCities[this.indexSortedCities]).id;
            }
        }

        /// <summary>
        /// Resolution order: with at most one hero, return the player hero. If activeHeroId names a
        /// hero other than the player hero, return it. Otherwise switch activeHeroId to the main
        /// hero. Because Login sets activeHeroId to the player hero, the first read with several
        /// heroes moves selection to the main hero.
        /// </summary>
        public Hero ActiveHero
        {
            get
            {
                if (base.hashHeros.Count <= 1)
                {
                    return base.PlayerHero;
                }
                if (base.hashHeros.ContainsKey(this.activeHeroId) && (this.activeHeroId != base.PlayerHero.id))
                {
                    return (Hero) base.hashHeros[this.activeHeroId];
                }
                this.activeHeroId = base.MainHero.id;
                return base.MainHero;
            }
        }

        /// <summary>
        /// Snapshots heroes for browsing, records the active hero's position, and drops heroes
        /// flagged bPlayer. The index is stepped back after each removal so the element that shifts
        /// into the current slot is not skipped.
        /// </summary>
        private ArrayList SortHeros()
        {
            ArrayList list;
            lock (base.hashHeros.SyncRoot)
            {
                list = new ArrayList(base.hashHeros.Values);
                for (int i = 0; i < list.Count; i++)
                {
                    Hero hero = (Hero) list[i];
                    if (hero.id == this.activeHeroId)
                    {
                        this.indexSortedHeros = i;
                    }
                    if (hero.bPlayer)
                    {
                        list.Remove(hero);
                        i--;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Steps to the previous non-player hero, wrapping from the first to the last, and makes it
        /// active; the snapshot is rebuilt only when it is null or empty, and AddHero, RecruitHero
        /// and mergeHeros null it.
        /// </summary>
        public void PrevHero()
        {
            if ((this.sortedHeros == null) || (this.sortedHeros.Count == 0))
            {
                this.sortedHeros = this.SortHeros();
            }
            if (this.indexSortedHeros > 0)
            {
                this.indexSortedHeros--;
            }
            else
            {
                this.indexSortedHeros = this.sortedHeros.Count - 1;
            }
            this.activeHeroId = ((Hero) this.sortedHeros[this.indexSortedHeros]).id;
        }

        /// <summary>
        /// Steps to the next non-player hero, wrapping from the last back to index 0, and makes it
        /// active.
        /// </summary>
        public void NextHero()
        {
            if ((this.sortedHeros == null) || (this.sortedHeros.Count == 0))
            {
                this.sortedHeros = this.SortHeros();
            }
            if (this.indexSortedHeros < (this.sortedHeros.Count - 1))
            {
                this.indexSortedHeros++;
            }
            else
            {
                this.indexSortedHeros = 0;
            }
            this.activeHeroId = ((Hero) this.sortedHeros[this.indexSortedHeros]).id;
        }

        /// <summary>
        /// Loads the heroes this user follows; each /heros/hero node is reparsed from its OuterXml.
        /// On a failure reply the list stays empty and the Friends cache keeps it.
        /// </summary>
        private ArrayList LoadFriends()
        {
            string requestURI = CommonGlobals.serverRouter.loadFriends_Url;
            string requestParams = "followerid=" + base.guidUser;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            ArrayList list = new ArrayList();
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("LoadFriends occurs error:" + result + "\ndata=" + requestParams, LogLevel.Error);
            }
            else
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(result);
                XmlNodeList heroNodes = document.SelectNodes("/heros/hero");
                foreach (XmlNode node in heroNodes)
                {
                    Hero hero = new Hero(node.OuterXml);
                    list.Add(hero);
                }
            }
            return list;
        }

        /// <summary>
        /// Queues a construction for a city. The queue holds at most three items; the request is
        /// posted under the queue lock, and only after the server accepts it is the item added
        /// locally and the cost taken from resources. Any exception shows a generic failure and
        /// returns false.
        /// </summary>
        public bool AddBuildingItem(long cityid, BuildingType bt, int level)
        {
            try
            {
                lock (this.BuildingItems.SyncRoot)
                {
                    if (this.BuildingItems.Count >= 3)
                    {
                        MessageBox.Show(Globals.locHelper.ToLoc("MaxBuildQueue"));
                        return false;
                    }
                    DateTime now = DateTime.Now;
                    string requestURI = CommonGlobals.serverRouter.updateBuildingItem_Url;
                    // buildtime is DateTime.Now in its default string form, and the same value is
                    // stored in the local item so both copies match.
                    string requestParams = "op=add&ownerid=" + base.guidUser + "&cityid=" + cityid + "&bid=" + ((int) bt) + "&level=" + level + "&buildtime=" + now;
                    string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                    if (result.Contains("error") || result.Contains("invalid"))
                    {
                        Utils.WriteLog("AddBuildingItems returns:" + result + "\ndata=" + requestParams, LogLevel.Error);
                        MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                        return false;
                    }
                    BuildingQueueItem item = new BuildingQueueItem();
                    item.bt = bt;
                    item.buildTime = now;
                    item.cityId = cityid;
                    item.level = level;
                    this.BuildingItems.Add(item);
                    this.CutResource4Build(bt, level);
                }
            }
            catch (Exception exception)
            {
                Utils.WriteLog("AddBuildingItem occurs error:" + exception, LogLevel.Error);
                MessageBox.Show(Globals.locHelper.ToLoc("OperationFailed"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the queued item for a city and building type, or null; only the first match is
        /// returned.
        /// </summary>
        public BuildingQueueItem GetBuildingQueueItem(long cityid, BuildingType bt)
        {
            lock (this.BuildingItems.SyncRoot)
            {
                for (int i = 0; i < this.BuildingItems.Count; i++)
                {
                    BuildingQueueItem item = (BuildingQueueItem) this.BuildingItems[i];
                    if ((cityid == item.cityId) && (item.bt == bt))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Asks the server to delete the queue entry and removes the first matching local item only
        /// on success; failure is logged without a message box.
        /// </summary>
        public void RemoveBuildingItem(long cityid, BuildingType bt)
        {
            string requestURI = CommonGlobals.serverRouter.updateBuildingItem_Url;
            string requestParams = "op=del&ownerid=" + base.guidUser + "&cityid=" + cityid + "&bid=" + ((int) bt) + "&level=0&buildtime=" + DateTime.Now;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("RemoveBuildingItem returns:" + result + "\ndata=" + requestParams, LogLevel.Error);
            }
            else
            {
                lock (this.BuildingItems.SyncRoot)
                {
                    for (int i = 0; i < this.BuildingItems.Count; i++)
                    {
                        BuildingQueueItem item = (BuildingQueueItem) this.BuildingItems[i];
                        if ((cityid == item.cityId) && (bt == item.bt))
                        {
                            this.BuildingItems.Remove(item);
                            break;
                        }
                    }
                }
            }
        }

        public void CutMoney(int m)
        {
            base.money -= m;
        }

        /// <summary>
        /// Price of instant completion is twice the target level, regardless of building type:
        /// level 5 costs 10.
        /// </summary>
        public int Money4QuickUpgrade(BuildingType bt, int level)
        {
            return (level * 2);
        }

        /// <summary>
        /// Fetches the construction queue; both a failure reply and an exception are logged and
        /// produce an empty list, so callers can't tell failure from an empty queue.
        /// </summary>
        public ArrayList LoadBuildingItems()
        {
            ArrayList list = new ArrayList();
            try
            {
                string requestURI = CommonGlobals.serverRouter.loadBuildingItems_Url;
                string requestParams = "ownerid=" + base.guidUser;
                string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, base.guidUser);
                Debug.Log("result=" + result);
                if (result.Contains("error") || result.Contains("invalid"))
                {
                    Utils.WriteLog("LoadBuidingItems returns :" + result + "\ndata=" + requestParams, LogLevel.Error);
                }
                else
                {
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(result);
                    XmlNodeList itemNodes = document.SelectNodes("buildingitems/builditem");
                    foreach (XmlNode node in itemNodes)
                    {
                        BuildingQueueItem item = new BuildingQueueItem(node);
                        list.Add(item);
                    }
                }
            }
            catch (Exception exception)
            {
                Utils.WriteLog("LoadBuildingItems occurs error:" + exception, LogLevel.Error);
            }
            return list;
        }

        /// <summary>
        /// Builds the repository view: each box type with a positive count maps to that count
        /// (int), and each repository cardId maps to an ArrayList of its Card objects. Readers must
        /// check the value type. Box keys are boxed enums and card keys boxed ints, and these never
        /// compare equal in a Hashtable even with the same numeric value.
        /// </summary>
        private Hashtable LoadItemsInRep()
        {
            Hashtable hashtable = new Hashtable();
            if (this.MyBoxes.woodBox > 0)
            {
                hashtable.Add(BoxType.woodBox, this.MyBoxes.woodBox);
            }
            if (this.MyBoxes.ironBox > 0)
            {
                hashtable.Add(BoxType.ironBox, this.MyBoxes.ironBox);
            }
            if (this.MyBoxes.cuprumBox > 0)
            {
                hashtable.Add(BoxType.cuprumBox, this.MyBoxes.cuprumBox);
            }
            if (this.MyBoxes.silverBox > 0)
            {
                hashtable.Add(BoxType.silverBox, this.MyBoxes.silverBox);
            }
            if (this.MyBoxes.goldBox > 0)
            {
                hashtable.Add(BoxType.goldBox, this.MyBoxes.goldBox);
            }
            lock (this.CardsInRepository.SyncRoot)
            {
                for (int i = 0; i < this.CardsInRepository.Count; i++)
                {
                    Card item = (Card) this.CardsInRepository[i];
                    if (hashtable.Contains(item.cardId))
                    {
                        ArrayList cardList = (ArrayList) hashtable[item.cardId];
                        cardList.Add(item);
                    }
                    else
                    {
                        ArrayList newList = new ArrayList();
                        newList.Add(item);
                        hashtable.Add(item.cardId, newList);
                    }
                }
            }
            return hashtable;
        }

        /// <summary>
        /// Clears and drops the cached repository view so the next ItemsInRepository read rebuilds
        /// it from MyBoxes and CardsInRepository.
        /// </summary>
        public void InvalidateRepItems()
        {
            if (this.itemsInRep != null)
            {
                lock (this.itemsInRep.SyncRoot)
                {
                    this.itemsInRep.Clear();
                }
            }
            this.itemsInRep = null;
        }

        /// <summary>
        /// Groups messages into conversations keyed by the other party: the speaker when this user
        /// is the target, otherwise the target. The support greeting is added only when the load
        /// succeeded and no support conversation exists.
        /// </summary>
        private Hashtable LoadMessages()
        {
            Hashtable hashtable = new Hashtable();
            string requestURI = CommonGlobals.serverRouter.loadMessages_Url;
            string requestParams = "ownerid=" + Globals.Me.guidUser;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("LoadMessages occurs error:" + result + "\ndata=" + requestParams, LogLevel.Error);
            }
            else
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(result);
                XmlNodeList list = document.SelectNodes("/messages/message");
                foreach (XmlNode node in list)
                {
                    string partnerId;
                    ChatMessage message = new ChatMessage(node);
                    if (message.TargetId == Globals.Me.guidUser)
                    {
                        partnerId = message.SpeakerId;
                    }
                    else
                    {
                        partnerId = message.TargetId;
                    }
                    if (hashtable.ContainsKey(partnerId))
                    {
                        ArrayList conversation = (ArrayList) hashtable[partnerId];
                        conversation.Add(message);
                    }
                    else
                    {
                        ArrayList newConversation = new ArrayList();
                        newConversation.Add(message);
                        hashtable.Add(partnerId, newConversation);
                    }
                }
                if (!hashtable.ContainsKey(this.customerServiceId))
                {
                    ArrayList serviceConversation = new ArrayList();
                    serviceConversation.Add(this.getCustomerDefaultMessage());
                    hashtable.Add(this.customerServiceId, serviceConversation);
                }
            }
            return hashtable;
        }

        /// <summary>
        /// Builds a single greeting message as an XML string and parses it with the same
        /// ChatMessage constructor used for server messages, so the element names must match what
        /// that constructor reads.
        /// </summary>
        private ChatMessage getCustomerDefaultMessage()
        {
            string str = "<message>";
            str = str + "<speakerid>" + this.customerServiceId + "</speakerid>";
            str = str + "<speakername>" + Globals.locHelper.ToLoc("CustomerService") + "</speakername>";
            str = str + "<speakerpic>heros/csc</speakerpic>";
            str = str + "<targetid>" + base.guidUser + "</targetid>";
            str = str + "<targetname>" + base.name + "</targetname>";
            str = str + "<targetpic>" + base.PlayerHero.iconPic + "</targetpic>";
            str = str + "<type>1</type>";
            str = str + "<text>" + Globals.locHelper.ToLoc("CSCWelcome") + "</text>";
            str = str + "</message>";
            XmlDocument document = new XmlDocument();
            document.LoadXml(str);
            XmlNode node = document.SelectSingleNode("message");
            return new ChatMessage(node);
        }

        /// <summary>
        /// Linear scan of the friends list comparing owner ids, under the list's lock.
        /// </summary>
        public bool IsFriend(string guid)
        {
            lock (this.Friends.SyncRoot)
            {
                for (int i = 0; i < this.Friends.Count; i++)
                {
                    Hero hero = (Hero) this.Friends[i];
                    if (hero.ownerid == guid)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Publishes a task paying pubTaskAward. The task carries the active hero's position plus a
        /// big-map key for a cell chosen at random within one step of the hero's map index in each
        /// axis. Money is deducted only after the server returns the new task.
        /// </summary>
        public void PublishTask(string name, int pubTaskAward)
        {
            if (base.money < pubTaskAward)
            {
                MessageBox.Show(Globals.locHelper.ToLoc("NoEnoughMoney4NewTask"));
            }
            else
            {
                string mapid = this.ActiveHero.mapid;
                int xpos = this.ActiveHero.xpos;
                int ypos = this.ActiveHero.ypos;
                int mapX = 0;
                int mapY = 0;
                Utils.Mapid2MapIndex(mapid, out mapX, out mapY);
                System.Random random = new System.Random();
                // Random.Next(-1, 2) excludes its upper bound, so each offset is -1, 0 or 1; map
                // index (5,7) can become any cell from (4,6) to (6,8).
                mapX += random.Next(-1, 2);
                mapY += random.Next(-1, 2);
                string bigmapid = Utils.getMapKey(mapX, mapY, 2);
                try
                {
                    string requestURI = CommonGlobals.serverRouter.publishTask_Url;
                    string requestParams = "ownerid=" + base.guidUser + "&name=" + name + "&award=" + pubTaskAward + "&mapid=" + mapid + "&xpos=" + xpos + "&ypos=" + ypos + "&bigmapid=" + bigmapid;
                    string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                    if (result.Contains("error") || result.Contains("invalid"))
                    {
                        Utils.WriteLog("PublishTask returns " + result + "\ndata=" + requestParams, LogLevel.Error);
                        MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                    }
                    else
                    {
                        XmlDocument document = new XmlDocument();
                        document.LoadXml(result);
                        PlayerTask item = new PlayerTask(document.SelectSingleNode("playertasks/task"));
                        this.MyPubTasks.Add(item);
                        base.money -= pubTaskAward;
                    }
                }
                catch (Exception exception)
                {
                    Utils.WriteLog("PublishTask occurs error:" + exception, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Adds or removes a followed hero. Unlike most calls here, success is detected by the
        /// reply containing "success"; any other reply is logged and returns false with the friends
        /// list unchanged.
        /// </summary>
        public bool MakeFriend(Hero target, bool bAddFriend)
        {
            string op = bAddFriend ? "add" : "remove";
            string requestURI = CommonGlobals.serverRouter.makeFriend_Url;
            string requestParams = "followerid=" + Globals.Me.guidUser + "&targetid=" + target.ownerid + "&op=" + op;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("success"))
            {
                lock (this.Friends.SyncRoot)
                {
                    if (bAddFriend)
                    {
                        this.Friends.Add(target);
                    }
                    else
                    {
                        for (int i = 0; i < this.Friends.Count; i++)
                        {
                            Hero hero = (Hero) this.Friends[i];
                            if ((hero.id == target.id) && (hero.ownerid == target.ownerid))
                            {
                                this.Friends.Remove(hero);
                                break;
                            }
                        }
                    }
                }
                return true;
            }
            Utils.WriteLog("MakeFriend occurs error:" + result + "\ndata=" + requestParams, LogLevel.Error);
            return false;
        }

        /// <summary>
        /// Requests a new card (type=2) for the active hero. If the hero's packet is at maxInvBox
        /// or the active hero is the player hero, the card goes to the repository and the method
        /// returns false, even though the card now exists.
        /// </summary>
        public bool AddCard(int cardid)
        {
            string requestURI = CommonGlobals.serverRouter.addCardOrPiece_Url;
            string requestParams = "type=2&cardid=" + cardid + "&ownerid=" + base.guidUser + "&heroid=" + this.activeHeroId;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("AddCard returns:" + result + "\ndata=" + requestParams, LogLevel.Error);
                return false;
            }
            Card cardAdded = new Card(result);
            if ((this.ActiveHero.CardsInHeroPacket.Count >= this.ActiveHero.maxInvBox) || Globals.Me.ActiveHero.bPlayer)
            {
                MessageBox.Show(Globals.locHelper.ToLoc("ReachMaxCards"));
                this.PutCardIntoRep(cardAdded);
                return false;
            }
            this.ActiveHero.AddCard(cardAdded);
            this.CleanupCardsCache();
            return true;
        }

        /// <summary>
        /// Drops the cached card lists. Reading Cards and CardCandidates4Sell for their SyncRoot
        /// guarantees both fields are non-null before Clear, building them first if needed.
        /// </summary>
        public void CleanupCardsCache()
        {
            lock (this.Cards.SyncRoot)
            {
                this.arrayCards.Clear();
                this.arrayCards = null;
            }
            lock (this.CardCandidates4Sell.SyncRoot)
            {
                this.arrayCardCandidates4Sell.Clear();
                this.arrayCardCandidates4Sell = null;
            }
        }

        /// <summary>
        /// Requests one card piece (type=1, no hero) and on success adds it to the local piece
        /// counts.
        /// </summary>
        private bool AddCardPiece(int cardid)
        {
            int count = this.CardPieces.Count;
            string requestURI = CommonGlobals.serverRouter.addCardOrPiece_Url;
            string requestParams = "type=1&cardid=" + cardid + "&ownerid=" + base.guidUser + "&heroid=-1";
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("AddCardPiece returns:" + result + "\ndata=" + requestParams, LogLevel.Error);
                return false;
            }
            this.PutCardPiece(cardid);
            return true;
        }

        /// <summary>
        /// Increments the count for a card's pieces, creating a CardPiece entry on first sight.
        /// </summary>
        public void PutCardPiece(int cardid)
        {
            lock (this.CardPieces.SyncRoot)
            {
                CardPiece piece;
                if (this.CardPieces.ContainsKey(cardid))
                {
                    piece = (CardPiece) this.CardPieces[cardid];
                }
                else
                {
                    piece = new CardPiece(cardid);
                    this.CardPieces.Add(cardid, piece);
                }
                piece.count++;
            }
        }

        /// <summary>
        /// Joining another player's task costs 1 money, which is deducted locally only after the
        /// server accepts.
        /// </summary>
        public void AcceptPlayerTask(PlayerTask task)
        {
            if (base.money < 1)
            {
                MessageBox.Show(Globals.locHelper.ToLoc("NotEnoughMoney"));
            }
            else
            {
                string requestURI = CommonGlobals.serverRouter.acceptPlayerTask_Url;
                string requestParams = "ownerid=" + base.guidUser + "&taskid=" + task.id;
                string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                Debug.Log(result);
                if (result.Contains("error") || result.Contains("invalid"))
                {
                    Utils.WriteLog("AcceptPlayerTask returns " + result + "\ndata=" + requestParams, LogLevel.Error);
                }
                else
                {
                    task.attends++;
                    this.MyAcceptTasks.Add(task);
                    base.money--;
                }
            }
        }

        /// <summary>
        /// Moves a card into the repository: the original hero and armed state are saved, the card
        /// is reassigned (heroId minus one, unarmed), and UpdateForOwner persists it. On success
        /// the card leaves its hero and joins the repository; on failure the hero and armed state
        /// are restored. The repository view is invalidated either way.
        /// </summary>
        public void PutCardIntoRep(Card c)
        {
            long heroId = c.heroId;
            int armedState = c.armed;
            c.ownerId = base.guidUser;
            c.heroId = -1L;
            c.armed = 0;
            if (c.UpdateForOwner())
            {
                // The Hashtable indexer returns null for an unknown key, so a new card whose
                // heroId matches no hero, such as minus one, skips the removal.
                Hero hero = (Hero) base.hashHeros[heroId];
                if (hero != null)
                {
                    hero.RemoveCard(c);
                }
                this.CardsInRepository.Add(c);
                if (this.arrayCards != null)
                {
                    lock (this.arrayCards.SyncRoot)
                    {
                        this.arrayCards.Clear();
                    }
                    this.arrayCards = null;
                }
            }
            else
            {
                c.heroId = heroId;
                c.armed = armedState;
            }
            this.InvalidateRepItems();
        }

        /// <summary>
        /// Assigns a repository card to a hero. The card moves only if the server update succeeds;
        /// otherwise heroId is reset to minus one so it stays a repository card.
        /// </summary>
        public void PutCardIntoHero(Card c, Hero h)
        {
            c.heroId = h.id;
            c.armed = 0;
            if (c.UpdateForOwner())
            {
                this.CardsInRepository.Remove(c);
                h.AddCard(c);
                this.arrayCards = null;
            }
            else
            {
                c.heroId = -1L;
            }
            this.InvalidateRepItems();
        }

        /// <summary>
        /// Repository cards are the ones with hero id minus one, the same marker PutCardIntoRep
        /// sets. A failed load leaves an empty but non-null list, so the CardsInRepository getter
        /// won't retry.
        /// </summary>
        private void LoadCardsInRep()
        {
            if (this.cardsInRep == null)
            {
                this.cardsInRep = new ArrayList();
                string requestURI = CommonGlobals.serverRouter.loadCardsByHeroId_Url;
                string requestParams = "id=-1";
                string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                if (data.Contains("error") || data.Contains("invalid"))
                {
                    Utils.WriteLog("LoadCardsInRep returns error:" + data + "\ndata=" + requestParams, LogLevel.Error);
                    MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                }
                else
                {
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(data);
                    XmlNodeList list = document.SelectNodes("cards/card");
                    foreach (XmlNode node in list)
                    {
                        Card card = new Card(node.OuterXml);
                        this.cardsInRep.Add(card);
                    }
                }
            }
        }

        /// <summary>
        /// Unfiltered listing: any card type, star value 0.
        /// </summary>
        public static ArrayList LoadCardsOnSale(string guidUser, int page, int num)
        {
            return LoadCardsOnSale(guidUser, CardType.ANY, 0, page, num);
        }

        public static ArrayList LoadCardsOnSale(string guidUser, CardType ct, int stars, int page, int num)
        {
            // CardType.ANY is sent as type -1; other types are sent as their integer value.
            int sct = (ct != CardType.ANY) ? ((int) ct) : -1;
            string requestURI = CommonGlobals.serverRouter.loadSellingCards_Url;
            string requestParams = "ownerid=" + guidUser + "&type=" + sct + "&star=" + stars + "&page=" + page + "&num=" + num;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            ArrayList list = new ArrayList();
            if (data.Contains("error") || data.Contains("invalid"))
            {
                Utils.WriteLog("LoadCardOnSale returns error:" + data + "\ndata=" + requestParams, LogLevel.Error);
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                return list;
            }
            XmlDocument document = new XmlDocument();
            document.LoadXml(data);
            XmlNodeList cardNodes = document.SelectNodes("cards/card");
            foreach (XmlNode node in cardNodes)
            {
                CardOnSale item = new CardOnSale(node.OuterXml);
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Withdraws one of this player's listings. The server returns the card, which is rebuilt
        /// and put into the repository, and the card caches are reset.
        /// </summary>
        public bool CancelSellCard(CardOnSale cos)
        {
            if (!this.CardsOnSale.Contains(cos))
            {
                MessageBox.Show(Globals.locHelper.ToLoc("NotOnSale"));
                return false;
            }
            if (this.CardsInRepository.Count > this.maxRepBox)
            {
                MessageBox.Show(Globals.locHelper.ToLoc("NoRepSpace"));
                return false;
            }
            string requestURI = CommonGlobals.serverRouter.buyOrCancelSellCard_Url;
            string requestParams = "id=" + cos.id + "&op=cancelsell";
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("error") || data.Contains("invalid"))
            {
                Utils.WriteLog("CancelSellCard return :" + data, LogLevel.Error);
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                return false;
            }
            this.CardsOnSale.Remove(cos);
            Card card = new Card(data);
            this.CardsInRepository.Add(card);
            this.CleanupCardsCache();
            return true;
        }

        /// <summary>
        /// Buys a listing. Money is deducted only after the server confirms. Bought TBox cards with
        /// cardId 0x88 to 0x8a are converted at once into resources instead of being stored: with
        /// cd = 3, each of the five resources gains 3 * 0x2710 = 30000 and is persisted. Other
        /// cards go to the repository.
        /// </summary>
        public bool BuyCard(CardOnSale cos)
        {
            if (cos.price > base.money)
            {
                MessageBox.Show(Globals.locHelper.ToLoc("NotEnoughMoney"));
                return false;
            }
            if (this.CardsInRepository.Count > this.maxRepBox)
            {
                MessageBox.Show(Globals.locHelper.ToLoc("NoRepSpace"));
                return false;
            }
            string requestURI = CommonGlobals.serverRouter.buyOrCancelSellCard_Url;
            string requestParams = "id=" + cos.id + "&op=buy";
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("error") || data.Contains("invalid"))
            {
                Utils.WriteLog("BuyCard returns:" + data + "\ndata=" + requestParams, LogLevel.Error);
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                return false;
            }
            base.money -= cos.price;
            Card card = new Card(data);
            if (((card.cardType == CardType.TBox) && (card.cardId >= 0x88)) && (card.cardId <= 0x8a))
            {
                int amount = card.cd * 0x2710;
                this.AllResources.wood += amount;
                this.AllResources.stone += amount;
                this.AllResources.iron += amount;
                this.AllResources.crystal += amount;
                this.AllResources.gold += amount;
                this.AllResources.Update();
            }
            else
            {
                this.CardsInRepository.Add(card);
                this.CleanupCardsCache();
            }
            return true;
        }

        /// <summary>
        /// Loads every task this user published (page 0, num -1); errors and exceptions leave the
        /// list empty but non-null.
        /// </summary>
        private void LoadMyPubTasks()
        {
            this.arrayMyPubTasks = new ArrayList();
            try
            {
                string requestURI = CommonGlobals.serverRouter.loadPlayerTasks_Url;
                string requestParams = "ownerid=" + base.guidUser + "&page=0&num=-1";
                string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                if (data.Contains("error") || data.Contains("invalid"))
                {
                    Utils.WriteLog("LoadMyPubTasks returns " + data, LogLevel.Error);
                }
                else
                {
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(data);
                    XmlNodeList list = document.SelectNodes("playertasks/task");
                    foreach (XmlNode node in list)
                    {
                        PlayerTask item = new PlayerTask(node);
                        this.arrayMyPubTasks.Add(item);
                    }
                }
            }
            catch (Exception exception)
            {
                Utils.WriteLog("LoadMyPubTask occurs error:" + exception, LogLevel.Error);
            }
        }

        /// <summary>
        /// Replaces the accepted-task cache with one page of five; it is public so a caller can
        /// change the page and reload.
        /// </summary>
        public void LoadMyAcceptTasks()
        {
            this.arrayMyAcceptTasks = new ArrayList();
            try
            {
                string requestURI = CommonGlobals.serverRouter.loadMyAcceptTasks_Url;
                string requestParams = "ownerid=" + base.guidUser + "&page=" + this.currentPage4MyAcceptTask + "&num=5";
                string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                if (data.Contains("error") || data.Contains("invalid"))
                {
                    Utils.WriteLog("LoadMyAcceptTasks returns " + data, LogLevel.Error);
                }
                else
                {
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(data);
                    XmlNodeList list = document.SelectNodes("playertasks/task");
                    foreach (XmlNode node in list)
                    {
                        PlayerTask item = new PlayerTask(node);
                        this.arrayMyAcceptTasks.Add(item);
                    }
                }
            }
            catch (Exception exception)
            {
                Utils.WriteLog("LoadMyAcceptTask occurs error:" + exception, LogLevel.Error);
            }
        }

        /// <summary>
        /// A task counts as accepted when both its id and its owner id match an entry in the
        /// accepted list.
        /// </summary>
        public bool IsAcceptedByMe(PlayerTask pt)
        {
            lock (this.MyAcceptTasks.SyncRoot)
            {
                for (int i = 0; i < this.MyAcceptTasks.Count; i++)
                {
                    PlayerTask task = (PlayerTask) this.MyAcceptTasks[i];
                    if ((task.id == pt.id) && (task.ownerId == pt.ownerId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lists a card for sale. On success the reply text is parsed as the new listing id, the
        /// card is removed from the repository (heroId minus one) or from its hero, and a
        /// CardOnSale built from the card is added to the cached listings.
        /// </summary>
        public void SellCard(Card c, int price)
        {
            if (this.CardsOnSale.Count > this.maxSellCards)
            {
                MessageBox.Show(Globals.locHelper.ToLoc("MaxSellCards"));
            }
            else
            {
                string requestURI = CommonGlobals.serverRouter.sellCard_Url;
                string requestParams = "cid=" + c.id + "&cardid=" + c.cardId + "&type=" + ((int) c.cardType) + "&level=" + c.levelInternal + "&ownerid=" + base.guidUser + "&ownername=" + base.name + "&price=" + price;
                string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                if (result.Contains("error") || result.Contains("invalid"))
                {
                    Utils.WriteLog("SellCard returns:" + result + "\ndata=" + requestParams, LogLevel.Error);
                    MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                }
                else
                {
                    if (c.heroId == -1L)
                    {
                        this.CardsInRepository.Remove(c);
                    }
                    else
                    {
                        Hero hero = (Hero) base.hashHeros[c.heroId];
                        if (hero != null)
                        {
                            hero.RemoveCard(c);
                        }
                    }
                    this.CleanupCardsCache();
                    CardOnSale item = new CardOnSale(c);
                    // int.Parse throws on a non-numeric success reply, and that exception leaves
                    // SellCard after the card has already been removed locally.
                    item.id = int.Parse(result);
                    item.price = price;
                    item.ownerName = base.name;
                    this.CardsOnSale.Add(item);
                }
            }
        }

        /// <summary>
        /// Recruits troops into a hero, paid in food. The server gets the recruited amount, not the
        /// new total. Locally, a matching type adds to the troop (type 3 with 10, plus 5, gives
        /// 15); a different type replaces the troop with only the new amount, and only when that
        /// amount is positive. The food is taken from crystal and added to the hero.
        /// </summary>
        public bool RecruitHeroTroop(Hero h, long cityid, string mapid, int troopType, int troopNum, int food)
        {
            int newTroopNum = 0;
            if (h.Troop.monid == troopType)
            {
                newTroopNum = h.Troop.num + troopNum;
            }
            else
            {
                newTroopNum = troopNum;
            }
            string requestURI = CommonGlobals.serverRouter.recruitTroop_Url;
            string requestParams = "heroid=" + h.id + "&cityid=" + cityid + "&mapid=" + mapid + "&trooptype=" + troopType + "&troopnum=" + troopNum + "&food=" + food;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("invalid") || result.Contains("error"))
            {
                Utils.WriteLog("RecruitHeroTroop occurs error: data=" + requestParams + ", result=" + result, LogLevel.Error);
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                return false;
            }
            if (troopType == h.Troop.monid)
            {
                h.Troop.num = newTroopNum;
            }
            else if (newTroopNum > 0)
            {
                h.Troop = Monster.Create(troopType, newTroopNum);
            }
            Globals.Me.AllResources.crystal -= food;
            h.food += food;
            return true;
        }

        /// <summary>
        /// Starts production in the active city and every map city not already producing, at a
        /// fraction of each city's maximum; the cast truncates, so 0.33 of 250 gives 82.
        /// </summary>
        public void ProduceTroopAll(float percent)
        {
            if (!this.ActiveCity.IsInProduce)
            {
                this.ActiveCity.RecruitTroops((int) (this.ActiveCity.MaxProduceNum * percent));
            }
            lock (Globals.Me.hashMapCities.SyncRoot)
            {
                foreach (DictionaryEntry entry in Globals.Me.hashMapCities)
                {
                    GameCity city = (GameCity) entry.Value;
                    if (!city.IsInProduce)
                    {
                        city.RecruitTroops((int) (city.MaxProduceNum * percent));
                    }
                }
            }
        }

        private void PutBackTroop(Monster oldTroop)
        {
        }

        /// <summary>
        /// Buys troops for a hero. The resource cost uses the per-unit cost of the troop after the
        /// update, times troopNum, and is deducted through the resources field directly, so
        /// AllResources must have been read before.
        /// </summary>
        public bool BuyHeroTroop(Hero h, int troopType, int troopNum)
        {
            string requestURI = CommonGlobals.serverRouter.buyTroop_Url;
            string requestParams = "heroid=" + h.id + "&trooptype=" + troopType + "&troopnum=" + troopNum;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("invalid") || data.Contains("error"))
            {
                Utils.WriteLog("BuyHeroTroop occurs error: data=" + requestParams + ", result=" + data, LogLevel.Error);
                return false;
            }
            if (h.Troop.monid == troopType)
            {
                h.Troop.num += troopNum;
            }
            else
            {
                this.PutBackTroop(h.Troop);
                Monster troop = Monster.Create(troopType, troopNum);
                h.Troop = troop;
            }
            this.resources.gold -= h.Troop.gold * troopNum;
            this.resources.wood -= h.Troop.wood * troopNum;
            this.resources.stone -= h.Troop.stone * troopNum;
            this.resources.iron -= h.Troop.iron * troopNum;
            this.resources.crystal -= h.Troop.crystal * troopNum;
            return true;
        }

        /// <summary>
        /// Creates a rank-1 hero of the given type and places it at the active hero's map position.
        /// The hero browsing snapshot is dropped so it includes the new hero.
        /// </summary>
        private Hero AddHero(int typeid)
        {
            string requestURI = CommonGlobals.serverRouter.addHero_Url;
            string requestParams = "ownerid=" + base.guidUser + "&typeid=" + typeid + "&rank=1";
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("invalid") || data.Contains("error"))
            {
                Utils.WriteLog("AddHero returns " + data + "\ndata=" + requestParams, LogLevel.Error);
                return null;
            }
            Hero item = new Hero(data);
            lock (base.hashHeros.SyncRoot)
            {
                base.hashHeros.Add(item.id, item);
            }
            this.sortedHeros = null;
            item.mapid = this.ActiveHero.mapid;
            Globals.mapAgent.SetHeroPosition(item.id, this.ActiveHero.mapid, this.ActiveHero.xpos, this.ActiveHero.ypos);
            return item;
        }

        /// <summary>
        /// Makes a hero the only main hero by clearing bMainHero on every hero in the table and
        /// then setting it on h; h need not be in the table yet, as in RecruitHero.
        /// </summary>
        public void SetMainHero(Hero h)
        {
            string requestURI = CommonGlobals.serverRouter.setMainHero_Url;
            string requestParams = "heroid=" + h.id;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("error") || data.Contains("invalid"))
            {
                Utils.WriteLog("SetMainHero returns error:" + data + "\ndata=" + requestParams, LogLevel.Error);
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
            }
            lock (base.hashHeros.SyncRoot)
            {
                foreach (DictionaryEntry entry in base.hashHeros)
                {
                    Hero other = (Hero) entry.Value;
                    other.bMainHero = false;
                }
            }
            h.bMainHero = true;
        }

        /// <summary>
        /// Recruits a hero of the player's race. When the table holds a single hero, the newcomer
        /// is made main before it is added; the nested lock in SetMainHero is re-entered by the
        /// same thread. The price code picks the charge: 0 costs 0x3e8 (1000) gold, 1 costs 0x1388
        /// (5000) gold, anything else costs 50 money.
        /// </summary>
        public Hero RecruitHero(int price)
        {
            string requestURI = CommonGlobals.serverRouter.recruitHero_Url;
            string requestParams = "ownerid=" + base.guidUser + "&raceid=" + ((int) base.raceid) + "&price=" + price;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            try
            {
                if (data.Contains("invalid") || data.Contains("error"))
                {
                    Utils.WriteLog("RecruitHero returns " + data + "\ndata=" + requestParams, LogLevel.Error);
                    return null;
                }
                Hero item = new Hero(data);
                lock (base.hashHeros.SyncRoot)
                {
                    if (base.hashHeros.Count == 1)
                    {
                        this.SetMainHero(item);
                    }
                    base.hashHeros.Add(item.id, item);
                }
                this.sortedHeros = null;
                if (price == 0)
                {
                    this.AllResources.gold -= 0x3e8;
                }
                else if (price == 1)
                {
                    this.AllResources.gold -= 0x1388;
                }
                else
                {
                    base.money -= 50;
                }
                return item;
            }
            catch (Exception exception)
            {
                Utils.WriteLog(string.Concat(new object[] { "RecruitHero occurs error:", exception, ",\ndata=", requestParams, "\nresult=", data }), LogLevel.Error);
            }
            return null;
        }

        /// <summary>
        /// Checks up to three costs from the building cost table, where row 0 holds the material
        /// type and row 1 the amount. A null table counts as enough. Example: costs wood 100 and
        /// stone 50 against wood 120 and stone 40 give false. It reads the resources field
        /// directly.
        /// </summary>
        public bool HaveEnoughResource(BuildingType bt, int level)
        {
            bool enough = true;
            int[,] cost = Globals.buildingCost.GetBuildingCost(bt, level);
            for (int i = 0; cost != null && i < 3; i++)
            {
                MaterialType type = (MaterialType) cost[0, i];
                int amount = cost[1, i];
                switch (type)
                {
                    case MaterialType.wood:
                        enough &= this.resources.wood >= amount;
                        break;

                    case MaterialType.stone:
                        enough &= this.resources.stone >= amount;
                        break;

                    case MaterialType.iron:
                        enough &= this.resources.iron >= amount;
                        break;

                    case MaterialType.crystal:
                        enough &= this.resources.crystal >= amount;
                        break;

                    case MaterialType.gold:
                        enough &= this.resources.gold >= amount;
                        break;
                }
            }
            return enough;
        }

        /// <summary>
        /// The first city is free: with no owned cities nothing is deducted; otherwise
        /// Globals.cost4City is taken from each of the five resources.
        /// </summary>
        public void CutResource4BuildCity()
        {
            int cost = Globals.cost4City;
            lock (this.hashCities.SyncRoot)
            {
                if (this.hashCities.Count == 0)
                {
                    return;
                }
            }
            this.AllResources.crystal -= cost;
            this.AllResources.gold -= cost;
            this.AllResources.wood -= cost;
            this.AllResources.stone -= cost;
            this.AllResources.iron -= cost;
        }

        /// <summary>
        /// Deducts the same up-to-three material costs that HaveEnoughResource checks; it doesn't
        /// check sufficiency, so it is called after the server accepted the build.
        /// </summary>
        public void CutResource4Build(BuildingType bt, int level)
        {
            int[,] cost = Globals.buildingCost.GetBuildingCost(bt, level);
            for (int i = 0; cost != null && i < 3; i++)
            {
                MaterialType type = (MaterialType) cost[0, i];
                int amount = cost[1, i];
                switch (type)
                {
                    case MaterialType.wood:
                        this.resources.wood -= amount;
                        break;

                    case MaterialType.stone:
                        this.resources.stone -= amount;
                        break;

                    case MaterialType.iron:
                        this.resources.iron -= amount;
                        break;

                    case MaterialType.crystal:
                        this.resources.crystal -= amount;
                        break;

                    case MaterialType.gold:
                        this.resources.gold -= amount;
                        break;
                }
            }
        }

        /// <summary>
        /// Cities with a positive id are owned and go into hashCities, which also drops the
        /// transfer cache so ReturnHome is offered. Others are stored as map cities by mapid.
        /// Duplicates are ignored, and the city snapshot is reset either way.
        /// </summary>
        public void AddCity(GameCity gc)
        {
            if (gc.id > 0L)
            {
                lock (this.hashCities.SyncRoot)
                {
                    if (!this.hashCities.ContainsKey(gc.id))
                    {
                        this.hashCities.Add(gc.id, gc);
                        this.arrayTransfer = null;
                    }
                }
            }
            else
            {
                lock (this.hashMapCities.SyncRoot)
                {
                    if (!this.hashMapCities.Contains(gc.mapid))
                    {
                        this.hashMapCities.Add(gc.mapid, gc);
                    }
                }
            }
            this.sortedCities = null;
        }

        /// <summary>
        /// Wraps a City by id as a GameCity owned by this player; only id and owner are set before
        /// routing through AddCity.
        /// </summary>
        public void AddCity(City c)
        {
            GameCity gc = new GameCity(c.id);
            gc.ownerid = base.guidUser;
            this.AddCity(gc);
        }

        public void RemoveCity(long id)
        {
            lock (this.hashCities.SyncRoot)
            {
                if (this.hashCities.ContainsKey(id))
                {
                    this.hashCities.Remove(id);
                }
            }
            this.sortedCities = null;
        }

        /// <summary>
        /// Adds boxes of one type, persists the box counts, and invalidates the repository view,
        /// which lists boxes as counts.
        /// </summary>
        public void AddTBox(BoxType boxt, int num)
        {
            switch (boxt)
            {
                case BoxType.woodBox:
                    this.MyBoxes.woodBox += num;
                    break;

                case BoxType.ironBox:
                    this.MyBoxes.ironBox += num;
                    break;

                case BoxType.cuprumBox:
                    this.MyBoxes.cuprumBox += num;
                    break;

                case BoxType.silverBox:
                    this.MyBoxes.silverBox += num;
                    break;

                case BoxType.goldBox:
                    this.MyBoxes.goldBox += num;
                    break;
            }
            this.MyBoxes.Update();
            this.InvalidateRepItems();
        }

        public void AddResource(MaterialType mt, int num)
        {
            this.AddResource(mt, num, true);
        }

        /// <summary>
        /// Adds to one material or its matching Kuang counterpart; bUpdate false lets callers batch
        /// several changes and persist once. An unlisted MaterialType changes nothing but still
        /// triggers Update when bUpdate is true.
        /// </summary>
        public void AddResource(MaterialType mt, int num, bool bUpdate)
        {
            switch (mt)
            {
                case MaterialType.wood:
                    this.AllResources.wood += num;
                    break;

                case MaterialType.woodKuang:
                    this.AllResources.woodKuang += num;
                    break;

                case MaterialType.stone:
                    this.AllResources.stone += num;
                    break;

                case MaterialType.stoneKuang:
                    this.AllResources.stoneKuang += num;
                    break;

                case MaterialType.iron:
                    this.AllResources.iron += num;
                    break;

                case MaterialType.ironKuang:
                    this.AllResources.ironKuang += num;
                    break;

                case MaterialType.crystal:
                    this.AllResources.crystal += num;
                    break;

                case MaterialType.crystalKuang:
                    this.AllResources.crystallKuang += num;
                    break;

                case MaterialType.gold:
                    this.AllResources.gold += num;
                    break;

                case MaterialType.goldKuang:
                    this.AllResources.goldKuang += num;
                    break;
            }
            if (bUpdate)
            {
                this.AllResources.Update();
            }
        }

        private PlayerResources LoadResources()
        {
            return new PlayerResources(base.guidUser);
        }

        /// <summary>
        /// Loads piece counts keyed by cardId; Hashtable.Add throws if the reply repeats a cardId,
        /// and that exception is not caught here.
        /// </summary>
        private Hashtable LoadPieces()
        {
            Hashtable hashtable = new Hashtable();
            string requestURI = CommonGlobals.serverRouter.getCardPieces_Url;
            string requestParams = "ownerid=" + Globals.Me.guidUser;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("invalid") || data.Contains("error"))
            {
                Utils.WriteLog("Load piece returns " + data + "\ndata=" + requestParams, LogLevel.Error);
                return hashtable;
            }
            XmlDocument document = new XmlDocument();
            document.LoadXml(data);
            XmlNodeList list = document.SelectNodes("/pieces/piece");
            foreach (XmlNode node in list)
            {
                CardPiece piece = new CardPiece(node.OuterXml);
                hashtable.Add(piece.cardId, piece);
            }
            return hashtable;
        }

        /// <summary>
        /// Counts the card kinds in CommonGlobals.xmlCardType by parsing it on every read; it sizes
        /// collectedcards.
        /// </summary>
        private int NumOfCards
        {
            get
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(CommonGlobals.xmlCardType);
                XmlNodeList list = document.SelectNodes("cardtype/card");
                return list.Count;
            }
        }

        /// <summary>
        /// Allocates all five arrays first, so they are zero-filled and non-null even when the
        /// request fails or parsing throws partway. Each of tasks, acceptedtasks, achievements and
        /// cardcollected arrives as a digit string with one digit per slot: "1020" gives 1, 0, 2,
        /// 0. Shorter strings leave the remaining slots at zero. The counters after them are whole
        /// integers.
        /// </summary>
        private void LoadAchievements()
        {
            string data = string.Empty;
            this.tasks = new int[NumOfTasks];
            this.acceptedtasks = new int[NumOfTasks];
            this.achievements = new int[NumOfAchieves];
            this.collectedcards = new int[this.NumOfCards];
            this.achieveStatus = new int[NumOfAchieveStatus];
            try
            {
                string requestURI = CommonGlobals.serverRouter.getAchievements_Url;
                string requestParams = "ownerid=" + Globals.Me.guidUser;
                data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                if (data.Contains("invalid") || data.Contains("error"))
                {
                    Utils.WriteLog("getAchievements returns: " + data + "\ndata=" + requestParams, LogLevel.Error);
                    return;
                }
                XmlDocument document = new XmlDocument();
                document.LoadXml(data);
                string taskText = document.SelectSingleNode("achieves/tasks").InnerText;
                string acceptedText = document.SelectSingleNode("achieves/acceptedtasks").InnerText;
                string achieveText = document.SelectSingleNode("achieves/achievements").InnerText;
                string collectedText = document.SelectSingleNode("achieves/cardcollected").InnerText;
                for (int i = 0; (i < achieveText.Length) && (i < NumOfAchieves); i++)
                {
                    this.achievements[i] = int.Parse(achieveText.Substring(i, 1));
                }
                int numOfCards = this.NumOfCards;
                for (int j = 0; (j < collectedText.Length) && (j < numOfCards); j++)
                {
                    this.collectedcards[j] = int.Parse(collectedText.Substring(j, 1));
                }
                for (int k = 0; (k < taskText.Length) && (k < NumOfTasks); k++)
                {
                    this.tasks[k] = int.Parse(taskText.Substring(k, 1));
                }
                for (int m = 0; (m < acceptedText.Length) && (m < NumOfTasks); m++)
                {
                    this.acceptedtasks[m] = int.Parse(acceptedText.Substring(m, 1));
                }
                this.achieveStatus[(int) AchieveCategory.PKPlayers] = int.Parse(document.SelectSingleNode("achieves/pkplayers").InnerText);
                this.achieveStatus[(int) AchieveCategory.PKMonsters] = int.Parse(document.SelectSingleNode("achieves/pkmonsters").InnerText);
                this.achieveStatus[(int) AchieveCategory.PKCities] = int.Parse(document.SelectSingleNode("achieves/pkcities").InnerText);
                this.achieveStatus[(int) AchieveCategory.PKDragons] = int.Parse(document.SelectSingleNode("achieves/pkdragons").InnerText);
                this.achieveStatus[(int) AchieveCategory.Friends] = int.Parse(document.SelectSingleNode("achieves/friends").InnerText);
                this.achieveStatus[(int) AchieveCategory.MainPKMonsters] = int.Parse(document.SelectSingleNode("achieves/mainpkmonsters").InnerText);
                this.achieveStatus[(int) AchieveCategory.OwnerCards] = int.Parse(document.SelectSingleNode("achieves/ownercards").InnerText);
                this.achieveStatus[(int) AchieveCategory.WeeklyTasks] = int.Parse(document.SelectSingleNode("achieves/weeklytasks").InnerText);
            }
            catch (Exception exception)
            {
                Utils.WriteLog(string.Concat(new object[] { "LoadAchievements occurs error:", exception, "\nresult=", data }), LogLevel.Error);
            }
        }

        /// <summary>
        /// Immediate-mode popup drawn on every GUI pass: it shows the task brief (or a fixed text
        /// for AttackCity) and up to six awards in a two-by-three grid. When the dialog returns
        /// Cancel, the awards are granted once and true is returned so the caller stops drawing it.
        /// </summary>
        public bool UI_ShowTaskAward(TaskName tn, Rect rcMsgBox)
        {
            bool closed = false;
            Rect rect;
            XGUI.DialogResult result = XGUI.PopupWindow(rcMsgBox, "Award", out rect);
            if (result == XGUI.DialogResult.Cancel)
            {
                closed = true;
                this.AwardTask(tn);
            }
            Rect rcLabel = new Rect(rect.width * 0.05f, rect.height * 0.05f, rect.width * 0.94f, 30f);
            string text = string.Format(Globals.locHelper.ToLoc("TaskAwardDesc"), "\"" + Globals.Me.sysTaskHelper.TaskBrief(tn) + "\"");
            if (tn == TaskName.AttackCity)
            {
                text = Globals.locHelper.ToLoc("AttackCityDesc");
            }
            XGUI.Label(rcLabel, text, TextAlignment.Left, Globals.MFont, Color.black);
            // The award area is 80% of the window height capped at 60: with height 200, 0.8 * 200
            // = 160 exceeds 60, so it is 60, giving two rows of 30.
            Rect rcAwards = new Rect(rcLabel.x, ((rcLabel.y + rcLabel.height) + 20f), rcLabel.width, (rect.height * 0.8f) > 60f ? 60f : (rect.height * 0.8f));
            ArrayList list = this.sysTaskHelper.Awards(tn);
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int index = (i * 3) + j;
                    if (index < list.Count)
                    {
                        GameAward award = (GameAward) list[index];
                        // Cell i,j is one third of the width and half the height; the icon is a
                        // square of the cell's height, and the count label fills the rest.
                        Rect position = new Rect(rcAwards.x + ((j * rcAwards.width) / 3f), rcAwards.y + ((rcAwards.height * i) / 2f), rcAwards.width / 3f, rcAwards.height / 2f);
                        Rect rcIcon = new Rect(position.x, position.y, position.height, position.height);
                        GUI.DrawTexture(rcIcon, award.image);
                        Rect rcNum = new Rect(rcIcon.x + rcIcon.width, rcIcon.y, position.width - rcIcon.width, rcIcon.height);
                        XGUI.Label(rcNum, " : " + award.num, TextAlignment.Left, 0x10, Color.black);
                    }
                }
            }
            XGUI.EndPopupWindow();
            return closed;
        }

        /// <summary>
        /// Grants a task's awards. The accepted flag is cleared first (AcceptTask with 0).
        /// Resources, money, cards, pieces, heroes and boxes are applied by award name, and then
        /// the score fields and resources are persisted. Unknown award names are ignored.
        /// </summary>
        private void AwardTask(TaskName tn)
        {
            this.AcceptTask(tn, 0);
            ArrayList list = this.sysTaskHelper.Awards(tn);
            for (int i = 0; i < list.Count; i++)
            {
                GameAward award = (GameAward) list[i];
                switch (award.name)
                {
                    case "gold":
                        this.AllResources.gold += award.num;
                        break;

                    case "wood":
                        this.AllResources.wood += award.num;
                        break;

                    case "stone":
                        this.AllResources.stone += award.num;
                        break;

                    case "iron":
                        this.AllResources.iron += award.num;
                        break;

                    case "crystal":
                        this.AllResources.crystal += award.num;
                        break;

                    case "money":
                        base.money += award.num;
                        break;

                    case "card":
                        for (int j = 0; j < award.num; j++)
                        {
                            // Each card award goes through AddCard, so cards that don't fit the
                            // active hero's packet land in the repository.
                            this.AddCard(award.id);
                        }
                        break;

                    case "cardpiece":
                        for (int k = 0; k < award.num; k++)
                        {
                            this.AddCardPiece(award.id);
                        }
                        break;

                    case "hero":
                        for (int m = 0; m < award.num; m++)
                        {
                            this.AddHero(base.MainHero.typeid);
                        }
                        break;

                    case "tbox":
                        this.AddTBox((BoxType) award.id, award.num);
                        break;
                }
            }
            this.UpdateMMA();
            this.AllResources.Update();
        }

        /// <summary>
        /// A task counts as accepted when it has any progress, or its accepted flag is set while
        /// progress is still 0; indices past NumOfTasks always count as accepted.
        /// </summary>
        public bool IsTaskAccepted(TaskName tn)
        {
            if ((int) tn >= NumOfTasks)
            {
                return true;
            }
            if (((this.AcceptedTasks[(int) tn] > 0) && (this.Tasks[(int) tn] == 0)) || (this.Tasks[(int) tn] > 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Completion is exact equality between stored progress and the goal from sysTaskHelper.
        /// </summary>
        public bool IsTaskCompleted(TaskName tn)
        {
            if ((int) tn >= NumOfTasks)
            {
                return true;
            }
            return (this.Tasks[(int) tn] == this.sysTaskHelper.TaskGoal(tn));
        }

        /// <summary>
        /// Records one step of progress: clears the tip finger, marks the task accepted on the
        /// server, increments progress, and sends the whole task string.
        /// </summary>
        public void UpdateTask(TaskName tn)
        {
            Globals.fingerCode = TaskTipFinger.END;
            this.AcceptTask(tn);
            this.Tasks[(int) tn]++;
            this.CommitTask();
        }

        /// <summary>
        /// Gates buildings on player level: Repository needs level 3, BlackSmith 5, RoyalCenter 7;
        /// all other types are enabled.
        /// </summary>
        public bool IsBuildingEnabled(BuildingType bt)
        {
            bool enabled = true;
            int level = this.Level;
            switch (bt)
            {
                case BuildingType.Repository:
                    if (level < 3)
                    {
                        enabled = false;
                    }
                    break;

                case BuildingType.BlackSmith:
                    if (level < 5)
                    {
                        enabled = false;
                    }
                    break;

                case BuildingType.RoyalCenter:
                    if (level < 7)
                    {
                        enabled = false;
                    }
                    break;

                default:
                    enabled = true;
                    break;
            }
            return enabled;
        }

        /// <summary>
        /// Makes a task the guided one unless its building is still locked (Repository for
        /// RepoCard, BlackSmith for the merge tasks). bIgnoreAccept clears the accepted flag
        /// locally only; it is not sent to the server.
        /// </summary>
        public void ShowTask(TaskName tn, bool bIgnoreAccept)
        {
            if (bIgnoreAccept)
            {
                this.AcceptedTasks[(int) tn] = 0;
            }
            if (((tn == TaskName.RepoCard) && !this.IsBuildingEnabled(BuildingType.Repository)) || (((tn == TaskName.MergeCard) || (tn == TaskName.MergeHero) || (tn == TaskName.MergePiece)) && !this.IsBuildingEnabled(BuildingType.BlackSmith)))
            {
                return;
            }
            Globals.Me.CurrentTask = tn;
        }

        public void ShowTask(TaskName tn)
        {
            this.ShowTask(tn, false);
        }

        /// <summary>
        /// Sets progress to the goal, saves it, and then moves the guide to the next task, which
        /// pushes the finished task onto stackTask.
        /// </summary>
        public void CompleteTask(TaskName tn)
        {
            Globals.fingerCode = TaskTipFinger.END;
            this.Tasks[(int) tn] = this.sysTaskHelper.TaskGoal(tn);
            this.CommitTask();
            this.CurrentTask = this.sysTaskHelper.NextTask(tn);
        }

        /// <summary>
        /// Serializes tasks as the concatenation of each value's digits, the same
        /// one-digit-per-slot format LoadAchievements reads; a failure is only logged, and local
        /// progress keeps the new value.
        /// </summary>
        private void CommitTask()
        {
            string tagValue = string.Empty;
            for (int i = 0; i < this.tasks.Length; i++)
            {
                tagValue = tagValue + this.tasks[i].ToString();
            }
            string requestURI = CommonGlobals.serverRouter.updateAchievements_Url;
            string requestParams = "ownerid=" + base.guidUser + "&skey=tasks&value=" + tagValue + "&delta=0";
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("CompleteTask occurs error:" + result + "\ndata=" + requestParams, LogLevel.Error);
            }
        }

        public void AcceptTask(TaskName tn)
        {
            this.AcceptTask(tn, 1);
        }

        /// <summary>
        /// Sets a task's accepted flag and sends the whole acceptedtasks string. The AcceptedTasks
        /// getter is read first so the arrays are loaded before the field is written; on a failure
        /// reply the previous flag is restored.
        /// </summary>
        public void AcceptTask(TaskName tn, int v)
        {
            int previous = this.AcceptedTasks[(int) tn];
            this.acceptedtasks[(int) tn] = v;
            string tagValue = string.Empty;
            for (int i = 0; i < NumOfTasks; i++)
            {
                tagValue = tagValue + this.acceptedtasks[i].ToString();
            }
            string requestURI = CommonGlobals.serverRouter.updateAchievements_Url;
            string requestParams = "ownerid=" + base.guidUser + "&skey=acceptedtasks&value=" + tagValue + "&delta=0";
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (data.Contains("error") || data.Contains("invalid"))
            {
                this.AcceptedTasks[(int) tn] = previous;
                Utils.WriteLog("AcceptTask occurs error:" + data + "\ndata=" + requestParams, LogLevel.Error);
            }
        }

        /// <summary>
        /// Merges pieces into a card on the server. On success piecesNeeds pieces are subtracted
        /// from the piece's count, and the repository and card caches are dropped so the new card
        /// appears on next read.
        /// </summary>
        public void mergePieces(CardPiece cp)
        {
            string requestURI = CommonGlobals.serverRouter.mergePieces_Url;
            string requestParams = "ownerid=" + Globals.Me.guidUser + "&cardid=" + cp.cardId;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Debug.Log(result);
                Utils.WriteLog("MergePiece occurs error:" + result + "\ndata=" + requestParams, LogLevel.Error);
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
            }
            else
            {
                Card item = new Card(result);
                lock (this.CardPieces.SyncRoot)
                {
                    cp.count -= cp.piecesNeeds;
                }
                MessageBox.Show(Globals.locHelper.ToLoc("MergePieceSuccess"));
                this.cardsInRep = null;
                this.arrayCards = null;
            }
        }

        /// <summary>
        /// Asks the map data server to remove the hero and, in the finally block, removes it from
        /// hashHeros even if sending throws.
        /// </summary>
        private void RemoveHero(Hero h)
        {
            try
            {
                RemoveHeroPdu pdu = RemoveHeroPdu.createRequestPDU(base.guidUser, h.id, h.mapid);
                IPEndPoint remoteEP = CommonGlobals.serverRouter.MapDataEp(h.mapid);
                Utils.SendBigPacket(Globals.clientMapData, pdu.ToBytes(), remoteEP);
            }
            finally
            {
                base.hashHeros.Remove(h.id);
            }
        }

        /// <summary>
        /// Merges heroes into target. Ids are sent comma-joined; tools are sent as "task" while the
        /// MergeHero tutorial is unfinished. After the request, the consumed heroes and tool cards
        /// are removed and the cost is taken from gold; only the target's rank increase depends on
        /// the reply.
        /// </summary>
        public bool mergeHeros(Hero target, ArrayList heros, ArrayList tool, int successRate, int cost)
        {
            string requestParams = string.Empty;
            string requestURI = CommonGlobals.serverRouter.mergeHeros_Url;
            string heroIds = string.Empty;
            string toolIds = string.Empty;
            for (int i = 0; i < heros.Count; i++)
            {
                if (heros[i] != null)
                {
                    heroIds = heroIds + ((Hero) heros[i]).id.ToString() + ",";
                }
            }
            heroIds = heroIds.TrimEnd(new char[] { ',' });
            for (int j = 0; j < tool.Count; j++)
            {
                if (tool[j] != null)
                {
                    toolIds = toolIds + ((Card) tool[j]).id.ToString() + ",";
                }
            }
            if (!this.IsTaskCompleted(TaskName.MergeHero))
            {
                toolIds = "task";
            }
            else
            {
                toolIds = toolIds.TrimEnd(new char[] { ',' });
            }
            requestParams = "targethero=" + target.id + "&rate=" + successRate + "&cost=" + cost + "&heros=" + heroIds + "&tools=" + toolIds;
            string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            lock (heros.SyncRoot)
            {
                for (int k = 0; k < heros.Count; k++)
                {
                    if (heros[k] != null)
                    {
                        this.RemoveHero((Hero) heros[k]);
                    }
                }
            }
            this.sortedHeros = null;
            lock (tool.SyncRoot)
            {
                for (int m = 0; m < tool.Count; m++)
                {
                    if (tool[m] != null)
                    {
                        this.RemoveCard((Card) tool[m]);
                    }
                }
            }
            this.resources.gold -= cost;
            if (!data.Contains("error") && !data.Contains("invalid"))
            {
                target.rank++;
                target.InitByTypeRank();
                return true;
            }
            Utils.WriteLog("mergeHeros returns " + data + "\ndata=" + requestParams, LogLevel.Error);
            return false;
        }

        /// <summary>
        /// Sends the score and money fields kept on the base Player; called after awards change
        /// them.
        /// </summary>
        public void UpdateMMA()
        {
            string requestURI = CommonGlobals.serverRouter.updateMagicPower_Url;
            string requestParams = "ownerid=" + base.guidUser + "&royalscore=" + base.royalScore + "&money=" + base.money + "&achievescore=" + base.achieveScore + "&combats=" + base.combats + "&wins=" + base.wins;
            string result = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (result.Contains("error") || result.Contains("invalid"))
            {
                Utils.WriteLog("UpdateMagicPower returns error:" + result + "\ndata=" + requestParams, LogLevel.Error);
            }
        }

        /// <summary>
        /// Merges cards. Ids are comma-joined, with "task" replacing the tools during the MergeCard
        /// tutorial. On success the consumed cards and tools are removed, both input lists are
        /// cleared, gold is charged, and the card in the reply is moved into the repository and
        /// returned. An empty reply after success returns null.
        /// </summary>
        public Card mergeCards(ArrayList cards, ArrayList tool, int cost, int successRate)
        {
            string requestParams = string.Empty;
            string requestURI = CommonGlobals.serverRouter.mergeCards_Url;
            string cardIds = string.Empty;
            string toolIds = string.Empty;
            for (int i = 0; i < cards.Count; i++)
            {
                if (cards[i] != null)
                {
                    cardIds = cardIds + ((Card) cards[i]).id.ToString() + ",";
                }
            }
            cardIds = cardIds.TrimEnd(new char[] { ',' });
            for (int j = 0; j < tool.Count; j++)
            {
                if (tool[j] != null)
                {
                    toolIds = toolIds + ((Card) tool[j]).id.ToString() + ",";
                }
            }
            if (!this.IsTaskCompleted(TaskName.MergeCard))
            {
                toolIds = "task";
            }
            else
            {
                toolIds = toolIds.TrimEnd(new char[] { ',' });
            }
            requestParams = "cost=" + cost + "&rate=" + successRate + "&cards=" + cardIds + "&tools=" + toolIds;
            string srcStr = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
            if (!srcStr.Contains("error") && !srcStr.Contains("invalid"))
            {
                for (int k = 0; k < cards.Count; k++)
                {
                    if (cards[k] != null)
                    {
                        this.RemoveCard((Card) cards[k]);
                    }
                }
                for (int m = 0; m < tool.Count; m++)
                {
                    if (tool[m] != null)
                    {
                        this.RemoveCard((Card) tool[m]);
                    }
                }
                cards.Clear();
                tool.Clear();
                this.resources.gold -= cost;
                if (srcStr != string.Empty)
                {
                    Card card = new Card(srcStr);
                    this.PutCardIntoRep(card);
                    return card;
                }
            }
            else
            {
                Utils.WriteLog("mergeCards returns " + srcStr + "\ndata=" + requestParams, LogLevel.Error);
            }
            return null;
        }

        /// <summary>
        /// Removes a card from its hero, or from the repository when heroId is minus one, then
        /// drops the combined card cache.
        /// </summary>
        private void RemoveCard(Card c)
        {
            if (c.heroId != -1L)
            {
                Hero hero;
                lock (base.hashHeros.SyncRoot)
                {
                    hero = (Hero) base.hashHeros[c.heroId];
                }
                hero.RemoveCard(c);
            }
            else
            {
                lock (this.CardsInRepository.SyncRoot)
                {
                    this.CardsInRepository.Remove(c);
                }
            }
            if (this.arrayCards != null)
            {
                lock (this.arrayCards.SyncRoot)
                {
                    this.arrayCards.Clear();
                }
                this.arrayCards = null;
            }
        }

        /// <summary>
        /// Signs in with device details and location. On success it replaces Globals.Me, selects
        /// the player hero, and moves every hero to the map cell derived from the device's latitude
        /// and longitude, sending a position update for each. Any exception returns false and logs
        /// the raw reply.
        /// </summary>
        public static bool Login()
        {
            string requestURI = CommonGlobals.serverRouter.login_Url;
            string requestParams = "deviceos=" + SystemInfo.operatingSystem + "&devicemodel=" + SystemInfo.deviceModel + "&deviceid=" + CommonGlobals.token + "&latitude=" + Globals.playerLatitude + "&longitude=" + Globals.playerLongitude + "&width=" + Screen.width + "&height=" + Screen.height;
            string data = string.Empty;
            try
            {
                data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                if (data.Contains("invalid") || data.Contains("error"))
                {
                    Utils.WriteLog("Login returns:" + data + "\ndata=" + requestParams, LogLevel.Error);
                    return false;
                }
                Globals.Me = new GamePlayer(data);
                if (Globals.Me.PlayerHero != null)
                {
                    Globals.Me.activeHeroId = Globals.Me.PlayerHero.id;
                    // The task helper is created only when a player hero exists, so sysTaskHelper
                    // stays null otherwise.
                    Globals.Me.sysTaskHelper = new GameTask(Globals.Me.raceid);
                }
                else
                {
                    Utils.WriteLog("MainHero doesn't exist", LogLevel.Error);
                    Globals.Me.activeHeroId = -1L;
                }
                string mapid = string.Empty;
                int xpos = 0;
                int ypos = 0;
                Utils.LonLat2MapIdxPos(Globals.playerLatitude, Globals.playerLongitude, out mapid, out xpos, out ypos);
                foreach (DictionaryEntry entry in Globals.Me.hashHeros)
                {
                    Hero hero = (Hero) entry.Value;
                    hero.mapid = mapid;
                    hero.xpos = xpos;
                    hero.ypos = ypos;
                    UpdatePositionPdu pdu = UpdatePositionPdu.createRequestPDU(Globals.Me.guidUser, hero.id, hero.mapid, hero.xpos, hero.ypos);
                    IPEndPoint remoteEP = CommonGlobals.serverRouter.MapDataEp(hero.mapid);
                    Utils.SendBigPacket(Globals.clientMapData, pdu.ToBytes(), remoteEP);
                }
                Globals.buildingCost = new CityBuildingCost();
            }
            catch (Exception exception)
            {
                Utils.WriteLog("Login occurs error:" + exception, LogLevel.Error);
                Utils.WriteLog(data, LogLevel.Error);
                return false;
            }
            return true;
        }

        public ArrayList GetHeros(int rank, int typeid)
        {
            return this.GetHeros(rank, typeid, -1L);
        }

        /// <summary>
        /// Lists non-player heroes except the one whose id equals except; typeid -1 and a rank of 0
        /// or less mean no filter on that field.
        /// </summary>
        public ArrayList GetHeros(int rank, int typeid, long except)
        {
            ArrayList list = new ArrayList();
            lock (base.hashHeros.SyncRoot)
            {
                foreach (DictionaryEntry entry in base.hashHeros)
                {
                    Hero hero = (Hero) entry.Value;
                    if (!hero.bPlayer && (hero.id != except))
                    {
                        if ((typeid != -1) && (hero.typeid != typeid))
                        {
                            continue;
                        }
                        if ((rank > 0) && (hero.rank != rank))
                        {
                            continue;
                        }
                        list.Add(hero);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Threshold of the current level: with royalScore 200 the level is 3, so this returns 293.
        /// </summary>
        public int Exp4NextLevel
        {
            get
            {
                return this.exp4level[this.Level];
            }
        }

        /// <summary>
        /// Returns the first index whose threshold exceeds royalScore: for 200, index 3 holds 293
        /// &gt; 200. Scores at or past the last entry stay at the last index, 29.
        /// </summary>
        public int Level
        {
            get
            {
                for (int i = 0; i < this.exp4level.Length; i++)
                {
                    if (this.exp4level[i] > base.royalScore)
                    {
                        return i;
                    }
                }
                return this.exp4level.Length - 1;
            }
        }

        /// <summary>
        /// Adds experience to a hero and the same amount to royalScore. Level is read before the
        /// score changes: from 180 with 20 added, Level is 2 (threshold 188), and 200 &gt;= 188
        /// plays the level-up and offers the OpenTBox task.
        /// </summary>
        public void AddHeroExp(Hero h, int exp)
        {
            ClientCombatHero hero = new ClientCombatHero(h);
            if (((h.exp + exp) > hero.Exp4NextLevel) && (h.id != base.PlayerHero.id))
            {
                AnimationHelper.ShowHeroLevelUp(h.id);
            }
            h.exp += exp;
            h.UpdateXP();
            if ((base.royalScore + exp) >= this.exp4level[this.Level])
            {
                AnimationHelper.ShowHeroLevelUp(base.PlayerHero.id);
                if ((this.Level == 2) && !this.IsTaskCompleted(TaskName.OpenTBox))
                {
                    this.ShowTask(TaskName.OpenTBox, true);
                }
            }
            base.royalScore += exp;
        }

        /// <summary>
        /// Lists cities whose defender is exactly this hero object: the active city, then any map
        /// city, compared by reference.
        /// </summary>
        public ArrayList DefendingCity(Hero h)
        {
            ArrayList list = new ArrayList();
            if (this.ActiveCity.GetDefendHero() == h)
            {
                list.Add(this.ActiveCity);
            }
            lock (this.hashMapCities.SyncRoot)
            {
                foreach (DictionaryEntry entry in this.hashMapCities)
                {
                    GameCity defenderCity = (GameCity) entry.Value;
                    if (defenderCity.GetDefendHero() == h)
                    {
                        list.Add(defenderCity);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// True when lastCheckIn is today, judged by whole days between today and the stored date.
        /// </summary>
        public bool bAlreadyCheckIn
        {
            get
            {
                TimeSpan span = DateTime.Today.Subtract(this.lastCheckIn);
                return (span.Days == 0);
            }
        }

        /// <summary>
        /// The current streak, shown as 0 once more than one day has passed since the last
        /// check-in.
        /// </summary>
        public int CheckInNum
        {
            get
            {
                TimeSpan span = DateTime.Today.Subtract(this.lastCheckIn);
                if (span.Days > 1)
                {
                    return 0;
                }
                return this.checkin;
            }
        }

        /// <summary>
        /// Daily check-in. A gap of more than one day restarts the streak at 1; otherwise it
        /// advances and wraps after 7 (3 becomes 4, 7 becomes 1). The reward is granted even when
        /// the server reports an error.
        /// </summary>
        public void CheckIn()
        {
            if (this.bAlreadyCheckIn)
            {
                Debug.Log("AlreadyCheckIn");
            }
            else
            {
                TimeSpan span = DateTime.Today.Subtract(this.lastCheckIn);
                if (span.Days > 1)
                {
                    this.lastCheckIn = DateTime.Today;
                    this.checkin = 1;
                }
                else
                {
                    this.lastCheckIn = DateTime.Today;
                    this.checkin %= 7;
                    this.checkin++;
                }
                string requestURI = CommonGlobals.serverRouter.checkIn_Url;
                string requestParams = "checkin=" + this.checkin;
                string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                if (data.Contains("error") || data.Contains("invalid"))
                {
                    Utils.WriteLog("CheckIn occurs an error:" + data + "\ndata=" + requestParams, LogLevel.Error);
                }
                this.AwardCheckIn(this.checkin);
            }
        }

        /// <summary>
        /// Grants and animates the reward for streak day 1 to 7 at a fixed spot near the screen
        /// centre; a second reward is drawn one rect-height below the first. Gold ranges from
        /// 0x1388 (5000) to 0x7530 (30000), and days 6 and 7 also add 10 and 20 money.
        /// </summary>
        private void AwardCheckIn(int days)
        {
            Rect rect = new Rect(((float) Screen.width) * 0.4f, ((float) Screen.height) * 0.4f, ((float) Screen.width) * 0.1f, ((float) Screen.height) * 0.1f);
            switch (days)
            {
                case 1:
                    Globals.Me.AddResource(MaterialType.gold, 0x1388);
                    AnimationHelper.AwardMaterial((int) MaterialType.gold, 0x1388, rect);
                    return;

                case 2:
                    Globals.Me.AddResource(MaterialType.gold, 0x1388);
                    Globals.Me.AddResource(MaterialType.crystal, 0x1388);
                    AnimationHelper.AwardMaterial((int) MaterialType.gold, 0x1388, rect);
                    rect.y += rect.height;
                    AnimationHelper.AwardMaterial((int) MaterialType.crystal, 0x1388, rect);
                    return;

                case 3:
                    Globals.Me.AddResource(MaterialType.gold, 0x1f40);
                    Globals.Me.AddResource(MaterialType.stone, 0x1f40);
                    AnimationHelper.AwardMaterial((int) MaterialType.gold, 0x1f40, rect);
                    rect.y += rect.height;
                    AnimationHelper.AwardMaterial((int) MaterialType.stone, 0x1f40, rect);
                    return;

                case 4:
                    Globals.Me.AddResource(MaterialType.gold, 0x2ee0);
                    Globals.Me.AddResource(MaterialType.wood, 0x2ee0);
                    AnimationHelper.AwardMaterial((int) MaterialType.gold, 0x2ee0, rect);
                    rect.y += rect.height;
                    AnimationHelper.AwardMaterial((int) MaterialType.wood, 0x2ee0, rect);
                    return;

                case 5:
                    Globals.Me.AddResource(MaterialType.gold, 0x4650);
                    Globals.Me.AddResource(MaterialType.iron, 0x4650);
                    AnimationHelper.AwardMaterial((int) MaterialType.gold, 0x4650, rect);
                    rect.y += rect.height;
                    AnimationHelper.AwardMaterial((int) MaterialType.iron, 0x4650, rect);
                    return;

                case 6:
                    Globals.Me.AddResource(MaterialType.gold, 0x61a8);
                    Globals.Me.money += 10;
                    AnimationHelper.AwardMaterial((int) MaterialType.gold, 0x61a8, rect);
                    rect.y += rect.height;
                    AnimationHelper.AwardMaterial(9, 10, rect);
                    return;

                case 7:
                    Globals.Me.AddResource(MaterialType.gold, 0x7530);
                    Globals.Me.money += 20;
                    AnimationHelper.AwardMaterial((int) MaterialType.gold, 0x7530, rect);
                    rect.y += rect.height;
                    AnimationHelper.AwardMaterial(9, 20, rect);
                    return;
            }
        }

        /// <summary>
        /// Loads reports once; a failure leaves an empty cached list that is not retried.
        /// </summary>
        public ArrayList BattleReports
        {
            get
            {
                if (this.alReports != null)
                {
                    return this.alReports;
                }
                this.alReports = new ArrayList();
                string requestURI = CommonGlobals.serverRouter.loadReports_Url;
                string requestParams = "ownerid=" + base.guidUser;
                string data = Utils.PostWebRequest(requestURI, requestParams, CommonGlobals.commKey, CommonGlobals.token);
                if (data.Contains("error") || data.Contains("invalid"))
                {
                    Utils.WriteLog("LoadBattleReports failed:" + data + "\ndata=" + requestParams, LogLevel.Error);
                }
                else
                {
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(data);
                    XmlNodeList list = document.SelectNodes("reports/report");
                    foreach (XmlNode node in list)
                    {
                        BattleReport report = new BattleReport(node);
                        this.alReports.Add(report);
                    }
                }
                return this.alReports;
            }
        }

        /// <summary>
        /// Parses a report and appends it; reading BattleReports first ensures the server list is
        /// loaded before the new entry is added.
        /// </summary>
        public void AddReport(string str)
        {
            BattleReport item = new BattleReport(str);
            this.BattleReports.Add(item);
        }
    }
}
