/*
 * Drives one complete export from a Revit document to an output file. Export applies default
 * options, validates them, sets up a temporary directory layout and a RevitToObleraStore, then
 * runs the 3D export, the 2D sheet-set export and the schedule export as the options request.
 * Finally it builds a document from the store and writes it. The store, the trace logger and the
 * layout are shared by every step, and the document is built only after all the steps have filled
 * the store.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Oblera.Util.Logging;
using Oblera.Util.Logging.Serilog;
using Oblera.Util;

namespace Oblera.Revit.Core
{
    public static class Exporter
    {
        internal const string GeneratorName = "Oblera.Revit.Exporter";

        /// <summary>
        /// Adds PNG before TIFF. The list is empty when neither option is set, which Export2d
        /// rejects.
        /// </summary>
        private static IEnumerable<ImageFileType> GetImageFileTypes(ExportOptions options)
        {
            var result = new List<ImageFileType>();
            if (options.ImageFileTypePng.GetValueOrDefault())
            {
                result.Add(ImageFileType.PNG);
            }

            if (options.ImageFileTypeTiff.GetValueOrDefault())
            {
                result.Add(ImageFileType.TIFF);
            }

            return result;
        }

        /// <summary>
        /// Collects the views and sheets of the named view sheet sets. It records render file paths
        /// for each of them and then traverses only the plain views with a 2D CustomExporter.
        /// Sheets get render paths but are never traversed.
        /// </summary>
        private static void Export2d
        (
            Document document,
            ExportOptions options,
            RevitToObleraStore revitToObleraStore,
            DirectoryInfo renderDir,
            IndentLogger trace = null
        )
        {
            using var scope = trace?.LogScopeDuration();

            // When the names can't be parsed, a warning is logged and the 2D step ends without
            // exporting anything.
            if (!RevitUtil.TryParsePipeSeparatedNames(options.ViewSheetSets, out var viewSheetSetNames))
            {
                Log.Warning("No view sheet sets found matching: " + options.ViewSheetSets);
                return;
            }

            var context = new ExportContext2d(document, options, revitToObleraStore, trace);

            var imageTypesToExport = GetImageFileTypes(options).ToArray();
            if (imageTypesToExport.Length == 0)
            {
                // This is thrown after the context is constructed but before anything is stored.
                throw new HResultException((int)ErrorCode.RvtNoImageFileTypeError, "No image file types specified");
            }

            // Sets are matched by exact membership of their name in the parsed names. The query is
            // lazy and runs when the loop below enumerates it.
            var viewSheetSetInfos = RevitUtil.GetAllViewSheetSets(document)
                .Where(vss => viewSheetSetNames.Contains(vss.Name))
                .Select(vss => new ViewSheetSetInfo(vss));

            var allViews = RevitUtil.CreateElementIdMap<View>();
            var allExportableViews = RevitUtil.CreateElementIdMap<View>();

            foreach (var vi in viewSheetSetInfos)
            {
                revitToObleraStore.StoreViewSheetSetInfo(vi);
                foreach (var v in vi.Views)
                {
                    // TryAdd keys each view by its id value, so a view listed in several sets is
                    // kept once.
                    allViews.TryAdd(v.Id.GetValue(), v);
                }

                foreach (var v in vi.Views.Concat(vi.ViewSheets))
                {
                    allExportableViews.TryAdd(v.Id.GetValue(), v);
                }
            }

            using (Log.Duration("Exporting Images"))
            {
                foreach (var view in allExportableViews.Values)
                {
                    // Builds one path per image type in the render directory. For example, with
                    // PNG and TIFF, view 42 gets "view_42" plus each type's extension, and a sheet
                    // gets the "viewSheet" prefix instead. The Select is lazy and is evaluated
                    // wherever the store enumerates it.
                    IEnumerable<string> fullFilePaths = imageTypesToExport.Select(ift =>
                    {
                        var directory = renderDir.FullName;
                        var fileName = $"{(view is ViewSheet ? "viewSheet" : "view")}_{view.Id.GetValue()}" + ift.GetExtension();
                        return Path.Combine(directory, fileName);
                    });

                    if (view is ViewSheet viewSheet)
                    {
                        revitToObleraStore.StoreViewSheetRenders(viewSheet, fullFilePaths, options);
                    }
                    else
                    {
                        revitToObleraStore.StoreViewRenders(view, fullFilePaths, options);
                    }
                }
            }

            // Create the exporter
            using CustomExporter exporter = new CustomExporter(document, context);
            // The exporter is configured for wireframe display with annotations and pattern lines.
            // Here it always stops on error, whereas the 3D exporter follows the StopOnError
            // option.
            exporter.IncludeGeometricObjects = true;
            exporter.Export2DForceDisplayStyle = DisplayStyle.Wireframe;
            exporter.Export2DIncludingAnnotationObjects = true;
            exporter.Export2DGeometricObjectsIncludingPatternLines = true;
            exporter.ShouldStopOnError = true;

            using (Log.Duration("Exporting 2D views"))
            {
                // Only the plain views are traversed. Sheets from allExportableViews appear only
                // in the render records above.
                exporter.Export(allViews.Values.Select(v => v.Id).ToList());
            }
        }

        private static void Export3d
        (
            Document document,
            ExportOptions options,
            RevitToObleraStore revitToObleraStore,
            FileInfo renderMain,
            IndentLogger trace = null
        )
        {
            // All the 3D work runs inside the transaction returned by CreateTransientTransaction,
            // which is disposed when the block exits. Any default view created here is made inside
            // it.
            using (RevitUtil.CreateTransientTransaction(document, "export3d"))
            {
                View3D view3D;
                // ForceDefaultView always creates a view. Otherwise the named view is looked up
                // with a fallback that defaults to true, and a null result creates a view when
                // fallback is on. With fallback off and no match, the null check below throws.
                if (options.ForceDefaultView.GetValueOrDefault())
                {
                    view3D = RevitUtil.CreateView3D(document);
                }
                else
                {
                    var revertToDefaultViewIfNamedViewNotFound = options.FallbackToDefaultView.GetValueOrDefault(true);
                    view3D = RevitUtil.GetView3DByName(document, options.View, revertToDefaultViewIfNamedViewNotFound);
                    if (view3D == null && revertToDefaultViewIfNamedViewNotFound)
                    {
                        view3D = RevitUtil.CreateView3D(document);
                    }
                }

                if (view3D == null)
                {
                    throw new HResultException((int)ErrorCode.Rvt3dViewNotFoundError, "3D View not found.");
                }

                var context = new ExportContext3d(document, options, revitToObleraStore, trace);
                trace?.Log("Instantiating CustomExporter");
                using var exporter = new CustomExporter(document, context)
                {
                    IncludeGeometricObjects = true,
                    ShouldStopOnError = options.StopOnError.GetValueOrDefault()
                };

                trace?.Log("Exporting View: " + view3D.Name);
                exporter.Export(view3D);
                // The render is stored only after traversal and only when Render3dView is set.
                if (options.Render3dView.GetValueOrDefault())
                {
                    revitToObleraStore.StoreRender(view3D, renderMain.FullName, options);
                }
            }
        }
        
        /// <summary>
        /// Initializes a trace log for logging purposes. Deletes an existing log file and returns a new instance of IndentLogger.
        /// </summary>
        /// <param name="traceFilePath">The file path for the trace log.</param>
        /// <returns>An instance of IndentLogger for logging operations.</returns>
        private static IndentLogger InitializeTraceLog(string traceFilePath)
        {
            // Deletion failures are swallowed, so a missing or locked old log doesn't stop the
            // export.
            try
            {
                traceFilePath.Delete();
            }
            catch
            {
                // Ignore
            }

            return new IndentLogger(Log.CreateLogger("Trace Logger", traceFilePath));
        }

        /// <summary>
        /// The steps run in a fixed order: default the filter, adjust family options, log and
        /// validate, check the document, then export inside a logged duration. Any exception is
        /// logged and rethrown.
        /// </summary>
        public static void Export(Autodesk.Revit.DB.Document document, string obleraOutputPath, ExportOptions options)
        {
            try
            {
                // The filter is defaulted before logging, validation or any export step reads it.
                options.ExportFilter ??= ExportFilter.Default;

                if (document?.IsFamilyDocument == true)
                {
                    // Maximum tessellation is applied only to family documents, and only when the
                    // override option is set.
                    if (options.RfaMaxLevelOfDetailOverride.GetValueOrDefault())
                    {
                        options.ApplyMaxRevitTessellationOptions();
                    }
                }

                Log.Information("Export options:\r\n" + string.Join("\n", options.PropertiesToStrings()));

                ExportOptionsValidation.Validate(options);

                if (document == null)
                {
                    throw new HResultException((int)ErrorCode.RvtActiveDocumentError, "Document is null.");
                }

                using (Log.Duration("Export " + document.Title))
                {
                    var obleraFile = new FileInfo(obleraOutputPath);
                    obleraFile.FullName.DeleteIfExistsAndCreateParentDirectory();
                    // CleanTemp defaults to true. The layout is disposed when the duration block
                    // ends, after the output has been written.
                    using var layout = new ExporterTempDirectoryLayout(options.TempExportDir ?? Constants.TempExportDir, options.CleanTemp.GetValueOrDefault(true));
                    var revitToObleraStore = new RevitToObleraStore(document, options);
                    // The trace log sits next to the output, for example "out.oblera" gives
                    // "out.trace.log".
                    var trace = options.Trace.GetValueOrDefault()
                        ? InitializeTraceLog(Path.ChangeExtension(obleraFile.FullName, ".trace.log"))
                        : null;
                    trace?.Log("Begin Trace");

                    // The BIM-documents-only filter stores only the linked BIM documents. It skips
                    // the 3D, 2D and schedule steps and the warnings.
                    if (options.ExportFilterIsBimDocumentsOnly)
                    {
                        revitToObleraStore.StoreAllLinkedBimDocuments(document);
                    }
                    else
                    {
                        // The 3D export runs unless it is turned off. The 2D and schedule steps
                        // run only when their name lists are not blank.
                        if (options.Export3d.GetValueOrDefault(true))
                        {
                            Export3d(document, options, revitToObleraStore, layout.RenderMain, trace);
                        }
                        if (!string.IsNullOrWhiteSpace(options.ViewSheetSets))
                        {
                            Export2d(document, options, revitToObleraStore, layout.Render, trace);
                        }
                        if (!string.IsNullOrWhiteSpace(options.Schedules))
                        {
                            ExportSchedule(document, revitToObleraStore, options, trace);
                        }

                        revitToObleraStore.StoreBimDocumentWarnings(document);
                    }

                    var documentBuilder = revitToObleraStore.ToDocumentBuilder(GeneratorName, layout.Textures, trace);
                    // Every file under the temporary root is counted, in all subdirectories, but
                    // the count is used only for the log message.
                    var fileNames = Directory.GetFiles(layout.Root.FullName, "*.*", SearchOption.AllDirectories);
                    if (fileNames.Length > 0)
                    {
                        Log.Information($"Created {fileNames.Length} files with a total size of {IO.TotalFileSizeAsString(fileNames, 1)}");
                    }
                    // The output is written after the document builder has been created from the
                    // filled store.
                    documentBuilder.Write(obleraFile.FullName);
                    trace?.Log("End Trace");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Export", ex);
                throw;
            }
        }

        /// <summary>
        /// Finds the schedules whose names exactly match the pipe-separated list and stores each
        /// one. A missing list or no matches only logs a warning.
        /// </summary>
        private static void ExportSchedule(Document document, RevitToObleraStore revitToObleraStore, ExportOptions options, IndentLogger trace)
        {
            using var scope = trace?.LogScopeDuration();
            try
            {
                // The Outdent in the finally block pairs with this Indent, even on the early
                // return.
                trace?.Indent();
                if (!RevitUtil.TryParsePipeSeparatedNames(options.Schedules, out var scheduleNames))
                {
                    trace?.LogWarning("No schedule names provided");
                    return;
                }

                var schedules = RevitUtil.GetAllViewSchedules(document)
                    .Where(vs => scheduleNames.Contains(vs.Name))
                    .ToArray();

                if (!schedules.Any()) trace?.LogWarning("No matching schedules found.");

                foreach (var schedule in schedules)
                {
                    trace?.LogInformation($"Storing schedule: {schedule.Name} ({schedule.Id.GetValue()})");
                    revitToObleraStore.StoreSchedule(schedule);
                }
            }
            finally
            {
                trace?.Outdent();
            }
        }
    }
}
