// Stand-in for the host's object library: ESRI.ArcGIS.Geometry, the hand-over of 2-D operations to
// NetTopologySuite and the 3-D distances done by the stand-in itself.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries.Utilities;
using NetTopologySuite.Operation.Union;
using NG = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.Geometry
{
    /// <summary>Converts stand-in geometries to NetTopologySuite ones and back.</summary>
    internal static class NtsBridge
    {
        /// <summary>
        /// The factory has floating precision and no tolerance, so results come out exactly as
        /// computed. ArcObjects topological operators snap to the spatial reference's XY resolution
        /// and tolerance, so near-coincident inputs can give different results here.
        /// </summary>
        private static readonly NG.GeometryFactory F = new NG.GeometryFactory();

        private static NG.Coordinate C(Vtx v)
        {
            return new NG.CoordinateZ(v.X, v.Y, v.Z);
        }

        private static Vtx V(NG.Coordinate c)
        {
            return new Vtx(c.X, c.Y, c.Z, double.NaN);
        }

        /// <summary>The geometry as NetTopologySuite sees it; valid=true repairs invalid areas.</summary>
        public static NG.Geometry ToNts(GeometryBase g, bool valid)
        {
            NG.Geometry r = Raw(g);
            if (valid && r is NG.IPolygonal && !r.IsValid)
            {
                r = GeometryFixer.Fix(r);
            }
            return r;
        }

        private static NG.Geometry Raw(GeometryBase g)
        {
            switch (g)
            {
                case Point p:
                    return p.IsEmpty ? (NG.Geometry)F.CreatePoint() : F.CreatePoint(C(Vtx.Of(p)));
                case Envelope e:
                    return e.IsEmpty ? (NG.Geometry)F.CreatePolygon() : F.ToGeometry(new NG.Envelope(e.XMin, e.XMax, e.YMin, e.YMax));
                case LineClass l:
                    return l.IsEmpty ? (NG.Geometry)F.CreateLineString() : F.CreateLineString(new[] { C(l.From), C(l.To) });
                case MultipointClass m:
                    return F.CreateMultiPointFromCoords(m.Pts.Select(C).ToArray());
                case PathClass path:
                    return Line(path.Pts);
                case RingClass ring:
                    {
                        NG.LinearRing lr = Ring(ring.Pts);
                        return lr == null ? (NG.Geometry)F.CreatePolygon() : F.CreatePolygon(lr);
                    }
                case TriangleStripClass _:
                case TriangleFanClass _:
                case TrianglesClass _:
                    {
                        var mp = new MultiPatchClass();
                        mp.Parts.Add(g);
                        return Footprint(mp);
                    }
                case PolylineClass pl:
                    {
                        NG.LineString[] lines = pl.PointParts.Where(p => p.PointCount >= 2)
                            .Select(p => F.CreateLineString(p.Pts.Select(C).ToArray())).ToArray();
                        return lines.Length == 1 ? (NG.Geometry)lines[0] : F.CreateMultiLineString(lines);
                    }
                case PolygonClass pg:
                    return Polygonal(pg.Parts.OfType<RingClass>());
                case MultiPatchClass mp:
                    return Footprint(mp);
                case MultipartBase bag:
                    return F.CreateGeometryCollection(bag.Parts.Select(Raw).ToArray());
            }
            throw new NotImplementedException("No NetTopologySuite form for " + g.GetType().Name);
        }

        private static NG.Geometry Line(List<Vtx> pts)
        {
            if (pts.Count == 0)
            {
                return F.CreateLineString();
            }
            if (pts.Count == 1)
            {
                return F.CreatePoint(C(pts[0]));
            }
            return F.CreateLineString(pts.Select(C).ToArray());
        }

        /// <summary>A closed ring of the points, or null when they enclose nothing.</summary>
        private static NG.LinearRing Ring(List<Vtx> pts)
        {
            var coords = pts.Select(C).ToList();
            if (coords.Count > 0 && !coords[0].Equals2D(coords[coords.Count - 1]))
            {
                coords.Add(coords[0].Copy());
            }
            if (coords.Count < 4)
            {
                return null;
            }
            return F.CreateLinearRing(coords.ToArray());
        }

        /// <summary>
        /// Polygons from rings: clockwise rings are exterior, counter-clockwise ones interior and
        /// go into the exterior ring that holds them. With no clockwise ring, every ring is exterior.
        /// </summary>
        private static NG.Geometry Polygonal(IEnumerable<RingClass> rings)
        {
            var shells = new List<NG.LinearRing>();
            var holes = new List<NG.LinearRing>();
            foreach (RingClass r in rings)
            {
                NG.LinearRing lr = Ring(r.Pts);
                double a = r.SignedArea;
                if (lr == null || a == 0)
                {
                    continue;
                }
                (a < 0 ? shells : holes).Add(lr);
            }
            if (shells.Count == 0)
            {
                shells.AddRange(holes);
                holes.Clear();
            }
            var shellPolys = shells.Select(s => F.CreatePolygon(s)).ToList();
            var shellHoles = shells.Select(s => new List<NG.LinearRing>()).ToList();
            foreach (NG.LinearRing h in holes)
            {
                NG.Point probe = F.CreatePoint(h.GetCoordinateN(0));
                int best = -1;
                for (int i = 0; i < shellPolys.Count; i++)
                {
                    if (shellPolys[i].Covers(probe) && (best < 0 || shellPolys[i].Area < shellPolys[best].Area))
                    {
                        best = i;
                    }
                }
                if (best >= 0)
                {
                    shellHoles[best].Add(h);
                }
                else
                {
                    shellPolys.Add(F.CreatePolygon(h));
                    shellHoles.Add(new List<NG.LinearRing>());
                    shells.Add(h);
                }
            }
            NG.Polygon[] polys = shells.Select((s, i) => F.CreatePolygon(s, shellHoles[i].ToArray())).ToArray();
            return polys.Length == 1 ? (NG.Geometry)polys[0] : F.CreateMultiPolygon(polys);
        }

        /// <summary>The X-Y footprint of a multipatch: the union of its triangles and outer rings, less its inner rings.</summary>
        private static NG.Geometry Footprint(MultiPatchClass mp)
        {
            var pieces = new List<NG.Geometry>();
            var holes = new List<NG.Geometry>();
            foreach (Vtx[] t in mp.Triangles())
            {
                double area = (t[1].X - t[0].X) * (t[2].Y - t[0].Y) - (t[2].X - t[0].X) * (t[1].Y - t[0].Y);
                if (Math.Abs(area) > 1e-12)
                {
                    pieces.Add(F.CreatePolygon(new[] { C(t[0]), C(t[1]), C(t[2]), C(t[0]) }));
                }
            }
            foreach (RingClass r in mp.Parts.OfType<RingClass>())
            {
                NG.LinearRing lr = Ring(r.Pts);
                if (lr != null && r.SignedArea != 0)
                {
                    NG.Geometry p = F.CreatePolygon(lr);
                    (r.PatchType == esriPatchType.esriPatchTypeInnerRing ? holes : pieces).Add(p.IsValid ? p : GeometryFixer.Fix(p));
                }
            }
            NG.Geometry all = pieces.Count == 0 ? F.CreatePolygon() : UnaryUnionOp.Union(pieces);
            return holes.Count == 0 ? all : all.Difference(UnaryUnionOp.Union(holes));
        }

        private static IEnumerable<NG.Geometry> Components(NG.Geometry g)
        {
            if (g is NG.GeometryCollection)
            {
                for (int i = 0; i < g.NumGeometries; i++)
                {
                    foreach (NG.Geometry c in Components(g.GetGeometryN(i)))
                    {
                        yield return c;
                    }
                }
            }
            else if (!g.IsEmpty)
            {
                yield return g;
            }
        }

        /// <summary>A stand-in geometry of the given kind from a NetTopologySuite result.</summary>
        public static GeometryBase FromNts(NG.Geometry g, esriGeometryType type, GeometryBase template)
        {
            GeometryBase result;
            List<NG.Geometry> parts = Components(g).ToList();
            switch (type)
            {
                case esriGeometryType.esriGeometryPoint:
                    {
                        var p = new PointClass();
                        NG.Geometry first = parts.FirstOrDefault();
                        if (first != null)
                        {
                            p.Set(V(first.Coordinate));
                        }
                        result = p;
                        break;
                    }
                case esriGeometryType.esriGeometryMultipoint:
                    {
                        var m = new MultipointClass();
                        m.Pts.AddRange(parts.SelectMany(c => c.Coordinates).Select(V));
                        result = m;
                        break;
                    }
                case esriGeometryType.esriGeometryPolyline:
                case esriGeometryType.esriGeometryPath:
                    {
                        var pl = new PolylineClass();
                        foreach (NG.Geometry c in parts)
                        {
                            IEnumerable<NG.Geometry> lines = c is NG.Polygon ? Components(c.Boundary) : new[] { c };
                            foreach (NG.LineString ls in lines.OfType<NG.LineString>())
                            {
                                var path = new PathClass();
                                path.Pts.AddRange(ls.Coordinates.Select(V));
                                pl.Parts.Add(path);
                            }
                        }
                        result = pl;
                        break;
                    }
                case esriGeometryType.esriGeometryPolygon:
                case esriGeometryType.esriGeometryRing:
                    {
                        var pg = new PolygonClass();
                        foreach (NG.Polygon poly in parts.OfType<NG.Polygon>())
                        {
                            pg.Parts.Add(OrientedRing(poly.ExteriorRing.Coordinates, true));
                            foreach (NG.LineString hole in poly.InteriorRings)
                            {
                                pg.Parts.Add(OrientedRing(hole.Coordinates, false));
                            }
                        }
                        result = pg;
                        break;
                    }
                case esriGeometryType.esriGeometryEnvelope:
                    {
                        var e = new EnvelopeClass();
                        foreach (NG.Coordinate c in g.Coordinates)
                        {
                            e.Include(V(c));
                        }
                        result = e;
                        break;
                    }
                default:
                    throw new NotImplementedException("No stand-in form for a " + type + " result.");
            }
            SetOwner(result, template);
            return result;
        }

        private static void SetOwner(GeometryBase g, GeometryBase template)
        {
            g.SpatialReference = template?.SpatialReference;
            g.ZAware = template != null && template.ZAware;
            if (g is MultipartBase m)
            {
                foreach (GeometryBase p in m.Parts)
                {
                    SetOwner(p, template);
                }
            }
        }

        /// <summary>An exterior ring runs clockwise, an interior one counter-clockwise.</summary>
        private static RingClass OrientedRing(NG.Coordinate[] coords, bool exterior)
        {
            bool ccw = NetTopologySuite.Algorithm.Orientation.IsCCW(coords);
            var ring = new RingClass();
            ring.Pts.AddRange(coords.Select(V));
            if (ccw == exterior)
            {
                ring.Pts.Reverse();
            }
            return ring;
        }

        /// <summary>
        /// ITopologicalOperator.Intersect. Dimension 0 gives the points where the two meet (area
        /// outlines count), ordered along the linear operand from its start, with Z taken from
        /// this geometry where it has Z there, else from the other; 1 a polyline; 2 a polygon.
        /// </summary>
        public static GeometryBase Intersect(GeometryBase a, GeometryBase b, esriGeometryDimension dimension)
        {
            NG.Geometry ga = ToNts(a, true);
            NG.Geometry gb = ToNts(b, true);
            switch (dimension)
            {
                case esriGeometryDimension.esriGeometry0Dimension:
                    {
                        NG.Geometry la = ga is NG.IPolygonal ? ga.Boundary : ga;
                        NG.Geometry lb = gb is NG.IPolygonal ? gb.Boundary : gb;
                        var found = new List<Vtx>();
                        foreach (NG.Geometry c in Components(la.Intersection(lb)))
                        {
                            IEnumerable<NG.Coordinate> coords = c is NG.LineString ls
                                ? new[] { ls.StartPoint.Coordinate, ls.EndPoint.Coordinate }
                                : c.Coordinates;
                            foreach (NG.Coordinate co in coords)
                            {
                                double z = Distance3D.ZAt(a, co.X, co.Y);
                                found.Add(new Vtx(co.X, co.Y, double.IsNaN(z) ? Distance3D.ZAt(b, co.X, co.Y) : z, double.NaN));
                            }
                        }
                        GeometryBase line = IsLinear(b) || !IsLinear(a) ? b : a;
                        var m = new MultipointClass();
                        m.Pts.AddRange(found.OrderBy(v => Distance3D.Along(line, v.X, v.Y)));
                        SetOwner(m, a);
                        return m;
                    }
                case esriGeometryDimension.esriGeometry1Dimension:
                    return FromNts(ga.Intersection(gb), esriGeometryType.esriGeometryPolyline, a);
                default:
                    return FromNts(ga.Intersection(gb), esriGeometryType.esriGeometryPolygon, a);
            }
        }

        private static bool IsLinear(GeometryBase g)
        {
            return g is PolylineClass || g is PathClass || g is LineClass;
        }

        /// <summary>IArea.QueryLabelPoint: a point inside the area.</summary>
        public static void LabelPoint(GeometryBase g, IPoint labelPoint)
        {
            NG.Geometry n = ToNts(g, true);
            if (n.IsEmpty)
            {
                labelPoint.SetEmpty();
                return;
            }
            NG.Point p = n.InteriorPoint;
            labelPoint.PutCoords(p.X, p.Y);
        }
    }

    /// <summary>3-D distances from a point to the stand-in's geometries.</summary>
    internal static class Distance3D
    {
        public static double Between(GeometryBase a, GeometryBase b)
        {
            if (a is Point pa && !pa.IsEmpty)
            {
                return From(b, Vtx.Of(pa));
            }
            if (b is Point pb && !pb.IsEmpty)
            {
                return From(a, Vtx.Of(pb));
            }
            // This throws unless one operand is a non-empty point. ArcObjects'
            // IProximityOperator3D also measures the distance between two lines, two areas or two
            // multipatches.
            throw new NotImplementedException("3-D distance is implemented between a point and a geometry.");
        }

        private static double Z(double z)
        {
            return double.IsNaN(z) ? 0 : z;
        }

        private static double Dist(Vtx a, Vtx b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = Z(a.Z) - Z(b.Z);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static double Segment(Vtx p, Vtx a, Vtx b)
        {
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = Z(b.Z) - Z(a.Z);
            double len2 = ux * ux + uy * uy + uz * uz;
            double t = len2 == 0 ? 0 : ((p.X - a.X) * ux + (p.Y - a.Y) * uy + (Z(p.Z) - Z(a.Z)) * uz) / len2;
            t = Math.Max(0, Math.Min(1, t));
            return Dist(p, new Vtx(a.X + ux * t, a.Y + uy * t, Z(a.Z) + uz * t, double.NaN));
        }

        private static double Triangle(Vtx p, Vtx a, Vtx b, Vtx c)
        {
            double e1x = b.X - a.X, e1y = b.Y - a.Y, e1z = Z(b.Z) - Z(a.Z);
            double e2x = c.X - a.X, e2y = c.Y - a.Y, e2z = Z(c.Z) - Z(a.Z);
            double nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
            double n2 = nx * nx + ny * ny + nz * nz;
            double edges = Math.Min(Segment(p, a, b), Math.Min(Segment(p, b, c), Segment(p, c, a)));
            if (n2 == 0)
            {
                return edges;
            }
            double d = ((p.X - a.X) * nx + (p.Y - a.Y) * ny + (Z(p.Z) - Z(a.Z)) * nz) / n2;
            double qx = p.X - d * nx - a.X, qy = p.Y - d * ny - a.Y, qz = Z(p.Z) - d * nz - Z(a.Z);
            double d00 = e1x * e1x + e1y * e1y + e1z * e1z, d01 = e1x * e2x + e1y * e2y + e1z * e2z;
            double d11 = e2x * e2x + e2y * e2y + e2z * e2z;
            double d20 = qx * e1x + qy * e1y + qz * e1z, d21 = qx * e2x + qy * e2y + qz * e2z;
            double den = d00 * d11 - d01 * d01;
            double v = (d11 * d20 - d01 * d21) / den, w = (d00 * d21 - d01 * d20) / den;
            if (v >= 0 && w >= 0 && v + w <= 1)
            {
                return Math.Abs(d) * Math.Sqrt(n2);
            }
            return edges;
        }

        private static double Segments(Vtx p, IEnumerable<List<Vtx>> lines, bool closed)
        {
            double best = double.PositiveInfinity;
            foreach (List<Vtx> pts in lines)
            {
                if (pts.Count == 1)
                {
                    best = Math.Min(best, Dist(p, pts[0]));
                }
                for (int i = 1; i < pts.Count; i++)
                {
                    best = Math.Min(best, Segment(p, pts[i - 1], pts[i]));
                }
                if (closed && pts.Count > 2)
                {
                    best = Math.Min(best, Segment(p, pts[pts.Count - 1], pts[0]));
                }
            }
            return best;
        }

        /// <summary>Distance to an area: to its plane when the point lies over it, else to its outline.</summary>
        private static double Area(Vtx p, GeometryBase area, List<List<Vtx>> rings)
        {
            double outline = Segments(p, rings, true);
            if (!NtsBridge.ToNts(area, true).Covers(new NG.Point(p.X, p.Y)))
            {
                return outline;
            }
            return Math.Min(outline, Math.Abs(Z(p.Z) - Z(ZOnPlane(rings, p.X, p.Y))));
        }

        /// <summary>The Z of the plane through the first ring (Newell's normal) at x, y.</summary>
        private static double ZOnPlane(List<List<Vtx>> rings, double x, double y)
        {
            if (rings.Count == 0 || rings[0].Count < 3)
            {
                return double.NaN;
            }
            List<Vtx> r = rings[0];
            double nx = 0, ny = 0, nz = 0, cx = 0, cy = 0, cz = 0;
            for (int i = 0; i < r.Count; i++)
            {
                Vtx a = r[i], b = r[(i + 1) % r.Count];
                nx += (a.Y - b.Y) * (Z(a.Z) + Z(b.Z));
                ny += (Z(a.Z) - Z(b.Z)) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
                cx += a.X;
                cy += a.Y;
                cz += Z(a.Z);
            }
            cx /= r.Count;
            cy /= r.Count;
            cz /= r.Count;
            if (nz == 0)
            {
                return double.NaN;
            }
            return cz - (nx * (x - cx) + ny * (y - cy)) / nz;
        }

        private static double From(GeometryBase g, Vtx p)
        {
            switch (g)
            {
                case Point q:
                    return q.IsEmpty ? double.NaN : Dist(p, Vtx.Of(q));
                case Envelope e:
                    {
                        double dx = Math.Max(0, Math.Max(e.XMin - p.X, p.X - e.XMax));
                        double dy = Math.Max(0, Math.Max(e.YMin - p.Y, p.Y - e.YMax));
                        double dz = double.IsNaN(e.ZMin) ? 0 : Math.Max(0, Math.Max(e.ZMin - Z(p.Z), Z(p.Z) - e.ZMax));
                        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    }
                case LineClass l:
                    return Segment(p, l.From, l.To);
                case MultipointClass m:
                    return m.Pts.Count == 0 ? double.NaN : m.Pts.Min(v => Dist(p, v));
                case PathClass path:
                    return Segments(p, new[] { path.Pts }, false);
                case RingClass ring:
                    return Area(p, ring, new List<List<Vtx>> { ring.Pts });
                case PolylineClass pl:
                    return Segments(p, pl.PointParts.Select(x => x.Pts), false);
                case PolygonClass pg:
                    return Area(p, pg, pg.PointParts.Select(x => x.Pts).ToList());
                case MultiPatchClass mp:
                    {
                        double best = double.PositiveInfinity;
                        foreach (Vtx[] t in mp.Triangles())
                        {
                            best = Math.Min(best, Triangle(p, t[0], t[1], t[2]));
                        }
                        foreach (RingClass r in mp.Parts.OfType<RingClass>())
                        {
                            best = Math.Min(best, Area(p, r, new List<List<Vtx>> { r.Pts }));
                        }
                        return best;
                    }
                case MultipartBase bag:
                    return bag.Parts.Count == 0 ? double.NaN : bag.Parts.Min(x => From(x, p));
            }
            throw new NotImplementedException("3-D distance to " + g.GetType().Name);
        }

        /// <summary>The Z at x, y along the nearest segment of a geometry (NaN when it has none).</summary>
        public static double ZAt(GeometryBase g, double x, double y)
        {
            double z, along;
            Nearest(g, x, y, out z, out along);
            return z;
        }

        /// <summary>A part's points; a ring's with its first point again at the end.</summary>
        private static List<Vtx> Closed(PointCollectionBase part)
        {
            List<Vtx> pts = part.Pts;
            if (part is RingClass && pts.Count > 2 && (pts[0].X != pts[pts.Count - 1].X || pts[0].Y != pts[pts.Count - 1].Y))
            {
                pts = new List<Vtx>(pts) { pts[0] };
            }
            return pts;
        }

        /// <summary>The distance along a geometry's segments (parts in order) to the point nearest x, y.</summary>
        public static double Along(GeometryBase g, double x, double y)
        {
            double z, along;
            Nearest(g, x, y, out z, out along);
            return along;
        }

        private static void Nearest(GeometryBase g, double x, double y, out double z, out double along)
        {
            double best = double.PositiveInfinity;
            double walked = 0;
            z = double.NaN;
            along = 0;
            IEnumerable<List<Vtx>> lines = g is MultipartBase m ? m.PointParts.Select(Closed)
                : new[] { g is PointCollectionBase pc ? Closed(pc) : g.Vertices().ToList() };
            foreach (List<Vtx> pts in lines)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    Vtx a = pts[i];
                    Vtx b = i + 1 < pts.Count ? pts[i + 1] : a;
                    double ux = b.X - a.X, uy = b.Y - a.Y;
                    double len2 = ux * ux + uy * uy;
                    double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * ux + (y - a.Y) * uy) / len2));
                    double px = a.X + ux * t - x, py = a.Y + uy * t - y;
                    double d = px * px + py * py;
                    if (d < best)
                    {
                        best = d;
                        z = a.Z + (b.Z - a.Z) * t;
                        along = walked + Math.Sqrt(len2) * t;
                    }
                    walked += Math.Sqrt(len2);
                }
            }
        }
    }
}
