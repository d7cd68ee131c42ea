namespace JalvaRa.FileSystem.Mono
{
    /// <summary>
    /// Mono's File time calls do the work, as they do on Windows. Where the file system keeps no
    /// creation time, setting it changes nothing.
    /// </summary>
    public class AttributeManager : Windows.AttributeManager
    {
    }
}
