/*
 * Each job test builds a fresh JobWorld, seeds a new player through the server's web endpoints,
 * starts the client and walks it into its city; then it drives the screen by clicking labels, item
 * names or fixed coordinates. Results are checked two ways: in the text dump of the drawn screen
 * that Host.Click, Wait and Screen return, and in the XML the server sends back through Web. The
 * tests also read and set the client's static state (Globals.Me, PlayerLoop.LastFrame) directly,
 * so EnterCity must run before anything that touches them. Recruit must run before any step that
 * needs a hero. The last two tests check building timing and level rules on the model classes
 * alone, without a JobWorld.
 */
using System;
using Sydano.Common;
using Sydano.Common.Client;
using UnityEngine;
using Xunit;

namespace Sydano.Tests
{
    // J11-J16, J19, J20: the city screen through the player loop against the server stand-in.
    public class CityJobTests
    {
        // Bottom bar hotspots (SceneCity.drawMenuPanel) and the Wall, whose image is never drawn.
        static readonly Vector2 CityButton = new Vector2(149, 450), ManageCity = new Vector2(154, 440),
            Reports = new Vector2(627, 440), ToMap = new Vector2(729, 440), Wall = new Vector2(740, 336);

        /// <summary>A new player (set up through the server's endpoints) builds a city with the map's city button.</summary>
        static void EnterCity(JobWorld w, params string[] setup)
        {
            // The login comes first so that createhero can name this device as owner; its reply
            // must be a bare number, or setup fails here.
            w.Web("login", "deviceid=" + w.Device);
            Assert.Matches("^[0-9]+$", w.Web("createhero", "name=Mayor&raceid=0&ownerid=" + w.Device + "&typeid=0"));
            // The setup strings come in endpoint and argument pairs, and ME in each argument
            // becomes this device's id; for example, updateresources with ownerid=ME seeds this
            // player's stock.
            for (int i = 0; i < setup.Length; i += 2)
                w.Web(setup[i], setup[i + 1].Replace("ME", w.Device));
            // The client starts only after the server-side seeding, so its first load already sees
            // the seeded values.
            w.Start();
            // This wait has a longer bound than the later ones because it also covers the client's
            // start; on a timeout, the current screen dump becomes the failure message.
            w.Host.Click(400, 240);
            Assert.True(w.Host.WaitFor("接受任务", 60), w.Host.Screen());
            w.Host.Click("接受任务");
            w.Host.Click(CityButton.x, CityButton.y);
            Assert.True(w.Host.WaitFor("menus/city/defaultwindow", 30), w.Host.Screen());
            // Clears whatever popups the city raises on entry, so each test begins on the bare
            // city screen.
            Dismiss(w);
        }

        /// <summary>Accepts offered tasks and closes award and message boxes.</summary>
        static void Dismiss(JobWorld w)
        {
            // The loop is capped at ten rounds, so a popup that keeps coming back cannot hang the
            // test; it returns at the first screen showing none of the known popups.
            for (int i = 0; i < 10; i++)
            {
                string s = w.Host.Wait(0.3);
                // Each round waits 0.3 and then reads the screen; quoted names such as "Award" are
                // matched as they appear in the dump.
                if (s.Contains("接受任务"))
                    w.Host.Click("接受任务");
                else if (s.Contains("\"Award\"") || s.Contains("\"Message\"") || s.Contains("\"heros\""))
                    w.Host.Click("menus/cancel");
                else
                    return;
            }
        }

        /// <summary>
        /// Returns the screen dump taken after the press, which the jobs assert on.
        /// </summary>
        static string Click(JobWorld w, Vector2 at) => w.Host.Click(at.x, at.y);

        /// <summary>
        /// Fetches the server's own record of the active city, so checks see what was saved and not
        /// just what the client shows.
        /// </summary>
        static string City(JobWorld w) => w.Web("getcityinfo", "id=" + Globals.Me.ActiveCity.id);

