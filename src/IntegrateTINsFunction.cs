/*
 * Builds a new TIN from two inputs: the base TIN's nodes outside the replacement TIN's data area,
 * the replacement's nodes inside it, and that area's outline as hard lines. The result is saved at
 * the output path. Execute opens both inputs, gets the area from GetTinDataArea, fills a fresh TIN
 * spanning both extents and writes it. ParameterInfo fixes the three parameter positions that
 * Execute and UpdateParameters read by index. Validate runs UpdateParameters, the framework's
 * internal checks and UpdateMessages in that order, reusing one parameter array cached on first
 * use.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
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
    /// Geoprocessing tool that replaces the area of a base TIN covered by a replacement TIN's data
    /// area with the replacement's nodes and saves the result as a new TIN, replacing any dataset
    /// already at the output path.
    /// </summary>
    public class IntegrateTINsFunction : IGPFunction2
    {
        #region private variables
        /// <summary>
        /// Name returns this value, FullName looks it up in the function factory, and
        /// UpdateParameters passes it when generating a default output, so all three agree only
        /// through this one value.
        /// </summary>
        private string m_ToolName = "IntegrateTINs";
        /// <summary>
        /// Stays null until the first Validate call fills it from ParameterInfo; later calls reuse
        /// it.
        /// </summary>
        private IArray m_Parameters = null;
        /// <summary>
        /// Created once in the constructor and shared by every method for unpacking, opening,
        /// deleting and validating parameter values.
        /// </summary>
        private IGPUtilities m_GPUtilities = null;
        private string m_metadatafile = "IntegrateTINs.xml";
        #endregion

        #region Constructor
        public IntegrateTINsFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }
        #endregion


        #region IGPFunction2 implementations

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
                return "Integrate TINs";
            }
        }

        /// <summary>
        /// Reads the values by position (0 base, 1 replacement, 2 output), so changing the order in
        /// ParameterInfo means changing these indices too. Any failure while opening, building or
        /// saving is reported as error 100 and ends the tool with an exception, and the COM objects
        /// held in the four locals below are released on every path.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            IGPParameter baseTinParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue baseTin = m_GPUtilities.UnpackGPValue(baseTinParam);

            IGPParameter replacementTinParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue replacementTin = m_GPUtilities.UnpackGPValue(replacementTinParam);

            IGPParameter outputTinParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue outputTin = m_GPUtilities.UnpackGPValue(outputTinParam);

            // Declared before the try so the finally block can release whatever was created before
            // a failure; each stays null until it is assigned.
            ITinAdvanced2 baseTinAdv = null;
            ITinAdvanced2 replacementTinAdv = null;
            ITinEdit newTin = null;
            IPoint nodePoint = null;

            try
            {
                // open the input TINs from values or layers
                if (baseTin is DETin)
                {
                    // A dataset element opens straight from its path. Any other value is decoded
                    // as a TIN layer and its dataset used, and a value that is neither fails the
                    // cast and lands in the catch block.
                    baseTinAdv = (ITinAdvanced2)m_GPUtilities.OpenDataset(baseTin);
                }
                else
                {
                    baseTinAdv = (ITinAdvanced2)((ITinLayer)m_GPUtilities.DecodeLayer(baseTin)).Dataset;
                }
                if (replacementTin is DETin)
                {
                    replacementTinAdv = (ITinAdvanced2)m_GPUtilities.OpenDataset(replacementTin);
                }
                else
                {
                    replacementTinAdv = (ITinAdvanced2)((ITinLayer)m_GPUtilities.DecodeLayer(replacementTin)).Dataset;
                }

                // if output tin exists - delete it
                if (m_GPUtilities.Exists(outputTin))
                {
                    // Deleting first leaves the path free for SaveAs; the catalog path is then
                    // read from the parameter value, not from the deleted dataset.
                    m_GPUtilities.Delete(outputTin);
                }
                String sOutput = ((IDataElement)outputTin).CatalogPath;

                // The replacement's data area, with its Z, marks the area taken from it.
                IPolygon replacementArea = GetTinDataArea(replacementTinAdv, true);
                IRelationalOperator areaRelOp = (IRelationalOperator)replacementArea;

                // The new TIN covers both inputs and takes the base TIN's coordinate system
                // from the extent it is started with.
                IEnvelope extent = (IEnvelope)((IClone)baseTinAdv.Extent).Clone();
                // Union works on the clone, so the envelope taken from the base TIN's Extent is
                // left as it was. For example, a base spanning X 0 to 100 and a replacement
                // spanning X 80 to 150 give X 0 to 150.
                extent.Union(replacementTinAdv.Extent);
                // Set after the union so the envelope passed to InitNew carries the base TIN's
                // spatial reference.
                extent.SpatialReference = ((IGeoDataset)baseTinAdv).SpatialReference;
                newTin = new TinClass();
                newTin.InitNew(extent);

                // Data nodes are numbered from 5. Base nodes count only outside the replacement's
                // area (a node on its outline is inside), replacement nodes only inside it.
                nodePoint = new PointClass();
                // The bound is inclusive, so with a NodeCount of 12 nodes 5 to 12 are read, eight
                // in all. One point object serves every query, and each call refills it with the
                // current node.
                for (int n = 5; n <= baseTinAdv.NodeCount; n++)
                {
                    baseTinAdv.QueryNodeAsPoint(n, nodePoint);
                    // Taken with the second loop, every kept base node lies strictly outside the
                    // area and every kept replacement node lies inside or on it, so the two sets
                    // never share a location.
                    if (areaRelOp.Disjoint(nodePoint))
                    {
                        newTin.AddPointZ(nodePoint, 0);
                    }
                }
                for (int n = 5; n <= replacementTinAdv.NodeCount; n++)
                {
                    replacementTinAdv.QueryNodeAsPoint(n, nodePoint);
                    if (!areaRelOp.Disjoint(nodePoint))
                    {
                        newTin.AddPointZ(nodePoint, 0);
                    }
                }
                // The outline joins the two surfaces as hard edges at the replacement's heights.
                newTin.AddShape(replacementArea, esriTinSurfaceType.esriTinHardLine, 0, Type.Missing);

                newTin.SaveAs(sOutput, true);
                // SaveAs has already written the TIN, so the edit session is closed without saving
                // a second time.
                newTin.StopEditing(false);
            }
            catch (Exception e)
            {
                // The exception's text goes to the tool messages under code 100. The exception
                // thrown next has no text, so this message is the only description of the failure.
                Messages.AddError(100, e.Message);
                throw new Exception();
            }
            finally
            {
                // Each release is guarded because a failure can leave any of the four locals still
                // null.
                if (baseTinAdv != null)
                    Marshal.ReleaseComObject(baseTinAdv);
                if (replacementTinAdv != null)
                    Marshal.ReleaseComObject(replacementTinAdv);
                if (newTin != null)
                    Marshal.ReleaseComObject(newTin);
                if (nodePoint != null)
                    Marshal.ReleaseComObject(nodePoint);
            }
        }

        /// <summary>
        /// The TIN's data area as one polygon, as TIN To Multipatch takes it: every region of data
        /// triangles, grown from a seed triangle, adds its rings.
        /// </summary>
        private IPolygon GetTinDataArea(ITinAdvanced tin, bool IncludeZ)
        {
            // GetTriangleSeeds and ExtractPolygon both receive this filter, so the seeds and the
            // regions grown from them are judged by the same settings.
            ITinValueFilter filter = new TinValueFilterClass();
            filter.DataElementsOnly = true;
            filter.ActiveBound = esriTinBoundType.esriTinEraseArea;
            filter.UniqueValue = 0;

            IEnumTinTriangle triEnumerator = tin.GetTriangleSeeds((ITinDynamicFilter)filter, false);
            // QueryNext refills this one triangle object each time, and the loop ends when a query
            // leaves it empty. A TIN with no seed triangles therefore returns a polygon with no
            // rings.
            ITinTriangle aTriangle = new TinTriangleClass();
            triEnumerator.QueryNext(aTriangle);

            // Z awareness and the spatial reference are set before any rings are added, so the
            // combined polygon is Z aware when IncludeZ is true and carries the TIN's spatial
            // reference.
            IGeometryCollection allAreasCollection = new PolygonClass();
            ((IZAware)allAreasCollection).ZAware = IncludeZ;
            ((IGeometry)allAreasCollection).SpatialReference = ((IGeoDataset)tin).SpatialReference;
            while (!aTriangle.IsEmpty)
            {
                IPolygon aPolygon = tin.ExtractPolygon((ITinElement)aTriangle, (ITinFilter)filter, false).AsPolygon(null, IncludeZ);
                // Each region's rings are appended to the one result, so a TIN with two separate
                // data regions yields a single polygon with rings from both.
                allAreasCollection.AddGeometryCollection(aPolygon as IGeometryCollection);
                triEnumerator.QueryNext(aTriangle);
            }
            return (IPolygon)allAreasCollection;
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
        /// Tries Advanced, Standard, Basic, Engine, EngineGeoDB and ArcServer in that order. The
        /// first product that reports the 3D Analyst extension available is initialized and the
        /// extension checked out. The result is true after any of these branches runs and false
        /// when none reports it.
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
                // The metadata XML is looked up in the folder that holds the executing assembly.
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
        /// The parameter order here fixes the indices used in Execute and UpdateParameters: 0 is
        /// the base TIN, 1 is the replacement TIN, and 2 is the output TIN.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray parameters = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // first parameter
                IGPParameterEdit3 baseTin = new GPParameterClass();
                // The TIN layer type accepts a layer or a TIN dataset, which is why Execute checks
                // for a dataset element before decoding a layer.
                baseTin.DataType = new GPTinLayerTypeClass();
                baseTin.Value = new GPTinLayerClass();
                baseTin.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                baseTin.DisplayName = "Base TIN";
                baseTin.Name = "base_tin";
                baseTin.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(baseTin);

                //*************************************************************************************************
                // second parameter
                IGPParameterEdit3 replacementTin = new GPParameterClass();
                replacementTin.DataType = new GPTinLayerTypeClass();
                replacementTin.Value = new GPTinLayerClass();
                replacementTin.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                replacementTin.DisplayName = "Replacement TIN";
                replacementTin.Name = "replacement_tin";
                replacementTin.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(replacementTin);

                //*************************************************************************************************
                // third parameter
                IGPParameterEdit3 outputTin = new GPParameterClass();
                // The output has a dataset type and no starting value; UpdateParameters proposes
                // one.
                outputTin.DataType = new DETinTypeClass();
                outputTin.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputTin.DisplayName = "Output TIN";
                outputTin.Name = "output_tin";
                outputTin.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(outputTin);

                // Each get builds a new array, which is why Validate keeps the first one in
                // m_Parameters.
                return parameters;
            }
        }

        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }

        /// <summary>
        /// A default output name is proposed from the base TIN, but only while the user has not
        /// touched the output and it is still empty. A name the user typed is never overwritten.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // Only the base TIN at position 0 feeds the default output; the replacement plays no
            // part.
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

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            // Parameters are updated before the internal check, so a newly proposed output is
            // validated in the same pass.
            if (updateValues == true)
            {
                UpdateParameters(paramvalues, envMgr);
            }

            // The framework's checks run against the cached definitions. UpdateMessages then
            // receives this same message object and adds nothing to it here.
            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, validateMsgs);

            return validateMsgs;
        }
        #endregion
    }
}
