/*
 * Converts text files with one point per line into LAS files, one per input file, written to an
 * output folder, and can gather them into a LAS dataset. ParameterInfo defines six parameters
 * whose positions Execute reads by index, so the two must stay in step. Validate runs
 * UpdateParameters to add a .lasd extension, then the library's internal checks, then
 * UpdateMessages to report missing input files. Execute reads each file whole, uses the minimum X,
 * Y and Z as the writer's offsets, and writes the points in batches. When an output dataset is
 * given, it then computes statistics and saves that dataset.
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
	/// ASCIITextToLASFunction implements the Geoprocessing function ASCIITextToLAS: text files
	/// with one point a line become LAS files, one per input file, in the output folder.
	/// </summary>
	public class ASCIITextToLASFunction: IGPFunction2
	{
		/// <summary>
		/// The parameter template from ParameterInfo, built on the first Validate call and reused
		/// afterwards as the reference for InternalValidate.
		/// </summary>
		private IArray				m_Parameters;
		private IGPUtilities		m_GPUtilities;
		private string				m_ToolName = "ASCIITextToLAS";	// Geoprocessing function name.
		private string				m_metadatafile = "ASCIITextToLAS.xml";	//Metadata file

		public ASCIITextToLASFunction()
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
			get { return "ASCII Text To LAS"; }
		}

		public void Execute(
			ESRI.ArcGIS.esriSystem.IArray paramvalues, 
			ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, 
			ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr, 
			ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
		{
			// Indices 0 to 5 follow the order in which ParameterInfo adds the parameters.
			IGPParameter inputpara = (IGPParameter)paramvalues.get_Element(0);
			IGPValue inputval = m_GPUtilities.UnpackGPValue(inputpara);

			IGPParameter outdirpara = (IGPParameter)paramvalues.get_Element(1);
			IGPValue outdirval = m_GPUtilities.UnpackGPValue(outdirpara);

			IGPParameter fieldorderpara = (IGPParameter)paramvalues.get_Element(2);
			IGPValue fieldorderval = m_GPUtilities.UnpackGPValue(fieldorderpara);

			IGPParameter skippara = (IGPParameter)paramvalues.get_Element(3);
			IGPValue skipval = m_GPUtilities.UnpackGPValue(skippara);

			IGPParameter coordsyspara = (IGPParameter)paramvalues.get_Element(4);
			IGPValue coordsysval = m_GPUtilities.UnpackGPValue(coordsyspara);

			IGPParameter outputpara = (IGPParameter)paramvalues.get_Element(5);
			IGPValue outputval = m_GPUtilities.UnpackGPValue(outputpara);

			ILasDataset outlasds = null; //output las dataset
			ILasDatasetEdit outdse = null;
			ILasWriter lasWriter = null;
			// These three arrays are created once and shared by every file and batch; they are
			// emptied after each AddPoints call.
			IXyzArray pointLocations = new XyzArrayClass();
			ILongArray intensityArray = new LongArrayClass();
			ILongArray codeArray = new LongArrayClass();
			ILongArray srcFileId = null;
			byte[] ipdbyte = new byte[0];
			bool suppressMessageFlag = false;

			try
			{
				IGPMultiValue inputfiles = (IGPMultiValue)inputval;
				String outdirname = outdirval.GetAsText();
				// 0 reads X Y Z, 1 adds the intensity and 2 the class code after it; empty is 0.
				int fieldorder = fieldorderval.IsEmpty() ? 0 : Convert.ToInt32(fieldorderval.GetAsText());
				// The field order gives the minimum number of fields a line needs: 3, 4 or 5.
				// Extra fields on a line are ignored.
				int fieldcount = 3 + fieldorder;
				int skiplines = skipval.IsEmpty() ? 0 : ((IGPLong)skipval).Value;
				ISpatialReference sr = null;
				// An empty coordinate system leaves sr null, and that null is passed to the
				// writer's Init.
				if (!coordsysval.IsEmpty())
				{
					sr = ((IGPCoordinateSystem)coordsysval).SpatialReference;
				}

				String lasdsName = "";
				String lasdsPath = "";
				// An empty output leaves outlasds null, so the files are written but no dataset is
				// built or saved.
				if (!outputval.IsEmpty())
				{
					IDataElement dataelement = outputval as IDataElement;
					lasdsName = dataelement.Name;
					// Adds .lasd here as well, matching what UpdateParameters does, in case the
					// name reaches Execute without an extension.
					if (!Path.HasExtension(lasdsName))
					{
						lasdsName = Path.ChangeExtension(lasdsName, ".lasd");
					}
					lasdsPath = dataelement.GetPath();
					outlasds = new LasDatasetClass();
					outdse = (ILasDatasetEdit)outlasds;
				}

				char[] separators = new char[] { ',', ' ', '\t', ';' };
				// The invariant culture makes "." the decimal point whatever the machine's locale,
				// so "1.5" reads as one and a half.
				System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;

				for (int f = 0; f < inputfiles.Count; f++)
				{
					String inputfile = inputfiles.get_Value(f).GetAsText();
					String[] lines = File.ReadAllLines(inputfile);

					// Every line after the skipped ones holds one point; blank lines are passed
					// over. The points are read whole first, because the offsets are the file's
					// minimum X, Y and Z.
					System.Collections.Generic.List<WKSPointZ> points = new System.Collections.Generic.List<WKSPointZ>();
					System.Collections.Generic.List<int> intensities = new System.Collections.Generic.List<int>();
					System.Collections.Generic.List<int> codes = new System.Collections.Generic.List<int>();
					// When the skip count reaches or passes the number of lines, no points are
					// read from that file.
					for (int l = skiplines; l < lines.Length; l++)
					{
						// Runs of separators count as one, so "1.5, 2  3" gives three fields.
						String[] fields = lines[l].Split(separators, StringSplitOptions.RemoveEmptyEntries);
						if (fields.Length == 0)
						{
							continue;
						}
						double x = 0, y = 0, z = 0;
						int intensity = 0, code = 0;
						// The parse short-circuits: a short line or the first unreadable field
						// makes the whole line fail. Intensity and code stay 0 when the field
						// order does not read them.
						bool parsed = fields.Length >= fieldcount
							&& double.TryParse(fields[0], System.Globalization.NumberStyles.Float, inv, out x)
							&& double.TryParse(fields[1], System.Globalization.NumberStyles.Float, inv, out y)
							&& double.TryParse(fields[2], System.Globalization.NumberStyles.Float, inv, out z)
							&& (fieldorder < 1 || int.TryParse(fields[3], System.Globalization.NumberStyles.Integer, inv, out intensity))
							&& (fieldorder < 2 || int.TryParse(fields[4], System.Globalization.NumberStyles.Integer, inv, out code));
						if (!parsed)
						{
							// Set before the throw so the catch block does not add a second, less
							// specific error.
							suppressMessageFlag = true;
							Messages.AddError(100, "File " + inputfile + ", line " + (l + 1) + " cannot be read: \"" + lines[l] + "\"");
							throw new Exception();
						}
						WKSPointZ pnt = new WKSPointZ();
						pnt.X = x;
						pnt.Y = y;
						pnt.Z = z;
						points.Add(pnt);
						intensities.Add(intensity);
						codes.Add(code);
					}

					// Offsets start at zero, so a file with no points gets zero offsets.
					double xMin = 0, yMin = 0, zMin = 0;
					for (int i = 0; i < points.Count; i++)
					{
						// The i == 0 test seeds each minimum with the first point, so no sentinel
						// value is needed.
						if (i == 0 || points[i].X < xMin) xMin = points[i].X;
						if (i == 0 || points[i].Y < yMin) yMin = points[i].Y;
						if (i == 0 || points[i].Z < zMin) zMin = points[i].Z;
					}

					// The writer is set up as ThinLAS's InitWriter does, for point format 0 of LAS
					// 1.2 with centimetre scale factors.
					// Inputs of the same name in other folders get names of their own, as in LAS To LAS.
					String outfilename = LASToLASFunction.getOutFileName(Path.ChangeExtension(inputfile, ".las"), "", outdirname);
					lasWriter = new LasWriterClass();
					// LAS stores each coordinate as (value minus offset) divided by the scale.
					// With offset 1000 and scale 0.01, X 1234.567 becomes about 23456.7 units, so
					// detail below a centimetre is lost.
					lasWriter.Init(null, sr, outfilename, true, false, false, false, 1, 2, 0, 0, xMin, yMin, zMin, 0.01, 0.01, 0.01);
					UID uid = new UIDClass();
					uid.Value = "{8C2FA539-61F9-4844-868C-D124B01CF16F}";
					lasWriter.SetGUID(uid);
					lasWriter.SetGeneratingSoftware("ArcGIS");
					lasWriter.SetFileSourceID(380);
					lasWriter.SetSystemID("Esri LasWriter");

					// Points are handed to the writer in batches just over 10000, as ThinLAS does.
					for (int i = 0; i < points.Count; i++)
					{
						WKSPointZ pnt = points[i];
						pointLocations.Add(ref pnt);
						intensityArray.Add(intensities[i]);
						codeArray.Add(codes[i]);
						// A batch is flushed once it holds 10001 points, and the final batch at
						// the last point. A file with no points never calls AddPoints but is still
						// finalized.
						if (pointLocations.Count > 10000 || i == points.Count - 1)
						{
							lasWriter.AddPoints(pointLocations, intensityArray, codeArray, null, null, null, null, ref ipdbyte);
							pointLocations.RemoveAll();
							intensityArray.RemoveAll();
							codeArray.RemoveAll();
						}
					}
					lasWriter.Finalize(true, false);
					// Releasing and nulling the writer here keeps the finally block from releasing
					// it a second time.
					System.Runtime.InteropServices.Marshal.ReleaseComObject(lasWriter);
					lasWriter = null;

					if (outlasds != null)
					{
						// Each finished file is added to the dataset as soon as it is written, so
						// the dataset lists files in input order.
						outdse.AddFile(outfilename);
					}
				}

				if (outlasds != null)
				{
					// Statistics are computed over all added files before the dataset is saved.
					outdse.CalculateStatistics(null, false, out srcFileId);
					// The dataset is saved in the output element's folder under the name that now
					// carries its extension.
					outlasds.SaveAs(Path.Combine(lasdsPath, lasdsName), false);
				}
			}
			catch (Exception e)
			{
				if (!suppressMessageFlag)
				{
					Messages.AddError(100, e.Message);
				}
				// A fresh exception tells the host that the run failed; the error description is
				// already in Messages.
				throw new Exception();
			}
			finally
			{
				// If a failure hits while a file is being written, the writer is released here
				// without being finalized.
				if (lasWriter != null)
				{
					System.Runtime.InteropServices.Marshal.ReleaseComObject(lasWriter);
				}
				if (outlasds != null)
				{
					System.Runtime.InteropServices.Marshal.ReleaseComObject(outlasds);
				}
			}
		}

		//Defines the full name (including factory name) of the function.
		public ESRI.ArcGIS.esriSystem.IName FullName
		{
			// The name object comes from the factory, looked up by m_ToolName.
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
		/// Product codes are tried in a fixed order: Advanced, Standard, Basic, Engine,
		/// EngineGeoDB, ArcServer. The first one with 3D Analyst available is initialized and the
		/// extension checked out. The result does not depend on what Initialize or
		/// CheckOutExtension return.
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
				// The metadata file is looked for in the folder the assembly was loaded from.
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
				// The order in which parameters are added fixes the indices Execute,
				// UpdateMessages and UpdateParameters read.
				IArray parameters = new ArrayClass();

				// First parameter - the input text files, one point a line.
				IGPParameterEdit3 inputFiles = new GPParameterClass() as IGPParameterEdit3;
				IGPMultiValueType filesType = new GPMultiValueTypeClass();
				IGPDataType fileType = new DEFileType() as IGPDataType;
				// The member type is set on the multivalue type and on its value alike.
				filesType.MemberDataType = fileType;
				IGPMultiValue filesValue = new GPMultiValueClass();
				filesValue.MemberDataType = fileType;
				inputFiles.DataType = (IGPDataType)filesType;
				inputFiles.Value = (IGPValue)filesValue;
				inputFiles.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				inputFiles.DisplayName = "Input Files";
				inputFiles.Name = "input_files";
				inputFiles.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				parameters.Add(inputFiles);

				// Second parameter - the folder the LAS files are written to.
				IGPParameterEdit3 outputFolder = new GPParameterClass();
				outputFolder.DataType = new DEFolderType() as IGPDataType;
				outputFolder.Value = (IGPValue)(new DEFolderClass());
				outputFolder.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				outputFolder.DisplayName = "Output Folder";
				outputFolder.Name = "output_folder";
				outputFolder.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				parameters.Add(outputFolder);

				IGPCodedValueDomain fieldOrderDomain = new GPCodedValueDomainClass();
				fieldOrderDomain.AddStringCode("0", "X Y Z");
				fieldOrderDomain.AddStringCode("1", "X Y Z Intensity");
				fieldOrderDomain.AddStringCode("2", "X Y Z Intensity Class");

				IGPParameterEdit3 fieldOrder = new GPParameterClass();
				// Execute reads this value with GetAsText and Convert.ToInt32, so the codes "0",
				// "1" and "2" become the field order directly.
				fieldOrder.DataType = new GPVariantType() as IGPDataType;
				fieldOrder.Domain = (IGPDomain)fieldOrderDomain;
				// Defaults the field order to "X Y Z", the first coded value.
				fieldOrder.Value = (IGPValue)fieldOrderDomain.get_Value(0);
				fieldOrder.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				fieldOrder.DisplayName = "Field Order";
				fieldOrder.Name = "field_order";
				fieldOrder.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(fieldOrder);

				// Fourth parameter - header lines skipped at the top of each file.
				IGPParameterEdit3 skipLines = new GPParameterClass();
				// Execute casts a non-empty value to IGPLong, so the type must stay a long.
				skipLines.DataType = new GPLongType() as IGPDataType;
				IGPValue skipDefault = new GPLongClass();
				((IGPLong)skipDefault).Value = 0;
				skipLines.Value = skipDefault;
				skipLines.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				skipLines.DisplayName = "Header Lines To Skip";
				skipLines.Name = "skip_lines";
				skipLines.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				// The count of lines to skip cannot be below zero.
				IGPDomain notBelowZeroDomain = new GPNumericDomainClass() as IGPDomain;
				((IGPNumericDomain)notBelowZeroDomain).LowLimit = 0;
				((IGPNumericDomain)notBelowZeroDomain).LowLimitInclusive = true;
				skipLines.Domain = notBelowZeroDomain;
				parameters.Add(skipLines);

				// Fifth parameter - the coordinate system written into the LAS files.
				IGPParameterEdit3 coordinateSystem = new GPParameterClass();
				coordinateSystem.DataType = new GPCoordinateSystemTypeClass();
				// The default is an empty coordinate system, which Execute turns into a null
				// spatial reference.
				coordinateSystem.Value = new GPCoordinateSystemClass();
				coordinateSystem.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				coordinateSystem.DisplayName = "Coordinate System";
				coordinateSystem.Name = "coordinate_system";
				coordinateSystem.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(coordinateSystem);

				// No default value is set here; Execute builds a dataset only when this value is
				// not empty.
				IGPParameterEdit3 outputLasDataset = new GPParameterClass();
				outputLasDataset.DataType = new DELasDatasetType() as IGPDataType;
				outputLasDataset.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
				outputLasDataset.DisplayName = "Output LAS Dataset";
				outputLasDataset.Name = "output_las_dataset";
				outputLasDataset.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(outputLasDataset);

				return parameters;
			}
		}
		// We do not use the envMgr parameter
		public void UpdateMessages(
			ESRI.ArcGIS.esriSystem.IArray paramvalues, 
			ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr, 
			ESRI.ArcGIS.Geodatabase.IGPMessages Messages)
		{
			IGPParameter inputpara = (IGPParameter)paramvalues.get_Element(0);
			IGPMultiValue inputval = m_GPUtilities.UnpackGPValue(inputpara) as IGPMultiValue;

			// When the input is not a multivalue, there is nothing to check, and validation
			// messages are left as they are.
			if (inputval == null)
			{
				return;
			}

			// The first input file that does not exist adds an error on the input parameter and
			// stops the scan.
			for (int i = 0; i < inputval.Count; i++)
			{
				string inputfile = inputval.get_Value(i).GetAsText();
				if (!File.Exists(inputfile))
				{
					((IGPMessageManager)m_GPUtilities).SetMessageText(esriGPMessageType.esriGPMessageTypeError,
						152, "Input file " + inputfile + " does not exist.", 0, Messages);
					break;
				}
			}
		}
		public void UpdateParameters(
			ESRI.ArcGIS.esriSystem.IArray paramvalues, 
			ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager pEnvMgr)
		{
			// Index 5 is the output LAS dataset parameter.
			IGPParameter outputpara = (IGPParameter)paramvalues.get_Element(5);
			IGPValue outputval = m_GPUtilities.UnpackGPValue(outputpara);

			// Adds a default .lasd extension to the output LAS dataset name, so the name matches
			// what Execute saves.
			String outlasdsname = outputval.GetAsText();
			// "C:\out\points" becomes "C:\out\points.lasd", while a name that already has any
			// extension, such as "tiles.las", is left as it is.
			if (!outputval.IsEmpty() && !System.IO.Path.HasExtension(outlasdsname))
			{
				outlasdsname = System.IO.Path.ChangeExtension(outlasdsname, ".lasd");
				outputval.SetAsText(outlasdsname);
				// The changed value is written back into the parameter so that validation and
				// Execute see the new name.
				m_GPUtilities.PackGPValue(outputval, outputpara);
			}
		}

		/// <summary>
		/// The order matters: UpdateParameters changes values first, InternalValidate then checks
		/// them against the template, and UpdateMessages adds file checks to the same message set.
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
