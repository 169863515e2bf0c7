/*
 * Finds noise points in a LAS dataset and can reclassify them in the LAS files, write them to a
 * point feature class, or both. The geoprocessing framework calls ParameterInfo to learn the
 * fourteen parameters, Validate while they are edited (it runs UpdateParameters, the internal
 * check and UpdateMessages in that order), IsLicensed before a run, and then Execute. Execute
 * opens the inputs, resolves the processing extent and optional ground raster, creates the output
 * class, and hands everything to one of two private classifiers: a height test for methods 1 and
 * 2, or a grid-based isolation test combined with the height test for method 0. Both classifiers
 * walk the dataset file by file, queue point IDs and new codes for the current file, and send them
 * in batches through the point-edit interface, with optional statistics recalculated at the end. A
 * classifier returns SUCCESS_MSG or an error text, and Execute turns any other text into a
 * geoprocessing error.
 */
using System;
using System.Runtime.InteropServices;

using System.Reflection;
using System.IO;


using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Analyst3D;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Exposed to COM with a fixed class ID so the geoprocessing framework can create it; between
    /// calls it keeps only the cached parameter array and the utilities object.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("866C3621-2097-40a9-90D5-7FBD8CFA4DD6")]
    [ComVisible(true)]
    public class ClassifyLASNoiseFunction : IGPFunction2
    {
        #region Private Members
        /// <summary>
        /// Parameter definitions built by ParameterInfo on the first Validate call and reused
        /// afterwards as the schema for the internal validation.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Shared utilities object used to unpack parameter values, open datasets and decode
        /// layers; it is created once in the constructor and used by every method.
        /// </summary>
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name and handed to the function factory in FullName, so both report the same
        /// tool name.
        /// </summary>
        private string m_ToolName = "ClassifyLASNoise"; // Function name
        /// <summary>
        /// Holds only a file name; MetadataFile joins it to the folder of the running assembly.
        /// </summary>
        private string m_metadatafile = "ClassifyLASNoise.xml";
        /// <summary>
        /// Returned by both classifiers on success, including after a user cancel; Execute compares
        /// the result with Equals, so any other string is reported as an error.
        /// </summary>
        private string SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";
        /// <summary>
        /// Returned by the isolation classifier when the eleventh cell query fills the whole read
        /// buffer.
        /// </summary>
        private string OVERLOAD_MSG = "Aborted process. Greater than 10 local query area overloads encountered. Reduce the XY stepsize.";
        #endregion

        #region Constructor
        public ClassifyLASNoiseFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }
        #endregion

        #region IGPFunction Implementation
        /// <summary>
        /// The display name for the function tool shown in ArcToolbox
        /// </summary>
        public string DisplayName
        {
            get { return "Classify LAS Noise"; }
        }

        /// <summary>
        /// Execute the function tool
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="TrackCancel"></param>
        /// <param name="envMgr"></param>
        /// <param name="Messages"></param>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // Parameters are read by fixed position, so these indices must stay in step with the
            // order ParameterInfo adds them: 0 input, 1 method, 2 neighbors, 3 XY step, 4 Z step,
            // 5 low Z, 6 high Z, 7 DEM, 8 edit, 9 withheld, 10 entire files, 11 statistics, 12
            // output points.
            IGPParameter pInLasDsParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue pInLasDsParamValue = m_GPUtilities.UnpackGPValue(pInLasDsParam);
            IGPParameter pClassifyMethod = paramvalues.get_Element(1) as IGPParameter;
            IGPValue pClassifyMethodValue = m_GPUtilities.UnpackGPValue(pClassifyMethod);
            IGPParameter pMaxNeighbor = paramvalues.get_Element(2) as IGPParameter;
            IGPValue pMaxNeighborValue = m_GPUtilities.UnpackGPValue(pMaxNeighbor); 
            IGPParameter pStepXY = paramvalues.get_Element(3) as IGPParameter;
            IGPValue pStepXYValue = m_GPUtilities.UnpackGPValue(pStepXY);
            IGPParameter pStepZ = paramvalues.get_Element(4) as IGPParameter;
            IGPValue pStepZValue = m_GPUtilities.UnpackGPValue(pStepZ);
            IGPParameter pLowZ = paramvalues.get_Element(5) as IGPParameter;
            IGPValue pLowZValue = m_GPUtilities.UnpackGPValue(pLowZ);  
            IGPParameter pHighZ = paramvalues.get_Element(6) as IGPParameter;
            IGPValue pHighZValue = m_GPUtilities.UnpackGPValue(pHighZ);  
            IGPParameter pHeightSource = paramvalues.get_Element(7) as IGPParameter;
            IGPValue pHeightSourceValue = m_GPUtilities.UnpackGPValue(pHeightSource);
            IGPParameter pEditLAS = paramvalues.get_Element(8) as IGPParameter;
            IGPValue pEditLASValue = m_GPUtilities.UnpackGPValue(pEditLAS);
            IGPParameter pSetWithheldFlag = paramvalues.get_Element(9) as IGPParameter;
            IGPValue pSetWithheldFlagValue = m_GPUtilities.UnpackGPValue(pSetWithheldFlag);
            IGPParameter pProcessAllFiles = paramvalues.get_Element(10) as IGPParameter;
            IGPValue pProcessAllFilesValue = m_GPUtilities.UnpackGPValue(pProcessAllFiles);
            IGPParameter pCalcStats = paramvalues.get_Element(11) as IGPParameter;
            IGPValue pCalcStatsValue = m_GPUtilities.UnpackGPValue(pCalcStats);
            IGPParameter pPointOutVar = paramvalues.get_Element(12) as IGPParameter;
            IGPValue pPointOutValue = m_GPUtilities.UnpackGPValue(pPointOutVar);

            
            // General
            ILasDataset lasDS = null;
            IFeatureClass ptFClass = null;
            // Sentinels for optional inputs: a neighbor count of -1 means no cell can pass the
            // isolation count test, and the -1 steps are replaced only when values are supplied,
            // which UpdateMessages demands for the ISOLATION method.
            int maxNeighbors = -1;
            double stepXY = -1;
            double stepZ = -1;
            double lowZ = 0;
            double highZ = 0;
            bool setWithheldFlag = false;
            // processAllFiles is cleared only when an explicit extent is found below;
            // processingExtOnly starts true and becomes the inverse of the entire-files checkbox,
            // so an empty or unchecked box limits work to the extent.
            bool editLAS = false, calcStats = false, processAllFiles = true, processingExtOnly = true;
            string returnMessage;
            // Set once the classifier's own error text has been added, so the catch block does not
            // add a second message for the same failure.
            bool hdCalled = false;

            try
            {
                // Open the input LAS dataset
                if (pInLasDsParamValue is DELasDataset)
                {
                    lasDS = m_GPUtilities.OpenDataset(pInLasDsParamValue) as ILasDataset;
                }
                else
                {
                    // Anything other than a dataset element is treated as a layer; its dataset is
                    // kept for the run and only the layer reference is released.
                    ILasDatasetLayer lasDsLayer = m_GPUtilities.DecodeLayer(pInLasDsParamValue) as ILasDatasetLayer;
                    lasDS = lasDsLayer.Dataset;
                    Marshal.ReleaseComObject(lasDsLayer);
                }

                // The coded domain stores method codes as the strings "0", "1" and "2", so the
                // text is converted; 0 selects isolation and any other code the height-only
                // routine.
                int methodID = Convert.ToInt32(pClassifyMethodValue.GetAsText());
                if (!pMaxNeighbor.Value.IsEmpty()) { maxNeighbors = (pMaxNeighborValue as IGPLong).Value; }
                if (!pStepXY.Value.IsEmpty()) { stepXY = (pStepXYValue as IGPDouble).Value; }

                if (!pStepZ.Value.IsEmpty()) { stepZ = (pStepZValue as IGPDouble).Value; }

                // Set the lowZ and highZ to the buffer outside the las dataset if one isn't specified;
                // with a ground DEM they are heights above it, so an empty one sets no limit
                if (!pLowZ.Value.IsEmpty()) { lowZ = (pLowZValue as IGPDouble).Value; }
                else { lowZ = pHeightSource.Value.IsEmpty() ? lasDS.Extent.ZMin - 1 : double.NegativeInfinity; }
                // Example without a DEM: a dataset spanning Z 100 to 250 gets limits 99 and 251,
                // so no point fails the height test unless limits are given; with a DEM the
                // infinities keep the height-above-ground test from flagging anything.
                if (!pHighZ.Value.IsEmpty()) { highZ = (pHighZValue as IGPDouble).Value; }
                else { highZ = pHeightSource.Value.IsEmpty() ? lasDS.Extent.ZMax + 1 : double.PositiveInfinity; }

                // Stays null when no DEM is given; both classifiers use null to choose absolute Z
                // instead of height above ground.
                ISurface groundSurf = null;
                if (!pHeightSource.Value.IsEmpty())
                {
                    IRaster2 inRaster;
                    if (pHeightSourceValue is DERasterDataset)
                    {
                        // Both branches end with a full raster built from the source raster
                        // dataset, whether the input came as a dataset element or as a layer.
                        inRaster = (m_GPUtilities.OpenDataset(pHeightSourceValue) as IRasterDataset2).CreateFullRaster() as IRaster2;
                    }
                    else
                    {
                        IRasterLayer RasterLayer = m_GPUtilities.DecodeLayer(pHeightSourceValue) as IRasterLayer;
                        IRaster2 rasterLyr = RasterLayer.Raster as IRaster2;
                        inRaster = (rasterLyr.RasterDataset as IRasterDataset2).CreateFullRaster() as IRaster2;
                        Marshal.ReleaseComObject(rasterLyr);
                        Marshal.ReleaseComObject(RasterLayer);
                    }
                    // Only the first band backs the surface; get_Z on it gives the ground height,
                    // and cells without data give values the classifiers detect with IsVoidZ.
                    IRasterBandCollection rasterBandCol = (IRasterBandCollection)inRaster.RasterDataset;
                    // Create a surface from the raster. 
                    RasterSurface surfaceFromRaster = new RasterSurface();
                    ((IRasterSurface)surfaceFromRaster).RasterBand = rasterBandCol.Item(0);
                    groundSurf = surfaceFromRaster as ISurface;
                }

                // Empty booleans keep the defaults set above: no LAS edits, no withheld flag,
                // extent-only processing and no statistics.
                if (!pEditLASValue.IsEmpty()) { editLAS = (pEditLASValue as IGPBoolean).Value; }
                if (!pSetWithheldFlagValue.IsEmpty()) { setWithheldFlag = (pSetWithheldFlagValue as IGPBoolean).Value; }
                if (!pProcessAllFilesValue.IsEmpty()) { processingExtOnly = !((pProcessAllFilesValue as IGPBoolean).Value); }
                if (!pCalcStatsValue.IsEmpty()) { calcStats = (pCalcStatsValue as IGPBoolean).Value; }

                // The extent environment can arrive as an extent value or as an envelope value;
                // only an explicit, non-blank extent or a resolvable envelope narrows the work,
                // and only its XY bounds are used.
                IGPValue gpValue = envMgr.FindEnvironment("extent").Value;
                IEnvelope outEnv = null, envelope = null;
                if (gpValue is IGPExtent)
                {
                    IGPExtent ext = gpValue as IGPExtent;
                    envelope = ext.GetExtent(out esriGPExtentEnum extentEnum);

                    // Only process in the intersection between the las dataset and the processing extent
                    if (extentEnum == esriGPExtentEnum.esriGPExtentValue && !(ext as IGPValue).GetAsText().Equals(""))
                    {
                        // A new envelope receives the XY bounds, so the environment's own envelope
                        // is not modified and no Z range is carried over.
                        outEnv = new EnvelopeClass();
                        outEnv.XMin = envelope.XMin;
                        outEnv.XMax = envelope.XMax;
                        outEnv.YMin = envelope.YMin;
                        outEnv.YMax = envelope.YMax;
                        processAllFiles = false;
                    }
                }
                else if (gpValue is GPEnvelope)
                {
                    // The second utilities interface turns the envelope value into geometry; the
                    // is-test skips the copy when no envelope comes back.
                    IEnvelope lgpEnv = (m_GPUtilities as IGPUtilities2).GetExtent(gpValue, out esriGPExtentEnum pExtentType);
                    if (lgpEnv is IEnvelope)
                    {
                        outEnv = new EnvelopeClass();
                        outEnv.XMin = lgpEnv.XMin;
                        outEnv.XMax = lgpEnv.XMax;
                        outEnv.YMin = lgpEnv.YMin;
                        outEnv.YMax = lgpEnv.YMax;
                        processAllFiles = false;
                    }
                }

                // When an output is named, a point class is created either directly in its
                // workspace or inside its feature dataset when the name points into one; the LAS
                // dataset's spatial reference is passed only in the workspace case.
                if (!pPointOutValue.IsEmpty())
                {
                    IDataElement dataElement = pPointOutValue as IDataElement;
                    string outFCName = dataElement.Name;
                    string outFCCatPath = dataElement.GetPath();

                    // The name object is built from the catalog path, and its workspace name is
                    // opened to get the feature workspace the class is created in.
                    IFeatureClassName pFCName = (new GPUtilitiesClass() as IGPUtilities).CreateFeatureClassName(dataElement.CatalogPath) as IFeatureClassName;
                    IFeatureWorkspace newFWS = ((pFCName as IDatasetName).WorkspaceName as IName).Open() as IFeatureWorkspace;

                    ISpatialReference pSR = (lasDS as IGeoDataset).SpatialReference;
                    dbUtilFunctions.dbUtil dbUtilFx = new dbUtilFunctions.dbUtil();
                    if (pFCName.FeatureDatasetName == null)
                    {
                        dbUtilFx.CreateFeatureClassWS(newFWS, outFCName, esriGeometryType.esriGeometryPoint, false, true, pSR, -1);
                    }
                    else
                    {
                        IFeatureDataset pFDS = (pFCName.FeatureDatasetName as IName).Open() as IFeatureDataset;
                        dbUtilFx.CreateFeatureClassDS(pFDS, outFCName, esriGeometryType.esriGeometryPoint, false, true, -1);
                    }

                    // The new class is opened by name so Execute holds the reference and releases
                    // it in finally; the classifiers find the added fields by name, with Point_ID
                    // stored as a double to match the IDs the edit calls take and Window filled
                    // only by the isolation method.
                    ptFClass = newFWS.OpenFeatureClass(outFCName);
                    dbUtilFx.AddField(ptFClass, "Z", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                    dbUtilFx.AddField(ptFClass, "Class", true, esriFieldType.esriFieldTypeSmallInteger, 2, 0, 0);
                    dbUtilFx.AddField(ptFClass, "LAS_File", true, esriFieldType.esriFieldTypeInteger, 4, 0, 0);
                    dbUtilFx.AddField(ptFClass, "Point_ID", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                    dbUtilFx.AddField(ptFClass, "Window", true, esriFieldType.esriFieldTypeInteger, 4, 0, 0);
                }

                // Without a processing extent the whole las dataset is processed
                if (outEnv == null) { outEnv = lasDS.Extent; }

                // Methods 1 and 2 share the height-only routine; they differ only in whether a
                // ground surface was built from the DEM parameter.
                if (methodID != 0)
                {
                    returnMessage = ClassifyNoise_HeightOnly(lasDS, lowZ, highZ, setWithheldFlag, outEnv, calcStats, processAllFiles, processingExtOnly, editLAS, ptFClass, groundSurf, Messages, TrackCancel);
                }
                else
                {
                    // Isolation also receives the height limits, so method 0 flags points both by
                    // height and by sparse neighborhoods in one pass.
                    returnMessage = ClassifyNoise_Isolated(lasDS, maxNeighbors, stepXY, stepZ, lowZ, highZ, setWithheldFlag, outEnv, calcStats, processAllFiles, processingExtOnly, editLAS, ptFClass, groundSurf, Messages, TrackCancel);
                }

                // The classifiers report failure by returning their exception message or
                // OVERLOAD_MSG instead of throwing, so the text is added as an error here and an
                // empty exception is thrown to make the tool fail.
                if (!returnMessage.Equals(SUCCESS_MSG))
                {
                    hdCalled = true;
                    Messages.AddError(100, returnMessage);
                    throw new Exception();
                }

                return;
            }
            catch (Exception e)
            {
                // Exceptions raised outside the classifiers are reported with their own message;
                // in both cases a new exception is thrown so the framework sees the run as failed.
                if (!hdCalled)
                {
                    Messages.AddError(100, e.Message);
                }
                
                throw new Exception();
            }
            finally
            {
                // Clean up
                if (ptFClass != null) { Marshal.ReleaseComObject(ptFClass); }
                // Runs on success and failure alike, releasing the dataset and output class this
                // method opened.
                if (lasDS != null) { Marshal.ReleaseComObject(lasDS); }
            }
        }

        /// <summary>
        /// The UID (class ID in the form of {xxx-xxx-xxx-xxx}) of the dialog that is to be displayed
        /// for this geoprocessing function. If the value returned is null, ArcToolbox will construct
        /// a command dialog using the parameter array returned by the ParameterInfo method.
        /// </summary>
        public UID DialogCLSID
        {
            get { return null; }
        }

        /// <summary>
        /// The name of the geoprocessing function tool.  This name should match the function tool name
        /// specified in the .xml metadata file and also the public static string name of this function tool.
        /// </summary>
        public IName FullName
        {
            get
            {
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                // The factory builds the name object from m_ToolName, keeping FullName consistent
                // with Name.
                return functionFactory.GetFunctionName(m_ToolName) as IName; // Let the function factory create the IFunctionName object for us
            }
        }

        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }

        /// <summary>
        /// A context string that refers to a particular dialog user guide topic in the containing help file.
        /// </summary>
        public int HelpContext
        {
            get { return 0; }
        }

        /// <summary>
        /// The physical location of the compiled help file.
        /// </summary>
        public string HelpFile
        {
            get { return null; }
        }

        /// <summary>
        /// Use this method to check for any other licensing requirements that are needed to execute this tool, such as
        /// 3D Analyst or Spatial Analyst. This gets fired as the last step after a user clicks the OK button on the dialog.
        /// </summary>
        /// <returns>Boolean</returns>
        public bool IsLicensed()
        {
            // Tries product levels from Advanced down to ArcServer and stops at the first one that
            // reports the 3D Analyst extension as available, initializing that product and
            // checking the extension out; when none reports it, false is returned.
            bool isLicensed = false;
            esriLicenseStatus licenseAvailability = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInit = new AoInitializeClass();
            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, 
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }

            return isLicensed;
        }

        public string MetadataFile
        {
            get
            {
                // Resolved relative to the running assembly's folder, so the XML file has to be
                // deployed next to the DLL.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        /// <summary>
        /// The name of the geoprocessing function tool.  This name should match the function tool name
        /// specified in the .xml metadata file and also the public static string name of this function tool.
        /// </summary>
        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// The parameter info that will be shown in the dialog or used at the command line.  Each parameter
        /// contains information such as the data type, direction, and default value.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                // The order of the Add calls defines the indices that Execute, UpdateParameters
                // and UpdateMessages read by position; inserting or moving a parameter requires
                // changing all of them.
                IArray array = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // Input LAS Dataset
                IGPParameterEdit3 inputLasDsParam = new GPParameterClass() as IGPParameterEdit3;
                inputLasDsParam.DataType = new GPLasDatasetLayerType() as IGPDataType;
                inputLasDsParam.Value = new GPLasDatasetLayer() as IGPValue;
                inputLasDsParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputLasDsParam.DisplayName = "Input LAS Dataset";
                inputLasDsParam.Name = "input_las_dataset";
                inputLasDsParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(inputLasDsParam);

                // Method
                IGPCodedValueDomain methodDomain = new GPCodedValueDomain() as IGPCodedValueDomain;
                // Codes are strings that Execute and the update methods parse with
                // Convert.ToInt32; the default is the value at index 0, ISOLATION.
                methodDomain.AddStringCode("0", "ISOLATION");
                methodDomain.AddStringCode("1", "ABSOLUTE_HEIGHT");
                methodDomain.AddStringCode("2", "RELATIVE_HEIGHT");

                IGPParameterEdit3 methodParam = new GPParameterClass() as IGPParameterEdit3;
                methodParam.DataType = new GPVariantType() as IGPDataType;
                methodParam.Domain = methodDomain as IGPDomain;
                methodParam.Value = methodDomain.get_Value(0);
                methodParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                methodParam.DisplayName = "Method";
                methodParam.Name = "method";
                methodParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(methodParam);

                // Maximum Neighbor Points
                IGPParameterEdit3 maxNeighborParam = new GPParameterClass() as IGPParameterEdit3;
                maxNeighborParam.DataType = new GPLongType() as IGPDataType;
                maxNeighborParam.Value = new GPLong() as IGPValue;
                maxNeighborParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                maxNeighborParam.DisplayName = "Maximum Neighbor Points";
                maxNeighborParam.Name = "max_neighbor_points";
                maxNeighborParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // The inclusive low limit of -1 admits the sentinel Execute uses when no count
                // applies; 0 means a point is flagged only when no other point shares its
                // neighborhood.
                IGPNumericDomain pNoDomain = new GPNumericDomain() as IGPNumericDomain;
                pNoDomain.LowLimit =  -1;           
                pNoDomain.LowLimitInclusive = true;
                maxNeighborParam.Domain = pNoDomain as IGPDomain;
                array.Add(maxNeighborParam);

                // Stepsize XY
                IGPParameterEdit3 stepXyParam = new GPParameterClass() as IGPParameterEdit3;
                stepXyParam.DataType = new GPDoubleType() as IGPDataType;
                stepXyParam.Value = new GPDouble() as IGPValue;
                stepXyParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                stepXyParam.DisplayName = "Stepsize XY";
                stepXyParam.Name = "stepsize_xy";
                stepXyParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // Steps must be strictly positive: a zero XY step would never advance the grid
                // loops, and a zero Z step would never end the slice loop.
                IGPNumericDomain pStepXYDomain = new GPNumericDomain() as IGPNumericDomain;
                pStepXYDomain.LowLimit = 0;
                pStepXYDomain.LowLimitInclusive = false;               
                stepXyParam.Domain = pStepXYDomain as IGPDomain;               
                array.Add(stepXyParam);

                // Stepsize Z
                IGPParameterEdit3 stepZParam = new GPParameterClass() as IGPParameterEdit3;
                stepZParam.DataType = new GPDoubleType() as IGPDataType;
                stepZParam.Value = new GPDouble() as IGPValue;
                stepZParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                stepZParam.DisplayName = "Stepsize Z";
                stepZParam.Name = "stepsize_z";
                stepZParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                IGPNumericDomain pStepZDomain = new GPNumericDomain() as IGPNumericDomain;
                pStepZDomain.LowLimit = 0;
                pStepZDomain.LowLimitInclusive = false;               
                stepZParam.Domain = pStepZDomain as IGPDomain;
                array.Add(stepZParam);

                // Low Z Limit
                IGPParameterEdit3 lowZParam = new GPParameterClass() as IGPParameterEdit3;
                // Low and high limits have no domain because their meaning depends on the DEM:
                // absolute Z without it, height above ground with it; Execute turns empty values
                // into open limits.
                lowZParam.DataType = new GPDoubleType() as IGPDataType;
                lowZParam.Value = new GPDouble() as IGPValue;
                lowZParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                lowZParam.DisplayName = "Low Z Limit";
                lowZParam.Name = "low_z_limit";
                lowZParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(lowZParam);

                // High Z Limit
                IGPParameterEdit3 highZParam = new GPParameterClass() as IGPParameterEdit3;
                highZParam.DataType = new GPDoubleType() as IGPDataType;
                highZParam.Value = new GPDouble() as IGPValue;
                highZParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                highZParam.DisplayName = "High Z Limit";
                highZParam.Name = "high_z_limit";
                highZParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(highZParam);

                // Optional Height Source Dem
                IGPParameterEdit3 inRasterParam = new GPParameterClass() as IGPParameterEdit3;
                // Execute accepts either a raster dataset element or a raster layer value here and
                // builds the ground surface from either.
                inRasterParam.DataType = new GPRasterLayerType() as IGPDataType;
                inRasterParam.Value = new GPRasterLayer() as IGPValue;
                inRasterParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inRasterParam.DisplayName = "Ground Height Source DEM";
                inRasterParam.Name = "height_source_dem";
                inRasterParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(inRasterParam);

                // Edit LAS Data
                IGPParameterEdit3 editLasParam = new GPParameterClass() as IGPParameterEdit3;
                // Has no initial value, so it reaches Execute empty unless set, and editLAS then
                // stays false.
                editLasParam.DataType = new GPBooleanType() as IGPDataType;
                editLasParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                editLasParam.DisplayName = "Edit LAS Data";
                editLasParam.Name = "edit_las";
                editLasParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(editLasParam);

                // Set Withheld Flag
                IGPParameterEdit3 setWithFlagsParam = new GPParameterClass() as IGPParameterEdit3;
                setWithFlagsParam.DataType = new GPBooleanType() as IGPDataType;
                setWithFlagsParam.Value = new GPBoolean() as IGPValue;
                setWithFlagsParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                setWithFlagsParam.DisplayName = "Set withheld flag";
                setWithFlagsParam.Name = "set_withheld_flag";
                setWithFlagsParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(setWithFlagsParam);

                // Classify entire files intersected by processing extent
                IGPParameterEdit3 allFilesParam = new GPParameterClass() as IGPParameterEdit3;
                // Execute inverts this into processingExtOnly: checked means whole files touching
                // the extent are classified, unchecked means only the part inside the extent.
                allFilesParam.DataType = new GPBooleanType() as IGPDataType;
                allFilesParam.Value = new GPBoolean() as IGPValue;
                allFilesParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                allFilesParam.DisplayName = "Classify entire files intersected by processing extent";
                allFilesParam.Name = "classify_entire_files";
                allFilesParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(allFilesParam);
                
                // Calculate statistics
                IGPParameterEdit3 calcStatsParam = new GPParameterClass() as IGPParameterEdit3;
                calcStatsParam.DataType = new GPBooleanType() as IGPDataType;
                // Statistics default to true, but Execute recalculates them only when LAS editing
                // is also on.
                IGPValue truevalue = new GPBoolean() as IGPValue;
                (truevalue as IGPBoolean).Value = true;
                calcStatsParam.Value = truevalue;
                calcStatsParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                calcStatsParam.DisplayName = "Calculate statistics";
                calcStatsParam.Name = "calc_stats";
                calcStatsParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(calcStatsParam);

                // Output Points
                IGPParameterEdit3 outputPointsParam = new GPParameterClass() as IGPParameterEdit3;
                // Optional; when it is empty Execute creates no feature class and the classifiers
                // skip every feature write.
                outputPointsParam.DataType = new DEFeatureClassType() as IGPDataType;
                outputPointsParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputPointsParam.DisplayName = "Output Points";
                outputPointsParam.Name = "output_points";
                outputPointsParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(outputPointsParam);

                // Derived Output Layer
                IGPParameterEdit3 outputLayerParam = new GPParameterClass() as IGPParameterEdit3;
                // Derived from input_las_dataset through the dependency and cloned schema; Execute
                // never sets it.
                outputLayerParam.DataType = new GPLasDatasetLayerType() as IGPDataType;
                outputLayerParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputLayerParam.DisplayName = "Output LAS Dataset";
                outputLayerParam.Name = "output_las_dataset";
                outputLayerParam.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                // Data Element (Layer) based on a dependency
                IGPSchema schema = new GPFeatureSchema() as IGPSchema;
                schema.CloneDependency = true;

                outputLayerParam.Schema = schema;

                // Add the "Dependent" statement
                outputLayerParam.AddDependency("input_las_dataset");
                array.Add(outputLayerParam);

               // Return the array of parameters.
                return array;
            }
        }

        /// <summary>
        /// Use this method to add any additional messaging prior to the execution of the function tool.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr"></param>
        /// <param name="Messages"></param>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            // The isolation method steps its grid by both stepsizes, so each one must be given.
            if (Convert.ToInt32(m_GPUtilities.UnpackGPValue(paramvalues.get_Element(1) as IGPParameter).GetAsText()) == 0)
            {
                // Indices 3 and 4 are the XY and Z stepsize parameters; each empty one gets its
                // own error so the dialog marks the right field.
                for (int i = 3; i <= 4; i++)
                {
                    if ((paramvalues.get_Element(i) as IGPParameter).Value.IsEmpty())
                    {
                        (m_GPUtilities as IGPMessageManager).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 100, "The ISOLATION method needs Stepsize XY and Stepsize Z.", i, Messages);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Use this method to update parameters post-pane.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr"></param>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // Enables only the inputs each method reads: isolation uses the neighbor count, both
            // steps and the DEM; absolute height uses none of them; relative height uses only the
            // DEM. A code outside 0 to 2 leaves the states unchanged.
            IGPParameter methodParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue methodValue = m_GPUtilities.UnpackGPValue(methodParam);

            IGPParameterEdit maxNeighborParam = paramvalues.get_Element(2) as IGPParameterEdit;            
            IGPValue maxNeighborValue = m_GPUtilities.UnpackGPValue(maxNeighborParam);

            IGPParameterEdit stepXYParam = paramvalues.get_Element(3) as IGPParameterEdit;
            IGPValue stepXYValue = m_GPUtilities.UnpackGPValue(stepXYParam);

            IGPParameterEdit stepZParam = paramvalues.get_Element(4) as IGPParameterEdit;
            IGPValue stepZValue = m_GPUtilities.UnpackGPValue(stepZParam);

            IGPParameter lowZParam = paramvalues.get_Element(5) as IGPParameter;
            IGPValue lowZValue = m_GPUtilities.UnpackGPValue(lowZParam);

            IGPParameter highZParam = paramvalues.get_Element(6) as IGPParameter;
            IGPValue highZValue = m_GPUtilities.UnpackGPValue(highZParam);

            IGPParameterEdit heightSourceParam = paramvalues.get_Element(7) as IGPParameterEdit;
            IGPValue heightSourceValue = m_GPUtilities.UnpackGPValue(heightSourceParam);
            
            int methodID = Convert.ToInt32(methodValue.GetAsText());
            switch (methodID)
            {
                case 0:
                    maxNeighborParam.Enabled = true;
                    stepXYParam.Enabled = true;
                    stepZParam.Enabled = true;
                    heightSourceParam.Enabled = true;
                    break;
                case 1:
                    maxNeighborParam.Enabled = false;
                    stepXYParam.Enabled = false;
                    stepZParam.Enabled = false;
                    heightSourceParam.Enabled = false;
                    break;
                case 2:
                    maxNeighborParam.Enabled = false;
                    stepXYParam.Enabled = false;
                    stepZParam.Enabled = false;
                    heightSourceParam.Enabled = true;

                    break;                
            }

            return;
        }

        /// <summary>
        /// Use this method to validate the parameter values
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="updateValues"></param>
        /// <param name="envMgr"></param>
        /// <returns></returns>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Call the base object's internal validation first. This will enforce
            // parameter properties and check for type and value errors.
            if (m_Parameters == null) { m_Parameters = ParameterInfo; }
            // Enabled states are refreshed before the internal check so that check sees the
            // parameters of the current method.
            if (updateValues) { UpdateParameters(paramvalues, envMgr); }
            IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            // The custom stepsize checks run last so their errors are added to the messages the
            // internal check produced.
            UpdateMessages(paramvalues, envMgr, validateMessages);

            return validateMessages;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Flags points with class 0 or 1 whose Z, or height above the ground surface when one is
        /// given, lies outside the limits: below gets code 7, above gets 18. Files are processed in
        /// dataset order; each file's processing area is read in chunks of up to 10000 points,
        /// flagged points are written to the output class, and their IDs are queued per file for
        /// the class-code edit. Returns SUCCESS_MSG or the message of any exception.
        /// </summary>
        private string ClassifyNoise_HeightOnly(ILasDataset lasDS, double low_z, double high_z, bool setWithheldFlag, IEnvelope aoi,
            bool calcStats, bool processAllFiles, bool processingExtOnly, bool editLAS, IFeatureClass outFClass, ISurface groundSurf,
            IGPMessages messages, ITrackCancel trackCancel)
        {
            int pFieldInd = -1, classCodeFieldInd = -1, zFieldInd = -1, lasFileFieldInd = -1, pointIDFieldInd = -1;
            IFeatureCursor outCursor = null;
            IFeatureBuffer outFeatBuffer = null;

            if (outFClass != null)
            {
                pFieldInd = outFClass.FindField("Window");
                classCodeFieldInd = outFClass.FindField("Class");
                zFieldInd = outFClass.FindField("Z");
                lasFileFieldInd = outFClass.FindField("LAS_File");
                pointIDFieldInd = outFClass.FindField("Point_ID");
                // One insert cursor and one reusable buffer serve every write; the buffer is
                // refilled for each point before InsertFeature.
                outCursor = outFClass.Insert(true);
                outFeatBuffer = outFClass.CreateFeatureBuffer();
            }

            UInt64 noise_count = 0;

            // Both casts refer to the same dataset object, one for reading points and one for
            // editing their codes.
            ILasPointCloud inputPointCloud = (ILasPointCloud)lasDS;
            ILasPointEdit lasDsEdit = (ILasPointEdit)lasDS;

            ILasFilter lasFilter = new LasFilterClass();

            // The filter returns only points with codes 0 and 1, so points that already carry
            // another class, including earlier noise codes, are not read and not changed here.
            ILongArray classCodes = new LongArrayClass();
            classCodes.Add(0);
            classCodes.Add(1);
            lasFilter.ClassCodes = classCodes;

            // do this by LAS file
            int totalLasFiles = 0;
            ILasFile lasFile;
            IEnvelope envelope;
            IRelationalOperator relOp;
            IEnumLasPoint lasPoints;
            // fileIndices and pointIds are refilled by each NextAttrLong call; pointIDArray and
            // newClassCodes accumulate the pending edits for the current file, matched index for
            // index.
            ILongArray fileIndices = new LongArrayClass();
            IDoubleArray pointIds = new DoubleArrayClass();
            IDoubleArray pointIDArray = new DoubleArrayClass();
            ILongArray newClassCodes = new LongArrayClass();

            // Loop through the las files
            int numLasPoints = 10000;
            // Sized to the chunk length so a single NextAttrLong call can fill coordinates and
            // class codes for every point it returns.
            WKSPointZ[] wksPointZs = new WKSPointZ[numLasPoints];
            int[] psClassCodesOut = new int[numLasPoints]; 
            // One reusable Z-aware point carries coordinates both to the ground-surface lookup and
            // to the output feature shape.
            IPoint point2 = new PointClass();
            ((IZAware)point2).ZAware = true;

            int numNoiseFound = 0;
            // Pending edits are sent once more than this many are queued, keeping the ID arrays
            // bounded; for example the 10001st flagged point in a file triggers one edit call for
            // all 10001.
            int numEditsRequested = 10000;
            try
            {
                // Get the actual number of LAS files that will be processed
                if (processAllFiles)
                {
                    // Without a processing extent every file counts; otherwise only files whose
                    // extent is not disjoint from aoi, the same test the main loop applies.
                    totalLasFiles = lasDS.FileCount;
                }
                else
                {
                    for (int lasInd = 0; lasInd < lasDS.FileCount; lasInd++)
                    {
                        lasFile = lasDS.get_File(lasInd);
                        envelope = lasFile.Extent;
                        relOp = (IRelationalOperator)envelope;
                        if (!relOp.Disjoint(aoi)) { totalLasFiles++; }
                        Marshal.ReleaseComObject(envelope);
                        Marshal.ReleaseComObject(lasFile);
                    }
                }

                // Setup progress bar
                IProgressor progressor = trackCancel.Progressor;
                IStepProgressor sProgressor = progressor as IStepProgressor;
                sProgressor.StepValue = 1;
                // The progress range is the number of files that pass the extent test.
                sProgressor.MaxRange = totalLasFiles;
                progressor.Show();

                for (int lasInd = 0; lasInd < lasDS.FileCount; lasInd++)
                {
                    lasFile = lasDS.get_File(lasInd);
                    envelope = lasFile.Extent;
                    relOp = (IRelationalOperator)envelope;
                    // Files failing the test skip the reading but still reach the queue flush and
                    // cancel check at the end of the iteration.
                    if (processAllFiles || !relOp.Disjoint(aoi))
                    {
                        IEnvelope processingExt;
                        // With entire files selected the whole file extent is read; otherwise aoi
                        // is cloned and clipped to the file extent so aoi itself is not altered.
                        // Example: aoi X 0 to 500 over a file spanning 300 to 800 gives a
                        // processing area of X 300 to 500.
                        if (!processingExtOnly)
                        {
                            processingExt = envelope;
                        }
                        else
                        {
                            processingExt = (IEnvelope)((IClone)aoi).Clone();
                            if (processingExt.XMin < envelope.XMin) { processingExt.XMin = envelope.XMin; }
                            if (processingExt.YMin < envelope.YMin) { processingExt.YMin = envelope.YMin; }
                            if (processingExt.XMax > envelope.XMax) { processingExt.XMax = envelope.XMax; }
                            if (processingExt.YMax > envelope.YMax) { processingExt.YMax = envelope.YMax; }
                        }
                        lasFilter.AreaOfInterest = processingExt;

                        // Loop through the actual points
                        lasPoints = inputPointCloud.GetLasPoints(null, lasFilter as ILasPointFilter, 1, 1);
                        // Classification is the per-point attribute that NextAttrLong returns in
                        // psClassCodesOut.
                        lasPoints.Attribute = esriLasAttributeType.esriLasAttributeTypeClassification;
                        int nPoints;
                        // pointIds receives the point IDs. These IDs are what
                        // EditClassCode uses to identify points.
                        lasPoints.NextAttrLong(numLasPoints, out nPoints, out wksPointZs[0], out psClassCodesOut[0], null, fileIndices, pointIds);
                        // Reading repeats until a call returns no points, so every point in the
                        // area is visited in chunks of at most 10000.
                        while (nPoints > 0)
                        {
                            for (int i = 0; i < nPoints; i++)
                            {
                                // The area query can return points of other files that overlap
                                // this one; only points of file lasInd are tested, because edits
                                // are issued per file index and each other file gets its own pass.
                                if (Convert.ToInt32(fileIndices.get_Element(i)) == lasInd)
                                {
                                    double z_value = wksPointZs[i].Z;
                                    bool noiseFound = false;
                                    int classCodeValue = 7;

                                    if (groundSurf == null)
                                    {
                                        // Absolute mode: points below low_z get class 7 and
                                        // points above high_z class 18, as in relative mode.
                                        if (z_value < low_z || z_value > high_z)
                                        {
                                            pointIDArray.Add(pointIds.get_Element(i));
                                            if (z_value > high_z) { classCodeValue = 18; }
                                            newClassCodes.Add(classCodeValue);
                                            numNoiseFound++;
                                            noiseFound = true;
                                        }
                                    }
                                    else
                                    {
                                        point2.X = wksPointZs[i].X;
                                        point2.Y = wksPointZs[i].Y;
                                        point2.Z = z_value;
                                        // Ground height is sampled at the point's XY, and points
                                        // over cells without DEM data are never flagged. Example:
                                        // Z 412 over ground 400 gives a height of 12, flagged with
                                        // code 18 when high_z is 10.
                                        double groundZ = groundSurf.get_Z(point2.X, point2.Y);
                                        if (!groundSurf.IsVoidZ(groundZ))
                                        {
                                            double heightAboveGround = point2.Z - groundZ;
                                            if (heightAboveGround < low_z || heightAboveGround > high_z)
                                            {
                                                pointIDArray.Add(pointIds.get_Element(i));
                                                if (heightAboveGround > high_z) { classCodeValue = 18; }
                                                newClassCodes.Add(classCodeValue);
                                                numNoiseFound++;
                                                noiseFound = true;
                                            }
                                        }
                                    }

                                    if (noiseFound)
                                    {
                                        // noise_count totals every flagged point for the final
                                        // message, while numNoiseFound counts only those still
                                        // waiting to be sent to the LAS file.
                                        noise_count++;
                                        if (outFClass != null)
                                        {
                                            point2.X = wksPointZs[i].X;
                                            point2.Y = wksPointZs[i].Y;
                                            point2.Z = wksPointZs[i].Z;
                                            // The stored Z is the original elevation, not the
                                            // height above ground, even in relative mode.
                                            outFeatBuffer.Shape = point2;
                                            outFeatBuffer.set_Value(zFieldInd, point2.Z);
                                            outFeatBuffer.set_Value(classCodeFieldInd, classCodeValue);
                                            outFeatBuffer.set_Value(lasFileFieldInd, lasInd);
                                            outFeatBuffer.set_Value(pointIDFieldInd, pointIds.get_Element(i));
                                            outCursor.InsertFeature(outFeatBuffer);
                                        }
                                        if (numNoiseFound > numEditsRequested)
                                        {
                                            // Without editLAS the queue is still cleared, so
                                            // flagged points reach only the output class.
                                            if (editLAS)
                                            {
                                                bool success;
                                                if (!setWithheldFlag)
                                                {
                                                    lasDsEdit.EditClassCode(lasInd, pointIDArray, newClassCodes, out success);
                                                }
                                                else
                                                {
                                                    // With the withheld option the by-class edit
                                                    // receives the single code 7 where the other branch
                                                    // passes newClassCodes, so points above the high
                                                    // limit are also given 7 on this path.
                                                    lasDsEdit.EditClassCodeByClass(lasInd, pointIDArray, 7, esriLasClassFlagEditType.esriLasClassFlagEditSet, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, out success);
                                                }
                                            }
                                            pointIDArray.RemoveAll();
                                            newClassCodes.RemoveAll();
                                            numNoiseFound = 0;
                                        }
                                    }
                                }
                            }
                            lasPoints.NextAttrLong(numLasPoints, out nPoints, out wksPointZs[0], out psClassCodesOut[0], null, fileIndices, pointIds);
                        }
                        // The enumerator and the processing area are released once the file's
                        // points are exhausted.
                        Marshal.ReleaseComObject(lasPoints);
                        Marshal.ReleaseComObject(processingExt);
                    }

                    // Edit any points not written out earlier
                    if (numNoiseFound > 0)
                    {
                        // Remaining queued edits belong to lasInd and must be sent before the next
                        // file, since every edit call carries a single file index.
                        if (editLAS)
                        {
                            bool success;
                            if (!setWithheldFlag)
                            {
                                lasDsEdit.EditClassCode(lasInd, pointIDArray, newClassCodes, out success);
                            }
                            else
                            {
                                lasDsEdit.EditClassCodeByClass(lasInd, pointIDArray, 7, esriLasClassFlagEditType.esriLasClassFlagEditSet, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, out success);
                            }
                        }
                        pointIDArray.RemoveAll();
                        newClassCodes.RemoveAll();
                        numNoiseFound = 0;
                    }
                    Marshal.ReleaseComObject(lasFile);
                    if (envelope != null) { Marshal.ReleaseComObject(envelope); }

                    // A cancel stops after the current file and returns SUCCESS_MSG, so Execute
                    // reports no error and statistics are not recalculated.
                    if (!trackCancel.Continue())
                    {
                        return SUCCESS_MSG;
                    }
                }

                // Update the statistics
                if ((editLAS) && (calcStats))
                {
                    // Statistics are recalculated and the dataset saved only when LAS files were
                    // edited and statistics were requested.
                    ILongArray retStatsArray = new LongArrayClass();
                    (lasDS as ILasDatasetEdit).CalculateStatistics(null, false, out retStatsArray);
                    (lasDS as ILasDatasetEdit).Save();
                    Marshal.ReleaseComObject(retStatsArray);
                }

                messages.AddMessage(noise_count.ToString() + " noise points");
                return SUCCESS_MSG;
            }
            catch (Exception e)
            {
                // Exceptions become the return value, and Execute reports that text as the tool's
                // error.
                return e.Message;
            }
            finally
            {
                // Releases the COM objects created here; lasDS and outFClass belong to Execute,
                // which releases them.
                if (outFeatBuffer != null) { Marshal.ReleaseComObject(outFeatBuffer); }
                if (outCursor != null) { Marshal.ReleaseComObject(outCursor); }
                Marshal.ReleaseComObject(lasFilter);
                Marshal.ReleaseComObject(fileIndices);
                Marshal.ReleaseComObject(pointIds);
                Marshal.ReleaseComObject(pointIDArray);
                Marshal.ReleaseComObject(newClassCodes);
                Marshal.ReleaseComObject(point2);
            }
        }

        /// <summary>
        /// Divides each file's processing area into square XY cells of step_xy and reads each cell
        /// together with a one-step border in a single query. Center-cell points of class 0 or 1
        /// from this file are first height-tested as in the height-only method; the unflagged ones
        /// set the cell's Z range, which is cut into slices of step_z. When a slice's neighborhood,
        /// the 3x3 cell block over three slices, holds between 1 and min_neighbors + 1 points, its
        /// own center-cell points of class 0 or 1 are flagged as 7. Pending edits are flushed per
        /// file as in the height-only method.
        /// </summary>
        private string ClassifyNoise_Isolated(ILasDataset lasDS, int min_neighbors, double step_xy, double step_z, double low_z, double high_z, bool setWithheldFlag, IEnvelope aoi,
            bool calcStats, bool processAllFiles, bool processingExtOnly, bool editLAS, IFeatureClass outFClass, ISurface groundSurf, 
            IGPMessages messages, ITrackCancel trackCancel)
        {
            int pFieldInd = -1, classCodeFieldInd = -1, zFieldInd = -1, lasFileFieldInd = -1, pointIDFieldInd = -1;
            IFeatureCursor outCursor = null;
            IFeatureBuffer outFeatBuffer = null;

            if (outFClass != null)
            {
                pFieldInd = outFClass.FindField("Window");
                classCodeFieldInd = outFClass.FindField("Class");
                zFieldInd = outFClass.FindField("Z");
                lasFileFieldInd = outFClass.FindField("LAS_File");
                pointIDFieldInd = outFClass.FindField("Point_ID");
                outCursor = outFClass.Insert(true);
                outFeatBuffer = outFClass.CreateFeatureBuffer();
            }

            int num_files_processed = 0;
            UInt64 noise_count = 0;

            double low_z_lim = low_z;
            double high_z_lim = high_z;

            double xy_step = step_xy;  // Grid box is 2x original step size in each dimension
            double z_step = step_z; // Grid box is NOT 2x original step size in this dimension
            double xy_buffer = xy_step * 3; // The buffer must account for both the 2x single dimension and the 1x diagonal points.              
            ILasPointCloud inputPointCloud = (ILasPointCloud)lasDS;
            ILasPointEdit lasDsEdit = (ILasPointEdit)lasDS;

            // No class-code list is assigned to this filter, so codes are checked point by point
            // below; points of any class other than 7 and 18 count as neighbors.
            ILasFilter lasFilter = new LasFilterClass();
            // One envelope serves every cell query; PutCoords overwrites it each time, so nothing
            // from a previous cell carries over.
            IEnvelope tmpEnv = new EnvelopeClass();
            ILongArray classCodes = new LongArrayClass();

            int totalLasFiles = 0;
            ILasFile lasFile;
            IEnvelope envelope;
            IRelationalOperator relOp;
            
            // Loop through the actual points
            IEnumLasPoint lasPoints;
            ILongArray fileIndices = new LongArrayClass();
            IDoubleArray pointIds = new DoubleArrayClass();
            IDoubleArray pointIDArray = new DoubleArrayClass();
            ILongArray newClassCodes = new LongArrayClass();

            int numLasPoints = 10000;
            WKSPointZ[] wksPointZs = new WKSPointZ[numLasPoints];
            int[] psClassCodesOut = new int[numLasPoints]; 
            // Holds indices into wksPointZs of the points found in the current slice's
            // neighborhood; sized to the chunk so it can hold every returned point.
            int[] neighBorArray = new int[numLasPoints];
            IPoint point2 = new PointClass();
            ((IZAware)point2).ZAware = true;
            int numNoiseFound = 0;
            int numEditsRequested = 10000;
            // Counts cells whose single read filled the whole 10000-point buffer.
            int numOverloadsEncountered = 0;
            try
            {
                // Initialize arrays
                classCodes.Add(7);

                // Get the actual number of LAS files that will be processed
                if (processAllFiles)
                {
                    totalLasFiles = lasDS.FileCount;
                }
                else
                {
                    for (int lasInd = 0; lasInd < lasDS.FileCount; lasInd++)
                    {
                        lasFile = lasDS.get_File(lasInd);
                        envelope = lasFile.Extent;
                        relOp = (IRelationalOperator)envelope;
                        if (!relOp.Disjoint(aoi)) { totalLasFiles++; }
                        Marshal.ReleaseComObject(envelope);
                        Marshal.ReleaseComObject(lasFile);
                    }
                }

                // Setup progress bar
                IProgressor progressor = trackCancel.Progressor;
                IStepProgressor sProgressor = progressor as IStepProgressor;
                sProgressor.StepValue = 1;
                sProgressor.MaxRange = totalLasFiles;
                progressor.Show();

                // Loop through the las files  
                for (int lasInd = 0; lasInd < lasDS.FileCount; lasInd++)
                {
                    lasFile = lasDS.get_File(lasInd);
                    envelope = lasFile.Extent;
                    relOp = (IRelationalOperator)envelope;
                    if ((processAllFiles) || (!relOp.Disjoint(aoi)))
                    {
                        IEnvelope processingExt;
                        if (!processingExtOnly)
                        {
                            processingExt = envelope;
                        }
                        else
                        {
                            processingExt = (IEnvelope)((IClone)aoi).Clone();
                            if (processingExt.XMin < envelope.XMin) { processingExt.XMin = envelope.XMin; }
                            if (processingExt.YMin < envelope.YMin) { processingExt.YMin = envelope.YMin; }
                            if (processingExt.XMax > envelope.XMax) { processingExt.XMax = envelope.XMax; }
                            if (processingExt.YMax > envelope.YMax) { processingExt.YMax = envelope.YMax; }
                        }
                        var panTotal = (int)(Math.Ceiling(Math.Ceiling((processingExt.XMax - processingExt.XMin) / xy_buffer) * Math.Ceiling((processingExt.YMax - processingExt.YMin) / xy_buffer)));
                        int panCount = 0;
                        // Cells start at the processing area's lower-left corner and advance by
                        // step_xy while below its maximum; for X 300 to 325 with step 10, cells
                        // start at 300, 310 and 320.
                        for (double ytl = processingExt.YMin; ytl < processingExt.YMax; ytl = ytl + xy_step)
                        {
                            for (double xtl = processingExt.XMin; xtl < processingExt.XMax; xtl = xtl + xy_step)
                            {
                                panCount++;
                                // The far edge of a cell is cut back to aoi when limiting to the
                                // extent and always to the file extent, so the cell starting at
                                // 320 ends at 325.
                                double xbr = xtl + xy_step;
                                if (processingExtOnly)
                                {
                                    if (xbr > aoi.XMax) { xbr = aoi.XMax; }
                                }
                                if (xbr > envelope.XMax) { xbr = envelope.XMax; } 
                                double ybr = ytl + xy_step;
                                if (processingExtOnly)
                                {
                                    if (ybr > aoi.YMax) { ybr = aoi.YMax; }
                                }
                                if (ybr > envelope.YMax) { ybr = envelope.YMax; }                                
                                // The query adds one step on every side, putting the cell in the
                                // middle of a 3x3 block; the cell from 320 to 325 with step 10 is
                                // queried over X 310 to 335.
                                tmpEnv.PutCoords(xtl - xy_step, ytl - xy_step, xbr + xy_step, ybr + xy_step);
                                lasFilter.AreaOfInterest = tmpEnv;
                                lasPoints = inputPointCloud.GetLasPoints(null, lasFilter as ILasPointFilter, 1, 1);
                                lasPoints.Attribute = esriLasAttributeType.esriLasAttributeTypeClassification;
                                int nPoints;
                                // Only one chunk is read per cell, so at most 10000 points of each
                                // query are examined.
                                lasPoints.NextAttrLong(numLasPoints, out nPoints, out wksPointZs[0], out psClassCodesOut[0], null, fileIndices, pointIds);
                                Marshal.ReleaseComObject(lasPoints);

                                // A full buffer counts as an overload; up to ten are tolerated and
                                // reported as a warning at the end, while the eleventh returns
                                // OVERLOAD_MSG at once, leaving this file's queued edits unsent
                                // and statistics unchanged.
                                if (nPoints == numLasPoints)
                                {
                                    numOverloadsEncountered++;
                                    if (numOverloadsEncountered == 11)
                                    {
                                        return OVERLOAD_MSG;
                                    }
                                }

                                // Start values far outside normal elevations, so the first
                                // unflagged point replaces both.
                                double minZ = 9.99999999E8;
                                double maxZ = -9.99999999E8;
                                int totalPoints = 0;
                                int numPointsThreshHit = 0;
                                // This is the 1 cell thick bounding box inside the adjacent neighbors
                                double envMinX = tmpEnv.XMin + xy_step;
                                double envMinY = tmpEnv.YMin + xy_step;
                                // Removing the border step gives back the cell bounds, so only
                                // center-cell points are classified; the half-open tests count a
                                // point on a shared edge in one cell only.
                                double envMaxX = tmpEnv.XMax - xy_step;
                                double envMaxY = tmpEnv.YMax - xy_step;

                                // Loop All Points
                                for (int i = 0; i < nPoints; i++)
                                {
                                    WKSPointZ lasPoint = wksPointZs[i];

                                    if (lasPoint.X >= envMinX && lasPoint.X < envMaxX && lasPoint.Y >= envMinY && lasPoint.Y < envMaxY)
                                    {
                                        // Points already coded 7 or 18 take no part in the height
                                        // test, the Z range or the neighbor counts.
                                        if (psClassCodesOut[i] != 7 && psClassCodesOut[i] != 18)
                                        {
                                            totalPoints++;

                                            double z_value = wksPointZs[i].Z;
                                            bool noiseFound = false;
                                            int classCodeValue = 7;

                                            if (groundSurf == null)
                                            {
                                                // Height tests apply only to this file's points with
                                                // codes 0 or 1; points of overlapping files or other
                                                // classes still count in totalPoints and the Z
                                                // range.
                                                if (Convert.ToInt32(fileIndices.get_Element(i)) == lasInd)
                                                {
                                                    if (psClassCodesOut[i] == 0 || psClassCodesOut[i] == 1)
                                                    {
                                                        if (z_value < low_z_lim || z_value > high_z_lim)
                                                        {
                                                            if (z_value > high_z_lim) { classCodeValue = 18; }
                                                            pointIDArray.Add(pointIds.get_Element(i));
                                                            newClassCodes.Add(classCodeValue);
                                                            numNoiseFound++;
                                                            numPointsThreshHit++;
                                                            noise_count++;
                                                            noiseFound = true;
                                                            if (outFClass != null)
                                                            {
                                                                point2.X = wksPointZs[i].X;
                                                                point2.Y = wksPointZs[i].Y;
                                                                point2.Z = wksPointZs[i].Z;
                                                                outFeatBuffer.Shape = point2;
                                                                outFeatBuffer.set_Value(zFieldInd, point2.Z);
                                                                outFeatBuffer.set_Value(classCodeFieldInd, classCodeValue);
                                                                outFeatBuffer.set_Value(lasFileFieldInd, lasInd);
                                                                outFeatBuffer.set_Value(pointIDFieldInd, pointIds.get_Element(i));
                                                                // Window receives panCount, the running cell number
                                                                // within the current file, so a flagged point can be
                                                                // traced to the cell that caught it.
                                                                outFeatBuffer.set_Value(pFieldInd, panCount);
                                                                outCursor.InsertFeature(outFeatBuffer);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                point2.X = wksPointZs[i].X;
                                                point2.Y = wksPointZs[i].Y;
                                                point2.Z = z_value;
                                                // Points over DEM cells without data are never
                                                // height-flagged, but they still enter the Z range
                                                // below.
                                                double groundZ = groundSurf.get_Z(point2.X, point2.Y);
                                                if (!groundSurf.IsVoidZ(groundZ))
                                                {
                                                    double heightAboveGround = point2.Z - groundZ;
                                                    if (Convert.ToInt32(fileIndices.get_Element(i)) == lasInd)
                                                    {
                                                        if (psClassCodesOut[i] == 0 || psClassCodesOut[i] == 1)
                                                        {
                                                            if (heightAboveGround < low_z_lim || heightAboveGround > high_z_lim)
                                                            {
                                                                if (heightAboveGround > high_z_lim) { classCodeValue = 18; }
                                                                pointIDArray.Add(pointIds.get_Element(i));
                                                                newClassCodes.Add(classCodeValue);
                                                                numNoiseFound++;
                                                                numPointsThreshHit++;
                                                                noise_count++;
                                                                noiseFound = true;
                                                                if (outFClass != null)
                                                                {
                                                                    point2.X = wksPointZs[i].X;
                                                                    point2.Y = wksPointZs[i].Y;
                                                                    point2.Z = wksPointZs[i].Z;
                                                                    outFeatBuffer.Shape = point2;
                                                                    outFeatBuffer.set_Value(zFieldInd, point2.Z);
                                                                    outFeatBuffer.set_Value(classCodeFieldInd, classCodeValue);
                                                                    outFeatBuffer.set_Value(lasFileFieldInd, lasInd);
                                                                    outFeatBuffer.set_Value(pointIDFieldInd, pointIds.get_Element(i));
                                                                    outFeatBuffer.set_Value(pFieldInd, panCount);
                                                                    outCursor.InsertFeature(outFeatBuffer);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // Height-flagged points are left out of the Z range so
                                            // slices span only the remaining points; their codes
                                            // in psClassCodesOut are unchanged, so they still
                                            // count as neighbors below.
                                            if (!noiseFound)
                                            {
                                                if (z_value < minZ) { minZ = z_value; }
                                                if (z_value > maxZ) { maxZ = z_value; }
                                            }
                                        }
                                    }
                                }

                                // minZ and maxZ come only from inner-cell points that were not
                                // height-flagged. If no such point exists, minZ stays above maxZ
                                // and the slice loop does not run. z_step must be positive, or
                                // this loop never ends when minZ <= maxZ.
                                for (double zz = minZ; zz <= maxZ; zz = zz + z_step)
                                {
                                    int hGridCount = 0;
                                    // The slice is [zz, zz + z_step), and neighbors are searched
                                    // one slice below and above it. Example: minZ 100 and z_step 2
                                    // give a first slice of 100 to 102 whose neighbors come from
                                    // 98 to 104.
                                    double maxHGridZ = zz + z_step;

                                    for (int i = 0; i < nPoints; i++)
                                    {
                                        // Neighbors come from the whole 3x3 query, from any file
                                        // and any class other than 7 and 18.
                                        if (psClassCodesOut[i] != 7 && psClassCodesOut[i] != 18 && wksPointZs[i].Z >= zz - z_step && wksPointZs[i].Z < maxHGridZ + z_step)
                                        {
                                            neighBorArray[hGridCount] = i;
                                            hGridCount++;
                                        }
                                    }

                                    // A point is first gathered within the buffered query envelope (1 cell around the inner
                                    // bounding box), then confirmed to fall within the 1 cell thick inner bounding box.
                                    if (hGridCount > 0 && hGridCount <= min_neighbors + 1)
                                    {
                                        // hGridCount includes the candidate itself, so up to
                                        // min_neighbors other points are allowed; with
                                        // min_neighbors 3, a slice is flagged when 1 to 4 points
                                        // lie in its neighborhood. Only points inside the center
                                        // cell and slice, with code 0 or 1 and from file lasInd,
                                        // are queued as 7.
                                        for (int i = 0; i < hGridCount; i++)
                                        {
                                            WKSPointZ onePoint = wksPointZs[neighBorArray[i]];
                                            if (onePoint.X >= envMinX && onePoint.X < envMaxX && onePoint.Y >= envMinY && onePoint.Y < envMaxY && onePoint.Z >= zz && onePoint.Z < maxHGridZ)
                                            {
                                                if (psClassCodesOut[neighBorArray[i]] == 0 || psClassCodesOut[neighBorArray[i]] == 1)
                                                {
                                                    if (Convert.ToInt32(fileIndices.get_Element(neighBorArray[i])) == lasInd)
                                                    {
                                                        pointIDArray.Add(pointIds.get_Element(neighBorArray[i]));
                                                        newClassCodes.Add(7);
                                                        numNoiseFound++;
                                                        numPointsThreshHit++;
                                                        noise_count++;
                                                        if (outFClass != null)
                                                        {
                                                            point2.X = onePoint.X;
                                                            point2.Y = onePoint.Y;
                                                            point2.Z = onePoint.Z;
                                                            outFeatBuffer.Shape = point2;
                                                            outFeatBuffer.set_Value(zFieldInd, point2.Z);
                                                            outFeatBuffer.set_Value(classCodeFieldInd, 7);
                                                            outFeatBuffer.set_Value(lasFileFieldInd, lasInd);
                                                            outFeatBuffer.set_Value(pointIDFieldInd, pointIds.get_Element(neighBorArray[i]));
                                                            outFeatBuffer.set_Value(pFieldInd, panCount);
                                                            outCursor.InsertFeature(outFeatBuffer);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    numPointsThreshHit = 0;
                                }

                                // The batch threshold is checked once per cell, so a queue can
                                // exceed 10000 by one cell's worth of points before it is sent.
                                if (numNoiseFound > numEditsRequested)
                                {
                                    if (editLAS)
                                    {
                                        bool success;
                                        if (!setWithheldFlag)
                                        {
                                            lasDsEdit.EditClassCode(lasInd, pointIDArray, newClassCodes, out success);
                                        }
                                        else
                                        {
                                            lasDsEdit.EditClassCodeByClass(lasInd, pointIDArray, 7, esriLasClassFlagEditType.esriLasClassFlagEditSet, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, out success);
                                        }
                                    }
                                    pointIDArray.RemoveAll();
                                    newClassCodes.RemoveAll();
                                    numPointsThreshHit = 0;
                                    numNoiseFound = 0;
                                }
                            }
                        }

                        // Edit any points not written out earlier
                        if (numNoiseFound > 0)
                        {
                            // Remaining edits for lasInd are sent before moving on, since each
                            // edit call carries a single file index.
                            if (editLAS)
                            {
                                bool success;
                                if (!setWithheldFlag)
                                {
                                    lasDsEdit.EditClassCode(lasInd, pointIDArray, newClassCodes, out success);
                                }
                                else
                                {
                                    lasDsEdit.EditClassCodeByClass(lasInd, pointIDArray, 7, esriLasClassFlagEditType.esriLasClassFlagEditSet, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, out success);
                                }
                            }
                            pointIDArray.RemoveAll();
                            newClassCodes.RemoveAll();
                            numNoiseFound = 0;
                        }

                        if (processingExt != null) { Marshal.ReleaseComObject(processingExt); }
                        
                        // The cancel check sits inside the processed-file branch, so it runs only
                        // after a file that passed the extent test; a cancel returns SUCCESS_MSG
                        // and skips statistics.
                        if (!trackCancel.Continue())
                        {
                            return SUCCESS_MSG;
                        }

                        num_files_processed = num_files_processed + 1;
                    }
                    if (envelope != null) { Marshal.ReleaseComObject(envelope); }
                    // The file and its extent are released on every iteration, whether or not the
                    // file was processed.
                    if (lasFile != null) { Marshal.ReleaseComObject(lasFile); }
                }

                // Update the statistics
                if ((editLAS) && (calcStats))
                {
                    ILongArray retStatsArray = new LongArrayClass();
                    (lasDS as ILasDatasetEdit).CalculateStatistics(null, false, out retStatsArray);
                    (lasDS as ILasDatasetEdit).Save();
                    Marshal.ReleaseComObject(retStatsArray);
                }
                // Overloads below the abort limit are reported as a warning; for example 4
                // overloads produce a warning starting with "4 local query area overloads
                // encountered".
                if (numOverloadsEncountered > 0) { messages.AddWarning(numOverloadsEncountered.ToString() + " local query area overloads encountered. Consider reducing XY stepsize."); }
                messages.AddMessage(noise_count.ToString() + " noise points");
                return SUCCESS_MSG;
            }
            catch (Exception e)
            {
                // Exceptions become the return value, and Execute reports that text as the tool's
                // error.
                return e.Message;
            }
            finally
            {
                // Releases the cursor, buffer, filter and query envelope; the dataset and output
                // class belong to Execute.
                if (outFeatBuffer != null) { Marshal.ReleaseComObject(outFeatBuffer); }
                if (outCursor != null) { Marshal.ReleaseComObject(outCursor); }
                Marshal.ReleaseComObject(lasFilter);
                Marshal.ReleaseComObject(tmpEnv);
            }
        }     
        #endregion
    }
}
