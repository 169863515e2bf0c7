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

			// The conversion itself comes with this tool's issue (ASCII Text To LAS).
			throw new NotImplementedException();
		}

		//Defines the full name (including factory name) of the function.
		public ESRI.ArcGIS.esriSystem.IName FullName
		{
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
		public bool IsLicensed()
		{
			bool bFlag = false;
			esriLicenseStatus ls = esriLicenseStatus.esriLicenseAvailable;
			IAoInitialize pIAoI = new AoInitializeClass();

			// Product levels are tried from highest to lowest. The first one that has 3D Analyst
			// available is initialized and the extension is checked out.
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
				string pMetadataPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),m_metadatafile);
				return pMetadataPath;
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
				coordinateSystem.Value = new GPCoordinateSystemClass();
				coordinateSystem.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				coordinateSystem.DisplayName = "Coordinate System";
				coordinateSystem.Name = "coordinate_system";
				coordinateSystem.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				parameters.Add(coordinateSystem);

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
			IGPParameter outputpara = (IGPParameter)paramvalues.get_Element(5);
			IGPValue outputval = m_GPUtilities.UnpackGPValue(outputpara);

			// Adds a default .lasd extension to the output LAS dataset name, so the name matches
			// what Execute saves.
			String outlasdsname = outputval.GetAsText();
			if (!outputval.IsEmpty() && !System.IO.Path.HasExtension(outlasdsname))
			{
				outlasdsname = System.IO.Path.ChangeExtension(outlasdsname, ".lasd");
				outputval.SetAsText(outlasdsname);
				m_GPUtilities.PackGPValue(outputval, outputpara);
			}
		}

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
