/*
 * Lays out parallel rib centerlines across a planar polygon and returns them as numbered segments.
 * Build picks a rib direction u (global X, global Y, or a chosen polygon edge, then rotated by the
 * layout angle) and steps lines along the perpendicular v at the given spacing. It clips each line
 * to the polygon with ClipLineToPolygon and, when exclusion strips are given, cuts the spans where
 * they cross strip axes. Failures come back as RibPlanResult.Error with Ok left false, not as
 * exceptions. A separate group of helpers (GrowStrips, ClipSegmentOutsideStrips,
 * ClipOneSegOutsideOneStrip) removes the parts of a segment lying within a strip's half-width; rib
 * numbering runs through a ref counter so it continues across calls.
 */
using System;
using System.Collections.Generic;

namespace DRADEREX.AddIns.JoistRibs.Engine
{

    /// <summary>
    /// Settings for a hollow-block layout; the sizes have plain defaults, while the rib plans and
    /// strip lists start null until a caller fills them.
    /// </summary>
    public sealed class HollowBlockInput
    {
        public int EdgeIndex;
        public RibDirectionMode DirectionMode;
        public double LayoutAngleDegrees;
        public bool Rotate90;
        public double Z;
        public double Spacing = 0.5;
        public double RibWidth = 0.6;
        public double BlockLength = 0.2;
        public double BlockWidth = 0.4;
        public double MinLength = 0.05;
        public double RibWidth2 = .2;
        public List<Point3> Polygon = new List<Point3>();

        public RibPlanResult RibPlan;
        public List<ExclusionStrip> ExclusionStrips;
        public List<ExclusionStrip> StiffenerStrips;

        public bool TwoWay;
        public RibPlanResult Dir2RibPlan;
    }

    /// <summary>
    /// Blocks and Warnings start as empty lists so callers can append without null checks; the
    /// three counters start at zero.
    /// </summary>
    public sealed class HollowBlockResult
    {
        public bool Ok;
        public string Error;
        public List<HollowBlock> Blocks = new List<HollowBlock>();
        public List<string> Warnings = new List<string>();
        public int SkippedBoundary;
        public int SkippedStiffener;
        public int AddedAtEnds;
    }

    /// <summary>
    /// Stateless; the only values these methods change are the ref ribIndex counters and the tally
    /// passed in.
    /// </summary>
    public static class RibGeometry
    {
        /// <summary>
        /// Shared tolerance for parameter ranges such as [0,1] and for length comparisons; the
        /// 1e-6, 1e-12 and 1e-18 thresholds are local to their own checks.
        /// </summary>
        const double Eps = 1e-9;
        /// <summary>
        /// Checks run in order and each failure returns at once with Error set; EdgeIndex is only
        /// range-checked when the direction comes from an edge.
        /// </summary>
        public static RibPlanResult Build(RibPlanInput input)
        {
            RibPlanResult res = new RibPlanResult();
            if (input == null) { res.Error = "input is null"; return res; }
            if (input.Polygon == null || input.Polygon.Count < 3)
            { res.Error = "polygon needs at least 3 points"; return res; }
            if (input.Spacing <= Eps) { res.Error = "spacing must be > 0"; return res; }

            int n = input.Polygon.Count;
            if (input.DirectionMode != RibDirectionMode.GlobalX &&
                input.DirectionMode != RibDirectionMode.GlobalY &&
                (input.EdgeIndex < 0 || input.EdgeIndex >= n))
            { res.Error = "edge index out of range"; return res; }

            // Only XY is used for the layout; every rib takes its height from input.Z.
            List<Vec2> poly = new List<Vec2>(n);
            for (int i = 0; i < n; i++) poly.Add(input.Polygon[i].XY);
            if (!IsFinitePolygon(poly)) { res.Error = "polygon has non-finite coordinates"; return res; }

            // u is the rib direction; edgeOrigin is the point the reference line passes through
            // (the bounding-box min corner in global modes, the edge's start vertex otherwise).
            Vec2 u;
            Vec2 edgeOrigin;
            if (input.DirectionMode == RibDirectionMode.GlobalX)
            {
                u = new Vec2(1.0, 0.0);
                edgeOrigin = BBoxOrigin(poly);
            }
            else if (input.DirectionMode == RibDirectionMode.GlobalY)
            {
                u = new Vec2(0.0, 1.0);
                edgeOrigin = BBoxOrigin(poly);
            }
            else
            {
                int ei = input.EdgeIndex;
                int ej = (ei + 1) % n;
                Vec2 A = poly[ei];
                Vec2 B = poly[ej];
                // Rejected here because Normalized would otherwise quietly fall back to (1,0).
                if ((B - A).Length < 1e-6) { res.Error = "chosen edge has zero length"; return res; }
                u = (B - A).Normalized();
                edgeOrigin = A;
            }
            {
                // Rotates u counterclockwise by the layout angle, e.g. u=(1,0) at 90 degrees gives
                // (0,1).
                double a = input.LayoutAngleDegrees;
                if (double.IsNaN(a) || double.IsInfinity(a))
                { res.Error = "layout angle must be finite"; return res; }
                double rad = a * Math.PI / 180.0;
                double ca = Math.Cos(rad), sa = Math.Sin(rad);
                u = new Vec2(u.X * ca - u.Y * sa, u.X * sa + u.Y * ca);
            }
            // v is u turned +90 degrees; rib lines are offset from the reference line by multiples
            // along v.
            Vec2 v = new Vec2(-u.Y, u.X);

            res.EdgeDirection = u;
            res.PerpDirection = v;

            // The reference line has offset 0; sMin and sMax give how far the polygon's vertices
            // reach along v on either side of it.
            double sRef = 0.0;
            double sMin = double.MaxValue;
            double sMax = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                double s = Vec2.Dot(poly[i] - edgeOrigin, v);
                if (s < sMin) sMin = s;
                if (s > sMax) sMax = s;
            }
            // All vertices on one line parallel to u leave no width to place ribs in.
            if (sMax - sMin < 1e-6) { res.Error = "polygon is degenerate along the perpendicular"; return res; }

