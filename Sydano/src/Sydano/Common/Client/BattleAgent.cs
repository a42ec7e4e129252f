/*
 * Runs the client side of one combat session over a TCP connection. JoinCombat connects, starts a
 * background receive thread and only then sends the join request. The thread first runs
 * InitCombat, which gathers the joined heroes into My and Others until a start message for our
 * combat arrives. It then loops, dispatching turn, init, award, auto-fight, quit and chat messages
 * until the combat ends or the flag is cleared. Results reach the UI only as messages posted to
 * MsgQueue, while UI-side calls such as NotifySessionReady, ResponseGetAction, SetAutoFight and
 * QuitCombat send on the same socket. Cleanup must stop and join the thread before the agent joins
 * another combat.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using UnityEngine;
using Sydano.Common.Client;


namespace Sydano.Common.Client
{
	/// <summary>
	/// battle agent
	/// </summary>
	public class BattleAgent
	{
        /// <summary>
        /// Vertical gap in pixels added below the top third of the screen in rcSelectedCard.
        /// </summary>
        private const int offset = 10;
        /// <summary>
        /// Reset to 0 when the combat starts, and incremented once for each turn request (not
        /// response) from the server.
        /// </summary>
        public int Turns = 0;        
        /// <summary>
        /// The hero passed to JoinCombat; it supplies the combat id, hero id, map id and server
        /// address used throughout.
        /// </summary>
        private Hero Me;
        /// <summary>
        /// Our own combatant, built from the server's echo of our join; null until then and again
        /// after Cleanup.
        /// </summary>
        public ClientCombatHero My;
        /// <summary>
        /// Set at combat start, outside BOSS fights, to a hero in Others that My does not count as
        /// an enemy.
        /// </summary>
        public ClientCombatHero MyFriend;
        /// <summary>
        /// Filled at combat start with the heroes in Others that My counts as enemies; stays empty
        /// in BOSS fights.
        /// </summary>
        public ArrayList Enemies;
        /// <summary>
        /// The other combatants keyed "&lt;HeroType&gt;_&lt;HeroId&gt;", filled by the receive
        /// thread and read from UI calls.
        /// </summary>
        public Hashtable Others;		
		/// <summary>
		/// Chosen by the UI; ResponseGetAction sends its key, or an empty string when it is null,
		/// and then clears it.
		/// </summary>
		public ClientCombatHero selectedTargetHero;
		
		/// <summary>
		/// Last award received; cleared again when an init message for this combat arrives.
		/// </summary>
		public CombatAwardPdu combatAward;		
		/// <summary>
		/// Channel from the receive thread to the battle UI; every event the agent reports is
		/// posted here.
		/// </summary>
		public MessageQueue MsgQueue;

		public CombatType combatType;

        /// <summary>
        /// Keeps the main receive loop alive; cleared by an award, Cleanup, QuitCombat and a socket
        /// error.
        /// </summary>
        private bool isRunning;
        private Thread thAgent;
        private TcpClient clientCombat;
        /// <summary>
        /// True while InitCombat waits for the start message; it is also sent with the quit message
        /// and gates the target release in UnlockCombatHero.
        /// </summary>
        private bool waitingForReady;
        /// <summary>
        /// Set when a turn request arrives; cleared when our response is sent or when the server
        /// switches our hero to auto-fight.
        /// </summary>
        private bool bGetAction;
        /// <summary>
        /// Time the latest turn request arrived.
        /// </summary>
        public DateTime startTime;
        /// <summary>
        /// Card chosen by the UI; ResponseGetAction sends its id and then clears it, so it must be
        /// set before that call.
        /// </summary>
        public Card selectedCard;

		/// <summary>
		/// construct function
		/// </summary>
		public BattleAgent()
		{
            // The collections exist from construction on, so Cleanup and the handlers can use them
            // before any join.
            Others = new Hashtable();
            Enemies = new ArrayList();
			MsgQueue = new MessageQueue();
		}

        /// <summary>
        /// False only for ROB fights.
        /// </summary>
        public bool canInviteOthers
        {
            get
            {
                if (combatType == CombatType.ROB)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Returns the hero holding the Zhugong role, checking My before Others; null until an init
        /// message has assigned that role.
        /// </summary>
        public ClientCombatHero SponsorHero 
        {
            get
            {
                if (My != null && My.Role == CombatRole.Zhugong)
                {
                    return My;
                }
                lock( Others.SyncRoot)
                {
                    foreach (DictionaryEntry de in Others)
                    {
                        ClientCombatHero h = (ClientCombatHero)de.Value;
                        if (h.Role == CombatRole.Zhugong)
                            return h;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Same search as SponsorHero, but for the Fanzhei role.
        /// </summary>
        public ClientCombatHero TargetHero
        {
            get
            {
                if (My != null && My.Role == CombatRole.Fanzhei)
                {
                    return My;
                }
                lock (Others.SyncRoot)
                {
                    foreach (DictionaryEntry de in Others)
                    {
                        ClientCombatHero h = (ClientCombatHero)de.Value;
                        if (h.Role == CombatRole.Fanzhei)
                            return h;
                    }
                }
                return null;
            }
        }

		/// <summary>
		/// join to combat
		/// </summary>
		/// <param name="me"></param>
		/// <param name="ct"></param>
		public void JoinCombat(Hero me, CombatType ct)
		{
			// A failure while connecting or sending stops the agent and is posted to the battle screen
			// as a lost connection.
			try
			{						
				this.Me = me;
                combatType = ct;

                CombatHeroType hType;
                // Both sides of every fight type, the defending side of a ROB fight too, join as Hero.
                if (ct == CombatType.ROB && Me.bAttacker == false)
                    hType = CombatHeroType.Hero;
                else
                    hType = CombatHeroType.Hero;
				
				String heroName = Me.name;

				// The request carries the user guid, combat id, hero type, hero id, name and map
				// id.
				JoinCombatSessionPdu pdu = JoinCombatSessionPdu.createRequestPDU(
						Globals.Me.guidUser,                        
                        Me.combatId,                    
                        hType, 
                        Me.id,
						heroName,						
						Me.mapid,
                        false);

                // Set before the thread starts, so ThreadProc's main loop runs once InitCombat
                // returns.
                isRunning = true;
                clientCombat = new TcpClient();
                clientCombat.ReceiveBufferSize = 512 * 1024;
                clientCombat.Connect(Me.Ip, Me.Port);
				
                // The thread is reading before the join is sent, so the server's reply to the join
                // reaches InitCombat.
                thAgent = new Thread(new ThreadStart(ThreadProc));
                thAgent.Start();

                Utils.SendBigPacket(clientCombat, pdu.ToBytes());
                
			}
			catch( Exception e)
			{
				Utils.WriteLog("JoinCombat occurs error:"+e.ToString(), LogLevel.Error);
				isRunning = false;
				MessageQueue.Message msg = new MessageQueue.Message();
				msg.message = MessageQueue.MessageType.WM_BATTLE_NETWORKDISCONNECT;
				MsgQueue.PostMessage(msg);
			}
		}

		/// <summary>
		/// clean connection
		/// </summary>
        public void Cleanup()
        {
            try
            {
                // Cleared first so the main receive loop exits after its pending read fails on the
                // closed socket.
                isRunning = false;
                if (clientCombat != null)
                {
                    // Closing the socket also unblocks a pending read on the receive thread before
                    // it is waited for below.
                    clientCombat.Close();
                }
                if (Others != null)
                {
                    Others.Clear();
                }
                if (Enemies!=null)
                {
                    Enemies.Clear();
                }
                if (thAgent != null)
                {
                    // Clearing this lets InitCombat's loop end too, since its catch block
                    // otherwise keeps it looping.
                    waitingForReady = false;
                    // The thread is interrupted (that ends a wait for an animation)
                    // and waited for, so it is gone before the next JoinCombat sets the flags again.
                    thAgent.Interrupt();
                    thAgent.Join();
                }
                // Enemies and Others are already emptied above; the hero references are reset here
                // so a later join starts fresh.
                thAgent = null;
                My = null;
                MyFriend = null;
            }
            catch (Exception e)
            {
                Debug.Log(e);
            }
        }

        /// <summary>
        /// port readly notify until combat ready to start
        /// </summary>
        private void InitCombat()
        {
            // Declared outside the try so the catch block can log the raw bytes of a packet that
            // failed to parse.
            byte[] buf = null;
            PDU pdu = null;
            waitingForReady = true;
            // Exceptions are logged and the loop goes on, so it ends only on a matching start
            // message or when Cleanup or a quit clears the flag.
            while (waitingForReady)
            {
                try
                {
                    buf = Utils.ReceiveBigPacket(clientCombat);
                    // One received packet may carry several PDUs, each handled in order.
                    PDU[] pdus = PDU.FromMsg(buf);
                    if (pdus == null)
                    {
                        Debug.Log("Received null response in InitCombat");
                        continue;
                    }
                    for (int i = 0; i < pdus.Length; i++)
                    {
                        pdu = pdus[i];

                        switch (pdu.Action)
                        {
                            case "joincombatsession":
                                JoinCombatSessionPdu jcspdu = new JoinCombatSessionPdu(pdu);
                                HandleJoinCombatSession(jcspdu);
                                break;

                            case "combatsessionready":
                                CombatSessionReadyPdu csrpdu = new CombatSessionReadyPdu(pdu);                                
                                HandleCombatSessionReady(csrpdu);
                                break;

                            case "combatsessionstart":
                                CombatSessionStartPdu csspdu = new CombatSessionStartPdu(pdu);                                
                                // My must already be set by our own join echo, received earlier in
                                // this phase; start messages for other combats are ignored.
                                if (csspdu.CombatId == My.combatId)
                                {
                                   HandleCombatSessionStart(csspdu);
                                   // Ends the setup phase; ThreadProc then enters its main loop.
                                   waitingForReady = false;
                                }
                                break;
                            default:
                                Utils.WriteLog("InitCombat of Battle Agent - Received unknown action PDU:" + pdu.Action, 
                                    LogLevel.Info);
                                break;
                        }
                    }
                }
                catch (Exception ee)
                {
                    Utils.WriteLog("InitCombat get an exception:" + ee, LogLevel.Error);
                    if (buf != null)
                    {
                        // The raw bytes are logged decoded as UTF-16 text.
                        string strPdu = System.Text.Encoding.Unicode.GetString(buf);
                        Utils.WriteLog("pdu=" + strPdu, LogLevel.Error);
                    }
                }
            }
        }

        /// <summary>
        /// notify server we're ready to begin the combat's initialization
        /// </summary>
        public void NotifySessionReady()
        {
            try
            {
                // Marked locally before sending; the server's echo sets it again through
                // HandleCombatSessionReady.
                My.IsReadyStart = true;

                CombatSessionReadyPdu pdu = CombatSessionReadyPdu.createRequestPDU(
                    Globals.Me.guidUser,
                    My.combatId,
                    My.Id,
                    this.My.chType);

                Utils.SendBigPacket(clientCombat, pdu.ToBytes());
            }
            catch (SocketException)
            {
                // On a socket failure a localized notice is shown and the UI is told to leave the
                // session.
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                MessageQueue.Message msg = new MessageQueue.Message();
                msg.message = MessageQueue.MessageType.WM_BATTLE_QUITSESSION;
                MsgQueue.PostMessage(msg);
            }
        }

        /// <summary>
        /// process message from port: combat_session_ready
        /// </summary>
        private void HandleCombatSessionReady(CombatSessionReadyPdu csrpdu)
        {
            // Builds the same "<HeroType>_<HeroId>" key the heroes use, e.g. type Hero and id 42
            // give "Hero_42".
            String key = csrpdu.HeroType+"_"+csrpdu.HeroId;
			
            if (key== this.My.Key)
            {
                this.My.IsReadyStart = true;
            }
            else
            {
                lock (this.Others.SyncRoot)
                {
                    // A ready message for a key not in Others is ignored.
                    if (this.Others.ContainsKey(key))
                    {
                        ClientCombatHero ch = (ClientCombatHero)this.Others[key];
                        ch.IsReadyStart = true;
                    }
                }
            }
        }

		/// <summary>
		/// process message from port: combat_session_start
		/// </summary>
        private void HandleCombatSessionStart(CombatSessionStartPdu csspdu)
        {
            Turns = 0;
            // BOSS fights skip the team split, so Enemies and MyFriend stay as they were.
            if (combatType != CombatType.BOSS)
            {
                // find enemys
                lock (Others.SyncRoot)
                {
                    foreach (DictionaryEntry pair in Others)
                    {
                        ClientCombatHero ch = (ClientCombatHero)pair.Value;
                        // Each hero that is not an enemy overwrites MyFriend, so with several the
                        // one iterated last is kept.
                        if (My.IsEnemy(ch))
                        {
                            Enemies.Add(ch);
                        }
                        else
                        {
                            MyFriend = ch;
                        }
                    }
                }
            }

            // Tells the UI the session is set up, after the teams are split.
            MessageQueue.Message msg = new MessageQueue.Message();
            msg.message = MessageQueue.MessageType.WM_BATTLE_INITSESSION;
            MsgQueue.PostMessage(msg);
        }

		/// <summary>
		/// process message from port: join_combat_session
		/// </summary>
		/// <param name="jcspdu"></param>
		private void HandleJoinCombatSession(JoinCombatSessionPdu jcspdu)
		{
			// A join for another combat is ignored.
			if( jcspdu.CombatId != Me.combatId)
			{
				Debug.Log("The combat id is not current hero's. PDU:"+jcspdu);
				return;
			}

            CombatHero joinedHero = jcspdu.combatHero;
            // The joined hero takes our map id.
            joinedHero.mapid = Me.mapid;
            // Our own hero is recognised by its Hero key.
            String myKey = CombatHeroType.Hero+"_"+Me.id;
            if (joinedHero.Key == myKey)
            {
                this.My = new ClientCombatHero(joinedHero);
            }
            else
            {
                ClientCombatHero ch = new ClientCombatHero(joinedHero);
                lock (this.Others.SyncRoot)
                {
                    // A repeated join for the same key replaces the earlier object, and with it
                    // any state it held.
                    if (!this.Others.ContainsKey(joinedHero.Key))
                    {
                        this.Others.Add(joinedHero.Key, ch);
                    }
                    else
                    {
                        this.Others[joinedHero.Key] = ch;
                    }
                }
            }
		}
      
        /// <summary>
        /// Sends the auto-fight request and then applies it locally. Outside BOSS fights nothing is
        /// sent once My is already on auto-fight, so a request to turn it off there is ignored; in
        /// BOSS fights both directions are sent.
        /// </summary>
        public void SetAutoFight(bool bAuto) 
        {
            try
            {
                if (combatType != CombatType.BOSS)
                {
                    if (this.My.AutoFight)
                    {
                        return;
                    }
                }

                ClientCombatHero ch = this.My;

                AutoCombatPdu pdu = AutoCombatPdu.createRequestPDU(
                    ch.ownerId, ch.combatId,
                    ch.Key, bAuto);
                Utils.SendBigPacket(clientCombat, pdu.ToBytes());

                // Applied only after the send; if the send throws, the local state is unchanged
                // and the exception is logged.
                ch.SetAutoFight(bAuto);
            }
            catch (Exception e)
            {
                Debug.Log(e);
            }
        }
                
		/// <summary>
		/// Handles only voice messages: the text is passed to VoiceRecorder.Play and the message is
		/// posted to the UI in wparam. Any other chat type is dropped.
		/// </summary>
		private void HandleChat( PDU pdu)
		{
            // Built outside the try, so a parse failure here reaches ThreadProc's catch blocks
            // instead.
            ChatPdu cpdu = new ChatPdu(pdu);
            try
            {
                ChatMessage msg = cpdu.MessageContent;
                if (msg.Type == ChatType.Voice)
                {
                    VoiceRecorder.Play(msg.Text);

                    MessageQueue.Message mm = new MessageQueue.Message();
                    mm.message = MessageQueue.MessageType.WM_BATTLE_CHAT;
                    mm.wparam = msg;
                    MsgQueue.PostMessage(mm);
                }
            }
            catch (Exception e)
            {
                Utils.WriteLog("Got an exception in HandleChat:" + e, LogLevel.Error);
                UnityEngine.Debug.Log(e);
            }
		}

        /// <summary>
        /// Sends in the combat range with the session token; a send failure propagates to the
        /// caller.
        /// </summary>
        public void Chat(ChatMessage msg)
        {
            ChatPdu cpdu = ChatPdu.createRequestPDU(CommonGlobals.token,
                    ChatRange.Combat, msg);
            Utils.SendBigPacket(clientCombat, cpdu.ToBytes());
        }

        /// <summary>
        /// Receive thread body: the setup phase in InitCombat first, then the main dispatch loop
        /// until isRunning is cleared.
        /// </summary>
        private void ThreadProc()
        {
            byte[] buf = null;

            // Blocks until the start message arrives or the flag is cleared by Cleanup or a quit.
            InitCombat();
            
            while (isRunning)
			{
                try
				{
                    buf = Utils.ReceiveBigPacket(clientCombat);
                    // An empty read is skipped and the loop reads again.
                    if (buf == null)
                    {
                        continue;
                    }
                    PDU[] pdus = PDU.FromMsg(buf);
                    if (pdus == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < pdus.Length; i++)
                    {
                        PDU pdu = pdus[i];
                        Debug.Log(pdu.ToString());
                        switch (pdu.Action)
                        {
                            case "getcombataction":
                                HandleGetCombatAction(pdu);
                                break;
                            case "initcombatsession":
                                HandleInitCombatSession(pdu);
                                break;
                            case "combataward":
                                HandleCombatAward(pdu);

                                // the combat is end
                                isRunning = false;
                                break;
                            case "autocombat":
                                HandleAutoCombat(pdu);
                                break;
                            case "quitcombatsession":
                                HandleQuitCombat(pdu);
                                break;
                            case "chat":
                                HandleChat(pdu);
                                break;

                            default:                                
                                Debug.Log("ThreadProc of BattleAgent - Received unknown action PDU:" + pdu.ToString());
                                break;
                        }
                    }//end for pdus.Length
                }
                catch (ThreadAbortException)
                {
                    // A thread abort ends the loop without notifying the UI.
                    isRunning = false;
                }
				catch (SocketException e)
				{
                    Utils.WriteLog("Got SE:" + e, LogLevel.Error);
					// WM_BATTLE_NETWORKDISCONNECT is posted only if the loop was still running, so
					// a socket error caused by Cleanup or QuitCombat stays silent.
					if( isRunning )
					{
						isRunning = false;
						MessageQueue.Message msg = new MessageQueue.Message();
						msg.message = MessageQueue.MessageType.WM_BATTLE_NETWORKDISCONNECT;
						MsgQueue.PostMessage(msg);
					}
				}
                catch (Exception e)
                {
                    // Other errors are logged and the loop keeps reading.
                    Utils.WriteLog("BattleAgent ThreadProc occur error:" + e, LogLevel.Error);
                }
               
            }
        }

        /// <summary>
        /// handle rewards after combat end
        /// </summary>
        /// <param name="pdu"></param>
        private void HandleCombatAward(PDU pdu)
        {
            // Stored for the UI before the hero lookup, so it is kept even if the awarded hero is
            // unknown.
            CombatAwardPdu awardpdu = new CombatAwardPdu(pdu);
            combatAward = awardpdu;
            
            long awardedId = awardpdu.HeroId;
            Hero h = null;
            // The awarded hero is looked up among the user's own heroes by id, under that table's
            // lock.
            lock (Globals.Me.hashHeros.SyncRoot)
            {
                h = (Hero)Globals.Me.hashHeros[awardedId];
            }
            if (h == null)
            {
                Utils.WriteLog("HandleCombatAward awardedHero is null. heroid=" + awardedId + "\npdu=" + pdu.ToString(),
                    LogLevel.Error);
                return;
            }
            // Outside BOSS fights the hero's troop count becomes My's remaining HP.
            if (combatType != CombatType.BOSS)
            {
                h.Troop.num = My.HP;
            }

            int awardId = awardpdu.AwardId;
            int awardType = awardpdu.AwardType;
            switch (awardType)
            {
                case (int)DropType.BOX:
                    // Box award ids are one-based, so awardId 3 becomes (BoxType)2.
                    Globals.Me.AddTBox((BoxType)(awardId-1), 1);
                    break;
                case (int)DropType.CARD:
                    // A card award fetches the card over HTTP. On success the card is added to the
                    // hero and the stored AwardId is replaced by its cardId; on failure the award
                    // keeps the server's id and nothing is added.
                    Card c = LoadCard(awardId);
                    if (c != null)
                    {
                        h.AddCard(c);
                        this.combatAward.AwardId = c.cardId;
                    }
                    break;
                default:
                    break;
            }

            // set state of broadcast
            MessageQueue.Message msg = new MessageQueue.Message();
            msg.message = MessageQueue.MessageType.WM_BATTLE_AWARDHERO;
            MsgQueue.PostMessage(msg);
        }

        /// <summary>
        /// Posts "id=&lt;id&gt;" (e.g. "id=17") with the shared key and token. Any reply containing
        /// "invalid" or "error" yields null; otherwise the reply is parsed into a Card.
        /// </summary>
        private Card LoadCard(int id)
        {
            string url = CommonGlobals.serverRouter.loadCard_Url;
            string data = "id=" + id;
            string res = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
            if (res.Contains("invalid")
                || res.Contains("error"))
            {
                Utils.WriteLog("LoadCard returns:" + res + "\ndata=" + data, LogLevel.Error);
                return null;
            }
            return new Card(res);
        }

        /// <summary>
        /// process message from port: init_combat_session
        /// </summary>
        /// <param name="pdu"></param>
		private void HandleInitCombatSession( PDU pdu)
		{
            // The message names one hero by key, with its role and its board cards.
            InitCombatSessionPdu icspdu = new InitCombatSessionPdu(pdu);

            // Compared with Me's combat id; messages for other combats are logged and dropped.
            if (icspdu.CombatId != Me.combatId)
            {
                Utils.WriteLog("It's other combat's initsession:" + icspdu.CombatId +",My="+My.combatId, LogLevel.Error);
                return;
            }

			String heroKey = icspdu.HeroKey;			
			CombatRole role = icspdu.Role;
            ArrayList cards = icspdu.BoardCards;

            if (heroKey == My.Key)
            {                
                // The cards are appended to any cards the hero already holds.
                lock (My.skillCards.SyncRoot)
                {
                    My.skillCards.AddRange(cards);
                }
                My.Role = role;

                // BOSS fights set HP by role, 5000 for Fanzhei and 4000 for any other role, and
                // refill magic power to its maximum.
                if (combatType == CombatType.BOSS)
                {
                    if (role == CombatRole.Fanzhei)
                    {
                        My.HP = 5000;
                    }
                    else
                    {
                        My.HP = 4000;
                    }
                    My.MagicPower = My.MaxMagicPower;
                }
            }
            else
            {
                // Only the first hero in Others whose key matches is updated; no match leaves all
                // heroes unchanged.
                lock (Others.SyncRoot)
                {
                    foreach (DictionaryEntry de in Others)
                    {
                        ClientCombatHero ch = (ClientCombatHero)de.Value;
                        if (ch.Key == heroKey)
                        {
                            ch.skillCards.AddRange(cards);
                            ch.Role = role;

                            if (combatType == CombatType.BOSS)
                            {
                                if (role == CombatRole.Fanzhei)
                                {
                                    ch.HP = 5000;
                                }
                                else
                                {
                                    ch.HP = 4000;
                                }
                                ch.MagicPower = ch.MaxMagicPower;
                            }
                            break;
                        }
                    }//foreach
                }
            }

            // Runs for any init message that passed the combat id check, ours or another hero's.
            combatAward = null;
		}

        /// <summary>
        /// Checks My first, then Others; null when neither holds the key.
        /// </summary>
        private ClientCombatHero GetHeroByKey(String key)
        {
            if (this.My != null && this.My.Key == key)
            {
                return this.My;
            }
            if (this.Others.ContainsKey(key))
            {
                return (ClientCombatHero)this.Others[key];
            }
            return null;
        }

        /// <summary>
        /// quit combat
        /// </summary>
        public void QuitCombat()
        {
            QuitCombatSessionPdu pdu = null;
            try
            {
                // The flag is cleared before sending so the receive loop ends without posting
                // WM_BATTLE_NETWORKDISCONNECT when the socket closes.
                isRunning = false;

                // Identifies our hero by type Hero and Me.id, so the handling below finds My
                // through the key "Hero_<Me.id>".
                pdu = QuitCombatSessionPdu.createRequestPDU(
                    Globals.Me.guidUser,
                    Me.combatId, Me.id, CombatHeroType.Hero);
                Utils.SendBigPacket(clientCombat, pdu.ToBytes());
            }
            catch (Exception e)
            {
                Utils.WriteLog("QuitCombat occur error:" + e, LogLevel.Error);
            }
            finally
            {
                // This always runs, even if the send failed; a null pdu still posts
                // WM_BATTLE_QUITSESSION to the UI.
                HandleQuitCombat(pdu);
            }
        }

        /// <summary>
        /// Handles a quit from any hero. The quitting hero is switched to auto-fight locally, and
        /// the UI is told to leave only when the hero is unknown or is ours.
        /// </summary>
        private void HandleQuitCombat(PDU pdu)
        {
            ClientCombatHero qch = null;
            if (pdu != null)
            {
                QuitCombatSessionPdu qpdu = new QuitCombatSessionPdu(pdu);

                string key = qpdu.HeroType + "_" + qpdu.HeroId;
                qch = GetHeroByKey(key);
                if (qch != null)
                {
                    qch.SetAutoFight(true);
                }
            }

            // flash on my quit only
            if (qch == null || qch.Id == Me.id)
            {
                // wparam tells the UI whether the session was still in its setup phase; lparam
                // carries the combat type.
                MessageQueue.Message msg = new MessageQueue.Message();
                msg.message = MessageQueue.MessageType.WM_BATTLE_QUITSESSION;
                msg.wparam = waitingForReady;
                msg.lparam = combatType;
                MsgQueue.PostMessage(msg);
                // Clearing this ends InitCombat's loop if the quit came before the start.
                waitingForReady = false;
            }
        }

        /// <summary>
        /// Applies the server's auto-fight state to the named hero; when our own hero is switched
        /// on, any pending turn request is dropped.
        /// </summary>
        private void HandleAutoCombat(PDU pdu)
        {
            try
            {
                AutoCombatPdu autopdu = new AutoCombatPdu(pdu);

                ClientCombatHero ch = GetHeroByKey(autopdu.HeroKey);
                if (ch != null)
                {
                    ch.SetAutoFight(autopdu.AutoFight);
                }

                if (ch.Key == My.Key)
                {
                    if (autopdu.AutoFight)
                    {
                        bGetAction = false;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log(e);
                Debug.Log(pdu.ToString());
            }
        }

        /// <summary>
        /// process message from port: get_combat_action
        /// </summary>
        /// <param name="pdu"></param>
        private void HandleGetCombatAction(PDU pdu)
        {
            // The same action covers two cases: a request for our move and a report of a move some
            // hero made.
            GetCombatActionPdu gCombatPdu = new GetCombatActionPdu(pdu);
            try
            {
                //receive request when ready to start a new turn when isResponse==false;otherwise response
                if (!gCombatPdu.isResponse)
                {
                    // A turn request stamps the time, runs My's status effects, counts the turn,
                    // and asks the UI for a card.
                    startTime = DateTime.Now;
                    My.ExecuteStatusAttributeCmd();                    

                    Turns++;

                    this.bGetAction = true;

                    MessageQueue.Message msg = new MessageQueue.Message();
                    msg.message = MessageQueue.MessageType.WM_BATTLE_GETACTION;
                    MsgQueue.PostMessage(msg);
                }
                else
                {
                    // Builds the acting hero's key; type Hero with id 42 gives "Hero_42".
                    String fromKey = gCombatPdu.HeroType+"_";
                    if(gCombatPdu.HeroType == CombatHeroType.FortifiedPoint)
                    {
                        // Fortified-point moves are keyed by map id instead of hero id, giving
                        // "FortifiedPoint_<mapid>".
                        fromKey += My.mapid;
                    }
                    else
                    {
                        fromKey += gCombatPdu.HeroId;
                    }
                    int cardId = gCombatPdu.CardId;
                    String toKey = gCombatPdu.TargetKey;

					ExecuteCombatAction( fromKey, cardId, toKey );
                }
            }
            catch (Exception e)
            {
                Utils.WriteLog("Error in HandleGetAction:" + e, LogLevel.Error);
            }
        }        

        /// <summary>
        /// execute remote user hero's action 
        /// </summary>
        /// <param name="fromKey"></param>
        /// <param name="cid"></param>
        /// <param name="toKey"></param>
		private void ExecuteCombatAction( String fromKey, int cid, String toKey)
		{			
			// Replays one reported move: finds the acting hero, runs its status effects, plays the
			// card on the target and advances cooldowns.
			ClientCombatHero fromCH=null;
			ClientCombatHero toCH = null;
			Card selectedCard = null;
			if( My.Key == fromKey )
			{
				fromCH = My;
			}
			else
			{				
				foreach(DictionaryEntry de in Others)
				{				
					ClientCombatHero ch = (ClientCombatHero)de.Value;
					if( ch.Key==fromKey)
					{				
						fromCH = ch;
						break;
					}
				}
			}
			if( fromCH == null)
			{
				UnityEngine.Debug.Log("fromCH is null. fromKey=" + fromKey);
				return;
			}

            // My's status effects already ran when our turn request arrived, so they run here only
            // for other heroes.
            if (fromCH.Key != My.Key)
            {
                fromCH.ExecuteStatusAttributeCmd();
            }

			// Ids above -1 are looked up as a card; -1 (no card) and smaller skip the card step but
			// cooldowns still advance.
			if( cid > -1)
            {
                // The card is matched by id among the acting hero's skill cards; if it is not
                // found, the move ends without advancing cooldowns.
                for (int i = 0; i < fromCH.skillCards.Count; i++)
                {
                    Card c = (Card)fromCH.skillCards[i];
                    if (c.id == cid)
                    {
                        selectedCard = c;
                        break;
                    }
                }
                if (selectedCard == null)
                {
                    UnityEngine.Debug.Log("card " + cid + " is not found");
                    return;
                }
                
				// A target key that matches no hero leaves toCH null, and the card runs with a
				// null target.
				if( My.Key == toKey )
				{
					toCH = My;
				}
				else
				{				
					foreach(DictionaryEntry de in Others)
					{				
						ClientCombatHero ch = (ClientCombatHero)de.Value;
						if( ch.Key == toKey )
						{			
							toCH = ch;
							break;
						}
					}
				}
				
				// All heroes, Others and then My, are passed to the card so it can affect more
				// than the target.
				ArrayList chlist = new ArrayList();
				foreach(DictionaryEntry de in Others)
				{
					chlist.Add(de.Value);
				}
				chlist.Add(My);
				
                fromCH.ExecuteCard(selectedCard, toCH, chlist);
			}

            fromCH.ExecuteCDs();
		}

        public Rect rcSelectedCard
        {
            get
            {                
                // The card is sized from the screen height. For example, a screen height of 1000
                // gives height = 350 and width ≈ 291.7, and the rectangle is centred horizontally.
                float height = Screen.height * 0.35f;
                float width = height / 1.2f;
                // The top uses integer division: a height of 1000 gives 1000 / 3 = 333, plus the
                // offset gives 343.
                return new Rect(
                        Screen.width / 2.0f - width / 2.0f, 
                        (float)(Screen.height / 3+ offset), 
                        width, height);
            }
        }
		
        /// <summary>
        /// exit combat and respone to server
        /// </summary>
        public void UnlockCombatHero()
        {
            // Tells the map server our hero has left the battle, clears the battle flags locally
            // and, in some cases, releases the target hero too.
            string mapid = Globals.mapAgent.CurrentMapBlock.MapId;
            // The map data endpoint is chosen by the current block's map id.
            IPEndPoint ep = CommonGlobals.serverRouter.MapDataEp(mapid);
            HeroFightPdu pdu = HeroFightPdu.createRequestPDU(
                Globals.Me.guidUser,
                Me.id, CombatHeroType.Hero,
                false/*not in battle any more*/, mapid);

            Utils.SendBigPacket(Globals.clientMapData, pdu.ToBytes(), ep);

            Me.lastCombatTime = System.DateTime.Now;
            Me.bInBattle = false;
            MapBlock mb = Globals.mapAgent.CurrentMapBlock;
            // Our hero's entry in the current map block also gets its battle flag cleared.
            lock(mb.hashHeros.SyncRoot)
            {
                MovingHero mh = (MovingHero)mb.hashHeros[Me.id];
                Hero h = mh.hero;
                if (h != null)
                {
                    h.bInBattle = false;
                }
            }
            //inform the target hero
            if (TargetHero != null 
                && combatType != CombatType.BOSS && waitingForReady)
            {
                pdu = HeroFightPdu.createRequestPDU(
                    Globals.Me.guidUser,
                    TargetHero.Id, TargetHero.chType,
                    false/*not in battle any more*/, mapid);

                Utils.SendBigPacket(Globals.clientMapData, pdu.ToBytes(), ep);
            }
        }

		public void ResponseGetAction()
		{
            // No chosen target is sent as an empty key.
            String targetKey = selectedTargetHero == null ? String.Empty : selectedTargetHero.Key;            
            // Cleared before the send. The selection is cleared only after a successful send; on a
            // socket failure it is kept and the UI is told the connection was lost.
            this.bGetAction = false;
			try
			{
				GetCombatActionPdu pdu = GetCombatActionPdu.createResponsePDU(		                
						CommonGlobals.token,
						ErrorCode.Success,
						"success",
						Me.combatId,						
                        Me.id, CombatHeroType.Hero,
						selectedCard.id,
						targetKey);
				Utils.SendBigPacket( clientCombat, pdu.ToBytes());
                selectedTargetHero = null;
                selectedCard = null;
			}
			catch( SocketException se)
			{
                UnityEngine.Debug.Log("ResponseGetAction: " + se);
				MessageQueue.Message msg = new MessageQueue.Message();
				msg.message = MessageQueue.MessageType.WM_BATTLE_NETWORKDISCONNECT;
				MsgQueue.PostMessage(msg);					
			}
		}
		
	}
}
