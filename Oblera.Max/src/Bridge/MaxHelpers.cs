using System;
using Autodesk.Max.MaxPlus;
using Oblera.Math3d;
using Oblera.Max.BridgeUI;

namespace Oblera.Max.Bridge
{
    /// <summary>
    /// Creates scene objects in 3ds Max and converts OBLERA math types to Max ones.
    /// </summary>
    public static class MaxHelpers
    {
        /// <summary>
        /// Returns the given value, or throws when the host failed to create it.
        /// </summary>
        public static T Validate<T>(T value) where T : class
            => value ?? throw new InvalidOperationException($"3ds Max could not create a {typeof(T).Name}.");

        public static TriObject CreateTriObject() => new TriObject();

        public static INode CreateNode(TriObject triObject) => Core.CreateNode(triObject, "");

        public static INode CreateHelperNode(string name) => Core.CreateNode(null, name);

        public static INode SetMaxNodeTransform(INode node, Matrix3 m)
        {
            node.Transform = m;
            return node;
        }

        /// <summary>
        /// Creates the modifier and puts it on top of the node's stack.
        /// </summary>
        public static Modifier AddModifier(INode node, ModifierType modifierType)
        {
            var modifier = new Modifier(modifierType switch
            {
                ModifierType.VertexWeld => "Vertex_Weld",
                ModifierType.Smooth => "Smooth",
                ModifierType.EditMesh => "Edit_Mesh",
                ModifierType.EditPoly => "Edit_Poly",
                _ => throw new ArgumentOutOfRangeException(nameof(modifierType), modifierType, null),
            });
            node.AddModifier(modifier);
            return modifier;
        }

        public static FPValue CreateFloatFpValue(float value) => new FPValue(value);

        /// <summary>
        /// A new node sharing the node's object and material, placed with the given transform.
        /// </summary>
        public static INode CreateMaxNodeInstance(this INode node, Matrix4x4 transform)
            => SetMaxNodeTransform(node.CreateInstance(), transform.ToMatrix3());

        public static Point3 ToPoint3(this Vector3 v) => new Point3(v.X, v.Y, v.Z);

        /// <summary>
        /// Both use row vectors, so the 4x3 part carries over row by row.
        /// </summary>
        public static Matrix3 ToMatrix3(this Matrix4x4 m) => new Matrix3(
            new Point3(m.M11, m.M12, m.M13),
            new Point3(m.M21, m.M22, m.M23),
            new Point3(m.M31, m.M32, m.M33),
            new Point3(m.M41, m.M42, m.M43));
    }
}
