/*
 * Contract that computes a string hash of a local file.
 */
namespace Obrotro.MeldaRix.GarsaVan.Merge.Adapters
{
    interface IFileContentHasher
    {
        string Hash(Files.Local.File file);
    }
}
