/*
 * Builds a new LAS dataset file that references only those files of an input LAS dataset whose
 * extents overlap a chosen extent. ParameterInfo declares three parameters in a fixed order: the
 * input dataset or layer, the output dataset and the extent. Validate, UpdateParameters and
 * Execute all read them by those positions 0, 1 and 2. Validate caches the parameter definitions
 * on its first call, can add a ".lasd" extension to the output path, then runs the framework's
 * internal validation. Execute resolves the input dataset, picks the test extent, walks the files
 * while stepping a progressor, saves the result with relative paths and releases the COM objects
 * it holds in its finally block.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
namespace DDDAnalystSampleTools
{
    /// <summary>
    /// For details about developing geoprocessing functions, see Geoprocessing sample functions on the ArcGIS resource center at 
    /// http://resources.arcgis.com/content/geoprocessing/10.0/sample-geoprocessor-functions-references.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1c89f914-fdf2-48e8-b665-28bf949fc295"), ComVisible(true)]
    public class ReferenceLASSubsetFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter definitions, filled from ParameterInfo on the first Validate call and passed
        /// to InternalValidate on that call and every later one.
        /// </summary>
        private IArray m_Parameters;
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name and passed to the function factory in FullName, so it must match the
        /// name the factory looks up.
        /// </summary>
        private string m_ToolName = "ReferenceLASSubset";
        /// <summary>
        /// Only the file name is stored; MetadataFile joins it to the assembly's directory.
        /// </summary>
        private string m_metadatafile = "ReferenceLASSubset.xml";

        public ReferenceLASSubsetFunction()
        {
            // One utilities object per tool instance, used to unpack and pack values, validate,
            // open datasets, decode layers and read envelopes.
            m_GPUtilities = new GPUtilitiesClass();
        }
        
        /// <summary>
        /// Tool name.
        /// </summary>
        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// Tool display name.
        /// </summary>
        public string DisplayName
        {
            get { return "Reference LAS Subset"; }
        }

        /// <summary>
        /// Defines parameters of this Tool.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                // Each get builds a new array. The order of the Add calls fixes the indexes 0, 1
                // and 2 that the other methods use, so reordering them would make those methods
                // read the wrong parameter.
                IArray parameters = new ArrayClass();
                IGPParameterEdit3 inputDataset = new GPParameterClass();
                inputDataset.DataType = new GPLasDatasetLayerTypeClass();
                // The declared type is a LAS dataset layer, but Execute also accepts a value that
                // is a LAS dataset element and opens it directly.
                inputDataset.Value = new GPLasDatasetLayerClass();
                inputDataset.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputDataset.DisplayName = "Input LAS Dataset";
                inputDataset.Name = "input_lasd";
                inputDataset.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inputDataset);
                
                IGPParameterEdit3 outputDataset = new GPParameterClass();
                // Execute takes the output file name and folder from this data element.
                outputDataset.DataType = new DELasDatasetTypeClass();
                outputDataset.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputDataset.DisplayName = "Output LAS Dataset";
                outputDataset.Name = "output_las_dataset";
                outputDataset.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(outputDataset);

                IGPParameterEdit3 inputExtent = new GPParameterClass();
                // Execute handles both an IGPExtent value and a GPEnvelope value for this
                // parameter.
                inputExtent.DataType = new GPExtentTypeClass();
                inputExtent.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputExtent.DisplayName = "Extent";
                inputExtent.Name = "extent";
                inputExtent.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inputExtent);

                return parameters;
            }
        }

        /// <summary>
        /// Validates parameters of this Tool.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="updateValues">Flag for outputing error or warning messages</param>
        /// <param name="envMgr">Geoprocessing enviroment manger</param>
        /// <returns></returns>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
            {
                // Only the first call builds the definitions; later calls reuse the cached array.
                m_Parameters = ParameterInfo;
            }
            // update the parameters if flag is set
            if (updateValues == true)
            {
                // This runs before InternalValidate, so the ".lasd" extension added here is
                // already in place when the values are validated.
                UpdateParameters(paramvalues, envMgr);
            }
            // internally check for errors. use the InternalValidate utility method.
            IGPMessages returnMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // Implement any additional validation and updates here.
            UpdateMessages(paramvalues, envMgr, returnMessages);

            // UpdateMessages adds nothing, so these are only the messages produced by
            // InternalValidate.
            return returnMessages;
        }

        /// <summary>
        /// Updates parameters of this Tool.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr">Geoprocessing enviroment manger</param>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // If the Output LAS dataset is set and doesn't have an extension, make it ".lasd"
            IGPParameter outputParameter = (IGPParameter)paramvalues.get_Element(1);
            // Element 1 is the output dataset, following the order set in ParameterInfo.
            IGPValue outputValue = m_GPUtilities.UnpackGPValue(outputParameter);
            string outputPath = outputValue.GetAsText();
            // A path with no extension gets one, for example "C:\data\subset" becomes
            // "C:\data\subset.lasd". A path that already has any extension, such as "subset.txt",
            // is left unchanged.
            if (Path.HasExtension(outputPath) == false)
            {
                outputPath = Path.ChangeExtension(outputPath, ".lasd");
                outputValue.SetAsText(outputPath);
                // The changed text is packed back into the parameter, so the edited path is what
                // later validation and Execute see.
                m_GPUtilities.PackGPValue(outputValue, outputParameter);
            }
        }

        /// <summary>
        /// Updates messages of Validate function.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr">Geoprocessing enviroment manger</param>
        /// <param name="Messages">Error or warning messages</param>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {

        }

        /// <summary>
        /// Executes the functionality of this Tool.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="trackCancel">Object implementing ITrackCancel to allow user to cancel</param>
        /// <param name="envMgr">Geoprocessing enviroment manger</param>
        /// <param name="message">Error or warning messages</param>
        public void Execute(IArray paramvalues, ITrackCancel trackCancel, IGPEnvironmentManager envMgr, IGPMessages message)
        {
            // Get the input parameter DataSource
            // Get the input DataSource over which we are iterating
            IGPParameter dsParam = paramvalues.get_Element(0) as IGPParameter;
            // Values are unpacked by position: 0 is the input, 1 is the output and 2 is the
            // extent.
            IGPValue dsValue = m_GPUtilities.UnpackGPValue(dsParam);

            IGPParameter outParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outValue = m_GPUtilities.UnpackGPValue(outParam);

            IGPParameter extParam = paramvalues.get_Element(2) as IGPParameter;
            IGPValue extValue = m_GPUtilities.UnpackGPValue(extParam);

            ILasDataset inlasDS = null;
            ILasDataset toolsLasDS = null;
            ILasDatasetEdit tlsLasDatasetEdit = null;
            IGPEnvironment snappingEnv = null;
            IGPExtent gpExtent = null;
            IEnvelope InEnvelope = null;
            IEnvelope UniqueEnv = null;
            IEnvelope ds_Extent = null;
            IGPValue gpv = null;
            ILasFile lasFile;
            IEnvelope envlope;
            IRelationalOperator ro;

            IProgressor progressor = null;
            esriGPExtentEnum UsedExtentEnvironment;
            string refFileName = "";
            string refFilePath = "";
            bool bExceptionCaught = false;

            try
            {
                // open the source
                if (dsValue is DELasDataset)
                {
                    // A dataset element is opened directly; any other value is decoded as a layer
                    // and its dataset is used.
                    inlasDS = m_GPUtilities.OpenDataset(dsValue) as ILasDataset;
                }
                else
                {
                    ILasDatasetLayer lasDSLayer = m_GPUtilities.DecodeLayer(dsValue) as ILasDatasetLayer;
                    inlasDS = lasDSLayer.Dataset;

                    // The layer is released as soon as its dataset has been taken; the dataset
                    // itself is released in finally.
                    Marshal.ReleaseComObject(lasDSLayer);
                }
                // Decode the extent
                gpv = extValue;

                if (gpv is IGPExtent)
                {
                    gpExtent = (IGPExtent)gpv;
                    // GetExtent also reports through UsedExtentEnvironment where the extent came
                    // from.
                    InEnvelope = gpExtent.GetExtent(out UsedExtentEnvironment);
                    // The subset is restricted only when the extent was given as an explicit value
                    // with non-empty text. Any other source leaves UniqueEnv null, and the
                    // dataset's full extent is used instead.
                    if ((UsedExtentEnvironment == esriGPExtentEnum.esriGPExtentValue) && (!(((IGPValue)gpExtent).GetAsText().Equals(""))))
                    {
                        // The four bounds are copied into a new envelope, so ds_Extent becomes its
                        // own object rather than InEnvelope, which finally releases separately.
                        UniqueEnv = new EnvelopeClass();
                        UniqueEnv.XMin = InEnvelope.XMin;
                        UniqueEnv.XMax = InEnvelope.XMax;
                        UniqueEnv.YMin = InEnvelope.YMin;
                        UniqueEnv.YMax = InEnvelope.YMax;
                        // The spatial reference is copied so the overlap test can project file
                        // extents into it.
                        UniqueEnv.SpatialReference = InEnvelope.SpatialReference;
                    }
                }
                else if (gpv is GPEnvelope)
                {
                    IEnvelope testEnv;
                    esriGPExtentEnum UsedExtentEnvironment2;

                    // A GPEnvelope value is read through IGPUtilities2. A null result leaves
                    // UniqueEnv null, which selects the full dataset extent below.
                    testEnv = ((IGPUtilities2)m_GPUtilities).GetExtent(gpv, out UsedExtentEnvironment2);
                    if (testEnv != null)
                    {
                        UniqueEnv = new EnvelopeClass();
                        UniqueEnv.XMin = testEnv.XMin;
                        UniqueEnv.XMax = testEnv.XMax;
                        UniqueEnv.YMin = testEnv.YMin;
                        UniqueEnv.YMax = testEnv.YMax;
                        // An envelope without a spatial reference is taken in the dataset's.
                        UniqueEnv.SpatialReference = testEnv.SpatialReference ?? inlasDS.SpatialReference;
                    }
                }

                // With no restricting extent, the test area is the input dataset's own extent.
                if (UniqueEnv == null)
                {
                    ds_Extent = inlasDS.Extent;
                }
                else
                {
                    ds_Extent = UniqueEnv;
                }
                IDataElement refLASDataset = outValue as IDataElement;
                // The same extension rule as UpdateParameters is applied here, so an output named
                // "subset" is saved as "subset.lasd".
                refFileName = refLASDataset.Name;
                if (Path.HasExtension(refFileName) == false)
                {
                    refFileName = Path.ChangeExtension(refFileName, ".lasd");
                }
                refFilePath = refLASDataset.GetPath();
                // Create a new ILasDataset to reference the input dataset
                toolsLasDS = new LasDatasetClass();
                tlsLasDatasetEdit = (ILasDatasetEdit)toolsLasDS;
                
                // Setup the progressor
                progressor = trackCancel.Progressor;
                ((IStepProgressor)progressor).StepValue = 1;
                ((IStepProgressor)progressor).MaxRange = inlasDS.FileCount;
                progressor.Show();
                // Every file's extent is tested against this one operator, built on the test
                // extent.
                ro = (IRelationalOperator)ds_Extent;
                for (int i = 0; i < inlasDS.FileCount; i++)
                {
                    lasFile = inlasDS.get_File(i);
                    envlope = lasFile.Extent;
                    // The file's extent is projected into the test extent's spatial reference so
                    // both are compared in the same coordinates. The SpatialReference copied onto
                    // UniqueEnv above is what makes this projection possible.
                    envlope.Project(ds_Extent.SpatialReference);
                    // Disjoint returning false covers both overlap and touching. A file whose
                    // extent only shares an edge with the test extent is still added.
                    if (ro.Disjoint(envlope) == false)
                    {
                        // Only the file name is recorded; the new dataset references the file and
                        // copies no points.
                        tlsLasDatasetEdit.AddFile(lasFile.Name);
                    }

                    // The extent and file objects are released on every pass so COM references do
                    // not build up over a large dataset.
                    Marshal.ReleaseComObject(envlope);
                    Marshal.ReleaseComObject(lasFile);
                    ((IStepProgressor)progressor).Step();

                    // When the user cancels, the loop stops but execution continues to SaveAs, so
                    // the dataset is still written with the files added so far.
                    if (!trackCancel.Continue()) 
                        break;
                }
                // This is set before SaveAs so the saved file stores its file references as
                // relative paths.
                tlsLasDatasetEdit.UsesRelativePath = true;
                // The output is written to the output element's folder under the name adjusted
                // above.
                toolsLasDS.SaveAs(Path.Combine(refFilePath, refFileName), false);
                

            }
            catch (Exception ex)
            {
                // Error 100 carries the original message. A new exception is then thrown so the
                // failure propagates to the caller, while the error text reaches the user through
                // this message.
                if (!bExceptionCaught)
                    message.AddError(100, ex.Message);
                throw new Exception();
            }
            finally
            {
                // Release the progressor, extents and input dataset
                if (progressor!=null)
                    Marshal.ReleaseComObject(progressor);
                if (snappingEnv!=null)
                    Marshal.ReleaseComObject(snappingEnv);
                if (gpExtent!=null)
                    Marshal.ReleaseComObject(gpExtent);
                if (InEnvelope!=null)
                    Marshal.ReleaseComObject(InEnvelope);
                // ds_Extent is either UniqueEnv or the object returned by inlasDS.Extent, so
                // releasing it here covers both cases.
                if (ds_Extent!=null)
                    Marshal.ReleaseComObject(ds_Extent);
                if (inlasDS!=null)
                    Marshal.ReleaseComObject(inlasDS);
            }
        }

        /// <summary>
        /// Gets the function name object of the Tool.
        /// </summary>
        public IName FullName
        {
            get
            {
                // A new factory is created on every get, and the name is looked up by m_ToolName.
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)functionFactory.GetFunctionName(m_ToolName);
            }
        }

        /// <summary>
        /// Gets the Renderer for the Tool. Returns null as not used.
        /// </summary>
        /// <param name="pParam"></param>
        /// <returns></returns>
        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }

        /// <summary>
        /// The help context. Returns zero as not used.
        /// </summary>
        public int HelpContext
        {
            get { return 0; }
        }

        /// <summary>
        /// The help file. Returns empty string as not used.
        /// </summary>
        public string HelpFile
        {
            get { return ""; }
        }

        /// <summary>
        /// Check Extensions license.
        /// </summary>
        /// <returns></returns>
        public bool IsLicensed()
        {
            // Product levels are tried in a fixed order: Advanced, Standard, Basic, Engine,
            // EngineGeoDB and ArcServer. The first one where 3D Analyst is available is
            // initialized, the extension is checked out for it and true is returned. If none
            // matches, nothing is initialized and the result is false.
            bool bOut = false;
            esriLicenseStatus m_licenseStatus = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize m_aoInitialize = new AoInitializeClass();
            // Each check compares the status with esriLicenseAvailable; any other status moves on
            // to the next product.
            if(m_aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced,esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst)== m_licenseStatus )
            {
                m_aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                m_aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bOut = true;
            }
            else if (m_aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == m_licenseStatus)
            {
                m_aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                m_aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bOut = true;
            }
            else if (m_aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == m_licenseStatus)
            {
                m_aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                m_aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bOut = true;
            }
            else if (m_aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == m_licenseStatus)
            {
                m_aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                m_aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bOut = true;
            }
            else if (m_aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == m_licenseStatus)
            {
                m_aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                m_aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bOut = true;
            }
            else if (m_aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == m_licenseStatus)
            {
                m_aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                m_aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bOut = true;
            }
            return bOut;
        }

        /// <summary>
        /// Gets the path to the tool metadata XML.
        /// </summary>
        public string MetadataFile
        {
            get
            {
                // The metadata file is expected beside the assembly. For example, an assembly at
                // "D:\tools\Tools.dll" resolves to "D:\tools\ReferenceLASSubset.xml".
                string pathname = Assembly.GetExecutingAssembly().Location;
                string path = System.IO.Path.GetDirectoryName(pathname);
                return System.IO.Path.Combine(path, m_metadatafile);
            }
        }

        /// <summary>
        /// Cutomized dialog object CLSID. Returns null as not used.
        /// </summary>
        public UID DialogCLSID
        {
            get { return null; }
        }
    }
}
