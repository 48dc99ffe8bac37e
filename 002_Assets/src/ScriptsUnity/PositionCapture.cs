/*
 * Serializable plain data holding head and model position, rotation and scale as Vector3 fields,
 * each starting at the zero vector.
 */
using System;
using UnityEngine;

namespace VRSketch4
{
    [Serializable]
    public class PositionCapture
    {
        public Vector3 head_position = new Vector3();
        public Vector3 head_rotation = new Vector3();
        public Vector3 model_position = new Vector3();
        public Vector3 model_rotation = new Vector3();
        public Vector3 model_scale = new Vector3();
    }
}