            // Vertex average, not the area centroid; it only decides on which side of the
            // reference line (cSign) the polygon lies.
            Vec2 centroid = new Vec2(0.0, 0.0);
            for (int i = 0; i < n; i++) centroid += poly[i];
            centroid = centroid * (1.0 / n);
            double cSign = (Vec2.Dot(centroid - edgeOrigin, v) >= sRef) ? 1.0 : -1.0;

            double offsetStart;
            // An offset of Eps or less means the line lattice is anchored on the reference line
            // itself.
            if (input.EdgeOffset <= Eps)
            {
                offsetStart = sRef;
            }
            else
            {
                offsetStart = sRef + cSign * input.EdgeOffset;
            }

            List<double> disps = new List<double>();
            // Two extra steps each side keep the range safe against rounding; the filter below
            // drops lines outside the polygon. Example: sMin=0, sMax=2.1, offsetStart=0,
            // Spacing=0.5 gives k from -2 to 7, and only s=0.5, 1.0, 1.5, 2.0 survive.
            int kMin = (int)Math.Floor((sMin - offsetStart) / input.Spacing) - 2;
            int kMax = (int)Math.Ceiling((sMax - offsetStart) / input.Spacing) + 2;
            for (int k = kMin; k <= kMax; k++)
            {
                double s = offsetStart + k * input.Spacing;
                // A line at or past an extreme vertex would only touch the polygon, so both ends
                // are excluded.
                if (s <= sMin + Eps || s >= sMax - Eps) continue;
                if (input.EdgeOffset > Eps)
                {
                    // Drops lattice lines strictly between the reference line and the offset on
                    // the polygon's side; with EdgeOffset 0.3 and Spacing 0.2, s=0.1 is dropped
                    // and s=0.3 is kept.
                    double along = cSign * (s - sRef);
                    if (along > Eps && along + Eps < input.EdgeOffset) continue;
                }
                disps.Add(s);
            }
            disps.Sort();

            double z = input.Z;
            // Ribs are numbered from 1 in order of s, and within one line in order along u.
            int ribIndex = 1;
            List<ExclusionStrip> strips = input.ExclusionStrips;

