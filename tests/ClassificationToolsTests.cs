/*
 * Builds one synthetic lidar scene, writes it as two LAS files joined in a LAS dataset, runs each
 * classification tool on it through ToolRunner and checks every point's class code against the
 * Kind it was generated as. Scene fills the shared scene field and Classes zips the points read
 * back against it, so each test must call Scene before Classes, and the read order must match
 * scene order. Extent supplies a processing-extent environment for the extent test. A few tests
 * write their own small grids to isolate one case, such as a pitched roof or a lone point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// The LAS classification tools (ground, by height, model key points, rooftops,
    /// noise, building polygons), each run as the host runs it on one small scene.
    /// </summary>
    public class ClassificationToolsTests : IDisposable
    {
        /// <summary>
        /// Tags each generated point with what it stands for, so a test derives the class it
        /// expects from the Kind and not from the class code written to the file.
        /// </summary>
        private enum Kind { Ground, Roof, Tree, High, Low }

        // The scene: ground on a 1 m grid of 60 x 30 m from (X0, Y0), sloping 5 cm a metre in x
        // with a 1.5 m bump; a flat-roofed box building (roof points on the grid at x 15-24,
        // y 10-19, replacing the ground there); three trees, each five crown points 5-5.6 m up;
        // two high (+25, +30 m) and two low (-6, -8 m) outliers. a.las holds x < 30, b.las the rest.
        private const double X0 = 500000, Y0 = 4000000, RoofZ = 108;
        /// <summary>
        /// Tree centres as metre offsets from (X0, Y0): the first falls in a.las and the other two
        /// in b.las.
        /// </summary>
        private static readonly (double X, double Y)[] Trees = { (5.5, 24.5), (38.5, 5.5), (52.5, 26.5) };
        /// <summary>
        /// Dz is added to GroundZ at the outlier's own position. The first high and first low
        /// outliers are in a.las and the other two in b.las. The DEM test puts NoData over the
        /// second high outlier, at (47.5, 22.5).
        /// </summary>
        private static readonly (double X, double Y, double Dz, Kind K)[] Outliers = { (8.5, 5.5, 30, Kind.High), (47.5, 22.5, 25, Kind.High), (26.5, 26.5, -8, Kind.Low), (33.5, 12.5, -6, Kind.Low) };
        private readonly string dir = LasTestData.NewFolder();
        /// <summary>
        /// Set by Scene, ordered as a.las followed by b.las; Classes and the unchanged-class
        /// assertions compare against it.
        /// </summary>
        private List<(LasPoint P, Kind K)> scene;

        public void Dispose()
        {
            // The recursive delete also removes the LAS files, datasets and geodatabases the tests
            // write into the folder.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A plane rising 0.05 m per metre in x plus a Gaussian bump 1.5 m high centred at (45,
        /// 15): at (45, 15) it gives 100 + 2.25 + 1.5 = 103.75, and at (0, 0) the bump is
        /// negligible, giving 100.
        /// </summary>
        private static double GroundZ(double x, double y)
        {
            return 100 + 0.05 * x + 1.5 * Math.Exp(-((x - 45) * (x - 45) + (y - 15) * (y - 15)) / 40);
        }

        /// <summary>
        /// Grid indices are inclusive on both ends, so the roof covers 10 x 10 = 100 grid cells.
        /// </summary>
        private static bool OnRoof(int i, int j) => i >= 15 && i <= 24 && j >= 10 && j <= 19;

        /// <summary>Writes the scene (each point's class from its kind) as a.las, b.las and scene.lasd; returns the .lasd.</summary>
        private string Scene(Func<Kind, int> classOf)
        {
            var all = new List<(double X, double Y, double Z, Kind K)>();
            // 30 rows of 60 columns give 1800 grid points, and each one is either roof or ground.
            for (int j = 0; j < 30; j++)
            {
                for (int i = 0; i < 60; i++)
                {
                    // The roof sits at 108, about 7 m above the ground under it (GroundZ is about
                    // 100.75 at x 15 and 101.2 at x 24), so by-height classification puts it in
                    // the 6 to 12 m band.
                    all.Add(OnRoof(i, j) ? (i, j, RoofZ, Kind.Roof) : (i, j, GroundZ(i, j), Kind.Ground));
                }
            }
            // The five heights are used in the same order as the five offsets below, with the
            // centre point at 5.0 m.
            double[] crown = { 5.0, 5.4, 5.2, 5.6, 5.3 };
            foreach (var (x, y) in Trees)
            {
                // Each crown point's Z comes from the ground at the tree centre, not at its own
                // 0.3 m offset; the difference is a few centimetres at most.
                all.AddRange(new[] { (0.0, 0.0), (-0.3, -0.3), (0.3, -0.3), (-0.3, 0.3), (0.3, 0.3) }.Select((d, k) => (x + d.Item1, y + d.Item2, GroundZ(x, y) + crown[k], Kind.Tree)));
            }
            // In total the scene holds 1800 grid points, 15 tree points and 4 outliers.
            all.AddRange(Outliers.Select(o => (o.X, o.Y, GroundZ(o.X, o.Y) + o.Dz, o.K)));
            // OrderBy is stable, so generation order is kept inside each half; putting x < 29.5
            // first makes scene order match the a.las points followed by the b.las points. The Z
            // stored in scene is the rounded value that is written.
            scene = all.OrderBy(p => p.X < 29.5 ? 0 : 1)
                .Select(p => (LasTestData.Point(X0 + p.X, Y0 + p.Y, Math.Round(p.Z, 2), classOf(p.K)), p.K)).ToList();
            // Grid x values are whole metres, so the 29.5 split sends x 0 to 29 to a.las and x 30
            // to 59 to b.las.
            string a = LasTestData.WriteLas(Path.Combine(dir, "a.las"), scene.Where(p => p.P.X < X0 + 29.5).Select(p => p.P));
            string b = LasTestData.WriteLas(Path.Combine(dir, "b.las"), scene.Where(p => p.P.X >= X0 + 29.5).Select(p => p.P));
            return LasTestData.WriteLasd(Path.Combine(dir, "scene.lasd"), a, b);
        }

        /// <summary>The class each scene point has now, with its kind, in scene order.</summary>
        private List<(LasPointInfoClass P, Kind K)> Classes(string lasd)
        {
            List<LasPointInfoClass> read = LasTestData.Read(lasd);
            // Zip stops at the shorter list, so without this count check a lost or added point
            // would go unnoticed.
            Assert.Equal(scene.Count, read.Count);
            return read.Zip(scene, (p, s) => (p, s.K)).ToList();
        }

        /// <summary>An environment manager whose extent is the scene's box from (x0, y0) to (x1, y1).</summary>
        private static IGPEnvironmentManager Extent(double x0, double y0, double x1, double y1)
        {
            var envMgr = new GPEnvironmentManagerClass();
            IGPEnvironment extent = envMgr.FindEnvironment("extent");
            // The extent is given as "xmin ymin xmax ymax" in absolute coordinates, so the scene
            // offsets X0 and Y0 are added here.
            extent.Value = extent.DataType.CreateValue(string.Join(" ", X0 + x0, Y0 + y0, X0 + x1, Y0 + y1));
            return envMgr;
        }

        [Fact]
        public void ClassifyGroundPointsGivesTheGroundClass2AndTheRestClass1()
        {
            // Every point starts as class 0, so each class the test finds was set by the tool.
            string lasd = Scene(k => 0);

            ToolRunner.Run("ClassifyLASGroundPoints", lasd, "15", "1", "true", "true");

            // A point under the ground surface counts as ground (the lowest point of a cell seeds it).
            Assert.All(Classes(lasd), p => Assert.Equal(p.K == Kind.Ground || p.K == Kind.Low ? 2 : 1, p.P.ClassCode));
        }

        [Fact]
        public void ClassifyByHeightGivesEachPointTheClassOfItsHeightAboveGround()
        {
            string lasd = Scene(k => k == Kind.Ground ? 2 : 1);
            (int Code, double Height)[] breaks = { (3, 2), (4, 6), (5, 12) };

            // The pairs are class code then height, the same as breaks.
            ToolRunner.Run("ClassifyLASByHeight", lasd, "3 2;4 6;5 12", "0", "3", "true", "false");

            foreach (var (p, k) in Classes(lasd))
            {
                // Height above the analytic ground and not above the classified points: roof about
                // 7 m, tree crowns about 5 to 5.6 m, high outliers 25 or 30 m, low outliers
                // negative.
                double h = p.WksLocation.Z - GroundZ(p.WksLocation.X - X0, p.WksLocation.Y - Y0);
                // Ground keeps 2, negative heights get 7, otherwise the code of the first break
                // higher than h, or 7 above every break. For example, h = 7 passes over 2 and 6
                // and stops at 12, giving class 5.
                int expected = k == Kind.Ground ? 2 : h < 0 ? 7 : breaks.Where(b => h < b.Height).Select(b => b.Code).DefaultIfEmpty(7).First();
                Assert.Equal(expected, p.ClassCode);
            }
        }

        [Fact]
        public void ClassifyModelKeyPointsKeepsASubsetOfGroundWithinTheTolerance()
        {
            string lasd = Scene(k => k == Kind.Ground ? 2 : 1);

            ToolRunner.Run("ClassifyLASModelKeyPoints", lasd, "0.3", "false", "true", "false");

            var points = Classes(lasd);
            // Key points are looked for only among ground points, so every other point has to keep
            // class 1.
            Assert.All(points.Where(p => p.K != Kind.Ground), p => Assert.Equal(1, p.P.ClassCode));
            // Groups ground points by file: a.las has 800 (900 minus the 100 roof cells) and b.las
            // has 900.
            foreach (var file in points.Where(p => p.K == Kind.Ground).GroupBy(p => p.P.WksLocation.X < X0 + 29.5))
            {
                var keys = file.Where(p => p.P.ClassCode == 8).Select(p => p.P.WksLocation).ToList();
                Assert.All(file, p => Assert.Contains(p.P.ClassCode, new[] { 2, 8 }));
                // A file's key points must number at least 4 and at most a quarter of its ground
                // points.
                Assert.InRange(keys.Count, 4, file.Count() / 4);
                var tin = new TinClass();
                // The TIN is built from the key points alone and its envelope covers the whole
                // scene plus 1 m, so every ground point can be looked up in it.
                tin.InitNew(new EnvelopeClass { XMin = X0 - 1, YMin = Y0 - 1, XMax = X0 + 61, YMax = Y0 + 31 });
                foreach (WKSPointZ k in keys)
                {
                    // AddWKSPointZ takes its point by ref, and a foreach variable cannot be passed
                    // by ref, hence the copy.
                    WKSPointZ copy = k;
                    tin.AddWKSPointZ(ref copy, 0);
                }
                // Every ground point of the file must lie within the 0.3 tolerance of the
                // key-point surface, with 0.0001 of slack for rounding.
                Assert.All(file, p => Assert.InRange(tin.get_Z(p.P.WksLocation.X, p.P.WksLocation.Y) - p.P.WksLocation.Z, -0.3001, 0.3001));
            }
        }

        [Fact]
        public void ClassifyModelKeyPointsCanSetTheKeyPointFlagAndKeepTheClass()
        {
            string lasd = Scene(k => k == Kind.Ground ? 2 : 1);

            // The same run as above with the second argument true: class codes must stay as
            // written, and only the key-point flag changes.
            ToolRunner.Run("ClassifyLASModelKeyPoints", lasd, "0.3", "true", "true", "false");

            var points = Classes(lasd);
            Assert.All(points, p => Assert.Equal(p.K == Kind.Ground ? 2 : 1, p.P.ClassCode));
            Assert.All(points.Where(p => p.P.IsKeyPoint), p => Assert.Equal(Kind.Ground, p.K));
            // The flagged count must lie between 8 and a quarter of all scene points.
            Assert.InRange(points.Count(p => p.P.IsKeyPoint), 8, points.Count / 4);
        }

        [Fact]
        public void ClassifyRooftopPointsGivesTheRoofClass6()
        {
            string lasd = Scene(k => k == Kind.Ground ? 2 : 1);

            ToolRunner.Run("ClassifyLASRooftopPoints", lasd, "3", "15", "75", "30", "75000", "4.5", "true", "true");

            Assert.All(Classes(lasd), p => Assert.Equal(p.K == Kind.Roof ? 6 : p.K == Kind.Ground ? 2 : 1, p.P.ClassCode));
        }

        [Fact]
        public void ClassifyRooftopPointsFindsAPitchedRoofWhoseTrianglesAreWithinTheSlope()
        {
            // Ground on a 1 m grid of 40 x 40 m with a gap at 11-29 m; a roof of 3 x 3 points 6 m
            // apart at 14-26 m, rising 60 % in x, so each triangle spans 3.6 m of height.
            List<LasPoint> points = LasTestData.Grid(X0, Y0, 40, 40, 1, (i, j) => 100, (i, j) => 2)
                .Where(p => p.X < X0 + 11 || p.X > X0 + 29 || p.Y < Y0 + 11 || p.Y > Y0 + 29).ToList();
            // Nine roof points 6 m apart at 14, 20 and 26 m, with Z of 106, 109.6 and 113.2 across
            // x. They stand alone inside the 11 to 29 m gap in the ground.
            points.AddRange(LasTestData.Grid(X0 + 14, Y0 + 14, 3, 3, 6, (i, j) => 106 + 3.6 * i, (i, j) => 1));
            string lasd = LasTestData.WriteLasd(Path.Combine(dir, "roof.lasd"), LasTestData.WriteLas(Path.Combine(dir, "roof.las"), points));

            ToolRunner.Run("ClassifyLASRooftopPoints", lasd, "3", "15", "75", "30", "75000", "4.5", "true", "true");

            // Compared in write order: the class-1 roof points must become 6 and the class-2
            // ground must stay 2.
            Assert.Equal(points.Select(p => p.ClassCode == 1 ? 6 : 2), LasTestData.Read(lasd).Select(p => (int)p.ClassCode));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClassifyNoiseByIsolationGivesTheOutliersClass7AndWritesThem(bool inDataset)
        {
            string lasd = Scene(k => k == Kind.Ground ? 2 : 1);
            // The noise points keep their Z in a feature dataset too.
            string gdb = Path.Combine(dir, "noise.gdb"), output = inDataset ? Path.Combine(gdb, "fds", "noise") : Path.Combine(gdb, "noise");
            // Creates the geodatabase and its feature dataset before the run, so the output can go
            // straight into the geodatabase or into the dataset.
            FeatureTestData.Dataset(gdb, "fds", WktSpatialReference.FromWkt(LasTestData.Utm17));

            // The "#" entries leave out the DEM-related parameters that the isolation method does
            // not use.
            IGPMessages messages = ToolRunner.Run("ClassifyLASNoise", lasd, "ISOLATION", "3", "3", "1", "#", "#", "#", "true", "false", "true", "false", output);

            var points = Classes(lasd);
            Assert.All(points, p => Assert.Equal(p.K == Kind.High || p.K == Kind.Low ? 7 : p.K == Kind.Ground ? 2 : 1, p.P.ClassCode));
            // Both sides are sorted (x, y, z) tuples, so the order in which points are written
            // does not matter, while Z must match exactly.
            var outliers = points.Where(p => p.K == Kind.High || p.K == Kind.Low).Select(p => p.P.WksLocation).Select(w => (w.X, w.Y, w.Z)).OrderBy(w => w);
            var written = FeatureTestData.Read(output).Select(f => (IPoint)f.Shape).Select(q => (q.X, q.Y, q.Z)).OrderBy(w => w);
            Assert.Equal(outliers, written);
            // The four are the two high and the two low outliers.
            Assert.Contains("4 noise points", ToolRunner.Text(messages));
            // The grid is stepped by both stepsizes: an empty one is an error before the run.
            Assert.Contains("esriGPMessageTypeError 100: The ISOLATION method needs", ToolRunner.Text(ToolRunner.Validate("ClassifyLASNoise", lasd, "ISOLATION", "3", "", "1")));
        }

        [Fact]
        public void ClassifyNoiseByIsolationFlagsAPointAloneInItsCell()
        {
            // Flat ground on a 1 m grid of 40 x 10 m, empty from 10 to 30 m, and one point in the
            // middle of the gap, alone in its cell.
            List<LasPoint> points = LasTestData.Grid(X0, Y0, 40, 10, 1, (i, j) => 100, (i, j) => 1).Where(p => p.X < X0 + 10 || p.X > X0 + 30).ToList();
            // The lone point is 0.5 m above the ground and 10 m from the nearest grid point on
            // either side.
            points.Add(LasTestData.Point(X0 + 20, Y0 + 5, 100.5));
            string lasd = LasTestData.WriteLasd(Path.Combine(dir, "lone.lasd"), LasTestData.WriteLas(Path.Combine(dir, "lone.las"), points));

            ToolRunner.Run("ClassifyLASNoise", lasd, "ISOLATION", "3", "3", "1", "#", "#", "#", "true", "false", "true", "false");

            // Every grid point here is class 1, so only the lone point may change, and it must
            // become 7.
            Assert.Equal(points.Select(p => p.X == X0 + 20 ? 7 : 1), LasTestData.Read(lasd).Select(p => (int)p.ClassCode));
        }

        [Theory]
        [InlineData("-2")]
        [InlineData("#")]
        public void ClassifyNoiseAgainstADemFlagsPointsByTheirHeightAboveItWhereItHasData(string lowZ)
        {
            string lasd = Scene(k => k == Kind.Ground ? 2 : 1);
            // The ground as a DEM of 1 m cells centred on the grid; NoData over the second high outlier.
            string dem = RasterToolsTests.WriteRaster(Path.Combine(dir, "dem.tif"), X0 - 0.5, Y0 - 0.5, 1, 60, 30, 1, rstPixelType.PT_FLOAT,
                (b, c, r) => c >= 45 && c <= 50 && 29 - r >= 20 && 29 - r <= 25 ? -9999f : (float)GroundZ(c, 29 - r), noData: -9999f);

            // Here the DEM cells with columns 45 to 50 and 29 - row from 20 to 25 are NoData,
            // covering the second high outlier. The high limit of 20 is below both high offsets
            // (25 and 30), and -2 is above both low offsets (-6 and -8).
            ToolRunner.Run("ClassifyLASNoise", lasd, "RELATIVE_HEIGHT", "#", "#", "#", lowZ, "20", dem, "true", "true", "true", "false");

            // An empty low limit sets none under the ground.
            foreach (var (p, k) in Classes(lasd))
            {
                // Low outliers count as noise only when a low limit is given. Only the high
                // outlier in a.las counts, because the other lies over NoData.
                bool noise = k == Kind.Low && lowZ != "#" || k == Kind.High && p.WksLocation.X < X0 + 29.5;
                // Noise points must also come back withheld, and every other point must keep its
                // class and stay unflagged.
                Assert.Equal((noise ? 7 : k == Kind.Ground ? 2 : 1, noise), (p.ClassCode, p.IsWithheld));
            }
        }

        [Fact]
        public void LasBuildingPolygonOutlinesTheRoofPoints()
        {
            string lasd = Scene(k => k == Kind.Roof ? 6 : k == Kind.Ground ? 2 : 1);
            string output = Path.Combine(dir, "out.gdb", "buildings");
            // The geodatabase folder is made before the run, which writes its output into it.
            Directory.CreateDirectory(Path.Combine(dir, "out.gdb"));

            ToolRunner.Run("LASBuildingPolygon", lasd, output, "2", "0", "10");

            var roof = scene.Where(p => p.K == Kind.Roof).Select(p => p.P).ToList();
            // The roof points span x 15 to 24 and y 10 to 19, so the expected area is 9 x 9 = 81.
            double hull = (roof.Max(p => p.X) - roof.Min(p => p.X)) * (roof.Max(p => p.Y) - roof.Min(p => p.Y));
            IFeature building = Assert.Single(FeatureTestData.Read(output));
            Assert.Equal(hull, ((IArea)building.Shape).Area, 3);
            // The roof is flat at RoofZ, so both the minimum and maximum Z of the polygon equal
            // 108.
            Assert.Equal(new object[] { RoofZ }, FeatureTestData.Column(output, "MinZ"));
            Assert.Equal(new object[] { RoofZ }, FeatureTestData.Column(output, "MaxZ"));
        }

        [Fact]
        public void ToolsWorkOnlyInTheProcessingExtent()
        {
            string lasd = Scene(k => 0);
            // An extent from x 29.8 covers only the b.las grid (x 30 and beyond), so the a.las
            // points must keep class 0.
            ToolRunner.Run("ClassifyLASGroundPoints", Extent(29.8, -1, 61, 31), lasd, "15", "1", "false", "false");
            Assert.All(Classes(lasd), p => Assert.Equal(p.P.WksLocation.X < X0 + 29.5 ? 0 : p.K == Kind.Ground || p.K == Kind.Low ? 2 : 1, p.P.ClassCode));

            // An extent between the points of a.las: nothing to classify, nothing changes.
            lasd = Scene(k => k == Kind.Ground ? 2 : k == Kind.Roof ? 6 : 1);
            // The box holds no grid point, since grid coordinates are whole metres, and no tree or
            // outlier, so each tool has nothing to change.
            IGPEnvironmentManager empty = Extent(10.2, 12.2, 10.8, 12.8);
            ToolRunner.Run("ClassifyLASByHeight", empty, lasd, "3 2;4 6;5 12", "0", "3", "false", "false");
            ToolRunner.Run("ClassifyLASModelKeyPoints", empty, lasd, "0.3", "false", "false", "false");
            ToolRunner.Run("ClassifyLASRooftopPoints", empty, lasd, "3", "15", "75", "30", "75000", "4.5", "false", "false");
            ToolRunner.Run("ClassifyLASNoise", empty, lasd, "ISOLATION", "3", "3", "1", "#", "#", "#", "true", "false", "false", "false");
            Assert.Equal(scene.Select(p => p.P.ClassCode), Classes(lasd).Select(p => (int)p.P.ClassCode));
            string output = Path.Combine(dir, "none.gdb", "buildings");
            Directory.CreateDirectory(Path.Combine(dir, "none.gdb"));
            // With nothing inside the extent, the output feature class is created but left empty.
            ToolRunner.Run("LASBuildingPolygon", empty, lasd, output, "2", "0", "0");
            Assert.Empty(FeatureTestData.Read(output));
        }

        [Fact]
        public void ToolsReportTheProblemsTheyCheck()
        {
            string lasd = Scene(k => k == Kind.Ground ? 2 : 1);

            // The pair with code 40 is rejected before any point changes, as the unchanged-class
            // assertion after it checks.
            var badClass = Assert.Throws<ToolFailedException>(() => ToolRunner.Run("ClassifyLASByHeight", lasd, "3 2;40 6", "0", "0", "true", "false"));
            Assert.Contains("At least one Height-Class pair has invalid value(s)", badClass.Message);
            Assert.Equal(scene.Select(p => p.P.ClassCode), Classes(lasd).Select(p => (int)p.P.ClassCode));

            // Rewrites scene.lasd to point at a zLAS copy of b.las; validating the ground tool on
            // that dataset must give warning 152.
            File.Copy(Path.Combine(dir, "b.las"), Path.Combine(dir, "b.zlas"));
            LasTestData.WriteLasd(lasd, Path.Combine(dir, "a.las"), Path.Combine(dir, "b.zlas"));
            Assert.Contains("esriGPMessageTypeWarning 152: One or more zLAS files", ToolRunner.Text(ToolRunner.Validate("ClassifyLASGroundPoints", lasd, "15", "1")));
        }
    }
}
