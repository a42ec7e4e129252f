/*
 * A one-shot flag: Set clears it, and WaitOne sleeps in 100 ms steps until then.
 */
using System.Threading;
namespace Sydano.Common.Client{
	public class AnimationManualEvent{
		private volatile bool bInWait;
		public AnimationManualEvent(){
			bInWait = true;
		}
		
		public void Set(){
			bInWait = false;
		}
		
		public void WaitOne(){
			while(bInWait){
				Thread.Sleep(100);
			}
		}
	}
}
