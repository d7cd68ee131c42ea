/*
 * A subscription that its holder ends by calling Unsubscribe.
 */
namespace Obrotro.MeldaRix.GarsaVan.Telemetry
{
    interface ISubscriber
    {
        void Unsubscribe();
    }
}
