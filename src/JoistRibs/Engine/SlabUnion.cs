/*
 * Merges several slab polygons into one outer boundary ring, reporting failure through a message
 * key string. TryBuild checks slab count, vertex count, matching average Z, and that the
 * shared-edge graph is connected, in that order, before calling TryUnionOuter. TryUnionOuter keys
 * vertices by joint index or quantized XY, counts undirected edges, keeps the edges seen exactly
 * once, and walks them into a single closed ring at the first slab's average Z. It rejects
 * branching vertices, several separate loops, or fewer than three boundary edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRADEREX.AddIns.JoistRibs.Engine
{
    /// <summary>
    /// Computes and verifies the union (outer boundary) of several same-level slab
    /// polygons, produced as one connected ring with no interior cracks. Connectivity
    /// is resolved by joint INDEX where available, otherwise by XY tolerance.
    /// </summary>
    public static class SlabUnion
    {
        /// <summary>
        /// Matching distance for vertices without a shared joint index. Also the grid step for
        /// quantized vertex keys.
        /// </summary>
        public const double DefaultXyTol = 0.02;   // 2 cm
        /// <summary>
        /// Largest allowed gap between slab average Z values.
        /// </summary>
        public const double DefaultZTol = 0.05;    // 5 cm level band

        public static bool TryBuild(IList<List<Point3>> slabs, out List<Point3> union,
            out string errorKey, double xyTol = DefaultXyTol, double zTol = DefaultZTol)
        {
            // union is never null on return, even on failure; errorKey stays null on success.
            union = new List<Point3>();
            errorKey = null;

            if (slabs == null || slabs.Count == 0) { errorKey = "Msg_NeedSlabShell"; return false; }

            var work = new List<List<Point3>>();
            for (int s = 0; s < slabs.Count; s++)
            {
                if (slabs[s] == null || slabs[s].Count < 3) { errorKey = "Msg_ShellFewJoints"; return false; }
                // Copies each point list, so the caller's lists are not the ones handed on.
                work.Add(new List<Point3>(slabs[s]));
            }

            // A single slab is returned as is, with no level or adjacency check, and its points
            // keep their own Z.
            if (work.Count == 1) { union.AddRange(work[0]); return true; }

            if (!SameLevel(work, zTol)) { errorKey = "Msg_SlabsDifferentZ"; return false; }

            if (!AreConnected(work, xyTol)) { errorKey = "Msg_SlabsNotAdjacent"; return false; }

            if (!TryUnionOuter(work, xyTol, out union))
            {
                errorKey = "Msg_UnionTooComplex";
                union = new List<Point3>();
                return false;
            }

            if (union == null || union.Count < 3) { errorKey = "Msg_UnionTooComplex"; union = new List<Point3>(); return false; }
            return true;
        }

        public static bool SameLevel(IList<List<Point3>> slabs, double zTol)
        {
            if (slabs == null || slabs.Count == 0) return false;
            // Each slab is compared with the first, not pairwise. With zTol 0.05, averages of
            // -0.04, 0.00 and 0.04 all pass although the outer two differ by 0.08.
            double z0 = AverageZ(slabs[0]);
            for (int s = 1; s < slabs.Count; s++)
                if (Math.Abs(AverageZ(slabs[s]) - z0) > zTol) return false;
            return true;
        }

        public static double AverageZ(IList<Point3> poly)
        {
            // An empty polygon averages to 0.
            if (poly == null || poly.Count == 0) return 0;
            double t = 0;
            for (int i = 0; i < poly.Count; i++) t += poly[i].Z;
            return t / poly.Count;
        }

        public static bool AreConnected(IList<List<Point3>> slabs, double xyTol)
        {
            int n = slabs.Count;
            // Zero slabs gives false; one slab is trivially connected.
            if (n <= 1) return n == 1;
            var adj = new bool[n, n];
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (ShareEdge(slabs[i], slabs[j], xyTol)) { adj[i, j] = true; adj[j, i] = true; }

            // Depth-first search from slab 0 over shared-edge links. If slab C only touches the
            // others at a corner, it is never reached and the result is false.
            bool[] seen = new bool[n];
            Stack<int> stack = new Stack<int>();
            stack.Push(0); seen[0] = true;
            int count = 1;
            while (stack.Count > 0)
            {
                int v = stack.Pop();
                for (int u = 0; u < n; u++)
                    if (adj[v, u] && !seen[u]) { seen[u] = true; count++; stack.Push(u); }
            }
            return count == n;
        }

        /// <summary>
        /// Only whole edges with matching endpoints count. A partial overlap, such as a T-junction,
        /// does not make two slabs adjacent.
        /// </summary>
        public static bool ShareEdge(IList<Point3> a, IList<Point3> b, double xyTol)
        {
            if (a == null || b == null || a.Count < 2 || b.Count < 2) return false;
            int na = a.Count, nb = b.Count;
            for (int i = 0; i < na; i++)
            {
                Point3 a0 = a[i], a1 = a[(i + 1) % na];
                for (int j = 0; j < nb; j++)
                {
                    Point3 b0 = b[j], b1 = b[(j + 1) % nb];
                    if (SameUndirectedEdge(a0, a1, b0, b1, xyTol)) return true;
                }
            }
            return false;
        }

        public static bool SameUndirectedEdge(Point3 a0, Point3 a1, Point3 b0, Point3 b1, double xyTol)
        {
            // Matches in either direction.
            if (SamePoint(a0, b0, xyTol) && SamePoint(a1, b1, xyTol)) return true;
            if (SamePoint(a0, b1, xyTol) && SamePoint(a1, b0, xyTol)) return true;
            return false;
        }

        public static bool SamePoint(Point3 a, Point3 b, double xyTol)
        {
            if (a == null || b == null) return false;
            // Equal positive joint indices match regardless of coordinates. Otherwise, including
            // two different indices, points match when their XY distance is within tol, inclusive.
            if (a.JointIndex > 0 && b.JointIndex > 0 && a.JointIndex == b.JointIndex) return true;
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return dx * dx + dy * dy <= xyTol * xyTol;
        }

        // ---------------------------------------------------------------
        // Outer union: boundary edges occur exactly ONCE over the combined set,
        // interior edges occur twice. Walk the unique boundary ring.
        // ---------------------------------------------------------------
        public static bool TryUnionOuter(IList<List<Point3>> slabs, double xyTol, out List<Point3> union)
        {
            // An edge used by two slabs is interior and cancels out. The edges used once form the
            // outline.
            union = new List<Point3>();
            // edgeCount tallies each undirected edge, edgeRep keeps its first-seen key pair, and
            // vertexPos keeps one point per key.
            var edgeCount = new Dictionary<string, int>(StringComparer.Ordinal);
            var edgeRep = new Dictionary<string, EdgeRep>(StringComparer.Ordinal);
            var vertexPos = new Dictionary<string, Point3>(StringComparer.Ordinal);
            // An unindexed point within xyTol of one seen before takes that point's key, so two
            // copies on either side of a grid rounding midpoint still meet.
            var loose = new List<Point3>();
            Func<Point3, string> keyOf = delegate(Point3 p)
            {
                if (p == null || p.JointIndex > 0) return VertexKey(p, xyTol);
                foreach (var q in loose) if (SamePoint(q, p, xyTol)) return VertexKey(q, xyTol);
                loose.Add(p);
                return VertexKey(p, xyTol);
            };

            foreach (var poly in slabs)
            {
                int n = poly.Count;
                for (int i = 0; i < n; i++)
                {
                    Point3 p0 = poly[i], p1 = poly[(i + 1) % n];
                    string k0 = keyOf(p0), k1 = keyOf(p1);
                    // An edge whose two ends collapse to one key is dropped, so it never enters
                    // the count.
                    if (k0 == k1) continue;
                    RememberVertex(vertexPos, k0, p0);
                    RememberVertex(vertexPos, k1, p1);
                    string ek = EdgeKey(k0, k1);
                    int c; edgeCount.TryGetValue(ek, out c); edgeCount[ek] = c + 1;
                    if (!edgeRep.ContainsKey(ek)) edgeRep[ek] = new EdgeRep(k0, k1);
                }
            }

            var neighbors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            int boundaryCount = 0;
            foreach (var kv in edgeCount)
            {
                // A count of 2 is a shared interior edge. Counts above 2, such as three slabs on
                // one edge, are also excluded.
                if (kv.Value != 1) continue;
                var rep = edgeRep[kv.Key];
                boundaryCount++;
                AddNeighbor(neighbors, rep.A, rep.B);
                AddNeighbor(neighbors, rep.B, rep.A);
            }
            if (boundaryCount < 3) return false;

            string start = null;
            foreach (var kv in neighbors)
            {
                // Every boundary vertex must have exactly two neighbors. Two slabs meeting only at
                // a corner give that vertex four, which rejects the union.
                if (kv.Value.Count != 2) return false; // branch/pinch
                if (start == null) start = kv.Key;
            }
            if (start == null) return false;

            var ring = new List<string>();
            string prev = null;
            string cur = start;
            // Bounds the walk at the vertex count plus two, so malformed links cannot loop
            // forever.
            int guard = neighbors.Count + 2;
            while (guard-- > 0)
            {
                ring.Add(cur);
                var nb = neighbors[cur];
                // Steps to the neighbor it did not come from. The first step takes nb[0], so ring
                // orientation follows insertion order and is not fixed clockwise or
                // counter-clockwise.
                string next = (prev != null && nb[0] == prev) ? nb[1] : nb[0];
                if (prev != null && nb[1] != prev && nb[0] != prev) next = (nb[0] == prev ? nb[1] : nb[0]);
                prev = cur; cur = next;
                if (cur == start) break;
            }
            if (cur != start) return false;
            // Returning to start before visiting every boundary vertex means there are several
            // loops, such as a union with a hole, and the union is rejected.
            if (ring.Count != neighbors.Count) return false;

            // Every output point takes the first slab's average Z, which TryBuild has already
            // checked against the others.
            double level = AverageZ(slabs[0]);
            for (int i = 0; i < ring.Count; i++)
            {
                Point3 v;
                if (!vertexPos.TryGetValue(ring[i], out v) || v == null) return false;
                union.Add(new Point3(v.X, v.Y, level, v.JointIndex));
            }
            return union.Count >= 3;
        }

        private static void RememberVertex(Dictionary<string, Point3> map, string key, Point3 p)
        {
            Point3 existing;
            if (!map.TryGetValue(key, out existing) || existing == null) { map[key] = p; return; }
            // The first point stored for a key is replaced only by one carrying a positive joint
            // index, so the output keeps an index whenever any copy had one.
            if (existing.JointIndex <= 0 && p.JointIndex > 0) map[key] = p;
        }

        private static void AddNeighbor(Dictionary<string, List<string>> neighbors, string a, string b)
        {
            List<string> list;
            if (!neighbors.TryGetValue(a, out list)) { list = new List<string>(); neighbors[a] = list; }
            // A neighbor already listed is not added twice.
            if (!list.Contains(b)) list.Add(b);
        }

        public static string VertexKey(Point3 p, double xyTol)
        {
            if (p == null) return "null";
            // A joint index alone decides the key; coordinates are ignored.
            if (p.JointIndex > 0) return "J" + p.JointIndex;
            double q = (xyTol > 1e-9) ? xyTol : DefaultXyTol;
            // Grid quantization: with q = 0.02, X = 1.234 gives 61.7, which rounds to 62. Points
            // on opposite sides of a rounding midpoint get different keys; the loose list in
            // TryUnionOuter merges those.
            long qx = (long)Math.Round(p.X / q), qy = (long)Math.Round(p.Y / q);
            return "X" + qx + "Y" + qy;
        }

        private static string EdgeKey(string a, string b)
        {
            // Ordinal ordering makes the key direction-free, so A→B in one slab and B→A in its
            // neighbor count as the same edge.
            return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
        }

        private struct EdgeRep { public string A, B; public EdgeRep(string a, string b) { A = a; B = b; } }
    }
}
