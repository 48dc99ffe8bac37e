using System;


namespace VRSketch4 {

/* Profiling of the background threads: each kind of request is a named Section. */
public static class BTProfiler
{
    public class Section
    {
        public readonly string name;

        public Section(string name)
        {
            this.name = name;
        }

        public override string ToString() => name;
    }
}

}   // namespace
