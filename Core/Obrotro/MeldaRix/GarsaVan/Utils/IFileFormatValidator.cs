/*
 * Checks stream content against a file name extension and returns a bool.
 */
using System.IO;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    interface IFileFormatValidator
    {
        bool Validate(string fileNameExtension, Stream fileContent);
    }
}
