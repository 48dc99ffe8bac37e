namespace VRSketch4
{
    /* Faces sent to the desktop by the tools that build solids (T_Box, T_CopyAlongSpline's tube). */
    public static class T_Extrude
    {
        /// <summary>
        /// Serializable so the command name and the face loop go out as plain fields.
        /// </summary>
        [System.Serializable]
        public class KAddFace
        {
            public string cmd = "edit_add_face";
            public double[] v_list;         // the loop of the face, KApplyGeometry.Vec3a
        }
    }
}
