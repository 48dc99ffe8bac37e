/*
 * Text label overlay whose normal and see-through Text components are always given the same text
 * and color. SetPositionAndText places it at pcenter or the segment midpoint, grows it with
 * distance from the head, and turns it to run along the segment while facing the head. It also
 * records the text's world-space extents for GetClickZone. Serialization writes position,
 * rotation, text length, characters and color, in that order. FreeResources detaches the canvas
 * and lets it destroy itself one frame later.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4
{
    public class O_TextHint : Overlay
    {
        public Text ui_seethrough_text;
        public Text ui_text;
        public Color[] colors;

        /// <summary>
        /// World-space width and height of the text. They are updated only when the transform has a
        /// parent.
        /// </summary>
        Vector2 text_extents;

        public void GetClickZone(out Vector3 center, out Quaternion orientation, out Vector2 extents)
        {
            var t = ui_text.transform;
            center = t.position;
            orientation = t.rotation;
            extents = this.text_extents;
        }

        public void SetPositionAndText(Vector3 p1, Vector3 p2, int color_index, string text,
                                       Vector3? pcenter = null, bool from_near_headset = false)
        {
            // Inputs are checked for finiteness before any transform math uses them.
            CheckFinite.Check(p1);
            CheckFinite.Check(p2);
            if (pcenter != null)
                CheckFinite.Check((Vector3)pcenter);

            // Example: "abc" becomes six spaces followed by "abc". The padding is also counted in
            // text_extents.
            if (from_near_headset)
                text = new string(' ', text.Length * 2) + text;        // to place it a bit far from the head

            this.ChangeText(text);
            ChangeColor(color_index);

            // direction is in the parent's local space here, and becomes world space only when a
            // parent exists.
            Vector3 direction = p2 - p1;

            if (this.transform.parent != null)
            {
                direction = this.transform.parent.TransformVector(direction);

                // Projecting onto the plane normal to direction gives the head's distance from the
                // line through p1, not from p1 itself.
                var vec = this.transform.parent.TransformPoint(p1) - Baroque.GetHeadTransform().position;
                float dist = Vector3.ProjectOnPlane(vec, direction).magnitude;

                // Example: at 3.6 m the scale is 2; at 1 m it is clamped to 1. Dividing by the
                // parent scale makes this a world-space factor.
                float scale = dist / 1.8f;      // without that, we don't see the text at 1.8m
                if (scale < 1)
                    scale = 1;

                float parent_scale = this.transform.parent.lossyScale.y;
                this.transform.localScale = (Vector3.one * scale) / parent_scale;

                this.transform.rotation = Quaternion.identity;

                // Preferred size in a 2000x1000 layout box, multiplied by ui_text's world scale,
                // gives world-space extents.
                var settings = ui_text.GetGenerationSettings(new Vector2(2000, 1000));
                TextGenerator gen = new TextGenerator();
                text_extents.x = gen.GetPreferredWidth(text, settings) * ui_text.transform.lossyScale.x;
                text_extents.y = gen.GetPreferredHeight(text, settings) * ui_text.transform.lossyScale.y;
            }

            this.transform.localPosition = pcenter ?? 0.5f * (p1 + p2);

            // normal points from the label to the head. upvector is perpendicular to both normal
            // and the segment, and facing lies in the view plane perpendicular to the segment.
            Vector3 normal = (Baroque.GetHeadTransform().position - this.transform.position);
            Vector3 upvector = Vector3.Cross(normal, direction);
            Vector3 facing = Vector3.Cross(upvector, direction);

            // for labels and angles: when looking from near the head
            if (from_near_headset)
            {
                // This branch requires a parent. 1 / parent_scale local units is one world unit,
                // so a label more than that far from p1 is pulled back onto that distance along
                // the same line.
                float parent_scale = this.transform.parent.lossyScale.y;
                if (Vector3.Distance(p1, this.transform.localPosition) > 1 / parent_scale)
                    this.transform.localPosition = p1 + (this.transform.localPosition - p1).normalized *
                                                                                      (1f / parent_scale);
                facing = direction;
                upvector = Vector3.up;
            }

            // make sure 'upvector' is never pointing down
            if (upvector.y < -0.001)
                upvector = -upvector;

            if (facing == Vector3.zero)             // happens for lines: when we look directly along p1-p2
            {
                facing = -normal;
                upvector = Vector3.up;
            }

            // LookRotation needs a non-zero facing, which the fallback above guarantees.
            this.transform.rotation = Quaternion.LookRotation(facing, upvector);
        }

        public void ChangeText(string text)
        {
            ui_text.text = text;
            ui_seethrough_text.text = text;
        }

        public void ChangeColor(int color_index)
        {
            ChangeColor(colors[color_index]);
        }

        void ChangeColor(Color color)
        {
            ui_text.color = color;
            ui_seethrough_text.color = color;
        }

        /// <summary>
        /// DeserializeOverlay must read the same order back, taking one NextInt per character.
        /// </summary>
        internal override void SerializeOverlay(ISerialization ser)
        {
            ser.Add(this.transform.localPosition);
            ser.Add(this.transform.localRotation);
            string text = ui_text.text;
            ser.Add(text.Length);
            foreach (char c in text)
                ser.Add(c);
            ser.Add(ui_text.color);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            this.transform.localPosition = deser.NextVector3();
            this.transform.localRotation = deser.NextQuaternion();
            // The distance-based scale is not stored; the caller's scale is used instead.
            this.transform.localScale = scale;
            int textlen = deser.NextInt();
            var text = new StringBuilder(textlen);
            for (int i = 0; i < textlen; i++)
                text.Append((char)deser.NextInt());
            ChangeText(text.ToString());
            ChangeColor(deser.NextColor());
        }

        /// <summary>
        /// Destroys its own GameObject on its first Update, that is, one frame after it is added.
        /// </summary>
        class DestroyMe : MonoBehaviour
        {
            void Update()
            {
                gameObject.DestroyGameObject();
            }
        }

        /// <summary>
        /// An active overlay's canvas is moved to the parent and removed a frame later. An inactive
        /// overlay frees nothing here.
        /// </summary>
        internal override void FreeResources()
        {
            if (gameObject.activeSelf)
            {
                var canvas = GetComponentInChildren<Canvas>().transform;
                canvas.SetParent(transform.parent);
                canvas.gameObject.AddComponent<DestroyMe>();
            }
        }
    }
}
