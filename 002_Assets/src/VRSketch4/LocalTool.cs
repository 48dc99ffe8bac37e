/*
 * Picks the tool that a hand controller is pointing into. FromController gathers the non-trigger
 * colliders on layer 0 within 0.035 of the controller and keeps those that carry a LocalTool. It
 * returns the one with the highest priority that also accepts the controller. FetchLocalToolBase
 * then resolves that LocalTool to the ToolBase found on it or its parents, and caches it after the
 * first lookup.
 */
using UnityEngine;
using VRSketch4.AffineSpace;
using VRSketch4.Dialog;


namespace VRSketch4 {
    public class LocalTool : MonoBehaviour {

        public float localToolPriority;

        const int default_layer_mask = 1 << 0;
        ToolBase local_tool;

        public virtual ToolBase FetchLocalToolBase(BaroqueUI.Controller ctrl) {
            if (local_tool == null) {
                local_tool = GetComponentInParent<ToolBase>();
                Debug.Assert(local_tool != null, "no ToolBase from LocalTool in " + gameObject.name);
            }
            return local_tool;
        }

        static Collider[] FindColliders(BaroqueUI.Controller ctrl) {
            return FindColliders(ctrl.position);
        }

        public static Collider[] FindColliders(Vector3 position) {
            return Physics.OverlapSphere(position, 0.035f, default_layer_mask, QueryTriggerInteraction.Ignore);
        }

        public static bool CtrlIsOver(BaroqueUI.Controller ctrl, PopupDialogCanvas pdc) {
            foreach (Collider obj in FindColliders(ctrl))
                if (obj.GetComponentInParent<PopupDialogCanvas>() == pdc)
                    return true;
            return false;
        }

        public static LocalTool FromController(BaroqueUI.Controller ctrl) {
            LocalTool result = null;
            Collider[] colliders = FindColliders(ctrl);
            if (colliders.Length > 0) {
                float best_priority = float.NegativeInfinity;
                foreach (Collider col in colliders) {
                    // GetComponent looks only on the collider's own object, so a LocalTool sitting
                    // on a parent is not found here.
                    LocalTool ltool = col.GetComponent<LocalTool>();
                    if (ltool != null) {
                        float cur_priority = ltool.GetLocalToolPriority(ctrl.position);
                        // Strict > keeps the first collider on ties, and AcceptController is asked
                        // only once a LocalTool already beats the current best.
                        if (cur_priority > best_priority && ltool.AcceptController(ctrl)) {
                            best_priority = cur_priority;
                            result = ltool;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Priority grows with how far the controller sits along this transform's forward axis:
        /// with localToolPriority 1 and the controller 0.02 ahead the result is 1.02, and 0.02
        /// behind gives 0.98.
        /// </summary>
        float GetLocalToolPriority(Vector3 ctrl_pos) {
            return localToolPriority + Vector3.Dot(ctrl_pos - transform.position, transform.forward);
        }

        protected virtual bool AcceptController(BaroqueUI.Controller ctrl) {
            return true;
        }
    }
}
