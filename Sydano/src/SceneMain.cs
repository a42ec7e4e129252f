/*
 * Runs the main game scene. On start it binds the Map, City and Combat objects into Globals, loads
 * the map, and shows the latest guided task if it is unfinished. Each frame handles at most one
 * message from the global queue. Fixed-step ticks refresh resources every minute and trigger
 * simulated hero actions at random intervals. Pausing or quitting saves resources and MMA state
 * and can upload the debug log through a coroutine, which deletes the log once the server accepts
 * it.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Sydano.Common;
using Sydano.Common.Client;
using static Sydano.Common.MessageQueue;
using UnityEngine;

public class SceneMain : MonoBehaviour
{

    // 上一次获取体力价格时间
    private float lastTime;

    // 上一次模拟英雄行动时间
    private float lastFake;

    // 程序是否已经暂停
    private bool isPaused;
    
    // 日志是否已经收集
    private bool isUploaded;

    void Start()
    {
        Globals.goMap = GameObject.Find("Map");
        Globals.goCity = GameObject.Find("City");
        Globals.goCombat = GameObject.Find("Combat");
        Globals.LoadGameObject ("Map");
        // Both timers start at scene load, so the first resource refresh comes after 60 seconds.
        lastTime = Time.time;
        lastFake = Time.time;
		// 进入游戏立刻检查引导任务是否完成
        TaskName task = Globals.Me.LatestTask;
        if (!Globals.Me.IsTaskCompleted(task))
        {
            Globals.Me.ShowTask(task, true);
        }
    }

    void Update()
    {
        this.MessageProc();
    }

    private void FixedUpdate()
    {
        float time = Time.time;
		// 每隔1分钟获取体力价格
        if (time - lastTime > 60)
        {
            lastTime = time; 
            Globals.Me.AllResources.Refresh();
        }

        // A new threshold of 3 to 19 seconds is drawn on every tick, so the interval between
        // simulated actions varies, and they stop while the map is hidden.
        System.Random r = new System.Random();
        if (Globals.goMap.activeSelf && (time - lastFake) > r.Next(3, 20))
        {
            lastFake = Time.time;
            Globals.mapAgent.FakeHeroAction();
        }
    }

    void OnApplicationPause()
    {
		//被切换出游戏
        if (!isPaused)
        {
            isPaused = true;
            if(Globals.bUploadLog && !isUploaded) {
                StartCoroutine(UploadDebugLog());
            }
            Globals.Me.AllResources.Update();
            Globals.Me.UpdateMMA();
            Utils.WriteLog("OnApplicationPause");
        }
    }

    void OnApplicationFocus()
    {
        if (isPaused)
        {
            isPaused = false;
            Utils.WriteLog("OnApplicationFocus");
        }
    }

    void OnApplicationQuit()
    {
		// 上传日志
		if(Globals.bUploadLog) {
            Utils.WriteLog("OnApplicationQuit");
            StartCoroutine(UploadDebugLog());
        }
        Globals.Me.AllResources.Update();
        Globals.Me.UpdateMMA();
        Globals.battleAgent.Cleanup();
		Globals.mapAgent.Stop ();
    }

    private IEnumerator UploadDebugLog()
    {
        // The "N" format gives 32 hex digits without hyphens for the upload name; the key is the
        // MD5 of commKey followed by "name=" and that name.
        Guid guid = Guid.NewGuid();
        string fileName = guid.ToString("N");
        string url = CommonGlobals.serverRouter.uploadDebugLog_Url;
        string data = "name=" + fileName;
        string key = Utils.EncodeMD5(CommonGlobals.commKey + data);
        byte[] buf = null;

        if(!File.Exists(Utils.LogFilePath)) {
            yield break;
        }

        try
        {
            // FileShare.ReadWrite lets the log be opened while other handles hold it for writing;
            // the text is re-encoded as UTF-16 before upload.
            using (FileStream fs = new FileStream(Utils.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    string content = sr.ReadToEnd();
                    buf = Encoding.Unicode.GetBytes(content);
                    sr.Close();
                }
                fs.Close();
            }
        }
        catch (Exception e)
        {
            Utils.WriteLog("UploadDebugLog occurs error:" + e, LogLevel.Error);
        }

        // A missing or unreadable log ends the coroutine without a request.
        if(buf == null) {
            yield break;
        }

        WWWForm form = new WWWForm();
        form.AddField("name", fileName);
        form.AddField("token", CommonGlobals.token);
        form.AddField("key", key);
        form.AddBinaryData("file", buf, "debug.log", "text/plain");
        WWW w = new WWW(url, form);
        yield return w;

        // A transport error or a server-side "invalid" or "error" reply keeps the log file for a
        // later attempt.
        if (w.error != null)
        {
            Utils.WriteLog("UploadDebugLog returns " + w.error, LogLevel.Error);
        }
        else if (w.text.Contains("invalid") || w.text.Contains("error"))
        {
            Utils.WriteLog("UploadDebugLog returns " + w.text, LogLevel.Error);
        }
        else
        {
            // Deleting the file after a successful reply means the next upload sends only entries
            // written since then.
            File.Delete(Utils.LogFilePath);
            isUploaded = true;
        }
    }
    private void MessageProc()
    {
        // Only one GetMessage call is made per frame, so at most one message is handled per frame.
        Message msg = Globals.globalMsg.GetMessage();
        if (msg == null)
        {
            return;
        }
        switch (msg.message)
        {
            case MessageType.WM_SHOW_BATTLE:
                {
                    // The combat object is loaded only when inactive, so repeated WM_SHOW_BATTLE
                    // messages do not load it again.
                    if (!Globals.goCombat.activeSelf)
                    {
                        Globals.LoadGameObject("Combat");
                    }
                    break;
                }
            default:
                {
                    Debug.Log("Received unknown message:" + msg.message);
                    break;
                }
        }
    }
}
