/*
 * Draws the whole city screen with Unity's immediate-mode GUI: OnGUI picks one full-screen
 * sub-window from idSubWindow, then queues a popup window when stackPopup is not empty, and each
 * draw method both paints controls and reacts to their clicks in the same pass. Screen changes
 * follow one pattern: a button pushes the current idSubWindow onto stackWindow before switching,
 * and Return, Close or Exit pops it back. Clicking a building hotspot sets selectedItem4Build and
 * either queues the Build popup (level 0) or opens CityBuilding, which showSubWin4CityBuilding
 * routes to a per-building screen. Selections made on one pass, such as repository items, merge
 * materials, the target hero, ranking tab and report page, are kept in fields, so later passes and
 * confirm callbacks read the same values.
 */
using UnityEngine;
using System.Collections;
using Sydano.Common;
using Sydano.Common.Client;

/// <summary>
/// Unity calls OnGUI once for each GUI event, so every method below runs several times a frame; any
/// state it changes, such as a pushed window or a toggled selection, has to stay valid when the
/// same code runs again on the next event.
/// </summary>
public class SceneCity : GameScene
{
    public Texture imgChangeName = null;
    const int itemDescHeight = 70;
    const int numOfMaxLuckyCards = 5;
    const int numOfMaxLuckyHeros = 5;
    /// <summary>
    /// Caps arrayLuckyTool. It matches the three tool slots that both merge panels and
    /// drawSelectedTools draw, so a fourth tool could never be shown.
    /// </summary>
    const int numOfMaxLuckyTools = 3;
    public Texture imgResourceBG = null;
    
    /// <summary>
    /// Both regions are set once in Start from the screen size at that moment. rcResourceRegion is
    /// the top strip that drawResourceBars lays its icons out in.
    /// </summary>
    Rect rcMainRegion;
    Rect rcResourceRegion;
	
	object selectedRepCard = null; // it could be the Card or ArrayList or BoxType
	/// <summary>
	/// Set together with selectedRepCard when a repository cell is clicked. Only the OpenTBox
	/// branch of drawRepoBuilding reads it, and that branch sets it back to BoxType.END after a box
	/// opens.
	/// </summary>
	BoxType selectedTBox;
	/// <summary>
	/// The building chosen from the city view. It stays set while its screen or the Build popup is
	/// open; showSubWin4CityBuilding, drawPopWin4Build and QuickUpgradeProc all read it.
	/// </summary>
	BuildingType selectedItem4Build;

    /// <summary>
    /// Cards chosen as merge material. Membership is tested with Contains, so the same Card
    /// instance has to come back from Globals.Me.Cards for a selection to show its check mark.
    /// </summary>
    ArrayList arrayLuckyCard;
    /// <summary>
    /// Tools chosen for a merge. The card merge and the hero enhance both read this list, so tools
    /// picked in one mode still count when the player switches to the other.
    /// </summary>
    ArrayList arrayLuckyTool;
    CityBuildingCost cost { get { return Globals.buildingCost; } }
    /// <summary>
    /// A read-through property: every access fetches Globals.Me.AllResources again, so
    /// drawResourceBars always shows current values.
    /// </summary>
    PlayerResources resources { get { return Globals.Me.AllResources; } }

    /// <summary>
    /// The piece picked in the piece-merge grid. It is compared by reference, and a second click on
    /// the same piece opens the details of the card it merges into.
    /// </summary>
    CardPiece selectedCardPiece = null;
    /// <summary>
    /// One scroll position is shared by the hero, card and piece candidate grids, so switching
    /// blacksmith mode keeps the scroll offset of the previous grid.
    /// </summary>
    Vector2 scrollCandidates = Vector2.zero;
    /// <summary>
    /// The card returned by the last card merge. It stays in the centre slot of the merge panel
    /// until another merge replaces it.
    /// </summary>
    Card newCard = null;
    /// <summary>
    /// Set to 0, 1 or 2 from the tool slot that was clicked, just before the SelectTools popup is
    /// pushed.
    /// </summary>
    int selectedToolIndex = 0;

    /// <summary>
    /// The active blacksmith tab; drawBlackSmithBuilding switches on it every pass, so the tab
    /// survives leaving and reopening the blacksmith.
    /// </summary>
    LuckySmith smith = LuckySmith.LuckyHero;

    /// <summary>
    /// Edit buffer for the rename popup. drawCityTitle seeds it from detail.name, and only the
    /// popup's OK button copies it back to the city.
    /// </summary>
    string cityName = string.Empty;
    /// <summary>
    /// The ranking tab shown by drawSubWindow4SortRank. drawRankingRegion maps any value that is
    /// not Royalty, Judian or Fortune to the achievement list.
    /// </summary>
    RankClass indexRankClass = RankClass.Royalty;
    enum LuckySmith { LuckyHero, LuckyCard, LuckyPieces };

    /// <summary>
    /// Zero-based page index; the label adds 1 when it shows it, and the Last/Next buttons clamp it
    /// to 0 through maxPage - 1.
    /// </summary>
    int currentPage4BattleReport = 0;
    /// <summary>
    /// Set by a click in the battle report list just before ReportDetail opens;
    /// drawSubWindow4ReportDetails reads its fields directly.
    /// </summary>
    BattleReport selectedBattleReport = null;
	
	protected override void Start()
	{
		// The base start runs first, so the shared scene state it sets up exists before the layout
		// fields below are computed from it.
		base.Start();
        // The top fifth of the screen is for resources, and the rest is the main region. For
        // example, an 800×600 screen gives a resource strip of 0,0,800,120 and a main region at y
        // 120 with height 480.
        float heightResource = Screen.height * 0.2f;
        float heightIcon = (Screen.height - heightResource  - offset * 2) / 4;        
        // Main has no case of its own in OnGUI; it falls through to the default branch, which
        // draws showSubWin4Main.
        idSubWindow = SubWindowType.Main;
        rcMainRegion = new Rect(0, heightResource, Screen.width, Screen.height - heightResource);
        rcResourceRegion = new Rect(0, 0, Screen.width, heightResource);

        // The merge selections start empty. drawCardItem, the merge panels and getMergeSuccessRate
        // call Count and Contains on these lists without null checks.
        arrayLuckyCard = new ArrayList();
        arrayLuckyTool = new ArrayList();
        
        // The clip is loaded and played explicitly here; playOnAwake is set after the component
        // has already woken, so Play is what starts the city music.
        audio.clip = (AudioClip)Globals.LoadResource("audio/city");
        audio.playOnAwake = true;
        audio.Play();
	}

    void OnGUI()
    {
        // The full-screen rect is used by the main view and as the bounds of the popup window
        // below.
        Rect rcSub = new Rect(0, 0, Screen.width, Screen.height);
        // Exactly one sub-window is drawn per pass, chosen by idSubWindow. Navigation code
        // elsewhere only changes this field, and the new window appears on the next GUI event.
        switch (idSubWindow)
        {
            case SubWindowType.CityBuilding:
                showSubWin4CityBuilding();
                break;
            // The four shop modes share one drawer, which tells them apart by idSubWindow itself.
            case SubWindowType.Shop:
            case SubWindowType.MyShop:
            case SubWindowType.ShopSellCard:
            case SubWindowType.ShopChooseSellCard:
                ShowSubWindow4Shop();
                break;
            case SubWindowType.SNS:
                ShowSubWindow4SNS();
                break;
            case SubWindowType.Friends:
                ShowSubWindow4Friends();
                break;
            case SubWindowType.CardDetails:
                ShowSubWindow4CardDetails();
                break;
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
            case SubWindowType.MapDetails:
                drawSubWindow4TaskMapDetails();
                break;
            case SubWindowType.SortRank:
                drawSubWindow4SortRank();
                break;
			case SubWindowType.ManageCity:
				drawSubWindow4ManageCity();
				break;
            case SubWindowType.ChangeDefend:
                drawSubWin4ChangeDefend();
                break;
            case SubWindowType.BattleReport:
                drawSubWindow4BattleReport();
                break;
            case SubWindowType.ReportDetail:
                drawSubWindow4ReportDetails();
                break;
            // Main and any window type without a case here both draw the city view.
            default:
                showSubWin4Main(rcSub);
                break;
        }

        // The popup layer is a single IMGUI window with id 11 that covers the screen. IMGUI draws
        // windows after ordinary controls, so it sits above whichever sub-window was drawn, and
        // OnPopupWindow draws only the top entry of stackPopup.
        if (stackPopup.Count > 0)
        {
            GUI.Window(11, rcSub, new GUI.WindowFunction(OnPopupWindow), string.Empty);
        }

        // drawMemory is called last on every pass, whatever window or popup is showing.
        drawMemory();
    }

    /// <summary>
    /// Draws a hashtable of repository items into a grid five cells wide. Each key is either a
    /// BoxType, drawn as a treasure box, or a card id; each value is either an ArrayList of
    /// identical cards or a boxed int count. The cell order follows the hashtable's enumeration
    /// order, so it isn't stable between builds of the table.
    /// </summary>
    void drawRepCellWithCards(Rect rcPos, float widthCell, float heightCell, int maxCell, Hashtable hashItems)
    {
        int rowsNumber = (maxCell - 1) / 5 + 1;
		int index = 0;
        // The table is locked for the whole walk because it is read here while other code can
        // change it, and changing it mid-enumeration would throw.
        lock (hashItems.SyncRoot)
        {
            foreach (DictionaryEntry entry in hashItems)
            {
                Texture img = null;
                // Items go left to right in rows of five. For example, the eighth item (index 7)
                // lands in row 1, column 2.
                int row = index / 5;
                int col = index % 5;

                // Cells are laid out from the region's top-left corner without clipping, so items
                // past the region's rows are drawn below it.
                Rect rcCell = new Rect(rcPos.x + widthCell * col, rcPos.y + heightCell * row, widthCell, heightCell);

				// The exact type check picks the texture folder: BoxType keys load from "tbox/" by
				// their numeric value, and any other key loads from "cards/" by its string form.
				if (entry.Key.GetType() == typeof(BoxType))
				{
					img = (Texture)Globals.LoadResource("tbox/" + (int)entry.Key);
				}
				else
				{
                    img = (Texture)Globals.LoadResource("cards/" + entry.Key);
				}

                // The icon keeps a 4:5 width-to-height ratio from the cell height and is
                // left-aligned. For example, a 100-high cell gives an icon 80 wide and 100 -
                // offset high.
                Rect rcIcon = new Rect(rcCell.x, rcCell.y + offset/2, heightCell/1.25f, heightCell - offset);
                // The highlight is a reference comparison with selectedRepCard, so it follows the
                // exact value object stored in the table.
                if (XGUI.Button(rcIcon, img, selectedRepCard == entry.Value))
                {
                    // A second click on an item that is already selected opens card details, but
                    // only for card stacks; a box entry stays selected and does nothing more. The
                    // details view shows the first card of the stack.
                    if (selectedRepCard == entry.Value && entry.Value.GetType() == typeof(ArrayList)) // clicked twice to view card details
                    {
                        stackWindow.Push(idSubWindow);
                        idSubWindow = SubWindowType.CardDetails;
                        selectedCard4Details = (Card)(((ArrayList)selectedRepCard)[0]);
                    }
                    else
                    {
                        selectedRepCard = entry.Value;
						// This casts the key to int whether it is a box or a card id, so a card
						// key has to be an int-compatible boxed value, or this line throws. For
						// card stacks the resulting selectedTBox is never read, because the Put
						// branch decides by the type of selectedRepCard.
						selectedTBox = (BoxType) ((int)entry.Key);
                    }
                }

                // The count sits to the right of the icon in a 30-pixel strip aligned with the
                // icon's bottom edge.
                Rect rcNumArea = new Rect(rcIcon.x + rcIcon.width, rcIcon.y + rcIcon.height - 30, rcCell.width - rcIcon.width - offset/2, 30);
				// A card stack shows its list length and a box entry shows its stored count; a
				// value of any other type would fail this unboxing cast.
				int count = entry.Value.GetType() == typeof(ArrayList) ? ((ArrayList)entry.Value).Count : (int)entry.Value;
                XGUI.Label(rcNumArea, "x " + count, TextAlignment.Right, 12, Color.white);

				index++;
            }
        }
    }

