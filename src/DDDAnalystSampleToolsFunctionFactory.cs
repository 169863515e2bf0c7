/*
 * Publishes 43 geoprocessing tools to ArcGIS through one COM-registered function factory. COM
 * registration calls Reg and Unreg, which add this class to, or remove it from, the component
 * category for geoprocessing function factories. After that, the framework asks the factory for
 * its list of tool names and, later, for a tool object by name. Each tool is described once, at a
 * zero-based index in CreateGPFunctionNames, and is reached by its Name string. GetFunctionNames
 * walks indexes 0 through 42, GetFunctionName turns a Name into its index, and GetFunction turns
 * the same Name into a new tool object. The three switches and the loop bound share no state but
 * must agree, so adding or renumbering a tool means editing all four places together.
 */
using System;

using System.Runtime.InteropServices;

using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;

namespace DDDAnalystSampleTools
{
   /// <summary>
   /// The fixed Guid is this class's COM identity, and the CLSID property reports the same value
   /// back. Changing it turns the factory into a different COM class from the one registered
   /// before.
   /// </summary>
   [Guid("1358abfa-b1ab-49db-9cb8-2c231d54b1bf")]
   [ComVisible(true)]
   public class DDDAnalystSampleToolsFunctionFactory : IGPFunctionFactory
   {
      #region Registration (Do not modify)
      // Function Factory COM registration. This code should not be changed or moved.
      [ComRegisterFunction()]
      private static void Reg(string regKey)
      {
         // Runs when the assembly is registered for COM. regKey is the registry key of this class,
         // and Register places the class in the category where geoprocessing function factories
         // are listed.
         GPFunctionFactories.Register(regKey); //Register the Function in ArcObjects.
      }

      /// <summary>
      /// Runs when the assembly is unregistered from COM. It mirrors Reg by passing the same kind
      /// of key to Unregister.
      /// </summary>
      [ComUnregisterFunction()]
      private static void Unreg(string regKey)
      {
         // This is the counterpart of Register in Reg, so the category entry that Reg adds is
         // removed when the assembly is unregistered.
         GPFunctionFactories.Unregister(regKey); //Unregister the Function in ArcObjects
      }
      #endregion 

