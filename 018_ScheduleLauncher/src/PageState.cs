namespace ScheduleLauncher
{
    /// <summary>
    /// Layout of the system backup page, set as its DataContext.
    /// </summary>
    public enum PageState
    {
        FullSystem,
        BothOptions,
        NoChanges
    }
}
