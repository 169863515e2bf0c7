/*
 * Exposes a geoprocessing tool that writes every LAS file of a LAS dataset, or only those
 * overlapping the extent environment, to new paths under a target folder, optionally calculating
 * statistics on each new file. ParameterInfo defines four parameters in a fixed order, and
 * Validate, UpdateMessages and Execute all read them back by that position. Validate caches the
 * definitions, runs the framework's internal validation and then adds checks for missing files,
 * zLAS files and an already existing target folder. Execute builds every destination path before
 * creating any output and then processes the files one by one while advancing the progressor.
 * IsLicensed checks out the 3D Analyst extension under the first product level that offers it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.ADF;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Implements IGPFunction2 so the geoprocessing framework can describe, validate, license-check
    /// and run the tool through this class.
    /// </summary>
    public class RearrangeFunction : IGPFunction2
    {
        #region Private Members
        /// <summary>
        /// Parameter definitions cached by Validate; stays null until Validate is first called.
        /// </summary>
        IArray m_Parameters;
        /// <summary>
        /// Created once in the constructor and shared by all methods to unpack values, decode
        /// layers and run internal validation; it is also cast to IGPMessageManager to set message
        /// text.
        /// </summary>
        IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name and also passed to the function factory in FullName, so both lookups
        /// use this one string.
        /// </summary>
        private string m_ToolName = "RearrangeLASPoints";
        /// <summary>
        /// File name only; MetadataFile joins it to the folder of the executing assembly.
        /// </summary>
        private string m_metadatafile = "Rearrange.xml";
        #endregion

        public RearrangeFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }
        #region IGPFunction Members

        public string Name
        {
            get { return m_ToolName; }
        }

        public string DisplayName
        {
            get { return "Rearrange LAS Points"; }
        }

        /// <summary>
        /// Builds a new array on every call. The order of the four Add calls fixes the indexes 0 to
        /// 3 that UpdateMessages and Execute use with get_Element.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                ///////////////////////////////////
                //Define input parameter: LASDataset

                IArray parameters = new ArrayClass();

                // Index 0: the required LAS dataset, given either as a dataset path or as a layer.
                IGPParameterEdit3 lasDatasetParam = new GPParameterClass();
                lasDatasetParam.DataType = new GPLasDatasetLayerType();
                lasDatasetParam.Value = new GPLasDatasetLayer();
                lasDatasetParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                lasDatasetParam.DisplayName = "Input LAS Dataset";
                lasDatasetParam.Name = "input_las_dataset";
                lasDatasetParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                parameters.Add(lasDatasetParam);

                /////////////////////////////////////
                //Define output parameter: Target Folder

                IGPParameterEdit3 targetFolderParam = new GPParameterClass();
                // Index 1: an output folder; UpdateMessages reports an error when the folder
                // already exists.
                targetFolderParam.DataType = new DEFolderType();
                targetFolderParam.Value = new DEFolder();
                targetFolderParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                targetFolderParam.DisplayName = "Target Folder";
                targetFolderParam.Name = "target_folder";
                targetFolderParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                parameters.Add(targetFolderParam);
                /////////////////////////////////////
                //Define input parameter: Input Filter String

                IGPParameterEdit3 appendStringParam = new GPParameterClass();
                // Index 2: text placed between each file's base name and its extension, so with
                // "_r" the file "tile7.las" is written as "tile7_r.las".
                appendStringParam.DataType = new GPStringTypeClass();
                appendStringParam.Value = new GPString();
                appendStringParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                appendStringParam.DisplayName = "Text to append to filename prefix";
                appendStringParam.Name = "append_string";
                appendStringParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                parameters.Add(appendStringParam);

                /////////////////////////////////////
                //Define input parameter: Input Boolean

                IGPParameterEdit3 calculateStatsParam = new GPParameterClass();
                // Index 3: defaults to true, so statistics are calculated unless the user clears
                // the box.
                calculateStatsParam.DataType = new GPBooleanTypeClass();
                IGPValue calculateStatsValue = new GPBooleanClass();
                ((IGPBoolean)calculateStatsValue).Value = true;
                calculateStatsParam.Value = calculateStatsValue;
                calculateStatsParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                calculateStatsParam.DisplayName = "Calculate statistics";
                calculateStatsParam.Name = "calculate_statistics";
                calculateStatsParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                parameters.Add(calculateStatsParam);

                return parameters;
            }
        }
        /// <summary>
        /// The definitions are loaded before InternalValidate, because it checks the values against
        /// them. The custom checks in UpdateMessages run last, so their messages are added to the
        /// result of the generic validation.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
            {
                m_Parameters = ParameterInfo;
            }
            if (updateValues == true)
            {
                UpdateParameters(paramvalues, envMgr);
            }
            IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            UpdateMessages(paramvalues, envMgr, validateMessages);
            return validateMessages;
        }

        /// <summary>
        /// Intentionally empty; Validate still calls it when updateValues is true, and no parameter
        /// values are changed.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
        }

        /// <summary>
        /// The whole body runs inside a catch that ignores every exception, so a dataset that
        /// cannot be opened leaves the messages from InternalValidate unchanged.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            try
            {
                // Index 0 and index 1 are the dataset and the target folder in the order set by
                // ParameterInfo.
                IGPParameter lasDatasetParam = paramvalues.get_Element(0) as IGPParameter;
                IGPParameter targetFolderParam = paramvalues.get_Element(1) as IGPParameter;

                if (lasDatasetParam.Altered)
                {
                    //Lets get the input for the parameter
                    IGPValue lasDatasetValue = m_GPUtilities.UnpackGPValue(lasDatasetParam);

                    ILasDataset lasDataset;
                    ILasFile lasFile;
                    // A DELasDataset is opened from its catalog path. Any other value is decoded
                    // as a layer and its dataset is used.
                    if (lasDatasetValue is DELasDataset) //Provided the value as a Folder Connection, etc.
                    {
                        string catalogPath = ((IDataElement)lasDatasetValue).CatalogPath;
                        lasDataset = new LasDatasetClass();
                        lasDataset.Init(catalogPath);
                    }
                    else //Provided the value as a Layer which references a LasDataset
                    {
                        // The layer is released right after its Dataset is read. The dataset
                        // reference stays in use and is released after the scan below.
                        ILasDatasetLayer pLasLayer = m_GPUtilities.DecodeLayer(lasDatasetValue) as ILasDatasetLayer;
                        lasDataset = pLasLayer.Dataset;

                        Marshal.ReleaseComObject(pLasLayer);
                    }

                    bool zLasFilesPresent = false;

                    // The scan stops at the first missing file, so zLAS files listed after it are
                    // not detected. For example, if file 0 is missing and file 3 is zLAS, only the
                    // error is reported.
                    for (int i = 0; i < lasDataset.FileCount; i++)
                    {
                        lasFile = lasDataset.get_File(i);
                        bool fileMissing = lasFile.IsFileMissing;

                        // get file extension
                        if (!zLasFilesPresent && string.Compare(Path.GetExtension(lasFile.Name), ".ZLAS",true) == 0)
                            zLasFilesPresent = true;

                        // The missing flag was read into a local before this release, so the test
                        // below does not touch the released object.
                        Marshal.ReleaseComObject(lasFile);
                        if (fileMissing == true)
                        {
                            ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError,
                                152, "Input LAS Dataset is invalid. At least one LAS file is missing.", 0, Messages);
                            break;
                        }
                    }

                    // Added as an informative message rather than an error, so validation does not
                    // block a run over zLAS files.
                    if (zLasFilesPresent == true)
                    {
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeInformative,
                              152, "One or more zLAS files are referenced. Rearrangement will fail if these are within the processing extent.", 0, Messages);
                    }
                    Marshal.ReleaseComObject(lasDataset);
                }

                // The check applies only to a value that has not yet been validated, so the
                // existing-folder error is raised when the user changes the path.
                if (targetFolderParam.Altered && targetFolderParam.HasBeenValidated == false)
                {
                    string targetPath = m_GPUtilities.UnpackGPValue(targetFolderParam).GetAsText();
                    if (Directory.Exists(targetPath))
                    {
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError,
                            1251, "Target Folder: " + targetPath + " already exists. Provide a new non-existent folder name.", 1, Messages);

                    }
                }
            }
            catch (Exception)
            {
            }

        }
        /// <summary>
        /// All four values are read by index before any work starts. Destination paths are computed
        /// first, then the target folder is created, and only then is each file processed. Any
        /// failure is turned into an error message plus a rethrown exception.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel trackcancel, IGPEnvironmentManager envMgr, IGPMessages message)
        {
            // Get input las dataset 
            IGPParameter lasDatasetParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue lasDatasetValue = m_GPUtilities.UnpackGPValue(lasDatasetParam);

            // Get target folder
            IGPParameter targetFolderParameter = paramvalues.get_Element(1) as IGPParameter;
            IGPValue targetFolderValue = m_GPUtilities.UnpackGPValue(targetFolderParameter);

            // Get append string parameter
            IGPParameter appendStringParam = paramvalues.get_Element(2) as IGPParameter;
            IGPValue appendStringValue = m_GPUtilities.UnpackGPValue(appendStringParam);

            // Get calculate statistics
            IGPParameter calcStatsParam = paramvalues.get_Element(3) as IGPParameter;
            IGPValue calcStatsValue = m_GPUtilities.UnpackGPValue(calcStatsParam);

            // folderPaths, lasNames, extensions, keyFolders and newPaths are parallel arrays
            // indexed by the file's position in the dataset.
            int count;
            int rearrangedFileCount = 0;
            int[] keyFolders;
            string target;
            string appendString;
            string[] folderPaths;
            string[] lasNames;
            string[] extensions;
            string[] newPaths;

            // Stays true unless an explicit extent is found; while it is true, every file is
            // processed.
            bool noExtent = true;

            bool calculateStatistics;

            ILasDataset lasDataset = null;
            ILasDataset2 lasDataset2;
            ILasFile lasFile;
            IEnvelope lasFileExtent;

            IGPEnvironment envGP = null;
            IGPExtent gpExt = null;
            IEnvelope gpEnv = null;
            IEnvelope env = null;
            esriGPExtentEnum extEnum;
            IGPValue extValue = null;
            IProgressor pProgressor = null;

            List<string> subDirNames = new List<string>();
            List<string> subDirCreated = new List<string>();
            // Holds the distinct parent folders of the source files. A count of one gives a flat
            // output layout; a higher count gives one subfolder per source folder.
            HashSet<string> setFolders = new HashSet<string>();
            // Set when the target folder cannot be created, so the outer catch does not add a
            // second error.
            bool badTargetPath = false;
            try
            {
                //Get the LasDataset either by providing a Catalog Path or by decoding the provided GPLayer
                if (lasDatasetValue is DELasDataset) //Provided the value as a Folder Connection, etc.
                {
                    string catalogPath = ((IDataElement)lasDatasetValue).CatalogPath;
                    lasDataset = new LasDatasetClass();
                    lasDataset.Init(catalogPath);
                }
                else //Provided the value as a Layer which references a LasDataset
                {
                    ILasDatasetLayer pLasLayer = m_GPUtilities.DecodeLayer(lasDatasetValue) as ILasDatasetLayer;
                    lasDataset = pLasLayer.Dataset;

                    Marshal.ReleaseComObject(pLasLayer);
                }

                // The ILasDataset2 view provides the FileCount, get_File and Rearrange calls used
                // from here on.
                lasDataset2 = (ILasDataset2)lasDataset;

                target = targetFolderValue.GetAsText();
                appendString = appendStringValue.GetAsText();
                calculateStatistics = ((IGPBoolean)calcStatsValue).Value;

                // The extent environment can hold an IGPExtent or a GPEnvelope; any other value
                // leaves noExtent true.
                envGP = envMgr.FindEnvironment("extent");
                extValue = envGP.Value;

                if (extValue is IGPExtent)
                {
                    //was set
                    gpExt = (IGPExtent)extValue;
                    gpEnv = gpExt.GetExtent(out extEnum);

                    // Only an extent of the explicit-value kind with non-empty text is used. Other
                    // kinds of extent setting leave all files selected.
                    if (extEnum == esriGPExtentEnum.esriGPExtentValue && !((IGPValue)gpExt).GetAsText().Equals(""))
                    {
                        // Only the X and Y bounds are copied into a new envelope, which is later
                        // tested against each file's extent.
                        env = new EnvelopeClass();
                        env.XMin = gpEnv.XMin;
                        env.XMax = gpEnv.XMax;
                        env.YMin = gpEnv.YMin;
                        env.YMax = gpEnv.YMax;

                        noExtent = false;
                    }
                }
                else if (extValue is GPEnvelope)
                {
                    IEnvelope gpEnvelope;
                    esriGPExtentEnum extType;
                    // A null envelope from GetExtent leaves noExtent true, so all files are
                    // processed.
                    gpEnvelope = ((IGPUtilities2)m_GPUtilities).GetExtent(extValue, out extType);
                    if (gpEnvelope != null)
                    {
                        env = new EnvelopeClass();
                        env.XMin = gpEnvelope.XMin;
                        env.XMax = gpEnvelope.XMax;
                        env.YMin = gpEnvelope.YMin;
                        env.YMax = gpEnvelope.YMax;

                        noExtent = false;
                    }
                }

                //Lets scan the existing folders
                count = lasDataset2.FileCount;
                folderPaths = new string[count];
                lasNames = new string[count];
                extensions = new string[count];
                keyFolders = new int[count];
                newPaths = new string[count];

                for (int i = 0; i < count; i++)
                {
                    lasFile = lasDataset2.get_File(i);

                    // The full path of the file's parent directory is both stored per file and
                    // added to the set of distinct folders.
                    string folderPath = Directory.GetParent(lasFile.Name).FullName;
                    setFolders.Add(folderPath);

                    folderPaths[i] = folderPath;
                    lasNames[i] = Path.GetFileNameWithoutExtension(lasFile.Name);
                    extensions[i] = Path.GetExtension(lasFile.Name);

                    Marshal.ReleaseComObject(lasFile);
                }


                // Each source folder gets a subfolder in the target named after its last path
                // component. If sources C:\a\tiles and C:\b\tiles both map to "tiles", the first
                // creates target\tiles and the second, finding it present, creates target\tiles
                // (2).
                if (setFolders.Count > 1)
                {
                    // The k-th entry of subDirNames, and later of subDirCreated, belongs to the
                    // k-th folder in the set's enumeration order.
                    for (int i = 0; i < setFolders.Count; i++)
                    {
                        subDirNames.Add(Path.GetFileName(setFolders.ElementAt(i)));
                    }

                    for (int i = 0; i < subDirNames.Count; i++)
                    {
                        int index = 2;
                        string temp = subDirNames.ElementAt(i);
                        // Starts the suffix at 2 and raises it until the name is free, so an
                        // existing "tiles" and "tiles (2)" lead to "tiles (3)".
                        if (Directory.Exists(Path.Combine(target, temp)) == true)
                        {
                            while (true)
                            {
                                temp = subDirNames.ElementAt(i) + " (" + index + ")";
                                if (Directory.Exists(Path.Combine(target, temp)) == false)
                                    break;
                                index++;
                            }
                        }
                        // Directory.CreateDirectory also creates the target folder itself if it is
                        // missing, so these subfolders can be made before the explicit target
                        // creation below.
                        Directory.CreateDirectory(Path.Combine(target, temp));
                        subDirCreated.Add(temp);
                    }

                    // ToList enumerates the unchanged set in the same order as ElementAt above, so
                    // IndexOf gives each file the position of its subfolder in subDirCreated.
                    List<string> newList = setFolders.ToList();
                    for (int i = 0; i < count; i++)
                    {
                        keyFolders[i] = newList.IndexOf(folderPaths[i]);
                    }
                }

                // Builds target\tile7_r.las in the flat case, or target\tiles (2)\tile7_r.las when
                // the file's folder was given the suffixed subfolder.
                for (int i = 0; i < count; i++)
                {
                    string newName;
                    if (setFolders.Count == 1)
                    {
                        newName = Path.Combine(target, lasNames[i] + appendString + extensions[i]);
                    }
                    else
                    {
                        newName = Path.Combine(Path.Combine(target, subDirCreated[keyFolders[i]]), lasNames[i] + appendString + extensions[i]);
                    }
                    newPaths[i] = newName;
                }

                //Attempt to create target folder, only top level folder is created.

                try
                {
                    // When creation fails, the error is recorded and a bare exception is thrown.
                    // The flag makes the outer catch skip its own message.
                    Directory.CreateDirectory(target);
                }
                catch (Exception)
                {
                    badTargetPath = true;
                    message.AddError(100, "The target folder location may be invalid. Provide a valid target folder.");
                    throw new Exception();
                }

                //Setup progressor for tool dialog.
                pProgressor = trackcancel.Progressor;

                // The range equals the file count, and the position is set after every file,
                // including files skipped by the extent test, so the bar ends full.
                IStepProgressor stepProgressor = (IStepProgressor)pProgressor;
                stepProgressor.StepValue = 1;
                stepProgressor.MaxRange = count;
                pProgressor.Show();

                // A scratch dataset that holds one new file at a time. Because the file is removed
                // after its statistics are calculated, index 0 always refers to the file just
                // added.
                ILasDatasetEdit lasDatasetTemp = new LasDatasetClass();
                for (int i = 0; i < count; i++)
                {
                    lasFile = lasDataset2.get_File(i);
                    lasFileExtent = lasFile.Extent;

                    // Disjoint is false when the extents overlap or touch. Only files lying wholly
                    // outside the envelope are skipped.
                    if (noExtent == true || ((IRelationalOperator)lasFileExtent).Disjoint((IGeometry)env) == false)
                    {
                        // Writes dataset file i to the destination precomputed for that index.
                        lasDataset2.Rearrange(null, i, newPaths[i], false);
                        if (calculateStatistics)
                        {
                            lasDatasetTemp.AddFile(newPaths[i]);
                            lasDatasetTemp.CalculateFileStatistics(null, 0);

                            lasDatasetTemp.RemoveFile(0);
                        }
                        // Counts the files actually written.
                        ++rearrangedFileCount;
                    }

                    // The file and its extent are released every iteration, whether or not the
                    // file was processed.
                    Marshal.ReleaseComObject(lasFileExtent);
                    Marshal.ReleaseComObject(lasFile);

                    stepProgressor.Position = i + 1;
                }
                Marshal.ReleaseComObject(lasDatasetTemp);
            }
            catch (Exception e)
            {
                // The error text reaches the user only through this message. The rethrown
                // exception carries no message and only signals failure to the framework.
                if (badTargetPath != true)
                    message.AddError(100, e.Message);

                throw new Exception();
            }
            finally
            {
                // Releases the COM objects acquired before or during the try, whichever step the
                // run reached.
                if (lasDataset != null)
                    Marshal.ReleaseComObject(lasDataset);

                if (envGP != null)
                    Marshal.ReleaseComObject(envGP);

                if (extValue != null)
                    Marshal.ReleaseComObject(extValue);

                if (pProgressor != null)
                    Marshal.ReleaseComObject(pProgressor);
            }
        }

        /// <summary>
        /// Creates the tool's function factory and asks it for the function name registered under
        /// m_ToolName.
        /// </summary>
        public IName FullName
        {
            get
            {
                DDDAnalystSampleToolsFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)((IGPFunctionFactory)functionFactory).GetFunctionName(m_ToolName);
            }
        }

        /// <summary>
        /// No custom renderer is supplied for any parameter.
        /// </summary>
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
            get { return ""; }
        }

        /// <summary>
        /// Tries the product levels in this order: Advanced, Standard, Basic, Engine, EngineGeoDB,
        /// ArcServer. The first level where 3D Analyst is available is initialized and the
        /// extension is checked out. The results of Initialize and CheckOutExtension are not
        /// examined, so true reflects availability only. If no level has the extension, the method
        /// returns false.
        /// </summary>
        public bool IsLicensed()
        {
            bool licenseEnabled = false;
            esriLicenseStatus avLic3DA = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInit = new AoInitializeClass();

            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == avLic3DA)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                licenseEnabled = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == avLic3DA)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                licenseEnabled = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == avLic3DA)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                licenseEnabled = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == avLic3DA)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                licenseEnabled = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == avLic3DA)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                licenseEnabled = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == avLic3DA)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                licenseEnabled = true;
            }

            return licenseEnabled;
        }

        public string MetadataFile
        {
            get
            {
                // The metadata file is looked up beside the executing assembly, wherever it is
                // installed.
                string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Path.Combine(folder, m_metadatafile);
            }
        }

        public UID DialogCLSID
        {
            get { return null; }
        }

        #endregion
    }
}