      /// <summary>
      /// Public method for creating IGPFunctionName based on index.  0 based top level.  
      /// Modify this code to sort functions within a specific index.
      /// An exception will be thrown by the framework if CreateGPFunctionNames(...) returns a null.
      /// </summary>
      /// <param name="index">0-based toolbox index<./param>
      /// <returns></returns>
      private IGPFunctionName CreateGPFunctionNames(long index)
      {
         // A new name object is built on every call, so no two callers receive the same instance.
         // The switch below fills it in through its IGPName view.
         IGPFunctionName gpFunctionName = new GPFunctionName() as IGPFunctionName;
         // This is set before the switch, so every returned entry carries the Advanced product
         // code as its minimum product level. That includes an index with no matching case.
         gpFunctionName.MinimumProduct = esriProductCode.esriProductCodeAdvanced;

         // Each index from 0 to 42 fills the same four texts plus Factory. Name is the key that
         // GetFunction and GetFunctionName match on, character for character. DisplayName,
         // Description and Category are descriptive text that no lookup in this class reads. Tools
         // whose Category strings are identical share a category. The cases use seven: Lidar
         // Management, Lidar Classification, Lidar Analysis, Conversion, Feature Analysis, TIN and
         // Surface Analysis.
         switch (index)
         {
            // An index is only a position in the list that GetFunctionNames builds; it is not
            // stored anywhere. Renumbering a case needs the matching number in GetFunctionName
            // changed at the same time, or a Name would resolve to another tool's description.
            case 0:
                  // The as-cast views the object created above rather than making a new one. Every
                  // property set here therefore lands on the gpFunctionName that the method
                  // returns.
                  IGPName lasToLAS = gpFunctionName as IGPName; 
                  lasToLAS.Category = "Lidar Management";
                  lasToLAS.Description = "Exports LAS files.";
                  lasToLAS.DisplayName = "LAS To LAS";
                  lasToLAS.Name = "LASToLAS";
                  // Factory = this links the name object back to this factory instance. The tool
                  // can then be created later by passing its Name, here LASToLAS, to GetFunction
                  // on the same factory.
                  lasToLAS.Factory = this;
               break; 
            case 1:
                  IGPName rearrange = gpFunctionName as IGPName;
                  rearrange.Category = "Lidar Management";
                  rearrange.Description = "Rearranges all LAS files in input LAS Dataset and writes rearranged files at the target folder location.";
                  rearrange.DisplayName = "Rearrange LAS Points";
                  rearrange.Name = "RearrangeLASPoints";
                  rearrange.Factory = this;                         // this->GPFactory
               break;
            case 2:
                  IGPName processModelKeyPointClassification = gpFunctionName as IGPName;
                  processModelKeyPointClassification.Category = "Lidar Classification";
                  processModelKeyPointClassification.Description = "Classifies full resolution ground points into a set of thinned model key points.";
                  processModelKeyPointClassification.DisplayName = "Classify LAS Model Key Points";
                  // The key ClassifyLASModelKeyPoints maps to ModelKeyFunction in GetFunction and
                  // back to index 2 in GetFunctionName. Tool names and class names differ here, so
                  // only the Name string connects them.
                  processModelKeyPointClassification.Name = "ClassifyLASModelKeyPoints";
                  processModelKeyPointClassification.Factory = this;
               break;
            case 3:
                  IGPName processHeightAboveGround= gpFunctionName as IGPName;
                  processHeightAboveGround.Category = "Lidar Classification";
                  processHeightAboveGround.Description = "Classifies points based on height above ground.";
                  processHeightAboveGround.DisplayName = "Classify LAS By Height";
                  // ClassifyLASByHeight is built by HeightAboveGroundFunction in GetFunction.
                  // Renaming this Name string without changing both lookup switches would leave
                  // the tool listed but impossible to create.
                  processHeightAboveGround.Name = "ClassifyLASByHeight";
                  processHeightAboveGround.Factory = this;
               break;   
            case 4:
                IGPName classifyLASGroundPoints = gpFunctionName as IGPName;
                classifyLASGroundPoints.Category = "Lidar Classification";
                classifyLASGroundPoints.Description = "Classifies points into ground and non-ground points.";
                classifyLASGroundPoints.DisplayName = "Classify LAS Ground Points";
                classifyLASGroundPoints.Name = "ClassifyLASGroundPoints";
                classifyLASGroundPoints.Factory = this;                         
               break;
            case 5:
                  IGPName createPRJForLAS = gpFunctionName as IGPName;
                  createPRJForLAS.Category = "Lidar Management";
                  createPRJForLAS.Description = "Creates PRJ files for LAS files.";
                  createPRJForLAS.DisplayName = "Create PRJ for LAS";
                  createPRJForLAS.Name = "CreatePRJForLAS";
                  createPRJForLAS.Factory = this;
               break;
            case 6:
                  IGPName lasDSTopoint = gpFunctionName as IGPName;
                  lasDSTopoint.Category = "Conversion";
                  lasDSTopoint.Description = "Converts LAS dataset to point feature class";
                  lasDSTopoint.DisplayName = "LAS Dataset To Point";
                  // The lookup key is the Name LASDatasetToPoint, which GetFunction answers with
                  // LASDatasetToPointFunction. The spaced display text "LAS Dataset To Point" is
                  // never used for lookup.
                  lasDSTopoint.Name = "LASDatasetToPoint";
                  lasDSTopoint.Factory = this;
                break;
            case 7:
                  IGPName LASPointsStatsByArea = gpFunctionName as IGPName;
                  LASPointsStatsByArea.Category = "Lidar Analysis";
                  LASPointsStatsByArea.Description = "Generates stats for LAS points within polygons";
                  LASPointsStatsByArea.DisplayName = "LAS Point Statistics By Area";
                  LASPointsStatsByArea.Name = "LASPointStatsByArea";
                  LASPointsStatsByArea.Factory = this;
                 break;
            case 8:
                  IGPName LocateLASPointsByProximity = gpFunctionName as IGPName;
                  LocateLASPointsByProximity.Category = "Lidar Analysis";
                  LocateLASPointsByProximity.Description = "Locates LAS points within 3D proximity to 3D features";
                  LocateLASPointsByProximity.DisplayName = "Locate LAS Points By Proximity";
                  LocateLASPointsByProximity.Name = "LocateLASPointsByProximity";
                  LocateLASPointsByProximity.Factory = this;
                 break;
            case 9:
                  IGPName LASFileExtentAsPolygon = gpFunctionName as IGPName;
                  LASFileExtentAsPolygon.Category = "Conversion";
                  LASFileExtentAsPolygon.Description = "Outputs polygons summarizing LAS files referenced by a LAS dataset";
                  LASFileExtentAsPolygon.DisplayName = "LAS File Extent As Polygon";
                  LASFileExtentAsPolygon.Name = "LASFileExtentAsPolygon";
                  LASFileExtentAsPolygon.Factory = this;
                 break;
            case 10:
                  IGPName ConvertAsciiToLas = gpFunctionName as IGPName;
                  ConvertAsciiToLas.Category = "Conversion";
                  ConvertAsciiToLas.Description = "Converts ASCII text format point data into LAS format";
                  ConvertAsciiToLas.DisplayName = "ASCII Text To LAS";
                  ConvertAsciiToLas.Name = "ASCIITextToLAS";
                  ConvertAsciiToLas.Factory = this;
                 break;
            case 11:
                  IGPName classifyLASRooftopPoints = gpFunctionName as IGPName;
                  classifyLASRooftopPoints.Category = "Lidar Classification";
                  classifyLASRooftopPoints.Description = "Finds rooftop points and assigns them to the building class";
                  classifyLASRooftopPoints.DisplayName = "Classify LAS Rooftop Points";
                  classifyLASRooftopPoints.Name = "ClassifyLASRooftopPoints";
                  classifyLASRooftopPoints.Factory = this;
                 break;
              case 12:
                  IGPName Simplify3DLine = gpFunctionName as IGPName;
                  Simplify3DLine.Category = "Feature Analysis";
                  Simplify3DLine.Description = "Generalizes 3D lines based on a user specified tolerance";
                  Simplify3DLine.DisplayName = "Simplify 3D Line";
                  Simplify3DLine.Name = "Simplify3DLine";
                  Simplify3DLine.Factory = this;
                 break;
            case 13:
                  IGPName Sampleztolas = gpFunctionName as IGPName;
                  Sampleztolas.Category = "Lidar Analysis";
                  Sampleztolas.Description = "Converts 2D input to 3D by sampling Z from LAS";
                  Sampleztolas.DisplayName = "Sample Z From LAS";
                  Sampleztolas.Name = "SampleZFromLAS";
                  Sampleztolas.Factory = this;
                 break;
            case 14:
                  IGPName LasFileInformation = gpFunctionName as IGPName;
                  LasFileInformation.Category = "Lidar Management";
                  LasFileInformation.Description = "Writes information about LAS/zLAS files to text readable files";
                  LasFileInformation.DisplayName = "LAS File Information";
                  LasFileInformation.Name = "LASFileInformation";
                  LasFileInformation.Factory = this;
                 break;
            case 15:
                  IGPName SetTINNodeZ = gpFunctionName as IGPName;
                  SetTINNodeZ.Category = "TIN";
                  SetTINNodeZ.Description = "Replaces TIN node Z values with values from a point feature class";
                  SetTINNodeZ.DisplayName = "Set TIN Node Z";
                  SetTINNodeZ.Name = "SetTINNodeZ";
                  SetTINNodeZ.Factory = this;
                 break;
            case 16:
                  IGPName ClosestTINNode = gpFunctionName as IGPName;
                  ClosestTINNode.Category = "TIN";
                  ClosestTINNode.Description = "Assign the index, tag value, or z of the closest TIN node to a point";
                  ClosestTINNode.DisplayName = "Closest TIN Node";
                  ClosestTINNode.Name = "ClosestTINNode";
                  ClosestTINNode.Factory = this;
                 break;
            case 17:
                  IGPName TinToLandXml = gpFunctionName as IGPName;
                  TinToLandXml.Category = "Conversion";
                  TinToLandXml.Description = "Export a TIN to a LandXML file";
                  TinToLandXml.DisplayName = "TIN To LandXML";
                  TinToLandXml.Name = "TINToLandXML";
                  TinToLandXml.Factory = this;
                 break;
            case 18:
                  IGPName ExplodeMultipatch = gpFunctionName as IGPName;
                  ExplodeMultipatch.Category = "Feature Analysis";
                  ExplodeMultipatch.Description = "Split multipart patches into single part patches";
                  ExplodeMultipatch.DisplayName = "Explode Multipatch";
                  ExplodeMultipatch.Name = "ExplodeMultipatch";
                  ExplodeMultipatch.Factory = this;
                 break;
            case 19:
                  IGPName CrossSectionLines = gpFunctionName as IGPName;
                  CrossSectionLines.Category = "Feature Analysis";
                  CrossSectionLines.Description = "Generate 2D lines along, and perpendicular to, other input lines";
                  CrossSectionLines.DisplayName = "Cross Section Lines";
                  CrossSectionLines.Name = "CrossSectionLines";
                  CrossSectionLines.Factory = this;
                 break;
            case 20:
                  IGPName lasBuildingFootprints = gpFunctionName as IGPName;
                  lasBuildingFootprints.Category = "Lidar Analysis";
                  lasBuildingFootprints.Description = "Generate building footprint polygons that surround classified building points in a LAS dataset";
                  lasBuildingFootprints.DisplayName = "LAS Building Polygon";
                  // The lookup key is LASBuildingPolygon, not the footprint wording of the local
                  // variable. GetFunction maps that key to LASBuildingPolygonFunction, and
                  // GetFunctionName maps it to index 20.
                  lasBuildingFootprints.Name = "LASBuildingPolygon";
                  lasBuildingFootprints.Factory = this;
                 break;
            case 21:
                  IGPName ExtractTIN = gpFunctionName as IGPName;
                  ExtractTIN.Category = "TIN";
                  ExtractTIN.Description = "Extract a subset of a TIN to a new TIN";
                  ExtractTIN.DisplayName = "Extract TIN";
                  ExtractTIN.Name = "ExtractTIN";
                  ExtractTIN.Factory = this;
                 break;
            case 22:
                  IGPName AdjustMultipatchZ = gpFunctionName as IGPName;
                  AdjustMultipatchZ.Category = "Feature Analysis";
                  AdjustMultipatchZ.Description = "Adjusts the vertical position of multipatches";
                  AdjustMultipatchZ.DisplayName = "Adjust Multipatch Z";
                  AdjustMultipatchZ.Name = "AdjustMultipatchZ";
                  AdjustMultipatchZ.Factory = this;
                 break;
            case 23:
                  IGPName IntegrateTINs = gpFunctionName as IGPName;
                  IntegrateTINs.Category = "TIN";
                  IntegrateTINs.Description = "Replaces an area of one TIN with another TIN";
                  IntegrateTINs.DisplayName = "Integrate TINs";
                  IntegrateTINs.Name = "IntegrateTINs";
                  IntegrateTINs.Factory = this;
                 break;
             case 24:
                  IGPName LazTozLAS = gpFunctionName as IGPName;
                  LazTozLAS.Category = "Conversion";
                  LazTozLAS.Description = "Convert LASZip (LAZ) format lidar files into zLAS format files";
                  LazTozLAS.DisplayName = "LAZ To zLAS";
                  // This key is LAZToZLAS, with a capital Z. String switches in C# compare
                  // case-sensitively, so GetFunction and GetFunctionName must spell it exactly
                  // this way for index 24 to resolve. The display text "LAZ To zLAS" may differ
                  // freely.
                  LazTozLAS.Name = "LAZToZLAS";
                  LazTozLAS.Factory = this;
                 break;
             case 25:
                 IGPName ClassifyLASOverlapPoints = gpFunctionName as IGPName;
                 ClassifyLASOverlapPoints.Category = "Lidar Classification";
                 ClassifyLASOverlapPoints.Description = "Classifies/flags LAS overlap points";
                 ClassifyLASOverlapPoints.DisplayName = "Classify LAS Overlap Points";
                 ClassifyLASOverlapPoints.Name = "ClassifyLASOverlapPoints";
                 ClassifyLASOverlapPoints.Factory = this;
                 break;
             case 26:
                 IGPName LASOverlapAreas = gpFunctionName as IGPName;
                 LASOverlapAreas.Category = "Lidar Analysis";
                 LASOverlapAreas.Description = "Locates areas of flightline overlap and shows in an output raster";
                 LASOverlapAreas.DisplayName = "LAS Overlap Areas";
                 LASOverlapAreas.Name = "LASOverlapAreas";
                 LASOverlapAreas.Factory = this;
                 break;
             case 27:
                 IGPName TinToMultipatch = gpFunctionName as IGPName;
                 TinToMultipatch.Category = "Conversion";
                 TinToMultipatch.Description = "Converts TINs to multipatches";
                 TinToMultipatch.DisplayName = "TIN to Multipatch";
                 TinToMultipatch.Name = "TINToMultipatch";
                 TinToMultipatch.Factory = this;
                 break;
             case 28:
                 IGPName LASHeightMetricsAsRaster = gpFunctionName as IGPName;
                 LASHeightMetricsAsRaster.Category = "Lidar Analysis";
                 LASHeightMetricsAsRaster.Description = "Calculates lidar height metrics such as percentiles and mean";
                 LASHeightMetricsAsRaster.DisplayName = "LAS Height Metrics As Raster";
                 LASHeightMetricsAsRaster.Name = "LASHeightMetricsAsRaster";
                 LASHeightMetricsAsRaster.Factory = this;
                 break;
             case 29:
                 IGPName CanopyPeaks = gpFunctionName as IGPName;
                 CanopyPeaks.Category = "Lidar Analysis";
                 CanopyPeaks.Description = "Locates tree peaks in a lidar based canopy height model";
                 CanopyPeaks.DisplayName = "Canopy Peaks";
                 CanopyPeaks.Name = "CanopyPeaks";
                 CanopyPeaks.Factory = this;
                 break;
             case 30:
                 IGPName TreeCrownRadius = gpFunctionName as IGPName;
                 TreeCrownRadius.Category = "Lidar Analysis";
                 TreeCrownRadius.Description = "Estimates tree canopy radius using information derived from a lidar based canopy height model";
                 TreeCrownRadius.DisplayName = "Tree Crown Radius";
                 TreeCrownRadius.Name = "TreeCrownRadius";
                 TreeCrownRadius.Factory = this;
                 break;
             case 31:
                 IGPName TreeCrownExtent = gpFunctionName as IGPName;
                 TreeCrownExtent.Category = "Lidar Analysis";
                 TreeCrownExtent.Description = "Estimates the spatial extent of individual trees using information derived from a lidar based canopy height model";
                 TreeCrownExtent.DisplayName = "Tree Crown Extent";
                 TreeCrownExtent.Name = "TreeCrownExtent";
                 TreeCrownExtent.Factory = this;
                 break;
             case 32:
                 IGPName LASBuildingMultipatch = gpFunctionName as IGPName;
                 LASBuildingMultipatch.Category = "Lidar Analysis";
                 LASBuildingMultipatch.Description = "Creates building shells using lidar, footprints, and a DEM";
                 LASBuildingMultipatch.DisplayName = "LAS Building Multipatch";
                 LASBuildingMultipatch.Name = "LASBuildingMultipatch";
                 LASBuildingMultipatch.Factory = this;
                 break;
             case 33:
                 IGPName ZLASToLAZ = gpFunctionName as IGPName;
                 ZLASToLAZ.Category = "Conversion";
                 ZLASToLAZ.Description = "Convert zLAS format lidar files into LAZ format files";
                 ZLASToLAZ.DisplayName = "zLAS To LAZ";
                 // This key is ZLASToLAZ, while the display name keeps the lowercase "zLAS". As
                 // with index 24, only the Name spelling has to match the two lookup switches.
                 ZLASToLAZ.Name = "ZLASToLAZ";
                 ZLASToLAZ.Factory = this;
                 break;
             case 34:
                 IGPName ClassifyLASNoise = gpFunctionName as IGPName;
                 ClassifyLASNoise.Category = "Lidar Classification";
                 ClassifyLASNoise.Description = "Classifies relatively isolated points as noise";
                 ClassifyLASNoise.DisplayName = "Classify LAS Noise";
                 ClassifyLASNoise.Name = "ClassifyLASNoise";
                 ClassifyLASNoise.Factory = this;
                 break;
             case 35:
                 IGPName CastShadowsOnRaster = gpFunctionName as IGPName;
                 CastShadowsOnRaster.Category = "Feature Analysis";
                 CastShadowsOnRaster.Description = "Casts shadows from buildings onto ground";
                 CastShadowsOnRaster.DisplayName = "Cast Shadows On Raster";
                 CastShadowsOnRaster.Name = "CastShadowsOnRaster";
                 CastShadowsOnRaster.Factory = this;
                 break;
             case 36:
                 IGPName ColorizeLAS = gpFunctionName as IGPName;
                 ColorizeLAS.Category = "Lidar Management";
                 ColorizeLAS.Description = "Colorize a LAS point cloud. For airborne lidar, using ortho-imagery. Outputs a new set of LAS files.";
                 ColorizeLAS.DisplayName = "Colorize LAS";
                 ColorizeLAS.Name = "ColorizeLAS";
                 ColorizeLAS.Factory = this;
                 break;
             case 37:
                 IGPName ConvertLASVersion = gpFunctionName as IGPName;
                 ConvertLASVersion.Category = "Lidar Management";
                 ConvertLASVersion.Description = "Converts LAS file version and/or point format, plus optionally rearranges point order, calculates statistics, and compresses to zLAS format. Outputs a new set of LAS files.";
                 ConvertLASVersion.DisplayName = "Convert LAS Version";
                 ConvertLASVersion.Name = "ConvertLASVersion";
                 ConvertLASVersion.Factory = this;
                 break;
             case 38:
                 IGPName CreateFenceDiagram = gpFunctionName as IGPName;
                 CreateFenceDiagram.Category = "Surface Analysis";
                 CreateFenceDiagram.Description = "Create vertical cross sections by cutting vertical slices through multiple surfaces.";
                 CreateFenceDiagram.DisplayName = "Create Fence Diagram";
                 CreateFenceDiagram.Name = "CreateFenceDiagram";
                 CreateFenceDiagram.Factory = this;
                 break;
             case 39:
                 IGPName ReferenceLASSubset = gpFunctionName as IGPName;
                 ReferenceLASSubset.Category = "Lidar Management";
                 ReferenceLASSubset.Description = "Create a new LAS dataset that references a subset of files from another LAS dataset.";
                 ReferenceLASSubset.DisplayName = "Reference LAS Subset";
                 ReferenceLASSubset.Name = "ReferenceLASSubset";
                 ReferenceLASSubset.Factory = this;
                 break;
             case 40:
                 IGPName ThinLAS = gpFunctionName as IGPName;
                 ThinLAS.Category = "Lidar Management";
                 ThinLAS.Description = "Apply 3D point thinning to LAS point cloud. Outputs a new set of LAS files.";
                 ThinLAS.DisplayName = "Thin LAS";
                 ThinLAS.Name = "ThinLAS";
                 ThinLAS.Factory = this;
                 break;
             case 41:
                 IGPName ContourMultipatch = gpFunctionName as IGPName;
                 ContourMultipatch.Category = "Feature Analysis";
                 ContourMultipatch.Description = "Generates contours from multipatches";
                 ContourMultipatch.DisplayName = "Contour Multipatch";
                 ContourMultipatch.Name = "ContourMultipatch";
                 ContourMultipatch.Factory = this;
                 break;
             case 42:
                 IGPName SetLASClassCodes = gpFunctionName as IGPName;
                 SetLASClassCodes.Category = "Lidar Management";
                 SetLASClassCodes.Description = "Edits LAS point class codes using file and record number lookup";
                 SetLASClassCodes.DisplayName = "Set LAS Class Codes";
                 SetLASClassCodes.Name = "SetLASClassCodes";
                 // Index 42 is the last case, and GetFunctionNames loops up to exactly 42. A new
                 // tool needs case 43 here, the loop bound raised to 43, and matching entries in
                 // both GetFunction and GetFunctionName.
                 SetLASClassCodes.Factory = this;
                 break;

            // An index with no case falls through, and the object is still returned, not null. It
            // carries only the product code, with no Name, Category or Factory. GetFunctionNames
            // never passes such an index as long as its bound equals the last case.
            default: 
               break; 
         }
         // The object is returned typed as IGPFunctionName. Callers that cast it to IGPName get
         // the same object whose IGPName properties the switch filled.
         return gpFunctionName;
      }

