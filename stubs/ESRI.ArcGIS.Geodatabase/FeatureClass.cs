// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, feature classes stored as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>
    /// A feature class (or, without a geometry field, a table): one JSON file at its catalog path.
    /// Every change is written to the file at once; opening a path twice gives the same object
    /// while the file is unchanged.
    /// </summary>
    public class FeatureClass : IFeatureClass, IDataset, IGeoDataset, IFeatureClassLoad
    {
        private static readonly Dictionary<string, FeatureClass> Opened = new Dictionary<string, FeatureClass>();
        private const string AreaFieldName = "Shape_Area";
        private const string Tail = "\n]}";

        private readonly FieldsClass fields = new FieldsClass();
        private readonly List<Feature> rows = new List<Feature>();
        private ISpatialReference spatialReference;
        private bool hasZ;
        private bool hasM;
        private int nextOid = 1;
        private DateTime stamp;
        private long length = -1;

        private FeatureClass(string path)
        {
            CatalogPath = path;
        }

        /// <summary>The path of the file holding the class.</summary>
        public string CatalogPath { get; }

        /// <summary>The feature class stored at the catalog path (in a folder, "name" finds "name.shp").</summary>
        public static FeatureClass Open(string catalogPath)
        {
            string path = Resolve(catalogPath);
            if (path == null)
            {
                throw new FileNotFoundException("The feature class does not exist: " + catalogPath);
            }
            lock (Opened)
            {
                FeatureClass fc;
                if (!Opened.TryGetValue(path, out fc))
                {
                    fc = new FeatureClass(path);
                    Opened[path] = fc;
                }
                var info = new FileInfo(path);
                if (info.LastWriteTimeUtc != fc.stamp || info.Length != fc.length)
                {
                    fc.Load();
                }
                return fc;
            }
        }

        /// <summary>True when a feature class is stored at the catalog path.</summary>
        public static bool Exists(string catalogPath)
        {
            return Resolve(catalogPath) != null;
        }

        private static string Resolve(string catalogPath)
        {
            if (string.IsNullOrEmpty(catalogPath))
            {
                return null;
            }
            string path = System.IO.Path.GetFullPath(catalogPath);
            if (File.Exists(path))
            {
                return path;
            }
            bool inFolder = !CatalogPaths.InGeodatabase(path);
            return inFolder && !System.IO.Path.HasExtension(path) && File.Exists(path + ".shp") ? path + ".shp" : null;
        }

        /// <summary>Creates (or replaces) the class at the path with copies of the fields.</summary>
        internal static FeatureClass Create(string path, IFields newFields)
        {
            path = System.IO.Path.GetFullPath(path);
            var fc = new FeatureClass(path);
            IGeometryDef def = null;
            for (int i = 0; i < newFields.FieldCount; i++)
            {
                IField f = newFields.get_Field(i);
                fc.fields.AddField(Copy(f));
                def = def ?? f.GeometryDef;
            }
            if (def != null)
            {
                fc.ShapeType = def.GeometryType;
                fc.hasZ = def.HasZ;
                fc.hasM = def.HasM;
                fc.spatialReference = def.SpatialReference;
                // Only Shape_Area is added here, whereas a geodatabase also keeps a Shape_Length
                // field for polygon and polyline classes.
                if (fc.ShapeType == esriGeometryType.esriGeometryPolygon && CatalogPaths.InGeodatabase(path) && fc.FindField(AreaFieldName) < 0)
                {
                    fc.fields.AddField(NewField(AreaFieldName, esriFieldType.esriFieldTypeDouble, null));
                }
            }
            lock (Opened)
            {
                fc.Save();
                Opened[path] = fc;
            }
            return fc;
        }

        private static Field NewField(string name, esriFieldType type, IGeometryDef def)
        {
            var f = new FieldClass();
            f.Name_2 = name;
            f.Type_2 = type;
            f.GeometryDef_2 = def;
            return f;
        }

        private static Field Copy(IField f)
        {
            Field c = NewField(f.Name, f.Type, f.GeometryDef);
            c.IsNullable_2 = f.IsNullable;
            return c;
        }

        public IFields Fields
        {
            get { return fields; }
        }

        /// <summary>The area field that a geodatabase keeps for polygons (Shape_Area); null elsewhere.</summary>
        public IField AreaField
        {
            get { return AreaIndex < 0 ? null : fields.get_Field(AreaIndex); }
        }

        public string OIDFieldName
        {
            get { return OidIndex < 0 ? "" : fields.get_Field(OidIndex).Name; }
        }

        public string ShapeFieldName
        {
            get { return ShapeIndex < 0 ? "" : fields.get_Field(ShapeIndex).Name; }
        }

        public esriGeometryType ShapeType { get; private set; }

        /// <summary>
        /// The flag is only stored and changes nothing in this stub, unlike ArcObjects, where
        /// load-only mode puts off index upkeep while rows are loaded.
        /// </summary>
        public bool LoadOnlyMode { get; set; }

        public ISpatialReference SpatialReference
        {
            get { return spatialReference; }
        }

        /// <summary>The envelope of all shapes (empty when there are none).</summary>
        public IEnvelope Extent
        {
            get
            {
                IEnvelope env = new EnvelopeClass();
                foreach (Feature f in rows.Where(r => r.Shape != null && !r.Shape.IsEmpty))
                {
                    env.Union(f.Shape.Envelope);
                }
                env.SpatialReference = spatialReference;
                return env;
            }
        }

        public IWorkspace Workspace
        {
            get { return new Workspace(CatalogPaths.WorkspaceOf(CatalogPath)); }
        }

        internal int ShapeIndex
        {
            get { return IndexOf(esriFieldType.esriFieldTypeGeometry); }
        }

        internal int OidIndex
        {
            get { return IndexOf(esriFieldType.esriFieldTypeOID); }
        }

        private int AreaIndex
        {
            get { return ShapeType == esriGeometryType.esriGeometryPolygon ? FindField(AreaFieldName) : -1; }
        }

        private int IndexOf(esriFieldType type)
        {
            for (int i = 0; i < fields.FieldCount; i++)
            {
                if (fields.get_Field(i).Type == type)
                {
                    return i;
                }
            }
            return -1;
        }

        public int FindField(string name)
        {
            return fields.FindField(name);
        }

        /// <summary>Adds a field (rows get null in it) and stores the class.</summary>
        public void AddField(IField field)
        {
            if (FindField(field.Name) >= 0)
            {
                throw new ArgumentException("A field of that name already exists: " + field.Name);
            }
            fields.AddField(Copy(field));
            Save();
        }

        public int FeatureCount(IQueryFilter filter)
        {
            return Matches(filter).Count();
        }

        public IFeatureCursor Search(IQueryFilter filter, bool recycling)
        {
            // The recycling argument is ignored: each NextFeature returns a fresh copy of the row,
            // unlike ArcObjects, where a recycling cursor reuses one feature object and overwrites
            // it on every call.
            return new FeatureCursor(this, Matches(filter).ToList(), filter);
        }

        public IFeatureCursor Update(IQueryFilter filter, bool recycling)
        {
            return new FeatureCursor(this, Matches(filter).ToList(), null);
        }

        public IFeatureCursor Insert(bool useBuffering)
        {
            // The useBuffering argument is ignored: each InsertFeature appends its row to the file
            // at once, unlike ArcObjects, where a buffered insert cursor holds rows until Flush or
            // until the cursor is released.
            return new FeatureCursor(this, new List<Feature>(), null);
        }

        public IFeatureBuffer CreateFeatureBuffer()
        {
            return new Feature(this);
        }

        /// <summary>Deletes the class's file.</summary>
        public void Delete()
        {
            lock (Opened)
            {
                File.Delete(CatalogPath);
                Opened.Remove(CatalogPath);
                rows.Clear();
            }
        }

        /// <summary>The stored rows that pass the filter's spatial relation.</summary>
        private IEnumerable<Feature> Matches(IQueryFilter filter)
        {
            // Only the spatial part of the filter is applied: the where clause of the query filter
            // is never read, so FeatureCount, Search and Update see every row when there is no
            // geometry, unlike ArcObjects, which also filters rows by the where clause.
            ISpatialFilter spatial = filter as ISpatialFilter;
            if (spatial == null || spatial.Geometry == null)
            {
                return rows;
            }
            IGeometry g = (IGeometry)((IClone)spatial.Geometry).Clone();
            g.Project(spatialReference);
            return rows.Where(r => r.Shape != null && Relates(g, r.Shape, spatial.SpatialRel));
        }

        /// <summary>Intersects: the query geometry and the shape share a point; Within: the query geometry lies within the shape.</summary>
        private static bool Relates(IGeometry query, IGeometry shape, esriSpatialRelEnum relation)
        {
            // Any relation other than Within is treated as Intersects (not disjoint), unlike
            // ArcObjects, which tests Contains, Touches, Crosses, Overlaps and the other relations
            // each by its own rule.
            if (relation == esriSpatialRelEnum.esriSpatialRelWithin)
            {
                return NtsBridge.ToNts(GeometryBase.From(query), true).Within(NtsBridge.ToNts(GeometryBase.From(shape), true));
            }
            return !((IRelationalOperator)query).Disjoint(shape);
        }

        /// <summary>A copy of the row, in the output spatial reference that the filter asks for.</summary>
        internal Feature CopyOut(Feature row, IQueryFilter filter)
        {
            Feature f = row.Copy();
            ISpatialReference output = (filter as QueryFilterClass)?.get_OutputSpatialReference(ShapeFieldName);
            if (output != null && f.Shape != null)
            {
                f.Shape.Project(output);
            }
            return f;
        }

        /// <summary>Stores a new row from the buffer's values and shape; returns its OID.</summary>
        internal int InsertRow(Feature buffer)
        {
            Feature row = Stored(buffer);
            row.OID = nextOid++;
            rows.Add(row);
            Append(row);
            return row.OID;
        }

        /// <summary>Replaces the stored row of the same OID by the feature's values and shape.</summary>
        internal void UpdateRow(Feature feature)
        {
            int k = rows.FindIndex(r => r.OID == feature.OID);
            if (k < 0)
            {
                throw new InvalidOperationException("The feature is not in the class: OID " + feature.OID);
            }
            Feature row = Stored(feature);
            row.OID = feature.OID;
            rows[k] = row;
            Save();
        }

        private Feature Stored(Feature source)
        {
            Feature row = source.Copy();
            row.Class = this;
            if (row.Shape != null)
            {
                row.Shape.Project(spatialReference);
                ((IZAware)row.Shape).ZAware = hasZ;
                if (!hasZ && !row.Shape.IsEmpty)
                {
                    // A class without Z stores no Z.
                    row.StoredShape = FeatureJson.FromDoc(FeatureJson.ToDoc(row.Shape), false, spatialReference);
                }
            }
            if (AreaIndex >= 0)
            {
                row.set_Value(AreaIndex, row.Shape is IArea a ? a.Area : 0.0);
            }
            return row;
        }

        private void Load()
        {
            FeatureClassDoc doc = JsonSerializer.Deserialize<FeatureClassDoc>(File.ReadAllText(CatalogPath), FeatureJson.Options);
            ShapeType = doc.GeometryType == null ? 0 : FeatureJson.ParseType(doc.GeometryType);
            hasZ = doc.HasZ;
            hasM = doc.HasM;
            spatialReference = WktSpatialReference.FromWkt(doc.SpatialReference);
            fields.Clear();
            foreach (FieldDoc d in doc.Fields)
            {
                esriFieldType type = (esriFieldType)Enum.Parse(typeof(esriFieldType), "esriFieldType" + d.Type);
                GeometryDefClass def = null;
                if (type == esriFieldType.esriFieldTypeGeometry)
                {
                    def = new GeometryDefClass { GeometryType_2 = ShapeType, HasZ_2 = hasZ, HasM_2 = hasM, SpatialReference_2 = spatialReference };
                }
                Field f = NewField(d.Name, type, def);
                f.IsNullable_2 = d.IsNullable;
                fields.AddField(f);
            }
            rows.Clear();
            foreach (RowDoc r in doc.Rows)
            {
                var row = new Feature(this) { OID = r.OID, StoredShape = FeatureJson.FromDoc(r.Shape, hasZ, spatialReference) };
                foreach (KeyValuePair<string, object> kv in r.Values ?? new Dictionary<string, object>())
                {
                    int i = FindField(kv.Key);
                    if (i >= 0 && kv.Value is JsonElement e)
                    {
                        row.Set(i, FeatureJson.ReadValue(e, fields.get_Field(i).Type));
                    }
                }
                rows.Add(row);
            }
            nextOid = rows.Count == 0 ? 1 : rows.Max(r => r.OID) + 1;
            Stamp();
        }

        private string RowJson(Feature row)
        {
            var values = new Dictionary<string, object>();
            for (int i = 0; i < fields.FieldCount; i++)
            {
                IField f = fields.get_Field(i);
                if (f.Type != esriFieldType.esriFieldTypeOID && f.Type != esriFieldType.esriFieldTypeGeometry)
                {
                    values[f.Name] = row.Get(i);
                }
            }
            var doc = new RowDoc { OID = row.OID, Shape = FeatureJson.ToDoc(row.Shape), Values = values };
            return JsonSerializer.Serialize(doc, FeatureJson.Options);
        }

        /// <summary>Writes the whole class: the header, then one row a line, then the tail.</summary>
        private void Save()
        {
            var doc = new FeatureClassDoc
            {
                GeometryType = ShapeIndex < 0 ? null : FeatureJson.TypeName(ShapeType),
                HasZ = hasZ,
                HasM = hasM,
                SpatialReference = WktSpatialReference.ToWkt(spatialReference)
            };
            for (int i = 0; i < fields.FieldCount; i++)
            {
                IField f = fields.get_Field(i);
                doc.Fields.Add(new FieldDoc { Name = f.Name, Type = f.Type.ToString().Substring("esriFieldType".Length), IsNullable = f.IsNullable });
            }
            string head = JsonSerializer.Serialize(doc, FeatureJson.Options);
            var sb = new StringBuilder(head, 0, head.Length - 2, head.Length + 64 * rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                sb.Append(i > 0 ? ",\n" : "\n").Append(RowJson(rows[i]));
            }
            sb.Append(Tail);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CatalogPath));
            File.WriteAllText(CatalogPath, sb.ToString());
            Stamp();
        }

        /// <summary>Adds one row at the end of the file, before the tail.</summary>
        private void Append(Feature row)
        {
            if (!File.Exists(CatalogPath))
            {
                Save();
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes((rows.Count > 1 ? ",\n" : "\n") + RowJson(row) + Tail);
            using (var stream = new FileStream(CatalogPath, FileMode.Open, FileAccess.Write))
            {
                stream.Seek(-Tail.Length, SeekOrigin.End);
                stream.Write(bytes, 0, bytes.Length);
            }
            Stamp();
        }

        private void Stamp()
        {
            var info = new FileInfo(CatalogPath);
            stamp = info.LastWriteTimeUtc;
            length = info.Length;
        }
    }

    /// <summary>A row of a feature class, also used as feature buffer.</summary>
    public class Feature : IFeature, IFeatureBuffer
    {
        private object[] values = new object[0];
        private IGeometry shape;

        internal Feature(FeatureClass featureClass)
        {
            Class = featureClass;
        }

        internal FeatureClass Class { get; set; }

        public int OID { get; internal set; }

        /// <summary>The shape; a geometry set here is copied, so the caller may go on changing its own.</summary>
        public IGeometry Shape
        {
            get { return shape; }
            set { shape = value == null ? null : (IGeometry)((IClone)value).Clone(); }
        }

        /// <summary>The value of the field at the index (the OID and the shape for their fields; DBNull when unset).</summary>
        public object get_Value(int index)
        {
            if (index == Class.OidIndex)
            {
                return OID;
            }
            if (index == Class.ShapeIndex)
            {
                return shape;
            }
            if (index < 0 || index >= Class.Fields.FieldCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "No field at index " + index);
            }
            return Get(index) ?? DBNull.Value;
        }

        public void set_Value(int index, object value)
        {
            if (index == Class.ShapeIndex)
            {
                Shape = value as IGeometry;
            }
            else if (index != Class.OidIndex)
            {
                if (index < 0 || index >= Class.Fields.FieldCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), "No field at index " + index);
                }
                Set(index, FeatureJson.Convert(Class.Fields.get_Field(index).Type, value));
            }
        }

        internal IGeometry StoredShape
        {
            set { shape = value; }
        }

        internal object Get(int index)
        {
            return index < values.Length ? values[index] : null;
        }

        internal void Set(int index, object value)
        {
            if (index >= values.Length)
            {
                Array.Resize(ref values, Class.Fields.FieldCount);
            }
            values[index] = value;
        }

        internal Feature Copy()
        {
            return new Feature(Class) { OID = OID, Shape = shape, values = (object[])values.Clone() };
        }
    }

    /// <summary>Search, update and insert cursors: search and update ones go over the rows that passed the filter.</summary>
    internal sealed class FeatureCursor : IFeatureCursor
    {
        private readonly FeatureClass featureClass;
        private readonly IEnumerator<Feature> rows;
        private readonly IQueryFilter filter;

        public FeatureCursor(FeatureClass featureClass, List<Feature> rows, IQueryFilter filter)
        {
            this.featureClass = featureClass;
            this.rows = rows.GetEnumerator();
            this.filter = filter;
        }

        public IFeature NextFeature()
        {
            return rows.MoveNext() ? featureClass.CopyOut(rows.Current, filter) : null;
        }

        public object InsertFeature(IFeatureBuffer buffer)
        {
            return featureClass.InsertRow((Feature)buffer);
        }

        public void UpdateFeature(IFeature feature)
        {
            featureClass.UpdateRow((Feature)feature);
        }
    }
}
