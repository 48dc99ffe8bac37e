using UnityEngine;


namespace VRSketch4
{
    /* The selected faces (Selection.SelectOnFace.FlashSelection), with the selected-face material. */
    public class O_InstancedSelFaces : O_InstancedFaces
    {
        protected override Material GetStandardMat(Color col)
        {
            return Selection.GetSelectedFaceMaterial(col);
        }
    }
}
