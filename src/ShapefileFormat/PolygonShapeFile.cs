/*
 * Reads and writes shapefile polygon geometry: the main file of records and, on write, the .shx
 * index that gives each record's offset and length. Integers in file and record headers are
 * big-endian and go through ReadIntBigByteOrder and WriteIntBigByteOrder, while shape contents use
 * BinaryWriter's little-endian form. Write reserves a 100-byte header and streams each polygon
 * after GetData flattens it into part starts and closed point lists, accumulating an Envelope;
 * WriteHeader then goes back to fill both headers. Read checks the header and rebuilds each record
 * as rings in the given PolygonLayer, dropping each ring's closing point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PolygonLib;

namespace Melrotra.Gis.Geodatabase.ShapefileFormat
{
    internal class PolygonShapeFile
    {
        /// <summary>
        /// Shape type code for polygons; it is written in every header and record, and Read
        /// requires it.
        /// </summary>
        private const int PolygonShapeType = 5;
        private const int FileCode = 9994;
        private const int Version = 1000;

        public static IList<Polygon> Read(string filePath, PolygonLayer polygonLayer)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            if (polygonLayer == null)
                throw new ArgumentNullException("polygonLayer");
            // The existence check is only a debug assert; a missing file throws from the
            // FileStream constructor.
            Debug.Assert(File.Exists(filePath), "The file is not found");

            List<Polygon> polygons = new List<Polygon>();
            using (BinaryReader reader = new BinaryReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                int fileCode = ReadIntBigByteOrder(reader);
                if (fileCode != FileCode)
                    throw new FormatException("The file format is invalid.");

                // Bytes 4 to 23 are skipped, and the length and version are read only to advance
                // to the shape type at byte 32.
                reader.BaseStream.Seek(24, SeekOrigin.Begin);
                ReadIntBigByteOrder(reader); // file length
                reader.ReadInt32(); // version
                int shapeType = reader.ReadInt32();
                if (shapeType != PolygonShapeType)
                    throw new ArgumentOutOfRangeException("filePath", "The read file is not polygon shapes file.");

                // Records start right after the fixed 100-byte header and are parsed back to back;
                // the content length is read but not used to move the position.
                reader.BaseStream.Seek(100, SeekOrigin.Begin);
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    ReadIntBigByteOrder(reader); // record number
                    ReadIntBigByteOrder(reader); // content length
                    shapeType = reader.ReadInt32();
                    if (shapeType != PolygonShapeType)
                        throw new ArgumentOutOfRangeException("filePath", "A shape is not a polygon.");

                    // Bounding box
                    for (int i = 0; i < 4; i++)
                    {
                        reader.ReadDouble();
                    }

                    Polygon polygon = polygonLayer.CreatePolygon();
                    int partCount = reader.ReadInt32();
                    int pointCount = reader.ReadInt32();
                    long remainingLength = reader.BaseStream.Length - reader.BaseStream.Position;
                    // Part starts take 4 bytes and points 16, so for example 2 parts and 10 points
                    // need 168 bytes. The long casts keep the product from overflowing int, and
                    // negative or oversized counts are rejected before any array is allocated.
                    if (partCount < 0 || pointCount < 0 || (long)partCount * 4 + (long)pointCount * 16 > remainingLength)
                        throw new FormatException("The file format is invalid.");

                    int[] partStartIndices = new int[partCount];
                    for (int i = 0; i < partCount; i++)
                    {
                        partStartIndices[i] = reader.ReadInt32();
                        // Each part start must lie in 0..pointCount and must not decrease, so
                        // every start..end range below is valid and the ranges follow one another
                        // through the point list.
                        if (partStartIndices[i] < 0 || partStartIndices[i] > pointCount || (i > 0 && partStartIndices[i] < partStartIndices[i - 1]))
                            throw new FormatException("The file format is invalid.");
                    }

                    for (int i = 0; i < partCount; i++)
                    {
                        IRing ring = polygon.CreateRing();
                        int start = partStartIndices[i];
                        // The last part runs to pointCount; for starts 0 and 5 with 9 points, the
                        // parts cover 0..4 and 5..8.
                        int end = i + 1 < partCount ? partStartIndices[i + 1] : pointCount;
                        for (int index = start; index < end; index++)
                        {
                            // Every point is read, even the closing one that is then dropped, so
                            // the stream stays aligned with the next part or record.
                            POINT point = new POINT { X = reader.ReadDouble(), Y = reader.ReadDouble() };
                            // The last point of a ring repeats the first one
                            if (index != end - 1)
                                ring.AddNodeAtLocation(ref point);
                        }
                    }

                    polygons.Add(polygon);
                }
            }
            return polygons;
        }

        public static void Write(string filePath, IList<Polygon> polygons)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            if (polygons == null)
                throw new ArgumentNullException("polygons");

            // Both files are recreated and truncated; the header area is reserved now and filled
            // last, once the total length and extent are known.
            BinaryWriter shpWriter = new BinaryWriter(new BufferedStream(new FileStream(filePath, FileMode.Create)));
            BinaryWriter shxWriter = null;
            try
            {
                string shxFilePath = Path.ChangeExtension(filePath, ".shx");
                // If creating the .shx file throws, shxWriter stays null and the finally block
                // closes only the main file.
                shxWriter = new BinaryWriter(new BufferedStream(new FileStream(shxFilePath, FileMode.Create)));
                // Setting the length to 100 and seeking to its end leaves room for the header that
                // WriteHeader fills last.
                shpWriter.BaseStream.SetLength(100);
                shxWriter.BaseStream.SetLength(100);
                shpWriter.BaseStream.Seek(100, SeekOrigin.Begin);
                shxWriter.BaseStream.Seek(100, SeekOrigin.Begin);

                // The part and point lists and the per-record Envelope are reused across records
                // and cleared at the start of each.
                Envelope totalExtent = new Envelope();
                List<int> partStartIndices = new List<int>();
                List<POINT> points = new List<POINT>();
                Envelope extent = new Envelope();

                for (int i = 0; i < polygons.Count; i++)
                {
                    // The .shx entry gives this record's offset in 16-bit words, taken before its
                    // header is written; the first record, at byte 100, gets 50.
                    WriteIntBigByteOrder(shxWriter, (int)shpWriter.BaseStream.Position / 2);
                    // Record numbers are 1-based.
                    WriteIntBigByteOrder(shpWriter, i + 1);

                    Polygon polygon = polygons[i];
                    partStartIndices.Clear();
                    points.Clear();
                    extent.Empty();
                    GetData(polygon, partStartIndices, points, extent);
                    totalExtent.ExpandToInclude(extent);

                    int partCount = partStartIndices.Count;
                    int pointCount = points.Count;
                    // Length in 16-bit words, excluding the 8-byte record header: 44 bytes of
                    // type, box and counts, plus 4 per part start and 16 per point. A single ring
                    // of 4 nodes becomes 5 points, giving 22 + 2 + 40 = 64 words.
                    int contentLength = 22 + partCount * 2 + pointCount * 8;
                    WriteIntBigByteOrder(shpWriter, contentLength);
                    WriteIntBigByteOrder(shxWriter, contentLength);

                    shpWriter.Write(PolygonShapeType);
                    shpWriter.Write(extent.MinX);
                    shpWriter.Write(extent.MinY);
                    shpWriter.Write(extent.MaxX);
                    shpWriter.Write(extent.MaxY);
                    shpWriter.Write(partCount);
                    shpWriter.Write(pointCount);

                    for (int part = 0; part < partCount; part++)
                    {
                        shpWriter.Write(partStartIndices[part]);
                    }

                    for (int part = 0; part < partCount; part++)
                    {
                        int start = partStartIndices[part];
                        int end = part + 1 < partCount ? partStartIndices[part + 1] : pointCount;
                        for (int index = start; index < end; index++)
                        {
                            shpWriter.Write(points[index].X);
                            shpWriter.Write(points[index].Y);
                        }
                    }
                }

                // Headers go last because the length is taken from each stream's final Length. An
                // empty polygon list leaves the extent at its inverted empty values.
                WriteHeader(shpWriter, totalExtent);
                WriteHeader(shxWriter, totalExtent);
            }
            finally
            {
                shpWriter.Close();
                if (shxWriter != null)
                    shxWriter.Close();
            }
        }

        private static void GetData(Polygon polygon, List<int> partStartIndices, List<POINT> points, Envelope extent)
        {
            IRingEnumerator rings = polygon.Rings;
            int partStart = 0;
            while (rings.MoveNext())
            {
                IRing ring = rings.Current;
                int nodeCount = ring.NodeCount;
                // This is each ring's start index in the flat list. Since nodeCount + 1 is added
                // per ring, a 3-node ring starting at 0 fills 0..3 and the next ring starts at 4.
                partStartIndices.Add(partStart);
                for (int i = 0; i < nodeCount; i++)
                {
                    POINT point = ring.get_NodeLocation(i);
                    extent.ExpandToInclude(ref point);
                    points.Add(point);
                }
                // Close the ring with its first point
                if (nodeCount > 0)
                    points.Add(points[partStart]);
                partStart += nodeCount + 1;
            }
        }

        private static void WriteHeader(BinaryWriter writer, Envelope extent)
        {
            writer.BaseStream.Seek(0, SeekOrigin.Begin);
            WriteIntBigByteOrder(writer, FileCode);
            writer.BaseStream.Seek(24, SeekOrigin.Begin);
            // File length in 16-bit words, so this must run after all records are written.
            WriteIntBigByteOrder(writer, (int)writer.BaseStream.Length / 2);
            // Version, shape type and box follow in little-endian form; bytes 4 to 23 and those
            // after the box are not written here.
            writer.Write(Version);
            writer.Write(PolygonShapeType);
            writer.Write(extent.MinX);
            writer.Write(extent.MinY);
            writer.Write(extent.MaxX);
            writer.Write(extent.MaxY);
        }

        private static int ReadIntBigByteOrder(BinaryReader reader)
        {
            int byte0 = reader.ReadByte();
            int byte1 = reader.ReadByte();
            int byte2 = reader.ReadByte();
            int byte3 = reader.ReadByte();
            // The first byte read is the most significant, so bytes 00 00 01 02 give 258.
            return byte3 + (byte2 << 8) + (byte1 << 16) + (byte0 << 24);
        }

        private static void WriteIntBigByteOrder(BinaryWriter writer, int value)
        {
            // Writes the most significant byte first, the inverse of ReadIntBigByteOrder.
            writer.Write((byte)(value >> 24));
            writer.Write((byte)(value >> 16));
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }

        /// <summary>
        /// Bounding box that starts inverted, so the first included point sets all four bounds.
        /// </summary>
        private class Envelope
        {
            public Envelope()
            {
                Empty();
            }

            public double MinX { get; private set; }
            public double MinY { get; private set; }
            public double MaxX { get; private set; }
            public double MaxY { get; private set; }

            public void Empty()
            {
                MinX = MinY = double.MaxValue;
                MaxX = MaxY = double.MinValue;
            }

            public void ExpandToInclude(ref POINT point)
            {
                if (point.X < MinX)
                    MinX = point.X;
                if (point.X > MaxX)
                    MaxX = point.X;

                if (point.Y < MinY)
                    MinY = point.Y;
                if (point.Y > MaxY)
                    MaxY = point.Y;
            }

            public void ExpandToInclude(Envelope envelope)
            {
                // An empty envelope passed in changes nothing, since Min and Max against its
                // MaxValue and MinValue return the current bounds.
                MinX = Math.Min(MinX, envelope.MinX);
                MinY = Math.Min(MinY, envelope.MinY);
                MaxX = Math.Max(MaxX, envelope.MaxX);
                MaxY = Math.Max(MaxY, envelope.MaxY);
            }
        }
    }
}
