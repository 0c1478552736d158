// Stand-in for 3ds Max (host program): a triangle-mesh object, its mesh (vertices, faces, material id per face) and its modifier stack.
using System.Collections.Generic;

namespace Autodesk.Max.MaxPlus
{
    public class TriObject
    {
        private readonly Mesh _mesh = new Mesh();

        internal List<Modifier> Modifiers { get; } = new List<Modifier>();

        public Mesh GetMesh() => _mesh;
    }

    public class Mesh
    {
        private Point3[] _verts = new Point3[0];
        private int[] _faces = new int[0];
        private int[] _matIds = new int[0];

        public int GetNumVerts() => _verts.Length;

        public int GetNumFaces() => _matIds.Length;

        /// <summary>
        /// Resizing keeps the existing vertices here, while the 3ds Max SDK's setNumVerts keeps
        /// them only when its keep argument is true.
        /// </summary>
        public void SetNumVerts(int n) => System.Array.Resize(ref _verts, n);

        public void SetNumFaces(int n)
        {
            System.Array.Resize(ref _faces, n * 3);
            System.Array.Resize(ref _matIds, n);
        }

        public void SetVert(int i, Point3 p) => _verts[i] = p;

        public Point3 GetVert(int i) => _verts[i];

        public void SetFace(int i, int a, int b, int c, int matId)
        {
            _faces[i * 3] = a;
            _faces[i * 3 + 1] = b;
            _faces[i * 3 + 2] = c;
            _matIds[i] = matId;
        }
    }
}
