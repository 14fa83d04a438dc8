/*
 * Writes a planned set of joist ribs into the AMS model as frames. Apply first settles a frame
 * section: an existing index, a library import, or a rectangular section made on demand. Then, in
 * one transaction, it snaps each rib end to a found or newly added joint. It skips ribs whose
 * joint pair matches an existing frame or an earlier rib, adds the rest as one batch, and puts new
 * and reused frames into the requested groups. FrameDedup is the joint-pair ledger behind the
 * skipping. Group failures go into SectionNote and do not stop the commit.
 */
using System;
using System.Collections.Generic;
using DRADEREX.AddIns.JoistRibs.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.JoistRibs.Ams
{
    public sealed class RibWriteResult
    {
        public bool Ok;
        public string Error;
        public int SectionId;
        public int FramesCreated;
        /// <summary>
        /// Ribs not requested because their joint pair matched a model frame or an earlier rib of
        /// the same plan.
        /// </summary>
        public int Duplicates;
        public int JointsCreated;
        /// <summary>
        /// Note from material resolution, extended with any group error messages.
        /// </summary>
        public string SectionNote;
        public List<int> FrameIndices = new List<int>();
        public List<string> GroupsTouched = new List<string>();
    }

    /// <summary>Joists + optional hooks in one AMS transaction.</summary>
    public static class RibWriter
    {
        public static RibWriteResult Apply(IAMSApi api, RibPlanInput input, RibPlanResult plan)
        {
            var r = new RibWriteResult();
            if (api == null) { r.Error = "api is null"; return r; }
            if (plan == null || !plan.Ok || plan.Ribs.Count == 0) { r.Error = "no plan to apply"; return r; }
            if (input == null) { r.Error = "input is null"; return r; }

            int sectionId = 0;
            string secNote = null;
            // Only ExistingIndex bypasses SectionBridge; every other source needs the edit API and
            // resolves a material first.
            if (input.SectionSource == SectionSourceKind.ExistingIndex)
            {
                sectionId = input.ExistingSectionIndex;
                if (sectionId <= 0 || !api.SectionExists(sectionId))
                {
                    r.Error = "existing section index is invalid"; return r;
                }
            }
            else
            {
                if (!SectionBridge.IsEditAvailable(api))
                {
                    r.Error = "Section create/import needs AMS API 2.9+ (IAMSSectionEditApi)";
                    return r;
                }
                int mat = SectionBridge.ResolveMaterialId(api, 0, out secNote);
                string err;
                if (input.SectionSource == SectionSourceKind.ImportLibrary)
                {
                    if (string.IsNullOrWhiteSpace(input.LibraryName) || string.IsNullOrWhiteSpace(input.LibrarySectionName))
                    {
                        r.Error = "library name and section name are required"; return r;
                    }
                    int? imp = SectionBridge.ImportFromLibrary(api,
                        input.LibraryName.Trim(), input.LibrarySectionName.Trim(), mat, out err);
                    if (!imp.HasValue) { r.Error = err ?? "import failed"; return r; }
                    sectionId = imp.Value;
                    // Overwrites the caller's SectionName with the trimmed library section name.
                    input.SectionName = input.LibrarySectionName.Trim();
                }
                else
                {
                    // Without a name, one is derived from the rectangle in thousandths rounded to
                    // whole numbers: depth 0.3 and width 0.12 give "RIB300x120".
                    string secName = string.IsNullOrWhiteSpace(input.SectionName)
                        ? string.Format("RIB{0:0}x{1:0}", input.RectDepth * 1000.0, input.RectWidth * 1000.0)
                        : input.SectionName.Trim();
                    int? ensured = SectionBridge.EnsureRect(api, secName,
                        input.RectDepth, input.RectWidth, mat, out err);
                    if (!ensured.HasValue) { r.Error = err ?? "EnsureFrameSection failed"; return r; }
                    sectionId = ensured.Value;
                    input.SectionName = secName;
                }
            }
            r.SectionId = sectionId;
            r.SectionNote = secNote;

            using (var tx = api.BeginTransaction("JoistRibs"))
            {
                var requests = new List<FrameRequest>();
                // frames that already exist (same joints) — added to groups below so a
                // re-place picks them up instead of dead-ending at "0 frames".
                var reuseFrames = new List<int>();
                // Loaded once before the loop and not updated with frames from this batch, so
                // repeats within this plan are caught only through IsRequested.
                var dedup = FrameDedup.Load(api);   // existing segments (joint-pair)
                int jointsCreated = 0;
                // A non-positive tolerance falls back to FrameDedup.JointTolerance.
                double tol = input.JointTolerance > 0 ? input.JointTolerance : FrameDedup.JointTolerance;

                foreach (var seg in plan.Ribs)
                {
                    // Both ends are resolved before the duplicate checks, so joints get added even
                    // for ribs that are later skipped.
                    int ja = EnsureJoint(api, seg.Start, tol, ref jointsCreated);
                    int jb = EnsureJoint(api, seg.End, tol, ref jointsCreated);
                    // ja == jb happens when both ends snap to the same joint within tolerance;
                    // such ribs are dropped without being counted.
                    if (ja <= 0 || jb <= 0 || ja == jb) continue;

                    int existIdx;
                    // The model ledger is checked first. IsRequested both tests and records the
                    // pair, so the first occurrence in the plan is requested and later repeats
                    // count as duplicates.
                    if (dedup.TryGetExisting(ja, jb, out existIdx))
                    {
                        r.Duplicates++;
                        // Each reused frame is kept once so it can be grouped with the new frames.
                        if (!reuseFrames.Contains(existIdx)) reuseFrames.Add(existIdx);
                    }
                    else if (dedup.IsRequested(ja, jb))
                    {
                        r.Duplicates++;
                    }
                    else
                    {
                        requests.Add(new FrameRequest(ja, jb, sectionId, 0.0));
                    }
                }

                // Returns inside the using without calling Commit, after joints may already have
                // been added in the loop above.
                if (requests.Count == 0 && reuseFrames.Count == 0)
                {
                    r.Error = "no valid frames after joint resolution"; return r;
                }

                if (requests.Count > 0)
                {
                    var batch = api.AddFrames(requests, System.Threading.CancellationToken.None);
                    r.FramesCreated = batch.Created;
                    if (batch.FrameIndices != null) r.FrameIndices.AddRange(batch.FrameIndices);
                }

                r.JointsCreated = jointsCreated;   // newly created this transaction

                // existing frames matching a planned rib join the groups as well
                foreach (var fi in reuseFrames)
                    if (!r.FrameIndices.Contains(fi)) r.FrameIndices.Add(fi);

                // The main group receives frames only, no shells. It is skipped when the API lacks
                // the modelling interface or no frame index was collected.
                if (!string.IsNullOrWhiteSpace(input.GroupName))
                {
                    var modelApi = api as IAMSModelingApi;
                    if (modelApi != null && r.FrameIndices.Count > 0)
                    {
                        try
                        {
                            int gidx = modelApi.EnsureGroup(input.GroupName.Trim());
                            modelApi.AddToGroup(gidx, r.FrameIndices, null);
                        }
                        catch (Exception gex)
                        {
                            // Group errors are appended with "; " separators instead of failing
                            // the write, so the frames still commit.
                            secNote = (secNote == null ? "" : secNote + "; ") + "group: " + gex.Message;
                            r.SectionNote = secNote;
                        }
                    }
                }

                // Extra groups: ribs go into each requested group; when a group is one of the
                // slab groups, the slab shells are added to it along with the frames.
                if (input.ExtraGroups != null && input.ExtraGroups.Count > 0 && r.FrameIndices.Count > 0)
                {
                    var modelApi = api as IAMSModelingApi;
                    if (modelApi != null)
                    {
                        // Case-insensitive, so "Ribs" and "ribs" reach EnsureGroup only once; a
                        // name that failed is not retried when it repeats.
                        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var extra in input.ExtraGroups)
                        {
                            if (string.IsNullOrWhiteSpace(extra)) continue;
                            string gname = extra.Trim();
                            if (!touched.Add(gname)) continue;
                            try
                            {
                                int gidx = modelApi.EnsureGroup(gname);
                                // Shells go along only when there are some and the group name
                                // matches a slab group, ignoring case and surrounding spaces.
                                bool asSlab = input.SlabGroups != null && input.SlabShells != null && input.SlabShells.Count > 0
                                    && input.SlabGroups.Exists(x =>
                                        string.Equals((x ?? "").Trim(), gname, StringComparison.OrdinalIgnoreCase));
                                modelApi.AddToGroup(gidx, r.FrameIndices, asSlab ? input.SlabShells : null);
                                r.GroupsTouched.Add(gname);
                            }
                            catch (Exception gex)
                            {
                                secNote = (secNote == null ? "" : secNote + "; ") + "group " + gname + ": " + gex.Message;
                                r.SectionNote = secNote;
                            }
                        }
                    }
                }

                tx.Commit();
            }

            try { api.RefreshView(); } catch { }

            // A run whose ribs all matched existing frames still succeeds, since Duplicates is
            // positive even with FramesCreated at 0.
            r.Ok = r.FramesCreated > 0 || r.Duplicates > 0;
            if (!r.Ok) r.Error = "AddFrames created 0 frames";
            return r;
        }

        /// <summary>
        /// Looks up a joint within tol before adding one. The counter rises only for additions with
        /// a positive index; a non-positive result is returned as is, so the caller drops that rib.
        /// </summary>
        private static int EnsureJoint(IAMSApi api, Point3 p, double tol, ref int created)
        {
            int existing = api.FindJoint(p.X, p.Y, p.Z, tol);
            if (existing > 0) return existing;
            int idx = api.AddJoint(p.X, p.Y, p.Z, tol, true);
            if (idx > 0) created++;
            return idx;
        }
    }

    /// <summary>
    /// Dedup ledger for placing. Frames already in the model are keyed by their two
    /// joints; joint pairs requested during this run are tracked separately.
    /// </summary>
    internal sealed class FrameDedup
    {
        internal const double JointTolerance = 0.01;

        private readonly Dictionary<long, int> byPair = new Dictionary<long, int>();
        private readonly HashSet<long> requested = new HashSet<long>();

        /// <summary>
        /// Order-independent key with the smaller index in the upper 32 bits: Key(7, 3) and Key(3,
        /// 7) both give 3 * 4294967296 + 7 = 12884901895.
        /// </summary>
        internal static long Key(int a, int b)
        {
            return (long)Math.Min(a, b) * 4294967296L + Math.Max(a, b);
        }

        internal static FrameDedup Load(IAMSApi api)
        {
            var d = new FrameDedup();
            try
            {
                var frames = api.GetFrameList();
                if (frames != null)
                    foreach (var f in frames)
                    {
                        // Frames with a non-positive joint or frame index stay out of the ledger.
                        if (f.StartJoint <= 0 || f.EndJoint <= 0 || f.Index <= 0) continue;
                        long k = Key(f.StartJoint, f.EndJoint);
                        // When several frames share a joint pair, the first one listed keeps the
                        // entry.
                        if (!d.byPair.ContainsKey(k)) d.byPair[k] = f.Index;
                    }
            }
            catch (Exception) { /* dedup is best-effort; an empty ledger is safe */ }
            return d;
        }

        internal static int Find(IAMSApi api, double x, double y, double z)
        {
            try
            {
                // Uses the fixed JointTolerance, not a caller tolerance; exceptions and
                // non-positive hits both yield 0.
                int hit = api.FindJoint(x, y, z, JointTolerance);
                return hit > 0 ? hit : 0;
            }
            catch (Exception) { return 0; }
        }

        internal int ExistingCount { get { return byPair.Count; } }

        internal bool TryGetExisting(int a, int b, out int frame)
        {
            return byPair.TryGetValue(Key(a, b), out frame);
        }

        internal bool IsRequested(int a, int b)
        {
            // HashSet.Add returns false on a repeat, so this call records the pair and reports
            // whether it was seen before; calling it changes state.
            return !requested.Add(Key(a, b));
        }

        internal void Added(int a, int b, int frame)
        {
            if (frame <= 0) return;
            long k = Key(a, b);
            if (!byPair.ContainsKey(k)) byPair[k] = frame;
        }
    }
}
