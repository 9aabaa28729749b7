/*
 * Reads an executable's bytes and walks its PE resource tables to the largest group-icon entry,
 * then decodes that icon into a bitmap. It averages the most common opaque colour bucket of the
 * icon into a hex colour. All parsing happens in the constructor, so a file that isn't a PE image
 * or has no icon throws InvalidDataException there. Each image property draws a fresh bitmap on
 * every read, with the icon centred on that colour or on transparency.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Daybreak.Util
{
    /// <summary>
    /// Artwork for a third-party app, made from the largest icon in its launch file's PE resources.
    /// </summary>
    public class Iconographer
    {
        /// <summary>
        /// Resource type ids for single icon images (RT_ICON) and for icon group directories
        /// (RT_GROUP_ICON).
        /// </summary>
        private const int ResourceTypeIcon = 3;
        private const int ResourceTypeGroupIcon = 14;
        /// <summary>
        /// Pixels with alpha below this are ignored when finding the dominant colour.
        /// </summary>
        private const int OpaqueAlpha = 128;

        /// <summary>
        /// The whole launch file; every offset below indexes into this array.
        /// </summary>
        private readonly byte[] image;

        public Iconographer(string launchFile)
        {
            image = File.ReadAllBytes(launchFile);
            // Order matters: the dominant colour is computed from OriginalIcon, so the icon must
            // load first.
            OriginalIcon = LoadLargestIcon();
            DominantColorHex = ComputeDominantColorHex();
        }

        public Bitmap OriginalIcon { get; }
        /// <summary>
        /// Each read composes a new Bitmap, which the caller owns.
        /// </summary>
        public Bitmap CoverSquareImage => Compose(600, 600, 0.5);
        public Bitmap IconImage => Compose(256, 256, 1.0);
        public Bitmap CoverLandscapeImage => Compose(1280, 720, 0.5);
        public Bitmap SmallLandscapeImage => Compose(380, 190, 0.75);
        /// <summary>
        /// Same as IconImage, but on a transparent background.
        /// </summary>
        public Bitmap LogoTransparentImage => Compose(256, 256, 1.0, Color.Transparent);
        public string DominantColorHex { get; }

        private Bitmap Compose(int width, int height, double iconScale) =>
            Compose(width, height, iconScale, ColorTranslator.FromHtml(DominantColorHex));

        /// <summary>
        /// Draws the icon centred on a background, its side iconScale of the image's height.
        /// </summary>
        private Bitmap Compose(int width, int height, double iconScale, Color background)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(background);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The side is height times iconScale: 1280x720 at 0.5 gives a 360-pixel icon drawn
                // at (460, 180).
                var side = (int) (height * iconScale);
                graphics.DrawImage(OriginalIcon, (width - side) / 2, (height - side) / 2, side, side);
            }

            return bitmap;
        }

        private string ComputeDominantColorHex()
        {
            var buckets = new Dictionary<int, List<Color>>();
            for (var y = 0; y < OriginalIcon.Height; y++)
            {
                for (var x = 0; x < OriginalIcon.Width; x++)
                {
                    var pixel = OriginalIcon.GetPixel(x, y);
                    if (pixel.A < OpaqueAlpha)
                        continue;
                    // Keeps the top four bits of each channel, giving 4096 possible buckets: (200,
                    // 100, 50) maps to 0xC63.
                    var key = (pixel.R >> 4) << 8 | (pixel.G >> 4) << 4 | pixel.B >> 4;
                    if (!buckets.ContainsKey(key))
                        buckets[key] = new List<Color>();
                    buckets[key].Add(pixel);
                }
            }

            // An icon with no opaque pixels falls back to black.
            if (buckets.Count == 0)
                return "#000000";
            // The most populated bucket is chosen, and its members' channels are averaged and
            // written as #RRGGBB hex.
            var dominant = buckets.Values.OrderByDescending(b => b.Count).First();
            return $"#{(int) dominant.Average(c => c.R):X2}{(int) dominant.Average(c => c.G):X2}{(int) dominant.Average(c => c.B):X2}";
        }

        private Bitmap LoadLargestIcon()
        {
            var resources = ResourceDirectoryOffset(out var resourceSectionRva, out var resourceSectionOffset);
            var groups = SubdirectoryOf(resources, resources, ResourceTypeGroupIcon);
            var icons = SubdirectoryOf(resources, resources, ResourceTypeIcon);
            if (groups < 0 || icons < 0)
                throw new InvalidDataException("The launch file holds no icon.");

            // GRPICONDIRENTRY: width, height, colours, reserved, planes, bit count, size (12 bytes), then the RT_ICON id.
            var best = -1;
            var bestArea = 0L;
            var bestBits = 0;
            // Every group is searched. Each group directory has a 6-byte header with its entry
            // count at offset 4, followed by 14-byte entries.
            foreach (var group in Entries(groups))
            {
                var directory = DataOffset(resources, group.Item2, resourceSectionRva, resourceSectionOffset, out _);
                var count = ReadUInt16(directory + 4);
                for (var i = 0; i < count; i++)
                {
                    var entry = directory + 6 + i * 14;
                    // A width or height byte of 0 means 256, so a 0x0 entry counts as 65536 and
                    // beats a 48x48 entry's 2304.
                    var area = (long) (image[entry] == 0 ? 256 : image[entry]) * (image[entry + 1] == 0 ? 256 : image[entry + 1]);
                    var bits = ReadUInt16(entry + 6);
                    // Equal areas are decided by the higher bit count.
                    if (area > bestArea || area == bestArea && bits > bestBits)
                    {
                        best = entry;
                        bestArea = area;
                        bestBits = bits;
                    }
                }
            }

            if (best < 0)
                throw new InvalidDataException("The launch file's icon groups are empty.");

            // The chosen entry's last two bytes give the RT_ICON id, looked up as a subdirectory
            // of the icon type directory.
            var icon = SubdirectoryOf(resources, icons, ReadUInt16(best + 12));
            if (icon < 0)
                throw new InvalidDataException("The launch file's icon group names a missing icon.");
            // Takes the first entry under that id, and DataOffset follows its first language down
            // to the image data.
            var data = DataOffset(resources, Entries(icon).First().Item2, resourceSectionRva, resourceSectionOffset, out var size);

            var bytes = new byte[size];
            Array.Copy(image, data, bytes, 0, size);
            // A PNG-compressed icon image begins with the PNG signature and is decoded directly.
            if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G')
            {
                // Copying into a new Bitmap lets the stream-backed one be disposed, since GDI+
                // otherwise needs the stream kept open.
                using (var png = new Bitmap(new MemoryStream(bytes)))
                    return new Bitmap(png);
            }

            // A DIB icon image is wrapped in a one-entry .ico: ICONDIR, ICONDIRENTRY, the image.
            var ico = new MemoryStream();
            var writer = new BinaryWriter(ico);
            writer.Write((ushort) 0);
            writer.Write((ushort) 1);
            writer.Write((ushort) 1);
            // A group entry's first 12 bytes match an ICONDIRENTRY's first 12 bytes.
            writer.Write(image, best, 12);
            // A 4-byte image offset of 22: the 6-byte ICONDIR plus one 16-byte ICONDIRENTRY.
            writer.Write(22);
            writer.Write(bytes);
            ico.Position = 0;
            using (var decoded = new Icon(ico))
                return decoded.ToBitmap();
        }

        /// <summary>
        /// The file offset of the resource directory, and the RVA and file offset of the section holding it.
        /// </summary>
        private int ResourceDirectoryOffset(out int sectionRva, out int sectionOffset)
        {
            // Requires the 64-byte DOS header and its MZ signature; offset 0x3C holds the PE
            // header's file offset.
            if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z')
                throw new InvalidDataException("The launch file is not a PE image.");
            var pe = (int) ReadUInt32(0x3C);
            // The PE header begins with the bytes P, E and two zeros.
            if (ReadUInt32(pe) != 0x00004550)
                throw new InvalidDataException("The launch file is not a PE image.");

            var sectionCount = ReadUInt16(pe + 6);
            // The optional header follows the 4-byte signature and the 20-byte file header. The
            // section count sits at pe + 6 and the optional header size at pe + 20.
            var optionalHeader = pe + 24;
            var optionalHeaderSize = ReadUInt16(pe + 20);
            // Data directories start 112 bytes into the optional header for PE32+ (magic 0x20B)
            // and 96 bytes in for PE32.
            var dataDirectories = optionalHeader + (ReadUInt16(optionalHeader) == 0x20B ? 112 : 96);
            // The resource table is data directory 2, and each directory is 8 bytes.
            var resourceRva = (int) ReadUInt32(dataDirectories + 2 * 8);
            if (resourceRva == 0)
                throw new InvalidDataException("The launch file holds no resources.");

            var sections = optionalHeader + optionalHeaderSize;
            for (var i = 0; i < sectionCount; i++)
            {
                var section = sections + i * 40;
                var rva = (int) ReadUInt32(section + 12);
                // A section's extent uses the larger of its virtual size and its raw data size.
                var length = (int) Math.Max(ReadUInt32(section + 8), ReadUInt32(section + 16));
                if (resourceRva >= rva && resourceRva < rva + length)
                {
                    sectionRva = rva;
                    sectionOffset = (int) ReadUInt32(section + 20);
                    // Converts an RVA to a file offset: a section at RVA 0x3000 stored at 0x1400
                    // puts resources at RVA 0x3010 at file offset 0x1410.
                    return sectionOffset + resourceRva - rva;
                }
            }

            throw new InvalidDataException("The launch file's resources lie in no section.");
        }

        /// <summary>
        /// The entries (id, offset field) of an IMAGE_RESOURCE_DIRECTORY at a file offset.
        /// </summary>
        private IEnumerable<Tuple<uint, uint>> Entries(int directory)
        {
            // Counts of named and id entries sit at 12 and 14; the entries follow the 16-byte
            // header, 8 bytes each.
            var count = ReadUInt16(directory + 12) + ReadUInt16(directory + 14);
            for (var i = 0; i < count; i++)
                yield return Tuple.Create(ReadUInt32(directory + 16 + i * 8), ReadUInt32(directory + 20 + i * 8));
        }

        private int SubdirectoryOf(int resources, int directory, int id)
        {
            // Only entries with the high bit set point to subdirectories; the low 31 bits are an
            // offset from the start of the resource directory.
            var entry = Entries(directory).FirstOrDefault(e => e.Item1 == id && (e.Item2 & 0x80000000) != 0);
            return entry == null ? -1 : resources + (int) (entry.Item2 & 0x7FFFFFFF);
        }

        /// <summary>
        /// Follows subdirectories (name, then language: the first of each) to an IMAGE_RESOURCE_DATA_ENTRY
        /// and returns the file offset and size of its data.
        /// </summary>
        private int DataOffset(int resources, uint offsetField, int sectionRva, int sectionOffset, out int size)
        {
            // Descends through first entries until the offset names a data entry rather than a
            // subdirectory.
            while ((offsetField & 0x80000000) != 0)
                offsetField = Entries(resources + (int) (offsetField & 0x7FFFFFFF)).First().Item2;
            var dataEntry = resources + (int) offsetField;
            size = (int) ReadUInt32(dataEntry + 4);
            // The data entry holds an RVA, converted to a file offset with the section's RVA and
            // file offset as in ResourceDirectoryOffset.
            return (int) ReadUInt32(dataEntry) - sectionRva + sectionOffset;
        }

        private ushort ReadUInt16(int offset) => BitConverter.ToUInt16(image, offset);
        private uint ReadUInt32(int offset) => BitConverter.ToUInt32(image, offset);
    }
}
