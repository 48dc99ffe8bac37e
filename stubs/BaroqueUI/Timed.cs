// Stand-in for BaroqueUI.Timed (the maker's VR UI library, written from its callers): the frame time as a
// Timed.Time value (seconds as a double), with the arithmetic and comparisons the callers use.
using System;

namespace BaroqueUI
{
    public static class Timed
    {
        /* time of the current frame (UnityEngine.Time.time) */
        public static Time time { get { return new Time(UnityEngine.Time.timeAsDouble); } }
        public static Time unscaledTime { get { return new Time(UnityEngine.Time.unscaledTime); } }
        /* wall clock, safe to read from any thread */
        public static double realtimeSinceStartup { get { return UnityEngine.Time.realtimeSinceStartupAsDouble; } }

        public struct Time : IEquatable<Time>, IComparable<Time>
        {
            public double seconds;

            public Time(double seconds) { this.seconds = seconds; }

            public static readonly Time Zero = new Time(0);
            public static readonly Time PositiveInfinity = new Time(double.PositiveInfinity);
            public static readonly Time NegativeInfinity = new Time(double.NegativeInfinity);

            public static implicit operator Time(int seconds) { return new Time(seconds); }

            public static Time Max(Time a, Time b) { return a.seconds >= b.seconds ? a : b; }
            public static Time Min(Time a, Time b) { return a.seconds <= b.seconds ? a : b; }

            /* (seconds * factor) modulo 'modulo', in [0, modulo): a phase for periodic animations */
            public float MultiplyModulo(double factor, double modulo)
            {
                double r = (seconds * factor) % modulo;
                if (r < 0) r += Math.Abs(modulo);
                return (float)r;
            }

            public static Time operator +(Time t, float delta) { return new Time(t.seconds + delta); }
            public static Time operator -(Time t, float delta) { return new Time(t.seconds - delta); }
            public static float operator -(Time a, Time b) { return (float)(a.seconds - b.seconds); }
            public static bool operator <(Time a, Time b) { return a.seconds < b.seconds; }
            public static bool operator >(Time a, Time b) { return a.seconds > b.seconds; }
            public static bool operator <=(Time a, Time b) { return a.seconds <= b.seconds; }
            public static bool operator >=(Time a, Time b) { return a.seconds >= b.seconds; }
            public static bool operator ==(Time a, Time b) { return a.seconds == b.seconds; }
            public static bool operator !=(Time a, Time b) { return a.seconds != b.seconds; }

            public bool Equals(Time other) { return seconds == other.seconds; }
            public override bool Equals(object obj) { return obj is Time t && Equals(t); }
            public override int GetHashCode() { return seconds.GetHashCode(); }
            public int CompareTo(Time other) { return seconds.CompareTo(other.seconds); }
            public override string ToString() { return seconds.ToString("0.###") + "s"; }
        }
    }
}
