/*
 * Extends the shared combat hero with what the client needs to show it: lazily loaded portrait and
 * bar textures, card or icon portraits with rank stars, two detail panels chosen by owner, and the
 * in-battle tile with HP and MP bars, status overlays and role badges. The drawing methods use
 * Unity's immediate-mode GUI and the XGUI helpers, so they must run during a GUI pass, and they
 * keep every BeginGroup paired with an EndGroup. UI_DrawHeroCombat stores the portrait's screen
 * rectangle in rcHeroImage. The combat overrides read it back through HeroRegion to anchor card
 * and command-result animations, and then call the base class so the shared combat logic still
 * runs. drawCards and UI_DrawHeroStatus read their collections while holding each collection's
 * SyncRoot lock.
 */
using System;
using System.Collections;
using UnityEngine;
using Sydano.Common;


namespace Sydano.Common.Client
{

    /// <summary>
    /// Adds drawing and animation to CombatHero; each override starts its animation and calls the
    /// base implementation, so game rules are not changed here.
    /// </summary>
    public class ClientCombatHero : CombatHero
    {

        /// <summary>
        /// Class-wide constant of 5; getHeroImageRcByRectPos declares its own local offset of 20,
        /// which hides this one inside that method.
        /// </summary>
        private const int offset = 5;

        /// <summary>
        /// Set only by the constructor that takes a Hero; both detail panels use it to choose
        /// between the account summary and the stats layout.
        /// </summary>
        private bool bPlayer;		// player的hero还是NPC的hero
        /// <summary>
        /// Texture caches that start null and are filled on first read by the imgHero, imgHP and
        /// imgMP properties.
        /// </summary>
        private Texture imghero;
        private Texture imghp;
        private Texture imgmp;
        /// <summary>
        /// Copied from the Hero at construction; the constructor taking a CombatHero leaves it at
        /// 0, and only the own-hero detail panel shows it.
        /// </summary>
        private int food;
        /// <summary>
        /// Screen-space rectangle of the portrait from the latest non-waiting UI_DrawHeroCombat
        /// call; until that call runs it keeps its default value, and HeroRegion exposes it to the
        /// animation code.
        /// </summary>
        private Rect rcHeroImage;

        /// <summary>
        /// The base constructor receives the Hero, and then this constructor copies its bPlayer
        /// flag and food into this class's own fields.
        /// </summary>
        public ClientCombatHero(Hero h)
            : base(h)
        {
            bPlayer = h.bPlayer;
            food = h.food;
        }

        /// <summary>
        /// Rebuilds from another CombatHero by passing its ToString() text to the base constructor,
        /// then copies mapid, xpos and ypos directly. bPlayer and food are not set here, so a hero
        /// built this way counts as non-player and shows food 0.
        /// </summary>
        public ClientCombatHero(CombatHero h)
            : base(h.ToString())
        {
            mapid = h.mapid;
            xpos = h.xpos;
            ypos = h.ypos;
        }

        // Properities.
        public bool IsPlayer
        {
            // Returns the same flag the detail panels test to decide between the account layout
            // and the attribute layout.
            get { return bPlayer; }
        }

        private Texture imgHero
        {
            get
            {
                // Loads the picture named by picurl on first read and keeps it. If the load
                // returns null, the null test fails again on the next read, so the load is
                // retried.
                if (imghero == null)
                {
                    imghero = (Texture)Globals.LoadResource(picurl);
                }
                return imghero;
            }
        }

        private Texture imgHP
        {
            get
            {
                // Same lazy load for the shared HP fill texture, which drawXP uses for HP bars and
                // for the main hero's troop bar.
                if (imghp == null)
                {
                    imghp = (Texture)Globals.LoadResource("menus/hp");
                }
                return imghp;
            }
        }

        private Texture imgMP
        {
            get
            {
                // Same lazy load for the MP fill texture used by the MP bars.
                if (imgmp == null)
                {
                    imgmp = (Texture)Globals.LoadResource("menus/mp");
                }
                return imgmp;
            }
        }

        public int Exp4NextLevel
        {
            // Computed on every read from Hero.Level2Exp for Level + 1; the Exp bars in both
            // detail panels use it as their maximum.
            get { return Hero.Level2Exp(Level + 1); }
        }

        /// <summary>
        /// Returns a rectangle two thirds the size of rcPos, placed by the screen position of
        /// rcPos's top-left corner. In the upper half of the screen it sits at the origin.
        /// Otherwise it moves down by a third of the height minus 20, so a 60x90 rcPos in the lower
        /// half gives (0, 10, 40, 60).
        /// </summary>
        Rect getHeroImageRcByRectPos(Rect rcPos)
        {
            int offset = 20;
            // GUIToScreenPoint adds the current GUI group offset, so the upper-half test uses the
            // real screen position and not the group-relative one.
            Vector2 v = GUIUtility.GUIToScreenPoint(new Vector2(rcPos.x, rcPos.y));

            if (v.y < Screen.height / 2)
            {
                return new Rect(0, 0, rcPos.width * 2 / 3, rcPos.height * 2 / 3);
            }
            else
            {
                return new Rect(0, rcPos.height / 3 - offset, rcPos.width * 2 / 3, rcPos.height * 2 / 3);
            }
        }

        // Override functions.
        protected override void ApplyCommandResult(CommandResult cr)
        {
            // Exp and Speed results get no popup, and every other field is animated over
            // HeroRegion. The base call comes after, so the animation starts before the result
            // changes the hero's state.
            switch (cr.commandField)
            {
                case CommandField.Exp:
                case CommandField.Speed:
                    break;
                default:
                    AnimationHelper.ShowCommandResult(cr, HeroRegion);
                    break;
            }

            base.ApplyCommandResult(cr);
        }

        // Override functions.
        protected override bool HeroCastCard(Card c)
        {
            // The base class decides whether the cast succeeds. Only a true result starts the cast
            // animation, which runs between the portrait and the card rectangle that the battle
            // agent recorded as selected.
            bool ret = base.HeroCastCard(c);
            if (ret)
            {
                // HeroRegion holds the rectangle saved by the latest combat-tile draw, so the
                // animation starts wherever the portrait was last drawn.
                Rect rcHero = HeroRegion;
                Rect rcCard = Globals.battleAgent.rcSelectedCard;

                AnimationHelper.HeroCastCard(c, rcHero, rcCard);
            }
            return ret;
        }

        protected override void ExecuteCommandOnTargets(Card c, Command cmd, ArrayList al, ArrayList all)
        {




            // The card animation is started for the al targets before the base call executes the
            // command on them; the all list is passed only to the base.
            Rect rcCard = Globals.battleAgent.rcSelectedCard;
            AnimationHelper.CardExecuteOnTarget(c, rcCard, cmd.effect, al);

            base.ExecuteCommandOnTargets(c, cmd, al, all);
        }

