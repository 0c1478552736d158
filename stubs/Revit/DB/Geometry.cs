// Stand-in for the Revit API (host program): geometry objects. Solids are made of planar faces with edge
// loops; triangulation, projection, evaluation and curve tessellation are real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class GeometryObject
    {
        /// <summary>A copy moved by the transform; geometry here is immutable, so copies share nothing mutable.</summary>
        internal virtual GeometryObject TransformedBy(Transform transform) => this;
    }

    /// <summary>The geometry of an element: solids, instances of symbol geometry, curves and polylines.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(_objects.Select(o => o.TransformedBy(transform)));

        internal override GeometryObject TransformedBy(Transform transform) => GetTransformed(transform);

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Symbol geometry placed by a transform (a family instance's shape).</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbolGeometry;

        internal GeometryInstance(ElementId symbolId, GeometryElement symbolGeometry, Transform transform)
        {
            SymbolId = symbolId; _symbolGeometry = symbolGeometry; Transform = transform;
        }

        internal ElementId SymbolId { get; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => _symbolGeometry;
        public GeometryElement GetInstanceGeometry() => _symbolGeometry.GetTransformed(Transform);

        internal override GeometryObject TransformedBy(Transform transform) =>
            new GeometryInstance(SymbolId, _symbolGeometry, transform * Transform);
    }

    /// <summary>Options for Element.get_Geometry.</summary>
    public class Options
    {
        /// <summary>
        /// Only these two settings exist here; Revit's Options also has DetailLevel and
        /// IncludeNonVisibleObjects, among others.
        /// </summary>
        public bool ComputeReferences { get; set; }
        public View View { get; set; }
    }

    /// <summary>A closed solid bounded by planar faces.</summary>
    public class Solid : GeometryObject
    {
        private readonly List<Face> _faces;

        internal Solid(IEnumerable<Face> faces) { _faces = faces.ToList(); }

        public FaceArray Faces => new FaceArray(_faces);

        /// <summary>Signed volume by the divergence theorem over the triangulated faces.</summary>
        public double Volume
        {
            get
            {
                double v = 0;
                // The volume is summed from each face's triangulation, and that triangulation
                // ignores inner loops here, so a face with holes also counts its openings; Revit's
                // Volume gives the solid's true volume.
                foreach (var f in _faces)
                {
                    var m = f.Triangulate();
                    for (var i = 0; i < m.NumTriangles; i++)
                    {
                        var t = m.get_Triangle(i);
                        v += t.get_Vertex(0).DotProduct(t.get_Vertex(1).CrossProduct(t.get_Vertex(2))) / 6.0;
                    }
                }
                return v;
            }
        }

        internal BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.OfPoints(_faces.SelectMany(f => f.Loops.SelectMany(l => l)));

        internal override GeometryObject TransformedBy(Transform transform) => new Solid(_faces.Select(f => f.TransformedBy(transform)).Cast<Face>());

        /// <summary>An axis-aligned box, transformed; all faces carry one material.</summary>
        internal static Solid CreateBox(XYZ min, XYZ max, ElementId materialId, bool painted, string ownerUniqueId, int firstFaceIndex)
        {
            var x0 = min.X; var y0 = min.Y; var z0 = min.Z; var x1 = max.X; var y1 = max.Y; var z1 = max.Z;
            var footprint = new List<XYZ> { new XYZ(x0, y0, z0), new XYZ(x1, y0, z0), new XYZ(x1, y1, z0), new XYZ(x0, y1, z0) };
            return CreateExtrusion(footprint, z0, z1, materialId, painted, ownerUniqueId, firstFaceIndex);
        }

        /// <summary>A prism from a simple polygon in plan (any winding), from z0 up to z1.</summary>
        internal static Solid CreateExtrusion(IList<XYZ> polygon, double z0, double z1, ElementId materialId, bool painted, string ownerUniqueId, int firstFaceIndex)
        {
            var pts = polygon.Select(p => new XYZ(p.X, p.Y, 0)).ToList();
            if (SignedAreaXY(pts) < 0) pts.Reverse(); // counter-clockwise from above
            var bottom = pts.Select(p => new XYZ(p.X, p.Y, z0)).ToList();
            var top = pts.Select(p => new XYZ(p.X, p.Y, z1)).ToList();
            var faces = new List<Face>();
            var index = firstFaceIndex;
            Face Make(List<XYZ> loop) => new PlanarFace(new List<IList<XYZ>> { loop }, materialId, painted, new Reference(ownerUniqueId, index++));
            var bottomLoop = new List<XYZ>(bottom); bottomLoop.Reverse(); // normal down
            faces.Add(Make(bottomLoop));
            faces.Add(Make(top));
            for (var i = 0; i < pts.Count; i++)
            {
                var j = (i + 1) % pts.Count;
                faces.Add(Make(new List<XYZ> { bottom[i], bottom[j], top[j], top[i] }));
            }
            return new Solid(faces);
        }

        internal static double SignedAreaXY(IList<XYZ> pts)
        {
            double a = 0;
            for (var i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }
    }

    /// <summary>
    /// Only enumeration is offered; Revit's FaceArray also has Size, IsEmpty and indexed access.
    /// </summary>
    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _faces;
        internal FaceArray(List<Face> faces) { _faces = faces; }
        public IEnumerator GetEnumerator() => _faces.GetEnumerator();
    }

    /// <summary>
    /// Only the UV point is carried; Revit's IntersectionResult also has XYZPoint and Distance,
    /// which this stub does not have.
    /// </summary>
    public class IntersectionResult
    {
        internal IntersectionResult(UV uv) { UVPoint = uv; }
        public UV UVPoint { get; }
    }

    /// <summary>A reference to a face of an element's geometry.</summary>
    public class Reference
    {
        private readonly string _ownerUniqueId;
        private readonly int _index;

        internal Reference(string ownerUniqueId, int index) { _ownerUniqueId = ownerUniqueId ?? string.Empty; _index = index; }

        /// <summary>"{unique id of the owner}:{face index}:SURFACE", the same for the same face on every call.</summary>
        public string ConvertToStableRepresentation(Document document) => $"{_ownerUniqueId}:{_index}:SURFACE";
    }

    /// <summary>A bounded face. Loops are vertex lists, the first being the outer one.</summary>
    public abstract class Face : GeometryObject
    {
        internal Face(IList<IList<XYZ>> loops, ElementId materialId, bool painted, Reference reference)
        {
            Loops = loops; MaterialElementId = materialId ?? ElementId.InvalidElementId; IsPainted = painted; Reference = reference;
        }

        internal IList<IList<XYZ>> Loops { get; }
        internal bool IsPainted { get; }

        public ElementId MaterialElementId { get; }
        public Reference Reference { get; }
        public abstract double Area { get; }

        public Mesh Triangulate() => Triangulate(0.5);

        /// <summary>Level of detail 0..1; a planar face gives the same triangles at every level.</summary>
        public abstract Mesh Triangulate(double levelOfDetail);

        /// <summary>The nearest point on the face, or null when the projection falls outside it.</summary>
        public abstract IntersectionResult Project(XYZ point);

        public abstract XYZ Evaluate(UV params1);

        /// <summary>The face's triangles as the export walk hands them on.</summary>
        internal PolymeshTopology ToPolymesh()
        {
            var m = Triangulate();
            var facets = new List<PolymeshFacet>();
            for (var i = 0; i < m.NumTriangles; i++)
            {
                var t = m.get_Triangle(i);
                facets.Add(new PolymeshFacet((int)t.get_Index(0), (int)t.get_Index(1), (int)t.get_Index(2)));
            }
            return new PolymeshTopology(m.Vertices, facets);
        }

        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            Loops.Select(loop =>
            {
                var cl = new CurveLoop();
                for (var i = 0; i < loop.Count; i++) cl.Append(Line.CreateBound(loop[i], loop[(i + 1) % loop.Count]));
                return cl;
            }).ToList();
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(IList<IList<XYZ>> loops, ElementId materialId, bool painted, Reference reference)
            : base(loops, materialId, painted, reference)
        {
            var outer = loops[0];
            // Newell's normal, robust for concave loops.
            double nx = 0, ny = 0, nz = 0;
            for (var i = 0; i < outer.Count; i++)
            {
                var p = outer[i]; var q = outer[(i + 1) % outer.Count];
                nx += (p.Y - q.Y) * (p.Z + q.Z); ny += (p.Z - q.Z) * (p.X + q.X); nz += (p.X - q.X) * (p.Y + q.Y);
            }
            var n = new XYZ(nx, ny, nz);
            _area = n.GetLength() / 2;
            FaceNormal = n.Normalize();
            Origin = outer[0];
            XVector = (outer[1] - outer[0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector).Normalize();
        }

        private readonly double _area;

        public XYZ FaceNormal { get; }
        internal XYZ Origin { get; }
        internal XYZ XVector { get; }
        internal XYZ YVector { get; }
        public override double Area => _area;

        public override XYZ Evaluate(UV params1) => Origin + XVector * params1.U + YVector * params1.V;

        internal UV ToUV(XYZ p) { var d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        internal bool IsInside(UV point)
        {
            var inside = false;
            var tol = 1e-7 * Math.Max(1, Math.Sqrt(_area));
            foreach (var loop in Loops)
            {
                var uv = loop.Select(ToUV).ToList();
                for (int i = 0, j = uv.Count - 1; i < uv.Count; j = i++)
                {
                    var a = uv[i]; var b = uv[j];
                    if (DistanceToSegment(point, a, b) <= tol) return true;
                    if ((a.V > point.V) != (b.V > point.V) && point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U)
                        inside = !inside;
                }
            }
            return inside;
        }

        private static double DistanceToSegment(UV p, UV a, UV b)
        {
            var ab = b - a; var len2 = ab.U * ab.U + ab.V * ab.V;
            var t = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p.U - a.U) * ab.U + (p.V - a.V) * ab.V) / len2));
            return p.DistanceTo(a + ab * t);
        }

        public override IntersectionResult Project(XYZ point)
        {
            var uv = ToUV(point);
            return IsInside(uv) ? new IntersectionResult(uv) : null;
        }

        /// <summary>Ear clipping of the outer loop in the face's own plane; inner loops are not cut out.</summary>
        public override Mesh Triangulate(double levelOfDetail)
        {
            var outer = Loops[0];
            var uv = outer.Select(ToUV).ToList();
            var idx = Enumerable.Range(0, outer.Count).ToList();
            var tris = new List<int>();
            var guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                var clipped = false;
                for (var k = 0; k < idx.Count; k++)
                {
                    int ia = idx[(k + idx.Count - 1) % idx.Count], ib = idx[k], ic = idx[(k + 1) % idx.Count];
                    if (Cross(uv[ia], uv[ib], uv[ic]) <= 1e-12) continue; // reflex or flat corner
                    var ear = true;
                    foreach (var o in idx)
                    {
                        if (o == ia || o == ib || o == ic) continue;
                        if (InTriangle(uv[o], uv[ia], uv[ib], uv[ic])) { ear = false; break; }
                    }
                    if (!ear) continue;
                    tris.Add(ia); tris.Add(ib); tris.Add(ic);
                    idx.RemoveAt(k);
                    clipped = true;
                    break;
                }
                if (!clipped) break;
            }
            if (idx.Count >= 3)
                for (var k = 1; k + 1 < idx.Count; k++) { tris.Add(idx[0]); tris.Add(idx[k]); tris.Add(idx[k + 1]); }
            return new Mesh(outer.ToList(), tris);
        }

        private static double Cross(UV a, UV b, UV c) => (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);

        private static bool InTriangle(UV p, UV a, UV b, UV c) =>
            Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

        internal override GeometryObject TransformedBy(Transform transform) =>
            new PlanarFace(Loops.Select(l => (IList<XYZ>)l.Select(transform.OfPoint).ToList()).ToList(), MaterialElementId, IsPainted, Reference);
    }

    /// <summary>A triangle mesh: a face's triangulation.</summary>
    public class Mesh : GeometryObject
    {
        private readonly List<int> _indices;

        internal Mesh(IList<XYZ> vertices, List<int> indices) { Vertices = vertices; _indices = indices; }

        public IList<XYZ> Vertices { get; }
        public int NumTriangles => _indices.Count / 3;
        public MeshTriangle get_Triangle(int index) =>
            new MeshTriangle(this, (uint)_indices[3 * index], (uint)_indices[3 * index + 1], (uint)_indices[3 * index + 2]);
    }

    public class MeshTriangle
    {
        private readonly Mesh _mesh;
        private readonly uint[] _indices;
        internal MeshTriangle(Mesh mesh, uint a, uint b, uint c) { _mesh = mesh; _indices = new[] { a, b, c }; }
        public uint get_Index(int i) => _indices[i];
        public XYZ get_Vertex(int i) => _mesh.Vertices[(int)_indices[i]];
    }

    /// <summary>A bounded curve.</summary>
    public abstract class Curve : GeometryObject
    {
        /// <summary>
        /// This is fixed at true because every curve in this stub is bounded; Revit also has
        /// unbound curves, for which it gives false.
        /// </summary>
        public bool IsBound => true;
        public abstract double Length { get; }
        public XYZ GetEndPoint(int index) =>
            index == 0 ? EvaluateNormalized(0) : index == 1 ? EvaluateNormalized(1) : throw new ArgumentOutOfRangeException(nameof(index));

        public abstract Curve CreateReversed();
        public abstract Curve CreateTransformed(Transform transform);
        public abstract IList<XYZ> Tessellate();

        internal abstract XYZ EvaluateNormalized(double t);
        internal override GeometryObject TransformedBy(Transform transform) => CreateTransformed(transform);
    }

    public class Line : Curve
    {
        private readonly XYZ _start;
        private readonly XYZ _end;

        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Only points closer than 1e-9 feet are refused here; Revit refuses any line shorter
            // than the application's short curve tolerance, which is far larger.
            if (endpoint1.DistanceTo(endpoint2) < 1e-9) throw new ArgumentException("The points are too close to make a line.");
            return new Line(endpoint1, endpoint2);
        }

        public override double Length => _start.DistanceTo(_end);
        public override Curve CreateReversed() => new Line(_end, _start);
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));
        public override IList<XYZ> Tessellate() => new List<XYZ> { _start, _end };
        internal override XYZ EvaluateNormalized(double t) => _start + (_end - _start) * t;
    }

    /// <summary>A circular arc (the stand-in's own curve for the model's "arc" entries).</summary>
    internal sealed class CircularArc : Curve
    {
        private readonly XYZ _center, _xAxis, _yAxis;
        private readonly double _radius, _start, _end;

        internal CircularArc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            _center = center; _radius = radius; _start = startAngle; _end = endAngle; _xAxis = xAxis; _yAxis = yAxis;
        }

        public override double Length => Math.Abs(_end - _start) * _radius;
        public override Curve CreateReversed() => new CircularArc(_center, _radius, _end, _start, _xAxis, _yAxis);
        public override Curve CreateTransformed(Transform t) =>
            new CircularArc(t.OfPoint(_center), _radius * t.BasisX.GetLength(), _start, _end, t.OfVector(_xAxis).Normalize(), t.OfVector(_yAxis).Normalize());

        /// <summary>Segments of at most 5 degrees.</summary>
        public override IList<XYZ> Tessellate()
        {
            var n = Math.Max(2, (int)Math.Ceiling(Math.Abs(_end - _start) / (Math.PI / 36)));
            return Enumerable.Range(0, n + 1).Select(i => EvaluateNormalized((double)i / n)).ToList();
        }

        internal override XYZ EvaluateNormalized(double t)
        {
            var a = _start + (_end - _start) * t;
            return _center + _xAxis * (_radius * Math.Cos(a)) + _yAxis * (_radius * Math.Sin(a));
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        /// <summary>
        /// This stub does not check that the curve starts where the previous one ends; Revit's
        /// CurveLoop.Append throws when the curves are not contiguous.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _points;
        private PolyLine(IEnumerable<XYZ> points) { _points = points.ToList(); }

        public static PolyLine Create(IList<XYZ> coordinates) => new PolyLine(coordinates);
        public IList<XYZ> GetCoordinates() => _points.ToList();
        internal override GeometryObject TransformedBy(Transform transform) => new PolyLine(_points.Select(transform.OfPoint));
    }

    /// <summary>The triangles of one face as the export hands them on.</summary>
    public class PolymeshTopology
    {
        private readonly IList<XYZ> _points;
        private readonly IList<PolymeshFacet> _facets;

        internal PolymeshTopology(IList<XYZ> points, IList<PolymeshFacet> facets) { _points = points; _facets = facets; }

        public int NumberOfFacets => _facets.Count;
        public IList<XYZ> GetPoints() => _points.ToList();
        public IList<PolymeshFacet> GetFacets() => _facets.ToList();
    }

    public class PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }
}
