/*
 * Computes a crown radius for each tree-top point and writes it into a double field named
 * CrownRadius on the input point class, adding that field when it is missing. Execute picks one of
 * two methods from the method parameter. With "1" it drapes sixteen short lines from each point
 * over the first band of a canopy height raster, and GetProfileLength measures how far each
 * profile runs before the canopy drops away; the results are averaged. Otherwise it finds the
 * crown polygon that holds the point and turns its area into the radius of a circle. ParameterInfo
 * fixes the six parameter positions that Execute, UpdateParameters and UpdateMessages read by
 * index, so the three must stay in step.
 */
using System;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Analyst3D;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using System.Runtime.InteropServices;


namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Geoprocessing tool that updates the input points in place. It holds no state between runs
    /// apart from the helper object, the tool name and the cached parameter list.
    /// </summary>
    public class TreeCrownRadiusFunction :  IGPFunction2
    {
        #region "Class Constructor"
        /// <summary>
        /// The geoprocessing helper is created once here and shared by Execute, the validation
        /// methods and ParameterInfo's callers for the whole life of the tool object.
        /// </summary>
        public TreeCrownRadiusFunction()
        {
            m_GPUtilities = new GPUtilities();
        }
        #endregion
        /// <summary>
        /// Parameter definitions cached by Validate on its first call, so ParameterInfo is built
        /// only once per tool object.
        /// </summary>
        private IArray m_Parameters;
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Used by both Name and FullName, so it must match the name the function factory knows the
        /// tool by.
        /// </summary>
        private string m_ToolName = "TreeCrownRadius";
        /// <summary>
        /// File name only; MetadataFile resolves it against the folder of the running assembly.
        /// </summary>
        private string m_metadatafile = "TreeCrownRadius.xml";

        #region IGPFunction2 Members

        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "Tree Crown Radius"; }
        }

        /// <summary>
        /// Reads the parameters by position: 0 points, 1 method, 2 crown polygons, 3 raster, 4
        /// maximum radius. This order must match ParameterInfo. On any exception it posts the
        /// message as error 100 and throws again, and the finally block still releases the raster,
        /// the progressor and the update cursor.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            IGPParameter inputPointsParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue inputPointsValue = m_GPUtilities.UnpackGPValue(inputPointsParam);
            IGPParameter methodParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue methodValue = m_GPUtilities.UnpackGPValue(methodParam);
            IGPParameter polyParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue polyValue = m_GPUtilities.UnpackGPValue(polyParam);
            IGPParameter rasterParam = (IGPParameter)paramvalues.get_Element(3);
            IGPValue rasterValue = m_GPUtilities.UnpackGPValue(rasterParam);
            IGPParameter radiusParam = (IGPParameter)paramvalues.get_Element(4);
            IGPValue radiusValue = m_GPUtilities.UnpackGPValue(radiusParam);

            IRasterDataset2 inputRaster = null; 
            IRasterBandCollection rasterBC = null;
            // Created up front but only wired to a raster band when the profile method is chosen.
            IRasterSurface rasterSurface = new RasterSurface();
            ISurface surface = null;
            IFeatureClass inputPointsFeatureClass = null;
            IQueryFilter qFilter = null;
            IFeatureCursor inputFCursor = null;
            IFeature inputPointFeature = null;
            // Holds the positive ray distances for the current point only. It is cleared after
            // each point so that one tree's radii never reach the next tree's mean.
            IDoubleArray tempRadius = new DoubleArray();

            IFeatureClass crownPolygon = null;
            ISpatialReference spatialReference = null;
            IProgressor progressor = null;
            IGPEnvironment envExtent = null;
            IGPExtent pGPExtent = null;
            IEnvelope inputEnv = null;
            IEnvelope env = null;
            IRelationalOperator containEnv = null;
            esriGPExtentEnum extentType;

            IGPValue gpValue = null;

            // -1 is the "not found" or "not set" marker for these indexes and counts. areaIndex
            // keeps it when the polygon class has no area field.
            int totalFeatureCount = -1;
            int resultIndex = -1;
            int areaIndex = -1;
            double offset = -1d;
            bool bUsingRaster = false;
            bool isFailed = false;

            try
            {
                #region "Get Input Canopy Peak Points FeatureClass"
                // A feature class is opened whole and qFilter stays null, so every row is counted
                // and updated. A layer is decoded into its class plus its filter, so only the rows
                // it shows are processed.
                if (inputPointsValue is DEFeatureClass)
                    inputPointsFeatureClass = (IFeatureClass)m_GPUtilities.OpenDataset(inputPointsValue);
                else
                    m_GPUtilities.DecodeFeatureLayer(inputPointsValue, out inputPointsFeatureClass, out qFilter);
                totalFeatureCount = inputPointsFeatureClass.FeatureCount(qFilter);

                dbUtilFunctions.dbUtil db = new dbUtilFunctions.dbUtil();
                // The field is added only if absent. The index is then looked up again, because
                // before the add it would be -1.
                if (inputPointsFeatureClass.FindField("CrownRadius") == -1)
                    db.AddField(inputPointsFeatureClass, "CrownRadius", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                resultIndex = inputPointsFeatureClass.FindField("CrownRadius");
                #endregion

                // "1" is the PROFILES code from ParameterInfo's coded domain. Any other text,
                // including the default "0", selects the crown polygon method.
                bUsingRaster = methodValue.GetAsText().Equals("1") ? true : false;

                if (bUsingRaster)
                {
                    #region "Method: Profiles"
                    if (rasterValue is DERasterDataset)
                    {
                        inputRaster = (IRasterDataset2)m_GPUtilities.OpenDataset(rasterValue);
                        rasterBC = (IRasterBandCollection)inputRaster;
                    }
                    else
                    {
                        // A raster layer is reduced to its raster's band collection, and the layer
                        // itself is released once the raster has been taken from it.
                        IRasterLayer inputRasterLayer = (IRasterLayer)m_GPUtilities.DecodeLayer(rasterValue);
                        rasterBC = (IRasterBandCollection)inputRasterLayer.Raster;
                        Marshal.ReleaseComObject(inputRasterLayer);
                    }
                    IGeoDataset geoDs = (IGeoDataset)inputRaster;

                    // Only the first band drives the surface, so a multiband raster is profiled on
                    // band 0 alone.
                    IRasterBand rasterBand = rasterBC.Item(0);
                    rasterSurface.RasterBand = rasterBand;
                    surface = (ISurface)rasterSurface;

                    // The maximum radius parameter is an optional double that must be above 0. It
                    // sets the length of every profile ray.
                    offset = (double)((IGPDouble)radiusValue).Value;
                    #endregion
                }
                else
                {
                    #region "Method: Crown extent polygons"
                    if (polyValue is DEFeatureClass)
                        crownPolygon = (IFeatureClass)m_GPUtilities.OpenDataset(polyValue);
                    else
                    {
                        IQueryFilter crownQueryFilter;
                        m_GPUtilities.DecodeFeatureLayer(polyValue, out crownPolygon, out crownQueryFilter);
                    }

                    #region "find input crown polygon field for crown area"
                    IField areaField = crownPolygon.AreaField;
                    // The index is resolved by name from the polygon class's area field, which is
                    // maintained by the geodatabase. A shapefile has none, so areaIndex stays -1.
                    if (areaField != null)
                    {
                        areaIndex = crownPolygon.FindField(areaField.Name);

                        Marshal.ReleaseComObject(areaField);
                    }
                    #endregion

                    #endregion
                }

                #region "Check output extent"
                // The extent environment can arrive in two forms: as an IGPExtent, or as a
                // GPEnvelope that IGPUtilities2 has to unpack. In both cases only the X and Y
                // bounds are copied into a fresh envelope, so the test below is planar. env stays
                // null when no extent is set.
                envExtent = envMgr.FindEnvironment("extent");
                gpValue = envExtent.Value;
                if (gpValue is IGPExtent)
                {
                    pGPExtent = (IGPExtent)gpValue;
                    inputEnv = pGPExtent.GetExtent(out extentType);
                    if (extentType == esriGPExtentEnum.esriGPExtentEnvelope)
                    {
                        // An envelope-type extent with empty text counts as no extent, so env
                        // stays null and no point is filtered out.
                        if (!((IGPValue)pGPExtent).GetAsText().Equals(""))
                        {
                            env = new EnvelopeClass();
                            env.XMin = inputEnv.XMin;
                            env.XMax = inputEnv.XMax;
                            env.YMin = inputEnv.YMin;
                            env.YMax = inputEnv.YMax;
                        }
                    }
                }
                else
                {
                    #region "Unpack 'extent' environment"
                    // Environment is a GP envelope.
                    if (gpValue is GPEnvelope)
                    {
                        IEnvelope inputEnv2 = 
                            ((IGPUtilities2)m_GPUtilities).GetExtent(gpValue, out extentType);
                        if (inputEnv2 != null)
                        {
                            env = new EnvelopeClass();
                            env.XMin = inputEnv2.XMin;
                            env.XMax = inputEnv2.XMax;
                            env.YMin = inputEnv2.YMin;
                            env.YMax = inputEnv2.YMax;
                        }
                    }
                    #endregion
                }
                // Is null when env is null. The check in the loop tests env first, so it never
                // calls through a null operator.
                containEnv = (IRelationalOperator)env;

                #endregion

                #region "Iterate Features to Update Crown radius"
                progressor = TrackCancel.Progressor;
                ((IStepProgressor)progressor).StepValue = 1;
                ((IStepProgressor)progressor).MaxRange = totalFeatureCount;
                progressor.Show();

                IPoint inputPoint = null;
                IPoint tmpPoint = new PointClass();
                IVector3D outVector = new Vector3DClass();
                IGeometry profile = null;
                object missing = Type.Missing;
                // Azimuth step for the rays. Sixteen steps of this size add up to 2 pi, so the
                // first ray plus fifteen turns spreads sixteen rays evenly around the point.
                double angle = 0.39269908169872425;
                // One polyline object is reused for every ray. resultPolyline is the same object
                // seen as a geometry, so points added through polylinePntColl form the line that
                // is profiled.
                IPointCollection polylinePntColl = new PolylineClass();
                IGeometry resultPolyline = (IGeometry)polylinePntColl;
                ISpatialFilter sFilter = new SpatialFilterClass();
                // With the point as the query geometry, Within matches the polygons that contain
                // the point.
                sFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelWithin;

                // A recycling update cursor reuses one feature object per row. That is why each
                // point's values are written and UpdateFeature is called before the next
                // NextFeature.
                inputFCursor = inputPointsFeatureClass.Update(qFilter, true);
                while ((inputPointFeature = inputFCursor.NextFeature()) != null)
                {
                    // A copy, so that the changes below never reach the stored shape.
                    inputPoint = (IPoint)((IClone)inputPointFeature.Shape).Clone();
                    {
                        // Disjoint is false when the point lies inside or on the edge of the
                        // extent. So with an extent set, only those points are processed, and with
                        // none, every point is.
                        if (env == null || !containEnv.Disjoint((IGeometry)inputPoint))
                        {
                            if (bUsingRaster)
                            {
                                #region "Using input canopy height model raster"
                                // Z is zeroed so the profile line is draped on the raster surface
                                // rather than carrying the point's own height. Only the copy of
                                // the feature's shape is changed.
                                inputPoint.Z = 0;
                                tmpPoint.X = inputPoint.X;
                                // The first ray runs north from the point, with a length equal to
                                // the maximum radius.
                                tmpPoint.Y = inputPoint.Y + offset;
                                tmpPoint.Z = 0;

                                polylinePntColl.AddPoint(inputPoint, missing, missing);
                                polylinePntColl.AddPoint(tmpPoint, missing, missing);

                                // This profiles the first, northward ray. If no profile comes
                                // back, the rotated rays are skipped as well and the point's field
                                // is left as it was.
                                surface.GetProfile(resultPolyline, out profile, missing);
                                if (profile != null)
                                {
                                    double dist = GetProfileLength(
                                        (IPointCollection)profile, offset);
                                    // A value of -1 from GetProfileLength means the profile never
                                    // turned down, so it is left out of the mean.
                                    if (dist > 0)
                                        tempRadius.Add(dist);

                                    // The vector from the point to the first ray's end. Turning
                                    // its azimuth gives the direction of each following ray.
                                    outVector.ConstructDifference(tmpPoint, inputPoint);

                                    // Fifteen more rays, so each point gets up to sixteen profile
                                    // distances in all.
                                    for (int i = 0; i <= 14; i++)
                                    {
                                        outVector.Azimuth = outVector.Azimuth + angle;
                                        // Emptied first, so that each profile line has exactly the
                                        // two vertices added below.
                                        resultPolyline.SetEmpty();

                                        // tmpPoint keeps the Z of 0 set above. Only X and Y move
                                        // with the rotated vector.
                                        tmpPoint.X = inputPoint.X + outVector.XComponent;
                                        tmpPoint.Y = inputPoint.Y + outVector.YComponent;

                                        polylinePntColl.AddPoint(inputPoint, missing, missing);
                                        polylinePntColl.AddPoint(tmpPoint, missing, missing);

                                        surface.GetProfile(resultPolyline, out profile, missing);

                                        if (profile != null)
                                        {
                                            dist = GetProfileLength(
                                              (IPointCollection)profile, offset);
                                            if (dist > 0)
                                                tempRadius.Add(dist);
                                        }


                                    }

                                    // Plain average of the kept distances. For example, rays of 3,
                                    // 4 and 5 give 4. When no ray turned down, nothing is written
                                    // and the feature is not updated.
                                    double meanRadius = 0;
                                    if (tempRadius.Count > 0)
                                    {
                                        for (int i = 0; i < tempRadius.Count; i++)
                                            meanRadius += tempRadius.get_Element(i);
                                        meanRadius = meanRadius / (double)tempRadius.Count;

                                        inputPointFeature.set_Value(resultIndex, meanRadius);
                                        inputFCursor.UpdateFeature(inputPointFeature);
                                    }

                                }
                                tempRadius.RemoveAll();
                                // Also empties the shared line before the next point, in case the
                                // last ray left vertices on it.
                                resultPolyline.SetEmpty();
                                #endregion
                            }
                            else
                            {
                                #region "Use crown extent polygons"
                                sFilter.Geometry = (IGeometry)inputPoint;
                                // Only the first matching polygon is used, so with overlapping
                                // crowns the radius comes from whichever the search returns first.
                                IFeatureCursor searchCursor = crownPolygon.Search(sFilter, true);
                                IFeature searchedExtentPolygon = searchCursor.NextFeature();
                                if (searchedExtentPolygon != null)
                                {
                                    // Treats the crown as a circle, with radius = sqrt(area / pi).
                                    // For example, an area of 50 gives about 3.99. The area comes
                                    // from the polygon class's own area field, or from the shape
                                    // when the class has none.
                                    double crownArea = areaIndex == -1 ? ((IArea)searchedExtentPolygon.Shape).Area
                                        : (double)searchedExtentPolygon.get_Value(areaIndex);
                                    // 3.14159 stands in for pi in the circle formula.
                                    double crownRadius =
                                        System.Math.Sqrt(crownArea / 3.14159);

                                    inputPointFeature.set_Value(resultIndex, crownRadius);
                                    inputFCursor.UpdateFeature(inputPointFeature);
                                }
                                // The search cursor is opened for each point and released right
                                // away, so cursors do not pile up over the loop.
                                Marshal.ReleaseComObject(searchCursor);
                                #endregion
                            }



                        }

                        ((IStepProgressor)progressor).Step();
                        // Cancellation is checked after each feature. Features already updated
                        // keep their values, and the loop simply stops.
                        if (TrackCancel.Continue() == false)
                            break;
                    }
                }
                // These are released on the normal path. progressor is then set to null so the
                // finally block does not release it a second time.
                if (qFilter != null)
                    Marshal.ReleaseComObject(qFilter);

                if (progressor != null)
                    Marshal.ReleaseComObject(progressor);
                progressor = null;
                if (envExtent != null)
                    Marshal.ReleaseComObject(envExtent);
                if (pGPExtent != null)
                    Marshal.ReleaseComObject(pGPExtent);
                if (inputEnv != null)
                    Marshal.ReleaseComObject(inputEnv);
                if (env != null)
                    Marshal.ReleaseComObject(env);

                #endregion
            }
            catch (Exception e)
            {
                // isFailed is never set, so every exception message is posted before the new
                // exception is thrown.
                if (!isFailed)
                    Messages.AddError(100, e.Message);
                throw new Exception();
            }
            finally
            {
                if (inputRaster != null)
                    Marshal.ReleaseComObject(inputRaster);
                if (spatialReference != null)
                    Marshal.ReleaseComObject(spatialReference);
                if (progressor != null)
                    Marshal.ReleaseComObject(progressor);
                if (inputFCursor != null)
                    Marshal.ReleaseComObject(inputFCursor);
            }
        }

        /// <summary>
        /// Walks the profile from the peak outward and stops at the first interior vertex that is a
        /// local low, or where the previous, current and next heights all fall below 0.66 of the
        /// start height. It returns the horizontal distance from the start to that vertex. It
        /// returns -1 if neither happens, or if the profile has fewer than three vertices. For
        /// example, heights 20, 18, 15, 16 give a floor of 13.2: at 18 the next vertex 15 is lower,
        /// but at 15 both neighbours are higher, so it stops there.
        /// </summary>
        private double GetProfileLength(IPointCollection linePC, double maxDist)
        {
            IPoint firstVertex = (IPoint)linePC.get_Point(0);
            IPoint secondVertex = null;

            double prevZ = firstVertex.Z;
            double minZ = prevZ * 0.66;
            double length = -1;



            // Runs from the second vertex to the one before the last, so that every tested vertex
            // has a next neighbour.
            for (int i = 1; i < linePC.PointCount - 1; i++)
            {
                double currZ = (double)linePC.get_Point(i).Z;
                double nextZ = (double)linePC.get_Point(i + 1).Z;

                if ((currZ < prevZ && currZ < nextZ)
                    || (prevZ < minZ && currZ < minZ
                     && nextZ < minZ))
                {
                    secondVertex = (IPoint)linePC.get_Point(i);
                    length = System.Math.Sqrt(
                        Math.Pow(firstVertex.X - secondVertex.X, 2) +
                        Math.Pow(firstVertex.Y - secondVertex.Y, 2));

                    break;
                }
                // prevZ is advanced only when no stop was found, so each comparison uses the
                // actual neighbouring height.
                prevZ = currZ;
            }
            return length;
        }
        /// <summary>
        /// Asks the tool's function factory for the name object registered under m_ToolName.
        /// </summary>
        public IName FullName
        {
            get
            {
                IGPFunctionFactory lidarFactory = new
                   DDDAnalystSampleToolsFunctionFactory
                   () as IGPFunctionFactory;
                return (IName)lidarFactory.GetFunctionName(m_ToolName);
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
        /// Tries the product levels in order: Advanced, Standard, Basic, Engine, EngineGeoDB,
        /// ArcServer. The first level with the 3D Analyst extension available is initialized and
        /// the extension is checked out. It returns false if no level has it.
        /// </summary>
        public bool IsLicensed()
        {
            bool checkOut = false;
            esriLicenseStatus licenseStatus = esriLicenseStatus.esriLicenseAvailable;
            // Set the license level to check for (eg advanced, standard, basic).

            IAoInitialize aoi = new AoInitialize();

            if (licenseStatus == aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst))
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkOut = true;
            }
            else if (licenseStatus == aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst))
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkOut = true;
            }
            else if (licenseStatus == aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst))
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkOut = true;
            }
            else if (licenseStatus == aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst))
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkOut = true;
            }
            else if (licenseStatus == aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst))
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkOut = true;
            }
            else if (licenseStatus == aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst))
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkOut = true;
            }

            return checkOut;

        }

        /// <summary>
        /// Looks for the metadata file next to the assembly that holds this tool.
        /// </summary>
        public string MetadataFile
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), m_metadatafile); }
        }

        public string Name
        {
            get
            {
                return this.m_ToolName;
            }
        }

        /// <summary>
        /// Builds six parameters in the order Execute reads them: points, method, crown polygons,
        /// raster, maximum radius and the derived output. A new array is built on each call, which
        /// is why Validate keeps a cached copy.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray parameters = new ArrayClass();

                // First parameter
                IGPParameterEdit3 inFirstParam = new GPParameterClass();
                inFirstParam.DataType = new GPFeatureLayerType() as IGPDataType;
                inFirstParam.Value = (IGPValue)new GPFeatureLayerClass();
                inFirstParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFirstParam.DisplayName = "Input Canopy Peak Points";
                inFirstParam.Name = "input_canopy_peak_points";
                inFirstParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // Set up feature class domain.
                IGPFeatureClassDomain inFirstNewDomain = new GPFeatureClassDomainClass();
                inFirstNewDomain.AddFeatureType(esriFeatureType.esriFTSimple);
                inFirstNewDomain.AddType(esriGeometryType.esriGeometryPoint);
                inFirstParam.Domain = inFirstNewDomain as IGPDomain;

                parameters.Add(inFirstParam);

                // Create a new domain.
                IGPCodedValueDomain codedValueDomain = new GPCodedValueDomainClass();
                codedValueDomain.AddStringCode("0", "EXTENT_POLYGONS");
                codedValueDomain.AddStringCode("1", "PROFILES");

                // Create a new parameter variable.
                inFirstParam = new GPParameterClass();
                // Set data type.
                inFirstParam.DataType = new GPVariantType() as IGPDataType;
                // Set domain.
                inFirstParam.Domain = (IGPDomain)codedValueDomain;
                // The default is the first coded value, "0", so the crown polygon method is chosen
                // unless the user changes it.
                inFirstParam.Value = codedValueDomain.get_Value(0); // default
                // Set parameter direction.
                inFirstParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFirstParam.DisplayName = "Method";
                inFirstParam.Name = "method";
                inFirstParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired; // required

                parameters.Add(inFirstParam);

                // Second parameter.
                inFirstParam = new GPParameterClass();

                inFirstParam.DataType = (IGPDataType)new GPFeatureLayerTypeClass();
                inFirstParam.Value = (IGPValue)new GPFeatureLayerClass();
                inFirstParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFirstParam.DisplayName = "Input Crown Extent Polygons";
                inFirstParam.Name = "input_crown_extent_polygons";
                inFirstParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                // Set up feature class domain.
                IGPFeatureClassDomain inFirstDomain = new GPFeatureClassDomainClass();
                inFirstDomain.AddFeatureType(esriFeatureType.esriFTSimple);
                inFirstDomain.AddType(esriGeometryType.esriGeometryPolygon);
                inFirstParam.Domain = inFirstDomain as IGPDomain;

                parameters.Add(inFirstParam);  // #2

                // Third parameter.
                inFirstParam = new GPParameterClass();

                inFirstParam.DataType = (IGPDataType)new GPRasterLayerTypeClass();
                inFirstParam.Value = (IGPValue)new GPRasterLayerClass();
                inFirstParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFirstParam.DisplayName = "Input Raster Canopy Height Model";
                inFirstParam.Name = "input_raster_canopy_height_model";
                inFirstParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;


                parameters.Add(inFirstParam);  // #3

                // Fourth parameter
                IGPDomain numericDomain = new GPNumericDomainClass();
                ((IGPNumericDomain)numericDomain).LowLimit = 0;
                ((IGPNumericDomain)numericDomain).LowLimitInclusive = false;

                inFirstParam = new GPParameterClass();
                inFirstParam.DataType = new GPDoubleType() as IGPDataType;
                inFirstParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inFirstParam.DisplayName = "Maximum Radius";
                inFirstParam.Name = "maximum_radius";
                inFirstParam.Domain = numericDomain;
                inFirstParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                parameters.Add(inFirstParam); // #4

                IGPParameterEdit3 outParam = new GPParameterClass();
                outParam.DataType = new GPFeatureLayerType() as IGPDataType;
                outParam.Value = (IGPValue)new DEFeatureClassClass();
                outParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outParam.DisplayName = "Output Points";
                outParam.Name = "output_points";
                // The output is derived from the input points and clones their schema. Execute
                // writes into the input class itself, and the output stands for that same data
                // with CrownRadius added.
                outParam.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;

                IGPSchema schema = new GPFeatureSchemaClass();
                schema.CloneDependency = true;
                outParam.Schema = schema;
                outParam.AddDependency("input_canopy_peak_points");

                parameters.Add(outParam);

                return parameters;
            }
        }

        /// <summary>
        /// Adds a warning when the input points already have CrownRadius, since Execute will
        /// overwrite its values. Any exception here is dropped, so this step never stops
        /// validation.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            try
            {
                IGPParameter parameter = (IGPParameter)paramvalues.get_Element(0);
                IGPValue pGpval = m_GPUtilities.UnpackGPValue(parameter);

                if (!pGpval.IsEmpty())
                {
                    string fieldName = "CrownRadius";
                    // Field should not exist already.
                    if (m_GPUtilities.FindField(pGpval, fieldName) != null)
                    {
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152,
                            "Field '" + fieldName + "' already exists and will be reused. Values will be overwritten.",
                            0, Messages);
                    }
                }



            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Refreshes the output schema when the input points change, then enables the inputs that
        /// match the chosen method. The raster and maximum radius are enabled for profiles and the
        /// crown polygons otherwise. It indexes elements 2 to 5, so it depends on ParameterInfo's
        /// order.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter firstParam = (IGPParameter)paramvalues.get_Element(0);

            // Assign additional fields as needed.
            if (firstParam.Altered)
            {
                IGPParameter3 firstParam3 = (IGPParameter3)firstParam;
                IGPValue pGPValFirstParam3 = m_GPUtilities.UnpackGPValue(firstParam3);
                if (!pGPValFirstParam3.IsEmpty())
                {
                    // Get input fields as output, add the crown radius field.
                    IGPFeatureSchema schema = (IGPFeatureSchema)((IGPParameter3)paramvalues.get_Element(5)).Schema; //access to output points
                    // Cleared first, so that a field added for an earlier input does not linger
                    // when the new input already has CrownRadius.
                    schema.AdditionalFields = null;  // Inherit input fields.

                    string fieldName = "CrownRadius";
                    // Field should not exist already.
                    if (m_GPUtilities.FindField(pGPValFirstParam3, fieldName) == null)
                    {
                        IFieldEdit crownRadiusField = new FieldClass();
                        crownRadiusField.Name_2 = fieldName;
                        crownRadiusField.Type_2 = esriFieldType.esriFieldTypeDouble;
                        IFieldsEdit outputFields = new FieldsClass();
                        outputFields.AddField(crownRadiusField);

                        schema.AdditionalFields = outputFields;
                    }
                }
            }

            // process on input parameter toggles.
            IGPParameter paramToggle = (IGPParameter)paramvalues.get_Element(1);
            bool useRaster = (m_GPUtilities.UnpackGPValue(paramToggle).GetAsText().Equals("1") ? true : false);

            IGPParameterEdit param3 = (IGPParameterEdit)paramvalues.get_Element(2);
            IGPParameterEdit param4 = (IGPParameterEdit)paramvalues.get_Element(3);
            IGPParameterEdit param5 = (IGPParameterEdit)paramvalues.get_Element(4);

            if (useRaster)
            {
                param4.Enabled = true;
                param5.Enabled = true;
                param3.Enabled = false;  // point to extent polygon feature-class

            }
            else
            {
                param4.Enabled = false;
                param5.Enabled = false;
                param3.Enabled = true;    
            }
        }

        /// <summary>
        /// Runs UpdateParameters before the framework's own checks, so those checks see which
        /// parameters are enabled. The CrownRadius warning is then added to the message set the
        /// framework returns.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
                m_Parameters = ParameterInfo; // Cache.    
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            // Use the message manager to check for data type and empty parameters.
            IGPMessages message = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            UpdateMessages(paramvalues, envMgr, message);

            return message;   
        }
        #endregion
    }
}
