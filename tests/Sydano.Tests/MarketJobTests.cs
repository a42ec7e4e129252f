/*
 * Drives the game client end to end through a JobWorld host: each test clicks screen coordinates
 * or control names and checks the text each click returns, the shared Globals.Me player state and
 * the server's replies from w.Web. EnterCity gives the market and task tests a built city with the
 * first award dismissed and the next task accepted. Post calls the same local server directly as a
 * second player, so its listings appear in the client's lists. Each test owns its JobWorld in a
 * using block, so server and client end with the test.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Sydano.Common;
using Sydano.Common.Client;
using UnityEngine;
using Xunit;

namespace Sydano.Tests
{
    // J17 market, J18 tasks, J21 settings/pause/quit: through the city's bottom bar and the player loop.
    public class MarketJobTests
    {
        // City bottom bar hotspots (800x480): Shop #3, Tasks #4; map panel: Settings #1, City #2.
        const float BarY = 440, ShopX = 245, TasksX = 336;

        /// <summary>On the map, the City button builds the first city and opens it; its task award is
        /// taken and the next task accepted.</summary>
        static void EnterCity(JobWorld w)
        {
            w.EnterMap("Trader");
            // Waiting for the troop animation means the map is drawn before the fixed click at
            // (150, 445) lands on it.
            Assert.True(w.Host.WaitFor("animations/TroopMove/green", 30), w.Host.Screen());
            w.Host.Click(150, 445);
            Assert.True(w.Host.WaitFor("menus/city/defaultwindow", 30), w.Host.Screen());
            Assert.True(w.Host.WaitFor("完成任务", 10), w.Host.Screen());
            // The award window must be closed with cancel before the accept prompt shows.
            w.Host.Click("menus/cancel");
            Assert.True(w.Host.WaitFor("接受任务", 10), w.Host.Screen());
            w.Host.Click("接受任务");
        }

        /// <summary>
        /// key is the URL path, while the body gets an empty key field and the token, which names
        /// the acting player; the call blocks on Result until the reply text arrives.
        /// </summary>
        static string Post(JobWorld w, string token, string key, string body)
        {
            using (var http = new HttpClient())
                return http.PostAsync("http://127.0.0.1:" + w.Port + "/" + key,
                    new StringContent(body + "&key=&token=" + token, Encoding.UTF8)).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void J17_MarketBuySellTakeDownDetailsAndRefusalWhenMoneyIsShort()
        {
            using (var w = new JobWorld())
            {
                EnterCity(w);
                Assert.Contains("menus/sellbtn | $10", w.Host.Click(ShopX, BarY));
                // The click at (120, 340) turns the mall page so card 138 shows, and the one at
                // (120, 228) turns it back.
                Assert.Contains("cards/138", w.Host.Click(120, 340));   // next mall page, then back
                Assert.DoesNotContain("cards/138", w.Host.Click(120, 228));
                w.Host.Click("menus/sellbtn | $10");
                // A $10 purchase leaving 90 means the player starts with 100.
                Assert.Contains("Money:90", w.Host.Click("menus/ok"));
                Assert.Single(Globals.Me.CardsInRepository);

                // Sell the bought card at 25 and see it on the market.
                w.Host.Click("menus/sellitembtn");
                w.Host.Click("menus/choosebox");
                // The card's position isn't fixed, so it is read from the last frame and clicked 5
                // pixels inside its rectangle.
                var card = PlayerLoop.LastFrame.Items.Find(i => i.Kind == "control" && i.Name.StartsWith("cards/"));
                w.Host.Click(card.Rect.x + 5, card.Rect.y + 5);
                w.Host.Click(190, 45);
                w.Host.Click(500, 150);
                w.Host.Type("25");
                Assert.Contains("ItemsOnSale:1", w.Host.Click("menus/ok"));
                // Queries every owner's listings, first page of three, to see the price of 25 on
                // the server.
                Assert.Contains("<ownername>Trader</ownername><price>25</price>", w.Web("loadsellingcards", "ownerid=all&type=-1&star=0&page=0&num=3"));
                Assert.Empty(Globals.Me.CardsInRepository);

                // Take it down from my listings: back in the repository.
                Assert.Contains("ItemsOnSale: 1", w.Host.Click(760, 290));
                var down = PlayerLoop.LastFrame.Items.Find(i => i.Kind == "control" && i.Name == "menus/xiajia");
                Assert.Contains("ItemsOnSale: 0", w.Host.Click(down.Rect.x + 5, down.Rect.y + 5));
                Assert.Single(Globals.Me.CardsInRepository);
                w.Host.Click("menus/cancel");

                Assert.Contains("CardDetails", w.Host.Click("menus/choosebox | cards/"));
                w.Host.Click("Return");

                // Setting money directly to 5, below the $10 price, makes the purchase be refused.
                Globals.Me.money = 5;
                w.Host.Click("menus/sellbtn | $10");
                Assert.Contains("NotEnoughMoney", w.Host.Click("menus/ok"));
            }
        }

        [Fact]
        public void J18_SystemTasksAwardsAndBountyTasksPublishedAndAccepted()
        {
            using (var w = new JobWorld())
            {
                EnterCity(w);
                // BuildCity's award was taken (2000 wood) and RecruitHero is the current task.
                Assert.Equal(3000, Globals.Me.AllResources.wood);
                Assert.Equal(TaskName.RecruitHero, Globals.Me.CurrentTask);
                Assert.Contains("<tasks>01", w.Web("getachievements", "ownerid=" + w.Device));

                string list = w.Host.Click(TasksX, BarY);
                // Each list line reads number, name, progress and state, separated by " | ".
                Assert.Contains("2. 建立城池 | (1/1) | AlreadyDone", list);
                Assert.Contains("4. 招募部队 | (0/1) | NotAccept", list);
                Assert.Contains("任务奖励", w.Host.Click("4. 招募部队"));
                Assert.Contains("AlreadyAccept", w.Host.Click("接受任务"));
                Assert.True(Globals.Me.IsTaskAccepted(TaskName.RecruitTroop));
                w.Host.Click("Close");
                Assert.Contains("6. 初次战斗", w.Host.Click("Next"));

                // Publish a bounty task for 30 diamonds.
                w.Host.Click("MyTask");
                w.Host.Click("Publish");
                w.Host.Click(600, 110);
                w.Host.Type("Wolves");
                w.Host.Click(600, 300);
                w.Host.Type("30");
                Assert.Contains("1. Wolves | Award: 30", w.Host.Click("PubTask"));
                // The 30-diamond award is taken on publishing: 100 - 30 = 70.
                Assert.Equal(70, Globals.Me.money);

                // Another player's task: browse, accept, see it among the accepted ones.
                Post(w, "other", "login", "deviceid=other");
                Post(w, "other", "createhero", "name=Other&raceid=1&ownerid=other&typeid=2");
                for (int i = 0; i < 4; i++)
                    Post(w, "other", "publishtask", "ownerid=other&name=Deer" + i + "&award=5&mapid=9697_10978_0&xpos=1&ypos=1&bigmapid=9697_10978_2");
                Post(w, "other", "publishtask", "ownerid=other&name=Bears&award=5&mapid=9697_10978_0&xpos=1&ypos=1&bigmapid=9697_10978_2");
                w.Host.Click("PlayerTask");
                // Bears, published last, is listed first.
                Assert.Contains("1. Bears", w.Host.Click("All"));
                // Wolves, published before the five tasks of the other player, is sixth of six, on
                // the second page.
                Assert.Contains("6. Wolves", w.Host.Click("Next"));   // the sixth task, on the second page
                w.Host.Click("Last");
                w.Host.Click("1. Bears");
                Assert.True(w.Host.WaitFor("(image", 10), w.Host.Screen());
                // Clicking the image shows the map full screen; the click at the centre (400, 240)
                // returns to the task details.
                Assert.Contains("ClickQuit", w.Host.Click("(image"));   // the task's map, full screen
                Assert.Contains("Name: Bears", w.Host.Click(400, 240));
                Assert.Contains("Attender: 1", w.Host.Click("接受任务"));
                Assert.Contains("1. Bears", w.Host.Click("MyAccepted"));
                // The server counts one attender for the accepted task.
                Assert.Contains("<attends>1</attends>", w.Web("loadmyaccepttasks", "ownerid=" + w.Device + "&page=0&num=5"));
            }
        }

        [Fact]
        public void J21_SettingsReturnPauseSavesAndUploadsTheLogQuitSaves()
        {
            // Collects console output during the pause to check for the upload message.
            var console = new StringWriter();
            using (var w = new JobWorld(serverArgs: "--upload-log True"))
            {
                w.EnterMap("Saver");
                // The fixed click at (50, 445) opens a panel with Quit, and Return closes it.
                Assert.Contains("Quit", w.Host.Click(50, 445));
                Assert.DoesNotContain("Quit", w.Host.Click("Return"));

                // Wood changes only in memory, so 1234 on the server proves the pause saved it.
                Globals.Me.AllResources.wood = 1234;
                TextWriter old = Console.Out;
                Console.SetOut(console);
                try
                {
                    w.Host.Pause(true);
                    // Waits up to 10 seconds until the log file is gone or no longer holds the
                    // pause entry.
                    Assert.True(JobWorld.Until(() => !File.Exists(Utils.LogFilePath) || !File.ReadAllText(Utils.LogFilePath).Contains("OnApplicationPause"), 10));
                }
                finally
                {
                    // Restored in finally, so the console comes back even if the wait throws.
                    Console.SetOut(old);
                }
                Assert.DoesNotContain("UploadDebugLog returns", console.ToString());
                Assert.Contains("<wood>1234</wood>", w.Web("getuserresource", "ownerid=" + w.Device));
                w.Host.Pause(false);

                // Money set only in memory, so 42 in the login reply proves quitting saved it.
                Globals.Me.money = 42;
                w.Host.Click(50, 445);
                w.Host.Click("Quit");
                Assert.True(JobWorld.Until(() => !w.Host.Running, 10));
                Assert.Contains("<money>42</money>", w.Web("login", "deviceid=" + w.Device));
            }
        }
    }
}
