// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, tin area (the TIN).
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>
    /// A TIN: a Delaunay triangulation (TinMesh) with node and triangle tags, soft and hard
    /// edges, a data area and a selection. Nodes are numbered from 1: nodes 1-4 lie outside the
    /// data (around the extent given to InitNew), data nodes start at 5. Triangles are numbered
    /// from 1, edges from 1 (edge 3(t-1)+k+1 runs from vertex k to vertex k+1 of triangle t).
    /// A TIN saved with SaveAs, or opened with Open, remembers its folder; StopEditing(true)
    /// writes it back there.
    /// </summary>
    public partial class TinClass : ITinAdvanced3, ITinEdit, ITinSurface3, ITinSelection, IGeoDataset
    {
        internal TinMesh m = new TinMesh();
        private TinMesh saved;
        private bool editing;
        private string path;
        private readonly Dictionary<esriTinElementType, SortedSet<int>> selection = new Dictionary<esriTinElementType, SortedSet<int>>();

        public ISpatialReference SpatialReference { get; set; }

        private SortedSet<int> Selected(esriTinElementType type)
        {
            SortedSet<int> set;
            if (!selection.TryGetValue(type, out set))
            {
                set = new SortedSet<int>();
                selection[type] = set;
            }
            return set;
        }

        internal static WKSPointZ Wks(TinNodeRec n)
        {
            return new WKSPointZ { X = n.X, Y = n.Y, Z = n.Z };
        }

        internal bool ValidNode(int i)
        {
            return i >= 1 && i <= m.NodeCount;
        }

        internal bool ValidTriangle(int t)
        {
            return t >= 1 && t <= m.TriCount;
        }

        internal void FillNode(int i, ITinNode node)
        {
            var n = (TinNodeClass)node;
            if (!ValidNode(i))
            {
                n.SetEmpty();
                return;
            }
            n.Set(this, i, Wks(m.Nodes[i]), m.Nodes[i].Tag, i >= TinMesh.FirstData);
        }

        internal void FillTriangle(int t, ITinTriangle triangle)
        {
            var tri = (TinTriangleClass)triangle;
            if (!ValidTriangle(t))
            {
                tri.SetEmpty();
                return;
            }
            tri.Set(this, t, Wks(m.Nodes[m.Vtx(t, 0)]), Wks(m.Nodes[m.Vtx(t, 1)]), Wks(m.Nodes[m.Vtx(t, 2)]), m.TriTag[t], m.IsData(t));
        }

        internal TinTriangleClass Triangle(int t)
        {
            var tri = new TinTriangleClass();
            FillTriangle(t, tri);
            return tri;
        }

        internal bool Passes(int t, ITinFilter filter)
        {
            return filter == null ? m.IsData(t) : filter.CanPass(Triangle(t));
        }

        // ITin, IGeoDataset

        /// <summary>The box around the data nodes (Z range included); empty with no data nodes.</summary>
        public IEnvelope Extent
        {
            get
            {
                IEnvelope env = new EnvelopeClass();
                if (DataNodeCount == 0)
                {
                    return env;
                }
                var d = m.Nodes.Skip(TinMesh.FirstData).ToList();
                env.PutCoords(d.Min(n => n.X), d.Min(n => n.Y), d.Max(n => n.X), d.Max(n => n.Y));
                env.ZMin = d.Min(n => n.Z);
                env.ZMax = d.Max(n => n.Z);
                return env;
            }
        }

        // ITinAdvanced, ITinAdvanced2, ITinAdvanced3

        public int NodeCount
        {
            get { return m.NodeCount; }
        }

        public int DataNodeCount
        {
            get { return Math.Max(0, m.NodeCount - TinMesh.FirstData + 1); }
        }

        public int TriangleCount
        {
            get { return m.TriCount; }
        }

        public int DataTriangleCount
        {
            get { return Enumerable.Range(1, m.TriCount).Count(m.IsData); }
        }

        public bool HasNodeTagValues
        {
            get { return m.Nodes.Skip(TinMesh.FirstData).Any(n => n.Tag != 0); }
        }

        public bool IsDelaunay
        {
            // Fixed at true in this stub, even after hard or soft edges have been inserted. The
            // ArcObjects TIN reports whether its triangulation really is Delaunay conforming.
            get { return true; }
        }

        public int GetNodeTagValue(int nodeIndex)
        {
            return m.Nodes[nodeIndex].Tag;
        }

        public double GetNodeZ(int nodeIndex)
        {
            return m.Nodes[nodeIndex].Z;
        }

        public void QueryNodeAsPoint(int nodeIndex, IPoint point)
        {
            TinNodeRec n = m.Nodes[nodeIndex];
            point.X = n.X;
            point.Y = n.Y;
            point.Z = n.Z;
        }

        public void QueryElementAsGeometry(esriTinElementType type, int index, IGeometry geometry)
        {
            if (type != esriTinElementType.esriTinNode)
            {
                // Edges and triangles raise NotSupportedException in this stub, and the geometry
                // must be an IPoint or the cast throws. ArcObjects also fills edge and triangle
                // geometries.
                throw new NotSupportedException("Only nodes are returned as geometry.");
            }
            QueryNodeAsPoint(index, (IPoint)geometry);
        }

        /// <summary>Finds the data node nearest in XY; distance gets the planar distance.</summary>
        public void QueryNearestNode(IPoint point, ITinNode node, ref double distance)
        {
            int best = 0;
            double bestD2 = double.MaxValue;
            for (int i = TinMesh.FirstData; i <= m.NodeCount; i++)
            {
                double dx = m.Nodes[i].X - point.X, dy = m.Nodes[i].Y - point.Y;
                if (dx * dx + dy * dy < bestD2)
                {
                    bestD2 = dx * dx + dy * dy;
                    best = i;
                }
            }
            FillNode(best, node);
            if (best > 0)
            {
                distance = Math.Sqrt(bestD2);
            }
        }

        public bool IsVoidZ(double z)
        {
            return double.IsNaN(z);
        }

        /// <summary>The triangle holding the point (a data triangle where the point lies on its edge); empty outside all triangles.</summary>
        public ITinTriangle FindTriangle(IPoint point)
        {
            return Triangle(FindTriangleIndex(point));
        }

        public int FindTriangleIndex(IPoint point)
        {
            return m.LocateData(point.X, point.Y);
        }

        public IEnumTinNode MakeNodeEnumerator(IEnvelope extent, int options, ITinFilter filter)
        {
            // The options argument is ignored in this stub. In ArcObjects it qualifies which
            // elements the enumerator returns.
            return new TinNodeEnum(this, extent, filter, null);
        }

        /// <summary>Enumerates the data triangles that meet the extent (all when null) and pass the filter.</summary>
        public IEnumTinTriangle MakeTriangleEnumerator(IEnvelope extent, int options, ITinFilter filter)
        {
            // Here too the options argument has no effect, unlike in ArcObjects, where it
            // qualifies the triangles returned.
            return new TinTriangleEnum(this, extent, filter, null);
        }

        public void QueryTriangle(int triangleIndex, ITinTriangle triangle)
        {
            FillTriangle(triangleIndex, triangle);
        }

        public void QueryEdge(int edgeIndex, ITinEdge edge)
        {
            var e = (TinEdgeClass)edge;
            int t = (edgeIndex - 1) / 3 + 1, k = (edgeIndex - 1) % 3;
            if (edgeIndex < 1 || !ValidTriangle(t))
            {
                e.SetEmpty();
                return;
            }
            int a = m.Vtx(t, k), b = m.Vtx(t, k + 1), n = m.Nbr(t, k + 2);
            e.Set(this, edgeIndex, Wks(m.Nodes[a]), Wks(m.Nodes[b]), m.EdgeType(a, b), m.IsData(t) || m.IsData(n));
        }

        public void QueryTriangleNodeIndices(int triangleIndex, out int node1, out int node2, out int node3)
        {
            node1 = m.Vtx(triangleIndex, 0);
            node2 = m.Vtx(triangleIndex, 1);
            node3 = m.Vtx(triangleIndex, 2);
        }

        public void QueryTriangleEdgeIndices(int triangleIndex, out int edge1, out int edge2, out int edge3)
        {
            edge1 = 3 * (triangleIndex - 1) + 1;
            edge2 = edge1 + 1;
            edge3 = edge1 + 2;
        }

        /// <summary>Fills indices with the triangles (or nodes) around vertex triangleVertex (0-2) of the triangle.</summary>
        public void QueryElementIndicesAroundNode(esriTinElementType type, int triangleVertex, int triangleIndex, ILongArray indices)
        {
            indices.RemoveAll();
            foreach (var e in m.Around(m.Vtx(triangleIndex, triangleVertex)))
            {
                indices.Add(type == esriTinElementType.esriTinNode ? m.Vtx(e.T, e.K + 1) : e.T);
            }
        }

        /// <summary>One seed triangle per connected region of triangles that pass the filter.</summary>
        public IEnumTinTriangle GetTriangleSeeds(ITinDynamicFilter filter, bool option)
        {
            var seen = new HashSet<int>();
            var seeds = new List<int>();
            for (int t = 1; t <= m.TriCount; t++)
            {
                if (!seen.Contains(t) && Passes(t, filter as ITinFilter))
                {
                    seeds.Add(t);
                    seen.UnionWith(Grow(t, filter as ITinFilter));
                }
            }
            return new TinTriangleEnum(this, null, null, seeds);
        }

        /// <summary>The connected region of triangles that pass the filter, grown from the seed triangle.</summary>
        public ITinPolygon ExtractPolygon(ITinElement seed, ITinFilter filter, bool option)
        {
            if (seed == null || !ValidTriangle(seed.Index))
            {
                return null;
            }
            return new TinPolygonClass(this, Grow(seed.Index, filter));
        }

        internal List<int> Grow(int seed, ITinFilter filter)
        {
            var region = new List<int> { seed };
            var seen = new HashSet<int> { seed };
            for (int i = 0; i < region.Count; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int n = m.Nbr(region[i], k);
                    if (n != 0 && seen.Add(n) && Passes(n, filter))
                    {
                        region.Add(n);
                    }
                }
            }
            return region;
        }

        // ITinEdit

        public bool IsInEditMode
        {
            get { return editing; }
        }

        public void InitNew(IEnvelope extent)
        {
            m.Init(extent.XMin, extent.YMin, extent.XMax, extent.YMax);
            selection.Clear();
            if (extent.SpatialReference != null)
            {
                SpatialReference = extent.SpatialReference;
            }
        }

        public void AddWKSPointZ(ref WKSPointZ point, int tagValue)
        {
            m.AddNode(point.X, point.Y, point.Z, tagValue);
        }

        public void AddPointZ(IPoint point, int tagValue)
        {
            m.AddNode(point.X, point.Y, point.Z, tagValue);
        }

        /// <summary>
        /// Mass points add the shape's vertices as nodes. A soft value fill adds each polygon ring
        /// as soft edges and gives the triangles inside the polygon the tag. A hard line adds the
        /// shape's segments as hard edges (a polygon's rings closed). A given Z replaces the
        /// shape's own.
        /// </summary>
        public void AddShape(IGeometry shape, esriTinSurfaceType type, int tagValue, object zValue)
        {
            double z = zValue == null || zValue == Type.Missing ? double.NaN : Convert.ToDouble(zValue);
            List<List<IPoint>> parts = Parts(shape);
            foreach (List<IPoint> part in parts)
            {
                var ids = part.Select(p => m.AddNode(p.X, p.Y, double.IsNaN(z) ? p.Z : z, type == esriTinSurfaceType.esriTinMassPoint ? tagValue : 0)).ToList();
                if (type != esriTinSurfaceType.esriTinMassPoint)
                {
                    int edge = type == esriTinSurfaceType.esriTinHardLine ? TinMesh.HardEdge : TinMesh.SoftEdge;
                    for (int i = 0; i + 1 < ids.Count; i++)
                    {
                        m.InsertSegment(ids[i], ids[i + 1], edge);
                    }
                    if (ids.Count > 2 && (shape is IPolygon || type == esriTinSurfaceType.esriTinSoftValueFill))
                    {
                        m.InsertSegment(ids[ids.Count - 1], ids[0], edge);
                    }
                }
            }
            if (type == esriTinSurfaceType.esriTinSoftValueFill)
            {
                var rings = parts.Select(p => p.SelectMany(q => new[] { q.X, q.Y }).ToArray()).ToList();
                for (int t = 1; t <= m.TriCount; t++)
                {
                    double x = 0, y = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        x += m.Nodes[m.Vtx(t, k)].X / 3;
                        y += m.Nodes[m.Vtx(t, k)].Y / 3;
                    }
                    if (TinMesh.InRings(rings, x, y))
                    {
                        m.TriTag[t] = tagValue;
                    }
                }
            }
        }

        /// <summary>The points of each part of the shape (a point is one part of one point).</summary>
        private static List<List<IPoint>> Parts(IGeometry shape)
        {
            if (shape is IPoint)
            {
                return new List<List<IPoint>> { new List<IPoint> { (IPoint)shape } };
            }
            var c = shape as IGeometryCollection;
            var collections = c == null ? new[] { (IPointCollection)shape } : Enumerable.Range(0, c.GeometryCount).Select(i => (IPointCollection)c.get_Geometry(i));
            return collections.Select(p => Enumerable.Range(0, p.PointCount).Select(p.get_Point).ToList()).ToList();
        }

        public void SetNodeZ(int nodeIndex, double z)
        {
            TinNodeRec n = m.Nodes[nodeIndex];
            n.Z = z;
            m.Nodes[nodeIndex] = n;
        }

        public void SetNodeTagValue(int nodeIndex, int tagValue)
        {
            TinNodeRec n = m.Nodes[nodeIndex];
            n.Tag = tagValue;
            m.Nodes[nodeIndex] = n;
        }

        public void SetTriangleTagValue(int triangleIndex, int tagValue)
        {
            m.TriTag[triangleIndex] = tagValue;
        }

        public void StartEditing()
        {
            saved = m.Clone();
            editing = true;
        }

        /// <summary>Saving writes the TIN back to its folder; otherwise the edits since StartEditing are dropped.</summary>
        public void StopEditing(bool saveEdits)
        {
            if (saveEdits && path != null)
            {
                Save(path);
            }
            else if (!saveEdits && editing && saved != null)
            {
                m = saved;
            }
            editing = false;
            saved = null;
        }

        public void SaveAs(string path, bool overwrite)
        {
            if (System.IO.Directory.Exists(path) && !overwrite)
            {
                throw new InvalidOperationException("The TIN already exists: " + path);
            }
            Save(path);
            this.path = path;
        }

        // ITinSelection

        public void ClearSelection(esriTinElementType type)
        {
            Selected(type).Clear();
        }

        public void SetSelected(int index, esriTinElementType type, esriTinSelectionType selectionType)
        {
            Selected(type).Add(index);
        }

        public bool IsSelected(int index, esriTinElementType type)
        {
            return Selected(type).Contains(index);
        }

        public void SetSelection(IEnumTinElement elements, esriTinSelectionType selectionType)
        {
            Selected(elements is TinTriangleEnum ? esriTinElementType.esriTinTriangle : esriTinElementType.esriTinNode).UnionWith(((TinEnum)elements).Remaining());
        }

        public IEnumTinElement GetSelection(esriTinElementType type)
        {
            var list = Selected(type).ToList();
            if (type == esriTinElementType.esriTinNode)
            {
                return new TinNodeEnum(this, null, null, list);
            }
            return new TinTriangleEnum(this, null, null, list);
        }
    }
}
