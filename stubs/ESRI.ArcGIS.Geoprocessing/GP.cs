// Stand-in for the host's object library: ESRI.ArcGIS.Geoprocessing, gp area.
using System.Collections.Generic;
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
    // Functions, factories and names
    // ---------------------------------------------------------------------------------------

    public interface IGPFunction
    {
        string Name { get; }
        string DisplayName { get; }
        IName FullName { get; }
        IArray ParameterInfo { get; }
        string HelpFile { get; }
        int HelpContext { get; }
        string MetadataFile { get; }
        UID DialogCLSID { get; }
        bool IsLicensed();
        IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr);
        void Execute(IArray paramvalues, ITrackCancel trackCancel, IGPEnvironmentManager envMgr, IGPMessages messages);
        object GetRenderer(IGPParameter pParam);
    }

    public interface IGPFunction2 : IGPFunction
    {
        void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr);
        void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages messages);
    }

    public interface IGPFunctionFactory
    {
        string Name { get; }
        string Alias { get; }
        UID CLSID { get; }
        IGPFunction GetFunction(string name);
        IGPName GetFunctionName(string name);
        IEnumGPName GetFunctionNames();
        IEnumGPEnvironment GetFunctionEnvironments();
    }

    public interface IGPName : IName
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        string Category { get; set; }
        string Description { get; set; }
        IGPFunctionFactory Factory { get; set; }
    }

    public interface IGPFunctionName
    {
        esriProductCode MinimumProduct { get; set; }
    }

    /// <summary>A tool's name; opening it asks the factory for the tool.</summary>
    public class GPFunctionName : IGPName, IGPFunctionName, IName
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Category { get; set; }

        public string Description { get; set; }

        public IGPFunctionFactory Factory { get; set; }

        public esriProductCode MinimumProduct { get; set; }

        public object Open()
        {
            return Factory == null ? null : Factory.GetFunction(Name);
        }
    }

    public interface IEnumGPName
    {
        IGPName Next();
        void Reset();
    }

    /// <summary>A list of names that is filled as an array and read as an enumeration.</summary>
    public class EnumGPNameClass : IArray, IEnumGPName
    {
        private readonly List<object> items = new List<object>();
        private int position;

        public int Count
        {
            get { return items.Count; }
        }

        public object get_Element(int index)
        {
            return items[index];
        }

        public void Add(object value)
        {
            items.Add(value);
        }

        public void RemoveAll()
        {
            items.Clear();
            position = 0;
        }

        public IGPName Next()
        {
            return position < items.Count ? items[position++] as IGPName : null;
        }

        public void Reset()
        {
            position = 0;
        }
    }

    // ---------------------------------------------------------------------------------------
    // Parameters
    // ---------------------------------------------------------------------------------------

    public enum esriGPParameterDirection
    {
        esriGPParameterDirectionInput = 0,
        esriGPParameterDirectionOutput = 1
    }

    public enum esriGPParameterType
    {
        esriGPParameterTypeRequired = 0,
        esriGPParameterTypeOptional = 1,
        esriGPParameterTypeDerived = 2
    }

    public interface IGPParameter
    {
        string Name { get; }
        string DisplayName { get; }
        IGPDataType DataType { get; }
        IGPValue Value { get; }
        esriGPParameterDirection Direction { get; }
        esriGPParameterType ParameterType { get; }
        IGPDomain Domain { get; }
        bool Enabled { get; }
        bool Altered { get; }
        bool HasBeenValidated { get; }
    }

    public interface IGPParameter2 : IGPParameter
    {
    }

    public interface IGPParameter3 : IGPParameter2
    {
        IGPSchema Schema { get; }
    }

    public interface IGPParameterEdit
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        IGPDataType DataType { get; set; }
        IGPValue Value { get; set; }
        esriGPParameterDirection Direction { get; set; }
        esriGPParameterType ParameterType { get; set; }
        IGPDomain Domain { get; set; }
        bool Enabled { get; set; }
        bool Altered { get; set; }
        bool HasBeenValidated { get; set; }
    }

    public interface IGPParameterEdit3 : IGPParameterEdit
    {
        IGPSchema Schema { get; set; }
        void AddDependency(string parameterName);
    }

    /// <summary>A tool parameter: it stores its definition and its value object.</summary>
    public class GPParameter : IGPParameter3, IGPParameterEdit3
    {
        private readonly List<string> dependencies = new List<string>();
        private IGPValue value;

        public string Name { get; set; } = "";

        public string DisplayName { get; set; } = "";

        public IGPDataType DataType { get; set; }

        /// <summary>
        /// The value object; a parameter with a data type and no value gets an empty one. With a
        /// coded-value domain, a value naming a code becomes (a copy of) that code's value.
        /// </summary>
        public IGPValue Value
        {
            get
            {
                if (value == null && DataType != null)
                {
                    value = DataType.CreateValue("");
                }
                return value;
            }
            set { this.value = Domain is GPCodedValueDomain coded ? coded.Resolve(value) : value; }
        }

        public esriGPParameterDirection Direction { get; set; }

        public esriGPParameterType ParameterType { get; set; }

        public IGPDomain Domain { get; set; }

        public IGPSchema Schema { get; set; }

        public bool Enabled { get; set; } = true;

        public bool Altered { get; set; }

        public bool HasBeenValidated { get; set; }

        /// <summary>Names of the parameters this one depends on, in the order added.</summary>
        public IList<string> Dependencies
        {
            get { return dependencies; }
        }

        public void AddDependency(string parameterName)
        {
            dependencies.Add(parameterName);
        }
    }

    public class GPParameterClass : GPParameter { }

    // ---------------------------------------------------------------------------------------
    // Schemas
    // ---------------------------------------------------------------------------------------

    public interface IGPSchema
    {
        bool CloneDependency { get; set; }
    }

    public interface IGPFeatureSchema : IGPSchema
    {
        IFields AdditionalFields { get; set; }
    }

    public class GPFeatureSchema : IGPFeatureSchema
    {
        public bool CloneDependency { get; set; }

        public IFields AdditionalFields { get; set; }
    }

    public class GPFeatureSchemaClass : GPFeatureSchema { }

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
            if (parameterOrValue is IGPParameterEdit edit)
            {
                return edit.Value;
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
            if (!FeatureClass.Exists(PathOf(value)))
            {
                return null;
            }
            IFields fields = FeatureClass.Open(PathOf(value)).Fields;
            int index = fields.FindField(fieldName);
            return index < 0 ? null : fields.get_Field(index);
        }

        /// <summary>The data element value naming a dataset object by its path.</summary>
        public IGPValue MakeGPValueFromObject(object dataObject)
        {
            switch (dataObject)
            {
                case IGPValue value:
                    return value;
                case RasterDataset raster:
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
            string path = PathOf(value);
            return path.Length > 0 && (System.IO.File.Exists(path) || System.IO.Directory.Exists(path));
        }

        /// <summary>Deletes the file or folder at the value's path.</summary>
        public void Delete(IGPValue value)
        {
            string path = PathOf(value);
            if (path.Length == 0)
            {
                return;
            }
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
            string folder = "";
            if (envMgr != null)
            {
                IGPEnvironment scratch = envMgr.FindEnvironment("scratchWorkspace");
                if (scratch != null && scratch.Value != null)
                {
                    folder = scratch.Value.GetAsText();
                }
            }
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
            IGPDataType dataType = outputParameter == null ? null : outputParameter.DataType;
            return dataType == null ? new DEFeatureClassClass { CatalogPath = path } : dataType.CreateValue(path);
        }

        /// <summary>The envelope of an extent value (null when it is empty).</summary>
        public IEnvelope GetExtent(object value, out esriGPExtentEnum extentType)
        {
            extentType = esriGPExtentEnum.esriGPExtentValue;
            if (value is IGPExtent extent)
            {
                return extent.GetExtent(out extentType);
            }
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

        public void RefreshView()
        {
        }

        public void SetMessageText(esriGPMessageType type, int code, string text, int index, IGPMessages messages)
        {
            GPMessage message = new GPMessage(type, code, text);
            if (messages is GPMessages list)
            {
                list.Replace(index, message);
            }
            else if (type == esriGPMessageType.esriGPMessageTypeError)
            {
                messages.AddError(code, text);
            }
            else if (type == esriGPMessageType.esriGPMessageTypeWarning)
            {
                messages.AddWarning(text);
            }
            else
            {
                messages.AddMessage(text);
            }
        }

        private static string PathOf(IGPValue value)
        {
            return value == null ? "" : (value.GetAsText() ?? "").Trim();
        }
    }

    public class GPUtilitiesClass : GPUtilities { }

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
            return RasterHostTools.Execute(toolName, parameters);
        }
    }

    // ---------------------------------------------------------------------------------------
    // Extents
    // ---------------------------------------------------------------------------------------

    public enum esriGPExtentEnum
    {
        esriGPExtentValue = 0,
        esriGPExtentEnvelope = 1,
        esriGPExtentEnv = 2,
        esriGPExtentDefined = 3,
        esriGPExtentEnumExtent = 4,
        esriGPExtentTypeEnvelope = 5
    }

    public interface IGPExtent
    {
        IEnvelope GetExtent(out esriGPExtentEnum extentType);
    }

    /// <summary>An extent value: "xmin ymin xmax ymax", or empty. Read through IGPUtilities2.GetExtent.</summary>
    public class GPEnvelope : GPValueBase
    {
        private bool empty = true;

        public double XMin { get; private set; }

        public double YMin { get; private set; }

        public double XMax { get; private set; }

        public double YMax { get; private set; }

        public override IGPDataType DataType
        {
            get { return new GPExtentTypeClass(); }
        }

        public void PutCoords(double xMin, double yMin, double xMax, double yMax)
        {
            XMin = xMin;
            YMin = yMin;
            XMax = xMax;
            YMax = yMax;
            empty = false;
        }

        public override bool IsEmpty()
        {
            return empty;
        }

        public override string GetAsText()
        {
            return empty ? "" : FormatNumber(XMin) + " " + FormatNumber(YMin) + " " + FormatNumber(XMax) + " " + FormatNumber(YMax);
        }

        public override void SetAsText(string text)
        {
            string[] parts = (text ?? "").Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                empty = true;
                return;
            }
            if (parts.Length != 4)
            {
                throw new System.FormatException("An extent is given as 'xmin ymin xmax ymax': " + text);
            }
            PutCoords(GPNumbers.ParseDouble(parts[0]), GPNumbers.ParseDouble(parts[1]), GPNumbers.ParseDouble(parts[2]), GPNumbers.ParseDouble(parts[3]));
        }
    }

    public class GPExtentTypeClass : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            GPEnvelope value = new GPEnvelope();
            value.SetAsText(text);
            return value;
        }
    }

    // ---------------------------------------------------------------------------------------
    // Scalar values and their data types
    // ---------------------------------------------------------------------------------------

    /// <summary>Number parsing shared by the value classes (invariant culture).</summary>
    public static class GPNumbers
    {
        public static double ParseDouble(string text)
        {
            return double.Parse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int ParseInt(string text)
        {
            return int.Parse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public interface IGPBoolean : IGPValue
    {
        bool Value { get; set; }
    }

    /// <summary>
    /// true, false or empty. A keyword text (such as NO_SUBFOLDERS) is kept as given until a coded
    /// domain of the parameter turns it into its code; validation rejects one that stays a keyword.
    /// </summary>
    public class GPBoolean : GPValueBase, IGPBoolean
    {
        private bool? value;

        /// <summary>The keyword text given, while no domain has resolved it.</summary>
        public string Keyword { get; private set; }

        public bool Value
        {
            get { return value ?? false; }
            set { this.value = value; Keyword = null; }
        }

        public override IGPDataType DataType
        {
            get { return new GPBooleanTypeClass(); }
        }

        public override bool IsEmpty()
        {
            return !value.HasValue && Keyword == null;
        }

        public override string GetAsText()
        {
            return Keyword ?? (value.HasValue ? (value.Value ? "true" : "false") : "");
        }

        public override void SetAsText(string text)
        {
            string t = (text ?? "").Trim();
            value = null;
            Keyword = null;
            if (t.Equals("true", System.StringComparison.OrdinalIgnoreCase))
            {
                value = true;
            }
            else if (t.Equals("false", System.StringComparison.OrdinalIgnoreCase))
            {
                value = false;
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(t, "^[A-Za-z][A-Za-z0-9_]*$"))
            {
                Keyword = t;
            }
            else if (t.Length > 0)
            {
                throw new System.FormatException("Not a boolean (true, false or a keyword): " + text);
            }
        }
    }

    public class GPBooleanClass : GPBoolean { }

    public class GPBooleanType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            GPBoolean value = new GPBooleanClass();
            value.SetAsText(text);
            return value;
        }
    }

    public class GPBooleanTypeClass : GPBooleanType { }

    public interface IGPDouble : IGPValue
    {
        double Value { get; set; }
    }

    public class GPDouble : GPValueBase, IGPDouble
    {
        private double? value;

        public double Value
        {
            get { return value ?? 0.0; }
            set { this.value = value; }
        }

        public override IGPDataType DataType
        {
            get { return new GPDoubleTypeClass(); }
        }

        public override bool IsEmpty()
        {
            return !value.HasValue;
        }

        public override string GetAsText()
        {
            return value.HasValue ? FormatNumber(value.Value) : "";
        }

        public override void SetAsText(string text)
        {
            string t = (text ?? "").Trim();
            value = t.Length == 0 ? (double?)null : GPNumbers.ParseDouble(t);
        }
    }

    public class GPDoubleClass : GPDouble { }

    public class GPDoubleType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            GPDouble value = new GPDoubleClass();
            value.SetAsText(text);
            return value;
        }
    }

    public class GPDoubleTypeClass : GPDoubleType { }

    public interface IGPLong : IGPValue
    {
        int Value { get; set; }
    }

    public class GPLong : GPValueBase, IGPLong
    {
        private int? value;

        public int Value
        {
            get { return value ?? 0; }
            set { this.value = value; }
        }

        public override IGPDataType DataType
        {
            get { return new GPLongTypeClass(); }
        }

        public override bool IsEmpty()
        {
            return !value.HasValue;
        }

        public override string GetAsText()
        {
            return value.HasValue ? value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        public override void SetAsText(string text)
        {
            string t = (text ?? "").Trim();
            value = t.Length == 0 ? (int?)null : GPNumbers.ParseInt(t);
        }
    }

    public class GPLongClass : GPLong { }

    public class GPLongType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            GPLong value = new GPLongClass();
            value.SetAsText(text);
            return value;
        }
    }

    public class GPLongTypeClass : GPLongType { }

    public interface IGPString : IGPValue
    {
        string Value { get; set; }
    }

    public class GPString : GPValueBase, IGPString
    {
        private string value = "";

        public string Value
        {
            get { return value; }
            set { this.value = value ?? ""; }
        }

        public override IGPDataType DataType
        {
            get { return new GPStringTypeClass(); }
        }

        public override string GetAsText()
        {
            return value;
        }

        public override void SetAsText(string text)
        {
            Value = text;
        }
    }

    public class GPStringClass : GPString { }

    public class GPStringType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return new GPStringClass { Value = text };
        }
    }

    public class GPStringTypeClass : GPStringType { }

    /// <summary>Any value; a user's text stays text (coded-value domains give the codes).</summary>
    public class GPVariantType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return new GPStringClass { Value = text };
        }
    }

    public class GPVariantTypeClass : GPVariantType { }

    // ---------------------------------------------------------------------------------------
    // Coordinate systems
    // ---------------------------------------------------------------------------------------

    public interface IGPCoordinateSystem
    {
        ISpatialReference SpatialReference { get; set; }
    }

    public interface IGPSpatialReference
    {
        ISpatialReference SpatialReference { get; set; }
    }

    /// <summary>A coordinate system: a spatial reference, given as text by its WKT or a .prj path; as text, its WKT.</summary>
    public abstract class GPSpatialReferenceValue : GPValueBase
    {
        public ISpatialReference SpatialReference { get; set; }

        public override bool IsEmpty()
        {
            return SpatialReference == null;
        }

        public override string GetAsText()
        {
            return SpatialReference == null ? "" : WktSpatialReference.ToWkt(SpatialReference) ?? SpatialReference.ToString();
        }

        public override void SetAsText(string text)
        {
            string t = (text ?? "").Trim();
            string wkt = t.Contains("[") || !System.IO.File.Exists(t) ? t : System.IO.File.ReadAllText(t);
            if (t.Length > 0 && !wkt.Contains("["))
            {
                throw new System.FormatException("A coordinate system is given as WKT or as the path of a .prj file: " + text);
            }
            SpatialReference = WktSpatialReference.FromWkt(wkt);
        }
    }

    public class GPCoordinateSystemClass : GPSpatialReferenceValue, IGPCoordinateSystem
    {
        public override IGPDataType DataType
        {
            get { return new GPCoordinateSystemTypeClass(); }
        }
    }

    public class GPCoordinateSystemTypeClass : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            GPCoordinateSystemClass value = new GPCoordinateSystemClass();
            value.SetAsText(text);
            return value;
        }
    }

    public class GPSpatialReferenceClass : GPSpatialReferenceValue, IGPSpatialReference
    {
        public override IGPDataType DataType
        {
            get { return new GPSpatialReferenceTypeClass(); }
        }
    }

    public class GPSpatialReferenceTypeClass : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            GPSpatialReferenceClass value = new GPSpatialReferenceClass();
            value.SetAsText(text);
            return value;
        }
    }

    // ---------------------------------------------------------------------------------------
    // Domains
    // ---------------------------------------------------------------------------------------

    /// <summary>Coded values: a value object with a name each, in the order added.</summary>
    public class GPCodedValueDomain : IGPCodedValueDomain
    {
        private readonly List<IGPValue> values = new List<IGPValue>();
        private readonly List<string> names = new List<string>();

        public int CodeCount
        {
            get { return values.Count; }
        }

        /// <summary>Keeps a copy of the value: callers may change and reuse their object afterwards.</summary>
        public void AddCode(IGPValue value, string name)
        {
            values.Add(value is GPValueBase own ? own.Copy() : value);
            names.Add(name);
        }

        public void AddStringCode(string value, string name)
        {
            AddCode(new GPStringClass { Value = value }, name);
        }

        public IGPValue get_Value(int index)
        {
            return values[index];
        }

        /// <summary>The code whose value text equals the text, else the one whose name does (case ignored), or null.</summary>
        public IGPValue FindValue(string text)
        {
            int i = IndexOf(text);
            return i < 0 ? null : values[i];
        }

        /// <summary>A value whose text names a code (and is no code itself) becomes a copy of that code's value.</summary>
        public IGPValue Resolve(IGPValue value)
        {
            int i = value == null ? -1 : IndexOf(value.GetAsText());
            if (i < 0 || string.Equals(values[i].GetAsText(), value.GetAsText().Trim(), System.StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
            return values[i] is GPValueBase own ? own.Copy() : values[i];
        }

        private int IndexOf(string text)
        {
            string t = (text ?? "").Trim();
            int byName = -1;
            for (int i = 0; i < values.Count; i++)
            {
                if (string.Equals(values[i].GetAsText(), t, System.StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
                if (byName < 0 && string.Equals(names[i], t, System.StringComparison.OrdinalIgnoreCase))
                {
                    byName = i;
                }
            }
            return byName;
        }
    }

    public class GPCodedValueDomainClass : GPCodedValueDomain { }

    public interface IGPNumericDomain : IGPDomain
    {
        double LowLimit { get; set; }
        bool LowLimitInclusive { get; set; }
        void SetHighLimit(bool inclusive, double limit);
    }

    /// <summary>A range of numbers; a limit applies once it is set.</summary>
    public class GPNumericDomain : IGPNumericDomain
    {
        private double lowLimit;

        public bool HasLowLimit { get; private set; }

        public double LowLimit
        {
            get { return lowLimit; }
            set { lowLimit = value; HasLowLimit = true; }
        }

        public bool LowLimitInclusive { get; set; } = true;

        public bool HasHighLimit { get; private set; }

        public double HighLimit { get; private set; }

        public bool HighLimitInclusive { get; private set; } = true;

        public void SetHighLimit(bool inclusive, double limit)
        {
            HighLimitInclusive = inclusive;
            HighLimit = limit;
            HasHighLimit = true;
        }

        public bool Contains(double number)
        {
            if (HasLowLimit && (LowLimitInclusive ? number < LowLimit : number <= LowLimit))
            {
                return false;
            }
            return !(HasHighLimit && (HighLimitInclusive ? number > HighLimit : number >= HighLimit));
        }
    }

    public class GPNumericDomainClass : GPNumericDomain { }

    public interface IGPFeatureClassDomain : IGPDomain
    {
        void AddFeatureType(esriFeatureType featureType);
        void AddType(esriGeometryType geometryType);
        void SetHasZsFilter(bool filterOn, bool hasZs);
    }

    /// <summary>The feature and geometry types a feature class parameter accepts.</summary>
    public class GPFeatureClassDomainClass : IGPFeatureClassDomain
    {
        public List<esriFeatureType> FeatureTypes { get; } = new List<esriFeatureType>();

        public List<esriGeometryType> GeometryTypes { get; } = new List<esriGeometryType>();

        public bool HasZsFilterOn { get; private set; }

        public bool HasZs { get; private set; }

        public void AddFeatureType(esriFeatureType featureType)
        {
            FeatureTypes.Add(featureType);
        }

        public void AddType(esriGeometryType geometryType)
        {
            GeometryTypes.Add(geometryType);
        }

        public void SetHasZsFilter(bool filterOn, bool hasZs)
        {
            HasZsFilterOn = filterOn;
            HasZs = hasZs;
        }
    }

    public interface IGPFieldDomain : IGPDomain
    {
        void AddType(esriFieldType fieldType);
    }

    /// <summary>The field types a field parameter accepts.</summary>
    public class GPFieldDomain : IGPFieldDomain
    {
        public List<esriFieldType> FieldTypes { get; } = new List<esriFieldType>();

        public void AddType(esriFieldType fieldType)
        {
            FieldTypes.Add(fieldType);
        }
    }

    public class GPFieldDomainClass : GPFieldDomain { }

    // ---------------------------------------------------------------------------------------
    // Composite, multi-value and value-table types
    // ---------------------------------------------------------------------------------------

    public interface IGPCompositeDataType
    {
        void AddDataType(IGPDataType dataType);
    }

    /// <summary>One of several data types; a user's text goes to the first member that suits it.</summary>
    public class GPCompositeDataTypeClass : GPDataTypeBase, IGPCompositeDataType
    {
        public List<IGPDataType> DataTypes { get; } = new List<IGPDataType>();

        public void AddDataType(IGPDataType dataType)
        {
            DataTypes.Add(dataType);
        }

        public override IGPValue CreateValue(string text)
        {
            if (DataTypes.Count == 0)
            {
                return new GPStringClass { Value = text };
            }
            if (!string.IsNullOrWhiteSpace(text))
            {
                foreach (IGPDataType member in DataTypes)
                {
                    if (member is GPDataTypeBase known ? known.Accepts(text) : true)
                    {
                        return member.CreateValue(text);
                    }
                }
            }
            return DataTypes[0].CreateValue(text);
        }
    }

    public interface IGPMultiValue : IGPValue
    {
        IGPDataType MemberDataType { get; set; }
        int Count { get; }
        IGPValue get_Value(int index);
        void AddValue(IGPValue value);
    }

    /// <summary>A list of values of one member type; as text, the values separated by ';'.</summary>
    public class GPMultiValue : GPValueBase, IGPMultiValue
    {
        private readonly List<IGPValue> values = new List<IGPValue>();

        public IGPDataType MemberDataType { get; set; }

        public int Count
        {
            get { return values.Count; }
        }

        public override IGPDataType DataType
        {
            get { return new GPMultiValueTypeClass { MemberDataType = MemberDataType }; }
        }

        public IGPValue get_Value(int index)
        {
            return values[index];
        }

        public void AddValue(IGPValue value)
        {
            values.Add(value);
        }

        public override bool IsEmpty()
        {
            return values.Count == 0;
        }

        public override IGPValue Copy()
        {
            GPMultiValue copy = new GPMultiValueClass { MemberDataType = MemberDataType };
            copy.values.AddRange(values);
            return copy;
        }

        public override string GetAsText()
        {
            List<string> texts = new List<string>();
            foreach (IGPValue value in values)
            {
                texts.Add(value.GetAsText());
            }
            return string.Join(";", texts);
        }

        public override void SetAsText(string text)
        {
            values.Clear();
            IGPDataType member = MemberDataType ?? new GPStringTypeClass();
            foreach (string part in (text ?? "").Split(';'))
            {
                string t = part.Trim().Trim('\'', '"');
                if (t.Length > 0)
                {
                    values.Add(member.CreateValue(t));
                }
            }
        }
    }

    public class GPMultiValueClass : GPMultiValue { }

    public interface IGPMultiValueType : IGPDataType
    {
        IGPDataType MemberDataType { get; set; }
    }

    public class GPMultiValueType : GPDataTypeBase, IGPMultiValueType
    {
        public IGPDataType MemberDataType { get; set; }

        public override IGPValue CreateValue(string text)
        {
            GPMultiValue value = new GPMultiValueClass { MemberDataType = MemberDataType };
            value.SetAsText(text);
            return value;
        }
    }

    public class GPMultiValueTypeClass : GPMultiValueType { }

    public interface IGPValueTable
    {
        int RecordCount { get; }
        void AddDataType(IGPDataType dataType);
        void AddRecord(IArray record);
        IArray GetRecord(int index);
    }

    /// <summary>Rows of values, one column per data type; as text, rows separated by ';', values by spaces.</summary>
    public class GPValueTable : GPValueBase, IGPValueTable
    {
        private readonly List<IGPDataType> columns = new List<IGPDataType>();
        private readonly List<IArray> records = new List<IArray>();

        public int RecordCount
        {
            get { return records.Count; }
        }

        public override IGPDataType DataType
        {
            get
            {
                GPValueTableType type = new GPValueTableType();
                foreach (IGPDataType column in columns)
                {
                    type.AddDataType(column, column.Name, 100, null);
                }
                return type;
            }
        }

        public void AddDataType(IGPDataType dataType)
        {
            columns.Add(dataType);
        }

        public void AddRecord(IArray record)
        {
            records.Add(record);
        }

        public IArray GetRecord(int index)
        {
            return records[index];
        }

        public override bool IsEmpty()
        {
            return records.Count == 0;
        }

        public override IGPValue Copy()
        {
            GPValueTable copy = new GPValueTable();
            copy.columns.AddRange(columns);
            copy.records.AddRange(records);
            return copy;
        }

        public override string GetAsText()
        {
            List<string> rows = new List<string>();
            foreach (IArray record in records)
            {
                List<string> texts = new List<string>();
                for (int i = 0; i < record.Count; i++)
                {
                    IGPValue value = record.get_Element(i) as IGPValue;
                    texts.Add(value == null ? "" : value.GetAsText());
                }
                rows.Add(string.Join(" ", texts));
            }
            return string.Join(";", rows);
        }

        public override void SetAsText(string text)
        {
            records.Clear();
            foreach (string row in (text ?? "").Split(';'))
            {
                string[] parts = row.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                IArray record = new ArrayClass();
                for (int i = 0; i < parts.Length; i++)
                {
                    IGPDataType column = i < columns.Count ? columns[i] : new GPStringTypeClass();
                    record.Add(column.CreateValue(parts[i]));
                }
                records.Add(record);
            }
        }
    }

    public interface IGPValueTableType
    {
        void AddDataType(IGPDataType dataType, string name, int width, IGPDomain domain);
    }

    public class GPValueTableType : GPDataTypeBase, IGPValueTableType
    {
        private readonly List<IGPDataType> columns = new List<IGPDataType>();

        public void AddDataType(IGPDataType dataType, string name, int width, IGPDomain domain)
        {
            columns.Add(dataType);
        }

        public override IGPValue CreateValue(string text)
        {
            GPValueTable value = new GPValueTable();
            foreach (IGPDataType column in columns)
            {
                value.AddDataType(column);
            }
            value.SetAsText(text);
            return value;
        }
    }

    // ---------------------------------------------------------------------------------------
    // Layers. Their data types make the data element of a path (DEFeatureClass, DELasDataset,
    // DERasterDataset, DETin), which the tools open by path; layer values themselves only hold
    // a catalog path.
    // ---------------------------------------------------------------------------------------

    public class GPFeatureLayer : GPPathValue
    {
        public override IGPDataType DataType
        {
            get { return new GPFeatureLayerTypeClass(); }
        }
    }

    public class GPFeatureLayerClass : GPFeatureLayer { }

    public class GPFeatureLayerType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return new DEFeatureClassClass { CatalogPath = text };
        }
    }

    public class GPFeatureLayerTypeClass : GPFeatureLayerType { }

    public class GPLasDatasetLayer : GPPathValue
    {
        public override IGPDataType DataType
        {
            get { return new GPLasDatasetLayerTypeClass(); }
        }
    }

    public class GPLasDatasetLayerClass : GPLasDatasetLayer { }

    public class GPLasDatasetLayerType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return new DELasDataset { CatalogPath = text };
        }
    }

    public class GPLasDatasetLayerTypeClass : GPLasDatasetLayerType { }

    public class GPRasterLayer : GPPathValue
    {
        public override IGPDataType DataType
        {
            get { return new GPRasterLayerTypeClass(); }
        }
    }

    public class GPRasterLayerClass : GPRasterLayer { }

    public class GPRasterLayerType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return new DERasterDataset { CatalogPath = text };
        }

        /// <summary>A raster is a file (TIFF), not a folder.</summary>
        public override bool Accepts(string text)
        {
            return !System.IO.Directory.Exists(text ?? "");
        }
    }

    public class GPRasterLayerTypeClass : GPRasterLayerType { }

    public class GPTinLayer : GPPathValue
    {
        public override IGPDataType DataType
        {
            get { return new GPTinLayerTypeClass(); }
        }
    }

    public class GPTinLayerClass : GPTinLayer { }

    public class GPTinLayerType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return new DETin { CatalogPath = text };
        }

        /// <summary>A TIN is saved as a folder.</summary>
        public override bool Accepts(string text)
        {
            return System.IO.Directory.Exists(text ?? "");
        }
    }

    public class GPTinLayerTypeClass : GPTinLayerType { }

    /// <summary>A table view; a table is stored like a feature class (see the features area).</summary>
    public class GPTableViewTypeClass : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return new DEFeatureClassClass { CatalogPath = text };
        }
    }
}
