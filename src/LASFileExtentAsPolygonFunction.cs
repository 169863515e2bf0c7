/*
 * Implements a geoprocessing tool that writes one polygon per LAS file in a LAS dataset, or one
 * per LAS class code in each file, into a new polygon feature class. ParameterInfo defines three
 * parameters in a fixed order: input, output and the summarize flag. Execute, UpdateMessages and
 * UpdateParameters read them back by index 0, 1 and 2, so the order must not change. Validate
 * caches the parameter definitions, fills in a default output, runs the framework's internal
 * validation and then appends the tool's own LAS file checks. Execute reads the extent
 * environment, recreates the output, inserts rectangles built from each file or class extent,
 * reports progress per file and releases COM objects as it goes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace DDDAnalystSampleTools
{    
    /// <summary>
    /// Geoprocessing function exposed through IGPFunction2. Instances keep one GP utilities object,
    /// which all methods use to unpack, decode, open and validate parameter values.
    /// </summary>
    public class LASFileExtentAsPolygonFunction : IGPFunction2
    {        
        /// <summary>
        /// Parameter definitions cached by Validate on its first call, so ParameterInfo is not
        /// rebuilt on each validation pass.
        /// </summary>
        private IArray m_Parameters;
        private IGPUtilities m_GPUtilities;

        /// <summary>
        /// Tool name returned by Name, looked up by FullName through the function factory, and
        /// passed to GenerateDefaultOutputValue when a default output is built.
        /// </summary>
        private string m_ToolName = "LASFileExtentAsPolygon";                      
        /// <summary>
        /// File name only; MetadataFile joins it to the folder of the executing assembly.
        /// </summary>
        private string m_metadatafile = "LASFileExtentAsPolygon.xml";

        public LASFileExtentAsPolygonFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }
        
        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "LAS File Extent As Polygon"; }
        }

        /// <summary>
        /// Runs the tool. Parameters are read by position: 0 is the LAS dataset or layer, 1 is the
        /// output feature class, 2 is the optional summarize flag. Any failure adds an error to
        /// Messages and rethrows, and the finally block releases the method-level COM objects in
        /// every case.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {            
            IGPParameter inputParameter = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inputgpValue = m_GPUtilities.UnpackGPValue(inputParameter);
            IGPParameter outputParameter = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outputgpValue = m_GPUtilities.UnpackGPValue(outputParameter);
            IGPParameter classCodeParameter = paramvalues.get_Element(2) as IGPParameter;
            IGPValue classCodegpValue = m_GPUtilities.UnpackGPValue(classCodeParameter);

            // These are declared outside the try so the finally block can release whichever of
            // them were assigned before a failure; each is null-checked there.
            bool byClassCode = false;
            ILasDataset inLasDataset = null;
            ILasFilter lasFilter = null;
            ISpatialReference sr = null;
            IGPEnvironment areaOfInterest_env = null;
            IGPExtent areaOfInterest_GpExtent = null;
            IEnvelope areaOfInterest_clip = null;
            IEnvelope areaOfInterest_ev = null;
            esriGPExtentEnum gpExtentEnum;
            IProgressor pProgressor = null;
            bool entered = false;

            try
            {
                // A catalog dataset is opened directly. Anything else is decoded as a layer, and
                // both the layer's dataset and a clone of its filter are taken before the layer is
                // released.
                if (inputgpValue is DELasDataset)
                {
                    inLasDataset = m_GPUtilities.OpenDataset(inputgpValue) as ILasDataset;
                }
                else
                {
                    ILasDatasetLayer lasDsLayer = m_GPUtilities.DecodeLayer(inputgpValue) as ILasDatasetLayer;
                    inLasDataset = lasDsLayer.Dataset;                    
                    lasFilter = lasDsLayer.Filter.Clone();
                    Marshal.ReleaseComObject(lasDsLayer);
                }
             
                // An empty flag value leaves byClassCode false, giving the per-file layout with
                // spacing and density fields.
                if (!classCodegpValue.IsEmpty())
                {
                    byClassCode = ((IGPBoolean)classCodegpValue).Value;
                }
                
                //get the environment setting for extents and send extents to the lasfilter
                areaOfInterest_env = envMgr.FindEnvironment("extent");
                // The extent environment can hold an IGPExtent or a GPEnvelope, and each is
                // handled differently. Any other value leaves areaOfInterest_ev null, and no area
                // of interest is applied.
                object areaOfInterest = areaOfInterest_env.Value;
                if (areaOfInterest is IGPExtent)
                {
                    areaOfInterest_GpExtent = (IGPExtent)areaOfInterest;
                    areaOfInterest_clip = areaOfInterest_GpExtent.GetExtent(out gpExtentEnum);
                    // The IGPExtent is used only when it is an explicit envelope and its text form
                    // is not empty. In that case its corners are copied into a new envelope, so
                    // the filter does not share the envelope returned by GetExtent, which the
                    // finally block releases.
                    if (gpExtentEnum == esriGPExtentEnum.esriGPExtentEnvelope && ((IGPValue)areaOfInterest_GpExtent).GetAsText().Equals("") != true)
                    {
                        areaOfInterest_ev = new EnvelopeClass();
                        areaOfInterest_ev.XMin = areaOfInterest_clip.XMin;
                        areaOfInterest_ev.XMax = areaOfInterest_clip.XMax;
                        areaOfInterest_ev.YMin = areaOfInterest_clip.YMin;
                        areaOfInterest_ev.YMax = areaOfInterest_clip.YMax;                    
                    }
                }
                else if (areaOfInterest is GPEnvelope)
                {
                    IEnvelope clip_ev;
                    esriGPExtentEnum clip_esrigpextentenum;
                    // GPEnvelope values are resolved through IGPUtilities2.GetExtent, and a null
                    // result leaves the area of interest unset.
                    clip_ev = ((IGPUtilities2)m_GPUtilities).GetExtent(areaOfInterest, out clip_esrigpextentenum);
                    if (clip_ev != null)
                    {
                        areaOfInterest_ev = new EnvelopeClass();
                        areaOfInterest_ev.XMin = clip_ev.XMin;
                        areaOfInterest_ev.XMax = clip_ev.XMax;
                        areaOfInterest_ev.YMin = clip_ev.YMin;
                        areaOfInterest_ev.YMax = clip_ev.YMax;
                    }
                }
        
                // A dataset input arrives without a filter, so one is created here before the area
                // of interest is assigned. A layer input reuses its cloned filter.
                if (areaOfInterest_ev != null)
                {
                    if (lasFilter == null)
                    {
                        lasFilter = new LasFilterClass();
                    }
                    lasFilter.AreaOfInterest = areaOfInterest_ev;
                }

                //check if the output feature class exists
                if (m_GPUtilities.Exists(outputgpValue))
                {
                    // An existing output is deleted first, so each run writes into a newly created
                    // feature class.
                    m_GPUtilities.Delete(outputgpValue);
                }

                //open the output workspace
                IDataElement outputdataElement = outputgpValue as IDataElement;
                // The output name and its workspace come from the output's catalog path. The
                // workspace is opened so the class can be created and then opened by that name.
                string fcname = outputdataElement.Name;
                outputdataElement.GetPath();
                IFeatureClassName outputName = (IFeatureClassName)((IGPUtilities)new GPUtilitiesClass()).CreateFeatureClassName(outputdataElement.CatalogPath);
                IFeatureWorkspace fWs = (IFeatureWorkspace)((IName)((IDatasetName)outputName).WorkspaceName).Open();
                
                //create the output feature class
                ISpatialReference inputSr = inLasDataset.SpatialReference;
                // Without a feature dataset in the output path, the class is created in the
                // workspace with the LAS dataset's spatial reference. Otherwise it is created
                // inside the opened feature dataset.
                dbUtilFunctions.dbUtil dbutil = new dbUtilFunctions.dbUtil();

                if (outputName.FeatureDatasetName == null)
                {
                    dbutil.CreateFeatureClassWS(fWs, fcname, esriGeometryType.esriGeometryPolygon, false, false, inputSr, -1d);
                }
                else
                {
                    IFeatureDataset fds = (IFeatureDataset)((IName)outputName.FeatureDatasetName).Open();
                    dbutil.CreateFeatureClassDS(fds, fcname, esriGeometryType.esriGeometryPolygon, false, false, -1d);
                }

                IFeatureClass pfc = fWs.OpenFeatureClass(fcname);

                // The created class's spatial reference is used as the target for every extent
                // projected below, so the polygons match the class's coordinate system.
                sr = ((IGeoDataset)pfc).SpatialReference;
                
                //set fieldnames
                IStringArray fnames = new StrArrayClass();
                // The order of names here fixes the field index positions used when values are
                // written: 0 Name, 1 Z_Min, 2 Z_Max, 3 Pt_Count, then 4 Pt_Spacing and 5
                // Pt_Density per file, or 4 Class per class code. Reordering this list would put
                // values into the wrong fields.
                fnames.Add("Name");
                fnames.Add("Z_Min");
                fnames.Add("Z_Max");
                fnames.Add("Pt_Count");
                if (!byClassCode)
                {
                    fnames.Add("Pt_Spacing");
                    fnames.Add("Pt_Density");                    
                }
                else
                {
                    fnames.Add("Class");
                }
                
                //add the fields
                dbutil.AddField(pfc, "Name", true, esriFieldType.esriFieldTypeString, 28, 0, 0);
                // Name is a 28-character string, matching the truncation of file names in the
                // loop. The numeric fields are doubles, and Class is a small integer.
                dbutil.AddField(pfc, "Z_Min", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                dbutil.AddField(pfc, "Z_Max", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                dbutil.AddField(pfc, "Pt_Count", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                if (!byClassCode)
                {
                    dbutil.AddField(pfc, "Pt_Spacing", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                    dbutil.AddField(pfc, "Pt_Density", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);                    
                }
                if (byClassCode)
                {                    
                    dbutil.AddField(pfc, "Class", true, esriFieldType.esriFieldTypeSmallInteger, 4, 0, 0);                    
                }

                //loop through the fieldnames array all to get their index
                ILongArray fieldindexarray = new LongArrayClass();                
                // FindField resolves each name to its index in the created class, so writes do not
                // depend on where the fields were physically added.
                for (int i = 0; i < fnames.Count; i++)
                {
                    fieldindexarray.Add(pfc.FindField(fnames.get_Element(i)));
                }

                // A buffered insert cursor and a single reusable feature buffer are used for all
                // rows. Load-only mode is turned on only when the class supports
                // IFeatureClassLoad, and it is switched back off after the loop.
                IFeatureCursor pCursor = pfc.Insert(true);
                IFeatureBuffer pBuffer = pfc.CreateFeatureBuffer();
                IFeatureClassLoad featureClassLoad = null;

                if (pfc is IFeatureClassLoad)
                {
                    featureClassLoad = (IFeatureClassLoad)pfc;
                    featureClassLoad.LoadOnlyMode = true;
                }

                // The progressor advances one step per LAS file, so its range is the dataset's
                // file count.
                pProgressor = TrackCancel.Progressor;
                ((IStepProgressor)pProgressor).StepValue = 1;
                ((IStepProgressor)pProgressor).MaxRange = inLasDataset.FileCount;
                pProgressor.Show();

                // One polygon, ring and point are reused for every feature. Both geometries are
                // emptied after each insert, so the next rectangle starts from no points.
                IGeometryCollection pPolygon = new PolygonClass();
                IGeometry pPolgyonGeometry = pPolygon as IGeometry;
                IPointCollection pRing = new RingClass(); //don't use as IGeometry here
                IGeometry pRingasGeomery = (IGeometry)pRing;
                IPoint pPoint = new PointClass();            
                object missing = Type.Missing;
                ILongArray pClassCodes = new LongArrayClass();

                for (int i = 0; i < inLasDataset.FileCount; i++)
                {
                    ILasFile inLasFile = inLasDataset.get_File(i);
                    // File names longer than 28 characters are cut to fit the Name field. For
                    // example, a 30-character name has its last 2 characters removed, keeping the
                    // first 28.
                    string lasfilename = Path.GetFileName(inLasFile.Name);
                    if (lasfilename.Length > 28)
                    {
                        lasfilename = lasfilename.Remove(28, lasfilename.Length - 28);
                    }

                    if (!byClassCode)
                    {
                        // Density is derived from the estimated spacing as 1 / spacing squared. A
                        // spacing of 0.5 gives 1 / 0.25 = 4, and a spacing of 2 gives 0.25.
                        double npointrecords = inLasFile.NumberOfPointRecords;
                        double point_spacing = inLasFile.EstimatePointSpacing(inLasFile.HasStatistics);
                        double point_density = 1 / Math.Pow(point_spacing, 2);

                        IEnvelope pEnv = inLasFile.Extent;
                        // The file extent is projected into the output's spatial reference before
                        // its corners are read, so ZMin and ZMax are also taken from the projected
                        // envelope.
                        pEnv.Project(sr);
                        double xmin, ymin, xmax, ymax;
                        pEnv.QueryCoords(out xmin, out ymin, out xmax, out ymax);
                        // The single point is moved around the corners to make a closed five-point
                        // ring: (xmin,ymin), (xmin,ymax), (xmax,ymax), (xmax,ymin), then back to
                        // (xmin,ymin). An extent of X 0..10 and Y 0..5 yields (0,0), (0,5),
                        // (10,5), (10,0), (0,0).
                        pPoint.X = xmin; pPoint.Y = ymin;
                        pRing.AddPoint(pPoint, ref missing, ref missing);
                        pPoint.Y = ymax;
                        pRing.AddPoint(pPoint, ref missing, ref missing);
                        pPoint.X = xmax;
                        pRing.AddPoint(pPoint, ref missing, ref missing);
                        pPoint.Y = ymin;
                        pRing.AddPoint(pPoint, ref missing, ref missing);
                        pPoint.X = xmin;
                        pRing.AddPoint(pPoint, ref missing, ref missing);
                        pPolygon.AddGeometry(pRingasGeomery, ref missing, ref missing);

                        pBuffer.Shape = pPolgyonGeometry;
                        // Values go in by the indices resolved earlier. Positions 4 and 5 hold
                        // spacing and density in this branch.
                        pBuffer.set_Value(fieldindexarray.get_Element(0), lasfilename);
                        pBuffer.set_Value(fieldindexarray.get_Element(1), pEnv.ZMin);
                        pBuffer.set_Value(fieldindexarray.get_Element(2), pEnv.ZMax);
                        pBuffer.set_Value(fieldindexarray.get_Element(3), npointrecords);
                        pBuffer.set_Value(fieldindexarray.get_Element(4), point_spacing);
                        pBuffer.set_Value(fieldindexarray.get_Element(5), point_density);                                                                        
                        pCursor.InsertFeature(pBuffer);
                        // The polygon and ring are emptied only after InsertFeature has taken the
                        // buffer's values. Without this, later rings would be appended to the same
                        // polygon.
                        pPolgyonGeometry.SetEmpty();
                        pRingasGeomery.SetEmpty();
                    }
                    else
                    {
                        // In summarize mode, each file's statistics give its unique class codes,
                        // and one feature is written per code using that class's own extent and
                        // point count. UpdateMessages reports an error for missing or outdated
                        // statistics when this mode is selected.
                        ILasStatistics pLasFileStats = inLasFile.GetStatistics();
                        pClassCodes = pLasFileStats.GetUniqueClassCodes() as ILongArray;
                        for (int j = 0; j < pClassCodes.Count; j++)
                        {
                            ILasClassCodeStatistics pClassCodeStats = (ILasClassCodeStatistics)pLasFileStats.GetClassCodeStatistics(pClassCodes.get_Element(j));
                            double npointrecords = pClassCodeStats.PointCount;
                            
                            IEnvelope pEnv = pClassCodeStats.Extent;
                            pEnv.Project(sr);
                            double xmin, ymin, xmax, ymax;
                            pEnv.QueryCoords(out xmin, out ymin, out xmax, out ymax);
                            pPoint.X = xmin; pPoint.Y = ymin;
                            pRing.AddPoint(pPoint, ref missing, ref missing);
                            pPoint.Y = ymax;
                            pRing.AddPoint(pPoint, ref missing, ref missing);
                            pPoint.X = xmax;
                            pRing.AddPoint(pPoint, ref missing, ref missing);
                            pPoint.Y = ymin;
                            pRing.AddPoint(pPoint, ref missing, ref missing);
                            pPoint.X = xmin;
                            pRing.AddPoint(pPoint, ref missing, ref missing);
                            pPolygon.AddGeometry(pRingasGeomery, ref missing, ref missing);

                            pBuffer.Shape = pPolgyonGeometry;
                            pBuffer.set_Value(fieldindexarray.get_Element(0), lasfilename);
                            pBuffer.set_Value(fieldindexarray.get_Element(1), pEnv.ZMin);
                            pBuffer.set_Value(fieldindexarray.get_Element(2), pEnv.ZMax);
                            pBuffer.set_Value(fieldindexarray.get_Element(3), npointrecords);
                            // In this branch, index position 4 is the Class field, so the class
                            // code goes there.
                            pBuffer.set_Value(fieldindexarray.get_Element(4), pClassCodeStats.ClassCode);
                            pCursor.InsertFeature(pBuffer);
                            pPolgyonGeometry.SetEmpty();
                            pRingasGeomery.SetEmpty();
                        }
                        // Statistics are released per file, after all of that file's class codes
                        // have been written.
                        Marshal.ReleaseComObject(pLasFileStats);
                    }
                    Marshal.ReleaseComObject(inLasFile);
                    // Progress advances once per file, whichever branch ran. Cancellation is
                    // checked after each file, so a cancel request stops the loop after the
                    // current file.
                    pProgressor.Step();
                    if (TrackCancel.Continue() != true)
                    {
                        break;
                    }                    
                }

                // Load-only mode is switched off once the loop ends, whether it finished or was
                // cancelled.
                if (featureClassLoad != null)
                {
                    featureClassLoad.LoadOnlyMode = false;
                }

                // Cursor, buffer, class, workspace and the reused geometries are released here on
                // the success path only. Objects held in method-level variables are released in
                // finally.
                Marshal.ReleaseComObject(pBuffer);
                Marshal.ReleaseComObject(pCursor);
                Marshal.ReleaseComObject(pfc);
                Marshal.ReleaseComObject(fWs);
                Marshal.ReleaseComObject(pClassCodes);
                Marshal.ReleaseComObject(pPoint);
                Marshal.ReleaseComObject(pPolygon);
                Marshal.ReleaseComObject(pRingasGeomery);

                return;
            }
            catch (Exception e)
            {
                // entered is set to false above and is not changed before this point.
                if (!entered)
                {                    
                    // The exception text is added as error code 100 before a new exception is
                    // thrown, so the framework receives the message while Execute still fails.
                    Messages.AddError(100, e.Message);
                }

                throw new Exception();                
            }
            finally
            {
                // Each release is null-checked because a failure can happen before the
                // corresponding variable is assigned.
                if (sr != null)
                {
                    Marshal.ReleaseComObject(sr);
                }
                if (lasFilter != null)
                {
                    Marshal.ReleaseComObject(lasFilter);
                }
                if (pProgressor != null)
                {
                    Marshal.ReleaseComObject(pProgressor);
                }                
                if (areaOfInterest_env != null)
                {
                    Marshal.ReleaseComObject(areaOfInterest_env);
                }      
                if (areaOfInterest_GpExtent != null)
                {
                    Marshal.ReleaseComObject(areaOfInterest_GpExtent);
                }
                if (areaOfInterest_clip != null)
                {
                    Marshal.ReleaseComObject(areaOfInterest_clip);
                }
                if (areaOfInterest_ev != null)
                {
                    Marshal.ReleaseComObject(areaOfInterest_ev);
                }
                if (inLasDataset != null)
                {
                    Marshal.ReleaseComObject(inLasDataset);
                }
            }
        }

        public IName FullName
        {
            // Resolves the tool's name object through this project's function factory, using the
            // tool name.
            get
            {
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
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
        /// Checks product levels in order: Advanced, Standard, Basic, Engine, EngineGeoDB and
        /// ArcServer. For the first level where the 3D Analyst extension is available, it
        /// initializes that product and checks the extension out. Later levels are not tried, and
        /// the result is false when none report availability.
        /// </summary>
        public bool IsLicensed()
        {
            bool return_isLicensed = false;
            esriLicenseStatus LicenseStatus = esriLicenseStatus.esriLicenseAvailable;            
            IAoInitialize aoLicense = new AoInitializeClass();

            if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            else if (aoLicense.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == LicenseStatus)
            {
                aoLicense.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoLicense.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                return_isLicensed = true;
            }
            return return_isLicensed;
        }

        public string MetadataFile
        {
            get
            {
                // The metadata XML is expected next to the executing assembly.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        //pull in the input (las dataset) and output parameters (polygon featureclass)
        //pull in the by_class_code boolean flag for whether to summarize by lidar class code
        public IArray ParameterInfo
        {
            // Builds three parameter definitions in the order Execute and the update methods index
            // them by. A new array is returned on each call.
            get
            {
                //input as las dataset
                IArray parameters = new ESRI.ArcGIS.esriSystem.ArrayClass();
                // The input type is a LAS dataset layer type. Execute and UpdateMessages also
                // accept a value that unpacks as a catalog LAS dataset.
                IGPParameterEdit3 inputLASDataset = new GPParameterClass() as IGPParameterEdit3;
                inputLASDataset.DataType = new GPLasDatasetLayerTypeClass();
                inputLASDataset.Value = (IGPValue)new GPLasDatasetLayerClass();
                inputLASDataset.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputLASDataset.DisplayName = "Input LAS Dataset";
                inputLASDataset.Name = "input_las_dataset";
                inputLASDataset.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inputLASDataset);

                //output as feature polygon feature class
                IGPParameterEdit3 outputPolygonFC = new GPParameterClass() as IGPParameterEdit3;
                // The output is a required feature class. Its value can be generated by
                // UpdateParameters when the user leaves it blank.
                outputPolygonFC.DataType = new DEFeatureClassTypeClass();
                outputPolygonFC.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputPolygonFC.DisplayName = "Output Polygon Feature Class";
                outputPolygonFC.Name = "output_polygon_feature_class";
                outputPolygonFC.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(outputPolygonFC);

                //input whether to summarize by class code
                IGPParameterEdit3 summarizeByClassCode = new GPParameterClass() as IGPParameterEdit3;
                // Optional boolean with a default of false, so the per-file layout is used unless
                // summarizing is requested.
                summarizeByClassCode.DataType = new GPBooleanTypeClass();
                summarizeByClassCode.Enabled = true;

                IGPBoolean defaultBollean = new GPBooleanClass() as IGPBoolean;
                defaultBollean.Value = false;
                summarizeByClassCode.Value = (IGPValue)defaultBollean;
                summarizeByClassCode.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                summarizeByClassCode.DisplayName = "Summarize By Class Code";
                summarizeByClassCode.Name = "summarize_by_class_code";
                summarizeByClassCode.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                //specify the coded value domain
                IGPBoolean byPass = new GPBooleanClass();
                byPass.Value = true;
                IGPBoolean noPass = new GPBooleanClass();
                noPass.Value = false;
                IGPCodedValueDomain boolean_codedValues = new GPCodedValueDomainClass();
                boolean_codedValues.AddCode((IGPValue)byPass, "SUMMARIZE_BY_CLASS_CODE");
                boolean_codedValues.AddCode((IGPValue)noPass, "NO_SUMMARIZE_BY_CLASS_CODE");
                summarizeByClassCode.Domain = (IGPDomain)boolean_codedValues;
                parameters.Add(summarizeByClassCode);

                return parameters;
            }
        }
        
        /// <summary>
        /// Adds the tool's own checks on the input LAS files to the messages from internal
        /// validation. It runs only when the input parameter has been altered, and any exception
        /// here is caught and ignored so validation never fails outright.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            try
            {
                IGPParameter inputParameter = paramvalues.get_Element(0) as IGPParameter;
                IGPParameter classCodeParameter = paramvalues.get_Element(2) as IGPParameter;
                IGPValue classCodegpValue1 = m_GPUtilities.UnpackGPValue(classCodeParameter);
                bool byClassCode = false;
                // The summarize flag is read first because statistics are checked only when it is
                // set.
                if (!classCodegpValue1.IsEmpty())
                {
                    byClassCode = ((IGPBoolean)classCodegpValue1).Value;
                }

                if (inputParameter.Altered)
                {
                    ILasDataset inLasDataset;
                    ILasFile inLasFile;
                    IGPValue inputgpValue = m_GPUtilities.UnpackGPValue(inputParameter);
                    if (inputgpValue is DELasDataset)
                    {
                        // A catalog dataset is initialized from its catalog path instead of being
                        // opened through the utilities as Execute does. A layer supplies its
                        // dataset directly.
                        string inLasDatasetPath = ((IDataElement)inputgpValue).CatalogPath;
                        inLasDataset = new LasDatasetClass();
                        inLasDataset.Init(inLasDatasetPath);
                    }
                    else
                    {
                        ILasDatasetLayer lasDsLayer = m_GPUtilities.DecodeLayer(inputgpValue) as ILasDatasetLayer;
                        inLasDataset = lasDsLayer.Dataset;
                        Marshal.ReleaseComObject(lasDsLayer);
                    }

                    bool isFileMissing;
                    for (int i = 0; i < inLasDataset.FileCount; i++)
                    {
                        inLasFile = inLasDataset.get_File(i);
                        isFileMissing = inLasFile.IsFileMissing;
                        bool needsUpdatedStats = false;
                        // Statistics are checked only for files that exist and only in summarize
                        // mode. A file counts as needing statistics when it has none or its
                        // statistics are out of date.
                        if ((!isFileMissing) & (byClassCode))
                        {
                            needsUpdatedStats = !inLasFile.HasStatistics || inLasFile.NeedsUpdateStatistics;
                        }
                        Marshal.ReleaseComObject(inLasFile);

                        // A missing file is reported before a statistics problem. In either case
                        // the loop stops at the first failing file, so only one error is added.
                        if (isFileMissing)
                        {
                            ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "Input LAS Dataset is invalid. At least one LAS file is missing.", 0, Messages);
                            break;
                        }
                        if (needsUpdatedStats)
                        {
                            ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "One or more files has missing or outdated statistics. Unable to use summarize option.", 0, Messages);
                            break;
                        }
                    }
                }
            }
            catch (Exception )
            {                
            }
        }

        /// <summary>
        /// Fills in a default output only when the user has neither edited the output nor given it
        /// a value.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter inputParameter = paramvalues.get_Element(0) as IGPParameter;
            IGPValue inputgpValue = m_GPUtilities.UnpackGPValue(inputParameter);
            IGPParameter outputParameter = paramvalues.get_Element(1) as IGPParameter;
            IGPValue outputgpValue = m_GPUtilities.UnpackGPValue(outputParameter);
            if ((!outputParameter.Altered) & (outputgpValue.IsEmpty()))
            {
                IDataElement scratchFolder = pEnvMgr.FindEnvironment("scratchWorkspace").Value as IDataElement;
               
                string fileExtension;
                // A scratch workspace with an empty path, or one that is a folder, gets a
                // shapefile extension. Any other workspace gets no extension.
                if (scratchFolder.GetPath() == "")
                {
                    fileExtension = "shp";
                }
                else if (scratchFolder.Type == "DEFolder")
                {
                    fileExtension = "shp";
                }
                else
                {
                    fileExtension = "";
                }

                IGPValue defaultOutput = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, Name, outputParameter, inputgpValue, fileExtension, 27);
                m_GPUtilities.PackGPValue(defaultOutput, outputParameter);
            }            
        }

        /// <summary>
        /// Returns the framework's internal validation messages after the tool's own checks are
        /// appended. UpdateParameters runs first when updateValues is true, so the default output
        /// exists before the parameters are validated.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
            {
                m_Parameters = ParameterInfo;
            }

            if (updateValues)
            {
                UpdateParameters(paramvalues, envMgr);
            }

            // The cached definitions from ParameterInfo are compared against the current values
            // here.
            IGPMessages internalvalidate = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, internalvalidate);

            return internalvalidate;
        }
    }
}
