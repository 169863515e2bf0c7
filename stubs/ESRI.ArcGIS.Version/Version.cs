// Stand-in for the host's object library: ESRI.ArcGIS.Version. One file imports the namespace and
// calls nothing from it; the namespace only has to exist.
namespace ESRI.ArcGIS.Version
{
    internal static class NamespaceAnchor { }
}
