/*
 * Stores a polygon feature class as a .shp geometry file plus attribute data handled by Dbf, both
 * in one directory. Both internal constructors chain to the private one, which fixes the paths,
 * and then call Init. One passes an empty DataTable for a class that does not exist yet. The other
 * passes the table read by Dbf.Read, then loads the polygons into the geometry layer and assigns
 * them to features by position. StoreChanges rewrites the attributes and then every feature's
 * polygon.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using PolygonLib;
using Melrotra.Gis.Geodatabase.ShapefileFormat;
using System.Diagnostics;


namespace Melrotra.Gis.Geodatabase
{
    internal class ShapefileFeatureClass : FeatureClass
    {
        private const string ShpExt = ".shp";
        private readonly string _ShpFilePath;
        private readonly string _DirectoryPath;

        internal static bool FeatureClassExists(string directoryPath, string featureClassName)
        {
            return File.Exists(GetShpFilePath(directoryPath, featureClassName));
        }

        private static string GetShpFilePath(string directoryPath, string featureClassName)
        {
            Debug.Assert(directoryPath != null);
            Debug.Assert(featureClassName != null);

            // For example, directory "data" and name "roads" give "data\roads.shp" on Windows.
            return Path.Combine(directoryPath, featureClassName + ShpExt);
        }

        public override void StoreChanges()
        {
            Dbf.Create(_DirectoryPath, this.DataTable);

            List<Polygon> polygons = new List<Polygon>();
            foreach (Feature f in this.GetFeatures())
            {
                // Each geometry is cast to Polygon, so a feature holding any other geometry type
                // throws InvalidCastException here, before the .shp file is rewritten.
                polygons.Add((Polygon)f.Geometry);
            }

            PolygonShapeFile.Write(_ShpFilePath, polygons);
        }

        internal ShapefileFeatureClass(string directoryPath, string featureClassName, GeometryType geometryType, Topology topology)
            : this(directoryPath, featureClassName)
        {
            Debug.Assert(!ShapefileFeatureClass.FeatureClassExists(directoryPath, featureClassName));
            Debug.Assert(topology != null);

            this.Init(new DataTable(featureClassName), geometryType, topology);
        }

        internal ShapefileFeatureClass(string directoryPath, string featureClassName, Topology topology)
            : this(directoryPath, featureClassName)
        {
            Debug.Assert(ShapefileFeatureClass.FeatureClassExists(directoryPath, featureClassName));
            Debug.Assert(topology != null);

            DataTable dataTable = Dbf.Read(_DirectoryPath, featureClassName);
            this.Init(dataTable, GeometryType.Polygon, topology); 

            // The polygons are created inside this class's own layer, in the file's record order.
            IList<Polygon> polygons = PolygonShapeFile.Read(_ShpFilePath, (PolygonLayer)this.GeometryLayer);
            // A failure in AcceptChanges is reported only through Debug.Fail, and loading
            // continues.
            try
            {
                ((PolygonLayer)this.GeometryLayer).AcceptChanges();
            } 
            catch (Exception e)
            {
                Debug.Fail(e.ToString());
            }

            // Associate geometries with features
            int i = 0;
            // The i-th record is paired with the i-th feature from GetFeatures, so the .shp record
            // order must match the attribute row order. If there are more features than records,
            // the list indexer throws ArgumentOutOfRangeException.
            foreach (Feature f in this.GetFeatures())
            {
                f.Geometry = polygons[i++];
            }
        }

        private ShapefileFeatureClass(string directoryPath, string featureClassName)
        {
            _DirectoryPath = directoryPath;
            _ShpFilePath = GetShpFilePath(directoryPath, featureClassName);
        }
    } // class ShapefileFeatureClass
} // namespace
