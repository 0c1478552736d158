/*
 * Runs the 3ds Max import end to end on the file TestScene writes. LoadScaledObleraScene reads and
 * scales the file, and CreateMaxScene builds nodes in the scene held by Core. The tests then
 * inspect the resulting node tree, meshes, materials, modifiers and progress reports. Every import
 * first resets that shared scene, so each import sees only its own nodes. The helpers find nodes
 * by name and measure mesh bounds in local coordinates.
 */
using Xunit;
using Autodesk.Max.MaxPlus;
using Oblera.Max.Bridge;
using Oblera.Max.BridgeUI;

namespace Oblera.Max.Tests;

/// <summary>
/// The import jobs, through LoadScaledObleraScene + CreateMaxScene into the stand-in scene.
/// The stand-in scene is one per process, so the tests of this class run one at a time.
/// </summary>
public class MaxImportTests
{
    /// <summary>
    /// Written once, to a new temp folder, when the class is first used; every test imports the
    /// same file.
    /// </summary>
    private static readonly string File = TestScene.Write();

    /// <summary>
    /// Records every report and can run a callback on each, which the cancellation test uses to
    /// cancel from inside the import.
    /// </summary>
    private sealed class ListProgress(Action<(string, double)> onReport = null) : IProgress<(string, double)>
    {
        public readonly List<(string label, double value)> Reports = new();

        public void Report((string, double) value)
        {
            Reports.Add(value);
            onReport?.Invoke(value);
        }
    }

    /// <summary>
    /// Resets the scene, then runs both steps with a fixed 0.25 weld threshold; null grouping or
    /// modifier arrays become empty ones.
    /// </summary>
    private static void Import(
        CombineMode combineMode,
        float scale = 1,
        GroupingType[] grouping = null,
        bool loadRooms = false,
        ModifierType[] modifiers = null,
        IProgress<(string, double)> progress = null,
        CancellationToken token = default)
    {
        Core.ResetScene();
        var scene = MaxObleraLoader.LoadScaledObleraScene(File, scale, null, progress, token);
        scene.CreateMaxScene(loadRooms, combineMode, grouping ?? [], modifiers ?? [], 0.25f, progress, token);
    }

    /// <summary>
    /// Depth-first, with each child listed before its own descendants; the starting node itself is
    /// left out.
    /// </summary>
    private static IEnumerable<INode> Descendants(INode node)
        => node.Children.SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>
    /// Single throws if a name is missing or repeated, so each lookup also checks that names are
    /// unique.
    /// </summary>
    private static INode Find(string name) => Descendants(Core.RootNode).Single(n => n.Name == name);

    private static string Names(INode node) => string.Join(", ", node.Children.Select(c => c.Name));

    /// <summary>
    /// Bounds of the mesh vertices in the node's own frame, without the node's position.
    /// </summary>
    private static (Point3 min, Point3 max) LocalBounds(INode node)
    {
        var mesh = node.Object.GetMesh();
        var verts = Enumerable.Range(0, mesh.GetNumVerts()).Select(mesh.GetVert).ToList();
        return (new Point3(verts.Min(v => v.X), verts.Min(v => v.Y), verts.Min(v => v.Z)),
            new Point3(verts.Max(v => v.X), verts.Max(v => v.Y), verts.Max(v => v.Z)));
    }

    [Fact]
    public void Unit_scale_scales_meshes_and_node_positions_and_scale_1_leaves_them()
    {
        // Node names join category, family, element name and element index with colons.
        var wallB = $"Walls:Basic Wall:Wall B:{TestScene.WallB}";

        // Wall B is a unit box placed at x=10; scale 12 moves it to x=120 and its far corner to
        // (12, 12, 12).
        Import(CombineMode.CombineNone, scale: 12);
        Assert.Equal(new Point3(120, 0, 0), Find(wallB).Position);
        Assert.Equal(new Point3(12, 12, 12), LocalBounds(Find(wallB)).max);

        // A second import in the same test works because Import resets the scene first.
        Import(CombineMode.CombineNone, scale: 1);
        Assert.Equal(new Point3(10, 0, 0), Find(wallB).Position);
        Assert.Equal(new Point3(1, 1, 1), LocalBounds(Find(wallB)).max);
    }

