// Stand-in for the host's object library: ESRI.ArcGIS.ADF.CATIDs, gp area.
namespace ESRI.ArcGIS.ADF.CATIDs
{
    /// <summary>Registration of function factories. There is no COM registry here: both do nothing.</summary>
    public class GPFunctionFactories
    {
        public static void Register(string regKey)
        {
        }

        public static void Unregister(string regKey)
        {
        }
    }

    public class ComponentCategoryAttribute : System.Attribute
    {
        public ComponentCategoryAttribute(ComCategory category)
        {
            Category = category;
        }

        public ComCategory Category { get; }
    }

    public enum ComCategory
    {
        GPFunctions
    }
}
