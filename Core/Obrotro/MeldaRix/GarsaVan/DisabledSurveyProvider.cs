using MeldaRix.Client.Survey;

namespace Obrotro.MeldaRix.GarsaVan
{
    /// <summary>
    /// A survey provider with no source. 
    /// </summary>
    internal class DisabledSurveyProvider : ISurveyProvider
    {
        /// <summary>
        /// No survey source exists, so every member does nothing.
        /// </summary>
        public void Dispose()
        {
        }

        public void SetSurveyCompleted()
        {
        }

        public void SetSurveyOptedOut()
        {
        }
    }
}
