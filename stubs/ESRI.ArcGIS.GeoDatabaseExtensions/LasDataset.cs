// Stand-in for the host's object library: ESRI.ArcGIS.GeoDatabaseExtensions, las area (LAS datasets and files).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.GeoDatabaseExtensions
{
    /// <summary>
    /// A LAS dataset: a .lasd text file listing LAS/zLAS paths, one a line, relative to its folder
    /// (Init on a single .las/.zlas file makes a dataset of that one file). A point's id in the
    /// queries and edits is its record number in its file, counted from 1.
    /// </summary>
    public class LasDataset : ILasDataset, ILasDataset2, ILasDatasetEdit, ILasPointCloud, ILasPointCloud2, ILasPointEdit, IGeoDataset
    {
        private readonly List<LasFileClass> files = new List<LasFileClass>();

        public string DatasetPath { get; protected set; }

        public bool UsesRelativePath { get; set; } = true;

        /// <summary>Opens a .lasd, or a single .las/.zlas file as a dataset of that one file.</summary>
        public static LasDataset Open(string catalogPath)
        {
            LasDataset dataset = new LasDataset();
            dataset.Init(catalogPath);
            return dataset;
        }

        public void Init(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full))
            {
                throw new FileNotFoundException("LAS dataset not found: " + path, full);
            }
            files.Clear();
            DatasetPath = full;
            if (!full.EndsWith(".lasd", StringComparison.OrdinalIgnoreCase))
            {
                files.Add(new LasFileClass(this, full));
                return;
            }
            string folder = Path.GetDirectoryName(full);
            foreach (string line in File.ReadAllLines(full))
            {
                string entry = line.Trim();
                if (entry.Length > 0)
                {
                    AddFile(Path.Combine(folder, entry.Replace('\\', Path.DirectorySeparatorChar)));
                }
            }
        }

        public int FileCount
        {
            get { return files.Count; }
        }

        public ILasFile get_File(int index)
        {
            return files[index];
        }

        internal LasFileClass FileAt(int index)
        {
            return files[index];
        }

        public IEnvelope Extent
        {
            get
            {
                var env = new EnvelopeClass();
                foreach (LasFileClass f in files.Where(f => !f.IsFileMissing))
                {
                    LasHeader h = f.Header;
                    Include(env, h.MinX, h.MinY, h.MinZ, h.MaxX, h.MaxY, h.MaxZ);
                }
                env.SpatialReference = SpatialReference;
                return env;
            }
        }

        internal static void Include(Envelope env, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            if (env.IsEmpty)
            {
                env.PutCoords(x0, y0, x1, y1);
                env.ZMin = z0;
                env.ZMax = z1;
                return;
            }
            env.PutCoords(Math.Min(env.XMin, x0), Math.Min(env.YMin, y0), Math.Max(env.XMax, x1), Math.Max(env.YMax, y1));
            env.ZMin = Math.Min(env.ZMin, z0);
            env.ZMax = Math.Max(env.ZMax, z1);
        }

        /// <summary>The first spatial reference found among the files (WKT record or .prj beside the file); else an unknown one.</summary>
        public ISpatialReference SpatialReference
        {
            get
            {
                foreach (LasFileClass f in files)
                {
                    ISpatialReference sr = f.OwnSpatialReference;
                    if (sr != null)
                    {
                        return sr;
                    }
                }
                return new UnknownCoordinateSystemClass();
            }
        }

        public ILasSurface CreateDynamicSurface()
        {
            return new LasSurface(this);
        }

        /// <summary>
        /// Writes the points of one file that pass the filter to a new LAS file of the same version
        /// and format. A spatial reference is assigned, or with project the points are projected
        /// into it; dropVlrs leaves out the variable length records (the coordinate system is
        /// written again as a WKT record).
        /// </summary>
        public void Export(ITrackCancel trackCancel, int fileIndex, ILasPointFilter filter, string outputPath, ISpatialReference spatialReference, bool project, bool dropVlrs)
        {
            LasFileClass file = files[fileIndex];
            var query = new LasQuery(filter);
            List<LasPoint> points = LasIO.ReadPoints(file.Name, file.Header).Select(r => r.Value).Where(query.Passes).ToList();
            LasHeader h = file.Header.Copy();
            if (dropVlrs)
            {
                h.Vlrs.RemoveAll(v => !(v.IsExtraBytes && h.ExtraByteCount > 0));
            }
            ISpatialReference from = file.OwnSpatialReference;
            if (project)
            {
                points = Project(points, from, spatialReference, h);
            }
            WriteNew(outputPath, h, points, spatialReference ?? from, false);
        }

        /// <summary>
        /// Projects the points' XY and moves the header's offsets (and scale, where needed) to the new
        /// range; the points as they are when either coordinate system is unknown or both are the same.
        /// </summary>
        internal static List<LasPoint> Project(List<LasPoint> points, ISpatialReference from, ISpatialReference to, LasHeader h)
        {
            if (to == null || from == null || WktSpatialReference.SameWkt(from, to))
            {
                return points;
            }
            var result = new List<LasPoint>(points.Count);
            foreach (LasPoint p in points)
            {
                LasPoint q = p;
                WktSpatialReference.Transform(from, to, ref q.X, ref q.Y);
                result.Add(q);
            }
            if (result.Count > 0)
            {
                double x0 = result.Min(p => p.X), x1 = result.Max(p => p.X), y0 = result.Min(p => p.Y), y1 = result.Max(p => p.Y);
                bool geographic = !(to is IProjectedCoordinateSystem);
                h.XOffset = Math.Floor(x0);
                h.YOffset = Math.Floor(y0);
                if ((x1 - x0) / h.XScale > int.MaxValue || (y1 - y0) / h.YScale > int.MaxValue || geographic != !(from is IProjectedCoordinateSystem))
                {
                    h.XScale = h.YScale = geographic ? 1e-7 : 0.001;
                }
            }
            return result;
        }

        /// <summary>Writes a new LAS file dated today, with the spatial reference's WKT record, optionally rearranged.</summary>
        internal static void WriteNew(string path, LasHeader h, List<LasPoint> points, ISpatialReference sr, bool rearrange)
        {
            string wkt = WktSpatialReference.ToWkt(sr);
            if (wkt != null)
            {
                h.SetWkt(wkt);
            }
            DateTime today = DateTime.UtcNow;
            h.CreationDay = today.DayOfYear;
            h.CreationYear = today.Year;
            LasIO.Write(path, h, rearrange ? SpatialOrder(points) : points);
        }

        /// <summary>Orders points along a Morton (Z-order) curve over their XY range; ties keep file order.</summary>
        internal static List<LasPoint> SpatialOrder(List<LasPoint> points)
        {
            if (points.Count < 2)
            {
                return points;
            }
            double x0 = points.Min(p => p.X), y0 = points.Min(p => p.Y);
            double size = Math.Max(points.Max(p => p.X) - x0, points.Max(p => p.Y) - y0);
            double step = size > 0 ? size / 65535.0 : 1.0;
            return points.Select((p, i) => new { p, i, key = Morton((uint)((p.X - x0) / step), (uint)((p.Y - y0) / step)) })
                .OrderBy(t => t.key).ThenBy(t => t.i).Select(t => t.p).ToList();
        }

        private static ulong Morton(uint x, uint y)
        {
            ulong key = 0;
            for (int b = 0; b < 16; b++)
            {
                key |= (ulong)((x >> b) & 1) << (2 * b) | (ulong)((y >> b) & 1) << (2 * b + 1);
            }
            return key;
        }

        /// <summary>Saves the file list as a .lasd: one path a line, relative to the .lasd's folder.</summary>
        public void SaveAs(string path, bool overwrite)
        {
            string full = Path.GetFullPath(path);
            if (File.Exists(full) && !overwrite)
            {
                throw new IOException("The LAS dataset already exists: " + full);
            }
            string folder = Path.GetDirectoryName(full);
            Directory.CreateDirectory(folder);
            File.WriteAllLines(full, files.Select(f => Path.GetRelativePath(folder, f.Name).Replace('\\', '/')));
            DatasetPath = full;
        }

        public void Save()
        {
            if (DatasetPath != null && DatasetPath.EndsWith(".lasd", StringComparison.OrdinalIgnoreCase))
            {
                SaveAs(DatasetPath, true);
            }
        }

        /// <summary>Writes a copy of one file with its points in spatial order (zLAS files are refused).</summary>
        public void Rearrange(ITrackCancel trackCancel, int fileIndex, string outputPath, bool overwrite)
        {
            LasFileClass file = files[fileIndex];
            if (file.Name.EndsWith(".zlas", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("zLAS files cannot be rearranged: " + file.Name);
            }
            if (File.Exists(outputPath) && !overwrite)
            {
                throw new IOException("The output file already exists: " + outputPath);
            }
            List<LasPoint> points = LasIO.ReadPoints(file.Name, file.Header).Select(r => r.Value).ToList();
            WriteNew(outputPath, file.Header.Copy(), points, file.OwnSpatialReference, true);
        }

        public void AddFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!files.Any(f => f.Name == full))
            {
                files.Add(new LasFileClass(this, full));
            }
        }

        public void RemoveFile(int index)
        {
            files.RemoveAt(index);
        }

        public void CalculateFileStatistics(ITrackCancel trackCancel, int fileIndex)
        {
            files[fileIndex].ComputeStatistics(true);
        }

        /// <summary>Computes the statistics of every file (or only of those without current ones); fileIndexes lists them.</summary>
        public void CalculateStatistics(ITrackCancel trackCancel, bool onlyOutdated, out ILongArray fileIndexes)
        {
            fileIndexes = new LongArrayClass();
            for (int i = 0; i < files.Count; i++)
            {
                if (!files[i].IsFileMissing && (!onlyOutdated || !files[i].HasStatistics || files[i].NeedsUpdateStatistics))
                {
                    files[i].ComputeStatistics(true);
                    fileIndexes.Add(i);
                }
            }
        }

        // Point queries.

        public IEnumLasPoint GetLasPoints(ITrackCancel trackCancel, ILasPointFilter filter, double xyResolution, double zResolution)
        {
            return new LasPointEnum(this, null, new LasQuery(filter));
        }

        public IEnumLasPoint GetLasPointsExt(ITrackCancel trackCancel, ILongArray fileIndexes, ILasPointFilter filter, double xyResolution, double zResolution)
        {
            List<int> ids = fileIndexes == null ? null : Enumerable.Range(0, fileIndexes.Count).Select(fileIndexes.get_Element).ToList();
            return new LasPointEnum(this, ids, new LasQuery(filter));
        }

        /// <summary>The number of points inside the area (all points when it is null).</summary>
        public double EstimatePointCount(IGeometry areaOfInterest)
        {
            var filter = new LasFilterClass { AreaOfInterest = areaOfInterest };
            return new LasPointEnum(this, null, new LasQuery(filter)).Points().LongCount();
        }

        /// <summary>
        /// Density and spacing from the files' point counts and extents (within the area, when given,
        /// each file's count taken in proportion to its area inside). Both spacings are sqrt(area / count).
        /// </summary>
        public void EstimatePointSpacing(IEnvelope areaOfInterest, out double pointsPerSquareUnit, out double averageSpacing, out double medianSpacing)
        {
            double count = 0, area = 0;
            foreach (LasFileClass f in files.Where(f => !f.IsFileMissing))
            {
                LasHeader h = f.Header;
                double w = h.MaxX - h.MinX, d = h.MaxY - h.MinY;
                double share = 1.0, fileArea = w * d;
                if (areaOfInterest != null && !areaOfInterest.IsEmpty)
                {
                    double iw = Math.Min(h.MaxX, areaOfInterest.XMax) - Math.Max(h.MinX, areaOfInterest.XMin);
                    double id = Math.Min(h.MaxY, areaOfInterest.YMax) - Math.Max(h.MinY, areaOfInterest.YMin);
                    if (iw < 0 || id < 0)
                    {
                        continue;
                    }
                    share = fileArea > 0 ? iw * id / fileArea : 1.0;
                    fileArea = iw * id;
                }
                count += h.PointCount * share;
                area += fileArea;
            }
            averageSpacing = medianSpacing = Spacing(area, count);
            pointsPerSquareUnit = 1.0 / (averageSpacing * averageSpacing);
        }

        /// <summary>sqrt(area / count); 1.0 when the points cover no area.</summary>
        internal static double Spacing(double area, double count)
        {
            return area > 0 && count > 0 ? Math.Sqrt(area / count) : 1.0;
        }

        // Edits, written into the LAS files.

        public void EditClassCode(int fileIndex, IDoubleArray pointIds, ILongArray classCodes, out bool result)
        {
            var codes = new Dictionary<long, int>();
            for (int i = 0; i < pointIds.Count; i++)
            {
                codes[(long)pointIds.get_Element(i) - 1] = classCodes.get_Element(Math.Min(i, classCodes.Count - 1));
            }
            files[fileIndex].Edit(codes.Keys, (long index, ref LasPoint p) => p.ClassCode = codes[index]);
            result = true;
        }

        /// <summary>Gives the points one class code (-1 keeps theirs) and sets the flags asked: withheld, key-point, overlap.</summary>
        public void EditClassCodeByClass(int fileIndex, IDoubleArray pointIds, int classCode, esriLasClassFlagEditType syntheticOrWithheld, esriLasClassFlagEditType keyPoint, esriLasClassFlagEditType overlap, out bool result)
        {
            var ids = new List<long>();
            for (int i = 0; i < pointIds.Count; i++)
            {
                ids.Add((long)pointIds.get_Element(i) - 1);
            }
            files[fileIndex].Edit(ids, (long index, ref LasPoint p) =>
            {
                if (classCode >= 0)
                {
                    p.ClassCode = classCode;
                }
                p.Withheld |= syntheticOrWithheld == esriLasClassFlagEditType.esriLasClassFlagEditSet;
                p.KeyPoint |= keyPoint == esriLasClassFlagEditType.esriLasClassFlagEditSet;
                p.Overlap |= overlap == esriLasClassFlagEditType.esriLasClassFlagEditSet;
            });
            result = true;
        }

        /// <summary>Changes class fromCodes[i] to toCodes[i] over the whole file.</summary>
        public void ChangeClassCode(ITrackCancel trackCancel, int fileIndex, ILongArray fromCodes, ILongArray toCodes, bool flag)
        {
            var map = new Dictionary<int, int>();
            for (int i = 0; i < fromCodes.Count; i++)
            {
                map[fromCodes.get_Element(i)] = toCodes.get_Element(Math.Min(i, toCodes.Count - 1));
            }
            LasFileClass file = files[fileIndex];
            List<long> hits = LasIO.ReadPoints(file.Name, file.Header).Where(r => map.ContainsKey(r.Value.ClassCode)).Select(r => r.Key).ToList();
            file.Edit(hits, (long index, ref LasPoint p) => p.ClassCode = map[p.ClassCode]);
        }

        /// <summary>Gives classCode to the file's points inside the geometry (grown by the buffer distance) that pass the filter.</summary>
        public void SetClassCode(ITrackCancel trackCancel, int fileIndex, IGeometry geometry, double bufferDistance, object reserved, ILasPointFilter filter, int classCode, bool flag)
        {
            IGeometry area = bufferDistance > 0 ? ((ITopologicalOperator)geometry).Buffer(bufferDistance) : geometry;
            var inArea = new LasQuery(new LasFilterClass { AreaOfInterest = area });
            var query = new LasQuery(filter);
            LasFileClass file = files[fileIndex];
            List<long> hits = LasIO.ReadPoints(file.Name, file.Header).Where(r => inArea.Passes(r.Value) && query.Passes(r.Value)).Select(r => r.Key).ToList();
            file.Edit(hits, (long index, ref LasPoint p) => p.ClassCode = classCode);
        }
    }

    public class LasDatasetClass : LasDataset
    {
    }

    /// <summary>One LAS or zLAS file of a dataset; its header is read again when the file changes.</summary>
    public class LasFileClass : ILasFile
    {
        private readonly LasDataset dataset;
        private LasHeader header;
        private DateTime headerTime;
        private long headerLength;

        internal LasFileClass(LasDataset dataset, string path)
        {
            this.dataset = dataset;
            Name = path;
        }

        /// <summary>The file's full path.</summary>
        public string Name { get; }

        public bool IsFileMissing
        {
            get { return !File.Exists(Name); }
        }

        internal LasHeader Header
        {
            get
            {
                var info = new FileInfo(Name);
                if (header == null || info.LastWriteTimeUtc != headerTime || info.Length != headerLength)
                {
                    header = LasIO.ReadHeader(Name);
                    headerTime = info.LastWriteTimeUtc;
                    headerLength = info.Length;
                }
                return header;
            }
        }

        /// <summary>A new envelope of the header's bounds (with Z), in the file's spatial reference.</summary>
        public IEnvelope Extent
        {
            get
            {
                var env = new EnvelopeClass();
                if (!IsFileMissing)
                {
                    LasHeader h = Header;
                    LasDataset.Include(env, h.MinX, h.MinY, h.MinZ, h.MaxX, h.MaxY, h.MaxZ);
                }
                env.SpatialReference = SpatialReference;
                return env;
            }
        }

        /// <summary>From the file's WKT record, else from a .prj beside it; null when neither.</summary>
        internal ISpatialReference OwnSpatialReference
        {
            get
            {
                if (IsFileMissing)
                {
                    return null;
                }
                string wkt = Header.Wkt;
                if (wkt != null)
                {
                    return WktSpatialReference.FromWkt(wkt);
                }
                string prj = Path.ChangeExtension(Name, ".prj");
                return File.Exists(prj) ? WktSpatialReference.FromPrjFile(prj) : null;
            }
        }

        public ISpatialReference SpatialReference
        {
            get { return OwnSpatialReference ?? dataset?.SpatialReference; }
        }

        public long NumberOfPointRecords
        {
            get { return Header.PointCount; }
        }

        public int PointDataFormat
        {
            get { return Header.PointFormat; }
        }

        public void GetVersion(out int major, out int minor)
        {
            major = Header.VersionMajor;
            minor = Header.VersionMinor;
        }

        public ILasHeaderInfo GetHeaderInfo()
        {
            return new LasHeaderInfo(Header);
        }

        // Statistics: computed from the points and kept in a .lasx text file beside the LAS file,
        // with the file's length and time of change they belong to.

        private string StatisticsPath
        {
            get { return Path.ChangeExtension(Name, ".lasx"); }
        }

        public bool HasStatistics
        {
            get { return File.Exists(StatisticsPath); }
        }

        public bool NeedsUpdateStatistics
        {
            get { return !HasStatistics || File.ReadLines(StatisticsPath).First() != Stamp(); }
        }

        private string Stamp()
        {
            var info = new FileInfo(Name);
            return info.Length + " " + info.LastWriteTimeUtc.Ticks;
        }

        public ILasStatistics GetStatistics()
        {
            return HasStatistics && !NeedsUpdateStatistics ? LasStatisticsClass.Read(StatisticsPath, SpatialReference) : ComputeStatistics(false);
        }

        internal LasStatisticsClass ComputeStatistics(bool store)
        {
            var stats = new LasStatisticsClass(SpatialReference);
            foreach (var r in LasIO.ReadPoints(Name, Header))
            {
                stats.Add(r.Value);
            }
            if (store)
            {
                File.WriteAllLines(StatisticsPath, new[] { Stamp() }.Concat(stats.Lines()));
            }
            return stats;
        }

        /// <summary>sqrt(extent area / point count), from the header.</summary>
        public double EstimatePointSpacing(bool useStatistics)
        {
            LasHeader h = Header;
            return LasDataset.Spacing((h.MaxX - h.MinX) * (h.MaxY - h.MinY), h.PointCount);
        }

        internal void Edit(IEnumerable<long> records, LasIO.ClassEdit edit)
        {
            LasIO.Edit(Name, Header, records, edit);
        }
    }

    internal class LasHeaderInfo : ILasHeaderInfo
    {
        private readonly LasHeader h;

        public LasHeaderInfo(LasHeader header)
        {
            h = header;
        }

        public bool IsStandardGpsTime
        {
            get { return h.StandardGpsTime; }
        }

        public void GetVersion(out int major, out int minor)
        {
            major = h.VersionMajor;
            minor = h.VersionMinor;
        }

        public void GetOffsets(out double xOffset, out double yOffset, out double zOffset)
        {
            xOffset = h.XOffset;
            yOffset = h.YOffset;
            zOffset = h.ZOffset;
        }

        public void GetScaleFactors(out double xScale, out double yScale, out double zScale)
        {
            xScale = h.XScale;
            yScale = h.YScale;
            zScale = h.ZScale;
        }
    }

    /// <summary>Point count and 3-D extent of each class code.</summary>
    public class LasStatisticsClass : ILasStatistics
    {
        private readonly SortedDictionary<int, LasClassCodeStatisticsClass> byClass = new SortedDictionary<int, LasClassCodeStatisticsClass>();
        private readonly ISpatialReference spatialReference;

        internal LasStatisticsClass(ISpatialReference spatialReference)
        {
            this.spatialReference = spatialReference;
        }

        internal void Add(LasPoint p)
        {
            Of(p.ClassCode).Add(p.X, p.Y, p.Z, p.X, p.Y, p.Z, 1);
        }

        private LasClassCodeStatisticsClass Of(int code)
        {
            LasClassCodeStatisticsClass s;
            if (!byClass.TryGetValue(code, out s))
            {
                s = new LasClassCodeStatisticsClass(code, spatialReference);
                byClass[code] = s;
            }
            return s;
        }

        internal IEnumerable<string> Lines()
        {
            return byClass.Values.Select(s => string.Join(" ", new double[] { s.ClassCode, s.PointCount, s.Box.XMin, s.Box.YMin, s.Box.ZMin, s.Box.XMax, s.Box.YMax, s.Box.ZMax }
                .Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
        }

        internal static LasStatisticsClass Read(string path, ISpatialReference spatialReference)
        {
            var stats = new LasStatisticsClass(spatialReference);
            foreach (string line in File.ReadLines(path).Skip(1))
            {
                double[] v = line.Split(' ').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                stats.Of((int)v[0]).Add(v[2], v[3], v[4], v[5], v[6], v[7], (long)v[1]);
            }
            return stats;
        }

        public ILongArray GetUniqueClassCodes()
        {
            ILongArray codes = new LongArrayClass();
            foreach (int code in byClass.Keys)
            {
                codes.Add(code);
            }
            return codes;
        }

        public ILasClassCodeStatistics GetClassCodeStatistics(int classCode)
        {
            LasClassCodeStatisticsClass s;
            return byClass.TryGetValue(classCode, out s) ? s : new LasClassCodeStatisticsClass(classCode, spatialReference);
        }
    }

    public class LasClassCodeStatisticsClass : ILasClassCodeStatistics
    {
        internal readonly Envelope Box = new EnvelopeClass();

        internal LasClassCodeStatisticsClass(int classCode, ISpatialReference spatialReference)
        {
            ClassCode = classCode;
            Box.SpatialReference = spatialReference;
        }

        public int ClassCode { get; }

        public long PointCount { get; private set; }

        /// <summary>A new envelope (with Z) of the class's points.</summary>
        public IEnvelope Extent
        {
            get { return (IEnvelope)Box.Clone(); }
        }

        internal void Add(double x0, double y0, double z0, double x1, double y1, double z1, long count)
        {
            LasDataset.Include(Box, x0, y0, z0, x1, y1, z1);
            PointCount += count;
        }
    }

    /// <summary>The dataset's points as a surface: a TIN of the points that pass a filter.</summary>
    internal class LasSurface : ILasSurface
    {
        private readonly LasDataset dataset;

        public LasSurface(LasDataset dataset)
        {
            this.dataset = dataset;
        }

        /// <summary>
        /// A Delaunay TIN (the TIN area's TinClass) of every point that passes the filter, each node
        /// tagged with its point's class code; the selection method and resolutions thin nothing.
        /// </summary>
        public ITin AsTin(ITrackCancel trackCancel, ILasPointFilter filter, double resolution, esriTinPointSelectionMethod selectionMethod, double windowSize)
        {
            IGeometry aoi = (filter as ILasFilter)?.AreaOfInterest;
            IEnvelope extent = aoi != null && !aoi.IsEmpty ? aoi.Envelope : dataset.Extent;
            var tin = new TinClass();
            tin.InitNew(extent);
            tin.SpatialReference = dataset.SpatialReference;
            foreach (LasPointEnum.Hit hit in new LasPointEnum(dataset, null, new LasQuery(filter)).Points())
            {
                WKSPointZ w = new WKSPointZ { X = hit.Point.X, Y = hit.Point.Y, Z = hit.Point.Z };
                tin.AddWKSPointZ(ref w, hit.Point.ClassCode);
            }
            return tin;
        }
    }
}
