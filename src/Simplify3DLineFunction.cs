/*
 * Runs a geoprocessing tool that copies each line feature into a new polyline Z feature class with
 * its paths thinned in three dimensions. ParameterInfo fixes three parameters: the input lines,
 * the output class and a positive tolerance. Execute and UpdateParameters read them by that
 * position. Execute opens the input and creates the output with an InputFID field. For each
 * feature it reads every path's vertices, marks the ones to keep through SimplifySpan and
 * DistanceToChord3D, and inserts the rebuilt polyline. Validate lets UpdateParameters fill a
 * default output first, then runs the library's internal validation against the cached parameter
 * array.
 */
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
        /// <summary>
        /// Filled lazily by Validate from ParameterInfo on its first call and reused after that.
        /// </summary>
        private IArray m_Parameters = null;
        /// <summary>
        /// Shared helper used by Execute, UpdateParameters and Validate to unpack, open, delete and
        /// validate parameter values.
        /// </summary>
        private IGPUtilities m_GPUtilities = null;
        /// <summary>
        /// Returned by Name and passed to the function factory in FullName, so both identify the
        /// tool by the same string.
        /// </summary>
        private string m_ToolName = "Simplify3DLine";
        /// <summary>
        /// A bare file name; MetadataFile resolves it against the folder that holds this assembly.
        /// </summary>
        private string m_metadatafile = @"Simplify3DLine.xml";

        public Simplify3DLineFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region IGPFunction2 Members
        
        /// <summary>
        /// Null means no custom dialog class is given for the tool.
        /// </summary>
        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "Simplify 3D Line"; }
        }

        /// <summary>
        /// Reads the parameters, builds the output class, then streams features from a search
        /// cursor into an insert cursor. Any exception is reported as error message 100 with its
        /// text before a new exception is thrown. The finally block releases the input class,
        /// filter and progressor whether or not the run succeeded.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // Parameter order here must match ParameterInfo: 0 input lines, 1 output, 2 tolerance.
            IGPParameter inputFeaturesParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inLines = m_GPUtilities.UnpackGPValue(inputFeaturesParam);

            IGPParameter outFeatureClassParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outFeatureClass = m_GPUtilities.UnpackGPValue(outFeatureClassParam);

            IGPParameter toleranceParam = paramvalues.get_Element(2) as IGPParameter;
            IGPValue tolerance = m_GPUtilities.UnpackGPValue(toleranceParam);

            IFeatureClass inputFc = null;
            IQueryFilter queryFilter = null;
            IProgressor progressor = null;

            try
            {
                // A feature class path is opened directly; a layer is decoded so that its
                // definition query is kept in queryFilter.
                if (inLines is DEFeatureClass)
                {
                    inputFc = m_GPUtilities.OpenDataset(inLines) as IFeatureClass;
                }
                else
                {
                    m_GPUtilities.DecodeFeatureLayer(inLines, out inputFc, out queryFilter);
                }

                // The tolerance is compared with raw coordinate distances, so X, Y and Z are
                // measured in the data's own units with no conversion between them.
                double tol = ((IGPDouble)tolerance).Value;

                // Any existing output is deleted first, so running the tool again replaces it.
                if (m_GPUtilities.Exists(outFeatureClass))
                {
                    m_GPUtilities.Delete(outFeatureClass);
                }

                IDataElement dataElement = outFeatureClass as IDataElement;
                string outputName = dataElement.Name;
                // The catalog path becomes a feature class name whose workspace, and feature
                // dataset if any, tell where the new class must be created.
                IFeatureClassName outputFCName = new GPUtilitiesClass().CreateFeatureClassName(dataElement.CatalogPath) as IFeatureClassName;
                IFeatureWorkspace outwksp = ((outputFCName as IDatasetName).WorkspaceName as IName).Open() as IFeatureWorkspace;

                // The input's spatial reference is handed on so a stand-alone output keeps the
                // input's coordinate system.
                ISpatialReference sRef = (inputFc as IGeoDataset).SpatialReference;
                dbUtilFunctions.dbUtil dbutils = new dbUtilFunctions.dbUtil();
                // The output is a polyline Z class; inside a feature dataset it takes the
                // dataset's spatial reference.
                if (outputFCName.FeatureDatasetName == null)
                {
                    dbutils.CreateFeatureClassWS(outwksp, outputName, esriGeometryType.esriGeometryPolyline, false, true, sRef, -1);
                }
                else
                {
                    IFeatureDataset outFDS = (outputFCName.FeatureDatasetName as IName).Open() as IFeatureDataset;
                    dbutils.CreateFeatureClassDS(outFDS, outputName, esriGeometryType.esriGeometryPolyline, false, true, -1);
                }
                // The class is reopened by name from the output workspace, which serves both
                // creation branches above.
                IFeatureClass outLines = outwksp.OpenFeatureClass(outputName);

                // Adds an integer field linking each output line back to its source feature; its
                // index is looked up once and reused for every insert.
                dbutils.AddField(outLines, "InputFID", true, esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                int outInputFID = outLines.FindField("InputFID");

                // One insert cursor and one feature buffer serve all features; each pass
                // overwrites the buffer's shape and InputFID before inserting it.
                IFeatureCursor insertCursor = outLines.Insert(true);
                IFeatureBuffer buffer = outLines.CreateFeatureBuffer();

                progressor = TrackCancel.Progressor;
                ((IStepProgressor)progressor).StepValue = 1;
                ((IStepProgressor)progressor).MaxRange = inputFc.FeatureCount(queryFilter);
                progressor.Show();

                IFeatureCursor searchCursor = inputFc.Search(queryFilter, false);
                IFeature feature = searchCursor.NextFeature();
                object missing = Type.Missing;
                // Each feature read yields one output feature, even when a path has no points,
                // since an empty path is still added to the polyline.
                while (feature != null)
                {
                    IGeometryCollection inPaths = feature.Shape as IGeometryCollection;
                    IGeometryCollection outPolyline = new PolylineClass();
                    ((IZAware)outPolyline).ZAware = true;
                    for (int p = 0; p < inPaths.GeometryCount; p++)
                    {
                        IPointCollection inPath = inPaths.get_Geometry(p) as IPointCollection;
                        int count = inPath.PointCount;
                        // Copying the vertices into an array lets the recursion index them freely
                        // without further calls on the path.
                        IPoint[] vertices = new IPoint[count];
                        for (int i = 0; i < count; i++)
                        {
                            vertices[i] = inPath.get_Point(i);
                        }

                        // The ends always stay; the vertices between them are kept by the
                        // Douglas-Peucker recursion.
                        bool[] keep = new bool[count];
                        // A path with one point keeps just that point with no interior to check;
                        // with two points both are ends and stay unchanged.
                        if (count > 0)
                        {
                            keep[0] = true;
                            keep[count - 1] = true;
                            SimplifySpan(vertices, keep, 0, count - 1, tol);
                        }

                        IPointCollection outPath = new PathClass();
                        ((IZAware)outPath).ZAware = true;
                        // Kept vertices are appended in their original order, so the simplified
                        // path runs in the same direction as the input.
                        for (int i = 0; i < count; i++)
                        {
                            if (keep[i])
                            {
                                outPath.AddPoint(vertices[i], ref missing, ref missing);
                            }
                        }
                        outPolyline.AddGeometry(outPath as IGeometry, ref missing, ref missing);
                    }

                    buffer.Shape = outPolyline as IGeometry;
                    // The new feature records the OID of the input feature it came from.
                    buffer.set_Value(outInputFID, feature.OID);
                    insertCursor.InsertFeature(buffer);
                    progressor.Step();
                    // Cancellation is checked only after the current feature has been inserted;
                    // after the break the cursors and other objects are still released below.
                    if (!TrackCancel.Continue())
                    {
                        break;
                    }
                    feature = searchCursor.NextFeature();
                }

                // The cursors, buffer, output class and workspace are released here on the normal
                // path; the finally block handles the objects that exist before the output is
                // created.
                Marshal.ReleaseComObject(searchCursor);
                Marshal.ReleaseComObject(buffer);
                Marshal.ReleaseComObject(insertCursor);
                Marshal.ReleaseComObject(outLines);
                Marshal.ReleaseComObject(outwksp);
            }
            catch (Exception ex)
            {
                Messages.AddError(100, ex.Message);
                throw new Exception();
            }
            finally
            {
                if (inputFc != null) { Marshal.ReleaseComObject(inputFc); }
                if (queryFilter != null) { Marshal.ReleaseComObject(queryFilter); }
                if (progressor != null) { Marshal.ReleaseComObject(progressor); }
            }
        }

        /// <summary>
        /// Douglas-Peucker in 3-D between the kept vertices first and last: the vertex farthest
        /// from the chord first-last is kept when its 3-D distance is above the tolerance, and
        /// both halves are then simplified in turn.
        /// </summary>
        private void SimplifySpan(IPoint[] vertices, bool[] keep, int first, int last, double tolerance)
        {
            // Starting at zero means a vertex lying exactly on the chord is never chosen; farthest
            // stays -1 when the span has no interior vertex or every interior vertex lies on the
            // chord.
            double maxDistance = 0;
            int farthest = -1;
            for (int i = first + 1; i < last; i++)
            {
                double d = DistanceToChord3D(vertices[i], vertices[first], vertices[last]);
                if (d > maxDistance)
                {
                    maxDistance = d;
                    farthest = i;
                }
            }
            // Recursion stops when no interior vertex is farther than the tolerance, and a span of
            // two adjacent vertices ends at once. Example with tolerance 1 and vertices (0,0,0),
            // (1,0.5,0), (2,3,0), (4,0,0): vertex 2 is 3 from the chord, so it is kept. In span
            // 0..2, vertex 1 lies about 0.55 from the chord (0,0,0)-(2,3,0), so it is dropped.
            if (farthest > 0 && maxDistance > tolerance)
            {
                // The split vertex serves as the shared end of both halves, so each half is
                // measured against its own shorter chord.
                keep[farthest] = true;
                SimplifySpan(vertices, keep, first, farthest, tolerance);
                SimplifySpan(vertices, keep, farthest, last, tolerance);
            }
        }

        /// <summary>
        /// 3-D distance from p to the segment a-b (to a when a and b coincide). A vertex without Z
        /// counts as Z 0, so lines without Z are simplified in 2-D.
        /// </summary>
        private double DistanceToChord3D(IPoint p, IPoint a, IPoint b)
        {
            double pz = double.IsNaN(p.Z) ? 0 : p.Z, az = double.IsNaN(a.Z) ? 0 : a.Z, bz = double.IsNaN(b.Z) ? 0 : b.Z;
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = bz - az;
            double lengthSquared = dx * dx + dy * dy + dz * dz;
            double t = 0;
            if (lengthSquared > 0)
            {
                // t is the position of p's projection along a-b, clamped to the segment's ends.
                // Example: a=(0,0,0), b=(4,0,0) and p=(2,3,0) give length squared 16, t=8/16=0.5
                // and distance 3. For p=(6,1,0), t=1.5 is clamped to 1, so the distance is taken
                // to b: sqrt(5), about 2.24.
                t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy + (pz - az) * dz) / lengthSquared;
                t = Math.Max(0, Math.Min(1, t));
            }
            double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y, ez = az + t * dz - pz;
            return Math.Sqrt(ex * ex + ey * ey + ez * ez);
        }

        public IName FullName
        {
            get
            {
                // A new factory is created on each read and asked for the function name that
                // matches m_ToolName.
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
        /// Product levels are tried in a fixed order from Advanced down to ArcServer. The first
        /// level for which the 3D Analyst extension reports available is initialized, the extension
        /// is checked out, and later levels are not tried. When none reports available, nothing is
        /// initialized and false is returned.
        /// </summary>
        public bool IsLicensed()
        {
            bool retVal = false;
            // Only the exact available status counts; any other status from a check moves on to
            // the next product level.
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
                // The path follows the executing assembly's location, so the XML file must sit
                // beside the deployed assembly.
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
                // A new array is built on each read; the order of the three Add calls fixes the
                // positions 0, 1 and 2 that Execute and UpdateParameters read.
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
                // The output is a new feature class dataset rather than a layer and has no initial
                // value; UpdateParameters supplies a default.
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

            // A default is generated only while the user has not changed the output and it is
            // still empty, so a chosen name is never replaced.
            if (!(outParam.Altered) && outFeatureClass.IsEmpty())
            {
                string outputFormat = "";
                // The extension check ignores case, so an input such as Lines.SHP also asks for a
                // shapefile default; any other input leaves the format empty.
                if (System.String.Compare(System.IO.Path.GetExtension(inLines.GetAsText()), ".shp", true) == 0)
                {
                    outputFormat = "shp";
                }

                IGPValue gpValue = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, Name, outParam, inLines,
                    outputFormat, 27);
                m_GPUtilities.PackGPValue(gpValue, outParam);
            }
        }

        /// <summary>
        /// Order matters here. Parameter values are updated first so a generated default output is
        /// validated too, and UpdateMessages runs last on the messages that the internal check
        /// returns.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
            {
                // The parameter definitions are built once and cached for later calls.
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
