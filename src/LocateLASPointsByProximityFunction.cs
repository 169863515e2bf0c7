/*
 * Finds LAS points that lie within a 3D distance of input features, then reclassifies them in
 * their LAS files, writes them to a new point or multipoint feature class, or does both. The
 * geoprocessing framework builds the eight parameters from ParameterInfo and calls Validate.
 * Validate runs UpdateParameters, then the standard internal validation, then UpdateMessages.
 * Execute reads the first seven values by position, so the order in ParameterInfo and the indexes
 * used in Execute must stay aligned. In Execute each feature is buffered by the distance, and that
 * buffer filters LAS points; those points are then checked against a Z band and a 3D distance.
 */
namespace DDDAnalystSampleTools
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.IO;
    using ESRI.ArcGIS.Geoprocessing;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;
    using ESRI.ArcGIS.esriSystem;
    using ESRI.ArcGIS.Analyst3D;
    using ESRI.ArcGIS.Carto;
    using ESRI.ArcGIS.GeoDatabaseExtensions;

    /// <summary>
    /// The Guid and ProgId register the class for COM. With ClassInterfaceType.None, COM clients
    /// reach it only through the interfaces it implements, such as IGPFunction2.
    /// </summary>
    [Guid("96C08099-70B0-4b44-A8FA-B188E482D17B")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("DDDAnalystSampleTools.LocateLASPointsByProximityFunction")]
    public class LocateLASPointsByProximityFunction : IGPFunction2
    {
        #region private fields and const
        /// <summary>
        /// Parameter definitions cached by the first Validate call from ParameterInfo. They are
        /// passed to InternalValidate as the reference for every later validation.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Created once in the constructor and shared by all members: it unpacks values, opens and
        /// decodes datasets, validates, and also acts as the message manager in UpdateMessages.
        /// </summary>
        private IGPUtilities2 m_GPUtilities;

        //we are keeping track of whether we have generated a default output name for input value
        private bool m_defFCNameGenerated;
        /// <summary>
        /// Returned by Name, used by FullName to look the function up in the tool factory, and
        /// passed to GenerateDefaultOutputValue when a default output name is built.
        /// </summary>
        private string m_ToolName = "LocateLASPointsByProximity";
        /// <summary>
        /// A bare file name. MetadataFile joins it to the folder of the running assembly, so the
        /// XML must be deployed next to the DLL.
        /// </summary>
        private string m_metadatafile = "LocateLASPointsByProximity.xml";
        #endregion

        #region constructor
        public LocateLASPointsByProximityFunction()
        {
            // Every other member relies on this utilities object, so it is created before any
            // interface method can run.
            m_GPUtilities = new GPUtilitiesClass();
        }
        #endregion


        #region IGPFunction2 Members

        public ESRI.ArcGIS.esriSystem.UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "Locate LAS Points By Proximity"; }
        }

        /// <summary>
        /// Execute first opens the inputs, then reads the optional parameters and creates the
        /// optional output class. Next it takes a clip envelope from the extent environment and
        /// checks that a class code or an output is set. After that it takes one of two search
        /// paths. Any exception adds its message, unless one was already reported, and is rethrown
        /// as a new exception; the finally block releases the COM objects either way.
        /// </summary>
        public void Execute(IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, ESRI.ArcGIS.Geodatabase.IGPMessages message)
        {
            //get parameter values
            IGPParameter param;

            // The positions follow ParameterInfo: 0 LAS input, 1 features, 2 distance, 3 class
            // code, 4 output class, 5 geometry type, 6 statistics flag. The derived eighth
            // parameter is not read here.
            param = (IGPParameter)paramvalues.get_Element(0);
            IGPValue inputLas = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(1);
            IGPValue inputFeatures = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(2);
            IGPValue dist3D = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(3);
            IGPValue newCode = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(4);
            IGPValue outputFeatures = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(5);
            IGPValue outputGeometryType = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(6);
            IGPValue computeStats = m_GPUtilities.UnpackGPValue(param);

            //get environment

            esriGPExtentEnum extentType;

            // Defaults that hold when optional parameters are empty. A class code of -1 means "do
            // not reclassify", and outputPoints false means multipoint output. The distance is
            // always overwritten by the required parameter.
            double distance = 1;
            int newClassCode = -1;
            bool calculateStats = false;
            bool outputPoints = false;
            bool cancel = false;

            // maxpoints is the size of the coordinate array, the number of points requested per
            // Next call, and the vertex limit of one multipoint feature.
            int maxpoints = 5000;
            // Set just before the validation error is thrown, so the catch block does not add a
            // second message for the same failure.
            bool errorAlreadyReported = false;
            // Stays -1 unless the output is point geometry, because the Dist_3D field is only
            // added in that case.
            int distAttributeIndex = -1;
            const int ptBufferArraySize = 5000;

            ILasDatasetLayer inputLasLayer = null;
            ILasDataset inputLasDataset = null;
            ILasDatasetEdit inputLasDatasetEdit = null;
            IFeatureClass inputFC = null;
            ILasFilter pLasFilter = null;
            IQueryFilter queryFilter = null;
            ISpatialReference spatialReference = null;
            IGPEnvironment gpEnv = null;
            IGPExtent gpExtent = null;
            IEnvelope gpEnvelope = null;
            IEnvelope clipEnv = null;
            IGPValue gpval = null;
            IStepProgressor stepProgressor = null;
            IFeatureCursor featureCursor = null;
            IFeature feature = null;
            IFeatureClass pointsFC = null;
            IFeatureCursor pointsFCursor = null;
            IFeatureBuffer pointsFBuffer = null;
            IPointCollection pointsPC = null;
            IGeometry pointsGeom = null;
            IArray PtInfoArray = new ESRI.ArcGIS.esriSystem.ArrayClass();
            // Next writes coordinates into this array starting at points[0], at most maxpoints of
            // them per call. Entries past the returned count hold stale values from earlier calls
            // and must not be read.
            WKSPointZ[] points = new WKSPointZ[maxpoints];

            // One scratch point is overwritten for every LAS point tested. For multipoint output
            // it is cloned through lasPtClone so each added vertex is a separate object. It is
            // Z-aware so the Z value survives into distance tests and output shapes.
            IPoint lasPtPoint = new PointClass();
            IClone lasPtClone = (IClone)lasPtPoint;
            ((IZAware)lasPtPoint).ZAware = true;

            try
            {
                //open dataset
                if (inputLas is ESRI.ArcGIS.DataSourcesFile.DELasDataset)
                {
                    inputLasDataset = (ILasDataset)m_GPUtilities.OpenDataset(inputLas);
                    pLasFilter = new LasFilterClass();
                }
                else
                {
                    //decode las dataset layer
                    inputLasLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(inputLas);
                    inputLasDataset = inputLasLayer.Dataset;
                    pLasFilter = inputLasLayer.Filter.Clone();
                }
                // The same dataset object, seen through the edit interface, is used only to
                // recalculate file statistics after reclassification.
                inputLasDatasetEdit = (ILasDatasetEdit)inputLasDataset;

                //open FC
                if (inputFeatures is ESRI.ArcGIS.Geodatabase.DEFeatureClass)
                {
                    // For a plain feature class, queryFilter stays null, and that null is passed
                    // to every later Search. A layer instead supplies its own filter through
                    // DecodeFeatureLayer.
                    inputFC = (IFeatureClass)m_GPUtilities.OpenDataset(inputFeatures);
                }
                else
                {
                    m_GPUtilities.DecodeFeatureLayer(inputFeatures, out inputFC, out queryFilter);
                }

                inputFC.FeatureCount(queryFilter);

                //get params
                distance = ((IGPDouble)dist3D).Value;
                // The optional values keep their defaults when empty. The geometry type is
                // compared as text against "1", the POINT code defined in ParameterInfo; any other
                // text gives multipoint output.
                if (!(newCode.IsEmpty()))
                {
                    newClassCode = ((IGPLong)newCode).Value;
                }
                if (!(outputGeometryType.IsEmpty()))
                {
                    outputPoints = outputGeometryType.GetAsText().Equals("1") ? true : false;
                }
                if (!(computeStats.IsEmpty()))
                {
                    calculateStats = ((IGPBoolean)computeStats).Value;
                }


                //create pointsFC if output feature class is specified
                if (!(outputFeatures.IsEmpty()))
                {
                    //delete if overwrite
                    if (m_GPUtilities.Exists(outputFeatures))
                    {
                        // An existing output is deleted first, so the create call below does not
                        // clash with it and OpenFeatureClass opens the new class.
                        m_GPUtilities.Delete(outputFeatures);
                    }

                    //get output name and location
                    IDataElement dataElement = outputFeatures as IDataElement;
                    string outputName = dataElement.Name;
                    string outputLocation = dataElement.GetPath();
                    // The catalog path is turned into a feature class name. That name gives both
                    // the workspace and, if present, the feature dataset the class must be created
                    // in.
                    IFeatureClassName featureClassName = (IFeatureClassName)new GPUtilitiesClass().CreateFeatureClassName(dataElement.CatalogPath);

                    //determine params
                    IFeatureWorkspace workspace = ((IName)((IDatasetName)featureClassName).WorkspaceName).Open() as IFeatureWorkspace;
                    // The LAS dataset's spatial reference is passed only when the class goes
                    // directly into the workspace. The feature dataset branch passes none.
                    ISpatialReference lasSpatialReference = inputLasDataset.SpatialReference;
                    dbUtilFunctions.dbUtil dbUtilFunctionClass = new dbUtilFunctions.dbUtil();
                    esriGeometryType fcType;
                    if (outputPoints)
                    {
                        fcType = ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint;
                    }
                    else
                    {
                        fcType = ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryMultipoint;
                    }

                    //create output FC
                    if (featureClassName.FeatureDatasetName == null)
                        dbUtilFunctionClass.CreateFeatureClassWS(workspace, outputName, fcType, false, true, lasSpatialReference, -1);
                    else
                    {
                        // When the output path lies inside a feature dataset, the class is created
                        // through that dataset rather than the workspace.
                        IFeatureDataset featureDataset = ((IName)featureClassName.FeatureDatasetName).Open() as IFeatureDataset;
                        dbUtilFunctionClass.CreateFeatureClassDS(featureDataset, outputName, fcType, false, true, -1);
                    }
                    // The class is reopened by name from the workspace, so everything below works
                    // on the class as stored.
                    pointsFC = workspace.OpenFeatureClass(outputName);

                    //set params for 3dpoints output
                    if (outputPoints)
                    {
                        //add distance attribute
                        dbUtilFunctionClass.AddField(pointsFC, "Dist_3D", true, esriFieldType.esriFieldTypeDouble, 12, 12, 2);
                        // The index is looked up once and reused by set_Value for every inserted
                        // point.
                        distAttributeIndex = pointsFC.FindField("Dist_3D");
                    }

                    //create feature insert cursor
                    pointsFCursor = pointsFC.Insert(true);
                    // One feature buffer serves every insert. Its Shape, and for points its
                    // Dist_3D value, are overwritten before each InsertFeature.
                    pointsFBuffer = pointsFC.CreateFeatureBuffer();

                    // initiate point and geometry collection
                    pointsPC = new MultipointClass();
                    // pointsPC and pointsGeom are two interfaces on the same multipoint. Vertices
                    // are added through the collection, while the shape assignment and SetEmpty go
                    // through the geometry.
                    pointsGeom = (IGeometry)pointsPC;
                    ((IZAware)pointsGeom).ZAware = true;
                }


                //querying envelope
                gpEnv = envMgr.FindEnvironment("extent");
                // Only X and Y limits are copied from the extent environment, so clipping is
                // two-dimensional. If the value is neither a set extent nor an envelope, clipEnv
                // stays null and nothing is clipped.
                gpval = gpEnv.Value;
                if (gpval is ESRI.ArcGIS.Geoprocessing.IGPExtent)
                {
                    gpExtent = (IGPExtent)gpval;
                    gpEnvelope = gpExtent.GetExtent(out extentType);
                    // Only an explicit extent value with non-empty text is used. Other extent
                    // types leave clipEnv null.
                    if (extentType == esriGPExtentEnum.esriGPExtentValue && ((IGPValue)gpExtent).GetAsText().Equals("") == false)
                    {
                        clipEnv = new EnvelopeClass();
                        ((IEnvelopeGEN)clipEnv).XMin = gpEnvelope.XMin;
                        ((IEnvelopeGEN)clipEnv).XMax = gpEnvelope.XMax;
                        ((IEnvelopeGEN)clipEnv).YMin = gpEnvelope.YMin;
                        ((IEnvelopeGEN)clipEnv).YMax = gpEnvelope.YMax;
                    }
                }
                else if (gpval is ESRI.ArcGIS.Geoprocessing.GPEnvelope)
                {
                    esriGPExtentEnum outExtentType;
                    // A GPEnvelope value is resolved through the utilities. A null result leaves
                    // the run unclipped.
                    IEnvelope env = m_GPUtilities.GetExtent(gpval, out outExtentType);
                    if (env != null)
                    {
                        clipEnv = new EnvelopeClass();
                        ((IEnvelopeGEN)clipEnv).XMin = env.XMin;
                        ((IEnvelopeGEN)clipEnv).XMax = env.XMax;
                        ((IEnvelopeGEN)clipEnv).YMin = env.YMin;
                        ((IEnvelopeGEN)clipEnv).YMax = env.YMax;
                    }
                }

                //make sure that either new class code or output features are specified
                if (pointsFC == null && newClassCode == -1)
                {
                    // Without a class code and without an output class, a run would produce
                    // nothing, so it is stopped with a specific message before any points are
                    // read.
                    errorAlreadyReported = true;
                    message.AddError(100, "Neither class code or output feature class is set. Must pick at least one of these.");
                    throw new Exception();
                }

                // setup for FC load if output FC is specified
                IFeatureClassLoad fcLoad = null;
                // Load-only mode is switched on for the bulk inserts and switched off again after
                // both search paths finish.
                if (pointsFC is IFeatureClassLoad)
                {
                    fcLoad = (IFeatureClassLoad)pointsFC;
                    fcLoad.LoadOnlyMode = true; // Turn on load only mode
                }

                // The same dataset object serves as the point cloud for reading. clipEnvRelOp is
                // null when no extent is set, so each use first checks clipEnv == null and relies
                // on short-circuit evaluation.
                ILasPointCloud lasPointCloud = (ILasPointCloud)inputLasDataset;
                IRelationalOperator clipEnvRelOp = (IRelationalOperator)clipEnv;

                // Get Total number of points within proximity
                long totalTestedPointCount = 0;
                long totalFoundPointCount = 0;

                // A class code of -9999 selects a grid-based search. This path queues no class
                // code edits, shows no progress and never checks for cancellation; it only counts
                // points and writes them to the output class when one exists.
                if (newClassCode == -9999)
                {
                    // The cell size equals the distance. With distance 2 and a buffer envelope 9
                    // wide, stepXCount = (int)(9 / 2) + 1 = 5. The cell centres then fall at
                    // XMin+1, +3, +5, +7 and +9, covering XMin to XMin+10.
                    double cellSize = distance;

                    IPoint centerPt = new PointClass();
                    double halfCellSize = cellSize * 0.5;
                    IEnvelope cellEnv = new EnvelopeClass();
                    // A single envelope of cellSize by cellSize is built once and moved by
                    // CenterAt on each iteration, so no new envelope is created per cell.
                    cellEnv.PutCoords(0, 0, cellSize, cellSize);

                    featureCursor = inputFC.Search(queryFilter, true);
                    while ((feature = featureCursor.NextFeature()) != null)
                    {
                        ITopologicalOperator topologyOp = (ITopologicalOperator)feature.Shape;
                        if (topologyOp != null)
                        {
                            IProximityOperator3D proximityOp = (IProximityOperator3D)topologyOp;

                            // The 2D buffer gives a cheap footprint test before the 3D distance is
                            // computed. Indexing is enabled because the same buffer is tested
                            // against many cells and points.
                            IGeometry buffer = topologyOp.Buffer(distance);

                            IEnvelope bufferEnv = buffer.Envelope;
                            ITopologicalOperator topoOp = (ITopologicalOperator)buffer;
                            IRelationalOperator relOp = (IRelationalOperator)buffer;
                            ((ISpatialIndex)buffer).AllowIndexing = true;

                            // Points outside the feature's Z range widened by the distance cannot
                            // lie within the distance in 3D. For example, ZMin 10, ZMax 15 and
                            // distance 2 keep only Z from 8 to 17.
                            IEnvelope enve = ((IGeometry)topologyOp).Envelope;
                            double zMin = enve.ZMin - distance;
                            double zMax = enve.ZMax + distance;



                            // A feature whose buffer lies entirely outside the clip extent is
                            // skipped as a whole.
                            if (clipEnv == null || !(clipEnvRelOp.Disjoint(buffer)))
                            {
                                int stepXCount = (int)(bufferEnv.Width / cellSize) + 1;
                                int stepYCount = (int)(bufferEnv.Height / cellSize) + 1;

                                for (int stepX = 0; stepX < stepXCount; stepX++)
                                {
                                    for (int stepY = 0; stepY < stepYCount; stepY++)
                                    {
                                        centerPt.X = bufferEnv.XMin + (stepX * cellSize) + halfCellSize;
                                        centerPt.Y = bufferEnv.YMin + (stepY * cellSize) + halfCellSize;
                                        cellEnv.CenterAt(centerPt);

                                        // Cells that do not touch the buffer are never queried.
                                        // Each query is limited to the current cell through the
                                        // filter's AreaOfInterest.
                                        if (!relOp.Disjoint(cellEnv))
                                        {
                                            pLasFilter.AreaOfInterest = cellEnv;
                                            IEnumLasPoint enumLasPoints = lasPointCloud.GetLasPoints(null, (ILasPointFilter)pLasFilter, 1, 1);

                                            int lasPtCount;
                                            // Next reports the number of points it filled in
                                            // lasPtCount. The loop asks again after each batch
                                            // until a count of zero ends it.
                                            enumLasPoints.Next(maxpoints, out lasPtCount, out points[0], null, null, null);

                                            while (lasPtCount > 0)
                                            {
                                                totalTestedPointCount += lasPtCount;

                                                for (int i = 0; i < lasPtCount; i++)
                                                {
                                                    WKSPointZ wksPoint = points[i];
                                                    if (wksPoint.Z >= zMin && wksPoint.Z <= zMax)
                                                    {
                                                        lasPtPoint.X = wksPoint.X;
                                                        lasPtPoint.Y = wksPoint.Y;
                                                        lasPtPoint.Z = wksPoint.Z;

                                                        if (!(relOp.Disjoint(lasPtPoint)))
                                                        {
                                                            // The test is strictly less than the distance, so a
                                                            // point exactly at the distance is excluded.
                                                            double distToFeatureIn3D = proximityOp.ReturnDistance3D(lasPtPoint);
                                                            if (distToFeatureIn3D < distance)
                                                            {
                                                                if (pointsFC != null)
                                                                {
                                                                    if (outputPoints)
                                                                    {
                                                                        pointsFBuffer.Shape = lasPtPoint;
                                                                        pointsFBuffer.set_Value(distAttributeIndex, distToFeatureIn3D);
                                                                        pointsFCursor.InsertFeature(pointsFBuffer);
                                                                    }
                                                                    else
                                                                    {
                                                                        object missing = Type.Missing;
                                                                        pointsPC.AddPoint((IPoint)lasPtClone.Clone(), ref missing, ref missing);
                                                                        // A multipoint feature is written each time it
                                                                        // reaches maxpoints vertices, then emptied for
                                                                        // reuse. With 12,000 found points this gives
                                                                        // features of 5,000 and 5,000 here and 2,000 after
                                                                        // the loops.
                                                                        if (pointsPC.PointCount == maxpoints)
                                                                        {
                                                                            pointsFBuffer.Shape = pointsGeom;
                                                                            pointsFCursor.InsertFeature(pointsFBuffer);
                                                                            pointsGeom.SetEmpty();
                                                                        }
                                                                    }
                                                                }

                                                                // Counted whether or not an output class exists.
                                                                totalFoundPointCount += 1;
                                                            }
                                                        }
                                                    }
                                                }

                                                enumLasPoints.Next(maxpoints, out lasPtCount, out points[0], null, null, null);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // insert the final batch of pointsPC
                    if (pointsFC != null && !outputPoints && pointsPC.PointCount > 0)
                    {
                        // The vertices left over after the last full batch are written here, but
                        // only for multipoint output and only when some remain.
                        pointsFBuffer.Shape = pointsGeom;
                        pointsFCursor.InsertFeature(pointsFBuffer);
                        pointsGeom.SetEmpty();
                    }
                }
                else
                {
                    // initiate step progressor and set its range
                    stepProgressor = (IStepProgressor)TrackCancel.Progressor;
                    // The progressor advances by one per Step from position zero. Its range is set
                    // after the counting pass below.
                    stepProgressor.StepValue = 1;
                    stepProgressor.Position = 0;

                    // The counting pass repeats the processing loop's two tests, the clip extent
                    // against each file and each buffer against the file extent. That way its
                    // count equals the number of Step calls made later.
                    int statsStepCount = 0;
                    if (calculateStats)
                        statsStepCount = 1;

                    int totalStepCount = 0;
                    for (int k = 0; k < inputLasDataset.FileCount; k++)
                    {
                        ILasFile lasFile = inputLasDataset.get_File(k);

                        //'spatial join' of dataset extent and feature extent
                        if (clipEnv == null || !(clipEnvRelOp.Disjoint(lasFile.Extent)))
                        {
                            // Each file needs a fresh pass over all features, so the previous
                            // cursor is released before a new search is opened.
                            if (featureCursor != null) Marshal.ReleaseComObject(featureCursor);
                            featureCursor = inputFC.Search(queryFilter, true);
                            while ((feature = featureCursor.NextFeature()) != null)
                            {
                                ITopologicalOperator topologyOp = (ITopologicalOperator)feature.Shape;
                                if (topologyOp != null)
                                {
                                    IGeometry buffer = topologyOp.Buffer(distance);
                                    if (!((IRelationalOperator)buffer).Disjoint(lasFile.Extent))
                                    {
                                        totalStepCount++;
                                    }
                                }
                            }
                        }
                    }

                    // There is one step per feature and file pair, plus one if statistics are
                    // computed. Only the pairs are stepped, so with statistics the position ends
                    // one short of the range.
                    stepProgressor.MaxRange = totalStepCount + statsStepCount;
                    stepProgressor.Show();

                    // fileIndexes and pointIds are filled by Next alongside the coordinates.
                    // selectedPointIds and newClassCodes are parallel queues, one entry per point
                    // to reclassify.
                    ILasPointEdit lasPointEdit = (ILasPointEdit)lasPointCloud;
                    ILongArray fileIndexes = new LongArrayClass();
                    IDoubleArray pointIds = new DoubleArrayClass();
                    IDoubleArray selectedPointIds = new DoubleArrayClass();
                    ILongArray newClassCodes = new LongArrayClass();
                    ILongArray selectedFileIndexes = new LongArrayClass();
                    bool editCancelled;

                    for (int i = 0; i < ptBufferArraySize; i++)
                    {
                        ILasPointInfo pointInfo = new LasPointInfoClass();
                        PtInfoArray.Add(pointInfo);
                    }

                    // process each point file
                    for (int k = 0; k < inputLasDataset.FileCount; k++)
                    {
                        // Files are processed one at a time, so class code edits, statistics and
                        // multipoint batches all apply to a single file.
                        ILasFile lasFile = inputLasDataset.get_File(k);

                        //'spatial join' of dataset extent and feature extent
                        if (clipEnv == null || !(clipEnvRelOp.Disjoint(lasFile.Extent)))
                        {
                            if (featureCursor != null) Marshal.ReleaseComObject(featureCursor);
                            featureCursor = inputFC.Search(queryFilter, true);
                            while ((feature = featureCursor.NextFeature()) != null)
                            {
                                ITopologicalOperator topologyOp = (ITopologicalOperator)feature.Shape;
                                if (topologyOp != null)
                                {
                                    IGeometry buffer = topologyOp.Buffer(distance);
                                    if (!((IRelationalOperator)buffer).Disjoint(lasFile.Extent))
                                    {
                                        IProximityOperator3D proximityOp = (IProximityOperator3D)topologyOp;
                                        IRelationalOperator3D2 relOp3d2 = (IRelationalOperator3D2)topologyOp;
                                        ITopologicalOperator bufferTopoOp = (ITopologicalOperator)buffer;

                                        // The buffer is clipped in place to the file extent before
                                        // it becomes the filter's area of interest, which limits
                                        // the read to the part of the file near the feature.
                                        bufferTopoOp.Clip(lasFile.Extent);
                                        pLasFilter.AreaOfInterest = (IGeometry)bufferTopoOp;

                                        IEnvelope enve = ((IGeometry)topologyOp).Envelope;
                                        double zMin = enve.ZMin - distance;
                                        double zMax = enve.ZMax + distance;

                                        IEnumLasPoint enumLasPoints = lasPointCloud.GetLasPoints(null, (ILasPointFilter)pLasFilter, 1, 1);

                                        int lasPtCount;
                                        // The area of interest can also return points from
                                        // neighbouring files. The file index check below keeps
                                        // only points of file k, because the queued edits are
                                        // applied to file k.
                                        enumLasPoints.Next(maxpoints, out lasPtCount, out points[0], null, fileIndexes, pointIds);
                                        while (lasPtCount > 0)
                                        {
                                            for (int j = 0; j < lasPtCount; j++)
                                            {
                                                if (fileIndexes.get_Element(j) == k)
                                                {
                                                    WKSPointZ lasPt = points[j];
                                                    if (lasPt.Z >= zMin && lasPt.Z <= zMax)
                                                    {
                                                        lasPtPoint.X = lasPt.X;
                                                        lasPtPoint.Y = lasPt.Y;
                                                        lasPtPoint.Z = lasPt.Z;

                                                        double distToFeatureIn3D = 0;
                                                        bool PtWithinBufferIn3D = false;
                                                        // Point output needs the actual distance for
                                                        // Dist_3D, so it is computed and compared with
                                                        // strict less-than. Multipoint output only needs a
                                                        // yes or no answer from IsNear3D.
                                                        if (outputPoints)
                                                        {
                                                            distToFeatureIn3D = proximityOp.ReturnDistance3D(lasPtPoint);
                                                            if (distToFeatureIn3D < distance)
                                                                PtWithinBufferIn3D = true;
                                                        }
                                                        else
                                                            PtWithinBufferIn3D = relOp3d2.IsNear3D(lasPtPoint, distance);

                                                        if (PtWithinBufferIn3D)
                                                        {
                                                            // modify class code
                                                            if (newClassCode != -1)
                                                            {
                                                                // The file index, point id and class code are queued
                                                                // in step so the arrays stay the same length. Only
                                                                // the ids and codes are passed on to EditClassCode.
                                                                selectedFileIndexes.Add(fileIndexes.get_Element(j));
                                                                selectedPointIds.Add(pointIds.get_Element(j));
                                                                newClassCodes.Add(newClassCode);
                                                            }

                                                            // add point to new pointsPC
                                                            if (pointsFC != null)
                                                            {
                                                                if (outputPoints)
                                                                {
                                                                    // Each matching point becomes its own feature,
                                                                    // carrying its 3D distance to the feature that found
                                                                    // it.
                                                                    pointsFBuffer.Shape = lasPtPoint;
                                                                    pointsFBuffer.set_Value(distAttributeIndex, distToFeatureIn3D);
                                                                    pointsFCursor.InsertFeature(pointsFBuffer);
                                                                }
                                                                else
                                                                {
                                                                    object missing = Type.Missing;
                                                                    // For multipoint output, the clone is added and a
                                                                    // feature is written once the vertex count reaches
                                                                    // maxpoints, the same way as in the grid search.
                                                                    pointsPC.AddPoint((IPoint)lasPtClone.Clone(), ref missing, ref missing);
                                                                    if (pointsPC.PointCount == maxpoints)
                                                                    {
                                                                        pointsFBuffer.Shape = pointsGeom;
                                                                        pointsFCursor.InsertFeature(pointsFBuffer);
                                                                        pointsGeom.SetEmpty();
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // circulate through collected points if collection reaches maxPointsProocessed
                                            if (newClassCode != -1 && selectedPointIds.Count > maxpoints)
                                            {
                                                // modify point class codes
                                                lasPointEdit.EditClassCode(k, selectedPointIds, newClassCodes, out editCancelled);

                                                // Queued edits are applied once more than maxpoints
                                                // ids are waiting, checked after each batch. Because
                                                // one batch can add up to 5,000 ids, the queue can
                                                // grow to about 10,000 before this edit. All three
                                                // queues are cleared together to stay aligned.
                                                newClassCodes.RemoveAll();
                                                selectedPointIds.RemoveAll();
                                                selectedFileIndexes.RemoveAll();
                                            }

                                            // The next batch reuses the same arrays. A count of
                                            // zero ends the loop for this feature.
                                            enumLasPoints.Next(maxpoints, out lasPtCount, out points[0], null, fileIndexes, pointIds);
                                        }


                                        // One step is taken per feature and file pair that passed
                                        // the buffer test, matching the counting pass.
                                        // Cancellation is checked after each pair.
                                        stepProgressor.Step();
                                        // exit if cancel
                                        if (!(TrackCancel.Continue()))
                                        {
                                            cancel = true;
                                            // The break leaves the feature loop; the check after
                                            // it then leaves the file loop. Edits still queued for
                                            // the current file, its last multipoint batch and its
                                            // statistics are then not processed.
                                            break;
                                        }
                                    }
                                }
                            }

                            if (cancel)
                                break;

                            // later circulation
                            if (newClassCode != -1 && selectedPointIds.Count > 0)
                            {
                                // Ids left below the batch threshold are applied once all features
                                // have been processed for this file, so no selected point of file
                                // k is lost when the next file starts.
                                lasPointEdit.EditClassCode(k, selectedPointIds, newClassCodes, out editCancelled);

                                newClassCodes.RemoveAll();
                                selectedPointIds.RemoveAll();
                                selectedFileIndexes.RemoveAll();
                            }


                            // insert the final batch of pointsPC
                            if (pointsFC != null && !outputPoints && pointsPC.PointCount > 0)
                            {
                                // The multipoint is written and emptied at the end of every file,
                                // so one multipoint feature never holds points from two files.
                                pointsFBuffer.Shape = pointsGeom;
                                pointsFCursor.InsertFeature(pointsFBuffer);
                                pointsGeom.SetEmpty();
                            }

                            // compute file statistics
                            if (calculateStats)
                            {
                                // Statistics are recalculated per file after that file's class
                                // codes were edited, so they reflect the new codes.
                                inputLasDatasetEdit.CalculateFileStatistics(null, k);
                            }
                            
                        }
                    }

                    // The id and code arrays are released once all files are done; the finally
                    // block does not release them.
                    Marshal.ReleaseComObject(fileIndexes);
                    Marshal.ReleaseComObject(pointIds);
                    Marshal.ReleaseComObject(selectedPointIds);
                    Marshal.ReleaseComObject(newClassCodes);
                    Marshal.ReleaseComObject(selectedFileIndexes);
                    
                }

                //  flush the buffers
                if (fcLoad != null)
                {
                    // Switching load-only mode off ends the bulk-load phase started before the
                    // search.
                    fcLoad.LoadOnlyMode = false;
                }

                // refresh scene
                IActiveView activeView = m_GPUtilities.GetActiveView();
                // Only a LAS layer input can be invalidated, and only when the active view is a
                // scene, so the display shows the changed class codes.
                if (inputLasLayer != null && activeView is IScene)
                {
                    IScene scene = (IScene)activeView;
                    scene.SceneGraph.Invalidate(inputLasLayer, true, false);
                }

                // refresh display
                m_GPUtilities.RefreshView();
                // Cleared after a successful run so the next UpdateParameters call can generate a
                // fresh default output name.
                m_defFCNameGenerated = false;

                return;
            }
            catch (Exception exc)
            {
                // The caught message is recorded only if no specific error was added already. A
                // new empty exception is then thrown, so the text reaches the user only through
                // the message list.
                if (!errorAlreadyReported)
                    message.AddError(100, exc.Message);

                throw new Exception();
            }
            finally
            {
                // release objects
                if (inputLasLayer != null) Marshal.ReleaseComObject(inputLasLayer);
                if (spatialReference != null) Marshal.ReleaseComObject(spatialReference);
                // The finally block runs on success and failure. Each release is guarded by a null
                // check because an exception may occur before the variable is assigned.
                if (pLasFilter != null) Marshal.ReleaseComObject(pLasFilter);
                if (queryFilter != null) Marshal.ReleaseComObject(queryFilter);
                if (stepProgressor != null) Marshal.ReleaseComObject(stepProgressor);
                if (gpEnv != null) Marshal.ReleaseComObject(gpEnv);
                if (gpExtent != null) Marshal.ReleaseComObject(gpExtent);
                if (gpEnvelope != null) Marshal.ReleaseComObject(gpEnvelope);
                if (clipEnv != null) Marshal.ReleaseComObject(clipEnv);
                if (inputLasDataset != null) Marshal.ReleaseComObject(inputLasDataset);
                if (featureCursor != null) Marshal.ReleaseComObject(featureCursor);
                if (PtInfoArray != null) Marshal.ReleaseComObject(PtInfoArray);
                if (lasPtPoint != null) Marshal.ReleaseComObject(lasPtPoint);
                if (pointsFBuffer != null) Marshal.ReleaseComObject(pointsFBuffer);
                if (pointsFCursor != null) Marshal.ReleaseComObject(pointsFCursor);
                if (pointsFC != null) Marshal.ReleaseComObject(pointsFC);
            }
        }

        /// <summary>
        /// A new factory is created on each call, and the function name is looked up by m_ToolName,
        /// so the tool name must match the name the factory knows.
        /// </summary>
        public IName FullName
        {
            get
            {
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                return functionFactory.GetFunctionName(m_ToolName) as IName;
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
        /// Product levels are tried in a fixed order. The first one with the 3D Analyst extension
        /// available is initialized and the extension checked out, so calling this check also
        /// changes the license state. If none is available it returns false and nothing is
        /// initialized.
        /// </summary>
        public bool IsLicensed()
        {
            bool isLicensed = false;
            esriLicenseStatus licenseAvailable = esriLicenseStatus.esriLicenseAvailable;
            //Check the 3D Analyst license
            IAoInitialize aoInit = new AoInitializeClass();
            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }

            return isLicensed; //Return the success of the license check
        }

        public string MetadataFile
        {
            get
            {
                // The path is built from the location of the running assembly, not from the
                // working directory.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }

        }

        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// A new array is built on every call. Its order fixes the indexes that Execute,
        /// UpdateParameters and UpdateMessages read, so inserting or moving a parameter means
        /// changing those indexes too.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray pParams = new ArrayClass();
                IGPParameterEdit3 pParamEdit;

                //first parameter is input LAS dataset layer
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new GPLasDatasetLayerTypeClass();
                pParamEdit.Value = new GPLasDatasetLayerClass();
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "Input LAS Dataset";
                pParamEdit.Name = "input_las_dataset";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                pParams.Add(pParamEdit);

                //second parameter is feature layer with 3D geometry
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new GPFeatureLayerTypeClass();
                pParamEdit.Value = new GPFeatureLayerClass();
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "Input 3D Features";
                pParamEdit.Name = "input_3d_features";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                // add domain
                IGPFeatureClassDomain pFeatureClassDomain = new GPFeatureClassDomainClass();
                pFeatureClassDomain.AddFeatureType(ESRI.ArcGIS.Geodatabase.esriFeatureType.esriFTSimple);
                pFeatureClassDomain.AddType(esriGeometryType.esriGeometryPoint);
                pFeatureClassDomain.AddType(esriGeometryType.esriGeometryPolyline);
                pFeatureClassDomain.AddType(esriGeometryType.esriGeometryPolygon);
                pFeatureClassDomain.AddType(esriGeometryType.esriGeometryMultiPatch);
                pFeatureClassDomain.SetHasZsFilter(true, true);
                pParamEdit.Domain = pFeatureClassDomain as IGPDomain;
                pParams.Add(pParamEdit);

                //3rd parameter is 3D distance
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new GPDoubleTypeClass();
                pParamEdit.Value = new GPDoubleClass();
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "3D Distance";
                pParamEdit.Name = "distance_3d";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                pParams.Add(pParamEdit);

                //4th parameter is the new classification code
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new GPLongTypeClass();
                pParamEdit.Value = new GPLongClass();
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "New class code";
                pParamEdit.Name = "new_class_code";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                pParams.Add(pParamEdit);

                //5th parameter is the output feature class
                IGPParameterEdit3 outputfcParam = new GPParameterClass();
                outputfcParam.DataType = new DEFeatureClassTypeClass();
                outputfcParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputfcParam.DisplayName = "Output Feature Class";
                outputfcParam.Name = "output_features";
                outputfcParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                pParams.Add(outputfcParam);

                // add domain
                IGPCodedValueDomain pOutGeometryTypeDomain = new GPCodedValueDomainClass();
                // Execute compares the parameter's text with "1" to choose point output, so these
                // codes must stay in step with that comparison.
                pOutGeometryTypeDomain.AddStringCode("0", "MULTIPOINT");
                pOutGeometryTypeDomain.AddStringCode("1", "POINT");

                //6th parameter is the output geometry type
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new GPVariantTypeClass();
                pParamEdit.Domain = pOutGeometryTypeDomain as IGPDomain;
                // The default is the first code, "0", so an untouched parameter gives multipoint
                // output.
                pParamEdit.Value = pOutGeometryTypeDomain.get_Value(0);
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "Output Geometry Type";
                pParamEdit.Name = "output_geometry_type";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                pParams.Add(pParamEdit);

                //7th parameter is boolean flag for computing statistic
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new GPBooleanTypeClass();
                // The statistics option starts disabled with a false value. UpdateParameters
                // enables it only after a class code has been entered.
                pParamEdit.Enabled = false;

                IGPBoolean statsDefault = new GPBooleanClass();
                statsDefault.Value = false;

                pParamEdit.Value = statsDefault as IGPValue;
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "Compute Statistics";
                pParamEdit.Name = "compute_stats";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                IGPBoolean boolTrue = new GPBooleanClass();
                boolTrue.Value = true;

                IGPBoolean boolFalse = new GPBooleanClass();
                boolFalse.Value = false;

                // add domain
                IGPCodedValueDomain pDomain = new GPCodedValueDomainClass();
                pDomain.AddCode(boolTrue as IGPValue, "CALCULATE_STATISTICS");
                pDomain.AddCode(boolFalse as IGPValue, "NO_CALCULATE_STATISTICS");
                pParamEdit.Domain = pDomain as IGPDomain;

                pParams.Add(pParamEdit);

                //8th parameter is the output LAS dataset layer
                IGPParameterEdit3 outputlasParam = new GPParameterClass();
                // The derived output depends on the input LAS parameter, so it reports the same
                // dataset as a result. Execute never writes to it.
                outputlasParam.DataType = new ESRI.ArcGIS.DataSourcesFile.DELasDatasetTypeClass();
                outputlasParam.Value = new GPLasDatasetLayerClass();
                outputlasParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputlasParam.DisplayName = "Output LAS dataset";
                outputlasParam.Name = "output_las_dataset";
                outputlasParam.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                outputlasParam.AddDependency("input_las_dataset");
                pParams.Add(outputlasParam);

                return pParams;
            }
        }

        /// <summary>
        /// Runs only when the LAS input has been altered. It opens the dataset, reports an error
        /// for the first missing file, and warns about zLAS files when a class code is set. Any
        /// exception is swallowed, so this check never makes validation fail.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
            try
            {
                IGPParameter inputlasParam = (IGPParameter)paramvalues.get_Element(0);
                // Index 3 is the new class code parameter. The zLAS warning
                // therefore fires when a class code is set.
                IGPParameter newClassCodeParam = (IGPParameter)paramvalues.get_Element(3);

                if (inputlasParam.Altered)
                {
                    //open LAS dataset
                    IGPValue gpValue = m_GPUtilities.UnpackGPValue(inputlasParam);

                    ILasDataset lasDataset;
                    if (gpValue is ESRI.ArcGIS.DataSourcesFile.DELasDataset)
                    {
                        string path = ((IDataElement)gpValue).CatalogPath;
                        // A dataset element is opened by initializing a new dataset object from
                        // its catalog path, not through OpenDataset as in Execute.
                        lasDataset = new LasDatasetClass();
                        lasDataset.Init(path);
                    }
                    else
                    {
                        ILasDatasetLayer lasDatasetLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gpValue);
                        lasDataset = lasDatasetLayer.Dataset;
                        // The layer is released once its dataset has been taken from it; the
                        // dataset reference is kept for the file loop.
                        Marshal.ReleaseComObject(lasDatasetLayer);
                    }

                    bool zlasFileFound = false;
                    for (int j = 0; j < lasDataset.FileCount; j++)
                    {
                        ILasFile lasFile;
                        lasFile = lasDataset.get_File(j);
                        bool fileIsMissing = lasFile.IsFileMissing;

                        // The extension comparison ignores case, so ".zlas" and ".ZLAS" both
                        // match. The flag is set once and then skips further checks.
                        if (newClassCodeParam.Altered && !zlasFileFound && (string.Compare(System.IO.Path.GetExtension(lasFile.Name), ".ZLAS", true) == 0))
                        {
                            zlasFileFound = true;
                        }

                        // The file is released before a possible break, so the missing-file branch
                        // leaves no reference behind.
                        Marshal.ReleaseComObject(lasFile);

                        if (fileIsMissing)
                        {
                            IGPMessageManager msgManager = m_GPUtilities as IGPMessageManager;
                            msgManager.SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "Input LAS Dataset is invalid. At least one LAS file is missing.",
                                0, Messages);

                            // The loop stops at the first missing file, so only one error message
                            // is added however many files are missing.
                            break;
                        }
                    }

                    if (newClassCodeParam.Altered && zlasFileFound)
                    {
                        IGPMessageManager msgManager = m_GPUtilities as IGPMessageManager;
                        msgManager.SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152, "One or more zLAS files are referenced. Classification will fail if any points from these files are within proximity.",
                            0, Messages);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Enables the statistics option once a class code has been altered; nothing here disables
        /// it again. It also sets a default output name once per cycle, unless the user changed the
        /// output.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            int paramCount = paramvalues.Count;

            // if a new class code is set, enable computing statistics
            if (((IGPParameter3)paramvalues.get_Element(3)).Altered)
            {
                ((IGPParameterEdit)paramvalues.get_Element(6)).Enabled = true;
            }

            //Set the default output name
            IGPParameter outputParam = (IGPParameter)paramvalues.get_Element(4);

            // The flag stops the default name from being regenerated on every validation. Execute
            // clears it after a successful run.
            if (outputParam.Altered == false && m_defFCNameGenerated == false)
            {
                IGPValue defaultFeatClassname = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, Name, outputParam, null, "", 27);
                m_GPUtilities.PackGPValue(defaultFeatClassname, outputParam);
                m_defFCNameGenerated = true;
            }
        }

        /// <summary>
        /// The parameter definitions are cached on the first call. Values are updated only when
        /// updateValues is true. Then the standard validation runs against the cached definitions,
        /// and UpdateMessages adds its checks to the same message list that is returned.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            if (updateValues)
            {
                UpdateParameters(paramvalues, envMgr);
            }

            //initialize messages
            IGPMessages errorMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, errorMsgs);

            return errorMsgs;
        }

        #endregion
    }
}
