// Stand-in for the host's object library: ESRI.ArcGIS.Carto, features area.
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Carto
{
    public interface IFeatureLayer
    {
        IFeatureClass FeatureClass { get; set; }
    }

    /// <summary>A layer over the feature class at a catalog path.</summary>
    public class FeatureLayer : IFeatureLayer
    {
        public FeatureLayer()
        {
        }

        public FeatureLayer(string catalogPath)
        {
            FeatureClass = ESRI.ArcGIS.Geodatabase.FeatureClass.Open(catalogPath);
        }

        public IFeatureClass FeatureClass { get; set; }
    }

    public interface IActiveView { }
}
