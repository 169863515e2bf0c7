/*
 * Counts, for each cell of a grid laid over a LAS dataset's extent, how many distinct point source
 * IDs its points carry, and writes those counts to an integer TIFF raster. Cells covered by more
 * than one flightline stand out this way. Execute first streams the points in batches into a set
 * of source IDs per cell. It then creates the raster and fills it block by block from those sets,
 * so every cell's set stays in memory between the two passes. ParameterInfo fixes the order of the
 * three parameters that Execute reads by index, and Validate reuses that list for the framework's
 * checks.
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
    /// With ClassInterfaceType.None, COM clients see the class only through the interfaces it
    /// implements, here IGPFunction2.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class LASOverlapAreasFunction : IGPFunction2
    {
        /// <summary>
        /// The first Validate call builds this from ParameterInfo, and later calls reuse it as the
        /// reference list for InternalValidate.
        /// </summary>
        private IArray m_Parameters = null;
        private IGPUtilities m_GPUtilities = null; // Required for manipulating dataset and value classes

        /// <summary>
        /// Name returns this, and FullName uses it to look the tool up in the function factory.
        /// </summary>
        private string m_ToolName = "LASOverlapAreas";
        /// <summary>
        /// This holds only a file name; MetadataFile joins it to the folder of the running
        /// assembly.
        /// </summary>
        private string m_metadatafile = "LASOverlapAreas.xml";

        // Constructor
        public LASOverlapAreasFunction()
        {
            // Get an instance of the gp utility object
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region IGPFunction2 Members

        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get
            {
                return "LAS Overlap Areas";
            }
        }

        /// <summary>
        /// Reads the parameters by position: 0 is the LAS dataset or layer, 1 the output raster and
        /// 2 the cell size, matching the order ParameterInfo adds them. Any failure inside adds its
        /// message as error 100 and throws; the finally block releases the COM objects that were
        /// opened.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // get the input parameter name/value
            IGPParameter gpParameter;

            gpParameter = (IGPParameter)paramvalues.get_Element(0);
            IGPValue input_data = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(1);
            IGPValue output_raster = m_GPUtilities.UnpackGPValue(gpParameter);

            gpParameter = (IGPParameter)paramvalues.get_Element(2);
            IGPValue inOutCellsize = m_GPUtilities.UnpackGPValue(gpParameter);

            ILasDataset pLasDataset = null;
            IRasterDataset2 pRasterDataset = null;
            IProgressor pProgressor = null;

            try
            {
                // A LAS dataset element is opened directly. Any other value is decoded as a layer
                // and its dataset taken, after which the layer itself is released.
                if (input_data is DELasDataset)
                {
                    pLasDataset = (ILasDataset)m_GPUtilities.OpenDataset(input_data);
                }
                else
                {
                    ILasDatasetLayer pLasDatasetLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(input_data);
                    pLasDataset = pLasDatasetLayer.Dataset;
                    Marshal.ReleaseComObject(pLasDatasetLayer);
                }

                // The numeric domain in ParameterInfo keeps the cell size above zero, so the
                // divisions below have a positive divisor.
                double cellSize = ((IGPDouble)inOutCellsize).Value;
                IEnvelope extEnv = pLasDataset.Extent;

                // The grid is laid out as LAS Height Metrics As Raster lays out its own: anchored
                // at the extent's lower-left corner, the counts truncated and one added, so the
                // grid always covers the whole extent.
                int numCols = (int)((extEnv.Width / cellSize) + 1);
                // Example: a height of 10 with cell size 3 gives 10/3 = 3.33, plus 1 is 4.33,
                // truncated to 4 rows. A height of exactly 9 gives 3 + 1 = 4 rows as well, so a
                // point lying on the top edge still finds a row.
                int numRows = (int)((extEnv.Height / cellSize) + 1);

                // Each cell keeps the point source IDs (flightlines) of the points in it. Rows
                // count from the top, as the raster's rows do.
                HashSet<int>[] cellSources = new HashSet<int>[numCols * numRows];
                // One batch of 5000 point-info objects is reused for the whole read; each
                // NextLasInfo call refills it, and the loop reads only the first
                // numberPointsCollected entries.
                IArray pPtSet = new ESRI.ArcGIS.esriSystem.ArrayClass();
                for (int i = 0; i < 5000; i++)
                {
                    pPtSet.Add(new LasPointInfoClass());
                }
                // Points come from the dataset's point cloud through a new LasFilterClass with its
                // default settings, handed out batch by batch.
                IEnumLasPoint lps = ((ILasPointCloud)pLasDataset).GetLasPoints(null, (ILasPointFilter)new LasFilterClass(), 1.0, 1.0);
                int numberPointsCollected = 0;
                lps.NextLasInfo(pPtSet, out numberPointsCollected);
                // A batch of zero points ends the loop.
                while (numberPointsCollected > 0)
                {
                    for (int i = 0; i < numberPointsCollected; i++)
                    {
                        ILasPointInfo lpi = (ILasPointInfo)pPtSet.get_Element(i);
                        WKSPointZ pnt = lpi.WksLocation;
                        int col = (int)((pnt.X - extEnv.XMin) / cellSize);
                        // Y grows upward while rows count down from the top, so the row is
                        // flipped. Example with 4 rows and cell size 3: Y = YMin gives (int)0 = 0
                        // and row 3, the bottom row; Y = YMin + 9 gives (int)3 = 3 and row 0.
                        int row = numRows - 1 - (int)((pnt.Y - extEnv.YMin) / cellSize);
                        // A point outside the grid would give an out-of-range index, so it is
                        // skipped rather than clamped.
                        if (col < 0 || col >= numCols || row < 0 || row >= numRows)
                        {
                            continue;
                        }
                        // This is a row-major index from the top-left corner; the raster pass
                        // below reads the cells back with the same formula.
                        int cell = row * numCols + col;
                        // Sets are created only for cells that receive a point, so empty cells
                        // stay null and are written as 0.
                        if (cellSources[cell] == null)
                        {
                            cellSources[cell] = new HashSet<int>();
                        }
                        // A set holds each ID once, so many points from one flightline count as a
                        // single source.
                        cellSources[cell].Add(lpi.PointSourceID);
                    }
                    // Cancel is checked once per batch. Returning here exits before any raster is
                    // created, and the finally block still releases the dataset.
                    if (!TrackCancel.Continue())
                    {
                        return;
                    }
                    lps.NextLasInfo(pPtSet, out numberPointsCollected);
                }

                // The output is a single-band integer TIFF; a name without an extension gets
                // ".tif".
                IDataElement outputElement = (IDataElement)output_raster;
                string sOutLoc = outputElement.GetPath();
                string outRaster = outputElement.Name;
                // Example: a name of overlap becomes overlap.tif, while a name that already has an
                // extension is kept as it is.
                if (!Path.HasExtension(outRaster))
                {
                    outRaster = outRaster + ".tif";
                }
                // The raster's origin is the extent's lower-left corner, the same anchor the grid
                // above uses.
                IPoint outPt = new Point();
                outPt.X = extEnv.XMin;
                outPt.Y = extEnv.YMin;
                dbUtilFunctions.dbUtil pDBUtilFx = new dbUtilFunctions.dbUtil();
                // Columns, rows and cell size are the same numbers used to fill cellSources, so
                // each raster pixel maps to exactly one entry of that array. Pixels are 32-bit
                // integers (PT_LONG) in the LAS dataset's spatial reference.
                pRasterDataset = (IRasterDataset2)pDBUtilFx.CreateRasterSurf(sOutLoc, outRaster, "TIFF", outPt, numCols, numRows, cellSize, cellSize, rstPixelType.PT_LONG, pLasDataset.SpatialReference, true, true);

                IRaster2 pRaster = pRasterDataset.CreateFullRaster() as IRaster2;
                IRasterEdit pRasterEdit = pRaster as IRasterEdit;
                IRasterProps rasterProps = (IRasterProps)((IRasterBandCollection)pRasterDataset).Item(0);
                // Cells written with 0 (no flightline) are marked as NoData.
                rasterProps.NoDataValue = 0;

                // Pixels are written in blocks of up to 512 by 512. Blocks at the right and bottom
                // edges can be smaller, which is why the loops below use each block's own Width
                // and Height.
                IPnt pBlkSz = new PntClass();
                pBlkSz.X = 512;
                pBlkSz.Y = 512;
                IRasterCursor pRasterCursor = pRaster.CreateCursorEx(pBlkSz);

                pProgressor = TrackCancel.Progressor;
                pProgressor.Show();
                do
                {
                    IPixelBlock3 pixelB3 = pRasterCursor.PixelBlock as IPixelBlock3;
                    // TopLeft gives the block's first pixel column (X) and row (Y) in the raster;
                    // the cell index below is offset by these.
                    IPnt tlc = pRasterCursor.TopLeft;
                    Array pixels = (Array)pixelB3.get_PixelData(0);
                    for (int jj = 0; jj < pixelB3.Height; jj++)
                    {
                        for (int ii = 0; ii < pixelB3.Width; ii++)
                        {
                            // Example with 4 columns: a block at top-left (0,0) with jj = 2 and ii
                            // = 1 gives cell 2*4 + 0 + 1 = 9, the same index the first pass used
                            // for row 2, column 1.
                            HashSet<int> sources = cellSources[((int)tlc.Y + jj) * numCols + (int)tlc.X + ii];
                            // The pixel array is indexed column first, then row. A cell whose set
                            // holds IDs 3 and 7 gets 2, and a cell with no points gets 0, which is
                            // NoData.
                            pixels.SetValue(sources == null ? 0 : sources.Count, ii, jj);
                        }
                    }
                    pixelB3.set_PixelData(0, pixels);
                    // Writes the filled block back at its own top-left position; Next then moves
                    // to the following block until none remain.
                    pRasterEdit.Write(tlc, (IPixelBlock)pixelB3);
                } while (pRasterCursor.Next());

                object skip = 0;
                // Statistics are computed once, after every block is written, with a skip factor
                // of 0 passed as an object.
                pRasterDataset.PrecalculateStats(skip);
                Marshal.ReleaseComObject(pRasterCursor);
                Marshal.ReleaseComObject(pRaster);
            }
            catch (Exception ex)
            {
                // The exception text goes into the messages, and the bare exception then tells the
                // framework that the tool failed.
                Messages.AddError(100, ex.Message);
                throw new Exception();
            }
            finally
            {
                // Each object is released only if it was assigned, since a failure can happen
                // before any of them is opened.
                if (pLasDataset != null)
                {
                    Marshal.ReleaseComObject(pLasDataset);
                }
                if (pRasterDataset != null)
                {
                    Marshal.ReleaseComObject(pRasterDataset);
                }
                if (pProgressor != null)
                {
                    Marshal.ReleaseComObject(pProgressor);
                }
            }
        }

        public IName FullName
        {
            get
            {
                // Asks this project's function factory for the name object registered under
                // m_ToolName.
                IGPFunctionFactory aFunctionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)aFunctionFactory.GetFunctionName(m_ToolName);
            }
        }

        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }

        public int HelpContext
        {
            get { return 0; }
        }

        public string HelpFile
        {
            get { return null; }
        }

        /// <summary>
        /// Tries the product levels in a fixed order: Advanced, Standard, Basic, Engine, Engine
        /// GeoDB, then Server. The first one on which 3D Analyst is available is initialized and
        /// the extension checked out, and later levels are not tried. If none has it, the result is
        /// false.
        /// </summary>
        public bool IsLicensed()
        {
            bool productAvailable = false;
            esriLicenseStatus available = esriLicenseStatus.esriLicenseAvailable;

            IAoInitialize aoInit = new AoInitializeClass();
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

        public string MetadataFile
        {
            get
            {
                // The metadata XML is looked for beside the running assembly, so it has to ship in
                // the same folder.
                FileInfo thisAssembly = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return System.IO.Path.Combine(thisAssembly.DirectoryName, this.m_metadatafile);
            }
        }

        public string Name
        {
            get
            {
                return m_ToolName;
            }
        }

        /// <summary>
        /// A new list is built on every call; the order in which the three parameters are added
        /// here is the order Execute reads them by index.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                ArrayClass parameters = new ArrayClass();
                
                // Input parameter
                IGPParameterEdit3 inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new GPLasDatasetLayerType();
                // The input starts out holding an empty LAS dataset layer value.
                inFeatureSetParameter.Value = new GPLasDatasetLayer();
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFeatureSetParameter.DisplayName = "Input LAS Dataset";
                inFeatureSetParameter.Name = "input_las_dataset";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inFeatureSetParameter);

                // Output raster parameter, written as a TIFF
                inFeatureSetParameter = new GPParameterClass();
                inFeatureSetParameter.DataType = new DERasterDatasetType();
                inFeatureSetParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                inFeatureSetParameter.DisplayName = "Output Raster";
                inFeatureSetParameter.Name = "output_raster";
                inFeatureSetParameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inFeatureSetParameter);

                // A low limit of 0 with LowLimitInclusive set to false accepts any cell size above
                // zero but rejects 0 itself.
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

                return parameters;
            }
        }

        /// <summary>
        /// Adds no checks of its own, so Validate returns InternalValidate's messages as they are.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            return;
        }

        /// <summary>
        /// Derives no values, so the call from Validate changes nothing.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            return;
        }

        /// <summary>
        /// The order matters: the parameter list must exist before InternalValidate compares the
        /// values against it, and UpdateMessages runs last so it can add to the messages
        /// InternalValidate produced.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Initialize the output parameters if necessary
            if (m_Parameters == null)
            {
                m_Parameters = this.ParameterInfo;
            }

            // Set the derived values
            if (updateValues == true)
            {
                UpdateParameters(paramvalues, envMgr);
            }

            // Internally validate
            IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // Update any messages
            UpdateMessages(paramvalues, envMgr, validateMessages);

            return validateMessages;
        }

        #endregion
    }
}
