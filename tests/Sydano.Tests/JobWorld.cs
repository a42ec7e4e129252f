using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Sydano.Player;
using Xunit;

// The job tests drive the game's static state (Globals): no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sydano.Tests
{
    /// <summary>
    /// One job test's world: the server stand-in as its own process on free ports, a fresh data
    /// folder and device, and the game run through examples/Player's Host.
    /// </summary>
    public sealed class JobWorld : IDisposable
    {
        static int nextDevice;
        static readonly HttpClient http = new HttpClient();

        public readonly Host Host = new Host();
        public readonly int Port;
        public readonly string Device;
        public readonly string DataPath;
        readonly Process server;

        public JobWorld(string location = "28.86833,121.54399", string gameCenterPath = "", string serverArgs = "")
        {
            Port = FreePorts();
            Device = "dev" + Environment.ProcessId + "x" + Interlocked.Increment(ref nextDevice);
            DataPath = Path.Combine(Path.GetTempPath(), "sydano-" + Device);
            if (Directory.Exists(DataPath))
                Directory.Delete(DataPath, true);
            string dll = Path.Combine(AppContext.BaseDirectory, "GameServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + Port + " " + serverArgs)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = false,
                UseShellExecute = false,
            });
            string line;
            while ((line = server.StandardOutput.ReadLine()) != null && !line.StartsWith("GameServer ready"))
            {
            }
            Assert.True(line != null, "the server stand-in did not start on port " + Port);
            System.Threading.Tasks.Task.Run(() => server.StandardOutput.ReadToEnd());
            Environment.SetEnvironmentVariable("SYDANO_GAMECENTER", "http://127.0.0.1:" + Port + gameCenterPath);
            Environment.SetEnvironmentVariable("SYDANO_GEOCODER", "http://127.0.0.1:" + Port + "/geocoder?output=xml");
            Environment.SetEnvironmentVariable("UNITY_DEVICE_ID", Device);
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", DataPath);
            Environment.SetEnvironmentVariable("UNITY_LOCATION", location);
        }

        /// <summary>Posts to the server stand-in as this device, as the game does.</summary>
        public string Web(string key, string body)
        {
            var content = new StringContent(body + "&key=&token=" + Device, Encoding.UTF8, "application/x-www-form-urlencoded");
            return http.PostAsync("http://127.0.0.1:" + Port + "/" + key, content).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Starts the game and waits for the loader's end.</summary>
        public void Start()
        {
            Host.Start();
            Assert.True(Host.WaitFor("点击屏幕", 60), Host.Screen());
        }

        /// <summary>
        /// A known player on the map: the server holds a player hero for this device (made as
        /// "Create" makes it), the game starts, and the current task is accepted.
        /// </summary>
        public void EnterMap(string name = "Tester")
        {
            Web("login", "deviceid=" + Device);
            Assert.Matches("^[0-9]+$", Web("createhero", "name=" + name + "&raceid=0&ownerid=" + Device + "&typeid=0"));
            Start();
            Host.Click(400, 240);
            Assert.True(Host.WaitFor("接受任务", 60), Host.Screen());
            Host.Click("接受任务");
        }

        /// <summary>Waits until the condition holds (true) or the seconds are over (false).</summary>
        public static bool Until(Func<bool> condition, double seconds)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            Host.Quit();
            try
            {
                server.Kill(true);
                server.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            try
            {
                Directory.Delete(DataPath, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>A base port whose next three are free too (web, map UDP, pictures, battle UDP).</summary>
        static int FreePorts()
        {
            for (int tries = 0; ; tries++)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                if (port > 65000)
                    continue;
                bool free = true;
                for (int p = port; p < port + 4 && free; p++)
                {
                    try
                    {
                        var t = new TcpListener(IPAddress.Loopback, p);
                        t.Start();
                        t.Stop();
                        using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, p)))
                        {
                        }
                    }
                    catch (SocketException)
                    {
                        free = false;
                    }
                }
                if (free || tries > 50)
                    return port;
            }
        }
    }
}
