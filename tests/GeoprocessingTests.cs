/*
 * Checks framework rules the tools depend on. Parameter data types must turn texts into values
 * under a comma-decimal culture. Validation must give one error per failing parameter and check
 * input feature classes against their domains. The Example program must stop on validation errors
 * before its licence check. Each test works in its own temporary folder, removed in Dispose.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>The rules of the host's framework that the tools rest on: filling values from texts, validation and the start.</summary>
    public class GeoprocessingTests : IDisposable
    {
        private const string Wgs84 = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";
        /// <summary>
        /// A fresh folder per test instance, named with the "gp" prefix.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("gp").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TextsBecomeTheValuesTheToolsRead()
        {
            IArray parameters = new DDDAnalystSampleToolsFunctionFactory().GetFunction("ConvertLASVersion").ParameterInfo;
            string prj = Path.Combine(dir, "wgs.prj");
            File.WriteAllText(prj, Wgs84);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma decimal separator, so "0.25" and "1.4" parse correctly only if
            // the data types ignore the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Execute reads the version and format codes with Convert.ToInt32(GetAsText()).
                Assert.Equal("4", Fill(parameters, "output_file_version", "1.4").GetAsText());
                Assert.Equal("7", Fill(parameters, "output_point_format", "7").GetAsText());
                // Keyword texts map to booleans: DROP_VLRs gives true and NO_REARRANGE gives
                // false.
                Assert.True(((IGPBoolean)Fill(parameters, "drop_vlrs", "DROP_VLRs")).Value);
                Assert.False(((IGPBoolean)Fill(parameters, "rearrange", "NO_REARRANGE")).Value);
                // Given a .prj path, the value holds the file's system, and its text is the WKT,
                // not the path.
                IGPValue coordinateSystem = Fill(parameters, "coord_sys", prj);
                Assert.Equal(Wgs84, WktSpatialReference.ToWkt(((IGPCoordinateSystem)coordinateSystem).SpatialReference));
                Assert.Equal(Wgs84, coordinateSystem.GetAsText());
                Assert.Equal("", Fill(parameters, "coord_sys", "").GetAsText());
                IArray thin = new DDDAnalystSampleToolsFunctionFactory().GetFunction("ThinLAS").ParameterInfo;
                // Under de-DE this must be 0.25, not 25.
                Assert.Equal(0.25, ((IGPDouble)Fill(thin, "sample_distance", "0.25")).Value);
            }
            finally
            {
                // Restored in finally so later tests on this thread see the original culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ValidateGivesAnErrorForEachFailingParameter()
        {
            // Missing required input, a method outside the coded values, a sample distance outside
            // (0, inf) and a keyword for a boolean without a domain.
            IGPMessages messages = ToolRunner.Validate("ThinLAS", "#", "Every Other File", "#", "#", "-1", "#", "YES");
            // Errors returns message positions, and this expectation relies on one message per
            // parameter: input, Method, sample distance and the "YES" boolean.
            Assert.Equal(new[] { 0, 1, 4, 6 }, Errors(messages));
            // A .lasd that does not exist yet raises no error here.
            messages = ToolRunner.Validate("ThinLAS", Path.Combine(dir, "a.lasd"), "All Files As One", "#", "#", "0.5", "#", "true");
            Assert.Empty(Errors(messages));
        }

        [Fact]
        public void ValidateChecksAnInputFeatureClassAgainstItsDomain()
        {
            // Empty classes with no spatial reference; only the geometry type matters to the
            // domain.
            FeatureTestData.Create(Path.Combine(dir, "lines.shp"), esriGeometryType.esriGeometryPolyline, false, null);
            FeatureTestData.Create(Path.Combine(dir, "patches.shp"), esriGeometryType.esriGeometryMultiPatch, false, null);
            string output = Path.Combine(dir, "out.shp");
            // Both a polyline class and a missing class fail the multipatch input; only the
            // multipatch class passes.
            Assert.Equal(new[] { 0 }, Errors(ToolRunner.Validate("ExplodeMultipatch", Path.Combine(dir, "lines.shp"), output)));
            Assert.Equal(new[] { 0 }, Errors(ToolRunner.Validate("ExplodeMultipatch", Path.Combine(dir, "none.shp"), output)));
            Assert.Empty(Errors(ToolRunner.Validate("ExplodeMultipatch", Path.Combine(dir, "patches.shp"), output)));
        }

        [Fact]
        public void ExampleStopsOnAnErrorOrAtTheLicenceCheck()
        {
            string lasd = Path.Combine(dir, "a.lasd");
            // "#" keeps the required Method's default; "" empties it.
            (int code, string output) = RunExample("ThinLAS", lasd, "#", "#", "#", "0.5", "--env", "extent=0 0 10 10");
            // With valid parameters the program reaches the licence check, fails it and exits with
            // 1.
            Assert.Equal(1, code);
            Assert.Contains("not licensed", output);
            (code, output) = RunExample("ThinLAS", lasd, "", "#", "#", "-1");
            Assert.Equal(1, code);
            Assert.Contains("Method: Value is required", output);
            Assert.Contains("out of range", output);
            // When validation fails, the program stops before the licence check.
            Assert.DoesNotContain("not licensed", output);
        }

        private static IGPValue Fill(IArray parameters, string name, string text)
        {
            // Single throws unless exactly one parameter has the name.
            IGPParameter parameter = Enumerable.Range(0, parameters.Count).Select(i => (IGPParameter)parameters.get_Element(i)).Single(p => p.Name == name);
            ((IGPParameterEdit3)parameter).Value = parameter.DataType.CreateValue(text);
            // Reads back what the parameter holds after the edit.
            return parameter.Value;
        }

        private static int[] Errors(IGPMessages messages)
        {
            return Enumerable.Range(0, messages.Count).Where(i => messages.get_Message(i).Type == esriGPMessageType.esriGPMessageTypeError).ToArray();
        }

        /// <summary>Runs the built example (beside this test assembly's configuration) and returns its exit code and output.</summary>
        private static (int, string) RunExample(params string[] args)
        {
            // BaseDirectory ends with a separator; trimming it makes bin name the target framework
            // folder and its parent the configuration.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Up from tests/bin/<configuration>/<framework> to the folder that holds both tests
            // and example.
            string root = bin.Parent.Parent.Parent.Parent.FullName;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // The example must be built with the same configuration and framework as the tests.
            start.ArgumentList.Add(Path.Combine(root, "example", "bin", bin.Parent.Name, bin.Name, "Example.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child
            // process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
