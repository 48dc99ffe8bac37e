using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    /* The scene object that opens the popup dialogs: one prefab per dialog type (its root holds the dialog's own
     * component, e.g. SettingsDialog, and a child PopupDialogCanvas with the controls); at most one dialog of each
     * type is open.  Open dialogs are children of this object. */
    public class PopupDialogsContainer : MonoBehaviour
    {
        public GameObject[] dialogPrefabs;
        public RectTransform bullePrefab;           /* the hint bubble of HintInPopupDialog */

        public float distanceFromHead = 0.55f;      /* a new dialog opens this far from the head, towards the controller */
        public float distanceInFront = 0.02f;       /* ...or this far in front of 'in_front_of' */
        public float transparentAlpha = 0.25f;

        static readonly List<PopupDialog> open_dialogs = new List<PopupDialog>();

        GameObject FindPrefab<T>() where T : MonoBehaviour
        {
            if (dialogPrefabs != null)
                foreach (var prefab in dialogPrefabs)
                    if (prefab != null && prefab.GetComponentInChildren<T>(true) != null)
                        return prefab;
            return null;
        }

        /* the open dialog of type T, or null */
        public static T GetDialog<T>() where T : MonoBehaviour
        {
            foreach (var pd in open_dialogs.ToArray())
            {
                if (pd == null)
                {
                    open_dialogs.Remove(pd);
                    continue;
                }
                var dlg = pd.GetComponentInChildren<T>(true);
                if (dlg != null)
                    return dlg;
            }
            return null;
        }

        /* Opens the dialog T (closing the one already open) in front of the user, near 'ctrl', or just in front of
         * 'in_front_of' if given.  windowWidth: extra distance (m) by which it comes closer to the user;
         * permanently: changes nothing here; modal: the tools wait while it is open (see PopupDialog);
         * onMenu: attached to the controller, following it. */
        public static T OpenDialog<T>(Controller ctrl, float windowWidth = 0f, Transform in_front_of = null,
                                      bool permanently = false, bool modal = false, bool onMenu = false)
            where T : MonoBehaviour
        {
            CloseDialog<T>();
            GameObject prefab = SceneLoader.Get<PopupDialogsContainer>().FindPrefab<T>();
            if (prefab == null)
            {
                Debug.LogError("PopupDialogsContainer: no dialog prefab with a " + typeof(T).Name);
                return null;
            }
            GameObject go = OpenFromPrefab(prefab, ctrl, windowWidth, in_front_of, modal, onMenu);
            return go.GetComponentInChildren<T>(true);
        }

        /* opens an instance of 'prefab' as a dialog (see OpenDialog); a temporary one is closed by
         * PopupDialog.CloseExistingTemporaryDialog */
        internal static GameObject OpenFromPrefab(GameObject prefab, Controller ctrl, float windowWidth = 0f,
                                                  Transform in_front_of = null, bool modal = false,
                                                  bool onMenu = false, bool temporary = false)
        {
            var container = SceneLoader.Get<PopupDialogsContainer>();
            GameObject go = Instantiate(prefab, container.transform);
            go.name = prefab.name;
            container.Place(go.transform, ctrl, windowWidth, in_front_of, onMenu);

            var pd = go.GetComponent<PopupDialog>();
            if (pd == null)
                pd = go.AddComponent<PopupDialog>();
            pd.Opened(modal, temporary);
            open_dialogs.Add(pd);
            if (ctrl != null)
                PopupDialogCanvas.most_recent_ctrl = ctrl;
            go.SetActive(true);
            return go;
        }

        void Place(Transform tr, Controller ctrl, float move_closer, Transform in_front_of, bool on_menu)
        {
            Transform head = Baroque.GetHeadTransform();
            Vector3 head_pos = head != null ? head.position : Vector3.zero;
            Vector3 pos;
            if (in_front_of != null)
            {
                Vector3 to_head = head_pos - in_front_of.position;
                pos = in_front_of.position + to_head.normalized * (distanceInFront + move_closer);
            }
            else
            {
                Vector3 dir = ctrl != null ? ctrl.position - head_pos : (head != null ? head.forward : Vector3.forward);
                dir.y = 0f;
                if (dir.sqrMagnitude < 1e-6f)
                    dir = Vector3.forward;
                pos = head_pos + dir.normalized * Mathf.Max(0.1f, distanceFromHead - move_closer);
                if (ctrl != null)
                    pos.y = ctrl.position.y;
            }
            Vector3 forward = pos - head_pos;
            forward.y = 0f;
            tr.SetPositionAndRotation(pos, forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : Quaternion.identity);
            if (on_menu && ctrl != null)
                tr.SetParent(ctrl.transform, true);
        }

        public static void CloseDialog<T>() where T : MonoBehaviour
        {
            var dlg = GetDialog<T>();
            if (dlg == null)
                return;
            var pd = dlg.GetComponentInParent<PopupDialog>();
            if (pd != null)
                pd.DoCloseDialog();
        }

        internal static void Forget(PopupDialog pd)
        {
            open_dialogs.Remove(pd);
        }

        /* While another tool is used, the dialog T is drawn see-through so that the model stays visible. */
        public static void ReplaceMaterialWithTransparent<T>(bool yes_or_no) where T : MonoBehaviour
        {
            var dlg = GetDialog<T>();
            if (dlg == null)
                return;
            float alpha = yes_or_no ? SceneLoader.Get<PopupDialogsContainer>().transparentAlpha : 1f;
            foreach (var graphic in dlg.GetComponentsInChildren<Graphic>(true))
                graphic.canvasRenderer.SetAlpha(alpha);
        }
    }
}
