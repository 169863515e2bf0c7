// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, tin area (surface, outlines, decimation, extraction).
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    public partial class TinClass
    {
        // Outlines

        /// <summary>
        /// The outline of a set of triangles as a polygon: one ring per boundary loop, exterior
        /// rings clockwise and each followed by its holes (counter-clockwise), Z from the nodes.
        /// </summary>
        internal IPolygon Outline(IEnumerable<int> triangles, ISpatialReference spatialReference, bool includeZ)
        {
            var set = new HashSet<int>(triangles);
            var outgoing = new SortedDictionary<int, List<int>>();
            foreach (int t in set)
            {
                for (int k = 0; k < 3; k++)
                {
                    if (!set.Contains(m.Nbr(t, k)))
                    {
                        int a = m.Vtx(t, k + 1);
                        if (!outgoing.ContainsKey(a))
                        {
                            outgoing[a] = new List<int>();
                        }
                        outgoing[a].Add(m.Vtx(t, k + 2));
                    }
                }
            }
            var rings = new List<List<int>>();
            foreach (int a in outgoing.Keys)
            {
                while (outgoing[a].Count > 0)
                {
                    int b = outgoing[a][0];
                    outgoing[a].RemoveAt(0);
                    var ring = new List<int> { a };
                    int prev = a, cur = b;
                    while (true)
                    {
                        // At a node where the region touches itself, keep to the same wedge: the
                        // outgoing edge turning least clockwise from the way back.
                        int best = -1;
                        double bestAngle = -1;
                        var candidates = new List<int>(outgoing[cur]);
                        if (cur == a)
                        {
                            candidates.Add(-1);
                        }
                        foreach (int w in candidates)
                        {
                            double angle = Turn(prev, cur, w < 0 ? b : w);
                            if (angle > bestAngle)
                            {
                                bestAngle = angle;
                                best = w;
                            }
                        }
                        if (best < 0)
                        {
                            break;
                        }
                        ring.Add(cur);
                        outgoing[cur].Remove(best);
                        prev = cur;
                        cur = best;
                    }
                    ring.Reverse();
                    rings.Add(ring);
                }
            }
            var polygon = new PolygonClass { ZAware = includeZ, SpatialReference = spatialReference };
            var coords = rings.Select(r => r.SelectMany(i => new[] { m.Nodes[i].X, m.Nodes[i].Y }).ToArray()).ToList();
            var area = coords.Select(SignedArea).ToList();
            var exteriors = Enumerable.Range(0, rings.Count).Where(i => area[i] < 0).ToList();
            var holes = Enumerable.Range(0, rings.Count).Where(i => area[i] > 0).ToList();
            foreach (int e in exteriors)
            {
                polygon.AddGeometry(Ring(rings[e], includeZ));
                foreach (int h in holes)
                {
                    double[] c = coords[h];
                    double x = (c[0] + c[2]) / 2, y = (c[1] + c[3]) / 2;
                    int owner = exteriors.Where(o => TinMesh.InRings(new List<double[]> { coords[o] }, x, y)).OrderBy(o => -area[o]).DefaultIfEmpty(-1).First();
                    if (owner == e)
                    {
                        polygon.AddGeometry(Ring(rings[h], includeZ));
                    }
                }
            }
            return polygon;
        }

        private double Turn(int prev, int cur, int next)
        {
            TinNodeRec p = m.Nodes[prev], c = m.Nodes[cur], n = m.Nodes[next];
            double ux = p.X - c.X, uy = p.Y - c.Y, wx = n.X - c.X, wy = n.Y - c.Y;
            double angle = Math.Atan2(ux * wy - uy * wx, ux * wx + uy * wy);
            return angle <= 0 ? angle + 2 * Math.PI : angle;
        }

        private static double SignedArea(double[] c)
        {
            double s = 0;
            int n = c.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                s += c[2 * i] * c[2 * j + 1] - c[2 * j] * c[2 * i + 1];
            }
            return s / 2;
        }

        private RingClass Ring(List<int> nodes, bool includeZ)
        {
            var ring = new RingClass { ZAware = includeZ };
            foreach (int i in nodes.Concat(new[] { nodes[0] }))
            {
                ring.AddPoint(new PointClass { X = m.Nodes[i].X, Y = m.Nodes[i].Y, Z = includeZ ? m.Nodes[i].Z : double.NaN });
            }
            return ring;
        }

        // ISurface, ITinSurface

        /// <summary>The data area as a polygon.</summary>
        public IPolygon Domain
        {
            get { return Outline(Enumerable.Range(1, m.TriCount).Where(m.IsData), SpatialReference, true); }
        }

        public double GetElevation(IPoint point)
        {
            return get_Z(point.X, point.Y);
        }

        /// <summary>Linear interpolation on the data triangle holding the point; NaN (void) elsewhere.</summary>
        public double get_Z(double x, double y)
        {
            int t = m.LocateData(x, y);
            return m.IsData(t) ? PlaneZ(t, x, y) : double.NaN;
        }

        private double PlaneZ(int t, double x, double y)
        {
            TinNodeRec a = m.Nodes[m.Vtx(t, 0)], b = m.Nodes[m.Vtx(t, 1)], c = m.Nodes[m.Vtx(t, 2)];
            double d = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
            double u = ((x - a.X) * (c.Y - a.Y) - (c.X - a.X) * (y - a.Y)) / d;
            double v = ((b.X - a.X) * (y - a.Y) - (x - a.X) * (b.Y - a.Y)) / d;
            return a.Z + u * (b.Z - a.Z) + v * (c.Z - a.Z);
        }

        /// <summary>
        /// Sibson's natural-neighbour interpolation (Watson's local form): the triangles whose
        /// circumcircle holds the point give each of their nodes the area the point would take
        /// from its Voronoi cell. Void outside the data area.
        /// </summary>
        public double GetNaturalNeighborZ(double x, double y)
        {
            int t0 = m.LocateData(x, y);
            if (!m.IsData(t0))
            {
                return double.NaN;
            }
            for (int k = 0; k < 3; k++)
            {
                TinNodeRec n = m.Nodes[m.Vtx(t0, k)];
                if (n.X == x && n.Y == y)
                {
                    return n.Z;
                }
            }
            var cavity = new List<int> { t0 };
            var seen = new HashSet<int> { t0 };
            for (int i = 0; i < cavity.Count; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int n = m.Nbr(cavity[i], k);
                    if (n != 0 && seen.Add(n) && m.IsData(n) && InCircumcircle(n, x, y))
                    {
                        cavity.Add(n);
                    }
                }
            }
            var weights = new Dictionary<int, double>();
            foreach (int t in cavity)
            {
                int[] v = { m.Vtx(t, 0), m.Vtx(t, 1), m.Vtx(t, 2) };
                double[] cc = Circumcenter(m.Nodes[v[0]].X, m.Nodes[v[0]].Y, m.Nodes[v[1]].X, m.Nodes[v[1]].Y, m.Nodes[v[2]].X, m.Nodes[v[2]].Y);
                var g = new double[3][];
                for (int k = 0; k < 3; k++)
                {
                    // g[k]: circumcentre of the point with the edge from v[k] to v[k+1].
                    TinNodeRec a = m.Nodes[v[k]], b = m.Nodes[v[(k + 1) % 3]];
                    g[k] = Circumcenter(a.X, a.Y, b.X, b.Y, x, y);
                }
                for (int k = 0; k < 3; k++)
                {
                    double[] before = g[(k + 2) % 3], after = g[k];
                    double w = (before[0] - cc[0]) * (after[1] - cc[1]) - (after[0] - cc[0]) * (before[1] - cc[1]);
                    double old;
                    weights.TryGetValue(v[k], out old);
                    weights[v[k]] = old + w;
                }
            }
            double sum = weights.Values.Sum();
            if (sum == 0 || double.IsNaN(sum) || double.IsInfinity(sum))
            {
                return PlaneZ(t0, x, y);
            }
            return weights.Sum(w => w.Value * m.Nodes[w.Key].Z) / sum;
        }

        private bool InCircumcircle(int t, double x, double y)
        {
            TinNodeRec a = m.Nodes[m.Vtx(t, 0)], b = m.Nodes[m.Vtx(t, 1)], c = m.Nodes[m.Vtx(t, 2)];
            double[] cc = Circumcenter(a.X, a.Y, b.X, b.Y, c.X, c.Y);
            double r2 = (a.X - cc[0]) * (a.X - cc[0]) + (a.Y - cc[1]) * (a.Y - cc[1]);
            return (x - cc[0]) * (x - cc[0]) + (y - cc[1]) * (y - cc[1]) < r2;
        }

        private static double[] Circumcenter(double ax, double ay, double bx, double by, double cx, double cy)
        {
            bx -= ax;
            by -= ay;
            cx -= ax;
            cy -= ay;
            double d = 2 * (bx * cy - by * cx);
            double b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
            return new[] { ax + (cy * b2 - by * c2) / d, ay + (bx * c2 - cx * b2) / d };
        }

        /// <summary>The first point where the ray (forward from its origin) meets a data triangle; an empty point when it meets none.</summary>
        public IPoint Locate(IRay ray, int hint)
        {
            IPoint o = ray.Origin;
            double dx = ray.Vector.XComponent, dy = ray.Vector.YComponent, dz = ray.Vector.ZComponent;
            double best = double.MaxValue;
            for (int t = 1; t <= m.TriCount; t++)
            {
                if (!m.IsData(t))
                {
                    continue;
                }
                TinNodeRec a = m.Nodes[m.Vtx(t, 0)], b = m.Nodes[m.Vtx(t, 1)], c = m.Nodes[m.Vtx(t, 2)];
                double e1x = b.X - a.X, e1y = b.Y - a.Y, e1z = b.Z - a.Z, e2x = c.X - a.X, e2y = c.Y - a.Y, e2z = c.Z - a.Z;
                double px = dy * e2z - dz * e2y, py = dz * e2x - dx * e2z, pz = dx * e2y - dy * e2x;
                double det = e1x * px + e1y * py + e1z * pz;
                if (Math.Abs(det) < 1e-15)
                {
                    continue;
                }
                double sx = o.X - a.X, sy = o.Y - a.Y, sz = o.Z - a.Z;
                double u = (sx * px + sy * py + sz * pz) / det;
                double qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
                double v = (dx * qx + dy * qy + dz * qz) / det;
                double s = (e2x * qx + e2y * qy + e2z * qz) / det;
                const double eps = 1e-9;
                if (u >= -eps && v >= -eps && u + v <= 1 + eps && s >= 0 && s < best)
                {
                    best = s;
                }
            }
            var hit = new PointClass { SpatialReference = SpatialReference };
            if (best < double.MaxValue)
            {
                hit.X = o.X + best * dx;
                hit.Y = o.Y + best * dy;
                hit.Z = o.Z + best * dz;
            }
            return hit;
        }

        /// <summary>
        /// A Z-aware polyline along the shape where it lies over the data area (one path per
        /// stretch), with vertices at the shape's vertices, every stepSize along each segment and
        /// where the shape crosses triangle edges. Null when the shape misses the data area.
        /// </summary>
        public void GetProfile(IGeometry shape, out IGeometry profile, object stepSize)
        {
            double step = stepSize == null || stepSize == Type.Missing ? 0 : Convert.ToDouble(stepSize);
            var result = new PolylineClass { ZAware = true, SpatialReference = shape.SpatialReference ?? SpatialReference };
            var edges = DataEdges();
            foreach (List<IPoint> part in Parts(shape))
            {
                var samples = new List<double[]>();
                for (int i = 0; i + 1 < part.Count; i++)
                {
                    IPoint p = part[i], q = part[i + 1];
                    double dx = q.X - p.X, dy = q.Y - p.Y, len = Math.Sqrt(dx * dx + dy * dy);
                    var at = new List<double> { 0 };
                    for (double d = step; step > 0 && d < len; d += step)
                    {
                        at.Add(d / len);
                    }
                    at.AddRange(Crossings(p.X, p.Y, q.X, q.Y, edges));
                    foreach (double s in at.OrderBy(s => s))
                    {
                        samples.Add(new[] { p.X + s * dx, p.Y + s * dy });
                    }
                    if (i + 2 == part.Count)
                    {
                        samples.Add(new[] { q.X, q.Y });
                    }
                }
                IPointCollection path = null;
                double[] lastSample = null;
                foreach (double[] s in samples)
                {
                    if (lastSample != null && s[0] == lastSample[0] && s[1] == lastSample[1])
                    {
                        continue;
                    }
                    lastSample = s;
                    double z = get_Z(s[0], s[1]);
                    if (double.IsNaN(z))
                    {
                        AddPath(result, path);
                        path = null;
                        continue;
                    }
                    if (path == null)
                    {
                        path = new PathClass { ZAware = true };
                    }
                    path.AddPoint(new PointClass { X = s[0], Y = s[1], Z = z, ZAware = true });
                }
                AddPath(result, path);
            }
            profile = result.GeometryCount > 0 ? result : null;
        }

        private static void AddPath(PolylineClass result, IPointCollection path)
        {
            if (path != null && path.PointCount > 1)
            {
                result.AddGeometry((IGeometry)path);
            }
        }

        /// <summary>Each edge of the data area once, as node pairs.</summary>
        private List<Tuple<int, int>> DataEdges()
        {
            var edges = new List<Tuple<int, int>>();
            for (int t = 1; t <= m.TriCount; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = m.Vtx(t, k), b = m.Vtx(t, k + 1), n = m.Nbr(t, k + 2);
                    if (m.IsData(t) && (a < b || !m.IsData(n)))
                    {
                        edges.Add(Tuple.Create(a, b));
                    }
                }
            }
            return edges;
        }

        /// <summary>Where segment p-q crosses the edges (node pairs), as fractions of p-q, in the edges' order.</summary>
        private IEnumerable<double> Crossings(double px, double py, double qx, double qy, List<Tuple<int, int>> edges)
        {
            double rx = qx - px, ry = qy - py;
            foreach (var e in edges)
            {
                TinNodeRec c = m.Nodes[e.Item1], d = m.Nodes[e.Item2];
                double ex = d.X - c.X, ey = d.Y - c.Y;
                double den = rx * ey - ry * ex;
                if (den == 0)
                {
                    continue;
                }
                double s = ((c.X - px) * ey - (c.Y - py) * ex) / den;
                double u = ((c.X - px) * ry - (c.Y - py) * rx) / den;
                if (s > 0 && s < 1 && u >= 0 && u <= 1)
                {
                    yield return s;
                }
            }
        }

        // ITinSurface2, ITinSurface3

        /// <summary>
        /// A new TIN holding the nodes needed to keep the surface within zTolerance of this one:
        /// it starts from the nodes on the data area's outline and on soft or hard edges, then
        /// repeatedly adds, in each of its triangles, the node that lies farthest from it. Nodes
        /// keep their Z and tags.
        /// </summary>
        public void DecimateNodes(IEnvelope extent, double zTolerance, bool preserveTags, ref object nodeList, out ITin decimated, ref object info)
        {
            var d = new TinClass { SpatialReference = SpatialReference };
            decimated = d;
            if (DataNodeCount == 0)
            {
                d.m.Init(m.Nodes[1].X, m.Nodes[1].Y, m.Nodes[3].X, m.Nodes[3].Y);
                return;
            }
            IEnvelope e = Extent;
            d.m.Init(e.XMin, e.YMin, e.XMax, e.YMax);
            d.m.Clip = m.Clip.Select(r => (double[])r.Clone()).ToList();
            var keep = new SortedSet<int>();
            for (int t = 1; t <= m.TriCount; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    if (m.IsData(t) && !m.IsData(m.Nbr(t, k + 2)))
                    {
                        keep.Add(m.Vtx(t, k));
                        keep.Add(m.Vtx(t, k + 1));
                    }
                }
            }
            foreach (long key in m.Constraints.Keys)
            {
                keep.Add((int)(key >> 32));
                keep.Add((int)(key & 0xffffffff));
            }
            var map = new Dictionary<int, int>();
            foreach (int i in keep.Where(i => i >= TinMesh.FirstData))
            {
                map[i] = d.m.AddNode(m.Nodes[i].X, m.Nodes[i].Y, m.Nodes[i].Z, m.Nodes[i].Tag);
            }
            CopyConstraints(d, map);
            var rest = Enumerable.Range(TinMesh.FirstData, DataNodeCount).Where(i => !keep.Contains(i)).ToList();
            while (rest.Count > 0)
            {
                var worst = new Dictionary<int, Tuple<int, double>>();
                foreach (int i in rest)
                {
                    TinNodeRec n = m.Nodes[i];
                    int t = d.m.LocateData(n.X, n.Y);
                    double z = d.m.IsData(t) ? d.PlaneZ(t, n.X, n.Y) : double.NaN;
                    double err = double.IsNaN(z) ? double.MaxValue : Math.Abs(z - n.Z);
                    Tuple<int, double> w;
                    if (err > zTolerance && (!worst.TryGetValue(t, out w) || err > w.Item2))
                    {
                        worst[t] = Tuple.Create(i, err);
                    }
                }
                if (worst.Count == 0)
                {
                    break;
                }
                var added = new HashSet<int>(worst.Values.Select(w => w.Item1));
                foreach (int i in added.OrderBy(i => i))
                {
                    d.m.AddNode(m.Nodes[i].X, m.Nodes[i].Y, m.Nodes[i].Z, m.Nodes[i].Tag);
                }
                rest.RemoveAll(added.Contains);
            }
        }

        /// <summary>
        /// A new TIN of the part of this one inside the polygon: the nodes inside it, and its
        /// outline (cut to the data area) added as edges of the given type, with nodes where it
        /// crosses this TIN's edges so the surface is kept; the outline bounds the data area.
        /// </summary>
        public ITin Extract(IPolygon polygon, esriTinEdgeType edgeType, int tagValue, bool clip, bool dataOnly)
        {
            var extracted = new TinClass { SpatialReference = SpatialReference };
            IEnvelope e = Extent;
            extracted.m.Init(e.XMin, e.YMin, e.XMax, e.YMax);
            IGeometry area = ((ITopologicalOperator)polygon).Intersect(Domain, esriGeometryDimension.esriGeometry2Dimension);
            var rings = Parts(area).Select(p => p.SelectMany(q => new[] { q.X, q.Y }).ToArray()).ToList();
            if (rings.Count == 0)
            {
                return extracted;
            }
            var map = new Dictionary<int, int>();
            for (int i = TinMesh.FirstData; i <= m.NodeCount; i++)
            {
                if (TinMesh.InRings(rings, m.Nodes[i].X, m.Nodes[i].Y))
                {
                    map[i] = extracted.m.AddNode(m.Nodes[i].X, m.Nodes[i].Y, m.Nodes[i].Z, m.Nodes[i].Tag);
                }
            }
            CopyConstraints(extracted, map);
            var edges = DataEdges();
            foreach (double[] r in rings)
            {
                var outline = new List<int>();
                int n = r.Length / 2;
                for (int i = 0; i < n; i++)
                {
                    double px = r[2 * i], py = r[2 * i + 1], qx = r[(2 * i + 2) % r.Length], qy = r[(2 * i + 3) % r.Length];
                    foreach (double s in new[] { 0.0 }.Concat(Crossings(px, py, qx, qy, edges)).OrderBy(s => s))
                    {
                        double sx = px + s * (qx - px), sy = py + s * (qy - py);
                        outline.Add(extracted.m.AddNode(sx, sy, SurfaceZ(sx, sy), tagValue));
                    }
                }
                for (int i = 0; i < outline.Count; i++)
                {
                    // In this stub the outline edges are always soft and the edgeType argument is
                    // never read, unlike ArcObjects, which gives the polygon's boundary edges the
                    // requested edge type.
                    extracted.m.InsertSegment(outline[i], outline[(i + 1) % outline.Count], TinMesh.SoftEdge);
                }
            }
            extracted.m.Clip = rings;
            return extracted;
        }

        /// <summary>Adds to the other TIN the soft and hard edges whose two nodes it holds (map: node here to node there).</summary>
        private void CopyConstraints(TinClass other, Dictionary<int, int> map)
        {
            foreach (var c in m.Constraints)
            {
                int a = (int)(c.Key >> 32), b = (int)(c.Key & 0xffffffff);
                if (map.ContainsKey(a) && map.ContainsKey(b))
                {
                    other.m.InsertSegment(map[a], map[b], c.Value);
                }
            }
        }

        /// <summary>The surface Z at a point, or the nearest node's Z where the point misses the data area.</summary>
        private double SurfaceZ(double x, double y)
        {
            double z = get_Z(x, y);
            if (!double.IsNaN(z))
            {
                return z;
            }
            var node = new TinNodeClass();
            double distance = 0;
            QueryNearestNode(new PointClass { X = x, Y = y }, node, ref distance);
            return node.Z;
        }
    }
}
