using UnityEngine;
using Sydano.Common;
using Sydano.Common.Client;

/// <summary>
/// The new player's guide. It asks the player to accept the current system task (the map takes no
/// input until then), and DrawTaskFinger points at the control the current task needs next. One
/// finger at a time: the first one drawn takes Globals.fingerCode, and a click on any XGUI button
/// frees it for the next.
/// </summary>
public class NewerWizard : MonoBehaviour
{
    private const int offset = 10;
    private static bool bFingerDrawn;

    void Update()
    {
        // A finger whose control was not drawn in the last frame frees the pointer.
        if (!bFingerDrawn)
        {
            Globals.fingerCode = TaskTipFinger.END;
        }
        bFingerDrawn = false;
    }

    void OnGUI()
    {
        if (Globals.Me == null || Globals.Me.sysTaskHelper == null || MessageBox.isShown())
        {
            return;
        }
        TaskName task = Globals.Me.CurrentTask;
        if (task == TaskName.END || Globals.Me.IsTaskAccepted(task))
        {
            return;
        }
        GUI.Window(102, new Rect(0, 0, Screen.width, Screen.height), OnTaskWindow, string.Empty);
    }

    void OnTaskWindow(int id)
    {
        TaskName task = Globals.Me.CurrentTask;
        Rect rcMsgBox = new Rect((Screen.width - 350) / 2, (Screen.height - 220) / 2, 350, 220);
        Rect rcClient;
        XGUI.DialogResult result = XGUI.PopupWindow(rcMsgBox, "TaskDetail", false, out rcClient);
        Rect rcBrief = new Rect(offset, 0, rcClient.width - 2 * offset, 30);
        XGUI.Label(rcBrief, Globals.Me.sysTaskHelper.TaskBrief(task), TextAlignment.Left, Globals.MFont, Color.black);
        Rect rcDesc = new Rect(offset, rcBrief.height, rcBrief.width, rcClient.height - rcBrief.height - 40);
        XGUI.Label(rcDesc, Globals.Me.sysTaskHelper.TaskDesc(task), TextAnchor.UpperLeft, Globals.SFont, Color.black);
        Rect rcAccept = new Rect(rcClient.width * 0.3f, rcClient.height - 35, rcClient.width * 0.4f, 30);
        // Closing the window accepts the task as well: the map stays locked until it is accepted.
        if (XGUI.DefaultButton(rcAccept, Globals.locHelper.ToLoc("AcceptTask")) || result == XGUI.DialogResult.Cancel)
        {
            Globals.Me.AcceptTask(task);
        }
        XGUI.EndPopupWindow();
    }

    /// <summary>
    /// For fingers without a rect: map targets point at the first such object on the current
    /// block, confirm buttons at the OK button of the last confirm popup.
    /// </summary>
    public static void DrawTaskFinger(TaskName task, TaskTipFinger finger)
    {
        Rect rc = new Rect(0, 0, 0, 0);
        switch (finger)
        {
            case TaskTipFinger.CombatTargetMonster:
            case TaskTipFinger.GateRgn:
                if (Globals.mapAgent == null || Globals.mapAgent.CurrentMapBlock == null)
                {
                    return;
                }
                System.Type target = finger == TaskTipFinger.GateRgn ? typeof(Gate) : typeof(Monster);
                for (int x = 0; x < CommonGlobals.X_Desktop && rc.width == 0; x++)
                {
                    for (int y = 0; y < CommonGlobals.Y_Desktop && rc.width == 0; y++)
                    {
                        object cell = Globals.mapAgent.CurrentMapBlock.Matrix[x, y];
                        if (cell != null && cell.GetType() == target)
                        {
                            rc = MapBlock.GetMapCellRect(x, y);
                        }
                    }
                }
                break;

            case TaskTipFinger.QuickBuildConfirm:
            case TaskTipFinger.BuildCityBtn:
                rc = XGUI.LastOKButton;
                break;
        }
        if (rc.width == 0)
        {
            return;
        }
        // rc is in screen coordinates; the caller may be inside a group or a window.
        Vector2 origin = GUIUtility.GUIToScreenPoint(new Vector2(0, 0));
        DrawTaskFinger(task, finger, new Rect(rc.x - origin.x, rc.y - origin.y, rc.width, rc.height));
    }

    /// <summary>
    /// Draws the finger on rc when task is the current one, that finger has not been marked shown
    /// for it, and no other finger holds the pointer.
    /// </summary>
    public static void DrawTaskFinger(TaskName task, TaskTipFinger finger, Rect rc)
    {
        if (Globals.Me == null || Globals.Me.sysTaskHelper == null || task != Globals.Me.CurrentTask
            || Globals.Me.sysTaskHelper.IsTaskFingerShown(task, finger))
        {
            return;
        }
        if (Globals.fingerCode != TaskTipFinger.END && Globals.fingerCode != finger)
        {
            return;
        }
        Globals.fingerCode = finger;
        bFingerDrawn = true;
        if (Event.current.type == EventType.Repaint)
        {
            float size = System.Math.Min(rc.width, rc.height) * 0.8f;
            Texture img = (Texture)Globals.LoadResource("menus/finger");
            GUI.DrawTexture(new Rect(rc.x + rc.width * 0.5f, rc.y + rc.height * 0.5f, size, size), img);
        }
    }
}
