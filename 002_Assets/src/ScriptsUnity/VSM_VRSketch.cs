/*
 * Decides when and how the variance shadow map behind the sketch is rebuilt, and turns global
 * shadows on or off to match. Callers request work through RecomputeFull, RecomputeIncremental or
 * RecomputeIncrementalIfFar, which only set the shared recompute state. UpdateShadows then acts on
 * that state: a full rebuild runs in one call, while an incremental rebuild advances its
 * enumerator one step per call. Each rebuild captures the model transform relative to ORIGIN, and
 * MovedFar compares the current transform with that capture. A rendering shadow setting of zero
 * overrides everything and disables shadows.
 */
using System.Collections;
using UnityEngine;

namespace VRSketch4
{
    public class VSM_VRSketch : MonoBehaviour
    {
        private Vector3 model_center = Vector3.zero;
        private Quaternion model_orientation = Quaternion.identity;
        private float model_scale = 1.0f;

        static readonly Vector3 ORIGIN = new Vector3(0f, 1.5f, 0f);

        void CaptureModelCoordinates()
        {
            var model_object = SceneLoader.Get<Model>().transform;
            var sun_transform = SceneLoader.Get<Model>().sun_light_transform;

            // ORIGIN expressed in model-local space; TransformPoint in MovedFar maps it back, so
            // the distance shows how far the model has moved since the capture.
            model_center = model_object.InverseTransformPoint(ORIGIN);
            // The sun rotation relative to the model, so that multiplying it by a later model
            // rotation shows how far the sun direction has drifted.
            model_orientation = Quaternion.Inverse(model_object.rotation) * sun_transform.rotation;
            // Only the y scale is used; the reciprocal makes the product in MovedFar equal 1 while
            // the scale is unchanged, e.g. captured 2 gives 0.5, and a later 3.1 gives 1.55, which
            // counts as far.
            model_scale = 1f / model_object.localScale.y;
        }

        bool MovedFar()
        {
            var model_object = SceneLoader.Get<Model>().transform;
            var sun_transform = SceneLoader.Get<Model>().sun_light_transform;
            var c = model_object.TransformPoint(model_center);
            var o = model_object.rotation * model_orientation;
            var s = model_object.localScale.y * model_scale;

            // Far means drifting more than 1.5 units from ORIGIN, a scale ratio outside 2/3 to
            // 1.5, or more than 3.5 degrees of sun misalignment.
            return (Vector3.Distance(c, ORIGIN) > 1.5f ||
                    s > 1.5f ||
                    s < .6666667f ||
                    Quaternion.Angle(o, sun_transform.rotation) > 3.5f
                   );
        }


        void Start()
        {
            // Must run before UpdateShadows, which uses shadowvsm in every branch.
            shadowvsm = GetComponentInChildren<ShadowVSM>();
        }

        bool ShadowsAreEnabled {
            get { return VRSketch4.Dialog.SettingsRendering.ShadowsPercentageSetting > 0; }
        }
        void EnableShadows() {
            // The setting is a percentage, e.g. 50 becomes 0.5.
            HugeSketch.SetGlobalShadows(VRSketch4.Dialog.SettingsRendering.ShadowsPercentageSetting / 100f);
        }
        void DisableShadows()
        {
            HugeSketch.SetGlobalShadows(0f);
            shadowvsm.DestroyInternals();
        }

        /// <summary>
        /// IncrInvalid means a new incremental request arrived while one was running, so another
        /// pass must follow it.
        /// </summary>
        enum Recompute
        {
            No,
            Incr,
            IncrInvalid,
            Full,
        }
        private ShadowVSM shadowvsm;
        private Recompute recompute = Recompute.Full;
        private IEnumerator _recomputer = null;

        public void UpdateShadows(HugeSketch huge_sketch)
        {
            if (!ShadowsAreEnabled)
                DisableShadows();
            else
            {
                switch (recompute)
                {
                    case Recompute.Full:
                        // Cleared before the rebuild runs, so a failed full rebuild leaves shadows
                        // disabled and is not retried until it is requested again.
                        recompute = Recompute.No;
                        if (shadowvsm.UpdateShadowsFull(GetShadowParameters(huge_sketch)))
                            EnableShadows();
                        else
                            DisableShadows();
                        break;
                    case Recompute.Incr:
                    case Recompute.IncrInvalid:
                        if (_recomputer == null)
                        {
                            // Resetting to Incr here lets a request that arrives while this
                            // enumerator is running mark the state IncrInvalid.
                            recompute = Recompute.Incr;
                            _recomputer = shadowvsm.UpdateShadowsIncrementalCascade(
                                GetShadowParameters(huge_sketch));
                        }
                        if (!_recomputer.MoveNext())
                        {
                            _recomputer = null;
                            EnableShadows();

                            // With IncrInvalid still set, the next call starts a fresh enumerator
                            // that uses freshly captured parameters.
                            if (recompute == Recompute.Incr)  // fully done
                                recompute = Recompute.No;
                        }
                        break;
                }
            }
        }

        // for sketch_recompute_vsm, called externally
        public void RecomputeFull()
        {
            recompute = Recompute.Full;
        }

        // for sketch_recompute_vsm, called externally, maybe often
        // and if too incremental it won't have finished at all, then the "Recompute.IncrInvalid"
        public void RecomputeIncremental()
        {
            // A pending Full request is never downgraded to an incremental one.
            if (recompute == Recompute.No || recompute == Recompute.Incr)
                recompute = Recompute.IncrInvalid;
        }
        public void RecomputeIncrementalIfFar()
        {
            if (MovedFar())
                RecomputeIncremental();
        }


        ShadowVSM.ShadowParameters GetShadowParameters(HugeSketch huge_sketch)
        {
            var buffer = huge_sketch.BuildShadowCommandBuffer();
            // Capturing here makes MovedFar measure drift from the start of the latest rebuild.
            CaptureModelCoordinates();
            return new ShadowVSM.ShadowParameters
            {
                position = model_center,
                rotation = model_orientation,
                scale = model_scale,
                depthCommandBuffer = buffer
            };
        }
    }
}
