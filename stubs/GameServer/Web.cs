// Plain stand-in for the game-center web server and the street-name geocoder, not the real ones:
// HTTP on 127.0.0.1, one POST endpoint per init.php key (form body split on '&' and the first '=',
// not percent-decoded), answered from the request, the data files and the player's state. Keys
// not served yet answer 404, which the client reads as an error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Sydano.Common;

namespace Sydano.GameServer
{
	public class Web
	{
		/// <summary>Every URL key ServerRouter.Init reads; init.php points each at this server.</summary>
		private static readonly string[] UrlKeys = {
			"getloc", "gettips", "getname", "getcardtype", "updatecardtype", "getmonstertype", "updatemonstertype",
			"getherotype", "updateherotype", "gettalenttype", "uploaddebuglog", "getmapserver", "getmiscserver",
			"getuserinfo", "login", "createhero", "getheroinfo", "buildcity", "makefriend", "loadfriends",
			"sendchatmessage", "loadmessages", "uploadvoice", "voicestorage", "digtreasure", "getachievements",
			"updateachievements", "loadplayertasks", "loadmyaccepttasks", "publishtask", "acceptplayertask",
			"gettransfer", "savetransfer", "getchildorg", "getuserresource", "getherosbycityid", "getcitytroops",
			"getcityinfo", "updatecityinfo", "getbuildingcost", "builditem", "updateherocity", "mergecards",
			"mergeheros", "mergepieces", "getcardpieces", "getusertbox", "updatetbox", "updatecardrep",
			"updatecitybuilding", "recruithero", "recruittroop", "buytroop", "updateresources", "updatemagicpower",
			"updateheroxp", "refreshtroops", "loadbuilditems", "updatebuilditem", "opentbox", "addhero",
			"setmainhero", "loadrank", "getgeo", "checkin", "loadreports", "readreport", "registermiscserver",
			"unregistermiscserver", "awardhero", "updatematerialownership", "loadcard", "getplayernamebyid",
			"loadcardsbyheroid", "loadsellingcards", "sellcard", "buyorcancelsell"
		};

		public class Request
		{
			public string Token;
			/// <summary>The body's bytes and content type (multipart uploads).</summary>
			public byte[] Raw;
			public string ContentType;
			public Dictionary<string, string> Form = new Dictionary<string, string>();

			public string this[string key]
			{
				get
				{
					string v;
					return Form.TryGetValue(key, out v) ? v : "";
				}
			}

			public int Int(string key)
			{
				int v;
				int.TryParse(this[key], out v);
				return v;
			}

			public long Long(string key)
			{
				long v;
				long.TryParse(this[key], out v);
				return v;
			}

			public double Double(string key)
			{
				double v;
				if (!double.TryParse(this[key], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
					double.TryParse(this[key], out v);
				return v;
			}
		}

		private readonly World world;
		private readonly Data data;
		private readonly int port, mapPort, picPort, battlePort;
		/// <summary>init.php's UploadLog: the client then uploads its debug log on pause and quit (--upload-log).</summary>
		public bool UploadLog;
		private readonly HttpListener listener = new HttpListener();
		private readonly Dictionary<string, Func<Request, string>> handlers = new Dictionary<string, Func<Request, string>>();

		public Web(World world, Data data, int port, int mapPort, int picPort, int battlePort)
		{
			this.world = world;
			this.data = data;
			this.port = port;
			this.mapPort = mapPort;
			this.picPort = picPort;
			this.battlePort = battlePort;
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");

			handlers["init.php"] = Init;
			handlers["getcardtype"] = r => data.CardTypeXml;
			handlers["getmonstertype"] = r => data.MonsterXml;
			handlers["getherotype"] = r => data.HeroTypeXml;
			handlers["gettips"] = r => data.TipsXml;
			handlers["getloc"] = r => data.LocXml;
			handlers["getmapserver"] = GetMapServer;
			handlers["getbuildingcost"] = r => data.BuildingCostXml;
			handlers["getname"] = r => data.RandomName(world.Rnd);
			handlers["login"] = Login;
			handlers["createhero"] = CreateHero;
			handlers["getheroinfo"] = GetHeroInfo;
			handlers["updateheroxp"] = UpdateHeroXP;
			handlers["getplayernamebyid"] = GetPlayerNameById;
			handlers["getachievements"] = GetAchievements;
			handlers["updateachievements"] = UpdateAchievements;
			handlers["updatemagicpower"] = UpdateMagicPower;
			handlers["getuserresource"] = GetUserResource;
			handlers["updateresources"] = UpdateResources;
			handlers["getusertbox"] = GetUserTBox;
			handlers["updatetbox"] = UpdateTBox;
			handlers["opentbox"] = OpenTBox;
			handlers["uploadvoice"] = UploadVoice;
			handlers["voicestorage"] = VoiceStorage;
		}

		/// <summary>Lets later parts of the stand-in add endpoints.</summary>
		public void On(string key, Func<Request, string> handler)
		{
			handlers[key] = handler;
		}

		public void Start()
		{
			listener.Start();
			Thread th = new Thread(Loop);
			th.IsBackground = true;
			th.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		private void Loop()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
			}
		}

