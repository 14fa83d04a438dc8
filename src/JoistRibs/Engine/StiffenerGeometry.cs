using System;
using System.Collections.Generic;

namespace DRADEREX.AddIns.JoistRibs.Engine
{
    /// <summary>
    /// Geometry for perpendicular mid-span stiffener ribs (beams perpendicular to the
    /// roof ribs, crossing at their mid-point). Clips the line through the longest main
    /// rib's midpoint along the perpendicular direction to the slab, then splits it at
    /// beam centerlines like any main rib.
    /// </summary>
    public static class StiffenerGeometry
    {
        /// <summary>Minimum length of a main rib (along the main ribs' own direction) to
        /// host a stiffener. Shorter main ribs are ignored when choosing the anchor.
        /// This filter looks at the main ribs' own length, NOT at the stiffener line's
        /// (perpendicular) span.</summary>
        public const double MinMainRibLength = 6.0;

        /// <param name="mainRibs">Already beam-split main ribs (final positions). May be empty.</param>
        /// <param name="polygon">Slab ring (3+ points).</param>
        /// <param name="perpDirection">Roof direction rotated 90 deg (left/right symmetric).</param>
        /// <param name="z">Shell level.</param>
        /// <param name="minLength">Minimum stiffener segment length; shorter pieces are dropped.</param>
        /// <param name="sectionName">Shared section name (e.g. "RIB200x600").</param>
        /// <param name="strips">Beam exclusion strips for gap-split; pass null/empty to skip splitting.</param>
        public static List<RibSegment> Build(IList<RibSegment> mainRibs, IList<Point3> polygon,
            Vec2 perpDirection, double z, double minLength, string sectionName,
            IList<ExclusionStrip> strips)
        {
            // An offset of zero places the stiffener through the anchor's midpoint.
            return Build(mainRibs, polygon, perpDirection, z, minLength, sectionName, strips, 0);
        }

        /// <summary>Move the perpendicular stiffener rib along its roof-ribs axis
        /// without changing its perpendicular span.</summary>
        public static List<RibSegment> Build(IList<RibSegment> mainRibs, IList<Point3> polygon,
            Vec2 perpDirection, double z, double minLength, string sectionName,
            IList<ExclusionStrip> strips, double offsetAlongMain)
        {
            // The result is empty when there are no main ribs, the polygon has under 3 points, no
            // rib is long enough, the direction is zero, or clipping leaves nothing.
            var result = new List<RibSegment>();
            if (mainRibs == null || mainRibs.Count == 0) return result;
            if (polygon == null || polygon.Count < 3) return result;

            // Anchor at the midpoint of the longest main rib.
            RibSegment anchor = null;
            for (int i = 0; i < mainRibs.Count; i++)
            {
                var rib = mainRibs[i];
                if (rib == null || rib.Start == null || rib.End == null) continue;
                // Only ribs strictly longer than MinMainRibLength count, so a rib of exactly 6.0
                // is ignored. On ties the first longest rib is kept.
                if (rib.Length <= MinMainRibLength) continue;
                if (anchor == null || rib.Length > anchor.Length) anchor = rib;
            }
            if (anchor == null) return result;

            Vec2 mid = new Vec2(0.5 * (anchor.Start.X + anchor.End.X),
                                0.5 * (anchor.Start.Y + anchor.End.Y));
            // A positive offset moves the line from the anchor's Start toward its End.
            Vec2 mainAxis = (anchor.End.XY - anchor.Start.XY).Normalized();
            // Example: with mid (10, 0), axis (0, 1) and offset 1.5, the line passes through (10,
            // 1.5).
            if (Math.Abs(offsetAlongMain) > 1e-12) mid += mainAxis * offsetAlongMain;
            Vec2 d = perpDirection.Normalized();
            if (d.Length < 1e-12) return result;

            var ring = new List<Vec2>(polygon.Count);
            for (int i = 0; i < polygon.Count; i++) ring.Add(polygon[i].XY);

            string section = string.IsNullOrEmpty(sectionName) ? "RIB200x600" : sectionName;
            // A minimum length that is not positive falls back to 0.05.
            double minLen = minLength > 0.0 ? minLength : 0.05;
            // Index is per-component inside ClipLineToPolygon; pieces are renumbered below.
            int idx = 1;
            var clipped = RibGeometry.ClipLineToPolygon(ring, mid, d, z, minLen, section, ref idx);
            if (clipped == null || clipped.Count == 0) return result;

            // Both branches renumber the output from 1, replacing the indices set during clipping.
            int splitIdx = 1;
            if (strips == null || strips.Count == 0)
            {
                for (int i = 0; i < clipped.Count; i++)
                {
                    var seg = clipped[i];
                    result.Add(new RibSegment(splitIdx++, seg.Start, seg.End, section));
                }
                return result;
            }

            for (int i = 0; i < clipped.Count; i++)
            {
                var seg = clipped[i];
                // Reuse the same beam-splitting pipeline used for main ribs; perpendicular
                // stiffeners usually cross beams at right angles.
                var pieces = RibGeometry.SplitSegmentAtBeamCenterlines(seg.Start, seg.End,
                    strips, minLen, section, ref splitIdx, null);
                result.AddRange(pieces);
            }
            return result;
        }
    }
}
