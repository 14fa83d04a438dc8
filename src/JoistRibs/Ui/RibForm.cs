/*
 * Builds the joist rib settings window, keeps its inputs in the add-in settings between sessions,
 * and drives the rib engine from them. Reading the host selection gives a slab footprint.
 * ReadBeams then finds the boundary beam strips, and Recompute builds the main rib plan with the
 * optional perimeter, stiffener, second-direction and hollow-block layers. ShowPlan hands these
 * layers to the preview and sums them up on the status line. The form's fields carry this state
 * from one event to the next, so Recompute must follow ReadBeams whenever the slab or the fallback
 * width changes. Deleting in the preview trims the stored layers, and the place buttons write
 * those same layers to the host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DRADEREX.AddIns.JoistRibs.Ams;
using DRADEREX.AddIns.JoistRibs.Engine;
using DRADEREX.AddIns.Shared.Sections;
using AMSPRO;

namespace DRADEREX.AddIns.JoistRibs.Ui
{
    // The joist rib window: a scrolling settings pane on the left, the preview on the right and
    // a status line under them. Every text comes from Strings in the host's language.
    public sealed class RibForm : Form
    {
        /// <summary>
        /// The host model, used for the selection, the section list and libraries, and for writing
        /// the ribs and blocks.
        /// </summary>
        private readonly AMSAPI host;
        /// <summary>
        /// May be null; restoring and storing the inputs then do nothing.
        /// </summary>
        private readonly AddInSettings settings;
        // Controls are placed by Top and Left, then StackLayout.Restack turns them into rows.
        private readonly Panel settingsPane = new Panel();
        private readonly PreviewPanel preview = new PreviewPanel();
        private readonly Label status = new Label();
        // Every input is remembered in the settings under its Name.
        private readonly List<Control> inputs = new List<Control>();
        /// <summary>
        /// Top of the next row that AddRow places; each row moves it down 30 pixels.
        /// </summary>
        private int rowTop = 8;
        // Set while the inputs are filled in, so that no change recomputes half-set values.
        private bool loading = true;

        private readonly NoWheelNumericUpDown fallbackWidth, spacing, edgeOffset, layoutAngle, minLength;
        private readonly NoWheelNumericUpDown rectDepth, rectWidth, jointTolerance;
        private readonly NoWheelNumericUpDown stiffenerOffset, spacing2, ribWidth2, blockLength, blockWidth, ribWidth;
        private readonly NoWheelComboBox direction, sectionSource, existingSection, library;
        private readonly TextBox sectionName, librarySection, groupName, extraGroups;
        private readonly CheckBox slabGroup, perimeterRibs, stiffener, twoWay, hollow, rotate90;

        /// <summary>
        /// Null until the first ReadSelection; while it is null or not Ok, ReadBeams and Recompute
        /// return at once.
        /// </summary>
        private ShellFootprintResult footprint;
        /// <summary>
        /// Starts empty so that its strips can be read before any beams have been queried.
        /// </summary>
        private BoundaryBeamQueryResult beams = new BoundaryBeamQueryResult();
        /// <summary>
        /// Null until a selection has been read, and set back to null whenever a new one is read.
        /// </summary>
        private RibPlanResult plan;
        // The layers beside the ribs; each is empty (or null) while its check box is off.
        private List<RibSegment> perimeter = new List<RibSegment>(), coveredEdges = new List<RibSegment>();
        private List<RibSegment> stiffeners = new List<RibSegment>();
        /// <summary>
        /// The second-direction plan, built only while Two-way is checked.
        /// </summary>
        private RibPlanResult dir2;
        /// <summary>
        /// Null while hollow blocks are off or the main plan failed.
        /// </summary>
        private HollowBlockResult blocks;
        /// <summary>
        /// Polygon edge the ribs follow in along-edge mode, set by clicking an edge in the preview.
        /// </summary>
        private int edgeIndex;
        // The status line: the slab and its beams, the plan, then the last action.
        private string slabText = "", planText = "";

        public RibForm(AMSAPI host, AddInSettings settings)
        {
            this.host = host;
            this.settings = settings;
            // The language is set before the first Strings call, so every text below comes out in
            // it.
            Strings.Language = host.CurrentLanguage;
            Text = Strings.Get("Form_Title");
            if (Strings.IsRightToLeft)
            {
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
            }
            ClientSize = new Size(1120, 760);
            StartPosition = FormStartPosition.CenterScreen;

            AddRow(NewButton("Btn_ReadSelection", delegate { ReadSelection(); }));
            fallbackWidth = AddNumber("Lbl_FallbackWidth", 0.25m, 0.01m, 5m, 3);
            // The fallback width feeds the beam query, so the beams are read again before the plan
            // is rebuilt.
            fallbackWidth.ValueChanged += delegate { ReadBeams(); Recompute(); };
            direction = AddChoice("Lbl_Direction", "Dir_AlongEdge", "Dir_GlobalX", "Dir_GlobalY");
            spacing = AddNumber("Lbl_Spacing", 0.5m, 0.05m, 20m, 3);
            edgeOffset = AddNumber("Lbl_EdgeOffset", 0m, 0m, 20m, 3);
            layoutAngle = AddNumber("Lbl_LayoutAngle", 0m, -180m, 180m, 1);
            minLength = AddNumber("Lbl_MinLength", 0.05m, 0.01m, 20m, 3);
            // A change in any of these only rebuilds the plan from the stored footprint and beams.
            foreach (var n in new[] { spacing, edgeOffset, layoutAngle, minLength })
                n.ValueChanged += delegate { Recompute(); };
            direction.SelectedIndexChanged += delegate { Recompute(); };
            perimeterRibs = AddCheck("Chk_Perimeter");
            stiffener = AddCheck("Chk_Stiffener");
            stiffenerOffset = AddNumber("Lbl_StiffenerOffset", 0m, -50m, 50m, 2);
            twoWay = AddCheck("Chk_TwoWay");
            spacing2 = AddNumber("Lbl_Spacing2", 0.5m, 0.05m, 20m, 3);
            ribWidth2 = AddNumber("Lbl_RibWidth2", 0.12m, 0m, 2m, 3);
            hollow = AddCheck("Chk_Hollow");
            blockLength = AddNumber("Lbl_BlockLength", 0.4m, 0.05m, 5m, 3);
            blockWidth = AddNumber("Lbl_BlockWidth", 0.35m, 0.05m, 5m, 3);
            rotate90 = AddCheck("Chk_Rotate90");
            ribWidth = AddNumber("Lbl_RibWidth", 0.12m, 0m, 2m, 3);
            foreach (var n in new[] { stiffenerOffset, spacing2, ribWidth2, blockLength, blockWidth, ribWidth })
                n.ValueChanged += delegate { Recompute(); };
            foreach (var c in new[] { perimeterRibs, stiffener, twoWay, hollow, rotate90 })
                c.CheckedChanged += delegate { Recompute(); };

            sectionSource = AddChoice("Lbl_SectionSource", "Src_CreateRect", "Src_ExistingIndex", "Src_ImportLibrary");
            rectDepth = AddNumber("Lbl_RectDepth", 0.3m, 0.01m, 5m, 3);
            rectWidth = AddNumber("Lbl_RectWidth", 0.15m, 0.01m, 5m, 3);
            sectionName = AddText("Lbl_SectionName", "");
            existingSection = AddChoice("Lbl_ExistingSection");
            // The existing sections are filled in before RestoreSettings, so a stored index can be
            // checked against their count.
            existingSection.Items.AddRange(host.GetSectionList().ToArray());
            if (existingSection.Items.Count > 0) existingSection.SelectedIndex = 0;
            library = AddChoice("Lbl_Library");
            // Editable, so a library name can be typed as well as picked; it is therefore stored
            // and restored by its text, not by its index.
            library.DropDownStyle = ComboBoxStyle.DropDown;
            library.Items.AddRange(SectionBridge.GetLibraries(host).ToArray());
            librarySection = AddText("Lbl_LibrarySection", "");
            var browse = new Button { Name = "Browse", Text = SectionPickerText.Get(Strings.Language, "Browse"), Width = 100, Height = 26 };
            browse.Click += delegate { BrowseLibrary(); };
            // An empty label keeps the Browse button in the input column.
            AddRow(new Label(), browse);
            groupName = AddText("Lbl_GroupName", "JoistRibs");
            extraGroups = AddText("Lbl_ExtraGroups", "");
            slabGroup = AddCheck("Chk_SlabGroup");
            jointTolerance = AddNumber("Lbl_JointTolerance", 0.01m, 0.001m, 1m, 3);
            AddRow(NewButton("Btn_PlaceRibs", delegate { PlaceRibs(); }));
            var placeBlocks = NewButton("Btn_PlaceBlocks", delegate { PlaceBlocks(); });
            // Placing blocks needs the host's graphics interface; without it the button stays
            // disabled.
            placeBlocks.Enabled = HollowBlockWriter.HasGraphicsApi(host);
            AddRow(placeBlocks);
            // Restack runs once, after every row has been added.
            StackLayout.Restack(settingsPane);

            var scroll = new Panel { Dock = DockStyle.Left, Width = 400, AutoScroll = true };
            scroll.Controls.Add(settingsPane);
            status.Name = "Status";
            status.Dock = DockStyle.Bottom;
            status.Height = 96;
            status.Padding = new Padding(6, 4, 6, 4);
            preview.Name = "Preview";
            preview.Dock = DockStyle.Fill;
            preview.EdgeClicked += PickEdge;
            preview.SelectionChanged += ShowSelection;
            preview.DeleteRequested += DeleteSelected;
            // Docking is laid out from the last-added control backwards. The status line therefore
            // spans the full bottom, the settings column takes the left of what remains, and the
            // preview, added first and docked Fill, gets the rest.
            Controls.Add(preview);
            Controls.Add(scroll);
            Controls.Add(status);

            // Restoring runs while loading is still true, so the change events it raises rebuild
            // nothing. The first read and recomputation then run once, with every value already
            // set.
            RestoreSettings();
            loading = false;
            ReadSelection();
        }

        private void AddRow(params Control[] row)
        {
            // The first control starts at 8 and later ones start no further left than 190, so
            // inputs line up in one column after their labels. A 100-pixel label gives 8 + 100 +
            // 10 = 118, which is raised to 190; a 200-pixel label pushes its input to 218.
            int left = 8;
            foreach (var c in row)
            {
                c.Left = left;
                c.Top = rowTop;
                left = Math.Max(left + c.Width + 10, 190);
                settingsPane.Controls.Add(c);
            }
            rowTop += 30;
        }

        private Button NewButton(string key, EventHandler click)
        {
            // The key is also the button's Name; buttons never go into inputs, so they are never
            // stored.
            var b = new Button { Name = key, Text = Strings.Get(key), Width = 170, Height = 26 };
            b.Click += click;
            return b;
        }

        private T AddInput<T>(string key, T input) where T : Control
        {
            // The key becomes the settings key; the caption label is not an input.
            input.Name = key;
            inputs.Add(input);
            AddRow(new Label { Text = Strings.Get(key), AutoSize = true }, input);
            return input;
        }

        private NoWheelNumericUpDown AddNumber(string key, decimal value, decimal min, decimal max, int decimals)
        {
            // Minimum and Maximum are assigned before Value because NumericUpDown rejects a value
            // outside its current range. Inputs with two or more decimals step by 0.05 and the
            // others by 1, so the one-decimal layout angle moves in whole degrees.
            return AddInput(key, new NoWheelNumericUpDown
            {
                Minimum = min, Maximum = max, DecimalPlaces = decimals, Value = value, Width = 100,
                Increment = decimals > 1 ? 0.05m : 1m
            });
        }

        private NoWheelComboBox AddChoice(string key, params string[] itemKeys)
        {
            var c = AddInput(key, new NoWheelComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 });
            // The item keys are translated for display; BuildInput and the settings use only the
            // index.
            foreach (var k in itemKeys) c.Items.Add(Strings.Get(k));
            // A list created with no item keys, such as the existing-section or library list,
            // starts with nothing selected.
            if (itemKeys.Length > 0) c.SelectedIndex = 0;
            return c;
        }

        private TextBox AddText(string key, string value) => AddInput(key, new TextBox { Text = value, Width = 180 });

        private CheckBox AddCheck(string key)
        {
            // A check box shows its own caption, so it takes a row alone with no separate label.
            var c = new CheckBox { Name = key, Text = Strings.Get(key), AutoSize = true };
            inputs.Add(c);
            AddRow(c);
            return c;
        }

        private void RestoreSettings()
        {
            if (settings == null) return;
            foreach (var c in inputs)
            {
                string v = settings.GetValue(c.Name);
                // A key with no stored value leaves the control at its default. Text boxes and the
                // editable library list fall through to the last branch and take the text as it
                // is.
                if (v == null) continue;
                if (c is NumericUpDown n)
                {
                    // The value is parsed with the invariant culture to match StoreSettings, then
                    // clamped into range: a stored spacing of 30 becomes 20. Text that does not
                    // parse is ignored.
                    if (decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                        n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, d));
                }
                else if (c is CheckBox cb) cb.Checked = v == "1";
                else if (c is ComboBox list && list.DropDownStyle == ComboBoxStyle.DropDownList)
                {
                    // An index outside the current items, such as -1 or one past the end after
                    // sections were removed, is ignored.
                    if (int.TryParse(v, out int i) && i >= 0 && i < list.Items.Count) list.SelectedIndex = i;
                }
                else c.Text = v;
            }
        }

        private void StoreSettings()
        {
            if (settings == null) return;
            foreach (var c in inputs)
            {
                // Numbers use the invariant culture so that a comma decimal separator cannot break
                // RestoreSettings. A list with nothing selected stores -1, which restoring skips.
                // Check boxes store only 1 or 0.
                string v = c is NumericUpDown n ? n.Value.ToString(CultureInfo.InvariantCulture)
                    : c is CheckBox cb ? (cb.Checked ? "1" : "0")
                    : c is ComboBox list && list.DropDownStyle == ComboBoxStyle.DropDownList ? list.SelectedIndex.ToString(CultureInfo.InvariantCulture)
                    : c.Text;
                settings.SetValue(c.Name, v);
            }
            settings.Save();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Settings are saved before the base class raises FormClosed.
            StoreSettings();
            base.OnFormClosed(e);
        }

        private void SetStatus(string action)
        {
            // Empty parts are dropped, so a failed slab read with no action shows only its error
            // line.
            status.Text = string.Join(Environment.NewLine, new[] { slabText, planText, action }.Where(s => !string.IsNullOrEmpty(s)));
        }

        /// <summary>Reads the selected slab(s) from the host and shows the outline, or the reason it can't.</summary>
        private void ReadSelection()
        {
            footprint = ShellFootprint.ReadSelectedSlab(host);
            // The old plan is cleared first, so nothing from the previous slab survives a failed
            // read.
            plan = null;
            planText = "";
            if (!footprint.Ok)
            {
                // On failure the beams and preview are emptied and the error key's text becomes
                // the slab line.
                beams = new BoundaryBeamQueryResult();
                preview.SetBoundaryStrips(null);
                preview.SetData(null, null, -1);
                slabText = Strings.Get(footprint.ErrorKey);
                SetStatus(null);
                return;
            }
            // An edge picked on an earlier slab is kept only if the new outline still has it: edge
            // 6 on a four-edge outline falls back to 0.
            if (edgeIndex >= footprint.Polygon.Count) edgeIndex = 0;
            // Beams are read before Recompute because the plan uses their strips as exclusions.
            ReadBeams();
            Recompute();
        }

        private void ReadBeams()
        {
            if (loading || footprint == null || !footprint.Ok) return;
            beams = BoundaryBeamQuery.Build(host, new List<IList<Point3>>(footprint.SourcePolygons), (double)fallbackWidth.Value);
            preview.SetBoundaryStrips(beams.Strips);
            // The preview draws beams at half the fallback width: 0.25 gives 0.125.
            preview.SetDisplayBeamHalfWidth((double)fallbackWidth.Value / 2);
            // The slab line names the slab or slabs and their joint count, then the boundary
            // frames found out of the frames scanned.
            slabText = Strings.Format("Status_Slab",
                ShellFootprint.FormatSlabLabel(footprint.SlabIndexes, footprint.SlabNames), footprint.JointCount)
                + " " + Strings.Format("Status_Beams", beams.BoundaryFrames, beams.FramesScanned);
        }

        private RibPlanInput BuildInput()
        {
            // The two casts from SelectedIndex rely on the list items being in the order of
            // RibDirectionMode and SectionSourceKind. With no existing section selected, the index
            // is 0. Extra groups are split on commas, trimmed and blanks dropped: "A, ,B" gives A
            // and B.
            var input = new RibPlanInput
            {
                Polygon = footprint.Polygon,
                EdgeIndex = edgeIndex,
                DirectionMode = (RibDirectionMode)direction.SelectedIndex,
                Spacing = (double)spacing.Value,
                EdgeOffset = (double)edgeOffset.Value,
                LayoutAngleDegrees = (double)layoutAngle.Value,
                MinLength = (double)minLength.Value,
                Z = SlabUnion.AverageZ(footprint.Polygon),
                ExclusionStrips = beams.Strips,
                SectionSource = (SectionSourceKind)sectionSource.SelectedIndex,
                RectDepth = (double)rectDepth.Value,
                RectWidth = (double)rectWidth.Value,
                SectionName = sectionName.Text,
                ExistingSectionIndex = existingSection.SelectedItem is SectionListItem s ? s.Index : 0,
                LibraryName = library.Text,
                LibrarySectionName = librarySection.Text,
                GroupName = groupName.Text,
                ExtraGroups = extraGroups.Text.Split(',').Select(g => g.Trim()).Where(g => g.Length > 0).ToList(),
                SlabShells = new List<int>(footprint.SlabIndexes),
                JointTolerance = (double)jointTolerance.Value
            };
            // With the slab group on, the slab label is added both as an extra group for the ribs
            // and as a slab group.
            if (slabGroup.Checked)
            {
                string label = ShellFootprint.FormatSlabLabel(footprint.SlabIndexes, footprint.SlabNames);
                input.ExtraGroups.Add(label);
                input.SlabGroups.Add(label);
            }
            return input;
        }

        private void Recompute()
        {
            // Every input change calls this; it returns at once while loading or without a usable
            // slab.
            if (loading || footprint == null || !footprint.Ok) return;
            var input = BuildInput();
            plan = RibGeometry.Build(input);
            // Every extra layer is reset first, so a layer whose check box is off stays empty or
            // null.
            perimeter = new List<RibSegment>();
            coveredEdges = new List<RibSegment>();
            stiffeners = new List<RibSegment>();
            dir2 = null;
            blocks = null;
            // The classification tolerance is half the fallback width plus 0.05, but at least
            // 0.08. A width of 0.25 gives 0.175, and 0.04 gives 0.07, which is raised to 0.08.
            if (perimeterRibs.Checked)
                PerimeterBeams.ClassifyOuter(footprint.Polygon, beams.Strips, Math.Max(0.08, (double)fallbackWidth.Value / 2 + 0.05),
                    "PERIM", input.Z, out perimeter, out coveredEdges);
            // Stiffeners are laid out from the main ribs, so they need a good main plan.
            if (stiffener.Checked && plan.Ok)
                stiffeners = StiffenerGeometry.Build(plan.Ribs, footprint.Polygon, plan.PerpDirection, input.Z, input.MinLength,
                    input.SectionName, beams.Strips, (double)stiffenerOffset.Value);
            if (twoWay.Checked)
            {
                // The second family is the same layout turned by 90 degrees.
                input.LayoutAngleDegrees += 90;
                // The same input object is changed only after the main plan has been built, so
                // only the second build sees the turned angle and the second spacing: an angle of
                // 30 becomes 120.
                input.Spacing = (double)spacing2.Value;
                dir2 = RibGeometry.Build(input);
            }
            if (hollow.Checked && plan.Ok)
            {
                // Each stiffener becomes a strip reaching half a main rib width to each side: a
                // rib width of 0.12 gives 0.06. The block input reads the controls again rather
                // than input, whose angle and spacing may now belong to the second direction.
                double half = (double)ribWidth.Value / 2;
                blocks = HollowBlockGeometry.Build(new HollowBlockInput
                {
                    Polygon = footprint.Polygon,
                    EdgeIndex = edgeIndex,
                    DirectionMode = (RibDirectionMode)direction.SelectedIndex,
                    LayoutAngleDegrees = (double)layoutAngle.Value,
                    Spacing = (double)spacing.Value,
                    MinLength = (double)minLength.Value,
                    Z = input.Z,
                    RibPlan = plan,
                    ExclusionStrips = beams.Strips,
                    StiffenerStrips = BoundaryBeamQuery.StripsFromSegments(stiffeners.Select(r => r.Start.XY).ToList(),
                        stiffeners.Select(r => r.End.XY).ToList(), stiffeners.Select(r => half).ToList()),
                    BlockLength = (double)blockLength.Value,
                    BlockWidth = (double)blockWidth.Value,
                    Rotate90 = rotate90.Checked,
                    RibWidth = (double)ribWidth.Value,
                    TwoWay = twoWay.Checked,
                    Dir2RibPlan = dir2,
                    RibWidth2 = (double)ribWidth2.Value
                });
            }
            // A recomputation clears the last action line.
            ShowPlan(null);
        }

        private void ShowPlan(string action)
        {
            // The edge is highlighted only in along-edge mode; -1 highlights none.
            bool alongEdge = direction.SelectedIndex == (int)RibDirectionMode.AlongEdge;
            preview.SetData(footprint.Polygon, plan.Ok ? plan.Ribs : null, blocks != null && blocks.Ok ? blocks.Blocks : null,
                perimeter, coveredEdges, stiffeners, alongEdge ? edgeIndex : -1);
            preview.SetDir2Ribs(dir2 != null && dir2.Ok ? dir2.Ribs : null);
            var text = new List<string>
            {
                plan.Ok ? Strings.Format("Status_Ribs", plan.Ribs.Count, plan.ClippedBoundary)
                    : Strings.Format("Status_PlanError", Strings.Get(plan.Error))
            };
            if (perimeterRibs.Checked) text.Add(Strings.Format("Status_Perimeter", perimeter.Count, coveredEdges.Count));
            if (stiffener.Checked && plan.Ok)
                text.Add(stiffeners.Count > 0 ? Strings.Format("Status_Stiffener", stiffeners.Count)
                    : Strings.Format("Status_NoStiffener", StiffenerGeometry.MinMainRibLength));
            if (dir2 != null)
                text.Add(dir2.Ok ? Strings.Format("Status_Dir2", dir2.Ribs.Count) : Strings.Format("Status_Dir2Error", Strings.Get(dir2.Error)));
            if (blocks != null)
            {
                text.Add(blocks.Ok
                    ? Strings.Format("Status_Blocks", blocks.Blocks.Count, blocks.SkippedBoundary, blocks.SkippedStiffener, blocks.AddedAtEnds)
                    : Strings.Format("Status_BlocksError", Strings.Get(blocks.Error)));
                // Block warnings are shown as their count and the first warning's text only.
                if (blocks.Warnings.Count > 0) text.Add(Strings.Format("Status_BlockWarnings", blocks.Warnings.Count, blocks.Warnings[0]));
            }
            // All parts are joined with spaces into one plan line.
            planText = string.Join(" ", text);
            SetStatus(action);
        }

        private void PickEdge(int edge)
        {
            edgeIndex = edge;
            // Setting the direction raises its change event, which recomputes. Otherwise Recompute
            // is called directly, so the plan is rebuilt exactly once either way.
            if (direction.SelectedIndex != (int)RibDirectionMode.AlongEdge)
                direction.SelectedIndex = (int)RibDirectionMode.AlongEdge;
            else
                Recompute();
        }

        private void ShowSelection(PreviewHitKind kind, int index)
        {
            // The hit arguments are not used; the text is built from the preview's current
            // selection.
            var seg = preview.GetPrimarySegment();
            if (preview.SelectedCount == 0) SetStatus(null);
            else if (preview.SelectedCount == 1 && seg != null) SetStatus(Strings.Format("Status_SelSegment", seg.Index, seg.Length));
            else SetStatus(Strings.Format("Status_Selected", preview.SelectedCount));
        }

        /// <summary>Drops the selected items from what will be placed; the next recomputation brings them back.</summary>
        private void DeleteSelected()
        {
            // Nothing is removed while there is no good main plan.
            if (plan == null || !plan.Ok) return;
            // The count is taken before the selection is cleared, for use in the status message.
            int count = preview.SelectedCount;
            // The removals change the stored lists that ShowPlan and PlaceRibs read.
            RemoveAt(plan.Ribs, preview.GetSelectedRibIndices());
            RemoveAt(stiffeners, preview.GetSelectedStiffenerIndices());
            if (dir2 != null && dir2.Ok) RemoveAt(dir2.Ribs, preview.GetSelectedDir2Indices());
            if (blocks != null && blocks.Ok) RemoveAt(blocks.Blocks, preview.GetSelectedHollowIndices());
            preview.ClearSelection(false);
            ShowPlan(Strings.Format("Status_Deleted", count));
        }

        private static void RemoveAt<T>(List<T> list, List<int> sortedIndices)
        {
            // Indices are removed from the highest down, so each removal leaves the lower ones
            // valid. For [1, 3] on five items, item 3 goes first and then item 1; in the other
            // order, the old item 3 would already have moved to 2.
            for (int i = sortedIndices.Count - 1; i >= 0; i--) list.RemoveAt(sortedIndices[i]);
        }

        /// <summary>Chooses a library section in the picker and sets it as the rib section.</summary>
        private void BrowseLibrary()
        {
            using (var picker = new SectionPicker(Strings.Language))
            {
                // A cancel, or OK with no section chosen, changes nothing.
                if (picker.ShowDialog(this) != DialogResult.OK || picker.Selected == null) return;
                library.Text = picker.Selected.Library;
                librarySection.Text = picker.Selected.Label;
                // Choosing from the picker also switches the section source to library import.
                sectionSource.SelectedIndex = (int)SectionSourceKind.ImportLibrary;
            }
        }

        private void PlaceRibs()
        {
            // Settings are saved first, even when there is no slab to place ribs on.
            StoreSettings();
            if (footprint == null || !footprint.Ok) return;
            var input = BuildInput();
            // Perimeter ribs, stiffeners and second-direction ribs are placed with the ribs.
            var all = plan == null || !plan.Ok ? plan : new RibPlanResult
            {
                Ok = true,
                Ribs = plan.Ribs.Concat(perimeter).Concat(stiffeners).Concat(dir2 != null && dir2.Ok ? dir2.Ribs : new List<RibSegment>()).ToList()
            };
            // The layers are joined into one plan in this order: main ribs, perimeter, stiffeners,
            // second direction. A missing or failed main plan is passed to the writer as it is.
            var r = RibWriter.Apply(host, input, all);
            // For an existing section, the status shows that section's name instead of the typed
            // one.
            if (r.Ok && input.SectionSource == SectionSourceKind.ExistingIndex) input.SectionName = ((SectionListItem)existingSection.SelectedItem).Name;
            string text = r.Ok
                ? Strings.Format("Status_Placed", r.FramesCreated, r.Duplicates, r.JointsCreated, input.SectionName)
                : Strings.Format("Status_PlaceError", Strings.Get(r.Error));
            // Any section note from the writer is appended to the status line.
            if (!string.IsNullOrEmpty(r.SectionNote)) text += " " + Strings.Format("Status_Note", r.SectionNote);
            SetStatus(text);
        }

        private void PlaceBlocks()
        {
            StoreSettings();
            // Writes the blocks from the last recomputation, as trimmed by any deletions.
            var r = HollowBlockWriter.Apply(host, blocks);
            SetStatus(r.Ok ? Strings.Format("Status_BlocksPlaced", r.Created) : Strings.Format("Status_PlaceError", Strings.Get(r.Error)));
        }
    }
}
