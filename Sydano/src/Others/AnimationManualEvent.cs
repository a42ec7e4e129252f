/*
 * One-shot gate: WaitOne blocks the calling thread, polling every 100 ms, until another thread
 * calls Set.
 */
using System.Threading;

namespace Others
{
	public class AnimationManualEvent
	{
		private volatile bool bInWait;

		public AnimationManualEvent ()
		{
			bInWait = true;
		}

		public void Set ()
		{
			bInWait = false;
		}

		public void WaitOne ()
		{
			while (bInWait) {
				Thread.Sleep(100);
			}
		}
	}
}
