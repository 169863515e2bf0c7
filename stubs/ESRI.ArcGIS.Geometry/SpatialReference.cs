// Stand-in for the host's object library: ESRI.ArcGIS.Geometry, spatial references.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ESRI.ArcGIS.esriSystem;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace ESRI.ArcGIS.Geometry
{
    public interface ISpatialReference
    {
    }

    public interface ISpatialReferenceInfo
    {
    }

    public interface ICompareCoordinateSystems
    {
        bool IsEqualNoVCS(ISpatialReference other);
    }

    public interface ILinearUnit
    {
        double MetersPerUnit { get; }
    }

    public interface IProjectedCoordinateSystem : ISpatialReference
    {
        ILinearUnit CoordinateUnit { get; }
    }

    public interface ISpatialReferenceFactory3
    {
        void ExportESRISpatialReferenceInfoToPRJFile(string prjFile, ISpatialReferenceInfo spatialReferenceInfo);
    }

    /// <summary>Writes a spatial reference's WKT to a .prj file.</summary>
    public class SpatialReferenceEnvironmentClass : ISpatialReferenceFactory3
    {
        public void ExportESRISpatialReferenceInfoToPRJFile(string prjFile, ISpatialReferenceInfo spatialReferenceInfo)
        {
            string wkt = WktSpatialReference.ToWkt(spatialReferenceInfo as ISpatialReference);
            if (wkt == null)
            {
                throw new ArgumentException("The spatial reference has no WKT to export.");
            }
            File.WriteAllText(prjFile, wkt);
        }
    }

    /// <summary>
    /// The stand-in's spatial reference: it holds its WKT. Use FromWkt / FromPrjFile to make one
    /// (a PROJCS gives a WktProjectedCoordinateSystem) and ToWkt to read it back. Projection is
    /// handed to ProjNET.
    /// </summary>
    public class WktSpatialReference : ISpatialReference, ISpatialReferenceInfo, ICompareCoordinateSystems, IClone
    {
        public WktSpatialReference(string wkt)
        {
            Wkt = wkt ?? "";
        }

        public string Wkt { get; }

        /// <summary>The name in the WKT's root element (its first quoted text).</summary>
        public string Name
        {
            get
            {
                int a = Wkt.IndexOf('"');
                int b = a < 0 ? -1 : Wkt.IndexOf('"', a + 1);
                return b < 0 ? "" : Wkt.Substring(a + 1, b - a - 1);
            }
        }

        public static ISpatialReference FromWkt(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt))
            {
                return null;
            }
            wkt = wkt.Trim();
            if (wkt.StartsWith("PROJCS", StringComparison.OrdinalIgnoreCase))
            {
                return new WktProjectedCoordinateSystem(wkt);
            }
            return new WktSpatialReference(wkt);
        }

        public static ISpatialReference FromPrjFile(string path)
        {
            return FromWkt(File.ReadAllText(path));
        }

        /// <summary>The WKT of a spatial reference, or null when there is none (an unknown one has none).</summary>
        public static string ToWkt(ISpatialReference spatialReference)
        {
            string wkt = (spatialReference as WktSpatialReference)?.Wkt;
            return string.IsNullOrEmpty(wkt) ? null : wkt;
        }

        public override string ToString()
        {
            return Wkt;
        }

        public IClone Clone()
        {
            return (IClone)FromWkt(Wkt) ?? (IClone)MemberwiseClone();
        }

        /// <summary>Equal when the WKTs are equal apart from white space, case and the VERTCS part (two unknown ones are equal).</summary>
        public bool IsEqualNoVCS(ISpatialReference other)
        {
            // This compares the normalized WKT text only. Two definitions of the same system with
            // differing names, parameter order or number formatting therefore count as unequal
            // here, whereas ArcObjects compares the coordinate systems' definitions.
            return other is WktSpatialReference o && Normalize(WithoutVertcs(Wkt)) == Normalize(WithoutVertcs(o.Wkt));
        }

        internal static bool SameWkt(ISpatialReference a, ISpatialReference b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            string x = ToWkt(a);
            string y = ToWkt(b);
            return x != null && y != null && Normalize(x) == Normalize(y);
        }

        private static string Normalize(string wkt)
        {
            var sb = new StringBuilder();
            foreach (char c in wkt)
            {
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
            }
            return sb.ToString();
        }

        private static string WithoutVertcs(string wkt)
        {
            int i = wkt.IndexOf("VERTCS[", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                return wkt;
            }
            int depth = 0;
            int j = i + 6;
            for (; j < wkt.Length; j++)
            {
                if (wkt[j] == '[')
                {
                    depth++;
                }
                else if (wkt[j] == ']' && --depth == 0)
                {
                    break;
                }
            }
            int start = i;
            while (start > 0 && (wkt[start - 1] == ',' || char.IsWhiteSpace(wkt[start - 1])))
            {
                start--;
            }
            return wkt.Substring(0, start) + wkt.Substring(Math.Min(wkt.Length, j + 1));
        }

        /// <summary>The direct children of the WKT's root element, as texts.</summary>
        internal static List<string> RootChildren(string wkt)
        {
            var children = new List<string>();
            int open = wkt.IndexOf('[');
            if (open < 0)
            {
                return children;
            }
            int depth = 0;
            bool quoted = false;
            int start = open + 1;
            for (int i = open + 1; i < wkt.Length; i++)
            {
                char c = wkt[i];
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (quoted)
                {
                    continue;
                }
                else if (c == '[' || c == '(')
                {
                    depth++;
                }
                else if ((c == ']' || c == ')') && depth > 0)
                {
                    depth--;
                }
                else if ((c == ',' || c == ']' || c == ')') && depth == 0)
                {
                    children.Add(wkt.Substring(start, i - start).Trim());
                    start = i + 1;
                    if (c != ',')
                    {
                        break;
                    }
                }
            }
            return children;
        }

        private static readonly Dictionary<string, MathTransform> transforms = new Dictionary<string, MathTransform>();

        /// <summary>Projects one XY pair from one spatial reference to another, through ProjNET.</summary>
        internal static void Transform(ISpatialReference from, ISpatialReference to, ref double x, ref double y)
        {
            string a = ToWkt(from);
            string b = ToWkt(to);
            if (a == null || b == null)
            {
                return;
            }
            MathTransform t;
            lock (transforms)
            {
                string key = a + "\n->\n" + b;
                if (!transforms.TryGetValue(key, out t))
                {
                    var csf = new CoordinateSystemFactory();
                    t = new CoordinateTransformationFactory()
                        .CreateFromCoordinateSystems(csf.CreateFromWkt(a), csf.CreateFromWkt(b)).MathTransform;
                    transforms[key] = t;
                }
            }
            t.Transform(ref x, ref y);
        }
    }

    /// <summary>The coordinate system of a dataset that has none: no WKT; as text, "Unknown".</summary>
    public class UnknownCoordinateSystemClass : WktSpatialReference
    {
        public UnknownCoordinateSystemClass() : base("")
        {
        }

        public override string ToString()
        {
            return "Unknown";
        }
    }

    /// <summary>A projected coordinate system; its unit is the PROJCS's own UNIT.</summary>
    public class WktProjectedCoordinateSystem : WktSpatialReference, IProjectedCoordinateSystem
    {
        public WktProjectedCoordinateSystem(string wkt) : base(wkt)
        {
        }

        public ILinearUnit CoordinateUnit
        {
            get
            {
                foreach (string child in RootChildren(Wkt))
                {
                    if (child.StartsWith("UNIT", StringComparison.OrdinalIgnoreCase))
                    {
                        List<string> args = RootChildren(child);
                        double m;
                        if (args.Count > 1 && double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out m))
                        {
                            return new LinearUnit(m);
                        }
                    }
                }
                return new LinearUnit(1.0);
            }
        }
    }

    internal class LinearUnit : ILinearUnit
    {
        public LinearUnit(double metersPerUnit)
        {
            MetersPerUnit = metersPerUnit;
        }

        public double MetersPerUnit { get; }
    }
}
