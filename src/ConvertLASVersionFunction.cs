/*
 * Converts the LAS files referenced by a LAS dataset or LAS dataset layer to a chosen LAS version
 * and point record format, and writes them to a target folder, optionally compressed as zLAS.
 * ParameterInfo defines twelve parameters in a fixed order, and UpdateParameters, UpdateMessages
 * and Execute all read them by that position, so the order must stay in step across the class.
 * Validate caches the parameter definitions, lets UpdateParameters fill in the coordinate system
 * and enable or disable the statistics option, runs the standard validation, and then lets
 * UpdateMessages flag missing LAS files. Execute unpacks every value, narrows the input files to
 * those touching the extent environment when one is set, configures an ILasConvert object from a
 * LasOrganizerClass, and calls Convert, releasing its COM references in a finally block.
 */
using System;
using System.Text;

using ESRI.ArcGIS;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;

namespace DDDAnalystSampleTools
{
    /// <summary>The ConvertLASVersion Function tool converts the LAS dataset or LAS file version. The tool can also be used to change an LAS file's storage type to compressed (zlas) or uncompressed.</summary>
    public class ConvertLASVersionFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter definitions built by ParameterInfo, created on the first Validate call and
        /// reused afterwards as the schema passed to InternalValidate.
        /// </summary>
        IArray m_Parameters;
        /// <summary>
        /// Shared helper created once in the constructor and used by every method here to unpack
        /// and pack values, open datasets, decode layers, run the default validation and set
        /// message text.
        /// </summary>
        IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name and also passed to the function factory in FullName, so the factory has
        /// to know this same name.
        /// </summary>
        string m_ToolName = "ConvertLASVersion";
        /// <summary>
        /// Bare file name only; MetadataFile joins it to the directory of the executing assembly.
        /// </summary>
        string m_metadatafile = "ConvertLASVersion.xml";

        public ConvertLASVersionFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region IGPFunction2 Members
        public string Name
        {
            get
            {
                return m_ToolName;
            }
        }

        public string DisplayName
        {
            get
            {
                return "Convert LAS Version";
            }
        }

        /// <summary>
        /// A new array is built on each read, and the order of the Add calls fixes the indices 0 to
        /// 11 that the other methods use: 0 input dataset, 1 target folder, 2 version, 3 point
        /// format, 4 coordinate system, 5 withheld code, 6 to 10 the boolean options, and 11 the
        /// derived output folder.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray parameterArray = new ArrayClass();

                //input lasd 
                IGPParameterEdit3 inputinLasDataset = new GPParameterClass();
                inputinLasDataset.DataType = new GPLasDatasetLayerTypeClass();
                // The layer type accepts either a LAS dataset or a LAS dataset layer, which is why
                // UpdateParameters, UpdateMessages and Execute each test for DELasDataset before
                // falling back to decoding a layer.
                inputinLasDataset.Value = new GPLasDatasetLayerClass();
                inputinLasDataset.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputinLasDataset.DisplayName = "Input LAS Dataset";
                inputinLasDataset.Name = "input_lasd";
                inputinLasDataset.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(inputinLasDataset);

                //output_folder
                IGPParameterEdit3 inputFolder = new GPParameterClass();
                // Index 1; Execute reads its text as the output folder, and the derived output
                // folder at index 11 depends on it by the name "folder".
                inputFolder.DataType = new DEFolderType();
                inputFolder.Value = new DEFolderClass();
                inputFolder.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputFolder.DisplayName = "Target Folder";
                inputFolder.Name = "folder";
                inputFolder.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                parameterArray.Add(inputFolder);

                // output file version
                IGPCodedValueDomain outFileVersionDomain = new GPCodedValueDomainClass();
                // The stored codes are the strings "0" to "4", which Execute turns into integers;
                // the second argument is only the label the user sees.
                outFileVersionDomain.AddStringCode("0", "1.0");
                outFileVersionDomain.AddStringCode("1", "1.1");
                outFileVersionDomain.AddStringCode("2", "1.2");
                outFileVersionDomain.AddStringCode("3", "1.3");
                outFileVersionDomain.AddStringCode("4", "1.4");

