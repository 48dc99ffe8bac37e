/*
 * Turns spoken English measurements into numbers. On Start, a Windows grammar recognizer is
 * loaded, and each phrase it recognizes goes to RecognizeText. RecognizeText splits the phrase
 * into words and moves one shared index through a chain of parsers: an optional operation word,
 * then numbers built from integers, decimals and fractions, an optional "by" second value, and
 * unit words converted to meters. The result reaches the StartListening callback only while
 * listening and only when the first value is positive. The two Apply overloads combine an
 * operation and the spoken values with the current distances.
 */
using UnityEngine;
using UnityEngine.Windows.Speech;
using System;
using System.Collections.Generic;


namespace VRSketch4
{
    [CreateAssetMenu(fileName = "RecognizeNumbers.asset", menuName = "VRSketch/RecognizeNumbers", order = 999)]
    public class RecognizeNumbers : ScriptableObject, IResourceWithStart
    {
        /// <summary>
        /// Null before Start and after any exception caught by CatchExceptions, which turns
        /// recognition off; every use checks for null first.
        /// </summary>
        GrammarRecognizer recognizer;
        public delegate void NumberRecognized(char operation, double value);
        public delegate void NumbersRecognized(char operation, double value1, double value2);
        NumbersRecognized callback = null;       /* 'null' if not currently listening */

        /// <summary>
        /// Runs a speech call. On any exception it logs a warning and drops the recognizer, so
        /// later StartListening and StopListening calls skip it instead of throwing again.
        /// </summary>
        void CatchExceptions(Action act)
        {
            try
            {
                act();
            }
            catch (Exception e)
            {
                Debug.LogWarning("RecognizeNumbers: " + e);
                recognizer = null;
            }
        }

        void IResourceWithStart.Start()
        {
            CatchExceptions(delegate
            {
                var path = Application.dataPath + "/StreamingAssets";
                var rec = new GrammarRecognizer(path + "/GrammarNumbers.xml");
                rec.Start();    /* otherwise OnPhraseRecognized() is not called, idk why... */
                rec.Stop();
                // The handler is attached once here, and the recognizer stays stopped until
                // StartListening.
                rec.OnPhraseRecognized += Recognizer_OnPhraseRecognized;
                recognizer = rec;
            });
        }

        public void StartListening(NumbersRecognized new_callback)
        {
            Debug.Assert(new_callback != null);
            // Starts the recognizer only when going from not listening to listening; a second call
            // while already listening just swaps the callback.
            if (callback == null && recognizer != null)
                CatchExceptions(recognizer.Start);
            callback = new_callback;
        }

        public void StopListening()
        {
            if (callback != null)
            {
                // Cleared before Stop, so the handler ignores any phrase that still arrives even
                // if Stop fails.
                callback = null;
                if (recognizer != null)
                    CatchExceptions(recognizer.Stop);
            }
        }

        /// <summary>
        /// "a" and "an" count as one, so phrases like "a foot" parse. Tens words carry no units
        /// digit; ParseTwoDigits adds a following single digit.
        /// </summary>
        static readonly Dictionary<string, int> numeric_values = new Dictionary<string, int>
        {
            {"zero", 0},
            {"a", 1}, {"an", 1}, {"one", 1}, {"two", 2}, {"three", 3}, {"four", 4}, {"five", 5},
            {"six", 6}, {"seven", 7}, {"eight", 8}, {"nine", 9}, {"ten", 10},
            {"eleven", 11}, {"twelve", 12}, {"thirteen", 13}, {"fourteen", 14}, {"fifteen", 15},
            {"sixteen", 16}, {"seventeen", 17}, {"eighteen", 18}, {"nineteen", 19},
            {"twenty", 20}, {"thirty", 30}, {"forty", 40}, {"fifty", 50},
            {"sixty", 60}, {"seventy", 70}, {"eighty", 80}, {"ninety", 90},
        };

        /// <summary>
        /// Consumes a word only when it is a digit from 0 to 9. Otherwise it returns 0 and leaves
        /// index unchanged, which is how the digit loop in ParseNumber detects the end.
        /// </summary>
        static int ParseSingleDigit(string[] words, ref int index)
        {
            int d;
            if (numeric_values.TryGetValue(words[index], out d) && d <= 9)
            {
                ++index;
                return d;
            }
            return 0;
        }

        /// <summary>
        /// For a tens word it also takes a following digit, so "forty five" gives 40 + 5 = 45. An
        /// unknown word is not consumed and yields 0, the default out value from TryGetValue.
        /// </summary>
        static int ParseTwoDigits(string[] words, ref int index)
        {
            int d;
            if (numeric_values.TryGetValue(words[index], out d))
            {
                ++index;
                if (d >= 20)
                    d += ParseSingleDigit(words, ref index);
            }
            else if (words[index] == "a")
            {
                ++index;
                d = 1;
            }
            return d;
        }

