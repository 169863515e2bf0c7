/*
 * Marks model key-points in a LAS dataset through a geoprocessing tool. A key-point is a
 * ground-classified point that survives a Z-tolerance decimation of a TIN built from the ground
 * points. ParameterInfo declares five inputs and one derived output. Validate caches those
 * definitions and runs the standard checks, then UpdateMessages inspects the input dataset for
 * missing or zLAS files. Execute reads the five inputs by position, works out the area of interest
 * from the processing extent or the dataset extent, and hands everything to ModelKey, which tiles
 * each LAS file, decimates each tile and writes the class edits. ModelKey signals failure by
 * returning text other than SUCCESS_MSG, and Execute turns that into a GP error plus a thrown
 * exception.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using System.Reflection;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.DataSourcesFile;
using System.IO;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Implements IGPFunction2 so the geoprocessing framework can list, validate, license-check and
    /// run the tool through the members below.
    /// </summary>
    public class ModelKeyFunction : IGPFunction2
    {
        #region Private Members
        /// <summary>
        /// Parameter definitions cached by Validate on its first call; InternalValidate checks
        /// incoming values against them.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Shared GP helper used to unpack values, open datasets, decode layers, run internal
        /// validation and post message text.
        /// </summary>
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name and passed to the function factory in FullName, so both members report
        /// the same tool.
        /// </summary>
        private string m_ToolName = "ClassifyLASModelKeyPoints";
        /// <summary>
        /// File name joined to the assembly folder in MetadataFile.
        /// </summary>
        private string m_metadatafile = "ModelKey.xml";
        /// <summary>
        /// Value ModelKey returns on success; Execute treats any other return value as an error
        /// message.
        /// </summary>
        private string SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";
        #endregion

        #region Constructor
        public ModelKeyFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }
        #endregion
        #region IGPFunction2 Members
        public string Name
        {
            get { return m_ToolName; }
        }

        public string DisplayName
        {
            get { return "Classify LAS Model Key Points"; }
        }

        public IArray ParameterInfo
        {
            get 
            {
                // A new array is built on each read. The order of the parameters here fixes the
                // indices 0 to 5 that UpdateMessages and Execute read with get_Element, so
                // reordering them breaks both.
                IArray parameters = new ArrayClass();


                IGPParameterEdit3 param0 = new GPParameterClass();
                param0.DataType = new GPLasDatasetLayerTypeClass();
                param0.Value = new GPLasDatasetLayerClass();
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Input LAS Dataset";
                param0.Name = "input_lasd";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(param0);

                // The Z tolerance domain is the half-open range (0, 100]. Zero is excluded and 100
                // is allowed, so 0.5 passes while 0 or 100.5 fails validation.
                IGPDomain domain = new GPNumericDomainClass();
                IGPNumericDomain numDomain = (IGPNumericDomain)domain;
                numDomain.LowLimit = 0.0;
                numDomain.LowLimitInclusive = false;
                numDomain.SetHighLimit(true, 100.0);

                IGPParameterEdit3 param1 = new GPParameterClass();
                param1.DataType = new GPDoubleTypeClass();
                // The default of 1.0 reaches ModelKey unchanged as the decimation tolerance dZ.
                IGPValue Zvalue = new GPDoubleClass();
                ((IGPDouble)Zvalue).Value = 1.0;
                param1.Value = Zvalue;
                param1.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param1.DisplayName = "Z Tolerance";
                param1.Name = "z_tol";
                param1.Domain = domain;
                param1.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(param1);

                // Read in Execute as setBitFlag. LAS 1.0 files ignore it and always receive
                // class-code edits.
                IGPParameterEdit3 param2 = new GPParameterClass();
                param2.DataType = new GPBooleanTypeClass();
                param2.Value = new GPBooleanClass();
                param2.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param2.DisplayName = "Set bit flag where possible";
                param2.Name = "set_bit_flag";
                param2.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param2);

                // Inverted in Execute: checked means tile whole files, while unchecked or empty
                // keeps tiling inside the processing extent.
                IGPParameterEdit3 param3 = new GPParameterClass();
                param3.DataType = new GPBooleanTypeClass();
                param3.Value = new GPBooleanClass();
                param3.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param3.DisplayName = "Classify entire files intersected by processing extent";
                param3.Name = "classify_entire_files";
                param3.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param3);

                // Defaults to true. When true, ModelKey recalculates statistics and saves the
                // dataset after all edits.
                IGPParameterEdit3 param4 = new GPParameterClass();
                param4.DataType = new GPBooleanTypeClass();
                IGPValue calcValue = new GPBooleanClass();
                ((IGPBoolean)calcValue).Value = true;
                param4.Value = calcValue;
                param4.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param4.DisplayName = "Calculate statistics";
                param4.Name = "calc_stats";
                param4.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param4);

                // Derived output tied to input_lasd. Execute never reads it, so the edits land on
                // the input dataset itself.
                IGPParameterEdit3 param5 = new GPParameterClass();
                param5.DataType = new GPLasDatasetLayerTypeClass();
                param5.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                param5.DisplayName = "Output LAS Dataset";
                param5.Name = "output_lasd";
                param5.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                // CloneDependency makes the output schema follow the input_lasd dependency added
                // below.
                IGPSchema gpSchema = new GPFeatureSchemaClass() as IGPSchema;
                gpSchema.CloneDependency = true;
                param5.Schema = gpSchema;
                param5.AddDependency("input_lasd");
                parameters.Add(param5);

                return parameters;

            }
        }

        /// <summary>
        /// Caches the parameter definitions on the first call and lets UpdateParameters adjust
        /// values when asked. It then runs the standard internal validation and finally calls
        /// UpdateMessages, which adds this tool's own checks to the same message set.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            //return the messages from an internal validation check
            if (m_Parameters == null)
            {
                m_Parameters = ParameterInfo;
            }

            if (updateValues)
            {
                UpdateParameters(paramvalues, envMgr);
            }

            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, validateMsgs);

            return validateMsgs;


        }

        /// <summary>
        /// Makes no changes, so values reach InternalValidate exactly as entered.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
        }

        /// <summary>
        /// Opens the input dataset only when its parameter was altered, then scans the dataset's
        /// files. The first missing file sets error 152 and stops the scan; a zLAS file seen before
        /// that point sets warning 152. Any exception is swallowed, so a failure here leaves the
        /// validation messages as InternalValidate produced them.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {

            try
            {
                IGPParameter param0 = (IGPParameter)paramvalues.get_Element(0);

                if (param0.Altered)
                {
                    ILasDataset lasd;
                    ILasFile lasf;

                    // The value is either a LAS dataset element, opened from its catalog path, or
                    // a layer, whose dataset is kept after the layer itself is released.
                    IGPValue gpval = m_GPUtilities.UnpackGPValue(param0);
                    if (gpval is DELasDataset)
                    {
                        String catpath = ((IDataElement)gpval).CatalogPath;
                        lasd = new LasDatasetClass();
                        lasd.Init(catpath);
                    }
                    else
                    {
                        ILasDatasetLayer lasdlayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gpval);
                        lasd = lasdlayer.Dataset;
                        Marshal.ReleaseComObject(lasdlayer);

                    }

                    bool hasZLAS = false;

                    for (int i = 0; i < lasd.FileCount; i++)
                    {
                        lasf = lasd.get_File(i);
                        bool fileMissing = lasf.IsFileMissing;
                        // The extension comparison ignores case, so .zlas and .ZLAS both match.
                        // Once hasZLAS is true the check is skipped for later files.
                        if (!hasZLAS && String.Compare(Path.GetExtension(lasf.Name), ".ZLAS", true) == 0)
                        {
                            hasZLAS = true;
                        }

                        // The missing state was copied into fileMissing before this release, so
                        // the file object is not touched afterward.
                        Marshal.ReleaseComObject(lasf);

                        if (fileMissing)
                        {
                            ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152,
                                    "Input LAS Dataset is invalid. At least one LAS file is missing.", 0, Messages);
                            // Stops at the first missing file, so files later in the list are not
                            // checked for the zLAS extension.
                            break;
                        }
                    }

                    if (hasZLAS)
                    {
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152,
                                   "One or more zLAS files are referenced. Classification will fail if these are within the processing extent.", 0, Messages);
                    }
                }
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Reads the five inputs by index, builds the area of interest and calls ModelKey. Every
        /// failure path adds exactly one error message and then throws a new exception, which marks
        /// the run as failed. The finally block releases the COM objects gathered along the way.
        /// </summary>
        public void Execute(ESRI.ArcGIS.esriSystem.IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel trackcancel, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr, ESRI.ArcGIS.Geodatabase.IGPMessages message)
        {
            IGPParameter inLASDParameter = (IGPParameter)paramvalues.get_Element(0);
            IGPValue inputLASDValue = m_GPUtilities.UnpackGPValue(inLASDParameter);

            IGPParameter zTolParameter = (IGPParameter)paramvalues.get_Element(1);
            IGPValue zTolValue = m_GPUtilities.UnpackGPValue(zTolParameter);

            IGPParameter bitFlagParameter = (IGPParameter)paramvalues.get_Element(2);
            IGPValue bitFlagValue = m_GPUtilities.UnpackGPValue(bitFlagParameter);

            IGPParameter editAllFilesParameter = (IGPParameter)paramvalues.get_Element(3);
            IGPValue editAllFilesValue = m_GPUtilities.UnpackGPValue(editAllFilesParameter);

            IGPParameter calcStatsParameter = (IGPParameter)paramvalues.get_Element(4);
            IGPValue calcStatsValue = m_GPUtilities.UnpackGPValue(calcStatsParameter);

            double zTol;
            bool setBitFlag;
            // Stays true when the classify_entire_files value is empty, so the default is to
            // classify only within the processing extent.
            bool classifyProcExtOnly = true;
            bool calcStats;
            // Stays true unless a usable processing extent is found. Once one is found, only files
            // touching the area of interest are processed.
            bool editAllFiles = true;

            ILasDataset lasDS = null;
            IGPEnvironment pEnv = null;
            IGPExtent gpExt = null;
            IEnvelope esriEnv = null;
            IEnvelope pEnv2 = null;
            esriGPExtentEnum gpExtEnum;
            IGPValue gpVal = null;
            string result;

            // Set once ModelKey's message is added, so the catch block does not add a second error
            // for the exception thrown right after it.
            bool msgAdded = false;


            try
            {
                //Get input las dataset
                if (inputLASDValue is DELasDataset)
                {
                    // Same two input forms as in UpdateMessages, except that a dataset element is
                    // opened through OpenDataset rather than by catalog path.
                    lasDS = (ILasDataset)m_GPUtilities.OpenDataset(inputLASDValue);
                }
                else
                {
                    ILasDatasetLayer lasDSLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(inputLASDValue);
                    lasDS = lasDSLayer.Dataset;
                    Marshal.ReleaseComObject(lasDSLayer);
                }

                zTol = ((IGPDouble)zTolValue).Value;
                setBitFlag = ((IGPBoolean)bitFlagValue).Value;
                // An empty value leaves classifyProcExtOnly true; a checked box makes it false.
                if (!editAllFilesValue.IsEmpty())
                {
                    classifyProcExtOnly = !((IGPBoolean)editAllFilesValue).Value;
                }

                calcStats = ((IGPBoolean)calcStatsValue).Value;

                //Use the processing extent if it is set
                pEnv = envMgr.FindEnvironment("extent");
                gpVal = pEnv.Value;

                // The extent environment can hold either of two value types. A GPExtent counts
                // only when its kind is an explicit extent and its text is non-empty; otherwise
                // the dataset extent is used. In both branches only the four XY bounds are copied
                // into a new envelope.
                if (gpVal is IGPExtent)
                {
                    gpExt = ((IGPExtent)gpVal);
                    esriEnv = gpExt.GetExtent(out gpExtEnum);

                    if (gpExtEnum == esriGPExtentEnum.esriGPExtentEnumExtent && !(((IGPValue)gpExt).GetAsText()).Equals(""))
                    {
                        //Override the LAS dataset extent with the processing extent
                        pEnv2 = new EnvelopeClass();
                        pEnv2.XMin = esriEnv.XMin;
                        pEnv2.XMax = esriEnv.XMax;
                        pEnv2.YMin = esriEnv.YMin;
                        pEnv2.YMax = esriEnv.YMax;
                        editAllFiles = false;
                    }
                }
                else if (gpVal is GPEnvelope)
                {
                    IEnvelope pEnv3;
                    esriGPExtentEnum gpExtEnum2;
                    // For an envelope value the bounds come from IGPUtilities2.GetExtent, and a
                    // null result falls back to the dataset extent.
                    pEnv3 = ((IGPUtilities2)m_GPUtilities).GetExtent(gpVal, out gpExtEnum2);

                    if (pEnv3 != null)
                    {
                        pEnv2 = new EnvelopeClass();
                        pEnv2.XMin = pEnv3.XMin;
                        pEnv2.XMax = pEnv3.XMax;
                        pEnv2.YMin = pEnv3.YMin;
                        pEnv2.YMax = pEnv3.YMax;
                        editAllFiles = false;
                    }

                }

                // No usable processing extent was found, so the whole dataset extent becomes the
                // area of interest and editAllFiles stays true, meaning every file is processed.
                if (pEnv2 == null)
                {
                    pEnv2 = lasDS.Extent;
                }

                
                // Example: with a processing extent set and the box unchecked, editAllFiles is
                // false and classifyProcExtOnly is true, so only files touching the extent are
                // tiled, and only over the part inside it. With the box checked, the same files
                // are tiled over their full extent.
                result = ModelKey(lasDS, pEnv2, zTol, setBitFlag, editAllFiles, calcStats, classifyProcExtOnly, message, trackcancel);

                // ModelKey catches its own exceptions and returns their text, so an error shows up
                // only as a mismatch with SUCCESS_MSG.
                if (!result.Equals(SUCCESS_MSG))
                {
                    msgAdded = true;
                    message.AddError(100, result);
                    //throw exception to set failure for GP object
                    throw new Exception();

                }
                return;

            }
            catch (Exception ex)
            {
                if (!msgAdded)
                {
                    // Reached for exceptions raised in Execute itself, such as an input value that
                    // cannot be cast to the expected interface.
                    message.AddError(100, ex.Message);
                }
                //throw exception to set failure for GP object
                throw new Exception();
            }
            finally
            {
                // Runs whether the run succeeded or failed; each object is released only if it was
                // assigned.
                if (pEnv != null) { Marshal.ReleaseComObject(pEnv); }
                if (gpVal != null) { Marshal.ReleaseComObject(gpVal); }
                if (esriEnv != null) { Marshal.ReleaseComObject(esriEnv); }
                if (pEnv2 != null) { Marshal.ReleaseComObject(pEnv2); }
                if (lasDS != null) { Marshal.ReleaseComObject(lasDS); }
            }

        }
        /// <summary>
        /// Classifies ground points as model key-points file by file. Each processed file is split
        /// into square tiles. For each tile, that file's ground points are loaded into an in-memory
        /// TIN, the TIN is decimated with zTol, and the points behind the surviving nodes are set
        /// to class 8 or given the flag bit. Pending edits are written once they exceed a million,
        /// and the rest after each file. Returns SUCCESS_MSG, or the message of any exception
        /// raised on the way.
        /// </summary>
        private string ModelKey(ILasDataset lasDS, IEnvelope aoi, double zTol, bool setBitFlag, bool editAllFiles, 
            bool calcStats, bool classifyProcExtOnly, IGPMessages message, ITrackCancel trackCancel)
        {
            // Sets both the length of wksPoints and the count requested from each Next call, so
            // the buffer and the request size stay equal.
            int BUFF_SIZE = 5000;
            int currentFileCount = 0;
            int numFiles = 0;
            bool editedPts;
            long totalPts = 0;
            long totalPtsEdits = 0;
            ILasPointEdit lasPtEd = (ILasPointEdit)lasDS;
            ILasPointCloud lasPnts = (ILasPointCloud)lasDS;
            ILasSurface lasTS = lasDS.CreateDynamicSurface();

            ILasFilter lasFilter = new LasFilterClass();
            IEnvelope aoi2 = new EnvelopeClass();

            ILongArray classArray = new LongArrayClass();

            ILongArray fileIndexes = new LongArrayClass();
            ILongArray classCodes = new LongArrayClass();
            IDoubleArray pointIds = new DoubleArrayClass();
            IDoubleArray keyPointIds = new DoubleArrayClass();

            IEnvelope lasFileExt = null;
            IRelationalOperator aoiRelOp;
            IProgressor progressor = null;

            try
            {

                WKSPointZ[] wksPoints = new WKSPointZ[BUFF_SIZE];

                //Ground class only
                classArray.Add(2);

                // Counts the files that will be processed so the progressor range equals the steps
                // taken below. This test must stay in step with the condition in the main loop.
                if (editAllFiles)
                {
                    numFiles = lasDS.FileCount;
                }
                else
                {
                    for (int y = 0; y < lasDS.FileCount; y++)
                    {
                        ILasFile lasFile = lasDS.get_File(y);
                        IEnvelope lasFileExt2 = (IEnvelope)lasFile.Extent;
                        IRelationalOperator roperator = (IRelationalOperator)lasFileExt2;

                        if (!roperator.Disjoint(aoi))
                        {
                            numFiles++;
                        }

                        Marshal.ReleaseComObject(lasFileExt2);
                        Marshal.ReleaseComObject(lasFile);
                    }
                }


                //Create and configure the progressor
                progressor = trackCancel.Progressor;
                ((IStepProgressor)progressor).StepValue = 1;
                //Setup the progressor range
                ((IStepProgressor)progressor).MaxRange = numFiles;
                //Show initial progress
                progressor.Show();

                // Walks every file, skipped ones included, because j is also the file index
                // compared with fileIndexes and passed to the edit calls.
                for (int j = 0; j < lasDS.FileCount; j++)
                {
                    IEnvelope lasFileExt2 = null;

                    ILasFile lasFile = lasDS.get_File(j);
                    int majorVersion, minorVersion;
                    // The version decides how edits are written: LAS 1.0 files always get
                    // class-code edits.
                    lasFile.GetVersion(out majorVersion, out minorVersion);



                    lasFileExt = (IEnvelope)lasFile.Extent;
                    aoiRelOp = (IRelationalOperator)lasFileExt;


                    if (editAllFiles || !aoiRelOp.Disjoint(aoi))
                    {

                        // Tiles are sized for about five million points each, assuming even
                        // density over a square file. Example: a file 1000 units wide holding
                        // 10,000,000 points gives 1000 / 2 = 500, which makes four 500 x 500 tiles
                        // of about 2.5 million points each. With 5,000,000 points or fewer, the
                        // tile is at least as wide as the file, so one tile covers it.
                        double tileSize = lasFileExt.Width / (lasFile.NumberOfPointRecords / 5000000.0);
                        double lasPntSpacing = lasFile.EstimatePointSpacing(lasFile.HasStatistics);

                        // Whole-file mode tiles the full file extent; otherwise the AOI is clipped
                        // to the file. Example: an AOI spanning x 50 to 300 over a file spanning x
                        // 0 to 200 gives a tiling range of x 50 to 200.
                        if (!classifyProcExtOnly)
                        {
                            lasFileExt2 = lasFileExt;
                        }
                        else
                        {

                            // Cloned so that clipping leaves aoi unchanged, since aoi is reused
                            // for every file.
                            lasFileExt2 = (IEnvelope)(((IClone)aoi).Clone());

                            if (lasFileExt2.XMin < lasFileExt.XMin) { lasFileExt2.XMin = lasFileExt.XMin; }
                            if (lasFileExt2.YMin < lasFileExt.YMin) { lasFileExt2.YMin = lasFileExt.YMin; }
                            if (lasFileExt2.XMax > lasFileExt.XMax) { lasFileExt2.XMax = lasFileExt.XMax; }
                            if (lasFileExt2.YMax > lasFileExt.YMax) { lasFileExt2.YMax = lasFileExt.YMax; }
                        }

                        // Tiles walk from the lower-left corner in steps of tileSize. The last row
                        // and column are clipped below so no tile reaches past the file or, when
                        // classifying the processing extent only, past the AOI.
                        for (double x = lasFileExt2.XMin; x < lasFileExt2.XMax; x += tileSize)
                        {
                            for (double y = lasFileExt2.YMin; y < lasFileExt2.YMax; y += tileSize)
                            {
                                double x2 = x + tileSize;
                                // Example: with x 400, tileSize 500 and file XMax 700, x2 becomes
                                // 900 and is then clipped to 700.
                                if (classifyProcExtOnly && x2 > aoi.XMax) { x2 = aoi.XMax; }
                                if (x2 > lasFileExt.XMax) { x2 = lasFileExt.XMax; }
                                double y2 = y + tileSize;
                                if (classifyProcExtOnly && y2 > aoi.YMax) { y2 = aoi.YMax; }
                                if (y2 > lasFileExt.YMax) { y2 = lasFileExt.YMax; }
                                
                                aoi2.PutCoords(x, y, x2, y2);

                                // The filter is reused across tiles; setting the tile envelope
                                // limits the next query to points inside this tile.
                                lasFilter.AreaOfInterest = aoi2;

                                // A fresh TIN bounded by the tile holds only this tile's points
                                // and is released at the end of the tile.
                                ITinEdit localTin = new TinClass();
                                ITinAdvanced tinA = (ITinAdvanced)localTin;
                                localTin.InitNew(aoi2);

                                lasFilter.ClassCodes = classArray;
                                IEnumLasPoint lasEnum = lasPnts.GetLasPoints(null, (ILasPointFilter)lasFilter, 1.0, 1.0);
                                int noPtsRetrieved;
                                // pointIds receives the id of each point. Each id is stored as the
                                // TIN node tag, so a surviving node can later be
                                // traced to its point record.
                                lasEnum.Next(BUFF_SIZE, out noPtsRetrieved, out wksPoints[0], null, fileIndexes, pointIds);

                                while (noPtsRetrieved > 0)
                                {
                                    totalPts += noPtsRetrieved;

                                    for (int k = 0; k < noPtsRetrieved; k++)
                                    {
                                        // The query covers every file in the dataset, so points
                                        // from overlapping files land here too. Only points of
                                        // file j enter the TIN, because the edits below target
                                        // file j alone.
                                        if (fileIndexes.get_Element(k) == j)
                                        {
                                            WKSPointZ aPoint = wksPoints[k];
                                            int testval = tinA.NodeCount;
                                            // The id arrives as a double in pointIds and is cast
                                            // to int to serve as the node tag.
                                            int ptInfo = (int)pointIds.get_Element(k);
                                            localTin.AddWKSPointZ(ref aPoint, ptInfo);
                                        }
                                        else
                                        {
                                            totalPtsEdits += 1;
                                        }
                                    }
                                    lasEnum.Next(BUFF_SIZE, out noPtsRetrieved, out wksPoints[0], null, fileIndexes, pointIds);
                                }



                                ITinSurface2 tinSurf = (ITinSurface2)localTin;
                                double dZ = zTol;
                                bool preserve = false;
                                object ptList = null;
                                ITin qTin;
                                object qTinInfo = null;

                                 // qTin receives the decimated TIN. Point ids are read back from
                                 // its node tags, so the loop below depends on retained nodes
                                 // keeping the tags set by AddWKSPointZ.
                                 tinSurf.DecimateNodes(null, dZ, preserve, ref ptList, out qTin, ref qTinInfo);

                                ITinAdvanced qTinA = (ITinAdvanced)qTin;

                                // Iteration starts at node index 5. This skips the four super
                                // nodes of the decimated TIN, so a TIN with four nodes or fewer
                                // yields no key-points.
                                if (qTinA != null && qTinA.NodeCount > 4)
                                {
                                    for (int i = 5; i <= qTinA.NodeCount; i++)
                                    {
                                        double ptInfo = qTinA.GetNodeTagValue(i);

                                        // Only tags above zero are taken as point ids. Each id is
                                        // added together with one class code, so the two arrays
                                        // stay aligned.
                                        if (ptInfo > 0.0)
                                        {
                                            keyPointIds.Add(ptInfo);
                                            //Model key-point class code
                                            classCodes.Add(8);
                                        }
                                    }
                                }

                                // Once more than 1,000,000 edits are pending, they are written
                                // mid-file instead of waiting for the file to end, which bounds
                                // the size of both arrays.
                                if (classCodes.Count > 1000000)
                                {
                                    // LAS 1.0 files have no classification flag bit to set,
                                    // so the class code is always rewritten to 8 there,
                                    // whatever setBitFlag says.
                                    if (majorVersion == 1 && minorVersion == 0)
                                    {
                                        lasPtEd.EditClassCode(j, keyPointIds, classCodes, out editedPts);
                                    }
                                    else
                                    {
                                        if (setBitFlag)
                                        {
                                            // Flag mode passes the point ids and -1 as the class
                                            // argument, sets the middle of the three flag-edit
                                            // slots and leaves the other two unchanged. classCodes
                                            // is not used on this path.
                                            lasPtEd.EditClassCodeByClass(j, keyPointIds, -1, esriLasClassFlagEditType.esriLasClassFlagEditTypeIgnore,
                                                esriLasClassFlagEditType.esriLasClassFlagEditTypeSet, esriLasClassFlagEditType.esriLasClassFlagEditTypeIgnore, out editedPts);
                                        }
                                        else
                                        {
                                            lasPtEd.EditClassCode(j, keyPointIds, classCodes, out editedPts);
                                        }
                                    }
                                    // Both arrays are cleared together so that keyPointIds and
                                    // classCodes stay the same length and aligned entry for
                                    // entry.
                                    keyPointIds.RemoveAll();
                                    classCodes.RemoveAll();
                                }
                                if (localTin != null)
                                {
                                    Marshal.ReleaseComObject(localTin);
                                }
                                if (qTin != null)
                                {
                                    Marshal.ReleaseComObject(qTin);
                                }
                                if (lasEnum != null)
                                {
                                    Marshal.ReleaseComObject(lasEnum);
                                }
                            }
                        }

                        //Edit the dataset...
                        if (classCodes.Count > 0)
                        {
                            // Writes the edits still pending for file j after its last tile, using
                            // the same version and flag rules as the mid-file flush. The arrays
                            // are emptied so the next file starts with nothing pending.
                            if (majorVersion == 1 && minorVersion == 0)
                            {
                                lasPtEd.EditClassCode(j, keyPointIds, classCodes, out editedPts);
                            }
                            else
                            {
                                if (setBitFlag)
                                {
                                    lasPtEd.EditClassCodeByClass(j, keyPointIds, -1, esriLasClassFlagEditType.esriLasClassFlagEditTypeIgnore,
                                        esriLasClassFlagEditType.esriLasClassFlagEditTypeSet, esriLasClassFlagEditType.esriLasClassFlagEditTypeIgnore, out editedPts);
                                }
                                else
                                {
                                    lasPtEd.EditClassCode(j, keyPointIds, classCodes, out editedPts);
                                }
                            }
                            keyPointIds.RemoveAll();
                            classCodes.RemoveAll();
                        }
                        // When classifying whole files, lasFileExt2 is the same object as
                        // lasFileExt. That object is released here, and lasFileExt is cleared so
                        // that the release below does not pass it to ReleaseComObject again.
                        if (lasFileExt2 != null)
                        {
                            Marshal.ReleaseComObject(lasFileExt2);
                            if (lasFileExt2 == lasFileExt) { lasFileExt = null; }
                        }

                        //Update the progressor
                        ((IStepProgressor)progressor).Position = currentFileCount + 1;
                        // Position was set to this count plus one just above, so after the last
                        // processed file it equals MaxRange.
                        currentFileCount++;
                    }
                    // In whole-file mode lasFileExt was cleared above. It is released here only in
                    // clipped mode or when the file was skipped.
                    if (lasFileExt != null)
                    {
                        Marshal.ReleaseComObject(lasFileExt);
                    }
                    if (lasFile != null)
                    {
                        Marshal.ReleaseComObject(lasFile);
                    }
                }

                // Runs only on request: statistics are recalculated for the whole dataset, which
                // is then saved. The returned codes are released without being inspected.
                if (calcStats)
                {
                    ILongArray returnCodesStats = new LongArrayClass();
                    ((ILasDatasetEdit)lasDS).CalculateStatistics(null, false, out returnCodesStats);
                    ((ILasDatasetEdit)lasDS).Save();
                    Marshal.ReleaseComObject(returnCodesStats);
                }


                return SUCCESS_MSG;

            }
            catch (Exception ex)
            {
                // Returns the exception text instead of rethrowing. Execute recognises it as a
                // failure because it differs from SUCCESS_MSG.
                return ex.Message;
            }
            finally
            {
                // Objects created once per run are released here on every path; per-tile and
                // per-file objects are released inside the loops.
                if (lasTS != null)
                {
                    Marshal.ReleaseComObject(lasTS);
                }
                Marshal.ReleaseComObject(lasFilter);
                Marshal.ReleaseComObject(aoi2);
                Marshal.ReleaseComObject(classArray);
                Marshal.ReleaseComObject(fileIndexes);
                Marshal.ReleaseComObject(classCodes);
                Marshal.ReleaseComObject(pointIds);
                Marshal.ReleaseComObject(keyPointIds);
            }



        }


        /// <summary>
        /// Resolves the tool's name object through the function factory, using m_ToolName as the
        /// key.
        /// </summary>
        public ESRI.ArcGIS.esriSystem.IName FullName
        {
            get
            {
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)functionFactory.GetFunctionName(m_ToolName);
            }
        }

        /// <summary>
        /// No custom renderer is supplied, and the two members below give no help context or help
        /// file.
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
        /// Tries product codes in a fixed order, from Advanced through ArcServer. At the first
        /// product whose 3D Analyst extension code reports available, it initializes that product,
        /// checks out the extension and returns true. When none qualifies, it returns false without
        /// initializing anything.
        /// </summary>
        public bool IsLicensed()
        {
            esriLicenseExtensionCode m_extCode;
            bool m_issue_license = false;
            //Verify if the Extension Name can be issued
            esriLicenseStatus m_licenseStatus = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize m_aoinit = new AoInitializeClass();
            m_extCode = esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst;

            if (m_aoinit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, m_extCode) == m_licenseStatus)
            {
                m_aoinit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                m_aoinit.CheckOutExtension(m_extCode);
                m_issue_license = true;
            }
            else if (m_aoinit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, m_extCode) == m_licenseStatus)
            {
                m_aoinit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                m_aoinit.CheckOutExtension(m_extCode);
                m_issue_license = true;
            }
            else if (m_aoinit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, m_extCode) == m_licenseStatus)
            {
                m_aoinit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                m_aoinit.CheckOutExtension(m_extCode);
                m_issue_license = true;
            }
            else if (m_aoinit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, m_extCode) == m_licenseStatus)
            {
                m_aoinit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                m_aoinit.CheckOutExtension(m_extCode);
                m_issue_license = true;
            }
            else if (m_aoinit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, m_extCode) == m_licenseStatus)
            {
                m_aoinit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                m_aoinit.CheckOutExtension(m_extCode);
                m_issue_license = true;
            }
            else if (m_aoinit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, m_extCode) == m_licenseStatus)
            {
                m_aoinit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                m_aoinit.CheckOutExtension(m_extCode);
                m_issue_license = true;
            }

            return m_issue_license;

        }

        public string MetadataFile
        {
            get
            {

                // Resolves to a path beside the loaded assembly, so ModelKey.xml is looked up in
                // the same folder as the tool's DLL.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        /// <summary>
        /// No custom dialog class is supplied.
        /// </summary>
        public UID DialogCLSID
        {
            //Set the dialog if desired
            get { return null; }
        }
        #endregion
    }
}
