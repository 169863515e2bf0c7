/*
 * Geoprocessing tool that builds one 3D multipatch feature per input building polygon from LAS
 * points. For each polygon that meets the processing extent, it makes a TIN from the LAS points
 * inside the footprint, optionally decimates it, and turns it into triangle-strip patches. It then
 * adds vertical walls from the TIN's data-area boundary down to a base height, and flat base rings
 * at that height. The base comes from a DEM sampled at the polygon's label point or from a numeric
 * attribute field. The three private helpers append into shared vertex and part-start arrays
 * through ref counters, so they must run in the order strips, walls, base. ParameterInfo fixes the
 * parameter order that Execute and UpdateParameters read by index, and Validate runs
 * UpdateParameters before the framework's internal checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;

using ESRI.ArcGIS.Analyst3D;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.GeoDatabaseExtensions;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Implements the IGPFunction2 contract, so the framework drives it through ParameterInfo,
    /// Validate, UpdateParameters and Execute; the order of parameters built in ParameterInfo is
    /// the order Execute reads with get_Element.
    /// </summary>
    public class LASBuildingMultipatchFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter definitions cached by Validate on its first call and reused on every later
        /// call.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Created once in the constructor and shared by Execute, UpdateParameters and Validate for
        /// unpacking values, opening datasets and deleting or naming the output.
        /// </summary>
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name and passed to the function factory in FullName, so it must match the
        /// name the factory knows the tool by.
        /// </summary>
        private string m_ToolName = "LASBuildingMultipatch";
        /// <summary>
        /// Resolved against the folder of the executing assembly by MetadataFile.
        /// </summary>
        private string m_metadatafile = "LASBuildingMultipatch.xml";
        private string SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";

        public LASBuildingMultipatchFunction()
        {
           
            m_GPUtilities = new GPUtilitiesClass();
        }
        #region IGPFunction2 Members

        /// <summary>
        /// No custom dialog class is supplied for the tool.
        /// </summary>
        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "LAS Building Multipatch"; }
        }

        /// <summary>
        /// Reads the seven parameters, opens the LAS dataset and polygons in the LAS spatial
        /// reference, recreates the output as a multipatch class, and loops over polygons with a
        /// recycling cursor. Footprints outside the extent, with no base height, or with no LAS
        /// points are skipped silently. Footprints whose TIN cannot be built are counted and
        /// reported as one warning at the end. Any other exception becomes error 100 and a thrown
        /// exception.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            

            IGPParameter pInputLas_param;
            // Indices follow ParameterInfo: 0 LAS dataset, 1 polygons, 2 output, 3 height source
            // code, 4 DEM, 5 height field, 6 simplification tolerance.
            pInputLas_param = (IGPParameter)paramvalues.get_Element(0);
            IGPValue pInputLas = m_GPUtilities.UnpackGPValue(pInputLas_param);
            IGPParameter pInPolys_param;
            pInPolys_param = (IGPParameter)paramvalues.get_Element(1);
            IGPValue pInPolys = m_GPUtilities.UnpackGPValue(pInPolys_param);
            IGPParameter pOutMpFC_param;
            pOutMpFC_param = (IGPParameter)paramvalues.get_Element(2);
            IGPValue pOutMpFC = m_GPUtilities.UnpackGPValue(pOutMpFC_param);
            IGPParameter pUseGroundSource_param;
            pUseGroundSource_param = (IGPParameter)paramvalues.get_Element(3);
            IGPValue pUseGroundSource = m_GPUtilities.UnpackGPValue(pUseGroundSource_param);
            IGPParameter pElevSurf_param;
            pElevSurf_param = (IGPParameter)paramvalues.get_Element(4);
            IGPValue pElevSurf = m_GPUtilities.UnpackGPValue(pElevSurf_param);
            IGPParameter pElevField_param;
            pElevField_param = (IGPParameter)paramvalues.get_Element(5);
            IGPValue pElevField = m_GPUtilities.UnpackGPValue(pElevField_param);
            IGPParameter pSimple_param;
            pSimple_param = (IGPParameter)paramvalues.get_Element(6);
            IGPValue pSimple = m_GPUtilities.UnpackGPValue(pSimple_param);

            ILasDataset pInputLasDataset = null;
            ILasSurface pInputLasSurface = null;
            ILasFilter pLasFilter = null;
            IFeatureClass pInPolyFC = null;
            IQueryFilter pInPolyQF = null;
            IGPExtent pInGPExtent = null;
            IEnvelope pExtent = null;
            IEnvelope pUserEnv = null;
            IRelationalOperator pROp;
            ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum extentType;
            IGPValue pExtValue = null;
            IFeatureClass pOutFeatureClass = null;
            IClone pLasFilterClone;
            System.Collections.IEnumerator tempEnumerator;
            IDataElement pDataElement;
            string fcName;
            string fcPath;
            IFeatureClassName pOutFcName;
            IWorkspace pOutWS;
            IFeatureWorkspace pOutFWS;
            ISpatialReference outSpRef;
            dbUtilFunctions.dbUtil pDbUtil;
            IFeatureCursor pOutFCursor;
            IFeature pFeature;
            IFeatureBuffer pOutFBuffer;
            IPoint labelPoint;
            ILasPointFilter pFilter;
            IPointCollection pPointCollection;
            IEnumLasPoint pEnumLasPoints;
            IPoint pLasPoint;
            int nFound;
            ESRI.ArcGIS.esriSystem.IArray listReturnLasPoints = new ArrayClass();
            ITinAdvanced2 pTinAdv = null;
            ITinEdit pTinEdit = null;
            IRaster2 pElevRaster = null;
            ISurface pGroundSurface = null;
            IFeatureLayer pFeatureLayer;
            // Stays -1 in DEM mode; the polygon loop tests this index, not the height source code,
            // to choose between sampling the surface and reading the field.
            int elevationFieldIndex = -1;
            int polygonCount = 0;
            // -1 means no decimation; the loop decimates only when the tolerance is above zero, so
            // an entered 0 also leaves the TIN unsimplified.
            double simplifyTolerance = -1,tempHeight;
            int outTotalPoints = 0;
            // Each Next call on the LAS point enumerator writes at most this many points, which is
            // why the vertices buffer has exactly this length.
            int maxPoints = 5000;
            WKSPointZ[] vertices = new WKSPointZ[maxPoints];
            int nErrorCount = 0;
            Boolean sendMessage = false;

            try
            {
                // A dataset element gets a default filter. A layer's filter is cloned so its point
                // filtering carries over, and its area of interest is cleared because it is
                // replaced by each footprint in the loop.
                if (pInputLas is DELasDataset)
                {
                    pInputLasDataset = (ILasDataset)m_GPUtilities.OpenDataset(pInputLas);
                    pLasFilter = new LasFilterClass();
                }
                else
                {
                    ILasDatasetLayer pIntLasLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(pInputLas);
                    pInputLasDataset = (ILasDataset)pIntLasLayer.Dataset;
                    pLasFilter = pIntLasLayer.Filter.Clone();
                    pLasFilter.AreaOfInterest = null;
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pIntLasLayer);
                }
                // One dynamic surface serves every polygon; AsTin is called on it per footprint
                // with the filter's current area of interest.
                pInputLasSurface = pInputLasDataset.CreateDynamicSurface();
                // A feature class is read whole through an empty query filter; a layer supplies
                // its own query filter, so a definition query or selection on it limits which
                // polygons are processed.
                if (pInPolys is DEFeatureClass)
                {
                    pInPolyFC = (IFeatureClass)m_GPUtilities.OpenDataset(pInPolys);
                    pInPolyQF = new QueryFilterClass();
                }
                else
                {
                    m_GPUtilities.DecodeFeatureLayer(pInPolys, out pInPolyFC, out pInPolyQF);
                }
                // Polygon shapes come back projected into the LAS dataset's spatial reference, so
                // they can be used directly as areas of interest and compared with the extent
                // envelope.
                pInPolyQF.set_OutputSpatialReference("Shape", pInputLasDataset.SpatialReference);

                // Sets the progressor range below; counted with the same query filter the search
                // cursor uses.
                polygonCount = pInPolyFC.FeatureCount(pInPolyQF);

                IDataElement pInDataElemOut;
                string outputTableName;
                IFeatureClassName outFcName;
                IFeatureWorkspace outFeatureWs;
                ISpatialReference outSR;
                dbUtilFunctions.dbUtil util;
                IFeatureCursor outInsertCursor;
                IFeatureBuffer outFeatureBuffer;

                IFeatureClassLoad pFClassLoad; // used to speed up feature class loading
                IPoint pLabelPoint = new PointClass();
                // The same dataset object, seen as a point cloud, supplies the per-footprint point
                // enumeration used to find the lowest LAS z.
                ILasPointCloud pPointCloud = (ILasPointCloud)pInputLasDataset;
                
                // "0" is the DEM code defined in ParameterInfo's coded domain; any other text,
                // including "1" for FIELD, takes the field branch.
                if (pUseGroundSource.GetAsText() == "0")
                // if a height surface is to be used, process dem
                {
                    if (pElevSurf is DERasterDataset)
                    {
                        // A raster dataset is opened and a full raster built from it.
                        pElevRaster = (IRaster2)((IRasterDataset2)(m_GPUtilities.OpenDataset(pElevSurf))).CreateFullRaster();
                    }
                    else
                    {
                        // For a raster layer, the full raster is built from the layer's underlying
                        // dataset and the temporary layer and raster COM objects are released.
                        IRasterLayer pRasterLayer = (IRasterLayer)m_GPUtilities.DecodeLayer(pElevSurf);
                        IRaster2 pTempRaster = (IRaster2)pRasterLayer.Raster;
                        pElevRaster = (IRaster2)((IRasterDataset2)(pTempRaster.RasterDataset)).CreateFullRaster();
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pTempRaster);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pRasterLayer);
                    }
                    // Only the first band is wrapped as a surface; get_Z on it is sampled at each
                    // footprint's label point.
                    IRasterBandCollection inRasBandCol = (IRasterBandCollection)pElevRaster.RasterDataset;
                    RasterSurfaceClass pInRSurf = new RasterSurfaceClass();
                    ((IRasterSurface)pInRSurf).RasterBand = inRasBandCol.Item(0);

                    pGroundSurface = (ISurface)pInRSurf;
                }
                else
                { // if a field is to be used, get index
                    // FindField returns -1 when the name is not found.
                    String heightFieldName = pElevField.GetAsText();
                    elevationFieldIndex = pInPolyFC.FindField(heightFieldName);
                }

                // Tested on the parameter's own value, so an empty tolerance leaves
                // simplifyTolerance at -1.
                if (!pSimple_param.Value.IsEmpty()) // see what value, if any, for simplify
                { // value for tolerance
                    simplifyTolerance = ((IGPDouble)pSimple).Value;
                }

                // An existing output is deleted first so it can be recreated as a multipatch class
                // with the LAS spatial reference.
                if (m_GPUtilities.Exists(pOutMpFC))
                {
                    m_GPUtilities.Delete(pOutMpFC);
                }

                pDataElement = pOutMpFC as IDataElement;
                fcName = pDataElement.Name;
                fcPath = pDataElement.GetPath();
                // The catalog path is turned into a feature class name so its workspace and
                // optional feature dataset can be opened.
                pOutFcName = (IFeatureClassName)m_GPUtilities.CreateFeatureClassName(pDataElement.CatalogPath);
                pOutWS = (IWorkspace)((IName)((IDatasetName)pOutFcName).WorkspaceName).Open();
                pOutFWS = (IFeatureWorkspace)pOutWS;

                // Same spatial reference as the polygon query output set earlier, so TIN and
                // footprint coordinates go into the output without projecting.
                outSpRef = pInputLasDataset.SpatialReference;

                dbUtilFunctions.dbUtil dbUtil = new dbUtilFunctions.dbUtil();
                // Outside a feature dataset the class is created in the workspace with the LAS
                // spatial reference; inside one, the create call is given no spatial reference
                // argument.
                if (pOutFcName.FeatureDatasetName == null)
                {
                    dbUtil.CreateFeatureClassWS(pOutFWS, fcName, esriGeometryType.esriGeometryMultiPatch, false, true, outSpRef, -1);
                }
                else
                {
                    IFeatureDataset TempFcFDS = (IFeatureDataset)((IName)pOutFcName.FeatureDatasetName).Open();
                    dbUtil.CreateFeatureClassDS(TempFcFDS, fcName, esriGeometryType.esriGeometryMultiPatch, false, true, -1);
                }
                pOutFeatureClass = pOutFWS.OpenFeatureClass(fcName);
                // Buffered insert cursor; the single feature buffer created next is reused for
                // every output feature, with only its shape replaced each time.
                pOutFCursor = pOutFeatureClass.Insert(true);
                pOutFBuffer = pOutFeatureClass.CreateFeatureBuffer();
                    
                // The extent environment may arrive as an IGPExtent or a GPEnvelope; in both cases
                // only X and Y limits are copied into a fresh envelope.
                pExtValue = envMgr.FindEnvironment("extent").Value;
                if (pExtValue is IGPExtent)
                {
                    pInGPExtent = (IGPExtent)pExtValue;
                    pUserEnv = pInGPExtent.GetExtent(out extentType); //in the same SR as input data, if set
                    // Only an explicit extent value with non-empty text is used; other extent
                    // types leave pExtent null here.
                    if (extentType == esriGPExtentEnum.esriGPExtentValue && !((IGPValue)pInGPExtent).GetAsText().Equals(""))
                    {
                        pExtent = new EnvelopeClass();
                        pExtent.XMin = pUserEnv.XMin;
                        pExtent.XMax = pUserEnv.XMax;
                        pExtent.YMin = pUserEnv.YMin;
                        pExtent.YMax = pUserEnv.YMax;
                    }
                }
                else if (pExtValue is GPEnvelope)
                {
                    IGPUtilities2 gpUtil2 = (IGPUtilities2)m_GPUtilities;
                    //This method will compute the most restrictive extent function use across all datasets from all inputs. 
                    //User can defnie userextent as well.
                    esriGPExtentEnum envExtentType;
                    IEnvelope ex2Val = gpUtil2.GetExtent(pExtValue, out envExtentType);
                    // When the extent cannot be resolved, pExtent stays null and the LAS extent is
                    // used instead.
                    if (ex2Val != null)
                    {
                        pExtent = new EnvelopeClass();
                        pExtent.XMin = ex2Val.XMin;
                        pExtent.XMax = ex2Val.XMax;
                        pExtent.YMin = ex2Val.YMin;
                        pExtent.YMax = ex2Val.YMax;
                    }
                }


                // Without a usable extent environment, every polygon is tested against the full
                // LAS dataset extent.
                if (pExtent == null)
                {
                    pExtent = pInputLasDataset.Extent;
                }

                // Used in the loop to skip polygons completely outside the extent; polygons that
                // touch or cross it are processed.
                pROp = (IRelationalOperator)pExtent;

                IProgressor pProgressor = TrackCancel.Progressor;
                IStepProgressor pStepProgressor = (IStepProgressor)pProgressor;
                // One step per polygon, with the range set to the polygon count.
                pStepProgressor.StepValue = 1;	// by 1
                pStepProgressor.MaxRange = polygonCount; //polygon count
                pProgressor.Show();

                // Load-only mode is switched on for the insert loop and off again after it.
                pFClassLoad = null;
                if (pOutFeatureClass != null)
                {
                    if (pOutFeatureClass is IFeatureClassLoad)
                    {// improve performance using IFeatureClassLoad API "load only" mode
                        pFClassLoad = (IFeatureClassLoad)pOutFeatureClass;
                        pFClassLoad.LoadOnlyMode = true;
                    }
                }

                // Recycling cursor: the feature object and its shape are reused on each
                // NextFeature, so polyShape is only used within the current iteration.
                IFeatureCursor pInFCursor = pInPolyFC.Search(pInPolyQF, true);
                labelPoint = new PointClass();


                // get cursor for lasdataset
                while ((pFeature = pInFCursor.NextFeature()) != null)
                {

                    int inpoly_oid = pFeature.OID;
                    IGeometry polyShape = pFeature.Shape;
                    // Cancellation is still checked for skipped polygons, since the Continue call
                    // sits outside this test.
                    if (!pROp.Disjoint(polyShape))
                    {
                        // Ground height for this footprint; later lowered if it is not below the
                        // lowest LAS point.
                        double nLabel = 0.0; // height for a given polygon
                        Boolean nLabelVoid = false;
                        if (elevationFieldIndex == -1)
                        { // use elevation surface, find elevation value attached to label point
                            (polyShape as IArea).QueryLabelPoint(labelPoint);
                            // The label point lies inside the polygon, so this samples the DEM
                            // under the building rather than at a possibly outside centroid.
                            nLabel = pGroundSurface.get_Z(labelPoint.X, labelPoint.Y);
                            // A void DEM cell under the label point skips the footprint without
                            // counting an error, as an empty value does in field mode.
                            nLabelVoid = pGroundSurface.IsVoidZ(nLabel);
                        }
                        else
                        { // or use field value
                            nLabelVoid = pFeature.get_Value(elevationFieldIndex) is DBNull;
                            if (!nLabelVoid)
                                nLabel = Convert.ToDouble(pFeature.get_Value(elevationFieldIndex));
                        }

                        if (!nLabelVoid) // proceed if value was found
                        {

                            // Query Filter to limit the lasPoints in the subsequent search to bldg polygons IN-CONTAINS 
                            pLasFilter.AreaOfInterest = polyShape;

                            int nReturn;
                            int outTotalPoints_poly = 0;
                            // Sentinels that any real z replaces on the first point; for z values
                            // 102.5 and 98.1, tMin ends at 98.1 and tMax at 102.5.
                            double tMin = 9.99999999E+08; // lowest z found so far
                            double tMax = -9.99999999E+08; // highest z found so far
                            // The enumerator is drained in blocks of at most maxPoints. Each Next
                            // writes consecutive points starting at vertices[0] and reports the
                            // count in nReturn, and the loop stops when it is 0.
                            pEnumLasPoints = (IEnumLasPoint)pPointCloud.GetLasPoints(null, (ILasPointFilter)pLasFilter, 1, 1);
                            pEnumLasPoints.Next(maxPoints, out nReturn, out vertices[0], (ILongArray)null, (ILongArray)null, (IDoubleArray)null);
                            while (nReturn > 0)
                            {
                                // Running total over all blocks; it only decides whether any
                                // points exist for the footprint.
                                outTotalPoints_poly = outTotalPoints_poly + nReturn;

                                for (int i = 0; i < nReturn; i++)
                                {
                                    Double tZ = vertices[i].Z;

                                    if (tZ < tMin)
                                        tMin = tZ;
                                    if (tZ > tMax)
                                        tMax = tZ;
                                }

                                pEnumLasPoints.Next(maxPoints, out nReturn,
                                        out vertices[0], (ILongArray)null, (ILongArray)null, (IDoubleArray)null);
                            }
                            // A footprint with no LAS points produces no feature and is not
                            // counted as an error.
                            if (outTotalPoints_poly > 0) // proceed if points were found for the polygon
                            {
                                Boolean outTinOK = true;
                                try
                                {
                                    // An exception from AsTin is counted toward the final warning
                                    // and the footprint is skipped; the polygon loop carries on.
                                    pTinEdit = (ITinEdit)pInputLasSurface.AsTin(null, pLasFilter, 1.0, esriTinPointSelectionMethod.esriTinFilterNonClass, 1.0);
                                }
                                catch (Exception errMessage)
                                {
                                    nErrorCount++;
                                    outTinOK = false;
                                }
                                // now, add the TIN shape to the output multipatch feature, as a series of points       

                                if (outTinOK) // proceed with processing
                                {
                                    pTinAdv = (ITinAdvanced2)pTinEdit;
                                    // The lowest LAS z in the footprint is the value passed when
                                    // adding the footprint as a soft value-fill shape.
                                    double nLabelFinal = tMin;
                                    object nLabelValue = nLabelFinal;

                                    pTinEdit.AddShape(polyShape, esriTinSurfaceType.esriTinSoftValueFill, 0, ref nLabelValue);

                                    // try and simplify the tin, if specified by the user
                                    if (simplifyTolerance > 0)
                                    {
                                        ITin pDecimatedTin;
                                        object missingValue = System.Type.Missing;
                                        nLabelValue = null;
                                        ((ITinSurface2)pTinEdit).DecimateNodes(null, simplifyTolerance, true, ref nLabelValue, out pDecimatedTin, ref missingValue);
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pTinAdv);
                                        pTinAdv = (ITinAdvanced2)pDecimatedTin;
                                    }


                                    // Shared buffers for the three helpers. Each helper appends
                                    // vertices from ptCount and records the start of each new part
                                    // in partInx[partCount], advancing both counters through ref.
                                    WKSPointZ[] vertices1 = new WKSPointZ[1000000];
                                    int[] partInx = new int[1000000];
                                    Int32 ptCount = 0;
                                    Int32 partCount = 0;

                                    // Strips go first, so parts 0 to numUnBase-1 cover the TIN
                                    // surface and the walls.
                                    TinAsPatchUsingStrips(pTinAdv, vertices1, partInx, ref ptCount, ref partCount);


                                    // do this here so we know the tin extent
                                    IPolygon tinDataAreaPoly = GetTinDataArea(pTinAdv, true);
                                    // check for multiple tin polygons here
                                    if ((((IGeometryCollection)tinDataAreaPoly).GeometryCount) > 1)
                                        (tinDataAreaPoly as ITopologicalOperator).Simplify();

                                    // Keeps the base below the lowest LAS point. With ground 100
                                    // and lowest z 98.1 the base becomes 97.1; with ground 95 it
                                    // stays 95.
                                    if (nLabelFinal <= nLabel)
                                    {
                                        nLabel = nLabelFinal - 1.0;
                                    }
                                    // make top to bottom surface
                                    TinToVerticalWall(tinDataAreaPoly, nLabel, vertices1, partInx, ref ptCount, ref partCount);
                                    // add base as precaution
                                    int numUnBase = partCount;
                                    ESRI.ArcGIS.esriSystem.ILongArray baseTypes = new LongArrayClass();
                                    // Appends one part per ring and one matching ring type to
                                    // baseTypes, in the same order.
                                    TinDomainAsBase(tinDataAreaPoly, nLabel, vertices1, partInx, ref ptCount, ref partCount, baseTypes);

                                    IGeneralMultiPatchCreator pMPCreate = new GeneralMultiPatchCreatorClass();
                                    // Sized from the counters the helpers produced; no M values,
                                    // IDs, textures or normals.
                                    pMPCreate.Init(ptCount, partCount, false, false, false, 0, null);


                                    // Add the points

                                    for (int i = 0; i < ptCount; i++)
                                    {
                                        pMPCreate.SetWKSPointZ(i, ref vertices1[i]);
                                    }

                                    // Set the patch info
                                    for (int i = 0; i < partCount; i++)
                                    {

                                        // Each patch starts at its recorded vertex index and runs
                                        // to the start of the next patch, or to ptCount for the
                                        // last one.
                                        pMPCreate.SetPatchPointIndex(i, partInx[i]);
                                        if (i < numUnBase) // surface strips and walls
                                            pMPCreate.SetPatchType(i, esriPatchType.esriPatchTypeTriangleStrip);
                                        else
                                        { // set base types
                                            // Base parts map onto baseTypes by offset: with 10
                                            // strips, 1 wall part and 2 base rings, numUnBase is
                                            // 11 and parts 11 and 12 read baseTypes elements 0 and
                                            // 1.
                                            esriPatchType patType = (esriPatchType)baseTypes.get_Element(i - numUnBase);
                                            pMPCreate.SetPatchType(i, patType);
                                        }
                                    }

                                    IGeometry pOutMP = pMPCreate.CreateMultiPatch();
                                    // Only the shape is set on the reused buffer, so other
                                    // attribute fields keep the buffer's default values.
                                    pOutFBuffer.Shape = pOutMP;
                                    pOutFCursor.InsertFeature(pOutFBuffer);
                                    // The TIN and multipatch are released per footprint so COM
                                    // objects do not build up across the loop.
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pTinAdv);
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pOutMP);
                                }
                            }
                        }
                    }

                    // Cancellation ends the loop early; the cleanup and warning below still run
                    // for the features already inserted.
                    if (!TrackCancel.Continue())
                        break;
                }
                // turn off the API
                if (pFClassLoad != null)
                {
                    // Load-only mode is switched back off before the cursor and class are
                    // released.
                    pFClassLoad.LoadOnlyMode = false;
                }
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pInFCursor);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pOutFBuffer);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pOutFCursor);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pOutFeatureClass);
                // Cleared after release so the finally block does not release it a second time.
                pOutFeatureClass = null;
                // Counts only footprints whose TIN could not be built; void heights and empty
                // footprints are not included.
                if (nErrorCount > 0)
                {
                    Messages.AddWarning("Unable to create output for " + nErrorCount.ToString() + " feature(s).");
                }

                return;
            }
            catch (Exception e)
            {
                if (!sendMessage)
                {
                    // The caught message is reported as error code 100 before a new exception is
                    // thrown.
                    Messages.AddError(100, e.Message);
                }
                throw new Exception();
            }
            finally
            {
                // Runs on success, cancellation and failure, releasing the LAS dataset and, if
                // still held, the output class.
                if (pInputLasDataset != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pInputLasDataset);
                if (pOutFeatureClass != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pOutFeatureClass);
            }
        }

        // Method for converting TIN to series of Triangle Strips
        private void TinAsPatchUsingStrips(ITinAdvanced2 tin, WKSPointZ[] vertices, int[] partInx, ref Int32 ptCount, ref Int32 partCount)
        {
            // Strips are taken from the TIN in enumerator order; NextTriangleStrip returns null
            // once none remain.
            IEnumTinTriangle aCursor;
            aCursor = tin.MakeTriangleEnumerator(null, 4, null);
            ITinNodeArray pNodeArr = aCursor.NextTriangleStrip(1024);

            while (pNodeArr != null)
            {
                // Each strip becomes one part: with strips of 5 and 4 nodes from an empty buffer,
                // partInx holds 0 and 5, ptCount ends at 9 and partCount at 2.
                partInx[partCount] = ptCount;
                for (int i = 0; i < pNodeArr.Count; i++)
                {
                    WKSPointZ vertZ;
                    // Node coordinates, including z, are copied in strip order, which keeps the
                    // triangle-strip ordering the patch type relies on.
                    pNodeArr.get_Element(i).QueryAsWKSPointZ(out vertZ);
                    vertices[ptCount] = vertZ;
                    ptCount += 1;
                }
                partCount += 1;
                pNodeArr = aCursor.NextTriangleStrip(1024);
            }
        }

        /// <summary>
        /// Returns polygon geometry for the data area of the specified Tin surface.
        /// </summary>
        /// <param name="tin">A Tin surface. (in)</param>
        /// <returns>An IPolygon interface on a new polygon object.</returns>
        private IPolygon GetTinDataArea(ITinAdvanced tin, bool IncludeZ)
        {
            //
            // Create a filter that will limit the polygon extraction to data area triangles.
            //
            ITinValueFilter valueFilter = new TinValueFilterClass();
            valueFilter.DataElementsOnly = true;
            valueFilter.ActiveBound = esriTinBoundType.esriTinHardClip;
            valueFilter.UniqueValue = 0;

            //
            // Seed triangle enumeration with all the data area triangles.
            //
            IEnumTinTriangle enumSeeds;
            // Each seed triangle starts one connected data region, so a TIN split into separate
            // regions yields one extracted polygon per seed.
            enumSeeds = tin.GetTriangleSeeds((ITinDynamicFilter)valueFilter, false);
            ITinTriangle tinSeed = new TinTriangleClass();
            // QueryNext fills the existing triangle object; it reads as empty once the seeds are
            // exhausted, which ends the loop below.
            enumSeeds.QueryNext(tinSeed);

            //
            // Build the Shape one polygon at a time, adding the polygons in the
            // poly enumerator to the output multipolygon.
            //
           IGeometryCollection geomCollection = new PolygonClass();
            ((IZAware)geomCollection).ZAware = IncludeZ;
            IGeometry tinPolygon = geomCollection as IGeometry;
            // The result carries the TIN's spatial reference, matching the output class created
            // from the LAS dataset's spatial reference.
            tinPolygon.SpatialReference = ((IGeoDataset)tin).SpatialReference;
            while (!tinSeed.IsEmpty)
            {
                // Each region's boundary is extracted with the same value filter and converted to
                // a polygon whose rings are appended to the single result, so several regions give
                // a multi-part polygon.
                IPolygon polygon = (IPolygon)tin.ExtractPolygon((ITinElement)tinSeed, (ITinFilter)valueFilter, false).AsPolygon(null, IncludeZ);
                geomCollection.AddGeometryCollection((IGeometryCollection)polygon);
                enumSeeds.QueryNext(tinSeed);
            }
            return (IPolygon)geomCollection;
        }

        /// <summary>
        /// Turns each ring of the data-area polygon into one triangle-strip part. Each ring vertex
        /// emits a pair: the top point at the ring's own z, then the same X and Y at baseHeight. A
        /// closed ring of 5 points, first equal to last, gives 10 vertices, and the repeated end
        /// point closes the wall.
        /// </summary>
        private void TinToVerticalWall(IPolygon tinDataAreaPoly, double baseHeight, WKSPointZ[] vertices, int[] partInx, ref Int32 ptCount, ref Int32 partCount)
        {
            // Use tin data area poly to put vertical walls around the tin and down to the base
            IGeometryCollection geomCollection = (IGeometryCollection)tinDataAreaPoly;

            // Create the vertical walls for the output multipatch
            IPoint aPoint = new PointClass();
            for (int i = 0; i < geomCollection.GeometryCount; i++)
            {
                IPointCollection pointCollection = (IPointCollection)geomCollection.get_Geometry(i);
                partInx[partCount] = ptCount;
                // Create patch of vertical walls
                for (int j = 0; j < pointCollection.PointCount; j++)
                {
                    // The same point object is reused for every query to avoid creating one per
                    // vertex.
                    pointCollection.QueryPoint(j, aPoint);
                    WKSPointZ ptemp;
                    ptemp.X = aPoint.X;
                    ptemp.Y = aPoint.Y;
                    ptemp.Z = aPoint.Z;
                    vertices[ptCount] = ptemp;
                    ptCount += 1;
                    // WKSPointZ is a struct, so the first copy is already stored; changing only Z
                    // produces the matching bottom vertex.
                    ptemp.Z = baseHeight;
                    vertices[ptCount] = ptemp;
                    ptCount += 1;
                }
                partCount += 1;
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(aPoint);
        }

        /// <summary>
        /// Mutates the caller's polygon by setting every z to baseHeight, then adds each ring as
        /// one flat part, walking its points from last to first. For each ring, an outer or inner
        /// ring type is appended to ringType in part order, which Execute reads by offset from
        /// numUnBase.
        /// </summary>
        private void TinDomainAsBase(IPolygon tinDataAreaPoly, double baseHeight, WKSPointZ[] vertices, int[] partInx, ref Int32 ptCount, ref Int32 partCount,ILongArray ringType)
        {
            ((IZ)tinDataAreaPoly).SetConstantZ(baseHeight);
            IGeometryCollection geomCollection = (IGeometryCollection)tinDataAreaPoly;
            IPoint aPoint = new PointClass();
            for (int i = 0; i < geomCollection.GeometryCount; i++)
            {
                IPointCollection pointCollection = (IPointCollection)geomCollection.get_Geometry(i);
                // IsExterior decides the patch type, which is why Execute simplifies multi-part
                // data areas before this call.
                if (((IRing)pointCollection).IsExterior)
                    ringType.Add((int)esriPatchType.esriPatchTypeOuterRing);
                else
                    ringType.Add((int)esriPatchType.esriPatchTypeInnerRing);
                partInx[partCount] = ptCount;
                // Create patch of base
                for (int j = pointCollection.PointCount - 1; j >= 0; j--)
                {
                    pointCollection.QueryPoint(j, aPoint);
                    WKSPointZ ptemp;
                    ptemp.X = aPoint.X;
                    ptemp.Y = aPoint.Y;
                    ptemp.Z = baseHeight;
                    vertices[ptCount] = ptemp;
                    ptCount += 1;
                }
                partCount += 1;
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(aPoint);
        }


        /// <summary>
        /// Resolved through the tool's function factory using m_ToolName.
        /// </summary>
        public IName FullName
        {
            get
            {
                IGPFunctionFactory pFunctionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)pFunctionFactory.GetFunctionName(m_ToolName);
            }
        }

        /// <summary>
        /// No custom renderer is supplied for any parameter.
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
            get { return null; }
        }

        /// <summary>
        /// Tries product levels in a fixed order: Advanced, Standard, Basic, Engine, EngineGeoDB,
        /// ArcServer. The first level with 3D Analyst available is initialized and the extension
        /// checked out, so the method changes licensing state as well as reporting. It returns
        /// false when no level has the extension.
        /// </summary>
        public bool IsLicensed()
        {
            Boolean retVal = false;

            IAoInitialize initialize = new AoInitializeClass();
            if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == esriLicenseStatus.esriLicenseAvailable)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == esriLicenseStatus.esriLicenseAvailable)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == esriLicenseStatus.esriLicenseAvailable)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == esriLicenseStatus.esriLicenseAvailable)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == esriLicenseStatus.esriLicenseAvailable)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (initialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == esriLicenseStatus.esriLicenseAvailable)
            {
                initialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                initialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            return retVal;
        }

        public string MetadataFile
        {
            // The metadata file is expected in the same folder as the executing assembly.
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile); }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// Builds a new array on every access; the add order here is the index order used by
        /// Execute and UpdateParameters, so reordering parameters requires changing both.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                //Define new array to store parameters
                IArray parameterArray = new ArrayClass();

                //Define input LAS dataset parameter
                IGPParameterEdit3 inlaspar = new GPParameterClass();
                // The LAS layer type lets a dataset or a layer be passed; Execute handles both
                // through the DELasDataset test.
                inlaspar.DataType = new GPLasDatasetLayerType() ;
                inlaspar.Value = new GPLasDatasetLayer();
                inlaspar.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inlaspar.DisplayName = "Input LAS Dataset";
                inlaspar.Name = "input_las_dataset";
                inlaspar.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(inlaspar);


                //Define input polygons parameter
                IGPParameterEdit3 inpolypar = new GPParameterClass();
                inpolypar.DataType = new GPFeatureLayerType();
                inpolypar.Value = new GPFeatureLayer();
                inpolypar.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inpolypar.DisplayName = "Input Polygons";
                inpolypar.Name = "input_polygons";
                inpolypar.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                //Restrict the input to polygon feature classes
                IGPFeatureClassDomain inpolypardom = new GPFeatureClassDomainClass();
                inpolypardom.AddFeatureType(esriFeatureType.esriFTSimple);
                inpolypardom.AddType(esriGeometryType.esriGeometryPolygon);
                inpolypar.Domain = inpolypardom as IGPDomain;
                parameterArray.Add(inpolypar);


                //Define output feature class parameter
                IGPParameterEdit3 outpolypar = new GPParameterClass();
                // Direction is output, so UpdateParameters can fill a default path when the user
                // has not set one.
                outpolypar.DataType = new DEFeatureClassType();
                outpolypar.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outpolypar.DisplayName = "Output Multipatch Feature Class";
                outpolypar.Name = "output_multipatches";
                outpolypar.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(outpolypar);


                // Ground Height source - either a layer or a field
                // Allow a layer to be passed, since certain dataset types cannot be passed explicitly that way
                IGPCodedValueDomain heightSourceDomain = new GPCodedValueDomainClass();
                // Execute and UpdateParameters compare the text of this value with "0" to choose
                // DEM mode.
                heightSourceDomain.AddStringCode("0", "DEM");
                heightSourceDomain.AddStringCode("1", "FIELD");

                inpolypar = new GPParameterClass();
                inpolypar.DataType = new GPVariantType();
                inpolypar.Domain = heightSourceDomain as IGPDomain;
                // Defaults to the first code, so DEM is the initial height source.
                inpolypar.Value = heightSourceDomain.get_Value(0);
                inpolypar.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inpolypar.DisplayName = "Ground Height Source";
                inpolypar.Name = "ground_height_source";
                inpolypar.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(inpolypar);
       


                // Define input height surface parameter                
                inpolypar = new GPParameterClass();
                inpolypar.DataType = new GPRasterLayerType();
                inpolypar.Value = new GPRasterLayer();
                inpolypar.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inpolypar.DisplayName = "Ground Height Source DEM";
                inpolypar.Name = "height_source_dem";
                // Optional because only one of the DEM and field parameters applies;
                // UpdateParameters enables whichever matches the height source.
                inpolypar.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameterArray.Add(inpolypar);

                // Ground Height Source Field - show only if height source is FIELD
                // Restrict the input to integer, double, single, smallinteger types
                inpolypar = new GPParameterClass();
                inpolypar.DataType = new ESRI.ArcGIS.Geodatabase.FieldTypeClass();
                inpolypar.Value = (IGPValue)new ESRI.ArcGIS.Geodatabase.FieldClass();
                inpolypar.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inpolypar.DisplayName = "Ground Height Source Field";
                inpolypar.Name = "height_source_field";
                inpolypar.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                IGPFieldDomain inpolyparfielddom = new GPFieldDomainClass();
                inpolyparfielddom.AddType(esriFieldType.esriFieldTypeInteger);
                inpolyparfielddom.AddType(esriFieldType.esriFieldTypeSmallInteger);
                inpolyparfielddom.AddType(esriFieldType.esriFieldTypeDouble);
                inpolyparfielddom.AddType(esriFieldType.esriFieldTypeSingle);
                inpolypar.Domain = inpolyparfielddom as IGPDomain;
                //Key in the dependencies
                inpolypar.AddDependency("input_polygons");
                parameterArray.Add(inpolypar);



                // Define simplicity parameter
                IGPParameterEdit3 simplepar = new GPParameterClass();
                simplepar.DataType = new GPDoubleType();
                simplepar.Value = new GPDouble();
                simplepar.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                simplepar.DisplayName = "Simplification Tolerance";
                simplepar.Name = "simplification_tolerance";
                simplepar.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                //Restrict to non-negative values
                IGPDomain simplepardom = new GPNumericDomainClass();
                ((IGPNumericDomain)simplepardom).LowLimit = 0;
                ((IGPNumericDomain)simplepardom).LowLimitInclusive = true;
                simplepar.Domain = simplepardom;
                parameterArray.Add(simplepar);

                return parameterArray;
            }
        }

        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            // No messages are added beyond those from InternalValidate.
            return;
        }

        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
           
            //Get the input_polygons
            IGPParameter inputPolygonsParameter = (IGPParameter)paramvalues.get_Element(1);
            IGPValue inputPolygonsValue = m_GPUtilities.UnpackGPValue(inputPolygonsParameter);
            IGPParameter outputPolygonsParameter = (IGPParameter)paramvalues.get_Element(2);
            IGPValue outputPolygonsValue = m_GPUtilities.UnpackGPValue(outputPolygonsParameter);

            // Fills a default output only while the user has neither edited nor set it.
            if (outputPolygonsParameter.Altered == false && outputPolygonsValue.IsEmpty())
            {
                    IDataElement scratchwsDataElement = (IDataElement) pEnvMgr.FindEnvironment("scratchWorkspace").Value;
                    string sOutputExt;
                    // A blank scratch workspace or a folder gives a shapefile extension; a scratch
                    // workspace of another type gets no extension.
                    if (scratchwsDataElement.GetPath() == "")
                    {
                        sOutputExt = "shp";
                    }
                    else
                    {
                        if (scratchwsDataElement.Type == "DEFolder")
                            sOutputExt = "shp";
                        else
                            sOutputExt = "";
                    }

                    IGPValue outVar = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr,Name, outputPolygonsParameter, inputPolygonsValue, sOutputExt, 27);
                    m_GPUtilities.PackGPValue(outVar, outputPolygonsParameter);
            }

            //
            // Additional logic to manage different height source handling
            //
            IGPParameter heightSourceParameter = (IGPParameter)paramvalues.get_Element(3);
            // 1 when the height source text is "0" (DEM), otherwise 0.
            int demFlag = (m_GPUtilities.UnpackGPValue(heightSourceParameter)).GetAsText().Equals("0") ? 1 : 0;
            IGPParameterEdit3 inRasLayerparam = (IGPParameterEdit3)paramvalues.get_Element(4);
            IGPParameterEdit3 inZfieldparam = (IGPParameterEdit3)paramvalues.get_Element(5);

            // Enabling one of the two height parameters and disabling the other shows which one
            // applies to the current height source.
            if (demFlag == 1)
            {
                // enabling / disabling shows which parameter applies
                inRasLayerparam.Enabled = true;
                inZfieldparam.Enabled = false;
            }
            else
            {
                inRasLayerparam.Enabled = false;
                inZfieldparam.Enabled = true;
            }

            return;
        }

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Parameter definitions are built once and reused for every later validation.
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;
            // Parameters are updated before internal validation so the validation sees the default
            // output and enabled states.
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            IGPMessages messages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, messages);

            return messages;
        }

        #endregion
    }
}
