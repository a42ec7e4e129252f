/*
 * Runs the world-map scene. Start sizes the map and bottom-panel regions, loads the current
 * block's picture and places the player hero. Each Update takes at most one message off the global
 * queue and, once input has settled on the main view, turns a tap into a hero move. OnGUI draws
 * whichever sub window idSubWindow names: the main map, the zoom view, the bag, the shop, and
 * others. It then draws the top of stackPopup over it in a full-screen window. Opening a sub
 * window pushes the current one onto stackWindow and Return pops it. The zoom view keeps its own
 * selection fields (zoom id, mode, selected block, hero snapshot), which the menu panel seeds from
 * the current map block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Sydano.Common;
using Sydano.Common.Client;
using static Sydano.Common.MessageQueue;
public class SceneMap : GameScene
{
    /// <summary>
    /// Value that mapcount wraps back to after it passes 50000.
    /// </summary>
    private const int mapmin = 1;
    /// <summary>
    /// Counts consecutive Update frames spent on the usable main view. It is reset to 0 whenever a
    /// sub window, popup or map load interrupts, and hero moves are handled only when it is above
    /// 1. This means the first main-view frame after any reset ignores taps. Wrapping to mapmin (1)
    /// also skips one frame.
    /// </summary>
    private int mapcount = mapmin;
    /// <summary>
    /// Texture the size of the map region. It is filled from block picture bytes in Start, in
    /// MessageProc and on leaving zoom, and is drawn as both the main map and the zoom view
    /// background.
    /// </summary>
    private Texture2D picBackgroundMap;
    /// <summary>
    /// Map area: starts 10% down the screen and takes 75% of its height. For a 1000 px high screen
    /// that is y 100 and height 750.
    /// </summary>
    private Rect rcMapRegion;
    /// <summary>
    /// Bottom button strip directly under rcMapRegion, 15% of screen height. On a 1000 px screen
    /// that is y 850 and height 150.
    /// </summary>
    private Rect rcPanelRegion;
    /// <summary>
    /// Transfer slot picked in the transfer popup. It is compared by reference and kept between
    /// openings of the popup.
    /// </summary>
    private TransferItem selectedTI = null;
    private MapAgent mapAgent
    {
        get { return Globals.mapAgent; }
    }
    /// <summary>
    /// Panel height less one offset on each side.
    /// </summary>
    private float buttonSize
    {
        get { return rcPanelRegion.height - 2*offset; }
    }
    /// <summary>
    /// Map id of the area the zoom view shows, always built at zoom level 2. Empty means
    /// drawZoomMapBlock draws nothing.
    /// </summary>
    private string currentZoomMapId;
    /// <summary>
    /// Province chosen on the country picture in Land mode; drawZoomInfoPanel reads it to show that
    /// province's details.
    /// </summary>
    private Province selectedProvince;
    /// <summary>
    /// Province, city and district org names copied from the current block when zoom opens.
    /// NavigateZoomMap resolves them into the tutorial target area.
    /// </summary>
    private string currentProvince;
    private string currentCity;
    private string currentDistrict;
    /// <summary>
    /// Block last clicked in the zoom grid, compared by MapId. Navigating clears it; opening zoom
    /// sets it to the current block.
    /// </summary>
    private MapBlock selectedMB;
    private Vector2 scrollZoomCountry = Vector2.zero;
    private Vector2 scrollSelectMBHeros = Vector2.zero;
    /// <summary>
    /// Snapshot of the heroes in the clicked block, taken when the block was clicked. It is filled
    /// only in Hero mode, so a click in City mode stores an empty list rather than null.
    /// </summary>
    private ArrayList alMainHerosInMB = null;
    /// <summary>
    /// Position in mapAgent.arrayAllMessages of the chat line shown in the ticker above the map.
    /// </summary>
    private int indexBreifMsg = 0;
    /// <summary>
    /// Time the ticker last advanced, used to rotate to the next line every few seconds.
    /// </summary>
    private DateTime lastMsgShow = System.DateTime.Now;
	enum SubSNS
	{
		Chat,
		Friends,
		Messages
	}
    /// <summary>
    /// Land shows the country picture with province buttons, Hero shows hero icons inside each
    /// block, and City shows ownership-coloured city markers.
    /// </summary>
    enum ZoomMode
    {
        Land,
        Hero,
        City
    }
    /// <summary>
    /// Set when Hero mode draws a hero in a block other than the player's current one; opening zoom
    /// resets it.
    /// </summary>
    private bool firstHero = false;
    private ZoomMode currentZoomMode = ZoomMode.Land;
	/// <summary>
	/// Fixes the screen layout once from the screen size at start, so the later regions and the
	/// background texture size follow that size.
	/// </summary>
	protected override void Start()
	{
		base.Start();
        rcMapRegion = new Rect(0, Screen.height * 0.1f, Screen.width, Screen.height * 0.75f);
        rcPanelRegion = new Rect(rcMapRegion.x, rcMapRegion.y + rcMapRegion.height,
            rcMapRegion.width, Screen.height * 0.15f);
        // The texture is created at map-region size so that LoadImage and the region drawing stay
        // in step.
        picBackgroundMap = new Texture2D((int)rcMapRegion.width, (int)rcMapRegion.height);
        idSubWindow = SubWindowType.Main;
        // Map music starts only when the common token differs from the player's customer service
        // id.
        if (CommonGlobals.token != Globals.Me.customerServiceId)
        {
            audio.clip = (AudioClip)Globals.LoadResource("audio/map");
            audio.playOnAwake = true;
            audio.Play();
        }
        // Only a picture longer than 100 bytes is loaded; otherwise the new blank texture stays as
        // the background.
        if (mapAgent.CurrentMapBlock.mapPic != null &&
            mapAgent.CurrentMapBlock.mapPic.Length > 100)
        {
            picBackgroundMap.LoadImage(mapAgent.CurrentMapBlock.mapPic);
        }
        // Puts the player hero into the current block's grid at its stored coordinates so
        // drawHeros finds it on the first frame.
        Hero h = Globals.Me.PlayerHero;
        if (h != null)
        {
            Globals.mapAgent.CurrentMapBlock.MoveHeroIn(h.id, h.xpos, h.ypos);
        }
	}
	/// <summary>
	/// Messages are processed on every frame, even while a sub window or popup is open, so map and
	/// city events still apply in the background.
	/// </summary>
	protected override void Update()
	{
		MessageProc();
        // The counter advances only on the main view with the game object active, no popup or
        // message box, an accepted task and no pending map load. Any other frame resets it and
        // clears bLoadMap.
        if (idSubWindow == GameScene.SubWindowType.Main &&
            gameObject.activeSelf &&
            !IsGUIDisabled() && !Globals.bLoadMap)
        {
            mapcount++;
            if (mapcount > 50000)
                mapcount = mapmin;
        }
        else
        {
            mapcount = 0;
            Globals.bLoadMap = false;
        }
        // Requires mapcount above 1, so taps are taken only from the second settled frame on; this
        // keeps the tap that closed a popup from also moving the hero.
        if (idSubWindow == GameScene.SubWindowType.Main && gameObject.activeSelf &&
            mapcount > 1 && !IsGUIDisabled()) {
			HandleMapHeroMove();
        }
	}
	/// <summary>
	/// Immediate-mode GUI entry, called several times per frame. Every branch redraws its window
	/// from scratch and reacts to clicks in the same pass.
	/// </summary>
	void OnGUI()
	{
        
		// Depth 5 orders this scene's GUI relative to other OnGUI scripts.
		GUI.depth = 5;
        Rect rcScreen = new Rect(0, 0, Screen.width, Screen.height);
        switch (idSubWindow)
		{
		case SubWindowType.Tasks:
				drawSubWindow4Task();
				break;
		case SubWindowType.SysTaskDetail:
			drawSubWindow4SysTaskDetail();
			break;
		case SubWindowType.PublishTask:
			drawSubWindow4PublishTask();
			break;
		case SubWindowType.PlayerTaskDetail:
			drawSubWindow4PlayerTaskDetail();
			break;
		case SubWindowType.CardDetails:
				ShowSubWindow4CardDetails();
				break;
		case SubWindowType.BagDetails:
				ShowSubWindow4HeroBag(rcScreen);
				break;
		case SubWindowType.Shop:
        case SubWindowType.MyShop:
        case SubWindowType.ShopSellCard:
        case SubWindowType.ShopChooseSellCard:
				ShowSubWindow4Shop();
				break;
        case SubWindowType.Zoom:
        case SubWindowType.SelectHeros:
                ShowSubWindow4Zoom();
                break;
		case SubWindowType.SNS:
				ShowSubWindow4SNS();
				break;
        case SubWindowType.Friends:
                ShowSubWindow4Friends();
                // The friend's context menu is placed to the right of the clicked row
                // (rcSelectedItem), two row heights square.
                if (bShowPlayerPopupMenu)
                {
                    drawPlayerPopupMenu(new Rect(rcSelectedItem.x + rcSelectedItem.width, rcSelectedItem.y,
                        rcSelectedItem.height * 2, rcSelectedItem.height * 2));
                }
                break;
        case SubWindowType.ManageCity:
		    drawSubWindow4ManageCity();
			break;
        default:
				ShowSubWindow4Main();
				break;
		}
		// Popups are drawn after the sub window so they sit on top; only the top of stackPopup is
		// drawn.
		if (stackPopup.Count > 0)
		{
			// The full-screen window with fixed id 211 holds whatever popup is on top.
			GUI.Window(211, rcScreen, OnDrawPopupWindow, string.Empty);
		}
		drawMemory();
	}

	/// <summary>
	/// Peeks rather than pops. Each popup drawer pops itself when it is cancelled or confirmed, and
	/// unknown types draw nothing.
	/// </summary>
	private void OnDrawPopupWindow(int id)
	{
		SubWindowType w = (SubWindowType)(int)stackPopup.Peek();
		switch (w)
		{
            case SubWindowType.SwitchHeros:
                drawSwitchHeros ();
                break;
            case SubWindowType.Settings:
                drawPopWin4Menu ();
                break;
            case SubWindowType.SwitchCities:
                drawSwitchCities ();
                break;
            case SubWindowType.MapDetails:
                drawSubWindow4TaskMapDetails ();
                break;
            case SubWindowType.HeroInfo:
			    drawPopWin4HeroInfo();
                break;
            case SubWindowType.Transfer:
                drawPopWin4Transfer();
			    break;
            case SubWindowType.ProduceTroop:
                drawPopWin4ProduceTroop();
                break;
            case SubWindowType.ProduceAll:
                drawPopWin4ProduceAll();
                break;
            case SubWindowType.DailyCheckin:
                drawPopWin4DailyLogin();
                break;
            default:
			break;
		}
	}
    /// <summary>
    /// Transfer popup: lists the player's saved transfer slots. The hero can travel to the selected
    /// slot or store the hero's current position in it.
    /// </summary>
    private void drawPopWin4Transfer()
	{
		int count = Globals.Me.Transfers.Count;
		// Height grows by 10% of the screen per slot, and the top is moved up so the bottom edge
		// stays at 85%. For a 1000 px screen with 3 slots, fHeight = 400 + 300 = 700 and the top
		// is at 850 - 700 = 150.
		float fHeight = Screen.height * 0.4f +  Screen.height * 0.1f * count;
		Rect rcPopup = new Rect(Screen.width * 0.3f, Screen.height * 0.85f - fHeight, Screen.width * 0.4f, fHeight);
		XGUI.DialogResult rtn = XGUI.PopupWindow(rcPopup, "transfer", out rcPopup);
		// Cancel pops the popup, but the rest of the popup is still drawn for this frame.
		if (rtn == XGUI.DialogResult.Cancel)
		{
			stackPopup.Pop();
		}
        Rect rcList = new Rect(0, 0, rcPopup.width, rcPopup.height * 0.2f);
        XGUI.Label(rcList, Globals.locHelper.ToLoc("TransferList"), TextAlignment.Center,
            Globals.SFont, Color.black);
        Rect rcLine = new Rect(rcList.x, rcList.y + rcList.height, rcList.width, 2);
        XGUI.Line(rcLine);
		for (int i = 0; i < count; i++)
		{
			TransferItem ti = (TransferItem)Globals.Me.Transfers[i];
            // Slots stack under the title line, each one 10% of screen height tall, 70% of the
            // popup wide and centred.
            Rect rcItem = new Rect(rcPopup.width * 0.15f, rcLine.y + rcLine.height + offset + i * Screen.height * 0.1f, rcPopup.width * 0.7f, Screen.height * 0.1f - offset);
            Texture imgItem = (Texture)Globals.LoadResource("menus/markpoint");
            // The button shows as pressed for the selected slot, and clicking picks that slot.
            if (XGUI.Button(rcItem, imgItem, selectedTI == ti))
			{
				selectedTI = ti;
			}
			// While nothing is selected, the ReturnCity tutorial finger points at the first slot.
			if (selectedTI == null && i == 0)
			{
				NewerWizard.DrawTaskFinger(TaskName.ReturnCity, TaskTipFinger.TransferSelectCity, rcItem);
			}
			string str = ti.name;
			if (string.IsNullOrEmpty(ti.name))
			{
			    str = Globals.locHelper.ToLoc("Empty");
			}
			XGUI.Label(rcItem, str, TextAlignment.Center, Globals.MFont, Color.black);
		}
        // Button height is a quarter of the popup, capped at 40 px.
        float fBtnHeight = rcPopup.height * 0.25f > 40 ? 40 : rcPopup.height * 0.25f;
        Rect rcTip = new Rect(rcLine.x, rcPopup.height - fBtnHeight - rcList.height - offset,rcLine.width, rcList.height);
        XGUI.Label(rcTip, Globals.locHelper.ToLoc("TransferTip"), TextAlignment.Center, Globals.SFont, Color.black);

		Rect rcBtn = new Rect(offset, rcPopup.y + rcPopup.height - fBtnHeight - offset, rcPopup.width * 0.4f, fBtnHeight);
		// Does nothing without a selection. Otherwise it moves the active hero to the slot's map
		// and cell, closes the popup and shows the ReturnCity award if that task is still open.
		if (XGUI.DefaultButton2(rcBtn, Globals.locHelper.ToLoc("Transfer")))
		{
			if (selectedTI != null)
			{
				Globals.mapAgent.SetHeroPosition(Globals.Me.activeHeroId, selectedTI.mapid, selectedTI.xpos, selectedTI.ypos);
				stackPopup.Pop();
				if (!Globals.Me.IsTaskCompleted(TaskName.ReturnCity))
				{
					MessageBox.ShowTaskAward(TaskName.ReturnCity);
				}
			}
		}
		if (selectedTI != null)
		{
			NewerWizard.DrawTaskFinger(TaskName.ReturnCity, TaskTipFinger.TransferSelectCity, rcBtn);
		}
		Rect rcItem2 = new Rect(rcPopup.width - offset - rcBtn.width, rcBtn.y, rcBtn.width, rcBtn.height);
		// Stores the active hero's map id and cell into the selected slot and closes the popup; it
		// does nothing without a selection.
		if (XGUI.DefaultButton2(rcItem2, Globals.locHelper.ToLoc("Mark")))
		{
			if (selectedTI != null)
			{
                selectedTI.Save(Globals.Me.ActiveHero.mapid, Globals.Me.ActiveHero.xpos, Globals.Me.ActiveHero.ypos);
				stackPopup.Pop();
			}
		}
		XGUI.EndPopupWindow();
	}
	/// <summary>
	/// Hero details popup for selectedHero4Info. It clears the tutorial finger and draws nothing
	/// when no hero is selected.
	/// </summary>
	protected override void drawPopWin4HeroInfo()
	{
		Globals.fingerCode = TaskTipFinger.END;
		if (selectedHero4Info == null)
		{
			return;
		}
        float width = Screen.height * 0.8f;
        float height = Screen.height * 0.9f;
		Rect rcPopup = new Rect(Screen.width * 0.1f, Screen.height * 0.05f, width, height);
		XGUI.DialogResult rtn = XGUI.PopupWindow(rcPopup, "heros", out rcPopup);
		if (rtn == XGUI.DialogResult.Cancel)
		{
			stackPopup.Pop();
			// The MergeHero award is shown once on closing, after a merge, if the task is still
			// incomplete; clearing bMergeHeroDone stops it repeating.
			if (bMergeHeroDone)
			{
				if (!Globals.Me.IsTaskCompleted(TaskName.MergeHero))
				{
					MessageBox.ShowTaskAward(TaskName.MergeHero);
					bMergeHeroDone = false;
				}
			}
		}
		Hero h = selectedHero4Info;
		// A new ClientCombatHero is built whenever the selected hero changes. That frame draws no
		// details, and they appear from the next frame on.
		if (selectedCCH == null || selectedCCH.Id != h.id)
		{
			selectedCCH = new ClientCombatHero(h);
		}
		else
		{
			selectedCCH.UI_DrawHeroDetails(rcPopup);
		}
		XGUI.EndPopupWindow();
	}
	/// <summary>
	/// Draws one block cell of the zoom grid. A palace is drawn for ranked blocks, or an
	/// ownership-coloured city marker in City mode for owned blocks. Then come the selection frame
	/// and hero icons in Hero mode, a click handler that records the selection, and a "my place"
	/// marker on the player's own block.
	/// </summary>
	private void drawHeroLand4ZoomMapBlock(Rect rcPos, MapBlock mb)
	{

		string strColor = string.Empty;
        if (mb.level > 0)
        {
            Texture imgKing = (Texture)Globals.LoadResource("menus/palace");
            GUI.DrawTexture(rcPos, imgKing, ScaleMode.ScaleToFit);
        }
        else if (!string.IsNullOrEmpty(mb.ownerId))
        {
            // Colour: green for the player's own block, blue for the same race, red for anyone
            // else.
            if (mb.ownerId == Globals.Me.guidUser)
            {
                strColor = "green";
            }
            else if (mb.ownerRace == Globals.Me.raceid)
            {
                strColor = "blue";
            }
            else
            {
                strColor = "red";
            }
            if (currentZoomMode == ZoomMode.City)
            {
                Texture imgCity = (Texture)Globals.LoadResource("menus/" + strColor + "city");
                GUI.DrawTexture(new Rect(rcPos.x, rcPos.y, rcPos.width * 0.5f, rcPos.height * 0.5f), imgCity, ScaleMode.ScaleToFit);
            }
        }
        // Frame marks the block clicked last.
        if (selectedMB != null && selectedMB.MapId == mb.MapId)
        {
            Texture img = (Texture)Globals.LoadResource("menus/selectedmb");
            GUI.DrawTexture(rcPos, img);
        }
		float size = rcPos.height * 0.8f;
		float width = size * 0.85f;
		ArrayList arrayResult = new ArrayList();
		// The block's hero table is locked while heroes are read and the snapshot is built, so
		// hero updates cannot change it mid-loop.
		lock (mb.hashHeros.SyncRoot)
		{
            if (currentZoomMode == ZoomMode.Hero)
            {
                int i = 0;
                int count = mb.hashHeros.Count;
                // Icons overlap by spreading the leftover width over the hero count. With a
                // 100×100 cell, size = 80, width = 68, and 4 heroes, each icon is shifted 8 px
                // from the one before.
                float offsetx = (rcPos.width - width) / count;
                foreach (DictionaryEntry de in mb.hashHeros)
                {
                    MovingHero mh = (MovingHero)de.Value;
                    arrayResult.Add(mh);
                    Texture imgHero = (Texture)Globals.LoadResource(mh.hero.iconPic);
                    Rect rcHero = new Rect(rcPos.x + i * offsetx, rcPos.y + rcPos.height * 0.1f, width, size);
                    GUI.DrawTexture(rcHero, imgHero);
                    if (!firstHero && mb.MapId != Globals.mapAgent.CurrentMapBlock.MapId)
                    {
                        firstHero = true;
                    }
                    i++;
                    // At most 8 icons are drawn per block, though offsetx is still computed from
                    // the full count.
                    if (i >= 8)
                    {
                        break;
                    }
                }
            }
			if (mb.level > 0)
			{
				NewerWizard.DrawTaskFinger(TaskName.ZoomNearby, TaskTipFinger.ZoomSelectPalace, rcPos);
			}
			// The whole cell is a button. Clicking a different block clears the SNS hero choice,
			// then stores the hero snapshot and the block as selected. Clicking a palace completes
			// ZoomNearby if it is still open.
			if (XGUI.Button(rcPos))
			{
                if (selectedMB != null && selectedMB.MapId != mb.MapId)
                {
                    selectedHero4SNS = null;
                }
				alMainHerosInMB = arrayResult;
				selectedMB = mb;
				if (mb.level > 0 && !Globals.Me.IsTaskCompleted(TaskName.ZoomNearby))
				{
					Globals.Me.CompleteTask(TaskName.ZoomNearby);
				}
			}
		}
        // Drawn last so the current-position marker stays visible over palace, city and hero
        // icons.
        if (Globals.mapAgent.CurrentMapBlock.MapId == mb.MapId)
        {
            Texture img = (Texture)Globals.LoadResource("menus/myplace");
            GUI.DrawTexture(rcPos, img, ScaleMode.ScaleToFit);
        }
	}
	/// <summary>
	/// Places 32 invisible buttons over the country picture, one per province. Each sits at a fixed
	/// fraction of the picture's width and height, and clicking it sets selectedProvince.
	/// </summary>
	private void drawProvinePalace(Rect rcPos)
	{
		float width = rcPos.height * 0.1f;
		float height = width;
		// Each button is a square 10% of the picture height, centred on its fraction point. For a
		// 1000×600 picture the side is 60, and XinJiang's centre (230, 126) gives the rect (200,
		// 96, 60, 60).
		Rect rcBtn = new Rect(rcPos.x + rcPos.width * 0.23f - width / 2, rcPos.y + rcPos.height * 0.21f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn))
		{
			selectedProvince = Province.XinJiang;
		}
		Rect rcBtn2 = new Rect(rcPos.x + rcPos.width * 0.228f - width / 2, rcPos.y + rcPos.height * 0.506f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn2))
		{
			selectedProvince = Province.XiZhang;
		}
		Rect rcBtn3 = new Rect(rcPos.x + rcPos.width * 0.535f - width / 2, rcPos.y + rcPos.height * 0.298f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn3))
		{
			selectedProvince = Province.NeiMengGu;
		}
		Rect rcBtn4 = new Rect(rcPos.x + rcPos.width * 0.37f - width / 2, rcPos.y + rcPos.height * 0.458f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn4))
		{
			selectedProvince = Province.QingHai;
		}
		Rect rcBtn5 = new Rect(rcPos.x + rcPos.width * 0.409f - width / 2, rcPos.y + rcPos.height * 0.331f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn5))
		{
			selectedProvince = Province.GanSu;
		}
		Rect rcBtn6 = new Rect(rcPos.x + rcPos.width * 0.497f - width / 2, rcPos.y + rcPos.height * 0.407f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn6))
		{
			selectedProvince = Province.NingXia;
		}
		Rect rcBtn7 = new Rect(rcPos.x + rcPos.width * 0.5525f - width / 2, rcPos.y + rcPos.height * 0.483f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn7))
		{
			selectedProvince = Province.SanXi;
		}
		Rect rcBtn8 = new Rect(rcPos.x + rcPos.width * 0.599f - width / 2, rcPos.y + rcPos.height * 0.397f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn8))
		{
			selectedProvince = Province.ShanXi;
		}
		Rect rcBtn9 = new Rect(rcPos.x + rcPos.width * 0.44875f - width / 2, rcPos.y + rcPos.height * 0.6126f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn9))
		{
			selectedProvince = Province.SiChuan;
		}
		Rect rcBtn10 = new Rect(rcPos.x + rcPos.width * 0.809f - width / 2, rcPos.y + rcPos.height * 0.058f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn10))
		{
			selectedProvince = Province.HeiLongJiang;
		}
		Rect rcBtn11 = new Rect(rcPos.x + rcPos.width * 0.639f - width / 2, rcPos.y + rcPos.height * 0.298f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn11))
		{
			selectedProvince = Province.BeiJing;
		}
		Rect rcBtn12 = new Rect(rcPos.x + rcPos.width * 0.795f - width / 2, rcPos.y + rcPos.height * 0.198f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn12))
		{
			selectedProvince = Province.JiLin;
		}
		Rect rcBtn13 = new Rect(rcPos.x + rcPos.width * 0.724f - width / 2, rcPos.y + rcPos.height * 0.252f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn13))
		{
			selectedProvince = Province.LiaoNing;
		}
		Rect rcBtn14 = new Rect(rcPos.x + rcPos.width * 0.701f - width / 2, rcPos.y + rcPos.height * 0.351f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn14))
		{
			selectedProvince = Province.TianJin;
		}
		Rect rcBtn15 = new Rect(rcPos.x + rcPos.width * 0.655f - width / 2, rcPos.y + rcPos.height * 0.413f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn15))
		{
			selectedProvince = Province.HeBei;
		}
		Rect rcBtn16 = new Rect(rcPos.x + rcPos.width * 0.696f - width / 2, rcPos.y + rcPos.height * 0.486f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn16))
		{
			selectedProvince = Province.ShanDong;
		}
		Rect rcBtn17 = new Rect(rcPos.x + rcPos.width * 0.624f - width / 2, rcPos.y + rcPos.height * 0.55f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn17))
		{
			selectedProvince = Province.HeNan;
		}
		Rect rcBtn18 = new Rect(rcPos.x + rcPos.width * 0.723f - width / 2, rcPos.y + rcPos.height * 0.548f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn18))
		{
			selectedProvince = Province.JiangSu;
		}
		Rect rcBtn19 = new Rect(rcPos.x + rcPos.width * 0.776f - width / 2, rcPos.y + rcPos.height * 0.598f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn19))
		{
			selectedProvince = Province.ShangHai;
		}
		Rect rcBtn20 = new Rect(rcPos.x + rcPos.width * 0.754f - width / 2, rcPos.y + rcPos.height * 0.687f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn20))
		{
			selectedProvince = Province.ZheJiang;
		}
		Rect rcBtn21 = new Rect(rcPos.x + rcPos.width * 0.681f - width / 2, rcPos.y + rcPos.height * 0.61f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn21))
		{
			selectedProvince = Province.AnHui;
		}
		Rect rcBtn22 = new Rect(rcPos.x + rcPos.width * 0.663f - width / 2, rcPos.y + rcPos.height * 0.74f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn22))
		{
			selectedProvince = Province.JiangXi;
		}
		Rect rcBtn23 = new Rect(rcPos.x + rcPos.width * 0.600f - width / 2, rcPos.y + rcPos.height * 0.648f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn23))
		{
			selectedProvince = Province.HuBei;
		}
		Rect rcBtn24 = new Rect(rcPos.x + rcPos.width * 0.601f - width / 2, rcPos.y + rcPos.height * 0.743f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn24))
		{
			selectedProvince = Province.HuNan;
		}
		Rect rcBtn25 = new Rect(rcPos.x + rcPos.width * 0.522f - width / 2, rcPos.y + rcPos.height * 0.792f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn25))
		{
			selectedProvince = Province.GuiZhou;
		}
		Rect rcBtn26 = new Rect(rcPos.x + rcPos.width * 0.526f - width / 2, rcPos.y + rcPos.height * 0.658f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn26))
		{
			selectedProvince = Province.CongQin;
		}
		Rect rcBtn27 = new Rect(rcPos.x + rcPos.width * 0.402f - width / 2, rcPos.y + rcPos.height * 0.837f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn27))
		{
			selectedProvince = Province.YunNan;
		}
		Rect rcBtn28 = new Rect(rcPos.x + rcPos.width * 0.543f - width / 2, rcPos.y + rcPos.height * 0.883f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn28))
		{
			selectedProvince = Province.GuangXi;
		}
		Rect rcBtn29 = new Rect(rcPos.x + rcPos.width * 0.637f - width / 2, rcPos.y + rcPos.height * 0.858f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn29))
		{
			selectedProvince = Province.GuangDong;
		}
		Rect rcBtn30 = new Rect(rcPos.x + rcPos.width * 0.716f - width / 2, rcPos.y + rcPos.height * 0.794f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn30))
		{
            selectedProvince = Province.FuJian;
		}
		Rect rcBtn31 = new Rect(rcPos.x + rcPos.width * 0.783f - width / 2, rcPos.y + rcPos.height * 0.844f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn31))
		{
			selectedProvince = Province.TaiWan;
		}
		Rect rcBtn32 = new Rect(rcPos.x + rcPos.width * 0.586f - width / 2, rcPos.y + rcPos.height * 0.969f - height / 2, rcPos.height * 0.1f, rcPos.height * 0.1f);
		if (XGUI.Button(rcBtn32))
		{
			selectedProvince = Province.HaiNan;
		}
	}
	/// <summary>
	/// Draws the four arrow buttons that move the zoom area one step. While ZoomNearby is
	/// incomplete it also points the tutorial finger at the arrow that leads toward the player's
	/// own area.
	/// </summary>
	private void NavigateZoomMap(Rect rcMap)
	{
		int targetX = 0;
		int targetZ = 0;
        // Target is resolved only during the tutorial; afterwards it stays (0, 0).
        if (!Globals.Me.IsTaskCompleted(TaskName.ZoomNearby))
        {
            // Starts from the current zoom id and replaces it with the map id of the most specific
            // org found: province, then city, then district.
            string targetMapId = currentZoomMapId;
            ProvinceOrg po = (ProvinceOrg)mapAgent.hashProvinces[currentProvince];
            if (po != null)
            {
                targetMapId = po.MapId;
                CityOrg co = (CityOrg)po.Cities[currentCity];
                if (co != null)
                {
                    targetMapId = co.MapId;
                    DistrictOrg districtOrg = (DistrictOrg)co.Districts[currentDistrict];
                    if (districtOrg != null)
                    {
                        targetMapId = districtOrg.MapId;
                    }
                }
            }
            // The target is turned into a level-2 zoom id so its indices compare with
            // currentZoomMapId's.
            string targetZoomMapId = Utils.Mapid2ZoomMapid(targetMapId, 2);
            Utils.Mapid2MapIndex(targetZoomMapId, out targetX, out targetZ);
        }
		int currentX, currentZ;
		Utils.Mapid2MapIndex(currentZoomMapId, out currentX, out currentZ);
		Rect rcLeft = new Rect(rcMap.x, rcMap.y + rcMap.height * 0.4f, rcMap.width * 0.1f, rcMap.height * 0.2f);
		Rect rcTop = new Rect(rcMap.x + rcMap.width * 0.45f, rcMap.y, rcLeft.width, rcLeft.height);
		Rect rcRight = new Rect(rcMap.x + rcMap.width - rcLeft.width, rcLeft.y, rcLeft.width, rcLeft.height);
		Rect rcBottom = new Rect(rcTop.x, rcMap.y + rcMap.height - rcLeft.height, rcLeft.width, rcLeft.height);
		// X is matched first (up or down), then Z (left or right), so the finger shows one axis at
		// a time.
		if (currentX > targetX)
		{
			// The finger on the top arrow is nudged down half a button so it stays inside the map.
			NewerWizard.DrawTaskFinger(TaskName.ZoomNearby, TaskTipFinger.ZoomNav, new Rect(rcTop.x, rcTop.y + rcTop.height * 0.5f, rcTop.width, rcTop.height));
		}
		else if (currentX < targetX)
		{
			NewerWizard.DrawTaskFinger(TaskName.ZoomNearby, TaskTipFinger.ZoomNav, rcBottom);
		}
		else if (currentZ > targetZ)
		{
			NewerWizard.DrawTaskFinger(TaskName.ZoomNearby, TaskTipFinger.ZoomNav, rcLeft);
		}
		else if (currentZ < targetZ)
		{
			NewerWizard.DrawTaskFinger(TaskName.ZoomNearby, TaskTipFinger.ZoomNav, rcRight);
		}
        // Left and right change Z; up and down change X. Each move rebuilds the zoom id at level
        // 2, drops the block selection and asks the agent to load hero data for the new area.
        Texture img = (Texture)Globals.LoadResource("menus/leftbtn");
		if (XGUI.Button(rcLeft, img))
		{
			currentZ--;
			currentZoomMapId = Utils.getMapKey(currentX, currentZ, 2);
            selectedMB = null;
            mapAgent.AsyncLoadZoomHeroResource(currentZoomMapId);
		}
        img = (Texture)Globals.LoadResource("menus/upbtn");
        if (XGUI.Button(rcTop, img))
		{
			currentX--;
			currentZoomMapId = Utils.getMapKey(currentX, currentZ, 2);
            selectedMB = null;
            mapAgent.AsyncLoadZoomHeroResource(currentZoomMapId);
		}
        img = (Texture)Globals.LoadResource("menus/rightbtn");
        if (XGUI.Button(rcRight, img))
		{
			currentZ++;
			currentZoomMapId = Utils.getMapKey(currentX, currentZ, 2);
            selectedMB = null;
            mapAgent.AsyncLoadZoomHeroResource(currentZoomMapId);
		}
        img = (Texture)Globals.LoadResource("menus/downbtn");
        if (XGUI.Button(rcBottom, img))
		{
			currentX++;
			currentZoomMapId = Utils.getMapKey(currentX, currentZ, 2);
            selectedMB = null;
            mapAgent.AsyncLoadZoomHeroResource(currentZoomMapId);
		}
	}
    /// <summary>
    /// Draws the zoom map area. Land mode shows a scrollable country picture with province buttons.
    /// City and Hero modes draw the background, the navigation arrows and every loaded block that
    /// lies inside the current zoom area at its grid cell.
    /// </summary>
    private void drawZoomMapBlock(Rect rcMap)
	{
        if (string.IsNullOrEmpty(currentZoomMapId))
        {
            return;
        }
        if (currentZoomMode == ZoomMode.Land)
        {
            // The country picture is as wide as the screen and keeps its aspect ratio. For a
            // 1666.25 px screen it is 1000 px tall, and it scrolls when taller than rcMap.
            Rect rcMainClient = new Rect(rcMap.x, rcMap.y, Screen.width, Screen.width / 1.66625f);
            this.scrollZoomCountry = XGUI.BeginScrollView(rcMap, scrollZoomCountry, rcMainClient);
            Texture imgCountry = (Texture)Globals.LoadResource("menus/country");
            Rect rcCountry = new Rect(0, 0, rcMainClient.width, rcMainClient.height);
            GUI.DrawTexture(rcCountry, imgCountry);
            drawProvinePalace(rcCountry);
            XGUI.EndScrollView();
            return;
        }
		GUI.DrawTexture(rcMap, picBackgroundMap);
		
		NavigateZoomMap(rcMap);
        int idxLat, idxLon, zoom;
        // The zoom level decoded from the current id is passed to Mapid2ZoomMapPos so block cells
        // are laid out at that level.
        Utils.Mapid2MapIndex(currentZoomMapId, out idxLat, out idxLon, out zoom);
        // MapBlocks is locked while it is enumerated, because the agent adds blocks as async loads
        // finish.
        lock (mapAgent.MapBlocks.SyncRoot)
		{
			foreach (DictionaryEntry de in mapAgent.MapBlocks)
			{
                MapBlock lmb = (MapBlock)de.Value;
                if (Utils.ContainsMapBlock(currentZoomMapId, lmb.MapId))
                {
                    string mapId = null;
					int m_x = 0;
					int m_z = 0;
					float width = 0;
					float height = 0;
                    Utils.Mapid2ZoomMapPos(lmb.MapId, zoom, out mapId, out m_x, out m_z, out width, out height);

                    // Sizes from Mapid2ZoomMapPos are in main-map pixels and are rescaled to
                    // fit the smaller zoom rect.
                    width = width * rcMap.width / rcMapRegion.width;
                    height = height * rcMap.height / rcMapRegion.height;
                    // m_x and m_z are the block's column and row inside the zoom area, so each
                    // cell sits at a whole multiple of the scaled cell size.
                    Rect rcPos = new Rect(rcMap.x + m_x * width, rcMap.y + m_z * height, width, height);
                    drawHeroLand4ZoomMapBlock(rcPos, lmb);
                }
			}
		}
	}
	/// <summary>
	/// Horizontal scrolling strip of the heroes captured when the block was clicked, with the owner
	/// name below each. Tapping a hero opens the HeroInfo popup.
	/// </summary>
	private void drawSelectMBHeros(Rect rcMain)
	{
		if (selectedMB == null || alMainHerosInMB == null)
		{
			return;
		}
		// Square slots 20 px shorter than the strip, leaving room for the name label. The scroll
		// content is count slots wide.
		int count = alMainHerosInMB.Count;
		float width = rcMain.height - 20f;
		float height = width;
		Rect rcMainClient = new Rect(rcMain.x, rcMain.y, count * width, rcMain.height);
		this.scrollSelectMBHeros = XGUI.BeginScrollView(rcMain, scrollSelectMBHeros, rcMainClient);
		lock (alMainHerosInMB.SyncRoot)
		{
			for (int i = 0; i < count; i++)
			{
				Rect rcPos = new Rect(width * (float)i, 0f, width, height);
				MovingHero mh = (MovingHero)alMainHerosInMB[i];
				bool bSelect = ClientCombatHero.UI_DrawHeroSimple(mh.hero, new Rect(rcPos.x + rcPos.width * 0.07f, rcPos.y, rcPos.width * 0.85f, rcPos.height), true);
				if (bSelect)
				{
					selectedHero4Info = mh.hero;
					stackPopup.Push(SubWindowType.HeroInfo);
				}
                Rect heroLableRect = new Rect(rcPos.x, rcPos.y + rcPos.height, rcPos.width, 20f);
                XGUI.Label(heroLableRect, mh.hero.ownerName, TextAlignment.Center, Globals.SFont, Color.black);
            }
		}
		XGUI.EndScrollView();
	}
	/// <summary>
	/// Handles only the HeroInfo popup; any other popup type on the stack is ignored here.
	/// </summary>
	private void OnShowZoomPopup()
	{
		SubWindowType w = (SubWindowType)(int)stackPopup.Peek();
		switch (w)
		{
		case SubWindowType.HeroInfo:
			drawPopWin4HeroInfo();
			break;
		}
	}
    /// <summary>
    /// Bottom panel of the zoom view. It shows province details in Land mode, otherwise the clicked
    /// block's heroes (Hero mode) or land facts (City mode), with a tip when nothing is selected.
    /// </summary>
    private void drawZoomInfoPanel(Rect rcInfoPanel)
	{
        Rect rcSelect = new Rect(rcInfoPanel.x + rcInfoPanel.width * 0.07f, rcInfoPanel.y + rcInfoPanel.height * 0.25f, rcInfoPanel.width * 0.87f, rcInfoPanel.height * 0.7f);
		if (currentZoomMode == ZoomMode.Land)
		{
			// XinJiang and END both fall through to the tip instead of province details.
			if (selectedProvince == Province.XinJiang || selectedProvince == Province.END)
			{
				XGUI.Label(rcInfoPanel, Globals.locHelper.ToLoc("ZoomCountryTip"), TextAlignment.Center, Globals.MFont, Color.black);
			}
			else
			{
                drawSelectedProvince(rcSelect);
			}
		}
		else
		{
			if (selectedMB == null || alMainHerosInMB == null)
			{
				XGUI.Label(rcInfoPanel, Globals.locHelper.ToLoc("ZoomInfoTip"), TextAlignment.Center, Globals.MFont, Color.black);
                return;
			}
            if (currentZoomMode == ZoomMode.Hero)
            {
                drawSelectMBHeros(rcSelect);
                return;
            }
            drawSelectMBLand(rcSelect);
		}
        
	}
    /// <summary>
    /// Shows the selected province's localized name, coordinates and landlord. Provinces are keyed
    /// in hashProvinces by localized name, and a missing one is added as a new ProvinceOrg.
    /// </summary>
    private void drawSelectedProvince(Rect rcLand)
    {
        string strProvince = Globals.locHelper.ToLoc(selectedProvince.ToString());
        ProvinceOrg po;
        if (!mapAgent.hashProvinces.Contains(strProvince))
        {
            po = new ProvinceOrg(strProvince);
            mapAgent.hashProvinces.Add(strProvince, po);
        }
        else
        {
            po = (ProvinceOrg)mapAgent.hashProvinces[strProvince];
        }
        Rect rc = new Rect(rcLand.x + rcLand.width * 0.1f, rcLand.y + rcLand.height * 0.1f, rcLand.width * 0.2f, rcLand.height * 0.27f);
        XGUI.Label(rc, strProvince, TextAlignment.Left, Globals.MFont, Color.black);

        Rect rc2 = new Rect(rc.x, rc.y + rc.height, rc.width, rc.height);
        int x, z;
        // A province without a map id shows "0, 0".
        if (!string.IsNullOrEmpty(po.MapId))
        {
            Utils.Mapid2MapIndex(po.MapId, out x, out z);
        }
        else
        {
            x = 0; z = 0;
        }
        // Coordinates are printed as "z, x", matching drawMapInfo.
        XGUI.Label(rc2, z+", "+x, TextAlignment.Left, Globals.MFont, Color.black);

        Rect rcOwner = new Rect(rc2.x, rc2.y + rc2.height, rc.width, rc.height);
        XGUI.Label(rcOwner, Globals.locHelper.ToLoc("LandLord") + ": " + po.OwnerName, TextAlignment.Left, Globals.MFont, Color.black);
        Debug.Log(po.Cities.Count);
    }
	/// <summary>
	/// Lays out the clicked block's facts in columns: city picture, then name and camp, then owner,
	/// then the counts of the four material kinds.
	/// </summary>
	private void drawSelectMBLand(Rect rcLand)
	{
        Rect rcLabel = new Rect(rcLand.x, rcLand.y, rcLand.height, rcLand.height * 0.15f);
        XGUI.Label(rcLabel, Globals.locHelper.ToLoc("OwnerPower"), TextAlignment.Center, Globals.SFont, Color.black);
        Rect rcImg = new Rect(rcLand.x, rcLabel.y + rcLabel.height, rcLand.height * 0.75f, rcLand.height * 0.85f);

        Texture imgCity = (Texture)Globals.LoadResource("menus/city");
        GUI.DrawTexture(rcImg, imgCity, ScaleMode.ScaleToFit);
        Rect rcName = new Rect(rcLabel.x + rcLabel.width + offset, rcLabel.y, rcLabel.width, rcLand.height * 0.25f);
        XGUI.Label(rcName, Globals.locHelper.ToLoc("Name") + ":", TextAlignment.Center, Globals.SFont, Color.black);
        rcName.y = rcName.y + rcName.height;
        XGUI.Label(rcName, string.IsNullOrEmpty(selectedMB.name) ? Globals.locHelper.ToLoc("None") : selectedMB.name, TextAnchor.UpperCenter, Globals.SFont, Color.black);
        rcName.y = rcName.y + rcName.height;
        XGUI.Label(rcName, Globals.locHelper.ToLoc("Camp") + ":", TextAlignment.Center, Globals.SFont, Color.black);
        rcName.y = rcName.y + rcName.height;
        XGUI.Label(rcName, Globals.locHelper.ToLoc(selectedMB.ownerRace.ToString()), TextAnchor.UpperCenter, Globals.SFont, Color.black);
        rcImg = new Rect(rcName.x + rcName.width, rcLabel.y, rcLand.width * 0.2f, rcLand.height * 0.25f);
        XGUI.Label(rcImg, Globals.locHelper.ToLoc("OwnerName") + ":", TextAlignment.Left, Globals.SFont, Color.black);
        rcImg.y = rcImg.y + rcImg.height;
        if (string.IsNullOrEmpty(selectedMB.ownerName))
        {
            XGUI.Label(rcImg, Globals.locHelper.ToLoc("None"), TextAnchor.UpperLeft, Globals.SFont, Color.black);
        }
        else
        {
            XGUI.Label(rcImg, selectedMB.ownerName, TextAnchor.UpperLeft, Globals.SFont, Color.black);
        }
        Rect rcMaterial = new Rect(rcImg.x + rcImg.width, rcLabel.y, rcLand.width * 0.2f, rcLand.height * 0.25f);
        XGUI.Label(rcMaterial, Globals.locHelper.ToLoc("woodKuang") + " : " + selectedMB.GetMaterialCount(MaterialType.wood), TextAlignment.Left, Globals.SFont, Color.black);
        rcMaterial.y = rcMaterial.y + rcMaterial.height;
        XGUI.Label(rcMaterial, Globals.locHelper.ToLoc("stoneKuang") + " :    " + selectedMB.GetMaterialCount(MaterialType.stone), TextAlignment.Left, Globals.SFont, Color.black);
        rcMaterial.y = rcMaterial.y + rcMaterial.height;
        XGUI.Label(rcMaterial, Globals.locHelper.ToLoc("ironKuang") + " :    " + selectedMB.GetMaterialCount(MaterialType.iron), TextAlignment.Left, Globals.SFont, Color.black);
        rcMaterial.y = rcMaterial.y + rcMaterial.height;
        XGUI.Label(rcMaterial, Globals.locHelper.ToLoc("crystalKuang") + " : " + selectedMB.GetMaterialCount(MaterialType.crystal), TextAlignment.Left, Globals.SFont, Color.black);
	}
	/// <summary>
	/// Zoom view layout: a left menu column 15% wide, the map to its right, and the info panel
	/// across the bottom 30%. The map is drawn first so the menu's full-screen frame texture lies
	/// over it.
	/// </summary>
	private void ShowSubWindow4Zoom()
	{
		Rect rcLeftPanel = new Rect(0,0, Screen.width * 0.15f, Screen.height * 0.7f);
		Rect rcMapBlock = new Rect(Screen.width * 0.15f, Screen.height * 0.05f, Screen.width - rcLeftPanel.width, Screen.height * 0.65f);
		Rect rcInfoPanel = new Rect(0, rcLeftPanel.y + rcLeftPanel.height, Screen.width, Screen.height * 0.3f);
		drawZoomMapBlock(rcMapBlock);
		drawZoomMenuPanel(rcLeftPanel);
		drawZoomInfoPanel(rcInfoPanel);
	}
    /// <summary>
    /// Draws a hero's card box as a grid 5 wide and 2 (armed) or 4 (unarmed) tall. Slot i sits at
    /// column i % 5 and row i / 5, so slot 7 is column 2, row 1.
    /// </summary>
    private void drawCardsInBox(Rect rcBox, Hero h, ArrayList cards, bool bArmed)
	{
		int w_count = 5;
		int h_count = bArmed ? 2 : 4;
		// Slots are drawn up to the shown hero's box capacity, not up to the number of cards.
		// Slots past the card count stay empty, and cards past capacity are not drawn.
		int total = bArmed? h.maxArmedBox : h.maxInvBox;
		float width = (rcBox.width-offset/2) / w_count;
		float height = (rcBox.height - offset/2) / h_count;
		GUI.BeginGroup(rcBox);
		for (int i = 0; i < total; i++)
		{
			Card c = null;
			int w_index = i % w_count;
			int h_index = i / w_count;
			Rect rcItem = new Rect(w_index * width, h_index * height+2, width, height);
			if (i < cards.Count)
			{
                // Card slots are narrowed to a 1:1.25 card shape centred in the cell and inset 3
                // px top and bottom.
                rcItem.x = rcItem.x + (rcItem.width - rcItem.height / 1.25f) / 2;
				rcItem.width = rcItem.height / 1.25f;

				rcItem.y = rcItem.y + 3;
				rcItem.height = rcItem.height - 6;


				c = (Card)cards[i];

				Texture imgCard = (Texture)Globals.LoadResource("cards/" + c.cardId);
				// First click selects a card; clicking the selected card again opens CardDetails
				// and pushes the current window for Return.
				if (XGUI.Button(rcItem, imgCard, selectedCard4Details == c))
				{
					if (selectedCard4Details == c)
					{
						stackWindow.Push(idSubWindow);
						idSubWindow = SubWindowType.CardDetails;
					}
					else
					{
						selectedCard4Details = c;
					}
				}
			}
		}
		GUI.EndGroup();
	}
	/// <summary>
	/// Bag window for the active hero, or for the main hero when the active one is the player. It
	/// shows stats, both card boxes and arm/unarm actions. currentHero must already be set from the
	/// bag button, because the totals shown come from it.
	/// </summary>
	private void ShowSubWindow4HeroBag(Rect rcScreen)
	{
		Hero h = Globals.Me.ActiveHero;
		if (Globals.Me.ActiveHero.bPlayer)
		{
			if(Globals.Me.MainHero != null)
				h = Globals.Me.MainHero;
		}
		// A player hero has no bag, so the window pops back to the previous one; this frame is
		// still drawn.
		if (h.bPlayer)
			idSubWindow = (SubWindowType)stackWindow.Pop();
		XGUI.Window(Globals.locHelper.ToLoc("Bag"));
		Rect rcClient = new Rect(rcScreen.x + rcScreen.width * 0.05f, rcScreen.y + rcScreen.height * 0.18f, rcScreen.width - rcScreen.width * 0.1f, rcScreen.height * 0.8f);
		GUI.BeginGroup(rcClient);
		Rect rcBtn = new Rect(rcClient.width * 0.1f, 0, rcClient.width * 0.2f, rcClient.height * 0.1f);
		XGUI.DefaultButton(rcBtn, Globals.locHelper.ToLoc("Armed"));
		Rect rcHero = new Rect(0, rcClient.height * 0.11f, rcClient.height * 0.3f * 0.86f, rcClient.height * 0.3f);
		Texture imgBox = (Texture)Globals.LoadResource("menus/herobox");
        GUI.DrawTexture(rcHero, imgBox);
        ClientCombatHero.UI_DrawHeroSimple(h, rcHero, true);
        Rect rcChip = new Rect(rcHero.x + rcHero.width + offset, rcHero.y, rcClient.width * 0.5f - rcHero.width - offset, rcHero.height);

        Texture imgChip = (Texture)Globals.LoadResource("menus/city/mergebg");
        GUI.DrawTexture(rcChip, imgChip);
        rcChip.width = rcChip.width / 4;
        rcChip.height = rcChip.height / 4;
        int Font = Globals.MFont;
		Color c = Color.blue;
        XGUI.Label(rcChip, Globals.locHelper.ToLoc("PhysicalAttack") + ":", TextAlignment.Center, Font, Color.black);
        rcChip.x = rcChip.x + rcChip.width;
        // Base values come from the hero plus its troop, and totals come from currentHero. A gain
        // is shown as "base+bonus": strength 20, troop attack 10 and total 45 give "30+15".
        int baseP = h.strength + (h.Troop != null ? h.Troop.PhysicalAttack : 0);
        string strValue = currentHero.PhysicalAttack - baseP > 0 ? baseP + "+" + (currentHero.PhysicalAttack - baseP).ToString() : baseP.ToString();
        XGUI.Label(rcChip, strValue, TextAlignment.Left, Font, c);

        rcChip.x = rcChip.x + rcChip.width;
        XGUI.Label(rcChip, Globals.locHelper.ToLoc("PhysicalDefend"), TextAlignment.Center, Font, Color.black);
        rcChip.x = rcChip.x + rcChip.width;
        baseP = h.Troop != null ? h.Troop.PhysicalDefend : 0;
        strValue = currentHero.PhysicalDefend - baseP > 0 ? baseP + "+" + (currentHero.PhysicalDefend - baseP).ToString() : baseP.ToString();
        XGUI.Label(rcChip, strValue, TextAlignment.Left, Font, c);
        

        rcChip.x = rcHero.x + rcHero.width + offset;
        rcChip.y = rcChip.y + rcChip.height;
         XGUI.Label(rcChip, Globals.locHelper.ToLoc("MagicAttack") + ":", TextAlignment.Center, Font, Color.black);
        rcChip.x = rcChip.x + rcChip.width;
        baseP = h.intelligence + (h.Troop != null ? h.Troop.MagicAttack : 0);
        strValue = currentHero.MagicAttack - baseP > 0 ? baseP + "+" + (currentHero.MagicAttack - baseP).ToString() : baseP.ToString();
        XGUI.Label(rcChip, strValue, TextAlignment.Left, Font, c);

        rcChip.x = rcChip.x + rcChip.width;
        XGUI.Label(rcChip, Globals.locHelper.ToLoc("MagicDefend") + ":", TextAlignment.Center, Font, Color.black);
        rcChip.x = rcChip.x + rcChip.width;
        baseP = h.Troop != null ? h.Troop.MagicDefend : 0;
        strValue = currentHero.MagicDefend - baseP > 0 ? baseP + "+" + (currentHero.MagicDefend - baseP).ToString() : baseP.ToString();
        XGUI.Label(rcChip, strValue, TextAlignment.Left, Font, c);
        
        rcChip.x = rcHero.x + rcHero.width + offset;
        rcChip.y = rcChip.y + rcChip.height;
         XGUI.Label(rcChip, Globals.locHelper.ToLoc("Speed") + ":", TextAlignment.Center, Font, Color.black);
        rcChip.x = rcChip.x + rcChip.width;
        baseP = h.agile;
        strValue = currentHero.Speed - baseP > 0 ? baseP + "+" + (currentHero.Speed - baseP).ToString() : baseP.ToString();
        XGUI.Label(rcChip, strValue, TextAlignment.Left, Font, c);

        rcChip.x = rcChip.x + rcChip.width;
        XGUI.Label(rcChip, Globals.locHelper.ToLoc("HitMissRate") + ":", TextAlignment.Center, Font, Color.black);
        rcChip.x = rcChip.x + rcChip.width;
		// Rates are blue when they equal the base derived from the hero (agile × 0.005 here, so
		// agile 40 gives 0.2) and green otherwise. They are shown as a percentage.
		float rate = currentHero.HitMissRate;
		float baseRate = h.agile * 0.005f;
		Color c1 = rate == baseRate ? Color.blue : Color.green;
        XGUI.Label(rcChip, currentHero.HitMissRate * 100 + "%", TextAlignment.Left, Font, c1);
        
        rcChip.x = rcHero.x + rcHero.width + offset;
        rcChip.y = rcChip.y + rcChip.height;
        XGUI.Label(rcChip, Globals.locHelper.ToLoc("StrongHitRate") + ":", TextAlignment.Center, Font, Color.black);
        rcChip.x = rcChip.x + rcChip.width;
        rate = currentHero.StrongHitRate;
		baseRate = h.luck * 0.005f;
		c1 = rate == baseRate ? Color.blue : Color.green;
        XGUI.Label(rcChip, currentHero.StrongHitRate * 100 + "%", TextAlignment.Left, Font, c1);

        rcChip.x = rcChip.x + rcChip.width;
        XGUI.Label(rcChip, Globals.locHelper.ToLoc("ExtraBenefitRate") + ":", TextAlignment.Center, Font, Color.black);
        rcChip.x = rcChip.x + rcChip.width;
        rate = currentHero.ExtraBenefitRate;
		// Extra benefit base is luck × 0.001, so luck 50 gives 0.05, shown as 5%.
		baseRate = h.luck * 0.001f;
		c1 = rate == baseRate ? Color.blue : Color.green;
        XGUI.Label(rcChip, currentHero.ExtraBenefitRate * 100 + "%", TextAlignment.Left, Font, c1);
        
		Rect rcArmedBox = new Rect(0, rcClient.height * 0.45f, rcClient.width * 0.5f, rcClient.height * 0.3f);
		Texture imgArmedBox = (Texture)Globals.LoadResource("menus/armedbox");
		GUI.DrawTexture(rcArmedBox, imgArmedBox);
        this.drawCardsInBox(rcArmedBox, h, h.CardsInHeroArmed, true);
		Rect rcPacket = new Rect(rcClient.width * 0.7f, rcBtn.y, rcClient.width * 0.2f, rcClient.height * 0.1f);
		XGUI.DefaultButton(rcPacket, Globals.locHelper.ToLoc("Packet"));
		Rect rcUnArmedBox = new Rect(rcClient.width * 0.5f + offset, rcHero.y, rcClient.width * 0.5f - offset, rcClient.height * 0.64f);
		Texture imgUnArmedBox = (Texture)Globals.LoadResource("menus/unarmedbox");
		GUI.DrawTexture(rcUnArmedBox, imgUnArmedBox);
		this.drawCardsInBox(rcUnArmedBox, h, h.CardsInHeroUnarmed, false);
		Rect rcVerb = new Rect(rcBtn.x, rcClient.height - offset/2 - rcBtn.height, rcBtn.width, rcBtn.height);
		// An armed card offers Unarmed. An unarmed card offers Armed, shown grey when the armed
		// box is full. With no card selected the button is always grey.
		if (selectedCard4Details != null)
		{
			if (selectedCard4Details.armed > 0)
			{
				if (XGUI.DefaultButton(rcVerb, Globals.locHelper.ToLoc("Unarmed")))
				{
					h.UnarmedCard(selectedCard4Details);
					// currentHero is rebuilt after every equipment change so the stat totals above
					// reflect it next frame.
					currentHero = new ClientCombatHero(h);
				}
			}
			else
			{
                if (h.CardsInHeroArmed.Count >= h.maxArmedBox)
				{
					XGUI.DefaultButton(rcVerb, Globals.locHelper.ToLoc("Armed"), Color.grey);
				}
                else if (XGUI.DefaultButton(rcVerb, Globals.locHelper.ToLoc("Armed")))
				{
                    h.ArmedCard(selectedCard4Details);
					currentHero = new ClientCombatHero(h);
					if (!Globals.Me.IsTaskCompleted(TaskName.ArmCard))
					{
						MessageBox.ShowTaskAward(TaskName.ArmCard);
					}
				}
			}
		}
		else
		{
			XGUI.DefaultButton(rcVerb, Globals.locHelper.ToLoc("Armed"), Color.grey);
		}
		if (selectedCard4Details == null)
		{
			NewerWizard.DrawTaskFinger(TaskName.ArmCard, TaskTipFinger.BagSelectCard, rcUnArmedBox);
		}
		else
		{
			NewerWizard.DrawTaskFinger(TaskName.ArmCard, TaskTipFinger.BagArmCard, rcVerb);
		}
		Rect rcReturn = new Rect(rcPacket.x, rcVerb.y, rcVerb.width, rcVerb.height);
		if (XGUI.DefaultButton(rcReturn, Globals.locHelper.ToLoc("Return")))
		{
			// Return pops the window that opened the bag.
			idSubWindow = (SubWindowType)(int)stackWindow.Pop();
		}
		GUI.EndGroup();
	}
	/// <summary>
	/// Main map view. Drawing order sets layering: background, resources, location, chat ticker,
	/// the frame and buttons, then materials and heroes on top.
	/// </summary>
	private void ShowSubWindow4Main()
	{
        drawMapBackground();
        drawResources();
        drawMapInfo();
        drawBriefMessages();
        drawMenuPanel();
        drawMaterials();
        drawHeros();
        // The combat tutorial finger shows only on the bare main view with no popup.
        if (idSubWindow == SubWindowType.Main && stackPopup.Count == 0)
        {
            NewerWizard.DrawTaskFinger(TaskName.Combat, TaskTipFinger.CombatTargetMonster);
        }
	}
	private void OnApplicationQuit()
	{
		mapAgent.Stop();
	}
	/// <summary>
	/// Handles at most one queued message per call, doing main-thread work such as texture loads,
	/// scene switches and animations for events raised elsewhere. Tips are refreshed after any
	/// message, but not when the queue was empty.
	/// </summary>
	private void MessageProc()
	{
        Message msg = Globals.msgQueue.GetMessage();
		if (msg == null)
		{
			return;
		}
        switch (msg.message)
		{
        // The block's resource and hero grids are rebuilt here, on the thread that draws them.
        case MessageType.WM_CLIENT_FILLRESOURCE:
                MapBlock mb = (MapBlock)msg.lparam;
                mb.FillResourceMatrix();
                break;
        case MessageType.WM_CLIENT_FILLHERO:
                mb = (MapBlock)msg.lparam;
                mb.FillHeroMatrix();
                break;
        // A map update carries the new picture bytes itself.
        case MessageType.WM_CLIENT_UPDATEMAP:
                byte[] bPic = (byte[])msg.lparam;
                picBackgroundMap.LoadImage(bPic);
                break;
        case MessageType.WM_CLIENT_MAPINFO:
                // Reloads from the current block only when its picture is longer than 128 bytes,
                // then frees assets no longer referenced.
                if (mapAgent.CurrentMapBlock.mapPic != null && mapAgent.CurrentMapBlock.mapPic.Length > 128)
                {
                    picBackgroundMap.LoadImage(mapAgent.CurrentMapBlock.mapPic);
                    Resources.UnloadUnusedAssets();
                }
                break;
        // Entering a city sets the active city id and switches to the City scene; the map-city
        // message uses -1 as its id.
        case MessageType.WM_CLIENT_ENTERCITY:
                City city = (City)msg.wparam;
                Globals.Me.activeCityId = city.id;
                Globals.LoadGameObject("City");
                break;
        case MessageType.WM_CLIENT_ENTERMAPCITY:
                Globals.Me.activeCityId = -1;
                Globals.LoadGameObject("City");
                
                break;
        case MessageType.WM_CLIENT_ADDCITY:
                mb = (MapBlock)msg.lparam;
                GameCity cp = (GameCity)msg.wparam;
                // Break inside the lock leaves the switch, and the lock is released. A city
                // already known to the player is not added again.
                lock (Globals.Me.hashCities.SyncRoot)
                {
                    if (Globals.Me.hashCities.ContainsKey(cp.id))
                    {
                        break;
                    }
                    mb.AddCity(cp);
                    // Only the player's own new city is added to their list, opened at once and
                    // rewarded if BuildCity is still open.
                    if (cp.ownerid == Globals.Me.guidUser)
                    {
                        Globals.Me.AddCity(cp);
                        Globals.Me.activeCityId = cp.id;
                        Globals.LoadGameObject("City");
                        if (!Globals.Me.IsTaskCompleted(TaskName.BuildCity))
                        {
                            MessageBox.ShowTaskAward(TaskName.BuildCity);
                        }
                    }
                }
                break;
        case MessageType.WM_CLIENT_STARTBATTLE:
                // wparam carries the target and lparam the boxed hero id. Starting a battle clears
                // the active city and makes that hero active.
                object target = msg.wparam;
                long heroId = (long)msg.lparam;
                Globals.Me.activeCityId = -1;
                Globals.Me.activeHeroId = heroId;
                Globals.mapAgent.StartCombatOnMap(Globals.Me.ActiveHero, target);
                break;
        case MessageType.WM_CLIENT_WORLDHEROS:
                // Every received hero is appended to others, with no duplicate check.
                lock (others.SyncRoot)
				{
                    foreach (DictionaryEntry de in (Hashtable)msg.wparam)
					{
                        Hero hero = (Hero)de.Value;
                        others.Add(hero);
                    }
				}
                break;
        case MessageType.WM_CLIENT_AWARDMATERIAL:
                MaterialType type = (MaterialType)(int)msg.wparam;
                int count = (int)msg.lparam;
                // The award animation starts at the active hero's cell.
                Rect rcTarget = MapBlock.GetMapCellRect(Globals.Me.ActiveHero.xpos, Globals.Me.ActiveHero.ypos);
                AnimationHelper.AwardMaterial((int)type, count, rcTarget);
                break;
        case MessageType.WM_CLIENT_DIG:
                DigPdu digpdu = (DigPdu)msg.wparam;
                int x = digpdu.XPos;
                int z = digpdu.YPos;
                // The dug cell is marked for every dig message; the animation plays only for the
                // player's own dig that found something.
                mapAgent.CurrentMapBlock.FillDig(x, z);
                DigType digId = digpdu.DigId;
                if (digpdu.UserGuid == Globals.Me.guidUser && digId != DigType.None)
                {
                    Rect rcCell = MapBlock.GetMapCellRect(x, z);
                    // The effect rect is twice the cell width, centred on the cell.
                    rcCell.x = rcCell.x - rcCell.width  / 2;
                    rcCell.width = rcCell.width * 2;
                    // DigType values below WoodBox are materials and are passed on as the material
                    // index. Values from WoodBox upward are treasure boxes, and subtracting
                    // WoodBox gives the box index starting at 0.
                    if (digId < DigType.WoodBox)
                    {
                        AnimationHelper.AwardMaterial((int)digId, digpdu.Num, rcCell);
                    }
                    else
                    {
                        AnimationHelper.AwardTBox((BoxType)(digId - DigType.WoodBox), rcCell);
                    }
                }
                break;
		default:
			Debug.Log("Received unknown message:" + msg.message);
			break;
		}
		Globals.UpdateTips();
	}
	/// <summary>
	/// Ticker above the map showing one chat line at a time, with a bubble button that opens chat.
	/// It advances to the next line once more than five seconds have passed since the last switch,
	/// wrapping to the first.
	/// </summary>
	private void drawBriefMessages()
	{
		if (idSubWindow != SubWindowType.Main)
		{
			return;
		}
        // Box starts at 35% of the width and leaves 40 px on its right for the bubble button.
        Rect rect = new Rect(rcPanelRegion.x + rcPanelRegion.width * 0.35f, rcMapRegion.y + offset/2, rcPanelRegion.width * 0.64f - 40f, 30f);

        GUI.Box(rect, string.Empty);
        Rect rc = new Rect(rect.x + rect.width, rect.y, 40f, 30f);
        Texture img = (Texture)Globals.LoadResource("menus/qipao");
        // The bubble opens chat, as the city's chat button does.
        if (XGUI.Button(rc, img) && !IsGUIDisabled())
        {
            stackWindow.Push(idSubWindow);
            idSubWindow = SubWindowType.SNS;
            indexChatClass = 0;
            bShowPlayerPopupMenu = false;
        }
        lock (Globals.mapAgent.arrayAllMessages.SyncRoot)
        {
            int count = Globals.mapAgent.arrayAllMessages.Count;

            // Nothing is shown when there are no messages or the index is past the end.
            if (count > 0 && indexBreifMsg < count)
            {
                ChatMessage cm = (ChatMessage)Globals.mapAgent.arrayAllMessages[indexBreifMsg];
                if (cm.Type == ChatType.Text)
                {
                    string str = "[" + Globals.locHelper.ToLoc(cm.SpeakerName) + "]:" + cm.Text;
                    XGUI.Label(new Rect(rect.x + offset * 2 , rect.y+offset/2, rect.width - 4 * offset, rect.height - offset), str, TextAlignment.Left, Globals.MFont, Color.white);
                    
                }
                else
                {
                    string speakerName = "[" + Globals.locHelper.ToLoc(cm.SpeakerName) + "]:";
                    // Speaker label width is estimated at 13 px per character so the voice icon
                    // follows it.
                    float nameLength = speakerName.Length * 13f;
                    Rect rcSp	= new Rect(rect.x + offset *2 , rect.y+offset/2, nameLength, rect.height - offset);
                    XGUI.Label(rcSp, speakerName, TextAlignment.Left, Globals.MFont, Color.white);
                    Texture imgVoice = (Texture)Globals.LoadResource("menus/voice");
                    Rect rcVoice = new Rect(rcSp.x + rcSp.width, rcSp.y, rcSp.height * 2, rcSp.height);
                    XGUI.Button(rcVoice , imgVoice);
                }
                DateTime date = DateTime.Now;
                if (date.Subtract(lastMsgShow).Seconds > 5)
                {
                    indexBreifMsg = indexBreifMsg + 1;
                    // Modulo wraps the index: with 3 messages, index 2 becomes 0.
                    indexBreifMsg = indexBreifMsg % count;
                    lastMsgShow = date;
                }
            }
        }
	}
    /// <summary>
    /// City switch popup for Globals.Me.SwitchedCity. Id -1 is the "build here" slot: OK builds at
    /// the active hero. A real city goes to its block and loads the City scene on OK. The arrows
    /// cycle cities and move the map to each real one.
    /// </summary>
    private void drawSwitchCities()
	{
		GameCity city = Globals.Me.SwitchedCity;
        Rect rcCenter = new Rect(Screen.width * 0.5f - 220f, Screen.height * 0.1f, 430, 230);
		Rect rcPopup;

        string strTip = city.id == -1 ? "Build" : "SelectCity";
        XGUI.DialogResult rtn = XGUI.ConfirmPopupWindow(rcCenter, strTip, out rcPopup);
		if (rtn == XGUI.DialogResult.Cancel)
		{
			stackPopup.Pop();
		}
		else if (rtn == XGUI.DialogResult.OK)
		{
			stackPopup.Pop();
			if (city.id != -1)
			{
				mapAgent.GotoMapBlock(city.mapid);
				Globals.LoadGameObject("City");
			}
			else
			{
				mapAgent.BuildCity(Globals.Me.ActiveHero);
			}
		}
        if (city.id != -1)
        {
            NewerWizard.DrawTaskFinger(TaskName.MergePiece, TaskTipFinger.BuildCityBtn);
            NewerWizard.DrawTaskFinger(TaskName.OpenTBox, TaskTipFinger.BuildCityBtn);
        }
        else
        {
            NewerWizard.DrawTaskFinger(TaskName.BuildCity, TaskTipFinger.BuildCityBtn);
        }
        // The chip area on the left holds the city icon, or the build picture for the build slot.
        Rect rcChip = new Rect(rcPopup.width * 0.05f, 0, rcPopup.width * 0.3f, rcPopup.height*0.8f);
        Texture img;
        if (city.id != -1)
        {
            img = (Texture)Globals.LoadResource("cities/icon/" + (int)city.raceid);
            Rect rcTextCityName = new Rect(rcChip.x + rcChip.width + offset, rcChip.y + rcChip.height * 0.2f, rcPopup.width * 0.5f, Screen.height * 0.0625f);
            XGUI.Label(rcTextCityName, Globals.locHelper.ToLoc("CityName") + ": " + city.name, TextAlignment.Left, Globals.MFont, Color.black);
            Rect rcTextDefendHero = new Rect(rcTextCityName.x, rcTextCityName.y + rcTextCityName.height * 1.5f, rcTextCityName.width, rcTextCityName.height);
            Hero defendHero = Globals.Me.ActiveCity.GetDefendHero();
			string strHeroName = Globals.locHelper.ToLoc("DefendHero") + ": " + (defendHero == null ? Globals.locHelper.ToLoc("None") : defendHero.name);
            XGUI.Label(rcTextDefendHero, strHeroName, TextAlignment.Left, Globals.MFont, Color.black);
        }
        else
        {
            img = (Texture)Globals.LoadResource("menus/build");
            Rect rcText = new Rect(rcChip.x + rcChip.width + offset, rcChip.y + offset, rcPopup.width * 0.6f, rcPopup.height * 0.2f);
            XGUI.Label(rcText, Globals.locHelper.ToLoc("Cost") + ": ", TextAlignment.Left, Globals.MFont, Color.black);
            // The build slot lists the same cost4City amount against each of material icons 0 to
            // 4.
            string strCost = Globals.cost4City.ToString();
            Rect rcCost11 = new Rect(rcText.x, rcText.y + rcText.height, rcText.height, rcPopup.height * 0.15f);
            Texture imgCost11 = (Texture)Globals.LoadResource("materials/0");
            GUI.DrawTexture(rcCost11, imgCost11);
            Rect rcText11 = new Rect(rcCost11.x + rcCost11.width + offset, rcCost11.y, rcText.width / 2 - rcCost11.width - offset, rcCost11.height);
            XGUI.Label(rcText11, strCost , TextAlignment.Left, Globals.MFont, Color.black);

            Rect rcCost21 = new Rect(rcText11.x + rcText11.width, rcCost11.y, rcCost11.width, rcCost11.height);
            Texture imgCost21 = (Texture)Globals.LoadResource("materials/1");
            GUI.DrawTexture(rcCost21, imgCost21);
            Rect rcText21 = new Rect(rcCost21.x + rcCost21.width + offset, rcCost21.y, rcText11.width, rcText11.height);
            XGUI.Label(rcText21, strCost, TextAlignment.Left, Globals.MFont, Color.black);
            rcCost11.y = rcCost11.y + rcCost11.height;
            rcText11.y = rcText11.y + rcText11.height;
            imgCost11 = (Texture)Globals.LoadResource("materials/2");
            GUI.DrawTexture(rcCost11, imgCost11);
            XGUI.Label(rcText11, strCost , TextAlignment.Left, Globals.MFont, Color.black);

            rcCost21.y = rcCost21.y + rcCost11.height;
            rcText21.y = rcText21.y + rcText11.height;
            imgCost21 = (Texture)Globals.LoadResource("materials/3");
            GUI.DrawTexture(rcCost21, imgCost21);
            XGUI.Label(rcText21, strCost, TextAlignment.Left, Globals.MFont, Color.black);

            rcCost11.y = rcCost11.y + rcCost11.height;
            rcText11.y = rcText11.y + rcText11.height;
            imgCost11 = (Texture)Globals.LoadResource("materials/4");
            GUI.DrawTexture(rcCost11, imgCost11);
            XGUI.Label(rcText11, strCost, TextAlignment.Left, Globals.MFont, Color.black);
        }
        GUI.DrawTexture(rcChip, img);
		XGUI.EndPopupWindow();
        // Arrows are drawn after EndPopupWindow, so they are placed from rcCenter in screen terms
        // and sit on the popup's sides.
        Rect rcPrev = new Rect(rcCenter.x, rcCenter.y + rcCenter.height * 0.4f, rcCenter.width * 0.1f, rcCenter.width * 0.1f);
        Rect rcNext = new Rect(rcCenter.x + rcCenter.width * 0.93f, rcPrev.y, rcPrev.width, rcPrev.height);
        Texture leftArrow = (Texture)Globals.LoadResource("menus/leftarrow");
        if (XGUI.Button(rcPrev, leftArrow))
        {
            Globals.Me.PrevCity(true);
            if (Globals.Me.SwitchedCity.id != -1)
            {
                mapAgent.GotoMapBlock(Globals.Me.SwitchedCity.mapid);
            }
        }
        if (Globals.Me.SwitchedCity.id == -1)
        {
            NewerWizard.DrawTaskFinger(TaskName.MergePiece, TaskTipFinger.MapSelectCitySwitch, rcPrev);
            NewerWizard.DrawTaskFinger(TaskName.OpenTBox, TaskTipFinger.MapSelectCitySwitch, rcPrev);
        }
        Texture rightArrow = (Texture)Globals.LoadResource("menus/rightarrow");
        if (XGUI.Button(rcNext, rightArrow))
        {
            Globals.Me.NextCity(true);
            if (Globals.Me.SwitchedCity.id != -1)
            {
                mapAgent.GotoMapBlock(Globals.Me.SwitchedCity.mapid);
            }
        }
		if (city.id != -1)
		{
			Rect rcIndex = new Rect(rcCenter.x, rcCenter.y + rcCenter.height * 0.75f, rcCenter.width, rcCenter.height * 0.1f);
			// Index is shown as "position/total", counting from 1.
			XGUI.Label(rcIndex, (Globals.Me.indexSortedCities + 1)+"/"+Globals.Me.hashCities.Count, TextAlignment.Center, Globals.SFont, Color.black);
        }
    }
    /// <summary>
    /// Hero details popup for currentHero. For non-player heroes it adds a position counter and
    /// arrows that switch the active hero, move the map to that hero's block and set its position
    /// there.
    /// </summary>
    private void drawSwitchHeros()
	{
        Globals.fingerCode = TaskTipFinger.END;
        string strTitle = currentHero.IsPlayer ? "player" : "switchheros";
        Rect rcPopup = new Rect(Screen.width * 0.1f, Screen.height * 0.1f, Screen.height * 0.75f, Screen.height * 0.85f);
		XGUI.DialogResult rtn = XGUI.PopupWindow(rcPopup, strTitle, true, out rcPopup);
		if (rtn == XGUI.DialogResult.Cancel)
		{
			stackPopup.Pop();
		}
        Rect rcBrief = new Rect(rcPopup.x, rcPopup.y, rcPopup.width, rcPopup.height - rcPopup.width * 0.10f);
		currentHero.UI_DrawHeroDetails(rcBrief);
        if (!currentHero.IsPlayer)
        {
            Rect rcNumber = new Rect(rcPopup.x + rcPopup.width * 0.25f, rcBrief.y + rcBrief.height, rcPopup.width * 0.5f, rcPopup.width * 0.1f);
            // The total shown is the hero count minus one.
            XGUI.Label(rcNumber, (Globals.Me.indexSortedHeros + 1).ToString() + "/" + (Globals.Me.hashHeros.Count - 1).ToString(), TextAlignment.Center, Globals.SFont, Color.black);
            Rect rcPrev = new Rect(rcPopup.x, rcBrief.y + rcBrief.height, rcPopup.width * 0.1f, rcPopup.width * 0.1f);
            Rect rcNext = new Rect(rcPopup.x + rcPopup.width - rcPrev.width, rcPrev.y, rcPrev.width, rcPrev.height);
            Texture leftArrow = (Texture)Globals.LoadResource("menus/leftarrow");
            if (XGUI.Button(rcPrev, leftArrow))
            {
                Globals.Me.PrevHero();
				currentHero = new ClientCombatHero(Globals.Me.ActiveHero);
                // After switching, the map follows the new hero and its position is reasserted in
                // that block.
                mapAgent.GotoMapBlock(currentHero.mapid);
                mapAgent.SetHeroPosition(currentHero.Id, currentHero.mapid, currentHero.xpos, currentHero.ypos);
            }
            Texture rightArrow = (Texture)Globals.LoadResource("menus/rightarrow");
            if (XGUI.Button(rcNext, rightArrow))
            {
                Globals.Me.NextHero();
				currentHero = new ClientCombatHero(Globals.Me.ActiveHero);
				mapAgent.GotoMapBlock(currentHero.mapid);
                mapAgent.SetHeroPosition(currentHero.Id, currentHero.mapid, currentHero.xpos, currentHero.ypos);
            }
        }
        XGUI.EndPopupWindow();
    }
	/// <summary>
	/// Shows the daily check-in button when not yet checked in, and the current block's name with
	/// its "z, x" coordinates at the top of the map.
	/// </summary>
	private void drawMapInfo()
	{
		if (mapAgent.CurrentMapBlock == null)
		{
			return;
		}
        if (!Globals.Me.bAlreadyCheckIn)
        {
            Rect rcSignIn = new Rect(Screen.width * 0.02f, Screen.height * 0.6f, Screen.height * 0.2f, Screen.height * 0.2f);
            drawDailyCheckIn(rcSignIn);
        }

		Rect rcLocationText = new Rect(rcMapRegion.x + rcMapRegion.width * 0.14f, rcMapRegion.y, rcMapRegion.width * 0.20f, 40f);
		string mapid = mapAgent.CurrentMapBlock.MapId;
		int x;
		int z;
		Utils.Mapid2MapIndex(mapid, out x, out z);
		GUI.BeginGroup(rcLocationText);
		Rect rcName = new Rect(0f, 0f, rcLocationText.width, rcLocationText.height / 2f);
		XGUI.Label(rcName, mapAgent.CurrentMapBlock.name, TextAlignment.Left, Globals.SFont, Color.red);
		Rect rcCoords = new Rect(rcName.x, rcName.y + rcName.height, rcName.width, rcName.height);
		XGUI.Label(rcCoords, z + ", " + x, TextAlignment.Left, Globals.SFont, Color.red);
		GUI.EndGroup();
	}
    /// <summary>
    /// GUI input counts as blocked while a popup is on the stack, a message box is up, or the
    /// current task has not been accepted. Buttons and hero moves check this before acting.
    /// </summary>
    private bool IsGUIDisabled()
    {
        if (stackPopup.Count > 0 ||
            MessageBox.isShown() ||
            !Globals.Me.IsTaskAccepted(Globals.Me.CurrentTask))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Zoom view frame and the left column of mode buttons: Land, City, Hero and Return. The frame
    /// texture covers the full screen and the current mode name is shown across the top.
    /// </summary>
    private void drawZoomMenuPanel(Rect rcLeftPanel)
	{
		Texture img = (Texture)Globals.LoadResource("menus/zoommenu");
		Rect rcClient = new Rect(0, 0, Screen.width, Screen.height);
        GUI.DrawTexture(rcClient, img);
		Rect rcText = new Rect(rcClient.width * 0.15f, 0, rcClient.width - rcLeftPanel.width, rcClient.height * 0.05f);
        XGUI.Label(rcText, Globals.locHelper.ToLoc(currentZoomMode.ToString()), TextAlignment.Center, Globals.MFont, Color.yellow);
		GUI.BeginGroup(rcLeftPanel);
        Rect rcLandBtn = new Rect(rcLeftPanel.width * 0.1f, rcLeftPanel.height * 0.08f, rcLeftPanel.width * 0.8f, rcLeftPanel.height * 0.22f);
        if (XGUI.Button(rcLandBtn))
        {
            currentZoomMode = ZoomMode.Land;
        }
        // 城池信息按钮
        Rect rcCityBtn = new Rect(rcLandBtn.x, rcLeftPanel.height * 0.31f, rcLandBtn.width, rcLandBtn.height);
        if (XGUI.Button(rcCityBtn))
        {
            currentZoomMode = ZoomMode.City;
            // Clicking City records that the ZoomNearby City finger was seen, so it is no longer
            // drawn.
            Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.ZoomNearby, TaskTipFinger.ZoomCity);
        }
        if(!Globals.Me.sysTaskHelper.IsTaskFingerShown(TaskName.ZoomNearby, TaskTipFinger.ZoomCity))
            NewerWizard.DrawTaskFinger(TaskName.ZoomNearby, TaskTipFinger.ZoomCity, rcCityBtn);
        // 英雄信息按钮
        Rect rcHeroBtn = new Rect(rcCityBtn.x, rcLeftPanel.height * 0.55f, rcCityBtn.width, rcCityBtn.height);
        if (XGUI.Button(rcHeroBtn))
        {
            currentZoomMode = ZoomMode.Hero;
        }
        Rect rcReturnBtn = new Rect(rcHeroBtn.x, rcLeftPanel.height * 0.78f, rcHeroBtn.width, rcHeroBtn.height);
        if (XGUI.Button(rcReturnBtn))
        {
            idSubWindow = (SubWindowType)(int)stackWindow.Pop();
            // The main map background is restored when leaving the zoom view, because the zoom
            // hero view draws over the same texture. A block without a picture keeps it, as in Start.
            if (mapAgent.CurrentMapBlock.mapPic != null)
            {
                picBackgroundMap.LoadImage(mapAgent.CurrentMapBlock.mapPic);
            }
        }
        GUI.EndGroup();
	}
	/// <summary>
	/// Draws the main frame and the bottom row of buttons: settings, city, zoom, bag, hero,
	/// compete, transfer and dig. It also draws the tutorial fingers for each. Buttons are 8% of
	/// the panel wide; for a 1000 px panel they start at x = 30, 146, 262, 378, 518, 634, 750 and
	/// 880.
	/// </summary>
	private void drawMenuPanel()
	{
        Texture img = (Texture)Globals.LoadResource("menus/mainframe");
		Rect rcClient = new Rect(0, 0, Screen.width, Screen.height);
		GUI.DrawTexture(rcClient, img);
        // Pressing the top bar opens the player hero's details and returns early, so the bottom
        // row is not drawn this frame.
        if (drawTopMenuBar() && !IsGUIDisabled())
        {
            currentHero = new ClientCombatHero(Globals.Me.PlayerHero);
            stackPopup.Push(SubWindowType.SwitchHeros);
            Utils.WriteLog("PlayerHero details");
            return;
        }
		GUI.BeginGroup(rcPanelRegion);
        Rect rcSettingsBtn = new Rect(rcPanelRegion.width * 0.03f, offset, rcPanelRegion.width * 0.08f, rcPanelRegion.height - offset);
		if (XGUI.Button(rcSettingsBtn) && !IsGUIDisabled())
		{
            stackPopup.Push(SubWindowType.Settings);
            Utils.WriteLog("Settings");
        }
		Rect rcCityBtn = new Rect(rcSettingsBtn.x + rcSettingsBtn.width + rcPanelRegion.width * 0.036f, rcSettingsBtn.y, rcSettingsBtn.width, rcSettingsBtn.height);
		if (XGUI.Button(rcCityBtn) && !IsGUIDisabled())
		{
            // With cities, the button either goes straight to the active city when there are no
            // map cities, or opens ManageCity. With no cities it builds one at the active hero's
            // cell.
            if (Globals.Me.hashCities.Count > 0)
            {
                if (Globals.Me.hashMapCities.Count == 0)
                {
                    GameCity city = Globals.Me.ActiveCity;
                    Globals.mapAgent.GotoMapBlock(city.mapid);
                    Globals.Me.activeCityId = city.id;
                    Globals.LoadGameObject("City");
                }
                else
                {
                    stackWindow.Push(idSubWindow);
                    idSubWindow = SubWindowType.ManageCity;
                    if (!Globals.Me.sysTaskHelper.IsTaskFingerShown(TaskName.CityManagement, TaskTipFinger.CityBtn))
                    {
                        Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.CityManagement, TaskTipFinger.CityBtn);
                    }
                }
            }
            else
            {
                mapAgent.BuildCity(Globals.Me.ActiveHero);
            }
			Utils.WriteLog("EnterCity");
        }
        if (Globals.Me.sysTaskHelper.IsTaskFingerShown(TaskName.BuildCity, TaskTipFinger.EmptyMap))
        {
            NewerWizard.DrawTaskFinger(TaskName.BuildCity, TaskTipFinger.CityBtn, rcCityBtn);
        }
        NewerWizard.DrawTaskFinger(TaskName.ArmCard, TaskTipFinger.CityBtn, rcCityBtn);
        NewerWizard.DrawTaskFinger(TaskName.OpenTBox, TaskTipFinger.CityBtn, rcCityBtn);
        NewerWizard.DrawTaskFinger(TaskName.BuildCityHall2, TaskTipFinger.CityBtn, rcCityBtn);
        if (!Globals.Me.sysTaskHelper.IsTaskFingerShown(TaskName.CityManagement, TaskTipFinger.CityBtn))
        {
            NewerWizard.DrawTaskFinger(TaskName.CityManagement, TaskTipFinger.CityBtn, rcCityBtn);
        }
		Rect rcZoomBtn = new Rect(rcCityBtn.x + rcCityBtn.width + rcPanelRegion.width * 0.036f, rcSettingsBtn.y, rcSettingsBtn.width, rcSettingsBtn.height);
        if (XGUI.Button(rcZoomBtn) && !IsGUIDisabled())
        {
            // Opening zoom cancels the active hero's queued move, then seeds the zoom state from
            // the current block. That state is the level-2 area, the selected block and its org
            // names for the tutorial target. It also starts loading hero data for the area.
            mapAgent.ClearWaitingMoving(Globals.Me.activeHeroId);
			stackWindow.Push(idSubWindow);
			idSubWindow = SubWindowType.Zoom;
            currentZoomMapId = Utils.Mapid2ZoomMapid(mapAgent.CurrentMapBlock.MapId, 2);
            selectedMB = mapAgent.CurrentMapBlock;
            currentProvince = mapAgent.CurrentMapBlock.provinceOrg;
            currentCity = mapAgent.CurrentMapBlock.cityOrg;
            currentDistrict = mapAgent.CurrentMapBlock.districtOrg;
            mapAgent.AsyncLoadZoomHeroResource(currentZoomMapId);
			firstHero = false;
			Utils.WriteLog("Enter Zoom from Map");
            Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.ZoomPalace, TaskTipFinger.MapZoomBtn);
        }
        if (!Globals.Me.sysTaskHelper.IsTaskFingerShown(TaskName.ZoomPalace, TaskTipFinger.MapZoomBtn))
        {
            NewerWizard.DrawTaskFinger(TaskName.ZoomPalace, TaskTipFinger.MapZoomBtn, rcZoomBtn);
        }
        Rect rcBagBtn = new Rect(rcZoomBtn.x + rcZoomBtn.width + rcPanelRegion.width * 0.036f, rcSettingsBtn.y, rcSettingsBtn.width, rcSettingsBtn.height);
        if (XGUI.Button(rcBagBtn) && !IsGUIDisabled())
        {
            // The bag opens only if a hero was resolved; a player active hero with no main hero
            // leaves it closed.
            currentHero = null;
			if (Globals.Me.ActiveHero.bPlayer)
			{
				if(Globals.Me.MainHero != null)
					currentHero = new ClientCombatHero(Globals.Me.MainHero);
			}
            else
            {
                currentHero = new ClientCombatHero(Globals.Me.ActiveHero);
            }
            if (currentHero != null)
            {
                stackWindow.Push(idSubWindow);
                idSubWindow = SubWindowType.BagDetails;
                Utils.WriteLog("BagDetails");
                return;
            }
        }
        NewerWizard.DrawTaskFinger(TaskName.ArmCard, TaskTipFinger.MapBagBtn, rcBagBtn);

        
        Rect rcHeroBtn = new Rect(rcBagBtn.x + rcBagBtn.width + rcPanelRegion.width * 0.06f, rcSettingsBtn.y, rcSettingsBtn.width, rcSettingsBtn.height);
        if (XGUI.Button(rcHeroBtn) && !IsGUIDisabled())
        {
            currentHero = new ClientCombatHero(Globals.Me.ActiveHero);
            stackPopup.Push(SubWindowType.SwitchHeros);
            Utils.WriteLog("SwitchHero details");
            if (!Globals.Me.sysTaskHelper.IsTaskFingerShown(TaskName.FoodWarning, TaskTipFinger.MapSelectHeroSwitch))
            {
                Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.FoodWarning, TaskTipFinger.MapSelectHeroSwitch);
            }
        }
        Rect rcHero = new Rect(rcHeroBtn.x + rcHeroBtn.width*0.15f, rcBagBtn.y, rcHeroBtn.width * 0.8f, rcHeroBtn.height*0.8f);
        ClientCombatHero.UI_DrawHeroSimple(Globals.Me.ActiveHero, rcHero, false);
        NewerWizard.DrawTaskFinger(TaskName.FoodWarning, TaskTipFinger.MapSelectHeroSwitch, rcHeroBtn);
        
		Rect rcCompeteBtn = new Rect(rcHeroBtn.x + rcHeroBtn.width + rcPanelRegion.width * 0.036f, rcSettingsBtn.y, rcSettingsBtn.width, rcSettingsBtn.height);
        Texture imgCompete = (Texture)Globals.LoadResource("menus/compete");
		if (XGUI.Button(rcCompeteBtn) && !IsGUIDisabled())
		{
            MessageBox.Show(Globals.locHelper.ToLoc("CompeteNotOpen"));
			Utils.WriteLog("Compete from Map");
        }

        Rect rcTransferBtn = new Rect(rcCompeteBtn.x + rcCompeteBtn.width + rcPanelRegion.width * 0.036f, rcSettingsBtn.y, rcSettingsBtn.width, rcSettingsBtn.height);
        if (XGUI.Button(rcTransferBtn) && !IsGUIDisabled())
        {
            stackPopup.Push(SubWindowType.Transfer);
			Utils.WriteLog("Transfer from map");
			Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.ReturnCity, TaskTipFinger.TransferBtn);
        }
		NewerWizard.DrawTaskFinger(TaskName.ReturnCity, TaskTipFinger.TransferBtn, rcTransferBtn);
		Rect rcDigBtn = new Rect(rcTransferBtn.x + rcTransferBtn.width + rcPanelRegion.width * 0.05f, rcSettingsBtn.y, rcSettingsBtn.width, rcSettingsBtn.height);
		if (XGUI.Button(rcDigBtn) && !IsGUIDisabled())
		{
			Hero h = Globals.Me.ActiveHero;
			// Digging at the hero's cell; the result comes back later as WM_CLIENT_DIG.
			mapAgent.CurrentMapBlock.Dig(h.xpos, h.ypos);
			Utils.WriteLog("Dig");
		}
		NewerWizard.DrawTaskFinger(TaskName.Dig, TaskTipFinger.DigBtn, rcDigBtn);
		GUI.EndGroup();
	}
    /// <summary>
    /// True when the active hero stands on an empty cell of the current block; false with no active
    /// hero.
    /// </summary>
    private bool CanBuildCity()
    {
        Hero h = Globals.Me.ActiveHero;
		if (h == null)
		{
			return false;
		}
        if (Globals.mapAgent.CurrentMapBlock.Matrix[h.xpos, h.ypos] == null)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Draws the heroes standing on the current block's grid, skipping any that are animating in
    /// movingHeros. Then it draws the moving ones.
    /// </summary>
    private void drawHeros()
	{
        if (mapAgent.CurrentMapBlock == null)
        {
            return;
        }
		// Integer cell size: if the region were 1000 px wide with 16 columns, w would be 62.
		// drawResources uses fractional sizes, so the two grids can differ slightly.
		int w = (int)rcMapRegion.width / CommonGlobals.X_Desktop;
		int h = (int)rcMapRegion.height / CommonGlobals.Y_Desktop;
        for(int x = 0; x < CommonGlobals.X_Desktop; x++)
        {
            for (int z = 0; z < CommonGlobals.Y_Desktop; z++)
            {
                MovingHero mh = mapAgent.CurrentMapBlock.GetHeroInPos(x,z);
                if (mh == null)
                {
                    continue;
                }
                Hero hero = mh.hero;
                if (hero != null && !Globals.movingHeros.Contains(hero.id))
                {
                    Rect rcRes = new Rect(rcMapRegion.x + x * w, rcMapRegion.y + z * h, w, h);
                    
                    if (hero.bPlayer)
                    {
                        // Player heroes are drawn only if they belong to this user and the user
                        // has exactly one hero.
                        if (hero.ownerid != Globals.Me.guidUser || Globals.Me.hashHeros.Count != 1)
                        {
                            continue;
                        }
                    }
                    mh.UI_Draw(rcRes, true);
					// The battle overlay marks heroes in battle, except the active one.
					if (hero.bInBattle && hero.id != Globals.Me.activeHeroId)
                    {
						Texture imgB = (Texture)Globals.LoadResource("menus/inbattle");
						GUI.DrawTexture(rcRes, imgB);
                    }
                }
            }
        }
		drawMovingHeros();
	}
    /// <summary>
    /// Advances the walking animations and starts new ones. Finished animations, or ones now on
    /// another block, are collected under the lock, reported to the agent as arrived, and removed
    /// afterwards, because a Hashtable cannot change while it is enumerated.
    /// </summary>
    private void drawMovingHeros()
    {

        ArrayList toRemove = new ArrayList();
        lock (Globals.movingHeros.SyncRoot)
        {
            foreach (DictionaryEntry de in Globals.movingHeros)
            {
                MovingHero mh = (MovingHero)de.Value;
                if (!mh.UI_Draw() || mh.mapid != Globals.mapAgent.CurrentMapBlock.MapId)
                {
                    toRemove.Add(mh);
                    Globals.mapAgent.OnArrivePosition(mh);
                }
            }
        }
        for (int i = 0; i < toRemove.Count; i++)
        {
            MovingHero mh = (MovingHero)toRemove[i];
            lock (Globals.movingHeros.SyncRoot)
            {
                Globals.movingHeros.Remove(mh.Id);
            }
        }
        toRemove.Clear();
        // Queued moves start only for heroes not already walking. Each hero is lifted off the
        // block grid, given the queued target and map, and set walking. Entries for heroes still
        // walking stay queued for a later frame.
        lock (Globals.waiting4Move.SyncRoot)
        {
            for (int i = 0; i < Globals.waiting4Move.Count; i++)
            {
                WaitingMoveHero waiting = (WaitingMoveHero)Globals.waiting4Move[i];
                MovingHero mh = waiting.mh;
                if (!Globals.movingHeros.Contains(mh.Id))
                {
                    Globals.movingHeros.Add(mh.Id, mh);
                    Globals.mapAgent.CurrentMapBlock.RemoveHeroPos(mh, mh.hero.xpos, mh.hero.ypos);
                    mh.targetX = waiting.xpos;
                    mh.targetY = waiting.ypos;
                    mh.mapid = waiting.mapid;
                    mh.SetTargetPos();
                    mh.SetCurrentPos();
                    toRemove.Add(waiting);
                }
            }
        }
        for (int i = 0; i < toRemove.Count; i++)
        {
            WaitingMoveHero waiting = (WaitingMoveHero)toRemove[i];
            lock (Globals.waiting4Move.SyncRoot)
            {
                Globals.waiting4Move.Remove(waiting);
            }
        }
        toRemove.Clear();
    }
	/// <summary>
	/// Draws every object on the current block's grid, with a size that depends on its kind, plus
	/// its owner flag and a battle overlay. Then it shows the BuildCity and OccupyFortified hints.
	/// </summary>
	private void drawResources()
	{
        if (mapAgent.CurrentMapBlock == null)
        {
            return;
        }
		Rect rcFortified = new Rect(0f, 0f, 0f, 0f);
        
        float w = rcMapRegion.width / CommonGlobals.X_Desktop;
		float h = rcMapRegion.height / CommonGlobals.Y_Desktop;
        for(int x = 0; x < CommonGlobals.X_Desktop; x++)
        {
            for(int z = 0; z < CommonGlobals.Y_Desktop; z++)
            {
                ObjectOnMap res = (ObjectOnMap)mapAgent.CurrentMapBlock.Matrix[x,z];

                string strName = string.Empty;
                Texture img = mapAgent.CurrentMapBlock.GetResourceTextureInPos(x, z);
                // A cell with no texture is skipped, even when an object is there.
                if (img == null)
                {
                    continue;
                }
                Rect rcRect;
                Rect rcFlag;
                Rect rcTextName = rcFortified;
                if (res == null || (res.GetType() != typeof(City) && res.GetType() != typeof(GameCity) && res.GetType() != typeof(FortifiedPoint)))
				{
                    rcRect = new Rect(rcMapRegion.x + x * w, rcMapRegion.y + z * h, w, h);
					rcFlag = new Rect(rcRect.x + rcRect.width - 15, rcRect.y, 15, 15);
					if (res != null && res.GetType() == typeof(Monster))
					{
						Monster m = (Monster)res;
						// Rank-5 monsters are drawn 1.5× and centred on their cell; rank-1
						// monsters are drawn at 0.8×.
						if (m.rank == 5)
						{
							rcRect = new Rect(rcMapRegion.x + x * w - 0.25f * w, rcMapRegion.y + z * h - 0.25f * h, w * 1.5f, h * 1.5f);
                        }
                        else if (m.rank == 1)
                        {
                            rcRect = new Rect(rcMapRegion.x + x * w + w * 0.1f, rcMapRegion.y + z * h + 0.1f * h, w * 0.8f, h * 0.8f);
                        }
					}
				}
				else if (res.GetType() == typeof(FortifiedPoint))
				{
                    if (mapAgent.CurrentMapBlock.level > 0)
                    {
                        // A fortified point takes 2×2 cells on a ranked block and 1.5× otherwise,
                        // and is labelled with the block's name.
                        rcRect = new Rect(rcMapRegion.x + x * w - w/2 , rcMapRegion.y + z * h - h* 0.6f, w*2, h*2);
                        rcFlag = new Rect(rcRect.x + rcRect.width * 0.9f - 15, rcRect.y + rcRect.height * 0.4f - 15, 15, 15);
                    }
                    else
                    {
                        rcRect = new Rect(rcMapRegion.x + x * w - w * 0.25f, rcMapRegion.y + z * h - h * 0.25f, w * 1.5f, h * 1.5f);
                        rcFlag = new Rect(rcRect.x + rcRect.width * 0.9f - 15, rcRect.y + rcRect.height*0.2f - 15, 15, 15);
                    }
                    rcTextName = new Rect(rcRect.x , rcRect.y , rcRect.width, rcRect.height * 0.25f);

                    // rcFortified stores the last fortified point drawn. The occupy hint after the
                    // loop points at it, and it stays an empty rect if the block has none.
                    rcFortified = rcRect;
                    strName = Globals.mapAgent.CurrentMapBlock.name;
                }
                else
                {
                    // Cities are drawn 2×2 cells, shifted left half a cell and up 0.6 of a cell,
                    // with their name near the top.
                    rcRect = new Rect(rcMapRegion.x + x * w - w/2 , rcMapRegion.y + z * h - h* 0.6f, w*2, h*2);
                    rcFlag = new Rect(rcRect.x + rcRect.width * 0.9f - 15, rcRect.y + rcRect.height * 0.45f - 15, 15, 15);
                    rcTextName = new Rect(rcRect.x , rcRect.y + offset, rcRect.width, Screen.height * 0.05f);
                    City o = (City)res;
                    strName = o.name;
                }

                // Material ids 0 to 4 are drawn at half size, centred.
                if (res != null && res.GetType() == typeof(MagicMaterial) && ((MagicMaterial)res).resid <= 4)
				{
					rcRect = new Rect(rcRect.x + rcRect.width * 0.25f , rcRect.y + rcRect.height * 0.25f, rcRect.width * 0.5f, rcRect.height * 0.5f);
				}
                GUI.DrawTexture(rcRect, img, ScaleMode.ScaleToFit);
                if (!string.IsNullOrEmpty(strName))
                {
                    XGUI.Label(rcTextName, strName, TextAlignment.Center, Globals.SFont, Color.white);
                }
                if (res == null)
				{
					continue;
				}
                Texture imgFlag = getMapObjectFlag(res);
                if (imgFlag != null)
                {
                    GUI.DrawTexture(rcFlag, imgFlag);
                }
				if (res.bInBattle)
				{
					Texture imgBattle = (Texture)Globals.LoadResource("menus/inbattle");
					GUI.DrawTexture(rcRect, imgBattle);
				}
            }
        }
        
        // Until BuildCity is done, the finger points at an empty or gate cell of the block.
        if (!Globals.Me.IsTaskCompleted(TaskName.BuildCity))
        {
            Rect rcPos = mapAgent.CurrentMapBlock.GetEmptyOrGateRect();
            NewerWizard.DrawTaskFinger(TaskName.BuildCity, TaskTipFinger.EmptyMap, rcPos);
			
        }
		if (!IsGUIDisabled())
		{
			// An unowned block that can be attacked points at its last drawn fortified point;
			// otherwise the gate hint is shown.
			if (mapAgent.CurrentMapBlock.CanBeAttacked() && string.IsNullOrEmpty(Globals.mapAgent.CurrentMapBlock.ownerId))
			{
				NewerWizard.DrawTaskFinger(TaskName.OccupyFortified, TaskTipFinger.FortifiedRgn, rcFortified);
			}
			else
			{
				NewerWizard.DrawTaskFinger(TaskName.OccupyFortified, TaskTipFinger.GateRgn);
			}
		}
	}
    /// <summary>
    /// Picks the flag texture for a map object. Cities use their own owner and race. Fortified
    /// points and materials with id 5 or more use the block's owner, and get no flag when the block
    /// is unowned. All other objects get no flag.
    /// </summary>
    private Texture getMapObjectFlag(ObjectOnMap res)
    {
        string flagName = string.Empty;
        if (res.GetType() == typeof(City) || res.GetType() == typeof(GameCity))
        {
            flagName = "redflag";
            if (res.ownerid == Globals.Me.guidUser)
            {
                flagName = "greenflag";
            }
            else
            {
                City city = (City)res;
                if (city.raceid == Globals.Me.raceid)
                {
                    flagName = "blueflag";
                }
                else
                {
                    flagName = "redflag";
                }
            }

            return (Texture)Globals.LoadResource("menus/" + flagName);
        }
        if (res.GetType() == typeof(FortifiedPoint) || res.GetType() == typeof(MagicMaterial))
        {
            if (res.GetType() == typeof(MagicMaterial))
            {
                MagicMaterial mm = (MagicMaterial)res;
                if (mm.resid < 5)
                {
                    return null;
                }

            }
			
			if (string.IsNullOrEmpty(mapAgent.CurrentMapBlock.ownerId))
            {
                return null;
            }
            if (mapAgent.CurrentMapBlock.ownerId == Globals.Me.guidUser)
            {
                flagName = "greenflag";
            }
            else if (mapAgent.CurrentMapBlock.ownerRace == Globals.Me.raceid)
            {
                flagName = "blueflag";
            }
            else
            {
                flagName = "redflag";
            }
            return (Texture)Globals.LoadResource("menus/" + flagName);
        }
        return null;
    }
    /// <summary>
    /// Context menu for the selected SNS hero: private chat, plus follow or unfollow depending on
    /// friendship. It closes itself when no hero is selected.
    /// </summary>
    private void drawPlayerPopupMenu(Rect rcPos)
    {
        Rect rcScreen = new Rect(0, 0, Screen.width, Screen.height);
        if (selectedHero4SNS == null)
        {
            bShowPlayerPopupMenu = false;
            return;
        }
        Texture imgPopBg = (Texture)Globals.LoadResource("menus/popupbg");
        GUI.DrawTexture(rcPos, imgPopBg);
        Rect rcChat = new Rect(rcPos.x + offset / 2, rcPos.y + offset, rcPos.width - offset, (rcPos.width - offset) / 2.5f);
        Texture imgChat = (Texture)Globals.LoadResource("menus/privatechat");
        if (XGUI.Button(rcChat, imgChat))
        {
            // Private chat targets this hero and switches the chat view to class 1.
            selectedHero4Chat = selectedHero4SNS;
            indexChatClass = 1;
            bShowPlayerPopupMenu = false;
        }
        rcChat.y = rcChat.y + rcChat.height + offset;
        Texture imgFollow;
        if (Globals.Me.IsFriend(selectedHero4SNS.ownerid))
        {
            imgFollow = (Texture)Globals.LoadResource("menus/unfollow");
            if (XGUI.Button(rcChat, imgFollow))
            {
                Globals.Me.MakeFriend(selectedHero4SNS, false);
                bShowPlayerPopupMenu = false;
                // Unfollowing also drops the hero from the others list.
                others.Remove(selectedHero4SNS);
            }
        }
        else
        {
            imgFollow = (Texture)Globals.LoadResource("menus/follow");
            if (XGUI.Button(rcChat, imgFollow))
            {
                Globals.Me.MakeFriend(selectedHero4SNS, true);
                bShowPlayerPopupMenu = false;
            }
        }
        // While the pointer is outside the menu, a full-screen invisible button catches the next
        // click and closes it.
        if (!rcPos.Contains(Event.current.mousePosition))
        {
            if (XGUI.Button(rcScreen))
            {
                bShowPlayerPopupMenu = false;
            }
        }
    }
	private void drawMapBackground()
	{
		GUI.DrawTexture(rcMapRegion, picBackgroundMap);
	}
	/// <summary>
	/// Converts a single new touch, or a left click when there are no touches, into a grid cell of
	/// the map region. It then moves the active hero there, or places it directly when the hero is
	/// not yet in the block.
	/// </summary>
	private void HandleMapHeroMove()
	{
		Vector2 vtTouchPosition = Vector2.zero;
		if (mapAgent.CurrentMapBlock == null || Globals.Me.activeHeroId == -1)
		{
			return;
		}
		bool bClicked = false;
		if (Input.touchCount == 1)
		{
			if (Input.GetTouch(0).phase == TouchPhase.Began)
			{
				vtTouchPosition = Input.GetTouch(0).position;
				bClicked = true;
			}
		}
		if (Input.touchCount == 0 && Input.GetMouseButtonDown(0))
		{
			vtTouchPosition = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
			bClicked = true;
		}
		// Input positions have y pointing up, so y is flipped before testing against the GUI rect,
		// which has y pointing down.
		if (vtTouchPosition != Vector2.zero && rcMapRegion.Contains(new Vector2(vtTouchPosition.x, Screen.height - vtTouchPosition.y)))
		{
            vtTouchPosition.y = Screen.height - vtTouchPosition.y;
            vtTouchPosition.y -= rcMapRegion.y;
			// Cell index is the fraction of the region times the grid size. If the region is at y
			// 100 with height 750 and has 10 rows, a GUI y of 475 gives 375 / 750 × 10 = row 5.
			int x = (int)(CommonGlobals.X_Desktop * vtTouchPosition.x / rcMapRegion.width);
			int y = (int)(CommonGlobals.Y_Desktop * vtTouchPosition.y / rcMapRegion.height);
			if (bClicked)
			{
				// Tapping the hero's own cell does nothing.
				if (x != Globals.Me.ActiveHero.xpos || y != Globals.Me.ActiveHero.ypos)
				{
					if (x >= 0 && y >= 0)
					{
						// A hero already in the block walks there; otherwise its position is set
						// and it is inserted at the cell directly.
						if (mapAgent.CurrentMapBlock.HasHero(Globals.Me.activeHeroId))
						{
							mapAgent.MoveHeroToPos(Globals.Me.ActiveHero, x, y);
						}
						else
						{
							mapAgent.SetHeroPosition(Globals.Me.activeHeroId, mapAgent.CurrentMapBlock.MapId, x, y);
							mapAgent.CurrentMapBlock.MoveHeroIn(Globals.Me.activeHeroId, x, y);
						}
						// Any move while BuildCity is open marks the EmptyMap finger as shown,
						// which lets the city button's BuildCity finger appear.
						if (!Globals.Me.IsTaskCompleted(TaskName.BuildCity))
						{
							Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.BuildCity, TaskTipFinger.EmptyMap);
						}
					}
				}
			}
		}
	}
}
