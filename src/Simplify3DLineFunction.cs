namespace DDDAnalystSampleTools
{
    using System;
    using System.Runtime.InteropServices;
    using ESRI.ArcGIS.Geoprocessing;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;
    using ESRI.ArcGIS.esriSystem;
    using ESRI.ArcGIS.DataSourcesGDB;
    using System.Reflection;
    using System.IO;

    /// <summary>
    /// Geoprocessing tool that generalizes 3D lines: every path of each input line is simplified
    /// in 3-D within a tolerance and written to a new polyline Z feature class.
    /// </summary>
    public class Simplify3DLineFunction : IGPFunction2
    {
        private IArray m_Parameters = null;
        private IGPUtilities m_GPUtilities = null;
        private string m_ToolName = "Simplify3DLine";
        private string m_metadatafile = @"Simplify3DLine.xml";

        public Simplify3DLineFunction()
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
            get { return "Simplify 3D Line"; }
        }

        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // Parameter order here must match ParameterInfo: 0 input lines, 1 output, 2 tolerance.
            IGPParameter inputFeaturesParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inLines = m_GPUtilities.UnpackGPValue(inputFeaturesParam);

            IGPParameter outFeatureClassParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outFeatureClass = m_GPUtilities.UnpackGPValue(outFeatureClassParam);

            IGPParameter toleranceParam = paramvalues.get_Element(2) as IGPParameter;
            IGPValue tolerance = m_GPUtilities.UnpackGPValue(toleranceParam);

            // The simplification itself comes with this tool's issue (Simplify 3D Line).
            throw new NotImplementedException();
        }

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
        /// Initializes a product that has 3D Analyst available and checks out the extension, trying
        /// products in the order listed. When none has it, false is returned and the tool is not
        /// offered.
        /// </summary>
        public bool IsLicensed()
        {
            bool retVal = false;
            esriLicenseStatus licenseStatus = (esriLicenseStatus)esriLicenseStatus.esriLicenseAvailable;

            // 3D Analyst is required so tool is completely not visible in toolbox to user without one of the following:
            IAoInitialize ao = new AoInitializeClass();
            if (ao.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, 
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                ao.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                ao.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal =  true;
            }
            else if (ao.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, 
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                ao.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                ao.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (ao.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                ao.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                ao.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (ao.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                ao.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                ao.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (ao.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                ao.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                ao.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }
            else if (ao.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                ao.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                ao.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                retVal = true;
            }

            return retVal;
        }

        public string MetadataFile
        {
            get
            {
                // The metadata XML is looked for next to this assembly.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        public ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get
            {
                IArray parameters = new ArrayClass();

                // The input allows simple polyline feature classes only; their Z values take part
                // in the simplification.
                IGPParameterEdit3 inputParam = new GPParameterClass();
                inputParam.DataType = new GPFeatureLayerTypeClass();
                inputParam.Value = new GPFeatureLayerClass();
                inputParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputParam.DisplayName = "Input 3D Line Features";
                inputParam.Name = "input_features";
                inputParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                IGPFeatureClassDomain featureClassDomain = new GPFeatureClassDomainClass();
                featureClassDomain.AddFeatureType(esriFeatureType.esriFTSimple);
                featureClassDomain.AddType(esriGeometryType.esriGeometryPolyline);
                inputParam.Domain = featureClassDomain as IGPDomain;
                parameters.Add(inputParam);

                IGPParameterEdit3 outputParam = new GPParameterClass();
                outputParam.DataType = new DEFeatureClassTypeClass();
                outputParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputParam.DisplayName = "Output Feature Class";
                outputParam.Name = "output_feature_class";
                outputParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(outputParam);

                inputParam = new GPParameterClass();
                inputParam.DataType = new GPDoubleTypeClass();
                inputParam.Value = new GPDoubleClass();
                inputParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputParam.DisplayName = "Tolerance";
                inputParam.Name = "tolerance";
                inputParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // The lower limit is exclusive, so a tolerance of 0 or below fails validation.
                IGPDomain aboveZeroDomain = new GPNumericDomainClass() as IGPDomain;
                ((IGPNumericDomain)aboveZeroDomain).LowLimit = 0.0;
                ((IGPNumericDomain)aboveZeroDomain).LowLimitInclusive = false;
                inputParam.Domain = aboveZeroDomain;
                parameters.Add(inputParam);

                return parameters;
            }
        }

        /// <summary>
        /// The tolerance is checked by its domain in the internal validation, so nothing is added
        /// here.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }

        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter inParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inLines = m_GPUtilities.UnpackGPValue(inParam);

            IGPParameter outParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outFeatureClass = m_GPUtilities.UnpackGPValue(outParam);

            // A default output is suggested only when the user has not set one; a shapefile input
            // gets a shapefile output.
            if (!(outParam.Altered) && outFeatureClass.IsEmpty())
            {
                string outputFormat = "";
                if (System.String.Compare(System.IO.Path.GetExtension(inLines.GetAsText()), ".shp", true) == 0)
                {
                    outputFormat = "shp";
                }

                IGPValue gpValue = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, Name, outParam, inLines,
                    outputFormat, 27);
                m_GPUtilities.PackGPValue(gpValue, outParam);
            }
        }

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // The parameter definitions are built once and cached for InternalValidate.
            if (m_Parameters == null)
            {
                m_Parameters = this.ParameterInfo;
            }

            if (updateValues)
            {
                this.UpdateParameters(paramvalues, envMgr);
            }

            IGPMessages gpMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            this.UpdateMessages(paramvalues, envMgr, gpMessages);

            return gpMessages;
        }

        #endregion
    }
}