		private void Handle(HttpListenerContext ctx)
		{
			int status = 200;
			string reply;
			string key = ctx.Request.Url.AbsolutePath.TrimStart('/');
			try
			{
				if (key.StartsWith("geocoder"))
				{
					reply = Geocoder(ctx.Request.RawUrl);
				}
				else
				{
					Request r = new Request();
					using (MemoryStream ms = new MemoryStream())
					{
						ctx.Request.InputStream.CopyTo(ms);
						r.Raw = ms.ToArray();
					}
					r.ContentType = ctx.Request.ContentType;
					string body = Encoding.UTF8.GetString(r.Raw);
					foreach (string pair in body.Split('&'))
					{
						int eq = pair.IndexOf('=');
						if (eq > 0 && !r.Form.ContainsKey(pair.Substring(0, eq)))
							r.Form.Add(pair.Substring(0, eq), pair.Substring(eq + 1));
					}
					r.Token = r["token"];
					Func<Request, string> h;
					if (handlers.TryGetValue(key, out h))
					{
						lock (world.Sync)
							reply = h(r);
					}
					else
					{
						status = 404;
						reply = "not served by this stand-in: " + key;
					}
				}
			}
			catch (Exception ex)
			{
				status = 500;
				reply = "stand-in failed: " + ex;
			}
			Log(key + " -> " + status);
			try
			{
				byte[] b = Encoding.UTF8.GetBytes(reply);
				ctx.Response.StatusCode = status;
				ctx.Response.ContentType = "text/plain; charset=utf-8";
				ctx.Response.ContentLength64 = b.Length;
				ctx.Response.OutputStream.Write(b, 0, b.Length);
				ctx.Response.Close();
			}
			catch (Exception)
			{
			}
		}

		public static void Log(string s)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " web " + s);
		}

		private string Url(string key)
		{
			return "http://127.0.0.1:" + port + "/" + key;
		}

		// ---- start-up ----

		private string Init(Request r)
		{
			List<string[]> set = new List<string[]>();
			// The secret later requests are keyed with (Utils.PostWebRequest: md5(commkey + body)).
			set.Add(new[] { "commkey", Utils.EncodeMD5(r.Token + "init.php") });
			set.Add(new[] { "version", "0.6" });
			// Versions not above the client's own (1) mean nothing to download.
			foreach (string ab in new[] { "patchversion", "menuabversion", "cardabversion", "monsterabversion", "mediaabversion", "miscabversion" })
				set.Add(new[] { ab, "1" });
			set.Add(new[] { "locversion", data.LocVersion });
			set.Add(new[] { "cardversion", data.CardVersion });
			set.Add(new[] { "monsterversion", data.MonsterVersion });
			set.Add(new[] { "heroversion", data.HeroVersion });
			set.Add(new[] { "tipversion", data.TipsVersion });
			set.Add(new[] { "UploadLog", UploadLog ? "True" : "False" });
			set.Add(new[] { "LogLevel", "0" });
			foreach (string k in UrlKeys)
				set.Add(new[] { k, Url(k) });
			StringBuilder sb = new StringBuilder("<settings>");
			foreach (string[] kv in set)
				sb.Append("<set><key>" + kv[0] + "</key><value>" + World.E(kv[1]) + "</value></set>");
			return sb.Append("</settings>").ToString();
		}

		/// <summary>One map server covering the whole world and one battle server, on this machine.</summary>
		private string GetMapServer(Request r)
		{
			return "<servers><mapsvrs><svr><ip>127.0.0.1</ip><dataport>" + mapPort + "</dataport><picport>" + picPort
				+ "</picport><blockleft>-179.9</blockleft><blockright>179.9</blockright><blocktop>85</blocktop>"
				+ "<blockbottom>-85</blockbottom></svr></mapsvrs><battlesvrs><svr><ip>127.0.0.1</ip><port>" + battlePort
				+ "</port><svrtype>0</svrtype></svr></battlesvrs></servers>";
		}

