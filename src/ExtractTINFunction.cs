/*
 * Clips a TIN to a polygon and saves the clipped part as a new TIN, as a geoprocessing tool. The
 * framework reads ParameterInfo to build three parameters: input TIN, clip polygons and output
 * TIN. It calls Validate, which fills a default output through UpdateParameters and then runs the
 * framework's own checks. Execute receives the values in that same order, opens the TIN and the
 * polygon source, removes any existing output, extracts the part under the first polygon the
 * cursor returns and saves it. All methods share one GP utilities object created in the
 * constructor.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Analyst3D;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Geoprocessing function whose members are called by the framework; indexes 0, 1 and 2 of
    /// every parameter array refer to the parameters in the order ParameterInfo adds them.
    /// </summary>
    public class ExtractTINFunction : IGPFunction2
    {
        #region private variables
        /// <summary>
        /// Returned by Name and passed to the function factory in FullName, so it must be the name
        /// that factory knows for this tool.
        /// </summary>
        private string m_ToolName = "ExtractTIN";
        /// <summary>
        /// Filled lazily by the first Validate call and reused afterwards, so the parameter
        /// definitions are built only once per instance.
        /// </summary>
        private IArray m_Parameters = null;
        private IGPUtilities m_GPUtilities = null;
        /// <summary>
        /// Only a file name; MetadataFile joins it to the folder of the executing assembly.
        /// </summary>
        private string m_metadatafile = "ExtractTIN.xml";
        #endregion

        #region Constructor
        public ExtractTINFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }
        #endregion


        #region IGPFunction2 implementations

        /// <summary>
        /// Returning null supplies no custom dialog class for the tool.
        /// </summary>
        public UID DialogCLSID
        {
            get
            {
                return null;
            }
        }

        public string DisplayName
        {
            get
            {
                return "Extract TIN";
            }
        }

        /// <summary>
        /// Any failure is caught below, its message is added as error 100, and a new exception is
        /// thrown so the run ends as failed. Because every resource is released in finally, a
        /// partial run leaves no COM references held by this method.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            IGPParameter inputTinParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue inputTin = m_GPUtilities.UnpackGPValue(inputTinParam);

            IGPParameter inputClipFeatureParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue inputClipFeature = m_GPUtilities.UnpackGPValue(inputClipFeatureParam);

            IGPParameter outputTinParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue outputTin = m_GPUtilities.UnpackGPValue(outputTinParam);

            ITinAdvanced2 tin = null;
            ITinSurface3 tinSurf = null;
            IFeatureClass polygonClass = null;
            IQueryFilter qFilter = null;
            IFeatureCursor featCursor = null;
            ITinEdit edit = null;

            IGPEnvironment envExtent = null;
            IGPExtent gpExtent = null;
            IEnvelope extent = null;
            IEnvelope myExtent = null;
            esriGPExtentEnum gpExtentType;
            IGPValue extentValue = null;
            IProgressor progressor = null;

            bool bDone = false;

            try
            {
                // open the input TIN from value or layer
                if (inputTin is DETin)
                {
                    tin = (ITinAdvanced2)m_GPUtilities.OpenDataset(inputTin);
                }
                else
                {
                    tin = (ITinAdvanced2)((ITinLayer)m_GPUtilities.DecodeLayer(inputTin)).Dataset;
                }

                // open the clip feature class
                if (inputClipFeature is DEFeatureClass)
                {
                    polygonClass = (IFeatureClass)m_GPUtilities.OpenDataset(inputClipFeature);
                }
                else
                {
                    IFeatureLayer pLayer = (IFeatureLayer)m_GPUtilities.DecodeLayer(inputClipFeature);
                    m_GPUtilities.DecodeFeatureLayer(inputClipFeature, out polygonClass, out qFilter);
                }

                // if output tin file name exists - delete it
                if (m_GPUtilities.Exists(outputTin))
                {
                    m_GPUtilities.Delete(outputTin);
                }

                // get information about the output tin file
                IDataElement pDataElement = (IDataElement)outputTin;
                String sName = pDataElement.Name;
                String sPath = pDataElement.GetPath();
                // Of the three output properties, only the catalog path is used later, as the
                // target for SaveAs.
                String sCatalogPath = pDataElement.CatalogPath;

                // Get the current environment settings for extent
                envExtent = envMgr.FindEnvironment("extent");
                extentValue = envExtent.Value;

                // check if the environment has extent set
                if (extentValue is IGPExtent)
                {
                    gpExtent = (IGPExtent)extentValue;
                    extent = gpExtent.GetExtent(out gpExtentType);
                    // The extent is copied only when it is an explicit value whose text is not
                    // empty; other extent types leave myExtent null.
                    if (gpExtentType == esriGPExtentEnum.esriGPExtentValue && ((IGPValue)gpExtent).GetAsText() != "")
                    {
                        // make copy of the extent
                        myExtent = new EnvelopeClass();
                        myExtent.XMin = extent.XMin;
                        myExtent.XMax = extent.XMax;
                        myExtent.YMin = extent.YMin;
                        myExtent.YMax = extent.YMax;
                    }
                }
                else if (extentValue is GPEnvelope)
                {
                    esriGPExtentEnum extentType;
                    // The GPEnvelope case goes through IGPUtilities2 to get an envelope; a null
                    // result leaves myExtent null.
                    IEnvelope envExtent2 = ((IGPUtilities2)m_GPUtilities).GetExtent(extentValue, out extentType);
                    if (envExtent2 != null)
                    {
                        myExtent = new EnvelopeClass();
                        myExtent.XMin = envExtent2.XMin;
                        myExtent.XMax = envExtent2.XMax;
                        myExtent.YMin = envExtent2.YMin;
                        myExtent.YMax = envExtent2.YMax;
                    }
                }


                // get the polygon
                featCursor = polygonClass.Search(qFilter, true);
                IPolygon poly = (IPolygon)featCursor.NextFeature().Shape;

                // get the tinSurface
                tinSurf = (ITinSurface3)tin;
                // check if a TIN is delaunay
                bool bClip = (!tin.IsDelaunay);
                // Extract
                edit = (ITinEdit)tinSurf.Extract(poly, esriTinEdgeType.esriTinSoftEdge, 0, bClip, true);
                // SaveAs
                edit.SaveAs(sCatalogPath, true);
                // Finalize
                edit.StopEditing(false);
            }
            catch (Exception e)
            {
                if (!bDone)
                {
                    Messages.AddError(100, e.Message);
                }
                // The thrown exception carries no message; the error text reaches the caller only
                // through Messages.
                throw new Exception();
            }
            finally
            {
                // COM objects created or fetched here are released explicitly so their references
                // do not wait for garbage collection. polygonClass is not among them.
                if (tin != null)
                    Marshal.ReleaseComObject(tin);
                if (featCursor != null)
                    Marshal.ReleaseComObject(featCursor);
                if (edit != null)
                    Marshal.ReleaseComObject(edit);
                if (progressor != null)
                    Marshal.ReleaseComObject(progressor);
                if (envExtent != null)
                    Marshal.ReleaseComObject(envExtent);
                if (gpExtent != null)
                    Marshal.ReleaseComObject(gpExtent);
                if (extent != null)
                    Marshal.ReleaseComObject(extent);
                if (myExtent != null)
                    Marshal.ReleaseComObject(myExtent);

            }
        }

        /// <summary>
        /// Built on each call by asking the tool's function factory for the function name
        /// registered under m_ToolName.
        /// </summary>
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
        /// Product levels are tried in a fixed order: Advanced, Standard, Basic, Engine,
        /// EngineGeoDB, then ArcServer. The first level whose 3D Analyst extension reports
        /// available is initialized, the extension is checked out, and true is returned. If no
        /// level qualifies, nothing is initialized and the result is false. A new AoInitialize
        /// object is created on every call.
        /// </summary>
        public bool IsLicensed()
        {
            bool bLicenseStaus = false;
            esriLicenseStatus licenseStatus = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInitialize = new AoInitializeClass();

            if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bLicenseStaus = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bLicenseStaus = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bLicenseStaus = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bLicenseStaus = true;
            }
            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bLicenseStaus = true;
            }

            else if (aoInitialize.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                bLicenseStaus = true;
            }

            return bLicenseStaus;
        }

        public string MetadataFile
        {
            get
            {
                // For an assembly loaded from folder X, this yields X\ExtractTIN.xml.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        public string Name
        {
            get
            {
                return m_ToolName;
            }
        }

        /// <summary>
        /// A new array is built on every read. Its order, input TIN then clip features then output
        /// TIN, fixes the indexes that Execute and UpdateParameters read.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray parameters = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // first parameter
                IGPParameterEdit3 inputTin = new GPParameterClass();
                inputTin.DataType = new GPTinLayerTypeClass();
                // The value starts as an empty TIN layer of the declared data type.
                inputTin.Value = new GPTinLayerClass();
                inputTin.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputTin.DisplayName = "Input TIN";
                inputTin.Name = "input_tin";
                inputTin.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inputTin);

                //*************************************************************************************************
                // second parameter
                IGPParameterEdit3 inputClipFeature = new GPParameterClass();
                inputClipFeature.DataType = new GPFeatureLayerTypeClass();
                inputClipFeature.Value = new GPFeatureLayerClass();
                inputClipFeature.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputClipFeature.DisplayName = "Input Clip Feature";
                inputClipFeature.Name = "input_clip_feature";
                inputClipFeature.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // The domain admits only simple features with polygon geometry, so other feature
                // classes fail validation before Execute runs.
                IGPFeatureClassDomain ifgpfcd = new GPFeatureClassDomainClass();
                ifgpfcd.AddFeatureType(esriFeatureType.esriFTSimple);
                ifgpfcd.AddType(esriGeometryType.esriGeometryPolygon);
                inputClipFeature.Domain = ifgpfcd as IGPDomain;
                parameters.Add(inputClipFeature);


                //*************************************************************************************************
                // third parameter
                IGPParameterEdit3 outputTin = new GPParameterClass();
                // The output is typed as a TIN data element and gets no initial value;
                // UpdateParameters supplies a default name.
                outputTin.DataType = new DETinTypeClass();
                outputTin.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputTin.DisplayName = "Output TIN";
                outputTin.Name = "output_tin";
                outputTin.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(outputTin);

                return parameters;
            }
        }

        /// <summary>
        /// Left empty, so the messages from InternalValidate are returned unchanged.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }

        /// <summary>
        /// A default is generated only when the user has not altered the output and it is still
        /// empty. A name the user typed, or one already filled, is never overwritten. The default
        /// is derived from the input value and the environment.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter inputParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue inputVal = m_GPUtilities.UnpackGPValue(inputParam);

            IGPParameter outputParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue outputVal = m_GPUtilities.UnpackGPValue(outputParam);

            if (!outputParam.Altered)
            {
                if (outputVal.IsEmpty())
                {
                    IGPValue newOutputVal = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, this.Name, outputParam, inputVal, "", 27);
                    m_GPUtilities.PackGPValue(newOutputVal, outputParam);
                }
            }

        }

        /// <summary>
        /// Parameter updates run before InternalValidate, so a generated default output is
        /// validated in the same pass. UpdateMessages runs after it, so any tool-specific messages
        /// would be added on top of the framework's results.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // The cached definitions are what InternalValidate checks the incoming values against.
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            if (updateValues == true)
            {
                UpdateParameters(paramvalues, envMgr);
            }

            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, validateMsgs);

            return validateMsgs;
        }
        #endregion
    }
}
