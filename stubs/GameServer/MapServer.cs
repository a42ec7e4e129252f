// Plain stand-in for the game's map server (UDP map data), map-picture server (TCP) and the battle
// server's UDP set-up port, not the real servers. Datagrams are zlib PDUs (Sydano.Common.PDU);
// each action has a handler, so later parts add theirs with On(action, handler).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using Sydano.Common;

namespace Sydano.GameServer
{
	/// <summary>One UDP socket on 127.0.0.1; every PDU in a datagram goes to its action's handler.</summary>
	public class UdpPduServer
	{
		private readonly string name;
		private readonly UdpClient udp;
		private readonly object sendLock = new object();
		private readonly Dictionary<string, Action<PDU, IPEndPoint>> handlers = new Dictionary<string, Action<PDU, IPEndPoint>>();
		private readonly object sync;
		private volatile bool running;

		public UdpPduServer(string name, int port, object sync)
		{
			this.name = name;
			this.sync = sync;
			udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
		}

		public void On(string action, Action<PDU, IPEndPoint> handler)
		{
			handlers[action] = handler;
		}

		public void Send(PDU pdu, IPEndPoint to)
		{
			byte[] b = pdu.ToBytes();
			lock (sendLock)
				udp.Send(b, b.Length, to);
		}

		public void Start()
		{
			running = true;
			Thread th = new Thread(Loop);
			th.IsBackground = true;
			th.Start();
		}

		public void Stop()
		{
			running = false;
			udp.Close();
		}

