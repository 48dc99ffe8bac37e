/*
 * Records a freehand or straight note stroke and commits it as a new note line. StartRecording
 * seeds the point list with the start point twice. The last entry is the live tip, which each Drag
 * overwrites with the controller position and redraws as an overlay mesh, and the entry before it
 * is the last kept point. Accept turns the points into a note line on the current layer and scale
 * and runs it as an undoable operation, while Cancel just destroys the component's game object.
 */
using UnityEngine;
using System.Collections.Generic;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public partial class T_Note
    {
        class NoteRecorder : MonoBehaviour, INoteRecorder
        {
            T_Note t_note;
            List<Vector3> recorded_points;
            Color drawing_color;
            Material drawing_material;
            PositionGetter pos_getter;
            bool draw_straight_lines;

            public void StartRecording(T_Note t_note, Vector3 start_pt, Color color, PositionGetter pos_getter, bool draw_straight_lines)
            {
                this.t_note = t_note;
                recorded_points = new List<Vector3>() { start_pt, start_pt };
                this.pos_getter = pos_getter;
                this.draw_straight_lines = draw_straight_lines;

                drawing_color = color;
                drawing_material = SceneLoader.Get<NoteLines>().GetNoteMaterial(color);
            }

            Vector3[] GetFinalPointArray()
            {
                return recorded_points.ToArray();
            }

            /// <summary>
            /// In freehand mode, once the tip is at least recordIntervalDistance from the last kept
            /// point in scaled units, a copy of the tip is appended and becomes the new live tip.
            /// Example: with lossyScale.y 2 and an interval of 0.01, a move of 0.005 in model space
            /// is enough. Straight mode skips this, so the stroke stays at two points.
            /// </summary>
            void FixedUpdate()
            {
                if (draw_straight_lines) return;
                Vector3 newpos = recorded_points[recorded_points.Count - 1];
                Vector3 lastpos = recorded_points[recorded_points.Count - 2];

                Transform modeltransform = SceneLoader.Get<Model>().transform;
                if (Vector3.Distance(newpos, lastpos) * modeltransform.lossyScale.y >= t_note.recordIntervalDistance)
                {
                    recorded_points.Add(newpos);
                }
            }

            public void Cancel()
            {
                gameObject.DestroyGameObject();
            }

            public void Drag(BaroqueUI.Controller follow_ctrl)
            {
                recorded_points[recorded_points.Count - 1] = (Vector3)pos_getter(follow_ctrl);
                // The overlay mesh is rebuilt from all points on every drag.
                Mesh mesh = OverlayMesh(drawing_material, null);

                var broken_renderer = new NoteLines.BrokenLineRenderer(mesh);
                broken_renderer.AddBrokenLine(recorded_points.ToArray(), 0, -1);
                broken_renderer.MakeMesh(include_all_zero: true);
            }

            public void Accept()
            {
                // The points are taken before the game object is destroyed.
                var pts = GetFinalPointArray();
                gameObject.DestroyGameObject();

                NoteLines nl = SceneLoader.Get<NoteLines>();
                var qnl = nl.AddNewNoteLine(
                        color: KApplyGeometry.ColRGB(drawing_color),
                        pts: pts,
                        newlayer: SettingsLayers.current_notes_layer_name,
                        scale: NoteLines.CurrentNoteScale
                    );

                // For UNDO/REDO
                List<object> kmsgs = new List<object>() { new KSetNote(qnl), t_note.apply_draw_note };

                // If the operation fails, the new line is hidden again so it does not remain in
                // the scene.
                if (!t_note.ExecuteNoteOperation(kmsgs))
                {
                    // execution failed; delete the note again
                    nl.HideNoteLine(qnl);          // filter out note 
                }
            }
        }
    }
}
