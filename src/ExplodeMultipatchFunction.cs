/*
 * Reads the features of a multipatch layer or feature class and writes a new multipatch feature
 * class that holds one feature per part, with each Triangles part split into one feature per
 * triangle. ParameterInfo defines the two parameters, input features at index 0 and the output
 * class at index 1. Validate caches that definition, fills a default output path through
 * UpdateParameters, and then runs the framework checks. Execute unpacks the same two indexes,
 * replaces any existing output, creates the class with the input's spatial reference, and streams
 * the parts through a buffered insert cursor while stepping the progressor once per input feature.
 * IsLicensed checks out 3D Analyst under the first product level that reports it available.
 */
using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using System.Reflection;
using System.IO;

namespace DDDAnalystSampleTools
{
    public class ExplodeMultipatchFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter definitions cached by the first Validate call and passed back to
        /// InternalValidate on each later call.
        /// </summary>
        IArray m_Parameters;
        /// <summary>
        /// One utilities object is shared by Execute, UpdateParameters and Validate for unpacking
        /// values, opening data and validating.
        /// </summary>
        IGPUtilities m_GPUtilities;
        /// <summary>
        /// Tool name returned by Name, passed to the function factory in FullName and used for
        /// default output naming, so the factory must know this same string.
        /// </summary>
        string m_ToolName = "ExplodeMultipatch";
        string m_metadatafile = "ExplodeMultipatch.xml";

