// Stand-in for the host's object library: ESRI.ArcGIS.Carto, features area.
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Carto
{
    public interface IFeatureLayer
    {
        IFeatureClass FeatureClass { get; set; }
    }

    public interface IActiveView { }
}
