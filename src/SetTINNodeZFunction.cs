/*
 * Runs as a geoprocessing tool that rewrites the Z values of TIN nodes from the attributes of
 * point features. Execute unpacks six positional parameters, opens the TIN and point source, and
 * checks that the chosen relate method has its distance or field. It then edits the TIN in one
 * edit session, matching each point to a node by index, by tag value, or by nearest node within a
 * distance. ParameterInfo defines the seven parameters whose positions Execute, UpdateParameters
 * and UpdateMessages read by index. Validate caches those definitions, toggles the optional
 * inputs, runs framework validation, then adds the tag-value check.
 */
using System;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;

using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using System.IO;
using ESRI.ArcGIS.DataSourcesRaster;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DDDAnalystSampleTools
{
    public class SetTINNodeZFunction : IGPFunction2
    {
        #region Private variables

        /// <summary>
        /// Parameter definitions built once from ParameterInfo by Validate and reused on later
        /// calls, so changes to ParameterInfo are seen only by a new instance.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Shared helper used by Execute, UpdateMessages and UpdateParameters to unpack values,
        /// open datasets and decode layers.
        /// </summary>
        private IGPUtilities m_GPUtilities;

        /// <summary>
        /// Tool name returned by Name and also used by FullName to look the function up in the
        /// factory, so both must agree with the factory's registration.
        /// </summary>
        private string m_ToolName = "SetTINNodeZ";
        /// <summary>
        /// Bare file name; MetadataFile resolves it against the folder of the executing assembly.
        /// </summary>
        private string m_metadatafile = "SetTINNodeZ.xml";

        #endregion

        #region Constructor

        public SetTINNodeZFunction()
        {
            // Created here because validation methods can run before Execute and all of them need
            // the utilities.
            m_GPUtilities = new GPUtilities();
        }

        #endregion

        #region IGPFunction2 Members

        public UID DialogCLSID
        {
            get
            {
                // Null selects the framework's default parameter dialog.
                return null;
            }
        }

        public string DisplayName
        {
            get
            {
                return "Set TIN Node Z";
            }
        }

        /// <summary>
        /// Parameter positions 0 to 5 must match the order in ParameterInfo: TIN, points, Z field,
        /// relate method, distance, relate field.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            IGPParameter pGPParam;

            pGPParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue inTinValue = m_GPUtilities.UnpackGPValue(pGPParam);

            pGPParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue inFClassValue = m_GPUtilities.UnpackGPValue(pGPParam);

            pGPParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue inZFieldValue = m_GPUtilities.UnpackGPValue(pGPParam);

            pGPParam = (IGPParameter)paramvalues.get_Element(3);
            IGPValue relateValue = m_GPUtilities.UnpackGPValue(pGPParam);

            pGPParam = (IGPParameter)paramvalues.get_Element(4);
            IGPValue distValue = m_GPUtilities.UnpackGPValue(pGPParam);

            pGPParam = (IGPParameter)paramvalues.get_Element(5);
            IGPValue relateFieldValue = m_GPUtilities.UnpackGPValue(pGPParam);

            // Stays -1 unless a distance is supplied; the proximity branch is only reached after
            // the check below guarantees one.
            double maxDist = -1;
            string relateMethod;

            // Field indices stay -1 when their lookup is skipped or the name is not found.
            int zField = -1;
            int relField = -1;

            ITinAdvanced2 tin = null;
            ITinEdit tinEdit = null;
            IFeatureClass pFClass = null;
            IQueryFilter pFilter = null;
            IFeatureCursor inCursor = null;
            ISpatialReference pinSR = null;
            IGPEnvironment pGPEnvironment = null;
            IGPExtent pGPextent = null;
            IEnvelope extent = null;
            Envelope limitextent = null;
            esriGPExtentEnum pGPExtEnum;
            IGPValue Aoi_env = null;

            IStepProgressor pStepPro = null;

            // Set before the deliberate throws so the catch block does not add a second, empty
            // error message.
            bool propertyError = false;

            //Make the tin advanced2.
            try
            {
                //TIN or TIN layer.
                if (inTinValue is DETin)
                    tin = (ITinAdvanced2)m_GPUtilities.OpenDataset(inTinValue);
                else
                    tin = (ITinAdvanced2)((ITinLayer)m_GPUtilities.DecodeLayer(inTinValue)).Dataset;

                //Feature class or feature layer
                if (inFClassValue is DEFeatureClass)
                    pFClass = (IFeatureClass)m_GPUtilities.OpenDataset(inFClassValue);
                else
                    m_GPUtilities.DecodeFeatureLayer(inFClassValue, out pFClass, out pFilter);

                // The Z field index is looked up only when the relate method value is present;
                // otherwise zField keeps -1.
                if (!relateValue.IsEmpty())
                {
                    string fieldname = inZFieldValue.GetAsText();
                    zField = pFClass.FindField(fieldname);
                }

                // Holds one of the coded values PROXIMITY, NODE, TAGFIRST or TAGALL, and selects
                // both the checks below and the switch branch.
                relateMethod = ((IGPString)relateValue).Value;

                if (!relateFieldValue.IsEmpty())
                {
                    string relfieldname = relateFieldValue.GetAsText();
                    relField = pFClass.FindField(relfieldname);
                }

                if (!distValue.IsEmpty())
                {
                    maxDist = ((IGPDouble)distValue).Value;
                }

                //Extent
                pGPEnvironment = envMgr.FindEnvironment("extent");
                // The extent environment can arrive either as an IGPExtent or as a GPEnvelope, so
                // each form is handled separately.
                Aoi_env = pGPEnvironment.Value;
                if (Aoi_env is IGPExtent)
                {
                    pGPextent = (IGPExtent)Aoi_env;
                    extent = pGPextent.GetExtent(out pGPExtEnum);
                    // Only an explicit extent value with non-empty text produces limitextent;
                    // other extent kinds leave it null.
                    if (pGPExtEnum == esriGPExtentEnum.esriGPExtentValue)
                    {
                        if (!((IGPValue)pGPextent).GetAsText().Equals(String.Empty))
                        {
                            // The bounds are copied into a new Envelope so limitextent is an
                            // object owned and released by this method.
                            limitextent = new Envelope();
                            limitextent.XMin = extent.XMin;
                            limitextent.XMax = extent.XMax;
                            limitextent.YMin = extent.YMin;
                            limitextent.YMax = extent.YMax;
                        }
                    }
                }
                else if (Aoi_env is GPEnvelope)
                {
                    // For the envelope form the utilities resolve the extent; a null result leaves
                    // limitextent null.
                    extent = ((IGPUtilities2)m_GPUtilities).GetExtent(Aoi_env, out pGPExtEnum);
                    if (extent != null)
                    {
                        limitextent = new Envelope();
                        limitextent.XMin = extent.XMin;
                        limitextent.XMax = extent.XMax;
                        limitextent.YMin = extent.YMin;
                        limitextent.YMax = extent.YMax;
                    }
                }

                //inclusive property checks
                if (relateMethod == "PROXIMITY" && distValue.IsEmpty())
                {
                    propertyError = true;
                    Messages.AddError(100, "Relate method set to 'Proximity' but distance not set.");
                    throw new Exception();
                }
                if (relateMethod != "PROXIMITY" && relateFieldValue.IsEmpty())
                {
                    propertyError = true;
                    Messages.AddError(100, "Relate method set to use a field but field not set.");
                    throw new Exception();
                }

                // The range is the number of features the filter selects, so a layer with a
                // selection or definition query sizes the bar to that subset.
                pStepPro = (IStepProgressor)TrackCancel.Progressor;
                pStepPro.StepValue = 1;
                pStepPro.MaxRange = pFClass.FeatureCount(pFilter);
                pStepPro.Show();

                tinEdit = (ITinEdit)tin;
                // Editing starts before the cursor opens, so every branch below writes into the
                // same session and the catch block can discard it.
                tinEdit.StartEditing();
                // A non-recycling cursor hands back a separate feature object on each call.
                inCursor = pFClass.Search(pFilter, false);
                IFeature inFeat = inCursor.NextFeature();

                switch (relateMethod)
                {
                    case "NODE":
                        while (inFeat != null)
                        {
                            double nodeZ = Convert.ToDouble(inFeat.get_Value(zField));
                            // The relate field value is used directly as the TIN node index; a
                            // string field must therefore hold digits for Convert.ToInt32 to
                            // succeed.
                            int nodeIndex = Convert.ToInt32(inFeat.get_Value(relField));
                            tinEdit.SetNodeZ(nodeIndex, nodeZ);
                            // A cancel ends the loop, but control still reaches StopEditing(true),
                            // so changes made before the cancel are saved.
                            if (!TrackCancel.Continue())
                                break;
                            inFeat = inCursor.NextFeature();
                        }
                        break;
                    case "TAGFIRST":
                    case "TAGALL":
                        while (inFeat != null)
                        {
                            double tagZ = Convert.ToDouble(inFeat.get_Value(zField));
                            int tagValue = Convert.ToInt32(inFeat.get_Value(relField));
                            // Each feature scans the node range from 5 up to and including
                            // NodeCount, so the work grows with features times nodes; for example
                            // 100 points on a 10000-node TIN make about a million tag reads.
                            for (int j = 5; j <= tin.NodeCount; j++)
                            {
                                if (tin.GetNodeTagValue(j) == tagValue)
                                {
                                    tinEdit.SetNodeZ(j, tagZ);
                                    // TAGFIRST stops at the first node carrying the tag, so only
                                    // the lowest matching index changes; TAGALL keeps scanning and
                                    // gives every node with that tag the same Z.
                                    if (relateMethod == "TAGFIRST")
                                        break;
                                }
                            }
                            if (!TrackCancel.Continue())
                                break;
                            inFeat = inCursor.NextFeature();
                        }
                        break;
                    case "PROXIMITY":
                        // One node object is reused for every query and released once after the
                        // loop, rather than allocating a node per feature.
                        ITinNode node = new TinNodeClass();
                        double xypart = (-1);
                        while (inFeat != null)
                        {
                            IPoint inPoint = (IPoint)inFeat.Shape;
                            // Fills node with the nearest TIN node and writes the planar distance
                            // to it into xypart.
                            tin.QueryNearestNode(inPoint, node, ref xypart);
                            // The comparison is inclusive: with the default 0.01, a point exactly
                            // 0.01 away still updates its nearest node, while one 0.011 away is
                            // skipped.
                            if (xypart <= maxDist)
                            {
                                double proxZ = Convert.ToDouble(inFeat.get_Value(zField));
                                // When several points share the same nearest node, the last one
                                // read sets its Z.
                                tinEdit.SetNodeZ(node.Index, proxZ);
                            }
                            //Check cancel
                            if (!TrackCancel.Continue())
                                break;
                            inFeat = inCursor.NextFeature();
                        }
                        Marshal.ReleaseComObject(node);
                        break;
                }

                // Passing true saves the edits; this is the only place on the success path where
                // the session ends.
                tinEdit.StopEditing(true);
                // Released and nulled here so the finally block does not release it a second time.
                Marshal.ReleaseComObject(pFClass);
                pFClass = null;
                return;
            }

            catch (Exception ex)
            {
                // The session is ended without saving only if it was started, so a failure while
                // opening inputs needs no edit cleanup.
                if (tinEdit != null && tinEdit.IsInEditMode)
                    tinEdit.StopEditing(false);
                if (!propertyError)
                    Messages.AddError(100, ex.Message);
                // A new exception is thrown so the geoprocessor marks the run as failed; the
                // detailed text travels in Messages, not in this exception.
                throw new Exception();
            }
            finally
            {
                // Each COM object is released only if it was assigned, so this block holds up for
                // failures at any stage. pFClass is set to null after its release on a successful
                // return, so it is released once on every path.
                if (tin != null)
                    Marshal.ReleaseComObject(tin);
                if (pFClass != null)
                    Marshal.ReleaseComObject(pFClass);
                if (inCursor != null)
                    Marshal.ReleaseComObject(inCursor);
                if (pinSR != null)
                    Marshal.ReleaseComObject(pinSR);
                if (pFilter != null)
                    Marshal.ReleaseComObject(pFilter);
                if (pStepPro != null)
                    Marshal.ReleaseComObject(pStepPro);
                if (pGPEnvironment != null)
                    Marshal.ReleaseComObject(pGPEnvironment);
                if (pGPextent != null)
                    Marshal.ReleaseComObject(pGPextent);
                if (extent != null)
                    Marshal.ReleaseComObject(extent);
                if (limitextent != null)
                    Marshal.ReleaseComObject(limitextent);
            }
        }

        public IName FullName
        {
            get
            {
                // The function name comes from the tool factory keyed by m_ToolName, so the tool
                // is addressed by the same name the factory registers.
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)functionFactory.GetFunctionName(m_ToolName);
            }
        }

        public object GetRenderer(IGPParameter pParam)
        {
            // Null leaves the display of every parameter to the framework.
            return null;
        }

        public int HelpContext
        {
            get
            {
                return 0;
            }
        }

        public string HelpFile
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the product levels from Advanced down through Standard, Basic, Engine,
        /// EngineGeoDB and ArcServer; the first level at which the 3D Analyst extension is
        /// available is initialized and the extension checked out.
        /// </summary>
        public bool IsLicensed()
        {
            // Stays false when no listed product offers the extension, and in that case nothing is
            // initialized or checked out.
            bool isAvailable = false;

            esriLicenseStatus licenseStatus = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInitialize = new AoInitializeClass();
            if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isAvailable = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isAvailable = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isAvailable = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isAvailable = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isAvailable = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isAvailable = true;
            }

            return isAvailable;
        }

        public string MetadataFile
        {
            get
            {
                // Resolves the metadata file next to the deployed assembly, so the XML must ship
                // in the same folder as the DLL.
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Path.Combine(dir, m_metadatafile);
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
                // The order in which parameters are added fixes the indices that Execute,
                // UpdateParameters and UpdateMessages read with get_Element.
                IArray array = new ArrayClass();

                //0 - Input TIN
                var inTinParam = new GPParameterClass() as IGPParameterEdit3;
                inTinParam.DataType = new GPTinLayerType();
                inTinParam.Value = (IGPValue)new GPTinLayer();
                inTinParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inTinParam.DisplayName = "Input TIN";
                inTinParam.Name = "input_tin";
                inTinParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(inTinParam);

                //1 - Input Feature Class
                var inClassParam = new GPParameterClass() as IGPParameterEdit3;
                inClassParam.DataType = new GPFeatureLayerType();
                inClassParam.Value = (IGPValue)new GPFeatureLayer();
                inClassParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inClassParam.DisplayName = "Input Point Features";
                inClassParam.Name = "input_points";
                inClassParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                IGPFeatureClassDomain pipInDom = new GPFeatureClassDomainClass();
                // The domain limits the input to simple point features, which the proximity branch
                // relies on when it casts each shape to IPoint.
                pipInDom.AddFeatureType(esriFeatureType.esriFTSimple);
                pipInDom.AddType(esriGeometryType.esriGeometryPoint);
                inClassParam.Domain = (IGPDomain)pipInDom;
                array.Add(inClassParam);

                //2 - z field
                var inZParam = new GPParameterClass() as IGPParameterEdit3;
                inZParam.DataType = new FieldType();
                inZParam.Value = (IGPValue)new Field();
                inZParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inZParam.DisplayName = "Z Field";
                inZParam.Name = "z_field";
                inZParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                IGPFieldDomain zFieldDomain = new GPFieldDomainClass();
                zFieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                zFieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                zFieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                zFieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                inZParam.Domain = (IGPDomain)zFieldDomain;
                // The dependency lets the field list be filled from the chosen point features.
                inZParam.AddDependency("input_points");
                array.Add(inZParam);

                //3 - Relate Method
                IGPCodedValueDomain relateMethod = new GPCodedValueDomainClass();
                relateMethod.AddStringCode("PROXIMITY", "Proximity");
                relateMethod.AddStringCode("NODE", "Node index field");
                relateMethod.AddStringCode("TAGFIRST", "Tag value field - first match");
                relateMethod.AddStringCode("TAGALL", "Tag value field - all matches");
                //
                IGPParameterEdit3 relateMthdParam = new GPParameterClass();
                relateMthdParam.DataType = new GPVariantType();
                relateMthdParam.Domain = (IGPDomain)relateMethod;
                // The default is the first coded value added, PROXIMITY, so the distance parameter
                // is enabled at first.
                relateMthdParam.Value = relateMethod.get_Value(0);
                relateMthdParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                relateMthdParam.DisplayName = "Relate Method";
                relateMthdParam.Name = "relate_method";
                relateMthdParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(relateMthdParam);

                //4 - Maximum Proximity Distance
                IGPParameterEdit3 proxParam = new GPParameterClass();
                proxParam.DataType = new GPDoubleType();
                proxParam.Value = (IGPValue)new GPDouble();
                proxParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                proxParam.DisplayName = "Maximum Proximity Distance";
                proxParam.Name = "maximum_proximity_distance";
                proxParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                IGPDomain proxDomain = new GPNumericDomainClass();
                ((IGPNumericDomain)proxDomain).LowLimit = 0;
                ((IGPNumericDomain)proxDomain).LowLimitInclusive = false;
                proxParam.Domain = proxDomain;
                IGPValue proxValue = new GPDoubleClass();
                ((IGPDouble)proxValue).Value = 0.01;
                proxParam.Value = proxValue;
                array.Add(proxParam);

                //5 - relate field
                IGPParameterEdit3 nodeFieldParam = new GPParameterClass();
                nodeFieldParam.DataType = new FieldType();
                nodeFieldParam.Value = (IGPValue)new Field();
                nodeFieldParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                nodeFieldParam.DisplayName = "Relate Field";
                nodeFieldParam.Name = "relate_field";
                nodeFieldParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                //
                IGPFieldDomain nodeFieldDom = new GPFieldDomainClass();
                nodeFieldDom.AddType(esriFieldType.esriFieldTypeInteger);
                nodeFieldDom.AddType(esriFieldType.esriFieldTypeSmallInteger);
                // String and OID fields are accepted along with integers; Execute converts the
                // value with Convert.ToInt32 whatever its type.
                nodeFieldDom.AddType(esriFieldType.esriFieldTypeOID);
                nodeFieldDom.AddType(esriFieldType.esriFieldTypeString);
                nodeFieldParam.Domain = (IGPDomain)nodeFieldDom;
                nodeFieldParam.AddDependency("input_points");
                array.Add(nodeFieldParam);

                //6 - Output TIN
                var outTinParam = new GPParameterClass() as IGPParameterEdit3;
                outTinParam.DataType = new DETinType();
                outTinParam.Value = (IGPValue)new GPTinLayer();
                outTinParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outTinParam.DisplayName = "Output TIN";
                outTinParam.Name = "output_tin";
                // Derived output that depends on input_tin, so the edited input TIN is reported as
                // the result; no new TIN is written.
                outTinParam.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                outTinParam.AddDependency("input_tin");
                array.Add(outTinParam);

                return array;
            }
        }

        /// <summary>
        /// Adds an error to the relate method parameter when a tag method is chosen but the TIN has
        /// no tag values, which blocks the run before Execute.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            IGPParameter pGPParam;
            pGPParam = (IGPParameter)paramvalues.get_Element(3);
            IGPValue relateValue = m_GPUtilities.UnpackGPValue(pGPParam);
            
            string relateMethod = ((IGPString)relateValue).Value;
            // Contains("TAG") covers both TAGFIRST and TAGALL, so either triggers the tag check.
            if (relateMethod.Contains("TAG"))
            {
                pGPParam = (IGPParameter)paramvalues.get_Element(0);
                IGPValue inTinValue = m_GPUtilities.UnpackGPValue(pGPParam);

                //TIN or TIN layer.
                ITinAdvanced2 tin;
                // The TIN is opened on every validation pass for a tag method and released right
                // after the check.
                if (inTinValue is DETin)
                    tin = (ITinAdvanced2)m_GPUtilities.OpenDataset(inTinValue);
                else
                    tin = (ITinAdvanced2)((ITinLayer)m_GPUtilities.DecodeLayer(inTinValue)).Dataset;

                if (!tin.HasNodeTagValues)
                {
                    ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "TIN does not have node tag values.", 3, Messages);
                }
                Marshal.ReleaseComObject(tin);

            }
        }

        /// <summary>
        /// Enables the distance parameter only for PROXIMITY and the relate field only for the
        /// other methods, matching the checks Execute makes.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter pGPParam;
            pGPParam = (IGPParameter)paramvalues.get_Element(3);
            IGPValue relateValue = m_GPUtilities.UnpackGPValue(pGPParam);
            string relateMethod = ((IGPString)relateValue).Value;

            IGPParameterEdit pParam = (IGPParameterEdit)paramvalues.get_Element(4);
                pParam.Enabled = (relateMethod == "PROXIMITY") ? true : false;
            IGPParameterEdit pParam2 = (IGPParameterEdit)paramvalues.get_Element(5);
                pParam2.Enabled = (relateMethod != "PROXIMITY") ? true : false;
        }

        /// <summary>
        /// The order matters: parameters are toggled first, framework validation runs on the
        /// updated set, then the tag-value message is added to that result.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Initialize the output parameters
            if (m_Parameters is null)
                m_Parameters = ParameterInfo;

            // Update the parameters flagged as derived
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            // Get the array of validation messages from the geoprocessor
            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            //Now go ahead and checked for tag values
            UpdateMessages(paramvalues, envMgr, validateMsgs);
            // Messages returned here are what the framework shows against each parameter before
            // the tool can run.
            return validateMsgs;
        }

        #endregion


    }
}
