// Stand-in for the PolygonLib topology component: a small working replacement written from the
// calls of Melrotra.Gis.Geodatabase, with only the members it calls. NetTopologySuite does the
// geometry work.
using System.Collections.Generic;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using NtsPolygon = NetTopologySuite.Geometries.Polygon;

namespace PolygonLib
{
    /// <summary>
    /// A node location.
    /// </summary>
    public struct POINT
    {
        public double X;
        public double Y;
    }

    /// <summary>
    /// A geometry of a polygon layer.
    /// </summary>
    public interface IGeometry
    {
    }

    /// <summary>
    /// A closed ring; the last node joins the first, so it is not repeated.
    /// </summary>
    public interface IRing
    {
        int NodeCount { get; }
        void AddNodeAtLocation(ref POINT location);
        POINT get_NodeLocation(int index);
    }

    public interface IRingEnumerator
    {
        bool MoveNext();
        IRing Current { get; }
    }

    public interface IPolygon
    {
        IRing CreateRing();
        IRingEnumerator Rings { get; }
    }

    /// <summary>
    /// A polygon of one layer. Its rings make one area whatever their orientation: a ring inside
    /// another is a hole.
    /// </summary>
    public class Polygon : IGeometry, IPolygon
    {
        private readonly List<Ring> _Rings = new List<Ring>();
        private readonly List<Polygon> _Parents;

        internal Polygon(PolygonLayer polygonLayer, IEnumerable<Polygon> parents)
        {
            PolygonLayer = polygonLayer;
            _Parents = new List<Polygon>(parents);
        }

        public PolygonLayer PolygonLayer { get; private set; }

        /// <summary>
        /// The polygons this one was made from, when its layer records parents.
        /// </summary>
        public IEnumerator<Polygon> Parents
        {
            get
            {
                return _Parents.GetEnumerator();
            }
        }

        public IRingEnumerator Rings
        {
            get
            {
                return new RingEnumerator(_Rings.GetEnumerator());
            }
        }

        public IRing CreateRing()
        {
            var returnValue = new Ring();
            _Rings.Add(returnValue);
            return returnValue;
        }

        internal void ClearParents()
        {
            _Parents.Clear();
        }

        /// <summary>
        /// Each ring toggles the area it encloses, so nested rings give holes and islands.
        /// </summary>
        internal Geometry ToGeometry()
        {
            Geometry returnValue = GeometryFactory.Default.CreatePolygon();
            foreach (var ring in _Rings)
            {
                returnValue = returnValue.SymmetricDifference(ring.ToPolygon());
            }

            return returnValue;
        }

        /// <summary>
        /// Adds the rings of the polygons of an area: outer rings clockwise, holes
        /// counter-clockwise, as the shapefile format wants them.
        /// </summary>
        internal void AddRings(Geometry area)
        {
            for (int i = 0; i < area.NumGeometries; i++)
            {
                var polygon = area.GetGeometryN(i) as NtsPolygon;
                if (polygon != null)
                {
                    AddRing(polygon.Shell, true);
                    foreach (var hole in polygon.Holes)
                    {
                        AddRing(hole, false);
                    }
                }
            }
        }

        private void AddRing(LineString ring, bool clockwise)
        {
            var coordinates = ring.Coordinates;
            var last = coordinates.Length - 1;
            var reverse = Orientation.IsCCW(coordinates) == clockwise;
            var newRing = CreateRing();
            // The closing coordinate repeats the first one and is left out.
            for (int i = 0; i < last; i++)
            {
                var coordinate = coordinates[reverse ? last - i : i];
                var node = new POINT { X = coordinate.X, Y = coordinate.Y };
                newRing.AddNodeAtLocation(ref node);
            }
        }

        private class Ring : IRing
        {
            private readonly List<POINT> _Nodes = new List<POINT>();

            public int NodeCount
            {
                get
                {
                    return _Nodes.Count;
                }
            }

            public void AddNodeAtLocation(ref POINT location)
            {
                _Nodes.Add(location);
            }

            public POINT get_NodeLocation(int index)
            {
                return _Nodes[index];
            }

            internal NtsPolygon ToPolygon()
            {
                var coordinates = new Coordinate[_Nodes.Count + 1];
                for (int i = 0; i < _Nodes.Count; i++)
                {
                    coordinates[i] = new Coordinate(_Nodes[i].X, _Nodes[i].Y);
                }

                coordinates[_Nodes.Count] = coordinates[0].Copy();
                return GeometryFactory.Default.CreatePolygon(coordinates);
            }
        }

        private class RingEnumerator : IRingEnumerator
        {
            private readonly IEnumerator<Ring> _Rings;

            internal RingEnumerator(IEnumerator<Ring> rings)
            {
                _Rings = rings;
            }

            public IRing Current
            {
                get
                {
                    return _Rings.Current;
                }
            }

            public bool MoveNext()
            {
                return _Rings.MoveNext();
            }
        }
    }
}
