// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, gp area.
using System.Collections.Generic;
using System.Globalization;

namespace ESRI.ArcGIS.Geodatabase
{
    public interface IGPValue
    {
        IGPDataType DataType { get; }
        string GetAsText();
        void SetAsText(string text);
        bool IsEmpty();
    }

    public interface IGPDataType
    {
        string Name { get; }
        string DisplayName { get; }
        /// <summary>Builds the value that a user's text means for this data type.</summary>
        IGPValue CreateValue(string text);
    }

    public interface IGPDomain { }

    public interface IGPCodedValueDomain : IGPDomain
    {
        int CodeCount { get; }
        void AddCode(IGPValue value, string name);
        void AddStringCode(string value, string name);
        IGPValue get_Value(int index);
    }

    public enum esriGPMessageType
    {
        esriGPMessageTypeInformative = 0,
        esriGPMessageTypeWarning = 1,
        esriGPMessageTypeError = 2
    }

    /// <summary>One message: its type, its code and its text.</summary>
    public interface IGPMessage
    {
        esriGPMessageType Type { get; }
        int ErrorCode { get; }
        string Description { get; }
    }

    public interface IGPMessages
    {
        int Count { get; }
        IGPMessage get_Message(int index);
        esriGPMessageType MaxSeverity { get; }
        void AddMessage(string text);
        void AddWarning(string text);
        void AddError(int code, string text);
    }

    public interface IGPMessageManager
    {
        /// <summary>Sets the message at position index (one position per parameter).</summary>
        void SetMessageText(esriGPMessageType type, int code, string text, int index, IGPMessages messages);
    }

    public class GPMessage : IGPMessage
    {
        public GPMessage(esriGPMessageType type, int code, string description)
        {
            Type = type;
            ErrorCode = code;
            Description = description ?? "";
        }

        public esriGPMessageType Type { get; }

        public int ErrorCode { get; }

        public string Description { get; }

        public override string ToString()
        {
            return Type + " " + ErrorCode + ": " + Description;
        }
    }

    /// <summary>Collects messages in the order they are added; they can be read back.</summary>
    public class GPMessages : IGPMessages
    {
        private readonly List<IGPMessage> messages = new List<IGPMessage>();

        public int Count
        {
            get { return messages.Count; }
        }

        public IGPMessage get_Message(int index)
        {
            return messages[index];
        }

        public esriGPMessageType MaxSeverity
        {
            get
            {
                esriGPMessageType max = esriGPMessageType.esriGPMessageTypeInformative;
                foreach (IGPMessage m in messages)
                {
                    if (m.Type > max)
                    {
                        max = m.Type;
                    }
                }
                return max;
            }
        }

        public void Add(IGPMessage message)
        {
            messages.Add(message);
        }

        /// <summary>Puts a message at a position, filling the positions before it with empty messages.</summary>
        public void Replace(int index, IGPMessage message)
        {
            while (messages.Count <= index)
            {
                messages.Add(new GPMessage(esriGPMessageType.esriGPMessageTypeInformative, 0, ""));
            }
            messages[index] = message;
        }

        public void AddMessage(string text)
        {
            Add(new GPMessage(esriGPMessageType.esriGPMessageTypeInformative, 0, text));
        }

        public void AddWarning(string text)
        {
            Add(new GPMessage(esriGPMessageType.esriGPMessageTypeWarning, 0, text));
        }

        public void AddError(int code, string text)
        {
            Add(new GPMessage(esriGPMessageType.esriGPMessageTypeError, code, text));
        }
    }

    public class GPMessagesClass : GPMessages
    {
    }

    public interface IDataElement
    {
        string CatalogPath { get; set; }
        /// <summary>Last part of the catalog path.</summary>
        string Name { get; }
        /// <summary>Kind of element, e.g. "DEFolder", "DEFeatureClass".</summary>
        string Type { get; }
        /// <summary>Folder or workspace holding the element ("" when the path is empty).</summary>
        string GetPath();
    }

    /// <summary>Shared base of the stand-in's value classes.</summary>
    public abstract class GPValueBase : IGPValue
    {
        public abstract IGPDataType DataType { get; }

        public abstract string GetAsText();

        public abstract void SetAsText(string text);

        public virtual bool IsEmpty()
        {
            return GetAsText().Length == 0;
        }

        public override string ToString()
        {
            return GetAsText();
        }

        /// <summary>A value of its own with the same content (a coded-value domain keeps copies).</summary>
        public IGPValue Copy()
        {
            return (IGPValue)MemberwiseClone();
        }

