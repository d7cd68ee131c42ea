/*
 * Reports a new overlay for an item whose directory path and file or folder name are passed
 * separately.
 */
using Obrotro.MeldaRix.GarsaVan.OS;
using Obrotro.MeldaRix.GarsaVan.Overlays;
using System.Collections.Concurrent;
using JalvaRa.SyncEngine;
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan.OS
{
    interface IOverlayNotifier
    {
        void OverlayChange(string dirPath, string fileOrFolderName, Overlay newOverlay);
    }
}
