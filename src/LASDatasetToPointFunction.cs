/*
 * Copies the points of a LAS dataset, or of a LAS dataset layer, into a new point feature class as
 * a geoprocessing tool. The framework reads ParameterInfo for the five parameter definitions. It
 * then calls Validate, which caches those definitions, fills in a default output through
 * UpdateParameters, runs internal validation and lets UpdateMessages flag missing LAS files.
 * Execute unpacks the same five parameters by position, limits the points to the extent
 * environment, checks the point count against the budget, builds the output with a fixed field
 * list and inserts one feature per LAS point while reporting progress. IsLicensed checks out the
 * 3D Analyst extension under the first product level that reports it available.
 */
namespace DDDAnalystSampleTools
{
    // Lidar function classes

    /// <summary>
    /// Inherits from the geoprocessing tool class to execute the LASDatasetToPoint tool.
    /// </summary>
    public class LASDatasetToPointFunction : ESRI.ArcGIS.Geoprocessing.IGPFunction2
    {
        /// <summary>
        /// Parameter definitions built from ParameterInfo on the first Validate call and reused by
        /// later calls for internal validation; null until then.
        /// </summary>
        private ESRI.ArcGIS.esriSystem.IArray m_Parameters = null;
        /// <summary>
        /// Shared helper for unpacking, opening, decoding and validating parameter values; created
        /// once in the constructor and used by Execute, UpdateMessages, UpdateParameters and
        /// Validate.
        /// </summary>
        private ESRI.ArcGIS.Geoprocessing.IGPUtilities m_GPUtilities = null;
        /// <summary>
        /// Tool name returned by Name, looked up by FullName through the function factory, and
        /// passed when generating the default output value.
        /// </summary>
        private string m_ToolName = "LASDatasetToPoint";
        /// <summary>
        /// File name only; MetadataFile joins it to the folder of the executing assembly.
        /// </summary>
        private string m_metadatafile = "LASDatasetToPoint.xml";

        /// <summary>
        /// Initializes an instance of the LASDatasetToPointFunction class.
        /// </summary>
        public LASDatasetToPointFunction()
	    {
            // The constructor only creates the utilities object; every other member builds its
            // objects when it is called.
            m_GPUtilities = new ESRI.ArcGIS.Geoprocessing.GPUtilitiesClass();
	    }

        /// <summary>
	    /// Used in dialogs to specify the custom dialog class.
	    /// </summary>	
	    public ESRI.ArcGIS.esriSystem.UID DialogCLSID
	    {
		    // Null means no custom dialog class is given for this tool.
		    get { return null; }
	    }

        /// <summary>
        /// Gets the name used to identify the tool in the user interface.
        /// </summary>
	    public string DisplayName
	    {
		    get { return "LAS Dataset To Point"; }
	    }

