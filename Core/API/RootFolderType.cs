namespace JalvaRa.API
{
    /// <summary>
    /// Which root a sync job's folder belongs to. Jobs store the name; Unknown is 0, so an unset
    /// value reads as Unknown.
    /// </summary>
    public enum RootFolderType
    {
        Unknown = 0,
        Personal,
        Shared,
        Favorites,
        FavoritesParentFolder,

        // The names the callers use for the roots above.
        None = Unknown,
        INVALID = Unknown,
        PERSONAL = Personal,
        Home = Personal,
        MySyncFolder = Personal,
        Favorite = Favorites,
        FavoriteItemsFolder = Favorites
    }
}
