/*
 * Checks the shared library with no client running: PDUs round-trip through bytes and zlib, a
 * message queue's sender blocks until its own message is done, prototype tables download from the
 * game center, map ids follow from coordinates, and the server router picks endpoints. These tests
 * write to static CommonGlobals, so they share one xUnit collection, and a test that changes the
 * tables restores them with CommonData.Init.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zlib;
using Sydano.Common;
using Xunit;

namespace Sydano.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so the static CommonGlobals tables
    /// cannot change under a running test.
    /// </summary>
    [Collection("CommonGlobals")]
    public class CommonTests
    {
        [Fact]
        public void PduTravelsAsCompressedBytesAndParsesBack()
        {
            CommonData.Init();
            GetCombatActionPdu req = GetCombatActionPdu.createRequestPDU("g", "c1", 5, CombatHeroType.Hero);
            // ToBytes followed by FromMsg must give back an equal PDU; FromMsg returns an array
            // because one buffer may hold several PDUs.
            GetCombatActionPdu back = new GetCombatActionPdu(PDU.FromMsg(req.ToBytes())[0]);
            Assert.Equal(req.ToString(), back.ToString());
            Assert.Equal(("getcombataction", "g", "", false), (back.Action, back.UserGuid, back.RetMsg, back.isResponse));
            // A request has no response fields, so reading one throws instead of giving a default.
            Assert.Throws<NotImplementedException>(() => back.CardId);
            Assert.Throws<NotImplementedException>(() => back.RetCode);
            Assert.Throws<NotImplementedException>(() => LoadHeroPdu.createRequestPDU("g", "1_2_0").hashHeros);

            // several responses in one zlib blob; an unterminated tail is ignored
            Hashtable heros = new Hashtable { { 5L, new Hero { id = 5, mapid = "1_2_0", ownerid = "o", ownerName = "Olga",
                typeid = 3, exp = 100, rank = 3, bMainHero = true, xpos = 1, ypos = 2 } } };
            // Three responses back to back, followed by the truncated start of a PDU that FromMsg
            // must drop.
            string msg = GetCombatActionPdu.createResponsePDU("g", ErrorCode.ServerBusy, "busy", "c1", 5, CombatHeroType.Hero, 7, "Monster_3").ToString()
                + QuickJoinCombatPdu.createResponsePDU("g", ErrorCode.Success, "", "c2", "1_2_0", 5, -1, CombatType.Compete, "127.0.0.1", 9003).ToString()
                + LoadHeroPdu.createResponsePDU("g", ErrorCode.Success, "", "1_2_0", heros).ToString() + "<pdu><key>";
            // The text is encoded as UTF-16 before zlib compression, which is the form FromMsg is
            // shown to accept here.
            PDU[] pdus = PDU.FromMsg(ZlibStream.CompressBuffer(Encoding.Unicode.GetBytes(msg)));
            Assert.Equal(3, pdus.Length);
            GetCombatActionPdu act = new GetCombatActionPdu(pdus[0]);
            Assert.Equal((true, ErrorCode.ServerBusy, "busy", 7, "Monster_3"), (act.isResponse, act.RetCode, act.RetMsg, act.CardId, act.TargetKey));
            QuickJoinCombatPdu qj = new QuickJoinCombatPdu(pdus[1]);
            Assert.Equal(("c2", "127.0.0.1", 9003), (qj.CombatId, qj.Ip, qj.Port));
            // a loadhero record carries no name or limits: they come from the hero type
            Hero h = (Hero)new LoadHeroPdu(pdus[2]).hashHeros[5L];
            // The record gives rank 3 and exp 100, but the name and the troop limit come from hero
            // type 3 in CommonData: that type's maxtroop is 200, yet this rank-3 hero reports 400.
            Assert.Equal(("Olga", 3, true, 100, "Archer", 400), (h.ownerName, h.rank, h.bMainHero, h.exp, h.name, h.maxTroopNum));
        }

        [Fact]
        public void SendMessageWaitsUntilItsOwnMessageIsDone()
        {
            MessageQueue q = new MessageQueue();
            MessageQueue.Message m1 = new MessageQueue.Message(), m2 = new MessageQueue.Message();
            // SendMessage blocks its task until the receiver calls Done on that same message.
            Task s1 = Task.Run(() => q.SendMessage(ref m1));
            // Until returns false if nothing is queued within the limit.
            Assert.True(JobWorld.Until(() => q.PeekMessage() != null, 5));
            MessageQueue.Message first = q.GetMessage();
            Task s2 = Task.Run(() => q.SendMessage(ref m2));
            Assert.True(JobWorld.Until(() => q.PeekMessage() != null, 5));
            // another queue made meanwhile (each MessageBox makes one) does not strand the senders
            new MessageQueue();
            // Done on the first message frees only its own sender: s1 finishes, while s2 is still
            // waiting 300 ms later.
            first.Done();
            Assert.True(s1.Wait(5000));
            Assert.False(s2.Wait(300));
            // The second message is read and marked done, which releases s2.
            q.GetMessage().Done();
            Assert.True(s2.Wait(5000));
        }

        [Fact]
        public void PrototypesLoadFromGameCenterOrStayNull()
        {
            // A unique temp folder is handed to InitProtoType and deleted at the end.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string cards = "<cardtype ver=\"1.0\"><card id=\"1\"><description>no error</description></card></cardtype>";
            // Only getcardtype gets a table; every other path is answered with an error text.
            using (Web web = new Web(path => path == "getcardtype" ? cards : "invalid key"))
            {
                // Hero types point at loopback port 1, where nothing listens, so that fetch fails
                // with a refused connection.
                CommonGlobals.serverRouter = new ServerRouter { getCardType_Url = web.Url + "getcardtype", getMonsterType_Url = web.Url + "getmonstertype",
                    getTips_Url = web.Url + "gettips", getHeroType_Url = "http://127.0.0.1:1/getherotype" };
                Utils.InitProtoType(dir, "k", "t");
                // card text may say "error"; an error reply or a refused connection leaves its table null
                Assert.Equal(cards, CommonGlobals.xmlCardType);
                Assert.Equal((null, null, null), (CommonGlobals.xmlMonsterType, CommonGlobals.xmlTips, CommonGlobals.xmlHeroType));
            }
            Directory.Delete(dir, true);
            // Puts back the tables this test replaced, for the tests that follow.
            CommonData.Init();
        }

        [Fact]
        public void MapIdMaths()
        {
            // Latitude 0, longitude 0 lands on block row 11650, column 6553, zoom 0, at cell
            // column 6, row 4.
            Utils.LonLat2MapIdxPos(0, 0, out string mapid, out int x, out int y);
            Assert.Equal(("11650_6553_0", 6, 4), (mapid, x, y));
            Utils.LonLat2MapIdxPos(28.86833, 121.54399, out mapid, out x, out y);
            Assert.Equal(("9697_10978_0", 9, 4), (mapid, x, y));
            // and back from a cell (column 0, row 4) to a place inside it
            Utils.MapIdxPos2LonLat("9697_10978_0", 0, 4, out double lat, out double lon);
            Utils.LonLat2MapIdxPos(lat, lon, out mapid, out x, out y);
            Assert.Equal(("9697_10978_0", 0, 4), (mapid, x, y));

            Assert.Equal("11650_6553_0", Utils.Mapid2ZoomMapid("11650_6553_0", 0));
            // At zoom 2 both numbers are divided by 8 and truncated: 11650/8 = 1456.25 gives 1456,
            // and 6553/8 = 819.125 gives 819.
            Assert.Equal("1456_819_2", Utils.Mapid2ZoomMapid("11650_6553_0", 2));
            // 11651 and 6553 still divide to 1456 and 819, so that block is inside; 6563 divides
            // to 820, so the next block is outside.
            Assert.True(Utils.ContainsMapBlock("1456_819_2", "11651_6553_0"));
            Assert.False(Utils.ContainsMapBlock("1456_819_2", "11650_6563_0"));
        }

        /// <summary>
        /// A map server covering longitudes from left to right between latitudes -85 and 85; its
        /// picture port is the data port plus one.
        /// </summary>
        static string MapSvr(int port, double left, double right) =>
            $"<svr><ip>127.0.0.1</ip><dataport>{port}</dataport><picport>{port + 1}</picport><blockleft>{left}</blockleft>" +
            $"<blockright>{right}</blockright><blocktop>85</blocktop><blockbottom>-85</blockbottom></svr>";

        /// <summary>
        /// A battle server entry; only svrtype 0 is taken as a battle server.
        /// </summary>
        static string BattleSvr(int port, int type) =>
            $"<svr><ip>127.0.0.1</ip><port>{port}</port><svrtype>{type}</svrtype></svr>";

        [Fact]
        public void RouterPicksMapServersByBoundsAndBattleServersInTurn()
        {
            CommonData.Init();
            string servers = "<servers><mapsvrs>" + MapSvr(9001, -179.9, 0) + MapSvr(9011, 0, 179.9) + "</mapsvrs><battlesvrs>"
                + BattleSvr(9003, 0) + BattleSvr(9004, 1) + BattleSvr(9005, 0) + "</battlesvrs></servers>";
            using (Web web = new Web(path => servers))
            {
                ServerRouter r = new ServerRouter { getMapServer_Url = web.Url + "getmapserver" };
                // The fetch is signed: key is the MD5 of the passed key followed by the query
                // text, here MD5 of ktmp=1, and a token follows. From the reply, only 9003 and
                // 9005 become battle servers, handed out in turn starting at 9005.
                r.UpdateServers("k");
                Assert.StartsWith("getmapserver?tmp=1&key=" + Utils.EncodeMD5("ktmp=1") + "&token=", web.Requests[0]);
                // Column 6000 lies west of longitude 0 and falls in the first server's range;
                // column 7000 lies east and falls in the second server's range.
                Assert.Equal(9001, r.MapDataEp("11650_6000_0").Port);
                Assert.Equal(9011, r.MapDataEp("11650_7000_0").Port);
                Assert.Equal(9012, r.MapPicEp("11650_7000_0").Port);
                // bounds are exclusive: column 6553 (longitude 0) and rows north of latitude 85 (row 38) have no server
                Assert.Null(r.MapDataEp("11650_6553_0"));
                Assert.Null(r.MapDataEp("38_6000_0"));
                // svrtype 1 is not a battle server
                Assert.Equal(new[] { 9005, 9003, 9005 }, new[] { r.BattleEp.Port, r.BattleEp.Port, r.BattleEp.Port });
                // a failed refresh leaves no server to hand out
                servers = "invalid key";
                // This time the reply is an error text, and the earlier server list is dropped
                // instead of kept.
                r.UpdateServers("k");
                Assert.Null(r.BattleEp);
            }
        }
    }
}
