// Stand-in for the host's object library: ESRI.ArcGIS.Geoprocessing, gp area (domains).
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geoprocessing
{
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

    /// <summary>The field types a field parameter accepts; validation checks no field domain, so nothing keeps them.</summary>
    public class GPFieldDomain : IGPFieldDomain
    {
        public void AddType(esriFieldType fieldType)
        {
        }
    }

    public class GPFieldDomainClass : GPFieldDomain { }
}
