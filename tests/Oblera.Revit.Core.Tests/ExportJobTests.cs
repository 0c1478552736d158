/*
 * Runs each export job against the TestModel scene and checks what comes back when the written
 * file is loaded again. Each test builds a fresh TestModel and adjusts ExportOptions through the
 * Options callback. It then calls Export, which writes the file and reloads it as an ObleraScene,
 * and looks up nodes by element id, entities by type through All, and stored meshes and asset
 * buffers by index or name. The error test calls Exporter.Export directly instead, so that it can
 * pass a null document and catch the HResultException.
 */
using Oblera.Format.Geometry;
using Oblera.Format.ObjectModel;
using Xunit;
using OmElement = Oblera.Format.ObjectModel.Element;

namespace Oblera.Revit.Core.Tests;

/// <summary>
/// One test per export job, each through Exporter.Export on the made-up model, read back from the file.
/// </summary>
public class ExportJobTests
{
    /// <summary>
    /// Yields only the nodes of one element that carry geometry. An element kept without a mesh,
    /// such as room 201, gives an empty sequence here even though its element entity exists.
    /// </summary>
    private static IEnumerable<ObleraSceneNode> MeshNodesOf(ObleraScene scene, long elementId)
        => scene.ObleraNodes.Where(n => n.ElementId == elementId && n.HasMesh);

    [Fact]
    public void Export3d_StoresElementsWithTheirData_SharedInstanceMeshes_HiddenRoomsAndLevels_Links_Warnings()
    {
        using var model = new TestModel();
        // Mark and Comments are allowed, so Length is dropped by name, and Comments is then
        // dropped because its value is empty. Only the Structure link passes the title list, so
        // Services and its beam, element 800, are left out.
        var scene = model.Export(model.Options(o =>
        {
            o.ParameterNameAllowList = "Mark|Comments";
            o.IgnoreEmptyParameters = true;
            o.LinkTitleAllowList = "Structure";
        }));

        var wall = MeshNodesOf(scene, 100).Single();
        Assert.Equal(("Walls", "Basic Wall", "Generic 8in", "Shell"), (wall.CategoryName, wall.FamilyName, wall.FamilyTypeName, wall.WorksetName));
        Assert.Equal("C:/Models/Office.rvt", wall.BimDocumentPathName);
        var wallElement = scene.ElementById(100);
        // The wall's level link leads to level 30 of the model's levels list.
        Assert.Equal("Level 1", wallElement._Level.Value._Element.Value.Name);
        // Only allowed names are kept, and the empty Comments value is skipped.
        var parameters = scene.All<Parameter>().Where(p => p._Element.Index == wallElement.Index).ToList();
        Assert.Equal(new[] { ("Mark", "W1") }, parameters.Select(p => (p._ParameterDescriptor.Value.Name, p.Value)));

        var concrete = scene.All<Material>().Single(m => m.Name == "Concrete");
        // The model gives the color as 0–255 values, so 204 becomes 204 / 255 = 0.8, and a
        // transparency of 25 becomes 0.25.
        Assert.Equal(0.8, concrete.Color.X, 3);
        Assert.Equal(0.25, concrete.Transparency, 3);
        // Every face of the wall's mesh points at Concrete, which is the material of both the wall
        // type's layer and the Walls category.
        Assert.All(scene.Document.Meshes[wall.MeshIndex].FaceMaterials, m => Assert.Equal(concrete.Index, m));

        // The two placements of one symbol share one mesh, each with its own transform.
        var columns = new[] { 110L, 111L }.Select(id => MeshNodesOf(scene, id).Single()).ToList();
        Assert.Equal(columns[0].MeshIndex, columns[1].MeshIndex);
        // M41 holds the x offset: the shared mesh is placed at each column's origin, 5 and 15.
        Assert.Equal(new[] { 5f, 15f }, columns.Select(c => c.Transform.M41));

        var room = MeshNodesOf(scene, 200).Single();
        // Room 200 has a boundary and a height, so it gets a mesh, but that mesh is hidden by
        // default.
        Assert.True(room.HideByDefault);
        // The column's to-room is not enclosed: the room is stored without geometry, the column with its mesh.
        Assert.Equal("Store", scene.ElementById(201).Name);
        Assert.Empty(MeshNodesOf(scene, 201));
        Assert.Single(MeshNodesOf(scene, 112));
        // Level 30 is stored as a node that is hidden by default.
        Assert.Contains(scene.ObleraNodes, n => n.ElementId == 30 && n.HideByDefault);

        // The allowed link is placed under its transform; the other link is left out.
        var beam = MeshNodesOf(scene, 700).Single();
        // The beam's box starts at x = 0 in its own file. The link's origin of 100 moves it to x =
        // 100 once the node transform is applied.
        Assert.Equal(100, beam.TransformedMesh().BoundingBox().Min.X, 3);
        Assert.EndsWith("structure.json", beam.BimDocumentPathName);
        Assert.Empty(MeshNodesOf(scene, 800));
        // The link becomes its own document entity, marked as linked and parented to the host
        // document Office.
        var structure = scene.All<BimDocument>().Single(d => d.Title == "Structure");
        Assert.True(structure.IsLinked);
        Assert.Equal("Office", structure._Parent.Value.Title);

        var warning = scene.All<Warning>().Single();
        Assert.Equal("Walls overlap", warning.Description);
        // Both elements listed in the model's warning are tied to the one warning. The ids are
        // sorted before comparing, so the stored order does not matter.
        Assert.Equal(new long[] { 100, 101 }, scene.All<ElementInWarning>().Where(w => w._Warning.Index == warning.Index)
            .Select(w => w._Element.Value.Id).OrderBy(id => id));
    }

