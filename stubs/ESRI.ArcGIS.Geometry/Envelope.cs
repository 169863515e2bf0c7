// Stand-in for the host's object library: ESRI.ArcGIS.Geometry, envelopes.
using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.Geometry
{
    /// <summary>
    /// Only part of the ArcObjects IEnvelope interface is declared here. Members such as Expand,
    /// Offset, LowerLeft and UpperRight are absent.
    /// </summary>
    public interface IEnvelope : IGeometry
    {
        double XMin { get; set; }
        double XMax { get; set; }
        double YMin { get; set; }
        double YMax { get; set; }
        double ZMin { get; set; }
        double ZMax { get; set; }
        double Width { get; }
        double Height { get; }
        void PutCoords(double xMin, double yMin, double xMax, double yMax);
        void QueryCoords(out double xMin, out double yMin, out double xMax, out double yMax);
        void CenterAt(IPoint p);
        void Union(IEnvelope other);
    }

    public interface IEnvelopeGEN
    {
        double XMin { get; set; }
        double XMax { get; set; }
        double YMin { get; set; }
        double YMax { get; set; }
    }

    /// <summary>An axis-aligned box; empty (NaN bounds) until its bounds are set.</summary>
    public class Envelope : GeometryBase, IEnvelope, IEnvelopeGEN, IArea
    {
        public Envelope()
        {
            SetEmpty();
        }

        public double XMin { get; set; }

        public double XMax { get; set; }

        public double YMin { get; set; }

        public double YMax { get; set; }

        public double ZMin { get; set; }

        public double ZMax { get; set; }

        public double Width
        {
            get { return XMax - XMin; }
        }

        public double Height
        {
            get { return YMax - YMin; }
        }

        public double Area
        {
            get { return IsEmpty ? 0 : Width * Height; }
        }

        public override esriGeometryType GeometryType
        {
            get { return esriGeometryType.esriGeometryEnvelope; }
        }

        public override bool IsEmpty
        {
            get { return double.IsNaN(XMin) || double.IsNaN(XMax) || double.IsNaN(YMin) || double.IsNaN(YMax); }
        }

        public override void SetEmpty()
        {
            XMin = XMax = YMin = YMax = ZMin = ZMax = double.NaN;
        }

        public void PutCoords(double xMin, double yMin, double xMax, double yMax)
        {
            XMin = Math.Min(xMin, xMax);
            XMax = Math.Max(xMin, xMax);
            YMin = Math.Min(yMin, yMax);
            YMax = Math.Max(yMin, yMax);
        }

        public void QueryCoords(out double xMin, out double yMin, out double xMax, out double yMax)
        {
            xMin = XMin;
            yMin = YMin;
            xMax = XMax;
            yMax = YMax;
        }

        public void CenterAt(IPoint p)
        {
            double w = Width;
            double h = Height;
            XMin = p.X - w / 2;
            XMax = p.X + w / 2;
            YMin = p.Y - h / 2;
            YMax = p.Y + h / 2;
        }

        public void Union(IEnvelope other)
        {
            if (other != null)
            {
                foreach (Vtx v in ((Envelope)other).Vertices())
                {
                    Include(v);
                }
            }
        }

        public void QueryLabelPoint(IPoint labelPoint)
        {
            labelPoint.PutCoords((XMin + XMax) / 2, (YMin + YMax) / 2);
        }

        /// <summary>Grows the box to hold v (NaN Z is ignored).</summary>
        internal void Include(Vtx v)
        {
            if (double.IsNaN(v.X) || double.IsNaN(v.Y))
            {
                return;
            }
            if (IsEmpty)
            {
                XMin = XMax = v.X;
                YMin = YMax = v.Y;
            }
            else
            {
                XMin = Math.Min(XMin, v.X);
                XMax = Math.Max(XMax, v.X);
                YMin = Math.Min(YMin, v.Y);
                YMax = Math.Max(YMax, v.Y);
            }
            ZMin = MinIgnoringNaN(ZMin, v.Z);
            ZMax = MaxIgnoringNaN(ZMax, v.Z);
        }

        private static double MinIgnoringNaN(double a, double b)
        {
            return double.IsNaN(a) ? b : double.IsNaN(b) ? a : Math.Min(a, b);
        }

        private static double MaxIgnoringNaN(double a, double b)
        {
            return double.IsNaN(a) ? b : double.IsNaN(b) ? a : Math.Max(a, b);
        }

        internal override IEnvelope ComputeEnvelope()
        {
            return (IEnvelope)Clone();
        }

        internal override IEnumerable<Vtx> Vertices()
        {
            if (!IsEmpty)
            {
                yield return new Vtx(XMin, YMin, ZMin, double.NaN);
                yield return new Vtx(XMax, YMax, ZMax, double.NaN);
            }
        }

        /// <summary>Maps the four corners and takes the box around them.</summary>
        internal override void MapVertices(Func<Vtx, Vtx> f)
        {
            if (IsEmpty)
            {
                return;
            }
            var corners = new[]
            {
                new Vtx(XMin, YMin, ZMin, double.NaN), new Vtx(XMin, YMax, ZMin, double.NaN),
                new Vtx(XMax, YMax, ZMax, double.NaN), new Vtx(XMax, YMin, ZMax, double.NaN)
            };
            SetEmpty();
            foreach (Vtx c in corners)
            {
                Include(f(c));
            }
        }

        internal override GeometryBase CopyCore()
        {
            var e = new EnvelopeClass();
            e.XMin = XMin;
            e.XMax = XMax;
            e.YMin = YMin;
            e.YMax = YMax;
            e.ZMin = ZMin;
            e.ZMax = ZMax;
            return e;
        }

        internal override void AssignFrom(GeometryBase other)
        {
            SetEmpty();
            foreach (Vtx v in other.Vertices())
            {
                Include(v);
            }
        }
    }

    public class EnvelopeClass : Envelope
    {
    }
}