            foreach (double s in disps)
            {
                Vec2 q = edgeOrigin + v * s;
                // A throwaway counter: the spans are rebuilt below with ribIndex, so
                // ClipLineToPolygon's own indices are discarded.
                int skip = 1;
                List<RibSegment> spans = ClipLineToPolygon(poly, q, u, z, input.MinLength,
                                                           input.SectionName, ref skip);
                // Without strips each span is copied as it is; with strips each span is cut at
                // strip axis crossings, and those cuts raise res.ClippedBoundary.
                if (strips == null || strips.Count == 0)
                {
                    for (int i = 0; i < spans.Count; i++)
                    {
                        RibSegment span = spans[i];
                        res.Ribs.Add(new RibSegment(ribIndex++, span.Start, span.End, input.SectionName));
                    }
                }
                else
                {
                    for (int i = 0; i < spans.Count; i++)
                    {
                        RibSegment span = spans[i];
                        List<RibSegment> split = SplitSegmentAtBeamCenterlines(
                            span.Start, span.End, strips, input.MinLength, input.SectionName,
                            ref ribIndex, res);
                        res.Ribs.AddRange(split);
                    }
                }
            }

            if (res.Ribs.Count == 0)
            {
                // The message depends on whether any span was cut by a strip.
                res.Error = (res.ClippedBoundary > 0)
                    ? "no ribs inside polygon (all cleared over boundary beams)"
                    : "no ribs inside polygon (check spacing / offset)";
                return res;
            }

            res.Ok = true;
            return res;
        }
        /// <summary>
        /// Any NaN or infinite coordinate fails the check.
        /// </summary>
        static bool IsFinitePolygon(List<Vec2> poly)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                if (double.IsNaN(poly[i].X) || double.IsNaN(poly[i].Y) ||
                    double.IsInfinity(poly[i].X) || double.IsInfinity(poly[i].Y))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the minimum X and Y separately, so the result need not be a vertex.
        /// </summary>
        static Vec2 BBoxOrigin(List<Vec2> poly)
        {
            double mx = double.PositiveInfinity, my = double.PositiveInfinity;
            for (int i = 0; i < poly.Count; i++)
            {
                if (poly[i].X < mx) mx = poly[i].X;
                if (poly[i].Y < my) my = poly[i].Y;
            }
            return new Vec2(mx, my);
        }

        /// <summary>
        /// Intersects the infinite line q + t*dir with every edge, sorts the crossing parameters
        /// and keeps each interval whose midpoint is inside, so a concave polygon can give several
        /// spans per line. Since dir is unit, t differences are lengths.
        /// </summary>
        public static List<RibSegment> ClipLineToPolygon(
          List<Vec2> poly, Vec2 q, Vec2 dir, double z, double minLength, string sectionName, ref int ribIndex)
        {
            List<RibSegment> result = new List<RibSegment>();

            dir = dir.Normalized();  // precondition (caller already passes unit dir)

            int n = poly.Count;
            List<double> ts = new List<double>();

            for (int i = 0; i < n; i++)
            {
                Vec2 p0 = poly[i];
                Vec2 p1 = poly[(i + 1) % n];
                double s, u;
                // Edges parallel to the line give no crossing; u inside [0,1] plus Eps means the
                // hit lies on the edge, endpoints included.
                if (TryIntersectLineSeg(q, dir, p0, p1, out s, out u))
                {
                    if (u >= -Eps && u <= 1.0 + Eps)
                        ts.Add(s);
                }
            }

            // Fewer than two crossings means the line misses or only grazes the polygon, so the
            // result is empty.
            if (ts.Count >= 2)
            {
                ts.Sort();

                // A line through a vertex hits both adjacent edges at the same t; merging values
                // within 1e-7 stops that from forming a zero-length interval.
                List<double> unique = new List<double>();
                unique.Add(ts[0]);
                for (int i = 1; i < ts.Count; i++)
                {
                    if (Math.Abs(ts[i] - unique[unique.Count - 1]) > 1e-7)
                        unique.Add(ts[i]);
                }

                for (int i = 0; i + 1 < unique.Count; i++)
                {
                    double tA = unique[i];
                    double tB = unique[i + 1];
                    double tMid = 0.5 * (tA + tB);
                    Vec2 mid = q + dir * tMid;

                    // Intervals whose midpoint is outside, such as across a concave notch, are
                    // skipped.
                    if (!PointInPolygon(poly, mid)) continue;
                    if (Math.Abs(tB - tA) < minLength) continue;

                    Vec2 pA = q + dir * tA;
                    Vec2 pB = q + dir * tB;

                    Point3 start = new Point3(pA.X, pA.Y, z, 0);
                    Point3 end = new Point3(pB.X, pB.Y, z, 0);

                    result.Add(new RibSegment(ribIndex++, start, end, sectionName));
                }
            }

            return result;
        }

