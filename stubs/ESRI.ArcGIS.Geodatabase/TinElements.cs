// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, tin area (elements and filters).
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    // Element objects are created empty by the caller and filled by the TIN (QueryNearestNode,
    // QueryTriangle, QueryEdge, enumerators). Index 0 means empty.
    public abstract class TinElement
    {
        public int Index { get; private set; }
        public bool IsInsideDataArea { get; private set; }
        public int TagValue { get; private set; }
        public ITin TheTin { get; private set; }

        public bool IsEmpty
        {
            get { return Index <= 0; }
        }

        protected void SetElement(ITin tin, int index, int tagValue, bool insideDataArea)
        {
            TheTin = tin;
            Index = index;
            TagValue = tagValue;
            IsInsideDataArea = insideDataArea;
        }
    }

    public class TinNodeClass : TinElement, ITinNode
    {
        private WKSPointZ point;

        public double Z
        {
            get { return point.Z; }
        }

        internal void Set(ITin tin, int index, WKSPointZ p, int tagValue, bool insideDataArea)
        {
            SetElement(tin, index, tagValue, insideDataArea);
            point = p;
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

    public class TinEdgeClass : TinElement, ITinEdge
    {
        private WKSPointZ from, to;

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
            SetElement(tin, index, tagValue, insideDataArea);
            from = fromNode;
            to = toNode;
        }

        internal void SetEmpty()
        {
            Set(null, 0, new WKSPointZ(), new WKSPointZ(), 0, false);
        }
    }

    public class TinTriangleClass : TinElement, ITinTriangle
    {
        private WKSPointZ a, b, c;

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
            SetElement(tin, index, tagValue, insideDataArea);
            a = p1;
            b = p2;
            c = p3;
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

    /// <summary>Passes elements whose tag lies in LowerBound..UpperBound (UniqueValue sets both), inside the data area when DataElementsOnly.</summary>
    public class TinValueFilterClass : ITinValueFilter, ITinFilter, ITinDynamicFilter
    {
        private int unique;

        public bool DataElementsOnly { get; set; }
        /// <summary>
        /// ActiveBound is stored but never read in this stub: CanPass always tests the tag against
        /// both LowerBound and UpperBound, whereas in ArcObjects ActiveBound chooses which of the
        /// bounds the value filter applies.
        /// </summary>
        public esriTinBoundType ActiveBound { get; set; }
        public int LowerBound { get; set; }
        public int UpperBound { get; set; }

        public int UniqueValue
        {
            get { return unique; }
            set
            {
                unique = value;
                LowerBound = value;
                UpperBound = value;
            }
        }

        public bool CanPass(ITinElement element)
        {
            return !element.IsEmpty && (!DataElementsOnly || element.IsInsideDataArea) && element.TagValue >= LowerBound && element.TagValue <= UpperBound;
        }
    }

    /// <summary>
    /// Data elements in index order, inside an extent (copied when made) and passing a filter, or
    /// a fixed list. Elements are tested as they are reached, so elements added meanwhile are
    /// included.
    /// </summary>
    internal abstract class TinEnum : IEnumTinElement
    {
        protected readonly TinClass tin;
        protected readonly double[] box;
        protected readonly ITinFilter filter;
        private readonly List<int> list;
        private int next;

        protected TinEnum(TinClass tin, IEnvelope extent, ITinFilter filter, List<int> list, int first)
        {
            this.tin = tin;
            this.filter = filter;
            this.list = list;
            box = extent == null ? null : new[] { extent.XMin, extent.YMin, extent.XMax, extent.YMax };
            next = list == null ? first : 0;
        }

        /// <summary>The highest index the TIN has now.</summary>
        protected abstract int Last { get; }

        /// <summary>Whether element i lies in the extent and passes the filter.</summary>
        protected abstract bool Passes(int i);

        protected int Next()
        {
            if (list != null)
            {
                return next < list.Count ? list[next++] : 0;
            }
            while (next <= Last)
            {
                int i = next++;
                if (Passes(i))
                {
                    return i;
                }
            }
            return 0;
        }

        internal List<int> Remaining()
        {
            var rest = new List<int>();
            for (int i = Next(); i != 0; i = Next())
            {
                rest.Add(i);
            }
            return rest;
        }
    }

    internal class TinNodeEnum : TinEnum, IEnumTinNode
    {
        public TinNodeEnum(TinClass tin, IEnvelope extent, ITinFilter filter, List<int> list)
            : base(tin, extent, filter, list, TinMesh.FirstData)
        {
        }

        protected override int Last
        {
            get { return tin.NodeCount; }
        }

        public void QueryNext(ITinNode node)
        {
            tin.FillNode(Next(), node);
        }

        protected override bool Passes(int i)
        {
            TinNodeRec r = tin.m.Nodes[i];
            if (box != null && !(r.X >= box[0] && r.X <= box[2] && r.Y >= box[1] && r.Y <= box[3]))
            {
                return false;
            }
            var n = new TinNodeClass();
            tin.FillNode(i, n);
            return filter == null || filter.CanPass(n);
        }
    }

    /// <summary>Data triangles that meet the extent; NextTriangleStrip hands out the remaining triangles as strips, each triangle once.</summary>
    internal class TinTriangleEnum : TinEnum, IEnumTinTriangle
    {
        private List<int> order;
        private HashSet<int> pending;
        private int at;

        public TinTriangleEnum(TinClass tin, IEnvelope extent, ITinFilter filter, List<int> list)
            : base(tin, extent, filter, list, 1)
        {
        }

        protected override int Last
        {
            get { return tin.m.TriCount; }
        }

        public void QueryNext(ITinTriangle triangle)
        {
            tin.FillTriangle(Next(), triangle);
        }

        protected override bool Passes(int t)
        {
            TinMesh m = tin.m;
            if (!m.IsData(t) || (filter != null && !filter.CanPass(tin.Triangle(t))))
            {
                return false;
            }
            if (box == null)
            {
                return true;
            }
            var n = Enumerable.Range(0, 3).Select(k => m.Nodes[m.Vtx(t, k)]).ToList();
            return !(n.Max(p => p.X) < box[0] || n.Min(p => p.X) > box[2] || n.Max(p => p.Y) < box[1] || n.Min(p => p.Y) > box[3]);
        }

        /// <summary>
        /// The next strip of at most maxLength nodes (at least one triangle): every three
        /// consecutive nodes are one triangle, each following the last across its newest edge.
        /// Null when every triangle has been handed out.
        /// </summary>
        public ITinNodeArray NextTriangleStrip(int maxLength)
        {
            if (order == null)
            {
                order = Remaining();
                pending = new HashSet<int>(order);
            }
            while (at < order.Count && !pending.Contains(order[at]))
            {
                at++;
            }
            if (at >= order.Count)
            {
                return null;
            }
            TinMesh m = tin.m;
            int t = order[at], r = 0;
            for (int k = 0; k < 3; k++)
            {
                if (pending.Contains(m.Nbr(t, k)))
                {
                    r = k;
                    break;
                }
            }
            var strip = new List<int> { m.Vtx(t, r), m.Vtx(t, r + 1), m.Vtx(t, r + 2) };
            pending.Remove(t);
            while (strip.Count < maxLength)
            {
                int p = strip[strip.Count - 2], q = strip[strip.Count - 1];
                int k = 3 - m.PosOf(t, p) - m.PosOf(t, q);
                int u = m.Nbr(t, k);
                if (!pending.Contains(u))
                {
                    break;
                }
                strip.Add(m.Vtx(u, 3 - m.PosOf(u, p) - m.PosOf(u, q)));
                pending.Remove(u);
                t = u;
            }
            var nodes = new TinNodeArray();
            foreach (int i in strip)
            {
                var n = new TinNodeClass();
                tin.FillNode(i, n);
                nodes.Items.Add(n);
            }
            return nodes;
        }
    }

    internal class TinNodeArray : ITinNodeArray
    {
        internal readonly List<ITinNode> Items = new List<ITinNode>();

        public int Count
        {
            get { return Items.Count; }
        }

        public ITinNode get_Element(int index)
        {
            return Items[index];
        }
    }

    /// <summary>A connected set of triangles (from ExtractPolygon) and its outline.</summary>
    internal class TinPolygonClass : ITinPolygon
    {
        private readonly TinClass tin;
        private readonly List<int> triangles;

        public TinPolygonClass(TinClass tin, List<int> triangles)
        {
            this.tin = tin;
            this.triangles = triangles;
        }

        public IEnumTinTriangle AsTriangles()
        {
            return new TinTriangleEnum(tin, null, null, new List<int>(triangles));
        }

        public IPolygon AsPolygon(ISpatialReference spatialReference, bool includeZ)
        {
            return tin.Outline(triangles, spatialReference ?? tin.SpatialReference, includeZ);
        }
    }
}
