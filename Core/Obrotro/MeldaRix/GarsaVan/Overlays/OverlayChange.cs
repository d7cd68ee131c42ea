/*
 * Pairs an item's previous overlay with its new one; either may be null.
 */
namespace Obrotro.MeldaRix.GarsaVan.Overlays
{
    struct OverlayChange
    {
        public Overlay? Old;
        public Overlay? New;
    }
}
