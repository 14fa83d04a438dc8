/*
 * Tests rib placement through the window on the OneSlab and TwoSlabs host models. They cover the
 * direction switch on an edge click, leaving deleted ribs out, joint sharing at a shared beam,
 * group creation, duplicate detection on a repeated click, refusal of a missing section, and
 * reloading inputs from a settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.JoistRibs.Ams;
using DRADEREX.AddIns.JoistRibs.Engine;
using DRADEREX.AddIns.JoistRibs.Ui;
using Xunit;

namespace JoistRibs.Tests
{
    public class PlaceRibsTests
    {
        [Fact]
        public void PickedEdgeLaysRibsAlongItAndDeleteLeavesSelectedRibsOut()
        {
            using (var form = Host.Open(Host.Model(Host.OneSlab)))
            {
                Assert.Contains("4 boundary beams among 4 frames.", Host.Status(form));
                Assert.Contains("13 ribs, 0 spans cut at beams.", Host.Status(form));
                Host.Find<ComboBox>(form, "Lbl_Direction").SelectedIndex = (int)RibDirectionMode.GlobalX;
                // Clicking edge 1 switches the direction mode to AlongEdge even after GlobalX was
                // chosen, and the layout changes from 13 to 19 ribs.
                Host.Raise(form, "EdgeClicked", 1);
                Assert.Equal((int)RibDirectionMode.AlongEdge, Host.Find<ComboBox>(form, "Lbl_Direction").SelectedIndex);
                Assert.Contains("19 ribs", Host.Status(form));

                Host.Select(form, PreviewHitKind.Rib, 0);
                // Rib index 0 is shown to the user as #1.
                Assert.Contains("Selected #1, 7.00 m long.", Host.Status(form));
                Host.Raise(form, "DeleteRequested");
                Host.Find<ComboBox>(form, "Lbl_SectionSource").SelectedIndex = (int)SectionSourceKind.ExistingIndex;
                Host.Click(form, "Btn_PlaceRibs");
                // 18 frames are the 19 ribs less the deleted one. 36 joints is two per rib, since
                // none of these ribs meet.
                Assert.Contains("Placed: 18 frames created, 0 duplicates, 36 joints created, section B300x600.", Host.Status(form));
            }
        }

        [Fact]
        public void PlacingAddsJointsFramesAndGroupsOnceAndSplitsAtTheSharedBeam()
        {
            var host = Host.Model(Host.TwoSlabs);
            using (var form = Host.Open(host))
            {
                Assert.Contains("26 ribs, 13 spans cut at beams.", Host.Status(form));
                Host.Find<CheckBox>(form, "Chk_SlabGroup").Checked = true;
                Host.Find<TextBox>(form, "Lbl_ExtraGroups").Text = "Level 3, Ribs";
                Host.Click(form, "Btn_PlaceRibs");
                // The 26 ribs need 39 joints: 52 ends less 13 joints shared where the cut spans
                // meet at the beam. 31 frames are these 26 plus the 5 already in the model.
                Assert.Contains("Placed: 26 frames created, 0 duplicates, 39 joints created, section RIB300x150.", Host.Status(form));
                Assert.Equal(31, host.GetFrameList().Count);
                // The groups are the fixed JoistRibs group, the two comma-separated extra names
                // with their spaces trimmed, and a group named after the slabs. Only the slab
                // group also holds the shells.
                Assert.Equal(new[] { "JoistRibs", "Level 3", "Ribs", "#1 \"S1\", #2 \"S2\"" }, host.Groups.Select(g => g.Name));
                Assert.All(host.Groups, g => Assert.Equal(26, g.Frames.Count));
                Assert.Equal(new[] { 1, 2 }, host.Groups[3].Shells);
                Assert.Empty(host.Groups[0].Shells);

                // A second click finds all 26 frames already present and adds nothing.
                Host.Click(form, "Btn_PlaceRibs");
                Assert.Contains("Placed: 0 frames created, 26 duplicates, 0 joints created", Host.Status(form));
                Assert.Equal(31, host.GetFrameList().Count);
            }
        }

        [Fact]
        public void InvalidExistingSectionChangesNothing()
        {
            // Removing section 1 from the script makes the ExistingIndex choice invalid. The model
            // keeps its 4 frames and gets no joint at index 5.
            var host = Host.Model(Host.OneSlab.Replace("section 1 B300x600 0.6 0.3", ""));
            using (var form = Host.Open(host))
            {
                Host.Find<ComboBox>(form, "Lbl_SectionSource").SelectedIndex = (int)SectionSourceKind.ExistingIndex;
                Host.Click(form, "Btn_PlaceRibs");
                Assert.Contains("Nothing placed: the chosen model section does not exist", Host.Status(form));
                Assert.Equal(4, host.GetFrameList().Count);
                Assert.False(host.TryGetJointData(5, out _));
            }
        }

        [Fact]
        public void InputsComeBackFromTheSettings()
        {
            // Inputs are written to this file when the form closes and read back by the next form.
            // A spacing of 0.7 m gives 9 ribs instead of 13.
            string path = Path.GetTempFileName();
            using (var form = Host.Open(Host.Model(Host.OneSlab), new AddInSettings(path)))
            {
                Host.Find<NumericUpDown>(form, "Lbl_Spacing").Value = 0.7m;
                Host.Find<CheckBox>(form, "Chk_SlabGroup").Checked = true;
                form.Close();
            }
            using (var form = Host.Open(Host.Model(Host.OneSlab), new AddInSettings(path)))
            {
                Assert.Equal(0.7m, Host.Find<NumericUpDown>(form, "Lbl_Spacing").Value);
                Assert.True(Host.Find<CheckBox>(form, "Chk_SlabGroup").Checked);
                Assert.Contains("9 ribs", Host.Status(form));
            }
            File.Delete(path);
        }
    }
}