        public bool UI_DrawHeroSimple(Rect rcPos)
        {

            // Card-art form: the same as the two-argument overload with bCard set to true.
            return UI_DrawHeroSimple(rcPos, true);


        }
        /// <summary>
        /// Draws the portrait as an XGUI button, overlays Rank stars on its lower band, and returns
        /// the button's result.
        /// </summary>
        public bool UI_DrawHeroSimple(Rect rcPos, bool bCard)
        {

            Texture img;
            // Heroes, and monsters with a positive Id, pick card or icon art by bCard. Every other
            // type, and monsters with Id 0 or below, always use picurl and ignore bCard.
            if (chType == CombatHeroType.Hero || (chType == CombatHeroType.Monster && Id > 0))
            {
                if (bCard)
                {

                    img = (Texture)Globals.LoadResource(cardPic);


                }
                else
                {
                    img = (Texture)Globals.LoadResource(iconPic);
                }
            }
            else
            {
                img = (Texture)Globals.LoadResource(picurl);
            }
            bool ret = XGUI.Button(rcPos, img);

            // Stars fill the band from 80% to 95% of the height, inset 10% on each side; a 100x100
            // rect at (0,0) gives (10, 80, 80, 15).
            Rect rcStars = new Rect(rcPos.x + rcPos.width * 0.1f, rcPos.y + rcPos.height * 0.8f, rcPos.width * 0.8f, rcPos.height * 0.15f);
            XGUI.Stars(rcStars, Rank);
            return ret;
        }



        /// <summary>
        /// Static form for a plain Hero: it always picks cardPic or iconPic by bCard with no type
        /// check, and returns the button result.
        /// </summary>
        public static bool UI_DrawHeroSimple(Hero h, Rect rcPos, bool bCard)
        {

            Texture img;

            if (bCard)
            {
                img = (Texture)Globals.LoadResource(h.cardPic);
            }
            else
            {
                img = (Texture)Globals.LoadResource(h.iconPic);
            }

            bool ret = XGUI.Button(rcPos, img);

            // The star row is 10 narrower than the rect and a fifth of that width tall, starting
            // 8% in; a 100x100 rect at (0,0) gives (8, 80, 90, 18).
            float width = rcPos.width - 10;
            float height = width / 5;
            Rect rcStars = new Rect(rcPos.x + rcPos.width * 0.08f, rcPos.y + rcPos.height * 0.8f, width, height);
            XGUI.Stars(rcStars, h.rank);
            return ret;
        }

        /// <summary>
        /// Lays the skill cards out as a right-aligned row inside rcDesc, each card as wide as the
        /// row height divided by 1.2. Card i ends width*i left of the right edge, less 5. With
        /// rcDesc (0, 0, 300, 60) the cards are 50 wide and start at x 245, 195, 145 and so on.
        /// Nothing limits the count, so a long list extends past the left edge.
        /// </summary>
        void drawCards(Rect rcDesc)
        {
            float height = rcDesc.height;
            float width = height / 1.2f;
            // Holds SyncRoot during the loop, so code that locks the same object cannot change the
            // list while the cards are being read.
            lock (skillCards.SyncRoot)
            {

                for (int i = 0; i < skillCards.Count; i++)
                {
                    Card c = (Card)skillCards[i];

                    Rect rc = new Rect(rcDesc.x + rcDesc.width - width * (i + 1) - 5, rcDesc.y, width, height);
                    CardOnSale.drawCardSimple(c, rc, false);

                }
            }
        }

