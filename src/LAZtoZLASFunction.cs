/*
 * Converts LAZ point-cloud files to zLAS as an ArcGIS geoprocessing tool by running two external
 * programs for each file. First a user-supplied laszip executable expands the LAZ into a temporary
 * .las in the output folder, then ezlas_32.exe from the assembly's folder converts that .las and
 * the temporary file is removed. Execute reads the eight input parameters in the order
 * ParameterInfo declares them, optionally writes one shared .prj, handles a single file and/or the
 * top-level .laz files of a folder, and appends each run's ezlaslog.txt to ezlas_batch.log.
 * Validate builds the parameter list once, lets UpdateParameters fill the laszip path, runs the
 * framework's validation, then adds this tool's own messages.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.DataSourcesFile;


namespace DDDAnalystSampleTools
{
    /// <summary>
    /// COM registration under the geoprocessing-functions category is what lets the function
    /// factory and the framework create this class by its GUID and ProgId.
    /// </summary>
    [ComVisible(true)]
    [Guid("271f2abd-983c-4386-9a32-3ea74c787f2a")]
    [ProgId("DDDAnalystSampleTools.LAZToZLASFunction")]
    [ComponentCategory(ComCategory.GPFunctions)]
    // The Function attribute is being deprecated.  To create a function, implement IGPFunction2.
    public class LAZToZLASFunction : IGPFunction2
    {
        #region Private Members

        /// <summary>
        /// Cached parameter definitions, built by Validate on its first call from ParameterInfo and
        /// reused for every later validation.
        /// </summary>
        private IArray m_Parameters = null;
        /// <summary>
        /// Shared helper used to unpack parameter values and, cast to IGPMessageManager, to attach
        /// validation messages.
        /// </summary>
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Used by both Name and FullName, so it must match the name the function factory registers
        /// for this tool.
        /// </summary>
        private string m_ToolName = "LAZToZLAS";
        /// <summary>
        /// Resolved next to the executing assembly by MetadataFile.
        /// </summary>
        private string m_metadatafile = "LAZToZLAS.xml";

        #endregion

        public LAZToZLASFunction()
        {
            // One utilities object per tool instance, used by Execute, Validate, UpdateMessages
            // and UpdateParameters.
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region IGPFunction2 Members

        public UID DialogCLSID
        {
            get 
            { 
                return null; 
            }
        }

        public string DisplayName
        {
            get { return "LAZ To zLAS"; }
        }

        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {

            // The indices 0 to 7 must match the order in which ParameterInfo adds the parameters;
            // the derived output at index 8 is never read here.
            IGPParameter inputFileParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue inputFileValue = m_GPUtilities.UnpackGPValue(inputFileParam);
            IGPParameter inputFolderParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue inputFolderValue = m_GPUtilities.UnpackGPValue(inputFolderParam);
            IGPParameter outputFolderParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue outputFolderValue = m_GPUtilities.UnpackGPValue(outputFolderParam);
            IGPParameter parameterRearrange = (IGPParameter)paramvalues.get_Element(3);
            IGPValue valueRearrange = m_GPUtilities.UnpackGPValue(parameterRearrange);
            IGPParameter parameterCpuPower = (IGPParameter)paramvalues.get_Element(4);
            IGPValue valueCpuPower = m_GPUtilities.UnpackGPValue(parameterCpuPower);
            IGPParameter parameter_coordinate_system = (IGPParameter)paramvalues.get_Element(5);
            IGPValue value_coordinate_system = m_GPUtilities.UnpackGPValue(parameter_coordinate_system);
            IGPParameter parameter_laszip_exe = (IGPParameter)paramvalues.get_Element(6);
            IGPValue value_laszip_exe = m_GPUtilities.UnpackGPValue(parameter_laszip_exe);
            IGPParameter parameter_deletelaz = (IGPParameter)paramvalues.get_Element(7);
            IGPValue value_deletelaz = m_GPUtilities.UnpackGPValue(parameter_deletelaz);

            // These defaults hold when the matching inputs are empty: no .prj, rearrange on, LAZ
            // files kept.
            ISpatialReference pSpatialReference = null;
            ISpatialReferenceFactory3 spatialReferenceFactory = null;
            string inFileName, inFolderName, outFolderName, cpuPower;
            string outFile = "";
            string laszipPath = "";
            bool bRearrange = true;
            bool bDeleteLaz = false;
            // Set only when both inputs are missing, so the catch block does not add a second,
            // empty error on top of the specific one.
            bool bNoFileOrFolder = false;

            try
            {
                inFileName = inputFileValue.GetAsText();
                inFolderName = inputFolderValue.GetAsText();
                if (String.IsNullOrEmpty(inFileName) && String.IsNullOrEmpty(inFolderName))
                {
                    bNoFileOrFolder = true;
                    Messages.AddError(100, "Neither input file or folder specified. Input must be defined.");
                    // The exception only jumps to the catch block, which rethrows so the framework
                    // treats the run as failed.
                    throw new System.Exception();
                }
                outFolderName = outputFolderValue.GetAsText();
                // The cast relies on index 3 being declared as a GPBoolean in ParameterInfo.
                bRearrange = ((IGPBoolean)valueRearrange).Value;
                // The text is the chosen coded value, for example /C=75, and is passed unchanged
                // as the last ezlas argument.
                cpuPower = valueCpuPower.GetAsText();
                // A temporary .prj is written only when a coordinate system was chosen; its path
                // in outFile then signals ProcessFile to attach it to each .las.
                if (!value_coordinate_system.IsEmpty())
                {
                    pSpatialReference = ((IGPSpatialReference)value_coordinate_system).SpatialReference;
                    spatialReferenceFactory = new SpatialReferenceEnvironmentClass();
                    int nIndex = 1;
                    // Picks the first unused name, for example when las1.prj and las2.prj already
                    // exist the loop stops at 3 and writes las3.prj, so existing files are never
                    // overwritten.
                    while (File.Exists(Path.Combine(outFolderName, "las" + nIndex.ToString() + ".prj")))
                        nIndex++;
                    outFile = Path.Combine(outFolderName, "las" + nIndex.ToString() + ".prj");
                    spatialReferenceFactory.ExportESRISpatialReferenceInfoToPRJFile(outFile, (ISpatialReferenceInfo)pSpatialReference);
                }
                // When the parameter is empty laszipPath stays empty; the parameter is marked
                // required, so validation normally prevents that.
                if (!value_laszip_exe.IsEmpty())
                    laszipPath = value_laszip_exe.GetAsText();
                bDeleteLaz = ((IGPBoolean)value_deletelaz).Value;

                string CallingPath, ezlasPath;

                // ezlas_32.exe must sit in the same folder as this assembly; UpdateMessages
                // reports an error when it is missing.
                CallingPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ezlas_32.exe");
                // laszip runs without a shell so it can be hidden and its standard output
                // redirected.
                ProcessStartInfo startLAZInfo = new ProcessStartInfo();
                startLAZInfo.CreateNoWindow = true;
                startLAZInfo.UseShellExecute = false;
                startLAZInfo.FileName = laszipPath;
                startLAZInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startLAZInfo.RedirectStandardOutput = true;
                // ezlas runs through the shell with a hidden window; both start-info objects are
                // reused for every file and only their Arguments change per call.
                ProcessStartInfo startzLASInfo = new ProcessStartInfo();
                startzLASInfo.CreateNoWindow = false;
                startzLASInfo.UseShellExecute = true;
                startzLASInfo.FileName = CallingPath;
                startzLASInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // A single file and a folder may both be given; the single file is processed
                // first.
                if (!String.IsNullOrEmpty(inFileName))
                    ProcessFile(inFileName, outFolderName, bRearrange, cpuPower, outFile, startLAZInfo, startzLASInfo, bDeleteLaz);
                if (!String.IsNullOrEmpty(inFolderName))
                {
                    // Before the folder loop, any ezlaslog.txt already in the output folder,
                    // including one left by the single-file step above, is appended to
                    // ezlas_batch.log and deleted, so each per-file log starts fresh.
                    if (File.Exists(Path.Combine(outFolderName, "ezlaslog.txt")))
                    {
                        byte[] logBytes = File.ReadAllBytes(Path.Combine(outFolderName, "ezlaslog.txt"));
                        using (FileStream batchLog = new FileStream(Path.Combine(outFolderName, "ezlas_batch.log"), FileMode.Append, FileAccess.Write))
                            batchLog.Write(logBytes, 0, logBytes.Length);
                        File.Delete(Path.Combine(outFolderName, "ezlaslog.txt"));
                    }
                    // Directory.GetFiles without a search option lists only the folder's top
                    // level, so subfolders are not visited.
                    string[] input_files_list = Directory.GetFiles(inFolderName);
                    foreach (string input_file in input_files_list)
                    {
                        // The extension test is case-insensitive and short-circuits, so
                        // ProcessFile runs only for .laz files; a false result from ProcessFile
                        // skips the log handling and reports nothing.
                        if ((string.Compare(Path.GetExtension(input_file), ".laz", true) == 0) && (ProcessFile(input_file, outFolderName, bRearrange, cpuPower, outFile, startLAZInfo, startzLASInfo, bDeleteLaz)))
                        {
                            // ezlas's log for this file is appended to the batch log; File.Delete
                            // does nothing when the file is absent.
                            if (File.Exists(Path.Combine(outFolderName, "ezlaslog.txt")))
                            {
                                byte[] logBytes = File.ReadAllBytes(Path.Combine(outFolderName, "ezlaslog.txt"));
                                using (FileStream batchLog = new FileStream(Path.Combine(outFolderName, "ezlas_batch.log"), FileMode.Append, FileAccess.Write))
                                    batchLog.Write(logBytes, 0, logBytes.Length);
                            }
                            File.Delete(Path.Combine(outFolderName, "ezlaslog.txt"));
                        }
                    }
                }
                // After all files are done, the shared temporary .prj written above is removed.
                if (outFile != "")
                    File.Delete(outFile);
            }
            catch (System.Exception ex)
            {
                // Every other failure, including IO and process-start errors, is reported with its
                // own message before the plain exception is rethrown to end the tool.
                if (!bNoFileOrFolder)
                    Messages.AddError(100, ex.Message);
                throw new System.Exception();
            }
        }
            
        /// <summary>
        /// Returns true only when laszip produced the .las; ezlas's exit code is not read, so true
        /// does not mean a zLAS was written. For example C:\My Data\a.laz with output folder C:\out
        /// gives laszip the arguments "C:\My Data\a.laz" -o C:\out\a.las.
        /// </summary>
        bool ProcessFile(string inFileName, string outFolderName, bool rearrange, string cpuPower, string inPrjName, ProcessStartInfo startLAZInfo, ProcessStartInfo startzLASInfo, bool deleteLAZ)
        {
            // The temporary .las takes the LAZ base name and is placed in the output folder, so
            // two inputs with the same base name reuse the same path one after the other.
            string LASName = Path.Combine(outFolderName, Path.GetFileNameWithoutExtension(inFileName)) + ".las";
            string inUsrFile;
            // Paths containing spaces are wrapped in double quotes because the arguments are
            // joined into one command-line string.
            if (inFileName.Contains(" "))
                inUsrFile = "\"" + inFileName + "\"";
            else
                inUsrFile = inFileName;
            string outUsrFile;
            if (LASName.Contains(" "))
                outUsrFile = "\"" + LASName + "\"";
            else
                outUsrFile = LASName;
            startLAZInfo.Arguments = inUsrFile + " -o " + outUsrFile;
            Process process0 = Process.Start(startLAZInfo);
            // Waiting is required because the existence check below and ezlas both need laszip's
            // finished output.
            process0.WaitForExit();
            process0.Close();
            if (File.Exists(LASName))
            {
                string strParam = " ";
                string PrjName = "";
                if (inPrjName != "")
                {
                    // The shared .prj is copied to the .las base name, for example C:\out\a.prj,
                    // and /P is added to the ezlas arguments; File.Copy without overwrite throws
                    // if that name already exists, which ends the run through Execute's catch.
                    PrjName = Path.ChangeExtension(LASName, "prj");
                    File.Copy(inPrjName, PrjName);
                    strParam = " /P ";
                }
                string rearrangeParams = " ";
                if (rearrange)
                    rearrangeParams = " /R ";
                string outUsrFolder;
                if (outFolderName.Contains(" "))
                    outUsrFolder = "\"" + outFolderName + "\"";
                else
                    outUsrFolder = outFolderName;
                // With a .prj, rearrange on and 75 percent the arguments become C:\out\a.las
                // C:\out /P  /R /C=75; with neither option they become C:\out\a.las C:\out
                // /C=100.
                startzLASInfo.Arguments = outUsrFile + " " + outUsrFolder + strParam + rearrangeParams + cpuPower;
                Process process1 = Process.Start(startzLASInfo);
                // ezlas must finish before its input .las and .prj are deleted below.
                process1.WaitForExit();
                process1.Close();
                File.Delete(LASName);
                if (inPrjName != "")
                    File.Delete(PrjName);
                // The source LAZ is deleted only after the laszip and ezlas steps have run for it,
                // and only when the user asked for deletion.
                if (deleteLAZ)
                    File.Delete(inFileName);
                return true;
            }
            else
                return false;
        }

        public IName FullName
        {
            get
            {
                // The name comes from the tool's function factory, looked up by m_ToolName.
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                return (IName)functionFactory.GetFunctionName(this.m_ToolName);

            }
        }

        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }

        public int HelpContext
        {
            get
            {
                return 0;
            }
        }

        public string HelpFile
        {
            get
            {

                return null;
            }
        }

        public bool IsLicensed()
        {
            bool fLicensed = false;
            esriLicenseStatus available = esriLicenseStatus.esriLicenseAvailable;

            // Check to see if a 3D Analyst license is available and check it out
            IAoInitialize aoInit = new AoInitializeClass();

            // Product levels are tried from Advanced down to ArcServer; the first one with a 3D
            // Analyst extension available is initialized and the extension is checked out, and if
            // none has it the tool reports itself unlicensed.
            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                fLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                fLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                fLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                fLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                fLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                fLicensed = true;
            }

            return fLicensed;
        }

        public string MetadataFile
        {
            get
            {
                // The metadata XML is expected in the same folder as the assembly.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        public string Name
        {
            get
            {
                return this.m_ToolName;
            }
        }

        public IArray ParameterInfo
        {
            get
            {
                // The order of Add calls fixes the indices Execute and the Update methods read, so
                // inserting or reordering parameters requires changing those indices too.
                IArray parameterArray = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // The file and folder inputs are both optional here; Execute enforces that at
                // least one is set.
                IGPParameterEdit3 inputLAZFileParam = new GPParameterClass();
                inputLAZFileParam.DataType = new DEFileTypeClass() as IGPDataType;
                inputLAZFileParam.Value = new DEFileClass() as IGPValue;
                inputLAZFileParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputLAZFileParam.DisplayName = "Input LAZ File";
                inputLAZFileParam.Name = "input_laz_file";
                inputLAZFileParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameterArray.Add(inputLAZFileParam);

                inputLAZFileParam = new GPParameterClass();
                inputLAZFileParam.DataType = new DEFolderTypeClass() as IGPDataType;
                inputLAZFileParam.Value = new DEFolderClass() as IGPValue;
                inputLAZFileParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputLAZFileParam.DisplayName = "Input LAZ Folder";
                inputLAZFileParam.Name = "input_laz_folder";
                inputLAZFileParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameterArray.Add(inputLAZFileParam);

                IGPParameterEdit3 pOutputWorkspace = new GPParameterClass();
                pOutputWorkspace.DataType = new DEFolderTypeClass() as IGPDataType;
                pOutputWorkspace.Value = new DEFolderClass() as IGPValue;
                pOutputWorkspace.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pOutputWorkspace.DisplayName = "Output zLAS Folder";
                pOutputWorkspace.Name = "output_zlas_folder";
                pOutputWorkspace.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(pOutputWorkspace);

                IGPParameterEdit3 inputRearrangeParam = new GPParameterClass();
                inputRearrangeParam.DataType = new GPBooleanTypeClass() as IGPDataType;
                // Rearrange defaults to true, matching Execute's default.
                IGPValue initValue = new GPBooleanClass() as IGPValue;
                ((IGPBoolean)initValue).Value = true;
                inputRearrangeParam.Value = initValue;
                inputRearrangeParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputRearrangeParam.DisplayName = "Rearrange points";
                inputRearrangeParam.Name = "rearrange_points";
                inputRearrangeParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameterArray.Add(inputRearrangeParam);

                // The stored codes are the literal ezlas switches and the names are what the user
                // sees; the default is the first code, /C=100.
                IGPCodedValueDomain cpuPowerDomain = new GPCodedValueDomainClass();
                cpuPowerDomain.AddStringCode("/C=100", "100%");
                cpuPowerDomain.AddStringCode("/C=75", "75%");
                cpuPowerDomain.AddStringCode("/C=50", "50%");
                cpuPowerDomain.AddStringCode("/C=25", "25%");

                // The variable is reused; this parameter is cpu_power at index 4.
                inputRearrangeParam = new GPParameterClass();
                inputRearrangeParam.DataType = new GPVariantTypeClass() as IGPDataType;
                inputRearrangeParam.Domain = cpuPowerDomain as IGPDomain;
                inputRearrangeParam.Value = cpuPowerDomain.get_Value(0);
                inputRearrangeParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputRearrangeParam.DisplayName = "CPU power";
                inputRearrangeParam.Name = "cpu_power";
                inputRearrangeParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameterArray.Add(inputRearrangeParam);

                IGPParameterEdit3 parameter_coordinate_system = new GPParameterClass();
                parameter_coordinate_system.DisplayName = "Coordinate System";
                parameter_coordinate_system.Name = "coordinate_system";
                parameter_coordinate_system.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameter_coordinate_system.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                parameter_coordinate_system.DataType = new GPSpatialReferenceTypeClass() as IGPDataType;
                parameter_coordinate_system.Value = new GPSpatialReferenceClass() as IGPValue;
                parameterArray.Add(parameter_coordinate_system);

                IGPParameterEdit3 parameter_laszip_exe = new GPParameterClass();
                parameter_laszip_exe.DisplayName = "LASzip Executable";
                parameter_laszip_exe.Name = "laszip_exe";
                // Required, but UpdateParameters fills and locks it when laszip.exe sits next to
                // the assembly.
                parameter_laszip_exe.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameter_laszip_exe.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                parameter_laszip_exe.DataType = new DEFileTypeClass() as IGPDataType;
                parameter_laszip_exe.Value = new DEFileClass() as IGPValue;
                parameterArray.Add(parameter_laszip_exe);

                IGPParameterEdit3 parameter_deletelaz = new GPParameterClass();
                parameter_deletelaz.DataType = new GPBooleanTypeClass() as IGPDataType;
                IGPValue parameter_deletelaz_val = new GPBooleanClass() as IGPValue;
                ((IGPBoolean)parameter_deletelaz_val).Value = false;
                parameter_deletelaz.Value = parameter_deletelaz_val;
                parameter_deletelaz.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                parameter_deletelaz.DisplayName = "Delete LAZ Files";
                parameter_deletelaz.Name = "delete_laz";
                parameter_deletelaz.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // The domain lets scripts pass the keywords DELETE_LAZ or NO_DELETE_LAZ for true
                // and false.
                IGPCodedValueDomain booleanDomain = new GPCodedValueDomainClass();
                IGPValue cvBool = new GPBooleanClass();
                cvBool.SetAsText("true");
                booleanDomain.AddCode(cvBool, "DELETE_LAZ");
                cvBool = new GPBooleanClass();
                cvBool.SetAsText("false");
                booleanDomain.AddCode(cvBool, "NO_DELETE_LAZ");
                parameter_deletelaz.Domain = booleanDomain as IGPDomain;
                parameterArray.Add(parameter_deletelaz);

                // Derived output that mirrors output_zlas_folder through the dependency, so the
                // converted folder can feed later tools in a model.
                IGPParameterEdit3 outputWorkspace = new GPParameterClass();
                outputWorkspace.DataType = new DEFolderTypeClass() as IGPDataType;
                outputWorkspace.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputWorkspace.DisplayName = "Output zLAS Folder";
                outputWorkspace.Name = "derived_zlas_folder";
                outputWorkspace.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                IGPSchema gpFacSchema = new GPFeatureSchemaClass();
                gpFacSchema.CloneDependency = true;
                outputWorkspace.Schema = gpFacSchema;
                outputWorkspace.AddDependency("output_zlas_folder");
                parameterArray.Add(outputWorkspace);

                return parameterArray;
            }
        }

        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            // Checked on every validation so the user sees the error before running, since Execute
            // launches this same path.
            string CallingPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ezlas_32.exe");
            if (!File.Exists(CallingPath))
            {
                ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "Unable to find ezlas_32.exe. Read help for instructions.", 2, Messages);
            }
            // The warning applies only to folder input, because only the folder branch of Execute
            // moves an existing ezlaslog.txt into ezlas_batch.log.
            IGPParameter inputFolderParam = (IGPParameter)paramvalues.get_Element(1);
            if (!m_GPUtilities.UnpackGPValue(inputFolderParam).IsEmpty())
            {
                IGPParameter outputFolderParam = (IGPParameter)paramvalues.get_Element(2);
                IGPValue outputFolderValue = m_GPUtilities.UnpackGPValue(outputFolderParam);
            
                if (!outputFolderValue.IsEmpty())
                    if (File.Exists(Path.Combine(outputFolderValue.GetAsText(), "ezlaslog.txt")))
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152, "Existing EzLasLog.txt file at output location will be moved into ezlas_batch.log", 2, Messages);
            }
        }

        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameterEdit laszipParam = (IGPParameterEdit)paramvalues.get_Element(6);
            IGPValue laszipValue = m_GPUtilities.UnpackGPValue(laszipParam);
            // A laszip.exe in the assembly's folder takes priority: it overwrites index 6 and
            // disables the parameter so the user cannot change it; otherwise the user must browse
            // to one.
            string laszipPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "laszip.exe");
            if (File.Exists(laszipPath))
            {
                IGPValue laszipFile = new DEFileClass();
                laszipFile.SetAsText(laszipPath);
                laszipParam.Value = laszipFile;
                laszipParam.Enabled = false;
            }
        }

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // ParameterInfo builds new objects on every read, so the result is cached for later
            // calls.
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;
            // Parameters are updated before InternalValidate so a filled-in laszip path satisfies
            // the required check.
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);
            IGPMessages validateMsgs;
            validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            // Tool-specific messages are added after the framework's validation so they join the
            // messages it returned.
            UpdateMessages(paramvalues, envMgr, validateMsgs);
            return validateMsgs;
        }

        #endregion
    }
}
