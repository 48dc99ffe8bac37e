/*
 * Places a cylinder overlay between two points by setting only its transform: the centre goes to
 * the midpoint, the mesh's Y axis is turned onto the segment, the Y scale is half the length
 * because the mesh is two units tall, and the X and Z scales give the thickness. After an accept,
 * the copy keeps the same transform and takes a blink material. For the other players, it sends
 * the model-space pose, its own local scale and its material colour, and rebuilds a material from
 * that colour when reading.
 */
using UnityEngine;


namespace VRSketch4
{
    /* A thick edge: the prefab is a cylinder mesh of height 2 along Y and diameter 1 (Unity's
     * cylinder), stretched between two points.
     */
    public class O_Cylinder : Overlay
    {
        MeshRenderer mesh_renderer;

        internal override void InitResources()
        {
            // The renderer is found only here, so SetMaterial and SerializeOverlay need
            // InitResources to have run first.
            mesh_renderer = GetComponentInChildren<MeshRenderer>();
            mesh_renderer.receiveShadows = false;
        }

        public void SetMaterial(Material mat)
        {
            mesh_renderer.sharedMaterial = mat;
        }

        /* 'thickness' is in metres, whatever the scale of the parent */
        public void SetPosition(Vector3 p1, Vector3 p2, float thickness)
        {
            AdjustCylinderTransform(this.transform, p1, p2, thickness);
        }

        public static void AdjustCylinderTransform(Transform tr, Vector3 p1, Vector3 p2, float thickness)
        {
            Vector3 d = p2 - p1;
            tr.localPosition = (p1 + p2) * 0.5f;
            // A zero-length segment has no direction for FromToRotation, so it keeps the identity
            // rotation and gets a Y scale of 0. For p1 = (0,0,0) and p2 = (0,2,0): position
            // (0,1,0), identity rotation, Y scale 1, so the 2-unit mesh spans the segment.
            tr.localRotation = d.sqrMagnitude > 0 ? Quaternion.FromToRotation(Vector3.up, d) : Quaternion.identity;
            float width = thickness;
            // Only the parent's Y scale is used. A parent at scale 0.5 with thickness 0.01 gives a
            // local width of 0.02.
            if (tr.parent != null)
                width /= tr.parent.lossyScale.y;
            tr.localScale = new Vector3(width, d.magnitude * 0.5f, width);
        }

        internal override void DuplicateToBlinkAfterAccept(OverlayList ovlist, ExecuteOp execute_op)
        {
            var copy = ovlist.NextOverlay(this);
            copy.transform.localPosition = this.transform.localPosition;
            copy.transform.localRotation = this.transform.localRotation;
            copy.transform.localScale = this.transform.localScale;
            // Triangles, because the cylinder is a solid mesh; the flag picks the removal colour.
            copy.SetMaterial(execute_op.GetBlinkMat(MeshTopology.Triangles, overlay_for_removal));
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            // The same order that DeserializeOverlay reads: model-space position, rotation, then
            // local scale and colour.
            SerializeOverlayAt(this.transform, ser);
            ser.Add(this.transform.localScale);
            ser.Add(mesh_renderer.sharedMaterial.color);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            this.transform.localPosition = deser.NextVector3();
            this.transform.localRotation = deser.NextQuaternion();
            // The scale comes from the stream, so the 'scale' argument is not used here.
            this.transform.localScale = deser.NextVector3();
            SetMaterial(Selection.GetMaterial(deser.NextColor()));
        }
    }
}
