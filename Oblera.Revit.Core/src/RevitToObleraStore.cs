using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Oblera.Format;
using Oblera.Format.ObjectModel;
using Oblera.G3d;
using Oblera.Math3d;
using Oblera.Util;
using Oblera.Util.Logging;
using Oblera.Util.Logging.Serilog;
using Document = Autodesk.Revit.DB.Document;
using Element = Autodesk.Revit.DB.Element;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using GeometryObject = Autodesk.Revit.DB.GeometryObject;
using Level = Autodesk.Revit.DB.Level;
using Line = Autodesk.Revit.DB.Line;
using Parameter = Autodesk.Revit.DB.Parameter;
using Room = Autodesk.Revit.DB.Architecture.Room;
using WallSweep = Autodesk.Revit.DB.WallSweep;

namespace Oblera.Revit.Core
{
    using RevitWorksetId = Autodesk.Revit.DB.WorksetId;
    using RevitGrid = Autodesk.Revit.DB.Grid;
    using RevitView = Autodesk.Revit.DB.View;
    using RevitView3D = Autodesk.Revit.DB.View3D;
    using RevitViewSheet = Autodesk.Revit.DB.ViewSheet;

    /// <summary>
    /// The state data structure containing all the required data for exporting the Revit document to OBLERA.
    /// </summary>
    internal sealed class RevitToObleraStore
    {
        /// <summary>
        /// Read by many Store methods to switch features on or off. The nullable options are read
        /// with GetValueOrDefault or ?? false, so StoreRooms and StoreAreas count as on unless set
        /// to false, while StoreParameters, StoreSystems, StoreMaterialUsage, StoreTextures,
        /// StoreRoomGeometry and IgnoreEmptyParameters count as off unless set to true.
        /// </summary>
        private readonly ExportOptions _exportOptions;

        /// <summary>
        /// Definition names that StoreParameter lets through. It stays empty when the allow list
        /// cannot be parsed, and an empty set lets every name through.
        /// </summary>
        private readonly HashSet<string> _parameterNameAllowSet = new HashSet<string>();

        private readonly TextureAssetInfoResolver _textureAssetInfoResolver = new TextureAssetInfoResolver();

        private readonly List<RenderAssetInfo> _renderAssetInfos = new List<RenderAssetInfo>();

        /// <summary>
        /// The object model and geometry under construction. The link fields set throughout this
        /// class (_Element.Index, _Category.Index and so on) hold indices of entities held by its
        /// ObjectModelBuilder.
        /// </summary>
        internal readonly ObjectModelStore Store = new ObjectModelStore();

        internal readonly ExporterNodeAggregator ExporterNodeAggregator = new ExporterNodeAggregator();

        /// <summary>
        /// Lazily captures everything before the first ".rvt". It is unanchored and case-sensitive:
        /// "Tower.rvt" and "Tower.rvt.rvt" both give the title "Tower", while a name without a
        /// lowercase ".rvt" does not match.
        /// </summary>
        internal static readonly Regex LinkNameToTitleRegex = new Regex(@"(?<title>.+?)\.rvt");

        /// <summary>
        /// Category infos keyed by category id value, built once from the constructor's document.
        /// StoreCategory prefers the built-in category name found here.
        /// </summary>
        private readonly Dictionary<long, RevitUtil.CategoryInfo> _categoryInfoMap;
        /// <summary>
        /// Id value of the structural columns category, or null when the map has none, in which
        /// case TryGetStructuralColumnLength returns false for every element.
        /// </summary>
        private readonly long? _builtInStructuralColumnCategoryId;
        /// <summary>
        /// URN of the constructor's document. StoreBimDocument compares against it to leave that
        /// document out when the export filter excludes the main document.
        /// </summary>
        private readonly string _mainDocumentUrn;

        /// <summary>
        /// Maps (document URN, workset integer id) to the workset's unique id, so equal integer ids
        /// from different documents stay apart. StoreBimDocument fills it after storing a
        /// document's worksets, and StoreElementAndParameters reads it to link each element to its
        /// Workset entity.
        /// </summary>
        private readonly Dictionary<(string, int), Guid> _worksetUniqueIdCache = new Dictionary<(string, int), Guid>();

        /// <summary>
        /// Material ids whose MaterialNode data has already been applied in StoreMaterialNode, so
        /// ApplyMaterialNode runs at most once per id.
        /// </summary>
        private readonly HashSet<long> _storedMaterialNodeIds = RevitUtil.CreateElementIdSet();

        /// <summary>
        /// Outline color that StoreShapeCollections uses with the width and transparency constants
        /// below when it stores face edge loops as shapes.
        /// </summary>
        internal static readonly Autodesk.Revit.DB.Color FaceShapeOutlineColor = new Autodesk.Revit.DB.Color(0, 0, 0);

        internal const double FaceShapeOutlineLineWidth = 1;

        /// <summary>
        /// StoreShape turns transparency into alpha as one minus the normalized value, so this
        /// constant gives the least transparent outline the range allows.
        /// </summary>
        internal const int FaceShapeOutlineTransparency = 0;

        /// <summary>
        /// Stores all states, shared among all the visitors,
        /// and collected from them.
        /// </summary>
        internal RevitToObleraStore(Document document, ExportOptions exportOptions)
        {
            // _mainDocumentUrn must be set before the StoreBimDocument call below, because that
            // method compares each document URN against it.
            _exportOptions = exportOptions;
            _mainDocumentUrn = RevitUtil.GetUrn(document);

            // Store state
            if (RevitUtil.TryParsePipeSeparatedNames(exportOptions.ParameterNameAllowList, out var parameterAllowSet))
            {
                // When the parse fails the set stays empty, and StoreParameter treats an empty set
                // as no filter.
                _parameterNameAllowSet = parameterAllowSet;
            }

            _categoryInfoMap = RevitUtil.GetAllCategoryInfos(document);

            // The stored built-in name is compared with the enum member name, ignoring case. If no
            // category matches, the id stays null and structural column lengths are never found.
            var structuralColumnCategoryInfo = _categoryInfoMap.Values.FirstOrDefault(ci =>
                string.Equals(ci.BuiltInCategory, nameof(BuiltInCategory.OST_StructuralColumns), StringComparison.InvariantCultureIgnoreCase));
            _builtInStructuralColumnCategoryId = structuralColumnCategoryInfo?.Category.Id.GetValue();

            // The allow list, category map and column id above are set even when the main document
            // is excluded; only the stores of the main document's own entities below are skipped.
            if (!_exportOptions.ExportFilterIncludesMainDocument)
                return;

            // Store initial states
            StoreBimDocument(document);

            // Every category in the map is stored, not only the categories used by exported
            // elements.
            var allCategories = _categoryInfoMap.Values.Select(ci => ci.Category);
            StoreEntities(allCategories, StoreCategory);

            // StoreAllViewInfo takes priority: when it is true every view is stored and
            // StoreAll3DCameras is not consulted, otherwise only 3D views are stored when that
            // option is true. Both default to off.
            if (_exportOptions.StoreAllViewInfo.GetValueOrDefault())
                StoreEntities(document.GetAllViews(), StoreView);
            else
            if (_exportOptions.StoreAll3DCameras.GetValueOrDefault())
                StoreEntities(document.GetAllView3ds(), StoreView);

            // Levels, design options and assembly instances are stored whatever the options say;
            // rooms and areas default to on and groups to off.
            StoreEntities(document.GetAllLevels(), StoreLevel);

            // StoreRoom and StoreArea check the same options again, because other callers such as
            // StoreFamilyInstance reach them directly.
            if (_exportOptions.StoreRooms.GetValueOrDefault(defaultValue: true))
                StoreEntities(document.GetAllPlacedRooms(), StoreRoom);

            if (_exportOptions.StoreAreas.GetValueOrDefault(defaultValue: true))
                StoreEntities(document.GetAllAreas(), StoreArea);

            if (_exportOptions.StoreAllGroupInfo.GetValueOrDefault())
                StoreEntities(document.GetAllGroups(), StoreGroup);

            StoreEntities(document.GetAllDesignOptions(), StoreDesignOption);

            StoreEntities(document.GetAllAssemblyInstances(), StoreAssemblyInstance);
        }

        /// <summary>
        /// Stores the mesh and transform.
        /// </summary>
        internal int StoreMesh(DocumentBuilder.Mesh mesh)
        {
            // A mesh without indices is not stored and -1 is returned. Otherwise the index is the
            // count before the add; for example, with 3 meshes already stored the new mesh gets
            // index 3. ExporterNodeExpander receives this method as its mesh callback.
            if (mesh.Indices.Count == 0)
                return -1;

            var index = Store.Meshes.Count;
            Store.Meshes.Add(mesh);
            return index;
        }

        /// <summary>
        /// Converts the current state to the OBLERA format.
        /// </summary>
        internal DocumentBuilder ToDocumentBuilder
            (string generator, DirectoryInfo texturesDirectoryInfo, IndentLogger trace = null)
        {
            // Node expansion is deferred to this point, and StoreMesh is passed in so the expander
            // can obtain a mesh index for each expanded node.
            var nodes = ExporterNodeExpander.ExpandExporterNodes(
                ExporterNodeAggregator.ExporterNodes, StoreMesh, trace);

            // Each node adds one Node entity and one Instance in the same iteration, so the nth
            // Node and the nth Instance added by this loop describe the same node. Hidden nodes,
            // such as the room solids from StoreSolid, get the Hidden flag.
            foreach (var node in nodes)
            {
                Store.ObjectModelBuilder
                    .Add(new Node { _Element = { Index = node.ElementEntityIndex } });
                Store.Instances
                    .Add(new DocumentBuilder.Instance
                    {
                        Transform = node.WorldTransform,
                        MeshIndex = node.StoredMeshIndex,
                        ParentIndex = node.InstanceIndex,
                        InstanceFlags = node.IsHidden ? InstanceFlags.Hidden : InstanceFlags.None
                    });
            }

            // Orphan meshes are trimmed before the conversion, and the generator and the library
            // version string are written into the result.
            var result = Store
                .TrimOrphanMeshes()
                .ToDocumentBuilder(generator, Constants.VersionString);

            // Texture files are copied into the given folder first; each pair returned gives the
            // buffer name and the file path to read.
            var textures = CopyTextureAssetsToDirectory(texturesDirectoryInfo.FullName);
            var exportedRenders = _renderAssetInfos.Select(r => (r.BufferName, r.SourceFilePath));
            var all = textures.Concat(exportedRenders);

            // Files are read in parallel into a dictionary keyed by buffer name. ToDictionary
            // throws when two entries share a buffer name, and File.ReadAllBytes throws for a
            // missing file, so either stops the whole conversion.
            foreach (var (bufferName, bytes) in all.AsParallel().ToDictionary(t => t.Item1, t => File.ReadAllBytes(t.Item2)))
                result.Assets[bufferName] = bytes;

            return result;
        }

        #region Document Store

        /// <summary>
        /// Display units are deduplicated by storage key: the candidate itself becomes the entity
        /// when its key is new, otherwise the earlier entity is returned and the candidate is
        /// dropped.
        /// </summary>
        internal DisplayUnit StoreDisplayUnit(DisplayUnit candidate)
            => GetOrStoreEntity(candidate, c => c.GetStorageKey(), c => c).Entity;

