// Stand-in for the host's object library: ESRI.ArcGIS.DataSourcesRaster, raster area.
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.DataSourcesRaster
{
    public interface IRaster2 : IRaster
    {
        IRasterDataset RasterDataset { get; }
        IRasterCursor CreateCursorEx(IPnt blockSize);
        object GetPixelValue(int band, int column, int row);
        void MapToPixel(double x, double y, out int column, out int row);
        void PixelToMap(int column, int row, out double x, out double y);
    }

    public interface IRasterProps
    {
        IEnvelope Extent { get; }
        int Width { get; }
        int Height { get; }
        object NoDataValue { get; set; }
        ISpatialReference SpatialReference { get; }
        IPnt MeanCellSize();
    }

    public interface IPixelBlock3
    {
        int Width { get; }
        int Height { get; }
        object get_PixelData(int plane);
        void set_PixelData(int plane, object data);
    }

    public interface IRasterBandCollection
    {
        int Count { get; }
        IRasterBand Item(int index);
    }

    public interface IRasterWorkspace2
    {
        IRasterDataset CreateRasterDataset(string name, string format, IPoint origin, int columnCount, int rowCount, double cellSizeX, double cellSizeY, int bandCount, rstPixelType pixelType, ISpatialReference spatialReference, bool permanent);
        IRasterDataset OpenRasterDataset(string name);
    }

    public class RasterWorkspaceFactoryClass
    {
        // Opens the folder at path as a raster workspace.
        public IWorkspace OpenFromFile(string path, int hWnd)
        {
            // The hWnd argument is ignored in this stub, whereas ArcObjects uses it as the parent
            // window for any dialog the factory shows.
            if (!System.IO.Directory.Exists(path))
            {
                throw new System.IO.DirectoryNotFoundException("Raster workspace does not exist: " + path);
            }
            return new RasterWorkspace(path);
        }
    }
}
