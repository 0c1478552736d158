/*
 * Loads an OBLERA scene, optionally rescaling it, and builds Max nodes from its mesh-bearing
 * nodes. CreateMaxScene filters the source nodes, picks a combine mode, then applies modifiers to
 * the mesh nodes it gets back. CombineNone makes one Max node per source node under a helper named
 * after the file. CombineAll and CombineByGroup both go through CombineByGroup. It caches
 * world-space bounds and builds key selectors that start with the root label. CreateINodeTree then
 * recurses into a tree of helper nodes and collects the leaf groups, and a merge delegate turns
 * each leaf group into mesh nodes, either by material or as one merged mesh. Long loops report
 * progress through throttled callbacks that also check for cancellation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Max.MaxPlus;
using MtlOps = Autodesk.Max.MaxPlus.Mtl;
using Point3 = Autodesk.Max.MaxPlus.Point3;
using Oblera.Format.ObjectModel;
using Oblera.Format.Geometry;
using Oblera.G3d;
using Oblera.Math3d;
using Oblera.Max.BridgeUI;
using Oblera.Util;
using Oblera.Util.Logging;

namespace Oblera.Max.Bridge
{
    public static class MaxObleraLoader
    {

        /// <summary>
        /// Sentinel key returned by the Material grouping selector. The merge delegate compares a
        /// leaf group's label with it to choose MergeByMaterial instead of a single merged mesh.
        /// </summary>
        private const string MergeByMaterialKey = "::merge_by_material::";
        /// <summary>
        /// Key used by the grouping switch for any GroupingType it does not list.
        /// </summary>
        private const string Generic = "Generic";
        /// <summary>
        /// Key used by the grouping selectors when the node or its property is null.
        /// </summary>
        private const string Unknown = "Unknown";

        /// <summary>
        /// Builds the callback used by every loop here. It does work only when the index is a
        /// multiple of reportPeriod, so a nonzero reportPeriod is required because the modulo would
        /// otherwise throw. Cancellation is checked only on those indices, so cancelling can take
        /// up to reportPeriod iterations to take effect.
        /// </summary>
        public static Action<int> CreateProgressOrCancelAction(
            string progressPhaseName,
            int maxProgress,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default,
            int reportPeriod = 10)
        {
            return i =>
            {
                if (i % reportPeriod != 0)
                {
                    return;
                }

                token.ThrowIfCancellationRequested();

                var maxPercent = BridgeUI.Constants.ProgressBarMaxValue;

                // The percent is scaled to the progress bar's maximum and clamped to it. For
                // example, with maxProgress 50 and i 20 it reports 40% of ProgressBarMaxValue.
                progress?.Report((
                    current: progressPhaseName,
                    percent: Math.Min(
                        maxPercent,
                        maxPercent * (i / (double)maxProgress))));
            };
        }

        /// <summary>
        /// Collects transformed meshes for the given nodes.
        /// </summary>
        private static List<IMesh> CollectTransformedMeshes(
            this IReadOnlyList<ObleraSceneNode> nodes,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default)
        {
            var numNodes = nodes.Count;

            var onProgress = CreateProgressOrCancelAction(
                "Transforming Meshes",
                numNodes,
                progress,
                token);

            // Only nodes whose GetMesh is non-null contribute, and only those indices reach
            // onProgress, so reports whose index falls on a meshless node are skipped.
            var meshes = new List<IMesh>();
            for (var index = 0; index < numNodes; index++)
            {
                var node = nodes[index];

                if (node.GetMesh() != null)
                {
                    meshes.Add(node.TransformedMesh());
                    onProgress(index);
                }
            }
            return meshes;
        }

        /// <summary>
        /// Returns the OBLERA file name, or a default label if there is none.
        /// </summary>
        private static string GetRootLabel(this ObleraScene scene)
            => Path.GetFileName(scene.FileName) ?? "oblera";

        /// <summary>
        /// Returns a lookup of the world-space axis-aligned bounding box of each node.
        /// </summary>
        private static IReadOnlyDictionary<ObleraSceneNode, AABox> CreateWorldSpaceAABoxLookup(
            this IEnumerable<ObleraSceneNode> nodes)
        {
            // The bounds are computed once and in parallel, so every level of the grouping tree
            // can reuse them instead of re-transforming meshes. ToDictionary throws if the same
            // node appears twice.
            return nodes
                .AsParallel()
                .ToDictionary(n => n, n => n.TransformedMesh().BoundingBox());
        }

        /// <summary>
        /// Returns the union of the cached bounds of the given nodes. Aggregate without a seed
        /// throws on an empty sequence, but GroupBy never yields an empty group, so callers in
        /// CreateINodeTree always pass at least one node.
        /// </summary>
        private static AABox GetWorldSpaceAABox(
            this IEnumerable<ObleraSceneNode> nodes,
            IReadOnlyDictionary<ObleraSceneNode, AABox> nodeToAABox)
        {
            return nodes
                .AsParallel()
                .Select(n => nodeToAABox[n])
                .Aggregate((acc, cur) => cur.Merge(acc));
        }

        /// <summary>
        /// Merges no nodes together.
        /// </summary>
        private static IReadOnlyList<INode> CombineNone(
            this IReadOnlyList<ObleraSceneNode> nodes,
            string rootLabel,
            MaxMaterialConverter maxMaterialConverter,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default)
        {
            // Shared across every CreateMaxNode call in the loop, so the converter can see meshes
            // it has already turned into Max nodes.
            var baseMeshToMaxMesh = new Dictionary<IMesh, INode>();

            var numNodes = nodes.Count;

            var onProgress = CreateProgressOrCancelAction(
                "Creating Nodes",
                numNodes,
                progress,
                token,
                100);

            // Every created node gets this helper, named after the file, as its parent.
            var helperNode = MaxHelpers.CreateHelperNode(rootLabel);

            var results = new List<INode>();
            for (var index = 0; index < numNodes; index++)
            {
                var node = nodes[index];

                var mesh = node.GetMesh();

                // Nodes with no faces are skipped and do not report progress.
                if (mesh != null && mesh.NumFaces != 0)
                {
                    var (meshNode, isInstance) = MaxNodeConverter.CreateMaxNode(
                        node,
                        maxMaterialConverter,
                        helperNode,
                        baseMeshToMaxMesh);

                    // Nodes flagged as instances are left out of the results, so AddModifiers is
                    // applied only to the non-instance nodes.
                    if (meshNode != null && !isInstance)
                    {
                        results.Add(meshNode);
                    }

                    onProgress(index);
                }
            }
            return results;
        }

        /// <summary>
        /// Merges all the given nodes together.
        /// </summary>
        private static INode Merge(
            this IReadOnlyList<ObleraSceneNode> nodes,
            string name,
            MaxMaterialConverter maxMaterialConverter,
            INode parent = null,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default)
        {
            var meshes = nodes.CollectTransformedMeshes(progress, token);
            var totalFaces = meshes.Sum(m => m.NumFaces);

            // Either condition means there is no geometry to build, so no node is created.
            if (meshes.Count == 0 || totalFaces == 0)
            {
                return null;
            }

            // Recentring keeps world positions unchanged. If CenterBottom is (2,3,0), every vertex
            // shifts by (-2,-3,0) and the node is placed at (2,3,0).
            var localRecenterOffset = meshes
                .AsParallel()
                .Select(m => m.BoundingBox())
                .Aggregate((acc, cur) => cur.Merge(acc))
                .CenterBottom;

            meshes = meshes
                .AsParallel()
                .Select(m => m.Translate(-localRecenterOffset))
                .ToList();

            // Export combined mesh to target application
            var triObject = MaxHelpers.Validate(MaxHelpers.CreateTriObject());
            // The returned lookup records the material ids written into the mesh, and
            // GetMaxMaterial uses it to build the node's material.
            var mtlBaseIdLookup = MaxMeshConverter.CopyToMaxMesh(
                meshes,
                triObject.GetMesh(),
                progress,
                token);
            var newNode = MaxHelpers.CreateNode(triObject);
            newNode.Position = localRecenterOffset.ToPoint3();
            newNode.SetName(name);
            var newMaterial = maxMaterialConverter.GetMaxMaterial(mtlBaseIdLookup);
            newNode.SetMaterial(newMaterial);
            if (parent != null)
            {
                newNode.SetParent(parent);
            }
            return newNode;
        }

        /// <summary>
        /// Merges nodes by material.
        /// </summary>
        private static IReadOnlyList<INode> MergeByMaterial(
            this IReadOnlyList<ObleraSceneNode> nodes,
            MaxMaterialConverter maxMaterialConverter,
            INode parent = null,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default)
        {
            var numNodes = nodes.Count;

            var onProgress = CreateProgressOrCancelAction(
                "Grouping Meshes by Material",
                numNodes,
                progress,
                token);

            // Each material id maps to the list of its transformed pieces from every node, so one
            // id yields exactly one output node.
            var dict = new DictionaryOfLists<int, IMesh>();

            for (var index = 0; index < numNodes; index++)
            {
                var node = nodes[index];

                var mesh = node.GetMesh();

                if (mesh != null)
                {
                    foreach (var (id, split) in mesh.SplitByMaterial())
                    {
                        dict.Add(id, split.Transform(node.Transform));
                    }
                    onProgress(index);
                }
            }

            var finalList = dict.ToList();
            var numElements = finalList.Count;

            onProgress = CreateProgressOrCancelAction(
                "Creating Nodes",
                numElements,
                progress,
                token);

            var results = new List<INode>();

            for (var i = 0; i < numElements; i++)
            {
                var pair = finalList[i];

                var newNode = MaxNodeConverter.CreateMaxNode(
                    pair.Value.Merge(),
                    maxMaterialConverter,
                    true);

                // The node name comes from the material that CreateMaxNode assigned, so the name
                // depends on that material being set.
                newNode.SetName(newNode.GetMaterial().GetName().Contents());

                if (parent != null)
                {
                    newNode.SetParent(parent);
                }

                results.Add(newNode);

                onProgress(i);
            }

            return results;
        }

        /// <summary>
        /// Builds one key function per tree level. The first always returns rootLabel, so the top
        /// level is a single group named after the file, and each grouping entry adds one level
        /// below it. For example, [Category, Material] gives root → one helper per category → a
        /// leaf group keyed by the material sentinel that goes to MergeByMaterial.
        /// </summary>
        private  static IReadOnlyList<Func<ObleraSceneNode, string>> GetKeySelectors(
            this IReadOnlyList<GroupingType> grouping,
            string rootLabel)
        {
            return new List<Func<ObleraSceneNode, string>>{n => rootLabel}
                .Concat(grouping.Select<GroupingType, Func<ObleraSceneNode, string>>(groupingType => {
                        switch (groupingType)
                        {
                            case GroupingType.Discipline:           return n => n?.DisciplineName    ?? Unknown;
                            // Only the file-name part of the document path is used as the key.
                            case GroupingType.BimDocument:          return n => Path.GetFileName(n?.BimDocumentPathName ?? Unknown);
                            case GroupingType.Workset:              return n => n?.WorksetName       ?? Unknown;
                            case GroupingType.Category:             return n => n?.CategoryName      ?? Unknown;
                            case GroupingType.Family:               return n => n?.FamilyName        ?? Unknown;
                            case GroupingType.Type:                 return n => n?.FamilyTypeName    ?? Unknown;
                            // Produces keys such as "Wall:42", using Unknown for a missing name or
                            // node.
                            case GroupingType.Element:              return n => string
                                .Join(":", new[] { n?.ElementName ?? Unknown, n?.ElementId.ToString() ?? Unknown }
                                .Where(item => (item != null)));
                            // A constant key puts every node at this level into one group, which
                            // the merge delegate then recognises.
                            case GroupingType.Material:             return n => MergeByMaterialKey;
                            default:                                  return n => Generic;
                        }
                    }
                ))
                .ToList();
        }

        /// <summary>
        /// A leaf of the grouping tree: the helper node the merged meshes are parented to, plus the
        /// final-level groups whose keys become the mesh node names.
        /// </summary>
        private readonly struct MergeGroup
        {
            public readonly INode Parent;
            /// <summary>
            /// This is a deferred GroupBy result, so each later enumeration (Count, First, foreach)
            /// re-runs the key selectors.
            /// </summary>
            public readonly IEnumerable<IGrouping<string, ObleraSceneNode>> Groups;

            public MergeGroup(INode parent, IEnumerable<IGrouping<string, ObleraSceneNode>> groups)
            {
                Parent = parent;
                Groups = groups;
            }
        }

        /// <summary>
        /// Gives Merge and MergeByMaterial one shape, so callers always receive a list, possibly
        /// empty.
        /// </summary>
        private delegate IReadOnlyList<INode> MergeDelegate(
            string label,
            IReadOnlyList<ObleraSceneNode> nodes,
            MaxMaterialConverter maxMaterialConverter,
            INode parent = null,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default);

        private static MergeDelegate CreateMergeFunction()
        {
            return (label, nodes, maxMaterialConverter, parent, progress, token) =>
            {
                // Only a label equal to the material sentinel is routed to MergeByMaterial, and in
                // that case the label is not used as a name.
                if (label == MergeByMaterialKey)
                {
                    return MergeByMaterial(
                        nodes,
                        maxMaterialConverter,
                        parent,
                        progress,
                        token);
                }
                var newNode = Merge(
                    nodes,
                    label,
                    maxMaterialConverter,
                    parent,
                    progress,
                    token);

                return newNode == null ? new List<INode>() : new List<INode> { newNode };
            };
        }

        /// <summary>
        /// Creates a tree hierarchy of INodes based on the GroupingType
        /// property names.
        /// </summary>
        private static void CreateINodeTree(
            this IEnumerable<ObleraSceneNode> nodes,
            IReadOnlyList<Func<ObleraSceneNode, string>> keySelectors,
            List<MergeGroup> outMergeGroups,
            IReadOnlyDictionary<ObleraSceneNode, AABox> nodeToAABox,
            INode parent = null,
            CancellationToken token = default)
        {
            // CombineByGroup always passes at least the root-label selector, so this guards only
            // against other callers.
            if (keySelectors.Count == 0)
            {
                throw new ArgumentException(
                    "Key selectors must not be empty.");
            }

            var groups = nodes.GroupBy(keySelectors.First());

            // If the next key selector is only the mesh itself, then we have
            // reached the leaf of the tree and are left with the final groups
            // of nodes for merging.
            if (keySelectors.Count == 1)
            {
                outMergeGroups.Add(new MergeGroup(parent, groups));
                return;
            }

            foreach (var group in groups)
            {
                token.ThrowIfCancellationRequested();

                // The helper is named after the group key and placed at the bottom centre of its
                // members' combined world bounds.
                var node = MaxHelpers.CreateHelperNode(group.Key);
                node.Position = group
                    .GetWorldSpaceAABox(nodeToAABox).CenterBottom.ToPoint3();

                if (parent != null)
                {
                    node.SetParent(parent);
                }

                // Skip(1) drops the selector just used, so each recursion is one level deeper and
                // ends when a single selector is left.
                CreateINodeTree(
                    group,
                    keySelectors.Skip(1).ToList(),
                    outMergeGroups,
                    nodeToAABox,
                    node,
                    token);
            }
        }

        /// <summary>
        /// Merges nodes of the OBLERA and iteratively highest grouping, first.
        /// This results in a tree of objects with meshes as the leaves.
        /// </summary>
        private static IReadOnlyList<INode> CombineByGroup(
            this IReadOnlyList<ObleraSceneNode> nodes,
            string rootLabel,
            MaxMaterialConverter maxMaterialConverter,
            IReadOnlyList<GroupingType> grouping,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default)
        {
            progress?.Report(("Computing Bounds", -1));
            var nodeToAABox = CreateWorldSpaceAABoxLookup(nodes);

            progress?.Report(("Creating Groups", -1));
            var groups = new List<MergeGroup>();

            var keySelectors = GetKeySelectors(grouping, rootLabel);

            CreateINodeTree(
                nodes,
                keySelectors,
                groups,
                nodeToAABox,
                token: token);

            var merge = CreateMergeFunction();

            var results = new List<INode>();

            // A single leaf group, as in CombineAll where only the root selector exists, gets the
            // full progress reporter. Because no helper level was created, its parent is null, and
            // the one merged node is named after the file.
            if (groups.Count == 1 &&
                groups.First().Groups.Count() == 1)
            {
                var group = groups.First();
                var item = group.Groups.First();
                var parent = group.Parent;

                var res = merge(
                    item.Key,
                    item.ToList(),
                    maxMaterialConverter,
                    parent,
                    progress,
                    token);

                results.AddRange(res);
            }
            else
            {
                // With several leaf groups, progress advances once per MergeGroup (report period
                // 1), and the inner merges receive no progress so that their phases do not
                // overwrite the outer count.
                var onProgress = CreateProgressOrCancelAction(
                    "Creating Meshes",
                    groups.Count,
                    progress,
                    token,
                    1);

                for (var index = 0; index < groups.Count; index++)
                {
                    var mergeGroup = groups[index];

                    foreach (var item in mergeGroup.Groups)
                    {
                        var res = merge(
                            item.Key,
                            item.ToList(),
                            maxMaterialConverter,
                            mergeGroup.Parent,
                            progress: null,
                            token);

                        results.AddRange(res);
                    }

                    onProgress(index);
                }
            }

            return results;
        }

        /// <summary>
        /// Loads the oblera file at the given path and scales all nodes/meshes.
        /// </summary>
        public static ObleraScene LoadScaledObleraScene(
            string filePath,
            float unitSystemScale,
            ILogger logger,
            IProgress<(string, double)> progress = null,
            CancellationToken token = default)
        {
            progress?.Report(("Loading OBLERA", -1));

            // Loader messages are sent to the logger, and the caller's progress receives only the
            // initial phase.
            var progressLogger = new Progress<(string, double)>(
                t => logger?.LogInformation(t.Item1));

            var obleraScene = ObleraScene.LoadOblera(
                filePath,
                progressLogger);

            // Scaling is skipped when the factor is effectively 1.
            if (!MathOps.AlmostEquals(unitSystemScale, 1))
            {
                var scaleMatrix = Matrix4x4.CreateScale(unitSystemScale);

                // Mesh vertices are scaled, while each node keeps its rotation and scale and only
                // its translation is scaled. For example, a scale of 0.5 moves a node at (100,0,0)
                // to (50,0,0) and halves its mesh, so the node's placed geometry is scaled by 0.5
                // overall.
                obleraScene.TransformSceneInPlace(
                    mesh => mesh.Transform(scaleMatrix),
                    node => new ObleraSceneNode(
                        node._Scene,
                        node.NodeIndex,
                        node.MeshIndex,
                        node.Transform.SetTranslation(
                            node.Transform.Translation.Transform(scaleMatrix))));
            }

            return obleraScene;
        }

        private static void AddModifiers(
            this IReadOnlyList<INode> meshNodes,
            IReadOnlyList<ModifierType> modifiers,
            float vertexWeldThreshold,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default)
        {
            // Each modifier type is added to every node before the next type is added, so the
            // modifiers are stacked in list order and progress restarts for each type.
            foreach (var modType in modifiers)
            {
                var numMeshNodes = meshNodes.Count;

                var onProgress = CreateProgressOrCancelAction(
                    $"Adding Modifier: {modType:G}",
                    numMeshNodes,
                    progress,
                    token);

                for (var index = 0; index < numMeshNodes; index++)
                {
                    var meshNode = meshNodes[index];

                    var modifier = MaxHelpers.AddModifier(meshNode, modType);
                    // Only the vertex weld modifier has its threshold parameter set here.
                    if (modType == ModifierType.VertexWeld)
                    {
                        modifier
                            .ParameterBlock
                            .GetParamByName("threshold")
                            .SetValue(MaxHelpers.CreateFloatFpValue(vertexWeldThreshold));
                    }
                    onProgress(index);
                }
            }
        }

        /// <summary>
        /// Creates objects in the scene from the given OBLERA scene.
        /// </summary>
        public static void CreateMaxScene(
            this ObleraScene obleraScene,
            bool loadRooms,
            CombineMode combineMode,
            IReadOnlyList<GroupingType> grouping,
            IReadOnlyList<ModifierType> modifiers,
            float vertexWeldThreshold,
            IProgress<(string current, double percent)> progress = null,
            CancellationToken token = default)
        {
            var materialConverter = new MaxMaterialConverter(obleraScene);

            var rootLabel = GetRootLabel(obleraScene);

            // Only nodes with a mesh are kept, and nodes hidden by default are dropped unless
            // loadRooms is set.
            var nodes = obleraScene
                .ObleraNodes
                .Where(n => n.HasMesh && (loadRooms || !n.HideByDefault))
                .ToArray();

            IReadOnlyList<INode> meshNodes = null;

            // A CombineMode value not listed here leaves meshNodes null, so no nodes are built and
            // no modifiers are added.
            switch (combineMode)
            {
                case CombineMode.CombineNone:

                    meshNodes = nodes.CombineNone(
                        rootLabel,
                        materialConverter,
                        progress,
                        token);

                    break;

                case CombineMode.CombineAll:

                    // An empty grouping leaves only the root selector, so all nodes merge into one
                    // node named after the file.
                    meshNodes = nodes.CombineByGroup(
                        rootLabel,
                        materialConverter,
                        new List<GroupingType>(),
                        progress,
                        token);

                    break;

                case CombineMode.CombineByGroup:

                    meshNodes = nodes.CombineByGroup(
                        rootLabel,
                        materialConverter,
                        grouping,
                        progress,
                        token);

                    break;
            }

            if (meshNodes != null)
            {
                meshNodes.AddModifiers(modifiers, vertexWeldThreshold, progress, token);
            }
        }
    }
}
