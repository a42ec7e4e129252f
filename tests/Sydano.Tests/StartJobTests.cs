using Sydano.Common.Client;
using UnityEngine;
using Xunit;

namespace Sydano.Tests
{
    // J1 start-up, J2 new player, J3 map screen: through the scenes and the player loop.
    public class StartJobTests
    {
        [Fact]
        public void J1_LoaderInitialisesLogsInAndOpensCreateForANewDevice()
        {
            using (var w = new JobWorld())
            {
                w.Start();
                Assert.Contains("初始化成功", w.Host.Screen());
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(w.DataPath, "cardtype.xml")));
                Assert.True(Globals.IsNewUser());
                Assert.Contains("scene Create", w.Host.Click(400, 240));
            }
        }

        [Fact]
        public void J1_WrongGameCenterShowsTheFailureTextAndAClickQuits()
        {
            using (var w = new JobWorld(gameCenterPath: "/nowhere"))
            {
                w.Host.Start();
                Assert.True(w.Host.WaitFor("初始化失败", 60), w.Host.Screen());
                w.Host.Click(400, 240);
                Assert.True(JobWorld.Until(() => !w.Host.Running, 10));
            }
        }

        [Fact]
        public void J2_NewPlayerChoosesFactionAndPortraitNamesAndCreatesTheHero()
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
                Assert.Contains("\"Bobbing\"", w.Host.Type("Bobbington"));
                Assert.Contains("menus/step1", w.Host.Click("menus/createhero1"));
                Assert.Contains("<name>Bobbing</name>", w.Web("login", "deviceid=" + w.Device));
                Assert.Contains("menus/step2", w.Host.Click("menus/step1"));
                w.Host.Click("menus/step2");
                Assert.True(w.Host.WaitFor("scene Game", 30), w.Host.Screen());
                Assert.Equal("Bobbing", Globals.Me.PlayerHero.name);
                Assert.Equal(3, Globals.Me.PlayerHero.typeid);
            }
        }

        [Fact]
        public void J3_MapShowsTheBlockItsObjectsTheHeroAndFollowsTheGps()
        {
            using (var w = new JobWorld())
            {
                w.EnterMap("Mapper");
                Assert.True(w.Host.WaitFor("animations/TroopMove/green", 30), w.Host.Screen());
                string screen = w.Host.Screen();
                Assert.Contains("10978, 9697", screen);
                Assert.Contains("\"Mapper\"", screen);
                Assert.Contains("monsters/default/", screen);
                Assert.Contains("\"1000\"", screen);
                string block = Globals.Me.PlayerHero.mapid;
                Assert.NotNull(Globals.mapAgent.CurrentMapBlock);
                Assert.Equal(block, Globals.mapAgent.CurrentMapBlock.MapId);

                // The phone reports a place a few blocks east, as the native GPS callback does.
                var gps = (GPSHelper)GameObject.Find("Map").GetComponent("GPSHelper");
                gps.UpdateGPS("121.60#28.86833");
                Assert.True(JobWorld.Until(() => Globals.Me.PlayerHero.mapid != block, 10));
                Assert.Contains("<mapid>" + Globals.Me.PlayerHero.mapid + "</mapid>", w.Web("getheroinfo", "id=" + Globals.Me.PlayerHero.id));
            }
        }
    }
}
