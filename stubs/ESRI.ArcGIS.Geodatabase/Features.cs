// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, features area.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    public interface IFeatureClass
    {
        IFields Fields { get; }
        IField AreaField { get; }
        string OIDFieldName { get; }
        string ShapeFieldName { get; }
        esriGeometryType ShapeType { get; }
        int FindField(string name);
        void AddField(IField field);
        int FeatureCount(IQueryFilter filter);
        IFeatureCursor Search(IQueryFilter filter, bool recycling);
        IFeatureCursor Update(IQueryFilter filter, bool recycling);
        IFeatureCursor Insert(bool useBuffering);
        IFeatureBuffer CreateFeatureBuffer();
    }

    public interface IFeature
    {
        int OID { get; }
        IGeometry Shape { get; set; }
        object get_Value(int index);
        void set_Value(int index, object value);
    }

    public interface IFeatureBuffer
    {
        IGeometry Shape { get; set; }
        object get_Value(int index);
        void set_Value(int index, object value);
    }

    public interface IFeatureCursor
    {
        IFeature NextFeature();
        object InsertFeature(IFeatureBuffer buffer);
        void UpdateFeature(IFeature feature);
    }

    public interface IFeatureClassLoad
    {
        bool LoadOnlyMode { get; set; }
    }

    public interface IFeatureClassName
    {
        IDatasetName FeatureDatasetName { get; set; }
    }

    public interface IFeatureDataset
    {
        IFeatureClass CreateFeatureClass(string name, IFields fields, UID clsid, UID extclsid, esriFeatureType featureType, string shapeFieldName, string configKeyword);
    }

    public interface IFeatureWorkspace
    {
        IFeatureClass OpenFeatureClass(string name);
        IFeatureClass CreateFeatureClass(string name, IFields fields, UID clsid, UID extclsid, esriFeatureType featureType, string shapeFieldName, string configKeyword);
    }

    public interface IField
    {
        string Name { get; }
        esriFieldType Type { get; }
        bool IsNullable { get; }
        IGeometryDef GeometryDef { get; }
    }

    public interface IFieldEdit : IField
    {
        new string Name { get; set; }
        new esriFieldType Type { get; set; }
        string Name_2 { set; }
        string AliasName_2 { set; }
        esriFieldType Type_2 { set; }
        bool IsNullable_2 { set; }
        bool Required_2 { set; }
        int Length_2 { set; }
        int Precision_2 { set; }
        int Scale_2 { set; }
        IGeometryDef GeometryDef_2 { set; }
    }

    public interface IFields
    {
        int FieldCount { get; }
        IField get_Field(int index);
        int FindField(string name);
    }

    public interface IFieldsEdit : IFields
    {
        void AddField(IField field);
    }

    public class Field : GPValueBase, IFieldEdit
    {
        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public esriFieldType Type { get; set; }
        public bool IsNullable { get; private set; } = true;
        public IGeometryDef GeometryDef { get; private set; }

        public string Name_2 { set { name = value; } }
        public esriFieldType Type_2 { set { Type = value; } }
        public bool IsNullable_2 { set { IsNullable = value; } }
        public IGeometryDef GeometryDef_2 { set { GeometryDef = value; } }

        // Nothing reads a field's alias, length, precision, scale or required flag back: not kept.
        public string AliasName_2 { set { } }
        public bool Required_2 { set { } }
        public int Length_2 { set { } }
        public int Precision_2 { set { } }
        public int Scale_2 { set { } }

        // As a tool parameter's value a field is its name.
        public override IGPDataType DataType
        {
            get { return new FieldTypeClass(); }
        }

        public override string GetAsText()
        {
            return name ?? "";
        }

        public override void SetAsText(string text)
        {
            name = text;
        }
    }

    public class FieldClass : Field { }

    public class FieldsClass : IFieldsEdit
    {
        private readonly List<IField> fields = new List<IField>();

        public int FieldCount
        {
            get { return fields.Count; }
        }

        public IField get_Field(int index)
        {
            return fields[index];
        }

        // Field names match case-insensitively; -1 when no field has the name.
        public int FindField(string name)
        {
            return fields.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void AddField(IField field)
        {
            fields.Add(field);
        }

        internal void Clear()
        {
            fields.Clear();
        }
    }

    public class FieldType : GPDataTypeBase
    {
        public override IGPValue CreateValue(string text)
        {
            FieldClass field = new FieldClass();
            field.SetAsText(text);
            return field;
        }
    }

    public class FieldTypeClass : FieldType { }

    /// <summary>
    /// The host's esriFieldType also has Date (5), Blob, Raster, GUID, GlobalID and XML. This stub
    /// defines none of them, so the value 5 has no name here.
    /// </summary>
    public enum esriFieldType
    {
        esriFieldTypeSmallInteger = 0,
        esriFieldTypeInteger = 1,
        esriFieldTypeSingle = 2,
        esriFieldTypeDouble = 3,
        esriFieldTypeString = 4,
        esriFieldTypeOID = 6,
        esriFieldTypeGeometry = 7
    }

    /// <summary>
    /// The host's esriFeatureType has further kinds, such as annotation, dimension and network
    /// features. This stub defines only simple features.
    /// </summary>
    public enum esriFeatureType
    {
        esriFTSimple = 1
    }

    /// <summary>
    /// The host's IQueryFilter also carries a where clause and a list of subfields. This stub's
    /// filter holds only an output spatial reference for each field.
    /// </summary>
    public interface IQueryFilter
    {
        void set_OutputSpatialReference(string fieldName, ISpatialReference spatialReference);
    }

    public class QueryFilterClass : IQueryFilter
    {
        private readonly Dictionary<string, ISpatialReference> outputSpatialReferences =
            new Dictionary<string, ISpatialReference>(StringComparer.OrdinalIgnoreCase);

        public void set_OutputSpatialReference(string fieldName, ISpatialReference spatialReference)
        {
            outputSpatialReferences[fieldName] = spatialReference;
        }

        public ISpatialReference get_OutputSpatialReference(string fieldName)
        {
            ISpatialReference spatialReference;
            return outputSpatialReferences.TryGetValue(fieldName, out spatialReference) ? spatialReference : null;
        }
    }

    public interface ISpatialFilter : IQueryFilter
    {
        IGeometry Geometry { get; set; }
        esriSpatialRelEnum SpatialRel { get; set; }
    }

    public class SpatialFilterClass : QueryFilterClass, ISpatialFilter
    {
        public IGeometry Geometry { get; set; }
        public esriSpatialRelEnum SpatialRel { get; set; } = esriSpatialRelEnum.esriSpatialRelIntersects;
    }

    /// <summary>
    /// The host's esriSpatialRelEnum has further relations, such as touches, overlaps, crosses and
    /// contains. This stub defines only intersects and within, with the host's values.
    /// </summary>
    public enum esriSpatialRelEnum
    {
        esriSpatialRelIntersects = 1,
        esriSpatialRelWithin = 7
    }

    public interface IDataset
    {
        IWorkspace Workspace { get; }
        void Delete();
    }

    public interface IDatasetName
    {
        IName WorkspaceName { get; set; }
    }

    public interface IWorkspace
    {
        esriWorkspaceType Type { get; }
    }

    public interface IGeoDataset
    {
        IEnvelope Extent { get; }
        ISpatialReference SpatialReference { get; }
    }

    /// <summary>
    /// The host also has esriRemoteDatabaseWorkspace (2), which this stub leaves out.
    /// </summary>
    public enum esriWorkspaceType
    {
        esriFileSystemWorkspace = 0,
        esriLocalDatabaseWorkspace = 1
    }

    public interface IGeometryDef
    {
        esriGeometryType GeometryType { get; }
        bool HasM { get; }
        bool HasZ { get; }
        ISpatialReference SpatialReference { get; }
    }

    public interface IGeometryDefEdit : IGeometryDef
    {
        esriGeometryType GeometryType_2 { set; }
        bool HasM_2 { set; }
        bool HasZ_2 { set; }
        ISpatialReference SpatialReference_2 { set; }
        int GridCount_2 { set; }
        void set_GridSize(int index, double size);
    }

    public class GeometryDefClass : IGeometryDefEdit
    {
        public esriGeometryType GeometryType { get; private set; }
        public bool HasM { get; private set; }
        public bool HasZ { get; private set; }
        public ISpatialReference SpatialReference { get; private set; }

        public esriGeometryType GeometryType_2 { set { GeometryType = value; } }
        public bool HasM_2 { set { HasM = value; } }
        public bool HasZ_2 { set { HasZ = value; } }
        public ISpatialReference SpatialReference_2 { set { SpatialReference = value; } }

        private int gridCount;

        public int GridCount_2 { set { gridCount = value; } }

        // The stand-in has no spatial index: nothing reads a grid size back. As the host's, a
        // grid level must be counted in GridCount before its size is set.
        public void set_GridSize(int index, double size)
        {
            if (index < 0 || index >= gridCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Grid level " + index + " is not within GridCount " + gridCount + ".");
            }
        }
    }

    public interface ISpatialIndex
    {
        bool AllowIndexing { get; set; }
    }
}