        /// <summary>
        /// Starts execution of this function.
        /// </summary>
        /// <param name="paramvalues">An IArray containing the arguments of this function.</param>
        /// <param name="TrackCancel">A track cancel object that can be used to cancel this operation.</param>
        /// <param name="envMgr">An IGPEnvironmentManager that presents the environment settings used to invoke this function.</param>
        /// <param name="Messages">A collection of messages used by the function to pass warning or error information to the calling object.</param>
	    public void Execute(ESRI.ArcGIS.esriSystem.IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
            // Populate variable names for each parameter
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameter gpIn = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(0);
            // Parameter positions 0 to 4 follow the order in which ParameterInfo adds them, so
            // moving a parameter there means changing every get_Element index here, in
            // UpdateMessages and in UpdateParameters.
            ESRI.ArcGIS.Geodatabase.IGPValue pIn = m_GPUtilities.UnpackGPValue(gpIn);

            ESRI.ArcGIS.Geoprocessing.IGPParameter gpPointOut = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(1);
            ESRI.ArcGIS.Geodatabase.IGPValue pPointOut = m_GPUtilities.UnpackGPValue(gpPointOut);

            ESRI.ArcGIS.Geoprocessing.IGPParameter gpCnt = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(2);
            // The point budget is a required parameter, so it is cast to IGPLong below without an
            // empty check.
            ESRI.ArcGIS.Geodatabase.IGPValue pCnt = m_GPUtilities.UnpackGPValue(gpCnt);

            ESRI.ArcGIS.Geoprocessing.IGPParameter gpBudgTestAcc = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(3);
            // The two optional Booleans at positions 3 and 4 are read only when they are not
            // empty; otherwise their flags below keep the value false.
            ESRI.ArcGIS.Geodatabase.IGPValue pBudgTestAcc = m_GPUtilities.UnpackGPValue(gpBudgTestAcc);

            ESRI.ArcGIS.Geoprocessing.IGPParameter gpAllAttr = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(4);
            ESRI.ArcGIS.Geodatabase.IGPValue pAllAttr = m_GPUtilities.UnpackGPValue(gpAllAttr);

            // internal tool vars
            int pCntVal = 0;
            bool budgetTestAccuracy = false;
            bool outputAllAttributes = false;
            ESRI.ArcGIS.GeoDatabaseExtensions.ILasDataset pLasDs = null;
            ESRI.ArcGIS.GeoDatabaseExtensions.ILasFilter pLasFilter = null;
            ESRI.ArcGIS.Geometry.ISpatialReference pLasDsSR = null;
            ESRI.ArcGIS.Geoprocessing.IGPEnvironment pExtentEnv = null;
            ESRI.ArcGIS.Geoprocessing.IGPExtent pGpExtent = null;
            ESRI.ArcGIS.Geometry.IEnvelope pEnv = null;
            // Stays null unless the extent environment yields an envelope; a null value here means
            // no area of interest is set on the filter and the whole dataset is read.
            ESRI.ArcGIS.Geometry.Envelope pExtent = null;
            ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum pGpExtentType;
            ESRI.ArcGIS.Geodatabase.IGPValue pExtentVal = null;

            // TrackCancel Feedback
            ESRI.ArcGIS.esriSystem.IProgressor pProgressor = null;

            // Set only when this method has already added its own error message, so the catch
            // block does not add a second one.
            bool errorFlag = false;

            try
            {
                // Input value parameter can be a LAS Dataset or a LAS Layer, so both cases are handled

                if (pIn is ESRI.ArcGIS.DataSourcesFile.DELasDataset)
                {
                    // A dataset input is opened directly and has no layer filter, so pLasFilter
                    // stays null here and an empty filter is created further down.
                    pLasDs = (ESRI.ArcGIS.GeoDatabaseExtensions.ILasDataset)m_GPUtilities.OpenDataset(pIn);
                }
                else
                {
                    // A layer input supplies both its dataset and its filter.
                    ESRI.ArcGIS.Carto.ILasDatasetLayer pLasLayer = (ESRI.ArcGIS.Carto.ILasDatasetLayer)m_GPUtilities.DecodeLayer(pIn);
                    pLasDs = pLasLayer.Dataset;
                    // Works on a clone of the layer's filter and clears its area of interest, so
                    // only the extent environment, applied below, can limit the area read.
                    pLasFilter = pLasLayer.Filter.Clone();
                    pLasFilter.AreaOfInterest = null;
                    // The layer object is released once its dataset and filter have been taken
                    // from it.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasLayer);
                }

                pCntVal = ((ESRI.ArcGIS.Geoprocessing.IGPLong)pCnt).Value;

                if (!pBudgTestAcc.IsEmpty())
                {
                    budgetTestAccuracy = ((ESRI.ArcGIS.Geoprocessing.IGPBoolean)pBudgTestAcc).Value;
                }
                
                if (!pAllAttr.IsEmpty() )
                {
                    outputAllAttributes = ((ESRI.ArcGIS.Geoprocessing.IGPBoolean)(pAllAttr)).Value;
                }

                // The extent environment can arrive as an IGPExtent or as a GPEnvelope; each
                // branch below copies the four bounds into a new envelope, and any other value
                // leaves pExtent null.
                pExtentEnv = envMgr.FindEnvironment("extent");
                pExtentVal = pExtentEnv.Value;

                if (pExtentVal is ESRI.ArcGIS.Geoprocessing.IGPExtent)
                {
                    // set to the env extent
                    pGpExtent = (ESRI.ArcGIS.Geoprocessing.IGPExtent)pExtentVal;

                    // The out parameter reports what kind of extent this is, and the next test
                    // honours only the explicit value kind.
                    pEnv = pGpExtent.GetExtent(out pGpExtentType);

                    // Only an explicit extent value with non-empty text limits the area. Any other
                    // extent type leaves pExtent null and no area limit is applied.
                    if (pGpExtentType == ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum.esriGPExtentValue && !((ESRI.ArcGIS.Geodatabase.IGPValue)(pGpExtent)).GetAsText().Equals(""))
                    {
                        // feature extent
                        pExtent = new ESRI.ArcGIS.Geometry.EnvelopeClass();

                        // setup the input envelope
                        pExtent.XMin = pEnv.XMin;
                        pExtent.XMax = pEnv.XMax;
                        pExtent.YMin = pEnv.YMin;
                        pExtent.YMax = pEnv.YMax;
                    }
                }
                else if (pExtentVal is ESRI.ArcGIS.Geoprocessing.GPEnvelope)
                {
                    ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum gpExtentType;

                    // A null envelope leaves pExtent null, so no area limit is applied.
                    ESRI.ArcGIS.Geometry.IEnvelope pOutEnvelope = ((ESRI.ArcGIS.Geoprocessing.IGPUtilities2)m_GPUtilities).GetExtent(pExtentVal, out gpExtentType);

                    if (pOutEnvelope != null)
                    {
                        pExtent = new ESRI.ArcGIS.Geometry.EnvelopeClass();

                        // setup the input envelope
                        pExtent.XMin = pOutEnvelope.XMin;
                        pExtent.XMax = pOutEnvelope.XMax;
                        pExtent.YMin = pOutEnvelope.YMin;
                        pExtent.YMax = pOutEnvelope.YMax;
                    }
                }

                // Dataset inputs reach this point with no filter, so an empty one is made; it is
                // still needed because both point queries and the estimate take their area of
                // interest from it.
                if (pLasFilter == null)
                {
                    pLasFilter = new ESRI.ArcGIS.GeoDatabaseExtensions.LasFilterClass();
                }

                // Use extent derived above to limit the extent that we're building
                //
                if (pExtent != null)
                {
                    // Example: an extent environment of 0,0 to 100,100 becomes the area of
                    // interest, and both the count and the export then see only the points the
                    // filter passes inside it.
                    pLasFilter.AreaOfInterest = pExtent;
                }

                ESRI.ArcGIS.GeoDatabaseExtensions.ILasPointCloud pPntCloud = (ESRI.ArcGIS.GeoDatabaseExtensions.ILasPointCloud)pLasDs;
                ESRI.ArcGIS.esriSystem.IArray pPts = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // Builds one reusable buffer of 5000 point-info objects; each NextLasInfo call
                // fills it and reports in its out count how many elements hold points, and both
                // read passes below share this same buffer.
                const int maxPtArrayCnt = 5000;

                for (int i = 0; i < maxPtArrayCnt; i++)
                {
                    ESRI.ArcGIS.GeoDatabaseExtensions.ILasPointInfo pPt = new ESRI.ArcGIS.GeoDatabaseExtensions.LasPointInfoClass();
                    pPts.Add(pPt);
                }

                double pointCount = 0;
                // The high accuracy test reads every point that passes the filter and sums the
                // fetch counts; for example, fetches of 5000, 5000, 1200 and then 0 give 11200.
                if (budgetTestAccuracy)
                {
                    ESRI.ArcGIS.GeoDatabaseExtensions.IEnumLasPoint lasPts = pPntCloud.GetLasPoints(null, (ESRI.ArcGIS.GeoDatabaseExtensions.ILasPointFilter)pLasFilter, 1, 1);
                    int fetchCnt = 0;
                    lasPts.NextLasInfo(pPts, out fetchCnt);
                    while (fetchCnt > 0)
                    {
                        pointCount = pointCount + fetchCnt;
                        // Each call refills the same buffer, overwriting the previous fetch, since
                        // only the total is kept.
                        lasPts.NextLasInfo(pPts, out fetchCnt);
                    }
                }
                else
                {
                    // Otherwise the dataset's estimate for the filter's area of interest is used,
                    // and that area is null when no extent was applied.
                    pointCount = pPntCloud.EstimatePointCount(pLasFilter.AreaOfInterest);
                }

                // The budget is inclusive: with the default 3000000, a count of exactly 3000000
                // passes and 3000001 fails. Setting errorFlag before throwing keeps the catch
                // block from adding a second message built from the empty exception.
                if (pointCount > pCntVal)
                {
                    errorFlag = true;
                    Messages.AddError(100, "Estimated point count exceeds budget.");
                    throw new System.Exception();
                }

                // An existing output is deleted first so the feature class can be created again
                // under the same name.
                if (m_GPUtilities.Exists(pPointOut) != false)
                {
                    m_GPUtilities.Delete(pPointOut);
                }

                // setup the fc output on disk
                //
                ESRI.ArcGIS.Geodatabase.IDataElement pDE = pPointOut as ESRI.ArcGIS.Geodatabase.IDataElement;
                // The output's name, its path and the workspace that holds it come from the output
                // data element; the workspace is opened from the feature class name that its
                // catalog path yields.
                string name = pDE.Name;
                string path = pDE.GetPath();
                ESRI.ArcGIS.Geodatabase.IFeatureClassName newFCname = (ESRI.ArcGIS.Geodatabase.IFeatureClassName)(new ESRI.ArcGIS.Geoprocessing.GPUtilitiesClass()).CreateFeatureClassName(pDE.CatalogPath);
                ESRI.ArcGIS.Geodatabase.IFeatureWorkspace theWorkspace = (ESRI.ArcGIS.Geodatabase.IFeatureWorkspace)((ESRI.ArcGIS.esriSystem.IName)((ESRI.ArcGIS.Geodatabase.IDatasetName)newFCname).WorkspaceName).Open();

                // The LAS dataset's spatial reference is handed to the creation call only when the
                // class sits directly in a workspace; inside a feature dataset no spatial
                // reference is passed.
                ESRI.ArcGIS.Geometry.ISpatialReference pFCSR = pLasDs.SpatialReference;
                dbUtilFunctions.dbUtil dbutil = new dbUtilFunctions.dbUtil();

                if (newFCname.FeatureDatasetName == null)
                {
                    dbutil.CreateFeatureClassWS(theWorkspace, name, ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint, false, true, pFCSR, -1);
                }
                else
                {
                    // The feature dataset is opened from the name's feature dataset name, and the
                    // class is created inside it.
                    ESRI.ArcGIS.Geodatabase.IFeatureDataset pFDs = (ESRI.ArcGIS.Geodatabase.IFeatureDataset)((ESRI.ArcGIS.esriSystem.IName)(newFCname).FeatureDatasetName).Open();
                    dbutil.CreateFeatureClassDS(pFDs, name, ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint, false, true, -1);
                }

                ESRI.ArcGIS.Geodatabase.IFeatureClass pFC = null;

                // The created class is reopened by name from the workspace so fields can be added
                // and features inserted.
                pFC = theWorkspace.OpenFeatureClass(name);

                // add specific fields
                ESRI.ArcGIS.esriSystem.IStringArray pFieldNameArray = new ESRI.ArcGIS.esriSystem.StrArrayClass();
                pFieldNameArray.Add("Class");
                pFieldNameArray.Add("Return");
                pFieldNameArray.Add("Intensity");
                pFieldNameArray.Add("Z");

                // Must test the same flag as the AddField block below and the insert loop, or
                // FindField would look up fields that were never created.
                if (outputAllAttributes)
                {
                    pFieldNameArray.Add("NumReturns");
                    pFieldNameArray.Add("ScanDir");
                    pFieldNameArray.Add("Edge");
                    pFieldNameArray.Add("ScanRank");
                    pFieldNameArray.Add("UserData");
                    pFieldNameArray.Add("PointSrcID");
                    pFieldNameArray.Add("GPSTime");
                    pFieldNameArray.Add("Red");
                    pFieldNameArray.Add("Green");
                    pFieldNameArray.Add("Blue");
                    pFieldNameArray.Add("Synthetic");
                    pFieldNameArray.Add("Key");
                    pFieldNameArray.Add("Withheld");
                }

                // The four primary fields are always created: Class and Return as small integers,
                // Intensity as an integer and Z as a double.
                dbutil.AddField(pFC, "Class", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                dbutil.AddField(pFC, "Return", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                dbutil.AddField(pFC, "Intensity", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger, 4, 0, 0);
                dbutil.AddField(pFC, "Z", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble, 12, 0, 0);

                if (outputAllAttributes)
                {
                    dbutil.AddField(pFC, "NumReturns", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "ScanDir", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "Edge", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "ScanRank", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "UserData", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "PointSrcID", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                    dbutil.AddField(pFC, "GPSTime", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                    dbutil.AddField(pFC, "Red", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "Green", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "Blue", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "Synthetic", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "Key", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                    dbutil.AddField(pFC, "Withheld", true, ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);
                }

                ESRI.ArcGIS.esriSystem.ILongArray pFieldIndexArray = new ESRI.ArcGIS.esriSystem.LongArrayClass();

                // Resolves each field name to its index once, so the loop sets values by index
                // rather than searching by name for every point.
                for (int i = 0; i < pFieldNameArray.Count; i++)
                {
                    pFieldIndexArray.Add(pFC.FindField(pFieldNameArray.get_Element(i)));
                }

                // One insert cursor and one feature buffer serve every point; the buffer's shape
                // and values are overwritten before each InsertFeature call.
                ESRI.ArcGIS.Geodatabase.IFeatureCursor ptInserts = pFC.Insert(true);
                ESRI.ArcGIS.Geodatabase.IFeatureBuffer ptBuffer = pFC.CreateFeatureBuffer();

                ESRI.ArcGIS.Geodatabase.IFeatureClassLoad pFeatureClassLoad = null;

                // Load-only mode is used only when the class supports it, and is switched off
                // again after the insert loop.
                if (pFC is ESRI.ArcGIS.Geodatabase.IFeatureClassLoad)
                {
                    pFeatureClassLoad = (ESRI.ArcGIS.Geodatabase.IFeatureClassLoad)pFC;
                    pFeatureClassLoad.LoadOnlyMode = true;
                }

                #region progress tracking

                // get the progressor from the track cancel object
                pProgressor = TrackCancel.Progressor;

                // Every 100 inserted points the loop checks for cancel and steps the progressor by
                // 100, against a range set to the point count found above. Example: 250 points
                // give steps after points 100 and 200, and the last 50 points make no step.
                int progressCnt = 100;

                ((ESRI.ArcGIS.esriSystem.IStepProgressor)pProgressor).StepValue = progressCnt;
                ((ESRI.ArcGIS.esriSystem.IStepProgressor)pProgressor).MaxRange = (int)pointCount;

                pProgressor.Show();

                #endregion

                //Initialize point feature shape
                ESRI.ArcGIS.Geometry.IPoint pt = new ESRI.ArcGIS.Geometry.PointClass();
                ((ESRI.ArcGIS.Geometry.IZAware)pt).ZAware = true;

                // Counts points since the last cancel check; it is reset to 0 after each step.
                int inc = 0;

                // A second query with the same filter reads the points again for export, since the
                // first pass, when it ran, only counted them.
                ESRI.ArcGIS.GeoDatabaseExtensions.IEnumLasPoint lasPts1 = pPntCloud.GetLasPoints(null, (ESRI.ArcGIS.GeoDatabaseExtensions.ILasPointFilter)pLasFilter, 1, 1);
                int fetchCnt1 = 0;
                bool cancelled = false;
                lasPts1.NextLasInfo(pPts, out fetchCnt1);
                while (fetchCnt1 > 0)
                {
                    // Only the first fetchCnt1 elements of the shared buffer hold points from this
                    // fetch; later elements may still hold an earlier fetch.
                    for (int i = 0; i < fetchCnt1; i++)
                    {
                        ESRI.ArcGIS.GeoDatabaseExtensions.ILasPointInfo pPt = (ESRI.ArcGIS.GeoDatabaseExtensions.ILasPointInfo)pPts.get_Element(i);

                        // The single Z aware point geometry is moved to each LAS location and
                        // reused for every feature.
                        ESRI.ArcGIS.esriSystem.WKSPointZ wksPoint = pPt.WksLocation;
                        pt.X = wksPoint.X;
                        pt.Y = wksPoint.Y;
                        pt.Z = wksPoint.Z;

                        int inten = pPt.Intensity;
                        byte ret = pPt.ReturnNumber;
                        byte numRet = pPt.NumberOfReturns;
                        byte scanDir = pPt.ScanDirectionFlag;
                        byte edge = pPt.EdgeOfFlightLine;
                        byte classCode = pPt.ClassCode;
                        short scanRank = pPt.ScanAngleRank;
                        short userData = pPt.UserData;
                        int pointSrcID = pPt.PointSourceID;
                        double gpsTime = pPt.GpsTime;
                        int red, green, blue;
                        pPt.GetColor(out red, out green, out blue);
                        bool synthetic = pPt.IsSyntheticPoint;
                        bool key = pPt.IsKeyPoint;
                        bool withheld = pPt.IsWithheld;

                        // When only primary attributes are written, indices 0 to 3 are set;
                        // indices 4 to 16 exist only when outputAllAttributes is true.
                        ptBuffer.Shape = pt;
                        ptBuffer.set_Value(pFieldIndexArray.get_Element(0), classCode);
                        ptBuffer.set_Value(pFieldIndexArray.get_Element(1), ret);
                        ptBuffer.set_Value(pFieldIndexArray.get_Element(2), inten);
                        // Z is written both into the point geometry and into its own attribute
                        // field.
                        ptBuffer.set_Value(pFieldIndexArray.get_Element(3), wksPoint.Z);

                        if (outputAllAttributes)
                        {
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(4), numRet);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(5), scanDir);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(6), edge);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(7), scanRank);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(8), userData);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(9), pointSrcID);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(10), gpsTime);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(11), red);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(12), green);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(13), blue);
                            // Synthetic, key and withheld are Boolean values written into small
                            // integer fields.
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(14), synthetic);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(15), key);
                            ptBuffer.set_Value(pFieldIndexArray.get_Element(16), withheld);
                        }

                        ptInserts.InsertFeature(ptBuffer);

                        inc++;
                        if (inc == progressCnt)
                        {
                            // A cancel stops the inner loop at once; the features already inserted
                            // stay in the output.
                            if (!TrackCancel.Continue())
                            {
                                cancelled = true;
                                break;
                            }

                            pProgressor.Step();
                            inc = 0;
                        }
                    }
                    // Breaks the outer fetch loop too; the method then goes on to the cleanup
                    // below and returns normally, without adding an error.
                    if (cancelled)
                    {
                        break;
                    }
                    // Apart from a cancel, the loop ends once a fetch returns zero points.
                    lasPts1.NextLasInfo(pPts, out fetchCnt1);
                }

                // Ends load-only mode after all inserts, whether the loop ran to the end or was
                // cancelled.
                if (pFeatureClassLoad != null)
                {
                    pFeatureClassLoad.LoadOnlyMode = false;
                }

                // These objects were made inside the try block and are not handled by the finally
                // block, so they are released here on the success path.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pPts);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(lasPts1);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(ptBuffer);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(ptInserts);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pFC);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(theWorkspace);
                return;
            }
            catch (System.Exception e)
            {
                // Any failure in the try block arrives here, including the budget error; the
                // exception's message is added unless an error was already added, and a new
                // exception is thrown so the caller sees the run as failed.
                if (!errorFlag)
                {
                    Messages.AddError(100, e.Message);
                }

                throw new System.Exception();
            }
            finally
            {
                // Runs after success, cancel or failure and releases each COM object held in these
                // variables that is not null; objects never reached stay null and are skipped.
                if (pLasDsSR != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasDsSR);
                }

                if (pLasFilter != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasFilter);
                }
                
                if (pProgressor != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pProgressor);
                }

                if (pExtentEnv != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pExtentEnv);
                }

                if (pGpExtent != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pGpExtent);
                }

                if (pEnv != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnv);
                }

                if (pExtent != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pExtent);
                }

                // The dataset is released here for both input kinds, whether it was opened
                // directly or taken from a layer.
                if (pLasDs != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasDs);
                }
            }
	    }

        /// <summary>
        /// Gets the fully qualified name of this function.
        /// </summary>
	    public ESRI.ArcGIS.esriSystem.IName FullName
	    {
            get
            {
                // Asks this assembly's function factory for the name registered under m_ToolName.
                ESRI.ArcGIS.Geoprocessing.IGPFunctionFactory FunctionFactory
                    = new DDDAnalystSampleToolsFunctionFactory();
                return (ESRI.ArcGIS.esriSystem.IName)FunctionFactory.GetFunctionName(m_ToolName);
            }
	    }

	    public object GetRenderer(ESRI.ArcGIS.Geoprocessing.IGPParameter pParam)
	    {
		    // Null means no custom renderer is given for any parameter.
		    return null;
	    }

        /// <summary>
        /// Gets the help context identifier used to specify a function's help topic.
        /// </summary>
	    public int HelpContext
	    {
		    get { return 0; }
	    }

        /// <summary>
        /// Gets the file path for a function's Help file.
        /// </summary>
	    public string HelpFile
	    {
		    get { return null; }
	    }

        /// <summary>
        /// Checks if a license is available for the function.
        /// </summary>
        /// <returns>A Boolean indicating if the function is licensed.</returns>
        public bool IsLicensed()
        {
            // Tries product levels in a fixed order, Advanced, Standard, Basic, Engine,
            // EngineGeoDB and then ArcServer, and stops at the first one for which the 3D Analyst
            // extension is available. That level is initialized, the extension checked out and
            // true returned; if none reports available, nothing is initialized and false is
            // returned.
            bool flag = false;
            // Every branch compares the reported status against this available value.
            ESRI.ArcGIS.esriSystem.esriLicenseStatus licStatus = ESRI.ArcGIS.esriSystem.esriLicenseStatus.esriLicenseAvailable;
            ESRI.ArcGIS.esriSystem.IAoInitialize aoInit = new ESRI.ArcGIS.esriSystem.AoInitializeClass();
            if (aoInit.IsExtensionCodeAvailable(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeAdvanced,
                ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                aoInit.Initialize(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeStandard,
                ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                aoInit.Initialize(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeBasic,
	            ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
	        {
                aoInit.Initialize(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeEngine,
	            ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
	        {
                aoInit.Initialize(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB,
	            ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
	        {
                aoInit.Initialize(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }
	        else if (aoInit.IsExtensionCodeAvailable(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeArcServer,
	            ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
	        {
                aoInit.Initialize(ESRI.ArcGIS.esriSystem.esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(ESRI.ArcGIS.esriSystem.esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                flag = true;
            }

            return flag;
        }

        /// <summary>
        /// Gets a string providing the name of the function's metadata file.
        /// </summary>
        public string MetadataFile
	    {            
            // Example: with the assembly loaded from a folder named Tools, this yields
            // Tools\LASDatasetToPoint.xml.
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), m_metadatafile); }
	    }

        /// <summary>
        /// Gets the function's name.
        /// </summary>
	    public string Name
	    {
		    get { return m_ToolName; }
	    }

        /// <summary>
        /// Gets a collection of IGPParameter objects.
        /// </summary>
	    public ESRI.ArcGIS.esriSystem.IArray ParameterInfo
	    {
            get
            {
                // Create array of parameters
                //
                ESRI.ArcGIS.esriSystem.IArray pParamArray = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // 1st parameter
                // LAS Dataset Layer

                ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 pParam1 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                // Position 0: the input is declared as a LAS dataset layer; Execute and
                // UpdateMessages also handle a LAS dataset value in this position.
                pParam1.DataType = new ESRI.ArcGIS.Geoprocessing.GPLasDatasetLayerTypeClass();
                pParam1.Value = new ESRI.ArcGIS.Geoprocessing.GPLasDatasetLayerClass();
                pParam1.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                pParam1.DisplayName = "Input LAS Dataset";
                pParam1.Name = "input_las_dataset";
                pParam1.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;
                pParamArray.Add(pParam1);

                // 2nd parameter
                // feature class
                //
                ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 pParam2 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                // Position 1: the output feature class, which UpdateParameters fills with a
                // default when the user has not set it.
                pParam2.DataType = new ESRI.ArcGIS.Geodatabase.DEFeatureClassTypeClass();
                pParam2.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionOutput;
                pParam2.DisplayName = "Output Point Feature Class";
                pParam2.Name = "output_points";
                pParam2.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;

                pParamArray.Add(pParam2);

                // 3rd parameter
                //
                ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 pParam3 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                pParam3.DataType = new ESRI.ArcGIS.Geoprocessing.GPLongTypeClass();
                ESRI.ArcGIS.Geoprocessing.IGPLong longFilter = new ESRI.ArcGIS.Geoprocessing.GPLongClass();
                // Position 2: the budget defaults to 3000000 points, and Execute fails when the
                // counted or estimated point total exceeds it.
                longFilter.Value = 3000000;
                pParam3.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)longFilter;
                pParam3.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                pParam3.DisplayName = "Point Budget";
                pParam3.Name = "point_budget";
                pParam3.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeRequired;

                pParamArray.Add(pParam3);

                // 4th parameter
                //
                ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 pParam4 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                // Position 3: a Boolean whose coded domain maps true and false to keywords; true
                // makes Execute count every point instead of using the estimate.
                pParam4.DataType = new ESRI.ArcGIS.Geoprocessing.GPBooleanTypeClass();
                pParam4.Enabled = true;
                ESRI.ArcGIS.Geoprocessing.IGPBoolean boolFilter4 = new ESRI.ArcGIS.Geoprocessing.GPBooleanClass();
                boolFilter4.Value = false;
                pParam4.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)boolFilter4;
                pParam4.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                pParam4.DisplayName = "High Accuracy Budget Test";
                pParam4.Name = "budget_test_accuracy";
                pParam4.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;

                ESRI.ArcGIS.Geoprocessing.IGPBoolean checkedValue = new ESRI.ArcGIS.Geoprocessing.GPBooleanClass();
                checkedValue.Value = true;
                ESRI.ArcGIS.Geoprocessing.IGPBoolean unCheckedValue = new ESRI.ArcGIS.Geoprocessing.GPBooleanClass();
                unCheckedValue.Value = false;
                ESRI.ArcGIS.Geodatabase.IGPCodedValueDomain cvd = new ESRI.ArcGIS.Geoprocessing.GPCodedValueDomainClass();
                cvd.AddCode((ESRI.ArcGIS.Geodatabase.IGPValue)checkedValue, "HIGH_ACCURACY_BUDGET_TEST");
                cvd.AddCode((ESRI.ArcGIS.Geodatabase.IGPValue)unCheckedValue, "LOW_ACCURACY_BUDGET_TEST");

                pParam4.Domain = (ESRI.ArcGIS.Geodatabase.IGPDomain)cvd;

                pParamArray.Add(pParam4);

                // 5th parameter
                //
                ESRI.ArcGIS.Geoprocessing.IGPParameterEdit3 pParam5 = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                // Position 4: same pattern as position 3; true adds 13 attribute fields to the
                // four primary ones.
                pParam5.DataType = new ESRI.ArcGIS.Geoprocessing.GPBooleanTypeClass();
                pParam5.Enabled = true;
                ESRI.ArcGIS.Geoprocessing.IGPBoolean boolFilter5 = new ESRI.ArcGIS.Geoprocessing.GPBooleanClass();
                boolFilter5.Value = false;
                pParam5.Value = (ESRI.ArcGIS.Geodatabase.IGPValue)boolFilter5;
                pParam5.Direction = ESRI.ArcGIS.Geoprocessing.esriGPParameterDirection.esriGPParameterDirectionInput;
                pParam5.DisplayName = "Output All Attributes";
                pParam5.Name = "output_all_attributes";
                pParam5.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;

                ESRI.ArcGIS.Geoprocessing.IGPBoolean checkedValue5 = new ESRI.ArcGIS.Geoprocessing.GPBooleanClass();
                checkedValue5.Value = true;
                ESRI.ArcGIS.Geoprocessing.IGPBoolean unCheckedValue5 = new ESRI.ArcGIS.Geoprocessing.GPBooleanClass();
                unCheckedValue5.Value = false;
                ESRI.ArcGIS.Geodatabase.IGPCodedValueDomain cvd5 = new ESRI.ArcGIS.Geoprocessing.GPCodedValueDomainClass();
                cvd5.AddCode((ESRI.ArcGIS.Geodatabase.IGPValue)checkedValue5, "ALL_ATTRIBUTES");
                cvd5.AddCode((ESRI.ArcGIS.Geodatabase.IGPValue)unCheckedValue5, "PRIMARY_ATTRIBUTES_ONLY");

                pParam5.Domain = (ESRI.ArcGIS.Geodatabase.IGPDomain)cvd5;

                pParamArray.Add(pParam5);

                // The array order is the order of paramvalues that the other methods index into.
                return pParamArray;
            }
	    }

        /// <summary>
        /// Updates message values.
        /// </summary>
        /// <param name="paramvalues">An IArray interface containing the arguments of this function.</param>
        /// <param name="pEnvMgr">An IGPEnvironmentManager that presents the environment settings used to update this function.</param>
        /// <param name="Messages">A collection of messages used by the function to pass warning or error information to the calling object.</param>
        public void UpdateMessages(ESRI.ArcGIS.esriSystem.IArray paramvalues,
    		    ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr,
                ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
            // Any exception while opening the input or reading its files is caught and ignored,
            // leaving the messages as they were.
            try
            {
                // Get the first parameter
                //
                ESRI.ArcGIS.Geoprocessing.IGPParameter pInputArg = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(0);

                // The missing file check runs only when the input parameter has been changed.
                if (pInputArg.Altered)
                {
                    // Input value parameter can be a LAS Dataset or a LAS Layer, so both cases are handled
                    ESRI.ArcGIS.GeoDatabaseExtensions.ILasDataset inLasDs;
                    ESRI.ArcGIS.Geodatabase.IGPValue pInputValue = m_GPUtilities.UnpackGPValue(pInputArg);
                    if (pInputValue is ESRI.ArcGIS.DataSourcesFile.DELasDataset)
                    {
                        // A dataset value is opened from its catalog path into a new dataset
                        // object, while a layer supplies its dataset and is then released.
                        string lasDatasetFile = ((ESRI.ArcGIS.Geodatabase.IDataElement)pInputValue).CatalogPath;
                        inLasDs = new ESRI.ArcGIS.GeoDatabaseExtensions.LasDatasetClass();
                        inLasDs.Init(lasDatasetFile);
                    }
                    else
                    {
                        ESRI.ArcGIS.Carto.ILasDatasetLayer pLasLayer = (ESRI.ArcGIS.Carto.ILasDatasetLayer)m_GPUtilities.DecodeLayer(pInputValue);
                        inLasDs = pLasLayer.Dataset;
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasLayer);
                    }

                    // Checks files in order and adds a single error at the first missing one; for
                    // files 0 to 9 with files 3 and 7 missing, the error is added when file 3 is
                    // reached and the loop ends there.
                    for (int i = 0; i < inLasDs.FileCount; i++)
                    {
                        ESRI.ArcGIS.GeoDatabaseExtensions.ILasFile pLasFile = inLasDs.get_File(i);
                        bool isFileMissing = pLasFile.IsFileMissing;
                        // The file object is released before the flag is tested, so no file is
                        // held across iterations.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasFile);

                        if (isFileMissing)
                        {
                            ((ESRI.ArcGIS.Geodatabase.IGPMessageManager)m_GPUtilities).SetMessageText(ESRI.ArcGIS.Geodatabase.esriGPMessageType.esriGPMessageTypeError, 152, "Input LAS Dataset is invalid. At least one LAS file is missing.", 0, Messages);
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Internal settings that should be updated before parameters are validated.
        /// </summary>
        /// <param name="paramvalues">An IArray interface containing the arguments of this function.</param>
        /// <param name="pEnvMgr">An IGPEnvironmentManager that presents the environment settings used to update this function.</param>
        public void UpdateParameters(ESRI.ArcGIS.esriSystem.IArray paramvalues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr)
        {
            // Populate variable names for each parameter
            //
            ESRI.ArcGIS.Geoprocessing.IGPParameter gpIn = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(0);
            ESRI.ArcGIS.Geodatabase.IGPValue pIn = m_GPUtilities.UnpackGPValue(gpIn);

            ESRI.ArcGIS.Geoprocessing.IGPParameter gpPointOut = (ESRI.ArcGIS.Geoprocessing.IGPParameter)paramvalues.get_Element(1);
            ESRI.ArcGIS.Geodatabase.IGPValue pPointOut = m_GPUtilities.UnpackGPValue(gpPointOut);

            // if it is set by the user, don't try to generate a default.
            //
            if (!gpPointOut.Altered)
            {
                // check to see if the output location is a FDS
                //
                if (pPointOut.IsEmpty())
                {
                    // The scratch workspace decides the default output format: an empty path or a
                    // folder gives a shapefile, and any other workspace type passes an empty type.
                    ESRI.ArcGIS.Geodatabase.IGPValue gpScratchResult = pEnvMgr.FindEnvironment("scratchWorkspace").Value;
                    ESRI.ArcGIS.Geodatabase.IDataElement scratchWksp = (ESRI.ArcGIS.Geodatabase.IDataElement)gpScratchResult;
                    string path = (string)scratchWksp.GetPath();
                    string dataType = null;

                    if (path == "")
                    {
                        dataType = "shp";
                    }
                    else if (scratchWksp.Type == "DEFolder")
                    {
                        dataType = "shp";
                    }
                    else
                    {
                        dataType = "";
                    }

                    // The generated value is packed back into the output parameter, so later
                    // validation sees it as the output.
                    ESRI.ArcGIS.Geodatabase.IGPValue gpResult = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, Name, gpPointOut, pIn, dataType, 27);
                    m_GPUtilities.PackGPValue(gpResult, gpPointOut);
                }
            }
        }

        /// <summary>
        /// Validates a set of parameters to confirm that all values are acceptable.
        /// </summary>
        /// <param name="paramvalues">An IArray of parameters that need to be validated.</param>
        /// <param name="updateValues">A Boolean indicating if all internal parameter values should be updated to be consistent with environment settings.</param>
        /// <param name="envMgr">An IGPEnvironmentManager that presents the environment settings used to validate this function.</param>
        /// <returns>An IGPMessages collection containing any errors or warnings that resulted from the validation.</returns>
	    public ESRI.ArcGIS.Geodatabase.IGPMessages Validate(ESRI.ArcGIS.esriSystem.IArray paramvalues, bool updateValues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
	    {
            // Build the parameter definitions once and keep them for internal validation.
            if (m_Parameters == null)
            {
                // Later calls reuse these cached definitions instead of building them again.
                m_Parameters = ParameterInfo;
            }

            if (updateValues)
            {
                // Runs before internal validation so a generated default output is validated along
                // with the other values.
                UpdateParameters(paramvalues, envMgr);
            }

            // Validate the parameters 'as-is' first to catch any data type errors since this function will also be interrogating
            // the parameters for internal values that are only warnings.
            ESRI.ArcGIS.Geodatabase.IGPMessages pErrors = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // The missing file check adds its error to the same collection that internal
            // validation returned, and that collection is what Validate returns.
            UpdateMessages(paramvalues, envMgr, pErrors);

            return pErrors;
	    }
    }
}
