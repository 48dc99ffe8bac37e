/*
 * Sends a list of edit messages over the network connection. While the result is pending, it shows
 * the current tool overlays, and optionally the selected ones, as blinking copies. Each call
 * creates one ExecuteOp with a new, increasing id on the overlay list's parent and appends a
 * KFeedback message that carries that id. RemoveBlinkingGameObjects destroys the ExecuteOps found
 * on the model's children whose id is at most the one given, and hides the wait animation when
 * none are left. Blink materials are copies owned by each ExecuteOp, and Update animates their
 * alpha.
 */
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4 {


    public class ExecuteOp : MonoBehaviour {

        /// <summary>
        /// The four slots use bit 0 for filled (triangle or quad) versus line topology and bit 1
        /// for removal; GetBlinkMat creates each one on first use.
        /// </summary>
        Material[] blink_mats = new Material[4];

        OverlayList ovs_blinks;
        Color? use_color;
        Timed.Time time_origin;

        int id;
        static int _last_id = 0;


        public static bool CanExecuteOperations() {
            return SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
        }

        /// <summary>
        /// Returns true when the caller must stop. With no Model yet it returns true without
        /// showing any text.
        /// </summary>
        public static bool ReportIfWeCannotExecuteOperations() {

            if (SceneLoader.Get<Model>() == null) {
                /* This is a special case for the startup only.  Should not be visible
                 * to the user afterwards.
                 */
                return true;
            }

            if (!CanExecuteOperations()) {
                string text;
                text = "No\nEdits";

                SceneLoader.Get<TextOnController>().SetText(
                    TextOnController.Usage.Temporary, text, null, 5);
                return true;
            }

            return false;
        }

        public enum BlinkSelected {
            Ignore,
            Blink,
            ForRemoval,
        }

        public static void ExecuteOperations(
            List<object> descriptions,
            BlinkSelected blink_selected = BlinkSelected.Ignore,
            Color? use_color = null) {

            /* 'blink_selected':  Ignore, Blink, or ForRemoval */

            if (ReportIfWeCannotExecuteOperations())
                return;

            OverlayList orig_overlays;
            // When the batch ends with KApplyGeometry and something is selected, messages that
            // re-pick the current selection and save it are put in front, so they are sent before
            // the rest.
            if (descriptions.Last() is KApplyGeometry) {
                var selection = SceneLoader.Get<Selection>();
                if (selection.HasSelection())
                    descriptions.InsertRange(0, SaveOldSelectionOps(selection));
            }

            orig_overlays = new OverlayList("Wait");

            /* ExecuteOp for blinking; group stuff by message */
            var exop = orig_overlays.GetParent().AddComponent<ExecuteOp>();
            exop.ovs_blinks = orig_overlays;
            exop.use_color = use_color;
            exop.id = ++_last_id;

            // KFeedback is appended last, after any prepended selection messages, so its id marks
            // the end of this batch.
            descriptions.Add(new KFeedback() { id = exop.id });
            bool result = SceneLoader.Get<NetworkConn>().ExecuteOperations(descriptions, report_errors: true);

            // The wait animation starts only when sending succeeds, but the blinking copies are
            // built in either case.
            if (result)
                SceneLoader.Get<WaitAnimation>().StartWaitAnimation(true);
            orig_overlays.Start();

            // Current overlays are copied into the blink list first and only then cancelled.
            if (ToolBase.GetOverlays() != null) {
                foreach (var ov in ToolBase.GetOverlays().EnumCurrentOverlays())
                    ov.DuplicateToBlinkAfterAccept(orig_overlays, exop);
                ToolBase.GetOverlays().CancelCurrentOverlays();
            }

            if (blink_selected != BlinkSelected.Ignore && ToolBase.GetSelectionOverlays() != null) {
                foreach (Overlay ov in ToolBase.GetSelectionOverlays().EnumActiveOverlays()) {
                    ov.overlay_for_removal = (blink_selected == BlinkSelected.ForRemoval);
                    ov.DuplicateToBlinkAfterAccept(orig_overlays, exop);
                }
            }
            orig_overlays.Done();
            // Sets the starting alpha: sin(0)=0, so the even slots get 0.55 and the odd slots 0.4
            // (or 0.75 with use_color).
            exop.UpdateBlink(0);
        }

        static List<object> SaveOldSelectionOps(Selection selection) {
            var dd = new List<object>();
            foreach (var ss in selection.currently_selected)
                T_Select.AddPickMsg(dd, ss, add: false);
            dd.Add(new KSimpleCommand("edit_save_old_selection"));
            return dd;
        }

        public static void RemoveBlinkingGameObjects(int remove_id) {
            Model model = SceneLoader.Get<Model>();
            bool found = false;
            for (int i = model.transform.childCount - 1; i >= 0; i--) {
                Transform child = model.transform.GetChild(i);
                ExecuteOp exop = child.GetComponent<ExecuteOp>();

                if (exop != null) {
                    // For example, remove_id 3 destroys ops 1–3; op 4 survives and keeps the wait
                    // animation visible. A remove_id of 0 destroys every op.
                    if (exop.id <= remove_id || remove_id == 0)     // 0 = remove all
                        exop.Destroy();
                    else
                        found = true;
                }
            }
            if (!found)
                SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
        }

        /// <summary>
        /// For example, Triangles with for_removal gives 1+2 = slot 3, and Lines without it gives
        /// slot 0.
        /// </summary>
        internal Material GetBlinkMat(MeshTopology topology, bool for_removal = false) {
            int i =
                (topology == MeshTopology.Triangles || topology == MeshTopology.Quads) ? 1 : 0;
            if (for_removal)  i += 2;

            if (blink_mats[i] == null)
                blink_mats[i] = new Material(SceneLoader.Get<Selection>().blinkMaterials[i]);
            return blink_mats[i];
        }

        void Update() {
            // A zero time_origin means it is not set yet; the first Update sets it 0.012 s in the
            // past, so the first t is 0.012.
            if (time_origin.seconds == 0)
                time_origin = BaroqueUI.Timed.time - 0.012f;
            UpdateBlink(BaroqueUI.Timed.time - time_origin);
        }

        void UpdateBlink(float t) {
            // sin(5t) repeats about every 1.26 s. Alpha swings between 0.15 and 0.95 on even
            // slots, 0.1 and 0.7 on odd slots, and 0.55 and 0.95 for use_color.
            float f = Mathf.Sin(t * 5);
            for (int i = 0; i < 4; i++)
                if (blink_mats[i] != null) {
                    Color c;

                    if (use_color != null && i == 1) {
                        c = (Color)use_color;
                        c.a = f * 0.2f + 0.75f;
                    }
                    else {
                        c = blink_mats[i].color;
                        if ((i & 1) == 0)
                            c.a = f * 0.4f + 0.55f;
                        else
                            c.a = f * 0.3f + 0.4f;
                    }
                    blink_mats[i].color = c;
                }
        }

        /// <summary>
        /// Frees the blink overlay list and every blink material copy this op created.
        /// </summary>
        void Destroy() {
            ovs_blinks.Destroy();
            foreach (Material mat in blink_mats) {
                if (mat) mat.DestroyMaterial();
            }
        }


        /// <summary>
        /// Serialized with cmd "feedback" and the id of the op that sent the batch.
        /// </summary>
        [System.Serializable]
        public class KFeedback : IKMessageNotFollowedByFeedbackFlush {
            public int id;
            public string cmd = "feedback";
        }
    }
}