        /// <summary>
        /// Solves q + s*dir = p0 + u*(p1-p0) with 2D cross products; s is measured in dir units and
        /// u is the fraction along the edge. Example: q=(0,0), dir=(1,0), p0=(2,-1), p1=(2,1) gives
        /// s=2, u=0.5. Returns false when the lines are parallel within 1e-12.
        /// </summary>
        public static bool TryIntersectLineSeg(Vec2 q, Vec2 dir, Vec2 p0, Vec2 p1, out double s, out double u)
        {
            s = 0; u = 0;
            Vec2 d = p1 - p0;
            double denom = Vec2.Cross(dir, d);
            if (Math.Abs(denom) < 1e-12) return false;
            Vec2 w = p0 - q;
            s = Vec2.Cross(w, d) / denom;
            u = Vec2.Cross(w, dir) / denom;
            return true;
        }
        /// <summary>
        /// Projects p onto the segment and clamps t to [0,1], so points beyond an end are measured
        /// to that endpoint; a zero-length segment falls back to point distance.
        /// </summary>
        public static double DistPointToSeg(Vec2 p, Vec2 a, Vec2 b)
        {
            Vec2 ab = b - a;
            double ab2 = ab.X * ab.X + ab.Y * ab.Y;
            if (ab2 < 1e-18) return (p - a).Length;
            double t = Vec2.Dot(p - a, ab) / ab2;
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
            Vec2 c = a + ab * t;
            return (p - c).Length;
        }

