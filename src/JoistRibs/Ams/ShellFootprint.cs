/*
 * Reads the slab shells selected in AMS and reduces them to one boundary polygon. ReadSelectedSlab
 * gets the selection from the shell query interface and keeps the Slab entries via PickAllSlabs.
 * It turns each into a point loop with BuildPolygon from joint coordinates and merges the loops
 * with SlabUnion. The result holds the merged Polygon plus per-slab loops, indexes and names;
 * failures come back as message keys in ErrorKey. The pick and build helpers take delegates rather
 * than the API, so they run without a live model.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DRADEREX.AddIns.JoistRibs.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.JoistRibs.Ams
{
    public sealed class ShellFootprintResult
    {
        public bool Ok;
        public string ErrorKey;
        public int ShellIndex;
        public ShellKind Kind;
        public int JointCount;
        public List<Point3> Polygon = new List<Point3>();
        public string ShellName = "";
        /// <summary>
        /// Counts every selected shell of any kind, while SelectedSlabCount counts only slabs.
        /// </summary>
        public int SelectedShellCount;
        public int SelectedSlabCount;
        public List<List<Point3>> SourcePolygons = new List<List<Point3>>();
        public List<int> SlabIndexes = new List<int>();
        public List<string> SlabNames = new List<string>();
    }

    /// <summary>Read selected model shell/slab polygon from AMS API 2.12.</summary>
    public static class ShellFootprint
    {
        public const string RequiredApiVersion = "2.12";

        public static bool HasShellQuery(object api)
        {
            return api is IAMSShellQueryApi;
        }


        /// <summary>First shell with ShellKind.Slab among selected indexes (pure, unit-testable).</summary>
        public static ShellData PickFirstSlab(IReadOnlyList<int> selectedIndexes, Func<int, ShellData> tryGet, out bool sawNonSlab)
        {
            // Scanning continues past the first slab, so sawNonSlab reflects the whole selection;
            // entries the delegate returns as null count as neither kind.
            sawNonSlab = false;
            if (selectedIndexes == null || tryGet == null) return null;
            ShellData slab = null;
            for (int i = 0; i < selectedIndexes.Count; i++)
            {
                var d = tryGet(selectedIndexes[i]);
                if (d == null) continue;
                if (d.Kind == ShellKind.Slab) { if (slab == null) slab = d; }
                else sawNonSlab = true;
            }
            return slab;
        }

        /// <summary>All ShellKind.Slab among selected indexes (may be multiple plates).</summary>
        public static List<ShellData> PickAllSlabs(IReadOnlyList<int> selectedIndexes, Func<int, ShellData> tryGet, out bool sawNonSlab)
        {
            sawNonSlab = false;
            var list = new List<ShellData>();
            if (selectedIndexes == null || tryGet == null) return list;
            for (int i = 0; i < selectedIndexes.Count; i++)
            {
                var d = tryGet(selectedIndexes[i]);
                if (d == null) continue;
                // Selection order is kept, and it decides which slab later supplies ShellIndex and
                // the base name.
                if (d.Kind == ShellKind.Slab) list.Add(d);
                else sawNonSlab = true;
            }
            return list;
        }

        /// <summary>Pure: boundary polygon from a ShellData entry (unit-testable with a fake joint resolver).</summary>
        public static ShellFootprintResult BuildPolygon(ShellData shell, Func<int, Point3> resolveJoint)
        {
            var r = new ShellFootprintResult();
            if (shell == null) { r.ErrorKey = "Msg_NeedSlabShell"; return r; }
            r.ShellIndex = shell.Index;
            r.ShellName = shell.Name ?? "";
            r.Kind = shell.Kind;
            if (shell.Kind != ShellKind.Slab) { r.ErrorKey = "Msg_WrongKindWall"; return r; }
            if (shell.Joints == null || shell.Joints.Count < 3) { r.ErrorKey = "Msg_ShellFewJoints"; return r; }
            // A missing resolver reuses the few-joints key because no point can be resolved.
            if (resolveJoint == null) { r.ErrorKey = "Msg_ShellFewJoints"; return r; }
            for (int i = 0; i < shell.Joints.Count; i++)
            {
                int ji = shell.Joints[i];
                var p = resolveJoint(ji);
                // Joints that fail to resolve are dropped silently: a 4-joint shell with one
                // unresolved joint still passes with 3 points and JointCount 3.
                if (p != null) r.Polygon.Add(p);
            }
            r.JointCount = r.Polygon.Count;
            if (r.Polygon.Count < 3) { r.ErrorKey = "Msg_ShellFewJoints"; return r; }
            r.Ok = true;
            // ReadSelectedSlab keeps its own counts and takes only the polygon from each part.
            r.SelectedSlabCount = 1;
            r.SlabIndexes.Add(shell.Index);
            r.SlabNames.Add(r.ShellName);
            r.SourcePolygons.Add(new List<Point3>(r.Polygon));
            return r;
        }

        public static ShellFootprintResult ReadSelectedSlab(AMSPRO.AMSAPI api)
        {
            var r = new ShellFootprintResult();
            if (api == null) { r.ErrorKey = "Msg_NeedApi212"; return r; }
            var q = api as IAMSShellQueryApi;
            if (q == null) { r.ErrorKey = "Msg_NeedApi212"; return r; }

            var selected = q.GetSelectedShells();
            r.SelectedShellCount = selected != null ? selected.Count : 0;
            if (selected == null || selected.Count == 0) { r.ErrorKey = "Msg_NeedSlabShell"; return r; }

            bool sawNonSlab;
            var slabs = PickAllSlabs(selected, delegate(int idx)
            {
                ShellData d;
                if (!q.TryGetShellData(idx, out d)) return null;
                return d;
            }, out sawNonSlab);
            r.SelectedSlabCount = slabs.Count;
            // A selection holding only walls gives Msg_WrongKindWall; one whose shells all failed
            // to load gives Msg_NeedSlabShell.
            if (slabs.Count == 0) { r.ErrorKey = sawNonSlab ? "Msg_WrongKindWall" : "Msg_NeedSlabShell"; return r; }

            Func<int, Point3> resolve = delegate(int jix)
            {
                JointData jd;
                if (!api.TryGetJointData(jix, out jd)) return null;
                return new Point3(jd.X, jd.Y, jd.Z, jix);
            };

            var polys = new List<List<Point3>>();
            for (int k = 0; k < slabs.Count; k++)
            {
                // One failing slab aborts the whole read with that slab's key, even when others
                // built.
                var part = BuildPolygon(slabs[k], resolve);
                if (!part.Ok)
                {
                    r.ErrorKey = part.ErrorKey;
                    r.SelectedShellCount = selected.Count;
                    r.SelectedSlabCount = slabs.Count;
                    return r;
                }
                polys.Add(part.Polygon);
                r.SlabIndexes.Add(slabs[k].Index);
                r.SlabNames.Add(string.IsNullOrEmpty(slabs[k].Name) ? "" : slabs[k].Name);
                r.SourcePolygons.Add(new List<Point3>(part.Polygon));
            }

            List<Point3> merged;
            string unionError;
            // An empty union error string falls back to Msg_UnionTooComplex.
            if (!SlabUnion.TryBuild(polys, out merged, out unionError, SlabUnion.DefaultXyTol, SlabUnion.DefaultZTol))
            {
                r.ErrorKey = string.IsNullOrEmpty(unionError) ? "Msg_UnionTooComplex" : unionError;
                r.SelectedShellCount = selected.Count;
                r.SelectedSlabCount = slabs.Count;
                return r;
            }

            // The merged outline replaces Polygon, while the per-slab loops stay in
            // SourcePolygons.
            r.Polygon = merged;
            r.JointCount = merged.Count;
            r.Kind = ShellKind.Slab;
            r.ShellIndex = slabs[0].Index;
            r.ShellName = slabs[0].Name ?? "";
            if (slabs.Count > 1) r.ShellName = FormatSlabLabel(r.SlabIndexes, r.SlabNames);
            r.SelectedShellCount = selected.Count;
            r.SelectedSlabCount = slabs.Count;
            r.Ok = true;
            return r;
        }

        /// <summary>Short label for groups / UI, e.g. "#12 \"SLAB001\"" or multi-piece list.</summary>
        public static string FormatSlabLabel(IList<int> indexes, IList<string> names)
        {
            var sb = new StringBuilder();
            int n = indexes != null ? indexes.Count : 0;
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(", ");
                // Missing, null or empty names print as "-": indexes 12 and 15 with names "A" and
                // null give #12 "A", #15 "-".
                string nm = names != null && i < names.Count && !string.IsNullOrEmpty(names[i])
                    ? names[i] : "-";
                sb.Append('#');
                sb.Append(indexes[i]);
                sb.Append(" \"");
                sb.Append(nm);
                sb.Append('"');
            }
            return sb.ToString();
        }
    }
}
