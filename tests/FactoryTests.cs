/*
 * Walks the tool factory's name enumerator and checks each listed name against a fixed table of
 * name, display name and category in index order. It also creates each tool by name, checks that
 * its parameter names are unique, and looks its name up again. Finally it checks that an unknown
 * name gives no tool.
 */
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// The table's row order is the order the factory must list the tools in, and its row count is
    /// the number of tools it must list.
    /// </summary>
    public class FactoryTests
    {
        // Name, display name and category of the 43 tools, in the factory's index order.
        private static readonly string[,] Tools =
        {
            { "LASToLAS", "LAS To LAS", "Lidar Management" },
            { "RearrangeLASPoints", "Rearrange LAS Points", "Lidar Management" },
            { "ClassifyLASModelKeyPoints", "Classify LAS Model Key Points", "Lidar Classification" },
            { "ClassifyLASByHeight", "Classify LAS By Height", "Lidar Classification" },
            { "ClassifyLASGroundPoints", "Classify LAS Ground Points", "Lidar Classification" },
            { "CreatePRJForLAS", "Create PRJ for LAS", "Lidar Management" },
            { "LASDatasetToPoint", "LAS Dataset To Point", "Conversion" },
            { "LASPointStatsByArea", "LAS Point Statistics By Area", "Lidar Analysis" },
            { "LocateLASPointsByProximity", "Locate LAS Points By Proximity", "Lidar Analysis" },
            { "LASFileExtentAsPolygon", "LAS File Extent As Polygon", "Conversion" },
            { "ASCIITextToLAS", "ASCII Text To LAS", "Conversion" },
            { "ClassifyLASRooftopPoints", "Classify LAS Rooftop Points", "Lidar Classification" },
            { "Simplify3DLine", "Simplify 3D Line", "Feature Analysis" },
            { "SampleZFromLAS", "Sample Z From LAS", "Lidar Analysis" },
            { "LASFileInformation", "LAS File Information", "Lidar Management" },
            { "SetTINNodeZ", "Set TIN Node Z", "TIN" },
            { "ClosestTINNode", "Closest TIN Node", "TIN" },
            { "TINToLandXML", "TIN To LandXML", "Conversion" },
            { "ExplodeMultipatch", "Explode Multipatch", "Feature Analysis" },
            { "CrossSectionLines", "Cross Section Lines", "Feature Analysis" },
            { "LASBuildingPolygon", "LAS Building Polygon", "Lidar Analysis" },
            { "ExtractTIN", "Extract TIN", "TIN" },
            { "AdjustMultipatchZ", "Adjust Multipatch Z", "Feature Analysis" },
            { "IntegrateTINs", "Integrate TINs", "TIN" },
            { "LAZToZLAS", "LAZ To zLAS", "Conversion" },
            { "ClassifyLASOverlapPoints", "Classify LAS Overlap Points", "Lidar Classification" },
            { "LASOverlapAreas", "LAS Overlap Areas", "Lidar Analysis" },
            { "TINToMultipatch", "TIN to Multipatch", "Conversion" },
            { "LASHeightMetricsAsRaster", "LAS Height Metrics As Raster", "Lidar Analysis" },
            { "CanopyPeaks", "Canopy Peaks", "Lidar Analysis" },
            { "TreeCrownRadius", "Tree Crown Radius", "Lidar Analysis" },
            { "TreeCrownExtent", "Tree Crown Extent", "Lidar Analysis" },
            { "LASBuildingMultipatch", "LAS Building Multipatch", "Lidar Analysis" },
            { "ZLASToLAZ", "zLAS To LAZ", "Conversion" },
            { "ClassifyLASNoise", "Classify LAS Noise", "Lidar Classification" },
            { "CastShadowsOnRaster", "Cast Shadows On Raster", "Feature Analysis" },
            { "ColorizeLAS", "Colorize LAS", "Lidar Management" },
            { "ConvertLASVersion", "Convert LAS Version", "Lidar Management" },
            { "CreateFenceDiagram", "Create Fence Diagram", "Surface Analysis" },
            { "ReferenceLASSubset", "Reference LAS Subset", "Lidar Management" },
            { "ThinLAS", "Thin LAS", "Lidar Management" },
            { "ContourMultipatch", "Contour Multipatch", "Feature Analysis" },
            { "SetLASClassCodes", "Set LAS Class Codes", "Lidar Management" },
        };

        [Fact]
        public void FactoryListsEachToolInIndexOrderAndCreatesItByName()
        {
            IGPFunctionFactory factory = new DDDAnalystSampleToolsFunctionFactory();
            IEnumGPName names = factory.GetFunctionNames();
            var listed = new List<IGPName>();
            // The enumerator is reset before the loop, which reads names until Next returns null.
            names.Reset();
            for (IGPName name = names.Next(); name != null; name = names.Next())
            {
                listed.Add(name);
            }

            // Comparing counts first means that an extra or missing tool fails here, before the
            // index-by-index checks.
            Assert.Equal(Tools.GetLength(0), listed.Count);
            for (int i = 0; i < listed.Count; i++)
            {
                Assert.Equal(Tools[i, 0], listed[i].Name);
                Assert.Equal(Tools[i, 1], listed[i].DisplayName);
                Assert.Equal(Tools[i, 2], listed[i].Category);

                // Each listed name must create a tool whose own Name is the same as that name.
                IGPFunction tool = factory.GetFunction(listed[i].Name);
                Assert.NotNull(tool);
                Assert.Equal(listed[i].Name, tool.Name);
                // The host finds a parameter, and a derived output its dependency, by name.
                IArray parameters = tool.ParameterInfo;
                var parameterNames = Enumerable.Range(0, parameters.Count).Select(k => ((IGPParameter)parameters.get_Element(k)).Name);
                // Duplicate parameter names would make the name-based lookup ambiguous, so the
                // count of distinct names must equal the parameter count.
                Assert.Equal(parameters.Count, parameterNames.Distinct().Count());

                // Looking the name up directly must give the same display name and category as the
                // enumerator.
                IGPName byName = factory.GetFunctionName(listed[i].Name);
                Assert.Equal(Tools[i, 1], byName.DisplayName);
                Assert.Equal(Tools[i, 2], byName.Category);
            }
            // An unknown name gives null instead of throwing.
            Assert.Null(factory.GetFunction("NoSuchTool"));
        }
    }
}
