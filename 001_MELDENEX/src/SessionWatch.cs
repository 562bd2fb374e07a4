using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

namespace MELDENEX
{
	/// <summary>
	/// Watches the client's connection state and converts a mid-session failure into a clean
	/// return to the menu with a reason, instead of leaving the player stranded.
	///
	/// Three ways a session ends:
	///  - LOST              — the transport dropped a session that was open.
	///  - REJECTED          — the dial was answered and refused.
	///  - CANNOT_REACH      — no answer within the connect window.
	/// </summary>
	public class SessionWatch : MonoBehaviour
	{
		/// <summary>How the last session ended, if a result has been recorded.</summary>
		public static GameBootstrap.SessionEnd? LastEnd { get; private set; }

		/// <summary>The text for that result. Empty otherwise.</summary>
		public static string LastText { get; private set; } = "";

		/// <summary>When the test harness is running, a result only ends the session if this is set.</summary>
		public static bool HarnessWantsResults;

		/// <summary>Forget a recorded outcome before a new session.</summary>
		public static void ClearResult() { LastEnd = null; LastText = ""; }

		NetworkManager _nm;
		bool _authenticated, _ended;
		/// <summary>
		/// Update measures the 15 s connect window from this value.
		/// </summary>
		float _dialStart = -1f;             // when the current client dial was started; -1 = not dialing

		void Awake()
		{
			_nm = GetComponent<NetworkManager>();
			_nm.ClientManager.OnClientConnectionState += OnState;
			_nm.ClientManager.OnAuthenticated += OnAuthenticated;
		}

		void OnDestroy()
		{
			if (_nm == null || _nm.ClientManager == null) return;
			_nm.ClientManager.OnClientConnectionState -= OnState;
			_nm.ClientManager.OnAuthenticated -= OnAuthenticated;
		}

		void OnAuthenticated()
		{
			_authenticated = true;
			// Once authenticated the connect timeout no longer applies, and a later Stopped counts
			// as Lost rather than unreachable.
			_dialStart = -1f;
		}

		void OnState(ClientConnectionStateArgs args)
		{
			// Starting restarts the window each time, so a redial gets a fresh 15 s.
			if (args.ConnectionState == LocalConnectionState.Starting)
			{
				_dialStart = Time.realtimeSinceStartup;
				return;
			}
			if (args.ConnectionState != LocalConnectionState.Stopped) return;
			// Only the first Stopped after a real end is reported; later stop events are ignored.
			if (_ended) return;

			// Order matters: an authenticated session is Lost, then an explicit authenticator
			// refusal is Rejected, and anything else is CannotReach.
			if (_authenticated) End(GameBootstrap.SessionEnd.Lost, "Connection lost.");
			else if (ProtocolAuthenticator.LastResult is { } r && !r.passed)
				End(GameBootstrap.SessionEnd.Rejected, ProtocolAuthenticator.LastResultText);
			else End(GameBootstrap.SessionEnd.CannotReach,
				$"Could not reach {Net.ConnectAddress}:{Net.Port}");
		}

		// ---- connect timeout ----
		//
		// A dial that never hears back (a dead address, a firewalled port) gives no transport event.
		// After the window it is told to stop, and that link's event ends the session. Only while
		// still dialing: once authenticated nothing here applies.

		void Update()
		{
			if (_ended || _authenticated || _dialStart < 0f) return;
			if (Time.realtimeSinceStartup - _dialStart < GameConfig.ConnectTimeoutSeconds) return;
			// Cleared before StopConnection so the stop is requested only once; the resulting
			// Stopped event goes through OnState and ends the session as CannotReach.
			_dialStart = -1f;
			Debug.Log($"[Net] no answer from {Net.ConnectAddress}:{Net.Port} " +
				$"after {GameConfig.ConnectTimeoutSeconds:0} s - giving up.");
			_nm.ClientManager.StopConnection();
		}

		void End(GameBootstrap.SessionEnd why, string text)
		{
			LastEnd = why; LastText = text;
			Debug.Log($"[Net] session result: {why} - {text}");
			// While quitting the result is still recorded but the menu transition is skipped.
			if (GameBootstrap.Quitting) return;
			// Under the test harness the result is only recorded unless it asked for results.
			if (Net.Harness && !HarnessWantsResults) {
				// Resetting this makes the next Stopped in a harness run report an unreachable or
				// rejected result instead of Lost, and _ended stays false so later results are
				// still recorded.
				_authenticated = false;
				return;
			}
			_ended = true;
			GameBootstrap.Instance?.EndSession(why, text);
		}
	}
}
