/*
 * Lists the two geometry kinds, polygons and polylines.
 */
namespace Melrotra.Gis.Geodatabase
{
    public enum GeometryType
    {
        Polygon,
        Polyline
    }
}
