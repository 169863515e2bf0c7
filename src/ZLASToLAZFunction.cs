/*
 * Converts zLAS point cloud files to LAZ as a geoprocessing tool. Each input is converted in two
 * steps. First, ezlas_32.exe, found beside this assembly, writes a .las file into the output
 * folder. Then the LASzip executable is run on that .las file, and the .las file and any .lasx
 * file are deleted. Execute handles an optional single file first and then every .zlas file in an
 * optional folder. After each successful conversion, it moves the converter's ezlaslog.txt into
 * ezlas_batch.log. ParameterInfo fixes the parameter order. Execute, UpdateParameters and
 * UpdateMessages read values by index, while Validate runs UpdateParameters, the library's
 * internal validation and UpdateMessages, in that order.
 */
using System;
using System.Linq;
using System.Reflection;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using System.Diagnostics;
using System.IO;


namespace DDDAnalystSampleTools
{
    public class ZLASToLAZFunction : IGPFunction2
    {
        /// <summary>
        /// Filled on the first call to Validate and reused afterwards, so ParameterInfo is built
        /// only once per instance.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Returned by Name and passed to the function factory in FullName, so both must use the
        /// same tool name.
        /// </summary>
        private string m_ToolName = "ZLASToLAZ";
        /// <summary>
        /// Resolved against the assembly's directory in MetadataFile.
        /// </summary>
        private string m_metadatafile = "ZLASToLAZ.xml";
        private IGPUtilities m_GPUtilities;

        public ZLASToLAZFunction()
        {
            // One utilities object serves Execute, UpdateMessages, UpdateParameters and Validate
            // for unpacking values and posting messages.
            m_GPUtilities = new GPUtilitiesClass();
        }

        public UID DialogCLSID
        {
            get
            {
                return null;
            }
        }

        public string DisplayName
        {
            get
            {
                return "zLAS To LAZ";
            }
        }

