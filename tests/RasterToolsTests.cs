using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>The tools that read and write rasters: Colorize LAS, LAS Height Metrics, Canopy Peaks, Tree Crown Radius and Extent.</summary>
    public class RasterToolsTests : IDisposable
    {
        // Canopy height model: 60 x 60 cells of 0.5 m from (1000, 2000). Each tree's crown is a cone
        // whose height falls from H at its top (a cell centre) to 0.7 H at radius R; ground is 0.
        private const double Cs = 0.5, X0 = 1000, Y0 = 2000;
        private const int N = 60;
        private static readonly (double X, double Y, double H, double R)[] Trees = { (1008.25, 2008.25, 20, 4), (1021.25, 2010.25, 16, 3.5), (1012.25, 2022.25, 12, 3) };
        private readonly string dir = LasTestData.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static double Canopy(double x, double y)
        {
            return Trees.Select(t => Math.Sqrt((x - t.X) * (x - t.X) + (y - t.Y) * (y - t.Y)) is double d && d <= t.R ? t.H * (1 - 0.3 * d / t.R) : 0).Max();
        }

        private static double CellX(int col) => X0 + (col + 0.5) * Cs;
        private static double CellY(int row) => Y0 + N * Cs - (row + 0.5) * Cs;

        /// <summary>Writes a raster through the stand-in's raster workspace; value(band, column, row), row 0 at the top; noData when given.</summary>
        internal static string WriteRaster(string path, double xMin, double yMin, double cs, int w, int h, int bands, rstPixelType type, Func<int, int, int, double> value, string wkt = LasTestData.Utm17, object noData = null)
        {
            var ws = (IRasterWorkspace2)new RasterWorkspaceFactoryClass().OpenFromFile(Path.GetDirectoryName(path), 0);
            var ds = (IRasterDataset2)ws.CreateRasterDataset(Path.GetFileName(path), "TIFF", new PointClass { X = xMin, Y = yMin }, w, h, cs, cs, bands, type, WktSpatialReference.FromWkt(wkt), true);
            IRaster raster = ds.CreateFullRaster();
            if (noData != null)
            {
                ((IRasterProps)raster).NoDataValue = noData;
            }
            var block = (IPixelBlock3)raster.CreatePixelBlock(new PntClass { X = w, Y = h });
            for (int b = 0; b < bands; b++)
            {
                var cells = (Array)block.get_PixelData(b);
                for (int r = 0; r < h; r++)
                {
                    for (int c = 0; c < w; c++)
                    {
                        cells.SetValue(Convert.ChangeType(value(b, c, r), cells.GetType().GetElementType()), c, r);
                    }
                }
                block.set_PixelData(b, cells);
            }
            ((IRasterEdit)raster).Write(new PntClass(), (IPixelBlock)block);
            return path;
        }

        private string WriteCanopy()
        {
            return WriteRaster(Path.Combine(dir, "chm.tif"), X0, Y0, Cs, N, N, 1, rstPixelType.PT_FLOAT, (b, c, r) => Canopy(CellX(c), CellY(r)));
        }

        private string WritePeaks(string path, double shift = 0, bool hasZ = false)
        {
            IFeatureClass fc = FeatureTestData.Create(path, esriGeometryType.esriGeometryPoint, hasZ, WktSpatialReference.FromWkt(LasTestData.Utm17));
            foreach (var t in Trees)
            {
                FeatureTestData.Add(fc, FeatureTestData.Point(t.X + shift, t.Y + shift, hasZ ? t.H : double.NaN));
            }
            return path;
        }

        [Fact]
        public void ColorizeLasGivesEachPointThePixelUnderIt()
        {
            // Three bands of 4 x 3 cells of 10 m from (500000, 4000000); a point in cell (c, r) of
            // band b gets 10 + 60 b + 16 c + 4 r.
            Func<int, int, int, double> colour = (b, c, r) => 10 + 60 * b + 16 * c + 4 * r;
            string image = WriteRaster(Path.Combine(dir, "image.tif"), 500000, 4000000, 10, 4, 3, 3, rstPixelType.PT_UCHAR, colour);
            var points = LasTestData.Grid(500003, 4000002, 7, 5, 5.5, (i, j) => 100 + i, (i, j) => 2);
            points.Add(LasTestData.Point(500055, 4000015, 90));
            string lasd = LasTestData.WriteLasd(Path.Combine(dir, "in.lasd"), LasTestData.WriteLas(Path.Combine(dir, "a.las"), points));
            string output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;

            ToolRunner.Run("ColorizeLAS", lasd, image, output, "1", "2", "3", "#", "_rgb", "#", "false", "false", "false", "false");

            var read = LasTestData.Read(Path.Combine(output, "a_rgb.las"));
            Assert.Equal(points.Count - 1, read.Count);
            foreach (LasPointInfoClass p in read)
            {
                int c = (int)((p.WksLocation.X - 500000) / 10), r = (int)((4000030 - p.WksLocation.Y) / 10);
                Assert.Equal((colour(0, c, r), colour(1, c, r), colour(2, c, r)), ((double)p.Red, (double)p.Green, (double)p.Blue));
            }
        }

        [Fact]
        public void ColorizeLasRefusesARasterInAnotherCoordinateSystem()
        {
            const string wgs84 = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";
            string image = WriteRaster(Path.Combine(dir, "image.tif"), 0, 0, 1, 2, 2, 3, rstPixelType.PT_UCHAR, (b, c, r) => 1, wgs84);
            string lasd = LasTestData.WriteLasd(Path.Combine(dir, "in.lasd"), LasTestData.WriteLas(Path.Combine(dir, "a.las"), new[] { LasTestData.Point(1, 1, 1) }));
            IGPMessages messages = ToolRunner.Validate("ColorizeLAS", lasd, image, dir);
            Assert.Contains("spatial references are different", ToolRunner.Text(messages));
            Assert.Equal(esriGPMessageType.esriGPMessageTypeError, messages.MaxSeverity);

            // LAS files without a coordinate system have an unknown one: it differs from the
            // raster's, and matches a raster's that is unknown too, so the tool runs.
            string noSr = LasTestData.WriteLasd(Path.Combine(dir, "none.lasd"), LasTestData.WriteLas(Path.Combine(dir, "b.las"), new[] { LasTestData.Point(1, 1, 1) }, wkt: null));
            Assert.Equal(esriGPMessageType.esriGPMessageTypeError, ToolRunner.Validate("ColorizeLAS", noSr, image, dir).MaxSeverity);
            string plain = WriteRaster(Path.Combine(dir, "plain.tif"), 0, 0, 1, 2, 2, 3, rstPixelType.PT_UCHAR, (b, c, r) => 7, null);
            ToolRunner.Run("ColorizeLAS", noSr, plain, dir, "1", "2", "3", "#", "_rgb", "#", "false", "false", "false", "false");
            Assert.Equal(7, LasTestData.Read(Path.Combine(dir, "b_rgb.las")).Single().Red);
        }

        [Fact]
        public void LasHeightMetricsGivesEachCellThePercentilesOfItsHeights()
        {
            // Flat ground (class 2) at z = 100 every metre over 20 x 20 m; vegetation (class 5) points
            // above it with heights that vary by cell of 5 m, and some below the 2 m cutoff.
            var points = LasTestData.Grid(600000, 4100000, 21, 21, 1, (i, j) => 100, (i, j) => 2);
            var rnd = new Random(3);
            for (int k = 0; k < 400; k++)
            {
                int c = k % 4, r = k / 4 % 4;
                double x = Math.Round(600000.2 + 5 * c + rnd.NextDouble() * 4.6, 2), y = Math.Round(4100000.2 + 5 * r + rnd.NextDouble() * 4.6, 2);
                points.Add(LasTestData.Point(x, y, Math.Round(100 + (k % 7 == 0 ? 1 : 2.5 + rnd.NextDouble() * (5 + 3 * c)), 2), 5));
            }
            string lasd = LasTestData.WriteLasd(Path.Combine(dir, "in.lasd"), LasTestData.WriteLas(Path.Combine(dir, "a.las"), points));
            // A name already taken gets "_1": nothing is overwritten.
            File.WriteAllText(Path.Combine(dir, "h_90.tif"), "taken");

            ToolRunner.Run("LASHeightMetricsAsRaster", lasd, dir, "h_", "5", "2", "3", "50;90", "true", "#", "#", "#", "#");

            foreach (var (file, metric) in new (string, Func<List<double>, double>)[] { ("h_50.tif", h => Percentile(h, 50)), ("h_90_1.tif", h => Percentile(h, 90)), ("h_mean.tif", h => h.Average()) })
            {
                var raster = (IRaster2)RasterDataset.Open(Path.Combine(dir, file)).CreateFullRaster();
                Assert.Equal((5, 5), (((IRasterProps)raster).Width, ((IRasterProps)raster).Height));
                for (int r = 0; r < 5; r++)
                {
                    for (int c = 0; c < 5; c++)
                    {
                        // The grid starts at the data's lower-left corner; row 0 is the top (20 to 25 m).
                        var heights = points.Where(p => p.ClassCode == 5 && p.Z - 100 > 2 && (int)((p.X - 600000) / 5) == c && (int)((4100025 - p.Y) / 5) == r).Select(p => p.Z - 100).OrderBy(z => z).ToList();
                        object v = raster.GetPixelValue(0, c, r);
                        if (heights.Count < 3)
                        {
                            Assert.Null(v);
                        }
                        else
                        {
                            Assert.Equal(metric(heights), Convert.ToDouble(v), 1e-4);
                        }
                    }
                }
            }
            Assert.Equal("taken", File.ReadAllText(Path.Combine(dir, "h_90.tif")));
        }

        // Linear interpolation between the sorted heights at rank p/100 (n - 1).
        private static double Percentile(List<double> sorted, double p)
        {
            double pos = p / 100 * (sorted.Count - 1);
            int i = (int)pos;
            return i + 1 < sorted.Count ? sorted[i] + (pos - i) * (sorted[i + 1] - sorted[i]) : sorted[i];
        }

        // A max window of 1 is under the 3 x 3 floor: the window is 3 x 3 all the same.
        [Theory]
        [InlineData("7")]
        [InlineData("1")]
        public void CanopyPeaksPutsAPointAtEachConesTop(string maxWindow)
        {
            string output = Path.Combine(dir, "peaks.shp");
            ToolRunner.Run("CanopyPeaks", WriteCanopy(), output, "2", "3", "0", "0", maxWindow);

            var found = FeatureTestData.Read(output).Select(f => (IPoint)f.Shape).Select(p => (p.X, p.Y)).OrderBy(p => p).ToList();
            Assert.Equal(Trees.Select(t => (t.X, t.Y)).OrderBy(p => p), found);
            Assert.Equal(Trees.Select(t => t.H).OrderBy(h => h), FeatureTestData.Column(output, "Height").Select(Convert.ToDouble).OrderBy(h => h));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TreeCrownRadiusFromProfilesIsCloseToEachCone(bool hasZ)
        {
            string peaks = WritePeaks(Path.Combine(dir, "peaks.shp"), 0, hasZ);
            ToolRunner.Run("TreeCrownRadius", peaks, "1", "#", WriteCanopy(), "8");

            double[] radius = FeatureTestData.Column(peaks, "CrownRadius").Select(Convert.ToDouble).ToArray();
            for (int i = 0; i < Trees.Length; i++)
            {
                Assert.InRange(radius[i], Trees[i].R, Trees[i].R + 2 * Cs);
            }
            // Z-aware peaks keep their heights.
            if (hasZ)
            {
                Assert.Equal(Trees.Select(t => t.H), FeatureTestData.Read(peaks).Select(f => ((IPoint)f.Shape).Z));
            }
        }

        // A shapefile has no area field: the polygons' own areas are taken.
        [Theory]
        [InlineData("crowns.gdb/crowns")]
        [InlineData("crowns.shp")]
        public void TreeCrownRadiusFromPolygonsIsThatOfACircleOfTheSameArea(string crowns)
        {
            string polygons = Path.Combine(dir, crowns);
            IFeatureClass fc = FeatureTestData.Create(polygons, esriGeometryType.esriGeometryPolygon, false, null);
            FeatureTestData.Add(fc, FeatureTestData.Box(0, 0, 4, 5));
            FeatureTestData.Add(fc, FeatureTestData.Box(10, 0, 13, 3));
            string peaks = Path.Combine(dir, "peaks.shp");
            IFeatureClass points = FeatureTestData.Create(peaks, esriGeometryType.esriGeometryPoint, false, null, ("CrownRadius", esriFieldType.esriFieldTypeDouble));
            FeatureTestData.Add(points, FeatureTestData.Point(2, 2));
            FeatureTestData.Add(points, FeatureTestData.Point(20, 2));
            FeatureTestData.Add(points, FeatureTestData.Point(11, 1));

            // The field is there already: a warning says it will be overwritten.
            Assert.Equal(esriGPMessageType.esriGPMessageTypeWarning, ToolRunner.Validate("TreeCrownRadius", peaks, "0", polygons).MaxSeverity);
            ToolRunner.Run("TreeCrownRadius", peaks, "0", polygons);

            object[] radius = FeatureTestData.Column(peaks, "CrownRadius");
            Assert.Equal(Math.Sqrt(20 / 3.14159), Convert.ToDouble(radius[0]), 9);
            Assert.Null(radius[1]);
            Assert.Equal(Math.Sqrt(9 / 3.14159), Convert.ToDouble(radius[2]), 9);
        }

        // Shifted by -Cs / 2, each peak lies on a cell corner, the lowest on the peaks grid's bottom
        // line: every step puts it in the cell right of and below the corner, next to the top.
        [Theory]
        [InlineData(0)]
        [InlineData(-Cs / 2)]
        public void TreeCrownExtentOutlinesEachCrown(double shift)
        {
            string peaks = WritePeaks(Path.Combine(dir, "peaks.shp"), shift);
            string output = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "out.gdb")).FullName, "crowns");
            var env = new GPEnvironmentManagerClass();
            IGPEnvironment scratch = env.FindEnvironment("scratchWorkspace");
            scratch.Value = scratch.DataType.CreateValue(Path.Combine(dir, "scratch"));

            ToolRunner.Run("TreeCrownExtent", env, peaks, WriteCanopy(), output, "2");

            // One polygon a tree, holding its top, with the area of the cells at least 2 high
            // around it; no temporary raster is left in the scratch folder's path (dir).
            var crowns = FeatureTestData.Read(output);
            int gridcode = FeatureClass.Open(output).FindField("gridcode");
            int[] oids = FeatureTestData.Read(peaks).Select(f => f.OID).ToArray();
            Assert.Equal(Trees.Length, crowns.Count);
            for (int i = 0; i < Trees.Length; i++)
            {
                var t = Trees[i];
                IFeature crown = crowns.Single(f => !((IRelationalOperator)f.Shape).Disjoint(FeatureTestData.Point(t.X, t.Y)));
                Assert.Equal(oids[i], Convert.ToInt32(crown.get_Value(gridcode)));
                int cells = Enumerable.Range(0, N * N).Count(k => Canopy(CellX(k % N), CellY(k / N)) >= 2 && Math.Abs(CellX(k % N) - t.X) <= t.R && Math.Abs(CellY(k / N) - t.Y) <= t.R);
                Assert.Equal(cells * Cs * Cs, ((IArea)crown.Shape).Area, 6);
            }
            Assert.Equal(new[] { "chm.tif" }, Directory.GetFiles(dir, "*.tif").Select(Path.GetFileName));
        }
    }
}