		private string Login(Request r)
		{
			string token = r["deviceid"] != "" ? r["deviceid"] : r.Token;
			if (token == "")
				return "invalid device";
			Player p = world.LoginPlayer(token);
			p.Latitude = r.Double("latitude");
			p.Longitude = r.Double("longitude");
			return World.UserXml(p);
		}

		private string CreateHero(Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			int raceid = r.Int("raceid");
			int typeid = r.Int("typeid");
			if ((raceid != 0 && raceid != 1) || !data.HeroTypes.Contains(typeid))
				return "invalid raceid or typeid";
			foreach (Hero h in p.Heroes.Values)
				if (h.bPlayer)
					return "invalid: the player hero exists";
			string name = r["name"].Trim();
			if (name == "")
				return "invalid name";
			return world.CreatePlayerHero(p, name, raceid, typeid).id.ToString();
		}

		private string GetHeroInfo(Request r)
		{
			Player owner;
			Hero h = world.FindHero(r.Long("id"), out owner);
			return h != null ? World.HeroXml(h) : "invalid hero id";
		}

		private string UpdateHeroXP(Request r)
		{
			Player owner;
			Hero h = world.FindHero(r.Long("heroid"), out owner);
			if (h == null || owner.Token != r.Token)
				return "invalid hero id";
			h.exp = r.Int("exp");
			return "ok";
		}

		private string GetPlayerNameById(Request r)
		{
			return world.OwnerName(r["ownerid"]) ?? "invalid ownerid";
		}

		// ---- tasks and scores ----

		private string GetAchievements(Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			// One digit per catalog card: 1 when the player holds such a card (hero or repository).
			StringBuilder collected = new StringBuilder();
			foreach (XmlNode n in Data.Doc(data.CardTypeXml).SelectNodes("cardtype/card"))
			{
				int cardid = int.Parse(n.Attributes["id"].Value);
				bool has = false;
				foreach (Hero h in p.Heroes.Values)
					foreach (Card c in h.CardsInHeroPacket)
						has |= c.cardId == cardid;
				foreach (Card c in p.Repository)
					has |= c.cardId == cardid;
				collected.Append(has ? '1' : '0');
			}
			int[] a = p.AchieveStatus;
			return "<achieves><tasks>" + p.Tasks + "</tasks><acceptedtasks>" + p.AcceptedTasks + "</acceptedtasks>"
				+ "<achievements>" + p.Achievements + "</achievements><cardcollected>" + collected + "</cardcollected>"
				+ "<pkplayers>" + a[0] + "</pkplayers><pkmonsters>" + a[1] + "</pkmonsters><pkcities>" + a[2] + "</pkcities>"
				+ "<friends>" + a[3] + "</friends><mainpkmonsters>" + a[4] + "</mainpkmonsters><weeklytasks>" + a[5] + "</weeklytasks>"
				+ "<pkdragons>" + a[6] + "</pkdragons><ownercards>" + collected.ToString().Replace("0", "").Length + "</ownercards></achieves>";
		}

		private string UpdateAchievements(Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			string value = r["value"];
			foreach (char c in value)
				if (c < '0' || c > '9')
					return "invalid value";
			switch (r["skey"])
			{
			case "tasks": p.Tasks = value; break;
			case "acceptedtasks": p.AcceptedTasks = value; break;
			case "achievements": p.Achievements = value; break;
			default: return "invalid skey";
			}
			return "ok";
		}

		private string UpdateMagicPower(Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			p.RoyalScore = r.Int("royalscore");
			p.Money = r.Int("money");
			p.AchieveScore = r.Int("achievescore");
			p.Combats = r.Int("combats");
			p.Wins = r.Int("wins");
			return "ok";
		}

		// ---- resources, boxes ----

		private static readonly string[] ResNames = { "wood", "stone", "iron", "crystal", "gold",
			"woodkuang", "stonekuang", "ironkuang", "crystalkuang", "goldkuang" };
		private static readonly string[] BoxNames = { "woodbox", "ironbox", "cuprumbox", "silverbox", "goldbox" };

		private string GetUserResource(Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			StringBuilder sb = new StringBuilder("<resource>");
			for (int i = 0; i < ResNames.Length; i++)
				sb.Append("<" + ResNames[i] + ">" + p.Resources[i] + "</" + ResNames[i] + ">");
			for (int i = 0; i < 5; i++)
				sb.Append("<" + ResNames[5 + i] + "building>" + p.KuangBuilding[i] + "</" + ResNames[5 + i] + "building>");
			return sb.Append("<judian>" + p.Judian + "</judian></resource>").ToString();
		}

		/// <summary>The client's absolute counters.</summary>
		private string UpdateResources(Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			for (int i = 0; i < ResNames.Length; i++)
				p.Resources[i] = r.Int(ResNames[i]);
			p.Judian = r.Int("judian");
			return "<ok/>";
		}