        /// <summary>Clicks the first unselected item of the blacksmith's candidate grid (right half).</summary>
        static string ClickInGrid(JobWorld w, string kind)
        {
            // Reads the last drawn frame, keeping only controls right of x 450 whose name has the
            // given prefix and does not say selected; the press lands 5 pixels inside the item's
            // corner.
            var item = PlayerLoop.LastFrame.Items.Find(i => i.Kind == "control" && i.Rect.x > 450 && i.Name.StartsWith(kind) && !i.Name.Contains("selected"));
            return w.Host.Click(item.Rect.x + 5, item.Rect.y + 5);
        }

        /// <summary>
        /// The player starts and ends on the city screen: it opens the Bar, takes the given price
        /// slot, waits for the hero list, clears popups and returns.
        /// </summary>
        static void Recruit(JobWorld w, string slot)
        {
            w.Host.Click("buildings/Bar");
            w.Host.Click(slot);
            Assert.True(w.Host.WaitFor("\"heros\"", 10), w.Host.Screen());
            Dismiss(w);
            w.Host.Click("Return");
        }

        [Fact]
        public void J11_OwnCityShowsResourcesBuildingsRenamesAndNeedsAHeroForTheMap()
        {
            using (var w = new JobWorld())
            {
                EnterCity(w);
                // The fresh city draws a value of 3000; J13 shows gold starts there, since one
                // 1000 gold recruit leaves 2000.
                Assert.Contains("\"3000\"", w.Host.Screen());
                string name = Globals.Me.ActiveCity.name;
                // Pressing the city's name opens a rename box, and the text field must be clicked
                // to take focus before Type.
                w.Host.Click(name);
                var field = PlayerLoop.LastFrame.Items.Find(i => i.Kind == "field");
                w.Host.Click(field.Rect.x + 5, field.Rect.y + 5);
                w.Host.Type("Rome");
                w.Host.Click("menus/ok");
                // The server is polled until it saves the new name; the screen check then shows
                // the client's copy changed too.
                Assert.True(JobWorld.Until(() => City(w).Contains("<name>Rome</name>"), 10));
                Assert.Contains("\"Rome\"", w.Host.Screen());

                w.Host.Click("heros/players/0/icon");
                Assert.Contains("\"Mayor\"", w.Host.Screen());
                // Royalty against the next level: level 22 starts at 20007; past the table's end the top level holds.
                Globals.Me.royalScore = 21000;
                // royalScore is set on the client object alone, so the short wait only lets the
                // panel redraw with it.
                Assert.Contains("\"21000/22276\"", w.Host.Wait(0.2));
                Globals.Me.royalScore = 50000;
                Assert.Contains("\"50000/40083\"", w.Host.Wait(0.2));
                w.Host.Click("menus/cancel");
                // With no recruited hero, the map button answers RecruitHeroFirst and the city
                // stays open.
                Assert.Contains("RecruitHeroFirst", Click(w, ToMap));
            }
        }

        [Fact]
        public void J13_BarRecruitsAtEachPriceRefusesWhenShortAndSetsTheMainHero()
        {
            using (var w = new JobWorld())
            {
                EnterCity(w);
                w.Host.Click("buildings/Bar");
                // A new player has 3000 gold, so the 5000 slot is refused.
                Assert.Contains("NoMoney2RecruitHero1", w.Host.Click("menus/misc/gold | 5000"));
                w.Host.Click("menus/cancel");
                Dismiss(w);
                // The diamond slot costs 50: money drops from 100 to 50, and this first recruit
                // becomes the main hero at rank 3.
                w.Host.Click("menus/diamond | 50");
                Assert.True(w.Host.WaitFor("\"heros\"", 10), w.Host.Screen());
                Hero first = Globals.Me.MainHero;
                Assert.Contains("<ismain>True</ismain>", w.Web("getheroinfo", "id=" + first.id));
                Assert.Contains("<rank>3</rank>", w.Web("getheroinfo", "id=" + first.id));
                Assert.Contains("<money>50</money>", w.Web("login", "deviceid=" + w.Device));
                Dismiss(w);
                w.Host.Click("menus/misc/gold | 1000");
                Assert.True(w.Host.WaitFor("\"heros\"", 10), w.Host.Screen());
                // Three after two recruits, so the count includes one hero held before the Bar.
                Assert.Equal(3, Globals.Me.hashHeros.Count);
                // 3000 - 1000 = 2000 gold left after the gold slot.
                Assert.Contains("<gold>2000</gold>", w.Web("getuserresource", "ownerid=" + w.Device));
                Dismiss(w);
                w.Host.Click("Return");
                Click(w, ToMap);
                // Once a hero exists, the map button leaves the city and the city object turns
                // inactive.
                Assert.True(JobWorld.Until(() => !Globals.goCity.activeSelf, 10));
            }
        }

