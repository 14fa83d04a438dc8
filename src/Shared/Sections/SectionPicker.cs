/*
 * Shows a modal picker over the section library files found in the host's library folder. Choosing
 * a library loads its sections and rebuilds the type filter. The filter and search text narrow the
 * list, and each list change updates the OK button, the area line and the drawn outline. The
 * events run in a chain from library to filter to list to ShowChoice, and the caller reads
 * Selected after the dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using AMSPRO;

namespace DRADEREX.AddIns.Shared.Sections
{
    // Picks a section from the library files of the host's Property Libraries folder: library,
    // type filter and search on top, the list on the left, the chosen section's outline on the
    // right, the count, area and buttons below.
    public sealed class SectionPicker : Form
    {
        readonly AmsLanguage lang;
        /// <summary>
        /// The folder is looked up once, when the picker is created.
        /// </summary>
        readonly string folder = SectionLibrary.LibraryFolder();
        readonly ComboBox library = new ComboBox { Name = "Library", DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        readonly ComboBox category = new ComboBox { Name = "Category", DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        readonly TextBox search = new TextBox { Name = "Search", Width = 140 };
        /// <summary>
        /// With IntegralHeight off, the list fills its docked height exactly instead of snapping to
        /// whole rows.
        /// </summary>
        readonly ListBox list = new ListBox { Name = "Sections", Dock = DockStyle.Left, Width = 240, IntegralHeight = false };
        readonly Panel outline = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        readonly Label count = new Label { Name = "Count", AutoSize = true, Margin = new Padding(3, 8, 12, 3) };
        readonly Label area = new Label { Name = "Area", AutoSize = true, Margin = new Padding(3, 8, 12, 3) };
        /// <summary>
        /// Its DialogResult closes the dialog with OK; ShowChoice enables it only while a section
        /// is selected.
        /// </summary>
        readonly Button ok = new Button { Name = "Ok", DialogResult = DialogResult.OK };
        List<LibrarySection> sections = new List<LibrarySection>();
        // Category codes in the order of the type filter; null is "All types".
        readonly List<string> categories = new List<string>();

        public SectionPicker(AmsLanguage language)
        {
            lang = language;
            Text = T("Title");
            // Only Arabic mirrors the layout.
            if (lang == AmsLanguage.Arabic)
            {
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
            }
            ClientSize = new Size(640, 440);
            StartPosition = FormStartPosition.CenterParent;

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4) };
            top.Controls.AddRange(new Control[] { Caption("Library"), library, Caption("Category"), category, Caption("Search"), search });
            ok.Text = T("Ok");
            var cancel = new Button { Text = T("Cancel"), DialogResult = DialogResult.Cancel };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(4) };
            bottom.Controls.AddRange(new Control[] { count, area, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            // The control added last is docked first, so the top and bottom bars span the full
            // width, the list takes the left of the middle, and the outline fills the rest.
            Controls.Add(outline);
            Controls.Add(list);
            Controls.Add(bottom);
            Controls.Add(top);

            library.SelectedIndexChanged += delegate { LoadLibrary(); };
            category.SelectedIndexChanged += delegate { Refilter(); };
            search.TextChanged += delegate { Refilter(); };
            list.SelectedIndexChanged += delegate { ShowChoice(); };
            outline.Paint += DrawOutline;
            outline.Resize += delegate { outline.Invalidate(); };

            var names = SectionLibrary.ListLibraries(folder);
            // With no library, the count label names the folder instead, and ShowChoice leaves OK
            // disabled.
            if (names.Count == 0)
            {
                count.Text = string.Format(T("NoLib"), folder);
                ShowChoice();
                return;
            }
            library.Items.AddRange(names.ToArray());
            // Selecting the first library raises LoadLibrary, which sets the type filter, which in
            // turn refilters the list and shows the first section.
            library.SelectedIndex = 0;
        }

        /// <summary>The chosen section, or null.</summary>
        public LibrarySection Selected => list.SelectedItem as LibrarySection;

        string T(string key) => SectionPickerText.Get(lang, key);

        Label Caption(string key) => new Label { Text = T(key), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };

        void LoadLibrary()
        {
            sections = SectionLibrary.Load(folder, (string)library.SelectedItem);
            categories.Clear();
            // Index 0 of the filter is always All; this list of codes runs parallel to the combo's
            // items.
            categories.Add(null);
            categories.AddRange(SectionLibrary.Categories(sections));
            category.Items.Clear();
            foreach (var c in categories)
                category.Items.Add(c == null ? T("All") : SectionPickerText.CategoryName(lang, c));
            // Clearing the items left nothing selected, so this assignment always raises Refilter.
            category.SelectedIndex = 0;
        }

        void Refilter()
        {
            // With no filter selected, the category is null, the same as All.
            string cat = category.SelectedIndex >= 0 ? categories[category.SelectedIndex] : null;
            var shown = SectionLibrary.Filter(sections, cat, search.Text);
            list.BeginUpdate();
            list.Items.Clear();
            list.Items.AddRange(shown.ToArray());
            list.EndUpdate();
            // The first match is selected; with no match the list stays unselected and ShowChoice
            // disables OK.
            if (shown.Count > 0) list.SelectedIndex = 0;
            // The format receives the shown count and the library's total.
            count.Text = string.Format(T("Count"), shown.Count, sections.Count);
            ShowChoice();
        }

        void ShowChoice()
        {
            var s = Selected;
            ok.Enabled = s != null;
            // The area is shown with at most two decimals in the user's culture, followed by the
            // section's units and ²: an area of 12.345 shows as 12.35.
            area.Text = s == null ? T("None")
                : T("Area") + " = " + s.Area.ToString("0.##", CultureInfo.CurrentCulture) + " " + s.Units + "²";
            outline.Invalidate();
        }

        // The outline is fitted into the panel with y up; holes are left open by the even-odd fill.
        void DrawOutline(object sender, PaintEventArgs e)
        {
            var rings = SectionShapes.Outline(Selected);
            if (rings.Count == 0) return;
            var all = rings.SelectMany(r => r).ToList();
            float minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            // The scale is the smaller of the two fits, leaving a 20-pixel margin on each side,
            // and a zero extent counts as 0.001. A 400 by 300 panel and a 0.2 by 0.4 outline give
            // min(360 / 0.2, 260 / 0.4) = min(1800, 650) = 650.
            float scale = Math.Min((outline.ClientSize.Width - 40) / Math.Max(1e-3f, maxX - minX),
                (outline.ClientSize.Height - 40) / Math.Max(1e-3f, maxY - minY));
            // A panel 40 pixels or less across leaves no room, and nothing is drawn.
            if (scale <= 0) return;
            float cx = outline.ClientSize.Width / 2f, cy = outline.ClientSize.Height / 2f;
            float mx = (minX + maxX) / 2, my = (minY + maxY) / 2;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = new GraphicsPath(FillMode.Alternate))
            using (var fill = new SolidBrush(Color.FromArgb(150, 70, 130, 180)))
            using (var pen = new Pen(Color.FromArgb(40, 70, 120), 1.5f))
            {
                foreach (var ring in rings)
                    path.AddPolygon(ring.Select(p => new PointF(cx + (p.X - mx) * scale, cy - (p.Y - my) * scale)).ToArray());
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(pen, path);
            }
        }
    }
}
