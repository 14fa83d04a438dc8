/*
 * Tests the rib window end to end on models built from Host text scripts of section, joint, frame,
 * shell and select lines. Each test sets the perimeter, stiffener, two-way or hollow-block option,
 * reads the status line, presses a place button and then checks the frames or polylines the host
 * holds. The later tests call the engine geometry classes directly on small rectangles to pin down
 * rules on beam coverage, stiffener anchoring, block packing and marquee hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.JoistRibs.Engine;
using DRADEREX.AddIns.JoistRibs.Ui;
using Xunit;

namespace JoistRibs.Tests
{
    public class LayersTests
    {
        /// <summary>
        /// Looks up both end joints at z = 3 within 0.01 and treats an index that isn't positive as
        /// not found. A frame matches in either orientation, so the result does not depend on which
        /// way the rib was drawn.
        /// </summary>
        static bool HasFrame(AMSAPI host, double x1, double y1, double x2, double y2)
        {
            int a = host.FindJoint(x1, y1, 3, 0.01), b = host.FindJoint(x2, y2, 3, 0.01);
            return a > 0 && b > 0 && host.GetFrameList().Any(f => f.StartJoint == a && f.EndJoint == b || f.StartJoint == b && f.EndJoint == a);
        }

        [Fact]
        public void PerimeterRibsArePlacedOnlyWhereNoBeamRuns()
        {
            // An L-shaped slab with six corners and six edges, where beams run only along edges
            // 1-2 (y = 0) and 6-1 (x = 0), so 4 of the 6 edges need a perimeter rib.
            var host = Host.Model(@"
section 1 B250x500 0.5 0.25
joint 1 0 0 3
joint 2 12 0 3
joint 3 12 5 3
joint 4 5 5 3
joint 5 5 11 3
joint 6 0 11 3
frame 1 1 2 1
frame 2 6 1 1
shell 1 slab L1 1 2 3 4 5 6
select 1");
            // The form is disposed before the frame checks, so they read only what the click left
            // in the host model.
            using (var form = Host.Open(host))
            {
                Host.Find<CheckBox>(form, "Chk_Perimeter").Checked = true;
                Assert.Contains("4 perimeter ribs, 2 edges on beams.", Host.Status(form));
                Host.Click(form, "Btn_PlaceRibs");
            }
            // The two free edges get ribs; the check on 1-2 shows that the beam edge gained no
            // second frame.
            Assert.True(HasFrame(host, 12, 0, 12, 5));
            Assert.True(HasFrame(host, 5, 11, 0, 11));
            Assert.Single(host.GetFrameList(), f => f.StartJoint == 1 && f.EndJoint == 2);
        }

        [Fact]
        public void StiffenerCrossesRibsOverSixMetresAtItsOffset()
        {
            var host = Host.Model(Host.OneSlab);
            using (var form = Host.Open(host))
            {
                Host.Find<CheckBox>(form, "Chk_Stiffener").Checked = true;
                // The stiffener is expected at x = 6.5, which is the middle of the 10 m ribs (x =
                // 5) shifted by the 1.5 offset, as in the geometry test further down. It spans the
                // full 7 m across the ribs.
                Host.Find<NumericUpDown>(form, "Lbl_StiffenerOffset").Value = 1.5m;
                Assert.Contains("1 stiffener pieces.", Host.Status(form));
                Host.Click(form, "Btn_PlaceRibs");
                // 14 frames are the 13 ribs of this slab plus the one stiffener piece.
                Assert.Contains("Placed: 14 frames created", Host.Status(form));
                Assert.True(HasFrame(host, 6.5, 0, 6.5, 7));
            }
            // Ribs cut at the shared beam are 6 m long, and no stiffener is made for them.
            using (var form = Host.Open(Host.Model(Host.TwoSlabs)))
            {
                Host.Find<CheckBox>(form, "Chk_Stiffener").Checked = true;
                Assert.Contains("No rib is longer than 6 m", Host.Status(form));
            }
        }

        [Fact]
        public void TwoWayRibsArePlacedWithTheFirstFamily()
        {
            var host = Host.Model(Host.OneSlab);
            using (var form = Host.Open(host))
            {
                Host.Find<CheckBox>(form, "Chk_TwoWay").Checked = true;
                Host.Find<NumericUpDown>(form, "Lbl_Spacing2").Value = 1m;
                Assert.Contains("9 second-direction ribs.", Host.Status(form));
                Host.Click(form, "Btn_PlaceRibs");
                // 22 frames are the 13 first-direction ribs plus the 9 second-direction ribs at 1
                // m spacing, with one at x = 1 crossing the 7 m depth.
                Assert.Contains("Placed: 22 frames created", Host.Status(form));
                Assert.True(HasFrame(host, 1, 0, 1, 7));
            }
        }

        [Fact]
        public void HollowBlocksArePlacedAsClosedPolylinesLessTheDeletedOne()
        {
            var host = Host.Model(Host.OneSlab);
            using (var form = Host.Open(host))
            {
                Host.Find<CheckBox>(form, "Chk_Hollow").Checked = true;
                Assert.Contains("276 hollow blocks (12 skipped at beams", Host.Status(form));
                // A click inside the first block by the outline of the next one hits the first.
                var hit = new object[] { 0.79, 0.75, null, null };
                Host.Invoke(Host.Find<PreviewPanel>(form, "Preview"), "HitTestItem", hit);
                Assert.Equal(new object[] { PreviewHitKind.Hollow, 0 }, hit.Skip(2));
                Host.Select(form, PreviewHitKind.Hollow, 0);
                Host.Raise(form, "DeleteRequested");
                Host.Click(form, "Btn_PlaceBlocks");
                Assert.Contains("Placed: 275 hollow-block polylines.", Host.Status(form));
            }
            // The count is 275 because the deleted block stays out of placement, and every
            // polyline is a closed four-point outline at the slab's z = 3.
            Assert.Equal(275, host.PolyLines.Count);
            Assert.All(host.PolyLines, p => Assert.True(p.Closed && p.Points.Count == 4 && p.Points.All(q => q.Z == 3)));
        }

        /// <summary>
        /// Builds a strip from its centre line and a half-width.
        /// </summary>
        static ExclusionStrip Strip(double x1, double y1, double x2, double y2, double half) =>
            new ExclusionStrip(new Vec2(x1, y1), new Vec2(x2, y2), half);

        [Fact]
        public void PerimeterCoverageNeedsNinetyPercentWithStripEndsExtended()
        {
            // On a 10 m square, the bottom strip runs only 8 m of its edge and fails coverage,
            // while the right one reaches 9.5 m and passes. The three edges without enough beam
            // are reported missing, and the covered edge starts at x = 10.
            PerimeterBeams.ClassifyOuter(Host.Rect(0, 0, 10, 10), new List<ExclusionStrip> { Strip(0, 0, 8, 0, 0.1), Strip(10, 0, 10, 9.5, 0.1) },
                0.08, null, 3, out var missing, out var covered);
            Assert.Equal(3, missing.Count);
            Assert.Equal(10, covered.Single().Start.X);
            // A 0.8 m strip on a 1 m edge is short of 90% by itself, so this pass shows the strip
            // ends are extended by the 0.08 allowance. A 0.7 m strip stays short even with that
            // extension.
            Assert.True(PerimeterBeams.IsCovered(new Vec2(0, 0), new Vec2(1, 0), new[] { Strip(0, 0, 0.8, 0, 0) }, 0.08));
            Assert.False(PerimeterBeams.IsCovered(new Vec2(0, 0), new Vec2(1, 0), new[] { Strip(0, 0, 0.7, 0, 0) }, 0.08));
        }

        /// <summary>
        /// Makes a rib at z = 3, owned by slab index 1 and labelled "R".
        /// </summary>
        static RibSegment Rib(double x1, double y1, double x2, double y2) => new RibSegment(1, new Point3(x1, y1, 3), new Point3(x2, y2, 3), "R");

        [Fact]
        public void StiffenerAnchorsOnTheLongestRibAndSplitsAtBeams()
        {
            var ribs = new[] { Rib(0, 1, 5, 1), Rib(2, 2, 10, 2) };
            // The 8 m rib from x = 2 to x = 10 is the longest, so the stiffener sits at its
            // middle, x = 6, and crosses the whole 7 m depth. An offset of 1 moves it to x = 7.
            var s = StiffenerGeometry.Build(ribs, Host.Rect(0, 0, 10, 7), new Vec2(0, 1), 3, 0.05, null, null).Single();
            Assert.Equal(6, s.Start.X, 6);
            Assert.Equal(7, s.Length, 6);
            Assert.Equal(7, StiffenerGeometry.Build(ribs, Host.Rect(0, 0, 10, 7), new Vec2(0, 1), 3, 0.05, null, null, 1).Single().Start.X, 6);
            // A beam strip across y = 3.5 cuts the stiffener into two pieces.
            Assert.Equal(2, StiffenerGeometry.Build(ribs, Host.Rect(0, 0, 10, 7), new Vec2(0, 1), 3, 0.05, null,
                new[] { Strip(0, 3.5, 10, 3.5, 0.15) }).Count);
            // No stiffener is made when the longest rib is only 6 m.
            Assert.Empty(StiffenerGeometry.Build(new[] { Rib(0, 1, 6, 1) }, Host.Rect(0, 0, 10, 7), new Vec2(0, 1), 3, 0.05, null, null));
        }

        static HollowBlockResult Blocks(Action<HollowBlockInput> set, double width = 10, double height = 3)
        {
            // Sets up a 10 by 3 m slab with ribs at 1 m spacing that are 0.12 m wide, and 0.4 by
            // 0.4 m blocks. The rib plan comes from the same polygon, and the action passed in may
            // still change the input before the blocks are built.
            var input = new HollowBlockInput { Polygon = Host.Rect(0, 0, width, height), Z = 3, Spacing = 1, RibWidth = 0.12, BlockLength = 0.4, BlockWidth = 0.4 };
            input.RibPlan = RibGeometry.Build(new RibPlanInput { Polygon = input.Polygon, Spacing = 1, Z = 3 });
            set(input);
            return HollowBlockGeometry.Build(input);
        }

        [Fact]
        public void HollowBlocksFitBaysAndYieldToBeamsAndStiffeners()
        {
            // Corners on the outline don't count as inside, so the first tile of each bay is left out.
            Assert.Equal(24, Blocks(i => { }).Blocks.Count);
            // A 0.95 m block is wider than the 0.88 m left between the faces of 0.12 m ribs at 1 m
            // spacing. It fails with one warning, but turned through 90 degrees it fits, with its
            // 0.95 length running along the bay.
            var narrow = Blocks(i => i.BlockWidth = 0.95);
            Assert.False(narrow.Ok);
            Assert.Single(narrow.Warnings);
            var turned = Blocks(i => { i.BlockWidth = 0.95; i.Rotate90 = true; });
            Assert.Equal(10, turned.Blocks.Count);
            Assert.All(turned.Blocks, b => Assert.True(Math.Abs(b.Length - 0.95) < 1e-6 && b.Width == 0.4));

            // A 0.3 m beam strip at x = 5 removes exactly one block.
            var atBeam = Blocks(i => i.ExclusionStrips = new List<ExclusionStrip> { Strip(5, -1, 5, 4, 0.15) });
            Assert.Equal(1, atBeam.SkippedBoundary);
            Assert.Equal(23, atBeam.Blocks.Count);

            // The block over the stiffener goes, the others are pulled against its faces and the
            // slab left at the start is filled.
            var atStiffener = Blocks(i => i.StiffenerStrips = new List<ExclusionStrip> { Strip(5, 0, 5, 3, 0.06) });
            Assert.Equal(1, atStiffener.SkippedStiffener);
            var left = atStiffener.Blocks.Where(b => b.Center.X < 5).ToList();
            // The stiffener faces at 5 ± 0.06 bound the blocks on each side. The shortest block,
            // 0.14 m long, is one of the three fill pieces added at the start of the bays.
            Assert.Equal(4.94, left.Max(b => b.Corners.Max(c => c.X)), 4);
            Assert.Equal(5.06, atStiffener.Blocks.Where(b => b.Center.X > 5).Min(b => b.Corners.Min(c => c.X)), 4);
            Assert.Equal(3, atStiffener.AddedAtEnds);
            Assert.Equal(0.14, left.Min(b => b.Length), 4);

            // A notch by the stiffener holds one block of a column back, and the next column
            // packs against that block, not onto it.
            var notched = Blocks(i =>
            {
                // Cuts a 0.1 m wide, 1.6 m deep notch into the bottom edge just left of the
                // stiffener, on a 4 m high slab.
                i.Polygon.InsertRange(1, new[] { new Point3(4.85, 0, 3), new Point3(4.85, 1.6, 3), new Point3(4.95, 1.6, 3), new Point3(4.95, 0, 3) });
                i.StiffenerStrips = new List<ExclusionStrip> { Strip(5, 0, 5, 4, 0.06) };
            }, 10, 4);
            // No two blocks in the same row may overlap along x; the 1e-9 lets blocks that only
            // touch pass.
            Assert.All(notched.Blocks, a => Assert.DoesNotContain(notched.Blocks, b => b != a && b.Center.Y == a.Center.Y
                && Math.Abs(b.Center.X - a.Center.X) + 1e-9 < 0.5 * (a.Length + b.Length)));
        }

        [Fact]
        public void TwoWayBlocksFillEachCellBetweenRibFaces()
        {
            var r = Blocks(i =>
            {
                i.TwoWay = true;
                // The second plan is the same slab laid out at 90 degrees, so on this 3 by 3 m
                // slab each family has ribs at 1 and 2. The three blocks all lie between the faces
                // 1.06 and 1.94 of the middle cell column.
                i.Dir2RibPlan = RibGeometry.Build(new RibPlanInput { Polygon = i.Polygon, Spacing = 1, Z = 3, LayoutAngleDegrees = 90 });
                i.RibWidth2 = 0.12;
            }, 3, 3);
            Assert.Equal(3, r.Blocks.Count);
            Assert.All(r.Blocks, b => Assert.InRange(b.Center.X, 1.06, 1.94));
        }

        [Fact]
        public void MarqueeHitsEveryKindAndSegmentsCrossingTheBox()
        {
            var rib = new[] { Rib(-5, 1, 5, 1), Rib(-5, 9, 5, 9) };
            var block = new[] { new HollowBlock(1, new Point3(-3, -3, 0), new Point3(3, -3, 0), new Point3(3, 3, 0), new Point3(-3, 3, 0), 6, 6) };
            var ribs = new List<int>(); var hollows = new List<int>(); var stiffeners = new List<int>(); var dir2 = new List<int>();
            // The box runs from (-1, -1) to (3, 3). The rib at y = 1 and the vertical segment at x
            // = 0 cross it without an end inside, the block overlaps it, and the short segment
            // lies wholly inside it. The rib at y = 9 misses the box, so every list holds index 0
            // only.
            SelectionGeometry.CollectMarqueeHits(rib, block, new[] { Rib(0, -5, 0, 5) }, new[] { Rib(2, 2, 2.5, 2.5) },
                -1, -1, 3, 3, ribs, hollows, stiffeners, dir2);
            Assert.Equal(new[] { 0 }, ribs);
            Assert.Equal(new[] { 0 }, hollows);
            Assert.Equal(new[] { 0 }, stiffeners);
            Assert.Equal(new[] { 0 }, dir2);
        }
    }
}
