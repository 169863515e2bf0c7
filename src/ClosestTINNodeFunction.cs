/*
 * Writes, into each point of a feature class or layer, the index and/or elevation of the nearest
 * node of a TIN, as a geoprocessing tool for the ESRI framework. ParameterInfo fixes the order of
 * five inputs and one derived output, and Execute, UpdateParameters and UpdateMessages all read
 * parameters by that position. During validation, Validate first lets UpdateParameters add any new
 * fields to the output schema, then runs the framework's own checks, then lets UpdateMessages add
 * warnings about fields that already exist. Execute opens the TIN and points, creates missing
 * fields, puts the TIN in edit mode and walks an update cursor over the points, writing node
 * values or fallback values depending on the optional maximum distance.
 */
using System;
using System.Reflection;
using System.IO;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.DataSourcesFile;
using dbUtilFunctions;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Geoprocessing tool that fills index and Z fields on the input points from their nearest TIN
    /// nodes, editing the point data in place rather than writing a new feature class.
    /// </summary>
    public class ClosestTINNodeFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter definitions cached by Validate on its first call and reused by every later
        /// call.
        /// </summary>
        IArray m_Parameters;
        /// <summary>
        /// Created once in the constructor and used by every method to unpack parameter values,
        /// open datasets and look up fields.
        /// </summary>
        IGPUtilities m_GPUtilities;

        /// <summary>
        /// Serves both as Name and as the key FullName passes to the function factory, so the two
        /// must match the factory's registration.
        /// </summary>
        private string m_ToolName = "ClosestTINNode";
        /// <summary>
        /// File name only; MetadataFile resolves it next to the executing assembly.
        /// </summary>
        private string m_metadatafile = "ClosestTINNode.xml";

        public ClosestTINNodeFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region IGPFunction2 Members

        /// <summary>
        /// Null means the framework shows its default dialog for this tool.
        /// </summary>
        public ESRI.ArcGIS.esriSystem.UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "Closest TIN Node"; }
        }

        /// <summary>
        /// Reads parameters by position 0 to 4 in the order ParameterInfo builds them: TIN, points,
        /// index field name, Z field name, maximum distance.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            IGPParameter inputTINVar = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inputTIN = m_GPUtilities.UnpackGPValue(inputTINVar);

            IGPParameter inputPointsVar = paramvalues.get_Element(1) as IGPParameter;
            IGPValue inputPoints = m_GPUtilities.UnpackGPValue(inputPointsVar);

            IGPParameter indexFieldVar = paramvalues.get_Element(2) as IGPParameter;
            IGPValue indexField = m_GPUtilities.UnpackGPValue(indexFieldVar);

            IGPParameter zFieldVar = paramvalues.get_Element(3) as IGPParameter;
            IGPValue zField = m_GPUtilities.UnpackGPValue(zFieldVar);

            IGPParameter maxDistanceVar = paramvalues.get_Element(4) as IGPParameter;
            IGPValue maxDistance = m_GPUtilities.UnpackGPValue(maxDistanceVar);

            // Minus one marks that no maximum distance was given; the parameter domain only
            // accepts values above zero, so a user value can never equal it.
            double mD = -1;
            int indexFieldIndex = -1;
            // Whether the index field accepts nulls, which decides the fallback value written for
            // points beyond the maximum distance.
            bool aNullable = false;
            int zFieldIndex = -1;
            bool zNullable = false;
            string indexFieldName = "";
            string zFieldName = "";

            ITinAdvanced2 pTin = null;
            ITinEdit pTinEdit = null;
            IFeatureClass pPointFC = null;
            IQueryFilter pPointQF = null;
            IFeatureCursor pCursor = null;
            ISpatialReference pSR = null;
            IGPEnvironment pGPPointsEnv = null;
            IGPExtent pGPExtent = null;
            IEnvelope pEnv = null;
            Envelope pPointEnv = null;
            ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum envOut;
            IGPValue extentValue = null;
            IProgressor pProgressor = null;

            // Set when the missing-field check has already reported its own error, so the catch
            // block doesn't add a second, empty message.
            bool initialCheck = false;

            try
            {
                
                
                // A TIN dataset is opened directly; anything else is treated as a TIN layer and
                // its dataset taken from it.
                if (inputTIN is DETin)
                {
                    pTin = (ITinAdvanced2)m_GPUtilities.OpenDataset(inputTIN);
                }
                else
                {
                    ITinLayer pTinLayer = m_GPUtilities.DecodeLayer(inputTIN) as ITinLayer;
                    pTin = (ITinAdvanced2)pTinLayer.Dataset;
                }

                // A feature class is opened whole and leaves the query filter null; a feature
                // layer also yields its filter, so only selected or defined features are
                // processed.
                if (inputPoints is DEFeatureClass)
                {
                    pPointFC = (IFeatureClass)m_GPUtilities.OpenDataset(inputPoints);
                }
                else
                {
                    m_GPUtilities.DecodeFeatureLayer(inputPoints, out pPointFC, out pPointQF);
                }

                // A field name given but not found leaves its index at minus one; the field is
                // created further down.
                if (!indexField.IsEmpty())
                {
                    indexFieldName = indexField.GetAsText();
                    indexFieldIndex = pPointFC.FindField(indexFieldName);
                    if (indexFieldIndex != -1)
                    {
                        aNullable = pPointFC.Fields.get_Field(indexFieldIndex).IsNullable;
                    }
                }
                if (!zField.IsEmpty())
                {
                    zFieldName = zField.GetAsText();
                    zFieldIndex = pPointFC.FindField(zFieldName);
                    if (zFieldIndex != -1)
                    {
                        zNullable = pPointFC.Fields.get_Field(zFieldIndex).IsNullable;
                    }
                }
                // Stays at minus one when the optional distance is blank, which makes every point
                // get node values.
                if (!maxDistance.IsEmpty())
                {
                    mD = ((IGPDouble)maxDistance).Value;
                }

                // Reads the geoprocessing extent environment and copies its bounds into a new
                // envelope.
                pGPPointsEnv = envMgr.FindEnvironment("extent");
                extentValue = pGPPointsEnv.Value;

                if (extentValue is IGPExtent)
                {
                    pGPExtent = (IGPExtent)extentValue;
                    pEnv = pGPExtent.GetExtent(out envOut);
                    // Only an explicit envelope with non-empty text is copied; other extent kinds
                    // leave the point envelope null.
                    if ((envOut == esriGPExtentEnum.esriGPExtentEnvelope) && !((IGPValue)pGPExtent).GetAsText().Equals(""))
                    {
                        pPointEnv = new EnvelopeClass();
                        pPointEnv.XMin = pEnv.XMin;
                        pPointEnv.XMax = pEnv.XMax;
                        pPointEnv.YMin = pEnv.YMin;
                        pPointEnv.YMax = pEnv.YMax;
                    }
                }
                else if (extentValue is GPEnvelope)
                {
                    IEnvelope pEnvelope;
                    ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum eType;
                    // An envelope value is converted through the utilities and copied only when
                    // the conversion returns one.
                    pEnvelope = ((IGPUtilities2)m_GPUtilities).GetExtent(extentValue, out eType);
                    if (pEnvelope != null)
                    {
                        pPointEnv = new EnvelopeClass();
                        pPointEnv.XMin = pEnvelope.XMin;
                        pPointEnv.XMax = pEnvelope.XMax;
                        pPointEnv.YMin = pEnvelope.YMin;
                        pPointEnv.YMax = pEnvelope.YMax;
                    }
                }


                // At least one output field is required, since with neither set the loop would
                // change nothing.
                if (indexField.IsEmpty() && zField.IsEmpty())
                {
                    initialCheck = true;
                    Messages.AddError(100, "Neither Index or Z field set. Must use at least one of these options.");
                    throw new Exception();
                }

                dbUtilFunctions.dbUtil myUtil = new dbUtil();

                // A named field missing from the points is added as an integer field, then looked
                // up again to get its position and nullability.
                if (!indexField.IsEmpty() && (indexFieldIndex == -1))
                {
                    myUtil.AddField(pPointFC, indexFieldName, true, esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                    indexFieldIndex = pPointFC.FindField(indexFieldName);
                    aNullable = pPointFC.Fields.get_Field(indexFieldIndex).IsNullable;
                }
                // Same as above for the Z field, created as a double.
                if (!zField.IsEmpty() && (zFieldIndex == -1))
                {
                    myUtil.AddField(pPointFC, zFieldName, true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                    zFieldIndex = pPointFC.FindField(zFieldName);
                    zNullable = pPointFC.Fields.get_Field(zFieldIndex).IsNullable;
                }

                
                // The step count equals the number of features the cursor will visit, counted with
                // the same filter.
                pProgressor = TrackCancel.Progressor;
                ((IStepProgressor)pProgressor).StepValue = 1;
                ((IStepProgressor)pProgressor).MaxRange = pPointFC.FeatureCount(pPointQF);
                pProgressor.Show();

                //update cursor from feature class
                pTinEdit = (ITinEdit)pTin;
                // The TIN is in edit mode for the whole loop; the catch block discards the edit if
                // anything fails.
                pTinEdit.StartEditing();
                // Recycling is off, so each NextFeature returns a separate feature object.
                pCursor = pPointFC.Update(pPointQF, false);
                IFeature pFeature = pCursor.NextFeature();

                IPoint pPoint;
                // One node object reused for every point; each query overwrites its contents.
                ITinNode pTinNode = new TinNodeClass();
                double nDist = -1;

                while (pFeature != null)
                {
                    // query the closest TIN node
                    pPoint = (IPoint)pFeature.Shape;
                    // Fills the node with the nearest TIN node and sets the distance to it.
                    pTin.QueryNearestNode(pPoint, pTinNode, ref nDist);

                    // For example, with a maximum of 5, a point 3.2 away gets the node's index and
                    // Z, while one 7 away gets the fallback values; with no maximum every point
                    // takes the first branch.
                    if ((mD == -1) || (nDist <= mD))
                    {
                        if (indexFieldIndex != -1)
                        {
                            pFeature.set_Value(indexFieldIndex, pTinNode.Index);
                        }
                        if (zFieldIndex != -1)
                        {
                            pFeature.set_Value(zFieldIndex, pTinNode.Z);
                        }
                    }
                    else
                    {
                        // Beyond the maximum distance the fields are cleared to null when allowed,
                        // otherwise set to a marker value, so values from earlier runs are
                        // overwritten.
                        if (indexFieldIndex != -1)
                        {
                            // set to -1 or null value if allowed
                            if (aNullable)
                            {
                                pFeature.set_Value(indexFieldIndex, System.DBNull.Value);
                            }
                            else
                            {
                                pFeature.set_Value(indexFieldIndex, -1);
                            }
                        }
                        if (zFieldIndex != -1)
                        {
                            // set to -999999999 or nullvalue if allowed
                            if (zNullable)
                            {
                                pFeature.set_Value(zFieldIndex, System.DBNull.Value);
                            }
                            else
                            {
                                pFeature.set_Value(zFieldIndex, -999999999);
                            }
                        }
                    }

                    // Writes each point back even when only fallback values were set.
                    pCursor.UpdateFeature(pFeature);
                    // When the user cancels, the loop stops but execution continues below, so
                    // points already written stay written and the TIN edit is still saved.
                    if (!TrackCancel.Continue()) { break; }
                    pFeature = pCursor.NextFeature();
                    ((IStepProgressor)pProgressor).Step();
                }

                System.Runtime.InteropServices.Marshal.ReleaseComObject(pTinNode);
                // Ends the TIN edit session, keeping its edits.
                pTinEdit.StopEditing(true);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pPointFC);
                // Nulled after release so the finally block doesn't release it a second time.
                pPointFC = null;

                return;
            }
            catch (Exception er)
            {
                // Leaves the TIN edit session without saving when it was started before the
                // failure.
                if ((pTinEdit != null) && pTinEdit.IsInEditMode)
                {
                    pTinEdit.StopEditing(false);
                }
                // Adds the exception's message as error 100 unless the missing-field check already
                // reported one.
                if (!initialCheck)
                {
                    Messages.AddError(100, er.Message);
                }
                throw new Exception();
            }
            finally
            {
                // release all com objects.
                if (pTin != null)
                {
                    // Releases each COM object that was assigned, on success and on failure alike;
                    // null checks skip those never reached.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pTin);
                }
                if (pPointFC != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pPointFC);
                }
                if (pCursor != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pCursor);
                }
                if (pSR != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pSR);
                }
                if (pPointQF != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pPointQF);
                }
                if (pProgressor != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pProgressor);
                }
                if (pGPPointsEnv != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pGPPointsEnv);
                }
                if (pGPExtent != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pGPExtent);
                }
                if (pEnv != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnv);
                }
                if (pPointEnv != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pPointEnv);
                }
            }
        }

        /// <summary>
        /// Looks the tool up by name in the tool's function factory.
        /// </summary>
        public ESRI.ArcGIS.esriSystem.IName FullName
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
        /// Tries product levels in a fixed order, Advanced, Standard, Basic, Engine, EngineGeoDB,
        /// then ArcServer, and at the first one where the 3D Analyst extension is available
        /// initializes that product, checks the extension out and returns true.
        /// </summary>
        public bool IsLicensed()
        {
            bool isLic = false;

            esriLicenseStatus licStatus = esriLicenseStatus.esriLicenseAvailable;

            IAoInitialize init = new AoInitializeClass();

            // Each branch compares with the available status; any other status moves on to the
            // next product.
            if (init.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                init.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                init.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (init.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                init.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                init.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (init.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                init.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                init.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (init.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                init.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                init.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (init.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                init.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                init.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }
            else if (init.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                init.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                init.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLic = true;
            }

            // False only when no listed product has the extension available, and then nothing is
            // initialized or checked out.
            return isLic;
        }

        /// <summary>
        /// Built from the folder of the executing assembly, so the metadata XML must be deployed
        /// beside the DLL.
        /// </summary>
        public string MetadataFile
        {
            get {
                    string assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                    return Path.Combine(assemblyFolder, m_metadatafile);
            }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// The order of parameters added here is the contract for the positional reads in Execute,
        /// UpdateMessages and UpdateParameters; inserting or moving one shifts those indices.
        /// </summary>
        public ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get 
            {
                IArray parameters = new ArrayClass();

                IGPParameterEdit3 parameter;

                /**********Input Variables**********/
                parameter = new GPParameterClass();
                // Position 0, required input TIN layer.
                parameter.DataType = new GPTinLayerTypeClass();
                parameter.Value = new GPTinLayerClass();
                parameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                parameter.DisplayName = "Input TIN";
                parameter.Name = "input_tin";
                parameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(parameter);

                parameter = new GPParameterClass();
                parameter.DataType = new GPFeatureLayerTypeClass();
                parameter.Value = new GPFeatureLayerClass();
                parameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                parameter.DisplayName = "Input Point Features";
                parameter.Name = "input_points";
                parameter.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // Limits the position 1 input to simple point features.
                IGPFeatureClassDomain pntdomain = new GPFeatureClassDomainClass();
                pntdomain.AddFeatureType(esriFeatureType.esriFTSimple);
                pntdomain.AddType(esriGeometryType.esriGeometryPoint);
                parameter.Domain = (IGPDomain)pntdomain;
                parameters.Add(parameter);

                parameter = new GPParameterClass();
                parameter.DataType = new GPStringTypeClass();
                parameter.Value = new GPStringClass();
                parameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                parameter.DisplayName = "Node Index Field Name";
                parameter.Name = "node_index_field_name";
                parameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(parameter);

                parameter = new GPParameterClass();
                parameter.DataType = new GPStringTypeClass();
                parameter.Value = new GPStringClass();
                parameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                parameter.DisplayName = "Z Field Name";
                parameter.Name = "z_field_name";
                parameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(parameter);

                parameter = new GPParameterClass();
                parameter.DataType = new GPDoubleTypeClass();
                parameter.Value = new GPDoubleClass();
                parameter.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                parameter.DisplayName = "Maximum Distance";
                parameter.Name = "maximum_distance";
                parameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // Position 4, optional distance that must be strictly greater than zero; zero
                // itself is rejected.
                IGPNumericDomain doubleDom = new GPNumericDomainClass();
                doubleDom.LowLimit = 0.0;
                doubleDom.LowLimitInclusive = false;
                parameter.Domain = (IGPDomain)doubleDom;
                parameters.Add(parameter);

                /**********Output Variables**********/
                IGPParameterEdit3 outParameter = new GPParameterClass();
                // Position 5, derived output that names no new data; it stands for the input
                // points after the fields are added.
                outParameter.DataType = new GPFeatureLayerTypeClass();
                outParameter.Value = new DEFeatureClass() as IGPValue;
                outParameter.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outParameter.DisplayName = "Output Point Feature Class";
                outParameter.Name = "output_points";
                outParameter.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                // Cloning the schema of input_points makes the output carry the input's fields,
                // plus any AdditionalFields set in UpdateParameters.
                IGPSchema outParamSchema = new GPFeatureSchemaClass();
                outParamSchema.CloneDependency = true;
                outParameter.Schema = outParamSchema;
                outParameter.AddDependency("input_points");
                parameters.Add(outParameter);

                return parameters;
            }
        }

        /// <summary>
        /// Adds warnings only; nothing here blocks the tool from running.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            // get the point feature class param value
            IGPParameter pointFCParam = paramvalues.get_Element(1) as IGPParameter;

            // check if value is empty
            IGPValue pointVal = m_GPUtilities.UnpackGPValue(pointFCParam);
            // Field checks need an input to search, so an empty point parameter skips them all.
            if (!pointVal.IsEmpty())
            {

                // get the field name to check
                string newFieldName;

                IGPParameter fieldNameParam1 = paramvalues.get_Element(2) as IGPParameter;
                IGPValue fieldVal1 = m_GPUtilities.UnpackGPValue(fieldNameParam1);
                if (!fieldVal1.IsEmpty())
                {
                    newFieldName = fieldVal1.GetAsText();

                    // warn if the field name exists
                    IField fld = m_GPUtilities.FindField(pointVal, newFieldName);
                    // Warning 152 is attached to parameter 2, the index field; the same check
                    // below attaches it to parameter 3.
                    if (fld != null)
                    {
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152, "Field already exists and will be reused. Values will be overwritten.", 2, Messages);
                    }
                }

                IGPParameter fieldNameParam2 = paramvalues.get_Element(3) as IGPParameter;
                IGPValue fieldVal2 = m_GPUtilities.UnpackGPValue(fieldNameParam2);
                if (!fieldVal2.IsEmpty())
                {
                    newFieldName = fieldVal2.GetAsText();

                    // warn if the field name exists
                    IField fld = m_GPUtilities.FindField(pointVal, newFieldName);
                    if (fld != null)
                    {
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152, "Field already exists and will be reused. Values will be overwritten.", 3, Messages);
                    }
                }
            }
        }
        
        /// <summary>
        /// Keeps the output schema in step with the fields Execute will create, so downstream tools
        /// can see them before the tool runs.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {

           // get the point feature class param value
            IGPParameter pointFCParam = paramvalues.get_Element(1) as IGPParameter;

            // Nothing happens unless the point input has changed.
            if (pointFCParam.Altered)
            {
                // get the point feature class param value
                IGPValue pointVal = m_GPUtilities.UnpackGPValue(pointFCParam);
                if (!pointVal.IsEmpty())
                {
                    // Drive the output point schema dependency with the incoming point featureclass
                    IGPFeatureSchema fSchema = (IGPFeatureSchema)((IGPParameter3)paramvalues.get_Element(5)).Schema;
                    // Cleared first so fields from an earlier choice of names don't linger on the
                    // output schema.
                    fSchema.AdditionalFields = null;

                    IFieldsEdit additionalFields = new FieldsClass();
                    IGPParameter3 fieldNameParam1 = paramvalues.get_Element(2) as IGPParameter3;
                    if (fieldNameParam1.Altered)
                    {
                        IGPValue fieldVal1 = m_GPUtilities.UnpackGPValue(fieldNameParam1);
                        if (!fieldVal1.IsEmpty())
                        {
                            string newFieldName = fieldVal1.GetAsText();
                            IField fld = m_GPUtilities.FindField(pointVal, newFieldName);
                            // Only a name not already on the points becomes an additional field,
                            // typed integer for the index as in Execute; an existing field is
                            // reused and needs no schema change.
                            if (fld == null)
                            {
                                IFieldEdit fldEdit = new FieldClass();
                                fldEdit.Name_2 = newFieldName;
                                fldEdit.Type_2 = esriFieldType.esriFieldTypeInteger;
                                additionalFields.AddField((IField)fldEdit);
                            }
                        }
                    }

                    IGPParameter3 fieldNameParam2 = paramvalues.get_Element(3) as IGPParameter3;
                    if (fieldNameParam2.Altered)
                    {
                        IGPValue fieldVal2 = m_GPUtilities.UnpackGPValue(fieldNameParam2);
                        if (!fieldVal2.IsEmpty())
                        {
                            string newFieldName = fieldVal2.GetAsText();
                            IField fld = m_GPUtilities.FindField(pointVal, newFieldName);
                            if (fld == null)
                            {
                                IFieldEdit fldEdit = new FieldClass();
                                fldEdit.Name_2 = newFieldName;
                                fldEdit.Type_2 = esriFieldType.esriFieldTypeDouble;
                                additionalFields.AddField((IField)fldEdit);
                            }
                        }
                    }

                    // Set only when at least one new field was added, which leaves
                    // AdditionalFields null otherwise.
                    if (additionalFields.FieldCount > 0)
                    {
                        fSchema.AdditionalFields = additionalFields;
                    }
                }
            }
        }
        
        /// <summary>
        /// Called by the framework during validation; updateValues says whether parameters may be
        /// changed.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
            {
                // ParameterInfo builds a fresh array each call, so it is built once and cached.
                m_Parameters = this.ParameterInfo;
            }

            if (updateValues == true)
            {
                // Runs before internal validation so the checks see the output schema with its new
                // fields.
                UpdateParameters(paramvalues, envMgr);
            }

            // The framework's own checks against the cached definitions; their messages are the
            // object returned below, and UpdateMessages adds to it.
            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr); 
            
            // Check if input field names already exist.
            UpdateMessages(paramvalues, envMgr, validateMsgs);
            return validateMsgs;
        }

        #endregion
    }
}
