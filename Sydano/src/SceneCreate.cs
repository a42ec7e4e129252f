/*
 * Drives the new-player screen in two phases chosen by step. At step 0 the player picks a race,
 * one of two hero portraits and a name. At steps 1 and 2, full-screen story images are clicked
 * through. A successful CreateHero call logs the player in, moves step to 1 and starts the combat
 * music. Leaving the last story image creates the player's first combat and loads the Game scene.
 */
using System;
using UnityEngine;
using Sydano.Common.Client;
using Sydano.Common;

public class SceneCreate : MonoBehaviour {

    /// <summary>
    /// Pixel margin by which the green highlight extends past each side of the selected portrait
    /// box.
    /// </summary>
    private const int offset = 10;
    private int indexChoosedRace; // 0 : empire 1 :union
    private int indexChoosedFace;
    /// <summary>
    /// 0 shows the race screen; 1 and 2 show the story images menus/step1 and menus/step2.
    /// </summary>
    private int step ;
    /// <summary>
    /// Set when the create button is accepted, so further clicks are ignored while that request
    /// runs; it is cleared only when creation fails.
    /// </summary>
    private bool bPressStart ;

    private string playerName = string.Empty;
    void Start () {
        System.Random rand = new System.Random();
        // Next's upper bound is exclusive, so race and face each start as 0 or 1.
        indexChoosedRace = rand.Next(0, 2);
        indexChoosedFace = rand.Next(0, 2);
        playerName = GetNameFromWeb();
	}
    void Update() {
	
	}
	void OnApplicationQuit() {
		Globals.mapAgent.Stop ();
	}
    void OnGUI() {
        GUI.depth = 5;

        switch (step) {
            case 0:
                drawWin4Race();
                break;
            default:
                drawWin4Carton(); // 立绘 剧情
                break;
        }
         
    }
    #region  Carton
    private  void drawWin4Carton() {
        Texture background = (Texture)Globals.LoadResource("menus/step" + step );
        Rect bg = new Rect(0, 0, Screen.width, Screen.height);
        GUI.DrawTexture(bg, background);
        if (XGUI.Button(bg))
        {
            // Clicking image step2 finishes creation: the waiting animation starts, the first
            // combat is created for the player's hero and the Game scene loads.
            if (step >= 2)
            {
                AnimationHelper.Waiting();
                Globals.mapAgent.CreateNewPlayerCombat(Globals.Me.PlayerHero);
                Application.LoadLevel("Game");
            }
            else
            {
                step++;
            }
        }
    }
    #endregion

