// Stand-in for the host's object library: ESRI.ArcGIS.Carto, features area.
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Carto
{
    public interface IFeatureLayer
    {
        IFeatureClass FeatureClass { get; set; }
    }

    /// <summary>A layer over a feature class.</summary>
    public class FeatureLayer : IFeatureLayer
    {
        public IFeatureClass FeatureClass { get; set; }
    }

    public interface IActiveView { }
}
