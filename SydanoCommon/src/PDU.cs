/*
 * Generic signed message envelope exchanged between peers:
 * "<pdu><key>…</key><type>request|response</type><body>…</body></pdu>". The factories build the
 * body, sign it with EncodeKey over the body text and CommonGlobals.commKey, and hand the full
 * string to the constructor, which parses it back so every instance, built or received, goes
 * through init. Received bytes are decompressed and split by FromMsg; subclasses re-parse
 * ToString() output and add typed getters over domBody. IsValidPDU recomputes the key to check a
 * received body.
 */
using System;
using System.Collections;
using System.Security;
using System.Xml;
using Ionic.Zlib;

namespace Sydano.Common
{
	public class PDU
	{
        /// <summary>
        /// Holds only the &lt;body&gt; element as its own document, so subclasses address fields as
        /// "body/params/..." relative to it.
        /// </summary>
        protected XmlDocument domBody      = null ;
        /// <summary>
        /// The exact text passed to init; ToString and ToBytes return or encode it unchanged.
        /// </summary>
        private   string      message ;
        protected string      method ;
        private   string      key ;
        /// <summary>
        /// Set by init from /pdu/type: exactly "response" makes it true, any other text false.
        /// </summary>
        protected bool        isResponse = false; // is this pdu a response ?
        protected string      body ;

        public string Action
        {
            get
            {
                XmlNode tempNode = domBody.SelectSingleNode("/body/action");
                return tempNode.InnerText;
            }
        }

        public ErrorCode RetCode
        {
            get
            {
                // Only responses carry <ret>; on a request it throws NotImplementedException,
                // while RetMsg returns "" instead.
                if(isResponse)
                {
                    XmlNode tempNode = domBody.SelectSingleNode("/body/ret");
                    return (ErrorCode)(int.Parse(tempNode.InnerText));
                }
                else
                    throw new NotImplementedException();
            }
        }

        public string RetMsg
        {
            get
            {
                if(isResponse)
                {
                    XmlNode tempNode = domBody.SelectSingleNode("/body/retmsg");
                    return tempNode.InnerText;
                }
                else
                    return "";
            }
        }

        public string UserGuid
        {
            get
            {
                XmlNode usernode = domBody.SelectSingleNode("/body/guid");
                if(usernode != null)
                {
                    // A missing or empty guid yields "", otherwise the trimmed text.
                    if(usernode.InnerText != "")
                        return usernode.InnerText.Trim(); // remove unnesscera space
                }
                return "";
            }
        }

        private void init(string msg)
        {
            // Requires type, body and key elements, checked in that order; the first one missing
            // throws with the whole message in the text.
            XmlDocument dom = new XmlDocument();
            message  = msg;
            
            dom.LoadXml(msg);

            XmlNode tempNode = dom.SelectSingleNode("/pdu/type");
            if (tempNode != null)
            {
                if(tempNode.InnerText == "response")
                    isResponse = true ;
                else
                    isResponse = false ;
            }
            else
            {
                throw new Exception("/pdu/type not exist " + msg);
            }

            tempNode = dom.SelectSingleNode("/pdu/body");
            if(tempNode != null)
            {
                // body keeps the re-serialized OuterXml, which IsValidPDU hashes, so the key
                // matches only if that text equals what the sender signed.
                body    = tempNode.OuterXml;
                domBody = new XmlDocument();
                domBody.LoadXml(body);
            }
            else
                throw new Exception("/pdu/body not exist " + msg);

            tempNode = dom.SelectSingleNode("/pdu/key");
            if(tempNode != null)
            {
                key = tempNode.InnerText ;
            }
            else
            {
                throw new Exception("/pdu/key not exist " + msg);
            }
            tempNode = null ;
            dom      = null ;
        }

        public PDU(string msg)
		{
            init(msg);
		}

