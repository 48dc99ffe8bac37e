/*
 * Popup dialog for editing a text note's text. The static Start opens it at the note, stores the
 * display and may shift it sideways; Unity's Start then hides the note's mesh and fills the input
 * field. OK sends the text through T_Text.ChangeText and updates the mesh only on success. Every
 * exit path closes the dialog through a deferred event, and OnDestroy shows the mesh again.
 * TextNoteEditText makes the text box at least its minimum size plus margins.
 */
using System;
using VRSketch4.Dialog;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4
{

public class TextNoteEdit : MonoBehaviour
{
    public InputField inputField;
    public Transform articulation;

    private TextNoteDisplay dpy;


    void Start()
    {
        // dpy is set by the static Start right after the dialog opens; without it the dialog
        // closes at once.
        if (dpy != null)
        {
            dpy.GetComponent<MeshRenderer>().enabled = false;
            inputField.text = dpy.mesh.text;

            // Dialogs placed above 1.5 units of height tilt back by 90 degrees per unit. Example:
            // y=1.8 gives 27 degrees off the articulation's x angle, not below 0.
            var angle = (this.transform.position.y - 1.5f) * 90;
            if (angle > 0)
            {
                var rot = articulation.localRotation.eulerAngles;
                rot.x -= angle;
                if (rot.x < 0) rot.x = 0;
                articulation.localRotation = Quaternion.Euler(rot);
            }
        }
        else
            CloseDialog();
    }

    void OnDestroy()
    {
        if (dpy != null)
            dpy.GetComponent<MeshRenderer>().enabled = true;
    }

    public void OnPressedEnter(object arg)
    {
        int start, end;
        KeyboardVRInput.GetBounds(inputField, out start, out end);
        var t = inputField.text;
        // Enter with no selection, right after a newline, with only whitespace after it removes
        // that newline and confirms. Example: "abc\n" with the caret at 4 confirms "abc".
        if (start == end && end > 0 && t[end - 1] == '\n' && string.IsNullOrWhiteSpace(t.Substring(end)))
        {
            inputField.text = t.Substring(0, end - 1);
            ClickOK();
        }
        else
        {
            // Otherwise the selection is replaced by a newline and the caret is placed after it.
            t = t.Substring(0, start) + "\n" + t.Substring(end);
            inputField.text = t;
            start = end = start + 1;
            KeyboardVRInput.SetBounds(inputField, start, end);
        }
    }

    public void ClickOK()
    {
        // Trailing newlines are dropped before sending.
        string t = inputField.text.TrimEnd('\n');
        if (T_Text.ChangeText(dpy, t))
            dpy.mesh.text = t;
        CloseDialog();
    }

    public void ClickCancel()
    {
        CloseDialog();
    }

    public static void Start(Controller ctrl, TextNoteDisplay dpy)
    {
        /* this code assumes the DpyEdit is always visible in the
           shared dialog canvas */
        var dpyedit = PopupDialogsContainer.OpenDialog<TextNoteEdit>(ctrl);
        dpyedit.dpy = dpy;
        dpyedit.transform.SetPositionAndRotation(
                dpy.transform.position, dpy.transform.rotation);

        // Moves the dialog left by 0.001 times the larger of ten times the text width and the
        // minimum width. Example: a text width of 30 above the minimum gives a shift of 0.3.
        if (dpy.sideextra > 0)
        {
            float l = Mathf.Max(dpy.text_size.x * 10,
                    dpyedit.GetComponentInChildren<TextNoteEditText>().minimumSize.x);
            dpyedit.transform.position -= dpyedit.transform.right * (0.001f * l);
        }

        // Removes the loudspeaker pointer while editing a note that has no sound.
        if (!dpy.has_sound)
            dpy.ActivateLoudspeaker(false);
    }

    void CloseDialog()
    {
        // Closing is deferred through SceneLoader.OneShotEvent rather than done inside the current
        // callback.
        SceneLoader.OneShotEvent(PopupDialogsContainer.CloseDialog<TextNoteEdit>);
    }
}



public class TextNoteEditText : MonoBehaviour, UnityEngine.UI.ILayoutSelfController
{
    /* "self-fitting" betewen the assigned minimum/margins and 
       the preferred size of the text mesh */
    public Vector2 minimumSize;
    public Vector2 margins;

    public void ChangeText(string text)
    {
        if (string.IsNullOrEmpty(text))
            text = " ";  /* look space */
        GetComponent<Text>().text = text;
    }

    private void HandleSelfFittingAlongAxis(int axis)
    {
        var rt = (RectTransform)transform;
        Vector2 v = rt.sizeDelta;
        // Example: margin 20, preferred 150 and minimum 200 give 220 along that axis.
        v[axis] = margins[axis] + Mathf.Max(LayoutUtility.GetPreferredSize(rt, axis), minimumSize[axis]);
        rt.sizeDelta = v;
    }

    void UnityEngine.UI.ILayoutController.SetLayoutHorizontal()
    {
        this.HandleSelfFittingAlongAxis(0);
    }

    void UnityEngine.UI.ILayoutController.SetLayoutVertical()
    {
        this.HandleSelfFittingAlongAxis(1);
    }
}


}
