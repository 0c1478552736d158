// Stand-in for 3ds Max (host program): modifiers by class name, each with a parameter block of named values.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Max.MaxPlus
{
    public class Modifier
    {
        /// <summary>
        /// The modifier classes this stand-in knows, with their parameters and defaults.
        /// </summary>
        private static readonly Dictionary<string, (string name, float value)[]> Classes = new Dictionary<string, (string, float)[]>
        {
            ["Vertex_Weld"] = new[] { ("threshold", 0.1f) },
            ["Smooth"] = new[] { ("threshold", 30f) },
            ["Edit_Mesh"] = new (string, float)[0],
            ["Edit_Poly"] = new (string, float)[0],
        };

        public Modifier(string className)
        {
            ClassName = className;
            ParameterBlock = new ParameterBlock(Classes[className].Select(p => new Parameter(p.name, new FPValue(p.value))));
        }

        public string ClassName { get; }

        public ParameterBlock ParameterBlock { get; }
    }

    public class ParameterBlock
    {
        public ParameterBlock(IEnumerable<Parameter> parameters) => Parameters = parameters.ToList();

        public IReadOnlyList<Parameter> Parameters { get; }

        /// <summary>
        /// Null when the block has no parameter of that name.
        /// </summary>
        public Parameter GetParamByName(string name) => Parameters.FirstOrDefault(p => p.Name == name);
    }

    public class Parameter
    {
        public Parameter(string name, FPValue value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public FPValue Value { get; private set; }

        public void SetValue(FPValue value) => Value = value;
    }

    /// <summary>
    /// A value passed to the host's function publishing; only floats are used here.
    /// </summary>
    public class FPValue
    {
        public FPValue(float f) => F = f;

        public float F { get; }

        public override string ToString() => F.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
