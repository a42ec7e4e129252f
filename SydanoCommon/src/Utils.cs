/*
 * Static helpers shared by client and server code: signed form posts to web services,
 * version-checked caching of prototype XML, length-prefixed socket packets, console and file
 * logging, and map tile and coordinate conversion on a spherical Mercator projection at default
 * zoom 15. InitWebGlobals sets CommonGlobals.commKey before other posts need it. The prototype
 * loaders read URLs from CommonGlobals.serverRouter, so ServerRouter.Init must have run or the
 * URLs are null. PostWebRequest reports errors as returned text, not exceptions, so callers
 * inspect the reply string. The map helpers all encode tiles as "lat_lon_zoom" keys built by
 * getMapKey, and several of them depend on CommonGlobals.picWidth and picHeight.
 */
using System;
using System.Collections;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;

namespace Sydano.Common
{
	public class Utils
	{
	    private static string GeoCoderUrl
	    {
	        get
	        {
	            // The environment variable SYDANO_GEOCODER overrides the default geocoder address,
	            // and it is read on every call, so a change takes effect without a restart.
	            return Environment.GetEnvironmentVariable("SYDANO_GEOCODER") ?? "http://api.map.baidu.com/geocoder?output=xml&key=YOUR_BAIDU_MAP_KEY";
	        }
	    }
	    /// <summary>
	    /// 根据地图坐标确定名字
	    /// </summary>
	    public static string GetMapName(string mapid, int xpos, int ypos)
	    {
	        return GetMapName(mapid, xpos, ypos, "GeocoderSearchResponse/result/addressComponent/street", false);
	    }
        /// <summary>
        /// Turns a tile position into latitude and longitude, asks the geocoder for that point and
        /// returns either the node's text or, when bXml is true, its full outer XML.
        /// </summary>
        public static string GetMapName(string mapid, int xpos, int ypos, string xpath, bool bXml)
        {
            double lat, lon;
            MapIdxPos2LonLat(mapid, xpos, ypos, out lat, out lon);

            // The location query parameter is sent as latitude first and then longitude.
            string url = GeoCoderUrl + "&location=" + lat + "," + lon;
            Stream stream = null;
            StreamReader sr = null;
            string ret = "";
            try
            {
                WebRequest request = WebRequest.Create(url);
                WebResponse response = request.GetResponse();
                stream = response.GetResponseStream();
                sr = new StreamReader(stream);

                ret = sr.ReadToEnd();

                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver stops the document from fetching any external DTD or entity
                // named in the geocoder reply.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(ret);
                
                if (bXml)
                    ret = xmlDoc.SelectSingleNode(xpath).OuterXml;
                else
                    ret = xmlDoc.SelectSingleNode(xpath).InnerText;
                // The district fallback only takes effect in text mode, because an element's
                // OuterXml is never empty even when the element has no content.
                if (String.IsNullOrEmpty(ret))
                {
                    if (bXml)
                        ret = xmlDoc.SelectSingleNode("GeocoderSearchResponse/result/addressComponent/district").OuterXml;
                    else
                        ret = xmlDoc.SelectSingleNode("GeocoderSearchResponse/result/addressComponent/district").InnerText;
                }
            }
            catch (Exception)
            {
                // Every failure, whether network, bad XML, or a missing node that causes a
                // NullReferenceException, yields an empty string rather than an exception.
                ret = "";
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return ret;
        }

        /// <summary>
        /// The signature is the MD5 of commKey followed directly by the unencoded form data, so the
        /// server must rebuild it from the same two strings in the same order.
        /// </summary>
        private static string webKeyEncode(string commKey, string data)
        {
            return EncodeMD5(commKey + data);
        }
        /// <summary>
        /// Returns 32 lowercase hex characters: each of the 16 hash bytes is printed with "x2", and
        /// the input is hashed as UTF-8.
        /// </summary>
        public static string EncodeMD5(string source)
        {
            MD5 md5 = MD5.Create();  //实例化一个md5对像
            // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
            byte[] result = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(source));

            System.Text.StringBuilder sb = new System.Text.StringBuilder(); 
            for (int i = 0; i < result.Length; i++)
            {
                sb.Append(result[i].ToString("x2"));
            }
            return sb.ToString(); 
        }
        /// <summary>
        /// Never throws to the caller. The return value is either the response body or
        /// "PostWebRequest returns:" followed by the exception message, so callers detect failure
        /// by inspecting the text.
        /// </summary>
        public static string PostWebRequest(string url, string data, string commKey, string token)
        {
            Stream stream = null;
            StreamReader sr = null;
            WebRequest request = null;
            WebResponse response = null;
            string ret = "error";

            try
            {
                UnsafeSecurityPolicy.Instate();

                request = WebRequest.Create(url);
                request.Method = "POST";
                // For data "tmp=1" the body becomes "tmp=1&key=<md5 of
                // commKey+tmp=1>&token=<token>". The data itself is not URL-encoded here, so
                // callers must supply it already encoded.
                string postData = data + "&key=" + webKeyEncode(commKey, data) + "&token=" + token;
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(postData); ;
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = byteArray.Length;

                stream = request.GetRequestStream();
                stream.Write(byteArray, 0, byteArray.Length);
                stream.Close();

                using (response = request.GetResponse())
                {
                    using (stream = response.GetResponseStream())
                    {
                        using (sr = new StreamReader(stream))
                        {
                            ret = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Overwrites the initial "error" value, so a failed post returns this message text
                // and no exception.
                ret = "PostWebRequest returns:" + e.Message;
            }

            return ret;
        }
		/// <summary>
		/// Uses the cached herotype.xml unless it is missing or older than
		/// CommonGlobals.heroVersion, and in those cases downloads a fresh copy, which also
		/// rewrites the cache file.
		/// </summary>
		public static void InitHeroType(string cachePath, string commkey, string token)
		{
			string protoPath = cachePath + "/herotype.xml";
			XmlDocument doc = new XmlDocument();
			if (File.Exists(protoPath))
			{
				doc.Load(protoPath);
				// A missing ver attribute on the root causes a NullReferenceException here, and a
				// version with fewer than two parts, such as "1", makes the Version constructor
				// throw; neither case is caught.
				string verLocal = doc.SelectSingleNode("herotype/@ver").Value;
                System.Version vLocal = new System.Version(verLocal);
                
				System.Version vSrv = new System.Version(CommonGlobals.heroVersion);
				// Version compares each part as a number, not as text: a local "1.2" is lower than
				// a server "1.10", so the copy is fetched again.
				if ( vLocal < vSrv )
                {
					// If the download is not valid XML this stores null, and the existing cache
					// file is left untouched.
					CommonGlobals.xmlHeroType = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getHeroType_Url, protoPath, commkey, token);
                }
				else
                {
					CommonGlobals.xmlHeroType = doc.OuterXml;
                }
			}
			else
			{
				CommonGlobals.xmlHeroType = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getHeroType_Url, protoPath, commkey, token);
			}
		}
		/// <summary>
		/// Same cache-or-download rule as InitHeroType, using the cardtype root element and
		/// CommonGlobals.cardVersion.
		/// </summary>
		public static void InitCardType(string cachePath, string commkey, string token)
		{
			//get version
			string protoPath = cachePath + "/cardtype.xml";
			XmlDocument doc = new XmlDocument();
			if (File.Exists(protoPath))
			{
				doc.Load(protoPath);
				string verLocal = doc.SelectSingleNode("cardtype/@ver").Value;
                System.Version vLocal = new System.Version(verLocal);

				System.Version vSrv = new System.Version(CommonGlobals.cardVersion);
				if ( vLocal < vSrv )
                {
					CommonGlobals.xmlCardType = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getCardType_Url, protoPath, commkey, token);
                }
				else
                {
					CommonGlobals.xmlCardType = doc.OuterXml;
                }
			}
			else
			{
				CommonGlobals.xmlCardType = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getCardType_Url, protoPath, commkey, token);
			}
		}
		/// <summary>
		/// Same rule for tips.xml, checked against CommonGlobals.tipsVersion.
		/// </summary>
		public static void InitTips(string cachePath, string commkey, string token)
		{
			//get version
			string protoPath = cachePath + "/tips.xml";
			XmlDocument doc = new XmlDocument();
			if (File.Exists(protoPath))
			{
				doc.Load(protoPath);
				string verLocal = doc.SelectSingleNode("tips/@ver").Value;
                System.Version vLocal = new System.Version(verLocal);
                
				System.Version vSrv = new System.Version(CommonGlobals.tipsVersion);
				if ( vLocal < vSrv )
                {
					CommonGlobals.xmlTips = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getTips_Url, protoPath, commkey, token);
                }
				else
                {
					CommonGlobals.xmlTips = doc.OuterXml;
                }
			}
			else
			{
				CommonGlobals.xmlTips = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getTips_Url, protoPath, commkey, token);
			}
		}
		/// <summary>
		/// Same rule for monster.xml, although its root element is named monsters.
		/// </summary>
		public static void InitMonsterType(string cachePath, string commkey, string token)
		{
			//get version
			string protoPath = cachePath + "/monster.xml";
			XmlDocument doc = new XmlDocument();
			if (File.Exists(protoPath))
			{
				doc.Load(protoPath);
				string verLocal = doc.SelectSingleNode("monsters/@ver").Value;
                System.Version vLocal = new System.Version(verLocal);

				System.Version vSrv = new System.Version(CommonGlobals.monsterVersion);
				if ( vLocal < vSrv )
                {
					CommonGlobals.xmlMonsterType = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getMonsterType_Url, protoPath, commkey, token);
                }
				else
                {
					CommonGlobals.xmlMonsterType = doc.OuterXml;
                }
			}
			else
			{
				CommonGlobals.xmlMonsterType = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getMonsterType_Url, protoPath, commkey, token);
			}
		}
        /// <summary>
        /// Same rule for talent.xml with root talents. InitProtoType does not call this method.
        /// </summary>
        private static void InitTalentType(string cachePath, string commkey, string token)
        {
            //get version
            string protoPath = cachePath + "/talent.xml";
            XmlDocument doc = new XmlDocument();
            if (File.Exists(protoPath))
            {
                doc.Load(protoPath);
                string verLocal = doc.SelectSingleNode("talents/@ver").Value;
                System.Version vLocal = new System.Version(verLocal);

                System.Version vSrv = new System.Version(CommonGlobals.talentVersion);
                if (vLocal < vSrv)
                {
                    CommonGlobals.xmlTalentType = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getTalentType_Url, protoPath, commkey, token);
                }
                else
                {
                    CommonGlobals.xmlTalentType = doc.OuterXml;
                }
            }
            else
            {
                CommonGlobals.xmlTalentType = InitProtoTypeFromNetwork(CommonGlobals.serverRouter.getTalentType_Url, protoPath, commkey, token);
            }
        }
		//get and compare version with local/server
		public static void InitProtoType(string cachePath, string commkey, string token)
		{
			// A null key or token falls back to the globals, so those globals must already be set,
			// for example by InitWebGlobals.
			if (commkey == null)
				commkey = CommonGlobals.commKey;
			if (token == null)
				token = CommonGlobals.token;
			// The four loads run one after another, and an exception in one of them stops the
			// loads that follow it.
			InitCardType(cachePath, commkey, token);
			InitMonsterType(cachePath, commkey, token);
			InitTips(cachePath, commkey, token);
			InitHeroType(cachePath, commkey, token);
		}
		/// <summary>
		/// Posts "lang=chs", saves the parsed document over protoPath, and returns the raw reply
		/// text rather than the reserialized document.
		/// </summary>
		private static string InitProtoTypeFromNetwork(string url, string protoPath, string commkey, string token)
		{
			string postData = "lang=chs";
			string ret = PostWebRequest(url, postData, commkey, token);
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				doc.LoadXml(ret);
			}
			catch (XmlException)
			{
				// A PostWebRequest error message is not XML, so it lands here and produces null.
				WriteLog("InitProtoTypeFromNetwork returns error:" + ret, LogLevel.Error);
				return null;
			}
			//save to file
			doc.Save(protoPath);
			//save to global
			return ret;
		}
		/// <summary>
		/// Fetches the key/value settings that ServerRouter.Init consumes. On any error it returns
		/// whatever pairs were collected before the failure, possibly none.
		/// </summary>
		public static Hashtable InitWebGlobals(string tkey)
		{
			string ret = "";
			Hashtable ht = new Hashtable();
			try
			{
				string url = CommonGlobals.gameCenterUrl + "/init.php";
				// Sets the global commKey as a side effect: it is the MD5 of the token followed by
				// "init.php", and later calls reuse it.
				CommonGlobals.commKey = EncodeMD5(CommonGlobals.token + "init.php");
				//begin post web request
				string postData = "type=" + tkey;
				ret = PostWebRequest(url, postData, CommonGlobals.commKey, CommonGlobals.token);
                // Only this exact reply text is recognised as a rejection here. Any other error
                // text fails in LoadXml and is caught below.
                if (ret == "invalid key")
                {
                    WriteLog("InitWebGlobals error:" + ret, LogLevel.Error);
                    return ht;
                }
				//parse return xml
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(ret);
				XmlNodeList setNodes = doc.SelectNodes("/settings/set");
				foreach (XmlNode node in setNodes)
				{
					string key = node.SelectSingleNode("key").InnerText;
					string val = node.SelectSingleNode("value").InnerText;
					// A duplicate key makes Hashtable.Add throw, so the catch returns the table
					// holding only the pairs that came before the duplicate.
					ht.Add(key, val);
				}
			}
			catch (System.Exception e)
			{
				WriteLog("InitWebGlobals returns " + ret + ". Error=" + e, LogLevel.Error);
			}
			return ht;
		}
        /// <summary>
        /// Reads a 4-byte length prefix and then exactly that many payload bytes, the same framing
        /// SendBigPacket(TcpClient) writes. It returns null for a null or non-TCP socket, a
        /// negative length, or a short read.
        /// </summary>
        public static byte[] ReceiveBigPacket(Socket s)
        {
            if (null == s || ProtocolType.Tcp != s.ProtocolType )
                return null;

            /////////////////////////////////////////////////
            //首包包含数据长度信息！
            byte[] buf = null;
            try
            {
                byte[] lenBuf = new byte[4];
                s.Receive(lenBuf);
                // BitConverter uses the machine's byte order, the same order GetBytes uses on the
                // sending side.
                Int32 nLen = BitConverter.ToInt32(lenBuf, 0);

                Int32 nHasReceived = 0;

                if (nLen < 0)
                {
                    WriteLog("Invalid packet length in ReceivedBigPacket:" + nLen, LogLevel.Error);
                    return null;
                }

                // 按实际收到的数据增长缓冲区，而不是按声明长度一次性分配
                using (MemoryStream ms = new MemoryStream())
                {
                    // The buffer grows only as data arrives. A declared length of 0 makes a
                    // zero-size chunk, skips the loop and yields an empty array.
                    byte[] chunk = new byte[Math.Min(nLen, 8192)];
                    while (nHasReceived < nLen)
                    {
                        int nRecv = s.Receive(chunk, 0, Math.Min(chunk.Length, nLen - nHasReceived), SocketFlags.None);
                        // Receive returning 0 means the peer closed the connection before the full
                        // payload arrived.
                        if (nRecv == 0)
                        {
                            break;
                        }
                        ms.Write(chunk, 0, nRecv);
                        nHasReceived += nRecv;
                    }
                    // With 10 of 100 bytes received, buf stays null, so callers cannot tell a
                    // short read from an invalid length.
                    if (nHasReceived == nLen)
                        buf = ms.ToArray();
                }
            }
            catch (SocketException e)
            {
                buf = null;
                // Socket errors reach the caller, while all other exceptions are logged and end in
                // a null return.
                throw e;    // 连接关闭? reset attack？
            }
            catch (Exception e)
            {
                WriteLog("Catch exception in ReceivedBigPacket:" + e, LogLevel.Error);
            }
            return buf;
        }
        public static byte[] ReceiveBigPacket(TcpClient s)
        {
            return ReceiveBigPacket(s.Client);
        }
        /// <summary>
        /// Returns one whole datagram from any sender, with no length prefix, unlike the TCP
        /// overload.
        /// </summary>
        public static byte[] ReceiveBigPacket(UdpClient s)
        {
            IPEndPoint ep = new IPEndPoint( IPAddress.Any,0);

            return s.Receive(ref ep);
        }
        /// <summary>
        /// Writes the 4-byte length first and then loops until every byte is sent, because Send may
        /// accept only part of the buffer.
        /// </summary>
        public static void SendBigPacket(TcpClient s, byte[] buf)
        {
            Int32 nLen = buf.Length;
            Int32 nHasSent = 0;
            Int32 nRemain = nLen;

            byte[] lenBuf = BitConverter.GetBytes(nLen);
            s.Client.Send(lenBuf);

            while (nHasSent < nLen)
            {
                int nSent = s.Client.Send(buf, nHasSent, nRemain, SocketFlags.None);
                nHasSent += nSent;
                nRemain -= nSent;
            }
        }
        /// <summary>
        /// No length prefix is written. A null remote sends on the socket's connected peer, and
        /// otherwise each call sends to the given endpoint.
        /// </summary>
        public static void SendBigPacket(UdpClient s, byte[] buf,IPEndPoint remote)
        {
            Int32 nLen = buf.Length;
            Int32 nHasSent = 0;
            Int32 nRemain = nLen;

            while (nHasSent < nLen)
            {
                int nSent;
                if ( remote == null )
                    nSent = s.Client.Send(buf, nHasSent, nRemain, SocketFlags.None);
                else
                    nSent = s.Client.SendTo(buf, nHasSent, nRemain, SocketFlags.None, remote);
                nHasSent += nSent;
                nRemain -= nSent;
            }
        }
        /// <summary>
        /// Reads the response in 1024-byte pieces until Read returns 0. Any failure is logged and
        /// returns whatever bytes had been read before it, or an empty array if nothing was read.
        /// </summary>
        public static byte[] DownloadPic(string url)
        {
            byte[] bytes = new byte[0];
            try
            {
                WebRequest request = WebRequest.Create(url);
                WebResponse response = request.GetResponse();
                Stream stream = response.GetResponseStream();

                byte[] readBytes = new byte[1024];
                MemoryStream memoryStream = new MemoryStream();
                while (true)
                {
                    int byteCount = stream.Read(readBytes, 0, readBytes.Length);
                    if (byteCount == 0) // stream.Read(byte[], 0, len) will return 0 when file is read to the end
                    {
                        break;
                    }
                    memoryStream.Write(readBytes, 0, byteCount);
                }

                bytes = memoryStream.ToArray();

                stream.Close();
                memoryStream.Close();
            }
            catch (Exception)
            {
                WriteLog("There was an error accessing the URL.", LogLevel.Error);
            }

            return bytes;
        }
        /////////LOG
        static public string LogFilePath = "debug.log";

        /// <summary>
        /// A message is written only when its level is not below this threshold in the enum's
        /// numeric order.
        /// </summary>
        static public LogLevel logLevel = LogLevel.Info; // 日志级别阈值，低于阈值的日志不写或量化输出

        public static void WriteLog(string msg)
        {
            WriteLog(msg, LogLevel.Info);
        }

        public static void WriteLog(string msg, LogLevel level)
        {
            if (logLevel > level)  // 低于阈值的日志不写
                return;

            try
            {
                Console.WriteLine(msg);

                // Each line has the form "Level#<local time>: message" and is appended to
                // LogFilePath, which is relative to the working directory. FileShare.ReadWrite
                // lets other open handles share the file.
                string sLine = level.ToString() + "#" + DateTime.Now.ToString()+ ": " + msg;

                using (FileStream fs = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fs))
                    {
                        streamWriter.WriteLine(sLine);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                    fs.Close();
                }
            }
            catch
            {
                // do nothing
            }
        }
        //////////////////////////////////
		//mapid : 1745_6828_2
        public static void Mapid2MapIndex(string mapid, out int idxLat, out int idxLon)
        {
            int zoom;
            Mapid2MapIndex(mapid, out idxLat, out idxLon, out zoom);
        }
        /// <summary>
        /// Expects at least three parts separated by underscores. Fewer parts throw
        /// IndexOutOfRangeException, and extra parts are ignored.
        /// </summary>
        public static void Mapid2MapIndex(string mapid, out int idxLat, out int idxLon, out int zoom)
        {
            // 装载图块数据
            string[] strings = mapid.Split('_');

            idxLat = Int32.Parse(strings[0]);
            idxLon = Int32.Parse(strings[1]);
            zoom = Int32.Parse(strings[2]);
        }

        /// <summary>
        /// Maps a zoom index to a projection zoom: 0→15, 1→13, 2→12, 3→6, 4→3. Indexes of 5 or more
        /// use 3, and negative indexes use 15.
        /// </summary>
        public static int Zoom2RealZoom(int zoom)
        {
            int rZoom;
            int[] zooms = new int[5]{15,13,12,6,3};
            if (zoom >= zooms.Length)
                rZoom = zooms[zooms.Length-1];
            else if (zoom < 0)
                rZoom = zooms[0];
            else
                rZoom = zooms[zoom];
            
            return rZoom;
        }
        // 如果zoomMapid能够包含mapid，则返回true, 图块前两个数字差5以内都认为包含，临界区问题要注意
        public static bool ContainsMapBlock2(string zoomMapid, string mapid)
        {
            int idxLat, idxLon, zoom;
            Mapid2MapIndex(zoomMapid, out idxLat, out idxLon, out zoom);
            int idxLat2, idxLon2;
            Mapid2MapIndex(mapid, out idxLat2, out idxLon2, out zoom);

            // The zoom parts of both keys are ignored. "100_200_1" and "104_196_0" differ by 4 and
            // 4, giving true, while "105_200_0" against the first gives false.
            return Math.Abs(idxLat - idxLat2) < 5 && Math.Abs(idxLon-idxLon2) < 5;
        }
        // 如果zoomMapid能够包含mapid，则返回true, 图块均完全一致
        public static bool ContainsMapBlock(string zoomMapid, string mapid)
        {
            int idxLat, idxLon, zoom;
            Mapid2MapIndex(zoomMapid, out idxLat, out idxLon, out zoom);

            // Reprojects mapid onto zoomMapid's zoom level and requires an exact key match,
            // including the zoom part.
            return zoomMapid == Mapid2ZoomMapid(mapid, zoom);
        }
        // 把一个zoom地图上的图块转换为默认的zoom地图上的图块，主要用于现实黑暗之幕
        public static string ZommMapid2LocalZoomMapid(string zoomMapid)
        {
            int idxLat, idxLon, zoom, rZoom;
            Mapid2MapIndex(zoomMapid, out idxLat, out idxLon, out zoom);
            rZoom = Zoom2RealZoom(zoom);
            double lat,lon;
            // Takes the centre of the tile at its real zoom, converts it to latitude and
            // longitude, and then finds the tile holding that point at the default zoom 15.
            lat = pixelToLat(idxLat * CommonGlobals.picHeight + CommonGlobals.picHeight / 2, rZoom);
            lon = pixelToLng(idxLon * CommonGlobals.picWidth + CommonGlobals.picWidth / 2, rZoom);
            LonLat2MapIndex(lat, lon, out idxLat, out idxLon);
            // The indexes are now zoom-15 indexes, but the key keeps the input's zoom number.
            return getMapKey(idxLat, idxLon, zoom);
        }
        // 把一个位置转换为制定zoom级别图块
        public static string Mapid2ZoomMapid(string mapid, int zoom)
        {
            int idxLat, idxLon;
            int iLat, iLon;
            int iLat2, iLon2;
            double dlat, dlon;
            int rzoom = Zoom2RealZoom(zoom);
            Utils.Mapid2MapIndex(mapid, out idxLat, out idxLon);

            // mapid's indexes are read as zoom-15 tiles, and any zoom part it carries is ignored.
            // The tile centre is then reprojected at the target real zoom and divided by the tile
            // size.
            NewMapIndex2LonLat(idxLat, idxLon, out dlat, out dlon);
            iLat = (int)latToPixel(dlat, rzoom);
            iLon = (int)lngToPixel(dlon, rzoom);

            iLat2 = (int)((double)iLat / (double)CommonGlobals.picHeight);
            iLon2 = (int)((double)iLon / (double)CommonGlobals.picWidth);
            return getMapKey(iLat2, iLon2, zoom);
        }
        // 把一个位置转换为制定zoom级别图块 的 像素位置
        public static void Mapid2ZoomMapPos(string mapid, int zoom, out string zoomMapid, out int xpos, out int ypos, out float width, out float height)
        {
            int idxLat, idxLon;
            int iLat, iLon;
            int iLat2, iLon2;
            double dlat, dlon;
            int rzoom = Zoom2RealZoom(zoom);
            Utils.Mapid2MapIndex(mapid, out idxLat, out idxLon);

            NewMapIndex2LonLat(idxLat, idxLon, out dlat, out dlon);

            iLat = (int)latToPixel(dlat,rzoom);
            iLon = (int)lngToPixel(dlon,rzoom);
            
            iLat2 = (int)((double)iLat / (double)CommonGlobals.picHeight);
            iLon2 = (int)((double)iLon / (double)CommonGlobals.picWidth);
            zoomMapid = getMapKey(iLat2, iLon2, zoom);

            // This ratio is roughly how many target-zoom pixels one zoom-15 tile covers. For real
            // zoom 13 it is about a quarter of picWidth.
            height = (float)((double)iLat2 * (double)CommonGlobals.picHeight / idxLat);
            width = (float)((double)iLon2 * (double)CommonGlobals.picWidth / idxLon);

            // wChar and hChar are about how many zoom-15 tiles fit across one target tile, so for
            // real zoom 13 each is about 4.
            int wChar = (int)(CommonGlobals.picWidth / width);
            int hChar = (int)(CommonGlobals.picHeight / height);

            // The pixel offset inside the target tile is scaled to a slot from 0 to hChar-1 or
            // wChar-1, which marks the zoom-15 tile's position within the zoom tile.
            ypos = ((iLat - iLat2 * CommonGlobals.picHeight) * hChar) / CommonGlobals.picHeight;
            xpos = ((iLon - iLon2 * CommonGlobals.picWidth) * wChar) / CommonGlobals.picWidth;
        }
        // 由经纬度转换为图块和图块中位置
		public static void LonLat2MapIdxPos(double latitude, double longitude, out string mapid, out int xpos, out int ypos)
		{
			int idxLat, idxLon;

			// 取得地图图块ID
            LonLat2MapIndex(latitude, longitude, out idxLat, out idxLon);
            // The two-argument getMapKey writes zoom 0, so the key looks like "1745_6828_0".
            mapid = getMapKey(idxLat, idxLon);

            int iLat = (int)latToPixel(latitude);
            int iLon = (int)lngToPixel(longitude);

            // Scales the pixel offset inside the tile to desktop units: a point halfway across the
            // tile gives xpos of X_Desktop/2.
            ypos = ((iLat - idxLat * CommonGlobals.picHeight) * CommonGlobals.Y_Desktop) / CommonGlobals.picHeight;
            xpos = ((iLon - idxLon * CommonGlobals.picWidth) * CommonGlobals.X_Desktop) / CommonGlobals.picWidth;

		}
        // 由图块中位置转换为经纬度
        public static void MapIdxPos2LonLat(string mapid, int xpos, int ypos, out double latitude, out double longitude)
        {
            int idxLat, idxLon;

            Mapid2MapIndex(mapid, out idxLat, out idxLon);

            // Reverses LonLat2MapIdxPos by scaling the desktop position back to a pixel offset and
            // adding the tile's origin pixel.
            latitude = pixelToLat(ypos * CommonGlobals.picHeight / CommonGlobals.Y_Desktop + idxLat * CommonGlobals.picHeight);
            longitude = pixelToLng(xpos * CommonGlobals.picWidth / CommonGlobals.X_Desktop + idxLon * CommonGlobals.picWidth);
        }

        public static void LonLat2MapIndex(double latitude, double longitude, out int idxLat, out int idxLon)
        {
            // Truncation picks the tile that contains the point at zoom 15.
            idxLat = (int)(latToPixel(latitude) / CommonGlobals.picHeight);
            idxLon = (int)(lngToPixel(longitude) / CommonGlobals.picWidth);
        }
        
        private static void MapIndex2LonLat(int idxLat, int idxLon, out double latitude, out double longitude)
        {
            // Gives the tile's top-left corner, the north-west corner, since pixel y grows
            // southward.
            latitude = pixelToLat(idxLat * CommonGlobals.picHeight );
            longitude = pixelToLng(idxLon * CommonGlobals.picWidth );
        }
        // use bottom_right
        public static void NewMapIndex2LonLat(int idxLat, int idxLon, out double latitude, out double longitude)
        {
            // Gives the tile's centre by adding half a tile in each direction.
            latitude = pixelToLat(idxLat * CommonGlobals.picHeight + CommonGlobals.picHeight/2);
            longitude = pixelToLng(idxLon * CommonGlobals.picWidth + CommonGlobals.picWidth/2);
        }

        private static double pixelToLat(double pixelY)
        {
            int defZoom = 15;
            return pixelToLat(pixelY, defZoom);
        }
        private static double pixelToLat(double pixelY, int zoom)
        {
            // Inverse of latToPixel: it rebuilds s from the pixel offset, and (e^s-1)/(e^s+1)
            // recovers sin(latitude).
            double d1 = (1 - pixelY / (128 << zoom)) * (2 * Math.PI);
            double d2 = Math.Pow(Math.E, d1);
            double d3 = (d2 - 1) / (d2 + 1);
            return Math.Asin(d3) * 180.0 / Math.PI;
        }

        private static double pixelToLng(double pixelX)
        {
            int defZoom = 15;
            return pixelToLng(pixelX, defZoom);
        }

        private static double pixelToLng(double pixelX, int zoom)
        {
            // The world is 256·2^zoom pixels wide. At zoom 15 that is 8388608, so pixel 0 is -180
            // and pixel 4194304 is 0.
            return pixelX * 360 / (256L << zoom) - 180;
        }

        private static double lngToPixel(double lng)
        {
            int defZoom = 15;
            return lngToPixel(lng, defZoom);
        }
        private static double lngToPixel(double lng, int zoom)
        {
            // Longitude 0 at zoom 15 gives 180·8388608/360 = 4194304, the horizontal middle of the
            // world.
            return (lng + 180) * (256L << zoom) / 360;
        }

        private static double latToPixel(double lat)
        {
            int defZoom = 15;
            return latToPixel(lat, defZoom);
        }

        private static double latToPixel(double lat, int zoom)
        {
            double d = Math.Sin(lat * Math.PI / 180);
            double s = Math.Log((1 + d) / (1 - d));
            // Latitude 0 gives s = 0, so the result is 128·2^15 = 4194304, the vertical middle.
            // Higher latitudes give smaller y values.
            return (double)(128 << zoom) * (1 - s / (2 * Math.PI));
        }
        // mapkey from mapIdx
        public static string getMapKey(int idxlat, int idxlon)
        {
            return getMapKey(idxlat, idxlon, 0);
        }
        public static string getMapKey(int idxlat, int idxlon, int zoom)
        {
            // Formats a tile key as "lat_lon_zoom", the form Mapid2MapIndex parses.
            return idxlat + "_" + idxlon + "_" + zoom;
        }

	}
}
