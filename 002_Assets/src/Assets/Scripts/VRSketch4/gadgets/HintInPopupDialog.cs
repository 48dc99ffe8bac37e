/*
 * Spawns a bubble from the container's bullePrefab as a child of this UI element, shows hint in
 * it, and notifies parent objects with a HintInPopupDialogShowing message.
 */
using UnityEngine;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    public class HintInPopupDialog : MonoBehaviour
    {
        [Multiline]
        public string hint;
        public HintInPopupDialog delegateTo;

        public GameObject CreateHint(Controller ctrl)
        {
            // Unity reports a destroyed object as false, so a call on one returns null instead of
            // failing.
            if (!this || !gameObject)   /* can be already destroyed object! */
                return null;

            RectTransform me = (RectTransform)transform;
            Vector3[] corners = new Vector3[4];
            me.GetLocalCorners(corners);

            var dialogs = SceneLoader.Get<PopupDialogsContainer>();
            RectTransform prefab = dialogs.bullePrefab;
            RectTransform bulle = Instantiate<RectTransform>(prefab, transform);
            // let's make us start at the mid-height, "in the air"
            bulle.localPosition = corners[0] * 0.55f + corners[1] * 0.45f;
            bulle.localRotation = Quaternion.identity;
            // Dividing by the parent's scale keeps the bubble at the same world size however this
            // element is scaled.
            bulle.localScale = (SCALE / transform.lossyScale.y) * Vector3.one;
            bulle.GetComponentInChildren<UnityEngine.UI.Text>().text = hint;

            me.SendMessageUpwards("HintInPopupDialogShowing", SendMessageOptions.DontRequireReceiver);
            return bulle.gameObject;
        }

        const float SCALE = 0.00024f;   /* 0.12f / 500; */
    }
}
