/*
 * Turns a hollow-block plan into closed model-space polylines, one per block, inside a single AMS
 * transaction. Apply rejects a missing API, an empty or failed plan, or an API without the
 * graphics interface before the transaction opens. It commits only when at least one polyline was
 * added, and the result carries the created count and the returned indices.
 */
using System.Collections.Generic;
using DRADEREX.AddIns.JoistRibs.Engine;
using AMSPRO;

namespace DRADEREX.AddIns.JoistRibs.Ams
{
    public sealed class HollowBlockWriteResult
    {
        public bool Ok;
        public string Error;
        public int Created;
        public List<int> PolyLineIndices = new List<int>();
    }

    /// <summary>Writes hollow blocks as polylines (v2.13 Graphics API).</summary>
    public static class HollowBlockWriter
    {
        public const string RequiredApiVersion = "2.13";

        public static bool HasGraphicsApi(object api)
        {
            return api is IAMSGraphicsApi;
        }

        public static HollowBlockWriteResult Apply(IAMSApi api, HollowBlockResult plan)
        {
            var r = new HollowBlockWriteResult();
            if (api == null) { r.Error = "api is null"; return r; }
            if (plan == null || !plan.Ok || plan.Blocks == null || plan.Blocks.Count == 0)
            {
                r.Error = "no hollow-block plan to apply"; return r;
            }
            var gfx = api as IAMSGraphicsApi;
            if (gfx == null) { r.Error = "NeedApi213"; return r; }

            using (var tx = api.BeginTransaction("JoistRibs hollow blocks"))
            {
                int made = 0;
                for (int i = 0; i < plan.Blocks.Count; i++)
                {
                    var blk = plan.Blocks[i];
                    var pts = new List<GraphicPoint3>(4);
                    // Only the first four corners of each block are read.
                    for (int k = 0; k < 4; k++)
                    {
                        var p = blk.Corners[k];
                        pts.Add(new GraphicPoint3(p.X, p.Y, p.Z));
                    }
                    // Only a positive index counts as created; any other return is dropped without
                    // an error, and the loop goes on with the remaining blocks.
                    int idx = gfx.AddPolyLine(GraphicSpace.Model, pts, true, 0);
                    if (idx > 0) { made++; r.PolyLineIndices.Add(idx); }
                }
                r.Created = made;
                // Returns before Commit when no block was drawn.
                if (made == 0) { r.Error = "AddPolyLine created 0 polylines"; return r; }
                tx.Commit();
            }
            // A failing view refresh is ignored because the polylines are already committed.
            try { api.RefreshView(); } catch { }
            r.Ok = r.Created > 0;
            return r;
        }
    }
}
