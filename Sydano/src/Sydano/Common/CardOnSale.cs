/*
 * Represents a card listed for sale, adding the seller's name and an asking price to Card, and
 * draws card widgets with Unity's immediate-mode GUI. A listing is built either from an XML record
 * or from another Card. drawCardOnSale draws a framed market row and hands the card image to
 * drawCardSimple; its return value reports a click on the image, and its out parameter reports a
 * click on the buy button. All draw methods must run inside Unity's OnGUI pass.
 */
using System.Xml;
using UnityEngine;
using Sydano.Common.Client;

namespace Sydano.Common
{
    public class CardOnSale : Card
    {
        /// <summary>
        /// Expects a root card element with id, ownerid, ownername, price and cardid children. A
        /// missing child makes InnerText throw on null, and non-numeric text makes int.Parse throw
        /// FormatException.
        /// </summary>
        public CardOnSale(string xml) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            id = int.Parse(doc.SelectSingleNode("/card/id").InnerText);
            ownerId = doc.SelectSingleNode("/card/ownerid").InnerText;
            ownerName = doc.SelectSingleNode("/card/ownername").InnerText;
            price = int.Parse(doc.SelectSingleNode("/card/price").InnerText);
            cardId = int.Parse(doc.SelectSingleNode("/card/cardid").InnerText);
            InitByCardId(cardId);
        }
        
        /// <summary>
        /// Only the string form of c reaches the base constructor, so ownerName stays null and
        /// price stays 0.
        /// </summary>
        public CardOnSale(Card c) : base(c.ToString()) {
            
        }

        
        /// <summary>
        /// The card is inset 5 px on each side inside its frame, so the size shrinks by 10 in
        /// total.
        /// </summary>
        const int offset = 10;
        public string ownerName;
        public int price;

        /// <summary>
        /// With a null c only the empty frame is drawn, and both results stay false.
        /// </summary>
        static public bool drawCardOnSale(CardOnSale c, Rect rcPos, bool bShowOwner, out bool bBuyPressed) {
            bool ret = false;
            bBuyPressed = false;
            Texture t = (Texture)(Globals.LoadResource("menus/choosebox"));
            // The frame keeps a 4:5 aspect, so a height of 100 gives a frame 80 wide and a card
            // area of 70 by 90.
            Rect rc = new Rect(rcPos.x, rcPos.y, rcPos.height / 1.25f, rcPos.height);
            GUI.DrawTexture(rc, t);

            if (c != null) {
                rc.x += 5;
                rc.y += 5;
                rc.width -= offset;
                rc.height -= offset;
                ret = drawCardSimple(c, rc, true);

                if (bShowOwner) {
                    // For a row 500 wide and 100 high, this label starts 20 px right of the card,
                    // 22.5 px below the card's top, and is 100 wide and 45 high.
                    Rect rcLabel1 = new Rect(rc.x + rc.width + 20, rc.y + rc.height * 0.25f, rcPos.width * 0.2f, rc.height / 2);
                    XGUI.Label(rcLabel1, c.name, TextAlignment.Left, Globals.MFont, Color.black);
                    

                    Rect rcLabel2 = new Rect(rcLabel1.x + rcLabel1.width + 10, rcLabel1.y, rcPos.width * 0.4f, rcLabel1.height);
                    XGUI.Label(rcLabel2, Globals.locHelper.ToLoc("Seller") + ": " + c.ownerName, TextAlignment.Left, Globals.MFont, Color.black);

                    // rcPos is reused as the buy button's rect, 2.38 times as wide as the labels
                    // are high, after the seller label.
                    rcPos = new Rect(rcLabel2.x + rcLabel2.width + 10, rcLabel2.y, rcLabel1.height * 2.38f, rcLabel1.height);
                }
                else {
                    // Without the seller, the name starts two card widths right of the card and
                    // fills the rest of the row.
                    Rect rcLabel1 = new Rect(rc.x + rc.width * 2, rc.y - 5, rcPos.width - rc.width * 2 - 10, rcPos.height / 2);
                    XGUI.Label(rcLabel1, c.name, TextAlignment.Left, Globals.MFont, Color.black);

                    // The button sits under the name label, overlapping it by 5 px.
                    rcPos = new Rect(rcLabel1.x, rcLabel1.y + rcLabel1.height - 5, rcLabel1.height * 2.38f, rcLabel1.height);
                }

                Texture t2 = (Texture)(Globals.LoadResource("menus/sellbtn"));
                if (XGUI.Button(rcPos, t2)) {
                    bBuyPressed = true;
                }

                // The price is drawn after the button so it appears on top of it.
                XGUI.Label(rcPos, "$" + c.price, TextAlignment.Center, Globals.SFont, Color.black);
            }

            return ret;
        }

