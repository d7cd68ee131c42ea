/*
 * Operation results, where OK is 0 and Exception is -1; the wipe codes 7 to 9 share their values
 * with WipeStatus.
 */
namespace Obrotro.MeldaRix.GarsaVan
{
    public enum ResultCodes
    {
        Exception = -1,
        OK = 0,
        Cancel = 1,
        Unlinked = 2,
        LogonFailure = 3,
        SyncNotEnabled = 4,
        UnsupportedAuthType = 5,
        Retry = 6,
        WipePartial = 7,
        WipeFolderCleanPartial = 8,
        WipeNotifyServerFailed = 9
    }
}
