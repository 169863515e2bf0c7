using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using System.Reflection;
using System.IO;


using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Analyst3D;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
namespace DDDAnalystSampleTools
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("98BDB7D1-E8B4-4C66-88CC-00C5653D4178")]
    [ComVisible(true)]
    public class ClassifyLASOverlapPointsFunction : IGPFunction2
    {
        #region Private Members
        private IArray m_Parameters;
        private IGPUtilities m_GPUtilities;
        private string m_ToolName = "ClassifyLASOverlapPoints"; // Function name
        private string m_metadatafile = "ClassifyLASOverlapPoints.xml";
        #endregion

        #region Constructor
        public ClassifyLASOverlapPointsFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }
        #endregion

        #region IGPFunction Implementation
        /// <summary>
        /// The display name for the function tool shown in ArcToolbox
        /// </summary>
        public string DisplayName
        {
            get { return "Classify LAS Overlap Points"; }
        }

        /// <summary>
        /// Execute the function tool
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="TrackCancel"></param>
        /// <param name="envMgr"></param>
        /// <param name="Messages"></param>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            IGPParameter pInLasDsParam = paramvalues.get_Element(0) as IGPParameter;
            IGPValue pInLasDsParamValue = m_GPUtilities.UnpackGPValue(pInLasDsParam);
            IGPParameter pSampleDistance = paramvalues.get_Element(1) as IGPParameter;
            IGPValue pSampleDistanceValue = m_GPUtilities.UnpackGPValue(pSampleDistance);
            IGPParameter pClassifyMethod = paramvalues.get_Element(2) as IGPParameter;
            IGPValue pClassifyMethodValue = m_GPUtilities.UnpackGPValue(pClassifyMethod);

            ILasDataset lasDS = null;
            const int chunkSize = 5000;

            try
            {
                // Open the input LAS dataset
                if (pInLasDsParamValue is DELasDataset)
                {
                    lasDS = m_GPUtilities.OpenDataset(pInLasDsParamValue) as ILasDataset;
                }
                else
                {
                    ILasDatasetLayer lasDsLayer = m_GPUtilities.DecodeLayer(pInLasDsParamValue) as ILasDatasetLayer;
                    lasDS = lasDsLayer.Dataset;
                    Marshal.ReleaseComObject(lasDsLayer);
                }

                double sampleDistance = (pSampleDistanceValue as IGPDouble).Value;
                // 0 gives overlap points class code 12, 1 sets their overlap flag.
                int methodID = Convert.ToInt32(pClassifyMethodValue.GetAsText());

                // The cells cover the processing extent when one is set, else the whole dataset;
                // only points inside it are read.
                ILasFilter lasFilter = new LasFilterClass();
                IEnvelope outEnv = null;
                IGPValue gpValue = envMgr.FindEnvironment("extent").Value;
                if (gpValue is IGPExtent)
                {
                    IGPExtent ext = gpValue as IGPExtent;
                    IEnvelope envelope = ext.GetExtent(out esriGPExtentEnum extentEnum);
                    if (extentEnum == esriGPExtentEnum.esriGPExtentValue && !(ext as IGPValue).GetAsText().Equals(""))
                    {
                        outEnv = new EnvelopeClass();
                        outEnv.XMin = envelope.XMin;
                        outEnv.XMax = envelope.XMax;
                        outEnv.YMin = envelope.YMin;
                        outEnv.YMax = envelope.YMax;
                    }
                }
                else if (gpValue is GPEnvelope)
                {
                    IEnvelope lgpEnv = (m_GPUtilities as IGPUtilities2).GetExtent(gpValue, out esriGPExtentEnum pExtentType);
                    if (lgpEnv is IEnvelope)
                    {
                        outEnv = new EnvelopeClass();
                        outEnv.XMin = lgpEnv.XMin;
                        outEnv.XMax = lgpEnv.XMax;
                        outEnv.YMin = lgpEnv.YMin;
                        outEnv.YMax = lgpEnv.YMax;
                    }
                }
                if (outEnv != null)
                {
                    lasFilter.AreaOfInterest = outEnv;
                }
                else
                {
                    outEnv = lasDS.Extent;
                }
                long numCols = (long)(outEnv.Width / sampleDistance) + 1;

                ILasPointCloud2 lasPointCloud = (ILasPointCloud2)lasDS;
                IArray ptInfos = new ESRI.ArcGIS.esriSystem.ArrayClass();
                for (int i = 0; i < chunkSize; i++)
                {
                    ptInfos.Add(new LasPointInfoClass());
                }
                ILongArray fileIds = new LongArrayClass();

                // First pass: the sum of absolute scan angles and the point count of each
                // flightline (point source ID) in each cell.
                Dictionary<long, Dictionary<int, double[]>> cells = new Dictionary<long, Dictionary<int, double[]>>();
                for (int f = 0; f < lasDS.FileCount; f++)
                {
                    fileIds.RemoveAll();
                    fileIds.Add(f);
                    IEnumLasPoint infoEnum = lasPointCloud.GetLasPointsExt(null, fileIds, (ILasPointFilter)lasFilter, 1.0, 1.0);
                    int infoCount;
                    infoEnum.NextLasInfo(ptInfos, out infoCount);
                    while (infoCount > 0)
                    {
                        for (int j = 0; j < infoCount; j++)
                        {
                            ILasPointInfo lpi = (ILasPointInfo)ptInfos.get_Element(j);
                            long cell = CellOf(lpi.WksLocation, outEnv, sampleDistance, numCols);
                            Dictionary<int, double[]> lines;
                            if (!cells.TryGetValue(cell, out lines))
                            {
                                lines = new Dictionary<int, double[]>();
                                cells[cell] = lines;
                            }
                            double[] sumCount;
                            if (!lines.TryGetValue(lpi.PointSourceID, out sumCount))
                            {
                                sumCount = new double[2];
                                lines[lpi.PointSourceID] = sumCount;
                            }
                            sumCount[0] += Math.Abs((double)lpi.ScanAngleRank);
                            sumCount[1] += 1;
                        }
                        infoEnum.NextLasInfo(ptInfos, out infoCount);
                    }
                    if (!TrackCancel.Continue())
                    {
                        return;
                    }
                }

                // In a cell of more than one flightline, the one with the smallest mean absolute
                // scan angle keeps its points (the lower ID on a tie).
                Dictionary<long, int> keeper = new Dictionary<long, int>();
                foreach (KeyValuePair<long, Dictionary<int, double[]>> cell in cells)
                {
                    if (cell.Value.Count < 2)
                    {
                        continue;
                    }
                    int best = -1;
                    double bestMean = double.MaxValue;
                    foreach (KeyValuePair<int, double[]> line in cell.Value)
                    {
                        double mean = line.Value[0] / line.Value[1];
                        if (mean < bestMean || (mean == bestMean && line.Key < best))
                        {
                            best = line.Key;
                            bestMean = mean;
                        }
                    }
                    keeper[cell.Key] = best;
                }

                // Second pass, file by file: the same query read twice in step, once for the
                // attributes and once for the point ids the edits take.
                ILasPointEdit lasDsEdit = (ILasPointEdit)lasDS;
                WKSPointZ[] points = new WKSPointZ[chunkSize];
                ILongArray pointFileIds = new LongArrayClass();
                IDoubleArray pointIds = new DoubleArrayClass();
                long overlapCount = 0;
                bool success;
                for (int f = 0; f < lasDS.FileCount && keeper.Count > 0; f++)
                {
                    // The overlap flag exists in point formats 6 and above only; other files get
                    // class code 12.
                    bool setFlag = methodID == 1 && lasDS.get_File(f).PointDataFormat >= 6;
                    IDoubleArray overlapIds = new DoubleArrayClass();

                    fileIds.RemoveAll();
                    fileIds.Add(f);
                    IEnumLasPoint infoEnum = lasPointCloud.GetLasPointsExt(null, fileIds, (ILasPointFilter)lasFilter, 1.0, 1.0);
                    IEnumLasPoint idEnum = lasPointCloud.GetLasPointsExt(null, fileIds, (ILasPointFilter)lasFilter, 1.0, 1.0);
                    int infoCount, idCount;
                    infoEnum.NextLasInfo(ptInfos, out infoCount);
                    idEnum.Next(chunkSize, out idCount, out points[0], null, pointFileIds, pointIds);
                    while (infoCount > 0)
                    {
                        for (int j = 0; j < infoCount && j < idCount; j++)
                        {
                            ILasPointInfo lpi = (ILasPointInfo)ptInfos.get_Element(j);
                            int keep;
                            if (keeper.TryGetValue(CellOf(lpi.WksLocation, outEnv, sampleDistance, numCols), out keep) && lpi.PointSourceID != keep)
                            {
                                overlapIds.Add(pointIds.get_Element(j));
                            }
                        }
                        infoEnum.NextLasInfo(ptInfos, out infoCount);
                        idEnum.Next(chunkSize, out idCount, out points[0], null, pointFileIds, pointIds);
                    }

                    if (methodID == 1 && !setFlag && overlapIds.Count > 0)
                    {
                        Messages.AddWarning(lasDS.get_File(f).Name + " has no overlap flag (point format below 6); its overlap points get class code 12.");
                    }
                    if (overlapIds.Count > 0)
                    {
                        // With the flag the class -1 keeps each point's class, as Model Key sets
                        // its key-point flag; else the points get class code 12.
                        esriLasClassFlagEditType overlapFlag = setFlag ? esriLasClassFlagEditType.esriLasClassFlagEditSet : esriLasClassFlagEditType.esriLasClassFlagEditNoChange;
                        lasDsEdit.EditClassCodeByClass(f, overlapIds, setFlag ? -1 : 12, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, esriLasClassFlagEditType.esriLasClassFlagEditNoChange, overlapFlag, out success);
                        overlapCount += overlapIds.Count;
                    }
                    if (!TrackCancel.Continue())
                    {
                        break;
                    }
                }

                Messages.AddMessage(overlapCount.ToString() + " overlap points");
            }
            catch (Exception e)
            {
                Messages.AddError(100, e.Message);
                throw new Exception();
            }
            finally
            {
                if (lasDS != null) { Marshal.ReleaseComObject(lasDS); }
            }
        }

        /// <summary>The cell of a point in a grid of square cells laid from the extent's lower-left corner.</summary>
        private long CellOf(WKSPointZ point, IEnvelope extent, double cellSize, long numCols)
        {
            long col = (long)Math.Floor((point.X - extent.XMin) / cellSize);
            long row = (long)Math.Floor((point.Y - extent.YMin) / cellSize);
            return row * numCols + col;
        }

        /// <summary>
        /// The UID (class ID in the form of {xxx-xxx-xxx-xxx}) of the dialog that is to be displayed
        /// for this geoprocessing function. If the value returned is null, ArcToolbox will construct
        /// a command dialog using the parameter array returned by the ParameterInfo method.
        /// </summary>
        public UID DialogCLSID
        {
            get { return null; }
        }

        /// <summary>
        /// The name of the geoprocessing function tool.  This name should match the function tool name
        /// specified in the .xml metadata file and also the public static string name of this function tool.
        /// </summary>
        public IName FullName
        {
            get
            {
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                return functionFactory.GetFunctionName(m_ToolName) as IName; // Let the function factory create the IFunctionName object for us
            }
        }

        public object GetRenderer(IGPParameter pParam)
        {
            return null;
        }

        /// <summary>
        /// A context string that refers to a particular dialog user guide topic in the containing help file.
        /// </summary>
        public int HelpContext
        {
            get { return 0; }
        }

        /// <summary>
        /// The physical location of the compiled help file.
        /// </summary>
        public string HelpFile
        {
            get { return null; }
        }

        /// <summary>
        /// Use this method to check for any other licensing requirements that are needed to execute this tool, such as
        /// 3D Analyst or Spatial Analyst. This gets fired as the last step after a user clicks the OK button on the dialog.
        /// </summary>
        /// <returns>Boolean</returns>
        public bool IsLicensed()
        {
            bool isLicensed = false;
            esriLicenseStatus licenseAvailability = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoInit = new AoInitializeClass();
            // Product levels are tried from highest to lowest. The first one with 3D Analyst
            // available is initialized and the extension is checked out.
            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, 
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer,
                        esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailability)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }

            return isLicensed;
        }

        public string MetadataFile
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }
        }

        /// <summary>
        /// The name of the geoprocessing function tool.  This name should match the function tool name
        /// specified in the .xml metadata file and also the public static string name of this function tool.
        /// </summary>
        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// The parameter info that will be shown in the dialog or used at the command line.  Each parameter
        /// contains information such as the data type, direction, and default value.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray array = new ESRI.ArcGIS.esriSystem.ArrayClass();

                // Input LAS Dataset
                IGPParameterEdit3 inputLasDsParam = new GPParameterClass() as IGPParameterEdit3;
                inputLasDsParam.DataType = new GPLasDatasetLayerType() as IGPDataType;
                inputLasDsParam.Value = new GPLasDatasetLayer() as IGPValue;
                inputLasDsParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputLasDsParam.DisplayName = "Input LAS Dataset";
                inputLasDsParam.Name = "input_las_dataset";
                inputLasDsParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(inputLasDsParam);

                // Sample Distance
                IGPParameterEdit3 sampleDistanceParam = new GPParameterClass() as IGPParameterEdit3;
                sampleDistanceParam.DataType = new GPDoubleType() as IGPDataType;
                sampleDistanceParam.Value = new GPDouble() as IGPValue;
                sampleDistanceParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                sampleDistanceParam.DisplayName = "Sample Distance";
                sampleDistanceParam.Name = "sample_distance";
                sampleDistanceParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // The sample distance is the side of the square cells, so it must be above zero.
                IGPNumericDomain pSampleDistanceDomain = new GPNumericDomain() as IGPNumericDomain;
                pSampleDistanceDomain.LowLimit = 0;
                pSampleDistanceDomain.LowLimitInclusive = false;
                sampleDistanceParam.Domain = pSampleDistanceDomain as IGPDomain;
                array.Add(sampleDistanceParam);

                // Method
                IGPCodedValueDomain methodDomain = new GPCodedValueDomain() as IGPCodedValueDomain;
                methodDomain.AddStringCode("0", "Class Code 12");
                methodDomain.AddStringCode("1", "Overlap Flag");

                IGPParameterEdit3 methodParam = new GPParameterClass() as IGPParameterEdit3;
                methodParam.DataType = new GPVariantType() as IGPDataType;
                methodParam.Domain = methodDomain as IGPDomain;
                // Defaults to class code 12; the overlap flag needs LAS 1.4 point formats 6 and
                // above.
                methodParam.Value = methodDomain.get_Value(0);
                methodParam.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                methodParam.DisplayName = "Method";
                methodParam.Name = "method";
                methodParam.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                array.Add(methodParam);

               // Return the array of parameters.
                return array;
            }
        }

        /// <summary>
        /// Use this method to add any additional messaging prior to the execution of the function tool.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr"></param>
        /// <param name="Messages"></param>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            return;
        }

        /// <summary>
        /// Use this method to update parameters post-pane.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="pEnvMgr"></param>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            return;
        }

        /// <summary>
        /// Use this method to validate the parameter values
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="updateValues"></param>
        /// <param name="envMgr"></param>
        /// <returns></returns>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Call the base object's internal validation first. This will enforce
            // parameter properties and check for type and value errors.
            if (m_Parameters == null) { m_Parameters = ParameterInfo; }
            if (updateValues) { UpdateParameters(paramvalues, envMgr); }
            IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            UpdateMessages(paramvalues, envMgr, validateMessages);

            return validateMessages;
        }
        #endregion
    }
}