        /// <summary>Type name without the "Class" suffix (GPDoubleClass and GPDouble give "GPDouble").</summary>
        internal static string BaseName(System.Type type)
        {
            System.Type baseType = type.BaseType;
            return baseType != null && type.Name == baseType.Name + "Class" ? baseType.Name : type.Name;
        }

        internal static string FormatNumber(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A value that names data by a catalog path (data elements and layers).</summary>
    public abstract class GPPathValue : GPValueBase
    {
        private string catalogPath = "";

        public string CatalogPath
        {
            get { return catalogPath; }
            set { catalogPath = (value ?? "").Trim(); }
        }

        public override string GetAsText()
        {
            return CatalogPath;
        }

        public override void SetAsText(string text)
        {
            CatalogPath = text;
        }
    }

    /// <summary>Shared base of the DE* values: a catalog path read as folder and name.</summary>
    public abstract class GPDataElementValue : GPPathValue, IDataElement
    {
        public string Name
        {
            get { return System.IO.Path.GetFileName(CatalogPath.TrimEnd('/', '\\')); }
        }

        public string Type
        {
            get { return BaseName(GetType()); }
        }

        public string GetPath()
        {
            if (CatalogPath.Length == 0)
            {
                return "";
            }
            return System.IO.Path.GetDirectoryName(CatalogPath.TrimEnd('/', '\\')) ?? "";
        }
    }

    /// <summary>Shared base of the stand-in's data type classes.</summary>
    public abstract class GPDataTypeBase : IGPDataType
    {
        public virtual string Name
        {
            get { return GPValueBase.BaseName(GetType()); }
        }

        public virtual string DisplayName
        {
            get { return Name; }
        }

        public abstract IGPValue CreateValue(string text);

        /// <summary>True when the text plainly suits this type (used to pick a member of a composite type).</summary>
        public virtual bool Accepts(string text)
        {
            try
            {
                CreateValue(text);
                return true;
            }
            catch (System.FormatException)
            {
                return false;
            }
        }

        /// <summary>The new value of the given kind after reading the text into it.</summary>
        protected static IGPValue FromText(IGPValue value, string text)
        {
            value.SetAsText(text);
            return value;
        }
    }

    public class DEFeatureClass : GPDataElementValue
    {
        public override IGPDataType DataType
        {
            get { return new DEFeatureClassTypeClass(); }
        }
    }

    public class DEFeatureClassClass : DEFeatureClass { }

    public class DEFeatureClassType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return FromText(new DEFeatureClassClass(), text);
        }
    }

    public class DEFeatureClassTypeClass : DEFeatureClassType { }

    public class DERasterDataset : GPDataElementValue
    {
        public override IGPDataType DataType
        {
            get { return new DERasterDatasetTypeClass(); }
        }
    }

    public class DERasterDatasetType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return FromText(new DERasterDataset(), text);
        }

        /// <summary>A raster is a file (TIFF), not a folder.</summary>
        public override bool Accepts(string text)
        {
            return !System.IO.Directory.Exists(text ?? "");
        }
    }

    public class DERasterDatasetTypeClass : DERasterDatasetType { }

    public class DETin : GPDataElementValue
    {
        public override IGPDataType DataType
        {
            get { return new DETinTypeClass(); }
        }
    }

    public class DETinType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            return FromText(new DETin(), text);
        }

        /// <summary>A TIN is saved as a folder.</summary>
        public override bool Accepts(string text)
        {
            return System.IO.Directory.Exists(text ?? "");
        }
    }

    public class DETinTypeClass : DETinType { }

    /// <summary>A geodatabase workspace (a .gdb folder).</summary>
    public class DEWorkspace : GPDataElementValue
    {
        public override IGPDataType DataType
        {
            get { return new DEWorkspaceTypeClass(); }
        }
    }

    /// <summary>Workspace type: a .gdb path makes a DEWorkspace, any other path a DEFolder.</summary>
    public class DEWorkspaceType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            string path = (text ?? "").Trim().TrimEnd('/', '\\');
            if (path.EndsWith(".gdb", System.StringComparison.OrdinalIgnoreCase))
            {
                return FromText(new DEWorkspace(), path);
            }
            return FromText(new ESRI.ArcGIS.DataSourcesFile.DEFolderClass(), path);
        }
    }

    public class DEWorkspaceTypeClass : DEWorkspaceType { }
}
