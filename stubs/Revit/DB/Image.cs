// Stand-in for the Revit API (host program): image export. Document.ExportImage writes a real, blank (white)
// PNG or TIFF of the asked size, with small encoders of the stand-in's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's ExportRange also has a value for the visible region of the current window, which
    /// this stub does not define.
    /// </summary>
    public enum ExportRange { CurrentView = 1, SetOfViews = 2 }

    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }

    public enum ZoomFitType { FitToPage = 0, Zoom = 1 }

    public enum FitDirectionType { Horizontal = 0, Vertical = 1 }

    public class ImageExportOptions
    {
        private List<ElementId> _views = new List<ElementId>();

        public string FilePath { get; set; } = string.Empty;
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        /// <summary>
        /// This stub stores ShadowViewsFileType but never reads it, so every view is written in
        /// HLRandWFViewsFileType, whereas Revit uses ShadowViewsFileType for shaded and rendered
        /// views.
        /// </summary>
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_150;
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => _views = viewsAndSheets?.ToList() ?? new List<ElementId>();

        /// <summary>The views an export writes: the set, or the active view.</summary>
        internal IList<ElementId> ViewsToExport(Document document) =>
            ExportRange == ExportRange.SetOfViews ? _views.ToList() : new List<ElementId> { document.ActiveViewId };

        /// <summary>
        /// The file an export writes for the view: FilePath with the file type's extension when the export
        /// writes one view, else "{FilePath} - {view type} - {view name}" with that extension.
        /// </summary>
        internal static string FileNameFor(Document document, ElementId viewId, ImageExportOptions options, bool single)
        {
            var view = document.GetElement(viewId) as View ?? throw new ArgumentException($"Element {viewId} is not a view.", nameof(viewId));
            // Any file type other than TIFF gives a PNG with a .png extension in this stub, where
            // Revit writes the format that was chosen.
            var ext = options.HLRandWFViewsFileType == ImageFileType.TIFF ? ".tif" : ".png";
            var path = options.FilePath;
            var stem = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, Path.GetFileNameWithoutExtension(path));
            if (single) return stem + ext;
            var name = new string(view.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
            return $"{stem} - {view.ViewType} - {name}{ext}";
        }
    }

    public partial class Document
    {
        /// <summary>Writes one blank image per view; the longer side is PixelSize, the other follows the view's extents.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrWhiteSpace(options.FilePath)) throw new ArgumentException("No file path.", nameof(options));
            if (options.PixelSize < 1) throw new ArgumentException("The pixel size must be positive.", nameof(options));
            var ids = options.ViewsToExport(this);
            if (ids.Count == 0) throw new ArgumentException("No views to export.", nameof(options));
            var dpi = new[] { 72, 150, 300, 600 }[(int)options.ImageResolution];
            foreach (var id in ids)
            {
                var view = GetElement(id) as View ?? throw new ArgumentException($"Element {id} is not a view.", nameof(options));
                var (width, height) = ImageSize(view, options.PixelSize);
                var path = ImageExportOptions.FileNameFor(this, id, options, ids.Count == 1);
                var dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var bytes = options.HLRandWFViewsFileType == ImageFileType.TIFF
                    ? BlankImage.Tiff(width, height, dpi)
                    : BlankImage.Png(width, height, dpi);
                File.WriteAllBytes(path, bytes);
            }
        }

        /// <summary>
        /// This stub always puts PixelSize on the longer side and ignores ZoomType and
        /// FitDirection, whereas in Revit, with FitToPage, PixelSize applies along the direction
        /// FitDirection names. The ratio comes from the model extents projected on the view, and
        /// sheets are fixed at 1.414 to 1. For example, extents 20 wide and 10 high with PixelSize
        /// 512 give 512 by 256.
        /// </summary>
        private (int, int) ImageSize(View view, int pixelSize)
        {
            double w = 1, h = 1;
            if (view is ViewSheet) { w = 1.414; h = 1; }
            else if (ModelExtents() is BoundingBoxXYZ box)
            {
                var corners = new[] { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Max.Z) };
                w = Math.Max(1e-3, corners.Max(c => c.DotProduct(view.RightDirection)) - corners.Min(c => c.DotProduct(view.RightDirection)));
                h = Math.Max(1e-3, corners.Max(c => c.DotProduct(view.UpDirection)) - corners.Min(c => c.DotProduct(view.UpDirection)));
            }
            return w >= h
                ? (pixelSize, Math.Max(1, (int)Math.Round(pixelSize * h / w)))
                : (Math.Max(1, (int)Math.Round(pixelSize * w / h)), pixelSize);
        }
    }

    /// <summary>White RGB images: PNG (zlib-wrapped deflate) and baseline TIFF (PackBits).</summary>
    internal static class BlankImage
    {
        internal static byte[] Png(int width, int height, int dpi)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var ihdr = new MemoryStream();
                WriteBE(ihdr, (uint)width); WriteBE(ihdr, (uint)height);
                ihdr.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5); // 8 bits, RGB, deflate, no filter method, no interlace
                Chunk(ms, "IHDR", ihdr.ToArray());
                var phys = new MemoryStream();
                var ppm = (uint)Math.Round(dpi / 0.0254);
                WriteBE(phys, ppm); WriteBE(phys, ppm); phys.WriteByte(1);
                Chunk(ms, "pHYs", phys.ToArray());
                Chunk(ms, "IDAT", Zlib(width, height));
                Chunk(ms, "IEND", new byte[0]);
                return ms.ToArray();
            }
        }

        private static byte[] Zlib(int width, int height)
        {
            var row = new byte[1 + 3 * width];
            for (var i = 1; i < row.Length; i++) row[i] = 0xFF; // filter type 0, then white pixels
            uint a = 1, b = 0; // adler32 of the raw data
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, true))
                    for (var y = 0; y < height; y++)
                    {
                        deflate.Write(row, 0, row.Length);
                        foreach (var x in row) { a = (a + x) % 65521; b = (b + a) % 65521; }
                    }
                WriteBE(ms, (b << 16) | a);
                return ms.ToArray();
            }
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            WriteBE(s, (uint)data.Length);
            var typeBytes = Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            var crc = Crc32(Crc32(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF;
            WriteBE(s, crc);
        }

        private static uint[] _crcTable;

        private static uint Crc32(uint crc, byte[] data)
        {
            if (_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    var c = n;
                    for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                _crcTable = t;
            }
            foreach (var x in data) crc = _crcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        /// <summary>Little-endian baseline TIFF, one strip per row, PackBits-compressed.</summary>
        internal static byte[] Tiff(int width, int height, int dpi)
        {
            var rowBytes = 3 * width;
            var packedRow = PackBits(Enumerable.Repeat((byte)0xFF, rowBytes).ToArray());
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write((byte)'I'); w.Write((byte)'I'); w.Write((ushort)42);
                const int entries = 13;
                const uint ifdOffset = 8;
                var extra = ifdOffset + 2 + entries * 12 + 4; // after the directory
                var bitsOffset = extra; var xresOffset = extra + 6; var yresOffset = xresOffset + 8;
                var offsetsOffset = yresOffset + 8; var countsOffset = offsetsOffset + 4 * (uint)height;
                var dataOffset = countsOffset + 4 * (uint)height;
                w.Write(ifdOffset);
                w.Write((ushort)entries);
                void Entry(ushort tag, ushort type, uint count, uint value) { w.Write(tag); w.Write(type); w.Write(count); w.Write(value); }
                Entry(256, 4, 1, (uint)width);            // ImageWidth
                Entry(257, 4, 1, (uint)height);           // ImageLength
                Entry(258, 3, 3, bitsOffset);             // BitsPerSample 8,8,8
                Entry(259, 3, 1, 32773);                  // Compression: PackBits
                Entry(262, 3, 1, 2);                      // Photometric: RGB
                Entry(273, 4, (uint)height, height == 1 ? dataOffset : offsetsOffset); // StripOffsets
                Entry(277, 3, 1, 3);                      // SamplesPerPixel
                Entry(278, 4, 1, 1);                      // RowsPerStrip
                Entry(279, 4, (uint)height, height == 1 ? (uint)packedRow.Length : countsOffset); // StripByteCounts
                Entry(282, 5, 1, xresOffset);             // XResolution
                Entry(283, 5, 1, yresOffset);             // YResolution
                Entry(284, 3, 1, 1);                      // PlanarConfiguration: chunky
                Entry(296, 3, 1, 2);                      // ResolutionUnit: inch
                w.Write(0u);                              // no next directory
                w.Write((ushort)8); w.Write((ushort)8); w.Write((ushort)8);
                w.Write((uint)dpi); w.Write(1u); w.Write((uint)dpi); w.Write(1u);
                for (var y = 0; y < height; y++) w.Write(dataOffset + (uint)(y * packedRow.Length));
                for (var y = 0; y < height; y++) w.Write((uint)packedRow.Length);
                for (var y = 0; y < height; y++) w.Write(packedRow);
                w.Flush();
                return ms.ToArray();
            }
        }

        private static byte[] PackBits(byte[] data)
        {
            var output = new List<byte>();
            var i = 0;
            while (i < data.Length)
            {
                var run = 1;
                while (i + run < data.Length && run < 128 && data[i + run] == data[i]) run++;
                if (run > 1)
                {
                    output.Add((byte)(257 - run)); output.Add(data[i]); i += run;
                    continue;
                }
                var start = i;
                while (i < data.Length && i - start < 128 && !(i + 1 < data.Length && data[i + 1] == data[i])) i++;
                if (i == start) i++;
                output.Add((byte)(i - start - 1));
                for (var k = start; k < i; k++) output.Add(data[k]);
            }
            return output.ToArray();
        }
    }
}
