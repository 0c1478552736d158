/*
 * Builds a small document in memory through ObjectModelStore and writes it to a new temp folder
 * for the import tests. Elements are linked to their category, the document and family data by
 * setting index fields. Each instance pairs a mesh index with an x translation and gets a Node
 * pointing to its element, so instances and nodes line up by position. The element indices of both
 * walls and the first door go into static fields, which the tests use to build expected node
 * names.
 */
using Oblera.Format;
using Oblera.Format.ObjectModel;
using Oblera.G3d;
using Oblera.Math3d;

namespace Oblera.Max.Tests;

/// <summary>
/// Writes a small .oblera file with the format code: two walls sharing one box mesh, two doors
/// sharing a two-material mesh, a hidden room and a line with an empty mesh.
/// </summary>
public static class TestScene
{
    /// <summary>
    /// Set by Write; they hold zero until Write has run.
    /// </summary>
    public static int WallA, WallB, Door1;

    public static string Write()
    {
        var store = new ObjectModelStore();
        var om = store.ObjectModelBuilder;
        // The path's file name, Model.rvt, is what the document helper is later named.
        var doc = om.Add(new BimDocument { Name = "Model", PathName = "C:/Projects/Model.rvt" });
        om.Add(new Material { Name = "Concrete", Color = new DVector3(0.5, 0.5, 0.5) });
        om.Add(new Material { Name = "Glass", Color = new DVector3(0.2, 0.4, 0.8), Transparency = 0.6 });
        var walls = om.Add(new Category { Name = "Walls", BuiltInCategory = "OST_Walls" });
        var doors = om.Add(new Category { Name = "Doors", BuiltInCategory = "OST_Doors" });
        var rooms = om.Add(new Category { Name = "Rooms", BuiltInCategory = "OST_Rooms" });
        var lines = om.Add(new Category { Name = "Lines", BuiltInCategory = "OST_Lines" });

        // Adds an element and links it by index to its category and to the single document.
        Element AddElement(long id, string name, Category category, string familyName = null)
        {
            var e = om.Add(new Element { Id = id, Name = name, FamilyName = familyName });
            e._Category.Index = category.Index;
            e._BimDocument.Index = doc.Index;
            return e;
        }

        // Door family and type names come from these extra elements (500 and 501) through Family
        // and FamilyType, not from the doors' own FamilyName.
        var family = om.Add(new Family());
        family._Element.Index = AddElement(500, "Single-Flush", doors).Index;
        var type = om.Add(new FamilyType());
        type._Element.Index = AddElement(501, "36x84", doors).Index;
        type._Family.Index = family.Index;

        var wallA = AddElement(100, "Wall A", walls, "Basic Wall");
        var wallB = AddElement(101, "Wall B", walls, "Basic Wall");
        var door1 = AddElement(200, "Door 1", doors);
        var door2 = AddElement(201, "Door 2", doors);
        var room = AddElement(300, "Room 1", rooms);
        var line = AddElement(400, "Line 1", lines);
        // Both doors are instances of the one family type, so they share its family and type
        // names.
        foreach (var door in new[] { door1, door2 })
        {
            var fi = om.Add(new FamilyInstance());
            fi._Element.Index = door.Index;
            fi._FamilyType.Index = type.Index;
        }
        (WallA, WallB, Door1) = (wallA.Index, wallB.Index, door1.Index);

        // Mesh 0: a unit box whose faces all use material 0.
        store.Meshes.Add(Box(new Vector3(1, 1, 1), f => 0));
        // Mesh 1: a 1 by 0.2 by 2 box; faces 0 to 5 use material 0 and faces 6 to 11 use material
        // 1.
        store.Meshes.Add(Box(new Vector3(1, 0.2f, 2), f => f < 6 ? 0 : 1));
        // Mesh 2, the room: a 3-unit box with material -1 on every face.
        store.Meshes.Add(Box(new Vector3(3, 3, 3), f => -1));
        // Mesh 3 has no vertices and no faces.
        store.Meshes.Add(new DocumentBuilder.Mesh());

        // Adds the instance and its Node together, so instance n and node n refer to the same
        // element; only x is translated.
        void AddInstance(Element element, int mesh, float x, InstanceFlags flags = InstanceFlags.None)
        {
            store.Instances.Add(new DocumentBuilder.Instance
            {
                MeshIndex = mesh,
                Transform = Matrix4x4.CreateTranslation(new Vector3(x, 0, 0)),
                InstanceFlags = flags,
            });
            om.Add(new Node())._Element.Index = element.Index;
        }

        AddInstance(wallA, 0, 0);
        AddInstance(wallB, 0, 10);
        AddInstance(door1, 1, 2);
        AddInstance(door2, 1, 4);
        // The room is hidden, so it is imported only when rooms are asked for.
        AddInstance(room, 2, 0, InstanceFlags.Hidden);
        AddInstance(line, 3, 0);

        // A fresh folder per call avoids clashes, and the file name becomes the name of the root
        // helper.
        var path = Path.Combine(Path.GetTempPath(), "oblera-max-tests-" + Guid.NewGuid().ToString("N"), "scene.oblera");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        store.ToDocumentBuilder("Oblera.Max.Tests", "1.0.0").Write(path);
        return path;
    }

    /// <summary>
    /// A box from the origin to size: 8 vertices, 12 faces.
    /// </summary>
    private static DocumentBuilder.Mesh Box(Vector3 s, Func<int, int> material)
    {
        var mesh = new DocumentBuilder.Mesh();
        // Bits 0, 1 and 2 of i pick x, y and z, so vertex 0 is the origin and vertex 7 is the far
        // corner s.
        for (var i = 0; i < 8; i++)
            mesh.Vertices.Add(new Vector3((i & 1) * s.X, ((i >> 1) & 1) * s.Y, ((i >> 2) & 1) * s.Z));
        // Six quads of four corner indices each: z-min, z-max, y-min, y-max, x-min and x-max
        // faces.
        int[] quads = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
        for (var q = 0; q < 6; q++)
        {
            // Each quad splits into two triangles that share its first corner; faces q*2 and q*2+1
            // take their material from the callback.
            mesh.AppendFace(quads[q * 4], quads[q * 4 + 1], quads[q * 4 + 2], material(q * 2));
            mesh.AppendFace(quads[q * 4], quads[q * 4 + 2], quads[q * 4 + 3], material(q * 2 + 1));
        }
        return mesh;
    }
}
