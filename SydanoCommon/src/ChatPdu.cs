/*
 * Chat request and response PDUs whose params hold a <range> integer followed by a serialized
 * ChatMessage. The factory methods build the generic PDU and re-wrap it, and the getters read
 * range and message back out of the parsed body.
 */
using System;
using System.Xml;

namespace Sydano.Common
{
	/// <summary>
	/// The chat pdu
	/// </summary>
	public class ChatPdu : PDU
	{
        public ChatPdu(PDU msg):base(msg.ToString())
        {
            // Re-parses the PDU text and rejects any action other than "chat", so a ChatPdu always
            // wraps a chat message.
            if(Action != "chat") 
                throw new Exception("Can't create ChatPdu. The msg action is invalid");
        }
        public ChatPdu(string msg):base(msg)
        {
            if(Action != "chat") 
                throw new Exception("Can't create ChatPdu. The msg action is invalid");
        }

        public static ChatPdu createRequestPDU(string userGuid, ChatRange range, ChatMessage msg)
        {
            string   param;
            // Produces e.g. "<range>1</range><message>...</message>"; MessageContent and Range
            // depend on these element names.
            param   = "<range>" + (int)range + "</range>" + msg.ToString();
            
            PDU pdu = PDU.createRequestPDU(userGuid, "chat", param);

            return new ChatPdu(pdu);
        }

        public static ChatPdu createResponsePDU(string userGuid, ErrorCode ret, 
            string retmsg, ChatRange range, ChatMessage msg)
        {
            string   param;
            param   = "<range>" + (int)range + "</range>" + msg.ToString();

            PDU pdu = PDU.createResponsePDU(userGuid, "chat", ret, retmsg, param);

            return new ChatPdu(pdu);
        }

        public ChatMessage MessageContent
        {
            get
            {
                // Builds a fresh ChatMessage from the body on every read, so callers needing
                // repeated access should keep the result.
                XmlNode node   = domBody.SelectSingleNode("body/params/message");

                return new ChatMessage(node);
            }
        }

        public ChatRange Range
        {
            get
            {
                XmlNode node   = domBody.SelectSingleNode("body/params/range");

                return (ChatRange)int.Parse(node.InnerText);
            }
        }

        public bool IsResponse
        {
            get
            {
                return isResponse;
            }
        }

	}
}
