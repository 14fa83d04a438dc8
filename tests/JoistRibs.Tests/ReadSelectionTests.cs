/*
 * Tests how the add-in reads the model selection and speaks the host's language. Through the
 * window and the add-in entry it checks the merged outline of adjacent slabs, the localized
 * message for a wall, and that one docked window exists at a time. It calls SlabUnion and
 * ShellFootprint directly for their rejection keys and joint handling, and checks that the Arabic
 * and Russian resource tables match the English one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using AMSPRO;
using DRADEREX.AddIns.JoistRibs;
using DRADEREX.AddIns.JoistRibs.Ams;
using DRADEREX.AddIns.JoistRibs.Engine;
using DRADEREX.AddIns.JoistRibs.Ui;
using Xunit;

namespace JoistRibs.Tests
{
    public class ReadSelectionTests
    {
        [Fact]
        public void WindowShowsMergedOutlineOfAdjacentSlabsOrTheMessageForAWall()
        {
            using (var form = Host.Open(Host.Model(Host.TwoSlabs)))
                Assert.StartsWith("Slab #1 \"S1\", #2 \"S2\": 6 joints.", Host.Status(form));

            var wall = Host.Model("language Russian\njoint 1 0 0 0\njoint 2 6 0 0\njoint 3 6 0 3\njoint 4 0 0 3\nshell 1 wall W1 1 2 3 4\nselect 1");
            using (var form = Host.Open(wall))
                Assert.Equal(Strings.GetFor(AmsLanguage.Russian, "Msg_WrongKindWall"), Host.Status(form));
        }

        [Fact]
        public void AddInEntryLocalizesAndDocksOneWindowAtATime()
        {
            var addIn = new JoistRibsAddIn();
            // Display info is localized before any host is loaded, but execution waits until
            // OnLoaded supplies one.
            Assert.Equal("أعصاب البلاطة", addIn.GetDisplayInfo(AmsLanguage.Arabic).Name);
            Assert.Equal("Моделирование", addIn.GetDisplayInfo(AmsLanguage.Russian).Category);
            Assert.False(addIn.CanExecute());

            var host = Host.Model(Host.TwoSlabs + "\nlanguage Arabic");
            addIn.OnLoaded(new TestContext { Host = host });
            Assert.True(addIn.CanExecute());
            Assert.Equal("أعصاب البلاطة", addIn.Name);
            // A second Execute opens no second window. The host's Arabic setting makes the form
            // right-to-left, and Shutdown disposes it.
            addIn.Execute();
            addIn.Execute();
            var form = Application.OpenForms.OfType<RibForm>().Single();
            Assert.Equal(RightToLeft.Yes, form.RightToLeft);
            addIn.Shutdown();
            Assert.True(form.IsDisposed);
            Assert.Empty(Application.OpenForms.OfType<RibForm>());
        }

        /// <summary>
        /// Supplies the host and no settings store.
        /// </summary>
        sealed class TestContext : IAddInContext
        {
            public AMSAPI Host { get; set; }
            public AddInSettings Settings => null;
        }

        [Fact]
        public void SlabUnionMergesSharedEdgesAndRejectsOtherContacts()
        {
            Assert.True(SlabUnion.TryBuild(new[] { Host.Rect(0, 0, 6, 7), Host.Rect(6, 0, 12, 7) }, out var union, out _));
            // The union of the two rectangles keeps the corners at x = 6, so it has 6 points and
            // spans x from 0 to 12.
            Assert.Equal(6, union.Count);
            Assert.Equal(12, union.Max(p => p.X));

            // A rejection returns the resource key of its reason: different heights, a gap between
            // the slabs, or contact at only one corner.
            Assert.False(SlabUnion.TryBuild(new[] { Host.Rect(0, 0, 6, 7), Host.Rect(6, 0, 12, 7, 6) }, out _, out var key));
            Assert.Equal("Msg_SlabsDifferentZ", key);
            Assert.False(SlabUnion.TryBuild(new[] { Host.Rect(0, 0, 6, 7), Host.Rect(8, 0, 12, 7) }, out _, out key));
            Assert.Equal("Msg_SlabsNotAdjacent", key);
            // Touching at one corner only is no shared edge.
            Assert.False(SlabUnion.TryBuild(new[] { Host.Rect(0, 0, 6, 7), Host.Rect(6, 7, 12, 14) }, out _, out key));
            Assert.Equal("Msg_SlabsNotAdjacent", key);
        }

        [Fact]
        public void ShellFootprintPicksSlabsAndDropsUnresolvedJoints()
        {
            var data = new Dictionary<int, ShellData>
            {
                { 1, new ShellData { Index = 1, Kind = ShellKind.Wall } },
                { 2, new ShellData { Index = 2, Kind = ShellKind.Slab, Name = "S2", Joints = new List<int> { 1, 2, 3, 4 } } },
            };
            // Index 9 has no shell data and is dropped. The wall is left out but is reported
            // through sawWall.
            var slabs = ShellFootprint.PickAllSlabs(new[] { 1, 2, 9 }, i => data.TryGetValue(i, out var d) ? d : null, out bool sawWall);
            Assert.True(sawWall);
            Assert.Equal(2, slabs.Single().Index);

            // The fourth Point3 argument is the joint index. Joint 4 cannot be resolved, so it is
            // dropped and the three joints left still make a valid polygon.
            var r = ShellFootprint.BuildPolygon(slabs[0], j => j == 4 ? null : new Point3(j, j * j, 0, j));
            Assert.True(r.Ok);
            Assert.Equal(new[] { 1, 2, 3 }, r.Polygon.Select(p => p.JointIndex));
            // With only two joints left the footprint fails with Msg_ShellFewJoints.
            r = ShellFootprint.BuildPolygon(slabs[0], j => j > 2 ? null : new Point3(j, 0, 0, j));
            Assert.Equal("Msg_ShellFewJoints", r.ErrorKey);
        }

        [Fact]
        public void StringsFallBackToEnglishThenToTheKey()
        {
            // Language value 42 is not a known language, so the English text is used. A key found
            // in no table comes back unchanged.
            Assert.Equal("Joist Ribs", Strings.GetFor((AmsLanguage)42, "Meta_Name"));
            Assert.Equal("No_Such_Key", Strings.GetFor(AmsLanguage.Arabic, "No_Such_Key"));
            // Every English text has its own translations, with the same placeholders.
            var en = Table("En").GetResourceSet(CultureInfo.InvariantCulture, true, true);
            foreach (var table in new[] { Table("Ar"), Table("Ru") })
                foreach (DictionaryEntry e in en)
                {
                    string text = table.GetString((string)e.Key, CultureInfo.InvariantCulture);
                    Assert.NotNull(text);
                    // Only placeholders {0} to {7} are compared; each must be present in both
                    // texts or absent from both.
                    for (int i = 0; i < 8; i++)
                        Assert.Equal(((string)e.Value).Contains("{" + i + "}"), text.Contains("{" + i + "}"));
                }
        }

        /// <summary>
        /// Opens the string table whose name is "Strings" with the given language suffix, taken
        /// from the add-in's assembly.
        /// </summary>
        static ResourceManager Table(string lang) =>
            new ResourceManager("DRADEREX.AddIns.JoistRibs.Resources.Strings" + lang, typeof(Strings).Assembly);
    }
}
