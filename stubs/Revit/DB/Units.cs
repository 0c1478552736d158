// Stand-in for the Revit API (host program): specs, units and their labels, from a small table of the
// stand-in's own.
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

    /// <summary>The stand-in's table: per spec, its units (the first is the default) with their labels.</summary>
    internal static class UnitTable
    {
        private static (string Name, string Label)[] U(params string[] nameLabel) =>
            Enumerable.Range(0, nameLabel.Length / 2).Select(i => (nameLabel[2 * i], nameLabel[2 * i + 1])).ToArray();

        internal static readonly IReadOnlyList<(ForgeTypeId Spec, string Name, (string Name, string Label)[] Units)> Specs = new[]
        {
            (SpecTypeId.Length, "length", U("feetFractionalInches", "Feet and fractional inches", "feet", "Feet", "inches", "Inches",
                "meters", "Meters", "centimeters", "Centimeters", "millimeters", "Millimeters")),
            (SpecTypeId.Area, "area", U("squareFeet", "Square feet", "squareMeters", "Square meters")),
            (SpecTypeId.Volume, "volume", U("cubicFeet", "Cubic feet", "cubicMeters", "Cubic meters")),
            (SpecTypeId.Angle, "angle", U("degrees", "Degrees", "radians", "Radians")),
            (SpecTypeId.Number, "number", U("general", "General", "fixed", "Fixed")),
            (SpecTypeId.Force, "force", U("kilonewtons", "Kilonewtons", "newtons", "Newtons")),
            (SpecTypeId.LinearForce, "linearForce", U("kilonewtonsPerMeter", "Kilonewtons per meter", "newtonsPerMeter", "Newtons per meter")),
            (SpecTypeId.AreaForce, "areaForce", U("kilonewtonsPerSquareMeter", "Kilonewtons per square meter", "pascals", "Pascals")),
            (SpecTypeId.Moment, "moment", U("kilonewtonMeters", "Kilonewton meters", "newtonMeters", "Newton meters")),
        };

        internal static ForgeTypeId UnitId(string name) => new ForgeTypeId($"autodesk.unit.unit:{name}-1.0.1");

        internal static ForgeTypeId DefaultUnit(ForgeTypeId spec) =>
            Specs.Where(s => s.Spec == spec).Select(s => UnitId(s.Units[0].Name)).FirstOrDefault();

        internal static string Label(ForgeTypeId unit) =>
            Specs.SelectMany(s => s.Units).FirstOrDefault(u => UnitId(u.Name) == unit).Label ?? string.Empty;

        /// <summary>A spec by short name ("length") or full id.</summary>
        internal static ForgeTypeId SpecByName(string name) =>
            Specs.FirstOrDefault(s => s.Name == name || s.Spec.TypeId == name).Spec ?? new ForgeTypeId(name);

        /// <summary>A unit by short name ("meters") or full id.</summary>
        internal static ForgeTypeId UnitByName(string name) =>
            Specs.SelectMany(s => s.Units).Any(u => u.Name == name) ? UnitId(name) : new ForgeTypeId(name);
    }

    public static class UnitUtils
    {
        /// <summary>
        /// Only the nine specs of the stub's table count as measurable here, whereas Revit returns
        /// its full list of measurable specs.
        /// </summary>
        public static IList<ForgeTypeId> GetAllMeasurableSpecs() => UnitTable.Specs.Select(s => s.Spec).ToList();

        internal static bool IsMeasurableSpec(ForgeTypeId specTypeId) => UnitTable.Specs.Any(s => s.Spec == specTypeId);

        /// <summary>
        /// A spec that is not in the table gives an empty list here, whereas Revit throws an
        /// ArgumentException for a spec that is not measurable.
        /// </summary>
        public static IList<ForgeTypeId> GetValidUnits(ForgeTypeId specTypeId) =>
            UnitTable.Specs.Where(s => s.Spec == specTypeId).SelectMany(s => s.Units).Select(u => UnitTable.UnitId(u.Name)).ToList();
    }

    public static class LabelUtils
    {
        /// <summary>
        /// A unit that is not in the table gives an empty string here, whereas Revit throws for an
        /// id that is not a unit.
        /// </summary>
        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitTable.Label(unitTypeId);
    }

    public class FormatOptions
    {
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        internal ForgeTypeId UnitTypeId { get; }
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

        internal void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }
}
