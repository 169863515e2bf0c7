// Stand-in for the host's object library: ESRI.ArcGIS.Geoprocessing, gp area (composite, multi-value and value-table types).
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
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
            return FromText(new GPMultiValueClass { MemberDataType = MemberDataType }, text);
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
            // Only the data type is kept; the column name, width and domain are dropped, so tables
            // this type creates carry no column names or domains. In ArcGIS, these arguments set
            // the column's heading, its width in the tool dialog and the values it accepts.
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
}
