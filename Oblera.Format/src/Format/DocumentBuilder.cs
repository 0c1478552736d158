using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Oblera.Format.ObjectModel;
using Oblera.G3d;
using Oblera.Math3d;

namespace Oblera.Format
{
    /// <summary>
    /// The content of an .oblera file: header, entity tables, meshes, instances, shapes and
    /// assets. Write stores it, Read loads it back.
    /// <para>
    /// The file is a zip archive:
    /// header.json (format, format version, generator, version);
    /// entities/{EntityType}.json (one JSON array per entity table, rows in index order, relations as row indices);
    /// geometry/meshes.bin (little-endian int32 mesh count, then per mesh: int32 vertex count, 3 float32 per vertex,
    /// int32 index count, int32 indices (3 per face), int32 face count, int32 material index per face);
    /// geometry/instances.json, geometry/shapes.json (JSON arrays);
    /// assets/{BufferName} (the asset bytes).
    /// Lengths are in the exporter's units (Revit feet).
    /// </para>
    /// </summary>
    public class DocumentBuilder
    {
        public const string FormatName = "oblera";
        public const int FormatVersion = 1;
        public const string HeaderEntryName = "header.json";
        public const string EntitiesFolder = "entities/";
        public const string MeshesEntryName = "geometry/meshes.bin";
        public const string InstancesEntryName = "geometry/instances.json";
        public const string ShapesEntryName = "geometry/shapes.json";
        public const string AssetsFolder = "assets/";

        /// <summary>
        /// A triangle mesh: three indices per face and one material index (a Material row, or -1)
        /// per face.
        /// </summary>
        public class Mesh
        {
            public List<Vector3> Vertices { get; } = new List<Vector3>();
            public List<int> Indices { get; } = new List<int>();
            public List<int> FaceMaterials { get; } = new List<int>();

            public void AppendFace(int a, int b, int c, int materialIndex)
            {
                Indices.Add(a);
                Indices.Add(b);
                Indices.Add(c);
                FaceMaterials.Add(materialIndex);
            }

            /// <summary>
            /// Appends faces given as index triples, with one material per face.
            /// </summary>
            public void AppendFaces(int[] indices, int[] faceMaterials)
            {
                Indices.AddRange(indices);
                FaceMaterials.AddRange(faceMaterials);
            }

            public void AppendVertices(IEnumerable<Vector3> vertices)
                => Vertices.AddRange(vertices);
        }

        /// <summary>
        /// A placement of a mesh (or of no mesh, MeshIndex -1). Transform is the world transform.
        /// Instances are index-aligned with the Node table, which links each to its element.
        /// </summary>
        public class Instance
        {
            public Matrix4x4 Transform = Matrix4x4.Identity;
            public int MeshIndex = -1;
            public int ParentIndex = -1;
            public InstanceFlags InstanceFlags;
        }

        /// <summary>
        /// A polyline (for example a 2D view's line) with its color (RGBA, 0..1) and width.
        /// Shapes are index-aligned with the Shape table.
        /// </summary>
        public class Shape
        {
            public List<Vector3> Vertices = new List<Vector3>();
            public Vector4 Color;
            public float Width;
        }

        public string Generator { get; }
        public string Version { get; }
        public ObjectModelBuilder Entities { get; }
        public List<Mesh> Meshes { get; }
        public List<Instance> Instances { get; }
        public List<Shape> Shapes { get; }

        /// <summary>
        /// Asset bytes by buffer name (see AssetInfo.BufferName and Asset.BufferName).
        /// </summary>
        public IDictionary<string, byte[]> Assets { get; } = new Dictionary<string, byte[]>();

        public DocumentBuilder(
            string generator,
            string version,
            ObjectModelBuilder entities = null,
            List<Mesh> meshes = null,
            List<Instance> instances = null,
            List<Shape> shapes = null)
        {
            Generator = generator;
            Version = version;
            Entities = entities ?? new ObjectModelBuilder();
            Meshes = meshes ?? new List<Mesh>();
            Instances = instances ?? new List<Instance>();
            Shapes = shapes ?? new List<Shape>();
        }

        private sealed class Header
        {
            public string Format;
            public int FormatVersion;
            public string Generator;
            public string Version;
        }

        /// <summary>
        /// Writes the .oblera file, replacing any file at the path.
        /// </summary>
        public void Write(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                var serializer = EntityJson.CreateSerializer();

                WriteJson(zip, HeaderEntryName, serializer, new Header
                {
                    Format = FormatName, FormatVersion = FormatVersion, Generator = Generator, Version = Version
                });

                foreach (var type in Entities.EntityTypes)
                    WriteJson(zip, EntitiesFolder + type.Name + ".json", serializer, Entities.GetEntities(type));

                using (var writer = new BinaryWriter(zip.CreateEntry(MeshesEntryName).Open()))
                    WriteMeshes(writer, Meshes);

                WriteJson(zip, InstancesEntryName, serializer, Instances);
                WriteJson(zip, ShapesEntryName, serializer, Shapes);

                foreach (var pair in Assets)
                {
                    using (var assetStream = zip.CreateEntry(AssetsFolder + pair.Key).Open())
                        assetStream.Write(pair.Value, 0, pair.Value.Length);
                }
            }
        }