		private void Loop()
		{
			while (running)
			{
				IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
				byte[] buf;
				try
				{
					buf = udp.Receive(ref from);
				}
				catch (SocketException)
				{
					// A reply to a closed client port comes back as a reset on Windows; go on.
					continue;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				try
				{
					foreach (PDU pdu in PDU.FromMsg(buf))
					{
						Action<PDU, IPEndPoint> h;
						if (handlers.TryGetValue(pdu.Action, out h))
						{
							Log(pdu.Action + " from " + from);
							lock (sync)
								h(pdu, from);
						}
						else
						{
							Log("not handled by this stand-in: " + pdu.Action + " from " + from);
						}
					}
				}
				catch (Exception ex)
				{
					Log("bad datagram from " + from + ": " + ex.Message);
				}
			}
		}

		private void Log(string s)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + name + " " + s);
		}
	}

	public class MapServer
	{
		private readonly World world;
		public readonly UdpPduServer Data;
		/// <summary>The battle server's UDP set-up port (createnewplayercombatsession, quickjoincombat).</summary>
		public readonly UdpPduServer Battle;
		private readonly TcpListener pictures;
		private readonly byte[] blankPng = BlankPng(640, 360);

		public MapServer(World world, int dataPort, int picPort, int battlePort)
		{
			this.world = world;
			Data = new UdpPduServer("map", dataPort, world.Sync);
			Battle = new UdpPduServer("battle", battlePort, world.Sync);
			pictures = new TcpListener(IPAddress.Loopback, picPort);
			Data.On("updateposition", UpdatePosition);
			Data.On("loadhero", LoadHero);
			Data.On("loadresource", LoadResource);
		}

		public void Start()
		{
			Data.Start();
			Battle.Start();
			pictures.Start();
			Thread th = new Thread(PictureLoop);
			th.IsBackground = true;
			th.Start();
		}

		public void Stop()
		{
			Data.Stop();
			Battle.Stop();
			pictures.Stop();
		}

		/// <summary>The sender's player (by guid = deviceid = token), remembering where it talks from.</summary>
		private Player Sender(PDU pdu, IPEndPoint from)
		{
			Player p = world.FindPlayer(pdu.UserGuid);
			if (p != null)
				p.MapEp = from;
			return p;
		}

		/// <summary>To the sender and to every other player looking at one of the given blocks.</summary>
		private void Tell(PDU pdu, IPEndPoint sender, params string[] mapids)
		{
			Data.Send(pdu, sender);
			foreach (Player p in world.Players)
				if (p.MapEp != null && p.ViewMapId != null && !p.MapEp.Equals(sender) && Array.IndexOf(mapids, p.ViewMapId) >= 0)
					Data.Send(pdu, p.MapEp);
		}

		// ---- map data ----

		/// <summary>Moves one of the sender's heroes and echoes the move (the client waits for it).</summary>
		private void UpdatePosition(PDU pdu, IPEndPoint from)
		{
			UpdatePositionPdu up = new UpdatePositionPdu(pdu);
			Player p = Sender(pdu, from);
			Hero h;
			int x = up.XPos, y = up.YPos;
			// The client moves whatever the echo names, whatever its ret, so a refused move gets no answer.
			if (p == null || !p.Heroes.TryGetValue(up.HeroId, out h) || world.GetBlock(up.MapId) == null
				|| x < 0 || x >= World.X || y < 0 || y >= World.Y)
			{
				Console.WriteLine("map updateposition refused: hero " + up.HeroId + " to " + up.MapId + " " + x + "," + y);
				return;
			}
			string oldMap = h.mapid;
			h.mapid = up.MapId;
			h.xpos = x;
			h.ypos = y;
			Tell(UpdatePositionPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", h.id, h.mapid, x, y),
				from, oldMap, h.mapid);
		}

		/// <summary>
		/// Every hero on the block, the sender's own included; for a zoomed id (last digit not 0),
		/// the heroes within 5 blocks of it; for "All", the other players' heroes within 5 blocks of
		/// the sender's current block (the block it loaded last).
		/// </summary>
		private void LoadHero(PDU pdu, IPEndPoint from)
		{
			LoadHeroPdu lh = new LoadHeroPdu(pdu);
			Player sender = Sender(pdu, from);
			string mapid = lh.MapId;
			bool all = mapid == "All" && sender != null;
			string around = all ? sender.ViewMapId : mapid;
			int lat, lon, zoom;
			if (!World.ParseMapId(around, out lat, out lon, out zoom))
				return;
			if (sender != null && zoom == 0 && !all)
				sender.ViewMapId = mapid;
			Hashtable heros = new Hashtable();
			foreach (Player p in world.Players)
				foreach (Hero h in p.Heroes.Values)
					if (all ? p != sender && Utils.ContainsMapBlock2(around, h.mapid)
						: zoom == 0 ? h.mapid == mapid : Utils.ContainsMapBlock2(mapid, h.mapid))
					{
						h.ownerName = p.Name;
						heros.Add(h.id, h);
					}
			Data.Send(LoadHeroPdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", mapid, heros), from);
		}

		/// <summary>The block's owner and address, and the kinds of objects the request's restype asks for.</summary>
		private void LoadResource(PDU pdu, IPEndPoint from)
		{
			LoadResourcePdu lr = new LoadResourcePdu(pdu);
			Sender(pdu, from);
			Block b = world.GetBlock(lr.MapId);
			if (b == null)
				return;
			string info = "<ownerid>" + World.E(b.OwnerId) + "</ownerid><raceid>" + b.OwnerRace + "</raceid><level>" + b.Level
				+ "</level><province>" + World.E(b.Province) + "</province><city>" + World.E(b.City) + "</city><district>"
				+ World.E(b.District) + "</district><name>" + World.E(b.Name) + "</name>";
			StringBuilder c = new StringBuilder(), m1 = new StringBuilder(), m2 = new StringBuilder(), g = new StringBuilder();
			if (lr.isCity)
				foreach (MapCity o in b.Cities)
					c.Append("<city><id>" + o.id + "</id><raceid>" + (int)o.raceid + "</raceid><ownerid>" + World.E(o.ownerid)
						+ "</ownerid><name>" + World.E(o.name) + "</name><mapid>" + o.mapid + "</mapid><xpos>" + o.xpos
						+ "</xpos><ypos>" + o.ypos + "</ypos><inbattle>" + o.bInBattle + "</inbattle></city>");
			if (lr.isMonster)
				foreach (Monster o in b.Monsters)
					m1.Append("<monster><id>" + o.id + "</id><mapid>" + o.mapid + "</mapid><xpos>" + o.xpos + "</xpos><ypos>"
						+ o.ypos + "</ypos><monid>" + o.monid + "</monid><num>" + o.num + "</num><inbattle>" + o.bInBattle
						+ "</inbattle></monster>");
			if (lr.isMaterial)
				foreach (MagicMaterial o in b.Materials)
					m2.Append("<material><id>" + o.id + "</id><mapid>" + o.mapid + "</mapid><xpos>" + o.xpos + "</xpos><ypos>"
						+ o.ypos + "</ypos><ownerid>" + World.E(o.ownerid) + "</ownerid><resid>" + o.resid + "</resid><inbattle>"
						+ o.bInBattle + "</inbattle></material>");
			if (lr.isGate)
				foreach (Gate o in b.Gates)
					g.Append("<gate><id>" + o.id + "</id><mapid>" + o.mapid + "</mapid><target>" + World.E(o.target) + "</target><xpos>"
						+ o.xpos + "</xpos><ypos>" + o.ypos + "</ypos><ownerid>" + World.E(o.ownerid) + "</ownerid><used>" + o.used
						+ "</used><cost>" + o.cost + "</cost></gate>");
			Data.Send(LoadResourcePdu.createResponsePDU(pdu.UserGuid, ErrorCode.Success, "success", b.MapId, info,
				c.ToString(), m1.ToString(), m2.ToString(), g.ToString()), from);
		}

		// ---- map pictures ----

		private void PictureLoop()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = pictures.AcceptTcpClient();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Picture(client));
			}
		}

		/// <summary>[Int32 length][zlib loadmap PDU] in, [Int32 length][PNG] out: a blank picture.</summary>
		private void Picture(TcpClient client)
		{
			try
			{
				using (client)
				{
					NetworkStream s = client.GetStream();
					byte[] len = ReadFull(s, 4);
					byte[] msg = ReadFull(s, BitConverter.ToInt32(len, 0));
					LoadMapPdu lm = new LoadMapPdu(PDU.FromMsg(msg)[0]);
					Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " pictures loadmap " + lm.MapId);
					byte[] reply = new byte[4 + blankPng.Length];
					BitConverter.GetBytes(blankPng.Length).CopyTo(reply, 0);
					blankPng.CopyTo(reply, 4);
					s.Write(reply, 0, reply.Length);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " pictures failed: " + ex.Message);
			}
		}

		private static byte[] ReadFull(NetworkStream s, int n)
		{
			byte[] b = new byte[n];
			int got = 0;
			while (got < n)
			{
				int r = s.Read(b, got, n - got);
				if (r == 0)
					throw new EndOfStreamException();
				got += r;
			}
			return b;
		}

		/// <summary>A plain light-grey RGB PNG of the given size.</summary>
		private static byte[] BlankPng(int w, int h)
		{
			byte[] raw = new byte[(w * 3 + 1) * h];
			for (int y = 0; y < h; y++)
				for (int i = 1; i <= w * 3; i++)
					raw[y * (w * 3 + 1) + i] = 0xE0;
			MemoryStream z = new MemoryStream();
			using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Optimal, true))
				zs.Write(raw, 0, raw.Length);
			MemoryStream png = new MemoryStream();
			png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
			byte[] ihdr = new byte[13];
			BigEndian(w, ihdr, 0);
			BigEndian(h, ihdr, 4);
			ihdr[8] = 8;	// bit depth
			ihdr[9] = 2;	// RGB
			Chunk(png, "IHDR", ihdr);
			Chunk(png, "IDAT", z.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		private static void BigEndian(int v, byte[] b, int at)
		{
			b[at] = (byte)(v >> 24);
			b[at + 1] = (byte)(v >> 16);
			b[at + 2] = (byte)(v >> 8);
			b[at + 3] = (byte)v;
		}

		private static void Chunk(MemoryStream png, string type, byte[] data)
		{
			byte[] b = new byte[12 + data.Length];
			BigEndian(data.Length, b, 0);
			Encoding.ASCII.GetBytes(type).CopyTo(b, 4);
			data.CopyTo(b, 8);
			uint crc = 0xFFFFFFFF;
			for (int i = 4; i < 8 + data.Length; i++)
			{
				crc ^= b[i];
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
			}
			BigEndian((int)~crc, b, 8 + data.Length);
			png.Write(b, 0, b.Length);
		}
	}
}
