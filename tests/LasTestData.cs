using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geometry;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// Small LAS input for tests: LAS files written with the stand-in's LasWriterClass, a .lasd
    /// listing them, and the points of a LAS file or dataset read back through the point query.
    /// </summary>
    internal static class LasTestData
    {
        /// <summary>A projected coordinate system (UTM zone 17N on NAD 1983) in metres.</summary>
        public const string Utm17 = "PROJCS[\"NAD_1983_UTM_Zone_17N\",GEOGCS[\"GCS_North_American_1983\",DATUM[\"D_North_American_1983\","
            + "SPHEROID[\"GRS_1980\",6378137.0,298.257222101]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],"
            + "PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000.0],PARAMETER[\"False_Northing\",0.0],"
            + "PARAMETER[\"Central_Meridian\",-81.0],PARAMETER[\"Scale_Factor\",0.9996],PARAMETER[\"Latitude_Of_Origin\",0.0],UNIT[\"Meter\",1.0]]";

        /// <summary>A new empty folder under the system's temporary folder.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dddtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A point; the other attributes can be set on the result (with { ... }).</summary>
        public static LasPoint Point(double x, double y, double z, int classCode = 1, int returnNumber = 1, int numberOfReturns = 1, int pointSourceId = 0, int intensity = 0)
        {
            return new LasPoint
            {
                X = x, Y = y, Z = z, ClassCode = classCode, ReturnNumber = returnNumber, NumberOfReturns = numberOfReturns,
                PointSourceId = pointSourceId, Intensity = intensity
            };
        }

        /// <summary>
        /// Writes a LAS file (version 1.minor, the point format, scale 0.01, offsets at the first point)
        /// through LasWriterClass; wkt null writes no coordinate system. Returns the path.
        /// </summary>
        public static string WriteLas(string path, IEnumerable<LasPoint> points, int minor = 2, int format = 1, string wkt = Utm17)
        {
            List<LasPoint> list = points.ToList();
            LasPoint first = list.Count > 0 ? list[0] : new LasPoint();
            var writer = new LasWriterClass();
            writer.Init(null, WktSpatialReference.FromWkt(wkt), path, true, false, false, true, 1, minor, format, 0,
                Math.Floor(first.X), Math.Floor(first.Y), 0, 0.01, 0.01, 0.01);
            writer.SetSystemID("tests");
            writer.SetGeneratingSoftware("LasTestData");
            foreach (LasPoint p in list)
            {
                writer.AddPoint(p);
            }
            writer.Finalize(false, false);
            return path;
        }

        /// <summary>Writes a .lasd listing the files (relative to its folder). Returns its path.</summary>
        public static string WriteLasd(string path, params string[] lasFiles)
        {
            File.WriteAllLines(path, lasFiles.Select(f => Path.GetRelativePath(Path.GetDirectoryName(Path.GetFullPath(path)), f)));
            return path;
        }

        /// <summary>Points on a grid: nx by ny, spacing step from (x0, y0), with z and class from the column and row.</summary>
        public static List<LasPoint> Grid(double x0, double y0, int nx, int ny, double step, Func<int, int, double> z, Func<int, int, int> classCode)
        {
            var points = new List<LasPoint>();
            for (int j = 0; j < ny; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    points.Add(Point(x0 + i * step, y0 + j * step, z(i, j), classCode(i, j), 1 + (i + j) % 2, 2, 1 + j % 3, 10 * i + j));
                }
            }
            return points;
        }

        /// <summary>Every point of a LAS file or dataset, in file order, as the point query gives them.</summary>
        public static List<LasPointInfoClass> Read(string path)
        {
            IEnumLasPoint points = LasDataset.Open(path).GetLasPoints(null, null, 1, 1);
            var result = new List<LasPointInfoClass>();
            while (true)
            {
                IArray infos = new ArrayClass();
                for (int i = 0; i < 100; i++)
                {
                    infos.Add(new LasPointInfoClass());
                }
                int n;
                points.NextLasInfo(infos, out n);
                if (n == 0)
                {
                    return result;
                }
                for (int i = 0; i < n; i++)
                {
                    result.Add((LasPointInfoClass)infos.get_Element(i));
                }
            }
        }
    }
}
