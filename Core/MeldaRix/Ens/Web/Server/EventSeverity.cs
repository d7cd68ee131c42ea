/*
 * Four severity levels; Error has value 0, so it is the default.
 */
namespace MeldaRix.Ens.Web.Server
{
    public enum EventSeverity
    {
        Error,
        Info,
        Debug,
        UserDefined
    }
}
