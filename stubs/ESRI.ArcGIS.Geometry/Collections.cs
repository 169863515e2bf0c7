// Stand-in for the host's object library: ESRI.ArcGIS.Geometry, point and geometry collections.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ESRI.ArcGIS.Geometry
{
    public interface IPointCollection
    {
        int PointCount { get; }
        IPoint get_Point(int index);
        void QueryPoint(int index, IPoint point);
        void AddPoint(IPoint point);
        void AddPoint(IPoint point, ref object before, ref object after);
        void AddPoint(IPoint point, object before, object after);
        void RemovePoints(int index, int count);
    }

    public interface IGeometryCollection
    {
        int GeometryCount { get; }
        IGeometry get_Geometry(int index);
        void AddGeometry(IGeometry geometry);
        void AddGeometry(IGeometry geometry, ref object before, ref object after);
        void AddGeometry(IGeometry geometry, object before, object after);
        void AddGeometryCollection(IGeometryCollection geometries);
    }

    /// <summary>
    /// Where an added point or part goes: before the index in 'before', else after the index in
    /// 'after', else at the end (Type.Missing or null).
    /// </summary>
    internal static class Placement
    {
        public static int IndexFor(int count, object before, object after)
        {
            if (before != null && before != Type.Missing)
            {
                return Math.Max(0, Math.Min(count, Convert.ToInt32(before)));
            }
            if (after != null && after != Type.Missing)
            {
                return Math.Max(0, Math.Min(count, Convert.ToInt32(after) + 1));
            }
            return count;
        }
    }

    /// <summary>
    /// The stand-in's shared base of single-part point sequences (paths, rings, multipoints,
    /// triangle strips, triangles). Added points are copied; get_Point returns a copy.
    /// </summary>
    public abstract class PointCollectionBase : GeometryBase, IPointCollection, IZ, IZCollection
    {
        internal readonly List<Vtx> Pts = new List<Vtx>();

        internal PointCollectionBase()
        {
        }

        public int PointCount
        {
            get { return Pts.Count; }
        }

        public override bool IsEmpty
        {
            get { return Pts.Count == 0; }
        }

        public override void SetEmpty()
        {
            Pts.Clear();
        }

        public IPoint get_Point(int index)
        {
            return Point.Make(Pts[index], this);
        }

        public void QueryPoint(int index, IPoint point)
        {
            Vtx v = Pts[index];
            point.X = v.X;
            point.Y = v.Y;
            point.Z = v.Z;
            point.M = v.M;
        }

        public void AddPoint(IPoint point)
        {
            Pts.Add(Vtx.Of(point));
        }

        public void AddPoint(IPoint point, ref object before, ref object after)
        {
            Pts.Insert(Placement.IndexFor(Pts.Count, before, after), Vtx.Of(point));
        }

        public void AddPoint(IPoint point, object before, object after)
        {
            AddPoint(point, ref before, ref after);
        }

        public void RemovePoints(int index, int count)
        {
            Pts.RemoveRange(index, count);
        }

        internal override IEnumerable<Vtx> Vertices()
        {
            return Pts;
        }

        internal override void MapVertices(Func<Vtx, Vtx> f)
        {
            for (int i = 0; i < Pts.Count; i++)
            {
                Pts[i] = f(Pts[i]);
            }
        }

        internal abstract PointCollectionBase NewEmpty();

        internal override GeometryBase CopyCore()
        {
            PointCollectionBase c = NewEmpty();
            c.Pts.AddRange(Pts);
            return c;
        }

        internal override void AssignFrom(GeometryBase other)
        {
            Pts.Clear();
            Pts.AddRange(other.Vertices());
        }

        /// <summary>Length in X and Y of the segments between consecutive points.</summary>
        internal double Length2D
        {
            get
            {
                double len = 0;
                for (int i = 1; i < Pts.Count; i++)
                {
                    len += Dist2D(Pts[i - 1], Pts[i]);
                }
                return len;
            }
        }

        internal static double Dist2D(Vtx a, Vtx b)
        {
            return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }

        /// <summary>Signed shoelace area, positive when counter-clockwise.</summary>
        internal double SignedArea
        {
            get
            {
                double s = 0;
                int n = Pts.Count;
                for (int i = 0; i < n; i++)
                {
                    Vtx a = Pts[i];
                    Vtx b = Pts[(i + 1) % n];
                    s += a.X * b.Y - b.X * a.Y;
                }
                return s / 2;
            }
        }

        /// <summary>Adds points so that no segment is longer than maxSegmentLength (in X and Y).</summary>
        internal void Densify(double maxSegmentLength)
        {
            if (maxSegmentLength <= 0 || Pts.Count < 2)
            {
                return;
            }
            var result = new List<Vtx> { Pts[0] };
            for (int i = 1; i < Pts.Count; i++)
            {
                Vtx a = Pts[i - 1];
                Vtx b = Pts[i];
                int n = (int)Math.Ceiling(Dist2D(a, b) / maxSegmentLength);
                for (int k = 1; k < n; k++)
                {
                    result.Add(Vtx.Lerp(a, b, (double)k / n));
                }
                result.Add(b);
            }
            Pts.Clear();
            Pts.AddRange(result);
        }
    }

    /// <summary>
    /// The stand-in's shared base of multi-part geometries (polylines, polygons, multipatches,
    /// bags). Parts are copied when added; get_Geometry returns the stored part. As a point
    /// collection it covers the points of all parts, and added points go to the last part.
    /// </summary>
    public abstract class MultipartBase : GeometryBase, IGeometryCollection, IPointCollection, IZ, IZCollection
    {
        internal readonly List<GeometryBase> Parts = new List<GeometryBase>();

        internal MultipartBase()
        {
        }

        public int GeometryCount
        {
            get { return Parts.Count; }
        }

        public override bool IsEmpty
        {
            get { return Parts.All(p => p.IsEmpty); }
        }

        public override void SetEmpty()
        {
            Parts.Clear();
        }

        public IGeometry get_Geometry(int index)
        {
            return Parts[index];
        }

        public void AddGeometry(IGeometry geometry)
        {
            object missing = Type.Missing;
            AddGeometry(geometry, ref missing, ref missing);
        }

        public void AddGeometry(IGeometry geometry, ref object before, ref object after)
        {
            GeometryBase part = AdaptPart(From(geometry).Copy());
            part.SpatialReference = SpatialReference;
            Parts.Insert(Placement.IndexFor(Parts.Count, before, after), part);
        }

        public void AddGeometry(IGeometry geometry, object before, object after)
        {
            AddGeometry(geometry, ref before, ref after);
        }

        public void AddGeometryCollection(IGeometryCollection geometries)
        {
            for (int i = 0; i < geometries.GeometryCount; i++)
            {
                AddGeometry(geometries.get_Geometry(i));
            }
        }

        /// <summary>Turns an added geometry into a part of the right kind (a path into a ring, ...).</summary>
        internal virtual GeometryBase AdaptPart(GeometryBase part)
        {
            return part;
        }

        /// <summary>The part itself when it is a T, else a T through its points.</summary>
        internal static T PartOf<T>(GeometryBase part) where T : PointCollectionBase, new()
        {
            if (part is T)
            {
                return (T)part;
            }
            var t = new T { SpatialReference = part.SpatialReference, ZAware = part.ZAware };
            t.Pts.AddRange(part.Vertices());
            return t;
        }

        /// <summary>The part that AddPoint starts when the geometry has none.</summary>
        internal abstract PointCollectionBase NewPart();

        internal abstract MultipartBase NewEmpty();

        internal IEnumerable<PointCollectionBase> PointParts
        {
            get { return Parts.OfType<PointCollectionBase>(); }
        }

        public int PointCount
        {
            get { return PointParts.Sum(p => p.PointCount); }
        }

        private PointCollectionBase Locate(ref int index)
        {
            foreach (PointCollectionBase p in PointParts)
            {
                if (index < p.PointCount)
                {
                    return p;
                }
                index -= p.PointCount;
            }
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        public IPoint get_Point(int index)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            PointCollectionBase part = Locate(ref index);
            return Point.Make(part.Pts[index], this);
        }

        public void QueryPoint(int index, IPoint point)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            PointCollectionBase part = Locate(ref index);
            part.QueryPoint(index, point);
        }

        private PointCollectionBase LastPart()
        {
            if (Parts.Count == 0 || !(Parts[Parts.Count - 1] is PointCollectionBase))
            {
                PointCollectionBase part = NewPart();
                part.SpatialReference = SpatialReference;
                Parts.Add(part);
            }
            return (PointCollectionBase)Parts[Parts.Count - 1];
        }

        public void AddPoint(IPoint point)
        {
            LastPart().AddPoint(point);
        }

        public void AddPoint(IPoint point, ref object before, ref object after)
        {
            // Here before and after are indexes within the last part only. ArcObjects reads them
            // as positions in the point sequence of the whole polyline or polygon, counted across
            // all its parts.
            LastPart().AddPoint(point, ref before, ref after);
        }

        public void AddPoint(IPoint point, object before, object after)
        {
            LastPart().AddPoint(point, ref before, ref after);
        }

        public void RemovePoints(int index, int count)
        {
            for (int k = 0; k < count; k++)
            {
                int i = index;
                PointCollectionBase part = Locate(ref i);
                part.Pts.RemoveAt(i);
            }
        }

        internal override IEnumerable<Vtx> Vertices()
        {
            return Parts.SelectMany(p => p.Vertices());
        }

        internal override void MapVertices(Func<Vtx, Vtx> f)
        {
            foreach (GeometryBase p in Parts)
            {
                p.MapVertices(f);
            }
        }

        public override void Project(ISpatialReference spatialReference)
        {
            base.Project(spatialReference);
            foreach (GeometryBase p in Parts)
            {
                p.SpatialReference = spatialReference;
            }
        }

        internal override GeometryBase CopyCore()
        {
            MultipartBase c = NewEmpty();
            foreach (GeometryBase p in Parts)
            {
                c.Parts.Add(p.Copy());
            }
            return c;
        }

        internal override void AssignFrom(GeometryBase other)
        {
            Parts.Clear();
            if (other is MultipartBase m)
            {
                Parts.AddRange(m.Parts);
            }
            else if (!other.IsEmpty)
            {
                Parts.Add(AdaptPart(other));
            }
        }

        /// <summary>Length in X and Y over all parts.</summary>
        public double Length
        {
            get { return PointParts.Sum(p => p.Length2D); }
        }

        /// <summary>The points of all parts, one after the other, as the curve's vertex sequence per part.</summary>
        private IEnumerable<List<Vtx>> Lines()
        {
            return PointParts.Where(p => p.Pts.Count > 0).Select(p => p.Pts);
        }

        /// <summary>
        /// The point at a distance along the curve (parts walked in order), with the direction of
        /// the segment it lies on. Distances outside the curve give its ends.
        /// </summary>
        internal bool PointAlong(double distance, bool asRatio, out Vtx at, out double dx, out double dy)
        {
            at = default(Vtx);
            dx = 1;
            dy = 0;
            double total = Length;
            List<List<Vtx>> lines = Lines().ToList();
            if (lines.Count == 0)
            {
                return false;
            }
            double d = asRatio ? distance * total : distance;
            Vtx last = default(Vtx);
            bool haveSegment = false;
            foreach (List<Vtx> pts in lines)
            {
                for (int i = 1; i < pts.Count; i++)
                {
                    Vtx a = pts[i - 1];
                    Vtx b = pts[i];
                    double len = PointCollectionBase.Dist2D(a, b);
                    if (len <= 0)
                    {
                        continue;
                    }
                    dx = (b.X - a.X) / len;
                    dy = (b.Y - a.Y) / len;
                    haveSegment = true;
                    if (d <= len)
                    {
                        at = Vtx.Lerp(a, b, Math.Max(0, d) / len);
                        return true;
                    }
                    d -= len;
                    last = b;
                }
            }
            at = haveSegment ? last : lines[0][0];
            return true;
        }

        /// <summary>
        /// This stub ignores the extension argument, so a distance past either end always gives
        /// that end. ArcObjects, given esriExtendTangents, extends the end segment to reach the
        /// requested distance.
        /// </summary>
        public void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint)
        {
            Vtx at;
            double dx, dy;
            if (!PointAlong(distanceAlongCurve, asRatio, out at, out dx, out dy))
            {
                outPoint.SetEmpty();
                return;
            }
            ((Point)outPoint).Set(at);
        }

        /// <summary>
        /// A line of the given length that starts at the point at the distance along the curve
        /// and runs at right angles to it, to the right of the direction of travel.
        /// </summary>
        public void QueryNormal(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, double length, ILine normal)
        {
            // As in QueryPoint, the extension argument is ignored: past either end the normal
            // starts at that end. ArcObjects, given esriExtendTangents, would extend the end
            // segment instead.
            Vtx at;
            double dx, dy;
            if (!PointAlong(distanceAlongCurve, asRatio, out at, out dx, out dy))
            {
                ((GeometryBase)normal).SetEmpty();
                return;
            }
            var line = (LineClass)normal;
            line.From = at;
            line.To = new Vtx(at.X + dy * length, at.Y - dx * length, at.Z, at.M);
            line.SpatialReference = SpatialReference;
        }

        /// <summary>
        /// This stub ignores maxDeviation and densifies straight segments by length alone. In
        /// ArcObjects, maxDeviation bounds how far densified curved segments may stray from the
        /// curve.
        /// </summary>
        public void Densify(double maxSegmentLength, double maxDeviation)
        {
            foreach (PointCollectionBase p in PointParts)
            {
                p.Densify(maxSegmentLength);
            }
        }
    }

    public interface IPolycurve : IGeometry
    {
        double Length { get; }
        void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint);
        void QueryNormal(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, double length, ILine normal);
        void Densify(double maxSegmentLength, double maxDeviation);
    }

    public interface IPolyline : IPolycurve
    {
    }

    public interface IPolygon : IPolycurve
    {
    }

    public interface IPolygon4 : IPolygon
    {
        IGeometry ExteriorRingBag { get; }
        IGeometry get_InteriorRingBag(IRing exteriorRing);
    }

    public interface IRing : IGeometry
    {
        bool IsExterior { get; }
    }

    public interface ILine : IGeometry
    {
        IPoint FromPoint { get; set; }
        IPoint ToPoint { get; set; }
    }

    public class PathClass : PointCollectionBase
    {
        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryPath; }
        }

        internal override PointCollectionBase NewEmpty()
        {
            return new PathClass();
        }
    }

    /// <summary>
    /// A ring; exterior rings run clockwise, interior ones counter-clockwise. In a multipatch a
    /// ring also keeps its patch type (outer or inner ring).
    /// </summary>
    public class RingClass : PointCollectionBase, IRing, IArea
    {
        internal esriPatchType PatchType = esriPatchType.esriPatchTypeOuterRing;

        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryRing; }
        }

        public bool IsExterior
        {
            get { return SignedArea <= 0; }
        }

        /// <summary>Positive for a clockwise (exterior) ring, negative for an interior one.</summary>
        public double Area
        {
            get { return -SignedArea; }
        }

        public void QueryLabelPoint(IPoint labelPoint)
        {
            NtsBridge.LabelPoint(this, labelPoint);
        }

        internal override PointCollectionBase NewEmpty()
        {
            return new RingClass { PatchType = PatchType };
        }
    }

    public class MultipointClass : PointCollectionBase
    {
        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryMultipoint; }
        }

        internal override PointCollectionBase NewEmpty()
        {
            return new MultipointClass();
        }
    }

    /// <summary>A two-point segment. FromPoint and ToPoint hand out and take copies.</summary>
    public class LineClass : GeometryBase, ILine
    {
        internal Vtx From = new Vtx(double.NaN, double.NaN, double.NaN, double.NaN);
        internal Vtx To = new Vtx(double.NaN, double.NaN, double.NaN, double.NaN);

        public IPoint FromPoint
        {
            get { return Point.Make(From, this); }
            set { From = Vtx.Of(value); }
        }

        public IPoint ToPoint
        {
            get { return Point.Make(To, this); }
            set { To = Vtx.Of(value); }
        }

        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryLine; }
        }

        public override bool IsEmpty
        {
            get { return double.IsNaN(From.X) || double.IsNaN(To.X); }
        }

        public override void SetEmpty()
        {
            From = To = new Vtx(double.NaN, double.NaN, double.NaN, double.NaN);
        }

        internal override IEnumerable<Vtx> Vertices()
        {
            if (!IsEmpty)
            {
                yield return From;
                yield return To;
            }
        }

        internal override void MapVertices(Func<Vtx, Vtx> f)
        {
            if (!IsEmpty)
            {
                From = f(From);
                To = f(To);
            }
        }

        internal override GeometryBase CopyCore()
        {
            return new LineClass { From = From, To = To };
        }

        internal override void AssignFrom(GeometryBase other)
        {
            SetEmpty();
            List<Vtx> v = other.Vertices().ToList();
            if (v.Count >= 2)
            {
                From = v[0];
                To = v[v.Count - 1];
            }
        }
    }

    public class PolylineClass : MultipartBase, IPolyline
    {
        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryPolyline; }
        }

        internal override PointCollectionBase NewPart()
        {
            return new PathClass();
        }

        internal override MultipartBase NewEmpty()
        {
            return new PolylineClass();
        }

        internal override GeometryBase AdaptPart(GeometryBase part)
        {
            return PartOf<PathClass>(part);
        }
    }

    /// <summary>
    /// A polygon made of rings. After Simplify each exterior ring runs clockwise and is followed
    /// by its interior rings, which run counter-clockwise.
    /// </summary>
    public class PolygonClass : MultipartBase, IPolygon4, IArea
    {
        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryPolygon; }
        }

        /// <summary>Sum of the ring areas: exterior rings count positive, interior ones negative.</summary>
        public double Area
        {
            get { return Parts.OfType<RingClass>().Sum(r => r.Area); }
        }

        public void QueryLabelPoint(IPoint labelPoint)
        {
            NtsBridge.LabelPoint(this, labelPoint);
        }

        public IGeometry ExteriorRingBag
        {
            get
            {
                var bag = new GeometryBag { SpatialReference = SpatialReference, ZAware = ZAware };
                bag.Parts.AddRange(Parts.OfType<RingClass>().Where(r => r.IsExterior));
                return bag;
            }
        }

        /// <summary>
        /// The interior rings that follow the given exterior ring. The ring is found by identity,
        /// or else by equal coordinates (a copy of one of this polygon's rings).
        /// </summary>
        public IGeometry get_InteriorRingBag(IRing exteriorRing)
        {
            var bag = new GeometryBag { SpatialReference = SpatialReference, ZAware = ZAware };
            int k = Parts.IndexOf((GeometryBase)exteriorRing);
            if (k < 0)
            {
                var ring = (RingClass)exteriorRing;
                k = Parts.FindIndex(p => p is RingClass r && r.Pts.SequenceEqual(ring.Pts));
            }
            if (k >= 0)
            {
                for (int i = k + 1; i < Parts.Count && Parts[i] is RingClass r && !r.IsExterior; i++)
                {
                    bag.Parts.Add(r);
                }
            }
            return bag;
        }

        /// <summary>Rebuilds the polygon as a valid one (through NetTopologySuite), rings oriented.</summary>
        public override void Simplify()
        {
            if (IsEmpty)
            {
                Parts.Clear();
                return;
            }
            AssignFrom(NtsBridge.FromNts(NtsBridge.ToNts(this, true), esriGeometryType.esriGeometryPolygon, this));
        }

        internal override PointCollectionBase NewPart()
        {
            return new RingClass();
        }

        internal override MultipartBase NewEmpty()
        {
            return new PolygonClass();
        }

        internal override GeometryBase AdaptPart(GeometryBase part)
        {
            return PartOf<RingClass>(part);
        }
    }

    /// <summary>A collection of geometries of any kind (the ring bags of a polygon).</summary>
    internal class GeometryBag : MultipartBase
    {
        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryBag; }
        }

        internal override PointCollectionBase NewPart()
        {
            return new MultipointClass();
        }

        internal override MultipartBase NewEmpty()
        {
            return new GeometryBag();
        }
    }
}
