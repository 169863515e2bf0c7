using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using ESRI.ArcGIS.Geometry;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Geoprocessing tool that declares its parameters, checks for a 3D Analyst licence, proposes a
    /// default output name and hands execution to a Python script chosen at run time.
    /// </summary>
    public class CastShadowsOnRasterFunction : IGPFunction2
    {
        #region "Constructor"

        string m_ToolName = "CastShadowsOnRaster";
        string m_metadatafile = "CastShadowsOnRaster.xml";
        IArray m_Parameters;
        IGPUtilities m_GPUtilities;
        string SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";

        #region "Constructor"

        public CastShadowsOnRasterFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        #endregion

        #endregion

        #region "IGPFunction Members"

        //Use this DialogCLSID to specify the custom dialog to appear for this custom function on top of ArcMap.  
        //If this function returns null, the default Arctoolbox parameter dialog will be displayed.
        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "Cast Shadows On Raster"; }
        }

        public IName FullName
        {
            get
            {
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
                // m_ToolName must match a name the function factory knows, or this lookup fails.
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

        //This method is called by the Arctoolbox.  The ELC can narrow down the license usage of your Geoprocessing 
        //function by checking the ProductCode enum and returning false if a particular license level is not supported or 
        //if a particular extension is not present.
        public bool IsLicensed()
        {
            bool blnLic = false;
            esriLicenseStatus LicensedStatus = esriLicenseStatus.esriLicenseAvailable;
            //Return true if any licenses are available
            IAoInitialize myAoInit = new AoInitializeClass();
            // Product levels are tried from Advanced down to ArcServer, and only the first one
            // with 3D Analyst available is initialized. Each call initializes and checks out the
            // extension as a side effect, not just a query.
            if (myAoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicensedStatus)
            {
                myAoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                myAoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                blnLic = true;
            }
            else if (myAoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicensedStatus)
            {
                myAoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                myAoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                blnLic = true;
            } 
            else if (myAoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicensedStatus)
            {
                myAoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                myAoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                blnLic = true;
            } 
            else if (myAoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicensedStatus)
            {
                myAoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                myAoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                blnLic = true;
            }
            else if (myAoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicensedStatus)
            {
                myAoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                myAoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                blnLic = true;
            }
            else if (myAoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer,
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicensedStatus)
            {
                myAoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                myAoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                blnLic = true;
            } 
            // This stays false when no product level has the extension available.
            return blnLic;
            
        }

        //Geoprocessing calls this method to get the path to the metadata file that is displayed in the description tab of the 
        //custom tool dialog.  This is typically the same path as the tool's .xml file
        public string MetadataFile
        {
            get
            {

                // The metadata XML is expected beside the executing assembly, not in the working
                // directory.
                string directory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return System.IO.Path.Combine(directory, m_metadatafile);

            }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        public IArray ParameterInfo
        {
            get
            {
                //inputs

                //define input table parameter
                IArray parameterArray = new ArrayClass();


                //input_table
                IGPParameterEdit3 input_table = new GPParameterClass();
                input_table.DataType = new GPTableViewTypeClass() as IGPDataType;
                input_table.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                input_table.DisplayName = "Input Sun Direction Table";
                input_table.Name = "input_table";
                input_table.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(input_table as IGPParameter3);

                //sun_azimuth_field
                IGPParameterEdit3 sun_azimuth_field = new GPParameterClass();
                sun_azimuth_field.DataType = new FieldType() as IGPDataType;
                sun_azimuth_field.Value = new Field() as IGPValue;
                sun_azimuth_field.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                sun_azimuth_field.DisplayName = "Sun Azimuth Field";
                sun_azimuth_field.Name = "sun_azimuth_field";
                sun_azimuth_field.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // Only integer and floating-point fields can be picked for the azimuth. The
                // dependency on input_table means the field list comes from the chosen table.
                IGPFieldDomain sai_gpFieldDomain = new GPFieldDomain() as IGPFieldDomain;
                sai_gpFieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                sai_gpFieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                sai_gpFieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                sai_gpFieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                sun_azimuth_field.Domain = sai_gpFieldDomain as IGPDomain;
                sun_azimuth_field.AddDependency("input_table");
                parameterArray.Add(sun_azimuth_field as IGPParameter3);

                //sun_inclination_field   
                IGPParameterEdit3 sun_inclination_field = new GPParameterClass();
                sun_inclination_field.DataType = new FieldType() as IGPDataType;
                sun_inclination_field.Value = new Field() as IGPValue;
                sun_inclination_field.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                sun_inclination_field.DisplayName = "Sun Inclination Field";
                sun_inclination_field.Name = "sun_inclination_field";
                sun_inclination_field.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // The inclination field accepts the same numeric types and also takes its field
                // list from input_table.
                IGPFieldDomain sif_gpFieldDomain = new GPFieldDomain() as IGPFieldDomain;
                sif_gpFieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                sif_gpFieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                sif_gpFieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                sif_gpFieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                sun_inclination_field.Domain = sif_gpFieldDomain as IGPDomain;
                sun_inclination_field.AddDependency("input_table");
                parameterArray.Add(sun_inclination_field as IGPParameter3);

                //multipatches
                IGPParameterEdit3 multipatches = new GPParameterClass();
                multipatches.DataType = new GPFeatureLayerTypeClass();
                multipatches.Value = new GPFeatureLayer() as IGPValue;
                multipatches.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                multipatches.DisplayName = "Input Multipatches";
                multipatches.Name = "input_multipatches";
                multipatches.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // Only simple feature classes with multipatch geometry are accepted.
                IGPFeatureClassDomain multipatches_domain = new GPFeatureClassDomainClass();
                multipatches_domain.AddFeatureType(esriFeatureType.esriFTSimple);
                multipatches_domain.AddType(esriGeometryType.esriGeometryMultiPatch);
                multipatches.Domain = multipatches_domain as IGPDomain;
                parameterArray.Add(multipatches as IGPParameter3);

                // input_dem
                IGPParameterEdit3 input_dem = new GPParameterClass();
                // The composite type lets the user supply either a raster layer or a single number
                // for a constant height. The initial value is an empty raster layer.
                IGPCompositeDataType input_dem_type = new GPCompositeDataTypeClass();
                IGPDataType input_dem_double = new GPDoubleTypeClass();
                IGPDataType input_dem_raster = new GPRasterLayerTypeClass();
                input_dem_type.AddDataType(input_dem_double);
                input_dem_type.AddDataType(input_dem_raster);
                input_dem.DataType = input_dem_type as IGPDataType;
                input_dem.Value = new GPRasterLayer() as IGPValue;
                input_dem.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                input_dem.DisplayName = "Input DEM or Constant Height";
                input_dem.Name = "input_dem_or_value";
                input_dem.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(input_dem as IGPParameter3);

                // output shadow raster
                IGPParameterEdit3 raster_out =
                                    new GPParameterClass() as IGPParameterEdit3;
                // DERasterDatasetType lets the output be a file raster or a geodatabase raster,
                // which matches the extension choice made in UpdateParameters.
                raster_out.DataType = new DERasterDatasetTypeClass();
                raster_out.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                raster_out.DisplayName = "Output Shadow Raster";
                raster_out.Name = "output_raster";
                raster_out.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(raster_out);


                // The lower limit is exclusive, so a cell size of 0 or below fails validation,
                // while 0.001 passes.
                IGPDomain cellsizedomain =
                                new GPNumericDomainClass();
                (cellsizedomain as IGPNumericDomain).LowLimit = 0.0;
                (cellsizedomain as IGPNumericDomain).LowLimitInclusive = false;

                //cellsize
                IGPParameterEdit3 cellsize =
                                    new GPParameterClass() as IGPParameterEdit3;
                cellsize.DataType = new GPDoubleTypeClass();
                cellsize.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                cellsize.DisplayName = "Cellsize";
                cellsize.Name = "cellsize";
                cellsize.Domain = cellsizedomain;
                cellsize.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(cellsize);

                return parameterArray;
            }
        }

        //This code has nothing to do with runtime validation of parameters.  In this code you can check for renderers
        //to attach to an output.  You can also update the message values or whether a parameter has been updated.
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        { 
        }

        //This method populates the output Geodatabase location and filename dynamically
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // get parameters
            IGPParameter inparam = (IGPParameter)paramvalues.get_Element(3);
            // Index 3 is the fourth, input_multipatches, since
            // ParameterInfo adds input_table, the two field parameters, input_multipatches,
            // input_dem_or_value, output_raster, cellsize in that order. Reordering ParameterInfo
            // shifts every index used here and in Execute.
            IGPValue inparamGPValue = m_GPUtilities.UnpackGPValue(inparam);


            // Index 5 is output_raster.
            IGPParameter outparam = (IGPParameter)paramvalues.get_Element(5);
            IGPValue outparamGPValue = m_GPUtilities.UnpackGPValue(outparam);

            // A default is only proposed while the user has not touched the output and it is still
            // empty, so a name the user typed is never overwritten.
            if (!outparam.Altered && outparamGPValue.IsEmpty())
            { 
                IDataElement workspacedataele = (IDataElement)pEnvMgr.FindEnvironment("scratchWorkspace").Value; 
                string outputExtension;
                // An empty scratch workspace path or a plain folder gets the "tif" extension so
                // the raster is written as a file. Any other workspace type gets no extension,
                // which leaves the name valid inside a geodatabase.
                if (workspacedataele.GetPath() == "")
                    outputExtension = "tif";
                else
                    if (workspacedataele.Type == "DEFolder")
                        outputExtension = "tif";
                    else
                        outputExtension = "";
                                
                // The default name is built from the tool name and the value of the parameter at
                // index 3.
                IGPValue gpvalue = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, Name, outparam,
                        inparamGPValue, outputExtension, 27);

                m_GPUtilities.PackGPValue(gpvalue, outparam);
            }

        }

        /// <summary>
        /// This is the primary function where the underlying geoprocessing operationsis performed 
        /// and is called by the GeoProcessor when the user clicks Ok on the Dialog.  The difficulty
        /// in the code can usually be found in extracting data out of the variant array to be used
        /// as input parameters for your tool.
        /// 
        /// 
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pTrackCancel"></param>
        /// <param name="pEnvMgr"></param>
        /// <param name="pMessages"></param>
        public void Execute(IArray paramvalues, ITrackCancel pTrackCancel, IGPEnvironmentManager pEnvMgr, IGPMessages pMessages)
        {
            try
            {
                // parameters
                IGPParameter inparam = (IGPParameter)paramvalues.get_Element(4);
                // Index 4 is input_dem_or_value: its value decides which script runs.
                string inparamstr = m_GPUtilities.UnpackGPValue(inparam).GetAsText();
                // These are relative paths; ScriptRunner resolves them against the assembly folder,
                // where the scripts are copied.
                string pySrc = @"./sun_illumination/cast_shadows.py";
                string inputDEM_Value;
                // A raster (a DEM, also one in a geodatabase) selects cast_shadows.py. A number (a
                // constant height) selects cast_shadows2.py.
                if (!(m_GPUtilities.UnpackGPValue(inparam) is IGPDouble))
                {
                    inputDEM_Value = inparamstr;
                    pySrc = @"./sun_illumination/cast_shadows.py";
                }
                else
                {
                    inputDEM_Value = inparamstr;
                    pySrc = @"./sun_illumination/cast_shadows2.py";
                }

                // run the script
                ScriptRunner pScriptRunner = new ScriptRunner();
                // All parameters are passed through unchanged, so the scripts must expect them in
                // ParameterInfo's order.
                pScriptRunner.RunScript(pySrc, paramvalues, pTrackCancel, pEnvMgr, pMessages);
            }
            catch(Exception e)
            {
                throw e;
            }

        }

        //This is the primary ArcMap to ArcToolbox interface.  This method is the ArcGIS Entry point for 
        //all ArcToolbox operations for validation.  This calls the InternalValidate method in 
        //the GPUtilities object.  This will validate any input parameters based on constraints
        //placed on the parameters when they were created.  Consult with the UpdateValue section of your code
        //for any additional validation you wish to perform.  You can also change the IGPMessages on any 
        //parameter to redirect to the 
        //ArcToolbox dialog.  
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // The parameter definitions are built once, on first validation, and reused on later
            // calls.
            if (m_Parameters == null)
                m_Parameters = ParameterInfo;

            // Defaults are filled in before InternalValidate, so a generated output name is
            // validated in the same pass.
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            // InternalValidate checks the values against the domains and dependencies declared in
            // ParameterInfo, such as the numeric field types and the cell size limit.
            IGPMessages messages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            UpdateMessages(paramvalues, envMgr, messages);
            return messages;
        }

        #endregion
    }

}