        public ExplodeMultipatchFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();

        }

        #region IGPFunction2 Members

        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "Explode Multipatch"; }
        }

        public void Execute(IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // Parameter indexes 0 and 1 must match the order in which ParameterInfo adds them.
            IGPParameter inputFCParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inputFC = m_GPUtilities.UnpackGPValue(inputFCParam);
            IGPParameter outputFCParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outputFC = m_GPUtilities.UnpackGPValue(outputFCParam);

            IFeatureClass pFC;
            IQueryFilter pQF = null;
            ISpatialReference pSpatialReference = null;
            IGPEnvironment pEnv = null;
            IGPExtent pGPExtent = null;
            IEnvelope pEnv1 = null;
            IEnvelope pEnv2 = null;
            esriGPExtentEnum enum1;
            IGPValue pValue = null;
            IProgressor pProgressor = null;
            bool bComClassExceptionCaught = false;

            try
            {
                // A catalog feature class is opened directly and pQF stays null, so every row is
                // read. A layer yields its feature class plus its query filter, and that filter
                // then drives both the progress count and the search.
                if (inputFC is DEFeatureClass)
                    pFC = (IFeatureClass)m_GPUtilities.OpenDataset(inputFC);
                else
                    m_GPUtilities.DecodeFeatureLayer(inputFC, out pFC, out pQF);

                //
                // Clip first if extent is used
                //
                pEnv = envMgr.FindEnvironment("extent");
                // The extent environment's value is handled in two ways. An IGPExtent gives bounds
                // only when its type is an explicit value with non-empty text. A GPEnvelope is
                // resolved through IGPUtilities2. In both branches only X and Y bounds are copied
                // into the new envelope pEnv2, so no Z range is carried over.
                pValue = pEnv.Value;
                if (pValue is IGPExtent)
                {
                    pGPExtent = (IGPExtent)pValue;
                    pEnv1 = pGPExtent.GetExtent(out enum1);
                    if (enum1 == esriGPExtentEnum.esriGPExtentValue && !((IGPValue)pGPExtent).GetAsText().Equals(""))
                    {
                        pEnv2 = new EnvelopeClass();
                        pEnv2.XMin = pEnv1.XMin;
                        pEnv2.XMax = pEnv1.XMax;
                        pEnv2.YMin = pEnv1.YMin;
                        pEnv2.YMax = pEnv1.YMax;
                    }
                }
                else if (pValue is GPEnvelope)
                {
                    IEnvelope pExt;
                    esriGPExtentEnum extentType;
                    pExt = ((IGPUtilities2)m_GPUtilities).GetExtent(pValue, out extentType);
                    if (pExt != null)
                    {
                        pEnv2 = new EnvelopeClass();
                        pEnv2.XMin = pExt.XMin;
                        pEnv2.XMax = pExt.XMax;
                        pEnv2.YMin = pExt.YMin;
                        pEnv2.YMax = pExt.YMax;
                    }
                }
                //
                // delete the existing data if overwrite is on
                //
                if (m_GPUtilities.Exists(outputFC))
                    m_GPUtilities.Delete(outputFC);

                // create the feature class
                IDataElement outputDE = outputFC as IDataElement;
                // Name is the bare class name used to create and reopen the class. The catalog
                // path below decides which workspace, and whether a feature dataset, will hold it.
                string sFCName = outputDE.Name;
                string sPath = outputDE.GetPath();
                IFeatureClassName pFCName = (IFeatureClassName)((IGPUtilities)new GPUtilitiesClass()).CreateFeatureClassName(outputDE.CatalogPath);
                IFeatureWorkspace pFWS = (IFeatureWorkspace)((IName)((IDatasetName)pFCName).WorkspaceName).Open();
                // The output takes the input's spatial reference. This object is released in the
                // finally block.
                pSpatialReference = ((IGeoDataset)pFC).SpatialReference;
                dbUtilFunctions.dbUtil du = new dbUtilFunctions.dbUtil();
                // A null feature dataset name means the class goes straight into the workspace.
                // Only that branch passes the spatial reference to the helper.
                if (pFCName.FeatureDatasetName == null)
                {
                    // non-FD
                    du.CreateFeatureClassWS(pFWS, sFCName, esriGeometryType.esriGeometryMultiPatch, false, true, pSpatialReference, -1);
                }
                else
                {
                    // FD
                    IFeatureDataset pFD = (IFeatureDataset)((IName)pFCName.FeatureDatasetName).Open();
                    du.CreateFeatureClassDS(pFD, sFCName, esriGeometryType.esriGeometryMultiPatch, false, true, -1);
                }
                // The new class is reopened by name through the workspace in both branches, so
                // sFCName must match the name the helper created.
                IFeatureClass pNewFC = pFWS.OpenFeatureClass(sFCName);
                // The insert cursor is opened with buffering on, so rows may
                // only be written when the cursor is flushed or released.
                IFeatureCursor outputCursor = pNewFC.Insert(true);
                // This single buffer is reused for every insert; only its Shape is assigned before
                // each InsertFeature call.
                IFeatureBuffer pFeatureBuffer = pNewFC.CreateFeatureBuffer();

                //load data in bulk
                IFeatureClassLoad pFCLoad = null;
                // Load-only mode is switched on only for classes that support IFeatureClassLoad;
                // otherwise features are inserted normally.
                if (pNewFC is IFeatureClassLoad)
                {
                    pFCLoad = (IFeatureClassLoad)pNewFC;
                    pFCLoad.LoadOnlyMode = true;
                }

                // Progress counts input features, not output parts. MaxRange uses the same filter
                // as the search, so a layer filtered to 40 rows gives 40 steps however many parts
                // they hold.
                pProgressor = TrackCancel.Progressor;
                ((IStepProgressor)pProgressor).StepValue = 1;
                ((IStepProgressor)pProgressor).MaxRange = pFC.FeatureCount(pQF);
                pProgressor.Show();

                //iterate through the input feature class, Explode the Multipatch
                IFeatureCursor pIFC = pFC.Search(pQF, false);
                IFeature pIFeat = pIFC.NextFeature();

                while (pIFeat != null)
                {
                    // The cast yields null for a missing shape or one that is not a geometry
                    // collection. The loop condition then skips it, but progress still steps and
                    // the cancel check still runs.
                    ESRI.ArcGIS.Geometry.IGeometryCollection mpGeometryCol = pIFeat.Shape as IGeometryCollection;
                    // One input feature with N parts writes N output features, or more when a part
                    // is a Triangles part; a feature with no shape writes none.
                    for (int partIndex = 0; mpGeometryCol != null && partIndex < mpGeometryCol.GeometryCount; partIndex++)
                    {
                        // get a part
                        ESRI.ArcGIS.Geometry.IGeometryCollection newGeometryCol;
                        // Parts are read in index order, so output features follow input part
                        // order. For example, a feature with two plain parts and a Triangles part
                        // of 9 points writes 2 + 3 = 5 features.
                        IGeometry pGeom = mpGeometryCol.get_Geometry(partIndex);
                        // If the geometry is a Triangles part, it needs to be exploded into individual triangles
                        if (pGeom.GeometryType == esriGeometryType.esriGeometryTriangles)
                        {
                            // Every three consecutive vertices form one triangle. For example, 6
                            // points give two features, built from points 0 to 2 and from points 3
                            // to 5.
                            IPointCollection ringPoints = pGeom as IPointCollection;
                            for (int count = 0; count < ringPoints.PointCount; count += 3)
                            {
                                IPointCollection triPoints = new TrianglesClass();
                                for (int vertex = 0; vertex < 3; vertex++)
                                {
                                    // Each vertex is cloned before AddPoint so that the new
                                    // triangle is built from its own point objects.
                                    IClone tempClone = ringPoints.get_Point(count + vertex) as IClone;
                                    triPoints.AddPoint(tempClone.Clone() as IPoint);
                                }
                                // Each triangle gets a fresh single-part multipatch, so every
                                // output feature holds exactly one part.
                                newGeometryCol = new MultiPatchClass();
                                newGeometryCol.AddGeometry(triPoints as IGeometry);
                                pFeatureBuffer.Shape = newGeometryCol as IGeometry;
                                outputCursor.InsertFeature(pFeatureBuffer);
                            }
                        }
                        else
                        {
                            // Otherwise the geometry is single-part and can be inserted into the feature class as is
                            newGeometryCol = new MultiPatchClass();
                            // Any other part type is wrapped unchanged in a fresh multipatch.
                            newGeometryCol.AddGeometry(pGeom);
                            pFeatureBuffer.Shape = newGeometryCol as IGeometry;
                            outputCursor.InsertFeature(pFeatureBuffer);
                        }
                    }
                    ((IStepProgressor)pProgressor).Step();
                    // if TrackCancel.Continue returns false, terminate the operation
                    if (TrackCancel.Continue() == false)
                        break;

                    // After a cancel the loop exits before this call, but load-only mode is still
                    // reset and the cleanup below still runs.
                    pIFeat = pIFC.NextFeature();
                }
                // Load-only mode is turned off once the inserts end and before the cursor and
                // class are released.
                if (pFCLoad != null)
                    pFCLoad.LoadOnlyMode = false;

                // clean up
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pIFC);
                // The input class, buffer, cursor, new class and workspace are released here on
                // the success path. The cursor is released before the class that owns it.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pFC);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pFeatureBuffer);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(outputCursor); // must release or can't edit the newly created shapefile
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pNewFC);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pFWS);
                return;
            }
            catch (Exception ex) // any uncaught exceptions
            {
                // so we don't double report errors
                if (!bComClassExceptionCaught)
                    Messages.AddError(100, ex.Message);

                // The error text has already been added to Messages with code 100, and the
                // framework reads it there. The new exception only marks the run as failed.
                throw new Exception();
            }
            finally
            {
                //release internal objects
                if (pSpatialReference != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pSpatialReference);
                // Objects that may have been set before a failure are released here whether
                // Execute succeeds or throws. The null checks cover failures that happen before
                // they are assigned.
                if (pQF != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pQF);
                if (pProgressor != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pProgressor);
                if (pEnv != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnv);
                if (pGPExtent != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pGPExtent);
                if (pEnv1 != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnv1);
                if (pEnv2 != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnv2);
            }
        }

        public IName FullName
        {
            get
            {
                // The function name comes from the project's factory looked up by m_ToolName, so
                // renaming the tool requires the factory to match.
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

        public bool IsLicensed()
        {
            // Determine if a 3D Analyst extension is present.
            bool bHasLicensed = false;
            // The status to match is "available". Any other status moves the check on to the next
            // product level.
            esriLicenseStatus status = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize pInit = new AoInitializeClass();

            // Check for Advanced or Standard licenses first.
            if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                // Product levels are tried in the order Advanced, Standard, Basic, Engine,
                // EngineGeoDB and ArcServer. The first one whose 3D Analyst extension is available
                // is initialized and the extension checked out, and the remaining levels are
                // skipped.
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bHasLicensed = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bHasLicensed = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bHasLicensed = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bHasLicensed = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bHasLicensed = true;
            }
            //ArcServer
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bHasLicensed = true;
            }

            // False when no level reports the extension available. In that case nothing is
            // initialized.
            return bHasLicensed;
        }

        public string MetadataFile
        {
            get
            {
                // The metadata file is expected beside the executing assembly, giving a path of
                // the form <assembly folder>\ExplodeMultipatch.xml.
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Path.Combine(path, m_metadatafile);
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
                // A new array of parameter objects is built on every read. Validate keeps only the
                // first one it gets.
                IArray pParameters = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // 0 - input_features
                IGPParameterEdit3 param0 = new GPParameterClass();
                param0.DataType = new GPFeatureLayerTypeClass() as IGPDataType;
                param0.Value = new GPFeatureLayerClass();
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Input Multipatch Features";
                param0.Name = "input_multipatch_features";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // The domain accepts only simple features with multipatch geometry, so other
                // geometry or feature types cannot be chosen as input.
                IGPFeatureClassDomain domain = new GPFeatureClassDomainClass();
                domain.AddFeatureType(esriFeatureType.esriFTSimple);
                domain.AddType(esriGeometryType.esriGeometryMultiPatch);
                param0.Domain = (IGPDomain)domain;
                pParameters.Add(param0);
                // 1 - output_feature_class
                IGPParameterEdit3 param1 = new GPParameterClass();
                // The output is a catalog feature class with direction Output. Execute reads its
                // catalog path to decide where to create the class.
                param1.DataType = new DEFeatureClassTypeClass();
                param1.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                param1.DisplayName = "Output Multipatch Feature Class";
                param1.Name = "output_multipatch_feature_class";
                param1.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                pParameters.Add(param1);

                return pParameters;
            }
        }

        /// <summary>
        /// Adds nothing, so the messages returned by Validate are exactly those produced by
        /// InternalValidate.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }

        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // populate the output derived feature class based on the estimate for a shapefile workspace
            IGPParameter inputParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue paramInput1 = m_GPUtilities.UnpackGPValue(inputParam);
            IGPParameter outputFCParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue paramOutput = m_GPUtilities.UnpackGPValue(outputFCParam);

            // A default is generated only when the user has not edited the output and it is still
            // empty, so a typed path is never overwritten.
            if (!outputFCParam.Altered && paramOutput.IsEmpty())
            {
                // first determine the workspace type
                IDataElement pDE = (IDataElement)pEnvMgr.FindEnvironment("scratchWorkspace").Value;

                // A scratch workspace with an empty path, or one that is a folder, selects "shp",
                // which gives the default name a shapefile extension. Any other workspace type
                // leaves the extension empty.
                string sWSType = "";
                if (pDE.GetPath() == "")
                    sWSType = "shp";
                else if (pDE.Type == "DEFolder")
                    sWSType = "shp";
                else
                    sWSType = "";

                // This function will return a full path name with the correct name extension for the shapefile workspaces
                IGPValue derivedFCValue = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, this.Name, outputFCParam, paramInput1, sWSType, 27);
                // Packing writes the generated value back into the output parameter. Execute later
                // unpacks that value as the output location.
                m_GPUtilities.PackGPValue(derivedFCValue, outputFCParam);
            }
        }

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // The parameter definition is built on the first call only and reused on every later
            // call.
            if (m_Parameters == null) // First time through.
                m_Parameters = ParameterInfo;

            // Call UpdateParameters
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            // Call InternalValidate to check for Schema lock, {required} parameters, and other errors.
            IGPMessages errors = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // Call UpdateMessages
            UpdateMessages(paramvalues, envMgr, errors);

            // The messages object comes from InternalValidate and is returned unchanged, because
            // UpdateMessages adds nothing to it.
            return errors;
        }
        #endregion
    }
}
