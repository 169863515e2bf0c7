// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, tin area (the TIN on disk).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    /// <summary>
    /// A TIN on disk is a folder holding tin.txt: the spatial reference's WKT, then the nodes
    /// (x y z tag, from node 1), the triangles (three node indices and the tag, from triangle 1),
    /// the soft and hard edges (two node indices and the type: 1 soft, 2 hard) and the rings that
    /// bound the data area. Opening rebuilds the same triangulation with the same indices.
    /// </summary>
    public partial class TinClass
    {
        internal const string FileName = "tin.txt";

        /// <summary>Opens the TIN saved as a folder at path; throws when there is none.</summary>
        public static TinClass Open(string path)
        {
            string file = System.IO.Path.Combine(path, FileName);
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("No TIN at " + path, file);
            }
            var tin = new TinClass { path = path };
            tin.Load(File.ReadAllLines(file));
            return tin;
        }

        private static string F(double d)
        {
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        internal void Save(string folder)
        {
            Directory.CreateDirectory(folder);
            var lines = new List<string> { "TIN 1", "SR " + (WktSpatialReference.ToWkt(SpatialReference) ?? "").Replace('\r', ' ').Replace('\n', ' ') };
            lines.Add("NODES " + m.NodeCount);
            lines.AddRange(m.Nodes.Skip(1).Select(n => F(n.X) + " " + F(n.Y) + " " + F(n.Z) + " " + n.Tag));
            lines.Add("TRIANGLES " + m.TriCount);
            lines.AddRange(Enumerable.Range(1, m.TriCount).Select(t => m.Vtx(t, 0) + " " + m.Vtx(t, 1) + " " + m.Vtx(t, 2) + " " + m.TriTag[t]));
            lines.Add("EDGES " + m.Constraints.Count);
            lines.AddRange(m.Constraints.OrderBy(c => c.Key).Select(c => (c.Key >> 32) + " " + (c.Key & 0xffffffff) + " " + c.Value));
            lines.Add("CLIP " + m.Clip.Count);
            lines.AddRange(m.Clip.Select(r => string.Join(" ", r.Select(F))));
            File.WriteAllLines(System.IO.Path.Combine(folder, FileName), lines);
        }

        private void Load(string[] lines)
        {
            int at = 1;
            string wkt = lines[at++].Substring(2).Trim();
            SpatialReference = wkt.Length > 0 ? WktSpatialReference.FromWkt(wkt) : null;
            m = new TinMesh();
            Func<string[]> next = () => lines[at++].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Func<string, double> d = s => double.Parse(s, CultureInfo.InvariantCulture);
            int count = int.Parse(next()[1]);
            for (int i = 0; i < count; i++)
            {
                string[] f = next();
                m.Nodes.Add(new TinNodeRec { X = d(f[0]), Y = d(f[1]), Z = d(f[2]), Tag = int.Parse(f[3]) });
                m.NodeTri.Add(0);
            }
            count = int.Parse(next()[1]);
            for (int t = 0; t < count; t++)
            {
                int[] f = next().Select(int.Parse).ToArray();
                m.V.AddRange(f.Take(3));
                m.N.AddRange(new[] { 0, 0, 0 });
                m.TriTag.Add(f[3]);
            }
            count = int.Parse(next()[1]);
            for (int i = 0; i < count; i++)
            {
                int[] f = next().Select(int.Parse).ToArray();
                m.Constraints[TinMesh.Key(f[0], f[1])] = f[2];
            }
            count = int.Parse(next()[1]);
            for (int i = 0; i < count; i++)
            {
                m.Clip.Add(next().Select(d).ToArray());
            }
            m.Relink();
        }
    }
}
