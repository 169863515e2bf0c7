/*
 * Finds local maxima in a canopy height raster and writes each one as a point feature, as a
 * COM-visible geoprocessing tool. ParameterInfo defines seven parameters in a fixed order.
 * Validate runs UpdateParameters to suggest defaults that depend on the raster's unit and a
 * default output name, then validates the values. Execute reads the same seven values by position,
 * scans the raster in overlapping 256 by 256 pixel blocks, and for each cell at or above the
 * minimum height sizes a square window from a quadratic in the cell's height. It keeps the cell as
 * a peak if no value in that window exceeds it. All members share one GP utilities object created
 * in the constructor.
 */
using System;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.DataSourcesRaster;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// The fixed GUID and ProgId let the geoprocessing framework create the class through COM. With
    /// ClassInterfaceType.None, only the implemented interfaces, here IGPFunction2, are exposed to
    /// COM clients.
    /// </summary>
    [ComVisible(true)]
    [Guid("f1065dcb-5a7a-4c2c-8e25-9f03fa596db5")]
    [ProgId("DDDAnalystSampleTools.CanopyPeaksFunction")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CanopyPeaksFunction : IGPFunction2 
    {
        /// <summary>
        /// Cache of the parameter definitions. Validate fills it on its first call and passes it to
        /// InternalValidate as the schema the incoming values are checked against.
        /// </summary>
        IArray m_Parameters = null;
        /// <summary>
        /// Shared helper for unpacking parameter values, opening datasets, decoding layers and
        /// packing defaults. It is created in the constructor, so every member can use it without a
        /// null check.
        /// </summary>
        ESRI.ArcGIS.Geoprocessing.IGPUtilities m_GPUtilities = null;
        /// <summary>
        /// Returned by Name and passed by FullName to the tool factory as the lookup key for the
        /// function name.
        /// </summary>
        private string m_ToolName = "CanopyPeaks"; 
        /// <summary>
        /// File name only; MetadataFile resolves it against the folder of the executing assembly.
        /// </summary>
        private string m_metadatafile = "CanopyPeaks.xml";

        public CanopyPeaksFunction()
        {
            m_GPUtilities = new ESRI.ArcGIS.Geoprocessing.GPUtilitiesClass();
        }
        #region IGPFunction2 Members

        public UID DialogCLSID
        {
            get { 
                return null;
            }
        }

        public string DisplayName
        {
            get {
                return "Canopy Peaks";
            }
        }

        /// <summary>
        /// Runs the peak search. Parameters are read by index in the order ParameterInfo adds them,
        /// so reordering the definitions there means changing these indices too. Any exception is
        /// reported to the messages as error 100, and then a new exception is thrown.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
            // Get the input parameter
            ESRI.ArcGIS.Geoprocessing.IGPParameter pInputParameter = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(0);
            IGPValue pInputValue = m_GPUtilities.UnpackGPValue(pInputParameter);

            ESRI.ArcGIS.Geoprocessing.IGPParameter pOutputParameter = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(1);
            // The output value is cast to IDataElement further down to get the name and catalog
            // path of the feature class to create.
            IGPValue pOutputValue = m_GPUtilities.UnpackGPValue(pOutputParameter);
            
            IGPParameter pHeightParameter = (IGPParameter)paramvalues.get_Element(2);
            IGPValue pHeightValue = m_GPUtilities.UnpackGPValue(pHeightParameter);

            IGPParameter pAParameter = (IGPParameter)paramvalues.get_Element(3);
            IGPValue pAValue = m_GPUtilities.UnpackGPValue(pAParameter);

            IGPParameter pBParameter = (IGPParameter)paramvalues.get_Element(4);
            IGPValue pBValue = m_GPUtilities.UnpackGPValue(pBParameter);

            IGPParameter pCParameter = (IGPParameter)paramvalues.get_Element(5);
            IGPValue pCValue = m_GPUtilities.UnpackGPValue(pCParameter);

            IGPParameter pMaxKernelParameter = (IGPParameter)paramvalues.get_Element(6);
            IGPValue pMaxKernelValue = m_GPUtilities.UnpackGPValue(pMaxKernelParameter);

            IRasterDataset2 ipInputRasterDataset = null;
            IRaster2 ipInputRaster = null;
            
            IPnt pCellSize = null;
            double dMinHeight = -1;
            // Holds the window width chosen for the current cell inside the loop, and is the value
            // written to the KernelSize field.
            int iKernelSize = -1;
            // Half of the largest allowed window. It sets both the margin skipped at every block
            // edge and the overlap between neighbouring blocks.
            int iKernelHalfRadius = -1;
            double a = -1;
            double b = -1;
            double c = -1;
            double maxKernelSize = -1;
            int kernelSizeMax = -1;
            IGeoDataset ipGeoDs = null;
            ISpatialReference ipSpatialReference = null;
            IProgressor ipProgressor = null;
            IGPExtent ipGpExtent = null;
            IEnvelope ipEnvInput = null;
            IEnvelope ipEnv = null;

            ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum pExtentEnum;
            IGPValue pExtentValue = null;
            
	        bool blnNullInputs = false;

            try 
	        {

                // Get the input (CHM image) 
                // This could be a geoprocessing layer or an raster dataset
                if (pInputValue is ESRI.ArcGIS.Geodatabase.DERasterDataset)
                {
                    // A raster dataset value is opened directly.
                    ipInputRasterDataset = (IRasterDataset2)m_GPUtilities.OpenDataset(pInputValue);
                }
                else
                {
                    // Any other value is decoded as a raster layer and the dataset behind its
                    // raster is taken. The temporary raster and layer wrappers are released once
                    // the dataset reference is held.
                    ESRI.ArcGIS.Carto.IRasterLayer ipInputRasterLayer = (IRasterLayer)m_GPUtilities.DecodeLayer(pInputValue);
                    ESRI.ArcGIS.DataSourcesRaster.IRaster2 ipInputRasterTemp = (ESRI.ArcGIS.DataSourcesRaster.IRaster2)ipInputRasterLayer.Raster;
                    ipInputRasterDataset = (IRasterDataset2)ipInputRasterTemp.RasterDataset;
                    Marshal.ReleaseComObject(ipInputRasterTemp);
                    Marshal.ReleaseComObject(ipInputRasterLayer);
                }

                // A full raster over the dataset supplies the pixel blocks, the raster properties
                // and the pixel-to-map conversion used below.
                ipInputRaster = (IRaster2)ipInputRasterDataset.CreateFullRaster();

                // The same dataset viewed as a geo dataset gives the spatial reference used for
                // the output.
                ipGeoDs = (IGeoDataset)ipInputRasterDataset;

                // Get the arguments
                
                dMinHeight = ((IGPDouble)pHeightValue).Value;
                
                // Window-size model terms: for a cell of height h, the window width in map units
                // is A + B*h + C*h squared.
                a = ((IGPDouble)pAValue).Value;
                b = ((IGPDouble)pBValue).Value;
                c = ((IGPDouble)pCValue).Value;
                // In map units, like the model terms; it is turned into a cell count after the
                // cell size is known.
                maxKernelSize = ((IGPDouble)pMaxKernelValue).Value;

                // Check to see if a valid (or NULL) extent setting is present
                pExtentValue = envMgr.FindEnvironment("extent").Value;
                // Resulting Extent
                ipEnvInput = (IEnvelope)(ipGeoDs.Extent);
                if (pExtentValue is ESRI.ArcGIS.Geoprocessing.IGPExtent)
                {
                    ipGpExtent = (IGPExtent)pExtentValue;
                    ipEnv = ipGpExtent.GetExtent(out pExtentEnum);
                    // If we do get a valid extent value - act accordingly
                    // Otherwise use the default input dataset (valid) extent as the extent env.
                    if (pExtentEnum == ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum.esriGPExtentValue
                        && !((IGPValue)ipGpExtent).GetAsText().Equals(""))
                    {
                        ipEnvInput = new EnvelopeClass();
                        ipEnvInput.XMin = ipEnv.XMin;
                        ipEnvInput.XMax = ipEnv.XMax;
                        ipEnvInput.YMin = ipEnv.YMin;
                        ipEnvInput.YMax = ipEnv.YMax;
                    }
                }
                else if (pExtentValue is ESRI.ArcGIS.Geoprocessing.GPEnvelope)
                {
                    IEnvelope pMyExtent = ((IGPUtilities2)m_GPUtilities).GetExtent(pExtentValue, out pExtentEnum);
                    if (pMyExtent != null)
                    {
                        ipEnvInput = new EnvelopeClass();
                        ipEnvInput.XMin = pMyExtent.XMin;
                        ipEnvInput.XMax = pMyExtent.XMax;
                        ipEnvInput.YMin = pMyExtent.YMin;
                        ipEnvInput.YMax = pMyExtent.YMax;
                    }
                }
                // If we still don't have a valid input extent from the above, use the default. (should have one)
                if (ipEnvInput == null)
                {
                    ipEnvInput = ipGeoDs.Extent;
                }

                // add output fc
                IDataElement ipDEOutput = (IDataElement)pOutputValue;
                // Becomes the name of the new feature class in the target workspace.
                string sName = ipDEOutput.Name;
                string sPath = ipDEOutput.GetPath();

                // A feature class name object built from the catalog path tells which workspace
                // holds the output and whether it belongs inside a feature dataset.
                ESRI.ArcGIS.Geodatabase.IFeatureClassName pOutFCName = (ESRI.ArcGIS.Geodatabase.IFeatureClassName)new ESRI.ArcGIS.Geoprocessing.GPUtilitiesClass().CreateFeatureClassName(ipDEOutput.CatalogPath);
        
                // The workspace is opened from that name object, and the new class is later
                // reopened through it by name.
                IFeatureWorkspace ipFeatureWks = (IFeatureWorkspace)((IName)((IDatasetName)pOutFCName).WorkspaceName).Open();
                
                // In the stand-alone branch, the output is given the input raster's spatial
                // reference, so coordinates from PixelToMap can be stored as they are.
                ISpatialReference pOutSpaRef = ipGeoDs.SpatialReference;
                dbUtilFunctions.dbUtil pdbUtil = new dbUtilFunctions.dbUtil();

                // A null feature dataset name means the class goes directly into the workspace.
                // Otherwise it is created inside the opened feature dataset, and the raster's
                // spatial reference is not passed.
                if (pOutFCName.FeatureDatasetName == null)
                {
                    pdbUtil.CreateFeatureClassWS(ipFeatureWks, sName, esriGeometryType.esriGeometryPoint, false, false, pOutSpaRef, -1);
                }
                else
                {
                    IFeatureDataset currentFDS = (IFeatureDataset)((IName)pOutFCName.FeatureDatasetName).Open();
                    pdbUtil.CreateFeatureClassDS(currentFDS, sName, esriGeometryType.esriGeometryPoint, false, false, -1);
                }

                // Reopened by name after either branch, since neither creation call returns
                // anything that is used here.
                IFeatureClass ipFC = ipFeatureWks.OpenFeatureClass(sName);

                // Height holds the peak cell value, Block the block counter starting at 1,
                // KernelSize the odd window width in cells, and PeakId a running count starting at
                // 0 across all blocks.
                pdbUtil.AddField(ipFC, "Height", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                pdbUtil.AddField(ipFC, "Block", true, esriFieldType.esriFieldTypeInteger, 4, 0, 0);
                pdbUtil.AddField(ipFC, "KernelSize", true, esriFieldType.esriFieldTypeSmallInteger, 2, 0, 0);
                pdbUtil.AddField(ipFC, "PeakId", true, esriFieldType.esriFieldTypeInteger, 4, 0, 0);

                // The field indices are looked up once, so the inner loop can set values by index.
                int iheightindex = ipFC.FindField("Height");
                int iblockindex = ipFC.FindField("Block");
                int ipeakidindex = ipFC.FindField("PeakId");
                int ikernelindex = ipFC.FindField("KernelSize");

                // A buffered insert cursor, used with one feature buffer whose shape and field
                // values are overwritten before each InsertFeature.
                IFeatureCursor ipFeatCur = ipFC.Insert(true);
                IFeatureBuffer pFeatBuf = ipFC.CreateFeatureBuffer();
                
                // Get data prop
                ESRI.ArcGIS.DataSourcesRaster.IRasterProps ipSrcRasProp = (ESRI.ArcGIS.DataSourcesRaster.IRasterProps)ipInputRaster;
                float fNoDataValue = -1;
                if (ipSrcRasProp.NoDataValue != null)
                    fNoDataValue = Convert.ToSingle(((float[])ipSrcRasProp.NoDataValue)[0]);

                // Only the X component of the mean cell size is used, both for the maximum window
                // and for each cell's window, so the window width is measured along X.
                pCellSize = ipSrcRasProp.MeanCellSize();
                // Turns the max window size from map units into cells and forces it odd so the
                // window has a centre cell. For example, 7.0 with 0.5 cells gives 14, which
                // becomes 13 and a half radius of 6. It is never below the 3x3 minimum window.
                kernelSizeMax = (int)(maxKernelSize / pCellSize.X);
                if (kernelSizeMax % 2 == 0){
                    kernelSizeMax -= 1;
                }
                if (kernelSizeMax < 3){
                    kernelSizeMax = 3;
                }

                // Every cell's window is clamped to kernelSizeMax, so this half radius bounds
                // every search and keeps each window inside the block that was read.
                iKernelHalfRadius = kernelSizeMax / 2;

                // Blocks are 256 by 256 pixels. One pixel block object is created here and
                // refilled on every read.
                IPnt ipBlockSize = new PntClass();
                ipBlockSize.X = 256.0;
                ipBlockSize.Y = 256.0;

                IRaster pRaster = (IRaster)ipInputRaster;
                IPixelBlock ipPixBlk = pRaster.CreatePixelBlock(ipBlockSize);

                // Pixel coordinates of the upper-left corner of the current block, starting at the
                // raster origin.
                IPnt ipUL = new PntClass();
                ipUL.X = 0.0;
                ipUL.Y = 0.0;

                // blockid is incremented before each read, so the first block is 1. peakid numbers
                // peaks from 0 across the whole run.
                int blockid = 0;
                int peakid = 0;
                // One point object is reused as the shape for every peak.
                IPoint ipPnt = new PointClass();
                // Blocks advance by 256 minus twice the half radius in each direction. With a half
                // radius of 6 the step is 244: the first block tests local rows 6 to 249, and the
                // next starts at row 244, whose local row 6 is row 250. Tested rows therefore meet
                // with no gap and no repeat, and each cell is tested in only one block.
                while (ipUL.Y < ipSrcRasProp.Height)
                {
                    while (ipUL.X < ipSrcRasProp.Width)
                    {
                        // The counter is bumped per read, so Block identifies which read found a
                        // peak. The read then fills the block at ipUL.
                        blockid++;
                        // read in the pixelblock
                        pRaster.Read(ipUL, ipPixBlk);

                        IPixelBlock3 ipPixBlk3 = (ESRI.ArcGIS.DataSourcesRaster.IPixelBlock3)ipPixBlk;

                        // Only cells at least the half radius away from every block edge are
                        // tested. Any window up to kernelSizeMax then fits inside the block, so
                        // GetVal is never asked for a pixel outside it.
                        for (int i = iKernelHalfRadius; i < ipBlockSize.Y-iKernelHalfRadius; i++)
                        {
                            // Skips cells whose largest possible window would reach past the
                            // bottom row of the raster. The last half radius rows, and any block
                            // rows beyond the raster, are never tested.
                            if (ipUL.Y + i + iKernelHalfRadius < ipSrcRasProp.Height)
                            {
                                for (int j = iKernelHalfRadius; j < ipBlockSize.X-iKernelHalfRadius; j++)
                                {
                                    // The same rule for the right edge: columns whose largest
                                    // window would pass the raster width are skipped.
                                    if (ipUL.X + j + iKernelHalfRadius < ipSrcRasProp.Width)
                                    {
                                        // The value comes from band 0. GetVal takes the column
                                        // before the row, which is why j is passed before i.
                                        float fPixVal = -1.0f;

                                        // get the cell value

                                        fPixVal = Convert.ToSingle(ipPixBlk.GetVal(0, j, i));
                                        
                                        // Cells below the minimum height are never candidates; the
                                        // comparison is in single precision. For a passing cell,
                                        // the model width in map units is divided by the cell size
                                        // and truncated. With A 2.51503, B 0, C 0.00901, a height
                                        // of 20 and 0.5 cells, 2.51503 + 3.604 = 6.119 map units,
                                        // which is 12.24 cells, truncated to 12.
                                        if(fPixVal >= (float)dMinHeight)
                                        {            
                                            // define the size of the kernel
                                            iKernelSize = (int)(((a) + (b * fPixVal) + (c * Math.Pow(fPixVal,2)))/pCellSize.X);
                                            
                                            // Even widths drop by one so the window is centred on
                                            // the cell; the 12 from the example becomes 11, giving
                                            // a search half radius of 5.
                                            if (iKernelSize % 2 == 0) {
                                                iKernelSize -= 1;
                                            }
 
                                            // max size
                                            if (iKernelSize < 3) {
                                                // Widths under 3, including zero or negative results
                                                // of the formula, become 3. Widths above
                                                // kernelSizeMax are cut to it, which keeps every
                                                // window within the tested margin of the block.
                                                iKernelSize = 3;
                                            } else if (iKernelSize > kernelSizeMax) {
                                                iKernelSize = kernelSizeMax;
                                            }
            
                                            // Ranges from 1 up to iKernelHalfRadius because of the
                                            // clamp above.
                                            int iSearchHalfRadius = iKernelSize / 2;

                                            // The cell is a peak unless some value in its window
                                            // is strictly greater. Equal neighbours do not
                                            // disqualify it, so every cell of a flat top with
                                            // equal values yields its own point.
                                            bool bool_found = true;

                                            // Scans the whole square window row by row, including
                                            // the centre cell, which can never exceed itself.
                                            for (int k = i - iSearchHalfRadius; k <= i + iSearchHalfRadius; k++)
                                            {
                                                for (int l = j - iSearchHalfRadius; l <= j + iSearchHalfRadius; l++)
                                                {
                                                    float fnewPixVal = -1.0f;

                                                    fnewPixVal = Convert.ToSingle(ipPixBlk.GetVal(0, l, k));
                                                    
                                                    if (fnewPixVal > fPixVal)
                                                    {
                                                        bool_found = false;
                                                        // This only leaves the column loop; the row loop
                                                        // checks the flag just below and stops as well.
                                                        break;
                                                    }
                                                }
                                                // Stops scanning further rows once a higher
                                                // neighbour has been found.
                                                if (bool_found == false)
                                                {
                                                    break;
                                                }
                                            }

                                            // create a point
                                            if (bool_found == true)
                                            {
                                                // Pixel coordinates are converted back to
                                                // raster-wide ones by adding the block corner before
                                                // mapping to map units.
                                                double dX, dY;
                                                // PixelToMap returns the x coordinate first, so the first out
                                                // value is assigned to X.
                                                ipInputRaster.PixelToMap((int)ipUL.X + j, (int)ipUL.Y + i, out dX, out dY);
                                                ipPnt.X = dX;
                                                ipPnt.Y = dY;

                                                // The reused point is assigned as the shape, and the
                                                // field values are set fresh for each peak.
                                                pFeatBuf.Shape = (IGeometry)ipPnt;
                                                pFeatBuf.set_Value(iheightindex, (double)fPixVal);
                                                // Records which read found the peak. Tested regions
                                                // of neighbouring blocks do not overlap, so a cell
                                                // never gets two Block values.
                                                pFeatBuf.set_Value(iblockindex, blockid);
                                                pFeatBuf.set_Value(ipeakidindex, peakid);
                                                pFeatBuf.set_Value(ikernelindex, iKernelSize);
                                                ipFeatCur.InsertFeature(pFeatBuf);
                                                // Incremented after the insert, so the first peak
                                                // gets PeakId 0.
                                                peakid++;
                                            }

                                        }
                                        
                                    }
                                    
                                }
                            }
                        }
                        // Moves right by the overlapped step. The row of blocks ends once the
                        // corner reaches the raster width.
                        ipUL.X += ipBlockSize.X-(iKernelHalfRadius*2);
                    }
                    // Returns to the left edge and moves down by the same overlapped step.
                    ipUL.X = 0.0;
                    ipUL.Y += ipBlockSize.Y - (iKernelHalfRadius * 2);
                }

                // The buffer, cursor and feature class are released here only when the scan
                // completes without an exception.
                Marshal.ReleaseComObject(pFeatBuf);
                Marshal.ReleaseComObject(ipFeatCur);
                Marshal.ReleaseComObject(ipFC);
                
            } catch(Exception ex) {
                 
                    // This flag is never set, so the error message is always
                    // added before the exception is rethrown.
                    if (blnNullInputs == false)
                    {
                        // The caught exception's text reaches the geoprocessing messages as error
                        // code 100.
                        Messages.AddError(100, ex.Message);
                    }
                    throw new Exception();
            } finally {
                 
                // The input dataset is released on both the success and the failure path.
                if (ipInputRasterDataset != null)
                {
                    Marshal.ReleaseComObject(ipInputRasterDataset);
                }
                if (ipSpatialReference != null)
                {
                    Marshal.ReleaseComObject(ipSpatialReference);
                }
                 
                if(ipProgressor!=null)
                    Marshal.ReleaseComObject(ipProgressor);
            }
        }


        /// <summary>
        /// Builds the function name by asking a new instance of the tool factory for the name
        /// registered under m_ToolName.
        /// </summary>
        public IName FullName
        {
            get {
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                 
                return (IName)functionFactory.GetFunctionName(m_ToolName);
            }
        }

        /// <summary>
        /// No custom renderer is supplied for any parameter.
        /// </summary>
        public object GetRenderer(IGPParameter pParam)
        {
            return null; // No renderer;
        }

        public int HelpContext
        {
            get {
                return 0;
            }
        }

        public string HelpFile
        {
            get {
                return null;
            }
        }

        /// <summary>
        /// Tries the product codes in a fixed order. For the first one under which the 3D Analyst
        /// extension is available, it initializes that product, checks the extension out and
        /// returns true. It returns false without initializing anything when none qualify. A true
        /// result therefore also leaves a product initialized and the extension checked out.
        /// </summary>
        public bool IsLicensed()
        {
            bool isSAAvailable = false;
            // Each probe is compared with esriLicenseAvailable, so any other status moves on to
            // the next product code.
            esriLicenseStatus saAvailable = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInit = new AoInitializeClass();

            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcInfo, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == saAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcInfo);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isSAAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcEditor, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == saAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcEditor);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isSAAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcView, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == saAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcView);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isSAAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == saAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isSAAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == saAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isSAAvailable = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == saAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isSAAvailable = true;
            }
            return isSAAvailable;
        }

        /// <summary>
        /// Resolves the metadata file name against the folder that contains the loaded assembly, so
        /// the file is looked up beside the DLL.
        /// </summary>
        public string MetadataFile
        {
            get {
                string pathPrefix = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                return System.IO.Path.Combine(pathPrefix, m_metadatafile);
            }
        } 

        public string Name
        {
            get {
                return m_ToolName;
            }
        }

        /// <summary>
        /// Builds new definitions on every access. The order of the Add calls fixes the indices
        /// used by Execute and UpdateParameters: 0 input raster, 1 output points, 2 minimum height,
        /// 3 constant A, 4 coefficient B, 5 coefficient C and 6 max window size.
        /// </summary>
        public IArray ParameterInfo
        {
            get {
                IArray paramArray = new ESRI.ArcGIS.esriSystem.ArrayClass();

                //Input raster
                IGPParameterEdit3 inputParam = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                // The raster layer type accepts either a layer or a raster dataset, which is why
                // Execute and UpdateParameters handle both forms.
                inputParam.DataType = new ESRI.ArcGIS.Geoprocessing.GPRasterLayerTypeClass();
                inputParam.Value = new ESRI.ArcGIS.Geoprocessing.GPRasterLayerClass();
                inputParam.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                inputParam.DisplayName = "Input Raster Canopy Height Model (CHM)";
                inputParam.Name = "input_canopy_height_raster";
                inputParam.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
                paramArray.Add(inputParam);

                IGPParameterEdit3 outputParam = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                // A feature class data element; Execute casts the value to IDataElement to get its
                // name and catalog path.
                outputParam.DataType = new ESRI.ArcGIS.Geodatabase.DEFeatureClassTypeClass();
                outputParam.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputParam.DisplayName = "Output Points";
                outputParam.Name = "output_points";
                outputParam.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
                paramArray.Add(outputParam);

                // Low limit 0, not inclusive, so zero and negative values fail validation.
                // Separate domain objects of this kind are built for minimum height, constant A
                // and max window size.
                IGPDomain domain = new ESRI.ArcGIS.Geoprocessing.GPNumericDomainClass();
                ((IGPNumericDomain)domain).LowLimit = 0;
                ((IGPNumericDomain)domain).LowLimitInclusive = false;
                
                
                IGPParameterEdit3 heightParam = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                heightParam.DataType = new ESRI.ArcGIS.Geoprocessing.GPDoubleTypeClass();
                ESRI.ArcGIS.Geodatabase.IGPValue pTempVal = new ESRI.ArcGIS.Geoprocessing.GPDoubleClass();
                ((IGPDouble)pTempVal).Value = 2.0;
                // A minimum height of 2.0 stays in place unless UpdateParameters finds a metre or
                // foot projected raster and the user has not altered this value.
                heightParam.Value = pTempVal;
                heightParam.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                heightParam.DisplayName = "Minimum Height";
                heightParam.Name = "minimum_height";
                heightParam.Domain = domain;
                heightParam.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
                paramArray.Add(heightParam);

                IGPDomain domain2 = new ESRI.ArcGIS.Geoprocessing.GPNumericDomainClass();
                ((IGPNumericDomain)domain2).LowLimit = 0;
                ((IGPNumericDomain)domain2).LowLimitInclusive = false;
                
                // Constant A has no initial value and must be positive. UpdateParameters fills it
                // in only for metre or foot rasters.
                IGPParameterEdit3 aParam = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                aParam.DataType = new ESRI.ArcGIS.Geoprocessing.GPDoubleTypeClass();
                aParam.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                aParam.DisplayName = "Constant A";
                aParam.Name = "constant_a";
                aParam.Domain = domain2;
                aParam.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
                paramArray.Add(aParam);

                // Coefficient B defaults to 0.0 and has no domain. It is the one model term
                // UpdateParameters never sets.
                IGPParameterEdit3 bParam = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                bParam.DataType = new ESRI.ArcGIS.Geoprocessing.GPDoubleTypeClass();
                ESRI.ArcGIS.Geodatabase.IGPValue pTempVal1 = new ESRI.ArcGIS.Geoprocessing.GPDoubleClass();
                ((IGPDouble)pTempVal1).Value = 0.0;
                bParam.Value = pTempVal1;
                bParam.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                bParam.DisplayName = "Coefficient B";
                bParam.Name = "coefficient_b";
                bParam.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
                paramArray.Add(bParam);
           
                // Coefficient C has no domain, so zero or negative values pass validation.
                IGPParameterEdit3 cParam = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                cParam.DataType = new ESRI.ArcGIS.Geoprocessing.GPDoubleTypeClass();
                cParam.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                cParam.DisplayName = "Coefficient C";
                cParam.Name = "coefficient_c";
                cParam.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
                paramArray.Add(cParam);

                IGPDomain domain3 = new ESRI.ArcGIS.Geoprocessing.GPNumericDomainClass();
                ((IGPNumericDomain)domain3).LowLimit = 0;
                ((IGPNumericDomain)domain3).LowLimitInclusive = false;
                
                // In map units and must be positive. Execute converts it to cells, makes it odd
                // and raises it to at least 3.
                IGPParameterEdit3 maxKernelParam = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                maxKernelParam.DataType = new ESRI.ArcGIS.Geoprocessing.GPDoubleTypeClass();
                maxKernelParam.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                maxKernelParam.DisplayName = "Max Window Size";
                maxKernelParam.Name = "max_window_size";
                maxKernelParam.Domain = domain3;
                maxKernelParam.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
                paramArray.Add(maxKernelParam);
                
                return paramArray;
            }
        }

        /// <summary>
        /// Adds no messages, although Validate still calls it after internal validation.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
        }

        /// <summary>
        /// Suggests unit-dependent defaults when the input changes, and a default output when none
        /// has been set. Numeric defaults go through SetDefaultDouble, so values the user has
        /// altered are never overwritten.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter pInputParameter = (IGPParameter)paramvalues.get_Element(0);
            IGPValue pInputValue = m_GPUtilities.UnpackGPValue(pInputParameter);

            IGPParameter pOutputParameter = (IGPParameter)paramvalues.get_Element(1);
            IGPValue pOutputValue = m_GPUtilities.UnpackGPValue(pOutputParameter);

            // the input was altered: suggest defaults that suit the linear unit of the raster
            if (pInputParameter.Altered)
            {
                IRasterDataset2 ipInputRasterDataset;
                // The input is unpacked again here and opened the same two ways as in Execute.
                IGPValue pAlteredValue = m_GPUtilities.UnpackGPValue(pInputParameter);

                // This could be a GPLayer or a Dataset
                if (pAlteredValue is ESRI.ArcGIS.Geodatabase.DERasterDataset)
                {
                    ipInputRasterDataset = (IRasterDataset2)m_GPUtilities.OpenDataset(pAlteredValue);
                }
                else
                {
                    ESRI.ArcGIS.Carto.IRasterLayer ipInputRasterLayer = (IRasterLayer)m_GPUtilities.DecodeLayer(pAlteredValue);
                    ESRI.ArcGIS.DataSourcesRaster.IRaster2 ipInputRasterTemp = (ESRI.ArcGIS.DataSourcesRaster.IRaster2)ipInputRasterLayer.Raster;
                    ipInputRasterDataset = (IRasterDataset2)ipInputRasterTemp.RasterDataset;
                    ipInputRasterDataset.CreateFullRaster();

                    Marshal.ReleaseComObject(ipInputRasterTemp);
                    Marshal.ReleaseComObject(ipInputRasterLayer);
                }

                ISpatialReference ipSpatialReference = ((IGeoDataset)ipInputRasterDataset).SpatialReference;
                // Defaults are suggested only for projected rasters; geographic or missing
                // references leave every value as it is.
                if (ipSpatialReference != null && ipSpatialReference is IProjectedCoordinateSystem)
                {
                    ILinearUnit ipLinearUnit = ((IProjectedCoordinateSystem)ipSpatialReference).CoordinateUnit;

                    // An exact 1.0 metres per unit selects metre defaults. Indices 2, 3, 5 and 6
                    // are minimum height, A, C and max window, while B at index 4 keeps its value.
                    if (ipLinearUnit.MetersPerUnit == 1.0)
                    {
                        // meters
                        SetDefaultDouble(paramvalues, 2, 3.0);
                        SetDefaultDouble(paramvalues, 3, 2.51503);
                        SetDefaultDouble(paramvalues, 5, 0.00901);
                        SetDefaultDouble(paramvalues, 6, 7.0);
                    }
                    else if (Math.Abs(ipLinearUnit.MetersPerUnit - 0.3048) < 0.1)
                    {
                        // feet
                        SetDefaultDouble(paramvalues, 2, 10.0);
                        // Any unit within 0.1 of 0.3048 metres, roughly 0.2048 to 0.4048, is
                        // treated as feet. Other units, such as 1000 metres per unit, get no
                        // defaults.
                        SetDefaultDouble(paramvalues, 3, 8.251);
                        SetDefaultDouble(paramvalues, 5, 0.00274);
                        SetDefaultDouble(paramvalues, 6, 20.0);
                    }
                }
            }

            // generate a default output name
            if (!pOutputParameter.Altered && pOutputValue.IsEmpty())
            {
                // An empty scratch workspace path or a folder workspace gets the shp extension;
                // any other workspace type gets none.
                IDataElement ipScratchWorkspace = (IDataElement)pEnvMgr.FindEnvironment("scratchWorkspace").Value;
                string sExtension;
                if (ipScratchWorkspace.GetPath() == "")
                {
                    sExtension = "shp";
                }
                else if (ipScratchWorkspace.Type == "DEFolder")
                {
                    sExtension = "shp";
                }
                else
                {
                    sExtension = "";
                }

                // The default output value is generated from the tool name, the output parameter
                // and the input value, then packed into the output parameter.
                IGPValue pDefaultOutputValue = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, Name, pOutputParameter, pInputValue, sExtension, 27);
                m_GPUtilities.PackGPValue(pDefaultOutputValue, pOutputParameter);
            }
        }

        /// <summary>
        /// Packs a double into the parameter at index unless the user has altered it, so loading
        /// another raster keeps any value the user typed.
        /// </summary>
        private void SetDefaultDouble(IArray paramvalues, int index, double value)
        {
            IGPValue pDefaultValue = new ESRI.ArcGIS.Geoprocessing.GPDoubleClass();
            ((IGPDouble)pDefaultValue).Value = value;

            IGPParameter pParameter = (IGPParameter)paramvalues.get_Element(index);
            if (!pParameter.Altered)
            {
                m_GPUtilities.PackGPValue(pDefaultValue, pParameter);
            }
        }

        /// <summary>
        /// Caches ParameterInfo on the first call and validates against it. When updateValues is
        /// true, UpdateParameters runs first, so suggested defaults are in place before
        /// InternalValidate checks the values.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, validateMessages);

            return validateMessages;
        }

        #endregion
    }
}