        [Fact]
        public void J12_BuildingsUpgradeQueueThreeRefuseShortResourcesAndFinishForDiamonds()
        {
            using (var w = new JobWorld())
            {
                // Plenty of every resource but only 1000 gold, so gold alone runs short later.
                EnterCity(w, "updateresources", "ownerid=ME&wood=100000&stone=100000&iron=100000&crystal=100000&gold=1000");
                string hall = w.Host.Click("buildings/CityHall");
                Assert.Contains("\"1600\"", hall);   // level 2 = 4 x the level-1 cost (400 wood, 400 stone, 200 gold)
                Assert.Contains("\"800\"", hall);
                // Matches UpgradeTime for level 2 in the rule test below.
                Assert.Contains("UpgradeTime : 02:00:00", hall);
                // Each call clicks Upgrade, keeps that reply, closes the confirm and popups and
                // returns, so it starts and ends on the city screen.
                Func<string> upgrade = () => { string u = w.Host.Click("Upgrade"); w.Host.Click("menus/cancel"); Dismiss(w); w.Host.Click("Return"); return u; };
                upgrade();
                // The Wall is pressed by coordinates, since it has no drawn item to name.
                Click(w, Wall);
                upgrade();
                w.Host.Click("buildings/Tower");
                upgrade();
                Assert.Equal(3, Globals.Me.BuildingItems.Count);
                w.Host.Click("buildings/TroopCamp");
                // The queue is already full here, yet the refusal is about money, so money is
                // checked before queue length.
                Assert.Contains("NotEnoughMoney4Building", upgrade());   // 200 gold left, 400 needed
                Assert.Contains("\"木材2\"", w.Host.Click("buildings/woodKuang"));   // level 1: 2 wood
                // The wood mine's upgrade is affordable, so this time the full queue of three
                // refuses it.
                Assert.Contains("MaxBuildQueue", upgrade());

                w.Host.Click("buildings/CityHall");
                // 2 diamonds per target level, times level 2, gives 4; money goes from 100 to 96,
                // and the finished item leaves the queue.
                Assert.Contains("花费4钻石", w.Host.Click("QuickUpgrade"));
                w.Host.Click("menus/ok");
                Assert.True(JobWorld.Until(() => City(w).Contains("<CityHall>2</CityHall>"), 10));
                Assert.Equal(96, Globals.Me.money);   // 2 diamonds per target level
                Assert.Contains("<money>96</money>", w.Web("login", "deviceid=" + w.Device));
                Assert.Equal(2, Globals.Me.BuildingItems.Count);
            }
        }

