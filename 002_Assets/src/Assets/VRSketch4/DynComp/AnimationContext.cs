/*
 * Builds click animations for dynamic components, starting from a group whose "onclick" attribute
 * holds a formula. Compiling that formula collects animations on cells. A dependency walk over
 * neighbouring groups then finds which position and rotation cells are affected and chains their
 * formulas into one recompute delegate in dependency order. ExtractAnimation later turns the
 * stored animations into an Action<double>: given elapsed time, it sets each animated cell by
 * eased interpolation and then runs recompute. DynComponent and CompilationContext objects are
 * cached per group inside one instance, so every formula shares the same cells. ComputeAnimations,
 * called by IsComplexAnimation, must run before ExtractAnimation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace VRSketch4.DynComp
{
    public class AnimationContext
    {
        GroupGeometry central_ggeom;
        /// <summary>
        /// Per-instance cache of the component built from each group, so that every lookup of a
        /// group yields the same cells.
        /// </summary>
        Dictionary<GroupGeometry, DynComponent> dyn_comps;
        Dictionary<DynComponent, CompilationContext> ctxs;
        CompilationContext.Animations animations;
        /// <summary>
        /// Multicast delegate built in Phase 2. Dependencies are appended before their dependants,
        /// so one call updates cells in a valid order.
        /// </summary>
        Action recompute;
        /// <summary>
        /// Position and rotation cells (x, y, z, rotx, roty, rotz) reached from the animated cells.
        /// </summary>
        List<Cell> animated_geometry_cells;

        public AnimationContext(GroupGeometry ggeom)
        {
            central_ggeom = ggeom;
            dyn_comps = new Dictionary<GroupGeometry, DynComponent>();
            ctxs = new Dictionary<DynComponent, CompilationContext>();
        }

        public static bool GroupIsClickable(GroupDefinition gdef)
        {
            return gdef.animation != null || HasGotOnClick(gdef);
        }

        /// <summary>
        /// True only when the group has dynamic component attributes with an "onclick" value that
        /// is not whitespace.
        /// </summary>
        public static bool HasGotOnClick(GroupDefinition gdef)
        {
            Dictionary<string, string> dcattrs;
            string formula;
            return gdef.TryGetDynCompAttributes(out dcattrs) &&
                  dcattrs.TryGetValue("onclick", out formula) &&
                  !string.IsNullOrWhiteSpace(formula);
        }

        /// <summary>
        /// Runs IsComplexAnimation on every group of the model tree, recursively, and logs any
        /// compile errors.
        /// </summary>
        internal static void DebugCompileAll()
        {
            DebugCompileAll(SceneLoader.Get<Model>().geometry.topggeom);
        }

        /// <summary>
        /// Outputs null and returns false when there is no onclick formula, when compiling fails,
        /// or when nothing is animated or alerted. Otherwise it returns true, unless the group has
        /// its own gdef.animation, there are no alerts, and exactly one animated geometry cell
        /// exists, belonging to anim_ggeom itself.
        /// </summary>
        public static bool IsComplexAnimation(GroupGeometry anim_ggeom, Action<string> report,
                                              out AnimationContext ac)
        {
            if (!HasGotOnClick(anim_ggeom.gdef))
            {
                ac = null;
                return false;
            }

            ac = new AnimationContext(anim_ggeom);
            if (!ac.ComputeAnimations(report))
            {
                ac = null;
                return false;
            }

            if (anim_ggeom.gdef.animation == null || ac.animations.alerts.Count > 0)
                return true;

            var agc = ac.animated_geometry_cells;
            return agc.Count != 1 || agc[0].component.ggeom != anim_ggeom;
        }

        static void DebugCompileAll(GroupGeometry ggeom)
        {
            AnimationContext ac;
            IsComplexAnimation(ggeom, s => Debug.LogError("DebugCompileAll: " + s), out ac);

            foreach (var child in ggeom.children)
                DebugCompileAll(child);
        }

        /// <summary>
        /// action_number selects the step of each animation's sequence. The returned end_time is
        /// the longest speed value, used as a duration, and alerts comes back null when the list is
        /// empty.
        /// </summary>
        public static void ExtractAnimation(AnimationContext animation_context, int action_number,
                                           out Action<double> activate_time, out double end_time,
                                           out List<Cell> animated_geometry_cells,
                                           out List<Func<string>> alerts)
        {
            var animations = animation_context.animations.animations;
            Action recompute = animation_context.recompute;

            // This floor keeps end_time positive even when every speed is 0 or negative.
            end_time = 0.01f;
            foreach (var ani in animations)
                end_time = Math.Max(end_time, ani.speed);

            // Starts null, and += on a null delegate creates it. With no animations and no
            // recompute, the result stays null.
            activate_time = null;
            foreach (var ani in animations)
            {
                // Example: for sequence [0, 90, 180] with initial_state 1, action 0 goes from 90
                // to 180, action 1 goes from 180 and wraps to 0, and action 2 uses index (1+2)%3=0
                // to go from 0 to 90.
                int next = (ani.initial_state + action_number) % ani.sequence.Length;
                double value1 = ani.sequence[next];
                if (++next == ani.sequence.Length)
                    next = 0;
                double value2 = ani.sequence[next];
                // ease_in and ease_out are percentages from 0 to 100, mapped here to 0..1.
                double k_ease_in = ani.ease_in * 0.01;
                double k_ease_out = ani.ease_out * 0.01;

                Cell cell = ani.cell;
                // Converts inch values into the component's unit for x, y and z only. For
                // centimetres k is 0.0254/0.01 = 2.54, so 10 becomes 25.4. For inch components k
                // is 1.
                if (ani.force_inches && (cell.name == "x" || cell.name == "y" || cell.name == "z"))
                {
                    double k = 0.0254 / cell.component.lengthunit;
                    value1 *= k;
                    value2 *= k;
                }

                // speed acts as a duration: t is scaled so time goes from 0 to 1 over speed, and
                // from 1 onward the cell holds value2.
                if (ani.speed > 0)
                {
                    double inverse_speed = 1 / ani.speed;
                    activate_time += (double t) => {
                        double time = t * inverse_speed;
                        double value;
                        if (time >= 1)
                        {
                            value = value2;
                        }
                        else
                        {
                            /* From https://easings.net:
                             *   easeInSine(x: number): number {
                             *     return 1 - cos((x * PI) / 2);
                             *   }
                             *   easeOutSine(x: number): number {
                             *     return sin((x * PI) / 2);
                             *   }
                             *
                             * now combined: for x in [0,1],
                             *
                             *   ex = x + (easeIn - x) * ease_in * (1-x) + (easeOut - x) * ease_out * x
                             *
                             * Our variation: ease_in/ease_out = 0..100, so we get it by dividing by 100.
                             */
                            double easeIn = Math.Sin((time - 1) * Math.PI / 2) + 1;
                            double easeOut = Math.Sin(time * Math.PI / 2);
                            // Example: at time 0.5 with ease_in 100 and ease_out 0, easeIn is
                            // about 0.293, so t2 = 0.5 + (0.293-0.5)·1·0.5 ≈ 0.396. With both at
                            // 0, t2 equals time, which gives linear motion.
                            double t2 = time + (easeIn - time) * k_ease_in * (1 - time) +
                                               (easeOut - time) * k_ease_out * time;
                            value = value1 + t2 * (value2 - value1);
                        }
                        cell.value = DoubleOrString.FromDouble(value);
                    };
                }
                else
                {
                    // A speed of zero or less jumps straight to value2 on every call.
                    activate_time += (Action<double>)((double t) => cell.value = DoubleOrString.FromDouble(value2));
                }
            }
            // Appended after every cell setter, so dependent cells are recomputed from this
            // frame's animated values.
            if (recompute != null)
                activate_time += (Action<double>)((double t) => recompute());

            animated_geometry_cells = animation_context.animated_geometry_cells;
            alerts = animation_context.animations.alerts;
            if (alerts.Count == 0)
                alerts = null;
        }

        /// <summary>
        /// Compiles the central onclick formula into animations, reporting and returning false on
        /// an AnimationError. It then finds the geometry cells that depend on the animated cells
        /// and builds recompute for them.
        /// </summary>
        bool ComputeAnimations(Action<string> report)
        {
            var central_cctxt = GetCompilationContext(GetDynComp(central_ggeom));

            animations = new CompilationContext.Animations();
            string formula = GetAttr(central_ggeom, "onclick");
            string formula_descr = $"component '{GetAttr(central_ggeom, "_name")}' in 'onclick' formula '{formula}'";
            try
            {
                central_cctxt.Compile(formula, formula_descr, animations).ComputeVoid();
            }
            catch (Parser.AnimationError error)
            {
                report(error.ToString());
                return false;
            }
            foreach (var ani in animations.animations)
            {
                // The starting step comes from the attribute "_onclick_stateN", where N is
                // index+1. A missing or unparsable value leaves 0, because TryParse writes 0 on
                // failure.
                string state_string = GetAttr(ani.cell.component.ggeom, $"_onclick_state{ani.index + 1}");
                int.TryParse(state_string, out ani.initial_state);
            }

            /* Phase 1 */
            var all_cells = new HashSet<Cell>(animations.animations.Select(anim => anim.cell));
            var all_cells_parsed = new HashSet<Cell>();
            var all_parsed_groups = new HashSet<GroupGeometry>();
            var cell_rev_dependencies = new Dictionary<Cell, HashSet<Cell>>();
            var cell_node = new Dictionary<Cell, Parser.Node>();
            // Worklist over animated cells. For each cell, formulas are parsed in its own group
            // and its neighbour groups, and the reverse dependencies found are then pushed, so
            // cells further away are reached transitively.
            var cells_todo = new Stack<Cell>(all_cells);
            while (cells_todo.Count > 0)
            {
                Cell n = cells_todo.Pop();
                // Skips cells already handled. This also stops cycles.
                if (!all_cells_parsed.Add(n))
                    continue;

                foreach (var ggeom in EnumNeighbors(n.component.ggeom))
                {
                    // Each group is parsed only once, and each cell belongs to one group, so
                    // cell_node.Add below never sees a duplicate key.
                    if (!all_parsed_groups.Add(ggeom))
                        continue;

                    CompilationContext cctxt = null;
                    var dyncomp = GetDynComp(ggeom);
                    foreach (var kv in dyncomp.variables)
                    {
                        string variable_name = kv.Key;
                        string formula1;
                        // Only variables with a "_<name>_formula" attribute get a parse node. The
                        // compilation context is created only once such a formula exists.
                        if (TryGetAttrFormula(ggeom, variable_name, out formula1))
                        {
                            if (cctxt == null)
                                cctxt = GetCompilationContext(dyncomp);
                            string formula_descr1 = $"component '{dyncomp.name}' in '{variable_name}' formula '{formula1}'";
                            var node = cctxt.Parse(formula1, formula_descr1);
                            cell_node.Add(kv.Value, node);

                            foreach (var dep in cctxt.EnumDependencies(node))
                            {
                                HashSet<Cell> revdeps;
                                if (!cell_rev_dependencies.TryGetValue(dep, out revdeps))
                                {
                                    revdeps = new HashSet<Cell>();
                                    cell_rev_dependencies.Add(dep, revdeps);
                                }
                                revdeps.Add(kv.Value);
                            }
                        }
                    }
                }
                // Pushes every cell whose formula reads n. These are taken from groups parsed so
                // far, including n's neighbours parsed just above.
                if (cell_rev_dependencies.TryGetValue(n, out HashSet<Cell> dependant_cells))
                {
                    foreach (var dcell in dependant_cells)
                        cells_todo.Push(dcell);
                }
            }

            /* Phase 2 */
            recompute = null;
            animated_geometry_cells = new List<Cell>();

            // Post-order walk: the node is removed before recursing, so each cell is compiled once
            // and cycles end. Dependencies append their updates to recompute before n does.
            void Propagate(Cell n)
            {
                Parser.Node node;
                if (!cell_node.TryGetValue(n, out node))
                    return;
                cell_node.Remove(n);

                var cctxt = GetCompilationContext(n.component);
                foreach (Cell dep in cctxt.EnumDependencies(node))
                    Propagate(dep);
                var fvalue = cctxt.Compile(node).ComputeDouble;
                recompute += delegate
                {
                    try
                    {
                        double value = fvalue();
                        // A value that is not finite, including a double too large for float,
                        // leaves the cell unchanged.
                        if (CheckFinite.IsFinite((float)value))
                            n.value = DoubleOrString.FromDouble(value);
                    }
                    catch (Parser.AnimationError error)
                    {
                        report(error.ToString());
                    }
                };
            }
            foreach (var n in all_cells)
                cell_node.Remove(n);    // don't progate central cells
            foreach (var n in all_cells_parsed)
            {
                string cellname = n.name;
                // Only geometry cells start propagation. Other formula cells are recomputed only
                // when a geometry cell depends on them.
                if (cellname == "x" || cellname == "rotx" || cellname == "y" || cellname == "roty" ||
                    cellname == "z" || cellname == "rotz")
                {
                    animated_geometry_cells.Add(n);
                    Propagate(n);
                }
            }
            // Drops the variable tables once propagation is done. The cells stay reachable through
            // animations, animated_geometry_cells and the recompute closures.
            foreach (var dyncomp in dyn_comps.Values)
                dyncomp.variables = null;

            // False means the click changes no geometry and raised no alerts.
            return animated_geometry_cells.Count > 0 || animations.alerts.Count > 0;
        }

        /// <summary>
        /// Creates contexts lazily. Parent and child lookups go through GetDynComp, so they reuse
        /// this instance's cached components, and a root group has no parent.
        /// </summary>
        CompilationContext GetCompilationContext(DynComponent dyncomp)
        {
            CompilationContext cctxt;
            if (!ctxs.TryGetValue(dyncomp, out cctxt))
            {
                cctxt = new CompilationContext(dyncomp,
                    dc => {
                        if (dc.ggeom.parent == null)
                            return null;
                        return GetDynComp(dc.ggeom.parent);
                    },
                    dc => {
                        return _children(dc);
                        // A local iterator, so the children are converted only when the context
                        // enumerates them.
                        IEnumerable<DynComponent> _children(DynComponent dyncomp1)
                        {
                            foreach (GroupGeometry ggeom in dyncomp1.ggeom.children)
                                yield return GetDynComp(ggeom);
                        }
                    });
                ctxs.Add(dyncomp, cctxt);
            }
            return cctxt;
        }

        /// <summary>
        /// Returns "" when the group has no dynamic attributes or lacks the key.
        /// </summary>
        public static string GetAttr(GroupGeometry ggeom, string key)
        {
            Dictionary<string, string> dcattrs;
            string result;
            if (!ggeom.gdef.TryGetDynCompAttributes(out dcattrs) ||
                    !dcattrs.TryGetValue(key, out result))
                return "";
            return result;
        }

        /// <summary>
        /// For key "x" this reads "_x_formula". Whitespace-only formulas count as absent.
        /// </summary>
        static bool TryGetAttrFormula(GroupGeometry ggeom, string key, out string formula)
        {
            formula = GetAttr(ggeom, $"_{key}_formula");
            return !string.IsNullOrWhiteSpace(formula);
        }

        /// <summary>
        /// Yields only attributes without a leading underscore. The underscore keys hold metadata
        /// such as _name, _lengthunits and formulas.
        /// </summary>
        static IEnumerable<KeyValuePair<string, string>> EnumAttrs(GroupGeometry ggeom)
        {
            Dictionary<string, string> dcattrs;
            if (ggeom.gdef.TryGetDynCompAttributes(out dcattrs))
            {
                foreach (var kv in dcattrs)
                    if (!kv.Key.StartsWith("_"))
                        yield return kv;
            }
        }

        public static bool CanBeAnimated(GroupDefinition gdef)
        {
            Dictionary<string, string> dcattrs;
            if (!gdef.TryGetDynCompAttributes(out dcattrs))
                return false;
            return dcattrs.ContainsKey("x") ||
                   dcattrs.ContainsKey("rotx") ||
                   dcattrs.ContainsKey("y") ||
                   dcattrs.ContainsKey("roty") ||
                   dcattrs.ContainsKey("z") ||
                   dcattrs.ContainsKey("rotz");
        }

        /// <summary>
        /// Builds the component on first use. The unit is metres per inch (0.0254) unless
        /// "_lengthunits" is CENTIMETERS in any letter case, which gives 0.01. Each visible
        /// attribute becomes a cell under its normalized name, and a name that normalizes to an
        /// existing one overwrites it.
        /// </summary>
        DynComponent GetDynComp(GroupGeometry ggeom)
        {
            DynComponent dyncomp;
            if (!dyn_comps.TryGetValue(ggeom, out dyncomp))
            {
                double lengthunit = 0.0254;
                {
                    string attr = GetAttr(ggeom, "_lengthunits");
                    if (string.Compare(attr, "CENTIMETERS", ignoreCase: true) == 0)
                        lengthunit = 0.01;
                }
                dyncomp = new DynComponent
                {
                    ggeom = ggeom,
                    name = GetAttr(ggeom, "_name"),
                    lengthunit = lengthunit
                };
                foreach (var kv in EnumAttrs(ggeom))
                {
                    string name = Parser.Normalize(kv.Key);
                    DoubleOrString dosvalue = DoubleOrString.Parse(kv.Value);
                    var cell = new Cell
                    {
                        component = dyncomp,
                        name = name,
                        value = dosvalue,
                    };
                    dyncomp.variables[name] = cell;
                }
                dyn_comps.Add(ggeom, dyncomp);
            }
            return dyncomp;
        }

        /// <summary>
        /// Yields the group, then its parent, its siblings and its children. Callers remove repeats
        /// themselves.
        /// </summary>
        IEnumerable<GroupGeometry> EnumNeighbors(GroupGeometry ggeom)
        {
            yield return ggeom;
            if (ggeom.parent != null)
            {
                yield return ggeom.parent;
                foreach (var child in ggeom.parent.children)
                    if (child != ggeom)
                        yield return child;
            }
            foreach (var child in ggeom.children)
                yield return child;
        }
    }
}
