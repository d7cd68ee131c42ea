/*
 * Tracks two independent pause requests, one from the user and one from inside the engine, and
 * reports the engine as paused while either one is set. Every public call goes through
 * SetPauseState, which changes one flag, recomputes IsPaused under the lock and then logs the
 * before and after values.
 */
using System;
using System.Reflection;
using JalvaRa.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan
{
	internal class PauseController
	{
		private readonly object _lock = new object();
		private bool _userPaused;
		private bool _internalPaused;

		public bool IsPaused { get; private set; }

		private void SetPauseState(bool? newUserPauseState, bool? newInternalPauseState)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Normal);

			bool oldUserPause, oldInternalPause, oldIsPaused, newIsPaused;
			lock (_lock)
			{
				oldUserPause = _userPaused;
				oldInternalPause = _internalPaused;
				oldIsPaused = IsPaused;

				// A null argument leaves that flag as it was, so each public method touches only
				// its own flag. Example: while the user has paused, InternalUnpause leaves
				// IsPaused true.
				_userPaused = newUserPauseState ?? _userPaused;
				_internalPaused = newInternalPauseState ?? _internalPaused;
				newIsPaused = IsPaused = _userPaused || _internalPaused;
			}

			// Logging runs outside the lock, on the snapshots taken inside it, and a null argument
			// also lands in the no-change branch.
			if (newUserPauseState.HasValue && newUserPauseState != oldUserPause)
			{
				trace.Log(String.Format("Updated userPaused from {0} to {1}", oldUserPause, newUserPauseState));
			}
			else
			{
				trace.Log(String.Format("No change to userPaused: still {0}", oldUserPause));
			}

			if (newInternalPauseState.HasValue && newInternalPauseState != oldInternalPause)
			{
				trace.Log(String.Format("Updated internalPaused from {0} to {1}", oldInternalPause, newInternalPauseState));
			}
			else
			{
				trace.Log(String.Format("No change to internalPaused: still {0}", oldInternalPause));
			}

			if (oldIsPaused != newIsPaused)
			{
				trace.Log(String.Format("SyncEngine pause state updated from {0} to {1}", oldIsPaused, newIsPaused));
			}
			else
			{
				trace.Log(String.Format("No change to SyncEngine pause state: still {0}", oldIsPaused));
			}

			trace.Exit();
		}
		public void UserPause()
		{
			SetPauseState(newUserPauseState: true, newInternalPauseState: null);
		}

		public void UserUnpause()
		{
			SetPauseState(newUserPauseState: false, newInternalPauseState: null);
		}

		public void InternalPause()
		{
			SetPauseState(newUserPauseState: null, newInternalPauseState: true);
		}

		public void InternalUnpause()
		{
			SetPauseState(newUserPauseState: null, newInternalPauseState: false);
		}
	}
}
