/*
 * Thins LAS point clouds as a geoprocessing tool by keeping only the first point that falls in
 * each cubic cell whose edge is the sample distance. Execute reads eight positional parameters and
 * takes its analysis envelope from the extent environment, or from the input dataset when no
 * extent is set. It then walks that envelope in square tiles 100 cells wide, using a bit array to
 * mark occupied x/y/z cells, and streams the kept points through one LasWriter. In "File By File"
 * mode each overlapping input file becomes a same-named file in the output folder; otherwise all
 * points go to one output file. ParameterInfo fixes the parameter order that Execute and
 * UpdateParameters index into, and Validate ties them together.
 */
using System;
using System.IO;
using System.Reflection;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geometry;

namespace DDDAnalystSampleTools
{
	/// <summary>
	/// ThinLASFunction implements the Geoprocessing function ThinLAS.
	/// </summary>
	public class ThinLASFunction: IGPFunction2
	{
		/// <summary>
		/// Parameter list built once from ParameterInfo on the first Validate call and reused for
		/// every later InternalValidate.
		/// </summary>
		private IArray				m_Parameters;
		/// <summary>
		/// Shared helper that every member uses to unpack and pack parameter values, open datasets,
		/// decode layers and run validation.
		/// </summary>
		private IGPUtilities		m_GPUtilities;
		/// <summary>
		/// Returned by Name and passed to the function factory in FullName, so it must match the
		/// name the factory serves.
		/// </summary>
		private string				m_ToolName = "ThinLAS";          // Geoprocessing function name.
		/// <summary>
		/// Resolved by MetadataFile against the folder of the running assembly.
		/// </summary>
		private string				m_metadatafile = "ThinLAS.xml";	//Metadata file
		private string				SUCCESS_MSG = "SUCCESSFULLY_COMPLETED";

		public ThinLASFunction()
		{
			m_GPUtilities = new GPUtilities();
	
		}
		
		#region "IGPFunction2 Implementations"
		public ESRI.ArcGIS.esriSystem.UID DialogCLSID
		{
			get { return null; }
		}
		public string DisplayName
		{
			get { return "Thin LAS"; }
		}
		
