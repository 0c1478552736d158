/*
 * Pairs an untyped distance value with its unit string.
 */
namespace Oblera.Revit.Core
{
    internal sealed class AssetPropertyDistanceModel
    {
        public object Value;
        public string Unit;
    }
}
