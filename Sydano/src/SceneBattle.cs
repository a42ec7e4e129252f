/*
 * Runs the battle screen with Unity's immediate-mode GUI. OnGUI checks idSubWindow and draws one
 * of these: the waiting/invite screen, the combat view (with an optional hero popup), a card
 * detail page, or one of the end screens. Update takes one message per frame from
 * Globals.battleAgent.MsgQueue, and MessageProc turns network events into changes of idSubWindow
 * and bGetAction, which decide what the next GUI pass draws and whether input is accepted. Detail
 * views push the current screen onto stackWindow when they open and pop it when they close. Card
 * picks, target picks, casting, auto-fight and quitting are written back into Globals.battleAgent,
 * which holds the session state that every drawing method reads.
 */
using System;
using System.Diagnostics;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Sydano.Common;
using Sydano.Common.Client;
using static Sydano.Common.MessageQueue;

/// <summary>
/// State here is only which screen is shown and whether the player must act; the combatants, cards
/// and turn count are read from Globals.battleAgent on every GUI pass.
/// </summary>
public class SceneBattle : MonoBehaviour
{
    /// <summary>
    /// Horizontal spacing in pixels: the award card image on the result screen sits offset * 2 (20
    /// px) to the right of the gold label.
    /// </summary>
    private const int offset = 10;

    /// <summary>
    /// Each value selects what OnGUI draws. Combat and HeroInfo both draw the combat view, and
    /// HeroInfo adds the hero popup on top. END has no case and leaves the screen blank.
    /// </summary>
    private enum SubWindowType
    {
        Invite = 0,
        Combat,
        CardInfo,
        HeroInfo,
        Result,
        NetworkError,
        QuitSession,
        RunAway,
        END
    }
    /// <summary>
    /// The field defaults to Invite (value 0), so the invite screen is shown until MessageProc
    /// switches to another value.
    /// </summary>
    private SubWindowType idSubWindow;
    /// <summary>
    /// Holds boxed SubWindowType values. CardInfo and HeroInfo push the screen they were opened
    /// from, and closing them pops it and casts it back.
    /// </summary>
    private Stack stackWindow;
    public Texture imgNoHero;
    /// <summary>
    /// Copied from battleAgent.canInviteOthers when the scene starts; Start is the only place that
    /// reads it.
    /// </summary>
    private bool bShowInvite;

    /// <summary>
    /// 只用于战场玩家操作
    /// </summary>
    private bool bGetAction = false;

    /// <summary>
    /// The hero whose details the HeroInfo popup draws. The click handlers in the player and enemy
    /// regions set it just before switching to HeroInfo.
    /// </summary>
    private ClientCombatHero selectedHero4Info;

    void Start()
    {
        // The invite choice comes from the battle agent once, when the component starts. Later
        // changes to canInviteOthers have no effect on this scene.
        bShowInvite = Globals.battleAgent.canInviteOthers;
        stackWindow = new Stack();

        if (bShowInvite)
        {
            idSubWindow = SubWindowType.Invite;
        }

        // The combat clip is loaded from resources and played right away through the component's
        // AudioSource.
        audio.clip = (AudioClip)Globals.LoadResource("audio/combat");
        audio.playOnAwake = true;
        audio.Play();
    }