        public void Execute(ESRI.ArcGIS.esriSystem.IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
            // Indices 0 to 3 match the order in ParameterInfo: input file, input folder, output
            // folder, LASzip executable.
            IGPParameter pGPParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue pInputZlasFile = m_GPUtilities.UnpackGPValue(pGPParam);

            pGPParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue pZlasFolder = m_GPUtilities.UnpackGPValue(pGPParam);

            pGPParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue pLazFolder = m_GPUtilities.UnpackGPValue(pGPParam);

            pGPParam = (IGPParameter)paramvalues.get_Element(3);
            IGPValue pLaszipExe = m_GPUtilities.UnpackGPValue(pGPParam);
            // Stays empty when the executable parameter holds no value.
            string lasEXE = ""; 
            // Set when an error message has already been posted, so the catch block does not add a
            // second message for the same failure.
            bool errorcaptured = false;
            try
            {
                string inZLASFile = pInputZlasFile.GetAsText();
                string zlasFolderName = pZlasFolder.GetAsText();
                // The file and folder parameters are both optional, so this check is what requires
                // at least one of them.
                if (string.IsNullOrEmpty(inZLASFile) && string.IsNullOrEmpty(zlasFolderName))
                {
                    errorcaptured = true;
                    Messages.AddError(100, "Neither input file or folder specified. Input must be defined.");
                    // Thrown only to reach the catch block, which rethrows to mark the tool as
                    // failed.
                    throw new Exception();
                }

                string outFolderName = pLazFolder.GetAsText();
                if (!pLaszipExe.IsEmpty())
                    lasEXE = pLaszipExe.GetAsText();

                // This is the same location UpdateMessages checks, so its missing-converter error
                // describes the path used here.
                string thisPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string executableLocation = Path.Combine(thisPath, @"ezlas_32.exe");

                // This start info runs LASzip hidden, without the shell. ProcessFile reuses it and
                // changes only its Arguments for each file.
                ProcessStartInfo startLAZInfo = new System.Diagnostics.ProcessStartInfo();
                startLAZInfo.CreateNoWindow = true;
                startLAZInfo.UseShellExecute = false;
                startLAZInfo.FileName = lasEXE;
                startLAZInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                startLAZInfo.RedirectStandardOutput = true;

                // This start info runs the converter through the shell. It is also shared across
                // files, and ProcessFile overwrites its Arguments for each call.
                ProcessStartInfo startzLASInfo = new System.Diagnostics.ProcessStartInfo();
                startzLASInfo.CreateNoWindow = false;
                startzLASInfo.UseShellExecute = true;
                startzLASInfo.FileName = executableLocation;
                startzLASInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                // The single file is converted before the folder, so its log is the one that the
                // folder branch moves first.
                if (!string.IsNullOrEmpty(inZLASFile))
                {
                    ProcessFile(inZLASFile, outFolderName, startLAZInfo, startzLASInfo);
                }

                // The log from the single-file run, or one left in the output folder beforehand,
                // is moved into ezlas_batch.log before batch files start writing new logs.
                if (!string.IsNullOrEmpty(zlasFolderName))
                {
                    // If log file exists from first, append to bottom of the logfile that will be created
                    if (System.IO.File.Exists(Path.Combine(outFolderName, "ezlaslog.txt")))
                    {
                        System.IO.File.AppendAllText(Path.Combine(outFolderName, "ezlas_batch.log"),
                                                     System.IO.File.ReadAllText(Path.Combine(outFolderName, "ezlaslog.txt")));

                        // delete the previous log file
                        System.IO.File.Delete(Path.Combine(outFolderName, "ezlaslog.txt"));
                    }

                    // now loop through other files in the input folder to compete the list
                    string[] filePaths = Directory.GetFiles(zlasFolderName);
                    // Directory.GetFiles lists only the folder's top level, so subfolders are not
                    // searched.
                    foreach (string inFileNameFull in filePaths)
                    {
                        // loop through files in the folder
                        string fileExtension = Path.GetExtension(inFileNameFull);
                        // The comparison ignores case, so "A.ZLAS" is processed, while files with
                        // any other extension are skipped.
                        if (string.Compare(fileExtension, ".zlas", true) != 0) 
                            continue;

                        // Each file overwrites the shared start infos' Arguments, so the files are
                        // handled strictly one after another.
                        bool batchSuccess = ProcessFile(inFileNameFull, outFolderName, startLAZInfo, startzLASInfo);

                        // When the converter produced no .las file, its log stays in place and is
                        // not appended for that file.
                        if (batchSuccess)
                        {
                            // Append log to the bottom of the logfile that will be created
                            if (System.IO.File.Exists(Path.Combine(outFolderName, "ezlaslog.txt")))
                                System.IO.File.AppendAllText(Path.Combine(outFolderName, "ezlas_batch.log"),
                                                             System.IO.File.ReadAllText(Path.Combine(outFolderName, "ezlaslog.txt")));

                            // delete the previous log file
                            System.IO.File.Delete(Path.Combine(outFolderName, "ezlaslog.txt"));
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Exceptions from file or process calls reach this point with no message posted
                // yet, so their text becomes the tool error.
                if(!errorcaptured)
                    Messages.AddError(100, x.Message);
                // The tool reports failure by throwing after posting its message.
                throw new Exception();
            }
        }

        /// <summary>
        /// Returns true when the converter left the expected .las file, whether or not LASzip then
        /// succeeds. The caller uses this result to decide whether to move the log.
        /// </summary>
        private bool ProcessFile(string inFileName, string outFolderName, ProcessStartInfo startLAZInfo, ProcessStartInfo startzLASInfo)
        {
            // For example, input "C:\data\tile1.zlas" with output "D:\out" expects the converter
            // to write "D:\out\tile1.las".
            string lasName = System.IO.Path.Combine(outFolderName, Path.GetFileNameWithoutExtension(inFileName)) + ".las";

            // Both paths are quoted so that paths containing spaces reach the converter as single
            // arguments.
            startzLASInfo.Arguments = "\"" + inFileName + "\" \"" + outFolderName + "\" /D " ;
            System.Diagnostics.Process pzlas = System.Diagnostics.Process.Start(startzLASInfo);
            // Waiting here ensures the converter has finished writing before the .las file is
            // checked.
            pzlas.WaitForExit();
            pzlas.Close();


            // The presence of the .las file is the only success test, because the converter's exit
            // code is not read.
            if (System.IO.File.Exists(lasName))
            {
                // LASzip receives only the .las path.
                startLAZInfo.Arguments = "\"" + lasName + "\"";
                System.Diagnostics.Process plaszip = System.Diagnostics.Process.Start(startLAZInfo);
                // The process must finish before the .las file is deleted, because LASzip reads
                // it.
                plaszip.WaitForExit();
                plaszip.Close();
                // delete the las file afterwards
                File.Delete(lasName);  // removes unwanted las file
                // The .lasx name follows the same rule as the .las name, for example
                // "D:\out\tile1.lasx".
                string lasxFile = System.IO.Path.Combine(outFolderName, Path.GetFileNameWithoutExtension(inFileName)) + ".lasx";
                if(File.Exists(lasxFile))
                    File.Delete(lasxFile); // removes an unnecessary lasx inedx
                return true;
            }
            return false;
        }

        public IName FullName
        {
            get
            {
                // The name object comes from the tool factory under m_ToolName.
                DDDAnalystSampleToolsFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)((IGPFunctionFactory)functionFactory).GetFunctionName(m_ToolName);
            }
        }

        public object GetRenderer(ESRI.ArcGIS.Geoprocessing.IGPParameter pParam)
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

        /// <summary>
        /// Tries license levels in a fixed order: Advanced, Standard, Basic, Engine, EngineGeoDB
        /// and ArcServer. The first level at which the 3D Analyst extension is available is
        /// initialized and the extension is checked out. If none qualifies, nothing is initialized
        /// and the method returns false.
        /// </summary>
        public bool IsLicensed()
        {
            bool bResult = false;
            // Each level is compared against this status, so only an available extension counts.
            esriLicenseStatus licenseStatus = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInit = new AoInitializeClass();

            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced,
               esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                // The product is initialized before the extension is checked out.
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bResult = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard,
                  esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bResult = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic,
                  esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bResult = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine,
                  esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bResult = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB,
                  esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bResult = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer,
                  esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bResult = true;
            }
            return bResult;
        }

        public string MetadataFile
        {
            get
            {
                // The metadata file is expected beside the assembly rather than in the working
                // directory.
                string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                return System.IO.Path.Combine(appPath, m_metadatafile);
            }
        }

        public string Name
        {
            get
            {
                return m_ToolName;
            }
        }

        public IArray ParameterInfo
        {
            get
            {
                // Five parameters are built. The first four are read by index elsewhere, so
                // reordering them would break Execute, UpdateMessages and UpdateParameters.
                IArray paramArray = new ArrayClass();

                //Input ZLAS File
                IGPParameterEdit3 paramInTemplate = new GPParameterClass();
                paramInTemplate.DataType = new ESRI.ArcGIS.DataSourcesFile.DEFileTypeClass() as IGPDataType;
                paramInTemplate.Value = new ESRI.ArcGIS.DataSourcesFile.DEFileClass() as IGPValue;
                paramInTemplate.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                paramInTemplate.DisplayName = "Input zLAS File";
                paramInTemplate.Name = "input_zlas_file";
                // This parameter is optional because a folder can be given instead; Execute
                // enforces that at least one is set.
                paramInTemplate.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                paramArray.Add(paramInTemplate);

                //Input zLAS folder
                paramInTemplate = new GPParameterClass();
                paramInTemplate.DataType = new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass() as IGPDataType;
                paramInTemplate.Value = new ESRI.ArcGIS.DataSourcesFile.DEFolderClass() as IGPValue;
                paramInTemplate.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                paramInTemplate.DisplayName = "Input zLAS Folder";
                paramInTemplate.Name = "input_zlas_folder";
                paramInTemplate.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                paramArray.Add(paramInTemplate);

                // Output LAZ folder
                paramInTemplate = new GPParameterClass();
                paramInTemplate.DataType = new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass() as IGPDataType;
                paramInTemplate.Value = new ESRI.ArcGIS.DataSourcesFile.DEFolderClass() as IGPValue;
                paramInTemplate.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                paramInTemplate.DisplayName = "Output LAZ Folder";
                paramInTemplate.Name = "output_laz_folder";
                // This parameter is required because both the converter's output and the log files
                // are placed here.
                paramInTemplate.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                paramArray.Add(paramInTemplate);

                // LASzip EXE 
                paramInTemplate = new GPParameterClass();
                paramInTemplate.DisplayName = "LASzip Executable";
                paramInTemplate.Name = "laszip_exe";
                paramInTemplate.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                paramInTemplate.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                paramInTemplate.DataType = new ESRI.ArcGIS.DataSourcesFile.DEFileTypeClass() as IGPDataType;
                paramInTemplate.Value = new ESRI.ArcGIS.DataSourcesFile.DEFileClass() as IGPValue;
                paramArray.Add(paramInTemplate);

                // Output LAZ *derived output* used for model builder dependency link
                IGPParameterEdit3 paramOutDerived = new GPParameterClass();
                // The derived output holds no value of its own and takes it from the output
                // folder, which lets a later tool in a model depend on this one.
                paramOutDerived.DataType = new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass() as IGPDataType;
                paramOutDerived.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                paramOutDerived.DisplayName = "Output LAZ Folder";
                paramOutDerived.Name = "derived_laz_folder";
                paramOutDerived.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                IGPSchema schema = new GPFeatureSchemaClass();
                // With CloneDependency set, the derived parameter's schema copies from the
                // parameter it depends on.
                schema.CloneDependency = true;
                paramOutDerived.Schema = schema;
                // The name passed here must match the output folder's Name above.
                paramOutDerived.AddDependency("output_laz_folder");

                paramArray.Add(paramOutDerived);

                return paramArray;
            }
        }

        public void UpdateMessages(ESRI.ArcGIS.esriSystem.IArray paramvalues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
            // Start with the errors
            string thisPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string executableLocation = Path.Combine(thisPath, @"ezlas_32.exe");
            // Posted on every validation while the converter is absent, because Execute cannot run
            // without it.
            if (!File.Exists(executableLocation))
            {
                ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "Unable to find ezlas_32.exe. Read help for instructions.", 2, Messages);
            }

            // Check for existing lasterrors file, to indicate pending overwrite
            IGPParameter pGPPar = (IGPParameter)paramvalues.get_Element(1);
            // The log warning applies only to folder runs, because only the folder branch in
            // Execute moves an existing log.
            IGPValue pZlasFolder = m_GPUtilities.UnpackGPValue(pGPPar);
            if (!pZlasFolder.IsEmpty())
            {
                pGPPar = (IGPParameter)paramvalues.get_Element(2);
                IGPValue pLazFolder = m_GPUtilities.UnpackGPValue(pGPPar);
                if (!pLazFolder.IsEmpty())
                {
                    // The log path matches Execute's, so the warning fires exactly when Execute
                    // will move the file.
                    string logfile = Path.Combine(pLazFolder.GetAsText(), "ezlaslog.txt");
                    if (System.IO.File.Exists(logfile))
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152, "Existing EzLasLog.txt file at output location will be moved into ezlas_batch.log", 2, Messages); // 50 = warning
                }
            }
        }

