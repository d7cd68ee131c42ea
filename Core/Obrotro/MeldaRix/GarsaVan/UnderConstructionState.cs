/*
 * Ties a path's under-construction mark to an object's lifetime: construction adds the path to the
 * shared collection and Dispose removes it, so it suits a using block around a write.
 */
using System;
using System.IO;

namespace Obrotro.MeldaRix.GarsaVan
{
    class UnderConstructionState : IDisposable
    {
        private readonly UnderConstructionCollection _collection;
        private readonly string _underConstructionPath;


        public UnderConstructionState(UnderConstructionCollection collection, string underConstructionPath)
        {
            _collection = collection;
            _underConstructionPath = underConstructionPath;
            AddToUnderConstruction();
        }

        private void AddToUnderConstruction()
        {
            _collection.AddToUnderConstruction(_underConstructionPath);
        }

        private void RemoveFromUnderConstruction()
        {
            //we don't know if it was a file or directory (since it has been removed)  
            var file = new FileInfo(_underConstructionPath);
            var dir = new DirectoryInfo(_underConstructionPath);

            // An existing file or directory is passed as match info so its entry lingers instead
            // of going at once; a vanished path is removed immediately.
            if (file.Exists)
                _collection.RemoveFromUnderConstruction(_underConstructionPath, file);
            else if (dir.Exists)
                _collection.RemoveFromUnderConstruction(_underConstructionPath, dir);
            else
                _collection.RemoveFromUnderConstruction(_underConstructionPath);
        }

        public void Dispose()
        {
            RemoveFromUnderConstruction();
        }
    }
}
