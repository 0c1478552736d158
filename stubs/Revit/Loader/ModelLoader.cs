// Stand-in for the Revit API (host program): reads a document from the stand-in's own JSON model description.
//
// Format (every part optional; lengths in feet, angles in degrees, points as [x, y, z], colours as [r, g, b];
// an element reference is the referenced element's "id"; a category reference is its id or built-in name):
// {
//   "title": "Tower", "path": "C:/Models/Tower.rvt", "isFamilyDocument": false, "ownerFamily": 40, "activeView": 300,
//   "units": { "length": "meters", "area": "squareMeters" },           // spec -> unit (short names or full ids)
//   "categories": [ { "id": -2000011, "name": "Walls", "builtIn": "OST_Walls", "type": "Model" | "Annotation",
//                     "parent": -2000011, "material": 20, "lineColor": [0,0,0] } ],
//   "worksets":   [ { "id": 1, "name": "Shell", "uniqueId": "<guid>", "kind": "UserWorkset" } ],
//   "warnings":   [ { "description": "...", "severity": "Warning", "elements": [100, 101] } ],
//   "projectInfo": { ...element, "number", "address", "clientName", "buildingName", "author", "organizationName", "status", "issueDate" },
//   "site": { ...element, "latitude": 52.1, "longitude": 4.3, "elevation": 0 },
//   and element lists, each giving its default "class": "phases" Phase, "phaseFilters" PhaseFilter, "materials" Material,
//   "levels" Level, "grids" Grid, "families" Family, "types" ElementType, "elements" Element, "rooms" Room, "areas" Area,
//   "areaSchemes" AreaScheme, "views" View, "sheets" ViewSheet, "viewSheetSets" ViewSheetSet, "schedules" ViewSchedule,
//   "systems" MEPSystem, "links" RevitLinkInstance, "designOptions" DesignOption, "groups" Group,
//   "assemblies" AssemblyInstance, "globalParameters" GlobalParameter, "basePoints" BasePoint.
// }
// Element: { "id": 100 (required), "class": <a class below>, "uniqueId", "name", "category", "level", "workset",
//   "type", "designOption", "group", "assembly", "phaseCreated", "phaseDemolished", "ownerView",
//   "parameters": [ { "name", "value", "storage": "String"|"Integer"|"Double"|"ElementId" (else from the value),
//                     "builtIn": "ALL_MODEL_MARK" | number, "id": 5001, "spec": "length", "shared": true, "guid",
//                     "readOnly": false, "external": false, "binding": "instance"|"type" } ],
//   "boxes": [ { "min": [..], "max": [..], "material": 20, "paint": false } ],     (no material: the type's
//     structural layer's, else the category's)
//   "extrusions": [ { "profile": [[x,y], ...], "bottom": 0, "top": 10, "material": 20 } ],
//   "curves": [ { "start": [..], "end": [..] } | { "center": [..], "radius": 2, "startAngle": 0, "endAngle": 90 } ],
//   "polylines": [ [[..], [..], ...] ], "text": "...", "lineColor": [r,g,b], "lineWidth": 1 }
//   (an annotation-category element's curves, polylines and text are 2D line work only)
// Per class, beside the element fields:
//   Level: "elevation", "extents": {"min","max"} · Material: "color", "transparency" (0-100), "shininess",
//   "smoothness", "texture" (file path), "materialCategory" · Family: "familyCategory", "inPlace" ·
//   ElementType/LevelType/GridType: "familyName" · FamilySymbol: "family" · HostObjAttributes: "familyName",
//   "layers": [ { "material", "width" } ], "structuralLayer" (index, default -1) · ViewFamilyType: "viewFamily" ·
//   FamilyInstance: "transform": { "origin", "rotation" (about Z) | "basisX", "basisY", "basisZ" }, "host",
//   "superComponent", "room", "fromRoom", "toRoom", "connectors": [ { "id", "domain": "DomainPiping",
//   "connects": [ { "element", "connector" } ] } ] (geometry: the type's boxes placed by the transform, plus its own) ·
//   Wall: "stackedWallOwner", "curtainGrid": true · WallSweep: "hosts" · CurtainSystem, FootPrintRoof:
//   "curtainGrids": true · Room, Area: "number", "boundary": [[x,y], ...] (at the level's elevation), "height",
//   "phase" (a "Phase" parameter); Area: "areaScheme" · Railing: "host" · StairsRun, StairsLanding: "stairs" ·
//   Stairs · Grid: "start", "end" · RevitLinkInstance: "path" (another model file, relative to this one), "transform" ·
//   View, View3D: "viewType" (FloorPlan, ThreeD, ...), "title", "direction" (towards the viewer), "up", "origin",
//   "scale", "template", "printable", "phase", "elements" (exactly what it shows), "hidden", "perspective" ·
//   ViewSheet: "views" (placed) · ViewSheetSet: "views" · ViewSchedule: "title", "header", "body"
//   (rows of cell texts; the first body row holds the column names) · MEPSystem, MechanicalSystem, PipingSystem:
//   "baseEquipment", "members", "network" · DesignOption: "primary" · GlobalParameter: "spec", "storage", "value",
//   "reporting" · BasePoint: "shared", "position", "sharedPosition" · Phase, PhaseFilter, AreaScheme, Group,
//   AssemblyInstance, ProjectInfo, SiteLocation, Element.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.Loader
{
    internal sealed class ModelLoader
    {
        private static readonly (string List, string Class)[] Lists =
        {
            ("phases", "Phase"), ("phaseFilters", "PhaseFilter"), ("materials", "Material"), ("levels", "Level"), ("grids", "Grid"),
            ("families", "Family"), ("types", "ElementType"), ("designOptions", "DesignOption"), ("groups", "Group"),
            ("assemblies", "AssemblyInstance"), ("areaSchemes", "AreaScheme"), ("elements", "Element"), ("rooms", "Room"),
            ("areas", "Area"), ("views", "View"), ("sheets", "ViewSheet"), ("viewSheetSets", "ViewSheetSet"),
            ("schedules", "ViewSchedule"), ("systems", "MEPSystem"), ("links", "RevitLinkInstance"),
            ("globalParameters", "GlobalParameter"), ("basePoints", "BasePoint"),
        };

        /// <summary>An element of a class by its name, from the stand-in's element classes.</summary>
        private static Element Make(string cls)
        {
            var type = new[] { "DB", "DB.Architecture", "DB.Mechanical", "DB.Plumbing" }
                .Select(ns => typeof(Element).Assembly.GetType($"Autodesk.Revit.{ns}.{cls}"))
                .FirstOrDefault(t => t != null && typeof(Element).IsAssignableFrom(t) && !t.IsAbstract);
            return type == null ? null : (Element)Activator.CreateInstance(type, nonPublic: true);
        }

        /// <summary>The category an element of a class gets when it names none.</summary>
        private static readonly Dictionary<string, BuiltInCategory> DefaultCategories = new Dictionary<string, BuiltInCategory>
        {
            ["Wall"] = BuiltInCategory.OST_Walls, ["Level"] = BuiltInCategory.OST_Levels, ["Grid"] = BuiltInCategory.OST_Grids,
            ["Room"] = BuiltInCategory.OST_Rooms, ["Area"] = BuiltInCategory.OST_Areas, ["Material"] = BuiltInCategory.OST_Materials,
            ["View"] = BuiltInCategory.OST_Views, ["View3D"] = BuiltInCategory.OST_Views, ["ViewSheet"] = BuiltInCategory.OST_Sheets,
            ["ViewSchedule"] = BuiltInCategory.OST_Schedules, ["RevitLinkInstance"] = BuiltInCategory.OST_RvtLinks,
            ["ProjectInfo"] = BuiltInCategory.OST_ProjectInformation, ["Railing"] = BuiltInCategory.OST_Railings,
            ["Stairs"] = BuiltInCategory.OST_Stairs, ["StairsRun"] = BuiltInCategory.OST_Stairs, ["StairsLanding"] = BuiltInCategory.OST_Stairs,
        };

        private static readonly HashSet<BuiltInCategory> AnnotationCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_GenericAnnotation,
            BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels,
        };

        private readonly Document _doc;
        private readonly Dictionary<string, Definition> _definitions = new Dictionary<string, Definition>();
        private long _nextDefinitionId = 900000000;
        private int _faceIndex;

        private ModelLoader(Document doc) { _doc = doc; }

        internal static Document Load(Application application, string path)
        {
            JObject root;
            try { root = JObject.Parse(File.ReadAllText(path)); }
            catch (Newtonsoft.Json.JsonException e) { throw new InvalidDataException($"{path} is not a valid model description: {e.Message}", e); }

            var doc = new Document(application)
            {
                SourceFile = path,
                Title = Str(root, "title") ?? Path.GetFileNameWithoutExtension(path),
                PathName = Str(root, "path") ?? path,
                IsFamilyDocument = (bool?)root["isFamilyDocument"] ?? false,
            };
            new ModelLoader(doc).Read(root);
            return doc;
        }

        private void Read(JObject root)
        {
            if (root["units"] is JObject units)
                foreach (var p in units.Properties())
                    _doc.DocumentUnits.SetFormatOptions(UnitTable.SpecByName(p.Name), new FormatOptions(UnitTable.UnitByName((string)p.Value)));

            ReadCategories(Arr(root, "categories"));

            foreach (var w in Arr(root, "worksets"))
                _doc.Worksets.Add(new Workset
                {
                    Id = new WorksetId((int)w["id"]), Name = Str(w, "name") ?? string.Empty,
                    UniqueId = Str(w, "uniqueId") is string g ? Guid.Parse(g) : Guid.NewGuid(),
                    Kind = Enum<WorksetKind>(w, "kind") ?? WorksetKind.UserWorkset,
                });

            if (root["projectInfo"] is JObject pi) ReadElement(pi, "ProjectInfo");
            if (root["site"] is JObject site) ReadElement(site, "SiteLocation");
            foreach (var (list, cls) in Lists)
                foreach (var e in Arr(root, list)) ReadElement((JObject)e, cls);
            foreach (var m in _doc.AllElements.OfType<Material>().Where(m => !string.IsNullOrEmpty(m.TexturePath)).ToList())
                m.AppearanceAssetId = _doc.AddNewElement(new AppearanceAssetElement(m.TexturePath)).Id;

            foreach (var w in Arr(root, "warnings"))
                _doc.Warnings.Add(new FailureMessage(Str(w, "description"), Enum<FailureSeverity>(w, "severity") ?? FailureSeverity.Warning, Ids(w, "elements")));

            _doc.OwnerFamilyId = Id(root, "ownerFamily");
            _doc.ActiveViewId = root["activeView"] != null ? Id(root, "activeView")
                : _doc.AllElements.OfType<View>().FirstOrDefault(v => !v.IsTemplate)?.Id ?? ElementId.InvalidElementId;
        }

        private void ReadCategories(IEnumerable<JToken> categories)
        {
            var list = categories.ToList();
            foreach (var c in list)
            {
                var bic = BuiltIn<BuiltInCategory>(c["builtIn"]);
                var id = c["id"] != null ? new ElementId((long)c["id"]) : new ElementId((long)bic);
                _doc.AllCategories.Add(new Category
                {
                    Id = id, Document = _doc, BuiltInCategory = bic,
                    Name = Str(c, "name") ?? CategoryName(bic, id),
                    CategoryType = Enum<CategoryType>(c, "type") ?? (AnnotationCategories.Contains(bic) ? CategoryType.Annotation : CategoryType.Model),
                    MaterialId = Id(c, "material"),
                    LineColor = ColorOf(c["lineColor"]) ?? new Color(0, 0, 0),
                });
            }
            foreach (var c in list.Where(c => c["parent"] != null))
                _doc.AllCategories.First(x => x.Id == CategoryIdOf(c)).Parent = CategoryOf(c["parent"]);
        }

        private ElementId CategoryIdOf(JToken c) => c["id"] != null ? new ElementId((long)c["id"]) : new ElementId((long)BuiltIn<BuiltInCategory>(c["builtIn"]));

        private static string CategoryName(BuiltInCategory bic, ElementId id) =>
            bic == BuiltInCategory.INVALID ? $"Category {id}" : bic.ToString().Replace("OST_", string.Empty);

        /// <summary>A category by id or built-in name; a built-in one not listed is added.</summary>
        private Category CategoryOf(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Integer)
            {
                var id = new ElementId((long)token);
                return _doc.GetCategory(id) ?? AddCategory((BuiltInCategory)(long)token);
            }
            var bic = BuiltIn<BuiltInCategory>(token);
            return _doc.AllCategories.FirstOrDefault(c => c.BuiltInCategory == bic && bic != BuiltInCategory.INVALID)
                ?? _doc.AllCategories.FirstOrDefault(c => c.Name == (string)token)
                ?? AddCategory(bic);
        }

        private Category AddCategory(BuiltInCategory bic)
        {
            var id = new ElementId((long)bic);
            var category = new Category
            {
                Id = id, Document = _doc, BuiltInCategory = System.Enum.IsDefined(typeof(BuiltInCategory), bic) ? bic : BuiltInCategory.INVALID,
                Name = CategoryName(bic, id), CategoryType = AnnotationCategories.Contains(bic) ? CategoryType.Annotation : CategoryType.Model,
            };
            _doc.AllCategories.Add(category);
            return category;
        }

        private void ReadElement(JObject j, string defaultClass)
        {
            var cls = Str(j, "class") ?? defaultClass;
            if (cls == "View" && Str(j, "viewType") == "ThreeD") cls = "View3D";
            var e = Make(cls) ?? throw new InvalidDataException($"Unknown element class '{cls}' in {_doc.Title}.");
            if (j["id"] == null) throw new InvalidDataException($"An element of class '{cls}' in {_doc.Title} has no id.");

            e.Id = Id(j, "id");
            e.UniqueId = Str(j, "uniqueId");
            e.Name = Str(j, "name") ?? string.Empty;
            e.Category = CategoryOf(j["category"]) ?? (DefaultCategories.TryGetValue(cls, out var dc) ? CategoryOf(dc.ToString()) : null);
            e.LevelId = Id(j, "level");
            e.TypeId = Id(j, "type");
            e.WorksetId = j["workset"] != null ? new WorksetId((int)j["workset"]) : WorksetId.InvalidWorksetId;
            e.DesignOptionId = Id(j, "designOption");
            e.GroupId = Id(j, "group");
            e.AssemblyInstanceId = Id(j, "assembly");
            e.CreatedPhaseId = Id(j, "phaseCreated");
            e.DemolishedPhaseId = Id(j, "phaseDemolished");
            e.OwnerViewId = Id(j, "ownerView");
            e.LineColor = ColorOf(j["lineColor"]);
            e.LineWidth = (double?)j["lineWidth"] ?? 1;
            _doc.AddElement(e);

            ReadSpecific(e, j);
            ReadGeometry(e, j);
            foreach (var p in Arr(j, "parameters")) e.AddParameter(ReadParameter((JObject)p, e));
        }

        private void ReadSpecific(Element e, JObject j)
        {
            switch (e)
            {
                case Level l:
                    l.Elevation = (double?)j["elevation"] ?? 0;
                    if (j["extents"] is JObject x) l.Extents = new BoundingBoxXYZ(Xyz(x["min"]), Xyz(x["max"]));
                    break;
                case Material m:
                    m.Color = ColorOf(j["color"]) ?? m.Color;
                    m.Transparency = (int?)j["transparency"] ?? 0;
                    m.Shininess = (int?)j["shininess"] ?? 0;
                    m.Smoothness = (int?)j["smoothness"] ?? 50;
                    m.TexturePath = Str(j, "texture");
                    m.MaterialCategory = Str(j, "materialCategory") ?? string.Empty;
                    break;
                case Family f:
                    f.FamilyCategory = CategoryOf(j["familyCategory"]) ?? f.Category;
                    f.IsInPlace = (bool?)j["inPlace"] ?? false;
                    break;
                case FamilySymbol s:
                    s.FamilyId = Id(j, "family");
                    if (s.Category == null) s.Category = s.Family?.FamilyCategory;
                    break;
                case HostObjAttributes h:
                    h.FamilyName = Str(j, "familyName");
                    if (j["layers"] is JArray layers)
                        h.Structure = new CompoundStructure(
                            layers.Select(l => new CompoundStructureLayer((double?)l["width"] ?? 0, Id(l, "material"))),
                            (int?)j["structuralLayer"] ?? -1);
                    break;
                case ViewFamilyType vft:
                    vft.FamilyName = Str(j, "familyName");
                    vft.ViewFamily = Enum<ViewFamily>(j, "viewFamily") ?? ViewFamily.Invalid;
                    break;
                case ElementType t:
                    t.FamilyName = Str(j, "familyName");
                    break;
                case FamilyInstance fi:
                    fi.Placement = TransformOf(j["transform"]);
                    fi.HostId = Id(j, "host"); fi.SuperComponentId = Id(j, "superComponent");
                    fi.RoomId = Id(j, "room"); fi.FromRoomId = Id(j, "fromRoom"); fi.ToRoomId = Id(j, "toRoom");
                    if (fi.Category == null) fi.Category = fi.Symbol?.Category;
                    if (j["connectors"] is JArray connectors)
                    {
                        var manager = new ConnectorManager(fi);
                        foreach (var c in connectors)
                        {
                            var connector = new Connector(manager, (int?)c["id"] ?? manager.All.Count + 1, Enum<Domain>(c, "domain") ?? Domain.DomainUndefined);
                            foreach (var link in Arr(c, "connects")) connector.Links.Add((Id(link, "element"), (int?)link["connector"] ?? 1));
                            manager.All.Add(connector);
                        }
                        fi.Mep = new MEPModel(manager);
                    }
                    break;
                case RevitLinkInstance link:
                    link.Placement = TransformOf(j["transform"]);
                    link.LinkPath = Str(j, "path");
                    break;
                case Wall w:
                    w.StackedWallOwnerId = Id(j, "stackedWallOwner");
                    w.CurtainGrid = (bool?)j["curtainGrid"] == true ? new CurtainGrid() : null;
                    break;
                case WallSweep ws:
                    ws.HostIds.AddRange(Ids(j, "hosts"));
                    break;
                case CurtainSystem cs:
                    cs.CurtainGrids = Grids(j);
                    break;
                case FootPrintRoof fr:
                    fr.CurtainGrids = Grids(j);
                    break;
                case SpatialElement sp:
                    sp.Number = Str(j, "number") ?? string.Empty;
                    sp.Height = (double?)j["height"] ?? 8;
                    if (sp is Area a) a.AreaSchemeId = Id(j, "areaScheme");
                    if (j["boundary"] is JArray boundary && boundary.Count >= 3)
                    {
                        var z = sp.Level?.Elevation ?? 0;
                        sp.Boundary = boundary.Select(p => new XYZ((double)p[0], (double)p[1], z)).ToList();
                        // The room or area shell is a straight prism: the given outline sits at
                        // the level's elevation and rises by Height. Revit instead computes room
                        // geometry from the elements that bound the room.
                        sp.Shell = Solid.CreateExtrusion(sp.Boundary, z, z + sp.Height, ElementId.InvalidElementId, false, sp.UniqueId, 0);
                    }
                    if (j["phase"] != null)
                        e.AddParameter(new Parameter(DefinitionFor("Phase", null, null, new ForgeTypeId(), false, null), StorageType.ElementId, Id(j, "phase")));
                    break;
                case Railing r:
                    r.HostId = Id(j, "host");
                    break;
                case StairsRun run:
                    run.StairsId = Id(j, "stairs");
                    break;
                case StairsLanding landing:
                    landing.StairsId = Id(j, "stairs");
                    break;
                case Grid g when j["start"] != null:
                    g.OwnGeometry.Add(Line.CreateBound(Xyz(j["start"]), Xyz(j["end"])));
                    break;
                case ViewSheet sheet:
                    ReadView(sheet, j);
                    sheet.PlacedViewIds.AddRange(Ids(j, "views"));
                    break;
                case ViewSchedule schedule:
                    ReadView(schedule, j);
                    foreach (var (key, section) in new[] { ("header", SectionType.Header), ("body", SectionType.Body) })
                        if (j[key] is JArray rows)
                            schedule.Sections[section] = rows.Select(r => r.Select(c => c.Type == JTokenType.Null ? string.Empty : (string)c).ToList()).ToList();
                    break;
                case View view:
                    ReadView(view, j);
                    break;
                case ViewSheetSet set:
                    set.ViewIds.AddRange(Ids(j, "views"));
                    break;
                case MEPSystem system:
                    system.BaseEquipmentId = Id(j, "baseEquipment");
                    system.MemberIds.AddRange(Ids(j, "members"));
                    system.NetworkIds.AddRange(Ids(j, "network"));
                    break;
                case DesignOption option:
                    option.IsPrimary = (bool?)j["primary"] ?? false;
                    break;
                case GlobalParameter gp:
                    var storage = StorageOf(j);
                    gp.Definition = new InternalDefinition(gp.Name, UnitTable.SpecByName(Str(j, "spec")), gp.Id, BuiltInParameter.INVALID);
                    gp.IsReporting = (bool?)j["reporting"] ?? false;
                    var v = ValueOf(j["value"], storage);
                    gp.Value = v == null ? new NullParameterValue()
                        : storage == StorageType.Integer ? new IntegerParameterValue((int)v)
                        : storage == StorageType.Double ? new DoubleParameterValue((double)v)
                        : storage == StorageType.ElementId ? new ElementIdParameterValue((ElementId)v)
                        : (ParameterValue)new StringParameterValue((string)v);
                    break;
                case BasePoint bp:
                    bp.IsShared = (bool?)j["shared"] ?? false;
                    bp.Position = j["position"] != null ? Xyz(j["position"]) : XYZ.Zero;
                    bp.SharedPosition = j["sharedPosition"] != null ? Xyz(j["sharedPosition"]) : bp.Position;
                    break;
                case ProjectInfo info:
                    info.Number = Str(j, "number") ?? string.Empty; info.Address = Str(j, "address") ?? string.Empty;
                    info.ClientName = Str(j, "clientName") ?? string.Empty; info.BuildingName = Str(j, "buildingName") ?? string.Empty;
                    info.Author = Str(j, "author") ?? string.Empty; info.OrganizationName = Str(j, "organizationName") ?? string.Empty;
                    info.Status = Str(j, "status") ?? string.Empty; info.IssueDate = Str(j, "issueDate") ?? string.Empty;
                    break;
                case SiteLocation s:
                    s.Latitude = ((double?)j["latitude"] ?? 0) * Math.PI / 180;
                    s.Longitude = ((double?)j["longitude"] ?? 0) * Math.PI / 180;
                    s.Elevation = (double?)j["elevation"] ?? 0;
                    break;
            }
        }

        private static CurtainGridSet Grids(JObject j) => (bool?)j["curtainGrids"] == true ? new CurtainGridSet() : null;

        private void ReadView(View v, JObject j)
        {
            if (j["viewType"] != null) v.ViewType = Enum<ViewType>(j, "viewType") ?? v.ViewType;
            if (Str(j, "title") is string title) v.Title = title;
            if (j["direction"] != null) v.ViewDirection = Xyz(j["direction"]).Normalize();
            if (j["up"] != null) v.UpDirection = Xyz(j["up"]).Normalize();
            if (j["origin"] != null) v.Origin = Xyz(j["origin"]);
            v.Scale = (int?)j["scale"] ?? v.Scale;
            v.IsTemplate = (bool?)j["template"] ?? false;
            v.CanBePrinted = (bool?)j["printable"] ?? true;
            if (j["elements"] != null) v.ShownElementIds = Ids(j, "elements").ToList();
            foreach (var id in Ids(j, "hidden")) v.HiddenElementIds.Add(id);
            if (v is View3D v3) v3.IsPerspective = (bool?)j["perspective"] ?? false;
            if (j["phase"] != null)
                v.AddParameter(new Parameter(DefinitionFor("Phase", BuiltInParameter.VIEW_PHASE, null, new ForgeTypeId(), false, null), StorageType.ElementId, Id(j, "phase")));
        }

        private void ReadGeometry(Element e, JObject j)
        {
            var annotation = e.Category?.CategoryType == CategoryType.Annotation;
            var target = annotation ? e.AnnotationGeometry : e.OwnGeometry;
            var defaultMaterial = DefaultMaterial(e);
            ElementId MaterialOf(JToken g) => g["material"] != null ? Id(g, "material") : defaultMaterial;
            _faceIndex = 0;
            foreach (var b in Arr(j, "boxes"))
            {
                var solid = Solid.CreateBox(Xyz(b["min"]), Xyz(b["max"]), MaterialOf(b), (bool?)b["paint"] ?? false, e.UniqueId, _faceIndex);
                _faceIndex += 6;
                e.OwnGeometry.Add(solid);
            }
            foreach (var x in Arr(j, "extrusions"))
            {
                var profile = x["profile"].Select(p => new XYZ((double)p[0], (double)p[1], 0)).ToList();
                e.OwnGeometry.Add(Solid.CreateExtrusion(profile, (double?)x["bottom"] ?? 0, (double?)x["top"] ?? 1, MaterialOf(x), (bool?)x["paint"] ?? false, e.UniqueId, _faceIndex));
                _faceIndex += profile.Count + 2;
            }
            foreach (var c in Arr(j, "curves"))
            {
                if (c["center"] != null)
                {
                    var a0 = ((double?)c["startAngle"] ?? 0) * Math.PI / 180; var a1 = ((double?)c["endAngle"] ?? 360) * Math.PI / 180;
                    target.Add(new CircularArc(Xyz(c["center"]), (double)c["radius"], a0, a1, XYZ.BasisX, XYZ.BasisY));
                }
                else target.Add(Line.CreateBound(Xyz(c["start"]), Xyz(c["end"])));
            }
            foreach (var p in Arr(j, "polylines")) target.Add(PolyLine.Create(p.Select(Xyz).ToList()));
            if (Str(j, "text") is string text) e.Text = text;
        }

        /// <summary>The material of geometry that names none: the type's structural (else first) layer's, else the category's.</summary>
        private ElementId DefaultMaterial(Element e)
        {
            var layers = (_doc.GetElement(e.TypeId) as HostObjAttributes)?.GetCompoundStructure();
            if (layers != null && layers.LayerCount > 0)
                return layers.GetLayers()[layers.StructuralMaterialIndex >= 0 && layers.StructuralMaterialIndex < layers.LayerCount ? layers.StructuralMaterialIndex : 0].MaterialId;
            return e.Category?.MaterialId ?? ElementId.InvalidElementId;
        }

        private Parameter ReadParameter(JObject p, Element owner)
        {
            var name = Str(p, "name") ?? throw new InvalidDataException($"A parameter of element {owner.Id} in {_doc.Title} has no name.");
            var storage = StorageOf(p);
            var bip = p["builtIn"] != null ? BuiltIn<BuiltInParameter>(p["builtIn"]) : (BuiltInParameter?)null;
            var shared = (bool?)p["shared"] ?? false;
            var guid = Str(p, "guid") is string g ? Guid.Parse(g) : (shared ? GuidFor(name) : Guid.Empty);
            var definition = (bool?)p["external"] == true
                ? GetOrAdd("external:" + guid, () => new ExternalDefinition(name, UnitTable.SpecByName(Str(p, "spec")), guid))
                : DefinitionFor(name, bip, p["id"] != null ? Id(p, "id") : null, UnitTable.SpecByName(Str(p, "spec")), shared, guid);
            if (Str(p, "binding") is string binding && !_doc.ParameterBindings.Contains(definition))
                _doc.ParameterBindings.Bindings[definition] = binding == "type" ? new TypeBinding() : (ElementBinding)new InstanceBinding();
            return new Parameter(definition, storage, ValueOf(p["value"], storage))
            {
                Shared = shared, SharedGuid = guid, IsReadOnly = (bool?)p["readOnly"] ?? false,
            };
        }

        /// <summary>One definition per built-in parameter, id or name in a document, as the host keeps them.</summary>
        private Definition DefinitionFor(string name, BuiltInParameter? bip, ElementId id, ForgeTypeId spec, bool shared, Guid? guid)
        {
            var key = bip != null && bip != BuiltInParameter.INVALID ? "bip:" + (long)bip : id != null ? "id:" + id : "name:" + name;
            return GetOrAdd(key, () => new InternalDefinition(name, spec,
                bip != null && bip != BuiltInParameter.INVALID ? new ElementId((long)bip) : id ?? new ElementId(_nextDefinitionId++),
                bip ?? BuiltInParameter.INVALID));
        }

        private Definition GetOrAdd(string key, Func<Definition> make)
        {
            if (!_definitions.TryGetValue(key, out var d)) _definitions[key] = d = make();
            return d;
        }

        private static Guid GuidFor(string name)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("shared:" + name)));
        }

        private static StorageType StorageOf(JObject p)
        {
            if (Enum<StorageType>(p, "storage") is StorageType s) return s;
            switch (p["value"]?.Type)
            {
                case JTokenType.Integer: return StorageType.Integer;
                case JTokenType.Float: return StorageType.Double;
                case JTokenType.String: return StorageType.String;
                default: return StorageType.None;
            }
        }

        private static object ValueOf(JToken v, StorageType storage)
        {
            if (v == null || v.Type == JTokenType.Null) return null;
            switch (storage)
            {
                case StorageType.Integer: return (int)v;
                case StorageType.Double: return (double)v;
                case StorageType.String: return (string)v;
                case StorageType.ElementId: return new ElementId((long)v);
                default: return null;
            }
        }

        private static Transform TransformOf(JToken t)
        {
            if (!(t is JObject j)) return Transform.Identity;
            var origin = j["origin"] != null ? Xyz(j["origin"]) : XYZ.Zero;
            if (j["basisX"] != null)
                return new Transform(origin, Xyz(j["basisX"]), Xyz(j["basisY"]), j["basisZ"] != null ? Xyz(j["basisZ"]) : Xyz(j["basisX"]).CrossProduct(Xyz(j["basisY"])));
            var r = Transform.CreateRotation(XYZ.BasisZ, ((double?)j["rotation"] ?? 0) * Math.PI / 180);
            r.Origin = origin;
            return r;
        }

        private static T BuiltIn<T>(JToken token) where T : struct
        {
            if (token == null || token.Type == JTokenType.Null) return (T)System.Enum.ToObject(typeof(T), -1L);
            if (token.Type == JTokenType.Integer) return (T)System.Enum.ToObject(typeof(T), (long)token);
            return System.Enum.TryParse<T>((string)token, out var v) ? v : (T)System.Enum.ToObject(typeof(T), -1L);
        }

        private static T? Enum<T>(JToken j, string key) where T : struct
        {
            var s = Str(j, key);
            if (s == null) return null;
            return System.Enum.TryParse<T>(s, true, out var v) ? v : throw new InvalidDataException($"'{s}' is not a {typeof(T).Name}.");
        }

        private static IEnumerable<JToken> Arr(JToken j, string key) => j[key] as JArray ?? Enumerable.Empty<JToken>();
        private static string Str(JToken j, string key) => j[key] == null || j[key].Type == JTokenType.Null ? null : (string)j[key];
        private static ElementId Id(JToken j, string key) => j[key] == null || j[key].Type == JTokenType.Null ? ElementId.InvalidElementId : new ElementId((long)j[key]);
        private static IEnumerable<ElementId> Ids(JToken j, string key) => Arr(j, key).Select(t => new ElementId((long)t));
        private static XYZ Xyz(JToken t) => new XYZ((double)t[0], (double)t[1], t.Count() > 2 ? (double)t[2] : 0);
        private static Color ColorOf(JToken t) => t == null ? null : new Color((byte)(int)t[0], (byte)(int)t[1], (byte)(int)t[2]);
    }
}
