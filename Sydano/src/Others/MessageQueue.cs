/*
 * A thread-shared FIFO of messages, with every queue access locked on SyncRoot. PostMessage
 * enqueues and returns, while SendMessage enqueues and blocks until whoever took the message calls
 * Done. GetMessage removes the head and PeekMessage only reads it; both return null when the queue
 * is empty.
 */
using System.Collections;
using System.Threading;

namespace Others
{
	public class MessageQueue
	{
		public enum MessageType
		{
			WM_SHOW_MSGBOX,
			WM_SHOW_CONFIRMMSGBOX,

			WM_END
		}

		public class Message
		{
			public MessageType message;
			public object wparam;
			public object lparam;
			internal ManualResetEvent msgEvent = new ManualResetEvent (false);

			public Message ()
			{
			}

			public void Done ()
			{
				msgEvent.Set ();
			}
		}

		Queue msgQueue;

		public MessageQueue ()
		{
			msgQueue = new Queue ();
		}

		public void SendMessage (ref Message msg)
		{
			// Reset first, so a Message reused after an earlier send waits again instead of
			// passing straight through.
			msg.msgEvent.Reset ();
			lock (msgQueue.SyncRoot) {
				msgQueue.Enqueue (msg);
			}

			msg.msgEvent.WaitOne ();
		}

		public void PostMessage (Message msg)
		{
			lock (msgQueue.SyncRoot) {
				msgQueue.Enqueue (msg);
			}
		}

		public Message GetMessage ()
		{
			Message msg = null;
			lock (msgQueue.SyncRoot) {
				if (msgQueue.Count > 0) {
					msg = (Message)msgQueue.Dequeue ();
				}
			}

			return msg;
		}

		public Message PeekMessage ()
		{
			Message msg = null;
			lock (msgQueue.SyncRoot) {
				if (msgQueue.Count > 0) {
					msg = (Message)msgQueue.Peek ();
				}
			}

			return msg;
		}
	}
}
