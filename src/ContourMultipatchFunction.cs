using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using System.Reflection;
using System.IO;

namespace DDDAnalystSampleTools
{
    public class ContourMultipatchFunction : IGPFunction2
    {
        IArray m_Parameters;
        IGPUtilities m_GPUtilities;
        string m_ToolName = "ContourMultipatch";
        string m_metadatafile = "ContourMultipatch.xml";

        public ContourMultipatchFunction()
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
            get { return "Contour Multipatch"; }
        }

        public void Execute(IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            IGPParameter inputFCParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inputFC = m_GPUtilities.UnpackGPValue(inputFCParam);
            IGPParameter outputFCParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outputFC = m_GPUtilities.UnpackGPValue(outputFCParam);
            IGPParameter intervalParam = paramvalues.get_Element(2) as IGPParameter;
            IGPValue interval = m_GPUtilities.UnpackGPValue(intervalParam);
            IGPParameter baseContourParam = paramvalues.get_Element(3) as IGPParameter;
            IGPValue baseContour = m_GPUtilities.UnpackGPValue(baseContourParam);

            // Contouring the multipatches comes with this tool's issue (Contour Multipatch).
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
        /// Each product level is tried in a fixed order, and the first one with 3D Analyst
        /// available is initialized and gets the extension checked out. If none has it, nothing is
        /// initialized and false is returned.
        /// </summary>
        public bool IsLicensed()
        {
            // Determine if a 3D Analyst extension is present.
            bool bHasLicensed = false;
            // Each availability result is compared against "available", so any other status moves
            // on to the next product.
            esriLicenseStatus status = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize pInit = new AoInitializeClass();

            // Check for Advanced or Standard licenses first.
            if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == status)
            {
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

            return bHasLicensed;
        }

        public string MetadataFile
        {
            get
            {
                // The metadata XML is looked for beside this assembly, not in the current working
                // directory.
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
                // The order here sets the indexes that Execute and UpdateParameters read: 0 is the
                // input, 1 the output, 2 the contour interval and 3 the base contour.
                IArray pParameters = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // 0 - input_multipatch_features
                IGPParameterEdit3 param0 = new GPParameterClass();
                param0.DataType = new GPFeatureLayerTypeClass() as IGPDataType;
                param0.Value = new GPFeatureLayerClass();
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Input Multipatch Features";
                param0.Name = "input_multipatch_features";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // The input is limited to simple multipatch feature classes or layers.
                IGPFeatureClassDomain domain = new GPFeatureClassDomainClass();
                domain.AddFeatureType(esriFeatureType.esriFTSimple);
                domain.AddType(esriGeometryType.esriGeometryMultiPatch);
                param0.Domain = (IGPDomain)domain;
                pParameters.Add(param0);
                // 1 - output_feature_class
                IGPParameterEdit3 param1 = new GPParameterClass();
                param1.DataType = new DEFeatureClassTypeClass();
                param1.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                param1.DisplayName = "Output Contour Feature Class";
                param1.Name = "output_feature_class";
                param1.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                pParameters.Add(param1);
                // 2 - contour_interval
                IGPParameterEdit3 param2 = new GPParameterClass();
                param2.DataType = new GPDoubleTypeClass();
                param2.Value = new GPDoubleClass();
                param2.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param2.DisplayName = "Contour Interval";
                param2.Name = "contour_interval";
                param2.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // The interval must be above zero, because the levels are counted in steps of it.
                IGPDomain intervalDomain = new GPNumericDomainClass() as IGPDomain;
                ((IGPNumericDomain)intervalDomain).LowLimit = 0.0;
                ((IGPNumericDomain)intervalDomain).LowLimitInclusive = false;
                param2.Domain = intervalDomain;
                pParameters.Add(param2);
                // 3 - base_contour
                IGPParameterEdit3 param3 = new GPParameterClass();
                param3.DataType = new GPDoubleTypeClass();
                IGPValue baseDefault = new GPDoubleClass();
                ((IGPDouble)baseDefault).Value = 0;
                param3.Value = baseDefault;
                param3.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param3.DisplayName = "Base Contour";
                param3.Name = "base_contour";
                param3.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                pParameters.Add(param3);

                return pParameters;
            }
        }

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

            // A default output is filled in only while the user has not touched the output and it
            // is still empty, so a name the user typed is never overwritten.
            if (!outputFCParam.Altered && paramOutput.IsEmpty())
            {
                // first determine the workspace type
                IDataElement pDE = (IDataElement)pEnvMgr.FindEnvironment("scratchWorkspace").Value;

                string sWSType = "";
                // An empty scratch workspace path, or a folder, is treated as a shapefile
                // workspace. Any other workspace gets no type hint.
                if (pDE.GetPath() == "")
                    sWSType = "shp";
                else if (pDE.Type == "DEFolder")
                    sWSType = "shp";
                else
                    sWSType = "";

                // This function will return a full path name with the correct name extension for the shapefile workspaces
                IGPValue derivedFCValue = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, this.Name, outputFCParam, paramInput1, sWSType, 27);
                m_GPUtilities.PackGPValue(derivedFCValue, outputFCParam);
            }
        }

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // The parameter array is built only once, on the first validation, and reused after
            // that.
            if (m_Parameters == null) // First time through.
                m_Parameters = ParameterInfo;

            // Call UpdateParameters
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            // Call InternalValidate to check for Schema lock, {required} parameters, and other errors.
            IGPMessages errors = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // Call UpdateMessages
            UpdateMessages(paramvalues, envMgr, errors);

            return errors;
        }
        #endregion
    }
}
