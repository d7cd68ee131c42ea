/*
 * Tells whether a file system object is a file or a folder.
 */
using System.IO;
using SyncEngine = JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    enum FileSystemObjectType
    {
        File,
        Folder
    }
}
