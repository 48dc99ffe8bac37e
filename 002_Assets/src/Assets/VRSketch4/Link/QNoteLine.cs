using System;
using UnityEngine;

namespace VRSketch4
{
    /* One note line (a freehand stroke drawn with T_Note) of a "notes" command: its key, color
     * (0x00BBGGRR), layer and stroke scale; its points, in model coordinates, are filled in
     * from the command's raw block by NoteLines. */
    [Serializable]
    public class QNoteLine
    {
        public int key;
        public uint color;
        public string newlayer;
        public float scale;

        public Vector3[] pts;
    }
}
