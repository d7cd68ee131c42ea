/*
 * Named Win32 error codes; access denied has the value 5.
 */
namespace Obrotro.MeldaRix.GarsaVan.Interop.Windows
{
    public enum Win32Error
    {
        AccessDenied = 5
    }
}
