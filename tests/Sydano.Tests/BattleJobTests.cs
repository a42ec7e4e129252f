using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using Sydano.Common;
using Sydano.Common.Client;
using UnityEngine;
using Xunit;

namespace Sydano.Tests
{
    // J7 fights on the map and J2's dream fight through the player loop against the server stand-in,
    // then the shared rules the lockstep fight rests on.
    public class BattleJobTests
    {
        static int ServerTroop(JobWorld w, long heroid) =>
            int.Parse(Regex.Match(w.Web("getheroinfo", "id=" + heroid), "<troopnum>(-?[0-9]+)</troopnum>").Groups[1].Value);

        static void CloseWindows(JobWorld w)
        {
            for (int i = 0; i < 5 && PlayerLoop.LastFrame.FindButton("menus/cancel") != null; i++)
                w.Host.Click("menus/cancel");
        }

        // The waiting room's Start; the player's first prompt shows the cards.
        static BattleAgent StartFight(JobWorld w)
        {
            Assert.True(w.Host.WaitFor("CombatWaiting", 30), w.Host.Screen());
            // Start takes a click only once both records are in (joincombatsession).
            Assert.True(JobWorld.Until(() => Globals.battleAgent.My != null && Globals.battleAgent.Others.Count > 0, 30), w.Host.Screen());
            CloseWindows(w);
            w.Host.Click("Start");
            Assert.True(w.Host.WaitFor("SelectCard", 30), w.Host.Screen());
            return Globals.battleAgent;
        }

        static CombatAwardPdu Result(JobWorld w)
        {
            Assert.True(w.Host.WaitFor("Click2Quit", 60), w.Host.Screen());
            return Globals.battleAgent.combatAward;
        }

