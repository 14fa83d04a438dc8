using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DRADEREX.AddIns.JoistRibs.Ui
{
    // Rebuilds a panel's children into a top-to-bottom stack of rows.
    // Controls whose Top values lie within 6 px of each other share a row;
    // each row becomes a left-to-right flow that keeps the controls' Left
    // offsets as margins. The panel then sizes itself to its content.
    internal static class StackLayout
    {
        public static void Restack(Panel p)
        {
            // A FlowLayoutPanel places its children itself, so their Top and Left can't be grouped
            // into rows.
            if (p == null || p is FlowLayoutPanel) return;

            // Copied because the collection is cleared below before the same controls are
            // re-added.
            var children = p.Controls.Cast<Control>().ToList();
            if (children.Count == 0) return;

            var rows = new List<List<Control>>();
            foreach (var c in children.OrderBy(k => k.Top).ThenBy(k => k.Left))
            {
                var last = rows.Count > 0 ? rows[rows.Count - 1] : null;
                // Compared with the row's first control, not its last, so tops 0, 5 and 10 give
                // two rows.
                if (last != null && Math.Abs(last[0].Top - c.Top) <= 6)
                    last.Add(c);
                else
                    rows.Add(new List<Control> { c });
            }

            p.SuspendLayout();
            p.Controls.Clear();
            var root = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Location = new Point(0, 0),
            };

            foreach (var row in rows)
            {
                // A control up to 6 px lower can sort ahead of its row neighbours, so order by
                // Left again.
                row.Sort((x, y) => x.Left.CompareTo(y.Left));
                bool messageRow =
                    row.All(c => c is Label && !(c is LinkLabel))
                    && row.All(c => c.Height <= 30);
                // Rows of short plain labels sit 1 px apart, all other rows 5 px.
                var rowMargin = new Padding(0, 0, 0, messageRow ? 1 : 5);

                if (row.Count == 1)
                {
                    var single = row[0];
                    single.Margin = new Padding(single.Left, rowMargin.Top, 0, rowMargin.Bottom);
                    root.Controls.Add(single);
                    continue;
                }

                var flow = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = rowMargin,
                    Padding = new Padding(0),
                };

                // Auto-sized labels get a fixed width reaching up to the next
                // control's column (or to 320 px for the last one), so the
                // row keeps the original horizontal spacing.
                for (int i = 0; i < row.Count; i++)
                {
                    var c = row[i];
                    int rowLeft = i == 0 ? row[0].Left : 0;
                    // Gap to the next control, 0 on overlap: Left 10, width 100, next at 130 gives
                    // 20.
                    int right = i + 1 < row.Count ? Math.Max(0, row[i + 1].Left - (c.Left + c.Width)) : 0;

                    if (c is Label lb && lb.AutoSize)
                    {
                        // A label at Left 10 with the next at 150 gets width 130 plus a 10 px
                        // margin, so the next still starts at 150; a last label at Left 300 gets
                        // the 40 px minimum.
                        int colW = i + 1 < row.Count ? Math.Max(40, row[i + 1].Left - c.Left - 10) : Math.Max(40, 320 - c.Left);
                        lb.AutoSize = false;
                        lb.Width = colW;
                        lb.Height = lb.PreferredHeight;
                        right = i + 1 < row.Count ? 10 : 0;
                    }

                    c.Margin = new Padding(rowLeft, 0, right, 0);
                    flow.Controls.Add(c);
                }

                root.Controls.Add(flow);
            }

            p.Controls.Add(root);
            p.MinimumSize = Size.Empty;
            p.AutoSize = true;
            p.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            p.ResumeLayout(true);
        }
    }
}
