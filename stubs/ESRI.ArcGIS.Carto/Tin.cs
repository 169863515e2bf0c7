// Stand-in for the host's object library: ESRI.ArcGIS.Carto, tin area.
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Carto
{
    public interface ITinLayer
    {
        ITin Dataset { get; }
    }
}
