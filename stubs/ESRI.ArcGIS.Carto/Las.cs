// Stand-in for the host's object library: ESRI.ArcGIS.Carto, las area.
using ESRI.ArcGIS.GeoDatabaseExtensions;

namespace ESRI.ArcGIS.Carto
{
    public interface ILasDatasetLayer
    {
        ILasDataset Dataset { get; }
        ILasFilter Filter { get; }
    }

    /// <summary>A LAS dataset shown with a point filter.</summary>
    public class LasDatasetLayer : ILasDatasetLayer
    {
        public LasDatasetLayer(ILasDataset dataset, ILasFilter filter)
        {
            Dataset = dataset;
            Filter = filter ?? new LasFilterClass();
        }

        public ILasDataset Dataset { get; }

        public ILasFilter Filter { get; }
    }
}