      #region IGPFunctionFactory Members

      /// <summary>
      /// Factory name
      /// </summary>
      public string Name
      {
         // Display name for the factory as a whole. It is separate from the per-tool Name keys the
         // switches match on, so changing it does not affect any lookup in this class.
         get { return @"3D Analyst Sample Tools"; }
      }

      /// <summary>
      /// Factory alias
      /// </summary>
      public string Alias
      {
         // Fixed lowercase alias for the factory. Nothing in this class compares against it, so
         // the tool lookups do not depend on its value.
         get { return "lascustomtools"; }
      }

      /// <summary>
      /// Factory GUID
      /// </summary>
      public UID CLSID
      {
         get
         {
            // A new UID is built on every read of CLSID, so each caller gets its own object rather
            // than a shared one.
            UID uid = new UIDClass();
            // GetType().GUID returns the value of the Guid attribute on this class, so CLSID
            // always matches the COM identity. Format "B" wraps it in braces and hyphens, giving
            // {1358abfa-b1ab-49db-9cb8-2c231d54b1bf} for this class.
            uid.Value = GetType().GUID.ToString("B");
            return uid;
         }
      }

      /// <summary>
      /// Based on name, create instance of IGPFunction.  Modify code to add your IGPFunctions.
      /// </summary>
      /// <param name="Name">Function class name</param>
      /// <returns>instance of IGPFunction</returns>
      public IGPFunction GetFunction(string Name)
      {
         // Matching is exact and case-sensitive against the Name strings set in
         // CreateGPFunctionNames. Each successful call constructs a new tool instance, so two
         // calls with the same Name return two separate objects.
         switch (Name)
         {
            case "LASToLAS":
               return new LASToLASFunction();

            case "RearrangeLASPoints":
               // The key RearrangeLASPoints creates a RearrangeFunction. The class name need not
               // resemble the key, because only the Name string set at index 1 links the listing
               // to this constructor.
               return new RearrangeFunction();

            case "ClassifyLASModelKeyPoints":
               return new ModelKeyFunction();

            case "ClassifyLASByHeight":
               return new HeightAboveGroundFunction();

            case "ClassifyLASGroundPoints":
                return new ClassifyLASGroundPointsFunction();

            case "CreatePRJForLAS":
               return new CreatePRJForLASFunction();

            case "LASDatasetToPoint":
               return new LASDatasetToPointFunction();

            case "LASPointStatsByArea":
                return new LASPointStatsByAreaFunction();

            case "LocateLASPointsByProximity":
                return new LocateLASPointsByProximityFunction();

            case "LASFileExtentAsPolygon":
                return new LASFileExtentAsPolygonFunction();

            case "ASCIITextToLAS":
                return new ASCIITextToLASFunction();

            case "ClassifyLASRooftopPoints":
                return new ClassifyLASRooftopPointsFunction();
            
            case "Simplify3DLine":
                return new Simplify3DLineFunction();

            case "SampleZFromLAS":
                return new SampleZFromLASFunction();

            case "LASFileInformation":
                return new LASFileInformationFunction();

            case "SetTINNodeZ":
                return new SetTINNodeZFunction();

            case "ClosestTINNode":
                return new ClosestTINNodeFunction();

            case "TINToLandXML":
                return new TINToLandXMLFunction();

            case "ExplodeMultipatch":
                return new ExplodeMultipatchFunction();

            case "CrossSectionLines":
                return new CrossSectionLinesFunction();

            case "LASBuildingPolygon":
                return new LASBuildingPolygonFunction();

            case "ExtractTIN":
                return new ExtractTINFunction();

            case "AdjustMultipatchZ":
                return new AdjustMultipatchZFunction();

            case "IntegrateTINs":
                return new IntegrateTINsFunction();

            case "LAZToZLAS":
                return new LAZToZLASFunction();

            case "ClassifyLASOverlapPoints":
                return new ClassifyLASOverlapPointsFunction();

            case "LASOverlapAreas":
                return new LASOverlapAreasFunction();

            case "TINToMultipatch":
                return new TINToMultipatchFunction();

            case "LASHeightMetricsAsRaster":
                return new LASHeightMetricsAsRasterFunction();

            case "CanopyPeaks":
                return new CanopyPeaksFunction();

            case "TreeCrownRadius":
                return new TreeCrownRadiusFunction();

            case "TreeCrownExtent":
                return new TreeCrownExtentFunction();

            case "LASBuildingMultipatch":
                return new LASBuildingMultipatchFunction();

            case "ZLASToLAZ":
                return new ZLASToLAZFunction();

            case "ClassifyLASNoise":
                return new ClassifyLASNoiseFunction();

            case "CastShadowsOnRaster":
                return new CastShadowsOnRasterFunction();

            case "ColorizeLAS":
                return new ColorizeLASFunction();

            case "ConvertLASVersion":
                return new ConvertLASVersionFunction();

            case "CreateFenceDiagram":
                return new CreateFenceDiagramFunction();

            case "ReferenceLASSubset":
                return new ReferenceLASSubsetFunction();

            case "ThinLAS":
                return new ThinLASFunction();

            case "ContourMultipatch":
                return new ContourMultipatchFunction();

            case "SetLASClassCodes":
                // SetLASClassCodes is the key of index 42, the last tool. A name added to
                // CreateGPFunctionNames without a case here would be listed but return null when
                // the tool is requested.
                return new SetLASClassCodesFunction();

            // Any other name returns null rather than throwing. That includes a null string, which
            // a C# string switch sends to default, and a spelling that differs only in letter
            // case.
            default: 
               return null; 
		 }
      }

