/*
 * Computes per-cell height metrics from a LAS dataset as a geoprocessing tool and writes each
 * requested metric to its own 32-bit float GeoTIFF in an output folder. ParameterInfo declares
 * fourteen parameters, and Execute reads them back by position, so the two must keep the same
 * order. Execute creates one raster and one block cursor per output, then walks the blocks of the
 * first raster's cursor. For each block it builds a TIN from ground and water points, collects the
 * heights of the other points above that TIN per cell, and writes the same block of every output
 * raster. Validate caches ParameterInfo for the framework's internal validation, and IsLicensed
 * checks out the 3D Analyst extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using System.Reflection;
using System.IO;

using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.DataSourcesFile;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Geoprocessing tool class with no generated COM class interface, so callers reach it only
    /// through IGPFunction2. The framework reads ParameterInfo, calls Validate while parameters are
    /// edited, checks IsLicensed, and then calls Execute with parameter values in ParameterInfo
    /// order.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class LASHeightMetricsAsRasterFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter schema cached by Validate on its first call, built from ParameterInfo, and
        /// reused as the reference set for every later internal validation.
        /// </summary>
        private IArray m_Parameters = null;
        /// <summary>
        /// Shared by Execute, which uses it to unpack parameter values, open or decode the input
        /// and wrap output rasters, and by Validate for internal validation.
        /// </summary>
        private IGPUtilities m_GPUtilities = null; // Required for manipulating dataset and value classes

        /// <summary>
        /// Returned by Name and passed as the lookup key to the function factory in FullName.
        /// </summary>
        private string m_ToolName = "LASHeightMetricsAsRaster";
        /// <summary>
        /// Resolved against the directory of the executing assembly by MetadataFile.
        /// </summary>
        private string m_metadatafile = "LASHeightMetricsAsRaster.xml";

        // Constructor
        public LASHeightMetricsAsRasterFunction()
        {
            // Get an instance of the gp utility object
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region IGPFunction2 Members

        /// <summary>
        /// Returns null, so no custom dialog class is named for this tool.
        /// </summary>
        public UID DialogCLSID
        {
            get { return null; }
        }

        /// <summary>
        /// Label shown for the tool; Name supplies the internal tool name instead.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return "LAS Height Metrics As Raster";
            }
        }

        /// <summary>
        /// Reads fourteen parameters by index, resolves the processing extent, creates the output
        /// rasters and their cursors, then fills all rasters block by block. Any exception is
        /// reported as error 100 and rethrown as a plain Exception; the finally block releases the
        /// COM references still held.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // get the input parameter name/value
            IGPParameter gpParameter;

            // Index 0 is the LAS dataset or LAS dataset layer; its concrete type decides below
            // whether it is opened or decoded.
            gpParameter = (IGPParameter)paramvalues.get_Element(0);
            IGPValue input_data = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(1);
            // Output folder that receives every .tif; read only as text.
            IGPValue output_folder = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(2);
            // Prefix for every output file name; the percentile or statistic name is appended
            // directly, with no separator added.
            IGPValue raster_basename = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(3);
            // Requested cell size; after the rasters exist, Execute replaces it with the mean cell
            // size read back from each raster.
            IGPValue inOutCellsize = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(4);
            // Minimum normalized height; a point is kept only when its height above the ground TIN
            // is strictly greater than this value.
            IGPValue inOutHtCutOff = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(5);
            // Minimum number of kept heights a cell needs before it gets a value instead of
            // NoData.
            IGPValue inMinPts = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(6);
            // Multivalue of whole-number percentiles; each entry becomes one output raster, in
            // list order.
            IGPValue inHtPctl = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(7);
            // Mean flag; the standard deviation, skewness, kurtosis and MAD flags follow at
            // indexes 8 to 11.
            IGPValue inMean = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(8);
            IGPValue inStdev = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(9);
            IGPValue inSkew = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(10);
            IGPValue inKurt = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(11);
            IGPValue inMad = m_GPUtilities.UnpackGPValue(gpParameter);

            // Index 12 is the derived_folder parameter and is not read. Index 13 is the
            // output raster list, which this method fills.
            gpParameter = (IGPParameter)paramvalues.get_Element(13);
            // Derived multivalue to which each created raster is appended, so the framework sees
            // the rasters as tool outputs.
            IGPValue out_rasters = m_GPUtilities.UnpackGPValue(gpParameter);

            ILasDataset pLasDataset = null;
            ILasPointCloud pLasPointCloud = null;

            IGPMultiValue pGpMultiPctl = null;
            IGPMultiValue out_rastersMV = null;

            IRasterDataset2 pRasterDataset = null;
            IRaster2 pRaster = null;
            IRasterCursor pRasterCursor = null;

            ISpatialReference pSR = null;
            IProgressor pProgressor = null;

            // Placeholder; overwritten from the parameter before use.
            double cellSize = -1;
            // Default only; overwritten from the parameter value before any point is tested.
            double htCutOff = 1.0;
            string sOutBaseName = "";
            string sOutLoc = "";
            IGPExtent pGPExt = null;
            IEnvelope pEnv = null;
            IEnvelope envExtent = null;
            esriGPExtentEnum envType;
            IGPValue pExtValue = null;
            // pRasterArr, rasterObjArr and cursorObjArr are parallel: the same index always refers
            // to the same output raster.
            IArray pRasterArr = null;
            IArray rasterObjArr = null;
            IArray cursorObjArr = null;

            // Make minNumPts 4. Minimum (3) for lsqfit, but with only 3 you get no vegetation vs ground discrimination.
            // I think 5 (2x2 square, plus center point) is better, but 9 is usual, so I'm compromising.
            int minNumPts = 4; 
            
            // Total number of output rasters, which is also the number of slots in the three
            // arrays.
            int numOutputsRequested = 0;

            // Indexes into output arrays of non-percentile outputs.
            bool reqMean = false;
            // Slot index of each statistic raster; -1 means the statistic was not requested or not
            // yet given a slot. Percentile slots never match any of these.
            int idxMean = -1;
            bool reqStdev = false;
            int idxStdev = -1;
            bool reqSkew = false;
            int idxSkew = -1;
            bool reqKurt = false;
            int idxKurt = -1;
            bool reqMad = false;
            int idxMad = -1;

            // Never set to true here, so the catch block always adds the exception message as an
            // error.
            bool isDebug = false;

            try
            {
                // Get the dataset.  
                // Due to what appears to be a bug in ArcGIS, the input may or may not be a layer.
                // If it's a feature class, create an actual object out of it.  Otherwise we can just get the layer itself.
                if (input_data is DELasDataset)
                {
                    // Dataset element path: the value names a LAS dataset on disk rather than a
                    // layer.
                    pLasDataset = (ILasDataset)m_GPUtilities.OpenDataset(input_data); // This only works for a featureclass (i.e., not a layer or table view)
                }
                else
                {
                    // Layer path: if the value does not decode to a LAS dataset layer, the cast
                    // gives null and reading Dataset throws, which the catch block reports.
                    ILasDatasetLayer pLasDL = m_GPUtilities.DecodeLayer(input_data) as ILasDatasetLayer;
                    pLasDataset = pLasDL.Dataset;
                    // Only the layer wrapper is released; the dataset it returned is kept and
                    // released in the finally block.
                    Marshal.ReleaseComObject(pLasDL);
                }

                // Get input cellSize 
                cellSize = ((IGPDouble)inOutCellsize).Value;

                // Default from ParameterInfo is 2; the domain there rejects zero and negative
                // values.
                htCutOff = ((IGPDouble)inOutHtCutOff).Value;

                // Overrides the local default of 4 with the parameter value, whose domain excludes
                // zero and negatives.
                minNumPts = ((IGPLong)inMinPts).Value;

                // Percentiles keep the first slots, so slot i for i below Count uses the i-th
                // percentile.
                pGpMultiPctl = (IGPMultiValue)inHtPctl;

                // Created rasters are appended here in slot order.
                out_rastersMV = (IGPMultiValue)out_rasters;

                // Starts as the percentile count; each requested statistic adds one slot below.
                numOutputsRequested = pGpMultiPctl.Count;

                // Get the non-percentile boolean inputs.
                reqMean = ((IGPBoolean)inMean).Value;
                // Each flag read here can add one more output raster after the percentiles.
                reqStdev = ((IGPBoolean)inStdev).Value;
                reqSkew = ((IGPBoolean)inSkew).Value;
                reqKurt = ((IGPBoolean)inKurt).Value;
                reqMad = ((IGPBoolean)inMad).Value;

                // From this point numOutputsRequested counts every output
                // raster, percentiles plus one for each statistic flag that is set.
                if (reqMean)
                {
                    // Example: percentiles {25, 75} with mean and MAD requested gives 2 + 1 + 1 =
                    // 4 outputs.
                    numOutputsRequested++;
                }
                if (reqStdev)
                {
                    numOutputsRequested++;
                }
                if (reqSkew)
                {
                    numOutputsRequested++;
                }
                if (reqKurt)
                {
                    numOutputsRequested++;
                }
                if (reqMad)
                {
                    numOutputsRequested++;
                }

                // Resolves the geoprocessing extent environment; a null result from the branches
                // below falls back to the full LAS dataset extent.
                pExtValue = envMgr.FindEnvironment("extent").Value;
                if (pExtValue is IGPExtent)
                {
                    // An extent environment is used only when it is an explicit value; any other
                    // extent kind falls back to the dataset extent.
                    pGPExt = (IGPExtent)pExtValue;
                    pEnv = pGPExt.GetExtent(out envType);
                    if (envType == esriGPExtentEnum.esriGPExtentValue)
                    {
                        // Empty text means no explicit extent was entered, even though the extent
                        // kind is a value.
                        string sEnvExtent = ((IGPValue)pGPExt).GetAsText();
                        if (!sEnvExtent.Equals(""))
                        {
                            // The four bounds are copied into a new envelope, so later use does
                            // not depend on the environment's envelope object.
                            envExtent = new Envelope();
                            envExtent.XMin = pEnv.XMin;
                            envExtent.XMax = pEnv.XMax;
                            envExtent.YMin = pEnv.YMin;
                            envExtent.YMax = pEnv.YMax;
                        }
                        else
                        {
                            envExtent = null;
                        }
                    }
                    else
                    {
                        envExtent = null;
                    }
                }
                else if (pExtValue is GPEnvelope)
                {
                    IEnvelope pExtEnv;
                    esriGPExtentEnum extType;
                    // GPEnvelope values are resolved through IGPUtilities2; a null envelope means
                    // no usable extent, which again falls back to the dataset extent.
                    pExtEnv = ((IGPUtilities2)m_GPUtilities).GetExtent(pExtValue, out extType);
                    if (pExtEnv != null)
                    {
                        envExtent = new Envelope();
                        envExtent.XMin = pExtEnv.XMin;
                        envExtent.XMax = pExtEnv.XMax;
                        envExtent.YMin = pExtEnv.YMin;
                        envExtent.YMax = pExtEnv.YMax;
                    }
                    else
                    {
                        envExtent = null;
                    }
                }

                // With no usable extent environment, the rasters cover the whole LAS dataset.
                if (envExtent == null)
                {
                    envExtent = pLasDataset.Extent;
                }

                // Slot-indexed lists of rasters, raster datasets and cursors; all three are filled
                // in slot order by the next two loops.
                pRasterArr = new ESRI.ArcGIS.esriSystem.ArrayClass();
                rasterObjArr = new ESRI.ArcGIS.esriSystem.ArrayClass();
                cursorObjArr = new ESRI.ArcGIS.esriSystem.ArrayClass();

                sOutLoc = output_folder.GetAsText();
                sOutBaseName = raster_basename.GetAsText();

                // Creates one raster per slot: percentiles first in list order, then mean, stdev,
                // skew, kurt and mad for whichever are set. Example: percentiles {10, 90} with
                // mean and kurt gives slot 0 "10", slot 1 "90", slot 2 "mean", slot 3 "kurt".
                for (int rasterIdx = 0; rasterIdx < numOutputsRequested; rasterIdx++)
                {
                    string outRasterAdditionalName = "";
                    string outRaster;
                    string outFile;
                    if (rasterIdx < pGpMultiPctl.Count)
                    {
                        // Percentile rasters are named after the value; with base name "height_"
                        // and percentile 90 the file is height_90.tif.
                        outRasterAdditionalName = ((IGPLong)pGpMultiPctl.get_Value(rasterIdx)).Value.ToString();
                    }
                    else if (reqMean && idxMean == -1)
                    {
                        outRasterAdditionalName = "mean";
                        // The -1 test lets each statistic claim exactly one slot; on later
                        // iterations this branch is skipped and the next unclaimed statistic takes
                        // the slot.
                        idxMean = rasterIdx;
                    }
                    else if (reqStdev && idxStdev == -1)
                    {
                        outRasterAdditionalName = "stdev";
                        idxStdev = rasterIdx;
                    }
                    else if (reqSkew && idxSkew == -1)
                    {
                        outRasterAdditionalName = "skew";
                        idxSkew = rasterIdx;
                    }
                    else if (reqKurt && idxKurt == -1)
                    {
                        outRasterAdditionalName = "kurt";
                        idxKurt = rasterIdx;
                    }
                    else if (reqMad && idxMad == -1)
                    {
                        outRasterAdditionalName = "mad";
                        idxMad = rasterIdx;
                    }
                    // File name is base name plus suffix plus ".tif", so the base name must carry
                    // its own separator.
                    outRaster = sOutBaseName + outRasterAdditionalName + ".tif";
                    outFile = System.IO.Path.Combine(sOutLoc, outRaster);

                    // Avoids overwriting existing files: if height_90.tif exists, height_90_1.tif,
                    // then height_90_2.tif and so on are tried until a free name is found, and
                    // outRaster keeps the free one.
                    int i = 1;
                    string candidateFile = outFile;
                    while (File.Exists(candidateFile))
                    {
                        outRaster = (Path.GetFileNameWithoutExtension(outFile) + "_" + i +
                                    Path.GetExtension(outFile));
                        candidateFile = Path.Combine(sOutLoc, outRaster);
                        ++i;
                    }

                    // Raster origin is the lower-left corner of the processing extent.
                    IPoint outPt = new Point();
                    IEnvelope extEnv = envExtent;
                    outPt.X = extEnv.XMin;
                    outPt.Y = extEnv.YMin;

                    dbUtilFunctions.dbUtil pDBUtilFx = new dbUtilFunctions.dbUtil();

                    // Column and row counts are truncated after adding one. Example: width 1000
                    // and cell size 2 gives 501 columns; width 999.5 gives 500.75, truncated to
                    // 500.
                    int numCols = (int)((extEnv.Width / cellSize) + 1);
                    int numRows = (int)((extEnv.Height / cellSize) + 1);

                    // Outputs take the spatial reference of the LAS dataset, not of the extent
                    // environment.
                    ISpatialReference rasterSR = pLasDataset.SpatialReference;
                    
                    // Float pixels match the float values written per cell and the float.MinValue
                    // NoData value.
                    rstPixelType myPixelType = rstPixelType.PT_FLOAT;

                    IRasterDataset outputRD = pDBUtilFx.CreateRasterSurf(sOutLoc, outRaster, "TIFF", outPt, numCols, numRows, cellSize, cellSize, myPixelType, rasterSR, true, true);
                    pRasterDataset = (IRasterDataset2)outputRD;

                    // Wrapping the dataset as a GP value lets it be added to the derived output
                    // rasters list.
                    IGPValue rasterOut = m_GPUtilities.MakeGPValueFromObject(pRasterDataset);
                    out_rastersMV.AddValue(rasterOut);

                    // rasterObjArr index equals the slot index used everywhere below.
                    rasterObjArr.Add(pRasterDataset);
                }

                // For each raster, add a corresponding IRaster and IRasterCursor.
                for (int rsCt = 0; rsCt < numOutputsRequested; rsCt++)
                {
                    // Second pass over the slots: each raster dataset gets a full raster and a
                    // block cursor.
                    pRasterDataset = (IRasterDataset2)rasterObjArr.get_Element(rsCt);
                    pRaster = pRasterDataset.CreateFullRaster() as IRaster2;

                    // Replaces the parameter cell size with the raster's mean cell size in X;
                    // block envelopes and point-to-cell mapping below use this value.
                    cellSize = ((IRasterProps)pRaster).MeanCellSize().X;

                    double avgX, avgY, avgZ;
                    ((ILasPointCloud)pLasDataset).EstimatePointSpacing(null, out avgX, out avgY, out avgZ);

                    // The subset size can be precisely set by giving the squared desired size of the set.
                    double desiredCursorNumPts = 10000.0 * 300.0; // 10,000 * 300 = 3 million chosen after experimenting with speed and correctness.
                    // Block edge length in cells, derived from the third spacing value avgZ.
                    // Example: sqrt(3,000,000) is about 1732.05; with avgZ 0.5 and cell size 1
                    // this is ceil(866.03) = 867 cells per side.
                    int subsetSize = (int)Math.Ceiling(Math.Sqrt(desiredCursorNumPts) * avgZ / cellSize);

                    // This must be done anew for each raster within the loop, and can't be reused.
                    IPnt pBlkSz = new PntClass();
                    // Square blocks: each dimension uses the same subsetSize.
                    pBlkSz.X = subsetSize;
                    pBlkSz.Y = subsetSize;

                    // Every cursor uses the same block size over rasters of the same size, so all
                    // cursors step through the same blocks in the same order; the main loop
                    // depends on this when it advances them together.
                    pRasterCursor = pRaster.CreateCursorEx(pBlkSz); // creates the cursor for each tile - this is used to write to each cell within each tile

                    pRasterArr.Add(pRaster);
                    // Cursor stored at the same slot index as its raster and dataset.
                    cursorObjArr.Add(pRasterCursor);
                }

                // Point cloud view of the dataset, used to fetch the height points for each block.
                pLasPointCloud = (ILasPointCloud)pLasDataset;
                
                // Array to contain lidar points to be used within LSQ fit.
                int arrSize = 5000;
                // Buffer reused for every batch read from the point enumerator; each batch fills
                // at most arrSize entries.
                WKSPointZ[] arrPts = new WKSPointZ[arrSize]; // contains points (X, Y, Z)
                int[] arrClass = new int[arrSize]; // contains the LAS point classification for each point.

                // Filter to get all points within the overall AOI to be used for the tin.
                ILasFilter pTinFilter = new LasFilterClass();
                ILongArray classCodes = new LongArrayClass();
                classCodes.Add(2); // ground
                classCodes.Add(8); // water
                pTinFilter.ClassCodes = classCodes;

                // Filter to get only the non-ground points to be used for the output.
                ILasFilter pHtDataFilter = new LasFilterClass();
                ILongArray notClassCodes = new LongArrayClass();
                notClassCodes.Add(1); // unclassified
                notClassCodes.Add(3); // low veg
                notClassCodes.Add(4); // mid veg
                notClassCodes.Add(5); // high veg
                pHtDataFilter.ClassCodes = notClassCodes;

                // Create a dynamic tin
                ILasSurface pLasSurface = pLasDataset.CreateDynamicSurface();

                // One pass per block of slot 0's cursor; the loop ends when that cursor's Next
                // returns false.
                do
                {
                    // The extent of slot 0's raster is used for the block envelope of every slot,
                    // since all rasters share extent and cell size.
                    pRasterDataset = (IRasterDataset2)rasterObjArr.get_Element(0);
                    IEnvelope cellEnv = ((IGeoDataset)pRasterDataset).Extent;

                    IEnvelope cursorEnv = new EnvelopeClass();

                    // Slot 0's raster and cursor are loaded here; other slots are loaded inside
                    // the write loop.
                    pRaster = (IRaster2)pRasterArr.get_Element(0);
                    pRasterCursor = (IRasterCursor)cursorObjArr.get_Element(0);

                    IRasterEdit pRasterEdit = pRaster as IRasterEdit;

                    IRasterBandCollection bandCol = (IRasterBandCollection)pRasterDataset;
                    IRasterProps rasterProps = (IRasterProps)bandCol.Item(0);
                    // NoData is float.MinValue, the value written to cells that have too few
                    // heights.
                    rasterProps.NoDataValue = float.MinValue;

                    IPixelBlock3 pixelB3 = null;

                    int pBlkWidth = 0;
                    int pBlkHeight = 0;

                    Array pixels;

                    object pixel;

                    IPnt tlc = null;
                    
                    int rastCount = bandCol.Count;

                    // Block size comes from slot 0's pixel block; edge blocks can be smaller than
                    // subsetSize.
                    pixelB3 = pRasterCursor.PixelBlock as IPixelBlock3;
                    pBlkWidth = pixelB3.Width;
                    pBlkHeight = pixelB3.Height;
                    
                    // One height list per cell, in row-major order: index = row * width + column.
                    // Example: width 867, row 2, column 5 gives index 1739.
                    List<List<double>> ptsToBeUsedForPctle = new List<List<double>>();
                    // One stats object is reused for every cell and slot; SetData replaces its
                    // data before each use.
                    DescriptiveStats myStatsObj = new DescriptiveStats();
                    for (long rowCt = 0; rowCt < pBlkHeight; rowCt++)
                    {
                        for (long colCt = 0; colCt < pBlkWidth; colCt++)
                        {
                            ptsToBeUsedForPctle.Add(new List<double>()); // List ptsToBeUsedForPctle contains a List for each cell.
                        }
                    }

                    // Turns the block's top-left pixel position into map coordinates. Example:
                    // raster XMin 500000, YMax 4200000, cell size 1, top-left (867, 0) and width
                    // 867 gives XMin 500867, XMax 501734 and YMax 4200000.
                    tlc = pRasterCursor.TopLeft;
                    cursorEnv.XMin = cellEnv.XMin + tlc.X * cellSize;
                    cursorEnv.YMax = cellEnv.YMax - tlc.Y * cellSize;
                    cursorEnv.XMax = cursorEnv.XMin + pBlkWidth * cellSize;
                    cursorEnv.YMin = cursorEnv.YMax - (pBlkHeight * cellSize);

                    // The TIN is limited to the ground and water points inside the current block's
                    // envelope.
                    pTinFilter.AreaOfInterest = cursorEnv;

                    // A dynamic TIN is built for each block. When it is null, no heights are
                    // gathered and nothing is written for this block.
                    ITinSurface pTIN = (ITinSurface)pLasSurface.AsTin(null, pTinFilter, 1, esriTinPointSelectionMethod.esriTinPointSelection_ACTUALPOINTS, 1);
                    if (pTIN != null)
                    {
                        // Height points are fetched for the same envelope the TIN was built from.
                        pHtDataFilter.AreaOfInterest = cursorEnv;

                        int ptsNum;
                        IEnumLasPoint pEnumLasPt = pLasPointCloud.GetLasPoints(null, (ILasPointFilter)pHtDataFilter, 1, 1);

                        // Retrieve LAS points via the retrieval of their X, Y, Z and LAS Class.
                        pEnumLasPt.Attribute = esriLasAttributeType.esriLasAttributeNone; // needed to not retrieve attributes and thus speed up processing.
                        // ptsNum receives the number of points in this batch; the loop below runs
                        // until a batch returns zero.
                        pEnumLasPt.NextAttrLong(arrSize, out ptsNum, out arrPts[0], out arrClass[0], null, null, null); // get a buffer of points
                        while (ptsNum > 0)
                        {
                            for (int nPt = 0; nPt < ptsNum; nPt++)
                            {
                                // Each point is mapped to a cell, normalized against the TIN, and
                                // kept only when above the cutoff.
                                WKSPointZ currentPt = arrPts[nPt];

                                // Make sure the point is within the current raster cursor window.
                                int x = (int)((currentPt.X - cursorEnv.XMin) / cellSize);
                                int y = (int)((cursorEnv.YMax - currentPt.Y) / cellSize);
                                // Example: cell size 1, block XMin 500867 and YMax 4200000; a
                                // point at X 500870.4 and Y 4199998.2 gives column 3, row 1 and
                                // list index 1 * 867 + 3 = 870.
                                int z = ((y * pBlkWidth) + x);
                                // Points on the block's right or bottom edge get x equal to the
                                // width or y equal to the height and are skipped.
                                if ((x < pBlkWidth) && (y < pBlkHeight))
                                {
                                    // Ground elevation interpolated from the block's TIN at the
                                    // point's location; void values, such as outside the TIN's
                                    // triangles, are skipped.
                                    double pTinZ = pTIN.get_Z(currentPt.X, currentPt.Y);

                                    if (!(pTIN.IsVoidZ(pTinZ)))
                                    {
                                        // Height above ground. Example: point Z 312.7 over ground
                                        // 300.2 gives 12.5, which the default cutoff of 2 keeps.
                                        double ht = currentPt.Z - pTinZ;
                                        if (ht > htCutOff) // normalized height cutoff filter
                                        {
                                            // Stored after a cast to float and widened back to
                                            // double in the list.
                                            ptsToBeUsedForPctle[z].Add((float)ht);
                                        }
                                    }
                                }
                            }
                            // Fetches the next batch into the same buffers; ptsNum of zero ends
                            // the loop.
                            pEnumLasPt.NextAttrLong(arrSize, out ptsNum, out arrPts[0], out arrClass[0], null, null, null);
                        }

                        // Sorting is done only when percentile or MAD rasters are requested;
                        // sorting once here serves every percentile slot and the MAD slot.
                        if (pGpMultiPctl.Count > 0 | reqMad)
                        {
                            for (int i = 0; i < ptsToBeUsedForPctle.Count; i++)
                            {
                                ptsToBeUsedForPctle[i].Sort();
                            }

                        }

                        // Writes the current block to every output raster using the per-cell
                        // height lists gathered above.
                        for (int rasterIdx = 0; rasterIdx < numOutputsRequested; rasterIdx++)
                        {
                            IRaster2 rasterTemp;
                            // Slot 0's objects are already loaded; other slots fetch their own
                            // raster, cursor and pixel block, which sit on the same block because
                            // all cursors advance in step.
                            if (rasterIdx != 0)
                            {
                                pRasterDataset = (IRasterDataset2)rasterObjArr.get_Element(rasterIdx);
                                pRaster = (IRaster2)pRasterArr.get_Element(rasterIdx);
                                pRasterCursor = (IRasterCursor)cursorObjArr.get_Element(rasterIdx);

                                pixelB3 = pRasterCursor.PixelBlock as IPixelBlock3;

                                pRasterEdit = pRaster as IRasterEdit;
                                IRasterBandCollection bandColTemp = (IRasterBandCollection)pRasterDataset;
                                IRasterProps rasterPropsTemp = (IRasterProps)bandColTemp.Item(0);
                                // NoData is set on each slot's band the same way as for slot 0.
                                rasterPropsTemp.NoDataValue = float.MinValue;
                            }

                            // Stays 0 for statistic slots; only percentile slots read a percentile
                            // value.
                            double pctlToUse = 0;
                            if (rasterIdx != idxMean && rasterIdx != idxStdev && rasterIdx != idxSkew && rasterIdx != idxKurt && rasterIdx != idxMad)
                            {
                                // Slot index doubles as the percentile list index because
                                // percentiles take the first slots. Example: list {10, 90}, slot 1
                                // gives 90.
                                pctlToUse = ((IGPLong)pGpMultiPctl.get_Value(rasterIdx)).Value;
                            }

                            // Band 0 pixel values, read here column first and then row.
                            pixels = (Array)pixelB3.get_PixelData(0);
                            for (int jj = 0; jj < pBlkHeight; jj++)
                            {
                                for (int ii = 0; ii < pBlkWidth; ii++)
                                {
                                    pixel = pixels.GetValue(ii, jj);

                                    // Same row-major index used when the heights were gathered.
                                    int listIndex = (jj * pBlkWidth) + ii;
                                    List<double> heights = ptsToBeUsedForPctle[listIndex];
                                    int nPoints = heights.Count;
                                    // Cells with fewer than minNumPts heights above the cutoff get
                                    // NoData.
                                    if (nPoints >= minNumPts)
                                    {
                                        if (rasterIdx == idxMean)
                                        {
                                            double mn = 0;
                                            for (int k = 0; k < heights.Count; k++)
                                            {
                                                mn += heights[k];
                                            }
                                            // Plain arithmetic mean. Example: heights {3, 5, 10}
                                            // give 18 / 3 = 6.
                                            mn /= heights.Count;
                                            pixel = (float)mn;
                                        }
                                        else if (rasterIdx == idxStdev)
                                        {
                                            // SetData loads this cell's heights, and the result is
                                            // read from Result after Analyze.
                                            myStatsObj.SetData(heights);
                                            myStatsObj.Analyze();
                                            pixel = (float)myStatsObj.Result.StdDev;
                                        }
                                        else if (rasterIdx == idxSkew)
                                        {
                                            myStatsObj.SetData(heights);
                                            // Skewness needs its flag passed to Analyze before
                                            // Result.Skewness is read.
                                            myStatsObj.Analyze(bSkewness: true);
                                            pixel = (float)myStatsObj.Result.Skewness;
                                        }
                                        else if (rasterIdx == idxKurt)
                                        {
                                            myStatsObj.SetData(heights);
                                            // Kurtosis is requested explicitly, with skewness
                                            // turned off.
                                            myStatsObj.Analyze(bSkewness: false, bKurtosis: true);
                                            pixel = (float)myStatsObj.Result.Kurtosis;
                                        }
                                        else if (rasterIdx == idxMad)
                                        {
                                            // "MAD" (well, the median absolute deviation around the median) is an alternative metric to the standard deviation.
                                            double median = (float)myStatsObj.Percentile(heights, 50);

                                            // Absolute deviations from the median. Example:
                                            // heights {2, 3, 4, 10, 11} with median 4 give {2, 1,
                                            // 0, 6, 7}, sorted to {0, 1, 2, 6, 7} before their
                                            // median is taken.
                                            List <double> argValues = new List<double>();
                                            for (int k = 0; k < heights.Count; k++)
                                            {
                                                double arg = Math.Abs(heights[k] - median);
                                                argValues.Add(arg);
                                            }
                                            argValues.Sort(); // This is not yet sorted, and now we need it sorted to get the MAD (property of the afore-made list).
                                            pixel = (float)(myStatsObj.Percentile(argValues, 50));
                                        }
                                        else
                                        {
                                            // Extract the percentile from the percentiles grid parameter.
                                            pixel = (float)myStatsObj.Percentile(heights, pctlToUse);
                                        }
                                        // Computed value written back into the block at column ii
                                        // and row jj.
                                        pixels.SetValue(pixel, ii, jj);
                                    }
                                    else
                                    {
                                        // Written as float.MinValue, which matches the NoData
                                        // value set on the band.
                                        pixel = float.MinValue;
                                        pixels.SetValue(pixel, ii, jj);
                                    }
                                }
                            }
                            // Writes the filled block back at the block's top-left position; every
                            // slot writes to the same position.
                            pixelB3.set_PixelData(0, pixels);
                            pRasterEdit.Write(tlc, (IPixelBlock)pixelB3);

                            // Slot 0's cursor is advanced only by the loop condition; each other
                            // slot advances its own cursor here, keeping all cursors on the same
                            // block.
                            if (rasterIdx != 0)
                            {
                                pRasterCursor.Next();
                            }
                        }
                    }
                    
                    if (pTIN != null)
                    {
                        // The TIN is released every block because a new one is built for the next
                        // block.
                        Marshal.ReleaseComObject(pTIN);
                    }

                    // Slot 0's cursor controls the loop; its Next moves it to the next block.
                    pRasterCursor = (IRasterCursor)cursorObjArr.get_Element(0);
                }while (pRasterCursor.Next());

                // After every block is written, statistics are computed for each output raster and
                // its dataset reference is released.
                for (int rstCt = 0; rstCt < (numOutputsRequested); rstCt++)
                {
                    // Build statistics and pyramids
                    pRasterDataset = (IRasterDataset2)rasterObjArr.get_Element(rstCt);
                    object skip = 0;
                    // Skip factor 0 is passed to PrecalculateStats.
                    pRasterDataset.PrecalculateStats(skip);                    
                    Marshal.ReleaseComObject(pRasterDataset);
                }

                // Success path; the finally block still runs its releases.
                return;
            }
            catch (Exception ex)
            {
                if (isDebug == false)
                {
                    // The original message is reported as error code 100, since the exception
                    // thrown next carries no message.
                    Messages.AddError(100, ex.Message);
                }
                // A new exception signals failure to the caller; the original exception's type and
                // stack trace are not passed on.
                throw new Exception();
            }
            finally
            {
                // Releases COM references that may still be held, whether Execute ended normally
                // or through the catch block.
                if (pLasDataset != null)
                {
                    Marshal.ReleaseComObject(pLasDataset);
                }
                if (pRasterDataset != null)
                {
                    Marshal.ReleaseComObject(pRasterDataset);
                }
                if (pSR != null)
                {
                    Marshal.ReleaseComObject(pSR);
                }
                if (pProgressor != null)
                {
                    Marshal.ReleaseComObject(pProgressor);
                }
            }
        }

        /// <summary>
        /// Looks up this tool's name object in the tool factory using m_ToolName.
        /// </summary>
        public IName FullName
        {
            get
            {
                IGPFunctionFactory aFunctionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)aFunctionFactory.GetFunctionName(m_ToolName);
            }
        }

        /// <summary>
        /// No custom renderer is supplied for any parameter.
        /// </summary>
        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }

        /// <summary>
        /// No help topic or help file is given.
        /// </summary>
        public int HelpContext
        {
            get { return 0; }
        }

        public string HelpFile
        {
            get { return null; }
        }

        /// <summary>
        /// Tries product levels from Advanced to Standard, Basic, Engine, Engine GeoDB and Server.
        /// The first one where 3D Analyst is available is initialized and the extension checked
        /// out; if none is available the method returns false.
        /// </summary>
        public bool IsLicensed()
        {
            bool productAvailable = false;
            // Each product check compares against this status, so only an available extension
            // counts.
            esriLicenseStatus available = esriLicenseStatus.esriLicenseAvailable;

            IAoInitialize aoInit = new AoInitializeClass();
            // Advanced is tested first, so a machine with several licenses initializes the highest
            // product that offers 3D Analyst.
            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            { // 3D ADV
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            { // 3D Std
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            { // 3D Lite
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {    // Engine
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {    // Engine GeoDB
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {    // Server
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvailable = true;
            }
            return productAvailable; // return true if you want your tool to execute
        }

        /// <summary>
        /// Metadata XML is expected beside the built assembly, in the same directory.
        /// </summary>
        public string MetadataFile
        {
            get
            {
                FileInfo thisAssembly = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return System.IO.Path.Combine(thisAssembly.DirectoryName, this.m_metadatafile);
            }
        }

        /// <summary>
        /// Internal tool name, the same value used as the factory key in FullName.
        /// </summary>
        public string Name
        {
            get
            {
                return m_ToolName;
            }
        }

        /// <summary>
        /// Builds a new parameter array on every call. Its order fixes the indexes Execute reads: 0
        /// input, 1 folder, 2 base name, 3 cell size, 4 cutoff, 5 minimum points, 6 percentiles, 7
        /// to 11 statistic flags, 12 derived folder, 13 output rasters.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                ArrayClass parameters = new ArrayClass();
                
                // Input parameter
                IGPParameterEdit3 inFeatureSetParameter = new GPParameterClass();
                // Accepts a LAS dataset layer; Execute also handles a LAS dataset element value.
                inFeatureSetParameter.DataType = new GPLasDatasetLayerType();
                inFeatureSetParameter.Value = new GPLasDatasetLayer();
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Input LAS dataset";
                inFeatureSetParameter.Name = "input_las_dataset";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inFeatureSetParameter);

                // Output folder parameter
                inFeatureSetParameter = new GPParameterClass();
                // Folder input; Execute uses only its text path.
                inFeatureSetParameter.DataType = new DEFolderType();
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Output Folder";
                inFeatureSetParameter.Name = "output_folder";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inFeatureSetParameter);

                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPStringType();
                inFeatureSetParameter.Value = new GPString();
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Base Name For Output Rasters";
                inFeatureSetParameter.Name = "raster_basename";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                ((IGPString)inFeatureSetParameter.Value).Value = "height_";
                parameters.Add(inFeatureSetParameter);

                // Cell size must be greater than zero; the low limit is exclusive.
                IGPDomain domain = (IGPDomain)new GPNumericDomain();
                ((IGPNumericDomain)domain).LowLimit = 0;
                ((IGPNumericDomain)domain).LowLimitInclusive = false;

                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPDoubleType();
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Cellsize";
                inFeatureSetParameter.Name = "cellsize";
                inFeatureSetParameter.Domain = domain;
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;                
                parameters.Add(inFeatureSetParameter);

                domain = (IGPDomain)new GPNumericDomain();
                ((IGPNumericDomain)domain).LowLimit = 0;
                ((IGPNumericDomain)domain).LowLimitInclusive = false;

                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPDoubleType();
                IGPValue cutOff = new GPDouble();
                ((IGPDouble)cutOff).Value = 2;
                inFeatureSetParameter.Value = cutOff;
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Minimum Height Cutoff";
                inFeatureSetParameter.Name = "minimum_height_cutoff";
                inFeatureSetParameter.Domain = domain;
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inFeatureSetParameter);

                domain = (IGPDomain)new GPNumericDomain();
                ((IGPNumericDomain)domain).LowLimit = 0;
                ((IGPNumericDomain)domain).LowLimitInclusive = false;

                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPLongType();
                IGPValue minimumPoints = new GPLong();
                ((IGPLong)minimumPoints).Value = 4;
                inFeatureSetParameter.Value = minimumPoints;
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Minimum Nunber Of Points";
                inFeatureSetParameter.Name = "minimum_number_points";
                inFeatureSetParameter.Domain = domain;
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inFeatureSetParameter);

                // Height Percentiles
                inFeatureSetParameter = new GPParameterClass();
                // Percentiles are a multivalue of longs, which Execute reads through IGPLong.
                IGPDataType longDT = new GPLongType();

                IGPMultiValueType inputMultiVariableType = new GPMultiValueType();
                inputMultiVariableType.MemberDataType = longDT;

                IGPMultiValue defaultMultiVar = new GPMultiValue();
                defaultMultiVar.MemberDataType = longDT;

                inFeatureSetParameter.Name = "height_percentiles";
                inFeatureSetParameter.DisplayName = "Height Percentiles";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DataType = inputMultiVariableType; // To be visible in the dialog we must use the multivalue type as the parameter type.
                // The default list is empty, so with no percentiles only the statistic flags
                // create outputs.
                inFeatureSetParameter.Value = defaultMultiVar;
                parameters.Add(inFeatureSetParameter);

                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPBooleanType();
                IGPValue gpBoolValue = new GPBoolean();
                ((IGPBoolean)gpBoolValue).Value = false;
                // Mean flag defaults to false, so a statistic raster appears only when its flag is
                // set.
                inFeatureSetParameter.Value = gpBoolValue;
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Mean";
                inFeatureSetParameter.Name = "mean";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(inFeatureSetParameter);

                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPBooleanType();
                // The Mean and Standard Deviation parameters share one default value object.
                inFeatureSetParameter.Value = gpBoolValue; // Same gpBoolValue as above (Mean) - both are false by default
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Standard Deviation";
                inFeatureSetParameter.Name = "standard_deviation";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(inFeatureSetParameter);

                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPBooleanType();
                IGPValue gpBoolValueForSkew = new GPBoolean();
                ((IGPBoolean)gpBoolValueForSkew).Value = false;
                // Skewness, kurtosis and MAD each get their own default object.
                inFeatureSetParameter.Value = gpBoolValueForSkew; 
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Skewness";
                inFeatureSetParameter.Name = "skewness";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(inFeatureSetParameter);

                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPBooleanType();
                IGPValue gpBoolValueForKurt = new GPBoolean();
                ((IGPBoolean)gpBoolValueForKurt).Value = false;
                inFeatureSetParameter.Value = gpBoolValueForKurt;
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Kurtosis";
                inFeatureSetParameter.Name = "kurtosis";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(inFeatureSetParameter);

                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPBooleanType();
                IGPValue gpBoolValueForMad = new GPBoolean();
                ((IGPBoolean)gpBoolValueForMad).Value = false;
                inFeatureSetParameter.Value = gpBoolValueForMad;
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Median Absolute Deviation";
                inFeatureSetParameter.Name = "median_absolute_deviation";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(inFeatureSetParameter);

                // Derived Output Layer
                IGPParameterEdit3 pScratchLayer = new GPParameterClass();
                // Derived folder output that mirrors output_folder through the dependency; Execute
                // does not read it.
                pScratchLayer.DataType = new DEFolderType();
                pScratchLayer.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                pScratchLayer.DisplayName = "Output Folder";
                pScratchLayer.Name = "derived_folder";
                pScratchLayer.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;

                IGPSchema pSchemaWSOut = new GPFeatureSchemaClass();
                // CloneDependency makes the derived schema copy the output_folder parameter it
                // depends on.
                pSchemaWSOut.CloneDependency = true;

                pScratchLayer.Schema = pSchemaWSOut;
                pScratchLayer.AddDependency("output_folder");

                parameters.Add(pScratchLayer);

                pScratchLayer = new GPParameterClass();
                // Output raster list whose members are raster datasets; Execute appends each
                // created raster to it.
                IGPDataType rasterDT = new DERasterDatasetType();

                IGPMultiValueType outputMultiVarType = new GPMultiValueType();
                outputMultiVarType.MemberDataType = rasterDT;

                IGPMultiValue outputMultiVar = new GPMultiValue();
                outputMultiVar.MemberDataType = rasterDT;

                pScratchLayer.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                pScratchLayer.DisplayName = "Output Rasters";
                pScratchLayer.Name = "output_rasters";
                pScratchLayer.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                pScratchLayer.DataType = outputMultiVarType;
                // Starts empty and is filled only during Execute.
                pScratchLayer.Value = outputMultiVar;
                parameters.Add(pScratchLayer);

                return parameters;
            }
        }

        /// <summary>
        /// Adds no messages of its own; Validate passes the internal validation messages through
        /// unchanged.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            return;
        }

        /// <summary>
        /// No parameters are derived or changed while editing.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            return;
        }

        /// <summary>
        /// Runs the framework's internal validation against the cached schema; the two update hooks
        /// it calls do nothing here.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Initialize the output parameters if necessary
            if (m_Parameters == null)
            {
                // Built only once, so later changes to ParameterInfo take effect only in a new
                // instance.
                m_Parameters = this.ParameterInfo;
            }

            // Set the derived values
            if (updateValues == true)
            {
                // Runs only when the framework asks for derived values to be updated.
                UpdateParameters(paramvalues, envMgr);
            }

                // Internally validate
            IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // Update any messages
            UpdateMessages(paramvalues, envMgr, validateMessages);

            // Returns the internal validation messages, which UpdateMessages leaves as they are.
            return validateMessages;
        }

        #endregion
    }
}
