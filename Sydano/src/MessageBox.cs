/*
 * Queues modal dialogs posted through the static Show methods and draws the front one each OnGUI
 * pass inside a full-screen window. Each Show variant posts a message whose wparam and lparam
 * carry the text, card, callback state, task or award data, and OnMessageWindow switches on the
 * message type to choose a box size and a drawing routine. The front message is only peeked, so
 * the same dialog is redrawn every frame until one of its buttons removes it with GetMessage. Only
 * one dialog shows at a time, and confirm callbacks run after their message is removed.
 */
using Sydano.Common;
using Sydano.Common.Client;
using System.Collections.Generic;

using UnityEngine;

public class MessageBox : MonoBehaviour
{
    /// <summary>
    /// Receives the object stored with the message: CallbackState.Arg for the confirm box, or the
    /// CardOnSale itself for the buy-confirm box.
    /// </summary>
    public delegate void DialogCallback(object arg);
    /// <summary>
    /// Bundles a callback with its argument so both fit into the single lparam slot of one message.
    /// </summary>
    public class CallbackState
    {
        public DialogCallback callbackFunc;
        public object Arg;
    }

    public Texture imgDialog;
    /// <summary>
    /// Static so the static Show methods can post without an instance. It exists before any
    /// MessageBox has started; each scene's MessageBox starts it empty again.
    /// </summary>
    private static MessageQueue MsgQueue = new MessageQueue();
    public delegate void AwardCallback(TaskName tn);
    /// <summary>
    /// Pixel padding used between elements and from the box edges throughout the layouts.
    /// </summary>
    private const int offset = 10;

    /// <summary>
    /// Cache for the award dialog: a new Card or CardPiece is built only when the id changes, not
    /// on every OnGUI pass that redraws the same award.
    /// </summary>
    private Card selectedCard;
    private CardPiece selectedPiece;

    void Start()
    {
        MsgQueue = new MessageQueue();
    }

    // Update is called once per frame
    void Update()
    {
    }

    void OnGUI()
    {
        // Peek rather than Get: the message stays queued until its dialog's result removes it.
        MessageQueue.Message msg = MsgQueue.PeekMessage();
        if (msg == null)
            return;

        GUI.Window(101, new Rect(0, 0, Screen.width, Screen.height), OnMessageWindow, string.Empty);
    }

    void OnMessageWindow(int id)
    {
        // OnGUI opens this window only after a non-null peek, so msg is used without a null check.
        MessageQueue.Message msg = MsgQueue.PeekMessage();

        GUI.depth = 0;
        float boxWidth = 350;
        float boxHeight = 220;
        // Default box is 350x220 and centred; on a 1280x720 screen it sits at x=(1280-350)/2=465,
        // y=(720-220)/2=250.
        Rect rcMsgBox = new Rect((Screen.width - boxWidth) / 2, (Screen.height - boxHeight) / 2, boxWidth, boxHeight);
        switch (msg.message)
        {
            case MessageQueue.MessageType.WM_SHOW_MSGBOX:
                {
                    showMsgBox(msg, rcMsgBox);
                }
                break;
            case MessageQueue.MessageType.WM_SHOW_BUYCONFIRMBOX:
                {
                    // Screens narrower than 500 get a box 70% of the screen instead of 50%, both
                    // anchored 25% from the top-left; at width 480 the box is 336 wide from x=120,
                    // and at 1024 it is 512 wide from x=256.
                    if (Screen.width < 500)
                        rcMsgBox = new Rect(Screen.width * 0.25f, Screen.height * 0.25f, Screen.width * 0.7f, Screen.height * 0.7f);
                    else
                        rcMsgBox = new Rect(Screen.width * 0.25f, Screen.height * 0.25f, Screen.width * 0.5f, Screen.height * 0.5f);
                    showBuyConfirmBox(msg, rcMsgBox);
                }
                break;
            case MessageQueue.MessageType.WM_SHOW_CONFIRMMSGBOX:
                {
                    showConfirmMsgBox(msg, rcMsgBox);
                }
                break;
            case MessageQueue.MessageType.WM_SHOW_TASKAWARD:
                {
                    // Fixed 450x220 box centred by subtracting half its size from the screen
                    // centre.
                    rcMsgBox = new Rect(Screen.width * 0.5f - 225, Screen.height * 0.5f - 110, 450, 220);
                    showTaskAward(msg, rcMsgBox);
                }
                break;
            case MessageQueue.MessageType.WM_SHOW_TBOXAWARD:
                {
                    // Fixed 450x300 box, taller than the task award to hold the header plus an
                    // image row.
                    rcMsgBox = new Rect(Screen.width * 0.5f - 225, Screen.height * 0.5f - 150, 450, 300);
                    showTBoxAward(msg, rcMsgBox);
                }
                break;
        }
    }

