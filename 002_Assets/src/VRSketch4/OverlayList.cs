/*
 * Keeps a pool of Overlay objects under one parent transform and reuses them across redraw passes.
 * A pass is Start, then one NextOverlay per overlay to show, then Done. During a pass current is
 * the next slot index; outside one it is -1. n_actives counts the slots left active by the last
 * Done. Slots are matched by position, so a prefab with a different overlay_id at the same slot
 * forces a replacement. Frozen overlays keep their slot and are skipped by later passes until
 * UnfreezeOverlay.
 */
using System.Collections.Generic;
using UnityEngine;


/*
 * Implementation of a list of overlays that uses two simple rules:
 *
 * - If the request follows the same ordering as the previous one, then reuse
 *   the same GOs as last time.  Otherwise, destroy and recreate GOs as needed.
 *
 * - At Done(), newly used objects are activated, and the objects that were
 *   active last time but are not used any more are hidden, unless frozen.
 */
namespace VRSketch4 {
    public class OverlayList {
        Transform parent;
        List<Overlay> list;
        /// <summary>
        /// current is -1 outside a pass, and Done and NextOverlay assert that Start ran first.
        /// </summary>
        int current = -1, n_actives;
        Dictionary<int, int> frozen_overlays;

        public OverlayList(string name, Transform parent = null) {
            Model model = SceneLoader.Get<Model>();
            this.parent = model.NewGameObjStructure(name, parent).transform;
            this.list = new List<Overlay>();
        }

        public void Destroy() {
            foreach (Overlay ov in list)
                ov.FreeResources();
            parent.gameObject.DestroyGameObjectImmediate();
        }

        public void SetTransformScale(float scale) {
            parent.localScale = new Vector3(scale, scale, scale);
        }

        public void Start() {
            current = 0;
        }

        public void Done() {
            Debug.Assert(current >= 0);
            // Slots used this pass beyond the old active count are switched on; old active slots
            // not reached this time are hidden unless frozen.
            for (int i = n_actives; i < current; i++)
                list[i].gameObject.SetActive(true);
            for (int i = current; i < n_actives; i++)
                if (!list[i].overlay_frozen)
                    list[i].gameObject.SetActive(false);
            n_actives = current;
            current = -1;
        }

        Overlay _NextOverlay(Overlay prefab) {
            Debug.Assert(current >= 0);
            while (true) {
                int cur = current++;
                Overlay ov;
                if (cur == list.Count) {
                    ov = MonoBehaviour.Instantiate(prefab, parent);
                    ov.InitResources();
                    // A new slot below n_actives starts active because it takes the place of a
                    // visible one; beyond that it stays hidden until Done.
                    ov.gameObject.SetActive(cur < n_actives);
                    list.Add(ov);
                }
                else {
                    ov = list[cur];
                    // Frozen slots are passed over, so the caller gets the next unfrozen slot.
                    if (ov.overlay_frozen)
                        continue;
                    if (ov.overlay_id != prefab.overlay_id) {
                        Overlay old_ov = ov;
                        ov = MonoBehaviour.Instantiate(prefab, parent);
                        ov.InitResources();
                        ov.gameObject.SetActive(cur < n_actives);
                        list[cur] = ov;
                        if (old_ov != null) {
                            old_ov.FreeResources();
                            old_ov.gameObject.DestroyGameObjectImmediate();
                        }
                    }
                }
                return ov;
            }
        }

        public OV NextOverlay<OV>(OV prefab) where OV : Overlay {
            return _NextOverlay(prefab) as OV;
        }

        public void FreezeMostRecentOverlay(Overlay ov, int numeric_tag) {
            if (frozen_overlays == null)
                frozen_overlays = new Dictionary<int, int>();
            // Only the overlay just returned by NextOverlay can be frozen; the tag records its
            // slot index.
            Debug.Assert(ov == list[current - 1]);
            ov.overlay_frozen = true;
            frozen_overlays[numeric_tag] = current - 1;
        }

        public void UnfreezeOverlay(int numeric_tag) {
            // Must run right after Start, before any NextOverlay; a slot outside the last active
            // range is hidden at once, since the previous Done did not count it as active.
            Debug.Assert(current == 0);
            int pos = frozen_overlays[numeric_tag];
            frozen_overlays.Remove(numeric_tag);
            Overlay ov = list[pos];
            Debug.Assert(ov.overlay_frozen);
            ov.overlay_frozen = false;
            if (pos >= n_actives)
                ov.gameObject.SetActive(false);
        }

        public void SerializeOverlays(ISerialization ser) {
            // Includes frozen overlays that fall within the active range.
            for (int i = 0; i < n_actives; i++)
                list[i].SerializeOverlayWithId(ser);
        }

        public IEnumerable<Overlay> EnumCurrentOverlays() {
            for (int i = 0; i < current; i++)
                if (!list[i].overlay_frozen)
                    yield return list[i];
        }

        /// <summary>
        /// Rewinds the pass so the following Done hides every unfrozen overlay from the last pass.
        /// </summary>
        public void CancelCurrentOverlays() {
            if (current >= 0)
                current = 0;
        }

        public IEnumerable<Overlay> EnumActiveOverlays() {
            for (int i = 0; i < n_actives; i++)
                yield return list[i];
        }

        public GameObject GetParent() {
            return parent.gameObject;
        }
    }
}