                IGPParameterEdit3 outFileVersion = new GPParameterClass();
                outFileVersion.DataType = new GPVariantTypeClass();
                outFileVersion.Domain = (IGPDomain)outFileVersionDomain;
                // get_Value takes a position in the domain, so position 4 is the fifth code, "4",
                // labelled 1.4.
                outFileVersion.Value = outFileVersionDomain.get_Value(4);  //default is 1.4
                outFileVersion.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                outFileVersion.DisplayName = "Output LAS File Version";
                outFileVersion.Name = "output_file_version";
                outFileVersion.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                parameterArray.Add(outFileVersion);

                // output file point format
                IGPCodedValueDomain outPointFormatDomain = new GPCodedValueDomainClass();
                // Codes 4 and 5 are absent, so from the fourth entry on the position in the domain
                // no longer equals the code.
                outPointFormatDomain.AddStringCode("1", "1");
                outPointFormatDomain.AddStringCode("2", "2");
                outPointFormatDomain.AddStringCode("3", "3");
                outPointFormatDomain.AddStringCode("6", "6");
                outPointFormatDomain.AddStringCode("7", "7");
                outPointFormatDomain.AddStringCode("8", "8");

                IGPParameterEdit3 outPointFormat = new GPParameterClass();
                outPointFormat.DataType = new GPVariantTypeClass();
                outPointFormat.Domain = (IGPDomain)outPointFormatDomain;
                // Position 3 is the fourth entry, code "6", since the codes run 1, 2, 3, 6, 7, 8.
                outPointFormat.Value = outPointFormatDomain.get_Value(3); //default is 6
                outPointFormat.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                outPointFormat.DisplayName = "Output LAS Point Format";
                outPointFormat.Name = "output_point_format";
                outPointFormat.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                parameterArray.Add(outPointFormat);

                //coordinate system
                IGPParameterEdit3 inputCoordSys = new GPParameterClass();
                inputCoordSys.DataType = new GPCoordinateSystemTypeClass();
                inputCoordSys.Value = new GPCoordinateSystemClass();
                inputCoordSys.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputCoordSys.DisplayName = "Coordinate System";
                inputCoordSys.Name = "coord_sys";
                // Optional; UpdateParameters fills it from the input dataset unless the user has
                // changed it, and Execute falls back to the dataset's spatial reference when its
                // text is empty.
                inputCoordSys.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                inputCoordSys.Enabled = true;

                parameterArray.Add(inputCoordSys);

                // codeForWithheldPoints
                IGPParameterEdit3 codeForWithheldPoints = new GPParameterClass();
                codeForWithheldPoints.DataType = new GPLongTypeClass();
                IGPValue codeForWithheldPointsValue = new GPLongClass();
                ((IGPLong)codeForWithheldPointsValue).Value = 7;
                codeForWithheldPoints.Value = codeForWithheldPointsValue;
                codeForWithheldPoints.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                codeForWithheldPoints.DisplayName = "Code For Withheld Points";
                codeForWithheldPoints.Name = "withheld_code";
                codeForWithheldPoints.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // The range is 1 to 31 with both limits included, so the default of 7 passes
                // validation unchanged.
                IGPDomain codeForWithheldPointsDomain = new GPNumericDomainClass();
                ((IGPNumericDomain)codeForWithheldPointsDomain).LowLimit = 1;
                ((IGPNumericDomain)codeForWithheldPointsDomain).LowLimitInclusive = true;
                ((IGPNumericDomain)codeForWithheldPointsDomain).SetHighLimit(true, 31);
                codeForWithheldPoints.Domain = codeForWithheldPointsDomain;

                parameterArray.Add(codeForWithheldPoints);

                // drop vlrs
                IGPParameterEdit3 dropvlrs = new GPParameterClass();
                dropvlrs.DataType = new GPBooleanTypeClass();
                IGPValue dropvlrsValue = new GPBooleanClass();
                ((IGPBoolean)dropvlrsValue).Value = false;
                dropvlrs.Value = dropvlrsValue;
                dropvlrs.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                dropvlrs.DisplayName = "Drop VLRs";
                dropvlrs.Name = "drop_vlrs";
                dropvlrs.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // The coded domain pairs the boolean values with the names DROP_VLRs and
                // NO_DROP_VLRs, so the parameter shows those names instead of plain true and
                // false.
                IGPCodedValueDomain dropvlrsDomain = new GPCodedValueDomainClass();
                IGPValue dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("true");
                dropvlrsDomain.AddCode(dropvlrsTrue, "DROP_VLRs");
                dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("false");
                dropvlrsDomain.AddCode(dropvlrsTrue, "NO_DROP_VLRs");
                dropvlrs.Domain = (IGPDomain)dropvlrsDomain;