    private void showTBoxAward(MessageQueue.Message msg, Rect rcMsgBox)
    {
        // wparam names the award type; lparam is a payload string whose format depends on that
        // type.
        string awardType = (string)msg.wparam;
        string param = (string)msg.lparam;
        Rect rcTmp;
        int id;
        // The rest of the layout uses the rect returned through out. A Cancel result removes the
        // message, but drawing still finishes this frame so EndPopupWindow stays paired with this
        // call.
        XGUI.DialogResult result = XGUI.PopupWindow(rcMsgBox, "Award", XGUI.DialogStyle.Close, out rcMsgBox);
        if (result == XGUI.DialogResult.Cancel)
        {
            MsgQueue.GetMessage();
        }
        // Header band inset 10% and 80% wide, 20% tall; for a 450x300 box it is (45,30,360,60), so
        // award rows start at y=30+60+10=100.
        Rect rect = new Rect(rcMsgBox.width * 0.1f, rcMsgBox.height * 0.1f, rcMsgBox.width * 0.8f, rcMsgBox.height * 0.2f);
        XGUI.Label(rect, Globals.locHelper.ToLoc("Congrats4Award"), TextAnchor.UpperLeft, Globals.MFont, Color.black);

        switch (awardType)
        {
            case "resource":
                {
                    // Payload is "resourceId#amount"; "3#500" loads materials/3 and labels it "  x
                    // 500". int.Parse throws if either part is not a number.
                    string[] parts = param.Split('#');
                    int rid = int.Parse(parts[0]);
                    int val = int.Parse(parts[1]);

                    rcTmp = new Rect(rcMsgBox.width * 0.2f, rect.y + rect.height + offset, 40, 40);
                    Texture imgTp = (Texture)Globals.LoadResource("materials/" + rid);
                    GUI.DrawTexture(rcTmp, imgTp);
                    Rect rcTp = new Rect(rcTmp.x + rcTmp.width + offset, rcTmp.y, rcMsgBox.width * 0.8f - 40, 40);
                    XGUI.Label(rcTp, "  x " + val, TextAlignment.Left, 14, Color.black);
                }
                break;
            case "piece":
                {
                    // Payload is the bare card id of the piece.
                    id = int.Parse(param);
                    if (selectedPiece == null || selectedPiece.cardId != id)
                    {
                        selectedPiece = new CardPiece(id);
                    }

                    // Image is 20% of the box width and 1.2 times as tall; a 450-wide box gives
                    // 90x108.
                    rcTmp = new Rect(rcMsgBox.width * 0.2f, rect.y + rect.height + offset, rcMsgBox.width * 0.2f, rcMsgBox.width * 0.2f * 1.2f);
                    Texture imgpiece = (Texture)Globals.LoadResource("cards/" + id);
                    GUI.DrawTexture(rcTmp, imgpiece);
                    // Name sits right of the image in its top half; the star row below is 70% of
                    // that height and five heights wide, so a 108-tall image gives a 54-tall label
                    // and a 37.8x189 star row.
                    Rect rcTp = new Rect(rcTmp.x + rcTmp.width + 2 * offset, rcTmp.y, rcMsgBox.width * 0.6f, rcTmp.height / 2);
                    XGUI.Label(rcTp, selectedPiece.name + " *" + Globals.locHelper.ToLoc("Piece"), TextAlignment.Left, Globals.SFont, Color.black);
                    rcTp.y += rcTp.height;
                    rcTp.height *= 0.7f;
                    rcTp.width = rcTp.height * 5;
                    XGUI.Stars(rcTp, selectedPiece.levelInternal);
                }
                break;
            case "card":
                {
                    // Payload is "star#id", star first; the stars drawn come from
                    // selectedCard.levelInternal.
                    string[] parts = param.Split('#');
                    int star = int.Parse(parts[0]);
                    id = int.Parse(parts[1]);

                    if (selectedCard == null || selectedCard.cardId != id)
                    {
                        selectedCard = new Card(id);
                    }

                    rcTmp = new Rect(rcMsgBox.width * 0.2f, rect.y + rect.height + offset, rcMsgBox.width * 0.2f, rcMsgBox.width * 0.2f * 1.2f);
                    Texture imgcard = (Texture)Globals.LoadResource("cards/" + id);
                    GUI.DrawTexture(rcTmp, imgcard);
                    Rect rcTp = new Rect(rcTmp.x + rcTmp.width + 2 * offset, rcTmp.y, rcMsgBox.width * 0.6f, rcTmp.height / 2);
                    XGUI.Label(rcTp, selectedCard.name, TextAlignment.Left, Globals.SFont, Color.black);
                    rcTp.y += rcTp.height;
                    rcTp.height *= 0.7f;
                    rcTp.width = rcTp.height * 5;
                    XGUI.Stars(rcTp, selectedCard.levelInternal);
                }
                break;
            case "money":
                {
                    // Payload is a plain amount, drawn next to the diamond icon.
                    int val = int.Parse(param);
                    rcTmp = new Rect(rcMsgBox.width * 0.2f, rect.y + rect.height + offset, 40, 40);
                    Texture money = (Texture)Globals.LoadResource("menus/diamond");
                    GUI.DrawTexture(rcTmp, money);
                    Rect rcTp = new Rect(rcTmp.x + rcTmp.width + offset, rcTmp.y, rcMsgBox.width * 0.8f - 40, 40);
                    XGUI.Label(rcTp, "  x " + val, TextAlignment.Left, 14, Color.black);
                }
                break;
        }
        XGUI.EndPopupWindow();
    }

