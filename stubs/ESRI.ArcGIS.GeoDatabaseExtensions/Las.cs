// Stand-in for the host's object library: ESRI.ArcGIS.GeoDatabaseExtensions, las area.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.GeoDatabaseExtensions
{
    public struct RGB32
    {
        public int Red;
        public int Green;
        public int Blue;
    }

    public enum esriLasAttributeType
    {
        esriLasAttributeNone = 0,
        esriLasAttributeTypeClassification = 1
    }

    /// <summary>How an edit treats one class flag: 0 leaves it as it is, 1 sets it.</summary>
    public enum esriLasClassFlagEditType
    {
        esriLasClassFlagEditNoChange = 0,
        esriLasClassFlagEditTypeIgnore = 0,
        esriLasClassFlagEditSet = 1,
        esriLasClassFlagEditTypeSet = 1
    }

    public interface ILasDataset
    {
        void Init(string path);
        int FileCount { get; }
        ILasFile get_File(int index);
        IEnvelope Extent { get; }
        ISpatialReference SpatialReference { get; }
        ILasSurface CreateDynamicSurface();
        void Export(ITrackCancel trackCancel, int fileIndex, ILasPointFilter filter, string outputPath, ISpatialReference spatialReference, bool project, bool dropVlrs);
        void SaveAs(string path, bool overwrite);
    }

    public interface ILasDataset2 : ILasDataset
    {
        void Rearrange(ITrackCancel trackCancel, int fileIndex, string outputPath, bool overwrite);
    }

    public interface ILasDatasetEdit
    {
        bool UsesRelativePath { get; set; }
        void AddFile(string path);
        void RemoveFile(int index);
        void CalculateFileStatistics(ITrackCancel trackCancel, int fileIndex);
        void CalculateStatistics(ITrackCancel trackCancel, bool onlyOutdated, out ILongArray fileIndexes);
        void Save();
    }

    public interface ILasFile
    {
        string Name { get; }
        bool IsFileMissing { get; }
        IEnvelope Extent { get; }
        ISpatialReference SpatialReference { get; }
        long NumberOfPointRecords { get; }
        int PointDataFormat { get; }
        bool HasStatistics { get; }
        bool NeedsUpdateStatistics { get; }
        void GetVersion(out int major, out int minor);
        ILasHeaderInfo GetHeaderInfo();
        ILasStatistics GetStatistics();
        double EstimatePointSpacing(bool useStatistics);
    }

    public interface ILasHeaderInfo
    {
        bool IsStandardGpsTime { get; }
        void GetVersion(out int major, out int minor);
        void GetOffsets(out double xOffset, out double yOffset, out double zOffset);
        void GetScaleFactors(out double xScale, out double yScale, out double zScale);
    }

    public interface ILasStatistics
    {
        ILongArray GetUniqueClassCodes();
        ILasClassCodeStatistics GetClassCodeStatistics(int classCode);
    }

    public interface ILasClassCodeStatistics
    {
        int ClassCode { get; }
        long PointCount { get; }
        IEnvelope Extent { get; }
    }

    public interface ILasPointFilter
    {
    }

    public interface ILasFilter : ILasPointFilter
    {
        IGeometry AreaOfInterest { get; set; }
        ILongArray ClassCodes { get; set; }
        int ClassFlags { get; set; }
        ILongArray Returns { get; set; }
        ILasFilter Clone();
    }

    public interface ILasPointInfo
    {
        WKSPointZ WksLocation { get; }
        int Intensity { get; }
        byte ReturnNumber { get; }
        byte NumberOfReturns { get; }
        byte ScanDirectionFlag { get; }
        byte EdgeOfFlightLine { get; }
        byte ClassCode { get; }
        short ScanAngleRank { get; }
        short UserData { get; }
        int PointSourceID { get; }
        double GpsTime { get; }
        bool IsSyntheticPoint { get; }
        bool IsKeyPoint { get; }
        bool IsWithheld { get; }
        void GetColor(out int red, out int green, out int blue);
    }

    public interface IEnumLasPoint
    {
        esriLasAttributeType Attribute { get; set; }
        void Next(int maxPoints, out int pointCount, out WKSPointZ firstPoint, ILongArray attributes, ILongArray fileIndexes, IDoubleArray pointIds);
        void NextAttrLong(int maxPoints, out int pointCount, out WKSPointZ firstPoint, out int firstAttribute, ILongArray attributes, ILongArray fileIndexes, IDoubleArray pointIds);
        void NextLasInfo(IArray pointInfos, out int pointCount);
        void Reset();
    }

    public interface ILasPointCloud
    {
        IEnumLasPoint GetLasPoints(ITrackCancel trackCancel, ILasPointFilter filter, double xyResolution, double zResolution);
        double EstimatePointCount(IGeometry areaOfInterest);
        void EstimatePointSpacing(IEnvelope areaOfInterest, out double pointsPerSquareUnit, out double averageSpacing, out double medianSpacing);
    }

    public interface ILasPointCloud2 : ILasPointCloud
    {
        IEnumLasPoint GetLasPointsExt(ITrackCancel trackCancel, ILongArray fileIndexes, ILasPointFilter filter, double xyResolution, double zResolution);
    }

    public interface ILasPointEdit
    {
        void EditClassCode(int fileIndex, IDoubleArray pointIds, ILongArray classCodes, out bool result);
        void EditClassCodeByClass(int fileIndex, IDoubleArray pointIds, int classCode, esriLasClassFlagEditType syntheticOrWithheld, esriLasClassFlagEditType keyPoint, esriLasClassFlagEditType overlap, out bool result);
        void ChangeClassCode(ITrackCancel trackCancel, int fileIndex, ILongArray fromCodes, ILongArray toCodes, bool flag);
        void SetClassCode(ITrackCancel trackCancel, int fileIndex, IGeometry geometry, double bufferDistance, object reserved, ILasPointFilter filter, int classCode, bool flag);
    }

    public interface ILasSurface
    {
        ITin AsTin(ITrackCancel trackCancel, ILasPointFilter filter, double resolution, esriTinPointSelectionMethod selectionMethod, double windowSize);
    }

    public interface ILasWriter
    {
        void Init(ITrackCancel trackCancel, ISpatialReference spatialReference, string path, bool overwrite, bool asZlas, bool rearrange, bool standardGpsTime,
            int majorVersion, int minorVersion, int pointDataFormat, int numberOfPointRecords,
            double xOffset, double yOffset, double zOffset, double xScale, double yScale, double zScale);
        void AddPoints(IXyzArray points, ILongArray intensities, ILongArray classCodes, ILongArray returnNumbers, IDoubleArray gpsTimes, IRgbArray colors, ILongArray nearInfrared, ref byte[] extraBytes);
        void Finalize(bool computeStatistics, bool cancelled);
        void SetGUID(UID guid);
        void SetGeneratingSoftware(string software);
        void SetSystemID(string systemId);
        void SetFileSourceID(int fileSourceId);
    }

    public interface ILasConvert
    {
        int CodeForWithheldPoints { get; set; }
        bool DropVLRs { get; set; }
        bool DropExtraBytes { get; set; }
        bool Rearrange { get; set; }
        bool AsZlas { get; set; }
        bool ComputeStatistics { get; set; }
        bool OverwriteOutput { get; set; }
        ITrackCancel TrackCancel { get; set; }
        void SetTargetVersionAndFormat(int majorVersion, int minorVersion, int pointDataFormat);
        void SetTempFilePath(string path);
        void Convert(ILasDataset dataset, ILongArray fileIndexes, ISpatialReference spatialReference, string outputFolder);
    }

    public interface ILasDatasetWorkspace
    {
        ILasDataset OpenLasDataset(string name);
    }
}
