/*
 * Overlay store keyed by path: Get, which may return null, a listing of children, plus Set, Remove
 * and Rename to a new name.
 */
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Overlays
{
    interface Overlays
    {
        Overlay? Get(string path);
        IDictionary<string, Overlay> GetChildren(string path);
        void Set(string path, Overlay overlay);
        void Remove(string path);
        void Rename(string oldPath, string newName);
    }
}
