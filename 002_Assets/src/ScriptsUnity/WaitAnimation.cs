/*
 * While a wait is active, shows a fading, spinning indicator on each controller that is tracking,
 * and removes the indicators once the wait ends or a controller stops tracking. StartWaitAnimation
 * stamps the start time and activates the object so Update runs. HideWaitAnimation clears the
 * time, and the next Update deactivates the object and fires the stat event. Update uses mark and
 * sweep: it marks every live indicator for removal, unmarks those refreshed this frame, then
 * destroys the rest.
 */
using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    public class WaitAnimation : MonoBehaviour
    {
        public GameObject waitPrefab;

        public Timed.Time start_wait_animation = Timed.Time.Zero;

        class WaitModel
        {
            internal Transform tr;
            internal bool kill;
        }
        /// <summary>
        /// Per-controller entries reached through GetAdditionalData; Update scans all of them for
        /// indicators to destroy.
        /// </summary>
        WaitModel[] wait_models = new WaitModel[0];

        StatEvent wait_anim_stat_event;
        Material wait_material;

        public void StartWaitAnimation(bool record_stat_event)
        {
            // A nonzero time marks the wait as active for Update.
            start_wait_animation = Timed.time;

            gameObject.SetActive(true);

            if (record_stat_event)
                wait_anim_stat_event.Rearm();
            else
                wait_anim_stat_event.TurnOff();
        }

        public void HideWaitAnimation()
        {
            start_wait_animation = Timed.Time.Zero;
        }

        void Update()
        {
            foreach (var x in wait_models)
                x.kill = x.tr != null;

            if (start_wait_animation.seconds > 0)
            {
                foreach (var cnt in Baroque.GetControllers())
                    if (cnt.isTrackingWithSomeConfidence)
                    {
                        var cnt_info = cnt.GetAdditionalData<WaitModel>(ref wait_models);
                        if (cnt_info.tr == null)
                        {
                            cnt_info.tr = Instantiate(waitPrefab.transform, cnt.transform);
                            cnt_info.tr.localScale = new Vector3(2.55f, 2.55f, 1);

                            Renderer rend = cnt_info.tr.GetComponentInChildren<MeshRenderer>();
                            // One copy of the material is shared by every indicator, so one colour
                            // write fades them all without altering the prefab's own material.
                            if (wait_material == null)
                                wait_material = new Material(rend.sharedMaterial);
                            rend.sharedMaterial = wait_material;
                        }

                        Vector3 v = Vector3.zero;
                        switch (cnt.controllerModel)
                        {
                            case Controller.Model.HTCVive:
                                v = new Vector3(0, 0.01f, -0.05f);
                                break;
                            case Controller.Model.OculusTouch:
                            case Controller.Model.PicoNeo3:
                            case Controller.Model.Other:
                                v = new Vector3(0, 0.005f, 0);
                                break;
                            case Controller.Model.Knuckles:
                                // On this model the indicator sits relative to the hotspot rather
                                // than at a fixed offset.
                                v = cnt.hotspot.localPosition;
                                v.y += 0.0362f;
                                break;
                        }
                        cnt_info.tr.localPosition = v;
                        cnt_info.tr.localRotation = Quaternion.Euler(90, 0, Timed.time.MultiplyModulo(-270, 360));
                        cnt_info.kill = false;
                    }

                if (wait_material != null)
                {
                    // Alpha rises with the square of twice the elapsed time t, e.g. t = 0.25 gives
                    // 0.25, and it is capped at 0.85 from about t = 0.46.
                    float transp = Timed.time - start_wait_animation;
                    transp *= 2;
                    transp *= transp;
                    if (transp > 0.85f) transp = 0.85f;
                    wait_material.color = new Color(0, 0, 0, transp);
                }

            }
            else
            {
                // The sweep below still runs in this call, so all indicators are removed before
                // updates stop.
                this.gameObject.SetActive(false);

                wait_anim_stat_event.Fire("wait animation");
            }

            foreach (var x in wait_models)
                if (x.kill)
                {
                    x.tr.gameObject.DestroyGameObject();
                    x.tr = null;
                }
        }
    }
}
