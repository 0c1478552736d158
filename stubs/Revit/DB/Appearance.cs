// Stand-in for the Revit API (host program): a material's appearance asset, as far as the exporter reads it:
// the diffuse colour's connected bitmap and its file path.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The appearance (rendering) asset of a material; the loader adds one for each material with a texture.</summary>
    public class AppearanceAssetElement : Element
    {
        private readonly string _bitmapPath;

        internal AppearanceAssetElement(string bitmapPath) { _bitmapPath = bitmapPath; Name = "Appearance"; }

        /// <summary>A generic appearance whose "generic_diffuse" property connects to a bitmap asset.</summary>
        public Visual.Asset GetRenderingAsset()
        {
            var bitmap = new Visual.Asset(new Visual.AssetProperty[] { new Visual.AssetPropertyString("unifiedbitmap_Bitmap", _bitmapPath) });
            var diffuse = new Visual.AssetProperty("generic_diffuse", bitmap);
            return new Visual.Asset(new[] { diffuse });
        }
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        private readonly Asset _connected;
        internal AssetProperty(string name, Asset connected = null) { Name = name; _connected = connected; }
        public string Name { get; }
        public Asset GetSingleConnectedAsset() => _connected;
    }

    public class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString(string name, string value) : base(name) { Value = value; }
        public string Value { get; }
    }

    public class Asset
    {
        private readonly List<AssetProperty> _properties;
        internal Asset(IEnumerable<AssetProperty> properties) { _properties = properties.ToList(); }
        public AssetProperty FindByName(string name) => _properties.FirstOrDefault(p => p.Name == name);
    }
}