        /// PDU[] FromMsg(string)
        /// 
        /// Parse the string, form the pdu array
        /// 
        /// @param  msg $msg
        /// @return array
        //
        public static PDU[] FromMsg(string msg)
        {
            int     beg  = 0;
            int     end  = 0;

            ArrayList arrayMsg = new ArrayList();

            // Splits a stream of concatenated PDUs at each "</pdu>"; e.g.
            // "<pdu>A</pdu><pdu>B</pdu>" yields two, and text after the last closing tag is
            // dropped.
            while ((end = msg.IndexOf("</pdu>", beg)) != -1)
            {
                end += "</pdu>".Length ;
                string tempMsg = msg.Substring(beg, end - beg);
                // A chunk that fails to parse throws and discards the PDUs already found.
                PDU    pdu     = new PDU(tempMsg);

                arrayMsg.Add(pdu);

                beg = end ;
            }

            PDU[] returnPDU = new PDU[arrayMsg.Count];
            for (int i = 0; i < arrayMsg.Count; i++)
            {
                returnPDU[i] = (PDU)arrayMsg[i];
            }

            return returnPDU;
        }

        public static PDU[] FromMsg(byte[] msg)
        {
            if (msg == null)
                return null; // empty pdu

            // Reverses ToBytes: zlib-decompress, then decode as UTF-16 little-endian, the form
            // Encoding.Unicode produces.
            byte[] unCompress = ZlibStream.UncompressBuffer(msg);

            string xmlString  = System.Text.Encoding.Unicode.GetString(unCompress);

            return FromMsg(xmlString);
        }

        /// createResponsePDU(string userGuid, string action, int retCode, string retMessage, string param)
        /// 
        /// Generate a response pdu
        /// @params string userGuid          user's guid
        /// @params string action            action
        /// @params int    retCode           return code
        /// @params string retMessage        detail error message
        /// @params string param             param of pdu
        /// 
        /// @return A resposne pdu
        /// 
        public static PDU createResponsePDU(string userGuid, string action, 
                                            ErrorCode retCode, string retMessage,
                                            string param)
        {
            string msg     = "";
            // userGuid, action and param go in unescaped, so param must already be well-formed
            // XML; only retMessage is escaped.
            string body    = "<body><guid>" + userGuid + "</guid>" +
                             "<action>" + action + "</action>" +
                             "<ret>" + ((int)retCode).ToString() + "</ret>"+
                             "<retmsg>" + SecurityElement.Escape(retMessage) + "</retmsg>" +
                             "<params>" + param + "</params></body>";
            // The key is computed over the body string exactly as built here, before the envelope
            // is added.
            string key     = EncodeKey(body, CommonGlobals.commKey);
            msg            = "<pdu><key>" + key + "</key>" +
                             "<type>response</type>" +
                             body + "</pdu>";

            return new PDU(msg);
        }

        public static PDU createRequestPDU(string userGuid, string action, string param)
        {
            string msg     = "";

            string body    = "<body><guid>" + userGuid + "</guid>" +
                             "<action>" + action + "</action>" +
                             "<params>" + param + "</params></body>";

            string key     = EncodeKey(body, CommonGlobals.commKey);
            msg            = "<pdu><key>" + key + "</key>" +
                                  "<type>request</type>" +
                                  body + "</pdu>";
            return new PDU(msg);
        }

        protected static string EncodeKey(string body, string commKey)
        {
            return Utils.EncodeMD5(body + commKey);
        }

        public bool IsValidPDU()
        {
            bool    b      = false;
            string  secret = "";
            string  action = Action;

            // Secret choice: the bare commKey for createcombatsession and herofight responses and
            // any updatecombatherostatus message; every other PDU uses EncodeMD5(UserGuid +
            // commKey) as the secret.
            if((action == "createcombatsession" && isResponse) ||
               (action == "herofight" && isResponse) ||
               action == "updatecombatherostatus")
                secret    = CommonGlobals.commKey;
            else
                secret    = Utils.EncodeMD5(UserGuid + CommonGlobals.commKey);
                
            if(key == EncodeKey(body, secret))
                b         = true;
            else
                b         = false;

            return b;
        }

        public override string ToString()
        {
            return message;
        }

        public byte[] ToBytes()
        {
            // Encodes with UTF-16 then zlib-compresses; FromMsg(byte[]) undoes both steps.
            byte[] b        = System.Text.Encoding.Unicode.GetBytes(message);

            return ZlibStream.CompressBuffer(b);
        }

    }
}
