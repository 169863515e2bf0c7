/*
 * Geoprocessing tool that draws cross-section polylines across each input line feature at a fixed
 * spacing. ParameterInfo defines four parameters, and Validate runs while the user edits them: it
 * fills in a default output path and flags numbers that are not positive. Execute then does the
 * work. It opens the input, recreates the output feature class with its attribute fields, and
 * walks the input features. For each sample distance it inserts one perpendicular line through a
 * buffered insert cursor. Execute, UpdateParameters and UpdateMessages read the parameters by
 * index 0 to 3, so those indices must match the order ParameterInfo builds.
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
    /// Implements IGPFunction2 so the toolbox function factory can expose it under m_ToolName. Its
    /// only state is the cached parameter definitions and one GP utilities object, which every
    /// member shares.
    /// </summary>
    public class CrossSectionLinesFunction : IGPFunction2
    {
        /// <summary>
        /// Cached result of ParameterInfo, built on the first Validate call and passed to
        /// InternalValidate on that call and every later one.
        /// </summary>
        private IArray m_Parameters = null;
        /// <summary>
        /// Created in the constructor and used for unpacking values, opening data and validation.
        /// It is also cast to IGPUtilities2 and IGPMessageManager where those interfaces are
        /// needed.
        /// </summary>
        private IGPUtilities m_GPUtilities = null;
        /// <summary>
        /// Returned by Name, looked up by FullName through the function factory, and passed when
        /// generating the default output value.
        /// </summary>
        private string m_ToolName = "CrossSectionLines";
        /// <summary>
        /// File name only; MetadataFile resolves it against the folder of the running assembly.
        /// </summary>
        private string m_metadatafile = @"CrossSectionLines.xml";

        public CrossSectionLinesFunction()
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
            get { return "Cross Section Lines"; }
        }

        /// <summary>
        /// Reads the parameters by position: 0 input lines, 1 sample interval, 2 cross-section
        /// length, 3 output feature class.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            IGPParameter inputFeaturesParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inLines = m_GPUtilities.UnpackGPValue(inputFeaturesParam);

            IGPParameter intervalParam = paramvalues.get_Element(1) as IGPParameter;
            IGPValue interval = m_GPUtilities.UnpackGPValue(intervalParam);

            IGPParameter lengthParam = paramvalues.get_Element(2) as IGPParameter;
            IGPValue xsLength = m_GPUtilities.UnpackGPValue(lengthParam);

            IGPParameter outCrossSectionParam = paramvalues.get_Element(3) as IGPParameter;
            IGPValue outCrossSection = m_GPUtilities.UnpackGPValue(outCrossSectionParam);

            // Both start at -1 and are overwritten from parameters 1 and 2 before the sampling
            // loop uses them.
            double sampleInterval = -1.0;
            double sampleLength = -1.0;
            IFeatureClass inputFc;
            IQueryFilter queryFilter = null;
            ISpatialReference spatialRefIn = null;
            IGPEnvironment envExtent = null;
            IGPExtent gpextent = null;
            IEnvelope envelope = null;
            ESRI.ArcGIS.Geometry.Envelope pEnvelope = null;
            esriGPExtentEnum extentType;
            IGPValue pExtentValue = null;
            IProgressor progressor = null;
            // Set from the input shape field's geometry definition. When true, each cross line
            // also gets a Z attribute read from the input curve.
            bool zenabled = false;
            bool exceptionThrown = false;

            try
            {
                // A feature class value opens directly with no filter. A layer is decoded into its
                // feature class plus the query filter that DecodeFeatureLayer returns, and that
                // filter later limits both the progress count and the search.
                if (inLines is DEFeatureClass)
                {
                    inputFc = m_GPUtilities.OpenDataset(inLines) as IFeatureClass;
                }
                else
                {
                    m_GPUtilities.DecodeFeatureLayer(inLines, out inputFc, out queryFilter);
                }

                IFields inFieldsz = inputFc.Fields;
                int ishapeFieldz = inFieldsz.FindField(inputFc.ShapeFieldName);
                zenabled = inFieldsz.get_Field(ishapeFieldz).GeometryDef.HasZ;

                // The casts rely on parameters 1 and 2 holding GP doubles, which is how
                // ParameterInfo declares them.
                sampleInterval = ((IGPDouble)interval).Value;
                sampleLength = ((IGPDouble)xsLength).Value;
                envExtent = envMgr.FindEnvironment("extent");
                pExtentValue = envExtent.Value;
                if (pExtentValue is IGPExtent)
                {
                    gpextent = (IGPExtent)pExtentValue;
                    envelope = gpextent.GetExtent(out extentType);
                    if (extentType == esriGPExtentEnum.esriGPExtentEnvelope && !((IGPValue)gpextent).GetAsText().Equals(""))
                    {
                        pEnvelope = new EnvelopeClass();
                        pEnvelope.XMin = envelope.XMin;
                        pEnvelope.XMax = envelope.XMax;
                        pEnvelope.YMin = envelope.YMin;
                        pEnvelope.YMax = envelope.YMax;
                    }
                }
                else if (pExtentValue is ESRI.ArcGIS.Geoprocessing.GPEnvelope)
                {
                    IEnvelope pEnvelopeSr;
                    // Use this public GetExtent to convert from IGPValue to Parsed extent
                    pEnvelopeSr = ((IGPUtilities2)m_GPUtilities).GetExtent(pExtentValue, out extentType);
                    if (pEnvelopeSr != null)
                    {
                        pEnvelope = new EnvelopeClass();
                        pEnvelope.XMin = pEnvelopeSr.XMin;
                        pEnvelope.XMax = pEnvelopeSr.XMax;
                        pEnvelope.YMin = pEnvelopeSr.YMin;
                        pEnvelope.YMax = pEnvelopeSr.YMax;
                    }
                }

                // An existing output is deleted first so the feature class can be created again
                // under the same name.
                if (m_GPUtilities.Exists(outCrossSection))
                {
                    m_GPUtilities.Delete(outCrossSection);
                }

                IDataElement dataElement = outCrossSection as IDataElement;
                string outputName = dataElement.Name;
                string outputPath = dataElement.GetPath();

                // The catalog path is parsed into a name object so the code can tell whether the
                // output sits directly in a workspace or inside a feature dataset.
                IFeatureClassName outputFCName = new GPUtilitiesClass().CreateFeatureClassName(dataElement.CatalogPath) as IFeatureClassName;
                IFeatureWorkspace outwksp = ((outputFCName as IDatasetName).WorkspaceName as IName).Open() as IFeatureWorkspace;
                
                // The input's spatial reference is passed only when creating in a workspace; the
                // feature dataset branch passes none.
                ISpatialReference sRef = (inputFc as IGeoDataset).SpatialReference;
                dbUtilFunctions.dbUtil dbutils = new dbUtilFunctions.dbUtil();
                if (outputFCName.FeatureDatasetName == null)
                {
                    dbutils.CreateFeatureClassWS(outwksp, outputName, esriGeometryType.esriGeometryPolyline, false, false, sRef, -1);
                }
                else
                {
                    IFeatureDataset outFDS = (outputFCName.FeatureDatasetName as IName).Open() as IFeatureDataset;
                    dbutils.CreateFeatureClassDS(outFDS, outputName, esriGeometryType.esriGeometryPolyline, false, false, -1);
                }
                // The new class is reopened by name so fields can be added and rows inserted.
                IFeatureClass outCrossLines = outwksp.OpenFeatureClass(outputName);

                // Each output line records the source feature's OID, its 1-based sequence number
                // along that feature, and its distance from the start of the line.
                string inputFIDName = "InputFID";
                dbutils.AddField(outCrossLines, inputFIDName, true, esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                int outInputFID = outCrossLines.FindField(inputFIDName);

                string lineNumName = "XSLineID";
                dbutils.AddField(outCrossLines, lineNumName, true, esriFieldType.esriFieldTypeInteger, 8, 0, 0);
                int outLineNum = outCrossLines.FindField(lineNumName);

                string distFieldName = "DistAlong";
                dbutils.AddField(outCrossLines, distFieldName, true, esriFieldType.esriFieldTypeDouble, 12, 3, 0);
                int outDist = outCrossLines.FindField(distFieldName);

                // Stays -1 when the input has no Z, and is read only inside zenabled branches.
                int outZ = -1;
                if (zenabled)
                {
                    string zFieldName = "Z";
                    dbutils.AddField(outCrossLines, zFieldName, true, esriFieldType.esriFieldTypeDouble, 12, 3, 0);
                    outZ = outCrossLines.FindField(zFieldName);
                }

                // Open an insert cursor and create a feature buffer
                IFeatureCursor inCrossLinesCur = outCrossLines.Insert(true);
                // One buffer serves every insert; its shape and field values are overwritten for
                // each cross line.
                IFeatureBuffer bufferIn = outCrossLines.CreateFeatureBuffer();

                // Set LoadOnlyMode on if the output supports it.
                IFeatureClassLoad pFCLoad = null;
                if (outCrossLines is IFeatureClassLoad)
                {
                    pFCLoad = outCrossLines as IFeatureClassLoad;
                    pFCLoad.LoadOnlyMode = true;
                }

                // Setup the progressor
                progressor = TrackCancel.Progressor;
                ((IStepProgressor)progressor).StepValue = 1;
                ((IStepProgressor)progressor).MaxRange = inputFc.FeatureCount(queryFilter);
                progressor.Show();

                // Find all the crossSection end points for each feature.
                IFeatureCursor pFeatureCursor = inputFc.Search(queryFilter, false);
                IFeature pFeature = pFeatureCursor.NextFeature();

                // These geometry objects are created once and reused for all samples. pLine
                // receives each normal, pPolyline1 is filled with two points and emptied after
                // each insert, and the Z-aware pPt3 receives the point on the curve.
                ILine pLine = new LineClass();
                IVector3D pVec = new Vector3DClass();
                IPointCollection pPolyline1 = new PolylineClass();
                IGeometry pGeom = pPolyline1 as IGeometry;
                IPoint pPt3 = new PointClass();
                ((IZAware)pPt3).ZAware = true;
                double pPtZ = 0;
                while (pFeature != null)
                {
                    IPolycurve inLine = pFeature.Shape as IPolycurve;
                    int fOID = pFeature.OID;

                    int count = 1;
                    double totLength = inLine.Length;
                    double sampledlength = 0.0;
                    // Samples start at distance 0 and repeat every sampleInterval while still
                    // within the line, so the end is included when the length is an exact
                    // multiple. With length 100 and interval 30, lines fall at 0, 30, 60 and 90
                    // with XSLineID 1 to 4. The interval must be positive for the loop to advance,
                    // and UpdateMessages reports zero or negative values as errors.
                    while (sampledlength <= totLength)
                    {
                        // Produces a segment of length sampleLength that starts on the curve at
                        // this distance and runs perpendicular to it. The false makes the distance
                        // absolute rather than a ratio of the length.
                        inLine.QueryNormal(esriSegmentExtension.esriNoExtension, sampledlength, false, sampleLength, pLine);
                        if (zenabled)
                        {
                            // The input curve's Z at the same distance is kept as an attribute;
                            // the output geometry itself stays flat.
                            inLine.QueryPoint(esriSegmentExtension.esriNoExtension, sampledlength, false, pPt3);
                            pPtZ = pPt3.Z;
                        }
                        // Zeroing Z on both ends keeps the shift vector below purely horizontal.
                        IPoint fromPoint1 = pLine.FromPoint;
                        fromPoint1.Z = 0;
                        IPoint toPoint1 = pLine.ToPoint;
                        toPoint1.Z = 0;
                        // The difference vector runs from the to point back toward the from point.
                        // Scaled to half the length and added to both ends, it slides the segment
                        // so its midpoint, not its start, sits on the input line. For a length of
                        // 50, both ends move 25 units back along the normal.
                        pVec.ConstructDifference(fromPoint1, toPoint1);
                        pVec.Magnitude = sampleLength * 0.5;
                        fromPoint1.X = fromPoint1.X + pVec.XComponent;
                        fromPoint1.Y = fromPoint1.Y + pVec.YComponent;
                        toPoint1.X = toPoint1.X + pVec.XComponent;
                        toPoint1.Y = toPoint1.Y + pVec.YComponent;
                        object after = System.Type.Missing;
                        object before = System.Type.Missing;
                        // Passing Type.Missing as both before and after appends at the end, giving
                        // a two-point line from fromPoint1 to toPoint1.
                        pPolyline1.AddPoint(fromPoint1, ref after, ref before);
                        pPolyline1.AddPoint(toPoint1, ref before, ref after);
                        bufferIn.Shape = pPolyline1 as IGeometry; // Need to use the Shape-setter
                        bufferIn.set_Value(outInputFID, fOID);
                        bufferIn.set_Value(outLineNum, count);
                        bufferIn.set_Value(outDist, sampledlength);
                        if (zenabled)
                        {
                            bufferIn.set_Value(outZ, pPtZ);
                        }
                        inCrossLinesCur.InsertFeature(bufferIn); // insert the new feature
                        // Emptying the shared polyline after the insert stops the next sample from
                        // appending to the previous two points.
                        pGeom.SetEmpty();
                        count++;
                        // On cancel the current feature stops, and the outer loop ends below.
                        if (!TrackCancel.Continue()) break;
                        // The distance grows by the interval on each pass, so the nth line of a
                        // feature sits at (n - 1) times the interval.
                        sampledlength = sampledlength + sampleInterval;
                    }
                    // One step per input feature, matching MaxRange, which was set to the filtered
                    // feature count.
                    progressor.Step();
                    if (!TrackCancel.Continue()) break;
                    pFeature = pFeatureCursor.NextFeature();
                }

                // Load-only mode is switched off once all rows are inserted, returning the output
                // to normal use.
                if (pFCLoad != null)
                {
                    pFCLoad.LoadOnlyMode = false;
                }
                // The cursors, buffer, classes and workspace are released in this block only when
                // the loop finishes.
                Marshal.ReleaseComObject(pFeatureCursor); // release the cursor
                Marshal.ReleaseComObject(inputFc);
                Marshal.ReleaseComObject(bufferIn);
                Marshal.ReleaseComObject(inCrossLinesCur); 
                Marshal.ReleaseComObject(outCrossLines);
                Marshal.ReleaseComObject(outwksp);
            }
            catch (Exception ex)
            {
                // The exception text is added as a geoprocessing error message, and a new
                // exception then tells the caller the run failed.
                if (!exceptionThrown)
                {
                    Messages.AddError(100, ex.Message);
                }
                throw new Exception();
            }
            finally
            {
                // Runs on success and on failure, releasing only those objects that were actually
                // assigned.
                if (spatialRefIn != null) { Marshal.ReleaseComObject(spatialRefIn); }
                if (queryFilter != null) { Marshal.ReleaseComObject(queryFilter); }
                if (progressor != null){Marshal.ReleaseComObject(progressor);}
                if (envExtent != null) { Marshal.ReleaseComObject(envExtent); }
                if (gpextent != null) { Marshal.ReleaseComObject(gpextent); }
                if (envelope != null) { Marshal.ReleaseComObject(envelope); }
                if (pEnvelope != null) { Marshal.ReleaseComObject(pEnvelope); }
            }
        }

        /// <summary>
        /// Builds a new function factory on each call and asks it for the name object matching
        /// m_ToolName.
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
        /// Tries product levels from Advanced down to ArcServer and stops at the first one where
        /// the 3D Analyst extension reports available. It initializes that product and checks out
        /// the extension, and it returns false when no level qualifies.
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
                // The metadata XML is expected beside the running assembly, wherever that is
                // installed.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// Builds a new array on each call, in the order the other members index it: input lines,
        /// sample interval, cross-section length, output.
        /// </summary>
        public ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get
            {
                IArray parameters = new ArrayClass();

                IGPParameterEdit3 inputParam = new GPParameterClass();
                inputParam.DataType = new GPFeatureLayerTypeClass();
                inputParam.Value = new GPFeatureLayerClass();
                inputParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputParam.DisplayName = "Input Line Features";
                inputParam.Name = "input_lines";
                inputParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // Restricts the input to simple features with polyline geometry.
                IGPFeatureClassDomain featureClassDomain = new GPFeatureClassDomainClass();
                featureClassDomain.AddFeatureType(esriFeatureType.esriFTSimple);
                featureClassDomain.AddType(esriGeometryType.esriGeometryPolyline);
                inputParam.Domain = featureClassDomain as IGPDomain;
                parameters.Add(inputParam);

                inputParam = new GPParameterClass();
                inputParam.DataType = new GPDoubleTypeClass();
                inputParam.Value = new GPDoubleClass();
                inputParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputParam.DisplayName = "Sample Interval";
                inputParam.Name = "sample_interval";
                inputParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inputParam);

                inputParam = new GPParameterClass();
                inputParam.DataType = new GPDoubleTypeClass();
                inputParam.Value = new GPDoubleClass();
                inputParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputParam.DisplayName = "Cross Section Length";
                inputParam.Name = "cross_section_length";
                inputParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inputParam);

                IGPParameterEdit3 outputParam = new GPParameterClass();
                // No value is set here; UpdateParameters proposes a default path when the user
                // leaves it empty.
                outputParam.DataType = new DEFeatureClassTypeClass();
                outputParam.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputParam.DisplayName = "Output Line Feature Class";
                outputParam.Name = "output_lines";
                outputParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(outputParam);

                return parameters;
            }
        }

        /// <summary>
        /// Checks parameters 1 and 2 only once the user has changed them. It attaches error 152 to
        /// the offending parameter index so the message shows next to that field, and zero fails as
        /// well as negatives.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            IGPParameter sampleIntervalParam = paramvalues.get_Element(1) as IGPParameter;

            if (sampleIntervalParam.Altered)
            {
                IGPValue sampleInterval = m_GPUtilities.UnpackGPValue(sampleIntervalParam);
                double checkValue = ((IGPDouble)sampleInterval).Value;
                if (checkValue <= 0)
                {
                    ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError,
                        152, "Sample interval must be greater than 0", 1, Messages);
                }
            }

            IGPParameter xsLengthParam = paramvalues.get_Element(2) as IGPParameter;

            if (xsLengthParam.Altered)
            {
                IGPValue xsLength = m_GPUtilities.UnpackGPValue(xsLengthParam);
                double checkValue = ((IGPDouble)xsLength).Value;
                if (checkValue <= 0)
                {
                    ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError,
                        152, "Cross section length must be greater than 0", 2, Messages);
                }
            }
        }

        /// <summary>
        /// Proposes a default output only while the output is untouched and still empty, so a path
        /// the user typed is never replaced.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter inParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inLines = m_GPUtilities.UnpackGPValue(inParam);

            IGPParameter outParam = paramvalues.get_Element(3) as IGPParameter;
            IGPValue outCrossSection = m_GPUtilities.UnpackGPValue(outParam);

            if (!(outParam.Altered) && outCrossSection.IsEmpty())
            {
                string outputFormat = "";
                // A shapefile input (a .shp extension, compared case-insensitively) makes the
                // default output a shapefile too; otherwise the format string stays empty.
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
        /// The order matters: UpdateParameters runs first when updateValues is true, then framework
        /// validation, and last this tool's own range checks.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
            {
                m_Parameters = this.ParameterInfo;
            }

            if (updateValues)
            {
                this.UpdateParameters(paramvalues, envMgr);
            }

            // Framework checks against the cached definitions run before UpdateMessages adds this
            // tool's errors to the same message set.
            IGPMessages gpMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            this.UpdateMessages(paramvalues, envMgr, gpMessages);

            return gpMessages;
        }

        #endregion
    }
}
