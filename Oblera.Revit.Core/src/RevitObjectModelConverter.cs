/*
 * Converts Revit API objects into new object-model entities, one static method per kind. Each
 * method fills the entity's scalar fields from the object and, where needed, from its type
 * element, parameter bindings or appearance asset; references between entities are left to the
 * caller. Materials take two steps: ToMaterialEntity reads the material's own values, then
 * ApplyMaterialNode overwrites them with what the export walk reports. Both steps hand the diffuse
 * texture path to the caller's storeTexture. Numbers become invariant-culture text, and lengths,
 * areas and volumes stay in Revit's internal units.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Oblera.Format.ObjectModel;
using Oblera.Math3d;
using OM = Oblera.Format.ObjectModel;
using Document = Autodesk.Revit.DB.Document;
using Element = Autodesk.Revit.DB.Element;
using Parameter = Autodesk.Revit.DB.Parameter;
using Room = Autodesk.Revit.DB.Architecture.Room;
using View = Autodesk.Revit.DB.View;

namespace Oblera.Revit.Core
{
    /// <summary>
    /// Makes the object model's entities from Revit objects: their own values only; the store
    /// links them to each other.
    /// </summary>
    internal static class RevitObjectModelConverter
    {
        /// <summary>
        /// Revit's transparency runs from 0 (opaque) to 100 (clear).
        /// </summary>
        internal static readonly DInterval TransparencyRange = new DInterval(0, 100);

        /// <summary>
        /// Turns both null and "" into null so that a following ?? fallback also covers empty
        /// strings, as in the document name below.
        /// </summary>
        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>
        /// Uses the invariant culture so that the exported text does not change with the machine's
        /// locale.
        /// </summary>
        private static string Invariant(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        #region Document

        /// <summary>
        /// An unsaved document has an empty PathName, whose file name is empty, so Name falls back
        /// to the title. A saved "C:\p\a.rvt" gives "a.rvt".
        /// </summary>
        internal static BimDocument ToBimDocumentEntity(Document document)
        {
            // Project information and site location can be missing; each field then falls back to
            // null or 0 instead of throwing.
            var projectInfo = document.ProjectInformation;
            // Revit keeps latitude and longitude in radians; they are stored in degrees, so π/4
            // becomes 45.
            var site = document.SiteLocation;
            return new BimDocument
            {
                Title = document.Title,
                Name = NullIfEmpty(Path.GetFileName(document.PathName)) ?? document.Title,
                PathName = document.PathName,
                IsLinked = document.IsLinked,
                IsWorkshared = document.IsWorkshared,
                Latitude = site == null ? 0 : site.Latitude * 180 / Math.PI,
                Longitude = site == null ? 0 : site.Longitude * 180 / Math.PI,
                Elevation = site?.Elevation ?? 0,
                Address = projectInfo?.Address,
                Number = projectInfo?.Number,
                Author = projectInfo?.Author,
                ClientName = projectInfo?.ClientName,
                Status = projectInfo?.Status,
                IssueDate = projectInfo?.IssueDate,
                BuildingName = projectInfo?.BuildingName,
                OrganizationName = projectInfo?.OrganizationName,
                Product = "Revit",
                Version = document.Application?.VersionNumber,
            };
        }

        /// <summary>
        /// Id is the workset's integer id, and UniqueId is its GUID as text.
        /// </summary>
        internal static OM.Workset ToWorksetEntity(Autodesk.Revit.DB.Workset workset)
            => new OM.Workset
            {
                Id = workset.Id.IntegerValue,
                Name = workset.Name,
                Kind = workset.Kind.ToString(),
                IsOpen = workset.IsOpen,
                UniqueId = workset.UniqueId.ToString(),
            };

        /// <summary>
        /// IsShared is true for the survey point. Position is in the project's internal
        /// coordinates, and SharedPosition is in shared coordinates.
        /// </summary>
        internal static OM.BasePoint ToBasePointEntity(Autodesk.Revit.DB.BasePoint basePoint)
            => new OM.BasePoint
            {
                IsSurveyPoint = basePoint.IsShared,
                Position = basePoint.Position.ToDVector3(),
                SharedPosition = basePoint.SharedPosition.ToDVector3(),
            };

        /// <summary>
        /// Severity is the enum value's name, such as "Warning".
        /// </summary>
        internal static OM.Warning ToWarningEntity(this FailureMessage failureMessage)
            => new OM.Warning
            {
                Severity = failureMessage.GetSeverity().ToString(),
                Description = failureMessage.GetDescriptionText(),
            };

        #endregion

        #region Parameters

        internal static DisplayUnit ToDisplayUnitEntity(this DisplayUnitInfo info)
            => new DisplayUnit { Spec = info.Spec, Type = info.Type, Label = info.Label };

        internal static ParameterDescriptorStorageType GetParameterDescriptorStorageType(this Parameter parameter)
            => ToStorageType(parameter.StorageType);

        /// <summary>
        /// Each Revit storage type maps to its counterpart. StorageType.None, and any other value,
        /// gives ParameterDescriptorStorageType.None.
        /// </summary>
        private static ParameterDescriptorStorageType ToStorageType(StorageType storageType)
        {
            switch (storageType)
            {
                case StorageType.Integer: return ParameterDescriptorStorageType.Integer;
                case StorageType.Double: return ParameterDescriptorStorageType.Double;
                case StorageType.String: return ParameterDescriptorStorageType.String;
                case StorageType.ElementId: return ParameterDescriptorStorageType.ElementId;
                default: return ParameterDescriptorStorageType.None;
            }
        }

        /// <summary>
        /// With no binding map, or with a definition that is not in it, binding is null and the
        /// parameter counts as an instance parameter. A null guid leaves Guid null.
        /// </summary>
        internal static ParameterDescriptor ToParameterDescriptorEntity(this Definition definition, bool isShared, bool isReadOnly,
            Guid? guid, BindingMap bindings, ParameterDescriptorStorageType storageType)
        {
            var binding = bindings?.get_Item(definition);
            return new ParameterDescriptor
            {
                Name = definition.Name,
                ParameterType = definition.GetDataType()?.TypeId,
                // Bound parameters say whether they sit on instances or types; built-in ones are
                // taken as instance parameters.
                IsInstance = !(binding is TypeBinding),
                IsShared = isShared,
                IsReadOnly = isReadOnly,
                Guid = guid?.ToString(),
                StorageType = (int)storageType,
            };
        }

        /// <summary>
        /// Returns null when the global parameter has no definition, so callers must check for
        /// null. IsReadOnly follows IsReporting because a reporting parameter's value is measured
        /// from the model.
        /// </summary>
        internal static ParameterDescriptor ToParameterDescriptorEntity(GlobalParameter globalParameter, ParameterDescriptorStorageType storageType)
        {
            var definition = globalParameter.GetDefinition();
            if (definition == null)
                return null;
            return new ParameterDescriptor
            {
                Name = definition.Name,
                ParameterType = definition.GetDataType()?.TypeId,
                IsReadOnly = globalParameter.IsReporting,
                StorageType = (int)storageType,
            };
        }

        /// <summary>
        /// The value as text: strings as they are, numbers in invariant form (in Revit's internal
        /// units), element ids as their number.
        /// </summary>
        internal static OM.Parameter ToParameterEntity(this Parameter parameter, int orderIndex)
        {
            string value;
            switch (parameter.StorageType)
            {
                case StorageType.String: value = parameter.AsString(); break;
                case StorageType.Integer: value = Invariant(parameter.AsInteger()); break;
                // "R" gives the round-trip form, so the text parses back to the same double. For
                // example, 0.1 gives "0.1" and never "0,1" under a comma-decimal locale.
                case StorageType.Double: value = parameter.AsDouble().ToString("R", CultureInfo.InvariantCulture); break;
                // An invalid id gives "-1".
                case StorageType.ElementId: value = Invariant(parameter.AsElementId().GetValue()); break;
                default: value = null; break;
            }
            // A parameter without a value gives "" even when the switch produced text, and a null
            // string also gives "". Value is therefore never null.
            return new OM.Parameter { Value = parameter.HasValue ? value ?? "" : "", OrderIndex = orderIndex };
        }

        /// <summary>
        /// storageType is taken from the runtime type of the value. It matches the storage type
        /// that ToParameterDescriptorEntity(GlobalParameter, ...) expects.
        /// </summary>
        internal static OM.Parameter ToParameterEntity(this GlobalParameter globalParameter, out ParameterDescriptorStorageType storageType)
        {
            var value = globalParameter.GetValue();
            string text;
            switch (value)
            {
                case IntegerParameterValue i: storageType = ParameterDescriptorStorageType.Integer; text = Invariant(i.Value); break;
                case DoubleParameterValue d: storageType = ParameterDescriptorStorageType.Double; text = d.Value.ToString("R", CultureInfo.InvariantCulture); break;
                case StringParameterValue s: storageType = ParameterDescriptorStorageType.String; text = s.Value; break;
                // An element-id value holding no id gives "-1".
                case ElementIdParameterValue e: storageType = ParameterDescriptorStorageType.ElementId; text = Invariant(e.Value?.GetValue() ?? -1); break;
                // Any other kind of value gives None and an empty text.
                default: storageType = ParameterDescriptorStorageType.None; text = ""; break;
            }
            // OrderIndex keeps its default here, unlike in the Parameter overload.
            return new OM.Parameter { Value = text ?? "" };
        }

        #endregion

        #region Elements, categories, families

        /// <summary>
        /// Returns null when the element has no document. It also returns null when the element has
        /// no type, because GetElement finds nothing for an invalid type id.
        /// </summary>
        private static Element GetTypeElement(Element element) => element.Document?.GetElement(element.GetTypeId());

        /// <summary>
        /// Name, ids, type name and family name of any element.
        /// </summary>
        internal static OM.Element ToElementEntity(this Element element)
        {
            // An ElementType is its own type.
            var type = element as ElementType ?? GetTypeElement(element) as ElementType;
            // For Type, a wall gives its wall type's name, while a wall type gives its .NET class
            // name, "WallType". An element with no type also gives its own class name.
            return new OM.Element
            {
                Id = element.Id.GetValue(),
                Type = element is ElementType ? element.GetType().Name : type?.Name ?? element.GetType().Name,
                Name = element.Name,
                UniqueId = element.UniqueId,
                FamilyName = element is Autodesk.Revit.DB.Family ? element.Name : NullIfEmpty(type?.FamilyName),
            };
        }

        /// <summary>
        /// builtInCategory is supplied by the caller, such as the name GetAllCategoryInfos gives,
        /// and is null for a category without a built-in value.
        /// </summary>
        internal static OM.Category ToCategoryEntity(this Autodesk.Revit.DB.Category category, string builtInCategory)
            => new OM.Category
            {
                Name = category.Name,
                Id = category.Id.GetValue(),
                CategoryType = category.CategoryType.ToString(),
                BuiltInCategory = builtInCategory,
            };

        internal static OM.Family ToFamilyEntity(Autodesk.Revit.DB.Family family)
            => new OM.Family { IsInPlace = family.IsInPlace };

        internal static OM.FamilyType ToFamilyTypeEntity(FamilySymbol familySymbol) => new OM.FamilyType();

        /// <summary>
        /// A placement mirrored in X has BasisX (-1,0,0), so the determinant is -1 and both flags
        /// are set. A rotation alone keeps the determinant at 1.
        /// </summary>
        internal static OM.FamilyInstance ToFamilyInstanceEntity(Autodesk.Revit.DB.FamilyInstance familyInstance)
        {
            // A mirrored placement turns the facing and hand directions.
            var flipped = familyInstance.GetTransform().Determinant < 0;
            return new OM.FamilyInstance { FacingFlipped = flipped, HandFlipped = flipped };
        }

        internal static OM.Family ToSystemFamilyEntity(string familyName) => new OM.Family { IsSystemFamily = true };

        internal static OM.FamilyType ToSystemFamilyTypeEntity(ElementType elementType) => new OM.FamilyType { IsSystemFamilyType = true };

        internal static OM.FamilyInstance ToSystemFamilyInstanceEntity(Element element) => new OM.FamilyInstance();

        /// <summary>
        /// GetWidth is the total thickness of all layers, in feet, Revit's internal length unit.
        /// </summary>
        internal static OM.CompoundStructure ToCompoundStructureEntity(Autodesk.Revit.DB.CompoundStructure compoundStructure)
            => new OM.CompoundStructure { Width = compoundStructure.GetWidth() };

        /// <summary>
        /// orderIndex is the layer's position as the caller counts it, kept so that the layers can
        /// be put back in order.
        /// </summary>
        internal static OM.CompoundStructureLayer ToCompoundStructureLayerEntity(this Autodesk.Revit.DB.CompoundStructureLayer layer, int orderIndex)
            => new OM.CompoundStructureLayer { OrderIndex = orderIndex, Width = layer.Width };

        internal static OM.Level ToLevelEntity(Autodesk.Revit.DB.Level level)
            => new OM.Level { Elevation = level.Elevation, ProjectElevation = level.ProjectElevation };

        internal static OM.Grid ToGridEntity(Autodesk.Revit.DB.Grid grid)
        {
            // A grid without a curve gets zero end points and IsCurved false. Any curve other than
            // a Line, such as an Arc, counts as curved. Passing null to get_BoundingBox asks for
            // the model box rather than a view's box.
            var curve = grid.Curve;
            return new OM.Grid
            {
                StartPoint = curve?.GetEndPoint(0).ToDVector3() ?? default,
                EndPoint = curve?.GetEndPoint(1).ToDVector3() ?? default,
                IsCurved = curve != null && !(curve is Line),
                Extents = grid.get_BoundingBox(null).ToDAABox(),
            };
        }

        /// <summary>
        /// GroupType is the name of the group's type element and is null when that element cannot
        /// be found. Position is the box centre from BoxCenter.
        /// </summary>
        internal static OM.Group ToGroupEntity(Autodesk.Revit.DB.Group group)
            => new OM.Group { GroupType = GetTypeElement(group)?.Name, Position = BoxCenter(group) };

        internal static OM.AssemblyInstance ToAssemblyInstanceEntity(Autodesk.Revit.DB.AssemblyInstance assemblyInstance)
            => new OM.AssemblyInstance { AssemblyTypeName = assemblyInstance.AssemblyTypeName, Position = BoxCenter(assemblyInstance) };

        private static DVector3 BoxCenter(Element element)
        {
            // Min (0,0,0) and Max (10,4,2) give (5,2,1). An element without a box gives the zero
            // vector.
            var box = element.get_BoundingBox(null);
            return box == null ? default : ((box.Min + box.Max) / 2).ToDVector3();
        }

        internal static OM.Phase ToPhaseEntity(Autodesk.Revit.DB.Phase phase) => new OM.Phase();

        internal static OM.PhaseFilter ToPhaseFilterEntity(Autodesk.Revit.DB.PhaseFilter phaseFilter) => new OM.PhaseFilter();

        internal static OM.DesignOption ToDesignOptionEntity(Autodesk.Revit.DB.DesignOption designOption)
            => new OM.DesignOption { IsPrimary = designOption.IsPrimary };

        /// <summary>
        /// Volume, perimeter and area are in cubic feet, feet and square feet, not in the project's
        /// display units.
        /// </summary>
        internal static OM.Room ToRoomEntity(Room room)
            => new OM.Room
            {
                Number = room.Number,
                UnboundedHeight = room.UnboundedHeight,
                Volume = room.Volume,
                Perimeter = room.Perimeter,
                Area = room.Area,
            };

        internal static OM.Area ToAreaEntity(Autodesk.Revit.DB.Area area)
            => new OM.Area { Number = area.Number, Value = area.Area, Perimeter = area.Perimeter };

        internal static OM.AreaScheme ToAreaSchemeEntity(Autodesk.Revit.DB.AreaScheme areaScheme)
            => new OM.AreaScheme { IsGrossBuildingArea = areaScheme.IsGrossBuildingArea };

        internal static OM.System ToSystemEntity(this MEPSystem system)
            => new OM.System { Name = system.Name, SystemType = (int)SystemType.Unknown };

        #endregion

        #region Materials

        /// <summary>
        /// Colour and transparency (0..1), shininess and smoothness (0..1), and the diffuse
        /// texture, stored through storeTexture.
        /// </summary>
        internal static OM.Material ToMaterialEntity(Func<string, Asset> storeTexture, Autodesk.Revit.DB.Material material)
        {
            // Shininess runs from 0 to 128 and smoothness from 0 to 100, so the values 64 and 50
            // both become 0.5.
            var entity = new OM.Material
            {
                Name = material.Name,
                MaterialCategory = material.MaterialCategory,
                Color = ToColor(material.Color),
                Transparency = TransparencyRange.Normalize(material.Transparency),
                Shininess = material.Shininess / 128.0,
                Smoothness = material.Smoothness / 100.0,
            };
            // Here the texture is stored once per material. ApplyMaterialNode stores it again only
            // when this left a negative index.
            entity._ColorTextureFile.Index = storeTexture(GetDiffuseTexturePath(material)).IndexOrDefault();
            return entity;
        }

        /// <summary>
        /// The material as the export walk shows it, which may differ from the material's own
        /// values (overrides, or the default for faces without a material).
        /// </summary>
        internal static void ApplyMaterialNode(OM.Material entity, MaterialNode node, Func<string, Asset> storeTexture, Autodesk.Revit.DB.Material material)
        {
            // The material's own name is kept; the node's name only fills an empty name.
            entity.Name = NullIfEmpty(entity.Name) ?? node.NodeName;
            entity.Color = ToColor(node.Color);
            // The node's transparency is already a fraction from 0 to 1, so TransparencyRange is
            // not applied. Smoothness and glossiness use the same scales as ToMaterialEntity.
            entity.Transparency = node.Transparency;
            entity.Smoothness = node.Smoothness / 100.0;
            entity.Shininess = node.Glossiness / 128.0;
            // A negative index means no texture has been stored yet. An index set earlier is kept,
            // and a null material leaves the index as it is.
            if (entity._ColorTextureFile.Index < 0 && material != null)
                entity._ColorTextureFile.Index = storeTexture(GetDiffuseTexturePath(material)).IndexOrDefault();
        }

        /// <summary>
        /// A null colour becomes mid grey. A channel of 255 maps to 1, and 128 maps to about 0.502.
        /// </summary>
        private static DVector3 ToColor(Color color)
            => color == null ? new DVector3(0.5, 0.5, 0.5) : new DVector3(color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0);

        /// <summary>
        /// The file of the bitmap connected to the appearance asset's diffuse colour, if any; a
        /// list of paths ("a.png|b.png") gives its first.
        /// </summary>
        private static string GetDiffuseTexturePath(Autodesk.Revit.DB.Material material)
        {
            // A missing link anywhere in this chain gives null: no appearance asset, no diffuse
            // property, no connected bitmap, or no path string.
            var appearance = material.Document?.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
            var bitmap = appearance?.GetRenderingAsset()?.FindByName("generic_diffuse")?.GetSingleConnectedAsset();
            var path = (bitmap?.FindByName("unifiedbitmap_Bitmap") as Autodesk.Revit.DB.Visual.AssetPropertyString)?.Value;
            // An empty path, or an empty first entry such as "|b.png", also gives null.
            return NullIfEmpty(path?.Split('|').FirstOrDefault());
        }

        #endregion

        #region Views

        /// <summary>
        /// Scale is the view's scale denominator, for example 100 for 1:100.
        /// </summary>
        internal static OM.View ToViewEntity(this View view)
            => new OM.View
            {
                Title = view.Title,
                ViewType = view.ViewType.ToString(),
                Origin = view.Origin.ToDVector3(),
                ViewDirection = view.ViewDirection.ToDVector3(),
                Up = view.UpDirection.ToDVector3(),
                Scale = view.Scale,
            };

        /// <summary>
        /// Extents, distances and offsets are copied unchanged, in Revit's internal units.
        /// </summary>
        internal static OM.Camera ToCameraEntity(this CameraInfo camera)
            => new OM.Camera
            {
                IsPerspective = camera.IsPerspective,
                VerticalExtent = camera.VerticalExtent,
                HorizontalExtent = camera.HorizontalExtent,
                FarDistance = camera.FarDistance,
                NearDistance = camera.NearDistance,
                TargetDistance = camera.TargetDistance,
                RightOffset = camera.RightOffset,
                UpOffset = camera.UpOffset,
            };

        internal static OM.ViewSheet ToViewSheetEntity(Autodesk.Revit.DB.ViewSheet viewSheet) => new OM.ViewSheet();

        internal static OM.ViewSheetSet ToViewSheetSetEntity(Autodesk.Revit.DB.ViewSheetSet viewSheetSet) => new OM.ViewSheetSet();

        internal static OM.Schedule ToSchedule(ViewSchedule viewSchedule) => new OM.Schedule();

        #endregion
    }
}