        /// <summary>
        /// A null parameter gives null, which callers turn into the default index through
        /// IndexOrDefault.
        /// </summary>
        internal DisplayUnit StoreDisplayUnit(Parameter parameter)
            => parameter != null
                ? StoreDisplayUnit(parameter.GetParameterDisplayUnitInfo().ToDisplayUnitEntity())
                : null;

        internal ParameterDescriptor StoreParameterDescriptor(
            Parameter parameter, BindingMap parameterBindings, string documentUrn)
        {
            if (parameter == null) 
                return null;

            if (parameter?.Definition is not { } definition) 
                return null;

            // The key decides sharing. An internal definition is keyed by its id value together
            // with the document URN, so the same built-in parameter gets one descriptor per
            // document. An external definition is keyed by its GUID and is shared across
            // documents. Any other definition gets a fresh Guid and is never reused.
            var (entity, added) = GetOrStoreEntity(definition,
                d => definition is InternalDefinition internalDefinition
                    ? (object)(internalDefinition.Id.GetValue(), documentUrn)
                    : definition is ExternalDefinition externalDefinition
                        ? externalDefinition.GUID
                        : Guid.NewGuid(),
                d => {
                    // Runs only for a new key. IsReadOnly is read through TryGetValue, so a
                    // throwing getter logs a warning and counts as false; the GUID is kept only
                    // for shared parameters.
                    var isShared = parameter.IsShared;
                    var isReadOnly = Oblera.Util.Util.TryGetValue(() => parameter.IsReadOnly, defaultValue: false, onError: Log.Warning);
                    var guid = isShared ? parameter.GUID : (Guid?)null;
                    var storageType = parameter.GetParameterDescriptorStorageType();
                    return definition.ToParameterDescriptorEntity(isShared, isReadOnly, guid, parameterBindings, storageType);
                });

            // The display unit is linked only when the descriptor is first stored, so later
            // parameters that hit the same key keep the first parameter's unit.
            if (!added)
                return entity;

            // Link parameter display units
            var displayUnit = StoreDisplayUnit(parameter);
            entity._DisplayUnit.Index = displayUnit.IndexOrDefault();
            return entity;
        }

        /// <summary>
        /// Set from outside this class. When it is non-null, StoreElementAndParameters uses it in
        /// place of each element's created phase to find the element's room.
        /// </summary>
        internal Autodesk.Revit.DB.Phase CurrentPhase { get; set; }

        internal Oblera.Format.ObjectModel.Parameter StoreParameter(
            Parameter parameter, int orderIndex,  BindingMap parameterBindings, string documentUrn)
        {
            if (parameter == null) 
                return null;

            if (parameter?.Definition is not { } definition)
                return null;

            // A non-empty allow list keeps only the listed definition names; an empty list keeps
            // all.
            if (_parameterNameAllowSet.Count > 0 && !_parameterNameAllowSet.Contains(definition.Name))
                return null;

            // StoreEntity takes no key, so every call adds a new Parameter entity, while its
            // descriptor is shared by key through StoreParameterDescriptor.
            var entity = StoreEntity(parameter.ToParameterEntity(orderIndex));

            entity._ParameterDescriptor.Index = 
                StoreParameterDescriptor(parameter, parameterBindings, documentUrn).IndexOrDefault();

            // Link the parameter descriptor

            return entity;
        }

        private void StoreParameters(Parameter[] parameters, Document document, string documentUrn, int elementIndex)
        {
            // Bindings are read through TryGetValue, so a throwing ParameterBindings getter passes
            // that helper's fallback value on to every descriptor.
            var parameterBindings = Oblera.Util.Util.TryGetValue(() => document.ParameterBindings);

            // The loop index is the order index even when parameters are skipped, so gaps remain.
            // For example, with IgnoreEmptyParameters set and parameters [A without a value, B],
            // only B is stored and it gets order index 1.
            for (var i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                if ((_exportOptions.IgnoreEmptyParameters ?? false) && !p.HasValue)
                    continue;

                var entity = StoreParameter(p, i, parameterBindings, documentUrn);
                if (entity != null)
                {
                    // The owner link is set here because StoreParameter does not receive the
                    // element index; StoreParameter returns null for filtered parameters, which
                    // get no entity.
                    entity._Element.Index = elementIndex;
                }
            }
        }

        private int GetOrStoreBimDocument(Document document, string documentUrn)
        {
            // A BimDocument already stored under this URN is reused. Otherwise the whole document
            // is stored, which also stores its worksets, phases, systems and base points; for an
            // excluded main document StoreBimDocument returns Empty and the default index results.
            if (Store.ObjectModelBuilder.TryGet<BimDocument>(documentUrn, out var bimDocument))
            {
                return bimDocument.Index;
            }

            return StoreBimDocument(document).Entity.IndexOrDefault();
        }

        internal static (Document document, string documentUrn, string elementUrn) GetElementDocumentAndUrns(Element element)
        {
            // The URNs are built from the element's own document, so an element reached through a
            // linked model gets a URN under the linked document's URN.
            var document = element.Document;
            var documentUrn = document.GetUrn();
            var elementUrn = element.GetUrn(documentUrn);
            return (document, documentUrn, elementUrn);
        }

        internal bool TryGetStoredElement(Element element, out Oblera.Format.ObjectModel.Element storedElementEntity)
        {
            // Lookup only: nothing is stored, and false is returned for null or for an element not
            // yet stored. GetElementInWarningCandidateList relies on this to skip unexported
            // elements.
            storedElementEntity = null;
            if (element == null)
            {
                return false;
            }

            var (_, _, elementUrn) = GetElementDocumentAndUrns(element);
            return Store.ObjectModelBuilder.TryGet(elementUrn, out storedElementEntity);
        }

        /// <summary>
        /// Storing a OBLERA element requires us to store the OBLERA Element, as well as, the OBLERA Element Parameters.
        /// </summary>
        internal Oblera.Format.ObjectModel.Element StoreElementAndParameters(Element element)
        {
            if (element == null)
                return null;

            var (elementDocument, elementDocumentUrn, elementUrn) = GetElementDocumentAndUrns(element);
            // Keyed by element URN, so everything below runs once per element; later calls, even
            // from a different derived entity of the same element, return the same Element.
            var (elementEntity, added) = Store.ObjectModelBuilder.GetOrAdd(elementUrn, _ => element.ToElementEntity());
            if (!added)
                return elementEntity;

            var worksetId = element.WorksetId;
            // The workset link reads the cache that StoreBimDocument fills. When the element's
            // document has not been stored yet, or the workset is unknown, the cache gives the
            // default Guid and the index is -1.
            var worksetUniqueId = _worksetUniqueIdCache.GetOrDefault((elementDocumentUrn, worksetId.IntegerValue));
            elementEntity._Workset.Index = worksetUniqueId != default && Store.ObjectModelBuilder.TryGet<Oblera.Format.ObjectModel.Workset>(worksetUniqueId, out var worksetEntity) 
                                           ? worksetEntity.Index : -1;
            // Each related object is stored on demand. A missing category, or a lookup whose
            // result is not a Level, Group or AssemblyInstance after the as cast, passes null and
            // ends at the default index.
            elementEntity._Category.Index = StoreCategory(element.Category).Entity.IndexOrDefault();
            elementEntity._Level.Index = StoreLevel(
                elementDocument.GetElement(element.LevelId) as Level).Entity.IndexOrDefault();
            elementEntity._DesignOption.Index = StoreDesignOption(
                element.DesignOption).Entity.IndexOrDefault();
            elementEntity._Group.Index = StoreGroup(
                elementDocument.GetElement(element.GroupId) as Autodesk.Revit.DB.Group).Entity.IndexOrDefault();
            elementEntity._AssemblyInstance.Index = StoreAssemblyInstance(
                elementDocument.GetElement(element.AssemblyInstanceId) as Autodesk.Revit.DB.AssemblyInstance).Entity.IndexOrDefault();
            // Finds the document's BimDocument by URN, or stores the whole document when it is
            // missing.
            elementEntity._BimDocument.Index = GetOrStoreBimDocument(elementDocument, elementDocumentUrn);

            // The created phase is also used below as the room lookup phase when CurrentPhase is
            // null.
            var phaseCreated = elementDocument.GetElement(element.CreatedPhaseId) as Autodesk.Revit.DB.Phase;
            elementEntity._PhaseCreated.Index = StorePhase(phaseCreated).Entity.IndexOrDefault();

            var phaseDemolished = elementDocument.GetElement(element.DemolishedPhaseId) as Autodesk.Revit.DB.Phase;
            elementEntity._PhaseDemolished.Index = StorePhase(phaseDemolished).Entity.IndexOrDefault();

            // Only a Room entity already stored under the room's URN is linked; this method does
            // not store the room, so elements stored before their room keep no room link.
            var room = RevitUtil.GetRoom(element, CurrentPhase ?? phaseCreated);
            if (room != null)
            {
                elementEntity._Room.Index = Store.ObjectModelBuilder.TryGet(room.GetUrn(), out Oblera.Format.ObjectModel.Room roomEntity)
                                                ? roomEntity.Index : -1;
            }

            // Store the element's parameters
            if (_exportOptions.StoreParameters ?? false)
            {
                // Parameters without a definition are dropped before indexing, so order indices
                // count only parameters that have one.
                var parameters = element.GetOrderedParameters()
                    .Where(p => p?.Definition != null).ToArray();
                StoreParameters(parameters, elementDocument, elementDocumentUrn, elementEntity.IndexOrDefault());
            }

            return elementEntity;
        }

