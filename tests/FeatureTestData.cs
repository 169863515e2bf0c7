using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// Writes and reads feature classes through the stand-in's own API: a path in a folder
    /// ("dir/x.shp"), in a file geodatabase ("dir/g.gdb/x") or in its feature dataset
    /// ("dir/g.gdb/fds/x"; make the dataset first with Dataset).
    /// </summary>
    internal static class FeatureTestData
    {
        /// <summary>Creates a class with OBJECTID, SHAPE and the named fields (the gdb folder is made if missing).</summary>
        public static IFeatureClass Create(string path, esriGeometryType type, bool hasZ, ISpatialReference sr, params (string Name, esriFieldType Type)[] fields)
        {
            var name = new FeatureClassName(path);
            System.IO.Directory.CreateDirectory(((WorkspaceName)name.WorkspaceName).PathName);
            IGeometryDefEdit def = new GeometryDefClass();
            def.GeometryType_2 = type;
            def.HasZ_2 = hasZ;
            def.SpatialReference_2 = sr;
            IFieldsEdit all = new FieldsClass();
            var defined = new[] { ("OBJECTID", esriFieldType.esriFieldTypeOID), ("SHAPE", esriFieldType.esriFieldTypeGeometry) }.Concat(fields);
            foreach (var (fieldName, fieldType) in defined)
            {
                IFieldEdit f = new FieldClass();
                f.Name_2 = fieldName;
                f.Type_2 = fieldType;
                f.GeometryDef_2 = fieldType == esriFieldType.esriFieldTypeGeometry ? def : null;
                all.AddField(f);
            }
            string className = System.IO.Path.GetFileName(path);
            if (name.FeatureDatasetName != null)
            {
                return ((IFeatureDataset)((IName)name.FeatureDatasetName).Open()).CreateFeatureClass(className, all, null, null, esriFeatureType.esriFTSimple, "SHAPE", "");
            }
            return ((IFeatureWorkspace)((IName)name.WorkspaceName).Open()).CreateFeatureClass(className, all, null, null, esriFeatureType.esriFTSimple, "SHAPE", "");
        }

        /// <summary>Makes a feature dataset "gdb/name" (and the gdb folder) with the spatial reference.</summary>
        public static void Dataset(string gdb, string name, ISpatialReference sr)
        {
            System.IO.Directory.CreateDirectory(gdb);
            new Workspace(gdb).CreateFeatureDataset(name, sr);
        }

        /// <summary>Inserts one feature: its shape and values given as (field name, value).</summary>
        public static void Add(IFeatureClass fc, IGeometry shape, params (string Field, object Value)[] values)
        {
            IFeatureBuffer buffer = fc.CreateFeatureBuffer();
            buffer.Shape = shape;
            foreach (var (field, value) in values)
            {
                buffer.set_Value(fc.FindField(field), value);
            }
            fc.Insert(true).InsertFeature(buffer);
        }

        /// <summary>All features of the class stored at the path, in OID order.</summary>
        public static List<IFeature> Read(string path)
        {
            IFeatureCursor cursor = FeatureClass.Open(path).Search(null, false);
            var list = new List<IFeature>();
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                list.Add(f);
            }
            return list;
        }

        /// <summary>The named field's value in each feature of the class at the path (null where unset).</summary>
        public static object[] Column(string path, string field)
        {
            int index = FeatureClass.Open(path).FindField(field);
            return Read(path).Select(f => f.get_Value(index)).Select(v => v is DBNull ? null : v).ToArray();
        }

        public static IPoint Point(double x, double y, double z = double.NaN)
        {
            return new PointClass { X = x, Y = y, Z = z, ZAware = !double.IsNaN(z) };
        }

        /// <summary>A single-part polyline through the points.</summary>
        public static IPolyline Line(params IPoint[] points)
        {
            return (IPolyline)Parts(new PolylineClass(), new PathClass(), points);
        }

        /// <summary>A polygon of one ring through the points (closed here).</summary>
        public static IPolygon Polygon(params IPoint[] points)
        {
            return (IPolygon)Parts(new PolygonClass(), new RingClass(), points.Concat(new[] { points[0] }).ToArray());
        }

        /// <summary>A rectangle polygon (clockwise ring).</summary>
        public static IPolygon Box(double xMin, double yMin, double xMax, double yMax)
        {
            return Polygon(Point(xMin, yMin), Point(xMin, yMax), Point(xMax, yMax), Point(xMax, yMin));
        }

        /// <summary>A multipatch of one triangles part (three points a triangle).</summary>
        public static IMultiPatch Triangles(params IPoint[] points)
        {
            return (IMultiPatch)Parts(new MultiPatchClass(), new TrianglesClass(), points);
        }

        private static IGeometry Parts(IGeometry whole, IGeometry part, IPoint[] points)
        {
            foreach (IPoint p in points)
            {
                ((IPointCollection)part).AddPoint(p);
            }
            bool z = points.Any(p => !double.IsNaN(p.Z));
            ((IZAware)part).ZAware = z;
            ((IZAware)whole).ZAware = z;
            ((IGeometryCollection)whole).AddGeometry(part);
            return whole;
        }
    }
}
