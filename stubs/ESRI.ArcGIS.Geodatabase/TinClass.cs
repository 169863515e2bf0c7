// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, tin area (the TIN).
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    // A TIN. Nodes are numbered from 1: nodes 1-4 lie outside the data (placed around the
    // extent given to InitNew), data nodes start at 5. Triangles are numbered from 1.
    // This part keeps nodes, tags, edit state and selection; the triangulation and everything
    // that depends on it is not written yet (NotImplementedException).
    public partial class TinClass : ITinAdvanced3, ITinEdit, ITinSurface3, ITinSelection, IGeoDataset
    {
        private const int FirstDataNode = 5;

        // Index 0 is unused, so a node's index is its position in these lists.
        private readonly List<WKSPointZ> nodes = new List<WKSPointZ>();
        private readonly List<int> nodeTags = new List<int>();
        private readonly Dictionary<esriTinElementType, HashSet<int>> selection = new Dictionary<esriTinElementType, HashSet<int>>();
        private List<WKSPointZ> editNodes;
        private List<int> editNodeTags;
        private bool editing;

        public TinClass()
        {
            Reset(double.NaN, double.NaN, double.NaN, double.NaN);
        }

        public ISpatialReference SpatialReference { get; set; }

        private void Reset(double xMin, double yMin, double xMax, double yMax)
        {
            nodes.Clear();
            nodeTags.Clear();
            selection.Clear();
            double margin = 10.0 * Math.Max(Math.Max(xMax - xMin, yMax - yMin), 1.0);
            nodes.Add(new WKSPointZ());
            nodes.Add(new WKSPointZ { X = xMin - margin, Y = yMin - margin });
            nodes.Add(new WKSPointZ { X = xMax + margin, Y = yMin - margin });
            nodes.Add(new WKSPointZ { X = xMax + margin, Y = yMax + margin });
            nodes.Add(new WKSPointZ { X = xMin - margin, Y = yMax + margin });
            for (int i = 0; i < FirstDataNode; i++)
            {
                nodeTags.Add(0);
            }
        }

        private HashSet<int> Selected(esriTinElementType type)
        {
            HashSet<int> set;
            if (!selection.TryGetValue(type, out set))
            {
                set = new HashSet<int>();
                selection[type] = set;
            }
            return set;
        }

        // ITin, IGeoDataset

        public IEnvelope Extent
        {
            get
            {
                IEnvelope env = new EnvelopeClass();
                if (DataNodeCount == 0)
                {
                    env.SetEmpty();
                    return env;
                }
                double xMin = double.MaxValue, yMin = double.MaxValue, xMax = double.MinValue, yMax = double.MinValue;
                for (int i = FirstDataNode; i < nodes.Count; i++)
                {
                    xMin = Math.Min(xMin, nodes[i].X);
                    yMin = Math.Min(yMin, nodes[i].Y);
                    xMax = Math.Max(xMax, nodes[i].X);
                    yMax = Math.Max(yMax, nodes[i].Y);
                }
                env.PutCoords(xMin, yMin, xMax, yMax);
                return env;
            }
        }

        // ITinAdvanced, ITinAdvanced2, ITinAdvanced3

        public int NodeCount
        {
            get { return nodes.Count - 1; }
        }

        public int DataNodeCount
        {
            get { return nodes.Count - FirstDataNode; }
        }

        public int TriangleCount
        {
            get { throw new NotImplementedException(); }
        }

        public int DataTriangleCount
        {
            get { throw new NotImplementedException(); }
        }

        public bool HasNodeTagValues
        {
            get
            {
                for (int i = FirstDataNode; i < nodeTags.Count; i++)
                {
                    if (nodeTags[i] != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsDelaunay
        {
            get { return true; }
        }

        public int GetNodeTagValue(int nodeIndex)
        {
            return nodeTags[nodeIndex];
        }

        public double GetNodeZ(int nodeIndex)
        {
            return nodes[nodeIndex].Z;
        }

        public void QueryNodeAsPoint(int nodeIndex, IPoint point)
        {
            point.X = nodes[nodeIndex].X;
            point.Y = nodes[nodeIndex].Y;
            point.Z = nodes[nodeIndex].Z;
        }

        public void QueryElementAsGeometry(esriTinElementType type, int index, IGeometry geometry)
        {
            if (type != esriTinElementType.esriTinNode)
            {
                throw new NotImplementedException();
            }
            QueryNodeAsPoint(index, (IPoint)geometry);
        }

        // Finds the data node nearest in XY; distance gets the planar distance.
        public void QueryNearestNode(IPoint point, ITinNode node, ref double distance)
        {
            int best = 0;
            double bestD2 = double.MaxValue;
            for (int i = FirstDataNode; i < nodes.Count; i++)
            {
                double dx = nodes[i].X - point.X, dy = nodes[i].Y - point.Y;
                double d2 = dx * dx + dy * dy;
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    best = i;
                }
            }
            TinNodeClass n = (TinNodeClass)node;
            if (best == 0)
            {
                n.SetEmpty();
                return;
            }
            n.Set(this, best, nodes[best], nodeTags[best], true);
            distance = Math.Sqrt(bestD2);
        }

        public bool IsVoidZ(double z)
        {
            return double.IsNaN(z);
        }

        public double GetNaturalNeighborZ(double x, double y)
        {
            throw new NotImplementedException();
        }

        public ITinTriangle FindTriangle(IPoint point)
        {
            throw new NotImplementedException();
        }

        public int FindTriangleIndex(IPoint point)
        {
            throw new NotImplementedException();
        }

        public IEnumTinNode MakeNodeEnumerator(IEnvelope extent, int options, ITinFilter filter)
        {
            throw new NotImplementedException();
        }

        public IEnumTinTriangle MakeTriangleEnumerator(IEnvelope extent, int options, ITinFilter filter)
        {
            throw new NotImplementedException();
        }

        public void QueryTriangle(int triangleIndex, ITinTriangle triangle)
        {
            throw new NotImplementedException();
        }

        public void QueryEdge(int edgeIndex, ITinEdge edge)
        {
            throw new NotImplementedException();
        }

        public void QueryTriangleNodeIndices(int triangleIndex, out int node1, out int node2, out int node3)
        {
            throw new NotImplementedException();
        }

        public void QueryTriangleEdgeIndices(int triangleIndex, out int edge1, out int edge2, out int edge3)
        {
            throw new NotImplementedException();
        }

        public void QueryElementIndicesAroundNode(esriTinElementType type, int triangleVertex, int triangleIndex, ILongArray indices)
        {
            throw new NotImplementedException();
        }

        public IEnumTinTriangle GetTriangleSeeds(ITinDynamicFilter filter, bool option)
        {
            throw new NotImplementedException();
        }

        public ITinPolygon ExtractPolygon(ITinElement seed, ITinFilter filter, bool option)
        {
            throw new NotImplementedException();
        }

        // ITinEdit

        public bool IsInEditMode
        {
            get { return editing; }
        }

        public void InitNew(IEnvelope extent)
        {
            Reset(extent.XMin, extent.YMin, extent.XMax, extent.YMax);
        }

        public void AddWKSPointZ(ref WKSPointZ point, int tagValue)
        {
            nodes.Add(point);
            nodeTags.Add(tagValue);
        }

        public void AddPointZ(IPoint point, int tagValue)
        {
            WKSPointZ p = new WKSPointZ { X = point.X, Y = point.Y, Z = point.Z };
            AddWKSPointZ(ref p, tagValue);
        }

        public void AddShape(IGeometry shape, esriTinSurfaceType type, int tagValue, object zValue)
        {
            throw new NotImplementedException();
        }

        public void SetNodeZ(int nodeIndex, double z)
        {
            WKSPointZ p = nodes[nodeIndex];
            p.Z = z;
            nodes[nodeIndex] = p;
        }

        public void SetNodeTagValue(int nodeIndex, int tagValue)
        {
            nodeTags[nodeIndex] = tagValue;
        }

        public void SetTriangleTagValue(int triangleIndex, int tagValue)
        {
            throw new NotImplementedException();
        }

        public void StartEditing()
        {
            editNodes = new List<WKSPointZ>(nodes);
            editNodeTags = new List<int>(nodeTags);
            editing = true;
        }

        // Saving writes the TIN back to the path it was opened from (not written yet).
        public void StopEditing(bool saveEdits)
        {
            if (!saveEdits && editing)
            {
                nodes.Clear();
                nodes.AddRange(editNodes);
                nodeTags.Clear();
                nodeTags.AddRange(editNodeTags);
            }
            editing = false;
            editNodes = null;
            editNodeTags = null;
            if (saveEdits)
            {
                throw new NotImplementedException();
            }
        }

        public void SaveAs(string path, bool overwrite)
        {
            throw new NotImplementedException();
        }

        // ISurface, ITinSurface, ITinSurface2, ITinSurface3

        public IPolygon Domain
        {
            get { throw new NotImplementedException(); }
        }

        public double GetElevation(IPoint point)
        {
            throw new NotImplementedException();
        }

        public double get_Z(double x, double y)
        {
            throw new NotImplementedException();
        }

        public IPoint Locate(IRay ray, int hint)
        {
            throw new NotImplementedException();
        }

        public void GetProfile(IGeometry shape, out IGeometry profile, object stepSize)
        {
            throw new NotImplementedException();
        }

        public void DecimateNodes(IEnvelope extent, double zTolerance, bool preserveTags, ref object nodeList, out ITin decimated, ref object info)
        {
            throw new NotImplementedException();
        }

        public ITin Extract(IPolygon polygon, esriTinEdgeType edgeType, int tagValue, bool clip, bool dataOnly)
        {
            throw new NotImplementedException();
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
            throw new NotImplementedException();
        }

        public IEnumTinElement GetSelection(esriTinElementType type)
        {
            throw new NotImplementedException();
        }
    }
}
