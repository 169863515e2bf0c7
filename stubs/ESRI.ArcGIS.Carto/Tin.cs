// Stand-in for the host's object library: ESRI.ArcGIS.Carto, tin area.
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Carto
{
    public interface ITinLayer
    {
        ITin Dataset { get; }
    }

    // A layer over a TIN (what a GPTinLayer value decodes to).
    public class TinLayer : ITinLayer
    {
        public TinLayer(ITin tin)
        {
            Dataset = tin;
        }

        public ITin Dataset { get; private set; }
    }
}