    private void showTaskAward(MessageQueue.Message msg, Rect rcMsgBox)
    {
        // Set on every frame this award is drawn.
        Globals.fingerCode = TaskTipFinger.END;
        TaskName tn = (TaskName)msg.wparam;

        // Only a true result removes the message and applies the award, so the effect happens
        // once; a false result leaves the dialog queued for the next frame.
        if (Globals.Me.UI_ShowTaskAward(tn, rcMsgBox))
        {
            MsgQueue.GetMessage();
            // AttackCity skips CompleteTask and instead raises each of the five resources by 20%,
            // truncated: 1234 wood becomes (int)1480.8 = 1480.
            if (tn != TaskName.AttackCity)
                Globals.Me.CompleteTask(tn);
            else
            {
                Globals.Me.AllResources.wood = (int)(Globals.Me.AllResources.wood * 1.2f);
                Globals.Me.AllResources.stone = (int)(Globals.Me.AllResources.stone * 1.2f);
                Globals.Me.AllResources.iron = (int)(Globals.Me.AllResources.iron * 1.2f);
                Globals.Me.AllResources.crystal = (int)(Globals.Me.AllResources.crystal * 1.2f);
                Globals.Me.AllResources.gold = (int)(Globals.Me.AllResources.gold * 1.2f);
            }
        }
    }

    private void showConfirmMsgBox(MessageQueue.Message msg, Rect rcMsgBox)
    {
        // wparam is the text; lparam is the CallbackState built by Show(string, DialogCallback,
        // object).
        string msgStr = (string)msg.wparam;
        CallbackState state = (CallbackState)msg.lparam;
        Rect rcTmp;
        XGUI.DialogResult result = XGUI.ConfirmPopupWindow(rcMsgBox, "Confirm", out rcMsgBox);
        // Text is inset by offset on every side of the returned rect, including its x and y.
        rcTmp = new Rect(rcMsgBox.x + offset, rcMsgBox.y + offset, rcMsgBox.width - 2 * offset, rcMsgBox.height - 2 * offset);
        XGUI.Label(rcTmp, msgStr, TextAnchor.UpperLeft, Globals.MFont, Color.black);
        if (result == XGUI.DialogResult.OK)
        {
            // The message is removed before the callback runs, so a dialog the callback posts is
            // not held behind this one.
            MsgQueue.GetMessage();
            if (state.callbackFunc != null)
                state.callbackFunc(state.Arg);
        }
        if (result == XGUI.DialogResult.Cancel)
        {
            MsgQueue.GetMessage();
        }
        XGUI.EndPopupWindow();

        // Drawn after EndPopupWindow, on each frame the shown text contains the localized
        // QuickUpgrade string.
        if (msgStr.Contains(Globals.locHelper.ToLoc("QuickUpgrade")))
        {
            NewerWizard.DrawTaskFinger(Globals.Me.CurrentTask, TaskTipFinger.QuickBuildConfirm);
        }
    }

