/*
 * Tests ribs, stiffeners and direction-2 ribs as segments, and hollow blocks as quads, against an
 * axis-aligned marquee rectangle, collecting the list index of every hit. All bounds are
 * inclusive, and any touch or overlap counts as a hit, not only full containment. The two shorter
 * CollectMarqueeHits overloads forward to the full one with null for the lists they lack. A null
 * input list or a null output collection skips that category.
 */
using System;
using System.Collections.Generic;

namespace DRADEREX.AddIns.JoistRibs.Engine
{
    /// <summary>
    /// Geometry for marquee selection (AABB / Windows and Crossing). This class is pure geometry.
    /// </summary>
    public static class SelectionGeometry
    {
        /// <summary>
        /// Inclusive, so a point exactly on the rectangle's edge is inside. Expects min &lt;= max;
        /// swapped bounds contain no point.
        /// </summary>
        public static bool PointInAabb(double x, double y, double minX, double minY, double maxX, double maxY)
        {
            return x >= minX && x <= maxX && y >= minY && y <= maxY;
        }

        public static bool SegmentIntersectsAabb(double ax, double ay, double bx, double by,
            double minX, double minY, double maxX, double maxY)
        {
            // Either endpoint inside is an immediate hit.
            if (PointInAabb(ax, ay, minX, minY, maxX, maxY)) return true;
            if (PointInAabb(bx, by, minX, minY, maxX, maxY)) return true;

            double sMinX = Math.Min(ax, bx), sMaxX = Math.Max(ax, bx);
            double sMinY = Math.Min(ay, by), sMaxY = Math.Max(ay, by);
            // Quick reject when the segment's own bounding box is disjoint from the rectangle.
            if (sMaxX < minX || sMinX > maxX || sMaxY < minY || sMinY > maxY) return false;

            var p0 = new Vec2(ax, ay);
            var p1 = new Vec2(bx, by);
            // Both endpoints are outside but the segment may pass through. For example,
            // (-1,0.5)-(2,0.5) against the box 0..1 has no endpoint inside, yet crosses the left
            // side at x=0, so it hits.
            if (RibGeometry.SegmentsIntersect(p0, p1, new Vec2(minX, minY), new Vec2(maxX, minY))) return true;
            if (RibGeometry.SegmentsIntersect(p0, p1, new Vec2(minX, maxY), new Vec2(maxX, maxY))) return true;
            if (RibGeometry.SegmentsIntersect(p0, p1, new Vec2(minX, minY), new Vec2(minX, maxY))) return true;
            if (RibGeometry.SegmentsIntersect(p0, p1, new Vec2(maxX, minY), new Vec2(maxX, maxY))) return true;
            return false;
        }

        public static bool QuadIntersectsAabb(Vec2 v0, Vec2 v1, Vec2 v2, Vec2 v3,
            double minX, double minY, double maxX, double maxY)
        {
            // Any quad corner inside the rectangle is a hit.
            if (PointInAabb(v0.X, v0.Y, minX, minY, maxX, maxY)) return true;
            if (PointInAabb(v1.X, v1.Y, minX, minY, maxX, maxY)) return true;
            if (PointInAabb(v2.X, v2.Y, minX, minY, maxX, maxY)) return true;
            if (PointInAabb(v3.X, v3.Y, minX, minY, maxX, maxY)) return true;

            // Catches a marquee lying wholly inside a large block, where no quad corner is inside
            // the box and no edge crosses it.
            var pts = new List<Vec2> { v0, v1, v2, v3 };
            if (RibGeometry.PointInPolygon(pts, new Vec2(minX, minY))) return true;
            if (RibGeometry.PointInPolygon(pts, new Vec2(maxX, minY))) return true;
            if (RibGeometry.PointInPolygon(pts, new Vec2(maxX, maxY))) return true;
            if (RibGeometry.PointInPolygon(pts, new Vec2(minX, maxY))) return true;

            // Remaining case is edges crossing with no corner of either shape inside, as in a
            // cross-shaped overlap. The last edge wraps from v3 back to v0.
            if (SegmentIntersectsAabb(v0.X, v0.Y, v1.X, v1.Y, minX, minY, maxX, maxY)) return true;
            if (SegmentIntersectsAabb(v1.X, v1.Y, v2.X, v2.Y, minX, minY, maxX, maxY)) return true;
            if (SegmentIntersectsAabb(v2.X, v2.Y, v3.X, v3.Y, minX, minY, maxX, maxY)) return true;
            if (SegmentIntersectsAabb(v3.X, v3.Y, v0.X, v0.Y, minX, minY, maxX, maxY)) return true;
            return false;
        }