        /// <summary>
        /// For "two thousand three hundred twelve", 2 becomes 2000, 3 becomes 300, then 12 follows,
        /// for a total of 2312. Thousand is checked before hundred, and StartsWith also accepts
        /// "thousands" and "hundreds". Leading "zero" words add nothing to the value; they are
        /// counted so decimals can be shifted.
        /// </summary>
        static int ParseInteger(string[] words, ref int index, out int leading_zeroes)
        {
            leading_zeroes = 0;
            while (words[index] == "zero")
            {
                ++leading_zeroes;
                ++index;
            }

            int thousands = 0;
            int hundreds = 0;
            int digit = ParseTwoDigits(words, ref index);

            if (words[index].StartsWith("thousand"))
            {
                thousands = digit * 1000;
                ++index;
                digit = ParseTwoDigits(words, ref index);
            }

            if (words[index].StartsWith("hundred"))
            {
                hundreds = digit * 100;
                ++index;
                digit = ParseTwoDigits(words, ref index);
            }

            return thousands + hundreds + digit;
        }

        /// <summary>
        /// Returns a denominator and consumes the fraction word; "over" reads an integer
        /// denominator, as in "three over eight". Any other word gives 1 without being consumed, so
        /// dividing by the result leaves a whole number unchanged.
        /// </summary>
        static double ParseFraction(string[] words, ref int index)
        {
            switch (words[index])
            {
                case "half":
                case "halves":
                    ++index;
                    return 2;
                case "third":
                case "thirds":
                    ++index;
                    return 3;
                case "quarter":
                case "quarters":
                    ++index;
                    return 4;
                case "eighth":
                case "eighths":
                    ++index;
                    return 8;
                case "tenth":
                case "tenths":
                    ++index;
                    return 10;
                case "sixteenth":
                case "sixteenths":
                    ++index;
                    return 16;
                case "thirty-second":
                case "thirty-seconds":
                    ++index;
                    return 32;
                case "sixty-fourth":
                case "sixty-fourths":
                    ++index;
                    return 64;
                case "over":
                    ++index;
                    int leadz;
                    return ParseInteger(words, ref index, out leadz);
                default:
                    return 1;
            }
        }

        static double ParseNumber(string[] words, ref int index)
        {
            int leadz;
            double x = ParseInteger(words, ref index, out leadz);

            if (words[index] == "point")
            {
                /* Floating point: e.g. "forty-five point six" */
                ++index;
                int decimals = ParseInteger(words, ref index, out leadz);
                // The divisor is the smallest power of ten above the decimals, multiplied by ten
                // again for each leading zero: "point zero five" gives 5 / 100 = 0.05, and "point
                // twenty five" gives 25 / 100 = 0.25.
                double divide = 10;
                while (decimals >= divide)
                    divide *= 10;
                while (leadz-- > 0)
                    divide *= 10;
                x += decimals / divide;
                // "point one two" shows why this loop is needed: ParseTwoDigits reads only "one",
                // giving 0.1, then the loop adds 2 / 100 for 0.12.
                if (decimals <= 9)
                {
                    /* A long list of individual digits: e.g. "point 3 4 5 2" might count as 3.452 */
                    while (true)
                    {
                        int old_idx = index;
                        int digit = ParseSingleDigit(words, ref index);
                        if (index == old_idx)
                            break;
                        divide *= 10;
                        x += digit / divide;
                    }
                }
            }
            return x;
        }

        /// <summary>
        /// Adds whole parts joined by "and" and applies a fraction only to the last part: "one and
        /// a half" is 1 + 1/2 = 1.5, and "three quarters" is 3/4. "half a" or "half an" returns
        /// what came before plus 0.5.
        /// </summary>
        static double ParseNumbers(string[] words, ref int index)
        {
            double x = 0;

            while (true)
            {
                if (words[index] == "half" && (words[index+1] == "a" || words[index+1] == "an"))
                {
                    index += 2;
                    return x + 0.5;
                }

                double y = ParseNumber(words, ref index);
                if (words[index] != "and")
                {
                    x += y / ParseFraction(words, ref index);
                    break;
                }

                /* e.g. "one and one half" */
                x += y;
                ++index;
            }

            return x;
        }

        /// <summary>
        /// Returns the factor that converts the unit to meters and consumes the unit word; a word
        /// that is not a unit gives 1 and consumes nothing. After a unit, "and" adds a fractional
        /// extra in the same unit: "a foot and a half" gives extra 0.5, so the caller computes (1 +
        /// 0.5) * 0.3048 = 0.4572.
        /// </summary>
        static double ParseUnit(string[] words, ref int index, out double extra)
        {
            extra = 0;

            double multiplier;
            var s = words[index];

            if (s.StartsWith("meter"))
                multiplier = 1;
            else if (s.StartsWith("centi"))
                multiplier = 0.01;
            else if (s.StartsWith("milli"))
                multiplier = 0.001;
            else if (s == "foot" || s == "feet")
                multiplier = 0.3048;
            else if (s.StartsWith("inch"))
                multiplier = 0.0254;
            else
                return 1;

            ++index;
            if (words[index] == "and")
            {
                /* e.g. "a foot and half", or "a foot and a half" */
                ++index;
                extra = ParseNumber(words, ref index);
                extra /= ParseFraction(words, ref index);
            }
            return multiplier;
        }

