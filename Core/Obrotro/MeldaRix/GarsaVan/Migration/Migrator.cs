/*
 * Contract for one migration step that returns a bool result.
 */
namespace Obrotro.MeldaRix.GarsaVan.Migration
{
    internal interface Migrator
    {
        bool Migrate();
    }
}
