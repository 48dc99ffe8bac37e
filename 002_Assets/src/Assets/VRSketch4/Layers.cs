using System;


namespace VRSketch4
{
    /* The app's own layer numbers (as bit positions in layer masks). */
    public static class Layers
    {
        /// <summary>
        /// Use as 1 &lt;&lt; TangiblePointer in a layer mask, not the plain value.
        /// </summary>
        public const int TangiblePointer = 10;      // pointers that the laser and the controllers can touch
        public const int Erased = 11;               // objects hidden by the eraser, still pickable to undo
    }
}
