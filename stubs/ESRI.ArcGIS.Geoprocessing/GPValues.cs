// Stand-in for the host's object library: ESRI.ArcGIS.Geoprocessing, gp area (extents, scalar values and coordinate systems).
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geoprocessing
{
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
            return FromText(new GPEnvelope(), text);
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
            return FromText(new GPBooleanClass(), text);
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
            return FromText(new GPDoubleClass(), text);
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
            return FromText(new GPLongClass(), text);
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
    public class GPVariantType : GPStringType { }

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
            return FromText(new GPCoordinateSystemClass(), text);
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
            return FromText(new GPSpatialReferenceClass(), text);
        }
    }
}
