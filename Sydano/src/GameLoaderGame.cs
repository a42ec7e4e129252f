/*
 * Prepares the main game scene: finds the named scene objects and attaches client components from
 * GameLoader.assemblyPatch, adding SceneMain to this object last. On quit it frees unused assets
 * and unloads the patch bundle.
 */
using UnityEngine;
using System;
using System.Security.Cryptography;

public class GameLoaderGame : MonoBehaviour {
	
	// Use this for initialization
	void Start () {
		Type type;
		
		// Each object must exist under exactly this name; a missing one leaves null and the
		// AddComponent call on it throws.
		GameObject SceneMap_obj = GameObject.Find("Map");
		GameObject SceneCity_obj = GameObject.Find("City");
		GameObject SceneBattle_obj = GameObject.Find("Combat");
		GameObject MessageBoxObj = GameObject.Find("MessageBox");
		GameObject AnimationObj = GameObject.Find("AnimationObj");

		type = GameLoader.assemblyPatch.GetType("MessageBox");
		MessageBoxObj.AddComponent(type);

		type = GameLoader.assemblyPatch.GetType("AnimationHelper");
		AnimationObj.AddComponent(type);
		type = GameLoader.assemblyPatch.GetType("NewerWizard");
		MessageBoxObj.AddComponent(type);

		//跟地图UI相关
		type = GameLoader.assemblyPatch.GetType("SceneMap");
		SceneMap_obj.AddComponent(type);
			
		type = GameLoader.assemblyPatch.GetType("GPSHelper");
		SceneMap_obj.AddComponent(type);
		
		// 城市跟UI相关
		type = GameLoader.assemblyPatch.GetType("SceneCity");
		SceneCity_obj.AddComponent(type);
		
		// 战斗和UI相关
		type = GameLoader.assemblyPatch.GetType("SceneBattle");
		SceneBattle_obj.AddComponent(type);

        // 语音识别相关
        type = GameLoader.assemblyPatch.GetType("VoiceRecorder");
        MessageBoxObj.AddComponent(type);
		
		//最后才执行主场景
		type = GameLoader.assemblyPatch.GetType("SceneMain");
		gameObject.AddComponent(type);
	}

	// Update is called once per frame
	void Update () {
	
	}
	
	void OnApplicationQuit () {
		Resources.UnloadUnusedAssets();
		if (GameLoader.abPatch != null)
		{
			GameLoader.abPatch.Unload(true);
			GameLoader.abPatch = null;
		}
   }
}
