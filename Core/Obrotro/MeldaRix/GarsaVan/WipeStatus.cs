/*
 * Wipe states: WipeNotPending is 0, and 7 to 9 match the same-named ResultCodes values.
 */
namespace Obrotro.MeldaRix.GarsaVan
{
    public enum WipeStatus
    {
        WipeNotPending = 0,
        WipePartial = 7,
        WipeFolderCleanPartial = 8,
        WipeNotifyServerFailed = 9
    }
}
