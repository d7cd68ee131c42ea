namespace Obrotro.MeldaRix.GarsaVan.Status.System.Statuses.Abstractions
{
    /// <summary>
    /// Abstract error status used by GarsaVan.
    /// </summary>
    public class SystemErrorStatus : SystemStatus
    {
    }
}
