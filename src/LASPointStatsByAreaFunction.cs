/*
 * Adds elevation statistics from a LAS point cloud to polygon features as a geoprocessing tool.
 * Execute opens the LAS dataset or layer and the polygon feature class or layer, and adds any
 * missing statistic fields: ZMin, ZMax, ZMean, PtCount, and StDev when the flag is set. It then
 * walks an update cursor over the polygons, reads the LAS points inside each polygon in blocks,
 * and writes the results back to the same feature. ParameterInfo fixes the order of four
 * parameters that the other methods read by index. Validate caches ParameterInfo once, runs
 * UpdateParameters when asked, then the framework's internal validation, then UpdateMessages on
 * the returned messages.
 */
namespace DDDAnalystSampleTools
{
    using ESRI.ArcGIS.Carto;
    using ESRI.ArcGIS.DataSourcesFile;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;
    using ESRI.ArcGIS.Geoprocessing;
    using ESRI.ArcGIS.GeoDatabaseExtensions;
    using ESRI.ArcGIS.esriSystem;
    using System;

    /// <summary>
    /// Implements IGPFunction2 so the geoprocessing framework can describe, validate, license-check
    /// and run the tool; the instance state is only the cached parameter definitions and one shared
    /// GPUtilities object.
    /// </summary>
    public class LASPointStatsByAreaFunction : IGPFunction2
    {
        /// <summary>
        /// Built from ParameterInfo on the first Validate call and reused afterwards for
        /// InternalValidate, so later validations do not rebuild the definitions.
        /// </summary>
        IArray m_Parameters;
        /// <summary>
        /// Created once in the constructor and shared by every method for unpacking values, opening
        /// datasets, decoding layers, finding fields and setting messages.
        /// </summary>
        IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name and passed to the function factory in FullName, so both report the same
        /// tool name.
        /// </summary>
        private string m_ToolName = "LASPointStatsByArea";
        /// <summary>
        /// Resolved against the folder of the executing assembly in MetadataFile.
        /// </summary>
        private string m_metadatafile = "LASPointStatsByArea.xml";

