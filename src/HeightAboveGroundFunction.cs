/*
 * Reassigns LAS point class codes by height above a ground surface, as a geoprocessing tool.
 * ParameterInfo defines seven parameters, and Execute reads them by position. Validate caches the
 * parameter list on first use and adds dataset checks through UpdateMessages. Execute unpacks the
 * values, picks a processing extent, checks that every requested class code fits the files'
 * versions, then hands everything to HAG. HAG walks each selected file in square boxes, builds a
 * buffered ground TIN per box, measures each candidate point's height above it and writes
 * class-code edits back in batches. It can also recalculate statistics at the end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Implements IGPFunction2, so the geoprocessing framework calls ParameterInfo, Validate,
    /// IsLicensed and Execute on one instance that shares the fields below.
    /// </summary>
    public class HeightAboveGroundFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter definitions cached by the first Validate call; null until then.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Used to unpack parameter values, decode layers, open datasets, run the built-in
        /// validation and post messages.
        /// </summary>
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name and used by FullName to look this tool up in the function factory.
        /// </summary>
        private string m_ToolName = "ClassifyLASByHeight";
        /// <summary>
        /// File name only; MetadataFile resolves it against the folder of the running assembly.
        /// </summary>
        private string m_metadatafile = "HeightAboveGround.xml";
        /// <summary>
        /// HAG returns this exact string on success; Execute treats any other return value as error
        /// text.
        /// </summary>
        private string SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";

        /// <summary>
        /// Creates the utilities object once per instance; Validate, UpdateMessages and Execute all
        /// use it.
        /// </summary>
        public HeightAboveGroundFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region IGPFunction Members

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
                return "Classify LAS By Height";
            }
        }

        /// <summary>
        /// Builds a new parameter array on every read. Execute reads values by position, so this
        /// order must match the indices used there: input dataset, breaks, ground source, noise,
        /// entire files, statistics, output.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray parameters = new ArrayClass();

                // 0 Input LAS Dataset		
                IGPParameterEdit3 param0 = new GPParameter() as IGPParameterEdit3;
                param0.DataType = new GPLasDatasetLayerType();
                param0.Value = new GPLasDatasetLayer();
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Input LAS Dataset";
                param0.Name = "input_lasd";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(param0);

                // 1 Height above ground breaks
                // value 0
                IArray rec1 = new ArrayClass();
                // Default table with three class/height rows. A point gets the class of the first
                // row whose height is greater than its height above ground.
                IGPDouble h1 = new GPDouble() as IGPDouble;
                IGPDouble h2 = new GPDouble() as IGPDouble;
                IGPDouble h3 = new GPDouble() as IGPDouble;
                IGPLong v1 = new GPLong() as IGPLong;
                IGPLong v2 = new GPLong() as IGPLong;
                IGPLong v3 = new GPLong() as IGPLong;
                h1.Value = 5.0;
                v1.Value = 3;	// Low Point
                h2.Value = 25.0;
                v2.Value = 4;	// Medium Point
                h3.Value = 50.0;
                v3.Value = 5;	// High Point

                // Each record holds the class first and the height second. This matches the column
                // order added below and the element indices Execute reads (0 as a long, 1 as a
                // double).
                rec1.Add(v1);	// Class - short
                rec1.Add(h1);	// Height - double
                // value 1
                IArray rec2 = new ArrayClass();
                rec2.Add(v2);
                rec2.Add(h2);
                // value 2
                IArray rec3 = new ArrayClass();
                rec3.Add(v3);
                rec3.Add(h3);
                // Value Table
                IGPValueTableType vtType = new GPValueTableType() as IGPValueTableType;
                IGPValueTable vt = new GPValueTable() as IGPValueTable;
                IGPDataType v = new GPLongType() as IGPDataType;
                // Columns are added long then double, in the same order as each record's elements.
                vt.AddDataType(v);
                IGPDataType h = new GPDoubleType() as IGPDataType;
                vt.AddDataType(h);
                vt.AddRecord(rec1);
                vt.AddRecord(rec2);
                vt.AddRecord(rec3);
                // The table type gets the same two columns with display names. These must stay
                // aligned with the value table's columns.
                vtType.AddDataType(v, "Class", 100, null);
                vtType.AddDataType(h, "Height", 100, null);
                param0 = new GPParameter() as IGPParameterEdit3;
                param0.DataType = (IGPDataType)vtType;
                param0.Value = (IGPValue)vt;
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Define height breaks and associated classes";
                param0.Name = "height_breaks";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(param0);

                // 2 Ground Source
                IGPCodedValueDomain dm2 = new GPCodedValueDomain() as IGPCodedValueDomain;
                // Execute only tests whether the chosen code's text equals "1". Any other code
                // means all ground points.
                dm2.AddStringCode("0", "All Ground Points");
                dm2.AddStringCode("1", "Model Key Points");
                param0 = new GPParameter() as IGPParameterEdit3;
                param0.DataType = new GPVariantType();
                param0.Domain = (IGPDomain)dm2;
                // Defaults to the first code, "0".
                param0.Value = dm2.get_Value(0);
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Ground Source";
                param0.Name = "ground_source";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param0);

                // 3 Noise Class
                IGPCodedValueDomain dm3 = new GPCodedValueDomain() as IGPCodedValueDomain;
                // Execute parses the code as an integer. Codes 1 and 3 turn on reassignment of
                // points below ground, codes 2 and 3 turn on reassignment of points above the top
                // break, and 0 turns on neither.
                dm3.AddStringCode("0", "None");
                dm3.AddStringCode("1", "Low Noise");
                dm3.AddStringCode("2", "High Noise");
                dm3.AddStringCode("3", "Low and High Noise");
                param0 = new GPParameter() as IGPParameterEdit3;
                param0.DataType = new GPVariantType();
                param0.Domain = (IGPDomain)dm3;
                param0.Value = dm3.get_Value(0);
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Noise Classification";
                param0.Name = "noise_classification";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param0);

                // 4 All File Override
                param0 = new GPParameter() as IGPParameterEdit3;
                param0.DataType = new GPBooleanType();
                // Execute negates this value. When it is false, edits are limited to the
                // processing extent inside each file; when true, whole files are walked.
                param0.Value = new GPBoolean();
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Classify entire files intersected by processing extent";
                param0.Name = "classify_entire_files";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param0);

                // 5 Stats
                param0 = new GPParameter() as IGPParameterEdit3;
                param0.DataType = new GPBooleanType();
                // Statistics calculation is on by default.
                IGPValue v5 = new GPBoolean() as IGPValue;
                (v5 as IGPBoolean).Value = true;
                param0.Value = v5;
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Calculate statistics";
                param0.Name = "calc_stats";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param0);

                // 6 Output LAS Dataset		
                IGPParameterEdit3 param6 = new GPParameter() as IGPParameterEdit3;
                // Derived output; it has no default value and is not read by Execute.
                param6.DataType = new GPLasDatasetLayerType();
                param6.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                param6.DisplayName = "Output LAS Dataset";
                param6.Name = "output_lasd";
                param6.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                IGPSchema schema = new GPFeatureSchema() as IGPSchema;
                // CloneDependency together with the dependency on input_lasd makes this output's
                // schema follow the input dataset parameter.
                schema.CloneDependency = true;
                param6.Schema = schema;
                param6.AddDependency("input_lasd");
                parameters.Add(param6);

                return parameters;
            }
        }

        /// <summary>
        /// Validate runs in a fixed order. It fills the cache on first use, optionally updates
        /// parameters, runs the standard checks, then lets UpdateMessages add dataset-specific
        /// errors and warnings to the same message set.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
                m_Parameters = ParameterInfo;
            // UpdateParameters is empty, so updateValues adds nothing beyond what InternalValidate
            // itself does.
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, validateMsgs);

            return validateMsgs;
        }

        /// <summary>
        /// Does nothing; parameter values pass through unchanged.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
        }

        /// <summary>
        /// Inspects the input dataset only when its parameter was altered. Any exception is
        /// swallowed, so validation keeps whatever messages exist so far instead of failing.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            try
            {
                IGPParameter param0 = paramvalues.get_Element(0) as IGPParameter;
                if (param0.Altered)
                {
                    ILasDataset ds;
                    ILasFile file;
                    // The value is either a dataset element, opened here by its catalog path, or a
                    // layer whose dataset is taken from it.
                    IGPValue v0 = m_GPUtilities.UnpackGPValue(param0);
                    if (v0 is DELasDataset)
                    {
                        string catalogPath = ((IDataElement)v0).CatalogPath;
                        ds = new LasDatasetClass();
                        ds.Init(catalogPath);
                    }
                    else
                    {
                        ILasDatasetLayer dsLry = m_GPUtilities.DecodeLayer(v0) as ILasDatasetLayer;
                        ds = dsLry.Dataset;
                        // Only the layer wrapper is released; the dataset taken from it stays in
                        // use below.
                        Marshal.ReleaseComObject(dsLry);
                    }

                    // validate LasDataset is valid -- check if any files are missing (ndx/lasd/lasb)
                    bool zLASrefd = false;
                    // Scans the files in index order. The first missing file posts an error and
                    // ends the scan. zLASrefd stops further extension tests once one .zlas file is
                    // seen.
                    for (int i = 0; i < ds.FileCount; i++)
                    {
                        file = ds.get_File(i);
                        bool isFileMissing = file.IsFileMissing;
                        if (!zLASrefd)
                        {
                            // Case-insensitive compare, so ".zlas" and ".ZLAS" both match.
                            if (String.Compare(Path.GetExtension(file.Name), ".ZLAS", true) == 0)
                                zLASrefd = true;
                        }
                        // IsFileMissing was read before the release, so the released file is not
                        // touched afterwards.
                        Marshal.ReleaseComObject(file);
                        if (isFileMissing)
                        {
                            ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, 
                                "Input LAS Dataset is invalid. At least one LAS file is missing.", 
                                0, Messages);
                            // Ending the scan here skips later files, so a .zlas file listed after
                            // the first missing file produces no warning.
                            break;
                        }
                    }

                    // check for zLAS files
                    if (zLASrefd)
                    {
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152, 
                            "One or more zLAS files are referenced. Classification will fail " +
                            "if these are within the processing extent.", 
                            0, Messages);
                    }
                }
            }
            catch (Exception) { }
        }

        // Function execution
        public void Execute(IArray paramvalues, ITrackCancel trackcancel, IGPEnvironmentManager envMgr, IGPMessages message)
        {
            // get value parameters
            IGPParameter param0 = paramvalues.get_Element(0) as IGPParameter;
            // Indices 0 to 5 follow the order defined in ParameterInfo. The derived output at
            // index 6 is not read.
            IGPValue gpvFile = m_GPUtilities.UnpackGPValue(param0);

            IGPParameter param1 = paramvalues.get_Element(1) as IGPParameter;
            IGPValue gpvHAG = m_GPUtilities.UnpackGPValue(param1);

            IGPParameter param2 = paramvalues.get_Element(2) as IGPParameter;
            IGPValue gpvGround = m_GPUtilities.UnpackGPValue(param2);

            IGPParameter param3 = paramvalues.get_Element(3) as IGPParameter;
            IGPValue gpvNoise = m_GPUtilities.UnpackGPValue(param3);

            IGPParameter param4 = paramvalues.get_Element(4) as IGPParameter;
            IGPValue gpvAllFiles = m_GPUtilities.UnpackGPValue(param4);

            IGPParameter param5 = paramvalues.get_Element(5) as IGPParameter;
            IGPValue gpvCalcStats = m_GPUtilities.UnpackGPValue(param5);

            // Other
            int maxClassCode = 255;
            int version1;
            int version2;

            bool useModelKeyOnly;
            // Always true here, so HAG never reaches its flag-only ground selection branch.
            bool codeBasedModelKeyType = true;

            bool noise0;
            bool noise1;
            bool calcStats;
            bool classifyProcExtOnly;
            // Starts true and is set false once a usable processing extent is found. HAG then
            // skips files whose extent does not touch that extent.
            bool editAllFiles = true;

            ILasDataset lasDS = null;
            ILongArray classArr = new LongArrayClass();
            IDoubleArray hag_breaks = new DoubleArrayClass();
            ILongArray hag_codes = new LongArrayClass();

            // Processing Extent
            IGPEnvironment gpEnv = null;
            IGPExtent gpExtent = null;
            IEnvelope ex = null;
            IEnvelope useExtent = null;
            esriGPExtentEnum extentType;
            IGPValue exv = null;
            // Set once an error has already been posted to message, so the catch block does not
            // add a second one.
            bool exception = false;

            try
            {
                // Only points currently in class 1 become candidates for reclassification. HAG
                // filters the points it measures with this array.
                classArr.Add(1);
                if (gpvFile is DELasDataset)
                    lasDS = (ILasDataset)m_GPUtilities.OpenDataset(gpvFile);
                else
                {
                    ILasDatasetLayer dsLry = m_GPUtilities.DecodeLayer(gpvFile) as ILasDatasetLayer;
                    lasDS = dsLry.Dataset;
                    Marshal.ReleaseComObject(dsLry);
                }

                // class/height pairs
                IGPValueTable vt1 = (IGPValueTable)gpvHAG;
                // Copies rows into parallel arrays, so index k of hag_codes pairs with index k of
                // hag_breaks. Row order is kept, and HAG tests the breaks in that order.
                for (int i = 0; i < vt1.RecordCount; i++)
                {
                    IArray tmp = vt1.GetRecord(i);
                    hag_codes.Add(((IGPLong)tmp.get_Element(0)).Value);
                    hag_breaks.Add(((IGPDouble)tmp.get_Element(1)).Value);
                }

                // ground source
                useModelKeyOnly = gpvGround.GetAsText().Equals("1") ? true : false;

                // noise class
                int gpvNoiseVal = System.Convert.ToInt32(gpvNoise.GetAsText());
                // Code 0 sets both flags false, 1 sets only noise0, 2 sets only noise1, and 3 sets
                // both.
                noise0 = gpvNoiseVal == 1 || gpvNoiseVal == 3;
                noise1 = gpvNoiseVal == 2 || gpvNoiseVal == 3;

                // Determine if whole LAS files to be classified (not just processing extent)
                classifyProcExtOnly = !(gpvAllFiles as IGPBoolean).Value;

                // Determine if Stats calc is required
                calcStats = (gpvCalcStats as IGPBoolean).Value;

                // Get Processing Extent
                gpEnv = envMgr.FindEnvironment("extent");
                exv = gpEnv.Value;
                if (exv is IGPExtent)
                {
                    gpExtent = (IGPExtent)exv;
                    ex = gpExtent.GetExtent(out extentType);
                    // Only an explicit extent value with non-empty text is used. Any other extent
                    // type leaves useExtent null, so the dataset extent is used later.
                    if (extentType == esriGPExtentEnum.esriGPExtentValue && !((IGPValue)gpExtent).GetAsText().Equals(""))
                    {
                        // Copies only the four bounds into a new envelope.
                        useExtent = new EnvelopeClass();
                        useExtent.XMin = ex.XMin;
                        useExtent.XMax = ex.XMax;
                        useExtent.YMin = ex.YMin;
                        useExtent.YMax = ex.YMax;
                        editAllFiles = false;
                    }
                }
                else if (exv is GPEnvelope)
                {
                    IEnvelope tmplope;
                    esriGPExtentEnum tmpType;
                    tmplope = ((IGPUtilities2)m_GPUtilities).GetExtent(exv, out tmpType);
                    if ((tmplope != null))
                    {
                        useExtent = new EnvelopeClass();
                        useExtent.XMin = tmplope.XMin;
                        useExtent.XMax = tmplope.XMax;
                        useExtent.YMin = tmplope.YMin;
                        useExtent.YMax = tmplope.YMax;
                        editAllFiles = false;
                    }
                }

                // Verify classes-to-assign are valid
                for (int zver = 0; zver < lasDS.FileCount; zver++)
                {
                    ILasFile zTmpFile = lasDS.get_File(zver);
                    ILasHeaderInfo zFileHeader = zTmpFile.GetHeaderInfo();
                    zFileHeader.GetVersion(out version1, out version2);
                    Marshal.ReleaseComObject(zTmpFile);
                    Marshal.ReleaseComObject(zFileHeader);
                    if (version2 > 0)
                    {
                        maxClassCode = 31;
                        break;
                    }
                }
                // Every code must lie within 0..maxClassCode. A code outside that range stops the run
                // before any point is edited.
                for (int z2 = 0; z2 < hag_codes.Count; z2++)
                {
                    // With a limit of 31, a code of 40 fails here. So does a negative code,
                    // whatever the limit.
                    if (hag_codes.get_Element(z2) > maxClassCode ||
                        hag_codes.get_Element(z2) < 0)
                    {
                        exception = true;
                        message.AddError(100, "At least one Height-Class pair has invalid value(s). Refer to parameter help for usage instructions.");
                        // stop execution
                        throw new Exception();
                    }
                }

                // With no processing extent the dataset extent is used; editAllFiles stays true in
                // that case.
                if (useExtent == null)
                    useExtent = lasDS.Extent;

                // Classification
                string resMsg = HAG(lasDS, useExtent, classArr, hag_breaks, hag_codes, useModelKeyOnly, codeBasedModelKeyType, noise0, noise1, calcStats, editAllFiles, classifyProcExtOnly, message, trackcancel);

                // HAG reports failure by returning the exception text instead of throwing.
                if (!resMsg.Equals(SUCCESS_MSG))
                {
                    exception = true;
                    message.AddError(100, resMsg);
                    throw new Exception();
                }
            }
            catch (Exception ex0)
            {
                // IGPMessages should be used to contain any information that needs to be displayed back to the gp client.
                if (!exception)
                    message.AddError(100, ex0.Message);
                // Throws a plain exception so the framework sees the run as failed. The detail is
                // already in message, either from the branches above or from the line before.
                throw new Exception();
            }
            finally
            {
                // cleanup
                if (gpEnv != null)
                    Marshal.ReleaseComObject(gpEnv);
                if (exv != null)
                    Marshal.ReleaseComObject(exv);
                if (ex != null)
                    Marshal.ReleaseComObject(ex);
                if (useExtent != null)
                    Marshal.ReleaseComObject(useExtent);
                if (lasDS != null)
                    Marshal.ReleaseComObject(lasDS);
                // These three arrays are created unconditionally, so they are released without
                // null checks.
                Marshal.ReleaseComObject(classArr);
                Marshal.ReleaseComObject(hag_breaks);
                Marshal.ReleaseComObject(hag_codes);
            }
        }

        //--------------------------------------------------------------------------------

        private string HAG(ILasDataset lasDS, IEnvelope aoi, ILongArray ng_classes, IDoubleArray hag_breaks, ILongArray hag_codes, 
            bool useModelKeyOnly, bool codeBasedModelKeyType, bool reclassPtsBelowGrnd, bool reclassPtsAboveMaxHt, bool calcStats, 
            bool editAllFiles, bool classifyProcExtOnly, IGPMessages message, ITrackCancel trackCancel)
        {
            // Classifies the files of lasDS and returns SUCCESS_MSG, or the message of any
            // exception it catches. Each Next call reads at most Ptcnt_display points, and pts is
            // sized to that count.
            int Ptcnt_display = 5000;
            // fileCount sets the progress range; fileCountTmp counts the files actually processed.
            int fileCount = 0;
            int fileCountTmp = 0;
            double xyStep;
            double tiling;

            // Edits are written through the same dataset object the points are read from.
            ILasPointEdit edit = (ILasPointEdit)lasDS;
            ILasPointCloud pointCloud = (ILasPointCloud)lasDS;
            // One dynamic surface serves every box. Each box's TIN comes from it with that box's
            // own filter.
            ILasSurface surface = lasDS.CreateDynamicSurface();
            ILasFilter pf = new LasFilterClass();
            IEnvelope AOI1 = new EnvelopeClass();
            // Class codes that define ground for the TIN filter.
            ILongArray SqClasses1 = new LongArrayClass();
            ILongArray fileIndexes = new LongArrayClass();
            IDoubleArray ptIds = new DoubleArrayClass();
            IDoubleArray editIds = new DoubleArrayClass();
            ILongArray clsArr2 = new LongArrayClass();
            ILasFile thisFile;
            IEnvelope thisFileExtent;
            IRelationalOperator ro;
            IProgressor prog = null;
            WKSPointZ[] pts = new WKSPointZ[Ptcnt_display];

            try
            {
                // Ground is classes 2 and 8 by default, or only 8 with model key points only. If
                // both flags were false the list would stay empty.
                if (!useModelKeyOnly)
                {
                    SqClasses1.Add(2);
                    SqClasses1.Add(8);  // Model key point
                }
                else if (codeBasedModelKeyType)
                    SqClasses1.Add(8);  // Model key point

                // Count number of files to process (so we can show accurate progress)
                if (editAllFiles)
                    fileCount = lasDS.FileCount;		// process all files
                else
                {
                    // process only files intersected by the processing extent
                    for (int i = 0; i < lasDS.FileCount; i++)
                    {
                        thisFile = lasDS.get_File(i);
                        thisFileExtent = thisFile.Extent;
                        ro = (IRelationalOperator)thisFileExtent;
                        if (!ro.Disjoint((IGeometry)aoi))
                            fileCount++;
                        Marshal.ReleaseComObject(thisFileExtent);
                        Marshal.ReleaseComObject(thisFile);
                    }
                }

                // Steps by one per processed file.
                prog = trackCancel.Progressor;
                (prog as IStepProgressor).StepValue = 1;
                (prog as IStepProgressor).MaxRange = fileCount;
                prog.Show();

                for (int i = 0; i < lasDS.FileCount; i++)
                {
                    thisFile = lasDS.get_File(i);
                    thisFileExtent = thisFile.Extent;
                    ro = (IRelationalOperator)thisFileExtent;
                    // A file is processed when all files are to be edited or when its extent
                    // touches aoi.
                    if (editAllFiles || !ro.Disjoint((IGeometry)aoi))
                    {
                        // Box side equals the file width divided by (point count / 5,000,000). A
                        // 1000-unit-wide file with 10,000,000 points gives 1000 / 2 = 500, so
                        // boxes are 500 by 500. With 1,000,000 points the side is 5000, and one
                        // box spans the whole width.
                        xyStep = thisFileExtent.Width / (thisFile.NumberOfPointRecords / 5000000.0);
                        // Buffer for the ground TIN, five times the estimated point spacing. A
                        // spacing of 0.5 gives 2.5, so ground points just outside a box still
                        // shape the surface at its edges.
                        tiling = thisFile.EstimatePointSpacing(false) * 5.0;
                        bool res;

                        IEnvelope useExtent;
                        // For whole-file classification the file's own extent is walked; otherwise
                        // a copy of aoi clipped to the file is walked.
                        if (!classifyProcExtOnly)
                            useExtent = thisFileExtent;
                        else
                        {
                            // Use processing extent, but ensure extent does not exceed that of a file!
                            useExtent = (IEnvelope)((IClone)aoi).Clone();
                            if (useExtent.XMin < thisFileExtent.XMin)
                                useExtent.XMin = thisFileExtent.XMin;
                            if (useExtent.YMin < thisFileExtent.YMin)
                                useExtent.YMin = thisFileExtent.YMin;
                            if (useExtent.XMax > thisFileExtent.XMax)
                                useExtent.XMax = thisFileExtent.XMax;
                            if (useExtent.YMax > thisFileExtent.YMax)
                                useExtent.YMax = thisFileExtent.YMax;
                        }

                        // Classify boxes
                        for (double bxstp = useExtent.XMin; bxstp < useExtent.XMax; bxstp += xyStep)
                        {
                            for (double bystp = useExtent.YMin; bystp < useExtent.YMax; bystp += xyStep)
                            {
                                double xxmin = bxstp;
                                double xxmax = bxstp + xyStep;
                                // Clipping to aoi applies only when limited to the processing
                                // extent. Clipping to the file extent always applies.
                                if (classifyProcExtOnly && xxmax > aoi.XMax)
                                    xxmax = aoi.XMax;
                                if (xxmax > thisFileExtent.XMax)
                                    xxmax = thisFileExtent.XMax;
                                double yymin = bystp;
                                double yymax = bystp + xyStep;
                                if (classifyProcExtOnly && yymax > aoi.YMax)
                                    yymax = aoi.YMax;
                                if (yymax > thisFileExtent.YMax)
                                    yymax = thisFileExtent.YMax;

                                // grab ground points +tiling for tin
                                AOI1.PutCoords(xxmin - tiling, yymin - tiling, xxmax + tiling, yymax + tiling);
                                pf.AreaOfInterest = (IGeometry)AOI1;
                                // Picks ground points by the class list together with flags, by
                                // the class list alone (flag 1), or by flag 4 alone. Which branch
                                // runs is decided by the same two booleans used for SqClasses1.
                                if (!useModelKeyOnly)
                                {
                                    pf.ClassFlags = 1 | 4;
                                    pf.ClassCodes = SqClasses1;
                                }
                                else if (codeBasedModelKeyType)
                                {
                                    pf.ClassCodes = SqClasses1;
                                    pf.ClassFlags = 1;  // use ClassCodes
                                }
                                else
                                {
                                    pf.ClassFlags = 4;
                                    pf.ClassCodes = null;
                                }
                                // Builds this box's ground TIN from the points the filter selects
                                // within AOI1.
                                ITinSurface2 dsTIN = (ITinSurface2)surface.AsTin(null, pf, 1.0, esriTinPointSelectionMethod.esriTinSimplification, 1.0);

                                // A box whose TIN has no data triangles is skipped, and its points
                                // keep their class.
                                if (((ITinAdvanced2)dsTIN).DataTriangleCount >= 1)
                                {
                                    // grab other points for filtering
                                    AOI1.PutCoords(xxmin, yymin, xxmax, yymax);
                                    pf.AreaOfInterest = (IGeometry)AOI1;
                                    pf.ClassFlags = 1;
                                    pf.ClassCodes = ng_classes;
                                    IEnumLasPoint points = pointCloud.GetLasPoints(null, (ILasPointFilter)pf, 1.0, 1.0);
                                    // move in Ptcnt_display chunks for speed
                                    int cnt;

                                    // Each call fills pts, fileIndexes and ptIds for up to
                                    // Ptcnt_display points. A cnt of 0 ends the loop.
                                    points.Next(Ptcnt_display, out cnt, out pts[0], null, fileIndexes, ptIds);
                                    while (cnt > 0)
                                    {
                                        for (int iz = 0; iz < cnt; iz++)
                                        {
                                            // Points returned from other files that overlap this
                                            // box are skipped, because every EditClassCode call
                                            // here targets file i.
                                            if (fileIndexes.get_Element(iz) == i)
                                            {
                                                WKSPointZ wksP = pts[iz];

                                                // A point where the TIN gives a void Z gets no edit.
                                                double gz = dsTIN.get_Z(wksP.X, wksP.Y);
                                                if (!dsTIN.IsVoidZ(gz))
                                                {
                                                    double hae = wksP.Z - gz;
                                                    // When below-ground reassignment is on, negative
                                                    // heights get code 7. When it is off they fall
                                                    // through to the breaks: with the default table, a
                                                    // height of -1 is below 5 and gets code 3.
                                                    if (hae < 0 & reclassPtsBelowGrnd)
                                                    {
                                                        editIds.Add(ptIds.get_Element(iz));
                                                        clsArr2.Add(7);
                                                    }
                                                    else
                                                    {
                                                        bool classAssigned = false;
                                                        // Breaks are tested in record order, and the first
                                                        // one greater than hae wins. With the defaults, hae
                                                        // 3 gets 3, hae 20 gets 4, hae 30 gets 5, and hae 60
                                                        // matches none. Breaks are not sorted, so a larger
                                                        // break listed first captures heights meant for
                                                        // later rows.
                                                        for (int ii = 0; ii <= hag_breaks.Count - 1; ii++)
                                                        {
                                                            if (hae < hag_breaks.get_Element(ii))
                                                            {
                                                                editIds.Add(ptIds.get_Element(iz));
                                                                clsArr2.Add(hag_codes.get_Element(ii));
                                                                classAssigned = true;
                                                                break;
                                                            }
                                                        }
                                                        // A point at or above every break gets code 7 only
                                                        // when above-max reassignment is on. Otherwise its
                                                        // class is left as it was.
                                                        if (!classAssigned & reclassPtsAboveMaxHt)
                                                        {
                                                            editIds.Add(ptIds.get_Element(iz));
                                                            clsArr2.Add(7);
                                                        }
                                                    }
                                                }
                                                // Writes pending edits once more than 100,000 have
                                                // built up, which keeps the two edit arrays bounded.
                                                if (clsArr2.Count > 100000)
                                                {
                                                    edit.EditClassCode(i, editIds, clsArr2, out res);
                                                    editIds.RemoveAll();
                                                    clsArr2.RemoveAll();
                                                }
                                            }
                                        }

                                        // Reads the next chunk into the same buffers, overwriting
                                        // the previous points.
                                        points.Next(Ptcnt_display, out cnt, out pts[0], null, fileIndexes, ptIds);
                                    }
                                    Marshal.ReleaseComObject(points);
                                }
                                // Each box's TIN is released before the next box is built.
                                Marshal.ReleaseComObject(dsTIN);
                            }
                        }
                        // Remaining edits are written before moving to the next file, because the
                        // edit call is bound to file i.
                        if (clsArr2.Count > 0)
                        {
                            edit.EditClassCode(i, editIds, clsArr2, out res);
                            editIds.RemoveAll();
                            clsArr2.RemoveAll();
                        }

                        if (useExtent != null)
                            Marshal.ReleaseComObject(useExtent);

                        (prog as IStepProgressor).Position = fileCountTmp + 1;
                        // Position is set before the counter increments, so after the k-th
                        // processed file it equals k.
                        fileCountTmp++;
                    }
                    if (thisFileExtent != null)
                        Marshal.ReleaseComObject(thisFileExtent);
                    if (thisFile != null)
                        Marshal.ReleaseComObject(thisFile);
                }

                // Statistics are calculated and the dataset saved only when requested, after all
                // files are edited.
                if (calcStats)
                {
                    // calculate statistics
                    ILongArray ids1 = new LongArrayClass();
                    ((ILasDatasetEdit)lasDS).CalculateStatistics(null, false, out ids1);
                    ((ILasDatasetEdit)lasDS).Save();
                    Marshal.ReleaseComObject(ids1);
                }

                return SUCCESS_MSG;
            }
            catch (Exception exc)
            {
                // Any exception ends all remaining boxes and files, and its message becomes the
                // return value.
                return exc.Message;
            }
            finally
            {
                // Releases the objects created at the top of HAG, whether it succeeded or not.
                if (surface != null)
                    Marshal.ReleaseComObject(surface);
                Marshal.ReleaseComObject(pf);
                Marshal.ReleaseComObject(AOI1);
                Marshal.ReleaseComObject(SqClasses1);
                Marshal.ReleaseComObject(fileIndexes);
                Marshal.ReleaseComObject(ptIds);
                Marshal.ReleaseComObject(editIds);
                Marshal.ReleaseComObject(clsArr2);
            }
        }

        /// <summary>
        /// Looks this tool up by m_ToolName through the toolbox's function factory.
        /// </summary>
        public IName FullName
        {
            get
            {
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)functionFactory.GetFunctionName(m_ToolName);
            }
        }

        /// <summary>
        /// No custom renderer is given for any parameter.
        /// </summary>
        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }

        /// <summary>
        /// No help topic is given.
        /// </summary>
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
        /// Tries product levels in a fixed order: Advanced, Standard, Basic, Engine, EngineGeoDB,
        /// then ArcServer. At the first level where the 3D Analyst extension is available, it
        /// initializes that product and checks out the extension. Returns false, with nothing
        /// initialized, when no level qualifies.
        /// </summary>
        public bool IsLicensed()
        {
            bool usrlic = false;
            // Every availability check is compared with this status.
            esriLicenseStatus lcnsStat = esriLicenseStatus.esriLicenseAvailable;

            IAoInitialize pAoI = new AoInitializeClass();

            if (pAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced,
                   esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == lcnsStat)
            {
                pAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                pAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                usrlic = true;
            }
            else if (pAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == lcnsStat)
            {
                pAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                pAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                usrlic = true;
            }
            else if (pAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == lcnsStat)
            {
                pAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                pAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                usrlic = true;
            }
            else if (pAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == lcnsStat)
            {
                pAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                pAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                usrlic = true;
            }
            else if (pAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == lcnsStat)
            {
                pAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                pAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                usrlic = true;
            }
            else if (pAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == lcnsStat)
            {
                pAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                pAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                usrlic = true;
            }
            return usrlic;
        }

        public string MetadataFile
        {
            get
            {
                // Resolves the metadata file name against the folder of the running assembly.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        public UID DialogCLSID
        {
            get
            {
                // No custom dialog class is supplied.
                return null;
            }
        }
        #endregion
    }
}
