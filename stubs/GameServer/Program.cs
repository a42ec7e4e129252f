// Plain stand-in for the game's servers (game-center web, map data, map pictures, battle set-up,
// street-name geocoder), not the real servers: one console program that answers the client from
// its requests, the prototype files in data/ and each player's state kept in memory.
// Usage: dotnet run --project stubs/GameServer -- --port N [--map-port P] [--pic-port P]
//        [--battle-port P] [--data DIR] [--upload-log True]; everything binds 127.0.0.1 only.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Sydano.GameServer
{
	public class Program
	{
		public static int Main(string[] args)
		{
			// The client parses numbers and dates with its current culture; answers use '.' decimals.
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

			int port = 8080;
			bool uploadLog = false;
			int mapPort = 0, picPort = 0, battlePort = 0;
			string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
				case "--port": port = int.Parse(args[i + 1]); break;
				case "--map-port": mapPort = int.Parse(args[i + 1]); break;
				case "--pic-port": picPort = int.Parse(args[i + 1]); break;
				case "--battle-port": battlePort = int.Parse(args[i + 1]); break;
				case "--data": dataDir = args[i + 1]; break;
				case "--upload-log": uploadLog = bool.Parse(args[i + 1]); break;
				default:
					Console.Error.WriteLine("unknown option " + args[i]);
					return 2;
				}
			}
			if (mapPort == 0) mapPort = port + 1;
			if (picPort == 0) picPort = port + 2;
			if (battlePort == 0) battlePort = port + 3;

			Data data = new Data(dataDir);
			World world = new World(data);
			MapServer map = new MapServer(world, mapPort, picPort, battlePort);
			Web web = new Web(world, data, port, mapPort, picPort, battlePort);
			new MapJobs(world, map, web);
			CityJobs.Register(world, data, web, map);
			new MarketJobs(world, data, web);
			web.UploadLog = uploadLog;
			new Battle(world, data, map, web, battlePort);
			map.Start();
			web.Start();
			Console.WriteLine("GameServer ready: web http://127.0.0.1:" + port + "/ map udp " + mapPort
				+ " pictures tcp " + picPort + " battle udp " + battlePort + " geocoder http://127.0.0.1:" + port + "/geocoder");

			ManualResetEvent quit = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
			quit.WaitOne();
			web.Stop();
			map.Stop();
			return 0;
		}
	}
}
