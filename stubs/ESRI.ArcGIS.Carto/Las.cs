// Stand-in for the host's object library: ESRI.ArcGIS.Carto, las area.
using ESRI.ArcGIS.GeoDatabaseExtensions;

namespace ESRI.ArcGIS.Carto
{
    public interface ILasDatasetLayer
    {
        ILasDataset Dataset { get; }
        ILasFilter Filter { get; }
    }
}
