namespace Client.UserModels
{
    /// <summary>Names the windows whose placement is remembered (DXWindow.LoadSettings); None is never stored.</summary>
    public enum WindowType
    {
        None,
        AutoHuntBox,
        GuideBookBox,
        MythicBox,
        ProfessionBox,
    }
}
