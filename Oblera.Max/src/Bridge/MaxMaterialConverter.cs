using System.Collections.Generic;
using System.Linq;
using Autodesk.Max.MaxPlus;
using Oblera.Format.Geometry;

namespace Oblera.Max.Bridge
{
    /// <summary>
    /// Makes Max materials from the scene's materials, once each: a plain material for one OBLERA
    /// material, a multi-material (sub-material i for Max material id i) for several.
    /// </summary>
    public class MaxMaterialConverter
    {
        private const string NoMaterial = "Default";

        private readonly ObleraScene _scene;
        private readonly Dictionary<int, Mtl> _materials = new Dictionary<int, Mtl>();
        private readonly Dictionary<string, Mtl> _multiMaterials = new Dictionary<string, Mtl>();

        public MaxMaterialConverter(ObleraScene scene)
        {
            _scene = scene;
        }

        /// <summary>
        /// The material for a mapping from CopyToMaxMesh, named after the material(s) it holds; null for an empty mapping.
        /// </summary>
        public Mtl GetMaxMaterial(IReadOnlyList<int> mapping)
        {
            if (mapping.Count == 0)
                return null;
            if (mapping.Count == 1)
                return GetMaxMaterial(mapping[0]);

            var key = string.Join(",", mapping);
            if (!_multiMaterials.TryGetValue(key, out var multi))
            {
                var subMaterials = mapping.Select(GetMaxMaterial).ToList();
                multi = new Mtl(string.Join(", ", subMaterials.Select(m => m.GetName().Contents())));
                for (var i = 0; i < subMaterials.Count; i++)
                    multi.SetSubMtl(i, subMaterials[i]);
                _multiMaterials.Add(key, multi);
            }
            return multi;
        }

        private Mtl GetMaxMaterial(int materialIndex)
        {
            if (_materials.TryGetValue(materialIndex, out var mtl))
                return mtl;

            var material = _scene.GetMaterial(materialIndex);
            mtl = new Mtl(material?.Name ?? NoMaterial);
            if (material != null)
            {
                mtl.Diffuse = new Color((float)material.Color.X, (float)material.Color.Y, (float)material.Color.Z);
                mtl.Opacity = 1f - (float)material.Transparency;
            }
            _materials.Add(materialIndex, mtl);
            return mtl;
        }
    }
}
