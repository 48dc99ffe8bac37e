using UnityEngine;


namespace VRSketch4
{
    /* Base of everything that an OverlayList shows for a frame: pointers, lines and meshes,
     * text hints, the tools of the toolbox, ...  The prefab of each kind has its own
     * 'overlay_id' (set in the prefab, unique: SerializeVRTools.RegisterPrefabOverlay checks
     * it), which is how the overlay is named when it is sent to the other players:
     * SerializeOverlayWithId() writes the id and then SerializeOverlay(); on the other side
     * the prefab with that id is instantiated in a list of ghosts and DeserializeOverlay()
     * reads back the same values in the same order.
     */
    public class Overlay : MonoBehaviour
    {
        public int overlay_id;

        /* kept visible by OverlayList.Done() until OverlayList.UnfreezeOverlay() */
        internal bool overlay_frozen;

        /* shown as going away (blinks in the "removal" colour after an accept) */
        internal bool overlay_for_removal;


        /* called once on every new instance made by OverlayList from the prefab */
        internal virtual void InitResources()
        {
        }

        /* called before the instance is destroyed */
        internal virtual void FreeResources()
        {
        }

        /* After an accept (ExecuteOp), the overlays of the tool are copied into 'ovlist' and
         * blink until the desktop answers.  By default an overlay leaves no copy: pointers,
         * hints and the like just disappear.
         */
        internal virtual void DuplicateToBlinkAfterAccept(OverlayList ovlist, ExecuteOp execute_op)
        {
        }

        internal void SerializeOverlayWithId(ISerialization ser)
        {
            ser.Add((float)overlay_id);
            SerializeOverlay(ser);
        }

        internal virtual void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(this.transform, ser);
        }

        /* 'scale' is the prefab's localScale, adjusted for the scale of the other player's model */
        internal virtual void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            this.transform.localPosition = deser.NextVector3();
            this.transform.localRotation = deser.NextQuaternion();
            this.transform.localScale = scale;
        }

        /* The position and rotation of 't' in the model's coordinates, which is where the
         * ghosts of the other players are placed (their lists are below our model). */
        protected static void SerializeOverlayAt(Transform t, ISerialization ser)
        {
            Transform model_tr = SceneLoader.Get<Model>().transform;
            ser.Add(model_tr.InverseTransformPoint(t.position));
            ser.Add(Quaternion.Inverse(model_tr.rotation) * t.rotation);
        }
    }
}
