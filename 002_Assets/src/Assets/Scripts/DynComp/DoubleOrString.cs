/*
 * Holds a number, a text, or both: Parse keeps the text beside a parsed number, and the accessors
 * convert on demand, with numbers always printed in the invariant culture.
 */
using System;
using System.Globalization;

namespace VRSketch4
{
    /* The value of a dynamic component's attribute: a number, or a string that isn't one. */
    public struct DoubleOrString
    {
        public double? dbl;
        public string str;

        public bool IsDouble => dbl.HasValue;
        public double AsDouble => dbl ?? (TryParseDouble(str, out double d) ? d : 0);
        /// <summary>
        /// A parsed string prints as its number, so Parse(" 1.50").AsString is "1.5", not the
        /// original text.
        /// </summary>
        public string AsString => dbl.HasValue ? dbl.Value.ToString(CultureInfo.InvariantCulture) : (str ?? "");

        public static DoubleOrString FromDouble(double value) => new DoubleOrString { dbl = value };

        public static DoubleOrString Parse(string value)
        {
            if (TryParseDouble(value, out double d))
                return new DoubleOrString { dbl = d, str = value };
            return new DoubleOrString { str = value };
        }

        public static bool TryParseDouble(string s, out double value)
        {
            // Float style takes a sign, a decimal point and an exponent but no thousands
            // separator: "1e3" parses, "1,000" stays a string, and null fails.
            return double.TryParse(s?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public override string ToString() => AsString;
    }
}