    /// <summary>
    /// Compares against exact localized strings, so a match needs the shown text to equal the
    /// localized key's text entirely.
    /// </summary>
    private void HandlePostMsgTask(string str)
    {
        if ((str == Globals.locHelper.ToLoc("SponsorNoHP")) && !(Globals.Me.IsTaskCompleted(TaskName.ReturnCity)))
        {
            Globals.Me.ShowTask(TaskName.ReturnCity);
        }

        // Any of these money-shortage messages opens the Dig task unless it is already completed.
        if ((str == Globals.locHelper.ToLoc("NoMoney2RecruitHero0")) ||
            (str == Globals.locHelper.ToLoc("NoMoney2RecruitHero1")) ||
            (str == Globals.locHelper.ToLoc("NotEnoughMoney4Building")) ||
            (str == Globals.locHelper.ToLoc("NoMoney4Produce"))
            )
        {
            if (!(Globals.Me.IsTaskCompleted(TaskName.Dig)))
            {
                Globals.Me.ShowTask(TaskName.Dig);
            }
        }
    }

	private void showMsgBox(MessageQueue.Message msg, Rect rcMsgBox)
	{
		// This box closes only on Cancel, and HandlePostMsgTask runs once at that moment, before
		// the message is removed.
		string msgStr = (string)msg.wparam;

		XGUI.DialogResult result = XGUI.PopupWindow(rcMsgBox, "Message", out rcMsgBox);

		// Label is shifted down by offset and shortened by the same amount so it stays inside the
		// box.
		XGUI.Label(new Rect(rcMsgBox.x, rcMsgBox.y + offset, rcMsgBox.width, rcMsgBox.height - offset), msgStr, TextAnchor.UpperLeft, Globals.MFont, Color.black);

		if (result == XGUI.DialogResult.Cancel)
		{
			HandlePostMsgTask(msgStr);
			MsgQueue.GetMessage();
		}

		XGUI.EndPopupWindow();
	}

    private void showBuyConfirmBox(MessageQueue.Message msg, Rect rcMsgBox)
    {
        // Unlike the confirm box, lparam here is a bare DialogCallback, and it is given the card
        // itself.
        CardOnSale card = (CardOnSale)msg.wparam;
        MessageBox.DialogCallback callback = (MessageBox.DialogCallback)msg.lparam;
        XGUI.DialogResult result = XGUI.PopupWindow(rcMsgBox, "BuyConfirm", out rcMsgBox);
        if (result == XGUI.DialogResult.Cancel)
        {
            MsgQueue.GetMessage();
        }
        // Card image is 70% of the box height with width = height/1.2; a 360-tall box gives a
        // 210x252 image.
        Rect rcTmp = new Rect(offset, offset, rcMsgBox.height * 0.7f / 1.2f, rcMsgBox.height * 0.7f);
        CardOnSale.drawCardSimple(card, rcTmp, true);
        // Each text line is 1/16 of the screen height, and the lines stack downward from the image
        // top.
        Rect rcTp = new Rect(rcTmp.x + rcTmp.width + offset, rcTmp.y, rcMsgBox.width - rcTmp.width - 3 * offset, Screen.height * 0.0625f);
        XGUI.Label(rcTp, card.name, TextAlignment.Left, Globals.MFont, Color.black);
        rcTp.y += rcTp.height;
        XGUI.Label(rcTp, Globals.locHelper.ToLoc("Seller") + ": " + card.ownerName, TextAlignment.Left, Globals.SFont, Color.black);
        rcTp.y += rcTp.height;
        XGUI.Label(rcTp, Globals.locHelper.ToLoc("Price") + ": " + card.price, TextAlignment.Left, Globals.SFont, Color.black);
        // Square diamond icon placed 40% across the price line, with its side equal to the line
        // height.
        Rect rcMoney = new Rect(rcTp.x + rcTp.width * 0.4f, rcTp.y, rcTp.height, rcTp.height);
        Texture texMoney = (Texture)Globals.LoadResource("menus/diamond");
        GUI.DrawTexture(rcMoney, texMoney);


        // Buttons are 25% wide and 20% tall on the bottom edge: OK starts at 15% of the width,
        // Cancel ends at 85%.
        float btnWidth = rcMsgBox.width * 0.25f;
        float btnHeight = rcMsgBox.height * 0.2f;
        Rect rcBtnOk = new Rect(rcMsgBox.width * 0.15f, rcMsgBox.height - btnHeight, btnWidth, btnHeight);
        Rect rcBtnCancel = new Rect(rcMsgBox.width * 0.85f - btnWidth, rcBtnOk.y, btnWidth, btnHeight);

        Texture texBtnOk = (Texture)Globals.LoadResource("menus/ok");
        Texture texBtnCancel = (Texture)Globals.LoadResource("menus/cancel");

        // OK removes the message and then passes the card to the callback when one was given.
        if (XGUI.Button(rcBtnOk, texBtnOk))
        {
            MsgQueue.GetMessage();
            if (callback != null)
                callback(card);
        }
        if (XGUI.Button(rcBtnCancel, texBtnCancel))
        {
            MsgQueue.GetMessage();
        }

        XGUI.EndPopupWindow();
    }

