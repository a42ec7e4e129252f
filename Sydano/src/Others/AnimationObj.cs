/*
 * Holds one animation: a list of frames, given as Resources paths or as a texture, plus a position
 * and a mode that decides when drawing stops. Each Play call draws one frame. Reading Image
 * advances the frame counter, and reading rcPos advances movement. Play reads each of them once,
 * so one Play call is one tick. When an animation finishes, Play sets animationDone.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Others
{
	public class AnimationObj
	{
		public string Name;
		public AnimationMode mode;
		protected Rect startPos;
		protected Rect endPos;
		Rect nowPos;
		int tickMove;
		public DateTime startTime;
		public int secondTimeout;
		
		int indexPic;
		ArrayList alPics;
		int interval;
		
		protected AnimationManualEvent animationDone = new AnimationManualEvent ();
		
		protected int animationSpeed = 20;
		
		public AnimationObj ()
		{
			alPics = new ArrayList ();
		}

		public AnimationObj (string name, int numOfPics) : this(name, numOfPics, 20)
		{
		}

		public AnimationObj (string name, int numOfPics, int speed) : this()
		{
			Name = name;
			for (int i = 0; i < numOfPics; i++) {
				// Frame i is loaded from Resources at "animations/<name>/<i>"; with 7 pictures
				// that is indices 0 to 6.
				string s = "animations/" + name + "/" + i;
				alPics.Add (s);
			}
			
			interval = 0;
			indexPic = 0;
			
			animationSpeed = speed;
		}

		public AnimationObj (Texture img, Rect start, Rect end) : this()
		{
			Name = "MovingAnimation";
			startPos = start;
			endPos = end;
			rcPos = startPos;
			mode = AnimationMode.PlayMove;
			
			if (img != null) {
				alPics.Add (img);
			}
			
			interval = 0;
			indexPic = 0;
		}
		
		public Rect rcPos {
			get {
				// Every animationSpeed-th read moves nowPos a tenth of the start-to-end
				// difference. With x going from 0 to 100 and a speed of 20, x grows by 10 every 20
				// reads. Once nowPos equals endPos, it jumps back to startPos.
				if (mode == AnimationMode.PlayMove) {
					tickMove++;
					tickMove %= animationSpeed;
					
					if (tickMove == 0) {
						if (nowPos.Equals (endPos)) {
							nowPos = startPos;
						}
						else {
							nowPos.x += (endPos.x - startPos.x) * 0.1f;
							nowPos.y += (endPos.y - startPos.y) * 0.1f;
							nowPos.width += (endPos.width - startPos.width) * 0.1f;
							nowPos.height += (endPos.height - startPos.height) * 0.1f;
						}
					}
				}
				
				return nowPos;
			}
			set { nowPos = value;}
		}
		
		public virtual Texture Image {
			get {
				if (alPics.Count == 0)
					return null;
				// The frame index advances on every animationSpeed-th read and wraps to the first
				// picture after the last.
				interval++;
				interval = interval % animationSpeed;
				if (interval == 0) {
					indexPic++;
					indexPic = indexPic % alPics.Count;
				}
				
				object pic = alPics [indexPic];
				return (pic is Texture) ? (Texture)pic : (Texture)Resources.Load ((string)pic);
			}
		}
		
		public virtual bool Play ()
		{
			bool bContinue = true;
			
			if (Name == "waiting") {
				//fill the whole background
				Rect rcBg = new Rect (0, 0, Screen.width, Screen.height);
				GUI.Box (rcBg, string.Empty);
			}
			
			GUI.DrawTexture (rcPos, Image);
			
			if (mode == AnimationMode.PlayOnce) {
				// Ends on the call that first shows the last picture; an empty list ends on the
				// first call.
				bContinue = indexPic < ((alPics.Count) - 1);
			} else if (mode == AnimationMode.PlayTimeout) {
				// Elapsed seconds are truncated, so with secondTimeout 20 the animation runs until
				// at least 21 seconds have passed.
				int seconds = (int)DateTime.Now.Subtract (startTime).TotalSeconds; //因现在比以前大
				
				if (seconds <= secondTimeout) {
					bContinue = true;
				} else {
					MessageBox_Init.Show (Name + "超时");
					bContinue = false;
				}
			} else if (mode == AnimationMode.PlayMove) {
				// Movement counts as done within 3 units of endPos on both x and y, whatever the
				// width and height.
				if (Mathf.Abs (nowPos.x - endPos.x) < 3f && Mathf.Abs (nowPos.y - endPos.y) < 3f)
					bContinue = false;
				else
					bContinue = true;
			} else
				bContinue = true;
			
			if (!bContinue)
				animationDone.Set (); //播放结束通知

			return bContinue;
		}
		
		public void WaitForDone ()
		{
			// Returns once Play has set animationDone on finishing.
			animationDone.WaitOne ();
		}
	}
}