    /// <summary>
    /// Draws a list of Card objects into rows of five, centring each icon in its cell. Cells past
    /// the end of the list are left empty, and a null list draws nothing. Number of rows: maxCell
    /// 20 gives (20-1)/5+1 = 4 rows.
    /// </summary>
    void drawRepCellWithCards(Rect rcPos, float widthCell, float heightCell, int maxCell, ArrayList alItems)
    {
        int rowsNumber = (maxCell - 1) / 5 + 1;
        for (int i = 0; i < rowsNumber; i++)
        {
            for (int k = 0; k < 5; k++)
            {
                // Every one of the rowsNumber × 5 cells gets a rect, even when the list is
                // shorter; only positions below alItems.Count get an icon.
                Rect rcCell = new Rect(rcPos.x + widthCell * k, rcPos.y + heightCell * i, widthCell, heightCell);

                if (alItems != null)
                {
                    int pos = k + i * 5;
                    if (pos < alItems.Count)
                    {
                        Card card = (Card)alItems[pos];
                        Texture img = (Texture)Globals.LoadResource("cards/" + card.cardId);
                        // The icon is centred horizontally in the cell. For example, a 120×100
                        // cell gives an 80-wide icon that starts 20 pixels in.
                        Rect rcIcon = new Rect(rcCell.x + (widthCell - heightCell/1.25f)/2, rcCell.y + offset / 2, heightCell/1.25f, heightCell - offset);
                        // The highlight compares references with selectedRepCard, which is also
                        // what the hashtable grid sets, so one selection is shared between the bag
                        // and the repository.
                        if (XGUI.Button(rcIcon, img, selectedRepCard == card))
                        {
                            // A card here is compared by reference, so a second click on the same
                            // instance opens its details, and clicking a different card only moves
                            // the selection.
                            if (selectedRepCard == card) // clicked twice to view card details
                            {
                                stackWindow.Push(idSubWindow);
                                idSubWindow = SubWindowType.CardDetails;
                                selectedCard4Details = (Card)selectedRepCard;
                            }
                            else
                            {
                                selectedRepCard = card;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Repository screen: the hero's bag on the left and the player's repository on the right. The
    /// one action button either moves the selected card between hero and repository, or opens the
    /// selected treasure box.
    /// </summary>
    void drawRepoBuilding()
    {
        // selectedHero4Single decides whose bag is shown; drawPopWin4SelectHero is the path that
        // changes it.
        Hero hero = selectedHero4Single;
        BuildingType bt = selectedItem4Build;
        string label = Globals.locHelper.ToLoc(bt.ToString());
        XGUI.Window(label);

        // rcPos is the screen area used to anchor the button row at the bottom and the header
        // buttons.
        Rect rcPos = new Rect(Screen.width * 0.05f, Screen.height * 0.16f, Screen.width * 0.9f, Screen.height * 0.82f);
        
        Rect rcIcon = new Rect(Screen.width * 0.02f, Screen.height * 0.1f, Screen.width * 0.1f, Screen.width * 0.1f);
        Texture img = (Texture)Globals.LoadResource("menus/city/herobox");
        GUI.DrawTexture(rcIcon, img);
        // With no hero picked, this falls back to the main hero, so the bag panel has someone to
        // show whenever one exists.
        if (hero == null)
        {
            hero = Globals.Me.MainHero;
        }
        if (hero != null)
        {
            img = (Texture)Globals.LoadResource(hero.iconPic);
            GUI.DrawTexture(rcIcon, img);
        }
                       
        // The name plate sits under the hero icon, overlapping it by one offset, with a
        // width-to-height ratio of 3.7.
        Rect rcName = new Rect(Screen.width * 0.010f, rcIcon.y + rcIcon.height - offset, Screen.width * 0.12f, Screen.width * 0.12f / 3.7f);
        img = (Texture)Globals.LoadResource("menus/city/heroname");
        GUI.DrawTexture(rcName, img);
        if (hero != null)
        {
            XGUI.Label(rcName, hero.name, TextAlignment.Center, Globals.SFont, Color.white);
        }

        
        // This button's result is ignored, so "Bag" is only a header over the hero panel.
        Rect rcUnarmed = new Rect(rcPos.x + rcPos.width * 0.1f, rcPos.y + rcPos.height * 0.05f, buttonWidth, buttonHeight);
        XGUI.DefaultButton(rcUnarmed, Globals.locHelper.ToLoc("Bag"));
        
        Rect rcUnarmedRegion = new Rect(Screen.width * 0.01f,
                                        rcUnarmed.y + rcUnarmed.height + offset / 2,
                                        Screen.width * 0.45f,
                                        Screen.height * 0.53f);
        Texture imgUnarmed = (Texture)Globals.LoadResource("menus/unarmedbox");
        GUI.DrawTexture(rcUnarmedRegion, imgUnarmed);

        // Five columns by four rows, which matches the 20 slots that the grid drawers expect. The
        // same cell size is reused for the repository region because it has the same size.
        float widthCell = rcUnarmedRegion.width / 5;
        float heightCell = rcUnarmedRegion.height / 4;
        if (hero != null)
		{
			// The hero bag is capped by hero.maxInvBox, which sets how many rows the ArrayList
			// overload lays out.
			drawRepCellWithCards(rcUnarmedRegion, widthCell, heightCell, hero.maxInvBox, hero.CardsInHeroUnarmed);
		}
        
        Rect rcRepo = new Rect(rcPos.x + rcPos.width * 0.9f - buttonWidth, rcUnarmed.y, buttonWidth, buttonHeight);
        XGUI.DefaultButton(rcRepo, Globals.locHelper.ToLoc("Repository"));
        

        Rect rcRepRegion = new Rect(Screen.width * 0.54f, rcUnarmedRegion.y, rcUnarmedRegion.width, rcUnarmedRegion.height);
        GUI.DrawTexture(rcRepRegion, imgUnarmed);

        // The repository side passes ItemsInRepository with Globals.Me.maxRepBox as capacity, and
        // its entries feed selectedRepCard and selectedTBox for the action button below.
        drawRepCellWithCards(rcRepRegion, widthCell, heightCell, Globals.Me.maxRepBox, Globals.Me.ItemsInRepository);
		if (selectedRepCard == null)
		{
			// Both tutorials point at the repository grid until something is selected; after that
			// the fingers move to the action button.
			NewerWizard.DrawTaskFinger(TaskName.RepoCard, TaskTipFinger.RepoSelectCard, rcRepRegion);
			NewerWizard.DrawTaskFinger(TaskName.OpenTBox, TaskTipFinger.RepoSelectCard, rcRepRegion);
		}
        
        Rect rcSelHero = new Rect(rcPos.x, rcPos.y + rcPos.height - buttonHeight - offset/2, buttonWidth, buttonHeight);
        // SelectHero is a popup, so the repository window stays current underneath and
        // selectedRepCard is kept while a new hero is chosen.
        if (XGUI.DefaultButton(rcSelHero, Globals.locHelper.ToLoc("SelectHero")))
        {
            // This reads hero.id without a null check, so the select button needs the fallback
            // above to have produced a hero.
            candidateHeros = Globals.Me.GetHeros(0, -1, hero.id).ToArray();
            stackPopup.Push(SubWindowType.SelectHero);
        }

        Rect rcOption = new Rect(Screen.width * 0.5f - buttonWidth / 2, rcSelHero.y + offset, buttonWidth, buttonHeight);
		// The action button has three states. With no selection it is a grey Put that does
		// nothing, with a card or a card stack it is Put, and with anything else it is OpenTBox.
		if (selectedRepCard == null)
		{
			XGUI.DefaultButton(rcOption, Globals.locHelper.ToLoc("Put"), Color.grey);
		}
		else if (selectedRepCard.GetType() == typeof(ArrayList) || selectedRepCard.GetType() == typeof(Card))
		{
			// The selection is not cleared after a move, so the same reference stays highlighted.
			if (XGUI.DefaultButton(rcOption, Globals.locHelper.ToLoc("Put")))
			{
				// Cards come either alone from the hero bag or as a stack from the repository; the
				// move always uses the first card of a stack.
				Card card = selectedRepCard.GetType() == typeof(Card) ? (Card) selectedRepCard : (Card) ((ArrayList)selectedRepCard)[0];
				// A heroId of -1 marks a card that sits in the repository, so the button moves it
				// into the hero; otherwise the card goes back to the repository.
				if (card.heroId == -1)
				{
                    // on window repository, clicked card to move to hero's unarmed, but clicked another tsbtn, then a card in the hero will be moved to repository
                    // this is not logically very ok, however, decided to permit this operation, because the hero card capacity is limited and server will check this.
                    Globals.Me.PutCardIntoHero(card, hero);
                    if (!Globals.Me.IsTaskCompleted(TaskName.RepoCard))
                    {
                        MessageBox.ShowTaskAward(TaskName.RepoCard);
                    }
				}
				else
				{
					Globals.Me.PutCardIntoRep(card);
				}
			}

            NewerWizard.DrawTaskFinger(TaskName.RepoCard, TaskTipFinger.RepoPutCard, rcOption);
		}
		else
		{
			if (XGUI.DefaultButton(rcOption, Globals.locHelper.ToLoc("OpenTBox")))
			{
				// After a box opens the repository contents change, so the cached items are
				// invalidated. The box selection is then reset to BoxType.END and the card
				// selection to null, so a stale entry can't be opened again.
				Globals.Me.MyBoxes.OpenBox(selectedTBox);
				Globals.Me.InvalidateRepItems();
				selectedTBox = BoxType.END;
				selectedRepCard = null;
                if (!Globals.Me.IsTaskCompleted(TaskName.OpenTBox))
                {
                    MessageBox.ShowTaskAward(TaskName.OpenTBox);
                }
			}

            NewerWizard.DrawTaskFinger(TaskName.OpenTBox, TaskTipFinger.RepoPutCard, rcOption);
		}

        Rect rcBack = new Rect(rcPos.x + rcPos.width - buttonWidth, rcSelHero.y, rcSelHero.width, rcSelHero.height);
        // This undoes the push that the hotspot click in drawCityWindow made before opening the
        // building.
        if (XGUI.DefaultButton(rcBack, Globals.locHelper.ToLoc("Return")))
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }

        // Once the repository is empty, the tutorial points at Return so the player goes on to the
        // next step.
        if (Globals.Me.CardsInRepository.Count == 0)
        {
            NewerWizard.DrawTaskFinger(TaskName.ArmCard, TaskTipFinger.ExitBtn, rcBack);
        }
    }

    void drawCityTitle()
    {        
        // The title bar is centred at about a third of the screen's width, just below the resource
        // strip; the text area uses 90% of its width.
        Rect rcCityTitle = new Rect(Screen.width * 0.32f, Screen.height * 0.12f, Screen.width * 0.335f, Screen.height * 0.08f);        
        Rect rcText = new Rect(rcCityTitle.x, rcCityTitle.y, rcCityTitle.width * 0.9f, rcCityTitle.height);

		// A map city takes its displayed name from the current map block on every frame, which
		// overwrites any name kept in the city detail.
		if (IsMapCity())
		{
            detail.name = Globals.mapAgent.CurrentMapBlock.name;
		}
        XGUI.Label(rcText, detail.name, TextAlignment.Center, Globals.MFont, Color.black);

        // The whole title rect is an invisible button, so a click anywhere on the name opens the
        // rename popup.
        if (XGUI.Button(rcCityTitle))
        {
            cityName = detail.name;
            stackPopup.Push(SubWindowType.EditCityName);
        }
    }

    /// <summary>
    /// An activeCityId of -1 is the marker for a city on the map, as opposed to one of the player's
    /// own cities.
    /// </summary>
    bool IsMapCity()
    {
        return Globals.Me.activeCityId == -1;
    }

	void drawMapBackground ()
	{
		Rect rcBG = new Rect (0, 0, Screen.width, Screen.height);
		
		Texture imgBG = null;
		// The background depends only on IsMapCity: one texture for the player's own city, another
		// for a map city.
		if (!IsMapCity ()) {
			imgBG = (Texture)Globals.LoadResource ("menus/city/defaultwindow");
		} else {
			imgBG = (Texture)Globals.LoadResource ("menus/city/mapcity");
		}
		GUI.DrawTexture (rcBG, imgBG);
	}
    
	/// <summary>
	/// The bottom menu bar. Every button that opens a sub-window first pushes the current window
	/// onto stackWindow, so that Return/Close can pop back to it.
	/// </summary>
	void drawMenuPanel ()
	{
		// Everything inside the group below is positioned relative to rcMenu's top-left corner.
		Rect rcMenu = new Rect (offset, Screen.height * 0.85f, Screen.width - 2 * offset, Screen.height * 0.75f);
		
		// draw info about hero in main panel, otherwise the info about the hero will not be seen because it will be darken by the dark background of the popup
		if (drawTopMenuBar ()) {
			currentHero = new ClientCombatHero (Globals.Me.PlayerHero);
			stackPopup.Push (SubWindowType.SwitchHeros);
			Utils.WriteLog ("PlayerHero details");
			return;
		}
		
		GUI.BeginGroup (rcMenu);
		
		// draw setting button
		Rect rcIcon = new Rect (rcMenu.width * 0.03f, offset, rcMenu.width * 0.08f, rcMenu.height - offset );
		if (XGUI.Button (rcIcon)) {
			stackPopup.Push (SubWindowType.Settings);
			Utils.WriteLog ("Setting from city");
		}

		// draw manage city button
		rcIcon.x += rcIcon.width + rcMenu.width * 0.036f;
		if (XGUI.Button (rcIcon)) {
			stackWindow.Push(idSubWindow);
			idSubWindow = SubWindowType.ManageCity;
			Utils.WriteLog ("managecity from city");
		}
		NewerWizard.DrawTaskFinger(TaskName.ProduceTroopAll, TaskTipFinger.ManageCityEnter, rcIcon);
		
		// draw shopping button
		rcIcon.x += rcIcon.width + rcMenu.width * 0.036f;
		if (XGUI.Button (rcIcon)) {
			stackWindow.Push (idSubWindow);
			idSubWindow = SubWindowType.Shop;
			shop = ShopClass.Mall;
			Utils.WriteLog ("Shop from city");
		}

		// draw task button
		rcIcon.x += rcIcon.width + rcMenu.width * 0.036f;
		if (XGUI.Button (rcIcon)) {
			stackWindow.Push (idSubWindow);
			idSubWindow = SubWindowType.Tasks; 
            // Tasks are shown five to a page, so this opens the page that holds the latest task.
            // For example, task index 12 gives page 2.
            currentPage4SysTask = (int)Globals.Me.LatestTask / 5;
			Utils.WriteLog ("Task from city");
		}

		// draw SNS button
		rcIcon.x += rcIcon.width + rcMenu.width * 0.06f; 
		if (XGUI.Button (rcIcon)) {
			stackWindow.Push (idSubWindow);
			idSubWindow = SubWindowType.SNS;
			indexChatClass = 0;
			bShowPlayerPopupMenu = false;
			Utils.WriteLog ("SNS from city");
		}
		
		// draw Compete button
		rcIcon.x += rcIcon.width + rcMenu.width * 0.036f;
		Texture imgIcon = (Texture)Globals.LoadResource("menus/compete");
		// Compete only shows a message and changes no window state.
		if (XGUI.Button (rcIcon)) {
			MessageBox.Show(Globals.locHelper.ToLoc("CompeteNotOpen"));
			Utils.WriteLog ("compete from city");
		}

		// draw Battle Reports button
		rcIcon.x += rcIcon.width + rcMenu.width * 0.036f;
		if (XGUI.Button (rcIcon)) {
			stackWindow.Push (idSubWindow);
			idSubWindow = SubWindowType.BattleReport;
		}

		// draw 'go back to map' button
		rcIcon.x += rcIcon.width + rcMenu.width * 0.05f;
		if (XGUI.Button (rcIcon)) {
			// Leaving for the map requires more than one hero. The count includes the player hero,
			// so at least one hero has to have been recruited.
			if (Globals.Me.hashHeros.Count > 1)
			{
				Globals.LoadGameObject("Map");
			}
			else
			{
				MessageBox.Show(Globals.locHelper.ToLoc("RecruitHeroFirst"));
			}
			Utils.WriteLog ("go back to map from city");
			// An early return from inside the group has to close it here, or the IMGUI group stack
			// is left unbalanced.
			GUI.EndGroup ();
			return;
		}
        // These fingers are drawn inside the group, so rcIcon is still in group coordinates.
        NewerWizard.DrawTaskFinger(TaskName.ArmCard, TaskTipFinger.CityOutBtn, rcIcon);
        NewerWizard.DrawTaskFinger(TaskName.Combat, TaskTipFinger.CityOutBtn, rcIcon);
        // The ZoomPalace finger stays on the city exit button only until the zoom-button finger on
        // the map has been shown.
        if (!Globals.Me.sysTaskHelper.IsTaskFingerShown(TaskName.ZoomPalace, TaskTipFinger.MapZoomBtn))
        {
            NewerWizard.DrawTaskFinger(TaskName.ZoomPalace, TaskTipFinger.CityOutBtn, rcIcon);
        }

		GUI.EndGroup ();
	}

	/// <summary>
	/// Main city view. The drawing order sets the layering: background first, then resources, menu,
	/// title, and the building hotspots last.
	/// </summary>
	void showSubWin4Main (Rect rcSub)
	{
		drawMapBackground();

        drawMaterials();

		drawMenuPanel ();
		
		drawCityTitle ();
		
        drawCityWindow();
    }

    void drawDefendingHero()
    {
        Rect rcPlayerHero = new Rect(Screen.width * 0.05f, Screen.height * 0.01f, Screen.width * 0.07f, Screen.height * 0.12f);
        // With no defending hero only the button is drawn, with no icon behind it.
        Hero hero = detail.GetDefendHero();
		if (hero != null)
		{
			Texture img = (Texture)Globals.LoadResource(hero.iconPic);
			GUI.DrawTexture (rcPlayerHero, img);
		}

        if (XGUI.Button(rcPlayerHero))
        {
        }
    }

    /// <summary>
    /// Popup with the player hero's details. The hero is snapshotted into currentHero when the
    /// popup opens.
    /// </summary>
    void drawPlayerhHeros()
    {
        // Setting fingerCode to END clears any tutorial finger target while this popup covers the
        // screen.
        Globals.fingerCode = TaskTipFinger.END;
        Rect rcRegion = new Rect(Screen.width * 0.1f, Screen.height * 0.1f, Screen.height * 0.75f, Screen.height * 0.85f);
        // PopupWindow replaces rcRegion with the client area through the out parameter; the
        // details below are laid out in that rect.
        XGUI.DialogResult res = XGUI.PopupWindow(rcRegion, "player", true, out rcRegion);

        // Cancel pops the popup but drawing carries on to the end of this pass, so EndPopupWindow
        // still runs and the begin and end calls stay paired.
        if (res == XGUI.DialogResult.Cancel)
        {
            stackPopup.Pop();
        }

        // The details area is the client rect minus a strip at the bottom equal to a tenth of its
        // width.
        Rect rcClientH = new Rect(rcRegion.x, rcRegion.y, rcRegion.width, rcRegion.height - rcRegion.width * 0.1f);
        currentHero.UI_DrawHeroDetails(rcClientH);
        XGUI.EndPopupWindow();
    }

    void OnPopupWindow(int id)
    {        
        // Only the top popup on the stack gets drawn, so popups pushed earlier stay hidden until
        // the ones above them are popped.
        SubWindowType thisWin = (SubWindowType)stackPopup.Peek();
        // Types that have no case, such as ChangeDefend, draw nothing, which leaves the
        // full-screen window empty until the entry is popped.
        switch (thisWin)
        {
            case SubWindowType.Build:
                drawPopWin4Build();
                break;
            case SubWindowType.EditCityName:
                drawSubWin4EditCityName();
                break;
            case SubWindowType.SelectHero:
                drawPopWin4SelectHero(true, "herosincity");
                break;
            case SubWindowType.SwitchHeros:
                drawPlayerhHeros();
                break;
            case SubWindowType.SelectCards:
                drawSubWin4SelectCards(false);
                break;
            case SubWindowType.SelectTools:
                drawSubWin4SelectCards(true);
                break;
            case SubWindowType.Settings:
                drawPopWin4Menu();
                break;
			case SubWindowType.HeroInfo:
				drawPopWin4HeroInfo();
				break;
            case SubWindowType.RecruitTroop:
                drawPopWin4RecruitTroop();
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
	/// Build-or-upgrade popup for selectedItem4Build. If nothing is queued, it shows the level-1
	/// cost and a build button. If the building is already queued, it shows the remaining time,
	/// with either a finish button or a paid quick-finish button.
	/// </summary>
	void drawPopWin4Build ()
	{
		Globals.fingerCode = TaskTipFinger.END;
		Rect rcClient;
		BuildingType bt = selectedItem4Build;		
		// The building's current level is read up front; the quick-finish price below is for level
		// + 1.
		int level = detail.CityBuildings[(int)bt];		
		// bEnable only decides whether the OK button is live or drawn grey; it is read before the
		// popup draws.
		bool bEnable = detail.CanBeBuilt (bt);		
		TaskName taskCurrent = Globals.Me.CurrentTask;
        // A fixed 480×288 popup centred on the screen. For example, on a 1280×720 screen it sits
        // at x 400, y 216.
        float width = 480f;
		float height = width * 0.6f;
		Rect rcRegion = new Rect(Screen.width * 0.5f - width * 0.5f, Screen.height * 0.5f - height * 0.5f, width, height);
		XGUI.DialogResult res = XGUI.PopupWindow(rcRegion, "build", out rcClient);
		if (res == XGUI.DialogResult.Cancel) {
			stackPopup.Pop();
		}
		// Rects inside the popup use client coordinates, starting at 0 under the title.
		Rect rcName = new Rect(2 * offset, 0, rcClient.width - 4 * offset, 30);
		XGUI.Label(rcName, Globals.locHelper.ToLoc("Name") + ": " + Globals.locHelper.ToLoc(bt.ToString()), TextAlignment.Left, Globals.MFont, Color.black);

		// The description takes 75% of the client height, less 70 pixels and four offsets, which
		// leaves room below for the cost or time row.
		Rect rcDesc = new Rect (rcName.x, rcName.y + rcName.height, rcName.width, rcClient.height * 0.75f - 70 - 4 * offset);
        Color color = GUI.color;
        GUI.color = Color.black;
		GUI.Label (rcDesc, Globals.locHelper.ToLoc (bt.ToString () + "Desc"));
        GUI.color = color;

		// A null queue item means no build is pending for this building in this city, and that
		// choice sets both the information row and the meaning of the yes button.
		BuildingQueueItem queueItem = Globals.Me.GetBuildingQueueItem(detail.id, bt);
		if (queueItem == null)
		{
            Rect rcNeeds = new Rect(rcDesc.x, rcDesc.y + rcDesc.height + offset, 80, 40);
            XGUI.Label(rcNeeds, Globals.locHelper.ToLoc("UpgradeNeeds") + ": ", TextAlignment.Left, Globals.MFont, Color.black);
            Rect rcResources = new Rect(rcNeeds.x + rcNeeds.width, rcDesc.y + rcDesc.height + offset, rcName.width - rcNeeds.width, 40);
            drawBuildingResources(rcResources, bt, 1, false);
		} else {
            Rect rcUpgradeTime = new Rect(rcDesc.x, rcDesc.y + rcDesc.height + offset, rcDesc.width, 30);
			XGUI.Label(rcUpgradeTime, Globals.locHelper.ToLoc("UpgradeRemainingTime") + " : " + queueItem.RemainingTime.ToString(), TextAlignment.Left, Globals.MFont, Color.red);
		}
		
		// The popup is closed before the buttons are drawn, so the OK and cancel buttons use
		// screen coordinates taken from rcRegion rather than client coordinates.
		XGUI.EndPopupWindow();

        // Button width is 30% of the client width, capped at 120 pixels. For example, a 480-wide
        // client gives 144, which is capped to 120, with a height of 48.
        float btnWidth = rcClient.width * 0.3f > 120 ? 120 : rcClient.width * 0.3f;
        float btnHeight = btnWidth / 2.5f;
		Rect rcYes = new Rect (rcRegion.x + rcRegion.width * 0.15f, rcRegion.y + rcRegion.height * 0.85f - btnHeight, btnWidth, btnHeight);
        Rect rcNo = new Rect(rcRegion.x + rcRegion.width * 0.85f - btnWidth, rcYes.y, btnWidth, btnHeight);
        Texture imgBtn = (Texture) Globals.LoadResource("menus/cancel");
		// Cancel is live in every state, so the popup can always be closed.
		if (XGUI.Button (rcNo, imgBtn)) {
			stackPopup.Pop ();
		}
		
		// With nothing queued the yes button is either a live OK or a grey texture, depending on
		// bEnable.
		if (queueItem == null) {
            if (bEnable)
            {
                // The tutorial finger appears only when the current task's name is "Build"
                // followed by this building type's name.
                if (taskCurrent.ToString() == "Build" + bt.ToString())
                {
                    NewerWizard.DrawTaskFinger(taskCurrent, TaskTipFinger.BuildItemConfirm, rcYes);
                }
				imgBtn = (Texture)Globals.LoadResource("menus/ok");
                if (XGUI.Button(rcYes, imgBtn))
                {
					// A new building starts at level 1, and only from level 0. If the resources
					// are there but the level is already above 0, the same "NetworkFailed" message
					// is shown as for a server error.
					if (Globals.Me.HaveEnoughResource(bt, 1) && detail.CityBuildings [(int)bt] == 0) {
                        stackPopup.Pop();
						Globals.Me.AddBuildingItem (detail.id, bt, 1);
					} else if (!Globals.Me.HaveEnoughResource(bt, 1)){
						MessageBox.Show (Globals.locHelper.ToLoc ("NotEnoughMoney4Building"));
					} else {
						MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
					}
                }
            }
            else
            { 
				imgBtn = (Texture)Globals.LoadResource("menus/okgrey");
                GUI.DrawTexture(rcYes, imgBtn);
            }
        } else {
            if (taskCurrent.ToString() == "Build" + bt.ToString())
            {
                NewerWizard.DrawTaskFinger(taskCurrent, TaskTipFinger.BuildItemConfirm, rcYes);
            }
			
            // Once the queue item reports it is finished, the yes button applies the level, closes
            // the popup and opens the building's own window. idSubWindow is pushed first, so
            // Return there goes back to the city view.
            if (queueItem.bFinished)
            {
				imgBtn = (Texture)Globals.LoadResource("menus/city/finish");

                // Finish here opens the building's window, whereas the same button in
                // drawCommonBottom4Building pops back out of the window.
                if (XGUI.Button(rcYes, imgBtn))
                {
					detail.UpgradeCityBuilding(bt);
                    stackPopup.Pop();
                    stackWindow.Push (idSubWindow);
                    idSubWindow = SubWindowType.CityBuilding;
                }
            }
            else
            {
				imgBtn = (Texture)Globals.LoadResource("menus/city/quick");
                if (XGUI.Button(rcYes, imgBtn))
                {
                    // The quick-finish price is for the next level (level + 1), and the charge
                    // happens later in QuickUpgradeProc once the player confirms.
                    int coin = Globals.Me.Money4QuickUpgrade(bt, level + 1);                    
                    string szHints = string.Format(Globals.locHelper.ToLoc("QuickUpgradeDesc"), coin);
                    if (coin <= Globals.Me.money)
                    {
                        MessageBox.Show(szHints, QuickUpgradeProc, coin);
                    }
                    else
                    {
                        string szDesc = string.Format(Globals.locHelper.ToLoc("NoMoney4QuickBuild"), coin);
                        MessageBox.Show(szDesc);
                    }
                }
            }
        }
    }

    void showCityBuildingDetail(Rect rcItemBigBox, BuildingType bt)
    {
        GUI.Box(rcItemBigBox, string.Empty);

        //////////////////////////
        //  big building icon  //
        //////////////////////////
        int minPixel = (int)rcItemBigBox.width / 2;
        // The building icon is a square half as wide as the box, in its top-left corner.
        Rect rcItemBiggie = new Rect(rcItemBigBox.x,
                                     rcItemBigBox.y,
                                     minPixel,
                                     minPixel);
        Texture img = (Texture)Globals.LoadResource("buildings/" + bt.ToString());
		
		// The description is drawn before the icon, so the icon is painted over any overlapping
		// text.
		showItemDesc(rcItemBigBox, bt);
		
        GUI.DrawTexture(rcItemBiggie, img);
    }

    void showItemDesc(Rect rcItemBigBox, BuildingType bt)
    {
        // The description fills the lower half of the box, inset by one offset on each side.
        Rect rcItemDesc = new Rect(rcItemBigBox.x + offset,
                                   rcItemBigBox.y + rcItemBigBox.height / 2 + 1.5f * offset,
                                   rcItemBigBox.width - 2 * offset,
                                   rcItemBigBox.height - rcItemBigBox.height / 2 - offset);
		// The resource costs sit to the right of a square half as tall as the box. For example, a
		// 300×200 box puts them at x + 100 + offset.
		Rect rcResources = new Rect (rcItemBigBox.x + rcItemBigBox.height / 2 + offset,
		                   rcItemBigBox.y + offset,
		                   rcItemBigBox.width - rcItemBigBox.height / 2 - offset,
		                   rcItemBigBox.height - rcItemDesc.height);
		
		GUI.Label (rcItemDesc, Globals.locHelper.ToLoc(bt.ToString() + "Desc"));
		
        drawBuildingResources(rcResources, bt, 1, false);
    }

    /// <summary>
    /// Draws the three material costs for one building level, placed side by side or stacked. The
    /// returned cost table holds material ids in row 0 and amounts in row 1, for three columns.
    /// Item height is capped at 50 pixels.
    /// </summary>
    void drawBuildingResources(Rect rcPriceRegion, BuildingType bt, int level, bool bVertical)
    {
        // Vertical mode stacks three items at full width; horizontal mode gives each item a third
        // of the width. For example, a 300×40 horizontal region gives 100×40 items.
        float widthItem = bVertical ? rcPriceRegion.width : rcPriceRegion.width / 3;
        float heightItem = bVertical ? rcPriceRegion.height / 3 : rcPriceRegion.height;
		if (heightItem > 50)
		{
			heightItem = 50;
		}
        // Each item is a square icon of heightItem pixels followed by the number, which fills the
        // rest of the item's width.
        Rect rcIcon = new Rect(rcPriceRegion.x, rcPriceRegion.y, heightItem, heightItem);
        Rect rcNum = new Rect(rcIcon.x + rcIcon.width, rcPriceRegion.y, widthItem - heightItem, heightItem);
        int[,] cost = Globals.buildingCost.GetBuildingCost(bt, level);

        // A null cost table draws nothing, so a level with no entry leaves the area blank.
        for (int i = 0; cost != null && i < 3; i++)
        {
            Texture img = (Texture)Globals.LoadResource("materials/" + cost[0, i]);
            GUI.DrawTexture(rcIcon, img);
            XGUI.Label(rcNum, cost[1, i].ToString(), TextAlignment.Left, Globals.SFont, Color.black);
            // Both rects step by heightItem in vertical mode. In horizontal mode the next icon
            // starts where the number ended; in the 300×40 example the icons start at 0, 100 and
            // 200.
            if (bVertical)
            {
                rcIcon.y += rcNum.height;
                rcNum.y += rcIcon.height;
            }
            else
            {
                rcIcon.x = rcNum.x + rcNum.width;
                rcNum.x = rcIcon.x + rcIcon.width;
            }
        }
    }

    void drawCardInfo(Rect rcCardItem, Card c)
    {
        GUI.Box(rcCardItem, string.Empty);
        GUI.BeginGroup(rcCardItem);
        //////////////////////////////////////
        //  card image
        //////////////////////////////////////
        Rect rcIcon = new Rect(offset / 2, offset / 2, rcCardItem.height / 1.2f, rcCardItem.height - offset);
        Texture img = (Texture)Globals.LoadResource("cards/" + c.cardId);
        GUI.DrawTexture(rcIcon, img);
        

        Rect rcDetails = new Rect(rcIcon.x + rcIcon.width + offset/2, rcIcon.y + offset/2, 
        		                  rcCardItem.width - rcIcon.width - offset/2, 
		                          rcCardItem.height / 2 - offset/2);
        GUI.Label(rcDetails, c.name);
        
        // Tool cards have no star rank, so the star row is skipped for them.
        if (c.cardType != CardType.Tools)
        {
	        Rect rcStars = new Rect(rcDetails.x, rcDetails.y + rcDetails.height, 
	                                rcDetails.width - 2 * offset,
	                                (rcDetails.width - 2*offset)/5);
	        XGUI.Stars(rcStars, c.levelInternal);
		}

		GUI.EndGroup();
    }

    /// <summary>
    /// A candidate row that can be clicked for lucky merging. Tool cards go into arrayLuckyTool,
    /// which holds at most numOfMaxLuckyTools; other cards go into arrayLuckyCard, which has no
    /// limit here. Clicking the icon opens the details view instead.
    /// </summary>
    void drawCardItem(Rect rcCardItem, Card c)
    {
        // The selection state is read once at the top; the toggle at the bottom uses this value,
        // so it flips exactly one way per click.
        bool bSelected = (c.cardType == CardType.Tools) ? arrayLuckyTool.Contains(c) : arrayLuckyCard.Contains(c);
        GUI.BeginGroup(rcCardItem);
        
        //////////////////////////////////////
        //  card image
        //////////////////////////////////////
        Rect rcIcon = new Rect(offset, offset / 2, rcCardItem.height / 1.0f, rcCardItem.height - offset);
        Texture img = (Texture)Globals.LoadResource("cards/" + c.cardId);
        // The icon button sits inside the group and the whole-row button is issued after EndGroup
        // in the caller's coordinates; the two rects overlap.
        if (XGUI.Button(rcIcon, img))
        {
            selectedCard4Details = c;
            stackWindow.Push(idSubWindow);
            idSubWindow = SubWindowType.CardDetails;
        }
        // A details badge covers the bottom third of the icon's width, as a visual cue that the
        // icon opens card details.
        Rect rcSubDetails = new Rect(offset, rcIcon.height - rcIcon.width / 3 - offset/2,
                                     rcIcon.width - offset, rcIcon.width / 3);
        Texture imgDetails = (Texture)Globals.LoadResource("menus/city/showdetails");
        GUI.DrawTexture(rcSubDetails, imgDetails);

        if (bSelected)
        {
            Rect rcCheck = new Rect(rcCardItem.width - 30 - offset, rcCardItem.height / 2, 30, 30);
            Texture imgCheck = (Texture)Globals.LoadResource("xgui/selected");
            GUI.DrawTexture(rcCheck, imgCheck);
        }
        
        //////////////////////////////////////
        //  name
        //////////////////////////////////////
        Rect rcCardName = new Rect(rcIcon.x + rcIcon.width + offset * 2, offset, 100, 30);
        
        GUI.Label(rcCardName, Globals.locHelper.ToLoc("Name") + ":  " + c.name);
        
        //////////////////////////////////////
        //  stars
        //////////////////////////////////////
        Rect rcRank = new Rect(rcCardName.x, rcCardName.y + rcCardName.height + offset/2, 40, 30);
        Rect rcStars = new Rect(rcRank.x + rcRank.width, rcRank.y, 100, 20);
        if (c.cardType != CardType.Tools)
        {
			GUI.Label(rcRank, Globals.locHelper.ToLoc("CardRank") + ":  ");
			
			XGUI.Stars(rcStars, c.levelInternal);
		}
		
        //////////////////////////////////////
        //  heroname
        //////////////////////////////////////
        string szHero;
        if (c.heroId == -1)
        {
            szHero = Globals.locHelper.ToLoc("Repository");
        }
        else
        {
            // A card with a heroId other than -1 is assumed to belong to a hero in hashHeros; if
            // the hero is missing, this throws on the cast's null result.
            szHero = ((Hero)Globals.Me.hashHeros [c.heroId]).name;
        }
        Rect rcHeroName = new Rect (rcCardName.x + rcCardName.width + 80, rcCardName.y, rcCardItem.width - 80 - 2 * offset - rcCardName.x - rcCardName.width, rcCardName.height);
        GUI.Label(rcHeroName, Globals.locHelper.ToLoc("HeroOwner") + ":  " + szHero);

         GUI.EndGroup();

        // A tool is only added while fewer than numOfMaxLuckyTools are held; at the cap, clicking
        // an unselected tool does nothing.
        if (XGUI.Button(rcCardItem))
        {
            if (bSelected)
            {
                if (c.cardType != CardType.Tools)
                {
                    arrayLuckyCard.Remove(c);
                }
                else
                {
                    arrayLuckyTool.Remove(c);
                }
            }
            else
            {
                if (c.cardType != CardType.Tools)
                {
                    arrayLuckyCard.Add(c);
                }
                else if (arrayLuckyTool.Count < numOfMaxLuckyTools)
                {
                    arrayLuckyTool.Add(c);
                }
            }
        }
    }

	/// <summary>
	/// Draws up to five chosen heroes in fixed slots: two on top, one in the middle, two at the
	/// bottom. Anything past the fifth selection isn't drawn.
	/// </summary>
	void drawSelectedHeros (Rect rcCards)
	{
		float heightItem = rcCards.height * 0.4f;
		float widthItem = rcCards.width * 0.25f;
		// Five fixed slots: two on top at 5% and 65% of the width, one in the middle at 35%, and
		// two at the bottom, each a quarter wide and 40% high.
		Rect [] rects = new Rect [5];
		
		rects [0] = new Rect (rcCards.x + rcCards.width * 0.05f, rcCards.y + rcCards.height * 0.05f, widthItem, heightItem);
		rects [1] = new Rect (rcCards.x + rcCards.width * 0.65f, rcCards.y + rcCards.height * 0.05f, widthItem, heightItem);
		rects [2] = new Rect (rcCards.x + rcCards.width * 0.35f, rcCards.y + rcCards.height * 0.3f, widthItem, heightItem);
		rects [3] = new Rect (rcCards.x + rcCards.width * 0.05f, rcCards.y + rcCards.height * 0.55f, widthItem, heightItem);
		rects [4] = new Rect (rcCards.x + rcCards.width * 0.65f, rcCards.y + rcCards.height * 0.55f, widthItem, heightItem);
		
        Texture img = (Texture)Globals.LoadResource("menus/city/herobg");
		for (int i=0; i<rects.Length; i++)
		{
			GUI.DrawTexture(rects[i] , img);
			if (i < selectedHeros4Multple.Count)
			{
				Hero hero = (Hero)selectedHeros4Multple[i];
				Texture imgHero = (Texture)Globals.LoadResource(hero.cardPic);
				Rect rcImgPos = new Rect(rects[i].x + offset , rects[i].y + offset , rects[i].width - 2 * offset , rects[i].height - 2 * offset);
                GUI.DrawTexture( rcImgPos , imgHero);
			}
		}
	}
    
    /// <summary>
    /// Same five-slot layout as drawSelectedHeros, filled from arrayLuckyCard in list order; cards
    /// past the fifth aren't drawn.
    /// </summary>
    void drawSelectedCards(Rect rcCards)
	{
		float heightItem = rcCards.height * 0.4f;
		float widthItem = rcCards.width * 0.25f;
		Rect[] rects = new Rect[5];
		
		rects [0] = new Rect (rcCards.x + rcCards.width * 0.05f, rcCards.y + rcCards.height * 0.05f, widthItem, heightItem);
		rects [1] = new Rect (rcCards.x + rcCards.width * 0.65f, rcCards.y + rcCards.height * 0.05f, widthItem, heightItem);
		rects [2] = new Rect (rcCards.x + rcCards.width * 0.35f, rcCards.y + rcCards.height * 0.3f, widthItem, heightItem);
		rects [3] = new Rect (rcCards.x + rcCards.width * 0.05f, rcCards.y + rcCards.height * 0.55f, widthItem, heightItem);
		rects [4] = new Rect (rcCards.x + rcCards.width * 0.65f, rcCards.y + rcCards.height * 0.55f, widthItem, heightItem);
		
		Texture img = (Texture)Globals.LoadResource("menus/city/herobg");
		for (int i=0; i<rects.Length; i++)
		{
			GUI.DrawTexture(rects[i] , img);
			if (i < arrayLuckyCard.Count)
			{
				CardOnSale.drawCardSimple((Card)arrayLuckyCard[i], rects[i], true);
			}
		}
	}

    void drawSelectedTools(Rect rcCards)
    {
        // Three holders stacked vertically, each a third of the height, with the card centred at a
        // 0.8 width ratio. For example, a 300-high area gives 100-high holders and 80-wide cards.
        float heightItem = rcCards.height / 3;
        float widthItem = heightItem * 0.8f;
		
		// Every holder background is drawn; a card appears only where arrayLuckyTool has an entry
		// at that index.
		for (int i=0; i<3; i++)
		{
			Rect rcHolder = new Rect(rcCards.x , rcCards.y + i * heightItem , rcCards.width, rcCards.height / 3);
			Rect rcCard = new Rect (rcHolder.x + (rcHolder.width - widthItem)/2, rcHolder.y + offset/2, widthItem, rcCards.height / 3 - offset);
			
		    Texture img = (Texture)Globals.LoadResource("menus/city/herobg");
			GUI.DrawTexture(rcHolder , img);
	        
	        if ( i < arrayLuckyTool.Count)
			{
				CardOnSale.drawCardSimple((Card)(arrayLuckyTool[i]), rcCard, true);
			}
		}
    }

	/// <summary>
	/// Scrollable grid, four columns wide, listing heroes that can be merge material. It always
	/// shows at least 2×4 slots, padding with empty backgrounds. The first click picks the target
	/// hero, and later clicks toggle material heroes.
	/// </summary>
	void drawCandidateHeros (Rect rcBox)
	{
		int col = 4;
		// Cells are a quarter of the box width, and the icon keeps a 1.2 ratio plus 25 pixels for
		// the level strip. For example, a 400-wide box gives 100×145 cells.
		float widthItem = rcBox.width / col;
		float heightItem = widthItem * 1.2f + 25;
        // The target hero is left out of the candidate list, and -1 means nothing is excluded.
        long heroid = (selectedHero4Single != null) ? selectedHero4Single.id : -1;
        ArrayList alHeros = Globals.Me.GetHeros(0, -1, heroid);
		// For the scroll height, more than 8 heroes gives Count/4+1 rows. Otherwise it uses 2*col
		// (8 rows), which is taller than the 2 rows the padding actually fills.
		int row = alHeros.Count > 2 * col ? alHeros.Count / col + 1: 2 * col;
		
		Rect rcViewRgn = new Rect(rcBox.x, rcBox.y, rcBox.width, row * heightItem);
		// All three candidate grids write into the same scrollCandidates, so the scroll position
		// carries across modes.
		scrollCandidates = XGUI.BeginScrollView (rcBox, scrollCandidates, rcViewRgn);
		
		// The loop runs to whichever is larger, the hero count or 8, so short lists are padded
		// with empty cells to two full rows.
		for (int i = 0; i < alHeros.Count || i<2*col ; i++) {
			Hero hero = null;
			if(i < alHeros.Count)
				hero = (Hero)alHeros [i];
            int rowidx = i/col;
            int colidx = i%col;
            			
            Rect rcHolder = new Rect(colidx * widthItem, rowidx * heightItem, widthItem, heightItem);
            float heightIcon = rcHolder.height - 25;
			Rect rcImg = new Rect(rcHolder.x, rcHolder.y, widthItem, heightIcon);
			Rect rcHeroInfo = new Rect(rcImg.x, rcImg.y + rcImg.height + 3, rcImg.width, 22);

            GUI.Box(rcHeroInfo, string.Empty);
			
			// Padding cells and the target hero are drawn as plain backgrounds and aren't
			// clickable.
			if(hero == null || hero == selectedHero4Single)
			{
				Texture img = (Texture)Globals.LoadResource("menus/brownbg");
				GUI.DrawTexture(rcImg, img);
			}
			else
			{
				bool clicked = ClientCombatHero.UI_DrawHeroSimple(hero , rcImg, true);
				if( clicked )
				{
					// With no target yet, the first clicked hero becomes the target and isn't
					// added as material; after that, clicks toggle membership in
					// selectedHeros4Multple.
					if(selectedHero4Single == null)
					{
						selectedHero4Single = hero;
					}
					else if(selectedHeros4Multple.Contains(hero))
					{
						selectedHeros4Multple.Remove(hero);
					}
					else
					{
						selectedHeros4Multple.Add(hero);
					}
				}
				
				if(selectedHeros4Multple.Contains(hero))
				{
					Rect rcCheck = new Rect(rcHolder.x + offset/2, rcHolder.y + offset/2, 30, 30);
					Texture imgCheck = (Texture)Globals.LoadResource("xgui/selected");
					GUI.DrawTexture(rcCheck , imgCheck);
				}

                XGUI.Label(rcHeroInfo, "Lv " + hero.level, TextAlignment.Center, Globals.SFont, Color.yellow);
			}
		}
		
		XGUI.EndScrollView (); 
	}

	/// <summary>
	/// Grid of the player's card pieces, four columns wide. A second click on the selected piece
	/// opens the details of the card it would merge into.
	/// </summary>
	void drawCandidatePieces (Rect rcBox)
	{
		int col = 4;
		float widthItem = rcBox.width / col;
		float heightItem = widthItem * 1.2f + 25;
		Hashtable htPieces = Globals.Me.CardPieces;
        // Same height rule as the hero grid. For example, 10 pieces give 10/4+1 = 3 rows; 5 pieces
        // fall back to 2*col.
        int row = htPieces.Count > 2 * col ? htPieces.Count / col + 1 : 2 * col;
		
		Rect rcViewRgn = new Rect(rcBox.x, rcBox.y, rcBox.width, row * heightItem);
		scrollCandidates = XGUI.BeginScrollView (rcBox, scrollCandidates, rcViewRgn);

		int ind = 0; 
		// Cell order follows the hashtable's enumeration order, so pieces can change places
		// between passes if the table is rebuilt.
		foreach (DictionaryEntry entry in htPieces) {
			CardPiece cp = (CardPiece)entry.Value;
            int rowidx = ind/col;
            int colidx = ind%col;

            Rect rcHolder = new Rect(colidx * widthItem, rowidx  * heightItem, widthItem, heightItem);
            float heightIcon = rcHolder.height - 25;
            Rect rcImg = new Rect(rcHolder.x, rcHolder.y, widthItem, heightIcon);
			Rect rcCardDesc = new Rect(rcImg.x, rcImg.y + rcImg.height + 3, rcImg.width, 22);

            GUI.Box(rcCardDesc, string.Empty);

			// A null entry draws an empty background. This grid has no padding loop, so it draws
			// only as many cells as the table holds.
			if(cp == null)
			{
				Texture img = (Texture)Globals.LoadResource("menus/brownbg");

				GUI.DrawTexture(rcImg, img);
			}
			else
			{
				// The merge tutorial finger points at the first piece only while no piece is
				// selected yet.
				if (ind == 0 && selectedCardPiece == null)
				{
                    NewerWizard.DrawTaskFinger(TaskName.MergePiece, TaskTipFinger.BlackSmithPieceMerge, rcImg);
				}
				bool clicked = CardOnSale.drawCardSimple(cp, rcImg, true, true);
				if( clicked )
				{
					// The piece is selected again after opening details, so returning from the
					// details view still finds it selected.
					if(selectedCardPiece == cp)
					{
						stackWindow.Push(idSubWindow);
						idSubWindow = SubWindowType.CardDetails;
						selectedCard4Details = new Card(cp.cardId);			
					}
					
					selectedCardPiece = cp;
				}
				
				if(selectedCardPiece == cp)
				{
					Rect rcCheck = new Rect(rcHolder.x + offset/2, rcHolder.y + offset/2, 30, 30);
					Texture imgCheck = (Texture)Globals.LoadResource("xgui/selected");
					GUI.DrawTexture(rcCheck , imgCheck);
				}

                XGUI.Label(rcCardDesc, cp.name, TextAlignment.Center, Globals.SFont, Color.white);
			}

		    ind++;
		}
		XGUI.EndScrollView (); 
	}

	/// <summary>
	/// Grid of the non-tool, unarmed cards that can go into a card merge. It is filtered to the
	/// rank of the first card already chosen, so every chosen card shares one rank.
	/// </summary>
	void drawCandidateCards (Rect rcBox)
	{
		int col = 4;
		float widthItem = rcBox.width / col;
		float heightItem = widthItem * 1.2f + 25;
		// The candidate list is rebuilt every pass. If the first chosen card is removed, the next
		// card in arrayLuckyCard sets the rank filter.
		ArrayList alCards = getLuckyCardsForSelect();
        int row = alCards.Count > 2 * col ? alCards.Count / col + 1 : 2 * col;

		Rect rcViewRgn = new Rect(rcBox.x, rcBox.y, rcBox.width, row * heightItem);
		scrollCandidates = XGUI.BeginScrollView (rcBox, scrollCandidates, rcViewRgn);

		// As in the hero grid, at least eight cells are drawn; extra cells show an empty
		// background.
		for (int i = 0; i < alCards.Count || i < 2 * col; i++) {
			Card card = null;
			if(i < alCards.Count)
            	card = (Card)alCards[i];
            int rowidx = i/col;
            int colidx = i%col;

            Rect rcHolder = new Rect(colidx * widthItem , rowidx  * heightItem, widthItem, heightItem);
            float heightIcon = rcHolder.height - 25;
            Rect rcImg = new Rect(rcHolder.x, rcHolder.y, widthItem, heightIcon);
			Rect rcCardDesc = new Rect(rcImg.x, rcImg.y + rcImg.height + 3, rcImg.width, 22);

            GUI.Box(rcCardDesc, string.Empty);

			if(card == null)
			{
				Texture img = (Texture)Globals.LoadResource("menus/brownbg");
				GUI.DrawTexture(rcImg, img);
			}
			else
			{
				bool clicked = CardOnSale.drawCardSimple(card, rcImg, true);
				if( clicked )
				{
					// Clicks toggle membership with no upper limit here; drawMergeCard5Stars only
					// shows the first five stones.
					if(arrayLuckyCard.Contains(card))
					{
						arrayLuckyCard.Remove(card);
					}
					else
					{
					    arrayLuckyCard.Add(card);
					}
				}
				
				if(arrayLuckyCard.Contains(card))
				{
					Rect rcCheck = new Rect(rcHolder.x + offset/2, rcHolder.y + offset/2, 30, 30);
					Texture imgCheck = (Texture)Globals.LoadResource("xgui/selected");
					GUI.DrawTexture(rcCheck , imgCheck);
				}

                XGUI.Label(rcCardDesc, card.name, TextAlignment.Center, Globals.SFont, Color.white);
			}
		}
		
		XGUI.EndScrollView (); 
	}
	
	/// <summary>
	/// Draws one stone for each chosen card in five fixed positions, so selections past the fifth
	/// show no extra stone.
	/// </summary>
	void drawMergeCard5Stars (Rect rcMergeRgn, int count)
	{
		// The five-star artwork takes the top 62% of the region and 70% of its width, starting at
		// 15%, in group coordinates.
		Rect rcTitle = new Rect (rcMergeRgn.width * 0.15f, 0, rcMergeRgn.width * 0.7f, rcMergeRgn.height * 0.62f);
		
        Texture img = (Texture)Globals.LoadResource("menus/city/5stars");
		GUI.DrawTexture (rcTitle, img);

		Rect [] rects = new Rect [5];
		rects [0] = new Rect (rcMergeRgn.width * 0.15f, rcMergeRgn.height * 0.20f, rcMergeRgn.width * 0.1f, rcMergeRgn.height * 0.09f);
		rects [1] = new Rect (rcMergeRgn.width * 0.45f, rcMergeRgn.height * 0f, rcMergeRgn.width * 0.1f, rcMergeRgn.height * 0.09f);
		rects [2] = new Rect (rcMergeRgn.width * 0.75f, rcMergeRgn.height * 0.20f, rcMergeRgn.width * 0.1f, rcMergeRgn.height * 0.09f);
		rects [3] = new Rect (rcMergeRgn.width * 0.63f, rcMergeRgn.height * 0.52f, rcMergeRgn.width * 0.1f, rcMergeRgn.height * 0.09f);
		rects [4] = new Rect (rcMergeRgn.width * 0.26f, rcMergeRgn.height * 0.52f, rcMergeRgn.width * 0.1f, rcMergeRgn.height * 0.09f);
		
        // The stones go in slot order 0 to 4; a count of 0 draws the artwork alone.
        for (int i = 0; i < count && i < 5; i++)
        {
			Texture imgStar = (Texture)Globals.LoadResource("menus/city/bluestone");
			GUI.DrawTexture(rects[i], imgStar, ScaleMode.ScaleToFit);
        }
	}
    
    /// <summary>
    /// Gold cost of a merge, summed per item by rank: rank 1 is 500, rank 2 is 1000, rank 3 is
    /// 2000, and any other rank (including 0) is 3000. For example, three rank-2 cards cost 3000.
    /// </summary>
    int getMergeCost(bool bCard)
    {    
		int nCost = 0;
		
		// In hero mode only the material heroes are priced; the target hero in selectedHero4Single
		// is not part of the list.
		ArrayList alData = bCard ? arrayLuckyCard : selectedHeros4Multple;
		
		for (int i=0; i<alData.Count; i++)
		{
			int iRank = 0;
			if (bCard)
			{
				Card card = (Card)alData[i];
				iRank = card.levelInternal;
		    }
		    else
		    {
		    	Hero hero = (Hero)alData[i];
				iRank = hero.rank;
		    }
			
            // The rank picks a fixed price per item. For example, one rank-1 hero and one rank-3
            // hero cost 500 + 2000 = 2500.
            switch(iRank)
            {
                case 1:
					nCost += 500;
					break;
                case 2:
					nCost += 1000;
					break;
                case 3:
					nCost += 2000;
					break;
                default:
					nCost += 3000;
					break;
            }
		}
		
		return nCost;
    }
    
    /// <summary>
    /// Success percentage: 10 for each material card or hero, plus 10 for each tool, or 20 for a
    /// tool at internal level 5. Nothing caps it, so a large selection can go past 100. For
    /// example, 3 cards plus one level-5 tool gives 50.
    /// </summary>
    int getMergeSuccessRate (bool bCard)
    {
        int iRate = 0;
        if (bCard)
        {
            iRate = arrayLuckyCard.Count * 10;
        }
        else
        {
            iRate = selectedHeros4Multple.Count * 10;
        }
					
		// Tools add to the rate in both modes, because arrayLuckyTool is shared.
		for (int i=0; i<arrayLuckyTool.Count; i++)
		{
			Card card = (Card)arrayLuckyTool[i];
			iRate += card.levelInternal == 5 ? 20 : 10;
		}
		
		return iRate;
    }
    
    /// <summary>
    /// Card merge panel: the five-star layout, three tool slots, the rate and cost, and the merge
    /// button, with the candidate card grid to the right.
    /// </summary>
    void showSubWin4LuckyCard (Rect rcPos)
    {
        // The merge area takes 45% of the width and 70% of the height of rcPos, from 10% in and
        // 20% down; everything inside the group below is relative to it.
        Rect rcMerge = new Rect(rcPos.x + rcPos.width * 0.1f,
                                rcPos.y + rcPos.height * 0.2f,
                                rcPos.width * 0.45f,
                                rcPos.height * 0.7f);
		
		GUI.BeginGroup(rcMerge);
		
		// The group starts at rcMerge, so the rects inside it are relative to rcMerge, and only
		// its width and height are used by the star drawing.
		drawMergeCard5Stars(rcMerge , arrayLuckyCard.Count);
		
		// The result slot sits in the middle of the star artwork and always shows a background;
		// newCard is drawn over it after a successful merge.
		Rect rcNewCard = new Rect(rcMerge.width * 0.4f, rcMerge.height * 0.2f, rcMerge.width * 0.2f, rcMerge.height * 0.3f);
        Texture imgNewCard = (Texture) Globals.LoadResource("menus/brownbg");
		GUI.DrawTexture(rcNewCard, imgNewCard);
		
		if (newCard != null)
		{
			CardOnSale.drawCardSimple(newCard, rcNewCard, true);
		}

		Rect rcMaterials = new Rect(rcMerge.width * 0.02f, rcMerge.height * 0.62f, rcMerge.width * 0.07f, rcMerge.height * 0.15f);
        Texture imgMaterials = (Texture) Globals.LoadResource("menus/city/daju");
        GUI.DrawTexture(rcMaterials, imgMaterials);
	
		// Tool slots are squares sized from the group height, placed at 12%, 42% and 72% of the
		// width. Any slot button opens the same tool popup, and slot i shows arrayLuckyTool[i], so
		// slots fill in selection order whichever one is clicked.
		Rect rcToolSelect = new Rect(rcMerge.width * 0.12f, rcMaterials.y - rcMerge.height * 0.02f, rcMerge.height * 0.2f, rcMerge.height * 0.2f);
	    Texture imgTool = (Texture)Globals.LoadResource("menus/city/tools");
		if (XGUI.Button(rcToolSelect, imgTool))
		{
			selectedToolIndex = 0;
			stackPopup.Push(SubWindowType.SelectTools);
		}
		// Slot 0 shows a card once at least one tool is chosen, inset by half an offset.
		if (arrayLuckyTool.Count > 0)
		{
			Rect rcCard = new Rect(rcToolSelect.x + offset/2, rcToolSelect.y + offset/2, rcToolSelect.width - offset, rcToolSelect.height - offset);
			Card card = (Card)arrayLuckyTool[0];
			CardOnSale.drawCardSimple(card, rcCard, true);
		}
		
		rcToolSelect.x = rcMerge.width * 0.42f;
		if (XGUI.Button(rcToolSelect, imgTool))
		{
			selectedToolIndex = 1;
			stackPopup.Push(SubWindowType.SelectTools);
		}
		if (arrayLuckyTool.Count > 1)
		{
			Rect rcCard = new Rect(rcToolSelect.x + offset/2, rcToolSelect.y + offset/2, rcToolSelect.width - offset, rcToolSelect.height - offset);
			Card card = (Card)arrayLuckyTool[1];
			CardOnSale.drawCardSimple(card, rcCard, true);
		}
		
		rcToolSelect.x = rcMerge.width * 0.72f;
		if (XGUI.Button(rcToolSelect, imgTool))
		{
			selectedToolIndex = 2;
			stackPopup.Push(SubWindowType.SelectTools);
		}
		if (arrayLuckyTool.Count > 2)
		{
			Rect rcCard = new Rect(rcToolSelect.x + offset/2, rcToolSelect.y + offset/2, rcToolSelect.width - offset, rcToolSelect.height - offset);
			Card card = (Card)arrayLuckyTool[2];
			CardOnSale.drawCardSimple(card, rcCard, true);
		}
		
		Rect rcRate = new Rect(rcMerge.width * 0.02f, rcToolSelect.y + rcToolSelect.height, rcMerge.width * 0.2f, rcMerge.height * 0.08f);
        Texture imgSuccessRate = (Texture) Globals.LoadResource("menus/city/successrate");
		GUI.DrawTexture(rcRate, imgSuccessRate, ScaleMode.ScaleToFit);
		
		// The rate and cost are computed each pass from the current lists, so the labels follow
		// every toggle at once.
		int iSuccessRate = getMergeSuccessRate(true);
		rcRate.x += rcRate.width;
        XGUI.Label(rcRate, iSuccessRate.ToString() + "%", TextAlignment.Left, Globals.SFont, Color.white);

		Rect rcCost = new Rect(rcMerge.width * 0.42f, rcToolSelect.y + rcToolSelect.height, rcMerge.width * 0.2f, rcMerge.height * 0.08f);
        Texture imgCost = (Texture) Globals.LoadResource("menus/city/costgold");
		GUI.DrawTexture(rcCost, imgCost, ScaleMode.ScaleToFit);
		
		// The gold icon is moved to 62% of the width and made square from the cost row's height;
		// the amount label follows right after it.
		rcCost.x = rcMerge.width * 0.62f;
		rcCost.width = rcCost.height;
        Texture imgGold = (Texture) Globals.LoadResource("materials/" + "4");
		GUI.DrawTexture(rcCost, imgGold, ScaleMode.ScaleToFit);
		
		Rect rcValue = new Rect(rcCost.x + rcCost.width, rcCost.y, rcMerge.width * 0.2f, rcCost.height);
		
		int iCost = getMergeCost (true);
        XGUI.Label(rcValue, " x" + iCost.ToString(), TextAlignment.Left, Globals.SFont, Color.white);

		Rect rcMerge2 = new Rect(rcMerge.width * 0.35f, rcRate.y + rcRate.height, rcMerge.width * 0.3f, rcMerge.height * 0.12f);
        Texture imgMerge = (Texture) Globals.LoadResource("menus/city/merge");
		GUI.DrawTexture(rcMerge2, imgMerge, ScaleMode.ScaleToFit);
		// The merge button is invisible and drawn over the merge artwork, so the artwork is the
		// whole clickable area.
		if (XGUI.Button(rcMerge2))
		{
			// The cost and rate sent with the request are the values shown on this frame, taken
			// from the current selections.
			newCard = Globals.Me.mergeCards(arrayLuckyCard, arrayLuckyTool, iCost, iSuccessRate);
			if (newCard == null)
			{
				// This passes the raw key, not ToLoc, so the untranslated key text is what
				// appears.
				MessageBox.Show("MergeCardFailed");
			}
			else
			{
				// The new card is made the details selection, but the window is not switched, so
				// the player stays on the merge panel.
				selectedCard4Details = newCard;				
                if (!Globals.Me.IsTaskCompleted(TaskName.MergeCard))
                {
                    bMergeCardDone = true;
                }
			}
		}
		
		GUI.EndGroup();
		
		// The candidate grid is outside the group and uses screen coordinates from rcPos, to the
		// right of the merge area.
		Rect rcRegion = new Rect(rcPos.x + rcPos.width * 0.59f, rcPos.y + rcPos.height * 0.28f, rcPos.width * 0.36f, rcPos.height * 0.6f);
		drawCandidateCards (rcRegion);
    }
	
	/// <summary>
	/// Shows the target hero next to a preview at one rank higher, with each stat's gain. The
	/// preview is made on a clone, so the real hero is left unchanged.
	/// </summary>
	void drawEnhanceHero (Rect rcEnhance)
	{
        Texture imgEnhance = (Texture) Globals.LoadResource("menus/city/enhancergn");
		GUI.DrawTexture(rcEnhance, imgEnhance);
		
		// The target slot is on the left at 6% in, with the "click to select" text drawn first so
		// the hero image covers it once a target is set.
		Rect rcHero = new Rect(rcEnhance.x + rcEnhance.width * 0.06f, rcEnhance.y + rcEnhance.height * 0.2f, rcEnhance.width * 0.26f, rcEnhance.height * 0.64f);
		XGUI.Label(rcHero, Globals.locHelper.ToLoc("Click2SelectTarget"), TextAlignment.Center, Globals.SFont, Color.white);
		// Clicking the target hero clears the target and all material heroes, because the
		// materials were chosen against that target.
		if (selectedHero4Single != null && ClientCombatHero.UI_DrawHeroSimple(selectedHero4Single, rcHero, true) == true)
		{
			selectedHero4Single = null;
			selectedHeros4Multple.Clear();
		}
			
		Rect rcHero2 = new Rect(rcEnhance.x + rcEnhance.width * 0.68f, rcHero.y, rcHero.width, rcHero.height);
		if (selectedHero4Single != null)
		{
			// InitByTypeRank runs after the rank bump, so the clone's stats are rebuilt for the
			// new rank before the differences are read.
			Hero hero2 = selectedHero4Single.Clone() as Hero;
			hero2.rank ++;
			hero2.InitByTypeRank();
			ClientCombatHero.UI_DrawHeroSimple(hero2, rcHero2, true);
			
			// Four stat rows in the middle column, each "current(+gain)". For example, strength 40
			// with a preview of 46 shows "40(+6)".
			Rect rcValue = new Rect(rcEnhance.x + rcEnhance.width * 0.45f, rcEnhance.y + rcEnhance.height * 0.2f, rcEnhance.width * 0.15f, rcEnhance.height * 0.07f);
			XGUI.Label(rcValue, string.Format("{0}(+{1})", selectedHero4Single.strength, hero2.strength - selectedHero4Single.strength), TextAlignment.Right, Globals.SFont, Color.white);
			rcValue.y += rcValue.height;
			XGUI.Label(rcValue, string.Format("{0}(+{1})", selectedHero4Single.intelligence, hero2.intelligence - selectedHero4Single.intelligence), TextAlignment.Right, Globals.SFont, Color.white);
			rcValue.y += rcValue.height;
			XGUI.Label(rcValue, string.Format("{0}(+{1})", selectedHero4Single.agile, hero2.agile - selectedHero4Single.agile), TextAlignment.Right, Globals.SFont, Color.white);
			rcValue.y += rcValue.height;
			XGUI.Label(rcValue, string.Format("{0}(+{1})", selectedHero4Single.luck, hero2.luck - selectedHero4Single.luck), TextAlignment.Right, Globals.SFont, Color.white);
		}
	}

    /// <summary>
    /// Clears all three merge selections together; the target hero, the selected piece and newCard
    /// are left as they are.
    /// </summary>
    void ClearLukcyData()
    {
		arrayLuckyCard.Clear();
		selectedHeros4Multple.Clear();
		arrayLuckyTool.Clear();
    }
    
    /// <summary>
    /// Hero enhance panel. The layout matches the card merge, but the target is selectedHero4Single
    /// and the materials are selectedHeros4Multple.
    /// </summary>
    void showSubWin4LuckyHero (Rect rcPos)
    {    
        Rect rcEnhance = new Rect(rcPos.x + rcPos.width * 0.1f,
                                  rcPos.y + rcPos.height * 0.2f,
                                  rcPos.width * 0.45f,
                                  rcPos.height * 0.7f);
		
		GUI.BeginGroup(rcEnhance);
		
		// The hero comparison uses the top 60% of the group; the tool row and buttons below share
		// the card-merge layout.
		Rect rcHero = new Rect(0, 0, rcEnhance.width, rcEnhance.height * 0.6f);
		drawEnhanceHero(rcHero);
		
	  	Rect rcMaterials = new Rect(rcEnhance.width * 0.02f, rcEnhance.height * 0.62f, rcEnhance.width * 0.07f, rcEnhance.height * 0.15f);
        Texture imgMaterials = (Texture) Globals.LoadResource("menus/city/daju");
        GUI.DrawTexture(rcMaterials, imgMaterials);
	
		Rect rcToolSelect = new Rect(rcEnhance.width * 0.12f, rcMaterials.y - rcEnhance.height * 0.02f, rcEnhance.height * 0.2f, rcEnhance.height * 0.2f);
	    Texture imgTool = (Texture)Globals.LoadResource("menus/city/tools");
		if (XGUI.Button(rcToolSelect, imgTool))
		{
			selectedToolIndex = 0;
			stackPopup.Push(SubWindowType.SelectTools);
		}
		if (arrayLuckyTool.Count > 0)
		{
			Rect rcCard = new Rect(rcToolSelect.x + offset/2, rcToolSelect.y + offset/2, rcToolSelect.width - offset, rcToolSelect.height - offset);
			Card card = (Card)arrayLuckyTool[0];
			CardOnSale.drawCardSimple(card, rcCard, true);
		}
		
		rcToolSelect.x = rcEnhance.width * 0.42f;
		if (XGUI.Button(rcToolSelect, imgTool))
		{
			selectedToolIndex = 1;
			stackPopup.Push(SubWindowType.SelectTools);
		}
		if (arrayLuckyTool.Count > 1)
		{
			Rect rcCard = new Rect(rcToolSelect.x + offset/2, rcToolSelect.y + offset/2, rcToolSelect.width - offset, rcToolSelect.height - offset);
			Card card = (Card)arrayLuckyTool[1];
			CardOnSale.drawCardSimple(card, rcCard, true);
		}
		
		rcToolSelect.x = rcEnhance.width * 0.72f;
		if (XGUI.Button(rcToolSelect, imgTool))
		{
			selectedToolIndex = 2;
			stackPopup.Push(SubWindowType.SelectTools);
		}
		if (arrayLuckyTool.Count > 2)
		{
			Rect rcCard = new Rect(rcToolSelect.x + offset/2, rcToolSelect.y + offset/2, rcToolSelect.width - offset, rcToolSelect.height - offset);
			Card card = (Card)arrayLuckyTool[2];
			CardOnSale.drawCardSimple(card, rcCard, true);
		}
		
		Rect rcRate = new Rect(rcEnhance.width * 0.02f, rcToolSelect.y + rcToolSelect.height, rcEnhance.width * 0.2f, rcEnhance.height * 0.08f);
        Texture imgSuccessRate = (Texture)Globals.LoadResource("menus/city/successrate");
		GUI.DrawTexture(rcRate, imgSuccessRate, ScaleMode.ScaleToFit);
		
		int iSuccessRate = getMergeSuccessRate(false);
		rcRate.x += rcRate.width;
        XGUI.Label(rcRate, iSuccessRate.ToString() + "%", TextAlignment.Left, Globals.SFont, Color.white);

		Rect rcCost = new Rect(rcEnhance.width * 0.42f, rcToolSelect.y + rcToolSelect.height, rcEnhance.width * 0.2f, rcEnhance.height * 0.08f);
        Texture imgCost = (Texture)Globals.LoadResource("menus/city/costgold");
		GUI.DrawTexture(rcCost, imgCost, ScaleMode.ScaleToFit);
		
		rcCost.x = rcEnhance.width * 0.62f;
		rcCost.width = rcCost.height;
        Texture imgGold = (Texture)Globals.LoadResource("materials/" + "4");
		GUI.DrawTexture(rcCost, imgGold, ScaleMode.ScaleToFit);
		
		Rect rcValue = new Rect(rcCost.x + rcCost.width, rcCost.y, rcEnhance.width * 0.2f, rcCost.height);
		
		int iCost = getMergeCost(false);
        XGUI.Label(rcValue, " x" + iCost.ToString(), TextAlignment.Left, Globals.SFont, Color.white);

		Rect rcMerge2 = new Rect(rcEnhance.width * 0.35f, rcRate.y + rcRate.height, rcEnhance.width * 0.3f, rcEnhance.height * 0.12f);
        Texture imgMerge = (Texture)Globals.LoadResource("menus/city/enhance");
		GUI.DrawTexture(rcMerge2, imgMerge, ScaleMode.ScaleToFit);
		// Unlike the card merge, this button checks first for a target hero and shows a message
		// when there is none.
		if (XGUI.Button(rcMerge2))
		{
			if (selectedHero4Single == null)
			{
				MessageBox.Show(Globals.locHelper.ToLoc("SelectMergeTarget"));
			}
			else
			{
				// The argument order here is target, materials, tools, rate, cost, while
				// mergeCards takes cost before rate.
				if (Globals.Me.mergeHeros(selectedHero4Single, selectedHeros4Multple, arrayLuckyTool, iSuccessRate, iCost))
				{
                    if (!Globals.Me.IsTaskCompleted(TaskName.MergeHero))
                    {
                        bMergeHeroDone = true;
                    }
					// The enhanced hero is given this city's map position and coordinates before
					// the HeroInfo popup shows it.
					selectedHero4Info = selectedHero4Single;
					selectedHero4Info.xpos = detail.xpos;
					selectedHero4Info.ypos = detail.ypos;
					selectedHero4Info.mapid = detail.mapid;
					stackPopup.Push(SubWindowType.HeroInfo);
				}
				else
				{
					MessageBox.Show(Globals.locHelper.ToLoc("MergeHeroFail"));
				}
				// The material heroes and tools are cleared whether the merge succeeds or fails,
				// while the target hero stays selected.
				selectedHeros4Multple.Clear();
				arrayLuckyTool.Clear();
			}
		}
		
		GUI.EndGroup();
		
		Rect rcRegion = new Rect(rcPos.x + rcPos.width * 0.59f, rcPos.y + rcPos.height * 0.28f, rcPos.width * 0.36f, rcPos.height * 0.6f);
		drawCandidateHeros (rcRegion);
    }

    /// <summary>
    /// Piece merge panel. It shows the selected piece, the card it merges into, and the
    /// owned/needed count; the merge only runs when the piece reports CanBeMerged.
    /// </summary>
    void showSubWin4LuckyPiece(Rect rcPos)
    {
        Rect rcMerge = new Rect(rcPos.x + rcPos.width * 0.1f,
                                rcPos.y + rcPos.height * 0.2f,
                                rcPos.width * 0.45f,
                                rcPos.height * 0.7f);

        Rect rcPieces = new Rect(rcMerge.x, rcMerge.y, rcMerge.width, rcMerge.height * 0.6f);
        Texture imgPieces = (Texture)Globals.LoadResource("menus/city/piecergn");
        GUI.DrawTexture(rcPieces, imgPieces);

        if (selectedCardPiece != null)
        {
            // The selected piece is drawn on the left in piece form (last argument true), and
            // clicking it opens the card it would merge into.
            Rect rcSrc = new Rect(rcPieces.x + rcPieces.width * 0.07f, rcPieces.y + rcPieces.height * 0.22f, rcPieces.width * 0.24f, rcPieces.height * 0.58f);
            if (CardOnSale.drawCardSimple(selectedCardPiece, rcSrc, true, true))
            {
                stackWindow.Push(idSubWindow);
                idSubWindow = SubWindowType.CardDetails;
                selectedCard4Details = new Card(selectedCardPiece.cardId);
            }

            // The same piece is drawn again on the right with the last argument false, as the
            // resulting card; both images open the same details.
            Rect rcTarget = new Rect(rcPieces.x + rcPieces.width * 0.69f, rcSrc.y, rcSrc.width, rcSrc.height);
            if (CardOnSale.drawCardSimple(selectedCardPiece, rcTarget, true, false))
            {
                stackWindow.Push(idSubWindow);
                idSubWindow = SubWindowType.CardDetails;
                selectedCard4Details = new Card(selectedCardPiece.cardId);
            }
        }

        // The count row sits under the piece artwork, with the label image on the left and the
        // numbers in the next equal-width cell.
        Rect rcCount = new Rect(rcMerge.x + rcMerge.width * 0.2f, rcPieces.y + rcPieces.height,
                                rcMerge.width * 0.3f, rcMerge.height * 0.1f);
        Texture imgPieceNum = (Texture)Globals.LoadResource("menus/city/piecenum");
        GUI.DrawTexture(rcCount, imgPieceNum);

        rcCount.x += rcCount.width;
        // The numbers read owned / needed. For example, "3 / 10" means seven more pieces are
        // needed before CanBeMerged can be true.
        if (selectedCardPiece != null)
        {
            XGUI.Label(rcCount, selectedCardPiece.count + " / " + selectedCardPiece.piecesNeeds, TextAlignment.Center, Globals.BFont, Color.white);
        }
        else
        {
            XGUI.Label(rcCount, "0 / 0", TextAlignment.Center, Globals.BFont, Color.white);
        }

        Rect rcMerge2 = new Rect(rcMerge.x + rcMerge.width * 0.3f, rcCount.y + rcCount.height + offset, rcMerge.width * 0.4f, rcMerge.height * 0.2f);
        Texture imgMerge = (Texture)Globals.LoadResource("menus/city/piecebtn");
        GUI.DrawTexture(rcMerge2, imgMerge, ScaleMode.ScaleToFit);
        if (XGUI.Button(rcMerge2))
        {
            // Without a selected piece, or when the piece can't be merged yet, the click does
            // nothing and shows no message.
            if (selectedCardPiece != null && selectedCardPiece.CanBeMerged)
            {
                Globals.Me.mergePieces(selectedCardPiece);
                if (!Globals.Me.IsTaskCompleted(TaskName.MergePiece))
                {
                    MessageBox.ShowTaskAward(TaskName.MergePiece);
                }
                // The selection is cleared after the merge, because the piece's count no longer
                // matches.
                selectedCardPiece = null;
            }            
        }

        if (selectedCardPiece != null)
        {
            NewerWizard.DrawTaskFinger(TaskName.MergePiece, TaskTipFinger.BlackSmithPieceMerge, rcMerge2);
        }

        Rect rcRegion = new Rect(rcPos.x + rcPos.width * 0.59f, rcPos.y + rcPos.height * 0.28f, rcPos.width * 0.36f, rcPos.height * 0.6f);
        drawCandidatePieces(rcRegion);
    }
    
    /// <summary>
    /// Tool candidates are found by exact card id, so only the two ids listed here can be used as
    /// merge tools.
    /// </summary>
    ArrayList getLuckyToolsForSelect()
    {        
        ArrayList arrayTools = new ArrayList();
        for (int i = 0; i < Globals.Me.Cards.Count; i++)
        {
            Card card = (Card)Globals.Me.Cards[i];
            if (card.cardId == 134 || card.cardId == 135)
            {
                arrayTools.Add(card);
            }
        }
        return arrayTools;
    }

	ArrayList getLuckyCardsForSelect()
	{
		// A rank of 0 means nothing has been chosen yet and no rank filter applies.
		int iLuckyCardRank = 0;
		if (arrayLuckyCard != null && arrayLuckyCard.Count > 0)
		{
			iLuckyCardRank = ((Card)arrayLuckyCard[0]).levelInternal;
		}
		
        // A new list is built on every call, so removing cards from it never changes
        // Globals.Me.Cards.
        ArrayList arrayCards = new ArrayList();
        for (int i = 0; i < Globals.Me.Cards.Count; i++)
        {
            Card card = (Card)Globals.Me.Cards[i];
            // Tool cards and armed cards (armed == 1) are never offered as merge material.
            if (card.cardType == CardType.Tools || card.armed == 1)
            {
                continue;
            }
			// Cards already chosen match the filter rank, so they stay in the grid and can be
			// clicked again to deselect them. For example, with a rank-2 first card, only rank-2
			// unarmed non-tool cards are offered.
			if (iLuckyCardRank == 0)
			{
				arrayCards.Add(card);
			}
			else
			{
				if (iLuckyCardRank == card.levelInternal)
				{
					arrayCards.Add(card);
				}
			}
        }
        return arrayCards;
	}

    /// <summary>
    /// Blacksmith screen with a side menu for hero enhance, card merge, piece merge, and exit; the
    /// chosen mode is kept in smith between frames.
    /// </summary>
    void drawBlackSmithBuilding()
    {
        BuildingType bt = selectedItem4Build;
        // The window title names the active tab, not the building.
        string label = Globals.locHelper.ToLoc(smith.ToString());
        XGUI.Window2(label);

        Rect rcPos = new Rect(0, Screen.height * 0.05f, Screen.width, Screen.height * 0.9f);
        Texture imgBG = (Texture)Globals.LoadResource("menus/city/blacksmith");
        GUI.DrawTexture(rcPos, imgBG);

        // Four square side buttons, 14% of the height, placed at 24%, 41%, 58% and 75% down.
        // Switching tabs keeps all merge selections.
        Rect rcIcon = new Rect(rcPos.x + rcPos.width * 0.01f, rcPos.y + rcPos.height * 0.24f, rcPos.height * 0.14f, rcPos.height * 0.14f);
        if (XGUI.Button(rcIcon))
        {
            smith = LuckySmith.LuckyHero;
        }
        NewerWizard.DrawTaskFinger(TaskName.MergeHero, TaskTipFinger.BlackSmithHero, rcIcon);

        rcIcon.y = rcPos.y + rcPos.height * 0.41f;
        if (XGUI.Button(rcIcon))
        {
            smith = LuckySmith.LuckyCard;
        }
        NewerWizard.DrawTaskFinger(TaskName.MergeCard, TaskTipFinger.BlackSmithCard, rcIcon);

        rcIcon.y = rcPos.y + rcPos.height * 0.58f;
        if (XGUI.Button(rcIcon))
        {
            smith = LuckySmith.LuckyPieces;
        }
        NewerWizard.DrawTaskFinger(TaskName.MergePiece, TaskTipFinger.BlackSmithPiece, rcIcon);

        rcIcon.y = rcPos.y + rcPos.height * 0.75f;
        if (XGUI.Button(rcIcon))
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }

        NewerWizard.DrawTaskFinger(TaskName.RepoCard, TaskTipFinger.ExitBtn, rcIcon);

        // The tab panel is drawn after the side menu, so a tab click takes effect in the same
        // pass.
        switch (smith)
        {
            case LuckySmith.LuckyHero:
                showSubWin4LuckyHero(rcPos);
                break;
                
            case LuckySmith.LuckyCard:
                showSubWin4LuckyCard(rcPos);
                break;

            case LuckySmith.LuckyPieces:
                showSubWin4LuckyPiece(rcPos);
                break;
        } 
    }

    /// <summary>
    /// Popup for choosing merge cards, or tools when bTool is set. Only the first 20 items are
    /// drawn, in a 5×4 grid.
    /// </summary>
    void drawSubWin4SelectCards(bool bTool)
    {
		Globals.fingerCode = TaskTipFinger.END;
        Rect rcCards;
        Rect rcRegion = new Rect(Screen.width * 0.1f, Screen.height * 0.1f, Screen.width * 0.8f, Screen.height * 0.8f);
        // OKCancel style gives both buttons; only Cancel always closes, and OK depends on the mode
        // below.
        XGUI.DialogResult res = XGUI.PopupWindow(rcRegion, "repo", XGUI.DialogStyle.OKCancel, out rcCards);
        if (res == XGUI.DialogResult.Cancel)
        {
            stackPopup.Pop();
        }
        if (res == XGUI.DialogResult.OK)
        {
            // OK closes the popup for tools right away, but a card selection needs at least three
            // cards.
            if (bTool || arrayLuckyCard.Count >= 3)
            {
                stackPopup.Pop();
            }
            else
            {
                MessageBox.Show(Globals.locHelper.ToLoc("MergeRequired3"));
            }
        }

        // The item area is 90% of the client width, centred, with the repository background behind
        // it.
        Rect rcClient = new Rect(rcCards.x + rcCards.width * 0.05f, rcCards.y, rcCards.width * 0.9f, rcCards.height);
        Texture img = (Texture)Globals.LoadResource("menus/unarmedbox");
        GUI.DrawTexture(rcClient, img);

        int col = 5;
        float widthItem = rcClient.width / col;
        float heightItem = rcClient.height / 4;

        ArrayList alItems;

        if (bTool == false)
        {
            alItems = getLuckyCardsForSelect();
        }
        else
        {
            alItems = getLuckyToolsForSelect();
        }

        // Twenty items fill the 5×4 grid exactly. Items after the twentieth can't be picked from
        // this popup.
        for (int i = 0; i < alItems.Count && i < 20; i++)
        {
            Card card = (Card)alItems[i];
            int row = i / col;
			int colInRow = i % col;
                       
            Rect rcItem = new Rect(rcClient.x + colInRow * widthItem,
                                   rcClient.y + row * heightItem,
                                   widthItem, 
                                   heightItem);
            
            float heightIcon = rcItem.height - offset;
            // The icon is centred in its cell at a width of 1/1.1 of its height.
            Rect rcImg = new Rect(rcItem.x + (rcItem.width - heightIcon/1.1f) / 2, rcItem.y + offset / 2, heightIcon/1.1f, heightIcon);
			if (CardOnSale.drawCardSimple(card, rcImg, true))
			{
				// In tool mode a new pick is refused at the cap, but an already chosen tool can
				// always be removed.
				if (bTool)
				{
					if (arrayLuckyTool.Contains(card))
					{
						arrayLuckyTool.Remove(card);
					}
					else if (arrayLuckyTool.Count < numOfMaxLuckyTools)
					{
						arrayLuckyTool.Add(card);
					}
				}
				else
				{
					if (arrayLuckyCard.Contains(card))
					{
						arrayLuckyCard.Remove(card);
					}
					else
					{
						arrayLuckyCard.Add(card);
					}			
				}
			}
            // && binds tighter than ||, so this reads (card mode and card chosen) or (tool mode
            // and tool chosen).
            if (!bTool && arrayLuckyCard.Contains(card) || bTool && arrayLuckyTool.Contains(card))
			{
				Rect rcCheck = new Rect(rcItem.x + offset/2, rcItem.y + offset/2, 30, 30);
				Texture imgCheck = (Texture)Globals.LoadResource("xgui/selected");
				GUI.DrawTexture(rcCheck , imgCheck);	
			}
        }

        XGUI.EndPopupWindow();
    }

    void drawResourceBars()
    {
        Texture img;
		// Each resource column has two rows (the resource and its Kuang count), and each row is
		// capped at 40 pixels high.
		float heightTwoLine = (rcResourceRegion.height - offset) / 2f;
		if (heightTwoLine > 40)
		{
			heightTwoLine = 40;
		}
		// Five resource columns share the width that is left after reserving twice the region
		// height; a sixth slot is subtracted to leave room for the candy button.
		float widthItem = (rcResourceRegion.width - 2*rcResourceRegion.height) / 6 - heightTwoLine; // to save one space for candy button
		
        // The first column starts at 10% of the width, one offset down. For example, an 800×120
        // strip with offset 10 gives rows of (120-10)/2 = 55, capped to 40, and widthItem
        // (800-240)/6 - 40 ≈ 53.
        Rect rcIcon = new Rect(rcResourceRegion.x + rcResourceRegion.width * 0.1f,
                               rcResourceRegion.y + offset,
                               heightTwoLine,
                               heightTwoLine);

        // Each column pairs a top icon and value with the matching Kuang count in the row below.
        img = (Texture)Globals.LoadResource("materials/" + 0);
        GUI.DrawTexture(rcIcon, img);

        Rect rcValue = new Rect(rcIcon.x + rcIcon.width, rcIcon.y, widthItem, heightTwoLine);
        XGUI.Label(rcValue, "x" + resources.wood, TextAlignment.Left, 14, Color.white);
		
		img = (Texture)Globals.LoadResource("materials/" + 5);
		GUI.DrawTexture(new Rect(rcIcon.x, rcIcon.y + rcIcon.height, heightTwoLine, heightTwoLine), img); // add one more resource below the wood icon
		rcValue = new Rect (rcIcon.x + rcIcon.width, rcIcon.y + rcIcon.height, widthItem, heightTwoLine);
		XGUI.Label (rcValue, "x" + resources.woodKuang, TextAlignment.Left, 14, Color.white);
		
        // The next column starts after the icon and its value width; the four material columns and
        // the currency column all step the same way.
        rcIcon.x += rcIcon.width + widthItem;

        img = (Texture)Globals.LoadResource("materials/" + 1);
        GUI.DrawTexture(rcIcon, img);

        XGUI.Label(new Rect(rcIcon.x + rcIcon.width, rcIcon.y, widthItem, heightTwoLine), "x" + resources.stone, TextAlignment.Left, 14, Color.white);

		img = (Texture)Globals.LoadResource("materials/" + 6);
		GUI.DrawTexture(new Rect (rcIcon.x, rcIcon.y + rcIcon.height, heightTwoLine, heightTwoLine), img);
		XGUI.Label(new Rect (rcIcon.x + rcIcon.width, rcIcon.y + rcIcon.height, widthItem, heightTwoLine), "x" + resources.stoneKuang, TextAlignment.Left, 14, Color.white);

        rcIcon.x += rcIcon.width + widthItem;

        img = (Texture)Globals.LoadResource("materials/" + 2);
        GUI.DrawTexture(rcIcon, img);

        XGUI.Label(new Rect(rcIcon.x + rcIcon.width, rcIcon.y, widthItem, heightTwoLine), "x" + resources.iron, TextAlignment.Left, 14, Color.white);

		img = (Texture)Globals.LoadResource("materials/" + 7);
		GUI.DrawTexture(new Rect (rcIcon.x, rcIcon.y + rcIcon.height, heightTwoLine, heightTwoLine), img);
		XGUI.Label(new Rect (rcIcon.x + rcIcon.width, rcIcon.y + rcIcon.height, widthItem, heightTwoLine), "x" + resources.ironKuang, TextAlignment.Left, 14, Color.white);
		
        rcIcon.x += rcIcon.width + widthItem;

        img = (Texture)Globals.LoadResource("materials/" + 3);
        GUI.DrawTexture(rcIcon, img);

        XGUI.Label(new Rect(rcIcon.x + rcIcon.width, rcIcon.y, widthItem, heightTwoLine), "x" + resources.crystal, TextAlignment.Left, 14, Color.white);

		img = (Texture)Globals.LoadResource("materials/" + 8);
		GUI.DrawTexture(new Rect (rcIcon.x, rcIcon.y + rcIcon.height, heightTwoLine, heightTwoLine), img);
		XGUI.Label(new Rect (rcIcon.x + rcIcon.width, rcIcon.y + rcIcon.height, widthItem, heightTwoLine), "x" + resources.crystallKuang, TextAlignment.Left, 14, Color.white);
		
        rcIcon.x += rcIcon.width + widthItem;

        img = (Texture)Globals.LoadResource("menus/diamond");
        GUI.DrawTexture(rcIcon, img);

        XGUI.Label(new Rect(rcIcon.x + rcIcon.width, rcIcon.y, widthItem, heightTwoLine), "x" + Globals.Me.money, TextAlignment.Left, 14, Color.white);

        img = (Texture)Globals.LoadResource("materials/" + 4);
		GUI.DrawTexture(new Rect (rcIcon.x, rcIcon.y + rcIcon.height, heightTwoLine, heightTwoLine), img, ScaleMode.ScaleToFit);
        XGUI.Label(new Rect(rcIcon.x + rcIcon.width, rcIcon.y + rcIcon.height, widthItem, heightTwoLine), "x" + resources.gold, TextAlignment.Left, 14, Color.white);
		
		// draw candy

		float heightTitle = (int)rcResourceRegion.height * 0.7f;
		if (heightTitle > 40)
		{
			heightTitle = 40;
		}
		// The candy button sits one value width plus an offset after the last column; it is twice
		// as wide as tall, and its height is 70% of the strip capped at 40.
		Rect rcTitle = new Rect (rcIcon.x + rcIcon.width + offset + widthItem, rcIcon.y + offset/2, heightTitle * 2, heightTitle);
        Texture imgTitle = (Texture)Globals.LoadResource("menus/fillmoney");
		if (XGUI.Button(rcTitle, imgTitle))
		{
		}
    }
    
    /// <summary>
    /// Lays out building hotspots by BuildingType index. The loop below indexes rcInnerBuilding
    /// with (int)bt for every value from CityHall up to END.
    /// </summary>
    void drawCityWindow()
    {
		// The array is sized by BuildingType.END and indexed by (int)bt. A new building type needs
		// a rect assigned here before the loop below can place it.
		Rect [] rcInnerBuilding = new Rect [(int)BuildingType.END];
		rcInnerBuilding[(int)BuildingType.stoneKuang] = new Rect (Screen.width * 0.09f, Screen.height * 0.19f, Screen.width * 0.12f, Screen.height * 0.2f);
		rcInnerBuilding[(int)BuildingType.ironKuang] = new Rect (Screen.width * 0.08f, Screen.height * 0.58f, Screen.width * 0.12f, Screen.height * 0.2f);
		rcInnerBuilding[(int)BuildingType.RoyalCenter] = new Rect (Screen.width * 0.29f, Screen.height * 0.53f, Screen.width * 0.12f, Screen.height * 0.2f);
		rcInnerBuilding[(int)BuildingType.BlackSmith] = new Rect (Screen.width * 0.43f, Screen.height * 0.44f, Screen.width * 0.12f, Screen.height * 0.2f);	// blacksmith
		rcInnerBuilding[(int)BuildingType.Repository] = new Rect (Screen.width * 0.63f, Screen.height * 0.38f, Screen.width * 0.13f, Screen.height * 0.19f);	//storehouse
		rcInnerBuilding[(int)BuildingType.Bar] = new Rect (Screen.width * 0.58f, Screen.height * 0.59f, Screen.width * 0.12f, Screen.height * 0.2f);	// bar
		rcInnerBuilding[(int)BuildingType.woodKuang] = new Rect (Screen.width * 0.67f, Screen.height * 0.17f, Screen.width * 0.12f, Screen.height * 0.19f);
		rcInnerBuilding[(int)BuildingType.crystalKuang] = new Rect (Screen.width * 0.82f, Screen.height * 0.1f, Screen.width * 0.12f, Screen.height * 0.19f);
        
        // Only the palace, troop camp, wall and tower move between the player's own city and a
        // map city.
        if (!IsMapCity())
        {
            rcInnerBuilding[(int)BuildingType.CityHall] = new Rect(Screen.width * 0.25f, Screen.height * 0.22f, Screen.width * 0.20f, Screen.width * 0.18f);   // palace - main city
            rcInnerBuilding[(int)BuildingType.TroopCamp] = new Rect(Screen.width * 0.49f, Screen.height * 0.23f, Screen.width * 0.12f, Screen.height * 0.19f);   // troopcamp
            rcInnerBuilding[(int)BuildingType.Tower] = new Rect(Screen.width * 0.9f, Screen.height * 0.27f, Screen.width * 0.09f, Screen.height * 0.18f);
            rcInnerBuilding[(int)BuildingType.Wall] = new Rect(Screen.width * 0.85f, Screen.height * 0.6f, Screen.width * 0.15f, Screen.height * 0.2f);
        }
        else
        {
            rcInnerBuilding[(int)BuildingType.CityHall] = new Rect(Screen.width * 0.25f, Screen.height * 0.22f, Screen.width * 0.20f, Screen.width * 0.18f);   // palace - main city
            rcInnerBuilding[(int)BuildingType.TroopCamp] = new Rect(Screen.width * 0.5f, Screen.height * 0.30f, Screen.width * 0.12f, Screen.height * 0.19f);   // troop camp
            rcInnerBuilding[(int)BuildingType.Tower] = new Rect(Screen.width * 0.13f, Screen.height * 0.6f, Screen.width * 0.09f, Screen.height * 0.18f);
            rcInnerBuilding[(int)BuildingType.Wall] = new Rect(Screen.width * 0.75f, Screen.height * 0.6f, Screen.width * 0.25f, Screen.height * 0.2f);
        }

        Texture imgInuse = (Texture)Globals.LoadResource("menus/city/inbuild");
        // GUI.color is saved so the grey tint for disabled buildings can be undone right after
        // each grey draw.
        Color color = GUI.color;
		Color colorGrey = Color.grey;
		colorGrey.a = 0.6f;
        for (BuildingType bt = BuildingType.CityHall; bt < BuildingType.END; bt++)
        {
            // The queue item is looked up before drawing, and the in-progress overlay after the
            // button uses it.
            BuildingQueueItem queueItem = Globals.Me.GetBuildingQueueItem(detail.id, bt);
            // The wall image is never drawn and unbuilt buildings draw nothing, but every slot
            // stays clickable.
            if (bt != BuildingType.Wall && detail.CityBuildings[(int)bt] > 0)
            {
                Texture2D imgCity = (Texture2D)Globals.LoadResource("buildings/" + bt);
                // Disabled buildings are still drawn, tinted grey at 60% alpha, and clicking one
                // shows a message keyed by bt + "NotOpen".
                if (Globals.Me.IsBuildingEnabled(bt))
                {
                    GUI.DrawTexture(rcInnerBuilding[(int)bt], imgCity, ScaleMode.ScaleToFit);
                }
                else
                {
					GUI.color = colorGrey;
					GUI.DrawTexture(rcInnerBuilding[(int)bt], imgCity, ScaleMode.ScaleToFit);
                    GUI.color = color;
                }
            }
            // The click is checked before the in-progress overlay is drawn, so a queued building
            // stays clickable.
            if (XGUI.Button(rcInnerBuilding[(int)bt]))
            {
                if (!Globals.Me.IsBuildingEnabled(bt))
                {
                    MessageBox.Show(Globals.locHelper.ToLoc(bt + "NotOpen"));
                }
                else
				{
                    Utils.WriteLog("Enter " + bt);
                    selectedItem4Build = bt;
                    stackWindow.Push(idSubWindow);
                    // At level 0 the build popup opens over the current window. Otherwise the
                    // building's window opens; the current window was pushed just before either
                    // case, so Return can pop back to it.
                    if (detail.CityBuildings[(int)bt] == 0)
                    {
                        stackPopup.Push(SubWindowType.Build);
                    }
                    else
                    {
                        idSubWindow = SubWindowType.CityBuilding;
						if (bt == BuildingType.BlackSmith)
						{
							// The blacksmith opens with no target hero picked.
							selectedHero4Single = null;
						}
                    }
                    // This returns after a click so the rest of this frame doesn't draw hotspots,
                    // the tutorial fingers, or check-in.
                    return;
                }
            }
            
            // A queued building gets the in-progress overlay, with its remaining time over the
            // lower 40% of the hotspot.
            if (queueItem != null)
            {
                GUI.DrawTexture(rcInnerBuilding[(int)bt], imgInuse);
                Rect rcRemainingTime = new Rect(rcInnerBuilding[(int)bt].x,
                                            rcInnerBuilding[(int)bt].y + rcInnerBuilding[(int)bt].height * 0.65f,
                                            rcInnerBuilding[(int)bt].width,
                                            rcInnerBuilding[(int)bt].height * 0.4f);
                XGUI.Label(rcRemainingTime, queueItem.RemainingTime.ToString(), TextAlignment.Center, 14, Color.white);
            }
        }

        // The check-in button appears only until the player has checked in.
        if (!Globals.Me.bAlreadyCheckIn)
        {
            Rect rcCheckIn = new Rect(Screen.width * 0.02f, Screen.height * 0.35f, Screen.height * 0.2f, Screen.height * 0.2f);
            drawDailyCheckIn(rcCheckIn);
        }

        NewerWizard.DrawTaskFinger(TaskName.BuildcrystalKuang2, TaskTipFinger.CrystalRng, rcInnerBuilding[(int)BuildingType.crystalKuang]);
        NewerWizard.DrawTaskFinger(TaskName.BuildCityHall2, TaskTipFinger.CityHallRgn, rcInnerBuilding[(int)BuildingType.CityHall]);
        NewerWizard.DrawTaskFinger(TaskName.RecruitHero, TaskTipFinger.BarRgn, rcInnerBuilding[(int)BuildingType.Bar]);
        NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampRgn, rcInnerBuilding[(int)BuildingType.TroopCamp]);
        NewerWizard.DrawTaskFinger(TaskName.RecruitFortifiedTroop, TaskTipFinger.TroopCampRgn, rcInnerBuilding[(int)BuildingType.TroopCamp]);
        // The DefendFortified finger points at the bar below three heroes and at the wall from
        // three heroes up, so only one of them shows at a time.
        if (Globals.Me.hashHeros.Count < 3)
        {
            NewerWizard.DrawTaskFinger(TaskName.DefendFortified, TaskTipFinger.BarRgn, rcInnerBuilding[(int)BuildingType.Bar]);
        }
        NewerWizard.DrawTaskFinger(TaskName.DefendCity, TaskTipFinger.WallRgn, rcInnerBuilding[(int)BuildingType.Wall]);
        if (Globals.Me.hashHeros.Count > 2)
        {
            NewerWizard.DrawTaskFinger(TaskName.DefendFortified, TaskTipFinger.WallRgn, rcInnerBuilding[(int)BuildingType.Wall]);
        }

        if (detail.CityBuildings[(int)BuildingType.BlackSmith] > 0)
        {
            NewerWizard.DrawTaskFinger(TaskName.MergeHero, TaskTipFinger.BlackSmithRgn, rcInnerBuilding[(int)BuildingType.BlackSmith]);
            NewerWizard.DrawTaskFinger(TaskName.MergePiece, TaskTipFinger.BlackSmithRgn, rcInnerBuilding[(int)BuildingType.BlackSmith]);
            NewerWizard.DrawTaskFinger(TaskName.MergeCard, TaskTipFinger.BlackSmithRgn, rcInnerBuilding[(int)BuildingType.BlackSmith]);
        }

        if (detail.CityBuildings[(int)BuildingType.Repository] > 0)
        {
            NewerWizard.DrawTaskFinger(TaskName.RepoCard, TaskTipFinger.RepoRgn, rcInnerBuilding[(int)BuildingType.Repository]);
            NewerWizard.DrawTaskFinger(TaskName.OpenTBox, TaskTipFinger.RepoRgn, rcInnerBuilding[(int)BuildingType.Repository]);
        }
    }

    /// <summary>
    /// Runs after the player confirms swapping the hero's troop type; it sends the same recruit
    /// request as the direct path.
    /// </summary>
    void RecruitDiffTroopCallback(object arg)
    {
        // The confirm popup is popped first, leaving the recruit popup as the top entry; it isn't
        // closed here.
        stackPopup.Pop();
        if (Globals.Me.RecruitHeroTroop(selectedHero4Single, detail.id, detail.mapid, detail.defaultTroop.monid, recruitNum, recruitFood))
        {
            // The city's available troops go down only after a successful request, and the window
            // goes back to the one pushed before the building opened.
            detail.defaultTroop.num -= recruitNum;
            idSubWindow = (SubWindowType)stackWindow.Pop();
            if (!Globals.Me.IsTaskCompleted(TaskName.RecruitTroop))
            {
                MessageBox.ShowTaskAward(TaskName.RecruitTroop);
            }
        }
    }

    void drawPopWin4RecruitTroop()
	{
        Rect rcClient;
        Rect rcRegion = new Rect(Screen.width * 0.1f, Screen.height * 0.1f, Screen.width * 0.8f, Screen.height * 0.8f);
        // OK and Cancel come from the popup frame. The direct path pops this popup before sending;
        // the confirm path leaves it open.
        XGUI.DialogResult res = XGUI.PopupWindow(rcRegion, "zheng", XGUI.DialogStyle.OKCancel, out rcClient);

        if (res == XGUI.DialogResult.Cancel)
        {
            stackPopup.Pop();
        }

        // OK does nothing until a hero is selected.
        if (res == XGUI.DialogResult.OK && selectedHero4Single != null)
        {
            // The popup recruits directly when the troop type matches, when zero troops are
            // chosen, or when the hero has no troops yet. Otherwise it asks first, because
            // recruiting a different type replaces the hero's current troop.
            if (selectedHero4Single.Troop.monid == detail.defaultTroop.monid || recruitNum == 0 || selectedHero4Single.Troop.num == 0)
            {
                stackPopup.Pop();
                if (Globals.Me.RecruitHeroTroop(selectedHero4Single, detail.id, detail.mapid, detail.defaultTroop.monid, recruitNum, recruitFood))
                {
                    detail.defaultTroop.num -= recruitNum;
                    idSubWindow = (SubWindowType)stackWindow.Pop();
                    if (!Globals.Me.IsTaskCompleted(TaskName.RecruitTroop))
                    {
                        MessageBox.ShowTaskAward(TaskName.RecruitTroop);
                    }
                }
            }
            else
            {
                string szMsg = string.Format(Globals.locHelper.ToLoc("RecruitDifferentTroopConfirm"),
                                             detail.defaultTroop.name, selectedHero4Single.Troop.name);
                MessageBox.Show(szMsg, RecruitDiffTroopCallback, null);
            }
       }

       /////////////////////////////////////////////////////
        //	Sub Title
        /////////////////////////////////////////////////////
        Rect rcIcon = new Rect(rcClient.x, rcClient.y, (rcClient.height) * 0.35f, (rcClient.height) * 0.35f);
        Texture img = (Texture)Globals.LoadResource("menus/city/herobox");
		// The hero box opens SelectHero with candidates rebuilt from hashHeros on each click.
		if (XGUI.Button (rcIcon, img)) {
			stackPopup.Push (SubWindowType.SelectHero);
			ArrayList avaHeros = new ArrayList();
			foreach (DictionaryEntry p in Globals.Me.hashHeros)
			{
				Hero hero=(Hero) p.Value;
				Debug.Log("detail mapid="+detail.mapid+",xpos="+detail.xpos+",ypos="+detail.ypos);
				// Only non-player heroes standing on this city's map tile can be chosen.
				if(!hero.bPlayer && hero.mapid==detail.mapid && hero.xpos==detail.xpos && hero.ypos==detail.ypos){
					avaHeros.Add(hero);
				}
			}
			candidateHeros = avaHeros.ToArray();
		}
	
        if (selectedHero4Single != null)
        {
            img = (Texture)Globals.LoadResource(selectedHero4Single.iconPic);
            GUI.DrawTexture(rcIcon, img);
        }
        else
        {
            NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampSelectHero, rcIcon);
        }

		Rect rcHeroMsg = new Rect(0, rcIcon.y + rcIcon.height, rcIcon.width + rcClient.width * 0.2f, rcClient.height * 0.1f);
        // The stats form a grid. Column one holds level, troop and food; the two columns to its
        // right hold physical and magic attack over defence, each a third of the remaining width.
        Rect rcIntro = new Rect(rcIcon.x + rcIcon.width + offset, rcIcon.y, (rcClient.width - rcIcon.width - offset) * 0.33f, (rcIcon.height) * 0.4f);
        Rect rcIntro2 = new Rect(rcIntro.x, rcIntro.y + rcIntro.height, rcIntro.width, rcIntro.height);

        Rect rcIntro3 = new Rect(rcIntro.x, rcIntro2.y + rcIntro2.height, rcIntro.width, rcIntro.height);
        Rect rcIntro4 = new Rect(rcIntro.x + rcIntro.width, rcIntro.y, (rcClient.width - rcIcon.width - offset) * 0.33f, rcIntro.height);
        Rect rcIntro5 = new Rect(rcIntro4.x + rcIntro4.width, rcIntro4.y, rcIntro4.width, rcIntro4.height);
        Rect rcIntro6 = new Rect(rcIntro4.x, rcIntro4.y + rcIntro4.height, rcIntro4.width, rcIntro4.height);
        Rect rcIntro7 = new Rect(rcIntro5.x, rcIntro6.y, rcIntro6.width, rcIntro6.height);

        if (selectedHero4Single != null)
        {
            XGUI.Label(rcHeroMsg, selectedHero4Single.name, TextAlignment.Left, Globals.SFont, Color.black);
            XGUI.Label(rcIntro, Globals.locHelper.ToLoc("Level") + " : " + selectedHero4Single.level, TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro2, selectedHero4Single.Troop.name + " : " + selectedHero4Single.Troop.num, TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro3, Globals.locHelper.ToLoc("Food") + " : " + selectedHero4Single.food, TextAnchor.MiddleLeft, Globals.MFont, Color.black);

			// The combat wrapper is rebuilt only when the selected hero changes; the stats are
			// drawn as the hero's own value plus the troop's value.
			if (selectedCCH == null || selectedCCH.Id != selectedHero4Single.id)
			{
	            selectedCCH = new ClientCombatHero(selectedHero4Single);
			}
            // Subtracting the hero's current troop leaves the hero's own part. The second number
            // is the city's default troop, which is the troop that would be recruited. For
            // example, a physical attack of 120 with troop 30 shows "90+" and then the city
            // troop's value.
            string strHeroPhsyAttack = (selectedCCH.PhysicalAttack - selectedCCH.troop.PhysicalAttack).ToString();
            string strTroopPhsyAttack = detail.defaultTroop.PhysicalAttack.ToString();

            string strHeroPhsyDefend = (selectedCCH.PhysicalDefend - selectedCCH.troop.PhysicalDefend).ToString();
            string strTroopPhsyDefend = detail.defaultTroop.PhysicalDefend.ToString();

            string strHeroMagicAttack = (selectedCCH.MagicAttack - selectedCCH.troop.MagicAttack).ToString();
            string strTroopMagicAttack = detail.defaultTroop.MagicAttack.ToString();

            string strHeroMagicDefend = (selectedCCH.MagicDefend - selectedCCH.troop.MagicDefend).ToString();
            string strTroopMagicDefend = detail.defaultTroop.MagicDefend.ToString();

            XGUI.Label(rcIntro4, Globals.locHelper.ToLoc("PhysicalAttack") + ": " + strHeroPhsyAttack + "+" + strTroopPhsyAttack, TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro5, Globals.locHelper.ToLoc("PhysicalDefend") + ": " + strHeroPhsyDefend + "+" + strTroopPhsyDefend, TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro6, Globals.locHelper.ToLoc("MagicAttack") + ": " + strHeroMagicAttack + "+" + strTroopMagicAttack, TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro7, Globals.locHelper.ToLoc("MagicDefend") + ": " + strHeroMagicDefend + "+" + strTroopMagicDefend, TextAlignment.Left, Globals.MFont, Color.black);
        }
        else
        {
            XGUI.Label(rcHeroMsg, Globals.locHelper.ToLoc("Click2SelectHero"), TextAlignment.Left, Globals.SFont, Color.black);
            XGUI.Label(rcIntro, Globals.locHelper.ToLoc("Level") + " : " + "0", TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro2, Globals.locHelper.ToLoc("Number") + " : " + Globals.locHelper.ToLoc("None"), TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro3, Globals.locHelper.ToLoc("Food") + " : " + "0", TextAnchor.MiddleLeft, Globals.MFont, Color.black);
            XGUI.Label(rcIntro4, Globals.locHelper.ToLoc("PhysicalAttack") + ": " + "0", TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro5, Globals.locHelper.ToLoc("PhysicalDefend") + ": " + "0", TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro6, Globals.locHelper.ToLoc("MagicAttack") + ": " + "0", TextAlignment.Left, Globals.MFont, Color.black);
            XGUI.Label(rcIntro7, Globals.locHelper.ToLoc("MagicDefend") + ": " + "0", TextAlignment.Left, Globals.MFont, Color.black);
        }
		
        Rect rcDesc2 = new Rect(0, rcHeroMsg.y + rcHeroMsg.height + offset, rcClient.width, offset / 2);
        XGUI.Line(rcDesc2);
        Rect rcTroopNum = new Rect(rcHeroMsg.x, rcDesc2.y + rcDesc2.height + offset, rcIcon.width, rcHeroMsg.height * 1.2f);
		XGUI.Label(rcTroopNum, Globals.locHelper.ToLoc("TroopNumber"), TextAlignment.Right, Globals.MFont, Color.black);
		
        Rect rcSlider = new Rect(rcTroopNum.x + rcTroopNum.width + offset, rcTroopNum.y, (rcClient.width - rcTroopNum.width - offset) * 0.5f, (rcTroopNum.height));
		// With no hero selected, the slider range is 1000.
		int maxTroops = 1000; // big default number
		if (selectedHero4Single != null)
		{
			// A different troop type replaces the current troops, so the full capacity is
			// available. For the same type, only the free room counts. In both cases it is capped
			// by the city's available troops. For example, max 500, with 200 held and 120
			// available in the city, gives 120.
			if (selectedHero4Single.Troop.monid != detail.defaultTroop.monid)
			{
				maxTroops = selectedHero4Single.maxTroopNum;
			}
			else
			{
				maxTroops = selectedHero4Single.maxTroopNum - selectedHero4Single.Troop.num;
			}
			if (detail.defaultTroop.num < maxTroops)
			{
				maxTroops = detail.defaultTroop.num;
			}
		}
        // Both the slider and the text field below edit recruitNum in the same pass; the field
        // runs last, so its parsed value is the one kept.
        recruitNum = (int)XGUI.Slider(rcSlider, recruitNum, 0, maxTroops);

		Rect rcSet2Max = new Rect (rcSlider.x + rcSlider.width + offset, rcSlider.y,  rcSlider.height * 2.5f, rcSlider.height);
		if (XGUI.DefaultButton (rcSet2Max, Globals.locHelper.ToLoc ("Max"))) {
			recruitNum = maxTroops;
		}
        if (recruitNum != maxTroops && selectedHero4Single != null)
        {
            NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampMaxTroop, rcSet2Max);
        }

		// The text field shares the slider's row and takes what remains after the Max button and
		// two offsets.
		Rect rcTroopInput = new Rect (rcSet2Max.x + rcSet2Max.width + offset, rcTroopNum.y, rcSlider.width - rcSet2Max.width - 2 * offset, rcTroopNum.height);		
        // If the text isn't a number, TryParse sets recruitNum to 0.
        int.TryParse(GUI.TextField(rcTroopInput, recruitNum.ToString()), out recruitNum);
		
        rcTroopNum.y = rcTroopNum.y + rcTroopNum.height * 2.0f;
        rcSlider.y = rcSlider.y + rcSlider.height * 2.0f;
        rcTroopInput.y = rcTroopInput.y + rcTroopInput.height * 2.0f;
		XGUI.Label(rcTroopNum, Globals.locHelper.ToLoc("Food"), TextAlignment.Right, Globals.MFont, Color.black);
		
		// With no hero selected, food also uses a fixed range of 1000.
		int maxFood = 1000; // big default value
		if (selectedHero4Single != null)
		{
			// Food is capped at the hero's free capacity and then at the crystal the player owns,
			// so crystal is what pays for food here.
			maxFood = selectedHero4Single.maxFoodNum - selectedHero4Single.food;
			if (maxFood >= Globals.Me.AllResources.crystal)
			{
				maxFood = Globals.Me.AllResources.crystal;
			}
		}
		recruitFood = (int)XGUI.Slider(rcSlider, recruitFood, 0, maxFood);
		rcSet2Max = new Rect (rcSlider.x + rcSlider.width + offset, rcSlider.y, rcSlider.height * 2.5f, rcSlider.height);
		if (XGUI.DefaultButton (rcSet2Max, Globals.locHelper.ToLoc("Max")))
		{
			recruitFood = maxFood;
		}
        if (recruitNum == maxTroops && recruitFood != maxFood && selectedHero4Single != null)
        {
            NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampMaxTroop, rcSet2Max);
        }

        // A non-numeric entry sets recruitFood to 0.
        int.TryParse(GUI.TextField(rcTroopInput, recruitFood.ToString()), out recruitFood);

        XGUI.EndPopupWindow();

        // When both values are at their maximum, the finger points at the popup's OK button, using
        // the same fractions of rcRegion that the popup frame uses.
        if (recruitFood == maxFood && recruitNum == maxTroops && selectedHero4Single != null)
        {
            Rect rcConfirm = new Rect(rcRegion.x + rcRegion.width * 0.12f, rcRegion.y + rcRegion.height * 0.78f, rcRegion.width * 0.28f, rcRegion.height * 0.13f);
            NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampOK, rcConfirm);
        }
    }

    void drawSubWin4EditCityName()
    {
        Rect rcClient;
        Rect rcRegion = new Rect(Screen.width * 0.25f, Screen.height * 0.2f, Screen.width * 0.45f, Screen.height * 0.4f);
        XGUI.DialogResult res = XGUI.PopupWindow(rcRegion, "EditName", out rcClient);

        if (res == XGUI.DialogResult.Cancel)
        {
            stackPopup.Pop();
        }

        Rect rcCityName = new Rect(rcClient.x + rcClient.width * 0.05f, rcClient.y + rcClient.height * 0.05f, rcClient.width * 0.25f, Screen.height * 0.0625f);
        XGUI.Label(rcCityName, Globals.locHelper.ToLoc("CityName"), TextAlignment.Left, Globals.MFont, Color.black);

        Rect rcCityName2 = new Rect(rcCityName.x + rcCityName.width, rcCityName.y, rcClient.width * 0.6f, Screen.height * 0.0625f);
        // The field is drawn from cityName every pass, so a rejected long entry snaps back to the
        // last accepted text.
        string szName = GUI.TextField(rcCityName2, cityName);
		// Names longer than 8 characters are rejected, and the last accepted value stays in the
		// field.
		if (szName.Length <= 8)
		{
			cityName = szName;
		}

        Rect rcCityTips2 = new Rect(rcCityName2.x, rcCityName2.y + rcCityName2.height + offset, rcCityName2.width, rcCityName2.height);
        XGUI.Label(rcCityTips2, Globals.locHelper.ToLoc("EditNameTips"), TextAlignment.Left, Globals.SFont, Color.black);

        Rect rcCityNameOk = new Rect(rcClient.width * 0.05f, rcClient.height * 0.6f, rcClient.width * 0.3f, rcClient.height * 0.3f);
        Texture img = (Texture)Globals.LoadResource("menus/ok");
        // OK writes the name into detail before UpdateName is called, so the update sees the new
        // value.
        if (XGUI.Button(rcCityNameOk, img))
        {
            stackPopup.Pop();
            detail.name = cityName;
            detail.UpdateName();
        }

        Rect rcCityNameCancel = new Rect(rcClient.width * 0.65f, rcCityNameOk.y, rcCityNameOk.width, rcCityNameOk.height);
        img = (Texture)Globals.LoadResource("menus/cancel");
        if (XGUI.Button(rcCityNameCancel, img))
        {
            stackPopup.Pop();
        }
        XGUI.EndPopupWindow();
    }

    void drawDefendBuilding(BuildingType bt)
    {
        Rect rcPos;
        string label = Globals.locHelper.ToLoc(bt.ToString());
        XGUI.Window2(label);

        rcPos = new Rect(Screen.width * 0.05f, Screen.height * 0.16f, Screen.width * 0.9f, Screen.height * 0.82f);
        // The "Desc" header is centred by subtracting 40 pixels from the middle of rcPos.
        Rect rcDesc = new Rect(rcPos.x + rcPos.width * 0.5f - 40, rcPos.y, Screen.width * 0.1f, Screen.height * 0.0625f);
        XGUI.Label(rcDesc, Globals.locHelper.ToLoc("Desc"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcDescLine = new Rect(rcPos.x, rcDesc.y + rcDesc.height, rcPos.width, 5f);
        XGUI.Line(rcDescLine);
        Rect rcDesc2 = new Rect(rcPos.x, rcDescLine.y + rcDescLine.height, rcPos.width, rcDesc.height);
        XGUI.Label(rcDesc2, Globals.locHelper.ToLoc(bt.ToString() + "Desc"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcAttribute = new Rect(rcDesc.x, rcDesc2.y + rcDesc2.height, rcDesc.width, rcDesc.height);
        rcDescLine.y = rcAttribute.y + rcAttribute.height;
        Rect rcWallDef = new Rect(rcPos.x, rcDescLine.y + rcDescLine.height, rcPos.width * 0.3f, rcDesc2.height);
        Rect rcWall = new Rect(rcWallDef.x + rcWallDef.width + 3 * offset, rcWallDef.y, rcPos.width * 0.3f, rcWallDef.height);

        // Only the wall shows the defending hero and the change button; a tower shows just the
        // description, upgrade section and bottom bar.
        if (bt == BuildingType.Wall)
        {
            Hero hero = detail.GetDefendHero();
            XGUI.Line(rcDescLine);
            XGUI.Label(rcWallDef, Globals.locHelper.ToLoc("DefendHero") + ":", TextAlignment.Right, Globals.MFont, Color.black);
            string szHeroName = hero == null ? Globals.locHelper.ToLoc("None") : hero.name;
            XGUI.Label(rcWall, szHeroName, TextAlignment.Left, Globals.MFont, Color.red);
            Rect rcChange = new Rect(rcWall.x + rcWall.width, rcWall.y, buttonWidth * 0.7f, buttonHeight * 0.7f);
            if (XGUI.DefaultButton(rcChange, Globals.locHelper.ToLoc("ChangeDefend")))
            {
                // The candidates leave out the player hero. ChangeDefend opens with ActiveHero
                // preselected and this city stored as the one being defended, and the current
                // window is pushed so Return comes back here.
                candidateHeros = Globals.Me.GetHeros(0, -1, Globals.Me.PlayerHero.id).ToArray();
                stackWindow.Push(idSubWindow);
                selectedHero4Single = Globals.Me.ActiveHero;
                selectedCity4Defend = detail;
                idSubWindow = SubWindowType.ChangeDefend;
            }
            NewerWizard.DrawTaskFinger(TaskName.DefendCity, TaskTipFinger.WallHeroDefend, rcChange);
            NewerWizard.DrawTaskFinger(TaskName.DefendFortified, TaskTipFinger.WallHeroDefend, rcChange);
            NewerWizard.DrawTaskFinger(TaskName.Combat, TaskTipFinger.ExitBtn);
        }

        // The upgrade section starts two offsets below the defend row and takes the rest of rcPos.
        drawCommonUpgrade4Building(new Rect(rcPos.x, rcWallDef.y + rcWallDef.height + 2 * offset, rcPos.width,
                                       rcPos.y + rcPos.height - rcWallDef.y - rcWallDef.height), bt);

        drawCommonBottom4Building(rcPos, bt);
    }

    void drawKuangBuilding(BuildingType bt)
    {
        Rect rcPos;
        string label = Globals.locHelper.ToLoc(bt.ToString());
        XGUI.Window2(label);

        rcPos = new Rect(Screen.width * 0.05f, Screen.height * 0.16f, Screen.width * 0.9f, Screen.height * 0.82f);
        Rect rcDesc = new Rect(rcPos.x + rcPos.width * 0.5f - 40, rcPos.y, Screen.width * 0.1f, Screen.height * 0.0625f);
        XGUI.Label(rcDesc, Globals.locHelper.ToLoc("Desc"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcDescLine = new Rect(rcPos.x, rcDesc.y + rcDesc.height, rcPos.width, 5f);
        XGUI.Line(rcDescLine);
        Rect rcDesc2 = new Rect(rcPos.x, rcDescLine.y + rcDescLine.height, rcPos.width, rcDesc.height);
        XGUI.Label(rcDesc2, Globals.locHelper.ToLoc(bt.ToString() + "Desc"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcAttribute = new Rect(rcDesc.x, rcDesc2.y + rcDesc2.height, rcDesc.width, rcDesc.height);
        XGUI.Label(rcAttribute, Globals.locHelper.ToLoc("Attribute"), TextAlignment.Center, Globals.MFont, Color.black);
        rcDescLine.y = rcAttribute.y + rcAttribute.height;
        XGUI.Line(rcDescLine);
        Rect rcProd = new Rect(rcPos.x, rcDescLine.y + rcDescLine.height, rcPos.width * 0.3f, rcDesc2.height);
        XGUI.Label(rcProd, Globals.locHelper.ToLoc("Production") + ":", TextAlignment.Right, Globals.MFont, Color.black);
        Rect rcProdNum = new Rect(rcProd.x + rcProd.width, rcProd.y, rcPos.width * 0.7f, rcProd.height);
        // Wood and stone produce 2 per level and the other Kuang produce 1 per level. For example,
        // stoneKuang at level 3 shows 6.
        int baseProd = (bt == BuildingType.stoneKuang || bt == BuildingType.woodKuang) ? 2 : 1;
        // The format string comes from the key bt + "Production", with the per-level rate times
        // the current level as its only argument.
        string szProd = string.Format(Globals.locHelper.ToLoc(bt.ToString() + "Production"), baseProd * detail.CityBuildings[(int)bt]);
        XGUI.Label(rcProdNum, szProd, TextAlignment.Center, Globals.MFont, Color.red);

        drawCommonUpgrade4Building(new Rect(rcPos.x, rcProd.y + rcProd.height + 2 * offset, rcPos.width,
                                       rcPos.y + rcPos.height - rcProd.y - rcProd.height), bt);

        drawCommonBottom4Building(rcPos, bt);
    }

	/// <summary>
	/// The shared upgrade section. It is drawn only below level 10; the tip text is always drawn.
	/// </summary>
	void drawCommonUpgrade4Building (Rect rcPos, BuildingType bt)
	{
		Rect rcDesc = new Rect (rcPos.x + rcPos.width * 0.5f - 40, rcPos.y, Screen.width * 0.1f, Screen.height * 0.0625f);
		Rect rcLineDesc = new Rect (rcPos.x, rcDesc.y + rcDesc.height, rcPos.width, offset / 2);
		XGUI.Line(rcLineDesc);
		
		// The section always shows the current level; everything about the next level is computed
		// from level + 1.
		int level = detail.CityBuildings[(int)bt];

        Rect rcUpgradeLvl = new Rect(rcPos.x, rcLineDesc.y + rcLineDesc.height, rcPos.width * 0.3f, rcDesc.height);
        XGUI.Label(rcUpgradeLvl, Globals.locHelper.ToLoc("Level") + ":", TextAlignment.Right, Globals.MFont, Color.black);
        Rect rcUpgradeLvlNum = new Rect(rcUpgradeLvl.x + rcUpgradeLvl.width + 4 * offset, rcUpgradeLvl.y, rcUpgradeLvl.width * 0.5f, rcUpgradeLvl.height);
        XGUI.Label(rcUpgradeLvlNum, "LV" + level, TextAlignment.Left, Globals.MFont, Color.black);

        Rect rcUpgradeTime = new Rect(rcPos.x + rcPos.width * 0.58f, rcUpgradeLvlNum.y, rcPos.width * 0.55f, rcUpgradeLvlNum.height);
        Rect rcUpgradePre = new Rect(rcUpgradeLvl.x, rcUpgradeLvl.y + rcUpgradeLvl.height, rcUpgradeLvl.width, rcUpgradeLvl.height);
        Rect rcUpgradeNeed = new Rect(rcUpgradeLvl.x, rcUpgradePre.y + rcUpgradePre.height, rcUpgradePre.width, rcUpgradeLvl.height);
        Rect rcUpgradeResource = new Rect(rcUpgradeNeed.x + rcUpgradeNeed.width + offset * 4, rcUpgradeNeed.y, rcPos.width * 0.6f, rcUpgradeNeed.height * 1.2f);

		BuildingQueueItem queueItem = Globals.Me.GetBuildingQueueItem(detail.id, bt);
        // At level 10 and above the time, precondition and cost rows are left out.
        if (level < 10)
        {
			if (queueItem != null)
			{
	            XGUI.Label(rcUpgradeTime, Globals.locHelper.ToLoc("UpgradeRemainingTime") + " : " + queueItem.RemainingTime.ToString(),
	                       TextAlignment.Left, Globals.MFont, Color.red);
			}
			else 
			{
	            // With nothing queued the row shows how long the next level would take; while
	            // queued it shows the remaining time in red.
	            XGUI.Label(rcUpgradeTime, Globals.locHelper.ToLoc("UpgradeTime") + " : " +
	                       BuildingQueueItem.UpgradeTime(bt, level + 1), TextAlignment.Left, Globals.MFont, Color.black);
			}

            XGUI.Label(rcUpgradePre, Globals.locHelper.ToLoc("UpgradePrecondition") + ":", TextAlignment.Right, Globals.MFont, Color.black);
            // actually level-1 precondition of the current bt is the upgrade precondition of level bt
            string szPreKey = bt.ToString() + (level + 1) + "Precondition";
            rcUpgradePre.x += rcUpgradePre.width + offset * 4;
            // ToLoc gives back the key itself when there is no translation, so getting the key
            // unchanged means this level has no precondition.
            if (Globals.locHelper.ToLoc(szPreKey) != szPreKey)
            {
                XGUI.Label(rcUpgradePre, Globals.locHelper.ToLoc(szPreKey), TextAlignment.Left, Globals.MFont, Color.black);
            }
            else
            {
                XGUI.Label(rcUpgradePre, Globals.locHelper.ToLoc("None"), TextAlignment.Left, Globals.MFont, Color.black);
            }
            
			XGUI.Label(rcUpgradeNeed, Globals.locHelper.ToLoc("UpgradeNeeds") + ": ", 
			           TextAlignment.Right, Globals.MFont, Color.black);
			// The cost drawn is for the next level, matching what UpdateCityBuilding checks when
			// Upgrade is pressed.
			drawBuildingResources(rcUpgradeResource, bt, level + 1, false);
		}
		
        // The tip row is placed under the resource row's rect even when that row was not drawn.
        Rect rcTips = new Rect(rcPos.x, rcUpgradeResource.y + rcUpgradeResource.height + offset, rcPos.width, Screen.height * 0.0417f);
        XGUI.Label(rcTips, Globals.locHelper.ToLoc(bt.ToString() + "Tip"), TextAlignment.Center, Globals.SFont, Color.black);
    }
    
    /// <summary>
    /// The shared bottom bar. Below level 10 it shows Upgrade, then Finish or a paid quick upgrade
    /// depending on the queue; Return is always shown.
    /// </summary>
    void drawCommonBottom4Building(Rect rcPos, BuildingType bt)
    {
        // The level and queue state are read fresh, so this bar agrees with
        // drawCommonUpgrade4Building drawn in the same pass.
        int level = detail.CityBuildings[(int)bt];
        BuildingQueueItem queueItem = Globals.Me.GetBuildingQueueItem(detail.id, bt);

        Rect rcConfirm = new Rect(rcPos.x, rcPos.y + rcPos.height - offset/2 - buttonHeight, buttonWidth, buttonHeight);

		if (level < 10)
		{
            if (queueItem == null)
            {
                // Upgrade queues level + 1 through UpdateCityBuilding. Pressing it on the city
                // hall also marks the build-button finger as shown, whatever the result.
                if (XGUI.DefaultButton(rcConfirm, Globals.locHelper.ToLoc("Upgrade")))
                { 
                    UpdateCityBuilding("upgrade", bt, level);
					if (bt == BuildingType.CityHall)
					{
						Globals.Me.sysTaskHelper.MarkTaskFingerShown(TaskName.BuildCityHall2, TaskTipFinger.BuildCityBtn);
					}
                }
            }
            else
            {
                if (queueItem.bFinished)
                {
                    if (XGUI.DefaultButton(rcConfirm, Globals.locHelper.ToLoc("FinishUpgrade"), Color.green))
                    {
                        // Finishing applies the level and leaves the building window by popping
                        // stackWindow, then grants a tutorial award for the city hall or crystal
                        // Kuang task if it is still open.
                        detail.UpgradeCityBuilding(bt);
                        idSubWindow = (SubWindowType)stackWindow.Pop();
                        if (bt == BuildingType.CityHall && !Globals.Me.IsTaskCompleted(TaskName.BuildCityHall2))
                        {
                            MessageBox.ShowTaskAward(TaskName.BuildCityHall2);
                        }
                        if (bt == BuildingType.crystalKuang && !Globals.Me.IsTaskCompleted(TaskName.BuildcrystalKuang2))
                        {
                            MessageBox.ShowTaskAward(TaskName.BuildcrystalKuang2);
                        }
                    }
                }
                else
                {
                    // The quick price is computed every pass even without a click; the confirm box
                    // passes coin on to QuickUpgradeProc as its argument.
                    int coin = Globals.Me.Money4QuickUpgrade(bt, level + 1);
                    string szHints = string.Format(Globals.locHelper.ToLoc("QuickUpgradeDesc"), coin);
                    if (XGUI.DefaultButton(rcConfirm, Globals.locHelper.ToLoc("QuickUpgrade"), Color.red))
                    {
                        if (coin <= Globals.Me.money)
                        {
                            MessageBox.Show(szHints, QuickUpgradeProc, coin);
                        }
                        else
                        {
                            MessageBox.Show(Globals.locHelper.ToLoc("NotEnoughMoney"));
                            
                        }
                    }
                }
            }
			if (bt == BuildingType.CityHall)
			{
				NewerWizard.DrawTaskFinger(TaskName.BuildCityHall2, TaskTipFinger.BuildItemConfirm, rcConfirm);
			}
            if (bt == BuildingType.crystalKuang)
            {
                NewerWizard.DrawTaskFinger(TaskName.BuildcrystalKuang2, TaskTipFinger.BuildItemConfirm, rcConfirm);
            }
		}
		
        Rect rcReturn = new Rect(rcPos.x + rcPos.width - buttonWidth, rcConfirm.y, rcConfirm.width, rcConfirm.height);
        if (XGUI.DefaultButton(rcReturn, Globals.locHelper.ToLoc("Return")))
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }
    }

    /// <summary>
    /// The confirm callback for a paid quick upgrade: it finishes the upgrade, charges the coins it
    /// was given, and closes the top popup if there is one.
    /// </summary>
    void QuickUpgradeProc(object arg)
    {
        int coin = (int)arg;
        // The building comes from selectedItem4Build, not from arg, so that field must still name
        // the building when the player confirms.
        detail.UpgradeCityBuilding(selectedItem4Build);
        Globals.Me.CutMoney(coin);
        // The pop is guarded because the bottom-bar path opens this confirm with no popup on the
        // stack, while the Build popup path has one to close.
        if (stackPopup.Count > 0)
        {
            stackPopup.Pop();
        }
        
        if (selectedItem4Build == BuildingType.CityHall && !Globals.Me.IsTaskCompleted(TaskName.BuildCityHall2))
        {
        	MessageBox.ShowTaskAward(TaskName.BuildCityHall2);
        }
        if (selectedItem4Build == BuildingType.crystalKuang && !Globals.Me.IsTaskCompleted(TaskName.BuildcrystalKuang2))
        {
        	MessageBox.ShowTaskAward(TaskName.BuildcrystalKuang2);
        }
    }

    void destroyBuildingCallback(object arg)
    {
        // arg must be a boxed BuildingType; after the destroy call the building window is left by
        // popping stackWindow.
        BuildingType bt = (BuildingType)arg;
        detail.DestroyCityBuilding(bt);
        idSubWindow = (SubWindowType)stackWindow.Pop();
    }
    
    void drawRoyalCenterBuilding()
    {
        BuildingType bt = BuildingType.RoyalCenter;

        string label = Globals.locHelper.ToLoc(bt.ToString());
        XGUI.Window2(label);

        Rect rcPos = new Rect(Screen.width * 0.1f, Screen.height * 0.2f, Screen.width * 0.8f, Screen.height * 0.78f);

        Rect rcUser = new Rect(rcPos.x + rcPos.width * 0.2f, rcPos.y, rcPos.width * 0.4f, Screen.height * 0.0625f);
        XGUI.Label(rcUser, Globals.locHelper.ToLoc("Player") + " : " + 
                          Globals.Me.PlayerHero.ownerName, TextAlignment.Left, Globals.MFont, Color.black);
        Rect rcCountry = new Rect(rcPos.x + rcPos.width * 0.6f, rcUser.y, rcPos.width * 0.2f, rcUser.height);
        // The camp name is the localized text of raceid's string form.
        string szCountry = Globals.locHelper.ToLoc(Globals.Me.raceid.ToString());
        XGUI.Label(rcCountry, Globals.locHelper.ToLoc("Camp") + " : " + szCountry, TextAlignment.Left, Globals.MFont, Color.black);

        Rect rcDescLine = new Rect(rcPos.x + rcPos.width * 0.1f, rcUser.y + rcUser.height, rcPos.width * 0.8f, 5f);
        XGUI.Line(rcDescLine);

        Rect rcRank = new Rect(rcUser.x, rcDescLine.y + rcDescLine.height + offset , rcPos.width * 0.2f, Screen.height * 0.052f);
		
        // The nobility value is appended to "Nobility" to form a localization key; drawRankItem
        // uses the same scheme.
        string szRank = Globals.locHelper.ToLoc("Nobility") + " : " + Globals.locHelper.ToLoc("Nobility" + Globals.Me.nobility);
        XGUI.Label(rcRank, szRank, TextAlignment.Left, Globals.SFont, Color.black);
        Rect rcRoyalty = new Rect(rcRank.x + rcRank.width, rcRank.y, rcRank.width, rcRank.height);
        XGUI.Label(rcRoyalty, Globals.locHelper.ToLoc("Royalty") + " : " + Globals.Me.royalScore, TextAlignment.Left, Globals.SFont, Color.black);
        Rect rcAchieveScore = new Rect(rcRoyalty.x + rcRoyalty.width, rcRank.y, rcRank.width, rcRank.height);
        XGUI.Label(rcAchieveScore, Globals.locHelper.ToLoc("AchieveScore") + " : " + Globals.Me.achieveScore, TextAlignment.Left, Globals.SFont, Color.black);
        Rect rcTotalWin = new Rect(rcRoyalty.x, rcRoyalty.y + rcRoyalty.height, rcRoyalty.width, rcRoyalty.height);
        XGUI.Label(rcTotalWin, Globals.locHelper.ToLoc("Win") + " : " + Globals.Me.wins, TextAlignment.Left, Globals.SFont, Color.black);
        Rect rcTotalLose = new Rect(rcAchieveScore.x, rcTotalWin.y, rcAchieveScore.width, rcAchieveScore.height);
        // Losses are derived as combats minus wins, not stored.
        XGUI.Label(rcTotalLose, Globals.locHelper.ToLoc("Lose") + " : " + (Globals.Me.combats - Globals.Me.wins), TextAlignment.Left, Globals.SFont, Color.black);
		// score
		Rect rcPower = new Rect(rcRank.x, rcTotalWin.y + rcTotalWin.height, rcUser.width, Screen.height * 0.0625f);
		XGUI.Label(rcPower, Globals.locHelper.ToLoc("Power"), TextAlignment.Left, 16, Color.black);
		rcDescLine.y = rcPower.y + rcPower.height;
		XGUI.Line(rcDescLine);
		// resource
		Rect rcJudian = new Rect(rcRank.x, rcDescLine.y + rcDescLine.height + offset, rcRank.width, rcRank.height);
		XGUI.Label(rcJudian, Globals.locHelper.ToLoc("Judian") + " : " + Globals.Me.AllResources.judian, TextAlignment.Left, Globals.SFont, Color.black);
        Rect rcCities = new Rect(rcRoyalty.x, rcJudian.y, rcJudian.width, rcJudian.height);
        XGUI.Label(rcCities, Globals.locHelper.ToLoc("City") + " : " + Globals.Me.hashCities.Count, TextAlignment.Left, Globals.SFont, Color.black);
        Rect rcHeros = new Rect(rcAchieveScore.x, rcJudian.y, rcJudian.width, rcJudian.height);
        XGUI.Label(rcHeros, Globals.locHelper.ToLoc("Hero") + " : " + Globals.Me.hashHeros.Count, TextAlignment.Left, Globals.SFont, Color.black);
		
		// kuang production
		Rect rcWoodKuang = new Rect(rcJudian.x, rcJudian.y + rcJudian.height + offset, rcJudian.width, Screen.height * 0.052f);
        XGUI.Label(rcWoodKuang, Globals.locHelper.ToLoc("woodKuang") + " : " + Globals.Me.AllResources.woodKuang, TextAlignment.Left, Globals.SFont, Color.black);
		Rect rcStoneKuang = new Rect(rcRoyalty.x, rcWoodKuang.y, rcJudian.width, rcWoodKuang.height);
        XGUI.Label(rcStoneKuang, Globals.locHelper.ToLoc("stoneKuang") + " : " + Globals.Me.AllResources.stoneKuang, TextAlignment.Left, Globals.SFont, Color.black);
		Rect rcIronKuang = new Rect(rcAchieveScore.x, rcWoodKuang.y, rcJudian.width, rcWoodKuang.height);
        XGUI.Label(rcIronKuang, Globals.locHelper.ToLoc("ironKuang") + " : " + Globals.Me.AllResources.ironKuang, TextAlignment.Left, Globals.SFont, Color.black);
		Rect rcCrystalKuang = new Rect(rcJudian.x, rcWoodKuang.y + rcWoodKuang.height, rcJudian.width, rcWoodKuang.height);
        XGUI.Label(rcCrystalKuang, Globals.locHelper.ToLoc("crystalKuang") + " : " + Globals.Me.AllResources.crystallKuang, TextAlignment.Left, Globals.SFont, Color.black);
       
        Rect rcSortRank = new Rect(rcPos.x, rcPos.y + rcPos.height - offset/2 - buttonHeight, buttonWidth, buttonHeight);
        // Sort pushes this window, so Return in the ranking view comes back to the royal center.
        if (XGUI.DefaultButton(rcSortRank, Globals.locHelper.ToLoc("Sort")))
        {
            stackWindow.Push(idSubWindow);
            idSubWindow = SubWindowType.SortRank;
        }

        Rect rcClose = new Rect(rcPos.x + rcPos.width - buttonWidth , rcSortRank.y, rcSortRank.width, rcSortRank.height);
        if (XGUI.DefaultButton(rcClose, Globals.locHelper.ToLoc("Close")))
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }
    }

    /// <summary>
    /// Lists up to the rows that fit at a tenth of the area's height each; rows past that are drawn
    /// outside the group and get clipped. Fortune ranks are renumbered from 1 in list order.
    /// </summary>
    void drawRankingRegion(Rect rcRank)
    {
        // The list comes straight from Globals.Me, so the renumbering below changes the stored
        // rank items themselves.
        ArrayList rankItems;
        if (indexRankClass == RankClass.Royalty)
        {
            rankItems = Globals.Me.RoyaltyRank;
        }         
        else if (indexRankClass == RankClass.Judian)
        {
            rankItems = Globals.Me.JudianRank;
        }         
        else if (indexRankClass == RankClass.Fortune)
        {
            rankItems = Globals.Me.FortuneRank;
        }        
        else
        {
            rankItems = Globals.Me.AchieveRank;
        }
        
        Rect rcPos = new Rect(rcRank.x, rcRank.y, rcRank.width, Screen.height * 0.0625f);
        // The header row reuses drawRankItem with a RankItem holding localized titles. Its empty
        // nobility makes the nobility column show the text for the bare "Nobility" key.
        RankItem title = new RankItem();
        title.no = Globals.locHelper.ToLoc("Sort");
        title.name = Globals.locHelper.ToLoc("Player");
        title.nobility = string.Empty;
        title.race = Globals.locHelper.ToLoc("Camp");
        title.score = Globals.locHelper.ToLoc("Score");
        drawRankItem(rcPos, title);
        Rect rcLine = new Rect(rcRank.x, rcPos.y + rcPos.height, rcRank.width, 5);
        XGUI.Line(rcLine);

        // The list area starts under the header line and shrinks by the header and line height;
        // each row is a tenth of what is left.
        rcRank.y = rcLine.y + rcLine.height + offset/2;
        rcRank.height = rcRank.height - rcLine.height - offset - rcPos.height;
        GUI.BeginGroup(rcRank);
        float heightItem = rcRank.height / 10;
        // Rows are placed at multiples of heightItem from the group's top, relative to the group.
        for (int i = 0; i < rankItems.Count; i++)
        {
            Rect rcRow = new Rect(0, heightItem * i, rcRank.width, heightItem);
            RankItem ri = (RankItem)rankItems[i];
            if(indexRankClass == RankClass.Fortune){
                ri.no = (i+1).ToString();
            }
            drawRankItem(rcRow, ri);
        }
        GUI.EndGroup();
    }

    void drawRankItem(Rect rcPos, RankItem ri)
    {
        // Five columns at 10%, 40%, 10%, 20% and 20% of the width fill the row exactly.
        Rect rcNo = new Rect(rcPos.x, rcPos.y, rcPos.width * 0.1f, rcPos.height);
        XGUI.Label(rcNo, ri.no.ToString(), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcName = new Rect(rcNo.x + rcNo.width, rcNo.y, rcPos.width * 0.4f, rcPos.height);
        XGUI.Label(rcName, ri.name, TextAlignment.Left, Globals.MFont, Color.black);
        Rect rcNobility = new Rect(rcName.x + rcName.width, rcNo.y, rcPos.width * 0.1f, rcPos.height);
        XGUI.Label(rcNobility, Globals.locHelper.ToLoc("Nobility" + ri.nobility), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcRace = new Rect(rcNobility.x + rcNobility.width, rcNo.y, rcPos.width * 0.2f, rcPos.height);
        XGUI.Label(rcRace, ri.race, TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcScore = new Rect(rcRace.x + rcRace.width, rcNo.y, rcPos.width * 0.2f, rcPos.height);
        XGUI.Label(rcScore, ri.score.ToString(), TextAlignment.Center, Globals.MFont, Color.black);
    }

    void drawSubWindow4ReportDetails()
    {
        Rect rcSub = new Rect(0, 0, Screen.width, Screen.height);
        XGUI.Window2(Globals.locHelper.ToLoc("BattleReportDetail"));
        Rect rcTime = new Rect(rcSub.width * 0.72f, rcSub.height * 0.2f, rcSub.width * 0.2f, 30);
        // The full timestamp is shown here; the list view shows only the short date.
        XGUI.Label(rcTime, selectedBattleReport.updateTime.ToString(), TextAlignment.Right, Globals.MFont, Color.black);
        Rect rcLine = new Rect(rcSub.width * 0.1f, rcTime.y + rcTime.height, rcSub.width * 0.8f, offset / 2);
        XGUI.Line(rcLine);
        Rect rcContentPos = new Rect(rcSub.width * 0.22f, rcLine.y + rcLine.height + offset, rcSub.width * 0.55f, rcSub.height * 0.6f);
        XGUI.Label(rcContentPos, selectedBattleReport.message, TextAnchor.UpperLeft, Globals.MFont, Color.black);
        // rcClose only supplies the bottom-row y for the Close button, which sits on the right.
        Rect rcClose = new Rect(rcSub.width * 0.07f, rcSub.y + rcSub.height - offset - rcSub.height * 0.11f, rcSub.width * 0.2f, rcSub.height * 0.11f);
        Rect rcReturn = new Rect(rcSub.width * 0.72f, rcClose.y, rcClose.width, rcClose.height);
        if (XGUI.DefaultButton(rcReturn, Globals.locHelper.ToLoc("Close")))
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }
    }

    void drawSubWindow4BattleReport()
    {
        Rect rcSub = new Rect(0, 0, Screen.width, Screen.height);
        XGUI.Window2(Globals.locHelper.ToLoc("BattleReport"));
        ArrayList alBattleReports = Globals.Me.BattleReports;
        Rect rcPageNum = new Rect(rcSub.width * 0.72f, rcSub.height * 0.2f, rcSub.width * 0.2f, 30);
        // This always gives one page more than full pages. For example, 10 reports show "x/3", and
        // the last page is empty.
        int maxPage = alBattleReports.Count / 5 + 1;
        XGUI.Label(rcPageNum, (currentPage4BattleReport + 1).ToString() + "/" + maxPage, TextAlignment.Right, Globals.MFont, Color.black);
        Rect rcContentPos = new Rect(rcSub.width * 0.22f, rcPageNum.y, rcSub.width * 0.55f, rcSub.height * 0.6f);
        float reportHeight = rcContentPos.height / 5 - offset/2;
        // This stops at whichever comes first: five reports or the end of the list.
        for (int i = 0; i < 5 && i + currentPage4BattleReport * 5 < alBattleReports.Count; i++)
        {
            // The list index combines page and row. For example, page 1 (shown as 2) row 2 reads
            // report 7.
            int index = i + currentPage4BattleReport * 5;
            BattleReport br = (BattleReport)alBattleReports[index];
            Rect rcHolder = new Rect(rcContentPos.x, rcContentPos.y + (reportHeight + offset/2) * i, rcContentPos.width, reportHeight);
            Texture img = (Texture)Globals.LoadResource("menus/listbg");
            // Clicking a report pushes this window, so Close in the detail view returns to the
            // same page.
            if (XGUI.Button(rcHolder, img))
            {
                stackWindow.Push(idSubWindow);
                idSubWindow = SubWindowType.ReportDetail;
                // The report is marked read when it is opened, so its "new" badge goes away.
                br.Read();
                selectedBattleReport = br;

            }
            Rect rcDate = new Rect(rcHolder.x + rcHolder.width * 0.05f, rcHolder.y, rcHolder.width * 0.15f, rcHolder.height);
            XGUI.Label(rcDate, br.updateTime.ToShortDateString(), TextAlignment.Left, Globals.MFont, Color.black);
            Rect rcContent = new Rect(rcHolder.x + rcHolder.width * 0.25f, rcHolder.y, rcHolder.width * 0.6f, rcHolder.height);
            XGUI.Label(rcContent, br.message, TextAlignment.Left, Globals.MFont, Color.black);
            if (br.bRead == false)
            {
                Rect rcNew = new Rect(rcContent.x + rcContent.width, rcContent.y, rcContent.height * 2, rcContent.height);
                Texture img2 = (Texture) Globals.LoadResource("menus/new");
                GUI.DrawTexture(rcNew, img2, ScaleMode.ScaleToFit);
            }
        }
        Rect rcLastPage = new Rect(rcSub.width * 0.07f, rcSub.height * 0.5f, rcSub.width * 0.1f, rcSub.height * 0.08f);
        // The Last button is grey on the first page but still clickable; the clamp keeps the page
        // at 0.
        if (XGUI.DefaultButton(rcLastPage, Globals.locHelper.ToLoc("Last"), currentPage4BattleReport == 0 ? Color.grey : Color.yellow))
        {
            currentPage4BattleReport--;
            if (currentPage4BattleReport < 0)
            {
                currentPage4BattleReport = 0;
            }
        }
        Rect rcNextPage = new Rect(rcSub.width * 0.92f - rcLastPage.width, rcLastPage.y, rcLastPage.width, rcLastPage.height);
        // Next is grey on the last page and clamped to maxPage - 1, so it can step onto the empty
        // page after a full one.
        if (XGUI.DefaultButton(rcNextPage, Globals.locHelper.ToLoc("Next"), currentPage4BattleReport == maxPage - 1 ? Color.grey : Color.yellow))
        {
            currentPage4BattleReport++;
            if (currentPage4BattleReport > maxPage - 1)
            {
                currentPage4BattleReport = maxPage - 1;
            }
        }
        Rect rcClose = new Rect(rcSub.width * 0.07f, rcSub.y + rcSub.height - offset - rcSub.height * 0.11f, rcSub.width * 0.2f, rcSub.height * 0.11f);
        Rect rcReturn = new Rect(rcSub.width * 0.72f, rcClose.y, rcClose.width, rcClose.height);
        if (XGUI.DefaultButton(rcReturn, Globals.locHelper.ToLoc("Close")))
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }
    }

    void drawSubWindow4SortRank()
    {
        Rect rcSub = new Rect(0, 0, Screen.width, Screen.height);
        Texture img = (Texture)Globals.LoadResource("menus/defaultwin");
        GUI.DrawTexture(rcSub, img);

        Rect rcPos = new Rect(Screen.width * 0.07f, Screen.height * 0.2f, Screen.width * 0.86f, Screen.height * 0.78f);
        Rect rcRoy = new Rect(rcSub.width * 0.07f, rcSub.height * 0.05f, rcSub.width * 0.2f, rcSub.height * 0.11f);
        // The active tab is drawn red and the others yellow; a click only changes indexRankClass,
        // and the list follows in the same pass.
        if (XGUI.DefaultButton(rcRoy, Globals.locHelper.ToLoc("Royalty"), indexRankClass == RankClass.Royalty ? Color.red : Color.yellow))
        {
            indexRankClass = RankClass.Royalty;
        }
        Rect rcJudian = new Rect(rcSub.width * 0.39f, rcRoy.y, rcRoy.width, rcRoy.height);
        if (XGUI.DefaultButton(rcJudian, Globals.locHelper.ToLoc("Judian"), indexRankClass == RankClass.Judian ? Color.red : Color.yellow))
        {
            indexRankClass = RankClass.Judian;
        }
        Rect rcFortune = new Rect(rcSub.width * 0.72f, rcRoy.y, rcRoy.width, rcRoy.height);
        if (XGUI.DefaultButton(rcFortune, Globals.locHelper.ToLoc("Fortune"), indexRankClass == RankClass.Fortune ? Color.red : Color.yellow))
        {
            indexRankClass = RankClass.Fortune;
        }
        // The ranking list takes 80% of rcPos's height, starting one offset below the tab row.
        Rect rcArea = new Rect(rcPos.x, rcRoy.y + rcRoy.height + offset, rcPos.width, rcPos.height * 0.8f);
        drawRankingRegion(rcArea);
        Rect rcAchievement = new Rect(rcPos.x, rcPos.y + rcPos.height - offset/2 - buttonHeight, buttonWidth, buttonHeight);
        // The achievement tab sits in the bottom-left corner instead of the top row, but it works
        // like the other tabs.
        if (XGUI.DefaultButton(rcAchievement, Globals.locHelper.ToLoc("AchieveScore"), indexRankClass == RankClass.AchieveScore ? Color.red : Color.yellow))
        {
            indexRankClass = RankClass.AchieveScore;
        }
        Rect rcReturn = new Rect(rcPos.x + rcPos.width - buttonWidth, rcAchievement.y, rcAchievement.width, rcAchievement.height);
        if (XGUI.DefaultButton(rcReturn, Globals.locHelper.ToLoc("Return")))
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }
    }

    void drawCityHallBuilding()
    {
        BuildingType bt = selectedItem4Build;

        string label = Globals.locHelper.ToLoc(bt.ToString());
        XGUI.Window2(label);

        Rect rcPos = new Rect(Screen.width * 0.05f, Screen.height * 0.16f, Screen.width * 0.9f, Screen.height * 0.82f);
        Rect rcDesc = new Rect(rcPos.x + rcPos.width * 0.5f - Screen.width * 0.05f, rcPos.y, Screen.width * 0.1f, Screen.height * 0.0625f);
        XGUI.Label(rcDesc, Globals.locHelper.ToLoc("Desc"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcDescLine = new Rect(rcPos.x, rcDesc.y + rcDesc.height, rcPos.width, 5f);
        XGUI.Line(rcDescLine);
        Rect rcDesc2 = new Rect(rcPos.x, rcDescLine.y + rcDescLine.height, rcPos.width, rcDesc.height);
        XGUI.Label(rcDesc2, Globals.locHelper.ToLoc(bt.ToString() + "Desc"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcAttribute = new Rect(rcDesc.x, rcDesc2.y + rcDesc2.height, rcDesc.width, rcDesc.height);
        XGUI.Label(rcAttribute, Globals.locHelper.ToLoc("Production"), TextAlignment.Center, Globals.MFont, Color.black);
        rcDescLine.y = rcAttribute.y + rcAttribute.height;
        XGUI.Line(rcDescLine);
        Rect rcProd = new Rect(rcPos.x, rcDescLine.y + rcDescLine.height, rcPos.width * 0.3f, Screen.height * 0.0833f);
        XGUI.Label(rcProd, Globals.locHelper.ToLoc("Online") + ":", TextAlignment.Right, Globals.MFont, Color.black);
        Rect rcProdNum = new Rect(rcProd.x + rcProd.width + 3 * offset, rcDescLine.y + rcDescLine.height, rcPos.width * 0.5f, Screen.height * 0.0833f);
		// Online output counts built mines plus those still under construction; offline output
		// counts only built ones, except gold, which counts both in each case. Wood and stone give
		// 2 each, iron and crystal 1, and gold 16.
		string szProduction = string.Format(Globals.locHelper.ToLoc("KuangProduction"),
		                 					2*(Globals.Me.AllResources.woodKuang+Globals.Me.AllResources.woodKuangBuilding),
		                 					2*(Globals.Me.AllResources.stoneKuang+Globals.Me.AllResources.stoneKuangBuilding),
		                 					1*(Globals.Me.AllResources.ironKuang+Globals.Me.AllResources.ironKuangBuilding),
		                 					1*(Globals.Me.AllResources.crystallKuang+Globals.Me.AllResources.crystalKuangBuilding),
		                 					16*(Globals.Me.AllResources.goldKuang+Globals.Me.AllResources.goldKuangBuilding));
        XGUI.Label(rcProdNum, szProduction, TextAlignment.Left, Globals.SFont, Color.black);
        // The offline row is placed one row plus an offset under the online row, in both label and
        // value columns.
        rcProd.y = rcProdNum.height + rcProdNum.y + offset;
        XGUI.Label(rcProd, Globals.locHelper.ToLoc("Offline") + ":", TextAlignment.Right, Globals.MFont, Color.black);
        rcProdNum.y += (rcProdNum.height + offset);
        szProduction = string.Format(Globals.locHelper.ToLoc("KuangProduction"),
		                 					2*Globals.Me.AllResources.woodKuang,
		                 					2*Globals.Me.AllResources.stoneKuang,
		                 					1*Globals.Me.AllResources.ironKuang,
		                 					1*Globals.Me.AllResources.crystallKuang,
		                 					16*(Globals.Me.AllResources.goldKuang+Globals.Me.AllResources.goldKuangBuilding));
        XGUI.Label(rcProdNum, szProduction, TextAlignment.Left, Globals.SFont, Color.black);

        drawCommonUpgrade4Building(new Rect(rcPos.x, rcPos.y + rcPos.height * 0.45f, rcPos.width, rcPos.height * 0.55f), bt);

        drawCommonBottom4Building(rcPos, bt);
    }

    void drawBarBuilding()
    {
        BuildingType bt = selectedItem4Build;
        string label = Globals.locHelper.ToLoc(bt.ToString());
        XGUI.Window2(label);

        Rect rcPos = new Rect(Screen.width * 0.05f, Screen.height * 0.16f, Screen.width * 0.9f, Screen.height * 0.82f);
        Rect rcDesc = new Rect(rcPos.x + rcPos.width * 0.5f - Screen.width * 0.1f, rcPos.y, Screen.width * 0.2f, Screen.height * 0.0625f);
        XGUI.Label(rcDesc, Globals.locHelper.ToLoc("Desc"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcDescLine = new Rect(rcPos.x, rcDesc.y + rcDesc.height, rcPos.width, 5f);
        XGUI.Line(rcDescLine);
        Rect rcDesc2 = new Rect(rcPos.x, rcDescLine.y + rcDescLine.height, rcPos.width, rcDesc.height);
        XGUI.Label(rcDesc2, Globals.locHelper.ToLoc(bt.ToString() + "Desc"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcRecruit = new Rect(rcDesc.x, rcDesc2.y + rcDesc2.height, rcDesc.width, rcDesc.height);
        XGUI.Label(rcRecruit, Globals.locHelper.ToLoc("RecruitHero"), TextAlignment.Center, Globals.MFont, Color.black);
        rcDescLine.y = rcRecruit.y + rcRecruit.height;
        XGUI.Line(rcDescLine);

        float widthItem = rcPos.width * 0.2f;
        float heightItem = rcPos.height * 0.4f;
        Texture imgCard = (Texture)Globals.LoadResource("menus/misc/cardback");
        Texture imgGold = (Texture)Globals.LoadResource("menus/misc/gold");
        for (int i = 0; i < 3; i++)
        {
            // The costs are 1000 gold for slot 0, 5000 gold for slot 1, and 50 diamonds for slot
            // 2; the slot index is also what gets sent as the recruit type.
            int coin = i == 0 ? 1000 : 5000;
            if (i == 2)
            {
                coin = 50;
            }
            Rect rcRecruitCard = new Rect(rcPos.x + rcPos.width * 0.2f + (widthItem + offset) * i, rcDescLine.y + rcDescLine.height + offset, widthItem, heightItem);
            if (XGUI.Button(rcRecruitCard, imgCard))
            {
                // The gold slots check resources.gold and the diamond slot checks money; the
                // message key adds the slot index, such as "NoMoney2RecruitHero2".
                if (i <= 1 && Globals.Me.AllResources.gold < coin)
                {
                    MessageBox.Show(Globals.locHelper.ToLoc("NoMoney2RecruitHero" + i));
                }
                else if (i == 2 && Globals.Me.money < coin)
                {
                    MessageBox.Show(Globals.locHelper.ToLoc("NoMoney2RecruitHero" + i));
                }
                else
                {
                    // A null hero means the request failed, and nothing else changes. On success
                    // the hero gets this city's map id and the HeroInfo popup shows it.
                    Hero hero = Globals.Me.RecruitHero(i);
                    if (hero != null)
                    {
                        hero.mapid = detail.mapid;
                        // A new hero is placed on this city's tile, so the troop camp's hero
                        // filter will find it.
                        Globals.mapAgent.SetHeroPosition(hero.id, detail.mapid, detail.xpos, detail.ypos);
                        selectedHero4Info = hero;
                        stackPopup.Push(SubWindowType.HeroInfo);

                        if (!Globals.Me.IsTaskCompleted(TaskName.RecruitHero))
                        {
                            MessageBox.ShowTaskAward(TaskName.RecruitHero);
                        }

                    }
                    else
                    {
                        MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
                    }
                }
            }
            // Slot 0 carries the recruit tutorial finger; slot 1 carries the fortified-defence
            // finger while the player has fewer than three heroes.
            if (i == 0)
            {
                NewerWizard.DrawTaskFinger(TaskName.RecruitHero, TaskTipFinger.BarRecruitBtn, rcRecruitCard);
            }
            else if (i == 1 && Globals.Me.hashHeros.Count < 3)
            {
                NewerWizard.DrawTaskFinger(TaskName.DefendFortified, TaskTipFinger.BarRecruitBtn, rcRecruitCard);
            }
            Rect rcCoin = new Rect(rcRecruitCard.x + offset, rcRecruitCard.y + rcRecruitCard.height - offset - Screen.height * 0.0625f,
                                   Screen.height * 0.0625f, Screen.height * 0.0625f);
            if (i == 2)
            {
                Texture imgDiamond = (Texture)Globals.LoadResource("menus/diamond");
                GUI.DrawTexture(rcCoin, imgDiamond);
            }
            else
            {
                GUI.DrawTexture(rcCoin, imgGold);
            }
            // The price label follows the coin icon and takes the card width minus the icon and
            // three offsets.
            rcCoin.x += rcCoin.width + offset;
            rcCoin.width = rcRecruitCard.width - rcCoin.width - 3 * offset;
            XGUI.Label(rcCoin, coin.ToString(), TextAlignment.Left, Globals.MFont, Color.white);
            Rect rcDesc3 = new Rect(rcRecruitCard.x, rcRecruitCard.y + rcRecruitCard.height + offset / 2, rcRecruitCard.width, Screen.height * 0.0625f);
            XGUI.Label(rcDesc3, Globals.locHelper.ToLoc("RecruitTip" + i), TextAlignment.Center, Globals.SFont, Color.black);
        }

        Rect rcConfirm = new Rect(rcPos.x, rcPos.y + rcPos.height - offset / 2 - buttonHeight, buttonWidth, buttonHeight);
        // The grey Upgrade button's result is ignored, so the bar can't be upgraded from this
        // screen.
        XGUI.DefaultButton(rcConfirm, Globals.locHelper.ToLoc("Upgrade"), Color.grey);
        Rect rcReturn = new Rect(rcPos.x + rcPos.width - buttonWidth, rcConfirm.y, rcConfirm.width, rcConfirm.height);
        if (XGUI.DefaultButton(rcReturn, Globals.locHelper.ToLoc("Return")))
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }

        // With exactly three heroes the fortified-defence finger moves to Return, which is the
        // next step.
        if (Globals.Me.hashHeros.Count == 3)
        {
            NewerWizard.DrawTaskFinger(TaskName.DefendFortified, TaskTipFinger.BagReturn, rcReturn);
        }
    }

    /// <summary>
    /// "upgrade" queues level + 1 when resources allow; any other op destroys the building.
    /// </summary>
    void UpdateCityBuilding(string op, BuildingType bt, int level)
    {
        if (op == "upgrade")
        {
            // The resource check uses the same next level that is sent to AddBuildingItem.
            if (Globals.Me.HaveEnoughResource(bt, level+1))
            {
                if (Globals.Me.AddBuildingItem(detail.id, bt, level+1))
                {
                }
            }
            else
            {
                MessageBox.Show(Globals.locHelper.ToLoc("NotEnoughMoney4Building"));
            }
        }
        else // destroy
        {
            if (!detail.DestroyCityBuilding(bt))
            {
                MessageBox.Show(Globals.locHelper.ToLoc("NetworkFailed"));
            }
        }
    }
    
    void showSubWin4CityBuilding()
    {
		BuildingType bt = selectedItem4Build;
		
		// Building types without a case draw nothing in CityBuilding.
		switch (bt)
		{
			case BuildingType.CityHall:
			drawCityHallBuilding();
			break;

			case BuildingType.Wall:
			case BuildingType.Tower:
			drawDefendBuilding(bt);
			break;

			case BuildingType.woodKuang:
			case BuildingType.stoneKuang:
			case BuildingType.ironKuang:
			case BuildingType.crystalKuang:
			drawKuangBuilding(bt);
			break;

			case BuildingType.Bar:
			drawBarBuilding();
			break;

			case BuildingType.TroopCamp:
			drawTroopBuilding();
			break;

			case BuildingType.Repository:
			drawRepoBuilding();
			break;

			case BuildingType.BlackSmith:
			drawBlackSmithBuilding();
			break;

            case BuildingType.RoyalCenter:
            drawRoyalCenterBuilding();
            break;
		}
	}

    void drawTroopBuilding()
    {
        BuildingType bt = BuildingType.TroopCamp;
        string label = Globals.locHelper.ToLoc(bt.ToString());
        XGUI.Window2(label);

        Rect rcPos = new Rect(Screen.width * 0.05f, Screen.height * 0.16f, Screen.width * 0.9f, Screen.height * 0.82f);
        // The troop picture is 45% of rcPos's height tall and 0.85 of that wide, loaded by the
        // city troop's monid.
        Rect rcTroop = new Rect(rcPos.x, rcPos.y + offset, rcPos.height * 0.45f * 0.85f, rcPos.height * 0.45f);
        Texture img = (Texture)Globals.LoadResource("monsters/" + detail.defaultTroop.monid);
        GUI.DrawTexture(rcTroop, img);

        Rect rcNum = new Rect(rcTroop.x + rcTroop.width + offset, rcTroop.y, (rcPos.width - rcTroop.width) * 0.5f, rcTroop.height * 0.15f);
        XGUI.Label(rcNum, Globals.locHelper.ToLoc("AvailableTroop") + " : " + detail.defaultTroop.num, 
                         TextAlignment.Left, Globals.MFont, Color.black);

        Rect rcAdd = new Rect(rcTroop.x + rcTroop.width + offset, rcNum.y + rcNum.height, 0.5f * (rcPos.width - rcTroop.width), rcTroop.height * 0.15f);
        XGUI.Label(rcAdd, Globals.locHelper.ToLoc("CombatAddValue") + " : ", TextAlignment.Left, Globals.MFont, Color.blue);
        // After the header, the four bonus values go into a 2×2 grid of half-width cells, stepping
        // right then back left and down.
        rcAdd.width /= 2;
        rcAdd.y += rcAdd.height;
        XGUI.Label(rcAdd, Globals.locHelper.ToLoc("PhysicalAttack") + " : +" + detail.defaultTroop.PhysicalAttack, 
                         TextAlignment.Left, Globals.MFont, Color.black);
        rcAdd.x += rcAdd.width;
        XGUI.Label(rcAdd, Globals.locHelper.ToLoc("PhysicalDefend") + " : +" + detail.defaultTroop.PhysicalDefend, 
                          TextAlignment.Left, Globals.MFont, Color.black);
        rcAdd.x -= rcAdd.width;
        rcAdd.y += rcAdd.height;
        XGUI.Label(rcAdd, Globals.locHelper.ToLoc("MagicAttack") + " : +" + detail.defaultTroop.MagicAttack, 
                          TextAnchor.UpperLeft, Globals.MFont, Color.black);
        rcAdd.x += rcAdd.width;
        XGUI.Label(rcAdd, Globals.locHelper.ToLoc("MagicDefend") + " : +" + detail.defaultTroop.MagicDefend, 
                          TextAnchor.UpperLeft, Globals.MFont, Color.black);

        Rect rcSkill = new Rect(rcNum.x, rcAdd.y + rcAdd.height, rcNum.width, rcNum.height);
        XGUI.Label(rcSkill, Globals.locHelper.ToLoc("TalentSkill") + " : ", TextAlignment.Left, 
                   Globals.MFont, Color.blue);

        Rect rcCard = new Rect(rcSkill.x, rcSkill.y + rcSkill.height, rcSkill.width, rcSkill.height * 2);
        // Each card gets a fifth of the row, but never more than 0.9 of the row's height. For
        // example, a 400×60 row gives 80, capped to 54.
        float deltaX = rcCard.width / 5;
        float len = rcCard.height;
        if (deltaX > len * 0.9f)
        {
        	deltaX = len * 0.9f;
        }
        // Each card of the city's troop is drawn in order, and a click opens its details with this
        // window pushed.
        for (int i = 0; i < detail.defaultTroop.Cards.Count; i++)
        {
        	Card cardItem = (Card)detail.defaultTroop.Cards[i];
            Rect rcCardPos = new Rect(rcCard.x + deltaX * i, rcCard.y, deltaX * 0.9f, len);
            if (CardOnSale.drawCardSimple(cardItem, rcCardPos, true))
            {
                stackWindow.Push(idSubWindow);
                idSubWindow = SubWindowType.CardDetails;
                selectedCard4Details = cardItem;
            }
        }

        Rect rcValue = new Rect(rcPos.x + rcPos.width - 2 * buttonWidth, rcNum.y, buttonWidth * 2, rcNum.height);
        XGUI.Label(rcValue, Globals.locHelper.ToLoc("NowProduce") + " : " + detail.ProduceNum, TextAlignment.Right, Globals.MFont, Color.black);
        
        Rect rcZhaoMu = new Rect(rcPos.x + rcPos.width - buttonWidth, rcNum.y + rcNum.height, buttonWidth, buttonHeight);

        string szProduce = Globals.locHelper.ToLoc("Produce");
        // The button label has three states: Produce when idle, Complete when production is done,
        // and the remaining time while it runs.
        if (detail.IsInProduce)
        {
            if (detail.IsProduceDone)
            {
                szProduce = Globals.locHelper.ToLoc("Complete");
            }
            else
            {
                szProduce = Globals.locHelper.ToLoc("RemainingTime") + ":" + detail.ProduceRemainingTime;
            }
        }

        // Tutorial fingers for the troop camp appear only while the camp is empty and no popup is
        // open. If a message box is showing, the finger moves to that box's OK button, using the
        // box's fixed 350×220 size.
        if (detail.defaultTroop.num == 0 && stackPopup.Count == 0)
        {
            if (MessageBox.isShown() == false)
            {
                if (!detail.IsInProduce)
                {
                    NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampProduce, rcZhaoMu);
                    NewerWizard.DrawTaskFinger(TaskName.RecruitFortifiedTroop, TaskTipFinger.TroopCampProduce, rcZhaoMu);
                }
                else
                {
                    NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampQuickDone, rcZhaoMu);
                }
            }
            else
            {
                float popWidth = 350f;
                float popHeight = 220f;
                Rect rcOKArea = new Rect((Screen.width - popWidth) / 2, (Screen.height - popHeight) / 2, popWidth, popHeight);
                Rect rcOK = new Rect(rcOKArea.x + rcOKArea.width * 0.12f, rcOKArea.y + rcOKArea.height * 0.78f, rcOKArea.width * 0.28f, rcOKArea.height * 0.13f);
                NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampOK, rcOK);
                NewerWizard.DrawTaskFinger(TaskName.RecruitFortifiedTroop, TaskTipFinger.TroopCampOK, rcOK);                
            }
        }
        if (XGUI.DefaultButton(rcZhaoMu, szProduce))
        {
            // A running production either collects the finished troops or offers a paid quick
            // finish; when idle, the button opens the ProduceTroop popup.
            if (detail.IsInProduce)
            {
                if (detail.IsProduceDone)
                {
                    detail.RecruitTroops(detail.ProduceNum);
                    if (Globals.Me.IsTaskAccepted(TaskName.RecruitFortifiedTroop))
                    {
                    	MessageBox.ShowTaskAward(TaskName.RecruitFortifiedTroop);
                    }
                }
                else
                {
                    // Quick completion costs one coin for every 100 seconds remaining, with a
                    // minimum of 1. For example, 450 s costs 4 and 50 s costs 1.
                    int coin = (int)detail.ProduceRemainingTime.TotalSeconds / 100;
                    if (coin == 0)
                    {
                        coin = 1;
                    }
                    if (coin <= Globals.Me.money)
                    {
                        string szDesc = string.Format(Globals.locHelper.ToLoc("QuickCompleteTroop"), coin);
                        MessageBox.Show(szDesc, QuickProduceTroop, coin);
                    }
                    else
                    {
                        string szDesc = string.Format(Globals.locHelper.ToLoc("NoMoney4Produce"), coin);
                        MessageBox.Show(szDesc);
                    }
                }
            }
            else
            {
                // The produce popup opens with the quantity already set to the largest amount that
                // can be recruited.
                recruitNum = GetMaxRecruitTroop();
                stackPopup.Push(SubWindowType.ProduceTroop);
            }
        }

        Rect rcZhengBing = new Rect(rcPos.x + rcPos.width - buttonWidth, rcCard.y, buttonWidth, buttonHeight);
        // ZhengBing opens the RecruitTroop popup over this window, where troops are moved from the
        // city to a hero.
        if (XGUI.DefaultButton(rcZhengBing, Globals.locHelper.ToLoc("ZhengBing")))
        {
            stackPopup.Push(SubWindowType.RecruitTroop);
        }
        // The recruit finger shows only when the city has troops to hand out and no popup is open.
        if (detail.defaultTroop.num > 0 && stackPopup.Count == 0)
        {
            NewerWizard.DrawTaskFinger(TaskName.RecruitTroop, TaskTipFinger.TroopCampRecruit, rcZhengBing);
        }
        // The upgrade section and bottom bar fill the lower 55% of rcPos, the same as on the city
        // hall screen.
        drawCommonUpgrade4Building(new Rect(rcPos.x, rcPos.y + rcPos.height * 0.45f, rcPos.width, rcPos.height * 0.55f), bt);

        drawCommonBottom4Building(rcPos, bt);
    }

    /// <summary>
    /// The confirm callback for a paid quick produce: it collects the troops being produced,
    /// charges the coins, and closes the top popup if there is one.
    /// </summary>
    void QuickProduceTroop(object arg)
    {
        int coin = (int)arg;
        // arg must be a boxed int coin count, as passed by the Show call in drawTroopBuilding. The
        // troops are collected before the money is cut.
        detail.RecruitTroops(detail.ProduceNum);
        Globals.Me.CutMoney(coin);
        if (stackPopup.Count > 0)
        {
            stackPopup.Pop();
        }
        if (Globals.Me.IsTaskAccepted(TaskName.RecruitFortifiedTroop))
        {
        	MessageBox.ShowTaskAward(TaskName.RecruitFortifiedTroop);
        }
    }
}
