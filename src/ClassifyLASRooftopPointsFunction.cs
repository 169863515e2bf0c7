/*
 * Defines a geoprocessing tool that finds rooftops in a LAS dataset and sets class code 6 on the
 * unclassified points beneath them, writing the new codes into the input dataset's own files. The
 * framework reads ParameterInfo for nine inputs and a derived output, then calls Validate, which
 * may first reset unit-dependent defaults through UpdateParameters. After validation it calls
 * Execute, which unpacks the inputs by position, turns the extent environment into a processing
 * envelope and passes everything to Rooftop. Rooftop walks each LAS file that touches that
 * envelope in square tiles, builds a ground TIN and a TIN of the other points for each tile,
 * samples the tile on a grid and grows polygons from triangles accepted by TriangleRooftopFilter.
 * Rooftop reports failure as a returned message string, and Execute turns any string other than
 * SUCCESS_MSG into an error message and an exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.DataSourcesFile;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// The parameter order fixed in ParameterInfo is the index order that Execute and
    /// UpdateParameters read with get_Element, so all three must change together.
    /// </summary>
    public class ClassifyLASRooftopPointsFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter definitions, filled from ParameterInfo on the first Validate call and reused
        /// for every later InternalValidate; Execute never reads it.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Shared helper that unpacks parameter values, opens datasets, decodes layers and packs
        /// new default values back into parameters.
        /// </summary>
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name, and used by FullName as the key for looking the function up in the
        /// tool factory.
        /// </summary>
        private string m_ToolName = "ClassifyLASRooftopPoints";
        /// <summary>
        /// Holds only a file name; MetadataFile joins it to the folder of the executing assembly.
        /// </summary>
        private string m_metadatafile = "ClassifyLASRooftopPoints.xml";

        /// <summary>
        /// Sentinel that Rooftop returns on success, and also when the run is cancelled; Execute
        /// treats any other returned string as an error message.
        /// </summary>
        private string SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";

        public ClassifyLASRooftopPointsFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region "IGPFunction Interface Implementations"

        public UID DialogCLSID
        {
            // A null class ID means the tool supplies no custom dialog class.
            get { return null; }
        }

        public string DisplayName
        {
            get { return "Classify LAS Rooftop Points"; }
        }

        /// <summary>
        /// Runs the tool. Values are read by position, so indexes 0 to 8 must match ParameterInfo;
        /// index 9, the derived output, is never read here. Any failure, whether it is an exception
        /// or a message returned by Rooftop, ends with one error (code 100) added to Messages and a
        /// new exception thrown back to the framework.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            IGPParameter parameter = (IGPParameter)paramvalues.get_Element(0);
            IGPValue gpValue = m_GPUtilities.UnpackGPValue(parameter);
            IGPParameter minHeightParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue minHeightValue = m_GPUtilities.UnpackGPValue(minHeightParam);
            IGPParameter maxHeightParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue maxHeightValue = m_GPUtilities.UnpackGPValue(maxHeightParam);
            IGPParameter maxSlopeParam = (IGPParameter)paramvalues.get_Element(3);
            IGPValue maxSlopeValue = m_GPUtilities.UnpackGPValue(maxSlopeParam);
            IGPParameter minBldgParam = (IGPParameter)paramvalues.get_Element(4);
            IGPValue minBldgValue = m_GPUtilities.UnpackGPValue(minBldgParam);
            IGPParameter maxBldgParam = (IGPParameter)paramvalues.get_Element(5);
            IGPValue maxBldgValue = m_GPUtilities.UnpackGPValue(maxBldgParam);
            IGPParameter sampleDistParam = (IGPParameter)paramvalues.get_Element(6);
            IGPValue sampleDistValue = m_GPUtilities.UnpackGPValue(sampleDistParam);
            IGPParameter classifyExtParam = (IGPParameter)paramvalues.get_Element(7);
            IGPValue classifyExtValue = m_GPUtilities.UnpackGPValue(classifyExtParam);
            IGPParameter calcStatsParam = (IGPParameter)paramvalues.get_Element(8);
            IGPValue calcStatsValue = m_GPUtilities.UnpackGPValue(calcStatsParam);
            // The -1 values are placeholders that the required parameters overwrite below. bufDist
            // stays 0 and is passed through to every SetClassCode call.
            double minHeight = -1;
            double maxHeight = -1;
            double maxSlope = -1;
            double bufDist = 0;
            double sampleDist = -1;

            double minBldgArea = -1;
            double maxBldgArea = -1;

            // These are the values used when an optional boolean arrives empty: statistics are not
            // calculated, and classification stays inside the processing extent.
            bool calcStats = false;
            bool classifyProcExtOnly = true;
            bool editAllFiles = true;
            // These options have no parameter and are fixed here. Ground classes stay in the
            // building TIN because excludeBE is false, polygon holes are dropped, and the triangle
            // Z-range setting is passed to the filter with useTriZRange set to false.
            bool excludeBE = false;
            bool excludeHoles = true;
            bool useTriZRange = false;
            double triZRange = 3;

            ILasDataset lasDataset;
            ESRI.ArcGIS.Geoprocessing.IGPEnvironment gPEnvironment = null;
            ESRI.ArcGIS.Geoprocessing.IGPExtent gpextent = null;
            ESRI.ArcGIS.Geodatabase.IGPValue extentValue = null;
            esriGPExtentEnum extentType;
            IEnvelope extentEnv = null;
            IEnvelope processEnv = null;
            IFeatureClass outputFClass = null;
            string result;
            // Set once Rooftop's message has been added, so the catch block does not add a second
            // error for the exception thrown right after it.
            bool errorAdded = false;

            try
            {
                // A DELasDataset value is opened directly. Any other value is decoded as a layer,
                // its dataset is taken, and then the layer reference is released.
                if (gpValue is DELasDataset) { lasDataset = (ILasDataset)m_GPUtilities.OpenDataset(gpValue); } else { ILasDatasetLayer lasLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gpValue); lasDataset = lasLayer.Dataset; Marshal.ReleaseComObject(lasLayer); }

                minHeight = ((IGPDouble)minHeightValue).Value;
                maxHeight = ((IGPDouble)maxHeightValue).Value;
                maxSlope = ((IGPDouble)maxSlopeValue).Value;
                sampleDist = ((IGPDouble)sampleDistValue).Value;
                minBldgArea = ((IGPDouble)minBldgValue).Value;
                maxBldgArea = ((IGPDouble)maxBldgValue).Value;

                // The parameter asks whether entire files should be classified, so its value is
                // inverted: true here means clip each file's work to the processing extent.
                if (!classifyExtValue.IsEmpty()) { classifyProcExtOnly = !((IGPBoolean)classifyExtValue).Value; }
                if (!calcStatsValue.IsEmpty()) { calcStats = ((IGPBoolean)calcStatsValue).Value; }

                gPEnvironment = envMgr.FindEnvironment("extent");
                extentValue = gPEnvironment.Value;
                // A set processing extent limits which files are edited and clears editAllFiles.
                // Without one, every file is edited and the whole dataset extent is used.
                if ((extentValue is IGPExtent))
                {
                    gpextent = (IGPExtent)extentValue;
                    extentEnv = gpextent.GetExtent(out extentType);
                    // Only a value-type extent with non-empty text is used; any other extent type
                    // leaves processEnv null at this point.
                    if ((extentType == esriGPExtentEnum.esriGPExtentValue) && (!(extentValue.GetAsText().Equals(""))))
                    {
                        // The corners are copied into a new envelope, so processEnv shares no
                        // object with the environment's extent.
                        processEnv = new EnvelopeClass();
                        processEnv.XMin = extentEnv.XMin;
                        processEnv.XMax = extentEnv.XMax;
                        processEnv.YMin = extentEnv.YMin;
                        processEnv.YMax = extentEnv.YMax;
                        editAllFiles = false;
                    }
                }
                else if ((extentValue is ESRI.ArcGIS.Geoprocessing.GPEnvelope))
                {
                    // try to fetch the value using IGPUtilities2's GetExtent
                    ESRI.ArcGIS.Geometry.IEnvelope gpextentenv = null;
                    ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum extentenumresult;
                    // Some environments hold a GPEnvelope rather than an IGPExtent, and
                    // IGPUtilities2.GetExtent reads that form. A null result leaves processEnv
                    // unset, so the dataset-extent fallback below applies.
                    gpextentenv = ((IGPUtilities2)m_GPUtilities).GetExtent(extentValue, out extentenumresult);
                    if ((gpextentenv != null))
                    {
                        processEnv = new EnvelopeClass();
                        processEnv.XMin = gpextentenv.XMin;
                        processEnv.XMax = gpextentenv.XMax;
                        processEnv.YMin = gpextentenv.YMin;
                        processEnv.YMax = gpextentenv.YMax;
                        editAllFiles = false;
                    }
                }
                // With no usable extent, the whole dataset extent becomes the area of interest and
                // editAllFiles stays true, so every file is processed.
                if (processEnv == null) { processEnv = lasDataset.Extent; }

                IFeatureClassLoad fclassLoad = null;
                if ((outputFClass != null) && (outputFClass is IFeatureClassLoad))
                {
                    fclassLoad = (IFeatureClassLoad)outputFClass;
                    fclassLoad.LoadOnlyMode = true;
                }

                // Run the local routine to classify roof tops
                result = Rooftop(lasDataset, minHeight, maxHeight, maxSlope, bufDist, sampleDist, minBldgArea, maxBldgArea, processEnv, calcStats, editAllFiles, classifyProcExtOnly, outputFClass, excludeBE, excludeHoles, useTriZRange, triZRange, Messages, TrackCancel);

                if (fclassLoad != null) { fclassLoad.LoadOnlyMode = false; }

                // Rooftop catches its own exceptions and returns their messages, so a returned
                // string other than SUCCESS_MSG is the only sign that it failed.
                if (!result.Equals(SUCCESS_MSG))
                {
                    errorAdded = true;
                    Messages.AddError(100, result);
                    throw new Exception();
                }
            }
            catch (Exception e)
            {
                // Throwing a new exception is how failure reaches the framework; the message is
                // logged first because the new exception carries none.
                if (!errorAdded) { Messages.AddError(100, e.Message); }
                throw new Exception();
            }
            finally
            {
                // Releases the COM references gathered here. When no extent environment was set,
                // processEnv is the envelope returned by the dataset's Extent.
                if (gPEnvironment != null) { Marshal.ReleaseComObject(gPEnvironment); }
                if (gpextent != null) { Marshal.ReleaseComObject(gpextent); }
                if (extentEnv != null) { Marshal.ReleaseComObject(extentEnv); }
                if (processEnv != null) { Marshal.ReleaseComObject(processEnv); }
                if (outputFClass != null) { Marshal.ReleaseComObject(outputFClass); }
            }
        }

        /// <summary>
        /// Performs the classification and returns SUCCESS_MSG, or the message of any exception it
        /// catches. aoi decides which files are touched unless editAllFiles is set, and with
        /// classifyProcExtOnly it also clips the tiled area inside each file. Points change through
        /// ILasPointEdit on the same dataset, so edits land in the input files; when outFClass is
        /// not null, one feature is also inserted for each accepted polygon.
        /// </summary>
        private string Rooftop(ILasDataset lasDS, double minHeight, double maxHeight, double maxSlope, double bufDist, double sampleDist, double minBldgArea, double maxBldgArea, IEnvelope aoi, bool calcStats, bool editAllFiles, bool classifyProcExtOnly, IFeatureClass outFClass, bool excludeBE, bool excludeHoles, bool useTriangleZRange, double triangleZRange, IGPMessages message, ITrackCancel trackCancel)
        {
            // Track progress
            int totalFiles = 0;
            int currentFile = 0;

            // LAS Objects
            ILasPointCloud lasPC = (ILasPointCloud)lasDS;
            // One dynamic surface and one filter are reused for every TIN built below. The
            // filter's area of interest and class codes are reset before each use, so the order of
            // those assignments matters.
            ILasPointEdit lasEdit = (ILasPointEdit)lasDS;
            ILasSurface lasSurface = lasDS.CreateDynamicSurface();
            ILasFilter filter = new LasFilterClass();

            // Objects to track "current" extents
            IEnvelope aoiEnv = new EnvelopeClass();

            // Create a long ilasarray (to specify classes)
            ILongArray groundClasses = new LongArrayClass();
            // groundClasses (2 and 8) feeds the ground TIN. excludedGroundClasses feeds the
            // building TIN and holds 1, plus 2 and 8 while excludeBE is false. unclassifiedClass
            // (1) limits which points SetClassCode may change.
            ILongArray excludedGroundClasses = new LongArrayClass();
            ILongArray unclassifiedClass = new LongArrayClass();

            // LAS File objects
            ILasFile currentLasFile;
            IEnvelope LasFileBounds;
            IRelationalOperator relLasBounds;

            // ArcObjects
            IProgressor progressor = null;
            IFeatureCursor outFCursor = null;
            IFeatureBuffer outFBuff = null;

            // Decides which triangles count as rooftop. It receives the height range, the slope
            // limit as Grade, the Z-range settings and, for each tile, the ground TIN.
            TriangleRooftopFilter ttrf = new TriangleRooftopFilter();
            ttrf.DataElementsOnly = true;
            ttrf.MinHeight = minHeight;
            ttrf.MaxHeight = maxHeight;
            ttrf.Grade = maxSlope;
            ttrf.UseZRange = useTriangleZRange;
            ttrf.ZRange = triangleZRange;

            IGeometryCollection outputBuildings = new PolygonClass();

            // trian is one reusable triangle that QueryNext fills on each step of the tagging
            // loop, and triCentroid is the reusable sample point.
            ITinTriangle trian = new TinTriangleClass();
            IPoint triCentroid = new PointClass();

            try
            {
                // Start cursor to get ready to write features to the output gdb
                if (outFClass != null)
                {
                    // Insert cursor with buffering turned on; each accepted polygon is written
                    // through this single feature buffer.
                    outFCursor = outFClass.Insert(true);
                    outFBuff = outFClass.CreateFeatureBuffer();
                }
                groundClasses.Add(2);
                groundClasses.Add(8);
                if (!excludeBE)
                {
                    excludedGroundClasses.Add(2);
                    excludedGroundClasses.Add(8);
                }
                excludedGroundClasses.Add(1);
                unclassifiedClass.Add(1);

                // Figure out how many tiles to process
                if (editAllFiles)
                {
                    // totalFiles only sets the progress range and the "file n of m" message. With
                    // an extent set, files whose bounds are disjoint from aoi are not counted,
                    // which matches the test in the main loop.
                    totalFiles = lasDS.FileCount;

                }
                else
                {
                    for (int i = 0; i < lasDS.FileCount; i++)
                    {
                        currentLasFile = lasDS.get_File(i);
                        LasFileBounds = currentLasFile.Extent;
                        relLasBounds = (IRelationalOperator)LasFileBounds;
                        if (!relLasBounds.Disjoint(aoi))
                        {
                            totalFiles += 1;
                        }
                        Marshal.ReleaseComObject(LasFileBounds);
                        Marshal.ReleaseComObject(currentLasFile);
                    }
                }

                // Create the trackcancel's progressor
                progressor = trackCancel.Progressor;
                // The progressor is cast to a step progressor that advances by one for each
                // processed file.
                IStepProgressor stepProgessor;
                stepProgessor = (IStepProgressor)progressor;
                stepProgessor.StepValue = 1;
                stepProgessor.MaxRange = totalFiles;
                progressor.Show();

                int procFileCount = 0;
                // Set extents for AOI and filter
                for (int fileIdx = 0; fileIdx < lasDS.FileCount; fileIdx++)
                {
                    // Files are taken in dataset order and selected by the same disjoint test used
                    // for the count, so procFileCount reaches totalFiles unless the run stops
                    // early.
                    currentLasFile = lasDS.get_File(fileIdx);
                    LasFileBounds = currentLasFile.Extent;
                    relLasBounds = (IRelationalOperator)LasFileBounds;

                    if (editAllFiles || (!relLasBounds.Disjoint(aoi)))
                    {
                        procFileCount += 1;
                        progressor.Message = "Working on file " + procFileCount + " of " + totalFiles + "...";

                        // Tile width aims at about five million points per tile. For example, a
                        // file 1000 units wide holding 20,000,000 points gives 1000 / 4 = 250.
                        // With 2,500,000 points the result is 2000, larger than the file, so a
                        // single tile covers it.
                        double tileSize = LasFileBounds.Width / (currentLasFile.NumberOfPointRecords / 5e6);
                        // Both sizes scale with the estimated point spacing. A spacing of 0.5
                        // gives a 2.5 buffer around the ground TIN and a TileCheckCellSize of 1.5,
                        // which the sampling loop compares with triangle areas.
                        double Buffer = currentLasFile.EstimatePointSpacing(false) * 5;

                        IEnvelope tileEnv;

                        double TileCheckCellSize = currentLasFile.EstimatePointSpacing(false) * 3;

                        // When clipping, tileEnv is a clone of aoi trimmed to the file bounds, so
                        // only the overlap is tiled; otherwise the whole file is tiled.
                        if (!classifyProcExtOnly) { tileEnv = LasFileBounds; } else {
                            tileEnv = (IEnvelope)((IClone)aoi).Clone();
                            if (tileEnv.XMin < LasFileBounds.XMin) { tileEnv.XMin = LasFileBounds.XMin; }
                            if (tileEnv.YMin < LasFileBounds.YMin) { tileEnv.YMin = LasFileBounds.YMin; }
                            if (tileEnv.XMax > LasFileBounds.XMax) { tileEnv.XMax = LasFileBounds.XMax; }
                            if (tileEnv.YMax > LasFileBounds.YMax) { tileEnv.YMax = LasFileBounds.YMax; } }


                        int totalTileCount = (int)(Math.Ceiling(Math.Ceiling((tileEnv.XMax - tileEnv.XMin) / tileSize) * Math.Ceiling((tileEnv.YMax - tileEnv.YMin) / tileSize)));
                        int currentTileCount = 0;

                        // Tiles start at tileEnv's lower-left corner and step by tileSize. For
                        // example, a 1000-wide extent with tileSize 400 gives columns at 0, 400
                        // and 800, and the last one is trimmed to end at 1000.
                        for (double tileXmin = tileEnv.XMin; tileXmin < tileEnv.XMax; tileXmin += tileSize)
                        {
                            for (double tileYmin = tileEnv.YMin; tileYmin < tileEnv.YMax; tileYmin += tileSize)
                            {
                                currentTileCount++;
                                double tileXmax = tileXmin + tileSize;
                                // The tile's far edges are clamped to aoi when clipping, and
                                // always to the file bounds, so no tile reaches past its file.
                                if (classifyProcExtOnly && tileXmax > aoi.XMax) { tileXmax = aoi.XMax; }
                                if (tileXmax > LasFileBounds.XMax) { tileXmax = LasFileBounds.XMax; }
                                double tileYmax = tileYmin + tileSize;
                                if (classifyProcExtOnly && tileYmax > aoi.YMax) { tileYmax = aoi.YMax; }
                                if (tileYmax > LasFileBounds.YMax) { tileYmax = LasFileBounds.YMax; }

                                // The ground TIN uses the tile grown by Buffer on every side, so
                                // ground triangles still exist under sample points near the tile
                                // edge.
                                aoiEnv.PutCoords(tileXmin - Buffer, tileYmin - Buffer, tileXmax + Buffer, tileYmax + Buffer);
                                filter.AreaOfInterest = aoiEnv;
                                filter.ClassCodes = groundClasses;
                                ITinAdvanced2 tileTin = (ITinAdvanced2)lasSurface.AsTin(null, filter, 1, esriTinPointSelectionMethod.esriTinOmitSelect, 1);
                                ttrf.GroundTin = (ITinSurface)tileTin;
                                // A tile with no ground triangles is skipped after its TIN is
                                // released, and no building TIN is built for it.
                                if (tileTin.DataTriangleCount < 1) { Marshal.ReleaseComObject(tileTin); continue; }

                                //Make tin of all (or unclassified)
                                aoiEnv.PutCoords(tileXmin, tileYmin, tileXmax, tileYmax);
                                // The building TIN covers only the unbuffered tile. aoiEnv keeps
                                // these coordinates, and the sample grid below reads them.
                                filter.AreaOfInterest = aoiEnv;
                                filter.ClassCodes = excludedGroundClasses;
                                ITinAdvanced2 wholeTin = (ITinAdvanced2)lasSurface.AsTin(null, filter, 1, esriTinPointSelectionMethod.esriTinOmitSelect, 1);
                                ITinEdit tinEdit = (ITinEdit)wholeTin;

                                int bXS = 0;
                                int bNAS = 0;
                                int bSAS = 0;
                                int bSS = 0;
                                int bCA = 0;
                                int ftd = 0;
                                int ftm = 0;

                                int count = 0;
                                // Set before sampling so that every SetClassCode call below
                                // changes only class 1 points.
                                filter.ClassCodes = unclassifiedClass;
                                // Samples run from the tile's lower-left corner in steps of
                                // sampleDist, with both ends included. A tile spanning 0 to 250
                                // with sampleDist 15 samples x = 0, 15, …, 240, which is 17
                                // columns.
                                for (double j = aoiEnv.YMin; j <= aoiEnv.YMax; j += sampleDist)
                                {
                                    for (double i = aoiEnv.XMin; i <= aoiEnv.XMax; i += sampleDist)
                                    {
                                        count++;
                                        triCentroid.X = i;
                                        triCentroid.Y = j;
                                        // Both TINs are queried at the same sample point: the
                                        // ground triangle gauges how sparse the ground is there,
                                        // and the building triangle is the seed for a rooftop.
                                        ITinTriangle groundTriangle = tileTin.FindTriangle(triCentroid);
                                        ITinTriangle bldgTriangle = wholeTin.FindTriangle(triCentroid);

                                        bool canPlace;
                                        // Without excludeBE, a seed needs a ground triangle larger
                                        // than TileCheckCellSize (for example, area 40 against
                                        // 1.5, where ground points are sparse) and must pass the
                                        // filter. With excludeBE, it instead needs a small
                                        // building triangle.
                                        if (excludeBE) { canPlace = bldgTriangle.Area < TileCheckCellSize && ttrf.CanPass(bldgTriangle); } else { canPlace = groundTriangle.Area > TileCheckCellSize && ttrf.CanPass(bldgTriangle); }
                                        if (canPlace)
                                        {
                                            // See if a building can be placed here
                                            ITinPolygon bldgPol = wholeTin.ExtractPolygon(bldgTriangle, ttrf, false);
                                            // ExtractPolygon grows a region from the seed triangle
                                            // using the same filter; a null region just moves on
                                            // to the next sample.
                                            if (bldgPol == null) { bSAS++; continue; }
                                            IPolygon bldgPolygon = bldgPol.AsPolygon(null, true);
                                            double bldgArea;
                                            // Holes are removed only when the polygon has more
                                            // than one ring. Simplify runs first, and the comment
                                            // below reports errors when it is skipped.
                                            if ((excludeHoles) && (((IGeometryCollection)bldgPolygon).GeometryCount > 1))
                                            {
                                                // exclude holes
                                                // 1) need to simplify otherwise easily get errors ("self-intersecting" for some reason?? )
                                                ((ITopologicalOperator)bldgPolygon).Simplify();
                                                // 2) cast as a polygon4 so we can ask for ring bags
                                                ESRI.ArcGIS.Geometry.IPolygon4 newpoly = (ESRI.ArcGIS.Geometry.IPolygon4)(bldgPolygon);
                                                // 3) loop over the ring bag and add all outer rings back into a new polygon
                                                //    - ignore inner rings
                                                PolygonClass noHolePolygon = new PolygonClass();
                                                ((ESRI.ArcGIS.Geometry.IZAware)(noHolePolygon)).ZAware = true;
                                                // Only the exterior rings are copied into the new
                                                // Z-aware polygon, so the area measured next
                                                // includes the former holes.
                                                IGeometryCollection ringsAsPolygon = (IGeometryCollection)(newpoly.ExteriorRingBag);
                                                ((ESRI.ArcGIS.Geometry.IGeometryCollection)(noHolePolygon)).AddGeometryCollection(ringsAsPolygon);
                                                Marshal.ReleaseComObject(bldgPolygon);
                                                bldgPolygon = noHolePolygon;
                                            }
                                            bldgArea = ((IArea)bldgPolygon).Area;
                                            // Both limits are strict. With the foot defaults of
                                            // 300 and 800000, a polygon of exactly 300 is rejected
                                            // and counted as too small.
                                            if (bldgArea > minBldgArea && bldgArea < maxBldgArea)
                                            {
                                                ftm++;
                                                //Building created, now classify the points
                                                for (int fileLoopIdx = 0; fileLoopIdx < lasDS.FileCount; fileLoopIdx++)
                                                {
                                                    // Every file in the dataset is edited, not only the
                                                    // current one, so points of a roof that crosses a
                                                    // file boundary are classified too.
                                                    lasEdit.SetClassCode(null, fileLoopIdx, bldgPolygon, bufDist, null, filter, 6, false);
                                                }
                                                if (outFClass != null)
                                                {
                                                    outFBuff.Shape = bldgPolygon;
                                                    outFCursor.InsertFeature(outFBuff);
                                                }
                                            }
                                            else
                                            {
                                                if (bldgArea < minBldgArea) { bCA++; }
                                                if (bldgArea > maxBldgArea) { bSS++; }
                                            }

                                            // Now tag the triangles of the building polygon
                                            IEnumTinTriangle badTriangles = bldgPol.AsTriangles();
                                            // All triangles of the extracted region get tag 6,
                                            // whether or not its area passed. QueryNext fills
                                            // trian until it comes back empty.
                                            badTriangles.QueryNext(trian);
                                            while (!trian.IsEmpty)
                                            {
                                                tinEdit.SetTriangleTagValue(trian.Index, 6);
                                                badTriangles.QueryNext(trian);
                                            }
                                            // After a seed has been handled, the tallies below are
                                            // skipped for this sample.
                                            continue;
                                        }
                                        double bta = bldgTriangle.Area;
                                        if (bldgTriangle.TagValue == 6 && bta < TileCheckCellSize) { bXS++; }
                                        if (bta >= TileCheckCellSize && bldgTriangle.TagValue != 6) { bNAS++; }
                                        if (bldgTriangle.TagValue == 6 && bta >= TileCheckCellSize) { ftd++; }
                                    }
                                }

                                Marshal.ReleaseComObject(wholeTin);
                                Marshal.ReleaseComObject(tileTin);
                            }
                        }

                        // Releases the per-file clip envelope, which is the file bounds themselves
                        // when clipping is off.
                        if (tileEnv != null) { Marshal.ReleaseComObject(tileEnv); }
                        //file complete
                        if (!(trackCancel.Continue())) { return SUCCESS_MSG; }
                        // A cancel returns the success string straight away, leaving later files
                        // untouched and skipping the final Save. Otherwise statistics are
                        // recalculated for this file after its edits.
                        if (calcStats) { ((ILasDatasetEdit)lasDS).CalculateFileStatistics(null, fileIdx); }
                        currentFile++;
                        stepProgessor.Step();
                    }
                    // release reference objects
                    if (LasFileBounds != null) { System.Runtime.InteropServices.Marshal.ReleaseComObject(LasFileBounds); }
                    if (currentLasFile != null) { System.Runtime.InteropServices.Marshal.ReleaseComObject(currentLasFile); }
                }

                // Saves the dataset only when statistics were calculated.
                if (calcStats) { ((ILasDatasetEdit)lasDS).Save(); }
                return SUCCESS_MSG;
            }
            catch (Exception e) { return e.Message; }
            finally
            {
                // free our references to unmanaged mem
                if (lasSurface != null) { Marshal.ReleaseComObject(lasSurface); }
                // Releases the per-run COM objects whether the run succeeded, failed or was
                // cancelled.
                Marshal.ReleaseComObject(filter);
                Marshal.ReleaseComObject(aoiEnv);
                Marshal.ReleaseComObject(groundClasses);
                Marshal.ReleaseComObject(excludedGroundClasses);
                Marshal.ReleaseComObject(unclassifiedClass);
                Marshal.ReleaseComObject(trian);
                if (outFBuff != null) { System.Runtime.InteropServices.Marshal.ReleaseComObject(outFBuff); }
                if (outFCursor != null) { System.Runtime.InteropServices.Marshal.ReleaseComObject(outFCursor); }
            }

        }

        public ESRI.ArcGIS.esriSystem.IName FullName
        {
            get
            {
                // Looks this tool up in its factory by m_ToolName, so the name here must match the
                // one the factory registers.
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
        /// Tries product levels in a fixed order: Advanced, Standard, Basic, Engine, EngineGeoDB,
        /// then ArcServer. The first level where the 3D Analyst extension is available is
        /// initialized and the extension checked out; if no level has it, the method returns false
        /// and checks nothing out.
        /// </summary>
        public bool IsLicensed()
        {
            bool retVal = false;
            //Checkout the 3D Analyst extension
            esriLicenseStatus status = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInit = new AoInitializeClass();
            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            return retVal;
        }

        public string MetadataFile
        {
            get
            {
                // The metadata XML is expected in the same folder as the executing assembly.
                string toolboxLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Path.Combine(toolboxLocation, m_metadatafile);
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
                // Builds the parameter list in the index order that Execute reads. Each numeric
                // default here equals the foot-based default that UpdateParameters applies.
                IArray array = new ArrayClass();

                // 0) Input LAS Dataset
                IGPParameterEdit3 param = new GPParameterClass();
                param.DataType = new GPLasDatasetLayerTypeClass();
                param.Value = new GPLasDatasetLayerClass();
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Input LAS Dataset";
                param.Name = "input_las_dataset";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(param);

                // 1) Min Height
                IGPDomain domain = new GPNumericDomainClass();
                ((IGPNumericDomain)domain).LowLimit = 0;
                ((IGPNumericDomain)domain).LowLimitInclusive = false;

                param = new GPParameterClass();
                param.DataType = new GPDoubleTypeClass();
                IGPValue defaultValue = new GPDoubleClass();
                ((IGPDouble)defaultValue).Value = 10;
                param.Value = defaultValue;
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Minimum Height";
                param.Name = "minimum_height";
                param.Domain = domain;
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(param);

                // 2) Max Height
                IGPDomain domain2 = new GPNumericDomainClass();
                ((IGPNumericDomain)domain2).LowLimit = 0;
                ((IGPNumericDomain)domain2).LowLimitInclusive = false;

                param = new GPParameterClass();
                param.DataType = new GPDoubleTypeClass();
                IGPValue defaultValue2 = new GPDoubleClass();
                ((IGPDouble)defaultValue2).Value = 50;
                param.Value = defaultValue2;
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Maximum Height";
                param.Name = "maximum_height";
                param.Domain = domain2;
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(param);

                // 3) Max Slope
                IGPDomain domain3 = new GPNumericDomainClass();
                ((IGPNumericDomain)domain3).LowLimit = 0;
                ((IGPNumericDomain)domain3).LowLimitInclusive = false;

                param = new GPParameterClass();
                param.DataType = new GPDoubleTypeClass();
                IGPValue defaultValue3 = new GPDoubleClass();
                ((IGPDouble)defaultValue3).Value= 75;
                param.Value = defaultValue3;
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Maximum Slope (Percent)";
                param.Name = "maximum_slope";
                param.Domain = domain3;
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(param);

                // 4) Minimum Area
                IGPDomain domain5 = new GPNumericDomainClass();
                ((IGPNumericDomain)domain5).LowLimit = 0;
                ((IGPNumericDomain)domain5).LowLimitInclusive = true;

                param = new GPParameterClass();
                param.DataType = new GPDoubleTypeClass();
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                param.DisplayName = "Minimum Area";
                param.Name = "minimum_area";
                param.Domain = domain5;
                IGPValue defaultValue5 = new GPDoubleClass();
                ((IGPDouble)defaultValue5).Value = 300;
                param.Value = defaultValue5;
                array.Add(param);

                // 5) Maximum Area
                param = new GPParameterClass();
                param.DataType = new GPDoubleTypeClass();
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                param.DisplayName = "Maximum Area";
                param.Name = "maximum_area";
                IGPDomain domain6 = new GPNumericDomainClass();
                ((IGPNumericDomain)domain6).LowLimit = 0;
                ((IGPNumericDomain)domain6).LowLimitInclusive = true;
                param.Domain = domain6;
                IGPValue defaultValue6 = new GPDoubleClass();
                ((IGPDouble)defaultValue6).Value = 800000;
                param.Value = defaultValue6;
                array.Add(param);

                // 6) Sample distance
                IGPDomain domain4 = new GPNumericDomainClass();
                ((IGPNumericDomain)domain4).LowLimit = 0;
                ((IGPNumericDomain)domain4).LowLimitInclusive = false;

                param = new GPParameterClass();
                param.DataType = new GPDoubleTypeClass();
                IGPValue defaultValue4 = new GPDoubleClass();
                ((IGPDouble)defaultValue4).Value = 15;
                param.Value = defaultValue4;
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                param.DisplayName = "Sample Distance";
                param.Name = "sample_distance";
                param.Domain = domain4;
                array.Add(param);

                // 7) Classify entire files intersected by the processing extent
                param = new GPParameterClass();
                // When this parameter is true, Execute sets classifyProcExtOnly to false, so whole
                // files that touch the extent are tiled.
                param.DataType = new GPBooleanTypeClass();
                param.Value = new GPBooleanClass();
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Classify entire files intersected by processing extent";
                param.Name = "classify_entire_files";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(param);

                // 8) Update (calculate) file statistics
                param = new GPParameterClass();
                param.DataType = new GPBooleanTypeClass();
                // Defaults to true, which makes Rooftop recalculate each edited file's statistics
                // and save the dataset.
                IGPValue defaultValue7 = new GPBooleanClass();
                ((IGPBoolean)defaultValue7).Value = true;
                param.Value = defaultValue7;
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Calculate statistics";
                param.Name = "calc_stats";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                array.Add(param);

                // 9) Output LAS Dataset
                IGPParameterEdit3 outputLASDatasetLayer = new GPParameterClass();
                outputLASDatasetLayer.DataType = new GPLasDatasetLayerTypeClass();
                outputLASDatasetLayer.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputLASDatasetLayer.DisplayName = "Output LAS Dataset";
                outputLASDatasetLayer.Name = "output_las_dataset";
                outputLASDatasetLayer.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                //Schema
                IGPSchema gpSchema = new GPFeatureSchemaClass();
                gpSchema.CloneDependency = true;
                outputLASDatasetLayer.Schema = gpSchema;
                outputLASDatasetLayer.AddDependency("input_las_dataset");
                array.Add(outputLASDatasetLayer);

                return array;
            }
        }

        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            return;
        }

        /// <summary>
        /// When the input dataset changes, resets unit-dependent defaults for parameters 1, 2, 4, 5
        /// and 6 that the user has not altered. Slope, at index 3, is left alone. A missing or
        /// non-projected spatial reference leaves all values as they are.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter parameter = (IGPParameter)paramvalues.get_Element(0);
            if (parameter.Altered)
            {

                IGPValue gpvalue = m_GPUtilities.UnpackGPValue(parameter);

                ILasDataset lasDataset;
                if (gpvalue is DELasDataset) { lasDataset = (ILasDataset)m_GPUtilities.OpenDataset(gpvalue); } else { ILasDatasetLayer lasLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gpvalue); lasDataset = lasLayer.Dataset; Marshal.ReleaseComObject(lasLayer); }
                ISpatialReference projSR = lasDataset.SpatialReference;
                if ((projSR != null) && (projSR is IProjectedCoordinateSystem))
                {
                    ILinearUnit myunit = ((IProjectedCoordinateSystem)projSR).CoordinateUnit;
                    IGPValue updateVal;
                    IGPParameter yparam;
                    // Metre datasets get 3, 15, 30, 75000 and 4.5.
                    if (myunit.MetersPerUnit == 1)
                    {
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 3.0;
                        yparam = (IGPParameter)paramvalues.get_Element(1);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 15.0;
                        yparam = (IGPParameter)paramvalues.get_Element(2);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 30.0;
                        yparam = (IGPParameter)paramvalues.get_Element(4);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 75000.0;
                        yparam = (IGPParameter)paramvalues.get_Element(5);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 4.5;
                        yparam = (IGPParameter)paramvalues.get_Element(6);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                    }else if (Math.Abs(myunit.MetersPerUnit - 0.3048) < 0.1) {
                        // A unit within 0.1 of 0.3048 metres, covering any foot of about that
                        // length, gets 10, 50, 300, 800000 and 15, the same values ParameterInfo
                        // sets.
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 10.0;
                        yparam = (IGPParameter)paramvalues.get_Element(1);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 50.0;
                        yparam = (IGPParameter)paramvalues.get_Element(2);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 300.0;
                        yparam = (IGPParameter)paramvalues.get_Element(4);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 800000.0;
                        yparam = (IGPParameter)paramvalues.get_Element(5);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                        updateVal = new GPDoubleClass();
                        ((IGPDouble)updateVal).Value = 15.0;
                        yparam = (IGPParameter)paramvalues.get_Element(6);
                        if (!(yparam.Altered)) { m_GPUtilities.PackGPValue(updateVal, yparam); }
                    }
                }
             }
            return;
        }

        /// <summary>
        /// Caches the parameter definitions on the first call. When updateValues is true, it
        /// applies unit defaults before InternalValidate checks values against the cached domains,
        /// and UpdateMessages adds nothing to the result.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null) { m_Parameters = ParameterInfo; }
            if (updateValues) { UpdateParameters(paramvalues, envMgr); }
            //Validate the parameters
            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            UpdateMessages(paramvalues, envMgr, validateMsgs);
            return validateMsgs;
        }

        #endregion

    }
}
