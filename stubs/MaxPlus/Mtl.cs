// Stand-in for 3ds Max (host program): a material with a name, a diffuse colour, an opacity and sub-materials by material id.
using System.Collections.Generic;

namespace Autodesk.Max.MaxPlus
{
    public class Mtl
    {
        private readonly List<Mtl> _subMtls = new List<Mtl>();
        private readonly string _name;

        public Mtl(string name) => _name = name;

        public WStr GetName() => new WStr(_name);

        public Color Diffuse { get; set; } = new Color(0.5f, 0.5f, 0.5f);

        /// <summary>
        /// 1 is opaque, 0 fully transparent.
        /// </summary>
        public float Opacity { get; set; } = 1f;

        public int NumSubMtls => _subMtls.Count;

        public Mtl GetSubMtl(int i) => _subMtls[i];

        public void SetSubMtl(int i, Mtl mtl)
        {
            while (_subMtls.Count <= i)
                _subMtls.Add(null);
            _subMtls[i] = mtl;
        }
    }

    /// <summary>
    /// The host's string type.
    /// </summary>
    public class WStr
    {
        private readonly string _s;

        public WStr(string s) => _s = s;

        public string Contents() => _s;
    }

    public struct Color
    {
        public Color(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        public float R { get; }
        public float G { get; }
        public float B { get; }
    }
}
