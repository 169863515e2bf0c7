// Stand-in for the host's object library: the host's raster geoprocessing tools that the code runs
// through IGeoProcessor2.Execute, each in its plainest working form on the stand-in's rasters and
// feature classes. Arguments come as paths (text), GP values (their text is the path), numbers or
// null. Choices the stand-in makes:
// - A raster made from points covers the points' extent on a grid whose lines lie on multiples of
//   the cell size; the first point in a cell gives its value. As in every step, a point on a cell's
//   edge lies in the cell right of or below that edge, so the grid's bottom line lies below the
//   lowest point.
// - Map algebra (RasterCalculator_sa, SetNull_sa) works on the union of its inputs' extents, on the
//   first input's cells; a cell outside an input is NoData there. SetNull makes a cell NoData where
//   its condition is true; where the condition is NoData it is not true.
// - FlowDirection_sa gives D8 codes (1 east, 2 south-east, 4 south, 8 south-west, 16 west,
//   32 north-west, 64 north, 128 north-east) toward the steepest drop; a cell with no lower
//   neighbour drains into a NoData (or off-raster) neighbour, else it gets 0.
// - Watershed_sa gives each cell the value of the pour point whose cell its flow path reaches
//   (pour-point cells keep their own value); other cells are NoData.
// - RasterToPolygon_conversion writes one polygon for each 4-connected region of equal value, cell
//   edges unsimplified, with the value in the field "gridcode".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using NetTopologySuite.Operation.Union;
using NG = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.DataSourcesRaster
{
    public static class RasterHostTools
    {
        private const string Number = @"(-?[0-9]+(?:\.[0-9]*)?(?:[eE][-+]?[0-9]+)?)";
        private const string Op = @"(==|!=|<=|>=|<|>|=)";

        // Runs the named host tool with its arguments; returns the output's path. Throws when the
        // tool fails or is not one of these.
        public static object Execute(string toolName, IVariantArray args)
        {
            var a = new object[args.Count];
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = args.get_Element(i);
            }
            switch (toolName.ToLowerInvariant())
            {
                case "pointtoraster_conversion":
                    return PointToRaster(a);
                case "rastercalculator_sa":
                    return RasterCalculator(a);
                case "setnull_sa":
                    return SetNull(a);
                case "times_3d":
                    return Times(a);
                case "flowdirection_sa":
                    return FlowDirection(a);
                case "watershed_sa":
                    return Watershed(a);
                case "rastertopolygon_conversion":
                    return RasterToPolygon(a);
                case "delete_management":
                    return Delete(a);
                default:
                    throw new NotSupportedException("The host tool " + toolName + " is not in the stand-in.");
            }
        }

        private static object Arg(object[] a, int i)
        {
            return i < a.Length ? a[i] : null;
        }

        private static string Text(object v)
        {
            return v == null ? "" : v is IGPValue g ? g.GetAsText() : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static double Num(object v)
        {
            return v is IGPValue g ? double.Parse(g.GetAsText(), CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        private static RasterDataset OpenRaster(object v)
        {
            return v as RasterDataset ?? RasterDataset.Open(Text(v));
        }

        private static IFeatureClass OpenFeatures(object v, out IQueryFilter filter)
        {
            IGPValue value = v as IGPValue ?? new DEFeatureClass { CatalogPath = Text(v) };
            var utilities = new GPUtilitiesClass();
            filter = null;
            if (value is DEFeatureClass)
            {
                return (IFeatureClass)utilities.OpenDataset(value);
            }
            utilities.DecodeFeatureLayer(value, out IFeatureClass fc, out filter);
            return fc;
        }

        private static double DefaultNoData(rstPixelType type)
        {
            return type == rstPixelType.PT_UCHAR ? 255 : type == rstPixelType.PT_LONG ? int.MinValue : float.MinValue;
        }

        // A new raster of NoData cells (not yet saved); fails when the output exists.
        private static RasterDataset NewRaster(string path, double xMin, double yMin, double cx, double cy, int width, int height, rstPixelType type, ISpatialReference sr)
        {
            if (File.Exists(path))
            {
                throw new IOException("Output raster already exists: " + path);
            }
            var ds = new RasterDataset(path, width, height, xMin, yMin, cx, cy, 1, type, sr);
            ds.NoData = DefaultNoData(type);
            Array.Fill(ds.Values[0], ds.NoData.Value);
            return ds;
        }

        private static RasterDataset SameGrid(string path, RasterDataset like, rstPixelType type)
        {
            return NewRaster(path, like.XMin, like.YMin, like.CellSizeX, like.CellSizeY, like.Width, like.Height, type, like.SpatialReference);
        }

        /// <summary>
        /// The stub reads only arguments 0, 1, 2 and 5. The cell assignment and priority field at
        /// indices 3 and 4 are ignored. The public PointToRaster tool applies them, and uses the
        /// most frequent value in a cell when no assignment is given.
        /// </summary>
        private static object PointToRaster(object[] a)
        {
            IFeatureClass fc = OpenFeatures(Arg(a, 0), out IQueryFilter filter);
            string field = Text(Arg(a, 1));
            string output = Text(Arg(a, 2));
            double cs = Num(Arg(a, 5));
            int index = fc.FindField(field);
            if (index < 0)
            {
                throw new ArgumentException("Field " + field + " does not exist.");
            }
            esriFieldType ft = fc.Fields.get_Field(index).Type;
            bool whole = ft == esriFieldType.esriFieldTypeOID || ft == esriFieldType.esriFieldTypeInteger || ft == esriFieldType.esriFieldTypeSmallInteger;
            var points = new List<(double X, double Y, double V)>();
            IFeatureCursor cursor = fc.Search(filter, false);
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (f.Shape is IPoint p && !p.IsEmpty && f.get_Value(index) != null && !(f.get_Value(index) is DBNull))
                {
                    points.Add((p.X, p.Y, Convert.ToDouble(f.get_Value(index))));
                }
            }
            if (points.Count == 0)
            {
                throw new InvalidOperationException("No points to convert.");
            }
            double xMin = double.MaxValue, yMin = double.MaxValue, xMax = double.MinValue, yMax = double.MinValue;
            foreach (var p in points)
            {
                xMin = Math.Min(xMin, p.X);
                yMin = Math.Min(yMin, p.Y);
                xMax = Math.Max(xMax, p.X);
                yMax = Math.Max(yMax, p.Y);
            }
            xMin = Math.Floor(xMin / cs) * cs;
            yMin = (Math.Ceiling(yMin / cs) - 1) * cs;
            int width = (int)Math.Floor((xMax - xMin) / cs) + 1, height = (int)Math.Ceiling((yMax - yMin) / cs);
            RasterDataset ds = NewRaster(output, xMin, yMin, cs, cs, width, height, whole ? rstPixelType.PT_LONG : rstPixelType.PT_FLOAT, ((IGeoDataset)fc).SpatialReference);
            foreach (var p in points)
            {
                ds.MapToPixel(p.X, p.Y, out int col, out int row);
                if (ds.Cell(0, col, row) == null)
                {
                    ds.SetCell(0, col, row, p.V);
                }
            }
            ds.Save();
            return output;
        }

        // Evaluates f on the cells of the union of the inputs' extents, on the first input's grid.
        private static object Combine(string output, rstPixelType type, RasterDataset[] inputs, Func<double?[], double?> f)
        {
            RasterDataset first = inputs[0];
            double cx = first.CellSizeX, cy = first.CellSizeY;
            double xMin = first.XMin, yMin = first.YMin, xMax = first.XMax, yMax = first.YMax;
            foreach (RasterDataset r in inputs)
            {
                xMin = Math.Min(xMin, first.XMin + Math.Floor((r.XMin - first.XMin) / cx + 1e-9) * cx);
                yMin = Math.Min(yMin, first.YMin + Math.Floor((r.YMin - first.YMin) / cy + 1e-9) * cy);
                xMax = Math.Max(xMax, first.XMin + Math.Ceiling((r.XMax - first.XMin) / cx - 1e-9) * cx);
                yMax = Math.Max(yMax, first.YMin + Math.Ceiling((r.YMax - first.YMin) / cy - 1e-9) * cy);
            }
            int width = (int)Math.Round((xMax - xMin) / cx), height = (int)Math.Round((yMax - yMin) / cy);
            RasterDataset ds = NewRaster(output, xMin, yMin, cx, cy, width, height, type, first.SpatialReference);
            var values = new double?[inputs.Length];
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    ds.PixelToMap(col, row, out double x, out double y);
                    for (int i = 0; i < inputs.Length; i++)
                    {
                        inputs[i].MapToPixel(x, y, out int c, out int r);
                        values[i] = inputs[i].Cell(0, c, r);
                    }
                    double? v = f(values);
                    if (v.HasValue)
                    {
                        ds.SetCell(0, col, row, v.Value);
                    }
                }
            }
            ds.Save();
            return output;
        }

        private static bool Compare(double v, string op, double x)
        {
            switch (op)
            {
                case "<":
                    return v < x;
                case "<=":
                    return v <= x;
                case ">":
                    return v > x;
                case ">=":
                    return v >= x;
                case "!=":
                    return v != x;
                default:
                    return v == x;
            }
        }

        // The other raster's cells, NoData where the condition raster's cell compares true with x.
        private static object SetNullWhere(string output, RasterDataset cond, string op, double x, RasterDataset other)
        {
            return Combine(output, other.PixelType, new[] { cond, other }, v => v[0].HasValue && Compare(v[0].Value, op, x) ? null : v[1]);
        }

        // The two expressions: IsNull("r") and SetNull("a" <op> number, "b").
        private static object RasterCalculator(object[] a)
        {
            string expression = Text(Arg(a, 0)), output = Text(Arg(a, 1));
            Match m = Regex.Match(expression, @"^\s*IsNull\(\s*""([^""]+)""\s*\)\s*$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                RasterDataset r = RasterDataset.Open(m.Groups[1].Value);
                return Combine(output, rstPixelType.PT_UCHAR, new[] { r }, v => v[0].HasValue ? 0 : 1);
            }
            m = Regex.Match(expression, @"^\s*SetNull\(\s*""([^""]+)""\s*" + Op + @"\s*" + Number + @"\s*,\s*""([^""]+)""\s*\)\s*$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                return SetNullWhere(output, RasterDataset.Open(m.Groups[1].Value), m.Groups[2].Value, Num(m.Groups[3].Value), RasterDataset.Open(m.Groups[4].Value));
            }
            throw new NotSupportedException("Map algebra expression not supported by the stand-in: " + expression);
        }

        // SetNull_sa(conditional raster, false raster, output, "Value" <op> number).
        private static object SetNull(object[] a)
        {
            string where = Text(Arg(a, 3));
            Match m = Regex.Match(where, @"^\s*""?Value""?\s*" + Op + @"\s*" + Number + @"\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new NotSupportedException("Where clause not supported by the stand-in: " + where);
            }
            return SetNullWhere(Text(Arg(a, 2)), OpenRaster(Arg(a, 0)), m.Groups[1].Value, Num(m.Groups[2].Value), OpenRaster(Arg(a, 1)));
        }

        // Times_3d(raster, constant, output): each cell times the constant, NoData kept.
        private static object Times(object[] a)
        {
            // The stub takes only a raster first and a number second. The public Times tool
            // accepts a raster or a constant in either place.
            RasterDataset r = OpenRaster(Arg(a, 0));
            double k = Num(Arg(a, 1));
            bool whole = r.PixelType != rstPixelType.PT_FLOAT && k == Math.Floor(k);
            return Combine(Text(Arg(a, 2)), whole ? rstPixelType.PT_LONG : rstPixelType.PT_FLOAT, new[] { r }, v => v[0] * k);
        }

        private static readonly int[] DCol = { 1, 1, 0, -1, -1, -1, 0, 1 };
        private static readonly int[] DRow = { 0, 1, 1, 1, 0, -1, -1, -1 };

        private static object FlowDirection(object[] a)
        {
            RasterDataset r = OpenRaster(Arg(a, 0));
            string output = Text(Arg(a, 1));
            RasterDataset ds = SameGrid(output, r, rstPixelType.PT_LONG);
            for (int row = 0; row < r.Height; row++)
            {
                for (int col = 0; col < r.Width; col++)
                {
                    double? z = r.Cell(0, col, row);
                    if (!z.HasValue)
                    {
                        continue;
                    }
                    int best = -1, outlet = -1;
                    double bestDrop = 0;
                    for (int d = 0; d < 8; d++)
                    {
                        double? zn = r.Cell(0, col + DCol[d], row + DRow[d]);
                        if (!zn.HasValue)
                        {
                            outlet = outlet < 0 ? d : outlet;
                            continue;
                        }
                        double dx = DCol[d] * r.CellSizeX, dy = DRow[d] * r.CellSizeY;
                        double drop = (z.Value - zn.Value) / Math.Sqrt(dx * dx + dy * dy);
                        if (drop > bestDrop)
                        {
                            bestDrop = drop;
                            best = d;
                        }
                    }
                    int dir = best >= 0 ? best : outlet;
                    ds.SetCell(0, col, row, dir >= 0 ? 1 << dir : 0);
                }
            }
            ds.Save();
            return output;
        }

        private static object Watershed(object[] a)
        {
            RasterDataset flow = OpenRaster(Arg(a, 0));
            IFeatureClass fc = OpenFeatures(Arg(a, 1), out IQueryFilter filter);
            string output = Text(Arg(a, 2)), field = Text(Arg(a, 3));
            int index = field.Length == 0 ? fc.FindField(fc.OIDFieldName) : fc.FindField(field);
            if (index < 0)
            {
                throw new ArgumentException("Field " + field + " does not exist.");
            }
            RasterDataset ds = SameGrid(output, flow, rstPixelType.PT_LONG);
            int w = flow.Width, h = flow.Height;
            var label = new double?[w * h];
            var done = new bool[w * h];
            IFeatureCursor cursor = fc.Search(filter, false);
            for (IFeature f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (f.Shape is IPoint p && !p.IsEmpty)
                {
                    flow.MapToPixel(p.X, p.Y, out int col, out int row);
                    if (col >= 0 && row >= 0 && col < w && row < h && !done[row * w + col])
                    {
                        label[row * w + col] = Convert.ToDouble(f.get_Value(index));
                        done[row * w + col] = true;
                    }
                }
            }
            var path = new List<int>();
            var onPath = new bool[w * h];
            for (int start = 0; start < w * h; start++)
            {
                int cell = start;
                double? value = null;
                while (true)
                {
                    if (done[cell])
                    {
                        value = label[cell];
                        break;
                    }
                    if (onPath[cell])
                    {
                        break;
                    }
                    double? code = flow.Cell(0, cell % w, cell / w);
                    int d = code.HasValue && code.Value > 0 ? (int)Math.Round(Math.Log2(code.Value)) : -1;
                    if (d < 0 || d > 7)
                    {
                        break;
                    }
                    int c = cell % w + DCol[d], r = cell / w + DRow[d];
                    if (c < 0 || r < 0 || c >= w || r >= h)
                    {
                        break;
                    }
                    path.Add(cell);
                    onPath[cell] = true;
                    cell = r * w + c;
                }
                foreach (int k in path)
                {
                    label[k] = value;
                    done[k] = true;
                    onPath[k] = false;
                }
                path.Clear();
            }
            for (int k = 0; k < w * h; k++)
            {
                if (label[k].HasValue)
                {
                    ds.SetCell(0, k % w, k / w, label[k].Value);
                }
            }
            ds.Save();
            return output;
        }

        /// <summary>
        /// The simplify argument at index 2 is never read, so polygons always follow cell edges.
        /// The public RasterToPolygon tool simplifies by default.
        /// </summary>
        private static object RasterToPolygon(object[] a)
        {
            RasterDataset r = OpenRaster(Arg(a, 0));
            string output = Text(Arg(a, 1));
            var name = new GPUtilitiesClass().CreateFeatureClassName(output);
            IFeatureWorkspace ws = (IFeatureWorkspace)((IName)((IDatasetName)name).WorkspaceName).Open();
            IFieldsEdit fields = new FieldsClass();
            IFieldEdit oid = new FieldClass();
            oid.Name_2 = "OBJECTID";
            oid.Type_2 = esriFieldType.esriFieldTypeOID;
            fields.AddField(oid);
            IGeometryDefEdit def = new GeometryDefClass();
            def.GeometryType_2 = esriGeometryType.esriGeometryPolygon;
            def.SpatialReference_2 = r.SpatialReference;
            IFieldEdit shape = new FieldClass();
            shape.Name_2 = "SHAPE";
            shape.Type_2 = esriFieldType.esriFieldTypeGeometry;
            shape.GeometryDef_2 = (IGeometryDef)def;
            fields.AddField(shape);
            IFieldEdit gridcode = new FieldClass();
            gridcode.Name_2 = "gridcode";
            gridcode.Type_2 = esriFieldType.esriFieldTypeInteger;
            fields.AddField(gridcode);
            string fcName = Path.GetFileName(output.TrimEnd('/', '\\'));
            IFeatureClass fc = name.FeatureDatasetName == null
                ? ws.CreateFeatureClass(fcName, fields, null, null, esriFeatureType.esriFTSimple, "SHAPE", "")
                : ((IFeatureDataset)((IName)name.FeatureDatasetName).Open()).CreateFeatureClass(fcName, fields, null, null, esriFeatureType.esriFTSimple, "SHAPE", "");
            int codeIndex = fc.FindField("gridcode");
            IFeatureCursor cursor = fc.Insert(true);
            IFeatureBuffer buffer = fc.CreateFeatureBuffer();
            int w = r.Width, h = r.Height;
            var seen = new bool[w * h];
            var factory = new NG.GeometryFactory();
            for (int start = 0; start < w * h; start++)
            {
                double? value = r.Cell(0, start % w, start / w);
                if (seen[start] || !value.HasValue)
                {
                    continue;
                }
                var cells = new List<NG.Geometry>();
                var queue = new Queue<int>();
                queue.Enqueue(start);
                seen[start] = true;
                while (queue.Count > 0)
                {
                    int k = queue.Dequeue(), col = k % w, row = k / w;
                    r.PixelToMap(col, row, out double x, out double y);
                    cells.Add(factory.ToGeometry(new NG.Envelope(x - r.CellSizeX / 2, x + r.CellSizeX / 2, y - r.CellSizeY / 2, y + r.CellSizeY / 2)));
                    for (int d = 0; d < 8; d += 2)
                    {
                        int c = col + DCol[d], rr = row + DRow[d];
                        if (c >= 0 && rr >= 0 && c < w && rr < h && !seen[rr * w + c] && r.Cell(0, c, rr) == value)
                        {
                            seen[rr * w + c] = true;
                            queue.Enqueue(rr * w + c);
                        }
                    }
                }
                var polygon = NtsBridge.FromNts(CascadedPolygonUnion.Union(cells), esriGeometryType.esriGeometryPolygon, null);
                polygon.SpatialReference = r.SpatialReference;
                buffer.Shape = polygon;
                buffer.set_Value(codeIndex, (int)value.Value);
                cursor.InsertFeature(buffer);
            }
            return output;
        }

        // Delete_management(path): a raster with its side files, or the file or folder at path.
        private static object Delete(object[] a)
        {
            string path = Text(Arg(a, 0));
            if ((File.Exists(path) && Path.GetExtension(path).Equals(".tif", StringComparison.OrdinalIgnoreCase)) || (!File.Exists(path) && File.Exists(path + ".tif")))
            {
                RasterDataset.Open(path).Delete();
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else
            {
                throw new FileNotFoundException("Nothing to delete at " + path, path);
            }
            return path;
        }
    }
}
