namespace Oblera.Revit.Core
{
    internal static partial class Tessellation
    {
        private partial class Line2DAndBoundingBox
        {
            /// <summary>
            /// True when the two segments cross or touch; the boxes are compared first, as most
            /// pairs lie apart.
            /// </summary>
            public bool Intersects(Line2DAndBoundingBox other)
                => _boundingBox.Intersects(other._boundingBox) && _line.Intersects(other._line);
        }
    }
}
