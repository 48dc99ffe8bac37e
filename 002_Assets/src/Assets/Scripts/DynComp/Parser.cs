/*
 * Turns an expression program string into a tree of Node objects, then compiles that tree through
 * an IResolver into ValueBuilder closures that compute doubles or strings when invoked. Parse
 * drives Tokenize lazily through the _tokens enumerator, with a one-token lookahead kept in _kind
 * and _next by MoveNext. A recursive descent of ParseSemicolon, ParseCompare, ParseAdd, ParseMul
 * and ParseSingle builds Constant, Name and FuncCall nodes, and each operator becomes a FuncCall
 * named by its text. Failures are AnimationError exceptions, and Parse turns a final one into an
 * ErrorNode whose compiled value rethrows it when used. Tokenize records the closing quote of the
 * latest string literal, so Parse can escape that quote and retry when an inner quote cut a
 * literal short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VRSketch4.DynComp
{
  public partial class Parser
  {
    /// <summary>
    /// Everything compilation needs from outside: Name.Compile calls Resolve with the node's
    /// context and component, which is null without a 'Component!' prefix, and FuncCall.Animate
    /// reads ComponentNames and calls Animate.
    /// </summary>
    public interface IResolver
    {
      ValueBuilder Resolve(string context, string component, string name);
      List<string> ComponentNames { get; }
      void Animate(string component, string name, double speed, double ease_in, double ease_out, double[] sequence);
      /// <summary>
      /// The message arrives as a function, so the implementer decides whether and when its text is
      /// built.
      /// </summary>
      void Alert(Func<string> lazy_message);
    }

    /// <summary>
    /// Carries a parse or evaluation failure together with the parser context it came from;
    /// ToString renders it as 'context: msg'.
    /// </summary>
    public class AnimationError : Exception
    {
      readonly string context;
      readonly string msg;

      public AnimationError(string context, string msg)
      {
        this.context = context;
        this.msg = msg;
      }

      public override string ToString() => $"{context}: {msg}";

      /// <summary>
      /// The thunk throws this same instance when invoked, so a missing argument becomes an error
      /// only if that value is actually evaluated.
      /// </summary>
      public Func<double> LazyDouble() => () => throw this;

      /// <summary>
      /// Both the double and the string computation throw, so the failure surfaces at evaluation
      /// time rather than while compiling.
      /// </summary>
      public ValueBuilder Lazy() => ValueBuilder.FromDoubleOrString(() => throw this, () => throw this);
    }

    //---------------------------------------------------------------

    public abstract class Node
    {
      /// <summary>
      /// Parser context copied into every node; it is passed to IResolver.Resolve and prefixes
      /// AnimationError messages.
      /// </summary>
      public string context;

      /// <summary>
      /// Appends one line per node, with children indented two more spaces.
      /// </summary>
      internal abstract void Dump(string indent, List<string> output);
      /// <summary>
      /// Adds every Name node of this subtree to pnames; constants and error nodes add nothing.
      /// </summary>
      internal abstract void EnumNames(HashSet<Name> pnames);
      /// <summary>
      /// Builds the closures for this subtree once; later evaluation only invokes them.
      /// </summary>
      internal abstract ValueBuilder Compile(IResolver resolver);

      public ValueBuilder _TestCompile(IResolver resolver)
      {
        return Compile(resolver);
      }
    }

    //---------------------------------------------------------------

    public class ErrorNode : Node
    {
      public AnimationError error;

      internal override ValueBuilder Compile(IResolver resolver)
      {
        return error.Lazy();
      }

      internal override void Dump(string indent, List<string> output)
      {
        // Writes only the error text, without the indent.
        output.Add(error.ToString());
      }

      internal override void EnumNames(HashSet<Name> pnames)
      {
      }
    }

    //---------------------------------------------------------------

    public class Constant : Node
    {
      /// <summary>
      /// Null for string literals; numeric tokens and true/false hold their parsed value here.
      /// </summary>
      public double? dbl_value;
      /// <summary>
      /// Token text as written; for string literals it still includes the surrounding quotes.
      /// </summary>
      public string source_value;

      public bool IsStringLiteral { get => !dbl_value.HasValue; }

      internal override void EnumNames(HashSet<Name> pnames)
      {
      }

      internal override void Dump(string indent, List<string> output)
      {
        output.Add($"{indent}{source_value} ({dbl_value})");
      }

      internal override ValueBuilder Compile(IResolver resolver)
      {
        var str_value = source_value;
        // Strips one pair of enclosing quotes, so the literal "abc" yields abc; a lone quote stays
        // because the length must be at least 2.
        if (str_value.Length >= 2 && str_value.StartsWith("\"") && str_value.EndsWith("\""))
          str_value = str_value.Substring(1, str_value.Length - 2);

        if (!dbl_value.HasValue)
          return ValueBuilder.FromString(() => str_value);

        // Copied into a local so the closure captures the value rather than the node; 3.5 yields
        // 3.5 as a double and "3.5" as a string.
        double dbl_val = dbl_value.Value;
        return ValueBuilder.FromDoubleOrString(() => dbl_val, () => str_value);
      }
    }

    //---------------------------------------------------------------

    public class Name : Node
    {
      /// <summary>
      /// Text of the Component token before '!', kept in its original case, while attribute names
      /// arrive lowercased by Normalize.
      /// </summary>
      public string component;  // due to '!' operator
      public string name;

      internal override void Dump(string indent, List<string> output)
      {
        if (component == null)
          output.Add($"{indent}NonCompName: {name}");
        else
          output.Add($"{indent}CompName: {component} -> {name}");
      }

      internal override void EnumNames(HashSet<Name> pnames)
      {
        // Name does not override equality, so the set holds node instances, and two nodes with the
        // same text are both added.
        pnames.Add(this);
      }

      internal override ValueBuilder Compile(IResolver resolver)
      {
        return resolver.Resolve(context, component, name);
      }
    }

    //---------------------------------------------------------------

    public partial class FuncCall : Node
    {
      /// <summary>
      /// Function name as lowercased by the tokenizer, or operator text such as "+", "&lt;=" or ";"
      /// for operators the parser rewrites as calls.
      /// </summary>
      public string function;
      public List<Node> args;       // FUNCTION(arg1, arg2)

      const double RAD2DEG = 180.0 / Math.PI;
      const double DEG2RAD = Math.PI / 180.0;

      internal override void Dump(string indent, List<string> output)
      {
        output.Add($"{indent}FuncCall:{function}");
        foreach (var arg in args)
          arg.Dump(indent + "  ", output);
      }

      internal override void EnumNames(HashSet<Name> pnames)
      {
        foreach (var arg in args)
          arg.EnumNames(pnames);
      }

      /// <summary>
      /// The overloads differ only in delegate types: the argument is read through ComputeDouble or
      /// ComputeString to match f's input, and the result is wrapped with FromDouble or FromString
      /// to match its output. A missing argument gives a builder that throws when evaluated; extra
      /// arguments are never compiled.
      /// </summary>
      private ValueBuilder CompileUnary(string fname, IResolver resolver, Func<double,double> f)
      {
        if (args.Count < 1)
          return new AnimationError(context, fname + ": function call needs one argument").Lazy();
        var cf0 = args[0].Compile(resolver).ComputeDouble;
        return ValueBuilder.FromDouble(() => f(cf0()));
      }

      private ValueBuilder CompileUnary(string fname, IResolver resolver, Func<string, double> f)
      {
        if (args.Count < 1)
          return new AnimationError(context, fname + ": function call needs one argument").Lazy();
        var cf0 = args[0].Compile(resolver).ComputeString;
        return ValueBuilder.FromDouble(() => f(cf0()));
      }

      private ValueBuilder CompileUnary(string fname, IResolver resolver, Func<double, string> f)
      {
        if (args.Count < 1)
          return new AnimationError(context, fname + ": function call needs one argument").Lazy();
        var cf0 = args[0].Compile(resolver).ComputeDouble;
        return ValueBuilder.FromString(() => f(cf0()));
      }

      private ValueBuilder CompileUnary(string fname, IResolver resolver, Func<string, string> f)
      {
        if (args.Count < 1)
          return new AnimationError(context, fname + ": function call needs one argument").Lazy();
        var cf0 = args[0].Compile(resolver).ComputeString;
        return ValueBuilder.FromString(() => f(cf0()));
      }

      /// <summary>
      /// Passes the argument's thunk itself to ff, so ff decides whether and when the argument is
      /// evaluated; with no argument the thunk throws when called.
      /// </summary>
      private ValueBuilder CompileUnaryFF(string opname, IResolver resolver, Func<Func<double>,Func<double>> ff)
      {
        var f1 = (args.Count > 0) ? args[0].Compile(resolver).ComputeDouble : new AnimationError(context, $"{opname}: needs at least one argument").LazyDouble();
        return ValueBuilder.FromDouble(ff(f1));
      }

      /// <summary>
      /// Same pattern as CompileUnary with two arguments; arguments past the second are never
      /// compiled.
      /// </summary>
      private ValueBuilder CompileBinary(string fname, IResolver resolver, Func<double, double, double> f)
      {
        if (args.Count < 2)
          return new AnimationError(context, fname + ": function call needs two arguments").Lazy();
        var cf0 = args[0].Compile(resolver).ComputeDouble;
        var cf1 = args[1].Compile(resolver).ComputeDouble;
        return ValueBuilder.FromDouble(() => f(cf0(), cf1()));
      }

      private ValueBuilder CompileBinary(string fname, IResolver resolver, Func<double, double, string> f)
      {
        if (args.Count < 2)
          return new AnimationError(context, fname + ": function call needs two arguments").Lazy();
        var cf0 = args[0].Compile(resolver).ComputeDouble;
        var cf1 = args[1].Compile(resolver).ComputeDouble;
        return ValueBuilder.FromString(() => f(cf0(), cf1()));
      }

      private ValueBuilder CompileBinary(string fname, IResolver resolver, Func<string, double, string> f)
      {
        if (args.Count < 2)
          return new AnimationError(context, fname + ": function call needs two arguments").Lazy();
        var cf0 = args[0].Compile(resolver).ComputeString;
        var cf1 = args[1].Compile(resolver).ComputeDouble;
        return ValueBuilder.FromString(() => f(cf0(), cf1()));
      }

      private ValueBuilder CompileBinary(string fname, IResolver resolver, Func<string, string, double> f)
      {
        if (args.Count < 2)
          return new AnimationError(context, fname + ": function call needs two arguments").Lazy();
        var cf0 = args[0].Compile(resolver).ComputeString;
        var cf1 = args[1].Compile(resolver).ComputeString;
        return ValueBuilder.FromDouble(() => f(cf0(), cf1()));
      }

      private ValueBuilder CompileBinary(string fname, IResolver resolver, Func<string, string, string> f)
      {
        if (args.Count < 2)
          return new AnimationError(context, fname + ": function call needs two arguments").Lazy();
        var cf0 = args[0].Compile(resolver).ComputeString;
        var cf1 = args[1].Compile(resolver).ComputeString;
        return ValueBuilder.FromString(() => f(cf0(), cf1()));
      }

      /// <summary>
      /// Each missing argument gets its own throwing thunk, so an error fires only if ff calls that
      /// thunk.
      /// </summary>
      private ValueBuilder CompileBinaryFF(string fname, IResolver resolver, Func<Func<double>,Func<double>,Func<double>> ff)
      {
        var f1 = (args.Count > 0) ? args[0].Compile(resolver).ComputeDouble : new AnimationError(context, $"{fname}: needs two arguments").LazyDouble();
        var f2 = (args.Count > 1) ? args[1].Compile(resolver).ComputeDouble : new AnimationError(context, $"{fname}: needs two arguments").LazyDouble();
        return ValueBuilder.FromDouble(ff(f1, f2));
      }

      /// <summary>
      /// Compiles every argument, possibly none, and hands the array of thunks to ff.
      /// </summary>
      private ValueBuilder CompileNAryFF(IResolver resolver, Func<Func<double>[],Func<double>> ff)
      {
        var cf = args.Select(a => a.Compile(resolver).ComputeDouble).ToArray();
        return ValueBuilder.FromDouble(ff(cf));
      }

      private ValueBuilder CompileNAryFF(IResolver resolver, Func<Func<string>[], Func<string>> ff)
      {
        var cf = args.Select(a => a.Compile(resolver).ComputeString).ToArray();
        return ValueBuilder.FromString(ff(cf));
      }

      private static int CastToInt(double d)
      {
        try {
          return (int)d;
        } catch {
          return 0;
        }
      }

      /// <summary>
      /// Compiles and evaluates the argument at once instead of returning a closure. An
      /// AnimationError, or a value that CheckFinite.IsFinite rejects after narrowing to float,
      /// yields 0, while other exceptions, such as an index past the list, pass through.
      /// </summary>
      private double CatchExceptionAndReturnZero(IResolver resolver, List<Node> args, int index)
      {
        try {
          var x = args[index].Compile(resolver).ComputeDouble();
          if (CheckFinite.IsFinite((float)x))
            return x;
        } catch (AnimationError) {
        }
        return 0;
      }

      /// <summary>
      /// Triggers the animation during compilation: the target comes from the first argument and
      /// the sequence from the arguments after the first 1 + skip, each evaluated now.
      /// resolver.Animate runs before the constant zero builder is returned, so an AnimationError
      /// from those arguments escapes Compile.
      /// </summary>
      private ValueBuilder Animate(IResolver resolver, double speed, double ease_in, double ease_out, int skip)
      {
        if (args.Count < 1)
          return new AnimationError(context, "if: function call needs at least two arguments").Lazy();

        string component, name;
        if (args[0] is Name name_a) {
          component = name_a.component;
          name = name_a.name;
        } else if (args[0] is Constant const_a && const_a.IsStringLiteral) {
          component = null;
          name = const_a.source_value;
        } else
          return new AnimationError(context, "'ANIMATEXXX()' first argument must be an attribute name").Lazy();

        // if there's no '!' find a DynComp name and split the string
        if (String.IsNullOrEmpty(component) && name.StartsWith("\"") && name.EndsWith("\"") && name.Length > 2) {
          // Example with "Red ! height" and Red in ComponentNames: after stripping, FindNextName
          // finds '!' at 4, backs over the space to 3 and matches Red at 0..3; the loop below
          // stops just past the '!' at 5, leaving component Red and name height.
          name = name.Substring(1, name.Length - 2).Trim();

          var ix = FindNextName(0, name, resolver.ComponentNames);
          // A miss returns int.MaxValue, so the string stays a plain attribute name with no
          // component.
          if (ix.stop < name.Length) {
            component = name.Substring(ix.start, ix.stop - ix.start);

            int len = ix.stop;
            while (name[len++] != '!')
              ; // we can skip white space
            name = name.Substring(len).Trim();
          }
        }

        // ToArray below evaluates each remaining argument exactly once, here.
        var cargs = args.Skip(1 + skip).Select(cf => cf.Compile(resolver).ComputeDouble());
        resolver.Animate(component, name, speed, ease_in, ease_out, cargs.ToArray());
        return ValueBuilder.ZeroValue;
      }

      /// <summary>
      /// result_lt, result_eq and result_gt give the 1-or-0 answer for each ordering, so one method
      /// serves every comparison operator.
      /// </summary>
      private ValueBuilder CompileCmp(IResolver resolver, bool result_lt, bool result_eq, bool result_gt)
      {
        if (args.Count < 2)
          return new AnimationError(context, "comparison operator needs two arguments").Lazy();

        var c_arg1 = args[0].Compile(resolver);
        var c_arg2 = args[1].Compile(resolver);
        // The branch depends only on whether the first argument resolves to a double; the second
        // is read to match.
        if (c_arg1.ResolvesToDouble) {
          var c_arg1_d = c_arg1.ComputeDouble;
          var c_arg2_d = c_arg2.ComputeDouble;
          return ValueBuilder.FromDouble(() => {
            int cmp = c_arg1_d().CompareTo(c_arg2_d());
            bool b = (cmp < 0 ? result_lt :
                      cmp == 0 ? result_eq :
                      result_gt);
            return b ? 1 : 0;
          });
        } else {
          var c_arg1_s = c_arg1.ComputeString;
          var c_arg2_s = c_arg2.ComputeString;
          var c_arg2_d = c_arg2.ComputeDouble;
          return ValueBuilder.FromDouble(() => {
            string s1 = c_arg1_s();
            int cmp;
            // Decided on each evaluation: if the first string parses as a number, both sides
            // compare numerically, so "10" against 9 is greater; otherwise ordinal order applies,
            // so "abc" against "abd" is less.
            if (Double.TryParse(s1, out double d1))
              cmp = d1.CompareTo(c_arg2_d());
            else
              cmp = String.CompareOrdinal(s1, c_arg2_s());
            bool b = (cmp < 0 ? result_lt :
                      cmp == 0 ? result_eq :
                      result_gt);
            return b ? 1 : 0;
          });
        }
      }

      /// <summary>
      /// One instance shared by every FuncCall node.
      /// </summary>
      static System.Random random_generator = new System.Random();
    }

    //---------------------------------------------------------------

    public enum EKind
    {
      Op,             // op
      Name,
      Component,      // Name!
      StringLiteral,  // const string
      /// <summary>
      /// Tokenize never yields this; MoveNext sets it once the token stream is exhausted.
      /// </summary>
      EOF,
    }

    //---------------------------------------------------------------

    struct Range
    {
      /// <summary>
      /// stop is exclusive; both are int.MaxValue when no component name was found.
      /// </summary>
      public int start, stop;
    }

    //---------------------------------------------------------------

    struct Token
    {
      public EKind kind;
      public string token;
    }

    //---------------------------------------------------------------

    static Range FindNextName(int start, string source, List<string> component_names)
    {
      // Scans each '!' after start, backs up over spaces before it, and returns the first
      // component name, compared case-insensitively, that ends there and begins at or after start.
      // The scan begins at start + 1, so a '!' at start itself is not considered.
      int at = start;

      while (++at < source.Length) {
        if (source[at] == '!') {
          // we have found a '!' operator, see if there is a Component
          // name in front of the '!'.

          int stop = at;
          while (stop > 0 && source[stop - 1] == ' ')
            --stop;

          // Names are tried in list order and the first match wins, so for names ending alike the
          // earlier entry decides.
          foreach (var cname in component_names) {
            if (stop - cname.Length >= start &&
                String.Compare(source.Substring(stop - cname.Length, cname.Length), cname, true) == 0 &&
                cname.Length > 0) {
              return new Range() {
                start = stop - cname.Length,
                stop = stop,
              };
            }
          }
        }
      }

      return new Range { start = int.MaxValue, stop = int.MaxValue };
    }

    //---------------------------------------------------------------

    List<string> _component_names;
    string _context;

    /// <summary>
    /// Lazy token stream: tokens are produced only as MoveNext pulls them, so tokenizer side
    /// effects run one token ahead of the parser.
    /// </summary>
    IEnumerator<Token> _tokens;
    EKind _kind;
    /// <summary>
    /// Text of the current lookahead token; empty at end of input.
    /// </summary>
    string _next;
    /// <summary>
    /// Position, in the source given to Parse, of the closing quote of the latest tokenized string
    /// literal; 0 when that literal was unterminated or no literal has been seen.
    /// </summary>
    int _automatic_escape_at;

    /// <summary>
    /// Lowercases with the invariant culture; applied to operator and name tokens but not to
    /// component names or string literals.
    /// </summary>
    public static string Normalize(string value)
    {
      var r = value.ToLowerInvariant();
      return r;
    }

    public Parser(List<string> component_names, string context)
    {
      _component_names = component_names;
      _context = context;
    }

    //: Separate the expression program into tokens.
    IEnumerable<Token> Tokenize(string source)
    {
      // terminate the expression program with an EOF marker
      source += "\0";

      // The appended NUL keeps lookahead such as source[i] in range; a NUL already inside the
      // source also ends tokenizing there.
      int i = 0;
      // start = -1 forces a search at i = 0.
      var nname = new Range() { start = -1 };

      for (;;) {
        int start = i;

        // check if there's a DynComp Name in the upcoming text...
        if (i > nname.start) // only if we've passed the last name
          nname = FindNextName(i, source, _component_names);

        // A component name is emitted only when tokenizing reaches its exact start; if a literal
        // or a longer name runs past it, the next iteration searches again from the new position.
        if (i == nname.start) {
          // found Name! (skipping white space)
          i = nname.stop; // skip name and trailing white space
          // The token holds just the name, without the trailing spaces or the '!'.
          yield return new Token() {
            kind = EKind.Component,
            token = source.Substring(start, i - start)
          };
          // skip '!' separator and white space
          while (source[i++] != '!')
            ;
          continue;
        }

        char sourceChar = source[i++];
        switch (sourceChar) {
          case '\x9':
          case '\xB':
          case '\xA':
          case ' ':
            // white space
            break;

          case '"':
            // const string literal (require matching '"')
            {
              int start2 = i - 1;

              // A quote preceded by a backslash does not end the literal.
              while (source[i] != '\0' && (source[i] != '"' || source[i-1] == '\\'))
                ++i;

              // take the trailing '"'
              ++i;

              string literal = source.Substring(start2, i - start2);
              _automatic_escape_at = 0;
              // i - 1 is now either the closing quote or the appended NUL.
              switch (source[i - 1]) {
                case '"':
                  // closing '"' found
                  _automatic_escape_at = i - 1;
                  break;
                case '\0':
                  // add what we got to the string
                  --i;
                  // An unterminated literal gets its NUL replaced by a closing quote, and i steps
                  // back so the NUL ends tokenizing next.
                  literal = literal.Substring(0, literal.Length - 1) + "\"";
                  break;
                default:
                  Debug.LogError("Parser.cs bug");
                  break;
              }
              // The token keeps its outer quotes; only escaped inner quotes are unescaped.
              literal = literal.Replace("\\\"", "\"");

              yield return new Token() {
                kind = EKind.StringLiteral,
                token = literal,
              };
            }
            break;

          // one-character delimiters
          case '+':
          case '-':
          case '*':
          case '/':
          case '(':
          case ')':
          case ',':
          case ';':
          case '&':
          case '=':
            yield return new Token() {
              kind = EKind.Op,
              token = Normalize(source.Substring(start, i - start))
            };
            break;

          // two-character delimiters
          case '<':
            // Yields "<=" or "<>"; reading source[i] is fine even at the end because of the NUL.
            if (source[i] == '=' || source[i] == '>')
              ++i;
            yield return new Token() {
              kind = EKind.Op,
              token = Normalize(source.Substring(start, i - start))
            };
            break;

          case '>':
            if (source[i] == '=')
              ++i;
            yield return new Token() {
              kind = EKind.Op,
              token = Normalize(source.Substring(start, i - start))
            };
            break;

          // end of file
          case '\0':
            yield break;

          // anything else is an element
          default:
            // '!' and '.' are not delimiters, so 3.14 stays one token, and so does a!b when a is
            // no known component.
            while (i < source.Length &&
                source[i] != ' ' &&
                source[i] != '\t' &&
                source[i] != '\n' &&
                source[i] != '=' &&
                source[i] != '<' &&
                source[i] != '>' &&
                source[i] != '&' &&
                source[i] != '(' &&
                source[i] != ')' &&
                source[i] != '*' &&
                source[i] != '/' &&
                source[i] != ';' &&
                source[i] != ',' &&
                source[i] != '\x9' &&
                source[i] != '\xB' &&
                source[i] != '\xA' &&
                source[i] != '(' &&
                source[i] != ')' &&
                source[i] != '+' &&
                source[i] != '-' &&
                source[i] != '"' &&   // end literal
                source[i] != '\0') {
              ++i;
            }
            yield return new Token() {
              kind = EKind.Name,
              token = Normalize(source.Substring(start, i - start))
            };
            break;
        }
      }
    }

    private void MoveNext()
    {
      if (_tokens.MoveNext()) {
        _kind = _tokens.Current.kind;
        _next = _tokens.Current.token;
      } else {
        _kind = EKind.EOF;
        _next = "";
      }
    }

    /// <summary>
    /// Parses one operand starting at the current token and returns with the lookahead on the token
    /// after it.
    /// </summary>
    private Node ParseSingle()
    {
      switch (_kind) {
        case EKind.Op:
          switch (_next) {
            // unary '+'   e.g. +3
            // unary '-'   e.g. -4
            // unary '*'   e.g. *(n-1)
            // unary '/'   e.g. /(n-1)
            // unary '&'   e.g. &a (treat a as a string literal)
            case "+":
            case "-":
            case "*":
            case "/":
            // The operand is a single ParseSingle, so -a*b parses as (-a)*b and the prefix
            // operator binds tighter than any binary one.
            case "&":
              {
                var op = _next;
                MoveNext();
                // unary operator, implement as a function call

                return new FuncCall() {
                  context = _context,
                  function = op,
                  args = new List<Node>() { ParseSingle() },
                };
              }

            // Named sub-expression  e.g. ( RED ! V )
            case "(":
              MoveNext();
              var result = ParseCompare();
              // A missing ')' breaks out to the 'unexpected' error below.
              if (_next != ")")
                break;
              MoveNext();
              return result;
          }
          throw new AnimationError(_context, $"unexpected '{_next}'");

        // name of a DynComp component
        case EKind.Component:
          string comp_name = _next;
          MoveNext();
          // The attribute after '!' must be a Name token; a literal or an operator there is an
          // error.
          if (_kind != EKind.Name)
            throw new AnimationError(_context, $"'{comp_name}!' must be followed by attribute name");
          var name = _next;
          MoveNext();
          return new Name() {
            context = _context,
            component = comp_name,
            name = name,
          };

        // Name that is either a constant or an implied component/artefact name.
        case EKind.Name:
          name = _next;
          MoveNext();
          // A token TryParseDouble accepts is a constant even when '(' follows; that '(' is left
          // for the caller.
          if (DoubleOrString.TryParseDouble(name, out var dbl))
            // name is a constant value. 3.14f or "true" etc
            return new Constant() {
              context = _context,
              source_value = name,
              dbl_value = dbl,
            };
          else if (_next == "(") {
            MoveNext();

            var args = new List<Node>();
            // f() gives an empty argument list; a trailing comma as in f(a,) is accepted, because
            // the loop ends on the ')' after it.
            while (_next != ")") {
              args.Add(ParseCompare());
              if (_next == ",")
                MoveNext();
              else if (_next == ")")
                break;
              else
                throw new AnimationError(_context, "expected ',' or ')', got '" + _next + "'");
            }

            MoveNext();
            return new FuncCall() {
              context = _context,
              function = name,
              args = args
            };
          } else if (string.Compare(name, "true", ignoreCase: true) == 0)
            return new Constant() {
              context = _context,
              source_value = "true",
              dbl_value = 1,
            };
          else if (string.Compare(name, "false", ignoreCase: true) == 0)
            return new Constant() {
              context = _context,
              source_value = "false",
              dbl_value = 0,
            };
          else
            return new Name() {
              context = _context,
              component = null,   // use context when resolving
              name = name,
            };

        case EKind.StringLiteral:
          // const string literal
          name = _next;
          MoveNext();
          // dbl_value stays null, which marks this Constant as a string literal.
          return new Constant() {
            context = _context,
            source_value = name,
          };
      }

      // Reached only for EOF, e.g. input ending right after a binary operator such as "1 +".
      throw new AnimationError(_context, "unexpected " + _kind);
    }

    private Node ParseMul()
    {
      var result = ParseSingle();

      // Left-associative: a/b/c becomes a call / on the result of a/b and c.
      while (_next == "*" || _next == "/") {
        var op = _next;
        MoveNext();

        result = new FuncCall() {
          context = _context,
          function = op,
          args = new List<Node>() { result, ParseSingle() },
        };
      }

      return result;
    }

    private Node ParseAdd()
    {
      var result = ParseMul();

      // '&' shares precedence with '+' and '-'.
      while (_next == "+" || _next == "-" || _next == "&") {
        var op = _next;
        MoveNext();

        result = new FuncCall() {
          context = _context,
          function = op,
          args = new List<Node>() { result, ParseMul() }
        };
      }

      return result;
    }

    private Node ParseCompare()
    {
      var result = ParseAdd();

      // Lowest binary level; chained comparisons nest leftwards, so a<b<c compares the 1 or 0 from
      // a<b with c.
      while (_next == "<" || _next == ">" || _next == "<=" || _next == ">=" || _next == "=" || _next == "<>") {
        var op = _next;
        MoveNext();

        result = new FuncCall() {
          context = _context,
          function = op,
          args = new List<Node>() { result, ParseAdd() }
        };
      }

      return result;
    }

    private Node ParseSemicolon()
    {
      // Wraps all statements in one FuncCall named ";"; empty statements and extra semicolons are
      // skipped, and empty input yields a call with no arguments.
      var args = new List<Node>();

      for (; ; ) {
        while (_next == ";")
          MoveNext();

        if (_kind == EKind.EOF)
          break;

        args.Add(ParseCompare());

        if (_kind == EKind.EOF)
          break;
        // After each statement only ';' or end of input may follow.
        if (_next != ";")
          throw new AnimationError(_context, "unexpected '" + _next + "'");
      }

      return new FuncCall() {
        context = _context,
        function = ";",
        args = args
      };
    }

    public Node Parse(string source)
    {
      Node result;
      try {
        for ( ; ; ) {
          // Reset on each pass so only a literal closed in this pass can be escaped.
          _automatic_escape_at = 0;
          _tokens = Tokenize(source).GetEnumerator();
          MoveNext();

          try {
            result = ParseSemicolon();
            break;
          } catch (AnimationError) {
            if (_automatic_escape_at == 0)                                        // can't recover from this one
              throw;
            // Only an unescaped closing quote is escaped, one per pass; the loop ends when parsing
            // succeeds or one of these checks rethrows.
            if (source[_automatic_escape_at] != '"' || source[_automatic_escape_at - 1] == '\\')
              throw;
            // Example: "a "b" c" with outer quotes first fails on name b, so the quote at 3 gets a
            // backslash; the next pass fails on c, so the quote at 6 gets one; the third pass
            // reads the whole text as one literal.
            source = source.Substring(0, _automatic_escape_at) + "\\" + source.Substring(_automatic_escape_at);
          }
        }
      } catch (AnimationError e) {
        // Any remaining parse error becomes an ErrorNode, so Parse returns a node instead of
        // throwing AnimationError.
        result = new ErrorNode() { context = _context, error = e };
      } catch (System.StackOverflowException) {
        result = new ErrorNode() { context = _context, error = new AnimationError(_context, "failed to parse") };                  
      }
      return result;
    }
  }
}
