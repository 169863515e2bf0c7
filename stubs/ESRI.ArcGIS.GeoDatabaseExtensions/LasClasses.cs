// Stand-in for the host's object library: ESRI.ArcGIS.GeoDatabaseExtensions, las area (classes).
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.GeoDatabaseExtensions
{
    /// <summary>A LAS dataset: a .lasd text file listing LAS/zLAS paths, one a line, relative to its folder.</summary>
    public class LasDataset : ILasDataset, ILasDataset2, ILasDatasetEdit, ILasPointCloud, ILasPointCloud2, ILasPointEdit, IGeoDataset
    {
        public string DatasetPath { get; protected set; }

        public bool UsesRelativePath { get; set; }

        public void Init(string path)
        {
            DatasetPath = path;
            throw new NotImplementedException();
        }

        public int FileCount
        {
            get { throw new NotImplementedException(); }
        }

        public ILasFile get_File(int index)
        {
            throw new NotImplementedException();
        }

        public IEnvelope Extent
        {
            get { throw new NotImplementedException(); }
        }

        public ISpatialReference SpatialReference
        {
            get { throw new NotImplementedException(); }
        }

        public ILasSurface CreateDynamicSurface()
        {
            throw new NotImplementedException();
        }

        public void Export(ITrackCancel trackCancel, int fileIndex, ILasPointFilter filter, string outputPath, ISpatialReference spatialReference, bool project, bool dropVlrs)
        {
            throw new NotImplementedException();
        }

        public void SaveAs(string path, bool overwrite)
        {
            throw new NotImplementedException();
        }

        public void Rearrange(ITrackCancel trackCancel, int fileIndex, string outputPath, bool overwrite)
        {
            throw new NotImplementedException();
        }

        public void AddFile(string path)
        {
            throw new NotImplementedException();
        }

        public void RemoveFile(int index)
        {
            throw new NotImplementedException();
        }

        public void CalculateFileStatistics(ITrackCancel trackCancel, int fileIndex)
        {
            throw new NotImplementedException();
        }

        public void CalculateStatistics(ITrackCancel trackCancel, bool onlyOutdated, out ILongArray fileIndexes)
        {
            throw new NotImplementedException();
        }

        public void Save()
        {
            throw new NotImplementedException();
        }

        public IEnumLasPoint GetLasPoints(ITrackCancel trackCancel, ILasPointFilter filter, double xyResolution, double zResolution)
        {
            throw new NotImplementedException();
        }

        public IEnumLasPoint GetLasPointsExt(ITrackCancel trackCancel, ILongArray fileIndexes, ILasPointFilter filter, double xyResolution, double zResolution)
        {
            throw new NotImplementedException();
        }

        public double EstimatePointCount(IGeometry areaOfInterest)
        {
            throw new NotImplementedException();
        }

        public void EstimatePointSpacing(IEnvelope areaOfInterest, out double pointsPerSquareUnit, out double averageSpacing, out double medianSpacing)
        {
            throw new NotImplementedException();
        }

        public void EditClassCode(int fileIndex, IDoubleArray pointIds, ILongArray classCodes, out bool result)
        {
            throw new NotImplementedException();
        }

        public void EditClassCodeByClass(int fileIndex, IDoubleArray pointIds, int classCode, esriLasClassFlagEditType syntheticOrWithheld, esriLasClassFlagEditType keyPoint, esriLasClassFlagEditType overlap, out bool result)
        {
            throw new NotImplementedException();
        }

        public void ChangeClassCode(ITrackCancel trackCancel, int fileIndex, ILongArray fromCodes, ILongArray toCodes, bool flag)
        {
            throw new NotImplementedException();
        }

        public void SetClassCode(ITrackCancel trackCancel, int fileIndex, IGeometry geometry, double bufferDistance, object reserved, ILasPointFilter filter, int classCode, bool flag)
        {
            throw new NotImplementedException();
        }
    }

    public class LasDatasetClass : LasDataset
    {
    }

    /// <summary>Point filter: area of interest, class codes, class flags and returns, stored as given.</summary>
    public class LasFilterClass : ILasFilter
    {
        public IGeometry AreaOfInterest { get; set; }

        public ILongArray ClassCodes { get; set; }

        public int ClassFlags { get; set; }

        public ILongArray Returns { get; set; }

        public ILasFilter Clone()
        {
            LasFilterClass copy = new LasFilterClass();
            copy.AreaOfInterest = AreaOfInterest;
            copy.ClassCodes = CopyOf(ClassCodes);
            copy.ClassFlags = ClassFlags;
            copy.Returns = CopyOf(Returns);
            return copy;
        }

        private static ILongArray CopyOf(ILongArray source)
        {
            if (source == null)
            {
                return null;
            }
            ILongArray copy = new LongArrayClass();
            for (int i = 0; i < source.Count; i++)
            {
                copy.Add(source.get_Element(i));
            }
            return copy;
        }
    }

    /// <summary>One LAS point's attributes, filled in place by IEnumLasPoint.NextLasInfo.</summary>
    public class LasPointInfoClass : ILasPointInfo
    {
        public WKSPointZ WksLocation { get; set; }
        public int Intensity { get; set; }
        public byte ReturnNumber { get; set; }
        public byte NumberOfReturns { get; set; }
        public byte ScanDirectionFlag { get; set; }
        public byte EdgeOfFlightLine { get; set; }
        public byte ClassCode { get; set; }
        public short ScanAngleRank { get; set; }
        public short UserData { get; set; }
        public int PointSourceID { get; set; }
        public double GpsTime { get; set; }
        public bool IsSyntheticPoint { get; set; }
        public bool IsKeyPoint { get; set; }
        public bool IsWithheld { get; set; }
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }

        public void GetColor(out int red, out int green, out int blue)
        {
            red = Red;
            green = Green;
            blue = Blue;
        }
    }

    /// <summary>Writes one LAS file: Init, AddPoints in batches, Finalize.</summary>
    public class LasWriterClass : ILasWriter
    {
        public void Init(ITrackCancel trackCancel, ISpatialReference spatialReference, string path, bool overwrite, bool asZlas, bool rearrange, bool standardGpsTime,
            int majorVersion, int minorVersion, int pointDataFormat, int numberOfPointRecords,
            double xOffset, double yOffset, double zOffset, double xScale, double yScale, double zScale)
        {
            throw new NotImplementedException();
        }

        public void AddPoints(IXyzArray points, ILongArray intensities, ILongArray classCodes, ILongArray returnNumbers, IDoubleArray gpsTimes, IRgbArray colors, ILongArray nearInfrared, ref byte[] extraBytes)
        {
            throw new NotImplementedException();
        }

        public void Finalize(bool computeStatistics, bool cancelled)
        {
            throw new NotImplementedException();
        }

        public void SetGUID(UID guid)
        {
            throw new NotImplementedException();
        }

        public void SetGeneratingSoftware(string software)
        {
            throw new NotImplementedException();
        }

        public void SetSystemID(string systemId)
        {
            throw new NotImplementedException();
        }

        public void SetFileSourceID(int fileSourceId)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>Converts the LAS files of a dataset to another LAS version and point format.</summary>
    public class LasOrganizerClass : ILasConvert
    {
        public int MajorVersion { get; private set; } = 1;
        public int MinorVersion { get; private set; } = 4;
        public int PointDataFormat { get; private set; } = 6;
        public string TempFilePath { get; private set; }
        public int CodeForWithheldPoints { get; set; }
        public bool DropVLRs { get; set; }
        public bool DropExtraBytes { get; set; }
        public bool Rearrange { get; set; }
        public bool AsZlas { get; set; }
        public bool ComputeStatistics { get; set; }
        public bool OverwriteOutput { get; set; }
        public ITrackCancel TrackCancel { get; set; }

        public void SetTargetVersionAndFormat(int majorVersion, int minorVersion, int pointDataFormat)
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            PointDataFormat = pointDataFormat;
        }

        public void SetTempFilePath(string path)
        {
            TempFilePath = path;
        }

        public void Convert(ILasDataset dataset, ILongArray fileIndexes, ISpatialReference spatialReference, string outputFolder)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>Opens a folder as a workspace of LAS datasets.</summary>
    public class LasDatasetWorkspaceFactoryClass
    {
        public IWorkspace Open(IPropertySet connectionProperties, int hWnd)
        {
            throw new NotImplementedException();
        }
    }
}
