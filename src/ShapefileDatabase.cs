/*
 * Treats a directory of shapefile feature classes as one database, keeping a single instance per
 * directory path in a static cache until that instance is disposed. Each instance creates one
 * topology from its container on first use and shares it with every feature class it opens or
 * creates, so polygon layers from different classes can be combined. MergePolygons groups features
 * by a field value and unions each group into a new class. Intersect overlays two polygon classes
 * and copies chosen attributes from each result polygon's two parents. Both write their result
 * through StoreChanges.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Collections.Generic;

using PolygonLib;

namespace Melrotra.Gis.Geodatabase
{
    public sealed class ShapefileDatabase : IDisposable
    {
        /// <summary>
        /// Keyed by the path after one trailing separator is removed. The default comparer is
        /// ordinal and case-sensitive, so differently cased spellings of one path get separate
        /// instances.
        /// </summary>
        private static readonly Dictionary<string, ShapefileDatabase> _Instances = new Dictionary<string, ShapefileDatabase>();
        public static ShapefileDatabase OpenDatabase(string directoryPath)
        {
            ShapefileDatabase returnValue;
            if (directoryPath == null) throw new ArgumentNullException("directoryPath");
            if (!Directory.Exists(directoryPath))
                throw new ArgumentOutOfRangeException(
                    "directoryPath",
                    "The specified path does not refer to an existing directory");
            // A single trailing separator is stripped so "dir" and "dir\" share one cached
            // instance; only one character is removed, so "dir\\" still differs. A root such as
            // "/" or "C:\" keeps its separator.
            if ((directoryPath.EndsWith(Path.DirectorySeparatorChar.ToString()) || 
                directoryPath.EndsWith(Path.AltDirectorySeparatorChar.ToString())) &&
                directoryPath != Path.GetPathRoot(directoryPath))
            {
                directoryPath = directoryPath.Substring(0, directoryPath.Length - 1);
            }

            // Disposing an instance removes it from this cache, so the next call for that path
            // creates a fresh instance.
            if (!_Instances.TryGetValue(directoryPath, out returnValue))
            {
                returnValue = _Instances[directoryPath] = new ShapefileDatabase(directoryPath);
            }

            return returnValue;
        }

        private bool _Disposed = false;

        /// <summary>
        /// Caches opened and created feature classes by name, so repeated opens of the same name
        /// return the same object.
        /// </summary>
        private readonly Dictionary<string, FeatureClass> _FeatureClasses = new Dictionary<string, FeatureClass>();
        private readonly string _DirectoryPath;

        private TopologyContainer _TopologyContainer = new TopologyContainerClass();
        private Topology _Topology;

        private ShapefileDatabase(string directoryPath)
        {
            _DirectoryPath = directoryPath;
        }

        ~ShapefileDatabase()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // _Disposed is set after cleanup; a second Dispose call does nothing, and
            // ValidateState rejects any later use.
            if (!_Disposed)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                _Disposed = true;
            }
        }

        /// <summary>
        /// Clears the feature class cache, drops this instance from the static cache so the path
        /// can be opened again, and deletes the topology from its container if one was created.
        /// </summary>
        private void Dispose(bool disposing)
        {
            _FeatureClasses.Clear();

            _Instances.Remove(_DirectoryPath);

            // _Topology is set only by the Topology getter, so an instance that never opened or
            // created a class skips this step.
            if (_Topology != null)
            {
                _TopologyContainer.DeleteTopology(_Topology);
                _TopologyContainer = null;
            }
        }

        private void ValidateState()
        {
            if (_Disposed) throw new ObjectDisposedException(ToString());
        }

        public FeatureClass OpenFeatureClass(string name) 
        {
            ValidateState();
            return OpenFeatureClass(name, true);
        }

        public void MergePolygons(
            string featureClassName, 
            string mergingFieldName, 
            string resultFeatureClassName)
        {
            ValidateState();
            // The source class must exist on disk and the result class must not. The field name is
            // checked only for shape here; whether it exists is checked after the class is opened.
            ValidateFeatureClassName(featureClassName, "featureClassName", true);
            Field.ValidateFieldName(mergingFieldName, "mergingFieldName");
            ValidateFeatureClassName(resultFeatureClassName, "resultFeatureClassName", false);

            // validateName is false because the name was validated just above.
            var featureClass = OpenFeatureClass(featureClassName, false);
            if (featureClass.GeometryType != GeometryType.Polygon)
                throw new ArgumentOutOfRangeException(
                    "featureClassName",
                    "The geometry type of the feature class is not Polygon.");

            var mergingFieldIndex = featureClass.Fields.IndexOf(mergingFieldName);
            if (mergingFieldIndex == -1)
                throw new ArgumentOutOfRangeException(
                    "mergingFieldName",
                    "The name does not refer to an existing field of the feature class");

            // Groups features by the raw field value, using the value's Equals and GetHashCode.
            // For example, values 1, 2, 1 give two groups, one of size 2 and one of size 1.
            var featureGroups = new Dictionary<object, List<Feature>>();
            foreach (var feature in featureClass.GetFeatures())
            {
                var attribute = feature.GetValue(mergingFieldIndex);
                List<Feature> features;
                if (!featureGroups.TryGetValue(attribute, out features))
                {
                    features = featureGroups[attribute] = new List<Feature>();
                }

                features.Add(feature);
            }

            var resultFeatureClass = CreateFeatureClass(resultFeatureClassName, GeometryType.Polygon);
            // The single-feature branch below copies values by index, which relies on these copies
            // sitting at the same positions as in the source class.
            foreach (var sourceField in featureClass.Fields)
            {
                var resultField = new Field(sourceField);
                resultFeatureClass.Fields.Add(resultField);
            }

            var resultLayer = (PolygonLayer)resultFeatureClass.GeometryLayer;

            foreach (var attribute in featureGroups.Keys)
            {
                var resultFeature = resultFeatureClass.CreateFeature();

                var featureGroup = featureGroups[attribute];
                // A lone feature keeps all its attributes and gets a copy of its polygon in the
                // result layer. A group of several is unioned, and only the merging field is set,
                // so its other fields keep the new row's defaults.
                if (featureGroup.Count == 1)
                {
                    var sourceFeature = featureGroup[0];
                    resultFeature.Geometry = resultLayer.CreatePolygonCopy((Polygon)sourceFeature.Geometry);
                    var fieldCount = featureClass.Fields.Count;
                    for (int n = 0; n < fieldCount; n++)
                    {
                        resultFeature.SetValue(n, sourceFeature.GetValue(n));
                    }
                }
                else
                {
                    var set = new PolygonSetClass();
                    foreach (var sourceFeature in featureGroup)
                        set.Add((Polygon)sourceFeature.Geometry);

                    resultFeature.Geometry = resultLayer.CreatePolygonSetUnion(set.GetEnumerator(), false);
                    resultFeature.SetValue(mergingFieldIndex, attribute);
                }
            }

            // Nothing is written until this call; the result class was already added to
            // _FeatureClasses by CreateFeatureClass.
            resultFeatureClass.StoreChanges();

        }

        public void Intersect(
            string firstFeatureClassName, 
            IList<string> firstFeatureClassFieldNames,
            string secondFeatureClassName, 
            IList<string> secondFeatureClassFieldNames, 
            string resultFeatureClassName)
        {
            ValidateState();
            ValidateFeatureClassName(firstFeatureClassName, "firstFeatureClassName", true);
            ValidateFeatureClassName(secondFeatureClassName, "secondFeatureClassName", true);
            ValidateFeatureClassName(resultFeatureClassName, "resultFeatureClassName", false);
            var firstFeatureClass = OpenFeatureClass(firstFeatureClassName, false);
            var secondFeatureClass = OpenFeatureClass(secondFeatureClassName, false);
            // Field names are turned into column indices up front, so an unknown name fails before
            // the result class is created.
            var firstFeatureClassFieldIndices = GetFieldIndices(firstFeatureClass, firstFeatureClassFieldNames, "firstFeatureClassFieldNames");
            var secondFeatureClassFieldIndices = GetFieldIndices(secondFeatureClass, secondFeatureClassFieldNames, "secondFeatureClassFieldNames");
            // Result fields are the first class's chosen fields followed by the second's. A result
            // column index is therefore i for the first list and the first list's count plus i for
            // the second, as used in the loops below.
            var resultFeatureClass = CreateFeatureClass(resultFeatureClassName, GeometryType.Polygon);
            foreach (var fieldIndex in firstFeatureClassFieldIndices)
            {
                resultFeatureClass.Fields.Add(new Field(firstFeatureClass.Fields[fieldIndex]));
            }

            foreach (var fieldIndex in secondFeatureClassFieldIndices)
            {
                var newField = new Field(secondFeatureClass.Fields[fieldIndex]);
                // A clash with a name already in the result gets one leading underscore; for
                // example, both lists naming AREA give AREA and _AREA.
                if (resultFeatureClass.Fields.Contains(newField.Name)) newField.Name = "_" + newField.Name;
                resultFeatureClass.Fields.Add(newField);
            }

            var firstLayer = (PolygonLayer)firstFeatureClass.GeometryLayer;
            var secondLayer = (PolygonLayer)secondFeatureClass.GeometryLayer;

            // The intersection is built as a new layer of the shared topology. The empty layer
            // made when the result class was created is deleted and replaced by it.
            var newLayer = Topology.CreatePolygonLayersIntersection(firstLayer, secondLayer, true);
            Topology.DeletePolygonLayer((PolygonLayer)resultFeatureClass.GeometryLayer);
            resultFeatureClass.GeometryLayer = newLayer;
            var polygons = newLayer.Polygons;
            while (polygons.MoveNext())
            {
                var resultFeature = resultFeatureClass.CreateFeature();
                var polygon = polygons.Current;
                resultFeature.Geometry = polygon;

                // Each intersection polygon is expected to have one parent from each input layer.
                // Any parent that is not from the first layer is taken as the second.
                Polygon firstParent = null;
                Polygon secondParent = null;
                var parents = polygon.Parents;
                while (parents.MoveNext())
                {
                    var parent = parents.Current;
                    if (parent.PolygonLayer == firstLayer)
                    {
                        Debug.Assert(firstParent == null);
                        firstParent = parent;
                    }
                    else
                    {
                        Debug.Assert(secondParent == null);
                        secondParent = parent;
                    }
                }

                // The first lookup on each input class builds its geometry map, so lookups for
                // later polygons are dictionary hits.
                var firstParentFeature = firstFeatureClass.GetFeature(firstParent);
                for (int i = 0; i < firstFeatureClassFieldIndices.Length; i++)
                {
                    resultFeature.SetValue(i, firstParentFeature.GetValue(firstFeatureClassFieldIndices[i]));
                }

                var secondParentFeature = secondFeatureClass.GetFeature(secondParent);
                for (int i = 0; i < secondFeatureClassFieldIndices.Length; i++)
                {
                    resultFeature.SetValue(
                        i + firstFeatureClassFieldIndices.Length,
                        secondParentFeature.GetValue(secondFeatureClassFieldIndices[i]));
                }
            }

            // The maps and parent links are needed only during the loop. Clearing them releases
            // their references and makes the next GetFeature rebuild the map from current
            // geometries.
            firstFeatureClass.ClearGeometryToFeatureMap();
            secondFeatureClass.ClearGeometryToFeatureMap();
            newLayer.ClearParents();

            resultFeatureClass.StoreChanges();
        }

        private static int[] GetFieldIndices(
            FeatureClass featureClass, 
            IList<string> fieldNames, string paramName)
        {
            // An empty name list gives an empty array, so no fields are copied from that class.
            int[] returnValue = new int[fieldNames.Count];
            for (int i = 0; i < returnValue.Length; i++)
            {
                returnValue[i] = featureClass.Fields.IndexOf(fieldNames[i]);
                if (returnValue[i] == -1)
                {
                    throw new ArgumentOutOfRangeException(paramName, "A name does not refer to an existing field");
                }
            }

            return returnValue;
        }

        private FeatureClass OpenFeatureClass(string name, bool validateName)
        {
            FeatureClass returnValue;

            if (validateName)
            {
                ValidateFeatureClassName(name, "name", true);
            }

            if (!_FeatureClasses.TryGetValue(name, out returnValue))
            {
                // Classes opened here use the shared Topology, which is created on first access.
                returnValue = _FeatureClasses[name] = new ShapefileFeatureClass(_DirectoryPath, name, Topology);
            }

            return returnValue;
        }

        private FeatureClass CreateFeatureClass(string name, GeometryType geometryType)
        {
            ValidateFeatureClassName(name, "name", false);
            // Indexer assignment replaces any cached entry with the same name; the line above has
            // just checked that the name does not exist on disk.
            FeatureClass featureClass = _FeatureClasses[name] = new ShapefileFeatureClass(_DirectoryPath, name, geometryType, Topology);

            return featureClass;
        }

        private Topology Topology
        {
            get
            {
                // Created on first access and reused after that; Dispose deletes it from the
                // container.
                return _Topology ?? (_Topology = _TopologyContainer.CreateTopology());
            }
        }

        private void ValidateFeatureClassName(string featureClassName, string paramName, bool existingFeatureClass)
        {
            if (featureClassName == null) throw new ArgumentNullException(paramName);
            if (featureClassName.Trim().Length == 0)
                throw new ArgumentOutOfRangeException(paramName, "The name is empty or contains only white-space characters.");

            // existingFeatureClass says which answer is required: true demands that the class
            // exists, false that it does not. Either mismatch throws with the matching message.
            var exists = ShapefileFeatureClass.FeatureClassExists(_DirectoryPath, featureClassName);
            if (existingFeatureClass != exists)
                throw new ArgumentOutOfRangeException(paramName, string.Format("The '{0}' feature class {1}.",
                    featureClassName,
                    existingFeatureClass ? "does not exist" : "already exists"));
        }
    }
}
