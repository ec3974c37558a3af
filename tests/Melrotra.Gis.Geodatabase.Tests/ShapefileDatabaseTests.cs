/*
 * Exercises ShapefileDatabase end to end on files copied from the test data: caching of open
 * databases per directory, reading fields, values and rings, writing edits and an empty class
 * back, merging and intersecting into new classes, and the exceptions for bad names and fields.
 * The constructor makes a fresh copy before each test and Dispose removes it. Each test that
 * writes disposes its database and opens the directory again, so its checks read what reached
 * disk. The private helpers turn features into strings and node lists, so expected results compare
 * as plain arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PolygonLib;
using Xunit;

// Databases are cached in one static dictionary, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melrotra.Gis.Geodatabase.Tests
{
    /// <summary>
    /// Each test works on its own copy of examples/data, in a directory whose path has upper-case
    /// letters.
    /// </summary>
    public class ShapefileDatabaseTests : IDisposable
    {
        /// <summary>
        /// Path of the Survey directory; its parent, named by a fresh GUID, is what Dispose
        /// deletes.
        /// </summary>
        private readonly string _DirectoryPath;

        public ShapefileDatabaseTests()
        {
            _DirectoryPath = Path.Combine(Path.GetTempPath(), "GeodatabaseTests", Guid.NewGuid().ToString("N"), "Survey");
            Directory.CreateDirectory(_DirectoryPath);
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
            {
                File.Copy(file, Path.Combine(_DirectoryPath, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            // Deleting the GUID directory recursively removes Survey and every file a test wrote
            // into it.
            Directory.Delete(Path.GetDirectoryName(_DirectoryPath), true);
        }

        [Fact]
        public void OpenDatabase_GivesOneInstancePerDirectoryUntilDisposed()
        {
            var database = ShapefileDatabase.OpenDatabase(_DirectoryPath);
            // A trailing separator still finds the cached instance, so the cache key does not
            // depend on it.
            Assert.Same(database, ShapefileDatabase.OpenDatabase(_DirectoryPath + Path.DirectorySeparatorChar));
            database.Dispose();
            // After Dispose the directory has left the cache, and opening it builds a new
            // instance.
            using (var reopened = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                Assert.NotSame(database, reopened);
            }

            // The disposed instance stays unusable even while a new one is open for the same
            // directory.
            Assert.Throws<ObjectDisposedException>(() => database.MergePolygons("Parcels", "zone", "Zones"));
            Assert.Throws<ArgumentOutOfRangeException>(() => ShapefileDatabase.OpenDatabase(Path.Combine(_DirectoryPath, "Missing")));

            // The root keeps its separator, so its classes are not looked up in the working directory.
            var workingDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _DirectoryPath;
            try
            {
                using (var root = ShapefileDatabase.OpenDatabase(Path.GetPathRoot(_DirectoryPath)))
                {
                    Assert.Throws<ArgumentOutOfRangeException>(() => root.OpenFeatureClass("Parcels"));
                }
            }
            finally
            {
                // The working directory is process-wide, so it is restored even when an assertion
                // fails.
                Environment.CurrentDirectory = workingDirectory;
            }
        }

        [Fact]
        public void OpenFeatureClass_ReadsFieldsValuesAndRings()
        {
            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                var parcels = database.OpenFeatureClass("Parcels");
                Assert.Equal(new[] { "id", "name", "zone" }, FieldNames(parcels));
                Assert.Equal(new[] { "1|North|A", "2|South|A", "3|Pond|B" }, parcels.GetFeatures().Select(Describe));
                // Four rings for three features, because Pond has an outer ring and a hole. Outer
                // rings run clockwise, the hole runs counter-clockwise, and no ring repeats its
                // first node at the end.
                Assert.Equal(
                    new[] { "0 0,0 10,10 10,10 0", "10 0,10 10,20 10,20 0", "30 0,30 10,40 10,40 0", "33 3,37 3,37 7,33 7" },
                    AllRings(parcels));

                Assert.Throws<ArgumentOutOfRangeException>(() => database.OpenFeatureClass("Roads"));

                var bytes = File.ReadAllBytes(Path.Combine(_DirectoryPath, "Parcels.shp"));
                // Zeroing byte 3 alters the big-endian file code that opens the .shp header. The
                // matching .dbf is copied intact, so only the geometry file is at fault.
                bytes[3] = 0;
                File.WriteAllBytes(Path.Combine(_DirectoryPath, "Broken.shp"), bytes);
                File.Copy(Path.Combine(_DirectoryPath, "Parcels.dbf"), Path.Combine(_DirectoryPath, "Broken.dbf"));
                Assert.Throws<FormatException>(() => database.OpenFeatureClass("Broken"));
            }
        }

        [Fact]
        public void StoreChanges_WritesEditedValuesAndFieldsBack()
        {
            List<string> rings;
            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                var parcels = database.OpenFeatureClass("Parcels");
                // The copy constructor gives label the settings of name; it is renamed before Add
                // so it does not clash with name.
                var label = new Field(parcels.Fields["name"]);
                label.Name = "label";
                parcels.Fields.Add(label);
                var north = parcels.GetFeatures().First();
                north.SetValue(parcels.Fields["zone"], "C");
                north.SetValue(label, "Upper");
                // Index 0 is id, so the stored row gets an empty id.
                north.SetValue(0, DBNull.Value);
                // Rings are read before storing so the reopened class can be checked for unchanged
                // geometry.
                rings = AllRings(parcels);
                parcels.StoreChanges();
            }

            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                var parcels = database.OpenFeatureClass("Parcels");
                Assert.Equal(new[] { "id", "name", "zone", "label" }, FieldNames(parcels));
                // Rows given no label read back with an empty one, and the DBNull id reads back
                // empty.
                Assert.Equal(new[] { "|North|C|Upper", "2|South|A|", "3|Pond|B|" }, parcels.GetFeatures().Select(Describe));
                Assert.Equal(rings, AllRings(parcels));
            }
        }

        [Fact]
        public void StoreChanges_WritesAnEmptyClassAsValidFiles()
        {
            // A copy of Parcels whose .dbf header counts no rows.
            foreach (var extension in new[] { ".shp", ".shx", ".dbf" })
            {
                File.Copy(Path.Combine(_DirectoryPath, "Parcels" + extension), Path.Combine(_DirectoryPath, "Empty" + extension));
            }

            var dbfPath = Path.Combine(_DirectoryPath, "Empty.dbf");
            var bytes = File.ReadAllBytes(dbfPath);
            // Byte 4 is the low byte of the little-endian record count. The three Parcels rows
            // keep that count within one byte, so zeroing it leaves a count of 0.
            bytes[4] = 0;
            File.WriteAllBytes(dbfPath, bytes);
            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                var empty = database.OpenFeatureClass("Empty");
                // A copy of id turned into a string field, so the stored file gains a text column
                // that holds no value.
                var code = new Field(empty.Fields["id"]);
                code.Name = "code";
                code.DataType = typeof(string);
                empty.Fields.Add(code);
                empty.StoreChanges();
            }

            // A text field with no values is one character wide, in its descriptor and in the
            // record size; the .shp keeps its whole 100-byte header.
            var stored = File.ReadAllBytes(dbfPath);
            Assert.Equal(BitConverter.ToInt16(bytes, 10) + 1, BitConverter.ToInt16(stored, 10));
            // Field descriptors start at byte 32 and take 32 bytes each, so 32 + 3 * 32 + 16 = 144
            // is the length byte of the fourth field, code. Read as an Int16 together with the
            // decimal-count byte after it, 1 means length 1 and no decimals.
            Assert.Equal(1, BitConverter.ToInt16(stored, 32 + 3 * 32 + 16));
            Assert.Equal(100, new FileInfo(Path.Combine(_DirectoryPath, "Empty.shp")).Length);
        }

        [Fact]
        public void MergePolygons_DissolvesFeaturesByValue()
        {
            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                database.MergePolygons("Parcels", "zone", "Zones");
            }

            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                var zones = database.OpenFeatureClass("Zones");
                Assert.Equal(new[] { "id", "name", "zone" }, FieldNames(zones));
                // Sorting by zone, field 2, keeps the check independent of stored order. Zone A's
                // two 10 by 10 squares give area 200 with empty id and name. Pond's outer area of
                // 100 less its hole of 16 gives 84.
                var features = zones.GetFeatures().OrderBy(feature => feature.GetValue(2)).ToList();
                // The two adjacent polygons of zone A become one ring; the lone one keeps its hole.
                Assert.Equal(new[] { "||A=200", "3|Pond|B=84" }, features.Select(DescribeWithArea));
                // The two squares share the edge at x = 10, so their union has a single ring.
                Assert.Single(GetRings(features[0]));
            }
        }

        [Fact]
        public void Intersect_OverlaysChosenFieldsOfBothClasses()
        {
            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                database.Intersect("Parcels", new[] { "name", "zone" }, "Flood", new[] { "name", "level" }, "Overlay");
            }

            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                var overlay = database.OpenFeatureClass("Overlay");
                // Flood's name clashes with Parcels' name and is stored as _name; the fields
                // follow the order of the two lists.
                Assert.Equal(new[] { "name", "zone", "_name", "level" }, FieldNames(overlay));
                // Bank only touches North and South, so it overlaps nothing with area.
                Assert.Equal(
                    new[] { "North|A|Low|1.5=25", "South|A|Low|1.5=50", "Pond|B|Low|1.5=21" },
                    overlay.GetFeatures().Select(DescribeWithArea));
            }
        }

        [Fact]
        public void Operations_RefuseUnknownFieldsAndExistingResults()
        {
            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                // Flood already exists, so it cannot be a result name.
                Assert.Throws<ArgumentOutOfRangeException>(() => database.MergePolygons("Parcels", "zone", "Flood"));
                Assert.Throws<ArgumentOutOfRangeException>(() => database.MergePolygons("Parcels", "owner", "Zones"));
                Assert.Throws<ArgumentOutOfRangeException>(
                    () => database.Intersect("Parcels", new[] { "name" }, "Flood", new[] { "depth" }, "Overlay"));
                // The refused calls leave no Zones or Overlay files behind.
                Assert.False(File.Exists(Path.Combine(_DirectoryPath, "Zones.shp")));
                Assert.False(File.Exists(Path.Combine(_DirectoryPath, "Overlay.shp")));
            }
        }

        [Fact]
        public void FieldEdits_RefuseClashingNamesAndForeignFields()
        {
            using (var database = ShapefileDatabase.OpenDatabase(_DirectoryPath))
            {
                var parcels = database.OpenFeatureClass("Parcels");
                var flood = database.OpenFeatureClass("Flood");
                // Assert.Throws matches the exact type, so a clashing rename must raise
                // ArgumentException itself. The foreign-field cases below raise
                // ArgumentOutOfRangeException.
                Assert.Throws<ArgumentException>(() => parcels.Fields["name"].Name = "zone");
                // Neither a copy of a Flood field nor the field itself can join Parcels, and a
                // Parcels feature refuses a value for a Flood field.
                Assert.Throws<ArgumentOutOfRangeException>(() => parcels.Fields.Add(new Field(flood.Fields["name"])));
                Assert.Throws<ArgumentOutOfRangeException>(() => parcels.Fields.Add(flood.Fields["level"]));
                Assert.Throws<ArgumentOutOfRangeException>(() => parcels.GetFeatures().First().SetValue(flood.Fields["level"], 1.0));
            }
        }

        private static IEnumerable<string> FieldNames(FeatureClass featureClass)
        {
            return featureClass.Fields.Select(field => field.Name);
        }

        private static string Describe(Feature feature)
        {
            // Values in field order joined by "|", formatted with InvariantCulture; DBNull becomes
            // an empty string.
            return string.Join("|", feature.FeatureClass.Fields.Select(
                field => Convert.ToString(feature.GetValue(field), CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The area counts clockwise rings in and counter-clockwise ones out, as the shapefile
        /// format reads them.
        /// </summary>
        private static string DescribeWithArea(Feature feature)
        {
            double area = 0;
            foreach (var ring in GetRings(feature))
            {
                // Trapezoid sum over each edge. For 0 0,0 10,10 10,10 0 only the top edge counts:
                // (10 + 10) * (10 - 0) / 2 = 100, positive for clockwise. The hole 33 3,37 3,37
                // 7,33 7 gives 12 - 28 = -16, so Pond totals 84.
                for (int i = 0; i < ring.Count; i++)
                {
                    // The modulo joins the last node back to the first, since rings do not repeat
                    // it.
                    var next = ring[(i + 1) % ring.Count];
                    area += (ring[i].Y + next.Y) * (next.X - ring[i].X) / 2;
                }
            }

            return Describe(feature) + "=" + area.ToString(CultureInfo.InvariantCulture);
        }

        private static List<List<POINT>> GetRings(Feature feature)
        {
            var returnValue = new List<List<POINT>>();
            // The cast assumes every feature's geometry is a polygon.
            var rings = ((IPolygon)feature.Geometry).Rings;
            while (rings.MoveNext())
            {
                var ring = new List<POINT>();
                for (int i = 0; i < rings.Current.NodeCount; i++)
                {
                    ring.Add(rings.Current.get_NodeLocation(i));
                }

                returnValue.Add(ring);
            }

            return returnValue;
        }

        private static List<string> AllRings(FeatureClass featureClass)
        {
            // Flattens the rings of all features, in feature order, into strings of "x y" nodes
            // joined by commas.
            return featureClass.GetFeatures().SelectMany(GetRings)
                .Select(ring => string.Join(",", ring.Select(node => node.X + " " + node.Y)))
                .ToList();
        }
    }
}
