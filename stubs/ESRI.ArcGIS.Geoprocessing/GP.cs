// Stand-in for the host's object library: ESRI.ArcGIS.Geoprocessing, gp area (functions, names, parameters and schemas).
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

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
    public class EnumGPNameClass : ElementList<object>, IArray, IEnumGPName
    {
        private int position;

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

        /// <summary>Nothing here reads a parameter's dependencies.</summary>
        public void AddDependency(string parameterName)
        {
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
}
