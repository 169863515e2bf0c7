/*
 * Cuts multipatch features into contour polylines at heights spaced a fixed interval apart from a
 * base level, as a geoprocessing tool. Execute reads the four parameters at the indexes fixed by
 * ParameterInfo, creates the output polyline class with InputFID and Contour fields, and then
 * handles each input feature in turn. Each feature's parts become triangles in GetTriangles, and
 * their Z range picks the levels. For each level, CutTriangles makes the crossing segments and
 * JoinSegments chains them into lines, each written as one feature whose vertices all carry that
 * level as Z. Key is the shared point identity that lets segments from neighbouring triangles
 * meet, and Validate caches the parameter array before running UpdateParameters and the framework
 * checks.
 */
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using System.Reflection;
using System.IO;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Geoprocessing function whose parameter order in ParameterInfo is the contract that Execute
    /// and UpdateParameters rely on when they read elements 0 to 3.
    /// </summary>
    public class ContourMultipatchFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter definitions built lazily by Validate on its first call and kept for every
        /// later validation.
        /// </summary>
        IArray m_Parameters;
        /// <summary>
        /// Shared helper used by Execute, UpdateParameters and Validate to unpack values, open
        /// datasets and run the framework's validation.
        /// </summary>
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

        /// <summary>
        /// Reads the parameters, builds the output class, then streams contour features through one
        /// insert cursor, stepping the progressor once per input feature. Any exception is reported
        /// through Messages and then rethrown, and the finally block releases the input objects
        /// whether or not the run succeeds.
        /// </summary>
        public void Execute(IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // Indexes match ParameterInfo: 0 input features, 1 output class, 2 interval, 3 base
            // contour.
            IGPParameter inputFCParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inputFC = m_GPUtilities.UnpackGPValue(inputFCParam);
            IGPParameter outputFCParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outputFC = m_GPUtilities.UnpackGPValue(outputFCParam);
            IGPParameter intervalParam = paramvalues.get_Element(2) as IGPParameter;
            IGPValue interval = m_GPUtilities.UnpackGPValue(intervalParam);
            IGPParameter baseContourParam = paramvalues.get_Element(3) as IGPParameter;
            IGPValue baseContour = m_GPUtilities.UnpackGPValue(baseContourParam);

            IFeatureClass pFC = null;
            IQueryFilter pQF = null;
            IProgressor pProgressor = null;
            ISpatialReference pSpatialReference = null;

            try
            {
                // A dataset element is opened directly and leaves pQF null. A layer is decoded
                // into its feature class plus a query filter, so only the features the layer
                // exposes are read and counted.
                if (inputFC is DEFeatureClass)
                    pFC = (IFeatureClass)m_GPUtilities.OpenDataset(inputFC);
                else
                    m_GPUtilities.DecodeFeatureLayer(inputFC, out pFC, out pQF);

                // The numeric domain on parameter 2 excludes zero and below, so the division in
                // the level loop has a positive divisor.
                double contourInterval = ((IGPDouble)interval).Value;
                double baseLevel = 0;
                // An empty optional base falls back to 0, the same value ParameterInfo offers as
                // default.
                if (!baseContour.IsEmpty())
                    baseLevel = ((IGPDouble)baseContour).Value;

                // delete the existing data if overwrite is on
                if (m_GPUtilities.Exists(outputFC))
                    m_GPUtilities.Delete(outputFC);

                // create the polyline Z feature class, in a workspace or a feature dataset
                IDataElement outputDE = outputFC as IDataElement;
                string sFCName = outputDE.Name;
                // The output's catalog path is turned into a feature class name, which tells both
                // the workspace to open and whether a feature dataset holds the new class.
                IFeatureClassName pFCName = (IFeatureClassName)((IGPUtilities)new GPUtilitiesClass()).CreateFeatureClassName(outputDE.CatalogPath);
                IFeatureWorkspace pFWS = (IFeatureWorkspace)((IName)((IDatasetName)pFCName).WorkspaceName).Open();
                pSpatialReference = ((IGeoDataset)pFC).SpatialReference;
                dbUtilFunctions.dbUtil du = new dbUtilFunctions.dbUtil();
                // A name without a feature dataset means the class goes straight into the
                // workspace and receives the input's spatial reference. Otherwise it is created
                // inside the opened feature dataset.
                if (pFCName.FeatureDatasetName == null)
                {
                    du.CreateFeatureClassWS(pFWS, sFCName, esriGeometryType.esriGeometryPolyline, false, true, pSpatialReference, -1);
                }
                else
                {
                    IFeatureDataset pFD = (IFeatureDataset)((IName)pFCName.FeatureDatasetName).Open();
                    du.CreateFeatureClassDS(pFD, sFCName, esriGeometryType.esriGeometryPolyline, false, true, -1);
                }
                // Opening by name from the workspace works for both branches above.
                IFeatureClass pNewFC = pFWS.OpenFeatureClass(sFCName);
                // The two fields are added before their indexes are looked up, so FindField sees
                // them.
                du.AddField(pNewFC, "InputFID", true, esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                du.AddField(pNewFC, "Contour", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                int fidIndex = pNewFC.FindField("InputFID");
                int contourIndex = pNewFC.FindField("Contour");

                // Buffered insert cursor; the single feature buffer below is refilled and inserted
                // for every contour line.
                IFeatureCursor insertCursor = pNewFC.Insert(true);
                IFeatureBuffer pFeatureBuffer = pNewFC.CreateFeatureBuffer();

                // The range equals the number of input features the filter selects, matching the
                // single Step per feature in the loop.
                pProgressor = TrackCancel.Progressor;
                ((IStepProgressor)pProgressor).StepValue = 1;
                ((IStepProgressor)pProgressor).MaxRange = pFC.FeatureCount(pQF);
                pProgressor.Show();

                object missing = Type.Missing;
                IFeatureCursor pIFC = pFC.Search(pQF, false);
                IFeature pIFeat = pIFC.NextFeature();
                while (pIFeat != null)
                {
                    // Every part is taken as triangles: strips, fans and triangles parts as they
                    // are, rings as fans around their first vertex.
                    List<double[]> triangles = GetTriangles(pIFeat.Shape as IGeometryCollection);
                    // Starts at the extremes so the first vertex sets both. With no triangles they
                    // stay there, and the level loop's Count check skips the feature.
                    double zMin = double.MaxValue, zMax = double.MinValue;
                    foreach (double[] t in triangles)
                    {
                        // v takes 2, 5 and 8, the Z slots of the three vertices in each nine-value
                        // triangle.
                        for (int v = 2; v < 9; v += 3)
                        {
                            zMin = Math.Min(zMin, t[v]);
                            zMax = Math.Max(zMax, t[v]);
                        }
                    }

                    // Levels run from the first one at or above the lowest Z up to below the
                    // highest Z: a plane through the top would only touch the surface there.
                    for (double k = Math.Ceiling((zMin - baseLevel) / contourInterval); triangles.Count > 0 && baseLevel + k * contourInterval < zMax; k++)
                    {
                        double level = baseLevel + k * contourInterval;
                        // Each level is cut and joined on its own, so a line never mixes levels.
                        foreach (List<double[]> line in JoinSegments(CutTriangles(triangles, level)))
                        {
                            // The path, its points and the polyline are all made Z-aware so the Z
                            // of each point is kept in the stored shape.
                            IPointCollection path = new PathClass();
                            ((IZAware)path).ZAware = true;
                            foreach (double[] xy in line)
                            {
                                IPoint pt = new PointClass();
                                ((IZAware)pt).ZAware = true;
                                pt.X = xy[0];
                                pt.Y = xy[1];
                                // Every vertex of a contour gets exactly the level, since the
                                // crossings carry only X and Y.
                                pt.Z = level;
                                path.AddPoint(pt, ref missing, ref missing);
                            }
                            IGeometryCollection polyline = new PolylineClass();
                            ((IZAware)polyline).ZAware = true;
                            polyline.AddGeometry(path as IGeometry, ref missing, ref missing);

                            pFeatureBuffer.Shape = polyline as IGeometry;
                            // InputFID links each contour back to the multipatch it came from;
                            // Contour holds the level.
                            pFeatureBuffer.set_Value(fidIndex, pIFeat.OID);
                            pFeatureBuffer.set_Value(contourIndex, level);
                            insertCursor.InsertFeature(pFeatureBuffer);
                        }
                    }

                    // Cancellation is checked only between features, so a feature already started
                    // is finished first.
                    pProgressor.Step();
                    if (TrackCancel.Continue() == false)
                        break;
                    pIFeat = pIFC.NextFeature();
                }

                // The cursors, buffer, new class and workspace are released here on success. The
                // objects declared before the try are released in finally.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pIFC);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pFeatureBuffer);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(insertCursor);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pNewFC);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(pFWS);
            }
            catch (Exception ex)
            {
                // The exception's text goes into the tool messages, since the exception thrown
                // next carries none.
                Messages.AddError(100, ex.Message);
                throw new Exception();
            }
            finally
            {
                // Each object is released only if it was obtained before any failure; pQF stays
                // null for dataset input.
                if (pFC != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pFC);
                if (pQF != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pQF);
                if (pProgressor != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pProgressor);
                if (pSpatialReference != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pSpatialReference);
            }
        }

        /// <summary>The triangles of a multipatch's parts, each as x, y, z of its three vertices.</summary>
        private List<double[]> GetTriangles(IGeometryCollection parts)
        {
            // Parts of any type other than the four handled below add no triangles.
            List<double[]> triangles = new List<double[]>();
            for (int i = 0; i < parts.GeometryCount; i++)
            {
                IGeometry part = parts.get_Geometry(i);
                IPointCollection points = part as IPointCollection;
                int n = points.PointCount;
                List<IPoint> v = new List<IPoint>();
                for (int j = 0; j < n; j++)
                    v.Add(points.get_Point(j));

                if (part.GeometryType == esriGeometryType.esriGeometryTriangleStrip)
                {
                    // A strip uses each window of three consecutive vertices, so n vertices give n
                    // − 2 triangles; for 5 vertices, windows start at 0, 1 and 2.
                    for (int j = 2; j < n; j++)
                        triangles.Add(Triangle(v[j - 2], v[j - 1], v[j]));
                }
                else if (part.GeometryType == esriGeometryType.esriGeometryTriangles)
                {
                    // Vertices are taken in separate groups of three, at 0–2, 3–5 and so on. One
                    // or two vertices left over at the end form no triangle.
                    for (int j = 2; j < n; j += 3)
                        triangles.Add(Triangle(v[j - 2], v[j - 1], v[j]));
                }
                else if (part.GeometryType == esriGeometryType.esriGeometryTriangleFan || part.GeometryType == esriGeometryType.esriGeometryRing)
                {
                    // A fan turns around its first vertex; a ring is taken as such a fan. A closed
                    // ring repeats its first vertex at the end, which adds no triangle.
                    for (int j = 2; j < n; j++)
                        triangles.Add(Triangle(v[0], v[j - 1], v[j]));
                }
            }
            return triangles;
        }

        /// <summary>
        /// Packs the vertices as x, y, z for a, then b, then c, the layout that the Z scan in
        /// Execute and the offsets in CutTriangles assume.
        /// </summary>
        private double[] Triangle(IPoint a, IPoint b, IPoint c)
        {
            return new double[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z };
        }

        /// <summary>
        /// The segments where the plane Z = level cuts the triangles. A vertex counts as above when
        /// its Z is at or above the level, so a plane through a vertex or an edge gives each piece
        /// once. The point on an edge is always computed from its lower end, so triangles that
        /// share an edge give the same point.
        /// </summary>
        private List<double[][]> CutTriangles(List<double[]> triangles, double level)
        {
            // Each entry is a two-point segment of X, Y pairs at the given level.
            List<double[][]> segments = new List<double[][]>();
            foreach (double[] t in triangles)
            {
                List<double[]> crossings = new List<double[]>();
                for (int e = 0; e < 3; e++)
                {
                    // Edge e runs from vertex e to the next one, wrapping round: offsets 0→3, 3→6
                    // and 6→0.
                    int a = e * 3, b = ((e + 1) % 3) * 3;
                    // Above and below split the three vertices, so the count of edges that change
                    // side is 0 or 2.
                    bool aAbove = t[a + 2] >= level, bAbove = t[b + 2] >= level;
                    if (aAbove == bAbove)
                        continue;
                    int lo = aAbove ? b : a, hi = aAbove ? a : b;
                    // The lower end sits below the level and the higher end at or above it, so the
                    // divisor is positive and f lies in (0, 1]. Example: Z of 0 and 10 at level 5
                    // gives f = 0.5, the midpoint.
                    double f = (level - t[lo + 2]) / (t[hi + 2] - t[lo + 2]);
                    crossings.Add(new double[] { t[lo] + f * (t[hi] - t[lo]), t[lo + 1] + f * (t[hi + 1] - t[lo + 1]) });
                }
                // Two crossings with the same key occur when the plane touches only one vertex.
                // For Z values 5, 0, 0 at level 5, both crossings land on the first vertex, and
                // the resulting point segment is dropped.
                if (crossings.Count == 2 && Key(crossings[0]) != Key(crossings[1]))
                    segments.Add(crossings.ToArray());
            }
            return segments;
        }

        /// <summary>Joins segments that share end points into lines; a closed line ends where it starts.</summary>
        private List<List<double[]>> JoinSegments(List<double[][]> segments)
        {
            // byEnd maps each end-point key to the indexes in unique of the segments that touch
            // it. seen holds an order-free pair of keys per segment, so a segment and its reverse
            // count as the same.
            Dictionary<string, List<int>> byEnd = new Dictionary<string, List<int>>();
            HashSet<string> seen = new HashSet<string>();
            List<double[][]> unique = new List<double[][]>();
            foreach (double[][] s in segments)
            {
                // The smaller key comes first in the pair, so A|B and B|A collapse to one entry.
                string k0 = Key(s[0]), k1 = Key(s[1]);
                // The same segment can come from two triangles when the plane runs along their
                // shared edge.
                if (!seen.Add(string.CompareOrdinal(k0, k1) < 0 ? k0 + "|" + k1 : k1 + "|" + k0))
                    continue;
                foreach (string k in new string[] { k0, k1 })
                {
                    if (!byEnd.ContainsKey(k))
                        byEnd[k] = new List<int>();
                    byEnd[k].Add(unique.Count);
                }
                unique.Add(s);
            }

            // used marks segments already put into a line, so each unique segment appears in
            // exactly one line.
            bool[] used = new bool[unique.Count];
            List<List<double[]>> lines = new List<List<double[]>>();
            for (int i = 0; i < unique.Count; i++)
            {
                if (used[i])
                    continue;
                used[i] = true;
                // Each line starts from the first unused segment in order and is then grown in
                // both directions.
                List<double[]> line = new List<double[]> { unique[i][0], unique[i][1] };
                // Grow the line at its end, then at its start.
                for (int side = 0; side < 2; side++)
                {
                    while (true)
                    {
                        // side 0 extends from the last point and side 1 from the first. The first
                        // unused segment touching that point is taken, and growth stops when none
                        // is left.
                        double[] end = side == 0 ? line[line.Count - 1] : line[0];
                        List<int> candidates = byEnd[Key(end)];
                        int at = candidates.FindIndex(j => !used[j]);
                        if (at < 0)
                            break;
                        int next = candidates[at];
                        used[next] = true;
                        // The far end of the chosen segment is the one whose key differs from the
                        // shared point; CutTriangles never keeps a segment with equal keys.
                        double[] other = Key(unique[next][0]) == Key(end) ? unique[next][1] : unique[next][0];
                        if (side == 0)
                            line.Add(other);
                        else
                            line.Insert(0, other);
                    }
                }
                // When a loop closes, the last point added has the key of the start, and its
                // touching segments are all used, so both sides stop there.
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Rounds X and Y to 8 decimals and writes them with the round-trip format, so points
        /// computed the same way from shared edges give identical keys.
        /// </summary>
        private string Key(double[] xy)
        {
            return Math.Round(xy[0], 8).ToString("R") + " " + Math.Round(xy[1], 8).ToString("R");
        }

        /// <summary>
        /// Resolves this tool's name object through the tool factory, looked up by the same name
        /// that Name returns.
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
            get { return 0; }
        }

        public string HelpFile
        {
            get { return null; }
        }

        /// <summary>
        /// Tries the product levels in a fixed order: Advanced, Standard, Basic, Engine,
        /// EngineGeoDB, then ArcServer. It initializes with the first level where 3D Analyst is
        /// available and checks the extension out, and returns false when none qualifies.
        /// </summary>
        public bool IsLicensed()
        {
            // Determine if a 3D Analyst extension is present.
            bool bHasLicensed = false;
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
                // The metadata XML is expected beside the assembly that holds this class.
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
                // The domain limits input to simple features with multipatch geometry, the only
                // shape whose parts GetTriangles reads.
                param0.DataType = new GPFeatureLayerTypeClass() as IGPDataType;
                param0.Value = new GPFeatureLayerClass();
                param0.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param0.DisplayName = "Input Multipatch Features";
                param0.Name = "input_multipatch_features";
                param0.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                IGPFeatureClassDomain domain = new GPFeatureClassDomainClass();
                domain.AddFeatureType(esriFeatureType.esriFTSimple);
                domain.AddType(esriGeometryType.esriGeometryMultiPatch);
                param0.Domain = (IGPDomain)domain;
                pParameters.Add(param0);
                // 1 - output_feature_class
                IGPParameterEdit3 param1 = new GPParameterClass();
                // The output is a dataset element, which Execute turns into a catalog path and
                // name for the new class.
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
                // The default of 0 matches the fallback Execute applies when the value is empty.
                IGPValue baseDefault = new GPDoubleClass();
                ((IGPDouble)baseDefault).Value = 0;
                param3.Value = baseDefault;
                param3.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param3.DisplayName = "Base Contour";
                param3.Name = "base_contour";
                // Optional, so an empty value reaches Execute and is replaced there by 0.
                param3.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                pParameters.Add(param3);

                return pParameters;
            }
        }

        /// <summary>
        /// No tool-specific messages are added; Validate still calls this after the framework
        /// checks.
        /// </summary>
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

            // A default output is generated only while the user has neither edited nor filled the
            // output parameter, so a chosen path is never overwritten.
            if (!outputFCParam.Altered && paramOutput.IsEmpty())
            {
                // first determine the workspace type
                IDataElement pDE = (IDataElement)pEnvMgr.FindEnvironment("scratchWorkspace").Value;

                string sWSType = "";
                // An empty scratch workspace path or a folder workspace counts as a shapefile
                // location; any other workspace passes an empty type.
                if (pDE.GetPath() == "")
                    sWSType = "shp";
                else if (pDE.Type == "DEFolder")
                    sWSType = "shp";
                else
                    sWSType = "";

                // This function will return a full path name with the correct name extension for the shapefile workspaces
                IGPValue derivedFCValue = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, this.Name, outputFCParam, paramInput1, sWSType, 27);
                // The generated value is written back into the output parameter, where the dialog
                // shows it.
                m_GPUtilities.PackGPValue(derivedFCValue, outputFCParam);
            }
        }

        /// <summary>
        /// The order is: update parameters when asked, run the framework checks on the cached
        /// definitions, then add tool messages to the same message set.
        /// </summary>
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

            // The returned messages carry whatever InternalValidate and UpdateMessages added.
            return errors;
        }
        #endregion
    }
}
