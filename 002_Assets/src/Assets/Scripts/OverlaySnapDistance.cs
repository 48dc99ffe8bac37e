/*
 * Snap-distance sphere overlay, placed at a center and scaled from a radius.
 */
using UnityEngine;


namespace VRSketch4
{
    public class O_SnapDistance : O_PointerWithScale
    {
        const float MESH_BASE_SCALE = 2;

        public static void OverlaySnapDistance(OverlayList overlays, Vector3d center, double radius)
        {
            var sel = SceneLoader.Get<Selection>();
            // Example: a radius of 0.05 gives a uniform scale of 0.1.
            float scale = ((float)radius) * MESH_BASE_SCALE;
            var ol = overlays.NextOverlay<O_SnapDistance>(sel.snapDistancePrefab);
            ol.transform.localPosition = center;
            ol.transform.localScale = Vector3.one * scale;
        }
    }
}
