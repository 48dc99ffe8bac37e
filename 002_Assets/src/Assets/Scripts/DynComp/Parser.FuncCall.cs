/*
 * Turns one call node into a ValueBuilder by compiling its arguments once and wrapping them in
 * closures that recompute them on each ComputeDouble or ComputeString. Wrong argument counts and
 * unknown names are returned as lazy AnimationError values rather than thrown while compiling.
 * Errors that depend on argument values, in find and choose, are thrown only when the formula is
 * evaluated. The helpers below build sequences, conditionals and indexed choices the same way,
 * each taking its natural type from one of its compiled arguments.
 */
using System;
using System.Linq;

namespace VRSketch4.DynComp
{
  public partial class Parser
  {
    public partial class FuncCall
    {
      //: Compile an operator or a function call of a dynamic component's formula.
      internal override ValueBuilder Compile(IResolver resolver)
      {
        switch (function) {
          case ";":
            return CompileSequence(resolver);
          case "+":
            // A single argument makes '+' and '-' unary, so -(3) is -3, while two arguments
            // subtract.
            return args.Count == 1 ? CompileUnary(function, resolver, (double x) => x) : CompileBinary(function, resolver, (double a, double b) => a + b);
          case "-":
            return args.Count == 1 ? CompileUnary(function, resolver, (double x) => -x) : CompileBinary(function, resolver, (double a, double b) => a - b);
          case "*":
            return CompileBinary(function, resolver, (double a, double b) => a * b);
          case "/":
            return CompileBinary(function, resolver, (double a, double b) => a / b);
          case "&":
            // A lone Name argument is used as literal text instead of being resolved.
            if (args.Count == 1 && args[0] is Name literal_name)
              return ValueBuilder.FromString(() => literal_name.name);
            if (args.Count == 1)
              return CompileUnary(function, resolver, (string s) => s);
            return CompileBinary(function, resolver, (string a, string b) => a + b);
          // The comparisons differ only in the three flags they pass: '<>' sets the first and
          // last, '=' only the middle one.
          case "<": return CompileCmp(resolver, true, false, false);
          case "<=": return CompileCmp(resolver, true, true, false);
          case "=": return CompileCmp(resolver, false, true, false);
          case "<>": return CompileCmp(resolver, true, false, true);
          case ">=": return CompileCmp(resolver, false, true, true);
          case ">": return CompileCmp(resolver, false, false, true);

          case "if": return CompileIf(resolver);
          // All and Any stop at the first argument that decides the result, so later arguments are
          // not computed; the result is 1 or 0.
          case "and": return CompileNAryFF(resolver, fs => () => fs.All(f => f() != 0) ? 1 : 0);
          case "or": return CompileNAryFF(resolver, fs => () => fs.Any(f => f() != 0) ? 1 : 0);
          case "not": return CompileUnaryFF(function, resolver, f => () => f() == 0 ? 1 : 0);

          case "abs": return CompileUnary(function, resolver, (double x) => Math.Abs(x));
          case "sqrt": return CompileUnary(function, resolver, (double x) => Math.Sqrt(x));
          case "exp": return CompileUnary(function, resolver, (double x) => Math.Exp(x));
          case "ln": return CompileUnary(function, resolver, (double x) => Math.Log(x));
          case "log10": return CompileUnary(function, resolver, (double x) => Math.Log10(x));
          // The angle functions scale their arguments by DEG2RAD and the inverse functions scale
          // their results by RAD2DEG; 'degrees' and 'radians' are those scalings alone.
          case "sin": return CompileUnary(function, resolver, (double x) => Math.Sin(x * DEG2RAD));
          case "cos": return CompileUnary(function, resolver, (double x) => Math.Cos(x * DEG2RAD));
          case "tan": return CompileUnary(function, resolver, (double x) => Math.Tan(x * DEG2RAD));
          case "asin": return CompileUnary(function, resolver, (double x) => Math.Asin(x) * RAD2DEG);
          case "acos": return CompileUnary(function, resolver, (double x) => Math.Acos(x) * RAD2DEG);
          case "atan": return CompileUnary(function, resolver, (double x) => Math.Atan(x) * RAD2DEG);
          case "degrees": return CompileUnary(function, resolver, (double x) => x * RAD2DEG);
          case "radians": return CompileUnary(function, resolver, (double x) => x * DEG2RAD);
          case "int":
          // Floor rounds down, not toward zero: int(-2.5) is -3.
          case "floor": return CompileUnary(function, resolver, (double x) => Math.Floor(x));
          case "ceiling": return CompileUnary(function, resolver, (double x) => Math.Ceiling(x));
          case "sign": return CompileUnary(function, resolver, (double x) => (double)Math.Sign(x));
          case "round":
            // Digits are clamped to 0..15, the range Math.Round accepts, so negative digits round
            // to a whole number; halves go away from zero, so round(2.5) is 3 and round(-2.5) is
            // -3.
            if (args.Count >= 2)
              return CompileBinary(function, resolver, (double x, double digits) => Math.Round(x, Math.Clamp(CastToInt(digits), 0, 15), MidpointRounding.AwayFromZero));
            return CompileUnary(function, resolver, (double x) => Math.Round(x, MidpointRounding.AwayFromZero));
          case "pi": return ValueBuilder.FromDouble(() => Math.PI);
          case "rand": return ValueBuilder.FromDouble(() => random_generator.NextDouble());
          // Random.Next excludes its upper bound, so the +1 makes b reachable: randbetween(1, 6)
          // gives 1 to 6.
          case "randbetween": return CompileBinary(function, resolver, (double a, double b) => (double)random_generator.Next(CastToInt(a), CastToInt(b) + 1));
          // A floor-based remainder takes the divisor's sign: mod(-7, 3) is -7 - 3*floor(-2.33) =
          // -7 + 9 = 2, where C#'s % would give -1.
          case "mod": return CompileBinaryFF(function, resolver, (f1, f2) => () => { double a = f1(), b = f2(); return a - b * Math.Floor(a / b); });
          case "power": return CompileBinary(function, resolver, Math.Pow);
          // With no arguments, max and min give 0 instead of letting LINQ throw on an empty
          // sequence.
          case "max": return CompileNAryFF(resolver, fs => () => fs.Length == 0 ? 0 : fs.Max(f => f()));
          case "min": return CompileNAryFF(resolver, fs => () => fs.Length == 0 ? 0 : fs.Min(f => f()));
          case "sum": return CompileNAryFF(resolver, fs => () => fs.Sum(f => f()));
          case "choose": return CompileChoose(resolver);

          case "concatenate": return CompileNAryFF(resolver, fs => () => string.Concat(fs.Select(f => f())));
          case "len": return CompileUnary(function, resolver, (string s) => (double)s.Length);
          case "value": return CompileUnary(function, resolver, (string s) => DoubleOrString.TryParseDouble(s, out double d) ? d : 0);
          case "lower": return CompileUnary(function, resolver, (string s) => s.ToLowerInvariant());
          case "upper": return CompileUnary(function, resolver, (string s) => s.ToUpperInvariant());
          case "trim": return CompileUnary(function, resolver, (string s) => s.Trim());
          case "char": return CompileUnary(function, resolver, (double x) => ((char)CastToInt(x)).ToString());
          // An empty string gives 0; otherwise the result is the UTF-16 code of the first
          // character.
          case "code": return CompileUnary(function, resolver, (string s) => s.Length > 0 ? (double)s[0] : 0);
          // Counts are clamped to the string's length, so left("abc", 5) is "abc", and
          // right("abcd", 2) takes Substring(2), which is "cd".
          case "left": return CompileBinary(function, resolver, (string s, double n) => s.Substring(0, Math.Clamp(CastToInt(n), 0, s.Length)));
          case "right": return CompileBinary(function, resolver, (string s, double n) => s.Substring(s.Length - Math.Clamp(CastToInt(n), 0, s.Length)));
          // A negative count repeats zero times, giving "".
          case "rept": return CompileBinary(function, resolver, (string s, double n) => string.Concat(Enumerable.Repeat(s, Math.Max(0, CastToInt(n)))));
          case "find": return CompileBinary(function, resolver, (string what, string text) => {
              // The search is ordinal and the result 1-based, so find("b", "abc") is 2; a miss
              // throws when the formula runs, not when it compiles.
              int index = text.IndexOf(what, StringComparison.Ordinal);
              if (index < 0)
                throw new AnimationError(context, $"find: '{what}' not found");
              return index + 1.0;
            });

          case "animate": return Animate(resolver, 0.5, 0, 0, 0);
          case "animateslow": return Animate(resolver, 1.0, 0, 0, 0);
          case "animatefast": return Animate(resolver, 0.25, 0, 0, 0);
          case "animatecustom":
            // Arguments 1 to 3 are read below, so with fewer than five arguments the lazy error
            // comes before any indexing.
            if (args.Count < 5)
              return new AnimationError(context, "animatecustom: function call needs at least five arguments").Lazy();
            return Animate(resolver, CatchExceptionAndReturnZero(resolver, args, 1), CatchExceptionAndReturnZero(resolver, args, 2),
                           CatchExceptionAndReturnZero(resolver, args, 3), 3);
          case "alert":
            {
              // Each argument is compiled as text, and the joined message is built only when the
              // resolver calls the function it is given; the call itself evaluates to 0.
              var messages = args.Select(a => a.Compile(resolver).ComputeString).ToArray();
              resolver.Alert(() => string.Join(" ", messages.Select(m => m())));
              return ValueBuilder.ZeroValue;
            }
        }
        // Any name not matched above, a misspelt one included, compiles to an error value.
        return new AnimationError(context, $"unknown function '{function}'").Lazy();
      }