		private string GetUserTBox(Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			StringBuilder sb = new StringBuilder("<tbox>");
			for (int i = 0; i < BoxNames.Length; i++)
				sb.Append("<" + BoxNames[i] + ">" + p.Boxes[i] + "</" + BoxNames[i] + ">");
			return sb.Append("</tbox>").ToString();
		}

		private string UpdateTBox(Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			if (p == null)
				return "invalid ownerid";
			for (int i = 0; i < BoxNames.Length; i++)
				p.Boxes[i] = r.Int(BoxNames[i]);
			return "<ok/>";
		}

		/// <summary>
		/// Takes one box and credits its award: a material (500 per box grade), a card piece, a
		/// skill or armor card of at most the box's grade into the repository, or money.
		/// </summary>
		private string OpenTBox(Request r)
		{
			Player p = world.FindPlayer(r["ownerid"]);
			int bt = r.Int("boxtype");
			if (p == null || bt < 0 || bt >= p.Boxes.Length || p.Boxes[bt] <= 0)
				return "invalid box";
			p.Boxes[bt]--;
			int grade = bt + 1;
			Random rnd = world.Rnd;
			List<int> cards = new List<int>();
			foreach (XmlNode n in Data.Doc(data.CardTypeXml).SelectNodes("cardtype/card"))
			{
				int type = int.Parse(n.SelectSingleNode("type").InnerText);
				int cardid = int.Parse(n.Attributes["id"].Value);
				if ((type == 0 || type == 1) && cardid != 0 && int.Parse(n.SelectSingleNode("level").InnerText) <= grade)
					cards.Add(cardid);
			}
			int roll = rnd.Next(10);
			if (roll < 5)
			{
				int rid = rnd.Next(5);
				int n = 500 * grade;
				p.Resources[rid] += n;
				return "<award><type>resource</type><value>" + rid + "#" + n + "</value></award>";
			}
			if (roll < 7)
			{
				int cardid = cards[rnd.Next(cards.Count)];
				int had;
				p.Pieces.TryGetValue(cardid, out had);
				p.Pieces[cardid] = had + 1;
				return "<award><type>piece</type><value>" + cardid + "</value></award>";
			}
			if (roll < 9)
			{
				Card c = world.NewCard(p, -1, cards[rnd.Next(cards.Count)], 0);
				p.Repository.Add(c);
				return "<award><type>card</type><value>" + c.levelInternal + "#" + c.cardId + "</value>" + World.CardXml(c) + "</award>";
			}
			p.Money += grade;
			return "<award><type>money</type><value>" + grade + "</value></award>";
		}

		// ---- voice ----

		/// <summary>voice = Uri-escaped base64 of a WAV (the one value the client escapes).</summary>
		private string UploadVoice(Request r)
		{
			if (world.FindPlayer(r["ownerid"]) == null)
				return "invalid ownerid";
			string base64 = Uri.UnescapeDataString(r["voice"]);
			byte[] wav = Convert.FromBase64String(base64);
			if (wav.Length < 44)
				return "invalid voice";
			return "<voice><id>" + world.AddVoice(base64) + "</id></voice>";
		}

		private string VoiceStorage(Request r)
		{
			string data = world.FindVoice(r["id"]);
			return data != null ? "<voice><id>" + World.E(r["id"]) + "</id><data>" + data + "</data></voice>" : "invalid voice id";
		}

		// ---- geocoder ----

		/// <summary>
		/// GET …/geocoder?…&amp;location=lat,lon (the client appends "&amp;location=" to SYDANO_GEOCODER):
		/// the block at that point, named as the map server names it.
		/// </summary>
		private string Geocoder(string rawUrl)
		{
			int i = rawUrl.IndexOf("location=");
			if (i < 0)
				return "<GeocoderSearchResponse></GeocoderSearchResponse>";
			string[] ll = Uri.UnescapeDataString(rawUrl.Substring(i + 9).Split('&')[0]).Split(',');
			double lat = double.Parse(ll[0], CultureInfo.InvariantCulture);
			double lon = double.Parse(ll[1], CultureInfo.InvariantCulture);
			int idxLat, idxLon;
			Utils.LonLat2MapIndex(lat, lon, out idxLat, out idxLon);
			string province, city, district, street;
			world.Address(idxLat, idxLon, out province, out city, out district, out street);
			return "<GeocoderSearchResponse><result><addressComponent><district>" + World.E(district) + "</district><street>"
				+ World.E(street) + "</street></addressComponent></result></GeocoderSearchResponse>";
		}
	}
}
