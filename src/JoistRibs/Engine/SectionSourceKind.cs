namespace DRADEREX.AddIns.JoistRibs.Engine
{
    /// <summary>
    /// Where the rib section comes from: a new rectangle, a section already in the model (by
    /// index), or a section imported from a host library.
    /// </summary>
    public enum SectionSourceKind
    {
        CreateRect,
        ExistingIndex,
        ImportLibrary
    }
}
