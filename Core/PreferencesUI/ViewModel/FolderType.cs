/*
 * Folder categories stored as uint with power-of-two values; None is zero.
 */
namespace PreferencesUI.ViewModel
{
    public enum FolderType : uint
    {
        None = 0,
        Home = 1,
        Shared = 2,
        Favorite = 4
    }
}
