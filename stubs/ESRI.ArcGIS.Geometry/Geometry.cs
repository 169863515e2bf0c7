// Stand-in for the host's object library: ESRI.ArcGIS.Geometry, geometry area.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geometry
{
    public enum esriGeometryType
    {
        esriGeometryPoint = 1,
        esriGeometryMultipoint = 2,
        esriGeometryPolyline = 3,
        esriGeometryPolygon = 4,
        esriGeometryEnvelope = 5,
        esriGeometryPath = 6,
        esriGeometryRing = 7,
        esriGeometryLine = 8,
        esriGeometryMultiPatch = 9,
        esriGeometryTriangleStrip = 10,
        esriGeometryTriangles = 11,
        esriGeometryBag = 12,
        esriGeometryTriangleFan = 13
    }

    /// <summary>
    /// In ArcObjects these members are 1, 2 and 4, and that enum also has NoDimension, 25Dimension
    /// and 3Dimension. Here the values are 0, 1 and 2.
    /// </summary>
    public enum esriGeometryDimension
    {
        esriGeometry0Dimension = 0,
        esriGeometry1Dimension = 1,
        esriGeometry2Dimension = 2
    }

    public enum esriPatchType
    {
        esriPatchTypeTriangleStrip = 0,
        esriPatchTypeTriangles = 1,
        esriPatchTypeOuterRing = 2,
        esriPatchTypeInnerRing = 3,
        esriPatchTypeTriangleFan = 4
    }

    public enum esriSegmentExtension
    {
        esriNoExtension = 0
    }

    public interface IGeometry
    {
        esriGeometryType GeometryType { get; }
        IEnvelope Envelope { get; }
        bool IsEmpty { get; }
        ISpatialReference SpatialReference { get; set; }
        void SetEmpty();
        void Project(ISpatialReference spatialReference);
    }

    public interface IZAware
    {
        bool ZAware { get; set; }
    }

    public interface IZ
    {
        void SetConstantZ(double z);
    }

    public interface IZCollection
    {
        void OffsetZs(double offset);
    }

    public interface IArea
    {
        double Area { get; }
        void QueryLabelPoint(IPoint labelPoint);
    }

    /// <summary>
    /// The ArcObjects interface also has members such as Boundary, ConvexHull, Cut, Difference and
    /// IsSimple, which this stub leaves out.
    /// </summary>
    public interface ITopologicalOperator
    {
        IGeometry Buffer(double distance);
        void Clip(IEnvelope clipperEnvelope);
        IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension);
        void Simplify();
        IGeometry Union(IGeometry other);
    }

    public interface IRelationalOperator
    {
        bool Disjoint(IGeometry other);
    }

    public interface IRelationalOperator3D2
    {
        bool IsNear3D(IGeometry other, double distance);
    }

    public interface IProximityOperator3D
    {
        double ReturnDistance3D(IGeometry other);
    }

    public interface ITransform3D
    {
        IGeometry ProjectToPlane(IPoint planarOrigin, IVector3D planarPositiveX, IVector3D planarNorm);
    }

    /// <summary>One vertex: X, Y, Z and M (NaN where unset).</summary>
    internal struct Vtx
    {
        public double X, Y, Z, M;

        public Vtx(double x, double y, double z, double m)
        {
            X = x; Y = y; Z = z; M = m;
        }

        public static Vtx Of(IPoint p)
        {
            return new Vtx(p.X, p.Y, p.Z, p.M);
        }

        public static Vtx Lerp(Vtx a, Vtx b, double t)
        {
            return new Vtx(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, a.M + (b.M - a.M) * t);
        }
    }

    /// <summary>
    /// The stand-in's shared base of every geometry class: spatial reference, Z awareness, cloning
    /// and the operators that work on any geometry (2-D ones through NetTopologySuite, 3-D ones here).
    /// </summary>
    public abstract class GeometryBase : IGeometry, IClone, IZAware, ITopologicalOperator, IRelationalOperator,
        IRelationalOperator3D2, IProximityOperator3D, ISpatialIndex
    {
        internal GeometryBase()
        {
        }

        public ISpatialReference SpatialReference { get; set; }

        public bool ZAware { get; set; }

        public bool AllowIndexing { get; set; }

        public abstract esriGeometryType GeometryType { get; }

        public abstract bool IsEmpty { get; }

        public abstract void SetEmpty();

        public IEnvelope Envelope
        {
            get { return ComputeEnvelope(); }
        }

        /// <summary>All vertices, in order (an envelope gives its two corners).</summary>
        internal abstract IEnumerable<Vtx> Vertices();

        /// <summary>Replaces every vertex by f(vertex), in place.</summary>
        internal abstract void MapVertices(Func<Vtx, Vtx> f);

        /// <summary>A deep copy without spatial reference and Z flag (Clone adds them).</summary>
        internal abstract GeometryBase CopyCore();

        /// <summary>Takes over the content of a geometry of the same kind (in-place operations).</summary>
        internal abstract void AssignFrom(GeometryBase other);

        internal virtual IEnvelope ComputeEnvelope()
        {
            var env = new EnvelopeClass();
            foreach (Vtx v in Vertices())
            {
                env.Include(v);
            }
            env.SpatialReference = SpatialReference;
            env.ZAware = ZAware;
            return env;
        }

        public IClone Clone()
        {
            return Copy();
        }

        internal GeometryBase Copy()
        {
            GeometryBase g = CopyCore();
            g.SpatialReference = SpatialReference;
            g.ZAware = ZAware;
            return g;
        }

        // IZ and IZCollection of the point and part collections.

        public void SetConstantZ(double z)
        {
            MapVertices(v => new Vtx(v.X, v.Y, z, v.M));
        }

        public void OffsetZs(double offset)
        {
            MapVertices(v => new Vtx(v.X, v.Y, v.Z + offset, v.M));
        }

        public virtual void Project(ISpatialReference spatialReference)
        {
            if (spatialReference != null && SpatialReference != null && !IsEmpty
                && !WktSpatialReference.SameWkt(SpatialReference, spatialReference))
            {
                ISpatialReference from = SpatialReference;
                MapVertices(v =>
                {
                    WktSpatialReference.Transform(from, spatialReference, ref v.X, ref v.Y);
                    return v;
                });
            }
            SpatialReference = spatialReference;
        }

        internal static GeometryBase From(IGeometry g)
        {
            if (g == null)
            {
                return null;
            }
            if (g is GeometryBase b)
            {
                return b;
            }
            throw new ArgumentException("Not a geometry of the stand-in: " + g.GetType().FullName);
        }

        // ITopologicalOperator: handed to NetTopologySuite.

        public IGeometry Buffer(double distance)
        {
            return NtsBridge.FromNts(NtsBridge.ToNts(this, true).Buffer(distance), esriGeometryType.esriGeometryPolygon, this);
        }

        public void Clip(IEnvelope clipperEnvelope)
        {
            Envelope env = (Envelope)clipperEnvelope;
            if (IsEmpty)
            {
                return;
            }
            if (env == null || env.IsEmpty)
            {
                SetEmpty();
                return;
            }
            var clipped = NtsBridge.ToNts(this, true).Intersection(NtsBridge.ToNts(env, true));
            AssignFrom(NtsBridge.FromNts(clipped, GeometryType, this));
        }

        public IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension)
        {
            return NtsBridge.Intersect(this, From(other), resultDimension);
        }

        /// <summary>
        /// This is an empty body, so the geometry is left as it is. ArcObjects' Simplify changes
        /// the geometry to make it topologically correct, for example by fixing ring orientation
        /// and removing self-intersections.
        /// </summary>
        public virtual void Simplify()
        {
        }

        public IGeometry Union(IGeometry other)
        {
            GeometryBase o = From(other);
            var result = NtsBridge.ToNts(this, true).Union(NtsBridge.ToNts(o, true));
            esriGeometryType type = GeometryType == esriGeometryType.esriGeometryPoint ? esriGeometryType.esriGeometryMultipoint : GeometryType;
            return NtsBridge.FromNts(result, type, this);
        }

        // IRelationalOperator.

        public bool Disjoint(IGeometry other)
        {
            GeometryBase o = From(other);
            if (o == null || o.IsEmpty || IsEmpty)
            {
                return true;
            }
            Envelope a = (Envelope)Envelope;
            Envelope b = (Envelope)o.Envelope;
            if (a.XMax < b.XMin || b.XMax < a.XMin || a.YMax < b.YMin || b.YMax < a.YMin)
            {
                return true;
            }
            if ((this is Envelope || this is Point) && (o is Envelope || o is Point))
            {
                return false;
            }
            return !NtsBridge.ToNts(this, true).Intersects(NtsBridge.ToNts(o, true));
        }

        // 3-D operators, done here.

        public double ReturnDistance3D(IGeometry other)
        {
            return Distance3D.Between(this, From(other));
        }

        public bool IsNear3D(IGeometry other, double distance)
        {
            return ReturnDistance3D(other) <= distance;
        }
    }
}
