using UnityEngine;

namespace VRSketch4
{
    /* The colour wheel of the colour dialog: hue around the centre, saturation from the centre (0) to 'radius' (1),
     * in the local XY plane of this transform; the brightness is kept from the colour set last.  Colours are in
     * gamma space, as the sliders show them. */
    public class VRColorPicker : MonoBehaviour
    {
        /// <summary>
        /// Distance from the local origin that maps to saturation 1; points farther out are pulled
        /// back onto this circle.
        /// </summary>
        public float radius = 1f;
        public Transform cursor;            /* marks the current colour on the wheel */
        public Transform hoverCursor;       /* marks where the pointer is over the wheel */

        /// <summary>
        /// Brightness starts at 1, so before any colour is set a drag picks full-brightness
        /// colours.
        /// </summary>
        float hue, saturation, value = 1f;
        bool dragging;

        public Color GetGammaColor()
        {
            return Color.HSVToRGB(hue, saturation, value);
        }

        public void SetGammaColor(Color color)
        {
            // A grey colour gives saturation 0, which puts the cursor at the centre; the hue of a
            // grey is whatever RGBToHSV returns for it.
            Color.RGBToHSV(color, out hue, out saturation, out value);
            UpdateCursor();
        }

        /* the pointers currently over the wheel (none: hide the hover mark) */
        public void MouseOver(Vector3[] world_points)
        {
            if (hoverCursor == null)
                return;
            // Only the first pointer is shown, and the hover mark stays hidden while a drag is
            // going on.
            bool any = world_points.Length > 0 && !dragging;
            hoverCursor.gameObject.SetActive(any);
            if (any)
                hoverCursor.localPosition = Clamp(transform.InverseTransformPoint(world_points[0]));
        }

        public void MouseDrag(Vector3 world_point)
        {
            dragging = true;
            Vector3 local = Clamp(transform.InverseTransformPoint(world_point));
            Vector2 p = new Vector2(local.x, local.y);
            // Because the point was clamped to the circle first, this is in 0..1; for example,
            // half the radius gives saturation 0.5.
            saturation = Mathf.Clamp01(p.magnitude / radius);
            // At the exact centre the angle means nothing, so the previous hue is kept.
            if (saturation > 0f)
            {
                // Atan2 gives -π..π, which maps to -0.5..0.5. For example, (0, -r) gives -π/2,
                // then -0.25, then 0.75 after the wrap below, so hue is always in 0..1.
                hue = Mathf.Atan2(p.y, p.x) / (2f * Mathf.PI);
                if (hue < 0f)
                    hue += 1f;
            }
            if (value < 0.05f)
                value = 1f;     /* picking on the wheel of a black colour gives the full-brightness hue */
            UpdateCursor();
            if (hoverCursor != null)
                hoverCursor.gameObject.SetActive(false);
        }

        public void MouseRelease()
        {
            dragging = false;
        }

        /// <summary>
        /// Drops the Z depth so the mark lies in the wheel's plane, and limits the distance to
        /// 'radius' while keeping the direction.
        /// </summary>
        Vector3 Clamp(Vector3 local)
        {
            Vector2 p = new Vector2(local.x, local.y);
            if (p.magnitude > radius)
                p = p.normalized * radius;
            return new Vector3(p.x, p.y, 0f);
        }

        void UpdateCursor()
        {
            if (cursor == null)
                return;
            // This is the inverse of MouseDrag: the angle is hue·2π and the distance is
            // saturation·radius.
            float angle = hue * 2f * Mathf.PI;
            cursor.localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (saturation * radius);
        }
    }
}
