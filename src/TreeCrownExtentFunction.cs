/*
 * Turns a set of canopy peak points and a canopy height raster into crown outline polygons by
 * chaining geoprocessing tools through temporary .tif rasters. Execute burns the points into a
 * raster and masks the height surface below the minimum height. It then flips the surface upside
 * down and traces flow on it, so each cell drains toward a tree top. Watershed, run with the
 * points as pour points, labels each cell with the object ID of its peak, and those zones are
 * converted to polygons. Parameters are read by position in the order ParameterInfo builds them:
 * peaks, height raster, output polygons, minimum height.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;

namespace DDDAnalystSampleTools
{
  public class TreeCrownExtentFunction : IGPFunction2
  {
    /// <summary>
    /// Parameter list cached on the first Validate call, so later validations reuse it instead of
    /// rebuilding it from ParameterInfo.
    /// </summary>
    private IArray m_Parameters;
    private IGPUtilities m_GPUtilities;
    /// <summary>
    /// Serves as the tool name returned by Name, the key for looking up FullName in the function
    /// factory, and the name passed when a default output path is derived.
    /// </summary>
    private string m_ToolName = "TreeCrownExtent";
    /// <summary>
    /// Resolved against the folder of the running assembly by MetadataFile.
    /// </summary>
    private string m_metadatafile = "TreeCrownExtent.xml";

    public TreeCrownExtentFunction()
    {
      m_GPUtilities = new GPUtilitiesClass();
    }

    #region IGPFunction Members

    public UID DialogCLSID
    {
      get { return null; }
    }

    public string DisplayName
    {
      get { return "Tree Crown Extent"; }
    }

    public void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
    {
      // Get the parameters
      IGPParameter inobjper = (IGPParameter)paramvalues.get_Element(0);
      // Index 0 holds the peak points, either a feature class on disk or a layer.
      IGPValue inobjvar = m_GPUtilities.UnpackGPValue(inobjper);

      IGPParameter dsmper = (IGPParameter)paramvalues.get_Element(1);
      // Index 1 holds the height raster, either a raster dataset or a raster layer.
      IGPValue dsmvar = m_GPUtilities.UnpackGPValue(dsmper);

      IGPParameter outputper = (IGPParameter)paramvalues.get_Element(2);
      IGPValue outputvar = m_GPUtilities.UnpackGPValue(outputper);

      IGPParameter minimumheightper = (IGPParameter)paramvalues.get_Element(3);
      // Index 3 holds the minimum height as a GP double; its domain in ParameterInfo keeps it
      // above zero.
      IGPValue minimumheightvar = m_GPUtilities.UnpackGPValue(minimumheightper);

      IRasterDataset2 pDSMRds = null;
      IPnt pCellSize = null;
      IFeatureClass pInFeatureClass = null;
      IQueryFilter pQueryFilter = null;
      IFeatureCursor pFeatureCursor = null;
      IDoubleArray pValues = new DoubleArrayClass();
      ISpatialReference pSpatialRef = null;
      IProgressor pProgressor = null;
      IGPEnvironment pGpEnv = null;
      IGPExtent pGpExtent = null;
      IEnvelope pAnalysisExtents = null;
      IEnvelope pEnvelope = null;
      esriGPExtentEnum pGpExtentType;
      IGPValue envValue = null;
      double minHeight = -1.0;
      int featureCount = -1;
      bool isCanceled = false;

      try
      {
        // A feature class on disk opens directly; a layer is decoded into its feature class plus a
        // query filter for any selection or definition query.
        if (inobjvar is DEFeatureClass)
          pInFeatureClass = (IFeatureClass)m_GPUtilities.OpenDataset(inobjvar);
        else
          m_GPUtilities.DecodeFeatureLayer(inobjvar, out pInFeatureClass, out pQueryFilter);

        // Counts only the features that pass the layer's filter, or all features when the filter
        // is null; the count becomes the progressor's maximum range.
        featureCount = pInFeatureClass.FeatureCount(pQueryFilter);

        if (dsmvar is DERasterDataset)
          pDSMRds = (IRasterDataset2)m_GPUtilities.OpenDataset(dsmvar);
        else
        {
          // A raster layer does not expose its dataset directly, so the code goes from layer to
          // raster to the underlying dataset.
          IRasterLayer pInLayer = (IRasterLayer)m_GPUtilities.DecodeLayer(dsmvar);
          IRaster2 pDSMRaster = (IRaster2)pInLayer.Raster;
          pDSMRds = (IRasterDataset2)pDSMRaster.RasterDataset;
          // The intermediate raster and layer are released once the dataset reference is held;
          // only pDSMRds is kept and released in finally.
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pDSMRaster);
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pInLayer);
        }

        // Get the cell size.
        IRaster2 pDSMFullRaster = pDSMRds.CreateFullRaster() as IRaster2;
        // The mean cell size of the full raster supplies the cell size later used when the points
        // are rasterized, so peaks line up with the height grid.
        pCellSize = ((IRasterProps)pDSMFullRaster).MeanCellSize();
        System.Runtime.InteropServices.Marshal.ReleaseComObject(pDSMFullRaster);

        minHeight = ((IGPDouble)minimumheightvar).Value;

        //Getting the extent information, if one is available
        pGpEnv = envMgr.FindEnvironment("extent");
        // The extent environment can hold a newer IGPExtent or an older GPEnvelope; each form is
        // copied into a plain envelope. pEnvelope stays null when neither form gives a value.
        envValue = pGpEnv.Value;
        if (envValue is IGPExtent)
        {
          // One of the newer extent environment settings has been set
          pGpExtent = (IGPExtent)envValue;
          pAnalysisExtents = pGpExtent.GetExtent(out pGpExtentType);
          if (pGpExtentType == esriGPExtentEnum.esriGPExtentValue)
          {
            // A blank text value means no explicit extent was given, so no envelope is built.
            if (!(((IGPValue)pGpExtent).GetAsText().Equals("")))
            {
              // Need to convert to a simple envelope
              pEnvelope = new EnvelopeClass();
              // Only the four bounds are copied, so the new envelope carries no spatial reference
              // from the environment.
              pEnvelope.XMin = pAnalysisExtents.XMin;
              pEnvelope.XMax = pAnalysisExtents.XMax;
              pEnvelope.YMin = pAnalysisExtents.YMin;
              pEnvelope.YMax = pAnalysisExtents.YMax;
            }
          }
        }
        else if (envValue is GPEnvelope)
        {
          // Old environment envelope has been set
          IEnvelope pGPEnvelope = ((IGPUtilities2)m_GPUtilities).GetExtent(envValue, out pGpExtentType);
          if (pGPEnvelope != null)
          {
            pEnvelope = new EnvelopeClass();
            pEnvelope.XMin = pGPEnvelope.XMin;
            pEnvelope.XMax = pGPEnvelope.XMax;
            pEnvelope.YMin = pGPEnvelope.YMin;
            pEnvelope.YMax = pGPEnvelope.YMax;
          }
        }
        IRelationalOperator relOp = (IRelationalOperator)pEnvelope;

        // Set the progress bar
        pProgressor = TrackCancel.Progressor;
        // The progressor is used as a step progressor with a step of one per feature.
        IStepProgressor pStepProgessor = (IStepProgressor)pProgressor;
        pStepProgessor.StepValue = 1;
        pStepProgessor.MaxRange = featureCount;
        pProgressor.Show();

        //If output_workspace is blank, scratch folder location is used
        pGpEnv = envMgr.FindEnvironment("scratchWorkspace");
        string scratchpath =
            ((IDataElement)pGpEnv.Value).GetPath();
        // With no scratch workspace the system temp folder is used. A path containing ".gdb" is
        // replaced by its parent folder, so the .tif scratch rasters are written beside the
        // geodatabase as ordinary files rather than inside it.
        if (scratchpath == "")
          scratchpath = System.IO.Path.GetTempPath();
        else if (scratchpath.Contains(".gdb"))
          scratchpath = System.IO.Directory.GetParent(scratchpath).FullName;

        // Set up the parameters
        IGeoProcessor2 pGP = new GeoProcessorClass();
        // Intermediate rasters are kept off the map; only the final polygon step turns this back
        // on.
        pGP.AddOutputsToMap = false;
        IVariantArray pArray = new VarArrayClass();
        string inputName = inobjper.Value.GetAsText();

        pArray.Add(inobjvar);
        // Rasterizing on the OID field gives each peak cell the object ID of its point.
        pArray.Add(pInFeatureClass.OIDFieldName);

        // Set up the output name
        string treepeaksraster = GetUniqueScratchRasterName(scratchpath, "peaks.tif");
        pArray.Add(treepeaksraster);
        // The two null entries leave the intervening optional arguments of the conversion tool at
        // their defaults, so that the cell size lands in its own position.
        pArray.Add(null);
        pArray.Add(null);

        // Use the dsm cell size for this raster, too - who cares, we just want tree locations
        pArray.Add(pCellSize.X);

        // Execute the tool
        pGP.Execute("PointToRaster_conversion", pArray, TrackCancel);
        // The same argument array is reused for every tool, so it must be emptied after each call
        // or the next tool would receive stale leading arguments.
        pArray.RemoveAll();

        // Step 2
        string stepString = "IsNull(\"" + treepeaksraster + "\")";
        // IsNull gives 1 where no peak point fell and 0 on peak cells; step 5 relies on that 0 to
        // find the peaks.
        pArray.Add(stepString);

        // Set up the output name
        string pNullTreePeaks = GetUniqueScratchRasterName(scratchpath, "nullpeaks.tif");
        pArray.Add(pNullTreePeaks);

        // Execute the tool
        pGP.Execute("RasterCalculator_sa", pArray, TrackCancel);
        pArray.RemoveAll();

        // Step 3
        pArray.Add(dsmvar);
        // The height raster serves both as the condition raster tested by the where clause and as
        // the source of the values kept where the test fails.
        pArray.Add(dsmvar);

        // Set up the output name
        string pLowNullDSM = GetUniqueScratchRasterName(scratchpath, "lownulldsm.tif");
        pArray.Add(pLowNullDSM);

        // Invariant culture keeps the decimal point a period in the expression whatever the
        // machine locale, so a minimum of 2.5 yields "Value" < 2.5. Cells below that height become
        // NoData, which removes ground and low vegetation.
        stepString = "\"Value\" < " + minHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
        pArray.Add(stepString);

        // Execute the tool
        pGP.Execute("SetNull_sa", pArray, TrackCancel);
        pArray.RemoveAll();

        // Step 4
        pArray.Add(pLowNullDSM);
        // Multiplying by -1 turns crowns into basins. A tree top at 12 becomes -12, the lowest
        // point of its crown, while edges at 3 become -3.
        pArray.Add(-1);

        // Set up the output name
        string pInvertDSMRas = GetUniqueScratchRasterName(scratchpath, "invertdsm.tif");
        pArray.Add(pInvertDSMRas);

        // Execute the tool
        pGP.Execute("Times_3d", pArray, TrackCancel);
        pArray.RemoveAll();

        // Step 5
        stepString = "SetNull(\"" + pNullTreePeaks + "\"==0, \"" + pInvertDSMRas + "\")";
        pArray.Add(stepString);

        // Set up the output name
        string pNullPeaksInvertedDSM = GetUniqueScratchRasterName(scratchpath, "nullpeaksinverteddsm.tif");
        pArray.Add(pNullPeaksInvertedDSM);

        // Execute the tool
        pGP.Execute("RasterCalculator_sa", pArray, TrackCancel);
        pArray.RemoveAll();

        // Step 6
        pArray.Add(pNullPeaksInvertedDSM);

        // Set up the output name
        string tFlowDirOutRas = GetUniqueScratchRasterName(scratchpath, "flowdir.tif");
        // Flow direction over the inverted surface points downhill, which on the original canopy
        // means toward the nearest tree top.
        pArray.Add(tFlowDirOutRas);

        // Execute the tool
        pGP.Execute("FlowDirection_sa", pArray, TrackCancel);
        pArray.RemoveAll();

        // Step 7
        pArray.Add(tFlowDirOutRas);
        // The original peak input serves as the pour points, and the OID field added below names
        // the pour point field, so each watershed zone carries the ID of its peak.
        pArray.Add(inobjvar);

        // Set up the output name
        string pWatershedRaster = GetUniqueScratchRasterName(scratchpath, "watershed.tif");
        pArray.Add(pWatershedRaster);
        pArray.Add(pInFeatureClass.OIDFieldName);

        // Execute the tool
        pGP.Execute("Watershed_sa", pArray, TrackCancel);
        pArray.RemoveAll();

        // Step 8
        pGP.AddOutputsToMap = true;
        pArray.Add(pWatershedRaster);
        // The catalog path of the output parameter is the full location where the polygons are
        // written.
        string pOutPolygonFile = ((IDataElement)outputvar).CatalogPath;
        pArray.Add(pOutPolygonFile);

        // Execute the tool
        pGP.Execute("RasterToPolygon_conversion", pArray, TrackCancel);
        pArray.RemoveAll();

        // Delete the intermediate files
        pArray.Add(treepeaksraster);
        pGP.Execute("Delete_management", pArray, TrackCancel);
        pArray.RemoveAll();

        pArray.Add(pNullTreePeaks);
        pGP.Execute("Delete_management", pArray, TrackCancel);
        pArray.RemoveAll();

        pArray.Add(pLowNullDSM);
        pGP.Execute("Delete_management", pArray, TrackCancel);
        pArray.RemoveAll();

        pArray.Add(pInvertDSMRas);
        pGP.Execute("Delete_management", pArray, TrackCancel);
        pArray.RemoveAll();

        pArray.Add(pNullPeaksInvertedDSM);
        pGP.Execute("Delete_management", pArray, TrackCancel);
        pArray.RemoveAll();

        pArray.Add(tFlowDirOutRas);
        pGP.Execute("Delete_management", pArray, TrackCancel);
        pArray.RemoveAll();

        pArray.Add(pWatershedRaster);
        pGP.Execute("Delete_management", pArray, TrackCancel);
        pArray.RemoveAll();

        if (pQueryFilter != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pQueryFilter);

        if (pProgressor != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pProgressor);
        // Nulling the progressor after release keeps the finally block from releasing the same COM
        // object a second time.
        pProgressor = null;

        if (pGpEnv != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pGpEnv);

        if (pGpExtent != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pGpExtent);

        if (pAnalysisExtents != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pAnalysisExtents);
        
        if (pEnvelope != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnvelope);
        
        if (pFeatureCursor != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pFeatureCursor);
      }
      catch (Exception ex)
      {
        // Only report the error if the user did not cancel the operation.
        if (!(isCanceled))
          Messages.AddError(100, ex.Message);
        // After the error message is logged under code 100, a new exception is thrown so the tool
        // ends in failure; the original exception text reaches the user only through the message.
        throw new Exception();
      }
      finally
      {
        // Clean up

        if (pDSMRds != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pDSMRds);

        // pSpatialRef is never assigned in Execute, so this release only takes effect if that
        // changes.
        if (pSpatialRef != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pSpatialRef);

        if (pProgressor != null)
          System.Runtime.InteropServices.Marshal.ReleaseComObject(pProgressor);
      }
    }

    /// <summary>
    /// Returns a path under outRasPath that does not yet exist as a file by adding a counter before
    /// the extension. If peaks.tif exists, peaks_1.tif is tried, then peaks_2.tif, and so on. The
    /// base name always comes from the first full name, so suffixes do not pile up as
    /// peaks_1_2.tif.
    /// </summary>
    private string GetUniqueScratchRasterName(
      string outRasPath,
      string shortName)
    {
      string fullName = System.IO.Path.Combine(outRasPath, shortName);
      var i = 1;
      var candidatePath = fullName;

      while (System.IO.File.Exists(candidatePath))
      {
        shortName =
          System.IO.Path.GetFileNameWithoutExtension(fullName) +
          "_" + i +
          System.IO.Path.GetExtension(shortName);
        candidatePath = System.IO.Path.Combine(outRasPath, shortName);
        i++;
      }
      return candidatePath;
    }


    public ESRI.ArcGIS.esriSystem.IName FullName
    {
      get
      {
        // The factory is asked for the tool by m_ToolName, so the name here must match one the
        // factory can produce.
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
    /// Checks product levels in a fixed order: Advanced, Standard, Basic, Engine, Engine
    /// GeoDatabase and ArcGIS Server. At the first level where 3D Analyst reports available, the
    /// code initializes that product and checks the extension out. It returns false only when no
    /// level reports the extension available, and later levels are never tried once one matches.
    /// </summary>
    public bool IsLicensed()
    {
      bool usable = false;
      //Set the license check to esriLicenseAvailable
      esriLicenseStatus licenseStatus = esriLicenseStatus.esriLicenseAvailable;
      IAoInitialize aoInitialize = new AoInitializeClass();

      //Check for 3D Analyst availability
      if (aoInitialize.IsExtensionCodeAvailable(
        esriLicenseProductCode.esriLicenseProductCodeAdvanced, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst)
        == licenseStatus)
      {
        //Attempt to initialize an Advanced license
        aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeAdvanced);
        //Checkout 3D Analyst extension
        aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
        usable = true;
      }
      else if (aoInitialize.IsExtensionCodeAvailable(
        esriLicenseProductCode.esriLicenseProductCodeStandard, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst)
        == licenseStatus)
      {
        //Attempt to initialize a Standard license
        aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeStandard);
        //Checkout 3D Analyst extension
        aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
        usable = true;
      }
      else if (aoInitialize.IsExtensionCodeAvailable(
        esriLicenseProductCode.esriLicenseProductCodeBasic, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst)
        == licenseStatus)
      {
        //Attempt to initialize a Basic license
        aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeBasic);
        //Checkout 3D Analyst extension
        aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
        usable = true;
      }
      else if (aoInitialize.IsExtensionCodeAvailable(
        esriLicenseProductCode.esriLicenseProductCodeEngine, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst)
        == licenseStatus)
      {
        //Attempt to initialize an Engine license
        aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
        //Checkout 3D Analyst extension
        aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
        usable = true;
      }
      else if (aoInitialize.IsExtensionCodeAvailable(
        esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst)
        == licenseStatus)
      {
        //Attempt to initialize an Engine GeoDatabase license
        aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngineGeoDB);
        //Checkout 3D Analyst extension
        aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
        usable = true;
      }
      else if (aoInitialize.IsExtensionCodeAvailable(
        esriLicenseProductCode.esriLicenseProductCodeArcServer, esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst)
        == licenseStatus)
      {
        //Attempt to initialize an ArcGIS Server license
        aoInitialize.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcServer);
        //Checkout 3D Analyst extension
        aoInitialize.CheckOutExtension(esriLicenseExtensionCode.esriLicenseExtensionCode3DAnalyst);
        usable = true;
      }



      return usable;
    }

    public string MetadataFile
    {
      get 
      {
        // The metadata XML is expected in the same folder as the assembly that holds this tool.
        return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_metadatafile);
      }
    }

    public string Name
    {
      get { return m_ToolName; }
    }

    /// <summary>
    /// The order of parameters added here fixes the indices that Execute and UpdateParameters read
    /// by position.
    /// </summary>
    public IArray ParameterInfo
    {
      get
      {
        IArray outArray = new ArrayClass();

        // First parameter
        IGPParameterEdit3 inFeats = new GPParameterClass() as IGPParameterEdit3;
        inFeats.DataType = new GPFeatureLayerTypeClass();
        inFeats.Value = new GPFeatureLayerClass();
        inFeats.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
        inFeats.DisplayName = "Input Canopy Peak Points";
        inFeats.Name = "input_canopy_peak_points";
        inFeats.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
        // create a domain to ensure only points are selected on the input side
        IGPFeatureClassDomain inFeatDomain = new GPFeatureClassDomainClass();
        // The domain admits only simple point feature classes, since each point serves as both a
        // rasterized peak and a watershed pour point.
        inFeatDomain.AddFeatureType(esriFeatureType.esriFTSimple);
        // Add the Geometry Type to the domain
        inFeatDomain.AddType(esriGeometryType.esriGeometryPoint);
        inFeats.Domain = inFeatDomain as IGPDomain;
        outArray.Add(inFeats);

        // Second parameter
        IGPParameterEdit3 surface = new GPParameterClass() as IGPParameterEdit3;
        surface.DataType = new GPRasterLayerTypeClass();
        surface.Value = new GPRasterLayerClass();
        surface.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
        surface.DisplayName = "Input Raster Canopy Height Model";
        surface.Name = "input_raster_canopy_height_model";
        surface.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
        outArray.Add(surface);

        // Third parameter
        IGPParameterEdit3 output = new GPParameterClass() as IGPParameterEdit3;
        // A feature class data element is used, so the output is a new dataset path rather than an
        // existing layer.
        output.DataType = new DEFeatureClassTypeClass();
        output.Direction = esriGPParameterDirection.esriGPParameterDirectionOutput;
        output.DisplayName = "Output Polygons";
        output.Name = "output_polygons";
        output.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
        IGPFeatureClassDomain FeatDomain = new GPFeatureClassDomainClass();
        FeatDomain.AddFeatureType(esriFeatureType.esriFTSimple);
        // Add the Geometry Type to the domain
        FeatDomain.AddType(esriGeometryType.esriGeometryPolygon);
        output.Domain = FeatDomain as IGPDomain;
        outArray.Add(output);

        // Low limit 0, exclusive, so the minimum height must be strictly positive; the default set
        // below is 2.
        IGPDomain heightDomain = new GPNumericDomainClass();
        (heightDomain as IGPNumericDomain).LowLimit = 0;
        (heightDomain as IGPNumericDomain).LowLimitInclusive = false;

        // Fourth parameter
        IGPParameterEdit3 minHeight = new GPParameterClass() as IGPParameterEdit3;
        minHeight.DataType = new GPDoubleTypeClass();
        IGPValue defValue = new GPDoubleClass();
        (defValue as IGPDouble).Value = 2;
        minHeight.Value = defValue;
        minHeight.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
        minHeight.DisplayName = "Minimum Height";
        minHeight.Name = "minimum_height";
        minHeight.Domain = heightDomain;
        minHeight.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
        outArray.Add(minHeight);

        return outArray;
      }
    }

    public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
    {
    }

    public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
    {
      IGPParameter inobjper = (IGPParameter)paramvalues.get_Element(0);
      IGPValue inobjvar = m_GPUtilities.UnpackGPValue(inobjper);
      IGPParameter outputper = (IGPParameter)paramvalues.get_Element(2);
      IGPValue outputvar = m_GPUtilities.UnpackGPValue(outputper);

      // A default output path is filled in only when the user has not touched the output and it is
      // still empty, so a value the user typed is never overwritten.
      if (!outputper.Altered)
      {
        if (outputvar.IsEmpty())
        {

          string desiredExtension = "";
          // When the input text ends in .shp, whatever its case, the derived output also asks for
          // a shapefile; for any other input, desiredExtension stays blank.
          string ext = Path.GetExtension(inobjvar.GetAsText());

          //Call GenerateDefaultOutputValue to generate an appropriate value for default output
          if (String.Compare(ext, ".shp", true) == 0)
            desiredExtension = "shp";
          IGPValue derivedOutput = m_GPUtilities.GenerateDefaultOutputValue(pEnvMgr, this.Name, outputper, inobjvar, desiredExtension, 27);

          //Set the derived value into output parameter
          m_GPUtilities.PackGPValue(derivedOutput, outputper);
        }
      }

    }

    /// <summary>
    /// Builds the parameter cache on first use and runs UpdateParameters before internal validation
    /// when updateValues is set, so derived defaults are checked too. Messages then pass through
    /// UpdateMessages, which adds nothing, before they are returned.
    /// </summary>
    public IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
    {
      // The member m_Parameters has accessors that are used to get the input variables.
      if (m_Parameters == null)
        m_Parameters = this.ParameterInfo;

      if (updateValues)
        this.UpdateParameters(paramvalues, envMgr);

      IGPMessages validateMsgs = m_GPUtilities.InternalValidate(m_Parameters, paramvalues, updateValues, true, envMgr);

      this.UpdateMessages(paramvalues, envMgr, validateMsgs);
      return validateMsgs;
    }
    #endregion

  }
}
