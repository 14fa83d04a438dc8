/*
 * Lays out rectangular hollow blocks in plan between parallel rib lines inside a polygon outline.
 * Build checks the input and takes the supplied rib plan, or one from RibGeometry.Build. It
 * reduces each rib to a station across the ribs, then tiles each bay between neighbouring stations
 * with blocks laid along the ribs, dropping candidates that leave the outline or touch a boundary
 * strip. With stiffener strips, blocks touching a stiffener are removed, the rest are packed
 * against the stiffener faces in place, and TryAddEndHollowsAfterAbut fills leftover room at the
 * run ends. BuildTwoWayGrid tiles the cells between two rib families. All positions are
 * projections onto the unit rib direction and its perpendicular, measured from one shared origin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DRADEREX.AddIns.JoistRibs.Engine
{
    public static class HollowBlockGeometry
    {
        /// <summary>
        /// Tolerance for length and position comparisons: a value within Eps of a limit counts as
        /// meeting it. For example, a bay whose clear width falls short of W by less than 1e-9
        /// still takes blocks.
        /// </summary>
        private const double Eps = 1e-9;
        /// <summary>
        /// Tolerance for treating two block starts along the rib direction as one column in the
        /// abutting pass. It is far coarser than Eps, so small drift in recomputed centres does not
        /// split a column.
        /// </summary>
        private const double StationTol = 1e-4;

        /// <summary>
        /// Sets Ok only when at least one block is placed. Every failure returns early with Error
        /// set and without setting Ok. Bays too narrow for the block width add to Warnings instead
        /// of failing.
        /// </summary>
        public static HollowBlockResult Build(HollowBlockInput input)
        {
            HollowBlockResult result = new HollowBlockResult();
            if (input == null)
            {
                result.Error = "input is null";
                return result;
            }
            if (input.Polygon == null || input.Polygon.Count < 3)
            {
                result.Error = "polygon needs at least 3 points";
                return result;
            }
            // NaN compares false with Eps, so a NaN size passes this test and is caught by the
            // finite check below. A positive infinity also passes here and is rejected there.
            if (input.BlockLength <= Eps || input.BlockWidth <= Eps)
            {
                result.Error = "block length and width must be > 0";
                return result;
            }
            if (double.IsNaN(input.BlockLength) || double.IsInfinity(input.BlockLength)
                || double.IsNaN(input.BlockWidth) || double.IsInfinity(input.BlockWidth))
            {
                result.Error = "block size must be finite";
                return result;
            }

            // The two-way path uses both supplied rib plans as given and skips the rib-plan
            // rebuild below.
            if (input.TwoWay)
                return BuildTwoWayGrid(input);

            RibPlanResult rp = input.RibPlan;
            // A missing, failed or empty rib plan is rebuilt from the same polygon and layout
            // settings, so a caller may pass only the geometry.
            if (rp == null || !rp.Ok || rp.Ribs == null || rp.Ribs.Count == 0)
            {
                rp = RibGeometry.Build(new RibPlanInput
                {
                    Polygon = input.Polygon,
                    EdgeIndex = input.EdgeIndex,
                    DirectionMode = input.DirectionMode,
                    Spacing = input.Spacing,
                    LayoutAngleDegrees = input.LayoutAngleDegrees,
                    Z = input.Z,
                    MinLength = input.MinLength
                });
            }
            // Blocks sit between ribs, so fewer than two ribs leaves no bay. The rib-plan error
            // text is passed through when there is one.
            if (rp == null || !rp.Ok || rp.Ribs.Count < 2)
            {
                result.Error = rp != null && !string.IsNullOrEmpty(rp.Error)
                    ? rp.Error
                    : "need at least 2 ribs (Preview ribs first)";
                return result;
            }

            int n = input.Polygon.Count;
            // Only edge-based modes read EdgeIndex. The global modes take the origin from the
            // bounding box, so the index is not checked for them.
            if (!(input.DirectionMode == RibDirectionMode.GlobalX
                  || input.DirectionMode == RibDirectionMode.GlobalY))
            {
                if (input.EdgeIndex < 0 || input.EdgeIndex >= n)
                {
                    result.Error = "edge index out of range";
                    return result;
                }
            }

            // Only XY is kept: every inside and strip test below works in plan, and z is applied
            // only when corners are built.
            List<Vec2> poly = new List<Vec2>(n);
            for (int i = 0; i < n; i++) poly.Add(input.Polygon[i].XY);
            // Bay axis: along ribs. Station axis: perpendicular to ribs only (must match RibGeometry).
            Vec2 e = rp.EdgeDirection.Normalized();
            Vec2 eP = rp.PerpDirection.Normalized();
            // Must match RibGeometry.Build station origin (global or picked edge).
            Vec2 p0;
            if (input.DirectionMode == RibDirectionMode.GlobalX
                || input.DirectionMode == RibDirectionMode.GlobalY)
            {
                double minX = poly[0].X;
                double minY = poly[0].Y;
                for (int i = 1; i < n; i++)
                {
                    if (poly[i].X < minX) minX = poly[i].X;
                    if (poly[i].Y < minY) minY = poly[i].Y;
                }
                p0 = new Vec2(minX, minY);
            }
            else
            {
                // EdgeIndex has been range-checked above; the clamp keeps the lookup in range
                // regardless.
                p0 = poly[Math.Max(0, Math.Min(input.EdgeIndex, n - 1))];
            }

            // Each rib becomes one station: the projection of its midpoint onto the perpendicular
            // axis. Several segments lying on one rib line project within 1e-6 of each other and
            // count once.
            List<double> stations = new List<double>();
            for (int i = 0; i < rp.Ribs.Count; i++)
            {
                RibSegment r = rp.Ribs[i];
                double t = Vec2.Dot(new Vec2((r.Start.X+r.End.X)*0.5,(r.Start.Y+r.End.Y)*0.5)-p0, eP);
                bool dup = false;
                for (int j = 0; j < stations.Count; j++)
                    if (Math.Abs(stations[j] - t) < 1e-6) { dup = true; break; }
                if (!dup) stations.Add(t);
            }
            // Sorting makes neighbouring entries bound one bay; the bay loop pairs stations[si]
            // with stations[si + 1].
            stations.Sort();
            if (stations.Count < 2)
            {
                result.Error = "need at least 2 distinct rib lines for hollow blocks";
                return result;
            }

            // Half the rib width is taken from each side of a bay; a negative RibWidth counts as
            // zero.
            double ribHalf = Math.Max(0.0, input.RibWidth * 0.5);
            double L = input.BlockLength;
            double W = input.BlockWidth;
            // After the swap, L is still the size laid along the ribs and W the size across the
            // bay.
            if (input.Rotate90)
            {
                double tmp = L;
                L = W;
                W = tmp;
            }
            double z = input.Z;
            int idx = 1;
            IList<ExclusionStrip> boundaryStrips = input.ExclusionStrips;
            IList<ExclusionStrip> stiffStrips = input.StiffenerStrips;
            // minT is the lowest projection of any polygon vertex on the rib direction. Tiling is
            // anchored at minT + k*L, so block joints in every bay line up on one common grid.
            double minT = double.PositiveInfinity;
            double maxT = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                double t = Vec2.Dot(poly[i] - p0, e);
                if (t < minT) minT = t;
                if (t > maxT) maxT = t;
            }

            for (int si = 0; si + 1 < stations.Count; si++)
            {
                double ta = stations[si];
                double tb = stations[si + 1];
                // Clear width is the station gap less half a rib on each side. Example: stations
                // 0.0 and 0.6 with RibWidth 0.12 give a clear width of 0.48, so a W of 0.5 is
                // refused with a warning and that bay is skipped.
                double dWidth = Math.Abs(tb - ta);
                double clear = dWidth - 2.0 * ribHalf;
                if (clear + Eps < W)
                {
                    result.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "bay {0:0.###} clear {1:0.###} < block W {2:0.###}", dWidth, clear, W));
                    continue;
                }
                // Blocks are centred across the bay, midway between its two stations.
                double tCenter = 0.5 * (ta + tb);
                Vec2 onStation = p0 + eP * tCenter;
                int cseq = 1;
                // Each segment returned for the bay centre line, which runs along e through
                // onStation, is tiled on its own. cseq is local, so the tags handed out there are
                // not kept.
                List<RibSegment> clipped = RibGeometry.ClipLineToPolygon(poly, onStation, e, z, input.MinLength, "HB", ref cseq);
                foreach (RibSegment cs in clipped)
                {
                    Vec2 A = cs.Start.XY;
                    Vec2 B = cs.End.XY;
                    double tA = Vec2.Dot(A - p0, e);
                    double tB = Vec2.Dot(B - p0, e);
                    // Segment ends may come in either order along e; swapping makes tA the low
                    // end.
                    if (tA > tB)
                    {
                        double swap = tA;
                        tA = tB;
                        tB = swap;
                    }
                    double segLen = tB - tA;
                    // Runs shorter than MinLength get no blocks.
                    if (segLen + Eps < input.MinLength) continue;

                    // First grid position at or after tA is k = ceil((tA - minT) / L), where 1e-12
                    // absorbs rounding when tA lies on a grid line. Example: minT 0, L 0.4 and tA
                    // 0.5 give k 2 and cur 0.8; tA 0.8 also gives cur 0.8.
                    double start = Math.Ceiling((tA - minT) / L - 1e-12);
                    if (start < 0) start = 0;
                    double cur = minT + start * L;
                    // Corrects the case where rounding leaves the grid position one step short of
                    // tA.
                    if (cur + Eps < tA) cur += L;

                    // Steps one L at a time. A last block shorter than L fills the remainder only
                    // if it is at least MinLength. Example: cur 2.0, tB 2.25, L 0.4 and MinLength
                    // 0.1 give one 0.25 block; with tB 2.05 the loop stops instead.
                    while (cur + Eps < tB)
                    {
                        double remain = tB - cur;
                        double useL = L;
                        if (remain + Eps < L)
                        {
                            if (remain + Eps < input.MinLength) break;
                            useL = remain;
                        }
                        Vec2 center = p0 + e * (cur + 0.5 * useL) + eP * tCenter;
                        // A candidate is tested by its centre, then by all four corners. A
                        // rejected candidate still advances by a full L, so the following blocks
                        // stay on the grid.
                        if (!RibGeometry.PointInPolygon(poly, center))
                        {
                            cur += L;
                            continue;
                        }
                        Vec2 u = e * (0.5 * useL);
                        Vec2 v = eP * (0.5 * W);
                        Vec2 c0 = center - u - v;
                        Vec2 c1 = center + u - v;
                        Vec2 c2 = center + u + v;
                        Vec2 c3 = center - u + v;
                        if (!RibGeometry.PointInPolygon(poly, c0)
                            || !RibGeometry.PointInPolygon(poly, c1)
                            || !RibGeometry.PointInPolygon(poly, c2)
                            || !RibGeometry.PointInPolygon(poly, c3))
                        {
                            cur += L;
                            continue;
                        }
                        // Blocks touching a boundary strip are counted in SkippedBoundary, which
                        // selects the error text if nothing is placed.
                        if (IntersectsAnyStrip(c0, c1, c2, c3, center, boundaryStrips))
                        {
                            result.SkippedBoundary++;
                            cur += L;
                            continue;
                        }
                        // Corners run c0 to c3 around the rectangle, starting at the low end along
                        // e and the low side across the bay; the stiffener pass reads them back by
                        // index.
                        Point3 p0c = new Point3(c0.X, c0.Y, z, 0);
                        Point3 p1c = new Point3(c1.X, c1.Y, z, 0);
                        Point3 p2c = new Point3(c2.X, c2.Y, z, 0);
                        Point3 p3c = new Point3(c3.X, c3.Y, z, 0);
                        // Blocks are numbered from 1 in placement order; the stiffener pass
                        // renumbers the survivors.
                        result.Blocks.Add(new HollowBlock(idx++, p0c, p1c, p2c, p3c, useL, W));
                        cur += L;
                    }
                }
            }

            // Runs only when there are both stiffeners and blocks. It removes blocks touching a
            // stiffener, renumbers the rest 1..k and packs their columns against the stiffener
            // faces, then fills the run ends left open.
            if (stiffStrips != null && stiffStrips.Count > 0 && result.Blocks.Count > 0)
            {
                List<HollowBlock> pruned = new List<HollowBlock>(result.Blocks.Count);
                int pruneIdx = 1;
                for (int i = 0; i < result.Blocks.Count; i++)
                {
                    HollowBlock hb = result.Blocks[i];
                    Vec2 q0 = hb.Corners[0].XY;
                    Vec2 q1 = hb.Corners[1].XY;
                    Vec2 q2 = hb.Corners[2].XY;
                    Vec2 q3 = hb.Corners[3].XY;
                    Vec2 qc = hb.Center.XY;
                    if (IntersectsAnyStrip(q0, q1, q2, q3, qc, stiffStrips))
                    {
                        result.SkippedStiffener++;
                        continue;
                    }
                    hb.Index = pruneIdx++;
                    pruned.Add(hb);
                }
                // The filtered list replaces the result's list, so abutting and end filling work
                // on the survivors only.
                result.Blocks = pruned;
                if (result.Blocks.Count > 0)
                    AbutBlocksToStiffenerFaces(result.Blocks, stiffStrips, poly, p0, e, z);
                if (result.Blocks.Count > 0)
                {
                    // nextIndex becomes one past the highest index, so blocks added at the ends
                    // carry on the numbering without clashes.
                    int nextIndex = 1;
                    for (int i = 0; i < result.Blocks.Count; i++)
                        if (result.Blocks[i].Index >= nextIndex) nextIndex = result.Blocks[i].Index + 1;
                    // The sorted stations and the swapped L and W are passed on, so end blocks use
                    // the same bays and sizes as the main tiling.
                    result.AddedAtEnds += TryAddEndHollowsAfterAbut(result.Blocks, stiffStrips, boundaryStrips,
                        poly, p0, e, eP, stations, L, W, ribHalf, input.MinLength, z, ref nextIndex);
                }
            }

            // The error names the cause: stiffeners only when no boundary skips occurred, boundary
            // beams whenever any did, otherwise the layout sizes.
            if (result.Blocks.Count == 0)
            {
                if (result.SkippedStiffener > 0 && result.SkippedBoundary == 0)
                    result.Error = "no hollow blocks inside polygon (all candidates over stiffener)";
                else if (result.SkippedBoundary > 0)
                    result.Error = "no hollow blocks inside polygon (all candidates over boundary beams)";
                else
                    result.Error = "no hollow blocks inside polygon (check spacing / block size)";
                return result;
            }

            result.Ok = true;
            return result;
        }

        /// <summary>Two perpendicular rib families; one Dir1 bay × one Dir2 bay per cell.</summary>
        public static HollowBlockResult BuildTwoWayGrid(HollowBlockInput input)
        {
            // Unlike Build, this path neither rebuilds rib plans nor checks block sizes; both
            // plans must already be valid with at least two ribs each.
            HollowBlockResult result = new HollowBlockResult();
            if (input == null)
            {
                result.Error = "input is null";
                return result;
            }
            if (input.Polygon == null || input.Polygon.Count < 3)
            {
                result.Error = "polygon needs at least 3 points";
                return result;
            }
            RibPlanResult rp1 = input.RibPlan;
            RibPlanResult rp2 = input.Dir2RibPlan;
            if (rp1 == null || !rp1.Ok || rp1.Ribs == null || rp1.Ribs.Count < 2)
            {
                result.Error = "need at least 2 Dir1 ribs for two-way hollows";
                return result;
            }
            if (rp2 == null || !rp2.Ok || rp2.Ribs == null || rp2.Ribs.Count < 2)
            {
                result.Error = "need at least 2 Dir2 ribs for two-way hollows";
                return result;
            }

            int n = input.Polygon.Count;
            List<Vec2> poly = new List<Vec2>(n);
            for (int i = 0; i < n; i++) poly.Add(input.Polygon[i].XY);
            // Dir1 ribs set the frame: e runs along them and eP across, so Dir2 rib positions are
            // measured along e.
            Vec2 e = rp1.EdgeDirection.Normalized();
            Vec2 eP = rp1.PerpDirection.Normalized();
            Vec2 p0;
            if (input.DirectionMode == RibDirectionMode.GlobalX
                || input.DirectionMode == RibDirectionMode.GlobalY)
            {
                double minX = poly[0].X;
                double minY = poly[0].Y;
                for (int i = 1; i < n; i++)
                {
                    if (poly[i].X < minX) minX = poly[i].X;
                    if (poly[i].Y < minY) minY = poly[i].Y;
                }
                p0 = new Vec2(minX, minY);
            }
            else
                p0 = poly[Math.Max(0, Math.Min(input.EdgeIndex, n - 1))];

            // stD1 holds Dir1 rib positions across e and stD2 holds Dir2 rib positions along e;
            // neighbouring pairs bound a cell in each direction.
            List<double> stD1 = UniqueStations(rp1.Ribs, p0, eP);
            List<double> stD2 = UniqueStations(rp2.Ribs, p0, e);
            if (stD1.Count < 2 || stD2.Count < 2)
            {
                result.Error = "need at least 2 distinct lines in each direction for two-way hollows";
                return result;
            }

            double half1 = Math.Max(0.0, input.RibWidth * 0.5);
            double half2 = Math.Max(0.0, input.RibWidth2 * 0.5);
            double L0 = input.BlockLength;
            double W0 = input.BlockWidth;
            if (input.Rotate90)
            {
                double tmp = L0;
                L0 = W0;
                W0 = tmp;
            }
            // A non-positive MinLength falls back to 0.05 here, while Build uses MinLength as
            // given.
            double minLen = input.MinLength > 0 ? input.MinLength : 0.05;
            double z = input.Z;
            int idx = 1;
            IList<ExclusionStrip> strips = input.ExclusionStrips;

            for (int si = 0; si + 1 < stD1.Count; si++)
            {
                double t1 = stD1[si];
                double t2 = stD1[si + 1];
                // A Dir1 bay whose clear width, after half of RibWidth on each side, is under W0
                // is skipped without a warning.
                double gapD1 = Math.Abs(t2 - t1) - 2.0 * half1;
                if (gapD1 + Eps < W0) continue;
                double tCD1 = 0.5 * (t1 + t2);

                for (int i = 0; i + 1 < stD2.Count; i++)
                {
                    double u1 = stD2[i];
                    double u2 = stD2[i + 1];
                    // The Dir2 clear span runs between the rib faces uLo and uHi, centred between
                    // the two lines. Example: u1 1.0, u2 2.0 and RibWidth2 0.2 give gapD2 0.8, uLo
                    // 1.1 and uHi 1.9.
                    double gapD2 = Math.Abs(u2 - u1) - 2.0 * half2;
                    if (gapD2 + Eps < minLen) continue;
                    double uC = 0.5 * (u1 + u2);
                    double uLo = uC - 0.5 * gapD2;
                    double uHi = uC + 0.5 * gapD2;

                    // Tiling starts at the lower rib face of each cell rather than on a global
                    // grid. Example: a 0.8 span with L0 0.5 gives a 0.5 block, then a 0.3 block if
                    // minLen allows.
                    double u = uLo;
                    while (u + Eps < uHi)
                    {
                        double remain = uHi - u;
                        double useD2 = L0;
                        if (remain + Eps < L0)
                        {
                            if (remain + Eps < minLen) break;
                            useD2 = remain;
                        }

                        Vec2 center = p0 + e * (u + 0.5 * useD2) + eP * tCD1;
                        if (!RibGeometry.PointInPolygon(poly, center))
                        {
                            u += L0;
                            continue;
                        }
                        Vec2 ux = e * (0.5 * useD2);
                        Vec2 vy = eP * (0.5 * W0);
                        Vec2 c0 = center - ux - vy;
                        Vec2 c1 = center + ux - vy;
                        Vec2 c2 = center + ux + vy;
                        Vec2 c3 = center - ux + vy;
                        if (!RibGeometry.PointInPolygon(poly, c0)
                            || !RibGeometry.PointInPolygon(poly, c1)
                            || !RibGeometry.PointInPolygon(poly, c2)
                            || !RibGeometry.PointInPolygon(poly, c3))
                        {
                            u += L0;
                            continue;
                        }
                        // Only ExclusionStrips are tested here; a hit counts in SkippedBoundary.
                        if (IntersectsAnyStrip(c0, c1, c2, c3, center, strips))
                        {
                            result.SkippedBoundary++;
                            u += L0;
                            continue;
                        }
                        // Length is the size along Dir1 ribs, which can be a shortened last block;
                        // the Width stored is W0.
                        result.Blocks.Add(new HollowBlock(idx++,
                            new Point3(c0.X, c0.Y, z, 0), new Point3(c1.X, c1.Y, z, 0),
                            new Point3(c2.X, c2.Y, z, 0), new Point3(c3.X, c3.Y, z, 0),
                            useD2, W0));
                        u += L0;
                    }
                }
            }

            if (result.Blocks.Count == 0)
            {
                if (result.SkippedBoundary > 0)
                    result.Error = "no hollow blocks inside polygon (all candidates over boundary beams)";
                else
                    result.Error = "no hollow blocks inside polygon (check two-way spacing / widths)";
                return result;
            }

            result.Ok = true;
            return result;
        }

        /// <summary>
        /// Projects each rib midpoint onto the normalised axis and keeps one value per line,
        /// merging values within 1e-6, like Build's inline station loop. Null ribs and ribs with a
        /// null end are skipped. The list comes back sorted ascending and is empty for null input.
        /// </summary>
        private static List<double> UniqueStations(IList<RibSegment> ribs, Vec2 origin, Vec2 axis)
        {
            List<double> list = new List<double>();
            if (ribs == null) return list;
            Vec2 a = axis.Normalized();
            for (int i = 0; i < ribs.Count; i++)
            {
                RibSegment r = ribs[i];
                if (r == null || r.Start == null || r.End == null) continue;
                double t = Vec2.Dot(new Vec2((r.Start.X + r.End.X) * 0.5, (r.Start.Y + r.End.Y) * 0.5) - origin, a);
                bool dup = false;
                for (int j = 0; j < list.Count; j++)
                    if (Math.Abs(list[j] - t) < 1e-6) { dup = true; break; }
                if (!dup) list.Add(t);
            }
            list.Sort();
            return list;
        }

        /// <summary>
        /// Pull hollow blocks against stiffener faces.
        /// Blocks are grouped by rib-station; stations left of the stiffeners are packed
        /// against the left face, stations right of them against the right face.
        /// </summary>
        public static void AbutBlocksToStiffenerFaces(List<HollowBlock> blocks, IList<ExclusionStrip> stiffStrips,
            List<Vec2> poly, Vec2 origin, Vec2 edge, double z)
        {
            // Returns without change unless blocks, stiffeners and an outline of at least three
            // points are present. Blocks are moved in place and never added or removed.
            if (blocks == null || blocks.Count == 0) return;
            if (stiffStrips == null || stiffStrips.Count == 0) return;
            if (poly == null || poly.Count < 3) return;
            edge = edge.Normalized();
            double faceLoEdge;
            double faceHiEdge;
            double sMidRef;
            // faceLoEdge and faceHiEdge are the outermost stiffener faces along edge. sMidRef is
            // the mean stiffener centre, which splits the columns into a left set and a right set.
            if (!TryStiffenerFacesAlongEdge(stiffStrips, origin, edge, out faceLoEdge, out faceHiEdge, out sMidRef))
                return;

            // One canonical start per rib-station (centres shift by ~1e-13 in tiling/relink).
            List<double> stationStarts = new List<double>();
            // Columns are keyed by their block start along edge, and the longest block in a column
            // sets its length. So a column whose run ends in a short block still packs by its full
            // block length.
            List<double> stationMaxLen = new List<double>();
            for (int i = 0; i < blocks.Count; i++)
            {
                HollowBlock b = blocks[i];
                if (b == null || b.Corners == null) continue;
                double bc = Vec2.Dot(b.Center.XY - origin, edge);
                double half = 0.5 * b.Length;
                double start = bc - half;
                // Blocks whose starts lie within StationTol join an existing column; the first
                // start seen stays as the column key.
                int si = FindStationIndex(stationStarts, start);
                if (si < 0)
                {
                    stationStarts.Add(start);
                    stationMaxLen.Add(b.Length);
                }
                else if (b.Length > stationMaxLen[si])
                    stationMaxLen[si] = b.Length;
            }
            // Non-null blocks with corners always form at least one column; this return covers
            // lists where every block was skipped.
            if (stationStarts.Count == 0) return;

            List<int> leftIdx = new List<int>();
            List<int> rightIdx = new List<int>();
            for (int i = 0; i < stationStarts.Count; i++)
            {
                double mid = stationStarts[i] + 0.5 * stationMaxLen[i];
                // A column whose middle is within Eps of sMidRef goes into neither list and is
                // left where it is.
                if (mid < sMidRef - Eps) leftIdx.Add(i);
                else if (mid > sMidRef + Eps) rightIdx.Add(i);
            }

            // Left partition: pack outward from the left stiffener face, nearest station first.
            leftIdx.Sort(delegate(int a, int b)
            {
                // Sorting by column end, descending, shifts the column nearest the left face
                // first, so each later column packs against the one before it.
                double ea = stationStarts[a] + stationMaxLen[a];
                double eb = stationStarts[b] + stationMaxLen[b];
                return eb.CompareTo(ea);
            });
            // The 1e-6 offset keeps shifted blocks just clear of the face. The strip test treats
            // distances up to HalfWidth + Eps as touching, and a gap of 1e-6 exceeds that.
            double cursor = faceLoEdge - 1e-6;
            for (int k = 0; k < leftIdx.Count; k++)
            {
                int si = leftIdx[k];
                double oldStart = stationStarts[si];
                double L = stationMaxLen[si];
                double oldEnd = oldStart + L;
                // This moves the column's end onto the cursor, and the column's new start becomes
                // the next cursor, so the columns pack without gaps. Example: face 5.0, cursor
                // 4.999999, column 3.8..4.2 gives delta 0.799999 and a new start of 4.599999.
                // Where a block of the column was put back, the next column packs against that
                // block's start instead.
                double delta = cursor - oldEnd;
                bool moved = true;
                if (Math.Abs(delta) > 1e-12)
                    moved = ShiftHollowStationByStart(blocks, oldStart, delta, origin, edge, poly, stiffStrips, z);
                cursor = moved ? oldStart + delta : Math.Min(oldStart, oldStart + delta);
                // The stored start takes the full delta even when some blocks were put back, and
                // later columns do not read it again.
                stationStarts[si] = oldStart + delta;
            }

            // Right partition: leftmost station of the cluster meets the right stiffener face.
            rightIdx.Sort(delegate(int a, int b) { return stationStarts[a].CompareTo(stationStarts[b]); });
            // Mirrors the left side: the cursor starts 1e-6 past the right face, and columns are
            // taken in order of rising start.
            cursor = faceHiEdge + 1e-6;
            for (int k = 0; k < rightIdx.Count; k++)
            {
                int si = rightIdx[k];
                double oldStart = stationStarts[si];
                double L = stationMaxLen[si];
                // The right side is mirrored: the column's start meets the cursor, and the cursor
                // then advances by the column length, from a put-back block where there is one.
                double delta = cursor - oldStart;
                bool moved = true;
                if (Math.Abs(delta) > 1e-12)
                    moved = ShiftHollowStationByStart(blocks, oldStart, delta, origin, edge, poly, stiffStrips, z);
                cursor = (moved ? oldStart + delta : Math.Max(oldStart, oldStart + delta)) + L;
                stationStarts[si] = oldStart + delta;
            }
        }

        /// <summary>
        /// Projects each stiffener midpoint onto edge and widens it by HalfWidth on both sides,
        /// counting a negative HalfWidth as zero. faceLo and faceHi are the extreme faces over all
        /// strips, and sMidRef is the mean midpoint. Example: centres 3.0 and 5.0 with half-width
        /// 0.15 give faceLo 2.85, faceHi 5.15 and sMidRef 4.0. Returns false when every strip is
        /// null.
        /// </summary>
        public static bool TryStiffenerFacesAlongEdge(IList<ExclusionStrip> stiffStrips, Vec2 origin, Vec2 edge,
            out double faceLo, out double faceHi, out double sMidRef)
        {
            faceLo = double.PositiveInfinity;
            faceHi = double.NegativeInfinity;
            sMidRef = 0.0;
            if (stiffStrips == null || stiffStrips.Count == 0) return false;
            edge = edge.Normalized();
            double midSum = 0.0;
            int seen = 0;
            for (int i = 0; i < stiffStrips.Count; i++)
            {
                ExclusionStrip s = stiffStrips[i];
                if (s == null) continue;
                Vec2 mid = new Vec2(0.5 * (s.A.X + s.B.X), 0.5 * (s.A.Y + s.B.Y));
                double ss = Vec2.Dot(mid - origin, edge);
                double h = s.HalfWidth;
                if (h < 0) h = 0;
                double lo = ss - h;
                double hi = ss + h;
                if (lo < faceLo) faceLo = lo;
                if (hi > faceHi) faceHi = hi;
                midSum += ss;
                seen++;
            }
            if (seen == 0 || double.IsInfinity(faceLo) || double.IsInfinity(faceHi)) return false;
            sMidRef = midSum / seen;
            return true;
        }

        /// <summary>
        /// Linear search that returns the first start within StationTol, or -1 when none is close
        /// enough.
        /// </summary>
        private static int FindStationIndex(List<double> stationStarts, double start)
        {
            for (int i = 0; i < stationStarts.Count; i++)
                if (Math.Abs(stationStarts[i] - start) <= StationTol) return i;
            return -1;
        }

        /// <summary>
        /// Moves every block whose start is within StationTol of stationStart. A block that would
        /// leave the outline or touch a stiffener is put back individually, so only part of a
        /// column may move. Returns false when a block was put back.
        /// </summary>
        private static bool ShiftHollowStationByStart(List<HollowBlock> blocks, double stationStart, double delta, Vec2 origin,
            Vec2 edge, List<Vec2> poly, IList<ExclusionStrip> stiffStrips, double z)
        {
            Vec2 shiftVec = edge * delta;
            bool allMoved = true;
            for (int i = 0; i < blocks.Count; i++)
            {
                HollowBlock b = blocks[i];
                if (b == null || b.Corners == null || b.Corners.Length < 4) continue;
                double blockStart = Vec2.Dot(b.Center.XY - origin, edge) - 0.5 * b.Length;
                if (Math.Abs(blockStart - stationStart) > StationTol) continue;
                // Copies of the old corners and centre allow a rejected move to be undone exactly.
                Point3[] oldCorners = new Point3[4];
                for (int c = 0; c < 4; c++)
                    oldCorners[c] = new Point3(b.Corners[c].X, b.Corners[c].Y, b.Corners[c].Z, b.Corners[c].JointIndex);
                Point3 oldCenter = new Point3(b.Center.X, b.Center.Y, b.Center.Z, b.Center.JointIndex);
                for (int c = 0; c < 4; c++)
                    b.Corners[c] = new Point3(oldCorners[c].X + shiftVec.X, oldCorners[c].Y + shiftVec.Y, z, oldCorners[c].JointIndex);
                b.Center = new Point3(oldCenter.X + shiftVec.X, oldCenter.Y + shiftVec.Y, z, oldCenter.JointIndex);
                Vec2 v0 = b.Corners[0].XY;
                Vec2 v1 = b.Corners[1].XY;
                Vec2 v2 = b.Corners[2].XY;
                Vec2 v3 = b.Corners[3].XY;
                Vec2 vc = b.Center.XY;
                // The moved block must keep all four corners inside the outline and touch no
                // stiffener; boundary strips are not tested in this step.
                if (!RibGeometry.PointInPolygon(poly, v0) || !RibGeometry.PointInPolygon(poly, v1)
                    || !RibGeometry.PointInPolygon(poly, v2) || !RibGeometry.PointInPolygon(poly, v3)
                    || IntersectsAnyStrip(v0, v1, v2, v3, vc, stiffStrips))
                {
                    for (int c = 0; c < 4; c++)
                        b.Corners[c] = oldCorners[c];
                    b.Center = oldCenter;
                    allMoved = false;
                }
            }
            return allMoved;
        }

        /// <summary>
        /// After abutting interior blocks to stiffener faces, add full-L blocks in the
        /// leftover slab before the left-hand blocks and after the right-hand blocks (size-driven).
        /// </summary>
        public static int TryAddEndHollowsAfterAbut(
            List<HollowBlock> blocks,
            IList<ExclusionStrip> stiffStrips,
            IList<ExclusionStrip> boundaryStrips,
            List<Vec2> poly,
            Vec2 origin,
            Vec2 edge,
            Vec2 perp,
            List<double> ribStations,
            double blockLength,
            double blockWidth,
            double ribHalf,
            double minLength,
            double z,
            ref int nextIndex)
        {
            // Returns how many blocks were appended. New blocks go straight into blocks, and
            // nextIndex is advanced once for each.
            int added = 0;
            if (blocks == null || blocks.Count == 0 || stiffStrips == null || stiffStrips.Count == 0)
                return 0;
            if (poly == null || poly.Count < 3 || ribStations == null || ribStations.Count < 2)
                return 0;
            if (blockLength <= Eps || blockWidth <= Eps) return 0;
            edge = edge.Normalized();
            perp = perp.Normalized();
            double faceLo;
            double faceHi;
            double sMid;
            if (!TryStiffenerFacesAlongEdge(stiffStrips, origin, edge, out faceLo, out faceHi, out sMid))
                return 0;

            // Bays are rebuilt from ribStations with the same clear-width rule Build uses, so each
            // bay centre line matches the line its blocks were tiled on.
            for (int bi = 0; bi + 1 < ribStations.Count; bi++)
            {
                double t1 = ribStations[bi];
                double t2 = ribStations[bi + 1];
                double gap = Math.Abs(t2 - t1) - 2.0 * ribHalf;
                if (gap + Eps < blockWidth) continue;
                double tC = 0.5 * (t1 + t2);
                Vec2 onStation = origin + perp * tC;
                int cseq = 1;
                List<RibSegment> clipped = RibGeometry.ClipLineToPolygon(poly, onStation, edge, z, minLength, "HB", ref cseq);
                foreach (RibSegment cs in clipped)
                {
                    Vec2 A = cs.Start.XY;
                    Vec2 B = cs.End.XY;
                    double tA = Vec2.Dot(A - origin, edge);
                    double tB = Vec2.Dot(B - origin, edge);
                    if (tA > tB)
                    {
                        double sw = tA;
                        tA = tB;
                        tB = sw;
                    }
                    if (tB - tA + Eps < minLength) continue;

                    // Blocks lying on this bay's station line.
                    List<HollowBlock> inStrip = new List<HollowBlock>();
                    for (int i = 0; i < blocks.Count; i++)
                    {
                        HollowBlock b = blocks[i];
                        if (b == null || b.Corners == null) continue;
                        double bt = Vec2.Dot(b.Center.XY - origin, perp);
                        // Blocks are matched to this bay by their centre across the ribs, within
                        // 1e-3. Abutting only moves blocks along edge, so that position has not
                        // changed since tiling.
                        if (Math.Abs(bt - tC) > 1e-3) continue;
                        inStrip.Add(b);
                    }

                    // Leftover slab before the left-hand blocks.
                    double leftMinStart = double.PositiveInfinity;
                    bool anyLeftBlock = false;
                    for (int i = 0; i < inStrip.Count; i++)
                    {
                        HollowBlock b = inStrip[i];
                        double bc = Vec2.Dot(b.Center.XY - origin, edge);
                        // Blocks centred at or right of sMid, within Eps, belong to the right side
                        // and are ignored here.
                        if (bc >= sMid - Eps) continue;
                        double bs = bc - 0.5 * b.Length;
                        if (bs < leftMinStart) leftMinStart = bs;
                        anyLeftBlock = true;
                    }
                    // There is room only when a left block exists and the leftmost one starts
                    // after the run start tA.
                    if (anyLeftBlock && leftMinStart > tA + Eps)
                    {
                        double cur = leftMinStart;
                        // Steps toward tA, placing full blocks that end at cur, until less than
                        // one blockLength remains or a placement fails. Example: tA 0.0,
                        // leftMinStart 1.3 and blockLength 0.4 place blocks at 0.9, 0.5 and 0.1,
                        // leaving 0.1.
                        while (cur - tA + Eps >= blockLength)
                        {
                            double start = cur - blockLength;
                            if (start + Eps < tA) break;
                            if (!TryPlaceHollowAt(blocks, start, blockLength, tC, origin, edge, perp, blockWidth, poly,
                                    boundaryStrips, stiffStrips, z, ref nextIndex))
                                break;
                            added++;
                            cur = start;
                        }
                        // Only a leftover shorter than blockLength and at least minLength becomes
                        // one short block starting at tA. After a failed full placement the
                        // leftover is usually too long, so nothing more is tried.
                        double leftOver = cur - tA;
                        if (leftOver + Eps >= minLength && leftOver + Eps < blockLength)
                        {
                            if (TryPlaceHollowAt(blocks, tA, leftOver, tC, origin, edge, perp, blockWidth, poly,
                                    boundaryStrips, stiffStrips, z, ref nextIndex))
                                added++;
                        }
                    }

                    // Leftover slab after the right-hand blocks.
                    double rightMaxEnd = double.NegativeInfinity;
                    // Mirror of the left side: the rightmost end of the right-side blocks is
                    // found, full blocks are placed from there toward tB, and then one short block
                    // may fill the rest.
                    bool anyRightBlock = false;
                    for (int i = 0; i < inStrip.Count; i++)
                    {
                        HollowBlock b = inStrip[i];
                        double bc = Vec2.Dot(b.Center.XY - origin, edge);
                        if (bc <= sMid + Eps) continue;
                        double be = bc + 0.5 * b.Length;
                        if (be > rightMaxEnd) rightMaxEnd = be;
                        anyRightBlock = true;
                    }
                    if (anyRightBlock && tB > rightMaxEnd + Eps)
                    {
                        double cur = rightMaxEnd;
                        while (tB - cur + Eps >= blockLength)
                        {
                            double start = cur;
                            // Stops before a full block would run past the run end tB.
                            if (start + blockLength > tB + Eps) break;
                            if (!TryPlaceHollowAt(blocks, start, blockLength, tC, origin, edge, perp, blockWidth, poly,
                                    boundaryStrips, stiffStrips, z, ref nextIndex))
                                break;
                            added++;
                            cur = start + blockLength;
                        }
                        double rightOver = tB - cur;
                        if (rightOver + Eps >= minLength && rightOver + Eps < blockLength)
                        {
                            if (TryPlaceHollowAt(blocks, cur, rightOver, tC, origin, edge, perp, blockWidth, poly,
                                    boundaryStrips, stiffStrips, z, ref nextIndex))
                                added++;
                        }
                    }
                }
            }
            return added;
        }

        /// <summary>
        /// Builds one block of length useL starting at start along edge and centred at tCenter
        /// across. It appends the block only if its centre is inside and each corner is inside or
        /// on the outline, and it touches neither boundary nor stiffener strips. Returns whether
        /// the block was added.
        /// </summary>
        private static bool TryPlaceHollowAt(
            List<HollowBlock> blocks,
            double start,
            double useL,
            double tCenter,
            Vec2 origin,
            Vec2 edge,
            Vec2 perp,
            double W,
            List<Vec2> poly,
            IList<ExclusionStrip> boundaryStrips,
            IList<ExclusionStrip> stiffStrips,
            double z,
            ref int nextIndex)
        {
            if (useL <= Eps) return false;
            Vec2 center = origin + edge * (start + 0.5 * useL) + perp * tCenter;
            if (!RibGeometry.PointInPolygon(poly, center)) return false;
            Vec2 u = edge * (0.5 * useL);
            Vec2 v = perp * (0.5 * W);
            Vec2 c0 = center - u - v;
            Vec2 c1 = center + u - v;
            Vec2 c2 = center + u + v;
            Vec2 c3 = center - u + v;
            // Corners may lie on the outline here because end blocks are sized to reach tA or tB,
            // the ends of the run, exactly.
            if (!CornerInsideOrOnBoundary(poly, c0, center) || !CornerInsideOrOnBoundary(poly, c1, center)
                || !CornerInsideOrOnBoundary(poly, c2, center) || !CornerInsideOrOnBoundary(poly, c3, center))
                return false;
            if (IntersectsAnyStrip(c0, c1, c2, c3, center, boundaryStrips))
                return false;
            if (IntersectsAnyStrip(c0, c1, c2, c3, center, stiffStrips))
                return false;
            Point3 p0c = new Point3(c0.X, c0.Y, z, 0);
            Point3 p1c = new Point3(c1.X, c1.Y, z, 0);
            Point3 p2c = new Point3(c2.X, c2.Y, z, 0);
            Point3 p3c = new Point3(c3.X, c3.Y, z, 0);
            blocks.Add(new HollowBlock(nextIndex++, p0c, p1c, p2c, p3c, useL, W));
            return true;
        }

        /// <summary>
        /// A corner that fails the inside test is nudged 1e-6 toward the centre and tested again,
        /// so a corner lying on an edge still counts. A corner that coincides with the centre falls
        /// back to the centre test.
        /// </summary>
        private static bool CornerInsideOrOnBoundary(List<Vec2> poly, Vec2 corner, Vec2 center)
        {
            if (RibGeometry.PointInPolygon(poly, corner)) return true;
            Vec2 dir = center - corner;
            double len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
            if (len < 1e-12) return RibGeometry.PointInPolygon(poly, center);
            Vec2 inward = new Vec2(corner.X + dir.X / len * 1e-6, corner.Y + dir.Y / len * 1e-6);
            return RibGeometry.PointInPolygon(poly, inward);
        }

        /// <summary>
        /// Returns true at the first strip that touches the block; a null or empty list never
        /// excludes anything.
        /// </summary>
        public static bool IntersectsAnyStrip(Vec2 v0, Vec2 v1, Vec2 v2, Vec2 v3, Vec2 center, IList<ExclusionStrip> strips)
        {
            if (strips == null || strips.Count == 0) return false;
            for (int i = 0; i < strips.Count; i++)
                if (BlockIntersectsStrip(v0, v1, v2, v3, center, strips[i])) return true;
            return false;
        }

        /// <summary>
        /// Counts the block as touching when its centre or any corner lies within HalfWidth + Eps
        /// of the segment from A to B, or any block edge crosses that segment. Example: a strip
        /// from (0,0) to (0,4) with half-width 0.15 and a corner at (0.1, 2) gives distance 0.1, so
        /// it touches.
        /// </summary>
        public static bool BlockIntersectsStrip(Vec2 v0, Vec2 v1, Vec2 v2, Vec2 v3, Vec2 center, ExclusionStrip strip)
        {
            if (strip == null) return false;
            double hw = strip.HalfWidth;
            if (hw < 0) hw = 0;
            Vec2 a = strip.A;
            Vec2 b = strip.B;
            if (RibGeometry.DistPointToSeg(center, a, b) <= hw + Eps) return true;
            if (RibGeometry.DistPointToSeg(v0, a, b) <= hw + Eps) return true;
            if (RibGeometry.DistPointToSeg(v1, a, b) <= hw + Eps) return true;
            if (RibGeometry.DistPointToSeg(v2, a, b) <= hw + Eps) return true;
            if (RibGeometry.DistPointToSeg(v3, a, b) <= hw + Eps) return true;
            if (RibGeometry.SegmentsIntersect(a, b, v0, v1)) return true;
            if (RibGeometry.SegmentsIntersect(a, b, v1, v2)) return true;
            if (RibGeometry.SegmentsIntersect(a, b, v2, v3)) return true;
            if (RibGeometry.SegmentsIntersect(a, b, v3, v0)) return true;
            return false;
        }

    }

    /// <summary>
    /// A plan rectangle whose corners are stored in placement order, with Length along the ribs and
    /// Width across them; Index is reassigned by the stiffener pass.
    /// </summary>
    public sealed class HollowBlock
    {
        public int Index;
        public Point3[] Corners = new Point3[4];
        public Point3 Center;
        public double Length;
        public double Width;

        public HollowBlock(int index, Point3 c0, Point3 c1, Point3 c2, Point3 c3, double length, double width)
        {
            Index = index;
            Corners[0] = c0;
            Corners[1] = c1;
            Corners[2] = c2;
            Corners[3] = c3;
            Length = length;
            Width = width;
            // Center is the average of the four corners, which is the midpoint for a rectangle.
            // Code that moves Corners must update Center as well, as ShiftHollowStationByStart
            // does.
            Center = new Point3((c0.X + c1.X + c2.X + c3.X) * 0.25, (c0.Y + c1.Y + c2.Y + c3.Y) * 0.25,
                (c0.Z + c1.Z + c2.Z + c3.Z) * 0.25, 0);
        }
    }

    /// <summary>
    /// A band of half-width HalfWidth around the segment from A to B, tested against blocks for
    /// boundary beams and stiffeners alike.
    /// </summary>
    public sealed class ExclusionStrip
    {
        public Vec2 A;
        public Vec2 B;
        public double HalfWidth;
        public int FrameIndex;
        public string Tag;

        public ExclusionStrip(Vec2 a, Vec2 b, double halfWidth, int frameIndex = 0, string tag = null)
        {
            A = a;
            B = b;
            // A non-positive half-width is stored as zero, and a null tag is stored as an empty
            // string.
            HalfWidth = halfWidth > 0 ? halfWidth : 0;
            FrameIndex = frameIndex;
            Tag = tag ?? "";
        }
    }
}