        public LASPointStatsByAreaFunction() 
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        /// <summary>
        /// Returns null, so no custom dialog class is supplied for this tool.
        /// </summary>
        public UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "LAS Point Statistics By Area"; }
        }

        /// <summary>
        /// Reads the LAS input from element 0, the polygons from element 1 and the standard
        /// deviation flag from element 2, in the order ParameterInfo defines. Results go into the
        /// input polygon features themselves through an update cursor, not into a new feature
        /// class. Any exception is reported as error 100 with its message and a new Exception is
        /// then thrown; the finally block releases the COM objects whether the run succeeded or
        /// not.
        /// </summary>
        public void Execute(IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages message)
        {
            IGPParameter pLasParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue pLasValue = m_GPUtilities.UnpackGPValue(pLasParam);

            IGPParameter pPolygonParam = (IGPParameter)paramvalues.get_Element(1);
            IGPValue pPolyValue = m_GPUtilities.UnpackGPValue(pPolygonParam);

            IGPParameter pPointFlagParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue pPointFlagValue = m_GPUtilities.UnpackGPValue(pPointFlagParam);

            // Stays false when the optional flag parameter is empty, so StDev is neither created
            // nor written.
            bool bStandardDeviation = false;

            //ESRI objects
            ILasDataset pLasDataset = null;
            IFeatureClass pInputFeatureClass = null;
            ILasFilter pLasFilter = null;
            IQueryFilter pPolyQueryFilter = null;
            ISpatialReference pInputSpatialReference = null;
            IGPEnvironment pClipEnvironment = null;
            IGPExtent pGPInputExtent = null;
            IEnvelope pInputExtent = null;
            // Stays null when the extent environment gives no usable envelope; the feature loop
            // treats null as no spatial limit.
            Envelope pClipEnvelope = null;
            esriGPExtentEnum extentType;
            IGPValue pEnvValue = null;
            IProgressor pProgressor = null;
            IFeatureCursor pUpdateFeatureCursor = null;
            IFeature pOutFeature = null;

            //Pre-allocate memory so we don't have to reallocate in the loop each time
            WKSPointZ[] points = new WKSPointZ[5000]; //<- this will need to be increased for LAS data with higher point densities
            // Must not exceed the length of points, because each Next call writes up to this many
            // points into that array starting at points[0]. With both at 5000, a polygon holding
            // 12,000 points is read in calls returning 5000, 5000 and 2000, and a fourth call
            // returning 0 ends the loop.
            int nPointBlockSize = 5000; //<- set this at the same rate for the preallocated memory above
            // Filled in the try block with nPointBlockSize LasPointInfo objects and released in
            // the finally block.
            IArray pLasPointInfoArray = new ESRI.ArcGIS.esriSystem.ArrayClass();
            int featureCount = 0;
            bool catchExceptions = false;

            try
            {
                //Get input Las dataset or LasDatasetLayer
                if (pLasValue is DELasDataset)
                {
                    // A dataset value has no layer filter, so a fresh LasFilter is created; its
                    // AreaOfInterest is set per polygon in the feature loop.
                    pLasDataset = (ILasDataset)m_GPUtilities.OpenDataset(pLasValue);
                    pLasFilter = new LasFilterClass();
                }
                else
                {
                    ILasDatasetLayer pLasLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(pLasValue);
                    // The layer is released right after its dataset and filter are taken, since
                    // nothing else from it is needed.
                    pLasDataset = pLasLayer.Dataset;
                    // Cloning keeps any point filtering configured on the layer while letting
                    // AreaOfInterest be changed per polygon without altering the layer's own
                    // filter.
                    pLasFilter = pLasLayer.Filter.Clone();
                    //Release our COM object
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasLayer);
                }

                //Get input feature class or feature layer with selection
                if (pPolyValue is DEFeatureClass)
                {
                    // A feature class input leaves pPolyQueryFilter null, so FeatureCount and
                    // Update below cover every feature; a decoded layer supplies its filter so
                    // only its selected or defined features are counted and updated.
                    pInputFeatureClass = (IFeatureClass)m_GPUtilities.OpenDataset(pPolyValue);
                }
                else
                {
                    //Decode feature layer
                    m_GPUtilities.DecodeFeatureLayer(pPolyValue, out pInputFeatureClass, out pPolyQueryFilter);
                }

                //Get our point flag ("include standard deviation")
                if (!pPointFlagValue.IsEmpty())
                {
                    // Read only when present; an empty optional parameter leaves the flag false.
                    bStandardDeviation = ((IGPBoolean)pPointFlagValue).Value;
                }

                //Get the feature count that we will use this count in our progressor
                featureCount = pInputFeatureClass.FeatureCount(pPolyQueryFilter);
                
                //Create and check to see if our output fields already exist
                dbUtilFunctions.dbUtil pGPBuild = new dbUtilFunctions.dbUtil();
                // Each statistic field is added only when FindField reports -1, so fields from an
                // earlier run are reused and their values overwritten. The index is looked up
                // after the add because the position is known only once the field exists. PtCount
                // is created as a double like the other fields.
                if (pInputFeatureClass.FindField("ZMin") == -1)
                {
                    pGPBuild.AddField(pInputFeatureClass, "ZMin", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                }

                int nZMin = pInputFeatureClass.FindField("ZMin");

                if (pInputFeatureClass.FindField("ZMax") == -1)
                {
                    pGPBuild.AddField(pInputFeatureClass, "ZMax", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                }

                int nZMax = pInputFeatureClass.FindField("ZMax");

                if (pInputFeatureClass.FindField("ZMean") == -1)
                {
                    pGPBuild.AddField(pInputFeatureClass, "ZMean", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                }

                int nZMean = pInputFeatureClass.FindField("ZMean");

                if (pInputFeatureClass.FindField("PtCount") == -1)
                {
                    pGPBuild.AddField(pInputFeatureClass, "PtCount", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                }

                int nPtCount = pInputFeatureClass.FindField("PtCount");

                //If our point flag is set to true check to see if our standard deviation field exists
                int nStDev = pInputFeatureClass.FindField("StDev");
                // StDev is added only when the flag is set; when the flag is false nStDev may stay
                // -1, and it is then never used because every StDev write below is guarded by the
                // same flag.
                if((bStandardDeviation) && (nStDev == -1))
                {
                    pGPBuild.AddField(pInputFeatureClass, "StDev", true, esriFieldType.esriFieldTypeDouble, 12, 0, 0);
                    nStDev = pInputFeatureClass.FindField("StDev");
                }

                //Check for spatial extent
                pClipEnvironment = envMgr.FindEnvironment("extent");
                // The extent environment value can arrive as an IGPExtent or as a GPEnvelope; the
                // two branches below handle each, and any other value leaves pClipEnvelope null.
                pEnvValue = pClipEnvironment.Value;
                if (pEnvValue is IGPExtent)
                {
                    pGPInputExtent = (IGPExtent)pEnvValue;
                    pInputExtent = pGPInputExtent.GetExtent(out extentType);                    

                    // Only an envelope-type extent whose text is non-empty becomes a clip
                    // envelope; every other case leaves pClipEnvelope null.
                    if (extentType == ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum.esriGPExtentTypeEnvelope)
                    {
                        if (!((IGPValue)pGPInputExtent).GetAsText().Equals(""))
                        {
                            //Set our dataset as input for the IRelationalOperator disjoint function
                            pClipEnvelope = new Envelope();
                            // Only X and Y are copied, so the extent test against each polygon is
                            // two-dimensional.
                            pClipEnvelope.XMin = pInputExtent.XMin;
                            pClipEnvelope.XMax = pInputExtent.XMax;
                            pClipEnvelope.YMin = pInputExtent.YMin;
                            pClipEnvelope.YMax = pInputExtent.YMax;
                        }
                    }
                }
                else if (pEnvValue is GPEnvelope)
                {
                    IEnvelope pEnvelope;
                    esriGPExtentEnum esriGPExtentEnum;
                    // GetExtent can return null, which leaves pClipEnvelope null and applies no
                    // spatial limit.
                    pEnvelope = ((IGPUtilities2)m_GPUtilities).GetExtent(pEnvValue, out esriGPExtentEnum);
                    if (pEnvelope != null)
                    {
                        pClipEnvelope = new Envelope();
                        pClipEnvelope.XMin = pEnvelope.XMin;
                        pClipEnvelope.XMax = pEnvelope.XMax;
                        pClipEnvelope.YMin = pEnvelope.YMin;
                        pClipEnvelope.YMax = pEnvelope.YMax;
                    }
                }

                //Use the clip envelope as relational operator for the disjoint call below
                IRelationalOperator pRelationalOp = (IRelationalOperator)pClipEnvelope;
                
                //Setup progressor
                pProgressor = TrackCancel.Progressor;
                IStepProgressor pStepProgessor;
                // The cast requires the progressor to implement IStepProgressor; one step per
                // polygon, with MaxRange taken from the count made with the same query filter the
                // cursor uses.
                pStepProgessor = (IStepProgressor)pProgressor;
                pStepProgessor.StepValue = 1;
                pStepProgessor.MaxRange = featureCount;
                // The progressor is shown before the loop so each Position change below is
                // visible.
                pProgressor.Show();

                //Get the LasPointCloud interface
                ILasPointCloud pLasPointCloud;
                // The dataset object is cast to ILasPointCloud to reach GetLasPoints.
                pLasPointCloud = (ILasPointCloud)pLasDataset;

                //Create our pre-allocated memory ignore processing pointer
                for (int i = 0; i < nPointBlockSize; i++)
                {
                    ILasPointInfo pLasPointInfo = new LasPointInfoClass();
                    pLasPointInfoArray.Add(pLasPointInfo);
                }

                //Initialize our calculated fields
                double Zmin = 999999999;
                // The start values lie outside the expected elevation range so the first point's Z
                // replaces both, for elevations between -999999999 and 999999999. Example: points
                // at 10, 12 and 14 move Zmin to 10 and Zmax to 14.
                double Zmax = -999999999;
                // First accumulates the sum of Z and is later overwritten with the mean, which
                // both the StDev pass and the ZMean field read.
                double ZSum = 0;
                double StDev = 0;
                int PtCount = 0;                

                //Update on our polygon features
                pUpdateFeatureCursor = pInputFeatureClass.Update(pPolyQueryFilter, true);
                // The cursor was opened with recycling set to true, so pOutFeature is the same
                // object reused for each row; its values must be written with UpdateFeature before
                // the next NextFeature call replaces them.
                while ((pOutFeature = pUpdateFeatureCursor.NextFeature()) != null)
                {
                    IGeometry shape;
                    shape = pOutFeature.Shape;

                    //Make sure our polygon does not reside outside the extent environment
                    if ((pClipEnvelope == null) || (pRelationalOp.Disjoint(shape) == false))
                    {
                        // Setting AreaOfInterest to the current polygon limits GetLasPoints to
                        // that area. The filter object is shared across iterations, so each
                        // polygon replaces the previous one's area.
                        pLasFilter.AreaOfInterest = shape;

                        IEnumLasPoint pLasPointEnum;
                        // A new point enumerator is created for each polygon and released once
                        // both passes over its points are done.
                        pLasPointEnum = pLasPointCloud.GetLasPoints((ESRI.ArcGIS.esriSystem.ITrackCancel)null, (ILasPointFilter)pLasFilter, 1, 1);
                        int nPointsFetched;
                        // The first Next call sets nPointsFetched before the loop tests it;
                        // passing out points[0] gives the start of the array, so up to
                        // nPointBlockSize WKSPointZ values are written from index 0.
                        pLasPointEnum.Next(nPointBlockSize, out nPointsFetched, out points[0], (ILongArray)null, (ILongArray)null, (IDoubleArray)null);

                        // Only the first nPointsFetched entries of points are current in each
                        // block, because entries past that count may still hold values from an
                        // earlier block or polygon.
                        while (nPointsFetched > 0)
                        {
                            for (int i = 0; i < nPointsFetched; i++)
                            {
                                double pZ;
                                pZ = points[i].Z;

                                if (pZ < Zmin)
                                {
                                    Zmin = pZ;
                                }

                                if (pZ > Zmax)
                                {
                                    Zmax = pZ;
                                }

                                ZSum = ZSum + pZ;
                                PtCount = PtCount + 1;                                
                            }
                            pLasPointEnum.Next(nPointBlockSize, out nPointsFetched, out points[0], (ILongArray)null, (ILongArray)null, (IDoubleArray)null);
                        }

                        // Turns the sum into the mean: 10 + 12 + 14 = 36, divided by 3 points
                        // gives 12.
                        ZSum = ZSum / PtCount;


                        //Calculate standard deviation if flag is set to true
                        if (bStandardDeviation == true)
                        {
                            // The deviation needs the mean, so a second full pass over the same
                            // points runs after the first; Reset rewinds the enumerator to its
                            // first block.
                            double StSum = 0;
                            double StVar = 0;

                            //Reset our point enumerator
                            pLasPointEnum.Reset();
                            pLasPointEnum.Next(nPointBlockSize, out nPointsFetched, out points[0], (ILongArray)null, (ILongArray)null, (IDoubleArray)null);
                            while (nPointsFetched > 0)
                            {
                                for (int i = 0; i < nPointsFetched; i++)
                                {
                                    // Squared deviation from the mean now held in ZSum: with mean
                                    // 12, the values 10, 12 and 14 give 4, 0 and 4.
                                    StVar = Math.Pow((points[i].Z - ZSum), 2);
                                    StSum = StSum + StVar;
                                }
                                pLasPointEnum.Next(nPointBlockSize, out nPointsFetched, out points[0], (ILongArray)null, (ILongArray)null, (IDoubleArray)null);
                            }
                            
                            // Dividing by the point count gives the population variance: 8 / 3 ≈
                            // 2.667, and its square root ≈ 1.633 becomes StDev.
                            StSum = StSum / PtCount;
                            StDev = Math.Sqrt(StSum);
                        }
                        // Released before the next polygon, so only one enumerator is held at a
                        // time.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasPointEnum);

                        // PtCount is written for every polygon that passes the extent test,
                        // including 0 when no points fall inside.
                        pOutFeature.set_Value(nPtCount, PtCount);

                        // Without points the minimum, maximum and mean have no meaning, so those
                        // fields get DBNull instead of the start values or the result of the
                        // division.
                        if (PtCount > 0)
                        {
                            pOutFeature.set_Value(nZMin, Zmin);
                            pOutFeature.set_Value(nZMax, Zmax);
                            pOutFeature.set_Value(nZMean, ZSum);

                            if (bStandardDeviation == true)
                            {
                                pOutFeature.set_Value(nStDev, StDev);
                            }
                        }
                        else
                        {
                            pOutFeature.set_Value(nZMin, System.DBNull.Value);
                            pOutFeature.set_Value(nZMax, System.DBNull.Value);
                            pOutFeature.set_Value(nZMean, System.DBNull.Value);
                            if (bStandardDeviation == true)
                            {
                                pOutFeature.set_Value(nStDev, System.DBNull.Value);
                            }
                        }

                        // UpdateFeature stores the row. The accumulators are then reset so the
                        // next polygon starts fresh, and the progressor advances one step.
                        // Polygons skipped by the extent test are not updated, keep their old
                        // field values and do not advance the progressor.
                        pUpdateFeatureCursor.UpdateFeature(pOutFeature);
                        Zmin = 999999999;
                        Zmax = -999999999;
                        ZSum = 0;                        
                        StDev = 0;
                        PtCount = 0;
                        pStepProgessor.Position = pStepProgessor.Position + 1;
                    }
                }
            }
            catch (Exception e)
            {
                // The error text goes to the geoprocessing messages with code 100; the Exception
                // thrown afterwards carries no text of its own.
                if (!catchExceptions)
                    message.AddError(100, e.Message);
                throw new Exception();
            }
            finally
            {
                #region Cleanup
                // Each check skips an object that was never assigned because an earlier step
                // failed or its branch was not taken.
                if (pInputSpatialReference != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pInputSpatialReference);

                if (pLasFilter != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasFilter);

            if (pPolyQueryFilter != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pPolyQueryFilter);

                if (pProgressor != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pProgressor);


                if (pClipEnvironment != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pClipEnvironment);

                if (pGPInputExtent != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pGPInputExtent);

                if (pInputExtent != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pInputExtent);

                if (pClipEnvelope != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pClipEnvelope);

                if (pLasDataset != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasDataset);

                if (pUpdateFeatureCursor != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pUpdateFeatureCursor);

                if (pLasPointInfoArray != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasPointInfoArray);
                #endregion
            }
        }

        /// <summary>
        /// Asks the tool's function factory for the name object registered under m_ToolName.
        /// </summary>
        public IName FullName
        {
            get { return (IName)((IGPFunctionFactory)new DDDAnalystSampleToolsFunctionFactory()).GetFunctionName(m_ToolName); }
        }

        /// <summary>
        /// Returns null, so no custom renderer is supplied for any parameter.
        /// </summary>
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
        /// Tries the product codes in a fixed order (Advanced, Standard, Basic, Engine,
        /// EngineGeoDB, then ArcGIS Server) and stops at the first one for which the 3D Analyst
        /// extension is available. That product is initialized and the extension checked out before
        /// true is returned. If none matches, nothing is initialized and false is returned.
        /// </summary>
        public bool IsLicensed()
        {
            bool productLicensed = false;
            // Every branch compares against this value, so only an available status counts; any
            // other status falls through to the next product.
            esriLicenseStatus licenseStatus = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInit = new AoInitializeClass();

            //Determining the product is not strictly necessary since there is only one job per Geoprocessing component, however when there are more
            //than one per component this will be a more realistic scenario.
            //Underlying human-readable product names are as follows:
            //esriLicenseProductCodeAdvanced -> Advanced (ArcInfo)
            //esriLicenseProductCodeStandard -> Standard (ArcEditor)
            //esriLicenseProductCodeBasic -> Basic (ArcView)
            //esriLicenseProductCodeArcServer -> ArcGIS Server

            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseStatus)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productLicensed = true;
            }

            return productLicensed;
        }

        /// <summary>
        /// Builds the path from the directory of the executing assembly, so the XML file is
        /// expected beside the compiled library.
        /// </summary>
        public string MetadataFile
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), m_metadatafile); }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// Builds a new array on every call, in the order the other methods read by index: 0 LAS
        /// dataset, 1 input polygons, 2 standard deviation flag, 3 derived output.
        /// </summary>
        public ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get
            {
                //Define input las dataset parameter
                IArray parameters = new ESRI.ArcGIS.esriSystem.ArrayClass();
                IGPParameterEdit3 pLasParam = new GPParameterClass();
                // Execute and UpdateMessages handle either a DELasDataset or a LAS dataset layer
                // value for this parameter.
                pLasParam.DataType = new GPLasDatasetLayerType();
                pLasParam.Value = new GPLasDatasetLayer();
                pLasParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pLasParam.DisplayName = "Input LAS Dataset";
                pLasParam.Name = "input_las_dataset";
                pLasParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(pLasParam);

                //Define polygon or polygonZ feature class parameter
                pLasParam = new GPParameterClass();
                pLasParam.DataType = new GPFeatureLayerType();
                pLasParam.Value = new GPFeatureLayerClass();
                pLasParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pLasParam.DisplayName = "Input Polygons";
                pLasParam.Name = "input_polygons";
                pLasParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                // The domain limits input to simple polygon features, matching the polygon shapes
                // Execute uses as AreaOfInterest.
                IGPFeatureClassDomain pFClassDomain = new GPFeatureClassDomainClass();
                pFClassDomain.AddFeatureType(esriFeatureType.esriFTSimple);
                pFClassDomain.AddType(esriGeometryType.esriGeometryPolygon);
                pLasParam.Domain = (IGPDomain)pFClassDomain;
                parameters.Add(pLasParam);

                //Define include standard deviation boolean parameter
                pLasParam = new GPParameterClass();
                pLasParam.DataType = new GPBooleanType();
                IGPBoolean pYes = new GPBooleanClass();
                pYes.Value = true;
                IGPBoolean pNo = new GPBooleanClass();
                pNo.Value = false;

                // The default value false keeps the optional flag off unless the caller sets it.
                pLasParam.Enabled = true;
                IGPBoolean pBool = new GPBooleanClass();
                pBool.Value = false;
                pLasParam.Value = pBool;
                pLasParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pLasParam.DisplayName = "Include Standard Deviation";
                pLasParam.Name = "include_standard_deviation";
                pLasParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                //Create our bool domain
                IGPCodedValueDomain pStDevDomain = new GPCodedValueDomainClass();
                pStDevDomain.AddCode((IGPValue)pYes, "STANDARD_DEVIATION");
                pStDevDomain.AddCode((IGPValue)pNo, "NO_STANDARD_DEVIATION");
                pLasParam.Domain = (IGPDomain)pStDevDomain;

                parameters.Add(pLasParam);

                //Define output polygon feature class parameter
                IGPParameterEdit3 pOutputFC = new GPParameterClass();
                pOutputFC.DataType = new GPFeatureLayerType();
                pOutputFC.Value = new DEFeatureClass();
                pOutputFC.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                pOutputFC.DisplayName = "Output Polygons";
                pOutputFC.Name = "output_polygons";
                // Derived: the user does not supply it; it depends on the input polygons, which
                // Execute modifies in place.
                pOutputFC.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;

                //Make a new feature schema for this param
                IGPSchema pSchema = new GPFeatureSchemaClass();
                // CloneDependency makes the output schema start from the dependency's schema;
                // UpdateParameters then lists the statistic fields through AdditionalFields.
                pSchema.CloneDependency = true;
                pOutputFC.Schema = pSchema;

                //Make the schema dependent on the 'polygon_input' feature layer
                // Indicate that the field visibility is dependent on the selected input layer (polygon input)
                pOutputFC.AddDependency("input_polygons");
                parameters.Add(pOutputFC);

                return parameters;
            }
        }

        /// <summary>
        /// Adds the tool's own messages to those from internal validation. It sets an error when a
        /// file in the LAS dataset is missing and a warning when the polygon input already has
        /// fields the tool would overwrite. Any exception inside is caught and ignored, so the
        /// internal messages are returned unchanged when a check throws.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            try
            {
                //Verify that ZMin and ZMax values are populated correctly
                IGPParameter pInputLas = (IGPParameter)paramvalues.get_Element(0);

                // The LAS file check runs only when that parameter was changed, so an unchanged
                // input is not reopened on every validation.
                if (pInputLas.Altered)
                {
                    ILasDataset inputLasDataset;
                    IGPValue pLasValue = m_GPUtilities.UnpackGPValue(pInputLas);

                    if (pLasValue is DELasDataset)
                    {
                        //We need to create a new LAS dataset if the user wants to validate a path
                        string sLasPath = ((IDataElement)pLasValue).CatalogPath;
                        // A path value is opened by creating a new LasDataset and initializing it
                        // from the catalog path.
                        inputLasDataset = new LasDatasetClass();
                        inputLasDataset.Init(sLasPath);
                    }
                    else
                    {
                        //Update with a preexisting LasDatasetLayer
                        ILasDatasetLayer pLasDatasetLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(pLasValue);
                        inputLasDataset = pLasDatasetLayer.Dataset;
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasDatasetLayer);
                    }

                    // Stops at the first missing file, so at most one error message is set.
                    for (int nLasFile = 0; nLasFile < inputLasDataset.FileCount; nLasFile++)
                    {
                        ILasFile pLasFile = inputLasDataset.get_File(nLasFile);
                        bool bFileMissing = pLasFile.IsFileMissing;
                        // The file object is released right after its flag is read, before the
                        // check, so the break cannot skip the release.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pLasFile);

                        if (bFileMissing)
                        {
                            ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "Input LAS Dataset is invalid. At least one LAS file is missing." ,0, Messages);
                            break;
                        }

                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(inputLasDataset);
                }
                
                // Element 1 is the Input Polygons parameter in ParameterInfo; Execute writes its
                // fields into that feature class, so it is the one checked here.
                IGPParameter pOutputFeatures = (IGPParameter)paramvalues.get_Element(1);
                IGPValue pOutputFeatureClass = m_GPUtilities.UnpackGPValue(pOutputFeatures);

                //Check for existing fields that we will be updating
                if (!pOutputFeatureClass.IsEmpty())
                {
                    // Set true if any checked field is found; the checks do not stop early, and a
                    // single warning is set after all of them.
                    bool fieldExists = false;
                    string fieldName = "ZMin";
                    //Check for ZMin
                    if (m_GPUtilities.FindField(pOutputFeatureClass, fieldName) != null)
                    {
                        fieldExists = true;
                    }

                    fieldName = "ZMax";
                    //Check for ZMax
                    if (m_GPUtilities.FindField(pOutputFeatureClass, fieldName) != null)
                    {
                        fieldExists = true;
                    }

                    fieldName = "ZMean";
                    //Check for ZMean
                    if (m_GPUtilities.FindField(pOutputFeatureClass, fieldName) != null)
                    {
                        fieldExists = true;
                    }

                    fieldName = "PtCount";
                    //Check for PtCount
                    if (m_GPUtilities.FindField(pOutputFeatureClass, fieldName) != null)
                    {
                        fieldExists = true;
                    }

                    //Check our standard deviation flag if we need to
                    IGPParameter pPointFlag = (IGPParameter)paramvalues.get_Element(2);
                    IGPValue pPointFlagValue = m_GPUtilities.UnpackGPValue(pPointFlag);
                    // StDev counts only when the flag is present and true, matching when Execute
                    // adds and writes it.
                    if ((!pPointFlagValue.IsEmpty()) && ((IGPBoolean)pPointFlagValue).Value == true)
                    {
                        fieldName = "StDev";
                        if (m_GPUtilities.FindField(pOutputFeatureClass, fieldName) != null)
                        {
                            fieldExists = true;
                        }
                    }

                    //Send this message if any of the above fields already exist
                    if (fieldExists)
                    {
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeWarning, 152, "One or more output fields already exist and will be reused. Values will be overwritten.", 1, Messages);
                    }                                       
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Recomputes the derived output schema's extra fields when element 1 has changed and holds
        /// a value, so the output lists the fields Execute will add.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            //Check to see if user has specific an output polygon parameter name
            IGPParameter outputPolygonParam = (IGPParameter)paramvalues.get_Element(1);
            if (outputPolygonParam.Altered)
            {
                IGPValue pPolygonOutputFC = m_GPUtilities.UnpackGPValue(outputPolygonParam);

                if (!pPolygonOutputFC.IsEmpty())
                {
                    //Get parameter schema
                    IGPFeatureSchema pFeatureSchema;
                    // Element 3 is the derived output parameter. Clearing AdditionalFields first
                    // drops fields from an earlier pass, for example StDev after the flag is
                    // turned off.
                    pFeatureSchema = (IGPFeatureSchema)((IGPParameter3)paramvalues.get_Element(3)).Schema;
                    pFeatureSchema.AdditionalFields = null;

                    //Add our new fields (ZMin, ZMax, ZMean)
                    IFieldsEdit pAddFieldsEdit;
                    pAddFieldsEdit = new FieldsClass();

                    string ZminField = "ZMin";
                    // Each field is listed only when the polygon input lacks it, mirroring
                    // Execute, which creates only missing fields.
                    if (m_GPUtilities.FindField(pPolygonOutputFC, ZminField) == null)
                    {
                        IFieldEdit pZminFieldEdit;
                        pZminFieldEdit = new FieldClass();
                        pZminFieldEdit.Name = ZminField;
                        pZminFieldEdit.Type = esriFieldType.esriFieldTypeDouble;
                        pAddFieldsEdit.AddField(pZminFieldEdit);
                    }

                    string ZmaxField = "ZMax";
                    if (m_GPUtilities.FindField(pPolygonOutputFC, ZmaxField) == null)
                    {
                        IFieldEdit pZmaxFieldEdit;
                        pZmaxFieldEdit = new FieldClass();
                        pZmaxFieldEdit.Name = ZmaxField;
                        pZmaxFieldEdit.Type = esriFieldType.esriFieldTypeDouble;
                        pAddFieldsEdit.AddField(pZmaxFieldEdit);
                    }

                    string ZmeanField = "ZMean";
                    if (m_GPUtilities.FindField(pPolygonOutputFC, ZmeanField) == null)
                    {
                        IFieldEdit pZmeanFieldEdit;
                        pZmeanFieldEdit = new FieldClass();
                        pZmeanFieldEdit.Name = ZmeanField;
                        pZmeanFieldEdit.Type = esriFieldType.esriFieldTypeDouble;
                        pAddFieldsEdit.AddField(pZmeanFieldEdit);
                    }
                    
                    string PtCountField = "PtCount";
                    if (m_GPUtilities.FindField(pPolygonOutputFC, PtCountField) == null)
                    {
                        IFieldEdit pPtCountFieldEdit;
                        pPtCountFieldEdit = new FieldClass();
                        pPtCountFieldEdit.Name = PtCountField;
                        pPtCountFieldEdit.Type = esriFieldType.esriFieldTypeDouble;
                        pAddFieldsEdit.AddField(pPtCountFieldEdit);
                    }

                    IGPParameter pPointFlag = (IGPParameter)paramvalues.get_Element(2);
                    IGPValue pPointFlagValue = m_GPUtilities.UnpackGPValue(pPointFlag);
                    // StDev is listed only when the flag is present and true, the same condition
                    // Execute uses before adding that field.
                    if ((!pPointFlagValue.IsEmpty()) && ((IGPBoolean)pPointFlagValue).Value == true)
                    {
                        string StDevField = "StDev";
                        if (m_GPUtilities.FindField(pPolygonOutputFC, StDevField) == null)
                        {
                            IFieldEdit pStDevFieldEdit;
                            pStDevFieldEdit = new FieldClass();
                            pStDevFieldEdit.Name = StDevField;
                            pStDevFieldEdit.Type = esriFieldType.esriFieldTypeDouble;
                            pAddFieldsEdit.AddField(pStDevFieldEdit);
                        }
                    }

                    // AdditionalFields is assigned only when at least one field is missing;
                    // otherwise it stays null from the reset above.
                    if (pAddFieldsEdit.FieldCount > 0)
                    {
                        IFields pAddFields;
                        pAddFields = pAddFieldsEdit;
                        pFeatureSchema.AdditionalFields = pAddFields;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on each validation request. It caches the parameter definitions on first use and
        /// lets UpdateParameters adjust the output schema when updateValues is set. It then runs
        /// the framework's internal validation and passes its messages to UpdateMessages before
        /// returning them.
        /// </summary>
        public ESRI.ArcGIS.Geodatabase.IGPMessages Validate(ESRI.ArcGIS.esriSystem.IArray paramvalues, bool updateValues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
        {
            //First time we've entered validation, so initialize
            if (m_Parameters == null)
                m_Parameters = ParameterInfo;

            //If updating is requested, internal validation will cause a subsequent call to UpdateParameters.  This
            //block should contain all updates we want to get called if the useer
            if (updateValues)
                UpdateParameters(paramvalues, envMgr);

            //Call internal validate
            IGPMessages validateMessages = null;
            // Validates paramvalues against the cached definitions from the first call rather than
            // a freshly built array.
            validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr) as IGPMessages;

            //Override internal validation messages with our own custom messages
            UpdateMessages(paramvalues, envMgr, validateMessages);

            // Returns the internal validation messages together with any error or warning
            // UpdateMessages added.
            return validateMessages;
        }
    }
}
