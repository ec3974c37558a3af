// Stand-in for the PolygonLib topology component: a small working replacement written from the
// calls of Melrotra.Gis.Geodatabase, with only the members it calls. NetTopologySuite does the
// geometry work.
using System;
using System.Collections.Generic;
using NetTopologySuite.Geometries;

namespace PolygonLib
{
    /// <summary>
    /// Polygon layers that can be overlaid with one another.
    /// </summary>
    public class Topology
    {
        private readonly List<PolygonLayer> _PolygonLayers = new List<PolygonLayer>();

        internal Topology()
        {
        }

        /// <summary>
        /// With recordParents, each polygon that the layer makes from others keeps them as its
        /// Parents until ClearParents.
        /// </summary>
        public PolygonLayer CreatePolygonLayer(bool recordParents)
        {
            var returnValue = new PolygonLayer(recordParents);
            _PolygonLayers.Add(returnValue);
            return returnValue;
        }

        /// <summary>
        /// A new layer with one polygon for each pair of polygons of the two layers whose overlap
        /// has area; its parents are the polygon of the first layer and that of the second.
        /// </summary>
        public PolygonLayer CreatePolygonLayersIntersection(PolygonLayer firstLayer, PolygonLayer secondLayer, bool recordParents)
        {
            if (!_PolygonLayers.Contains(firstLayer) || !_PolygonLayers.Contains(secondLayer))
                throw new ArgumentException("A layer does not belong to this topology.");

            var secondPolygons = new List<Polygon>();
            var secondAreas = new List<Geometry>();
            var polygons = secondLayer.Polygons;
            while (polygons.MoveNext())
            {
                secondPolygons.Add(polygons.Current);
                secondAreas.Add(polygons.Current.ToGeometry());
            }

            var returnValue = CreatePolygonLayer(recordParents);
            polygons = firstLayer.Polygons;
            while (polygons.MoveNext())
            {
                var firstArea = polygons.Current.ToGeometry();
                for (int i = 0; i < secondPolygons.Count; i++)
                {
                    var overlap = firstArea.Intersection(secondAreas[i]);
                    if (overlap.Area > 0)
                    {
                        returnValue.AddPolygon(new[] { polygons.Current, secondPolygons[i] }).AddRings(overlap);
                    }
                }
            }

            return returnValue;
        }

        public void DeletePolygonLayer(PolygonLayer polygonLayer)
        {
            _PolygonLayers.Remove(polygonLayer);
        }

        internal void DeletePolygonLayers()
        {
            _PolygonLayers.Clear();
        }
    }

    public interface TopologyContainer
    {
        Topology CreateTopology();
        void DeleteTopology(Topology topology);
    }

    /// <summary>
    /// Makes topologies; deleting one deletes its layers.
    /// </summary>
    public class TopologyContainerClass : TopologyContainer
    {
        public Topology CreateTopology()
        {
            return new Topology();
        }

        public void DeleteTopology(Topology topology)
        {
            topology.DeletePolygonLayers();
        }
    }
}