    void OnGUI()
    {
        // Unity calls OnGUI several times per frame (layout and repaint events), so the fingerCode
        // reset runs at the start of every event, before any screen or guide finger is drawn.
        Globals.fingerCode = TaskTipFinger.END;

        // CardInfo replaces the combat view completely. HeroInfo keeps the combat view underneath,
        // and drawCombatUI then opens the popup window.
        switch (idSubWindow)
        {
            case SubWindowType.Invite:
                showInviteWindow();
                break;
            case SubWindowType.Combat:
            case SubWindowType.HeroInfo:
                drawCombatUI();
                break;
            case SubWindowType.Result:
                showCombatResult();
                break;
            case SubWindowType.CardInfo:
                showCardInfo();
                break;
            case SubWindowType.NetworkError:
                showNetworkError();
                break;
            case SubWindowType.RunAway:
                showRunAway();
                break;
            case SubWindowType.QuitSession:
                showQuitCombatSession();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Window callback passed to GUI.Window with id 201, so id receives that window id. The popup
    /// is sized from screen height on both axes (70% by 85%) and placed 10% in from the top-left
    /// corner. A Cancel result pops stackWindow to return to the screen the popup came from. The
    /// details are still drawn during that same pass.
    /// </summary>
    void showHeroInfo(int id)
    {
        Rect pr = new Rect(Screen.width * 0.1f, Screen.height * 0.1f, Screen.height * 0.7f, Screen.height * 0.85f);
        // pr goes in as the popup frame and is replaced through the out parameter. The replaced
        // rect is where the hero details are drawn.
        XGUI.DialogResult result = XGUI.PopupWindow(pr, "heros", true, out pr);
        if (result == XGUI.DialogResult.Cancel)
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }

        if (selectedHero4Info != null)
        {
            selectedHero4Info.UI_DrawHeroDetails(pr);
        }
        XGUI.EndPopupWindow();
    }

    /// <summary>
    /// A full-screen button with an empty caption means a click anywhere closes the card page by
    /// popping the previous screen. The card detail is drawn over the button afterwards, and if no
    /// card is selected only the invisible button remains.
    /// </summary>
    void showCardInfo()
    { 
        Rect rcInfo = new Rect(0,0,Screen.width,Screen.height);

        if (GUI.Button(rcInfo, string.Empty))
        {
            idSubWindow = (SubWindowType)stackWindow.Pop();
        }

        if (Globals.battleAgent.selectedCard != null)
        {

            CardOnSale.drawCardDetail(Globals.battleAgent.selectedCard, rcInfo);
        }
    }

    /// <summary>
    /// Shown after the player leaves a non-PvP fight. Clicking the full-screen image loads the map
    /// and sets the screen back to Invite, so the next battle opens on the invite view. The -500
    /// and -1 penalty figures are fixed text and are not applied to any resource here.
    /// </summary>
    void showRunAway()
    {
        Rect rcInfo = new Rect(0, 0, Screen.width, Screen.height);
        Texture imgInfo = (Texture)Globals.LoadResource("menus/battle/runaway");
        if (XGUI.Button(rcInfo, imgInfo))
        {
            Globals.LoadGameObject("Map");
            idSubWindow = SubWindowType.Invite;
        }

        GUI.Box(rcInfo, string.Empty);

        // Centre-aligned award row: a square icon (10.4% of screen height) placed 11.25% of the
        // width left of centre and 60% + 10 px down. On an 800x480 screen this is x 310, y 298,
        // side 49.92.
        Rect rcGold = new Rect(Screen.width / 2 - Screen.width * 0.1125f, rcInfo.y + rcInfo.height * 0.6f + 10,
                    Screen.height * 0.104f, Screen.height * 0.104f);
        Rect rcExp = new Rect(rcGold.x, rcGold.y + rcGold.height,
            Screen.width * 0.25f, Screen.height * 0.104f);
        Texture imgG = (Texture)Globals.LoadResource("materials/" + 4);
        GUI.DrawTexture(rcGold, imgG);
        // The same rect is reused for the label. It moves 10 px down and one icon width to the
        // right, then widens to 15% of screen width (800x480: x 359.92, y 308, width 120).
        rcGold.y += 10;
        rcGold.x += rcGold.width;
        rcGold.width = Screen.width * 0.15f;

        XGUI.Label(rcGold, ": -500", TextAlignment.Left, Globals.BFont, Color.white);
        XGUI.Label(rcExp, "EXP:  -1", TextAlignment.Left, Globals.BFont, Color.white);

        // The tip line goes just below the EXP row and the Click2Quit hint directly under the tip.
        // Both are centred across the screen width minus 40 px.
        Rect tiptext = new Rect(0, rcExp.y + rcExp.height, Screen.width - 40, Screen.height * 0.0625f);
        XGUI.Label(tiptext, Globals.locHelper.ToLoc("Tips") + ": " + Globals.tipString, TextAlignment.Center, Globals.SFont, Color.white);

        Rect r = tiptext;
        r.y += tiptext.height;
        XGUI.Label(r, Globals.locHelper.ToLoc("Click2Quit"), TextAlignment.Center, Globals.SFont, Color.white);
    }

    /// <summary>
    /// Same flow as the run-away screen, but with no award figures. The tip starts at 80% of the
    /// screen height in the medium font, with the quit hint below it.
    /// </summary>
    void showQuitCombatSession()
    {
        Rect rcInfo = new Rect(0, 0, Screen.width, Screen.height);
        Texture imgInfo = (Texture)Globals.LoadResource("menus/battle/quitcombat");
        if (XGUI.Button(rcInfo, imgInfo))
        {
            Globals.LoadGameObject("Map");
            idSubWindow = SubWindowType.Invite;
        }

        GUI.Box(rcInfo, string.Empty);

        Rect tiptext = new Rect(0, rcInfo.y + rcInfo.height*0.8f, Screen.width - 40, Screen.height * 0.104f);
        XGUI.Label(tiptext, Globals.locHelper.ToLoc("Tips") + ": " + Globals.tipString, TextAlignment.Center, Globals.MFont, Color.white);

        Rect r = tiptext;
        r.y += tiptext.height;
        XGUI.Label(r, Globals.locHelper.ToLoc("Click2Quit"), TextAlignment.Center, Globals.SFont, Color.white);
    }

    /// <summary>
    /// Shown after WM_BATTLE_NETWORKDISCONNECT. Unlike the other end screens, the click also calls
    /// UnlockCombatHero before loading the map.
    /// </summary>
    void showNetworkError()
    {
        Rect rcInfo = new Rect(0, 0, Screen.width, Screen.height);
        Texture imgInfo = (Texture)Globals.LoadResource("menus/battle/youwin");
        if (XGUI.Button(rcInfo, imgInfo))
        {
            Globals.battleAgent.UnlockCombatHero();
            Globals.LoadGameObject("Map");
            idSubWindow = SubWindowType.Invite;
        }

        GUI.Box(rcInfo, string.Empty);

        // Uses the same icon-then-label layout as the run-away screen, with a fixed +5 figure and
        // no EXP row. The tip therefore follows the gold label.
        Rect rcGold = new Rect(Screen.width / 2 - Screen.width * 0.1125f, rcInfo.y + rcInfo.height * 0.6f + 10,
                    Screen.height * 0.104f, Screen.height * 0.104f);
        Texture imgG = (Texture)Globals.LoadResource("materials/" + 4);
        GUI.DrawTexture(rcGold, imgG);
        rcGold.y += 10;
        rcGold.x += rcGold.width;
        rcGold.width = Screen.width * 0.15f;

        XGUI.Label(rcGold, ": +5", TextAlignment.Left, Globals.BFont, Color.white);

        Rect tiptext = new Rect(0, rcGold.y + rcGold.height, Screen.width - 40, Screen.height * 0.0625f);
        XGUI.Label(tiptext, Globals.locHelper.ToLoc("Tips") + ": " + Globals.tipString, TextAlignment.Center, Globals.SFont, Color.white);

        Rect r = tiptext;
        r.y += tiptext.height;
        XGUI.Label(r, Globals.locHelper.ToLoc("Click2Quit"), TextAlignment.Center, Globals.SFont, Color.white);
    }

    /// <summary>
    /// 战役经验奖励
    /// </summary>
    private int AwardExp(CombatType combatType)
    {
        // Fixed experience per combat type. It is used both for the figure shown on the result
        // screen and for the amount granted on click, so the two match as long as the combat type
        // and the map block do not change in between. Types not listed give 0.
        switch (combatType)
        {
            case CombatType.NEWPLAYER:
                return 150;
            case CombatType.AttackFortifiedPoint:
                // A fortified point on a map block with level above 0 gives 2000; a level-0 block
                // gives the same 150 as the new-player fight.
                if (Globals.mapAgent.CurrentMapBlock.level > 0)
                    return 2000;
                return 150;
            case CombatType.Compete:
                return 200;
            case CombatType.AttackMonster:
                return 120;
            case CombatType.AttackHero:
                if (Globals.battleAgent.TargetHero != null)
                {
                    // An AttackHero win scales with the target hero's rank, 20 experience per rank, so rank
                    // 5 gives 100; with no target it falls back to 20.
                    return Globals.battleAgent.TargetHero.Rank * 20;
                }
                return 20;
            default:
                return 0;
        }
    }

    /// <summary>
    /// 显示战斗结果
    /// </summary>
    void showCombatResult()
    {
        // The result screen applies its rewards only when the full-screen image is clicked. Until
        // then it only shows them, so the gold and experience are granted once, on the click that
        // also leaves the scene.
        Texture imgResult = null;
        Sydano.Common.CombatAwardPdu awardPdu = Globals.battleAgent.combatAward;
        if (awardPdu.IsWin)
        {
            imgResult = (Texture)Globals.LoadResource("menus/battle/youwin");
        }
        else
        {
            imgResult = (Texture)Globals.LoadResource("menus/battle/youlose");
        }

        Rect rcInfo = new Rect(0, 0, Screen.width, Screen.height);
        // The award gold is read once so the same value is both credited and displayed.
        int gold = awardPdu.Gold;
        if (XGUI.Button(rcInfo, imgResult))
        {
            // Gold is credited on both wins and losses. The sign logic below shows the amount can
            // be negative.
            Globals.Me.AllResources.gold += gold;
            if (awardPdu.IsWin)
            {
                Globals.Me.AddHeroExp(Globals.Me.ActiveHero, AwardExp(Globals.battleAgent.combatType));
            }
            else
            {
                // A loss after the dream-combat tutorial is complete shows the recruit-troop task,
                // but only if that task has not already been accepted.
                if(Globals.Me.IsTaskCompleted(TaskName.CombatInDream) && 
                    !Globals.Me.IsTaskAccepted(TaskName.RecruitBetterTroop))
                    Globals.Me.ShowTask(TaskName.RecruitBetterTroop);
            }
            // Returning to the map resets the screen to Invite for the next battle before the task
            // popups below are raised.
            Globals.LoadGameObject("Map");
            idSubWindow = SubWindowType.Invite;

            // The generic combat task award is skipped for the scripted new-player fight, which
            // completes its own task when won, and the flag is reset so later fights show it again.
            if (Globals.mapAgent.bInNewPlayerCombat)
            {
                Globals.mapAgent.bInNewPlayerCombat = false;
                if (awardPdu.IsWin)
                    Globals.Me.CompleteTask(TaskName.CombatInDream);
            }
            else if (!Globals.Me.IsTaskCompleted(TaskName.Combat))
            {
                MessageBox.ShowTaskAward(TaskName.Combat);
            }

            // The fortified-point task award is shown once per set flag; clearing the flag stops
            // it from coming up again on a later result.
            if (Globals.mapAgent.bShowFortifiedTask)
            {
                MessageBox.ShowTaskAward(TaskName.OccupyFortified);
                Globals.mapAgent.bShowFortifiedTask = false;
            }
        }

        GUI.Box(rcInfo, string.Empty);

        //开始绘制战斗奖励
        if (awardPdu == null) { return; }

        //金币
        int cardId = awardPdu.AwardId;
        // awardType is compared with DropType values to choose between a card image and a box
        // image.
        int awardType = awardPdu.AwardType;

        Rect rcGold = new Rect(Screen.width / 2 - Screen.width * 0.1125f, rcInfo.y + rcInfo.height * 0.6f + 10,
            Screen.height * 0.104f, Screen.height * 0.104f);
        Rect rcExp = new Rect(rcGold.x, rcGold.y + rcGold.height,
            Screen.width * 0.25f, Screen.height * 0.104f);
        // With an award item present, the gold and EXP rows move left to make room for it. rcGold
        // moves by its width and rcExp by its height, and both equal 10.4% of screen height, so
        // the rows stay aligned.
        if (cardId > 0)
        {
            rcGold.x -= rcGold.width;
            rcExp.x -= rcExp.height;
        }
        Texture imgG = (Texture)Globals.LoadResource("materials/" + 4);
        GUI.DrawTexture(rcGold, imgG);

        string sign = ":  ";
        // Non-negative amounts get an explicit plus; negative ones keep the minus from ToString.
        // For example 0 shows ":  +0" and -30 shows ":  -30".
        if (gold >= 0)
        {
            sign = ":  +";
        }
        rcGold.y += 10;
        rcGold.x += rcGold.width;
        rcGold.width = Screen.width * 0.15f;
        XGUI.Label(rcGold, sign + gold.ToString(), TextAlignment.Left, Globals.BFont, Color.white);
        // Experience is shown only for a win, which matches the click handler granting it only on
        // a win.
        if (awardPdu.IsWin)
        {
            XGUI.Label(rcExp, "EXP:  +" + AwardExp(Globals.battleAgent.combatType), TextAlignment.Left, Globals.BFont, Color.white);
        }

        //协力牌
        Rect rcCard = new Rect(rcGold.x + rcGold.width + offset * 2, rcGold.y - 10,
            Screen.height * 0.104f, Screen.height * 0.104f);
        Rect rcDesc = new Rect(rcCard.x + rcCard.width + 10, rcCard.y + 10,
            Screen.width * 0.125f, Screen.height * 0.104f);
        // The item image sits 20 px right of the gold label and 10 px higher, which cancels the
        // label's earlier 10 px drop so it lines up with the gold icon; its caption is 10 px to
        // its right. Both cardId and awardType must be positive.
        if (cardId > 0 && awardType > 0)
        {
            string strDesc = ": ";
            Texture imgCard = null;
            if (awardType == (int)DropType.CARD)
            {
                strDesc += Globals.locHelper.ToLoc("Card");
                imgCard = (Texture)Globals.LoadResource("cards/" + cardId);
            }
            else if (awardType == (int)DropType.BOX && cardId > 0)
            {
                strDesc += "+1";
                imgCard = (Texture)Globals.LoadResource("tbox/" + (cardId - 1));
            }
            GUI.DrawTexture(rcCard, imgCard);
            XGUI.Label(rcDesc, strDesc, TextAlignment.Left, Globals.BFont, Color.white);
        }

        // The tip row follows the EXP row, whether or not an EXP label was drawn.
        Rect tiptext = new Rect(0, rcExp.y + rcExp.height, Screen.width - 40, Screen.height * 0.104f);
        XGUI.Label(tiptext, Globals.locHelper.ToLoc("Tips") + ": " + Globals.tipString, TextAlignment.Center, Globals.SFont, Color.white);

        Rect r = tiptext;
        r.y += tiptext.height;
        XGUI.Label(r, Globals.locHelper.ToLoc("Click2Quit"), TextAlignment.Center, Globals.SFont, Color.white);
    }

    /// <summary>
    /// Compete waiting list: a header row (Face, Name, Level) over four fixed rows, drawn inside a
    /// GUI group, so coordinates are relative to rcArea.
    /// </summary>
    void drawInviteCompeteHeroList(Rect rcArea)
    {
        // Example: an area 312 px high with a 30 px header gives (312 - 10 - 30) / 4 = 68 px rows
        // and 56.67 px wide portrait frames.
        float rowHeight = (rcArea.height - 10 - Screen.height * 0.0625f) / 4; //表头以下共4行
        float heroImgWidth = rowHeight / 1.2f;

        GUI.BeginGroup(rcArea);
        Rect rcHeader = new Rect(0, 0, rcArea.width * 0.2f, Screen.height * 0.0625f);
        XGUI.Label(rcHeader, Globals.locHelper.ToLoc("Face"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcHeroName = new Rect(rcHeader.x + rcHeader.width, rcHeader.y, rcArea.width * 0.4f, rcHeader.height);
        XGUI.Label(rcHeroName, Globals.locHelper.ToLoc("Name"), TextAlignment.Center, Globals.MFont, Color.black);
        Rect rcHeroLevel = new Rect(rcHeroName.x + rcHeroName.width, rcHeader.y, rcArea.width * 0.2f, rcHeader.height);
        XGUI.Label(rcHeroLevel, Globals.locHelper.ToLoc("Level"), TextAlignment.Center, Globals.MFont, Color.black);

        Rect rcHeaderBar = new Rect(0, rcHeader.y + rcHeader.height, rcArea.width, 3);
        Texture imgHeaderBar = (Texture)Globals.LoadResource("menus/orangeline");
        GUI.DrawTexture(rcHeaderBar, imgHeaderBar);

        // All four row frames are drawn even when fewer participants have joined, so empty slots
        // stay visible.
        for (int i = 0; i < 4; ++i)
        {
            Rect rcHeroImg = new Rect(10, i * rowHeight + rcHeader.y + rcHeader.height + 5, heroImgWidth, rowHeight);
            XGUI.Border3(rcHeroImg);
            Rect rcHeroInfo = new Rect(rcHeroImg.x + rcHeroImg.width + 10,
                rcHeroImg.y + rcHeroImg.height * 0.2f,
                rcArea.width - rcHeroImg.width - 20, rcHeroImg.height * 0.6f);
            GUI.Box(rcHeroInfo, string.Empty);
        }

        // Others is locked through its SyncRoot while it is enumerated, so code elsewhere that
        // takes the same lock cannot change it mid-draw. Each entry takes the row with its
        // enumeration index.
        lock (Globals.battleAgent.Others.SyncRoot)
        {
            int i = 0;
            foreach (DictionaryEntry obj in Globals.battleAgent.Others)
            {
                ClientCombatHero combatHero = (ClientCombatHero)obj.Value;
                Rect rcHeroImg = new Rect(10, i * rowHeight + rcHeader.y + rcHeader.height + 5, heroImgWidth, rowHeight);
                combatHero.UI_DrawHeroSimple(new Rect(rcHeroImg.x + 5, rcHeroImg.y + 5, rcHeroImg.width - 10, rcHeroImg.height - 10));
                Rect rcTxtName = new Rect(rcHeroName.x, rcHeroImg.y + rcHeroImg.height * 0.2f, rcHeroName.width, rcHeroImg.height * 0.6f);
                XGUI.Label(rcTxtName, combatHero.name, TextAlignment.Center, Globals.MFont, Color.black);
                Rect rcTxtLevel = new Rect(rcHeroLevel.x, rcHeroImg.y + rcHeroImg.height * 0.2f, rcHeroLevel.width, rcHeroImg.height * 0.6f);
                XGUI.Label(rcTxtLevel, combatHero.Level.ToString(), TextAlignment.Center, Globals.MFont, Color.black);
                ++i;
            }
        }

        GUI.EndGroup();
    }

    /// <summary>
    /// Non-Compete waiting view: the VS image fills the left 40% and the target hero the right 40%,
    /// both 69% of the area's height. A 2x2 stat grid sits under the target's HP bar.
    /// </summary>
    void drawInviteMapHeroList(Rect rcArea)
    {
        float hrf = 0.3f;
        float widthTarget = rcArea.width * 0.4f;
        float heightTarget = rcArea.height * 0.69f;
        GUI.BeginGroup(rcArea);
        ClientCombatHero target = Globals.battleAgent.TargetHero;

        Rect rcVS = new Rect(0, 0, rcArea.width * 0.4f, heightTarget);
        Texture vsImg = (Texture)Globals.LoadResource("menus/VS");
        GUI.DrawTexture(rcVS, vsImg);
        Rect rcHeroImg = new Rect(rcArea.width - widthTarget, rcVS.y, widthTarget, heightTarget);
        XGUI.Border3(rcHeroImg);

        // Without a target, only the empty portrait border is drawn.
        if (target != null)
        {
            target.UI_DrawHeroCombat(rcHeroImg, true);
            Rect rcHP = new Rect(rcHeroImg.x, rcHeroImg.height + rcHeroImg.y + 5, rcHeroImg.width, 20);
            target.drawXP(rcHP, target.HP, target.baseHP, (Texture)Globals.LoadResource("menus/HP"));

            // Each stat cell is half the HP bar's width and half of (30% of area height - 20)
            // tall. For a 312 px area that is (93.6 - 20) / 2 = 36.8 px.
            Rect rcPhysicalAttack = new Rect(rcHP.x, rcHP.y + rcHP.height, rcHP.width * 0.5f, (rcArea.height * hrf - 20) * 0.5f);
            XGUI.Label(rcPhysicalAttack, Globals.locHelper.ToLoc("PhysicalAttack") + ": " + target.PhysicalAttack,
            TextAlignment.Left, Globals.SFont, Color.black);
            Rect rcPhysicalDefend = new Rect(rcPhysicalAttack.x + rcPhysicalAttack.width, rcPhysicalAttack.y, rcPhysicalAttack.width, rcPhysicalAttack.height);
            XGUI.Label(rcPhysicalDefend, Globals.locHelper.ToLoc("PhysicalDefend") + ": " + target.PhysicalDefend,
            TextAlignment.Left, Globals.SFont, Color.black);
            Rect rcMagicAttack = new Rect(rcPhysicalAttack.x, rcPhysicalAttack.y + rcPhysicalAttack.height, rcPhysicalAttack.width, rcPhysicalAttack.height);
            XGUI.Label(rcMagicAttack, Globals.locHelper.ToLoc("MagicAttack") + ": " + target.MagicAttack,
            TextAnchor.UpperLeft, Globals.SFont, Color.black);
            Rect rcMagicDefend = new Rect(rcPhysicalDefend.x, rcMagicAttack.y, rcPhysicalAttack.width, rcPhysicalAttack.height);
            XGUI.Label(rcMagicDefend, Globals.locHelper.ToLoc("MagicDefend") + ": " + target.MagicDefend,
            TextAnchor.UpperLeft, Globals.SFont, Color.black);
        }

        GUI.EndGroup();
    }

    /// <summary>
    /// Pre-battle screen: the player's hero and stats on the left, opponents on the right (a
    /// four-row list for Compete, a VS view otherwise), and the Quit and Start buttons along the
    /// bottom.
    /// </summary>
    void showInviteWindow()
    {
        Rect pr = new Rect(0, 0, Screen.width, Screen.height);
        XGUI.Window2(Globals.locHelper.ToLoc("CombatWaiting"));

        ClientCombatHero heroMy = Globals.battleAgent.SponsorHero;

        // The player's frame starts 12% from the left and 20% from the top, and is 20% of the
        // screen wide and 45% tall.
        Rect rcFirst = new Rect(pr.x + pr.width * 0.12f, pr.y + pr.height * 0.2f, pr.width * 0.2f, pr.height * 0.45f);
        Texture imgKuang = (Texture)Globals.LoadResource("menus/brownbg");
        GUI.DrawTexture(rcFirst, imgKuang);


        //绘制旗帜
        Rect rcFlag = new Rect(rcFirst.x - Screen.width * 0.03125f, rcFirst.y - Screen.height * 0.04583f,
            Screen.width * 0.0625f, Screen.height * 0.09375f);
        Texture imgFlag = (Texture)Globals.LoadResource("menus/battle/myflag");

        if (heroMy != null)
        {
            heroMy.UI_DrawHeroCombat(rcFirst, true);
            Rect rcHP = new Rect(rcFirst.x, rcFirst.height + rcFirst.y + 5, rcFirst.width, 20);
            heroMy.drawXP(rcHP, heroMy.HP, heroMy.baseHP, (Texture)Globals.LoadResource("menus/HP"));

            // The stat row height uses 0.65 * 0.3 of screen height, the same formula
            // drawInviteMapHeroList applies to its 65%-high area, so both sides' stat rows are the
            // same height.
            Rect rcPhysicalAttack = new Rect(rcHP.x,
                rcHP.y + rcHP.height,
                rcHP.width * 0.5f, (pr.height * 0.65f * 0.3f - 20) * 0.5f);

            XGUI.Label(rcPhysicalAttack, Globals.locHelper.ToLoc("PhysicalAttack") + ": " + heroMy.PhysicalAttack,
                TextAlignment.Left, Globals.SFont, Color.black);
            Rect rcPhysicalDefend = new Rect(rcPhysicalAttack.x + rcPhysicalAttack.width, rcPhysicalAttack.y, rcPhysicalAttack.width, rcPhysicalAttack.height);
            XGUI.Label(rcPhysicalDefend, Globals.locHelper.ToLoc("PhysicalDefend") + ": " + heroMy.PhysicalDefend,
                TextAlignment.Left, Globals.SFont, Color.black);
            Rect rcMagicAttack = new Rect(rcPhysicalAttack.x, rcPhysicalAttack.y + rcPhysicalAttack.height, rcPhysicalAttack.width, rcPhysicalAttack.height);
            XGUI.Label(rcMagicAttack, Globals.locHelper.ToLoc("MagicAttack") + ": " + heroMy.MagicAttack,
                TextAnchor.UpperLeft, Globals.SFont, Color.black);
            Rect rcMagicDefend = new Rect(rcPhysicalDefend.x, rcMagicAttack.y, rcPhysicalAttack.width, rcPhysicalAttack.height);
            XGUI.Label(rcMagicDefend, Globals.locHelper.ToLoc("MagicDefend") + ": " + heroMy.MagicDefend,
                TextAnchor.UpperLeft, Globals.SFont, Color.black);
        }

        // The flag is drawn after the hero so it overlaps the frame's top-left corner. It is
        // placed 3.125% of the width left of the frame and about 4.6% of the height above it.
        GUI.DrawTexture(rcFlag, imgFlag);

        //绘制对手
        Rect rcSecond = new Rect(pr.x + pr.width * 0.38f, pr.y + pr.height * 0.2f, pr.width * 0.5f, pr.height * 0.65f);
        if (Globals.battleAgent.combatType == CombatType.Compete)
        {
            drawInviteCompeteHeroList(rcSecond);
        }
        else
        {
            drawInviteMapHeroList(rcSecond);
        }

        //绘制按钮
        float btnWidth = rcFirst.width - 20;
        float btnHeight = Screen.height * 0.104f;
        Rect rcBtn = new Rect(rcFirst.x + 10, pr.y + pr.height - 10 - btnHeight, btnWidth, btnHeight);
        // Quit stays grey and ignores clicks until the dream-combat tutorial task is complete, so
        // a new player cannot leave the scripted first fight.
        bool bQuitBtnDisabled = !Globals.Me.IsTaskCompleted(TaskName.CombatInDream);

        if (XGUI.DefaultButton(rcBtn, Globals.locHelper.ToLoc("Quit"), bQuitBtnDisabled ? Color.grey : Color.yellow) &&
            !bQuitBtnDisabled)
        {
            // The combat hero is unlocked before the quit request is sent.
            Globals.battleAgent.UnlockCombatHero();
            Globals.battleAgent.QuitCombat();
        }

        // Starting needs at least one other participant, except Compete, which needs at least
        // four, matching the four rows of its hero list.
        bool bEnabled = (Globals.battleAgent.Others.Count > 0 && Globals.battleAgent.combatType != CombatType.Compete) ||
            (Globals.battleAgent.Others.Count > 3 && Globals.battleAgent.combatType == CombatType.Compete);
        // The Start button reuses the Quit button's size and row, moved to 67% of the screen
        // width.
        rcBtn.x = pr.x + pr.width * 0.67f;
        // The click only counts while enough participants are present and the player's own
        // combatant (My) exists. It then reports this side as ready for the session.
        if (XGUI.DefaultButton(rcBtn, Globals.locHelper.ToLoc("Start"), bEnabled ? Color.yellow : Color.grey) &&
            Globals.battleAgent.My != null && bEnabled)
        {
            Globals.battleAgent.NotifySessionReady();
        }

        // The tutorial finger points at Start only once Start can actually be used.
        if (bEnabled)
        {
            NewerWizard.DrawTaskFinger(TaskName.CombatInDream, TaskTipFinger.CombatWaitingOK, rcBtn);
        }
    }

    /// <summary>
    /// The cast slot has four states. When the player is not prompted, it shows the waiting image.
    /// With no card picked, it shows "SelectCard". When the picked card needs a target and none is
    /// chosen, it shows "SelectEnemy" for attack cards and "SelectGoal" for others. Otherwise it is
    /// a clickable cast button.
    /// </summary>
    void drawCastCardTips(Rect rcCast)
    {
        if (!bGetAction)
        {
            Texture img = (Texture)Globals.LoadResource("menus/battle/waiting");
            GUI.DrawTexture(rcCast, img);
        }
        else
        {
            if (Globals.battleAgent.selectedCard != null)
            {
                // The condition comes down to: the card needs no target, or a target is already
                // chosen.
                if (!Globals.battleAgent.selectedCard.NeedsAnyTarget() ||
                    (Globals.battleAgent.selectedCard.NeedsAnyTarget() && Globals.battleAgent.selectedTargetHero != null))
                {
                    if (XGUI.Button(rcCast))
                    {
                        // Casting clears bGetAction first, so the prompt, timer and card clicks
                        // turn off on the next pass. selectedCard is cleared only after
                        // ResponseGetAction returns, so it is still set during that call.
                        bGetAction = false;
                        Globals.battleAgent.ResponseGetAction();
                        Globals.battleAgent.selectedCard = null;
                    }

                    XGUI.Label(rcCast, Globals.locHelper.ToLoc("CastCard"), TextAlignment.Center, Globals.MFont, Color.yellow);
                }
                else
                {
                    string szTip = null;
                    if (Globals.battleAgent.selectedCard.combatCardType == CombatCardType.Attack)
                    {
                        szTip = Globals.locHelper.ToLoc("SelectEnemy");
                    }
                    else
                    {
                        szTip = Globals.locHelper.ToLoc("SelectGoal");
                    }
                    XGUI.Label(rcCast, szTip, TextAlignment.Center, Globals.MFont, Color.white);
                }
            }
            else
            {
                XGUI.Label(rcCast, Globals.locHelper.ToLoc("SelectCard"), TextAlignment.Center, Globals.MFont, Color.white);
            }
        }
    }

    void drawAutoFightButton(Rect rcAuto)
    {
        // The current state is read before the click, so the label drawn in this pass shows the
        // state from before any toggle.
        bool autofight = Globals.battleAgent.My.AutoFight;
        if (XGUI.Button(rcAuto) && Globals.battleAgent.My != null)
        {
            // In Compete auto-fight toggles both ways; in other combat types it can only be
            // turned on, and clicking again does nothing.
            if (Globals.battleAgent.combatType == CombatType.Compete)
            {
                Globals.battleAgent.SetAutoFight(!autofight);
            }
            else
            {
                if (!autofight)
                {
                    Globals.battleAgent.SetAutoFight(!autofight);
                }
            }
        }
        // The label reads CancelAutoFight whenever auto-fight is on, including outside Compete,
        // where clicking cannot turn it off.
        string label = autofight ? Globals.locHelper.ToLoc("CancelAutoFight") : Globals.locHelper.ToLoc("AutoFight");
        XGUI.Label(rcAuto, label, TextAlignment.Center, Globals.MFont, Color.yellow);
    }

    void drawOthersRegion(Rect rcPos, int count)
    {
        // With one opponent, single mode draws Enemies[0] in the top half of the region. Otherwise
        // multiple mode lays out the entries of Others.
        if (count == 1)
        {
            rcPos.height /= 2;
            drawEnemyRegionSingleMode(rcPos);
        }
        else
        {
            drawEnemyRegionMultipleMode(rcPos);
        }
    }


    /// <summary>
    /// Three stacked controls in the menu panel: cast, auto-fight and quit. Each row is (height -
    /// 10) / 3 - 10 high; a 144 px panel gives 34.67 px. The cast row uses 95% of that height, and
    /// all rows are 70% of the panel width, centred.
    /// </summary>
    void drawCombatMenu(Rect rcMenus)
    {
        float w = rcMenus.width * 0.7f;
        float h = (rcMenus.height - 10) / 3 - 10;
        Texture imgMenus = (Texture)Globals.LoadResource("menus/battle/menus");
        GUI.DrawTexture(rcMenus, imgMenus);
        GUI.BeginGroup(rcMenus);

        Rect rcCast = new Rect((rcMenus.width - w) / 2, 10, w, h * 0.95f);
        drawCastCardTips(rcCast);
        if (Globals.battleAgent.selectedCard != null)
        {
            if (Globals.battleAgent.selectedTargetHero != null || 
                !Globals.battleAgent.selectedCard.NeedsAnyTarget())
            {
                // On the first turn, once a castable card and any needed target are set, the
                // tutorial finger points at the cast button.
                if(bGetAction && Globals.battleAgent.Turns <= 1)
                    NewerWizard.DrawTaskFinger(TaskName.CombatInDream, TaskTipFinger.CombatCastCard, rcCast);
            }
        }

        Rect rcAutoFight = new Rect(rcCast.x, rcCast.y + rcCast.height + 10, w, h);
        drawAutoFightButton(rcAutoFight);

        Rect rcQuitCombat = new Rect(rcAutoFight.x, rcAutoFight.y + rcAutoFight.height + 10, w, h);

        // Quit works only after the dream-combat tutorial is complete. Here the quit request goes
        // out before the hero is unlocked, the reverse of the invite screen's order.
        if (XGUI.Button(rcQuitCombat) && Globals.Me.IsTaskCompleted(TaskName.CombatInDream))
        {
            Globals.battleAgent.QuitCombat();
            Globals.battleAgent.UnlockCombatHero();
        }
        XGUI.Label(rcQuitCombat, Globals.locHelper.ToLoc("Quit"), TextAlignment.Center, Globals.MFont, Color.yellow);

        GUI.EndGroup();
    }

    /// <summary>
    /// The background fills the screen. The player's hero, cards and menu take the bottom third and
    /// the opponents the top two thirds, with the turn badge and chat button overlaid near the top
    /// corners.
    /// </summary>
    private void drawCombatUI()
    {
        Rect pr = new Rect(0, 0, Screen.width, Screen.height);
        Texture imgKuang = (Texture)Globals.LoadResource("menus/battle/battlebg");
        GUI.DrawTexture(pr, imgKuang);

        Rect rcMyHero = new Rect(10, Screen.height * 2 / 3, Screen.width - 20, Screen.height / 3);

        Rect rcOthers = new Rect(10, 0, Screen.width - 20, Screen.height * 2 / 3);

        drawMyHeroRegion(rcMyHero);
        drawOthersRegion(rcOthers, Globals.battleAgent.Others.Count);

        // The turn badge is square, with both sides taken from the screen width (7.5%).
        Rect rcTurns = new Rect(Screen.width * 0.05f, Screen.height * 0.05f, Screen.width * 0.075f, Screen.width * 0.075f);
        UI_DrawTurns(rcTurns);

        Rect rcChat = new Rect(Screen.width * 0.85f, rcTurns.y, Screen.width * 0.1f, Screen.width * 0.1f / 1.3f);
        drawChat(rcChat);

        // Clicking the enlarged selected card opens the card page. That page replaces the combat
        // view from the next pass, and closing it pops back to this screen.
        if (UI_DrawSelectedCard(Globals.battleAgent.rcSelectedCard))
        {
            stackWindow.Push(idSubWindow);
            idSubWindow = SubWindowType.CardInfo;
        }

        // The countdown appears only while the player must act and auto-fight is off.
        if (bGetAction && !Globals.battleAgent.My.AutoFight)
        {
            Rect rcTimer = new Rect(pr.width * 0.45f, rcMyHero.y - pr.height * 0.05f, pr.width * 0.1f, pr.height * 0.05f);
            Texture timerImg = (Texture)Globals.LoadResource("menus/battle/timeout");
            GUI.DrawTexture(rcTimer, timerImg);
            // The counter runs down from 30 over the seconds elapsed since the prompt and stays at 0.
            int secondsLeft = 30 - (int)DateTime.Now.Subtract(Globals.battleAgent.startTime).TotalSeconds;
            // Example: a prompt that started 12 s ago shows 18, and one from 45 s ago gives -15,
            // which is shown as 0.
            if (secondsLeft < 0)
            {
                secondsLeft = 0;
            }
            XGUI.Label(rcTimer, secondsLeft.ToString(), TextAlignment.Center, Globals.MFont + 2, Color.white);
        }

        // The popup is drawn last so it appears above the combat view.
        if (idSubWindow != SubWindowType.Combat)
        {
            OnDrawCombatPopupWindow();
        }
    }


    /// <summary>
    /// Only HeroInfo has a popup: a full-screen GUI.Window with id 201 drawn by showHeroInfo. Other
    /// non-Combat values add nothing here.
    /// </summary>
    void OnDrawCombatPopupWindow()
    {
        switch (idSubWindow)
        {
            case SubWindowType.HeroInfo:
                GUI.Window(201, new Rect(0, 0, Screen.width, Screen.height), showHeroInfo, string.Empty);
                break;
            default:
                break;
        }
    }

    void UI_DrawTurns(Rect rcPos)
    {
        Texture imgTurns = (Texture)Globals.LoadResource("menus/battle/turns");
        GUI.DrawTexture(rcPos, imgTurns);
        // The turn number goes in the lower half of the badge image.
        rcPos.y += rcPos.height / 2;
        rcPos.height = rcPos.height / 2;
        XGUI.Label(rcPos, Globals.battleAgent.Turns.ToString(), TextAlignment.Center, Globals.MFont + 2, Color.yellow);
    }

    /// <summary>
    /// Press-and-hold voice chat: pressing starts recording and releasing stops it and posts the
    /// data under a Hero whose owner id and name are both "Battle". The texture's mipmap bias is
    /// set every time the button is drawn.
    /// </summary>
    void drawChat(Rect rcPos)
    { 
        Texture imgChat = (Texture)Globals.LoadResource("menus/battle/chat");
        imgChat.mipMapBias = -0.5f;
        XGUI.PressButtonStatus status = XGUI.PressButton(rcPos, imgChat);
        if (status == XGUI.PressButtonStatus.Down)
        {
            VoiceRecorder.Record();
        }
        else if (status == XGUI.PressButtonStatus.Up)
        {
            VoiceRecorder.StopAndPostData(new Hero { ownerid = "Battle", ownerName = "Battle" });
        }
    }

    void drawMyHeroRegion(Rect rcPos)
    {
        // The portrait is 0.85 times the region height wide. The card strip starts at 70% of the
        // portrait's width, so it overlaps the portrait, and stretches almost to the menu panel on
        // the right.
        GUI.BeginGroup(rcPos);
        float h = rcPos.height;
        float w = rcPos.height * 0.85f;
        Rect rcIcon = new Rect(0, 0, w, h);
        
        Rect rcBuffs = new Rect(rcIcon.x + rcIcon.width*0.7f, rcIcon.y, rcPos.width - 2*w + rcIcon.width*0.84f, h * 0.9f);
        drawArmedSkillCards(rcBuffs, Globals.battleAgent.My.skillCards);

        // Clicking the player's own portrait makes it the target when the selected card needs a
        // target. It opens hero info only when no card is selected; a card that needs no target
        // makes the click do nothing.
        if (Globals.battleAgent.My.UI_DrawHeroCombat(rcIcon, false))
        {
            if (Globals.battleAgent.selectedCard != null)
            {
                if (Globals.battleAgent.selectedCard.NeedsAnyTarget())
                    Globals.battleAgent.selectedTargetHero = Globals.battleAgent.My;
            }
            else
            {
                stackWindow.Push(idSubWindow);
                idSubWindow = SubWindowType.HeroInfo;
                selectedHero4Info = Globals.battleAgent.My;
            }
        }

        // The menu panel has the portrait's width and 90% of the region height, aligned to the
        // bottom-right corner.
        Rect rcButtos = new Rect(rcPos.width - w, rcPos.height - h*0.9f, w, h * 0.9f);
        drawCombatMenu(rcButtos);

        GUI.EndGroup();
    }

    /// <summary>
    /// Returns true when the enlarged card is clicked. It draws only while the player must act and
    /// the selected card is one of the player's own skill cards; otherwise it draws nothing and
    /// returns false.
    /// </summary>
    bool UI_DrawSelectedCard(Rect rcPos)
    {
        bool ret = false;
        Card selectedCard = Globals.battleAgent.selectedCard;
        if (bGetAction && selectedCard != null && Globals.battleAgent.My.skillCards.Contains(selectedCard))
        {
            Texture imgSelectedCard = (Texture)Globals.LoadResource("cards/" + selectedCard.cardId);
            ret = XGUI.Button(rcPos, imgSelectedCard);

            // From the bottom up: a stars row one fifth of the card width tall, then the 20 px MP
            // line, then the 20 px CD line.
            Rect rcStars = new Rect(rcPos.x + 5, rcPos.y + rcPos.height - rcPos.width / 5 - 5, rcPos.width, rcPos.width / 5);
            XGUI.Stars(rcStars, selectedCard.levelInternal);

            Rect rcMP = new Rect(rcStars.x, rcStars.y - 20, rcPos.width, 20);
            XGUI.Label(rcMP, Globals.locHelper.ToLoc("MP") + ":" + selectedCard.cost.ToString(), TextAlignment.Left, 15, Color.white);

            Rect rcCD = new Rect(rcMP.x, rcMP.y - 20, rcMP.width, rcMP.height);
            XGUI.Label(rcCD, Globals.locHelper.ToLoc("CD") + ":" + selectedCard.cd, TextAlignment.Left, 15, Color.white);
        }

        return ret;
    }

    /// <summary>
    /// blink is shared by every usable card and persists across GUI events; it drives the green
    /// highlight flash.
    /// </summary>
    int blink = 0;
    /// <summary>
    /// Scroll position of the skill card strip, kept between passes so the strip does not snap
    /// back.
    /// </summary>
    Vector2 skillPos = new Vector2();
    void drawArmedSkillCards(Rect rcBorder, ArrayList arrSkillCards)
    {
        Texture imgBorder = (Texture)Globals.LoadResource("menus/battle/cardbg");
        GUI.DrawTexture(rcBorder, imgBorder);
        // Cards fill 81% of the border width. The base card width is 0.85 times 68% of the border
        // height; the visible slot count is rounded down, then the width is stretched so the slots
        // fill the view exactly. Example: a 400x120 border gives 69.36 px cards, 324 / 69.36 = 4
        // slots, then 81 px each.
        float gvHeight = rcBorder.height * 0.68f;
        float w = gvHeight * 0.85f;
        int cell = (int)(rcBorder.width * 0.81f / w);
        w = rcBorder.width * 0.81f / cell;

        // ArrayList.Sort takes the player's combatant as the IComparer, so card order is whatever
        // that comparer defines, and the list is re-sorted on every pass.
        arrSkillCards.Sort(Globals.battleAgent.My);

        Rect rcView = new Rect(rcBorder.x + rcBorder.width * 0.07f,
            rcBorder.y + rcBorder.height * 0.2f, rcBorder.width * 0.81f, gvHeight);

        Rect rcFinger = rcView;
        lock (arrSkillCards.SyncRoot)
        {
            // There are always at least as many slots as fit in the view, with empty boxes filling
            // the gap. More cards than slots widen the content, and the strip scrolls.
            int count = arrSkillCards.Count > cell ? arrSkillCards.Count : cell;
            Rect rcContent = new Rect(rcView.x, rcView.y, count * w, gvHeight);
            skillPos = XGUI.BeginScrollView(rcView, skillPos, rcContent);
            Rect r = new Rect(0, 0, w, gvHeight);

            // The tutorial finger targets the first attack card in sorted order, or the whole
            // strip if there is none.
            bool bFindCard = true;
            for (int i = 0; i < count; ++i)
            {
                if (i < arrSkillCards.Count)
                {
                    Card card = (Card)arrSkillCards[i];
                    if (card.combatCardType == Sydano.Common.CombatCardType.Attack && bFindCard)
                    {
                        rcFinger = r;
                        bFindCard = false;
                    }
                    Texture cardImg = (Texture)Globals.LoadResource("cards/" + card.cardId);
                    // Clicks count only while the player must act. A click selects the card if it
                    // is not already selected, its cooldown has passed (turnsOfNotUse >= cd) and
                    // its cost fits the player's magic power. Any other click, including one on
                    // the selected card, clears the selection.
                    if (XGUI.Button(r, cardImg, Globals.battleAgent.selectedCard == card) && bGetAction)
                    {
                        if (Globals.battleAgent.selectedCard != card && card.turnsOfNotUse >= card.cd && bGetAction &&
                            card.cost <= Globals.battleAgent.My.MagicPower)
                        {
                            Globals.battleAgent.selectedCard = card;
                        }
                        else
                        {
                            Globals.battleAgent.selectedCard = null;
                        }
                    }


                    Rect rcStars = new Rect(r.x + 2, r.y + r.height - r.width/5 - 5, r.width, r.width/5);
                    XGUI.Stars(rcStars, card.levelInternal);

                    // The green box flashes on usable cards. blink goes up once per usable card
                    // per GUI event and wraps at 100, and the box shows while the value is above
                    // 30, so the flash rate depends on how many cards are usable.
                    if (card.turnsOfNotUse >= card.cd && bGetAction && card.cost <= Globals.battleAgent.My.MagicPower)
                    {
                        Texture canUseBox = (Texture)Globals.LoadResource("xgui/greenbox");
                        blink++;
                        blink = blink % 100;
                        if (blink > 30)
                        {
                            GUI.DrawTexture(r, canUseBox);
                        }
                    }
                }
                else
                {
                    GUI.Box(r, string.Empty);
                }
                r.x += r.width;
            }

            // On the first turn with nothing selected, the finger points at the first attack card.
            if (Globals.battleAgent.selectedCard == null && bGetAction && Globals.battleAgent.Turns <= 1)
            {
                NewerWizard.DrawTaskFinger(TaskName.CombatInDream, TaskTipFinger.CombatSelectCard, rcFinger);
            }
            XGUI.EndScrollView();
        }
    }

    /// <summary>
    /// Draws the image at two thirds of rcPos, pushed into one corner. The horizontal half is
    /// judged from rcPos.x as given, and the vertical half from the point converted by
    /// GUIUtility.GUIToScreenPoint. An x exactly at mid-screen falls to the bottom-right case.
    /// </summary>
    void UI_DrawEmptyHero(Rect rcPos, Texture img)
    {
        GUI.BeginGroup(rcPos);
        Vector2 vec = GUIUtility.GUIToScreenPoint(new Vector2(rcPos.x, rcPos.y));
        Rect imgPos;
        if (rcPos.x < Screen.width / 2 && vec.y < Screen.height / 2)
        {
            imgPos = new Rect(0, 0, rcPos.width * 2 / 3, rcPos.height * 2 / 3);
        }
        else if (rcPos.x < Screen.width / 2 && vec.y >= Screen.height / 2)
        {
            imgPos = new Rect(0, rcPos.height / 3, rcPos.width * 2 / 3, rcPos.height * 2 / 3);
        }
        else if (rcPos.x > Screen.width / 2 && vec.y < Screen.height / 2)
        {
            imgPos = new Rect(rcPos.width / 3, 0, rcPos.width * 2 / 3, rcPos.height * 2 / 3);
        }
        else
        {
            imgPos = new Rect(rcPos.width / 3, rcPos.height / 3, rcPos.width * 2 / 3, rcPos.height * 2 / 3);
        }

        GUI.DrawTexture(imgPos, img);
        GUI.EndGroup();
    }

    void drawEnemyRegionMultipleMode(Rect rcEnemyRegion)
    {
        float h = rcEnemyRegion.height / 2;
        float w = h * 0.85f;

        // The entries are copied under the lock so drawing and click handling run without holding
        // Others' SyncRoot.
        ArrayList others = new ArrayList();
        lock (Globals.battleAgent.Others.SyncRoot)
        {
            others.AddRange(Globals.battleAgent.Others);
        }
        
        GUI.BeginGroup(rcEnemyRegion);
        ArrayList heroRect = new ArrayList();


        // The slot order is fixed as bottom-left, bottom-right, then the top slots, so the second
        // participant is drawn on the right. Bottom slots sit 0.6 of a hero height down.
        Rect rcHero0 = new Rect(0, h * 0.6f, w, h);
        heroRect.Add(rcHero0);
        Rect rcHero2 = new Rect(rcEnemyRegion.width - w, rcHero0.y, w, h);
        heroRect.Add(rcHero2);
        if (others.Count == 3)
        {
            Rect rcHero1 = new Rect((rcEnemyRegion.width - w) / 2, 0, w, h);
            heroRect.Add(rcHero1);
        }
        else if (others.Count == 4)
        {
            // With four opponents the two top slots are placed as if four heroes shared the width.
            // Example: width 780 and hero width 136 give a gap of (780 - 544) / 3 = 78.67, so the
            // top slots start at x 214.67 and 429.33.
            float spacing = (rcEnemyRegion.width - 4 * w) / 3;
            Rect rcHero1 = new Rect(rcHero0.x + rcHero0.width + spacing, 0, w, h);
            heroRect.Add(rcHero1);
            Rect rcHero3 = new Rect(rcHero1.x + rcHero1.width + spacing, 0, w, h);
            heroRect.Add(rcHero3);
        }
        else
        {
            // Counts other than 3 or 4 are logged as warnings. With two opponents, only the two
            // bottom slots are used.
            UnityEngine.Debug.Log("Unexpected Others count:" + others.Count);
            Utils.WriteLog("Unexpected Others count:" + others.Count, LogLevel.Warning);
        }

        for (int i = 0; i < others.Count; ++i)
        {
            // The copied entries are DictionaryEntry pairs whose values are the combat heroes.
            ClientCombatHero combatHero = (ClientCombatHero)((DictionaryEntry)others[i]).Value;

            Rect rcHeroPos = (Rect)heroRect[i];
            // Same click rules as the player's own portrait: pick a target for a card that needs
            // one, or open hero info when no card is selected.
            if (combatHero.UI_DrawHeroCombat(rcHeroPos, false))
            {
                if (Globals.battleAgent.selectedCard != null)
                {
                    if (Globals.battleAgent.selectedCard.NeedsAnyTarget())
                        Globals.battleAgent.selectedTargetHero = combatHero;
                }
                else
                {
                    selectedHero4Info = combatHero;
                    stackWindow.Push(idSubWindow);
                    idSubWindow = SubWindowType.HeroInfo;
                }
            }
        }

        GUI.EndGroup();
    }

    void drawEnemyRegionSingleMode(Rect rcEnemyRegion)
    {
        GUI.BeginGroup(rcEnemyRegion);

        float h = rcEnemyRegion.height;
        float w = h * 0.85f;

        // The single opponent is centred, and the caller has already halved the region height.
        Rect rcHeroPos = new Rect((rcEnemyRegion.width - w) / 2, 0, w, h);
        if (Globals.battleAgent.Enemies.Count > 0)
        {
            ClientCombatHero combatHero = (ClientCombatHero)Globals.battleAgent.Enemies[0];
            if (combatHero.UI_DrawHeroCombat(rcHeroPos, false))
            {
                if (Globals.battleAgent.selectedCard != null)
                {
                    if (Globals.battleAgent.selectedCard.NeedsAnyTarget())
                        Globals.battleAgent.selectedTargetHero = combatHero;
                }
                else
                {
                    selectedHero4Info = combatHero;
                    stackWindow.Push(idSubWindow);
                    idSubWindow = SubWindowType.HeroInfo;
                }
            }

            // On the first turn, when the selected card needs a target that has not been picked,
            // the finger points one third of the way down the enemy portrait.
            if (Globals.battleAgent.selectedCard != null &&
                Globals.battleAgent.selectedCard.NeedsAnyTarget() &&
                Globals.battleAgent.selectedTargetHero == null && Globals.battleAgent.Turns <= 1)
            {
                rcHeroPos.y += rcHeroPos.height / 3;
                NewerWizard.DrawTaskFinger(TaskName.CombatInDream, TaskTipFinger.CombatSelectHero,
                    rcHeroPos);
            }
        }

        GUI.EndGroup();
    }

    private void Update()
    {
        // Only one queued message is handled per frame, so a burst of events takes effect over
        // several frames in arrival order.
        MessageProc();
    }

    private void MessageProc()
    {
        if (Globals.battleAgent.MsgQueue == null)
            return;

        // An empty queue gives null, and the frame then does nothing.
        Message message = Globals.battleAgent.MsgQueue.GetMessage();
        if (message == null)
            return;

        try
        {
            switch (message.message)
            {
                // Combat messages are consumed without changing the screen.
                case MessageType.WM_BATTLE_COMBAT:
                    {
                    }
                    break;
                case MessageType.WM_BATTLE_GETACTION:
                    {
                        // This flag turns on card clicks, the cast button and the countdown;
                        // casting turns it off again.
                        bGetAction = true;
                    }
                    break;
                case MessageType.WM_BATTLE_AWARDHERO:
                    {
                        idSubWindow = SubWindowType.Result;
                        break;
                    }
                case MessageType.WM_BATTLE_NETWORKDISCONNECT:
                    {
                        idSubWindow = SubWindowType.NetworkError;
                        break;
                    }
                case MessageType.WM_BATTLE_INITSESSION:
                    {
                        // The combat view replaces the invite screen once the session is
                        // initialised.
                        idSubWindow = SubWindowType.Combat;
                        break;
                    }
                case MessageType.WM_BATTLE_QUITSESSION:
                    {
                        // wparam carries whether the local player quit, and lparam the combat type
                        // as an int.
                        bool isYou = (bool)message.wparam;
                        CombatType combatType = (CombatType)(int)message.lparam;
                        // Leaving a non-PvP fight yourself shows the run-away penalty screen; a
                        // quit by someone else, or any quit in Compete or AttackHero, shows the
                        // neutral quit-session screen instead.
                        if (isYou && 
                            combatType != CombatType.Compete && combatType != CombatType.AttackHero)
                        {
                            idSubWindow = SubWindowType.RunAway;
                        }
                        else
                        {
                            idSubWindow = SubWindowType.QuitSession;
                        }
                        break;
                    }
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception while handling a message is logged rather than thrown out of Update.
            // The message has already been taken from the queue, so it is not retried.
            Utils.WriteLog("An error occurs in HandleMessage:" + ex, LogLevel.Error);
        }
    }
}
