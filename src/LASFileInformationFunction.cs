/*
 * Writes a plain-text report for each LAS file in a LAS dataset: version, point format and count,
 * points per return number, extent, scale factors, offsets, coordinate system name and points per
 * class code. Execute opens the dataset from a path or a layer. For each file it reads the header,
 * streams that file's points in batches of up to 5000 to build the two tallies, and writes the
 * report into the output folder. It steps the progressor once per file and stops early when
 * cancelled. During validation, UpdateMessages flags a dataset with a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace DDDAnalystSampleTools
{    
    /// <summary>
    /// Geoprocessing tool that writes one text file per LAS file of a LAS dataset, describing the
    /// file's header and statistics. Parameter order is fixed: 0 input dataset or layer, 1 output
    /// folder.
    /// </summary>
    public class LASFileInformationFunction : IGPFunction2
    {        
        /// <summary>
        /// Set from ParameterInfo on the first Validate call and reused by later calls.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Created in the constructor and shared by every method.
        /// </summary>
        private IGPUtilities m_GPUtilities;

        private string m_ToolName = "LASFileInformation";                      
        private string m_metadatafile = "LASFileInformation.xml";

        public LASFileInformationFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }
        
        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "LAS File Information"; }
        }

        /// <summary>
        /// Reads the input at position 0 and the output folder at position 1. Any failure,
        /// including the writer throwing for a missing folder, is reported as error 100 and ends
        /// the tool with an exception. The dataset and progressor are released on every path.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {            
            IGPParameter inputParameter = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inputgpValue = m_GPUtilities.UnpackGPValue(inputParameter);
            IGPParameter outputParameter = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outputgpValue = m_GPUtilities.UnpackGPValue(outputParameter);

            ILasDataset inLasDataset = null;
            IProgressor pProgressor = null;
            // Batch size for point reads; the info objects for one batch are created once and
            // reused for every file.
            const int chunkSize = 5000;

            try
            {
                // A dataset element opens directly. Any other input is decoded as a LAS dataset
                // layer, its dataset is kept, and the layer itself is released at once.
                if (inputgpValue is DELasDataset)
                {
                    inLasDataset = m_GPUtilities.OpenDataset(inputgpValue) as ILasDataset;
                }
                else
                {
                    ILasDatasetLayer lasDsLayer = m_GPUtilities.DecodeLayer(inputgpValue) as ILasDatasetLayer;
                    inLasDataset = lasDsLayer.Dataset;
                    Marshal.ReleaseComObject(lasDsLayer);
                }
                // The folder's text form is used as a plain path for the report files.
                string outputFolder = outputgpValue.GetAsText();
                // Invariant culture keeps the decimal separator a period in the reports, whatever
                // the machine's regional settings.
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;

                pProgressor = TrackCancel.Progressor;
                ((IStepProgressor)pProgressor).StepValue = 1;
                ((IStepProgressor)pProgressor).MaxRange = inLasDataset.FileCount;
                // MaxRange equals the file count and each file adds one step, so a dataset of 8
                // files fills the bar after the eighth report.
                pProgressor.Show();

                IArray ptInfos = new ESRI.ArcGIS.esriSystem.ArrayClass();
                // NextLasInfo fills these 5000 objects on each call, and only the first count
                // entries are read after each call.
                for (int i = 0; i < chunkSize; i++)
                {
                    ptInfos.Add(new LasPointInfoClass());
                }
                // Holds one file index at a time, so each enumeration returns only that file's
                // points.
                ILongArray fileIds = new LongArrayClass();

                for (int i = 0; i < inLasDataset.FileCount; i++)
                {
                    ILasFile inLasFile = inLasDataset.get_File(i);
                    ILasHeaderInfo headerInfo = inLasFile.GetHeaderInfo();
                    int major, minor;
                    inLasFile.GetVersion(out major, out minor);
                    double xScale, yScale, zScale, xOffset, yOffset, zOffset;
                    headerInfo.GetScaleFactors(out xScale, out yScale, out zScale);
                    headerInfo.GetOffsets(out xOffset, out yOffset, out zOffset);
                    IEnvelope pEnv = inLasFile.Extent;

                    // The points of each return, and of each class code, are counted in one pass
                    // over the file's points.
                    SortedDictionary<int, long> byReturn = new SortedDictionary<int, long>();
                    SortedDictionary<int, long> byClass = new SortedDictionary<int, long>();
                    // Cleared before the index is added, so the list names only file i.
                    fileIds.RemoveAll();
                    fileIds.Add(i);
                    IEnumLasPoint lps = ((ILasPointCloud2)inLasDataset).GetLasPointsExt(null, fileIds, (ILasPointFilter)new LasFilterClass(), 1.0, 1.0);
                    int count;
                    // NextLasInfo fills a batch and reports how many entries it filled, and the
                    // loop stops when a call reports zero. A file with no points leaves both
                    // tallies empty, so its report has no return or class lines.
                    lps.NextLasInfo(ptInfos, out count);
                    while (count > 0)
                    {
                        for (int j = 0; j < count; j++)
                        {
                            ILasPointInfo lpi = (ILasPointInfo)ptInfos.get_Element(j);
                            // A missing key starts at 0, so return numbers 1, 1 and 2 give a count
                            // of 2 for return 1 and 1 for return 2. The sorted dictionaries list
                            // keys in ascending order in the report.
                            byReturn[lpi.ReturnNumber] = (byReturn.ContainsKey(lpi.ReturnNumber) ? byReturn[lpi.ReturnNumber] : 0) + 1;
                            byClass[lpi.ClassCode] = (byClass.ContainsKey(lpi.ClassCode) ? byClass[lpi.ClassCode] : 0) + 1;
                        }
                        lps.NextLasInfo(ptInfos, out count);
                    }

                    // The coordinate system's name is the first quoted name of its text form; a
                    // file without one has the unknown coordinate system.
                    IGPValue csValue = new GPCoordinateSystemClass();
                    ((IGPCoordinateSystem)csValue).SpatialReference = inLasFile.SpatialReference;
                    // Splitting on both quote characters puts the text between the first pair of
                    // quotes at index 1. With fewer than two quotes there are at most two parts,
                    // and the whole text is used instead. For example, A["X",B] splits into A[, X
                    // and ,B], giving X.
                    string[] parts = csValue.GetAsText().Split('"', '\'');
                    string csName = parts.Length > 2 ? parts[1] : csValue.GetAsText();

                    // The folder part is dropped, so a file named a.las is handed to
                    // getOutFileName as a.las.txt.
                    string lasfilename = Path.GetFileName(inLasFile.Name);
                    // Files of the same name in other folders get reports of their own, as in LAS To LAS.
                    using (StreamWriter writer = new StreamWriter(LASToLASFunction.getOutFileName(lasfilename + ".txt", "", outputFolder)))
                    {
                        writer.WriteLine("File: " + inLasFile.Name);
                        writer.WriteLine("LAS Version: " + major + "." + minor);
                        writer.WriteLine("Point Data Format: " + inLasFile.PointDataFormat);
                        writer.WriteLine("Point Count: " + inLasFile.NumberOfPointRecords);
                        foreach (KeyValuePair<int, long> r in byReturn)
                        {
                            writer.WriteLine("Points Of Return " + r.Key + ": " + r.Value);
                        }
                        // The R format writes each double so that it parses back to the same
                        // value, so no digits of the extent, scales or offsets are rounded away.
                        writer.WriteLine(String.Format(inv, "X Min: {0:R}", pEnv.XMin));
                        writer.WriteLine(String.Format(inv, "X Max: {0:R}", pEnv.XMax));
                        writer.WriteLine(String.Format(inv, "Y Min: {0:R}", pEnv.YMin));
                        writer.WriteLine(String.Format(inv, "Y Max: {0:R}", pEnv.YMax));
                        writer.WriteLine(String.Format(inv, "Z Min: {0:R}", pEnv.ZMin));
                        writer.WriteLine(String.Format(inv, "Z Max: {0:R}", pEnv.ZMax));
                        writer.WriteLine(String.Format(inv, "Scale Factors: {0:R} {1:R} {2:R}", xScale, yScale, zScale));
                        writer.WriteLine(String.Format(inv, "Offsets: {0:R} {1:R} {2:R}", xOffset, yOffset, zOffset));
                        writer.WriteLine("Coordinate System: " + csName);
                        foreach (KeyValuePair<int, long> c in byClass)
                        {
                            writer.WriteLine("Class " + c.Key + " Points: " + c.Value);
                        }
                    }

                    // Each file object is released after its report is written, so only one is
                    // held at a time.
                    Marshal.ReleaseComObject(inLasFile);
                    pProgressor.Step();
                    // Checked after the step, so on cancel the reports already written stay in the
                    // folder and the loop ends without an error.
                    if (!TrackCancel.Continue())
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Messages.AddError(100, e.Message);
                // The error text is added under code 100 before an exception without text is
                // thrown, so the framework sees the tool fail with that message.
                throw new Exception();
            }
            finally
            {
                if (inLasDataset != null)
                {
                    Marshal.ReleaseComObject(inLasDataset);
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
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                return (IName)functionFactory.GetFunctionName(m_ToolName);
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
        /// Checks Advanced, Standard, Basic, Engine, EngineGeoDB and ArcServer in that order. The
        /// first product that reports the 3D Analyst extension available is initialized and the
        /// extension checked out. The result is true after that branch and false when no product
        /// reports it.
        /// </summary>
        public bool IsLicensed()
        {
            bool return_isLicensed = false;
            esriLicenseStatus LicenseStatus = esriLicenseStatus.esriLicenseAvailable;            
            IAoInitialize aoLicense = new AoInitializeClass();

            if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            return return_isLicensed;
        }

        public string MetadataFile
        {
            get
            {
                // The metadata XML is looked up in the folder that holds the executing assembly.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        //pull in the input (las dataset) and the output folder for the text files
        public IArray ParameterInfo
        {
            get
            {
                //input as las dataset
                IArray parameters = new ESRI.ArcGIS.esriSystem.ArrayClass();
                IGPParameterEdit3 inputLASDataset = new GPParameterClass() as IGPParameterEdit3;
                // The layer type takes a LAS dataset layer or a LAS dataset, matching the two ways
                // Execute and UpdateMessages open the input.
                inputLASDataset.DataType = new GPLasDatasetLayerTypeClass();
                inputLASDataset.Value = (IGPValue)new GPLasDatasetLayerClass();
                inputLASDataset.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputLASDataset.DisplayName = "Input LAS Dataset";
                inputLASDataset.Name = "input_las_dataset";
                inputLASDataset.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inputLASDataset);

                //output folder for the text files
                IGPParameterEdit3 outputFolder = new GPParameterClass() as IGPParameterEdit3;
                outputFolder.DataType = new DEFolderTypeClass();
                outputFolder.Value = (IGPValue)new DEFolderClass();
                // The folder is an input, so it has to exist already; the tool only writes files
                // into it.
                outputFolder.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                outputFolder.DisplayName = "Output Folder";
                outputFolder.Name = "output_folder";
                outputFolder.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(outputFolder);

                return parameters;
            }
        }
        
        /// <summary>
        /// Checks every file in the input only when the input parameter changed. The first missing
        /// file adds an error and stops the scan.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            // Any exception during the check is swallowed, leaving the messages as the internal
            // validation produced them.
            try
            {
                IGPParameter inputParameter = paramvalues.get_Element(0) as IGPParameter;

                if (inputParameter.Altered)
                {
                    ILasDataset inLasDataset;
                    ILasFile inLasFile;
                    IGPValue inputgpValue = m_GPUtilities.UnpackGPValue(inputParameter);
                    if (inputgpValue is DELasDataset)
                    {
                        string inLasDatasetPath = ((IDataElement)inputgpValue).CatalogPath;
                        inLasDataset = new LasDatasetClass();
                        // A dataset element is opened here by initializing a new LAS dataset from
                        // its catalog path, rather than through OpenDataset as in Execute.
                        inLasDataset.Init(inLasDatasetPath);
                    }
                    else
                    {
                        ILasDatasetLayer lasDsLayer = m_GPUtilities.DecodeLayer(inputgpValue) as ILasDatasetLayer;
                        inLasDataset = lasDsLayer.Dataset;
                        Marshal.ReleaseComObject(lasDsLayer);
                    }

                    bool isFileMissing;
                    for (int i = 0; i < inLasDataset.FileCount; i++)
                    {
                        inLasFile = inLasDataset.get_File(i);
                        isFileMissing = inLasFile.IsFileMissing;
                        // Released right after the flag is read, so at most one file object is
                        // held during the scan.
                        Marshal.ReleaseComObject(inLasFile);

                        if (isFileMissing)
                        {
                            ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "Input LAS Dataset is invalid. At least one LAS file is missing.", 0, Messages);
                            break;
                        }
                    }
                }
            }
            catch (Exception )
            {                
            }
        }

        /// <summary>
        /// Makes no changes, so the values reach the internal checks exactly as the user set them.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
        }

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
            {
                m_Parameters = ParameterInfo;
            }

            // UpdateParameters runs first, then the framework's checks on the cached definitions,
            // then UpdateMessages on the same message object that is returned.
            if (updateValues)
            {
                UpdateParameters(paramvalues, envMgr);
            }

            IGPMessages internalvalidate = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, internalvalidate);

            return internalvalidate;
        }
    }
}
