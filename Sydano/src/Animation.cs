/*
 * Plays frame and movement animations through Unity's immediate-mode GUI. Each Play call draws one
 * step and returns whether to go on. AnimationHelper keeps two tables keyed by animation Name: one
 * replayed on every OnGUI call, and one whose entries are dropped once Play returns false. The
 * static helpers add an animation only if no entry with its Name is queued. Some helpers then wait
 * on the animation's done flag. Reading rcPos or Image advances the animation, so each read counts
 * as a tick. Start must run before the helpers, because it creates the tables and the shared
 * "waiting" animation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Threading;
using Sydano.Common;
using Sydano.Common.Client;
/// <summary>
/// define all of animations here
/// </summary>
public class AnimationObj
{
	public String Name;	
	public AnimationMode mode;
	
	/// <summary>
	/// Subclasses set the bounds of a move here, and rcPos steps nowPos from startPos toward
	/// endPos.
	/// </summary>
	protected Rect startPos;
	protected Rect endPos;
	/// <summary>
	/// The current rectangle; it changes only through the rcPos setter or a step in the getter.
	/// </summary>
	Rect nowPos;
	/// <summary>
	/// Counts rcPos reads; the position steps each time this wraps to zero modulo animationSpeed.
	/// </summary>
	int tickMove = 0;
	
	/// <summary>
	/// startTime and secondTimeout are read only in PlayTimeout mode and are filled in by
	/// AnimationHelper.PlayTimeout.
	/// </summary>
	public DateTime startTime;
	public int secondTimeout;
	
	/// <summary>
	/// Set when Play decides to stop; the event has no reset, so after that every WaitForDone on
	/// this object returns at once.
	/// </summary>
	protected Sydano.Common.Client.AnimationManualEvent animationDone = new Sydano.Common.Client.AnimationManualEvent();
	
	int indexPic=0;
	ArrayList alPics;  //paths, or the texture of a moving animation
	
	/// <summary>
	/// Counts Image reads. animationSpeed is the number of reads per frame or move step; a zero
	/// speed makes the modulo throw DivideByZeroException.
	/// </summary>
	int interval = 0;
	protected int animationSpeed = 10;
	
	public AnimationObj(){
		alPics = new ArrayList();
	}
	/// <summary>
	/// Uses a default speed of 20 reads per frame.
	/// </summary>
	public AnimationObj(string name, int numOfPics):this(name, numOfPics, 20){
		
	}
	public AnimationObj(string name, int numOfPics, int speed):this(){
		Name = name;
		// Stores resource paths, not textures. For example, name "waiting" with 7 pictures gives
		// "animations/waiting/0" through ".../6", which Image loads when read.
		for(int i=0; i<numOfPics; i++){
			string path = "animations/"+name+"/"+i;
			alPics.Add(path);
		}
		interval = 0;
		indexPic = 0;
		animationSpeed =speed;
	}
	
	/// <summary>
	/// With a null image the list stays empty, so Image returns null.
	/// </summary>
	public AnimationObj(Texture img, Rect start, Rect end):this(){
		Name = "MovingAnimation";
		startPos = start;
		endPos= end;
		
		// Goes through the setter, so nowPos starts at startPos.
		rcPos = startPos;
		mode =AnimationMode.PlayMove;
		if(img!=null){
			alPics.Add(img);
		}
		
		interval = 0;
		indexPic = 0;
	}
	
   public Rect rcPos{
		get{
			
			// Every animationSpeed-th read moves each field a tenth of (end - start). For example,
			// x from 0 to 100 at speed 10 moves 10 on every tenth read. Once nowPos equals endPos
			// exactly, the next step jumps back to startPos.
			if(mode == AnimationMode.PlayMove){
				tickMove = tickMove +1;
				tickMove= tickMove % animationSpeed;
				if(tickMove == 0){		
					if(nowPos.Equals(endPos))
						nowPos = startPos;
					else{
						nowPos.x = nowPos.x + (endPos.x - startPos.x)*0.1f;
						nowPos.y = nowPos.y + (endPos.y - startPos.y)*0.1f;
						nowPos.width = nowPos.width + (endPos.width- startPos.width)*0.1f;
						nowPos.height = nowPos.height +(endPos.height - startPos.height)*0.1f;
					}						
				}				
			}
			return nowPos;			
		}
		set{
			nowPos = value;
		}
	}
	
	/// <summary>
	/// Each read also advances the frame. The index moves on every animationSpeed reads and wraps
	/// after the last picture; with no picture there is nothing to draw.
	/// </summary>
	public virtual Texture Image{
		get{
			if(alPics.Count == 0)
				return null;
			interval=interval+1;
			interval = interval % animationSpeed;
			
			if(interval == 0){
				indexPic = indexPic+1;
				indexPic = indexPic %(alPics.Count);
			}
			
			object pic = alPics[indexPic];
			// String entries are loaded through Globals.LoadResource on every read and cast to
			// Texture.
			return (pic is Texture) ? (Texture)pic : (Texture)Globals.LoadResource((string)pic);
		}
	}
	
	
	
	/// <summary>
	/// Reads rcPos and Image once each, which advances both, and draws the result. The mode then
	/// decides whether to continue; stopping sets animationDone.
	/// </summary>
	public virtual bool Play(){
		bool bContinue = true;
		// The "waiting" animation is drawn over an empty full-screen box.
		if(Name == "waiting"){
			Rect rcFullScreen = new Rect(0, 0, Screen.width, Screen.height);
			GUI.Box(rcFullScreen,  string.Empty);
		}
			
		GUI.DrawTexture(rcPos, Image);
		// Stops when the last picture is shown. With 8 pictures at speed 10 from a fresh object,
		// index 7 is reached on the 70th read. With no pictures, Count-1 is -1, so it stops on the
		// first call.
		if(mode ==AnimationMode.PlayOnce)
			bContinue = (indexPic < alPics.Count-1);
		else if(mode == AnimationMode.PlayTimeout){
			// Whole seconds are truncated, so a timeout of 20 keeps playing until 21 seconds have
			// passed. After that a localized message keyed by Name+"Timeout" (for example
			// "waitingTimeout") is shown.
			int elapsedSeconds = (int)DateTime.Now.Subtract(startTime).TotalSeconds;
			if(elapsedSeconds <= secondTimeout){
				bContinue = true;				
			}else{
				MessageBox.Show(Globals.locHelper.ToLoc(Name+"Timeout"));
				bContinue = false;
			}
		}else if(mode == AnimationMode.PlayMove){
			
			// Ends within 3 units of the end on both axes, not on exact equality.
			if(Math.Abs(nowPos.x - endPos.x) < 3 && Math.Abs(nowPos.y - endPos.y) < 3){
				bContinue= false;
			}else{
				bContinue = true;
			}
		}else{ //always play
			bContinue = true;
		}
		if(!bContinue){
			animationDone.Set();
		}
		return bContinue;
		
	}
	
	/// <summary>
	/// Polls animationDone every 100 ms until a Play call sets it.
	/// </summary>
	public void WaitForDone(){
		animationDone.WaitOne();
	}	
}

/// <summary>
/// A text label that rises from a 30-high strip at the bottom of rc to the strip's top. The Name
/// joins targetKey and commandField, so a second result for the same pair is dropped while the
/// first is queued.
/// </summary>
public class CardCommandResultAnimation : AnimationObj{
	Sydano.Common.CommandResult cmdResult;
	public CardCommandResultAnimation(Sydano.Common.CommandResult cr, Rect rc){
		cmdResult = cr;
		Name = "CommandResult_"+cr.targetKey +"_"+cr.commandField;
		startPos = new Rect(rc.x, rc.y+rc.height - 30, rc.width, 30);
		endPos = new Rect(rc.x, rc.y, rc.width, 30);
		rcPos = startPos;
		
		// One move step per 15 rcPos reads, so ten steps take 150 calls.
		animationSpeed = 15; //ticker
		mode =AnimationMode.PlayMove;
	}
	
	/// <summary>
	/// Formats a float as a percentage, so 0.25f gives "25%"; other values use ToString. A null
	/// value throws on GetType.
	/// </summary>
	string GetCmdValue(object val){
		string strCmdVal = string.Empty;
		if(val.GetType() == typeof(float)){
			float fval=(float)val;
			
			strCmdVal = (fval*100f).ToString()+"%";
		}else{
			strCmdVal = val.ToString();
		}
		return strCmdVal;
	}
	
	public override bool Play(){
		bool result = false;
		Rect rc = rcPos;
		string strCmdName = Globals.locHelper.ToLoc(cmdResult.commandField.ToString()) +":";
		string strCmdVal = GetCmdValue(cmdResult.commandValue);
		
		Color color ;
		
		// Immune and dodge results show "Immune" and HitMiss shows "HitMiss", both in green. Any
		// other value without a minus sign gets a "+" prefix and is shown in green, for example
		// "name:+5". Values with a minus sign are shown in red.
		if(cmdResult.type == Sydano.Common.ResultType.Immune || cmdResult.type == Sydano.Common.ResultType.resultdodge){
			color = Color.green;
			strCmdName = Globals.locHelper.ToLoc("Immune");
		}else if(cmdResult.type == Sydano.Common.ResultType.HitMiss){
			color = Color.green;
			strCmdName = Globals.locHelper.ToLoc("HitMiss");
		}else if(!strCmdVal.Contains("-")){
			color = Color.green;
			strCmdName += ("+"+strCmdVal);
		}else {
			color = Color.red;
			strCmdName += strCmdVal;
		}
		// The rcPos read at the top of Play is what moves the label; it stops within 3 units of
		// endPos vertically.
		if(Math.Abs(rc.y - endPos.y) >3){
			XGUI.Label(rc, strCmdName, TextAlignment.Left, Globals.MFont, color);
			result = true;
		}else{
			animationDone.Set();
			result = false;
		}
		
		return result;
	}
}

/// <summary>
/// Lifts the card image 10 units and brings it back. With speed 2, y changes by 1 on every second
/// read.
/// </summary>
public class CardExecuteAnimation: AnimationObj{
	Sydano.Common.Card combatCard;
	bool bSoundPlayed=false;
	public CardExecuteAnimation(Sydano.Common.Card card, Rect rcCard){
		combatCard = card;
		Name = "CardExecute_"+card.id;
		
		startPos = rcCard;
		endPos = new Rect(rcCard.x, rcCard.y - 10, rcCard.width, rcCard.height);
		
		rcPos = startPos;
		
		animationSpeed = 2; //ticker
		mode =AnimationMode.PlayMove;
	}
	
	public override bool Play(){
		Rect rc = rcPos;
		// The sound comes from the effect of the first command and plays on the first call only;
		// an empty arrayCommands throws here.
		if(!bSoundPlayed){
			bSoundPlayed = true;
			Sydano.Common.Command cmd = (Sydano.Common.Command)combatCard.arrayCommands[0];
			AnimationHelper.PlaySound(cmd.effect.ToString());
		}
		
		Texture img = (Texture) Globals.LoadResource("cards/"+combatCard.cardId);
		// With the card at y 100, it rises to 91, the swap turns the move around, and it descends
		// back to 100. The swap happens once, because afterwards startPos.y is below endPos.y.
		if(startPos.y > endPos.y && rc.y - endPos.y < 2){
			Rect tmp =startPos;
			startPos = endPos;
			endPos = tmp;
		}
		// Ends only on exact equality with endPos on both axes.
		if(rc.y != endPos.y || rc.x != endPos.x){				
			GUI.DrawTexture(rc, img);				
			return true;
		}
		else{
		
			animationDone.Set();
			return false;
		}
	}
	
}

/// <summary>
/// Hero cast card, animation.
/// </summary>
public class CastCardAnimation: AnimationObj{
	Sydano.Common.Card combatCard;
	
	public CastCardAnimation(Sydano.Common.Card card, Rect start, Rect end){
		combatCard = card;
		Name = "CastCard_"+card.id;
		
		startPos = start;
		endPos = end;
		rcPos = startPos;
		
		// Steps on every read, so ten calls cover the whole move.
		animationSpeed = 1; //ticker
		mode =AnimationMode.PlayMove;
	}
	
	public override bool Play(){
		Rect rc = rcPos;
		Texture img = (Texture) Globals.LoadResource("cards/"+combatCard.cardId);
		// Continues only while both x and y are more than 3 from the end, so a move with equal
		// start and end x stops on its first call.
		if(Math.Abs(rc.y - endPos.y) >3 && Math.Abs(rc.x-endPos.x) >3){
			GUI.DrawTexture(rc, img);
			return true;
		}else{
			
			animationDone.Set();
			return false;
		}
	}
}

/// <summary>
/// Shows a box icon with a red " x 1" label that rises from start to end. Play never sets
/// animationDone; the OnGUI loop removes it when Play returns false.
/// </summary>
public class AwardTBoxAnimation: AnimationObj{
	Texture imgRes;
	public AwardTBoxAnimation(BoxType box, Rect start, Rect end){
		startPos = start;
		endPos = end;
		rcPos = startPos;
		animationSpeed = 10;
		mode = AnimationMode.PlayMove;
		Name = "awardctbox_"+box;
		imgRes = (Texture)Globals.LoadResource("tbox/"+(int)box);
	}

	public override bool Play(){
		Rect rc = rcPos;
		if(Math.Abs(rc.y - endPos.y) >3){
			// The icon is a square with side rc.height; the text fills the rest of the width, 5
			// units lower.
			Rect rcImg = new Rect(rc.x, rc.y, rc.height, rc.height);
			
			Rect rcText = new Rect(rcImg.x + rcImg.width, rcImg.y + 5, rc.width - rcImg.width, rcImg.height);
			GUI.DrawTexture(rcImg, imgRes);
			XGUI.Label(rcText, " x 1", TextAlignment.Left, Globals.MFont, Color.red);

			return true;
		}else{
			return false;
		}
	}
}

/// <summary>
/// Levelup animation.
/// </summary>
public class LevelupAnimation: AnimationObj{
	Texture imgRes;
	Hero hTarget;
	public LevelupAnimation(Hero h, Rect start, Rect end)
	{
		hTarget = h;
		// Player heroes grow from start toward the full screen, ignoring end. Other heroes move
		// toward end. The Name "hero<id>_levelup" keeps a second level-up of the same hero out
		// while one is queued.
		if (h.bPlayer)
		{
			startPos = start;
			endPos = new Rect(0, 0, Screen.width, Screen.height);
			rcPos = startPos;
			animationSpeed = 20; //ticker
			mode = AnimationMode.PlayMove;
			Name = "hero" + h.id + "_levelup";
			imgRes = (Texture)Globals.LoadResource("menus/title/playerup");
		}
		else
		{
			startPos = start;
			endPos = end;
			rcPos = startPos;

			animationSpeed = 20; //ticker
			mode = AnimationMode.PlayMove;
			Name = "hero" + h.id + "_levelup";
			imgRes = (Texture)Globals.LoadResource("menus/title/levelup");
		}
	}

	public override bool Play()
	{
		Rect rc = rcPos;

		// Ends within 3 units of endPos vertically; for a player hero that end y is 0.
		if (Math.Abs(rc.y - endPos.y) > 3)
		{
			if (hTarget.bPlayer)
			{
				GUI.DrawTexture(rc, imgRes, ScaleMode.ScaleToFit);
			}
			else
			{
				GUI.DrawTexture(rc, imgRes, ScaleMode.ScaleToFit);
			}
			return true;
		}
		else
		{
			return false;
		}
	}
}

public class AwardMaterialAnimation: AnimationObj{
	Texture imgRes;
	int Num =0;
	public AwardMaterialAnimation(int resid, int num, Rect start, Rect end){
		Num = num;
		startPos = start;
		endPos = end;
		rcPos = startPos;
		animationSpeed = 10;
		mode = AnimationMode.PlayMove;
		Name = "awardmaterial_"+resid+"_"+num;
		// Ids up to 4 load "materials/<resid>"; any higher id shows the diamond icon.
		if(resid<= 4)
			imgRes = (Texture)Globals.LoadResource("materials/"+resid);
		else
			imgRes = (Texture)Globals.LoadResource("menus/diamond");
	}

	public override bool Play(){
		Rect rc = rcPos;
		if(Math.Abs(rc.y - endPos.y) > 3){
			Rect rcImg = new Rect(rc.x, rc.y, rc.height, rc.height);
			
			Rect rcText = new Rect(rcImg.x + rcImg.width, rcImg.y + 5, rc.width - rcImg.width, rcImg.height);
			GUI.DrawTexture(rcImg, imgRes);
			XGUI.Label(rcText, " x " +Num, TextAlignment.Left, Globals.MFont, Color.red);

			return true;
		}else{
			return false;
		}
	}
}

/// <summary>
/// Hero status animation.
/// </summary>
public class HeroStatusAnimation: AnimationObj{
	
	const int maxAnimationPics = 8;
	
	/// <summary>
	/// The counters are static, so all callers of Load share one frame sequence whatever path they
	/// pass.
	/// </summary>
	static int interval = 0; 
	static int indexPic = 0;
	public HeroStatusAnimation(){

	}
	public static Texture Load(string path){

		// Loads the current index before advancing: calls 1 to 30 all load frame 0, the 30th call
		// moves to frame 1, and the index wraps after 8 frames.
		Texture img = (Texture)Globals.LoadResource(path+"/"+indexPic);
		interval = interval+1;
		interval = interval % 30;
		if(interval == 0){
			indexPic = indexPic+1;		
		}		
		indexPic=indexPic % maxAnimationPics;
		return img;
	}	
}
public class AnimationHelper:MonoBehaviour{
	/// <summary>
	/// hashAnimations holds prebuilt animations reused by name. The other two tables hold what is
	/// playing, keyed by Name, and are always accessed under their SyncRoot locks.
	/// </summary>
	static Hashtable animationPlayAlways;
	static Hashtable animationPlayOnce;
	static Hashtable hashAnimations;
	
	static AudioSource audioEffect;
	/// <summary>
	/// Static helpers called before this run see null tables; only PlayTimeout and Stop check for
	/// that.
	/// </summary>
	void Start(){
		animationPlayAlways = new Hashtable();
		animationPlayOnce = new Hashtable();
		
		hashAnimations = new Hashtable();
		AnimationObj waiting = new AnimationObj("waiting", 7);
		hashAnimations.Add("waiting", waiting);
		// The component may be missing, so this can be null; PlaySound checks for that.
		audioEffect = (AudioSource)GetComponent("AudioSource");
	}
	
	// Update is called once per frame
	void Update () {		
	}
	
	/// <summary>
	/// Unity calls OnGUI once per GUI event, so tick counters count events rather than frames.
	/// Finished entries are gathered first and removed after the loop, because a Hashtable cannot
	/// change during foreach.
	/// </summary>
	void OnGUI(){
		
		GUI.depth = 0;
		ArrayList alRemoving = new ArrayList();
		//首先处理永远动画
		lock(animationPlayAlways.SyncRoot){
			
			foreach(DictionaryEntry de in animationPlayAlways){
				AnimationObj ani = (AnimationObj)de.Value;
				ani.Play();
			}
			
		}
		//然后处理一次性动画
		lock(animationPlayOnce.SyncRoot){
			
			foreach(DictionaryEntry de in animationPlayOnce){
				AnimationObj ani = (AnimationObj)de.Value;
					if(!ani.Play())
						alRemoving.Add(ani);
			}
		}
		for(int i=0; i<alRemoving.Count;i++){
			AnimationObj ani = (AnimationObj)alRemoving[i];
			lock(animationPlayOnce.SyncRoot){
				animationPlayOnce.Remove(ani.Name);
			}
		}
		alRemoving.Clear();
	}
	
	/// <summary>
	/// Reuses the shared object and resets its position and mode but not its frame index, so a
	/// restart continues from the last frame shown. An unknown name returns null.
	/// </summary>
	public static AnimationObj PlayOnce(string name, Rect rcPos){
		if(hashAnimations.ContainsKey(name)){
			AnimationObj ani = (AnimationObj)hashAnimations[name];
			ani.rcPos = rcPos;
			ani.mode = AnimationMode.PlayOnce;
			lock(animationPlayOnce.SyncRoot){
				if(!animationPlayOnce.ContainsKey(name)){
				animationPlayOnce.Add(name, hashAnimations[name]);
				}
			}
			return ani;
		}
		return null;
	}
	
	public static void PlaySound(string name){
		AudioClip clip = (AudioClip)Globals.LoadResource("audio/"+ name);
		if(clip!=null && audioEffect != null)
			audioEffect.PlayOneShot(clip);
	}
		
	//播放永久动画
	public static void Play(string name, Rect rcPos){
		if(hashAnimations.ContainsKey(name)){
			AnimationObj ani = (AnimationObj)hashAnimations[name];
			ani.rcPos = rcPos;
			ani.mode = AnimationMode.PlayAlways;
			lock(animationPlayAlways.SyncRoot){
				if(!animationPlayAlways.ContainsKey(name)){
				animationPlayAlways.Add(name, hashAnimations[name]);
				}
			}
		}
	}
	
	/// <summary>
	/// 播放限时动画
	/// </summary>
	/// <param name='name'>
	/// Name.
	/// </param>
	/// <param name='rcPos'>
	/// Rc position.
	/// </param>
	public static void PlayTimeout(string name, Rect rcPos, int secondTimeout){
		// Time and mode are updated even when the name is already queued, which restarts the
		// countdown. The entry sits in the once-table, so it is removed when the timeout ends.
		if(hashAnimations == null)
			return;
		if(hashAnimations.ContainsKey(name)){
			AnimationObj ani = (AnimationObj)hashAnimations[name];
			ani.rcPos = rcPos;
			ani.startTime = DateTime.Now;
			ani.secondTimeout = secondTimeout;
			ani.mode = AnimationMode.PlayTimeout;
			lock(animationPlayOnce.SyncRoot){
				if(!animationPlayOnce.ContainsKey(name)){
					animationPlayOnce.Add(name, hashAnimations[name]);
				}
			}
		}
	}
	
	//等待服务器数据，默认20秒
	public static void Waiting(){
		Waiting(20);
	}
	
	//等待服务器数据
	public static void Waiting(int second){
		// A 60×60 box whose top-left corner is at the screen centre. A zero value plays until
		// StopWaiting.
		Rect rc = new Rect(Screen.width/2, Screen.height/2, 60, 60);
		if(second!=0)
			PlayTimeout("waiting", rc, second);
		else
			Play("waiting", rc);
	}
	
	public static void StopWaiting(){
		Stop("waiting");
	}
	
	public static void Stop(string name){
		// Only animationPlayOnce is checked for null, because Start creates both tables together.
		if(animationPlayOnce== null)
			return;
		lock(animationPlayOnce.SyncRoot){
			if(animationPlayOnce.ContainsKey(name)){
				animationPlayOnce.Remove(name);
			}
		}
		lock(animationPlayAlways.SyncRoot){
			if(animationPlayAlways.ContainsKey(name)){
				animationPlayAlways.Remove(name);
			}
		}
	}
	
	public static void AwardMaterial(int resid, int num, Rect rcPos){
		// For rcPos (10,100,50,40), the start strip is (10,110,100,30) and the end is
		// (10,60,100,30): it rises 50 units, 5 per step.
		Rect rcStart = new Rect(rcPos.x, rcPos.y + rcPos.height-30, rcPos.width*2, 30);
		Rect rcEnd = new Rect(rcPos.x, rcPos.y-rcPos.height, rcStart.width, rcStart.height);
		AwardMaterialAnimation amAni = new AwardMaterialAnimation(resid, num, rcStart, rcEnd);
		lock(animationPlayOnce.SyncRoot){
			if(!animationPlayOnce.ContainsKey(amAni.Name))
				animationPlayOnce.Add(amAni.Name, amAni);
		}
	}
	
	public static void AwardTBox(BoxType box, Rect rcPos){
		Rect rcStart = new Rect(rcPos.x, rcPos.y + rcPos.height-30, rcPos.width, 30);
		Rect rcEnd = new Rect(rcPos.x, rcPos.y-rcPos.height, rcStart.width, rcStart.height);
		AwardTBoxAnimation tboxAni = new AwardTBoxAnimation(box, rcStart, rcEnd);	
		lock(animationPlayOnce.SyncRoot){
		if(!animationPlayOnce.ContainsKey(tboxAni.Name))
			animationPlayOnce.Add(tboxAni.Name, tboxAni);
		}
	}
	
	//英雄释放卡牌，产生施放动画
	public static void HeroCastCard(Sydano.Common.Card c, Rect rcHero, Rect rcCard){
		// Moves the card from the hero's rectangle to the card's rectangle, then waits until Play
		// stops it.
		CastCardAnimation castAnimation = new CastCardAnimation(c, rcHero, rcCard);	
		lock(animationPlayOnce.SyncRoot){
			if(!animationPlayOnce.ContainsKey(castAnimation.Name))
				animationPlayOnce.Add(castAnimation.Name, castAnimation);
			else
				castAnimation = (CastCardAnimation)animationPlayOnce[castAnimation.Name];
		}
		// An earlier cast of the same card still playing is awaited instead, as only it is played.
		castAnimation.WaitForDone();
	}
	
	//添加卡牌执行时动画
	//参数：卡牌效果
	public static void CardExecuteOnTarget(Sydano.Common.Card c, Rect rcCard, CommandEffect effect, ArrayList heros){
		// Queues the card lift without waiting for it. Each hero gets an 8-frame effect at speed
		// 10, loaded from "animations/<effect>/0..7".
		AnimationObj lastAnimation=null;
		CardExecuteAnimation executeAnimation = new CardExecuteAnimation(c, rcCard);
		lock(animationPlayOnce.SyncRoot){
			if(!animationPlayOnce.ContainsKey(executeAnimation.Name))
				animationPlayOnce.Add(executeAnimation.Name, executeAnimation);
		}
		for(int i=0; i<heros.Count; i++){
			ClientCombatHero ch = (ClientCombatHero)heros[i];
			Rect rcTarget = ch.HeroRegion;	
			lastAnimation = new AnimationObj(effect.ToString(), 8,10);
			lastAnimation.rcPos = rcTarget;
			lastAnimation.mode = AnimationMode.PlayOnce;
			// The Name is changed before the entry is added, so the table key matches the Name
			// that OnGUI removes by.
			lastAnimation.Name = lastAnimation.Name +"_"+ch.Key;
			lock(animationPlayOnce.SyncRoot){
				if(!animationPlayOnce.ContainsKey(lastAnimation.Name))
					animationPlayOnce.Add(lastAnimation.Name, lastAnimation);
				else
					lastAnimation = (AnimationObj)animationPlayOnce[lastAnimation.Name];
			}
		}
		
		// Only the last target's effect is awaited, or the same effect on that hero still playing.
		// With no targets the call returns at once.
		if(lastAnimation!=null)
			lastAnimation.WaitForDone();
	}
	//显示执行结果
	public static void ShowCommandResult(CommandResult cr, Rect rc){
		// Results on the effect field are not shown.
		if(cr.commandField == CommandField.effect)
			return ;
		CardCommandResultAnimation animation = new CardCommandResultAnimation(cr, rc);
		lock(animationPlayOnce.SyncRoot){
			if(!animationPlayOnce.ContainsKey(animation.Name))
				animationPlayOnce.Add(animation.Name, animation);
		}
	}
	
	//英雄升级游戏动画
	public static void ShowHeroLevelUp(long heroid){
		if(!Globals.Me.hashHeros.Contains(heroid))
			return;
		Hero hero = (Hero)Globals.Me.hashHeros[heroid];
		if(!hero.bPlayer){
			// The start rectangle is the hero's cell, doubled in width and centred on it; for a
			// cell at x 100 with width 40, it becomes x 80 with width 80. The end is the cell one
			// row up, with the same x and width.
			Rect rcStart = MapBlock.GetMapCellRect(hero.xpos, hero.ypos);
			rcStart.x =  rcStart.x- rcStart.width*0.5f;
			rcStart.width = rcStart.width *2;
			Rect rcEnd = MapBlock.GetMapCellRect(hero.xpos, hero.ypos -1);
			
			rcEnd.x = rcStart.x;
			rcEnd.width = rcStart.width;
			
			LevelupAnimation levelupAnimation = new LevelupAnimation(hero, rcStart, rcEnd);	
			lock(animationPlayOnce.SyncRoot){
				if(!animationPlayOnce.ContainsKey(levelupAnimation.Name))
					animationPlayOnce.Add(levelupAnimation.Name, levelupAnimation);
			}
		}else{
			// For player heroes, LevelupAnimation replaces this rcEnd with the full screen.
			Rect rcStart = MapBlock.GetMapCellRect(CommonGlobals.X_Desktop/2, CommonGlobals.Y_Desktop/2);
			Rect rcEnd = new Rect(Screen.width*0.1f, Screen.height*0.1f, Screen.width*0.8f, Screen.height*0.8f);
			LevelupAnimation levelupAnimation = new LevelupAnimation(hero, rcStart, rcEnd);	
			lock(animationPlayOnce.SyncRoot){
				if(!animationPlayOnce.ContainsKey(levelupAnimation.Name))
					animationPlayOnce.Add(levelupAnimation.Name, levelupAnimation);
			}
		}
	}
}
