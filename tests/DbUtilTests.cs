/*
 * Checks two dbUtil helpers inside a temporary folder that Dispose removes: that creating a
 * feature class with a grid size of 10 yields a point feature class, and that copying a folder
 * recursively creates the missing destination and keeps each file's content.
 */
using System.IO;
using dbUtilFunctions;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>The shared database helpers the tools build on.</summary>
    public class DbUtilTests : System.IDisposable
    {
        private readonly string dir = LasTestData.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CreateFeatureClassTakesAPositiveGridSize()
        {
            // The two false flags and the grid size are passed straight through. The test only
            // checks that a positive grid size gives a feature class of the requested shape type.
            IFeatureClass fc = new dbUtil().CreateFeatureClassWS(new Workspace(dir), "grid", esriGeometryType.esriGeometryPoint, false, false,
                WktSpatialReference.FromWkt(LasTestData.Utm17), 10);

            Assert.Equal(esriGeometryType.esriGeometryPoint, fc.ShapeType);
        }

        [Fact]
        public void CopyFolderRecursivelyMakesTheDestination()
        {
            string source = Directory.CreateDirectory(Path.Combine(dir, "src")).FullName;
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");

            // The destination does not exist beforehand, so the copy has to create it.
            new dbUtil().CopyFolderRecursively(source, Path.Combine(dir, "copy"));

            Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "copy", "a.txt")));
        }
    }
}
