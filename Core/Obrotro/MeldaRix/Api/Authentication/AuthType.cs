namespace Obrotro.MeldaRix.Api.Authentication
{
    /// <summary>
    /// How a job authenticates on its own; a job of the signed-in account needs none.
    /// </summary>
    public enum AuthType
    {
        NONE
    }
}
