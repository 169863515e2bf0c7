/*
 * Runs six LAS tools end to end. Each test writes small LAS grids into its own temporary folder,
 * lists them in a .lasd, and creates any input feature classes with FeatureTestData. It then runs
 * the tool by name through ToolRunner, passing every parameter as text. The written LAS files or
 * feature classes are checked against values computed from the same point lists. Failure paths are
 * checked through the ToolFailedException message or through the texts of validation messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// The LAS tools that read or write feature classes: LAS To LAS, LAS Dataset To Point, LAS File
    /// Extent As Polygon, LAS Point Statistics By Area, Locate LAS Points By Proximity and Sample Z
    /// From LAS, on small LAS grids and features written here.
    /// </summary>
    public class FeatureToolsTests : IDisposable
    {
        /// <summary>
        /// X0 equals the false easting of Utm17, so every grid lies on that zone's central meridian
        /// at realistic projected coordinates.
        /// </summary>
        private const double X0 = 500000, Y0 = 4000000;
        /// <summary>
        /// Parsed once and shared by all tests; input feature classes use it because WriteLas also
        /// defaults to Utm17.
        /// </summary>
        private static readonly ISpatialReference Utm17 = WktSpatialReference.FromWkt(LasTestData.Utm17);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder that
        /// Dispose then removes.
        /// </summary>
        private readonly string dir = LasTestData.NewFolder();

        public void Dispose()
        {
            // Recursive delete, because tests leave LAS files, shapefiles and .gdb folders behind.
            Directory.Delete(dir, true);
        }

        /// <summary>A 5 x 5 grid with spacing 1 from (X0 + dx, Y0): Z = 10 + i + 2j / 10, class 2 + (i + j) % 2.</summary>
        private static List<LasPoint> Grid(double dx = 0)
        {
            // Rows (j) are outer and columns (i) inner, so point index = 5j + i; e.g. (i=3, j=2)
            // lies at (X0+3, Y0+2) with Z 13.4 and class 3.
            return LasTestData.Grid(X0 + dx, Y0, 5, 5, 1, (i, j) => 10 + i + 0.2 * j, (i, j) => 2 + (i + j) % 2);
        }

        /// <summary>Writes the point lists as LAS files a.las, b.las, ... and a .lasd of them; returns the .lasd.</summary>
        private string Lasd(params List<LasPoint>[] files)
        {
            // File names come from the argument position k, so the first list is a.las and the
            // second b.las; the .lasd lists them relative to dir.
            string[] paths = files.Select((pts, k) => LasTestData.WriteLas(Path.Combine(dir, (char)('a' + k) + ".las"), pts)).ToArray();
            return LasTestData.WriteLasd(Path.Combine(dir, "in.lasd"), paths);
        }

        private static void AssertMessage(string text, Action run)
        {
            // Assert.Throws needs exactly ToolFailedException, and its message only has to contain
            // the text.
            Assert.Contains(text, Assert.Throws<ToolFailedException>(run).Message);
        }

        [Fact]
        public void LasToLasExportsThePointsInsideTheBoundaryProjected()
        {
            // b is shifted 100 units east, outside the boundary, so no b output file may appear.
            List<LasPoint> a = Grid(), b = Grid(100);
            string lasd = Lasd(a, b);
            string boundary = Path.Combine(dir, "boundary.shp");
            // Relative to (X0, Y0), the box strictly holds only the grid points (1,1) and (2,1);
            // this is the count of 2 checked below.
            FeatureTestData.Add(FeatureTestData.Create(boundary, esriGeometryType.esriGeometryPolygon, false, Utm17),
                FeatureTestData.Box(X0 + 0.5, Y0 + 0.5, X0 + 2.5, Y0 + 1.5));
            // The target zone is made by renaming the zone and moving the central meridian from
            // -81 to -75; each replaced text occurs once in Utm17.
            string utm18 = LasTestData.Utm17.Replace("17N", "18N").Replace("-81.0", "-75.0");
            string output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;

            // "_x" is the suffix that turns a.las into a_x.las, and boundary is the clip polygon
            // class.
            ToolRunner.Run("LASToLAS", lasd, output, "2", utm18, "_x", "false", boundary, "false", "false");

            Assert.Equal(new[] { "a_x.las" }, Directory.GetFiles(output).Select(Path.GetFileName).ToArray());
            // The strict comparisons match the tool, because the box edges fall at half units and
            // no grid point sits on them. Only X and Y are projected; Z passes through unchanged.
            var expected = a.Where(p => p.X > X0 + 0.5 && p.X < X0 + 2.5 && p.Y > Y0 + 0.5 && p.Y < Y0 + 1.5).Select(p =>
            {
                IPoint q = new PointClass { X = p.X, Y = p.Y, SpatialReference = Utm17 };
                q.Project(WktSpatialReference.FromWkt(utm18));
                return (q.X, q.Y, p.Z);
            }).ToList();
            var written = LasTestData.Read(Path.Combine(output, "a_x.las"));
            Assert.Equal(2, expected.Count);
            Assert.Equal(expected.Count, written.Count);
            for (int i = 0; i < expected.Count; i++)
            {
                // XY tolerance is just above the 0.01 coordinate scale used by WriteLas, which
                // allows for quantizing the projected values.
                Assert.Equal(expected[i].Item1, written[i].WksLocation.X, 0.011);
                Assert.Equal(expected[i].Item2, written[i].WksLocation.Y, 0.011);
                Assert.Equal(expected[i].Item3, written[i].WksLocation.Z, 0.001);
            }
            // The output header must carry the target zone, not the input's Utm17.
            Assert.Equal("NAD_1983_UTM_Zone_18N", ((WktSpatialReference)LasDataset.Open(Path.Combine(output, "a_x.las")).SpatialReference).Name);

            // Leaving the coordinate system parameter at its default ("#") must fail with this
            // message rather than writing unprojected files.
            AssertMessage("Cannot assign or project. Coordinate System is either empty or invalid.",
                () => ToolRunner.Run("LASToLAS", lasd, output, "1", "#", "_y", "false", "#", "false", "false"));
        }

        [Fact]
        public void LasDatasetToPointWritesOnePointFeatureWithItsAttributesPerLasPoint()
        {
            // Attributes span wide ranges: intensity 300 and 40000, Red at the 16-bit maximum
            // 65535, withheld and synthetic flags. The third point keeps every default.
            var points = new List<LasPoint>
            {
                LasTestData.Point(X0 + 1.25, Y0 + 2.5, 7.75, 2, 1, 2, 11, 300) with { GpsTime = 12345.5, Red = 65535, Green = 2, Blue = 3, Withheld = true },
                LasTestData.Point(X0 + 3, Y0 + 4, 9.5, 6, 2, 2, 12, 40000) with { GpsTime = 12346.25, Red = 4, Green = 5, Blue = 6, Synthetic = true },
                LasTestData.Point(X0, Y0, 1, 1, 1, 1, 13, 5)
            };
            // Written as LAS 1.2 point format 3, which stores GPS time and RGB, so those
            // attributes can be read back.
            string lasd = LasTestData.WriteLasd(Path.Combine(dir, "in.lasd"), LasTestData.WriteLas(Path.Combine(dir, "a.las"), points, 2, 3));
            Directory.CreateDirectory(Path.Combine(dir, "out.gdb"));
            // The output goes into a file geodatabase, so its .gdb folder must exist first.
            string output = Path.Combine(dir, "out.gdb", "pts");

            // The third text acts as a point budget: 3 equals the point count and passes, while 2
            // at the end of this test fails.
            ToolRunner.Run("LASDatasetToPoint", lasd, output, "3", "true", "true");

            List<IFeature> features = FeatureTestData.Read(output);
            Assert.Equal(points.Count, features.Count);
            for (int i = 0; i < points.Count; i++)
            {
                LasPoint p = points[i];
                IPoint shape = (IPoint)features[i].Shape;
                // Coordinates and Z were chosen on the writer's 0.01 grid, so they survive
                // quantization and compare exactly.
                Assert.Equal((p.X, p.Y, p.Z), (shape.X, shape.Y, shape.Z));
                var expected = new Dictionary<string, object>
                {
                    ["Class"] = p.ClassCode, ["Return"] = p.ReturnNumber, ["Intensity"] = p.Intensity, ["Z"] = p.Z,
                    ["NumReturns"] = p.NumberOfReturns, ["PointSrcID"] = p.PointSourceId, ["GPSTime"] = p.GpsTime,
                    ["Red"] = p.Red, ["Green"] = p.Green, ["Blue"] = p.Blue, ["Synthetic"] = p.Synthetic ? 1 : 0, ["Withheld"] = p.Withheld ? 1 : 0
                };
                foreach (var field in expected)
                {
                    Assert.Equal(Convert.ToDouble(field.Value), Convert.ToDouble(FeatureTestData.Column(output, field.Key)[i]));
                }
            }

            // A budget of 2 against 3 points must stop the tool.
            AssertMessage("Estimated point count exceeds budget.", () => ToolRunner.Run("LASDatasetToPoint", lasd, output, "2", "true", "false"));
        }

        /// <summary>A track-cancel whose user has pressed cancel.</summary>
        private class CancelledTrackCancel : ESRI.ArcGIS.esriSystem.ITrackCancel
        {
            /// <summary>
            /// Returning false on the first call means cancel is seen at the tool's first check.
            /// </summary>
            public bool Continue() => false;

            /// <summary>
            /// A real progressor, so a tool that reads Progressor gets an object.
            /// </summary>
            public ESRI.ArcGIS.esriSystem.IProgressor Progressor { get; } = new ESRI.ArcGIS.esriSystem.StepProgressor();
        }

        [Fact]
        public void LasDatasetToPointStopsWritingWhenCancelledAcrossFetchBatches()
        {
            // 5,100 points take two fetches of at most 5,000; cancel is checked after the first 100.
            string lasd = Lasd(LasTestData.Grid(X0, Y0, 51, 100, 1, (i, j) => i, (i, j) => 2));
            string output = Path.Combine(dir, "pts.shp");
            // The budget 6000 is above the 5,100 points (51 x 100), so all are written. The
            // parameter array ToolRunner built is returned for reuse below.
            ToolRunner.Run("LASDatasetToPoint", out ESRI.ArcGIS.esriSystem.IArray parameters, lasd, output, "6000", "true", "false");
            Assert.Equal(5100, FeatureTestData.Read(output).Count);

            // Execute is called directly, bypassing ToolRunner, so the cancelled track-cancel can
            // be passed in.
            var tool = (ESRI.ArcGIS.Geoprocessing.IGPFunction2)new DDDAnalystSampleToolsFunctionFactory().GetFunction("LASDatasetToPoint");
            tool.Execute(parameters, new CancelledTrackCancel(), new ESRI.ArcGIS.Geoprocessing.GPEnvironmentManagerClass(), new ESRI.ArcGIS.Geodatabase.GPMessagesClass());

            // The second run replaced the output. Fewer than 5,000 features proves cancel is
            // honoured inside a fetch batch, not only between batches.
            Assert.Equal(100, FeatureTestData.Read(output).Count);
        }

        [Fact]
        public void LasFileExtentAsPolygonWritesEachFilesExtentIntoTheFeatureDataset()
        {
            // Taking 7 points keeps the first row and (0,1),(1,1), so b's extent is X0+100..X0+104
            // by Y0..Y0+1 with Pt_Count 7.
            List<LasPoint> a = Grid(), b = Grid(100).Take(7).ToList();
            string lasd = Lasd(a, b);
            // The dataset must exist before writing into it; the output takes its Utm17 reference,
            // which is checked at the end.
            FeatureTestData.Dataset(Path.Combine(dir, "g.gdb"), "fds", Utm17);
            string output = Path.Combine(dir, "g.gdb", "fds", "extents");

            // "false" gives one polygon per file; the next test uses "true" to summarize by class
            // code.
            ToolRunner.Run("LASFileExtentAsPolygon", lasd, output, "false");

            List<IFeature> features = FeatureTestData.Read(output);
            Assert.Equal(2, features.Count);
            var files = new[] { ("a.las", a), ("b.las", b) };
            for (int i = 0; i < 2; i++)
            {
                List<LasPoint> pts = files[i].Item2;
                IEnvelope env = features[i].Shape.Envelope;
                Assert.Equal((pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y)), (env.XMin, env.YMin, env.XMax, env.YMax));
                // The area equals width times height, so the polygon is the extent rectangle.
                Assert.Equal(env.Width * env.Height, ((IArea)features[i].Shape).Area, 6);
                Assert.Equal(files[i].Item1, FeatureTestData.Column(output, "Name")[i]);
                Assert.Equal((double)pts.Count, FeatureTestData.Column(output, "Pt_Count")[i]);
                Assert.Equal(pts.Min(p => p.Z), (double)FeatureTestData.Column(output, "Z_Min")[i], 6);
                Assert.Equal(pts.Max(p => p.Z), (double)FeatureTestData.Column(output, "Z_Max")[i], 6);
            }
            // IsEqualNoVCS compares horizontal systems only.
            Assert.True(((WktSpatialReference)((IGeoDataset)FeatureClass.Open(output)).SpatialReference).IsEqualNoVCS(Utm17));
        }

        [Fact]
        public void LasFileExtentAsPolygonSummarizesByClassCodeOnceTheFilesHaveStatistics()
        {
            // Columns 0 and 1 are class 2 (6 points) and columns 2 to 4 are class 5 (9 points); Z
            // = i + j.
            List<LasPoint> a = LasTestData.Grid(X0, Y0, 5, 3, 1, (i, j) => i + j, (i, j) => i < 2 ? 2 : 5);
            string lasd = Lasd(a);
            string output = Path.Combine(dir, "byclass.shp");
            // Before statistics exist, validation reports that they are missing or outdated.
            Assert.Contains("One or more files has missing or outdated statistics.", ToolRunner.Text(ToolRunner.Validate("LASFileExtentAsPolygon", lasd, output, "true")));
            // Computing statistics lets the class-code summary run.
            LasDataset.Open(lasd).CalculateStatistics(null, false, out _);

            ToolRunner.Run("LASFileExtentAsPolygon", lasd, output, "true");

            List<IFeature> features = FeatureTestData.Read(output);
            // Exactly one feature per class, sorted because feature order is not asserted.
            Assert.Equal(new[] { 2.0, 5.0 }, FeatureTestData.Column(output, "Class").Select(Convert.ToDouble).OrderBy(c => c));
            foreach (IFeature feature in features)
            {
                int code = Convert.ToInt32(feature.get_Value(FeatureClass.Open(output).FindField("Class")));
                List<LasPoint> pts = a.Where(p => p.ClassCode == code).ToList();
                IEnvelope env = feature.Shape.Envelope;
                // Class 2 spans X0..X0+1 and class 5 spans X0+2..X0+4, both Y0..Y0+2.
                Assert.Equal((pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y)), (env.XMin, env.YMin, env.XMax, env.YMax));
                // Pt_Count must be 6 for class 2 and 9 for class 5, stored as a double.
                Assert.Equal((double)pts.Count, feature.get_Value(FeatureClass.Open(output).FindField("Pt_Count")));
            }
        }

        [Fact]
        public void LasPointStatsByAreaAddsTheStatisticsOfThePointsInsideEachPolygon()
        {
            List<LasPoint> grid = Grid();
            string lasd = Lasd(grid);
            // Create also makes the missing g.gdb folder.
            string polygons = Path.Combine(dir, "g.gdb", "areas");
            IFeatureClass fc = FeatureTestData.Create(polygons, esriGeometryType.esriGeometryPolygon, false, Utm17);
            // Relative to (X0, Y0): the first box holds i 1..2, j 1..3 (6 points), the second
            // holds the bottom row (5 points), and the third lies off the grid (0 points).
            var boxes = new[] { (0.5, 0.5, 2.5, 3.5), (-0.5, -0.5, 4.5, 0.5), (10.0, 10.0, 11.0, 11.0) };
            foreach (var (x1, y1, x2, y2) in boxes)
            {
                FeatureTestData.Add(fc, FeatureTestData.Box(X0 + x1, Y0 + y1, X0 + x2, Y0 + y2));
            }

            // The tool adds its statistic fields to the polygon class itself; the results are read
            // back from the same path.
            ToolRunner.Run("LASPointStatsByArea", lasd, polygons, "true");

            for (int k = 0; k < boxes.Length; k++)
            {
                var (x1, y1, x2, y2) = boxes[k];
                double[] z = grid.Where(p => p.X > X0 + x1 && p.X < X0 + x2 && p.Y > Y0 + y1 && p.Y < Y0 + y2).Select(p => p.Z).ToArray();
                Assert.Equal((double)z.Length, FeatureTestData.Column(polygons, "PtCount")[k]);
                if (z.Length == 0)
                {
                    // An empty polygon gets PtCount 0 and an unset ZMean, not 0.
                    Assert.Null(FeatureTestData.Column(polygons, "ZMean")[k]);
                    continue;
                }
                double mean = z.Average();
                Assert.Equal(z.Min(), (double)FeatureTestData.Column(polygons, "ZMin")[k], 6);
                Assert.Equal(z.Max(), (double)FeatureTestData.Column(polygons, "ZMax")[k], 6);
                Assert.Equal(mean, (double)FeatureTestData.Column(polygons, "ZMean")[k], 6);
                // This is the population deviation (divided by n). For example, the bottom row Z
                // 10..14 has mean 12 and StDev sqrt(2).
                Assert.Equal(Math.Sqrt(z.Sum(v => (v - mean) * (v - mean)) / z.Length), (double)FeatureTestData.Column(polygons, "StDev")[k], 6);
            }

            // Validating again after the run reports the fields the run added.
            Assert.Contains("One or more output fields already exist", ToolRunner.Text(ToolRunner.Validate("LASPointStatsByArea", lasd, polygons, "true")));
        }

        [Fact]
        public void LocateLasPointsByProximityWritesAndRecodesThePointsWithinTheDistance()
        {
            List<LasPoint> grid = Grid();
            string lasd = Lasd(grid);
            string features = Path.Combine(dir, "g.gdb", "targets");
            // The target is Z-aware at (2, 2, 12.2); the grid point below it has Z 12.4.
            FeatureTestData.Add(FeatureTestData.Create(features, esriGeometryType.esriGeometryPoint, true, Utm17), FeatureTestData.Point(X0 + 2, Y0 + 2, 12.2));
            string output = Path.Combine(dir, "g.gdb", "near");

            // 1.5 is the search distance, 9 the class code for recoding, and output the point
            // class to write.
            ToolRunner.Run("LocateLASPointsByProximity", lasd, features, "1.5", "9", output, "1", "false");

            // The distance is 3D. For example, (1,2) with Z 11.4 is 1.28 away and counts, while
            // (3,2) with Z 13.4 is 1.56 away and does not, so Z matters.
            Func<LasPoint, double> dist = p => Math.Sqrt(Math.Pow(p.X - X0 - 2, 2) + Math.Pow(p.Y - Y0 - 2, 2) + Math.Pow(p.Z - 12.2, 2));
            var near = grid.Where(p => dist(p) < 1.5).ToList();
            // Both near and far points exist, so the recode check below tests both cases.
            Assert.InRange(near.Count, 2, grid.Count - 1);
            List<IFeature> found = FeatureTestData.Read(output);
            Func<double, double> r = v => Math.Round(v, 6);
            // Values are rounded to 6 places and sorted, because the output order is not asserted.
            Assert.Equal(near.Select(p => (r(p.X), r(p.Y), r(p.Z))).OrderBy(t => t), found.Select(f => (IPoint)f.Shape).Select(q => (r(q.X), r(q.Y), r(q.Z))).OrderBy(t => t));
            Assert.Equal(near.Select(dist).OrderBy(d => d).ToArray(), FeatureTestData.Column(output, "Dist_3D").Select(Convert.ToDouble).OrderBy(d => d).ToArray(), (a, b) => Math.Abs(a - b) <= 1e-6);
            // The tool rewrites a.las in place: points within the distance become class 9 and the
            // rest keep their class.
            var codes = LasTestData.Read(Path.Combine(dir, "a.las")).Select(p => (int)p.ClassCode).ToArray();
            Assert.Equal(grid.Select(p => dist(p) < 1.5 ? 9 : p.ClassCode).ToArray(), codes);

            // Emptying both the class code and the output must fail.
            AssertMessage("Neither class code or output feature class is set.", () => ToolRunner.Run("LocateLASPointsByProximity", lasd, features, "1.5", "", "", "1", "false"));
        }

        [Fact]
        public void SampleZFromLasGivesEachPointTheMeanZOfTheLasPointsAroundIt()
        {
            List<LasPoint> grid = Grid();
            string lasd = Lasd(grid);
            string input = Path.Combine(dir, "pts.shp");
            IFeatureClass fc = FeatureTestData.Create(input, esriGeometryType.esriGeometryPoint, false, Utm17);
            // The point at (20, 20) has no LAS points nearby, so it is skipped and only 2 features
            // are written.
            var xy = new[] { (1.5, 1.5), (3.2, 0.7), (20.0, 20.0) };
            foreach (var (x, y) in xy)
            {
                FeatureTestData.Add(fc, FeatureTestData.Point(X0 + x, Y0 + y));
            }
            string output = Path.Combine(dir, "out.shp");

            // Mean is chosen, or is the default when the optional method is cleared.
            foreach (string method in new[] { "1", "" })
            {
                // With 0.6, the point at (1.5,1.5) averages the 4 points at x,y in {1,2} to Z
                // 11.8, and the point at (3.2,0.7) finds only (3,1) with Z 13.2.
                IGPMessages messages = ToolRunner.Run("SampleZFromLAS", input, lasd, output, "0.6", "#", "#", "#", method, "#");

                List<IFeature> features = FeatureTestData.Read(output);
                Assert.Equal(2, features.Count);
                for (int k = 0; k < 2; k++)
                {
                    var (x, y) = xy[k];
                    // The window is a square, |dx| and |dy| up to 0.6, not a circle.
                    double mean = grid.Where(p => Math.Abs(p.X - X0 - x) <= 0.6 && Math.Abs(p.Y - Y0 - y) <= 0.6).Average(p => p.Z);
                    IPoint shape = (IPoint)features[k].Shape;
                    Assert.Equal((X0 + x, Y0 + y), (shape.X, shape.Y));
                    Assert.Equal(mean, shape.Z, 6);
                }
                // The skipped far point is reported as a message, not an error.
                Assert.Contains("One or more features skipped", ToolRunner.Text(messages));
            }

            // A max search distance of 0.5 below the primary 0.6 is rejected by validation.
            Assert.Contains("The max search distance needs to be larger than the primary search distance.",
                ToolRunner.Text(ToolRunner.Validate("SampleZFromLAS", input, lasd, output, "0.6", "0.5", "0.1", "#", "1", "#")));
        }
    }
}
