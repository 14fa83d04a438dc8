namespace DRADEREX.AddIns.JoistRibs.Ui
{
    /// <summary>
    /// The kind of preview item under the cursor or primarily selected.
    /// </summary>
    public enum PreviewHitKind
    {
        None,
        Rib,
        Hollow,
        Stiffener,
        Dir2Rib
    }
}