        public void UpdateParameters(ESRI.ArcGIS.esriSystem.IArray paramvalues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr)
        {
            IGPParameterEdit paramEdit;

            // LAS zip Executable
            IGPParameter genericParam = (IGPParameter)paramvalues.get_Element(3);
            // The same parameter object is edited in place, so a value set here is what Execute
            // later reads at index 3.
            paramEdit = (IGPParameterEdit)genericParam;
            IGPValue value = m_GPUtilities.UnpackGPValue(genericParam);

            String thisPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            String lazipexe = Path.Combine(thisPath, @"laszip.exe");
            // When laszip.exe sits beside the assembly, it is filled in and locked; otherwise the
            // user must browse to the executable.
            if (File.Exists(lazipexe))
            {
                IGPValue val = new ESRI.ArcGIS.DataSourcesFile.DEFileClass();
                val.SetAsText(lazipexe);
                paramEdit.Value = val;
                // Disabling stops the user from replacing the bundled executable.
                paramEdit.Enabled = false;
            }
        }

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // The parameter definitions are built once and then reused by InternalValidate on
            // every later call.
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            // Parameter values are changed only when the framework asks for updates, and this
            // happens before internal validation so that the filled-in executable path is
            // validated too.
            if (updateValues == true)
                UpdateParameters(paramvalues, envMgr);

            // The library's own checks, such as required parameters and data types, produce the
            // message set that UpdateMessages then adds to.
            IGPMessages pMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            // Custom errors and warnings are written into the same message set, so they appear
            // alongside the library's own messages.
            this.UpdateMessages(paramvalues, envMgr, pMessages);
            return pMessages;
        }
    }
}
