/*
 * Copies the points of a LAS dataset into new LAS files, giving each point the red, green, blue
 * and optional near-infrared values of the raster pixel beneath it. The host calls ParameterInfo
 * to learn the thirteen user parameters and one derived output. While the user edits them, it
 * calls Validate, which chains UpdateParameters, the framework's internal check and
 * UpdateMessages. Execute then selects tiles that overlap both the processing extent and the
 * raster, and streams each tile's points in batches through one writer that InitWriter
 * reconfigures per tile. It can also register the outputs in a new LAS dataset and compute
 * statistics. Execute reads parameters purely by position, so the order built in ParameterInfo is
 * part of the contract.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.GeoDatabaseExtensions;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Geoprocessing tool class exposed to the host through IGPFunction2; the host creates it and
    /// drives all of its work through the interface members below.
    /// </summary>
    public class ColorizeLASFunction : IGPFunction2
    {
        /// <summary>
        /// Parameter list built once by Validate from ParameterInfo and reused on later validations
        /// as the template passed to InternalValidate.
        /// </summary>
        private IArray m_Parameters;
        /// <summary>
        /// Shared helper used to unpack parameter values, open datasets, decode layers and, through
        /// a cast, to set validation messages.
        /// </summary>
        private IGPUtilities m_GPUtilities;
        /// <summary>
        /// Tool name returned by Name and looked up by FullName in the function factory, so both
        /// must agree with the factory's entry.
        /// </summary>
        private string m_ToolName = "ColorizeLAS";
        /// <summary>
        /// Metadata file name that MetadataFile resolves in the directory of the executing
        /// assembly.
        /// </summary>
        private string m_metadatafile = "ColorizeLAS.xml";
        private string SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";

        public ColorizeLASFunction()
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
            get { return "Colorize LAS"; }
        }

        /// <summary>
        /// Reads the parameters by position, colours every selected tile into its own output file,
        /// then optionally builds a LAS dataset and statistics. Every COM object it creates is
        /// released in the finally block, including when an exception is thrown.
        /// </summary>
        public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            // Positions follow ParameterInfo: 0 LAS input, 1 raster, 2 output folder, 3 to 5
            // red/green/blue bands, 6 NIR band, 7 name suffix, 8 output LAS dataset, 9 rearrange,
            // 10 zLAS output, 11 statistics, 12 export entire files; the derived folder at 13 is
            // not read.
            IGPParameter gpParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue gpValue = m_GPUtilities.UnpackGPValue(gpParam);
            IGPParameter gpParam2 = (IGPParameter)paramvalues.get_Element(1);
            IGPValue gpValue2 = m_GPUtilities.UnpackGPValue(gpParam2);
            IGPParameter gpParam3 = (IGPParameter)paramvalues.get_Element(2);
            IGPValue rgbFolder = m_GPUtilities.UnpackGPValue(gpParam3);
            IGPParameter gpParam4 = (IGPParameter)paramvalues.get_Element(3);
            IGPValue gpValue4 = m_GPUtilities.UnpackGPValue(gpParam4);
            IGPParameter gpParam5 = (IGPParameter)paramvalues.get_Element(4);
            IGPValue gpValue5 = m_GPUtilities.UnpackGPValue(gpParam5);
            IGPParameter gpParam6 = (IGPParameter)paramvalues.get_Element(5);
            IGPValue gpValue6 = m_GPUtilities.UnpackGPValue(gpParam6);
            IGPParameter gpParam7 = (IGPParameter)paramvalues.get_Element(6);
            IGPValue gpValue7 = m_GPUtilities.UnpackGPValue(gpParam7);
            IGPParameter gpParam8 = (IGPParameter)paramvalues.get_Element(7);
            IGPValue gpValue8 = m_GPUtilities.UnpackGPValue(gpParam8);
            IGPParameter gpParam9 = (IGPParameter)paramvalues.get_Element(8);
            IGPValue gpValue9 = m_GPUtilities.UnpackGPValue(gpParam9);
            IGPParameter gpParam10 = (IGPParameter)paramvalues.get_Element(9);
            IGPValue gpValue10 = m_GPUtilities.UnpackGPValue(gpParam10);
            IGPParameter gpParam11 = (IGPParameter)paramvalues.get_Element(10);
            IGPValue gpValue11 = m_GPUtilities.UnpackGPValue(gpParam11);
            IGPParameter gpParam12 = (IGPParameter)paramvalues.get_Element(11);
            IGPValue gpValue12 = m_GPUtilities.UnpackGPValue(gpParam12);
            IGPParameter gpParam13 = (IGPParameter)paramvalues.get_Element(12);
            IGPValue gpValue13 = m_GPUtilities.UnpackGPValue(gpParam13);

            // local variables
            ILasDataset lasDS = null;
            ILasWriter lasWriter = null;
            ILasFilter lasFilter = null;
            ILasDataset outLasDS = null;
            ILasDatasetEdit outLasDSEdit = null;
            ILasDataset outLasDS2 = null;
            ILasDatasetEdit outLasDSEdit2 = null;
            IRaster2 inRaster = null;
            IEnvelope rasExt = null;
            IGPExtent inGpExtent = null ;
            IEnvelope clientEnv = null ;
            IEnvelope dsExt = null ;
            IEnvelope procEnv = null ;
            IEnvelope aoiEnvelope = new EnvelopeClass() ;
            esriGPExtentEnum extentEnum ;
            IGPValue extentValue ;
            IArray lasPntInfos = new ArrayClass();
            IProgressor progressor = null;
            ILasFile lasFile = null;
            ILongArray fileIds = new LongArrayClass();
            IXyzArray pointLocations = new XyzArrayClass();
            ILongArray codeArray = new LongArrayClass();
            ILongArray intensityArray = new LongArrayClass();
            IRgbArray rgbArray = new RgbArrayClass();
            ILongArray nirArray = new LongArrayClass();
            // Empty buffer passed by reference to AddPoints in place of extra per-point bytes.
            byte[] dummyByteArr = new byte[0];
            // Band indices start at -1; nir stays -1 when no NIR band is given, and that value is
            // what later turns hasNIR off.
            int red = -1;
            int green = -1;
            int blue = -1;
            int nir = -1;
            int numFilesToProcess = 0;
            // Number of reusable point-info objects placed in lasPntInfos, which caps how many
            // points one NextLasInfo call can return.
            int lasBlockSize = 5000;
            string outLasFileName = "" ;
            string appendString = "" ;
            string folderName = "" ;
            string outLasdName = "" ;
            string outFolier = "" ;
            bool rearrange = true;
            bool zlasOut = false;
            bool calcStat = true;
            bool exportAll = false;
            // True means each tile is cut down to the processing extent; it is set from the
            // inverse of the export-entire-files parameter.
            bool clipToExtent = true;
            bool cancel = false;
            try
            {
                // The input may arrive as a dataset element or as a layer; a layer is decoded and
                // only its dataset is kept.
                if (gpValue is DELasDataset)
                    lasDS = (ILasDataset)m_GPUtilities.OpenDataset(gpValue);
                else
                {
                    ILasDatasetLayer lasLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gpValue);
                    lasDS = lasLayer.Dataset;
                    Marshal.ReleaseComObject(lasLayer);
                }

				// The raster likewise may be a dataset, from which a default raster is created, or
				// a layer whose raster is taken.
				if(gpValue2 is DERasterDataset)
					inRaster = (IRaster2)((IRasterDataset)m_GPUtilities.OpenDataset(gpValue2)).CreateDefaultRaster();
				else
				{
					IRasterLayer rasterLayer = (IRasterLayer)m_GPUtilities.DecodeLayer(gpValue2);
					inRaster = (IRaster2)rasterLayer.Raster;
					Marshal.ReleaseComObject(rasterLayer);
				}
                // The raster extent is used twice: to skip tiles that miss the raster entirely and
                // to drop single points that fall outside it.
                rasExt = ((IRasterProps)inRaster).Extent;

                folderName = rgbFolder.GetAsText();

                // The band parameters are 1-based and their domain forbids values below 1, so
                // subtracting one gives a 0-based band index; the default red 1, green 2, blue 3
                // become bands 0, 1 and 2.
                red = ((IGPLong)gpValue4).Value - 1;
                green = ((IGPLong)gpValue5).Value - 1;
                blue = ((IGPLong)gpValue6).Value - 1;
                if (!gpValue7.IsEmpty())
                    nir = ((IGPLong)gpValue7).Value - 1;
                // An empty suffix leaves appendString as "", so output names keep the input tile
                // name unchanged.
                if(!String.IsNullOrEmpty(gpValue8.GetAsText()))
					appendString = gpValue8.GetAsText();

                rearrange = ((IGPBoolean)gpValue10).Value;
                zlasOut = ((IGPBoolean)gpValue11).Value;
                calcStat = ((IGPBoolean)gpValue12).Value;
                // The parameter asks for entire files, so clipping is its negation: checked means
                // whole tiles are written, unchecked means points are limited to the processing
                // extent.
                clipToExtent = !((IGPBoolean)gpValue13).Value;
                // The output LAS dataset is optional; when given, its name gets .lasd if it has no
                // extension, e.g. "colored" becomes "colored.lasd", and its folder is kept for the
                // final SaveAs.
                if(!gpParam9.Value.IsEmpty())
                {
                    IDataElement outLasdElement = gpValue9 as IDataElement;
                    outLasdName = outLasdElement.Name;
                    if(!System.IO.Path.HasExtension(outLasdName))
                        outLasdName = System.IO.Path.ChangeExtension(outLasdName, ".lasd");
                    outFolier = outLasdElement.GetPath();
                    outLasDS = new LasDataset();
                    outLasDSEdit = (ILasDatasetEdit)outLasDS;
                }
                // Statistics need a LAS dataset to run on, so without a requested output one a
                // temporary dataset is built just to hold the new files.
                if(calcStat && outLasDS == null)
                {
                    outLasDS2 = new LasDataset();
                    outLasDSEdit2 = (ILasDatasetEdit)outLasDS2;
                }
                // The extent environment can come back in two forms, and each is reduced to a
                // plain envelope of XY bounds in procEnv.
                extentValue = envMgr.FindEnvironment("extent").Value;
                if (extentValue is IGPExtent)
                {
                    inGpExtent = (IGPExtent)extentValue;
                    clientEnv = inGpExtent.GetExtent(out extentEnum);
                    // Only an explicit extent value with non-blank text is used; any other extent
                    // setting leaves procEnv null.
                    if (extentEnum == esriGPExtentEnum.esriGPExtentValue
                        && !((IGPValue)inGpExtent).GetAsText().Equals(""))
                    {
                        // Only the four XY bounds are copied into a new envelope, so the tile and
                        // clip tests below work purely in plan view.
                        procEnv = new EnvelopeClass();
                        procEnv.XMin = clientEnv.XMin;
                        procEnv.XMax = clientEnv.XMax;
                        procEnv.YMin = clientEnv.YMin;
                        procEnv.YMax = clientEnv.YMax;
                    }
                }
                else if (extentValue is GPEnvelope)
                {
                    IEnvelope clientEnv2;
                    esriGPExtentEnum extentEnum2;
                    clientEnv2 = ((IGPUtilities2)m_GPUtilities).GetExtent(extentValue, out extentEnum2);
                    if (clientEnv2 != null)
                    {
                        procEnv = new EnvelopeClass();
                        procEnv.XMin = clientEnv2.XMin;
                        procEnv.XMax = clientEnv2.XMax;
                        procEnv.YMin = clientEnv2.YMin;
                        procEnv.YMax = clientEnv2.YMax;
                    }
                }
                // With no processing extent the dataset's full extent is used, so every tile
                // touching the raster is processed.
                if (procEnv == null)
                    dsExt = lasDS.Extent;
                else
                    dsExt = procEnv;

				// First pass only counts qualifying tiles to size the progressor; it must use the
				// same test as the second loop so that "file n of m" stays consistent.
				for (int i = 0; i < lasDS.FileCount; i++)
                {
                    lasFile = lasDS.get_File(i);
                    IRelationalOperator relOp = (IRelationalOperator)lasFile.Extent;
                    if(exportAll || (!relOp.Disjoint(dsExt) && !relOp.Disjoint(rasExt)))
                    {
                        numFilesToProcess++;
                    }
  
                }
                progressor = TrackCancel.Progressor;
                IStepProgressor stepProg = (IStepProgressor)progressor;
                stepProg.StepValue = 1;
                stepProg.MaxRange = numFilesToProcess;
                progressor.Show();
                // One writer object serves every tile: InitWriter points it at a new file each
                // time and Finalize closes that file.
                lasWriter = new LasWriterClass();
                //initialize las point block array
				for (int i = 0; i < lasBlockSize; i++)
                {
                    ILasPointInfo p = new LasPointInfoClass();
                    lasPntInfos.Add(p);
                }
                
                lasFilter = new LasFilterClass();

				ILasPointCloud2 ptCloud2 = (ILasPointCloud2)lasDS;
                int processedFiles = 0;
				for (int i = 0; i < lasDS.FileCount; i++)
                {
                    lasFile = lasDS.get_File(i);
					IEnvelope fileExt =  lasFile.Extent;
                    IRelationalOperator relOp = (IRelationalOperator)fileExt;
                    if(exportAll || (!relOp.Disjoint(dsExt) && !relOp.Disjoint(rasExt)))
                    {
                        processedFiles++;
                        progressor.Message = "Processing file " + processedFiles + " of " + numFilesToProcess + "...";
	                    // Output name is the input file name in the output folder, forced to .las,
	                    // plus the suffix; e.g. "tile01.zlas" with "_colorized" becomes
	                    // "tile01_colorized.las" in that folder.
	                    outLasFileName =  System.IO.Path.GetFileName(lasFile.Name);
                        outLasFileName = System.IO.Path.Combine(folderName, outLasFileName);
                        if(System.IO.Path.GetExtension(outLasFileName) == ".zlas")
                            outLasFileName = System.IO.Path.ChangeExtension(outLasFileName,".las");
	                    if (appendString != "")
	                    {
		                    string outBaseName = System.IO.Path.GetFileNameWithoutExtension(outLasFileName);
		                    string outExtension = System.IO.Path.GetExtension(outLasFileName);
		                    outLasFileName = System.IO.Path.Combine(folderName, outBaseName + appendString + outExtension);
	                    }
                        IEnvelope ptExt = null;
                        // NIR is written only when a NIR band was supplied; this flag picks the
                        // point format, LAS version and AddPoints overload for the whole tile.
                        bool hasNIR = nir == -1 ? false : true;
                        // Overwrite is passed as false, so an existing output file with the same
                        // name is not replaced.
                        InitWriter(lasWriter, lasDS, i, outLasFileName, rearrange, zlasOut, hasNIR, false);
                        // create area of interest only if we dont want the whole tile(s) exported
                        if (!clipToExtent)
                            ptExt = fileExt;
                        else
                        {
                            // The clip box is the overlap of the processing extent and the tile;
                            // e.g. an extent with X 0 to 100 and a tile with X 50 to 150 give X 50
                            // to 100.
                            ptExt = (IEnvelope)((IClone)dsExt).Clone();
                            if (ptExt.XMin < fileExt.XMin)
                                ptExt.XMin = fileExt.XMin;
                            if (ptExt.YMin < fileExt.YMin)
                                ptExt.YMin = fileExt.YMin;
                            if (ptExt.XMax > fileExt.XMax)
                                ptExt.XMax = fileExt.XMax;
                            if (ptExt.YMax > fileExt.YMax)
                                ptExt.YMax = fileExt.YMax;
                        }
                        
                        // The single aoiEnvelope is reused for every tile, so coordinates are
                        // copied into it rather than assigning ptExt itself.
                        aoiEnvelope.PutCoords(ptExt.XMin, ptExt.YMin, 
                            ptExt.XMax, ptExt.YMax);
						lasFilter.AreaOfInterest = aoiEnvelope;
						//execute the GetLasPoints / and get the stuff out of it and pass it into the lasWriter

						fileIds.RemoveAll();
                        fileIds.Add(i);
                        IEnumLasPoint ptEnum = ptCloud2.GetLasPointsExt(null, fileIds, (ILasPointFilter)lasFilter, 1, 1);

						int ptCount = 0;
						// Each call fills up to lasBlockSize entries and reports how many are
						// valid in ptCount; the loop ends when a call returns zero.
						ptEnum.NextLasInfo(lasPntInfos, out ptCount) ;
						while (ptCount > 0)
						{
							for (int j = 0; j < ptCount ; j++)
							{
								ILasPointInfo p = (ILasPointInfo) lasPntInfos.get_Element(j);
								WKSPointZ wksPnt = p.WksLocation;
								// Points in the tile but beyond the raster edges are dropped, so a
								// tile that only partly overlaps the raster yields fewer output
								// points than it has.
								if (wksPnt.X < rasExt.XMin || wksPnt.Y < rasExt.YMin || wksPnt.X > rasExt.XMax || wksPnt.Y > rasExt.YMax)
									continue;
								int c;
								int r;
								// Converts map coordinates to the raster column and row, which
								// GetPixelValue needs together with the 0-based band index.
								inRaster.MapToPixel(wksPnt.X, wksPnt.Y, out c, out r);
								RGB32 color;
								// Pixel values are converted to int whatever the raster's pixel
								// type, and that value is stored in the colour unscaled.
								object pixVal = inRaster.GetPixelValue(red, c, r);
								color.Red = System.Convert.ToInt32(pixVal);
								pixVal = inRaster.GetPixelValue(green, c, r);
								color.Green = System.Convert.ToInt32(pixVal);
								pixVal = inRaster.GetPixelValue(blue, c, r);
								color.Blue = System.Convert.ToInt32(pixVal);
								if (hasNIR)
								{
									pixVal = inRaster.GetPixelValue(nir, c, r);
									int nirVal = System.Convert.ToInt32(pixVal);
                                    nirArray.Add(nirVal);
								}
								// Each accepted point adds exactly one entry to each parallel
								// array, and one NIR entry when hasNIR, so indexes line up when
								// handed to AddPoints.
								pointLocations.Add(ref wksPnt);
								codeArray.Add((int)(p.ClassCode));
								intensityArray.Add(p.Intensity);
								rgbArray.Add(ref color);

								// The buffers are flushed once they exceed 10000 points, i.e. at
								// the 10001st point, then cleared so memory stays bounded on large
								// tiles.
								if (pointLocations.Count > 10000)
								{
                                    if(!hasNIR)
									    lasWriter.AddPoints (pointLocations, intensityArray, codeArray, null, null, rgbArray, null, ref dummyByteArr);
                                    else
                                        lasWriter.AddPoints (pointLocations, intensityArray, codeArray, null, null, rgbArray, nirArray, ref dummyByteArr);
									pointLocations.RemoveAll();
									intensityArray.RemoveAll();
									codeArray.RemoveAll();
									rgbArray.RemoveAll();
									nirArray.RemoveAll();
								}
							}
							ptEnum.NextLasInfo(lasPntInfos, out ptCount) ;
						}

						// Add in any left over partial bulk set.
						if (pointLocations.Count > 0)
						{
                            if(!hasNIR)
							    lasWriter.AddPoints(pointLocations, intensityArray, codeArray, null, null, rgbArray, null, ref dummyByteArr);
                            else
                                lasWriter.AddPoints(pointLocations, intensityArray, codeArray, null, null, rgbArray, nirArray, ref dummyByteArr);
							pointLocations.RemoveAll();
							intensityArray.RemoveAll();
							codeArray.RemoveAll();
							rgbArray.RemoveAll();
                            nirArray.RemoveAll();
						}

						// Finish the LAS file.
						lasWriter.Finalize(true, false);

                        // When zLAS output was requested, the name is switched to .zlas so that
                        // the dataset registers the name of the compressed output.
                        if (zlasOut)
                            outLasFileName = System.IO.Path.ChangeExtension(outLasFileName,".zlas");
						if(outLasDS != null)
	                    	outLasDSEdit.AddFile(outLasFileName);
						// The temporary statistics dataset only gets files when output is not
						// zLAS, matching the statistics step below.
						if(calcStat && !zlasOut && outLasDS == null)
							outLasDSEdit2.AddFile(outLasFileName);
						stepProg.Step();
						// Cancellation is checked only after a tile has been finished, so the stop
						// never leaves a half-written file.
						if (!TrackCancel.Continue())
						    break;
                    }
                    // Tile extent and file are released for every index, including tiles that were
                    // skipped.
                    Marshal.ReleaseComObject(fileExt);
                    Marshal.ReleaseComObject(lasFile);
                }

				// Statistics run on the requested output dataset if present, otherwise on the
				// temporary one; with zLAS output this step is skipped.
				if (calcStat && !zlasOut)
                {
					ILongArray ptInfos;
                    if(outLasDS != null)
                        outLasDSEdit.CalculateStatistics(null, false, out ptInfos);
                    else
					    outLasDSEdit2.CalculateStatistics(null, false, out ptInfos);
                }

                // Saved without overwrite into the folder taken from the output parameter, after
                // all files and statistics have been added.
                if(outLasDS != null)
                    outLasDS.SaveAs(System.IO.Path.Combine(outFolier, outLasdName), false);

            }
            catch(Exception ex)
            {
                // The exception text is reported as a tool error, then a new exception is thrown
                // so the host treats the run as failed.
                if(!cancel)
                    Messages.AddError(100, ex.Message);
                throw new System.Exception();
            }
            finally
            {
                // Releases every COM object that was created; null checks cover failures before an
                // object was made.
                if (lasDS != null) Marshal.ReleaseComObject(lasDS);
                if (inRaster != null) Marshal.ReleaseComObject(inRaster);
                if (outLasDS != null) Marshal.ReleaseComObject(outLasDS);
                if (lasFilter != null) Marshal.ReleaseComObject(lasFilter);
                if (outLasDS2 != null) Marshal.ReleaseComObject(outLasDS2);
                if (lasWriter != null) Marshal.ReleaseComObject(lasWriter);
                if (fileIds != null) Marshal.ReleaseComObject(fileIds);
                if (lasPntInfos != null) Marshal.ReleaseComObject(lasPntInfos);
                if (pointLocations != null) Marshal.ReleaseComObject(pointLocations);
                if (codeArray != null) Marshal.ReleaseComObject(codeArray);
                if (intensityArray != null) Marshal.ReleaseComObject(intensityArray);
                if (rgbArray != null) Marshal.ReleaseComObject(rgbArray);
                if (nirArray != null) Marshal.ReleaseComObject(nirArray);
            }
        }

		/// <summary>
		/// Configures the shared writer for one output file, copying version-independent settings
		/// such as coordinate system, offsets and scales from the input tile.
		/// </summary>
		private void InitWriter(ILasWriter lasWriter, ILasDataset lasDS, int fileInx, string outFileName, bool rearrange, bool asZLas, bool hasNIR, bool overWrite)
		{
			ILasFile inLasFile = lasDS.get_File(fileInx);
			int major;
			int minor;
			inLasFile.GetVersion(out major, out minor);
			// The point format is raised to at least one that stores colour: e.g. formats 0 and 1
			// become 2 without NIR, and with NIR anything below 8, such as 3 or 6, becomes 8.
			int ptDataFormat = inLasFile.PointDataFormat;
			if (!hasNIR)
			{
				if (ptDataFormat < 2)
					ptDataFormat = 2;
			}
			else if (ptDataFormat < 8)
				ptDataFormat = 8;
			ILasHeaderInfo lasHeaderInfo = inLasFile.GetHeaderInfo();
			// A tile without its own coordinate system inherits the dataset's.
			ISpatialReference fileSpatialRef = inLasFile.SpatialReference;
			if(fileSpatialRef == null)
				fileSpatialRef = lasDS.SpatialReference;
			double xOffset;
			double yOffset;
			double zOffset;
			// Copying the input offsets and scale factors keeps coordinates quantised on the same
			// grid as the source tile.
			lasHeaderInfo.GetOffsets(out xOffset, out yOffset, out zOffset);
			double xScale;
			double yScale;
			double zScale;
			lasHeaderInfo.GetScaleFactors(out xScale, out yScale, out zScale);

			bool bStdGpsTime = lasHeaderInfo.IsStandardGpsTime;
			int sysId = 0;
            // LAS 1.3 is requested without NIR and 1.4 with NIR; under the LAS standard, point
            // format 8 is defined only from version 1.4.
            if(!hasNIR)
			    lasWriter.Init(null, fileSpatialRef, outFileName, overWrite, asZLas, rearrange, bStdGpsTime, 1, 3, ptDataFormat, sysId,
				    xOffset, yOffset, zOffset, xScale, yScale, zScale);
            else
                lasWriter.Init(null, fileSpatialRef, outFileName, overWrite, asZLas, rearrange, bStdGpsTime, 1, 4, ptDataFormat, sysId,
				    xOffset, yOffset, zOffset, xScale, yScale, zScale);
			// Fixed header identification values are written into every output file.
			UID uid = new UIDClass();
			uid.Value = "{8C2FA539-61F9-4844-868C-D124B01CF16F}";
			lasWriter.SetGUID(uid);
			lasWriter.SetGeneratingSoftware("ArcGIS");
			lasWriter.SetFileSourceID(380);
			lasWriter.SetSystemID("Esri LasWriter");
		}

        /// <summary>
        /// Builds the tool's name object by asking the sample function factory for the entry
        /// registered under m_ToolName.
        /// </summary>
        public IName FullName
        {
            get
            {
                ESRI.ArcGIS.Geoprocessing.IGPFunctionFactory functionFactory = new DDDAnalystSampleToolsFunctionFactory();

                return (IName)functionFactory.GetFunctionName(m_ToolName);
            }
        }

        public object GetRenderer(ESRI.ArcGIS.Geoprocessing.IGPParameter pParam)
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
        /// Tries product levels from Advanced down to ArcGIS Server and initialises the first one
        /// on which the 3D Analyst extension is available, then checks that extension out.
        /// </summary>
        public bool IsLicensed()
        {
            bool productAvail = false;
            esriLicenseStatus licStatus = esriLicenseStatus.esriLicenseAvailable;
            IAoInitialize aoi = new AoInitializeClass();
            if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, 
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvail = true;
            }
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, 
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvail = true;
            }
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, 
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvail = true;
            }
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, 
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvail = true;
            }
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, 
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvail = true;
            }
            else if (aoi.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, 
                esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == licStatus)
            {
                aoi.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
                aoi.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
                productAvail = true;
            }
            // False when no product level has the extension available; in that case nothing is
            // initialised or checked out.
            return productAvail;
        }

        public string MetadataFile
        {
            get 
            { 
                // The metadata file is expected next to the assembly that holds this class.
                string pathname = Assembly.GetExecutingAssembly().Location;
                DirectoryInfo directoryInfo = Directory.GetParent(pathname);
                return Path.Combine(directoryInfo.ToString(), m_metadatafile); 
            }
        }

        public string Name
        {
            get { return m_ToolName; }
        }

        /// <summary>
        /// Builds a new parameter list on each call; the order of Add calls defines the positions
        /// read by Execute, UpdateParameters and UpdateMessages.
        /// </summary>
        public IArray ParameterInfo
        {
            get
            {
                //define the parameter types and values
                IArray parameters = new ArrayClass();

                IGPParameterEdit3 inputLasDS = new GPParameterClass() as IGPParameterEdit3;
                inputLasDS.DataType = new GPLasDatasetLayerType() as IGPDataType;
                inputLasDS.Value = new GPLasDatasetLayer() as IGPValue;
                inputLasDS.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                inputLasDS.DisplayName = "Input LAS Dataset";
                inputLasDS.Name = "input_las_dataset";
                inputLasDS.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(inputLasDS);
                
				inputLasDS = new GPParameterClass() as IGPParameterEdit3;
				inputLasDS.DataType = new GPRasterLayerType() as IGPDataType;
				inputLasDS.Value = new GPRasterLayer() as IGPValue;
				inputLasDS.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				inputLasDS.DisplayName = "Input RGB Raster";
				inputLasDS.Name = "input_raster";
				inputLasDS.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				parameters.Add(inputLasDS);

                IGPParameterEdit3 outputRGBfolder = new GPParameterClass() as IGPParameterEdit3;
                outputRGBfolder.DataType = new DEFolderType() as IGPDataType;
                outputRGBfolder.Value = new DEFolder() as IGPValue;
                outputRGBfolder.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                outputRGBfolder.DisplayName = "Output LAS Folder";
                outputRGBfolder.Name = "output_las_folder";
                outputRGBfolder.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                parameters.Add(outputRGBfolder);

				// One domain object with an inclusive lower limit of 1 is shared by all four band
				// parameters, so no band index below 1 is accepted.
				IGPDomain RGBBandDomain = new GPNumericDomainClass();
				((IGPNumericDomain)RGBBandDomain).LowLimitInclusive = true;
				((IGPNumericDomain)RGBBandDomain).LowLimit = 1;

				IGPParameterEdit3 rgbBandInd = new GPParameterClass() as IGPParameterEdit3;
				rgbBandInd.DataType = new GPLongType() as IGPDataType;
				IGPLong lng = new GPLongClass();
				lng.Value = 1;
				rgbBandInd.Value = lng as IGPValue;
				rgbBandInd.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				rgbBandInd.DisplayName = "Red Band Index";
				rgbBandInd.Name = "red_band_index";
				rgbBandInd.Domain = RGBBandDomain;
				rgbBandInd.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				parameters.Add(rgbBandInd);

				rgbBandInd = new GPParameterClass() as IGPParameterEdit3;
				rgbBandInd.DataType = new GPLongType() as IGPDataType;
				lng = new GPLongClass();
				lng.Value = 2;
				rgbBandInd.Value = lng as IGPValue;
				rgbBandInd.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				rgbBandInd.DisplayName = "Green Band Index";
				rgbBandInd.Name = "green_band_index";
				rgbBandInd.Domain = RGBBandDomain;
				rgbBandInd.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				parameters.Add(rgbBandInd);

				rgbBandInd = new GPParameterClass() as IGPParameterEdit3;
				rgbBandInd.DataType = new GPLongType() as IGPDataType;
				lng = new GPLongClass();
				lng.Value = 3;
				rgbBandInd.Value = lng as IGPValue;
				rgbBandInd.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				rgbBandInd.DisplayName = "Blue Band Index";
				rgbBandInd.Name = "blue_band_index";
				rgbBandInd.Domain = RGBBandDomain;
				rgbBandInd.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				parameters.Add(rgbBandInd);

				// The NIR parameter has no default value, so it stays empty unless set, and
				// Execute then writes no NIR.
				rgbBandInd = new GPParameterClass();
				rgbBandInd.DataType = new GPLongType() as IGPDataType;
				rgbBandInd.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				rgbBandInd.DisplayName = "NIR Band Index";
				rgbBandInd.Name = "nir_band_index";
				rgbBandInd.Domain = RGBBandDomain;
				rgbBandInd.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(rgbBandInd);

				// Default suffix "_colorized"; clearing it keeps output names equal to the input
				// tile names.
				IGPParameterEdit3 textToAppend = new GPParameterClass() as IGPParameterEdit3;
				textToAppend.DataType = new GPStringType() as IGPDataType;
				textToAppend.Value = new GPString() as IGPValue;
				textToAppend.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				textToAppend.DisplayName = "Text to append to output filename prefix";
				textToAppend.Name = "append_string";
				textToAppend.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				IGPString gpstr = new GPString();
				gpstr.Value = "_colorized";
				textToAppend.Value = gpstr as IGPValue;
				parameters.Add(textToAppend);

                // Optional output with no default value; when left empty Execute builds no output
                // dataset.
                IGPParameterEdit3 outputLasDS = new GPParameterClass() as IGPParameterEdit3;
                outputLasDS.DataType = new DELasDatasetType() as IGPDataType;
                outputLasDS.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                outputLasDS.DisplayName = "Output LAS Dataset";
                outputLasDS.Name = "output_las_dataset";
                outputLasDS.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(outputLasDS);

                IGPParameterEdit3 rearrange = new GPParameterClass() as IGPParameterEdit3;
                rearrange.DataType = new GPBooleanType() as IGPDataType;
                IGPValue val = new GPBooleanClass();
                ((IGPBoolean)val).Value = true;

                rearrange.Value = val;
                rearrange.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                rearrange.DisplayName = "Rearrange Output";
                rearrange.Name = "rearrange";
                rearrange.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(rearrange);

                IGPParameterEdit3 outputaszlas = new GPParameterClass() as IGPParameterEdit3;
                outputaszlas.DataType = new GPBooleanType() as IGPDataType;
                IGPValue val2 = new GPBooleanClass();
                ((IGPBoolean)val2).Value = false;

                outputaszlas.Value = val2;
                outputaszlas.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                outputaszlas.DisplayName = "Write Output As zLAS";
                outputaszlas.Name = "as_zlas";
                outputaszlas.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(outputaszlas);

                IGPParameterEdit3 calcStats = new GPParameterClass() as IGPParameterEdit3;
                calcStats.DataType = new GPBooleanType() as IGPDataType;
                IGPValue val3 = new GPBooleanClass();
                ((IGPBoolean)val3).Value = true;

                calcStats.Value = val3;
                calcStats.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                calcStats.DisplayName = "Calculate statistics";
                calcStats.Name = "calc_stats";
                calcStats.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(calcStats);

                // Defaults to false, which makes Execute clip each tile to the processing extent.
                IGPParameterEdit3 exportEntireFiles = new GPParameterClass() as IGPParameterEdit3;
                exportEntireFiles.DataType = new GPBooleanType() as IGPDataType;
                IGPValue val4 = new GPBooleanClass();
                ((IGPBoolean)val4).Value = false;

                exportEntireFiles.Value = val4;
                exportEntireFiles.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                exportEntireFiles.DisplayName = "Export entire files intersected by processing extent";
                exportEntireFiles.Name = "export_entire_files";
                exportEntireFiles.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                parameters.Add(exportEntireFiles);

                // Derived output depending on output_las_folder, so the folder the user picks is
                // reported as the tool's output.
                IGPParameterEdit3 derivedLasFolder = new GPParameterClass() as IGPParameterEdit3;
                derivedLasFolder.DataType = new DEFolderType() as IGPDataType;
                derivedLasFolder.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
                derivedLasFolder.DisplayName = "Output LAS Folder";
                derivedLasFolder.Name = "derived_las_folder";
                derivedLasFolder.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                IGPSchema schema = new GPFeatureSchemaClass();
                schema.CloneDependency = true;
                derivedLasFolder.Schema = schema;
                derivedLasFolder.AddDependency("output_las_folder");
                parameters.Add(derivedLasFolder);

                return parameters;
            }
        }

        /// <summary>
        /// When both inputs are set, opens them the same way Execute does and flags an error if
        /// their coordinate systems differ.
        /// </summary>
        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
            IGPParameter gpParam = (IGPParameter)paramvalues.get_Element(0);
            IGPValue gpValue = m_GPUtilities.UnpackGPValue(gpParam);
            IGPParameter gpParam2 = (IGPParameter)paramvalues.get_Element(1);
            IGPValue gpValue2 = m_GPUtilities.UnpackGPValue(gpParam2);
            if(!gpValue.IsEmpty() && !gpValue2.IsEmpty())
            {
                ILasDataset lasDS = null;
                IRaster2 inRaster = null;

				if (gpValue is DELasDataset)
					lasDS = (ILasDataset)m_GPUtilities.OpenDataset(gpValue);
				else
				{
					ILasDatasetLayer lasLayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(gpValue);
					lasDS = lasLayer.Dataset;
					Marshal.ReleaseComObject(lasLayer);
				}

				if(gpValue2 is DERasterDataset)
					inRaster = (IRaster2)((IRasterDataset)m_GPUtilities.OpenDataset(gpValue2)).CreateDefaultRaster();
				else
				{
					IRasterLayer rasterLayer = (IRasterLayer)m_GPUtilities.DecodeLayer(gpValue2);
					inRaster = (IRaster2)rasterLayer.Raster;
					Marshal.ReleaseComObject(rasterLayer);
				}
                ISpatialReference rasterSpatRef = ((IRasterProps)inRaster).SpatialReference;
                // The comparison ignores vertical coordinate systems, so only a horizontal
                // mismatch raises the error.
                if(!((ICompareCoordinateSystems)lasDS.SpatialReference).IsEqualNoVCS(rasterSpatRef))
	            {
		            ((IGPMessageManager)m_GPUtilities).SetMessageText(
			            esriGPMessageType.esriGPMessageTypeError, 152,
			            "LAS and raster spatial references are different.", 1, Messages);
				}
				// Both opened objects are released after each check, since validation runs
				// repeatedly while parameters are edited.
				Marshal.ReleaseComObject(inRaster);
				Marshal.ReleaseComObject(lasDS);
            }
        }

        /// <summary>
        /// Reads parameters 8 and 10 and edits the output dataset name and the statistics parameter
        /// in place.
        /// </summary>
        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
            IGPParameter gpParam = (IGPParameter)paramvalues.get_Element(8);
            IGPValue gpValue = m_GPUtilities.UnpackGPValue(gpParam);
            IGPParameter asZLasParam = (IGPParameter)paramvalues.get_Element(10);
            IGPValue asZLas = m_GPUtilities.UnpackGPValue(asZLasParam);
            IGPParameter calcStatsParam = (IGPParameter)paramvalues.get_Element(11);

            string lasdName = gpValue.GetAsText();
            // Adds .lasd to an output name that has no extension and packs it back, so the user
            // sees the same name Execute will save.
            if(!System.IO.Path.HasExtension(lasdName))
            {
                lasdName = System.IO.Path.ChangeExtension(lasdName, ".lasd");
                gpValue.SetAsText(lasdName);
                m_GPUtilities.PackGPValue(gpValue, gpParam);
            }

            // The statistics option is disabled while zLAS output is on, matching Execute, which
            // computes no statistics for zLAS files.
            IGPParameterEdit calcStatsParamEdit = (IGPParameterEdit)calcStatsParam;
            calcStatsParamEdit.Enabled = !((IGPBoolean)asZLas).Value;         
        }

        /// <summary>
        /// Runs UpdateParameters first when values may change, then the framework's own validation
        /// against the cached list, then the spatial-reference check.
        /// </summary>
        public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            if (m_Parameters == null)
                m_Parameters = ParameterInfo;

            if(updateValues)
                UpdateParameters(paramvalues, envMgr);
            IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);
            UpdateMessages(paramvalues, envMgr, validateMsgs);
            return validateMsgs;
        }
        #endregion
    }
}