        /// <summary>
        /// Same as the Card overload, plus a piece overlay stretched across the whole rect and
        /// drawn after the stars.
        /// </summary>
        static public bool drawCardSimple(CardPiece cp, Rect rcPos, bool bShowStars, bool bShowPiece) {
            Texture t2 = (Texture)(Globals.LoadResource("cards/" + cp.cardId));
            bool ret = XGUI.Button(rcPos, t2);
            
            float starsWidth = rcPos.width * 0.9f;
            float starsHeight = starsWidth / 5f;
            // The stars strip is 90% of the width, centred, with height one fifth of that width,
            // on the bottom edge. A width of 70 gives 63 by 12.6.
            Rect rc3 = new Rect(rcPos.x + rcPos.width * 0.05f, rcPos.y + rcPos.height - starsHeight, starsWidth, starsHeight);
            // Magic cards never show stars.
            if (cp.cardType != CardType.Magic && bShowStars) {
                XGUI.Stars(rc3, cp.levelInternal);
            }

            if (bShowPiece) {
                Texture t3 = (Texture)(Globals.LoadResource("menus/city/cardpiece"));
                GUI.DrawTexture(rcPos, t3);
            }
            
            return ret;
        }

        static public bool drawCardSimple(Card c, Rect rcPos, bool bShowStars) {
            Texture t2 = (Texture)(Globals.LoadResource("cards/" + c.cardId));
            bool ret = XGUI.Button(rcPos, t2);
            
            float starsWidth = rcPos.width * 0.9f;
            float starsHeight = starsWidth / 5f;
            Rect rc3 = new Rect(rcPos.x + rcPos.width * 0.05f, rcPos.y + rcPos.height - starsHeight, starsWidth, starsHeight);
            if (c.cardType != CardType.Magic && bShowStars) {
                XGUI.Stars(rc3, c.levelInternal);
            }
            
            return ret;
        }

        static public void drawCardDetail(Card c, Rect rcPos) {
            XGUI.Window2(Globals.locHelper.ToLoc("CardDetails"));
            // The image is 60% of the panel height, with width ch / 1.24.
            float ch = rcPos.height * 0.6f;
            float cw = ch / 1.24f;
            float s = ch / 7 - 5;
            Rect rcLine = new Rect(rcPos.x, rcPos.y + 10, rcPos.width, 5);
            Texture t1 = (Texture)(Globals.LoadResource("menus/orangeline"));
            GUI.DrawTexture(rcLine, t1);

            Rect rc2 = new Rect(rcPos.x + rcPos.width * 0.1f, rcPos.y + rcPos.height / 5, cw, ch);
            XGUI.Border1(new Rect(rc2.x - 10, rc2.y - 10, rc2.width + 20, rc2.height + 20));
            Texture t2 = (Texture)(Globals.LoadResource("cards/" + c.cardId));
            GUI.DrawTexture(rc2, t2);

            // This column starts 40 px right of the image and ends at 90% of the panel width.
            Rect rcInfo = new Rect(rc2.x + rc2.width + 40, rc2.y, rcPos.width * 0.8f - cw - 40, ch);
            // Each text row is one sixteenth of the screen height.
            float textHeight = Screen.height * (float)0.0625;
            Rect rc4 = new Rect(rcInfo.x, rcInfo.y, rcInfo.width, textHeight);
            XGUI.Label(rc4, Globals.locHelper.ToLoc("Name") + ":  " + c.name, TextAlignment.Left, Globals.BFont, Color.black);

            Rect rc5 = new Rect(rc4.x, rc4.y + rc4.height + 10, textHeight * 2, textHeight);
            XGUI.Label(rc5, Globals.locHelper.ToLoc("Rank") + ":  ", TextAlignment.Left, Globals.MFont, Color.black);

            // Five stars, each as wide as the row is high.
            Rect rc6 = new Rect(rc5.x + rc5.width, rc5.y, 5 * rc5.height, rc5.height);
            XGUI.Stars(rc6, c.levelInternal);

            Rect rc7 = new Rect(rc5.x, rc5.y + rc5.height, 100, textHeight);
            XGUI.Label(rc7, Globals.locHelper.ToLoc("MP") + ":  " + c.cost, TextAlignment.Left, Globals.MFont, Color.black);

            Rect rc8 = new Rect(rc7.x, rc7.y + rc7.height, rc7.width, textHeight);
            XGUI.Label(rc8, Globals.locHelper.ToLoc("CD") + ":  " + c.cd, TextAlignment.Left, Globals.MFont, Color.black);

            // The description runs from 10 px below the CD row down to the info column's bottom,
            // pushed 10 px lower by that gap.
            Rect rc9 = new Rect(rc8.x, rc8.y + rc8.height + 10, rcInfo.width, rcInfo.y + rcInfo.height - rc8.y - rc8.height);
            XGUI.Label(rc9, c.desc, TextAlignment.Left, Globals.MFont, Color.black);
        }
    }
}
