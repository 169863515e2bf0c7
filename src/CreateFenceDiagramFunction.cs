/*
 * This tool will create a fence diagram which is a multipatch feature class that are surface profiles along a set of lines.
 * Multiple surfaces can be specified and any number of profile lines can be used to create the fence diagram.
 * The resulting multipatch will stack the surfaces from top to bottom in the order they are specified.
 * A "top" and "bottom" are field are created to track which surfaces are connected to each patch.
 */


using System;
using System.Linq;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Carto;


namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Builds the fence diagram as a geoprocessing function. ParameterInfo declares five
    /// parameters. Validate runs UpdateParameters, then the internal validation, then
    /// UpdateMessages. Execute drapes each cross-section line over every surface in turn. It then
    /// writes multipatch triangle strips that drop from that profile to the highest other surface
    /// underneath. CalcIntersect, FindNextLowerSurface and FindSurfaceDomainIntersection locate
    /// where a wall must end because the surface beneath it changes. Execute_old performs the same
    /// walk on profile vertices instead of fixed-distance samples, with four parameters.
    /// </summary>
    public class CreateFenceDiagramFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter definitions taken from ParameterInfo on the first Validate call and reused
        /// afterwards. InternalValidate compares the incoming values against these declared types
        /// and domains.
        /// </summary>
        private IArray m_Parameters;
        private IGPUtilities m_GPUtilities; // Do not initialize here as a remotely hosted GP server cannot create a GPUtilities from this class constructor, must be done in the constructor.
        /// <summary>
        /// Name returns this value, UpdateParameters passes it into the default output name, and
        /// FullName looks it up in the function factory, so all three depend on this one string.
        /// </summary>
        private string m_ToolName = "CreateFenceDiagram";
        /// <summary>
        /// Only a bare file name; MetadataFile joins it to the folder of the running assembly, so
        /// the XML has to ship beside the DLL.
        /// </summary>
        private string m_metadatafile = "CreateFenceDiagram.xml";

       
        //Constructor
        public CreateFenceDiagramFunction()
        {            
            // Create the GP Utilties helper class
            m_GPUtilities = new GPUtilitiesClass();      
        }



        #region IGPFunction2 Members

        // Properties

        /// <summary>
        /// The name property is the internal name of the tool function.
        /// By convention, this is typically the verb and noun associated with the function, with no spaces (SelectLayerByAttribute).
        /// </summary>
        public string Name
        {
            get { return m_ToolName; }
        }
        /// <summary>
        /// Inline help for the DisplayName can be found in
        /// - http://msdn.microsoft.com/en-us/library/ms777502.aspx.
        ///
        /// ...SDK\help\ArcGIS Engine Help\Geoprocessing\tasks\Overview_of_tools_and_toolboxes\Creating_tools_from_functions\INTERFACE_HOW_TO_Add_the_display_name.htm
        /// </summary>
        public string DisplayName
        {
            get { return "Create Fence Diagram"; }

        }
        
        /// <summary>
        /// A field only an issue for DTE (.Dispatch) calls from scripts.
        /// </summary>
        public int HelpContext
        {
            get { return 0; }

        }
        /// <summary>
        /// Currently not in use.
        /// </summary>
        public string HelpFile
        {
            get { return ""; }

        }



        /// <summary>
        /// Dictates whether the tool is licensed for execution: Advanced.
        /// </summary>
        /// <returns>A Boolean denoting whether the tool is licensed for execution.</returns>
        /// <remarks>
        /// IAoInitialize interface is part of the Esri.ArcGIS.System namespace.
        /// In C#, pInit holds a value of type Esri.ArcGIS.System.IAoInitialize.
        /// </remarks>
        public bool IsLicensed()
        {
            // Tries six product levels in a fixed order: Advanced, Standard, Basic, Engine,
            // EngineGeoDB, ArcServer. It stops at the first one for which the 3D Analyst extension
            // reports available. That product is initialized and the extension checked out, so
            // this call changes licensing state rather than only querying it. When no product
            // qualifies, nothing is initialized and the result stays false.
            bool functionReturnValue = false;

            // Every branch compares against this status; any other status returned for a product
            // makes that test fail and the next product in the chain is tried.
            esriLicenseStatus licenseStatusReturn = esriLicenseStatus.esriLicenseAvailable;

            IAoInitialize pInit = new AoInitializeClass();

            // Example: if Advanced lacks the extension but Standard has it, this test fails, the
            // Standard test passes, Standard is initialized, and the else-if chain skips the
            // remaining products.
            if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatusReturn)
            {
                // The product is initialized before the extension is checked out, so the checkout
                // is made under the product that was just chosen.
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                functionReturnValue = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatusReturn)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                functionReturnValue = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatusReturn)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                functionReturnValue = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatusReturn)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                functionReturnValue = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatusReturn)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                functionReturnValue = true;
            }
            else if (pInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatusReturn)
            {
                pInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                pInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                functionReturnValue = true;
            }
            // True only when one of the six branches ran its initialize and checkout.
            return functionReturnValue;
        }
        public string MetadataFile
        {
            get
            {
                // Example: a tool DLL sitting in a folder named bin gives
                // bin\CreateFenceDiagram.xml; the current working directory plays no part.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }


        /// <summary>
        /// A new array is built on every read, in a fixed order that UpdateParameters and Execute
        /// read by position: 0 lines, 1 TIN list, 2 output, 3 sample distance, 4 base height.
        /// Inserting or reordering an entry shifts those indices and breaks both readers, as well
        /// as the Top and Bottom meaning of surface indices.
        /// </summary>
        public ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get
            {
                // Set up the data types
                IArray parameterArray = new ArrayClass();

                // Cross Section Lines
                IGPParameterEdit3 inCrossSections = new GPParameterClass();
                inCrossSections.DataType = new GPFeatureLayerTypeClass();
                inCrossSections.Value = new GPFeatureLayerClass();
                inCrossSections.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inCrossSections.DisplayName = "Input Cross Section Lines";
                inCrossSections.Name = "input_cross_sections";
                inCrossSections.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // The domain admits only simple polyline feature classes. Execute relies on this
                // when it casts each feature's shape to a point collection and hands it to
                // GetProfile as a line.
                IGPFeatureClassDomain featureClassDomain = new GPFeatureClassDomainClass();
                featureClassDomain.AddFeatureType(esriFeatureType.esriFTSimple);
                featureClassDomain.AddType(esriGeometryType.esriGeometryPolyline);
                inCrossSections.Domain = featureClassDomain as IGPDomain;
                parameterArray.Add(inCrossSections);

                // Surfaces
                inCrossSections = new GPParameterClass();
                // The inCrossSections variable now holds a fresh parameter object, so the line
                // parameter already added at index 0 is unaffected. Each list member must be a TIN
                // layer. The list order becomes the surface index later written to the Top and
                // Bottom fields.
                IGPDataType inSurface = new GPTinLayerTypeClass();
                IGPMultiValueType surfaceDataType = new GPMultiValueTypeClass();
                // The multivalue type and its empty starting value share the same member type, so
                // the initial value matches the declared data type.
                surfaceDataType.MemberDataType = inSurface;
                IGPMultiValue surfaceValue = new GPMultiValueClass();
                surfaceValue.MemberDataType = inSurface;
                inCrossSections.Name = "tin_surfaces";
                inCrossSections.DisplayName = "TIN Surfaces";
                inCrossSections.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                inCrossSections.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inCrossSections.DataType = (IGPDataType)surfaceDataType;
                inCrossSections.Value = (IGPValue)surfaceValue;
                parameterArray.Add(inCrossSections);

                // Output Multipatches
                IGPParameterEdit3 outMultipatches = new GPParameterClass();
                // Declared as an output feature class element. Execute deletes any dataset already
                // at this path before creating the multipatch class there.
                outMultipatches.DataType = new DEFeatureClassTypeClass();
                outMultipatches.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outMultipatches.DisplayName = "Output Multipatch Feature Class";
                outMultipatches.Name = "output_multipatches";
                outMultipatches.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(outMultipatches);

                // Sample Distance 
                IGPDomain domain = new GPNumericDomainClass();
                ((IGPNumericDomain)domain).LowLimit = 0;
                ((IGPNumericDomain)domain).LowLimitInclusive = false;
                // The domain above sets a low limit of 0, exclusive, so zero and negative
                // distances fail validation. Execute advances its sampling loop by this value, so
                // the loop only moves forward while it stays positive.
                IGPParameterEdit3 sampleDistance = new GPParameterClass();
                sampleDistance.DataType = new GPDoubleTypeClass();
                sampleDistance.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                sampleDistance.DisplayName = "Sample Distance";
                sampleDistance.Name = "sample_distance";
                sampleDistance.Domain = domain;
                sampleDistance.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameterArray.Add(sampleDistance);

                // Base Height Value 
                IGPParameterEdit3 baseValue = new GPParameterClass();
                baseValue.DataType = new GPDoubleTypeClass();
                baseValue.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                baseValue.DisplayName = "Base Surface Height";
                baseValue.Name = "base_surface_height";
                // Optional: when it is left empty, Execute appends no flat base surface, and the
                // lowest walls end on the lowest input TIN.
                baseValue.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameterArray.Add(baseValue);

                return parameterArray;
            }
        }



        /// <summary>
        /// This is a typical validation function.
        /// For an explanation of all the core concepts and methods you will use to create a validation method, read:
        /// - http://help.arcgis.com/en/sdk/10.0/caq/index.html#/Coding_a_validation_method_for_a_tool/00200000045n000000/.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="updateValues"></param>
        /// <param name="envMgr"></param>
        /// <returns></returns>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Set the properties of the array that stores parameter information (each item is a method in this object).
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            // Call the base object's update method before adding our custom update behavior.
            // Initializes the messages that get sent back to the client. 
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);



            // Get reults from the base validation object.
            IGPMessages validateMessages;
            // Because UpdateParameters ran first when updateValues is true, a generated default
            // output is already packed into paramvalues. InternalValidate therefore checks that
            // value. UpdateMessages then appends to the same message object that is returned.
            validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            // After calling the base class validation, add any additional warnings or errors.
            UpdateMessages(paramvalues, envMgr, validateMessages);


            // Return the messages.
            return validateMessages; // Base functionality - Add any additional warnings to the validateMessages.
        }



        /// <summary>
        /// Update the parameters of the tool at the client before going to validate().
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr"></param>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // Parameters are read by the positions ParameterInfo declares: index 0 is the
            // cross-section input and index 2 the output.
            IGPParameter inParameter = (IGPParameter)paramvalues.get_Element(0);
            IGPValue dataset = m_GPUtilities.UnpackGPValue(inParameter);

            IGPParameter outParameter = (IGPParameter)paramvalues.get_Element(2);
            IGPValue output = m_GPUtilities.UnpackGPValue(outParameter);

            // A default is generated only while the user has neither edited the output nor given
            // it a value. Once a path is typed, Altered is true and the user's choice is kept on
            // later passes.
            if (!outParameter.Altered && output.IsEmpty())
            {
                // Generate the output filename from the input and function name
                string gdbType = "";
                // The extension test ignores case. An input named Lines.SHP has extension .SHP,
                // Compare returns 0, and gdbType becomes shp so the default output is formed for a
                // shapefile. Other inputs leave gdbType unchanged.
                if (string.Compare(System.IO.Path.GetExtension(dataset.GetAsText()), ".shp", true) == 0)
                {
                    gdbType = "shp";
                }
                IGPValue defaultOutput = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, Name, outParameter, dataset, gdbType, 27);

                // Writing the default back into the parameter lets the validation that follows in
                // Validate see it as the output value.
                m_GPUtilities.PackGPValue(defaultOutput, outParameter);
            }

        }




        /// <summary>
        /// Update the messages created internally by Validate() before returning it to the user.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr"></param>
        /// <param name="Messages"></param>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            // Add tool-specific validation here.
            // Use Messages.AddWarning() and Messages.AddError() to add into the IGPMessages created in Validate()
            //  after InternalValidate()

        }

        /// <summary>
        /// Creates the fence diagram from the vertices of each surface profile.
        /// </summary>
        public void Execute_old(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // Get the parameters
            IGPParameter2 inputCrossSectionsParameter = (IGPParameter2)paramvalues.get_Element(0);
            // This variant reads only the first four parameters by position, so no base height is
            // read and no flat surface is ever appended.
            IGPValue inputCrossSections = m_GPUtilities.UnpackGPValue(inputCrossSectionsParameter);

            IGPParameter2 inputTINsParameter = (IGPParameter2)paramvalues.get_Element(1);
            IGPValue inputTINs = m_GPUtilities.UnpackGPValue(inputTINsParameter);

            IGPParameter2 outputParameter = (IGPParameter2)paramvalues.get_Element(2);
            IGPValue output = m_GPUtilities.UnpackGPValue(outputParameter);

            IGPParameter2 optParameter = (IGPParameter2)paramvalues.get_Element(3);
            IGPValue optValue = m_GPUtilities.UnpackGPValue(optParameter);

            // Initalize fetaure set , profile line set  anad TIN array variables

            IFeatureClass profileLines = null;
            IGeoDataset crossGeoDataset = null;
            IQueryFilter profileFilter = null;
            IFeatureCursor profileCursor = null;
            IFeature profileLine = null;

            IFeatureClass outputFC = null;
            IFeatureCursor insertCursor = null;
            IFeatureBuffer outBuffer = null;
            IGPMultiValue inputTINSMultiValue = null;
            IArray tinsArray = new ArrayClass();
            ITinAdvanced2 tin = null;

            IGPExtent gpEnv = null;
            IEnvelope gpExtent = null;
            IEnvelope extentEnvelope = null;

            IGPValue gpValue = null;
            esriGPExtentEnum eeType;
            double sampleDistance = -1.0;

            int topField = -1;
            int bottomField = -1;
            int numProfiles = -1;

            bool bQuitTool = false;


            try
            {
                // Get the cross section line feature layer and create a geodataset system
                // Get the number of target features where extents are present with query filter
                if (inputCrossSections is DEFeatureClass)
                {
                    // A feature class opened directly leaves profileFilter null, so FeatureCount
                    // and Search cover every feature. A layer decodes to its class plus its query
                    // filter, which then restricts both.
                    profileLines = (IFeatureClass)m_GPUtilities.OpenDataset(inputCrossSections);
                }
                else
                {
                    m_GPUtilities.DecodeFeatureLayer(inputCrossSections, out profileLines, out profileFilter);
                }

                crossGeoDataset = (IGeoDataset)profileLines;
                // The count only sets the progressor's range.
                numProfiles = profileLines.FeatureCount(profileFilter);


                // Get the input TIN surfaces and add them to an array
                inputTINSMultiValue = (IGPMultiValue)inputTINs;

                for (int i = 0; i < inputTINSMultiValue.Count; i++)
                {
                    IGPValue TINValue = inputTINSMultiValue.get_Value(i);

                    if (TINValue is DETin)
                    {
                        // Each list entry is either a TIN dataset on disk or a TIN layer whose
                        // dataset is taken; both are stored in tinsArray in parameter order.
                        tin = (ITinAdvanced2)m_GPUtilities.OpenDataset(TINValue);
                    }
                    else
                    {
                        tin = (ITinAdvanced2)(m_GPUtilities.DecodeLayer(TINValue) as ITinLayer).Dataset;
                    }

                    tinsArray.Add(tin);
                }


                // Values: Sample Distance 

                sampleDistance = ((IGPDouble)optValue).Value;


                // Create an empty multipatch feature class if it does not already exist
                if (m_GPUtilities.Exists(output))
                    m_GPUtilities.Delete(output);

                // Any dataset already at the output path was deleted above. The path is then split
                // into its workspace and optional feature dataset so the multipatch class is
                // created in the right container.
                IDataElement outEle = (IDataElement)output;
                string outName = outEle.Name;
                string outCatalog = outEle.GetPath();
                IGPUtilities gpUtil = new GPUtilitiesClass() as IGPUtilities;
                IFeatureClassName outputInfoObject = (IFeatureClassName)gpUtil.CreateFeatureClassName(outEle.CatalogPath);
                IFeatureWorkspace ws = (IFeatureWorkspace)((IName)((IDatasetName)outputInfoObject).WorkspaceName).Open();
                ISpatialReference spatialRef = crossGeoDataset.SpatialReference;

                // Call the export
                dbUtilFunctions.dbUtil util = new dbUtilFunctions.dbUtil();

                if (outputInfoObject.FeatureDatasetName == null)
                {
                    util.CreateFeatureClassWS(ws, outName, esriGeometryType.esriGeometryMultiPatch, false, true, spatialRef, -1);
                }
                else
                {
                    IFeatureDataset fds = (IFeatureDataset)((IName)outputInfoObject.FeatureDatasetName).Open();
                    util.CreateFeatureClassDS(fds, outName, esriGeometryType.esriGeometryMultiPatch, false, true, -1);
                }

                // Create the field to manage the surface on the top and bottom of the given multipatch
                outputFC = ws.OpenFeatureClass(outName);
                // Top and Bottom hold surface indices in tinsArray, not heights.
                util.AddField(outputFC, "Top", true, esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                util.AddField(outputFC, "Bottom", true, esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                topField = outputFC.FindField("Top");
                bottomField = outputFC.FindField("Bottom");

                // Create an insert cursor to output the results
                insertCursor = outputFC.Insert(true);
                outBuffer = outputFC.CreateFeatureBuffer();

                // Get the output extent of the process
                gpValue = envMgr.FindEnvironment("extent").Value;
                if (gpValue is IGPExtent)
                {
                    gpEnv = (IGPExtent)gpValue;
                    gpExtent = (IEnvelope)gpEnv.GetExtent(out eeType);
                    if (eeType == esriGPExtentEnum.esriGPExtentValue)
                    {
                        if (!gpValue.GetAsText().Equals(""))
                        {
                            extentEnvelope = new EnvelopeClass();
                            extentEnvelope.XMin = gpExtent.XMin;
                            extentEnvelope.XMax = gpExtent.XMax;
                            extentEnvelope.YMin = gpExtent.YMin;
                            extentEnvelope.YMax = gpExtent.YMax;
                        }
                    }
                }
                else if (gpValue is GPEnvelope)
                {
                    esriGPExtentEnum extentType;
                    IEnvelope tempEnvelope = ((IGPUtilities2)m_GPUtilities).GetExtent(gpValue, out extentType); // for all implementations of the interface (you don't care about the object behind ii)
                    if (tempEnvelope != null)
                    {
                        extentEnvelope = new EnvelopeClass();
                        extentEnvelope.XMin = tempEnvelope.XMin;
                        extentEnvelope.XMax = tempEnvelope.XMax;
                        extentEnvelope.YMin = tempEnvelope.YMin;
                        extentEnvelope.YMax = tempEnvelope.YMax;
                    }
                }

                if (extentEnvelope == null)
                {
                    IEnvelope dsExtent = crossGeoDataset.Extent;
                }

                // Start a progress bar
                IStepProgressor progressor = (IStepProgressor)TrackCancel.Progressor;
                progressor.StepValue = 1;
                progressor.MaxRange = numProfiles;
                progressor.Show();

                profileCursor = profileLines.Search(profileFilter, true);
                profileLine = profileCursor.NextFeature();

                // The surface loop here is the same as in Execute. The difference is below: the
                // strip walks the vertices GetProfile returned rather than resampling the profile
                // at a fixed step.
                while (profileLine != null)
                {
                    // Get the profile line
                    IPointCollection profileTester = (IPointCollection)profileLine.Shape;

                    // Loop through every surface and create a profile from each
                    for (int i = 0; i < tinsArray.Count; i++)
                    {
                        ISurface surface = (ISurface)tinsArray.get_Element(i);
                        IGeometry surfaceCrossSection;
                        // A positive distance is passed to GetProfile as its sample distance;
                        // otherwise GetProfile chooses its own spacing.
                        if (sampleDistance > 0)
                        {
                            surface.GetProfile((IGeometry)profileTester, out surfaceCrossSection, (object)sampleDistance);
                        }
                        else
                        {
                            surface.GetProfile((IGeometry)profileTester, out surfaceCrossSection, Type.Missing); // get default sample distance
                        }
                        IPointCollection surfaceTester = (IPointCollection)surfaceCrossSection;

                        // When the profile cast yields null, this surface adds nothing for this
                        // line.
                        if (surfaceTester != null)
                        {
                            IGeometryCollection holdMultiPatch;
                            IPointCollection holdPointArray;
                            IGeometryCollection pathTester = (IGeometryCollection)surfaceTester;

                            // Loop through the separate surface profile -> for terrain surfaces there will be one polyline returned
                            for (int m = 0; m < pathTester.GeometryCount; m++)
                            {
                                // Each profile part starts its own multipatch, strip and floor,
                                // because firstSurface and currentSurface are declared inside this
                                // loop.
                                holdMultiPatch = new MultiPatchClass();
                                holdPointArray = new TriangleStripClass();

                                IPointCollection pathPoints = (IPointCollection)pathTester.get_Geometry(m);

                                int firstSurface = -1;
                                int currentSurface = -1;

                                // Loop through the points on the surface profile
                                for (int p = 0; p < pathPoints.PointCount; p++)
                                {
                                    // Each profile vertex is used as a top point in its own right,
                                    // with no resampling. The previous sample used at a floor
                                    // change is therefore simply vertex p - 1.
                                    IPoint profPt = pathPoints.get_Point(p);
                                    double lowSurf = -999999999;

                                    // The top point is appended at once. If this vertex has no
                                    // floor or a different floor, it is removed again before
                                    // anything else is appended.
                                    holdPointArray.AddPoint((IPoint)((IClone)profPt).Clone(), Type.Missing, Type.Missing);

                                    currentSurface = -1;

                                    // Compare this point to all the other surfaces - the highest surface below the point is saved
                                    for (int t = 0; t < tinsArray.Count; t++)
                                    {
                                        if (t != i)
                                        {
                                            surface = (ISurface)tinsArray.get_Element(t);

                                            // Surfaces are sampled at the vertex's XY. The highest
                                            // one below the vertex's Z, ignoring void heights,
                                            // becomes currentSurface, and its height becomes
                                            // lowSurf.
                                            double testZValue = surface.GetElevation(profPt);
                                            if (!surface.IsVoidZ(testZValue))
                                            {
                                                if ((testZValue < profPt.Z) && (testZValue > lowSurf))
                                                {
                                                    lowSurf = testZValue;
                                                    currentSurface = t;
                                                }
                                            }
                                        }

                                    }

                                    // The first vertex with a floor fixes the strip's floor.
                                    // Because of that, a transition needs an earlier vertex, and p
                                    // - 1 is always a valid index there.
                                    if (firstSurface == -1)
                                        firstSurface = currentSurface;


                                    //
                                    // Do the patch creation work
                                    //
                                    IPoint lowerPoint = null;
                                    IPoint intersectPoint = null;

                                    if (currentSurface != -1)
                                    {
                                        if (currentSurface != firstSurface)
                                        {
                                            // Remove last vertex - need to interpolate to two surfaces
                                            holdPointArray.RemovePoints(holdPointArray.PointCount - 1, 1);
                                            // The crossing is searched in the same order as in
                                            // Execute. First the segment between the two vertices
                                            // is tested against the old floor, then against the
                                            // new floor, then the two fallbacks. This variant has
                                            // no intermediate-surface check.
                                            bool passPointsCheck1 = false;

                                            // New branch - first check if need to interpolate a new location from multiple surface domains
                                            intersectPoint = CalcIntersect(pathPoints.get_Point(p - 1), profPt, (ISurface)tinsArray.get_Element(firstSurface));
                                            if (intersectPoint != null)
                                            {
                                                holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);
                                                passPointsCheck1 = true;
                                            }
                                            else
                                            {
                                                // Different previous location used for points inbetween different surface height values along profile lines
                                                intersectPoint = CalcIntersect(pathPoints.get_Point(p - 1), profPt, (ISurface)tinsArray.get_Element(currentSurface));

                                                if (intersectPoint != null)
                                                {
                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);
                                                    lowerPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(firstSurface);
                                                    lowerPoint.Z = surface.GetElevation(intersectPoint);
                                                    holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);

                                                    passPointsCheck1 = true;
                                                }
                                            }



                                            //This code will not be utilized unless previous (in) and successive (out) points cannot be found
                                            // from a surface -> sure indication of irregular surface triangle sizes
                                            // Only a problem when a large amount of points having the same surface comparison - very irregular TIN surfaces
                                            bool passPointsCheck2 = false;
                                            IPoint bottomPoint = null;
                                            // Reached only when the segment between vertices meets
                                            // neither floor. The line from the last strip vertex
                                            // down to the old floor under this vertex is tested
                                            // against the new floor instead.
                                            if (!passPointsCheck1)
                                            {
                                                // Sample the previous surface at the current location
                                                lowerPoint = (IPoint)((IClone)profPt).Clone();
                                                surface = (ISurface)tinsArray.get_Element(firstSurface);
                                                lowerPoint.Z = surface.GetElevation(profPt);

                                                // Get a line segment and locate a point on the surface intersecting the line - this helps the transition be smoother
                                                intersectPoint = CalcIntersect(holdPointArray.get_Point(holdPointArray.PointCount - 1), lowerPoint, (ISurface)tinsArray.get_Element(currentSurface));
                                                if (intersectPoint != null)
                                                {
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);

                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                    passPointsCheck2 = true;
                                                }
                                            }

                                            double otherZValue = -999999999;

                                            // Another branch dealing with a transition into a void area of the TIN
                                            // First, calculate if the length to travel to the next surface is simply along the profile line
                                            bool passPointsCheck3 = false;
                                            bool passPointsCheck4 = false;

                                            // Void handling: the segment is intersected with the
                                            // outline of the old floor's data area, then with the
                                            // new floor's outline when the first gives no points.
                                            if (!passPointsCheck1 && !passPointsCheck2)
                                            {
                                                surface = (ISurface)tinsArray.get_Element(firstSurface);
                                                ITopologicalOperator domainProfileTest = (ITopologicalOperator)surface.Domain;
                                                IPointCollection profilePointsDomainTest;
                                                IPointCollection domainIntersectPoints = new MultipointClass();

                                                profilePointsDomainTest = new PolylineClass();
                                                profilePointsDomainTest.AddPoint(holdPointArray.get_Point(holdPointArray.PointCount - 1), Type.Missing, Type.Missing);
                                                profilePointsDomainTest.AddPoint(profPt, Type.Missing, Type.Missing);

                                                domainIntersectPoints = (IPointCollection)domainProfileTest.Intersect((IGeometry)profilePointsDomainTest, esriGeometryDimension.esriGeometry0Dimension);

                                                if (domainIntersectPoints.PointCount > 0)
                                                {
                                                    intersectPoint = domainIntersectPoints.get_Point(domainIntersectPoints.PointCount - 1);
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);

                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                    passPointsCheck3 = true;
                                                }
                                                else
                                                {
                                                    surface = (ISurface)tinsArray.get_Element(currentSurface);
                                                    ITopologicalOperator topProfileTest = (ITopologicalOperator)surface.Domain;
                                                    profilePointsDomainTest = new PolylineClass();
                                                    profilePointsDomainTest.AddPoint(holdPointArray.get_Point(holdPointArray.PointCount - 1), Type.Missing, Type.Missing);
                                                    profilePointsDomainTest.AddPoint(profPt, Type.Missing, Type.Missing);

                                                    domainIntersectPoints = new MultipointClass();
                                                    domainIntersectPoints = (IPointCollection)topProfileTest.Intersect((IGeometry)profilePointsDomainTest, esriGeometryDimension.esriGeometry0Dimension);

                                                    if (domainIntersectPoints.PointCount > 0)
                                                    {
                                                        intersectPoint = domainIntersectPoints.get_Point(domainIntersectPoints.PointCount - 1);
                                                        otherZValue = intersectPoint.Z;
                                                        bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                        surface = (ISurface)tinsArray.get_Element(i);
                                                        bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                        holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);

                                                        surface = (ISurface)tinsArray.get_Element(firstSurface);
                                                        double testHeightValue = surface.GetElevation(intersectPoint);
                                                        if (!surface.IsVoidZ(testHeightValue))
                                                            intersectPoint.Z = testHeightValue;

                                                        holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                        passPointsCheck4 = true;

                                                    }
                                                }

                                            }

                                            //
                                            // Done with domain checks for new point creation
                                            //

                                            if (holdPointArray.PointCount > 2)
                                            {
                                                // A strip must hold at least three vertices to form
                                                // one triangle, so a single pair is not written.
                                                holdMultiPatch.AddGeometry((IGeometry)holdPointArray, Type.Missing, Type.Missing);
                                                outBuffer.Shape = (IGeometry)holdMultiPatch;
                                                outBuffer.set_Value(topField, i);
                                                outBuffer.set_Value(bottomField, firstSurface);
                                                insertCursor.InsertFeature(outBuffer);
                                            }

                                            // Reset the patch creation variables
                                            holdMultiPatch = new MultiPatchClass();
                                            holdPointArray = new TriangleStripClass();

                                            //
                                            // Start adding new points to the feature
                                            //
                                            if (intersectPoint != null)
                                            {

                                                // The new strip opens at the crossing and, when the
                                                // new floor lies more than 0.1 away from it, a
                                                // bottom point on that floor.
                                                if (passPointsCheck1)
                                                {
                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                    lowerPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(currentSurface);
                                                    lowerPoint.Z = surface.GetElevation(intersectPoint);
                                                    if (Math.Abs(lowerPoint.Z - intersectPoint.Z) > .1)
                                                        holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);
                                                }
                                                else if (passPointsCheck2)
                                                {
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);
                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);
                                                }
                                                else if (passPointsCheck3)
                                                {
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);
                                                    surface = (ISurface)tinsArray.get_Element(currentSurface);

                                                    double newHeight = surface.GetElevation(intersectPoint);
                                                    if (!surface.IsVoidZ(newHeight))
                                                        intersectPoint.Z = newHeight;

                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                }
                                                else if (passPointsCheck4)
                                                {
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);
                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);

                                                    intersectPoint.Z = otherZValue;
                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                }
                                            }

                                            // The vertex removed earlier returns here as the top,
                                            // after the crossing points, followed by its floor
                                            // partner at lowSurf.
                                            holdPointArray.AddPoint((IPoint)((IClone)profPt).Clone(), Type.Missing, Type.Missing);

                                            lowerPoint = (IPoint)((IClone)profPt).Clone();
                                            lowerPoint.Z = lowSurf;
                                            holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);
                                        }
                                        else
                                        {
                                            // Same floor as before: only the bottom partner is
                                            // appended, continuing the top/bottom alternation.
                                            lowerPoint = (IPoint)((IClone)profPt).Clone();
                                            lowerPoint.Z = lowSurf;
                                            holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);
                                        }



                                        // Reset for the next area
                                        firstSurface = currentSurface;
                                    }
                                    else
                                    {
                                        // Only do one transition - like outside the TIN area - no interpolation of value.
                                        holdPointArray.RemovePoints(holdPointArray.PointCount - 1, 1);

                                        // Write the results
                                        if (holdPointArray.PointCount > 2)
                                        {
                                            holdMultiPatch.AddGeometry((IGeometry)holdPointArray, Type.Missing, Type.Missing);
                                            outBuffer.Shape = (IGeometry)holdMultiPatch;
                                            outBuffer.set_Value(topField, i);
                                            outBuffer.set_Value(bottomField, firstSurface);
                                            insertCursor.InsertFeature(outBuffer);
                                        }

                                        // Reset the patch creation variables
                                        holdMultiPatch = new MultiPatchClass();
                                        // Unlike Execute, firstSurface keeps its pre-gap value
                                        // here. The next vertex that has a floor is compared with
                                        // the floor from before the gap.
                                        holdPointArray = new TriangleStripClass();
                                    }

                                    // End interval point loop
                                }

                                // End loop that goes through different part of the profile line intersecting the given TIN surface

                                if (holdPointArray.PointCount > 2)
                                {
                                    // Whatever strip is still open after the last vertex is
                                    // written with the last floor as Bottom.
                                    holdMultiPatch.AddGeometry((IGeometry)holdPointArray, Type.Missing, Type.Missing);
                                    outBuffer.Shape = (IGeometry)holdMultiPatch;
                                    outBuffer.set_Value(topField, i);
                                    outBuffer.set_Value(bottomField, firstSurface);
                                    insertCursor.InsertFeature(outBuffer);
                                    holdMultiPatch = new MultiPatchClass();
                                    holdPointArray = new TriangleStripClass();
                                }

                            }


                        }
                    }

                    profileLine = profileCursor.NextFeature();
                }
            }
            catch (Exception ex)
            {
                // Error catch in this method
                if (!bQuitTool)
                    Messages.AddError(100, ex.Message);

                // The original message reaches the user only through Messages with code 100; a new
                // exception then carries the failure to the caller.
                throw new System.Exception();
            }
            finally
            {
                // "Finally" handler for COM cleanup (IMPORTANT if you want to avoid memory leaks)
                if (profileLines != null)
                    Marshal.ReleaseComObject(profileLines);
                // Each COM object is released only if it was created before any failure, which is
                // why each release is guarded by a null check.
                if (outBuffer != null)
                    Marshal.ReleaseComObject(outBuffer);
                if (insertCursor != null)
                    Marshal.ReleaseComObject(insertCursor);
                if (outputFC != null)
                    Marshal.ReleaseComObject(outputFC);
            }
        }

        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // Get the parameters
            IGPParameter2 inputCrossSectionsParameter = (IGPParameter2)paramvalues.get_Element(0);
            // All five values are read by the positions ParameterInfo declares. optValue is the
            // sample distance, and baseHeightValue the optional flat base height.
            IGPValue inputCrossSections = m_GPUtilities.UnpackGPValue(inputCrossSectionsParameter);

            IGPParameter2 inputTINsParameter = (IGPParameter2)paramvalues.get_Element(1);
            IGPValue inputTINs = m_GPUtilities.UnpackGPValue(inputTINsParameter);

            IGPParameter2 outputParameter = (IGPParameter2)paramvalues.get_Element(2);
            IGPValue output = m_GPUtilities.UnpackGPValue(outputParameter);

            IGPParameter2 optParameter = (IGPParameter2)paramvalues.get_Element(3);
            IGPValue optValue = m_GPUtilities.UnpackGPValue(optParameter);

            IGPParameter2 baseHeightParameter = (IGPParameter2)paramvalues.get_Element(4);
            IGPValue baseHeightValue = m_GPUtilities.UnpackGPValue(baseHeightParameter);


            // Initalize fetaure set , profile line set  anad TIN array variables

            IFeatureClass profileLines = null;
            IGeoDataset crossGeoDataset = null;
            IQueryFilter profileFilter = null;
            IFeatureCursor profileCursor = null;
            IFeature profileLine = null;

            IFeatureClass outputFC = null;
            IFeatureCursor insertCursor = null;
            IFeatureBuffer outBuffer = null;
            IGPMultiValue inputTINSMultiValue = null;
            // Surfaces are stored in parameter order. Every later loop addresses a surface only by
            // its index here, and those same indices go into Top and Bottom. Any added surface
            // must therefore be appended after the inputs.
            IArray tinsArray = new ArrayClass();
            ITinAdvanced2 tin = null;

            IGPExtent gpEnv = null;
            IEnvelope gpExtent = null;
            IEnvelope extentEnvelope = null;

            IGPValue gpValue = null;
            esriGPExtentEnum eeType;
            double sampleDistance = -1.0;
            // Assigned only when a base height is given; it is read only inside that same branch.
            double zOffset;

            int topField = -1;
            int bottomField = -1;
            int numProfiles = -1;

            bool bQuitTool = false;


            try
            {
                // Get the cross section line feature layer and create a geodataset system
                // Get the number of target features where extents are present with query filter
                if (inputCrossSections is DEFeatureClass)
                {
                    // A feature class opened directly leaves profileFilter null, so FeatureCount
                    // and Search below cover every feature. A feature layer decodes to its class
                    // plus the layer's query filter, which then limits both.
                    profileLines = (IFeatureClass)m_GPUtilities.OpenDataset(inputCrossSections);
                }
                else
                {
                    m_GPUtilities.DecodeFeatureLayer(inputCrossSections, out profileLines, out profileFilter);
                }

                crossGeoDataset = (IGeoDataset)profileLines;
                // Used only as the progressor's range, with one step per profile line.
                numProfiles = profileLines.FeatureCount(profileFilter);


                // Get the input TIN surfaces and add them to an array
                inputTINSMultiValue = (IGPMultiValue)inputTINs;

                // Each entry is either a TIN dataset opened from its path or a TIN layer whose
                // dataset is taken. Both end up as ITinAdvanced2 at the same index they had in the
                // parameter list.
                for (int i = 0; i < inputTINSMultiValue.Count; i++)
                {
                    IGPValue TINValue = inputTINSMultiValue.get_Value(i);

                    if (TINValue is DETin)
                    {
                        tin = (ITinAdvanced2)m_GPUtilities.OpenDataset(TINValue);
                    }
                    else
                    {
                        tin = (ITinAdvanced2)(m_GPUtilities.DecodeLayer(TINValue) as ITinLayer).Dataset;
                    }

                    tinsArray.Add(tin);
                }



                // Values: Sample Distance 
                sampleDistance = ((IGPDouble)optValue).Value;


                // Values: Base Surface Height
                // Add another TIN with a value to each surface location when the parameter is valid
                if (!baseHeightParameter.Value.IsEmpty())
                {
                    // When a base height is given, a flat surface at that height is appended after
                    // the inputs. Its index equals the input count: two TINs hold indices 0 and 1,
                    // and the base gets 2.
                    zOffset = ((IGPDouble)baseHeightValue).Value;

                    // create a surface 
                    tin = (ITinAdvanced2)tinsArray.get_Element(0);
                    // The flat surface has to cover every input. The extent starts with the first
                    // TIN's envelope, and each other envelope is unioned into it. Example: x
                    // ranges 0 to 100 and 50 to 300 give 0 to 300. The TIN list parameter is
                    // required, so element 0 exists.
                    IEnvelope env = tin.Extent;
                    for (int e = 1; e < tinsArray.Count; e++)
                    {
                        tin = (ITinAdvanced2)tinsArray.get_Element(e);
                        IEnvelope shapeEnv = tin.Extent;
                        env.Union(shapeEnv);
                    }
                    // A new TIN over env receives four mass points at the envelope corners, all at
                    // zOffset. They triangulate to a level plane, so GetElevation anywhere inside
                    // env returns zOffset.
                    ITinEdit newSurface = new TinClass();
                    newSurface.InitNew(env);
                    IPoint ptHolder = new PointClass();
                    ptHolder.X = env.XMin;
                    ptHolder.Y = env.YMin;
                    newSurface.AddShape(ptHolder, esriTinSurfaceType.esriTinMassPoint, 0, zOffset);
                    ptHolder.X = env.XMin;
                    ptHolder.Y = env.YMax;
                    newSurface.AddShape(ptHolder, esriTinSurfaceType.esriTinMassPoint, 0, zOffset);
                    ptHolder.X = env.XMax;
                    ptHolder.Y = env.YMax;
                    newSurface.AddShape(ptHolder, esriTinSurfaceType.esriTinMassPoint, 0, zOffset);
                    ptHolder.X = env.XMax;
                    ptHolder.Y = env.YMin;
                    newSurface.AddShape(ptHolder, esriTinSurfaceType.esriTinMassPoint, 0, zOffset);

                    // Add the new TIN surface TIN array - this surface is used to create a datum-level surface for the display
                    tinsArray.Add(newSurface);
                }


                // Create an empty multipatch feature class if it does not already exist
                if (m_GPUtilities.Exists(output))
                    m_GPUtilities.Delete(output);

                // Any dataset already at the output path was deleted above. The path is then split
                // into its workspace and optional feature dataset so the multipatch class is
                // created in the right container.
                IDataElement outEle = (IDataElement)output;
                string outName = outEle.Name;
                string outCatalog = outEle.GetPath();
                IGPUtilities gpUtil = new GPUtilitiesClass() as IGPUtilities;
                IFeatureClassName outputInfoObject = (IFeatureClassName)gpUtil.CreateFeatureClassName(outEle.CatalogPath);
                IFeatureWorkspace ws = (IFeatureWorkspace)((IName)((IDatasetName)outputInfoObject).WorkspaceName).Open();
                // The output takes the spatial reference of the cross-section lines; it is passed
                // only in the workspace branch below.
                ISpatialReference spatialRef = crossGeoDataset.SpatialReference;

                // Call the export
                dbUtilFunctions.dbUtil util = new dbUtilFunctions.dbUtil();

                // A null FeatureDatasetName means the output sits directly in the workspace, not
                // inside a feature dataset.
                if (outputInfoObject.FeatureDatasetName == null)
                {
                    util.CreateFeatureClassWS(ws, outName, esriGeometryType.esriGeometryMultiPatch, false, true, spatialRef, -1);
                }
                else
                {
                    IFeatureDataset fds = (IFeatureDataset)((IName)outputInfoObject.FeatureDatasetName).Open();
                    util.CreateFeatureClassDS(fds, outName, esriGeometryType.esriGeometryMultiPatch, false, true, -1);
                }

                // Create the field to manage the surface on the top and bottom of the given multipatch
                outputFC = ws.OpenFeatureClass(outName);
                // Top receives the index of the surface whose profile forms the strip's upper
                // edge, and Bottom the index of the surface the strip drops to. Both are set
                // before every insert.
                util.AddField(outputFC, "Top", true, esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                util.AddField(outputFC, "Bottom", true, esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                // The field positions are looked up once so that every insert sets values by
                // index.
                topField = outputFC.FindField("Top");
                bottomField = outputFC.FindField("Bottom");

                // Create an insert cursor to output the results
                insertCursor = outputFC.Insert(true);
                // One buffer serves every insert. Its shape and both fields are overwritten before
                // each InsertFeature, so no value from an earlier feature carries over.
                outBuffer = outputFC.CreateFeatureBuffer();

                // Get the output extent of the process
                gpValue = envMgr.FindEnvironment("extent").Value;
                if (gpValue is IGPExtent)
                {
                    gpEnv = (IGPExtent)gpValue;
                    gpExtent = (IEnvelope)gpEnv.GetExtent(out eeType);
                    if (eeType == esriGPExtentEnum.esriGPExtentValue)
                    {
                        if (!gpValue.GetAsText().Equals(""))
                        {
                            extentEnvelope = new EnvelopeClass();
                            extentEnvelope.XMin = gpExtent.XMin;
                            extentEnvelope.XMax = gpExtent.XMax;
                            extentEnvelope.YMin = gpExtent.YMin;
                            extentEnvelope.YMax = gpExtent.YMax;
                        }
                    }
                }
                else if (gpValue is GPEnvelope)
                {
                    esriGPExtentEnum extentType;
                    IEnvelope tempEnvelope = ((IGPUtilities2)m_GPUtilities).GetExtent(gpValue, out extentType); // for all implementations of the interface (you don't care about the object behind ii)
                    if (tempEnvelope != null)
                    {
                        extentEnvelope = new EnvelopeClass();
                        extentEnvelope.XMin = tempEnvelope.XMin;
                        extentEnvelope.XMax = tempEnvelope.XMax;
                        extentEnvelope.YMin = tempEnvelope.YMin;
                        extentEnvelope.YMax = tempEnvelope.YMax;
                    }
                }

                if (extentEnvelope == null)
                {
                    IEnvelope dsExtent = crossGeoDataset.Extent;
                }

                // Start a progress bar
                IStepProgressor progressor = (IStepProgressor)TrackCancel.Progressor;
                progressor.StepValue = 1;
                progressor.MaxRange = numProfiles;
                progressor.Show();

                // Recycling is on, so NextFeature reuses one feature object. Each line's shape is
                // consumed fully before the cursor advances.
                profileCursor = profileLines.Search(profileFilter, true);
                profileLine = profileCursor.NextFeature();

                while (profileLine != null)
                {
                    // Get the profile line
                    IPointCollection profileTester = (IPointCollection)profileLine.Shape;

                    // Loop through every surface and create a profile from each
                    for (int i = 0; i < tinsArray.Count; i++)
                    {
                        // Every surface, including an appended base, takes a turn as top surface
                        // i. A base lower than all inputs finds no floor at any sample, so its
                        // strips never reach three points and nothing is written for it.
                        ISurface surface = (ISurface)tinsArray.get_Element(i);
                        IGeometry surfaceCrossSection;
                        // Validation keeps the distance above zero, so this branch normally runs
                        // and GetProfile samples at the tool's own step. The other branch leaves
                        // the spacing to GetProfile.
                        if (sampleDistance > 0)
                        {
                            surface.GetProfile((IGeometry)profileTester, out surfaceCrossSection, (object)sampleDistance);
                        }
                        else
                        {
                            surface.GetProfile((IGeometry)profileTester, out surfaceCrossSection, Type.Missing); // get default sample distance
                        }
                        // When the cast yields null, this surface contributes nothing for this
                        // line. Otherwise the profile may have several parts, each walked below
                        // with its own strip and floor.
                        IPointCollection surfaceTester = (IPointCollection)surfaceCrossSection;

                        if (surfaceTester != null)
                        {
                            IGeometryCollection holdMultiPatch;
                            IPointCollection holdPointArray;
                            IGeometryCollection pathTester = (IGeometryCollection)surfaceTester;

                            // Loop through the separate surface profile -> for terrain surfaces there will be one polyline returned
                            for (int m = 0; m < pathTester.GeometryCount; m++)
                            {
                                // Points enter the strip as alternating top and bottom pairs:
                                // top0, bottom0, top1, bottom1, and so on. The strip's triangles
                                // therefore fill the vertical wall between the top profile and its
                                // floor.
                                holdMultiPatch = new MultiPatchClass();
                                holdPointArray = new TriangleStripClass();

                                IPointCollection pathPoints = (IPointCollection)pathTester.get_Geometry(m);

                                // Loop each interval of the profile
                                
                                IPolyline profilePolyline = new PolylineClass();
                                ((IZAware)profilePolyline).ZAware = true;

                                // Wrapping the part in a Z-aware polyline lets QueryPoint below
                                // return points whose Z is interpolated along the draped profile,
                                // so every sample lies on surface i.
                                IGeometryCollection pathCol = (IGeometryCollection)profilePolyline;
                                pathCol.AddGeometry((IGeometry)pathPoints, Type.Missing, Type.Missing);


                                // firstSurface is the floor index of the strip being built, or -1
                                // while there is none; currentSurface is the floor found at the
                                // present sample. A difference between the two triggers the
                                // transition handling below.
                                int firstSurface = -1;
                                int currentSurface = -1;
                                double intervalDist = profilePolyline.Length;
                                // Samples fall every sampleDistance along the part, plus one step
                                // past its end. Length 250 with step 100: markers 0, 100 and 200
                                // query the curve, 300 is past 250 so the last vertex is used, and
                                // 400 exceeds 350 and ends the loop. The end is always sampled; a
                                // length of 200 samples it twice, at 200 and at 300.
                                for (double marker = 0; marker <= intervalDist + sampleDistance; marker = marker + sampleDistance)
                                {
                                    IPoint sPoint1 = new PointClass();
                                    ((IZAware)sPoint1).ZAware = true;
                                    IPolycurve polyCurvePath1 = profilePolyline;
                                    if (marker <= intervalDist)
                                    {
                                        // With asRatio false, marker is a distance along the curve
                                        // rather than a fraction of its length.
                                        polyCurvePath1.QueryPoint(esriSegmentExtension.esriNoExtension, marker, false, sPoint1);
                                    }
                                    else
                                    {
                                        // Past the end, the part's last vertex is taken directly,
                                        // so the final wall edge sits exactly at the profile's
                                        // end.
                                        sPoint1 = pathPoints.get_Point(pathPoints.PointCount - 1);
                                    }

                                    // Starts far below any real height so that the first valid
                                    // surface under the point replaces it. It finishes as the
                                    // height of the highest surface below sPoint1.
                                    double lowSurf = -999999999;

                                    IPoint profPt = (IPoint)((IClone)sPoint1).Clone();
                                    // The top point is appended at once. If this sample has no
                                    // floor or a different floor, it is removed again below before
                                    // anything else is appended.
                                    holdPointArray.AddPoint(profPt, Type.Missing, Type.Missing);

                                    currentSurface = -1;

                                    // Compare this point to all the other surfaces - the highest surface below the point is saved
                                    for (int t = 0; t < tinsArray.Count; t++)
                                    {
                                        // Surface i is skipped because it is the top itself, and
                                        // void heights are ignored. Example: sample Z 50 with
                                        // surfaces at 40, 45 and 60. 60 is not below; 40 and then
                                        // 45 each beat lowSurf; currentSurface ends as the 45
                                        // surface's index with lowSurf 45.
                                        if (t != i)
                                        {
                                            surface = (ISurface)tinsArray.get_Element(t);

                                            double testZValue = surface.GetElevation(sPoint1);
                                            if (!surface.IsVoidZ(testZValue))
                                            {
                                                if ((testZValue < sPoint1.Z) && (testZValue > lowSurf))
                                                {
                                                    lowSurf = testZValue;
                                                    currentSurface = t;
                                                }
                                            }
                                        }

                                    }

                                    // The first sample with a floor fixes the strip's floor. That
                                    // sample therefore takes the plain same-floor branch, never a
                                    // transition.
                                    if (firstSurface == -1)
                                        firstSurface = currentSurface;


                                    //
                                    // Do the patch creation work
                                    //
                                    IPoint lowerPoint = null;
                                    IPoint intersectPoint = null;

                                    // Three outcomes follow. The same floor adds a bottom point
                                    // under the top. A new floor closes the current strip at an
                                    // interpolated crossing and opens a new strip. No floor closes
                                    // the strip with no crossing at all.
                                    if (currentSurface != -1)
                                    {
                                        if (currentSurface != firstSurface)
                                        {
                                            // Remove last vertex - need to interpolate to two surfaces
                                            holdPointArray.RemovePoints(holdPointArray.PointCount - 1, 1);
                                            // passPointsCheck1 to passPointsCheck4 record which of
                                            // four ways found the crossing, in order of
                                            // preference. Each later way runs only if the earlier
                                            // ones failed, and the set flag also decides how the
                                            // new strip is seeded.
                                            bool passPointsCheck1 = false;
                                            // Set only when the top profile itself passes through
                                            // the old floor. In that case the code below also
                                            // looks for a third surface between the crossing and
                                            // the new floor.
                                            bool needInterpolatePoint = false;

                                            // Previous sample location along the profile
                                            IPoint previousPoint = new PointClass();
                                            ((IZAware)previousPoint).ZAware = true;
                                            // previousPoint is the sample one step back on the
                                            // same Z-aware profile. The segment from it to sPoint1
                                            // therefore runs along surface i between the two
                                            // samples.
                                            polyCurvePath1.QueryPoint(esriSegmentExtension.esriNoExtension, marker - sampleDistance, false, previousPoint);

                                            // New branch - first check if need to interpolate a new location from multiple surface domains
                                            intersectPoint = CalcIntersect(previousPoint, sPoint1, (ISurface)tinsArray.get_Element(firstSurface));
                                            // First choice: the point where that segment passes
                                            // through the old floor surface, meaning the top and
                                            // the old floor meet there. It ends the old strip as a
                                            // single vertex of zero wall height.
                                            if (intersectPoint != null)
                                            {
                                                holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);
                                                passPointsCheck1 = true;
                                                needInterpolatePoint = true;
                                            }
                                            else
                                            {
                                                // Second choice: the segment meets the new floor
                                                // instead. The old strip is closed with that
                                                // crossing as top and the old floor's height at the
                                                // same XY as bottom.
                                                polyCurvePath1.QueryPoint(esriSegmentExtension.esriNoExtension, marker - sampleDistance, false, previousPoint);
                                                intersectPoint = CalcIntersect(previousPoint, sPoint1, (ISurface)tinsArray.get_Element(currentSurface));

                                                if (intersectPoint != null)
                                                {
                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);
                                                    lowerPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(firstSurface);
                                                    lowerPoint.Z = surface.GetElevation(intersectPoint);
                                                    holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);

                                                    passPointsCheck1 = true;
                                                }
                                            }



                                            //This code will not be utilized unless previous (in) and successive (out) points cannot be found
                                            // from a surface -> sure indication of irregular surface triangle sizes
                                            // Only a problem when a large amount of points having the same surface comparison - very irregular TIN surfaces
                                            bool passPointsCheck2 = false;
                                            IPoint bottomPoint = null;
                                            // Third choice, used when the top segment meets
                                            // neither floor. The line from the last strip vertex,
                                            // which after the removal is the previous bottom point
                                            // on the old floor, to the old floor under sPoint1 is
                                            // tested against the new floor.
                                            if (!passPointsCheck1)
                                            {
                                                // Sample the previous surface at the current location
                                                lowerPoint = (IPoint)((IClone)sPoint1).Clone();
                                                surface = (ISurface)tinsArray.get_Element(firstSurface);
                                                lowerPoint.Z = surface.GetElevation(sPoint1);

                                                // Get a line segment and locate a point on the surface intersecting the line - this helps the transition be smoother
                                                intersectPoint = CalcIntersect(holdPointArray.get_Point(holdPointArray.PointCount - 1), lowerPoint, (ISurface)tinsArray.get_Element(currentSurface));
                                                if (intersectPoint != null)
                                                {
                                                    // The pair keeps the strip's order: first the top
                                                    // surface's height at the crossing's XY, then the
                                                    // crossing point on the floor.
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);

                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                    passPointsCheck2 = true;
                                                }
                                            }

                                            // Filled only in the fourth case below; it holds the
                                            // boundary point's Z for the next strip.
                                            double otherZValue = -999999999;

                                            // Another branch dealing with a transition into a void area of the TIN
                                            // First, calculate if the length to travel to the next surface is simply along the profile line
                                            bool passPointsCheck3 = false;
                                            bool passPointsCheck4 = false;

                                            if (!passPointsCheck1 && !passPointsCheck2)
                                            {
                                                // The remaining cases handle voids. The segment from
                                                // the last strip vertex to the current top is
                                                // intersected with the outline of the old floor's
                                                // data area. A crossing there means the old floor
                                                // ran out of data.
                                                surface = (ISurface)tinsArray.get_Element(firstSurface);
                                                ITopologicalOperator domainProfileTest = (ITopologicalOperator)surface.Domain;
                                                IPointCollection profilePointsDomainTest;
                                                IPointCollection domainIntersectPoints = new MultipointClass();

                                                profilePointsDomainTest = new PolylineClass();
                                                profilePointsDomainTest.AddPoint(holdPointArray.get_Point(holdPointArray.PointCount - 1), Type.Missing, Type.Missing);
                                                profilePointsDomainTest.AddPoint(sPoint1, Type.Missing, Type.Missing);

                                                // A 0-dimension intersection gives the points where
                                                // the segment meets the outline, and the last point
                                                // returned is used.
                                                domainIntersectPoints = (IPointCollection)domainProfileTest.Intersect((IGeometry)profilePointsDomainTest, esriGeometryDimension.esriGeometry0Dimension);

                                                if (domainIntersectPoints.PointCount > 0)
                                                {
                                                    intersectPoint = domainIntersectPoints.get_Point(domainIntersectPoints.PointCount - 1);
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);

                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                    passPointsCheck3 = true;
                                                }
                                                else
                                                {
                                                    // If the old floor's outline is not crossed, the new
                                                    // floor's outline is tried instead; the crossing
                                                    // there is where the new floor starts having data.
                                                    surface = (ISurface)tinsArray.get_Element(currentSurface);
                                                    ITopologicalOperator topProfileTest = (ITopologicalOperator)surface.Domain;
                                                    profilePointsDomainTest = new PolylineClass();
                                                    profilePointsDomainTest.AddPoint(holdPointArray.get_Point(holdPointArray.PointCount - 1), Type.Missing, Type.Missing);
                                                    profilePointsDomainTest.AddPoint(sPoint1, Type.Missing, Type.Missing);

                                                    domainIntersectPoints = new MultipointClass();
                                                    domainIntersectPoints = (IPointCollection)topProfileTest.Intersect((IGeometry)profilePointsDomainTest, esriGeometryDimension.esriGeometry0Dimension);

                                                    if (domainIntersectPoints.PointCount > 0)
                                                    {
                                                        intersectPoint = domainIntersectPoints.get_Point(domainIntersectPoints.PointCount - 1);
                                                        // This keeps the boundary point's own Z before it
                                                        // may be replaced just below. The new strip (the
                                                        // passPointsCheck4 case) needs the unreplaced value.
                                                        otherZValue = intersectPoint.Z;
                                                        bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                        surface = (ISurface)tinsArray.get_Element(i);
                                                        bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                        holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);

                                                        // The old floor is sampled at that boundary. If it
                                                        // has data there, the point is moved to that height;
                                                        // otherwise the boundary point keeps its own Z.
                                                        surface = (ISurface)tinsArray.get_Element(firstSurface);
                                                        double testHeightValue = surface.GetElevation(intersectPoint);
                                                        if (!surface.IsVoidZ(testHeightValue))
                                                            intersectPoint.Z = testHeightValue;

                                                        holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                        passPointsCheck4 = true;

                                                    }
                                                }

                                            }

                                            //
                                            // Done with domain checks for new point creation
                                            //

                                            if (holdPointArray.PointCount > 2)
                                            {
                                                // A triangle strip needs three vertices for one
                                                // triangle, so a strip holding only one top/bottom
                                                // pair is dropped. Top is the surface being
                                                // profiled; Bottom is the floor the strip was built
                                                // on.
                                                holdMultiPatch.AddGeometry((IGeometry)holdPointArray, Type.Missing, Type.Missing);
                                                outBuffer.Shape = (IGeometry)holdMultiPatch;
                                                outBuffer.set_Value(topField, i);
                                                outBuffer.set_Value(bottomField, firstSurface);
                                                insertCursor.InsertFeature(outBuffer);
                                            }

                                            // Reset the patch creation variables
                                            holdMultiPatch = new MultiPatchClass();
                                            // The next strip starts empty. The seeding below makes
                                            // it begin at the same place the closed strip ended,
                                            // so the walls meet without a gap.
                                            holdPointArray = new TriangleStripClass();

                                            //
                                            // Start adding new points to the feature
                                            //
                                            if (intersectPoint != null)
                                            {

                                                // The crossing from the first or second choice
                                                // becomes the new strip's first top, with lowerPoint
                                                // as a movable copy for its bottom.
                                                if (passPointsCheck1)
                                                {
                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);
                                                    lowerPoint = (IPoint)((IClone)intersectPoint).Clone();

                                                    if (needInterpolatePoint)
                                                    {
                                                        // Check for another surface between the top surface and the new lower surface
                                                        int nextSurface = FindNextLowerSurface(i, intersectPoint, tinsArray);
                                                        // The search excludes i and tests the crossing's own
                                                        // height with a small margin, so the old floor the
                                                        // crossing lies on does not count. Example: crossing
                                                        // at Z 40 on the old floor, a third surface at 30
                                                        // and the new floor at 20. The third surface is the
                                                        // highest below, differs from currentSurface, and
                                                        // first gets a short strip of its own.
                                                        if (nextSurface != -1 && nextSurface != currentSurface)
                                                        {
                                                            surface = (ISurface)tinsArray.get_Element(nextSurface);
                                                            lowerPoint.Z = surface.GetElevation(intersectPoint);
                                                            holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);

                                                            // That short strip ends where the segment from the
                                                            // crossing to sPoint1 meets the outline of the third
                                                            // surface's data area. If no such point exists, only
                                                            // its bottom point is added and the strip continues.
                                                            lowerPoint = FindSurfaceDomainIntersection(intersectPoint, sPoint1, (ISurface)tinsArray.get_Element(nextSurface));
                                                            if (lowerPoint != null)
                                                            {
                                                                // At the boundary, the top comes from surface i and
                                                                // the bottom is the boundary point itself. This pair
                                                                // closes the short strip, which is written with
                                                                // Bottom set to nextSurface rather than
                                                                // currentSurface.
                                                                intersectPoint = (IPoint)((IClone)lowerPoint).Clone();
                                                                surface = (ISurface)tinsArray.get_Element(i);
                                                                intersectPoint.Z = surface.GetElevation(lowerPoint);

                                                                holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);
                                                                holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);

                                                                // Write the patch against the intermediate surface
                                                                holdMultiPatch.AddGeometry((IGeometry)holdPointArray, Type.Missing, Type.Missing);
                                                                outBuffer.Shape = (IGeometry)holdMultiPatch;
                                                                outBuffer.set_Value(topField, i);
                                                                outBuffer.set_Value(bottomField, nextSurface);
                                                                insertCursor.InsertFeature(outBuffer);

                                                                // The next strip restarts from the same boundary
                                                                // top, now paired with the new floor's height under
                                                                // it.
                                                                holdMultiPatch = new MultiPatchClass();
                                                                holdPointArray = new TriangleStripClass();

                                                                holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);
                                                                surface = (ISurface)tinsArray.get_Element(currentSurface);
                                                                lowerPoint.Z = surface.GetElevation(intersectPoint);
                                                                holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // No third surface lies between: the bottom partner
                                                            // is the new floor under the crossing, added only
                                                            // when the heights differ by more than 0.1. Example:
                                                            // crossing at 40 over a floor at 39.95 differs by
                                                            // 0.05, so the strip starts from the single crossing
                                                            // vertex.
                                                            surface = (ISurface)tinsArray.get_Element(currentSurface);
                                                            lowerPoint.Z = surface.GetElevation(intersectPoint);
                                                            if (Math.Abs(lowerPoint.Z - intersectPoint.Z) > .1)
                                                                holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Here the crossing was found on the new floor. A
                                                        // bottom point is added only if that floor's height
                                                        // under it differs from the crossing's Z by more
                                                        // than 0.1.
                                                        surface = (ISurface)tinsArray.get_Element(currentSurface);
                                                        lowerPoint.Z = surface.GetElevation(intersectPoint);
                                                        if (Math.Abs(lowerPoint.Z - intersectPoint.Z) > .1)
                                                            holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);
                                                    }
                                                }
                                                else if (passPointsCheck2)
                                                {
                                                    // The new strip starts with the same top/crossing
                                                    // pair that closed the old one, so the two walls
                                                    // share that edge.
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);
                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);
                                                }
                                                else if (passPointsCheck3)
                                                {
                                                    // The boundary point is moved to the new floor's
                                                    // height when that floor has data there; otherwise
                                                    // it keeps its own Z.
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);

                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);
                                                    surface = (ISurface)tinsArray.get_Element(currentSurface);

                                                    double newHeight = surface.GetElevation(intersectPoint);
                                                    if (!surface.IsVoidZ(newHeight))
                                                        intersectPoint.Z = newHeight;

                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                }
                                                else if (passPointsCheck4)
                                                {
                                                    // The new strip takes the top at the boundary, then
                                                    // the boundary point at its Z before the old-floor
                                                    // adjustment, as saved in otherZValue.
                                                    bottomPoint = (IPoint)((IClone)intersectPoint).Clone();
                                                    surface = (ISurface)tinsArray.get_Element(i);
                                                    bottomPoint.Z = surface.GetElevation(intersectPoint);
                                                    holdPointArray.AddPoint(bottomPoint, Type.Missing, Type.Missing);

                                                    intersectPoint.Z = otherZValue;
                                                    holdPointArray.AddPoint(intersectPoint, Type.Missing, Type.Missing);

                                                }
                                            }

                                            // The top point removed above ("Remove last vertex") is restored here,
                                            // after the crossing points. Its floor partner at
                                            // lowSurf follows it.
                                            holdPointArray.AddPoint((IPoint)((IClone)sPoint1).Clone(), Type.Missing, Type.Missing);

                                            lowerPoint = (IPoint)((IClone)sPoint1).Clone();
                                            lowerPoint.Z = lowSurf;
                                            holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);
                                        }
                                        else
                                        {
                                            // Same floor as the previous sample: only the bottom
                                            // partner is appended, continuing the alternation.
                                            // Example: a top at 50 over a floor at 45 appends the
                                            // point at 45 right after the point at 50.
                                            lowerPoint = (IPoint)((IClone)sPoint1).Clone();
                                            lowerPoint.Z = lowSurf;
                                            holdPointArray.AddPoint(lowerPoint, Type.Missing, Type.Missing);
                                        }



                                        // Reset for the next area
                                        firstSurface = currentSurface;
                                    }
                                    else
                                    {
                                        // Only do one transition - like outside the TIN area - no interpolation of value.
                                        holdPointArray.RemovePoints(holdPointArray.PointCount - 1, 1);

                                        // Write the results
                                        if (holdPointArray.PointCount > 2)
                                        {
                                            holdMultiPatch.AddGeometry((IGeometry)holdPointArray, Type.Missing, Type.Missing);
                                            outBuffer.Shape = (IGeometry)holdMultiPatch;
                                            outBuffer.set_Value(topField, i);
                                            outBuffer.set_Value(bottomField, firstSurface);
                                            insertCursor.InsertFeature(outBuffer);
                                        }

                                        // Reset the patch creation variables; the floor too, so a strip after a gap finds its own
                                        holdMultiPatch = new MultiPatchClass();
                                        holdPointArray = new TriangleStripClass();
                                        firstSurface = -1;
                                    }

                                    // End interval point loop
                                }

                                // End loop that goes through different part of the profile line intersecting the given TIN surface

                                if (holdPointArray.PointCount > 2)
                                {
                                    // Strips closed earlier were written at their transitions.
                                    // Whatever strip is still open after the last sample is
                                    // written here with the last floor as Bottom.
                                    holdMultiPatch.AddGeometry((IGeometry)holdPointArray, Type.Missing, Type.Missing);
                                    outBuffer.Shape = (IGeometry)holdMultiPatch;
                                    outBuffer.set_Value(topField, i);
                                    outBuffer.set_Value(bottomField, firstSurface);
                                    insertCursor.InsertFeature(outBuffer);
                                    holdMultiPatch = new MultiPatchClass();
                                    holdPointArray = new TriangleStripClass();
                                }

                            }


                        }
                    }


                    // One step per profile line, matching the range set from numProfiles.
                    progressor.Step();

                    // Cancellation is checked once per line, so it takes effect only after every
                    // surface of the current line has been processed.
                    if (!TrackCancel.Continue())
                        break;

                    profileLine = profileCursor.NextFeature();
                }
            }
            catch (Exception ex)
            {
                // Error catch in this method
                if (!bQuitTool)
                    Messages.AddError(100, ex.Message);

                // The original message reaches the user only through Messages with code 100; the
                // new exception carries the failure to the caller.
                throw new System.Exception();
            }
            finally
            {
                // "Finally" handler for COM cleanup (IMPORTANT if you want to avoid memory leaks)
                if (profileLines != null)
                    Marshal.ReleaseComObject(profileLines);
                if (outBuffer != null)
                    Marshal.ReleaseComObject(outBuffer);
                if (insertCursor != null)
                    Marshal.ReleaseComObject(insertCursor);
                if (outputFC != null)
                    Marshal.ReleaseComObject(outputFC);
                // Each COM object is released only if it was created before any failure, which is
                // why each release is guarded by a null check.
                if (profileCursor != null)
                    Marshal.ReleaseComObject(profileCursor);
            }
        }

        /// <summary>
        /// Returns the point where the straight segment from pt1 to pt2 first meets surf, or null.
        /// The ray starts at pt1 and points toward pt2, so hits behind pt1 are never found, and the
        /// distance test rejects hits beyond pt2. Example: pt1 (0,0,10) and pt2 (10,0,0) give a
        /// length of about 14.14. A hit at (5,0,5), 7.07 away, is returned; a hit at (12,0,-2),
        /// 16.97 away, gives null.
        /// </summary>
        private IPoint CalcIntersect(IPoint pt1, IPoint pt2, ISurface surf)
        {
            // Get the vector between these points and also get its magnitude (length)
            IVector3D profVector = new Vector3DClass();
            // ConstructDifference(pt2, pt1) yields pt2 minus pt1, so the vector's magnitude equals
            // the segment length used in the distance test below.
            profVector.ConstructDifference(pt2, pt1);

            // Define a ray that uses a starting point and a direction (vector)
            IRay profileRay = new RayClass();
            profileRay.Origin = pt1;
            profileRay.Vector = profVector;

            // Use the surface and the Locate() function to calculate the intersection point
            IPoint intersectPoint = surf.Locate(profileRay, -1);

            // An empty point means the ray never meets the surface, so there is no crossing to
            // report.
            if (!intersectPoint.IsEmpty)
            {
                // Make sure the found point is between the given points
                double profileDistance = profVector.Magnitude;
                double testDistance = Math.Sqrt(Math.Pow(pt1.X - intersectPoint.X, 2) + Math.Pow(pt1.Y - intersectPoint.Y, 2) + Math.Pow(pt1.Z - intersectPoint.Z, 2)); // Pythagorean theorem

                // The comparison is strict, so a hit lying exactly at pt2's distance is rejected.
                if (testDistance < profileDistance)
                {
                    return intersectPoint;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the index of the highest surface, other than curSurf, whose height at profPt's
        /// XY lies below profPt.Z, or -1 if there is none. The margin matters because profPt is
        /// usually a point on some surface, whose height equals profPt.Z. Example: profPt.Z 40
        /// lying on one surface, others at 30 and 20. For the first, 40 + 0.000001 &lt; 40 fails;
        /// 30 and 20 pass, and 30 wins.
        /// </summary>
        private int FindNextLowerSurface(int curSurf, IPoint profPt, IArray surfaces)
        {
            int lowerSurf = -1;
            double lowSurfHeight = -999999999;

            for (int i = 0; i < surfaces.Count; i++)
            {
                if (i != curSurf)
                {
                    ISurface surf = (ISurface)surfaces.get_Element(i);
                    double surfHeight = surf.GetElevation(profPt);
                    if (!surf.IsVoidZ(surfHeight))
                    {
                        // A candidate must also exceed the best height so far by more than the
                        // margin. Of two nearly equal heights, the one with the lower index is
                        // kept.
                        if ((surfHeight + 1.0E-06) < profPt.Z && (surfHeight - 1.0E-06) > lowSurfHeight)
                        {
                            lowSurfHeight = surfHeight;
                            lowerSurf = i;
                        }
                    }
                }
            }
            return lowerSurf;
        }

        /// <summary>
        /// Returns the first point where the segment from fromPt to toPt meets the outline of
        /// surf's data area, or null if it does not meet it. Execute uses it to find where an
        /// intermediate surface stops having data between a crossing and the current sample.
        /// </summary>
        private IPoint FindSurfaceDomainIntersection(IPoint fromPt, IPoint toPt, ISurface surf)
        {
            ITopologicalOperator surfOp = (ITopologicalOperator)surf.Domain;
            IPointCollection testPointCol;
            IPointCollection intersectPointCol;

            // build new polyline
            testPointCol = new PolylineClass();
            testPointCol.AddPoint(fromPt, Type.Missing, Type.Missing);
            testPointCol.AddPoint(toPt, Type.Missing, Type.Missing);

            intersectPointCol = (IPointCollection)surfOp.Intersect((IGeometry)testPointCol, esriGeometryDimension.esriGeometry0Dimension);

            if (intersectPointCol.PointCount > 0)
            {
                // Only the first point is taken, whereas the inline outline tests in Execute take
                // the last point returned.
                return intersectPointCol.get_Point(0);
            }
            else
            {
                return null;
            }
        }



        #endregion
              
        #region Helper Methods

        // Get an output file name that does not exist yet
        public static string getOutFileName(string inLasFileName, string appendString, string outputFolder)
        {
            string outfile;
            string nameBase;
            string nameExt;

            // Numbering starts at 2. For site.las with append _fence and folder out, the first try
            // is out\site_fence.las, then out\site_fence (2).las, then (3), until a name is free.
            // Only the input's base name and extension are kept; its own folder is discarded.
            int i = 2;

            nameBase = System.IO.Path.GetFileNameWithoutExtension(inLasFileName);
            nameExt = System.IO.Path.GetExtension(inLasFileName);

            outfile = System.IO.Path.Combine(outputFolder, nameBase + appendString + nameExt);

            if (System.IO.File.Exists(outfile))
            {
                while (true)
                {
                    // The counter goes inside parentheses after the appended text and before the
                    // original extension, so the extension stays last.
                    outfile = System.IO.Path.Combine(outputFolder, nameBase + appendString + " (" + i + ")" + nameExt);
                    if (!System.IO.File.Exists(outfile))
                        break;
                    i = i + 1;
                }
            }
            return outfile;
        }
        #endregion

        public IName FullName
        {
            get
            {
                // The function factory is asked for the name stored in m_ToolName, so the factory
                // must know the tool by that same string.
                return (IName)((IGPFunctionFactory)new DDDAnalystSampleToolsFunctionFactory()).GetFunctionName(m_ToolName);
            }
        }

        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }

        public ESRI.ArcGIS.esriSystem.UID DialogCLSID
        {
            get { return null; }
        }
    }
}