                parameterArray.Add(dropvlrs);

                // drop extra bytes
                IGPParameterEdit3 dropextrabytess = new GPParameterClass();
                dropextrabytess.DataType = new GPBooleanTypeClass();
                IGPValue dropextrabytessValue = new GPBooleanClass();
                ((IGPBoolean)dropextrabytessValue).Value = false;
                dropextrabytess.Value = dropextrabytessValue;
                dropextrabytess.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                dropextrabytess.DisplayName = "Drop Extra Bytes";
                dropextrabytess.Name = "drop_extra_bytes";
                dropextrabytess.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // The domain and value variables are reused, but each is assigned a new object
                // before AddCode, so adding codes here does not change the domain already set on
                // the drop VLRs parameter; the same pattern repeats for the parameters below.
                dropvlrsDomain = new GPCodedValueDomainClass();
                dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("true");
                dropvlrsDomain.AddCode(dropvlrsTrue, "DROP_EXTRA_BYTES");
                dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("false");
                dropvlrsDomain.AddCode(dropvlrsTrue, "NO_DROP_EXTRA_BYTES");
                dropextrabytess.Domain = (IGPDomain)dropvlrsDomain;

                parameterArray.Add(dropextrabytess);

                // rearrange Values
                IGPParameterEdit3 rearrange = new GPParameterClass();
                rearrange.DataType = new GPBooleanTypeClass();
                IGPValue rearrangeValue = new GPBooleanClass();
                ((IGPBoolean)rearrangeValue).Value = true;
                rearrange.Value = rearrangeValue;
                rearrange.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                rearrange.DisplayName = "Rearrange Point Records";
                rearrange.Name = "rearrange";
                rearrange.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                dropvlrsDomain = new GPCodedValueDomainClass();
                dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("true");
                dropvlrsDomain.AddCode(dropvlrsTrue, "REARRANGE");
                dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("false");
                dropvlrsDomain.AddCode(dropvlrsTrue, "NO_REARRANGE");
                rearrange.Domain = (IGPDomain)dropvlrsDomain;

                parameterArray.Add(rearrange);

                // Write as zlas
                IGPParameterEdit3 aszlas = new GPParameterClass();
                aszlas.DataType = new GPBooleanTypeClass();
                IGPValue aszlasValue = new GPBooleanClass();
                ((IGPBoolean)aszlasValue).Value = false;
                aszlas.Value = aszlasValue;
                aszlas.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                aszlas.DisplayName = "Write As zLAS";
                aszlas.Name = "as_zlas";
                aszlas.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                dropvlrsDomain = new GPCodedValueDomainClass();
                dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("true");
                dropvlrsDomain.AddCode(dropvlrsTrue, "AS_ZLAS");
                dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("false");
                dropvlrsDomain.AddCode(dropvlrsTrue, "NO_ZLAS");
                aszlas.Domain = (IGPDomain)dropvlrsDomain;

                parameterArray.Add(aszlas);

                // calculate statistics
                IGPParameterEdit3 calcStats = new GPParameterClass();
                calcStats.DataType = new GPBooleanTypeClass();
                IGPValue calcStatsValue = new GPBooleanClass();
                ((IGPBoolean)calcStatsValue).Value = true;
                calcStats.Value = calcStatsValue;
                calcStats.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                calcStats.DisplayName = "Calculate statistics";
                calcStats.Name = "calc_stats";
                calcStats.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                dropvlrsDomain = new GPCodedValueDomainClass();
                dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("true");
                dropvlrsDomain.AddCode(dropvlrsTrue, "CALC_STATS");
                dropvlrsTrue = new GPBooleanClass();
                dropvlrsTrue.SetAsText("false");
                dropvlrsDomain.AddCode(dropvlrsTrue, "NO_CALC_STATS");
                calcStats.Domain = (IGPDomain)dropvlrsDomain;

                parameterArray.Add(calcStats);

