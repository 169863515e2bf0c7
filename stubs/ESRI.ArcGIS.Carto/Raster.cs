// Stand-in for the host's object library: ESRI.ArcGIS.Carto, raster area.
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Carto
{
    public interface IRasterLayer
    {
        IRaster Raster { get; }
    }

    public class RasterLayer : IRasterLayer
    {
        public IRaster Raster { get; set; }
    }
}
