/*
 * Draws a teleport beam as a ballistic arc split into up to 60 LineRenderer segments with short
 * gaps that slide along the arc over time. Callers set the launch point, velocity, half gravity,
 * hit time and optional floor point, then call DrawArc each frame; Hide turns every segment off.
 * The position is startPos + v·t + current_half_gravity·t², and the width goes linearly from the
 * initial to the final thickness up to arcHitTime. Renderers are created on the first DrawArc or
 * GetColor.
 */
using BaroqueUI;
using UnityEngine;
using Time = BaroqueUI.Timed.Time;


namespace VRSketch4
{
    public class TeleportArc : MonoBehaviour
    {
        const int segmentCount = 60;
        const float thickness = 0.01f;

        public Vector3 startPos { get; set; }
        public Vector3 projectileVelocity { get; set; }
        public float arcHitTime { get; set; }               // arc hit floor after arcHitTime
        public float initial_beam_thickness { get; set; }
        public float final_beam_thickness { get; set; }
        /// <summary>
        /// Already halved, which is why GetArcPositionAtTime has no 0.5 factor.
        /// </summary>
        public Vector3 current_half_gravity { get; set; }
        /// <summary>
        /// When set, a final straight piece joins the arc's end to this point.
        /// </summary>
        public Vector3? floor_point { get; set; }
        public Time time_out { get; set; }
        public Matrix4x4 movement { get; set; }

        public const float arcDuration = 4.5f;
        const float timeStep = 0.075f;
        const float segmentBreak = 0.025f;          // between individual LineRenderers
        const float arcSpeed = 0.2f;
        Time arcTimeOffset = Time.Zero;
        private LineRenderer[] lineRenderers;

        void Start()
        {
            arcTimeOffset = Timed.time;
        }

        void CreateLineRendererObjects()
        {
            lineRenderers = new LineRenderer[segmentCount];

            for (int i = 0; i < segmentCount; ++i)
            {
                GameObject go = new GameObject("LineRenderer_" + i);
                go.transform.SetParent(this.transform);
                lineRenderers[i] = go.AddComponent<LineRenderer>();
                lineRenderers[i].useWorldSpace = true;
                lineRenderers[i].receiveShadows = false;
                ((Renderer)lineRenderers[i]).reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                ((Renderer)lineRenderers[i]).lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                ((Renderer)lineRenderers[i]).shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ((Renderer)lineRenderers[i]).material = SceneLoader.Get<Teleporter>().teleportMaterial;
                ((Renderer)lineRenderers[i]).enabled = false;
            }
        }

        public void Hide()
        {
            HideLineSegments(0, segmentCount);
        }

