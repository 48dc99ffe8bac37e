/*
 * Builds a popup menu's buttons in code. ShowPopup opens the prefab through PopupDialogsContainer
 * as a temporary dialog and hands the items to Fill. Fill stacks rows downward from y = 0, placing
 * one button per column or one separator per separator item. It then sizes the canvas to the total
 * height and shifts every child up by half of it, so the stack is centred. It also picks the
 * dialog's initial selection, and each enabled button goes through Click, which closes the dialog
 * before running the item's action.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    /* A popup menu (ToolSelectionUI.popupMenuPrefab): one button per PopupMenuItem, named by its text, one per
     * column for items with columns, a line for separators; items without action are greyed out.  It is a
     * temporary dialog: clicking an item closes it then runs the item's action; the menu button, or using any
     * tool, closes it too. */
    public class PopupMenu : MonoBehaviour
    {
        public Button itemPrefab;               /* a button with a Text child (and optionally an Image child for the sprite) */
        public RectTransform separatorPrefab;
        public float itemHeight = 40f, separatorHeight = 12f, width = 360f, columnGap = 8f;

        /* Shows 'items' at 'ctrl', or in front of 'in_front_of' (a dialog's page).  selected_index: the item
         * selected first; from_dialog: opened from a dialog rather than from the controller's menu button. */
        public static PopupMenu ShowPopup(Controller ctrl, List<PopupMenuItem> items, int selected_index = 0,
                                          bool from_dialog = false, Transform in_front_of = null)
        {
            var prefab = SceneLoader.Get<ToolSelectionUI>().popupMenuPrefab;
            // in_front_of is passed on only when from_dialog is true; otherwise null is passed.
            var menu = PopupDialogsContainer.OpenFromPrefab(prefab.gameObject, ctrl, 0f,
                           from_dialog ? in_front_of : null, temporary: true).GetComponent<PopupMenu>();
            menu.Fill(items, selected_index);
            return menu;
        }

        void Fill(List<PopupMenuItem> items, int selected_index)
        {
            var pdc = GetComponentInChildren<PopupDialogCanvas>(true);
            var parent = (RectTransform)pdc.transform;
            float y = 0f;
            Selectable first = null;
            for (int i = 0; i < items.Count; i++)
            {
                PopupMenuItem item = items[i];
                // An item counts as a separator only if it has the separator's text and no action.
                if (item.text == PopupMenuItem.separator.text && item.on_click == null)
                {
                    var sep = Instantiate(separatorPrefab, parent);
                    sep.gameObject.name = "-";
                    sep.localPosition = new Vector3(0f, -y - separatorHeight * 0.5f, 0f);
                    y += separatorHeight;
                    continue;
                }
                string[] columns = item.text.Split(PopupMenuItem.linesep);
                // Columns share the width minus the gaps: 3 columns at width 360 with gap 8 get
                // (360 - 16) / 3 ≈ 114.7 each.
                float colwidth = (width - (columns.Length - 1) * columnGap) / columns.Length;
                for (int c = 0; c < columns.Length; c++)
                {
                    Button btn = Instantiate(itemPrefab, parent);
                    // A '/' in the text becomes '_' in the object name, since Transform.Find
                    // treats '/' as a path separator.
                    btn.gameObject.name = columns[c].Replace('/', '_');
                    var rtr = (RectTransform)btn.transform;
                    rtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, colwidth);
                    rtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, itemHeight);
                    // x starts at the left edge, -width / 2; the first of those 3 columns is
                    // centred at -180 + 57.3 ≈ -122.7.
                    rtr.localPosition = new Vector3(-width * 0.5f + c * (colwidth + columnGap) + colwidth * 0.5f,
                                                    -y - itemHeight * 0.5f, 0f);
                    btn.GetComponentInChildren<Text>(true).text = Label(item, columns[c]);
                    SetSprite(btn, item, c);
                    if (item.hint != null)
                        btn.gameObject.AddComponent<HintInPopupDialog>().hint = item.hint;

                    // A fresh copy is made per iteration because the lambda below would otherwise
                    // capture the loop variable c, which ends at columns.Length.
                    int column = c;
                    UnityAction action = null;
                    // A plain UnityAction runs as it is, and a UnityAction<int> receives the
                    // clicked column. Any other on_click leaves the button disabled.
                    if (item.on_click is UnityAction a)
                        action = a;
                    else if (item.on_click is UnityAction<int> ac)
                        action = () => ac(column);
                    btn.interactable = action != null;
                    if (action != null)
                        btn.onClick.AddListener(() => Click(action));
                    // The initial selection is the first enabled button at or after
                    // selected_index; if there is none, nothing is selected.
                    if (i >= selected_index && first == null && action != null)
                        first = btn;
                }
                y += itemHeight;
            }
            parent.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            parent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y);
            foreach (Transform child in parent)
                child.localPosition += new Vector3(0f, y * 0.5f, 0f);
            pdc.initialSelection = first;
        }

        static string Label(PopupMenuItem item, string text)
        {
            switch (item.checkbox)
            {
                case PopupMenuItem.ECheckbox.Checked: text = "☑ " + text; break;
                case PopupMenuItem.ECheckbox.NotChecked: text = "☐ " + text; break;
                case PopupMenuItem.ECheckbox.Bullet: text = "• " + text; break;
            }
            if (item.unicode_icon != null)
                text = item.unicode_icon + " " + text;
            return text;
        }

        static void SetSprite(Button btn, PopupMenuItem item, int column)
        {
            Image icon = null;
            foreach (var img in btn.GetComponentsInChildren<Image>(true))
                if (img.gameObject != btn.gameObject)
                    icon = img;
            if (icon == null)
                return;
            Sprite sprite = item.sprite != null && item.sprite.Length > 0 ?
                            item.sprite[Mathf.Min(column, item.sprite.Length - 1)] : null;
            icon.sprite = sprite;
            // The tint applies only to items with an action, and only when sprite_active_color
            // isn't clear.
            if (item.sprite_active_color != Color.clear && item.on_click != null)
                icon.color = item.sprite_active_color;
            icon.gameObject.SetActive(sprite != null);
        }

        void Click(UnityAction action)
        {
            // Closing first means the action runs after this menu's dialog has been closed.
            GetComponent<PopupDialog>().DoCloseDialog();
            action();
        }
    }
}
