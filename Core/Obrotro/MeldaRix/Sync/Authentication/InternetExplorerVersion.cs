/*
 * Internet Explorer versions and their Standards or Edge modes as integer values, with None as
 * zero.
 */
namespace Obrotro.MeldaRix.Sync.Authentication
{
    public enum InternetExplorerVersion
    {
        None = 0,
        IE7 = 7000,
        IE8 = 8000,
        IE8_Standards = 8888,
        IE9 = 9000,
        IE9_Standards = 9999,
        IE10 = 10000,
        IE10_Standards = 10001,
        IE11 = 11000,
        IE11_Edge = 11001,
    }
}
