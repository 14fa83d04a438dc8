using System;
using System.Collections.Generic;
using DRADEREX.AddIns.JoistRibs.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.JoistRibs.Ams
{
    /// <summary>
    /// AMS 2.12 (SP6): collect frames lying along the slab edge as exclusion strips.
    /// A frame is treated as a boundary beam when both its end joints are close to the
    /// slab polygon boundary while the midpoint stays inside the footprint.
    /// Width is taken from the frame section profile when available.
    /// </summary>
    public static class BoundaryBeamQuery
    {
        public const double DefaultEdgeTol = 0.35;
        public const double DefaultFallbackWidth = 0.25;
        public const double MinPlanLength = 0.05;

        public static BoundaryBeamQueryResult Build(IAMSApi api, IList<Point3> polygon,
            double fallbackWidth, double edgeTol = DefaultEdgeTol)
        {
            var polys = new List<IList<Point3>>();
            if (polygon != null) polys.Add(polygon);
            return Build(api, polys, fallbackWidth, edgeTol);
        }

        public static BoundaryBeamQueryResult Build(IAMSApi api, IList<IList<Point3>> polygons,
            double fallbackWidth, double edgeTol = DefaultEdgeTol)
        {
            var result = new BoundaryBeamQueryResult();
            if (api == null || polygons == null || polygons.Count == 0) return result;

            var polys = new List<List<Vec2>>();
            double zSum = 0.0;
            int zCount = 0;
            for (int pi = 0; pi < polygons.Count; pi++)
            {
                var src = polygons[pi];
                // Null pieces and pieces with fewer than 3 points are skipped, and their Z values
                // do not count toward the mean.
                if (src == null || src.Count < 3) continue;
                var pv = new List<Vec2>(src.Count);
                for (int i = 0; i < src.Count; i++)
                {
                    pv.Add(src[i].XY);
                    zSum += src[i].Z;
                    zCount++;
                }
                polys.Add(pv);
            }
            if (polys.Count == 0) return result;

            // The reference elevation is the mean Z over every vertex of every accepted polygon.
            // Vertices split evenly between 3.0 and 3.2 give 3.1.
            double refZ = zCount > 0 ? zSum / zCount : 0.0;
            double tol = edgeTol > 0 ? edgeTol : DefaultEdgeTol;
            double fw = fallbackWidth > 1e-6 ? fallbackWidth : DefaultFallbackWidth;

            // This can be null, and then every frame gets the fallback width.
            var secApi = api as IAMSSectionApi;
            var frames = api.GetFrameList();
            if (frames == null) return result;
            result.FramesScanned = frames.Count;

            // Frame indexes already stripped are skipped, so a frame listed twice yields a single
            // strip.
            var taken = new HashSet<int>();
            for (int i = 0; i < frames.Count; i++)
            {
                var f = frames[i];
                if (f == null || taken.Contains(f.Index)) continue;
                JointData ja, jb; if (!api.TryGetJointData(f.StartJoint, out ja) || !api.TryGetJointData(f.EndJoint, out jb)) continue;
                // skip vertical walls (big Δz) — slabs are horizontal
                if (Math.Abs(ja.Z - refZ) > 1.25 && Math.Abs(jb.Z - refZ) > 1.25) continue;

                var A = new Vec2(ja.X, ja.Y);
                var B = new Vec2(jb.X, jb.Y);
                if ((B - A).Length < MinPlanLength) continue;
                if (!NearAnyBoundary(polys, A, B, tol, fw)) continue;

                double w = ResolveSectionWidth(secApi, f.Section, fw);
                double hw = 0.5 * w;
                // A section width at or below 0.0002 falls back to half the fallback width, so a
                // strip never gets zero width.
                if (hw < 0.0001) hw = 0.5 * fw;

                result.Strips.Add(new ExclusionStrip(A, B, hw, f.Index, "F" + f.Index));
                result.BoundaryFrames++;
                taken.Add(f.Index);
            }
            return result;
        }

        /// <summary>
        /// Boundary high beam = the strip sits where the slab edge is (any polygon piece),
        /// NOT wherever a frame happens to be. Detected in two equivalent ways:
        ///   • both endpoints hug a polygon edge while the centre stays inside the slab, or
        ///   • the strip's CENTRELINE lies along a polygon edge (the girder right under the
        ///     boundary even when its far side pokes a hair past it) — no pre-filter on which
        ///     piece contains it, so a girder dropped just across the centreline still strips.
        /// </summary>
        private static bool NearAnyBoundary(List<List<Vec2>> polys, Vec2 a, Vec2 b, double tol, double fallbackWidth)
        {
            var mid = new Vec2(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y));
            // The end tolerance widens the edge tolerance by half the fallback width, not the
            // frame's own section width, which is resolved only after this test passes. With the
            // defaults, 0.35 + 0.5 * 0.25 = 0.475.
            double tEnd = tol + 0.5 * fallbackWidth;   // endpoints within the real girder width
            double tMid = tEnd;                         // centre within the same tolerance
            double tMidCenter = tEnd;                   // centreline evidence
            // Each polygon is tested on its own, and a match against any one of them is enough to
            // make the frame a boundary beam.
            for (int pi = 0; pi < polys.Count; pi++)
            {
                var poly = polys[pi];
                bool aOn = RibGeometry.PointNearBoundary(poly, a, tEnd);
                bool bOn = RibGeometry.PointNearBoundary(poly, b, tEnd);
                bool midOn = RibGeometry.PointNearBoundary(poly, mid, tMid);
                bool midIn = RibGeometry.PointInPolygon(poly, mid);
                if (aOn && bOn && (midIn || midOn)) return true;   // straddling girder inside boundary
                if (midOn && (aOn || bOn)) return true;            // centre on boundary, ends near
                if (CenterlineNearAnyEdge(poly, a, b, tMidCenter)) return true; // running under the edge
            }
            return false;
        }

        /// <summary>True when the whole strip (both ends + centre) runs along one edge of
        /// this polygon — i.e. it IS that polygon's boundary member.</summary>
        private static bool CenterlineNearAnyEdge(List<Vec2> poly, Vec2 a, Vec2 b, double tol)
        {
            if (poly == null || poly.Count < 2) return false;
            var mid = new Vec2(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y));
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var A = poly[i]; var B = poly[(i + 1) % n];
                // Edges shorter than 1e-6 are skipped because they have no direction to measure
                // against. The modulo closes the polygon from the last vertex back to the first.
                if ((B - A).Length < 1e-6) continue;
                if (RibGeometry.DistPointToSeg(a, A, B) <= tol &&
                    RibGeometry.DistPointToSeg(b, A, B) <= tol &&
                    RibGeometry.DistPointToSeg(mid, A, B) <= tol) return true;
            }
            return false;
        }

        public static double ResolveSectionWidth(IAMSSectionApi secApi, int sectionId, double fallback)
        {
            if (secApi != null && sectionId >= 1)
            {
                SectionProfileInfo info;
                if (secApi.TryGetSectionProfile(sectionId, out info) && info != null)
                {
                    double w = info.Width;
                    if (w > 1e-6) return w;
                    double d = info.Depth;
                    // Depth is used only when width is not positive.
                    if (d > 1e-6 && Math.Max(w, d) > 1e-6) return Math.Max(w, d);
                }
            }
            return fallback > 1e-6 ? fallback : DefaultFallbackWidth;
        }

        public static List<ExclusionStrip> StripsFromSegments(IList<Vec2> aEnds, IList<Vec2> bEnds,
            IList<double> halfWidths)
        {
            var list = new List<ExclusionStrip>();
            if (aEnds == null || bEnds == null) return list;
            int n = Math.Min(aEnds.Count, bEnds.Count);
            for (int i = 0; i < n; i++)
            {
                // Missing or short half-width lists fall back to 0.125 for that strip. Strip ids
                // count from 1 and carry a "T" prefix.
                double hw = halfWidths != null && i < halfWidths.Count ? halfWidths[i] : 0.125;
                list.Add(new ExclusionStrip(aEnds[i], bEnds[i], hw, i + 1, "T" + (i + 1)));
            }
            return list;
        }
    }
}