      private ValueBuilder CompileSequence(IResolver resolver)
      {
        // An empty sequence is 0; otherwise, on every evaluation, each argument but the last runs
        // for its side effects before the last is computed, and the last decides the type.
        if (args.Count == 0)
          return ValueBuilder.ZeroValue;
        var compiled = args.Select(a => a.Compile(resolver)).ToArray();
        var last = compiled[compiled.Length - 1];
        void ComputeFirsts()
        {
          for (int i = 0; i < compiled.Length - 1; i++)
            compiled[i].ComputeVoid();
        }
        return new ValueBuilder(() => { ComputeFirsts(); return last.ComputeDouble(); },
                                () => { ComputeFirsts(); return last.ComputeString(); },
                                last.ResolvesToDouble);
      }

      private ValueBuilder CompileIf(IResolver resolver)
      {
        if (args.Count < 2)
          return new AnimationError(context, "if: function call needs at least two arguments").Lazy();
        var test = args[0].Compile(resolver).ComputeDouble;
        var if_true = args[1].Compile(resolver);
        // A missing else branch is 0; the type comes from the then-branch alone, so if(t, "a", 3)
        // reads as a string.
        var if_false = args.Count > 2 ? args[2].Compile(resolver) : ValueBuilder.ZeroValue;
        // The test is recomputed on each evaluation, and only the chosen branch is computed.
        return new ValueBuilder(() => test() != 0 ? if_true.ComputeDouble() : if_false.ComputeDouble(),
                                () => test() != 0 ? if_true.ComputeString() : if_false.ComputeString(),
                                if_true.ResolvesToDouble);
      }

      private ValueBuilder CompileChoose(IResolver resolver)
      {
        if (args.Count < 2)
          return new AnimationError(context, "choose: function call needs at least two arguments").Lazy();
        var index = args[0].Compile(resolver).ComputeDouble;
        var choices = args.Skip(1).Select(a => a.Compile(resolver)).ToArray();
        ValueBuilder Pick()
        {
          // The index is recomputed on each evaluation and is 1-based: choose(2, a, b, c) picks b,
          // while an index of 0 or 4 throws at that moment.
          int i = CastToInt(index());
          if (i < 1 || i > choices.Length)
            throw new AnimationError(context, $"choose: index {i} out of range");
          return choices[i - 1];
        }
        // The natural type is that of the first choice, whichever choice is picked.
        return new ValueBuilder(() => Pick().ComputeDouble(), () => Pick().ComputeString(), choices[0].ResolvesToDouble);
      }
    }
  }
}