        // 相同的都放前面
        int UI_DrawOtherHeroDetails(Rect rcPos)
        {

            // While the group is open, every rect below is relative to rcPos's top-left corner.
            GUI.BeginGroup(rcPos);

            // Sizes come from the panel height: the portrait box is a quarter of it, 90% as wide,
            // and a text line is a third of the box. A 400-tall panel gives a box 100 tall and 90
            // wide, with lines about 33 high.
            float height = rcPos.height * 0.25f;
            float width = height * 0.9f;
            float lineH = height * 0.33f;
            Rect rcHero = new Rect(5, 5, width, height);
            XGUI.Border1(rcHero);

            // The portrait is inset 5 on each side inside the bordered box, and its click result
            // is ignored here.
            UI_DrawHeroSimple(new Rect(rcHero.x + 5, rcHero.y + 5, rcHero.width - 10, rcHero.height - 10));

            Rect rcName = new Rect(rcHero.x + rcHero.width + 5, rcHero.y, rcPos.width - width - 15, lineH);
            XGUI.Label(rcName, name, TextAlignment.Left, Globals.MFont, Color.black);
            Texture timg = (Texture)Globals.LoadResource("menus/txtbg1");
            Color valueColor = new Color(0, 0.5f, 0, 1);
            // Player heroes get an account summary with a main hero section; all others get their
            // own bars and an attribute grid.
            if (bPlayer)
            {
                Rect rcNameValue = new Rect(rcName.x, rcName.y + rcName.height, rcName.width, rcName.height);
                // raceId is cast to HeroRace, and the enum name is used as the localization key.
                string camp = Globals.locHelper.ToLoc(((HeroRace)raceId).ToString());
                XGUI.Label(rcNameValue, Globals.locHelper.ToLoc("Camp") + " : " + camp, TextAlignment.Left, Globals.MFont, Color.black);
                Rect rcNobility = new Rect(rcName.x, rcNameValue.y + rcNameValue.height, rcName.width, rcName.height);
                // The nobility text is looked up with the key "Nobility" joined to
                // Globals.Me.nobility.
                string nobility = Globals.locHelper.ToLoc("Nobility") + " : " + Globals.locHelper.ToLoc("Nobility" + Globals.Me.nobility);
                XGUI.Label(rcNobility, nobility, TextAlignment.Left, Globals.MFont, Color.black);

                Rect rcline = new Rect(rcHero.x, rcNobility.y + rcNobility.height + 5, rcPos.width - 10, 2);
                XGUI.Line(rcline);

                // The menus/txtbg1 strip bands the table. Each later change to rcBg.y moves it
                // under the next banded row, so alternate rows get a background.
                Rect rcBg = new Rect(rcline.x, rcline.y + rcline.height, rcline.width, Screen.height * 0.05f);
                GUI.DrawTexture(rcBg, timg);

                // Each row holds two label and value pairs. Labels take 20% of the panel width and
                // values 25%, and the same rect moves right by the label width to draw the value,
                // so a full row covers 90% of the width after the 5-pixel inset.
                Rect rcRoyalty = new Rect(rcHero.x + 5, rcline.y + rcline.height, rcPos.width * 0.2f, Screen.height * 0.05f);
                XGUI.Label(rcRoyalty, Globals.locHelper.ToLoc("Royalty") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcRoyalty.x += rcRoyalty.width;
                rcRoyalty.width = rcPos.width * 0.25f;
                XGUI.Label(rcRoyalty, Globals.Me.royalScore.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                // The second pair starts where the first value ends, at 45% of the width plus the
                // inset.
                Rect rcAchieveScore = new Rect(rcRoyalty.x + rcRoyalty.width, rcRoyalty.y, rcPos.width * 0.2f, rcRoyalty.height);
                XGUI.Label(rcAchieveScore, Globals.locHelper.ToLoc("AchieveScore") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcAchieveScore.x += rcAchieveScore.width;
                rcAchieveScore.width = rcPos.width * 0.25f;
                XGUI.Label(rcAchieveScore, Globals.Me.achieveScore.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                // Section titles use MFont in blue on a row 6.25% of the screen height, with a
                // line under them.
                Rect rcPower = new Rect(rcHero.x + 5, rcRoyalty.y + rcRoyalty.height, rcPos.width - 10, Screen.height * 0.0625f);
                XGUI.Label(rcPower, Globals.locHelper.ToLoc("Power"), TextAlignment.Left, Globals.MFont, Color.blue);

                rcline.y = rcPower.y + rcPower.height;
                XGUI.Line(rcline);

                Rect rcJudianLable = new Rect(rcHero.x + 5, rcline.y + rcline.height, rcPos.width * 0.2f, rcAchieveScore.height);
                XGUI.Label(rcJudianLable, Globals.locHelper.ToLoc("Judian") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcJudianLable.x += rcJudianLable.width;
                rcJudianLable.width = rcPos.width * 0.25f;
                XGUI.Label(rcJudianLable, Globals.Me.AllResources.judian.ToString(), TextAlignment.Left, Globals.SFont, valueColor);


                Rect rcCity = new Rect(rcJudianLable.x + rcJudianLable.width, rcJudianLable.y, rcPos.width * 0.2f, rcJudianLable.height);
                XGUI.Label(rcCity, Globals.locHelper.ToLoc("City") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcCity.x += rcCity.width;
                rcCity.width = rcPos.width * 0.25f;
                XGUI.Label(rcCity, Globals.Me.hashCities.Count.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                rcBg.y = rcJudianLable.y + rcJudianLable.height;
                GUI.DrawTexture(rcBg, timg);

                Rect rcHeroLabel = new Rect(rcHero.x + 5, rcJudianLable.y + rcJudianLable.height, rcPos.width * 0.2f, rcJudianLable.height);
                XGUI.Label(rcHeroLabel, Globals.locHelper.ToLoc("Hero") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcHeroLabel.x += rcHeroLabel.width;
                rcHeroLabel.width = rcPos.width * 0.25f;
                // Shown as hashHeros.Count minus one, so a single entry reads 0.
                XGUI.Label(rcHeroLabel, (Globals.Me.hashHeros.Count - 1).ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcWoodKuang = new Rect(rcHero.x + 5, rcHeroLabel.y + rcHeroLabel.height, rcPos.width * 0.2f, rcJudianLable.height);
                XGUI.Label(rcWoodKuang, Globals.locHelper.ToLoc("woodKuang") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcWoodKuang.x += rcWoodKuang.width;
                rcWoodKuang.width = rcPos.width * 0.25f;
                XGUI.Label(rcWoodKuang, Globals.Me.AllResources.woodKuang.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcStoneKuang = new Rect(rcWoodKuang.x + rcWoodKuang.width, rcWoodKuang.y, rcPos.width * 0.2f, rcWoodKuang.height);
                XGUI.Label(rcStoneKuang, Globals.locHelper.ToLoc("stoneKuang") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcStoneKuang.x += rcStoneKuang.width;
                rcStoneKuang.width = rcPos.width * 0.25f;
                XGUI.Label(rcStoneKuang, Globals.Me.AllResources.stoneKuang.ToString(), TextAlignment.Left, Globals.SFont, valueColor);
                rcBg.y = rcWoodKuang.y + rcWoodKuang.height;
                GUI.DrawTexture(rcBg, timg);
                Rect rcIronKuang = new Rect(rcHero.x + 5, rcWoodKuang.y + rcWoodKuang.height, rcPos.width * 0.2f, rcWoodKuang.height);
                XGUI.Label(rcIronKuang, Globals.locHelper.ToLoc("ironKuang") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcIronKuang.x += rcIronKuang.width;
                rcIronKuang.width = rcPos.width * 0.25f;
                XGUI.Label(rcIronKuang, Globals.Me.AllResources.ironKuang.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcCrystalKuang = new Rect(rcIronKuang.x + rcIronKuang.width, rcIronKuang.y, rcPos.width * 0.2f, rcWoodKuang.height);
                XGUI.Label(rcCrystalKuang, Globals.locHelper.ToLoc("crystalKuang") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcCrystalKuang.x += rcCrystalKuang.width;
                rcCrystalKuang.width = rcPos.width * 0.25f;
                XGUI.Label(rcCrystalKuang, Globals.Me.AllResources.crystallKuang.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                // Main hero section: a title, a line, then a square box a tenth of the screen
                // height, with the name and troop bar to its right and a Change button further
                // right.
                Rect rcMainDetails = new Rect(rcPower.x, rcIronKuang.y + rcWoodKuang.height, rcPower.width, rcPower.height);
                XGUI.Label(rcMainDetails, Globals.locHelper.ToLoc("MainHero"), TextAlignment.Left, Globals.MFont, Color.blue);
                rcline.y = rcMainDetails.y + rcMainDetails.height;
                XGUI.Line(rcline);

                Rect rcMainHero = new Rect(rcHero.x + 5, rcline.y + rcline.height, Screen.height * 0.1f, Screen.height * 0.1f);
                Texture himg = (Texture)Globals.LoadResource("menus/city/herobox");
                GUI.DrawTexture(rcMainHero, himg);


                Rect rcMainHeroName = new Rect(rcMainHero.x + rcMainHero.width, rcMainHero.y, rcPos.width * 0.3f, rcMainHero.height / 2);

                Rect rcMainXP = new Rect(rcMainHeroName.x + 5, rcMainHeroName.y + rcMainHeroName.height, rcMainHeroName.width, rcMainHeroName.height - 5);

                // With a main hero set, its icon is drawn as a button. A click returns 2 at once,
                // so the name and troop bar are not drawn in that frame.
                if (Globals.Me.MainHero != null)
                {
                    if (UI_DrawHeroSimple(Globals.Me.MainHero, new Rect(rcMainHero.x + 5, rcMainHero.y + 5, rcMainHero.width - 10, rcMainHero.height - 10), false))
                    {
                        GUI.EndGroup();
                        return 2;
                    }
                    XGUI.Label(rcMainHeroName, Globals.Me.MainHero.name, TextAlignment.Center, Globals.SFont, Color.black);

                    // Shows the main hero's Troop.num against its maxTroopNum, using the HP fill
                    // texture.
                    drawXP(rcMainXP, Globals.Me.MainHero.Troop.num, Globals.Me.MainHero.maxTroopNum, imgHP);
                }
                else
                {
                    XGUI.Label(rcMainHeroName, Globals.locHelper.ToLoc("None"), TextAlignment.Center, Globals.SFont, Color.black);
                    // Without a main hero the bar shows 0 against this hero's MaxHP, which drawXP
                    // draws with no fill.
                    drawXP(rcMainXP, 0, MaxHP, imgHP);
                }

                // The button is 35% of the panel width starting at 60%, and 70% of the box height,
                // centred on it vertically. Pressing it ends the group and returns 1.
                Rect rcMainChange = new Rect(rcPos.width * 0.6f, rcMainHero.y + rcMainHero.height * 0.15f, rcPos.width * 0.35f, rcMainHero.height * 0.7f);

                if (XGUI.DefaultButton2(rcMainChange, Globals.locHelper.ToLoc("Change")))
                {
                    GUI.EndGroup();
                    return 1;
                }

            }
            else
            {
                // Level and troop go on the lines under the name. The troop line shows troop.name
                // only when troop.num is above zero, and the localized "None" otherwise.
                Rect rcLV = new Rect(rcName.x, rcName.y + rcName.height, rcName.width, rcName.height);
                XGUI.Label(rcLV, Globals.locHelper.ToLoc("Level") + " : " + Level, TextAlignment.Left, Globals.MFont, Color.black);

                Rect rcTroop = new Rect(rcLV.x, rcLV.y + rcLV.height, rcName.width, rcName.height);
                if (troop.num > 0)
                {
                    XGUI.Label(rcTroop, Globals.locHelper.ToLoc("Troop") + ":  " + troop.name, TextAlignment.Left, Globals.MFont, Color.black);
                }
                else
                {
                    XGUI.Label(rcTroop, Globals.locHelper.ToLoc("Troop") + ":  " + Globals.locHelper.ToLoc("None"), TextAlignment.Left, Globals.MFont, Color.black);
                }


                // 两column
                // column 1

                lineH = Screen.height * 0.05f;
                // lineH was reset to 5% of the screen height, so the bar rows scale with the
                // screen and not with the panel. The HP label is 1.5 lines wide, and its bar takes
                // half of the remaining width minus that label; the MP pair repeats this to the
                // right.
                Rect rcHP = new Rect(rcHero.x, rcHero.y + rcHero.height + 2, lineH * 1.5f, lineH);
                XGUI.Label(rcHP, "HP", TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcHPValue = new Rect(rcHP.x + rcHP.width, rcHP.y + 5, (rcPos.width - 15) * 0.5f - 1.5f * lineH, lineH - 5);
                // The HP bar measures troop.num against MaxHP.
                drawXP(rcHPValue, troop.num, MaxHP, imgHP);
                Rect rcMP = new Rect(rcHPValue.x + rcHPValue.width + 5, rcHP.y, lineH, lineH);
                XGUI.Label(rcMP, "MP", TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcMPValue = new Rect(rcMP.x + rcMP.width, rcHPValue.y, rcHPValue.width, rcHPValue.height);
                // MaxMagicPower is passed as both the value and the maximum, so this bar always
                // draws full.
                drawXP(rcMPValue, MaxMagicPower, MaxMagicPower, imgMP);

                Rect rcEXP = new Rect(rcHP.x, rcHP.y + rcHP.height, rcHP.width, rcHP.height);
                XGUI.Label(rcEXP, Globals.locHelper.ToLoc("Exp"), TextAlignment.Left, Globals.SFont, Color.black);
                // The Exp bar spans nearly the whole panel, from Exp toward Exp4NextLevel; drawXP
                // stops the fill at full once Exp passes that threshold.
                Rect rcEXPValue = new Rect(rcEXP.x + rcEXP.width, rcEXP.y + 5, rcPos.width - rcEXP.width - 10 - lineH * 0.5f, rcHPValue.height);
                Texture expimg = (Texture)Globals.LoadResource("menus/exp");
                drawXP(rcEXPValue, Exp, Exp4NextLevel, expimg);



                // Attribute table: a header, a line, then a four-column grid of quarter-width
                // cells, with a band under alternate rows.
                Rect rcAttrLabel = new Rect(rcHero.x, rcEXPValue.y + rcEXPValue.height + 5, rcPos.width - 10, lineH);
                XGUI.Label(rcAttrLabel, Globals.locHelper.ToLoc("Attribute"), TextAlignment.Left, Globals.MFont, Color.black);
                Rect rcline = new Rect(rcAttrLabel.x, rcAttrLabel.y + rcAttrLabel.height, rcAttrLabel.width, 2);
                XGUI.Line(rcline);

                Rect rcBg = new Rect(rcline.x, rcline.y + rcline.height, rcline.width, rcEXP.height);
                GUI.DrawTexture(rcBg, timg);

                Rect rcStrLabel = new Rect(rcline.x, rcline.y + rcline.height, rcPos.width * 0.25f, rcEXP.height);
                XGUI.Label(rcStrLabel, Globals.locHelper.ToLoc("Strength"), TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcStrValue = new Rect(rcStrLabel.x + rcStrLabel.width, rcStrLabel.y, rcStrLabel.width, rcStrLabel.height);
                XGUI.Label(rcStrValue, Strength.ToString(), TextAlignment.Left, Globals.SFont, valueColor);
                Rect rcIntLabel = new Rect(rcStrValue.x + rcStrValue.width, rcStrLabel.y, rcStrLabel.width, rcStrLabel.height);
                XGUI.Label(rcIntLabel, Globals.locHelper.ToLoc("Intelligence"), TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcIntValue = new Rect(rcIntLabel.x + rcIntLabel.width, rcIntLabel.y, rcStrValue.width, rcStrValue.height);
                XGUI.Label(rcIntValue, Intelligence.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcAgileLabel = new Rect(rcStrLabel.x, rcStrLabel.y + rcStrLabel.height, rcIntLabel.width, rcIntLabel.height);
                XGUI.Label(rcAgileLabel, Globals.locHelper.ToLoc("Agile"), TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcAgileValue = new Rect(rcAgileLabel.x + rcAgileLabel.width, rcAgileLabel.y, rcIntValue.width, rcIntValue.height);
                XGUI.Label(rcAgileValue, Agile.ToString(), TextAlignment.Left, Globals.SFont, valueColor);
                Rect rcLuckLabel = new Rect(rcIntLabel.x, rcIntLabel.y + rcIntLabel.height, rcIntLabel.width, rcIntLabel.height);
                XGUI.Label(rcLuckLabel, Globals.locHelper.ToLoc("Luck"), TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcLuckValue = new Rect(rcLuckLabel.x + rcLuckLabel.width, rcLuckLabel.y, rcIntValue.width, rcIntValue.height);
                XGUI.Label(rcLuckValue, Luck.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                rcBg.y = rcLuckValue.y + rcLuckValue.height;
                GUI.DrawTexture(rcBg, timg);

                lineH *= 0.8f;
                int font = Globals.SFont;

                // rcPAttLabel works as a moving cursor. It steps right by its width for each cell,
                // and after four cells it returns to the left column and moves down one row. Both
                // widths it takes come from quarter-width cells, so every cell is a quarter of the
                // panel wide.
                Rect rcPAttLabel = new Rect(rcAgileLabel.x, rcAgileLabel.y + rcAgileLabel.height, rcAgileValue.width, rcAgileLabel.height);
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("PhysicalAttack") + ":", TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, PhysicalAttack.ToString(), TextAlignment.Left, font, valueColor);

                rcPAttLabel.x += rcPAttLabel.width;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("PhysicalDefend"), TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, PhysicalDefend.ToString(), TextAlignment.Left, font, valueColor);

                rcPAttLabel.x = rcAgileLabel.x;
                rcPAttLabel.y += rcPAttLabel.height;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("MagicAttack") + ":", TextAlignment.Left, font, Color.black);


                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, MagicAttack.ToString(), TextAlignment.Left, font, valueColor);

                rcPAttLabel.x += rcPAttLabel.width;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("MagicDefend") + ":", TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, MagicDefend.ToString(), TextAlignment.Left, font, valueColor);

                rcBg.y = rcPAttLabel.y + rcPAttLabel.height;
                GUI.DrawTexture(rcBg, timg);

                rcPAttLabel.x = rcAgileLabel.x;
                rcPAttLabel.y += rcPAttLabel.height;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("Speed") + ":", TextAlignment.Left, font, Color.black);


                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, Speed.ToString(), TextAlignment.Left, font, valueColor);

                rcPAttLabel.x += rcPAttLabel.width;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("HitMissRate") + ":", TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                // Rates are multiplied by 100 and given a percent sign, so a fractional rate of
                // 0.25 reads as 25%.
                XGUI.Label(rcPAttLabel, HitMissRate * 100 + "%", TextAlignment.Left, font, valueColor);

                rcPAttLabel.x = rcAgileLabel.x;
                rcPAttLabel.y += rcPAttLabel.height;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("StrongHitRate") + ":", TextAlignment.Left, font, Color.black);


                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, StrongHitRate * 100 + "%", TextAlignment.Left, font, valueColor);

                rcPAttLabel.x += rcPAttLabel.width;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("ExtraBenefitRate") + ":", TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, ExtraBenefitRate * 100 + "%", TextAlignment.Left, font, valueColor);

            }





            // Reached only when no button was clicked in this frame.
            GUI.EndGroup();
            return 0;
        }

        /// <summary>
        /// Detail panel for a hero owned by the local user, built like UI_DrawOtherHeroDetails with
        /// some differences. The player view shows Globals.Me's level and royalty progress and has
        /// no main hero section. The hero view adds food and the skill card row. The portrait click
        /// is ignored, so the method always returns 0.
        /// </summary>
        int UI_DrawMyHeroDetails(Rect rcPos)
        {

            GUI.BeginGroup(rcPos);

            float height = rcPos.height * 0.25f;
            float width = height * 0.9f;
            float lineH = height * 0.33f;
            Rect rcHero = new Rect(5, 5, width, height);
            XGUI.Border1(rcHero);

            UI_DrawHeroSimple(new Rect(rcHero.x + 5, rcHero.y + 5, rcHero.width - 10, rcHero.height - 10));

            Rect rcName = new Rect(rcHero.x + rcHero.width + 5, rcHero.y, rcPos.width - width - 15, lineH);
            XGUI.Label(rcName, name, TextAlignment.Left, Globals.MFont, Color.black);
            Texture timg = (Texture)Globals.LoadResource("menus/txtbg1");
            Color valueColor = new Color(0, 0.5f, 0, 1);
            if (bPlayer)
            {
                Rect rcNameValue = new Rect(rcName.x, rcName.y + rcName.height, rcName.width, rcName.height);
                string camp = Globals.locHelper.ToLoc(((HeroRace)raceId).ToString());
                XGUI.Label(rcNameValue, Globals.locHelper.ToLoc("Camp") + " : " + camp, TextAlignment.Left, Globals.MFont, Color.black);
                Rect rcNobility = new Rect(rcName.x, rcNameValue.y + rcNameValue.height, rcName.width, rcName.height);
                string nobility = Globals.locHelper.ToLoc("Nobility") + " : " + Globals.locHelper.ToLoc("Nobility" + Globals.Me.nobility);
                XGUI.Label(rcNobility, nobility, TextAlignment.Left, Globals.MFont, Color.black);

                Rect rcline = new Rect(rcHero.x, rcNobility.y + rcNobility.height + 5, rcPos.width - 10, 2);
                XGUI.Line(rcline);

                Rect rcBg = new Rect(rcline.x, rcline.y + rcline.height, rcline.width, Screen.height * 0.05f);
                GUI.DrawTexture(rcBg, timg);

                // Level row: Globals.Me.Level on the left, paired with royalty progress on the
                // right.
                Rect rcLV = new Rect(rcHero.x + 5, rcline.y + rcline.height, rcPos.width * 0.2f, Screen.height * 0.05f);
                XGUI.Label(rcLV, Globals.locHelper.ToLoc("Level") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcLV.x += rcLV.width;
                rcLV.width = rcPos.width * 0.25f;
                XGUI.Label(rcLV, Globals.Me.Level.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcRoyalty = new Rect(rcLV.x + rcLV.width, rcLV.y, rcPos.width * 0.2f, rcLV.height);
                XGUI.Label(rcRoyalty, Globals.locHelper.ToLoc("Royalty") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcRoyalty.x += rcRoyalty.width;
                rcRoyalty.width = rcPos.width * 0.25f;
                // Royalty is shown against Exp4NextLevel as "current/needed".
                XGUI.Label(rcRoyalty, Globals.Me.royalScore + "/" + Globals.Me.Exp4NextLevel, TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcPower = new Rect(rcHero.x + 5, rcLV.y + rcLV.height, rcPos.width - 10, Screen.height * 0.0625f);
                XGUI.Label(rcPower, Globals.locHelper.ToLoc("Power"), TextAlignment.Left, Globals.MFont, Color.blue);

                rcline.y = rcPower.y + rcPower.height;
                XGUI.Line(rcline);

                Rect rcJudianLable = new Rect(rcHero.x + 5, rcline.y + rcline.height, rcPos.width * 0.2f, rcRoyalty.height);
                XGUI.Label(rcJudianLable, Globals.locHelper.ToLoc("Judian") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcJudianLable.x += rcJudianLable.width;
                rcJudianLable.width = rcPos.width * 0.25f;
                XGUI.Label(rcJudianLable, Globals.Me.AllResources.judian.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcCity = new Rect(rcJudianLable.x + rcJudianLable.width, rcJudianLable.y, rcPos.width * 0.2f, rcJudianLable.height);
                XGUI.Label(rcCity, Globals.locHelper.ToLoc("City") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcCity.x += rcCity.width;
                rcCity.width = rcPos.width * 0.25f;
                XGUI.Label(rcCity, Globals.Me.hashCities.Count.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                rcBg.y = rcJudianLable.y + rcJudianLable.height;
                GUI.DrawTexture(rcBg, timg);

                Rect rcHeroLabel = new Rect(rcHero.x + 5, rcJudianLable.y + rcJudianLable.height, rcPos.width * 0.2f, rcJudianLable.height);
                XGUI.Label(rcHeroLabel, Globals.locHelper.ToLoc("Hero") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcHeroLabel.x += rcHeroLabel.width;
                rcHeroLabel.width = rcPos.width * 0.25f;
                XGUI.Label(rcHeroLabel, (Globals.Me.hashHeros.Count - 1).ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcWoodKuang = new Rect(rcHero.x + 5, rcHeroLabel.y + rcHeroLabel.height, rcPos.width * 0.2f, rcJudianLable.height);
                XGUI.Label(rcWoodKuang, Globals.locHelper.ToLoc("woodKuang") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcWoodKuang.x += rcWoodKuang.width;
                rcWoodKuang.width = rcPos.width * 0.25f;
                XGUI.Label(rcWoodKuang, Globals.Me.AllResources.woodKuang.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcStoneKuang = new Rect(rcWoodKuang.x + rcWoodKuang.width, rcWoodKuang.y, rcPos.width * 0.2f, rcWoodKuang.height);
                XGUI.Label(rcStoneKuang, Globals.locHelper.ToLoc("stoneKuang") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcStoneKuang.x += rcStoneKuang.width;
                rcStoneKuang.width = rcPos.width * 0.25f;
                XGUI.Label(rcStoneKuang, Globals.Me.AllResources.stoneKuang.ToString(), TextAlignment.Left, Globals.SFont, valueColor);
                rcBg.y = rcWoodKuang.y + rcWoodKuang.height;
                GUI.DrawTexture(rcBg, timg);
                Rect rcIronKuang = new Rect(rcHero.x + 5, rcWoodKuang.y + rcWoodKuang.height, rcPos.width * 0.2f, rcWoodKuang.height);
                XGUI.Label(rcIronKuang, Globals.locHelper.ToLoc("ironKuang") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcIronKuang.x += rcIronKuang.width;
                rcIronKuang.width = rcPos.width * 0.25f;
                XGUI.Label(rcIronKuang, Globals.Me.AllResources.ironKuang.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcCrystalKuang = new Rect(rcIronKuang.x + rcIronKuang.width, rcIronKuang.y, rcPos.width * 0.2f, rcWoodKuang.height);
                XGUI.Label(rcCrystalKuang, Globals.locHelper.ToLoc("crystalKuang") + " : ", TextAlignment.Left, Globals.SFont, Color.black);
                rcCrystalKuang.x += rcCrystalKuang.width;
                rcCrystalKuang.width = rcPos.width * 0.25f;
                XGUI.Label(rcCrystalKuang, Globals.Me.AllResources.crystallKuang.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

            }
            else
            {
                // Level and food share the line under the name, each taking half of the name
                // width.
                Rect rcLV = new Rect(rcName.x, rcName.y + rcName.height, rcName.width * 0.5f, rcName.height);
                XGUI.Label(rcLV, Globals.locHelper.ToLoc("Level") + " : " + Level, TextAlignment.Left, Globals.MFont, Color.black);

                Rect rcTroop = new Rect(rcLV.x, rcLV.y + rcLV.height, rcName.width, rcName.height);
                if (troop.num > 0)
                {
                    XGUI.Label(rcTroop, Globals.locHelper.ToLoc("Troop") + ":  " + troop.name, TextAlignment.Left, Globals.MFont, Color.black);
                }
                else
                {
                    XGUI.Label(rcTroop, Globals.locHelper.ToLoc("Troop") + ":  " + Globals.locHelper.ToLoc("None"), TextAlignment.Left, Globals.MFont, Color.black);
                }

                Rect rcFood = new Rect(rcLV.x + rcLV.width, rcLV.y, rcName.width * 0.5f, rcName.height);
                // food is the value copied from the Hero in the constructor, or 0 for a hero built
                // from a CombatHero.
                XGUI.Label(rcFood, Globals.locHelper.ToLoc("Food") + ": " + food, TextAlignment.Left, Globals.MFont, Color.black);

                // 两column
                // column 1

                lineH = Screen.height * 0.05f;
                Rect rcHP = new Rect(rcHero.x, rcHero.y + rcHero.height + 2, lineH * 1.5f, lineH);
                XGUI.Label(rcHP, "HP", TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcHPValue = new Rect(rcHP.x + rcHP.width, rcHP.y + 5, (rcPos.width - 15) * 0.5f - 1.5f * lineH, lineH - 5);
                drawXP(rcHPValue, troop.num, MaxHP, imgHP);
                Rect rcMP = new Rect(rcHPValue.x + rcHPValue.width + 5, rcHP.y, lineH, lineH);
                XGUI.Label(rcMP, "MP", TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcMPValue = new Rect(rcMP.x + rcMP.width, rcHPValue.y, rcHPValue.width, rcHPValue.height);
                drawXP(rcMPValue, MaxMagicPower, MaxMagicPower, imgMP);

                Rect rcEXP = new Rect(rcHP.x, rcHP.y + rcHP.height, rcHP.width, rcHP.height);
                XGUI.Label(rcEXP, Globals.locHelper.ToLoc("Exp"), TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcEXPValue = new Rect(rcEXP.x + rcEXP.width, rcEXP.y + 5, rcPos.width - rcEXP.width - 10 - lineH * 0.5f, rcHPValue.height);
                Texture expimg = (Texture)Globals.LoadResource("menus/exp");
                drawXP(rcEXPValue, Exp, Exp4NextLevel, expimg);



                Rect rcAttrLabel = new Rect(rcHero.x, rcEXPValue.y + rcEXPValue.height + 5, rcPos.width - 10, lineH);
                XGUI.Label(rcAttrLabel, Globals.locHelper.ToLoc("Attribute"), TextAlignment.Left, Globals.MFont, Color.black);
                // The skill cards are right-aligned in the header row and sized by its height, so
                // they share the line with the "Attribute" label.
                drawCards(rcAttrLabel);
                Rect rcline = new Rect(rcAttrLabel.x, rcAttrLabel.y + rcAttrLabel.height, rcAttrLabel.width, 2);
                XGUI.Line(rcline);

                Rect rcBg = new Rect(rcline.x, rcline.y + rcline.height, rcline.width, rcEXP.height);
                GUI.DrawTexture(rcBg, timg);

                Rect rcStrLabel = new Rect(rcline.x, rcline.y + rcline.height, rcPos.width * 0.25f, rcEXP.height);
                XGUI.Label(rcStrLabel, Globals.locHelper.ToLoc("Strength"), TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcStrValue = new Rect(rcStrLabel.x + rcStrLabel.width, rcStrLabel.y, rcStrLabel.width, rcStrLabel.height);
                XGUI.Label(rcStrValue, Strength.ToString(), TextAlignment.Left, Globals.SFont, valueColor);
                Rect rcIntLabel = new Rect(rcStrValue.x + rcStrValue.width, rcStrLabel.y, rcStrLabel.width, rcStrLabel.height);
                XGUI.Label(rcIntLabel, Globals.locHelper.ToLoc("Intelligence"), TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcIntValue = new Rect(rcIntLabel.x + rcIntLabel.width, rcIntLabel.y, rcStrValue.width, rcStrValue.height);
                XGUI.Label(rcIntValue, Intelligence.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                Rect rcAgileLabel = new Rect(rcStrLabel.x, rcStrLabel.y + rcStrLabel.height, rcIntLabel.width, rcIntLabel.height);
                XGUI.Label(rcAgileLabel, Globals.locHelper.ToLoc("Agile"), TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcAgileValue = new Rect(rcAgileLabel.x + rcAgileLabel.width, rcAgileLabel.y, rcIntValue.width, rcIntValue.height);
                XGUI.Label(rcAgileValue, Agile.ToString(), TextAlignment.Left, Globals.SFont, valueColor);
                Rect rcLuckLabel = new Rect(rcIntLabel.x, rcIntLabel.y + rcIntLabel.height, rcIntLabel.width, rcIntLabel.height);
                XGUI.Label(rcLuckLabel, Globals.locHelper.ToLoc("Luck"), TextAlignment.Left, Globals.SFont, Color.black);
                Rect rcLuckValue = new Rect(rcLuckLabel.x + rcLuckLabel.width, rcLuckLabel.y, rcIntValue.width, rcIntValue.height);
                XGUI.Label(rcLuckValue, Luck.ToString(), TextAlignment.Left, Globals.SFont, valueColor);

                rcBg.y = rcLuckValue.y + rcLuckValue.height;
                GUI.DrawTexture(rcBg, timg);

                lineH *= 0.8f;
                int font = Globals.SFont;

                Rect rcPAttLabel = new Rect(rcAgileLabel.x, rcAgileLabel.y + rcAgileLabel.height, rcAgileValue.width, rcAgileLabel.height);
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("PhysicalAttack") + ":", TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, PhysicalAttack.ToString(), TextAlignment.Left, font, valueColor);

                rcPAttLabel.x += rcPAttLabel.width;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("PhysicalDefend"), TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, PhysicalDefend.ToString(), TextAlignment.Left, font, valueColor);

                rcPAttLabel.x = rcAgileLabel.x;
                rcPAttLabel.y += rcPAttLabel.height;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("MagicAttack") + ":", TextAlignment.Left, font, Color.black);


                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, MagicAttack.ToString(), TextAlignment.Left, font, valueColor);

                rcPAttLabel.x += rcPAttLabel.width;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("MagicDefend") + ":", TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, MagicDefend.ToString(), TextAlignment.Left, font, valueColor);

                rcBg.y = rcPAttLabel.y + rcPAttLabel.height;
                GUI.DrawTexture(rcBg, timg);

                rcPAttLabel.x = rcAgileLabel.x;
                rcPAttLabel.y += rcPAttLabel.height;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("Speed") + ":", TextAlignment.Left, font, Color.black);


                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, Speed.ToString(), TextAlignment.Left, font, valueColor);

                rcPAttLabel.x += rcPAttLabel.width;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("HitMissRate") + ":", TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, HitMissRate * 100 + "%", TextAlignment.Left, font, valueColor);

                rcPAttLabel.x = rcAgileLabel.x;
                rcPAttLabel.y += rcPAttLabel.height;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("StrongHitRate") + ":", TextAlignment.Left, font, Color.black);


                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, StrongHitRate * 100 + "%", TextAlignment.Left, font, valueColor);

                rcPAttLabel.x += rcPAttLabel.width;
                XGUI.Label(rcPAttLabel, Globals.locHelper.ToLoc("ExtraBenefitRate") + ":", TextAlignment.Left, font, Color.black);

                rcPAttLabel.x += rcPAttLabel.width;
                rcPAttLabel.width = rcLuckValue.width;
                XGUI.Label(rcPAttLabel, ExtraBenefitRate * 100 + "%", TextAlignment.Left, font, valueColor);

            }





            GUI.EndGroup();
            return 0;
        }



        public int UI_DrawHeroDetails(Rect rcPos)
        {
            // Own heroes, matched by ownerId against Globals.Me.guidUser, get the own-hero panel.
            // Callers can receive 1 or 2 only from the other-hero panel.
            if (ownerId == Globals.Me.guidUser)
            {
                return UI_DrawMyHeroDetails(rcPos);

            }
            else
            {
                return UI_DrawOtherHeroDetails(rcPos);
            }

        }



        public Rect HeroRegion
        {
            // Read by the cast, execute and command-result animations as the hero's on-screen
            // position.
            get { return rcHeroImage; }
        }


        /// <summary>
        /// Moves only the origin into screen space; the width and height are copied unchanged.
        /// </summary>
        Rect Convert2ScreenRect(Rect rc)
        {
            Vector2 v = GUIUtility.GUIToScreenPoint(new Vector2(rc.x, rc.y));
            return new Rect(v.x, v.y, rc.width, rc.height);
        }




        /// <summary>
        /// Draws one texture for each entry of hashHeroStatus, all on the same rect, loaded through
        /// HeroStatusAnimation by status name; entries with no texture are skipped. When AutoFight
        /// is on, a 20x20 icon is then added in the top-right corner.
        /// </summary>
        void UI_DrawHeroStatus(Rect rcPos)
        {

            lock (hashHeroStatus.SyncRoot)
            {


                foreach (DictionaryEntry kv in hashHeroStatus)
                {
                    // The keys are boxed ints. Each is unboxed to int and cast to HeroStatus, and
                    // the enum name forms the texture path.
                    HeroStatus hs = (HeroStatus)((int)kv.Key);
                    Texture tex = HeroStatusAnimation.Load("status/" + hs.ToString());

                    if (tex != null)
                    {
                        GUI.DrawTexture(rcPos, tex);
                    }

                }
            }

            if (AutoFight)
            {
                Texture autoimg = (Texture)Globals.LoadResource("menus/battle/autoicon");
                Rect rcAuto = new Rect(rcPos.x + rcPos.width - 20, rcPos.y, 20, 20);
                GUI.DrawTexture(rcAuto, autoimg);
            }
        }

        /// <summary>
        /// Draws the hero's battle tile inside rcBorder and returns whether its portrait button was
        /// clicked. While waiting, it shows only the card art, with a ready overlay once the hero
        /// is ready or on auto fight. Otherwise it draws the full tile and updates rcHeroImage.
        /// </summary>
        public bool UI_DrawHeroCombat(Rect rcBorder, bool bWaiting)
        {
            bool ret = false;

            // The tile is inset 5 at the top and bottom, so rcBorder (0, 0, 100, 200) becomes (0,
            // 5, 100, 190).
            Rect rcHero = new Rect(rcBorder.x, 5 + rcBorder.y, rcBorder.width, rcBorder.height - 10);

            if (bWaiting)
            {
                ret = UI_DrawHeroSimple(rcHero);
                if (IsReadyStart || AutoFight)
                {
                    // The overlay covers the whole tile and is drawn after the portrait, so it
                    // appears on top.
                    Texture tex = (Texture)Globals.LoadResource("menus/battle/ready");
                    GUI.DrawTexture(rcHero, tex);
                }
            }
            else
            {
                // Inside the group, tile content is placed relative to rcHero's corner; the
                // EndGroup at the end of this branch closes it.
                GUI.BeginGroup(rcHero);
                float lineH = rcHero.height;						// 每行的高度
                float width = rcHero.width;							// 寛度

                Rect rcHeroBg = new Rect(0, 0, width, lineH);

                Texture herobg = (Texture)Globals.LoadResource("menus/battle/herobg");
                GUI.DrawTexture(rcHeroBg, herobg);

                // The bar height is a tenth of the tile height, which is 19 for a 190-tall tile.
                float barHeight = rcHeroBg.height * 0.1f;

                // Portrait area: 8% in from the left, 10% down, 84% wide and 63% tall. For a
                // 100x190 tile that is (8, 19, 84, 119.7). The tile uses icon art, and the status
                // overlays follow so they draw over it.
                Rect rcCardImage = new Rect(rcHeroBg.x + rcHeroBg.width * 0.08f, rcHeroBg.y + rcHeroBg.height * 0.1f, rcHeroBg.width * 0.84f, rcHeroBg.height * 0.63f);
                ret = UI_DrawHeroSimple(rcCardImage, false);
                UI_DrawHeroStatus(rcCardImage);

                // Saved while the group is still open, so GUIToScreenPoint includes the group
                // offset and HeroRegion holds the portrait's real screen position.
                rcHeroImage = Convert2ScreenRect(rcCardImage);



                // The HP bar sits right under the portrait, starting 12% in and 68% of its width
                // wide, and the MP bar sits 3 below it. With the example portrait the HP bar is
                // (18.08, 138.7, 57.12, 19).
                Rect rcHpBar = new Rect(rcCardImage.x + rcCardImage.width * 0.12f, rcCardImage.y + rcCardImage.height, rcCardImage.width * 0.68f, barHeight);
                Rect rcMpBar = new Rect(rcHpBar.x, rcHpBar.y + rcHpBar.height + 3, rcHpBar.width, rcHpBar.height);

                // The selection marker is drawn when the battle agent's selected target is this
                // hero.
                if (Globals.battleAgent.selectedTargetHero == this)
                {
                    Rect rcSelect = new Rect(rcHeroBg.x, rcHeroBg.y, Screen.height * 0.0625f, Screen.height * 0.0625f);
                    Texture selectimg = (Texture)Globals.LoadResource("menus/selected");
                    GUI.DrawTexture(rcSelect, selectimg);

                }

                // In arena battles the badge shows the real Role only for Zhugong or for heroes
                // the local user owns; all other heroes get the generic rolebg picture.
                if (combatType == CombatType.Arena)
                {
                    Rect rcRole = new Rect(rcHeroBg.x + rcHeroBg.width - Screen.height * 0.0625f, rcHeroBg.y, Screen.height * 0.0625f, Screen.height * 0.0625f);
                    Texture rolebg = null;
                    if (Role == CombatRole.Zhugong || ownerId == Globals.Me.guidUser)
                        rolebg = (Texture)Globals.LoadResource("menus/battle/" + Role.ToString());
                    else
                    {
                        rolebg = (Texture)Globals.LoadResource("menus/battle/rolebg");

                    }
                    GUI.DrawTexture(rcRole, rolebg);
                }

                // At zero or negative HP the bars are replaced by a dead marker as wide as the
                // portrait and half as tall, resting on the portrait's bottom edge.
                if (HP <= 0)
                {
                    Rect rcDead = new Rect(rcCardImage.x, rcCardImage.y + rcCardImage.height - rcCardImage.width / 2, rcCardImage.width, rcCardImage.width / 2);
                    Texture deadimg = (Texture)Globals.LoadResource("menus/battle/dead");
                    GUI.DrawTexture(rcDead, deadimg);
                }

                else
                {
                    // Here HP is measured against baseHP, while the detail panels use MaxHP.
                    drawXP(rcHpBar, HP, baseHP, imgHP);
                    drawXP(rcMpBar, MagicPower, MaxMagicPower, imgMP);

                }

                GUI.EndGroup();
            }

            return ret;
        }

        /// <summary>
        /// Draws a bar as an empty GUI.Box over rc, then a fill inset 4 on each side and 2 at top
        /// and bottom, scaled by xp/max, with the "xp/max" text centred on it. For a 108-wide rect
        /// with xp 30 and max 120, the inner width is 100 and the fill is 25.
        /// </summary>
        public void drawXP(Rect rc, int xp, int max, Texture img)
        {
            GUI.Box(rc, string.Empty);
            rc.x += 4;
            rc.y += 2;
            rc.width -= 8;
            rc.height -= 4;

            Rect rcXp = rc;
            // Zero xp or a zero max draws no fill, and this also keeps the division below from
            // using a max of 0.
            if (xp != 0 && max != 0)
            {
                // Values above max are clamped, and the label shows the clamped value, so xp 150
                // of 120 reads "120/120".
                if (xp > max)
                {
                    xp = max;
                }
                rcXp.width = rcXp.width * xp / max;

                GUI.DrawTexture(rcXp, img);
            }
            XGUI.Label(rc, xp.ToString() + "/" + max.ToString(), TextAlignment.Center, Globals.SFont, Color.white);
        }
        /// <summary>
        /// Returns the first skill card whose cardId is 0, or the first card if none has that
        /// cardId. skillCards must not be empty, because the fallback reads position 0 and
        /// ArrayList throws on an out-of-range index.
        /// </summary>
        public Card GetWaitCard()
        {
            for (int i = 0; i < skillCards.Count; i++)
            {
                Card c = (Card)skillCards[i];
                if (c.cardId == 0)
                    return c;
            }

            return (Card)skillCards[0];
        }
    }
}
