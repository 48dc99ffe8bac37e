/*
 * Both delegates are fixed at construction, and each factory derives the missing one from the
 * other, so any formula can be read as a number or as text.
 */
using System;
using System.Globalization;

namespace VRSketch4.DynComp
{
    /* A compiled formula: how to compute it as a number and as a string.
     * ResolvesToDouble says which one is its natural value. */
    public class ValueBuilder
    {
        public readonly Func<double> ComputeDouble;
        public readonly Func<string> ComputeString;
        public readonly bool ResolvesToDouble;

        public ValueBuilder(Func<double> compute_double, Func<string> compute_string, bool resolves_to_double)
        {
            ComputeDouble = compute_double;
            ComputeString = compute_string;
            ResolvesToDouble = resolves_to_double;
        }

        public static readonly ValueBuilder ZeroValue = FromDouble(() => 0);

        public static ValueBuilder FromDouble(Func<double> f)
        {
            // Numbers print in the invariant culture, so 2.5 becomes "2.5" whatever the user's
            // locale.
            return new ValueBuilder(f, () => f().ToString(CultureInfo.InvariantCulture), true);
        }

        public static ValueBuilder FromString(Func<string> f)
        {
            // Text that is not a number reads as 0: "abc" gives 0, while " 4 " gives 4.
            return new ValueBuilder(() => DoubleOrString.TryParseDouble(f(), out double d) ? d : 0, f, false);
        }

        public static ValueBuilder FromDoubleOrString(Func<double> fd, Func<string> fs)
        {
            return new ValueBuilder(fd, fs, true);
        }

        /// <summary>
        /// Runs only the natural computation and drops its result, for values evaluated for their
        /// side effects, as in a ';' sequence.
        /// </summary>
        public void ComputeVoid()
        {
            if (ResolvesToDouble)
                ComputeDouble();
            else
                ComputeString();
        }
    }
}
