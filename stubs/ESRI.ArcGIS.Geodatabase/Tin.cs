// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, tin area.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    // Node indices start at 1; nodes 1-4 lie outside the data, data nodes start at 5.
    // Triangle and edge indices start at 1.
    public interface ITin
    {
        IEnvelope Extent { get; }
    }

    public interface ITinAdvanced : ITin
    {
        int NodeCount { get; }
        int GetNodeTagValue(int nodeIndex);
        IEnumTinTriangle GetTriangleSeeds(ITinDynamicFilter filter, bool option);
        ITinPolygon ExtractPolygon(ITinElement seed, ITinFilter filter, bool option);
    }

    public interface ITinAdvanced2 : ITinAdvanced
    {
        int DataNodeCount { get; }
        int TriangleCount { get; }
        int DataTriangleCount { get; }
        bool HasNodeTagValues { get; }
        bool IsDelaunay { get; }
        double GetNodeZ(int nodeIndex);
        bool IsVoidZ(double z);
        double GetNaturalNeighborZ(double x, double y);
        ITinTriangle FindTriangle(IPoint point);
        int FindTriangleIndex(IPoint point);
        IEnumTinNode MakeNodeEnumerator(IEnvelope extent, int options, ITinFilter filter);
        IEnumTinTriangle MakeTriangleEnumerator(IEnvelope extent, int options, ITinFilter filter);
        void QueryNearestNode(IPoint point, ITinNode node, ref double distance);
        void QueryNodeAsPoint(int nodeIndex, IPoint point);
        void QueryTriangle(int triangleIndex, ITinTriangle triangle);
        void QueryEdge(int edgeIndex, ITinEdge edge);
        void QueryElementAsGeometry(esriTinElementType type, int index, IGeometry geometry);
        void QueryTriangleNodeIndices(int triangleIndex, out int node1, out int node2, out int node3);
        void QueryTriangleEdgeIndices(int triangleIndex, out int edge1, out int edge2, out int edge3);
    }

    public interface ITinAdvanced3 : ITinAdvanced2
    {
        void QueryElementIndicesAroundNode(esriTinElementType type, int triangleVertex, int triangleIndex, ILongArray indices);
    }

    public interface ITinEdit
    {
        bool IsInEditMode { get; }
        void InitNew(IEnvelope extent);
        void AddPointZ(IPoint point, int tagValue);
        void AddWKSPointZ(ref WKSPointZ point, int tagValue);
        void AddShape(IGeometry shape, esriTinSurfaceType type, int tagValue, object zValue);

        /// <summary>
        /// This by-reference overload only hands zValue on by value to the other overload, so
        /// nothing the implementation does to it reaches the caller's variable. ArcObjects declares
        /// AddShape with the by-reference parameter alone.
        /// </summary>
        void AddShape(IGeometry shape, esriTinSurfaceType type, int tagValue, ref object zValue)
        {
            AddShape(shape, type, tagValue, zValue);
        }

        void SetNodeZ(int nodeIndex, double z);
        void SetNodeTagValue(int nodeIndex, int tagValue);
        void SetTriangleTagValue(int triangleIndex, int tagValue);
        void StartEditing();
        void StopEditing(bool saveEdits);
        void SaveAs(string path, bool overwrite);
    }

    public interface ISurface
    {
        IPolygon Domain { get; }
        double GetElevation(IPoint point);
        double get_Z(double x, double y);
        bool IsVoidZ(double z);
        IPoint Locate(IRay ray, int hint);
        void GetProfile(IGeometry shape, out IGeometry profile, object stepSize);

        /// <summary>
        /// As with AddShape, the by-reference overload passes stepSize on by value, so it never
        /// comes back changed. The ArcObjects member takes stepSize by reference only.
        /// </summary>
        void GetProfile(IGeometry shape, out IGeometry profile, ref object stepSize)
        {
            GetProfile(shape, out profile, stepSize);
        }
    }

    public interface ITinSurface : ISurface { }

    public interface ITinSurface2 : ITinSurface
    {
        void DecimateNodes(IEnvelope extent, double zTolerance, bool preserveTags, ref object nodeList, out ITin decimated, ref object info);
    }

    public interface ITinSurface3 : ITinSurface2
    {
        ITin Extract(IPolygon polygon, esriTinEdgeType edgeType, int tagValue, bool clip, bool dataOnly);
    }

    public interface ITinElement
    {
        int Index { get; }
        bool IsEmpty { get; }
        bool IsInsideDataArea { get; }
        int TagValue { get; }
        ITin TheTin { get; }
    }

    public interface ITinEdge : ITinElement
    {
        double Length { get; }
    }

    public interface ITinNode : ITinElement
    {
        double Z { get; }
        void QueryAsPoint(IPoint point);
        void QueryAsWKSPointZ(out WKSPointZ point);
    }

    public interface ITinTriangle : ITinElement
    {
        double Area { get; }
        double SlopePercent { get; }
        void QueryVertices(out WKSPointZ p1, out WKSPointZ p2, out WKSPointZ p3);
    }

    // Implemented by the project's own filter classes: keep exactly these members.
    public interface ITinFilter
    {
        bool DataElementsOnly { get; set; }
        bool CanPass(ITinElement element);
    }

    public interface ITinValueFilter
    {
        bool DataElementsOnly { get; set; }
        esriTinBoundType ActiveBound { get; set; }
        int LowerBound { get; set; }
        int UpperBound { get; set; }
        int UniqueValue { get; set; }
    }

    public interface ITinDynamicFilter { }

    public interface ITinNodeArray
    {
        int Count { get; }
        ITinNode get_Element(int index);
    }

    public interface ITinPolygon
    {
        IPolygon AsPolygon(ISpatialReference spatialReference, bool includeZ);
        IEnumTinTriangle AsTriangles();
    }

    public interface ITinSelection
    {
        void ClearSelection(esriTinElementType type);
        void SetSelected(int index, esriTinElementType type, esriTinSelectionType selectionType);
        bool IsSelected(int index, esriTinElementType type);
        void SetSelection(IEnumTinElement elements, esriTinSelectionType selectionType);
        IEnumTinElement GetSelection(esriTinElementType type);
    }

    public interface IEnumTinElement { }

    public interface IEnumTinNode : IEnumTinElement
    {
        void QueryNext(ITinNode node);
    }

    public interface IEnumTinTriangle : IEnumTinElement
    {
        void QueryNext(ITinTriangle triangle);
        ITinNodeArray NextTriangleStrip(int maxLength);
    }

    public enum esriTinBoundType
    {
        esriTinCompleteBound = 0,
        esriTinHardClip = 1,
        esriTinEraseArea = 2
    }

    public enum esriTinEdgeType
    {
        esriTinSoftEdge = 0
    }

    public enum esriTinElementType
    {
        esriTinNode = 1,
        esriTinTriangle = 3,
        esriTinTriangleElementType = esriTinTriangle
    }

    public enum esriTinPointSelectionMethod
    {
        esriTinAllPoints = 0,
        esriTinPointSelection_ACTUALPOINTS = 1,
        esriTinOmitSelect = 2,
        esriTinFilterNonClass = 3,
        esriTinSimplification = 4
    }

    public enum esriTinSelectionType
    {
        esriTinAdd = 0,
        esriTinMajoritySelection = 1
    }

    public enum esriTinSurfaceType
    {
        esriTinMassPoint = 0,
        esriTinSoftValueFill = 1,
        esriTinHardLine = 2
    }
}
