/*
 * Disposable contract that records a survey as completed or opted out.
 */
namespace Obrotro.MeldaRix.GarsaVan
{
    using System;

    internal interface ISurveyProvider : IDisposable
    {
        void SetSurveyCompleted();
        void SetSurveyOptedOut();
    }
}
