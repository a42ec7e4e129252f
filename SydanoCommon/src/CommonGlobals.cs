/*
 * Process-wide static settings shared by the common library: the PDU signing key, data version
 * strings and XML type texts, a server router, and fixed display defaults.
 */
namespace Sydano.Common
{
    public class CommonGlobals
    {
        /// <summary>
        /// Appended to each PDU body before hashing in PDU.EncodeKey and IsValidPDU, so both ends
        /// need the same value for keys to match.
        /// </summary>
        public static string    commKey ;
        public static string    locVersion ;
        public static string    cardVersion ;
        public static string    monsterVersion ;
        public static string    heroVersion ;
        public static string    talentVersion ;
        public static string    tipsVersion ;
        public static string    xmlCardType ;
        public static string    xmlMonsterType ;
        public static string    xmlHeroType ;
        public static string    xmlTalentType ;
        public static string    xmlTips ;

        public static ServerRouter serverRouter ;

        public CommonGlobals()
        {
        }

        public static string    token          = "";
        public static string    version        = "0.1";
        public static string    gameCenterUrl  = "https://www.gamecenter.example";
        public static int       X_Desktop      = 11;
        public static int       Y_Desktop      = 5;
        public static int       picWidth       = 640;
        public static int       picHeight      = 360;
    }
}
