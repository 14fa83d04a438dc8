/*
 * Tests for the shared section library: choosing a section in the picker dialog during rib
 * placement, parsing and filtering library XML, loading library files from a folder, and drawing
 * section outlines. The picker test drives real WinForms controls from an Application.Idle
 * handler, since the dialog blocks the test thread while it is open.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.Shared.Sections;
using Xunit;

namespace JoistRibs.Tests
{
    public class SectionLibraryTests
    {
        [Fact]
        public void SectionChosenInThePickerIsImportedForTheNewRibs()
        {
            // The picker reads its library files from this data folder.
            Myglobals.theApplicationData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var host = Host.Model(Host.OneSlab);
            int picked = 0;
            EventHandler choose = null;
            // Idle fires repeatedly. The handler waits until the picker form exists, then
            // unsubscribes so it acts only once.
            choose = delegate
            {
                var picker = Application.OpenForms.OfType<SectionPicker>().SingleOrDefault();
                if (picker == null) return;
                Application.Idle -= choose;
                // Category index 1 with search "300" narrows the seven sections to one. Its area
                // label is shown in mm².
                Host.Find<ComboBox>(picker, "Category").SelectedIndex = 1;
                Host.Find<TextBox>(picker, "Search").Text = "300";
                picked = Host.Find<ListBox>(picker, "Sections").Items.Count;
                Assert.Equal("1 of 7 sections", Host.Find<Label>(picker, "Count").Text);
                Assert.Equal("A = 5380 mm²", Host.Find<Label>(picker, "Area").Text);
                Host.Find<Button>(picker, "Ok").PerformClick();
            };
            using (var form = Host.Open(host))
            {
                Application.Idle += choose;
                // Browse opens the picker and returns only after Ok closes it, so picked is
                // already set on the next line.
                Host.Click(form, "Browse");
                Assert.Equal(1, picked);
                Host.Click(form, "Btn_PlaceRibs");
                // The 13 ribs each get two new joints, giving 26, all on the imported section.
                Assert.Contains("Placed: 13 frames created, 0 duplicates, 26 joints created, section IPE300.", Host.Status(form));
            }
            var section = host.GetSectionList().Single(s => s.Name == "IPE300");
            Assert.True(host.TryGetSectionProfile(section.Index, out var profile));
            // The imported profile reads back a width of 0.15 in model units.
            Assert.Equal(0.15, profile.Width, 6);
            Assert.Equal(13, host.GetFrameList().Count(f => f.Section == section.Index));
        }

        /// <summary>
        /// The XML places one section before CONTROL, a label-less section, repeated and
        /// non-numeric tags, and a lower-case tag name. Each one exercises a parsing rule.
        /// </summary>
        const string Xml = @"<LIB>
  <STEEL_BOX><LABEL>EARLY</LABEL><HT>100</HT></STEEL_BOX>
  <CONTROL><LENGTH_UNITS>in</LENGTH_UNITS></CONTROL>
  <STEEL_I_SECTION><LABEL>W8X10</LABEL><DESIGNATION>Wide 8</DESIGNATION><D>7.89</D><D>9</D><BF>x</BF><BF>3.94</BF></STEEL_I_SECTION>
  <STEEL_I_SECTION><DESIGNATION>no label</DESIGNATION><D>5</D></STEEL_I_SECTION>
  <steel_box><LABEL>HSS4X4</LABEL></steel_box>
</LIB>";

        [Fact]
        public void ParseFilterAndLoadFollowTheFileLayout()
        {
            var all = SectionLibrary.Parse(Xml, "US");
            // The label-less section is skipped. EARLY comes before the CONTROL block, so it gets
            // the default "mm", and later sections get "in".
            Assert.Equal(new[] { "EARLY", "W8X10", "HSS4X4" }, all.Select(s => s.Label));
            Assert.Equal(new[] { "mm", "in", "in" }, all.Select(s => s.Units));
            // The first D is used and the second is ignored. BF "x" does not parse, so 3.94 is
            // taken.
            Assert.Equal(7.89, all[1].Depth);
            Assert.Equal(3.94, all[1].Width);
            Assert.Equal(new[] { "STEEL_BOX", "STEEL_I_SECTION" }, SectionLibrary.Categories(all));
            // Category filtering ignores case, so the lower-case steel_box entry matches. The text
            // filter matches the designation "Wide 8".
            Assert.Equal(new[] { "EARLY", "HSS4X4" }, SectionLibrary.Filter(all, "steel_box", null).Select(s => s.Label));
            Assert.Equal("W8X10", SectionLibrary.Filter(all, null, "wide").Single().Label);

            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "US.xml"), Xml);
            Assert.Equal(3, SectionLibrary.Load(folder, "US").Count);
            // Load caches by library name. "us.XML" returns the same list object as "US", so name
            // case and the .xml extension do not matter.
            Assert.Same(SectionLibrary.Load(folder, "US"), SectionLibrary.Load(folder, "us.XML"));
            Assert.Equal(new[] { "US" }, SectionLibrary.ListLibraries(folder));
            Directory.Delete(folder, true);
        }

        static LibrarySection Section(string category, params (string Key, double Value)[] values)
        {
            var s = new LibrarySection { Category = category };
            foreach (var v in values) s.Values[v.Key] = v.Value;
            return s;
        }

        [Fact]
        public void OutlinesFollowTheSectionType()
        {
            var i = SectionShapes.Outline(Section("STEEL_I_SECTION", ("D", 200), ("BF", 100), ("TF", 10), ("TW", 6))).Single();
            Assert.Equal(12, i.Length);
            Assert.Equal(200, i.Max(p => p.Y) - i.Min(p => p.Y));
            Assert.Equal(100, i.Max(p => p.X) - i.Min(p => p.X));

            var box = SectionShapes.Outline(Section("STEEL_BOX", ("HT", 200), ("B", 100), ("TF", 10), ("TW", 6)));
            Assert.Equal(2, box.Count);
            // The box inner loop is 100 − 2×6 = 88 wide and 200 − 2×10 = 180 high.
            Assert.Equal(88, box[1].Max(p => p.X) - box[1].Min(p => p.X), 3);
            Assert.Equal(180, box[1].Max(p => p.Y) - box[1].Min(p => p.Y), 3);

            var pipe = SectionShapes.Outline(Section("STEEL_PIPE", ("OD", 100), ("TDES", 5)));
            // The pipe inner radius is 50 − 5 = 45.
            Assert.Equal(45, pipe[1].Max(p => p.X), 3);

            var pair = SectionShapes.Outline(Section("STEEL_DOUBLE_CHANNEL", ("D", 200), ("B", 200), ("TF", 10), ("TW", 6), ("DIS", 10)));
            // DIS 10 separates the two channels, so each lies 5 from the centre line.
            Assert.Equal(5, pair[0].Min(p => p.X), 3);
            Assert.Equal(-5, pair[1].Max(p => p.X), 3);
            Assert.Equal(100, pair[0].Max(p => p.X), 3);

            Assert.Empty(SectionShapes.Outline(Section("STEEL_I_SECTION", ("D", 200), ("BF", 100), ("TW", 6))));
        }
    }
}
