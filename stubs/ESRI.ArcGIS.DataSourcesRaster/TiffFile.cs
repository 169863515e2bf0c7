// Stand-in for the host's object library: ESRI.ArcGIS.DataSourcesRaster, the raster file form.
//
// A raster is one TIFF file (read and written through BitMiracle.LibTiff.NET) plus plain side files:
//   name.tif  one image, uncompressed, PlanarConfig contiguous (band values interleaved per pixel),
//             one strip holding all rows, rows top to bottom; SamplesPerPixel = band count;
//             pixel types: uint8 (SampleFormat 1, 8 bits), int32 (SampleFormat 2, 32 bits) or
//             float32 (SampleFormat 3, 32 bits); Photometric MinIsBlack. NoData, when set, is the
//             GDAL_NODATA tag (42113) holding the value as ASCII text (one value for all bands).
//   name.tfw  world file: six lines (cell width, 0, 0, -cell height, X and Y of the centre of the
//             top-left cell).
//   name.prj  the spatial reference as WKT, when the raster has one.
// A raster in a file geodatabase is such a TIFF inside the .gdb folder (raster "chm" = x.gdb/chm.tif).
using System;
using System.Globalization;
using System.IO;
using BitMiracle.LibTiff.Classic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.DataSourcesRaster
{
    internal static class TiffFile
    {
        private const TiffTag NoDataTag = (TiffTag)42113;
        private static Tiff.TiffExtendProc s_parentExtender;

        static TiffFile()
        {
            s_parentExtender = Tiff.SetTagExtender(AddNoDataTag);
            Tiff.SetErrorHandler(new QuietHandler());
        }

        private static void AddNoDataTag(Tiff tif)
        {
            tif.MergeFieldInfo(new[] { new TiffFieldInfo(NoDataTag, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "GDAL_NODATA") }, 1);
            s_parentExtender?.Invoke(tif);
        }

        private class QuietHandler : TiffErrorHandler
        {
            public override void WarningHandler(Tiff tif, string method, string format, params object[] args)
            {
            }
        }

        public static int BytesPerSample(rstPixelType type)
        {
            return type == rstPixelType.PT_UCHAR ? 1 : 4;
        }

        public static string SideFile(string path, string extension)
        {
            return Path.ChangeExtension(path, extension);
        }

        // Writes the dataset's bands, world file and projection file.
        public static void Write(RasterDataset ds)
        {
            int width = ds.Width, height = ds.Height, bands = ds.Count;
            int size = BytesPerSample(ds.PixelType);
            byte[] data = new byte[(long)width * height * bands * size];
            int k = 0;
            for (int i = 0; i < width * height; i++)
            {
                for (int b = 0; b < bands; b++)
                {
                    double v = ds.Values[b][i];
                    switch (ds.PixelType)
                    {
                        case rstPixelType.PT_UCHAR:
                            data[k] = (byte)v;
                            break;
                        case rstPixelType.PT_LONG:
                            BitConverter.TryWriteBytes(new Span<byte>(data, k, 4), (int)v);
                            break;
                        default:
                            BitConverter.TryWriteBytes(new Span<byte>(data, k, 4), (float)v);
                            break;
                    }
                    k += size;
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ds.FilePath)));
            using (Tiff tif = Tiff.Open(ds.FilePath, "w"))
            {
                if (tif == null)
                {
                    throw new IOException("Cannot write raster " + ds.FilePath);
                }
                tif.SetField(TiffTag.IMAGEWIDTH, width);
                tif.SetField(TiffTag.IMAGELENGTH, height);
                tif.SetField(TiffTag.SAMPLESPERPIXEL, bands);
                tif.SetField(TiffTag.BITSPERSAMPLE, size * 8);
                tif.SetField(TiffTag.SAMPLEFORMAT, ds.PixelType == rstPixelType.PT_FLOAT ? SampleFormat.IEEEFP : ds.PixelType == rstPixelType.PT_LONG ? SampleFormat.INT : SampleFormat.UINT);
                tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tif.SetField(TiffTag.COMPRESSION, Compression.NONE);
                tif.SetField(TiffTag.ROWSPERSTRIP, height);
                if (ds.NoData.HasValue)
                {
                    // This stub keeps one NoData value for every band, while
                    // IRasterProps.NoDataValue in ArcGIS can hold a separate value per band.
                    tif.SetField(NoDataTag, ds.NoData.Value.ToString("R", CultureInfo.InvariantCulture));
                }
                tif.WriteEncodedStrip(0, data, data.Length);
            }
            File.WriteAllLines(SideFile(ds.FilePath, ".tfw"), new[]
            {
                Text(ds.CellSizeX), "0", "0", Text(-ds.CellSizeY),
                Text(ds.XMin + ds.CellSizeX / 2), Text(ds.YMax - ds.CellSizeY / 2)
            });
            string prj = SideFile(ds.FilePath, ".prj");
            string wkt = WktSpatialReference.ToWkt(ds.SpatialReference);
            if (!string.IsNullOrEmpty(wkt))
            {
                File.WriteAllText(prj, wkt);
            }
            else if (File.Exists(prj))
            {
                File.Delete(prj);
            }
        }

        // Reads a raster written in the form above (a missing world file gives cells of 1 with
        // the top-left corner at 0, height).
        public static RasterDataset Read(string path)
        {
            using (Tiff tif = Tiff.Open(path, "r"))
            {
                if (tif == null)
                {
                    throw new IOException("Cannot read raster " + path);
                }
                int width = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                int height = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                int bands = Field(tif, TiffTag.SAMPLESPERPIXEL, 1);
                int bits = Field(tif, TiffTag.BITSPERSAMPLE, 8);
                int format = Field(tif, TiffTag.SAMPLEFORMAT, 1);
                rstPixelType type;
                if (bits == 8 && format == 1)
                {
                    type = rstPixelType.PT_UCHAR;
                }
                else if (bits == 32 && format == 2)
                {
                    type = rstPixelType.PT_LONG;
                }
                else if (bits == 32 && format == 3)
                {
                    type = rstPixelType.PT_FLOAT;
                }
                else
                {
                    // Other pixel types, such as 16-bit integers or 64-bit floats, throw here in
                    // this stub, while ArcGIS rasters can hold those types.
                    throw new NotSupportedException("Unsupported raster pixel type in " + path);
                }
                // Compressed or band-separate TIFFs also throw here in this stub, while ArcGIS
                // reads such TIFFs.
                if (Field(tif, TiffTag.PLANARCONFIG, 1) != (int)PlanarConfig.CONTIG || Field(tif, TiffTag.COMPRESSION, 1) != (int)Compression.NONE)
                {
                    throw new NotSupportedException("Only uncompressed, contiguous rasters are read: " + path);
                }
                double cx = 1, cy = 1, xMin = 0, yMax = height;
                string tfw = SideFile(path, ".tfw");
                if (File.Exists(tfw))
                {
                    string[] lines = File.ReadAllLines(tfw);
                    cx = Number(lines[0]);
                    cy = -Number(lines[3]);
                    xMin = Number(lines[4]) - cx / 2;
                    yMax = Number(lines[5]) + cy / 2;
                }
                string prj = SideFile(path, ".prj");
                ISpatialReference sr = File.Exists(prj) ? WktSpatialReference.FromPrjFile(prj) : null;
                var ds = new RasterDataset(path, width, height, xMin, yMax - height * cy, cx, cy, bands, type, sr);
                FieldValue[] noData = tif.GetField(NoDataTag);
                if (noData != null && noData.Length > 0)
                {
                    ds.NoData = Number(noData[noData.Length - 1].ToString().Trim('\0', ' '));
                }
                int size = BytesPerSample(type);
                byte[] line = new byte[tif.ScanlineSize()];
                for (int row = 0; row < height; row++)
                {
                    tif.ReadScanline(line, row);
                    for (int col = 0; col < width; col++)
                    {
                        for (int b = 0; b < bands; b++)
                        {
                            int k = (col * bands + b) * size;
                            ds.Values[b][row * width + col] = type == rstPixelType.PT_UCHAR ? line[k]
                                : type == rstPixelType.PT_LONG ? BitConverter.ToInt32(line, k) : (double)BitConverter.ToSingle(line, k);
                        }
                    }
                }
                return ds;
            }
        }

        private static int Field(Tiff tif, TiffTag tag, int fallback)
        {
            FieldValue[] v = tif.GetField(tag);
            return v == null ? fallback : v[0].ToInt();
        }

        private static string Text(double v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        private static double Number(string s)
        {
            return double.Parse(s.Trim(), CultureInfo.InvariantCulture);
        }
    }
}
