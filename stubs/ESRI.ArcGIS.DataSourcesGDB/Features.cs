// Stand-in for the host's object library: ESRI.ArcGIS.DataSourcesGDB, features area.
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.DataSourcesGDB
{
    public class FileGDBWorkspaceFactoryClass
    {
        // Opens the file geodatabase named by the property set's "DATABASE" path.
        public IWorkspace Open(IPropertySet connectionProperties, int hWnd)
        {
            throw new NotImplementedException();
        }
    }
}
