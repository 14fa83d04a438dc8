/*
 * Sorts each edge of an outer slab polygon into covered or missing by sampling points along the
 * edge and checking their distance to existing boundary-beam strips. ClassifyOuter walks the
 * closed ring, skips near-zero edges and places endpoints at level z while keeping joint indices.
 * MissingOuter and CoveredOuter each run the full classification and return one of its two lists.
 * An edge is covered when at least 90% of its samples lie within a strip's half-width plus
 * tolerance.
 */
using System;
using System.Collections.Generic;

namespace DRADEREX.AddIns.JoistRibs.Engine
{
    /// <summary>
    /// Pure perimeter-rib geometry. Existing boundary beams may not cover every edge of
    /// the outer polygon; the missing outer edges are emitted as full-edge segments on the
    /// PERIM section (by default). Covered edges are reported separately.
    /// </summary>
    public static class PerimeterBeams
    {
        /// <summary>
        /// Floor for lengths and tolerances that are treated as zero.
        /// </summary>
        private const double Eps = 1e-9;
        /// <summary>
        /// Rounded up against the sample count. A short edge has 8 intervals, so 9 samples, and
        /// ceil(8.1) = 9 means all nine must hit. A 4 m edge has 81 samples and needs 73 hits.
        /// </summary>
        private const double CoverFraction = 0.90;

        /// <summary>
        /// Builds both lists and discards one. A caller that needs both should call ClassifyOuter
        /// once rather than both wrappers.
        /// </summary>
        public static List<RibSegment> MissingOuter(IList<Point3> outerPolygon,
            IList<ExclusionStrip> existingStrips, double coverTol, string sectionName, double z)
        {
            List<RibSegment> missing;
            List<RibSegment> covered;
            ClassifyOuter(outerPolygon, existingStrips, coverTol, sectionName, z, out missing, out covered);
            return missing;
        }

        public static List<RibSegment> CoveredOuter(IList<Point3> outerPolygon,
            IList<ExclusionStrip> existingStrips, double coverTol, string sectionName, double z)
        {
            List<RibSegment> missing;
            List<RibSegment> covered;
            ClassifyOuter(outerPolygon, existingStrips, coverTol, sectionName, z, out missing, out covered);
            return covered;
        }

        public static void ClassifyOuter(IList<Point3> outerPolygon, IList<ExclusionStrip> existingStrips,
            double coverTol, string sectionName, double z,
            out List<RibSegment> missing, out List<RibSegment> covered)
        {
            missing = new List<RibSegment>();
            covered = new List<RibSegment>();
            // Fewer than three vertices cannot close a ring, so both lists come back empty, not
            // null.
            if (outerPolygon == null || outerPolygon.Count < 3) return;

            double tol = coverTol > Eps ? coverTol : 0.08;
            string section = string.IsNullOrEmpty(sectionName) ? "PERIM" : sectionName;
            // Separate counters, so each list is numbered 1..n with no gaps.
            int mIdx = 1, cIdx = 1;

            int n = outerPolygon.Count;
            for (int i = 0; i < n; i++)
            {
                Point3 a = outerPolygon[i];
                // The modulo wraps the last vertex to the first, so the closing edge is classified
                // too.
                Point3 b = outerPolygon[(i + 1) % n];
                Vec2 pa = a.XY, pb = b.XY;
                if ((pb - pa).Length < 1e-6) continue;

                // Endpoints take level z, not each vertex's own Z.
                var start = new Point3(pa.X, pa.Y, z, a.JointIndex);
                var end = new Point3(pb.X, pb.Y, z, b.JointIndex);
                if (IsCovered(pa, pb, existingStrips, tol))
                    covered.Add(new RibSegment(cIdx++, start, end, section));
                else
                    missing.Add(new RibSegment(mIdx++, start, end, section));
            }
        }

        public static bool IsCovered(Vec2 a, Vec2 b, IList<ExclusionStrip> strips, double tol)
        {
            if (strips == null || strips.Count == 0) return false;
            double len = (b - a).Length;
            // A zero-length edge counts as covered. ClassifyOuter already skips edges under 1e-6.
            if (len < Eps) return true;
            // Spacing is about 0.05, clamped to 8..80 intervals, so edges longer than 4 m are
            // sampled more sparsely.
            int samples = (int)Math.Ceiling(len / 0.05);
            if (samples < 8) samples = 8;
            if (samples > 80) samples = 80;
            int hits = 0, total = samples + 1;
            for (int s = 0; s <= samples; s++)
            {
                double t = (double)s / samples;
                Vec2 p = a + (b - a) * t;
                if (PointNearAnyStrip(p, strips, tol)) hits++;
            }
            return hits >= (int)Math.Ceiling(total * CoverFraction);
        }

        private static bool PointNearAnyStrip(Vec2 p, IList<ExclusionStrip> strips, double tol)
        {
            for (int i = 0; i < strips.Count; i++)
            {
                var strip = strips[i];
                if (strip == null) continue;
                // The reach is the half-width plus tol. Math.Max keeps at least tol if a
                // half-width is negative.
                double maxDist = Math.Max(tol, strip.HalfWidth + tol);
                Vec2 sa = strip.A, sb = strip.B;
                Vec2 dir = sb - sa;
                double len = dir.Length;
                // Stretches the strip by tol past each end, so samples just beyond a beam's end
                // still count. Zero-length strips are not stretched.
                if (len > Eps && tol > 0)
                {
                    Vec2 u = dir * (1.0 / len);
                    sa = strip.A - u * tol;
                    sb = strip.B + u * tol;
                }
                if (RibGeometry.DistPointToSeg(p, sa, sb) <= maxDist) return true;
            }
            return false;
        }
    }
}
