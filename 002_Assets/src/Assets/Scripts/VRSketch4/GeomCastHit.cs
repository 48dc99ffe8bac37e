using System;
using UnityEngine;


namespace VRSketch4
{
    /* Where the teleport arc hits: point and normal in the model's coordinates, the time along the
     * arc, and the animated group or teleport icon that was hit, if any. */
    public struct GeomCastHit
    {
        public Vector3 w_point;
        public Vector3 w_normal;
        public float hit_time;
        public GroupGeometry anim_ggeom;
        public Teleporter.TeleportIcon icon;

        public void Model2GlobalCoords(Transform model_transform, out Vector3 point, out Vector3 normal)
        {
            point = model_transform.TransformPoint(w_point);
            normal = model_transform.TransformDirection(w_normal).normalized;
        }
    }
}
