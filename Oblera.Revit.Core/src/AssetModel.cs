/*
 * Holds a named asset value with an optional library name and nested child properties.
 */
using System.Collections.Generic;

namespace Oblera.Revit.Core
{
    internal sealed class AssetModel
    {
        public string LibraryName;
        public string Name;
        public object Value;
        public List<AssetModel> Properties = new List<AssetModel>();
    }
}
