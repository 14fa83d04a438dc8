using System;
using System.Drawing;
using System.Windows.Forms;

namespace DRADEREX.AddIns.JoistRibs.Ui
{
    // A NumericUpDown that never changes its own value from the mouse wheel:
    // the wheel is marked handled (so it cannot increment) and is forwarded
    // to the nearest auto-scrolling container. The value still changes from
    // the keyboard or the up/down buttons.
    internal sealed class NoWheelNumericUpDown : NumericUpDown
    {
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Mark the event handled and scroll the nearest AutoScroll
            // ancestor by the wheel delta instead.
            if (e is HandledMouseEventArgs hme) hme.Handled = true;
            WheelForward.ToScrollParent(this, e.Delta);
        }
    }

    // A ComboBox that behaves the same way unless its list is open. While the
    // dropdown is open the user is deliberately choosing from it, so the wheel
    // is left to the standard behaviour.
    internal sealed class NoWheelComboBox : ComboBox
    {
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!DroppedDown)
            {
                if (e is HandledMouseEventArgs hme) hme.Handled = true;
                WheelForward.ToScrollParent(this, e.Delta);
                return;
            }

            base.OnMouseWheel(e);
        }
    }

    /// <summary>
    /// Shared by both inputs so a wheel over either one scrolls its container the same way.
    /// </summary>
    internal static class WheelForward
    {
        // Scroll the nearest AutoScroll parent by the wheel delta, using the
        // system wheel-scroll-line count (3 if unset) at 16 px per line.
        public static void ToScrollParent(Control c, int delta)
        {
            var p = c?.Parent;
            while (p != null)
            {
                // Stops at the first ancestor with AutoScroll on; if there is none the loop ends
                // at null and the wheel does nothing.
                if (p is ScrollableControl sc && sc.AutoScroll) break;
                p = p.Parent;
            }

            if (!(p is ScrollableControl scp)) return;

            int lines = SystemInformation.MouseWheelScrollLines;
            if (lines <= 0) lines = 3;
            // One notch (delta 120) at 3 lines gives 120 / 120 * 3 * 16 = 48 px; a negative delta
            // scrolls down.
            double px = delta / 120.0 * lines * 16.0;
            // AutoScrollPosition reads back negative but is set with positive offsets, hence the
            // negations here and for X below.
            int up = -scp.AutoScrollPosition.Y;
            int target = Math.Max(0, up - (int)Math.Round(px));
            scp.AutoScrollPosition = new Point(-scp.AutoScrollPosition.X, target);
        }
    }
}
