/*
 * Request PDU with action "loadmap" carrying a map id and zoom level; createRequestPDU writes both
 * into params and the getters read them back.
 */
using System;
using System.Xml;

namespace Sydano.Common
{
	public class LoadMapPdu :PDU
	{
        public string MapId
        {
            get
            {
                XmlNode tempNode = domBody.SelectSingleNode("body/params/mapid");
                return tempNode.InnerText;
            }
        }

        public int Zoom
        {
            get
            {
                // Zoom exists only in requests; on a response it throws NotImplementedException.
                if(!isResponse)
                {
                    XmlNode tempNode = domBody.SelectSingleNode("body/params/zoom");
                    return int.Parse(tempNode.InnerText) ;
                }
                else
                    throw new NotImplementedException();
            }
        }

        public LoadMapPdu(PDU msg):base(msg.ToString())
        {
            // Constructing from any PDU whose action is not "loadmap" throws, so the getters can
            // assume the loadmap params layout.
            if(Action != "loadmap") 
                throw new Exception("Can't create LoadMap. The msg action is invalid");
        }

        public LoadMapPdu(string msg):base(msg)
        {
            if(Action != "loadmap") 
                throw new Exception("Can't create loadmap. The msg action is invalid");
        }

        public static LoadMapPdu createRequestPDU(string userGuid, string mapid, int zoom)
        {
            string   param;
            // E.g. mapid "m1" and zoom 3 give "<mapid>m1</mapid><zoom>3</zoom>".
            param   = "<mapid>" + mapid + "</mapid><zoom>" + zoom + "</zoom>";
            
            PDU pdu = PDU.createRequestPDU(userGuid, "loadmap", param);

            return new LoadMapPdu(pdu);
        }
	}
}