    [Fact]
    public void Combine_none_gives_one_node_per_mesh_node_under_the_file_helper_with_shared_meshes_as_instances()
    {
        Import(CombineMode.CombineNone);

        // Every imported node hangs under one helper named after the file.
        var root = Assert.Single(Core.RootNode.Children);
        Assert.Equal("scene.oblera", root.Name);
        Assert.True(root.IsHelper);
        // The doors have no FamilyName of their own but show Single-Flush through their family
        // type; door 2's element index directly follows door 1's.
        Assert.Equal(
            $"Walls:Basic Wall:Wall A:{TestScene.WallA}, Walls:Basic Wall:Wall B:{TestScene.WallB}, Doors:Single-Flush:Door 1:{TestScene.Door1}, Doors:Single-Flush:Door 2:{TestScene.Door1 + 1}",
            Names(root));
        var nodes = root.Children;
        // Nodes built from the same source mesh share one Max object, and walls and doors use
        // different ones.
        Assert.Same(nodes[0].Object, nodes[1].Object);
        Assert.Same(nodes[2].Object, nodes[3].Object);
        Assert.NotSame(nodes[0].Object, nodes[2].Object);
        Assert.Equal("Concrete", nodes[0].GetMaterial().GetName().Contents());
        // The door mesh uses two materials, so it gets a multi-material named after both.
        Assert.Equal("Concrete, Glass", nodes[2].GetMaterial().GetName().Contents());
        // Glass transparency 0.6 becomes opacity 0.4 on the second sub-material.
        Assert.Equal(0.4f, nodes[2].GetMaterial().GetSubMtl(1).Opacity, 3);
    }

    [Fact]
    public void Combine_all_gives_one_merged_node_recentred_at_the_bottom_centre()
    {
        Import(CombineMode.CombineAll);

        var node = Assert.Single(Core.RootNode.Children);
        Assert.Equal("scene.oblera", node.Name);
        // 48 faces = 12 per box times the 4 visible instances; the hidden room and the empty line
        // add none.
        Assert.Equal(48, node.Object.GetMesh().GetNumFaces());
        // The merged extent runs over x 0 to 11 (wall B at 10 plus width 1), y 0 to 1 and z 0 to 2
        // (door height). That puts the bottom centre at (5.5, 0.5, 0), with the local bounds
        // centred on it.
        Assert.Equal(new Point3(5.5f, 0.5f, 0), node.Position);
        Assert.Equal((new Point3(-5.5f, -0.5f, 0), new Point3(5.5f, 0.5f, 2)), LocalBounds(node));
        Assert.Equal(2, node.GetMaterial().NumSubMtls);
    }

    [Fact]
    public void Combine_by_group_builds_the_helper_tree_in_the_grouping_order()
    {
        // Helpers nest in the order given: document, then category, then type.
        Import(CombineMode.CombineByGroup, grouping: [GroupingType.BimDocument, GroupingType.Category, GroupingType.Type]);

        var root = Assert.Single(Core.RootNode.Children);
        Assert.Equal("scene.oblera", root.Name);
        var document = Assert.Single(root.Children);
        // The document helper takes the file name from the document's path.
        Assert.Equal("Model.rvt", document.Name);
        // Rooms are absent because they are hidden and rooms are not loaded here.
        Assert.Equal("Walls, Doors, Lines", Names(document));
        // The doors span x 2 to 5 and y 0 to 0.2, so the Doors helper sits at their bottom centre,
        // (3.5, 0.1, 0).
        Assert.Equal(new Point3(3.5f, 0.1f, 0), Find("Doors").Position);
        var doorType = Assert.Single(Find("Doors").Children);
        Assert.Equal("36x84", doorType.Name);
        // The last grouping level is a mesh node, not a helper: both doors merged into 24 faces.
        Assert.False(doorType.IsHelper);
        Assert.Equal(24, doorType.Object.GetMesh().GetNumFaces());
        // The walls have no family type, so their type group is named Unknown.
        Assert.Equal("Unknown", Assert.Single(Find("Walls").Children).Name);
    }

