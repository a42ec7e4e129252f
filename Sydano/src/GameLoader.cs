/*
 * Runs the startup screen as a chain of coroutine steps. The chain fetches server settings, checks
 * the app and bundle versions and downloads what is newer, then loads the client assembly, locale
 * table and XML data, and finally calls the client's Globals class through reflection. Each step
 * reads and adds entries in the shared colWebGlobals table and sets currentStatus, which OnGUI
 * turns into a progress bar and label every frame. A location coroutine runs alongside and must
 * finish before the Globals steps. Once a step sets Fail the rest do nothing and a tap quits;
 * after Success a tap loads the Game or Create scene.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Reflection;
using System.Globalization;

/// <summary>
/// Steps of the loading chain in the order they run. drawProgressBar uses the integer value as
/// progress, so inserting or reordering members moves the bar. End, Fail and Success come after
/// Step3 and, at 16 or more, always draw a full bar.
/// </summary>
public enum LoadingStatus {
	Init = 0,
	UpdateCore,
	UpdatePatch,
	UpdateMenuAb,
	UpdateCardAb,
	UpdateMonsterAb,
	UpdateMediaAb,
	UpdateMiscAb,
	UpdateLoc,
	UpdateCardProtoType,
	UpdateMonsterProtoType,
	UpdateTips,
	LoginGame,
	Step1,Step2,Step3,
	End,
	Fail,
	Success
}

/// <summary>
/// Loading-scene behaviour. Start launches both coroutines, and OnGUI draws every frame from the
/// fields they update.
/// </summary>
public class GameLoader : MonoBehaviour {
	/// <summary>
	/// Core app version, compared as a System.Version with the server's version setting in
	/// UpdateGameCore. For example, a server value of 0.7 is greater than 0.6 and starts the
	/// package download. It also appears in the top-left label.
	/// </summary>
	private const string version = "0.6";

	//asset bundle有个数上限(253)问题，分2个包:
	private const int patchVersion = 1;  //程序脚本及界面资源
    /// <summary>
    /// These bundle versions ship with the app. A bundle is downloaded only when the server's
    /// number parses to a larger value, so server 2 against local 1 downloads, while 1, 0 or an
    /// unparsable value keeps what the app already has.
    /// </summary>
    private const int menuVersion = 1; //菜单等界面资源
    //对于卡牌等大数据资源，采用单独的AB包托管，充分利用素材缓存机制
    //Prototype等变化频繁的数据资源走ajax框架传输，通过xml与html的天生优势进行版本控制，充分利用WWW缓存
    private const int cardVersion = 1; //卡牌图片
    private const int monsterVersion = 1; //怪兽图片
    private const int mediaVersion = 1;//音效图片
    private const int miscVersion = 1;//地图
	
	//需在场景中界面编辑，添加图片资源
	public Texture backgroundImage;
	public Texture progressImage;

	/// <summary>
	/// Shared table of everything the loader learns: the device token, every server setting as a
	/// string, downloaded bundles, XML texts, the locale table and boxed coordinates. Hashtable.Add
	/// throws on a key already present, so each key is added once, and a server setting reusing a
	/// later key such as gameCenterUrl or xmltips would make that later Add throw.
	/// </summary>
	private Hashtable colWebGlobals = new Hashtable();
	/// <summary>
	/// Current download. Each download step replaces it, and drawProgressBar reads its progress,
	/// which stays at the last finished download's value until another starts.
	/// </summary>
	private WWW web;
	/// <summary>
	/// Base address for init.php, chosen in Start and also stored in colWebGlobals under
	/// gameCenterUrl.
	/// </summary>
	private string gameCenterUrl;
	/// <summary>
	/// Sticky state: once any step writes Fail, every later Update step returns at its first line
	/// and InitGame stops at its Fail check.
	/// </summary>
	private LoadingStatus currentStatus;

	/// <summary>
	/// Set only at the end of InitGPS; InitGame polls it so the Globals steps see latitude and
	/// longitude in the table.
	/// </summary>
	private bool bGPSInit = false;

	//以下全局资源web访问对象，运行时以全局方式访问
	public static AssetBundle abPatch;

	/// <summary>
	/// Assembly holding the client code, either the one built into the app or the one loaded from
	/// the patch bundle. The create and game scene loaders take component types from it, so it has
	/// to be set before those scenes load.
	/// </summary>
	public static Assembly assemblyPatch;
	/// <summary>
	/// Globals type of assemblyPatch, set only once the Globals steps begin; used for IsNewUser and
	/// QuitApp.
	/// </summary>
	public static Type globalsType;
		
    /// <summary>
    /// Runs once: keeps the screen awake, picks the server base, stores the device identifier as
    /// token, creates the locale helper, then starts InitGame and InitGPS side by side.
    /// </summary>
    void Start () {
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		//GameCenter通讯相关变量
		if(Application.isEditor){
			// In the editor an environment variable can point at another server; without it a
			// local default is used.
			gameCenterUrl = System.Environment.GetEnvironmentVariable("SYDANO_GAMECENTER") ?? "https://127.0.0.1";//本地测试开发模式related，需要改动
		}
		else{
			gameCenterUrl = "https://www.gamecenter.example";
		}
		
		string token = SystemInfo.deviceUniqueIdentifier;
		
        // The token must be in the table before InitGame starts, since InitVersion reads it back
        // to build the request key.
        colWebGlobals.Add("token", token);
		
		//游戏日志文件
		 Sydano.Common.Utils.LogFilePath = Application.persistentDataPath + "/gamelog.txt";

		 // OnGUI's status labels need loc; the default label branch draws nothing while it is
		 // null.
		 loc = new Others.LocText();

         StartCoroutine(InitGame());
		 StartCoroutine(InitGPS());
    }
	
	void Update () {}
	
	//屏幕显示函数
	void OnGUI(){	
		// Draw order puts the background first and the bar and labels on top; since OnGUI runs
		// every frame, they follow currentStatus live.
		GUI.depth = 1;
		drawBackground();
		drawProgressBar();
		drawVersion();
	}
	
	//初始化游戏
	private IEnumerator InitGame()
    {
		// Steps run strictly in order, because InitVersion fills the settings every later step
		// reads, and each step checks Fail first, so after a failure the rest fall through without
		// work.
		yield return null;

        //初始化服务器公抢共享参数
        yield return StartCoroutine(InitVersion());

		//更新核心引擎
		yield return StartCoroutine(UpdateGameCore());

		//更新游戏程序包
		yield return StartCoroutine(UpdateGamePatch());

        //更新菜单AB
        yield return StartCoroutine(UpdateMenuAb());

        //更新卡牌AB
        yield return StartCoroutine(UpdateCardAb());

        //更新怪兽AB
        yield return StartCoroutine(UpdateMonsterAb());

        //更新多媒体AB
        yield return StartCoroutine(UpdateMediaAb());

        //更新其它类型AB
        yield return StartCoroutine(UpdateMiscAb());

		//全局辞典初始化
        yield return StartCoroutine(UpdateLoc());

        //类型的说明
        yield return null;
        yield return StartCoroutine(UpdateCardProtoType());

        //怪物的定义
        yield return null;
        yield return StartCoroutine(UpdateMonsterProtoType());

        //从系统中调入的一些PHP文件的状态判断
        yield return null;
        yield return StartCoroutine(UpdateTips());
        // UpdateTips and the prototype and locale steps never set Fail themselves, so a Fail here
        // comes from an earlier step, and stopping here covers every step before it.
        if (currentStatus == LoadingStatus.Fail)
        {
            yield break;
        }

		//启动游戏入口
		currentStatus = LoadingStatus.LoginGame;
		// Waits in half-second polls for InitGPS, which can take about 20 seconds plus the web
		// lookup, because InitStep1 receives the table that must already contain the coordinates.
		while(!bGPSInit)
		{
			yield return new WaitForSeconds(0.5f);
		}
		if(assemblyPatch!=null)
        {
			// Globals is looked up by full name and called only through reflection with a null
			// target, so InitStep1 to InitStep3 must be static, take one Hashtable and return
			// bool.
			Type type = assemblyPatch.GetType("Sydano.Common.Client.Globals");
			//反射获取方法
			globalsType = type;

			currentStatus = LoadingStatus.Step1;
			// Each yield lets OnGUI show the new step before the call runs; a false return sets
			// Fail and the later steps never run.
			yield return null;
			object result = type.InvokeMember("InitStep1", BindingFlags.InvokeMethod, null, null,new object[]{colWebGlobals});
			if(!(bool)result){
					currentStatus = LoadingStatus.Fail;
				yield break;
			}

			currentStatus = LoadingStatus.Step2;
			yield return null;
			result = type.InvokeMember("InitStep2", BindingFlags.InvokeMethod, null, null,new object[]{colWebGlobals});
			if(!(bool)result){
					currentStatus = LoadingStatus.Fail;
				yield break;
			}
			
			currentStatus = LoadingStatus.Step3;
			yield return null;
			result = type.InvokeMember("InitStep3", BindingFlags.InvokeMethod, null, null,new object[]{colWebGlobals});
			if(!(bool)result){
					currentStatus = LoadingStatus.Fail;
				yield break;
			}
			
			// Success makes drawProgressBar offer the tap that enters the game.
			currentStatus = LoadingStatus.Success;
		}
		else{
			// Without an assembly nothing can be called, so the user gets a message and the
			// tap-to-quit screen.
			MessageBox_Init.Show("未能成功初始化.请联系管理员!");
			currentStatus = LoadingStatus.Fail;
		}
		
	}

	//从系统中调入的一些PHP文件的状态判断
	private IEnumerator UpdateTips(){
		// Fetches the tips XML through Others.Utils.InitTips with the persistent data path as
		// cache, the server's commkey, the device token and the tip version and address, and
		// stores the text under xmltips for the Globals steps.
		if(currentStatus == LoadingStatus.Fail)yield break;
		
		currentStatus = LoadingStatus.UpdateTips;
		string cache = Application.persistentDataPath;
        string commkey = (string)colWebGlobals["commkey"];
        string token = (string)colWebGlobals["token"];
        
        yield return null;
        
        string ver = (string)colWebGlobals["tipversion"];
        string url = (string)colWebGlobals["gettips"];
        
        string xml = Others.Utils.InitTips(cache,commkey,token,ver,url);
        
        colWebGlobals.Add("xmltips", xml);
	}
	
	//怪物的定义
	private IEnumerator UpdateMonsterProtoType(){
		// Loads two XML texts in turn, monster types then hero types, each with its own version
		// and address settings, and stores them under xmlmonstertype and xmlherotype.
		if(currentStatus == LoadingStatus.Fail)yield break;
		
		currentStatus = LoadingStatus.UpdateMonsterProtoType;
		
		string cache = Application.persistentDataPath;
        string commkey = (string)colWebGlobals["commkey"];
        string token = (string)colWebGlobals["token"];
        
        
        yield return null;
        
        string ver = (string)colWebGlobals["monsterversion"];
        string url = (string)colWebGlobals["getmonstertype"];
        
        string xml = Others.Utils.InitMonsterType(cache,commkey,token,ver,url);
        colWebGlobals.Add("xmlmonstertype", xml);

        yield return null;
        ver = (string)colWebGlobals["heroversion"];
        url = (string)colWebGlobals["getherotype"];

        xml = Others.Utils.InitHeroType(cache,commkey,token,ver,url);
        colWebGlobals.Add("xmlherotype", xml);
	}
	
    //类型的说明
    private IEnumerator UpdateCardProtoType()
    {
		// Fetches the card type XML with the cardversion and getcardtype settings and stores the
		// text under xmlcardtype.
		if(currentStatus == LoadingStatus.Fail)yield break;
		
		currentStatus = LoadingStatus.UpdateCardProtoType;
		
        string cache = Application.persistentDataPath;
        string commkey = (string)colWebGlobals["commkey"];
        string token = (string)colWebGlobals["token"];
        
        
        yield return null;
        
        string ver = (string)colWebGlobals["cardversion"];
        string url = (string)colWebGlobals["getcardtype"];
        
        string xml = Others.Utils.InitCardType(cache,commkey,token,ver,url);
        colWebGlobals.Add("xmlcardtype", xml);
    }

	private IEnumerator UpdateLoc(){
		// Initializes the shared loc object for chs with the server's locversion and getloc
		// address. The returned table goes under hashloc, while loc itself keeps serving the
		// progress labels.
		if(currentStatus == LoadingStatus.Fail)yield break;
		
		currentStatus = LoadingStatus.UpdateLoc;
		yield return null;
		
		string commkey = (string)colWebGlobals["commkey"];
    	string token = (string)colWebGlobals["token"];
        string url = (string)colWebGlobals["getloc"];
		
		Hashtable hashLoc = loc.Init("chs",(string)colWebGlobals["locversion"],url,commkey,token);
		colWebGlobals.Add("hashloc", hashLoc);
	}

    private IEnumerator UpdateMiscAb()
    {
		// All five bundle steps share this shape: skip in the editor or when the built-in version
		// is not older, otherwise download through Unity's versioned cache and store the bundle
		// under its key. LoadFromCacheOrDownload reuses a cached copy for the same address and
		// version number, so a later start with unchanged settings does not download again.
		if(currentStatus == LoadingStatus.Fail)yield break;
        currentStatus = LoadingStatus.UpdateMiscAb;

        string aburl = (string)colWebGlobals["miscaburl"];

        int abver = 0;
        // A missing or non-numeric setting leaves abver at 0, which never exceeds miscVersion, so
        // the step is skipped.
        int.TryParse((string)colWebGlobals["miscabversion"], out abver);
        if (miscVersion >= abver || Application.isEditor)
        {
            yield break;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        web = WWW.LoadFromCacheOrDownload(aburl, abver);
#pragma warning restore CS0618 // Type or member is obsolete

        // Yielding the WWW resumes only when the request ends, with error set on failure;
        // meanwhile its progress drives the bar.
        yield return web;
        if (web.error != null)
        {
            Sydano.Common.Utils.WriteLog("UpdateMiscAb returns:" + web.error);
            MessageBox_Init.Show("无法下载其它资源更新包。请联系管理员！");
            // Fail here makes the remaining steps skip and InitGame stop at its Fail check.
            currentStatus = LoadingStatus.Fail;
            yield break;
        }

        AssetBundle ab = web.assetBundle;
        // The key is added only after a successful download, so the table has no miscab entry
        // whenever the step skips.
        colWebGlobals.Add("miscab", ab);
    }
    private IEnumerator UpdateMediaAb()
    {
		if(currentStatus == LoadingStatus.Fail)yield break;
        currentStatus = LoadingStatus.UpdateMediaAb;

        string aburl = (string)colWebGlobals["mediaaburl"];

        int abver = 0;
        int.TryParse((string)colWebGlobals["mediaabversion"], out abver);
        // Example: mediaabversion 3 against mediaVersion 1 downloads bundle version 3, while 1
        // skips.
        if (mediaVersion >= abver || Application.isEditor)
        {	
            yield break;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        web = WWW.LoadFromCacheOrDownload(aburl, abver);
#pragma warning restore CS0618 // Type or member is obsolete

        yield return web;
        if (web.error != null)
        {
            Sydano.Common.Utils.WriteLog("UpdateMediaAb returns:" + web.error);
            MessageBox_Init.Show("无法下载多媒体资源更新包。请联系管理员！");
            currentStatus = LoadingStatus.Fail;
            yield break;
        }

        AssetBundle ab = web.assetBundle;
        colWebGlobals.Add("mediaab", ab);
    }
	private IEnumerator UpdateMonsterAb()
    {
		if(currentStatus == LoadingStatus.Fail)yield break;
        currentStatus = LoadingStatus.UpdateMonsterAb;

        string aburl = (string)colWebGlobals["monsteraburl"];

        int abver = 0;
        int.TryParse((string)colWebGlobals["monsterabversion"], out abver);
        if (monsterVersion >= abver || Application.isEditor)
        {
            yield break;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        web = WWW.LoadFromCacheOrDownload(aburl, abver);
#pragma warning restore CS0618 // Type or member is obsolete

        yield return web;
        if (web.error != null)
        {
            Sydano.Common.Utils.WriteLog("UpdateMonsterAb returns:" + web.error);
            MessageBox_Init.Show("无法下载怪兽资源更新包。请联系管理员！");
            currentStatus = LoadingStatus.Fail;
            yield break;
        }

        AssetBundle ab = web.assetBundle;
        colWebGlobals.Add("monsterab", ab);
    }
	private IEnumerator UpdateCardAb()
    {
		if(currentStatus == LoadingStatus.Fail)yield break;
        currentStatus = LoadingStatus.UpdateCardAb;

        string aburl = (string)colWebGlobals["cardaburl"];

        int abver = 0;
        int.TryParse((string)colWebGlobals["cardabversion"], out abver);
        if (cardVersion >= abver || Application.isEditor)
        {
            yield break;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        web = WWW.LoadFromCacheOrDownload(aburl, abver);
#pragma warning restore CS0618 // Type or member is obsolete

        yield return web;
        if (web.error != null)
        {
            Sydano.Common.Utils.WriteLog("UpdateCardAb returns:" + web.error);
            MessageBox_Init.Show("无法下载卡牌资源更新包。请联系管理员！");
            currentStatus = LoadingStatus.Fail;
            yield break;
        }

        AssetBundle ab = web.assetBundle;
        colWebGlobals.Add("cardab", ab);
    }

    private IEnumerator UpdateMenuAb()
    {
		if(currentStatus == LoadingStatus.Fail)yield break;
        currentStatus = LoadingStatus.UpdateMenuAb;

        string aburl = (string)colWebGlobals["menuaburl"];

        int abver = 0;
        int.TryParse((string)colWebGlobals["menuabversion"], out abver);
        // The menu bundle is the first bundle step in InitGame's order, run right after the patch
        // step.
        if (menuVersion >= abver || Application.isEditor)
        {
            yield break;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        web = WWW.LoadFromCacheOrDownload(aburl, abver);
#pragma warning restore CS0618 // Type or member is obsolete

        yield return web;
        if (web.error != null)
        {
            Sydano.Common.Utils.WriteLog("UpdateMenuAb returns:" + web.error);
            MessageBox_Init.Show("无法下载资源更新包。请联系管理员！");
            currentStatus = LoadingStatus.Fail;
            yield break;
        }

        AssetBundle ab = web.assetBundle;
        colWebGlobals.Add("menuab", ab);
    }
    
	//更新程序包
	private IEnumerator UpdateGamePatch(){
		// Chooses the assembly that later reflection uses: the built-in one when skipping,
		// otherwise patch from the downloaded bundle.
		if(currentStatus == LoadingStatus.Fail)yield break;
		
		currentStatus = LoadingStatus.UpdatePatch;
		
        string patchurl = (string)colWebGlobals["patchurl"];
        
        int patchver = 0;
        int.TryParse((string)colWebGlobals["patchversion"], out patchver);
        if (patchVersion >= patchver || Application.isEditor){
			//编辑器和当前AB包都是同版本一致的，不需要加载
			assemblyPatch = typeof(SceneMain).Assembly;
            yield break;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        web = WWW.LoadFromCacheOrDownload(patchurl, patchver);
#pragma warning restore CS0618 // Type or member is obsolete

        yield return web;
        if (web.error != null)
        {//web有可能下载失败，外界希望第一次加载可以不用读取硬盘的
            Sydano.Common.Utils.WriteLog("UpdateGamePatch returns:" + web.error);
            MessageBox_Init.Show("无法下载程序更新包。请联系管理员！");
            currentStatus = LoadingStatus.Fail;
            yield break;
        }
        
        try
        {//针对不同的模式做不同的读取
			// Kept in the static abPatch so the bundle stays loaded after this scene; the quit
			// handlers unload it.
			abPatch = web.assetBundle; //TextAsset
			TextAsset sydano = (TextAsset)abPatch.Load("sydano",typeof(TextAsset));
			TextAsset patch = abPatch.Load("patch",typeof(TextAsset)) as TextAsset;
			// Both TextAssets hold raw assembly bytes. sydano is loaded first and its Assembly is
			// not kept, while the patch Assembly becomes assemblyPatch. A missing asset gives
			// null, and reading its bytes throws into the catch below, ending at Fail.
			Assembly.Load(sydano.bytes);//sydano.dll
			assemblyPatch = Assembly.Load(patch.bytes); //patch.dll
			
			colWebGlobals.Add("abPatch", abPatch);
        }
        catch (Exception e)
        {
            //运行时出问题，退出
			UnityEngine.Debug.Log(e);
            Sydano.Common.Utils.WriteLog(e.ToString());
            // Any exception while reading the bundle or loading the assemblies ends at Fail.
            currentStatus = LoadingStatus.Fail;
        }
    }

	//更新核心引擎
	private IEnumerator UpdateGameCore(){
		// When the server is newer, downloads the app package to persistent storage and asks the
		// Android activity to install it.
		if(currentStatus == LoadingStatus.Fail)yield break;
		
		currentStatus = LoadingStatus.UpdateCore;
        Version local = new Version(version);
        Version remote = new Version((string)colWebGlobals["version"]);
        // Version compares component by component, so 0.6 against a server value of 0.10 counts as
        // older and triggers the download.
        if (local < remote)
        {
            string apk = Application.persistentDataPath + "/BeatBeast.apk";
            string url = (string)colWebGlobals["apkurl"];
            web = new WWW(url);
            yield return web;
            if(web.error != null)
            {
                Sydano.Common.Utils.WriteLog("Download Apk error:"+web.error);
                currentStatus = LoadingStatus.Fail;
            }
            else
            {
                // FileMode.Create overwrites a package left by an earlier update.
                using (FileStream fs = new FileStream(apk, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Write(web.bytes, 0, web.size);
                    fs.Close();
                }
                try
                {
                    AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                    AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");//得到当前Activity，即在Unity3D中内置的类
                    // The activity's Run method is expected to answer the text success; any other
                    // answer or a JNI exception ends at Fail.
                    string message = jo.Call<string>("Run", apk);//调用Java安装程序，传入路径
                    if (message != "success")
                    {
                        MessageBox_Init.Show("无法启动安装更新程序。请与管理员（QQ: 10000001）联系");
                        Sydano.Common.Utils.WriteLog("InstallApk JNI returns:" + message);
                        currentStatus = LoadingStatus.Fail;
                    }
                }
                catch (Exception e)
                {
                    Sydano.Common.Utils.WriteLog(e.ToString());
                    MessageBox_Init.Show("无法启动更新程序包。请与管理员（QQ: 10000001）联系");
                    currentStatus = LoadingStatus.Fail;
                }
            }
            // Whether or not the install started, the step ends here; without a failure the status
            // stays UpdateCore and the chain moves on to the patch step.
            yield break;
        }
    }

	//初始化服务器公抢共享参数
	private IEnumerator InitVersion(){
		// Fetches the settings every later step depends on. It posts type=client to init.php with
		// a key from the token, then copies each /settings/set pair into colWebGlobals as strings.
		currentStatus = LoadingStatus.Init;
		
		string token = (string)colWebGlobals["token"];
		// The request key is built by EncodeMD5 from the token followed by init.php, so it differs
		// per device.
		string commKey = Sydano.Common.Utils.EncodeMD5(token+"init.php");
		
		string result = Sydano.Common.Utils.PostWebRequest(gameCenterUrl+"/init.php","type=client",commKey,token);
		// Any reply containing invalid or error anywhere is treated as failure before the XML is
		// parsed.
		if(result.Contains("invalid")||result.Contains("error")){
			Sydano.Common.Utils.WriteLog("Init.php returns error:"+result);
			currentStatus = LoadingStatus.Fail;
			yield break;
		}
		//resources object as dictionary
		XmlDocument dom = new XmlDocument();  
		dom.LoadXml(result);

		XmlNodeList nodes = dom.SelectNodes("/settings/set");
		
        foreach (XmlNode item in nodes)
        {
             // Example: a set whose key is patchversion and whose value is 2 stores the string "2"
             // under patchversion, which UpdateGamePatch parses.
             string key = item.SelectSingleNode("key").InnerText;
			 string val = item.SelectSingleNode("value").InnerText;
			 
			 colWebGlobals.Add(key, val);
        }
		// Added after the server settings, so a setting with this name would make this Add throw.
		colWebGlobals.Add("gameCenterUrl", gameCenterUrl);
	}
	
	//添加GPS信息的初始化
	double lat;
	/// <summary>
	/// lat and lon hold getGeo's result, or 0 when the lookup failed, and serve as InitGPS's
	/// fallback.
	/// </summary>
	double lon;
	/// <summary>
	/// Produces latitude and longitude for colWebGlobals from the device location service, falling
	/// back to the web lookup in getGeo, which starts first and runs alongside.
	/// </summary>
	private IEnumerator InitGPS(){
		double latitue = 0;
		double longitude = 0;
		
		yield return null;

		Coroutine geoToken = StartCoroutine(getGeo());
		
		// First, check if user has location service enabled
		if (!Input.location.isEnabledByUser){
		    // Start is still called when location is off; the outcome is decided by the status
		    // checks below.
		    Sydano.Common.Utils.WriteLog("GPS is not enabled. But let's call start to show turn on UI");
		}

		// Start service before querying location
		Input.location.Start();

		// Wait until service initializes
		int maxWait = 20;
		// Polls once a second while the service is initializing, at most 20 times; maxWait
		// reaching 0 marks a timeout.
		while (Input.location.status == LocationServiceStatus.Initializing && maxWait > 0) {
		    yield return new WaitForSeconds(1);
		    maxWait--;
		}
		// Yielding the Coroutine waits until getGeo has finished, so lat and lon are final before
		// they are read.
		yield return geoToken;
	
		// Service didn't initialize in 20 seconds
		if (maxWait < 1||(Input.location.status == LocationServiceStatus.Failed)) {
			Sydano.Common.Utils.WriteLog("GPS device initialization failed."+"maxWait="+maxWait+"\n"+
				" now use the data from getgeo:"+lat+","+lon);
			latitue = lat;
			longitude = lon;
		}
		else{
	        // Access granted and location value could be retrieved
		    latitue = Input.location.lastData.latitude;
		    longitude = Input.location.lastData.longitude;
		    if(latitue==0f&&longitude==0f){
		    	latitue = lat;
		    	longitude = lon;
		    }
		}
		
		// Stored as boxed doubles, unlike the string settings, so readers cast to double.
		colWebGlobals.Add("latitude", latitue);
		colWebGlobals.Add("longitude", longitude);
		
		// Setting the flag last makes sure both keys exist when InitGame stops waiting.
		bGPSInit = true;
	}

	/// <summary>
	/// Asks a web service for an approximate position and writes it into lat and lon; a failed
	/// request only logs and leaves them at 0.
	/// </summary>
	private IEnumerator getGeo(){
		WWW www = new WWW("http://geoservice.example/getgeo.php");
		yield return www;
		if(www.error != null){
			Sydano.Common.Utils.WriteLog("InitGPS with web:"+www.error);
		}else{
			// Example: a reply of 12.5#-3.25 gives lat 12.5 and lon -3.25.
			String[] parts = www.text.Split('#');
			// The reply is "lat#lon" with a point for the decimals whatever the device's locale; any
			// other reply leaves both at 0.
			if(parts.Length < 2 || !Double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
				|| !Double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon)){
				lat = 0;
				Sydano.Common.Utils.WriteLog("InitGPS with web:"+www.text);
			}
		}
	}
	
	//绘制背景图
	private void drawBackground(){
		// Leaves 60-pixel bands at top and bottom for the version labels and the progress bar; on
		// a 1080-pixel screen the image covers y 60 to 1020.
		float height = Screen.height-120;
		
		Rect rect = new Rect(0,60,Screen.width,height);
		if(backgroundImage!=null){
			GUI.DrawTexture(rect,backgroundImage,ScaleMode.StretchToFill);	
		}
	}
	
	//绘制进度条
	private void drawProgressBar(){
		//计算进度条的宽度
		float barWidth = Screen.width/2;
		// Before any download the fractional part is 0; afterwards it stays at the last download's
		// final progress.
		float progress = web!=null?web.progress:0f;
		int barHeight = 20;
		
		//设置进度条框架在底部到底部	
		Rect barRect = new Rect((Screen.width-barWidth)/2f,Screen.height-50,barWidth,barHeight);

		// Width grows with the status number plus the download fraction. At UpdateCardAb (4) with
		// a download half done on a 1000-pixel screen, barWidth is 500 and the bar is 500 * 4.5 /
		// 16, about 140 pixels.
		float progressBarWidth = (barWidth * ((int)currentStatus+progress))/16; //16：因为LoadStatus中定义了16个状态
		// Clamps End, Fail and Success (16, 17 and 18) to the full bar.
		progressBarWidth = progressBarWidth > barWidth ? barWidth : progressBarWidth;
		Rect progressBarRect = new Rect(barRect.x,barRect.y,progressBarWidth,barHeight);

		GUI.DrawTexture(progressBarRect,progressImage);

		//绘制描述
		Rect tipRect = new Rect(barRect.x,barRect.y+barRect.height+5,barRect.width,30);
		
		Rect allRect = new Rect(0,0,Screen.width,Screen.height);
		
		switch(currentStatus)
		{
            // On Fail a tap anywhere quits.
            case LoadingStatus.Fail:
                Sydano.Common.Client.XGUI.Label(tipRect,"初始化失败，点击屏幕退出游戏......",TextAlignment.Center,16,Color.white);
                if (Sydano.Common.Client.XGUI.Button(allRect))
                {
                    Application.Quit();
                }
                break;
			case LoadingStatus.Success:
                Sydano.Common.Client.XGUI.Label(tipRect, "初始化成功，点击屏幕开始游戏......", TextAlignment.Center, 16, Color.white);
				// A tap asks the Globals class through IsNewUser; an existing user loads the Game
				// scene, a new user the Create scene. globalsType is always set once Success is
				// reached.
				if(Sydano.Common.Client.XGUI.Button(allRect)){
					AnimationHelper_Init.Waiting();

					
					bool bNewUser = (bool)globalsType.InvokeMember("IsNewUser", BindingFlags.InvokeMethod, null, null,null);
					if(!bNewUser)
						Application.LoadLevel("Game");
					else
					Application.LoadLevel("Create");
				}
				break;
			case LoadingStatus.End:
				break;
			default:
                if (web != null&&loc!=null)
                {
                    // The label is the localized status name plus download percent, so progress
                    // 0.456 shows 45.6%.
                    Sydano.Common.Client.XGUI.Label(tipRect, loc.ToLoc(currentStatus.ToString()) + "......(" + (web.progress * 100).ToString("F1") + "%)", TextAlignment.Center, 16, Color.white);
                }
                else if (loc != null)
                {
                    Sydano.Common.Client.XGUI.Label(tipRect, loc.ToLoc(currentStatus.ToString()) + "......", TextAlignment.Center, 16, Color.white);
                }
				break;
		}
	}

	//绘制标题
	private void drawVersion(){
		Rect rect = new Rect(10, 10, 200, 30);
		// Shows the core and patch version joined, 0.6.1 with the current constants.
		GUI.Label(rect,"内部测试版本:"+version+"."+patchVersion);
		
		rect = new Rect(Screen.width*0.65f, 10, Screen.width*0.35f, 40);
		GUI.Label(rect,"加入官方QQ群(100000002),免费领取高级卡牌和钻石! ");
	}

	/// <summary>
	/// Lets Globals run QuitApp when login got far enough to set it, frees unused assets, then
	/// unloads the patch bundle with its loaded objects and clears the static so it is unloaded
	/// only once.
	/// </summary>
	void OnApplicationQuit () {
		if (globalsType != null)
		{
			globalsType.InvokeMember("QuitApp", BindingFlags.InvokeMethod, null, null, null);
		}
		Resources.UnloadUnusedAssets();
		if (abPatch != null)
		{
			abPatch.Unload(true);
			abPatch = null;
		}
	}
	
	/// <summary>
	/// Locale helper created in Start, filled by UpdateLoc and used to translate status names for
	/// the progress label.
	/// </summary>
	private Others.LocText loc;
	
};
