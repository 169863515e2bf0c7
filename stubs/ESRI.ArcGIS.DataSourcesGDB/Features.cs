// Stand-in for the host's object library: ESRI.ArcGIS.DataSourcesGDB, features area.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.DataSourcesGDB
{
    public class FileGDBWorkspaceFactoryClass
    {
        /// <summary>Opens the file geodatabase (a ".gdb" folder) named by the property set's "DATABASE" path.</summary>
        public IWorkspace Open(IPropertySet connectionProperties, int hWnd)
        {
            return (IWorkspace)new WorkspaceName((string)connectionProperties.GetProperty("DATABASE")).Open();
        }
    }
}