        [Fact]
        public void J7_AMonsterOnTheMapIsFoughtCardByCardAndOnAutoToItsAwardAndLeavesTheMap()
        {
            using (var w = new JobWorld())
            {
                // A main hero for map fights (addhero, as a task award makes one) and the dream fight done.
                w.Web("login", "deviceid=" + w.Device);
                w.Web("createhero", "name=Fighter&raceid=0&ownerid=" + w.Device + "&typeid=0");
                Assert.Contains("<ismain>True</ismain>", w.Web("addhero", "ownerid=" + w.Device + "&typeid=4&rank=1"));
                w.Web("updateachievements", "ownerid=" + w.Device + "&skey=tasks&value=1");
                w.Web("updateresources", "ownerid=" + w.Device + "&wood=5000&stone=5000&iron=5000&crystal=5000&gold=1000");
                w.Start();
                w.Host.Click(400, 240);
                Assert.True(w.Host.WaitFor("接受任务", 60), w.Host.Screen());
                w.Host.Click("接受任务");
                Hero hero = Globals.Me.MainHero;
                MapBlock mb = Globals.mapAgent.CurrentMapBlock;
                Monster m = mb.arrayMonsters.Cast<Monster>().OrderBy(o => o.rank).First();
                Rect cell = MapBlock.GetMapCellRect(m.xpos, m.ypos);
                int boxes = Globals.Me.MyBoxes.woodBox;
                w.Host.Wait(2);
                w.Host.Click(cell.x + cell.width / 2, cell.y + cell.height / 2);

                // First fight (the monster or a material on the way): a card and a target, cast.
                BattleAgent ba = StartFight(w);
                ClientCombatHero my = ba.My, foe = (ClientCombatHero)ba.Enemies[0];
                Assert.Equal(CombatRole.Fanzhei, foe.Role);
                int mp = my.MagicPower;
                w.Host.Click("cards/2");
                w.Host.Click(foe.picurl);
                w.Host.Click("CastCard");
                Assert.True(JobWorld.Until(() => ba.Turns == 2, 30), w.Host.Screen());
                Assert.Equal(mp - 10, my.MagicPower);
                // cooling down: refused (at the next prompt, when the cards take clicks)
                Assert.True(w.Host.WaitFor("SelectCard", 30), w.Host.Screen());
                w.Host.Click("cards/2");
                Assert.Null(ba.selectedCard);
                w.Host.Click("AutoFight");
                Assert.True(Result(w).IsWin);
                int gold = Globals.Me.AllResources.gold + ba.combatAward.Gold;
                w.Host.Click("Click2Quit");
                Assert.Equal(gold, Globals.Me.AllResources.gold);
                // the server replayed the same fight: the hero's troop is the HP left on both sides
                Assert.Equal(ServerTroop(w, hero.id), hero.Troop.num);

                // A fight left with Quit (the cool-down a quit starts is skipped); the next fights
                // on the same monster below run to its award.
                CloseWindows(w);
                w.Host.Click(cell.x + cell.width / 2, cell.y + cell.height / 2);
                StartFight(w);
                w.Host.Click("Quit");
                Assert.True(w.Host.WaitFor("menus/battle/quitcombat", 30), w.Host.Screen());
                w.Host.Click("Click2Quit");
                hero.lastCombatTime = DateTime.MinValue;

                // Later fights start clean, until the monster is beaten and gone.
                for (int i = 0; i < 4 && mb.GetMonster(m.id) != null; i++)
                {
                    CloseWindows(w);
                    w.Host.Click(cell.x + cell.width / 2, cell.y + cell.height / 2);
                    ba = StartFight(w);
                    Assert.Equal((1, 1, 1), (ba.Others.Count, ba.Enemies.Count, ba.Turns));
                    w.Host.Click("AutoFight");
                    Assert.True(Result(w).IsWin);
                    w.Host.Click("Click2Quit");
                }
                Assert.True(JobWorld.Until(() => mb.GetMonster(m.id) == null, 10));
                // the monster's award, a box
                Assert.Equal(1, Globals.battleAgent.combatAward.AwardType);
                Assert.True(Globals.Me.MyBoxes.woodBox + Globals.Me.MyBoxes.ironBox > boxes);
                Assert.Equal(ServerTroop(w, hero.id), hero.Troop.num);
                // the fights' reports are kept for the report list (J20)
                Assert.Contains("<message>" + hero.name + " beat ", w.Web("loadreports", "ownerid=" + w.Device));

                // The block's fortified point (and what stands on the way), fought until it is the
                // user's: it becomes a map city, and walked off and on again it opens as one.
                Rect fort = MapBlock.GetMapCellRect(5, 2), below = MapBlock.GetMapCellRect(5, 3);
                for (int i = 0; i < 6 && mb.ownerId != w.Device; i++)
                {
                    CloseWindows(w);
                    w.Host.Click(fort.x + fort.width / 2, fort.y + fort.height / 2);
                    StartFight(w);
                    w.Host.Click("AutoFight");
                    Result(w);
                    CloseWindows(w);
                    w.Host.Click("Click2Quit");
                }
                Assert.True(JobWorld.Until(() => Globals.Me.hashMapCities.Contains(mb.MapId), 10), w.Host.Screen());
                CloseWindows(w);
                w.Host.Click(below.x + below.width / 2, below.y + below.height / 2);
                Assert.True(JobWorld.Until(() => (hero.xpos, hero.ypos) == (5, 3), 15), w.Host.Screen());
                w.Host.Click(fort.x + fort.width / 2, fort.y + fort.height / 2);
                Assert.True(w.Host.WaitFor("menus/city/mapcity", 15), w.Host.Screen());
                // Its troop camp produces (refreshtroops sends id -1 and the block's mapid).
                CloseWindows(w);
                w.Host.Click("buildings/TroopCamp");
                w.Host.Click("Produce");
                w.Host.Click("menus/ok");
                GameCity mc = (GameCity)Globals.Me.hashMapCities[mb.MapId];
                Assert.True(mc.ProduceNum > 0 && w.Host.WaitFor("NowProduce : " + mc.ProduceNum, 5), w.Host.Screen());
                Assert.Contains("<recruitnum>" + mc.ProduceNum + "<", w.Web("getcityinfo", "id=-1&mapid=" + mb.MapId));
                // A mine's upgrade there is queued (its cost taken) and finished for diamonds, on both
                // sides: updatebuilditem and updatecitybuilding send id -1 and no mapid.
                w.Host.Click("Return");
                CloseWindows(w);
                int wood = Globals.Me.AllResources.wood;
                w.Host.Click("buildings/woodKuang");
                w.Host.Click("Upgrade");
                Assert.True(Globals.Me.AllResources.wood < wood && Globals.Me.BuildingItems.Count == 1, w.Host.Screen());
                Assert.Contains("<wood>" + Globals.Me.AllResources.wood + "<", w.Web("getuserresource", "ownerid=" + w.Device));
                CloseWindows(w);
                w.Host.Click("buildings/woodKuang");
                w.Host.Click("QuickUpgrade");
                w.Host.Click("menus/ok");
                Assert.True(JobWorld.Until(() => w.Web("getcityinfo", "id=-1&mapid=" + mb.MapId).Contains("<woodKuang>2<"), 10), w.Host.Screen());
                Assert.Equal(2, mc.CityBuildings[(int)BuildingType.woodKuang]);
            }
        }

