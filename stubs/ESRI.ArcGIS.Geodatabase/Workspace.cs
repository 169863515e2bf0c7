// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, workspaces, feature datasets and names.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>
    /// How a catalog path reads: a folder is a workspace holding "name.shp" classes; a ".gdb"
    /// folder is a workspace holding classes and feature datasets (its subfolders).
    /// </summary>
    internal static class CatalogPaths
    {
        public static bool IsGeodatabase(string path)
        {
            return path != null && path.TrimEnd('/', '\\').EndsWith(".gdb", StringComparison.OrdinalIgnoreCase);
        }

        private static string Parent(string path)
        {
            return System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path).TrimEnd('/', '\\'));
        }

        /// <summary>The feature dataset folder holding the path; null when it lies directly in a workspace.</summary>
        public static string FeatureDatasetOf(string path)
        {
            string parent = Parent(path);
            return parent != null && !IsGeodatabase(parent) && IsGeodatabase(Parent(parent)) ? parent : null;
        }

        public static string WorkspaceOf(string path)
        {
            return Parent(FeatureDatasetOf(path) ?? path);
        }

        public static bool InGeodatabase(string path)
        {
            return IsGeodatabase(Parent(path)) || FeatureDatasetOf(path) != null;
        }
    }

    /// <summary>A folder or file geodatabase holding feature classes (and rasters, through the raster workspace).</summary>
    public class Workspace : IWorkspace, IFeatureWorkspace, IRasterWorkspace2
    {
        public Workspace(string path)
        {
            PathName = System.IO.Path.GetFullPath(path);
        }

        public string PathName { get; }

        public esriWorkspaceType Type
        {
            get { return CatalogPaths.IsGeodatabase(PathName) ? esriWorkspaceType.esriLocalDatabaseWorkspace : esriWorkspaceType.esriFileSystemWorkspace; }
        }

        /// <summary>The class of that name in the workspace or, in a geodatabase, in one of its feature datasets.</summary>
        public IFeatureClass OpenFeatureClass(string name)
        {
            string path = System.IO.Path.Combine(PathName, name);
            if (!FeatureClass.Exists(path) && CatalogPaths.IsGeodatabase(PathName) && Directory.Exists(PathName))
            {
                path = Directory.GetDirectories(PathName).Select(d => System.IO.Path.Combine(d, name)).FirstOrDefault(File.Exists) ?? path;
            }
            return FeatureClass.Open(path);
        }

        /// <summary>Creates the class; in a folder a name without extension gets ".shp".</summary>
        public IFeatureClass CreateFeatureClass(string name, IFields fields, UID clsid, UID extclsid, esriFeatureType featureType, string shapeFieldName, string configKeyword)
        {
            bool shapefile = !CatalogPaths.IsGeodatabase(PathName) && !System.IO.Path.HasExtension(name);
            return FeatureClass.Create(System.IO.Path.Combine(PathName, shapefile ? name + ".shp" : name), fields);
        }

        /// <summary>Creates a feature dataset (a subfolder of the geodatabase) with its spatial reference.</summary>
        public IFeatureDataset CreateFeatureDataset(string name, ISpatialReference spatialReference)
        {
            return FeatureDataset.Create(System.IO.Path.Combine(PathName, name), spatialReference);
        }

        public IRasterDataset CreateRasterDataset(string name, string format, IPoint origin, int columnCount, int rowCount, double cellSizeX, double cellSizeY, int bandCount, rstPixelType pixelType, ISpatialReference spatialReference, bool permanent)
        {
            return new RasterWorkspace(PathName).CreateRasterDataset(name, format, origin, columnCount, rowCount, cellSizeX, cellSizeY, bandCount, pixelType, spatialReference, permanent);
        }

        public IRasterDataset OpenRasterDataset(string name)
        {
            return new RasterWorkspace(PathName).OpenRasterDataset(name);
        }
    }

    /// <summary>A feature dataset: a subfolder of a geodatabase; its spatial reference is kept in a JSON file in it.</summary>
    public class FeatureDataset : IFeatureDataset, IGeoDataset
    {
        private const string InfoFile = ".featuredataset.json";

        private FeatureDataset(string path, ISpatialReference spatialReference)
        {
            PathName = path;
            SpatialReference = spatialReference;
        }

        public string PathName { get; }

        public ISpatialReference SpatialReference { get; }

        public static FeatureDataset Open(string path)
        {
            path = System.IO.Path.GetFullPath(path);
            string info = System.IO.Path.Combine(path, InfoFile);
            if (!File.Exists(info))
            {
                throw new DirectoryNotFoundException("The feature dataset does not exist: " + path);
            }
            string wkt = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(info)).GetProperty("SpatialReference").GetString();
            return new FeatureDataset(path, WktSpatialReference.FromWkt(wkt));
        }

        internal static FeatureDataset Create(string path, ISpatialReference spatialReference)
        {
            path = System.IO.Path.GetFullPath(path);
            Directory.CreateDirectory(path);
            File.WriteAllText(System.IO.Path.Combine(path, InfoFile), JsonSerializer.Serialize(new { SpatialReference = WktSpatialReference.ToWkt(spatialReference) }, FeatureJson.Options));
            return new FeatureDataset(path, spatialReference);
        }

        /// <summary>The envelope of the classes in the dataset.</summary>
        public IEnvelope Extent
        {
            get
            {
                IEnvelope env = new EnvelopeClass();
                foreach (string file in Directory.GetFiles(PathName).Where(f => System.IO.Path.GetFileName(f) != InfoFile))
                {
                    env.Union(FeatureClass.Open(file).Extent);
                }
                env.SpatialReference = SpatialReference;
                return env;
            }
        }

        public IFeatureClass CreateFeatureClass(string name, IFields fields, UID clsid, UID extclsid, esriFeatureType featureType, string shapeFieldName, string configKeyword)
        {
            return FeatureClass.Create(System.IO.Path.Combine(PathName, name), fields);
        }
    }

    /// <summary>The name of a workspace folder; opening it gives the workspace.</summary>
    public class WorkspaceName : IName
    {
        public WorkspaceName(string path)
        {
            PathName = path;
        }

        public string PathName { get; }

        public object Open()
        {
            if (!Directory.Exists(PathName))
            {
                throw new DirectoryNotFoundException("The workspace does not exist: " + PathName);
            }
            return new Workspace(PathName);
        }
    }

    /// <summary>The name of a feature dataset; opening it gives the dataset.</summary>
    public class FeatureDatasetName : IDatasetName, IName
    {
        public FeatureDatasetName(string path)
        {
            PathName = path;
            WorkspaceName = new WorkspaceName(System.IO.Path.GetDirectoryName(path));
        }

        public string PathName { get; }

        public IName WorkspaceName { get; set; }

        public object Open()
        {
            return FeatureDataset.Open(PathName);
        }
    }

    /// <summary>
    /// The name of a feature class at a catalog path: its workspace (the folder or geodatabase)
    /// and its feature dataset (null when the class lies directly in the workspace).
    /// </summary>
    public class FeatureClassName : IFeatureClassName, IDatasetName, IName
    {
        public FeatureClassName(string catalogPath)
        {
            PathName = System.IO.Path.GetFullPath(catalogPath);
            WorkspaceName = new WorkspaceName(CatalogPaths.WorkspaceOf(PathName));
            string fds = CatalogPaths.FeatureDatasetOf(PathName);
            FeatureDatasetName = fds == null ? null : new FeatureDatasetName(fds);
        }

        public string PathName { get; }

        public IDatasetName FeatureDatasetName { get; set; }

        public IName WorkspaceName { get; set; }

        public object Open()
        {
            return FeatureClass.Open(PathName);
        }
    }
}
