/*
 * Carries one chat line plus the id, name and picture of its speaker and target, and converts it
 * to and from a <message> XML fragment. The Hero constructor fills the sender side, ToString
 * writes the fragment that ChatPdu puts into its params, and the XmlNode constructor reads it back
 * on the receiving side, so the element names in both must stay in step.
 */
using System ;
using System.Security;
using System.Xml;

namespace Sydano.Common
{
	public class ChatMessage
	{
        public string             Text ;
        public ChatType           Type ;

        public string SpeakerId;
        public string SpeakerName;
        public string SpeakerPic;
        public string TargetId;
        public string TargetName;
        public string TargetPic ;

        public ChatMessage(Hero speaker, Hero target, string msg, ChatType ct)
        {
            // A null speaker marks a system message: id and name become "System" and the picture
            // is empty.
            if(speaker!=null)
            {
                SpeakerId   = speaker.ownerid;
                SpeakerName = speaker.ownerName;
                SpeakerPic  = speaker.iconPic;
            } else
            {
                SpeakerId   = "System";
                SpeakerName = "System";
                SpeakerPic  = "";
            }

            // A null target is recorded as id and name "World" with an empty picture.
            if (target != null)
            {
                TargetId    = target.ownerid;
                TargetName  = target.ownerName;
                TargetPic   = target.iconPic ;
            }
            else
            {
                TargetId    = "World";
                TargetName  = "World";
                TargetPic   = "";
            }
            Text            = msg;
            Type            = ct;
        }

        /// <summary>
        /// Expects the &lt;message&gt; element itself; every child is looked up by name, so element
        /// order does not matter, but a missing child makes InnerText throw a
        /// NullReferenceException.
        /// </summary>
        public ChatMessage(XmlNode dom)
        {
            SpeakerId           = dom.SelectSingleNode("speakerid").InnerText;
            SpeakerName         = dom.SelectSingleNode("speakername").InnerText;
            SpeakerPic          = dom.SelectSingleNode("speakerpic").InnerText;
            TargetId            = dom.SelectSingleNode("targetid").InnerText;
            TargetName          = dom.SelectSingleNode("targetname").InnerText;
            TargetPic           = dom.SelectSingleNode("targetpic").InnerText;
            Text                = dom.SelectSingleNode("text").InnerText;
            Type                = (ChatType)int.Parse(dom.SelectSingleNode("type").InnerText);
        }

        public override string ToString()
        {
            string            msg;
            msg               = "<message>";
            msg               = msg + "<speakerid>" + SecurityElement.Escape(SpeakerId) + "</speakerid>";
            msg               = msg + "<speakername>" + SecurityElement.Escape(SpeakerName) + "</speakername>";
            msg               = msg + "<speakerpic>" + SecurityElement.Escape(SpeakerPic) + "</speakerpic>";
            msg               = msg + "<targetid>" + SecurityElement.Escape(TargetId) + "</targetid>";
            msg               = msg + "<targetname>" + SecurityElement.Escape(TargetName) + "</targetname>";
            msg               = msg + "<targetpic>" + SecurityElement.Escape(TargetPic) + "</targetpic>";
            // Type is written as its integer value, the form the parser reads back with int.Parse;
            // string fields are escaped so markup in names or text cannot break the fragment.
            msg               = msg + "<type>" + (int)(Type) + "</type>";
            msg               = msg + "<text>" +  SecurityElement.Escape(Text) + "</text>";
            msg               += "</message>";
            return msg;
        }
    }
}