        [Fact]
        public void J14_TroopCampProducesFinishesForDiamondsArmsAHeroAndProducesInAllCities()
        {
            using (var w = new JobWorld())
            {
                EnterCity(w, "updateresources", "ownerid=ME&wood=10000&stone=10000&iron=10000&crystal=10000&gold=5000");
                Recruit(w, "menus/misc/gold | 1000");
                w.Host.Click("buildings/TroopCamp");
                w.Host.Click("Produce");
                Assert.Contains("Max:600", w.Host.Screen());   // 6000 gold / 10 per troop
                // The production amount is typed into the dialog's only field after clicking it
                // for focus.
                var field = PlayerLoop.LastFrame.Items.Find(i => i.Kind == "field");
                w.Host.Click(field.Rect.x + 5, field.Rect.y + 5);
                w.Host.Type("100");
                w.Host.Click("menus/ok");
                Assert.Contains("NowProduce : 100", w.Host.Screen());
                // Paying the diamond finishes the batch at once, so the camp shows 100 available
                // and the server holds 100 troops.
                Assert.Contains("花费1钻石", w.Host.Click("RemainingTime"));
                w.Host.Click("menus/ok");
                Assert.Contains("AvailableTroop : 100", w.Host.Screen());
                Assert.Contains("<troopnum>100</troopnum>", City(w));
                // The client's money must equal the server's after the spend.
                Assert.Contains("<money>" + Globals.Me.money + "</money>", w.Web("login", "deviceid=" + w.Device));   // 100 s left: 1 diamond

                w.Host.Click("ZhengBing");
                // Pressing OK before a hero is picked must not throw.
                Assert.DoesNotContain("Exception", w.Host.Click("menus/ok"));   // no hero chosen yet: OK waits for one
                w.Host.Click("menus/city/herobox");
                // Clicking the hero box entry labelled Name: picks the listed hero.
                w.Host.Click("Name:");
                w.Host.Click("menus/ok");
                var max = PlayerLoop.LastFrame.Items.Find(i => i.Kind == "control" && i.Name.Contains("Max"));
                w.Host.Click(max.Rect.x + 5, max.Rect.y + 5);   // troops (the food one comes second)
                w.Host.Click("menus/ok");
                Hero h = Globals.Me.MainHero;
                // The arming is saved asynchronously, so the server is polled; afterwards the
                // camp's troop count is 0.
                Assert.True(JobWorld.Until(() => w.Web("getheroinfo", "id=" + h.id).Contains("<trooptype>10</trooptype><troopnum>200</troopnum>"), 10));
                Assert.Contains("<troopnum>0</troopnum>", City(w));
                Dismiss(w);

                Click(w, ManageCity);
                Dismiss(w);
                // ProduceAll is confirmed, and the check waits until the city's recruit count is
                // no longer 0.
                w.Host.Click("ProduceAll");
                w.Host.Click("menus/ok");
                Assert.True(JobWorld.Until(() => !City(w).Contains("<recruitnum>0</recruitnum>"), 10));
            }
        }

        [Fact]
        public void J15_RepositoryTakesBagCardsAndOpensATreasureBox()
        {
            using (var w = new JobWorld())
            {
                // Seeds 100 money and a single wood box for the later box opening.
                EnterCity(w, "updatemagicpower", "ownerid=ME&royalscore=2000&money=100&achievescore=0&combats=0&wins=0",
                    "updatetbox", "ownerid=ME&woodbox=1&ironbox=0&cuprumbox=0&silverbox=0&goldbox=0");
                Recruit(w, "menus/misc/gold | 1000");
                w.Host.Click("buildings/Repository");
                Dismiss(w);
                // Takes the main hero's first unarmed card and stores it; the server's id -1
                // listing must then include that card id.
                Card c = (Card)Globals.Me.MainHero.CardsInHeroUnarmed[0];
                w.Host.Click("cards/" + c.cardId);
                w.Host.Click("Put");
                Assert.True(JobWorld.Until(() => w.Web("loadcardsbyheroid", "id=-1").Contains("<cardid>" + c.cardId + "</cardid>"), 10));   // the first card of its kind
                w.Host.Click("tbox/0");
                Assert.Contains("Congrats4Award", w.Host.Click("OpenTBox"));
                // Opening the only seeded box leaves the wood box count at 0.
                Assert.Contains("<woodbox>0</woodbox>", w.Web("getusertbox", "ownerid=" + w.Device));
            }
        }

        [Fact]
        public void J19_DailyCheckInAwardsOnceADay()
        {
            using (var w = new JobWorld())
            {
                EnterCity(w);
                w.Host.Click("menus/checkinbtn");
                // The second day, locked, does nothing: the popup owns the press, not the CityHall behind it.
                Assert.DoesNotContain("\"CityHall\"", w.Host.Click(331, 247));
                w.Host.Click("menus/getaward");
                // From the 3000 starting gold, the award adds 3000 to reach 6000.
                Assert.True(JobWorld.Until(() => w.Web("getuserresource", "ownerid=" + w.Device).Contains("<gold>6000</gold>"), 10));
                // After the claim the check-in button is no longer drawn, and login reports one
                // check-in.
                Assert.DoesNotContain("menus/checkinbtn", w.Host.Wait(0.5));
                Assert.Contains("<checkin>1</checkin>", w.Web("login", "deviceid=" + w.Device));
            }
        }

