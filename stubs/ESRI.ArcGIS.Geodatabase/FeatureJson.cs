// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, the JSON form of feature classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>
    /// The stored form of a feature class: its fields, geometry type, Z/M flags, spatial reference
    /// WKT and rows. The rows come last, one a line, so that an insert appends to the file.
    /// </summary>
    internal sealed class FeatureClassDoc
    {
        public string GeometryType { get; set; }
        public bool HasZ { get; set; }
        public bool HasM { get; set; }
        public string SpatialReference { get; set; }
        public List<FieldDoc> Fields { get; set; } = new List<FieldDoc>();
        public List<RowDoc> Rows { get; set; } = new List<RowDoc>();
    }

    internal sealed class FieldDoc
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsNullable { get; set; }
    }

    internal sealed class RowDoc
    {
        public int OID { get; set; }
        public GeometryDoc Shape { get; set; }
        public Dictionary<string, object> Values { get; set; }
    }

    /// <summary>A geometry: its type and either its points (X, Y, Z, M) or its parts.</summary>
    internal sealed class GeometryDoc
    {
        public string Type { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double[][] Points { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<GeometryDoc> Parts { get; set; }
        /// <summary>A multipatch part's patch type (strip, fan, triangles, outer or inner ring).</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Patch { get; set; }
    }

    internal static class FeatureJson
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private const string TypePrefix = "esriGeometry";

        public static string TypeName(esriGeometryType type)
        {
            return type.ToString().Substring(TypePrefix.Length);
        }

        public static esriGeometryType ParseType(string name)
        {
            return (esriGeometryType)Enum.Parse(typeof(esriGeometryType), TypePrefix + name);
        }

        public static GeometryDoc ToDoc(IGeometry g)
        {
            if (g == null || g.IsEmpty)
            {
                return null;
            }
            var doc = new GeometryDoc { Type = TypeName(g.GeometryType) };
            if (g is IPoint p)
            {
                doc.Points = new[] { new[] { p.X, p.Y, p.Z, p.M } };
            }
            else if (g is IGeometryCollection parts)
            {
                doc.Parts = Enumerable.Range(0, parts.GeometryCount).Select(i => PartDoc(g, parts.get_Geometry(i))).Where(d => d != null).ToList();
            }
            else if (g is IPointCollection pc)
            {
                doc.Points = Enumerable.Range(0, pc.PointCount).Select(i => pc.get_Point(i)).Select(q => new[] { q.X, q.Y, q.Z, q.M }).ToArray();
            }
            else
            {
                throw new NotSupportedException("A feature cannot hold a geometry of type " + g.GeometryType);
            }
            return doc;
        }

        private static GeometryDoc PartDoc(IGeometry whole, IGeometry part)
        {
            GeometryDoc doc = ToDoc(part);
            if (doc != null && whole is IMultiPatch)
            {
                doc.Patch = MultiPatchClass.PartType((GeometryBase)part).ToString();
            }
            return doc;
        }

        public static IGeometry FromDoc(GeometryDoc doc, bool hasZ, ISpatialReference spatialReference)
        {
            if (doc == null)
            {
                return null;
            }
            IGeometry g = doc.Patch != null
                ? MultiPatchClass.NewPart((esriPatchType)Enum.Parse(typeof(esriPatchType), doc.Patch))
                : NewGeometry(ParseType(doc.Type));
            ((IZAware)g).ZAware = hasZ;
            g.SpatialReference = spatialReference;
            if (g is IPoint p)
            {
                double[] c = doc.Points[0];
                p.X = c[0];
                p.Y = c[1];
                p.Z = hasZ ? c[2] : double.NaN;
                p.M = c[3];
            }
            else if (doc.Parts != null)
            {
                foreach (GeometryDoc part in doc.Parts)
                {
                    ((IGeometryCollection)g).AddGeometry(FromDoc(part, hasZ, spatialReference));
                }
            }
            else
            {
                foreach (double[] c in doc.Points)
                {
                    ((IPointCollection)g).AddPoint(new PointClass { X = c[0], Y = c[1], Z = hasZ ? c[2] : double.NaN, M = c[3] });
                }
            }
            return g;
        }

        private static IGeometry NewGeometry(esriGeometryType type)
        {
            switch (type)
            {
                case esriGeometryType.esriGeometryPoint: return new PointClass();
                case esriGeometryType.esriGeometryMultipoint: return new MultipointClass();
                case esriGeometryType.esriGeometryPolyline: return new PolylineClass();
                case esriGeometryType.esriGeometryPolygon: return new PolygonClass();
                case esriGeometryType.esriGeometryMultiPatch: return new MultiPatchClass();
                case esriGeometryType.esriGeometryPath: return new PathClass();
                case esriGeometryType.esriGeometryRing: return new RingClass();
                default: throw new NotSupportedException("A feature cannot hold a geometry of type " + type);
            }
        }

        /// <summary>A stored value as the field's type gives it (null stays null).</summary>
        public static object ReadValue(JsonElement e, esriFieldType type)
        {
            if (e.ValueKind == JsonValueKind.Null)
            {
                return null;
            }
            return Convert(type, e.ValueKind == JsonValueKind.String ? (object)e.GetString() : e.GetDouble());
        }

        /// <summary>A value converted to the field's type (as a field of that type holds it).</summary>
        public static object Convert(esriFieldType type, object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            IFormatProvider c = CultureInfo.InvariantCulture;
            switch (type)
            {
                case esriFieldType.esriFieldTypeSmallInteger: return System.Convert.ToInt16(value, c);
                case esriFieldType.esriFieldTypeInteger:
                case esriFieldType.esriFieldTypeOID: return System.Convert.ToInt32(value, c);
                case esriFieldType.esriFieldTypeSingle: return System.Convert.ToSingle(value, c);
                case esriFieldType.esriFieldTypeDouble: return System.Convert.ToDouble(value, c);
                case esriFieldType.esriFieldTypeString: return System.Convert.ToString(value, c);
                default: return value;
            }
        }
    }
}
