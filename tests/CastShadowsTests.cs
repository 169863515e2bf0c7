using System;
using System.IO;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>Cast Shadows On Raster: its two Python scripts, with the ground from a DEM and at a constant height.</summary>
    public class CastShadowsTests : IDisposable
    {
        // One box-shaped building on flat ground at G: X0..X1, Y0..Y1, H high; one sun position.
        private const double G = 100, H = 10, X0 = 15, X1 = 25, Y0 = 10, Y1 = 20, Azimuth = 180, Inclination = 45;
        private readonly string dir = LasTestData.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private (string Table, string Buildings) WriteInput()
        {
            string table = Path.Combine(dir, "sun.dbf");
            IFieldsEdit fields = new FieldsClass();
            foreach (var (name, type) in new[] { ("OBJECTID", esriFieldType.esriFieldTypeOID), ("AZIMUTH", esriFieldType.esriFieldTypeDouble), ("INCLINATION", esriFieldType.esriFieldTypeDouble) })
            {
                IFieldEdit field = new FieldClass();
                field.Name_2 = name;
                field.Type_2 = type;
                fields.AddField(field);
            }
            IFeatureClass sun = new Workspace(dir).CreateFeatureClass("sun.dbf", fields, null, null, esriFeatureType.esriFTSimple, "", "");
            FeatureTestData.Add(sun, null, ("AZIMUTH", Azimuth), ("INCLINATION", Inclination));

            // Walls as a triangle strip round the footprint, the roof as a ring.
            var corners = new[] { (X0, Y0), (X0, Y1), (X1, Y1), (X1, Y0), (X0, Y0) };
            IGeometryCollection box = new MultiPatchClass();
            var walls = new TriangleStripClass();
            var roof = new RingClass();
            foreach (var (x, y) in corners)
            {
                walls.AddPoint(FeatureTestData.Point(x, y, G));
                walls.AddPoint(FeatureTestData.Point(x, y, G + H));
                roof.AddPoint(FeatureTestData.Point(x, y, G + H));
            }
            foreach (IGeometry part in new IGeometry[] { walls, roof, (IGeometry)box })
            {
                ((IZAware)part).ZAware = true;
            }
            box.AddGeometry(walls);
            box.AddGeometry(roof);
            string buildings = Path.Combine(dir, "buildings.shp");
            FeatureTestData.Add(FeatureTestData.Create(buildings, esriGeometryType.esriGeometryMultiPatch, true, null), (IGeometry)box);
            return (table, buildings);
        }

        /// <summary>Each cell of the output holds 1 where the box shades it (its footprint and, away from the sun, up to H / tan(inclination) beyond it), else 0; returns the output.</summary>
        private static RasterDataset AssertShadow(string path, int width, int height)
        {
            RasterDataset output = RasterDataset.Open(path);
            Assert.Equal((width, height), (output.Width, output.Height));
            double reach = H / Math.Tan(Inclination * Math.PI / 180);
            for (int r = 0; r < output.Height; r++)
            {
                for (int c = 0; c < output.Width; c++)
                {
                    double x = output.XMin + (c + 0.5) * output.CellSizeX, y = output.YMax - (r + 0.5) * output.CellSizeY;
                    int expected = x > X0 && x < X1 && y > Y0 && y < Y1 + reach ? 1 : 0;
                    Assert.True(expected == output.Values[0][r * output.Width + c], $"cell ({x}, {y})");
                }
            }
            return output;
        }

        // A DEM in a file geodatabase is named without an extension.
        [Theory]
        [InlineData("dem.tif")]
        [InlineData("dem.gdb/dem")]
        public void CastShadowsOnADemCountsTheShadowedSunPositions(string demName)
        {
            var (table, buildings) = WriteInput();
            // The DEM: 20 x 20 cells of 2 from (0, 0), all at G; the output has cells of 1 over it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, demName)));
            string dem = RasterToolsTests.WriteRaster(Path.Combine(dir, demName), 0, 0, 2, 20, 20, 1, rstPixelType.PT_FLOAT, (b, c, r) => G, null);
            string output = Path.Combine(dir, "shadow.tif");

            var messages = ToolRunner.Run("CastShadowsOnRaster", table, "AZIMUTH", "INCLINATION", buildings, dem, output, "1");

            Assert.Contains("Sun position 1 of 1: azimuth 180, inclination 45", ToolRunner.Text(messages));
            AssertShadow(output, 40, 40);
        }

        [Fact]
        public void CastShadowsAtAConstantHeightCoversTheShadowsReach()
        {
            var (table, buildings) = WriteInput();
            string output = Path.Combine(dir, "shadow2.tif");

            ToolRunner.Run("CastShadowsOnRaster", table, "AZIMUTH", "INCLINATION", buildings, G.ToString(), output, "1");

            // The box and, on every side, the reach of its shadow: 30 x 30 cells from (5, 0).
            RasterDataset written = AssertShadow(output, 30, 30);
            Assert.Equal((5.0, 0.0), (written.XMin, written.YMin));
        }
    }
}
