// Stand-in for the host's object library: ESRI.ArcGIS.Geodatabase, tin area (the triangulation).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ESRI.ArcGIS.Geodatabase
{
    internal struct TinNodeRec
    {
        public double X, Y, Z;
        public int Tag;
    }

    /// <summary>
    /// An incremental Delaunay triangulation (Lawson flips) with constrained edges. Nodes 1-4 are
    /// the corners of a square around the data; data nodes start at 5. Triangle t has the
    /// vertices V[3t..3t+2], counter-clockwise, and in N[3t+k] the triangle across the edge
    /// opposite vertex k (0: none). Index 0 of every list is unused. A triangle belongs to the
    /// data area when none of its nodes is an outside node and, where clip rings are set, its
    /// centroid lies inside them.
    /// </summary>
    internal class TinMesh
    {
        public const int FirstData = 5;
        public const int SoftEdge = 1;
        public const int HardEdge = 2;

        public List<TinNodeRec> Nodes = new List<TinNodeRec>();
        public List<int> V = new List<int>(), N = new List<int>(), TriTag = new List<int>(), NodeTri = new List<int>();
        public Dictionary<long, int> Constraints = new Dictionary<long, int>();
        public List<double[]> Clip = new List<double[]>();
        private int last = 1;
        private uint random = 1;
        private Stack<int> stack = new Stack<int>();

        // A coarse grid over the data box holding a recent node per cell, where walks start.
        private int[] grid = new int[0];
        private int gridSize;
        private double bx0, by0, bx1, by1;

        public TinMesh()
        {
            Clear();
        }

        public int TriCount
        {
            get { return V.Count / 3 - 1; }
        }

        public int NodeCount
        {
            get { return Nodes.Count - 1; }
        }

        public bool Initialized
        {
            get { return Nodes.Count >= FirstData; }
        }

        public TinMesh Clone()
        {
            var c = (TinMesh)MemberwiseClone();
            c.Nodes = new List<TinNodeRec>(Nodes);
            c.V = new List<int>(V);
            c.N = new List<int>(N);
            c.TriTag = new List<int>(TriTag);
            c.NodeTri = new List<int>(NodeTri);
            c.Constraints = new Dictionary<long, int>(Constraints);
            c.Clip = Clip.Select(r => (double[])r.Clone()).ToList();
            c.stack = new Stack<int>();
            c.grid = (int[])grid.Clone();
            return c;
        }

        public void Clear()
        {
            Nodes.Clear();
            NodeTri.Clear();
            Constraints.Clear();
            Clip.Clear();
            Nodes.Add(new TinNodeRec());
            NodeTri.Add(0);
            ClearTriangles();
        }

        private void ClearTriangles()
        {
            V.Clear();
            N.Clear();
            TriTag.Clear();
            V.AddRange(new[] { 0, 0, 0 });
            N.AddRange(new[] { 0, 0, 0 });
            TriTag.Add(0);
            last = 1;
        }

        /// <summary>Starts an empty TIN whose outside nodes lie well around the given box.</summary>
        public void Init(double xMin, double yMin, double xMax, double yMax)
        {
            Clear();
            SetSquare(xMin, yMin, xMax, yMax);
        }

        private void SetSquare(double xMin, double yMin, double xMax, double yMax)
        {
            bx0 = xMin;
            by0 = yMin;
            bx1 = xMax;
            by1 = yMax;
            gridSize = 0;
            double m = 10.0 * Math.Max(Math.Max(xMax - xMin, yMax - yMin), 1.0);
            var corners = new[] { xMin - m, yMin - m, xMax + m, yMin - m, xMax + m, yMax + m, xMin - m, yMax + m };
            for (int i = 0; i < 4; i++)
            {
                var n = new TinNodeRec { X = corners[2 * i], Y = corners[2 * i + 1], Z = double.NaN };
                if (Nodes.Count > i + 1)
                {
                    Nodes[i + 1] = n;
                }
                else
                {
                    Nodes.Add(n);
                    NodeTri.Add(0);
                }
            }
            ClearTriangles();
            int t1 = NewTri(0), t2 = NewTri(0);
            SetTri(t1, 1, 2, 3, 0, t2, 0);
            SetTri(t2, 1, 3, 4, 0, 0, t1);
        }

        private bool InSquare(double x, double y)
        {
            return Initialized && x > Nodes[1].X && x < Nodes[2].X && y > Nodes[1].Y && y < Nodes[3].Y;
        }

        /// <summary>Re-triangulates every node inside a square that also holds (x, y).</summary>
        private void Grow(double x, double y)
        {
            double xMin = x, yMin = y, xMax = x, yMax = y;
            for (int i = FirstData; i < Nodes.Count; i++)
            {
                xMin = Math.Min(xMin, Nodes[i].X);
                yMin = Math.Min(yMin, Nodes[i].Y);
                xMax = Math.Max(xMax, Nodes[i].X);
                yMax = Math.Max(yMax, Nodes[i].Y);
            }
            if (!Initialized)
            {
                Init(xMin, yMin, xMax, yMax);
                return;
            }
            var edges = Constraints.ToList();
            Constraints.Clear();
            SetSquare(xMin, yMin, xMax, yMax);
            for (int i = FirstData; i < Nodes.Count; i++)
            {
                NodeTri[i] = 0;
            }
            for (int i = FirstData; i < Nodes.Count; i++)
            {
                InsertNode(i);
            }
            foreach (var e in edges)
            {
                InsertSegment((int)(e.Key >> 32), (int)(e.Key & 0xffffffff), e.Value);
            }
        }

        /// <summary>Adds a node; returns its index, or that of the node already at the same place.</summary>
        public int AddNode(double x, double y, double z, int tag)
        {
            if (double.IsNaN(x) || double.IsNaN(y))
            {
                return 0;
            }
            if (!InSquare(x, y))
            {
                Grow(x, y);
            }
            Nodes.Add(new TinNodeRec { X = x, Y = y, Z = z, Tag = tag });
            NodeTri.Add(0);
            int v = Nodes.Count - 1;
            int r = InsertNode(v);
            if (r != v)
            {
                Nodes.RemoveAt(v);
                NodeTri.RemoveAt(v);
            }
            else if (gridSize > 0)
            {
                grid[Cell(x, y)] = v;
            }
            return r;
        }

        // Geometry predicates.

        public double Orient(int a, int b, double x, double y)
        {
            TinNodeRec p = Nodes[a], q = Nodes[b];
            return (q.X - p.X) * (y - p.Y) - (q.Y - p.Y) * (x - p.X);
        }

        /// <summary>The sign of Orient, with 0 for values lost in rounding.</summary>
        public int Side(int a, int b, double x, double y)
        {
            TinNodeRec p = Nodes[a], q = Nodes[b];
            double l = (q.X - p.X) * (y - p.Y), r = (q.Y - p.Y) * (x - p.X);
            double d = l - r;
            if (Math.Abs(d) <= 1e-12 * (Math.Abs(l) + Math.Abs(r)))
            {
                return 0;
            }
            return Math.Sign(d);
        }

        private bool InCircle(int a, int b, int c, int d)
        {
            TinNodeRec p = Nodes[d];
            double ax = Nodes[a].X - p.X, ay = Nodes[a].Y - p.Y;
            double bx = Nodes[b].X - p.X, by = Nodes[b].Y - p.Y;
            double cx = Nodes[c].X - p.X, cy = Nodes[c].Y - p.Y;
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay);
            return det > 0;
        }

        // Triangle bookkeeping.

        public int Vtx(int t, int k)
        {
            return V[3 * t + k % 3];
        }

        public int Nbr(int t, int k)
        {
            return N[3 * t + k % 3];
        }

        public int PosOf(int t, int v)
        {
            for (int k = 0; k < 3; k++)
            {
                if (V[3 * t + k] == v)
                {
                    return k;
                }
            }
            return -1;
        }

        private int NewTri(int tag)
        {
            V.AddRange(new[] { 0, 0, 0 });
            N.AddRange(new[] { 0, 0, 0 });
            TriTag.Add(tag);
            return TriCount;
        }

        private void SetTri(int t, int a, int b, int c, int na, int nb, int nc)
        {
            V[3 * t] = a;
            V[3 * t + 1] = b;
            V[3 * t + 2] = c;
            N[3 * t] = na;
            N[3 * t + 1] = nb;
            N[3 * t + 2] = nc;
            NodeTri[a] = NodeTri[b] = NodeTri[c] = t;
        }

        /// <summary>Points the triangle across edge k of t back at t.</summary>
        private void Link(int t, int k)
        {
            int o = Nbr(t, k);
            if (o == 0)
            {
                return;
            }
            int a = Vtx(t, k + 1), b = Vtx(t, k + 2);
            for (int j = 0; j < 3; j++)
            {
                if (Vtx(o, j + 1) == b && Vtx(o, j + 2) == a)
                {
                    N[3 * o + j] = t;
                }
            }
        }

        public static long Key(int a, int b)
        {
            return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        }

        public int EdgeType(int a, int b)
        {
            int type;
            return Constraints.Count > 0 && Constraints.TryGetValue(Key(a, b), out type) ? type : 0;
        }

        public bool IsData(int t)
        {
            if (t < 1 || t > TriCount || V[3 * t] < FirstData || V[3 * t + 1] < FirstData || V[3 * t + 2] < FirstData)
            {
                return false;
            }
            if (Clip.Count == 0)
            {
                return true;
            }
            double x = 0, y = 0;
            for (int k = 0; k < 3; k++)
            {
                x += Nodes[V[3 * t + k]].X / 3;
                y += Nodes[V[3 * t + k]].Y / 3;
            }
            return InRings(Clip, x, y);
        }

        public static bool InRings(List<double[]> rings, double x, double y)
        {
            bool inside = false;
            foreach (double[] r in rings)
            {
                int n = r.Length / 2;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    double yi = r[2 * i + 1], yj = r[2 * j + 1];
                    if ((yi > y) != (yj > y) && x < (r[2 * j] - r[2 * i]) * (y - yi) / (yj - yi) + r[2 * i])
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }

        // Point location.

        /// <summary>The triangle holding (x, y), or 0 outside the outside nodes' square.</summary>
        public int Locate(double x, double y)
        {
            if (!InSquare(x, y))
            {
                return 0;
            }
            if (gridSize == 0 || NodeCount > 4 * gridSize * gridSize)
            {
                MakeGrid();
            }
            int hint = grid[Cell(x, y)];
            int ht = hint > 0 && hint <= NodeCount ? NodeTri[hint] : 0;
            int t = ht >= 1 && ht <= TriCount && PosOf(ht, hint) >= 0 ? ht : last;
            t = t >= 1 && t <= TriCount ? t : 1;
            for (int steps = 0; steps < 3 * TriCount + 10; steps++)
            {
                random ^= random << 13;
                random ^= random >> 17;
                random ^= random << 5;
                int b = (int)(random % 3);
                bool moved = false;
                for (int i = 0; i < 3 && !moved; i++)
                {
                    int k = (b + i) % 3;
                    if (Orient(Vtx(t, k + 1), Vtx(t, k + 2), x, y) < 0)
                    {
                        t = Nbr(t, k);
                        moved = true;
                    }
                }
                if (t == 0)
                {
                    break;
                }
                if (!moved)
                {
                    last = t;
                    return t;
                }
            }
            for (t = 1; t <= TriCount; t++)
            {
                if (Orient(Vtx(t, 0), Vtx(t, 1), x, y) >= 0 && Orient(Vtx(t, 1), Vtx(t, 2), x, y) >= 0 && Orient(Vtx(t, 2), Vtx(t, 0), x, y) >= 0)
                {
                    return t;
                }
            }
            return 0;
        }

        private int Cell(double x, double y)
        {
            int i = (int)((x - bx0) / (bx1 - bx0 + 1e-300) * gridSize), j = (int)((y - by0) / (by1 - by0 + 1e-300) * gridSize);
            return Math.Max(0, Math.Min(gridSize - 1, i)) * gridSize + Math.Max(0, Math.Min(gridSize - 1, j));
        }

        private void MakeGrid()
        {
            gridSize = Math.Max(4, (int)Math.Sqrt(NodeCount / 2.0) + 1);
            grid = new int[gridSize * gridSize];
            for (int v = FirstData; v <= NodeCount; v++)
            {
                grid[Cell(Nodes[v].X, Nodes[v].Y)] = v;
            }
        }

        /// <summary>Like Locate, but a point on the edge of a triangle outside the data area is given the data triangle across it.</summary>
        public int LocateData(double x, double y)
        {
            int t = Locate(x, y);
            if (t == 0 || IsData(t))
            {
                return t;
            }
            for (int k = 0; k < 3; k++)
            {
                int n = Nbr(t, k);
                if (n != 0 && IsData(n) && Side(Vtx(t, k + 1), Vtx(t, k + 2), x, y) == 0)
                {
                    return n;
                }
            }
            return t;
        }

        // Insertion.

        /// <summary>Puts stored node v into the triangulation; returns v, or the node already at its place.</summary>
        private int InsertNode(int v)
        {
            TinNodeRec p = Nodes[v];
            int t = Locate(p.X, p.Y);
            int edge = -1;
            for (int k = 0; k < 3; k++)
            {
                int a = Vtx(t, k);
                if (Nodes[a].X == p.X && Nodes[a].Y == p.Y)
                {
                    return a;
                }
                if (Side(Vtx(t, k + 1), Vtx(t, k + 2), p.X, p.Y) == 0 && Nbr(t, k) != 0)
                {
                    edge = k;
                }
            }
            if (edge >= 0)
            {
                SplitEdge(t, edge, v);
            }
            else
            {
                SplitTriangle(t, v);
            }
            return v;
        }

        private void SplitTriangle(int t, int p)
        {
            int a = Vtx(t, 0), b = Vtx(t, 1), c = Vtx(t, 2), na = Nbr(t, 0), nb = Nbr(t, 1), nc = Nbr(t, 2);
            int t2 = NewTri(TriTag[t]), t3 = NewTri(TriTag[t]);
            SetTri(t, a, b, p, t2, t3, nc);
            SetTri(t2, b, c, p, t3, t, na);
            SetTri(t3, c, a, p, t, t2, nb);
            Link(t, 2);
            Link(t2, 2);
            Link(t3, 2);
            Legalize(new[] { t, 2, t2, 2, t3, 2 });
        }

        /// <summary>Splits the edge opposite vertex k of t (and the triangle across it) at node p.</summary>
        private void SplitEdge(int t, int k, int p)
        {
            int a = Vtx(t, k), b = Vtx(t, k + 1), c = Vtx(t, k + 2), nab = Nbr(t, k + 2), nca = Nbr(t, k + 1);
            int u = Nbr(t, k), j = (PosOf(u, c) + 2) % 3;
            int d = Vtx(u, j), nbd = Nbr(u, j + 1), ndc = Nbr(u, j + 2);
            int t2 = NewTri(TriTag[t]), u2 = NewTri(TriTag[u]);
            SetTri(t, a, b, p, u2, t2, nab);
            SetTri(t2, a, p, c, u, nca, t);
            SetTri(u, d, c, p, t2, u2, ndc);
            SetTri(u2, d, p, b, t, nbd, u);
            Link(t, 2);
            Link(t2, 1);
            Link(u, 2);
            Link(u2, 1);
            int type = EdgeType(b, c);
            if (type != 0)
            {
                Constraints.Remove(Key(b, c));
                Constraints[Key(b, p)] = type;
                Constraints[Key(p, c)] = type;
            }
            Legalize(new[] { t, 2, t2, 1, u, 2, u2, 1 });
        }

        /// <summary>Flips the edge opposite vertex k of t; afterwards t = (a, b, d) and u = (a, d, c).</summary>
        private int Flip(int t, int k)
        {
            int a = Vtx(t, k), b = Vtx(t, k + 1), c = Vtx(t, k + 2), nab = Nbr(t, k + 2), nca = Nbr(t, k + 1);
            int u = Nbr(t, k), j = (PosOf(u, c) + 2) % 3;
            int d = Vtx(u, j), nbd = Nbr(u, j + 1), ndc = Nbr(u, j + 2);
            SetTri(t, a, b, d, nbd, u, nab);
            SetTri(u, a, d, c, ndc, nca, t);
            Link(t, 0);
            Link(t, 2);
            Link(u, 0);
            Link(u, 1);
            return u;
        }

        private bool Convex(int a, int b, int c, int d)
        {
            return Side(a, b, Nodes[d].X, Nodes[d].Y) > 0 && Side(a, d, Nodes[c].X, Nodes[c].Y) > 0;
        }

        /// <summary>Whether edge (b, c) between triangles (a, b, c) and (d, c, b) should be flipped.</summary>
        private bool ShouldFlip(int a, int b, int c, int d)
        {
            if (!Convex(a, b, c, d))
            {
                return false;
            }
            if (a >= FirstData && b >= FirstData && c >= FirstData && d >= FirstData)
            {
                return InCircle(a, b, c, d);
            }
            return InCircleFar(new[] { a, b, c, d });
        }

        /// <summary>
        /// The in-circle test with the outside nodes moved out to infinity along their corner
        /// directions (centre + R * (+-1, +-1), R growing without bound): the sign of the highest
        /// power of R in the determinant, so the data nodes get the Delaunay triangulation of
        /// their own, convex hull included.
        /// </summary>
        private bool InCircleFar(int[] p)
        {
            double cx = (Nodes[1].X + Nodes[3].X) / 2, cy = (Nodes[1].Y + Nodes[3].Y) / 2;
            var rows = new double[4][][];
            for (int i = 0; i < 4; i++)
            {
                double qx = p[i] < FirstData ? 0 : Nodes[p[i]].X - cx, qy = p[i] < FirstData ? 0 : Nodes[p[i]].Y - cy;
                double ux = p[i] < FirstData ? (p[i] == 1 || p[i] == 4 ? -1 : 1) : 0, uy = p[i] < FirstData ? (p[i] <= 2 ? -1 : 1) : 0;
                rows[i] = new[]
                {
                    new[] { qx, qy, qx * qx + qy * qy, 1 },
                    new[] { ux, uy, 2 * (qx * ux + qy * uy), 0 },
                    new[] { 0, 0, ux * ux + uy * uy, 0 }
                };
            }
            var coef = new double[9];
            var size = new double[9];
            var pick = new double[4][];
            for (int combo = 0; combo < 81; combo++)
            {
                int power = 0;
                bool zero = false;
                for (int i = 0, c = combo; i < 4; i++, c /= 3)
                {
                    zero |= c % 3 > 0 && p[i] >= FirstData;
                    pick[i] = rows[i][c % 3];
                    power += c % 3;
                }
                if (zero)
                {
                    continue;
                }
                double det = Det4(pick);
                coef[power] += det;
                size[power] += Math.Abs(det);
            }
            for (int power = 8; power >= 0; power--)
            {
                if (Math.Abs(coef[power]) > 1e-10 * size[power])
                {
                    return coef[power] > 0;
                }
            }
            return false;
        }

        private static double Det3(double[] a, double[] b, double[] c, int i, int j, int k)
        {
            return a[i] * (b[j] * c[k] - b[k] * c[j]) - a[j] * (b[i] * c[k] - b[k] * c[i]) + a[k] * (b[i] * c[j] - b[j] * c[i]);
        }

        private static double Det4(double[][] r)
        {
            return r[0][0] * Det3(r[1], r[2], r[3], 1, 2, 3) - r[0][1] * Det3(r[1], r[2], r[3], 0, 2, 3)
                + r[0][2] * Det3(r[1], r[2], r[3], 0, 1, 3) - r[0][3] * Det3(r[1], r[2], r[3], 0, 1, 2);
        }

        /// <summary>Checks each listed edge (triangle, vertex opposite) and flips until all are Delaunay.</summary>
        private void Legalize(IList<int> edges)
        {
            stack.Clear();
            for (int i = edges.Count - 2; i >= 0; i -= 2)
            {
                stack.Push(edges[i + 1]);
                stack.Push(edges[i]);
            }
            int guard = 0;
            while (stack.Count > 0 && guard++ < 10000000)
            {
                int t = stack.Pop(), k = stack.Pop();
                int u = Nbr(t, k);
                int b = Vtx(t, k + 1), c = Vtx(t, k + 2);
                if (u == 0 || EdgeType(b, c) != 0)
                {
                    continue;
                }
                int d = Vtx(u, (PosOf(u, c) + 2) % 3);
                if (!ShouldFlip(Vtx(t, k), b, c, d))
                {
                    continue;
                }
                u = Flip(t, k);
                stack.Push(1);
                stack.Push(u);
                stack.Push(0);
                stack.Push(u);
                stack.Push(2);
                stack.Push(t);
                stack.Push(0);
                stack.Push(t);
            }
        }

        // Triangles around a node and edges.

        /// <summary>The triangles around node v (with v's position in each), counter-clockwise.</summary>
        public List<(int T, int K)> Around(int v)
        {
            var list = new List<(int, int)>();
            int t0 = NodeTri[v];
            if (t0 == 0 || PosOf(t0, v) < 0)
            {
                return list;
            }
            int t = t0;
            do
            {
                int k = PosOf(t, v);
                list.Add((t, k));
                t = Nbr(t, k + 1);
            }
            while (t != 0 && t != t0);
            if (t == 0)
            {
                t = Nbr(t0, PosOf(t0, v) + 2);
                while (t != 0)
                {
                    int k = PosOf(t, v);
                    list.Insert(0, (t, k));
                    t = Nbr(t, k + 2);
                }
            }
            return list;
        }

        /// <summary>Finds the triangle holding the directed edge a to b; k is the vertex opposite it.</summary>
        public bool FindEdge(int a, int b, out int t, out int k)
        {
            foreach (var e in Around(a))
            {
                if (Vtx(e.T, e.K + 1) == b)
                {
                    t = e.T;
                    k = (e.K + 2) % 3;
                    return true;
                }
            }
            t = k = 0;
            return false;
        }

        // Constrained edges.

        /// <summary>Makes the segment between nodes i and j an edge of the given type (soft or hard).</summary>
        public void InsertSegment(int i, int j, int type)
        {
            if (i == j || i == 0 || j == 0)
            {
                return;
            }
            int t, k;
            if (FindEdge(i, j, out t, out k) || FindEdge(j, i, out t, out k))
            {
                Constraints[Key(i, j)] = Math.Max(type, EdgeType(i, j));
                return;
            }
            double xj = Nodes[j].X, yj = Nodes[j].Y;
            int l = 0, r = 0;
            t = 0;
            foreach (var e in Around(i))
            {
                int b = Vtx(e.T, e.K + 1), c = Vtx(e.T, e.K + 2);
                foreach (int n in new[] { b, c })
                {
                    if (Side(i, j, Nodes[n].X, Nodes[n].Y) == 0 && (Nodes[n].X - Nodes[i].X) * (xj - Nodes[i].X) + (Nodes[n].Y - Nodes[i].Y) * (yj - Nodes[i].Y) > 0)
                    {
                        InsertSegment(i, n, type);
                        InsertSegment(n, j, type);
                        return;
                    }
                }
                if (Side(i, j, Nodes[b].X, Nodes[b].Y) < 0 && Side(i, j, Nodes[c].X, Nodes[c].Y) > 0)
                {
                    t = e.T;
                    l = c;
                    r = b;
                }
            }
            if (t == 0)
            {
                return;
            }
            var crossing = new List<(int, int)>();
            while (true)
            {
                if (EdgeType(l, r) != 0)
                {
                    int p = AddOnEdge(i, j, l, r);
                    InsertSegment(i, p, type);
                    InsertSegment(p, j, type);
                    return;
                }
                crossing.Add((l, r));
                int u = Nbr(t, (PosOf(t, l) + 1) % 3);
                int d = Vtx(u, (PosOf(u, l) + 2) % 3);
                if (d == j)
                {
                    break;
                }
                int s = Side(i, j, Nodes[d].X, Nodes[d].Y);
                if (s == 0)
                {
                    InsertSegment(i, d, type);
                    InsertSegment(d, j, type);
                    return;
                }
                if (s > 0)
                {
                    l = d;
                }
                else
                {
                    r = d;
                }
                t = u;
            }
            ForceEdge(i, j, crossing, type);
        }

        /// <summary>Adds a node where segment i-j crosses the constrained edge l-r, Z along l-r.</summary>
        private int AddOnEdge(int i, int j, int l, int r)
        {
            TinNodeRec a = Nodes[i], b = Nodes[j], c = Nodes[l], d = Nodes[r];
            double den = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
            double s = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / den;
            double x = c.X + s * (d.X - c.X), y = c.Y + s * (d.Y - c.Y);
            Nodes.Add(new TinNodeRec { X = x, Y = y, Z = c.Z + s * (d.Z - c.Z) });
            NodeTri.Add(0);
            int p = Nodes.Count - 1, t, k;
            if (!FindEdge(l, r, out t, out k))
            {
                FindEdge(r, l, out t, out k);
            }
            SplitEdge(t, k, p);
            return p;
        }

        /// <summary>Flips the edges crossing segment i-j away (Sloan), then restores Delaunay around it.</summary>
        private void ForceEdge(int i, int j, List<(int, int)> crossing, int type)
        {
            var queue = new Queue<(int, int)>(crossing);
            var made = new List<(int, int)>();
            int guard = 0;
            while (queue.Count > 0 && guard++ < 1000000)
            {
                var (x, y) = queue.Dequeue();
                int t, k;
                if (!FindEdge(x, y, out t, out k) && !FindEdge(y, x, out t, out k))
                {
                    continue;
                }
                int a = Vtx(t, k), b = Vtx(t, k + 1), c = Vtx(t, k + 2);
                int u = Nbr(t, k), d = Vtx(u, (PosOf(u, c) + 2) % 3);
                if (!Convex(a, b, c, d))
                {
                    queue.Enqueue((x, y));
                    continue;
                }
                Flip(t, k);
                bool crosses = a != i && a != j && d != i && d != j
                    && Side(i, j, Nodes[a].X, Nodes[a].Y) * Side(i, j, Nodes[d].X, Nodes[d].Y) < 0
                    && Side(a, d, Nodes[i].X, Nodes[i].Y) * Side(a, d, Nodes[j].X, Nodes[j].Y) < 0;
                if (crosses)
                {
                    queue.Enqueue((a, d));
                }
                else
                {
                    made.Add((a, d));
                }
            }
            Constraints[Key(i, j)] = type;
            var check = new List<int>();
            foreach (var (a, d) in made)
            {
                int t, k;
                if (Key(a, d) != Key(i, j) && FindEdge(a, d, out t, out k))
                {
                    check.Add(t);
                    check.Add(k);
                }
            }
            Legalize(check);
        }

        /// <summary>Rebuilds the neighbours and node triangles from the triangles' vertices (after loading).</summary>
        public void Relink()
        {
            if (Initialized)
            {
                bx0 = Nodes[1].X;
                by0 = Nodes[1].Y;
                bx1 = Nodes[3].X;
                by1 = Nodes[3].Y;
            }
            gridSize = 0;
            var edges = new Dictionary<long, int>();
            for (int t = 1; t <= TriCount; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    N[3 * t + k] = 0;
                    NodeTri[Vtx(t, k)] = t;
                    edges[((long)Vtx(t, k + 1) << 32) | (uint)Vtx(t, k + 2)] = 3 * t + k;
                }
            }
            for (int t = 1; t <= TriCount; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int o;
                    if (edges.TryGetValue(((long)Vtx(t, k + 2) << 32) | (uint)Vtx(t, k + 1), out o))
                    {
                        N[3 * t + k] = o / 3;
                    }
                }
            }
        }
    }
}