      /// <summary>
      /// Based on name, create instance of IGPFunctionName.  Depends on the function factory CreateGPFunction(Index) code to create GPFunctionNames.  
      /// An alternative is to dynamically create IGPFunctionName based on the Name.
      /// </summary>
      /// <param name="Name">Function class name</param>
      /// <returns>instance of IGPFunctionName</returns>
      public IGPName GetFunctionName(string Name)
      {
         IGPFunctionName gpFunctionName = new GPFunctionName() as IGPFunctionName;
         // Each Name maps to the index whose case in CreateGPFunctionNames sets that same Name, so
         // the result describes the tool GetFunction would build. For example, "ThinLAS" selects
         // index 40, whose case sets Name ThinLAS in category Lidar Management.
         switch (Name)
         {
            case "LASToLAS":
               // Every lookup calls CreateGPFunctionNames afresh, so repeated requests for the
               // same Name return separate name objects with identical contents.
               return CreateGPFunctionNames(0) as IGPName;

            case "RearrangeLASPoints":
               return CreateGPFunctionNames(1) as IGPName;

            case "ClassifyLASModelKeyPoints":
               return CreateGPFunctionNames(2) as IGPName;

            case "ClassifyLASByHeight":
               return CreateGPFunctionNames(3) as IGPName;

            case "ClassifyLASGroundPoints":
                return CreateGPFunctionNames(4) as IGPName;

            case "CreatePRJForLAS":
               return CreateGPFunctionNames(5) as IGPName;

            case "LASDatasetToPoint":
               return CreateGPFunctionNames(6) as IGPName;

            case "LASPointStatsByArea":
                return CreateGPFunctionNames(7) as IGPName;

            case "LocateLASPointsByProximity":
                return CreateGPFunctionNames(8) as IGPName;

            case "LASFileExtentAsPolygon":
                return CreateGPFunctionNames(9) as IGPName;

            case "ASCIITextToLAS":
                return CreateGPFunctionNames(10) as IGPName;

            case "ClassifyLASRooftopPoints":
                return CreateGPFunctionNames(11) as IGPName;
            
            case "Simplify3DLine":
                return CreateGPFunctionNames(12) as IGPName;

            case "SampleZFromLAS":
                return CreateGPFunctionNames(13) as IGPName;

            case "LASFileInformation":
                return CreateGPFunctionNames(14) as IGPName;

            case "SetTINNodeZ":
                return CreateGPFunctionNames(15) as IGPName;

            case "ClosestTINNode":
                return CreateGPFunctionNames(16) as IGPName;

            case "TINToLandXML":
                return CreateGPFunctionNames(17) as IGPName;

            case "ExplodeMultipatch":
                return CreateGPFunctionNames(18) as IGPName;

            case "CrossSectionLines":
                return CreateGPFunctionNames(19) as IGPName;

            case "LASBuildingPolygon":
                return CreateGPFunctionNames(20) as IGPName;

            case "ExtractTIN":
                return CreateGPFunctionNames(21) as IGPName;

            case "AdjustMultipatchZ":
                return CreateGPFunctionNames(22) as IGPName;

            case "IntegrateTINs":
                return CreateGPFunctionNames(23) as IGPName;

            case "LAZToZLAS":
                return CreateGPFunctionNames(24) as IGPName;

            case "ClassifyLASOverlapPoints":
                return CreateGPFunctionNames(25) as IGPName;

            case "LASOverlapAreas":
                return CreateGPFunctionNames(26) as IGPName;

            case "TINToMultipatch":
                return CreateGPFunctionNames(27) as IGPName;

            case "LASHeightMetricsAsRaster":
                return CreateGPFunctionNames(28) as IGPName;

            case "CanopyPeaks":
                return CreateGPFunctionNames(29) as IGPName;

            case "TreeCrownRadius":
                return CreateGPFunctionNames(30) as IGPName;

            case "TreeCrownExtent":
                return CreateGPFunctionNames(31) as IGPName;

            case "LASBuildingMultipatch":
                return CreateGPFunctionNames(32) as IGPName;

            case "ZLASToLAZ":
                return CreateGPFunctionNames(33) as IGPName;

            case "ClassifyLASNoise":
                return CreateGPFunctionNames(34) as IGPName;

            case "CastShadowsOnRaster":
                return CreateGPFunctionNames(35) as IGPName;

            case "ColorizeLAS":
                return CreateGPFunctionNames(36) as IGPName;

            case "ConvertLASVersion":
                return CreateGPFunctionNames(37) as IGPName;

            case "CreateFenceDiagram":
                return CreateGPFunctionNames(38) as IGPName;

            case "ReferenceLASSubset":
                return CreateGPFunctionNames(39) as IGPName;

            case "ThinLAS":
                return CreateGPFunctionNames(40) as IGPName;

            case "ContourMultipatch":
                return CreateGPFunctionNames(41) as IGPName;

            case "SetLASClassCodes":
                return CreateGPFunctionNames(42) as IGPName;

            // Unknown names return null, the same as in GetFunction. A Name missing from one of
            // the two switches should therefore be missing from the other, so a listing and its
            // tool stay consistent.
            default: 
               return null; 
         }
      }

