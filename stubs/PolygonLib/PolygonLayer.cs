// Stand-in for the PolygonLib topology component: a small working replacement written from the
// calls of Melrotra.Gis.Geodatabase, with only the members it calls. NetTopologySuite does the
// geometry work.
using System.Collections.Generic;
using NetTopologySuite.Geometries;

namespace PolygonLib
{
    /// <summary>
    /// The polygons of one layer of a topology.
    /// </summary>
    public class PolygonLayer
    {
        private readonly List<Polygon> _Polygons = new List<Polygon>();
        private readonly List<Polygon> _NewPolygons = new List<Polygon>();
        private readonly bool _RecordParents;

        internal PolygonLayer(bool recordParents)
        {
            _RecordParents = recordParents;
        }

        /// <summary>
        /// The accepted polygons of the layer.
        /// </summary>
        public IEnumerator<Polygon> Polygons
        {
            get
            {
                return _Polygons.GetEnumerator();
            }
        }

        /// <summary>
        /// Returns an empty polygon for editing; it joins Polygons at AcceptChanges.
        /// </summary>
        public Polygon CreatePolygon()
        {
            var returnValue = new Polygon(this, new Polygon[0]);
            _NewPolygons.Add(returnValue);
            return returnValue;
        }

        public void AcceptChanges()
        {
            _Polygons.AddRange(_NewPolygons);
            _NewPolygons.Clear();
        }

        /// <summary>
        /// A polygon of this layer with the same rings as the given one.
        /// </summary>
        public Polygon CreatePolygonCopy(Polygon polygon)
        {
            var returnValue = AddPolygon(new[] { polygon });
            var rings = polygon.Rings;
            while (rings.MoveNext())
            {
                var ring = rings.Current;
                var copy = returnValue.CreateRing();
                for (int i = 0; i < ring.NodeCount; i++)
                {
                    var node = ring.get_NodeLocation(i);
                    copy.AddNodeAtLocation(ref node);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// One polygon of this layer covering the area of all the given polygons.
        /// </summary>
        public Polygon CreatePolygonSetUnion(IEnumerator<Polygon> polygons, bool removeSourcePolygons)
        {
            var sources = new List<Polygon>();
            var areas = new List<Geometry>();
            while (polygons.MoveNext())
            {
                sources.Add(polygons.Current);
                areas.Add(polygons.Current.ToGeometry());
            }

            var returnValue = AddPolygon(sources);
            returnValue.AddRings(GeometryFactory.Default.BuildGeometry(areas).Union());
            if (removeSourcePolygons)
            {
                foreach (var source in sources)
                {
                    source.PolygonLayer._Polygons.Remove(source);
                }
            }

            return returnValue;
        }

        public void ClearParents()
        {
            foreach (var polygon in _Polygons)
            {
                polygon.ClearParents();
            }
        }

        /// <summary>
        /// Adds an empty polygon made from the given ones, which become its parents when the layer
        /// records parents.
        /// </summary>
        internal Polygon AddPolygon(IEnumerable<Polygon> parents)
        {
            var returnValue = new Polygon(this, _RecordParents ? parents : new Polygon[0]);
            _Polygons.Add(returnValue);
            return returnValue;
        }
    }

    /// <summary>
    /// A set of polygons, such as the ones to join in one union.
    /// </summary>
    public class PolygonSetClass
    {
        private readonly List<Polygon> _Polygons = new List<Polygon>();

        public void Add(Polygon polygon)
        {
            _Polygons.Add(polygon);
        }

        public IEnumerator<Polygon> GetEnumerator()
        {
            return _Polygons.GetEnumerator();
        }
    }
}
