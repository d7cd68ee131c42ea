namespace Obrotro.MeldaRix.GarsaVan.Events.Models
{
    /// <summary>
    /// A command line handed from a second start of the program to the running one.
    /// </summary>
    public class ProcArgs
    {
        public string[] Args { get; set; }
    }
}
