namespace DRADEREX.AddIns.JoistRibs.Engine
{
    /// <summary>
    /// Which way the ribs run: along the picked outline edge (the default), or along a global axis.
    /// </summary>
    public enum RibDirectionMode
    {
        AlongEdge,
        GlobalX,
        GlobalY
    }
}
