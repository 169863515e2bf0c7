// Stand-in for the host's object library: ESRI.ArcGIS.Geoprocessing, gp area (utilities).
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.GeoDatabaseExtensions;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geoprocessing
{
    // ---------------------------------------------------------------------------------------
    // Utilities
    // ---------------------------------------------------------------------------------------

    public interface IGPUtilities
    {
        /// <summary>The value object of a parameter (the parameter's own), or the value itself.</summary>
        IGPValue UnpackGPValue(object parameterOrValue);
        /// <summary>Makes the value the parameter's value.</summary>
        void PackGPValue(IGPValue value, IGPParameter parameter);
        IGPMessages InternalValidate(IArray paramInfo, IArray paramvalues, bool updateValues, bool validateOutputs, IGPEnvironmentManager envMgr);
        object OpenDataset(IGPValue value);
        object DecodeLayer(IGPValue value);
        void DecodeFeatureLayer(IGPValue value, out IFeatureClass featureClass, out IQueryFilter queryFilter);
        void DecodeRasterLayer(IGPValue value, out IRasterDataset rasterDataset);
        bool Exists(IGPValue value);
        void Delete(IGPValue value);
        IField FindField(IGPValue value, string fieldName);
        IGPValue GenerateDefaultOutputValue(IGPEnvironmentManager envMgr, string toolName, IGPParameter outputParameter, IGPValue inputValue, string extension, int option);
        IGPValue MakeGPValueFromObject(object dataObject);
        IFeatureClassName CreateFeatureClassName(string catalogPath);
    }

    public interface IGPUtilities2 : IGPUtilities
    {
        IEnvelope GetExtent(object value, out esriGPExtentEnum extentType);
        IActiveView GetActiveView();
        void RefreshView();
    }

    public interface IGPUtilities3 : IGPUtilities2
    {
    }

    public class GPUtilities : IGPUtilities3, IGPMessageManager
    {
        public IGPValue UnpackGPValue(object parameterOrValue)
        {
            if (parameterOrValue is IGPParameter parameter)
            {
                return parameter.Value;
            }
            if (parameterOrValue is IGPEnvironment environment)
            {
                return environment.Value;
            }
            return parameterOrValue as IGPValue;
        }

        public void PackGPValue(IGPValue value, IGPParameter parameter)
        {
            ((IGPParameterEdit)parameter).Value = value;
        }

        /// <summary>
        /// One message position per parameter (empty informative messages), with an error for a
        /// required parameter without a value, a value outside its numeric or coded-value domain,
        /// a keyword that no domain made a boolean, and an input feature class that its feature
        /// class domain does not accept (or that does not open).
        /// </summary>
        public IGPMessages InternalValidate(IArray paramInfo, IArray paramvalues, bool updateValues, bool validateOutputs, IGPEnvironmentManager envMgr)
        {
            GPMessages messages = new GPMessagesClass();
            int count = paramvalues == null ? 0 : paramvalues.Count;
            for (int i = 0; i < count; i++)
            {
                messages.Replace(i, new GPMessage(esriGPMessageType.esriGPMessageTypeInformative, 0, ""));
                IGPParameter parameter = paramvalues.get_Element(i) as IGPParameter;
                if (parameter == null || !parameter.Enabled)
                {
                    continue;
                }
                IGPParameter definition = paramInfo != null && i < paramInfo.Count ? paramInfo.get_Element(i) as IGPParameter : null;
                IGPDomain domain = parameter.Domain ?? (definition == null ? null : definition.Domain);
                IGPMessage problem = CheckParameter(parameter, domain, validateOutputs);
                if (problem != null)
                {
                    messages.Replace(i, problem);
                }
            }
            return messages;
        }

        private static IGPMessage CheckParameter(IGPParameter parameter, IGPDomain domain, bool validateOutputs)
        {
            IGPValue value = parameter.Value;
            bool empty = value == null || value.IsEmpty();
            if (parameter.ParameterType == esriGPParameterType.esriGPParameterTypeDerived)
            {
                return null;
            }
            if (empty)
            {
                bool isOutput = parameter.Direction == esriGPParameterDirection.esriGPParameterDirectionOutput;
                if (parameter.ParameterType == esriGPParameterType.esriGPParameterTypeRequired && (!isOutput || validateOutputs))
                {
                    return new GPMessage(esriGPMessageType.esriGPMessageTypeError, 735, parameter.DisplayName + ": Value is required");
                }
                return null;
            }
            if (domain is GPNumericDomain numeric && (value is GPDouble || value is GPLong))
            {
                double number = value is GPDouble d ? d.Value : ((GPLong)value).Value;
                if (!numeric.Contains(number))
                {
                    return new GPMessage(esriGPMessageType.esriGPMessageTypeError, 854, parameter.DisplayName + ": Value " + value.GetAsText() + " is out of range");
                }
            }
            if (domain is GPCodedValueDomain coded && coded.CodeCount > 0 && coded.FindValue(value.GetAsText()) == null
                || value is GPBoolean flag && flag.Keyword != null && !(domain is GPCodedValueDomain))
            {
                return new GPMessage(esriGPMessageType.esriGPMessageTypeError, 800, parameter.DisplayName + ": The value " + value.GetAsText() + " is not a member of the list of valid values");
            }
            if (domain is GPFeatureClassDomainClass features && parameter.Direction == esriGPParameterDirection.esriGPParameterDirectionInput)
            {
                return CheckFeatureClass(parameter.DisplayName, PathOf(value), features);
            }
            return null;
        }

        private static IGPMessage CheckFeatureClass(string displayName, string path, GPFeatureClassDomainClass domain)
        {
            IFeatureClass featureClass;
            try
            {
                featureClass = FeatureClass.Open(path);
            }
            catch (System.Exception)
            {
                return new GPMessage(esriGPMessageType.esriGPMessageTypeError, 732, displayName + ": Dataset " + path + " does not exist or is not supported");
            }
            if (domain.GeometryTypes.Count > 0 && !domain.GeometryTypes.Contains(featureClass.ShapeType))
            {
                return new GPMessage(esriGPMessageType.esriGPMessageTypeError, 366, displayName + ": Invalid geometry type " + featureClass.ShapeType);
            }
            // The stand-in's feature classes are all simple ones.
            if (domain.FeatureTypes.Count > 0 && !domain.FeatureTypes.Contains(esriFeatureType.esriFTSimple))
            {
                return new GPMessage(esriGPMessageType.esriGPMessageTypeError, 367, displayName + ": Invalid feature type " + esriFeatureType.esriFTSimple);
            }
            if (domain.HasZsFilterOn && HasZ(featureClass) != domain.HasZs)
            {
                return new GPMessage(esriGPMessageType.esriGPMessageTypeError, 1027, displayName + (domain.HasZs ? ": Input must be Z-enabled" : ": Input must not be Z-enabled"));
            }
            return null;
        }

        private static bool HasZ(IFeatureClass featureClass)
        {
            int shape = featureClass.FindField(featureClass.ShapeFieldName);
            IGeometryDef geometryDef = shape < 0 ? null : featureClass.Fields.get_Field(shape).GeometryDef;
            return geometryDef != null && geometryDef.HasZ;
        }

        /// <summary>Opens the dataset the value names by its type and path: a LAS dataset, TIN, raster dataset or feature class.</summary>
        public object OpenDataset(IGPValue value)
        {
            string path = PathOf(value);
            switch (value)
            {
                case DELasDataset _:
                case GPLasDatasetLayer _:
                    return LasDataset.Open(path);
                case DETin _:
                case GPTinLayer _:
                    return TinClass.Open(path);
                case DERasterDataset _:
                case GPRasterLayer _:
                    return RasterDataset.Open(path);
                default:
                    return FeatureClass.Open(path);
            }
        }

        /// <summary>A layer over the dataset the value names (no filter or definition query of its own).</summary>
        public object DecodeLayer(IGPValue value)
        {
            object dataset = OpenDataset(value);
            switch (dataset)
            {
                case LasDataset las:
                    return new LasDatasetLayer(las, new LasFilterClass());
                case TinClass tin:
                    return new TinLayer(tin);
                case RasterDataset raster:
                    return new RasterLayer { Raster = raster.CreateDefaultRaster() };
                default:
                    return new FeatureLayer { FeatureClass = (IFeatureClass)dataset };
            }
        }

        /// <summary>The feature class the value names, with a query filter that selects every row.</summary>
        public void DecodeFeatureLayer(IGPValue value, out IFeatureClass featureClass, out IQueryFilter queryFilter)
        {
            featureClass = FeatureClass.Open(PathOf(value));
            queryFilter = new QueryFilterClass();
        }

        public void DecodeRasterLayer(IGPValue value, out IRasterDataset rasterDataset)
        {
            rasterDataset = RasterDataset.Open(PathOf(value));
        }

        /// <summary>The field of that name in the table or feature class the value names; null when either is missing.</summary>
        public IField FindField(IGPValue value, string fieldName)
        {
            string path = PathOf(value);
            if (!FeatureClass.Exists(path))
            {
                return null;
            }
            IFields fields = FeatureClass.Open(path).Fields;
            int index = fields.FindField(fieldName);
            return index < 0 ? null : fields.get_Field(index);
        }

        /// <summary>The data element value naming a dataset object by its path.</summary>
        public IGPValue MakeGPValueFromObject(object dataObject)
        {
            // Only a raster dataset gives a value in this stub, and any other object throws.
            // ArcObjects also makes values for feature classes, tables and layers.
            if (dataObject is RasterDataset raster)
            {
                return new DERasterDataset { CatalogPath = raster.FilePath };
            }
            throw new System.ArgumentException("No catalog path is known for a " + dataObject.GetType().Name + ".");
        }

        public IFeatureClassName CreateFeatureClassName(string catalogPath)
        {
            return new FeatureClassName(catalogPath);
        }

        /// <summary>True when a file or folder exists at the value's path.</summary>
        public bool Exists(IGPValue value)
        {
            // Only files and folders count in this stub. ArcObjects checks for the dataset itself,
            // so it finds a feature class inside a geodatabase, which this stub does not.
            string path = PathOf(value);
            return System.IO.File.Exists(path) || System.IO.Directory.Exists(path);
        }

        /// <summary>Deletes the file or folder at the value's path.</summary>
        public void Delete(IGPValue value)
        {
            // This stub removes only the one file or folder at the path. ArcObjects deletes the
            // whole dataset, such as a shapefile together with its companion files.
            string path = PathOf(value);
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            else if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// An output path not yet taken: in the scratch workspace if one is set, else beside the
        /// input, else in the current folder; named after the input and the tool, with the
        /// extension if one is given.
        /// </summary>
        public IGPValue GenerateDefaultOutputValue(IGPEnvironmentManager envMgr, string toolName, IGPParameter outputParameter, IGPValue inputValue, string extension, int option)
        {
            string folder = envMgr == null ? "" : PathOf(envMgr.FindEnvironment("scratchWorkspace").Value);
            string inputPath = PathOf(inputValue);
            if (folder.Length == 0 && inputPath.Length > 0)
            {
                folder = System.IO.Path.GetDirectoryName(inputPath) ?? "";
            }
            if (folder.Length == 0)
            {
                folder = System.IO.Directory.GetCurrentDirectory();
            }
            string baseName = inputPath.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(inputPath) + "_" + toolName : toolName;
            string suffix = string.IsNullOrEmpty(extension) ? "" : "." + extension.TrimStart('.');
            string path = System.IO.Path.Combine(folder, baseName + suffix);
            for (int n = 1; System.IO.File.Exists(path) || System.IO.Directory.Exists(path); n++)
            {
                path = System.IO.Path.Combine(folder, baseName + n + suffix);
            }
            return outputParameter.DataType.CreateValue(path);
        }

        /// <summary>The envelope of an extent value (null when it is empty).</summary>
        public IEnvelope GetExtent(object value, out esriGPExtentEnum extentType)
        {
            extentType = esriGPExtentEnum.esriGPExtentValue;
            if (value is GPEnvelope envelope && !envelope.IsEmpty())
            {
                IEnvelope result = new EnvelopeClass();
                result.PutCoords(envelope.XMin, envelope.YMin, envelope.XMax, envelope.YMax);
                return result;
            }
            return null;
        }

        /// <summary>There is no map here.</summary>
        public IActiveView GetActiveView()
        {
            return null;
        }

        /// <summary>
        /// This stub does nothing here, unlike ArcObjects, which redraws the active map view.
        /// </summary>
        public void RefreshView()
        {
        }

        public void SetMessageText(esriGPMessageType type, int code, string text, int index, IGPMessages messages)
        {
            ((GPMessages)messages).Replace(index, new GPMessage(type, code, text));
        }

        private static string PathOf(IGPValue value)
        {
            return value == null ? "" : (value.GetAsText() ?? "").Trim();
        }
    }

    public class GPUtilitiesClass : GPUtilities { }
}
