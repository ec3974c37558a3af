/*
 * Abstract base for a table of features. Init binds a DataTable, creates a polygon layer in the
 * given topology and wraps every existing row in a Feature. CreateFeature adds a row to the table
 * and a matching Feature, so the table rows and the feature list grow together. GetFeature maps a
 * geometry back to its feature through a dictionary built on demand, which callers drop with
 * ClearGeometryToFeatureMap. Subclasses supply StoreChanges.
 */
using System;
using System.Data;
using System.Collections.Generic;

using PolygonLib;

namespace Melrotra.Gis.Geodatabase
{
    public abstract class FeatureClass
    {
        private readonly List<Feature> _Features = new List<Feature>();
        private FieldCollection _Fields;
        /// <summary>
        /// Null until the first GetFeature call and again after ClearGeometryToFeatureMap.
        /// </summary>
        private Dictionary<IGeometry, Feature> _GeometryToFeatureMap;

        protected FeatureClass()
        {
        }

        public abstract void StoreChanges();

        public string Name { get { return DataTable != null ? DataTable.TableName : null; } }

        public FieldCollection Fields
        {
            get 
            {
                // Stays null while DataTable is unset, that is before Init. After Init the
                // collection is built once over the table's Columns and then reused.
                if (_Fields == null && DataTable != null)
                {
                    _Fields = new FieldCollection(DataTable.Columns);
                }

                return _Fields;
            }
        }

        public GeometryType GeometryType { get; private set; }

        public IEnumerable<Feature> GetFeatures()
        {
            return _Features;
        }

        public Feature CreateFeature()
        {
            // Requires Init to have run, because DataTable is null before that.
            var dataRow = DataTable.NewRow();
            DataTable.Rows.Add(dataRow);

            var feature = new Feature(this, dataRow);
            _Features.Add(feature);

            return feature;
        }

        internal void Init(DataTable dataTable, GeometryType geometryType, Topology topology)
        {
            if (dataTable == null) throw new ArgumentNullException("dataTable");
            if (topology == null) throw new ArgumentNullException("topology");
            // Only Polygon is accepted. The layer is created before any other state is set, so a
            // rejected type leaves the class unchanged.
            switch (geometryType)
            {
                case GeometryType.Polygon: GeometryLayer = topology.CreatePolygonLayer(true); break;
                default:
                    throw new ArgumentOutOfRangeException("geometryType", "The geometry type is not supported");
            }

            this.GeometryType = geometryType;
            DataTable = dataTable;
            var count = DataTable.Rows.Count;
            for (int i = 0; i < count; i++)
            {
                _Features.Add(new Feature(this, DataTable.Rows[i]));
            }
        }

        /// <summary>
        /// The map is cached until ClearGeometryToFeatureMap; features created or given new
        /// geometry afterwards are missed until it is cleared.
        /// </summary>
        internal Feature GetFeature(IGeometry geometry)
        {
            if (_GeometryToFeatureMap == null)
            {
                _GeometryToFeatureMap = new Dictionary<IGeometry, Feature>(_Features.Count);
                foreach (var feature in _Features)
                {
                    if (feature.Geometry != null)
                    {
                        // Uses indexer assignment rather than Add, so if two features share one
                        // geometry reference, the later one wins instead of throwing.
                        _GeometryToFeatureMap[feature.Geometry] = feature;
                    }
                }
            }

            // Throws KeyNotFoundException when no feature in the map holds this geometry.
            return _GeometryToFeatureMap[geometry];
        }

        internal void ClearGeometryToFeatureMap()
        {
            _GeometryToFeatureMap = null;
        }

        internal DataTable DataTable { get; private set; }
        internal object GeometryLayer { get; set; }
    }
}
