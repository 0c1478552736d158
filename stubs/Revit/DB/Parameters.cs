// Stand-in for the Revit API (host program): parameters, their definitions and sets, bindings and global
// parameters. Values come from the model description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Parameter
    {
        internal Parameter(Definition definition, StorageType storageType, object value)
        {
            Definition = definition; StorageType = storageType; Value = value;
        }

        public Definition Definition { get; }
        public Element Element { get; internal set; }
        public StorageType StorageType { get; }
        internal object Value { get; set; }
        internal bool Shared { get; set; }
        internal Guid SharedGuid { get; set; }

        public ElementId Id => Definition is InternalDefinition d ? d.Id : ElementId.InvalidElementId;
        public bool IsShared => Shared;
        public bool IsReadOnly { get; internal set; }

        /// <summary>The shared parameter's GUID; throws for a parameter that is not shared.</summary>
        public Guid GUID => Shared ? SharedGuid : throw new InvalidOperationException("The parameter is not a shared parameter.");

        public bool HasValue => Value != null && !(Value is string s && s.Length == 0);

        public string AsString() => StorageType == StorageType.String ? Value as string : null;
        public int AsInteger() => StorageType == StorageType.Integer && Value != null ? Convert.ToInt32(Value, CultureInfo.InvariantCulture) : 0;
        public double AsDouble() => StorageType == StorageType.Double && Value != null ? Convert.ToDouble(Value, CultureInfo.InvariantCulture) : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId && Value is ElementId id ? id : ElementId.InvalidElementId;

        private ForgeTypeId GetUnitTypeIdOrNull()
        {
            var spec = Definition.GetDataType();
            if (!UnitUtils.IsMeasurableSpec(spec)) return null;
            return Element?.Document?.GetUnits().GetFormatOptions(spec).GetUnitTypeId() ?? UnitTable.DefaultUnit(spec);
        }

        /// <summary>The unit the document shows this parameter in; throws for a value that has no unit.</summary>
        public ForgeTypeId GetUnitTypeId() =>
            GetUnitTypeIdOrNull() ?? throw new InvalidOperationException("The parameter's value has no unit.");

        public override string ToString() => $"{Definition.Name} = {Value}";
    }

    public abstract class Definition
    {
        internal Definition(string name, ForgeTypeId dataType) { Name = name ?? string.Empty; DataType = dataType ?? new ForgeTypeId(); }

        public string Name { get; }
        internal ForgeTypeId DataType { get; }

        /// <summary>The spec of the value (for example SpecTypeId.Length), or an empty id for text and ids.</summary>
        public ForgeTypeId GetDataType() => DataType;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId dataType, ElementId id, BuiltInParameter builtInParameter)
            : base(name, dataType) { Id = id; BuiltInParameter = builtInParameter; }

        public ElementId Id { get; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid) : base(name, dataType) { GUID = guid; }

        public Guid GUID { get; }
    }

    public class ParameterSet
    {
        private readonly List<Parameter> _parameters;
        internal ParameterSet(IEnumerable<Parameter> parameters) { _parameters = parameters.ToList(); }

        public bool IsEmpty => _parameters.Count == 0;
        public ParameterSetIterator ForwardIterator() => new ParameterSetIterator(_parameters);
    }

    public class ParameterSetIterator : IDisposable
    {
        private readonly List<Parameter> _parameters;
        private int _index = -1;

        internal ParameterSetIterator(List<Parameter> parameters) { _parameters = parameters; }

        public object Current => _index >= 0 && _index < _parameters.Count ? _parameters[_index] : null;
        public bool MoveNext() => ++_index < _parameters.Count;
        public void Dispose() { }
    }

    public class ParameterMap
    {
        private readonly List<Parameter> _parameters;
        internal ParameterMap(IEnumerable<Parameter> parameters) { _parameters = parameters.ToList(); }

        public bool Contains(string key) => _parameters.Any(p => p.Definition.Name == key);

        /// <summary>The first parameter with that name; throws when there is none.</summary>
        public Parameter this[string key] => _parameters.FirstOrDefault(p => p.Definition.Name == key)
            ?? throw new KeyNotFoundException($"No parameter named '{key}'.");
    }

    /// <summary>How a project or shared parameter is bound to the categories of its elements.</summary>
    public abstract class ElementBinding { internal ElementBinding() { } }

    public class InstanceBinding : ElementBinding { internal InstanceBinding() { } }

    public class TypeBinding : ElementBinding { internal TypeBinding() { } }

    /// <summary>The project's parameter bindings, by definition.</summary>
    public class BindingMap
    {
        internal BindingMap() { }
        internal Dictionary<Definition, ElementBinding> Bindings { get; } = new Dictionary<Definition, ElementBinding>();
        public bool Contains(Definition key) => key != null && Bindings.ContainsKey(key);
        public ElementBinding get_Item(Definition key) => key != null && Bindings.TryGetValue(key, out var b) ? b : null;
    }

    public abstract class ParameterValue { }
    /// <summary>
    /// These value classes only let Value be read in this stub; in Revit, Value can also be set.
    /// </summary>
    public class IntegerParameterValue : ParameterValue { public IntegerParameterValue(int value) { Value = value; } public int Value { get; } }
    public class DoubleParameterValue : ParameterValue { public DoubleParameterValue(double value) { Value = value; } public double Value { get; } }
    public class StringParameterValue : ParameterValue { public StringParameterValue(string value) { Value = value; } public string Value { get; } }
    public class ElementIdParameterValue : ParameterValue { public ElementIdParameterValue(ElementId value) { Value = value; } public ElementId Value { get; } }
    public class NullParameterValue : ParameterValue { }

    public class GlobalParameter : Element
    {
        internal GlobalParameter() { }
        internal InternalDefinition Definition { get; set; }
        internal ParameterValue Value { get; set; } = new NullParameterValue();

        public bool IsReporting { get; internal set; }
        public Definition GetDefinition() => Definition;
        public ParameterValue GetValue() => Value;
    }

    public static class GlobalParametersManager
    {
        public static bool AreGlobalParametersAllowed(Document document) => document != null && !document.IsFamilyDocument;

        public static ISet<ElementId> GetAllGlobalParameters(Document document) =>
            new SortedSet<ElementId>(document.AllElements.OfType<GlobalParameter>().Select(g => g.Id));

    }
}
