/*
 * Runs the TIN tools through ToolRunner and checks their output against values computed separately
 * in the test. GridTin saves a 5 x 5 grid TIN, a tool changes it or writes new data from it, and
 * Nodes reopens the saved TIN to read back its nodes. Nearest, Inside and OnOutline predict which
 * nodes a tool should touch or keep. Strips, Triangles, Area and ZOn turn a multipatch back into
 * triangles whose winding, area and heights can be checked. Every file lives in a temporary folder
 * that Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// The TIN tools (Set TIN Node Z, Closest TIN Node, Extract TIN, TIN To Multipatch) on a saved
    /// 5 x 5 grid TIN, 10 units apart from (0, 0) to (40, 40), whose nodes lie on the plane Z.
    /// </summary>
    public class TinToolsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and no
        /// files are shared between tests.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("tintools").FullName;

        public void Dispose()
        {
            // The delete is recursive because a saved TIN is a folder and a shapefile is several
            // files.
            Directory.Delete(dir, true);
        }

        private string P(string name)
        {
            return Path.Combine(dir, name);
        }

        private static double Z(double x, double y)
        {
            // A tilted plane, so each node's height is distinct and easy to predict; for example
            // node (10, 20) gets 1 + 5 + 4 = 10, and the highest corner, (40, 40), gets 29.
            return 1 + 0.5 * x + 0.2 * y;
        }

        /// <summary>Saves the grid TIN; node k (0-24, row by row) gets the tag tag(k) and the height z (Z when not given).</summary>
        private string GridTin(string name, Func<int, int> tag, Func<double, double, double> z = null)
        {
            var tin = new TinClass();
            IEnvelope extent = new EnvelopeClass();
            extent.PutCoords(0, 0, 40, 40);
            tin.InitNew(extent);
            // k runs row by row from the bottom: x = 10 (k % 5) and y = 10 (k / 5), so k = 7 lies
            // at (20, 10).
            for (int k = 0; k < 25; k++)
            {
                // The height comes from z when it is given, and from the plane Z otherwise.
                var w = new WKSPointZ { X = 10 * (k % 5), Y = 10 * (k / 5), Z = (z ?? Z)(10 * (k % 5), 10 * (k / 5)) };
                tin.AddWKSPointZ(ref w, tag(k));
            }
            tin.SaveAs(P(name), true);
            return P(name);
        }

        /// <summary>The saved TIN's data nodes: index and (x, y, z, tag).</summary>
        private static Dictionary<int, double[]> Nodes(string path)
        {
            TinClass tin = TinClass.Open(path);
            var nodes = new Dictionary<int, double[]>();
            // Indices 5 through NodeCount inclusive are read as the data nodes; lower indices are
            // left out.
            for (int i = 5; i <= tin.NodeCount; i++)
            {
                var p = new PointClass();
                tin.QueryNodeAsPoint(i, p);
                // Each value is x, y, z, tag; the tests index these as [0] to [3].
                nodes[i] = new[] { p.X, p.Y, p.Z, tin.GetNodeTagValue(i) };
            }
            return nodes;
        }

        private static KeyValuePair<int, double[]> Nearest(Dictionary<int, double[]> nodes, double x, double y)
        {
            // Orders by squared distance and takes the first node. Tied nodes keep their
            // enumeration order, so the earliest of them wins.
            return nodes.OrderBy(n => Math.Pow(n.Value[0] - x, 2) + Math.Pow(n.Value[1] - y, 2)).First();
        }

        private string Points(string name, params (double X, double Y, (string, object)[] Values)[] points)
        {
            // Fields are gathered by name across all points: NEWZ is made a double field, and
            // every other field an integer field.
            var fields = points.SelectMany(p => p.Values).Select(v => v.Item1).Distinct()
                .Select(f => (f, f == "NEWZ" ? esriFieldType.esriFieldTypeDouble : esriFieldType.esriFieldTypeInteger)).ToArray();
            IFeatureClass fc = FeatureTestData.Create(P(name), esriGeometryType.esriGeometryPoint, false, null, fields);
            foreach (var p in points)
            {
                FeatureTestData.Add(fc, FeatureTestData.Point(p.X, p.Y), p.Values);
            }
            return P(name);
        }

        [Fact]
        public void SetTinNodeZGivesTheNodeClosestToEachPointItsZ()
        {
            string tin = GridTin("tin", k => 0);
            // Only the first two points are within 1 of a node: (10.3, 19.8) is 0.36 from (10, 20)
            // and (30.5, 29.6) is 0.64 from (30, 30). (25, 25) is 7.07 from all four of its
            // neighbouring nodes.
            var points = new[] { (10.3, 19.8, 50.0), (30.5, 29.6, 60.0), (25.0, 25.0, 70.0) };
            string pts = Points("pts.shp", points.Select(p => (p.Item1, p.Item2, new[] { ("NEWZ", (object)p.Item3) })).ToArray());
            ToolRunner.Run("SetTINNodeZ", tin, pts, "NEWZ", "PROXIMITY", "1", "#", "#");

            Dictionary<int, double[]> nodes = Nodes(tin);
            // Every tag is 0 and no heights were given, so the expected Z of each node starts on
            // the plane before the matched points overwrite it.
            var expected = nodes.ToDictionary(n => n.Key, n => Z(n.Value[0], n.Value[1]));
            foreach (var (x, y, z) in points)
            {
                var node = Nearest(nodes, x, y);
                if (Math.Sqrt(Math.Pow(node.Value[0] - x, 2) + Math.Pow(node.Value[1] - y, 2)) <= 1)
                {
                    expected[node.Key] = z;
                }
            }
            // The plane peaks at 29, so only nodes set from the points can reach 50: exactly the
            // two within the distance.
            Assert.Equal(2, expected.Count(e => e.Value >= 50));
            Assert.Equal(expected.OrderBy(e => e.Key).Select(e => e.Value), nodes.OrderBy(n => n.Key).Select(n => n.Value[2]));
        }

        [Fact]
        public void SetTinNodeZRelatesByNodeIndexFirstTagAndAllTags()
        {
            // Tags 1 to 4 repeat along the rows, so every tag is held by six or seven nodes.
            string tin = GridTin("tin", k => 1 + k % 4);
            // Tags are read back from the saved TIN rather than derived from k, because a node's
            // index need not be k + 5.
            Dictionary<int, double[]> start = Nodes(tin);
            var expected = start.ToDictionary(n => n.Key, n => n.Value[2]);
            // With NODE, the REL value 7 is taken as a node index, so node 7 gets -5.
            ToolRunner.Run("SetTINNodeZ", tin, Points("node.shp", (0, 0, new[] { ("NEWZ", (object)-5.0), ("REL", (object)7) })), "NEWZ", "NODE", "#", "REL", "#");
            expected[7] = -5;
            // The three runs edit the same TIN in turn, and expected is updated in the same order,
            // so a node touched twice ends up with its last value.
            ToolRunner.Run("SetTINNodeZ", tin, Points("first.shp", (0, 0, new[] { ("NEWZ", (object)80.0), ("REL", (object)2) })), "NEWZ", "TAGFIRST", "#", "REL", "#");
            // TAGFIRST changes only the lowest-indexed node that holds tag 2.
            expected[start.Where(n => n.Value[3] == 2).Min(n => n.Key)] = 80;
            ToolRunner.Run("SetTINNodeZ", tin, Points("all.shp", (0, 0, new[] { ("NEWZ", (object)90.0), ("REL", (object)3) })), "NEWZ", "TAGALL", "#", "REL", "#");
            foreach (var n in start.Where(n => n.Value[3] == 3))
            {
                expected[n.Key] = 90;
            }
            Assert.Equal(expected.OrderBy(e => e.Key).Select(e => e.Value), Nodes(tin).OrderBy(n => n.Key).Select(n => n.Value[2]));
        }

        [Fact]
        public void SetTinNodeZAndClosestTinNodeReportWhatIsMissing()
        {
            string tin = GridTin("tin", k => 0);
            string pts = Points("pts.shp", (10, 10, new[] { ("NEWZ", (object)50.0), ("REL", (object)5) }));
            // An empty text empties the distance. Validate still passes, because Run asserts that
            // it does, so the failure comes from Execute and the message arrives through
            // ToolFailedException.
            var e = Assert.Throws<ToolFailedException>(() => ToolRunner.Run("SetTINNodeZ", tin, pts, "NEWZ", "PROXIMITY", "", "#", "#"));
            Assert.Contains("Relate method set to 'Proximity' but distance not set.", e.Message);
            e = Assert.Throws<ToolFailedException>(() => ToolRunner.Run("SetTINNodeZ", tin, pts, "NEWZ", "NODE", "#", "", "#"));
            Assert.Contains("Relate method set to use a field but field not set.", e.Message);
            // Called through Validate rather than Run, because Run would assert on this error.
            // Every node here has tag 0.
            Assert.Contains("TIN does not have node tag values.", ToolRunner.Text(ToolRunner.Validate("SetTINNodeZ", tin, pts, "NEWZ", "TAGALL", "#", "REL", "#")));
            e = Assert.Throws<ToolFailedException>(() => ToolRunner.Run("ClosestTINNode", tin, pts, "#", "#", "#", "#"));
            Assert.Contains("Neither Index or Z field set.", e.Message);
            // None of the failed or refused runs changed a node height.
            Assert.All(Nodes(tin).Values, n => Assert.Equal(Z(n[0], n[1]), n[2]));
        }

        [Fact]
        public void ClosestTinNodeWritesTheNearestNodesIndexAndZWithinTheDistance()
        {
            string tin = GridTin("tin", k => 0);
            // With a distance of 3: (12, 9) is 2.24 from (10, 10), (0.5, 40.5) is 0.71 from (0,
            // 40) and (-1, 21) is 1.41 from (0, 20). (33, 38) is 3.61 from (30, 40), so it is the
            // one point left empty.
            var xy = new[] { (12.0, 9.0), (33.0, 38.0), (0.5, 40.5), (-1.0, 21.0) };
            string pts = Points("pts.shp", xy.Select(p => (p.Item1, p.Item2, new (string, object)[0])).ToArray());
            ToolRunner.Run("ClosestTINNode", tin, pts, "NODE_ID", "NODE_Z", "3", "#");

            Dictionary<int, double[]> nodes = Nodes(tin);
            object[] ids = FeatureTestData.Column(pts, "NODE_ID"), zs = FeatureTestData.Column(pts, "NODE_Z");
            for (int i = 0; i < xy.Length; i++)
            {
                var node = Nearest(nodes, xy[i].Item1, xy[i].Item2);
                bool near = Math.Sqrt(Math.Pow(node.Value[0] - xy[i].Item1, 2) + Math.Pow(node.Value[1] - xy[i].Item2, 2)) <= 3;
                // The index is converted to int so that the check does not depend on the integer
                // type the field returns.
                Assert.Equal(near ? (object)node.Key : null, ids[i] == null ? null : (object)Convert.ToInt32(ids[i]));
                // Z is compared as a boxed double, so the written value must match the node's Z
                // exactly.
                Assert.Equal(near ? (object)node.Value[2] : null, zs[i]);
            }
            Assert.Equal(1, ids.Count(v => v == null));
        }

        [Fact]
        public void ExtractTinKeepsTheSurfaceInsideTheClipPolygon()
        {
            // Tags equal k, so every node has its own tag and can be matched across the clip by
            // tag.
            string tin = GridTin("tin", k => k);
            double[][] ring = { new double[] { 5, 5 }, new double[] { 5, 30 }, new double[] { 20, 38 }, new double[] { 35, 25 }, new double[] { 30, 5 } };
            IFeatureClass clip = FeatureTestData.Create(P("clip.shp"), esriGeometryType.esriGeometryPolygon, false, null);
            FeatureTestData.Add(clip, FeatureTestData.Polygon(ring.Select(p => FeatureTestData.Point(p[0], p[1])).ToArray()));
            ToolRunner.Run("ExtractTIN", tin, P("clip.shp"), P("out"));

            TinClass output = TinClass.Open(P("out"));
            // Shoelace formula over the five ring vertices: the terms sum to -1565, because the
            // ring runs clockwise, so the area is 782.5.
            double area = Math.Abs(Enumerable.Range(0, 5).Sum(i => ring[i][0] * ring[(i + 1) % 5][1] - ring[(i + 1) % 5][0] * ring[i][1]) / 2);
            Assert.Equal(area, ((IArea)output.Domain).Area, 6);
            var inside = Nodes(tin).Where(n => Inside(ring, n.Value[0], n.Value[1])).ToList();
            Dictionary<int, double[]> nodes = Nodes(P("out"));
            // A kept node may lie on the outline, where the clip adds the ring's vertices and edge
            // crossings.
            Assert.All(nodes.Values, n => Assert.True(Inside(ring, n[0], n[1]) || OnOutline(ring, n[0], n[1])));
            Assert.All(nodes.Values, n => Assert.Equal(Z(n[0], n[1]), n[2], 9));
            // Every source node strictly inside the ring must survive with its position and tag
            // unchanged.
            Assert.All(inside, n => Assert.Contains(nodes.Values, o => o[0] == n.Value[0] && o[1] == n.Value[1] && o[3] == n.Value[3]));
            Assert.All(ring, p => Assert.Contains(nodes.Values, o => o[0] == p[0] && o[1] == p[1]));
        }

        private static bool Inside(double[][] ring, double x, double y)
        {
            // Even-odd ray cast toward +x. A point exactly on an edge can fall either way, which
            // is why OnOutline is checked as well.
            bool inside = false;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                if ((ring[i][1] > y) != (ring[j][1] > y) && x < (ring[j][0] - ring[i][0]) * (y - ring[i][1]) / (ring[j][1] - ring[i][1]) + ring[i][0])
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        private static bool OnOutline(double[][] ring, double x, double y)
        {
            return Enumerable.Range(0, ring.Length).Any(i =>
            {
                double[] a = ring[i], b = ring[(i + 1) % ring.Length];
                // A cross product of zero means the point is collinear with edge a-b. A dot
                // product between 0 and the squared edge length then places it within the segment.
                double cross = (b[0] - a[0]) * (y - a[1]) - (b[1] - a[1]) * (x - a[0]);
                double dot = (x - a[0]) * (b[0] - a[0]) + (y - a[1]) * (b[1] - a[1]);
                return Math.Abs(cross) < 1e-9 && dot >= -1e-9 && dot <= (b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]) + 1e-9;
            });
        }

        /// <summary>The triangle-strip parts of the multipatch, as point lists.</summary>
        private static List<List<IPoint>> Strips(IGeometryCollection patch)
        {
            // Only triangle-strip parts are kept; rings and other parts of the multipatch are
            // dropped.
            return Enumerable.Range(0, patch.GeometryCount).Select(patch.get_Geometry).OfType<TriangleStripClass>()
                .Select(s => Enumerable.Range(0, s.PointCount).Select(s.get_Point).ToList()).ToList();
        }

        /// <summary>The strips' triangles, wound as the strip order gives (every second one turned).</summary>
        private static List<IPoint[]> Triangles(List<List<IPoint>> strips)
        {
            // A strip of n points gives n - 2 triangles, and Math.Max makes strips of fewer than 3
            // points give none. For a strip s0 s1 s2 s3, the triangles are (s0, s1, s2) and then
            // (s2, s1, s3): each odd triangle swaps its first two points so that all triangles
            // keep the same winding.
            return strips.SelectMany(s => Enumerable.Range(2, Math.Max(0, s.Count - 2))
                .Select(i => i % 2 == 0 ? new[] { s[i - 2], s[i - 1], s[i] } : new[] { s[i - 1], s[i - 2], s[i] })).ToList();
        }

        private static double Area(IPoint[] t)
        {
            // Signed area in x and y, positive for counter-clockwise triangles.
            return ((t[1].X - t[0].X) * (t[2].Y - t[0].Y) - (t[2].X - t[0].X) * (t[1].Y - t[0].Y)) / 2;
        }

        /// <summary>The Z of the first triangle holding (x, y) in its plane; NaN where none does.</summary>
        private static double ZOn(List<IPoint[]> triangles, double x, double y)
        {
            foreach (IPoint[] t in triangles)
            {
                double d = 2 * Area(t);
                // u and v are barycentric weights toward t[1] and t[2]. The 1e-9 slack counts
                // points on edges and vertices as inside.
                double u = ((x - t[0].X) * (t[2].Y - t[0].Y) - (t[2].X - t[0].X) * (y - t[0].Y)) / d;
                double v = ((t[1].X - t[0].X) * (y - t[0].Y) - (x - t[0].X) * (t[1].Y - t[0].Y)) / d;
                if (u >= -1e-9 && v >= -1e-9 && u + v <= 1 + 1e-9)
                {
                    return t[0].Z + u * (t[1].Z - t[0].Z) + v * (t[2].Z - t[0].Z);
                }
            }
            return double.NaN;
        }

        [Fact]
        public void TinToMultipatchCoversTheDataAreaWithStripsAtTheTinsHeights()
        {
            string tin = GridTin("tin", k => 0);
            // Both "#" texts keep the tool's defaults.
            ToolRunner.Run("TINToMultipatch", tin, P("mp.shp"), "#", "#");

            List<IFeature> features = FeatureTestData.Read(P("mp.shp"));
            Assert.Single(features);
            var patch = (IGeometryCollection)features[0].Shape;
            List<List<IPoint>> strips = Strips(patch);
            // Every part is a strip, so by default no wall or base ring is made.
            Assert.Equal(patch.GeometryCount, strips.Count);
            List<IPoint[]> triangles = Triangles(strips);
            // All wound the same way (up), and together exactly the 40 x 40 data area.
            Assert.All(triangles, t => Assert.True(Area(t) > 0));
            // The triangles are all positive and sum to the 40 x 40 area, so together they match
            // the data area without any part wound the other way.
            Assert.Equal(1600, triangles.Sum(Area), 6);
            Assert.All(strips.SelectMany(s => s), v => Assert.Equal(Z(v.X, v.Y), v.Z, 9));
        }

        [Fact]
        public void TinToMultipatchDecimatesAndAddsWallsAndBase()
        {
            // A bump of 1 at the centre node: a tolerance of 0.6 must keep it but can drop the
            // inner nodes on the plane.
            Func<double, double, double> bumped = (x, y) => Z(x, y) + (x == 20 && y == 20 ? 1 : 0);
            var source = Enumerable.Range(0, 25).Select(k => new[] { 10.0 * (k % 5), 10.0 * (k / 5), bumped(10 * (k % 5), 10 * (k / 5)) }).ToList();
            ToolRunner.Run("TINToMultipatch", GridTin("tin", k => 0, bumped), P("mp.shp"), "-2", "0.6");

            var patch = (IGeometryCollection)FeatureTestData.Read(P("mp.shp"))[0].Shape;
            List<List<IPoint>> strips = Strips(patch);
            // Any strip with a vertex at -2 is taken as a wall; the surface never goes below the
            // plane's minimum of 1.
            var walls = strips.Where(s => s.Any(v => v.Z == -2)).ToList();
            List<IPoint[]> surface = Triangles(strips.Except(walls).ToList());
            Assert.Equal(1600, surface.Sum(Area), 6);
            // Fewer than 25 distinct vertices shows that some nodes were dropped.
            Assert.True(surface.SelectMany(t => t).Select(v => (v.X, v.Y)).Distinct().Count() < 25);
            // Every source node, the bumped centre included, must lie within 0.6 of the decimated
            // surface.
            Assert.All(source, n => Assert.InRange(ZOn(surface, n[0], n[1]) - n[2], -0.6, 0.6));
            // One wall around the outline: pairs of a node at its height over the same place at -2.
            Assert.Single(walls);
            // The wall alternates top and base vertices: each even vertex lies on the plane, and
            // the next one lies below it at -2.
            Assert.All(Enumerable.Range(0, walls[0].Count / 2), i => Assert.True(walls[0][2 * i + 1].Z == -2 && walls[0][2 * i].X == walls[0][2 * i + 1].X
                && walls[0][2 * i].Y == walls[0][2 * i + 1].Y && walls[0][2 * i].Z == Z(walls[0][2 * i].X, walls[0][2 * i].Y)));
            // The outline of a 5 x 5 grid has 4 x 5 - 4 = 16 nodes, and each one gets a base
            // vertex.
            Assert.Equal(16, walls[0].Where(v => v.Z == -2).Select(v => (v.X, v.Y)).Distinct().Count());
            var rings = Enumerable.Range(0, patch.GeometryCount).Select(patch.get_Geometry).OfType<RingClass>().ToList();
            Assert.Single(rings);
            // Abs is used because the area check does not depend on the ring's winding; the base
            // covers the full 40 x 40 area at -2.
            Assert.Equal(1600, Math.Abs(rings[0].Area), 6);
            Assert.All(Enumerable.Range(0, rings[0].PointCount), i => Assert.Equal(-2, rings[0].get_Point(i).Z));
        }
    }
}
