namespace SyncCommon.Settings
{
    /// <summary>
    /// How folder names are shown in notifications: the name alone, or with its parent folder.
    /// </summary>
    public enum MeldaRixFolderNameBubbleFormat
    {
        Standard,
        ShowParent
    }
}
