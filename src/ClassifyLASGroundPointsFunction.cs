/*
 * Implements a geoprocessing tool that classifies ground points in a LAS dataset. ParameterInfo
 * defines five inputs and a derived output. Validate and UpdateMessages check the chosen dataset
 * for missing files and for zLAS files, and Execute reads the parameters and the processing extent
 * and then calls Ground. Ground works through the selected LAS files and splits each file's area
 * into square tiles. It loads each buffered tile's points into a TIN and calls ClassifyLidarTin,
 * which seeds on the lowest point in each cell, floods over qualifying triangles, and grows the
 * surface with natural-neighbour or slope tests. Point ids accepted this way are written as class
 * 2, the LAS ground code, and leftover class 0 points become class 1.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.GeoDatabaseExtensions;


namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Holds no run state beyond the cached parameter array. Each Execute call works on its own
    /// local COM objects, so m_Parameters is the only field that changes after construction.
    /// </summary>
    public class ClassifyLASGroundPointsFunction : ESRI.ArcGIS.Geoprocessing.IGPFunction2
    {
        #region class private members
        /// <summary>
        /// Filled from ParameterInfo on the first Validate call and reused afterwards as the
        /// definitions passed to InternalValidate.
        /// </summary>
        private IArray m_Parameters = null;
        /// <summary>
        /// Created once in the constructor and shared by validation, value unpacking, layer
        /// decoding, dataset opening and message setting.
        /// </summary>
        private IGPUtilities m_GPUtilities = null;
        /// <summary>
        /// Returned by Name and also passed as the lookup key to the function factory in FullName,
        /// so the two stay consistent.
        /// </summary>
        private string m_ToolName = "ClassifyLASGroundPoints";
        /// <summary>
        /// Resolved to a full path next to the executing assembly by MetadataFile.
        /// </summary>
        private string m_metadatafile = "Ground.xml";
        /// <summary>
        /// Sentinel that Ground returns on success; Execute treats any other string returned by
        /// Ground as an error message.
        /// </summary>
        private string SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";

        public ClassifyLASGroundPointsFunction()
        {
            // get the utilities object for use with the other methods
            m_GPUtilities = new GPUtilitiesClass();
        }
        #endregion

        #region IGPFunction Implementation

        //--------------------All the GP Tool must implement--------------------------------
        // Identification methods
        public string Name              // Note: this value should match the prog id of the GP Tool
        { get { return m_ToolName; } }
        public string DisplayName       // This is the name that will show up in ArcToolBox
        { get { return "Classify LAS Ground Points"; } }
        /// <summary>
        /// Builds a new array on every read. Execute and UpdateMessages fetch values by position,
        /// so this order must stay in step with them: dataset 0, sample distance 1, Z threshold 2,
        /// entire-files flag 3, statistics flag 4, derived output 5.
        /// </summary>
        public IArray ParameterInfo     // This name and description info is used by other methods.  See below.
        {
            get
            {
                IArray parameters = new ArrayClass();
                // loaded las dataset for input
                IGPParameterEdit3 pary = new GPParameterClass();
                pary.DataType = new GPLasDatasetLayerTypeClass() as IGPDataType;    // *this type is a lasdataset layer
                pary.Value = new GPLasDatasetLayerClass() as IGPValue;              // *this is an lasdataset layer value
                pary.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pary.DisplayName = "Input LAS Dataset";
                pary.Name = "input_lasd";
                pary.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(pary);

                // Sample distance domain: values must be above 0, since the low limit is
                // exclusive, and the high limit is 10000 with its flag set to true.
                IGPDomain uintNumDom = new GPNumericDomainClass();
                (uintNumDom as IGPNumericDomain).LowLimit = 0;
                (uintNumDom as IGPNumericDomain).LowLimitInclusive = false;
                (uintNumDom as IGPNumericDomain).SetHighLimit(true, 10000);

                pary = new GPParameterClass();
                pary.DataType = new GPDoubleTypeClass() as IGPDataType;    // *this type is a double
                IGPValue pval = new GPDoubleClass() as IGPValue;    // *this is a double value
                (pval as IGPDouble).Value = 75;
                // The default of 75 is in dataset coordinate units; Ground uses it both as the
                // seed cell size and as the tile buffer.
                pary.Value = pval;
                pary.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pary.DisplayName = "Ground Sample Distance";
                pary.Name = "grnd_sample_dist";
                pary.Domain = uintNumDom;
                pary.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(pary);

                // Z threshold domain: above 0, with a high limit of 100.
                IGPDomain doubNumDom = new GPNumericDomainClass();
                (doubNumDom as IGPNumericDomain).LowLimit = 0;
                (doubNumDom as IGPNumericDomain).LowLimitInclusive = false;
                (doubNumDom as IGPNumericDomain).SetHighLimit(true, 100);

                pary = new GPParameterClass();
                pary.DataType = new GPDoubleTypeClass() as IGPDataType;    // *this type is a double
                pval = new GPDoubleClass() as IGPValue;    // *this is a double value
                (pval as IGPDouble).Value = 1.5;
                // The 1.5 default feeds both the flood filter's Z threshold and the insertion
                // threshold in ClassifyLidarTin.
                pary.Value = pval;
                pary.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pary.DisplayName = "Z Threshold";
                pary.Name = "z_thre";
                pary.Domain = doubNumDom;
                pary.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(pary);

                pary = new GPParameterClass();
                pary.DataType = new GPBooleanTypeClass() as IGPDataType;    // *this type is a boolean
                pary.Value = new GPBooleanClass() as IGPValue;              // *this is a boolean value
                pary.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pary.DisplayName = "Classify entire files intersected by processing extent";
                pary.Name = "classify_entire_files";
                // Optional, so the value can arrive empty; Execute checks IsEmpty before reading
                // it.
                pary.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(pary);

                pary = new GPParameterClass();
                pary.DataType = new GPBooleanTypeClass() as IGPDataType;    // *this type is a boolean
                IGPValue calcStatsDefault = new GPBooleanClass() as IGPValue;              // *this is a boolean value
                (calcStatsDefault as IGPBoolean).Value = true;
                // Statistics default to on. Execute reads this value without an IsEmpty check.
                pary.Value = calcStatsDefault;
                pary.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pary.DisplayName = "Calculate statistics";
                pary.Name = "calc_stats";
                pary.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(pary);


                //----------------------------------
                // Create output parameter and schema that depends on the Input LAS Dataset parameter
                IGPParameterEdit3 outpary = new GPParameterClass();
                outpary.DataType = new GPLasDatasetLayerTypeClass() as IGPDataType;
                outpary.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outpary.DisplayName = "Output LAS Dataset";
                outpary.Name = "output_lasd";
                // Derived, so the user never supplies it; it follows the input dataset through the
                // dependency below, and Execute sets no value on it.
                outpary.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;

                IGPSchema schema = new GPFeatureSchemaClass();
                // With CloneDependency true, the output's schema is taken from the input named in
                // AddDependency.
                schema.CloneDependency = true;
                outpary.Schema = schema;
                outpary.AddDependency("input_lasd");
                parameters.Add(outpary);


                return parameters;

            }
        }
        /// <summary>
        /// Follows the usual validation order. It first makes sure the definitions exist, then lets
        /// UpdateParameters adjust values and runs InternalValidate. Finally UpdateMessages adds
        /// tool-specific messages to the same message object that is returned.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Create/initialize m_Parameters if they have not already been created.
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            // If values should be updated, call UpdateParameters().
            if (updateValues)
                this.UpdateParameters(paramvalues, envMgr);

            // Call GPUtilities.InternalValidate().
            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // Call UpdateMessages().
            this.UpdateMessages(paramvalues, envMgr, validateMsgs);
            return validateMsgs;
        }

        /// <summary>
        /// Makes no changes, so values reach InternalValidate exactly as the user set them.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {

        }

        /// <summary>
        /// Inspects the dataset only when its parameter was altered. It adds an error if a
        /// referenced LAS file is missing and a warning if any file has a .zlas extension. Any
        /// exception while opening or reading the dataset is swallowed, so validation then shows
        /// only InternalValidate's messages.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            try
            {
                IGPParameter pInputGeomPram = paramvalues.get_Element(0) as IGPParameter;
                if (pInputGeomPram.Altered == true)
                {
                    IGPValue inputDS = m_GPUtilities.UnpackGPValue(pInputGeomPram);
                    ILasDataset lasDS;
                    // A dataset picked from disk arrives as a data element and is opened from its
                    // catalog path. Otherwise the value is a layer, and its dataset is taken from
                    // the decoded layer.
                    if (inputDS is DELasDataset)
                    {
                        String catPath = (inputDS as IDataElement).CatalogPath;
                        lasDS = new LasDatasetClass();
                        lasDS.Init(catPath);
                    }
                    else
                    {
                        ILasDatasetLayer lasDSL = m_GPUtilities.DecodeLayer(inputDS) as ILasDatasetLayer;
                        lasDS = lasDSL.Dataset;

                        // Only the layer wrapper is released here; lasDS stays in use and is
                        // released after the file loop.
                        Marshal.ReleaseComObject(lasDSL);
                    }
                    bool zLAS = false;

                    // The loop breaks at the first missing file, so the zLAS check covers only the
                    // files up to and including that one.
                    for (int i = 0; i < lasDS.FileCount; i++)
                    {
                        ILasFile lasFile = lasDS.get_File(i);

                        // Read before the COM file object is released below.
                        Boolean currentFile = lasFile.IsFileMissing;

                        // The compare ignores case, so .zlas, .ZLAS and mixed case all match. Once
                        // the flag is set, the remaining extension checks are skipped.
                        if (zLAS == false && String.Compare(System.IO.Path.GetExtension(lasFile.Name), ".ZLAS", true) == 0)
                            zLAS = true;

                        Marshal.ReleaseComObject(lasFile);

                        // One missing file is enough to put an error on the whole input.
                        if (currentFile == true)
                        {
                            (this.m_GPUtilities as IGPMessageManager).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "Input LAS Dataset is invalid. At least one LAS file is missing.", 0, Messages);
                            break;
                        }
                    }
                    // Added as a warning rather than an error, so the tool can still be run.
                    if (zLAS)
                        (this.m_GPUtilities as IGPMessageManager).SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152, "One or more zLAS files are referenced. Classification will fail if these are within the processing extent.", 0, Messages);
                    Marshal.ReleaseComObject(lasDS);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unpacks the five inputs by position, opens the dataset, picks the area of interest from
        /// the extent environment and runs Ground. Every failure path adds one error message and
        /// then throws. The finally block releases whichever COM objects were obtained, whether or
        /// not Ground succeeded.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel trackcancel, IGPEnvironmentManager envMgr, IGPMessages message)
        {
            IGPParameter inLas = paramvalues.get_Element(0) as IGPParameter;
            IGPValue lasValue = m_GPUtilities.UnpackGPValue(inLas);

            IGPParameter inGrndSampleDist = paramvalues.get_Element(1) as IGPParameter;
            IGPValue sampleDistValue = m_GPUtilities.UnpackGPValue(inGrndSampleDist);

            IGPParameter inThreshold = paramvalues.get_Element(2) as IGPParameter;
            IGPValue threValue = m_GPUtilities.UnpackGPValue(inThreshold);

            IGPParameter classifyEntireFilesParam = paramvalues.get_Element(3) as IGPParameter;
            IGPValue classifyEntireFilesValue = m_GPUtilities.UnpackGPValue(classifyEntireFilesParam);

            IGPParameter calcStats = paramvalues.get_Element(4) as IGPParameter;
            IGPValue calcStatsValue = m_GPUtilities.UnpackGPValue(calcStats);

            ILasDataset lasDS = null;
            double gsd, z_thre;
            bool allPointRecsIncluded = true, classifyProcExtOnly = true, calc_stats;

            IGPEnvironment envExtent = null;
            IGPValue envVal = null;
            IGPExtent ext;
            IEnvelope lasEnv = null, out_ext = null;
            esriGPExtentEnum ty;
            bool errorReported = false;

            try
            {
                // Unlike UpdateMessages, a data element is opened here through OpenDataset rather
                // than from its catalog path.
                if (lasValue is DELasDataset)
                {
                    lasDS = m_GPUtilities.OpenDataset(lasValue) as ILasDataset;
                }
                else
                {
                    ILasDatasetLayer lasDSL = m_GPUtilities.DecodeLayer(lasValue) as ILasDatasetLayer;
                    lasDS = lasDSL.Dataset;

                    Marshal.ReleaseComObject(lasDSL);
                }

                // Both doubles are required parameters, so they are read without an IsEmpty check.
                gsd = (sampleDistValue as IGPDouble).Value;
                z_thre = (threValue as IGPDouble).Value;

                // If the flag is left empty, classifyProcExtOnly stays true. That value reaches
                // Ground's parameter of the same name, so by default only the processing extent
                // is classified.
                if (!classifyEntireFilesValue.IsEmpty())
                    classifyProcExtOnly = !(classifyEntireFilesValue as IGPBoolean).Value;

                calc_stats = (calcStatsValue as IGPBoolean).Value;


                // The extent environment decides the area of interest. When it yields nothing
                // usable, the dataset extent is used and every file is processed.
                envExtent = envMgr.FindEnvironment("extent");
                envVal = envExtent.Value;


                // An IGPExtent counts only when its type is esriGPExtentValue and its text is not
                // empty; any other case leaves out_ext null.
                if (envVal is IGPExtent)
                {
                    ext = envVal as IGPExtent;
                    lasEnv = ext.GetExtent(out ty);

                    if (ty == esriGPExtentEnum.esriGPExtentValue && !(ext as IGPValue).GetAsText().Equals(""))
                    {
                        // Only the four corner coordinates are copied into a new envelope, which
                        // the finally block releases.
                        out_ext = new EnvelopeClass();
                        out_ext.XMin = lasEnv.XMin;
                        out_ext.XMax = lasEnv.XMax;
                        out_ext.YMin = lasEnv.YMin;
                        out_ext.YMax = lasEnv.YMax;

                        // With an explicit extent, Ground visits only files that touch it instead
                        // of every file.
                        allPointRecsIncluded = false;
                    }
                }
                else if (envVal is GPEnvelope)
                {
                    esriGPExtentEnum enumExtent;
                    // An envelope value is resolved through IGPUtilities2.GetExtent. A null result
                    // leaves out_ext null, so the dataset extent is used.
                    IEnvelope lasDSExtent = (m_GPUtilities as IGPUtilities2).GetExtent(envVal, out enumExtent);

                    if (lasDSExtent != null)
                    {
                        out_ext = new EnvelopeClass();
                        out_ext.XMin = lasDSExtent.XMin;
                        out_ext.XMax = lasDSExtent.XMax;
                        out_ext.YMin = lasDSExtent.YMin;
                        out_ext.YMax = lasDSExtent.YMax;

                        allPointRecsIncluded = false;
                    }
                }

                // Example: with no extent set, out_ext becomes the dataset extent and
                // allPointRecsIncluded stays true. Ground then processes every file, each clipped
                // to the dataset extent.
                if (out_ext == null)
                    out_ext = lasDS.Extent;

                // allPointRecsIncluded is passed as Ground's editAllFiles argument.
                string result = Ground(lasDS, out_ext, gsd, z_thre, classifyProcExtOnly, allPointRecsIncluded, calc_stats, message, trackcancel);
                // Ground catches its own exceptions and returns their message, so failure is
                // detected by comparing the result with the sentinel.
                if (result.Equals(SUCCESS_MSG) == false)
                {
                    // Records that the message was added, so the catch below does not add a
                    // second, generic one for the bare exception thrown next.
                    errorReported = true;
                    message.AddError(100, result);
                    throw new Exception();
                }
            }
            catch (Exception exc)
            {
                if (!errorReported)
                    message.AddError(100, exc.Message);
                // A new exception is thrown so the geoprocessing framework sees the run as failed;
                // the detail is already in the messages.
                throw new Exception();
            }
            finally
            {
                // Each reference is released only if it was set, since a failure can happen before
                // any of them is assigned.
                if (envExtent != null)
                    Marshal.ReleaseComObject(envExtent);
                if (envVal != null)
                    Marshal.ReleaseComObject(envVal);
                if (out_ext != null)
                    Marshal.ReleaseComObject(out_ext);
                if (lasEnv != null)
                    Marshal.ReleaseComObject(lasEnv);
                if (lasDS != null)
                    Marshal.ReleaseComObject(lasDS);
            }
            return;
        }

        /// <summary>
        /// Classifies ground one LAS file at a time and returns SUCCESS_MSG or the message of the
        /// exception that stopped it. For each file it processes, it tiles the area and loads each
        /// tile's points plus a buffer into a new TIN. ClassifyLidarTin collects the ids of ground
        /// points in that tile, and those ids are written as class 2. Afterwards, class 0 points in
        /// the file, or only those inside the clipped area, become class 1.
        /// </summary>
        private string Ground(ILasDataset lasDS, IEnvelope aoi, double groundSampleDist, double zThreshold, bool classifyProcExtOnly, bool editAllFiles, bool calcStats, IGPMessages message, ITrackCancel trackCancel)
        {
            // process params

            int chunkSize = 5000,
            numLASFilesToProcess = 0,
            numLASFilesProcessed = 0;

            #region other variables
            // misc variables
            ILasPointEdit lasFileEditor = lasDS as ILasPointEdit;

            ILasPointCloud lasPointCloud = lasDS as ILasPointCloud;

            // The point filter's Returns list holds the single value 256, and that filter is used
            // for every tile query.
            ILongArray m_returns = new LongArrayClass();

            IEnvelope chunkAOI = new EnvelopeClass();

            ILasFilter plasFilter = new LasFilterClass();

            ILasFilter groundFilter = new LasFilterClass();

            ILongArray m_pointFileIds = new LongArrayClass();
            IDoubleArray m_pointIds = new DoubleArrayClass();
            IDoubleArray editPointIDs = new DoubleArrayClass();

            ILongArray groundClasses = new LongArrayClass();
            ILongArray newGroundClasses = new LongArrayClass();

            ILasFile file;
            IEnvelope fileExtent;
            IRelationalOperator relationalOp;

            IProgressor progressor = null;
            // workingBuffer has chunkSize slots, matching the largest number of points one Next
            // call returns.
            WKSPointZ[] workingBuffer = new WKSPointZ[chunkSize];
            // The enum's default value is passed for all three flag arguments of every
            // EditClassCodeByClass call.
            esriLasClassFlagEditType keepFlag = default(esriLasClassFlagEditType);
            #endregion

            bool addSeedNodes = true;
            bool connectAdjacentNodes = true;
            bool nnCheck = false;
            double dSlopeThreshold = -1;

            try
            {
                double rawNativeXYSpacing, nativeZSpacing, nativeXYSpacing;
                lasPointCloud.EstimatePointSpacing(aoi, out rawNativeXYSpacing, out nativeZSpacing, out nativeXYSpacing);

                double dZThreshold = zThreshold;
                double dZThreAdd = 35;

                m_returns.Add(256);
                plasFilter.Returns = m_returns;

                groundClasses.Add(0);       // created, never classified
                newGroundClasses.Add(1);    // unclassified
                // groundFilter later selects only points that are still class 0 after
                // classification.
                groundFilter.ClassCodes = groundClasses;

                // When every file is edited, the count is the file total. Otherwise only files
                // whose extent is not disjoint from aoi are counted, which matches the main loop's
                // test so the progress range fits.
                if (editAllFiles)
                    numLASFilesToProcess = lasDS.FileCount;
                else
                {
                    for (int i = 0; i < lasDS.FileCount; ++i)
                    {
                        file = lasDS.get_File(i);
                        fileExtent = file.Extent;
                        relationalOp = fileExtent as IRelationalOperator;
                        if (relationalOp.Disjoint(aoi) == false)
                            numLASFilesToProcess += 1;
                        Marshal.ReleaseComObject(fileExtent);
                        Marshal.ReleaseComObject(file);
                    }
                }

                #region setup progress bar
                // The progressor steps by one per processed file, up to the count just computed.
                progressor = trackCancel.Progressor;
                (progressor as IStepProgressor).StepValue = 1;
                (progressor as IStepProgressor).MaxRange = numLASFilesToProcess;
                progressor.Show();
                #endregion

                // Index j is also the file id compared against each retrieved point's file id and
                // passed to the edit calls.
                for (int j = 0; j < lasDS.FileCount; ++j)
                {
                    Boolean bRet;
                    int fileNumLASPointsRetrieved;
                    IEnvelope fileAOI = null;

                    file = lasDS.get_File(j);

                    fileExtent = file.Extent;
                    relationalOp = fileExtent as IRelationalOperator;

                    // Files disjoint from aoi are skipped unless editAllFiles is set. A skipped
                    // file's extent and COM object are still released at the end of the iteration.
                    if (editAllFiles || relationalOp.Disjoint(aoi) == false)
                    {
                        // tinWidth is sqrt(2,500,000) ≈ 1581.14 times the estimated spacing, so a
                        // square tile holds about 2,500,000 points at that spacing. For example, a
                        // spacing of 0.5 gives tiles about 790.6 units wide. The buffer equals the
                        // ground sample distance.
                        double tinWidth = Math.Sqrt(2500000) * nativeXYSpacing, bufferForTiling = groundSampleDist;

                        // In whole-file mode the tiles cover the full file extent; otherwise they
                        // cover aoi clipped to the file.
                        if (classifyProcExtOnly == false)
                            fileAOI = fileExtent;
                        else
                        {
                            // Example: aoi X 100–500 and file X 300–900 give a clipped X range of
                            // 300–500, and Y is clamped the same way. The clone leaves aoi
                            // unchanged for the other files.
                            fileAOI = (aoi as IClone).Clone() as IEnvelope;
                            if (fileAOI.XMin < fileExtent.XMin)
                                fileAOI.XMin = fileExtent.XMin;
                            if (fileAOI.YMin < fileExtent.YMin)
                                fileAOI.YMin = fileExtent.YMin;
                            if (fileAOI.XMax > fileExtent.XMax)
                                fileAOI.XMax = fileExtent.XMax;
                            if (fileAOI.YMax > fileExtent.YMax)
                                fileAOI.YMax = fileExtent.YMax;
                        }

                        // Tiles start at the lower-left corner of fileAOI and step by tinWidth;
                        // the clamps below shorten the last row and column.
                        for (double x = fileAOI.XMin; x < fileAOI.XMax; x += tinWidth)
                        {
                            for (double y = fileAOI.YMin; y < fileAOI.YMax; y += tinWidth)
                            {
                                ITinEdit tinEdit = new TinClass();

                                double x2 = x + tinWidth;
                                // x2 is cut at aoi only in processing-extent mode, and always at
                                // the file edge.
                                if (classifyProcExtOnly && x2 > aoi.XMax)
                                    x2 = aoi.XMax;
                                if (x2 > fileExtent.XMax)
                                    x2 = fileExtent.XMax;

                                double y2 = y + tinWidth;
                                if (classifyProcExtOnly && y2 > aoi.YMax)
                                    y2 = aoi.YMax;
                                if (y2 > fileExtent.YMax)
                                    y2 = fileExtent.YMax;

                                // The tile is widened by the buffer on every side, so the TIN near
                                // its edges includes neighbouring points, including points from
                                // other files.
                                chunkAOI.PutCoords(x - bufferForTiling, y - bufferForTiling, x2 + bufferForTiling, y2 + bufferForTiling);
                                plasFilter.AreaOfInterest = chunkAOI;

                                ITinAdvanced2 tinAdv = tinEdit as ITinAdvanced2;

                                tinEdit.InitNew(chunkAOI);

                                // The dataset-level point cloud returns points from every file
                                // inside the filter area, not only from file j.
                                IEnumLasPoint lasPts = lasPointCloud.GetLasPoints(null, plasFilter as ILasPointFilter, 1.0, 1.0);

                                // Each Next call fills workingBuffer with up to chunkSize points,
                                // plus parallel arrays of file ids and point ids. The loop below
                                // stops when a call returns zero points.
                                lasPts.Next(chunkSize, out fileNumLASPointsRetrieved, out workingBuffer[0], null, m_pointFileIds, m_pointIds);

                                while (fileNumLASPointsRetrieved > 0)
                                {
                                    for (int i = 0; i < fileNumLASPointsRetrieved; i++)
                                    {
                                        WKSPointZ tempPoint = workingBuffer[i];

                                        int pointID = (int)m_pointIds.get_Element(i);

                                        // Only points of file j carry their point id as TIN tag.
                                        // Other points get tag 0, so they shape the surface, but
                                        // ClassifyLidarTin records only positive tags and never
                                        // reports them.
                                        if (m_pointFileIds.get_Element(i) == j)
                                            tinEdit.AddWKSPointZ(ref tempPoint, pointID);
                                        else
                                            tinEdit.AddWKSPointZ(ref tempPoint, 0);
                                    }
                                    lasPts.Next(chunkSize, out fileNumLASPointsRetrieved, out workingBuffer[0], null, m_pointFileIds, m_pointIds);
                                }
                                // After loading, chunkAOI is reset to the unbuffered tile, so
                                // ClassifyLidarTin records ids only for points inside it. Buffer
                                // points can be recorded only by a tile that contains them.
                                chunkAOI.PutCoords(x, y, x2, y2);

                                try
                                {
                                    // The three negative tags mark seed, flooded and inserted
                                    // nodes. addSeedNodes, connectAdjacentNodes and nnCheck switch
                                    // on the flood, natural-neighbour and slope stages in that
                                    // order, and dSlopeThreshold of -1 turns off the flood
                                    // filter's slope test. An exception in one tile is swallowed,
                                    // so ids gathered before the failure are kept and the next
                                    // tile proceeds.
                                    ClassifyLidarTin(tinAdv, chunkAOI, -1, -2, -3, groundSampleDist, zThreshold, dSlopeThreshold, addSeedNodes, connectAdjacentNodes, nnCheck, dZThreshold, dZThreAdd, editPointIDs);
                                }
                                catch (Exception)
                                {
                                }

                                // Ids are flushed to class 2 once more than 100000 have gathered,
                                // which bounds the list's size across the tiles of a large file.
                                if (editPointIDs.Count > 100000)
                                {
                                    lasFileEditor.EditClassCodeByClass(j, editPointIDs, 2, keepFlag, keepFlag, keepFlag, out bRet);
                                    editPointIDs.RemoveAll();
                                }

                                if (lasPts != null)
                                    Marshal.ReleaseComObject(lasPts);
                                if (tinEdit != null)
                                    Marshal.ReleaseComObject(tinEdit);
                            }
                        }
                        // Writes this file's remaining ids, so none carry over to the next file
                        // index.
                        if (editPointIDs.Count > 0)
                        {
                            lasFileEditor.EditClassCodeByClass(j, editPointIDs, 2, keepFlag, keepFlag, keepFlag, out bRet);
                            editPointIDs.RemoveAll();
                        }

                        // Whole-file mode changes every class 0 point of file j to class 1 in one
                        // call.
                        if (classifyProcExtOnly == false)
                            lasFileEditor.ChangeClassCode(null, j, groundClasses, newGroundClasses, false);
                        else
                        {
                            // Processing-extent mode limits the change to class 0 points inside
                            // fileAOI; class 0 points outside it are left as they are.
                            groundFilter.AreaOfInterest = fileAOI;
                            IEnumLasPoint classifiedGroundPts = lasPointCloud.GetLasPoints(null, groundFilter as ILasPointFilter, 1.0, 1.0);

                            // The ids are collected in chunks and written as class 1 after each
                            // chunk, so editPointIDs is empty again when the next file starts.
                            classifiedGroundPts.Next(chunkSize, out fileNumLASPointsRetrieved, out workingBuffer[0], null, m_pointFileIds, m_pointIds);
                            while (fileNumLASPointsRetrieved > 0)
                            {

                                for (int i = 0; i < fileNumLASPointsRetrieved; ++i)
                                {
                                    // The query spans all files, so ids from other files are
                                    // dropped before file j is edited.
                                    if (m_pointFileIds.get_Element(i) == j)
                                    {
                                        editPointIDs.Add(m_pointIds.get_Element(i));
                                    }
                                }
                                if (editPointIDs.Count > 0)
                                {
                                    lasFileEditor.EditClassCodeByClass(j, editPointIDs, 1, keepFlag, keepFlag, keepFlag, out bRet);
                                    editPointIDs.RemoveAll();
                                }
                                classifiedGroundPts.Next(chunkSize, out fileNumLASPointsRetrieved, out workingBuffer[0], null, m_pointFileIds, m_pointIds);
                            }
                            Marshal.ReleaseComObject(classifiedGroundPts);
                        }

                        if (fileAOI != null)
                            Marshal.ReleaseComObject(fileAOI);
                        (progressor as IStepProgressor).Position = numLASFilesProcessed + 1;
                        // The position set just above uses this counter plus one, so after the
                        // last processed file it equals MaxRange.
                        ++numLASFilesProcessed;
                    }
                    if (fileExtent != null)
                        Marshal.ReleaseComObject(fileExtent);
                    if (file != null)
                        Marshal.ReleaseComObject(file);
                }

                // Statistics are computed after all edits so they reflect the new class codes, and
                // Save stores them with the dataset.
                if (calcStats)
                {
                    ILongArray statsIndex;
                    ((ILasDatasetEdit)lasDS).CalculateStatistics(null, false, out statsIndex);
                    ((ILasDatasetEdit)lasDS).Save();
                    Marshal.ReleaseComObject(statsIndex);
                }

                return SUCCESS_MSG;
            }
            catch (Exception exc)
            {
                // Any exception, including one from the statistics step, becomes the returned
                // message instead of propagating.
                return exc.Message;
            }
            finally
            {
                #region Release all references
                // Placed in finally so both success and failure free these objects; GC.Collect
                // then lets the runtime clean up the remaining wrappers.
                Marshal.ReleaseComObject(m_returns);
                Marshal.ReleaseComObject(chunkAOI);
                Marshal.ReleaseComObject(plasFilter);
                Marshal.ReleaseComObject(groundFilter);
                Marshal.ReleaseComObject(m_pointFileIds);
                Marshal.ReleaseComObject(m_pointIds);
                Marshal.ReleaseComObject(editPointIDs);
                Marshal.ReleaseComObject(groundClasses);
                Marshal.ReleaseComObject(newGroundClasses);
                #endregion
                GC.Collect();
            }
        }

        /// <summary>
        /// Finds ground nodes in one tile TIN and appends to pointIDsFile the positive tags of
        /// those inside chunkAOI. First, the lowest node in each groundSampleDist cell becomes a
        /// seed and may flood to connected triangles that pass the ground filter. Seeds and flooded
        /// nodes go into a separate seed TIN. Natural-neighbour and slope passes then keep adding
        /// nodes near or below that surface until a pass adds none. Accepted nodes get the negative
        /// tags passed in, which keeps them out of later enumerations.
        /// </summary>
        private void ClassifyLidarTin(ITinAdvanced2 inTinAdv, IEnvelope chunkAOI, int groundTagSeed, int groundTagFlood, int groundTagInsert,
        double groundSampleDist, double zThresholdFlood, double slopeThresholdFlood,
        bool floodClassifier, bool nnClassifier, bool zsClassifier, double zThresholdInsert, double slopeThreshInsert, IDoubleArray pointIDsFile)
        {
            int propertyID;
            int[] pointSet = new int[3];
            double tinXMin, tinYMin, tinXMax, tinYMax;

            double xMin, yMin, xMax, yMax;
            bool loop;

            ITinAdvanced3 tinAdv3 = (ITinAdvanced3)inTinAdv;
            ITinSelection tinSel = (ITinSelection)inTinAdv;
            ITinEdit tinEdit = (ITinEdit)inTinAdv;


            // seedTin holds only nodes accepted as ground and serves as the reference surface for
            // the insertion passes.
            ITinEdit seedTinEdit = new TinClass();
            ITinTriangle tri = new TinTriangleClass();
            ITinNode tinNode = new TinNodeClass();
            ITinNode tinNode1 = new TinNodeClass();
            ITinFilter tinFilter;
            ITinValueFilter tinAttFilter = new TinValueFilterClass();
            // Triangles pass the flood filter by meeting its Z threshold; its slope test is
            // enabled only for a positive slope threshold.
            ITriangleGroundFilter tgf = new TriangleGroundFilter();

            IPoint tPoint = new PointClass();
            IPoint testPoint = new PointClass();
            IPoint currentPoint = new PointClass();
            IEnvelope pointsEnvelope = inTinAdv.Extent;

            IEnvelope cellEnv = new EnvelopeClass();
            ILongArray triNodeIndices = new LongArrayClass();

            // Corners of the unbuffered tile, used to decide which accepted nodes get their ids
            // recorded.
            chunkAOI.QueryCoords(out xMin, out yMin, out xMax, out yMax);

            // With fewer than four data nodes, nothing is classified and no ids are added.
            if (inTinAdv.DataNodeCount < 4)
                return;

            pointsEnvelope.QueryCoords(out tinXMin, out tinYMin, out tinXMax, out tinYMax);

            tgf.Tag = groundTagFlood;
            tgf.SlopeThreshold = slopeThresholdFlood;
            tgf.ZThreshold = zThresholdFlood;
            tgf.IncludeSlope = slopeThresholdFlood > 0;
            tinFilter = tgf as ITinFilter;
            tinFilter.DataElementsOnly = true;
            // Node selection marks nodes already handled by seeding or flooding, so the flood step
            // tags each node only once.
            tinSel.ClearSelection(esriTinElementType.esriTinNode);

            // Creates a TIN as the seedTinSurface
            seedTinEdit.InitNew(pointsEnvelope);
            ITinAdvanced2 seedTin = (ITinAdvanced2)seedTinEdit;
            ISurface interpTinSurface = (ISurface)seedTin;

            // Cells cover the whole TIN extent, including the buffer. Example: a TIN spanning 0–10
            // with a distance of 4 gives cells starting at 0, 4 and 8, the last reaching 12.
            for (double ty = tinYMin; ty < tinYMax; ty += groundSampleDist)
            {
                for (double tx = tinXMin; tx < tinXMax; tx += groundSampleDist)
                {
                    cellEnv.PutCoords(tx, ty, tx + groundSampleDist, ty + groundSampleDist);

                    IEnumTinNode nodeEnum = inTinAdv.MakeNodeEnumerator(cellEnv, 2, null);
                    nodeEnum.QueryNext(tinNode);

                    int seedNodeIndex = 0;

                    // An empty cell adds no seed.
                    if (tinNode.IsEmpty == false)
                    {
                        double minSeedZ = 999999999;

                        // find minimum seed point in the current tile
                        while (tinNode.IsEmpty == false)
                        {
                            if (tinNode.Z < minSeedZ)
                            {
                                minSeedZ = tinNode.Z;
                                seedNodeIndex = tinNode.Index;
                            }
                            nodeEnum.QueryNext(tinNode);
                        }

                        // add seed point from the tile to the smaller scale tin
                        inTinAdv.QueryElementAsGeometry(esriTinElementType.esriTinNode, seedNodeIndex, tPoint);

                        // The seed is tagged and added to the seed TIN even when it lies in the
                        // buffer; only the recording of its id depends on the tile bounds.
                        if (tPoint.X >= xMin && tPoint.X <= xMax && tPoint.Y >= yMin && tPoint.Y <= yMax)
                        {
                            propertyID = inTinAdv.GetNodeTagValue(seedNodeIndex);

                            if (propertyID > 0)
                                pointIDsFile.Add(propertyID);
                        }

                        // A negative tag puts the node outside tinAttFilter's 0 to 2000000000
                        // range, so the insertion passes skip it.
                        tinEdit.SetNodeTagValue(seedNodeIndex, groundTagSeed);

                        tinSel.SetSelected(seedNodeIndex, esriTinElementType.esriTinNode, esriTinSelectionType.esriTinAdd);

                        seedTinEdit.AddPointZ(tPoint, groundTagSeed);

                        // The triangle holding the seed is tested first. If it fails, the
                        // triangles around the matching corner are tried, and the first one that
                        // passes is used.
                        if (floodClassifier)
                        {
                            int tlIndex = inTinAdv.FindTriangleIndex(tPoint);
                            inTinAdv.QueryTriangle(tlIndex, tri);
                            bool bValid = tinFilter.CanPass(tri);
                            if (!bValid)
                            {
                                int[] pointSet1 = new int[3];
                                inTinAdv.QueryTriangleNodeIndices(tri.Index, out pointSet1[0], out pointSet1[1], out pointSet1[2]);
                                for (int i = 0; i <= 2; i++)
                                {
                                    if (pointSet1[i] == seedNodeIndex)
                                    {
                                        //Get Triangles Around Node
                                        tinAdv3.QueryElementIndicesAroundNode(esriTinElementType.esriTinTriangle, i, tri.Index, triNodeIndices);
                                        break;
                                    }
                                }
                                for (int k = 0; k < triNodeIndices.Count; k++)
                                {
                                    inTinAdv.QueryTriangle(triNodeIndices.get_Element(k), tri);
                                    bValid = tinFilter.CanPass(tri);
                                    if (bValid)
                                        break;
                                }
                            }

                            // ExtractPolygon gathers the triangles reachable from tri that pass
                            // the same filter. Each is tagged, and its unselected nodes are
                            // accepted as ground.
                            if (bValid)
                            {
                                ITinPolygon tp = inTinAdv.ExtractPolygon(tri, tgf as ITinFilter, true);
                                IEnumTinTriangle triEnum = tp.AsTriangles();
                                triEnum.QueryNext(tri);
                                while (tri.IsEmpty == false)
                                {
                                    tinEdit.SetTriangleTagValue(tri.Index, groundTagFlood);

                                    inTinAdv.QueryTriangleNodeIndices(tri.Index, out pointSet[0], out pointSet[1], out pointSet[2]);
                                    for (int i = 0; i <= 2; i++)
                                    {
                                        if (tinSel.IsSelected(pointSet[i], esriTinElementType.esriTinNode) == false)
                                        {
                                            inTinAdv.QueryElementAsGeometry(esriTinElementType.esriTinNode, pointSet[i], currentPoint);

                                            // Flooded nodes join the seed TIN only when a later
                                            // pass will use it.
                                            if (nnClassifier | zsClassifier)
                                                seedTinEdit.AddPointZ(currentPoint, groundTagFlood);

                                            if (currentPoint.X >= xMin && currentPoint.X <= xMax && currentPoint.Y >= yMin && currentPoint.Y <= yMax)
                                            {
                                                propertyID = inTinAdv.GetNodeTagValue(pointSet[i]);

                                                if (propertyID > 0)
                                                    pointIDsFile.Add(propertyID);
                                            }

                                            tinEdit.SetNodeTagValue(pointSet[i], groundTagFlood);

                                            tinSel.SetSelected(pointSet[i], esriTinElementType.esriTinNode, esriTinSelectionType.esriTinAdd);
                                        }
                                    }
                                    triEnum.QueryNext(tri);
                                }
                                if (tp != null)
                                    Marshal.FinalReleaseComObject(tp);
                                if (triEnum != null)
                                    Marshal.FinalReleaseComObject(triEnum);
                            }
                        }
                    }
                    if (nodeEnum != null)
                        Marshal.FinalReleaseComObject(nodeEnum);
                }
            }

            // The attribute filter keeps nodes tagged 0 to 2000000000, the ones not yet tagged
            // negative. Each insertion pass therefore enumerates only unclassified nodes,
            // including buffer points and other-file points with tag 0.
            tinAttFilter.ActiveBound = esriTinBoundType.esriTinCompleteBound;
            tinAttFilter.LowerBound = 0;
            tinAttFilter.UpperBound = 2000000000;

            if (nnClassifier)
            {
                // pointsEnvelope, first taken from the TIN extent, is reused to collect the bounds
                // of the nodes inserted in each pass.
                pointsEnvelope.SetEmpty();

                loop = true;
                // Repeats while a pass inserts at least one node, since each insertion changes the
                // seed surface and may let more nodes pass.
                while (loop)
                {
                    // reset loop value
                    loop = false;

                    // new interpolation tin enumerator         
                    IEnumTinNode tinNodeEnum1;
                    // The first pass scans the whole TIN. Later passes scan only the area of the
                    // previous pass's insertions when it is under half the TIN's width and height,
                    // and the whole TIN otherwise. The envelope is emptied so the new pass
                    // collects its own.
                    if (pointsEnvelope.IsEmpty == true)
                        tinNodeEnum1 = inTinAdv.MakeNodeEnumerator(null, 2, tinAttFilter as ITinFilter);
                    else if (pointsEnvelope.Width < inTinAdv.Extent.Width * .5 && pointsEnvelope.Height < inTinAdv.Extent.Height * .5)
                    {
                        tinNodeEnum1 = inTinAdv.MakeNodeEnumerator(pointsEnvelope, 2, tinAttFilter as ITinFilter);
                        pointsEnvelope.SetEmpty();
                    }
                    else
                    {
                        tinNodeEnum1 = inTinAdv.MakeNodeEnumerator(null, 2, tinAttFilter as ITinFilter);
                        pointsEnvelope.SetEmpty();
                    }
                    tinNodeEnum1.QueryNext(tinNode1);
                    while (tinNode1.IsEmpty == false)
                    {
                        inTinAdv.QueryNodeAsPoint(tinNode1.Index, testPoint);
                        double zInterp = seedTin.GetNaturalNeighborZ(testPoint.X, testPoint.Y);

                        // A node outside the seed TIN's data area interpolates to a void Z and
                        // waits for the surface to reach it in a later pass.
                        if (seedTin.IsVoidZ(zInterp) != true)
                        {
                            // compare z-values to determine which points should be part of the seed tin
                            double dzNN = zInterp - tinNode1.Z;
                            // Example with threshold 1.5 and surface Z 100: node Z 101 gives dz -1
                            // and is inserted, Z 102 gives -2 and is not, and Z 97 gives 3 and is
                            // inserted because it lies below the surface.
                            if (Math.Abs(dzNN) < zThresholdInsert || dzNN > 0)
                            {
                                //insert into the seed tin
                                seedTinEdit.AddPointZ(testPoint, groundTagInsert);

                                if (testPoint.X >= xMin && testPoint.X <= xMax && testPoint.Y >= yMin && testPoint.Y <= yMax)
                                {
                                    propertyID = tinNode1.TagValue;
                                    if (propertyID > 0)
                                        pointIDsFile.Add(propertyID);
                                }
                                tinEdit.SetNodeTagValue(tinNode1.Index, groundTagInsert);
                                // adjust extent envelope
                                pointsEnvelope.Union(testPoint.Envelope);
                                loop = true;
                            }
                        }
                        tinNodeEnum1.QueryNext(tinNode1);
                    }
                    Marshal.ReleaseComObject(tinNodeEnum1);
                }
            }

            // Uses the same pass structure as the natural-neighbour stage, but a node above the
            // seed surface must also pass an angle test.
            if (zsClassifier)
            {
                pointsEnvelope.SetEmpty();

                loop = true;
                IVector3D fromVector = new Vector3DClass();
                IVector3D toVector = new Vector3DClass();

                while (loop)
                {
                    // reset loop value
                    loop = false;

                    // new interpolation tin enumerator         
                    IEnumTinNode tinNodeEnum1;
                    if (pointsEnvelope.IsEmpty == true)
                        tinNodeEnum1 = inTinAdv.MakeNodeEnumerator(null, 2, tinAttFilter as ITinFilter);
                    else if (pointsEnvelope.Width < inTinAdv.Extent.Width * .5 && pointsEnvelope.Height < inTinAdv.Extent.Height * .5)
                    {
                        tinNodeEnum1 = inTinAdv.MakeNodeEnumerator(pointsEnvelope, 2, tinAttFilter as ITinFilter);
                        pointsEnvelope.SetEmpty();
                    }
                    else
                    {
                        tinNodeEnum1 = inTinAdv.MakeNodeEnumerator(null, 2, tinAttFilter as ITinFilter);
                        pointsEnvelope.SetEmpty();
                    }
                    tinNodeEnum1.QueryNext(tinNode1);
                    while (tinNode1.IsEmpty == false)
                    {
                        ITinTriangle t;
                        double zInterp;
                        // angleDiff starts above the threshold, so a node whose dz falls in no
                        // branch below fails the angle part of the test.
                        double angleDiff = slopeThreshInsert + 1;

                        inTinAdv.QueryNodeAsPoint(tinNode1.Index, testPoint);
                        t = seedTin.FindTriangle(testPoint);
                        // Only nodes inside the seed TIN's data area are tested; the rest wait for
                        // the surface to grow.
                        if (t.IsInsideDataArea == true)
                        {
                            zInterp = interpTinSurface.GetElevation(testPoint);
                            double dzNS = testPoint.Z - zInterp;
                            // Example with insert threshold 1.5: dz 0.5 computes the angle, dz
                            // 0.0005 sets angleDiff to 0 and is accepted, and dz 3 keeps the
                            // initial angleDiff and is rejected. A dz above 999999 also gets the
                            // -9999 tag, which drops the node from later passes.
                            if (dzNS > 0.001 && dzNS < zThresholdInsert)
                                angleDiff = MaxAngleDifference(t, testPoint, zInterp, fromVector, toVector);
                            else if (dzNS <= 0.001)
                                angleDiff = 0;
                            else if (dzNS > 999999)
                                // set flag
                                tinEdit.SetNodeTagValue(tinNode1.Index, -9999);


                            if (dzNS <= 0 || (dzNS > 0 && dzNS < zThresholdInsert && angleDiff < slopeThreshInsert))
                            {
                                //insert into the seed tin
                                seedTinEdit.AddPointZ(testPoint, groundTagInsert);

                                if (testPoint.X >= xMin && testPoint.X <= xMax && testPoint.Y >= yMin && testPoint.Y <= yMax)
                                {
                                    propertyID = tinNode1.TagValue;
                                    if (propertyID > 0)
                                        pointIDsFile.Add(propertyID);
                                }
                                tinEdit.SetNodeTagValue(tinNode1.Index, groundTagInsert);
                                // adjust extent envelope
                                pointsEnvelope.Union(testPoint.Envelope);
                                loop = true;
                            }
                        }

                        tinNodeEnum1.QueryNext(tinNode1);
                        // The triangle from FindTriangle is released on every iteration, after the
                        // next node has been queried.
                        Marshal.ReleaseComObject(t);
                    }
                    Marshal.ReleaseComObject(tinNodeEnum1);
                }
                // The two vectors are shared by every MaxAngleDifference call in this stage and
                // freed once it ends.
                Marshal.ReleaseComObject(fromVector);
                Marshal.ReleaseComObject(toVector);
            }

            #region Release all references

            // Released in one block at the end; the early return for small TINs skips this block.
            Marshal.ReleaseComObject(pointsEnvelope);
            Marshal.ReleaseComObject(cellEnv);
            Marshal.ReleaseComObject(seedTinEdit);
            Marshal.ReleaseComObject(tri);
            Marshal.ReleaseComObject(tinNode);
            Marshal.ReleaseComObject(tinNode1);
            Marshal.ReleaseComObject(tinAttFilter);
            Marshal.ReleaseComObject(tgf);
            Marshal.ReleaseComObject(tPoint);
            Marshal.ReleaseComObject(testPoint);
            Marshal.ReleaseComObject(currentPoint);
            Marshal.ReleaseComObject(triNodeIndices);
            #endregion
        }

        /// <summary>
        /// For each corner of t, compares the direction from the corner to the point at its real Z
        /// with the direction to the same XY at the interpolated Z, and returns the largest of the
        /// three angles. The angle grows as the point rises above the triangle. v1 and v2 are the
        /// caller's reusable buffers.
        /// </summary>
        private double MaxAngleDifference(ITinTriangle t, IPoint pt, double interpZ, IVector3D v1, IVector3D v2)
        {
            WKSPointZ[] triangleNodePoints = new WKSPointZ[3];
            t.QueryVertices(out triangleNodePoints[0], out triangleNodePoints[1], out triangleNodePoints[2]);


            // Starts at -1, so the first angle that is not NaN replaces it; Math.Acos yields
            // values from 0 to pi.
            double maxAngle = -1;

            for (int a = 0; a <= 2; a++)
            {
                v1.SetComponents(pt.X - triangleNodePoints[a].X, pt.Y - triangleNodePoints[a].Y, pt.Z - triangleNodePoints[a].Z);
                v2.SetComponents(pt.X - triangleNodePoints[a].X, pt.Y - triangleNodePoints[a].Y, interpZ - triangleNodePoints[a].Z);
                double angle = AngleBetweenVectors(v1, v2, true);
                if (angle > maxAngle)
                    maxAngle = angle;
            }
            return maxAngle;
        }

        /// <summary>
        /// Returns radians from Math.Acos. With normalize set, the dot product is divided by both
        /// magnitudes; without it, both vectors must already be unit length for the result to be an
        /// angle.
        /// </summary>
        private double AngleBetweenVectors(IVector3D v1, IVector3D v2, bool normalize)
        {
            if (normalize)
                return Math.Acos(v1.DotProduct(v2) / (v1.Magnitude * v2.Magnitude));
            else
                return Math.Acos(v1.DotProduct(v2));
        }

        // get other info
        public ESRI.ArcGIS.esriSystem.IName FullName
        {
            get
            {
                // Looks the tool up by m_ToolName in this assembly's function factory, so that
                // factory must recognise the name.
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                return (IName)functionFactory.GetFunctionName(m_ToolName);
            }

        }
        /// <summary>
        /// No custom renderer for any parameter.
        /// </summary>
        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }
        /// <summary>
        /// No help context or help file is provided.
        /// </summary>
        public int HelpContext { get { return 0; } }
        public string HelpFile { get { return ""; } }

        /// <summary>
        /// Tries product levels in order from Advanced to ArcServer. For the first one on which the
        /// 3D Analyst extension is available, it initializes that product and checks out the
        /// extension. It returns false without initializing anything when none qualifies.
        /// </summary>
        public bool IsLicensed()
        {
            Boolean Licensed = false;
            esriLicenseStatus status = esriLicenseStatus.esriLicenseAvailable;

            IAoInitialize aoInit = new AoInitializeClass();
            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                Licensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                Licensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                Licensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                Licensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                Licensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                Licensed = true;
            }

            return Licensed;
        }
        /// <summary>
        /// Builds the path from the executing assembly's folder, so Ground.xml must sit beside the
        /// assembly.
        /// </summary>
        public string MetadataFile
        {
            get
            {
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }
        /// <summary>
        /// Returning null supplies no custom dialog class.
        /// </summary>
        public UID DialogCLSID
        {
            get
            {
                return null;
            }
        }
        #endregion

    }
}