    /// <summary>
    /// True whenever any message is queued, including one posted but not yet drawn.
    /// </summary>
    public static bool isShown()
    {
        MessageQueue.Message msg = MsgQueue.PeekMessage();
        if (msg == null)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Plain notice with no callback; the text is also written to the log.
    /// </summary>
    public static void Show(string message)
    {
        MessageQueue.Message msg = new MessageQueue.Message();
        msg.message = MessageQueue.MessageType.WM_SHOW_MSGBOX;
        msg.wparam = message;
        MsgQueue.PostMessage(msg);
        Utils.WriteLog("MessageBox.Show :" + message);
    }

    public static void ShowBuyConfirm(CardOnSale c, DialogCallback callbackYes)
    {
        MessageQueue.Message msg = new MessageQueue.Message();
        msg.message = MessageQueue.MessageType.WM_SHOW_BUYCONFIRMBOX;
        msg.wparam = c;
        msg.lparam = callbackYes;
        MsgQueue.PostMessage(msg);
    }
    /// <summary>
    /// Confirm variant: the callback and its argument travel together in a CallbackState.
    /// </summary>
    public static void Show(string message, DialogCallback callbackYes, object arg)
    {
        MessageQueue.Message msg = new MessageQueue.Message();
        msg.message = MessageQueue.MessageType.WM_SHOW_CONFIRMMSGBOX;
        msg.wparam = message;

        CallbackState state = new CallbackState();
        state.Arg = arg;
        state.callbackFunc = callbackYes;
        msg.lparam = state;
        MsgQueue.PostMessage(msg);
    }

    public static void ShowTaskAward(TaskName task)
    {
        // The dialog is posted only when goal minus progress is at most 1: with goal 5, progress 4
        // gives 1 and shows the award, while progress 3 gives 2 and only calls UpdateTask.
        if (Globals.Me.sysTaskHelper.TaskGoal(task) - Globals.Me.Tasks[(int)task] <= 1)
        {
            MessageQueue.Message msg = new MessageQueue.Message();
            msg.message = MessageQueue.MessageType.WM_SHOW_TASKAWARD;
            msg.wparam = task;
            MsgQueue.PostMessage(msg);
        }
        else
        {
            Globals.Me.UpdateTask(task);
        }
    }

    /// <summary>
    /// awardType chooses the layout: "resource", "piece", "card" or "money"; any other value shows only
    /// the congratulation text.
    /// </summary>
    public static void ShowTBoxAward(string awardType, string val)
    {
        MessageQueue.Message msg = new MessageQueue.Message();
        msg.message = MessageQueue.MessageType.WM_SHOW_TBOXAWARD;
        msg.wparam = awardType;
        msg.lparam = val;
        MsgQueue.PostMessage(msg);
    }

    static Dictionary<string, int> ak;

}