        internal bool TryGetStructuralColumnLength(
            Element element,
            out Autodesk.Revit.DB.Parameter parameter)
        {
            parameter = null;

            // It may be cheaper to look this up rather than using LINQ to check categories
            if (!_builtInStructuralColumnCategoryId.HasValue)
                return false;

            // We only care about Family Instance column lengths.
            if (element is not Autodesk.Revit.DB.FamilyInstance familyInstance)
                return false;

            // We check for StructuralColumns category via Immediate ID lookup to avoid string related comparisons.
            if (familyInstance.Category.Id.GetValue() != _builtInStructuralColumnCategoryId.Value)
                return false;

            // An empty parameter set returns false before an iterator is created.
            var parameterSet = element.Parameters;
            if (parameterSet.IsEmpty)
                return false;

            // Walks the parameters until the first internal definition whose built-in parameter is
            // INSTANCE_LENGTH_PARAM; non-Parameter items and external definitions are skipped.
            var iterator = parameterSet.ForwardIterator();
            while (iterator.MoveNext())
            {
                if (iterator.Current is not Autodesk.Revit.DB.Parameter parameterCandidate)
                    continue;

                if (parameterCandidate.Definition is Autodesk.Revit.DB.InternalDefinition definition
                    && definition.BuiltInParameter == Autodesk.Revit.DB.BuiltInParameter.INSTANCE_LENGTH_PARAM)
                {
                    parameter = parameterCandidate;
                    break;
                }
            }

            // Dispose runs both after the break and after a full walk without a match.
            iterator.Dispose();

            return parameter != null;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Element> StoreSyntheticElement(
            string urn, string name, string type, string familyName, int bimDocumentIndex)
        {
            // For entities with no Revit element behind them. A null URN returns Empty.
            if (urn == null)
                return GetOrAddResult<Oblera.Format.ObjectModel.Element>.Empty;

            var result = Store.ObjectModelBuilder.GetOrAdd(urn, _ => ObjectModelExtensions.CreateSyntheticElement(name, type));
            // The document index and family name are written only when the element is new, so a
            // second call with other values keeps the first ones.
            if (result.Added)
            {
                result.Entity._BimDocument.Index = bimDocumentIndex;
                result.Entity.FamilyName = familyName;
            }

            return result;
        }

        internal TEntity GetEntityWithElement<TElement, TEntity> (TElement element, string urn = null)
            where TElement: Element where TEntity : EntityWithElement
        {
            // Lookup only, by the given URN or the element's own; nothing is stored and null comes
            // back when the entity is missing.
            if (element == null)
                return null;
            return Store.ObjectModelBuilder.TryGet(urn ?? element.GetUrn(), out TEntity entity) ? entity : null;
        }

        internal GetOrAddResult<TEntity> StoreDerivedElement<TElement, TEntity>(
            TElement element, Func<TElement, TEntity> toEntityFunc, string urn = null)
            where TElement : Element
            where TEntity : EntityWithElement
        {
            // Null elements return Empty; this is how optional links such as a missing level,
            // group or phase end at the default index in callers.
            if (element == null)
                return GetOrAddResult<TEntity>.Empty;

            // The derived entity is keyed by the URN override or the element's URN, and the
            // conversion function runs only for a new key.
            var result = Store.ObjectModelBuilder.GetOrAdd(urn ?? element.GetUrn(), _ => toEntityFunc(element));
            var (entity, added) = result;
            if (!added)
                return result;

            // On first add the underlying Element and its parameters are stored too, and the
            // derived entity points at it both by index and by Getter.
            var elementEntity = StoreElementAndParameters(element);
            entity._Element.Index = elementEntity.IndexOrDefault();
            entity._Element.Getter = elementEntity.GetterOrDefault();
            return result;
        }

        /// <summary>
        /// Index of the Element keyed by urn, found without storing anything.
        /// </summary>
        internal int GetElementIndex(string urn) => Store.ObjectModelBuilder.IndexOf<Oblera.Format.ObjectModel.Element>(urn);

        /// <summary>
        /// Adds without any key, so calls with equal content give separate entities; parameters,
        /// layers, shapes, warnings and schedule rows are stored this way.
        /// </summary>
        internal TEntity StoreEntity<TEntity>(TEntity e) where TEntity : Entity
            => Store.ObjectModelBuilder.AddUntracked(e);

        internal GetOrAddResult<TEntity> GetOrStoreEntity<TSource, TEntity>(TSource item, Func<TSource, object> keyFunc, Func<TSource, TEntity> f) where TEntity : Entity
            => item != null
                ? Store.ObjectModelBuilder.GetOrAdd(keyFunc(item), _ => f(item))
                : GetOrAddResult<TEntity>.Empty;

        internal void StoreEntities<TSource, TEntity>(IEnumerable<TSource> items, Func<TSource, GetOrAddResult<TEntity>> storeFunc) where TEntity : Entity
        {
            // The results are discarded; each call runs only for its storing side effects.
            foreach (var item in items)
                storeFunc(item);
        }

        private Oblera.Format.ObjectModel.CompoundStructureLayer StoreCompoundStructureLayer(Autodesk.Revit.DB.CompoundStructureLayer layer, Document document, Autodesk.Revit.DB.Category category, int orderIndex)
        {
            // A new layer entity is added on every call. A layer without a material falls back to
            // the category's material, and when neither exists, or the id does not resolve to a
            // Material, StoreMaterial gets null and the default index is kept.
            var layerEntity = StoreEntity(layer.ToCompoundStructureLayerEntity(orderIndex));
            var materialId = layer.MaterialId;

            if (materialId == ElementId.InvalidElementId)
            {
                materialId = category?.Material?.Id ?? ElementId.InvalidElementId;
            }

            layerEntity._Material.Index =
                StoreMaterial(document.GetElement(materialId) as Autodesk.Revit.DB.Material).Entity.IndexOrDefault();

            return layerEntity;
        }

        private Oblera.Format.ObjectModel.CompoundStructure StoreCompoundStructure(string urn, Autodesk.Revit.DB.CompoundStructure compoundStructure, Document document, Autodesk.Revit.DB.Category category)
        {
            if (compoundStructure == null)
                return null;

            // Keyed by the URN passed in (the host type's URN), not by the structure object, so
            // layers are stored only once per type.
            var (entity, added) = GetOrStoreEntity(compoundStructure, _ => urn, RevitObjectModelConverter.ToCompoundStructureEntity);
            if (!added)
                return entity;
            
            var structuralMaterialIndex = compoundStructure.StructuralMaterialIndex;

            // NOTE: structural index calculation rely on the order of this collection, so it can't easily be changed.
            var layers = compoundStructure.GetLayers();

            // The layer's position doubles as the match for StructuralMaterialIndex. For example,
            // with 3 layers and index 1 the second layer becomes the structural layer, while an
            // index outside 0 to Count - 1, such as -1, links none.
            for (var i = 0; i < layers.Count; i++)
            {
                var layer = StoreCompoundStructureLayer(layers[i], document, category, i);
                layer._CompoundStructure.Index = entity.Index;

                if (i == structuralMaterialIndex)
                {
                    entity._StructuralLayer.Index = layer.Index; // link
                }
            }

            return entity;
        }

        internal ParameterDescriptor StoreGlobalParameterDescriptor(GlobalParameter globalParameter, ParameterDescriptorStorageType storageType)
        {
            // A null conversion result means no descriptor is stored and the parameter keeps the
            // default descriptor index.
            var entity = RevitObjectModelConverter.ToParameterDescriptorEntity(globalParameter, storageType);
            if (entity == null)
                return null;

            // Link the parameter descriptor with the display unit.
            entity._DisplayUnit.Index =
                GetOrStoreEntity(DisplayUnit.Empty, d => d.GetStorageKey(), d => d)
                    .Entity.IndexOrDefault();

            // The descriptor is deduplicated by storage key, so when an equal one exists the
            // entity built above is dropped and the stored one is returned.
            return GetOrStoreEntity(entity, e => e.GetStorageKey(), c => c).Entity;
        }

        internal void StoreGlobalParameters(Document document, int bimDocumentElementIndex)
        {
            // Nothing is stored for documents that do not allow global parameters.
            if (!GlobalParametersManager.AreGlobalParametersAllowed(document)) 
                return;

            var globalParameterIds = GlobalParametersManager.GetAllGlobalParameters(document);
            foreach (var globalParameterId in globalParameterIds)
            {
                // Ids that do not resolve to a GlobalParameter are skipped.
                if ((document.GetElement(globalParameterId) as GlobalParameter) is not { } globalParameter)
                    continue;

                // Each global parameter becomes a new Parameter owned by the document's holder
                // element; the conversion also yields the storage type used for its descriptor.
                var entity = StoreEntity(globalParameter.ToParameterEntity(out var storageType));
                entity._Element.Index = bimDocumentElementIndex;

                // Link the parameter descriptor.
                entity._ParameterDescriptor.Index =
                    StoreGlobalParameterDescriptor(globalParameter, storageType).IndexOrDefault();
            }
        }

        internal void StoreProjectInfoParameters(Document document, string documentUrn, int bimDocumentElementIndex)
        {
            // Nothing is stored when the document is null or has no ProjectInfo.
            if (document?.ProjectInformation is not ProjectInfo projectInfo)
                return;

            var parameters = projectInfo.GetOrderedParameters()
                .Where(p => p.Definition != null)
                .ToArray();

            // The parameters are owned by the document's holder element, not by the ProjectInfo
            // element, and they pass through StoreParameters, so the empty-value option and the
            // allow list apply.
            StoreParameters(parameters, document, documentUrn, bimDocumentElementIndex);
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.BasePoint> StoreBasePoint(Document document, bool isSurveyPoint)
        {
            // The survey point when isSurveyPoint is true, otherwise the project base point; both
            // are stored as derived elements keyed by their URN, so repeated calls reuse them.
            var element = isSurveyPoint ? Autodesk.Revit.DB.BasePoint.GetSurveyPoint(document) : Autodesk.Revit.DB.BasePoint.GetProjectBasePoint(document);
            return StoreDerivedElement(element, RevitObjectModelConverter.ToBasePointEntity);
        }

        internal GetOrAddResult<Building> StoreSyntheticBuilding(string documentUrn, BimDocument bimDocument, Site site)
        {
            // One Building per document URN, with its values copied from the BimDocument;
            // TerrainElevation takes the same elevation.
            var result = Store.ObjectModelBuilder.GetOrAdd(documentUrn,
                _ => new Building
                {
                    Elevation = bimDocument.Elevation, TerrainElevation = bimDocument.Elevation, Address = bimDocument.Address
                });

            if (!result.Added)
                return result;

            // The holder element is added with Add, without a key; this runs only on the call that
            // adds the Building.
            var buildingParameterHostElement = Store.ObjectModelBuilder.Add(
                ObjectModelExtensions.CreateSyntheticElement($"{bimDocument.Name} (Building)", $"Building Parameter Holder"));
            buildingParameterHostElement._BimDocument.Index = bimDocument.IndexOrDefault();

            var entity = result.Entity;
            entity._Site.Index = site.IndexOrDefault();
            entity._Element.Index = buildingParameterHostElement.IndexOrDefault();

            return result;
        }

        internal GetOrAddResult<Site> StoreSyntheticSite(string documentUrn, BimDocument bimDocument)
        {
            // One Site per document URN, with its location, address, elevation and number copied
            // from the BimDocument.
            var result = Store.ObjectModelBuilder.GetOrAdd(documentUrn,
                _ => new Site
                {
                    Latitude = bimDocument.Latitude, Longitude = bimDocument.Longitude, Address = bimDocument.Address, Elevation = bimDocument.Elevation, Number = bimDocument.Number
                });
            if (!result.Added)
                return result;

            // As for the Building, an unkeyed holder element is added only on the call that adds
            // the Site, and it links back to the document.
            var siteParameterHostElement = Store.ObjectModelBuilder.Add(
                ObjectModelExtensions.CreateSyntheticElement($"{bimDocument.Name} (Site)", $"Site Parameter Holder"));
            siteParameterHostElement._BimDocument.Index = bimDocument.IndexOrDefault();

            result.Entity._Element.Index = siteParameterHostElement.IndexOrDefault();
            return result;
        }

        internal GetOrAddResult<BimDocument> StoreBimDocument(Document document)
        {           
            var documentUrn = document.GetUrn();
            // For the excluded main document Empty is returned; callers then link the default
            // index, and documents that would be parented to it get no parent.
            if (!_exportOptions.ExportFilterIncludesMainDocument && documentUrn == _mainDocumentUrn)
                return GetOrAddResult<BimDocument>.Empty;
            
            // Keyed by document URN; everything after the Added check below runs once per
            // document.
            var result = GetOrStoreEntity(document,
                _ => documentUrn,
                RevitObjectModelConverter.ToBimDocumentEntity);
          
            if (!result.Added)
                return result;
            
            var (bimDocument, _) = result;

            // The holder element is keyed by the same document URN, and the two entities point at
            // each other. Its index must be set before the global and project parameters below,
            // which use it as owner.
            var parameterHostElement = Store.ObjectModelBuilder.GetOrAdd(documentUrn, _ =>
                bimDocument.CreateParameterHolderElement()).Entity;
            bimDocument._Element.Index = parameterHostElement.IndexOrDefault();
            parameterHostElement._BimDocument.Index = bimDocument.Index;
            
            // The BimDocument is already keyed at this point, so the GetOrStoreBimDocument call
            // made while storing the view's element finds it instead of re-entering this method.
            bimDocument._ActiveView.Index = StoreView(document.ActiveView).Entity.IndexOrDefault();
            bimDocument._OwnerFamily.Index = StoreFamily(document.OwnerFamily).Entity.IndexOrDefault();

            // The Site is stored first because the Building links to it.
            var syntheticSite = StoreSyntheticSite(documentUrn, bimDocument);
            StoreSyntheticBuilding(documentUrn, bimDocument, syntheticSite.Entity);

            // Each workset is linked to this document only when newly added. The unique id cache
            // is filled after the loop, and AddIfNotPresent keeps the first id recorded for a key.
            var worksets = document.GetAllWorksets().ToArray();
            StoreEntities(worksets, worksetInfo =>
            {
                var worksetResult = StoreWorkset(worksetInfo);
                var (worksetEntity, worksetAdded) = worksetResult;
                if (worksetAdded)
                    worksetEntity._BimDocument.Index = bimDocument.Index;
                return worksetResult;
            });

            foreach (var w in worksets)
                _worksetUniqueIdCache.AddIfNotPresent((documentUrn, w.Id.IntegerValue), w.UniqueId);

            // Global and project parameters are owned by the holder element, whose index was set
            // above.
            StoreGlobalParameters(document, bimDocument._Element.Index);
            StoreProjectInfoParameters(document, documentUrn, bimDocument._Element.Index);

            // Each document display unit is deduplicated, then tied to this document by a
            // DisplayUnitInBimDocument link that is deduplicated by storage key.
            foreach (var entity in document.GetDocumentDisplayUnitInfo().Select(RevitObjectModelConverter.ToDisplayUnitEntity))
            {
                var displayUnitEntity = StoreDisplayUnit(entity);
                var entityInBimDocument = new DisplayUnitInBimDocument
                {
                    _DisplayUnit = { Index = displayUnitEntity.Index },
                    _BimDocument = { Index = bimDocument.Index },
                };
                GetOrStoreEntity(entityInBimDocument, d => d.GetStorageKey(), d => d);
            }

            var phases = document.Phases;
            // OrderIndex records each phase's position in document.Phases; for example, the third
            // phase gets 2.
            for (var i = 0; i < phases.Size; i++)
            {
                var phaseEntity = StorePhase(phases[i]).Entity;
                var phaseInBimDocumentEntity = new PhaseOrderInBimDocument
                {
                    OrderIndex = i, 
                    _Phase = { Index = phaseEntity.Index },
                    _BimDocument = { Index = bimDocument.Index },
                };
                GetOrStoreEntity(phaseInBimDocumentEntity, p => p.GetStorageKey(), p => p);
            }

            // Phase filters and MEP systems are stored per document; StoreMEPSystem returns Empty
            // when systems are off.
            var phaseFilters = document.GetElementsOfType<Autodesk.Revit.DB.PhaseFilter>();
            foreach (var phaseFilter in phaseFilters)
            {
                StorePhaseFilter(phaseFilter);
            }

            var systems = document.GetElementsOfType<MEPSystem>();
            foreach (var system in systems)
            {
                StoreMEPSystem(system);
            }

            // Both the project base point and the survey point are stored for every document.
            StoreBasePoint(document, false);
            StoreBasePoint(document, true);

            return result;
        }

        internal GetOrAddResult<BimDocument> StoreLinkedBimDocument(Document linkedDocument, Document parentDocument)
        {
            // The linked document comes first; when it is the excluded main document nothing
            // further is linked.
            var linkedResult = StoreBimDocument(linkedDocument);
            if (linkedResult.IsEmpty) return linkedResult;

            // The parent is found or stored next and linked only when it is not Empty. The parent
            // index is written even when the linked document was stored by an earlier call.
            var parentResult = StoreBimDocument(parentDocument);
            if (parentResult.IsEmpty)
                return linkedResult;

            linkedResult.Entity._Parent.Index = parentResult.Entity.IndexOrDefault();

            return linkedResult;
        }

        internal GetOrAddResult<BimDocument> StoreSyntheticLinkedBimDocument(string linkName, Document parentDocument)
        {
            // Used for links whose document is not loaded. A name without ".rvt" returns Empty;
            // for example, "Tower.rvt" gives Title "Tower" and Name "Tower.rvt".
            var linkNameMatch = LinkNameToTitleRegex.Match(linkName);
            if (!linkNameMatch.Success)
                return GetOrAddResult<BimDocument>.Empty;
            var title = linkNameMatch.Groups["title"].Value;
            // The link name is the key, so link instances with the same name share one
            // BimDocument; the holder element and parent link below are set only when it is new.
            var result = Store.ObjectModelBuilder.GetOrAdd(linkName,
                _ => new BimDocument
                {
                    Title = title, Name = linkName, IsLinked = true
                });
            if (!result.Added) 
                return result;

            var bimDocument = result.Entity;

            var elementEntity = Store.ObjectModelBuilder.GetOrAdd(linkName, _ => bimDocument.CreateParameterHolderElement()).Entity;
            bimDocument._Element.Index = elementEntity.IndexOrDefault();
            elementEntity._BimDocument.Index = bimDocument.Index;

            // As for loaded links, the parent is linked unless it is the excluded main document.
            var parentResult = StoreBimDocument(parentDocument);
            if (!parentResult.IsEmpty)
                bimDocument._Parent.Index = parentResult.Entity.IndexOrDefault();

            return result;
        }

        internal GetOrAddResult<BimDocument> StoreRevitLinkInstance(RevitLinkInstance link, Document parentDocument)
        {
            // A loaded link document goes through StoreLinkedBimDocument; when GetLinkDocument
            // gives null, a synthetic document is built from the instance name.
            var linkDocument = link.GetLinkDocument();
            if (linkDocument != null)
            {
                return StoreLinkedBimDocument(linkDocument, parentDocument);
            }
            
            return StoreSyntheticLinkedBimDocument(link.Name, parentDocument);
        }

        internal void StoreAllLinkedBimDocuments(Document document)
        {
            // Each link instance in the document is stored with that document as its parent.
            foreach (var revitLinkInstance in document.GetAllRevitLinkInstances())
            {
                StoreRevitLinkInstance(revitLinkInstance, document);
            }
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Workset> StoreWorkset(Autodesk.Revit.DB.Workset workset)
            => GetOrStoreEntity(workset, w => w.UniqueId, RevitObjectModelConverter.ToWorksetEntity);

        internal GetOrAddResult<Oblera.Format.ObjectModel.Category> StoreCategory(Autodesk.Revit.DB.Category category)
        {
            // Keyed by category id value, so each category is stored once.
            var result = GetOrStoreEntity(category, c => c.Id.GetValue(), c =>
            {
                // The built-in name comes from the category map first, else from the enum value
                // with format "G", which prints the member name, or the number when no member
                // matches.
                var builtInCategory = _categoryInfoMap.TryGetValue(c.Id.GetValue(), out var info)
                                          ? info.BuiltInCategory
                                          : null;
                builtInCategory ??= category.BuiltInCategory.ToString(format: "G");
                return c.ToCategoryEntity(builtInCategory);
            });
            if (!result.Added)
                return result;

            var (entity, _) = result;
            // Parent categories are stored recursively; the recursion ends when Parent is null,
            // since GetOrStoreEntity returns Empty for null.
            entity._Parent.Index = StoreCategory(category.Parent).Entity.IndexOrDefault();

            // The material is read through SafeGet and linked only when it is non-null.
            var material = RevitUtil.SafeGet(() => category.Material);
            if (material != null)
                entity._Material.Index = StoreMaterial(material).Entity.IndexOrDefault();

            return result;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Level> StoreLevel(Level level)
        {
            // Level and its Element are stored once by URN; the links below run only on that first
            // store.
            var intermediateResult = StoreDerivedElement(level, RevitObjectModelConverter.ToLevelEntity);
            if (!intermediateResult.Added)
                return intermediateResult;
                    
            var entity = intermediateResult.Entity;

            // A level whose type is not a LevelType keeps no family type or building link.
            if (!(level.Document.GetElement(level.GetTypeId()) is LevelType levelType))
                return intermediateResult;
            
            entity._FamilyType.Index = StoreSystemFamilyType(levelType).Entity.IndexOrDefault();
            
            // Links only a Building already stored for the level's document, which
            // StoreBimDocument creates; this method never creates one.
            if (Store.ObjectModelBuilder.GetOrDefault<Building>(level.Document.GetUrn()) is Building building)
                entity._Building.Index = building.IndexOrDefault();

            return intermediateResult;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Group> StoreGroup(Autodesk.Revit.DB.Group group)
            => StoreDerivedElement(group, RevitObjectModelConverter.ToGroupEntity);

        /// <summary>
        /// Phases reach this method both from elements' created and demolished ids and from the
        /// document phase list; both paths meet the same entity by URN.
        /// </summary>
        internal GetOrAddResult<Oblera.Format.ObjectModel.Phase> StorePhase(Autodesk.Revit.DB.Phase phase)
            => StoreDerivedElement(phase, RevitObjectModelConverter.ToPhaseEntity);

        internal GetOrAddResult<Oblera.Format.ObjectModel.PhaseFilter> StorePhaseFilter(Autodesk.Revit.DB.PhaseFilter phaseFilter)
            => StoreDerivedElement(phaseFilter, RevitObjectModelConverter.ToPhaseFilterEntity);

        internal void StoreSolid(Autodesk.Revit.DB.Solid solid, int elementIndex, bool isHidden)
        {
            var exporterNode = ExporterNodeAggregator.PushExporterNode(elementIndex);
            exporterNode.Mesh.StoreSolid(solid, -1, new RevitGeometryOptions(_exportOptions));
            exporterNode.IsHidden = isHidden;
            ExporterNodeAggregator.PopExporterNode();
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Room> StoreRoom(Autodesk.Revit.DB.Architecture.Room room)
        {
            // Checked again here because StoreFamilyInstance calls this directly for from and to
            // rooms.
            if (!_exportOptions.StoreRooms.GetValueOrDefault(true))
                return GetOrAddResult<Oblera.Format.ObjectModel.Room>.Empty;

            var intermediateResult = StoreDerivedElement(room, RevitObjectModelConverter.ToRoomEntity);

            // Geometry and the phase override below run only when the room is first stored and
            // StoreRoomGeometry is true, which it is not by default.
            if (!intermediateResult.Added || !_exportOptions.StoreRoomGeometry.GetValueOrDefault())
                return intermediateResult;

            var (entity, _) = intermediateResult;
            // The element index falls back to -1 when the room entity has no element link.
            var elementIndex = entity._Element?.Index ?? -1;

            // Only the first solid of the closed shell is considered, and only when its volume is
            // positive; it is stored as a hidden node.
            if (room.ClosedShell.FirstOrDefault() is Autodesk.Revit.DB.Solid solid && solid.Volume > 0)
                StoreSolid(solid, elementIndex, isHidden: true);

            var roomElementEntity = entity._Element?.Value;

            // When the room's Phase parameter holds the id of a Phase, that phase becomes both the
            // created and the demolished phase of the room's Element, replacing the values
            // StoreElementAndParameters set.
            if (roomElementEntity != null && room.ParametersMap.Contains("Phase"))
            {
                var phaseParameter = room.ParametersMap["Phase"];
                if (phaseParameter.StorageType == StorageType.ElementId)
                {
                    var phaseId = phaseParameter.AsElementId();
                    if (room.Document.GetElement(phaseId) is Autodesk.Revit.DB.Phase phase)
                    {
                        var phaseResult = StorePhase(phase);
                        if (!phaseResult.IsEmpty)
                            roomElementEntity._PhaseCreated.Index = roomElementEntity._PhaseDemolished.Index = phaseResult.Entity.IndexOrDefault();
                    }
                }
            }

            return intermediateResult;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Area> StoreArea(Autodesk.Revit.DB.Area area)
        {
            if (!_exportOptions.StoreAreas.GetValueOrDefault(true))
                return GetOrAddResult<Oblera.Format.ObjectModel.Area>.Empty;

            var intermediateResult = StoreDerivedElement(area, RevitObjectModelConverter.ToAreaEntity);

            if (!intermediateResult.Added)
                return intermediateResult;

            var (entity, _) = intermediateResult;
            // The area scheme is stored as its own derived element, and the area links to it only
            // when the area is first stored.
            var areaSchemeResult = StoreDerivedElement(
                area.AreaScheme, RevitObjectModelConverter.ToAreaSchemeEntity);

            entity._AreaScheme.Index = areaSchemeResult.Entity.IndexOrDefault();

            return intermediateResult;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.DesignOption> StoreDesignOption(Autodesk.Revit.DB.DesignOption designOption)
            => StoreDerivedElement(designOption, RevitObjectModelConverter.ToDesignOptionEntity);

        internal GetOrAddResult<Oblera.Format.ObjectModel.AssemblyInstance> StoreAssemblyInstance(Autodesk.Revit.DB.AssemblyInstance assemblyInstance)
            => StoreDerivedElement(assemblyInstance, RevitObjectModelConverter.ToAssemblyInstanceEntity);

        #region Structural Stores

        internal GetOrAddResult<Oblera.Format.ObjectModel.Family> StoreFamily(Autodesk.Revit.DB.Family family)
        {
            // Families, family types and family instances each link their parent object only when
            // first stored, so each chain is walked once.
            var result = StoreDerivedElement(family, RevitObjectModelConverter.ToFamilyEntity);
            var (entity, added) = result;

            if (!added)
                return result;

            entity._FamilyCategory.Index = StoreCategory(family.FamilyCategory).Entity.IndexOrDefault();
            return result;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.FamilyType> StoreFamilyType(Autodesk.Revit.DB.FamilySymbol familySymbol)
        {
            var result = StoreDerivedElement(familySymbol, RevitObjectModelConverter.ToFamilyTypeEntity);
            var (entity, added) = result;

            if (!added)
                return result;

            entity._Family.Index = StoreFamily(familySymbol.Family).Entity.IndexOrDefault();
            return result;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.FamilyInstance> StoreFamilyInstance(Autodesk.Revit.DB.FamilyInstance familyInstance)
        {
            var intermediateResult =
                StoreDerivedElement(familyInstance, RevitObjectModelConverter.ToFamilyInstanceEntity);

            var (entity, added) = intermediateResult;
            if (!added)
                return intermediateResult;

            var phaseCreated = familyInstance.Document.GetElement(familyInstance.CreatedPhaseId) as Autodesk.Revit.DB.Phase;
            // Rooms are looked up for the instance's created phase. These getters are read through
            // SafeGet, and a null result leaves the default index.
            var fromRoom = RevitUtil.SafeGet(() => familyInstance.get_FromRoom(phaseCreated));
            var toRoom = RevitUtil.SafeGet(() => familyInstance.get_ToRoom(phaseCreated));
            var host = RevitUtil.SafeGet(() => familyInstance.Host);
            var superComponent = RevitUtil.SafeGet(() => familyInstance.SuperComponent);

            entity._FamilyType.Index = StoreFamilyType(familyInstance.Symbol).Entity.IndexOrDefault();
            entity._FromRoom.Index = StoreRoom(fromRoom).Entity.IndexOrDefault();
            entity._ToRoom.Index = StoreRoom(toRoom).Entity.IndexOrDefault();
            // The host is stored only as an Element with parameters, while the super component
            // goes through StoreElement and so gets its own family instance entity, system links
            // and material links.
            entity._Host.Index = StoreElementAndParameters(host).IndexOrDefault();
            entity._SuperComponent.Index = StoreElement(superComponent).Entity.IndexOrDefault();

            return intermediateResult;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Family> StoreSyntheticSystemFamily(string systemFamilyName, int bimDocumentIndex)
        {
            // Keyed by the system URN built from the family name, so all types of one system
            // family share one Family and one synthetic element under that URN.
            var systemFamilyUrn = RevitUtil.GetSystemUrn(systemFamilyName);
            var result = GetOrStoreEntity(systemFamilyName,
                _ => systemFamilyUrn, RevitObjectModelConverter.ToSystemFamilyEntity);
            var (entity, added) = result;
            if (!added)
                return result;

            entity._Element.Index = StoreSyntheticElement(systemFamilyUrn, systemFamilyName,
                    "System Family", systemFamilyName, bimDocumentIndex).Entity.IndexOrDefault();

            return result;
        }
       
        internal GetOrAddResult<Oblera.Format.ObjectModel.FamilyType> StoreSystemFamilyType(Autodesk.Revit.DB.ElementType elementType)
        {
            var result =
                StoreDerivedElement(elementType, RevitObjectModelConverter.ToSystemFamilyTypeEntity);
            var (entity, added) = result;

            if (!added)
                return result;

            // The document index comes from the type's own document, storing that document if
            // needed.
            var bimDocumentIndex = GetOrStoreBimDocument(elementType.Document, elementType.Document.GetUrn());
            entity._Family.Index = StoreSyntheticSystemFamily(elementType.FamilyName, bimDocumentIndex).Entity
                .IndexOrDefault();

            // Only HostObjAttributes types carry a compound structure, and it is stored keyed by
            // the type's URN.
            if (elementType is Autodesk.Revit.DB.HostObjAttributes hostObjAttrib)
                entity._CompoundStructure.Index =
                    StoreCompoundStructure(hostObjAttrib.GetUrn(), hostObjAttrib.GetCompoundStructure(),
                            hostObjAttrib.Document, hostObjAttrib.Category)
                        .IndexOrDefault(); // link

            return result;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.FamilyType> StoreSyntheticSystemFamilyType(string syntheticFamilyTypeName, string syntheticFamilyName, int bimDocumentIndex)
        {
            // The type's URN names its family too, so a type named like its family keeps its own element.
            var urn = RevitUtil.GetSystemUrn(syntheticFamilyName + ":" + syntheticFamilyTypeName);
            // Keyed by the combined URN; a null type name returns Empty because GetOrStoreEntity
            // checks the item before computing the key.
            var result = GetOrStoreEntity(syntheticFamilyTypeName, _ => urn,
                _ => new Oblera.Format.ObjectModel.FamilyType
                {
                    IsSystemFamilyType = true
                });

            var (entity, added) = result;
            if (!added)
                return result;

            entity._Family.Index = StoreSyntheticSystemFamily(syntheticFamilyName, bimDocumentIndex).Entity.IndexOrDefault();

            // The synthetic element shares the type's URN and records the family name.
            entity._Element.Index = StoreSyntheticElement(
                urn,
                syntheticFamilyTypeName, "System Family Type", syntheticFamilyName, bimDocumentIndex).Entity
                .IndexOrDefault();

            return result;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.FamilyInstance> StoreSystemFamilyInstance(Element element)
        {
            var result = StoreDerivedElement(element, RevitObjectModelConverter.ToSystemFamilyInstanceEntity);
            var (entity, added) = result;
            if (!added)
                return result;

            int typeIndex;
            // Elements with a system family type use it; others get a synthetic type named after
            // their class.
            if (RevitUtil.GetSystemFamilyType(element) is Autodesk.Revit.DB.ElementType elementType)
            {
                typeIndex = StoreSystemFamilyType(elementType).Entity.IndexOrDefault();
            }
            else
            {
                // For an element whose class is named X, both family and type are named X, so its
                // type URN is built from "X:X" and all such elements share it.
                var familyTypeName = element.GetType().Name;
                var bimDocumentIndex = GetOrStoreBimDocument(element.Document, element.Document.GetUrn());
                typeIndex = StoreSyntheticSystemFamilyType(familyTypeName, familyTypeName, bimDocumentIndex).Entity.IndexOrDefault();
            }

            entity._FamilyType.Index = typeIndex;

            return result;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Element> StoreElement(Element element)
        {
            EntityWithElement entityWithElement;
            bool added;

            // Family instances and family symbols have their own paths; everything else falls back
            // to a system family instance.
            if (element is FamilyInstance familyInstance)
            {
                (entityWithElement, added) = StoreFamilyInstance(familyInstance);
            }
            else if (element is FamilySymbol familySymbol)
            {
                (entityWithElement, added) = StoreFamilyType(familySymbol);
            }
            else
            {
                // Grids also get a Grid entity, in addition to the fallback system family
                // instance.
                if (element is RevitGrid grid)
                {
                    StoreGrid(grid);
                }

                (entityWithElement, added) = StoreSystemFamilyInstance(element); // fallback case
            }

            // The Element is fetched through the index the derived entity points to. A null entity
            // or link gives a null index, and a comparison of null with 0 is false in C#, so
            // entity becomes null.
            var entityIndex = entityWithElement?._Element?.Index;
            var entity = entityIndex >= 0 ? Store.ObjectModelBuilder.GetEntityByIndex<Oblera.Format.ObjectModel.Element>(entityIndex.Value) : null;

            // Host systems, unassigned systems and materials are linked only on first store; each
            // helper checks its own option.
            if (added)
            {
                StoreElementInHostSystem(element, entity);
                if (element is FamilyInstance fi)
                {
                    StoreFamilyInstanceInUnassignedSystem(fi, entity);
                }
                StoreMaterialsInElement(element, entity);
            }

            return new GetOrAddResult<Oblera.Format.ObjectModel.Element>(entity, added);
        }

        #endregion

        #region View Specific Stores

        internal Oblera.Format.ObjectModel.Shape StoreShape(Oblera.Format.ObjectModel.Element elementEntity, IList<XYZ> points, Autodesk.Revit.DB.Color color, double lineWidth, int transparency)
        {
            // Returns null without adding geometry when the element entity is null.
            if (elementEntity == null)
                return null;
            // Alpha is one minus the normalized transparency, so a larger transparency gives a
            // lower alpha; each call adds new geometry and a new Shape entity with no
            // deduplication.
            var shape = new DocumentBuilder.Shape
            {
                Vertices = points.Select(p => p.ToVector3()).ToList(),
                Color = color.ToVector4(1f - (float)RevitObjectModelConverter.TransparencyRange.Normalize(transparency)),
                Width = (float)lineWidth
            };
            Store.Shapes.Add(shape);

            var entity = new Oblera.Format.ObjectModel.Shape
            {
                _Element = { Index = elementEntity.Index }
            };
            return StoreEntity(entity);
        }

        internal ShapeInView StoreShapeInView(Oblera.Format.ObjectModel.Shape shapeEntity, Oblera.Format.ObjectModel.View viewEntity)
        {
            if (shapeEntity == null || viewEntity == null)
                return null;

            // The shape and view pair is deduplicated by storage key; a null shape or view returns
            // null.
            var link = new ShapeInView
            {
                _Shape = { Index = shapeEntity.Index },
                _View = { Index = viewEntity.Index }
            };

            return GetOrStoreEntity(link, e => e.GetStorageKey(), e => e).Entity;
        }

        internal (Oblera.Format.ObjectModel.Shape, ShapeInView) StoreShapeInView(Oblera.Format.ObjectModel.View viewEntity, Oblera.Format.ObjectModel.Element elementEntity, IList<XYZ> points, Autodesk.Revit.DB.Color color, double lineWidth, int transparency)
        {
            // The shape can be null when elementEntity is null, and StoreShapeInView then returns
            // null as well.
            var shapeEntity = StoreShape(elementEntity, points, color, lineWidth, transparency);
            return (shapeEntity, StoreShapeInView(shapeEntity, viewEntity));
        }

        internal void StoreShapeCollections(Oblera.Format.ObjectModel.View viewEntity, Oblera.Format.ObjectModel.Element elementEntity, Autodesk.Revit.DB.Face face, Autodesk.Revit.DB.Transform worldTransform)
        {
            // Transform the edges of a planar face facing the camera by the worldTransform and store them as shapes in a ShapeCollection entity.
            if (face is not PlanarFace planarFace)
            {
                return;
            }

            // Faces whose world-space normal is perpendicular to or points away from the view
            // direction are skipped. For example, normal (0, 0, 1) with view direction (0, 0, 1)
            // gives a dot product of 1 and is kept, while normal (0, 0, -1) gives -1 and is
            // skipped.
            var cameraDirection = viewEntity.ViewDirection.Normalize();
            var faceTransformedDirection = worldTransform.OfVector(planarFace.FaceNormal).ToDVector3().SafeNormalize();

            if (faceTransformedDirection.Dot(cameraDirection) <= 0)
            {
                return;
            }

            // Each edge loop is ordered, tessellated into a closed polyline and moved into world
            // space before storing.
            var edgeCurveLoops = planarFace.GetEdgesAsCurveLoops();

            var polyLoops = edgeCurveLoops
                .Select(cl => cl.GetOrderedCurves())
                .Select(cl => cl.TessellateClosedOrderedCurves().Select(worldTransform.OfPoint).ToArray());

            var entity = new ShapeCollection
            {
                _Element = { Index = elementEntity.Index }
            };
            // One collection per face; each loop becomes a shape that is also linked to the view
            // and to this collection.
            var shapeCollection = StoreEntity(entity);
            foreach (var polyLoop in polyLoops)
            {
                var shapeEntity = StoreShapeInView(viewEntity, elementEntity, polyLoop, FaceShapeOutlineColor, FaceShapeOutlineLineWidth, FaceShapeOutlineTransparency).Item1;
                var shapeInShapeCollectionEntity = new ShapeInShapeCollection()
                {
                    _Shape = { Index = shapeEntity.Index },
                    _ShapeCollection = { Index = shapeCollection.Index }
                };
                StoreEntity(shapeInShapeCollectionEntity);
            }
        }

        internal GetOrAddResult<ElementInView> StoreElementInView(Oblera.Format.ObjectModel.Element elementEntity, Oblera.Format.ObjectModel.View viewEntity)
        {
            // Null element or view returns Empty; otherwise the element and view pair is
            // deduplicated by storage key.
            if (elementEntity == null || viewEntity == null)
                return GetOrAddResult<ElementInView>.Empty;

            var entity = new ElementInView
            {
                _Element = { Index = elementEntity.Index },
                _View = { Index = viewEntity.Index },
            };
            return GetOrStoreEntity(entity, e => e.GetStorageKey(), e => e);
        }

        internal GetOrAddResult<LevelInView> StoreLevelInView(Level level, RevitView3D view)
        {
            // The level and the view are stored first; if either gives no entity no link is made.
            var levelEntity = StoreLevel(level).Entity;
            if (levelEntity == null)
                return GetOrAddResult<LevelInView>.Empty;

            var viewEntity = StoreView(view).Entity;
            if (viewEntity == null)
                return GetOrAddResult<LevelInView>.Empty;

            // Extents are the level's bounding box in this view.
            var box = level.get_BoundingBox(view).ToDAABox();

            var link = new LevelInView
            {
                Extents = box,
                _Level = { Index = levelEntity.Index },
                _View = { Index = viewEntity.Index }
            };

            return GetOrStoreEntity(link, e => e.GetStorageKey(), e => e);
        }

        internal Oblera.Format.ObjectModel.Asset StoreTextureAsset(string textureFilePath)
        {
            // Textures are stored only when StoreTextures is true.
            if (!(_exportOptions.StoreTextures ?? false))
            {
                return null;
            }

            // Paths the resolver cannot turn into an asset info give null.
            if (!_textureAssetInfoResolver.TryGetTextureAssetInfo(textureFilePath, out var textureAssetInfo))
            {
                return null;
            }

            // The resolved info itself is the key, so the same texture gives one Asset.
            return GetOrStoreEntity(textureAssetInfo, t => t, t => t.ToAssetEntity()).Entity;
        }

        internal Oblera.Format.ObjectModel.Asset StoreRenderAsset(string renderFilePath)
        {
            if (string.IsNullOrEmpty(renderFilePath))
                return null;

            var renderAssetInfo = new RenderAssetInfo(renderFilePath);
            _renderAssetInfos.Add(renderAssetInfo);

            return StoreEntity(renderAssetInfo.ToAssetEntity());
        }

        internal Oblera.Format.ObjectModel.Asset StoreRender(RevitView view, string filePath, ExportOptions options)
        {
            try
            {
                // Log.Duration times the image export; any exception is logged and null is
                // returned, so one failed render does not stop the others.
                using (Log.Duration($"Rendering {view.Name} to {filePath}"))
                {
                    var imageExportInfo = view.ExportImage(filePath, options);
                    return StoreRenderAsset(imageExportInfo.FullName);
                }
            }
            catch (Exception ex)
            {
                Log.Error(nameof(StoreRender), ex);
            }

            return null;
        }

        internal AssetInView StoreAssetInView(Oblera.Format.ObjectModel.Asset assetEntity, Oblera.Format.ObjectModel.View viewEntity)
        {
            var link = new AssetInView
            {
                _Asset = { Index = assetEntity.Index },
                _View = { Index = viewEntity.Index }
            };
            return GetOrStoreEntity(link, a => a.GetStorageKey(), a => a).Entity;
        }

        internal AssetInViewSheet StoreAssetInViewSheet(Oblera.Format.ObjectModel.Asset assetEntity, Oblera.Format.ObjectModel.ViewSheet viewSheetEntity)
        {
            var link = new AssetInViewSheet
            {
                _Asset = { Index = assetEntity.Index },
                _ViewSheet = { Index = viewSheetEntity.Index }
            };
            return GetOrStoreEntity(link, a => a.GetStorageKey(), a => a).Entity;
        }

        private IEnumerable<U> StoreRenders<U>(RevitView view, IEnumerable<string> filePaths, ExportOptions options, Func<Oblera.Format.ObjectModel.Asset, U> joinAction)
        {
            // Renders that return null are skipped; the list is filled eagerly, so every render
            // runs before this method returns.
            var result = new List<U>();
            foreach (var filePath in filePaths)
            {
                var entity = StoreRender(view, filePath, options);
                if (entity != null)
                {
                    var linkEntity = joinAction(entity);
                    result.Add(linkEntity);
                }
            }
            return result;
        }

        internal IEnumerable<AssetInView> StoreViewRenders(RevitView view, IEnumerable<string> filePaths, ExportOptions options)
        {
            // The view or sheet is stored first so each render asset can be linked to it.
            var viewEntity = StoreView(view).Entity;
            return StoreRenders(view, filePaths, options, a => StoreAssetInView(a, viewEntity));
        }

        internal IEnumerable<AssetInViewSheet> StoreViewSheetRenders(RevitViewSheet viewSheet, IEnumerable<string> filePaths, ExportOptions options)
        {
            var viewSheetEntity = StoreViewSheet(viewSheet).Entity;
            return StoreRenders(viewSheet, filePaths, options, a => StoreAssetInViewSheet(a, viewSheetEntity));
        }

        #endregion

        #region Material stores
        internal Oblera.Format.ObjectModel.Material StoreMaterialNode(
            string materialNodeUrn,
            long materialNodeMatId,
            MaterialNode materialNode,
            Autodesk.Revit.DB.Material material = null)
        {
            // Keyed by the node's URN rather than the material's; a null material gives a null
            // entity.
            var entity = StoreDerivedElement(material,
                    m => RevitObjectModelConverter.ToMaterialEntity(StoreTextureAsset, m), materialNodeUrn)
                .Entity;

            // An id of -1 or an id already recorded skips ApplyMaterialNode. Otherwise the node's
            // data is applied when an entity exists, and the id is recorded either way.
            if (materialNodeMatId == -1 || _storedMaterialNodeIds.Contains(materialNodeMatId))
            {
                return entity;
            }

            if (entity != null)
            {
                RevitObjectModelConverter.ApplyMaterialNode(entity, materialNode, StoreTextureAsset, material);
            }
            _storedMaterialNodeIds.Add(materialNodeMatId);
            return entity;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Material> StoreMaterial(Autodesk.Revit.DB.Material material)
            => StoreDerivedElement(material, m => RevitObjectModelConverter.ToMaterialEntity(StoreTextureAsset, m));

        #endregion

        internal GetOrAddResult<Oblera.Format.ObjectModel.View> StoreView(RevitView view)
        {
            // The view and its Element are stored once; the family type link below is made only
            // then and only for a ViewFamilyType.
            var result = StoreDerivedElement(view, v => v.ToViewEntity());
            if (!result.Added)
                return result;

            var entity = result.Entity;

            if (!(view.Document.GetElement(view.GetTypeId()) is ViewFamilyType viewFamilyType))
                return result;

            entity._FamilyType.Index = StoreSystemFamilyType(viewFamilyType).Entity.IndexOrDefault();

            return result;
        }

        internal Oblera.Format.ObjectModel.View StoreViewNode(ViewNode viewNode, Document document)
        {
            // Null is returned when the node's view id does not resolve to a View.
            if (!(document.GetElement(viewNode.ViewId) is RevitView v))
                return null;

            var result = StoreView(v);
            var entity = result.Entity;

            // The camera is keyed by the view's URN, so the camera info from the first node seen
            // for a view is kept and later nodes reuse it.
            var cameraEntity = Store.ObjectModelBuilder.GetOrAdd(v.GetUrn(),
                _ => viewNode.GetCameraInfo().ToCameraEntity()).Entity;

            entity._Camera.Index = cameraEntity.IndexOrDefault();

            return entity;
        }
         
        internal GetOrAddResult<Oblera.Format.ObjectModel.ViewSheet> StoreViewSheet(RevitViewSheet viewSheet)
        {
            // Like StoreView, the family type link is made only on first store and only for a
            // ViewFamilyType.
            var result = StoreDerivedElement(viewSheet, RevitObjectModelConverter.ToViewSheetEntity);
            if (!result.Added)
                return result;

            var entity = result.Entity;

            if (!(viewSheet.Document.GetElement(viewSheet.GetTypeId()) is ViewFamilyType viewFamilyType))
                return result;

            entity._FamilyType.Index = StoreSystemFamilyType(viewFamilyType).Entity.IndexOrDefault();

            return result;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.ViewSheetSet> StoreViewSheetSet(Autodesk.Revit.DB.ViewSheetSet viewSheetSet)
            => StoreDerivedElement(viewSheetSet, RevitObjectModelConverter.ToViewSheetSetEntity);

        internal void StoreViewSheetSetInfo(ViewSheetSetInfo viewSheetSetInfo)
        {
            // Three passes: sheets in the set, views in the set, then which views sit on which
            // sheet; every link is deduplicated by storage key.
            var (viewSheetSetEntity, _) = StoreViewSheetSet(viewSheetSetInfo.ViewSheetSet);
            var viewSheetSetIndex = viewSheetSetEntity.IndexOrDefault();

            foreach (var viewSheet in viewSheetSetInfo.ViewSheets)
            {
                var (viewSheetEntity, _) = StoreViewSheet(viewSheet);
                var linkEntity = new ViewSheetInViewSheetSet
                {
                    _ViewSheet = { Index = viewSheetEntity.IndexOrDefault() },
                    _ViewSheetSet = { Index = viewSheetSetIndex }
                };

                GetOrStoreEntity(linkEntity, c => c.GetStorageKey(), c => c);
            }

            foreach (var view in viewSheetSetInfo.Views)
            {
                var (viewEntity, _) = StoreView(view);
                var relation = new ViewInViewSheetSet
                {
                    _View = { Index = viewEntity.IndexOrDefault() },
                    _ViewSheetSet = { Index = viewSheetSetIndex }
                };

                GetOrStoreEntity(relation, c => c.GetStorageKey(), c => c);
            }

            foreach (var (viewSheetId, viewIds) in viewSheetSetInfo.ViewSheetIdToViewIds)
            {
                // Ids are matched back to the ViewSheets and Views lists by id value, and ids with
                // no match there are skipped.
                var viewSheet = viewSheetSetInfo.ViewSheets.FirstOrDefault(v => v.Id.GetValue() == viewSheetId);
                if (viewSheet == null)
                    continue;

                var viewSheetEntity = StoreViewSheet(viewSheet).Entity;
                var viewSheetIndex = viewSheetEntity.IndexOrDefault();
                foreach (var viewId in viewIds)
                {
                    var view = viewSheetSetInfo.Views.FirstOrDefault(v => v.Id.GetValue() == viewId);
                    if (view == null) continue;

                    var viewEntity = StoreView(view).Entity;
                    var viewIndex = viewEntity.IndexOrDefault();

                    var inEntity = new ViewInViewSheet()
                    {
                        _View = { Index = viewIndex },
                        _ViewSheet = { Index = viewSheetIndex }
                    };
                    GetOrStoreEntity(inEntity, c => c.GetStorageKey(), c => c);
                }
            }
        }

        internal IEnumerable<(string bufferName, string filePath)> CopyTextureAssetsToDirectory(string texturesFolder) 
            => _textureAssetInfoResolver.CopyTextureAssetsToDirectory(texturesFolder);
        
        internal GetOrAddResult<ElementInSystem> StoreElementInSystem(Oblera.Format.ObjectModel.Element elementEntity,
            Oblera.Format.ObjectModel.System systemEntity, ElementInSystemRole roles)
        {
            // The roles flags are stored as an int, and the element, system and roles are
            // deduplicated together by storage key.
            var entity = new ElementInSystem
            {
                _Element = { Index = elementEntity.IndexOrDefault() }, _System = { Index = systemEntity.IndexOrDefault() },
                Roles = (int)roles
            };

            return GetOrStoreEntity(entity, c => c.GetStorageKey(), c => c);
        }

        internal IEnumerable<GetOrAddResult<ElementInSystem>> StoreElementInHostSystem(Element element, Oblera.Format.ObjectModel.Element elementEntity)
        {
            // Returns no links when StoreSystems is not true.
            if (_exportOptions.StoreSystems.GetValueOrDefault() == false)
                return Array.Empty<GetOrAddResult<ElementInSystem>>();

            SystemType systemType = SystemType.Unknown;
            IReadOnlyCollection<Element> hostElements = null;
            switch (element)
            {
                case Autodesk.Revit.DB.Architecture.Railing railing:
                    hostElements = new[] { element.Document.GetElement(railing.HostId) };
                    systemType = SystemType.StairsRailingHost;
                    break;
                case StairsLanding stairsLanding:
                    hostElements = new[] { stairsLanding.GetStairs() };
                    systemType = SystemType.StairsRailingHost;
                    break;
                case StairsRun stairsRun:
                    hostElements = new[] { stairsRun.GetStairs() };
                    systemType = SystemType.StairsRailingHost;
                    break;
                case WallSweep wallSweep:
                    // A wall sweep can have several hosts, each of which becomes its own system
                    // link.
                    hostElements = wallSweep.GetHostIds().Select(id => element.Document.GetElement(id)).ToArray();
                    systemType = SystemType.WallSweepHost;
                    break;
                case Wall wall:
                    // A wall points at its stacked wall owner; a lookup that finds no element
                    // gives null and is dropped below.
                    hostElements = new[] { element.Document.GetElement(wall.StackedWallOwnerId) };
                    systemType = SystemType.StackedWallHost;
                    break;
                // A family instance counts only when its host is a curtain wall, a curtain system
                // or a footprint roof that has curtain grids; any other host leaves hostElements
                // null.
                case FamilyInstance familyInstance:
                    var curtainGridHost = familyInstance.Host;
                    switch (curtainGridHost)
                    {
                        case Wall curtainWallParentHost when curtainWallParentHost.CurtainGrid != null:
                            hostElements = new[] { curtainWallParentHost };
                            systemType = SystemType.CurtainWallHost;
                            break;
                        case CurtainSystem curtainSystemParentHost when curtainSystemParentHost.CurtainGrids != null:
                            hostElements = new[] { curtainSystemParentHost };
                            systemType = SystemType.CurtainSystemHost;
                            break;
                        case FootPrintRoof footPrintRoofParentHostWithCurtainGrids when footPrintRoofParentHostWithCurtainGrids.CurtainGrids != null:
                            hostElements = new[] { footPrintRoofParentHostWithCurtainGrids };
                            systemType = SystemType.CurtainSystemHost;
                            break;
                    }
                    break;
            }

            // Null hosts are removed; when none remain, no link is made.
            hostElements = hostElements?.Where(h => h != null).ToArray();
            if (hostElements == null || hostElements.Count == 0)
            {
                return Array.Empty<GetOrAddResult<ElementInSystem>>();
            }

            var results = new List<GetOrAddResult<ElementInSystem>>();

            // attempt to create a relationship for each system
            foreach (var hostElement in hostElements)
            {
                // The host element itself becomes a System entity keyed by its URN; SystemType is
                // set only when it is first created, so a host reached first with one type keeps
                // that type.
                var (systemEntity, systemAdded) = StoreDerivedElement(hostElement, e => new Oblera.Format.ObjectModel.System { SystemType = (int)systemType });
                var result = StoreElementInSystem(elementEntity, systemEntity, ElementInSystemRole.None);
                results.Add(result);
            }

            return results;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.System> StoreSyntheticUnassignedSystem(
            SystemType systemType, int bimDocumentIndex)
        {
            // Keyed by the enum name, such as "UnassignedPiping", so there is one such system per
            // type across all documents, and its synthetic element uses the document index of the
            // first caller.
            var storageKey = $"{systemType:G}";
            var result = GetOrStoreEntity(
                new Oblera.Format.ObjectModel.System { SystemType = (int)systemType }, _ => storageKey, s => s);

            var (systemEntity, systemAdded) = result;

            if (systemAdded)
            {
                var (element, _) =
                    StoreSyntheticElement(RevitUtil.GetSystemUrn(storageKey), storageKey, "Unassigned System", "Unassigned System", bimDocumentIndex);
                systemEntity._Element.Index = element.IndexOrDefault();
            }

            return result;
        }

        internal GetOrAddResult<ElementInSystem> StoreUnassignedElementInSystem(
            Autodesk.Revit.DB.Connector unusedConnector,
            Oblera.Format.ObjectModel.Element elementEntity)
        {
            // When AllRefs is null, AllRefs?.IsEmpty is null and null == false is false, so the
            // connector is treated as unconnected; only a non-empty reference set returns Empty.
            if (unusedConnector.AllRefs?.IsEmpty == false)
            {
                return GetOrAddResult<ElementInSystem>.Empty;
            }

            var domain = unusedConnector.Domain;
            var systemType = SystemType.Unknown;
            // Domains other than electrical, piping and HVAC fall to SystemType.Unknown.
            switch (domain)
            {
                case Domain.DomainElectrical:
                    systemType = SystemType.UnassignedElectrical;
                    break;
                case Domain.DomainPiping:
                    systemType = SystemType.UnassignedPiping;
                    break;
                case Domain.DomainHvac:
                    systemType = SystemType.UnassignedHvac;
                    break;
            }

            var (systemEntity, systemAdded) = StoreSyntheticUnassignedSystem(systemType, elementEntity._BimDocument.Index);
            return StoreElementInSystem(elementEntity, systemEntity, ElementInSystemRole.None);
        }

        internal IEnumerable<GetOrAddResult<ElementInSystem>> StoreFamilyInstanceInUnassignedSystem(
            Autodesk.Revit.DB.FamilyInstance familyInstance, Oblera.Format.ObjectModel.Element elementEntity)
        {
            // Returns no links when systems are off, or when the instance has no MEP model,
            // connector manager or unused connectors.
            if (_exportOptions.StoreSystems.GetValueOrDefault() == false)
                return Array.Empty<GetOrAddResult<ElementInSystem>>();

            var mepModel = familyInstance.MEPModel;
            if (mepModel == null)
                return Array.Empty<GetOrAddResult<ElementInSystem>>();

           var connectorManager = mepModel.ConnectorManager;
            if (connectorManager == null)
                return Array.Empty<GetOrAddResult<ElementInSystem>>();

            var unusedConnectors = connectorManager.UnusedConnectors;
            if (unusedConnectors == null || unusedConnectors.IsEmpty)
                return Array.Empty<GetOrAddResult<ElementInSystem>>();

            var elementInSystemResults = new List<GetOrAddResult<ElementInSystem>>();
            foreach (Autodesk.Revit.DB.Connector unusedConnector in unusedConnectors)
            {
                elementInSystemResults.Add(
                    StoreUnassignedElementInSystem(unusedConnector, elementEntity));
            }
            
            return elementInSystemResults;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.System> StoreMEPSystem(MEPSystem system)
        {
            if (_exportOptions.StoreSystems.GetValueOrDefault() == false)
                return GetOrAddResult<Oblera.Format.ObjectModel.System>.Empty;

            var systemEntityWithAdded = StoreDerivedElement(system, s => s.ToSystemEntity());
            // A null entity, or a system stored before, returns at once, so members are collected
            // only once per system.
            if (systemEntityWithAdded.Entity == null || systemEntityWithAdded.Added == false)
                return systemEntityWithAdded;

            var systemEntity = systemEntityWithAdded.Entity;

            if (system.Document.GetElement(system.GetTypeId()) is ElementType systemType)
            {
                systemEntity._FamilyType.Index = StoreSystemFamilyType(systemType).Entity.IndexOrDefault();
            }

            // Collects each member once, keyed by element id value, with the roles it plays in the
            // system.
            var roleElement = RevitUtil.CreateElementIdMap<(Element element, ElementInSystemRole role)>();

            // Base equipment and the element list are read through TryGetValue, so a throwing
            // getter logs a warning and gives null.
            var baseEquipment = Oblera.Util.Util.TryGetValue(() => system.BaseEquipment,
                defaultValue: null, onError: Log.Warning);

            if (baseEquipment != null)
            {
                roleElement[baseEquipment.Id.GetValue()] = (baseEquipment, ElementInSystemRole.Equipment);
            }

            var elements = Oblera.Util.Util.TryGetValue(() => system.Elements, defaultValue: null, onError: Log.Warning);
            if (elements != null)
            {
                foreach (Element e in elements)
                {
                    // An element that is both base equipment and a listed element gets both flags,
                    // Equipment | Element.
                    if (roleElement.TryGetValue(e.Id.GetValue(), out var existingValue))
                    {
                        var (existingElement, existingRole) = existingValue;
                        roleElement[e.Id.GetValue()] = (existingElement, existingRole | ElementInSystemRole.Element);
                    }
                    else
                    {
                        roleElement[e.Id.GetValue()] = (e, ElementInSystemRole.Element);
                    }
                }
            }

            // Only mechanical and piping systems have a network; its elements are added with no
            // role and only when not already collected.
            var networkElements = (system as MechanicalSystem)?.DuctNetwork ??
                                  (system as PipingSystem)?.PipingNetwork;
            if (networkElements != null)
            {
                foreach (Element e in networkElements)
                {
                    roleElement.TryAdd(e.Id.GetValue(), (e, ElementInSystemRole.None));
                }
            }

            foreach (var (element, role) in roleElement.Values)
            {
                // StoreElement stores each member in full, including its own host systems and
                // materials when newly added.
                var (elementEntity, elementAdded) = StoreElement(element);
                if (elementEntity == null) continue;
                StoreElementInSystem(elementEntity, systemEntity, role);
            }

            return systemEntityWithAdded;
        }
        #endregion

        #region Warnings
        internal List<ElementInWarning> GetElementInWarningCandidateList(Document document, FailureMessage failureMessage)
        {
            var list = new List<ElementInWarning>();

            // Only failing elements already stored become candidates; ids that resolve to nothing
            // are skipped.
            var elementIds = failureMessage.GetFailingElements();
            foreach (var elementId in elementIds)
            {
                var element = document.GetElement(elementId);
                if (element == null || !TryGetStoredElement(element, out var elementEntity))
                {
                    continue;
                }
                var entity = new ElementInWarning();
                entity._Element.Index = elementEntity.Index;
                list.Add(entity);
            }

            return list;
        }

        internal void StoreFailureMessage(Document document, FailureMessage failureMessage, BimDocument bimDocumentEntity)
        {
            // A warning with no stored failing element is not stored, so warnings are kept only
            // for elements stored before this call.
            var elementInWarningList = GetElementInWarningCandidateList(document, failureMessage);
            if (elementInWarningList.Count == 0)
            {
                return;
            }

            // Each message adds a new Warning entity; its element links are deduplicated by
            // storage key.
            var entity = StoreEntity(failureMessage.ToWarningEntity());
            entity._BimDocument.Index = bimDocumentEntity.Index;

            foreach (var elementInWarning in elementInWarningList)
            {
                elementInWarning._Warning.Index = entity.Index;
                GetOrStoreEntity(elementInWarning, c => c.GetStorageKey(), c => c);
            }
        }

        internal void StoreBimDocumentWarnings(Document document)
        {
            var documentUrn = document.GetUrn();
            // Documents without a stored BimDocument get no warnings.
            if (!Store.ObjectModelBuilder.TryGet<BimDocument>(documentUrn, out var bimDocumentEntity))
            {
                return;
            }

            // Collect warnings from the active document
            var warnings = document.GetWarnings();
            foreach (var warning in warnings)
            {
                StoreFailureMessage(document, warning, bimDocumentEntity);
            }
        }

        #endregion

        internal GetOrAddResult<MaterialInElement> StoreMaterialInElement(Autodesk.Revit.DB.Material material, Element element,
            Oblera.Format.ObjectModel.Element elementEntity, bool isPaint)
        {
            // A null material, or one that gives no entity, returns Empty.
            var (materialEntity, _) = StoreMaterial(material);
            if (materialEntity == null)
                return GetOrAddResult<MaterialInElement>.Empty;

            var entity = new MaterialInElement
            {
                _Material = { Index = materialEntity.IndexOrDefault() },
                _Element = { Index = elementEntity.IndexOrDefault() },
                IsPaint = isPaint
            };

            // Area and volume are computed only when the link is new; paint has no volume, so it
            // is stored as 0.
            var result = GetOrStoreEntity(entity, c => c.GetStorageKey(), c => c);
            if (result.Added)
            {
                var materialId = material.Id;
                result.Entity.Area = element.GetMaterialArea(materialId, isPaint);
                result.Entity.Volume = isPaint ? 0 : element.GetMaterialVolume(materialId);
            }

            return result;
        }

        internal IEnumerable<GetOrAddResult<MaterialInElement>> StoreMaterialsInElement(Element element, Oblera.Format.ObjectModel.Element elementEntity)
        {
            if (_exportOptions.StoreMaterialUsage.GetValueOrDefault() == false || element == null || elementEntity == null)
            {
                return Array.Empty<GetOrAddResult<MaterialInElement>>();
            }

            var document = element.Document;
            var results = new List<GetOrAddResult<MaterialInElement>>();
            // Painted materials are collected first, then non-painted ones; invalid ids and ids
            // that are not Materials are skipped.
            var isPaintValues = new[] { true, false };
            foreach (var isPaint in isPaintValues)
            {
                var materialIds = element.GetMaterialIds(isPaint);
                foreach (var materialId in materialIds)
                {
                    if (materialId == ElementId.InvalidElementId) continue;
                    if (document.GetElement(materialId) is not Autodesk.Revit.DB.Material material) continue;
                    results.Add(StoreMaterialInElement(material, element, elementEntity, isPaint));
                }
            }
            return results;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Grid> StoreGrid(RevitGrid grid)
        {
            // Grid and its Element are stored once; the family type is linked only then and only
            // for a GridType.
            var intermediateResult = StoreDerivedElement(grid, RevitObjectModelConverter.ToGridEntity);
            if (!intermediateResult.Added)
                return intermediateResult;

            var entity = intermediateResult.Entity;

            if (!(grid.Document.GetElement(grid.GetTypeId()) is GridType gridType))
                return intermediateResult;

            entity._FamilyType.Index = StoreSystemFamilyType(gridType).Entity.IndexOrDefault();

            return intermediateResult;
        }

        internal GetOrAddResult<Oblera.Format.ObjectModel.Schedule> StoreSchedule(Autodesk.Revit.DB.ViewSchedule viewSchedule)
        {
            // An existing schedule is returned before the table is read again.
            var scheduleEntity = GetEntityWithElement<Autodesk.Revit.DB.ViewSchedule, Oblera.Format.ObjectModel.Schedule>(viewSchedule);
            if (scheduleEntity != null)
                return new GetOrAddResult<Oblera.Format.ObjectModel.Schedule>(scheduleEntity, false);

            // Failing table or body access logs a warning and returns Empty without storing the
            // schedule.
            var tableData = Oblera.Util.Util.TryGetValue(() => viewSchedule.GetTableData());
            if (tableData == null)
            {
                Log.Warning($"Revit Exception occurred when attempting to access table data for ViewSchedule {viewSchedule.Title}");
                return GetOrAddResult<Oblera.Format.ObjectModel.Schedule>.Empty;
            }

            var bodyData = Oblera.Util.Util.TryGetValue(() => tableData.GetSectionData(SectionType.Body));
            if (bodyData == null)
            {
                Log.Warning($"Revit Exception occurred when attempting to access the body section data for ViewSchedule {viewSchedule.Title}");
                return GetOrAddResult<Oblera.Format.ObjectModel.Schedule>.Empty;
            }

            var result = StoreDerivedElement(viewSchedule, RevitObjectModelConverter.ToSchedule);
            if (!result.Added)
                return result;

            var firstColumn = bodyData.FirstColumnNumber;
            var lastColumn = bodyData.LastColumnNumber;

            // The first body row is the header. For example, FirstRowNumber 0 and LastRowNumber 3
            // give column names from row 0 and cells from rows 1 to 3, stored with RowIndex 0 to
            // 2.
            var row0 = bodyData.FirstRowNumber;
            var first = row0 + 1;  // not the header
            var last = bodyData.LastRowNumber;

            var scheduleColumnIndex = 0;
            for (var c = firstColumn; c <= lastColumn; c++)
            {
                // A cell whose text cannot be read gets a fixed fallback text instead of stopping
                // the export.
                var columnName = Oblera.Util.Util.TryGetValue(() => viewSchedule.GetCellText(SectionType.Body, row0, c), "_Revit_Exception_");

                var scheduleColumn = StoreEntity(new ScheduleColumn
                {
                    Name = columnName,
                    ColumnIndex = scheduleColumnIndex++,
                    _Schedule = { Index = result.Entity.IndexOrDefault() }
                });

                // RowIndex and ColumnIndex start at 0 regardless of the table's own row and column
                // numbers.
                var scheduleCellIndex = 0;
                for (var r = first; r <= last; r++)
                {
                    var value = Oblera.Util.Util.TryGetValue(() => viewSchedule.GetCellText(SectionType.Body, r, c), "_Revit_Exception_");

                    StoreEntity(new ScheduleCell
                    {
                        Value = value,
                        RowIndex = scheduleCellIndex++,
                        _ScheduleColumn = { Index = scheduleColumn.IndexOrDefault() }
                    });
                }
            }

            return result;
        }
    }
}
