// Stand-in for the host's object library: ESRI.ArcGIS.Geoprocessing, gp area (environments and the host's geoprocessor).
using System.Collections.Generic;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    // ---------------------------------------------------------------------------------------
    // Environments and the host's geoprocessor
    // ---------------------------------------------------------------------------------------

    public interface IGPEnvironment
    {
        string Name { get; }
        IGPDataType DataType { get; }
        IGPValue Value { get; set; }
    }

    public interface IEnumGPEnvironment
    {
        IGPEnvironment Next();
        void Reset();
    }

    public interface IGPEnvironmentManager
    {
        /// <summary>The environment of that name; never null, its value is empty unless set.</summary>
        IGPEnvironment FindEnvironment(string name);
    }

    public interface IGeoProcessorSettings
    {
        bool OverwriteOutput { get; set; }
    }

    public class GPEnvironment : IGPEnvironment
    {
        public GPEnvironment(string name, IGPDataType dataType)
        {
            Name = name;
            DataType = dataType;
            Value = dataType.CreateValue("");
        }

        public string Name { get; }

        public IGPDataType DataType { get; }

        public IGPValue Value { get; set; }
    }

    /// <summary>Environments by name (case does not matter), made on first request.</summary>
    public class GPEnvironmentManager : IGPEnvironmentManager, IGeoProcessorSettings
    {
        private readonly Dictionary<string, IGPEnvironment> environments = new Dictionary<string, IGPEnvironment>(System.StringComparer.OrdinalIgnoreCase);

        public bool OverwriteOutput { get; set; }

        public IGPEnvironment FindEnvironment(string name)
        {
            if (!environments.TryGetValue(name, out IGPEnvironment environment))
            {
                environment = new GPEnvironment(name, DataTypeFor(name));
                environments[name] = environment;
            }
            return environment;
        }

        private static IGPDataType DataTypeFor(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "extent":
                    return new GPExtentTypeClass();
                case "scratchworkspace":
                case "workspace":
                    return new DEWorkspaceTypeClass();
                case "outputcoordinatesystem":
                    return new GPCoordinateSystemTypeClass();
                default:
                    return new GPStringTypeClass();
            }
        }
    }

    public class GPEnvironmentManagerClass : GPEnvironmentManager { }

    public interface IGeoProcessor2
    {
        bool AddOutputsToMap { get; set; }
        object Execute(string toolName, IVariantArray parameters, ITrackCancel trackCancel);
    }

    public class GeoProcessorClass : IGeoProcessor2, IGeoProcessorSettings
    {
        public bool AddOutputsToMap { get; set; }

        public bool OverwriteOutput { get; set; }

        /// <summary>Runs a host tool; the ones the code runs are the raster area's.</summary>
        public object Execute(string toolName, IVariantArray parameters, ITrackCancel trackCancel)
        {
            // The trackCancel argument and this object's OverwriteOutput and AddOutputsToMap
            // settings never reach the tool in this stub. In ArcGIS, the geoprocessor reports
            // progress and cancellation through trackCancel, and it fails rather than replace an
            // existing output unless OverwriteOutput is set.
            return RasterHostTools.Execute(toolName, parameters);
        }
    }
}
