// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, raster area.
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    public interface IRaster
    {
        IPixelBlock CreatePixelBlock(IPnt blockSize);
        void Read(IPnt topLeft, IPixelBlock pixelBlock);
    }

    public interface IRasterDataset
    {
        IRaster CreateDefaultRaster();
    }

    public interface IRasterDataset2 : IRasterDataset
    {
        IRaster CreateFullRaster();
        void PrecalculateStats(object index);
    }

    public interface IRasterEdit
    {
        void Write(IPnt topLeft, IPixelBlock pixelBlock);
    }

    public interface IRasterCursor
    {
        IPixelBlock PixelBlock { get; }
        IPnt TopLeft { get; }
        bool Next();
    }

    public interface IPixelBlock
    {
        object GetVal(int plane, int x, int y);
    }

    public interface IRasterBand { }

    // The pixel types the stand-in's rasters hold: unsigned 8-bit, signed 32-bit and 32-bit float.
    public enum rstPixelType
    {
        PT_UCHAR,
        PT_LONG,
        PT_FLOAT
    }
}
