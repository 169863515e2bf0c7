// Stand-in for the host's object library: ESRI.ArcGIS.GeoDatabaseExtensions, las area (the LAS file
// layout: header, variable length records and point records of formats 0-10, LAS 1.0-1.4).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.GeoDatabaseExtensions
{
    /// <summary>One LAS point with every attribute of the point formats 0-10, coordinates scaled.</summary>
    public struct LasPoint
    {
        public double X, Y, Z;
        public int Intensity;
        public int ReturnNumber, NumberOfReturns;
        public bool ScanDirection, EdgeOfFlightLine;
        public int ClassCode;
        public bool Synthetic, KeyPoint, Withheld, Overlap;
        public int ScannerChannel;
        /// <summary>Scan angle in degrees (formats 0-5 keep whole degrees, 6-10 steps of 0.006).</summary>
        public double ScanAngle;
        public int UserData;
        public int PointSourceId;
        public double GpsTime;
        public int Red, Green, Blue, NearInfrared;
        /// <summary>The 29 wave packet bytes of formats 4, 5, 9 and 10 (null: zeros).</summary>
        public byte[] WavePacket;
        /// <summary>Bytes after the format's own fields (extra bytes), kept as they are.</summary>
        public byte[] ExtraBytes;
    }

    /// <summary>A variable length record (extended when it follows the points, LAS 1.4).</summary>
    internal class LasVlr
    {
        public string UserId = "";
        public int RecordId;
        public string Description = "";
        public byte[] Data = new byte[0];
        public bool Extended;

        public bool IsProjection
        {
            get { return UserId == LasHeader.WktUserId; }
        }

        /// <summary>The record describing the extra bytes of each point.</summary>
        public bool IsExtraBytes
        {
            get { return UserId == "LASF_Spec" && RecordId == 4; }
        }
    }

    /// <summary>The public header block of a LAS file and its variable length records.</summary>
    internal class LasHeader
    {
        public const string WktUserId = "LASF_Projection";
        public const int WktRecordId = 2112;

        public int FileSourceId;
        public int GlobalEncoding;
        public Guid ProjectId;
        public int VersionMajor = 1;
        public int VersionMinor = 2;
        public string SystemId = "";
        public string GeneratingSoftware = "";
        public int CreationDay;
        public int CreationYear;
        public long OffsetToPoints;
        public int PointFormat;
        public int RecordLength;
        public long PointCount;
        public long[] PointsByReturn = new long[15];
        public double XScale = 0.01, YScale = 0.01, ZScale = 0.01;
        public double XOffset, YOffset, ZOffset;
        public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
        public List<LasVlr> Vlrs = new List<LasVlr>();

        public bool StandardGpsTime
        {
            get { return (GlobalEncoding & 1) != 0; }
            set { GlobalEncoding = value ? GlobalEncoding | 1 : GlobalEncoding & ~1; }
        }

        /// <summary>Bytes of the point format's own fields.</summary>
        public static int FormatSize(int format)
        {
            int[] sizes = { 20, 28, 26, 34, 57, 63, 30, 36, 38, 59, 67 };
            if (format < 0 || format >= sizes.Length)
            {
                throw new NotSupportedException("LAS point data format " + format + " is not supported.");
            }
            return sizes[format];
        }

        /// <summary>Throws when the LAS version cannot hold the point format.</summary>
        public static void CheckVersionAndFormat(int major, int minor, int format)
        {
            FormatSize(format);
            int lowestMinor = format <= 1 ? 0 : format <= 3 ? 2 : format <= 5 ? 3 : 4;
            if (major != 1 || minor < 0 || minor > 4)
            {
                throw new NotSupportedException("LAS version " + major + "." + minor + " is not supported.");
            }
            if (minor < lowestMinor)
            {
                throw new NotSupportedException("LAS point data format " + format + " needs LAS 1." + lowestMinor + " or later, not " + major + "." + minor + ".");
            }
        }

        public int ExtraByteCount
        {
            get { return Math.Max(0, RecordLength - FormatSize(PointFormat)); }
        }

        public string Wkt
        {
            get
            {
                LasVlr v = Vlrs.FirstOrDefault(r => r.UserId == WktUserId && r.RecordId == WktRecordId);
                return v == null ? null : Encoding.ASCII.GetString(v.Data).TrimEnd('\0', ' ', '\n', '\r');
            }
        }

        /// <summary>Replaces the projection records by one WKT record (none when wkt is null).</summary>
        public void SetWkt(string wkt)
        {
            Vlrs.RemoveAll(r => r.IsProjection);
            if (wkt != null)
            {
                Vlrs.Add(new LasVlr { UserId = WktUserId, RecordId = WktRecordId, Description = "OGC WKT", Data = Encoding.ASCII.GetBytes(wkt + "\0") });
            }
        }

        public LasHeader Copy()
        {
            LasHeader h = (LasHeader)MemberwiseClone();
            h.PointsByReturn = (long[])PointsByReturn.Clone();
            h.Vlrs = Vlrs.Select(v => new LasVlr { UserId = v.UserId, RecordId = v.RecordId, Description = v.Description, Data = v.Data, Extended = v.Extended }).ToList();
            return h;
        }
    }

    /// <summary>Reads and writes LAS files (zLAS files hold the same bytes).</summary>
    internal static class LasIO
    {
        /// <summary>
        /// A zLAS path is read here as plain LAS bytes, unlike ArcGIS, where zLAS is Esri's
        /// compressed form of LAS that has to be unpacked before its points can be read.
        /// </summary>
        public static LasHeader ReadHeader(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new BinaryReader(fs))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "LASF")
                {
                    throw new InvalidDataException("Not a LAS file: " + path);
                }
                var h = new LasHeader();
                h.FileSourceId = r.ReadUInt16();
                h.GlobalEncoding = r.ReadUInt16();
                h.ProjectId = new Guid(r.ReadBytes(16));
                h.VersionMajor = r.ReadByte();
                h.VersionMinor = r.ReadByte();
                h.SystemId = Text(r.ReadBytes(32));
                h.GeneratingSoftware = Text(r.ReadBytes(32));
                h.CreationDay = r.ReadUInt16();
                h.CreationYear = r.ReadUInt16();
                int headerSize = r.ReadUInt16();
                h.OffsetToPoints = r.ReadUInt32();
                uint vlrCount = r.ReadUInt32();
                h.PointFormat = r.ReadByte() & 0x3F;
                h.RecordLength = r.ReadUInt16();
                h.PointCount = r.ReadUInt32();
                for (int i = 0; i < 5; i++)
                {
                    h.PointsByReturn[i] = r.ReadUInt32();
                }
                h.XScale = r.ReadDouble(); h.YScale = r.ReadDouble(); h.ZScale = r.ReadDouble();
                h.XOffset = r.ReadDouble(); h.YOffset = r.ReadDouble(); h.ZOffset = r.ReadDouble();
                h.MaxX = r.ReadDouble(); h.MinX = r.ReadDouble();
                h.MaxY = r.ReadDouble(); h.MinY = r.ReadDouble();
                h.MaxZ = r.ReadDouble(); h.MinZ = r.ReadDouble();
                long evlrStart = 0;
                uint evlrCount = 0;
                if (h.VersionMinor >= 4 && headerSize >= 375)
                {
                    r.ReadUInt64();
                    evlrStart = (long)r.ReadUInt64();
                    evlrCount = r.ReadUInt32();
                    long count = (long)r.ReadUInt64();
                    var byReturn = new long[15];
                    for (int i = 0; i < 15; i++)
                    {
                        byReturn[i] = (long)r.ReadUInt64();
                    }
                    if (count > 0 || h.PointCount == 0)
                    {
                        h.PointCount = count;
                        h.PointsByReturn = byReturn;
                    }
                }
                fs.Position = headerSize;
                for (uint i = 0; i < vlrCount; i++)
                {
                    h.Vlrs.Add(ReadVlr(r, false));
                }
                if (evlrCount > 0 && evlrStart > 0)
                {
                    fs.Position = evlrStart;
                    for (uint i = 0; i < evlrCount; i++)
                    {
                        h.Vlrs.Add(ReadVlr(r, true));
                    }
                }
                return h;
            }
        }

        private static LasVlr ReadVlr(BinaryReader r, bool extended)
        {
            var v = new LasVlr { Extended = extended };
            r.ReadUInt16();
            v.UserId = Text(r.ReadBytes(16));
            v.RecordId = r.ReadUInt16();
            long length = extended ? (long)r.ReadUInt64() : r.ReadUInt16();
            v.Description = Text(r.ReadBytes(32));
            v.Data = r.ReadBytes((int)length);
            return v;
        }

        private static string Text(byte[] bytes)
        {
            int n = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, n < 0 ? bytes.Length : n).TrimEnd();
        }

        /// <summary>The file's points in record order, with their record index (from 0).</summary>
        public static IEnumerable<KeyValuePair<long, LasPoint>> ReadPoints(string path, LasHeader h)
        {
            const int chunk = 4096;
            var buffer = new byte[h.RecordLength * chunk];
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Position = h.OffsetToPoints;
                for (long index = 0; index < h.PointCount;)
                {
                    int n = (int)Math.Min(chunk, h.PointCount - index);
                    fs.ReadExactly(buffer, 0, n * h.RecordLength);
                    for (int k = 0; k < n; k++, index++)
                    {
                        yield return new KeyValuePair<long, LasPoint>(index, Decode(buffer, k * h.RecordLength, h));
                    }
                }
            }
        }

        public static LasPoint Decode(byte[] b, int o, LasHeader h)
        {
            var p = new LasPoint();
            p.X = BitConverter.ToInt32(b, o) * h.XScale + h.XOffset;
            p.Y = BitConverter.ToInt32(b, o + 4) * h.YScale + h.YOffset;
            p.Z = BitConverter.ToInt32(b, o + 8) * h.ZScale + h.ZOffset;
            p.Intensity = BitConverter.ToUInt16(b, o + 12);
            int f = h.PointFormat;
            int at;
            if (f <= 5)
            {
                p.ReturnNumber = b[o + 14] & 7;
                p.NumberOfReturns = (b[o + 14] >> 3) & 7;
                p.ScanDirection = (b[o + 14] & 64) != 0;
                p.EdgeOfFlightLine = (b[o + 14] & 128) != 0;
                p.ClassCode = b[o + 15] & 31;
                p.Synthetic = (b[o + 15] & 32) != 0;
                p.KeyPoint = (b[o + 15] & 64) != 0;
                p.Withheld = (b[o + 15] & 128) != 0;
                p.ScanAngle = (sbyte)b[o + 16];
                p.UserData = b[o + 17];
                p.PointSourceId = BitConverter.ToUInt16(b, o + 18);
                at = o + 20;
                if (f == 1 || f == 3 || f == 4 || f == 5)
                {
                    p.GpsTime = BitConverter.ToDouble(b, at);
                    at += 8;
                }
                if (f == 2 || f == 3 || f == 5)
                {
                    at = ReadRgb(b, at, ref p);
                }
            }
            else
            {
                p.ReturnNumber = b[o + 14] & 15;
                p.NumberOfReturns = b[o + 14] >> 4;
                p.Synthetic = (b[o + 15] & 1) != 0;
                p.KeyPoint = (b[o + 15] & 2) != 0;
                p.Withheld = (b[o + 15] & 4) != 0;
                p.Overlap = (b[o + 15] & 8) != 0;
                p.ScannerChannel = (b[o + 15] >> 4) & 3;
                p.ScanDirection = (b[o + 15] & 64) != 0;
                p.EdgeOfFlightLine = (b[o + 15] & 128) != 0;
                p.ClassCode = b[o + 16];
                p.UserData = b[o + 17];
                p.ScanAngle = BitConverter.ToInt16(b, o + 18) * 0.006;
                p.PointSourceId = BitConverter.ToUInt16(b, o + 20);
                p.GpsTime = BitConverter.ToDouble(b, o + 22);
                at = o + 30;
                if (f == 7 || f == 8 || f == 10)
                {
                    at = ReadRgb(b, at, ref p);
                }
                if (f == 8 || f == 10)
                {
                    p.NearInfrared = BitConverter.ToUInt16(b, at);
                    at += 2;
                }
            }
            if (f == 4 || f == 5 || f == 9 || f == 10)
            {
                p.WavePacket = new byte[29];
                Buffer.BlockCopy(b, at, p.WavePacket, 0, 29);
            }
            int extra = h.ExtraByteCount;
            if (extra > 0)
            {
                p.ExtraBytes = new byte[extra];
                Buffer.BlockCopy(b, o + LasHeader.FormatSize(f), p.ExtraBytes, 0, extra);
            }
            return p;
        }

        private static int ReadRgb(byte[] b, int at, ref LasPoint p)
        {
            p.Red = BitConverter.ToUInt16(b, at);
            p.Green = BitConverter.ToUInt16(b, at + 2);
            p.Blue = BitConverter.ToUInt16(b, at + 4);
            return at + 6;
        }

        /// <summary>Encodes one point in the header's format; values a format cannot hold are clipped to it.</summary>
        public static void Encode(LasPoint p, byte[] b, LasHeader h)
        {
            Array.Clear(b, 0, h.RecordLength);
            Put(b, 0, Quantize(p.X, h.XScale, h.XOffset));
            Put(b, 4, Quantize(p.Y, h.YScale, h.YOffset));
            Put(b, 8, Quantize(p.Z, h.ZScale, h.ZOffset));
            Put16(b, 12, p.Intensity);
            int f = h.PointFormat;
            int at;
            if (f <= 5)
            {
                b[14] = (byte)(Clip(p.ReturnNumber, 7) | Clip(p.NumberOfReturns, 7) << 3 | (p.ScanDirection ? 64 : 0) | (p.EdgeOfFlightLine ? 128 : 0));
                b[15] = (byte)((p.ClassCode & 31) | (p.Synthetic ? 32 : 0) | (p.KeyPoint ? 64 : 0) | (p.Withheld ? 128 : 0));
                b[16] = (byte)(sbyte)Math.Max(-128, Math.Min(127, Math.Round(p.ScanAngle)));
                b[17] = (byte)p.UserData;
                Put16(b, 18, p.PointSourceId);
                at = 20;
                if (f == 1 || f == 3 || f == 4 || f == 5)
                {
                    Array.Copy(BitConverter.GetBytes(p.GpsTime), 0, b, at, 8);
                    at += 8;
                }
                if (f == 2 || f == 3 || f == 5)
                {
                    at = PutRgb(b, at, p);
                }
            }
            else
            {
                b[14] = (byte)(Clip(p.ReturnNumber, 15) | Clip(p.NumberOfReturns, 15) << 4);
                b[15] = (byte)((p.Synthetic ? 1 : 0) | (p.KeyPoint ? 2 : 0) | (p.Withheld ? 4 : 0) | (p.Overlap ? 8 : 0)
                    | (p.ScannerChannel & 3) << 4 | (p.ScanDirection ? 64 : 0) | (p.EdgeOfFlightLine ? 128 : 0));
                b[16] = (byte)p.ClassCode;
                b[17] = (byte)p.UserData;
                Put16(b, 18, (int)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(p.ScanAngle / 0.006))));
                Put16(b, 20, p.PointSourceId);
                Array.Copy(BitConverter.GetBytes(p.GpsTime), 0, b, 22, 8);
                at = 30;
                if (f == 7 || f == 8 || f == 10)
                {
                    at = PutRgb(b, at, p);
                }
                if (f == 8 || f == 10)
                {
                    Put16(b, at, p.NearInfrared);
                    at += 2;
                }
            }
            if ((f == 4 || f == 5 || f == 9 || f == 10) && p.WavePacket != null)
            {
                Buffer.BlockCopy(p.WavePacket, 0, b, at, Math.Min(29, p.WavePacket.Length));
            }
            int extra = h.ExtraByteCount;
            if (extra > 0 && p.ExtraBytes != null)
            {
                Buffer.BlockCopy(p.ExtraBytes, 0, b, LasHeader.FormatSize(f), Math.Min(extra, p.ExtraBytes.Length));
            }
        }

        private static int Clip(int value, int max)
        {
            return Math.Max(0, Math.Min(max, value));
        }

        private static int PutRgb(byte[] b, int at, LasPoint p)
        {
            Put16(b, at, p.Red);
            Put16(b, at + 2, p.Green);
            Put16(b, at + 4, p.Blue);
            return at + 6;
        }

        private static void Put(byte[] b, int at, int v)
        {
            BitConverter.TryWriteBytes(new Span<byte>(b, at, 4), v);
        }

        private static void Put16(byte[] b, int at, int v)
        {
            BitConverter.TryWriteBytes(new Span<byte>(b, at, 2), (ushort)v);
        }

        public static int Quantize(double v, double scale, double offset)
        {
            double q = Math.Round((v - offset) / scale);
            if (q < int.MinValue || q > int.MaxValue)
            {
                throw new OverflowException("Coordinate " + v + " does not fit the LAS scale " + scale + " and offset " + offset + ".");
            }
            return (int)q;
        }

        /// <summary>
        /// Writes a LAS file: the header (counts by return and bounds computed from the points as
        /// stored), the VLRs (extended ones after the points in LAS 1.4), then the points.
        /// </summary>
        public static void Write(string path, LasHeader h, IEnumerable<LasPoint> points)
        {
            LasHeader.CheckVersionAndFormat(h.VersionMajor, h.VersionMinor, h.PointFormat);
            h.RecordLength = Math.Max(h.RecordLength, LasHeader.FormatSize(h.PointFormat));
            int headerSize = h.VersionMinor >= 4 ? 375 : h.VersionMinor == 3 ? 235 : 227;
            List<LasVlr> vlrs = h.Vlrs.Where(v => !v.Extended || h.VersionMinor < 4).ToList();
            List<LasVlr> evlrs = h.Vlrs.Where(v => v.Extended && h.VersionMinor >= 4).ToList();
            if (h.VersionMinor >= 4)
            {
                evlrs.AddRange(vlrs.Where(v => v.Data.Length > ushort.MaxValue));
                vlrs.RemoveAll(v => v.Data.Length > ushort.MaxValue);
            }
            if (h.Wkt != null && h.VersionMinor >= 4)
            {
                h.GlobalEncoding |= 16;
            }
            h.OffsetToPoints = headerSize + vlrs.Sum(v => 54L + v.Data.Length);
            Array.Clear(h.PointsByReturn, 0, 15);
            h.PointCount = 0;
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
            using (var w = new BinaryWriter(fs))
            {
                fs.Position = h.OffsetToPoints;
                var record = new byte[h.RecordLength];
                var bs = new BufferedStream(fs, 1 << 16);
                foreach (LasPoint p in points)
                {
                    Encode(p, record, h);
                    bs.Write(record, 0, record.Length);
                    int x = BitConverter.ToInt32(record, 0), y = BitConverter.ToInt32(record, 4), z = BitConverter.ToInt32(record, 8);
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
                    int ret = h.PointFormat <= 5 ? record[14] & 7 : record[14] & 15;
                    if (ret >= 1)
                    {
                        h.PointsByReturn[ret - 1]++;
                    }
                    h.PointCount++;
                }
                bs.Flush();
                long evlrStart = fs.Position;
                foreach (LasVlr v in evlrs)
                {
                    WriteVlr(w, v, true);
                }
                w.Flush();
                if (h.PointCount == 0)
                {
                    h.MinX = h.MaxX = h.MinY = h.MaxY = h.MinZ = h.MaxZ = 0;
                }
                else
                {
                    h.MinX = minX * h.XScale + h.XOffset; h.MaxX = maxX * h.XScale + h.XOffset;
                    h.MinY = minY * h.YScale + h.YOffset; h.MaxY = maxY * h.YScale + h.YOffset;
                    h.MinZ = minZ * h.ZScale + h.ZOffset; h.MaxZ = maxZ * h.ZScale + h.ZOffset;
                }
                fs.Position = 0;
                WriteHeader(w, h, headerSize, vlrs.Count, evlrs.Count == 0 ? 0 : evlrStart, evlrs.Count);
                foreach (LasVlr v in vlrs)
                {
                    WriteVlr(w, v, false);
                }
            }
        }

        private static void WriteHeader(BinaryWriter w, LasHeader h, int headerSize, int vlrCount, long evlrStart, int evlrCount)
        {
            bool legacyCounts = h.PointFormat <= 5 && h.PointCount <= uint.MaxValue;
            w.Write(Encoding.ASCII.GetBytes("LASF"));
            w.Write((ushort)h.FileSourceId);
            w.Write((ushort)(h.VersionMinor >= 2 ? h.GlobalEncoding : 0));
            w.Write(h.ProjectId.ToByteArray());
            w.Write((byte)h.VersionMajor);
            w.Write((byte)h.VersionMinor);
            w.Write(Fixed(h.SystemId, 32));
            w.Write(Fixed(h.GeneratingSoftware, 32));
            w.Write((ushort)h.CreationDay);
            w.Write((ushort)h.CreationYear);
            w.Write((ushort)headerSize);
            w.Write((uint)h.OffsetToPoints);
            w.Write((uint)vlrCount);
            w.Write((byte)h.PointFormat);
            w.Write((ushort)h.RecordLength);
            w.Write(legacyCounts || h.VersionMinor < 4 ? (uint)h.PointCount : 0u);
            for (int i = 0; i < 5; i++)
            {
                w.Write(legacyCounts || h.VersionMinor < 4 ? (uint)h.PointsByReturn[i] : 0u);
            }
            foreach (double d in new[] { h.XScale, h.YScale, h.ZScale, h.XOffset, h.YOffset, h.ZOffset, h.MaxX, h.MinX, h.MaxY, h.MinY, h.MaxZ, h.MinZ })
            {
                w.Write(d);
            }
            if (h.VersionMinor >= 3)
            {
                w.Write(0UL);
            }
            if (h.VersionMinor >= 4)
            {
                w.Write((ulong)evlrStart);
                w.Write((uint)evlrCount);
                w.Write((ulong)h.PointCount);
                for (int i = 0; i < 15; i++)
                {
                    w.Write((ulong)h.PointsByReturn[i]);
                }
            }
        }

        private static void WriteVlr(BinaryWriter w, LasVlr v, bool extended)
        {
            w.Write((ushort)0);
            w.Write(Fixed(v.UserId, 16));
            w.Write((ushort)v.RecordId);
            if (extended)
            {
                w.Write((ulong)v.Data.Length);
            }
            else
            {
                w.Write((ushort)v.Data.Length);
            }
            w.Write(Fixed(v.Description, 32));
            w.Write(v.Data);
        }

        private static byte[] Fixed(string s, int length)
        {
            var b = new byte[length];
            byte[] t = Encoding.ASCII.GetBytes(s ?? "");
            Array.Copy(t, b, Math.Min(length, t.Length));
            return b;
        }

        /// <summary>
        /// Changes points in place: for each record index given, edit gets the decoded point and may
        /// change it; the record is encoded and written back.
        /// </summary>
        public static void Edit(string path, LasHeader h, IEnumerable<long> records, ClassEdit edit)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                var record = new byte[h.RecordLength];
                foreach (long index in records)
                {
                    if (index < 0 || index >= h.PointCount)
                    {
                        continue;
                    }
                    fs.Position = h.OffsetToPoints + index * h.RecordLength;
                    fs.ReadExactly(record, 0, record.Length);
                    LasPoint p = Decode(record, 0, h);
                    edit(index, ref p);
                    Encode(p, record, h);
                    fs.Position -= record.Length;
                    fs.Write(record, 0, record.Length);
                }
            }
        }

        public delegate void ClassEdit(long index, ref LasPoint point);
    }
}