        /// <summary>Is point p within `tol` of any edge of the polygon.</summary>
        public static bool PointNearBoundary(List<Vec2> poly, Vec2 p, double tol)
        {
            // The closing edge from the last vertex back to the first is included.
            if (poly == null || poly.Count < 2) return false;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                Vec2 a = poly[i];
                Vec2 b = poly[(i + 1) % n];
                if (DistPointToSeg(p, a, b) <= tol) return true;
            }
            return false;
        }

        /// <summary>
        /// Tests closed segments with Eps slack; in the collinear case c and d are projected onto
        /// ab and the result is whether [t0,t1] overlaps [0,1].
        /// </summary>
        public static bool SegmentsIntersect(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        {
            Vec2 r = b - a;
            Vec2 s = d - c;
            double denom = Vec2.Cross(r, s);

            Vec2 ca = c - a;
            if (Math.Abs(denom) < 1e-12)
            {
                if (Math.Abs(Vec2.Cross(ca, r)) > Eps) return false;   // parallel, off-line
                double rr = Vec2.Dot(r, r);
                // When ab is a point, the test becomes whether a lies on cd.
                if (rr < 1e-18) { return DistPointToSeg(a, c, d) < Eps; }
                double t0 = Vec2.Dot(c - a, r) / rr;
                double t1 = Vec2.Dot(d - a, r) / rr;
                if (t0 > t1) { double tmp = t0; t0 = t1; t1 = tmp; }
                return (t1 >= -Eps && t0 <= 1.0 + Eps);
            }

            // t runs along ab and u along cd; both must lie in [0,1] within Eps.
            double t = Vec2.Cross(ca, s) / denom;
            double u = Vec2.Cross(ca, r) / denom;
            return (t >= -Eps && t <= 1.0 + Eps && u >= -Eps && u <= 1.0 + Eps);
        }

        /// <summary>
        /// Split a candidate rib span at the XY centerlines of any exclusion
        /// strip it crosses. Sub-segments not shorter than minLength become
        /// new RibSegments.
        /// </summary>
        public static List<RibSegment> SplitSegmentAtBeamCenterlines(
            Point3 start, Point3 end, IList<ExclusionStrip> strips,
            double minLength, string sectionName, ref int ribIndex, RibPlanResult tally)
        {
            List<RibSegment> result = new List<RibSegment>();
            if (start == null || end == null) return result;

            Vec2 a = start.XY;
            Vec2 b = end.XY;
            double z = start.Z;
            Vec2 d = b - a;
            if (d.X * d.X + d.Y * d.Y < 1e-18) return result;  // degenerate

            // Seeding 0 and 1 means a span with no crossings still comes back as one piece.
            List<double> cuts = new List<double>();
            cuts.Add(0.0);
            cuts.Add(1.0);
            bool clipped = false;
            if (strips != null)
            {
                for (int i = 0; i < strips.Count; i++)
                {
                    ExclusionStrip strip = strips[i];
                    if (strip == null) continue;
                    double s, u;
                    // Only the strip axis A-B is tested and HalfWidth is ignored, so the span is
                    // cut at the centerline, not trimmed by the strip's width.
                    if (!TryIntersectSegSeg(a, b, strip.A, strip.B, out s, out u)) continue;
                    if (u < -Eps || u > 1.0 + Eps) continue;        // not on the strip axis segment
                    // A crossing at either end of the span does not split it.
                    if (s <= Eps || s >= 1.0 - Eps) continue;          // touches only an end
                    cuts.Add(Math.Max(0.0, Math.Min(1.0, s)));
                    clipped = true;
                }
            }
            cuts.Sort();

            List<double> unique = new List<double>();
            for (int i = 0; i < cuts.Count; i++)
            {
                // Merging cuts within 1e-8 keeps two strips crossing at the same point from making
                // a zero-length piece.
                if (unique.Count == 0 || Math.Abs(cuts[i] - unique[unique.Count - 1]) > 1e-8)
                    unique.Add(cuts[i]);
            }

            for (int i = 0; i + 1 < unique.Count; i++)
            {
                double t0 = unique[i];
                double t1 = unique[i + 1];
                Vec2 pA = a + d * t0;
                Vec2 pB = a + d * t1;
                // Eps slack lets a piece exactly minLength long survive rounding.
                if ((pB - pA).Length + Eps < minLength) continue;

                Point3 newStart = new Point3(pA.X, pA.Y, z, 0);
                Point3 newEnd = new Point3(pB.X, pB.Y, z, 0);
                result.Add(new RibSegment(ribIndex++, newStart, newEnd, sectionName));
            }
            // Counts spans, not cuts: a span crossed by two strips at s=0.3 and 0.6 gives three
            // pieces but raises ClippedBoundary by one.
            if (tally != null && clipped) tally.ClippedBoundary++;
            return result;
        }

        /// <summary>
        /// Same algebra as TryIntersectLineSeg, but r=b-a is not normalized, so s is a fraction of
        /// ab (0 at a, 1 at b) and not a distance.
        /// </summary>
        public static bool TryIntersectSegSeg(Vec2 a, Vec2 b, Vec2 c, Vec2 d, out double s, out double u)
        {
            s = 0; u = 0;
            Vec2 r = b - a;
            Vec2 ss = d - c;
            double denom = Vec2.Cross(r, ss);
            if (Math.Abs(denom) < 1e-12) return false;
            Vec2 w = c - a;
            s = Vec2.Cross(w, ss) / denom;
            u = Vec2.Cross(w, r) / denom;
            return true;
        }

        /// <summary>
        /// Returns new strip objects with HalfWidth raised by the clearance; a negative clearance
        /// counts as 0, null entries are dropped, and null or empty input gives null instead of an
        /// empty list.
        /// </summary>
        public static List<ExclusionStrip> GrowStrips(IList<ExclusionStrip> strips, double extraClearance)
        {
            if (strips == null || strips.Count == 0) return null;
            double extra = (extraClearance > 0.0) ? extraClearance : 0.0;

            List<ExclusionStrip> grown = new List<ExclusionStrip>(strips.Count);
            for (int i = 0; i < strips.Count; i++)
            {
                ExclusionStrip s = strips[i];
                if (s == null) continue;
                grown.Add(new ExclusionStrip(s.A, s.B, s.HalfWidth + extra, s.FrameIndex, s.Tag));
            }
            return grown;
        }

        /// <summary>
        /// Clips the pieces against each strip in turn, so after strip k only parts outside strips
        /// 0..k remain. Pieces shorter than minLength are then dropped.
        /// </summary>
        public static List<RibSegment> ClipSegmentOutsideStrips(
            Point3 start, Point3 end, IList<ExclusionStrip> strips,
            double minLength, string sectionName, ref int ribIndex, RibPlanResult tally)
        {
            List<RibSegment> result = new List<RibSegment>();
            if (start == null || end == null) return result;

            Vec2 p0 = start.XY;
            Vec2 p1 = end.XY;
            double z = start.Z;

            List<Vec2[]> pieces = new List<Vec2[]>();
            pieces.Add(new Vec2[] { p0, p1 });

            if (strips != null)
            {
                for (int si = 0; si < strips.Count; si++)
                {
                    ExclusionStrip strip = strips[si];
                    if (strip == null) continue;

                    List<Vec2[]> next = new List<Vec2[]>();
                    for (int pi = 0; pi < pieces.Count; pi++)
                    {
                        List<Vec2[]> clipped = ClipOneSegOutsideOneStrip(
                            pieces[pi][0], pieces[pi][1], strip);
                        next.AddRange(clipped);
                    }
                    pieces = next;
                }
            }

            double inLength = (p1 - p0).Length;
            double outLength = 0.0;

            for (int i = 0; i < pieces.Count; i++)
            {
                Vec2 a = pieces[i][0];
                Vec2 b = pieces[i][1];
                double len = (b - a).Length;
                if (len + Eps < minLength) continue;
                outLength += len;
                result.Add(new RibSegment(ribIndex++,
                    new Point3(a.X, a.Y, z, 0),
                    new Point3(b.X, b.Y, z, 0),
                    sectionName));
            }

            // The kept length is compared with the input length, so dropping a piece below
            // minLength also raises the tally, once per call.
            if (tally != null && outLength + 1e-6 < inLength)
                tally.ClippedBoundary++;

            return result;
        }
        /// <summary>
        /// A strip is every point within HalfWidth of segment A-B, a shape with rounded ends; a
        /// negative HalfWidth counts as 0.
        /// </summary>
        public static bool PointInStrip(Vec2 p, ExclusionStrip strip)
        {
            if (strip == null) return false;
            double hw = strip.HalfWidth;
            if (hw < 0.0) hw = 0.0;
            return DistPointToSeg(p, strip.A, strip.B) <= hw + Eps;
        }

        /// <summary>
        /// Clip segment [a,b] against ONE strip: return only the sub-pieces
        /// lying outside it.
        ///
        /// Cut parameters come from the intersections of the segment with the
        /// four edges of the strip rectangle and, when the segment may touch
        /// the strip, from sampling the segment and bisecting each in/out
        /// transition. Each resulting sub-interval is kept if its midpoint
        /// lies outside the strip.
        /// </summary>
        public static List<Vec2[]> ClipOneSegOutsideOneStrip(Vec2 a, Vec2 b, ExclusionStrip strip)
        {
            List<Vec2[]> outside = new List<Vec2[]>();
            // With no strip the whole segment is outside.
            if (strip == null) { outside.Add(new Vec2[] { a, b }); return outside; }

            bool aIn = PointInStrip(a, strip);
            bool bIn = PointInStrip(b, strip);

            List<Vec2> rect = BuildStripRectangle(strip);

            List<double> cuts = new List<double>();
            cuts.Add(0.0);
            cuts.Add(1.0);

            Vec2 ab = b - a;
            // A zero-length segment is kept only if its point is outside the strip.
            if (ab.X * ab.X + ab.Y * ab.Y < 1e-18)
            {
                if (!aIn) outside.Add(new Vec2[] { a, b });
                return outside;
            }

            // Crossings with the rectangle's four edges are only candidate cuts; the midpoint test
            // below decides which pieces are kept.
            for (int i = 0; i < 4; i++)
            {
                Vec2 p0 = rect[i];
                Vec2 p1 = rect[(i + 1) % 4];
                Vec2 ed = p1 - p0;

                double denom = Vec2.Cross(ab, ed);
                if (Math.Abs(denom) < 1e-12) continue;

                Vec2 w = p0 - a;
                double t = Vec2.Cross(w, ed) / denom;
                double u = Vec2.Cross(w, ab) / denom;

                if (t < -Eps || t > 1.0 + Eps) continue;
                if (u < -Eps || u > 1.0 + Eps) continue;

                cuts.Add(Math.Max(0.0, Math.Min(1.0, t)));
            }

            // The fast path applies only when both ends are outside; SegmentMayHitStrip can still
            // force sampling, and sampling always runs when either end is inside.
            bool fastPath = (aIn == bIn) && !aIn && !bIn;
            if (fastPath)
            {
                if (SegmentMayHitStrip(a, b, strip))
                    fastPath = false;
            }

            if (!fastPath)
            {
                // 32 samples; each in/out change is bisected 24 times, narrowing the cut to about
                // (1/32)/2^24, roughly 1.9e-9 of the segment.
                const int N = 32;
                for (int i = 1; i < N; i++)
                {
                    double t0 = (i - 1) / (double)N;
                    double t1 = i / (double)N;
                    Vec2 p0 = a + ab * t0;
                    Vec2 p1 = a + ab * t1;

                    bool in0 = PointInStrip(p0, strip);
                    bool in1 = PointInStrip(p1, strip);
                    if (in0 == in1) continue;

                    double lo = t0, hi = t1;
                    for (int it = 0; it < 24; it++)
                    {
                        double m = 0.5 * (lo + hi);
                        bool inM = PointInStrip(a + ab * m, strip);
                        // lo always keeps in0's state and hi the opposite, so the midpoint of the
                        // final bracket lies on the boundary.
                        if (inM == in0) lo = m; else hi = m;
                    }
                    cuts.Add(0.5 * (lo + hi));
                }
            }

            cuts.Sort();
            List<double> unique = new List<double>();
            for (int i = 0; i < cuts.Count; i++)
            {
                if (unique.Count == 0 ||
                    Math.Abs(cuts[i] - unique[unique.Count - 1]) > 1e-8)
                    unique.Add(cuts[i]);
            }

            for (int i = 0; i + 1 < unique.Count; i++)
            {
                double t0 = unique[i];
                double t1 = unique[i + 1];
                // Skips slivers left over after merging.
                if (t1 - t0 < 1e-10) continue;

                Vec2 mid = a + ab * (0.5 * (t0 + t1));
                if (!PointInStrip(mid, strip))
                    outside.Add(new Vec2[] { a + ab * t0, a + ab * t1 });
            }
            return outside;
        }

        /// <summary>
        /// Conservative test that returns false only when the segment is surely clear. The last
        /// check works because every point of the segment lies within half its length of the
        /// midpoint.
        /// </summary>
        static bool SegmentMayHitStrip(Vec2 a, Vec2 b, ExclusionStrip strip)
        {
            double hw = strip.HalfWidth;
            if (hw < 0.0) hw = 0.0;

            if (DistPointToSeg(a, strip.A, strip.B) <= hw + Eps) return true;
            if (DistPointToSeg(b, strip.A, strip.B) <= hw + Eps) return true;
            if (SegmentsIntersect(a, b, strip.A, strip.B)) return true;

            Vec2 mid = new Vec2(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y));
            if (DistPointToSeg(mid, strip.A, strip.B) <= hw + (b - a).Length * 0.5 + Eps)
                return true;

            return false;
        }

        /// <summary>
        /// Corners are listed in order around the rectangle; it runs hw past each end and hw to
        /// either side of the axis, so it encloses the rounded strip. Example: A=(0,0), B=(4,0),
        /// hw=1 gives (-1,-1), (5,-1), (5,1), (-1,1).
        /// </summary>
        public static List<Vec2> BuildStripRectangle(ExclusionStrip strip)
        {
            Vec2 a = strip.A;
            Vec2 b = strip.B;
            Vec2 axis = b - a;
            double L = axis.Length;
            // A zero-length axis falls back to direction (1,0), giving a square of side 2*hw.
            Vec2 u = (L > 1e-12)
                ? new Vec2(axis.X / L, axis.Y / L)
                : new Vec2(1.0, 0.0);
            Vec2 v = new Vec2(-u.Y, u.X);

            double hw = strip.HalfWidth;
            if (hw < 0.0) hw = 0.0;

            Vec2 aL = a - u * hw;
            Vec2 bR = b + u * hw;
            Vec2 aShift = v * hw;

            List<Vec2> r = new List<Vec2>();
            r.Add(aL - aShift);
            r.Add(bR - aShift);
            r.Add(bR + aShift);
            r.Add(aL + aShift);
            return r;
        }

        /// <summary>
        /// Even-odd ray cast toward +X; the result flips once for each crossing edge.
        /// </summary>
        public static bool PointInPolygon(List<Vec2> poly, Vec2 p)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vec2 pi = poly[i];
                Vec2 pj = poly[j];
                // skip horizontal segments to avoid div-by-zero
                if (Math.Abs(pj.Y - pi.Y) < 1e-15) continue;
                // An edge counts when it straddles p.Y, with one end strictly above and one not,
                // and crosses to the right of p.
                if (((pi.Y > p.Y) != (pj.Y > p.Y)) &&
                    (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X))
                    inside = !inside;
            }
            return inside;
        }
    }

    /// <summary>
    /// Value type; scaling is only written as vector * scalar, and Cross gives the z of the 3D
    /// cross product, which is positive when b lies counterclockwise from a.
    /// </summary>
    public struct Vec2
    {
        public double X, Y;
        public Vec2(double x, double y) { X = x; Y = y; }

        public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.X + b.X, a.Y + b.Y); }
        public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.X - b.X, a.Y - b.Y); }
        public static Vec2 operator *(Vec2 a, double s) { return new Vec2(a.X * s, a.Y * s); }
        public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
        public Vec2 Normalized()
        {
            double l = Length;
            // Near-zero vectors become (1,0) instead of NaN.
            if (l < 1e-12) return new Vec2(1, 0);
            return new Vec2(X / l, Y / l);
        }
        public static double Dot(Vec2 a, Vec2 b) { return a.X * b.X + a.Y * b.Y; }
        public static double Cross(Vec2 a, Vec2 b) { return a.X * b.Y - a.Y * b.X; }
    }

    /// <summary>
    /// Reference type, so a RibSegment holds the same Point3 objects it was given; XY drops Z.
    /// </summary>
    public sealed class Point3
    {
        public double X, Y, Z;
        public int JointIndex;
        public Point3(double x, double y, double z, int jointIndex = 0)
        { X = x; Y = y; Z = z; JointIndex = jointIndex; }
        public Vec2 XY { get { return new Vec2(X, Y); } }
    }

    /// <summary>
    /// Length is computed once from the 3D endpoints in the constructor and is not updated if Start
    /// or End are changed later.
    /// </summary>
    public sealed class RibSegment
    {
        public int Index;
        public Point3 Start, End;
        public double Length;
        public string SectionName;
        public RibSegment(int index, Point3 start, Point3 end, string sectionName)
        {
            Index = index;
            Start = start; End = end;
            SectionName = sectionName;
            double dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
            Length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>
    /// Build reads Polygon, DirectionMode, EdgeIndex, LayoutAngleDegrees, Spacing, EdgeOffset, Z,
    /// MinLength, SectionName and ExclusionStrips.
    /// </summary>
    public sealed class RibPlanInput
    {
        public int EdgeIndex;
        public RibDirectionMode DirectionMode;
        public List<Point3> Polygon = new List<Point3>();
        /// <summary>
        /// Distance from the reference line to the first rib; Eps or less means no offset.
        /// </summary>
        public double EdgeOffset;
        public double Spacing = 0.5;
        public double LayoutAngleDegrees;
        public double Z;
        public int ExistingSectionIndex;
        public double MinLength = .05;

        public SectionSourceKind SectionSource = SectionSourceKind.CreateRect;
        public double RectDepth = 0.2;
        public double RectWidth = 0.1;
        public string LibraryName = "";
        public string LibrarySectionName = "";
        public string SectionName = "RIB200x600";

        public string GroupName = "JoistRibs";
        public List<string> ExtraGroups = new List<string>();

        public List<string> SlabGroups = new List<string>();
        public List<int> SlabShells = new List<int>();
        public double JointTolerance = 0.01;

        public double RibWidth = 0.6;

        public List<ExclusionStrip> ExclusionStrips;
    }

    /// <summary>
    /// ClippedBoundary counts spans cut or clipped by strips; EdgeDirection and PerpDirection are
    /// set as soon as the direction is resolved, even if Build fails later.
    /// </summary>
    public sealed class RibPlanResult
    {
        public int ClippedBoundary = 0;

        public bool Ok;
        public string Error;
        public List<RibSegment> Ribs = new List<RibSegment>();

        public Vec2 EdgeDirection;
        public Vec2 PerpDirection;

        public List<string> Warnings = new List<string>();
    }
}
