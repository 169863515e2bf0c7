/*
 * Tests the two tools that convert between LAZ and zLAS by running the laszip program found beside
 * the test assembly. Each test writes small LAS files under .laz or .zlas names in a fresh folder
 * and checks that validation warns about an earlier log. It then runs the tool over the input
 * folder and compares each output's point records, byte for byte, with those of its input. Points
 * strips everything up to the point data offset stored in the header, so header differences such
 * as a replaced coordinate system do not affect the comparison. A third test checks that a missing
 * program path is reported.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// LAZ To zLAS and zLAS To LAZ, run with the stand-in converters beside the assembly (a LAZ and
    /// a zLAS hold the same bytes as a LAS there).
    /// </summary>
    public class LazToolsTests : IDisposable
    {
        /// <summary>
        /// One folder per test instance, deleted with its contents in Dispose.
        /// </summary>
        private readonly string root = LasTestData.NewFolder();
        /// <summary>
        /// The converter program the tools are pointed at, resolved next to the test assembly.
        /// </summary>
        private readonly string laszip = Path.Combine(AppContext.BaseDirectory, "laszip.exe");

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void LazToZlasConvertsEachLazInTheFolder()
        {
            string input = Directory.CreateDirectory(Path.Combine(root, "in")).FullName;
            string output = Directory.CreateDirectory(Path.Combine(root, "out")).FullName;
            // The second file starts at x 50, so the two files' records differ; the records are
            // captured now because the input folder is expected to be empty after the run.
            byte[][] points = { WriteLas(Path.Combine(input, "a.laz"), 3, 0), WriteLas(Path.Combine(input, "b.laz"), 2, 50) };

            const string wgs84 = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";
            // "/C=50" is passed through as an option and appears in the log line checked below.
            string[] texts = { "#", input, output, "true", "/C=50", wgs84, laszip, "true" };
            // An earlier log in the output folder draws a validation warning, and its text must
            // end up at the head of the new ezlas_batch.log.
            File.WriteAllText(Path.Combine(output, "ezlaslog.txt"), "earlier run\n");
            Assert.Contains("Existing EzLasLog.txt", ToolRunner.Text(ToolRunner.Validate("LAZToZLAS", texts)));

            ToolRunner.Run("LAZToZLAS", texts);

            AssertConverted(output, ".zlas", points);
            // With /P each .zlas holds the chosen coordinate system in place of the input's.
            Assert.All(Directory.GetFiles(output, "*.zlas"), zlas => Assert.Equal(wgs84, WktSpatialReference.ToWkt(LasDataset.Open(zlas).SpatialReference)));
            // No input file is left behind in the input folder.
            Assert.Empty(Directory.GetFiles(input));
            string log = File.ReadAllText(Path.Combine(output, "ezlas_batch.log"));
            Assert.StartsWith("earlier run", log);
            // The log names the files as a.las and b.las, not by their .laz names.
            Assert.Contains("a.las", log);
            Assert.Contains("b.las", log);
            // The log records the option set, with /P and /R alongside the given /C=50.
            Assert.Contains("(/P /R /C=50)", log);
        }

        [Fact]
        public void ZlasToLazConvertsEachZlasInTheFolder()
        {
            string input = Directory.CreateDirectory(Path.Combine(root, "in")).FullName;
            string output = Directory.CreateDirectory(Path.Combine(root, "out")).FullName;
            byte[][] points = { WriteLas(Path.Combine(input, "a.zlas"), 3, 0), WriteLas(Path.Combine(input, "b.zlas"), 2, 50) };

            // This tool takes no options or coordinate system, only the folders and the program
            // path.
            string[] texts = { "#", input, output, laszip };
            File.WriteAllText(Path.Combine(output, "ezlaslog.txt"), "earlier run\n");
            Assert.Contains("Existing EzLasLog.txt", ToolRunner.Text(ToolRunner.Validate("ZLASToLAZ", texts)));

            ToolRunner.Run("ZLASToLAZ", texts);

            AssertConverted(output, ".laz", points);
            string log = File.ReadAllText(Path.Combine(output, "ezlas_batch.log"));
            Assert.StartsWith("earlier run", log);
            // Here the log names the .zlas inputs themselves.
            Assert.Contains("a.zlas", log);
            Assert.Contains("b.zlas", log);
        }

        [Theory]
        [InlineData("LAZToZLAS", "a.laz")]
        [InlineData("ZLASToLAZ", "a.zlas")]
        public void MissingLaszipProgramIsReported(string tool, string inputName)
        {
            string input = Path.Combine(root, inputName);
            // A single one-point file is enough, since the run must stop on the missing program.
            WriteLas(input, 1, 0);
            string missing = Path.Combine(root, "nolaszip.exe");

            // The input is given as the single-file parameter, the folder parameter is "#", and
            // the program path points at a file that does not exist.
            string[] texts = tool == "LAZToZLAS" ? new[] { input, "#", root, "true", "/C=100", "#", missing } : new[] { input, "#", root, missing };
            ToolFailedException failure = Assert.Throws<ToolFailedException>(() => ToolRunner.Run(tool, new GPEnvironmentManagerClass(), false, texts));

            // The failure's messages must name the path that was not found.
            Assert.Contains(missing, ToolRunner.Text(failure.Messages));
        }

        /// <summary>One output per input under its base name, holding its points; no log or LAS left over.</summary>
        private static void AssertConverted(string output, string extension, byte[][] points)
        {
            string[] names = { "a", "b" };
            // Exactly these three files may remain, so neither the earlier ezlaslog.txt nor any
            // intermediate .las is left; ordinal sorting puts "a", "b" and "ezlas_batch.log" in a
            // fixed order.
            Assert.Equal(new[] { "a" + extension, "b" + extension, "ezlas_batch.log" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            for (int i = 0; i < names.Length; i++)
            {
                // Output i must hold exactly the records captured from input i before the run.
                Assert.Equal(points[i], Points(Path.Combine(output, names[i] + extension)));
            }
        }

        /// <summary>Writes a LAS file of a few points under the name given; returns its point records.</summary>
        private static byte[] WriteLas(string path, int count, double x0)
        {
            // One row of count points 1 apart from x0, all class 2, with heights rising from 10
            // with i.
            LasTestData.WriteLas(path, LasTestData.Grid(x0, 0, count, 1, 1, (i, j) => 10 + i, (i, j) => 2));
            return Points(path);
        }

        private static byte[] Points(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Under the LAS standard, bytes 96..99 of the header hold the offset to the point
            // data, so skipping that many bytes leaves only the point records.
            return bytes.Skip(BitConverter.ToInt32(bytes, 96)).ToArray();
        }
    }
}
