/*
 * Sets up the character creation scene with components whose types come from
 * GameLoader.assemblyPatch, and on quit releases the patch bundle the loader left loaded.
 */
using UnityEngine;
using System;
using System.Security.Cryptography;
using System.Reflection;

public class GameLoaderCreate : MonoBehaviour {
	
	// Use this for initialization
	void Start () {
		Type type;
		
		// Types are looked up by simple name, so they must be top-level types of the assembly the
		// loading scene set.
		type = GameLoader.assemblyPatch.GetType("AnimationHelper");
		gameObject.AddComponent(type);
		
		type = GameLoader.assemblyPatch.GetType("MessageBox");
		gameObject.AddComponent(type);

		type = GameLoader.assemblyPatch.GetType("SceneCreate");
		gameObject.AddComponent(type);
	}
	
	// Update is called once per frame
	void Update () {
	
	}
	
	void OnApplicationQuit () {
		if (GameLoader.globalsType != null)
		{
			GameLoader.globalsType.InvokeMember("QuitApp", BindingFlags.InvokeMethod, null, null, null);
		}
		Resources.UnloadUnusedAssets();
		if (GameLoader.abPatch != null)
		{
			GameLoader.abPatch.Unload(true);
			GameLoader.abPatch = null;
		}
   }

}
