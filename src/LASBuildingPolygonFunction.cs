/*
 * Turns LAS points with class code 6 into footprint polygons and writes them, with MinZ and MaxZ
 * attributes, to a newly created polygon feature class, as a geoprocessing tool. Execute reads the
 * five parameters by position, recreates the output, resolves the analysis extent and a cluster
 * distance, then hands everything to BldgPoinst2Poly. BldgPoinst2Poly visits each LAS file that
 * touches the area, cuts it into square chunks, triangulates each padded chunk's points, and turns
 * regions of triangles that pass an edge-length filter into clipped, area-filtered polygons. It
 * reports back through a string, either SUCCESS_MSG or an exception message, which Execute turns
 * into a tool error. UpdateParameters fills a default output and cluster distance while the tool
 * is being edited, and Validate drives it before running InternalValidate.
 */
using System;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesRaster ;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.GeoDatabaseExtensions ;
using System.IO;
using System.Reflection;
using ESRI.ArcGIS.Version;


namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Geoprocessing function whose parameter order, defined in ParameterInfo, is the contract that
    /// Execute and UpdateParameters read by index 0 to 4.
    /// </summary>
    public class LASBuildingPolygonFunction : IGPFunction2
    {
        /// <summary>
        /// Filled lazily by the first Validate call from ParameterInfo and reused on later calls;
        /// Execute never reads it.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Shared helper used to unpack parameter values, open datasets and layers, and create
        /// default outputs.
        /// </summary>
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name, used by FullName to look the tool up in the function factory, and
        /// passed as the tool name when a default output value is generated.
        /// </summary>
        string m_ToolName = "LASBuildingPolygon";
        /// <summary>
        /// Bare file name; MetadataFile resolves it against the folder of the executing assembly.
        /// </summary>
        string m_metadatafile = "LASBuildingPolygon.xml";
        /// <summary>
        /// Sentinel string that BldgPoinst2Poly returns on success; Execute treats any other
        /// returned string as an error message.
        /// </summary>
        string SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";
        public LASBuildingPolygonFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region IGPFunction2 Members

        public UID DialogCLSID
        {
            get { return null; } // the built in gp dialog will be used
        }

        public string DisplayName
        {
            get { return "LAS Building Polygon"; }
        }

        /// <summary>
        /// Runs the tool by reading parameters 0 to 4 in the order ParameterInfo declares them. It
        /// creates the output, picks the area of interest and cluster distance, and calls
        /// BldgPoinst2Poly. Any failure is reported through Messages and then signalled by
        /// throwing.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // Get our parameters
            IGPParameter inputParam = paramvalues.get_Element(0) as IGPParameter;
            // Unpacking resolves the value whether the parameter holds it directly or through a
            // variable.
            IGPValue inputGPValue = m_GPUtilities.UnpackGPValue(inputParam);

            IGPParameter outputParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outputFCGPValue = m_GPUtilities.UnpackGPValue(outputParam);

            IGPParameter clusterDistanceParam = paramvalues.get_Element(2) as IGPParameter;
            IGPValue clusterDistanceGPValue = m_GPUtilities.UnpackGPValue(clusterDistanceParam);

            IGPParameter minHoleAreaParam = paramvalues.get_Element(3) as IGPParameter;
            IGPValue minHoleAreaGPValue = m_GPUtilities.UnpackGPValue(minHoleAreaParam);

            IGPParameter minFootprintAreaParam = paramvalues.get_Element(4) as IGPParameter;
            IGPValue minFootprintAreaGPValue = m_GPUtilities.UnpackGPValue(minFootprintAreaParam);

      

            // These are declared outside the try block so the finally block can release the COM
            // objects that were opened.
            ILasDataset inLasDS = null;
            IGPExtent dataAoi = null;
            IEnvelope argsextent = null;
            IEnvelope aoi = null;
            esriGPExtentEnum type;
            IGPValue extentValue=null;
            IFeatureClass outFC = null;
            double clusterDistance = 0;
            double minHoleArea = 0;
            double minFootprintArea = 0;

            // We will use this flag to decide to follow the dataset footprint extent or to follow analysis extent setting.
            bool processAllFile = true;
            // Set when the failure message has already been added, so the catch block does not add
            // a second, emptier message for the same failure.
            bool errorReported = false;

            try
            {
                // The input can be a LAS dataset element or a LAS dataset layer. For a layer, only
                // its underlying dataset is kept and the layer itself is released.
                if (inputGPValue is DELasDataset)
                {
                    inLasDS = (ILasDataset)m_GPUtilities.OpenDataset(inputGPValue);
                } else {
                    ILasDatasetLayer lasLyr = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(inputGPValue);
                    inLasDS = lasLyr.Dataset;
                    lasLyr.Filter.Clone().AreaOfInterest = null;
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(lasLyr);
                }

                // An empty optional value leaves the default of 0. For cluster distance, 0
                // triggers the spacing estimate further down. For the hole and footprint areas, 0
                // means no holes are dropped and any polygon with positive area is kept.
                if (!clusterDistanceParam.Value.IsEmpty()) {
                    clusterDistance = ((IGPDouble)clusterDistanceGPValue).Value;
                }

                if (!minHoleAreaParam.Value.IsEmpty()) {
                    minHoleArea = ((IGPDouble)minHoleAreaGPValue).Value;
                }

                if (!minFootprintAreaParam.Value.IsEmpty()) {
                    minFootprintArea = ((IGPDouble)minFootprintAreaGPValue).Value;
                }

                // Open output feature class
                if (!outputFCGPValue.IsEmpty())
                {

                    // An existing output is deleted first, so each run rebuilds the feature class
                    // from scratch.
                    if (m_GPUtilities.Exists(outputFCGPValue))
                        m_GPUtilities.Delete(outputFCGPValue);

                    IDataElement fcDE = outputFCGPValue as IDataElement;
                    string fcName = fcDE.Name;
                    string fcPath = fcDE.GetPath();

                    // A feature class name is built from the catalog path to find the target
                    // workspace and whether the output sits inside a feature dataset.
                    IFeatureClassName pFCName = new GPUtilitiesClass().CreateFeatureClassName(fcDE.CatalogPath) as IFeatureClassName;
                    IFeatureWorkspace pFWS = (((IDatasetName)pFCName).WorkspaceName as IName).Open() as IFeatureWorkspace;


                    // Only the standalone-workspace branch passes this spatial reference to the
                    // creation call.
                    ISpatialReference spatialRef = inLasDS.SpatialReference;

                    dbUtilFunctions.dbUtil util = new dbUtilFunctions.dbUtil();
                    // With no feature dataset in the path, the class is created directly in the
                    // workspace. Otherwise the containing feature dataset is opened and the class
                    // is created there.
                    if (pFCName.FeatureDatasetName == null)
                    {
                        util.CreateFeatureClassWS(pFWS, fcName, esriGeometryType.esriGeometryPolygon,
                            false, true, spatialRef, -1);
                        } else {
                        IFeatureDataset pFDS = (pFCName.FeatureDatasetName as IName).Open() as IFeatureDataset;

                        util.CreateFeatureClassDS(pFDS, fcName, esriGeometryType.esriGeometryPolygon,
                            false, true, -1);
                    }
                    // The new class is reopened by name so later steps work on a live feature
                    // class handle.
                    outFC = pFWS.OpenFeatureClass(fcName);

                    // MinZ and MaxZ are double fields that BldgPoinst2Poly fills from each
                    // polygon's envelope Z range. It looks both fields up by name, so they must
                    // exist before it runs.
                    util.AddField(outFC, "MinZ", true,
                        esriFieldType.esriFieldTypeDouble, 12, 8, 3);

                    util.AddField(outFC, "MaxZ", true,
                        esriFieldType.esriFieldTypeDouble, 12, 8, 3);
                }

                // Get current analysis extent
                extentValue = envMgr.FindEnvironment("extent").Value;

                // Only an explicit extent value with non-empty text limits the area. Other extent
                // types, such as settings that defer to the data, leave aoi null and
                // processAllFile true.
                if (extentValue is IGPExtent)
                {
                    dataAoi = (IGPExtent)extentValue;
                    argsextent = dataAoi.GetExtent(out type);
                    if (type == esriGPExtentEnum.esriGPExtentValue
                        && !((IGPValue)dataAoi).GetAsText().Equals(""))
                    {
                        // A fresh envelope copies only the X and Y bounds, so aoi carries no Z
                        // range and no link to the environment object.
                        aoi = new EnvelopeClass();
                        aoi.XMin = argsextent.XMin;
                        aoi.XMax = argsextent.XMax;
                        aoi.YMin = argsextent.YMin;
                        aoi.YMax = argsextent.YMax;
                        processAllFile = false;
                    }
                }
                else if (extentValue is GPEnvelope)
                {
                    IEnvelope gpEnvelope;
                    esriGPExtentEnum envelopeType;
                    // A plain GPEnvelope environment goes through IGPUtilities2.GetExtent instead.
                    // Any non-null result becomes the aoi and switches off whole-file processing.
                    gpEnvelope = ((IGPUtilities2)m_GPUtilities).GetExtent (extentValue, out envelopeType);
                    if (gpEnvelope != null)
                    {
                        aoi = new EnvelopeClass();
                        aoi.XMin = gpEnvelope.XMin;
                        aoi.XMax = gpEnvelope.XMax;
                        aoi.YMin = gpEnvelope.YMin;
                        aoi.YMax = gpEnvelope.YMax;
                        processAllFile = false;
                    }
                }
                // With no usable extent setting, the whole dataset extent is used and every file
                // is processed.
                if (aoi == null) {
                    aoi = inLasDS.Extent;
                }


                IFeatureClassLoad outFCLoad = null;
                // Load-only mode is switched on for the bulk insert and switched back off once
                // BldgPoinst2Poly returns.
                if ((outFC != null) && (outFC is IFeatureClassLoad))
                {
                    outFCLoad = (IFeatureClassLoad)outFC;
                    outFCLoad.LoadOnlyMode = true;
                }

                // A zero distance, meaning the parameter was left empty, is replaced by twice the
                // fourth spacing estimate, rounded to three decimals. For example, an estimate of
                // 0.4567 gives 0.9134 and is stored as 0.913, the same rule UpdateParameters uses
                // for its default.
                if (clusterDistance == 0)
                {
                    double averagePointsPerSquareMeter, averageSpacing;
                    (inLasDS as ILasPointCloud).EstimatePointSpacing(null, out averagePointsPerSquareMeter, out averageSpacing, out clusterDistance);
                    clusterDistance = Math.Round (clusterDistance * 2, 3);

                }
                // processingExtOnly is passed as true, so every file's work area is narrowed to
                // its overlap with aoi, even when aoi is the full dataset extent.
                String returnMsg = BldgPoinst2Poly (inLasDS, aoi, processAllFile, true, outFC, clusterDistance, minHoleArea, minFootprintArea, Messages, TrackCancel);

                if (outFCLoad != null)
                {
                    outFCLoad.LoadOnlyMode = false;
                }
                // A returned message other than SUCCESS_MSG is logged as error 100. The throw then
                // routes control through the catch block, which sees errorReported and does not
                // log again.
                if (!returnMsg.Equals (this.SUCCESS_MSG))
                {
                    errorReported = true;
                    Messages.AddError(100, returnMsg);
                    throw new System.Exception ();
                }
            }
            catch (System.Exception e)
            {
                if (!errorReported)
                {
                    Messages.AddError(100,e.Message);
                }
                // A new, message-less exception is thrown so the framework marks the run as
                // failed, while the readable text is already in Messages.
                throw new System.Exception();
            }
            finally
            {
                // The dataset and output class are released whether the run succeeded or not.
                if (inLasDS != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(inLasDS);
                }
                if (outFC != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outFC);
                }
            }
        }

        /// <summary>
        /// Builds footprints file by file and chunk by chunk, inserting each qualifying polygon
        /// through one buffered insert cursor. Exceptions are not rethrown; their message is
        /// returned instead, and SUCCESS_MSG is returned only after every file has been visited.
        /// </summary>
        private String BldgPoinst2Poly (ILasDataset lasDS, IEnvelope aoi, bool processAllFiles, bool processingExtOnly, IFeatureClass outFC, double clusterDistance, double minHoleArea, double minFootprintArea, IGPMessages messages, ITrackCancel trackCancel)
        {
            // fileCount only sizes the progressor, while processedFileCount drives its position.
            // errCount collects failed chunks for the current file.
            int fileCount = 0;
            int processedFileCount = 0;
            int chunkCount;
            int errCount = 0;
            double chunkSize, chunkPadding;

            IFeatureCursor cursor = null;
            IFeatureBuffer pFBuf = null;

            // One dynamic surface over the whole dataset is triangulated repeatedly, once per
            // chunk, through AsTin with a changing filter.
            ILasSurface pLasSurface = lasDS.CreateDynamicSurface();

            // This one filter is reused for every chunk. Its class codes stay fixed, and only its
            // AreaOfInterest is reset per chunk.
            ILasFilter filter = new LasFilterClass();

            IEnvelope env = new EnvelopeClass();
            ILongArray aClasses = new ESRI.ArcGIS.esriSystem.LongArrayClass();
            // A single triangle object is reused as the output of every QueryTriangle and
            // QueryNext call.
            ITinTriangle tinTri = new TinTriangleClass();
            TinValueFilterClass tinValueFilter = new TinValueFilterClass ();
            tinValueFilter.UniqueValue = 1;
            tinValueFilter.ActiveBound = esriTinBoundType.esriTinHardClip;

            // The edge length is the cluster distance from Execute, either the user's value or
            // twice the estimated spacing. This filter decides which triangles can seed and belong
            // to a polygon.
            TriangleEdgeLengthFilter pTriangleFilter = new TriangleEdgeLengthFilter();
            pTriangleFilter.EdgeLength = clusterDistance;


            // Holds the unpadded chunk bounds that each extracted polygon is clipped to.
            IEnvelope chunkEnv = new EnvelopeClass();

            ILasFile lasFile;
            IEnvelope pFileEnv;
            IRelationalOperator pRelOp;
            IStepProgressor step = null;
            int chunkIndex = -1;

            // These field indexes rely on the MinZ and MaxZ fields that Execute adds to the output
            // class.
            int iMinZ = outFC.FindField("MinZ");
            int iMaxZ = outFC.FindField("MaxZ");
            try
            {
                // Building classes = 6
                aClasses.Add(6);

                // Only points whose class code is in this array, here just 6, go into each chunk's
                // triangulation.
                filter.ClassCodes = aClasses;

                // The insert cursor is created with buffering, so features are written in batches.
                // It is released in the finally block.
                cursor = outFC.Insert(true);
                pFBuf = outFC.CreateFeatureBuffer();

                // Counts the files that will be processed so the progressor range matches the main
                // loop. In area mode only files whose extent is not disjoint from aoi are counted,
                // the same test the main loop applies.
                if (processAllFiles)
                {
                    fileCount = lasDS.FileCount;
                } else {
                    for (int countFiles = 0; countFiles < lasDS.FileCount; countFiles++)
                    {
                        lasFile = lasDS.get_File(countFiles);
                        pFileEnv = lasFile.Extent;
                        pRelOp = (IRelationalOperator)pFileEnv;
                        if (!pRelOp.Disjoint(aoi))
                        {
                            fileCount += 1;
                        }
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pFileEnv);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(lasFile);

                    }
                }

                // The progressor advances by one step per processed file, not per chunk.
                step = trackCancel.Progressor as IStepProgressor;
                step.StepValue = 1;
                step.MaxRange = fileCount;
                step.Show();

                // Visits every file again and applies the same overlap test. Files that fail the
                // test are skipped but still released at the bottom of the loop.
                for (int countFiles = 0; countFiles < lasDS.FileCount; countFiles++)
                {
                    lasFile = lasDS.get_File(countFiles);
                    pFileEnv = lasFile.Extent;
                    pRelOp = (IRelationalOperator)pFileEnv;
                    if (processAllFiles || !pRelOp.Disjoint(aoi))
                    {
                        // The chunk size splits the file width into as many columns as there are
                        // five-million-point portions. For example, a 1000 m wide file with
                        // 20,000,000 points gives 1000 / 4 = 250 m chunks, while 2,000,000 points
                        // gives 2500 m, a single chunk. A file with no point records divides by
                        // zero, giving an infinite size and so one chunk.
                        chunkSize = pFileEnv.Width / (lasFile.NumberOfPointRecords / 5000000.0);
                        // Each chunk is read with a margin of five times the file's point spacing,
                        // so triangles near the chunk edge are built with their neighbours before
                        // being clipped back.
                        chunkPadding = lasFile.EstimatePointSpacing(false) * 5;

                        IEnvelope extent;
                        if (processingExtOnly)
                        {
                            // The aoi is cloned before being clamped to the file envelope side by
                            // side, so the shared aoi is never modified and the result is their
                            // overlap.
                            extent = (IEnvelope)((IClone)aoi).Clone();
                            if (extent.XMin < pFileEnv.XMin)
                            {
                                extent.XMin = pFileEnv.XMin;
                            }
                            if (extent.YMin < pFileEnv.YMin)
                            {
                                extent.YMin = pFileEnv.YMin;
                            }
                            if (extent.XMax > pFileEnv.XMax)
                            {
                                extent.XMax = pFileEnv.XMax;
                            }
                            if (extent.YMax > pFileEnv.YMax)
                            {
                                extent.YMax = pFileEnv.YMax;
                            }
                        } else {
                            extent = pFileEnv;
                        }

                        chunkCount = (int)Math.Ceiling(Math.Ceiling((extent.XMax - extent.XMin) / chunkSize) * Math.Ceiling((extent.YMax - extent.YMin) / chunkSize));

                        chunkIndex = 0;
                        // Walks the work extent in columns from XMin and, within each column, rows
                        // from YMin, both stepping by chunkSize. The last column and row are cut
                        // short by the clamps below.
                        for (double col = extent.XMin; col < extent.XMax; col += chunkSize)
                        {
                            for (double row = extent.YMin; row < extent.YMax; row += chunkSize)
                            {
                                ITinAdvanced2 tin = null;
                                chunkIndex += 1;
                                double chunkxmax = col + chunkSize;
                                // Each chunk's upper edge is clamped to the aoi in area mode and
                                // always to the file envelope, so no chunk reaches past either.
                                if (processingExtOnly && chunkxmax > aoi.XMax)
                                {
                                    chunkxmax = aoi.XMax;
                                }
                                if (chunkxmax > pFileEnv.XMax)
                                {
                                    chunkxmax = pFileEnv.XMax;
                                }

                                double chunkymax = row + chunkSize;
                                if (processingExtOnly && chunkymax > aoi.YMax)
                                {
                                    chunkymax = aoi.YMax;
                                }
                                if (chunkymax > pFileEnv.YMax)
                                {
                                    chunkymax = pFileEnv.YMax;
                                }

                                // The filter area is the chunk plus the padding on all sides.
                                // Neighbouring chunks therefore read overlapping points, but their
                                // output is clipped to non-overlapping chunkEnv bounds.
                                env.PutCoords(col - chunkPadding, row - chunkPadding, chunkxmax + chunkPadding, chunkymax + chunkPadding);
                                filter.AreaOfInterest = env;
                                bool processTin = true;
                                try
                                {
                                    // A failed triangulation is counted and that chunk is skipped
                                    // rather than aborting the file. The count is reported as one
                                    // warning per file below.
                                    tin = (ITinAdvanced2)pLasSurface.AsTin(null, filter, 1, esriTinPointSelectionMethod.esriTinAllPoints, 1);
                                } catch (Exception)
                                {
                                    errCount = errCount + 1;
                                    processTin = false;
                                }

                                // Chunks whose triangulation has no data triangles are only
                                // released.
                                if (processTin && tin.DataTriangleCount >= 1)
                                {

                                    ITinEdit pEditTin = (ITinEdit)tin;
                                    ITinSelection pSelTin = (ITinSelection)tin;

                                    chunkEnv.PutCoords(col, row, chunkxmax, chunkymax);

                                    // TIN triangle indexes run from 1 to TriangleCount inclusive.
                                    for (int pTriIndex = 1; pTriIndex <= tin.TriangleCount; pTriIndex++)
                                    {
                                        tin.QueryTriangle(pTriIndex, tinTri);

                                        // Only triangles accepted by the edge-length filter are
                                        // used as seeds for polygon extraction.
                                        if (pTriangleFilter.CanPass(tinTri))
                                        {

                                            ITinPolygon pPoly;

                                            // Grows a region of connected triangles from the seed,
                                            // using the same edge-length filter to decide which
                                            // triangles join it.
                                            pPoly = tin.ExtractPolygon((ITinElement)tinTri, (ITinFilter)pTriangleFilter, false);
                                            if (pPoly != null)
                                            {

                                                IPolygon poly = pPoly.AsPolygon(null, true);

                                                (poly as ITopologicalOperator).Simplify();
                                                (poly as ITopologicalOperator).Clip(chunkEnv);

                                                // Hole filtering runs only when a positive minimum
                                                // was given and the polygon has more than one ring.
                                                // It rebuilds the polygon from the exterior rings
                                                // plus the holes that are large enough. Only the
                                                // interior rings of the exterior ring at index 0 are
                                                // examined.
                                                if (minHoleArea > 0 && (poly as IGeometryCollection).GeometryCount > 1) {

                                                    IGeometryCollection pPolyColl = poly as IGeometryCollection;
                                                    IGeometryCollection pPolyNewColl = new PolygonClass();
                                                    (pPolyNewColl as IZAware).ZAware = true;
                                                    IGeometryCollection ringGeometryCollection = (IGeometryCollection)((IPolygon4)poly).ExteriorRingBag;
                                                    pPolyNewColl.AddGeometryCollection(ringGeometryCollection);

                                                    IRing ring = (IRing)pPolyNewColl.get_Geometry(0);
                                                    IGeometryCollection interiorRingGeometryCollection = (IGeometryCollection)((IPolygon4)poly).get_InteriorRingBag(ring);

                                                    for (int interiorRingIndex = 0; interiorRingIndex < interiorRingGeometryCollection.GeometryCount; interiorRingIndex++)
                                                    {

                                                        IArea pArea = (IArea)interiorRingGeometryCollection.get_Geometry(interiorRingIndex);
                                                        // Math.Abs makes the test independent of the ring's
                                                        // area sign. For example, with a minimum of 4, holes
                                                        // of 2.5 and 10 keep only the 10 hole; a hole of
                                                        // exactly 4 is dropped because the test is strictly
                                                        // greater.
                                                        if (Math.Abs(pArea.Area) > minHoleArea)
                                                        {
                                                            object missingBefore = Type.Missing;
                                                            object missingAfter = Type.Missing;
                                                            pPolyNewColl.AddGeometry((IGeometry)pArea, ref missingBefore, ref missingAfter);
                                                        }
                                                    }
                                                    // The original polygon is released and replaced by
                                                    // the rebuilt one, which the footprint test and
                                                    // insert below then use.
                                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(poly);
                                                    poly = pPolyNewColl as IPolygon;
                                                }

                                                // The footprint test is strictly greater than the
                                                // minimum. With the default of 0, empty clip
                                                // results, which have area 0, are never written.
                                                if (((IArea)poly).Area > minFootprintArea) {
                                                    pFBuf.Shape = poly;

                                                    // MinZ and MaxZ come from the Z range of the
                                                    // polygon's envelope, so they describe the final,
                                                    // clipped shape.
                                                    IEnvelope pE = poly.Envelope;

                                                    pFBuf.set_Value(iMinZ, pE.ZMin);
                                                    pFBuf.set_Value(iMaxZ, pE.ZMax);

                                                    // The shared buffer is overwritten for every
                                                    // feature, and the buffered cursor copies its
                                                    // contents on insert.
                                                    cursor.InsertFeature(pFBuf);
                                                }

                                                // Selects, by majority rule, the triangles covered
                                                // by the extracted region and tags each of them with
                                                // value 1. The selection is then cleared so the next
                                                // region starts from an empty selection.
                                                IEnumTinTriangle pEnumTinTri = pPoly.AsTriangles();
                                                pSelTin.SetSelection((IEnumTinElement)pEnumTinTri, esriTinSelectionType.esriTinMajoritySelection);
                                                pEnumTinTri = (IEnumTinTriangle)pSelTin.GetSelection(esriTinElementType.esriTinTriangleElementType);
                                                pEnumTinTri.QueryNext(tinTri);
                                                while (!tinTri.IsEmpty)
                                                {

                                                    pEditTin.SetTriangleTagValue(tinTri.Index, 1);
                                                    pEnumTinTri.QueryNext(tinTri);
                                                }
                                                pSelTin.ClearSelection(esriTinElementType.esriTinTriangleElementType);

                                            }

                                        }
                                    }
                                    // Each chunk's TIN is released once all its triangles are
                                    // handled, so only one triangulation is alive at a time.
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tin);
                                }
                                else if (processTin)
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tin);
                                }
                            }
                        }

                        if (extent != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(extent);
                        }
                        // The position is set to the processed-file count after this file, keeping
                        // progress between 1 and fileCount.
                        step.Position = processedFileCount + 1;
                        processedFileCount += 1;
                    }
                    // This check runs once per file, and errCount is reset after the warning,
                    // so each warning counts the failed chunks of one file.
                    if (errCount > 0) {
                        messages.AddWarning("Unable to process " + errCount + " chunk(s) of data.");
                        errCount = 0;
                    }
                    // The file envelope and file are released for every file, including those
                    // skipped by the overlap test.
                    if (pFileEnv != null) {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pFileEnv);
                    }
                    if (lasFile != null) { 
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(lasFile);
                    }
                }
                return this.SUCCESS_MSG;
            }
            catch (Exception e)
            {

                // Any exception, including one from a single insert, ends the whole run. Its
                // message is returned in place of SUCCESS_MSG, and Execute reports it as an error.
                return e.Message;
            }
            finally
            {
                // The surface, filter, chunk envelope, buffer and cursor are released on both
                // success and failure.
                if (pLasSurface != null) { 
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasSurface); 
                }
                System.Runtime.InteropServices.Marshal.ReleaseComObject (filter);
                System.Runtime.InteropServices.Marshal.ReleaseComObject (env);
                if (pFBuf != null) { System.Runtime.InteropServices.Marshal.ReleaseComObject(pFBuf); }
                if (cursor != null) { System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor); }
            }

        }

        /// <summary>
        /// Resolved on each access through this assembly's function factory, using m_ToolName as
        /// the key.
        /// </summary>
        public IName FullName
        {
            get
            {
 
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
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
        /// Tries the product levels in a fixed order: Advanced, Standard, Basic, Engine,
        /// EngineGeoDB, then ArcServer. At the first level where the 3D Analyst extension is
        /// available, it initializes that product and checks the extension out. If none qualifies
        /// it returns false without initializing anything.
        /// </summary>
        public bool IsLicensed()
        {
            bool isLicenced = false;

            esriLicenseStatus desktopAvailable = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInitialize = new AoInitializeClass();
            if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == desktopAvailable)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicenced = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == desktopAvailable)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicenced = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == desktopAvailable)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicenced = true;
            }else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == desktopAvailable)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicenced = true;
            }else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == desktopAvailable)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicenced = true;
            } else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == desktopAvailable)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicenced = true;
            }
            return isLicenced;
        }

        public string MetadataFile
        {
            get {
                // The metadata file is expected in the same folder as the executing assembly.
                string pathMDFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    return Path.Combine ( pathMDFile, m_metadatafile);
            }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// Builds a new array on each access. Its order (input, output, cluster distance, minimum
        /// hole area, minimum footprint area) must match the indexes 0 to 4 that Execute and
        /// UpdateParameters read.
        /// </summary>
        public IArray ParameterInfo
        {

            get
            {
                // Define the output array
                ESRI.ArcGIS.esriSystem.IArray parameterArray = new ArrayClass();

                // Define Input LAS Dataset [lasdataset;rasterdataset;lasdatasetlayer]
                IGPParameterEdit3 inputLasDataset = new ESRI.ArcGIS.Geoprocessing.GPParameterClass();
                inputLasDataset.DataType = new GPLasDatasetLayerType();
                inputLasDataset.Value = new GPLasDatasetLayer();
                inputLasDataset.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputLasDataset.DisplayName = "Input LAS Dataset";
                inputLasDataset.Name = "input_las_dataset";
                inputLasDataset.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                // Define Output Polygons [DEFeatureClass]
                IGPParameterEdit3 outputPolygons = new GPParameterClass();
                outputPolygons.DataType = new DEFeatureClassType();
                outputPolygons.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputPolygons.DisplayName = "Output Polygon Feature Class";
                outputPolygons.Name = "output_polygons";
                outputPolygons.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                // Define Cluster Distance
                IGPParameterEdit3 clusterDistance = new GPParameterClass();
                clusterDistance.DataType = new GPDoubleType();
                clusterDistance.Value = new GPDouble();
                clusterDistance.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                clusterDistance.DisplayName = "Cluster Distance";
                clusterDistance.Name = "cluster_distance";
                clusterDistance.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // The exclusive low limit of 0 rejects zero and negative cluster distances typed
                // by the user. Leaving the parameter empty is still allowed, and Execute then
                // estimates the distance.
                IGPDomain doubleDomain = new GPNumericDomainClass();
                (doubleDomain as IGPNumericDomain).LowLimit = 0;
                (doubleDomain as IGPNumericDomain).LowLimitInclusive = false;
                clusterDistance.Domain = doubleDomain;

                // Define minimum hole area
                IGPParameterEdit3 minHoleArea = new GPParameterClass();
                // The hole and footprint areas have no domain, so any double is accepted. Execute
                // treats an empty value as 0.
                minHoleArea.DataType = new GPDoubleType();
                minHoleArea.Value = new GPDouble();
                minHoleArea.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                minHoleArea.DisplayName = "Minimum Hole Area";
                minHoleArea.Name = "minimum_hole_area";
                minHoleArea.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                // Define minimum footprint area
                IGPParameterEdit3 minFootprintArea = new GPParameterClass();
                minFootprintArea.DataType = new GPDoubleType();
                minFootprintArea.Value = new GPDouble();
                minFootprintArea.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                minFootprintArea.DisplayName = "Minimum Footprint Area";
                minFootprintArea.Name = "minimum_footprint_area";
                minFootprintArea.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                // Add parameters to array
                parameterArray.Add(inputLasDataset);
                parameterArray.Add(outputPolygons);
                parameterArray.Add(clusterDistance);
                parameterArray.Add(minHoleArea);
                parameterArray.Add(minFootprintArea);

                return parameterArray;
            }
        }

        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }

        /// <summary>
        /// Supplies defaults while the tool is being edited: an output value when the user has not
        /// set one, and a cluster distance derived from the input's point spacing.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // Get the parameters
            IGPParameter inputParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inputGPValue = m_GPUtilities.UnpackGPValue(inputParam);

            IGPParameter outputParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outputFCGPValue = m_GPUtilities.UnpackGPValue(outputParam);

            // The default output is generated only when the user has not touched the output and it
            // is still empty, so a user's choice is never replaced.
            if (!outputParam.Altered)
            {
                if (outputFCGPValue.IsEmpty()) { 
                    IDataElement scratchWsDE = (IDataElement)pEnvMgr.FindEnvironment("scratchWorkspace").Value;
    
                    string extension;
                    // A shapefile extension is used when the scratch workspace has no path or is a
                    // folder. Otherwise the extension is left empty.
                    if (scratchWsDE.GetPath() == "")
                    {
                        extension = "shp";
                    } else if (scratchWsDE.Type == "DEFolder") {
                        extension = "shp";
                        } else {
                        extension = "";
                    }
    
                    // Create default output name
                    IGPValue gpValueOutputFC = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, this.Name, outputParam, inputGPValue, extension, 27);
                    m_GPUtilities.PackGPValue(gpValueOutputFC, outputParam);
                }
            }

            // The cluster distance is filled in only after the input changes and only if the user
            // has not edited the distance.
            if (inputParam.Altered)
            {
                IGPParameter clusterDistanceParam = paramvalues.get_Element(2) as IGPParameter;
                if (!clusterDistanceParam.Altered)
                {
                    ILasDataset inLasDS;
                    if (inputGPValue is DELasDataset)
                    {
                        inLasDS = (ILasDataset)m_GPUtilities.OpenDataset(inputGPValue);
                    }
                    else
                    {
                        ILasDatasetLayer lasLyr = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(inputGPValue);
                        inLasDS = lasLyr.Dataset;
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(lasLyr);
                    }
                    double averagePointsPerSquareMeter, averageSpacing, medianSpacing; 
                    (inLasDS as ILasPointCloud).EstimatePointSpacing(null, out averagePointsPerSquareMeter, out averageSpacing, out medianSpacing);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(inLasDS);
                    IGPValue gpApparentPointSpacing = new GPDouble();
                    (gpApparentPointSpacing as IGPDouble).Value = Math.Round(medianSpacing *2, 3);
                    m_GPUtilities.PackGPValue(gpApparentPointSpacing, clusterDistanceParam);
                    ((IGPParameterEdit)clusterDistanceParam).Altered = true;
                }
            }

       }

        /// <summary>
        /// Caches ParameterInfo in m_Parameters on the first call, optionally refreshes derived
        /// values, and returns the messages produced by InternalValidate against the cached
        /// definitions.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // First lets get the parameter info
            if (m_Parameters == null)
                m_Parameters = ParameterInfo;

            // Update all of the derived parameters if updateValues has been flagged
            // We have to do this because we don't guarantee order of updating with UpdateParameters
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            //You can call all of the custom validation inside the InternalValidate override
            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            //Use the InternalValidate parameter validation, or cusomize as needed
            UpdateMessages(paramvalues, envMgr, validateMsgs);

            return validateMsgs;
        }

        #endregion

   }
}
