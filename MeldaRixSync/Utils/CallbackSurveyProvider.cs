using Obrotro.MeldaRixSync.Dashboard.ViewModels.Interfaces.Utilities;
using MeldaRix.Client.Survey;
using System;

namespace Obrotro.MeldaRixSync.Monitor.Utils
{
	// The MeldaRixToolSurvey requires an implementation of ISurveyProvider in its Initialize
	// method that can be used to communicate when the user has completed or cancelled a survey.
	// This provider only needs to respond when the user has cancelled the survey because the
	// survey forms retains the responsibility to notify the MeldaRixToolSurvey that a survey
	// has been completed.
	internal class CallbackSurveyProvider : ISurveyProvider
	{
		private ISyncMonitorForm _mainForm;

		public CallbackSurveyProvider(ISyncMonitorForm mainForm)
		{
			_mainForm = mainForm;
		}

		public TimeSpan NpsSurveyInterval { get; set; }

		public event EventHandler<SurveyAvailableEventArgs> SurveyAvailable;

		public event EventHandler<EventArgs> ClearCurrentSurvey;

		public void Dispose()
		{
		}

		public void SetOptOut(bool optOut)
		{
			// Only an opt-out reaches the main form; passing false does nothing here, so opting
			// back in is never reported.
			if (optOut)
			{
				_mainForm.SurveyOptedOut();
			}
		}

		public void SetSurveyCompleted(ToolSurvey completedSurvey)
		{
			// The completed survey is not inspected; the main form is told the same way whichever
			// survey finished.
			_mainForm.SurveyCompleted();
		}

		public bool ShouldPresentSurvey(bool reloadSettings = true)
		{
			// Always false, so this provider never asks for a survey to be shown, and the interval
			// and Start have no effect.
			return false;
		}

		public void Start()
		{
		}
	}
}
