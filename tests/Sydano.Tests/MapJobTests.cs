/*
 * Drives the game through its player loop inside a JobWorld, tapping screen points and named items
 * and reading the screen text. It also checks the client's globals and the server's records
 * through web calls. Each job test logs in a device, creates its hero, runs an optional
 * preparation against the server, then starts the client and clears task popups through Enter.
 * After that it walks, digs, builds, zooms, chats or transfers and checks both sides. Other
 * creates extra players, Peer sends raw UDP PDUs as a second client, and pathfinding and dig
 * credit are also tested directly on the shared state.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using Sydano.Common;
using Sydano.Common.Client;
using UnityEngine;
using Xunit;

namespace Sydano.Tests
{
    // J4 move, J5 dig, J6 build a city, J8 zoom, J9 heroes, J10 chat and friends: through the
    // player loop against the server stand-in; then the rules they rest on.
    public class MapJobTests
    {
        // Map panel buttons (800x480): City, Zoom, Bag, hero portrait, Transfer, Dig.
        const float PanelY = 440, CityBtn = 149, ZoomBtn = 241, BagBtn = 334, HeroBtn = 446, TransferBtn = 632, DigBtn = 736;

        // Another device's datagrams (a second client).
        sealed class Peer : IDisposable
        {
            /// <summary>
            /// Bound to a free loopback port; the server's replies come back to it.
            /// </summary>
            readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            readonly IPEndPoint to;
            /// <summary>
            /// The ten-second timeout makes Receive throw instead of hanging when nothing arrives.
            /// </summary>
            public Peer(int port) { to = new IPEndPoint(IPAddress.Loopback, port); udp.Client.ReceiveTimeout = 10000; }
            public void Send(PDU p) { byte[] b = p.ToBytes(); udp.Send(b, b.Length, to); }
            /// <summary>
            /// Reads datagrams until one carries a PDU with the given action; PDUs with other
            /// actions, in that datagram or in earlier ones, are discarded.
            /// </summary>
            public PDU Receive(string action)
            {
                for (IPEndPoint from = null; ; )
                    foreach (PDU p in PDU.FromMsg(udp.Receive(ref from)))
                        if (p.Action == action)
                            return p;
            }
            public void Dispose() { udp.Close(); }
        }

        // Another player whose hero stands where the game's does.
        static string Other(JobWorld w, string name)
        {
            // The device id is the world's device plus name, so it differs from the player's.
            string dev = w.Device + name;
            // Uses the same coordinates the player logs in with, which map to block 9697_10978_0.
            w.Web("login", "deviceid=" + dev + "&latitude=28.86833&longitude=121.54399");
            // Hero type 2 and race 1, unlike the player's type 0 and race 0; the returned id is
            // used as the owner in later calls.
            w.Web("createhero", "name=" + name + "&raceid=1&ownerid=" + dev + "&typeid=2");
            return dev;
        }

        // The player hero and what prepare adds, then the game on the map, task accepted.
        static void Enter(JobWorld w, Action prepare = null)
        {
            w.Web("login", "deviceid=" + w.Device + "&latitude=28.86833&longitude=121.54399");
            // createhero answers with the new hero's numeric id, and any other answer fails here.
            Assert.Matches("^[0-9]+$", w.Web("createhero", "name=Mover&raceid=0&ownerid=" + w.Device + "&typeid=0"));
            // prepare runs before Start, so its server changes are already in the data the client
            // loads.
            if (prepare != null)
                prepare();
            w.Start();
            // A tap in the centre of the 800x480 screen.
            w.Host.Click(400, 240);
            Dismiss(w);
        }

        // Closes task awards and accepts the next task (the map takes no input before).
        static void Dismiss(JobWorld w)
        {
            // Takes at most four looks, half a second apart, and leaves early once the main frame
            // shows, though never on the first look.
            for (int i = 0; i < 4; i++)
            {
                string s = w.Host.Wait(0.5);
                if (s.Contains("\"Award\""))
                    w.Host.Click("menus/cancel");
                else if (s.Contains("接受任务"))
                    w.Host.Click("接受任务");
                else if (i > 0 && s.Contains("menus/mainframe"))
                    return;
            }
        }

        // Taps a cell at its upper edge and waits for the hero on mapid's cell tx,ty.
        static void Walk(JobWorld w, Hero h, int x, int y, string mapid, int tx, int ty)
        {
            // The tap lands one pixel below the cell's top edge, at its horizontal centre.
            Rect r = MapBlock.GetMapCellRect(x, y);
            w.Host.Click(r.x + r.width / 2, r.y + 1);
            // Waits up to 15 for the hero's block and cell, with the screen text as the failure
            // message.
            Assert.True(JobWorld.Until(() => h.mapid == mapid && h.xpos == tx && h.ypos == ty, 15), w.Host.Screen());
        }

        // Walks the hero to an empty cell next to it (not the fortified point).
        static void Step(JobWorld w, Hero h)
        {
            // The cells of the current block hold map objects, and null means an empty cell.
            object[,] m = Globals.mapAgent.CurrentMapBlock.Matrix;
            foreach (int[] d in new[] { new[] { -1, 0 }, new[] { 1, 0 }, new[] { 0, -1 }, new[] { 0, 1 } })
            {
                int x = h.xpos + d[0], y = h.ypos + d[1];
                // Only columns 0 to 10 and rows 1 to 4 are tried. Row 0 is left out, and the gate
                // J4 uses sits on row 0; cell 5,2 is skipped too. If no neighbour qualifies, the
                // hero stays where it is.
                if (x >= 0 && x < 11 && y >= 1 && y < 5 && m[x, y] == null && !(x == 5 && y == 2))
                {
                    Walk(w, h, x, y, h.mapid, x, y);
                    return;
                }
            }
        }

        static string Tag(string xml, string name)
        {
            // Returns the text of the first element with this name, up to the next tag: for
            // example <xpos>6</xpos> gives 6. It throws when the tag is missing.
            return xml.Split("<" + name + ">")[1].Split('<')[0];
        }

        // The server builds a city where the player hero stands.
        static void CityByServer(JobWorld w)
        {
            // login returns the player's hero record, which Tag reads below.
            string hero = w.Web("login", "deviceid=" + w.Device);
            // The server's UDP port is the world's port plus one.
            using (Peer p = new Peer(w.Port + 1))
            {
                p.Send(BuildCityPdu.createRequestPDU(w.Device, Tag(hero, "mapid"), int.Parse(Tag(hero, "xpos")),
                    int.Parse(Tag(hero, "ypos")), long.Parse(Tag(hero, "id")), 0));
                // Blocks until the buildcity reply arrives, so the city exists before the client
                // starts.
                p.Receive("buildcity");
            }
        }

        [Fact]
        public void J4_TapWalksTheHeroAGateChangesTheBlockAndTheOwnCityIsEntered()
        {
            using (var w = new JobWorld())
            {
                // The city is built on the hero's own cell, which is kept so the hero can walk
                // back onto it.
                Enter(w, () => CityByServer(w));
                Hero h = Globals.Me.ActiveHero;
                string home = h.mapid;
                int hx = h.xpos, hy = h.ypos;
                // After one step the server must already hold the new cell.
                Step(w, h);
                Assert.Contains("<xpos>" + h.xpos + "</xpos><ypos>" + h.ypos + "</ypos>", w.Web("getheroinfo", "id=" + h.id));
                // Back onto the own city: the city view opens.
                Walk(w, h, hx, hy, home, hx, hy);
                Assert.True(w.Host.WaitFor("buildings/CityHall", 10), w.Host.Screen());
            }
            using (var w = new JobWorld())
            {
                Enter(w);
                Hero h = Globals.Me.ActiveHero;
                // The gate on row 0; its target reads mapid#x#y, giving the block and cell where
                // the hero lands.
                Gate g = (Gate)Array.Find(Globals.mapAgent.CurrentMapBlock.arrayGates.ToArray(), o => ((Gate)o).ypos == 0);
                string[] t = g.target.Split('#');
                Walk(w, h, g.xpos, g.ypos, t[0], int.Parse(t[1]), int.Parse(t[2]));
                // The client must switch its current block to the target block.
                Assert.True(JobWorld.Until(() => Globals.mapAgent.CurrentMapBlock.MapId == t[0], 10));
                w.Host.Wait(1);
                // After a second the server record must show the same block and cell as the
                // client.
                Assert.Matches("<mapid>" + h.mapid + "</mapid>.*<xpos>" + h.xpos + "</xpos><ypos>" + h.ypos + "<", w.Web("getheroinfo", "id=" + h.id));
            }
        }

        [Fact]
        public void J5_DigFindsWhatTheServerDecidesAndCreditsItOnBothSides()
        {
            using (var w = new JobWorld())
            {
                Enter(w);
                Hero h = Globals.Me.ActiveHero;
                // The first dig, made before the Dig task is done, shows the digged menu and
                // completes the task.
                w.Host.Click(DigBtn, PanelY); // before the Dig task is done: a local award
                Assert.Contains("menus/digged", w.Host.Screen());
                Dismiss(w);
                Assert.True(Globals.Me.IsTaskCompleted(TaskName.Dig));
                var r = Globals.Me.AllResources;
                TBox b = Globals.Me.MyBoxes;
                // Sum of the four materials and the five box kinds; any find changes it.
                Func<int> total = () => r.wood + r.stone + r.iron + r.crystal + b.woodBox + b.ironBox + b.cuprumBox + b.silverBox + b.goldBox;
                int before = total();
                // Up to six digs, each on a fresh cell, stopping at the first one that changes the
                // sum.
                for (int i = 0; i < 6 && total() == before; i++)
                {
                    Step(w, h);
                    w.Host.Click(DigBtn, PanelY);
                    w.Host.Wait(1);
                }
                Assert.NotEqual(before, total());
                // The server must catch up with the client's wood, and then match its wood box
                // count.
                Assert.True(JobWorld.Until(() => w.Web("getuserresource", "ownerid=" + w.Device).Contains("<wood>" + r.wood + "</wood>"), 5));
                Assert.Contains("<woodbox>" + b.woodBox + "</woodbox>", w.Web("getusertbox", "ownerid=" + w.Device));
            }
        }

        [Fact]
        public void J6_TheCityButtonBuildsTheFirstCityOnTheHerosCell()
        {
            using (var w = new JobWorld())
            {
                // A recruited hero, so that the city lets the player back onto the map.
                Enter(w, () => w.Web("recruithero", "ownerid=" + w.Device + "&raceid=0&price=0"));
                // The City button, pressed with no city yet, builds on the hero's cell and opens
                // the city hall.
                w.Host.Click(CityBtn, PanelY);
                Assert.True(w.Host.WaitFor("buildings/CityHall", 15), w.Host.Screen());
                GameCity city = Globals.Me.ActiveCity;
                Assert.Single(Globals.Me.hashCities);
                Assert.Contains(city, Globals.mapAgent.CurrentMapBlock.arrayCities.ToArray());
                Assert.Contains("<name>" + city.name + "</name>", w.Web("login", "deviceid=" + w.Device));
                // The server must report 1000 wood after the build.
                Assert.Contains("<wood>1000</wood>", w.Web("getuserresource", "ownerid=" + w.Device));

                // Back on the map, off the city and onto it again: the city built this session opens.
                Dismiss(w);
                // A tap on the panel row at x 729, after which the map frame must come back.
                w.Host.Click(729, PanelY);
                Assert.True(w.Host.WaitFor("menus/mainframe", 10), w.Host.Screen());
                Hero h = Globals.Me.ActiveHero;
                Step(w, h);
                // Stepping off the city's cell and back onto it opens the city again, so a city
                // built this session is entered like a loaded one.
                Walk(w, h, city.xpos, city.ypos, city.mapid, city.xpos, city.ypos);
                Assert.True(w.Host.WaitFor("buildings/CityHall", 10), w.Host.Screen());
            }
        }

        [Fact]
        public void J9_BagArmsAndUnarmsHeroSwitchesAndTransferPointsSaveAndTeleport()
        {
            using (var w = new JobWorld())
            {
                Enter(w, () =>
                {
                    // Two recruited heroes, one free and one at price 2, so the hero button has
                    // another hero to switch to.
                    w.Web("recruithero", "ownerid=" + w.Device + "&raceid=0&price=0");
                    w.Web("recruithero", "ownerid=" + w.Device + "&raceid=0&price=2");
                });
                Hero h = Globals.Me.ActiveHero;
                Assert.Contains("\"Bag\"", w.Host.Click(BagBtn, PanelY));
                // Opens the first unarmed card by its prototype id, then arms it.
                w.Host.Click("cards/" + ((Card)h.CardsInHeroUnarmed[0]).cardId);
                w.Host.Click("Armed");
                Assert.Single(h.CardsInHeroArmed);
                Card card = (Card)h.CardsInHeroArmed[0];
                // The server record for this card must show the device as owner, this hero, and
                // armed 1.
                Assert.Contains("<id>" + card.id + "</id><ownerid>" + w.Device + "</ownerid><heroid>" + h.id + "</heroid><armed>1", w.Web("getheroinfo", "id=" + h.id));
                // Clears any popup before the next tap.
                Dismiss(w);
                w.Host.Click("Unarmed");
                // Unarming shows on the same card object.
                Assert.Equal(0, card.armed);
                w.Host.Click("Return");

                w.Host.Click(HeroBtn, PanelY);
                // The right arrow must make a different hero active.
                w.Host.Click("menus/rightarrow");
                Assert.NotEqual(h.id, Globals.Me.activeHeroId);
                w.Host.Click("menus/cancel");

                // The transfer steps use whichever hero is active now.
                h = Globals.Me.ActiveHero;
                string mapid = h.mapid;
                int x = h.xpos, y = h.ypos;
                Assert.Contains("TransferList", w.Host.Click(TransferBtn, PanelY));
                w.Host.Click("menus/markpoint");
                w.Host.Click("Mark");
                // The marked point is saved on the server with the block's name and the hero's
                // cell.
                Assert.Contains("<mapid>" + mapid + "</mapid><name>" + Globals.mapAgent.CurrentMapBlock.name + "</name><xpos>" + x + "</xpos>",
                    w.Web("gettransfer", "ownerid=" + w.Device));
                Step(w, h);
                w.Host.Click(TransferBtn, PanelY);
                w.Host.Click(Globals.mapAgent.CurrentMapBlock.name);
                w.Host.Click("| Transfer");
                // Transfer brings the hero back to the marked cell within 15.
                Assert.True(JobWorld.Until(() => h.xpos == x && h.ypos == y, 15), w.Host.Screen());
            }
        }

        [Fact]
        public void J10_ChatReachesTheOtherPartyVoicePlaysMessagesLoadAndFollowing()
        {
            using (var w = new JobWorld())
            using (var peer = new Peer(w.Port + 1))
            {
                string other = null;
                Enter(w, () => other = Other(w, "Peer"));
                // The peer asks for the heroes on the player's block and waits for the answer
                // before any chat is sent.
                peer.Send(LoadHeroPdu.createRequestPDU(other, Globals.Me.PlayerHero.mapid));
                peer.Receive("loadhero");
                w.Host.Click("menus/qipao");
                Assert.Contains("VoiceChat", w.Host.Screen());

                // World text and voice reach the other client; the World list plays the voice.
                var field = PlayerLoop.LastFrame.Items.Find(i => i.Kind == "field");
                // The text field is taken from the last drawn frame and tapped to focus it.
                w.Host.Click(field.Rect.x + 5, field.Rect.y + 5);
                w.Host.Type("hello world");
                w.Host.Click("Send");
                ChatMessage got = new ChatPdu(peer.Receive("chat")).MessageContent;
                // The peer must receive the world text, with the device as speaker.
                Assert.Equal(w.Device + ":hello world", got.SpeakerId + ":" + got.Text);
                // The field can be emptied again.
                w.Host.Click(field.Rect.x + 5, field.Rect.y + 5);
                w.Host.Type("oops");
                // Typing an empty string must clear the field.
                w.Host.Type("");
                Assert.Equal("", PlayerLoop.LastFrame.Items.Find(i => i.Kind == "field").Text);

                w.Host.Click("VoiceChat");
                ChatPdu voice = new ChatPdu(peer.Receive("chat"));
                Assert.Equal(ChatType.Voice, voice.MessageContent.Type);
                Assert.True(w.Host.WaitFor("menus/voice", 5), w.Host.Screen());
                int sounds = PlayerLoop.Sounds.Count;
                w.Host.Click("menus/voice");
                // Tapping the voice entry in the world list must add a played sound.
                Assert.True(JobWorld.Until(() => PlayerLoop.Sounds.Count > sounds, 5));

                // The friend list holds the hero around; its menu follows it and picks it for Private.
                w.Host.Click("Friend");
                // The second hero icon is tapped twice, after which the follow item is read from
                // the frame.
                Assert.True(w.Host.WaitFor("heros/2/icon", 5), w.Host.Screen());
                w.Host.Click("heros/2/icon");
                w.Host.Click("heros/2/icon");
                Rect item = PlayerLoop.LastFrame.Items.Find(i => i.Name == "menus/follow").Rect;
                w.Host.Click(item.x + 5, item.y + 5);
                // Following stores the other device on the server as a followed owner.
                Assert.Contains("<ownerid>" + other + "</ownerid>", w.Web("loadfriends", "followerid=" + w.Device));
                w.Host.Click("heros/2/icon");
                // The private chat item makes the peer the target of the Private tab.
                item = PlayerLoop.LastFrame.Items.Find(i => i.Name == "menus/privatechat").Rect;
                w.Host.Click(item.x + 5, item.y + 5);
                w.Host.Click("Close");
                w.Host.Click("menus/qipao");
                w.Host.Click("Private");
                w.Host.Click(field.Rect.x + 5, field.Rect.y + 5);
                w.Host.Type("just you");
                w.Host.Click("Send");
                ChatPdu secret = new ChatPdu(peer.Receive("chat"));
                // The private text goes out with Personal range and the peer as its target.
                Assert.Equal(ChatRange.Personal + ":" + other, secret.Range + ":" + secret.MessageContent.TargetId);

                // A private text arrives filed under its sender, not in World, and loads again; the
                // Message tab lists the conversation; unfollow.
                Hero me = Globals.Me.PlayerHero, them = new Hero { ownerid = other, ownerName = "Peer" };
                // The peer sends a private text from its hero to the player's hero.
                peer.Send(ChatPdu.createRequestPDU(other, ChatRange.Personal, new ChatMessage(them, me, "psst", ChatType.Text)));
                // The conversation with the peer holds 2 texts, the one sent and the one received.
                // The world list still holds only its 2: the world text and the voice.
                Assert.True(JobWorld.Until(() => ((ArrayList)Globals.Me.ChatMessages[other]).Count == 2, 5));
                Assert.Equal(2, Globals.mapAgent.arrayWorldMessages.Count);
                // The server keeps the received text for the player.
                Assert.Contains("<text>psst</text>", w.Web("loadmessages", "ownerid=" + w.Device));
                w.Host.Click("Friend");
                Assert.Contains("MessageCount:2", w.Host.Click("Message"));

                // MakeFriend with false unfollows, so the server's list must no longer name the
                // peer.
                Assert.True(Globals.Me.MakeFriend(them, false));
                Assert.DoesNotContain(other, w.Web("loadfriends", "followerid=" + w.Device));
            }
        }

        [Fact]
        public void J8_ZoomBrowsesProvincesAndBlocksInspectsAHeroAndLeaves()
        {
            using (var w = new JobWorld())
            {
                // A second player on the same spot, to be found in the zoom view.
                Enter(w, () => Other(w, "Dan"));
                Assert.Contains("\"Land\"", w.Host.Click(ZoomBtn, PanelY));
                // The zoom view offers its task; its window takes the presses until it is accepted.
                Assert.True(w.Host.WaitFor("接受任务", 10), w.Host.Screen());
                w.Host.Click("接受任务");
                // A tap on the zoomed map, after which the expected province label must show.
                w.Host.Click(302, 267);
                Assert.True(w.Host.WaitFor("西藏", 10), w.Host.Screen());
                Dismiss(w);
                Assert.DoesNotContain("\"0, 0\"", w.Host.Screen());

                // A side button at 60,141; the palaces and arrows it brings up are then read from
                // the frame.
                w.Host.Click(60, 141);
                // A palace whose centre no arrow covers: the arrows take the presses they cover.
                var buttons = new System.Collections.Generic.List<GUIItem>(PlayerLoop.LastFrame.Buttons());
                // Takes the centres of the palace buttons and keeps the first one that lies inside
                // no button whose name contains btn.
                Vector2 palace = buttons.FindAll(b => b.Name.Contains("menus/palace")).ConvertAll(b => new Vector2(b.Rect.x + b.Rect.width / 2, b.Rect.y + b.Rect.height / 2))
                    .Find(c => !buttons.Exists(a => a.Name.Contains("btn") && a.Rect.Contains(c)));
                w.Host.Click(palace.x, palace.y);
                // Pressing that palace completes the ZoomNearby task.
                Assert.True(Globals.Me.IsTaskCompleted(TaskName.ZoomNearby), w.Host.Screen());
                Rect mine = PlayerLoop.LastFrame.FindButton("menus/myplace").Rect;
                w.Host.Click(mine.x + 5, mine.y + 5);
                // myplace shows the current block's name.
                Assert.Contains("\"" + Globals.mapAgent.CurrentMapBlock.name + "\"", w.Host.Screen());
                w.Host.Click("menus/rightbtn");
                // The right arrow moves the view until myplace is gone, and the left arrow brings
                // it back.
                Assert.True(JobWorld.Until(() => !w.Host.Screen().Contains("menus/myplace"), 10));
                w.Host.Click("menus/leftbtn");
                Assert.True(w.Host.WaitFor("menus/myplace", 10), w.Host.Screen());

                w.Host.Click(60, 222);
                w.Host.Click(mine.x + 5, mine.y + 5);
                // The other player's label is picked from below y 336, and the tap goes 20 pixels
                // above it, onto the hero, opening its info at level 1.
                var dan = PlayerLoop.LastFrame.Items.Find(i => i.Text == "Dan" && i.Rect.y > 336);
                w.Host.Click(dan.Rect.x + dan.Rect.width / 2, dan.Rect.y - 20);
                Assert.True(w.Host.WaitFor("Level : 1", 5), w.Host.Screen());
                w.Host.Click("menus/cancel");
                // The side button at 60,299 leaves the zoom view for the map frame.
                w.Host.Click(60, 299);
                Assert.True(w.Host.WaitFor("menus/mainframe", 5), w.Host.Screen());

                // Blocks met in the zoom view (ids of zoom 2) leave the full cache as others do.
                using (var p = new Peer(((IPEndPoint)Globals.clientMapData.Client.LocalEndPoint).Port))
                    for (int i = 0; i < 600; i++)
                        p.Send(LoadHeroPdu.createResponsePDU(w.Device, ErrorCode.Success, "", "1_" + i + "_2", null));
                // Beforehand, 600 empty loadhero responses for zoom-2 blocks 1_0_2 to 1_599_2 are
                // sent to the client's map-data port; the block cache must stop at 500 entries.
                Assert.True(JobWorld.Until(() => Globals.mapAgent.MapBlocks.Count == 500, 10), "" + Globals.mapAgent.MapBlocks.Count);
            }
        }

        [Fact]
        public void AStar_GoesAroundWhatBlocksStopsAtNothingItCannotReachAndPassesOwnThings()
        {
            // 11 columns by 5 rows, with a wall of monsters in column 3, rows 0 to 3, which leaves
            // only row 4 open.
            object[,] m = new object[11, 5];
            for (int y = 0; y < 4; y++)
                m[3, y] = new Monster { ownerid = "" };
            Func<int, Stack> find = gx => new AStar("me").FindWay(new AStarPoint { x = 1, y = 0 }, new AStarPoint { x = gx, y = 0 }, m);
            Stack way = find(5);
            // At least 13 points matches four-way steps with both ends counted: 1,0 2,0 2,1 2,2
            // 2,3 2,4 3,4 4,4 4,3 4,2 4,1 4,0 5,0.
            Assert.True(way.Count >= 13);
            Assert.Contains(way.ToArray(), o => ((AStarPoint)o).x == 3 && ((AStarPoint)o).y == 4);

            // Another owner's city closes row 4, so no way exists and FindWay returns null.
            m[3, 4] = new City { ownerid = "other" };
            Assert.Null(find(5));
            // The goal itself may hold something (an attack), and own cities and materials are passable.
            Assert.NotNull(find(3));
            m[3, 4] = new City { ownerid = "me" };
            Assert.NotNull(find(5));
            // A material is passed whatever its owner id.
            m[3, 4] = new MagicMaterial { ownerid = "300" };
            Assert.NotNull(find(5));
            // One finder searches a second time as afresh.
            AStar again = new AStar("me");
            again.FindWay(new AStarPoint { x = 1, y = 0 }, new AStarPoint { x = 5, y = 0 }, m);
            // A second search from 1,0 to the neighbour 2,0 gives only the two ends, so nothing is
            // left over from the first search.
            Assert.Equal(2, again.FindWay(new AStarPoint { x = 1, y = 0 }, new AStarPoint { x = 2, y = 0 }, m)?.Count);
        }

        [Fact]
        public void DigCreditGoesToTheDiggerOnlyAndALaterCityCostsCost4CityOfEachMaterial()
        {
            using (var w = new JobWorld())
            {
                Enter(w, () => CityByServer(w));
                // The price of a further city, per material.
                Assert.Equal(100000, Globals.cost4City);
                string mapid = Globals.mapAgent.CurrentMapBlock.MapId;
                int stone = Globals.Me.AllResources.stone, boxes = Globals.Me.MyBoxes.goldBox;
                // Responses sent to the client's map-data port: two for another user and two for
                // this device, each worth 300.
                using (var p = new Peer(((IPEndPoint)Globals.clientMapData.Client.LocalEndPoint).Port))
                    foreach (string guid in new[] { "someone", w.Device })
                        foreach (DigType dt in new[] { DigType.Stone, DigType.GoldBox })
                            p.Send(DigPdu.createResponsePDU(guid, ErrorCode.Success, "", mapid, 0, 1, dt, 300));
                // Only this device's finds count; its gold boxes rise by one and its stone by the
                // 300.
                Assert.True(JobWorld.Until(() => Globals.Me.MyBoxes.goldBox == boxes + 1, 5));
                Assert.Equal(stone + 300, Globals.Me.AllResources.stone);

                // A second city with too few materials: the code's message, nothing built.
                Hero h = Globals.Me.ActiveHero;
                Step(w, h);
                // Called directly with the hero on an empty cell: the shortage message must show,
                // and the city count stays at one.
                Globals.mapAgent.BuildCity(h);
                Assert.True(w.Host.WaitFor("资源不足，无法建城", 5), w.Host.Screen());
                Assert.Single(Globals.Me.hashCities);
            }
        }
    }
}
