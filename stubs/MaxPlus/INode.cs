// Stand-in for 3ds Max (host program): a scene node with a name, a parent, a world transform, an object and a material.
using System.Collections.Generic;

namespace Autodesk.Max.MaxPlus
{
    public class INode
    {
        private readonly List<INode> _children = new List<INode>();
        private INode _parent;

        internal INode(string name, TriObject obj, bool isHelper)
        {
            Name = name;
            Object = obj;
            IsHelper = isHelper;
        }

        public string Name { get; set; }

        public bool IsHelper { get; }

        /// <summary>
        /// The geometry this node shows; instances share one object (and so its modifiers).
        /// </summary>
        public TriObject Object { get; }

        /// <summary>
        /// The node's world transform; re-parenting keeps it, as in the host.
        /// </summary>
        public Matrix3 Transform { get; set; } = Matrix3.Identity;

        public Point3 Position
        {
            get => Transform.GetTrans();
            set => Transform = Transform.SetTrans(value);
        }

        /// <summary>
        /// Setting null hangs the node below the scene root.
        /// </summary>
        public INode Parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value ?? Core.RootNode;
                _parent?._children.Add(this);
            }
        }

        public IReadOnlyList<INode> Children => _children;

        public IReadOnlyList<Modifier> Modifiers => Object?.Modifiers ?? new List<Modifier>();

        private Mtl _material;

        public void SetName(string name) => Name = name;

        public void SetParent(INode parent) => Parent = parent;

        public void SetMaterial(Mtl mtl) => _material = mtl;

        public Mtl GetMaterial() => _material;

        /// <summary>
        /// Puts the modifier on top of the object's stack.
        /// </summary>
        public void AddModifier(Modifier modifier) => Object.Modifiers.Add(modifier);

        /// <summary>
        /// A new node sharing this node's object and material, under the root.
        /// </summary>
        public INode CreateInstance()
        {
            var node = Core.CreateNode(Object, Name);
            node.SetMaterial(_material);
            return node;
        }
    }
}
