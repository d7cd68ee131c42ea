/*
 * Named hashing contract that combines any number of strings into one string.
 */
namespace Obrotro.MeldaRix.Sync.Authentication
{
    internal interface IHashAlgorithm
    {
        string Name { get; }

        string Hash(params string[] values);
    }
}
