/*
 * Builds a throwaway model for the core tests. The constructor writes the main model JSON, two
 * linked model files and a five-byte texture into new temporary folders, and Dispose deletes both
 * folders. Options creates ExportOptions whose temp folder lies inside the model folder and lets a
 * test change them. Export opens the model, runs Exporter.Export into OutputPath and loads the
 * written file back as an ObleraScene. SceneExtensions adds the typed entity lookups the tests
 * use.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Oblera.Format.Geometry;
using Oblera.Format.ObjectModel;
using Oblera.Revit.Core;

// The exporter keeps static caches without locks (as in the host, one export runs at a time).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Oblera.Revit.Core.Tests;

/// <summary>
/// A made-up model in the Revit stand-in's JSON form, written to a fresh folder with its two linked
/// models and a texture, and exported through Exporter.Export.
/// </summary>
internal sealed class TestModel : IDisposable
{
    /// <summary>
    /// The host model the export tests read. Walls 100 and 101 share a warning. Columns 110 and 111
    /// share type 41, while 112 uses the same-shaped type 42 and points at room 201, which has no
    /// boundary and so no geometry. Links 600 and 601 name the files the constructor writes, and
    /// {TEXTURE} is replaced with the texture path.
    /// </summary>
    internal const string MainJson = """
    {
      "title": "Office", "path": "C:/Models/Office.rvt",
      "categories": [ { "builtIn": "OST_Walls", "material": 20 }, { "builtIn": "OST_StructuralColumns" },
                      { "builtIn": "OST_Rooms" }, { "builtIn": "OST_Levels" }, { "builtIn": "OST_TextNotes" } ],
      "worksets": [ { "id": 1, "name": "Shell" } ],
      "warnings": [ { "description": "Walls overlap", "elements": [100, 101] } ],
      "materials": [ { "id": 20, "name": "Concrete", "color": [204, 102, 51], "transparency": 25, "texture": "{TEXTURE}" } ],
      "levels": [ { "id": 30, "name": "Level 1", "elevation": 0, "type": 31 } ],
      "families": [ { "id": 40, "name": "Round Column", "familyCategory": "OST_StructuralColumns" } ],
      "types": [
        { "id": 31, "class": "LevelType", "name": "Level Head", "familyName": "Level" },
        { "id": 33, "class": "HostObjAttributes", "name": "Generic 8in", "familyName": "Basic Wall", "layers": [ { "material": 20, "width": 0.66 } ] },
        { "id": 41, "class": "FamilySymbol", "name": "12in", "family": 40, "boxes": [ { "min": [-0.5, -0.5, 0], "max": [0.5, 0.5, 10] } ] },
        { "id": 42, "class": "FamilySymbol", "name": "12in copy", "family": 40, "boxes": [ { "min": [-0.5, -0.5, 0], "max": [0.5, 0.5, 10] } ] },
        { "id": 46, "class": "ViewFamilyType", "name": "3D View", "viewFamily": "ThreeDimensional" }
      ],
      "elements": [
        { "id": 100, "class": "Wall", "name": "Generic 8in", "category": "OST_Walls", "type": 33, "level": 30, "workset": 1,
          "boxes": [ { "min": [0, 0, 0], "max": [20, 1, 10] } ],
          "parameters": [ { "name": "Mark", "value": "W1" }, { "name": "Comments", "value": "" }, { "name": "Length", "value": 20.0, "spec": "length" } ] },
        { "id": 101, "class": "Wall", "name": "Generic 8in", "category": "OST_Walls", "type": 33, "level": 30, "workset": 1,
          "boxes": [ { "min": [0, 9, 0], "max": [20, 10, 10] } ], "parameters": [ { "name": "Mark", "value": "W2" } ] },
        { "id": 110, "class": "FamilyInstance", "name": "12in", "type": 41, "level": 30, "transform": { "origin": [5, 5, 0] } },
        { "id": 111, "class": "FamilyInstance", "name": "12in", "type": 41, "level": 30, "transform": { "origin": [15, 5, 0] } },
        { "id": 112, "class": "FamilyInstance", "name": "12in copy", "type": 42, "level": 30, "toRoom": 201, "transform": { "origin": [10, 5, 0] } },
        { "id": 120, "name": "Label", "category": "OST_TextNotes", "ownerView": 301, "curves": [ { "start": [8, 4, 0], "end": [12, 4, 0] } ] }
      ],
      "rooms": [ { "id": 200, "name": "Open Office", "number": "1", "level": 30, "height": 8, "boundary": [[1, 1], [19, 1], [19, 9], [1, 9]] },
                 { "id": 201, "name": "Store", "number": "2", "level": 30 } ],
      "links": [ { "id": 600, "name": "Structure.rvt", "path": "structure.json", "transform": { "origin": [100, 0, 0] } },
                 { "id": 601, "name": "Services.rvt", "path": "services.json" } ],
      "views": [
        { "id": 300, "class": "View3D", "name": "Export 3D", "viewType": "ThreeD", "type": 46, "direction": [-1, -1, 1] },
        { "id": 302, "class": "View3D", "name": "Walls Only", "viewType": "ThreeD", "type": 46, "elements": [100] },
        { "id": 301, "name": "Level 1", "viewType": "FloorPlan", "direction": [0, 0, 1] }
      ],
      "sheets": [ { "id": 400, "name": "Plan", "viewType": "DrawingSheet", "views": [301] } ],
      "viewSheetSets": [ { "id": 410, "name": "Issue Set", "views": [400] } ],
      "schedules": [ { "id": 500, "name": "Wall Schedule", "viewType": "Schedule", "body": [ ["Mark", "Length"], ["W1", "20"], ["W2", "20"] ] } ]
    }
    """;

    /// <summary>
    /// Template for each linked model. {TITLE} and {ID} are filled in so the two links hold beams
    /// with different ids, 700 and 800.
    /// </summary>
    private const string LinkJson = """
    { "title": "{TITLE}", "categories": [ { "builtIn": "OST_StructuralFraming" } ],
      "elements": [ { "id": {ID}, "name": "Beam", "category": "OST_StructuralFraming", "boxes": [ { "min": [0, 0, 10], "max": [20, 1, 11] } ] } ] }
    """;

    /// <summary>
    /// This field is named Directory, so inside this class it hides the System.IO.Directory type;
    /// calls to that type are therefore written in full.
    /// </summary>
    internal readonly string Directory = System.IO.Directory.CreateTempSubdirectory("oblera-revit-").FullName;
    internal readonly string TexturePath;
    internal readonly string OutputPath;
    internal readonly string ModelPath;

    internal TestModel(string json = MainJson)
    {
        // The texture resolver looks files up by their lower-cased path, so this one has no capitals.
        TexturePath = Path.Combine(System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "oblera-texture-" + Guid.NewGuid().ToString("N"))).FullName, "brick.png");
        // Five arbitrary bytes: the texture test only compares them with the stored asset.
        File.WriteAllBytes(TexturePath, new byte[] { 1, 2, 3, 4, 5 });
        OutputPath = Path.Combine(Directory, "out", "office.oblera");
        ModelPath = Path.Combine(Directory, "office.json");
        // Backslashes become forward slashes, so the path can sit inside the JSON string without
        // escaping.
        File.WriteAllText(ModelPath, json.Replace("{TEXTURE}", TexturePath.Replace("\\", "/")));
        // The link files sit beside the main model, matching the relative paths in its links list.
        File.WriteAllText(Path.Combine(Directory, "structure.json"), LinkJson.Replace("{TITLE}", "Structure").Replace("{ID}", "700"));
        File.WriteAllText(Path.Combine(Directory, "services.json"), LinkJson.Replace("{TITLE}", "Services").Replace("{ID}", "800"));
    }

    public void Dispose()
    {
        // Deletes the model folder, which holds the output and temp folders, and then the
        // texture's separate folder.
        System.IO.Directory.Delete(Directory, recursive: true);
        System.IO.Directory.Delete(Path.GetDirectoryName(TexturePath)!, recursive: true);
    }

    /// <summary>
    /// Opens a new document from the written JSON on each call, so every export starts from the
    /// file.
    /// </summary>
    internal Document Open() => new Application().OpenDocumentFile(ModelPath);

    /// <summary>Options kept in this model's folder.</summary>
    internal ExportOptions Options(Action<ExportOptions> set = null)
    {
        // The temp folder is set before the callback runs, so a test can still change it. The
        // callback may be null.
        var options = new ExportOptions { TempExportDir = Path.Combine(Directory, "temp") };
        set?.Invoke(options);
        return options;
    }

    internal ObleraScene Export(ExportOptions options)
    {
        // Export writes the file, and the scene is then read back from disk, so the tests see only
        // what was stored.
        Exporter.Export(Open(), OutputPath, options);
        return ObleraScene.LoadOblera(OutputPath);
    }
}

internal static class SceneExtensions
{
    /// <summary>
    /// Returns all entities of one type from the loaded scene's entity table.
    /// </summary>
    internal static IReadOnlyList<T> All<T>(this ObleraScene scene) where T : Entity => scene.Entities.GetEntities<T>();

    /// <summary>
    /// Throws unless exactly one element has the id.
    /// </summary>
    internal static Format.ObjectModel.Element ElementById(this ObleraScene scene, long id)
        => scene.All<Format.ObjectModel.Element>().Single(e => e.Id == id);
}