        public void DrawArc()
        {
            if (lineRenderers == null)
                CreateLineRendererObjects();

            // Phase of the dash pattern: it grows at 0.2 per unit of Timed time and restarts after
            // one timeStep, so every 0.075 / 0.2 = 0.375, which makes the segments appear to crawl
            // forward.
            float time = (Timed.time - arcTimeOffset) * arcSpeed;
            if (time >= timeStep)
            {
                arcTimeOffset = Timed.time;
                time = 0f;
            }

            float count = time;
            int arcIndex = 0;

            // The first segment always starts at t = 0 and ends one gap before the phase; it is
            // skipped while the phase is under segmentBreak. With phase 0.05 it spans 0 to 0.025.
            if (count > segmentBreak) 
            {
                float end = count - segmentBreak;
                if (arcHitTime < end)
                {
                    end = arcHitTime;
                }

                DrawArcSegment(0, 0, end);
                arcIndex = 1;
            }

            bool endArc = false; 
            int index = 0;

            // Then come segments 0.05 long (timeStep minus the gap) every 0.075 from the phase
            // onward, clipped at arcDuration or arcHitTime. With phase 0.05 and hit time 0.2 they
            // are [0.05, 0.1] and [0.125, 0.175], and the loop stops once count reaches 0.2.
            if (count < arcHitTime)
            {
                for (index = arcIndex; index < lineRenderers.Length; index++)
                {
                    float arcEndTime = count + timeStep - segmentBreak;

                    if (arcEndTime >= arcDuration)
                    {
                        arcEndTime = arcDuration;
                        endArc = true;
                    }

                    if (arcEndTime >= arcHitTime)
                    {
                        arcEndTime = arcHitTime;
                        endArc = true;
                    }

                    DrawArcSegment(index, count, arcEndTime);
                    count += timeStep;

                    if (endArc || (count >= arcDuration) || (count >= arcHitTime))
                    {
                        break;
                    }
                }
                // Steps past the last segment drawn, so index becomes the first renderer that is
                // still free.
                ++index;
            }

            if ((index < lineRenderers.Length) && (floor_point != null))
            {
                Vector3 arcPosition = GetArcPositionAtTime(arcHitTime);
                Vector3 floorPos = floor_point.Value;

                float distance = Vector3.Distance(arcPosition, floorPos);
                // Gaps under 5 cm get no drop line. The line runs from the arc's end to the floor,
                // and its start slides floorward as count passes arcHitTime. With a distance of 1,
                // lineLength is 0.1, so 0.05 past the hit draws only the lower half, and at 0.1
                // past the hit the line disappears.
                if (distance > 0.05f)
                {
                    float lineLength = distance * 0.1f;
                    float thickness = ThicknessAtTime(arcHitTime);
                    float count_end_time = count - arcHitTime;

                    if (count_end_time < lineLength)
                    {
                        arcPosition = arcPosition + (floorPos - arcPosition) * (count_end_time / lineLength);
                        DrawArcSegment(index, arcPosition, thickness, floorPos, thickness);
                        index++;
                    }
                }
            }

            HideLineSegments(index, segmentCount);
        }

        void DrawArcSegment(int index, Vector3 start, float start_thickness, Vector3 end, float end_thickness)
        {
            ((Renderer)lineRenderers[index]).enabled = true;
            lineRenderers[index].SetPosition(0, start);
            lineRenderers[index].SetPosition(1, end);
            lineRenderers[index].startWidth = start_thickness;
            lineRenderers[index].endWidth = end_thickness;
        }

        void DrawArcSegment(int index, float startTime, float endTime)
        {
            DrawArcSegment(index, GetArcPositionAtTime(startTime), ThicknessAtTime(startTime), GetArcPositionAtTime(endTime), ThicknessAtTime(endTime));
        }

        /// <summary>
        /// At arcHitTime the width is 0.01 times final_beam_thickness, and Mathf.Lerp clamps, so
        /// later times keep that width.
        /// </summary>
        float ThicknessAtTime(float time)
        {
            return thickness * Mathf.Lerp(initial_beam_thickness, final_beam_thickness, time / arcHitTime);
        }

        public Color GetColor()
        {
            if (lineRenderers == null)
                CreateLineRendererObjects();
            return lineRenderers[0].startColor;
        }

        /// <summary>
        /// GetColor creates the renderers if needed, so the loop below always has them.
        /// </summary>
        public void SetColor(Color color)
        {
            if (color == GetColor())
                return;
            for (int i = 0; i < segmentCount; ++i)
            {
                lineRenderers[i].startColor = color;
                lineRenderers[i].endColor = color;
            }
        }

        Vector3 GetArcPositionAtTime(float time)
        {
            Vector3 pos = startPos + (projectileVelocity * time + (time * time) * current_half_gravity);
            return pos;
        }

        /// <summary>
        /// Before the first DrawArc or GetColor there are no renderers, and this does nothing.
        /// </summary>
        void HideLineSegments(int startSegment, int endSegment)
        {
            if (lineRenderers != null)
                for (int i = startSegment; i < endSegment; i++)
                    ((Renderer)lineRenderers[i]).enabled = false;
        }

        public bool BeamIsEnabled()
        {
            // DrawArc always puts its first piece in segment 0, so that segment stands for the
            // whole beam.
            return lineRenderers != null && ((Renderer)lineRenderers[0]).enabled;
        }
    }
}
