// Stand-in for the host's object library: ESRI.ArcGIS.Geoprocessing, gp area (layers).
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    // ---------------------------------------------------------------------------------------
    // Layers. Their data types make the data element of a path (DEFeatureClass, DELasDataset,
    // DERasterDataset, DETin), which the tools open by path; layer values themselves only hold
    // a catalog path.
    // ---------------------------------------------------------------------------------------

    public class GPFeatureLayer : GPPathValue
    {
        public override IGPDataType DataType
        {
            get { return new GPFeatureLayerTypeClass(); }
        }
    }

    public class GPFeatureLayerClass : GPFeatureLayer { }

    public class GPFeatureLayerType : DEFeatureClassType { }

    public class GPFeatureLayerTypeClass : GPFeatureLayerType { }

    public class GPLasDatasetLayer : GPPathValue
    {
        public override IGPDataType DataType
        {
            get { return new GPLasDatasetLayerTypeClass(); }
        }
    }

    public class GPLasDatasetLayerClass : GPLasDatasetLayer { }

    public class GPLasDatasetLayerType : DELasDatasetType { }

    public class GPLasDatasetLayerTypeClass : GPLasDatasetLayerType { }

    public class GPRasterLayer : GPPathValue
    {
        public override IGPDataType DataType
        {
            get { return new GPRasterLayerTypeClass(); }
        }
    }

    public class GPRasterLayerClass : GPRasterLayer { }

    public class GPRasterLayerType : DERasterDatasetType { }

    public class GPRasterLayerTypeClass : GPRasterLayerType { }

    public class GPTinLayer : GPPathValue
    {
        public override IGPDataType DataType
        {
            get { return new GPTinLayerTypeClass(); }
        }
    }

    public class GPTinLayerClass : GPTinLayer { }

    public class GPTinLayerType : DETinType { }

    public class GPTinLayerTypeClass : GPTinLayerType { }

    /// <summary>A table view; a table is stored like a feature class (see the features area).</summary>
    public class GPTableViewTypeClass : DEFeatureClassType { }
}