        [Fact]
        public void J16_BlacksmithEnhancesAHeroMergesCardsAndPieces()
        {
            using (var w = new JobWorld())
            {
                // The two type 1 digs of card 1 are the pieces the last step merges, and the four
                // type 2 digs of card 134 are the tools offered to the enhancement.
                EnterCity(w, "updatemagicpower", "ownerid=ME&royalscore=2000&money=100&achievescore=0&combats=0&wins=0",
                    "updateresources", "ownerid=ME&wood=1000&stone=1000&iron=1000&crystal=1000&gold=10000",
                    "digtreasure", "type=1&cardid=1&ownerid=ME&heroid=-1", "digtreasure", "type=1&cardid=1&ownerid=ME&heroid=-1",
                    "digtreasure", "type=2&cardid=134&ownerid=ME&heroid=-1", "digtreasure", "type=2&cardid=134&ownerid=ME&heroid=-1",
                    "digtreasure", "type=2&cardid=134&ownerid=ME&heroid=-1", "digtreasure", "type=2&cardid=134&ownerid=ME&heroid=-1");
                Recruit(w, "menus/misc/gold | 1000");
                Recruit(w, "menus/misc/gold | 1000");
                w.Host.Click("buildings/BlackSmith");
                Dismiss(w);
                // Enhancing before a target is chosen is refused with SelectMergeTarget.
                Assert.Contains("SelectMergeTarget", w.Host.Click("menus/city/enhance"));
                w.Host.Click("menus/cancel");
                // The first grid press picks the target hero; the second picks a material, and the
                // cost and odds it shows are checked.
                ClickInGrid(w, "heros/");
                string s = ClickInGrid(w, "heros/");
                Assert.Contains("\"10%\"", s);   // 10 per material hero
                Assert.Contains("\" x500\"", s);   // 500 gold per rank-1 hero
                w.Host.Click("menus/city/tools");
                // Every card 134 tool in the frame is clicked, four in all.
                foreach (var tool in PlayerLoop.LastFrame.Items.FindAll(i => i.Kind == "control" && i.Name.StartsWith("cards/134")))
                    w.Host.Click(tool.Rect.x + 5, tool.Rect.y + 5);
                Assert.Contains("\"40%\"", w.Host.Click("menus/ok"));   // four tools picked, three taken: 10 + 3 x 10
                w.Host.Click("menus/city/enhance");   // the MergeHero task is open: the merge succeeds
                // The material hero is used up, so the three heroes become two and the main hero
                // rises to rank 2.
                Assert.True(JobWorld.Until(() => Globals.Me.hashHeros.Count == 2, 10));
                Assert.Contains("<rank>2</rank>", w.Web("getheroinfo", "id=" + Globals.Me.MainHero.id));
                Dismiss(w);

                // A fixed point on the left switches the smithy to card merging; two grid cards
                // are then picked at 1000 gold.
                w.Host.Click(38, 231);
                Dismiss(w);
                ClickInGrid(w, "cards/");
                Assert.Contains("\" x1000\"", ClickInGrid(w, "cards/"));
                // Split gives one more part than there are card tags, so comparing lengths
                // compares card counts; the merge must add exactly one.
                int before = w.Web("loadcardsbyheroid", "id=-1").Split("<card>").Length;
                w.Host.Click("menus/city/merge");
                Assert.True(JobWorld.Until(() => w.Web("loadcardsbyheroid", "id=-1").Split("<card>").Length == before + 1, 10));
                Dismiss(w);

                // Another fixed point on the left switches to piece merging; merging card 1 uses
                // up its pieces, leaving count 0.
                w.Host.Click(38, 305);
                w.Host.Click("cards/1");
                Assert.Contains("MergePieceSuccess", w.Host.Click("menus/city/piecebtn"));
                Assert.Contains("<count>0</count>", w.Web("getcardpieces", "ownerid=" + w.Device));
            }
        }

