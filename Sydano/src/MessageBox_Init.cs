/*
 * Queues message boxes and draws the front one on each GUI pass. Show posts a plain or yes/no
 * message to a static queue. OnGUI peeks at the front message and draws it centred, and a button
 * press calls GetMessage so that any message queued after it is drawn on a later pass. The queue
 * is created in Start, so Show and isShown need Start to have run on some instance first. While a
 * message is queued, mouse-down events outside the box are marked as used.
 */
using System;
using UnityEngine;
using Others;

public class MessageBox_Init : MonoBehaviour
{
	/// <summary>
	/// Travels in a confirm message's lparam and carries the Yes callback with the argument it is
	/// called with.
	/// </summary>
	public class CallbackState
	{
		public DialogCallback callbackFunc;
		public object Arg;

		public CallbackState ()
		{
		}
	}

	public delegate void DialogCallback (object arg);
	
	const int offset = 10;
	public Texture imgDialog;
	
	/// <summary>
	/// Static, so every instance and the static Show methods share one queue; each instance's Start
	/// assigns a new one.
	/// </summary>
	static MessageQueue MsgQueue;
	
	// Use this for initialization
	void Start ()
	{
		MsgQueue = new MessageQueue ();
	}
	
	// Update is called once per frame
	void Update ()
	{

	}

    void OnGUI()
    {
        // A null here means nothing is queued, and then nothing is drawn or blocked.
        MessageQueue.Message m = MsgQueue.PeekMessage();
        if (m == null)
        {
            return;
        }

        GUI.depth = 0;

        float boxWidth = 350;
        float boxHeight = 220;
        Rect rcMsgBox;
        // Centres a fixed 350 by 220 box: on a 1280 by 720 screen it starts at x 465, y 250.
        rcMsgBox = new Rect((Screen.width - boxWidth) / 2, (Screen.height - boxHeight) / 2, boxWidth, boxHeight);

        
        // Prohibit touch events in mask rect
        Rect rcMask = new Rect(0, 0, Screen.width, Screen.height);
        // The mask covers the whole screen, so this marks any mouse-down outside the box as used
        // before other GUI code can react to it.
        if (rcMask.Contains(Event.current.mousePosition) &&
            !rcMsgBox.Contains(Event.current.mousePosition) &&
            Event.current.type == EventType.mouseDown)
        {
            Event.current.Use();
        }

        // Any other message type draws nothing but still blocks clicks as above.
        switch (m.message)
        {
            case MessageQueue.MessageType.WM_SHOW_MSGBOX:
                showMsgBox(m, rcMsgBox);
                break;

            case MessageQueue.MessageType.WM_SHOW_CONFIRMMSGBOX:
                showConfirmMsgBox(m, rcMsgBox);
                break;
        }
    }

	void showMsgBox (MessageQueue.Message msg, Rect rcMsgBox)
	{
		string s = (string)msg.wparam;

		// The whole box is an unlabelled button, so a click anywhere on it removes the message;
		// the text is drawn over it afterwards.
		if (GUI.Button(rcMsgBox, string.Empty))
        {
			MsgQueue.GetMessage ();
        }
		
		GUI.Label (rcMsgBox, s);
		rcMsgBox.y = rcMsgBox.y + rcMsgBox.height - 20;
	}
	
	void showConfirmMsgBox (MessageQueue.Message msg, Rect rcMsgBox)
	{
		string s = (string)msg.wparam;
		
		GUI.Box (rcMsgBox, string.Empty);
		CallbackState state = (CallbackState)msg.lparam;
		
		// Places the buttons in a 200-wide strip centred in the box, 50 above its bottom: for a
		// box at x 465, Yes starts at 540 and No at 660, each 80 by 40 with 40 between them.
		Rect rcOkButton = new Rect (rcMsgBox.x + (rcMsgBox.width-200) / 2, rcMsgBox.y + rcMsgBox.height - 50, 80, 40);
		Rect rcCancelButton = new Rect (rcOkButton.x + rcOkButton.width + 40, rcOkButton.y, 80, 40);
		
		// Rect is a struct, so this shrinks only the local copy and keeps the label above the
		// buttons.
		rcMsgBox.height -= 60;
		
		GUI.Label (rcMsgBox, s);
		if (GUI.Button(rcOkButton, "Yes"))
        {
			// Removes the message before calling back, so a Show made inside the callback queues
			// behind any messages still waiting.
			MsgQueue.GetMessage ();
			
			if (state.callbackFunc != null) //call back the function
            {
				state.callbackFunc (state.Arg);
			}
		}

		// No only removes the message; the callback is not called.
		if (GUI.Button(rcCancelButton,"No"))
        {
			MsgQueue.GetMessage ();
		}
	}

	/// <summary>
	/// True while any message is still queued, not just while one is on screen.
	/// </summary>
	public static bool isShown ()
	{
		MessageQueue.Message m = MsgQueue.PeekMessage ();

        if (m == null)
            return false;
			
		return true;
	}

	public static void Show (string message)
	{
		MessageQueue.Message m = new MessageQueue.Message ();
		m.message = MessageQueue.MessageType.WM_SHOW_MSGBOX;
		m.wparam = message;
		
		MsgQueue.PostMessage (m);
	}
	
	/// <summary>
	/// callbackYes may be null, and then Yes only closes the box.
	/// </summary>
	public static void Show (string message, DialogCallback callbackYes, object arg)
	{
		MessageQueue.Message m = new MessageQueue.Message ();
		m.message = MessageQueue.MessageType.WM_SHOW_CONFIRMMSGBOX;
		m.wparam = message;
		CallbackState state = new CallbackState ();
		state.Arg = arg;
		state.callbackFunc = callbackYes;
		m.lparam = state;
		
		MsgQueue.PostMessage (m);
	}
}
