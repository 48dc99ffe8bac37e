/*
 * Declares the contract shared by the note drawing and erasing recorders: start with a position
 * callback, then repeated drags, then accept or cancel.
 */
using UnityEngine;

namespace VRSketch4
{
    public partial class T_Note
    {
        public delegate Vector3d PositionGetter(BaroqueUI.Controller follow_ctrl);

        public interface INoteRecorder
        {
            void StartRecording(T_Note t_note, Vector3 start_pt, Color color, PositionGetter pos_getter,
                bool draw_straight_lines);
            void Drag(BaroqueUI.Controller follow_ctrl);
            void Accept();
            void Cancel();
        }
    }
}
