// Stand-in for RhinoCommon's Rhino namespace: RhinoDoc (a document: its object, material and block tables, units and
// tolerances), RhinoApp (command-line output and the command dispatch RunScript), RhinoMath, UnitSystem.
using System;
using System.Collections.Generic;
using Rhino.Commands;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    /// <summary>RhinoCommon's unit systems, with their documented values.</summary>
    public enum UnitSystem
    {
        None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7,
        Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Decimeters = 14, Yards = 19, Unset = 255,
    }

    public class RhinoDoc
    {
        RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Materials = new MaterialTable();
            InstanceDefinitions = new InstanceDefinitionTable(this);
        }

        /// <summary>A new empty document not shown in any view (the template is not read here).</summary>
        public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new RhinoDoc();

        /// <summary>The document that commands run on.</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        public ObjectTable Objects { get; }
        public MaterialTable Materials { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;

        string custom_unit_name = "";
        double custom_meters_per_unit = 1.0;

        /// <summary>Makes the model units custom units of 'metersPerCustomUnit' metres (geometry is not scaled here).</summary>
        public bool SetCustomUnitSystem(bool modelUnits, string customUnitName, double metersPerCustomUnit, bool scale)
        {
            if (!modelUnits || !(metersPerCustomUnit > 0)) return false;
            ModelUnitSystem = UnitSystem.CustomUnits;
            custom_unit_name = customUnitName ?? "";
            custom_meters_per_unit = metersPerCustomUnit;
            return true;
        }

        /// <summary>True when the model units are custom units, with their name and size in metres.</summary>
        public bool GetCustomUnitSystem(bool modelUnits, out string customUnitName, out double metersPerCustomUnit)
        {
            bool custom = modelUnits && ModelUnitSystem == UnitSystem.CustomUnits;
            customUnitName = custom ? custom_unit_name : "";
            metersPerCustomUnit = custom ? custom_meters_per_unit : RhinoMath.MetersPerUnit(ModelUnitSystem);
            return custom;
        }
    }

    public static class RhinoApp
    {
        /// <summary>A line on Rhino's command line: here, standard output.</summary>
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Runs the commands of a script (names separated by white space) on the active document: each name is
        /// looked up among the English names of the loaded commands, case-insensitively, after Rhino's "_" (English
        /// name) and "-" (scripted) prefixes. False if a name is unknown or a command does not succeed.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            bool ok = true;
            foreach (var word in script.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = word.TrimStart('_', '-');
                var mode = word.TrimStart('_').StartsWith('-') ? RunMode.Scripted : RunMode.Interactive;
                if (echo)
                    WriteLine($"Command: {word}");
                var command = Command.Find(name);
                if (command == null)
                {
                    WriteLine($"Unknown command: {word}");
                    ok = false;
                    continue;
                }
                ok &= command.ExecuteCommand(RhinoDoc.ActiveDoc, mode) == Result.Success;
            }
            return ok;
        }
    }

    public static class RhinoMath
    {
        /// <summary>The size of one unit in metres (1 for None, Unset and CustomUnits, whose size the document holds).</summary>
        public static double MetersPerUnit(UnitSystem units)
        {
            switch (units)
            {
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Decimeters: return 1e-1;
                case UnitSystem.Kilometers: return 1e3;
                case UnitSystem.Microinches: return 0.0254e-6;
                case UnitSystem.Mils: return 0.0254e-3;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.Miles: return 1609.344;
                default: return 1.0;
            }
        }
    }
}
