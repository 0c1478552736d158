using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Oblera.Math3d;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// Helpers on Revit documents, elements, views and geometry: URNs, collectors, views, and the
    /// conversions to Oblera's math types.
    /// </summary>
    internal static class RevitUtil
    {
        /// <summary>
        /// A category with its built-in name (null for a category that has none).
        /// </summary>
        internal sealed class CategoryInfo
        {
            internal string BuiltInCategory;
            internal Category Category;
        }

        #region Names, ids and URNs

        /// <summary>
        /// Splits "A|B| C" into {"A", "B", "C"}; a null, blank or empty list gives false.
        /// </summary>
        internal static bool TryParsePipeSeparatedNames(string names, out HashSet<string> set)
        {
            set = null;
            if (string.IsNullOrWhiteSpace(names))
                return false;
            var parsed = new HashSet<string>(names.Split('|').Select(n => n.Trim()).Where(n => n.Length > 0));
            if (parsed.Count == 0)
                return false;
            set = parsed;
            return true;
        }

        internal static long GetValue(this ElementId id) => id.Value;

        internal static Dictionary<long, T> CreateElementIdMap<T>() => new Dictionary<long, T>();

        internal static HashSet<long> CreateElementIdSet() => new HashSet<long>();

        /// <summary>
        /// The document's URN: its path, or its title when it was never saved.
        /// </summary>
        internal static string GetUrn(this Document document)
            => "revit:" + (string.IsNullOrEmpty(document.PathName) ? document.Title : document.PathName.Replace('\\', '/'));

        /// <summary>
        /// An element id's URN within a document: the same for the element and for its id.
        /// </summary>
        internal static string GetUrn(this ElementId id, string documentUrn) => $"{documentUrn}#{id.GetValue()}";

        internal static string GetUrn(this Element element, string documentUrn = null)
            => element.Id.GetUrn(documentUrn ?? element.Document.GetUrn());

        /// <summary>
        /// The URN of something the model does not hold as an element, such as a system family.
        /// </summary>
        internal static string GetSystemUrn(string name) => "revit-system:" + name;

        internal static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter();
            }
            catch
            {
                return default;
            }
        }

        #endregion

        #region Collectors

        private static IEnumerable<T> OfClass<T>(Document document) where T : Element
            => new FilteredElementCollector(document).OfClass(typeof(T)).OfType<T>();

        internal static IEnumerable<T> GetElementsOfType<T>(this Document document) where T : Element => OfClass<T>(document);

        internal static IEnumerable<View> GetAllViews(this Document document) => OfClass<View>(document);

        internal static IEnumerable<View3D> GetAllView3ds(this Document document) => OfClass<View3D>(document);

        internal static IEnumerable<Level> GetAllLevels(this Document document) => OfClass<Level>(document);

        /// <summary>
        /// Rooms with an area, which are the ones placed in the model.
        /// </summary>
        internal static IEnumerable<Room> GetAllPlacedRooms(this Document document) => OfClass<Room>(document).Where(r => r.Area > 0);

        internal static IEnumerable<Area> GetAllAreas(this Document document) => OfClass<Area>(document);

        internal static IEnumerable<Group> GetAllGroups(this Document document) => OfClass<Group>(document);

        internal static IEnumerable<DesignOption> GetAllDesignOptions(this Document document) => OfClass<DesignOption>(document);

        internal static IEnumerable<AssemblyInstance> GetAllAssemblyInstances(this Document document) => OfClass<AssemblyInstance>(document);

        internal static IEnumerable<RevitLinkInstance> GetAllRevitLinkInstances(this Document document) => OfClass<RevitLinkInstance>(document);

        internal static IEnumerable<ViewSheetSet> GetAllViewSheetSets(Document document) => OfClass<ViewSheetSet>(document);

        internal static IEnumerable<ViewSchedule> GetAllViewSchedules(Document document) => OfClass<ViewSchedule>(document);

        internal static IEnumerable<Workset> GetAllWorksets(this Document document)
            => new FilteredWorksetCollector(document).OfKind(WorksetKind.UserWorkset);

        /// <summary>
        /// Every category of the document and their parents, keyed by category id.
        /// </summary>
        internal static Dictionary<long, CategoryInfo> GetAllCategoryInfos(Document document)
        {
            var result = new Dictionary<long, CategoryInfo>();
            foreach (Category category in document.Settings.Categories)
            {
                for (var c = category; c != null && !result.ContainsKey(c.Id.GetValue()); c = c.Parent)
                {
                    var builtInCategory = c.BuiltInCategory;
                    result.Add(c.Id.GetValue(), new CategoryInfo
                    {
                        BuiltInCategory = Enum.IsDefined(typeof(BuiltInCategory), builtInCategory) && builtInCategory != BuiltInCategory.INVALID
                            ? builtInCategory.ToString()
                            : null,
                        Category = c,
                    });
                }
            }
            return result;
        }

        #endregion

        #region Elements

        /// <summary>
        /// The room a family instance stands in, in the given phase (or its own when null).
        /// </summary>
        internal static Room GetRoom(Element element, Phase phase)
            => element is FamilyInstance familyInstance
                ? SafeGet(() => phase != null ? familyInstance.get_Room(phase) : familyInstance.Room)
                : null;

        /// <summary>
        /// The element's type, for elements of system families (walls, floors, levels...).
        /// </summary>
        internal static ElementType GetSystemFamilyType(Element element)
            => element.Document.GetElement(element.GetTypeId()) as ElementType;

        /// <summary>
        /// The faces of the element's solids as seen in the view; a family instance gives its
        /// symbol's faces, which are the same for every placement of the symbol.
        /// </summary>
        internal static bool TryGetElementFaces(Element element, View view, out List<Face> faces)
        {
            faces = new List<Face>();
            var options = new Options { ComputeReferences = true };
            if (view != null)
                options.View = view;
            var geometry = SafeGet(() => element.get_Geometry(options));
            if (geometry != null)
                CollectFaces(geometry, faces);
            if (faces.Count > 0)
                return true;
            faces = null;
            return false;
        }

        private static void CollectFaces(GeometryElement geometry, List<Face> faces)
        {
            foreach (var geometryObject in geometry)
            {
                if (geometryObject is Solid solid)
                {
                    foreach (var face in solid.Faces)
                        faces.Add((Face)face);
                }
                else if (geometryObject is GeometryInstance instance && instance.GetSymbolGeometry() is GeometryElement symbolGeometry)
                {
                    CollectFaces(symbolGeometry, faces);
                }
            }
        }

        internal static string GetSymbolIdExt(this InstanceNode node) => node.GetSymbolGeometryId().AsUniqueIdentifier();

        internal static string GetSymbolIdExt(this LinkNode node) => node.GetSymbolGeometryId().AsUniqueIdentifier();

        #endregion

        #region Views

        internal static string GetViewInfo(View view)
            => view == null ? "(no view)" : $"{view.ViewType} \"{view.Name}\" ({view.Id})";

        /// <summary>
        /// The phase the view shows, from its "Phase" parameter; null when it has none.
        /// </summary>
        internal static Phase GetViewPhase(View view)
        {
            if (view == null || !view.ParametersMap.Contains("Phase"))
                return null;
            var parameter = view.ParametersMap["Phase"];
            return parameter.StorageType == StorageType.ElementId
                ? view.Document.GetElement(parameter.AsElementId()) as Phase
                : null;
        }

        /// <summary>
        /// The 3D view with the given name; when there is none and fallback is asked, the
        /// document's first 3D view. Null when neither is found.
        /// </summary>
        internal static View3D GetView3DByName(Document document, string name, bool revertToDefaultIfNotFound)
        {
            var views = document.GetAllView3ds().Where(v => !v.IsTemplate).ToList();
            var view = string.IsNullOrEmpty(name) ? null : views.FirstOrDefault(v => v.Name == name);
            return view ?? (revertToDefaultIfNotFound ? views.FirstOrDefault() : null);
        }

        /// <summary>
        /// A new isometric 3D view showing the whole model.
        /// </summary>
        internal static View3D CreateView3D(Document document)
        {
            var viewFamilyType = document.GetElementsOfType<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            return View3D.CreateIsometric(document, viewFamilyType?.Id ?? ElementId.InvalidElementId);
        }

        /// <summary>
        /// A transaction that is rolled back when disposed, so whatever it created is not kept.
        /// </summary>
        internal static IDisposable CreateTransientTransaction(Document document, string name)
            => new TransientTransaction(document, name);

        private sealed class TransientTransaction : IDisposable
        {
            private readonly Transaction _transaction;

            internal TransientTransaction(Document document, string name)
            {
                _transaction = new Transaction(document, name);
                _transaction.Start();
            }

            public void Dispose()
            {
                _transaction.RollBack();
                _transaction.Dispose();
            }
        }

        internal static bool CanPrintView(View view) => view != null && view.CanBePrinted && !view.IsTemplate;

        /// <summary>
        /// Views whose line work the 2D export can walk: plans, elevations, sections, drafting
        /// views and legends. Sheets, schedules and 3D views are not among them.
        /// </summary>
        internal static bool IsExportable2dViewType(ViewType viewType)
        {
            switch (viewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Elevation:
                case ViewType.Section:
                case ViewType.Detail:
                case ViewType.DraftingView:
                case ViewType.Legend:
                    return true;
                default:
                    return false;
            }
        }

        internal static IEnumerable<View> GetExportable2dChildViews(ViewSheet viewSheet)
            => viewSheet.GetAllPlacedViews()
                .Select(id => viewSheet.Document.GetElement(id) as View)
                .Where(v => v != null && IsExportable2dViewType(v.ViewType));

        internal static string GetExtension(this ImageFileType imageFileType)
            => imageFileType == ImageFileType.TIFF ? ".tif" : "." + imageFileType.ToString().ToLowerInvariant();

        /// <summary>
        /// Exports the view as an image of the type its path's extension names, at the options'
        /// resolution and fit, and returns the file at that path.
        /// </summary>
        internal static FileInfo ExportImage(this View view, string filePath, ExportOptions options)
        {
            var imageFileType = Path.GetExtension(filePath).Equals(ImageFileType.TIFF.GetExtension(), StringComparison.OrdinalIgnoreCase)
                ? ImageFileType.TIFF
                : ImageFileType.PNG;
            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            var baseName = Path.GetFileNameWithoutExtension(filePath);
            Directory.CreateDirectory(directory);

            var imageExportOptions = new ImageExportOptions
            {
                FilePath = Path.Combine(directory, baseName),
                ExportRange = ExportRange.SetOfViews,
                HLRandWFViewsFileType = imageFileType,
                ShadowViewsFileType = imageFileType,
                ImageResolution = ToImageResolution(options.ImageDpi),
                PixelSize = options.ImagePixelSize,
                FitDirection = options.ImageFitHorizontal.GetValueOrDefault(true) ? FitDirectionType.Horizontal : FitDirectionType.Vertical,
                ZoomType = options.ImageFitToPage.GetValueOrDefault() ? ZoomFitType.FitToPage : ZoomFitType.Zoom,
            };
            imageExportOptions.SetViewsAndSheets(new List<ElementId> { view.Id });
            view.Document.ExportImage(imageExportOptions);

            // The host may add the view's name to the file name; the file is then renamed to the
            // asked path.
            var result = new FileInfo(filePath);
            if (result.Exists)
                return result;
            var exported = Directory.GetFiles(directory, baseName + "*" + imageFileType.GetExtension()).FirstOrDefault();
            if (exported == null)
                throw new HResultException((int)ErrorCode.RvtExportImageNotFoundError, $"Exported image not found: {filePath}");
            try
            {
                File.Move(exported, filePath);
            }
            catch (Exception e)
            {
                throw new HResultException((int)ErrorCode.RvtExportImageRenamingError, $"Cannot rename {exported} to {filePath}: {e.Message}");
            }
            return new FileInfo(filePath);
        }

        private static ImageResolution ToImageResolution(int dpi)
        {
            switch (dpi)
            {
                case 72: return ImageResolution.DPI_72;
                case 300: return ImageResolution.DPI_300;
                case 600: return ImageResolution.DPI_600;
                default: return ImageResolution.DPI_150;
            }
        }

        #endregion

        #region Geometry and math

        internal static XYZ Lerp(XYZ a, XYZ b, float t) => a + (b - a) * t;

        internal static UV Lerp(UV a, UV b, float t) => a + (b - a) * t;

        internal static double Distance(XYZ a, XYZ b) => a.DistanceTo(b);

        internal static double Distance(UV a, UV b) => a.DistanceTo(b);

        internal static Vector2 ToVector2(this UV uv) => new Vector2((float)uv.U, (float)uv.V);

        internal static Vector3 ToVector3(this XYZ p) => new Vector3((float)p.X, (float)p.Y, (float)p.Z);

        internal static DVector3 ToDVector3(this XYZ v) => new DVector3(v.X, v.Y, v.Z);

        internal static Vector4 ToVector4(this Color color, float alpha)
            => new Vector4(color.Red / 255f, color.Green / 255f, color.Blue / 255f, alpha);

        /// <summary>
        /// Row-vector form: the rows are the basis vectors and the origin, so p * M = t.OfPoint(p).
        /// </summary>
        internal static Matrix4x4 ToMatrix4x4(this Transform t)
            => new Matrix4x4(
                (float)t.BasisX.X, (float)t.BasisX.Y, (float)t.BasisX.Z, 0,
                (float)t.BasisY.X, (float)t.BasisY.Y, (float)t.BasisY.Z, 0,
                (float)t.BasisZ.X, (float)t.BasisZ.Y, (float)t.BasisZ.Z, 0,
                (float)t.Origin.X, (float)t.Origin.Y, (float)t.Origin.Z, 1);

        /// <summary>
        /// The box in model coordinates (its transform applied to both corners); a missing box
        /// gives an empty one.
        /// </summary>
        internal static DAABox ToDAABox(this BoundingBoxXYZ box)
        {
            if (box == null)
                return new DAABox(new DVector3(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
                    new DVector3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));
            var transform = box.Transform ?? Transform.Identity;
            var a = transform.OfPoint(box.Min);
            var b = transform.OfPoint(box.Max);
            return new DAABox(new DVector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                new DVector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
        }

        #endregion
    }
}
