/*
 * Tests the multipatch and surface tools by building small inputs in a fresh temporary folder,
 * running each tool by name through ToolRunner, then reading the outputs back and comparing them
 * with values worked out independently in the test. Part, Patch, Outline and Box build Z-aware
 * parts and closed multipatch boxes. Dem writes a one-band float raster, Tin saves a TIN of mass
 * points, and Station walks a polyline to give expected positions along it. Geometries are
 * compared vertex by vertex through Points, rounded to six places wherever floating error could
 * creep in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// The surface and multipatch tools: Explode Multipatch, Cross Section Lines, Adjust Multipatch Z,
    /// Create Fence Diagram and LAS Building Multipatch, on small features, TINs, rasters and LAS
    /// points written here.
    /// </summary>
    public class SurfaceToolsTests : IDisposable
    {
        /// <summary>
        /// Parsed once and shared as the spatial reference of the feature classes and DEMs written
        /// here.
        /// </summary>
        private static readonly ISpatialReference Utm17 = WktSpatialReference.FromWkt(LasTestData.Utm17);
        /// <summary>
        /// Each test instance gets its own new folder, so tests never see each other's files.
        /// </summary>
        private readonly string dir = LasTestData.NewFolder();

        public void Dispose()
        {
            // Recursive delete removes every input and tool output written under the folder.
            Directory.Delete(dir, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        private static IPoint P(double x, double y, double z)
        {
            // Always Z-aware, because the Point helper turns Z awareness on whenever z is not NaN.
            return FeatureTestData.Point(x, y, z);
        }

        /// <summary>A part of the given kind through the points.</summary>
        private static IGeometry Part(IPointCollection part, params IPoint[] points)
        {
            // Points keep their order, which matters for strips and fans because their triangles
            // are formed from consecutive vertices.
            foreach (IPoint p in points)
            {
                part.AddPoint(p);
            }
            ((IZAware)part).ZAware = true;
            // Unlike FeatureTestData.Parts, which checks for NaN heights, this always marks the
            // part Z-aware.
            return (IGeometry)part;
        }

        /// <summary>A multipatch of the parts.</summary>
        private static IMultiPatch Patch(params IGeometry[] parts)
        {
            var mp = new MultiPatchClass();
            foreach (IGeometry part in parts)
            {
                // Parts are added in argument order, and the explode test expects its output
                // features in this same order.
                mp.AddGeometry(part);
            }
            return mp;
        }

        /// <summary>The corners of the rectangle, clockwise from (x0, y0), closed, at height z.</summary>
        private static IPoint[] Outline(double x0, double y0, double x1, double y1, double z)
        {
            // Five points, with the first repeated to close the ring; for x1 > x0 and y1 > y0 the
            // order is clockwise. Outline(0, 0, 10, 10, 5) gives (0,0,5), (0,10,5), (10,10,5),
            // (10,0,5), (0,0,5).
            return new[] { P(x0, y0, z), P(x0, y1, z), P(x1, y1, z), P(x1, y0, z), P(x0, y0, z) };
        }

        /// <summary>
        /// A closed box over the rectangle from z0 to z1: walls as one triangle strip, the roof as
        /// a fan around its centre and the floor as an outer ring.
        /// </summary>
        private static IMultiPatch Box(double x0, double y0, double x1, double y1, double z0, double z1)
        {
            IPoint[] top = Outline(x0, y0, x1, y1, z1);
            // Each of the five top corners is paired with the same corner at z0, giving 10 points.
            // Consecutive triples of these points form the eight wall triangles, and the repeated
            // corner closes the strip.
            IPoint[] walls = top.SelectMany(p => new[] { p, P(p.X, p.Y, z0) }).ToArray();
            // The fan starts at the roof centre, followed by the closed outline, giving four roof
            // triangles.
            IPoint[] roof = new[] { P((x0 + x1) / 2, (y0 + y1) / 2, z1) }.Concat(top).ToArray();
            return Patch(Part(new TriangleStripClass(), walls), Part(new TriangleFanClass(), roof), Part(new RingClass(), Outline(x0, y0, x1, y1, z0)));
        }

        private static List<IPoint> Points(IGeometry g)
        {
            var pc = (IPointCollection)g;
            // For a multipatch this walks the vertices of every part in stored order, so parts are
            // flattened into one list.
            return Enumerable.Range(0, pc.PointCount).Select(pc.get_Point).ToList();
        }

        private static void AssertSamePoints(IGeometry expected, IGeometry actual)
        {
            // Exact comparison in order, with no tolerance, so the tool must keep every coordinate
            // unchanged.
            Assert.Equal(Points(expected).Select(p => (p.X, p.Y, p.Z)), Points(actual).Select(p => (p.X, p.Y, p.Z)));
        }

        [Fact]
        public void ExplodeMultipatchWritesOneSinglePartFeaturePerPartAndPerTriangle()
        {
            string input = PathOf("in.shp");
            IFeatureClass fc = FeatureTestData.Create(input, esriGeometryType.esriGeometryMultiPatch, true, Utm17);
            var box = (IGeometryCollection)Box(0, 0, 10, 10, 0, 5);
            // Adds a fourth part of six points, which makes two separate triangles, to the box's
            // strip, fan and ring.
            box.AddGeometry(Part(new TrianglesClass(), P(20, 0, 0), P(20, 5, 0), P(25, 0, 3), P(30, 0, 0), P(30, 5, 0), P(35, 0, 3)));
            FeatureTestData.Add(fc, (IGeometry)box);
            FeatureTestData.Add(fc, (IGeometry)Patch(Part(new RingClass(), Outline(50, 50, 60, 60, 2))));

            ToolRunner.Run("ExplodeMultipatch", input, PathOf("out.shp"));

            // Each part in its own multipatch, a triangles part split into one a triangle.
            var expected = new List<IGeometry>();
            // Expected parts come from the input as read back, so anything the store did to the
            // geometry is already part of the expectation.
            foreach (IFeature f in FeatureTestData.Read(input))
            {
                var parts = (IGeometryCollection)f.Shape;
                for (int i = 0; i < parts.GeometryCount; i++)
                {
                    IGeometry part = parts.get_Geometry(i);
                    List<IPoint> pts = Points(part);
                    bool split = part.GeometryType == esriGeometryType.esriGeometryTriangles;
                    // A triangles part steps by 3, one output per triangle; any other part steps
                    // by its full point count, so the loop runs once and keeps the part whole.
                    for (int k = 0; k < pts.Count; k += split ? 3 : pts.Count)
                    {
                        expected.Add(split ? Part(new TrianglesClass(), pts.Skip(k).Take(3).ToArray()) : part);
                    }
                }
            }
            List<IFeature> output = FeatureTestData.Read(PathOf("out.shp"));
            // Three box parts, two triangles and one ring make 6.
            Assert.Equal(6, expected.Count);
            Assert.Equal(expected.Count, output.Count);
            for (int i = 0; i < output.Count; i++)
            {
                var shape = (IGeometryCollection)output[i].Shape;
                Assert.Equal(esriGeometryType.esriGeometryMultiPatch, ((IGeometry)shape).GeometryType);
                Assert.Equal(1, shape.GeometryCount);
                Assert.Equal(expected[i].GeometryType, shape.get_Geometry(0).GeometryType);
                AssertSamePoints(expected[i], shape.get_Geometry(0));
            }
        }

        /// <summary>The point at distance d along the 2-D polyline through pts, with the unit direction there.</summary>
        private static (double X, double Y, double Z, double Dx, double Dy) Station(IPoint[] pts, double d)
        {
            // Needs at least two points. The last segment is used even when d runs past it (t >
            // 1), so the loop always returns.
            for (int i = 1; ; i++)
            {
                IPoint a = pts[i - 1], b = pts[i];
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (d <= len || i == pts.Length - 1)
                {
                    double t = d / len;
                    // Z is interpolated along the segment; the direction is that segment's unit
                    // vector. For the first line at d = 75: 60 is used up on the first leg, and t
                    // = 15 / 40 on the second gives (60, 15, 17.5) heading (0, 1).
                    return (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, (b.X - a.X) / len, (b.Y - a.Y) / len);
                }
                d -= len;
            }
        }

        [Fact]
        public void CrossSectionLinesAreCentredAtRightAnglesAtEachInterval()
        {
            string input = PathOf("lines.shp");
            IFeatureClass fc = FeatureTestData.Create(input, esriGeometryType.esriGeometryPolyline, true, Utm17);
            // The first line is 60 + 40 = 100 long, giving stations 0, 25, 50, 75 and 100. The
            // second is 10 long and gets only station 0, so six cross sections are expected.
            IPoint[][] lines = { new[] { P(0, 0, 10), P(60, 0, 16), P(60, 40, 20) }, new[] { P(100, 100, 0), P(100, 110, 0) } };
            foreach (IPoint[] line in lines)
            {
                FeatureTestData.Add(fc, FeatureTestData.Line(line));
            }
            const double interval = 25, length = 40;
            string output = PathOf("xs.shp");

            ToolRunner.Run("CrossSectionLines", input, interval.ToString(), length.ToString(), output);

            int[] oids = FeatureTestData.Read(input).Select(f => f.OID).ToArray();
            var expected = new List<(int Fid, int Id, double Dist, double Z, double[] Ends)>();
            for (int k = 0; k < lines.Length; k++)
            {
                double total = 0;
                for (int i = 1; i < lines[k].Length; i++)
                {
                    total += Math.Sqrt(Math.Pow(lines[k][i].X - lines[k][i - 1].X, 2) + Math.Pow(lines[k][i].Y - lines[k][i - 1].Y, 2));
                }
                int id = 1;
                // The end counts as a station when the length is an exact multiple of the
                // interval, as 100 is here.
                for (double d = 0; d <= total; d += interval)
                {
                    var s = Station(lines[k], d);
                    // Rotates the direction by a right angle, (-Dy, Dx), scaled to half the
                    // length. At d = 0 on the first line this gives ends (0, -20) and (0, 20).
                    double nx = -s.Dy * length / 2, ny = s.Dx * length / 2;
                    double[] ends = new[] { s.X - nx, s.Y - ny, s.X + nx, s.Y + ny };
                    // Ids restart at 1 on each input line; the FID is the input's OID as read
                    // back.
                    expected.Add((oids[k], id++, d, s.Z, ends));
                }
            }
            List<IFeature> xs = FeatureTestData.Read(output);
            Assert.Equal(6, expected.Count);
            Assert.Equal(expected.Count, xs.Count);
            // Column returns boxed values, so expected values are boxed too; equality then depends
            // on the stored field types matching int and double.
            Assert.Equal(expected.Select(e => (object)e.Fid), FeatureTestData.Column(output, "InputFID"));
            Assert.Equal(expected.Select(e => (object)e.Id), FeatureTestData.Column(output, "XSLineID"));
            Assert.Equal(expected.Select(e => (object)e.Dist), FeatureTestData.Column(output, "DistAlong"));
            // Z is rounded because the interpolated heights may differ in their last bits.
            Assert.Equal(expected.Select(e => Math.Round(e.Z, 6)), FeatureTestData.Column(output, "Z").Select(z => Math.Round((double)z, 6)));
            for (int i = 0; i < xs.Count; i++)
            {
                List<IPoint> pts = Points(xs[i].Shape);
                Assert.Equal(2, pts.Count);
                double[] got = new[] { pts[0].X, pts[0].Y, pts[1].X, pts[1].Y }.Select(v => Math.Round(v, 6)).ToArray();
                double[] want = expected[i].Ends.Select(v => Math.Round(v, 6)).ToArray();
                double[] reversed = new[] { want[2], want[3], want[0], want[1] };
                // Either end may come first, because the direction of each line is not asserted.
                Assert.True(got.SequenceEqual(want) || got.SequenceEqual(reversed), string.Join(" ", got) + " <> " + string.Join(" ", want));
            }
        }

        /// <summary>A one-band float raster over [0, n) x [0, n) with cell size 1; height(x, y) at the cell centres.</summary>
        private string Dem(string name, int n, Func<double, double, double> height)
        {
            string path = PathOf(name);
            var ws = (IRasterWorkspace2)new RasterWorkspaceFactoryClass().OpenFromFile(dir, 0);
            // Lower-left corner at (0, 0), n by n cells of size 1, one float band.
            var ds = (IRasterDataset2)ws.CreateRasterDataset(name, "TIFF", new PointClass { X = 0, Y = 0 }, n, n, 1, 1, 1, rstPixelType.PT_FLOAT, Utm17, true);
            IRaster raster = ds.CreateFullRaster();
            var block = (IPixelBlock3)raster.CreatePixelBlock(new PntClass { X = n, Y = n });
            var cells = (Array)block.get_PixelData(0);
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < n; c++)
                {
                    // Row 0 is the top row, so cell (c, r) is centred at (c + 0.5, n - r - 0.5);
                    // with n = 100, cell (0, 0) gets height(0.5, 99.5).
                    cells.SetValue((float)height(c + 0.5, n - r - 0.5), c, r);
                }
            }
            block.set_PixelData(0, cells);
            ((IRasterEdit)raster).Write(new PntClass(), (IPixelBlock)block);
            return path;
        }

        [Fact]
        public void AdjustMultipatchZPutsTheBaseOnTheLowestGroundUnderTheFootprint()
        {
            // Ground rises 0.5 per metre eastward, so the lowest ground under any footprint lies
            // along its west side.
            Func<double, double, double> ground = (x, y) => 100 + 0.5 * x;
            string dem = Dem("dem.tif", 100, ground);
            // The nullable first Lift lets the third box store no value at all.
            var boxes = new[] { (X0: 20.0, Z0: 0.0, Lift: (double?)0.0), (X0: 60.0, Z0: 40.0, Lift: 3.0), (X0: 40.0, Z0: 10.0, Lift: null) };
            // The same three boxes are written twice, to boxesFalse.shp and boxesTrue.shp, once
            // for each auto-offset setting.
            foreach (bool auto in new[] { false, true })
            {
                string input = PathOf("boxes" + auto + ".shp");
                IFeatureClass fc = FeatureTestData.Create(input, esriGeometryType.esriGeometryMultiPatch, true, Utm17, ("Lift", esriFieldType.esriFieldTypeDouble));
                foreach (var b in boxes)
                {
                    FeatureTestData.Add(fc, Box(b.X0, 20, b.X0 + 10, 30, b.Z0, b.Z0 + 8), ("Lift", b.Lift));
                }

                ToolRunner.Run("AdjustMultipatchZ", input, dem, "2", "Lift", auto ? "true" : "false");

                List<IFeature> moved = FeatureTestData.Read(input);
                Assert.Equal(boxes.Length, moved.Count);
                for (int i = 0; i < boxes.Length; i++)
                {
                    // The lowest ground under the outline is at its west side; auto offset then
                    // sinks the box until no vertex floats above the ground beneath it. A box with
                    // no Lift value gets no field offset.
                    double baseZ = ground(boxes[i].X0, 0) + (auto ? 0 : 2 + (boxes[i].Lift ?? 0));
                    // The box is rebuilt at the expected base with the same 8-unit height. For
                    // example, X0 = 60 with Lift 3 and no auto offset gives ground 130 + 2 + 3 =
                    // 135; with auto offset it gives 130.
                    AssertSamePoints(Box(boxes[i].X0, 20, boxes[i].X0 + 10, 30, baseZ, baseZ + 8), moved[i].Shape);
                }
            }
        }

        /// <summary>A TIN of mass points every 10 over [x0, x1] x [0, 100] at height(x, y).</summary>
        private string Tin(string name, Func<double, double, double> height, double x0 = 0, double x1 = 100)
        {
            ITinEdit tin = new TinClass();
            // The extent is always the full 100 by 100 square, even when x0 and x1 restrict the
            // mass points to a strip.
            tin.InitNew(new EnvelopeClass { XMin = 0, YMin = 0, XMax = 100, YMax = 100 });
            // Columns run every 10 from x0 through x1 inclusive, so 60 to 100 gives five columns;
            // y always runs 0 to 100.
            for (double x = x0; x <= x1; x += 10)
            {
                for (double y = 0; y <= 100; y += 10)
                {
                    tin.AddShape(P(x, y, height(x, y)), esriTinSurfaceType.esriTinMassPoint, 0, Type.Missing);
                }
            }
            tin.SaveAs(PathOf(name), true);
            // The path is returned so that callers can join several TINs with ";".
            return PathOf(name);
        }

        [Fact]
        public void CreateFenceDiagramHangsAPanelFromEachSurfaceToTheNextOneBelow()
        {
            // Surface 0 rises across surface 1 where the line is at x = cross; surface 2 is the
            // base at height 0. Along the line (90 east, then 30 north) surface 0 hangs over the
            // base before the crossing and over surface 1 after it; surface 1 the other way round.
            const double cross = 50, step = 10, length = 120;
            // Along the first leg (y = 40), surface 1 stays at 60 and surface 0 passes 60 at x =
            // 50. On the northward leg surface 0 is 82.5 and surface 1 falls from 60 to 57.
            Func<double, double, double>[] surfaces = { (x, y) => 60 + 0.5 * (x - cross), (x, y) => 60 - 0.1 * (y - 40), (x, y) => 0 };
            // Only two TINs are passed; the base at height 0 matches the last argument "0" in the
            // tool call.
            string tins = Tin("upper", surfaces[0]) + ";" + Tin("lower", surfaces[1]);
            string input = PathOf("fence.shp");
            FeatureTestData.Add(FeatureTestData.Create(input, esriGeometryType.esriGeometryPolyline, false, Utm17),
                FeatureTestData.Line(FeatureTestData.Point(5, 40), FeatureTestData.Point(95, 40), FeatureTestData.Point(95, 70)));
            string output = PathOf("panels.shp");

            ToolRunner.Run("CreateFenceDiagram", input, tins, output, step.ToString(), "0");

            // A panel has, at each sample (every step along the line) and at the crossing, the
            // point on its top surface and the one on its bottom surface.
            Func<double, (double X, double Y)> at = d => d <= 90 ? (5 + d, 40.0) : (95, 40 + d - 90);
            // Distance along the line from its start (5, 40) to x = 50.
            double dCross = cross - 5;
            (int Top, int Bottom, double From, double To)[] panels = { (0, 2, 0, dCross), (0, 1, dCross, length), (1, 0, 0, dCross), (1, 2, dCross, length) };
            List<IFeature> written = FeatureTestData.Read(output);
            // Panels are expected in the listed order: surface 0's two panels first, then surface
            // 1's.
            Assert.Equal(panels.Select(p => (object)p.Top), FeatureTestData.Column(output, "Top"));
            Assert.Equal(panels.Select(p => (object)p.Bottom), FeatureTestData.Column(output, "Bottom"));
            for (int i = 0; i < panels.Length; i++)
            {
                var parts = (IGeometryCollection)written[i].Shape;
                Assert.Equal(1, parts.GeometryCount);
                Assert.Equal(esriGeometryType.esriGeometryTriangleStrip, parts.get_Geometry(0).GeometryType);
                var p = panels[i];
                // Samples run every 10 from 0 to 120; those within the panel's range are kept,
                // plus the crossing at 45, each giving a top and a bottom point. Panel (0, 2, 0,
                // 45) thus has stations 0 to 40 and 45, which make 12 points.
                var expected = Enumerable.Range(0, (int)(length / step) + 1).Select(k => k * step).Where(d => d >= p.From && d <= p.To).Concat(new[] { dCross })
                    .Select(at).SelectMany(s => new[] { (s.X, s.Y, surfaces[p.Top](s.X, s.Y)), (s.X, s.Y, surfaces[p.Bottom](s.X, s.Y)) });
                // Compared as sets, because the crossing is appended last and duplicate stations
                // collapse.
                Assert.Equal(expected.Select(Round).ToHashSet(), Points(parts.get_Geometry(0)).Select(q => Round((q.X, q.Y, q.Z))).ToHashSet());
            }
        }

        [Fact]
        public void CreateFenceDiagramStartsThePanelAfterAGapOnTheFloorFoundThere()
        {
            // Surface 0 is flat at 100 along the whole line; surface 1 at 50 lies under its west
            // part (x <= 40) and surface 2 at 20 under its east part (x >= 60), nothing between.
            double[] heights = { 100, 50, 20 };
            // The top surface covers everything, the west floor covers x 0 to 40 and the east
            // floor covers x 60 to 100, so samples at x 45 and 55 have no floor.
            string tins = Tin("top", (x, y) => heights[0]) + ";" + Tin("west", (x, y) => heights[1], 0, 40) + ";" + Tin("east", (x, y) => heights[2], 60, 100);
            string input = PathOf("fence.shp");
            FeatureTestData.Add(FeatureTestData.Create(input, esriGeometryType.esriGeometryPolyline, false, Utm17),
                FeatureTestData.Line(FeatureTestData.Point(5, 50), FeatureTestData.Point(95, 50)));
            string output = PathOf("panels.shp");

            ToolRunner.Run("CreateFenceDiagram", input, tins, output, "10", "#");

            // One panel from surface 0 to each floor, through the samples (every 10 from x = 5) over it.
            List<IFeature> written = FeatureTestData.Read(output);
            Assert.Equal(new object[] { 0, 0 }, FeatureTestData.Column(output, "Top"));
            Assert.Equal(new object[] { 1, 2 }, FeatureTestData.Column(output, "Bottom"));
            for (int i = 0; i < 2; i++)
            {
                // Samples at x 5, 15, 25 and 35 fall over the west floor and 65, 75, 85 and 95
                // over the east; no edge points at 40 or 60 are expected.
                var expected = Enumerable.Range(0, 10).Select(k => 5.0 + 10 * k).Where(x => i == 0 ? x <= 40 : x >= 60)
                    .SelectMany(x => new[] { (x, 50.0, heights[0]), (x, 50.0, heights[i + 1]) });
                Assert.Equal(expected.ToHashSet(), Points(written[i].Shape).Select(q => Round((q.X, q.Y, q.Z))).ToHashSet());
            }
        }

        [Fact]
        public void CreateFenceDiagramGoesOnWhereTheTopSinksThroughItsFloorOverNoOtherSurface()
        {
            // Surface 0 sinks through surface 1 (flat at 60) at x = 50; surface 2 (flat at 0) lies
            // only east of x = 52, so no surface lies below the point where the two cross.
            Func<double, double, double> top = (x, y) => 60 - 0.5 * (x - 50);
            // The low TIN's columns lie at x 52 to 92, so sample 95 falls outside it and only 55,
            // 65, 75 and 85 lie over it.
            string tins = Tin("top", top) + ";" + Tin("mid", (x, y) => 60) + ";" + Tin("low", (x, y) => 0, 52, 92);
            string input = PathOf("fence.shp");
            FeatureTestData.Add(FeatureTestData.Create(input, esriGeometryType.esriGeometryPolyline, false, Utm17),
                FeatureTestData.Line(FeatureTestData.Point(5, 50), FeatureTestData.Point(95, 50)));
            string output = PathOf("panels.shp");

            ToolRunner.Run("CreateFenceDiagram", input, tins, output, "10", "#");

            // Surface 0's panel down to surface 2 starts at the crossing and goes on through the
            // samples over surface 2.
            Assert.Equal(new object[] { 0, 0, 1 }, FeatureTestData.Column(output, "Top"));
            // West of 50, surface 0 is above 60 and hangs over surface 1; east of it, surface 1 is
            // above surface 0.
            Assert.Equal(new object[] { 1, 2, 0 }, FeatureTestData.Column(output, "Bottom"));
            // The panel opens with the single crossing point (50, 50, 60), where top and floor
            // meet; then come pairs such as (55, 50, 57.5) and (55, 50, 0).
            var expected = new[] { (50.0, 50.0, 60.0) }.Concat(new[] { 55.0, 65, 75, 85 }.SelectMany(x => new[] { (x, 50.0, top(x, 50)), (x, 50.0, 0.0) }));
            // Compared in order here, so the crossing must come first and the pairs must follow
            // top then bottom.
            Assert.Equal(expected, Points(FeatureTestData.Read(output)[1].Shape).Select(q => Round((q.X, q.Y, q.Z))));
        }

        private static (double, double, double) Round((double X, double Y, double Z) p)
        {
            // Six places absorb floating noise that would otherwise make equal points differ in
            // sets and sequences.
            return (Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6));
        }

        [Fact]
        public void LasBuildingMultipatchBuildsAShellFromTheRoofPointsDownToTheGround()
        {
            // Roof points every metre inside the 20 x 10 footprint, sloping from 110 up; ground
            // points at 100 around it; the DEM is flat at 100.
            var points = new List<LasPoint>();
            // 40 by 30 points at cell centres; the roof test keeps x 10.5 to 29.5 and y 10.5 to
            // 19.5, which is 200 points.
            for (double x = 0.5; x < 40; x++)
            {
                for (double y = 0.5; y < 30; y++)
                {
                    bool roof = x > 10 && x < 30 && y > 10 && y < 20;
                    // Roof points are class 6 and rise from 110 to 111.9 at x = 29.5; all others
                    // are class 2 ground at 100.
                    points.Add(LasTestData.Point(x, y, roof ? 110 + 0.1 * (x - 10.5) : 100, roof ? 6 : 2));
                }
            }
            string lasd = LasTestData.WriteLasd(PathOf("b.lasd"), LasTestData.WriteLas(PathOf("b.las"), points));
            string footprints = PathOf("footprints.shp");
            // The footprint matches the roof block exactly, with an area of 200.
            FeatureTestData.Add(FeatureTestData.Create(footprints, esriGeometryType.esriGeometryPolygon, false, Utm17), FeatureTestData.Box(10, 10, 30, 20));
            string dem = Dem("ground.tif", 40, (x, y) => 100);

            ToolRunner.Run("LASBuildingMultipatch", lasd, footprints, PathOf("shells.shp"), "0", dem, "#", "#");

            List<IFeature> shells = FeatureTestData.Read(PathOf("shells.shp"));
            Assert.Single(shells);
            IGeometry shell = shells[0].Shape;
            // Projected flat, the shell should cover exactly the 20 by 10 footprint.
            var plan = (IArea)((ITransform3D)shell).ProjectToPlane(null, null, null);
            Assert.Equal(200, plan.Area, 6);
            // Keys are unique because each grid position is written once.
            var roofZ = points.Where(p => p.ClassCode == 6).ToDictionary(p => (p.X, p.Y), p => p.Z);
            Assert.Equal(100, shell.Envelope.ZMin, 6);
            Assert.Equal(roofZ.Values.Max(), shell.Envelope.ZMax, 6);
            foreach (IPoint v in Points(shell))
            {
                // A vertex is on the ground, on a roof point at its height, or on the outline at the
                // lowest roof height (the height the footprint is added to the roof with).
                double z;
                bool onOutline = Math.Abs(v.X - 10) < 1e-6 || Math.Abs(v.X - 30) < 1e-6 || Math.Abs(v.Y - 10) < 1e-6 || Math.Abs(v.Y - 20) < 1e-6;
                // Ground comes first, then roof points matched after rounding to two places (the
                // LAS scale is 0.01), then outline vertices at the lowest roof height 110. Any
                // other vertex expects NaN, so the assertion fails.
                double expected = Math.Abs(v.Z - 100) < 1e-6 ? 100 : roofZ.TryGetValue((Math.Round(v.X, 2), Math.Round(v.Y, 2)), out z) ? z : onOutline ? roofZ.Values.Min() : double.NaN;
                Assert.Equal(expected, v.Z, 6);
            }
        }

        [Fact]
        public void SampleIntervalsAndLengthsOfZeroOrLessAreRejected()
        {
            string input = PathOf("lines.shp");
            // An empty line class is enough, since these checks only validate parameters.
            FeatureTestData.Create(input, esriGeometryType.esriGeometryPolyline, false, Utm17);

            string zero = ToolRunner.Text(ToolRunner.Validate("CrossSectionLines", input, "0", "10", PathOf("a.shp")));
            string negative = ToolRunner.Text(ToolRunner.Validate("CrossSectionLines", input, "5", "-1", PathOf("b.shp")));
            IGPMessages fence = ToolRunner.Validate("CreateFenceDiagram", input, Tin("t", (x, y) => 0), PathOf("c.shp"), "0", "#");

            Assert.Contains("Sample interval must be greater than 0", zero);
            Assert.Contains("Cross section length must be greater than 0", negative);
            // Checks the message at index 3 and the overall severity rather than matching any
            // message text.
            Assert.Equal(esriGPMessageType.esriGPMessageTypeError, fence.get_Message(3).Type);
            Assert.Equal(esriGPMessageType.esriGPMessageTypeError, fence.MaxSeverity);
        }
    }
}