      /// <summary>
      /// Create enumerated list of IGPFunctionName.
      /// </summary>
      /// <returns></returns>
      public IEnumGPName GetFunctionNames()
      {
         // EnumGPNameClass is filled through its IArray view and handed back through its
         // IEnumGPName view. Both views belong to the same object, so the entries added below are
         // the ones returned.
         IArray gpNameArray= new EnumGPNameClass();
         // The bound 42 is inclusive, giving 43 entries for indexes 0 through 42. It must equal
         // the last case in CreateGPFunctionNames. A higher bound would add entries with no Name,
         // and a lower one would leave tools out of the listing.
         for (int i = 0; i <= 42; i++)
         {
            // The int i widens to the long parameter of CreateGPFunctionNames. The list follows
            // index order, not Name or Category order, so the positions of the cases decide the
            // order of the entries.
            gpNameArray.Add(CreateGPFunctionNames(i));
         }

         return gpNameArray as IEnumGPName;
      }

      /// <summary>
      /// Create enumerated list of IGPEnvironment variables. 
      /// </summary>
      /// <returns></returns>
      public IEnumGPEnvironment GetFunctionEnvironments()
      {
         // Returning null means the factory supplies no environment settings of its own, for any
         // of its 43 tools.
         return null;
      }

      #endregion
   }
}
