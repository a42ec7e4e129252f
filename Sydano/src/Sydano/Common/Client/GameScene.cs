/*
 * Draws and handles the game's in-game GUI screens for a scene: the resource bar, chat and
 * friends, system and player tasks, the card shop, hero picking, city defence, city management,
 * troop production and daily check-in. Each draw method is meant to run inside the GUI pass every
 * frame, so it both draws and reacts to clicks, and fields carry selections and page numbers from
 * one frame to the next. Full-screen screens are switched through idSubWindow and stackWindow:
 * opening a screen pushes the current id and sets a new one, and each Close pops back. Modal
 * popups are tracked separately on stackPopup, and only the shop's own popups are dispatched here
 * from idSubWindow. Player, city and chat data come from Globals.Me and Globals.mapAgent, and
 * shared collections are read under their SyncRoot locks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

using Sydano.Common;

namespace Sydano.Common.Client
{
	public class GameScene : MonoBehaviour
	{
		#region properties
		
		/// <summary>
		/// Standard button width: 20% of screen width, capped at 160 px. A 1024 px screen gives
		/// 204.8, which is capped to 160, while a 640 px screen gives 128.
		/// </summary>
		protected float buttonWidth {
			get {
				return Screen.width * 0.2f > 160 ? 160:Screen.width * 0.2f;
			}
		}
		/// <summary>
		/// Standard button height: 11% of screen height, capped at 55 px. A 768 px screen gives
		/// about 84.5, which is capped to 55, while a 400 px screen gives 44.
		/// </summary>
		protected float buttonHeight {
			get {
				return Screen.height * 0.11f > 55 ? 55 : Screen.height * 0.11f;
			}
		}
		/// <summary>
		/// Shared spacing unit for margins and gaps, 2.1% of screen height, so about 16 px on a 768
		/// px screen. Almost every layout here is built from it.
		/// </summary>
		protected float offset{
			get {
				return Screen.height * 0.021f;
			}
		}

		/// <summary>
		/// City that single-city production works on. When activeCityId is set (not -1) this is
		/// ActiveCity. When it is -1, the city stored in hashMapCities under the current map
		/// block's MapId is used, looked up under the table's lock, with ActiveCity again as the
		/// fallback when that block has no entry.
		/// </summary>
		protected GameCity detail
		{
			get
			{
				if (Globals.Me.activeCityId != -1) {
					return Globals.Me.ActiveCity;
				}
				else{
					lock (Globals.Me.hashMapCities.SyncRoot) {
						if (Globals.Me.hashMapCities.Contains( Globals.mapAgent.CurrentMapBlock.MapId)) {
							return (GameCity)Globals.Me.hashMapCities[ Globals.mapAgent.CurrentMapBlock.MapId];
						}
						else{
							return Globals.Me.ActiveCity;
						}
					}
				}
			}
		}

		#endregion properties
		
		#region enumerations

		/// <summary>
		/// Ids of every screen and popup. They are pushed as boxed values onto stackWindow and
		/// stackPopup and cast back to this type on Pop or Peek, so only values of this enum may be
		/// pushed.
		/// </summary>
		public enum SubWindowType
		{
			Main = 0,
			
			Zoom,
			SwitchHeros,
			BagDetails,
			Shop,
			MyShop,
			ShopSellCard,
			ShopChooseSellCard,	
			Transfer,
			CardDetails,
			SwitchCities,	
			SNS,
			Friends,
			Settings,
			Tasks,
			SysTaskDetail,
			PlayerTaskDetail,
			PublishTask,
			MapDetails,
			Build,
			ChangeDefend,
			EditCityName,
			LuckyCard,
			LuckyHero,
			LuckyPieces,
			LuckyMap,
			CityBuilding,
			HeroInfo,
			RecruitTroop,
			SelectCards,
			SelectTools,
			SelectHeros,
			SelectHero,
			SelectMainHero,
			SellCard,
			SortRank,
			ProduceTroop,
			ProduceAll,
			ManageCity,
			BattleReport,
			ReportDetail,
			DailyCheckin,
			END,
		}

		/// <summary>
		/// Filter inside the player-task tabs. drawPlayerTasksWindow shows MyAcceptTasks for
		/// AcceptedPlayerTask and other players' public tasks for any other value; the tab buttons
		/// in drawSubWindow4Task reset it when switching.
		/// </summary>
		enum SubTaskClass
		{
			AllSysTask = 0,
			IncompleteSysTask,
			AllPlayerTask,
			AcceptedPlayerTask,
			MyPublishedTask,
		}
		
		/// <summary>
		/// Which shop list is shown. Mall asks for "GameSystem" cards six per page; Market asks for
		/// "all" cards three per page (see SellingCards).
		/// </summary>
		protected enum ShopClass
		{
			Mall = 0,
			Market,
		}
		
		#endregion enumerations
		
		#region fields
		
		/// <summary>
		/// Id of the screen being shown now. It is overwritten on every push or pop of stackWindow.
		/// </summary>
		protected SubWindowType idSubWindow;
		/// <summary>
		/// Each Close button pops this, so every path that opens a screen must push idSubWindow
		/// first. The SNS screen's Friend button switches screens without pushing, so Close on
		/// Friends returns to the screen below chat.
		/// </summary>
		protected System.Collections.Stack stackWindow;				//// 记上一个window
		/// <summary>
		/// Popup ids. drawPopWin4SelectHero peeks at the top entry to learn which selection it is
		/// serving, so the selecting popup's own id must be on top while it is shown.
		/// </summary>
		protected System.Collections.Stack stackPopup;

		/// <summary>
		/// Card shown by ShowSubWindow4CardDetails. It is set by the shop lists and the
		/// sell-candidate grid just before they open that screen.
		/// </summary>
		protected Card selectedCard4Details;
		/// <summary>
		/// When true, leaving the card details screen shows the MergeCard task award once and
		/// resets this to false.
		/// </summary>
		protected bool bMergeCardDone = false;

		/// <summary>
		/// Any value above 0 makes doTextChat and doVoiceChat also store the sent message in the
		/// local conversation list.
		/// </summary>
		protected int indexChatClass = 0;			// 0 - Chat, 1 - 密聊, 2 - 系统信息, 3 - 好友列表, 4 - 留言
		/// <summary>
		/// Set to true when the already highlighted friend row is clicked again. Nothing in this
		/// class sets it back to false.
		/// </summary>
		protected bool bShowPlayerPopupMenu = false;
		/// <summary>
		/// Highlighted row on the friends list. It is compared by reference with the hero of each
		/// row.
		/// </summary>
		protected Hero selectedHero4SNS;
		/// <summary>
		/// Chat partner. Its ownerid is the key of the conversation in Globals.Me.ChatMessages, and
		/// for the customer-service tab it is a placeholder Hero built on the fly.
		/// </summary>
		protected Hero selectedHero4Chat;
		private Vector2 scrollInteractivePos = new Vector2();
		private Vector2 scrollChatMsgPos = new Vector2();
		/// <summary>
		/// Rect of the friend row whose hero equals selectedHero4SNS, refreshed each time
		/// drawFriends runs.
		/// </summary>
		protected Rect rcSelectedItem;
		/// <summary>
		/// Text typed in the chat field, without the "[name]: " prefix shown on the
		/// customer-service tab.
		/// </summary>
		private string chatText = string.Empty;
		/// <summary>
		/// Heroes listed on the friends screen. It is cleared before heroes are requested again,
		/// and read under its SyncRoot because it is filled outside the draw methods.
		/// </summary>
		protected System.Collections.ArrayList others = new System.Collections.ArrayList();

		/// <summary>
		/// Cache of other players' public tasks. It stays null until OtherPubTasks first loads it.
		/// </summary>
		private System.Collections.ArrayList arrayOtherPubTasks;
		/// <summary>
		/// Index of the system task shown in detail. It is used both as an index into Tasks and
		/// AcceptedTasks and cast to TaskName.
		/// </summary>
		private int selectedSysTask4Detail = 0;
		/// <summary>
		/// Reward typed on the publish screen, parsed from its text field every frame.
		/// </summary>
		private int pubTaskAward = 0;
		private string pubTaskName = string.Empty;											//// 发布玩家任务
		/// <summary>
		/// Also chooses which of the three task lists drawSubWindow4Task draws below the tabs.
		/// </summary>
		private int indexTaskClass = 0;						//// 任务大类 0 - System, 1 - Player, 2 - My
		/// <summary>
		/// One page number shared by the all, accepted and own player-task lists, so switching list
		/// keeps the page.
		/// </summary>
		private int currentPage4PlayerTask = 0;
		/// <summary>
		/// Page of the system task list, five tasks per page.
		/// </summary>
		protected int currentPage4SysTask = 0;	
		/// <summary>
		/// System task ids, built once by LoadSysTasks on the first draw and kept afterwards.
		/// </summary>
		private System.Collections.ArrayList alSysTasks;
		private SubTaskClass selectedTaskSubClass;
		private PlayerTask selectedPlayerTask4Details;
		/// <summary>
		/// Map picture shown on the publish screen, the player task detail and the full-screen map.
		/// Each of those paths reloads it, so it holds whichever picture was loaded last.
		/// </summary>
		private Texture2D imgTaskMap;
		
		/// <summary>
		/// Current shop tab. Switching it clears arraySellingCards so the other list is fetched.
		/// </summary>
		protected ShopClass shop;
		/// <summary>
		/// Current page of cards for sale. Setting it to null makes the next read of SellingCards
		/// fetch again.
		/// </summary>
		private System.Collections.ArrayList arraySellingCards;
		/// <summary>
		/// Page index sent to the shop request. It is kept when switching between Mall and Market.
		/// </summary>
		private int currentPageSellingCards = 0;
		/// <summary>
		/// Card picked for sale in the choose-card grid. It is cleared by cancel, by a close
		/// without choosing, and after selling.
		/// </summary>
		private Card selectedCard4Sell = null;
		/// <summary>
		/// Asking price typed in the sell popup. It is reset to 0 after a sale.
		/// </summary>
		private int sellPrice = 0;
		/// <summary>
		/// Page of the player's own listings, four per page.
		/// </summary>
		private int currentPageMyShop = 0;
		
		/// <summary>
		/// Computed when a hero is confirmed in drawPopWin4SelectHero: the food still missing to
		/// fill that hero, capped at the crystal held.
		/// </summary>
		protected int recruitFood;										// troop feed
		/// <summary>
		/// Holds a troop count for the single-city produce popup and a percentage from 0 to 100 for
		/// the produce-all popup, so each path resets it before pushing its popup.
		/// </summary>
		protected int recruitNum = 0;
		/// <summary>
		/// Combat-side view of the current hero for derived scenes. Nothing in this class reads it.
		/// </summary>
		protected ClientCombatHero currentHero;
		/// <summary>
		/// Hero picked in single-choice mode. It is also the hero used by the defend screens.
		/// </summary>
		protected Hero selectedHero4Single;
		/// <summary>
		/// Heroes toggled on in multi-choice mode. It is created in Start.
		/// </summary>
		protected System.Collections.ArrayList selectedHeros4Multple;
		/// <summary>
		/// Heroes offered by drawPopWin4SelectHero. Its Length is read every frame, so it must be
		/// assigned before that popup is shown.
		/// </summary>
		protected object[] candidateHeros;
		private Vector2 scrollSelectHeros = new Vector2();

		/// <summary>
		/// When true, cancelling the hero info popup shows the MergeHero task award once, provided
		/// that task is not yet completed.
		/// </summary>
		protected bool bMergeHeroDone = false;
		/// <summary>
		/// Hero shown by drawPopWin4HeroInfo. When it is null that popup draws nothing.
		/// </summary>
		protected Hero selectedHero4Info;
		/// <summary>
		/// Cached ClientCombatHero wrapper for selectedHero4Info. It is rebuilt when its Id no
		/// longer matches the hero's id.
		/// </summary>
		protected ClientCombatHero selectedCCH;
		private Vector2 scrollCityList = new Vector2();
		/// <summary>
		/// City chosen in the defend screen's city list. It is the target of the Defend button.
		/// </summary>
		protected GameCity selectedCity4Defend;
		/// <summary>
		/// Page of the manage-city list, three cities per page.
		/// </summary>
		private int currentPageManageCity = 0;
		#endregion fields

		#region inheritence methods
		/// <summary>
		/// Creates both navigation stacks and the multi-select list. A derived scene's Start
		/// override must call this before any draw method pushes or pops, or the stacks stay null.
		/// </summary>
		protected virtual void Start ()
		{
			stackWindow = new System.Collections.Stack();
			stackPopup = new System.Collections.Stack();
			selectedHeros4Multple = new System.Collections.ArrayList();
		}
		
		protected virtual void Update ()
		{

		}

		#endregion inheritence methods
		
		#region methods

		// draw coin and materials
		protected void drawMaterials()
		{
			// Lays out six labels in one row near the top: wood, stone, iron, crystal, gold and
			// money. Each label is 8.5% of screen width wide and is shifted right by its own width
			// plus a gap of 3.5% to 4% of the width.
			Rect rcText = new Rect(Screen.width * 0.275f, Screen.height*0.02f, Screen.width * 0.085f, Screen.height * 0.042f);
			XGUI.Label(rcText, Globals.Me.AllResources.wood.ToString(), TextAlignment.Left, 12, Color.white);
			rcText.x += rcText.width + Screen.width * 0.038f;
			XGUI.Label(rcText, Globals.Me.AllResources.stone.ToString(), TextAlignment.Left, 12, Color.white);
			rcText.x += rcText.width + Screen.width * 0.038f;
			XGUI.Label(rcText, Globals.Me.AllResources.iron.ToString(), TextAlignment.Left, 12, Color.white);
			rcText.x += rcText.width + Screen.width * 0.035f;
			XGUI.Label(rcText, Globals.Me.AllResources.crystal.ToString(), TextAlignment.Left, 12, Color.white);
			rcText.x += rcText.width + Screen.width * 0.040f;
			XGUI.Label(rcText, Globals.Me.AllResources.gold.ToString(), TextAlignment.Left, 12, Color.white);
			rcText.x += rcText.width + Screen.width * 0.04f;
			XGUI.Label(rcText, Globals.Me.money.ToString(), TextAlignment.Left, 12, Color.white);
		}

		protected void drawMemory()
		{
			Rect rcText = new Rect(Screen.width * 0.9f, Screen.height * 0.9f,
			                       Screen.width*0.1f, Screen.height*0.1f);
			// usedHeapSize is in bytes; integer division by 1024 turns it into whole kilobytes,
			// shown right-aligned in the bottom-right tenth of the screen.
			XGUI.Label (rcText, UnityEngine.Profiler.usedHeapSize/1024 + " KB", TextAlignment.Right, Globals.SFont, Color.white);
		}

		/// <summary>
		/// Options/Return/Quit popup. Cancel and Return pop the popup stack, Options only writes a
		/// log line, and Quit calls Application.Quit. The rest of the popup is still drawn in the
		/// frame it is closed, so EndPopupWindow is always reached.
		/// </summary>
		protected void drawPopWin4Menu()
		{
			Rect rcPopWin;
			Rect rcWin = new Rect(Screen.width * 0.2f, Screen.height * 0.1f, 
			                      Screen.width * 0.6f,  Screen.height * 0.7f);
			XGUI.DialogResult result = XGUI.PopupWindow(rcWin, "menus", out rcPopWin);
			if (result == XGUI.DialogResult.Cancel)
			{
				stackPopup.Pop();
			}
			
			// Coordinates are relative to the popup's content rect. Buttons are 20% of its height
			// tall with 10% gaps, so their tops sit at 10%, 40% and 70%.
			Rect rcBtn = new Rect(rcPopWin.width*0.2f, rcPopWin.height*0.1f, 
			                      rcPopWin.width*0.6f, rcPopWin.height*0.2f);
			if (XGUI.DefaultButton(rcBtn, Globals.locHelper.ToLoc("Options")))
			{
				Debug.Log("Option");
			}
			rcBtn.y += rcBtn.height + rcPopWin.height*0.1f;
			if (XGUI.DefaultButton(rcBtn, Globals.locHelper.ToLoc("Return")))
			{
				stackPopup.Pop();
			}
			rcBtn.y += rcBtn.height + rcPopWin.height*0.1f;
			if (XGUI.DefaultButton(rcBtn, Globals.locHelper.ToLoc("Quit")))
			{
				Application.Quit();
			}
			
			XGUI.EndPopupWindow();
		}

		/// <summary>
		/// Friends screen with two tabs: Friend (3) lists nearby heroes and Message (4) lists
		/// conversations. Picking either tab clears the chat partner, so no private conversation
		/// stays selected.
		/// </summary>
		protected void ShowSubWindow4Friends()
		{
			Rect rcScreen = new Rect(0, 0, Screen.width, Screen.height);
			Texture tex = Globals.LoadResource("menus/defaultwin") as Texture;
			GUI.DrawTexture(rcScreen, tex);
			
			// Header
			Rect rcHeader = new Rect(rcScreen.width * 0.07f, rcScreen.height * 0.05f, 
			                         rcScreen.width*0.2f, rcScreen.height*0.11f);
			if (XGUI.DefaultButton(rcHeader, Globals.locHelper.ToLoc("Friend"),
			                       indexChatClass == 3 ? Color.red : Color.yellow))
			{
				indexChatClass = 3;
				this.selectedHero4Chat = null;
			}
			
			rcHeader.x = rcScreen.width * 0.72f;
			if (XGUI.DefaultButton(rcHeader, Globals.locHelper.ToLoc("Message"),
			                       indexChatClass == 4 ? Color.red : Color.yellow))
			{
				indexChatClass = 4;
				this.selectedHero4Chat = null;
			}
			
			// FriendBox; the Message tab shows the conversations there.
			Rect rcFriendsBox = new Rect(rcScreen.width * 0.15f, rcHeader.y + rcHeader.height + offset, 
			                             rcScreen.width * 0.7f, rcScreen.height * 0.8f - 2 * rcHeader.height);
			// drawMessageLists lays out from (offset, offset) relative to its parent, so it is
			// wrapped in a group at the box; drawFriends uses the box's absolute coordinates and
			// needs no group.
			if (indexChatClass == 4)
			{
				GUI.BeginGroup(rcFriendsBox);
				drawMessageLists(rcFriendsBox);
				GUI.EndGroup();
			}
			else
			{
				drawFriends (rcFriendsBox);
			}
			
			// Buttons
			Rect rcButtons = new Rect(rcScreen.width * 0.07f, rcScreen.y + rcScreen.height - offset - rcHeader.height, rcHeader.width, rcHeader.height);
			if (XGUI.DefaultButton(rcButtons, Globals.locHelper.ToLoc("AddFriend")))
			{
			}
			
			// Close
			rcButtons.x = rcHeader.x;
			if (XGUI.DefaultButton(rcButtons, Globals.locHelper.ToLoc("Close")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}

		/// <summary>
		/// Draws the wooden button background and then the icon inset by one offset on each side.
		/// Only the inset icon area is clickable; the method returns that click.
		/// </summary>
		protected bool Button(Rect rcPos, string imgPath)
		{
			Texture tex = Globals.LoadResource ("menus/woodBtn") as Texture;
			GUI.DrawTexture(rcPos, tex);
			
			Rect rcIcon = new Rect(rcPos.x + offset, rcPos.y, rcPos.width - 2 * offset, rcPos.height);
			tex = Globals.LoadResource(imgPath) as Texture;
			
			return XGUI.Button(rcIcon, tex);
		}
		
		/// <summary>
		/// One friend row: a 20 px dot centred vertically, then a box filling the rest of the row.
		/// A click on the row always selects its hero, and a second click on the already selected
		/// hero also sets bShowPlayerPopupMenu. For a null hero the blank row is drawn and still
		/// clickable, and the method stops before drawing content.
		/// </summary>
		private void drawHeroItem(Hero hero, Rect rcItem)
		{
			Rect rcIcon = new Rect(rcItem.x, rcItem.y + (rcItem.height-20)/2, 20, 20);
			Texture tex = Globals.LoadResource ("menus/greenball") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			// The row rect is narrowed by the dot and a gap, so the box, the button and the
			// content group all start after the dot.
			rcItem.x += rcIcon.width + offset;
			rcItem.width -= rcIcon.width + offset;
			GUI.Box (rcItem, "");
			
			if (XGUI.Button(rcItem))
			{
				if (selectedHero4SNS == hero)
				{
					this.bShowPlayerPopupMenu = true;
				}
				selectedHero4SNS = hero;
			}
			
			if (hero == null)
			{
				return;
			}
			
			// Icon, Name, Messages
			GUI.BeginGroup (rcItem);
			tex = Globals.LoadResource (hero.iconPic) as Texture;

			// Inside the row's group, coordinates start at the row's corner. The portrait is
			// height/1.2 wide and is followed by the name on the upper half and the rank stars on
			// the lower half.
			rcIcon = new Rect(offset, 0, rcItem.height/1.2f, rcItem.height - offset/2);
			GUI.DrawTexture (rcIcon, tex);
			
			Rect rcText = new Rect(rcIcon.x + rcIcon.width + offset, rcIcon.y, rcItem.width * 0.4f, rcIcon.height/2);
			XGUI.Label(rcText, hero.name, TextAlignment.Left, 16, Color.white);
			
			rcText.y += rcText.height;
			// The star strip is five times as wide as it is tall, so each star gets a square cell.
			Rect rcStar = new Rect(rcText.x, rcText.y, rcText.height*5, rcText.height);
			XGUI.Stars (rcStar, hero.rank);
			
			// A selected row gets a 25 px tick over the portrait's top-left corner.
			if (selectedHero4SNS == hero)
			{
				Rect rcP = new Rect(rcIcon.x + 3, rcIcon.y+3, 25, 25);
				Texture tex1 = Globals.LoadResource ("xgui/selected") as Texture;
				GUI.DrawTexture(rcP, tex1);
			}
			
			GUI.EndGroup ();
		}
		
		/// <summary>
		/// Conversation list. Rows are a quarter of the box height, and at least four rows are
		/// drawn so the box is always filled. The scroll content height is the row count times the
		/// row height. The customer-service row is always first, then every other conversation key,
		/// then blank padding rows. For example, with two entries in ChatMessages, one of them
		/// customer service, there is one customer-service row, one other row and two blank rows.
		/// </summary>
		private void drawMessageLists(Rect rcSNS)
		{
			Rect rcBox = new Rect(offset, offset, 
			                      rcSNS.width - 2*offset, rcSNS.height - 2*offset);
			GUI.Box(rcBox, string.Empty);
			GUI.BeginGroup (rcBox);
			
			Rect rcArea = new Rect(0, 0, rcBox.width, rcBox.height);
			float cellHeight = rcArea.height/4;
			int count = Globals.Me.ChatMessages.Count<4 ? 4 : Globals.Me.ChatMessages.Count;
			Rect rcSpeakers = new Rect(rcArea.x, rcArea.y, rcArea.width, cellHeight * count);
			
			scrollChatMsgPos = XGUI.BeginScrollView(rcArea, this.scrollChatMsgPos, rcSpeakers);
			
			// The table is locked for the whole loop, since other code adds conversations while
			// this is drawing.
			lock (Globals.Me.ChatMessages.SyncRoot)
			{
				Rect rcSpeaker = new Rect(0, 0, rcArea.width, cellHeight);
				
				System.Collections.ArrayList almsg = (System.Collections.ArrayList)Globals.Me.ChatMessages[Globals.Me.customerServiceId];
				drawSpeakerItem(rcSpeaker, Globals.Me.customerServiceId, almsg);
				foreach (DictionaryEntry kvp in Globals.Me.ChatMessages)
				{
					// The customer-service conversation was drawn first above, so it is skipped
					// here to avoid a second row.
					if ((string)kvp.Key == Globals.Me.customerServiceId)
					{
						continue;
					}
					rcSpeaker.y += rcSpeaker.height;
					drawSpeakerItem(rcSpeaker, (string)kvp.Key, (System.Collections.ArrayList)kvp.Value);
				}
				
				// Padding count is the four-row minimum minus the number of conversations; it only
				// applies while there are fewer than four.
				if (count > Globals.Me.ChatMessages.Count)
				{
					for(int i = 0; i < count - Globals.Me.ChatMessages.Count; i++)
					{
						rcSpeaker.y += rcSpeaker.height;
						drawSpeakerItem(rcSpeaker, null, null);
					}
				}
			}
			
			XGUI.EndScrollView ();
			GUI.EndGroup ();
		}
		
		/// <summary>
		/// One conversation row. The border is drawn first so blank padding rows (null id) still
		/// show a frame. Customer service uses a fixed picture and localized name. For any other
		/// id, the first message decides whose picture and name to show: the speaker's if that
		/// message was sent by this id, otherwise the target's, so the row always names the other
		/// party. Clicking builds a placeholder Hero from the id and name and switches to private
		/// chat (class 1) with it.
		/// </summary>
		private void drawSpeakerItem(Rect rcSpeaker, string speakerid, System.Collections.ArrayList almsg)
		{
			Rect rcIcon = new Rect(rcSpeaker.x + offset, rcSpeaker.y + offset/2,
			                       rcSpeaker.height - offset, rcSpeaker.height - offset);
			string speakerName, sppeakpicpath;
			
			Texture tex = Globals.LoadResource("menus/border1") as Texture;
			GUI.DrawTexture(rcSpeaker, tex);

			if (speakerid == null)
			{
				return;
			}

			if (speakerid == Globals.Me.customerServiceId)
			{
				sppeakpicpath = "heros/csc";
				speakerName = Globals.locHelper.ToLoc("CustomerService");
			}
			else{
				ChatMessage cm = null;
				if (almsg.Count > 0)
				{
					cm = (ChatMessage)almsg[0];
				}

				if (cm.SpeakerId == speakerid)
				{
					sppeakpicpath = cm.SpeakerPic;
					speakerName = cm.SpeakerName;
				}
				else{
					sppeakpicpath = cm.TargetPic;
					speakerName = cm.TargetName;
				}
			}

			if (XGUI.Button (rcSpeaker))
			{
				Hero h = new Hero();
				h.ownerid = speakerid;
				h.name = speakerName;
				this.selectedHero4Chat = h;
				this.indexChatClass = 1;
			}
			
			tex = Globals.LoadResource(sppeakpicpath) as Texture;
			GUI.DrawTexture(rcIcon, tex);
			
			Rect rcText = new Rect(rcIcon.x + rcIcon.width + offset, rcIcon.y, 100, rcIcon.height/2);
			GUI.Label(rcText, speakerName);
			
			Rect rcText1 = new Rect(rcText.x, rcText.y+rcText.height, rcText.width, rcText.height);
			// The count label is the size of the whole stored list for this conversation,
			// including messages the player sent.
			GUI.Label(rcText1, Globals.locHelper.ToLoc("MessageCount")+":"+almsg.Count);
		}
		
		/// <summary>
		/// Stops recording and posts the voice message to the current partner, then keeps it
		/// locally unless the World tab (0) is active. alMsg is the list drawChatWindow returned
		/// this frame. When no conversation exists yet, that list is a new empty one, so
		/// registering it under the target id turns it into the stored conversation. When one
		/// exists, the message was already added to that same list.
		/// </summary>
		private void doVoiceChat(System.Collections.ArrayList alMsg)
		{
			ChatMessage cm = VoiceRecorder.StopAndPostData(this.selectedHero4Chat);
			if (indexChatClass > 0)
			{
				lock (alMsg.SyncRoot)
				{
					alMsg.Add(cm);
				}
				lock (Globals.Me.ChatMessages.SyncRoot)
				{
					if (Globals.Me.ChatMessages.ContainsKey(cm.TargetId))
					{
					}
					else{
						Globals.Me.ChatMessages.Add(cm.TargetId, alMsg);
					}
				}
			}
		}
		
		/// <summary>
		/// Builds a text message from the player's hero to the current partner and sends it through
		/// mapAgent.Chat before storing it. Local storage follows the same rule as voice chat:
		/// skipped on the World tab, and a new list is registered only when the target has no
		/// conversation yet.
		/// </summary>
		private void doTextChat(System.Collections.ArrayList alMsg, string content)
		{
			ChatMessage cm = new ChatMessage(Globals.Me.PlayerHero, 
			                                 this.selectedHero4Chat, content, ChatType.Text);
			Globals.mapAgent.Chat(cm);
			if (indexChatClass > 0)
			{
				lock (alMsg.SyncRoot)
				{
					alMsg.Add(cm);
				}
				lock (Globals.Me.ChatMessages.SyncRoot)
				{
					if (Globals.Me.ChatMessages.ContainsKey(cm.TargetId))
					{
					}
					else{
						Globals.Me.ChatMessages.Add(cm.TargetId, alMsg);
					}
				}
			}
		}

		/// <summary>
		/// Friend list with Name, Race and Level headers at 40%, 30% and 30% of the width, a
		/// separator line, then a scrolling list. Row height is set so four rows fill the visible
		/// area, and at least four rows are drawn. For example, with a 300 px list and a 16 px
		/// offset, rows are (300-32)/4 = 67 px; six heroes give a content height of 67*6+16 = 418
		/// px, so the list scrolls.
		/// </summary>
		private void drawFriends(Rect rcFriendsBox)
		{
			Rect rcHeader = new Rect(rcFriendsBox.x, rcFriendsBox.y, rcFriendsBox.width * 0.4f, 30);
			XGUI.Label(rcHeader, Globals.locHelper.ToLoc("Name"), TextAlignment.Center, 18, Color.black);

			rcHeader.x += rcHeader.width;
			rcHeader.width = rcFriendsBox.width * 0.3f;
			XGUI.Label(rcHeader, Globals.locHelper.ToLoc("Race"), TextAlignment.Center, 18, Color.black);

			rcHeader.x += rcHeader.width;
			XGUI.Label(rcHeader, Globals.locHelper.ToLoc("Level"), TextAlignment.Center, 18, Color.black);
			
			Rect rcSep = new Rect(rcFriendsBox.x, rcHeader.y+rcHeader.height, 
			                      rcFriendsBox.width, offset/2);
			Texture tex = Globals.LoadResource("menus/orangeline") as Texture;
			GUI.DrawTexture(rcSep, tex);
			
			Rect rcList = new Rect(rcSep.x, rcSep.y+rcSep.height+offset*2,
			                       rcSep.width, rcFriendsBox.height - rcSep.height - rcHeader.height + offset);

			int ItemsUnderBox = 4;
			float ItemHeight = (rcList.height-2*offset)/ItemsUnderBox;
			int itemCount = this.others!=null && others.Count>ItemsUnderBox ? others.Count : ItemsUnderBox;
			Rect rcListArea = new Rect(rcList.x, rcList.y, 
			                           rcList.width - 2*offset, ItemHeight * itemCount+offset);
			scrollInteractivePos = GUI.BeginScrollView(rcList, scrollInteractivePos, rcListArea);
			
			lock (others.SyncRoot)
			{
				
				for(int i = 0; i < itemCount; i++)
				{
					// Indices past the end of others become null, which drawHeroItem draws as an
					// empty row.
					Hero h = i < others.Count ? (Hero)others[i] : null; 
					Rect rcItem = new Rect(rcListArea.x + offset/2, rcListArea.y + i * (ItemHeight + offset/2), 
					                      rcListArea.width - offset, ItemHeight);
					this.drawHeroItem(h, rcItem);
					// With no selection (null), blank rows also match, so rcSelectedItem ends up
					// as the last blank row.
					if (h == this.selectedHero4SNS)
					{
						rcSelectedItem = rcItem;
					}
				}
			}
			
			GUI.EndScrollView ();
			
		}

		/// <summary>
		/// Chooses the message list for the active chat tab and draws it. Tab 0 uses the map
		/// agent's world messages, tab 2 the customer-service conversation, and any other tab the
		/// conversation keyed by the partner's ownerid if one exists. Otherwise it keeps a new
		/// empty list. That list is returned so the send and voice buttons append to the same list.
		/// </summary>
		private System.Collections.ArrayList drawChatWindow(Rect rcSNS)
		{
			Rect rcMessages = rcSNS;
			GUI.Box (rcMessages, string.Empty);

			float lineheight = 30;
			int  count = 0;
			System.Collections.ArrayList almChat = new System.Collections.ArrayList();
			if (indexChatClass == 0)
			{
				lock (Globals.mapAgent.arrayWorldMessages.SyncRoot)
				{
					// Only the reference is taken under this lock; the list itself is locked again
					// below while its items are drawn.
					almChat = Globals.mapAgent.arrayWorldMessages;
				}
			}
			else if (indexChatClass == 2)
			{
				lock (Globals.Me.ChatMessages.SyncRoot)
				{
					almChat  = (System.Collections.ArrayList) Globals.Me.ChatMessages[Globals.Me.customerServiceId];
				}
			}
			else{
				lock (Globals.Me.ChatMessages.SyncRoot)
				{
					if (this.selectedHero4Chat!=null && 
					    Globals.Me.ChatMessages.ContainsKey( this.selectedHero4Chat.ownerid))
					{
						almChat  = (System.Collections.ArrayList) Globals.Me.ChatMessages[this.selectedHero4Chat.ownerid];
					}
				}
			}
			count = almChat.Count;
			// Content height allows 30 px plus half an offset per message plus one offset, so the
			// view scrolls once the messages exceed the box.
			Rect rcScrollArea = new Rect(rcMessages.x, rcMessages.y, 
			                             rcMessages.width - 2*offset, (lineheight+offset/2) * count + offset);
			
			scrollChatMsgPos = GUI.BeginScrollView(rcMessages, scrollChatMsgPos,
			                                       rcScrollArea);
			
			// The chosen list is locked while iterating, so messages added by another thread do
			// not change it during the loop.
			lock (almChat.SyncRoot)
			{
				for (int i = 0; i < almChat.Count; i++)
				{
					ChatMessage cm = (ChatMessage)almChat[i];
					Rect rcText = new Rect(rcMessages.x + offset, rcMessages.y + i*lineheight, 
					                       rcScrollArea.width - offset*2, lineheight);
					this.drawMessageItem(cm, rcText);
				}
			}
			
			GUI.EndScrollView ();
			return almChat;
		}
		
		// 语音chat - Speaker + Voice icon
		private void drawMessageItem(ChatMessage cm, Rect rcItem)
		{
			// The speaker name is passed through ToLoc, and only text messages append their text
			// after the "[name]: " prefix.
			string text = "["+ Globals.locHelper.ToLoc(cm.SpeakerName) +"]: ";
			if (cm.Type == ChatType.Text)
			{
				text += cm.Text;
			}
			GUIContent gc = new GUIContent(text);
			// The label width comes from the label style's CalcSize of the full text, so for voice
			// messages the play button sits right after the name.
			Vector2 vecText = GUI.skin.label.CalcSize(gc);

			Rect rcLabel = new Rect(rcItem.x, rcItem.y, vecText.x, rcItem.height);
			GUI.Label (rcLabel, text);
			if (cm.Type == ChatType.Voice)
			{
				// The play button is twice as wide as the row is tall; a click passes cm.Text to
				// VoiceRecorder.Play.
				Rect rcBtn = new Rect(rcLabel.x + rcLabel.width + offset, rcLabel.y, rcItem.height*2, rcItem.height);
				Texture tex = Globals.LoadResource("menus/voice") as Texture;
				if (XGUI.Button(rcBtn, tex))
				{
					VoiceRecorder.Play(cm.Text);
				}
			}
		}

		/// <summary>
		/// Award grid of three columns by two rows, filled left to right then top to bottom (index
		/// = j*3 + i). For example, the fifth award, index 4, lands in row 1, column 1. Only the
		/// first six awards are shown, and each cell is a square icon the height of the cell
		/// followed by " : count".
		/// </summary>
		private void drawTaskAward(Rect rcAwardRegion, System.Collections.ArrayList al)
		{
			for (int j = 0; j < 2; j++ )
			{
				for (int i = 0; i < 3; ++i)
				{
					int index = j * 3 + i;
					if (index < al.Count)
					{
						
						GameAward item = al[index] as GameAward;
						Rect rcAward = new Rect(rcAwardRegion.x + i * rcAwardRegion.width / 3, 
						                        rcAwardRegion.y + rcAwardRegion.height * j  /2,
						                        rcAwardRegion.width / 3, 
						                        rcAwardRegion.height/2);
						Rect rcImg = new Rect(rcAward.x,rcAward.y,rcAward.height,rcAward.height);
						GUI.DrawTexture(rcImg, item.image);
						
						Rect rcText = new Rect(rcImg.x + rcImg.width, rcImg.y, rcAward.width - rcImg.width, rcImg.height);
						XGUI.Label(rcText, " : " + item.num, TextAlignment.Left, Globals.MFont, Color.black);
					}
				}
			}
		}

		/// <summary>
		/// Loads other players' tasks on first read only. The load always leaves a non-null list,
		/// even after an error, so a failed load is not retried here.
		/// </summary>
		public System.Collections.ArrayList OtherPubTasks {
			get{
				if (this.arrayOtherPubTasks == null)
				{
					LoadOtherPubTasks ();
				}
				return this.arrayOtherPubTasks;
			}
		}
		
		/// <summary>
		/// Fetches the public tasks of all owners, paged locally five at a time. Any reply
		/// containing "error" or "invalid", and any exception, is logged and leaves the list empty
		/// or partly filled.
		/// </summary>
		public void LoadOtherPubTasks()
		{
			// The list is replaced before the request, so an error leaves an empty or partly
			// filled list and not null.
			this.arrayOtherPubTasks = new System.Collections.ArrayList ();
			
			try {
				string url = CommonGlobals.serverRouter.loadPlayerTasks_Url;
				string postdata = "ownerid=all&page=0&num=-1";
				string reply = Utils.PostWebRequest (url, postdata, CommonGlobals.commKey, CommonGlobals.token);
				if (reply.Contains ("error") || reply.Contains ("invalid")) {
					Utils.WriteLog ("LoadMyPubTasks returns " + reply, LogLevel.Error);
					return;
				}
				
				XmlDocument xmldoc = new XmlDocument ();
				xmldoc.LoadXml (reply);
				
				// add the data into our list
				XmlNodeList tasknodelist = xmldoc.SelectNodes ("playertasks/task");
				// Each playertasks/task element becomes one PlayerTask, in document order.
				foreach (XmlNode node in tasknodelist) {
					PlayerTask pt = new PlayerTask (node);
					arrayOtherPubTasks.Add (pt);
				}
			} catch (Exception ee) {
				Utils.WriteLog ("LoadMyPubTask occurs error:" + ee, LogLevel.Error);
			}
		}
		
		/// <summary>
		/// Publish-task screen. The map picture fills a frame 50% by 50% of the screen, and the
		/// active hero's marker is placed by scaling the hero's map position by frame size over
		/// desktop size. For example, a 512 px frame over an X_Desktop of 100 gives 5.12 px per
		/// unit, so xpos 20 lands 102.4 px in. The marker is a square whose side is the width
		/// ratio.
		/// </summary>
		protected void drawSubWindow4PublishTask()
		{
			Rect rcScene = new Rect(0, 0, Screen.width, Screen.height);
			XGUI.Window2(Globals.locHelper.ToLoc("Publish"));
			
			// Map Pic
			Rect rcMap = new Rect(rcScene.width * 0.07f, rcScene.height*0.2f,
			                      rcScene.width * 0.5f, rcScene.height*0.5f);
			
			Texture tex = Globals.LoadResource("menus/choosebox") as Texture;
			GUI.DrawTexture(rcMap, tex);
			
			GUI.DrawTexture(new Rect(rcMap.x+offset/2, rcMap.y+offset/2,
			                         rcMap.width-offset, rcMap.height-offset),
			                this.imgTaskMap);
			
			Hero hero = Globals.Me.ActiveHero;
			float zoomRadioWidth = rcMap.width/CommonGlobals.X_Desktop;
			float zoomRadioHeight = rcMap.height/CommonGlobals.Y_Desktop;
			Rect rcHero = new Rect(rcMap.x + hero.xpos*zoomRadioWidth, rcMap.y + hero.ypos*zoomRadioHeight,
			                       zoomRadioWidth, zoomRadioWidth);
			
			tex = Globals.LoadResource("menus/diamond") as Texture;
			GUI.DrawTexture(rcHero, tex);
			
			// 名称
			Rect rcInput = new Rect(rcScene.width*0.6f, rcScene.height*0.2f, 
			                        80, 30);
			XGUI.Label(rcInput, Globals.locHelper.ToLoc("Name") + ":",TextAlignment.Left, 16, Color.black);
			Rect rcDetails = new Rect(rcInput.x + rcInput.width + offset, rcInput.y, rcScene.width*0.2f, 30);
			// The name is rebound to the text field every frame, so typing updates pubTaskName
			// directly.
			this.pubTaskName = GUI.TextField(rcDetails, this.pubTaskName);
			
			// 描述
			Color oldcolor = GUI.color;
			// GUI.color is switched to black for the intro label and then restored, so later
			// controls are not tinted.
			GUI.color = Color.black;
			Rect rcText = new Rect(rcInput.x, rcDetails.y + rcDetails.height + offset, rcScene.width*0.35f, rcScene.height*0.3f);
			GUI.Label(rcText, Globals.locHelper.ToLoc("PlayerTaskIntro"));
			GUI.color = oldcolor;
			
			// 玩家任务悬赏
			Rect rcKind = new Rect(rcInput.x, rcText.y + rcText.height + offset, rcInput.width, rcInput.height);
			XGUI.Label(rcKind, Globals.locHelper.ToLoc("Award") + ":",TextAlignment.Left, 16, Color.black);
			Rect rcInput1 = new Rect(rcKind.x + rcKind.width + offset, rcKind.y, rcDetails.width, rcKind.height);
			// The award round-trips through text each frame. int.TryParse writes 0 when the text
			// is not a number, so typing letters resets the award to 0.
			string buffer = GUI.TextField(rcInput1, this.pubTaskAward.ToString());
			int.TryParse(buffer, out this.pubTaskAward);
			
			// Confirm, Close
			Rect rcButton = new Rect(rcScene.width*0.07f,rcScene.y + rcScene.height - offset - rcScene.height*0.11f,  
			                         rcScene.width*0.2f, rcScene.height*0.11f);
			
			if (XGUI.DefaultButton(rcButton, Globals.locHelper.ToLoc("PubTask")))
			{
				// An empty name or an award of 0 or less shows a message and keeps the screen
				// open. Otherwise the task is published and the screen pops back to the task list.
				if (pubTaskName == string.Empty || pubTaskAward <= 0)
				{
					MessageBox.Show(Globals.locHelper.ToLoc("InputWrong"));
				}
				else{
					Globals.Me.PublishTask(this.pubTaskName, pubTaskAward);
					
					idSubWindow = (SubWindowType)stackWindow.Pop();
				}
			}
			rcButton.x = rcScene.width * 0.72f;
			if (XGUI.DefaultButton(rcButton, Globals.locHelper.ToLoc("Close")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}
		
		/// <summary>
		/// System task detail: the description, the award grid, and one button whose label reflects
		/// progress. A Tasks entry of 1 reads done; otherwise an AcceptedTasks entry of 1 reads
		/// accepted; otherwise it offers to accept. The click only acts when both entries are 0, so
		/// for a done task the button shows AlreadyDone and does nothing.
		/// </summary>
		protected void drawSubWindow4SysTaskDetail()
		{
			Rect rcScene = new Rect(0, 0, Screen.width, Screen.height);
			XGUI.Window2(Globals.locHelper.ToLoc("TaskDetail"));
			
			// 任务描述
			Rect rcText = new Rect(rcScene.width*0.1f, rcScene.height*0.2f,
			                       rcScene.width*0.8f, rcScene.height*0.25f);
			XGUI.Label(rcText, Globals.Me.sysTaskHelper.TaskDesc ((TaskName)this.selectedSysTask4Detail), TextAlignment.Left, Globals.MFont, Color.black);
			
			// 任务奖励
			Rect rcRegion = new Rect(rcText.x, rcText.y+rcText.height, 
			                       100, 30);
			XGUI.Label(rcRegion, Globals.locHelper.ToLoc("TaskAward"), TextAlignment.Left, Globals.MFont, Color.black);
			
			// Draw Awards
			rcRegion = new Rect(rcRegion.x, rcRegion.y+rcRegion.height,
			                      rcText.width, rcScene.height*0.2f);
			drawTaskAward (rcRegion, Globals.Me.sysTaskHelper.Awards((TaskName)this.selectedSysTask4Detail));
			
			// Button：接受，已接受，领取
			string text = string.Empty;
			if (Globals.Me.Tasks[this.selectedSysTask4Detail] == 1)
			{
				text = Globals.locHelper.ToLoc("AlreadyDone");
			}
			else if (Globals.Me.AcceptedTasks[this.selectedSysTask4Detail] == 1)
			{
				text = Globals.locHelper.ToLoc("AlreadyAccept");
			}
			else{
				text = Globals.locHelper.ToLoc("AcceptTask");
			}
			
			// Accept Task
			Rect rcButton = new Rect(rcScene.width * 0.07f, rcScene.y + rcScene.height - offset - rcScene.height*0.11f, 
			                         rcScene.width * 0.2f, rcScene.height*0.11f);
			if(XGUI.DefaultButton(rcButton, text))
			{
				if (Globals.Me.Tasks[this.selectedSysTask4Detail] == 0 &&
				    Globals.Me.AcceptedTasks[this.selectedSysTask4Detail] == 0)
				{
					Globals.Me.AcceptTask ((TaskName)this.selectedSysTask4Detail);
				}
			}
			rcButton.x = rcScene.width * 0.72f;
			if (XGUI.DefaultButton(rcButton, Globals.locHelper.ToLoc("Close")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}
		
		/// <summary>
		/// Task screen with three tabs: system, player and own tasks. Choosing the player tab
		/// resets the filter to AllPlayerTask and the own tab sets MyPublishedTask; the system tab
		/// leaves the filter alone. The list for the active tab is then drawn below.
		/// </summary>
		protected void drawSubWindow4Task()
		{
			Rect rcScreen = new Rect(0, 0, Screen.width, Screen.height);
			Texture tex = Globals.LoadResource("menus/defaultwin") as Texture;
			GUI.DrawTexture(rcScreen, tex);
			
			// Header
			Rect rcHeader = new Rect(rcScreen.width * 0.07f, rcScreen.height * 0.05f, 
			                         rcScreen.width*0.2f, rcScreen.height*0.11f);
			if (XGUI.DefaultButton(rcHeader, Globals.locHelper.ToLoc("SysTask"), 
			                       indexTaskClass==0 ? Color.red : Color.yellow))
			{
				this.indexTaskClass = 0;
			}
			rcHeader.x = rcScreen.width*0.39f;
			if (XGUI.DefaultButton(rcHeader, Globals.locHelper.ToLoc("PlayerTask"), 
			                       indexTaskClass==1 ? Color.red : Color.yellow))
			{
				this.indexTaskClass = 1;
				this.selectedTaskSubClass = SubTaskClass.AllPlayerTask;
			}
			rcHeader.x = rcScreen.width * 0.72f;
			if (XGUI.DefaultButton(rcHeader, Globals.locHelper.ToLoc("MyTask"), 
			                       indexTaskClass==2 ? Color.red : Color.yellow))
			{
				this.indexTaskClass = 2;
				this.selectedTaskSubClass = SubTaskClass.MyPublishedTask;
			}
			
			switch(this.indexTaskClass)
			{
			case 0:
				drawSysTasksWindow();
				break;
			case 1:
				drawPlayerTasksWindow();
				break;
			case 2:
				drawMyPlayerTasksWindow();
				break;
			}
		}
		
		/// <summary>
		/// Walks every index of the player's Tasks array and keeps those the helper reports as
		/// system tasks, as TaskName values in index order.
		/// </summary>
		private System.Collections.ArrayList LoadSysTasks()
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList();
			
			for(int i = 0; i < Globals.Me.Tasks.Length; i++)
			{
				TaskName taskid = (TaskName)i;
				if (Globals.Me.sysTaskHelper.IsSystemTask(taskid))
				{
					list.Add(taskid);
				}
			}
			
			return list;
		}
		
		/// <summary>
		/// System task list, five per page. totalPage is Count/5 + 1, so 12 tasks give 3 pages
		/// (0-4, 5-9, 10-11) and exactly 10 tasks also give 3 pages, the last showing no rows.
		/// Clicking a row pushes this screen and opens that task's detail.
		/// </summary>
		protected void drawSysTasksWindow()
		{
			string szStatus = string.Empty;
			Color colText;
			
			Rect rcScene = new Rect(0, 0, Screen.width, Screen.height);
			
			if (alSysTasks == null)
			{
				alSysTasks = LoadSysTasks();
			}
			
			// Page Indicator
			Rect rcPage = new Rect(rcScene.width*0.72f, rcScene.height*0.2f, 
			                       rcScene.width*0.2f, 30);
			int totalPage = alSysTasks.Count/5 + 1;
			XGUI.Label(rcPage, (currentPage4SysTask+1).ToString()+"/" + totalPage, TextAlignment.Right, Globals.MFont, Color.black);
			
			Rect rcTasksRegion = new Rect(rcScene.width*0.22f, rcPage.y, rcScene.width*0.55f, rcScene.height*0.6f);
			float itemHeight = rcTasksRegion.height/5 - offset/2;			
			
			for(int i = 0; i < 5; i++)
			{
				// Row i of page p shows task p*5 + i. The loop stops at the end of the list, so
				// the last page may show fewer rows.
				int idx = i + currentPage4SysTask*5;
				if (idx >= alSysTasks.Count)
				{
					break;
				}
				int taskid = (int)alSysTasks[idx];
				
				Rect rcItem = new Rect(rcTasksRegion.x, 
				                       rcTasksRegion.y + (itemHeight+offset/2)*i, 
				                       rcTasksRegion.width, itemHeight);
				Texture tex = Globals.LoadResource("menus/listbg") as Texture;
				
				if (XGUI.Button(rcItem, tex))
				{
					stackWindow.Push(idSubWindow);
					this.idSubWindow = SubWindowType.SysTaskDetail;
					this.selectedSysTask4Detail = taskid;
				}
				
				Rect rcText = new Rect(rcItem.x + rcItem.width*0.1f, rcItem.y, rcItem.width*0.6f, rcItem.height);
				
				// Numbering continues across pages, since it uses the global index plus one.
				int displayid = idx+1;
				XGUI.Label(rcText, displayid.ToString() + ". " + Globals.Me.sysTaskHelper.TaskBrief((TaskName)taskid), 
				           TextAlignment.Left, Globals.MFont, Color.black);
				
				// Progress shares the brief's rect but is right-aligned, as "(current/goal)" from
				// the Tasks entry and the helper's goal.
				XGUI.Label(rcText, "(" + Globals.Me.Tasks[taskid] + "/" + Globals.Me.sysTaskHelper.TaskGoal ((TaskName)taskid) + ")", 
				           TextAlignment.Right, Globals.MFont, Color.black);
				
				// The status colour follows the same order as the detail screen: completed is
				// green, accepted is blue, otherwise red.
				if (Globals.Me.IsTaskCompleted((TaskName)taskid))
				{
					szStatus = Globals.locHelper.ToLoc("AlreadyDone");
					colText = Color.green;
				}
				else if (Globals.Me.IsTaskAccepted((TaskName)taskid))
				{
					szStatus = Globals.locHelper.ToLoc("AlreadyAccept");	
					colText = Color.blue;
				}
				else
				{
					szStatus = Globals.locHelper.ToLoc("NotAccept");	
					colText = Color.red;
				}
				
				Rect rcStatus = new Rect(rcText.x + rcText.width, rcText.y, rcItem.width*0.3f, rcText.height);
				XGUI.Label(rcStatus, szStatus, 
				           TextAlignment.Center, Globals.MFont, colText);
			}
			
			// Last Page
			Rect rcLast = new Rect(rcScene.width * 0.07f, rcScene.height*0.5f,
			                       rcScene.width*0.1f, rcScene.height*0.08f);
			// Drawn grey on the first page; the decrement is clamped so the page never goes below
			// 0.
			if (XGUI.DefaultButton(rcLast, Globals.locHelper.ToLoc("Last"), 
			                       currentPage4SysTask==0 ? Color.grey : Color.yellow))
			{
				currentPage4SysTask--;
				if (currentPage4SysTask < 0)
				{
					currentPage4SysTask = 0;
				}
			}
			
			// Next Page
			Rect rcNext = new Rect(rcScene.width * 0.92f-rcLast.width, rcLast.y,
			                       rcLast.width, rcLast.height);
			// Drawn grey on the last page; the increment is clamped to totalPage - 1.
			if (XGUI.DefaultButton(rcNext, Globals.locHelper.ToLoc("Next"),
			                       currentPage4SysTask == totalPage - 1 ? Color.grey : Color.yellow))
			{
				currentPage4SysTask++;
				if (currentPage4SysTask > totalPage - 1)
				{
					currentPage4SysTask = totalPage - 1;
				}
			}
			
			// View All
			Rect rcAll = new Rect(rcScene.width * 0.07f, rcScene.y + rcScene.height - offset - rcScene.height*0.11f,
			                      rcScene.width*0.2f, rcScene.height*0.11f);
			
			// Drawn in grey; its click result is not used.
			XGUI.DefaultButton(rcAll, Globals.locHelper.ToLoc("All"), Color.grey);
			
			// Close
			Rect rcClose = new Rect(rcScene.width * 0.72f, rcAll.y, 
			                        rcAll.width, rcAll.height);
			if (XGUI.DefaultButton(rcClose, Globals.locHelper.ToLoc("Close")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}
		
		/// <summary>
		/// Shared pager for the three player-task lists, with the same five-per-page layout and
		/// Count/5 + 1 page count as the system list. Clicking a row stores the task, pushes this
		/// screen, opens PlayerTaskDetail and starts LoadTaskMap for the task's big map id.
		/// </summary>
		private void drawPlayerTaskList(System.Collections.ArrayList al, Rect rcList)
		{
			Rect rcScene = new Rect(0, 0, Screen.width, Screen.height);
			
			// Page Number
			Rect rcPage = new Rect(rcScene.width*0.72f, rcScene.height*0.2f, 
			                       rcScene.width*0.2f, 30);
			int totalPage = al.Count/5 + 1;
			XGUI.Label(rcPage, (currentPage4PlayerTask+1).ToString()+"/" + totalPage, TextAlignment.Right, 16, Color.black);
			
			float itemHeight = rcList.height/5 - offset/2;			
			
			
			for(int i = 0; i < 5; i++)
			{
				int idx = i + currentPage4PlayerTask*5;
				if (idx >= al.Count)
				{
					break;
				}
				
				PlayerTask pt = al[idx] as PlayerTask;
				
				Rect rcItem = new Rect(rcList.x, 
				                       rcList.y + (itemHeight+offset/2)*i, 
				                       rcList.width, itemHeight);
				Texture tex = Globals.LoadResource("menus/listbg") as Texture;
				
				if (XGUI.Button(rcItem, tex))
				{
					this.selectedPlayerTask4Details = pt;
					stackWindow.Push(idSubWindow);
					this.idSubWindow = SubWindowType.PlayerTaskDetail;
					StartCoroutine(this.LoadTaskMap(pt.bigmapid));
				}
				
				Rect rcText = new Rect(rcItem.x + rcItem.width*0.05f, rcItem.y, rcItem.width*0.3f, rcItem.height);
				int displayid = idx + 1;
				XGUI.Label(rcText, displayid.ToString() + ". " + pt.name, 
				           TextAlignment.Left, 16, Color.black);
				
				Rect rcText1 = new Rect(rcText.x + rcText.width, rcText.y, rcItem.width*0.3f, rcText.height);
				XGUI.Label(rcText1, Globals.locHelper.ToLoc("Award")+": "+
				           pt.award + Globals.locHelper.ToLoc("Diamond"), 
				           TextAlignment.Left, 16, Color.black);
				
				// Each row shows name, award in diamonds, and the number of attendants, in three
				// 30% columns after a 5% indent.
				string szText = Globals.locHelper.ToLoc("Attender")+": " + pt.attends;
				Rect rcText2 = new Rect(rcText1.x + rcText1.width, rcText1.y, rcItem.width*0.3f, rcText.height);
				XGUI.Label(rcText2, szText, 
				           TextAlignment.Center, 16, Color.blue);
			}
			
			// Last Page
			Rect rcLast = new Rect(rcScene.width * 0.07f, rcScene.height*0.5f,
			                       rcScene.width*0.1f, rcScene.height*0.08f);
			if (XGUI.DefaultButton(rcLast, Globals.locHelper.ToLoc("Last"), 
			                       currentPage4PlayerTask==0 ? Color.grey : Color.yellow))
			{
				currentPage4PlayerTask--;
				if (currentPage4PlayerTask < 0)
				{
					currentPage4PlayerTask = 0;
				}
			}
			
			// Next Page
			totalPage = al.Count/5 + 1;
			Rect rcNext = new Rect(rcScene.width * 0.92f-rcLast.width, rcLast.y,
			                       rcLast.width, rcLast.height);
			if (XGUI.DefaultButton(rcNext, Globals.locHelper.ToLoc("Next"),
			                       currentPage4PlayerTask == totalPage - 1 ? Color.grey : Color.yellow))
			{
				currentPage4PlayerTask++;
				if (currentPage4PlayerTask > totalPage - 1)
				{
					currentPage4PlayerTask = totalPage - 1;
				}
			}
		}
		
		/// <summary>
		/// Own published tasks, plus a Publish button. Publish pushes this screen and opens
		/// PublishTask with the current map block's picture. Texture2D.LoadImage resizes the
		/// texture to the decoded image, so the size given here is only the starting size.
		/// </summary>
		private void drawMyPlayerTasksWindow()
		{
			Rect rcScene = new Rect(0, 0, Screen.width, Screen.height);
			
			Rect rcTasksRegion = new Rect(rcScene.width * 0.22f, rcScene.height*0.2f, rcScene.width*0.55f, rcScene.height*0.6f);
			System.Collections.ArrayList al = Globals.Me.MyPubTasks;
			
			drawPlayerTaskList (al, rcTasksRegion);
			
			// ALL
			Rect rcButton = new Rect(rcScene.width * 0.07f, rcScene.y + rcScene.height - offset - rcScene.height*0.11f,
			                         rcScene.width*0.2f, rcScene.height*0.11f);
			if (XGUI.DefaultButton(rcButton, Globals.locHelper.ToLoc("MyPublished"), 
			                       this.selectedTaskSubClass == SubTaskClass.MyPublishedTask ? 
			                       Color.red : Color.yellow))
			{
				this.selectedTaskSubClass = SubTaskClass.MyPublishedTask;
			}
			
			// Accept
			Rect rcButton1 = new Rect(rcScene.width * 0.39f, rcButton.y, 
			                          rcButton.width, rcButton.height);
			if (XGUI.DefaultButton(rcButton1, Globals.locHelper.ToLoc("Publish"), 
			                       this.selectedTaskSubClass == SubTaskClass.AcceptedPlayerTask ?
			                       Color.red : Color.yellow))
			{
				this.stackWindow.Push(this.idSubWindow);
				this.idSubWindow = SubWindowType.PublishTask;
				
				this.imgTaskMap = new Texture2D((int)(Screen.width * 0.5f), (int)(Screen.height*0.5f));
				this.imgTaskMap.LoadImage(Globals.mapAgent.CurrentMapBlock.mapPic);
			}
			
			// Close
			Rect rcClose = new Rect(rcScene.width * 0.72f, rcButton.y, 
			                        rcButton.width, rcButton.height);
			if (XGUI.DefaultButton(rcClose, Globals.locHelper.ToLoc("Close")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}
		
		/// <summary>
		/// Other players' tasks (lazy-loaded through OtherPubTasks) or the tasks this player
		/// accepted, chosen by selectedTaskSubClass. The All and MyAccepted buttons flip that
		/// filter.
		/// </summary>
		private void drawPlayerTasksWindow()
		{
			Rect rcScene = new Rect(0, 0, Screen.width, Screen.height);
			
			Rect rcTasksRegion = new Rect(rcScene.width * 0.22f, rcScene.height*0.2f, rcScene.width*0.55f, rcScene.height*0.6f);
			
			System.Collections.ArrayList al;
			if (this.selectedTaskSubClass == SubTaskClass.AcceptedPlayerTask)
			{
				al = Globals.Me.MyAcceptTasks;
			}
			else{
				al = this.OtherPubTasks; 
			}
			
			drawPlayerTaskList (al, rcTasksRegion);
			
			// ALL
			Rect rcButton = new Rect(rcScene.width * 0.07f, rcScene.y + rcScene.height - offset - rcScene.height*0.11f,
			                         rcScene.width*0.2f, rcScene.height*0.11f);
			if (XGUI.DefaultButton(rcButton, Globals.locHelper.ToLoc("All"), 
			                       this.selectedTaskSubClass == SubTaskClass.AllPlayerTask ? 
			                       Color.red : Color.yellow))
			{
				this.selectedTaskSubClass = SubTaskClass.AllPlayerTask;
			}
			
			// Accept
			Rect rcButton1 = new Rect(rcScene.width * 0.39f, rcButton.y, 
			                          rcButton.width, rcButton.height);
			if (XGUI.DefaultButton(rcButton1, Globals.locHelper.ToLoc("MyAccepted"), 
			                       this.selectedTaskSubClass == SubTaskClass.AcceptedPlayerTask ?
			                       Color.red : Color.yellow))
			{
				this.selectedTaskSubClass = SubTaskClass.AcceptedPlayerTask;
			}
			
			// Close
			Rect rcClose = new Rect(rcScene.width * 0.72f, rcButton.y, 
			                        rcButton.width, rcButton.height);
			if (XGUI.DefaultButton(rcClose, Globals.locHelper.ToLoc("Close")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}
		
		/// <summary>
		/// Creates the shared texture only if none exists yet, then loads it from bytes that come
		/// from the map agent's server-or-cache call. All work happens before the single yield, and
		/// StartCoroutine runs a coroutine up to its first yield at once, so the picture is ready
		/// in the same frame as the click.
		/// </summary>
		private System.Collections.IEnumerator LoadTaskMap(string mapid)
		{
			if (this.imgTaskMap == null)
			{
				this.imgTaskMap = new Texture2D(Screen.width, Screen.height);
			}
			this.imgTaskMap.LoadImage(Globals.mapAgent.LoadMapPicFromServerOrCache(mapid));
			yield return null;
		}

		protected void drawSubWindow4TaskMapDetails()
		{
			Rect rcImg = new Rect(0, 0, Screen.width, Screen.height);
			// The whole screen is one image button, so a click anywhere returns to the previous
			// screen.
			if (XGUI.Button(rcImg, this.imgTaskMap))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
			
			Rect rcText = new Rect(rcImg.width*0.3f, rcImg.height-40, 
			                       rcImg.width*0.4f, 30);
			XGUI.Label(rcText, Globals.locHelper.ToLoc("ClickQuit"), 
			           TextAlignment.Center, 16, Color.red);
		}

		/// <summary>
		/// Card detail screen. With no card selected it pops straight back. Return pops and, if a
		/// card merge was flagged, shows the MergeCard award once.
		/// </summary>
		protected void ShowSubWindow4CardDetails()
		{
			if (this.selectedCard4Details == null)
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
				return;
			}
			XGUI.Window2(Globals.locHelper.ToLoc("CardDetails"));
			
			Rect rcCard = new Rect(Screen.width * 0.05f, Screen.height*0.2f, 
			                       Screen.width*0.9f, Screen.height*0.65f);
			CardOnSale.drawCardDetail(this.selectedCard4Details, rcCard);
			
			float height = Screen.height*0.11f;
			float width = Screen.width*0.2f;
			
			Rect rcReturn = new Rect(rcCard.x + rcCard.width - width - offset, Screen.height-height-offset, 
			                         width, height);
			if (XGUI.DefaultButton(rcReturn, Globals.locHelper.ToLoc("Return")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
				if (bMergeCardDone == true)
				{
					MessageBox.ShowTaskAward(TaskName.MergeCard);
					bMergeCardDone = false;
				}
			}
		}

		/// <summary>
		/// Player task detail. The map thumbnail, when loaded, opens the full-screen map. The
		/// accept button is grey with AlreadyAccept when the player already accepted the task, grey
		/// with AcceptTask for the player's own task, and yellow otherwise. Only the yellow case
		/// acts on a click: the task is accepted and the screen pops.
		/// </summary>
		protected void drawSubWindow4PlayerTaskDetail()
		{
			Rect rcScene = new Rect(0, 0, Screen.width, Screen.height);
			XGUI.Window2(Globals.locHelper.ToLoc("TaskDetail"));
			
			Rect rcImg = new Rect(rcScene.width*0.1f, rcScene.height*0.2f, rcScene.width*0.5f, rcScene.height*0.55f);
			if (this.imgTaskMap != null)
			{
				if (XGUI.Button(rcImg, this.imgTaskMap))
				{
					stackWindow.Push(idSubWindow);
					idSubWindow = SubWindowType.MapDetails;
				}
			}
			
			Rect rcText = new Rect(rcImg.x + rcImg.width + offset, rcImg.y, rcScene.width*0.3f, Screen.height*0.052f);
			XGUI.Label(rcText, Globals.locHelper.ToLoc("Name")+": " + this.selectedPlayerTask4Details.name, 
			           TextAlignment.Left, Globals.MFont, Color.black);
			
			Color oldColor = GUI.color;
			GUI.color = Color.black;
			// Description height is the image height minus the name row, 15.625% of the screen and
			// three offsets, which leaves room for the award row below within the image's height.
			Rect rcTaskDesc = new Rect(rcText.x, rcText.y + rcText.height + offset, rcText.width, rcImg.height - rcText.height- Screen.height*0.15625f - 3 * offset);
			GUI.Label(rcTaskDesc, Globals.locHelper.ToLoc("PlayerTaskDesc"));
			GUI.color = oldColor;
			
			Rect rcAward = new Rect(rcText.x, rcTaskDesc.y + rcTaskDesc.height+offset, rcText.width, rcText.height);
			XGUI.Label(rcAward, Globals.locHelper.ToLoc("Award") + ": " + this.selectedPlayerTask4Details.award 
			           + " x "+Globals.locHelper.ToLoc("Diamond"), 
			           TextAlignment.Left, Globals.MFont, Color.black);
			
			// A task is the player's own when its ownerId equals the player's guidUser.
			bool bIsMine = this.selectedPlayerTask4Details.ownerId == Globals.Me.guidUser;
			bool bIsAccepted = Globals.Me.IsAcceptedByMe(this.selectedPlayerTask4Details);
			
			string szText = string.Empty;
			Color col;
			if (bIsAccepted)
			{
				szText = Globals.locHelper.ToLoc("AlreadyAccept");
				col = Color.grey;
			}
			else{
				if (bIsMine)
				{
					col = Color.grey;		
				}
				else{
					col = Color.yellow;
				}
				szText = Globals.locHelper.ToLoc("AcceptTask");
			}
			
			// Accept Task
			Rect rcButton = new Rect(rcScene.width * 0.07f, rcScene.y + rcScene.height - offset - rcScene.height*0.11f,
			                         rcScene.width*0.2f, rcScene.height*0.11f);
			if (XGUI.DefaultButton(rcButton, szText, col))
			{
				if (!bIsMine && !bIsAccepted)
				{
					Globals.Me.AcceptPlayerTask(this.selectedPlayerTask4Details);
					idSubWindow = (SubWindowType)stackWindow.Pop();
				}
			}
			rcButton.x = rcScene.width * 0.72f;
			if (XGUI.DefaultButton(rcButton, Globals.locHelper.ToLoc("Close")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}
		
		/// <summary>
		/// Chat screen with World (0), Private (1) and Customer Service (2) tabs. World clears the
		/// partner; Private keeps whichever partner was last chosen; Customer Service builds a
		/// placeholder hero for the service id. The list returned by drawChatWindow is passed on to
		/// the voice and send handlers so they append to the conversation on screen.
		/// </summary>
		protected void ShowSubWindow4SNS()
		{
			Rect rcScreen = new Rect(0, 0, Screen.width, Screen.height);
			Texture tex = Globals.LoadResource("menus/defaultwin") as Texture;
			GUI.DrawTexture(rcScreen, tex);
			
			// Header
			Rect rcHeader = new Rect(rcScreen.width * 0.07f, rcScreen.height * 0.05f, 
			                         rcScreen.width*0.2f, rcScreen.height*0.11f);
			if (XGUI.DefaultButton(rcHeader, Globals.locHelper.ToLoc("World"), indexChatClass == 0 ? Color.red : Color.yellow))
			{
				indexChatClass = 0;
				this.selectedHero4Chat = null;
			}
			rcHeader.x = rcScreen.width*0.39f;
			if (XGUI.DefaultButton(rcHeader, Globals.locHelper.ToLoc("Private"), indexChatClass == 1 ? Color.red : Color.yellow))
			{
				indexChatClass = 1;
			}
			rcHeader.x = rcScreen.width * 0.72f;
			if (XGUI.DefaultButton(rcHeader, Globals.locHelper.ToLoc("CustomerService"), indexChatClass == 2 ? Color.red : Color.yellow))
			{
				indexChatClass = 2;
				Hero csc = new Hero();
				csc.ownerid = Globals.Me.customerServiceId;
				csc.name = Globals.locHelper.ToLoc("CustomerService");
				this.selectedHero4Chat = csc;
			}
			
			// Message Box
			Rect rcMessages = new Rect(rcScreen.width * 0.07f, rcHeader.y + rcHeader.height + offset, 
			                           rcScreen.width*0.86f, rcScreen.height*0.83f - rcHeader.height*3);
			
			System.Collections.ArrayList alMsg = drawChatWindow (rcMessages);
			
			//  Voice chat
			Rect rcSep = new Rect(rcMessages.x, rcMessages.y + rcMessages.height + offset/2,
			                      rcMessages.width, offset);
			tex = Globals.LoadResource("menus/line") as Texture;
			GUI.DrawTexture(rcSep, tex);
			
			Rect rcVoice = new Rect(rcSep.x, rcSep.y + rcSep.height, 
			                        3.16f * (rcHeader.height-offset), rcHeader.height-offset);
			tex = Globals.LoadResource("menus/button") as Texture;
			// Press-and-hold: Down starts recording and Up stops it and sends through doVoiceChat,
			// which also discards any typed text.
			XGUI.PressButtonStatus ret = XGUI.PressButton (rcVoice, tex);
			XGUI.Label(rcVoice, Globals.locHelper.ToLoc("VoiceChat"), TextAlignment.Center, 14, Color.yellow);
			if (ret == XGUI.PressButtonStatus.Down)
			{
				VoiceRecorder.Record();
			}
			else if (ret == XGUI.PressButtonStatus.Up)
			{
				doVoiceChat(alMsg);
				chatText = string.Empty;
			}
			
			// Text chat
			Rect rcTextChat = new Rect(rcVoice.x+rcVoice.width+offset, rcVoice.y,
			                           rcMessages.width-rcVoice.width-offset, rcHeader.height-offset);
			
			string txtDisplayed;
			string szheader;
			// On the customer-service tab the field shows a "[name]: " prefix in front of
			// chatText. The prefix is only for display and is never stored in chatText.
			if (indexChatClass == 2 && this.selectedHero4Chat != null)
			{
				szheader = "["+this.selectedHero4Chat.name+"]: ";
				txtDisplayed = szheader + chatText;
			}
			else{
				txtDisplayed = this.chatText;
				szheader = string.Empty;
			}
			txtDisplayed = GUI.TextField (rcTextChat, txtDisplayed);
			// Edits are kept only if under 100 characters and at least as long as the prefix.
			// Deleting into the prefix, or going over the limit, is ignored.
			if (txtDisplayed.Length < 100 && txtDisplayed.Length >= szheader.Length)
			{
				// For example, with a 7-character prefix and "hi" typed after it, the field holds
				// 9 characters and chatText becomes "hi".
				chatText = txtDisplayed.Substring(szheader.Length);
			}
			
			// Buttons
			Rect rcSend = new Rect(rcScreen.width * 0.07f, rcScreen.y + rcScreen.height - offset - rcHeader.height, 
			                       rcHeader.width, rcHeader.height);
			// The current text is sent as is and then cleared; this button does not check for
			// empty text.
			if (XGUI.DefaultButton(rcSend, Globals.locHelper.ToLoc("Send")))
			{
				doTextChat(alMsg, chatText);
				chatText = string.Empty;
			}
			
			// Go to Friends List
			Rect rcFriends = new Rect(rcScreen.width * 0.39f, rcSend.y, 
			                          rcHeader.width, rcHeader.height);
			if (XGUI.DefaultButton(rcFriends, Globals.locHelper.ToLoc("Friend")))
			{
				// Switches to Friends without pushing. Close in Friends then pops the window under
				// chat. The rows are the heroes around the current block, asked for on each visit.
				idSubWindow = SubWindowType.Friends;
				indexChatClass = 3;
				others.Clear();
				Globals.mapAgent.RequestHerosFromServer("All");
			}
			
			// Close
			rcSend.x = rcScreen.width * 0.72f;
			if (XGUI.DefaultButton(rcSend, Globals.locHelper.ToLoc("Close")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}
		
		/// <summary>
		/// Fetches the current page for the active shop only when the cache is null: six system
		/// cards per page for Mall, three from any seller for Market. The page methods and the tab
		/// buttons null the cache to force a refetch.
		/// </summary>
		private System.Collections.ArrayList SellingCards
		{
			get{
				if (arraySellingCards == null)
				{
					if (shop == ShopClass.Mall)
					{
						arraySellingCards = GamePlayer.LoadCardsOnSale("GameSystem", currentPageSellingCards, 6);
					}
					else{
						arraySellingCards = GamePlayer.LoadCardsOnSale("all", currentPageSellingCards, 3);
					}
				}
				return arraySellingCards;
			}
		}
		
		/// <summary>
		/// Moves forward only when the current page is full, so a short page counts as the last
		/// one. For example, a Market page with 3 cards allows Next and one with 2 does not. A full
		/// last page still lets the player step onto an empty page.
		/// </summary>
		private void NextSellingPage()
		{
            int totalItemPerPage = shop == ShopClass.Mall ? 6 : 3;

			if (SellingCards.Count == totalItemPerPage)
			{
				this.currentPageSellingCards++;
				arraySellingCards = null;
			}
		}
		
		/// <summary>
		/// Moves back only above page 0, and drops the cache so the earlier page is fetched.
		/// </summary>
		private void PrevSellingPage()
		{
			if (currentPageSellingCards > 0)
			{
				this.currentPageSellingCards--;
				arraySellingCards = null;
			}
		}
		
		/// <summary>
		/// Mall grid of three rows by two columns, filled row by row (index = i*2 + j). Cells are
		/// half the width less half an offset, and rows are spaced by 0.7 offset. A click on a card
		/// pushes the shop and opens its details; the buy flag opens a confirm box with
		/// BuyCardActionCallback.
		/// </summary>
		private void drawShopMall(Rect rcShopList)
		{
			float width = rcShopList.width/2 - offset/2;
			float height = rcShopList.height/3-offset/2;
			for(int i = 0; i < 3; i++)
			{
				for(int j = 0; j < 2; j++)
				{
					Rect rcItem = new Rect(rcShopList.x + (width+offset)*j, 
					                       rcShopList.y + (height+offset*0.7f)*i, 
					                       width, height);
					int index = i*2+j;
					if (index < SellingCards.Count)
					{
						CardOnSale co = SellingCards[index] as CardOnSale;
						bool bBought;
						bool bClicked = CardOnSale.drawCardOnSale(co, rcItem, false, out bBought);
						
						if (bClicked)
						{
							this.stackWindow.Push(this.idSubWindow);
							this.idSubWindow = SubWindowType.CardDetails;
							this.selectedCard4Details = co;
						}
						if (bBought)
						{
							MessageBox.ShowBuyConfirm(co, new MessageBox.DialogCallback(BuyCardActionCallback));
                        }
					}
				}
			}
		}
		
		/// <summary>
		/// Receives the card given to ShowBuyConfirm. After a successful purchase in the Market,
		/// the card is removed from the cached page and a success message is shown; in the Mall the
		/// listing is left as it is.
		/// </summary>
		private void BuyCardActionCallback(object c)
		{
			CardOnSale co = (CardOnSale)c;
			if (Globals.Me.BuyCard(co))
			{
				if (shop == ShopClass.Market)
				{
					SellingCards.Remove(co);
					MessageBox.Show(Globals.locHelper.ToLoc("BuySucceed"));
				}
			}
		}
		
		/// <summary>
		/// Market list of three full-width rows. Clicks are handled the same way as in the Mall
		/// grid.
		/// </summary>
		private void drawShopMarket(Rect rcShopList)
		{
			float width = rcShopList.width - offset*2;
			float height = rcShopList.height/3-offset/2;
			
			for(int i = 0; i < 3; i++)
			{
				Rect rcItem = new Rect(rcShopList.x + offset, 
				                       rcShopList.y + (height+offset*0.7f)*i, 
				                       width, height);
				
				if (i < SellingCards.Count)
				{
					bool bBought;
					CardOnSale co = SellingCards[i] as CardOnSale;
					if (CardOnSale.drawCardOnSale(co, rcItem, true, out bBought))
					{
						this.stackWindow.Push(this.idSubWindow);
						this.idSubWindow = SubWindowType.CardDetails;
						this.selectedCard4Details = co;
					}
					if (bBought)
					{
						MessageBox.ShowBuyConfirm(co, new MessageBox.DialogCallback(BuyCardActionCallback));
					}
				}
			}
		}

		/// <summary>
		/// Shop screen. It draws the frame, an info panel with money and the player's own listing
		/// count, the page buttons (page down goes back, page up goes forward), the active list,
		/// the Mall/Market tabs whose images gain a "no" suffix when inactive, and buttons that
		/// push MyShop or ShopSellCard.
		/// </summary>
		protected void ShowSubWindow4Shop()
		{
			Rect rcScreen = new Rect(0, 0, Screen.width, Screen.height);
			Texture tex = Globals.LoadResource("menus/winframe") as Texture;
			GUI.DrawTexture(rcScreen, tex);
			tex = Globals.LoadResource("menus/shopbg") as Texture;
			GUI.DrawTexture(rcScreen, tex);
			
			Rect rcInfo = new Rect(offset, rcScreen.height*0.36f+offset, 
			                       rcScreen.width*0.115f-offset*2, rcScreen.height*0.47f);
			tex = Globals.LoadResource("menus/tradeinfo") as Texture;
			GUI.DrawTexture(rcInfo, tex);
			
			Rect rcText = new Rect(rcInfo.x+offset*0.8f, rcInfo.y+rcInfo.height*0.2f, 
			                       rcInfo.width-offset, 70);
			XGUI.Label(rcText, Globals.locHelper.ToLoc("Money")+":"+ Globals.Me.money, 
			           TextAlignment.Left, Globals.MFont, Color.white);
			Rect rcText1 = new Rect(rcText.x, rcText.y + rcText.height, rcText.width, rcText.height);
			XGUI.Label(rcText1, Globals.locHelper.ToLoc("ItemsOnSale")+":"+Globals.Me.CardsOnSale.Count, 
			           TextAlignment.Left, Globals.MFont, Color.white);
			
			// Page Down
			Rect rcPageDown = new Rect(rcScreen.width*0.115f, rcScreen.height*0.42f,
			                       rcScreen.width*0.07f, rcScreen.width*0.07f);
			if (XGUI.Button(rcPageDown))
			{
				this.PrevSellingPage();
			}
			
			// Page up
			Rect rcPageUp = new Rect(rcPageDown.x, rcScreen.height*0.65f, 
			                         rcPageDown.width, rcPageDown.height);
			if (XGUI.Button(rcPageUp))
			{
				this.NextSellingPage();
			}
			
			// List
			Rect rcShopList = new Rect(rcScreen.width*0.19f, rcScreen.height*0.36f,
			                           rcScreen.width*0.63f, rcScreen.height*0.47f);
			if (this.shop == ShopClass.Mall)
			{
				drawShopMall(rcShopList);
			}
			else{
				drawShopMarket(rcShopList);
			}
			
			// Mall
			Rect rcMall = new Rect(rcScreen.width*0.835f, rcScreen.height*0.4f, 
			                       rcScreen.width*0.053f, rcScreen.width*0.1f);
			tex = Globals.LoadResource ("menus/mall" + (shop == ShopClass.Mall ? "" : "no")) as Texture;
			if (XGUI.Button(rcMall, tex))
			{
				this.shop = ShopClass.Mall;
				// Only the cache is cleared, so the page index carries over to the other tab.
				arraySellingCards = null;
			}
			
			// Market
			Rect rcMarket = new Rect(rcMall.x, rcScreen.height*0.65f, 
			                         rcMall.width, rcMall.height);
			tex = Globals.LoadResource ("menus/market"+(this.shop == ShopClass.Market ? "" : "no")) as Texture;
			if (XGUI.Button(rcMarket, tex))
			{
				this.shop = ShopClass.Market;
				arraySellingCards = null;
			}
			
			// My Shop:
			Rect rcMyShop = new Rect(rcScreen.width*0.92f, rcScreen.height*0.44f,
			                         rcScreen.width*0.06f, rcScreen.height*0.33f);
			if (XGUI.Button(rcMyShop))
			{
				this.stackWindow.Push(this.idSubWindow);
				this.idSubWindow = SubWindowType.MyShop;
			}
			
			// Sell
			Rect rcSell = new Rect(rcPageDown.x, rcScreen.height*0.91f,
			                        rcScreen.width*0.112f, rcScreen.width*0.04f);			
			tex = Globals.LoadResource ("menus/sellitembtn") as Texture;
			if (XGUI.Button(rcSell, tex))
			{
				this.stackWindow.Push(this.idSubWindow);
				this.idSubWindow = SubWindowType.ShopSellCard;
			}
			
			// Close
			Rect rcClose = new Rect(rcScreen.width*0.82f, rcScreen.height*0.91f,
			                        rcScreen.width*0.15f, rcScreen.width*0.04f);			
			if (XGUI.Button(rcClose))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
			
			// Called last so the MyShop, sell and choose-card windows draw over the shop, which
			// stays visible beneath them.
			drawShopPopupWindow();
		}

		/// <summary>
		/// Shows the shop popup matching idSubWindow as a GUI.Window with its own id (1 to 3), so
		/// Unity keeps the three windows apart. For any other id nothing is drawn.
		/// </summary>
		private void drawShopPopupWindow()
		{
			Rect rcWin = new Rect(0, 0, Screen.width, Screen.height);
			switch (idSubWindow)
			{
			case SubWindowType.MyShop:
				GUI.Window(1, rcWin, OnShowMyShop, string.Empty);
				break;
			case SubWindowType.ShopSellCard:
				GUI.Window(2, rcWin, OnShowSellCard, string.Empty);
				break;
			case SubWindowType.ShopChooseSellCard:
				GUI.Window(3, rcWin, OnShowChooseSellCard, string.Empty);
				break;
			}
		}
		
		/// <summary>
		/// Grid for choosing a card to sell, five columns by up to four rows, so only the first 20
		/// candidates are shown. Return only leaves once a card is chosen; Close discards the
		/// choice and leaves. The first click on a card selects it, and a click on the already
		/// selected card also pushes this window and opens its details.
		/// </summary>
		private void OnShowChooseSellCard(int id)
		{
			Rect rcWin = new Rect(Screen.width*0.2f, Screen.height*0.05f, Screen.width*0.6f, Screen.height*0.9f);
			Texture tex = Globals.LoadResource("menus/shopchoosecard") as Texture;
			GUI.DrawTexture(rcWin, tex);
			
			// Return
			Rect rcButton = new Rect(rcWin.x+rcWin.width*0.044f, rcWin.y+rcWin.height*0.036f, 
			                     rcWin.width*0.18f, rcWin.height*0.1f);
			if (XGUI.Button(rcButton) && selectedCard4Sell != null)
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
			
			// Close
			rcButton.x = rcWin.x+rcWin.width*0.97f - rcButton.width;
			rcButton.y = rcWin.y+rcWin.height*0.03f;
			tex = Globals.LoadResource("menus/cancelsellbtn") as Texture;
			if (XGUI.Button(rcButton, tex))
			{
				this.selectedCard4Sell = null;
				this.idSubWindow = (SubWindowType)stackWindow.Pop();
			}
			
			// Items
			Rect rcItem;
			float itemWidth = rcWin.width/5 - 2;
			float itemHeight = rcWin.height*0.86f/4;
			for(int i = 0; i < Globals.Me.CardCandidates4Sell.Count; i++)
			{
				if (i >= 20)
				{
					break;
				}
				
				// Row and column from the index: for example, i = 7 gives row 1, column 2.
				int j = i / 5;
				int k = i % 5;
				
				rcItem = new Rect(rcWin.x + k*(itemWidth+2), 
				                  rcWin.y + rcWin.height*0.14f + j*(itemHeight), 
				                  itemWidth, itemHeight);
				float itemContentHeight = rcItem.height - 2*offset;
				
				// The card keeps a width of height/1.24 and is centred horizontally in its cell,
				// with one offset of margin above and below.
				Rect rcCardItem = new Rect(rcItem.x+(rcItem.width-itemContentHeight/1.24f)/2,
				                           rcItem.y+offset,
				                           itemContentHeight/1.24f,
				                           itemContentHeight);
				Card item = Globals.Me.CardCandidates4Sell[i] as Card;
				if (CardOnSale.drawCardSimple(item, rcCardItem, true))
				{
					if (this.selectedCard4Sell == item)
					{
						this.stackWindow.Push(this.idSubWindow);
						this.selectedCard4Details = item;
						this.idSubWindow = SubWindowType.CardDetails;
					}
					this.selectedCard4Sell = item;
				}
				
				if (this.selectedCard4Sell == item)
				{
					tex = Globals.LoadResource("menus/selected") as Texture;
					Rect rcPos = new Rect(rcItem.x+offset, rcItem.y+offset, 20, 20);
					GUI.DrawTexture(rcPos, tex);
				}
			}
		}
		
		/// <summary>
		/// Sell popup: a choose box that opens the card grid, the chosen card's name, a price
		/// field, and OK/Cancel. OK does nothing without a card and refuses Tools cards with a
		/// message. Otherwise it lists the card at sellPrice, clears the choice and price, and pops
		/// back to the shop. Cancel and the popup's own cancel both discard the choice.
		/// </summary>
		private void OnShowSellCard(int id)
		{
			Rect rcSell = new Rect(Screen.width*0.2f, Screen.height*0.1f,
			                       Screen.width*0.6f, Screen.height*0.6f);
			Rect rcPopWin;
			
			XGUI.DialogResult result = XGUI.PopupWindow(rcSell, "Sell", out rcPopWin);
			if (result == XGUI.DialogResult.Cancel)
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
				selectedCard4Sell = null;
			}
			
			// Choose Card
			Rect rcCard = new Rect(rcPopWin.width*0.05f, rcPopWin.height*0.1f, rcPopWin.width*0.25f, rcPopWin.height*0.55f);
			Texture tex = Globals.LoadResource("menus/choosebox") as Texture;
			if (XGUI.Button(rcCard, tex))
			{
				this.stackWindow.Push(this.idSubWindow);
				idSubWindow = SubWindowType.ShopChooseSellCard;
			}
			
			if (this.selectedCard4Sell != null)
			{
				CardOnSale.drawCardSimple(this.selectedCard4Sell, rcCard, true);
			}
			
			Rect rcText = new Rect(rcCard.x + rcCard.width + offset*2, rcCard.y, rcPopWin.width * 0.2f, 30);
			XGUI.Label(rcText, Globals.locHelper.ToLoc("CardName")+": ", TextAlignment.Left, 16, Color.black);
			
			Rect rcInput = new Rect(rcText.x + rcText.width + offset, rcText.y, rcPopWin.width * 0.35f, rcText.height);
			string cardName = this.selectedCard4Sell != null ? this.selectedCard4Sell.name : Globals.locHelper.ToLoc("Empty");
			XGUI.Label(rcInput, cardName, TextAlignment.Left, 16, Color.black);
			
			Rect rcText1 = new Rect(rcText.x, rcText.y+rcText.height, rcText.width, rcText.height);
			XGUI.Label(rcText1, Globals.locHelper.ToLoc("SellPrice")+": ", TextAlignment.Left, 16, Color.black);
			
			rcInput.y += rcInput.height;
			string priceBuffer = sellPrice.ToString();
			priceBuffer = GUI.TextField(rcInput, priceBuffer);
			// Parsed every frame; text that is not a number sets the price to 0.
			int.TryParse(priceBuffer, out sellPrice);
			
			// OK, Cancel
			float height = rcPopWin.height*0.25f;
			float width = height*2.1f;
			Rect rcOK = new Rect(rcCard.x, rcPopWin.y+rcPopWin.height-offset-height,
			                     width, height);
			tex = Globals.LoadResource("menus/ok") as Texture;
			if (XGUI.Button(rcOK, tex))
			{
				if (this.selectedCard4Sell != null)
				{
					if (this.selectedCard4Sell.cardType == CardType.Tools)
					{
						MessageBox.Show(Globals.locHelper.ToLoc("NotSellTool"));
					}
					else{
						Globals.Me.SellCard(this.selectedCard4Sell, sellPrice);
						selectedCard4Sell = null;
						sellPrice = 0;
						idSubWindow = (SubWindowType)stackWindow.Pop();
					}
				}
			}

			Rect rcCancel = new Rect(rcPopWin.width*0.95f-width, rcOK.y, 
			                         rcOK.width, rcOK.height);
			tex = Globals.LoadResource("menus/cancel") as Texture;
			if (XGUI.Button(rcCancel, tex))
			{
				this.idSubWindow = (SubWindowType)stackWindow.Pop();
				this.selectedCard4Sell = null;
			}
			
			XGUI.EndPopupWindow();
		}
		
		/// <summary>
		/// The player's own listings, four per page in a 2x2 grid (index = j*2 + i + page*4), with
		/// empty slots padded. Up works above page 0; Down works while (page+1)*4 is below the
		/// listing count. For example, five listings give page 0 with Down enabled and page 1 with
		/// one card and three empty slots.
		/// </summary>
		private void OnShowMyShop(int id)
		{
			Rect rcShop = new Rect(Screen.width*0.1f, Screen.height*0.1f,
			                       Screen.width*0.8f, Screen.height*0.8f);
			Rect rcPopWin;
			XGUI.DialogResult result = XGUI.PopupWindow(rcShop, "MyShop", out rcPopWin);
			if (result == XGUI.DialogResult.Cancel)
			{
				this.idSubWindow = (SubWindowType)stackWindow.Pop();
			}
			
			Rect rcText = new Rect(offset, offset, rcShop.width*0.25f, 25);
			XGUI.Label(rcText, Globals.locHelper.ToLoc("ItemsOnSale")+": "+Globals.Me.CardsOnSale.Count, 
			           TextAlignment.Left, 15, Color.black);
			
			Rect rcList = new Rect(offset*2, rcText.y+rcText.height+offset, 
			                       rcPopWin.width*0.85f - 4*offset, 
			                       rcPopWin.height-rcText.height-3*offset);
			for(int j = 0; j < 2; j++)
			{
				for(int i = 0; i < 2; i++)
				{
					int index = j*2+i+currentPageMyShop*4;
					Rect rcItemBg = new Rect(rcList.x+i*rcList.width*0.5f, 
					                         rcList.y+j*rcList.height*0.5f,
					                         rcList.width*0.5f, rcList.height*0.5f);
					if (index < Globals.Me.CardsOnSale.Count)
					{
						CardOnSale cos = Globals.Me.CardsOnSale[index] as CardOnSale;
						drawSaleItem(rcItemBg, cos);
					}
					else{
						drawEmptyItem(rcItemBg);
					}
				}
			}
			
			// Page UpDown
			Rect rcPageUpDown = new Rect(rcList.x+rcList.width, rcList.y, 
			                             rcShop.width*0.1f, rcList.height/4);
			Texture tex = Globals.LoadResource("menus/up"+ (currentPageMyShop==0 ? "no":"")) as Texture;
			if (XGUI.Button(rcPageUpDown, tex) && currentPageMyShop > 0)
			{
				currentPageMyShop--;
			}
			
			rcPageUpDown.y += 2*rcPageUpDown.height;
			bool bHasDown = (currentPageMyShop+1)*4 < Globals.Me.CardsOnSale.Count;
			tex = Globals.LoadResource("menus/down" + (bHasDown ? "" : "no")) as Texture;
			if (XGUI.Button(rcPageUpDown, tex) && bHasDown)
			{
				currentPageMyShop++;
			}
			
			XGUI.EndPopupWindow();

		}
		
		/// <summary>
		/// One listing: card picture, name, "$" plus price, and a take-down button that calls
		/// CancelSellCard for this card.
		/// </summary>
		private void drawSaleItem(Rect rcPos, CardOnSale c)
		{
			Rect rcCard = new Rect(rcPos.x+offset, rcPos.y+offset,
			                       (rcPos.height-2*offset)/1.24f,rcPos.height-2*offset);
			CardOnSale.drawCardSimple (c, rcCard, true);
			
			Rect rcName = new Rect(rcCard.x + rcCard.width+offset, rcCard.y, 
			                       rcPos.width-5*offset-rcCard.width, 30);
			XGUI.Label(rcName, c.name, TextAlignment.Center, 16, Color.black);
			rcName.y += rcName.height;
			XGUI.Label(rcName, "$"+c.price, TextAlignment.Center, 14, Color.black);
			
			// Down
			float height = rcName.width/2.9f;
			Rect rcDown = new Rect(rcName.x, rcCard.y+rcCard.height-height, 
			                       rcName.width, height);
			Texture tex = Globals.LoadResource("menus/xiajia") as Texture;
			if (XGUI.Button(rcDown, tex))
			{
				Globals.Me.CancelSellCard(c);
			}
		}
		
		/// <summary>
		/// Placeholder slot laid out like drawSaleItem, with "(Empty)" and "$0".
		/// </summary>
		private void drawEmptyItem(Rect rcPos)
		{
			Rect rcCard = new Rect(rcPos.x+offset, rcPos.y+offset,
			                       (rcPos.height-2*offset)/1.24f,rcPos.height-2*offset);
			Texture tex = Globals.LoadResource("menus/choosebox") as Texture;
			GUI.DrawTexture(rcCard, tex);
			
			Rect rcName = new Rect(rcCard.x + rcCard.width+offset, rcCard.y, 
			                       rcPos.width-5*offset-rcCard.width, 30);
			XGUI.Label(rcName, "("+Globals.locHelper.ToLoc("Empty")+")", TextAlignment.Center, 16, Color.black);
			rcName.y += rcName.height;
			XGUI.Label(rcName, "$0", TextAlignment.Center, 14, Color.black);
			
			float height = rcName.width/2.9f;
			Rect rcDown = new Rect(rcName.x, rcCard.y+rcCard.height-height, 
			                       rcName.width, height);
			tex = Globals.LoadResource("menus/xiajia") as Texture;
			if (XGUI.Button(rcDown, tex))
			{
			}
		}

		/// <summary>
		/// One hero row for the select popup. A row is marked selected by reference against
		/// selectedHero4Single in single mode, or by membership in selectedHeros4Multple otherwise.
		/// The portrait opens HeroInfo after pushing the current screen. Name, level, rank stars
		/// and the hero's troop name and count are drawn inside a group. The whole row is also a
		/// button, drawn after the group, and its click is returned.
		/// </summary>
		private bool drawHeroTroopItem(Rect rcCardItem, Hero h, bool bSingle)
		{
			bool bSelected = false;
			if (bSingle == true)
			{
				bSelected = this.selectedHero4Single == h;
			}
			else{
				if (this.selectedHeros4Multple != null)
				{
					bSelected = this.selectedHeros4Multple.Contains(h);
				}
			}
			GUI.Box (rcCardItem, string.Empty);
			GUI.BeginGroup (rcCardItem);
			Rect rcPic = new Rect(offset, offset/2, rcCardItem.height/1, rcCardItem.height - offset);
			Texture tex = Globals.LoadResource (h.iconPic) as Texture;
			if (XGUI.Button(rcPic, tex))
			{
				stackWindow.Push(idSubWindow);
				idSubWindow = SubWindowType.HeroInfo;
			}
			
			// selected tick
			Rect rcStars = new Rect(offset, rcPic.height-rcPic.width/3 - offset/2, 
			                         rcPic.width-offset, rcPic.width/3);

			if (bSelected)
			{
				Rect rcSelected = new Rect(rcCardItem.width-30-offset, rcCardItem.height/2, 
				                           Screen.height*0.0625f, Screen.height*0.0625f);
				Texture tex1 = Globals.LoadResource ("xgui/selected") as Texture;
				GUI.DrawTexture(rcSelected, tex1);
			}

			Rect rcName = new Rect(rcPic.x + rcPic.width + offset*2, offset, 
			                       Screen.width*0.25f, Screen.height*0.052f);
			XGUI.Label (rcName, Globals.locHelper.ToLoc("Name")+":  " + h.name, TextAlignment.Left, Globals.MFont, Color.white);
			Rect rcLevel = new Rect(rcName.x + rcName.width, rcName.y, 
			                        rcCardItem.width - rcPic.width - rcName.width - 4*offset, rcName.height);
			XGUI.Label(rcLevel, Globals.locHelper.ToLoc("Level")+":  " + h.level, TextAlignment.Left, Globals.MFont, Color.white);

			Rect rcTitle = new Rect(rcName.x, rcName.y+rcName.height, Screen.width*0.07f,
			                        Screen.height*0.052f);
			XGUI.Label (rcTitle, Globals.locHelper.ToLoc("CardRank")+":  ", TextAlignment.Left, Globals.MFont, Color.white);
			  
			rcStars = new Rect(rcTitle.x + rcTitle.width, rcTitle.y, 
			                            Screen.height*0.042f*5, Screen.height*0.042f);
			XGUI.Stars (rcStars, h.rank);

			Rect rcTroop = new Rect(rcLevel.x, rcStars.y, rcLevel.width, rcTitle.height);
			Monster troop = h.Troop;
			XGUI.Label (rcTroop, troop.name + ":  " + troop.num, TextAlignment.Left, Globals.MFont, Color.white);

			GUI.EndGroup ();

			if(XGUI.Button(rcCardItem))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Hero picker popup in single or multi mode. Cancel clears the single choice and pops. OK
		/// with a single choice peeks before popping, so it reads this popup's own id, and sets the
		/// main hero when that id is SelectMainHero. It then computes recruitFood and pops. OK with
		/// no single choice leaves the popup open. Candidates fill rows a third of the popup high,
		/// at least three of them, padded with blank boxes.
		/// </summary>
		protected void drawPopWin4SelectHero(bool bChooseSingle, string title)
		{
			//disable Combat Finger to avoid overlap.
			Globals.fingerCode = TaskTipFinger.END;	

			Rect rcPopWin;
			Rect rcWin = new Rect(Screen.width*0.1f,Screen.height*0.1f, 
			                      Screen.width*0.8f,Screen.height*0.8f);
			XGUI.DialogResult result = XGUI.PopupWindow(rcWin, title, XGUI.DialogStyle.OKCancel, out rcPopWin);
			if (result == XGUI.DialogResult.Cancel)
			{
				this.selectedHero4Single = null;
				stackPopup.Pop ();
			}
			if (result == XGUI.DialogResult.OK && this.selectedHero4Single != null)
			{
				SubWindowType sw = (SubWindowType)stackPopup.Peek();
				if (sw == SubWindowType.SelectMainHero)
				{
					Globals.Me.SetMainHero(selectedHero4Single);
				}
				
				// Food still missing, capped at crystal held. For example, maxFoodNum 100 and food
				// 30 give 70, which 50 crystal caps to 50.
				recruitFood = selectedHero4Single.maxFoodNum - selectedHero4Single.food;
				if (recruitFood >= Globals.Me.AllResources.crystal)
				{
					recruitFood = Globals.Me.AllResources.crystal;
				}
				
				stackPopup.Pop();
			}
			
			// Show Candidates
			float height = rcPopWin.height/3;
			float width = rcPopWin.width/6;
			
			int max = this.candidateHeros.Length < 3 ? 3 : this.candidateHeros.Length;
			Rect rcContents = new Rect(0, 0, rcPopWin.width, rcPopWin.height);
			Rect rcListArea = new Rect(rcContents.x, rcContents.y,
			                           rcContents.width*0.9f, height*max);
			scrollSelectHeros = GUI.BeginScrollView(rcContents, scrollSelectHeros, rcListArea, false, true);
			
			Rect rcCardItem = new Rect(rcContents.x+offset*2, rcContents.y+offset, 
			                           rcListArea.width, height-2*offset);
			
			for(int i = 0; i < max; i++)
			{
				if (i < this.candidateHeros.Length)
				{
					Hero item = (Hero)this.candidateHeros[i];
					bool bClicked = drawHeroTroopItem (rcCardItem, item, bChooseSingle);
					if (bClicked)
					{
						if (bChooseSingle == true)
						{
							this.selectedHero4Single = item;
						}
						else{
							// In multi mode a click toggles the hero in or out of the selection
							// list.
							bool bAlreadySelected = selectedHeros4Multple.Contains(item);
							if (bAlreadySelected == true)
							{
								selectedHeros4Multple.Remove(item);
							}
							else{
								selectedHeros4Multple.Add(item);
							}
						}
					}
					// The RecruitTroop pointer is drawn on the first row only while no hero is
					// chosen, and after a choice it moves to the OK position drawn below.
					if (i==0 && selectedHero4Single == null)
					{
						NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampSelectHero, rcCardItem);
					}
				}
				else{
					GUI.Box(rcCardItem, string.Empty);
				}
				
				rcCardItem.y += rcCardItem.height + offset;
			}
			
			GUI.EndScrollView ();
			XGUI.EndPopupWindow ();

			if (selectedHero4Single!=null)
			{
				// Fixed fractions of the popup rect where its OK button sits; this pointer is
				// drawn after EndPopupWindow, in screen coordinates.
				Rect rcOk = new Rect(rcWin.x + rcWin.width*0.12f,
				                     rcWin.y + rcWin.height*0.78f,
				                     rcWin.width*0.28f,
				                     rcWin.height*0.13f);
				NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampOK, rcOk);
			}
		}
		
		/// <summary>
		/// Header with the player's portrait as a button, level, owner name, and nobility label
		/// (localization key "Nobility" plus the nobility value). It returns whether the portrait
		/// was clicked and leaves the response to the caller.
		/// </summary>
		protected bool drawTopMenuBar()
		{
			Rect rcPlayer = new Rect(Screen.width * 0.05f, Screen.height*0.01f, 
			                         Screen.width * 0.08f, Screen.height*0.14f);
			Texture tex = Globals.LoadResource (Globals.Me.PlayerHero.iconPic) as Texture;
			bool bClickedPlayer = XGUI.Button(rcPlayer, tex);
			Rect rcLevel = new Rect(Screen.width*0.01f, Screen.height*0.01f, 
			                        Screen.width * 0.04f, Screen.width*0.04f);
			XGUI.Label (rcLevel, Globals.Me.Level.ToString(), TextAlignment.Center,Globals.SFont, Color.white);
			
			Rect rcName = new Rect(Screen.width*0.12f, Screen.height*0.01f, 
			                       Screen.width*0.12f, Screen.height*0.03125f);
			Rect rcNobility = new Rect(Screen.width*0.13f, rcName.y+rcName.height, 
			                           Screen.width*0.08f, rcName.height);
			XGUI.Label (rcName, Globals.Me.PlayerHero.ownerName, TextAlignment.Left, Globals.SFont, Color.white);
			XGUI.Label(rcNobility, Globals.locHelper.ToLoc("Nobility"+Globals.Me.nobility), TextAlignment.Center, Globals.SFont, Color.white);

			return bClickedPlayer;
		}
		
		/// <summary>
		/// Hero detail popup. Cancel pops it and, if a hero merge was flagged and MergeHero is not
		/// complete, shows that award once. The ClientCombatHero wrapper is rebuilt when missing or
		/// when its Id differs from the hero's id; in that frame no details are drawn, and they
		/// appear from the next frame.
		/// </summary>
		protected virtual void drawPopWin4HeroInfo()
		{
			//disable Combat Finger to avoid overlap.
			Globals.fingerCode = TaskTipFinger.END;	

			if (this.selectedHero4Info == null)
			{
				return;
			}

			Rect rcWin = new Rect(Screen.width * 0.1f, Screen.height *0.1f, 
			                      Screen.height*0.8f, Screen.height*0.85f);
			// rcWin is passed as the out rect, so from here on it is the popup's content rect.
			XGUI.DialogResult result = XGUI.PopupWindow(rcWin, "heros", out rcWin);
			if (result == XGUI.DialogResult.Cancel)
			{
				this.stackPopup.Pop();
				if (bMergeHeroDone == true && Globals.Me.IsTaskCompleted (TaskName.MergeHero) == false)
				{
					MessageBox.ShowTaskAward(TaskName.MergeHero);
					bMergeHeroDone = false;
				}
			}
			
			Hero h = this.selectedHero4Info;
			if (this.selectedCCH == null ||this.selectedCCH.Id != h.id)
			{
				this.selectedCCH = new ClientCombatHero(h);
			}
			else{
				this.selectedCCH.UI_DrawHeroDetails(rcWin);
			}
			
			XGUI.EndPopupWindow();
		}
		
		/// <summary>
		/// Defend screen's hero list, rows a third of the area high. The content is sized for every
		/// hero, but the player's own hero is skipped and idx counts drawn rows only. Clicking a
		/// row makes that hero the single choice. The DefendFortified pointer is drawn on each row
		/// that is neither the active city's defender nor selected, while that task is incomplete.
		/// </summary>
		private void drawDefendHeroList(Rect rcHeroList)
		{
			int max = Globals.Me.hashHeros.Count;
			float width = rcHeroList.width*0.9f;
			float height = rcHeroList.height/3;
			Rect rcListArea = new Rect(rcHeroList.x+rcHeroList.width*0.05f, rcHeroList.y, 
			                           width, height*max);
			scrollSelectHeros = XGUI.BeginScrollView(rcHeroList, scrollSelectHeros, rcListArea);
			
			int idx = 0;
			foreach(DictionaryEntry kvp in Globals.Me.hashHeros)
			{
				Hero h = (Hero)kvp.Value;
				if (h.bPlayer == true)
				{
					continue;
				}
				Rect rcCard = new Rect(0, height*idx, width, height);
				if(ClientCombatHero.UI_DrawHeroSimple(h, rcCard, true))
				{
					this.selectedHero4Single = h;
				}
				if (this.selectedHero4Single == h)
				{
					Texture tex = Globals.LoadResource ("menus/selected")  as Texture;
					GUI.DrawTexture(new Rect(rcCard.x, rcCard.y,20, 20), tex);
				}
				if (Globals.Me.ActiveCity.GetDefendHero() != h && this.selectedHero4Single != h && Globals.Me.IsTaskCompleted(TaskName.DefendFortified) == false)
				{
					NewerWizard.DrawTaskFinger(TaskName.DefendFortified, TaskTipFinger.WallHeroDefend, rcCard);
				}
				idx++;
			}
			
			XGUI.EndScrollView();
		}
		
		/// <summary>
		/// City list for defending, rows a sixth of the area high. The active city comes first,
		/// then every city in hashMapCities under its lock, so the content holds the city count
		/// plus one.
		/// </summary>
		private void drawDefendCityList(Rect rcCityList)
		{
			int max = Globals.Me.hashMapCities.Count + 1;
			float width = rcCityList.width*0.9f;
			float height = rcCityList.height/6;
			Rect rcListArea = new Rect(rcCityList.x+rcCityList.width*0.05f, rcCityList.y, width, height*max);
			scrollCityList = XGUI.BeginScrollView(rcCityList, scrollCityList, rcListArea);
			
			int idx = 0;
			Rect rcBar = new Rect(0, height*idx, width, height);
			drawDefendCity(rcBar, Globals.Me.ActiveCity);
			idx++;

			lock (Globals.Me.hashMapCities.SyncRoot)
			{
				foreach(DictionaryEntry kvp in Globals.Me.hashMapCities)
				{
					GameCity gc = (GameCity)kvp.Value;
					rcBar = new Rect(0, height*idx, width, height);
					drawDefendCity(rcBar, gc);
					
					idx++;
				}
			}
			
			XGUI.EndScrollView ();
		}
		
		/// <summary>
		/// One city bar. The background is drawn and also used as the button image. The defender's
		/// small portrait is shown when there is one, and a tick marks the city chosen for defence.
		/// A click makes this city the defence target; the method returns the click.
		/// </summary>
		private bool drawDefendCity(Rect rcBar, GameCity gc)
		{
			bool bClicked;
			Texture tex = Globals.LoadResource("menus/defendcitybg") as Texture;
			GUI.DrawTexture(rcBar, tex);
			bClicked = XGUI.Button(rcBar, tex);
			
			Rect rcIcon = new Rect(rcBar.x + rcBar.width*0.025f, rcBar.y + rcBar.height*0.13f, rcBar.height*0.72f,  
			                       rcBar.height*0.72f);
			Hero defenceHero = gc.GetDefendHero();
			if (defenceHero != null)
			{
				ClientCombatHero.UI_DrawHeroSimple(defenceHero, rcIcon, false);
			}
			
			Rect rcText = new Rect(rcIcon.x + rcIcon.width + offset, rcIcon.y, rcBar.width - rcIcon.width, rcIcon.height);
			XGUI.Label(rcText, gc.name, TextAlignment.Left, Globals.SFont, Color.yellow);
			
			if (selectedCity4Defend == gc)
			{
				Rect rcFlag = new Rect(rcBar.x+rcBar.width-30, rcBar.y, 20, 20);
				Texture tex1 = Globals.LoadResource("menus/selected") as Texture;
				GUI.DrawTexture(rcFlag, tex1);
			}

			if (bClicked == true)
			{
				selectedCity4Defend = gc;
			}

			return bClicked;
		}

		/// <summary>
		/// Middle column of the defend screen, drawn only for a chosen hero: portrait, name, level,
		/// troop and number, then three slots for the cities this hero defends, in the order
		/// DefendingCity returns them. Each slot is 30% of the width with 5% gaps.
		/// </summary>
		private void drawDefendHeroInfo(Rect rcDefendRgn, Hero h)
		{
			if (h == null)
			{
				return;
			}
			Rect rcIcon = new Rect(rcDefendRgn.x + offset, rcDefendRgn.y + offset, rcDefendRgn.width*0.3f,
			                       rcDefendRgn.height*0.4f);
			ClientCombatHero.UI_DrawHeroSimple(h, rcIcon, true);
			Rect rcName = new Rect(rcIcon.x + rcIcon.width + offset, rcIcon.y, rcDefendRgn.width*0.6f, 
			                       rcIcon.height*0.25f);
			XGUI.Label(rcName, h.name, TextAlignment.Left,Globals.MFont, Color.black);
			
			Rect rcLevel = new Rect(rcName.x, rcName.y + rcName.height, rcName.width, rcName.height);
			XGUI.Label(rcLevel, Globals.locHelper.ToLoc("Level")+": " + h.level, 
			           TextAlignment.Left,Globals.MFont, Color.black);
			
			Rect rcTroop = new Rect(rcLevel.x, rcLevel.y + rcLevel.height, rcLevel.width, rcLevel.height);
			XGUI.Label(rcTroop, Globals.locHelper.ToLoc("Troop") + ": " + h.Troop.name, 
			           TextAlignment.Left,Globals.MFont, Color.black);

			rcTroop.y += rcTroop.height;
			XGUI.Label(rcTroop, Globals.locHelper.ToLoc("Number")+": " + h.Troop.num, 
			           TextAlignment.Left,Globals.MFont, Color.black);
			
			Rect rcDefend = new Rect(rcDefendRgn.x + offset, rcTroop.y + rcTroop.height, 
			                         rcDefendRgn.width - 2*offset, rcDefendRgn.height*0.1f);
			XGUI.Label (rcDefend, Globals.locHelper.ToLoc("DefendCity"), TextAlignment.Center,
			            Globals.SFont, Color.black);
			Rect rcSep = new Rect(rcDefend.x, rcDefend.y+rcDefend.height, rcDefend.width, offset/2);
			XGUI.Line(rcSep);
			
			ArrayList cities = Globals.Me.DefendingCity(h);
			GameCity gc;
			Rect rcCityDefend = new Rect(rcSep.x, rcSep.y + rcSep.height, 
			                             rcSep.width*0.3f, rcDefendRgn.height*0.35f);
			
			// First city
			if (cities.Count > 0)
			{
				gc = (GameCity)cities[0];
			}
			else {
				gc = null;
			}
			drawHeroDefendCityInfo(rcCityDefend, gc, 1);
			rcCityDefend.x += rcCityDefend.width + rcSep.width*0.05f;
			
			// Second city
			if (cities.Count > 1)
			{
				gc = (GameCity)cities[1];
			}
			else {
				gc = null;
			}
			drawHeroDefendCityInfo(rcCityDefend, gc, 2);
			rcCityDefend.x += rcCityDefend.width + rcSep.width*0.05f;
			
			// Third city
			if (cities.Count > 2)
			{
				gc = (GameCity)cities[2];
			}
			else {
				gc = null;
			}
			drawHeroDefendCityInfo(rcCityDefend, gc, 3);
		}
		
		/// <summary>
		/// One defence slot. Slot 2 is labelled as locked below level 6 and slot 3 below level 12.
		/// A slot holding a city shows it with an Undefend button that clears that city's defender,
		/// even when the slot is locked. An empty locked slot shows the lock image. An empty open
		/// slot offers Defend, which assigns the chosen hero to the chosen city, or asks for a city
		/// when none is chosen.
		/// </summary>
		private void drawHeroDefendCityInfo(Rect rcPos, GameCity gc, int no)
		{
			string szUnlock = string.Empty;
			if (no == 2 && Globals.Me.Level < 6)
			{
				szUnlock = Globals.locHelper.ToLoc("Level6Unlock");
			}
			if (no == 3 && Globals.Me.Level < 12)
			{
				szUnlock = Globals.locHelper.ToLoc("Level12Unlock");
			}
			
			Rect rcText = new Rect(rcPos.x, rcPos.y, rcPos.width, 20);
			XGUI.Label(rcText, no.ToString()+"."+szUnlock, TextAlignment.Left, 
			           Globals.SFont, Color.black);
			
			if (gc != null)
			{
				Texture tex = Globals.LoadResource("menus/city") as Texture;
				Rect rcFlag = new Rect(rcPos.x+rcPos.width*0.25f, rcText.y, 
				                       rcPos.width*0.5f, rcPos.height*0.5f);
				GUI.DrawTexture(rcFlag, tex, ScaleMode.ScaleToFit);
				
				Rect rcCityName = new Rect(rcPos.x, rcFlag.y+rcFlag.height, 
				                           rcPos.width, rcPos.height*0.2f);
				XGUI.Label (rcCityName, gc.name, TextAlignment.Center,
				            Globals.SFont, Color.black);
				
				Rect rcUndefend = new Rect(rcPos.x+rcPos.width*0.1f, rcCityName.y+rcCityName.height+offset/2, 
				                           rcPos.width*0.8f, rcPos.height*0.3f);
				if(XGUI.DefaultButton2(rcUndefend, Globals.locHelper.ToLoc("Undefend")))
				{
					gc.UpdateDefendingHero (null);
				}
			}
			else if (szUnlock != string.Empty)
			{
				Texture tex = Globals.LoadResource("menus/unlock") as Texture;
				Rect rcFlag = new Rect(rcPos.x+rcPos.width*0.1f, rcText.y + rcText.height, 
				                       rcPos.width*0.8f, rcPos.height*0.8f);
				GUI.DrawTexture(rcFlag, tex, ScaleMode.ScaleToFit);
			}
			else{
				Rect rcDefend = new Rect(rcPos.x + rcPos.width*0.1f, rcPos.y + rcPos.height*0.3f, 
				                         rcPos.width*0.8f, rcPos.height*0.3f);
				if(XGUI.DefaultButton2(rcDefend, Globals.locHelper.ToLoc("Defend")))
				{
					if (selectedCity4Defend != null)
					{
						selectedCity4Defend.UpdateDefendingHero (this.selectedHero4Single);
						if (Globals.Me.IsTaskCompleted(TaskName.DefendCity) == false)
						{
							Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.DefendCity, TaskTipFinger.WallHeroDefendOK);
							MessageBox.ShowTaskAward(TaskName.DefendCity);
						}
						
						// The DefendFortified award needs more than two heroes, a detail city with
						// id -1, and the task still open.
						if( Globals.Me.hashHeros.Count > 2 && detail.id == -1 && Globals.Me.IsTaskCompleted(TaskName.DefendFortified) == false)
						{
							Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.DefendFortified, TaskTipFinger.WallHeroDefendOK);
							MessageBox.ShowTaskAward(TaskName.DefendFortified);
						}
					}
					else
					{
						MessageBox.Show(Globals.locHelper.ToLoc("SelectCity4Defend"));
					}
				}
				// The pointer on the Defend button is for DefendCity when the detail city's id is
				// not -1, and for DefendFortified when it is.
				if (detail.id != -1)
				{
					NewerWizard.DrawTaskFinger(TaskName.DefendCity, TaskTipFinger.WallHeroDefendOK, rcDefend);
				}
				else{
					NewerWizard.DrawTaskFinger(TaskName.DefendFortified, TaskTipFinger.WallHeroDefendOK, rcDefend);
				}
			}
		}
		
		/// <summary>
		/// Change-defend screen in three columns inside one group: hero list on the left 15%,
		/// defence info from 20% to 72%, and city list on the right 22%, each with a header, over a
		/// shared line and background. Close is centred below using the standard button size.
		/// </summary>
		protected void drawSubWin4ChangeDefend()
		{
			Rect rcScene = new Rect(0, 0, Screen.width, Screen.height);
			XGUI.Window2(Globals.locHelper.ToLoc("ChangeDefend"));
			
			Rect rcOuter = new Rect(rcScene.width*0.05f, rcScene.height*0.17f,
			                        rcScene.width*0.9f, rcScene.height*0.7f);
			GUI.BeginGroup(rcOuter);
			
			// Header
			Rect rcHeroList = new Rect(0, 0, rcOuter.width*0.15f, 
			                           rcOuter.height*0.08f);
			XGUI.Label(rcHeroList, Globals.locHelper.ToLoc("HeroList"), TextAlignment.Center,
			           Globals.MFont, Color.black);
			
			Rect rcDefendRgn = new Rect(rcOuter.width*0.2f, 0,
			                            rcOuter.width*0.52f, rcHeroList.height);
			XGUI.Label (rcDefendRgn, Globals.locHelper.ToLoc("DefendInfo"), TextAlignment.Center,
			            Globals.MFont, Color.black);
			
			float width = rcOuter.width*0.22f;
			Rect rcCityList = new Rect(rcOuter.width-width, 0, 
			                           width, rcHeroList.height);
			XGUI.Label (rcCityList, Globals.locHelper.ToLoc("CityLists"), TextAlignment.Center,
			            Globals.MFont, Color.black);
			
			Rect rcSep = new Rect(0, rcHeroList.y+rcHeroList.height, 
			                      rcOuter.width, offset/2);
			XGUI.Line(rcSep);
			
			Rect rcContent = new Rect(0, rcSep.y+rcSep.height, rcOuter.width, 
			                          rcOuter.height-rcSep.height - rcHeroList.height);
			Texture background = Globals.LoadResource ("menus/defendbg") as Texture;
			GUI.DrawTexture(rcContent, background);
			
			Rect rcHeroList1 = new Rect(rcHeroList.x, rcContent.y, rcHeroList.width, rcContent.height);
			drawDefendHeroList(rcHeroList1);
			
			// Defend Hero Info
			Rect rcDefend = new Rect(rcDefendRgn.x,
			                         rcContent.y + rcContent.height*0.02f, 
			                         rcDefendRgn.width, rcContent.height*0.95f);
			drawDefendHeroInfo(rcDefend, this.selectedHero4Single);
			
			// Citites
			Rect rcCityList1 = new Rect(rcCityList.x, rcContent.y, 
			                            rcCityList.width, rcContent.height);
			drawDefendCityList(rcCityList1);
			
			GUI.EndGroup();
			
			Rect rcClose = new Rect(rcScene.width*0.5f-buttonWidth*0.5f, 
			                        rcScene.height*0.9f, buttonWidth, buttonHeight);
			if (XGUI.DefaultButton(rcClose, Globals.locHelper.ToLoc("Close")))
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}
		
		/// <summary>
		/// Manage-city list, three bars per page over the active city followed by the map cities.
		/// totalPage is count/3 + 1. For example, four map cities plus the active city make five,
		/// giving two pages; page 1 shows indices 3 and 4 and leaves the third bar empty. Below are
		/// ProduceAll, CompleteAll and Return.
		/// </summary>
		protected void drawSubWindow4ManageCity()
		{
			Rect rcScene = new Rect(0, 0, Screen.width, Screen.height);
			XGUI.Window2(Globals.locHelper.ToLoc("ManageCity"));
			
			Rect rcOuter = new Rect(rcScene.width*0.05f, rcScene.height*0.17f,
			                        rcScene.width*0.9f, rcScene.height*0.7f);
			
			// Paging
			Rect rcPaging = new Rect(rcOuter.x, rcOuter.y,
			                         rcOuter.width, rcOuter.height*0.07f);
			int totalPage = Globals.Me.hashMapCities.Count/3+1;
			string szInfo = string.Format(Globals.locHelper.ToLoc("CityList"), currentPageManageCity+1, 
			                              totalPage);
			XGUI.Label(rcPaging, szInfo, TextAlignment.Center,
			           Globals.MFont, Color.black);
			
			Rect rcPrevPage = new Rect(rcOuter.x, rcScene.height*0.15f, 2.5f*rcScene.height*0.07f, rcScene.height*0.07f);
			if (XGUI.DefaultButton(rcPrevPage, Globals.locHelper.ToLoc("Last"), 
			                       currentPageManageCity > 0 ? Color.yellow : Color.grey))
			{
				if (currentPageManageCity > 0)
				{
					this.currentPageManageCity--;
				}
			}
			
			Rect rcNextPage = new Rect(rcOuter.x+rcOuter.width-rcPrevPage.width, rcPrevPage.y, 
			                           rcPrevPage.width, rcPrevPage.height);
			if (XGUI.DefaultButton(rcNextPage, Globals.locHelper.ToLoc("Next"),
			                       (currentPageManageCity+1) < totalPage ? Color.yellow : Color.grey))
			{
				if ((currentPageManageCity+1) < totalPage)
				{
					this.currentPageManageCity++;
				}
			}
			
			Rect rcSep = new Rect(rcOuter.x, rcPaging.y+rcPaging.height, 
			                      rcOuter.width, offset/2);
			XGUI.Line(rcSep);
			
			Rect rcContent = new Rect(rcOuter.x, rcSep.y+rcSep.height+offset, rcSep.width, 
			                          rcOuter.height-rcSep.height - rcPaging.height-2*offset);
			GUI.BeginGroup(rcContent);
			for(int i = 0; i < 3; i++)
			{
				Rect rcItem = new Rect(0, i*rcContent.height/3, 
				                       rcContent.width, rcContent.height/3);
				Rect rcBar = new Rect(rcItem.x+rcItem.width*0.05f, rcItem.y+rcItem.height*0.05f,
				                      rcItem.width*0.9f, rcItem.height*0.95f);
				
				Texture background = Globals.LoadResource("menus/itembar") as Texture;
				GUI.DrawTexture(rcBar, background);
				
				GameCity gc = null;
				// Index 0 is always the active city, and index n maps to the (n-1)th map city.
				int index = currentPageManageCity*3+i;
				
				// Player's City
				if (index == 0)
				{
					gc = Globals.Me.ActiveCity;
				}
				else{
					// Other City
					lock (Globals.Me.hashMapCities.SyncRoot)
					{
						// The values are copied to an array under the lock on each bar and frame,
						// so the position of a city follows the table's enumeration order.
						GameCity[] cities = new GameCity[Globals.Me.hashMapCities.Count];
						Globals.Me.hashMapCities.Values.CopyTo (cities, 0);
						if (index-1 < cities.Length)
						{
							gc = cities[index-1];
						}
					}
				}
				
				drawCityInManageBar (rcBar, gc);
			}
			GUI.EndGroup ();
			
			Rect rcProduceAll = new Rect(rcOuter.x, rcScene.height - buttonHeight,
			                             buttonWidth, buttonHeight);
			if (XGUI.DefaultButton(rcProduceAll, Globals.locHelper.ToLoc("ProduceAll")) == true)
			{
				stackPopup.Push(SubWindowType.ProduceAll);
				// The produce-all popup works in percent, so recruitNum starts at the highest
				// affordable percentage.
				this.recruitNum = (int)this.GetMaxRecruitAll();
			}
			NewerWizard.DrawTaskFinger(TaskName.ProduceTroopAll, TaskTipFinger.TroopCampProduce, rcProduceAll);
			
			Rect rcCompleteAll = new Rect((rcScene.width - buttonWidth)*0.5f, rcProduceAll.y, 
			                              buttonWidth, buttonHeight);
			
			// Finishes production in every city whose run is done, the active city first,
			// recruiting each city's ProduceNum.
			if (XGUI.DefaultButton(rcCompleteAll, Globals.locHelper.ToLoc("CompleteAll")))
			{
				if (Globals.Me.ActiveCity.IsProduceDone)
				{
					Globals.Me.ActiveCity.RecruitTroops (Globals.Me.ActiveCity.ProduceNum);
                }
				lock (Globals.Me.hashMapCities.SyncRoot)
				{
					foreach(DictionaryEntry kvp in Globals.Me.hashMapCities)
					{
						GameCity gc = (GameCity)kvp.Value;
						if (gc.IsProduceDone)
						{
							gc.RecruitTroops(gc.ProduceNum);
						}
					}
				}
			}
			
			Rect rcReturn = new Rect(rcContent.x+rcContent.width-buttonWidth, rcProduceAll.y, 
			                         buttonWidth, buttonHeight);
			if (XGUI.DefaultButton(rcReturn, Globals.locHelper.ToLoc("Return")) == true)
			{
				idSubWindow = (SubWindowType)stackWindow.Pop();
			}
		}
		
		#region dailon login
		/// <summary>
		/// Seven check-in slots, four on the top row and three below. The slot equal to CheckInNum,
		/// while today's check-in is not yet taken, is a button that checks in and closes the
		/// popup. Later slots, or today's slot once taken, show the unavailable image; earlier
		/// slots show the claimed image. For example, CheckInNum 2 before checking in gives slots
		/// 0-1 claimed, slot 2 clickable, and slots 3-6 unavailable.
		/// </summary>
		protected void drawPopWin4DailyLogin()
		{
			Rect rcPopWin;
			Rect rcWin = new Rect(Screen.width*0.1f, Screen.height*0.15f, 
			                      Screen.width*0.8f, Screen.height*0.8f);
			XGUI.DialogResult result = XGUI.PopupWindow(rcWin, "dailycheckin", out rcPopWin);
			if (result == XGUI.DialogResult.Cancel)
			{
				stackPopup.Pop();
			}
			
			Texture tex = Globals.LoadResource("menus/checkin") as Texture;
			Rect rcTable = new Rect(rcPopWin.width*0.05f, rcPopWin.height*0.02f,
			                        rcPopWin.width*0.9f, rcPopWin.height*0.8f);
			GUI.DrawTexture(rcTable, tex);
			
			Rect[] rcPos = new Rect[7];
			rcPos[0] = new Rect(rcPopWin.width*0.064f, rcPopWin.height*0.35f, 
			                    rcPopWin.width*0.16f, rcPopWin.height*0.1f);
			rcPos[1] = new Rect(rcPopWin.width*0.30f, rcPopWin.height*0.35f, 
			                    rcPopWin.width*0.16f, rcPopWin.height*0.1f);
			rcPos[2] = new Rect(rcPopWin.width*0.55f, rcPopWin.height*0.35f, 
			                    rcPopWin.width*0.16f, rcPopWin.height*0.1f);
			rcPos[3] = new Rect(rcPopWin.width*0.78f, rcPopWin.height*0.35f, 
			                    rcPopWin.width*0.16f, rcPopWin.height*0.1f);
			rcPos[4] = new Rect(rcPopWin.width*0.17f, rcPopWin.height*0.82f, 
			                    rcPopWin.width*0.16f, rcPopWin.height*0.1f);
			rcPos[5] = new Rect(rcPopWin.width*0.425f, rcPopWin.height*0.82f, 
			                    rcPopWin.width*0.16f, rcPopWin.height*0.1f);
			rcPos[6] = new Rect(rcPopWin.width*0.68f, rcPopWin.height*0.82f, 
			                    rcPopWin.width*0.16f, rcPopWin.height*0.1f);
			
			for(int i = 0; i < 7; i++)
			{
				if(Globals.Me.CheckInNum == i && !Globals.Me.bAlreadyCheckIn)
				{
					tex = Globals.LoadResource("menus/getaward") as Texture;

					if (XGUI.Button(rcPos[i], tex))
					{
						Globals.Me.CheckIn();
						stackPopup.Pop();
                    }
                }
				else if(Globals.Me.CheckInNum < i || (Globals.Me.CheckInNum == i && Globals.Me.bAlreadyCheckIn))
				{
					tex = Globals.LoadResource("menus/getawardno") as Texture;
					GUI.DrawTexture(rcPos[i], tex);
                }
				else
				{
					tex = Globals.LoadResource("menus/gotaward") as Texture;
					GUI.DrawTexture(rcPos[i], tex);
                }
			}
			
			XGUI.EndPopupWindow();
		}

		/// <summary>
		/// Entry button that opens the check-in popup by pushing its id.
		/// </summary>
		protected void drawDailyCheckIn(Rect rcPos)
		{
			Texture tex = Globals.LoadResource("menus/checkinbtn") as Texture;
			
			if (XGUI.Button(rcPos, tex))
			{
				stackPopup.Push(SubWindowType.DailyCheckin);
			}
		}
		#endregion dailon login
		
		/// <summary>
		/// One manage-city bar; a null city (past the end of the page) draws nothing. It shows the
		/// defender portrait, name, default troop and its count, wall, tower and camp levels, and
		/// production state. A finished run offers Complete, a running one shows the remaining
		/// time, and an idle city offers Produce. Enter moves to the city's block, makes it active,
		/// loads the City object, pops this screen, and completes CityManagement if still open.
		/// </summary>
		private void drawCityInManageBar(Rect rcBar, GameCity gc)
		{
			if (gc == null)
			{
				return;
			}
			
			Rect rcIcon = new Rect(rcBar.x + rcBar.width*0.025f, rcBar.y + rcBar.height*0.13f, rcBar.width*0.09f,  
			                       rcBar.height*0.72f);
			Hero defenceHero = gc.GetDefendHero();
			if (defenceHero != null)
			{
				ClientCombatHero.UI_DrawHeroSimple(defenceHero, rcIcon, false);
			}
			
			Rect rcName = new Rect(rcIcon.x + rcIcon.width + offset, rcIcon.y, rcBar.width*0.25f, rcIcon.height*0.33f);
			XGUI.Label(rcName, gc.name, TextAlignment.Left, Globals.SFont, Color.black);
			
			Rect rcTroop = new Rect(rcName.x, rcName.y + rcName.height, rcName.width, rcName.height);
			XGUI.Label(rcTroop, Globals.locHelper.ToLoc("Troops") + ": "  + gc.defaultTroop.name, 
			           TextAlignment.Left, Globals.SFont, Color.black);
			rcTroop.y += rcTroop.height;
			XGUI.Label(rcTroop, Globals.locHelper.ToLoc("AvailableTroop") + ": "  + gc.defaultTroop.num,
			           TextAlignment.Left, Globals.SFont, Color.black);
			
			Rect rcDefense = new Rect(rcName.x + rcName.width + offset, rcName.y, rcBar.width*0.2f, rcIcon.height*0.33f);
			// Building levels are read by BuildingType index.
			XGUI.Label(rcDefense, Globals.locHelper.ToLoc("Wall") + ": LV" + gc.CityBuildings[(int)BuildingType.Wall], 
			           TextAlignment.Left, Globals.SFont, Color.black);
			rcDefense.y += rcDefense.height;
			XGUI.Label (rcDefense, Globals.locHelper.ToLoc("Tower")+ ": LV" + gc.CityBuildings[(int)BuildingType.Tower],
			            TextAlignment.Left, Globals.SFont, Color.black);
			rcDefense.y += rcDefense.height;
			XGUI.Label (rcDefense, Globals.locHelper.ToLoc("TroopCamp") + ": LV" + gc.CityBuildings[(int)BuildingType.TroopCamp], TextAlignment.Left,
			            Globals.SFont, Color.black);
			
			Rect rcProduce = new Rect(rcDefense.x + rcDefense.width, rcName.y, rcBar.width*0.25f, 
			                          rcIcon.height*0.5f);
			XGUI.Label(rcProduce, Globals.locHelper.ToLoc("NowProduce") + ": " + (gc.ProduceNum > 0 ? gc.ProduceNum.ToString() : Globals.locHelper.ToLoc("None")),
			           TextAlignment.Left, Globals.SFont, Color.black);
			
			if (gc.IsInProduce)
			{
				if(gc.IsProduceDone)
				{
					Rect rcCompleteBtn = new Rect(rcProduce.x, rcProduce.y + rcProduce.height-offset/2, 
					                              rcProduce.height*2, rcProduce.height);
					if (XGUI.DefaultButton2(rcCompleteBtn, Globals.locHelper.ToLoc("Complete")))
					{
						gc.RecruitTroops (gc.ProduceNum);
					}
				}
				else{
					rcProduce.y += rcProduce.height;
					XGUI.Label(rcProduce, Globals.locHelper.ToLoc("RemainingTime")+ ": " + gc.ProduceRemainingTime,
					           TextAlignment.Left, Globals.SFont, Color.red);
				}
			}
			else{
				Rect rcProduceBtn = new Rect(rcProduce.x, rcProduce.y + rcProduce.height-offset/2, 
				                             rcProduce.height*2, rcProduce.height);
				if (XGUI.DefaultButton2(rcProduceBtn, Globals.locHelper.ToLoc("Produce")))
				{
					// The block and activeCityId are both set before the popup is pushed, since
					// detail reads them to decide which city the produce popup works on, and
					// recruitNum is reset to that city's maximum.
					Globals.mapAgent.GotoMapBlock(gc.mapid);
					Globals.Me.activeCityId = gc.id;
					this.recruitNum = this.GetMaxRecruitTroop();
					stackPopup.Push(SubWindowType.ProduceTroop);
				}
				
			}
			
			Rect rcEnter = new Rect(rcProduce.x+rcProduce.width, rcName.y+rcProduce.height/2, 
			                        rcProduce.height*2.5f, rcProduce.height);
			if (XGUI.DefaultButton2(rcEnter, Globals.locHelper.ToLoc("Enter")))
			{
				Globals.mapAgent.GotoMapBlock (gc.mapid);
				Globals.Me.activeCityId = gc.id;
				Globals.LoadGameObject("City");
				idSubWindow = (SubWindowType)stackWindow.Pop();
				if (Globals.Me.IsTaskCompleted(TaskName.CityManagement) == false)
				{
					Globals.Me.CompleteTask(TaskName.CityManagement);
				}
			}
			
			if (gc != null)
			{
				// The id -1 city gets the CityManagement pointer and cities with positive ids the
				// BuildCityHall2 pointer, each only until the helper reports it shown.
				if (gc.id == -1)
				{
					if(Globals.Me.sysTaskHelper.IsTaskFingerShown(TaskName.CityManagement, TaskTipFinger.ManageCityEnter) == false)
					{
						NewerWizard.DrawTaskFinger(TaskName.CityManagement, TaskTipFinger.ManageCityEnter, rcEnter);
					}
				}
				else if (gc.id > 0)
				{
					if (Globals.Me.sysTaskHelper.IsTaskFingerShown(TaskName.BuildCityHall2, TaskTipFinger.ManageCityEnter) == false)
					{
						NewerWizard.DrawTaskFinger(TaskName.BuildCityHall2, TaskTipFinger.ManageCityEnter, rcEnter);
					}
				}
			}
		}
		
		/// <summary>
		/// Longest production time among idle cities when each produces percent of its
		/// MaxProduceNum, truncated to a whole count. For example, 0.5 of 40 times a run of 20
		/// units. The label shows this maximum, not a sum.
		/// </summary>
		private TimeSpan getProduceAllMaxTime(float percent)
		{
			TimeSpan maxTSP = TimeSpan.Zero;
			
			// Only idle cities count, as produce-all starts only those.
			if (Globals.Me.ActiveCity.IsInProduce == false)
			{
				GameCity gc = Globals.Me.ActiveCity;
				TimeSpan ts = gc.GetProduceTime((int)(gc.MaxProduceNum*percent));
				if (ts > maxTSP)
				{
					maxTSP = ts;
				}
			}
			
			lock (Globals.Me.hashMapCities.SyncRoot)
			{
				foreach(DictionaryEntry kvp in Globals.Me.hashMapCities)
				{
					GameCity gc = (GameCity)kvp.Value;
					if (!gc.IsInProduce)
					{
						TimeSpan ts = gc.GetProduceTime((int)(gc.MaxProduceNum*percent));
						if (ts > maxTSP)
						{
							maxTSP = ts;
						}
					}
				}
			}
			return maxTSP;
		}
		
		/// <summary>
		/// Highest affordable percentage for producing in all idle cities. It totals each resource
		/// needed for every idle city's MaxProduceNum default troops, divides what is held by what
		/// is needed per resource, takes the smallest ratio, caps it at 1 and scales it to 100. For
		/// example, needing 1000 wood with 400 held gives 0.4; if every other ratio is higher, the
		/// result is 40.
		/// </summary>
		protected float GetMaxRecruitAll()
		{
			float wood = 0;
			float stone = 0;
			float iron = 0;
			float crystal = 0;
			float gold = 0;
			
			if (!Globals.Me.ActiveCity.IsInProduce)
			{
				GameCity gc = Globals.Me.ActiveCity;
				wood += gc.defaultTroop.wood * gc.MaxProduceNum;
				stone += gc.defaultTroop.stone * gc.MaxProduceNum;
				iron += gc.defaultTroop.iron * gc.MaxProduceNum;
				crystal += gc.defaultTroop.crystal * gc.MaxProduceNum;
				gold += gc.defaultTroop.gold * gc.MaxProduceNum;
			}
			lock (Globals.Me.hashMapCities.SyncRoot)
			{
				foreach(DictionaryEntry kvp in Globals.Me.hashMapCities)
				{
					GameCity gc = (GameCity)kvp.Value;
					if(!gc.IsInProduce)
					{
						wood += gc.defaultTroop.wood * gc.MaxProduceNum;
						stone += gc.defaultTroop.stone * gc.MaxProduceNum;
						iron += gc.defaultTroop.iron * gc.MaxProduceNum;
						crystal += gc.defaultTroop.crystal * gc.MaxProduceNum;
						gold += gc.defaultTroop.gold * gc.MaxProduceNum;
					}
				}
			}
			
			// Every ratio starts at 1, so a resource nobody needs never limits the result.
			float[] rate = new float[5];
			for(int i = 0; i < rate.Length; i++)
			{
				rate[i] = 1;
			}
			if (wood > 0)
			{
				rate[0] = Globals.Me.AllResources.wood/wood;
			}
			if (stone > 0)
			{
				rate[1] = Globals.Me.AllResources.stone/stone;
			}
			if (iron > 0)
			{
				rate[2] = Globals.Me.AllResources.iron/iron;
			}
			if (crystal > 0)
			{
				rate[3] = Globals.Me.AllResources.crystal/crystal;
			}
			if (gold > 0)
			{
				rate[4] = Globals.Me.AllResources.gold/gold;
			}
			float ratemax = rate[0];
			for(int i = 0; i < rate.Length; i++)
			{
				if (rate[i] < ratemax)
				{
					ratemax = rate[i];
				}
			}
			// With more than enough of every resource the result is capped at 100%.
			if (ratemax > 1)
			{
				ratemax = 1;
			}
			return 100*ratemax;
		}

		/// <summary>
		/// Produce-all popup. The tutorial pointer is drawn first, in screen coordinates, at the
		/// popup's OK position. OK pops and asks Globals.Me to produce at recruitNum/100 of each
		/// idle city's maximum, showing the ProduceTroopAll award if that task is open. Below the
		/// slider are the maximum percentage, the longest time and the total cost.
		/// </summary>
		protected void drawPopWin4ProduceAll()
		{
			Rect rcPopWin;
			Rect rcWin = new Rect(Screen.width*0.15f,Screen.height*0.2f, 
			                      Screen.width*0.7f,Screen.height*0.6f);

			Rect rcOk = new Rect(Screen.width*0.15f + rcWin.width*0.12f,
			                     Screen.height*0.2f + rcWin.height*0.78f,
			                     rcWin.width*0.28f,
			                     rcWin.height*0.13f);
			NewerWizard.DrawTaskFinger(TaskName.ProduceTroopAll, TaskTipFinger.TroopCampProduce, rcOk);

			XGUI.DialogResult result = XGUI.PopupWindow(rcWin, "produceall", 
			                                            XGUI.DialogStyle.OKCancel, out rcPopWin);
			if (result == XGUI.DialogResult.Cancel)
			{
				stackPopup.Pop();
			}
			
			if (result == XGUI.DialogResult.OK)
			{
				stackPopup.Pop();
				Globals.Me.ProduceTroopAll(this.recruitNum/100f);
				if (Globals.Me.IsTaskCompleted(TaskName.ProduceTroopAll) == false)
				{
					MessageBox.ShowTaskAward(TaskName.ProduceTroopAll);
				}
			}
			
			Rect rcText = new Rect(rcPopWin.x + rcPopWin.width*0.05f, rcPopWin.y + offset, 
			                       rcPopWin.width*0.25f, rcPopWin.height*0.15f);
			XGUI.Label (rcText, Globals.locHelper.ToLoc("ProduceNum") + " : ", TextAnchor.LowerRight, 
			            Globals.MFont, Color.black);
			
			//slider info
			int maxInPercent = (int)GetMaxRecruitAll();
			Rect rcInputSlider = new Rect(rcText.x +rcText.width+offset, 
			                              rcText.y, rcPopWin.width*0.3f, rcText.height);
			this.recruitNum = (int)XGUI.Slider(rcInputSlider, this.recruitNum, 0, maxInPercent);
			Rect rcInputText = new Rect(rcInputSlider.x + rcInputSlider.width+offset,
			                            rcText.y,rcText.width,rcText.height);
			
			// The field shows the number with "%" appended, and the last character is cut off
			// before parsing, so "45%" parses back to 45.
			string tmp = GUI.TextField (rcInputText, this.recruitNum.ToString()+"%");
			if (tmp.Length > 0)
			{
				tmp = tmp.Substring (0, tmp.Length - 1);								// Remove the percent
			}
			int.TryParse (tmp, out this.recruitNum);
			
			Rect rcMax = new Rect(rcInputSlider.x, rcInputSlider.y+rcInputSlider.height, 
			                      rcInputSlider.width, rcInputSlider.height*0.7f);
			XGUI.Label(rcMax, "Max: " + maxInPercent  + "%", 
			           TextAnchor.UpperCenter, Globals.SFont, Color.black);
			
			Rect rcInfo = new Rect(rcText.x,rcMax.y + rcMax.height,
			                       rcText.width,rcText.height);
			XGUI.Label(rcInfo, Globals.locHelper.ToLoc("ProduceTime") + " : ", 
			           TextAlignment.Right, Globals.MFont, Color.black);
			rcInfo.x += rcInfo.width+offset;
			TimeSpan ts = this.getProduceAllMaxTime(this.recruitNum/100f);
			XGUI.Label(rcInfo, ts.ToString(), TextAlignment.Left,Globals.MFont,Color.red);
			
			//cost
			Rect rcCost = new Rect(rcText.x, rcInfo.y+rcInfo.height, rcInfo.width, rcInfo.height);
			XGUI.Label (rcCost, Globals.locHelper.ToLoc("Cost") + " : ", TextAlignment.Right, Globals.MFont,Color.black);
			Rect rcPriceRegion = new Rect(rcCost.x + rcCost.width + offset,
			                              rcCost.y, 
			                              rcPopWin.width * 0.65f, rcPopWin.height * 0.2f);

			drawTroopCostAll (rcPriceRegion, this.recruitNum/100f);
			XGUI.EndPopupWindow();
		}

		/// <summary>
		/// Single-city produce popup for the detail city. The slider runs from 0 to the affordable
		/// maximum and is paired with a text field; OK pops and recruits recruitNum in that city.
		/// Time and cost labels follow, and the RecruitTroop pointer is drawn at the OK position
		/// after the popup ends.
		/// </summary>
		protected void drawPopWin4ProduceTroop()
		{
			Rect rcPopWin;
			Rect rcWin = new Rect(Screen.width*0.15f,Screen.height*0.2f, 
			                      Screen.width*0.7f,Screen.height*0.6f);
			XGUI.DialogResult result = XGUI.PopupWindow(rcWin, "produce", 
			                                            XGUI.DialogStyle.OKCancel, out rcPopWin);
			if (result == XGUI.DialogResult.Cancel)
			{
				stackPopup.Pop();
			}
			
			if (result == XGUI.DialogResult.OK)
			{
				stackPopup.Pop();
				detail.RecruitTroops(recruitNum);
			}
			
			Rect rcText = new Rect(rcPopWin.x + rcPopWin.width*0.05f, rcPopWin.y + offset, 
			                       rcPopWin.width*0.25f, rcPopWin.height*0.15f);
			XGUI.Label (rcText, Globals.locHelper.ToLoc("ProduceNum") + " : ", TextAnchor.LowerRight, 
			            Globals.MFont, Color.black);

			int maxTroops = GetMaxRecruitTroop();
			Rect rcInputSlider = new Rect(rcText.x +rcText.width+offset, 
			                              rcText.y, rcPopWin.width*0.3f, rcText.height);
			this.recruitNum = (int)XGUI.Slider(rcInputSlider, this.recruitNum, 0, maxTroops);
			Rect rcInputText = new Rect(rcInputSlider.x + rcInputSlider.width+offset,
			                            rcText.y, rcText.width, rcText.height);
			int.TryParse (GUI.TextField (rcInputText, this.recruitNum.ToString()), out this.recruitNum);
			
			Rect rcMax = new Rect(rcInputSlider.x, rcInputSlider.y +rcInputSlider.height, 
			                      rcInputSlider.width,
			                      rcInputSlider.height*0.7f);
			XGUI.Label (rcMax, "Max:" + maxTroops, TextAnchor.UpperCenter, Globals.SFont, Color.black);
			
			Rect rcInfo = new Rect(rcText.x,rcMax.y + rcMax.height,
			                       rcText.width,rcText.height);
			XGUI.Label (rcInfo, Globals.locHelper.ToLoc("ProduceTime") + " : ", 
			            TextAlignment.Right, Globals.MFont, Color.black);
			
			rcInfo.x += rcInfo.width+offset;
			
			// Seconds = growRate * count / 10 in integer arithmetic. For example, growRate 30 and
			// 20 troops give 60 s, shown as 00:01:00, while growRate 7 and 3 troops give 2 s.
			TimeSpan ts = new TimeSpan(0, 0, detail.defaultTroop.growRate*recruitNum/10);
			XGUI.Label(rcInfo, ts.ToString(), TextAlignment.Left,Globals.MFont, Color.red);
			
			//cost
			Rect rcCost = new Rect(rcText.x, rcInfo.y+rcInfo.height, rcInfo.width, rcInfo.height);
			XGUI.Label (rcCost, Globals.locHelper.ToLoc("Cost") + " : ", TextAlignment.Right, Globals.MFont, Color.black);
			Rect rcPriceRegion = new Rect(rcCost.x + rcCost.width + offset,
			                              rcCost.y, 
			                              rcPopWin.width * 0.65f, rcPopWin.height * 0.2f);
			
			drawTroopCost (rcPriceRegion, detail.defaultTroop, recruitNum);
			XGUI.EndPopupWindow();
			
			Rect rcOk = new Rect(rcWin.x + rcWin.width*0.12f,
			                     rcWin.y + rcWin.height*0.78f,
			                     rcWin.width*0.28f,
			                     rcWin.height*0.13f);
			NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampOK, rcOk);
		}
		
		/// <summary>
		/// Cost of num troops of one type, per resource, in two rows: three entries, then two. Each
		/// entry is a square icon, min(height, 40) px, followed by text; icons materials/0 to 4 go
		/// with wood, stone, iron, crystal and gold in that order.
		/// </summary>
		private void drawTroopCost(Rect rcPriceRegion, Monster troop, int num)
		{
			Texture tex;
			
			float width = rcPriceRegion.width / 3;
			float height = rcPriceRegion.height;
			if (height > 40)
			{
				height = 40;
			}
			
			Rect rcIcon = new Rect(rcPriceRegion.x, rcPriceRegion.y, height, height);
			Rect rcText = new Rect(rcIcon.x + rcIcon.width, rcPriceRegion.y, width - height, height);
			
			
			tex = Globals.LoadResource("materials/0") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText, (troop.wood*num).ToString(), TextAlignment.Left, Globals.SFont, Color.black);

			rcIcon.x = rcText.x + rcText.width;
			rcText.x  = rcIcon.x + rcIcon.width;
			
			tex = Globals.LoadResource("materials/1") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText, (troop.stone*num).ToString(), TextAlignment.Left, Globals.SFont, Color.black);
			
			rcIcon.x = rcText.x + rcText.width;
			rcText.x  = rcIcon.x + rcIcon.width;
			tex = Globals.LoadResource("materials/2") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText, (troop.iron*num).ToString(), TextAlignment.Left, Globals.SFont, Color.black);
			// The second row starts again at the region's left edge, one icon height lower.
			rcIcon.x = rcPriceRegion.x; rcIcon.y += rcIcon.height;
			rcText.x = rcIcon.x + rcIcon.width; rcText.y += rcText.height;
			
			tex = Globals.LoadResource("materials/3") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText, (troop.crystal*num).ToString(), TextAlignment.Left, Globals.SFont, Color.black);
			
			rcIcon.x = rcText.x + rcText.width;
			rcText.x  = rcIcon.x + rcIcon.width;
			
			tex = Globals.LoadResource("materials/4") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText,(troop.gold*num).ToString(), TextAlignment.Left, Globals.SFont, Color.black);
		}
		
		/// <summary>
		/// Total cost for produce-all at the given fraction, summed over the active city (if idle)
		/// and every idle map city, with the same two-row layout as drawTroopCost. Each city's
		/// share is truncated per resource before summing. For example, wood 10, max 25 and 0.5
		/// give 125.
		/// </summary>
		private void drawTroopCostAll(Rect rcPriceRegion, float percent)
		{
			int totalWood = 0;
			int totalStone = 0;
			int totalIron = 0;
			int totalCrystal = 0;
			int totalGold = 0;
			
			Texture tex;
			
			float width = rcPriceRegion.width / 3;
			float height = rcPriceRegion.height;
			if (height > 40)
			{
				height = 40;
			}
			if (!Globals.Me.ActiveCity.IsInProduce)
			{
				GameCity gc = Globals.Me.ActiveCity;
				totalWood += (int)(gc.defaultTroop.wood*gc.MaxProduceNum*percent);
				totalStone += (int)(gc.defaultTroop.stone*gc.MaxProduceNum*percent);
				totalIron += (int)(gc.defaultTroop.iron*gc.MaxProduceNum*percent);
				totalCrystal += (int)(gc.defaultTroop.crystal*gc.MaxProduceNum*percent);
				totalGold += (int)(gc.defaultTroop.gold*gc.MaxProduceNum*percent);
			}
			
			lock (Globals.Me.hashMapCities.SyncRoot)
			{
				foreach(DictionaryEntry kvp in Globals.Me.hashMapCities)
				{
					GameCity gc = (GameCity)kvp.Value;
					if (!gc.IsInProduce)
					{
						totalWood += (int)(gc.defaultTroop.wood*gc.MaxProduceNum*percent);
						totalStone += (int)(gc.defaultTroop.stone*gc.MaxProduceNum*percent);
						totalIron += (int)(gc.defaultTroop.iron*gc.MaxProduceNum*percent);
						totalCrystal += (int)(gc.defaultTroop.crystal*gc.MaxProduceNum*percent);
						totalGold += (int)(gc.defaultTroop.gold*gc.MaxProduceNum*percent);
					}
				}
			}
			
			Rect rcIcon = new Rect(rcPriceRegion.x, rcPriceRegion.y, height, height);
			Rect rcText = new Rect(rcIcon.x + rcIcon.width, rcPriceRegion.y, width - height, height);
			
			
			tex = Globals.LoadResource("materials/0") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText, totalWood.ToString(), TextAlignment.Left, Globals.SFont, Color.black);
			rcIcon.x = rcText.x + rcText.width;
			rcText.x  = rcIcon.x + rcIcon.width;
			
			tex = Globals.LoadResource("materials/1") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText, totalStone.ToString(), TextAlignment.Left, Globals.SFont, Color.black);
			rcIcon.x = rcText.x + rcText.width;
			rcText.x  = rcIcon.x + rcIcon.width;
			
			tex = Globals.LoadResource("materials/2") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText, totalIron.ToString(), TextAlignment.Left, Globals.SFont, Color.black);
			
			rcIcon.x = rcPriceRegion.x; rcIcon.y += rcIcon.height;
			rcText.x = rcIcon.x + rcIcon.width; rcText.y += rcText.height;
			
			tex = Globals.LoadResource("materials/3") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText, totalCrystal.ToString(), TextAlignment.Left, Globals.SFont, Color.black);
			rcIcon.x = rcText.x + rcText.width;
			rcText.x  = rcIcon.x + rcIcon.width;
			
			tex = Globals.LoadResource("materials/4") as Texture;
			GUI.DrawTexture(rcIcon, tex);
			XGUI.Label(rcText, totalGold.ToString(), TextAlignment.Left, Globals.SFont, Color.black);
		}
		
		/// <summary>
		/// Most default troops the detail city can produce now. Every entry starts at the city's
		/// MaxProduceNum, and each resource with a positive cost is replaced by held/cost; the
		/// smallest entry wins. rate[5] is never replaced, so the result never exceeds
		/// MaxProduceNum. For example, max 50 and a wood cost of 20 with 500 held give 25 if the
		/// other resources allow more.
		/// </summary>
		protected int GetMaxRecruitTroop()
		{
			int[] rate = new int[6];
			for(int i = 0; i < rate.Length; i++)
			{
				rate[i] = detail.MaxProduceNum;
			}
			
			if (detail.defaultTroop.wood > 0)
			{
				// Integer division rounds down, so the count never costs more than
				// is held.
				rate[0] = Globals.Me.AllResources.wood/detail.defaultTroop.wood;
			}
			if (detail.defaultTroop.stone > 0)
			{
				rate[1] = Globals.Me.AllResources.stone/detail.defaultTroop.stone;
			}
			if (detail.defaultTroop.iron > 0)
			{
				rate[2] = Globals.Me.AllResources.iron/detail.defaultTroop.iron;
			}
			if (detail.defaultTroop.crystal > 0)
			{
				rate[3] = Globals.Me.AllResources.crystal/detail.defaultTroop.crystal;
			}
			if (detail.defaultTroop.gold > 0)
			{
				rate[4] = Globals.Me.AllResources.gold/detail.defaultTroop.gold;
			}
			
			int ratemax = rate[0];
			for(int i = 0; i < rate.Length; i++)
			{
				if (rate[i] < ratemax)
				{
					ratemax = rate[i];
				}
			}
			return ratemax;
		}

		#endregion methods
	}
}
