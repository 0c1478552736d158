// Stand-in for the Revit API (host program): specs, units and their labels, from a small table of the
// stand-in's own. Values are stored in internal units (feet, square feet, cubic feet, radians).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:number-2.0.0");
        public static ForgeTypeId Force { get; } = new ForgeTypeId("autodesk.spec.aec.structural:force-2.0.0");
        public static ForgeTypeId LinearForce { get; } = new ForgeTypeId("autodesk.spec.aec.structural:linearForce-2.0.0");
        public static ForgeTypeId AreaForce { get; } = new ForgeTypeId("autodesk.spec.aec.structural:areaForce-2.0.0");
        public static ForgeTypeId Moment { get; } = new ForgeTypeId("autodesk.spec.aec.structural:moment-2.0.0");
    }

    /// <summary>The stand-in's table: per spec, its units (the first is the default) with factor from internal units, label and symbol.</summary>
    internal static class UnitTable
    {
        internal sealed class UnitInfo
        {
            internal UnitInfo(string name, double factor, string label, string symbol)
            {
                Id = new ForgeTypeId($"autodesk.unit.unit:{name}-1.0.1"); Name = name; Factor = factor; Label = label; Symbol = symbol;
            }
            internal ForgeTypeId Id { get; }
            internal string Name { get; }
            internal double Factor { get; }
            internal string Label { get; }
            internal string Symbol { get; }
        }

        private static UnitInfo U(string name, double factor, string label, string symbol) => new UnitInfo(name, factor, label, symbol);

        internal static readonly IReadOnlyList<(ForgeTypeId Spec, string Name, UnitInfo[] Units)> Specs = new[]
        {
            (SpecTypeId.Length, "length", new[] { U("feetFractionalInches", 1, "Feet and fractional inches", "'"), U("feet", 1, "Feet", "'"), U("inches", 12, "Inches", "\""),
                U("meters", 0.3048, "Meters", "m"), U("centimeters", 30.48, "Centimeters", "cm"), U("millimeters", 304.8, "Millimeters", "mm") }),
            (SpecTypeId.Area, "area", new[] { U("squareFeet", 1, "Square feet", "ft²"), U("squareMeters", 0.09290304, "Square meters", "m²") }),
            (SpecTypeId.Volume, "volume", new[] { U("cubicFeet", 1, "Cubic feet", "ft³"), U("cubicMeters", 0.028316846592, "Cubic meters", "m³") }),
            (SpecTypeId.Angle, "angle", new[] { U("degrees", 180 / Math.PI, "Degrees", "°"), U("radians", 1, "Radians", "rad") }),
            (SpecTypeId.Number, "number", new[] { U("general", 1, "General", ""), U("fixed", 1, "Fixed", "") }),
            (SpecTypeId.Force, "force", new[] { U("kilonewtons", 0.0003048, "Kilonewtons", "kN"), U("newtons", 0.3048, "Newtons", "N") }),
            (SpecTypeId.LinearForce, "linearForce", new[] { U("kilonewtonsPerMeter", 0.001, "Kilonewtons per meter", "kN/m"), U("newtonsPerMeter", 1, "Newtons per meter", "N/m") }),
            (SpecTypeId.AreaForce, "areaForce", new[] { U("kilonewtonsPerSquareMeter", 0.0032808398950131233, "Kilonewtons per square meter", "kN/m²"), U("pascals", 3.2808398950131233, "Pascals", "Pa") }),
            (SpecTypeId.Moment, "moment", new[] { U("kilonewtonMeters", 0.00009290304, "Kilonewton meters", "kN-m"), U("newtonMeters", 0.09290304, "Newton meters", "N-m") }),
        };

        private static UnitInfo Find(ForgeTypeId unit) => unit == null ? null : Specs.SelectMany(s => s.Units).FirstOrDefault(u => u.Id == unit);

        internal static ForgeTypeId DefaultUnit(ForgeTypeId spec) => Specs.FirstOrDefault(s => s.Spec == spec).Units?[0].Id;
        internal static double FromInternal(ForgeTypeId unit) => Find(unit)?.Factor ?? 1;
        internal static string Symbol(ForgeTypeId unit) => Find(unit)?.Symbol ?? string.Empty;
        internal static string Label(ForgeTypeId unit) => Find(unit)?.Label ?? string.Empty;

        /// <summary>A spec by short name ("length") or full id.</summary>
        internal static ForgeTypeId SpecByName(string name) =>
            Specs.FirstOrDefault(s => s.Name == name || s.Spec.TypeId == name).Spec ?? (string.IsNullOrEmpty(name) ? new ForgeTypeId() : new ForgeTypeId(name));

        /// <summary>A unit by short name ("meters") or full id.</summary>
        internal static ForgeTypeId UnitByName(string name) =>
            Specs.SelectMany(s => s.Units).FirstOrDefault(u => u.Name == name || u.Id.TypeId == name)?.Id ?? new ForgeTypeId(name);
    }

    public static class UnitUtils
    {
        public static IList<ForgeTypeId> GetAllMeasurableSpecs() => UnitTable.Specs.Select(s => s.Spec).ToList();

        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => UnitTable.Specs.Any(s => s.Spec == specTypeId);

        public static IList<ForgeTypeId> GetValidUnits(ForgeTypeId specTypeId) =>
            UnitTable.Specs.Where(s => s.Spec == specTypeId).SelectMany(s => s.Units).Select(u => u.Id).ToList();

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitTable.FromInternal(unitTypeId);

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / UnitTable.FromInternal(unitTypeId);
    }

    public static class LabelUtils
    {
        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitTable.Label(unitTypeId);

        public static string GetLabelForSpec(ForgeTypeId specTypeId)
        {
            var name = UnitTable.Specs.FirstOrDefault(s => s.Spec == specTypeId).Name ?? string.Empty;
            return name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
    }

    public class FormatOptions
    {
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        internal ForgeTypeId UnitTypeId { get; }
        public double Accuracy { get; set; } = 0.01;
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
    }

    /// <summary>The document's display units per spec.</summary>
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();

        internal Units() { }

        public static IList<ForgeTypeId> GetModifiableSpecs() => UnitUtils.GetAllMeasurableSpecs();

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            _options.TryGetValue(specTypeId, out var o) ? o : new FormatOptions(UnitTable.DefaultUnit(specTypeId) ?? new ForgeTypeId());

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }
}
