/*
 * Builds a small store the way an exporter would, writes it as a zip document and reads it back,
 * both as raw tables and as a scene of nodes. BuildStore links entities by table index and adds
 * nodes and instances in step, so scene node i is the i-th Node added. The tests then check the
 * trimming of unused meshes, shared meshes, transforms, hidden flags, names reached through
 * relations, assets and shapes, and the refusal of files in another format.
 */
using Oblera.Format.Geometry;
using Oblera.Format.ObjectModel;
using Oblera.G3d;
using Oblera.Math3d;
using Xunit;

namespace Oblera.Format.Tests;

/// <summary>
/// Builds a store the way the Revit exporter does, writes it and loads it back as an importer.
/// </summary>
public class RoundTripTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets its
    /// own folder, deleted with all its files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("oblera-format-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The second wall's placement, moved 10 along x; the tests check that it survives writing and
    /// scaling.
    /// </summary>
    private static readonly Matrix4x4 Moved = Matrix4x4.CreateTranslation(new Vector3(10, 0, 0));

    /// <summary>
    /// Two walls share one mesh (two materials), a room has its own hidden mesh, one node has
    /// no mesh, and a third mesh is used by nothing.
    /// </summary>
    internal static ObjectModelStore BuildStore()
    {
        var store = new ObjectModelStore();
        var b = store.ObjectModelBuilder;

        // The document and its parameter holder element share a key, as the family and type do
        // with their elements; keys are kept per entity type, so these do not collide.
        var doc = b.GetOrAdd("urn:doc", _ => new BimDocument { Title = "Tower", Name = "Tower.rvt", PathName = @"C:\models\Tower.rvt" }).Entity;
        var holder = b.GetOrAdd("urn:doc", _ => doc.CreateParameterHolderElement()).Entity;
        // Relations are set by writing the target's table index; the holder is element 0 because
        // it is the first element added.
        doc._Element.Index = holder.Index;
        // Keys need not be strings: here a Guid, longs for the categories below, and an AssetInfo
        // for the asset.
        var workset = b.GetOrAdd(Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff"), _ => new Workset { Name = "Shell" }).Entity;
        workset._BimDocument.Index = doc.Index;
        var walls = b.GetOrAdd(-2000011L, _ => new Category { Name = "Walls", BuiltInCategory = "OST_Walls" }).Entity;
        var rooms = b.GetOrAdd(-2000160L, _ => new Category { Name = "Rooms", BuiltInCategory = "OST_Rooms" }).Entity;

        var texture = new AssetInfo("brick.png", AssetType.Texture);
        // The factory receives the key itself, here the AssetInfo, and turns it into the asset
        // entity.
        var asset = b.GetOrAdd(texture, t => ((AssetInfo)t).ToAssetEntity()).Entity;
        // Brick and glass are the first materials, so they get indices 0 and 1, which the wall
        // faces below use as material numbers.
        var brick = b.GetOrAdd("urn:mat:1", _ => new Material { Name = "Brick", Color = new DVector3(0.8, 0.3, 0.2), _ColorTextureFile = { Index = asset.Index } }).Entity;
        var glass = b.GetOrAdd("urn:mat:2", _ => new Material { Name = "Glass", Color = new DVector3(0.6, 0.8, 0.9), Transparency = 0.7 }).Entity;

        // Adds or finds an element by its urn and points it at its category, the single workset
        // and the document.
        Element AddElement(string urn, long id, string name, Category category)
        {
            var e = b.GetOrAdd(urn, _ => new Element { Id = id, Name = name, UniqueId = urn }).Entity;
            e._Category.Index = category.Index;
            e._Workset.Index = workset.Index;
            e._BimDocument.Index = doc.Index;
            return e;
        }

        // Elements get indices in the order they are added: holder 0, family 1, type 2, walls 3
        // and 4, room 5.
        var familyElement = AddElement("urn:family", 100, "Basic Wall", walls);
        var family = b.GetOrAdd("urn:family", _ => new Family()).Entity;
        family._Element.Index = familyElement.Index;
        family._FamilyCategory.Index = walls.Index;
        var typeElement = AddElement("urn:type", 101, "Generic - 200mm", walls);
        var type = b.GetOrAdd("urn:type", _ => new FamilyType()).Entity;
        type._Element.Index = typeElement.Index;
        type._Family.Index = family.Index;

        var wallIndices = new List<int>();
        // Each wall is an element plus a family instance under the same urn, tied to the one
        // family type.
        foreach (var (urn, id) in new[] { ("urn:wall:1", 201L), ("urn:wall:2", 202L) })
        {
            var wall = AddElement(urn, id, "Wall " + id, walls);
            var instance = b.GetOrAdd(urn, _ => new FamilyInstance()).Entity;
            instance._Element.Index = wall.Index;
            instance._FamilyType.Index = type.Index;
            wallIndices.Add(wall.Index);
        }
        var room = AddElement("urn:room", 300, "Office", rooms);

        // Two faces over four corners: brick on (0,1,2) and glass on (0,2,3); faces may be
        // appended before the vertices.
        var wallMesh = new DocumentBuilder.Mesh();
        wallMesh.AppendFace(0, 1, 2, brick.Index);
        wallMesh.AppendFaces(new[] { 0, 2, 3 }, new[] { glass.Index });
        wallMesh.AppendVertices(new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 3), new Vector3(0, 0, 3) });
        var orphanMesh = new DocumentBuilder.Mesh();
        orphanMesh.AppendFace(0, 1, 2, -1);
        orphanMesh.AppendVertices(new[] { new Vector3(5, 5, 5), new Vector3(6, 5, 5), new Vector3(6, 6, 5) });
        var roomMesh = new DocumentBuilder.Mesh();
        roomMesh.AppendFace(0, 1, 2, -1);
        roomMesh.AppendVertices(new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 0), new Vector3(4, 4, 0) });
        // This order gives the mesh indices orphan 0, wall 1 and room 2; no instance names mesh 0,
        // so trimming can drop it.
        store.Meshes.AddRange(new[] { orphanMesh, wallMesh, roomMesh });

        // Adds a Node entity and its instance together, so the node and instance tables keep the
        // same indices; every instance is a root, with parent -1.
        void AddNode(int elementIndex, int meshIndex, Matrix4x4 transform, InstanceFlags flags)
        {
            b.Add(new Node { _Element = { Index = elementIndex } });
            store.Instances.Add(new DocumentBuilder.Instance { Transform = transform, MeshIndex = meshIndex, ParentIndex = -1, InstanceFlags = flags });
        }

        // Node 0 has neither element nor mesh; nodes 1 and 2 share the wall mesh, with the second
        // one moved; node 3 is the hidden room.
        AddNode(-1, -1, Matrix4x4.Identity, InstanceFlags.None);
        AddNode(wallIndices[0], 1, Matrix4x4.Identity, InstanceFlags.None);
        AddNode(wallIndices[1], 1, Moved, InstanceFlags.None);
        AddNode(room.Index, 2, Matrix4x4.Identity, InstanceFlags.Hidden);

        // One drawn line of width 1, plus a Shape entity, added without a key, that points at the
        // first wall's element.
        store.Shapes.Add(new DocumentBuilder.Shape { Vertices = { new Vector3(0, 0, 0), new Vector3(2, 0, 0) }, Color = new Vector4(0, 0, 0, 1), Width = 1 });
        b.AddUntracked(new ObjectModel.Shape { _Element = { Index = wallIndices[0] } });

        return store;
    }

    [Fact]
    public void WrittenStoreLoadsBackAsScene()
    {
        var textureBytes = new byte[] { 1, 2, 3, 4, 5 };
        var path = Path.Combine(_dir, "model.oblera");
        // Trimming drops the orphan mesh, so 2 meshes remain and the nodes must still reach the
        // wall and room meshes.
        var document = BuildStore().TrimOrphanMeshes().ToDocumentBuilder("Test Exporter", "1.2.3");
        // The texture bytes go under the name that the asset entity refers to, and are read back
        // below through its BufferName.
        document.Assets["Texture/brick.png"] = textureBytes;
        document.Write(path);

        var progress = new List<string>();
        // SyncProgress reports on the calling thread, so progress already holds every message when
        // LoadOblera returns.
        var scene = ObleraScene.LoadOblera(path, new SyncProgress(p => progress.Add(p.Item1)));

        Assert.NotEmpty(progress);
        Assert.Equal(path, scene.FileName);
        Assert.Equal(("Test Exporter", "1.2.3"), (scene.Document.Generator, scene.Document.Version));
        Assert.Equal(2, scene.Meshes.Count);

        var nodes = scene.ObleraNodes.ToList();
        Assert.Equal(4, nodes.Count);
        Assert.False(nodes[0].HasMesh);
        Assert.Null(nodes[0].GetMesh());

        var (wall1, wall2, room) = (nodes[1], nodes[2], nodes[3]);
        Assert.Same(wall1.GetMesh(), wall2.GetMesh());
        Assert.Equal(Moved, wall2.Transform);
        // Vertex 2 of the wall mesh, (1,0,3), moved 10 along x gives (11,0,3).
        Assert.Equal(new Vector3(11, 0, 3), wall2.TransformedMesh().Vertices[2]);
        // Face materials keep the material table indices 0 (brick) and 1 (glass).
        Assert.Equal(new[] { 0, 1 }, wall1.GetMesh().FaceMaterials);
        Assert.Equal("Brick", scene.GetMaterial(wall1.GetMesh().FaceMaterials[0]).Name);
        Assert.Equal(0.7, scene.GetMaterial(1).Transparency);

        Assert.False(wall1.HideByDefault);
        Assert.True(room.HideByDefault);

        // These names are reached from the node's element through the relations BuildStore set.
        Assert.Equal(("Walls", "Basic Wall", "Generic - 200mm", "Wall 202", 202L),
            (wall2.CategoryName, wall2.FamilyName, wall2.FamilyTypeName, wall2.ElementName, wall2.ElementId));
        Assert.Equal(("Shell", "Physical", @"C:\models\Tower.rvt"), (wall2.WorksetName, wall2.DisciplineName, wall2.BimDocumentPathName));
        // The room has no family instance, so its family name is null.
        Assert.Equal(("Office", "Rooms", (string)null), (room.ElementName, room.DisciplineName, room.FamilyName));

        var brick = scene.GetMaterial(0);
        var asset = brick._ColorTextureFile.Value;
        Assert.Equal(textureBytes, scene.Assets[asset.BufferName]);

        var shape = Assert.Single(scene.Document.Shapes);
        Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(2, 0, 0) }, shape.Vertices);
        // The keyless Shape entity is read back as Shape 0 and still points at the first wall's
        // element.
        Assert.Equal(wall1.ElementIndex, scene.Entities.GetEntityByIndex<ObjectModel.Shape>(0)._Element.Index);
    }

    [Fact]
    public void EveryWrittenTableIsReadBack()
    {
        var path = Path.Combine(_dir, "tables.oblera");
        // This store is not trimmed, so the orphan mesh is written and must be read back too.
        var written = BuildStore().ToDocumentBuilder("g", "v");
        written.Write(path);

        var read = DocumentBuilder.Read(path);

        Assert.Equal(written.Entities.EntityTypes.OrderBy(t => t.Name), read.Entities.EntityTypes.OrderBy(t => t.Name));
        foreach (var type in written.Entities.EntityTypes)
        {
            // Entities are compared by storage key, in table order, one entity type at a time.
            var expected = written.Entities.GetEntities(type).Select(e => e.GetStorageKey());
            Assert.Equal(expected, read.Entities.GetEntities(type).Select(e => e.GetStorageKey()));
        }
        Assert.Equal(written.Meshes.Select(m => (m.Vertices.Count, string.Join(",", m.Indices), string.Join(",", m.FaceMaterials))),
            read.Meshes.Select(m => (m.Vertices.Count, string.Join(",", m.Indices), string.Join(",", m.FaceMaterials))));
        Assert.Equal(written.Instances.Select(i => (i.Transform, i.MeshIndex, i.ParentIndex, i.InstanceFlags)),
            read.Instances.Select(i => (i.Transform, i.MeshIndex, i.ParentIndex, i.InstanceFlags)));
    }

    [Fact]
    public void ScaledSceneKeepsSharedMeshesShared()
    {
        var path = Path.Combine(_dir, "scaled.oblera");
        BuildStore().ToDocumentBuilder("g", "v").Write(path);
        var scene = ObleraScene.LoadOblera(path, null);
        var scale = Matrix4x4.CreateScale(2);

        // Meshes are scaled by 2, and each node's translation is scaled too, while SetTranslation
        // keeps the rest of its matrix.
        scene.TransformSceneInPlace(
            mesh => mesh.Transform(scale),
            node => new ObleraSceneNode(node._Scene, node.NodeIndex, node.MeshIndex,
                node.Transform.SetTranslation(node.Transform.Translation.Transform(scale))));

        var nodes = scene.ObleraNodes.ToList();
        // The two walls still share one mesh object after scaling, so that mesh was transformed
        // once and not once per node.
        Assert.Same(nodes[1].GetMesh(), nodes[2].GetMesh());
        // (1,0,3) scaled is (2,0,6), and the translation (10,0,0) scaled is (20,0,0), which gives
        // (22,0,6).
        Assert.Equal(new Vector3(22, 0, 6), nodes[2].TransformedMesh().Vertices[2]);
        Assert.Equal("Wall 202", nodes[2].ElementName);
    }

    [Fact]
    public void ReadRejectsOtherFiles()
    {
        var path = Path.Combine(_dir, "other.oblera");
        // A zip that has the header entry but another Format value is refused with
        // InvalidDataException.
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry(DocumentBuilder.HeaderEntryName).Open()))
                w.Write("{\"Format\":\"other\",\"FormatVersion\":1}");

        Assert.Throws<InvalidDataException>(() => DocumentBuilder.Read(path));
        // A file that is not a zip at all fails too; ThrowsAny also accepts a derived exception
        // type.
        File.WriteAllText(path, "not a zip");
        Assert.ThrowsAny<InvalidDataException>(() => DocumentBuilder.Read(path));
    }

    /// <summary>
    /// Progress&lt;T&gt; would post reports to a synchronization context or the thread pool, so
    /// they could arrive after the load returns; this class calls the handler directly instead.
    /// </summary>
    private sealed class SyncProgress(Action<(string, double)> report) : IProgress<(string, double)>
    {
        public void Report((string, double) value) => report(value);
    }
}
