// Stand-in for the host's object library: ESRI.ArcGIS.Analyst3D, raster area.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Analyst3D
{
    public interface IRasterSurface
    {
        IRasterBand RasterBand { get; set; }
    }

    // A surface over the values of one raster band (elevations). Heights between cell centres are
    // interpolated bilinearly; a NoData cell, or a place off the raster, is void (NaN).
    public class RasterSurface : IRasterSurface, ISurface
    {
        public IRasterBand RasterBand { get; set; }

        private RasterBand Band => (RasterBand)RasterBand;

        // The raster's extent as a polygon.
        public IPolygon Domain
        {
            get
            {
                RasterDataset ds = Band.Dataset;
                var env = new NetTopologySuite.Geometries.Envelope(ds.XMin, ds.XMax, ds.YMin, ds.YMax);
                var polygon = (IPolygon)NtsBridge.FromNts(new NetTopologySuite.Geometries.GeometryFactory().ToGeometry(env), esriGeometryType.esriGeometryPolygon, null);
                polygon.SpatialReference = ds.SpatialReference;
                return polygon;
            }
        }

        public double GetElevation(IPoint point)
        {
            return get_Z(point.X, point.Y);
        }

        public double get_Z(double x, double y)
        {
            RasterDataset ds = Band.Dataset;
            int b = Band.Index;
            if (!(x >= ds.XMin && x <= ds.XMax && y >= ds.YMin && y <= ds.YMax))
            {
                return double.NaN;
            }
            ds.MapToPixel(x, y, out int col, out int row);
            if (ds.Cell(b, Math.Min(col, ds.Width - 1), Math.Min(row, ds.Height - 1)) == null)
            {
                return double.NaN;
            }
            double fx = (x - ds.XMin) / ds.CellSizeX - 0.5, fy = (ds.YMax - y) / ds.CellSizeY - 0.5;
            int c0 = (int)Math.Floor(fx), r0 = (int)Math.Floor(fy);
            double tx = fx - c0, ty = fy - r0, sum = 0, weight = 0;
            for (int i = 0; i < 4; i++)
            {
                int c = Math.Max(0, Math.Min(ds.Width - 1, c0 + (i & 1)));
                int r = Math.Max(0, Math.Min(ds.Height - 1, r0 + (i >> 1)));
                double w = ((i & 1) == 1 ? tx : 1 - tx) * ((i >> 1) == 1 ? ty : 1 - ty);
                double? v = ds.Cell(b, c, r);
                if (v.HasValue && w > 0)
                {
                    sum += w * v.Value;
                    weight += w;
                }
            }
            return weight > 0 ? sum / weight : ds.Cell(b, Math.Min(col, ds.Width - 1), Math.Min(row, ds.Height - 1)).Value;
        }

        public bool IsVoidZ(double z)
        {
            return double.IsNaN(z);
        }

        // The first place along the ray (from its origin, in steps of a tenth of a cell across)
        // where it reaches the surface, refined by halving; an empty point when it leaves the
        // raster's extent first.
        public IPoint Locate(IRay ray, int hint)
        {
            RasterDataset ds = Band.Dataset;
            IPoint o = ray.Origin;
            IVector3D v = ray.Vector;
            double across = Math.Sqrt(v.XComponent * v.XComponent + v.YComponent * v.YComponent);
            double step = across > 0 ? Math.Min(ds.CellSizeX, ds.CellSizeY) / 10 / across : 1;
            double reach = across > 0 ? (Math.Abs(o.X - ds.XMin) + Math.Abs(o.X - ds.XMax) + Math.Abs(o.Y - ds.YMin) + Math.Abs(o.Y - ds.YMax)) / across : 1;
            Func<double, double> above = t => o.Z + t * v.ZComponent - get_Z(o.X + t * v.XComponent, o.Y + t * v.YComponent);
            for (double prev = double.NaN, t = 0; t <= reach; prev = t, t += step)
            {
                if (above(t) <= 0)
                {
                    double lo = double.IsNaN(prev) ? t : prev, hi = t;
                    for (int i = 0; i < 40; i++)
                    {
                        double m = (lo + hi) / 2;
                        if (above(m) <= 0)
                        {
                            hi = m;
                        }
                        else
                        {
                            lo = m;
                        }
                    }
                    double x = o.X + hi * v.XComponent, y = o.Y + hi * v.YComponent;
                    return new PointClass { X = x, Y = y, Z = get_Z(x, y), SpatialReference = ds.SpatialReference };
                }
            }
            return new PointClass { SpatialReference = ds.SpatialReference };
        }

        // A Z-aware polyline along the shape: a vertex every step (a number given as stepSize, else
        // the cell size) and at each of the shape's vertices, with the surface height as Z. Stretches
        // over void places are left out (a part per stretch on data); null when none is on data.
        public void GetProfile(IGeometry shape, out IGeometry profile, object stepSize)
        {
            RasterDataset ds = Band.Dataset;
            double step = stepSize is double d && d > 0 ? d : Math.Min(ds.CellSizeX, ds.CellSizeY);
            var result = new PolylineClass { ZAware = true, SpatialReference = shape.SpatialReference };
            var parts = new List<IPointCollection>();
            if (shape is IGeometryCollection gc && gc.GeometryCount > 0)
            {
                for (int i = 0; i < gc.GeometryCount; i++)
                {
                    parts.Add((IPointCollection)gc.get_Geometry(i));
                }
            }
            else if (shape is IPointCollection pc)
            {
                parts.Add(pc);
            }
            foreach (IPointCollection part in parts)
            {
                var run = new PathClass();
                for (int i = 0; i < part.PointCount; i++)
                {
                    IPoint a = part.get_Point(i);
                    IPoint b = i + 1 < part.PointCount ? part.get_Point(i + 1) : null;
                    double len = b == null ? 0 : Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    int n = b == null ? 1 : Math.Max(1, (int)Math.Ceiling(len / step - 1e-9));
                    for (int k = 0; k < n; k++)
                    {
                        double t = b == null ? 0 : Math.Min(k * step / len, 1);
                        double x = b == null ? a.X : a.X + t * (b.X - a.X), y = b == null ? a.Y : a.Y + t * (b.Y - a.Y);
                        if (b != null && len == 0)
                        {
                            break;
                        }
                        double z = get_Z(x, y);
                        if (double.IsNaN(z))
                        {
                            run = EndRun(result, run);
                        }
                        else
                        {
                            run.AddPoint(new PointClass { X = x, Y = y, Z = z });
                        }
                    }
                }
                EndRun(result, run);
            }
            profile = result.GeometryCount > 0 ? result : null;
        }

        private static PathClass EndRun(PolylineClass result, PathClass run)
        {
            if (run.PointCount >= 2)
            {
                run.ZAware = true;
                ((IGeometryCollection)result).AddGeometry(run);
                return new PathClass();
            }
            return run.PointCount == 0 ? run : new PathClass();
        }
    }

    public class RasterSurfaceClass : RasterSurface { }
}