    [Fact]
    public void Material_grouping_splits_the_last_group_by_material()
    {
        // Material as the last grouping splits each category's meshes into one node per material.
        Import(CombineMode.CombineByGroup, grouping: [GroupingType.Category, GroupingType.Material]);

        Assert.Equal("Concrete", Names(Find("Walls")));
        Assert.Equal("Concrete, Glass", Names(Find("Doors")));
        var glass = Find("Doors").Children[1];
        // The Glass node holds faces 6 to 11 of each door box: 6 per door, 12 in total.
        Assert.Equal(12, glass.Object.GetMesh().GetNumFaces());
        Assert.Equal("Glass", glass.GetMaterial().GetName().Contents());
    }

    [Fact]
    public void Rooms_load_only_when_asked_and_modifiers_are_added_in_order_with_the_weld_threshold()
    {
        var progress = new ListProgress();
        Import(CombineMode.CombineAll, loadRooms: true, modifiers: [ModifierType.VertexWeld, ModifierType.EditMesh], progress: progress);

        var node = Assert.Single(Core.RootNode.Children);
        // 60 = the 48 faces of the visible instances plus the room's 12, now that rooms are
        // loaded.
        Assert.Equal(60, node.Object.GetMesh().GetNumFaces());
        // Modifiers are stacked in the order they were requested.
        Assert.Equal(["Vertex_Weld", "Edit_Mesh"], node.Modifiers.Select(m => m.ClassName));
        Assert.Equal(0.25f, node.Modifiers[0].ParameterBlock.GetParamByName("threshold").Value.F);
        // Progress reaches 100 by the end of the import.
        Assert.Equal(100, progress.Reports.Max(r => r.value));
    }

    [Fact]
    public void A_group_whose_meshes_have_no_faces_gives_no_node_and_the_modifiers_still_go_on()
    {
        Import(CombineMode.CombineByGroup, grouping: [GroupingType.Category], modifiers: [ModifierType.VertexWeld]);

        var root = Assert.Single(Core.RootNode.Children);
        // Lines, whose only mesh has no faces, gets no node, and Rooms are not loaded.
        Assert.Equal("Walls, Doors", Names(root));
        // Each remaining group node carries exactly one weld modifier.
        Assert.All(root.Children, n => Assert.Equal("Vertex_Weld", Assert.Single(n.Modifiers).ClassName));
    }

    [Fact]
    public void A_scene_node_becomes_a_node_at_its_transform_recentred_or_a_helper_without_a_mesh()
    {
        // Builds single nodes straight from the loaded scene, skipping Import.
        Core.ResetScene();
        var scene = Oblera.Format.Geometry.ObleraScene.LoadOblera(File);
        var converter = new MaxMaterialConverter(scene);
        var wallB = scene.ObleraNodes[1];

        // Recentring moves the node to the box's bottom centre, (10, 0, 0) + (0.5, 0.5, 0), and
        // shifts the vertices to span -0.5..0.5 in x and y and 0..1 in z.
        var recentred = wallB.GetMesh().CreateMaxNode(converter, true, wallB.Transform);
        Assert.Equal(new Point3(10.5f, 0.5f, 0), recentred.Position);
        Assert.Equal((new Point3(-0.5f, -0.5f, 0), new Point3(0.5f, 0.5f, 1)), LocalBounds(recentred));

        // Mesh index -1 means no mesh, so the node becomes a helper placed at its transform, (10,
        // 0, 0).
        var empty = new Oblera.Format.Geometry.ObleraSceneNode(scene, wallB.NodeIndex, -1, wallB.Transform).CreateMaxNode(converter, false);
        Assert.True(empty.IsHelper);
        Assert.Equal(new Point3(10, 0, 0), empty.Position);
    }

    [Fact]
    public void Cancelling_the_token_ends_the_import_with_OperationCanceledException()
    {
        using var cts = new CancellationTokenSource();
        // Cancels at the first progress report, so the token is only cancelled after the import
        // has started.
        var progress = new ListProgress(_ => cts.Cancel());

        Assert.ThrowsAny<OperationCanceledException>(() => Import(CombineMode.CombineNone, progress: progress, token: cts.Token));
    }
}
