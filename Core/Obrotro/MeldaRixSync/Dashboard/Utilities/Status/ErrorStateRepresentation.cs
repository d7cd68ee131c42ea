/*
 * Plain mutable holder for the texts and visibility flags that describe how an error state is
 * shown.
 */
namespace Obrotro.MeldaRixSync.Dashboard.Utilities.Status
{
    public class ErrorStateRepresentation
    {
        public string ErrorActionButtonText { get; set; }
        public string ErrorHeadingText { get; set; }
        public string ErrorDetailText { get; set; }
        public bool ShowAlertIcon { get; set; }
        public bool SignInVisible { get; set; }
    }
}
