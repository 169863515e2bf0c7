/*
 * Drapes multipatch features onto a TIN or raster surface by rewriting their Z values in place.
 * Execute reads five parameters by position, opens the feature class or layer and the surface,
 * then walks an update cursor. For each feature it turns the footprint into a polyline, profiles
 * it against the surface, and shifts the multipatch so its lowest vertex sits at the lowest
 * profile height plus the offsets. With auto offset on, it then lowers the shape further so that
 * no vertex matching a profile point floats above the surface there. ParameterInfo fixes the
 * parameter order that Execute and Validate rely on, and IsLicensed checks out 3D Analyst.
 */
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Analyst3D;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using System;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// The geoprocessing framework reaches this tool only through IGPFunction2, mainly
    /// ParameterInfo, Validate and Execute. Per instance it holds just a lazily cached parameter
    /// list, one GP utilities object and two fixed strings.
    /// </summary>
    public class AdjustMultipatchZFunction : ESRI.ArcGIS.Geoprocessing.IGPFunction2
    {
        #region private properties
        /// <summary>
        /// Stays null until the first Validate call fills it from ParameterInfo. It is then reused,
        /// so the parameter definitions are built once per instance.
        /// </summary>
        private ESRI.ArcGIS.esriSystem.IArray m_Parameters;

        /// <summary>
        /// Shared by Execute, for unpacking, opening and decoding, and by Validate, for internal
        /// validation. Both assume the constructor has set it.
        /// </summary>
        private ESRI.ArcGIS.Geoprocessing.IGPUtilities m_GPUtilities;

        /// <summary>
        /// Returned by Name and passed to the function factory in FullName, so it must match the
        /// name the factory registers.
        /// </summary>
        private string m_ToolName = "AdjustMultipatchZ";

        /// <summary>
        /// Bare file name; MetadataFile resolves it against the directory of the running assembly.
        /// </summary>
        private string m_metadatafile = "AdjustMultipatchZ.xml";

        #endregion

        public AdjustMultipatchZFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region IGPFunction implementation

        public ESRI.ArcGIS.esriSystem.UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "Adjust Multipatch Z"; }
        }

        /// <summary>
        /// Parameter indexes 0 to 4 follow the order in ParameterInfo: features, surface, offset
        /// value, offset field and auto offset. The derived output at index 5 is never read,
        /// because the input features are edited in place through the update cursor.
        /// </summary>
        public void Execute(ESRI.ArcGIS.esriSystem.IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
            #region get parameters
            // Each index must stay in step with the order of the Add calls in ParameterInfo, or
            // the casts below will fail.
            IGPParameter multipatchParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue multipatchValue = m_GPUtilities.UnpackGPValue(multipatchParam);

            IGPParameter tinParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue tinValue = m_GPUtilities.UnpackGPValue(tinParam);

            IGPParameter offsetValueParam = paramvalues.get_Element(2) as IGPParameter;
            IGPValue offsetValue = m_GPUtilities.UnpackGPValue(offsetValueParam);

            IGPParameter offsetFieldParam = paramvalues.get_Element(3) as IGPParameter;
            IGPValue offsetField = m_GPUtilities.UnpackGPValue(offsetFieldParam);

            IGPParameter autoOffsetParam = paramvalues.get_Element(4) as IGPParameter;
            IGPValue autoOffset = m_GPUtilities.UnpackGPValue(autoOffsetParam);

            // Defaults for empty optional parameters: no fixed offset, no offset field (index -1)
            // and auto offset off.
            double offset = 0.0;
            int offsetIndex = -1;
            bool autoTOffset = false;
            #endregion

            #region open input features or layer, decode tin or raster

            IFeatureClass inputFeatureClass = null;
            IFeatureCursor featureCursor = null;
            ITinAdvanced2 tinAdvanced = null;
            IRasterDataset raster = null;
            ISurface surface = null;
            IQueryFilter queryFilter = null;
            ISpatialReference spatialReference = null;
            IGPEnvironment extentEnv = null;
            IGPExtent extent = null;
            IEnvelope gpEnv = null;
            Envelope envExtent = null;
            esriGPExtentEnum extentType;
            IGPValue extentValue = null;
            IProgressor progressor = null;

            bool createdFlag = false;

            #endregion

            try
            {
                #region decode input Feature Class
                // A feature class element is opened with no filter. Any other value is decoded as
                // a feature layer, which also yields its query filter, so the count and cursor
                // below honour the layer's filter.
                if (multipatchValue is DEFeatureClass)
                {
                    inputFeatureClass = m_GPUtilities.OpenDataset(multipatchValue) as IFeatureClass;
                }
                else
                {
                    m_GPUtilities.DecodeFeatureLayer(multipatchValue, out inputFeatureClass, out queryFilter);
                }
                #endregion

                #region decode tin or raster

                // Both TIN branches fill tinAdvanced and both raster branches fill raster, and the
                // code after this relies on that split. Any value that is not a TIN dataset, TIN
                // layer or raster dataset is decoded as a raster layer.
                if (tinValue is DETin)
                {
                    tinAdvanced = m_GPUtilities.OpenDataset(tinValue) as ITinAdvanced2;
                }
                else if (tinValue is GPTinLayer)
                {
                    tinAdvanced = ((ITinLayer)m_GPUtilities.DecodeLayer(tinValue)).Dataset as ITinAdvanced2;
                }
                else if (tinValue is DERasterDataset)
                {
                    raster = m_GPUtilities.OpenDataset(tinValue) as IRasterDataset;
                }
                else
                {
                    m_GPUtilities.DecodeRasterLayer(tinValue, out raster);
                }

                #endregion

                // A TIN is used directly as the surface. A raster is wrapped in a raster surface
                // built on band 0 only, so a multiband raster is profiled on its first band.
                if (tinAdvanced != null)
                {
                    surface = tinAdvanced as ISurface;
                }
                else
                {
                    IRasterBand rasterBand = (raster as ESRI.ArcGIS.DataSourcesRaster.IRasterBandCollection).Item(0);
                    IRasterSurface rasterSurface = new RasterSurfaceClass();
                    rasterSurface.RasterBand = rasterBand;
                    surface = rasterSurface as ISurface;
                }

                #region get offset value and field
                // Reads the fixed offset only when one was supplied; otherwise it stays 0.0.
                if (!offsetValue.IsEmpty())
                {
                    offset = ((IGPDouble)offsetValue).Value;
                }

                if (!offsetField.IsEmpty())
                {
                    string offsetFieldName = offsetField.GetAsText();
                    // FindField gives -1 for an unknown name, which is also the value meaning no
                    // field was chosen, so either case skips the per-feature offset.
                    offsetIndex = inputFeatureClass.FindField(offsetFieldName);
                }

                if (!autoOffset.IsEmpty())
                {
                    autoTOffset = ((IGPBoolean)autoOffset).Value;
                }

                #endregion

                #region get extent

                extentEnv = envMgr.FindEnvironment("extent");
                extentValue = extentEnv.Value;

                if (extentValue is IGPExtent)
                {
                    extent = extentValue as IGPExtent;
                    gpEnv = extent.GetExtent(out extentType);
                    if (extentType == esriGPExtentEnum.esriGPExtentDefined &&
                        !((IGPValue)(extent)).GetAsText().Equals(""))
                    {
                        envExtent = new EnvelopeClass();
                        envExtent.XMin = gpEnv.XMin;
                        envExtent.XMax = gpEnv.XMax;
                        envExtent.YMin = gpEnv.YMin;
                        envExtent.YMax = gpEnv.YMax;
                    }
                }
                else if (extentValue is GPEnvelope)
                {
                    ESRI.ArcGIS.Geometry.IEnvelope exEnv;
                    esriGPExtentEnum envType;
                    exEnv = ((IGPUtilities2)m_GPUtilities).GetExtent(extentValue, out envType);
                    if (exEnv != null)
                    {
                        envExtent = new EnvelopeClass();
                        envExtent.XMin = exEnv.XMin;
                        envExtent.XMax = exEnv.XMax;
                        envExtent.YMin = exEnv.YMin;
                        envExtent.YMax = exEnv.YMax;
                    }
                }

                #endregion

                #region set up progress bar
                // The range equals the number of features the cursor will visit, because both use
                // the same filter, and each loop pass steps once.
                progressor = TrackCancel.Progressor;
                ((IStepProgressor)progressor).StepValue = 1;
                ((IStepProgressor)progressor).MaxRange = inputFeatureClass.FeatureCount(queryFilter);
                progressor.Show();
                #endregion

                #region fanalyze shape, find min value, update values for feature
                // The update cursor uses the same filter as the count. Recycling is off, so each
                // NextFeature returns its own feature object that can be edited and passed back to
                // UpdateFeature.
                featureCursor = inputFeatureClass.Update(queryFilter, false);
                IFeature feature = featureCursor.NextFeature();
                // One polyline serves every feature. QueryPolygonAsPolyline appends paths to it
                // and SetEmpty clears it after each profile, so footprints from earlier features
                // never leak into later ones.
                IGeometryCollection aLine = new PolylineClass();
                IGeometry lineGeometry = aLine as IGeometry;
                while (feature != null)
                {
                    int OID = feature.OID;
                    IMultiPatch multiPatch = feature.Shape as IMultiPatch;

                    // The projected result is read as a collection of geometries whose vertices,
                    // ring by ring, become the paths of the profile line.
                    IGeometryCollection multiPatchCollection = ((ITransform3D)multiPatch).ProjectToPlane(null, null, null) as IGeometryCollection;

                    QueryPolygonAsPolyline(multiPatchCollection, aLine);

                    lineGeometry = aLine as IGeometry;

                    // The line carries the multipatch's spatial reference so the surface reads its
                    // coordinates in the right system.
                    lineGeometry.SpatialReference = multiPatch.SpatialReference;

                    object missing1 = Type.Missing;
                    // GetProfile samples surface heights along the footprint line. If no profile
                    // comes back, the feature is left unchanged but the progress bar still steps.
                    surface.GetProfile(lineGeometry, out IGeometry profile1, ref missing1);
                    lineGeometry.SetEmpty();

                    // Used only by auto offset to measure horizontal distance between a profile
                    // point and a multipatch vertex.
                    IVector3D vector3D = new Vector3DClass();

                    if (profile1 != null)
                    {
                        // Example: profile ZMin 100, multipatch ZMin 40 and fixed offset 2 give
                        // newZ = 100 - 40 + 2 = 62. The shape's bottom then sits at 102, or at 105
                        // if the offset field holds 3.
                        double minHeight = profile1.Envelope.ZMin;
                        double newZ;
                        IZCollection zCollection = multiPatch as IZCollection;
                        IEnvelope mpEnv = multiPatch.Envelope;
                        newZ = minHeight - mpEnv.ZMin;
                        newZ = newZ + offset;
                        // FindField returns -1 when the named field does not exist, and in that
                        // case, or when the feature's value is empty, the per-feature offset is skipped.
                        if (offsetIndex != -1 && !(feature.get_Value(offsetIndex) is DBNull))
                        {
                            double attOffset = Convert.ToDouble(feature.get_Value(offsetIndex));
                            newZ += attOffset;
                        }

                        // Every vertex moves by the same amount, so the shape keeps its form and
                        // only its height changes.
                        zCollection.OffsetZs(newZ);

                        if (autoTOffset)
                        {
                            // Starts far below any real gap so the first matched profile point
                            // always replaces it.
                            double largestGap = -999999999.0;
                            IPointCollection pointCollection = profile1 as IPointCollection;
                            // For each profile point, finds the lowest multipatch vertex lying
                            // within 0.1 units of it in XY. Profile points with no such vertex are
                            // ignored.
                            for (int i = 0; i < pointCollection.PointCount; i++)
                            {
                                IPoint aPoint = pointCollection.get_Point(i);
                                double newZ2 = aPoint.Z;
                                IPointCollection ptCollection = multiPatch as IPointCollection;

                                // Large start value so the first vertex that matches in XY sets
                                // the minimum.
                                double minZ = 999999999.0;
                                bool xyEqual = false;
                                for (int j = 0; j < ptCollection.PointCount; j++)
                                {
                                    // The vertex Z is read before zeroing, and the clone is zeroed
                                    // so the change stays off the multipatch. The profile point's
                                    // own Z was saved in newZ2 first, so zeroing it here loses
                                    // nothing.
                                    IPoint aPoint2 = (IPoint)((IClone)ptCollection.get_Point(j)).Clone();
                                    double mpZ = aPoint2.Z;
                                    // With both Z values at zero, the magnitude of the difference
                                    // vector is the horizontal distance between the two points.
                                    aPoint.Z = 0;
                                    aPoint2.Z = 0;
                                    vector3D.ConstructDifference(aPoint, aPoint2);
                                    // The 0.1 tolerance is in the units of the shape's
                                    // coordinates, so it is looser or tighter depending on the
                                    // data's units.
                                    if (vector3D.Magnitude < 0.1)
                                    {
                                        xyEqual = true;
                                        if (mpZ < minZ)
                                        {
                                            minZ = mpZ;
                                        }
                                    }
                                }

                                if (xyEqual)
                                {
                                    // A positive gap means the vertex hangs above the surface at
                                    // that spot. Example: vertex Z 105 over profile Z 103 gives a
                                    // gap of 2, and if that is the largest, the shape is lowered
                                    // by 2.
                                    double distance = minZ - newZ2;
                                    if (distance > largestGap)
                                    {
                                        largestGap = distance;
                                    }
                                }
                            }
                            // Auto offset only lowers the shape. If no matched vertex sits above
                            // the surface, or none matched at all, the Z values stay as the first
                            // shift left them.
                            if (largestGap > 0)
                            {
                                zCollection.OffsetZs(-largestGap);
                            }
                        }

                        // Assigning the edited geometry back to Shape is what stores it.
                        // UpdateFeature then writes the feature through the cursor.
                        feature.Shape = multiPatch;
                        featureCursor.UpdateFeature(feature);
                    }
                    // Cancel is checked after each feature is written, so features already updated
                    // keep their new Z values when the loop stops early.
                    if (TrackCancel.Continue() == false)
                    {
                        break;
                    }
                    ((IStepProgressor)progressor).Step();
                    //get next feature
                    feature = featureCursor.NextFeature();
                }
                #endregion
            }
            catch (Exception ex)
            {
                // createdFlag is never set, so the error message is always
                // added; the new exception then tells the framework the tool failed.
                if (!createdFlag) Messages.AddError(100, ex.Message);
                throw new Exception();
            }
            finally
            {
                #region Clean up objects
                // Runs on success, failure and cancel, releasing the COM objects that were
                // acquired, each only if it was set.
                if (spatialReference != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(spatialReference);
                if (queryFilter != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(queryFilter);
                if (progressor != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(progressor);
                if (extentEnv != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(extentEnv);
                if (extent != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(extent);
                if (gpEnv != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(gpEnv);
                if (envExtent != null) System.Runtime.InteropServices.Marshal.ReleaseComObject((envExtent));
                if (featureCursor != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(featureCursor);
                if (inputFeatureClass != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(inputFeatureClass);
                #endregion

            }

        }

        /// <summary>
        /// query all exterior ring of multipatch as polyline
        /// </summary>
        /// <param name="polygonGC"></param>
        /// <param name="lineGC"></param>
        private void QueryPolygonAsPolyline(IGeometryCollection polygonGC, IGeometryCollection lineGC)
        {
            // Each geometry in polygonGC becomes one path holding its vertices in order, and each
            // path is appended to lineGC. Nothing is cleared here, so the caller must empty lineGC
            // between uses.
            IPointCollection polyline = new PathClass();
            // A single point object is refilled by QueryPoint for every vertex of every ring.
            IPoint p = new PointClass();
            for (int i = 0; i < polygonGC.GeometryCount; i++)
            {
                IPointCollection polygon = polygonGC.get_Geometry(i) as IPointCollection;
                for (int j = 0; j < polygon.PointCount; j++)
                {
                    polygon.QueryPoint(j, p);
                    polyline.AddPoint(p);
                }

                lineGC.AddGeometry(polyline as IGeometry);
                // A fresh path for the next ring, so the path just added to lineGC is never
                // extended further.
                polyline = new PathClass();
            }
        }

        public ESRI.ArcGIS.esriSystem.IName FullName
        {
            get
            {
                // The name object comes from the tool factory looked up by m_ToolName, so a
                // renamed tool must also be renamed there.
                ESRI.ArcGIS.Geoprocessing.IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                return (IName)functionFactory.GetFunctionName(m_ToolName);

            }
        }

        public object GetRenderer(ESRI.ArcGIS.Geoprocessing.IGPParameter pParam)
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
        /// check it is license for 3d 
        /// </summary>
        /// <returns></returns>
        public bool IsLicensed()
        {
            // Tries products in the order Advanced, Standard, Basic, Engine, Engine GeoDB and
            // ArcServer. It initializes the first one that reports 3D Analyst as available, checks
            // the extension out and returns true; it returns false if none does.
            bool checkFlag = false;
            esriLicenseStatus status = esriLicenseStatus.esriLicenseAvailable;

            IAoInitialize aoInit = new AoInitializeClass();

            // Check out the ArcGIS Desktop license.
            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkFlag = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkFlag = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkFlag = true;
            }

            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkFlag = true;
            }

            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkFlag = true;
            }

            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                checkFlag = true;
            }
            return checkFlag;
        }

        /// <summary>
        /// metadata of this tool
        /// </summary>
        public string MetadataFile
        {
            get
            {
                // The metadata XML is expected next to the tool's assembly on disk.
                string executingPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return System.IO.Path.Combine(executingPath, m_metadatafile);
            }
        }

        /// <summary>
        /// name of the tool
        /// </summary>
        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// parameter information for this tool
        /// </summary>
        public ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get
            {
                // The order of the Add calls below sets the indexes that Execute reads with
                // get_Element.
                IArray gpParameters = new ArrayClass();

                // parameter0 input features
                IGPParameterEdit3 inputMPFeature = new GPParameterClass();
                inputMPFeature.DataType = new GPFeatureLayerTypeClass();
                inputMPFeature.Value = new GPFeatureLayerClass();
                inputMPFeature.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputMPFeature.DisplayName = "Input Multipatch Features";
                inputMPFeature.Name = "input_multipatches";
                inputMPFeature.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // Limits the input to simple feature classes with multipatch geometry, so Execute
                // can cast every shape to IMultiPatch.
                IGPFeatureClassDomain pGPFcDomain = new GPFeatureClassDomainClass();
                pGPFcDomain.AddFeatureType(esriFeatureType.esriFTSimple);
                pGPFcDomain.AddType(esriGeometryType.esriGeometryMultiPatch);
                inputMPFeature.Domain = pGPFcDomain as IGPDomain;
                gpParameters.Add(inputMPFeature);

                // parameter1 input tin layer or raster layer
                IGPCompositeDataType compositeType = new GPCompositeDataTypeClass();
                IGPDataType tinLayer = new GPTinLayerTypeClass();
                IGPDataType rasterLayer = new GPRasterLayerTypeClass();
                compositeType.AddDataType(tinLayer);
                compositeType.AddDataType(rasterLayer);
                inputMPFeature = new GPParameterClass();
                inputMPFeature.DataType = compositeType as IGPDataType;
                // The initial empty value is a TIN layer.
                inputMPFeature.Value = new GPTinLayerClass();
                inputMPFeature.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputMPFeature.DisplayName = "Input TIN or Raster";
                inputMPFeature.Name = "input_tin_or_raster";
                inputMPFeature.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                gpParameters.Add(inputMPFeature);


                // Parameter2 offset value
                inputMPFeature = new GPParameterClass();
                inputMPFeature.DataType = new GPDoubleTypeClass();
                IGPDouble gpOffset = new GPDoubleClass();
                // Defaults to 0, so without input the only shift is the one that aligns each shape
                // with the surface.
                gpOffset.Value = 0.0;
                inputMPFeature.Value = gpOffset as IGPValue;
                inputMPFeature.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputMPFeature.DisplayName = "Offset value";
                inputMPFeature.Name = "offset_value";
                inputMPFeature.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                gpParameters.Add(inputMPFeature);

                // Parameter3 offset Field
                inputMPFeature = new GPParameterClass();
                inputMPFeature.DataType = new FieldTypeClass();
                inputMPFeature.Value = new FieldClass();
                inputMPFeature.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputMPFeature.DisplayName = "Offset Field";
                inputMPFeature.Name = "offset_field";
                inputMPFeature.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                IGPFieldDomain gpFld = new GPFieldDomainClass();
                gpFld.AddType(esriFieldType.esriFieldTypeInteger);
                gpFld.AddType(esriFieldType.esriFieldTypeSmallInteger);
                gpFld.AddType(esriFieldType.esriFieldTypeDouble);
                gpFld.AddType(esriFieldType.esriFieldTypeSingle);
                inputMPFeature.Domain = (IGPDomain)gpFld;
                // The dependency makes the field picker list the fields of the chosen input
                // features.
                inputMPFeature.AddDependency("input_multipatches");
                gpParameters.Add(inputMPFeature);

                // parameter4 auto offset value
                inputMPFeature = new GPParameterClass();
                inputMPFeature.DataType = new GPBooleanTypeClass();
                IGPBoolean gpBool = new GPBooleanClass();
                gpBool.Value = false;
                inputMPFeature.Value = gpBool as IGPValue;
                inputMPFeature.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputMPFeature.DisplayName = "Auto offset";
                inputMPFeature.Name = "auto_offset";
                inputMPFeature.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                gpParameters.Add(inputMPFeature);

                // outputparameter ,derive multipatch features
                IGPParameterEdit3 outputMPParameter = new GPParameterClass();
                outputMPParameter.DataType = new GPFeatureLayerTypeClass();
                outputMPParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputMPParameter.DisplayName = "Output Multipatches";
                outputMPParameter.Name = "output_multipatches";
                // Derived output: CloneDependency together with the dependency on
                // input_multipatches makes its schema a copy of the input, matching the in-place
                // edit.
                outputMPParameter.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                IGPSchema outputFeatureSchema = new GPFeatureSchemaClass();
                //set as dependant
                outputFeatureSchema.CloneDependency = true;
                outputMPParameter.Schema = outputFeatureSchema;
                outputMPParameter.AddDependency("input_multipatches");
                gpParameters.Add(outputMPParameter);

                return gpParameters;
            }
        }

        /// <summary>
        /// internal messages
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr"></param>
        /// <param name="Messages"></param>
        public void UpdateMessages(ESRI.ArcGIS.esriSystem.IArray paramvalues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
        }

        /// <summary>
        /// internal paramters update
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr"></param>
        public void UpdateParameters(ESRI.ArcGIS.esriSystem.IArray paramvalues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr)
        {
        }

        /// <summary>
        /// custom error messges
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="updateValues"></param>
        /// <param name="envMgr"></param>
        /// <returns></returns>
        public ESRI.ArcGIS.Geodatabase.IGPMessages Validate(ESRI.ArcGIS.esriSystem.IArray paramvalues, bool updateValues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
        {
            // Builds the parameter definitions on first use and then reuses the cached copy.
            if (m_Parameters == null)
                m_Parameters = ParameterInfo;

            // The update hook runs only when the framework asks for value updates, and it runs
            // before internal validation so that validation sees any updated values.
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);
            // InternalValidate checks the supplied values against the cached definitions, covering
            // their types, domains and required flags, and returns the messages the framework
            // shows.
            ESRI.ArcGIS.Geodatabase.IGPMessages messages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            UpdateMessages(paramvalues, envMgr, messages);

            return messages;
        }

        #endregion
    }
}
