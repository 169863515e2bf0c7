// Stand-in for the host's object library: ESRI.ArcGIS.DataSourcesRaster, raster objects behind the interfaces.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.DataSourcesRaster
{
    // A folder (or file geodatabase) holding raster datasets.
    public class RasterWorkspace : IRasterWorkspace2, IWorkspace
    {
        public RasterWorkspace(string path)
        {
            PathName = path;
        }

        public string PathName { get; }

        public esriWorkspaceType Type => PathName.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase) ? esriWorkspaceType.esriLocalDatabaseWorkspace : esriWorkspaceType.esriFileSystemWorkspace;

        public IRasterDataset CreateRasterDataset(string name, string format, IPoint origin, int columnCount, int rowCount, double cellSizeX, double cellSizeY, int bandCount, rstPixelType pixelType, ISpatialReference spatialReference, bool permanent)
        {
            throw new NotImplementedException();
        }

        public IRasterDataset OpenRasterDataset(string name)
        {
            throw new NotImplementedException();
        }
    }

    // A raster dataset: the grid description and its bands.
    public class RasterDataset : IRasterDataset2, IRasterBandCollection, IDataset, IGeoDataset
    {
        private readonly List<RasterBand> m_bands = new List<RasterBand>();

        public RasterDataset(string path, int width, int height, double xMin, double yMin, double cellSizeX, double cellSizeY, int bandCount, rstPixelType pixelType, ISpatialReference spatialReference)
        {
            FilePath = path;
            Width = width;
            Height = height;
            XMin = xMin;
            YMin = yMin;
            CellSizeX = cellSizeX;
            CellSizeY = cellSizeY;
            PixelType = pixelType;
            SpatialReference = spatialReference;
            for (int i = 0; i < bandCount; i++)
            {
                m_bands.Add(new RasterBand(this, i));
            }
        }

        public string FilePath { get; }
        public int Width { get; }
        public int Height { get; }
        public double XMin { get; }
        public double YMin { get; }
        public double CellSizeX { get; }
        public double CellSizeY { get; }
        public double XMax => XMin + Width * CellSizeX;
        public double YMax => YMin + Height * CellSizeY;
        public rstPixelType PixelType { get; }
        public ISpatialReference SpatialReference { get; set; }
        public IList<RasterBand> Bands => m_bands;
        public IWorkspace Workspace { get; set; }
        public IEnvelope Extent => throw new NotImplementedException();

        // Deletes the raster and its side files.
        public void Delete()
        {
            throw new NotImplementedException();
        }

        public IRaster CreateDefaultRaster()
        {
            return new Raster(this);
        }

        public IRaster CreateFullRaster()
        {
            return new Raster(this);
        }

        public void PrecalculateStats(object index)
        {
        }

        public int Count => m_bands.Count;

        public IRasterBand Item(int index)
        {
            return m_bands[index];
        }

        // Map position of the centre of cell (column, row); row 0 is the top row.
        public void PixelToMap(int column, int row, out double x, out double y)
        {
            x = XMin + (column + 0.5) * CellSizeX;
            y = YMax - (row + 0.5) * CellSizeY;
        }

        // Cell (column, row) holding map position (x, y).
        public void MapToPixel(double x, double y, out int column, out int row)
        {
            column = (int)Math.Floor((x - XMin) / CellSizeX);
            row = (int)Math.Floor((YMax - y) / CellSizeY);
        }
    }

    // One band of a raster dataset.
    public class RasterBand : IRasterBand, IRasterProps
    {
        public RasterBand(RasterDataset dataset, int index)
        {
            Dataset = dataset;
            Index = index;
        }

        public RasterDataset Dataset { get; }
        public int Index { get; }

        public IEnvelope Extent => throw new NotImplementedException();
        public int Width => Dataset.Width;
        public int Height => Dataset.Height;
        public object NoDataValue { get; set; }
        public ISpatialReference SpatialReference => Dataset.SpatialReference;

        public IPnt MeanCellSize()
        {
            throw new NotImplementedException();
        }
    }

    // A raster: a view on a raster dataset that reads and writes its cells.
    public class Raster : IRaster2, IRasterProps, IRasterEdit, IRasterBandCollection
    {
        public Raster(RasterDataset dataset)
        {
            Dataset = dataset;
        }

        public RasterDataset Dataset { get; }

        public IRasterDataset RasterDataset => Dataset;

        public IPixelBlock CreatePixelBlock(IPnt blockSize)
        {
            throw new NotImplementedException();
        }

        public void Read(IPnt topLeft, IPixelBlock pixelBlock)
        {
            throw new NotImplementedException();
        }

        public void Write(IPnt topLeft, IPixelBlock pixelBlock)
        {
            throw new NotImplementedException();
        }

        public IRasterCursor CreateCursorEx(IPnt blockSize)
        {
            throw new NotImplementedException();
        }

        public object GetPixelValue(int band, int column, int row)
        {
            throw new NotImplementedException();
        }

        public void MapToPixel(double x, double y, out int column, out int row)
        {
            Dataset.MapToPixel(x, y, out column, out row);
        }

        public void PixelToMap(int column, int row, out double x, out double y)
        {
            Dataset.PixelToMap(column, row, out x, out y);
        }

        public IEnvelope Extent => throw new NotImplementedException();
        public int Width => Dataset.Width;
        public int Height => Dataset.Height;

        // NoData of the raster: one value per band (null when no band has one).
        public object NoDataValue
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public ISpatialReference SpatialReference => Dataset.SpatialReference;

        public IPnt MeanCellSize()
        {
            throw new NotImplementedException();
        }

        public int Count => Dataset.Count;

        public IRasterBand Item(int index)
        {
            return Dataset.Item(index);
        }
    }

    // A block of cells: one array per plane (band), indexed [column, row].
    public class PixelBlock : IPixelBlock, IPixelBlock3
    {
        private readonly Array[] m_planes;

        public PixelBlock(int width, int height, int planeCount, Type elementType)
        {
            Width = width;
            Height = height;
            m_planes = new Array[planeCount];
            for (int i = 0; i < planeCount; i++)
            {
                m_planes[i] = Array.CreateInstance(elementType, width, height);
            }
        }

        public int Width { get; }
        public int Height { get; }
        public int PlaneCount => m_planes.Length;

        public object GetVal(int plane, int x, int y)
        {
            return m_planes[plane].GetValue(x, y);
        }

        public object get_PixelData(int plane)
        {
            return m_planes[plane];
        }

        public void set_PixelData(int plane, object data)
        {
            Array array = (Array)data;
            if (array.Rank != 2 || array.GetLength(0) != Width || array.GetLength(1) != Height)
            {
                throw new ArgumentException("Pixel data must be a [width, height] array.");
            }
            m_planes[plane] = array;
        }
    }

    // Walks a raster block by block, row by row; a new cursor sits on the first block.
    public class RasterCursor : IRasterCursor
    {
        public RasterCursor(Raster raster, int blockWidth, int blockHeight)
        {
            Raster = raster;
            BlockWidth = blockWidth;
            BlockHeight = blockHeight;
        }

        public Raster Raster { get; }
        public int BlockWidth { get; }
        public int BlockHeight { get; }
        public int Column { get; private set; }
        public int Row { get; private set; }

        public IPixelBlock PixelBlock => throw new NotImplementedException();
        public IPnt TopLeft => throw new NotImplementedException();

        public bool Next()
        {
            throw new NotImplementedException();
        }
    }
}