                // output folder, default
                IGPParameterEdit3 outputFolder = new GPParameterClass();
                outputFolder.DataType = new DEFolderType();
                outputFolder.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputFolder.DisplayName = "Output Folder";
                outputFolder.Name = "output_folder";
                outputFolder.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                IGPSchema gpSchema = new GPFeatureSchemaClass();
                gpSchema.CloneDependency = true;
                outputFolder.Schema = gpSchema;
                outputFolder.AddDependency("folder");

                parameterArray.Add(outputFolder);

                return parameterArray;
            }
        }

        /// <summary>
        /// The order matters: parameter updates run first so that the values they write are checked
        /// by InternalValidate, and UpdateMessages runs last so it can add to the messages that
        /// validation returned.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Cache parameters 
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            // Update parameter values
            if (updateValues == true)
                UpdateParameters(paramvalues, envMgr);

            // Calls default validation, store all messages in the GPMessages property
            IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // Handles messages (for tools that do not support message updating)
            UpdateMessages(paramvalues, envMgr, validateMessages);

            return validateMessages;
        }

        /// <summary>
        /// Runs only when Validate is called with updateValues set, and reads parameters 0, 4, 8, 9
        /// and 10 by position.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // Update the coordinate system to match the input dataset's coordinate system
            IGPParameter gpLasD = (IGPParameter)paramvalues.get_Element(0);  //first index

            IGPValue gpLasDValue = m_GPUtilities.UnpackGPValue(gpLasD);

            IGPParameter gpCoordSys = (IGPParameter)paramvalues.get_Element(4);

            IGPParameter rearrangeParam = (IGPParameter)paramvalues.get_Element(8);
            IGPValue rearrangeValue = m_GPUtilities.UnpackGPValue(rearrangeParam);

            IGPParameter asZlasParam = (IGPParameter)paramvalues.get_Element(9);
            IGPValue asZlasValue = m_GPUtilities.UnpackGPValue(asZlasParam);

            // The coordinate system is copied from the input only when the input has changed and
            // the user has not edited the coordinate system, so a value the user entered is never
            // overwritten.
            if (gpLasD.Altered && (gpCoordSys.Altered == false))
            {
                ILasDataset pCurLasD;

                if (gpLasDValue is DELasDataset)
                {
                    // A dataset element is opened directly; anything else is treated as a layer
                    // and its underlying dataset is taken.
                    pCurLasD = (ILasDataset)m_GPUtilities.OpenDataset(gpLasDValue);
                }
                else
                {
                    ILasDatasetLayer lasDLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gpLasDValue);
                    pCurLasD = lasDLayer.Dataset;
                    // Only the layer wrapper is released; the dataset reference taken from it is
                    // still used on the next lines.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(lasDLayer);
                }
                // Update the value of the coordinate system based on the input dataset's spatial reference
                IGPValue coordSysValue = new GPCoordinateSystemClass();
                ((IGPCoordinateSystem)coordSysValue).SpatialReference = pCurLasD.SpatialReference;
                // PackGPValue writes the new coordinate system value into parameter 4 itself.
                m_GPUtilities.PackGPValue(coordSysValue, gpCoordSys);
            }

            // Both casts assume the option values unpack as booleans, which their GPBooleanType
            // definitions provide.
            bool rearrangeChecked = ((IGPBoolean)rearrangeValue).Value;
            bool asZlasChecked = ((IGPBoolean)asZlasValue).Value;

            IGPParameter calcStatsParam = (IGPParameter)paramvalues.get_Element(10);

            // For example, with the defaults (rearrange true, zLAS false) the statistics option is
            // disabled; only with both off can the user change it.
            if (rearrangeChecked || asZlasChecked)
            {
                ((IGPParameterEdit)calcStatsParam).Enabled = false;
            }
            else
            {
                ((IGPParameterEdit)calcStatsParam).Enabled = true;
            }
        }

        /// <summary>
        /// Checks only when the input parameter has changed: each file of the dataset is examined
        /// and an error is set at the first one marked missing. Any exception raised while opening
        /// or reading the dataset is caught and discarded, so the messages from the default
        /// validation are then left unchanged.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            try
            {
                IGPParameter lasd = (IGPParameter)paramvalues.get_Element(0);
                if (lasd.Altered)
                {
                    ILasDataset lasdFeature = null;
                    IGPValue gpLasDValue = m_GPUtilities.UnpackGPValue(lasd);
                    if (gpLasDValue is DELasDataset)
                    {
                        string lasdPath = ((IDataElement)gpLasDValue).CatalogPath;
                        // Here a dataset element is opened from its catalog path through a new
                        // LasDatasetClass, whereas UpdateParameters and Execute use OpenDataset.
                        lasdFeature = new LasDatasetClass();
                        lasdFeature.Init(lasdPath);
                    }
                    else
                    {
                        ILasDatasetLayer lasDLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gpLasDValue);
                        lasdFeature = lasDLayer.Dataset;
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(lasDLayer);
                    }

                    // For example, with five files where the third is missing, files 0 to 2 are
                    // checked, error 152 is set on message 0, and the method returns without
                    // looking at the rest.
                    int fileCount = lasdFeature.FileCount;
                    for (int i = 0; i < fileCount; i++)
                    {
                        ILasFile pLasFile = lasdFeature.get_File(i);
                        if (pLasFile.IsFileMissing)
                        {
                            ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "Input LAS Dataset is invalid. At least one LAS file is missing.", 0, Messages);
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }


        }

        /// <summary>
        /// Reads all eleven user parameters by position, resolves the input files and extent,
        /// configures the converter and runs it. Any exception is reported as an error message and
        /// a new exception is then thrown to end the tool, while the finally block releases the COM
        /// objects in both cases.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel trackCancel, IGPEnvironmentManager envMgr, IGPMessages message)
        {
            IGPParameter pLasd = (IGPParameter)paramvalues.get_Element(0);
            IGPValue gplasd = m_GPUtilities.UnpackGPValue(pLasd);

            IGPParameter outFolderParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue gpOutFolderParam = m_GPUtilities.UnpackGPValue(outFolderParam);

            IGPParameter outputFileVersion = (IGPParameter)paramvalues.get_Element(2);
            IGPValue gpFileVersion = m_GPUtilities.UnpackGPValue(outputFileVersion);

            IGPParameter outputPointFormat = (IGPParameter)paramvalues.get_Element(3);
            IGPValue gpPointFormat = m_GPUtilities.UnpackGPValue(outputPointFormat);

            IGPParameter coordinateSystem = (IGPParameter)paramvalues.get_Element(4);
            IGPValue pISPRefValue = m_GPUtilities.UnpackGPValue(coordinateSystem);

            IGPParameter withheld_code = (IGPParameter)paramvalues.get_Element(5);
            IGPValue withheldCode = m_GPUtilities.UnpackGPValue(withheld_code);

            IGPParameter drop_vlrs = (IGPParameter)paramvalues.get_Element(6);
            IGPValue drop_vlrsValue = m_GPUtilities.UnpackGPValue(drop_vlrs);

            IGPParameter drop_extra_bytes = (IGPParameter)paramvalues.get_Element(7);
            IGPValue gpDropEBytes = m_GPUtilities.UnpackGPValue(drop_extra_bytes);

            IGPParameter as_rearrange = (IGPParameter)paramvalues.get_Element(8);
            IGPValue gpRearrange = m_GPUtilities.UnpackGPValue(as_rearrange);

            IGPParameter as_as_zlas = (IGPParameter)paramvalues.get_Element(9);
            IGPValue gpasZlas = m_GPUtilities.UnpackGPValue(as_as_zlas);

            IGPParameter as_calc_stats = (IGPParameter)paramvalues.get_Element(10);
            IGPValue gpCalcStats = m_GPUtilities.UnpackGPValue(as_calc_stats);

            // These initial values match the parameter defaults, but every one is replaced inside
            // the try block before the converter is configured.
            int newfileVersion = 4;
            int newPointRecFormat = 6;

            int codeForWithheldPoints = 7;
            string outFolder;
            bool dropVlrs = false;
            bool dropExtraBytes = false;
            bool rearrange = true;
            bool asZlas = false;
            bool calculateStats = true;

            ILasDataset pLasDataset = null;
            // Holds the positions, within the dataset, of the files to convert; it is released and
            // set to null when no extent applies.
            ILongArray pInputFilesIndex = new LongArrayClass();
            ILasConvert pLasOrganizer = new LasOrganizerClass();
            ISpatialReference pOutSpatialRef = null;
            IGPEnvironment pGpEnvIP = null;

            IGPExtent pGPExtent = null;
            IEnvelope pGpEnv = null;
            IGeometry pRectGeom = null;
            esriGPExtentEnum extentType;
            IGPValue extentValue = null;
            IProgressor pProgressor = null;
            bool bExceptionMarshaled = false;

            try
            {
                // Open input LAS dataset.
                if (gplasd is DELasDataset)
                {
                    pLasDataset = (ILasDataset)m_GPUtilities.OpenDataset(gplasd);
                }
                else
                {
                    ILasDatasetLayer lasDLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gplasd);
                    pLasDataset = lasDLayer.Dataset;
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(lasDLayer);
                }

                // The folder text becomes the output location passed to Convert.
                outFolder = gpOutFolderParam.GetAsText();

                // The domain code is parsed as a number, for example "4" becomes 4, and it is
                // later passed with the leading 1 to SetTargetVersionAndFormat, so the 1.4 choice
                // is given as 1 and 4.
                newfileVersion = System.Convert.ToInt32(gpFileVersion.GetAsText());

                newPointRecFormat = System.Convert.ToInt32(gpPointFormat.GetAsText());

                // An empty coordinate system text means none was given or filled in, so the input
                // dataset's spatial reference is used instead.
                if (!string.IsNullOrEmpty(pISPRefValue.GetAsText()))
                {
                    pOutSpatialRef = ((IGPCoordinateSystem)pISPRefValue).SpatialReference;
                }
                else
                {
                    pOutSpatialRef = pLasDataset.SpatialReference;
                }

                // Validation keeps this value within 1 to 31.
                codeForWithheldPoints = ((IGPLong)withheldCode).Value;

                dropVlrs = ((IGPBoolean)drop_vlrsValue).Value;

                dropExtraBytes = ((IGPBoolean)gpDropEBytes).Value;

                rearrange = ((IGPBoolean)gpRearrange).Value;

                asZlas = ((IGPBoolean)gpasZlas).Value;

                calculateStats = ((IGPBoolean)gpCalcStats).Value;

                // Get extent environment setting.
                pGpEnvIP = envMgr.FindEnvironment("extent");
                extentValue = pGpEnvIP.Value;
                if (extentValue is IGPExtent)
                {
                    pGPExtent = (IGPExtent)extentValue;
                    pGpEnv = pGPExtent.GetExtent(out extentType);

                    // Only an explicit envelope with non-empty text produces a rectangle; any
                    // other extent type leaves pRectGeom null, and then all files are converted.
                    if (extentType == esriGPExtentEnum.esriGPExtentEnv && !((IGPValue)pGPExtent).GetAsText().Equals(""))
                    {
                        EnvelopeClass tempEnv = new EnvelopeClass();
                        tempEnv.XMin = pGpEnv.XMin;
                        tempEnv.XMax = pGpEnv.XMax;
                        tempEnv.YMin = pGpEnv.YMin;
                        tempEnv.YMax = pGpEnv.YMax;
                        pRectGeom = tempEnv;
                    }
                }
                else if (extentValue is GPEnvelope)
                {
                    IEnvelope extent = null;
                    esriGPExtentEnum gpExtentType;
                    // A null extent from GetExtent also leaves pRectGeom null.
                    extent = ((IGPUtilities2)m_GPUtilities).GetExtent(extentValue, out gpExtentType);
                    if (extent != null)
                    {
                        EnvelopeClass tempEnv = new EnvelopeClass();
                        tempEnv.XMin = extent.XMin;
                        tempEnv.XMax = extent.XMax;
                        tempEnv.YMin = extent.YMin;
                        tempEnv.YMax = extent.YMax;
                        pRectGeom = tempEnv;
                    }
                }

                int inputFileCounts = 0;
                // With no rectangle every file counts, and the index list is released and set to
                // null, so Convert receives null in place of a list of positions.
                if (pRectGeom == null)
                {
                    inputFileCounts = pLasDataset.FileCount;
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pInputFilesIndex);
                    pInputFilesIndex = null;
                }
                else
                {
                    // For example, with four files where only files 1 and 3 overlap or touch the
                    // rectangle, the list becomes [1, 3] and the count is 2.
                    for (int i = 0; i < pLasDataset.FileCount; i++)
                    {
                        ILasFile pLasFile = pLasDataset.get_File(i);
                        IEnvelope pEnv = pLasFile.Extent;
                        IRelationalOperator pRelationalOperator =
                          pEnv as IRelationalOperator;

                        // Disjoint is false when the file's extent overlaps or shares a boundary
                        // with the rectangle, so files that only touch the rectangle are included
                        // too.
                        if (pRelationalOperator.Disjoint(pRectGeom) == false)
                        {
                            pInputFilesIndex.Add(i);
                            inputFileCounts++;
                        }
                        // Each file and its envelope are released inside the loop, so references
                        // do not pile up across many files.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnv);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasFile);
                    }
                }
                // The progressor is shown here, and the same trackCancel is handed to the
                // converter before Convert runs.
                pProgressor = trackCancel.Progressor;
                pProgressor.Show();
                // The geoprocessing overwrite setting is passed to the converter below.
                bool OverwriteOutput = ((IGeoProcessorSettings)envMgr).OverwriteOutput;

                // Get output file path
                string tempFolderPath = "";
                // From here on pGpEnvIP refers to the scratch workspace environment rather than
                // the extent one, and that is the object the finally block releases.
                pGpEnvIP = envMgr.FindEnvironment("scratchWorkspace");
                IDataElement workspace = (IDataElement)pGpEnvIP.Value;
                string scratchWorkspacePath = workspace.CatalogPath;
                // An empty scratch workspace path leaves tempFolderPath empty, and SetTempFilePath
                // is then skipped. For a workspace that is not a folder, such as a geodatabase,
                // its parent directory is used.
                if (scratchWorkspacePath != "")
                {
                    if (workspace.Type == "DEFolder")
                        tempFolderPath = scratchWorkspacePath;
                    else
                        tempFolderPath = System.IO.Directory.GetParent(scratchWorkspacePath).ToString();
                }


                // Setup LasOrganizer parameters.
                pLasOrganizer.SetTargetVersionAndFormat(
                  1, newfileVersion, newPointRecFormat);
                // Every option is set on the converter before Convert is called, because Convert
                // reads its settings from the object at that point.
                pLasOrganizer.CodeForWithheldPoints = codeForWithheldPoints;
                pLasOrganizer.DropVLRs = dropVlrs;
                pLasOrganizer.DropExtraBytes = dropExtraBytes;
                pLasOrganizer.Rearrange = rearrange;
                pLasOrganizer.AsZlas = asZlas;
                pLasOrganizer.ComputeStatistics = calculateStats;
                pLasOrganizer.OverwriteOutput = OverwriteOutput;
                // When no scratch workspace is set, the converter keeps whatever temporary path it
                // already has.
                if (tempFolderPath != "")
                    pLasOrganizer.SetTempFilePath(tempFolderPath);
                // Convert takes the dataset, the file positions or null, the chosen spatial
                // reference and the target folder string.
                pLasOrganizer.TrackCancel = trackCancel;
                // Call LasOrganizer to do work.
                pLasOrganizer.Convert(pLasDataset, pInputFilesIndex,
                  pOutSpatialRef, outFolder);
            }
            catch (Exception exc)
            {
                // The original message is added to the tool messages before a new exception with
                // no message ends the tool; the finally block still runs.
                if (!bExceptionMarshaled)
                {
                    // Pass the exception object to the tool dialog.
                    message.AddError(100, exc.Message);
                }
                // Throw the exception to terminate the tool.
                throw new System.Exception();
            }
            finally
            {
                // Release any unmanaged references.
                if (pOutSpatialRef != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pOutSpatialRef);
                // Each reference is released only if it was assigned, so a failure early in the
                // try block leaves later ones null and skipped.
                if (pProgressor != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pProgressor);
                if (pGpEnvIP != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pGpEnvIP);
                if (pGPExtent != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pGPExtent);
                if (pGpEnv != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pGpEnv);
                if (pRectGeom != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pRectGeom);
                if (pLasDataset != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasDataset);
                if (pInputFilesIndex != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pInputFilesIndex);
                if (pLasOrganizer != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasOrganizer);
            }
        }

        /// <summary>
        /// Builds a path in outputFolder from the input file name with appendString inserted before
        /// the extension, adding a numbered suffix until the name is free. For example, "a.las"
        /// with "_v14" gives "a_v14.las"; if that exists it tries "a_v14 (2).las", then "a_v14
        /// (3).las", and so on.
        /// </summary>
        public static string getOutFileName(string inLasFileName, string appendString, string outputFolder)
        {
            int suffixNumber = 2;
            string filename;
            string inFilenameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(inLasFileName);
            string inLasFileExt = System.IO.Path.GetExtension(inLasFileName);
            filename = System.IO.Path.Combine(outputFolder,
              inFilenameWithoutExt + appendString + inLasFileExt);
            // Numbering starts at 2, so an unnumbered name is always tried first, and the first
            // numbered candidate is "(2)".
            if (System.IO.File.Exists(filename))
            {
                while (true)
                {
                    filename = System.IO.Path.Combine(outputFolder,
                      inFilenameWithoutExt + appendString + " (" + suffixNumber + ")"
                      + inLasFileExt);
                    if (System.IO.File.Exists(filename))
                    {
                        suffixNumber++;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return filename;
        }


        /// <summary>
        /// The tool's name object comes from the package's function factory, looked up by
        /// m_ToolName.
        /// </summary>
        public IName FullName
        {
            get
            {
                // Add custom code if needed
                // For example, change the category name which is used for grouping this tool in the GeoProcessing dialog
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)functionFactory.GetFunctionName(m_ToolName);
            }
        }

        /// <summary>
        /// Returning null leaves the default rendering for every parameter.
        /// </summary>
        public object GetRenderer(IGPParameter pParam)
        {
            // Add custom code if needed
            return null;
        }

        /// <summary>
        /// Zero means no help context ID is given.
        /// </summary>
        public int HelpContext
        {
            get
            {
                // Add custom code if needed such as to return the context ID for the tool for use with tool help
                return 0;
            }
        }

        public string HelpFile
        {
            get
            {
                // Add custom code if needed such as to return a help path for use with tool help
                return "";
            }
        }

        /// <summary>
        /// Tries the product levels in a fixed order: Advanced, Standard, Basic, Engine,
        /// EngineGeoDB, then ArcServer. The first one with the 3D Analyst extension available is
        /// initialized and the extension is checked out, and true is returned. If none has it
        /// available, nothing is initialized and the method returns false.
        /// </summary>
        public bool IsLicensed()
        {
            bool isLic = false;
            esriLicenseStatus aaStat = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize pInit = new AoInitializeClass();

            // IsExtensionCodeAvailable is compared with esriLicenseAvailable, so any other status
            // moves the check on to the next product level.
            if (pInit.IsExtensionCodeAvailable(
              esriLicenseProductCode.esriLicenseProductCodeAdvanced,
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == aaStat)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                pInit.CheckOutExtension(
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (pInit.IsExtensionCodeAvailable(
              esriLicenseProductCode.esriLicenseProductCodeStandard,
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == aaStat)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);

                pInit.CheckOutExtension(
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (pInit.IsExtensionCodeAvailable(
              esriLicenseProductCode.esriLicenseProductCodeBasic,
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == aaStat)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                pInit.CheckOutExtension(
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (pInit.IsExtensionCodeAvailable(
              esriLicenseProductCode.esriLicenseProductCodeEngine,
             esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == aaStat)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                pInit.CheckOutExtension(
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (pInit.IsExtensionCodeAvailable(
              esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB,
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == aaStat)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                pInit.CheckOutExtension(
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (pInit.IsExtensionCodeAvailable(
              esriLicenseProductCode.esriLicenseProductCodeArcServer,
              esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == aaStat)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                pInit.CheckOutExtension(
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            return isLic;
        }

        /// <summary>
        /// The path is resolved next to the assembly that contains this class, so the XML file has
        /// to be deployed beside that DLL.
        /// </summary>
        public string MetadataFile
        {
            get
            {
                // Explicitly set location for metadata xml file
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        public UID DialogCLSID
        {
            get
            {
                // Add custom code if needed
                // Return a valid UID object to override the default tool dialog; otherwise, return null 
                // Null returns the default tool dialog
                return null;
            }
        }
        #endregion
    }
}