		public void Execute(
			ESRI.ArcGIS.esriSystem.IArray paramvalues, 
			ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, 
			ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr, 
			ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
		{
			// Parameters are read by fixed position in ParameterInfo's order: 0 input, 1 method, 2
			// output file, 3 output folder, 4 sample distance, 5 output dataset, 6 zLAS flag, 7
			// statistics flag.
			IGPParameter inputpara = (IGPParameter)paramvalues.get_Element(0);
			IGPValue inputval = m_GPUtilities.UnpackGPValue(inputpara);

			IGPParameter methodpara = (IGPParameter)paramvalues.get_Element(1);
			IGPValue methodval = m_GPUtilities.UnpackGPValue(methodpara);

			IGPParameter outfilepara = (IGPParameter)paramvalues.get_Element(2);
			IGPValue outfileval = m_GPUtilities.UnpackGPValue(outfilepara);

			IGPParameter outdirpara = (IGPParameter)paramvalues.get_Element(3);
			IGPValue outdirval = m_GPUtilities.UnpackGPValue(outdirpara);

			IGPParameter samplepara = (IGPParameter)paramvalues.get_Element(4);
			IGPValue sampleval = m_GPUtilities.UnpackGPValue(samplepara);

			IGPParameter outputpara = (IGPParameter)paramvalues.get_Element(5);
			IGPValue outputval = m_GPUtilities.UnpackGPValue(outputpara);

			IGPParameter zlaspara = (IGPParameter)paramvalues.get_Element(6);
			IGPValue zlasval = m_GPUtilities.UnpackGPValue(zlaspara);

			IGPParameter statspara = (IGPParameter)paramvalues.get_Element(7);
			IGPValue statsval = m_GPUtilities.UnpackGPValue(statspara);

			ILasDataset inlasds = null;
			ILasFilter lasfilter = null;
			ILasDataset outlasds = null; //output las dataset
			ILasDatasetEdit outdse = null;
			ILasDatasetEdit calcstatsdse = null;

			IGPExtent gpExtent = null;
			IEnvelope pEnvelope = null;
			IEnvelope tempEnvelope = null;
			IEnvelope dsEnvelope = null;
			IEnvelope lasFileEnvelope = new EnvelopeClass();

			esriGPExtentEnum gptype;
			IGPValue gpval = null;
			IArray pPtSet = new ArrayClass();
			ILasFile lasfile = null;
			ILongArray srcFileId = new LongArrayClass();
			IXyzArray pointLocations = new XyzArrayClass();
			ILongArray codeArray = new LongArrayClass();
			ILongArray intensityArray = new LongArrayClass();

			// Empty byte array passed by reference to every AddPoints call.
			byte[] ipdbyte = new byte[0];

			int maxbuffersize = 0;
			// pPtSet is pre-filled with this many point-info objects, and NextLasInfo refills them
			// for each batch.
			int buffersize = 5000;

			// Cell edge length used to bin X, Y and Z; the sample distance replaces it, and that
			// parameter's domain only accepts values above zero.
			double rsize = -1;
			double blockSize = -1;
			string outfilename = "";
			string outdirname = "";
			String lasdsName = "";
			String lasdsPath = "";
			// 0 selects one output file per input file; any other value writes every point to a
			// single output file.
			int method = 0;
			bool asZLas = false;
			bool calcStats = true;
			// With calcPerSource false, a file is processed only if its extent overlaps the
			// analysis envelope; with clipToExtent true, its tiles are limited to that overlap.
			bool calcPerSource = false;
			bool clipToExtent = true;
			bool suppressMessageFlag = false;

			try
			{
				// get the input Las Dataset
				if (inputval is DELasDataset)
				{
					// The input may be a LAS dataset element or a LAS dataset layer; for a layer,
					// only its dataset is kept and the layer's COM object is released.
					inlasds = (ILasDataset)m_GPUtilities.OpenDataset(inputval);
				}
				else
				{
					ILasDatasetLayer laslayer = (ILasDatasetLayer)m_GPUtilities.DecodeLayer(inputval);
					inlasds = laslayer.Dataset;
					System.Runtime.InteropServices.Marshal.ReleaseComObject(laslayer);
				}

				method = Convert.ToInt32(methodval.GetAsText());
				if (!outdirval.IsEmpty())
				{
					outdirname = outdirval.GetAsText();
				}
				if (!outfileval.IsEmpty())
				{
					outfilename = outfileval.GetAsText();
					if (!Path.HasExtension(outfilename))
					{
						// A name without an extension gets ".las", e.g. "thin" becomes "thin.las";
						// an existing extension is left unchanged.
						outfilename = Path.ChangeExtension(outfilename, ".las");
					}
				}

				if (!samplepara.Value.IsEmpty())
				{
					rsize = ((IGPDouble)sampleval).Value;
				}

				asZLas = ((IGPBoolean)zlasval).Value;
				calcStats = ((IGPBoolean)statsval).Value;

				if (!outputpara.Value.IsEmpty())
				{
					// When an output dataset is given, a new in-memory LAS dataset collects each
					// written file and is saved at the end under a ".lasd" name.
					IDataElement dataelement = outputval as IDataElement;
					lasdsName = dataelement.Name;
					if (!Path.HasExtension(lasdsName))
					{
						lasdsName = Path.ChangeExtension(lasdsName, ".lasd");
					}
					lasdsPath = dataelement.GetPath();
					outlasds = new LasDatasetClass();
					outdse = (ILasDatasetEdit)outlasds;
				}

				if (calcStats && outlasds == null)
				{
					// With statistics requested but no output dataset, a throwaway dataset holds
					// the written files only so their statistics can be calculated; it is never
					// saved.
					calcstatsdse = (ILasDatasetEdit)new LasDatasetClass();
				}

				// The extent environment can arrive as an IGPExtent or as a GPEnvelope, and both
				// branches copy only the X/Y bounds into tempEnvelope.
				gpval = envMgr.FindEnvironment("extent").Value;

				if (gpval is IGPExtent)
				{
					gpExtent = (IGPExtent)gpval;
					pEnvelope = gpExtent.GetExtent(out gptype);

					// Only an explicit extent value with non-empty text is used; other extent
					// kinds leave tempEnvelope null.
					if (gptype == esriGPExtentEnum.esriGPExtentValue)
					{
						if (!((IGPValue)gpExtent).GetAsText().Equals(""))
						{
							//Clone the extent so we don't break a link
							tempEnvelope = new EnvelopeClass();
							tempEnvelope.XMin = pEnvelope.XMin;
							tempEnvelope.XMax = pEnvelope.XMax;
							tempEnvelope.YMin = pEnvelope.YMin;
							tempEnvelope.YMax = pEnvelope.YMax;
						}
					}
				}
				else if (gpval is GPEnvelope)
				{
					IGPUtilities2 gpu2 = (IGPUtilities2)m_GPUtilities;
					IEnvelope pEnv = gpu2.GetExtent(gpval, out gptype);

					if (pEnv != null)
					{
						tempEnvelope = new EnvelopeClass();
						tempEnvelope.XMin = pEnv.XMin;
						tempEnvelope.XMax = pEnv.XMax;
						tempEnvelope.YMin = pEnv.YMin;
						tempEnvelope.YMax = pEnv.YMax;
					}
				}

				// Without a usable extent, the whole input dataset's extent is thinned.
				if (tempEnvelope == null)
				{
					dsEnvelope = inlasds.Extent;
				}
				else
				{
					dsEnvelope = tempEnvelope;
				}

				IProgressor pProgressor = TrackCancel.Progressor;
				((IStepProgressor)pProgressor).StepValue = 1;
				((IStepProgressor)pProgressor).MaxRange = maxbuffersize;
				pProgressor.Show();

				// One writer serves every output file: InitWriter opens each file, AddPoints
				// streams into it, and Finalize closes it before the next file starts.
				ILasWriter lasWriter = new LasWriterClass();
				int numColumnsPerGrid = 100;
				int numRowsPerGrid = 100;
				// The Z bin count covers the dataset's full Z range and is at least 1, e.g. ZMin
				// 100, ZMax 135 and rsize 2 give ceil(17.5) = 18 bins, so the bit array holds 100
				// × 18 × 100 = 180000 cells.
				int numBinsPerGrid = Math.Max(1, (int)Math.Ceiling((inlasds.Extent.ZMax - inlasds.Extent.ZMin) / rsize));
				System.Collections.BitArray usedArray = new System.Collections.BitArray(numColumnsPerGrid * numBinsPerGrid * numRowsPerGrid, false);

				int inx;
				for (inx = 0; inx < buffersize; inx++)
				{
					ILasPointInfo lpinfo = new LasPointInfoClass();
					pPtSet.Add(lpinfo);
				}

				// A tile spans exactly 100 cells per side, e.g. rsize 2 gives 200-unit tiles, so X
				// and Y bins inside a tile run from 0 to 99.
				blockSize = numColumnsPerGrid * rsize;
				lasfilter = new LasFilterClass();

				ILasPointCloud2 lasPointCloud2 = (ILasPointCloud2)inlasds;

				if (method == 0)
				{
					for (int i = 0; i < inlasds.FileCount; i++)
					{
						lasfile = inlasds.get_File(i);

						IEnvelope extentEnvelope = lasfile.Extent;
						IRelationalOperator relOp = (IRelationalOperator)extentEnvelope;
						// Files outside the analysis envelope are skipped and produce no output
						// file.
						if (calcPerSource || !relOp.Disjoint((IGeometry)dsEnvelope))
						{
							// The output keeps the input file's name inside the output folder,
							// e.g. input "a.las" with folder "D:\out" gives "D:\out\a.las".
							outfilename = Path.GetFileName(lasfile.Name);
							outfilename = Path.Combine(outdirname, outfilename);
							// Passing index i makes the new file copy that input file's version,
							// point format, offsets and scales; overwrite is false.
							InitWriter(lasWriter, inlasds, i, outfilename, asZLas, false);

							IEnvelope dsExtent = null;

							if (!clipToExtent)
							{
								dsExtent = extentEnvelope;
							}
							else
							{
								// The envelope is cloned so that shrinking it to this file's
								// extent leaves dsEnvelope intact for the checks and for later
								// files.
								dsExtent = (IEnvelope)((IClone)dsEnvelope).Clone();

								if (dsExtent.XMin < extentEnvelope.XMin)
								{
									dsExtent.XMin = extentEnvelope.XMin;
								}
								if (dsExtent.YMin < extentEnvelope.YMin)
								{
									dsExtent.YMin = extentEnvelope.YMin;
								}
								if (dsExtent.XMax > extentEnvelope.XMax)
								{
									dsExtent.XMax = extentEnvelope.XMax;
								}
								if (dsExtent.YMax > extentEnvelope.YMax)
								{
									dsExtent.YMax = extentEnvelope.YMax;
								}
							}

							// Tiles start at the lower-left of the clipped extent and step by
							// blockSize; the last row and column are trimmed at the envelope and
							// file edges.
							for (double baseY = dsExtent.YMin; baseY < dsExtent.YMax; baseY += blockSize)
							{
								for (double baseX = dsExtent.XMin; baseX < dsExtent.XMax; baseX += blockSize)
								{
									double x = baseX + blockSize;
									if (clipToExtent && x > dsEnvelope.XMax)
									{
										x = dsEnvelope.XMax;
									}
									if (x > extentEnvelope.XMax)
									{
										x = extentEnvelope.XMax;
									}

									double y = baseY + blockSize;
									if (clipToExtent && y > dsEnvelope.YMax)
									{
										y = dsEnvelope.YMax;
									}
									if (y > extentEnvelope.YMax)
									{
										y = extentEnvelope.YMax;
									}

									// lasFileEnvelope is reused as the area of interest for each
									// tile, and its minimum corner is the origin for the X and Y
									// bins below.
									lasFileEnvelope.PutCoords(baseX, baseY, x, y);
									lasfilter.AreaOfInterest = lasFileEnvelope;
									// The source-file list is reset to the single current file so
									// that only file i's points are returned for this tile.
									srcFileId.RemoveAll();
									srcFileId.Add(i);
									IEnumLasPoint lps = lasPointCloud2.GetLasPointsExt(null, srcFileId, (ILasPointFilter)lasfilter, 1.0, 1.0);

									int numberPointsCollected = 0;
									// Each call fills pPtSet with a batch and reports how many
									// entries are valid; a count of zero ends the tile.
									lps.NextLasInfo(pPtSet, out numberPointsCollected);
									while (numberPointsCollected > 0)
									{
										for (int count = 0; count < numberPointsCollected; count++)
										{
											ILasPointInfo lpi = (ILasPointInfo)pPtSet.get_Element(count);
											WKSPointZ pnt = lpi.WksLocation;
											// A point on the tile's maximum edge gives bin 100 and
											// is clamped to 99, e.g. rsize 2, tile XMin 1000 and X
											// 1200 give (1200 − 1000) / 2 = 100, which becomes 99.
											int xBin = (int)((pnt.X - lasFileEnvelope.XMin) / rsize);
											if (xBin >= numColumnsPerGrid)
											{
												xBin = numColumnsPerGrid - 1;
											}
											int yBin = (int)((pnt.Y - lasFileEnvelope.YMin) / rsize);
											if (yBin >= numRowsPerGrid)
											{
												yBin = numRowsPerGrid - 1;
											}
											// Z bins are measured from the dataset's ZMin, not
											// from the tile, so they stay inside the bin count
											// computed earlier.
											int zBin = (int)((pnt.Z - inlasds.Extent.ZMin) / rsize);
											if (zBin >= numBinsPerGrid)
											{
												zBin = numBinsPerGrid - 1;
											}

											// The index is laid out as row, then column, then Z
											// bin; only the first point found in a cell is kept,
											// and later points in that cell are dropped, so the
											// result follows enumeration order.
											if (!usedArray[yBin * (numColumnsPerGrid * numBinsPerGrid) + xBin * numBinsPerGrid + zBin])
											{
												usedArray[yBin * (numColumnsPerGrid * numBinsPerGrid) + xBin * numBinsPerGrid + zBin] = true;
												pointLocations.Add(ref pnt);
												codeArray.Add((int)lpi.ClassCode);
												intensityArray.Add(lpi.Intensity);
												// Buffers are flushed once they pass 10000 points,
												// so at most 10001 points are held before writing.
												if (pointLocations.Count > 10000)
												{
													lasWriter.AddPoints(pointLocations, intensityArray, codeArray, null, null, null, null, ref ipdbyte);
													pointLocations.RemoveAll();
													intensityArray.RemoveAll();
													codeArray.RemoveAll();
												}
											}
										}
										lps.NextLasInfo(pPtSet, out numberPointsCollected);
									}
									// Bins are relative to the current tile, so every bit is
									// cleared before the next tile reuses the same indices for
									// different ground.
									usedArray.SetAll(false);
								}
							}

							// Points left over after the last tile must be written before Finalize
							// or they would be lost.
							if (pointLocations.Count > 0)
							{
								lasWriter.AddPoints(pointLocations, intensityArray, codeArray, null, null, null, null, ref ipdbyte);
								pointLocations.RemoveAll();
								intensityArray.RemoveAll();
								codeArray.RemoveAll();
							}

							lasWriter.Finalize(true, false);

							if (asZLas)
							{
								// With zLAS output, the file is registered in the dataset under
								// the ".zlas" extension.
								outfilename = Path.ChangeExtension(outfilename, ".zlas");
							}

							if (outlasds != null)
							{
								outdse.AddFile(outfilename);
							}
							if (calcStats && outlasds == null)
							{
								calcstatsdse.AddFile(outfilename);
							}
						}

						// Per-file COM objects are released on every iteration, including files
						// skipped by the overlap test.
						System.Runtime.InteropServices.Marshal.ReleaseComObject(extentEnvelope);
						System.Runtime.InteropServices.Marshal.ReleaseComObject(lasfile);
					}
				}
				else
				{
					// In single-file mode the header settings come from input file 0 and the path
					// is the output file parameter, which UpdateParameters enables only in this
					// mode.
					InitWriter(lasWriter, inlasds, 0, outfilename, asZLas, false);

					for (double baseY = dsEnvelope.YMin; baseY < dsEnvelope.YMax; baseY += blockSize)
					{
						for (double baseX = dsEnvelope.XMin; baseX < dsEnvelope.XMax; baseX += blockSize)
						{
							double x = baseX + blockSize;
							if (x > dsEnvelope.XMax)
							{
								x = dsEnvelope.XMax;
							}
							double y = baseY + blockSize;
							if (y > dsEnvelope.YMax)
							{
								y = dsEnvelope.YMax;
							}

							lasFileEnvelope.PutCoords(baseX, baseY, x, y);
							lasfilter.AreaOfInterest = lasFileEnvelope;
							// No source-file filter is given, so each tile gathers points from all
							// files in the dataset at once.
							IEnumLasPoint lps = lasPointCloud2.GetLasPoints(null, (ILasPointFilter)lasfilter, 1.0, 1.0);

							int numberPointsCollected = 0;
							lps.NextLasInfo(pPtSet, out numberPointsCollected);
							while (numberPointsCollected > 0)
							{
								for (int count = 0; count < numberPointsCollected; count++)
								{
									ILasPointInfo lpi = (ILasPointInfo)pPtSet.get_Element(count);
									WKSPointZ pnt = lpi.WksLocation;
									int xBin = (int)((pnt.X - lasFileEnvelope.XMin) / rsize);
									if (xBin >= numColumnsPerGrid)
									{
										xBin = numColumnsPerGrid - 1;
									}
									int yBin = (int)((pnt.Y - lasFileEnvelope.YMin) / rsize);
									if (yBin >= numRowsPerGrid)
									{
										yBin = numRowsPerGrid - 1;
									}
									int zBin = (int)((pnt.Z - inlasds.Extent.ZMin) / rsize);
									if (zBin >= numBinsPerGrid)
									{
										zBin = numBinsPerGrid - 1;
									}

									if (!usedArray[yBin * (numColumnsPerGrid * numBinsPerGrid) + xBin * numBinsPerGrid + zBin])
									{
										usedArray[yBin * (numColumnsPerGrid * numBinsPerGrid) + xBin * numBinsPerGrid + zBin] = true;
										pointLocations.Add(ref pnt);
										codeArray.Add((int)lpi.ClassCode);
										intensityArray.Add(lpi.Intensity);
										if (pointLocations.Count > 10000)
										{
											lasWriter.AddPoints(pointLocations, intensityArray, codeArray, null, null, null, null, ref ipdbyte);
											pointLocations.RemoveAll();
											intensityArray.RemoveAll();
											codeArray.RemoveAll();
										}
									}
								}
								lps.NextLasInfo(pPtSet, out numberPointsCollected);
							}
							usedArray.SetAll(false);
						}
					}

					if (pointLocations.Count > 0)
					{
						lasWriter.AddPoints(pointLocations, intensityArray, codeArray, null, null, null, null, ref ipdbyte);
						pointLocations.RemoveAll();
						intensityArray.RemoveAll();
						codeArray.RemoveAll();
					}

					lasWriter.Finalize(true, false);

					if (asZLas)
					{
						outfilename = Path.ChangeExtension(outfilename, ".zlas");
					}

					if (outlasds != null)
					{
						outdse.AddFile(outfilename);
					}

					if (calcStats && outlasds == null)
					{
						calcstatsdse.AddFile(outfilename);
					}
				}

				// Statistics are calculated on whichever dataset collected the output files;
				// srcFileId is reused only as the out argument.
				if (calcStats)
				{
					if (outlasds != null)
					{
						outdse.CalculateStatistics(null, false, out srcFileId);
					}
					else
					{
						calcstatsdse.CalculateStatistics(null, false, out srcFileId);
					}
				}

				if (outlasds != null)
				{
					// The output dataset is saved in the folder of the output element under its
					// ".lasd" name.
					outlasds.SaveAs(Path.Combine(lasdsPath, lasdsName), false);
				}

			}
			catch (Exception e)
			{
				if (!suppressMessageFlag)
				{
					// The exception text is logged under error code 100, and a new plain exception
					// is then thrown so the tool reports failure.
					Messages.AddError(100, e.Message);
				}
				throw new Exception();
			}
			finally
			{
				if (inlasds != null)
				{
					// Releases the input dataset whether the run succeeded or failed.
					System.Runtime.InteropServices.Marshal.ReleaseComObject(inlasds);
				}
			}
		}

		/// <summary>
		/// Opens the writer so its header matches input file fileInx: same LAS version, point
		/// format, GPS time type, offsets and scale factors. The spatial reference falls back to
		/// the dataset's when the file has none.
		/// </summary>
		private void InitWriter(
			ILasWriter lasWriter,
			ILasDataset lasDS,
			int fileInx,
			String outFileName,
			Boolean asZLas,
			Boolean overWrite)
		{
			ILasFile lasFile = lasDS.get_File(fileInx);
			int majorVersion, minorVersion;
			lasFile.GetVersion(out majorVersion, out minorVersion);

			int pointDataFormat = lasFile.PointDataFormat;
			ILasHeaderInfo lasHeaderInfo = lasFile.GetHeaderInfo();

			ISpatialReference sr = lasFile.SpatialReference;
			if (sr == null)
			{
				sr = lasDS.SpatialReference;
			}

			double xOffset, yOffset, zoffset;
			lasHeaderInfo.GetOffsets(out xOffset, out yOffset, out zoffset);

			double xScale, yScale, zScale;
			lasHeaderInfo.GetScaleFactors(out xScale, out yScale, out zScale);

			Boolean gpsTimeType = lasHeaderInfo.IsStandardGpsTime;

			int numPointRecords = 0;

			lasWriter.Init(
				null,
				sr,
				outFileName,
				overWrite,
				asZLas,
				false,
				gpsTimeType,
				majorVersion,
				minorVersion,
				pointDataFormat,
				numPointRecords,
				xOffset,
				yOffset,
				zoffset,
				xScale,
				yScale,
				zScale);

			UID uid = new UIDClass();
			uid.Value = "{8C2FA539-61F9-4844-868C-D124B01CF16F}";

			// Sets the identification fields written into each output file's header.
			lasWriter.SetGUID(uid);
			lasWriter.SetGeneratingSoftware("ArcGIS");
			lasWriter.SetFileSourceID(380);
			lasWriter.SetSystemID("Esri LasWriter");
		}

		//Defines the full name (including factory name) of the function.
		public ESRI.ArcGIS.esriSystem.IName FullName
		{
			// Asks the tool's function factory for the name registered under m_ToolName.
			get { return ((IGPFunctionFactory)new DDDAnalystSampleToolsFunctionFactory()).GetFunctionName(m_ToolName) as IName; }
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
		/// Checks product levels in a fixed order (Advanced, Standard, Basic, Engine, EngineGeoDB,
		/// ArcServer). The first level where the 3D Analyst extension is available is initialized
		/// and the extension is checked out; the method returns false if no level qualifies.
		/// </summary>
		public bool IsLicensed()
		{
			bool bFlag = false;
			esriLicenseStatus ls = esriLicenseStatus.esriLicenseAvailable;
			IAoInitialize pIAoI = new AoInitializeClass();

			if (pIAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == ls)
			{
				pIAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
				pIAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
				bFlag = true;
			}
			else if (pIAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == ls)
			{
				pIAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
				pIAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
				bFlag = true;
			}
			else if (pIAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == ls)
			{
				pIAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
				pIAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
				bFlag = true;
			}
			else if (pIAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == ls)
			{
				pIAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
				pIAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
				bFlag = true;
			}
			else if (pIAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == ls)
			{
				pIAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
				pIAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
				bFlag = true;
			}
			else if (pIAoI.IsExtensionCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst) == ls)
			{
				pIAoI.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
				pIAoI.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
				bFlag = true;
			}

			return bFlag;
		}
		public string MetadataFile
		{
			get
			{
				// The metadata file is looked up next to the assembly that contains this tool.
				return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),m_metadatafile);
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
				// The order of Add calls below sets the indices that Execute and UpdateParameters
				// read, so inserting or reordering a parameter means changing them too.
				IArray parameters = new ArrayClass();

				// First parameter - input LAS dataset.
				IGPParameterEdit3 inputLASDataset = new GPParameterClass() as IGPParameterEdit3;
				inputLASDataset.DataType = new GPLasDatasetLayerType() as IGPDataType;
				inputLASDataset.Value = (IGPValue)(new GPLasDatasetLayerClass());
				inputLASDataset.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				inputLASDataset.DisplayName = "Input LAS Dataset";
				inputLASDataset.Name = "input_las_dataset";
				inputLASDataset.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				parameters.Add(inputLASDataset);

				// The codes "0" and "1" are the strings that Execute converts to an integer and
				// that UpdateParameters compares with "0".
				IGPCodedValueDomain methodDomain = new GPCodedValueDomainClass();
				methodDomain.AddStringCode("0", "File By File");
				methodDomain.AddStringCode("1", "All Files As One");

				IGPParameterEdit3 method = new GPParameterClass();
				method.DataType = new GPVariantType() as IGPDataType;
				method.Domain = (IGPDomain)methodDomain;
				method.Value = (IGPValue)methodDomain.get_Value(1);
				method.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				method.DisplayName = "Method";
				method.Name = "method";
				method.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				parameters.Add(method);


				// Third parameter,
				IGPParameterEdit3 outputLasFile = new GPParameterClass();
				// The optional single output file, used only when the method is "All Files As
				// One".
				outputLasFile.DataType = new DEFileType() as IGPDataType;
				outputLasFile.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
				outputLasFile.DisplayName = "Output LAS File";
				outputLasFile.Name = "output_las_file";
				outputLasFile.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(outputLasFile);


				// Fourth parameter,
				IGPParameterEdit3 outputLasFolder = new GPParameterClass();
				// Marked as an input even though output files are written into this folder; it is
				// used in "File By File" mode.
				outputLasFolder.DataType = new DEFolderType() as IGPDataType;
				outputLasFolder.Value = (IGPValue)(new DEFolderClass());
				outputLasFolder.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				outputLasFolder.DisplayName = "Output LAS Folder";
				outputLasFolder.Name = "output_las_folder";
				outputLasFolder.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(outputLasFolder);

				// Fifth parameter,
				IGPParameterEdit3 sampleDistance = new GPParameterClass();
				sampleDistance.DataType = new GPDoubleType() as IGPDataType;
				sampleDistance.Value = (IGPValue)(new GPDoubleClass());
				sampleDistance.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				sampleDistance.DisplayName = "Sample Distance";
				sampleDistance.Name = "sample_distance";
				sampleDistance.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				// The lower limit of zero is excluded, so the sample distance used as a divisor in
				// Execute is always positive.
				IGPDomain aboveZeroDomain = new GPNumericDomainClass() as IGPDomain;
				((IGPNumericDomain)aboveZeroDomain).LowLimit = 0.0;
				((IGPNumericDomain)aboveZeroDomain).LowLimitInclusive = false;
				sampleDistance.Domain = aboveZeroDomain;
				parameters.Add(sampleDistance);

				IGPParameterEdit3 outputLasDataset = new GPParameterClass();
				outputLasDataset.DataType = new DELasDatasetType() as IGPDataType;
				outputLasDataset.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
				outputLasDataset.DisplayName = "Output LAS Dataset";
				outputLasDataset.Name = "output_las_dataset";
				outputLasDataset.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(outputLasDataset);

				IGPParameterEdit3 asZLas = new GPParameterClass();
				asZLas.DataType = new GPBooleanType();
				// Defaults to false, so plain LAS files are written unless zLAS is chosen.
				IGPValue boolVal = new GPBooleanClass();
				((IGPBoolean)boolVal).Value = false;
				asZLas.Value = boolVal;
				asZLas.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				asZLas.DisplayName = "Write Output As zLAS";
				asZLas.Name = "as_zlas";
				asZLas.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(asZLas);

				IGPParameterEdit3 calcStats = new GPParameterClass();
				calcStats.DataType = new GPBooleanType();
				// Defaults to true, so statistics are calculated unless the user clears it.
				IGPValue boolVal2 = new GPBooleanClass();
				((IGPBoolean)boolVal2).Value = true;
				calcStats.Value = boolVal2;
				calcStats.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				calcStats.DisplayName = "Calculate statistics";
				calcStats.Name = "calc_stats";
				calcStats.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(calcStats);

				// Derived output folder parameter,
				IGPParameterEdit3 outputFolder = new GPParameterClass();
				outputFolder.DataType = new DEFolderType() as IGPDataType;
				outputFolder.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
				outputFolder.DisplayName = "Output LAS Folder";
				outputFolder.Name = "derived_las_folder";
				outputFolder.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
				IGPSchema folderSchema = new GPFeatureSchemaClass();
				folderSchema.CloneDependency = true;
				outputFolder.Schema = folderSchema;
				outputFolder.AddDependency("output_las_folder");
				parameters.Add(outputFolder);

				return parameters;
			}
		}
		// We do not use the envMgr parameter
		public void UpdateMessages(
			ESRI.ArcGIS.esriSystem.IArray paramvalues, 
			ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr, 
			ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
		{
			// No custom messages are added beyond those from InternalValidate.
			return;
		}
		/// <summary>
		/// Enables either the output file or the output folder depending on the method, adds ".las"
		/// or ".lasd" to names that lack an extension, and disables the statistics option when zLAS
		/// output is chosen.
		/// </summary>
		public void UpdateParameters(
			ESRI.ArcGIS.esriSystem.IArray paramvalues, 
			ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr)
		{
			IGPParameter methodpara = (IGPParameter)paramvalues.get_Element(1);
			IGPValue methodval = m_GPUtilities.UnpackGPValue(methodpara);

			IGPParameter outfilepara = (IGPParameter)paramvalues.get_Element(2);
			IGPValue outfileval = m_GPUtilities.UnpackGPValue(outfilepara);

			IGPParameter outdirpara = (IGPParameter)paramvalues.get_Element(3);

			IGPParameter outputpara = (IGPParameter)paramvalues.get_Element(5);
			IGPValue outputval = m_GPUtilities.UnpackGPValue(outputpara);

			IGPParameter zlaspara = (IGPParameter)paramvalues.get_Element(6);
			IGPValue zlasval = m_GPUtilities.UnpackGPValue(zlaspara);

			IGPParameter statspara = (IGPParameter)paramvalues.get_Element(7);

			// Mode "0" writes one file per input into the folder, so the single-file parameter is
			// disabled there, and the reverse in the other mode.
			if (methodval.GetAsText().Equals("0"))
			{
				((IGPParameterEdit)outfilepara).Enabled = false;
				((IGPParameterEdit)outdirpara).Enabled = true;
			}
			else
			{
				((IGPParameterEdit)outfilepara).Enabled = true;
				((IGPParameterEdit)outdirpara).Enabled = false;
			}

			String outfilename = outfileval.GetAsText();

			if (!System.IO.Path.HasExtension(outfilename))
			{
				outfilename = System.IO.Path.ChangeExtension(outfilename, ".las");
				outfileval.SetAsText(outfilename);
				// The changed value must be packed back into the parameter, or the dialog would
				// keep the old text.
				m_GPUtilities.PackGPValue(outfileval, outfilepara);
			}

			String outlasdsname = outputval.GetAsText();
			if (!System.IO.Path.HasExtension(outlasdsname))
			{
				outlasdsname = System.IO.Path.ChangeExtension(outlasdsname, ".lasd");
				outputval.SetAsText(outlasdsname);
				m_GPUtilities.PackGPValue(outputval, outputpara);
			}

			((IGPParameterEdit)statspara).Enabled = ((IGPBoolean)zlasval).Value ? false : true;
		}

		/// <summary>
		/// Builds the cached parameter list on first use, applies UpdateParameters only when
		/// updateValues is set, and then runs the standard InternalValidate before UpdateMessages.
		/// </summary>
		public IGPMessages Validate(
			ESRI.ArcGIS.esriSystem.IArray paramvalues, 
			bool updateValues, 
			ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
		{
			if (m_Parameters == null) 
				m_Parameters =  ParameterInfo;
			
			if (updateValues)
				UpdateParameters(paramvalues, envMgr);

			IGPMessages messages = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

			UpdateMessages(paramvalues, envMgr, messages);

			return messages;
		}
		#endregion
	}
}
