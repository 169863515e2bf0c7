// Stand-in for the host's object library: ESRI.ArcGIS.Analyst3D, raster area.
using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Analyst3D
{
    public interface IRasterSurface
    {
        IRasterBand RasterBand { get; set; }
    }

    // A surface over the values of one raster band (elevations).
    public class RasterSurface : IRasterSurface, ISurface
    {
        public IRasterBand RasterBand { get; set; }

        public IPolygon Domain => throw new NotImplementedException();

        public double GetElevation(IPoint point)
        {
            throw new NotImplementedException();
        }

        public double get_Z(double x, double y)
        {
            throw new NotImplementedException();
        }

        public bool IsVoidZ(double z)
        {
            throw new NotImplementedException();
        }

        public IPoint Locate(IRay ray, int hint)
        {
            throw new NotImplementedException();
        }

        public void GetProfile(IGeometry shape, out IGeometry profile, object stepSize)
        {
            throw new NotImplementedException();
        }
    }

    public class RasterSurfaceClass : RasterSurface { }
}
