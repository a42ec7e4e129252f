/*
 * Runs the start-up and map job tests. Each test builds a JobWorld, which starts the server
 * process and points the game at it through environment variables, then drives the game through
 * the Host and checks both screen text and the static Globals. Tests therefore share state and run
 * one at a time.
 */
using System.Net;
using System.Net.Sockets;
using Sydano.Common;
using Sydano.Common.Client;
using UnityEngine;
using Xunit;

namespace Sydano.Tests
{
    // J1 start-up and J3 map screen (J2, with its fight, is in BattleJobTests): through the scenes and the player loop.
    public class StartJobTests
    {
        [Fact]
        public void J1_LoaderInitialisesLogsInAndOpensCreateForANewDevice()
        {
            // A fresh device has no hero on the server, so after the loader the first click must
            // open Create.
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
            // The "/nowhere" path is appended to the game-center address, so initialisation fails.
            // Host.Start is called directly because JobWorld.Start would wait for the success
            // text.
            using (var w = new JobWorld(gameCenterPath: "/nowhere"))
            {
                w.Host.Start();
                Assert.True(w.Host.WaitFor("初始化失败", 60), w.Host.Screen());
                w.Host.Click(400, 240);
                Assert.True(JobWorld.Until(() => !w.Host.Running, 10));
            }
        }

        [Fact]
        public void J3_MapShowsTheBlockItsObjectsTheHeroAndFollowsTheGps()
        {
            using (var w = new JobWorld())
            {
                // EnterMap creates the hero on the server before the game starts, so the loader
                // leads to the map instead of Create.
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

                // A monster the server puts on the centre cell keeps it, as the first object on any cell does.
                MapBlock mb = Globals.mapAgent.CurrentMapBlock;
                // Reusing the monid of the block's first monster gives the injected monster a type
                // the client already knows.
                string monster = "<monster><id>9</id><mapid>" + block + "</mapid><xpos>5</xpos><ypos>2</ypos><monid>"
                    + ((Monster)mb.arrayMonsters[0]).monid + "</monid><num>10</num><inbattle>False</inbattle></monster>";
                string info = "<ownerid></ownerid><level>0</level><province></province><city></city><district></district><name>" + mb.name + "</name>";
                byte[] pdu = LoadResourcePdu.createResponsePDU(Globals.Me.guidUser, ErrorCode.Success, "", block, info, "", monster, "", "").ToBytes();
                // The PDU goes straight to the port of the client's own map socket, skipping the
                // server, as if the server had sent a load response.
                using (var u = new UdpClient())
                    u.Send(pdu, pdu.Length, new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)Globals.clientMapData.Client.LocalEndPoint).Port));
                Assert.True(JobWorld.Until(() => mb.Matrix[5, 2] is Monster, 5));
                Assert.DoesNotContain("InvalidCast", w.Host.Wait(0.5));

                // The phone reports a place a few blocks east, as the native GPS callback does.
                w.Host.Gps("121.60#28.86833");
                Assert.Equal(121.60, Globals.playerLongitude, 2);   // what the half-minute poll reads
                string east;
                int x, y;
                // Computes the block the new position falls in, so the test can wait for the hero
                // to move there.
                Sydano.Common.Utils.LonLat2MapIdxPos(28.86833, 121.60, out east, out x, out y);
                Assert.NotEqual(block, east);
                Assert.True(JobWorld.Until(() => Globals.Me.PlayerHero.mapid == east, 10), Globals.Me.PlayerHero.mapid);
                // The server must also have saved the move, not only the client.
                Assert.Contains("<mapid>" + Globals.Me.PlayerHero.mapid + "</mapid>", w.Web("getheroinfo", "id=" + Globals.Me.PlayerHero.id));
                // A malformed report is a script error: shown, and the game goes on.
                Assert.Contains("FormatException", w.Host.Gps("abc#def"));
                Assert.True(w.Host.Running);
            }
        }
    }
}
