/*
 * xUnit tests for rib planning: geometry, boundary-beam detection, writing ribs into a host model
 * and resolving sections. Each test builds its model from text through Host and checks the counts
 * and errors the engine returns. The writer test calls Apply twice on one model, so the second
 * call sees the joints and frames from the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AMSPRO;
using DRADEREX.AddIns.JoistRibs.Ams;
using DRADEREX.AddIns.JoistRibs.Engine;
using Xunit;

namespace JoistRibs.Tests
{
    public class RibLayoutTests
    {
        /// <summary>
        /// Each case starts from a 10 by 7 rectangle at Z 3, and the lambda changes only what that
        /// case tests.
        /// </summary>
        static RibPlanResult Plan(Action<RibPlanInput> set)
        {
            var input = new RibPlanInput { Polygon = Host.Rect(0, 0, 10, 7), Z = 3 };
            set(input);
            return RibGeometry.Build(input);
        }

        [Fact]
        public void RibGeometryFollowsDirectionAngleOffsetAndBeams()
        {
            // With reference edge 1 the ribs run across the 7-long side, so every rib is 7 long.
            // Rotating GlobalX by 90 degrees gives the GlobalY count.
            var edge = Plan(i => i.EdgeIndex = 1);
            Assert.Equal(19, edge.Ribs.Count);
            Assert.All(edge.Ribs, r => Assert.Equal(7, r.Length, 6));
            Assert.Equal(13, Plan(i => i.DirectionMode = RibDirectionMode.GlobalX).Ribs.Count);
            Assert.Equal(19, Plan(i => i.DirectionMode = RibDirectionMode.GlobalY).Ribs.Count);
            Assert.Equal(19, Plan(i => { i.DirectionMode = RibDirectionMode.GlobalX; i.LayoutAngleDegrees = 90; }).Ribs.Count);

            // Lines closer to the reference edge than the offset are dropped.
            var offset = Plan(i => { i.EdgeOffset = 0.75; });
            Assert.Equal(0.75, offset.Ribs.Min(r => r.Start.Y), 6);

            // A strip at x = 4, longer than the polygon, cuts each of the 13 default ribs in two.
            // That gives 26 pieces, 13 clipped ribs, and a piece of length 4.
            var split = Plan(i => i.ExclusionStrips = new List<ExclusionStrip> { new ExclusionStrip(new Vec2(4, -1), new Vec2(4, 8), 0.15) });
            Assert.Equal(26, split.Ribs.Count);
            Assert.Equal(13, split.ClippedBoundary);
            Assert.Contains(split.Ribs, r => Math.Abs(r.Length - 4) < 1e-6);

            // Bad input comes back as an Error string, not an exception. Index 4 is past the last
            // edge of a four-edge polygon. Spacing 8 leaves no line inside.
            Assert.Equal("spacing must be > 0", Plan(i => i.Spacing = 0).Error);
            Assert.Equal("edge index out of range", Plan(i => i.EdgeIndex = 4).Error);
            Assert.Equal("no ribs inside polygon (check spacing / offset)", Plan(i => i.Spacing = 8).Error);
        }

        [Fact]
        public void BoundaryBeamQueryKeepsEdgeBeamsWithTheirWidth()
        {
            var host = Host.Model(@"
section 1 B300x600 0.6 0.3
joint 1 0 0 3
joint 2 10 0 3
joint 3 10 7 3
joint 4 0 7 3
joint 5 5 1 3
joint 6 5 6 3
joint 7 0 0 0
joint 8 0 7 0
frame 1 1 2 1
frame 2 2 3 9
frame 3 5 6 1
frame 4 7 1 1
frame 5 7 8 1");
            // All five frames are scanned. Frame 3 is interior, frame 4 is a column up to joint 1,
            // and frame 5 lies at z = 0, so only the frames on the outline at Z 3 stay.
            var r = BoundaryBeamQuery.Build(host, Host.Rect(0, 0, 10, 7), 0.4);
            Assert.Equal(5, r.FramesScanned);
            // The interior beam, the column and the beam a level below are not boundary beams.
            Assert.Equal(new[] { 1, 2 }, r.Strips.Select(s => s.FrameIndex));
            // Frame 1 takes half of its section width 0.3. Frame 2 points at section 9, which is
            // not defined, and gets half of the 0.4 passed to Build.
            Assert.Equal(0.15, r.Strips[0].HalfWidth, 6);
            Assert.Equal(0.2, r.Strips[1].HalfWidth, 6);
        }

        /// <summary>
        /// Host whose every EnsureGroup throws, used to check that a failure to create a group does
        /// not stop frame placement.
        /// </summary>
        sealed class NoGroups : AMSAPI
        {
            public override int EnsureGroup(string name) => throw new InvalidOperationException("groups are locked");
        }

        static RibPlanResult Ribs(params double[][] ends) => new RibPlanResult
        {
            Ok = true,
            Ribs = ends.Select((e, i) => new RibSegment(i + 1, new Point3(e[0], e[1], 3), new Point3(e[2], e[3], 3), "R")).ToList()
        };

        [Fact]
        public void RibWriterReusesJointsAndFramesAndCommitsOnlyWhatItCanPlace()
        {
            var host = Host.Model("material 1 S355 steel\njoint 1 0 0 3\njoint 2 0 5 3\nframe 1 1 2 0");
            var input = new RibPlanInput { GroupName = "G", SectionName = "" };
            // Rib 1 snaps its start onto joint 1 and adds one joint at (5,0). Rib 2 is the same
            // pair reversed, and rib 3 matches frame 1, so both count as duplicates.
            var r = RibWriter.Apply(host, input, Ribs(
                new[] { 0.004, 0, 5, 0 },   // starts within the tolerance of joint 1
                new[] { 5, 0, 0, 0.0 },     // the same rib drawn the other way
                new[] { 0, 0, 0, 5.0 }));   // frame 1 is already there
            Assert.True(r.Ok);
            Assert.Equal(1, r.FramesCreated);
            Assert.Equal(2, r.Duplicates);
            Assert.Equal(1, r.JointsCreated);
            // An empty SectionName is filled in on the input object itself.
            Assert.Equal("RIB200x100", input.SectionName);
            // The group holds the new frame 2 and the existing frame 1 matched as a duplicate.
            Assert.Equal(new[] { 2, 1 }, host.Groups.Single().Frames);

            // A rib shorter than the tolerance gives no frame, and its new joint is rolled back.
            r = RibWriter.Apply(host, input, Ribs(new[] { 20, 20, 20.005, 20 }));
            Assert.Equal("no valid frames after joint resolution", r.Error);
            Assert.False(host.TryGetJointData(4, out _));

            // The frame is still created. The group failure is reported only as a note prefixed
            // "group: ".
            var locked = new NoGroups();
            r = RibWriter.Apply(locked, new RibPlanInput(), Ribs(new[] { 0, 0, 5.0, 0 }));
            Assert.True(r.Ok);
            Assert.Single(locked.GetFrameList());
            Assert.Equal("group: groups are locked", r.SectionNote);
        }

        [Fact]
        public void SectionBridgePrefersSteelAndReusesSameNamedSections()
        {
            var host = Host.Model("material 1 C30 concrete\nmaterial 2 S355 steel\nsection 1 B300x600 0.6 0.3");
            // With 0, the steel material 2 is chosen over the concrete material listed first. A
            // nonzero id that exists is returned as is.
            Assert.Equal(2, SectionBridge.ResolveMaterialId(host, 0, out _));
            Assert.Equal(1, SectionBridge.ResolveMaterialId(host, 1, out _));
            // The name is matched without regard to case, so section 1 is returned and the section
            // list keeps its single entry.
            Assert.Equal(1, SectionBridge.EnsureRect(host, "b300x600", 0.2, 0.1, 2, out _));
            Assert.Single(host.GetSectionList());

            var empty = Host.Model("");
            // When the model has no material, a steel one is created.
            int steel = SectionBridge.ResolveMaterialId(empty, 0, out _);
            Assert.True(empty.GetMaterials().Single(m => m.Index == steel).IsSteel);
        }
    }
}
