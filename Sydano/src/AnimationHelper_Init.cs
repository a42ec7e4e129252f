/*
 * Plays frame animations over the Unity GUI, and one-shot sound effects, through static calls.
 * Start builds a table of named AnimationObj instances and two active tables. Play, PlayOnce and
 * PlayTimeout put a named instance into an active table. Each OnGUI pass then draws every active
 * animation and drops the finished ones from the once table. Stop and the Waiting helpers remove
 * or add the "waiting" entry.
 */
using System;
using System.Collections;
using UnityEngine;
using Others;

public class AnimationHelper_Init : MonoBehaviour
{
	/// <summary>
	/// Animations drawn on every GUI pass until Stop removes them, keyed by name.
	/// </summary>
	static Hashtable animationPlayAlways;
	/// <summary>
	/// Animations removed automatically once their Play call returns false; PlayTimeout also puts
	/// entries here.
	/// </summary>
	static Hashtable animationPlayOnce;
	/// <summary>
	/// Holds one shared AnimationObj per name, so the active tables store that same instance and
	/// each new call changes its position and mode.
	/// </summary>
	static Hashtable hashAnimations;

	static AudioSource audioEffect;

	// Use this for initialization
	void Start ()
	{
		// The tables are static but only created here, so the static play methods throw if called
		// before Start; only Stop checks for this.
		animationPlayAlways = new Hashtable ();
		animationPlayOnce = new Hashtable ();

		hashAnimations = new Hashtable ();

		//Add the default animations
		AnimationObj waiting = new AnimationObj ("waiting", 7);
		hashAnimations.Add ("waiting", waiting);

		audioEffect = (AudioSource)GetComponent ("AudioSource");
	}
	
	// Update is called once per frame
	void Update ()
	{
	}

	void OnGUI ()
	{
        GUI.depth = 0;
		
		// Finished animations are removed after the loop because a Hashtable cannot be changed
		// while it is enumerated.
		ArrayList deletelist = new ArrayList ();
		
		// Play Always
		lock (animationPlayAlways.SyncRoot) {
			foreach (DictionaryEntry de in animationPlayAlways) {
				AnimationObj ani = (AnimationObj)de.Value;
				ani.Play ();
			}
		}
		
		//Play Once
		lock (animationPlayOnce.SyncRoot) {
			foreach (DictionaryEntry de in animationPlayOnce) {
				AnimationObj ani = (AnimationObj)de.Value;
				if (!ani.Play ()) {
					deletelist.Add (ani);
				}
			}
		}
		
		//Delete done animation
		for (int i = 0; i < deletelist.Count; i++) {
			AnimationObj ani = (AnimationObj)deletelist [i];
			lock (animationPlayOnce.SyncRoot) {
				// Removal relies on each entry's key matching its ani.Name.
				animationPlayOnce.Remove (ani.Name);
			}
		}
		
		deletelist.Clear ();
	}

	public static AnimationObj PlayOnce (string name, Rect rcPos)
	{
		if (hashAnimations.ContainsKey (name)) {
			AnimationObj ani = (AnimationObj)hashAnimations [name];
			ani.rcPos = rcPos;
			ani.mode = AnimationMode.PlayOnce;
			
			lock (animationPlayOnce.SyncRoot) {
				// An animation that is already active is not added twice; only its position and
				// mode are updated.
				if (!animationPlayOnce.ContainsKey (name)) {
					animationPlayOnce.Add (name, hashAnimations [name]);
				}
			}
			
			return ani;
		}
		
		return null;
	}

	public static void PlaySound (string name)
	{
		// The clip is loaded from Resources on every call; a missing clip or AudioSource makes
		// this do nothing.
		AudioClip music = (AudioClip)Resources.Load ("audio/" + name);
		
		if (music != null && audioEffect != null) {
			audioEffect.PlayOneShot (music);
		}
	}

	public static void Play (string name, Rect rcPos)
	{
		if (hashAnimations.ContainsKey (name)) {
			AnimationObj ani = (AnimationObj)hashAnimations [name];
			ani.rcPos = rcPos;
			ani.mode = AnimationMode.PlayAlways;
			
			lock (animationPlayAlways.SyncRoot) {
				if (!animationPlayAlways.ContainsKey (name)) {
					animationPlayAlways.Add (name, hashAnimations [name]);
				}
			}
		}
	}

	public static void PlayTimeout (string name, Rect rcPos, int secondTimeout)
	{
		if (hashAnimations.ContainsKey (name)) {
			AnimationObj ani = (AnimationObj)hashAnimations [name];
			ani.rcPos = rcPos;
			// The timeout counts from here, so calling again restarts it even while the animation
			// is showing.
			ani.startTime = DateTime.Now;
			ani.secondTimeout = secondTimeout;
			ani.mode = AnimationMode.PlayTimeout;
			
			lock (animationPlayOnce.SyncRoot) {
				if (!animationPlayOnce.ContainsKey (name)) {
					animationPlayOnce.Add (name, hashAnimations [name]);
				}
			}
		}
	}
	
	public static void Waiting ()
	{
		Waiting (20);
	}
	
	public static void Waiting (int second)
	{
		// Rect's x and y are the top-left corner, so the 60 by 60 image starts at the screen
		// center.
		Rect rcPos = new Rect (Screen.width / 2, Screen.height / 2, 60, 60);
		// Zero means no timeout: the animation stays until StopWaiting.
		if (second != 0) {
			PlayTimeout ("waiting", rcPos, second);
		} else
			Play ("waiting", rcPos);
	}
	
	public static void StopWaiting ()
	{
		Stop ("waiting");
	}
	
	public static void Stop (string name)
	{
		if (animationPlayOnce == null)
			return;
		lock (animationPlayOnce.SyncRoot) {
			if (animationPlayOnce.ContainsKey (name)) {
				animationPlayOnce.Remove (name);
			}
		}

		lock (animationPlayAlways.SyncRoot) {
			if (animationPlayAlways.ContainsKey (name)) {
				animationPlayAlways.Remove (name);
			}
		}
	}
}
