/*
 * Resolves the names in one dynamic component's formulas to cells and compiles the formulas into
 * ValueBuilders that read those cells when evaluated. A name qualified with a component is looked
 * up among the neighbors: 'parent', siblings under the same parent, and named children, compared
 * case-insensitively. An unqualified name uses the component itself. The parent and children come
 * from the two delegates given at construction. Compile with an Animations object installs it only
 * for that call, so any Animate or Alert made during that compile collects into it; outside such a
 * call they are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VRSketch4.DynComp
{
    /* Compiles the formulas of one dynamic component: names resolve to the cells of this
     * component, of its parent ("parent!x") or of a sibling/child component by its name ("door!x"). */
    public class CompilationContext : Parser.IResolver
    {
        public class Animation
        {
            public Cell cell;
            /// <summary>
            /// This is the count of animations already in the list when it was added, so 0 for the
            /// first.
            /// </summary>
            public int index;
            public int initial_state;
            public double speed, ease_in, ease_out;
            public double[] sequence;
            public bool force_inches;
        }

        public class Animations
        {
            public List<Animation> animations = new List<Animation>();
            public List<Func<string>> alerts = new List<Func<string>>();
        }

        readonly DynComponent dyncomp;
        readonly Func<DynComponent, DynComponent> get_parent;
        readonly Func<DynComponent, IEnumerable<DynComponent>> get_children;
        Animations current_animations;

        public CompilationContext(DynComponent dyncomp, Func<DynComponent, DynComponent> get_parent,
                                  Func<DynComponent, IEnumerable<DynComponent>> get_children)
        {
            this.dyncomp = dyncomp;
            this.get_parent = get_parent;
            this.get_children = get_children;
        }

        public List<string> ComponentNames => Neighbors().Select(kv => kv.Key).ToList();

        /// <summary>
        /// Yields 'parent' first, then siblings, then children. Because FindCell takes the first
        /// match, a sibling named like a child wins, and a component named 'parent' is shadowed by
        /// the real parent. Unnamed components can never be reached.
        /// </summary>
        IEnumerable<KeyValuePair<string, DynComponent>> Neighbors()
        {
            var parent = get_parent(dyncomp);
            if (parent != null)
            {
                yield return new KeyValuePair<string, DynComponent>("parent", parent);
                foreach (var sibling in get_children(parent))
                    if (sibling != dyncomp && !string.IsNullOrEmpty(sibling.name))
                        yield return new KeyValuePair<string, DynComponent>(sibling.name, sibling);
            }
            foreach (var child in get_children(dyncomp))
                if (!string.IsNullOrEmpty(child.name))
                    yield return new KeyValuePair<string, DynComponent>(child.name, child);
        }

        Cell FindCell(string component, string name)
        {
            var target = dyncomp;
            if (!string.IsNullOrEmpty(component))
            {
                component = component.Trim();
                // The match ignores case, so 'Door!x' finds a sibling named 'door'. With no
                // matching neighbor the name is unknown; it does not fall back to this component.
                target = Neighbors().FirstOrDefault(kv => string.Compare(kv.Key, component, true) == 0).Value;
                if (target == null)
                    return null;
            }
            Cell cell = null;
            // The name is normalized before the lookup, and a component whose variables map is
            // null resolves nothing.
            target.variables?.TryGetValue(Parser.Normalize(name), out cell);
            return cell;
        }

        public ValueBuilder Resolve(string context, string component, string name)
        {
            var cell = FindCell(component, name);
            if (cell == null)
                return new Parser.AnimationError(context, $"unknown attribute '{(component == null ? "" : component + "!")}{name}'").Lazy();
            // The delegates read cell.value each time they run, so a compiled formula sees later
            // changes to the cell. IsDouble, by contrast, is taken once, at compile time.
            return new ValueBuilder(() => cell.value.AsDouble, () => cell.value.AsString, cell.value.IsDouble);
        }

        public void Animate(string component, string name, double speed, double ease_in, double ease_out, double[] sequence)
        {
            // Outside Compile(formula, descr, animations) no collector is set, so the request is
            // ignored.
            if (current_animations == null)
                return;
            var cell = FindCell(component, name);
            // An unknown cell or an empty sequence is skipped without error.
            if (cell == null || sequence.Length == 0)
                return;
            current_animations.animations.Add(new Animation
            {
                cell = cell,
                index = current_animations.animations.Count,
                speed = speed,
                ease_in = ease_in,
                ease_out = ease_out,
                sequence = sequence,
            });
        }

        public void Alert(Func<string> lazy_message)
        {
            current_animations?.alerts.Add(lazy_message);
        }

        public Parser.Node Parse(string formula, string formula_descr)
        {
            // Neighbor names are recomputed on each parse, so renamed components are picked up.
            return new Parser(ComponentNames, formula_descr).Parse(formula);
        }

        public ValueBuilder Compile(Parser.Node node)
        {
            return node.Compile(this);
        }

        public ValueBuilder Compile(string formula, string formula_descr, Animations animations)
        {
            // The finally below clears the collector even when parsing throws, so a later compile
            // never adds to a stale list.
            current_animations = animations;
            try
            {
                return Compile(Parse(formula, formula_descr));
            }
            finally
            {
                current_animations = null;
            }
        }

        public IEnumerable<Cell> EnumDependencies(Parser.Node node)
        {
            // A set looks up each distinct name once. Names that match no cell are left out of the
            // result.
            var names = new HashSet<Parser.Name>();
            node.EnumNames(names);
            foreach (var pname in names)
            {
                var cell = FindCell(pname.component, pname.name);
                if (cell != null)
                    yield return cell;
            }
        }
    }
}
