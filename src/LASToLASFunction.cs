/*
 * Exports each LAS file referenced by a LAS dataset or LAS dataset layer into a target folder as a
 * geoprocessing tool, optionally assigning or projecting a coordinate system, clipping points to a
 * boundary polygon and the processing extent, dropping VLRs and computing statistics.
 * ParameterInfo defines ten parameters by position, and Validate, UpdateParameters, UpdateMessages
 * and Execute all read paramvalues by those same indices, so reordering one list means changing
 * every reader. Validate caches the definitions, toggles the coordinate system parameter from the
 * chosen action, then adds messages about missing or zLAS files. Execute builds a spatial limit,
 * counts the files that touch it for the progressor, then exports or copies each such file under a
 * name from getOutFileName. IsLicensed checks out the 3D Analyst extension under the first product
 * level that has it available.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using System;
using System.IO;
using Path = System.IO.Path;


namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Implements IGPFunction2 so the geoprocessing framework can describe, validate and run the
    /// tool; the framework supplies paramvalues in the order ParameterInfo declares.
    /// </summary>
    public class LASToLASFunction : IGPFunction2
    {
        #region "Private variables"

        /// <summary>
        /// Set on the first Validate call from ParameterInfo and reused on later calls as the
        /// definition set passed to InternalValidate; Execute does not read it.
        /// </summary>
        private IArray m_Parameters;
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Returned by Name and handed to the function factory in FullName to build this tool's
        /// IName.
        /// </summary>
        private string m_ToolName = "LASToLAS";
        /// <summary>
        /// Combined with the executing assembly's folder by MetadataFile, so the XML is looked up
        /// next to the DLL.
        /// </summary>
        private string m_metadatafile = "LASToLAS.xml";

        #endregion

        public LASToLASFunction()
        {
            // The one utilities object is shared by every method for unpacking and packing values,
            // decoding layers, opening datasets, internal validation and setting messages.
            m_GPUtilities = new GPUtilitiesClass();
        }

        #region "IGPFunction2 Member"

        public string Name
        {
            get { return m_ToolName; }
        }

        public string DisplayName
        {
            get { return "LAS To LAS"; }
        }

        public IArray ParameterInfo
        {
            get
            {
                // Each read builds a fresh array of new parameter objects; Validate keeps only the
                // first one it gets.
                IArray parameters = new ESRI.ArcGIS.esriSystem.ArrayClass();

                //0
                IGPParameterEdit3 param = new GPParameterClass();
                // Index 0; the layer type also lets a LAS dataset be chosen, which is why Execute
                // and UpdateMessages branch on DELasDataset versus a layer value.
                param.DataType = new GPLasDatasetLayerTypeClass();
                param.Value = new GPLasDatasetLayerClass();
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Input LAS Dataset";
                param.Name = "input_lasd";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(param);

                //1
                param = new GPParameterClass();
                param.DataType = new DEFolderTypeClass();
                param.Value = new DEFolderClass();
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Target Folder";
                param.Name = "folder";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(param);

                //2
                IGPCodedValueDomain saDomain = new GPCodedValueDomainClass();
                // Index 2; the codes are compared as text in UpdateParameters and Execute, where
                // "0", "1" and anything else become convtype 1, 2 and 3.
                saDomain.AddStringCode("0", "Leave unchanged (adopts prj if present)");
                saDomain.AddStringCode("1", "Assign");
                saDomain.AddStringCode("2", "Project");
                param = new GPParameterClass();
                param.DataType = new GPVariantTypeClass();
                param.Domain = saDomain as IGPDomain;
                // The default is the first code, "0", matching the disabled state given to the
                // coordinate system parameter below.
                param.Value = saDomain.get_Value(0);
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Spatial Reference Action";
                param.Name = "action";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(param);

                //3
                param = new GPParameterClass();
                param.DataType = new GPCoordinateSystemTypeClass();
                param.Value = new GPCoordinateSystemClass();
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "New Coordinate System";
                param.Name = "coord_sys";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // Index 3 starts disabled because the default action is "0"; UpdateParameters
                // enables it for the other actions and clears and disables it for "0".
                param.Enabled = false;
                parameters.Add(param);

                //4
                param = new GPParameterClass();
                param.DataType = new GPStringTypeClass();
                param.Value = new GPStringClass();

                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Text to append to output filename prefix";
                param.Name = "append_string";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // The default text goes between the input base name and its extension in
                // getOutFileName, so "tile1.las" becomes "tile1_exported.las".
                GPStringClass default_value = new GPStringClass();
                default_value.Value = "_exported";
                param.Value = default_value;
                parameters.Add(param);

                //5
                param = new GPParameterClass();
                // Index 5; its Boolean value is passed straight to each Export call.
                param.DataType = new GPBooleanTypeClass();
                param.Value = new GPBooleanClass();

                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Drop VLRs";
                param.Name = "drop_vlrs";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param);

                //6
                param = new GPParameterClass();
                param.DataType = new GPFeatureLayerTypeClass();
                param.Value = new GPFeatureLayerClass();
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Extraction Boundary";
                param.Name = "extraction_boundary";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // Limits the boundary to simple polygon feature classes, since Execute casts every
                // shape it unions to IPolygon.
                IGPFeatureClassDomain gpFeatClassDom = new GPFeatureClassDomainClass();
                gpFeatClassDom.AddFeatureType(esriFeatureType.esriFTSimple);
                gpFeatClassDom.AddType(esriGeometryType.esriGeometryPolygon);
                param.Domain = gpFeatClassDom as IGPDomain;
                parameters.Add(param);

                //7
                param = new GPParameterClass();
                param.DataType = new GPBooleanTypeClass();
                // Index 7 defaults to false, so points are clipped to the spatial limit unless the
                // user asks for whole files.
                IGPValue gpValue = new GPBooleanClass();
                ((IGPBoolean)gpValue).Value = false;
                param.Value = gpValue;
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Export entire files intersected by processing extent";
                param.Name = "export_entire_files";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param);

                //8
                param = new GPParameterClass();
                param.DataType = new GPBooleanTypeClass();
                // Index 8 defaults to true, so each exported non-zLAS file gets statistics unless
                // turned off.
                IGPValue gpValue2 = new GPBooleanClass();
                ((IGPBoolean)gpValue2).Value = true;
                param.Value = gpValue2;
                param.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                param.DisplayName = "Calculate statistics";
                param.Name = "calc_stats";
                param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(param);

                //9
                IGPParameterEdit3 paramv = new GPParameterClass();
                paramv.DataType = new DEFolderTypeClass();
                paramv.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                paramv.DisplayName = "Output Folder";
                paramv.Name = "output_folder";
                paramv.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                IGPSchema theSchema = new GPFeatureSchemaClass() as IGPSchema;
                theSchema.CloneDependency = true;
                paramv.Schema = theSchema;
                paramv.AddDependency("folder");
                parameters.Add(paramv);

                return parameters;
            }
        }

        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Lazily built once per instance so repeated validation calls reuse the same
            // definitions.
            if (m_Parameters == null)
                m_Parameters = this.ParameterInfo;

            if (updateValues == true)
            {
                // Runs before InternalValidate so the cleared, disabled coordinate system value is
                // what gets checked.
                UpdateParameters(paramvalues, envMgr);
            }

            // The framework check against the stored definitions produces the message set that
            // UpdateMessages then adds to.
            IGPMessages validateMessages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

            UpdateMessages(paramvalues, envMgr, validateMessages);
            return validateMessages;
        }

        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter pActionParam = (IGPParameter)paramvalues.get_Element(2);
            IGPValue actionValue = m_GPUtilities.UnpackGPValue(pActionParam);
            IGPParameter pCoordSysParam = (IGPParameter)paramvalues.get_Element(3);

            // Action "0" keeps the file's own coordinate system, so any chosen system is wiped by
            // packing an empty one; Execute then sees empty text and leaves sr null.
            if (actionValue.GetAsText().Equals("0") == true)
            {
                m_GPUtilities.PackGPValue(new GPCoordinateSystemClass(), pCoordSysParam);
                ((IGPParameterEdit)pCoordSysParam).Enabled = false;
            }
            else
            {
                ((IGPParameterEdit)pCoordSysParam).Enabled = true;
            }
        }

        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            try
            {
                // Check if input las dataset param has been altered
                IGPParameter inputParam = (IGPParameter)paramvalues.get_Element(0);

                // The dataset is only opened when the input changed, so unchanged validation
                // passes skip the file scan.
                if (inputParam.Altered)
                {
                    ILasDataset lasDataset;

                    string lasDatasetPath = null;
                    IGPValue inDatasetParam = m_GPUtilities.UnpackGPValue(inputParam);
                    // A dataset value is opened from its catalog path; anything else is treated as
                    // a layer and decoded to reach its dataset.
                    if (inDatasetParam is DELasDataset)
                    {
                        lasDatasetPath = ((IDataElement)inDatasetParam).CatalogPath;
                        lasDataset = new LasDatasetClass();
                        lasDataset.Init(lasDatasetPath);
                    }
                    else
                    {
                        ILasDatasetLayer inLasDatasetLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(inDatasetParam);
                        lasDataset = inLasDatasetLayer.Dataset;
                        // The layer wrapper is released once its dataset reference is taken; the
                        // dataset itself is kept for the scan.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(inLasDatasetLayer);
                    }
                    // Set at most once; the extension test below stops running after the first
                    // zLAS file is seen.
                    bool zLASFilesReferenced = false;
                    for (int f = 0; f < lasDataset.FileCount; f++)
                    {
                        ESRI.ArcGIS.GeoDatabaseExtensions.ILasFile curLasFile = lasDataset.get_File(f);
                        bool bIsFileMissing = curLasFile.IsFileMissing;

                        // The comparison ignores case, so "a.zlas" and "A.ZLAS" both match.
                        if (!zLASFilesReferenced && string.Compare(Path.GetExtension(curLasFile.Name), ".ZLAS", true) == 0)
                        {
                            zLASFilesReferenced = true;
                        }

                        // The file object is released before the missing check, which uses the
                        // flag copied beforehand.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(curLasFile);


                        // The first missing file adds one error and ends the scan, so files after
                        // it are not looked at for the zLAS warning.
                        if (bIsFileMissing)
                        {
                            ((IGPMessageManager)m_GPUtilities).SetMessageText(
                              esriGPMessageType.esriGPMessageTypeError,
                              152,
                              "Input LAS Dataset is invalid. At least one LAS file is missing.",
                              0,
                              Messages);
                            break;
                        }
                    }
                    // The warning can appear along with the missing-file error when a zLAS file
                    // came before the missing one.
                    if (zLASFilesReferenced)
                    {
                        ((IGPMessageManager)m_GPUtilities).SetMessageText(
                             esriGPMessageType.esriGPMessageTypeWarning,
                             152,
                             "One or more zLAS files are referenced. These will only be copied. They won't be filtered, clipped, or projected.",
                             0,
                             Messages);
                    }
                }

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Reads the parameters by index, builds the point filter and a spatial limit, counts the
        /// files that touch the limit, then exports or copies each one and releases the COM objects
        /// in the finally block.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel trackCancel, IGPEnvironmentManager envMgr, IGPMessages message)
        {

            // Look up the input parameter using the *index* of the parameter.  It's the same index number used in ParameterInfo[].
            IGPParameter inputParam = (IGPParameter)paramvalues.get_Element(0);   // input las dataset or las dataset layer
            IGPValue inDatasetParam = m_GPUtilities.UnpackGPValue(inputParam);
            IGPParameter folderParam = (IGPParameter)paramvalues.get_Element(1);  // folder
            IGPValue folderParamVal = m_GPUtilities.UnpackGPValue(folderParam);
            IGPParameter pActionParam = (IGPParameter)paramvalues.get_Element(2);      // action 
            IGPValue actionValue = m_GPUtilities.UnpackGPValue(pActionParam);
            IGPParameter pCoordSysParam = (IGPParameter)paramvalues.get_Element(3);   // coord_sys
            IGPValue CoordSysParamVal = m_GPUtilities.UnpackGPValue(pCoordSysParam);
            IGPParameter pAppendText = (IGPParameter)paramvalues.get_Element(4);  // append_string
            IGPValue AppendTextVal = m_GPUtilities.UnpackGPValue(pAppendText);
            IGPParameter pDropVLRaram = (IGPParameter)paramvalues.get_Element(5);      // drop_vlrs 
            IGPValue DropVLRsParamVal = m_GPUtilities.UnpackGPValue(pDropVLRaram);
            IGPParameter pFcParam = (IGPParameter)paramvalues.get_Element(6);      // extraction_boundary 
            IGPValue FcParamVal = m_GPUtilities.UnpackGPValue(pFcParam);
            IGPParameter pExportEntireFilesParam = (IGPParameter)paramvalues.get_Element(7);  // export_entire_files
            IGPValue ExportEntireFilesParamVal = m_GPUtilities.UnpackGPValue(pExportEntireFilesParam);
            IGPParameter pCalcStatsParam = (IGPParameter)paramvalues.get_Element(8);  // calc_stats
            IGPValue CalcStatsParamVal = m_GPUtilities.UnpackGPValue(pCalcStatsParam);

            // Holds 1 for leave unchanged, 2 for assign and 3 for project; the export branch below
            // picks the Export arguments from it.
            int convtype;
            string outputfolder;
            string prefix = "";
            string outfile;
            bool clipToGeometry;
            bool dropvlrs;
            bool calcstats;

            // Data
            ILasDataset inLasDataset = null;
            ILasFilter lasFilter = null;
            ISpatialReference sr = null;
            IFeatureClass extractFC = null;
            IQueryFilter querypolys = null;
            IPolygon polyout = null;

            // Extent stuff
            IGPEnvironment byExtent = null;
            IGPExtent gpext = null;
            IEnvelope envExtent = null;
            IEnvelope theExtent = null;
            IGeometry geometry = null;

            // Checks
            bool noSpatialLimit = true;
            // Marks that a specific error was already added, so the catch block does not add a
            // second, generic one.
            bool errorAlreadyReported = false;

            IProgressor pProgressor = null;

            try
            {

                // open source LAS dataset and make the LasFilter object
                if (inDatasetParam is DELasDataset)
                {
                    // A dataset path gets a new default filter, while a layer's filter is cloned
                    // below so the layer's point filtering applies without the area of interest
                    // set later changing the layer itself.
                    inLasDataset = (ILasDataset)m_GPUtilities.OpenDataset(inDatasetParam);
                    lasFilter = new LasFilterClass();
                }
                else
                {

                    ILasDatasetLayer inLasDatasetLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(inDatasetParam);
                    inLasDataset = inLasDatasetLayer.Dataset;
                    lasFilter = inLasDatasetLayer.Filter.Clone();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(inLasDatasetLayer);
                }


                // get the output folder
                outputfolder = folderParamVal.GetAsText();

                // get the conversion action
                if (actionValue.GetAsText().Equals("0"))
                {
                    // Any action text other than "0" or "1" falls to convtype 3, project.
                    convtype = 1;
                }
                else if (actionValue.GetAsText().Equals("1"))
                {
                    convtype = 2;
                }
                else
                {
                    convtype = 3;
                }

                // check if append string param is empty
                if (!string.IsNullOrEmpty(AppendTextVal.GetAsText()))
                {
                    // With empty append text the prefix stays "", so outputs keep the input base
                    // name and getOutFileName adds " (2)" and up if that name already exists.
                    prefix = AppendTextVal.GetAsText();
                }

                // get the new spatial reference if it exists
                if (!string.IsNullOrEmpty(CoordSysParamVal.GetAsText()))
                {
                    // sr stays null when no coordinate system was given, which the assign/project
                    // check below reports as an error.
                    sr = ((IGPCoordinateSystem)CoordSysParamVal).SpatialReference;
                }


                // check drop vlrs 
                dropvlrs = ((IGPBoolean)DropVLRsParamVal).Value;

                // check extract feature class 
                if (!FcParamVal.IsEmpty())
                {
                    // A feature class opened directly has no query filter, so every feature is
                    // read; a layer is decoded into its class plus a query filter that the Search
                    // below applies.
                    if (FcParamVal is DEFeatureClass)
                    {
                        extractFC = (IFeatureClass)m_GPUtilities.OpenDataset(FcParamVal);
                    }
                    else
                    {
                        m_GPUtilities.DecodeFeatureLayer(FcParamVal, out extractFC, out querypolys);
                    }

                }


                // When "Export entire files" is checked, clipToGeometry
                // is false and the filter gets no area of interest, so each intersecting file is
                // exported whole. When it is unchecked, points are clipped to the geometry.
                clipToGeometry = !((IGPBoolean)ExportEntireFilesParamVal).Value;

                calcstats = ((IGPBoolean)CalcStatsParamVal).Value;

                // check the processing extent. 
                byExtent = envMgr.FindEnvironment("extent");
                // The extent environment is read even when a boundary is given, because the
                // boundary union is later intersected with it.
                IGPValue pGPExtentEnv = byExtent.Value;

                if (pGPExtentEnv is IGPExtent)
                {

                    gpext = (IGPExtent)pGPExtentEnv;
                    envExtent = gpext.GetExtent(out ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum extenttype);

                    // Only an explicit extent value with non-empty text sets a limit; other extent
                    // kinds leave theExtent null and noSpatialLimit true.
                    if (extenttype == ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum.esriGPExtentValue &&
                        !(((IGPValue)gpext).GetAsText().Equals("")))
                    {
                        // A new envelope is filled with just the X and Y bounds, so the Z and M
                        // range and the spatial reference of the environment extent are not
                        // carried over.
                        theExtent = new Envelope();
                        theExtent.XMin = envExtent.XMin;
                        theExtent.XMax = envExtent.XMax;
                        theExtent.YMin = envExtent.YMin;
                        theExtent.YMax = envExtent.YMax;
                        // noSpatialLimit turns false as soon as any spatial limit exists. From
                        // then on, the counting loop and the export loop test each file's extent
                        // against geometry instead of taking every file.
                        noSpatialLimit = false;
                    }
                }
                else if (pGPExtentEnv is GPEnvelope)
                {
                    ESRI.ArcGIS.Geometry.IEnvelope retEnvelope;
                    ESRI.ArcGIS.Geoprocessing.esriGPExtentEnum retExtentEnum;

                    // An envelope-valued environment is read through the utilities; a null result
                    // leaves no extent limit.
                    retEnvelope = ((IGPUtilities2)m_GPUtilities).GetExtent(pGPExtentEnv, out retExtentEnum);
                    if (retEnvelope != null)
                    {
                        theExtent = new Envelope();
                        theExtent.XMin = retEnvelope.XMin;
                        theExtent.XMax = retEnvelope.XMax;
                        theExtent.YMin = retEnvelope.YMin;
                        theExtent.YMax = retEnvelope.YMax;

                        noSpatialLimit = false;
                    }
                }

                if (extractFC != null)
                {
                    // The recycling cursor reuses feature objects, which is why the first shape is
                    // cloned below rather than kept directly.
                    IFeatureCursor polyCursor = extractFC.Search(querypolys, true);
                    IFeature feature = polyCursor.NextFeature();
                    ITopologicalOperator top = null;
                    while (feature != null)
                    {
                        IGeometry curShape = feature.Shape;
                        if (top == null)
                        {
                            // The first shape is cloned to seed the union so the cursor's next row
                            // cannot overwrite it.
                            polyout = (IPolygon)((IClone)curShape).Clone();
                            top = (ITopologicalOperator)polyout;
                        }
                        else
                        {
                            // Each later shape is unioned into the running polygon; three boundary
                            // polygons end as one polygon covering all three.
                            polyout = (IPolygon)(top.Union(curShape));
                            top = (ITopologicalOperator)polyout;
                        }
                        feature = polyCursor.NextFeature();
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(polyCursor);
                    // When both a boundary and an extent exist, the spatial limit becomes their
                    // overlap, clipped to 2D.
                    if (top != null && theExtent != null)
                    {
                        polyout = (IPolygon)top.Intersect((IGeometry)theExtent, esriGeometryDimension.esriGeometry2Dimension);
                    }

                    geometry = polyout;
                    // A boundary parameter always turns the spatial limit on, even when there is
                    // no extent.
                    noSpatialLimit = false;
                }
                else
                {
                    // Without a boundary the limit is the extent envelope, or null when no extent
                    // was set, in which case noSpatialLimit is still true.
                    geometry = theExtent;
                }

                // An area of interest of null means no spatial clipping by the filter. File
                // selection further down still uses the geometry whenever noSpatialLimit is
                // false.
                if (clipToGeometry == false)
                {
                    lasFilter.AreaOfInterest = null;
                }
                else
                {
                    lasFilter.AreaOfInterest = geometry;
                }

                // Assign and project both need a target system, while leave unchanged passes null
                // to Export.
                if (convtype == 2 || convtype == 3)
                {
                    // since we wont actually know if it's a valid or unkown coord sys, we check
                    // to see if sr is null. 
                    if (sr == null)
                    {
                        errorAlreadyReported = true;
                        message.AddError(100, "Cannot assign or project. Coordinate System is either empty or invalid.");
                        // The empty exception only carries control to the catch block, which
                        // rethrows after the error above is in the messages.
                        throw new Exception();
                    }
                }

                // get number of files to process loop goes through
                // includes extra check to see if file extents completely outside processing extent
                int NFilesToProcess = 0;
                // With no limit every file counts; otherwise only files whose extent is not
                // disjoint from the geometry, so touching files count too.
                if (noSpatialLimit == true)
                {
                    NFilesToProcess = inLasDataset.FileCount;
                }
                else
                {
                    for (int i = 0; i < inLasDataset.FileCount; i++)
                    {
                        ESRI.ArcGIS.GeoDatabaseExtensions.ILasFile curLasFile = inLasDataset.get_File(i);
                        ESRI.ArcGIS.Geometry.IEnvelope theEnv = curLasFile.Extent;
                        IRelationalOperator curenv = (IRelationalOperator)theEnv;

                        if (!(curenv.Disjoint(geometry)))
                        {
                            NFilesToProcess++;
                        }
                        // Both the extent envelope and the file are released each pass, since this
                        // loop runs over every file in the dataset.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(theEnv);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(curLasFile);
                    }
                }


                // The range equals the counted files, so "Working on file n of N" ends at N when
                // the export loop picks the same files.
                pProgressor = trackCancel.Progressor;
                ((IStepProgressor)pProgressor).StepValue = 1;
                ((IStepProgressor)pProgressor).MaxRange = NFilesToProcess;
                pProgressor.Show();

                // files processed counter
                int nprocessed = 0;

                // open output las dataset
                ILasDatasetEdit outLasDataset = new LasDatasetClass();

                for (int i = 0; i < inLasDataset.FileCount; i++)
                {
                    ESRI.ArcGIS.GeoDatabaseExtensions.ILasFile curLasFile = inLasDataset.get_File(i);

                    // The same not-disjoint test as the counting loop, so the files exported match
                    // the files counted.
                    IRelationalOperator curEnv = (IRelationalOperator)curLasFile.Extent;

                    // check if file intersects processing extent
                    if (noSpatialLimit == true || !(curEnv.Disjoint(geometry)))
                    {

                        nprocessed = nprocessed + 1;
                        pProgressor.Message = "Working on file " + nprocessed + " of " + NFilesToProcess + "...";
                        // get the full output filename including path
                        outfile = getOutFileName(curLasFile.Name, prefix, outputfolder);

                        // zLAS files skip Export and are copied, so the filter, clipping, VLR and
                        // coordinate system settings do not apply to them.
                        if (Path.GetExtension(outfile).ToUpper() != ".ZLAS")
                        {

                            // run LasConversion. No progress bar so need for input tracker
                            if (convtype == 1)
                            {
                                // Passing null as the spatial reference keeps each file's own
                                // coordinate system.
                                inLasDataset.Export(null, i, (ILasPointFilter)lasFilter, outfile, null, false, dropvlrs);

                            }
                            else if (convtype == 2)
                            {
                                // Assign passes sr with the flag false, and project below passes
                                // sr with the flag true.
                                inLasDataset.Export(null, i, (ILasPointFilter)lasFilter, outfile, sr, false, dropvlrs);

                            }
                            else
                            {
                                inLasDataset.Export(null, i, (ILasPointFilter)lasFilter, outfile, sr, true, dropvlrs);
                            }

                            // calc stats on the file if it was set to
                            if (calcstats)
                            {
                                // no progress bar so wont need trackCancel until it's time to remove the file from the dataset
                                outLasDataset.AddFile(outfile);
                                // Adding the file and removing it again right after keeps the
                                // holder empty, so index 0 always refers to the file just written.
                                outLasDataset.CalculateFileStatistics(null, 0);
                                outLasDataset.RemoveFile(0);

                            }
                        }
                        else
                        {
                            // It's a zlas file. nothing to do but to copy it
                            System.IO.File.Copy(curLasFile.Name, outfile);
                        }

                                             
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(curLasFile);
                        // The progressor steps once per processed file, in step with
                        // NFilesToProcess.
                        pProgressor.Step();

                        // Cancellation is checked only after a file has been processed; files
                        // outside the limit are skipped without a check.
                        if (!trackCancel.Continue())
                        {
                            break;
                        }
                    }
                    
                }
            
                System.Runtime.InteropServices.Marshal.ReleaseComObject(outLasDataset);

                return;

            }
            catch (Exception e)
            {
                // Adds the exception text unless a specific error was already written for this
                // failure.
                if (!errorAlreadyReported)
                {
                    message.AddError(100, e.Message);
                }

                // A new empty exception tells the framework the run failed, while the detail stays
                // in message.
                throw new Exception();
            }
            finally
            {
                // Release all resources in the finally block to avoid
                // a lock on the data store

                if (sr != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(sr);
                }

                if (lasFilter != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(lasFilter);
                    // Set to null so the second lasFilter check at the end of the block does not
                    // release it again.
                    lasFilter = null;
                }

                if (pProgressor != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pProgressor);
                }

                if (byExtent != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(byExtent);
                }

                if (gpext != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(gpext);
                }

                if (envExtent != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(envExtent);
                }

                if (geometry != null)
                {
                    // geometry is either the boundary polygon or the extent envelope, whichever
                    // became the spatial limit.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(geometry);
                }

                if (inLasDataset != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(inLasDataset);
                }

                if (lasFilter != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(lasFilter);
                }
            }
        }

        /// <summary>
        /// Builds "name + appendString + extension" inside outputFolder and, if that exists, tries
        /// " (2)", " (3)" and so on until a free name turns up.
        /// </summary>
        public static string getOutFileName(string inLasFileName, string appendString, string outputFolder)
        {
            string fullOutputFilename;
            string outFileNamePart;
            string oldFileExt;

            // Numbering starts at 2 because the first candidate, without a number, counts as the
            // first copy.
            int unique_extender = 2;

            // split the old filename into name/path and extension
            outFileNamePart = Path.GetFileNameWithoutExtension(inLasFileName);
            oldFileExt = Path.GetExtension(inLasFileName);

            // build initial output filename
            fullOutputFilename = Path.Combine(outputFolder, outFileNamePart + appendString + oldFileExt);

            // keep building new filenames until we find one that doesn't exist yet
            if (File.Exists(fullOutputFilename))
            {
                while (true)
                {
                    // With "tile1.las", "_exported" and both "tile1_exported.las" and
                    // "tile1_exported (2).las" present, this returns "tile1_exported (3).las".
                    fullOutputFilename = Path.Combine(outputFolder, outFileNamePart + appendString + " (" + unique_extender + ")" + oldFileExt);

                    if (!File.Exists(fullOutputFilename))
                    {
                        break;
                    }
                    else
                    {
                        unique_extender++;
                    }
                }
            }
            return fullOutputFilename;
        }

        public IName FullName
        {
            get
            {
                // The factory maps m_ToolName to this tool's function name object.
                IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();
                return (IName)functionFactory.GetFunctionName(m_ToolName);
            }
        }

        public object GetRenderer(IGPParameter pParam)
        {
            // Returning null leaves parameter drawing to the framework's default.
            return null;
        }

        public int HelpContext
        {
            get { return 0; }
        }

        public string HelpFile
        {
            get { return ""; }
        }

        public bool IsLicensed()
        {

            // Stays false when no product level listed below has 3D Analyst available, so the tool
            // reports as unlicensed.
            bool isValid = false;

            esriLicenseStatus requestedStatus = esriLicenseStatus.esriLicenseAvailable;

            // The product levels are tried from Advanced down to ArcServer, and only the first one
            // with 3D Analyst available is initialized and used for checkout.
            IAoInitialize aoi = new AoInitializeClass();

            // Try to check out 3D Analyst with the first available product

            // check Desktop ArcInfo availability
            if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == requestedStatus)
            {
                // The statuses returned by Initialize and CheckOutExtension are not checked;
                // isValid rests only on the availability test.
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isValid = true;
            }
            // check Desktop ArcEditor availability
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == requestedStatus)
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isValid = true;
            }
            // Check Desktop ArcView availability.
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == requestedStatus)
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isValid = true;
            }
            // check ArcEngine availability
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == requestedStatus)
            {

                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isValid = true;
            }
            // check ArcEngine GeoDB availability
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == requestedStatus)
            {

                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isValid = true;
            }
            // check ArcServer availability
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == requestedStatus)
            {

                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                isValid = true;
            }
            return isValid;

        }

        public string MetadataFile
        {
            get
            {
                //Set to directory where the dll is located
                string pathToMetafile = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // The metadata XML is resolved beside the loaded assembly, wherever that assembly
                // was installed.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pathToMetafile), m_metadatafile);
            }
        }

        public UID DialogCLSID
        {
            // A null CLSID leaves the framework to show its standard tool dialog.
            get { return null; }
        }




        #endregion
    }
}