        /// <summary>
        /// Reads an .oblera file written by Write.
        /// </summary>
        public static DocumentBuilder Read(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                var serializer = EntityJson.CreateSerializer();

                var header = ReadJson<Header>(zip, HeaderEntryName, serializer)
                    ?? throw new InvalidDataException($"{filePath} has no {HeaderEntryName}.");
                if (header.Format != FormatName || header.FormatVersion > FormatVersion)
                    throw new InvalidDataException($"{filePath} is not an {FormatName} file of version {FormatVersion} or older.");

                var entities = new ObjectModelBuilder();
                foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(EntitiesFolder)))
                {
                    var typeName = Path.GetFileNameWithoutExtension(entry.FullName);
                    // Tables of entity types this build does not know are skipped.
                    if (!EntityTypesByName.Value.TryGetValue(typeName, out var type))
                        continue;
                    var rows = (IList)ReadJson(entry, typeof(List<>).MakeGenericType(type), serializer);
                    foreach (Entity row in rows)
                        entities.Add(row);
                }

                var meshes = new List<Mesh>();
                var meshesEntry = zip.GetEntry(MeshesEntryName);
                if (meshesEntry != null)
                {
                    using (var reader = new BinaryReader(meshesEntry.Open()))
                        meshes = ReadMeshes(reader);
                }

                var result = new DocumentBuilder(
                    header.Generator,
                    header.Version,
                    entities,
                    meshes,
                    ReadJson<List<Instance>>(zip, InstancesEntryName, serializer),
                    ReadJson<List<Shape>>(zip, ShapesEntryName, serializer));

                foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(AssetsFolder) && e.FullName.Length > AssetsFolder.Length))
                {
                    using (var assetStream = entry.Open())
                    using (var memory = new MemoryStream())
                    {
                        assetStream.CopyTo(memory);
                        result.Assets[entry.FullName.Substring(AssetsFolder.Length)] = memory.ToArray();
                    }
                }

                return result;
            }
        }

        private static readonly Lazy<Dictionary<string, Type>> EntityTypesByName = new Lazy<Dictionary<string, Type>>(() =>
            typeof(Entity).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(Entity).IsAssignableFrom(t) && t.Namespace == typeof(Entity).Namespace)
                .ToDictionary(t => t.Name));

        private static void WriteJson(ZipArchive zip, string entryName, JsonSerializer serializer, object value)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open(), new UTF8Encoding(false)))
                serializer.Serialize(writer, value);
        }

        private static T ReadJson<T>(ZipArchive zip, string entryName, JsonSerializer serializer) where T : class
        {
            var entry = zip.GetEntry(entryName);
            return entry == null ? null : (T)ReadJson(entry, typeof(T), serializer);
        }

        private static object ReadJson(ZipArchiveEntry entry, Type type, JsonSerializer serializer)
        {
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
            using (var jsonReader = new JsonTextReader(reader))
                return serializer.Deserialize(jsonReader, type);
        }

        private static void WriteMeshes(BinaryWriter writer, List<Mesh> meshes)
        {
            writer.Write(meshes.Count);
            foreach (var mesh in meshes)
            {
                writer.Write(mesh.Vertices.Count);
                foreach (var v in mesh.Vertices)
                {
                    writer.Write(v.X);
                    writer.Write(v.Y);
                    writer.Write(v.Z);
                }
                writer.Write(mesh.Indices.Count);
                foreach (var i in mesh.Indices)
                    writer.Write(i);
                writer.Write(mesh.FaceMaterials.Count);
                foreach (var m in mesh.FaceMaterials)
                    writer.Write(m);
            }
        }

        private static List<Mesh> ReadMeshes(BinaryReader reader)
        {
            var count = reader.ReadInt32();
            var meshes = new List<Mesh>(count);
            for (var n = 0; n < count; n++)
            {
                var mesh = new Mesh();
                var numVertices = reader.ReadInt32();
                mesh.Vertices.Capacity = numVertices;
                for (var i = 0; i < numVertices; i++)
                    mesh.Vertices.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                var numIndices = reader.ReadInt32();
                mesh.Indices.Capacity = numIndices;
                for (var i = 0; i < numIndices; i++)
                    mesh.Indices.Add(reader.ReadInt32());
                var numFaces = reader.ReadInt32();
                mesh.FaceMaterials.Capacity = numFaces;
                for (var i = 0; i < numFaces; i++)
                    mesh.FaceMaterials.Add(reader.ReadInt32());
                meshes.Add(mesh);
            }
            return meshes;
        }
    }
}
