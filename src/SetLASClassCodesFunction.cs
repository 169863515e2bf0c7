/*
 * Sets one classification code on LAS points listed in a table, where each row names a LAS file
 * index and a point ID within that file. Execute reads the rows, through a layer's definition
 * query when there is one, and groups the point IDs by file index in ascending file order. It then
 * calls the dataset's class-code edit once per file and reports how many IDs it sent. While the
 * tool is being set up, Validate runs the framework's checks, and UpdateMessages adds an error
 * when the chosen LAS dataset refers to a missing file. ParameterInfo fixes the five parameters
 * that Execute reads by position.
 */
namespace DDDAnalystSampleTools
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.IO;
    using ESRI.ArcGIS.Geoprocessing;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;
    using ESRI.ArcGIS.esriSystem;
    using ESRI.ArcGIS.Analyst3D;
    using ESRI.ArcGIS.Carto;
    using ESRI.ArcGIS.GeoDatabaseExtensions;

    /// <summary>
    /// The fixed Guid and ProgId give the class a stable COM identity, and ClassInterfaceType.None
    /// exposes it only through the interfaces it implements.
    /// </summary>
    [Guid("4B755D4E-48A0-48E7-B5B2-7E233ED5A7A8")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("DDDAnalystSampleTools.SetLASClassCodesFunction")]
    public class SetLASClassCodesFunction : IGPFunction2
    {
        #region private fields and const
        /// <summary>
        /// The first Validate call fills this from ParameterInfo, and later calls reuse it.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// This is the shared helper for unpacking parameter values, opening datasets, decoding
        /// layers and validating; it is created once per instance.
        /// </summary>
        private IGPUtilities2 m_GPUtilities;
        /// <summary>
        /// Name returns this, and FullName looks it up in the function factory.
        /// </summary>
        private string m_ToolName = "SetLASClassCodes";
        private string m_metadatafile = "SetLASClassCodes.xml";
        #endregion

        #region constructor
        public SetLASClassCodesFunction()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }
        #endregion


        #region IGPFunction2 Members

        public ESRI.ArcGIS.esriSystem.UID DialogCLSID
        {
            get { return null; }
        }

        public string DisplayName
        {
            get { return "Set LAS Class Codes"; }
        }

        /// <summary>
        /// Reads the parameters by position: 0 is the LAS dataset or layer, 1 the table, 2 the
        /// file-index field, 3 the point-ID field and 4 the class code. Any failure adds its text
        /// as error 100 and throws a bare exception, and the finally block releases whichever COM
        /// objects were opened.
        /// </summary>
        public void Execute(IArray paramvalues, ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, ESRI.ArcGIS.Geodatabase.IGPMessages message)
        {
            //get parameter values
            IGPParameter param;

            param = (IGPParameter)paramvalues.get_Element(0);
            IGPValue inputLas = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(1);
            IGPValue inputTable = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(2);
            IGPValue fileField = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(3);
            IGPValue pointField = m_GPUtilities.UnpackGPValue(param);

            param = (IGPParameter)paramvalues.get_Element(4);
            IGPValue newCode = m_GPUtilities.UnpackGPValue(param);

            ILasDataset lasDataset = null;
            IFeatureClass table = null;
            IQueryFilter queryFilter = null;
            IFeatureCursor cursor = null;

            try
            {
                //open LAS dataset
                if (inputLas is ESRI.ArcGIS.DataSourcesFile.DELasDataset)
                {
                    lasDataset = (ILasDataset)m_GPUtilities.OpenDataset(inputLas);
                }
                else
                {
                    ILasDatasetLayer lasDatasetLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(inputLas);
                    lasDataset = lasDatasetLayer.Dataset;
                    Marshal.ReleaseComObject(lasDatasetLayer);
                }

                //open the table; a table view keeps its definition query
                if (inputTable is DEFeatureClass)
                {
                    // A feature class opened directly has no query filter, so queryFilter stays
                    // null.
                    table = (IFeatureClass)m_GPUtilities.OpenDataset(inputTable);
                }
                else
                {
                    // DecodeFeatureLayer fills both out arguments. The filter is passed to Search
                    // below and released in the finally block.
                    m_GPUtilities.DecodeFeatureLayer(inputTable, out table, out queryFilter);
                }
                // The fields are found by the names chosen in parameters 2 and 3, and each row's
                // values are then read through these indexes.
                int fileFieldIndex = table.FindField(fileField.GetAsText());
                int pointFieldIndex = table.FindField(pointField.GetAsText());
                // The domain in ParameterInfo keeps this value between 0 and 255.
                int classCode = ((IGPLong)newCode).Value;

                //gather the point ids of each LAS file index
                SortedDictionary<int, IDoubleArray> pointsByFile = new SortedDictionary<int, IDoubleArray>();
                // A null filter returns every row, while a filter from a layer limits the rows to
                // its definition query. Recycling is off, so each row comes back as its own
                // object.
                cursor = table.Search(queryFilter, false);
                IFeature row = cursor.NextFeature();
                while (row != null)
                {
                    // A value that Convert cannot turn into an integer throws, and the tool fails
                    // through the catch; a fractional value is rounded.
                    int fileIndex = Convert.ToInt32(row.get_Value(fileFieldIndex));
                    IDoubleArray pointIds;
                    // Example: rows (file 2, point 10), (file 0, point 5) and (file 2, point 11)
                    // give {0: [5], 2: [10, 11]}, with files in ascending order because the
                    // dictionary is sorted.
                    if (!pointsByFile.TryGetValue(fileIndex, out pointIds))
                    {
                        pointIds = new DoubleArrayClass();
                        pointsByFile[fileIndex] = pointIds;
                    }
                    // IDs are stored as doubles because the edit call takes an IDoubleArray. A
                    // duplicate row adds the same ID a second time.
                    pointIds.Add(Convert.ToDouble(row.get_Value(pointFieldIndex)));
                    row = cursor.NextFeature();
                }

                //give the points the new class code, file by file
                ILasPointEdit lasPointEdit = (ILasPointEdit)lasDataset;
                int editCount = 0;
                bool editCancelled;
                foreach (KeyValuePair<int, IDoubleArray> filePoints in pointsByFile)
                {
                    // The new-code array gets one entry per point ID, so both arrays passed to the
                    // edit have the same length; in the example above, file 2 gets [code, code].
                    ILongArray newClassCodes = new LongArrayClass();
                    for (int i = 0; i < filePoints.Value.Count; i++)
                    {
                        newClassCodes.Add(classCode);
                    }
                    // Edits the points of one file, which the edit call identifies by its index in
                    // the LAS dataset.
                    lasPointEdit.EditClassCode(filePoints.Key, filePoints.Value, newClassCodes, out editCancelled);
                    // Counts the IDs sent, duplicates included; in the example the total reaches
                    // 3.
                    editCount += filePoints.Value.Count;
                    // Cancel is checked after each file. Files already edited keep their new
                    // codes, and the message below still reports the count reached so far.
                    if (!TrackCancel.Continue())
                    {
                        break;
                    }
                }

                message.AddMessage(editCount.ToString() + " points edited");
            }
            catch (Exception e)
            {
                message.AddError(100, e.Message);
                throw new Exception();
            }
            finally
            {
                // Objects are released in the reverse of their opening order, and only those
                // assigned before any failure.
                if (cursor != null) { Marshal.ReleaseComObject(cursor); }
                if (queryFilter != null) { Marshal.ReleaseComObject(queryFilter); }
                if (table != null) { Marshal.ReleaseComObject(table); }
                if (lasDataset != null) { Marshal.ReleaseComObject(lasDataset); }
            }
        }

        public IName FullName
        {
            get
            {
                // Asks this project's function factory for the name object registered under the
                // tool name.
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory() as IGPFunctionFactory;
                return functionFactory.GetFunctionName(m_ToolName) as IName;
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
        /// Takes the first product level on which 3D Analyst is available, in the order Advanced,
        /// Standard, Basic, Engine, Engine GeoDB, Server. It initializes that level and checks the
        /// extension out, and later levels are not tried. With none available, the tool reports
        /// itself as unlicensed.
        /// </summary>
        public bool IsLicensed()
        {
            bool isLicensed = false;
            esriLicenseStatus licenseAvailable = esriLicenseStatus.esriLicenseAvailable;
            //Check the 3D Analyst license
            IAoInitialize aoInit = new AoInitializeClass();
            if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }
            else if (aoInit.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licenseAvailable)
            {
                aoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoInit.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isLicensed = true;
            }

            return isLicensed; //Return the success of the license check
        }

        public string MetadataFile
        {
            get
            {
                // The metadata XML is looked for in the folder of the running assembly.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
            }

        }

        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// A new list is built on each call, and Validate caches the first one. Execute reads these
        /// five parameters at the positions they are added in here.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                IArray pParams = new ArrayClass();
                IGPParameterEdit3 pParamEdit;

                //first parameter is input LAS dataset layer
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new GPLasDatasetLayerTypeClass();
                // The input starts out holding an empty LAS dataset layer value.
                pParamEdit.Value = new GPLasDatasetLayerClass();
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "Input LAS Dataset";
                pParamEdit.Name = "input_las_dataset";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                pParams.Add(pParamEdit);

                //second parameter is the table whose rows name LAS points
                pParamEdit = new GPParameterClass();
                // Execute opens a DEFeatureClass directly and decodes any other value here as a
                // feature layer.
                pParamEdit.DataType = new GPTableViewTypeClass();
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "Input Table";
                pParamEdit.Name = "input_table";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                pParams.Add(pParamEdit);

                //3rd parameter is the field holding the LAS file index
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new FieldTypeClass();
                IGPValue fileFieldValue = new FieldClass() as IGPValue;
                // This default field name stays until the user picks another field.
                fileFieldValue.SetAsText("LAS_File");
                pParamEdit.Value = fileFieldValue;
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "LAS File Field";
                pParamEdit.Name = "file_field";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                // add domain; the field list comes from the chosen table
                IGPFieldDomain pFileFieldDomain = new GPFieldDomainClass();
                pFileFieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                pFileFieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                pParamEdit.Domain = pFileFieldDomain as IGPDomain;
                // Ties the field list to the parameter whose Name is input_table, so this string
                // must match the table parameter's Name above exactly.
                pParamEdit.AddDependency("input_table");
                pParams.Add(pParamEdit);

                //4th parameter is the field holding the point id within the LAS file
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new FieldTypeClass();
                IGPValue pointFieldValue = new FieldClass() as IGPValue;
                pointFieldValue.SetAsText("Point_ID");
                pParamEdit.Value = pointFieldValue;
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "Point ID Field";
                pParamEdit.Name = "point_field";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                // add domain; Classify LAS Noise writes its point ids as doubles
                IGPFieldDomain pPointFieldDomain = new GPFieldDomainClass();
                pPointFieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                pPointFieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                pPointFieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                // Only fields of these three types can be chosen.
                pParamEdit.Domain = pPointFieldDomain as IGPDomain;
                pParamEdit.AddDependency("input_table");
                pParams.Add(pParamEdit);

                //5th parameter is the new classification code
                pParamEdit = new GPParameterClass();
                pParamEdit.DataType = new GPLongTypeClass();
                // Starts with an empty long value; the domain below bounds what the user may
                // enter.
                pParamEdit.Value = new GPLongClass();
                pParamEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                pParamEdit.DisplayName = "New Class Code";
                pParamEdit.Name = "class_code";
                pParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;

                // add domain; a class code is one byte
                IGPDomain pClassCodeDomain = new GPNumericDomainClass();
                ((IGPNumericDomain)pClassCodeDomain).LowLimit = 0;
                ((IGPNumericDomain)pClassCodeDomain).LowLimitInclusive = true;
                ((IGPNumericDomain)pClassCodeDomain).SetHighLimit(true, 255);
                // Both ends of the range are inclusive, so 0 and 255 are accepted.
                pParamEdit.Domain = pClassCodeDomain;
                pParams.Add(pParamEdit);

                return pParams;
            }
        }

        /// <summary>
        /// Checks the LAS dataset only when its parameter has changed, which avoids scanning the
        /// files on other validation passes. Any exception during the check leaves the messages as
        /// InternalValidate produced them.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
        {
            try
            {
                IGPParameter inputlasParam = (IGPParameter)paramvalues.get_Element(0);

                if (inputlasParam.Altered)
                {
                    //open LAS dataset
                    IGPValue gpValue = m_GPUtilities.UnpackGPValue(inputlasParam);

                    ILasDataset lasDataset;
                    if (gpValue is ESRI.ArcGIS.DataSourcesFile.DELasDataset)
                    {
                        // A dataset element is opened by initializing a new LasDatasetClass from
                        // its catalog path.
                        string path = ((IDataElement)gpValue).CatalogPath;
                        lasDataset = new LasDatasetClass();
                        lasDataset.Init(path);
                    }
                    else
                    {
                        ILasDatasetLayer lasDatasetLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gpValue);
                        lasDataset = lasDatasetLayer.Dataset;
                        Marshal.ReleaseComObject(lasDatasetLayer);
                    }

                    for (int j = 0; j < lasDataset.FileCount; j++)
                    {
                        ILasFile lasFile;
                        lasFile = lasDataset.get_File(j);
                        // The flag is read before the file object is released, and only the flag
                        // is used afterwards.
                        bool fileIsMissing = lasFile.IsFileMissing;

                        Marshal.ReleaseComObject(lasFile);

                        if (fileIsMissing)
                        {
                            IGPMessageManager msgManager = m_GPUtilities as IGPMessageManager;
                            // Reports error 152 through the utilities' message manager. The break
                            // below ends the scan at the first missing file, so the error is set
                            // once.
                            msgManager.SetMessageText(esriGPMessageType.esriGPMessageTypeError, 152, "Input LAS Dataset is invalid. At least one LAS file is missing.",
                                0, Messages);

                            break;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Derives nothing; Validate still calls it when values are to be updated.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
        }

        /// <summary>
        /// The parameter list must exist before InternalValidate checks the values against it.
        /// UpdateMessages runs last so that its missing-file error is added to the messages
        /// returned.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            if (updateValues)
            {
                UpdateParameters(paramvalues, envMgr);
            }

            //initialize messages
            IGPMessages errorMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, errorMsgs);

            return errorMsgs;
        }

        #endregion
    }
}
