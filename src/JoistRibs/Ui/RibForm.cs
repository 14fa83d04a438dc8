using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DRADEREX.AddIns.JoistRibs.Ams;
using DRADEREX.AddIns.JoistRibs.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.JoistRibs.Ui
{
    // The joist rib window: a scrolling settings pane on the left, the preview on the right and
    // a status line under them. Every text comes from Strings in the host's language.
    public sealed class RibForm : Form
    {
        private readonly AMSAPI host;
        private readonly AddInSettings settings;
        // Controls are placed by Top and Left, then StackLayout.Restack turns them into rows.
        private readonly Panel settingsPane = new Panel();
        private readonly PreviewPanel preview = new PreviewPanel();
        private readonly Label status = new Label();
        private ShellFootprintResult footprint;
        private int rowTop = 8;

        public RibForm(AMSAPI host, AddInSettings settings)
        {
            this.host = host;
            this.settings = settings;
            Strings.Language = host.CurrentLanguage;
            Text = Strings.Get("Form_Title");
            if (Strings.IsRightToLeft)
            {
                RightToLeft = RightToLeft.Yes;
                RightToLeftLayout = true;
            }
            ClientSize = new Size(1120, 700);
            StartPosition = FormStartPosition.CenterScreen;

            AddRow(NewButton("Btn_ReadSelection", delegate { ReadSelection(); }));
            StackLayout.Restack(settingsPane);

            var scroll = new Panel { Dock = DockStyle.Left, Width = 400, AutoScroll = true };
            scroll.Controls.Add(settingsPane);
            status.Name = "Status";
            status.Dock = DockStyle.Bottom;
            status.Height = 48;
            status.Padding = new Padding(6, 4, 6, 4);
            preview.Dock = DockStyle.Fill;
            Controls.Add(preview);
            Controls.Add(scroll);
            Controls.Add(status);

            ReadSelection();
        }

        private void AddRow(params Control[] row)
        {
            int left = 8;
            foreach (var c in row)
            {
                c.Left = left;
                c.Top = rowTop;
                left += c.Width + 10;
                settingsPane.Controls.Add(c);
            }
            rowTop += 30;
        }

        private Button NewButton(string key, EventHandler click)
        {
            var b = new Button { Name = key, Text = Strings.Get(key), Width = 170, Height = 26 };
            b.Click += click;
            return b;
        }

        /// <summary>Reads the selected slab(s) from the host and shows the outline, or the reason it can't.</summary>
        private void ReadSelection()
        {
            footprint = ShellFootprint.ReadSelectedSlab(host);
            if (!footprint.Ok)
            {
                preview.SetData(null, null, -1);
                status.Text = Strings.Get(footprint.ErrorKey);
                return;
            }
            preview.SetData(footprint.Polygon, null, -1);
            status.Text = Strings.Format("Status_Slab",
                ShellFootprint.FormatSlabLabel(footprint.SlabIndexes, footprint.SlabNames), footprint.JointCount);
        }
    }
}