        /// <summary>
        /// Hit indices for primary ribs (segments) and hollow blocks (quad corner polygon).
        /// </summary>
        public static void CollectMarqueeHits(IList<RibSegment> ribs, IList<HollowBlock> blocks,
            double minX, double minY, double maxX, double maxY,
            ICollection<int> ribHits, ICollection<int> hollowHits)
        {
            CollectMarqueeHits(ribs, blocks, null, minX, minY, maxX, maxY, ribHits, hollowHits, null);
        }

        /// <summary>
        /// Extended marquee hit test: primary ribs, hollow blocks and stiffeners.
        /// AABB criteria are identical for all three.
        /// </summary>
        public static void CollectMarqueeHits(IList<RibSegment> ribs, IList<HollowBlock> blocks,
            IList<RibSegment> stiffeners,
            double minX, double minY, double maxX, double maxY,
            ICollection<int> ribHits, ICollection<int> hollowHits, ICollection<int> stiffenerHits)
        {
            CollectMarqueeHits(ribs, blocks, stiffeners, null, minX, minY, maxX, maxY,
                ribHits, hollowHits, stiffenerHits, null);
        }

        /// <summary>
        /// Each category is tested independently with the same rectangle. Reported indices are
        /// positions in the input lists, so skipped entries leave gaps. The output collections are
        /// not cleared; hits are appended.
        /// </summary>
        public static void CollectMarqueeHits(IList<RibSegment> ribs, IList<HollowBlock> blocks,
            IList<RibSegment> stiffeners, IList<RibSegment> dir2Ribs,
            double minX, double minY, double maxX, double maxY,
            ICollection<int> ribHits, ICollection<int> hollowHits, ICollection<int> stiffenerHits,
            ICollection<int> dir2Hits)
        {
            if (ribHits != null && ribs != null)
            {
                for (int i = 0; i < ribs.Count; i++)
                {
                    RibSegment r = ribs[i];
                    // A null rib or endpoint is skipped and its index is never reported.
                    if (r == null || r.Start == null || r.End == null) continue;
                    if (SegmentIntersectsAabb(r.Start.X, r.Start.Y, r.End.X, r.End.Y,
                            minX, minY, maxX, maxY))
                        ribHits.Add(i);
                }
            }

            if (hollowHits != null && blocks != null)
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    HollowBlock b = blocks[i];
                    // Only the first four corners are used. Blocks with fewer corners, or a null
                    // among those four, are skipped.
                    if (b == null || b.Corners == null || b.Corners.Length < 4) continue;
                    if (b.Corners[0] == null || b.Corners[1] == null ||
                        b.Corners[2] == null || b.Corners[3] == null) continue;
                    // Only the XY projection is tested; Z is ignored.
                    Vec2 v0 = b.Corners[0].XY;
                    Vec2 v1 = b.Corners[1].XY;
                    Vec2 v2 = b.Corners[2].XY;
                    Vec2 v3 = b.Corners[3].XY;
                    if (QuadIntersectsAabb(v0, v1, v2, v3, minX, minY, maxX, maxY))
                        hollowHits.Add(i);
                }
            }

            // Stiffeners use the same segment test as primary ribs.
            if (stiffenerHits != null && stiffeners != null)
            {
                for (int i = 0; i < stiffeners.Count; i++)
                {
                    RibSegment stf = stiffeners[i];
                    if (stf == null || stf.Start == null || stf.End == null) continue;
                    if (SegmentIntersectsAabb(stf.Start.X, stf.Start.Y, stf.End.X, stf.End.Y,
                            minX, minY, maxX, maxY))
                        stiffenerHits.Add(i);
                }
            }

            // Direction-2 ribs use the same segment test as primary ribs.
            if (dir2Hits != null && dir2Ribs != null)
            {
                for (int i = 0; i < dir2Ribs.Count; i++)
                {
                    RibSegment r = dir2Ribs[i];
                    if (r == null || r.Start == null || r.End == null) continue;
                    if (SegmentIntersectsAabb(r.Start.X, r.Start.Y, r.End.X, r.End.Y,
                            minX, minY, maxX, maxY))
                        dir2Hits.Add(i);
                }
            }
        }
    }
}
