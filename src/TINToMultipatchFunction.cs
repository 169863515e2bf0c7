/*
 * Reads a TIN surface, optionally thins its nodes, and writes the whole surface as one multipatch
 * feature into a newly created feature class, exposed as a geoprocessing tool. Execute unpacks
 * four parameters by position, converts the TIN into triangle-strip parts held in a flat WKSPointZ
 * vertex array with a parallel array of part start indices, and, when a base height is given,
 * appends vertical wall strips and base rings built from the TIN's data area. The helper methods
 * share those arrays and advance the ptCount and partCount counters by ref, so they must run in
 * order: strips, then walls, then base. A GeneralMultiPatchCreator then takes every vertex and
 * part, with part types chosen by index range. ParameterInfo, UpdateParameters and Validate define
 * the parameters and fill in a default output, and IsLicensed checks out the 3D Analyst extension
 * under the first product level that offers it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

using ESRI.ArcGIS.Analyst3D;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// The geoprocessing framework reads parameter definitions from ParameterInfo, calls Validate
    /// while values are edited and calls Execute to run the tool, passing parameter values in the
    /// order ParameterInfo builds them.
    /// </summary>
    public class TINToMultipatchFunction : IGPFunction2
    {
        #region Internal Members

        /// <summary>
        /// Parameter definitions are cached on the first Validate call and reused for every later
        /// internal validation.
        /// </summary>
        private IArray m_Parameters = null;
        private IGPUtilities m_GPUtilities = null;
        /// <summary>
        /// Returned by Name, used by FullName to look the tool up in the function factory, and used
        /// as the base of the metadata file name.
        /// </summary>
        private string m_ToolName = "TINToMultipatch";
        private string m_metadatafile = "TINToMultipatch" + ".xml";

        #endregion

        #region Constructor

        public TINToMultipatchFunction()
        {
            // Instantiate the GPUtilities accessor class.
            m_GPUtilities = new GPUtilitiesClass();
        }
        #endregion

        #region IGPFunction implementation

        /// <summary>
        /// Returns null, so no custom dialog class is supplied.
        /// </summary>
        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "TIN To Multipatch"; }
        }

        /// <summary>
        /// Parameter indices 0 to 3 must match the order in ParameterInfo. Output is written
        /// through the arrays filled by the helper methods, and a cancel between phases returns
        /// before any feature is inserted.
        /// </summary>
        public void Execute(IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
            // Get params
            IGPParameter param0 = (IGPParameter)paramvalues.get_Element(0); // Input TIN
            // The input may be a TIN dataset element or a TIN layer; the branch at the top of the
            // try block handles both.
            IGPValue in_dataset = m_GPUtilities.UnpackGPValue(param0);

            IGPParameter param1 = (IGPParameter)paramvalues.get_Element(1); // Output Multipatch Feature 
            IGPValue out_featureclass = m_GPUtilities.UnpackGPValue(param1);

            IGPParameter param2 = (IGPParameter)paramvalues.get_Element(2); // Base Height
            IGPValue base_height = m_GPUtilities.UnpackGPValue(param2);

            IGPParameter param3 = (IGPParameter)paramvalues.get_Element(3); // Simplification Tolerance
            IGPValue tolerance = m_GPUtilities.UnpackGPValue(param3);

            //execute function logic
            // Calculate the extruded heights as double values
            double dHeight = 0.0;
            // -1 acts as "no tolerance". Decimation runs only for values above 0, so an empty
            // tolerance and a tolerance of exactly 0 (allowed by the parameter domain) both leave
            // the TIN unchanged.
            double dTolerance = -1.0;

            ITinAdvanced2 tin = null;
            ISpatialReference spatRef = null;
            IProgressor pProgressor = null;

            // Controls whether walls and a base are added and sets the progressor range.
            bool hasBaseHeight = false;
            bool hasError = false;
            try
            {   // Get the geodataset for the input TIN
                // A dataset element is opened directly. Any other value is decoded as a layer, and
                // its TIN is taken from the layer's Dataset.
                if (in_dataset is DETin)
                {
                    tin = (ITinAdvanced2)m_GPUtilities.OpenDataset(in_dataset);
                }
                else
                {
                    tin = (ITinAdvanced2)((ITinLayer)m_GPUtilities.DecodeLayer(in_dataset)).Dataset;
                }

                // If there was a base height, determine its value
                if (!base_height.IsEmpty())
                {
                    // A base height of 0 still counts as a value. For example, 0 builds walls from
                    // the surface down to Z = 0 plus a base at Z = 0.
                    dHeight = ((IGPDouble)base_height).Value;
                    hasBaseHeight = true;
                }

                // If the tolerance has a value, determine its value and decimate
                if (!param3.Value.IsEmpty())
                {
                    // The value is read as a double; the parameter domain keeps it at 0 or above.
                    dTolerance = ((IGPDouble)tolerance).Value;
                }
                IDataElement outputDataset = out_featureclass as IDataElement;
                string fcname = outputDataset.Name;
                string fcfolder = outputDataset.GetPath();
                IGPUtilities3 gp3 = new GPUtilitiesClass();
                // Builds a feature class name from the output's catalog path. Its workspace is
                // opened here, and the class is created there or in the feature dataset named in
                // the path.
                IFeatureClassName outFeatureClassName = (IFeatureClassName)gp3.CreateFeatureClassName(outputDataset.CatalogPath);
                IFeatureWorkspace outputWorkspace = ((IName)((IDatasetName)outFeatureClassName).WorkspaceName).Open() as IFeatureWorkspace;

                // Use the spatial reference of the TIN surface for the new feature class
                ISpatialReference tinSpatRef = ((IGeoDataset)tin).SpatialReference;

                dbUtilFunctions.dbUtil dbUtil = new dbUtilFunctions.dbUtil();
                // With no feature dataset in the output path, the class is created directly in the
                // workspace; otherwise it is created inside the opened feature dataset. In both
                // cases it is then opened by name from the workspace.
                if (outFeatureClassName.FeatureDatasetName == null)
                    dbUtil.CreateFeatureClassWS(outputWorkspace, fcname, esriGeometryType.esriGeometryMultiPatch, false, true, tinSpatRef, -1);
                else
                {
                    var pFds = (outFeatureClassName.FeatureDatasetName as IName).Open() as IFeatureDataset;
                    dbUtil.CreateFeatureClassDS(pFds, fcname, esriGeometryType.esriGeometryMultiPatch, false, true, -1);

                }

                IFeatureClass featClass = outputWorkspace.OpenFeatureClass(fcname);

                // A buffered insert cursor; only one feature is inserted through it.
                IFeatureCursor featCursor = (IFeatureCursor)featClass.Insert(true);
                IFeatureBuffer featBuf = featClass.CreateFeatureBuffer();

                IFeatureClassLoad fcLoad = null;
                // Load-only mode is turned on only when the class supports it, and turned back off
                // after the insert.
                if (featClass is IFeatureClassLoad)
                {
                    fcLoad = (IFeatureClassLoad)featClass;
                    fcLoad.LoadOnlyMode = true;
                }

                // Set up output feature class object
                pProgressor = TrackCancel.Progressor;
                // The range is 3 when walls and a base follow, otherwise 1.
                IStepProgressor pStepPro = (IStepProgressor)pProgressor;
                pStepPro.StepValue = 1;

                // Optionally step through with polygon on second time through.
                if (hasBaseHeight)
                    pStepPro.MaxRange = 3;
                else
                    pStepPro.MaxRange = 1;

                pProgressor.Show();


                // Optionally decimate the TIN
                if (dTolerance > 0)
                {
                    ITinSurface2 tinSurface = (ITinSurface2)tin;
                    double surfT = dTolerance;
                    bool TinUp = true;
                    ITin returnDecimatedTin;
                    object envel = null;
                    object msgBg = Type.Missing;
                    tinSurface.DecimateNodes((ESRI.ArcGIS.Geometry.IEnvelope)null, surfT, TinUp, ref envel, out returnDecimatedTin, ref msgBg);
                    Marshal.ReleaseComObject(tin);
                    tin = (ITinAdvanced2)returnDecimatedTin;
                }

                //tin is potentially updated.  Convert the TIN to an enumeration of triangle strips
                // A strip of n triangles has n + 2 nodes, so the strips take at most three
                // vertices and one part per triangle.
                WKSPointZ[] vertices = new WKSPointZ[3 * tin.TriangleCount];
                int[] partIndex = new int[tin.TriangleCount];
                // ptCount, not the array length, marks where the used vertices end. For example,
                // 10 triangles in a single strip use 12 of the 30 slots.
                int ptCount = 0;
                int partCount = 0;
                // Fills the arrays from index 0 and leaves the counters at the end of the last
                // strip.
                TinAsPatchUsingStrips2(tin, vertices, partIndex, ref ptCount, ref partCount);
                // Cancelling here leaves the already created feature class empty; the finally
                // block still releases the TIN.
                if (!TrackCancel.Continue())
                    return;

                // Parts with an index below this value get the triangle-strip type in the part
                // loop. It is moved past the wall parts later, so walls are typed as strips as
                // well.
                int numTSPatches = partCount; //how many triangle strip patches we've seen so far.

                //build the TIN data area to create the walls and the base.
                ILongArray wallTypes = null;
                if (hasBaseHeight)
                {
                    // Z is included so the ring points carry surface heights, which become the
                    // wall tops.
                    IGeometry dataAreaPoly = GetTinDataArea(tin, true);
                    if (((IGeometryCollection)dataAreaPoly).GeometryCount > 1)
                    {
                        ((ITopologicalOperator)dataAreaPoly).Simplify();
                    }
                    // Each ring point gives two wall vertices and one base vertex, and each ring
                    // one wall part and one base part.
                    Array.Resize(ref vertices, ptCount + 3 * ((IPointCollection)dataAreaPoly).PointCount);
                    Array.Resize(ref partIndex, partCount + 2 * ((IGeometryCollection)dataAreaPoly).GeometryCount);

                    // Must run before TinDomainAsBase2, which sets every Z of the same polygon to
                    // the base height.
                    TinToVerticalWall2(((IPolygon)dataAreaPoly), dHeight, vertices, partIndex, ref ptCount, ref partCount);
                    if (!TrackCancel.Continue())
                        return;

                    // Everything up to here (strips and walls) is a triangle strip; only the base
                    // rings after this index take their type from wallTypes.
                    numTSPatches = partCount;
                    wallTypes = new LongArrayClass();
                    // Adds one entry to wallTypes per ring, in the same order as the base parts it
                    // appends.
                    TinDomainAsBase2((IPolygon)dataAreaPoly, dHeight, vertices, partIndex, ref ptCount, ref partCount, wallTypes);
                    if (!TrackCancel.Continue())
                        return;
                }
                // Create the Multipatch
                IGeneralMultiPatchCreator pPatchCreator = new GeneralMultiPatchCreatorClass();
                // Sized from the counters, not the arrays, with no textures or materials.
                pPatchCreator.Init(ptCount,
                    partCount,
                    false,//bTextureExists,
                    false,//m_bHasMaterials,
                    false,//m_bSaveMaterialIndex,
                    0,//m_nMaterialType,
                    null);


                // Copies only the used vertices; the arrays may have spare slots at the end.
                for (int i = 0; i < ptCount; i++)
                {
                    WKSPointZ vertex = vertices[i];
                    pPatchCreator.SetWKSPointZ(i, ref vertex);
                }

                // Part h starts at partIndex[h] and runs to the next part's start, or to ptCount
                // for the last part. For example, with 4 strips and 1 ring, the wall is part 4,
                // numTSPatches becomes 5, and base part 5 reads wallTypes[0]. Without a base
                // height, wallTypes stays null, but every h is below numTSPatches, so the else
                // branch is never reached.
                for (int h = 0; h < partCount; h++)
                {
                    pPatchCreator.SetPatchPointIndex(h, partIndex[h]);
                    if(h < numTSPatches)
                    { 
                        pPatchCreator.SetPatchType(h, esriPatchType.esriPatchTypeTriangleStrip);
                    }
                    else
                    { 
                        esriPatchType pthtype = (esriPatchType)wallTypes.get_Element(h - numTSPatches);

                        pPatchCreator.SetPatchType(h, pthtype);
                    }
                    
                }

                // The whole surface, walls and base form a single geometry stored in one feature.
                IGeometry pGeom = pPatchCreator.CreateMultiPatch();

                featBuf.Shape = pGeom;
                featCursor.InsertFeature(featBuf);

                if (fcLoad != null)
                    fcLoad.LoadOnlyMode = false;

                // COM objects are released explicitly rather than left to garbage collection.
                Marshal.ReleaseComObject(featBuf);
                Marshal.ReleaseComObject(featCursor);
                Marshal.ReleaseComObject(featClass);
                Marshal.ReleaseComObject(outputWorkspace);

                return;
            
            }
            catch (Exception ex)
            {
                // The error text goes to the tool messages, then a new exception is thrown to the
                // caller.
                if(!hasError)
                    Messages.AddError(100, ex.Message);
                throw new Exception();
            }
            finally
            {
                // Release tin
                if (tin != null)
                    Marshal.ReleaseComObject(tin);

                if (spatRef != null)
                    Marshal.ReleaseComObject(spatRef);

                if (pProgressor != null)
                    Marshal.ReleaseComObject(pProgressor);

            }
        }


        /// <summary>
        /// Same traversal as TinAsPatchUsingStrips2, but each strip becomes a TriangleStrip
        /// geometry added as a part of an existing multipatch; the loop ends when the enumerator
        /// returns null.
        /// </summary>
        private void TinAsPatchUsingStrips(ITinAdvanced2 tin, IMultiPatch patch)
        {
            IEnumTinTriangle enTri = tin.MakeTriangleEnumerator(null, 4, null); // triangle strips
            ITinNodeArray nodes = enTri.NextTriangleStrip(1024);
            IPoint aPoint = new PointClass();
            IClone aClone = aPoint as IClone;
            IGeometryCollection gc = patch as IGeometryCollection;
            while (nodes != null)
            {
                IPointCollection pc = new TriangleStripClass();
                for (int c = 0; c < nodes.Count; c++)
                {
                    // aPoint is refilled on each pass, so a clone is added to keep every vertex a
                    // separate point object.
                    nodes.get_Element(c).QueryAsPoint(aPoint);
                    pc.AddPoint(aClone.Clone() as IPoint, Type.Missing, Type.Missing);
                }
                gc.AddGeometry(pc as IGeometry, Type.Missing, Type.Missing);
                nodes = enTri.NextTriangleStrip(1024);
            }
        }

        /// <summary>
        /// Writes each strip at the current counters and records its start in partInx. The caller
        /// must size the arrays; Execute allows three vertices and one part per triangle. For
        /// example, a first strip of 5 nodes sets partInx[0] = 0 and leaves ptCount = 5 and
        /// partCount = 1.
        /// </summary>
        private void TinAsPatchUsingStrips2(ITinAdvanced2 tin, WKSPointZ[] vertices, int[] partInx, ref int ptCount, ref int partCount)
        {
            IEnumTinTriangle enTri = tin.MakeTriangleEnumerator(null, 4, null); // triangle strips
            ITinNodeArray nodes = enTri.NextTriangleStrip(1024);
            while (nodes != null)
            {
                partInx[partCount] = ptCount;
                for (int c = 0; c < nodes.Count; c++)
                {
                    WKSPointZ ptT;
                    nodes.get_Element(c).QueryAsWKSPointZ(out ptT);

                    vertices[ptCount] = ptT;
                    ptCount++;
                }
                partCount++;
                nodes = enTri.NextTriangleStrip(1024);
            }
        }

        /// <summary>
        /// Builds one polygon covering the TIN's data area. Each seed triangle from the filtered
        /// enumerator is expanded by ExtractPolygon, using the same filter, into a polygon whose
        /// rings are appended to one collection. With no seeds, an empty polygon is returned.
        /// </summary>
        private IPolygon GetTinDataArea(ITinAdvanced tin, bool IncludeZ)
        {
            ITinValueFilter filter = new TinValueFilterClass();
            filter.DataElementsOnly = true;
            filter.ActiveBound = esriTinBoundType.esriTinEraseArea;
            filter.UniqueValue = 0;

            IEnumTinTriangle triEnumerator = tin.GetTriangleSeeds((ITinDynamicFilter)filter, false);

            // QueryNext refills this one triangle object; the loop stops when it comes back empty.
            ITinTriangle aTriangle = new TinTriangleClass();
            triEnumerator.QueryNext(aTriangle);

            // ZAware follows IncludeZ, and the TIN's spatial reference is copied so the rings keep
            // the TIN's coordinates and heights.
            IGeometryCollection allAreasCollection = new PolygonClass();
            ((IZAware)allAreasCollection).ZAware = IncludeZ;
            ((IGeometry)allAreasCollection).SpatialReference = ((IGeoDataset)tin).SpatialReference;

            while (!aTriangle.IsEmpty)
            {
                IPolygon aPolygon = tin.ExtractPolygon((ITinElement)aTriangle, (ITinFilter)filter, false).AsPolygon(null, IncludeZ);
                allAreasCollection.AddGeometryCollection(aPolygon as IGeometryCollection);
                triEnumerator.QueryNext(aTriangle);
            }
            return (IPolygon)allAreasCollection;
        }

        /// <summary>
        /// Pairs each polygon point with a copy at baseHeight in one strip, so consecutive triples
        /// form the wall triangles between surface edge and base.
        /// </summary>
        private void TinToVerticalWall(IPolygon tinDataAreaPoly, double baseHeight, IMultiPatch patch)
        {
            // Build a triangle strip from the points of the polygon
            IPointCollection polyGon = (IPointCollection)tinDataAreaPoly;

            IPointCollection triStrip = new TriangleStripClass();
            
            // Add each point followed by a copy of it at the base height
            IPoint pt;
            for (int i = 0; i < polyGon.PointCount; i++)
            {
                triStrip.AddPoint(polyGon.get_Point(i), Type.Missing, Type.Missing);

                // A clone is changed so the polygon's own point keeps its surface Z.
                pt = (IPoint)((IClone)polyGon.get_Point(i)).Clone();
                pt.Z = baseHeight;

                triStrip.AddPoint(pt, Type.Missing, Type.Missing);
            }

            // Add the new TriangleStrip to the patch
            IGeometryCollection gc = (IGeometryCollection)patch;
            gc.AddGeometry((IGeometry)triStrip, Type.Missing, Type.Missing);
        }

        /// <summary>
        /// SetConstantZ changes the caller's polygon in place before its points are copied in
        /// reverse into a ring.
        /// </summary>
        private void TinDomainAsBase(IPolygon tinDataAreaPoly, double baseHeight, IMultiPatch patch)
        {
            IZ polygon = (IZ)tinDataAreaPoly;
            polygon.SetConstantZ(baseHeight);

            // Reverse the point order, so the normals point down
            IPointCollection polyPointCollection = (IPointCollection)polygon;
            IPointCollection ringPointCollection = new RingClass();
            for (int i = polyPointCollection.PointCount - 1; i >= 0; i--)
            {
                ringPointCollection.AddPoint(polyPointCollection.get_Point(i), Type.Missing, Type.Missing);
            }

            // Add the geometries to the patch
            IGeometryCollection gc = (IGeometryCollection)patch;
            gc.AddGeometry((IGeometry)ringPointCollection, Type.Missing, Type.Missing);

        }


        /// <summary>
        /// One strip per ring, alternating surface point and base point. For example, a closed ring
        /// of 4 points (the last repeating the first) gives 8 vertices, and its zigzag closes the
        /// wall back at the starting point. Adds two vertices per ring point and one part per ring.
        /// </summary>
        private void TinToVerticalWall2(IPolygon tinDataAreaPoly, double baseHeight, WKSPointZ[] vertices, int[] partInx, ref int ptCount, ref int partCount)
        {
            // Build one triangle strip wall for each ring of the polygon
            IGeometryCollection gc = (IGeometryCollection)tinDataAreaPoly;
            // A single point object is refilled by QueryPoint for every ring point and released at
            // the end.
            IPoint aPt = new PointClass();

            for (int h = 0; h < gc.GeometryCount; h++)
            {
                IPointCollection polyGon = (IPointCollection) gc.get_Geometry(h);
                partInx[partCount] = ptCount;
               // Add each ring point followed by the same point at the base height
                for (int i = 0; i < polyGon.PointCount; i++)
                {

                    polyGon.QueryPoint(i, aPt);
                    WKSPointZ pt;
                    pt.X = aPt.X;
                    pt.Y = aPt.Y;
                    pt.Z = aPt.Z;
                    vertices[ptCount] = pt;                    
                    ptCount++;


                    pt.Z = baseHeight;
                    vertices[ptCount] = pt;                    
                    ptCount++;
                }
                partCount++;
             }

            Marshal.ReleaseComObject(aPt);
        }

        /// <summary>
        /// Adds one base part per ring, with every vertex at baseHeight. SetConstantZ changes the
        /// shared polygon, so this must run after TinToVerticalWall2 has read the surface heights;
        /// otherwise the wall tops would sit at the base height. Adds one vertex per ring point.
        /// </summary>
        private void TinDomainAsBase2(IPolygon tinDataAreaPoly, double baseHeight, WKSPointZ[]vertices, int[] partInx, ref int ptCount, ref int partCount, ILongArray ringType)
        {
            IZ polygon = (IZ)tinDataAreaPoly;
            polygon.SetConstantZ(baseHeight);
            IGeometryCollection gc = (IGeometryCollection)tinDataAreaPoly;
            IPoint aPt = new PointClass();
            for (int h = 0; h < gc.GeometryCount; h++)
            {
                IPointCollection polyPointCollection = (IPointCollection)gc.get_Geometry(h);
                // Exterior rings become outer-ring parts and the rest inner-ring parts; one type
                // is added per ring, matching the part order used in Execute.
                if (((IRing)polyPointCollection).IsExterior)
                    ringType.Add((int)esriPatchType.esriPatchTypeOuterRing);
                else
                    ringType.Add((int)esriPatchType.esriPatchTypeInnerRing);
                partInx[partCount] = ptCount;
                // Reverse the point order, so the normals point down
                for (int i = polyPointCollection.PointCount - 1; i >= 0; i--)
                {
                    polyPointCollection.QueryPoint(i, aPt);
                    WKSPointZ pt;
                    pt.X = aPt.X;
                    pt.Y = aPt.Y;
                    // Equal to aPt.Z after SetConstantZ, set directly from the argument.
                    pt.Z = baseHeight;
                    vertices[ptCount] = pt;
                    ptCount++;
                }
                partCount++;
            }
            Marshal.ReleaseComObject(aPt);
        }

        #endregion

        #region IGPFunction2 Members

        public IName FullName
        {
            get
            {
                // Looks the tool up by m_ToolName, so the factory must register it under that same
                // name.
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
        /// Tries product levels in a fixed order (Advanced, Standard, Basic, Engine, EngineGeoDB,
        /// ArcServer). The first level with 3D Analyst available is initialized and the extension
        /// checked out. If none offers it, nothing is initialized and false is returned.
        /// </summary>
        public bool IsLicensed()
        {
            bool ok = false;
            //usage of the 3D Analyst library requires the 3D Analyst extension
            esriLicenseStatus available = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize pInit = new AoInitializeClass();

            if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                ok = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                ok = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                ok = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                ok = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                ok = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == available)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                ok = true;
            }
            return ok;
        }

        public string MetadataFile
        {
            // The metadata file is expected in the same folder as this assembly.
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile); }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// Builds a new array on each call. The order added here (TIN, output, base height,
        /// tolerance) fixes the indices read in Execute and UpdateParameters.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                //array to hold the tool's parameter definition
                IArray parameterArray = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // input tin
                IGPParameterEdit3 input_tin = new GPParameterClass();
                input_tin.DataType = new GPTinLayerType();
                input_tin.Value = new GPTinLayer();
                input_tin.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                input_tin.DisplayName = "Input TIN";
                input_tin.Name = "input_tin";
                input_tin.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(input_tin);

                // output multipatch featureclass
                IGPParameterEdit3 outputMultipatch = new GPParameterClass();
                outputMultipatch.DataType = new ESRI.ArcGIS.Geodatabase.DEFeatureClassType();
                outputMultipatch.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputMultipatch.DisplayName = "Output Multipatch Feature Class";
                outputMultipatch.Name = "output_multipatch_feature_class";
                outputMultipatch.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(outputMultipatch);


                // Base height
                IGPParameterEdit3 baseHeight = new GPParameterClass();
                baseHeight.DataType = new GPDoubleType();
                baseHeight.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                baseHeight.DisplayName = "Base Height";
                baseHeight.Name = "base_height";
                // Optional; an empty value means no walls or base.
                baseHeight.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameterArray.Add(baseHeight);

                // Simplification Tolerance
                IGPParameterEdit3 simpTolerance = new GPParameterClass();
                simpTolerance.DataType = new GPDoubleType();
                simpTolerance.Value = new GPDouble();
                simpTolerance.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                simpTolerance.DisplayName = "Simplification Tolerance";
                simpTolerance.Name = "simplification_tolerance";
                simpTolerance.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // A lower limit of 0, inclusive, lets internal validation reject negative
                // tolerances; 0 itself passes and skips decimation in Execute.
                IGPDomain pDomain = new GPNumericDomain();
                ((IGPNumericDomain)pDomain).LowLimit = 0;
                ((IGPNumericDomain)pDomain).LowLimitInclusive = true;
                simpTolerance.Domain = pDomain;


                parameterArray.Add(simpTolerance);
                


                return parameterArray;
            }
        }

        /// <summary>
        /// Called at the end of Validate with the messages from internal validation, after any
        /// defaults were applied.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            // Validation checks would go here.
        }

        /// <summary>
        /// Fills a default output only when the user has not changed that parameter and it is still
        /// empty; the default is derived from the input TIN value.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter param = (IGPParameter)paramvalues.get_Element(0);
            IGPValue paramvalue = m_GPUtilities.UnpackGPValue(param);

            IGPParameter param2 = (IGPParameter)paramvalues.get_Element(1);
            IGPValue outParamvalue = m_GPUtilities.UnpackGPValue(param2);

            if (!param2.Altered)
            {

                // If the output equals empty, generate a file name
                if (outParamvalue.IsEmpty())
                {

                    // The scratch workspace sets the suffix. An empty path or a folder gives
                    // "shp", so a shapefile name is produced; any other workspace gives no suffix.
                    IDataElement out_path = (IDataElement)pEnvMgr.FindEnvironment("scratchWorkspace").Value;

                    string suffix;
                    if (out_path.GetPath() == "")
                    {
                        suffix = "shp";
                    }
                    else if (out_path.Type == "DEFolder")
                    {
                        suffix = "shp";
                    }
                    else
                    {
                        suffix = "";
                    }

                    // Use the tool execution model to return a default value
                    IGPValue defaultOutputs = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, this.Name, param2, paramvalue, suffix, 27);

                    // The GPValue will only contain a path value, so 
                    // use PackGPValue to set a return path value
                    m_GPUtilities.PackGPValue(defaultOutputs, param2);
                }

            }
        }

        /// <summary>
        /// The order matters: the definitions are cached first, defaults are applied when
        /// updateValues is true, internal validation runs against the cached definitions, and then
        /// cross-parameter checks add to the same messages.
        /// </summary>
        public ESRI.ArcGIS.Geodatabase.IGPMessages Validate(IArray paramvalues, bool updateValues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
        {
            // Initialize the array of parameters from parameterinfo
            if (m_Parameters == null)
                m_Parameters = ParameterInfo;

            // Implement Dynamic Defaults before initial validation.
            if (updateValues == true)
            {
                UpdateParameters(paramvalues, envMgr);
            }


            // Internal validation
            IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // Cross-parameter validation
            UpdateMessages(paramvalues, envMgr, validateMessages);


            // Return any validation error messages
            return validateMessages;
        }
        #endregion
    }
}
