// Plays Revit's part for the exporter: opens a model (the Revit stand-in's JSON description), reads the export
// options with ExportOptionsJson.ReadOrDefault, calls Exporter.Export, then prints the output path and a one-line
// summary read back from the written file.
// Usage: RevitExport [model.json] [export-options.json] [output.oblera (default: out/<model name>.oblera)]
using Autodesk.Revit.ApplicationServices;
using Oblera.Format.Geometry;
using Oblera.Revit.Core;
using OM = Oblera.Format.ObjectModel;

var modelPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "model.json");
var optionsPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "export-options.json");
var outputPath = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine("out", Path.GetFileNameWithoutExtension(modelPath) + ".oblera"));

var document = new Application().OpenDocumentFile(modelPath);
var options = ExportOptionsJson.ReadOrDefault(optionsPath);
Exporter.Export(document, outputPath, options);

var scene = ObleraScene.LoadOblera(outputPath);
var entities = scene.Entities;
Console.WriteLine(outputPath);
Console.WriteLine($"{scene.Document.Generator} {scene.Document.Version}: {entities.Count<OM.Element>()} elements, " +
                  $"{scene.ObleraNodes.Count(n => n.HasMesh)} placed meshes ({scene.Meshes.Count} distinct), " +
                  $"{entities.Count<OM.Material>()} materials, {scene.Document.Shapes.Count} shapes, " +
                  $"{entities.Count<OM.ScheduleCell>()} schedule cells, {scene.Assets.Count} assets");
