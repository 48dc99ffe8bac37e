/*
 * Attaches itself to the head camera on first use. In each OnPreCull it calls the registered draw
 * callbacks with that camera and then resets the clip planes. The far plane is shared by all
 * cameras and recomputed at most once per frame from the model bounds. It is then pushed to every
 * camera Baroque lists, which also sets their near plane to 0.01.
 */
using UnityEngine;
using BaroqueUI;

namespace VRSketch4 {
    /* Support for the static function 'Graphics.DrawMesh' with a 'camera' argument.
     */


    public class DrawMeshCamera : MonoBehaviour {

        public delegate void DrawMeshesForCamera(Camera camera);

        public bool dontChangeNearClipPlane;

        static DrawMeshesForCamera draw_meshes_for_camera = null;
        static int far_clip_plane_valid_frame = -1;  /* frame number when far_clip_plane was computed */

        static bool ensured_already = false;
        /// <summary>
        /// ensured_already is set even when no head camera is found, so the lookup runs only once;
        /// callbacks added afterwards still accumulate.
        /// </summary>
        public static void EnsureDrawMeshesRunning() {
            if (!ensured_already) {
                Camera left_cam = Baroque.GetHeadTransform().GetComponent<Camera>();
                if (left_cam != null && left_cam.GetComponent<DrawMeshCamera>() == null)
                    left_cam.gameObject.AddComponent<DrawMeshCamera>();

                ensured_already = true;
            }
        }

        public static void AddDrawMeshes(DrawMeshesForCamera draw) {
            EnsureDrawMeshesRunning();

            draw_meshes_for_camera += draw;
        }

        static void UpdateFarDistance() {
            if (far_clip_plane_valid_frame == Time.frameCount)
                return;

            var bounds = SceneLoader.Get<Model>().GetWorldBoundsIncludingY0();

            var a = bounds.min;
            var b = bounds.max;

            // This takes the farthest corner of the bounds from the origin. For min (-3,0,-4) and
            // max (2,5,1) the sum is 9+25+16=50, giving sqrt 7.07 × 1.5 = 10.6, which is then
            // raised to 1000.
            float distance2 = (Mathf.Max(a.x * a.x, b.x * b.x) +
                               Mathf.Max(a.y * a.y, b.y * b.y) +
                               Mathf.Max(a.z * a.z, b.z * b.z));

            far_clip_plane = Mathf.Sqrt(distance2) * 1.5f;

            if (far_clip_plane < 1000)
                far_clip_plane = 1000;

			far_clip_plane_valid_frame = Time.frameCount;

            foreach (var cam in Baroque.GetAllCameras())
                FixClipPlanes(cam, false);
		}

		static float far_clip_plane;

        void OnPreCull() {
            Camera cam = this.GetComponent<Camera>();

            if (draw_meshes_for_camera != null)
                draw_meshes_for_camera(cam);

            UpdateFarDistance();

            FixClipPlanes(cam, dontChangeNearClipPlane);
        }

		static void FixClipPlanes(Camera cam, bool dont_change_near_clip_plane) {
			if (!dont_change_near_clip_plane)
				cam.nearClipPlane = 0.01f;
			cam.farClipPlane = far_clip_plane;
		}
    }

}