        [Fact]
        public void J2_NewPlayerCreatesTheHeroAndTheDreamFightAfterTheStoryRunsToItsResult()
        {
            using (var w = new JobWorld())
            {
                w.Start();
                w.Host.Click(400, 240);
                Assert.True(w.Host.WaitFor("menus/createhero", 30), w.Host.Screen());
                w.Host.Click("menus/unionno");
                w.Host.Click("heros/players/3/card");
                Assert.Contains("menus/createhero1", w.Host.Screen());
                var field = PlayerLoop.LastFrame.Items.Find(i => i.Kind == "field");
                w.Host.Click(field.Rect.x + 5, field.Rect.y + 5);
                Assert.Contains("\"Dreamer\"", w.Host.Type("Dreamerly"));
                Assert.Contains("menus/step1", w.Host.Click("menus/createhero1"));
                Assert.Contains("<name>Dreamer</name>", w.Web("login", "deviceid=" + w.Device));
                Assert.Contains("menus/step2", w.Host.Click("menus/step1"));
                w.Host.Click("menus/step2");
                BattleAgent ba = StartFight(w);
                Assert.Equal(("Dreamer", 3), (Globals.Me.PlayerHero.name, Globals.Me.PlayerHero.typeid));
                Assert.Equal(CombatType.NEWPLAYER, ba.combatType);
                // Card 1 hits with a chance of 0.9 (one fight in five outlives the first cast):
                // it is cast on each prompt until the fight's result.
                for (int turn = 1; ba.combatAward == null; turn++)
                {
                    w.Host.Click("cards/1");
                    w.Host.Click(((ClientCombatHero)ba.Enemies[0]).picurl);
                    w.Host.Click("CastCard");
                    Assert.True(JobWorld.Until(() => ba.combatAward != null ||
                        ba.Turns > turn && PlayerLoop.LastFrame.AllText().Contains("SelectCard"), 30), w.Host.Screen());
                }
                Assert.True(Result(w).IsWin);
                w.Host.Click("Click2Quit");
                Assert.True(w.Host.WaitFor("animations/TroopMove/green", 30), w.Host.Screen());
                Assert.Equal(ServerTroop(w, Globals.Me.PlayerHero.id), Globals.Me.PlayerHero.Troop.num);
                Assert.True(Globals.Me.IsTaskCompleted(TaskName.CombatInDream));
                Assert.Contains("<tasks>1", w.Web("getachievements", "ownerid=" + w.Device));
            }
        }

        static CombatHero Fighter(int id, CombatRole role, CombatType ct, int mp) =>
            new CombatHero($"<combathero><seed>{id * 7}</seed><id>{id}</id><name>h{id}</name><ismain>False</ismain>" +
                $"<ownerid>o{id}</ownerid><ownername>n</ownername><imgpath>heros/3</imgpath><herotype>0</herotype>" +
                $"<combatrole>{(int)role}</combatrole><combatid>c</combatid><combattype>{(int)ct}</combattype>" +
                $"<strength>10</strength><intelligence>0</intelligence><agile>0</agile><luck>0</luck><magicpower>{mp}</magicpower>" +
                "<rank>1</rank><exp>0</exp><basehp>1000</basehp><hp>300</hp><isready>True</isready><trooptype>10</trooptype>" +
                "<talentmask>0</talentmask><raceid>0</raceid><cards></cards></combathero>");

        [Fact]
        public void CooldownMpRolesAndTheSeededReplayAreTheSharedRules()
        {
            CommonData.Init();
            // who is an enemy: the player's side against the target's side; everyone in a compete fight
            var me = Fighter(1, CombatRole.Zhugong, CombatType.AttackMonster, 12);
            Assert.True(me.IsEnemy(Fighter(2, CombatRole.Fanzhei, CombatType.AttackMonster, 0)));
            Assert.False(me.IsEnemy(Fighter(3, CombatRole.Zhongchen, CombatType.AttackMonster, 0)));
            Assert.True(Fighter(4, CombatRole.Zhugong, CombatType.Compete, 0).IsEnemy(Fighter(5, CombatRole.Zhugong, CombatType.Compete, 0)));

            // cooldown and MP: a cast spends the cost and restarts the count; one beyond the MP fails
            Card c = new Card(1) { id = 9 };
            me.skillCards.Add(c);
            Assert.True(c.turnsOfNotUse >= c.cd);
            var foe = Fighter(2, CombatRole.Fanzhei, CombatType.AttackMonster, 0);
            Assert.True(me.ExecuteCard(c, foe, new ArrayList { foe, me }));
            Assert.Equal((-1, 7), (c.turnsOfNotUse, me.MagicPower));
            me.ExecuteCDs();
            Assert.Equal(0, c.turnsOfNotUse);
            Assert.True(me.ExecuteCard(c, foe, new ArrayList { foe, me }));
            Assert.False(me.ExecuteCard(c, foe, new ArrayList { foe, me }));

            // the same records, seeds and actions give the same end on the client and the server
            int[] Replay()
            {
                var a = Fighter(1, CombatRole.Zhugong, CombatType.AttackMonster, 50);
                var b = Fighter(2, CombatRole.Fanzhei, CombatType.AttackMonster, 50);
                var ca = new Card(1) { id = 1 };
                var cb = new Card(1) { id = 1 };
                for (int turn = 0; turn < 3; turn++)
                {
                    a.ExecuteStatusAttributeCmd();
                    a.ExecuteCard(ca, b, new ArrayList { b, a });
                    a.ExecuteCDs();
                    b.ExecuteStatusAttributeCmd();
                    b.ExecuteCard(cb, a, new ArrayList { b, a });
                    b.ExecuteCDs();
                }
                return new[] { a.HP, b.HP, a.MagicPower, a.Strength };
            }
            Assert.Equal(Replay(), Replay());
        }
    }
}
