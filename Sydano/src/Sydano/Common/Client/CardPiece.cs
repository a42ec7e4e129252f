/*
 * Keeps a count of collected pieces for one card type, together with its name, description, type,
 * level and the pieces it needs, all read by card id from the shared card-type XML. It is built
 * either from a "piece" fragment holding the card id and count or from a bare id with a count of
 * 0. CanBeMerged turns true once the count reaches the pieces needed.
 */
using System;
using System.Xml;

using Sydano.Common.Client;

namespace Sydano.Common.Client
{
    /// <summary>
    /// card piece
    /// </summary>
    public class CardPiece
    {
        public int cardId;
        public String name;
        public String desc;
        public int piecesNeeds;
        public int count;
        public CardType cardType;
        public int levelInternal;

        public CardPiece(String xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            this.cardId = int.Parse(doc.SelectSingleNode("/piece/cardid").InnerText);
            this.count = int.Parse(doc.SelectSingleNode("/piece/count").InnerText);

            InitByCardId(this.cardId);
        }

        public CardPiece(int cardid)
        {
            this.cardId = cardid;
            this.count = 0;

            InitByCardId(cardid);
        }

        public bool CanBeMerged
        {
            get
            {
                // For example, a count of 5 with 5 pieces needed gives true.
                return count >= piecesNeeds;
            }
        }

        private void InitByCardId(int cid)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(CommonGlobals.xmlCardType);
            // For id 7 the path is "cardtype/card[@id=7]"; the node and all five child elements
            // read below must exist.
            XmlNode node = doc.SelectSingleNode("cardtype/card[@id=" + cid + "]");
            this.name = node.SelectSingleNode("name").InnerText;
            this.desc = node.SelectSingleNode("description").InnerText;
            this.cardType = (CardType)int.Parse(node.SelectSingleNode("type").InnerText);
            this.levelInternal = int.Parse(node.SelectSingleNode("level").InnerText);
            this.piecesNeeds = int.Parse(node.SelectSingleNode("pieces").InnerText);
        }
    }
}
