using System.Collections.Generic;

namespace DRADEREX.AddIns.JoistRibs.Ams
{
    /// <summary>
    /// Result of a boundary-beam scan: counters, plan strips and warnings.
    /// </summary>
    public sealed class BoundaryBeamQueryResult
    {
        /// <summary>
        /// Strips and Warnings start as empty lists, so a new result can be filled or read without
        /// null checks.
        /// </summary>
        public int FramesScanned;
        public int BoundaryFrames;
        public List<Engine.ExclusionStrip> Strips = new List<Engine.ExclusionStrip>();
        public List<string> Warnings = new List<string>();
    }
}
