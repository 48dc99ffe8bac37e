using UnityEngine;


namespace VRSketch4
{
    /* The base the model stands on: while a model is loading (from Model.SetupEmptyModel until
     * NetworkConn sees it complete) IsLoadingModel() is true, and when the model got its
     * original size the base is put under it, as large as its footprint.
     */
    public class CreateBase : MonoBehaviour
    {
        public GameObject baseObject;       // optional: a unit square plate, scaled under the model

        bool loading_model;
        bool new_scale;

        public void StartLoadingModel(GameObject[] large_sketches)
        {
            loading_model = true;
            new_scale = large_sketches != null;     // the model gets a new scale: a new base
            if (new_scale && baseObject != null)
                baseObject.SetActive(false);
        }

        /* 'origin' and 'size' in the model's coordinates */
        public void GotOriginalScale(Vector3 origin, Vector3 size)
        {
            if (!new_scale || baseObject == null)
                return;
            Transform model_tr = SceneLoader.Get<Model>().transform;
            Vector3 world_size = model_tr.TransformVector(size);
            var tr = baseObject.transform;
            tr.position = model_tr.TransformPoint(origin);
            tr.localScale = new Vector3(Mathf.Abs(world_size.x), tr.localScale.y, Mathf.Abs(world_size.z));
            baseObject.SetActive(true);
        }

        public bool IsLoadingModel()
        {
            return loading_model;
        }

        public void DoneLoadingModel()
        {
            loading_model = false;
        }
    }
}
