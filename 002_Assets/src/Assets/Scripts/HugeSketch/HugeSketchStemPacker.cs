using System;


namespace VRSketch4
{
    /* The "stem" colour packed into each face vertex of the HugeSketch: three flags (r, g, b) that
     * tell the face shader which of the triangle's sides are drawn edges, and an alpha (0..255,
     * stored with 7 bits) for how strongly. */
    public static class HugeSketchStemPacker
    {
        public struct TColor
        {
            public bool r, g, b;
            public uint a;

            public TColor(bool r, bool g, bool b, uint a)
            {
                this.r = r;
                this.g = g;
                this.b = b;
                this.a = a;
            }

            public static readonly TColor None = new TColor(false, false, false, 0);
        }
    }
}
