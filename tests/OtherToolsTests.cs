/*
 * Runs several unrelated geoprocessing tools on small inputs built here: text files, LAS files and
 * datasets, shapefiles, TINs and a multipatch. Each test checks the tool's output against values
 * worked out by hand or derived from the same inputs. All files live in one temporary folder per
 * test instance, reached through P. SaveTin and Flightlines build inputs that more than one test
 * needs. Some tests also call ToolRunner.Validate to check the error a tool attaches to a bad
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// Tools of several kinds: ASCII Text To LAS, Simplify 3D Line, LAS File Information, TIN To
    /// LandXML, Integrate TINs, Classify LAS Overlap Points, LAS Overlap Areas, Contour Multipatch and
    /// Set LAS Class Codes, each run as the host runs it.
    /// </summary>
    public class OtherToolsTests : IDisposable
    {
        /// <summary>
        /// The WGS 1984 geographic system, written into the second file of the information test and
        /// expected back there as GCS_WGS_1984.
        /// </summary>
        private const string Wgs84 = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";
        /// <summary>
        /// A new uniquely named folder for each test, deleted with everything in it by Dispose.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("othertools").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string P(string name)
        {
            // Names may hold subfolders, such as "b/a.txt".
            return Path.Combine(dir, name);
        }

        [Fact]
        public void AsciiTextToLasWritesEachFilesPointsWithIntensityAndClass()
        {
            // A header line, then comma-separated rows giving x, y, z, intensity and class.
            File.WriteAllLines(P("a.txt"), new[] { "x,y,z,i,c", "10.25,20.5,3.75,100,2", "11.5,21,4,120,5" });
            // The second input has the first's name in another folder: its output gets a name of its own.
            Directory.CreateDirectory(P("b"));
            // Rows mix tabs, spaces and semicolons and end in a blank line, and exactly two points
            // are expected from them.
            File.WriteAllLines(P("b/a.txt"), new[] { "X Y Z I C", "500.5\t600.25\t7 30 6", "501;601.5;8;40;2", "" });
            Directory.CreateDirectory(P("out"));
            // Several inputs go in one parameter, joined by ";".
            ToolRunner.Run("ASCIITextToLAS", P("a.txt") + ";" + P("b/a.txt"), P("out"), "2", "1", LasTestData.Utm17, P("out/all.lasd"));

            // Expected rows per output base name, in file order, as x, y, z, intensity and class;
            // "a (2)" is the name given to the second a.txt.
            var expected = new Dictionary<string, double[][]>
            {
                ["a"] = new[] { new[] { 10.25, 20.5, 3.75, 100, 2 }, new[] { 11.5, 21, 4, 120, 5 } },
                ["a (2)"] = new[] { new[] { 500.5, 600.25, 7, 30, 6 }, new[] { 501, 601.5, 8, 40, 2 } },
            };
            foreach (var file in expected)
            {
                var points = LasTestData.Read(P("out/" + file.Key + ".las"));
                Assert.Equal(file.Value.Length, points.Count);
                for (int i = 0; i < points.Count; i++)
                {
                    WKSPointZ p = points[i].WksLocation;
                    // Coordinates are rounded to two places because the values read back need not
                    // equal the text's decimals exactly.
                    Assert.Equal(file.Value[i], new[] { Math.Round(p.X, 2), Math.Round(p.Y, 2), Math.Round(p.Z, 2), points[i].Intensity, points[i].ClassCode });
                }
            }
            // The dataset file is read as plain text, one output name per line in input order.
            Assert.Equal(new[] { "a.las", "a (2).las" }, File.ReadAllLines(P("out/all.lasd")));

            // A missing input file is an error on the input parameter.
            IGPMessages messages = ToolRunner.Validate("ASCIITextToLAS", P("a.txt") + ";" + P("none.txt"), P("out"));
            // The first message belongs to the input parameter and names the missing file.
            Assert.Equal(esriGPMessageType.esriGPMessageTypeError, messages.get_Message(0).Type);
            Assert.Contains("none.txt", messages.get_Message(0).Description);
        }

        [Fact]
        public void AsciiTextToLasFailsOnALineThatDoesNotParse()
        {
            File.WriteAllLines(P("bad.txt"), new[] { "1 2 3", "4 5 6", "7 x 9" });
            // An empty Field Order reads X Y Z, the default order.
            var e = Assert.Throws<ToolFailedException>(() => ToolRunner.Run("ASCIITextToLAS", P("bad.txt"), dir, ""));
            // The message names the file and the 1-based number of the line that failed.
            Assert.Contains("bad.txt", e.Message);
            Assert.Contains("line 3", e.Message);
        }

        [Fact]
        public void Simplify3DLineKeepsTheVerticesOffTheChordByMoreThanTheTolerance()
        {
            // A polyline shapefile that stores Z, since the Z offsets below must survive.
            IFeatureClass fc = FeatureTestData.Create(P("in.shp"), esriGeometryType.esriGeometryPolyline, true, null);
            // Middle vertices off the chord by 0.5 and 3 in Y, and by 2 and 0.5 in Z only.
            double[][] middles = { new[] { 5, 0.5, 0 }, new[] { 5, 3.0, 0 }, new[] { 5, 0, 2.0 }, new[] { 5, 0, 0.5 } };
            foreach (double[] m in middles)
            {
                // Each line runs from (0, 0, 0) to (10, 0, 0) along the X axis through one middle
                // vertex, so that vertex's distance from the chord is sqrt(dy² + dz²).
                FeatureTestData.Add(fc, FeatureTestData.Line(FeatureTestData.Point(0, 0, 0), FeatureTestData.Point(m[0], m[1], m[2]), FeatureTestData.Point(10, 0, 0)));
            }
            // The tolerance is 1.
            ToolRunner.Run("Simplify3DLine", P("in.shp"), P("out.shp"), "1");

            List<IFeature> output = FeatureTestData.Read(P("out.shp"));
            // InputFID follows the input OIDs in order, so output i comes from input i.
            Assert.Equal(FeatureTestData.Read(P("in.shp")).Select(f => (object)f.OID), FeatureTestData.Column(P("out.shp"), "InputFID").Select(v => (object)Convert.ToInt32(v)));
            for (int i = 0; i < middles.Length; i++)
            {
                // Examples: (5, 0.5, 0) is 0.5 off and is dropped, while (5, 0, 2) is 2 off and is
                // kept, which shows Z counts in the distance.
                double offset = Math.Sqrt(middles[i][1] * middles[i][1] + middles[i][2] * middles[i][2]);
                IPointCollection path = (IPointCollection)((IGeometryCollection)output[i].Shape).get_Geometry(0);
                var kept = Enumerable.Range(0, path.PointCount).Select(j => path.get_Point(j)).Select(p => new[] { p.X, p.Y, p.Z });
                var expected = offset > 1 ? new[] { new double[] { 0, 0, 0 }, middles[i], new double[] { 10, 0, 0 } } : new[] { new double[] { 0, 0, 0 }, new double[] { 10, 0, 0 } };
                Assert.Equal(expected, kept);
            }

            // The tolerance must be above 0.
            IGPMessages messages = ToolRunner.Validate("Simplify3DLine", P("in.shp"), P("out2.shp"), "0");
            // Message 2 belongs to the third parameter, the tolerance.
            Assert.Equal(esriGPMessageType.esriGPMessageTypeError, messages.get_Message(2).Type);
        }

        [Fact]
        public void LasFileInformationWritesEachFilesHeaderAndClassCounts()
        {
            // Twelve points 1.5 apart, from (1000, 2000), with heights 10 + i and classes
            // alternating 2 and 3 with i.
            var a = LasTestData.Grid(1000, 2000, 4, 3, 1.5, (i, j) => 10 + i, (i, j) => 2 + i % 2);
            var b = new List<LasPoint> { LasTestData.Point(5, 6, 7, 6, 1, 2), LasTestData.Point(8, 9, 1, 6, 2, 2), LasTestData.Point(6, 7, 3, 9) };
            LasTestData.WriteLas(P("a.las"), a);
            // The second file has the first's name in another folder: its report gets a name of its own.
            LasTestData.WriteLas(Path.Combine(Directory.CreateDirectory(P("b")).FullName, "a.las"), b, 4, 6, Wgs84);
            LasTestData.WriteLasd(P("d.lasd"), P("a.las"), P("b/a.las"));
            Directory.CreateDirectory(P("info"));
            ToolRunner.Run("LASFileInformation", P("d.lasd"), P("info"));

            // a.las passes no version, format or system, so 1.2, format 1 and UTM zone 17N are
            // what WriteLas writes by default.
            foreach (var (name, points, version, format, cs) in new[] { ("a.las", a, "1.2", "1", "NAD_1983_UTM_Zone_17N"), ("a.las (2)", b, "1.4", "6", "GCS_WGS_1984") })
            {
                // Each report line is "Key: Value", split at the first ": " only; a repeated key
                // would make ToDictionary throw.
                var info = File.ReadAllLines(P("info/" + name + ".txt")).Select(l => l.Split(": ", 2)).ToDictionary(l => l[0], l => l[1]);
                Assert.Equal(version, info["LAS Version"]);
                Assert.Equal(format, info["Point Data Format"]);
                Assert.Equal(points.Count.ToString(), info["Point Count"]);
                Assert.Equal(cs, info["Coordinate System"]);
                // Compared to two decimal places.
                Assert.Equal(points.Min(p => p.X), double.Parse(info["X Min"], CultureInfo.InvariantCulture), 2);
                Assert.Equal(points.Max(p => p.Y), double.Parse(info["Y Max"], CultureInfo.InvariantCulture), 2);
                Assert.Equal(points.Max(p => p.Z), double.Parse(info["Z Max"], CultureInfo.InvariantCulture), 2);
                foreach (var group in points.GroupBy(p => p.ClassCode))
                {
                    // The report has one count line for each class present and one for each return
                    // number present.
                    Assert.Equal(group.Count().ToString(), info["Class " + group.Key + " Points"]);
                }
                foreach (var group in points.GroupBy(p => p.ReturnNumber))
                {
                    Assert.Equal(group.Count().ToString(), info["Points Of Return " + group.Key]);
                }
            }
        }

        /// <summary>Builds and saves a TIN of the points (x, y, z).</summary>
        private static TinClass SaveTin(string path, IEnumerable<double[]> points)
        {
            // The TIN is initialised on the points' X/Y extent before any point is added.
            var tin = new TinClass();
            IEnvelope extent = new EnvelopeClass();
            // points is enumerated once for each bound and again below, so a lazy query passed in
            // is evaluated each time.
            extent.PutCoords(points.Min(p => p[0]), points.Min(p => p[1]), points.Max(p => p[0]), points.Max(p => p[1]));
            ((ITinEdit)tin).InitNew(extent);
            foreach (double[] p in points)
            {
                // Each point is added with tag value 0.
                var w = new WKSPointZ { X = p[0], Y = p[1], Z = p[2] };
                ((ITinEdit)tin).AddWKSPointZ(ref w, 0);
            }
            ((ITinEdit)tin).SaveAs(path, true);
            // The built TIN is returned so callers can read its counts.
            return tin;
        }

        [Fact]
        public void TinToLandXmlWritesTheDataNodesAndTriangles()
        {
            // Four corners of a 10 by 10 square plus an inner peak at (5, 4), height 9; joining
            // the peak to each side gives four triangles.
            double[][] nodes = { new double[] { 0, 0, 1 }, new double[] { 10, 0, 2 }, new double[] { 10, 10, 3 }, new double[] { 0, 10, 4 }, new double[] { 5, 4, 9 } };
            TinClass tin = SaveTin(P("tin"), nodes);
            ToolRunner.Run("TINToLandXML", P("tin"), P("surface"));

            XNamespace ns = "http://www.landxml.org/schema/LandXML-1.2";
            XElement surface = XDocument.Load(P("surface.xml")).Root.Element(ns + "Surfaces").Element(ns + "Surface");
            // The surface takes its name from the TIN folder, "tin".
            Assert.Equal("tin", surface.Attribute("name").Value);
            var pnts = surface.Descendants(ns + "P").ToDictionary(p => p.Attribute("id").Value, p => p.Value.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
            // Points are written as Y, X, Z, hence the swap. Sorting by height pairs them up,
            // since every height (1, 2, 3, 4, 9) differs.
            Assert.Equal(nodes.Select(n => new[] { n[1], n[0], n[2] }).OrderBy(n => n[2]), pnts.Values.OrderBy(n => n[2]));
            var faces = surface.Descendants(ns + "F").Select(f => f.Value.Split(' ')).ToList();
            Assert.Equal(tin.DataTriangleCount, faces.Count);
            // The same four triangles the square and its inner peak form.
            Assert.Equal(4, faces.Count);
            // Every id a face cites must be one of the written points.
            Assert.All(faces.SelectMany(f => f), id => Assert.True(pnts.ContainsKey(id)));
        }

        [Fact]
        public void IntegrateTinsTakesTheReplacementsHeightsInsideItsArea()
        {
            // A flat base of 6 by 6 nodes, 2 apart, covering 0..10.
            var grid = from x in Enumerable.Range(0, 6) from y in Enumerable.Range(0, 6) select new double[] { 2 * x, 2 * y, 0 };
            SaveTin(P("base"), grid);
            // The replacement is a 3 by 3 grid, 1 apart, over 4..6 at height 5; base nodes (4, 4),
            // (4, 6), (6, 4) and (6, 6) lie on its outline.
            SaveTin(P("repl"), from x in Enumerable.Range(4, 3) from y in Enumerable.Range(4, 3) select new double[] { x, y, 5 });
            ToolRunner.Run("IntegrateTINs", P("base"), P("repl"), P("out"));

            TinClass output = TinClass.Open(P("out"));
            // The four base nodes on the replacement's outline give way to its nine nodes.
            Assert.Equal(36 - 4 + 9, output.DataNodeCount);
            ISurface surface = output;
            // Points inside the replacement's square, such as (5, 5) and (4.5, 5.5), take its
            // height 5.
            Assert.Equal(5, surface.get_Z(5, 5), 6);
            Assert.Equal(5, surface.get_Z(4.5, 5.5), 6);
            // Points outside it, such as (1, 1) and (9, 3), keep the base height 0.
            Assert.Equal(0, surface.get_Z(1, 1), 6);
            Assert.Equal(0, surface.get_Z(9, 3), 6);
        }

        /// <summary>
        /// Two flightlines on a unit grid: line 1 (x 0.5 to 9.5, y 0.5 to 3.5, nadir at x 3) and line 2
        /// (x 7.75 to 16.75, y 2.5 to 5.5, nadir at x 11.75); they share the cells of x 7.5 to 10.5, y 2.5 to 4.5.
        /// </summary>
        private List<LasPoint>[] Flightlines(int format = 1)
        {
            // Each line gets 10 × 4 = 40 points, both in class 2.
            var lines = new[] { new List<LasPoint>(), new List<LasPoint>() };
            for (int i = 0; i < 10; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    lines[0].Add(LasTestData.Point(0.5 + i, 0.5 + j, 1, 2, pointSourceId: 1) with { ScanAngle = Math.Round(2 * (0.5 + i - 3)) });
                    lines[1].Add(LasTestData.Point(7.75 + i, 2.5 + j, 1, 2, pointSourceId: 2) with { ScanAngle = Math.Round(2 * (7.75 + i - 11.75)) });
                }
            }
            // Formats 6 and above are written as LAS 1.4, lower ones as LAS 1.2, which is the
            // version the LAS standard ties those formats to.
            LasTestData.WriteLas(P("l1.las"), lines[0], format < 6 ? 2 : 4, format);
            LasTestData.WriteLas(P("l2.las"), lines[1], format < 6 ? 2 : 4, format);
            LasTestData.WriteLasd(P("lines.lasd"), P("l1.las"), P("l2.las"));
            return lines;
        }

        [Theory]
        [InlineData("0", 1)]
        [InlineData("1", 6)]
        public void ClassifyLasOverlapPointsMarksTheOuterFlightlineInSharedCells(string method, int format)
        {
            var lines = Flightlines(format);
            // The tool runs with a cell size of 1 and the method under test.
            ToolRunner.Run("ClassifyLASOverlapPoints", P("lines.lasd"), "1", method);

            // Line 2 looks more nearly straight down on the shared cells, so line 1's points there are
            // overlap: class 12 (method 0), or their class 2 kept and the overlap flag set (method 1).
            var overlap = lines[0].Select(p => p.X >= 7.5 && p.Y >= 2.5).ToList();
            Assert.Equal(overlap.Select(o => o && method == "0" ? 12 : 2), LasTestData.Read(P("l1.las")).Select(p => (int)p.ClassCode));
            Assert.All(LasTestData.Read(P("l2.las")), p => Assert.Equal(2, p.ClassCode));

            // The points a query for the overlap flag (16) finds.
            IEnumLasPoint flagged = LasDataset.Open(P("lines.lasd")).GetLasPoints(null, new LasFilterClass { ClassFlags = 16 }, 1, 1);
            // Room for all 80 points of both lines, so one Next call returns every match.
            var xyz = new WKSPointZ[80];
            flagged.Next(xyz.Length, out int n, out xyz[0], null, null, null);
            // With method 0 no point carries the flag, so the query must return nothing.
            var expected = method == "1" ? lines[0].Where((p, i) => overlap[i]).Select(p => (p.X, p.Y)) : Enumerable.Empty<(double, double)>();
            Assert.Equal(expected, xyz.Take(n).Select(p => (Math.Round(p.X, 2), Math.Round(p.Y, 2))));
        }

        [Fact]
        public void LasOverlapAreasCountsTheFlightlinesOfEachCell()
        {
            var lines = Flightlines();
            ToolRunner.Run("LASOverlapAreas", P("lines.lasd"), P("overlap.tif"), "1");

            // The grid starts at the lower-left point (0.5, 0.5): 17 columns by 6 rows, rows from the top.
            var expected = new HashSet<int>[17, 6];
            foreach (LasPoint p in lines.SelectMany(l => l))
            {
                (expected[(int)(p.X - 0.5), 5 - (int)(p.Y - 0.5)] ??= new HashSet<int>()).Add(p.PointSourceId);
            }
            // IRaster2 reads a pixel by column and row, matching the array's indices.
            var raster = (IRaster2)RasterDataset.Open(P("overlap.tif")).CreateFullRaster();
            for (int c = 0; c < 17; c++)
            {
                for (int r = 0; r < 6; r++)
                {
                    object value = raster.GetPixelValue(0, c, r);
                    // Cells no point fell in stay null and must read as no value.
                    Assert.Equal(expected[c, r]?.Count, value == null ? null : Convert.ToInt32(value));
                }
            }
        }

        [Fact]
        public void ContourMultipatchGivesClosedContoursAroundABox()
        {
            // A 4 by 3 box from Z 0 to 10: its walls as one triangle strip, top and bottom as rings.
            var box = new MultiPatchClass();
            // The strip alternates each corner's bottom and top and returns to (0, 0), forming all
            // four walls.
            var walls = new TriangleStripClass { ZAware = true };
            double[][] corners = { new double[] { 0, 0 }, new double[] { 4, 0 }, new double[] { 4, 3 }, new double[] { 0, 3 }, new double[] { 0, 0 } };
            foreach (double[] c in corners)
            {
                walls.AddPoint(FeatureTestData.Point(c[0], c[1], 0));
                walls.AddPoint(FeatureTestData.Point(c[0], c[1], 10));
            }
            box.AddGeometry(walls);
            // The bottom and top rings close because the corner list repeats (0, 0).
            foreach (double z in new[] { 0.0, 10.0 })
            {
                var ring = new RingClass { ZAware = true };
                foreach (double[] c in corners)
                {
                    ring.AddPoint(FeatureTestData.Point(c[0], c[1], z));
                }
                box.AddGeometry(ring);
            }
            FeatureTestData.Add(FeatureTestData.Create(P("box.shp"), esriGeometryType.esriGeometryMultiPatch, true, null), box);
            // With an interval of 2.5, the contours at 2.5, 5 and 7.5 cut the walls; the faces at
            // 0 and 10 give none.
            ToolRunner.Run("ContourMultipatch", P("box.shp"), P("contours.shp"), "2.5");

            // One contour per level.
            Assert.Equal(new object[] { 2.5, 5.0, 7.5 }, FeatureTestData.Column(P("contours.shp"), "Contour").Select(v => (object)Convert.ToDouble(v)).OrderBy(v => v));
            // Every contour carries the box's OID.
            Assert.All(FeatureTestData.Column(P("contours.shp"), "InputFID"), v => Assert.Equal(FeatureTestData.Read(P("box.shp"))[0].OID, Convert.ToInt32(v)));
            int contourField = FeatureClass.Open(P("contours.shp")).FindField("Contour");
            foreach (IFeature contour in FeatureTestData.Read(P("contours.shp")))
            {
                IPointCollection line = (IPointCollection)((IGeometryCollection)contour.Shape).get_Geometry(0);
                IPoint first = line.get_Point(0), last = line.get_Point(line.PointCount - 1);
                // Each contour closes on itself.
                Assert.Equal((first.X, first.Y), (last.X, last.Y));
                // Each contour runs around the 4 by 3 box, so its length is 2 × (4 + 3) = 14.
                Assert.Equal(14, ((IPolycurve)contour.Shape).Length, 6);
                Assert.All(Enumerable.Range(0, line.PointCount).Select(line.get_Point), p =>
                {
                    Assert.Equal(Convert.ToDouble(contour.get_Value(contourField)), p.Z);
                    // Every vertex lies at the contour's height and on one of the four walls.
                    Assert.True(p.X == 0 || p.X == 4 || p.Y == 0 || p.Y == 3);
                });
            }
        }

        [Fact]
        public void SetLasClassCodesGivesTheTablesPointsTheNewCode()
        {
            // Nine plus four points, all class 2.
            LasTestData.WriteLas(P("a.las"), LasTestData.Grid(0, 0, 3, 3, 1, (i, j) => 1, (i, j) => 2));
            LasTestData.WriteLas(P("b.las"), LasTestData.Grid(10, 0, 2, 2, 1, (i, j) => 1, (i, j) => 2));
            LasTestData.WriteLasd(P("d.lasd"), P("a.las"), P("b.las"));

            // The ids of the points, as the point query gives them; the table names the first and
            // last points of a.las and the second of b.las.
            IEnumLasPoint query = LasDataset.Open(P("d.lasd")).GetLasPoints(null, null, 1, 1);
            // Room for all 13 points, which the assertion below confirms were returned.
            var xyz = new WKSPointZ[13];
            ILongArray files = new LongArrayClass();
            IDoubleArray ids = new DoubleArrayClass();
            // files and ids receive each point's file index and point id, in the order the query
            // returned them.
            query.Next(13, out int n, out xyz[0], null, files, ids);
            Assert.Equal(13, n);
            // Index 0 and 8 are the first and last of a.las's nine points, and 10 = 9 + 1 is the
            // second point of b.las.
            int[] chosen = { 0, 8, 10 };
            // A point shapefile without Z, with fields holding the file index and point id.
            IFeatureClass table = FeatureTestData.Create(P("pts.shp"), esriGeometryType.esriGeometryPoint, false, null, ("LAS_File", esriFieldType.esriFieldTypeInteger), ("Point_ID", esriFieldType.esriFieldTypeDouble));
            foreach (int k in chosen)
            {
                FeatureTestData.Add(table, FeatureTestData.Point(xyz[k].X, xyz[k].Y), ("LAS_File", files.get_Element(k)), ("Point_ID", ids.get_Element(k)));
            }
            // The new class code is 9.
            IGPMessages messages = ToolRunner.Run("SetLASClassCodes", P("d.lasd"), P("pts.shp"), "LAS_File", "Point_ID", "9");

            var expected = Enumerable.Range(0, 13).Select(k => chosen.Contains(k) ? 9 : 2);
            // Reading the dataset in point order, the chosen indices must now be 9 and all others
            // still 2.
            Assert.Equal(expected, LasTestData.Read(P("d.lasd")).Select(p => (int)p.ClassCode));
            // The messages report that 3 points were set.
            Assert.Contains("3 points", ToolRunner.Text(messages));
        }
    }
}
