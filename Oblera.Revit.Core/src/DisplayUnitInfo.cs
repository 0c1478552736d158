/*
 * Turns Revit unit data into DisplayUnitInfo records, each holding three strings: the spec id, the
 * unit id and the unit's label. Records come from three places: a single parameter, the current
 * format options of a document, or every valid unit of every measurable spec. All of them are
 * built through CreateDisplayUnitInfo, which looks up labels through a static cache.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Linq;
using Oblera.Util;

namespace Oblera.Revit.Core
{
    internal sealed class DisplayUnitInfo
    {
        internal readonly string Spec;
        internal readonly string Type;
        internal readonly string Label;

        internal DisplayUnitInfo(string spec, string type, string label)
        {
            this.Spec = spec;
            this.Type = type;
            this.Label = label;
        }
    }

    internal static class DisplayUnitInfoExtensions
    {
        /// <summary>
        /// Holds unit labels keyed by unit ForgeTypeId, filled through GetOrCompute in GetLabel. It
        /// is static, so it is shared by every call in the process.
        /// </summary>
        private static readonly Dictionary<ForgeTypeId, string> LabelCache = new Dictionary<ForgeTypeId, string>();

        internal const string NoSpec = "";
        internal const string NoType = "";
        internal const string NoLabel = "";
        /// <summary>
        /// A single shared instance returned by GetParameterDisplayUnitInfo for parameters whose
        /// spec is not one of those HasDisplayUnitType accepts.
        /// </summary>
        internal static readonly DisplayUnitInfo EmptyDisplayUnitInfo = new DisplayUnitInfo(NoSpec, NoType, NoLabel);


        // ForgeTypeId extensions:
        internal static string GetDutString(this ForgeTypeId dut) =>
            dut.TypeId;

        // specs are measurable, therefore used with GetValidUnits.

        // Parameter extensions:
        internal static ForgeTypeId GetParameterDut(this Parameter p) =>
            p.GetUnitTypeId();

        // FormatOptions extensions:
        internal static ForgeTypeId GetFormatOptionsDut(this FormatOptions f) =>
            f.GetUnitTypeId();

        internal static string GetSpecString(this ForgeTypeId spec) =>
            spec.TypeId;

        internal static IList<ForgeTypeId> GetValidSpecDuts(this ForgeTypeId spec) =>
            UnitUtils.GetValidUnits(spec);

        // Definition extensions:
        internal static ForgeTypeId GetDefinitionSpec(this Definition definition) =>
            definition.GetDataType();

        /// <summary>
        /// GetDocumentDisplayUnitInfo asks the document's Units for format options for each spec in
        /// this list.
        /// </summary>
        internal static IList<ForgeTypeId> GetModifiableSpecs() => Units.GetModifiableSpecs();

        // UnitUtils extensions:
        internal static IList<ForgeTypeId> GetAllSpecs() => UnitUtils.GetAllMeasurableSpecs();

        /// <summary>
        /// Looks up the unit's display label through LabelUtils.GetLabelForUnit on a cache miss.
        /// </summary>
        private static string GetLabel(this ForgeTypeId dut) => LabelCache.GetOrCompute(dut, LabelUtils.GetLabelForUnit);

        // DisplayUnitInfo extension:
        internal static DisplayUnitInfo CreateDisplayUnitInfo(ForgeTypeId spec, ForgeTypeId dut) =>
            new DisplayUnitInfo(spec?.GetSpecString() ?? NoSpec, dut.GetDutString(), dut.GetLabel());

        // Misc extensions:
        internal static bool HasDisplayUnitType(this Definition definition)
        {
            var spec = definition.GetDataType();

            // Only these nine specs count as having a display unit; any other data type, such as
            // text, returns false.
            return
                spec == SpecTypeId.Length ||
                spec == SpecTypeId.Area ||
                spec == SpecTypeId.Volume ||
                spec == SpecTypeId.Angle ||
                spec == SpecTypeId.Number ||
                spec == SpecTypeId.Force ||
                spec == SpecTypeId.LinearForce ||
                spec == SpecTypeId.AreaForce ||
                spec == SpecTypeId.Moment;
        }

        internal static DisplayUnitInfo GetParameterDisplayUnitInfo(this Parameter parameter)
        {
            var definition = parameter.Definition;
            // A null definition falls through ?? to false, so the parameter gets the empty record
            // instead of a null-reference failure.
            if (!(definition?.HasDisplayUnitType() ?? false))
            {
                return EmptyDisplayUnitInfo;
            }

            var spec = definition?.GetDefinitionSpec();
            // The unit comes from the parameter itself, while the spec comes from its definition.
            var dut = parameter.GetParameterDut();
            return CreateDisplayUnitInfo(spec, dut);
        }

        internal static IEnumerable<DisplayUnitInfo> GetDocumentDisplayUnitInfo(this Document document)
        {
            var units = document.GetUnits();

            // Deferred: units is captured now, but format options are read each time the result is
            // enumerated.
            return GetModifiableSpecs()
                .Select(spec =>
                {
                    var fo = units.GetFormatOptions(spec);
                    var dut = GetFormatOptionsDut(fo);
                    return CreateDisplayUnitInfo(spec, dut);
                });
        }

        internal static DictionaryOfLists<string, DisplayUnitInfo> GetAllDisplayUnitInfo()
        {
            var d = new DictionaryOfLists<string, DisplayUnitInfo>();

            // Produces one entry per measurable spec, keyed by the spec's TypeId. Its list holds
            // one record for each unit that UnitUtils.GetValidUnits allows for that spec.
            foreach (var spec in GetAllSpecs())
            {
                var duts = spec.GetValidSpecDuts();

                var dutInfo = duts
                    .Select(dut => CreateDisplayUnitInfo(spec, dut))
                    .ToList();

                d.Add(spec.GetSpecString(), dutInfo);
            }

            return d;
        }
    }
}