        [Fact]
        public void J20_ReportsRoyalCentreRanksAndWallDefenders()
        {
            using (var w = new JobWorld())
            {
                EnterCity(w, "updatemagicpower", "ownerid=ME&royalscore=2000&money=100&achievescore=0&combats=0&wins=0");
                Recruit(w, "menus/misc/gold | 1000");
                Globals.Me.AddReport("Lost a fight");   // as MapAgent does at a fight's end
                // The report added straight to the client shows up in the Reports window.
                Assert.Contains("Lost a fight", Click(w, Reports));
                w.Host.Click("Close");
                w.Host.Click("buildings/RoyalCenter");
                Assert.Contains("Royalty : 2000", w.Host.Screen());
                // The ranking lists this player by name with the seeded royalty of 2000.
                string ranks = w.Host.Click("Sort");
                Assert.Contains("\"Mayor\"", ranks);
                Assert.Contains("\"2000\"", ranks);
                w.Host.Click("Return");
                w.Host.Click("Close");
                Click(w, Wall);
                w.Host.Click("ChangeDefend");
                // The first control whose name ends in | Defend is pressed; the server's city
                // record then names the main hero, and the button turns to Undefend.
                var slot = PlayerLoop.LastFrame.Items.Find(i => i.Kind == "control" && i.Name.EndsWith("| Defend"));
                w.Host.Click(slot.Rect.x + 5, slot.Rect.y + 5);
                Assert.Contains("<heroid>" + Globals.Me.MainHero.id + "</heroid>", City(w));
                Assert.Contains("Undefend", w.Host.Screen());
            }
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void UpgradeTimeDoublesPerLevelAndAQueuedItemFinishesWhenItIsUp()
        {
            // Hours double per level from 1 at level 1, so level 7 gives 2 to the 6th = 64.
            Assert.Equal(TimeSpan.FromHours(1), BuildingQueueItem.UpgradeTime(BuildingType.CityHall, 1));
            Assert.Equal(TimeSpan.FromHours(2), BuildingQueueItem.UpgradeTime(BuildingType.Wall, 2));
            Assert.Equal(TimeSpan.FromHours(64), BuildingQueueItem.UpgradeTime(BuildingType.Wall, 7));
            // Level 2 takes 120 minutes; starting 119 or 121 minutes ago lands one minute on
            // either side of that, clear of the few moments between the two Now reads.
            var item = new BuildingQueueItem { bt = BuildingType.Tower, level = 2, buildTime = DateTime.Now.AddMinutes(-119) };
            Assert.False(item.bFinished);
            item.buildTime = DateTime.Now.AddMinutes(-121);
            Assert.True(item.bFinished);
            item.level = 7;   // 64 hours: the remaining time keeps its days
            // 64 hours minus about 2 elapsed is about 62 hours, well over the 48 hours of two
            // days.
            Assert.True(item.RemainingTime > TimeSpan.FromDays(2), item.RemainingTime.ToString());
        }

        [Fact]
        public void HigherLevelsNeedTheCityHallAndTheTroopCampSetsTheBatch()
        {
            var c = new GameCity();
            c.CityBuildings[(int)BuildingType.TroopCamp] = 3;
            // With the CityHall at its default, TroopCamp 3 cannot go up; once the CityHall is at
            // 4, it can.
            Assert.False(c.CanBeBuilt(BuildingType.TroopCamp));
            c.CityBuildings[(int)BuildingType.CityHall] = 4;
            Assert.True(c.CanBeBuilt(BuildingType.TroopCamp));
            c.CityBuildings[(int)BuildingType.Wall] = 9;
            // A Wall at 9 is refused while the CityHall stays at 4.
            Assert.False(c.CanBeBuilt(BuildingType.Wall));
            // With the TroopCamp at 3, the batch limit is 3000.
            Assert.Equal(3000, c.MaxProduceNum);
        }
    }
}
