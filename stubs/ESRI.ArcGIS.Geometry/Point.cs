// Stand-in for the host's object library: ESRI.ArcGIS.Geometry, points, pixel points, vectors and rays.
using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.Geometry
{
    public interface IPoint : IGeometry
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
        double M { get; set; }
        void PutCoords(double x, double y);
        void QueryCoords(out double x, out double y);
    }

    /// <summary>A point; a new one is empty (NaN coordinates) until X and Y are set.</summary>
    public class Point : GeometryBase, IPoint
    {
        public Point()
        {
            X = double.NaN;
            Y = double.NaN;
            Z = double.NaN;
            M = double.NaN;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public double M { get; set; }

        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryPoint; }
        }

        public override bool IsEmpty
        {
            get { return double.IsNaN(X) || double.IsNaN(Y); }
        }

        public override void SetEmpty()
        {
            X = double.NaN;
            Y = double.NaN;
            Z = double.NaN;
            M = double.NaN;
        }

        public void PutCoords(double x, double y)
        {
            X = x;
            Y = y;
        }

        public void QueryCoords(out double x, out double y)
        {
            x = X;
            y = Y;
        }

        internal void Set(Vtx v)
        {
            X = v.X;
            Y = v.Y;
            Z = v.Z;
            M = v.M;
        }

        internal static Point Make(Vtx v, GeometryBase owner)
        {
            var p = new PointClass();
            p.Set(v);
            if (owner != null)
            {
                p.SpatialReference = owner.SpatialReference;
                p.ZAware = owner.ZAware;
            }
            return p;
        }

        internal override IEnumerable<Vtx> Vertices()
        {
            if (!IsEmpty)
            {
                yield return Vtx.Of(this);
            }
        }

        internal override void MapVertices(Func<Vtx, Vtx> f)
        {
            if (!IsEmpty)
            {
                Set(f(Vtx.Of(this)));
            }
        }

        internal override GeometryBase CopyCore()
        {
            var p = new PointClass();
            p.Set(Vtx.Of(this));
            return p;
        }

        internal override void AssignFrom(GeometryBase other)
        {
            SetEmpty();
            foreach (Vtx v in other.Vertices())
            {
                Set(v);
                break;
            }
        }
    }

    public class PointClass : Point
    {
    }

    /// <summary>A pair of numbers, used for pixel positions and sizes.</summary>
    public interface IPnt
    {
        double X { get; set; }
        double Y { get; set; }
    }

    public class PntClass : IPnt
    {
        public double X { get; set; }

        public double Y { get; set; }
    }

    public interface IVector3D
    {
        double XComponent { get; set; }
        double YComponent { get; set; }
        double ZComponent { get; set; }
        double Magnitude { get; set; }
        double Azimuth { get; set; }
        void SetComponents(double x, double y, double z);
        void ConstructDifference(IPoint point1, IPoint point2);
        double DotProduct(IVector3D other);
    }

    /// <summary>A 3-D vector. Azimuth is the horizontal angle in radians, clockwise from +Y (north).</summary>
    public class Vector3DClass : IVector3D
    {
        public double XComponent { get; set; }

        public double YComponent { get; set; }

        public double ZComponent { get; set; }

        public double Magnitude
        {
            get { return Math.Sqrt(XComponent * XComponent + YComponent * YComponent + ZComponent * ZComponent); }
            set
            {
                double m = Magnitude;
                if (m > 0)
                {
                    double f = value / m;
                    XComponent *= f;
                    YComponent *= f;
                    ZComponent *= f;
                }
            }
        }

        public double Azimuth
        {
            get
            {
                double a = Math.Atan2(XComponent, YComponent);
                return a < 0 ? a + 2 * Math.PI : a;
            }
            set
            {
                double h = Math.Sqrt(XComponent * XComponent + YComponent * YComponent);
                XComponent = h * Math.Sin(value);
                YComponent = h * Math.Cos(value);
            }
        }

        public void SetComponents(double x, double y, double z)
        {
            XComponent = x;
            YComponent = y;
            ZComponent = z;
        }

        /// <summary>The vector from point2 to point1 (point1 - point2); a missing Z counts as 0.</summary>
        public void ConstructDifference(IPoint point1, IPoint point2)
        {
            XComponent = point1.X - point2.X;
            YComponent = point1.Y - point2.Y;
            double z = point1.Z - point2.Z;
            ZComponent = double.IsNaN(z) ? 0 : z;
        }

        public double DotProduct(IVector3D other)
        {
            return XComponent * other.XComponent + YComponent * other.YComponent + ZComponent * other.ZComponent;
        }
    }

    /// <summary>
    /// This IRay has only Origin and Vector, and both stay null until set. The ArcObjects IRay has
    /// further members for querying the ray.
    /// </summary>
    public interface IRay
    {
        IPoint Origin { get; set; }
        IVector3D Vector { get; set; }
    }

    public class RayClass : IRay
    {
        public IPoint Origin { get; set; }

        public IVector3D Vector { get; set; }
    }
}
