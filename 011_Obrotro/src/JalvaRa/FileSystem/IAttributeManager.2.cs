namespace JalvaRa.FileSystem
{
    public interface IAttributeManager
    {
        /// <summary>
        /// Times travel as long values, not DateTime, so both sides must agree on the same tick or
        /// epoch unit.
        /// </summary>
        void SetCreationTimeUtc(string path, long creationTimeUtc);
        void SetLastWriteTimeUtc(string path, long lastWriteTimeUtc);
        long GetCreationTimeUtc(string path);
        long GetLastWriteTimeUtc(string path);
    }
}
