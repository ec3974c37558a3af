/*
 * Checks the argument count against the command word, runs the chosen overlay on the directory's
 * database, then disposes that database and opens the directory again. A database stays cached per
 * directory until disposed, so the second open is a new instance and reads the stored result. Exit
 * code 2 means bad arguments. Exit code 1 means an ArgumentException, including the
 * ArgumentOutOfRangeException raised for unknown classes or fields or an existing result name. Any
 * other exception is left uncaught.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PolygonLib;

namespace Melrotra.Gis.Geodatabase.Examples
{
    /// <summary>
    /// Runs MergePolygons or Intersect on a directory of shapefiles, then opens the result from
    /// disk and prints each feature's field values and the node count of each of its rings.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: Overlay <directory> merge <class> <field> <result>\n" +
            "       Overlay <directory> intersect <first class> <field,...> <second class> <field,...> <result>";

        private static int Main(string[] args)
        {
            string resultName;
            // The command word is matched case-sensitively and the count must fit it exactly:
            // "Overlay data merge Parcels zone Zones" gives five arguments and the result name
            // Zones.
            if (args.Length == 5 && args[1] == "merge") resultName = args[4];
            else if (args.Length == 7 && args[1] == "intersect") resultName = args[6];
            else
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                using (var database = ShapefileDatabase.OpenDatabase(args[0]))
                {
                    // Intersect's field lists are split on commas with no trimming, so "name,zone"
                    // gives name and zone, but "name, zone" gives a second name that starts with a
                    // space.
                    if (args[1] == "merge")
                        database.MergePolygons(args[2], args[3], resultName);
                    else
                        database.Intersect(args[2], args[3].Split(','), args[4], args[5].Split(','), resultName);
                }

                using (var database = ShapefileDatabase.OpenDatabase(args[0]))
                {
                    var result = database.OpenFeatureClass(resultName);
                    Console.WriteLine(string.Join(" | ", result.Fields.Select(field => field.Name)) + " | ring nodes");
                    foreach (var feature in result.GetFeatures())
                    {
                        // InvariantCulture prints a value such as 1.5 with a dot, and a DBNull
                        // value prints as an empty cell.
                        var line = result.Fields.Select(field => Convert.ToString(feature.GetValue(field), CultureInfo.InvariantCulture)).ToList();
                        var nodeCounts = new List<int>();
                        var rings = ((IPolygon)feature.Geometry).Rings;
                        while (rings.MoveNext())
                        {
                            nodeCounts.Add(rings.Current.NodeCount);
                        }

                        // A feature with an outer ring and one hole of four nodes each ends its
                        // row with "4, 4".
                        line.Add(string.Join(", ", nodeCounts));
                        Console.WriteLine(string.Join(" | ", line));
                    }
                }
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            return 0;
        }
    }
}
