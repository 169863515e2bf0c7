// Stand-in for the host's object library: ESRI.ArcGIS.DataSourcesRaster, raster objects behind the interfaces.
// Rasters live in TIFF files (see TiffFile.cs); a dataset holds its cells in memory and every write
// goes straight through to the file.
using System;
using System.IO;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.DataSourcesRaster
{
    // A folder (or file geodatabase folder) holding raster datasets as TIFF files.
    public class RasterWorkspace : IRasterWorkspace2, IWorkspace
    {
        public RasterWorkspace(string path)
        {
            PathName = path;
        }

        public string PathName { get; }

        public esriWorkspaceType Type => PathName.TrimEnd('/', '\\').EndsWith(".gdb", StringComparison.OrdinalIgnoreCase) ? esriWorkspaceType.esriLocalDatabaseWorkspace : esriWorkspaceType.esriFileSystemWorkspace;

        // The file of a raster name: the name itself, with ".tif" added when it has no extension.
        public string PathOf(string name)
        {
            string path = Path.Combine(PathName, name);
            return Path.GetExtension(name).Length == 0 ? path + ".tif" : path;
        }

        // A new raster with its lower-left corner at origin; every cell 0, no NoData. The format is
        // always written as TIFF.
        public IRasterDataset CreateRasterDataset(string name, string format, IPoint origin, int columnCount, int rowCount, double cellSizeX, double cellSizeY, int bandCount, rstPixelType pixelType, ISpatialReference spatialReference, bool permanent)
        {
            string path = PathOf(name);
            if (File.Exists(path))
            {
                throw new IOException("Raster dataset already exists: " + path);
            }
            var ds = new RasterDataset(path, columnCount, rowCount, origin.X, origin.Y, cellSizeX, cellSizeY, bandCount, pixelType, spatialReference);
            ds.Save();
            return ds;
        }

        public IRasterDataset OpenRasterDataset(string name)
        {
            return RasterDataset.Open(PathOf(name));
        }
    }

    // A raster dataset: the grid, its bands' cells (row by row from the top) and its NoData value.
    public class RasterDataset : IRasterDataset2, IRasterBandCollection, IDataset, IGeoDataset
    {
        private readonly RasterBand[] m_bands;
        private double? m_noData;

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
            SpatialReference = spatialReference ?? new UnknownCoordinateSystemClass();
            Values = new double[bandCount][];
            m_bands = new RasterBand[bandCount];
            for (int i = 0; i < bandCount; i++)
            {
                Values[i] = new double[(long)width * height];
                m_bands[i] = new RasterBand(this, i);
            }
        }

        // Opens the raster at path: a .tif file, or a raster name inside a .gdb folder (a TIFF there).
        public static RasterDataset Open(string path)
        {
            if (!File.Exists(path) && Path.GetExtension(path).Length == 0 && File.Exists(path + ".tif"))
            {
                path += ".tif";
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Raster dataset does not exist: " + path, path);
            }
            return TiffFile.Read(path);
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

        // Cells per band, index row * Width + column, row 0 at the top.
        public double[][] Values { get; }

        // One NoData value for all bands, or null.
        public double? NoData
        {
            get { return m_noData; }
            set { m_noData = value.HasValue ? Fit(value.Value) : (double?)null; }
        }

        public IWorkspace Workspace => new RasterWorkspace(Path.GetDirectoryName(Path.GetFullPath(FilePath)));

        public IEnvelope Extent
        {
            get
            {
                IEnvelope env = new EnvelopeClass();
                env.XMin = XMin;
                env.YMin = YMin;
                env.XMax = XMax;
                env.YMax = YMax;
                env.SpatialReference = SpatialReference;
                return env;
            }
        }

        public Type ElementType => PixelType == rstPixelType.PT_UCHAR ? typeof(byte) : PixelType == rstPixelType.PT_LONG ? typeof(int) : typeof(float);

        // A number as this raster's pixel type holds it.
        public double Fit(double v)
        {
            switch (PixelType)
            {
                case rstPixelType.PT_UCHAR:
                    return double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(255, Math.Round(v)));
                case rstPixelType.PT_LONG:
                    return double.IsNaN(v) ? 0 : Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(v)));
                default:
                    return (float)v;
            }
        }

        public object Box(double v)
        {
            return PixelType == rstPixelType.PT_UCHAR ? (byte)v : PixelType == rstPixelType.PT_LONG ? (int)v : (object)(float)v;
        }

        public bool IsNoData(double v)
        {
            return m_noData.HasValue && (v == m_noData.Value || (double.IsNaN(v) && double.IsNaN(m_noData.Value)));
        }

        // The value of a cell, or null where it is NoData or outside the raster.
        public double? Cell(int band, int column, int row)
        {
            if (column < 0 || row < 0 || column >= Width || row >= Height)
            {
                return null;
            }
            double v = Values[band][(long)row * Width + column];
            return IsNoData(v) ? (double?)null : v;
        }

        public void SetCell(int band, int column, int row, double value)
        {
            Values[band][(long)row * Width + column] = Fit(value);
        }

        public void Save()
        {
            TiffFile.Write(this);
        }

        // Deletes the raster and its side files.
        public void Delete()
        {
            foreach (string ext in new[] { ".tfw", ".prj" })
            {
                File.Delete(TiffFile.SideFile(FilePath, ext));
            }
            File.Delete(FilePath);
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

        public int Count => m_bands.Length;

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

        public IPnt MeanCellSize()
        {
            return new PntClass { X = CellSizeX, Y = CellSizeY };
        }

        // NoData as the raster reports it: one value per band in the pixel type's array, or null.
        public object NoDataArray()
        {
            if (!m_noData.HasValue)
            {
                return null;
            }
            Array a = Array.CreateInstance(ElementType, Count);
            for (int i = 0; i < Count; i++)
            {
                a.SetValue(Box(m_noData.Value), i);
            }
            return a;
        }

        // Takes NoData as a scalar or as an array of one value per band (the first is kept).
        public void SetNoData(object value)
        {
            if (value is Array a)
            {
                value = a.Length > 0 ? a.GetValue(0) : null;
            }
            NoData = value == null ? (double?)null : Convert.ToDouble(value);
            Save();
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

        public IEnvelope Extent => Dataset.Extent;
        public int Width => Dataset.Width;
        public int Height => Dataset.Height;

        public object NoDataValue
        {
            get { return Dataset.NoData.HasValue ? Dataset.Box(Dataset.NoData.Value) : null; }
            set { Dataset.SetNoData(value); }
        }

        public ISpatialReference SpatialReference => Dataset.SpatialReference;

        public IPnt MeanCellSize()
        {
            return Dataset.MeanCellSize();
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
            return new PixelBlock((int)blockSize.X, (int)blockSize.Y, Dataset.Count, Dataset.ElementType);
        }

        // Fills the block from the cells at topLeft (column, row); parts outside the raster get
        // NoData (or 0 when the raster has none).
        public void Read(IPnt topLeft, IPixelBlock pixelBlock)
        {
            var pb = (PixelBlock)pixelBlock;
            int c0 = (int)topLeft.X, r0 = (int)topLeft.Y;
            double fill = Dataset.NoData ?? 0;
            for (int b = 0; b < pb.PlaneCount && b < Dataset.Count; b++)
            {
                Array plane = (Array)pb.get_PixelData(b);
                Type t = plane.GetType().GetElementType();
                for (int r = 0; r < pb.Height; r++)
                {
                    for (int c = 0; c < pb.Width; c++)
                    {
                        int col = c0 + c, row = r0 + r;
                        double v = col >= 0 && row >= 0 && col < Dataset.Width && row < Dataset.Height ? Dataset.Values[b][(long)row * Dataset.Width + col] : fill;
                        plane.SetValue(Convert.ChangeType(Dataset.Box(v), t), c, r);
                    }
                }
            }
        }

        // Writes the block's cells at topLeft (column, row) into the raster and its file.
        public void Write(IPnt topLeft, IPixelBlock pixelBlock)
        {
            var pb = (PixelBlock)pixelBlock;
            int c0 = (int)topLeft.X, r0 = (int)topLeft.Y;
            for (int b = 0; b < pb.PlaneCount && b < Dataset.Count; b++)
            {
                Array plane = (Array)pb.get_PixelData(b);
                for (int r = 0; r < pb.Height; r++)
                {
                    for (int c = 0; c < pb.Width; c++)
                    {
                        int col = c0 + c, row = r0 + r;
                        if (col >= 0 && row >= 0 && col < Dataset.Width && row < Dataset.Height)
                        {
                            Dataset.SetCell(b, col, row, Convert.ToDouble(plane.GetValue(c, r)));
                        }
                    }
                }
            }
            Dataset.Save();
        }

        public IRasterCursor CreateCursorEx(IPnt blockSize)
        {
            int w = blockSize == null || blockSize.X < 1 ? Dataset.Width : (int)blockSize.X;
            int h = blockSize == null || blockSize.Y < 1 ? Dataset.Height : (int)blockSize.Y;
            return new RasterCursor(this, w, h);
        }

        // The cell's value in the pixel type, or null where it is NoData or outside the raster.
        public object GetPixelValue(int band, int column, int row)
        {
            double? v = Dataset.Cell(band, column, row);
            return v.HasValue ? Dataset.Box(v.Value) : null;
        }

        public void MapToPixel(double x, double y, out int column, out int row)
        {
            Dataset.MapToPixel(x, y, out column, out row);
        }

        public void PixelToMap(int column, int row, out double x, out double y)
        {
            Dataset.PixelToMap(column, row, out x, out y);
        }

        public IEnvelope Extent => Dataset.Extent;
        public int Width => Dataset.Width;
        public int Height => Dataset.Height;

        // NoData of the raster: one value per band (null when there is none).
        public object NoDataValue
        {
            get { return Dataset.NoDataArray(); }
            set { Dataset.SetNoData(value); }
        }

        public ISpatialReference SpatialReference => Dataset.SpatialReference;

        public IPnt MeanCellSize()
        {
            return Dataset.MeanCellSize();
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

    // Walks a raster block by block, row by row; a new cursor sits on the first block. Blocks at the
    // right and bottom edges are cut to the raster.
    public class RasterCursor : IRasterCursor
    {
        private PixelBlock m_block;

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

        public IPixelBlock PixelBlock
        {
            get
            {
                if (m_block == null)
                {
                    RasterDataset ds = Raster.Dataset;
                    m_block = new PixelBlock(Math.Min(BlockWidth, ds.Width - Column), Math.Min(BlockHeight, ds.Height - Row), ds.Count, ds.ElementType);
                    Raster.Read(TopLeft, m_block);
                }
                return m_block;
            }
        }

        public IPnt TopLeft => new PntClass { X = Column, Y = Row };

        public bool Next()
        {
            m_block = null;
            Column += BlockWidth;
            if (Column >= Raster.Width)
            {
                Column = 0;
                Row += BlockHeight;
            }
            return Row < Raster.Height;
        }
    }
}
