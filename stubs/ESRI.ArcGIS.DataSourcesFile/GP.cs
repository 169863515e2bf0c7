// Stand-in for the host's object library: ESRI.ArcGIS.DataSourcesFile, gp area.
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.DataSourcesFile
{
    public class DEFile : GPDataElementValue
    {
        public override IGPDataType DataType
        {
            get { return new DEFileTypeClass(); }
        }
    }

    public class DEFileClass : DEFile { }

    public class DEFileType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return FromText(new DEFileClass(), text);
        }
    }

    public class DEFileTypeClass : DEFileType { }

    public class DEFolder : GPDataElementValue
    {
        public override IGPDataType DataType
        {
            get { return new DEFolderTypeClass(); }
        }
    }

    public class DEFolderClass : DEFolder { }

    public class DEFolderType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return FromText(new DEFolderClass(), text);
        }
    }

    public class DEFolderTypeClass : DEFolderType { }

    /// <summary>A LAS dataset: a .lasd file.</summary>
    public class DELasDataset : GPDataElementValue
    {
        public override IGPDataType DataType
        {
            get { return new DELasDatasetTypeClass(); }
        }
    }

    public class DELasDatasetType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return FromText(new DELasDataset(), text);
        }
    }

    public class DELasDatasetTypeClass : DELasDatasetType { }
}
