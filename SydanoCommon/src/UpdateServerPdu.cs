/*
 * Announces a server registering or unregistering. The request factory writes a register flag,
 * server type, ip and port, and the getters read them back from body/params. Only a request
 * factory exists in this class, but the constructors accept any "updateserver" message text.
 */
using System;
using System.Security;

namespace Sydano.Common
{
    public class UpdateServerPdu : PDU
    {
        public UpdateServerPdu(PDU msg)
            : base(msg.ToString())
        {
            if (this.Action != "updateserver")
                throw new Exception("Can't create UpdateServerPdu. The msg action is invalid");
        }
        public UpdateServerPdu(string msg)
            : base(msg)
        {
            if (this.Action != "updateserver")
                throw new Exception("Can't create UpdateServerPdu. The msg action is invalid");
        }
        public static UpdateServerPdu createRequestPDU(string userGuid, bool bRegister, string serverType, string ip, int port)
        {
            // bRegister is written as "True" or "False", the form that isRegister reads back with
            // bool.Parse.
            string attachInfo = "<register>" + bRegister +
            "</register><type>" + SecurityElement.Escape(serverType) + "</type><ip>" + SecurityElement.Escape(ip) + "</ip><port>" + port + "</port>";
            PDU msg = PDU.createRequestPDU(userGuid, "updateserver", attachInfo);
            return new UpdateServerPdu(msg);
        }
        public string IP
        {
            get
            {
                System.Xml.XmlNode ip = this.domBody.SelectSingleNode("body/params/ip");
                return ip.InnerText;
            }
        }
        public int port
        {
            get
            {
                System.Xml.XmlNode port = this.domBody.SelectSingleNode("body/params/port");
                // Non-numeric port text throws FormatException; the value is not range-checked.
                return int.Parse(port.InnerText);
            }
        }
        public string Type
        {
            get
            {
                System.Xml.XmlNode type = this.domBody.SelectSingleNode("body/params/type");
                // The server type is returned as sent, with escaping undone by the XML parser; no
                // set of allowed values is checked here.
                return type.InnerText;
            }
        }
        public bool isRegister
        {
            get
            {
                System.Xml.XmlNode reg = this.domBody.SelectSingleNode("body/params/register");
                return bool.Parse(reg.InnerText);
            }
        }
    }
}
