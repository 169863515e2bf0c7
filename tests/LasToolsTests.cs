/*
 * Runs the LAS management geoprocessing tools end to end and checks their outputs against
 * expectations the tests compute from the same inputs. Each test writes LAS files and a LAS
 * dataset into its own temporary folder through LasTestData. It then runs a tool by name through
 * ToolRunner, with the parameters given as text, and reads the written files back for comparison.
 * TwoFiles builds the two-file input most tests share. Key turns a point into comparable text, so
 * point sets can be matched whatever order a tool writes them in. Failures are checked both from a
 * run, as ToolFailedException, and from ToolRunner.Validate messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// The LAS management tools: Thin LAS, Rearrange LAS Points, Convert LAS Version, Reference LAS
    /// Subset and Create PRJ For LAS, each run as the host runs it on LAS files written here.
    /// </summary>
    public class LasToolsTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class once per test, so each test gets a folder of its own and no
        /// test sees another's outputs.
        /// </summary>
        private readonly string dir = LasTestData.NewFolder();

        public void Dispose()
        {
            // The recursive delete removes the inputs and every file the tools wrote under the
            // folder.
            Directory.Delete(dir, true);
        }

        /// <summary>Two 12 x 12 grids of points 1 m apart, side by side, heights 100-107 m, classes 1 and 2.</summary>
        private string TwoFiles(out string a, out string b)
        {
            // The modulo keeps heights in 100..107; with i = 1 and j = 2 the height is 100 + 11 %
            // 8 = 103 and the class is 1 + 3 % 2 = 2.
            a = LasTestData.WriteLas(Path.Combine(dir, "in", "a.las"), LasTestData.Grid(500000, 4000000, 12, 12, 1.0, (i, j) => 100 + (i * 5 + j * 3) % 8, (i, j) => 1 + (i + j) % 2));
            // b starts 12 m east of a, exactly one grid width, so the files touch but share no
            // point; its classes follow i alone.
            b = LasTestData.WriteLas(Path.Combine(dir, "in", "b.las"), LasTestData.Grid(500012, 4000000, 12, 12, 1.0, (i, j) => 100 + (i * 3 + j * 7) % 8, (i, j) => 1 + i % 2));
            // The returned dataset path is the tools' input, and a and b come back through the out
            // parameters so each file can also be read alone.
            return LasTestData.WriteLasd(Path.Combine(dir, "in", "in.lasd"), a, b);
        }

        private static string Key(LasPointInfoClass p)
        {
            // The key takes location, class, return number, point source and intensity; fields
            // outside it are not compared by the tests that use it.
            return string.Join(" ", p.WksLocation.X, p.WksLocation.Y, p.WksLocation.Z, p.ClassCode, p.ReturnNumber, p.PointSourceID, p.Intensity);
        }

        [Fact]
        public void ThinLasKeepsTheFirstPointOfEachCellFileByFile()
        {
            string lasd = TwoFiles(out string a, out string b);
            string outFolder = Directory.CreateDirectory(Path.Combine(dir, "thin")).FullName;
            string outLasd = Path.Combine(dir, "thin.lasd");
            const double d = 2.5;

            // The 2.5 passed here is the cell size d that the expected result below is built with.
            ToolRunner.Run("ThinLAS", lasd, "0", "#", outFolder, "2.5", outLasd, "false", "true");

            List<LasPointInfoClass> all = LasTestData.Read(lasd);
            double zMin = all.Min(p => p.WksLocation.Z);
            // Z bins span both files' heights while X and Y cells start at each file's own
            // minimum; heights 100..107 give ceil(7 / 2.5) = 3 bins.
            int zBins = (int)Math.Ceiling((all.Max(p => p.WksLocation.Z) - zMin) / d);
            foreach (string input in new[] { a, b })
            {
                List<LasPointInfoClass> points = LasTestData.Read(input);
                double xMin = points.Min(p => p.WksLocation.X), yMin = points.Min(p => p.WksLocation.Y);
                // GroupBy keeps groups in order of first appearance, and First is the earliest
                // point of its cell, so this lists one point per cell in file order. Math.Min
                // folds a height lying exactly on the top edge into the last bin: with a range of
                // 7.5, ceil gives 3 bins and (int)(7.5 / 2.5) = 3 is clamped to 2.
                List<string> expected = points
                    .GroupBy(p => ((int)((p.WksLocation.X - xMin) / d), (int)((p.WksLocation.Y - yMin) / d), Math.Min(zBins - 1, (int)((p.WksLocation.Z - zMin) / d))))
                    .Select(g => g.First().WksLocation).Select(w => w.X + " " + w.Y + " " + w.Z).ToList();
                List<string> thinned = LasTestData.Read(Path.Combine(outFolder, Path.GetFileName(input)))
                    .Select(p => p.WksLocation.X + " " + p.WksLocation.Y + " " + p.WksLocation.Z).ToList();
                // Lists are compared in order, so the thinned file must keep the surviving points
                // in their input order.
                Assert.Equal(expected, thinned);
                // Confirms the thinning removed points, so the equality above is not met simply by
                // every point lying in a cell of its own.
                Assert.True(thinned.Count < points.Count);
            }
            ILasDataset written = LasDataset.Open(outLasd);
            // The output dataset lists the thinned files under the input names and in input order.
            Assert.Equal(new[] { "a.las", "b.las" }, Enumerable.Range(0, written.FileCount).Select(i => Path.GetFileName(written.get_File(i).Name)));
        }

        [Fact]
        public void RearrangeWritesEveryFileWithTheSamePointsAndStatistics()
        {
            string lasd = TwoFiles(out string a, out string b);
            string target = Path.Combine(dir, "rearranged");

            ToolRunner.Run("RearrangeLASPoints", lasd, target, "_r", "true");

            foreach (string input in new[] { a, b })
            {
                // Each output is named from the input's base name plus the "_r" suffix passed to
                // the tool.
                string output = Path.Combine(target, Path.GetFileNameWithoutExtension(input) + "_r.las");
                // Comparing sorted keys lets the tool reorder points but not drop, add or alter
                // any.
                Assert.Equal(LasTestData.Read(input).Select(Key).OrderBy(k => k), LasTestData.Read(output).Select(Key).OrderBy(k => k));
                // Each rearranged file must carry statistics when it is reopened.
                Assert.True(LasDataset.Open(output).get_File(0).HasStatistics);
            }
        }

        [Fact]
        public void ConvertLasVersionWritesTheFilesInTheExtentAtTheAskedVersionAndFormat()
        {
            string lasd = TwoFiles(out string a, out string b);
            string outFolder = Directory.CreateDirectory(Path.Combine(dir, "converted")).FullName;
            // The extent is passed as an environment on this manager, not as a tool parameter.
            var envMgr = new GPEnvironmentManagerClass();
            IGPEnvironment extent = envMgr.FindEnvironment("extent");
            // The box 500002..500006 lies inside a's grid, which spans 500000..500011, and misses
            // b's, which starts at 500012.
            extent.Value = extent.DataType.CreateValue("500002 4000002 500006 4000006");

            ToolRunner.Run("ConvertLASVersion", envMgr, lasd, outFolder, "4", "7");

            string output = Path.Combine(outFolder, "a.las");
            ILasFile file = LasDataset.Open(output).get_File(0);
            file.GetVersion(out int major, out int minor);
            // The "4" and "7" passed to the tool show up as version 1.4 and point format 7.
            Assert.Equal((1, 4, 7), (major, minor, file.PointDataFormat));
            // Every point of a is written, not only those in the box: the extent picks whole
            // files.
            Assert.Equal(LasTestData.Read(a).Select(Key).OrderBy(k => k), LasTestData.Read(output).Select(Key).OrderBy(k => k));
            // b lies entirely outside the extent, so it gets no output.
            Assert.False(File.Exists(Path.Combine(outFolder, "b.las")));
        }

        [Fact]
        public void ReferenceLasSubsetListsOnlyTheFilesMeetingTheExtent()
        {
            string lasd = TwoFiles(out string a, out string b);
            // c lies one zone east: its numbers meet the extent, given without a coordinate system, but its place does not.
            string c = LasTestData.WriteLas(Path.Combine(dir, "in", "c.las"), LasTestData.Grid(500002, 4000002, 4, 4, 1.0, (i, j) => 100, (i, j) => 1),
                wkt: LasTestData.Utm17.Replace("17N", "18N").Replace("-81.0", "-75.0"));
            // The dataset is rewritten at the same path so that it now lists a, b and c.
            LasTestData.WriteLasd(lasd, a, b, c);
            string subset = Path.Combine(dir, "subset.lasd");

            // The extent parameter here is plain numbers, with no coordinate system attached.
            ToolRunner.Run("ReferenceLASSubset", lasd, subset, "500002 4000002 500006 4000006");

            ILasDataset written = LasDataset.Open(subset);
            // Only a qualifies: b lies east of the box, and c is in another zone although its
            // numbers fall inside the box.
            Assert.Equal(1, written.FileCount);
            // The subset records the file by its full path.
            Assert.Equal(Path.GetFullPath(a), written.get_File(0).Name);
        }

        [Fact]
        public void CreatePrjForLasWritesOnePrjBesideEachLasAndZlasFile()
        {
            var points = new[] { LasTestData.Point(500000, 4000000, 100), LasTestData.Point(500001, 4000001, 101) };
            string root = Path.Combine(dir, "root");
            // Passing wkt: null writes the file without a coordinate system.
            LasTestData.WriteLas(Path.Combine(root, "a.las"), points, wkt: null);
            // The .zlas copy and the upper-case .LAS copy must get a .prj too, as the expected
            // list below shows.
            File.Copy(Path.Combine(root, "a.las"), Path.Combine(root, "b.zlas"));
            File.Copy(Path.Combine(root, "a.las"), Path.Combine(root, "e.LAS"));
            // A .prj for sub/c.las is expected, so the run must search the folder's subfolders.
            LasTestData.WriteLas(Path.Combine(root, "sub", "c.las"), points, wkt: null);
            // This text file sits in the searched folder but must get no .prj.
            File.WriteAllText(Path.Combine(root, "notes.txt"), "not a LAS file");
            // This file lies outside the folder and is named directly as an input; it gets a .prj
            // as well.
            string listed = LasTestData.WriteLas(Path.Combine(dir, "other", "d.las"), points, wkt: null);
            string prj = Path.Combine(dir, "utm.prj");
            File.WriteAllText(prj, LasTestData.Utm17);

            // This overload hands back the tool's parameters after the run, so the value of an
            // output parameter can be read.
            ToolRunner.Run("CreatePRJForLAS", out IArray parameters, prj, listed, root, "true");

            string[] expected = { Path.Combine(root, "a.prj"), Path.Combine(root, "b.prj"), Path.Combine(root, "e.prj"), Path.Combine(root, "sub", "c.prj"), Path.Combine(dir, "other", "d.prj") };
            Assert.All(expected, p => Assert.Equal(LasTestData.Utm17, File.ReadAllText(p)));
            // Minus one for utm.prj itself, which also lies under dir; any other .prj written,
            // such as one for notes.txt, would make the counts differ.
            Assert.Equal(expected.Length, Directory.GetFiles(dir, "*.prj", SearchOption.AllDirectories).Length - 1);
            // The parameter at index 4 holds the number of files written, 5 here.
            Assert.Equal(expected.Length, ((IGPLong)((IGPParameter)parameters.get_Element(4)).Value).Value);
        }

        [Fact]
        public void ToolsReportTheErrorsTheyCheckThemselves()
        {
            string lasd = TwoFiles(out string a, out string b);

            // Both the file input and the folder input are "#", so the run fails on the tool's own
            // check.
            var noInput = Assert.Throws<ToolFailedException>(() => ToolRunner.Run("CreatePRJForLAS", LasTestData.Utm17, "#", "#"));
            Assert.Contains("at least one file or folder", noInput.Message);

            // The target is the existing input folder, and validation text must carry the code
            // 1251.
            IGPMessages existingTarget = ToolRunner.Validate("RearrangeLASPoints", lasd, Path.Combine(dir, "in"));
            Assert.Contains("1251:", ToolRunner.Text(existingTarget));

            // With b deleted, the dataset lists a file that no longer exists, and validating a
            // conversion must report an error with code 152.
            File.Delete(b);
            IGPMessages missingFile = ToolRunner.Validate("ConvertLASVersion", lasd, Path.Combine(dir, "converted"), "4", "6");
            Assert.Contains("esriGPMessageTypeError 152:", ToolRunner.Text(missingFile));
        }
    }
}
