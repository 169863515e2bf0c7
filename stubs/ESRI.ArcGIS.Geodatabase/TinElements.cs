// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, tin area (elements and filters).
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    // Element objects are created empty by the caller and filled by the TIN (QueryNearestNode,
    // QueryTriangle, QueryEdge, enumerators). Index 0 means empty.
    public class TinNodeClass : ITinNode
    {
        private WKSPointZ point;

        public int Index { get; private set; }
        public bool IsInsideDataArea { get; private set; }
        public int TagValue { get; private set; }
        public ITin TheTin { get; private set; }

        public bool IsEmpty
        {
            get { return Index <= 0; }
        }

        public double Z
        {
            get { return point.Z; }
        }

        internal void Set(ITin tin, int index, WKSPointZ p, int tagValue, bool insideDataArea)
        {
            TheTin = tin;
            Index = index;
            point = p;
            TagValue = tagValue;
            IsInsideDataArea = insideDataArea;
        }

        internal void SetEmpty()
        {
            Set(null, 0, new WKSPointZ(), 0, false);
        }

        public void QueryAsPoint(IPoint p)
        {
            p.X = point.X;
            p.Y = point.Y;
            p.Z = point.Z;
        }

        public void QueryAsWKSPointZ(out WKSPointZ p)
        {
            p = point;
        }
    }

    public class TinEdgeClass : ITinEdge
    {
        private WKSPointZ from, to;

        public int Index { get; private set; }
        public bool IsInsideDataArea { get; private set; }
        public int TagValue { get; private set; }
        public ITin TheTin { get; private set; }

        public bool IsEmpty
        {
            get { return Index <= 0; }
        }

        // Planar length of the edge.
        public double Length
        {
            get
            {
                double dx = to.X - from.X, dy = to.Y - from.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }

        internal void Set(ITin tin, int index, WKSPointZ fromNode, WKSPointZ toNode, int tagValue, bool insideDataArea)
        {
            TheTin = tin;
            Index = index;
            from = fromNode;
            to = toNode;
            TagValue = tagValue;
            IsInsideDataArea = insideDataArea;
        }

        internal void SetEmpty()
        {
            Set(null, 0, new WKSPointZ(), new WKSPointZ(), 0, false);
        }
    }

    public class TinTriangleClass : ITinTriangle
    {
        private WKSPointZ a, b, c;

        public int Index { get; private set; }
        public bool IsInsideDataArea { get; private set; }
        public int TagValue { get; private set; }
        public ITin TheTin { get; private set; }

        public bool IsEmpty
        {
            get { return Index <= 0; }
        }

        // Planar area.
        public double Area
        {
            get { return Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2.0; }
        }

        // Slope of the triangle's plane: 100 * rise / run.
        public double SlopePercent
        {
            get
            {
                double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
                double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                if (nz == 0)
                {
                    return double.PositiveInfinity;
                }
                return 100.0 * Math.Sqrt(nx * nx + ny * ny) / Math.Abs(nz);
            }
        }

        internal void Set(ITin tin, int index, WKSPointZ p1, WKSPointZ p2, WKSPointZ p3, int tagValue, bool insideDataArea)
        {
            TheTin = tin;
            Index = index;
            a = p1;
            b = p2;
            c = p3;
            TagValue = tagValue;
            IsInsideDataArea = insideDataArea;
        }

        internal void SetEmpty()
        {
            Set(null, 0, new WKSPointZ(), new WKSPointZ(), new WKSPointZ(), 0, false);
        }

        public void QueryVertices(out WKSPointZ p1, out WKSPointZ p2, out WKSPointZ p3)
        {
            p1 = a;
            p2 = b;
            p3 = c;
        }
    }

    // Passes elements by their tag value (UniqueValue, or LowerBound..UpperBound).
    public class TinValueFilterClass : ITinValueFilter, ITinFilter, ITinDynamicFilter
    {
        public bool DataElementsOnly { get; set; }
        public esriTinBoundType ActiveBound { get; set; }
        public int LowerBound { get; set; }
        public int UpperBound { get; set; }
        public int UniqueValue { get; set; }

        public bool CanPass(ITinElement element)
        {
            throw new NotImplementedException();
        }
    }
}
