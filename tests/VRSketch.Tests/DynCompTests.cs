/*
 * Exercises the dynamic-component formula pipeline: a formula is parsed by Parser, compiled
 * against a stub resolver that maps names to fixed numbers and logs animation calls, and then
 * evaluated. Malformed formulas are expected to raise Parser.AnimationError from a call that
 * compiles and then computes. Groups built from attribute pairs go through AnimationContext to
 * check that an onclick ANIMATE drives its cell and a child formula that depends on it.
 */
using System;
using System.Collections.Generic;
using VRSketch4;
using VRSketch4.DynComp;
using Xunit;

namespace VRSketch.Tests
{
    public class DynCompTests
    {
        /// <summary>
        /// Stub resolver: it looks names up in the cells table and records each Animate call as one
        /// line of text that tests compare.
        /// </summary>
        class Resolver : Parser.IResolver
        {
            public Dictionary<string, double> cells = new Dictionary<string, double>();
            public List<string> animated = new List<string>();
            public List<string> ComponentNames { get; } = new List<string> { "Door" };

            public ValueBuilder Resolve(string context, string component, string name)
            {
                // Unqualified names are keyed bare and qualified ones as "component!name". The
                // LenX case reads the cell "lenx", so it relies on names arriving lowercased.
                string key = component == null ? name : component + "!" + name;
                if (!cells.TryGetValue(key, out double value))
                    return new Parser.AnimationError(context, $"unknown name '{key}'").Lazy();
                return ValueBuilder.FromDouble(() => value);
            }

            public void Animate(string component, string name, double speed, double ease_in, double ease_out, double[] sequence)
            {
                // With a null component the text starts with "!", giving "!rotz 2 10 20 0,90" for
                // the ANIMATECUSTOM test.
                animated.Add($"{component}!{name} {speed} {ease_in} {ease_out} {string.Join(",", sequence)}");
            }

            public void Alert(Func<string> lazy_message) { }
        }

        static ValueBuilder Compile(string formula, Resolver resolver = null)
        {
            // The context "ctx" is what reported errors start with, as the error test checks with
            // "ctx:".
            return new Parser(new List<string> { "Door" }, "ctx").Parse(formula)._TestCompile(resolver ?? new Resolver());
        }

        [Fact]
        public void FormulasEvaluateWithPrecedenceFunctionsAndReferences()
        {
            Assert.Equal(7, Compile("1 + 2 * 3").ComputeDouble());
            Assert.Equal(9, Compile("(1 + 2) * 3").ComputeDouble());
            Assert.Equal(-2, Compile("-2").ComputeDouble());
            Assert.Equal(5, Compile("MAX(1, 5, 3)").ComputeDouble());
            Assert.Equal(20, Compile("IF(1 > 2, 10, 20)").ComputeDouble());
            Assert.Equal("ab", Compile("\"a\" & \"b\"").ComputeString());
            Assert.Equal("say \"hi\" now", Compile("\"say \"hi\" now\"").ComputeString());     // inner quotes escaped
            // A true comparison evaluates to the number 1.
            Assert.Equal(1, Compile("\"abc\" < \"abd\"").ComputeDouble());

            var resolver = new Resolver();
            resolver.cells["lenx"] = 4;
            resolver.cells["Door!x"] = 10;
            Assert.Equal(8, Compile("LenX * 2", resolver).ComputeDouble());
            Assert.Equal(11, Compile("Door!x + 1", resolver).ComputeDouble());
        }

        [Fact]
        public void AnimateCallsReachTheResolverWithTheirSequence()
        {
            var resolver = new Resolver();
            // The arguments are the name "rotz", speed 2, ease-in 10, ease-out 20, and then the
            // sequence 0, 90.
            Compile("ANIMATECUSTOM(\"rotz\", 2, 10, 20, 0, 90)", resolver).ComputeVoid();
            Assert.Equal(new[] { "!rotz 2 10 20 0,90" }, resolver.animated);
        }

        [Fact]
        public void ErrorsAreReportedWhenTheValueIsComputed()
        {
            var error = Assert.Throws<Parser.AnimationError>(() => Compile("1 +").ComputeDouble());
            Assert.StartsWith("ctx:", error.ToString());
            Assert.Throws<Parser.AnimationError>(() => Compile("NOSUCHFUNCTION(1)").ComputeDouble());
            Assert.Throws<Parser.AnimationError>(() => Compile("missing + 1").ComputeDouble());
        }
    
        /// <summary>
        /// Attributes come as name/value pairs. A given parent gets this group as its only child,
        /// replacing any earlier children.
        /// </summary>
        static GroupGeometry Group(GroupGeometry parent, params string[] attrs)
        {
            var gdef = new GroupDefinition();
            gdef.SetAllDynCompAttrs(attrs);
            var ggeom = new GroupGeometry(null, gdef, Matrix4x4d.identity, null, false, false) { parent = parent };
            if (parent != null)
                parent.children = new[] { ggeom };
            return ggeom;
        }

        [Fact]
        public void OnClickAnimatesACellAndTheFormulasThatDependOnIt()
        {
            var door = Group(null, "_name", "Door", "onclick", "ANIMATE(rotz, 0, 90)", "rotz", "0");
            // The handle's x follows the door's rotz doubled, so when rotz ends at 90, x ends at
            // 180.
            var handle = Group(door, "_name", "Handle", "x", "0", "_x_formula", "parent!rotz * 2");

            var reports = new List<string>();
            Assert.True(AnimationContext.IsComplexAnimation(door, reports.Add, out AnimationContext ac));
            Assert.Empty(reports);
            AnimationContext.ExtractAnimation(ac, 0, out Action<double> activate_time, out double end_time,
                                              out List<Cell> cells, out List<Func<string>> alerts);
            Assert.Equal(0.5, end_time);
            Assert.Null(alerts);
            activate_time(end_time);
            Assert.Equal(90, cells.Find(c => c.name == "rotz").value.AsDouble);
            Assert.Equal(180, cells.Find(c => c.name == "x").value.AsDouble);

            // The truncated ANIMATE call must be rejected, with exactly one report added to the
            // list.
            var broken = Group(null, "_name", "Broken", "onclick", "ANIMATE(rotz, 0, ");
            Assert.False(AnimationContext.IsComplexAnimation(broken, reports.Add, out _));
            Assert.Single(reports);
        }
}
}
