/*
 * Draws a top-down plan view of a slab polygon with its ribs, stiffeners, second-direction ribs,
 * hollow blocks and beam strips, and turns mouse and keyboard input into zoom, pan, edge picks and
 * item selection. The Set methods replace the drawn lists with copies and prune the selection.
 * OnPaint fits the bounding box of the data to the client area, applies zoom about the panel
 * centre plus the pan offset, and stores that mapping in the map fields. Hit-testing, marquee
 * selection and ZoomAt all read those fields, so they work only after a successful paint has set
 * mapReady. Selection lives in four index sets plus one primary kind and index, reported through
 * SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using DRADEREX.AddIns.JoistRibs.Engine;

namespace DRADEREX.AddIns.JoistRibs.Ui
{
    /// <summary>
    /// Keyboard shortcuts and wheel zoom reach the panel only while it has focus, which is why the
    /// constructor sets TabStop and the mouse handlers call Focus.
    /// </summary>
    internal sealed class PreviewPanel : Panel
    {
        /// <summary>
        /// Raised with the index i of the clicked polygon edge, which runs from vertex i to vertex
        /// (i + 1) modulo the vertex count. It fires only when the click hits no item and edge
        /// picking is enabled.
        /// </summary>
        public event Action<int> EdgeClicked;
        /// <summary>
        /// Carries the primary kind and index after a selection change; a cleared selection is
        /// reported as (None, -1).
        /// </summary>
        public event Action<PreviewHitKind, int> SelectionChanged;
        /// <summary>
        /// Only signals the request; the panel removes nothing itself, so the owner must delete the
        /// items and push new data through SetData.
        /// </summary>
        public event Action DeleteRequested;

        /// <summary>
        /// The drawn lists are always replaced by copies in the Set methods, so callers can keep
        /// changing their own lists without affecting the panel.
        /// </summary>
        private List<Point3> polygon = new List<Point3>();
        private List<RibSegment> ribs = new List<RibSegment>();
        private List<HollowBlock> blocks = new List<HollowBlock>();
        private List<RibSegment> perimeter = new List<RibSegment>();
        private List<RibSegment> perimeterExisting = new List<RibSegment>();
        private List<RibSegment> stiffeners = new List<RibSegment>();
        private List<RibSegment> dir2Ribs = new List<RibSegment>();
        private List<ExclusionStrip> boundaryStrips = new List<ExclusionStrip>();
        /// <summary>
        /// World-unit half width used for strips that carry no usable width of their own.
        /// </summary>
        private double displayBeamHalfWidth = 0.125;
        /// <summary>
        /// Index of the edge drawn highlighted; -1 or any out-of-range value draws no highlight.
        /// </summary>
        private int edgeIndex = -1;
        private bool pickEdgesEnabled = true;
        /// <summary>
        /// Each set holds indices into the matching list (ribs, blocks, stiffeners, dir2Ribs);
        /// PruneSelection drops any index that no longer fits its list.
        /// </summary>
        private readonly HashSet<int> selRibs = new HashSet<int>();
        private readonly HashSet<int> selHollows = new HashSet<int>();
        private readonly HashSet<int> selStiffeners = new HashSet<int>();
        private readonly HashSet<int> selDir2 = new HashSet<int>();
        /// <summary>
        /// The primary item is one member of the sets; GetPrimarySegment and SelectionChanged
        /// report it.
        /// </summary>
        private PreviewHitKind selKind = PreviewHitKind.None;
        private int selIndex = -1;
        // Map transform for hit-testing
        private float mapOx, mapOy, mapScale, mapMinX, mapMaxY;
        /// <summary>
        /// Cleared at the start of every paint and set only when a fit with a positive scale was
        /// computed; every handler that maps screen to world checks it first.
        /// </summary>
        private bool mapReady;
        /// <summary>
        /// Transform of the fit before zoom and pan are applied; ZoomAt needs it to solve for the
        /// pan that keeps the cursor point fixed.
        /// </summary>
        private float fitOx, fitOy, fitScale;
        private float zoom = 1f;
        private float panX, panY;
        /// <summary>
        /// Zoom is clamped to this range by ZoomAt, the only place that changes it apart from
        /// resets to 1.
        /// </summary>
        private const float ZoomMin = 0.2f, ZoomMax = 50f;
        private bool panning;
        private bool marquing;
        /// <summary>
        /// Set once a press has moved at least 5 pixels (Manhattan distance), so a press with small
        /// jitter still counts as a click.
        /// </summary>
        private bool dragMoved;
        private Point downPt;
        private float panStartX, panStartY;
        private Rectangle marqueeScreen;
        private bool marqueeAdd;
        /// <summary>
        /// Set after a finished marquee so the click that follows the mouse-up does not also run
        /// single-item selection.
        /// </summary>
        private bool suppressClick;
        /// <summary>
        /// Rounded text form of the last polygon, compared in SetData to decide whether the view
        /// and selection must be reset.
        /// </summary>
        private string polyKey = "";

        public PreviewPanel()
        {
            // The whole scene is repainted on every Invalidate, so double buffering keeps redraws
            // from flickering.
            DoubleBuffered = true;
            BackColor = Color.White;
            BorderStyle = BorderStyle.FixedSingle;
            // The fit scale depends on the client size, so any resize must trigger a repaint.
            Resize += delegate { Invalidate(); };
            Cursor = Cursors.Cross;
            TabStop = true;
        }

        public float Zoom { get { return zoom; } }
        public PreviewHitKind SelectedKind { get { return selKind; } }
        public int SelectedIndex { get { return selIndex; } }
        /// <summary>
        /// Total over all four sets; the primary item is counted only through its set.
        /// </summary>
        public int SelectedCount { get { return selRibs.Count + selHollows.Count + selStiffeners.Count + selDir2.Count; } }

        /// <summary>
        /// Returns a sorted copy, so the caller may change it without touching the selection.
        /// </summary>
        public List<int> GetSelectedRibIndices()
        {
            List<int> ids = new List<int>(selRibs);
            ids.Sort();
            return ids;
        }

        public List<int> GetSelectedHollowIndices()
        {
            List<int> ids = new List<int>(selHollows);
            ids.Sort();
            return ids;
        }

        public List<int> GetSelectedStiffenerIndices()
        {
            List<int> ids = new List<int>(selStiffeners);
            ids.Sort();
            return ids;
        }

        public List<int> GetSelectedDir2Indices()
        {
            List<int> ids = new List<int>(selDir2);
            ids.Sort();
            return ids;
        }

        /// <summary>Primary selected segment when a rib, stiffener or second-direction rib is active.</summary>
        public RibSegment GetPrimarySegment()
        {
            // The bounds checks guard against a primary index that refers past the end of its
            // list; a Hollow primary yields null because blocks are not segments.
            if (selKind == PreviewHitKind.Rib && selIndex >= 0 && selIndex < ribs.Count)
                return ribs[selIndex];
            if (selKind == PreviewHitKind.Stiffener && selIndex >= 0 && selIndex < stiffeners.Count)
                return stiffeners[selIndex];
            if (selKind == PreviewHitKind.Dir2Rib && selIndex >= 0 && selIndex < dir2Ribs.Count)
                return dir2Ribs[selIndex];
            return null;
        }

        /// <summary>
        /// Also clears the selection, but without raising SelectionChanged.
        /// </summary>
        public void ResetView()
        {
            zoom = 1f;
            panX = 0f;
            panY = 0f;
            ClearSelection(false);
            Invalidate();
        }

        public void ClearSelection(bool raise)
        {
            // Whether anything was selected is captured before clearing, so repaint and event
            // happen only when the state really changes.
            bool had = selRibs.Count > 0 || selHollows.Count > 0 || selStiffeners.Count > 0 || selDir2.Count > 0 || selKind != PreviewHitKind.None;
            selRibs.Clear();
            selHollows.Clear();
            selStiffeners.Clear();
            selDir2.Clear();
            selKind = PreviewHitKind.None;
            selIndex = -1;
            if (!had) return;
            Invalidate();
            if (raise && SelectionChanged != null)
                SelectionChanged(selKind, selIndex);
        }

        /// <summary>
        /// Callers must already have updated the sets; this only records the primary and notifies.
        /// </summary>
        private void SetPrimary(PreviewHitKind kind, int index, bool raise)
        {
            selKind = kind;
            selIndex = index;
            Invalidate();
            if (raise && SelectionChanged != null)
                SelectionChanged(selKind, selIndex);
        }

        /// <summary>
        /// Keeps the selection consistent after lists are replaced or items toggled: out-of-range
        /// indices are removed, and if the primary is no longer selected a new primary is chosen
        /// from the first non-empty set in the order Rib, Dir2Rib, Stiffener, Hollow, or None with
        /// index -1 when all are empty. It raises no event itself.
        /// </summary>
        private void PruneSelection()
        {
            selRibs.RemoveWhere(i => i < 0 || i >= ribs.Count);
            selHollows.RemoveWhere(i => i < 0 || i >= blocks.Count);
            selStiffeners.RemoveWhere(i => i < 0 || i >= stiffeners.Count);
            selDir2.RemoveWhere(i => i < 0 || i >= dir2Ribs.Count);
            bool still = (selKind == PreviewHitKind.Rib && selRibs.Contains(selIndex))
                      || (selKind == PreviewHitKind.Hollow && selHollows.Contains(selIndex))
                      || (selKind == PreviewHitKind.Stiffener && selStiffeners.Contains(selIndex))
                      || (selKind == PreviewHitKind.Dir2Rib && selDir2.Contains(selIndex));
            if (!still)
            {
                if (selRibs.Count > 0)
                {
                    selKind = PreviewHitKind.Rib;
                    // Takes whichever index the set enumerates first and then stops; this is not
                    // necessarily the smallest index.
                    foreach (int id in selRibs) { selIndex = id; break; }
                }
                else if (selDir2.Count > 0)
                {
                    selKind = PreviewHitKind.Dir2Rib;
                    foreach (int id in selDir2) { selIndex = id; break; }
                }
                else if (selStiffeners.Count > 0)
                {
                    selKind = PreviewHitKind.Stiffener;
                    foreach (int id in selStiffeners) { selIndex = id; break; }
                }
                else if (selHollows.Count > 0)
                {
                    selKind = PreviewHitKind.Hollow;
                    foreach (int id in selHollows) { selIndex = id; break; }
                }
                else
                {
                    selKind = PreviewHitKind.None;
                    selIndex = -1;
                }
            }
        }

        /// <summary>
        /// Zooms so the world point under (sx, sy) stays under the cursor. The screen x of a world
        /// x is midX + (fitOx - midX)·zoom + panX + (wx - mapMinX)·fitScale·zoom, and this is
        /// solved for panX. Example: fitOx 28, midX 200, fitScale 10, cursor at 100 at zoom 1 with
        /// no pan gives wx - mapMinX = 7.2; at zoom 2 panX = 100 - 144 - (200 - 344) = 100, and the
        /// point maps to -44 + 7.2·20 = 100 again.
        /// </summary>
        public void ZoomAt(float factor, float sx, float sy)
        {
            float z = Math.Max(ZoomMin, Math.Min(ZoomMax, zoom * factor));
            // Without a painted mapping there is no world point to hold fixed, so only the zoom
            // changes and OnPaint scales about the panel centre.
            if (!mapReady) { zoom = z; Invalidate(); return; }
            double wx, wy;
            ScreenToWorldF(sx, sy, out wx, out wy);
            zoom = z;
            float midX = ClientSize.Width * 0.5f;
            float midY = ClientSize.Height * 0.5f;
            float s = fitScale * zoom;
            panX = sx - (float)(wx - mapMinX) * s - (midX + (fitOx - midX) * zoom);
            panY = sy - (float)(mapMaxY - wy) * s - (midY + (fitOy - midY) * zoom);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Taking focus on hover lets wheel and key input work without a click first.
            if (!Focused) Focus();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch is 120 units of Delta, so each notch multiplies zoom by 1.2: two
            // notches give 1.44, and one notch back gives about 0.833.
            float steps = e.Delta / 120f;
            float factor = (float)Math.Pow(1.2, steps);
            ZoomAt(factor, e.X, e.Y);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            dragMoved = false;
            suppressClick = false;
            downPt = e.Location;
            if (e.Button == MouseButtons.Middle)
            {
                panning = true;
                marquing = false;
                panStartX = panX;
                panStartY = panY;
                // Capture keeps move and up events arriving even when the cursor leaves the panel
                // during the drag.
                Capture = true;
            }
            else if (e.Button == MouseButtons.Left)
            {
                panning = false;
                marquing = true;
                // Ctrl is read at press time, so it decides whether the marquee adds to the
                // selection or replaces it, whatever happens to the key later.
                marqueeAdd = (ModifierKeys & Keys.Control) == Keys.Control;
                marqueeScreen = new Rectangle(e.X, e.Y, 0, 0);
                Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int dx = e.X - downPt.X;
            int dy = e.Y - downPt.Y;
            if (panning)
            {
                // A middle press that moves less than 5 pixels in total does not start panning.
                if (!dragMoved && Math.Abs(dx) + Math.Abs(dy) < 5) return;
                dragMoved = true;
                Cursor = Cursors.SizeAll;
                // Pan follows the mouse in screen pixels from the values saved at press time,
                // independent of zoom.
                panX = panStartX + dx;
                panY = panStartY + dy;
                Invalidate();
                return;
            }

            // If the left button is no longer down while a marquee is active, the marquee is
            // dropped without selecting anything.
            if (marquing && (Control.MouseButtons & MouseButtons.Left) == 0)
            {
                CancelMarquee();
                return;
            }

            if (marquing)
            {
                if (!dragMoved && Math.Abs(dx) + Math.Abs(dy) < 5) return;
                dragMoved = true;
                int left = Math.Min(downPt.X, e.X);
                int top = Math.Min(downPt.Y, e.Y);
                int right = Math.Max(downPt.X, e.X);
                int bottom = Math.Max(downPt.Y, e.Y);
                // Normalised so the rectangle is valid whichever way the drag goes.
                marqueeScreen = Rectangle.FromLTRB(left, top, right, bottom);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (panning && e.Button == MouseButtons.Middle)
            {
                panning = false;
                Cursor = Cursors.Cross;
                if (Capture) Capture = false;
            }

            // A finished left drag is handled by the marquee logic; a left release without a
            // marquee only releases capture.
            if (marquing && e.Button == MouseButtons.Left)
            {
                FinalizeMarqueeAt(e.Location);
            }
            else if (Capture && e.Button == MouseButtons.Left)
            {
                Capture = false;
            }
        }

        /// <summary>
        /// When capture is lost during a marquee (for example to another window), the marquee is
        /// completed at the current cursor position rather than left hanging.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (!marquing || Capture) return;
            FinalizeMarqueeAt(PointToClient(Control.MousePosition));
        }

        public void CancelMarquee()
        {
            // Repaint only when there was a marquee to erase.
            bool was = marquing || !marqueeScreen.IsEmpty;
            marquing = false;
            marqueeScreen = Rectangle.Empty;
            if (Capture) Capture = false;
            Cursor = Cursors.Cross;
            if (was) Invalidate();
        }

        /// <summary>
        /// Completes a marquee: a drag of at least 5 pixels, or one already flagged as moved,
        /// selects the items inside; shorter presses fall through to click handling. The rectangle
        /// is cleared in all cases.
        /// </summary>
        private void FinalizeMarqueeAt(Point up)
        {
            if (!marquing) return;
            // marquing is cleared before capture is released, so the capture-changed handler sees
            // no active marquee and does not finalise a second time.
            marquing = false;
            Cursor = Cursors.Cross;
            if (Capture) Capture = false;

            int travel = Math.Abs(up.X - downPt.X) + Math.Abs(up.Y - downPt.Y);
            bool wasDrag = dragMoved || travel >= 5;
            int left = Math.Min(downPt.X, up.X);
            int top = Math.Min(downPt.Y, up.Y);
            int right = Math.Max(downPt.X, up.X);
            int bottom = Math.Max(downPt.Y, up.Y);
            marqueeScreen = Rectangle.FromLTRB(left, top, right, bottom);

            if (wasDrag)
            {
                // A paint may not have run yet; ApplyMarquee needs the mapping.
                EnsureMapReady();
                if (mapReady)
                {
                    ApplyMarquee(marqueeScreen, marqueeAdd);
                    // Both flags make the next OnMouseClick return early instead of selecting
                    // again.
                    suppressClick = true;
                    dragMoved = true;
                }
            }

            marqueeScreen = Rectangle.Empty;
            Invalidate();
        }

        /// <summary>
        /// Forces a synchronous paint so the map fields are computed. With fewer than 2 polygon
        /// points OnPaint never sets mapReady, so painting is skipped; even after Refresh mapReady
        /// can stay false if the panel is too small to fit the data.
        /// </summary>
        private void EnsureMapReady()
        {
            if (mapReady) return;
            if (polygon == null || polygon.Count < 2) return;
            Refresh();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Double-click with left or middle resets zoom, pan and selection.
            if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle)
                ResetView();
        }

        /// <summary>
        /// Marks these keys as input for the panel, so WinForms passes them to OnKeyDown instead of
        /// using them for dialog navigation.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Back:
                case Keys.Escape:
                case Keys.Home:
                case Keys.Delete:
                case Keys.D0:
                case Keys.NumPad0:
                case Keys.Add:
                case Keys.Subtract:
                case Keys.Oemplus:
                case Keys.OemMinus:
                    return true;
                default:
                    return base.IsInputKey(keyData);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keyboard zoom is centred on the panel.
            float cx = ClientSize.Width * 0.5f, cy = ClientSize.Height * 0.5f;
            switch (e.KeyCode)
            {
                case Keys.Add:
                case Keys.Oemplus:
                    // 1.25 and 0.8 are reciprocal, so a plus followed by a minus returns to the
                    // same zoom unless the clamp was hit.
                    ZoomAt(1.25f, cx, cy);
                    e.Handled = true;
                    break;
                case Keys.Subtract:
                case Keys.OemMinus:
                    ZoomAt(0.8f, cx, cy);
                    e.Handled = true;
                    break;
                case Keys.Home:
                case Keys.D0:
                case Keys.NumPad0:
                    ResetView();
                    e.Handled = true;
                    break;
                case Keys.Back:
                case Keys.Delete:
                    // Delete and Backspace do nothing when the sets are empty, and the key is then
                    // left unhandled.
                    if (selRibs.Count > 0 || selHollows.Count > 0 || selStiffeners.Count > 0 || selDir2.Count > 0)
                    {
                        if (DeleteRequested != null)
                            DeleteRequested();
                        e.Handled = true;
                    }
                    break;
                case Keys.Escape:
                    // Escape first drops any marquee, then clears the selection and raises
                    // SelectionChanged if anything was selected.
                    CancelMarquee();
                    if (selRibs.Count > 0 || selHollows.Count > 0 || selStiffeners.Count > 0 || selDir2.Count > 0 || selKind != PreviewHitKind.None)
                    {
                        ClearSelection(true);
                        e.Handled = true;
                    }
                    break;
            }
        }

        public bool PickEdgesEnabled { get { return pickEdgesEnabled; } set { pickEdgesEnabled = value; } }

        /// <summary>
        /// The shorter overloads pass null for the lists they lack; null lists become empty lists.
        /// None of them change dir2Ribs or boundaryStrips, which have their own setters.
        /// </summary>
        public void SetData(List<Point3> poly, List<RibSegment> ribList, int edge)
        {
            SetData(poly, ribList, null, null, null, edge);
        }

        public void SetData(List<Point3> poly, List<RibSegment> ribList, List<HollowBlock> blockList, int edge)
        {
            SetData(poly, ribList, blockList, null, null, edge);
        }

        public void SetData(List<Point3> poly, List<RibSegment> ribList, List<HollowBlock> blockList,
            List<RibSegment> perimeterList, int edge)
        {
            SetData(poly, ribList, blockList, perimeterList, null, edge);
        }

        public void SetData(List<Point3> poly, List<RibSegment> ribList, List<HollowBlock> blockList,
            List<RibSegment> perimeterMissing, List<RibSegment> perimeterCovered, int edge)
        {
            SetData(poly, ribList, blockList, perimeterMissing, perimeterCovered, null, edge);
        }

        public void SetData(List<Point3> poly, List<RibSegment> ribList, List<HollowBlock> blockList,
            List<RibSegment> perimeterMissing, List<RibSegment> perimeterCovered,
            List<RibSegment> stiffenerList, int edge)
        {
            polygon = poly != null ? new List<Point3>(poly) : new List<Point3>();
            // Zoom, pan and selection are reset only when the polygon outline changes at 3-decimal
            // precision, so refreshing ribs for the same outline keeps the view and selection.
            string k = PolyKey(polygon);
            if (k != polyKey)
            {
                polyKey = k;
                zoom = 1f;
                panX = 0f;
                panY = 0f;
                ClearSelection(false);
            }
            ribs = ribList != null ? new List<RibSegment>(ribList) : new List<RibSegment>();
            blocks = blockList != null ? new List<HollowBlock>(blockList) : new List<HollowBlock>();
            perimeter = perimeterMissing != null ? new List<RibSegment>(perimeterMissing) : new List<RibSegment>();
            perimeterExisting = perimeterCovered != null ? new List<RibSegment>(perimeterCovered) : new List<RibSegment>();
            stiffeners = stiffenerList != null ? new List<RibSegment>(stiffenerList) : new List<RibSegment>();
            edgeIndex = edge;
            // The new lists may be shorter than before, so selected indices are pruned after all
            // lists are replaced.
            PruneSelection();
            Invalidate();
        }

        /// <summary>Second-direction ribs.</summary>
        public void SetDir2Ribs(IList<RibSegment> dir2List)
        {
            dir2Ribs = dir2List != null ? new List<RibSegment>(dir2List) : new List<RibSegment>();
            // The dir2 list can shrink, so selected dir2 indices are pruned as well.
            PruneSelection();
            Invalidate();
        }

        public void SetBoundaryStrips(IList<ExclusionStrip> strips)
        {
            // Boundary strips cannot be selected, so no pruning is needed here.
            boundaryStrips = strips != null ? new List<ExclusionStrip>(strips) : new List<ExclusionStrip>();
            Invalidate();
        }

        public void SetDisplayBeamHalfWidth(double halfWidthM)
        {
            // Values at or below 0.0001 fall back to 0.125. No repaint is requested, so the new
            // width shows at the next paint.
            displayBeamHalfWidth = halfWidthM > 0.0001 ? halfWidthM : 0.125;
        }

        /// <summary>
        /// Left click: first swallows clicks that end a drag, then selects the item under the
        /// cursor (Ctrl toggles, plain click replaces), otherwise clears the selection on a plain
        /// click and tries an edge pick.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (suppressClick)
            {
                suppressClick = false;
                dragMoved = false;
                return;
            }
            if (dragMoved)
            {
                dragMoved = false;
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // Clicks before the first successful paint are ignored because screen coordinates
            // cannot yet be mapped to the world.
            if (!mapReady) return;

            double wx, wy;
            ScreenToWorld(e.X, e.Y, out wx, out wy);

            bool ctrl = (ModifierKeys & Keys.Control) == Keys.Control;
            PreviewHitKind hk;
            int hi;
            // An item hit takes precedence over edge picking, so a click on a rib lying along an
            // edge selects the rib.
            if (HitTestItem(wx, wy, out hk, out hi))
            {
                if (ctrl)
                    ToggleSelect(hk, hi);
                else
                    ReplaceSelect(hk, hi);
                return;
            }

            // Ctrl-click on empty space keeps the selection; a plain click clears it and then may
            // still pick an edge.
            if (!ctrl && (selRibs.Count > 0 || selHollows.Count > 0 || selStiffeners.Count > 0 || selDir2.Count > 0))
                ClearSelection(true);

            // Edge picking needs at least 2 vertices and must be enabled.
            if (!pickEdgesEnabled || polygon == null || polygon.Count < 2) return;

            int edge = HitTestEdge(wx, wy);
            if (edge >= 0 && EdgeClicked != null)
                EdgeClicked(edge);
        }

        /// <summary>
        /// Replaces the whole selection with one item, makes it primary and raises
        /// SelectionChanged.
        /// </summary>
        private void ReplaceSelect(PreviewHitKind kind, int index)
        {
            selRibs.Clear();
            selHollows.Clear();
            selStiffeners.Clear();
            selDir2.Clear();
            if (kind == PreviewHitKind.Rib) selRibs.Add(index);
            else if (kind == PreviewHitKind.Hollow) selHollows.Add(index);
            else if (kind == PreviewHitKind.Stiffener) selStiffeners.Add(index);
            else if (kind == PreviewHitKind.Dir2Rib) selDir2.Add(index);
            SetPrimary(kind, index, true);
        }

        /// <summary>
        /// HashSet.Add returns false when the index is already present, so a second toggle removes
        /// it. A newly added item becomes primary; after a removal PruneSelection chooses the next
        /// primary. SelectionChanged is raised in both cases.
        /// </summary>
        private void ToggleSelect(PreviewHitKind kind, int index)
        {
            if (kind == PreviewHitKind.Rib)
            {
                if (!selRibs.Add(index)) selRibs.Remove(index);
            }
            else if (kind == PreviewHitKind.Hollow)
            {
                if (!selHollows.Add(index)) selHollows.Remove(index);
            }
            else if (kind == PreviewHitKind.Stiffener)
            {
                if (!selStiffeners.Add(index)) selStiffeners.Remove(index);
            }
            else if (kind == PreviewHitKind.Dir2Rib)
            {
                if (!selDir2.Add(index)) selDir2.Remove(index);
            }

            if (selRibs.Contains(index) && kind == PreviewHitKind.Rib)
                SetPrimary(PreviewHitKind.Rib, index, true);
            else if (selHollows.Contains(index) && kind == PreviewHitKind.Hollow)
                SetPrimary(PreviewHitKind.Hollow, index, true);
            else if (selStiffeners.Contains(index) && kind == PreviewHitKind.Stiffener)
                SetPrimary(PreviewHitKind.Stiffener, index, true);
            else if (selDir2.Contains(index) && kind == PreviewHitKind.Dir2Rib)
                SetPrimary(PreviewHitKind.Dir2Rib, index, true);
            else
            {
                PruneSelection();
                Invalidate();
                if (SelectionChanged != null)
                    SelectionChanged(selKind, selIndex);
            }
        }

        /// <summary>
        /// Selects the items that SelectionGeometry.CollectMarqueeHits finds in the world-space
        /// rectangle; the hits are written straight into the four sets, which are cleared first
        /// unless add is true. A replacing marquee that hits nothing leaves primary None.
        /// </summary>
        private void ApplyMarquee(Rectangle screenRect, bool add)
        {
            // Rectangles smaller than 3 pixels in both directions are treated as no marquee.
            if (screenRect.Width < 3 && screenRect.Height < 3)
                return;
            if (!mapReady) return;

            double x0, y0, x1, y1;
            ScreenToWorldF(screenRect.Left, screenRect.Top, out x0, out y0);
            ScreenToWorldF(screenRect.Right, screenRect.Bottom, out x1, out y1);
            // The Y axis is flipped between screen and world, so the corners are reordered into
            // true minima and maxima.
            double minX = Math.Min(x0, x1), maxX = Math.Max(x0, x1);
            double minY = Math.Min(y0, y1), maxY = Math.Max(y0, y1);
            if (maxX - minX < 1e-12 && maxY - minY < 1e-12) return;

            if (!add)
            {
                selRibs.Clear();
                selHollows.Clear();
                selStiffeners.Clear();
                selDir2.Clear();
            }

            SelectionGeometry.CollectMarqueeHits(ribs, blocks, stiffeners, dir2Ribs,
                minX, minY, maxX, maxY, selRibs, selHollows, selStiffeners, selDir2);

            PruneSelection();
            if (SelectionChanged != null)
                SelectionChanged(selKind, selIndex);
            Invalidate();
        }

        /// <summary>
        /// Builds the outline key from X and Y rounded to 3 decimals; Z is ignored. For example a
        /// point (1.23449, 2) contributes "1.234,2;", so changes smaller than the rounding keep the
        /// same key.
        /// </summary>
        private static string PolyKey(List<Point3> p)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Point3 pt in p)
                sb.Append(Math.Round(pt.X, 3)).Append(',').Append(Math.Round(pt.Y, 3)).Append(';');
            return sb.ToString();
        }

        private void ScreenToWorld(int sx, int sy, out double wx, out double wy)
        {
            ScreenToWorldF(sx, sy, out wx, out wy);
        }

        /// <summary>
        /// Inverse of the map used in OnPaint; it divides by mapScale, so it is only valid after
        /// mapReady is set.
        /// </summary>
        private void ScreenToWorldF(float sx, float sy, out double wx, out double wy)
        {
            wx = mapMinX + (sx - mapOx) / mapScale;
            wy = mapMaxY - (sy - mapOy) / mapScale;
        }

        /// <summary>
        /// Returns the nearest edge within 12 screen pixels, converted to world units: at mapScale
        /// 40 the reach is 0.3 units. Without a usable scale 0.15 units is used. The modulo
        /// includes the closing edge from the last vertex to the first, and the strict comparison
        /// lets the earlier edge win a tie.
        /// </summary>
        private int HitTestEdge(double wx, double wy)
        {
            if (polygon == null || polygon.Count < 2) return -1;
            double tolWorld = mapScale > 1e-6 ? 12.0 / mapScale : 0.15;
            int best = -1;
            double bestD = tolWorld;
            int n = polygon.Count;
            for (int i = 0; i < n; i++)
            {
                Vec2 a = polygon[i].XY;
                Vec2 b = polygon[(i + 1) % n].XY;
                double d = RibGeometry.DistPointToSeg(new Vec2(wx, wy), a, b);
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Finds the item under a world point using a 10-pixel reach in world units. Priority: a
        /// block containing the point wins outright; otherwise the closest rib, dir2 rib or
        /// stiffener within reach; otherwise a block whose outline is within reach. Example: a
        /// point inside a block and 2 pixels from a rib selects the block.
        /// </summary>
        private bool HitTestItem(double wx, double wy, out PreviewHitKind kind, out int index)
        {
            kind = PreviewHitKind.None;
            index = -1;
            double tolWorld = mapScale > 1e-6 ? 10.0 / mapScale : 0.12;
            Vec2 pt = new Vec2(wx, wy);

            int ribBest = -1;
            // Starting at the reach means only segments closer than it are recorded.
            double ribD = tolWorld;
            for (int i = 0; i < ribs.Count; i++)
            {
                RibSegment rs = ribs[i];
                double d = RibGeometry.DistPointToSeg(pt, rs.Start.XY, rs.End.XY);
                if (d < ribD) { ribD = d; ribBest = i; }
            }

            int stiffBest = -1;
            double stiffD = tolWorld;
            for (int i = 0; i < stiffeners.Count; i++)
            {
                RibSegment rs = stiffeners[i];
                if (rs == null || rs.Start == null || rs.End == null) continue;
                double d = RibGeometry.DistPointToSeg(pt, rs.Start.XY, rs.End.XY);
                if (d < stiffD) { stiffD = d; stiffBest = i; }
            }

            int d2Best = -1;
            double d2D = tolWorld;
            for (int i = 0; i < dir2Ribs.Count; i++)
            {
                RibSegment rs = dir2Ribs[i];
                if (rs == null || rs.Start == null || rs.End == null) continue;
                double d = RibGeometry.DistPointToSeg(pt, rs.Start.XY, rs.End.XY);
                if (d < d2D) { d2D = d; d2Best = i; }
            }

            int hollowBest = -1;
            double hollowD = double.MaxValue;
            bool hollowInside = false;
            for (int i = 0; i < blocks.Count; i++)
            {
                HollowBlock hb = blocks[i];
                // A block is taken as its four corners, in order, forming a closed quadrilateral.
                List<Vec2> poly = new List<Vec2>(4);
                for (int k = 0; k < 4; k++)
                    poly.Add(hb.Corners[k].XY);
                if (RibGeometry.PointInPolygon(poly, pt))
                {
                    double dx = pt.X - hb.Center.X;
                    double dy = pt.Y - hb.Center.Y;
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    // Of several blocks that contain the point, the one with the nearest centre
                    // wins. A containing block beats any block that is only near its outline.
                    if (!hollowInside || dist < hollowD)
                    {
                        hollowInside = true;
                        hollowD = dist;
                        hollowBest = i;
                    }
                }
                else if (!hollowInside)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        double d = RibGeometry.DistPointToSeg(pt, hb.Corners[k].XY, hb.Corners[(k + 1) % 4].XY);
                        if (d < tolWorld && d < hollowD)
                        {
                            hollowD = d;
                            hollowBest = i;
                        }
                    }
                }
            }
            // hollowBest can come from the outline test, so containment is checked again; a block
            // that is only near the pointer must yield to any segment in reach.
            if (hollowBest >= 0)
            {
                HollowBlock hb = blocks[hollowBest];
                List<Vec2> poly = new List<Vec2>(4);
                for (int k = 0; k < 4; k++)
                    poly.Add(hb.Corners[k].XY);
                if (RibGeometry.PointInPolygon(poly, pt))
                {
                    kind = PreviewHitKind.Hollow;
                    index = hollowBest;
                    return true;
                }
            }

            if (ribBest >= 0 || stiffBest >= 0 || d2Best >= 0)
            {
                double best = double.MaxValue;
                PreviewHitKind pk = PreviewHitKind.None;
                int pi = -1;
                // Ties are broken by the order of these checks because each uses a strict
                // comparison: rib first, then dir2 rib, then stiffener.
                if (ribBest >= 0 && ribD < best)
                {
                    best = ribD;
                    pk = PreviewHitKind.Rib;
                    pi = ribBest;
                }
                if (d2Best >= 0 && d2D < best)
                {
                    best = d2D;
                    pk = PreviewHitKind.Dir2Rib;
                    pi = d2Best;
                }
                if (stiffBest >= 0 && stiffD < best)
                {
                    best = stiffD;
                    pk = PreviewHitKind.Stiffener;
                    pi = stiffBest;
                }
                kind = pk;
                index = pi;
                return true;
            }
            if (hollowBest >= 0)
            {
                kind = PreviewHitKind.Hollow;
                index = hollowBest;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Repaints the whole scene and recomputes the screen mapping used by every hit test, in a
        /// fixed draw order: polygon, highlighted edge, ribs, stiffeners, dir2 ribs, blocks,
        /// vertices, beam strips, marquee, axes and zoom label. Later layers cover earlier ones.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // Cleared first, so any early return leaves hit-testing disabled instead of using a
            // stale mapping.
            mapReady = false;
            if (polygon == null || polygon.Count < 2)
            {
                DrawAxes(g);
                return;
            }

            // The fit box covers the polygon, ribs, dir2 ribs, block corners, both perimeter lists
            // and the boundary strip end points.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            Action<double, double> add = delegate(double x, double y)
            {
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            };
            foreach (Point3 p in polygon) add(p.X, p.Y);
            foreach (RibSegment rs in ribs) { add(rs.Start.X, rs.Start.Y); add(rs.End.X, rs.End.Y); }
            foreach (RibSegment rs in dir2Ribs)
            {
                if (rs != null && rs.Start != null && rs.End != null)
                {
                    add(rs.Start.X, rs.Start.Y);
                    add(rs.End.X, rs.End.Y);
                }
            }
            foreach (HollowBlock hb in blocks)
                for (int k = 0; k < 4; k++)
                    add(hb.Corners[k].X, hb.Corners[k].Y);
            foreach (RibSegment rs in perimeter) { add(rs.Start.X, rs.Start.Y); add(rs.End.X, rs.End.Y); }
            foreach (RibSegment rs in perimeterExisting) { add(rs.Start.X, rs.Start.Y); add(rs.End.X, rs.End.Y); }
            foreach (ExclusionStrip es in boundaryStrips)
            {
                if (es != null)
                {
                    add(es.A.X, es.A.Y);
                    add(es.B.X, es.B.Y);
                }
            }

            // Spans are clamped so data lying on one line does not divide by zero; the scale is
            // then limited by the other axis.
            double spanX = Math.Max(1e-6, maxX - minX);
            double spanY = Math.Max(1e-6, maxY - minY);
            // 28-pixel margin on each side. Example: a 400×300 client with spans 10×5 gives scaleX
            // 34.4 and scaleY 48.8, so scale 34.4, ox = 28 and oy = 28 + (244 - 172)/2 = 64,
            // centring the data vertically.
            const float pad = 28f;
            float w = Math.Max(1f, ClientSize.Width);
            float h = Math.Max(1f, ClientSize.Height);
            float scaleX = (w - 2 * pad) / (float)spanX;
            float scaleY = (h - 2 * pad) / (float)spanY;
            float scale = Math.Min(scaleX, scaleY);
            // A client of 56 pixels or less in either direction leaves no room for the data, so
            // only the axes are drawn and mapReady stays false.
            if (scale <= 1e-6f) { DrawAxes(g); return; }

            float ox = pad + (w - 2 * pad - (float)spanX * scale) * 0.5f;
            float oy = pad + (h - 2 * pad - (float)spanY * scale) * 0.5f;
            fitOx = ox;
            fitOy = oy;
            fitScale = scale;

            float midX = w * 0.5f, midY = h * 0.5f;
            // Zoom scales the fitted origin about the panel centre, then the pixel pan is added;
            // ZoomAt solves this same formula.
            ox = midX + (ox - midX) * zoom + panX;
            oy = midY + (oy - midY) * zoom + panY;
            scale *= zoom;

            mapOx = ox;
            mapOy = oy;
            mapScale = scale;
            mapMinX = (float)minX;
            mapMaxY = (float)maxY;
            mapReady = true;

            Func<double, double, PointF> map = delegate(double x, double y)
            {
                // Screen Y grows downward, so world Y is measured down from maxY to make world +Y
                // point up on screen.
                return new PointF(ox + (float)(x - minX) * scale, oy + (float)(maxY - y) * scale);
            };

            PointF[] poly = new PointF[polygon.Count];
            for (int i = 0; i < polygon.Count; i++)
                poly[i] = map(polygon[i].X, polygon[i].Y);

            using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, 70, 130, 180)))
            using (Pen border = new Pen(Color.FromArgb(60, 90, 140), 2f))
            {
                // Filling needs at least 3 points; a 2-point polygon is drawn only as a line.
                if (poly.Length >= 3) g.FillPolygon(fill, poly);
                if (poly.Length >= 2) g.DrawPolygon(border, poly);
            }

            if (edgeIndex >= 0 && edgeIndex < polygon.Count)
            {
                using (Pen ep = new Pen(Color.OrangeRed, 3f))
                {
                    // The highlighted edge wraps to vertex 0 after the last vertex, matching
                    // HitTestEdge.
                    int j = (edgeIndex + 1) % polygon.Count;
                    g.DrawLine(ep, map(polygon[edgeIndex].X, polygon[edgeIndex].Y),
                                  map(polygon[j].X, polygon[j].Y));
                }
            }

            using (Pen rp = new Pen(Color.DarkGreen, 1.5f))
            using (Pen selPen = new Pen(Color.Gold, 3.2f))
            {
                for (int i = 0; i < ribs.Count; i++)
                {
                    RibSegment rs = ribs[i];
                    Pen pen = selRibs.Contains(i) ? selPen : rp;
                    g.DrawLine(pen, map(rs.Start.X, rs.Start.Y), map(rs.End.X, rs.End.Y));
                }
            }

            using (Pen sp = new Pen(Color.DarkOrange, 2.4f))
            using (Pen selPen = new Pen(Color.Gold, 3.6f))
            {
                for (int i = 0; i < stiffeners.Count; i++)
                {
                    RibSegment rs = stiffeners[i];
                    if (rs == null || rs.Start == null || rs.End == null) continue;
                    Pen pen = selStiffeners.Contains(i) ? selPen : sp;
                    g.DrawLine(pen, map(rs.Start.X, rs.Start.Y), map(rs.End.X, rs.End.Y));
                }
            }

            using (Pen d2p = new Pen(Color.Teal, 1.8f))
            using (Pen selPen = new Pen(Color.Gold, 3.2f))
            {
                for (int i = 0; i < dir2Ribs.Count; i++)
                {
                    RibSegment rs = dir2Ribs[i];
                    if (rs == null || rs.Start == null || rs.End == null) continue;
                    Pen pen = selDir2.Contains(i) ? selPen : d2p;
                    g.DrawLine(pen, map(rs.Start.X, rs.Start.Y), map(rs.End.X, rs.End.Y));
                }
            }

            using (SolidBrush bfill = new SolidBrush(Color.FromArgb(70, 180, 100, 40)))
            using (SolidBrush bfillSel = new SolidBrush(Color.FromArgb(120, 255, 200, 40)))
            using (Pen bp = new Pen(Color.FromArgb(200, 140, 70, 20), 1.2f))
            using (Pen selPen = new Pen(Color.Gold, 2.4f))
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    HollowBlock hb = blocks[i];
                    PointF[] hp = new PointF[4];
                    for (int k = 0; k < 4; k++)
                        hp[k] = map(hb.Corners[k].X, hb.Corners[k].Y);
                    bool sel = selHollows.Contains(i);
                    g.FillPolygon(sel ? bfillSel : bfill, hp);
                    g.DrawPolygon(sel ? selPen : bp, hp);
                }
            }

            using (SolidBrush vfill = new SolidBrush(Color.SteelBlue))
            {
                foreach (Point3 p in polygon)
                {
                    PointF sp = map(p.X, p.Y);
                    g.FillEllipse(vfill, sp.X - 3f, sp.Y - 3f, 6f, 6f);
                }
            }

            DrawBeamStrips(g, map);

            // The marquee is shown only while the left button is still down and the 5-pixel drag
            // threshold has been passed.
            if (marquing && dragMoved && (Control.MouseButtons & MouseButtons.Left) != 0
                && (marqueeScreen.Width > 0 || marqueeScreen.Height > 0))
            {
                using (SolidBrush mb = new SolidBrush(Color.FromArgb(40, 30, 120, 220)))
                using (Pen mp = new Pen(Color.FromArgb(220, 30, 100, 200), 1.2f))
                {
                    mp.DashStyle = DashStyle.Dash;
                    g.FillRectangle(mb, marqueeScreen);
                    g.DrawRectangle(mp, marqueeScreen);
                }
            }

            DrawAxes(g);

            // The zoom percentage appears only when the view differs from the plain fit, e.g.
            // "250%" at zoom 2.5.
            if (Math.Abs(zoom - 1f) > 0.001f || panX != 0f || panY != 0f)
            {
                using (Font f = new Font("Segoe UI", 8f))
                using (SolidBrush gray = new SolidBrush(Color.Gray))
                    g.DrawString(Math.Round(zoom * 100f) + "%", f, gray, ClientSize.Width - 44, ClientSize.Height - 18f);
            }
        }

        /// <summary>
        /// Boundary strips are drawn when present, each with its own half width or the display
        /// default. Only when none were drawn are covered perimeter segments shown as strips
        /// instead. Missing perimeter segments are drawn dashed, except those that
        /// PerimeterBeams.IsCovered reports as covered by the boundary strips, with a margin of
        /// max(0.08, half width + 0.05), which is 0.175 for the default 0.125.
        /// </summary>
        private void DrawBeamStrips(Graphics g, Func<double, double, PointF> map)
        {
            bool drewStrips = false;
            if (boundaryStrips.Count > 0)
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(130, 0, 200, 255)))
                using (Pen pen = new Pen(Color.FromArgb(255, 0, 160, 220), 2f))
                {
                    for (int i = 0; i < boundaryStrips.Count; i++)
                    {
                        ExclusionStrip es = boundaryStrips[i];
                        if (es == null) continue;
                        double hw = es.HalfWidth > 0.0001 ? es.HalfWidth : displayBeamHalfWidth;
                        FillStrip(g, map, es.A.X, es.A.Y, es.B.X, es.B.Y, hw, fill, pen, false);
                        drewStrips = true;
                    }
                }
            }

            if (!drewStrips && perimeterExisting.Count > 0)
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(130, 0, 200, 255)))
                using (Pen pen = new Pen(Color.FromArgb(255, 0, 160, 220), 2f))
                {
                    foreach (RibSegment rs in perimeterExisting)
                        FillStrip(g, map, rs.Start.X, rs.Start.Y, rs.End.X, rs.End.Y, displayBeamHalfWidth, fill, pen, false);
                }
            }
            if (perimeter.Count > 0)
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(70, 220, 40, 120)))
                using (Pen pen = new Pen(Color.MediumVioletRed, 2.4f))
                {
                    pen.DashStyle = DashStyle.Dash;
                    foreach (RibSegment rs in perimeter)
                    {
                        if (boundaryStrips.Count > 0 && PerimeterBeams.IsCovered(rs.Start.XY, rs.End.XY, boundaryStrips,
                                Math.Max(0.08, displayBeamHalfWidth + 0.05)))
                            continue;
                        FillStrip(g, map, rs.Start.X, rs.Start.Y, rs.End.X, rs.End.Y, displayBeamHalfWidth, fill, pen, true);
                    }
                }
            }
        }

        /// <summary>
        /// Offsets both end points by the half width along the unit perpendicular. Example: segment
        /// (0,0)-(4,0) with half width 0.125 gives px 0 and py 0.125, so corners (0,0.125),
        /// (4,0.125), (4,-0.125), (0,-0.125). Returns null for a near-zero length or width.
        /// </summary>
        private static PointF[] StripQuad(Func<double, double, PointF> map,
            double ax, double ay, double bx, double by, double halfWidth)
        {
            double dx = bx - ax, dy = by - ay;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9 || halfWidth < 1e-6) return null;
            double px = -dy / len * halfWidth;
            double py = dx / len * halfWidth;
            return new PointF[]
            {
                map(ax + px, ay + py),
                map(bx + px, by + py),
                map(bx - px, by - py),
                map(ax - px, ay - py)
            };
        }

        private static void FillStrip(Graphics g, Func<double, double, PointF> map,
            double ax, double ay, double bx, double by, double halfWidth,
            Brush fill, Pen pen, bool dashed)
        {
            PointF[] quad = StripQuad(map, ax, ay, bx, by, halfWidth);
            // When no quad can be built, a line at least 3 pixels wide stands in so the segment
            // remains visible.
            if (quad == null)
            {
                using (Pen thin = new Pen(pen.Color, Math.Max(3f, pen.Width)))
                {
                    if (dashed) thin.DashStyle = DashStyle.Dash;
                    g.DrawLine(thin, map(ax, ay), map(bx, by));
                }
                return;
            }
            if (fill != null) g.FillPolygon(fill, quad);
            if (pen != null) g.DrawPolygon(pen, quad);
        }

        /// <summary>
        /// The axis marker sits at a fixed pixel position near the bottom-left corner and does not
        /// move with zoom or pan; it also appears when there is no data to draw.
        /// </summary>
        private void DrawAxes(Graphics g)
        {
            float ax = 18f, ay = ClientSize.Height - 10f - 8f;
            using (Pen xp = new Pen(Color.FromArgb(200, 200, 40, 40), 2f))
            using (Pen yp = new Pen(Color.FromArgb(200, 40, 140, 40), 2f))
            using (Font f = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (SolidBrush xb = new SolidBrush(Color.FromArgb(200, 200, 40, 40)))
            using (SolidBrush yb = new SolidBrush(Color.FromArgb(200, 40, 140, 40)))
            {
                g.DrawLine(xp, ax, ay, ax + 36f, ay);
                DrawArrowHead(g, xp, ax + 36f, ay, 0f);
                g.DrawString("X", f, xb, ax + 38f, ay - 7f);

                g.DrawLine(yp, ax, ay, ax, ay - 36f);
                DrawArrowHead(g, yp, ax, ay - 36f, -90f);
                g.DrawString("Y", f, yb, ax + 4f, ay - 36f - 14f);
            }
        }

        /// <summary>
        /// deg gives the arrow direction in screen degrees, where -90 points up because screen Y
        /// grows downward. The two barbs start 6 pixels back from the tip and sit 2.7 pixels to
        /// either side: for deg 0 they end at (tipX - 6, tipY ± 2.7).
        /// </summary>
        private static void DrawArrowHead(Graphics g, Pen pen, float tipX, float tipY, float deg)
        {
            double rad = deg * Math.PI / 180.0;
            float cos = (float)Math.Cos(rad), sin = (float)Math.Sin(rad);
            float size = 6f;
            float px = -sin, py = cos;
            PointF a = new PointF(tipX - cos * size + px * size * 0.45f, tipY - sin * size + py * size * 0.45f);
            PointF b = new PointF(tipX - cos * size - px * size * 0.45f, tipY - sin * size - py * size * 0.45f);
            g.DrawLine(pen, tipX, tipY, a.X, a.Y);
            g.DrawLine(pen, tipX, tipY, b.X, b.Y);
        }
    }
}