        void Recognizer_OnPhraseRecognized(PhraseRecognizedEventArgs args)
        {
            char operation;
            double value1, value2;
            RecognizeText(args.text, out operation, out value1, out value2);
            // Phrases whose first value parses to zero or less are dropped, as are phrases
            // arriving after StopListening.
            if (callback != null && value1 > 0)
                callback(operation, value1, value2);
        }

        public static void RecognizeText(string text, out char operation, out double value1, out double value2)
        {
            var words = text.Split(' ');
            int index = 0;
            operation = ' ';

            // The multiply and divide forms skip two words to pass the "by" in "multiplied by" or
            // "divide by", so that word is not taken as a second dimension. Any other first word
            // leaves operation as a space, which means a plain value.
            switch (words[index])
            {
                case "add": case "plus":
                    operation = '+';
                    ++index;
                    break;

                case "subtract": case "minus":
                    operation = '-';
                    ++index;
                    break;

                case "times":
                    operation = '*';
                    ++index;
                    break;

                case "multiply": case "multiplied":
                    operation = '*';
                    index += 2;
                    break;

                case "divide": case "divided":
                    operation = '/';
                    index += 2;
                    break;
            }

            /* Hack: always have at least one extra word we can look at */
            Array.Resize(ref words, words.Length + 1);
            // "." matches no number, unit, fraction or keyword, so every parser stops on it
            // instead of reading past the array.
            words[words.Length - 1] = ".";

            value1 = ParseNumbers(words, ref index);

            // When "by" follows the first number directly, the single trailing unit applies to
            // both values: "two by three feet" gives 2 * 0.3048 and 3 * 0.3048.
            if (words[index] == "by")
            {
                /* Two-dimensional measurement: e.g. "one meter by two and a half" */
                ++index;
                value2 = ParseNumbers(words, ref index);

                double unit0, extra0;
                unit0 = ParseUnit(words, ref index, out extra0);
                value1 = value1 * unit0;
                value2 = (value2 + extra0) * unit0;
            }
            else
            {
                double unit, extra;
                unit = ParseUnit(words, ref index, out extra);
                value1 = (value1 + extra) * unit;
                value2 = 0;
            }

            // Reached when the first number had its own unit, as in "one meter by two and a half".
            // The second number uses only its own unit, with factor 1 if none is given, so the
            // result is 1 and 2.5.
            if (value2 == 0 && words[index] == "by")
            {
                /* Two-dimensional measurement: e.g. "one meter by two and a half" */
                ++index;
                value2 = ParseNumbers(words, ref index);

                double unit1, extra1;
                unit1 = ParseUnit(words, ref index, out extra1);
                value2 = (value2 + extra1) * unit1;
            }

            Debug.Log(text + " => " + operation + " " + value1 + (value2 == 0 ? "" : " x " + value2));
        }

        /// <summary>
        /// Operation ' ' replaces the distance with the value, and dividing by a value that is not
        /// positive divides by 1. Because -0.0 equals 0.0, the final check turns every result at or
        /// below zero, including negatives from subtraction, into positive zero.
        /// </summary>
        public static void Apply(char operation, double current_distance, double value, out double fixed_distance)
        {
            /* Calculate the new distance */
            switch (operation)
            {
                case '+':
                    fixed_distance = current_distance + value;
                    break;
                case '-':
                    fixed_distance = current_distance - value;
                    break;
                case '*':
                    fixed_distance = current_distance * value;
                    break;
                case '/':
                    fixed_distance = current_distance / (value > 0 ? value : 1);
                    break;
                default:
                    fixed_distance = value;
                    break;
            }

            /* Avoid negative zeroes */
            if (fixed_distance <= -0.0)
                fixed_distance = 0.0;
        }

        public static void Apply(char operation, double current_distance_1, double current_distance_2, double value1, double value2,
                                 ref double fixed_distance_1, ref double fixed_distance_2)
        {
            // Traced from (0, 0): "two" sets fixed_distance_1 to 2 and fixed_distance_2 to value2,
            // which is 0. Then "three" matches the first clause and sets the second dimension to
            // 3. After that, "plus one" matches the second clause and adds 1 to
            // current_distance_2.
            if (operation == ' ' && value2 == 0 && fixed_distance_1 != 0 && fixed_distance_2 == 0 || operation != ' ' && value2 == 0 && fixed_distance_2 != 0)
            {
                Apply(operation, current_distance_2, value1, out fixed_distance_2);
            }
            else
            {
                Apply(operation, current_distance_1, value1, out fixed_distance_1);
                // A plain value always resets the second dimension, to value2 or to zero; an
                // operation touches it only when it is already set.
                if (operation == ' ' || fixed_distance_2 != 0)
                    Apply(operation, current_distance_2, value2, out fixed_distance_2);
            }
        }
    }
}