    [Fact]
    public void ViewSheetSets_StoreARenderPerViewAndSheetAndImageType_AnnotationShapesAndFaceOutlines()
    {
        using var model = new TestModel();
        // The 3D export is switched off, so only the Issue Set's views and sheets are rendered.
        // TIFF is added to the image types, and face outlines are stored.
        var scene = model.Export(model.Options(o =>
        {
            o.Export3d = false;
            o.ViewSheetSets = "Issue Set";
            o.ImageFileTypeTiff = true;
            o.StoreShapeOutlines = true;
        }));

        var plan = scene.All<View>().Single(v => v._Element.Value.Id == 301);
        var sheet = scene.All<ViewSheet>().Single(v => v._Element.Value.Id == 400);
        var viewAssets = scene.All<AssetInView>().Where(a => a._View.Index == plan.Index).Select(a => a._Asset.Value).ToList();
        var sheetAssets = scene.All<AssetInViewSheet>().Where(a => a._ViewSheet.Index == sheet.Index).Select(a => a._Asset.Value).ToList();
        // PNG stays on unless turned off (the images error case must clear it), so the plan view
        // and the sheet each hold two image buffers, one per type, told apart by their first four
        // bytes.
        foreach (var assets in new[] { viewAssets, sheetAssets })
        {
            var bytes = assets.Select(a => scene.Assets[a.BufferName]).ToList();
            Assert.Equal(2, bytes.Count);
            Assert.Contains(bytes, b => b.Take(4).SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }));
            Assert.Contains(bytes, b => b.Take(4).SequenceEqual(new byte[] { (byte)'I', (byte)'I', 42, 0 }));
        }
        // The set lists only sheet 400, so one sheet-to-set link is stored.
        Assert.Single(scene.All<ViewSheetInViewSheetSet>());

        // The text note's line is a shape in the plan view.
        var note = scene.ElementById(120);
        var shapesInPlan = scene.All<ShapeInView>().Where(s => s._View.Index == plan.Index).Select(s => s._Shape.Value).ToList();
        // The note's curve runs from x = 8 to x = 12 in view 301, so its shape's largest x is 12.
        Assert.Contains(shapesInPlan, s => s._Element.Index == note.Index && scene.Document.Shapes[s.Index].Vertices.Max(v => v.X) == 12f);
        // With StoreShapeOutlines on, the wall, element 100, gets a collection of outline shapes.
        Assert.Contains(scene.All<ShapeCollection>(), c => c._Element.Value.Id == 100);
    }

    [Fact]
    public void Schedules_StoreTheNamedScheduleColumnsAndCells()
    {
        using var model = new TestModel();
        // A name that matches no schedule is ignored, so only one schedule is stored.
        var scene = model.Export(model.Options(o => { o.Export3d = false; o.Schedules = "Wall Schedule|No Such Schedule"; }));

        var schedule = scene.All<Schedule>().Single();
        Assert.Equal("Wall Schedule", schedule._Element.Value.Name);
        // The columns come from the first body row and are ordered by ColumnIndex. The cells under
        // Mark are the first values of the rows that follow.
        var columns = scene.All<ScheduleColumn>().Where(c => c._Schedule.Index == schedule.Index).OrderBy(c => c.ColumnIndex).ToList();
        Assert.Equal(new[] { "Mark", "Length" }, columns.Select(c => c.Name));
        var marks = scene.All<ScheduleCell>().Where(c => c._ScheduleColumn.Index == columns[0].Index).OrderBy(c => c.RowIndex);
        Assert.Equal(new[] { "W1", "W2" }, marks.Select(c => c.Value));
    }

    [Fact]
    public void BimDocumentsOnly_StoresOnlyTheDocumentsAndTheirLinks()
    {
        using var model = new TestModel();
        // Only documents are exported: no element or node of the host or of its links is written.
        // With no link title list set, both links appear, each parented to Office.
        var scene = model.Export(model.Options(o => o.ExportFilter = ExportFilter.BimDocumentsOnly));

        Assert.DoesNotContain(scene.ObleraNodes, n => n.ElementId == 100 || n.ElementId == 700);
        Assert.DoesNotContain(scene.All<OmElement>(), e => e.Id == 100);
        var links = scene.All<BimDocument>().Where(d => d.IsLinked).ToList();
        Assert.Equal(new[] { "Services", "Structure" }, links.Select(d => d.Title).OrderBy(t => t));
        Assert.All(links, d => Assert.Equal("Office", d._Parent.Value.Title));
    }

    [Fact]
    public void Options_ANamedViewExportsWhatItShows_TraceIsWrittenBesideTheOutput()
    {
        using var model = new TestModel();
        // View 302 lists only element 100. With rooms switched off, the wall is the only meshed
        // element the test expects.
        var scene = model.Export(model.Options(o => { o.View = "Walls Only"; o.Trace = true; o.StoreRooms = false; }));

        Assert.Equal(new long[] { 100 }, scene.ObleraNodes.Where(n => n.HasMesh).Select(n => n.ElementId).Distinct());
        // The trace log is written next to the output with its extension replaced, giving
        // office.trace.log here.
        var trace = Path.ChangeExtension(model.OutputPath, ".trace.log");
        Assert.Contains("Begin Trace", File.ReadAllText(trace));
    }

    [Fact]
    public void Options_StoreTexturesPutsTheTextureBytesIntoTheAssets()
    {
        using var model = new TestModel();
        var scene = model.Export(model.Options(o => o.StoreTextures = true));

        // With StoreTextures on, the material's color texture is stored byte for byte: the five
        // bytes that TestModel wrote.
        var texture = scene.All<Material>().Single(m => m.Name == "Concrete")._ColorTextureFile.Value;
        Assert.Equal(File.ReadAllBytes(model.TexturePath), scene.Assets[texture.BufferName]);
    }

    [Fact]
    public void Options_AFamilyDocumentGetsTheMaxTessellationOptions()
    {
        // Turns the main model into a family document by inserting isFamilyDocument right after
        // its title.
        using var model = new TestModel(TestModel.MainJson.Replace("\"title\": \"Office\",", "\"title\": \"Office\", \"isFamilyDocument\": true,"));
        var options = model.Options();
        var scene = model.Export(options);

        // Export changes the passed options object for a family document, so these values are read
        // from options after the call.
        Assert.Equal((15, false, true), (options.ViewLevelOfDetail, options.OptimizeMeshes, options.ForceFaceTriangulationLevelOfDetail));
        // The box faces now come from the face triangulation: two triangles each.
        Assert.Equal(12, scene.GetMesh(MeshNodesOf(scene, 100).Single().MeshIndex).NumFaces);
    }

    [Theory]
    [InlineData("view")]
    [InlineData("dpi")]
    [InlineData("lod")]
    [InlineData("document")]
    [InlineData("images")]
    public void Options_ErrorsCarryTheirErrorCode(string fault)
    {
        using var model = new TestModel();
        var options = model.Options();
        var document = model.Open();
        // Each case breaks exactly one input and expects the matching code in the exception's
        // HResult.
        var expected = fault switch
        {
            "view" => ErrorCode.Rvt3dViewNotFoundError,
            "dpi" => ErrorCode.RvtDpiValueError,
            "lod" => ErrorCode.RvtViewLevelOfDetailError,
            "document" => ErrorCode.RvtActiveDocumentError,
            _ => ErrorCode.RvtNoImageFileTypeError,
        };
        switch (fault)
        {
            // With fallback off, an unknown view name has to raise the not-found code.
            case "view": options.View = "No Such View"; options.FallbackToDefaultView = false; break;
            case "dpi": options.ImageDpi = 100; break;
            // 16 is one above the 15 that a family document is given.
            case "lod": options.ViewLevelOfDetail = 16; break;
            case "document": document = null; break;
            // With 3D off and a sheet set to render, turning PNG off leaves no image type
            // selected.
            case "images": options.Export3d = false; options.ViewSheetSets = "Issue Set"; options.ImageFileTypePng = false; break;
        }

        var e = Assert.Throws<HResultException>(() => Exporter.Export(document, model.OutputPath, options));
        Assert.Equal((int)expected, e.HResult);
    }
}
