// Stand-in for UnityEngine.Random: Unity's global pseudo-random generator, with Unity's
// documented ranges (float Range inclusive, int Range max-exclusive).
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Random = new System.Random();
        static readonly object s_Lock = new object();

        static float Next01()
        {
            // Callable from any thread, unlike Unity's main-thread-only generator.
            lock (s_Lock) return (float)s_Random.NextDouble();
        }

        public static float Range(float minInclusive, float maxInclusive) { return minInclusive + (maxInclusive - minInclusive) * Next01(); }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float phi = Range(0f, 2f * Mathf.PI);
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * (float)Math.Cos(phi), r * (float)Math.Sin(phi), z);
            }
        }
    }
}
