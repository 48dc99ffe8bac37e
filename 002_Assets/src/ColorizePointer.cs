/*
 * Switches every renderer material under a GameObject to a grayed copy, or back again. Two static
 * dictionaries map each original to its copy and each copy to its original. A copy is made once
 * per original and then reused by later calls and by every object that shares that material.
 * Because both directions are recorded, graying an object that is already gray, or restoring one
 * that is normal, leaves its materials as they are.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {


    public static class ColorizePointer {

        static Dictionary<Material, Material> normal2grayed = new Dictionary<Material, Material>();
        static Dictionary<Material, Material> grayed2normal = new Dictionary<Material, Material>();

        public static void SetGrayedOutMaterials(GameObject go, bool grayed) {
            if (grayed)
                GrayOutMaterials(go);
            else
                ReverseGrayOutMaterials(go);
        }

        static void GrayOutMaterials(GameObject go) {
            foreach (Renderer g in go.GetComponentsInChildren<Renderer>()) {
                Material[] mm = g.sharedMaterials;
                for (int j = 0; j < mm.Length; ++j) {

                    Material m = mm[j];
                    Material mg;
                    if (normal2grayed.TryGetValue(m, out mg)) {
                        /* ok, found a grayed out version of a material.
                         */
                    }
                    else {
                        /* not found.  Do it now, unless this is a grayed-out material already */
                        if (grayed2normal.ContainsKey(m))   // already grayed-out; don't change anything
                            continue;

                        mg = new Material(m);
                        mg.name = mg.name + " (GrayedOut)";

                        if (m.HasProperty("_Color"))
                            mg.color = Color.Lerp(m.color, Color.gray, 0.8f);

                        normal2grayed[m] = mg;
                        grayed2normal[mg] = m;
                    }
                    mm[j] = mg;
                }
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back.
                g.sharedMaterials = mm;
            }
        }

        static void ReverseGrayOutMaterials(GameObject go) {
            foreach (Renderer g in go.GetComponentsInChildren<Renderer>()) {
                Material[] mm = g.sharedMaterials;
                for (int j = 0; j < mm.Length; ++j) {
                    Material mn;
                    // Materials with no entry here, including originals, are left unchanged.
                    if (grayed2normal.TryGetValue(mm[j], out mn))
                        mm[j] = mn;
                }
                g.sharedMaterials = mm;
            }
        }
    }
}
