// Stand-in for UnityEngine.Random: Unity's global pseudo-random generator (seeded with InitState), with Unity's
// documented ranges (float Range inclusive, int Range max-exclusive).
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Random = new System.Random();
        static readonly object s_Lock = new object();

        public static void InitState(int seed) { lock (s_Lock) s_Random = new System.Random(seed); }

        static float Next01()
        {
            lock (s_Lock) return (float)s_Random.NextDouble();
        }

        public static float value { get { return Next01(); } }
        public static float Range(float minInclusive, float maxInclusive) { return minInclusive + (maxInclusive - minInclusive) * Next01(); }
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (s_Lock) return s_Random.Next(minInclusive, maxExclusive);
        }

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
        public static Vector3 insideUnitSphere { get { return onUnitSphere * (float)Math.Pow(Next01(), 1.0 / 3.0); } }
        public static Vector2 insideUnitCircle
        {
            get
            {
                float phi = Range(0f, 2f * Mathf.PI);
                float r = (float)Math.Sqrt(Next01());
                return new Vector2(r * (float)Math.Cos(phi), r * (float)Math.Sin(phi));
            }
        }
        public static Quaternion rotation
        {
            get
            {
                float u1 = Next01(), u2 = Next01() * 2f * Mathf.PI, u3 = Next01() * 2f * Mathf.PI;
                float a = (float)Math.Sqrt(1f - u1), b = (float)Math.Sqrt(u1);
                return new Quaternion(a * (float)Math.Sin(u2), a * (float)Math.Cos(u2), b * (float)Math.Sin(u3), b * (float)Math.Cos(u3));
            }
        }
    }
}
