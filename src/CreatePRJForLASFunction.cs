/*
 * Writes a .prj file holding one chosen spatial reference next to LAS point cloud files, as a
 * geoprocessing tool. Execute unpacks five parameters by position, in the order ParameterInfo
 * declares them: coordinate system, file list, folder list, subfolder flag and a derived output
 * count. Each listed file gets a sibling .prj, and each listed folder is scanned for .las and
 * .zlas files, one level deep or recursively. Validate caches the parameter definitions on first
 * use and passes checking to the shared GP utilities. IsLicensed checks out 3D Analyst under the
 * first product level that offers it.
 */
namespace DDDAnalystSampleTools
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using ESRI.ArcGIS.DataSourcesFile;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;
    using ESRI.ArcGIS.Geoprocessing;
    using ESRI.ArcGIS.esriSystem;

    public class CreatePRJForLASFunction : IGPFunction2, IGPFunction
    {
        /// <summary>
        /// Parameter definitions, null until the first Validate call fills them from ParameterInfo
        /// and then reused on later calls.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Created once in the constructor and shared by Execute, to unpack parameter values, and
        /// by Validate.
        /// </summary>
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Bare file name; MetadataFile resolves it against the folder of the running assembly.
        /// </summary>
        private string m_metadatafile = "CreatePRJForLAS.xml";
        /// <summary>
        /// Returned by Name and also used by FullName to look the tool up in the function factory,
        /// so both report the same tool.
        /// </summary>
        private string m_ToolName = "CreatePRJForLAS";

        public CreatePRJForLASFunction()
        {
            this.m_GPUtilities = new GPUtilitiesClass();
        }

        public void Execute(IArray paramvalues, ITrackCancel trackcancel, IGPEnvironmentManager envMgr, IGPMessages message)
        {
            bool errorReported = false;
            // Indices 0 to 4 follow the order in which ParameterInfo adds parameters; changing
            // that order breaks the casts in these lines.
            IGPParameter parameter = paramvalues.get_Element(0) as IGPParameter;
            ISpatialReference spatialReference = ((IGPSpatialReference) this.m_GPUtilities.UnpackGPValue(parameter)).SpatialReference;
            IGPParameter parameter2 = paramvalues.get_Element(1) as IGPParameter;
            IGPMultiValue files = (IGPMultiValue) this.m_GPUtilities.UnpackGPValue(parameter2);
            IGPParameter parameter3 = paramvalues.get_Element(2) as IGPParameter;
            IGPMultiValue folders = (IGPMultiValue) this.m_GPUtilities.UnpackGPValue(parameter3);
            IGPParameter parameter4 = paramvalues.get_Element(3) as IGPParameter;
            // Only decides RecurseSubdirectories in the enumeration options below.
            SearchOption searchOption = ((IGPBoolean) this.m_GPUtilities.UnpackGPValue(parameter4)).Value ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Files are listed whatever the case of their extension (".LAS" too).
            EnumerationOptions listing = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = searchOption == SearchOption.AllDirectories };
            IGPParameter parameter5 = paramvalues.get_Element(4) as IGPParameter;
            IGPLong prjFileCount = (IGPLong) this.m_GPUtilities.UnpackGPValue(parameter5);
            // Reset so the output reports this run only; it grows by one per exported file, e.g.
            // two listed files plus a folder holding three .las and one .zlas give 6.
            prjFileCount.Value = 0;
            // Created before the try so the finally block can release it on both success and
            // failure.
            ISpatialReferenceFactory3 factory = new SpatialReferenceEnvironmentClass();
            try
            {
                // Both list parameters are optional, so the rule that at least one must be given
                // is enforced here; errorReported stops the catch block adding a second message.
                if ((files.Count == 0) && (folders.Count == 0))
                {
                    errorReported = true;
                    message.AddError(100, "You need to provide at least one file or folder.");
                    // Empty exception used only to jump to the catch block, which rethrows without
                    // adding another message.
                    throw new Exception();
                }
                for (int i = 0; i < files.Count; i++)
                {
                    // The extension is replaced whatever it is, and listed files are not filtered
                    // by type, e.g. C:\data\tile1.las becomes C:\data\tile1.prj.
                    string path = Path.ChangeExtension(files.get_Value(i).GetAsText(), "prj");
                    factory.ExportESRISpatialReferenceInfoToPRJFile(path, (ISpatialReferenceInfo) spatialReference);
                    prjFileCount.Value++;
                }
                // A file that is both listed and inside a listed folder is exported again and
                // counted twice.
                for (int j = 0; j < folders.Count; j++)
                {
                    string path = folders.get_Value(j).GetAsText();
                    // The pattern can also match longer extensions such as ".lasx", so this exact
                    // comparison keeps only files ending in ".las", in any case (".LAS" too).
                    foreach (string lasFile in Directory.GetFiles(path, "*.las", listing))
                    {
                        if (string.Equals(Path.GetExtension(lasFile), ".las", StringComparison.OrdinalIgnoreCase))
                        {
                            string prjPath = Path.ChangeExtension(lasFile, "prj");
                            factory.ExportESRISpatialReferenceInfoToPRJFile(prjPath, (ISpatialReferenceInfo) spatialReference);
                            prjFileCount.Value++;
                        }
                    }
                    // Second pass over the same folder with the same options.
                    foreach (string zlasFile in Directory.GetFiles(path, "*.zlas", listing))
                    {
                        // The same exact comparison keeps only ".zlas" files, in any case; the pattern
                        // alone can return any extension that begins with ".zlas".
                        if (string.Equals(Path.GetExtension(zlasFile), ".zlas", StringComparison.OrdinalIgnoreCase))
                        {
                            string prjPath = Path.ChangeExtension(zlasFile, "prj");
                            factory.ExportESRISpatialReferenceInfoToPRJFile(prjPath, (ISpatialReferenceInfo) spatialReference);
                            prjFileCount.Value++;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any other failure, including one from the spatial reference export, is reported
                // with its own message text.
                if (!errorReported)
                {
                    message.AddError(100, exception.Message);
                }
                // A new empty exception is thrown so the caller sees the run fail; the original
                // exception object is not passed on.
                throw new Exception();
            }
            finally
            {
                if (factory != null)
                {
                    Marshal.ReleaseComObject(factory);
                }
            }
        }

        /// <summary>
        /// A new function factory is created on every read and asked for the name registered under
        /// m_ToolName.
        /// </summary>
        public IName FullName
        {
            get
            {
                IGPFunctionFactory factory = new DDDAnalystSampleToolsFunctionFactory();
                return factory.GetFunctionName(this.m_ToolName) as IName;
            }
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
                return "";
            }
        }

        /// <summary>
        /// Tries product levels in a fixed order, Advanced, Standard, Basic, Engine, EngineGeoDB,
        /// then ArcServer, and for the first that reports 3D Analyst available it initializes that
        /// product and checks the extension out; it returns false when none does.
        /// </summary>
        public bool IsLicensed()
        {
            bool flag = false;
            esriLicenseStatus status = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize initialize = new AoInitializeClass();
            if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            return flag;
        }

        public UID DialogCLSID
        {
            get
            {
                return null;
            }
        }

        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }

        /// <summary>
        /// E.g. an assembly loaded from C:\tools gives C:\tools\CreatePRJForLAS.xml.
        /// </summary>
        public string MetadataFile
        {
            get
            {
                string location = Assembly.GetExecutingAssembly().Location;
                string directoryName = Path.GetDirectoryName(location);
                return Path.Combine(directoryName, this.m_metadatafile);
            }
        }

        public string DisplayName
        {
            get
            {
                return "Create PRJ For LAS";
            }
        }

        public string Name
        {
            get
            {
                return this.m_ToolName;
            }
        }

        /// <summary>
        /// Builds a fresh array of five parameter definitions on each read; their positions are the
        /// indices Execute reads.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray array = new ArrayClass();
                IGPParameterEdit3 edit = new GPParameterClass();
                edit.Name = "coordinate_system";
                edit.DisplayName = "Coordinate System";
                edit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                edit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                edit.DataType = new GPSpatialReferenceTypeClass();
                // Starts with an empty spatial reference value that the user replaces.
                edit.Value = new GPSpatialReferenceClass();
                array.Add(edit);
                IGPParameterEdit3 edit2 = new GPParameterClass();
                // Both the multivalue type and its empty value get the same file member type, so
                // the list accepts file entries.
                IGPMultiValueType type = new GPMultiValueTypeClass();
                IGPDataType type2 = new DEFileTypeClass();
                type.MemberDataType = type2;
                IGPMultiValue val = new GPMultiValueClass();
                val.MemberDataType = type2;
                edit2.Name = "input_LAS_files";
                edit2.DisplayName = "LAS Files";
                edit2.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                edit2.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                edit2.DataType = (IGPDataType) type;
                edit2.Value = (IGPValue) val;
                array.Add(edit2);
                IGPParameterEdit3 edit3 = new GPParameterClass();
                // Same pattern as the file list, with folders as the member type.
                IGPMultiValueType type3 = new GPMultiValueTypeClass();
                IGPDataType type4 = new DEFolderTypeClass();
                type3.MemberDataType = type4;
                IGPMultiValue val2 = new GPMultiValueClass();
                val2.MemberDataType = type4;
                edit3.Name = "input_LAS_folders";
                edit3.DisplayName = "Folders Containing LAS Files";
                edit3.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                edit3.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                edit3.DataType = (IGPDataType) type3;
                edit3.Value = (IGPValue) val2;
                array.Add(edit3);
                IGPParameterEdit3 edit4 = new GPParameterClass();
                edit4.Name = "include_subfolders";
                edit4.DisplayName = "Include subfolders";
                edit4.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                edit4.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                edit4.DataType = new GPBooleanTypeClass();
                edit4.Value = new GPBooleanClass();
                array.Add(edit4);
                IGPParameterEdit3 edit5 = new GPParameterClass();
                edit5.Name = "output_prj_file_count";
                edit5.DisplayName = "Output Prj File Count";
                // Derived output, not entered by the user; Execute writes the number of exported
                // files into it.
                edit5.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                edit5.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                edit5.DataType = new GPLongTypeClass();
                edit5.Value = new GPLongClass();
                array.Add(edit5);
                return array;
            }
        }

        /// <summary>
        /// Fills the parameter cache on first call, runs UpdateParameters only when updateValues is
        /// set, checks paramvalues against the cached definitions, then lets UpdateMessages adjust
        /// the result.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (this.m_Parameters == null)
            {
                this.m_Parameters = this.ParameterInfo;
            }
            if (updateValues)
            {
                this.UpdateParameters(paramvalues, envMgr);
            }
            // Passing the cached definitions means ParameterInfo is not rebuilt on every
            // validation after the first.
            IGPMessages messages = this.m_GPUtilities.InternalValidate(this.m_Parameters, paramvalues, updateValues, true, envMgr);
            this.UpdateMessages(paramvalues, envMgr, messages);
            return messages;
        }

        /// <summary>
        /// Empty hook called after internal validation; messages pass back to the caller unchanged.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }

        /// <summary>
        /// Empty hook called from Validate only when updateValues is true, before internal
        /// validation.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
        }
    }
}
