/*
 * Holds the current and required framework version strings and an update file path, and can render
 * them as one text line.
 */
namespace Obrotro.MeldaRix.GarsaVan.Events.Models.Upgrade
{
    public class UpdateAvailable
    {
        public string CurrentFrameworkVersion { get; set; }
        public string RequiredFrameworkVersion { get; set; }
        public string UpdateFilePath { get; set; }

        public override string ToString()
        {
            // Pairs are joined by commas with no space after them, for example
            // "RequiredFrameworkVersion : 2,UpdateFilePath : ..."; null properties print as empty.
            return $"CurrentFrameworkVersion : {CurrentFrameworkVersion}," +
                   $"RequiredFrameworkVersion : {RequiredFrameworkVersion}," +
                   $"UpdateFilePath : {UpdateFilePath}";               
        }
    }
}