    #region  Race and  Gender
    private  void drawWin4Race() {
        Rect bg = new Rect(0, 0, Screen.width, Screen.height);
        Texture background = (Texture)Globals.LoadResource("menus/createbg");
        GUI.DrawTexture(bg, background);
        Rect empireRt = new Rect(0, 0, bg.width * 0.25f, bg.height);
        // Unselected race art uses the same resource name with a "no" suffix, so race 1 loads
        // menus/empireno and menus/union.
        Texture empire = (Texture)Globals.LoadResource("menus/empire" + (indexChoosedRace == 0 ? string.Empty : "no"));
        if (XGUI.Button(empireRt, empire))
        {
            indexChoosedRace = 0;
        }
        Rect unionRt = new Rect(bg.width * 0.75f, 0, bg.width * 0.25f, bg.height);
        Texture union = (Texture)Globals.LoadResource("menus/union" + (indexChoosedRace == 1 ? string.Empty : "no"));
        if (XGUI.Button(unionRt, union))
        {
            indexChoosedRace = 1;
        }

        Rect guy_1 = new Rect(bg.width * 0.29f, bg.height * 0.12f, bg.width * 0.16f, bg.height * 0.38f);
        Texture box = (Texture)Globals.LoadResource("menus/choosebox");
        GUI.DrawTexture(guy_1, box);

        Texture light = (Texture)Globals.LoadResource("menus/greenland");
        if (indexChoosedFace == 0)
        {
            // With offset 10, the highlight is 20 pixels wider and taller than the box and centred
            // on it.
            Rect rt = new Rect(guy_1.x - offset, guy_1.y - offset,
                guy_1.width + offset * 2, guy_1.height + offset * 2);
            GUI.DrawTexture(rt, light);
        }

        // Portraits are indexed race*2+face; multiplication binds before concatenation, so race 1
        // loads heros/players/2/card here and heros/players/3/card for the second portrait.
        Texture texture = (Texture)Globals.LoadResource("heros/players/" + indexChoosedRace * 2 + "/card");
        if (XGUI.Button(new Rect( guy_1.x + 5, guy_1.y + 5, guy_1.width - 10 , guy_1.height - 10), texture))
        {
            indexChoosedFace = 0;
        }
        Rect man = new Rect(guy_1.x + guy_1.width * 0.4f, guy_1.y + guy_1.height + 10, guy_1.width * 0.2f, guy_1.width * 0.2f);
        Texture malebg = (Texture)Globals.LoadResource("menus/male");
        GUI.DrawTexture(man, malebg);
        

        Rect guy_2 = new Rect(bg.width * 0.56f, guy_1.y, guy_1.width, guy_1.height);
        GUI.DrawTexture(guy_2, box);

        if (indexChoosedFace == 1)
        {
            Rect rt = new Rect(guy_2.x - offset, guy_2.y - offset, 
                guy_2.width + offset * 2, guy_2.height + offset * 2);
            GUI.DrawTexture(rt, light);
        }
        texture = (Texture)Globals.LoadResource("heros/players/" + (indexChoosedRace * 2 + 1) + "/card");
        if (XGUI.Button(new Rect(guy_2.x + 5, guy_2.y + 5, guy_2.width - 10, guy_2.height - 10), texture))
        {
            indexChoosedFace =  1;
        }
        Rect woman = new Rect(guy_2.x + guy_2.width * 0.4f, guy_2.y + guy_2.height + 10, guy_2.width * 0.2f, guy_2.width * 0.2f);
        Texture femalebg = (Texture)Globals.LoadResource("menus/female");
        GUI.DrawTexture(woman , femalebg);

        Rect namef = new Rect(bg.width * 0.38f , bg.height * 0.68f , bg.width * 0.235f, bg.height * 0.07f);
        // Names are cut to 7 characters before the field is drawn, so longer typed text is trimmed
        // on the next GUI event.
        if (playerName.Length > 7)
            playerName = playerName.Substring(0, 7);
        playerName = GUI.TextField(namef, playerName);

        Rect random = new Rect(namef.x + namef.width + 10, namef.y, 50, 50);
        if (XGUI.Button(random))
        {
            playerName = GetNameFromWeb();
        }

        Rect tipText = new Rect(bg.width * 0.25f, bg.height * 0.76f, bg.width * 0.5f, 30);
        XGUI.Label(tipText, Globals.locHelper.ToLoc("CreateTip2"), TextAlignment.Center , 14, Color.white);

        Rect creat = new Rect(bg.width * 0.4f, tipText.y + tipText.height + 10, bg.width * 0.2f, bg.width  * 0.2f / 3);
        Texture creatbg = (Texture)Globals.LoadResource("menus/createhero" + indexChoosedRace);
        // XGUI.Button is evaluated first, so the button is still drawn while bPressStart blocks a
        // second submission.
        if (XGUI.Button(creat, creatbg) && !bPressStart)
        {
            // Uses the same index as the portrait paths: race 1 with face 0 gives typeId 2.
            int typeId = indexChoosedRace * 2 + indexChoosedFace;
            bPressStart = true;
            if (CreateHero(playerName, indexChoosedRace, typeId))
            {
                GamePlayer.Login();
                step++;
                audio.clip = (AudioClip)Globals.LoadResource("audio/combat");
                audio.Play();
            }
            else
            {
                bPressStart = false;
                //notify  create  failed
                MessageBox.Show(Globals.locHelper.ToLoc("CreateHeroFailed"));
            }
        }
    }
    #endregion

    /// <summary>
    /// Wraps a blocking POST in the waiting animation and returns the reply body unchanged as the
    /// name.
    /// </summary>
    private string GetNameFromWeb() {
        AnimationHelper.Waiting();
        string url = CommonGlobals.serverRouter.getName_Url;
        string arg = "lang=chs";
        string name = Utils.PostWebRequest(url, arg, CommonGlobals.commKey, CommonGlobals.token);
        AnimationHelper.StopWaiting();
        return name;
    }

    /// <summary>
    /// Posts name, race, type and the token as owner id; succeeds only when the reply contains
    /// neither "invalid" nor "error" and parses as an integer hero id.
    /// </summary>
    private bool CreateHero(string name, int raceid, int typeid) {
        int heroId = -1;
        string url = CommonGlobals.serverRouter.createHero_Url;
        string data = "name=" + name + "&raceid=" + raceid + "&ownerid=" + CommonGlobals.token + "&typeid=" + typeid;
        string msg = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
        
        Debug.Log(msg);
        if (msg.Contains("invalid") || msg.Contains("error"))
        {
            Utils.WriteLog("CreateHero occurs error:" + msg + "\ndata=name=" + name + "&raceid=" + raceid + "&typeid=" + typeid , LogLevel.Error);
            return false;  
        }
        
        if (!int.TryParse(msg, out heroId))
        {
            return false;
        }

        return true;
    }
}
