/*
 * Implements a geoprocessing tool that writes a TIN as a LandXML 1.2 surface of points and
 * triangular faces. ParameterInfo sets three parameters in a fixed order: input TIN, output file
 * and an optional surface name. Execute and UpdateParameters read the values back by those same
 * indices. Validate caches the definitions, lets UpdateParameters add ".xml" to an output name
 * that has no extension, then runs the standard validation. Execute opens the TIN from either a
 * dataset value or a layer and streams the XML with an XmlWriter. It then releases the COM objects
 * it created in a finally block, whether the write succeeded or not.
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
    /// Geoprocessing tool that exports a TIN's data nodes and data-area triangles to a LandXML
    /// file, replacing any file already at the output path.
    /// </summary>
    public class TINToLandXMLFunction : IGPFunction2
    {
        #region private variables
        /// <summary>
        /// FullName passes this name to the function factory's GetFunctionName, and Name returns
        /// it, so it has to be a name that factory knows.
        /// </summary>
        private string m_ToolName = "TINToLandXML";
        /// <summary>
        /// Stays null until the first Validate call fills it from ParameterInfo. After that, the
        /// same definitions are handed to InternalValidate on every validation.
        /// </summary>
        private IArray m_Parameters = null;
        /// <summary>
        /// The one helper used to unpack and pack parameter values, open datasets, decode layers
        /// and validate. It is created in the constructor, so every member can rely on it being
        /// set.
        /// </summary>
        private IGPUtilities m_GPUtilities = null;
        /// <summary>
        /// Only a file name. MetadataFile resolves it against the folder of the running assembly.
        /// </summary>
        private string m_metadatafile = "TINToLandXML.xml";
        #endregion

        #region Constructor
        public TINToLandXMLFunction()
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
                return "TIN To LandXML";
            }
        }

        /// <summary>
        /// paramvalues follows the order built in ParameterInfo. Any error is reported through
        /// Messages and then ends the run with an exception.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // UnpackGPValue turns each parameter into its value. Indices 0, 1 and 2 are the input
            // TIN, the output file and the surface name.
            IGPParameter inputTinParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue inputTin = m_GPUtilities.UnpackGPValue(inputTinParam);

            IGPParameter outputFileParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue outputFile = m_GPUtilities.UnpackGPValue(outputFileParam);

            IGPParameter surfaceNameParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue surfaceName = m_GPUtilities.UnpackGPValue(surfaceNameParam);

            // These are declared outside the try so that the finally block can release whichever
            // of them were created, even when a step in between throws.
            ITinAdvanced2 tin = null;
            ITinTriangle triangle = null;
            IPoint nodePoint = null;

            try
            {
                // open the input TIN from value or layer
                if (inputTin is DETin)
                {
                    // A DETin value names a TIN dataset, which is opened directly. Anything else
                    // is decoded as a TIN layer and its dataset is used. Either way, the cast to
                    // ITinAdvanced2 gives the node and triangle queries used below.
                    tin = (ITinAdvanced2)m_GPUtilities.OpenDataset(inputTin);
                }
                else
                {
                    tin = (ITinAdvanced2)((ITinLayer)m_GPUtilities.DecodeLayer(inputTin)).Dataset;
                }

                // An output name without an extension gets ".xml", as UpdateParameters gives it.
                String outputPath = outputFile.GetAsText();
                // This repeats the rule in UpdateParameters for values that never went through it.
                // For example, "out/site" becomes "out/site.xml", while "out/site.land" is kept as
                // given.
                if (!System.IO.Path.HasExtension(outputPath))
                {
                    outputPath = System.IO.Path.ChangeExtension(outputPath, ".xml");
                }

                // The surface takes the TIN's name when no name is given.
                String name = surfaceName.IsEmpty() ? "" : surfaceName.GetAsText();
                if (name == "")
                {
                    // Trailing separators are trimmed first because GetFileName returns an empty
                    // string for a path that ends in one. For example, "data/site_tin/" becomes
                    // "data/site_tin" and then "site_tin".
                    name = System.IO.Path.GetFileName(inputTin.GetAsText().TrimEnd('/', '\\'));
                }

                // Every element is written in this namespace, so the whole document is LandXML
                // 1.2. Attributes are written without a namespace.
                const string ns = "http://www.landxml.org/schema/LandXML-1.2";
                // The invariant culture keeps dates and numbers in one fixed form on any machine.
                // A locale that uses a decimal comma would otherwise break the space-separated
                // coordinate lists.
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                // XmlWriter.Create replaces a file already at outputPath. The using block flushes
                // and closes the file, even on an exception, before the finally block runs.
                using (XmlWriter writer = XmlWriter.Create(outputPath, settings))
                {
                    // DateTime.Now is read once so that the date and time attributes describe the
                    // same moment.
                    DateTime now = DateTime.Now;
                    writer.WriteStartDocument();
                    writer.WriteStartElement("LandXML", ns);
                    writer.WriteAttributeString("date", now.ToString("yyyy-MM-dd", inv));
                    writer.WriteAttributeString("time", now.ToString("HH:mm:ss", inv));
                    writer.WriteAttributeString("version", "1.2");
                    writer.WriteStartElement("Surfaces", ns);
                    writer.WriteStartElement("Surface", ns);
                    writer.WriteAttributeString("name", name);
                    writer.WriteStartElement("Definition", ns);
                    writer.WriteAttributeString("surfType", "TIN");

                    // Data nodes are numbered from 5; nodes 1 to 4 lie outside the data. Each
                    // point is written as "northing easting elevation", that is Y X Z.
                    writer.WriteStartElement("Pnts", ns);
                    // One point is reused for every node, and QueryNodeAsPoint fills it in place.
                    // This avoids creating a COM object per node; the single object is released in
                    // finally.
                    nodePoint = new PointClass();
                    // Node indices are 1-based and the bound is inclusive. With NodeCount 104 the
                    // loop writes ids 5 to 104, which is 100 points; with NodeCount 4 or less,
                    // Pnts stays empty.
                    for (int n = 5; n <= tin.NodeCount; n++)
                    {
                        tin.QueryNodeAsPoint(n, nodePoint);
                        writer.WriteStartElement("P", ns);
                        writer.WriteAttributeString("id", n.ToString(inv));
                        // The "R" format writes each double so that it parses back to the same
                        // value. For example, Y 4500123.25, X 312.5 and Z 10 give "4500123.25
                        // 312.5 10".
                        writer.WriteString(String.Format(inv, "{0:R} {1:R} {2:R}", nodePoint.Y, nodePoint.X, nodePoint.Z));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    // Only triangles inside the data area become faces, with their node ids.
                    writer.WriteStartElement("Faces", ns);
                    // One triangle object is reused for every QueryTriangle call, as nodePoint is
                    // for nodes.
                    triangle = new TinTriangleClass();
                    // Triangle indices are 1-based and inclusive, like node indices.
                    for (int t = 1; t <= tin.TriangleCount; t++)
                    {
                        tin.QueryTriangle(t, triangle);
                        if (!triangle.IsInsideDataArea)
                        {
                            continue;
                        }
                        int n1, n2, n3;
                        // The face lists the TIN's own node indices, the same numbers written as P
                        // ids, so a reader links faces to points by id.
                        tin.QueryTriangleNodeIndices(t, out n1, out n2, out n3);
                        writer.WriteElementString("F", ns, String.Format(inv, "{0} {1} {2}", n1, n2, n3));
                    }
                    writer.WriteEndElement();

                    // The four closing calls end Definition, Surface, Surfaces and LandXML, in
                    // that order. They must match the four start elements opened before Pnts.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch (Exception e)
            {
                // The exception text goes to the tool's messages under code 100. A new exception
                // is then thrown so the run ends as failed.
                Messages.AddError(100, e.Message);
                throw new Exception();
            }
            finally
            {
                // Each object is released only if it was assigned. A failure while opening the
                // TIN, for example, leaves triangle and nodePoint null.
                if (tin != null)
                    Marshal.ReleaseComObject(tin);
                if (triangle != null)
                    Marshal.ReleaseComObject(triangle);
                if (nodePoint != null)
                    Marshal.ReleaseComObject(nodePoint);
            }
        }

        public IName FullName
        {
            get
            {
                // A new factory is created on each read. The name it returns is cast to IName for
                // the host.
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

        public bool IsLicensed()
        {
            bool bLicenseStaus = false;
            esriLicenseStatus licenseStatus = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInitialize = new AoInitializeClass();

            // Product levels are tried from Advanced down to ArcServer. At the first level where
            // the 3D Analyst extension is available, the product is initialized, the extension is
            // checked out and no later level is tried. If no level has it, nothing is initialized
            // and the result is false.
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
                // The metadata file is looked for beside the assembly. If the assembly loads from
                // "tools/bin", the result is "tools/bin/TINToLandXML.xml".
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
        /// the input TIN, 1 is the output LandXML file, and 2 is the surface name.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray parameters = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // first parameter
                IGPParameterEdit3 inputTin = new GPParameterClass();
                // This type accepts a TIN layer or a TIN dataset, which is why Execute handles
                // both a DETin value and a layer.
                inputTin.DataType = new GPTinLayerTypeClass();
                // The input starts with an empty TIN layer value.
                inputTin.Value = new GPTinLayerClass();
                inputTin.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputTin.DisplayName = "Input TIN";
                inputTin.Name = "input_tin";
                inputTin.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inputTin);

                //*************************************************************************************************
                // second parameter
                IGPParameterEdit3 outputFile = new GPParameterClass();
                // Any file path is accepted here. The ".xml" extension is added afterwards by
                // UpdateParameters and by Execute.
                outputFile.DataType = new DEFileTypeClass();
                outputFile.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputFile.DisplayName = "Output LandXML File";
                outputFile.Name = "output_file";
                outputFile.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(outputFile);

                //*************************************************************************************************
                // third parameter
                // When left empty, the surface takes the TIN's name.
                IGPParameterEdit3 surfaceName = new GPParameterClass();
                surfaceName.DataType = new GPStringTypeClass();
                // The value starts as an empty string, so Execute's IsEmpty check sees an unset
                // name and falls back to the TIN's name.
                surfaceName.Value = new GPStringClass();
                surfaceName.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                surfaceName.DisplayName = "Surface Name";
                surfaceName.Name = "surface_name";
                surfaceName.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(surfaceName);

                return parameters;
            }
        }

        /// <summary>
        /// No messages are added. Validate still calls this after InternalValidate, so anything
        /// added here would go out with the standard messages.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }

        /// <summary>
        /// An output file name without an extension gets ".xml", so the name matches the file that
        /// Execute writes.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            // Index 1 is the output file, as set by ParameterInfo.
            IGPParameter outputParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue outputVal = m_GPUtilities.UnpackGPValue(outputParam);

            // An empty value is left alone, so the standard validation can still report the
            // required output as missing.
            if (!outputVal.IsEmpty())
            {
                String outputName = outputVal.GetAsText();
                if (!System.IO.Path.HasExtension(outputName))
                {
                    outputName = System.IO.Path.ChangeExtension(outputName, ".xml");
                    outputVal.SetAsText(outputName);
                    // SetAsText changes only the unpacked value. PackGPValue stores it back into
                    // the parameter, so the host shows the name that Execute will write.
                    m_GPUtilities.PackGPValue(outputVal, outputParam);
                }
            }

        }

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // ParameterInfo builds a new array on each read, so the definitions are built once and
            // then kept.
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            // Updating first means that InternalValidate checks the output name after ".xml" has
            // been added.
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
