// Stand-in for the host's object library: ESRI.ArcGIS.GeoDatabaseExtensions, las area (filters, point
// queries, the LAS writer and the version converter).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.Geometries.Prepared;
using NG = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.GeoDatabaseExtensions
{
    /// <summary>
    /// Point filter: area of interest, class codes, class flags and returns, stored as given.
    /// ClassFlags: 0 or bit 1 = use ClassCodes; 2 synthetic, 4 key-point, 8 withheld, 16 overlap
    /// select points with that flag; the criteria set are joined (a point passes one of them).
    /// Returns: return numbers 1-15; any other value (the code uses 256) stands for all returns.
    /// </summary>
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

    /// <summary>A filter as it was when a query started (the caller may change the filter afterwards).</summary>
    internal sealed class LasQuery
    {
        private readonly bool none;
        private readonly Envelope box;
        private readonly IPreparedGeometry area;
        private readonly HashSet<int> classes;
        private readonly int flags;
        private readonly HashSet<int> returns;

        public LasQuery(ILasPointFilter filter)
        {
            ILasFilter f = filter as ILasFilter;
            if (f == null)
            {
                return;
            }
            IGeometry aoi = f.AreaOfInterest;
            if (aoi != null)
            {
                none = aoi.IsEmpty;
                box = none ? null : (Envelope)aoi.Envelope;
                if (!none && !(aoi is IEnvelope))
                {
                    area = PreparedGeometryFactory.Prepare(NtsBridge.ToNts(GeometryBase.From(aoi), true));
                }
            }
            bool useCodes = f.ClassFlags == 0 || (f.ClassFlags & 1) != 0;
            if (useCodes && f.ClassCodes != null && f.ClassCodes.Count > 0)
            {
                classes = new HashSet<int>(Enumerable.Range(0, f.ClassCodes.Count).Select(f.ClassCodes.get_Element));
            }
            flags = f.ClassFlags & ~1;
            if (f.Returns != null && f.Returns.Count > 0)
            {
                var r = new HashSet<int>(Enumerable.Range(0, f.Returns.Count).Select(f.Returns.get_Element));
                returns = r.All(v => v >= 1 && v <= 15) ? r : null;
            }
        }

        /// <summary>False when the box (a file's bounds) holds no point of the area.</summary>
        public bool Meets(double xMin, double yMin, double xMax, double yMax)
        {
            return !none && (box == null || !(xMax < box.XMin || xMin > box.XMax || yMax < box.YMin || yMin > box.YMax));
        }

        public bool Passes(LasPoint p)
        {
            if (none)
            {
                return false;
            }
            if (box != null)
            {
                if (p.X < box.XMin || p.X > box.XMax || p.Y < box.YMin || p.Y > box.YMax)
                {
                    return false;
                }
                if (area != null && !area.Covers(new NG.Point(p.X, p.Y)))
                {
                    return false;
                }
            }
            if (returns != null && !returns.Contains(p.ReturnNumber))
            {
                return false;
            }
            if (classes == null && flags == 0)
            {
                return true;
            }
            int pointFlags = (p.Synthetic ? 2 : 0) | (p.KeyPoint ? 4 : 0) | (p.Withheld ? 8 : 0) | (p.Overlap ? 16 : 0);
            return (classes != null && classes.Contains(p.ClassCode)) || (flags & pointFlags) != 0;
        }
    }

    /// <summary>
    /// The points of a query, file by file in the dataset's order (or the order of the file ids
    /// given) and record by record. Next and NextAttrLong write into the caller's arrays from the
    /// element passed as first; they clear and refill the id arrays.
    /// </summary>
    internal class LasPointEnum : IEnumLasPoint
    {
        internal struct Hit
        {
            public int File;
            public long Record;
            public LasPoint Point;
        }

        private readonly LasDataset dataset;
        private readonly List<int> fileIds;
        private readonly LasQuery query;
        private IEnumerator<Hit> cursor;

        public LasPointEnum(LasDataset dataset, List<int> fileIds, LasQuery query)
        {
            this.dataset = dataset;
            this.fileIds = fileIds;
            this.query = query;
        }

        public esriLasAttributeType Attribute { get; set; }

        internal IEnumerable<Hit> Points()
        {
            foreach (int i in fileIds ?? Enumerable.Range(0, dataset.FileCount).ToList())
            {
                LasFileClass file = dataset.FileAt(i);
                if (file.IsFileMissing)
                {
                    continue;
                }
                LasHeader h = file.Header;
                if (!query.Meets(h.MinX, h.MinY, h.MaxX, h.MaxY))
                {
                    continue;
                }
                foreach (var r in LasIO.ReadPoints(file.Name, h))
                {
                    if (query.Passes(r.Value))
                    {
                        yield return new Hit { File = i, Record = r.Key, Point = r.Value };
                    }
                }
            }
        }

        private bool Take(out Hit hit)
        {
            if (cursor == null)
            {
                cursor = Points().GetEnumerator();
            }
            if (cursor.MoveNext())
            {
                hit = cursor.Current;
                return true;
            }
            hit = default(Hit);
            return false;
        }

        public void Next(int maxPoints, out int pointCount, out WKSPointZ firstPoint, ILongArray attributes, ILongArray fileIndexes, IDoubleArray pointIds)
        {
            int firstAttribute;
            NextAttrLong(maxPoints, out pointCount, out firstPoint, out firstAttribute, attributes, fileIndexes, pointIds, false);
        }

        public void NextAttrLong(int maxPoints, out int pointCount, out WKSPointZ firstPoint, out int firstAttribute, ILongArray attributes, ILongArray fileIndexes, IDoubleArray pointIds)
        {
            NextAttrLong(maxPoints, out pointCount, out firstPoint, out firstAttribute, attributes, fileIndexes, pointIds, true);
        }

        private void NextAttrLong(int maxPoints, out int pointCount, out WKSPointZ firstPoint, out int firstAttribute, ILongArray attributes, ILongArray fileIndexes, IDoubleArray pointIds, bool fillAttributes)
        {
            firstPoint = default(WKSPointZ);
            firstAttribute = 0;
            Span<WKSPointZ> points = MemoryMarshal.CreateSpan(ref firstPoint, maxPoints);
            Span<int> values = fillAttributes ? MemoryMarshal.CreateSpan(ref firstAttribute, maxPoints) : Span<int>.Empty;
            attributes?.RemoveAll();
            fileIndexes?.RemoveAll();
            pointIds?.RemoveAll();
            pointCount = 0;
            Hit hit;
            while (pointCount < maxPoints && Take(out hit))
            {
                points[pointCount] = new WKSPointZ { X = hit.Point.X, Y = hit.Point.Y, Z = hit.Point.Z };
                int value = Attribute == esriLasAttributeType.esriLasAttributeTypeClassification ? hit.Point.ClassCode : 0;
                if (fillAttributes)
                {
                    values[pointCount] = value;
                }
                attributes?.Add(value);
                fileIndexes?.Add(hit.File);
                pointIds?.Add(hit.Record + 1);
                pointCount++;
            }
        }

        /// <summary>Fills the first elements of the caller's array (LasPointInfoClass objects) in place.</summary>
        public void NextLasInfo(IArray pointInfos, out int pointCount)
        {
            pointCount = 0;
            Hit hit;
            while (pointCount < pointInfos.Count && Take(out hit))
            {
                ((LasPointInfoClass)pointInfos.get_Element(pointCount)).Fill(hit.Point);
                pointCount++;
            }
        }

        public void Reset()
        {
            cursor = null;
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

        internal void Fill(LasPoint p)
        {
            WksLocation = new WKSPointZ { X = p.X, Y = p.Y, Z = p.Z };
            Intensity = p.Intensity;
            ReturnNumber = (byte)p.ReturnNumber;
            NumberOfReturns = (byte)p.NumberOfReturns;
            ScanDirectionFlag = (byte)(p.ScanDirection ? 1 : 0);
            EdgeOfFlightLine = (byte)(p.EdgeOfFlightLine ? 1 : 0);
            ClassCode = (byte)p.ClassCode;
            ScanAngleRank = (short)Math.Round(p.ScanAngle);
            UserData = (short)p.UserData;
            PointSourceID = p.PointSourceId;
            GpsTime = p.GpsTime;
            IsSyntheticPoint = p.Synthetic;
            IsKeyPoint = p.KeyPoint;
            IsWithheld = p.Withheld;
            Red = p.Red;
            Green = p.Green;
            Blue = p.Blue;
        }
    }

    /// <summary>
    /// Writes one LAS file: Init, AddPoints in batches, Finalize (which writes the file). With
    /// asZlas the file goes to the .zlas name (same bytes); with rearrange its points are put in
    /// spatial order. An existing file is replaced only with overwrite.
    /// </summary>
    public class LasWriterClass : ILasWriter
    {
        private LasHeader header;
        private string path;
        private bool rearrange;
        private ISpatialReference spatialReference;
        private readonly List<LasPoint> points = new List<LasPoint>();

        public void Init(ITrackCancel trackCancel, ISpatialReference spatialReference, string path, bool overwrite, bool asZlas, bool rearrange, bool standardGpsTime,
            int majorVersion, int minorVersion, int pointDataFormat, int numberOfPointRecords,
            double xOffset, double yOffset, double zOffset, double xScale, double yScale, double zScale)
        {
            LasHeader.CheckVersionAndFormat(majorVersion, minorVersion, pointDataFormat);
            // Only the file name changes here, and the points are still written as plain LAS
            // bytes. ArcGIS, by contrast, writes asZlas output in its compressed zLAS format.
            this.path = asZlas ? Path.ChangeExtension(path, ".zlas") : path;
            if (File.Exists(this.path) && !overwrite)
            {
                throw new IOException("The output LAS file already exists: " + this.path);
            }
            header = new LasHeader
            {
                VersionMajor = majorVersion, VersionMinor = minorVersion, PointFormat = pointDataFormat,
                RecordLength = LasHeader.FormatSize(pointDataFormat),
                XOffset = xOffset, YOffset = yOffset, ZOffset = zOffset, XScale = xScale, YScale = yScale, ZScale = zScale
            };
            header.StandardGpsTime = standardGpsTime;
            this.rearrange = rearrange;
            this.spatialReference = spatialReference;
            points.Clear();
        }

        /// <summary>Adds points; a null array leaves that attribute 0 (return 1 of 1).</summary>
        public void AddPoints(IXyzArray xyz, ILongArray intensities, ILongArray classCodes, ILongArray returnNumbers, IDoubleArray gpsTimes, IRgbArray colors, ILongArray nearInfrared, ref byte[] extraBytes)
        {
            for (int i = 0; i < xyz.Count; i++)
            {
                WKSPointZ w = xyz.get_Element(i);
                var p = new LasPoint { X = w.X, Y = w.Y, Z = w.Z, ReturnNumber = 1, NumberOfReturns = 1 };
                p.Intensity = intensities == null ? 0 : intensities.get_Element(i);
                p.ClassCode = classCodes == null ? 0 : classCodes.get_Element(i);
                if (returnNumbers != null)
                {
                    p.ReturnNumber = returnNumbers.get_Element(i);
                    p.NumberOfReturns = Math.Max(1, p.ReturnNumber);
                }
                p.GpsTime = gpsTimes == null ? 0 : gpsTimes.get_Element(i);
                if (colors != null)
                {
                    RGB32 c = colors.get_Element(i);
                    p.Red = c.Red;
                    p.Green = c.Green;
                    p.Blue = c.Blue;
                }
                p.NearInfrared = nearInfrared == null ? 0 : nearInfrared.get_Element(i);
                points.Add(p);
            }
        }

        /// <summary>Adds one point with all its attributes.</summary>
        public void AddPoint(LasPoint point)
        {
            points.Add(point);
        }

        /// <summary>Writes the file (nothing when cancelled); with computeStatistics also its statistics.</summary>
        public void Finalize(bool computeStatistics, bool cancelled)
        {
            if (!cancelled)
            {
                LasDataset.WriteNew(path, header, points, spatialReference, rearrange);
                if (computeStatistics)
                {
                    LasDataset.Open(path).CalculateFileStatistics(null, 0);
                }
            }
            points.Clear();
        }

        public void SetGUID(UID guid)
        {
            header.ProjectId = Guid.Parse(Convert.ToString(guid.Value));
        }

        public void SetGeneratingSoftware(string software)
        {
            header.GeneratingSoftware = software;
        }

        public void SetSystemID(string systemId)
        {
            header.SystemId = systemId;
        }

        public void SetFileSourceID(int fileSourceId)
        {
            header.FileSourceId = fileSourceId;
        }
    }

    /// <summary>
    /// Converts the LAS files of a dataset to another LAS version and point format, one output
    /// file of the same name a file in the output folder (.zlas with AsZlas). A coordinate system
    /// given is assigned to files without one and the points of the others are projected into it.
    /// Withheld points get CodeForWithheldPoints as class code when it is above 0.
    /// </summary>
    public class LasOrganizerClass : ILasConvert
    {
        public int MajorVersion { get; private set; } = 1;
        public int MinorVersion { get; private set; } = 4;
        public int PointDataFormat { get; private set; } = 6;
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

        /// <summary>Each output is written directly, so no temporary file needs the folder.</summary>
        public void SetTempFilePath(string path)
        {
        }

        public void Convert(ILasDataset dataset, ILongArray fileIndexes, ISpatialReference spatialReference, string outputFolder)
        {
            LasHeader.CheckVersionAndFormat(MajorVersion, MinorVersion, PointDataFormat);
            LasDataset ds = (LasDataset)dataset;
            Directory.CreateDirectory(outputFolder);
            var indexes = fileIndexes == null ? Enumerable.Range(0, ds.FileCount).ToList() : Enumerable.Range(0, fileIndexes.Count).Select(fileIndexes.get_Element).ToList();
            foreach (int i in indexes)
            {
                LasFileClass file = ds.FileAt(i);
                string output = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(file.Name) + (AsZlas ? ".zlas" : ".las"));
                if (File.Exists(output) && !OverwriteOutput)
                {
                    throw new IOException("The output file already exists: " + output);
                }
                LasHeader h = file.Header.Copy();
                List<LasPoint> points = LasIO.ReadPoints(file.Name, h).Select(r => Withheld(r.Value)).ToList();
                if (DropVLRs)
                {
                    h.Vlrs.RemoveAll(v => !v.IsExtraBytes);
                }
                if (DropExtraBytes || h.ExtraByteCount == 0)
                {
                    h.Vlrs.RemoveAll(v => v.IsExtraBytes);
                }
                int extra = DropExtraBytes ? 0 : h.ExtraByteCount;
                h.VersionMajor = MajorVersion;
                h.VersionMinor = MinorVersion;
                h.PointFormat = PointDataFormat;
                h.RecordLength = LasHeader.FormatSize(PointDataFormat) + extra;
                if (MinorVersion < 4)
                {
                    h.GlobalEncoding &= ~16;
                }
                ISpatialReference from = file.OwnSpatialReference;
                points = LasDataset.Project(points, from, spatialReference, h);
                LasDataset.WriteNew(output, h, points, spatialReference ?? from, Rearrange);
                if (ComputeStatistics)
                {
                    LasDataset.Open(output).CalculateFileStatistics(null, 0);
                }
                if (TrackCancel != null && !TrackCancel.Continue())
                {
                    break;
                }
            }
        }

        private LasPoint Withheld(LasPoint p)
        {
            if (p.Withheld && CodeForWithheldPoints > 0)
            {
                p.ClassCode = CodeForWithheldPoints;
            }
            return p;
        }
    }

    /// <summary>Opens a folder as a workspace of LAS datasets.</summary>
    public class LasDatasetWorkspaceFactoryClass
    {
        public IWorkspace Open(IPropertySet connectionProperties, int hWnd)
        {
            // This stub throws on every call and opens nothing. A workspace factory's Open in
            // ArcObjects returns the workspace that the connection properties describe.
            throw new NotImplementedException();
        }
    }
}
