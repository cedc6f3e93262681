/*
 * Runs scripted tutorials for a race. The integer id given at construction picks the tutorial: ids
 * 1 to 8 each have a phase machine advanced by Tick, and id 0 or any other value does nothing. The
 * caller passes in a PersistentState, calls Init with the control, car and track, then calls Tick
 * every frame and acts on the action it returns. Before it returns RestartRace, the manager writes
 * the PersistentState value, so a caller that hands the same object to the next instance resumes
 * that tutorial at a later phase. Phases show hint windows, wait for full-screen presses or turns,
 * switch touch input off and on, and play recorded controls, with one shared countdown timer
 * gating each step. The Modify methods let a tutorial override the start speed, the camera
 * distance and, for ids 5 to 7, the opponents; Destroy releases playback, hint and menu and turns
 * touch back on.
 */
using UnityEngine;
using System.Collections.Generic;


/// <summary>
/// Holds the state of one tutorial. Three phase fields exist, but each id uses only one: id 1 uses
/// m_Tut1Ph, ids 2, 3, 4 and 8 share m_Tut2Ph, and ids 5, 6 and 7 share m_Tut5Ph.
/// </summary>
public class TutorialsManager
{
	// Enums --------------------------------------------------------------------------
	private enum Tut1Ph
	{
		/// <summary>
		/// Phases of tutorial 1. init is the enum default, so a new instance starts there. wait3,
		/// thirdScreen and wait4 form the turn-practice loop, which follows playback or replaces
		/// it.
		/// </summary>
		init,
		initWait,
		welcomeScreen,
		wait2,
		secondScreen,
		waitBeforePlayback,
		playbackRunning,
		/// <summary>
		/// Entered only from TickPlaybackRunning, once the recording stops.
		/// </summary>
		playbackFinished,
		wait3,
		thirdScreen,
		wait4,
		/// <summary>
		/// No case handles this phase, so Tick does nothing further once it is reached.
		/// </summary>
		end,
	}

	private enum Tut2Ph
	{
		/// <summary>
		/// Shared by tutorials 2, 3, 4 and 8. The same phase names stand for different hint texts
		/// in each of them.
		/// </summary>
		init,
		initWait,
		firstScreen,
		wait2,
		secondScreen,
		waitBeforePlayback,
		playbackRunning,
		playbackFinished,
		/// <summary>
		/// Reached straight from init when PersistentState is 2, which skips the intro and the
		/// playback. No case handles it.
		/// </summary>
		end,
	}

	private enum Tut5Ph
	{
		/// <summary>
		/// Shared by tutorials 5, 6 and 7. These switch from playback to player control partway
		/// through, and the controledPlay phases step through hints timed by race time.
		/// </summary>
		init,
		initWait,
		welcomeScreen,
		wait2,
		secondScreen,
		waitBeforePlayback,
		playbackRunning,
		controledPlay,
		controledPlay2,
		controledPlay3,
		controledPlay4,
		end,
	}

	public enum E_ActionToExecuteByCaller
	{
		/// <summary>
		/// Returned through Tick's out parameter. Tick sets it to Nothing at the start of every
		/// call.
		/// </summary>
		Nothing = 0,
		/// <summary>
		/// Set only by the playback helpers, after they have updated PersistentState.
		/// </summary>
		RestartRace,
	};



	// Classes ------------------------------------------------------------------------
	public class PersistentState
	{
		/// <summary>
		/// A value of 0 makes the tutorial start from its first screen.
		/// </summary>
		public PersistentState()
		{
			m_Value = 0;
		}

		/// <summary>
		/// Sets where the next run enters. 0 gives the full intro. 1 goes straight to playback. 2
		/// skips playback: tutorial 1 goes to its turn practice, and ids 2, 3, 4 and 8 go to end.
		/// Ids 5 to 7 never read it.
		/// </summary>
		public int							m_Value;
	};



	// Private attributes --------------------------------------------------------------
	private int								m_Id;
	/// <summary>
	/// Shared with the caller. It is written just before a restart is requested.
	/// </summary>
	private PersistentState					m_PersistentState;
	private Car								m_UserCar;
	private UserControl						m_UserControl;
	private TrackHolderVec					m_Track;
	/// <summary>
	/// Countdown in seconds. Tick runs a phase only once the timer drops below zero. It starts at
	/// 0, so with a positive time step the first tick runs init. Phases that wait for input leave
	/// it negative, so they are polled on every tick.
	/// </summary>
	private float							m_Timer;

	private Tut1Ph							m_Tut1Ph;
	private Tut2Ph							m_Tut2Ph;
	private Tut5Ph							m_Tut5Ph;
	/// <summary>
	/// TextsDB id picked in thirdScreen from the last turn and shown in wait4.
	/// </summary>
	private int								m_Tut1Scr4text;

	/// <summary>
	/// Taps counted by TestJustTapHint. It goes back to 0 once the tap hint is removed.
	/// </summary>
	private int								m_JustTapsCount;
	private float							m_JustTapDisplayTime;
	/// <summary>
	/// After this many taps (2), the tap hint replaces the current hint.
	/// </summary>
	private const int						c_TapsCountToDisplayDifferentText = 2;

	private ControlsRecording				m_ControlsPlayback;
	private MenuBase						m_PlaybackMenu;
	/// <summary>
	/// Set by BackButtonPressed. The playback helpers consume it as a press of button 0.
	/// </summary>
	private bool							m_PlaybackMenuForcePress;
	/// <summary>
	/// Playback time seen on the previous tick. Tutorial 8 uses it to fire each timed hint only
	/// once.
	/// </summary>
	private float							m_PrevPlaybackTime;

	private HintWindow						m_HintWindow;
	/// <summary>
	/// Valid only between the matching Register and Unregister calls. A phase that polls one of
	/// these must come after the phase that registered it.
	/// </summary>
	private UserControl.TouchFeedback		m_TouchFeedback;
	private UserControl.UserTurnFeedback	m_TurnFeedback;


	// ----------------------------------------------------------------------------------
	public TutorialsManager( int tutId, PersistentState persistentState )
	{
		// Only stores the values. Init must run before Tick, because every tutorial phase uses the
		// control, the car or the track.
		m_Id = tutId;
		m_PersistentState = persistentState;
	}

	// ----------------------------------------------------------------------------------
	public void Init( UserControl userControl, Car userCar, TrackHolderVec track )
	{
		// Stores references only; nothing starts until Tick.
		m_UserCar = userCar;
		m_UserControl = userControl;
		m_Track = track;
	}

	// ----------------------------------------------------------------------------------
	public void Destroy()
	{
		// Playback can still exist here if a restart was requested while it was running, because
		// only TickPlaybackFinished destroys it inside the phase machines.
		if (m_ControlsPlayback != null)
		{
			m_UserControl.DestroyControlsPlayback(ref m_ControlsPlayback);
		}

		DestroyHint();

		if (m_PlaybackMenu != null)
		{
			m_PlaybackMenu.Destroy();
			m_PlaybackMenu = null;
		}

		m_PrevPlaybackTime = 0.0f;
		// Several init phases turn touch off, so it is turned back on here when the tutorial is
		// torn down.
		TouchManager.GetInstance().Enable(true);
	}

	// ----------------------------------------------------------------------------------
	public void Tick(float timeStepSec, out E_ActionToExecuteByCaller action)
	{
		// Reset on every call; only the playback helpers change it.
		action = E_ActionToExecuteByCaller.Nothing;

		// Each case drives its own phase machine. Id 0 and out-of-range ids do nothing.
		switch (m_Id)
		{
			case 0:
				TickNoTut();
				break;

			case 1:
				TickTut1(timeStepSec, ref action);
				break;

			case 2:
				TickTut2(timeStepSec, ref action);
				break;

			case 3:
				TickTut3(timeStepSec, ref action);
				break;

			case 4:
				TickTut4(timeStepSec, ref action);
				break;

			case 5:
				TickTut5(timeStepSec, ref action);
				break;

			case 6:
				TickTut6(timeStepSec, ref action);
				break;

			case 7:
				TickTut7(timeStepSec, ref action);
				break;

			case 8:
				TickTut8(timeStepSec, ref action);
				break;

			default:
				break;
		}
	}

	// ----------------------------------------------------------------------------------
	public void EnableRender( bool enable )
	{
		// Only the hint window is toggled; the playback menus are left as they are.
		if (m_HintWindow != null)
		{
			m_HintWindow.Enable(enable);
		}
	}

	// ----------------------------------------------------------------------------------
	public void ModifyCarStartMoveVector( ref Vector2 dir, int startIndex )
	{
		// Keeps the direction and replaces the length with a fixed speed for each tutorial. For
		// example, id 2 turns (3, 4), of length 5, into (15, 20), of length 25. Ids 0, 4 and 8 and
		// unknown ids leave the vector unchanged. Vector2.normalized gives zero for a near-zero
		// vector, so a zero input stays zero.
		switch (m_Id)
		{
			case 0:
				break;

			case 1:
				dir = 6.0f * dir.normalized;
				break;

			case 2:
				dir = 25.0f * dir.normalized;
				break;

			case 3:
				dir = 18.0f * dir.normalized;
				break;

			case 4:
				break;

			case 5:
				dir = 18.0f * dir.normalized;
				break;

			case 6:
				dir = 15.0f * dir.normalized;
				break;

			case 7:
				// In tutorial 7 the car at start index 0 gets length 28 and every other car gets
				// 25.
				dir = (startIndex == 0 ? 28.0f : 25.0f) * dir.normalized;
				break;

			case 8:
				break;

			default:
				break;
		}
	}

	// ----------------------------------------------------------------------------------
	public void ModifyStartCameraDistance( ref float cameraDistance )
	{
		// Fixed distances for ids 1 to 4 and 8. Every other id keeps the value passed in.
		switch (m_Id)
		{
			case 1:
				cameraDistance = 50.0f;
				break;

			case 2:
				cameraDistance = 75.0f;
				break;

			case 3:
				cameraDistance = 90.0f;
				break;

			case 4:
				cameraDistance = 100.0f;
				break;

			case 8:
				cameraDistance = 100.0f;
				break;

			default:
				break;
		}
	}

	// ----------------------------------------------------------------------------------
	public bool ModifyGameEventToRun( GameEvent gameEvent )
	{
		List<OpponentsSelector.Opponent> opponents;
		bool retVal = false;

		// Ids 5 to 7 load the trajectory database for the event's first single race and replace
		// the opponents with three recorded runs. The return value tells whether the list was
		// replaced.
		switch (m_Id)
		{
			case 5:
				DbTrajectories trajs5 = new DbTrajectories("Trajectories/DbTrajectory_" + gameEvent.GetEventDef().m_SingleRaces[0].m_TrackName);
				opponents = new List<OpponentsSelector.Opponent>();
				// Each opponent gets a name, a target race time and a start index. If no stored
				// trajectory matches, CreateOpponent returns null, and that null is what goes into
				// the list.
				opponents.Add(CreateOpponent(trajs5, "Eric J.", 23.26f, 2));
				opponents.Add(CreateOpponent(trajs5, "Alison N.", 24.53f, 1));
				opponents.Add(CreateOpponent(trajs5, "Matthew P.", 26.11f, 0));
				gameEvent.SetOpponents(opponents);
				retVal = true;
				break;

			case 6:
				DbTrajectories trajs6 = new DbTrajectories("Trajectories/DbTrajectory_" + gameEvent.GetEventDef().m_SingleRaces[0].m_TrackName);
				opponents = new List<OpponentsSelector.Opponent>();
				opponents.Add(CreateOpponent(trajs6, "Susan D.", 14.37f, 1));
				opponents.Add(CreateOpponent(trajs6, "Rodney I.", 16.04f, 2));
				opponents.Add(CreateOpponent(trajs6, "Danielle M.", 17.33f, 3));
				gameEvent.SetOpponents(opponents);
				retVal = true;
				break;

			case 7:
				DbTrajectories trajs7 = new DbTrajectories("Trajectories/DbTrajectory_" + gameEvent.GetEventDef().m_SingleRaces[0].m_TrackName);
				opponents = new List<OpponentsSelector.Opponent>();
				opponents.Add(CreateOpponent(trajs7, "Floyd B.", 22.05f, 1));
				opponents.Add(CreateOpponent(trajs7, "Jane E.", 22.87f, 2));
				opponents.Add(CreateOpponent(trajs7, "Wyman D.", 23.70f, 3));
				gameEvent.SetOpponents(opponents);
				retVal = true;
				break;

			default:
				break;
		}
		
		return retVal;
	}

	// ----------------------------------------------------------------------------------
	private OpponentsSelector.Opponent CreateOpponent( DbTrajectories trajs, string name, float raceTime, int startIndex )
	{
		// Linear scan that returns the first trajectory with the requested start index and a
		// result time within 0.01 s. For example, a stored 23.265 matches a target of 23.26
		// (difference 0.005), but 23.28 does not (difference 0.02). Returns null when nothing
		// matches.
		OpponentsSelector.Opponent opp = null;

		int count = trajs.GetTrajectoriesCount();
		for (int i = 0; i < count; i++)
		{
			DbTrajectories.Trajectory traj = trajs.GetTrajectory(i);
			if (traj.GetStartPosIndex() == startIndex && Mathf.Abs(traj.GetResultTime() - raceTime) < 0.01f)
			{
				// The car setup comes from the matched trajectory, and the trajectory is then
				// added to the opponent's race trajectories.
				OpponentsSelector.Opponent theOpp = new OpponentsSelector.Opponent(traj.GetCarSpecification().m_CarConfig, name, 1, true);

				theOpp.m_RaceTrajectories.Add(traj);
				opp = theOpp;
				break;
			}
		}

		return opp;
	}

	// ----------------------------------------------------------------------------------
	public bool BackButtonPressed()
	{
		// While a playback menu exists, the back press becomes a forced press of button 0 on a
		// later tick and false is returned; otherwise true is returned. Tutorials 5 to 7 never
		// create this menu.
		if (m_PlaybackMenu != null)
		{
			// handle as playback pressed
			m_PlaybackMenuForcePress = true;
			return false;
		}

		return true;
	}

	// ----------------------------------------------------------------------------------
	public void Disable()
	{
	}



	// Private methods -----------------------------------------------------------------
	private void TickNoTut()
	{

	}

	// ----------------------------------------------------------------------------------
	private void TickTut1( float timeStepSec, ref E_ActionToExecuteByCaller action )
	{
		// A phase runs only once the timer is negative. After a hint appears the timer is set to
		// 0.5 s, so a press is not polled until then, and there is a 0.15 s gap between screens.
		m_Timer -= timeStepSec;
		if (m_Timer < 0.0f)
		{
			switch (m_Tut1Ph)
			{
				case Tut1Ph.init:
					// The entry point depends on PersistentState. 0 gives the full intro with the
					// car detached, 1 goes straight to playback with touch off, and 2 goes
					// straight to turn practice. Any other value leaves the phase at init.
					switch (m_PersistentState.m_Value)
					{
						case 0:
							m_Timer = 0.2f;
							m_Tut1Ph = Tut1Ph.initWait;
							// With a null car, user input drives no car until waitBeforePlayback
							// attaches the user's car again.
							m_UserControl.SetCar( null, true );
							TouchManager.GetInstance().Enable(false);
							break;

						case 1:
							TouchManager.GetInstance().Enable(false);
							m_Tut1Ph = Tut1Ph.waitBeforePlayback;
							break;

						case 2:
							m_Tut1Ph = Tut1Ph.wait3;
							break;

						default:
							break;
					}
					break;

				case Tut1Ph.initWait:
					// The full-screen press is registered here and unregistered in welcomeScreen;
					// each hint screen registers and unregisters once.
					m_HintWindow = new HintWindow(TextsDB.Get(10), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut1Ph = Tut1Ph.welcomeScreen;
					m_Timer = 0.5f;
					break;

				case Tut1Ph.welcomeScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						// Called before the next screen registers a new press.
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut1Ph = Tut1Ph.wait2;
						m_Timer = 0.15f;
					}
					break;

				case Tut1Ph.wait2:
					m_HintWindow = new HintWindow(TextsDB.Get(11), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut1Ph = Tut1Ph.secondScreen;
					m_Timer = 0.5f;
					break;

				case Tut1Ph.secondScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut1Ph = Tut1Ph.waitBeforePlayback;
						m_Timer = 0.15f;
					}
					break;

				// With PersistentState 1 this runs on the very next tick, because init sets no
				// timer and the timer is already negative.
				case Tut1Ph.waitBeforePlayback:
					m_UserControl.SetCar( m_UserCar, false );
					// InitPlaybackMenu adds one button. Pressing it, or back, restarts the
					// tutorial with value 2.
					m_ControlsPlayback = m_UserControl.StartControlsPlayback("Ini/Tutorial/tut1_controls");
					InitPlaybackMenu();
					m_Tut1Ph = Tut1Ph.playbackRunning;
					break;

				case Tut1Ph.playbackRunning:
					TickPlaybackRunning(ref action);
					break;

				case Tut1Ph.playbackFinished:
					TickPlaybackFinished(ref action);
					break;

				// Turn practice. The turn feedback is registered before the hint is shown, so the
				// first turn after this point is caught.
				case Tut1Ph.wait3:
					m_TurnFeedback = m_UserControl.RegisterToUserTurn();
					m_HintWindow = new HintWindow(TextsDB.Get(12), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_Tut1Ph = Tut1Ph.thirdScreen;
					m_Timer = 0.1f;
					break;

				case Tut1Ph.thirdScreen:
					if (m_TurnFeedback.WasTurnExecuted())
					{
						DestroyHint();
						// Picks text 13 when the last turn had a steering magnitude below 0.2 and
						// an acceleration above 0.98, otherwise 14. For example, steer -0.1 with
						// accel 1.0 gives 13, and steer 0.5 gives 14. The coefficients are read
						// before the feedback is unregistered.
						m_Tut1Scr4text = (Mathf.Abs(m_TurnFeedback.GetCoefs().m_Steer) < 0.2f && m_TurnFeedback.GetCoefs().m_Accel > 0.98f) ? 13 : 14;
						m_UserControl.UnregisterToUserTurn(ref m_TurnFeedback);

						// Below 2.5 s of race time, a new feedback is registered, wait4 shows the
						// chosen text, and thirdScreen waits for the next turn. The first turn
						// finished at 2.5 s or later ends the tutorial.
						if (m_UserCar.GetRaceTime() < 2.5f)
						{
							m_TurnFeedback = m_UserControl.RegisterToUserTurn();
							m_Tut1Ph = Tut1Ph.wait4;
							m_Timer = 0.15f;
						}
						else
						{
							m_Tut1Ph = Tut1Ph.end;
						}
					}
					break;

				case Tut1Ph.wait4:
					// Shows the text picked from the previous turn while the loop waits for the
					// next one.
					m_HintWindow = new HintWindow(TextsDB.Get(m_Tut1Scr4text), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_Tut1Ph = Tut1Ph.thirdScreen;
					m_Timer = 0.1f;
					break;

				default:
					break;
			}
		}
	}

	// ----------------------------------------------------------------------------------
	private void TickTut2( float timeStepSec, ref E_ActionToExecuteByCaller action )
	{
		// Same intro as tutorial 1, except that value 2 ends the tutorial at once. Also, the car
		// is attached again and touch turned back on as soon as the second screen is pressed,
		// before playback starts.
		m_Timer -= timeStepSec;
		if (m_Timer < 0.0f)
		{
			switch (m_Tut2Ph)
			{
				case Tut2Ph.init:
					switch (m_PersistentState.m_Value)
					{
						case 0:
							m_Timer = 0.2f;
							m_Tut2Ph = Tut2Ph.initWait;
							m_UserControl.SetCar( null, true );
							TouchManager.GetInstance().Enable(false);
							break;

						case 1:
							TouchManager.GetInstance().Enable(false);
							m_Tut2Ph = Tut2Ph.waitBeforePlayback;
							break;

						case 2:
							m_Tut2Ph = Tut2Ph.end;
							break;

						default:
							break;
					}
					break;

				case Tut2Ph.initWait:
					m_HintWindow = new HintWindow(TextsDB.Get(20), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut2Ph = Tut2Ph.firstScreen;
					m_Timer = 0.5f;
					break;

				case Tut2Ph.firstScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut2Ph = Tut2Ph.wait2;
						m_Timer = 0.15f;
					}
					break;

				case Tut2Ph.wait2:
					m_HintWindow = new HintWindow(TextsDB.Get(21), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut2Ph = Tut2Ph.secondScreen;
					m_Timer = 0.5f;
					break;

				case Tut2Ph.secondScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_UserControl.SetCar( m_UserCar, false );
						TouchManager.GetInstance().Enable(true);
						m_Tut2Ph = Tut2Ph.waitBeforePlayback;
					}
					break;

				// No timer is set on the way here, so playback starts on the following tick.
				case Tut2Ph.waitBeforePlayback:
					m_ControlsPlayback = m_UserControl.StartControlsPlayback("Ini/Tutorial/tut2_controls");
					InitPlaybackMenu();
					m_Tut2Ph = Tut2Ph.playbackRunning;
					break;

				case Tut2Ph.playbackRunning:
					TickPlaybackRunning(ref action);
					break;

				case Tut2Ph.playbackFinished:
					TickPlaybackFinished(ref action);
					break;

				default:
					break;
			}
		}
	}

	// ----------------------------------------------------------------------------------
	private void TickTut3( float timeStepSec, ref E_ActionToExecuteByCaller action )
	{
		m_Timer -= timeStepSec;
		if (m_Timer < 0.0f)
		{
			// Reuses the tutorial 2 phases with different texts and a different recording. The
			// optimal racing line is enabled every time init runs, whatever PersistentState holds.
			switch (m_Tut2Ph)
			{
				case Tut2Ph.init:
					m_Track.EnableOptimalRacingLineRender(true);
					switch (m_PersistentState.m_Value)
					{
						case 0:
							m_Timer = 0.2f;
							m_Tut2Ph = Tut2Ph.initWait;
							m_UserControl.SetCar( null, true );
							TouchManager.GetInstance().Enable(false);
							// The press feedback is registered here, during init, so initWait only
							// shows the hint.
							m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
							break;

						case 1:
							TouchManager.GetInstance().Enable(false);
							m_Tut2Ph = Tut2Ph.waitBeforePlayback;
							break;

						case 2:
							m_Tut2Ph = Tut2Ph.end;
							break;

						default:
							break;
					}
					break;

				case Tut2Ph.initWait:
					m_HintWindow = new HintWindow(TextsDB.Get(30), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_Tut2Ph = Tut2Ph.firstScreen;
					m_Timer = 0.5f;
					break;

				case Tut2Ph.firstScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut2Ph = Tut2Ph.wait2;
						m_Timer = 0.15f;
					}
					break;

				case Tut2Ph.wait2:
					m_HintWindow = new HintWindow(TextsDB.Get(31), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut2Ph = Tut2Ph.secondScreen;
					m_Timer = 0.5f;
					break;

				case Tut2Ph.secondScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_UserControl.SetCar( m_UserCar, false );
						TouchManager.GetInstance().Enable(true);
						m_Tut2Ph = Tut2Ph.waitBeforePlayback;
					}
					break;

				case Tut2Ph.waitBeforePlayback:
					m_ControlsPlayback = m_UserControl.StartControlsPlayback("Ini/Tutorial/tut3_controls");
					InitPlaybackMenu();
					m_Tut2Ph = Tut2Ph.playbackRunning;
					break;

				case Tut2Ph.playbackRunning:
					TickPlaybackRunning(ref action);
					break;

				case Tut2Ph.playbackFinished:
					TickPlaybackFinished(ref action);
					break;

				default:
					break;
			}
		}
	}

	// ----------------------------------------------------------------------------------
	private void TickTut4( float timeStepSec, ref E_ActionToExecuteByCaller action )
	{
		m_Timer -= timeStepSec;
		if (m_Timer < 0.0f)
		{
			// Same flow as tutorial 3 but without the racing line. firstScreen sets no timer, so
			// the second hint appears on the next tick.
			switch (m_Tut2Ph)
			{
				case Tut2Ph.init:
					switch (m_PersistentState.m_Value)
					{
						case 0:
							m_Timer = 0.2f;
							m_Tut2Ph = Tut2Ph.initWait;
							m_UserControl.SetCar( null, true );
							TouchManager.GetInstance().Enable(false);
							m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
							break;

						case 1:
							TouchManager.GetInstance().Enable(false);
							m_Tut2Ph = Tut2Ph.waitBeforePlayback;
							break;

						case 2:
							m_Tut2Ph = Tut2Ph.end;
							break;

						default:
							break;
					}
					break;

				case Tut2Ph.initWait:
					m_HintWindow = new HintWindow(TextsDB.Get(40), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_Tut2Ph = Tut2Ph.firstScreen;
					m_Timer = 0.5f;
					break;

				case Tut2Ph.firstScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut2Ph = Tut2Ph.wait2;
					}
					break;

				case Tut2Ph.wait2:
					m_HintWindow = new HintWindow(TextsDB.Get(41), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut2Ph = Tut2Ph.secondScreen;
					m_Timer = 0.5f;
					break;

				case Tut2Ph.secondScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_UserControl.SetCar( m_UserCar, false );
						TouchManager.GetInstance().Enable(true);
						m_Tut2Ph = Tut2Ph.waitBeforePlayback;
					}
					break;

				case Tut2Ph.waitBeforePlayback:
					m_ControlsPlayback = m_UserControl.StartControlsPlayback("Ini/Tutorial/tut4_controls");
					InitPlaybackMenu();
					m_Tut2Ph = Tut2Ph.playbackRunning;
					break;

				case Tut2Ph.playbackRunning:
					TickPlaybackRunning(ref action);
					break;

				case Tut2Ph.playbackFinished:
					TickPlaybackFinished(ref action);
					break;

				default:
					break;
			}
		}
	}

	// ----------------------------------------------------------------------------------
	private void TickTut5( float timeStepSec, ref E_ActionToExecuteByCaller action )
	{
		// Never reads PersistentState and always runs the full intro. It then plays a recording
		// with no playback menu and hands control to the player at 17.1 s of race time.
		m_Timer -= timeStepSec;
		if (m_Timer < 0.0f)
		{
			switch (m_Tut5Ph)
			{
				case Tut5Ph.init:
					m_Timer = 0.2f;
					m_Tut5Ph = Tut5Ph.initWait;
					m_UserControl.SetCar( null, true );
					TouchManager.GetInstance().Enable(false);
					break;

				case Tut5Ph.initWait:
					m_HintWindow = new HintWindow(TextsDB.Get(10), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut5Ph = Tut5Ph.welcomeScreen;
					m_Timer = 0.5f;
					break;

				case Tut5Ph.welcomeScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut5Ph = Tut5Ph.wait2;
						m_Timer = 0.15f;
					}
					break;

				case Tut5Ph.wait2:
					m_HintWindow = new HintWindow(TextsDB.Get(15), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut5Ph = Tut5Ph.secondScreen;
					m_Timer = 0.5f;
					break;

				case Tut5Ph.secondScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut5Ph = Tut5Ph.waitBeforePlayback;
						m_Timer = 0.15f;
					}
					break;

				case Tut5Ph.waitBeforePlayback:
					m_UserControl.SetCar( m_UserCar, false );
					m_ControlsPlayback = m_UserControl.StartControlsPlayback("Ini/Tutorial/tut5_controls");
					m_Tut5Ph = Tut5Ph.playbackRunning;
					break;

				case Tut5Ph.playbackRunning:
					// Once race time passes 17.1 s, the playback is switched to player control,
					// touch is turned back on, turn hint info is enabled, and hint 16 is shown at
					// a vertical position of 0.6 instead of 0.3.
					if (m_UserCar.GetRaceTime() > 17.1f)
					{
						m_UserControl.SwitchControlsPlaybackToControlledGameplay(ref m_ControlsPlayback);
						m_Tut5Ph = Tut5Ph.controledPlay;
						TouchManager.GetInstance().ForceWaitForNoTouch();
						TouchManager.GetInstance().Enable(true);
						m_HintWindow = new HintWindow(TextsDB.Get(16), new Vector2(0.2f, 0.6f), 0.4f, 0.04f, 0.008f, false);
						m_UserControl.EnabledTurnHintInfo(true);
					}
					break;

				// Hints change with race time: text 17 after 18.1 s, then none after 21.1 s.
				// TestJustTapHint runs in every controlled phase and may replace the current hint.
				case Tut5Ph.controledPlay:
					TestJustTapHint();
					if (m_UserCar.GetRaceTime() > 18.1f)
					{
						DestroyHint();
						m_HintWindow = new HintWindow(TextsDB.Get(17), new Vector2(0.2f, 0.6f), 0.4f, 0.04f, 0.008f, false);
						m_Tut5Ph = Tut5Ph.controledPlay2;
					}
					break;

				case Tut5Ph.controledPlay2:
					TestJustTapHint();
					if (m_UserCar.GetRaceTime() > 21.1f)
					{
						DestroyHint();
						m_Tut5Ph = Tut5Ph.controledPlay3;
					}
					break;

				// Final phase: only the tap-hint check keeps running.
				case Tut5Ph.controledPlay3:
					TestJustTapHint();
					break;

				default:
					break;
			}
		}
	}

	// ----------------------------------------------------------------------------------
	private void TickTut6( float timeStepSec, ref E_ActionToExecuteByCaller action )
	{
		// Shorter version of tutorial 5. It has a single intro screen, hands control over after
		// 4.2 s of race time, and removes hint 26 after 6.1 s.
		m_Timer -= timeStepSec;
		if (m_Timer < 0.0f)
		{
			switch (m_Tut5Ph)
			{
				case Tut5Ph.init:
					m_Timer = 0.2f;
					m_Tut5Ph = Tut5Ph.initWait;
					m_UserControl.SetCar( null, true );
					TouchManager.GetInstance().Enable(false);
					break;

				case Tut5Ph.initWait:
					m_HintWindow = new HintWindow(TextsDB.Get(25), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut5Ph = Tut5Ph.welcomeScreen;
					m_Timer = 0.5f;
					break;

				case Tut5Ph.welcomeScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut5Ph = Tut5Ph.waitBeforePlayback;
						m_Timer = 0.15f;
					}
					break;

				case Tut5Ph.waitBeforePlayback:
					m_UserControl.SetCar( m_UserCar, false );
					m_ControlsPlayback = m_UserControl.StartControlsPlayback("Ini/Tutorial/tut6_controls");
					m_Tut5Ph = Tut5Ph.playbackRunning;
					break;

				case Tut5Ph.playbackRunning:
					if (m_UserCar.GetRaceTime() > 4.2f)
					{
						m_UserControl.SwitchControlsPlaybackToControlledGameplay(ref m_ControlsPlayback);
						m_Tut5Ph = Tut5Ph.controledPlay;
						TouchManager.GetInstance().ForceWaitForNoTouch();
						TouchManager.GetInstance().Enable(true);
						m_HintWindow = new HintWindow(TextsDB.Get(26), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
						m_UserControl.EnabledTurnHintInfo(true);
					}
					break;

				case Tut5Ph.controledPlay:
					TestJustTapHint();
					if (m_UserCar.GetRaceTime() > 6.1f)
					{
						DestroyHint();
						m_Tut5Ph = Tut5Ph.controledPlay2;
					}
					break;

				case Tut5Ph.controledPlay2:
					TestJustTapHint();
					break;

				default:
					break;
			}
		}
	}

	// ----------------------------------------------------------------------------------
	private void TickTut7( float timeStepSec, ref E_ActionToExecuteByCaller action )
	{
		// Like tutorial 6, but hints 33, 34 and 35 follow each other at 2.2, 3.2 and 4.2 s of race
		// time. All hints are removed after 5.2 s, leaving controledPlay4, which no case handles.
		m_Timer -= timeStepSec;
		if (m_Timer < 0.0f)
		{
			switch (m_Tut5Ph)
			{
				case Tut5Ph.init:
					m_Timer = 0.2f;
					m_Tut5Ph = Tut5Ph.initWait;
					m_UserControl.SetCar( null, true );
					TouchManager.GetInstance().Enable(false);
					break;

				case Tut5Ph.initWait:
					m_HintWindow = new HintWindow(TextsDB.Get(32), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut5Ph = Tut5Ph.welcomeScreen;
					m_Timer = 0.5f;
					break;

				case Tut5Ph.welcomeScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut5Ph = Tut5Ph.waitBeforePlayback;
						m_Timer = 0.15f;
					}
					break;

				case Tut5Ph.waitBeforePlayback:
					m_UserControl.SetCar( m_UserCar, false );
					m_ControlsPlayback = m_UserControl.StartControlsPlayback("Ini/Tutorial/tut7_controls");
					m_Tut5Ph = Tut5Ph.playbackRunning;
					break;

				case Tut5Ph.playbackRunning:
					if (m_UserCar.GetRaceTime() > 2.2f)
					{
						m_UserControl.SwitchControlsPlaybackToControlledGameplay(ref m_ControlsPlayback);
						m_Tut5Ph = Tut5Ph.controledPlay;
						TouchManager.GetInstance().ForceWaitForNoTouch();
						TouchManager.GetInstance().Enable(true);
						m_HintWindow = new HintWindow(TextsDB.Get(33), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
						m_UserControl.EnabledTurnHintInfo(true);
					}
					break;

				case Tut5Ph.controledPlay:
					TestJustTapHint();
					if (m_UserCar.GetRaceTime() > 3.2f)
					{
						DestroyHint();
						m_HintWindow = new HintWindow(TextsDB.Get(34), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
						m_Tut5Ph = Tut5Ph.controledPlay2;
					}
					break;

				case Tut5Ph.controledPlay2:
					TestJustTapHint();
					if (m_UserCar.GetRaceTime() > 4.2f)
					{
						DestroyHint();
						// This hint is placed at a vertical position of 0.18 instead of 0.3.
						m_HintWindow = new HintWindow(TextsDB.Get(35), new Vector2(0.2f, 0.18f), 0.4f, 0.04f, 0.008f, false);
						m_Tut5Ph = Tut5Ph.controledPlay3;
					}
					break;

				case Tut5Ph.controledPlay3:
					TestJustTapHint();
					if (m_UserCar.GetRaceTime() > 5.2f)
					{
						DestroyHint();
						m_Tut5Ph = Tut5Ph.controledPlay4;
					}
					break;

				default:
					break;
			}
		}
	}

	// ----------------------------------------------------------------------------------
	private void TickTut8( float timeStepSec, ref E_ActionToExecuteByCaller action )
	{
		// Follows tutorial 4's flow, then shows and hides two hints at fixed playback times during
		// playback.
		m_Timer -= timeStepSec;
		if (m_Timer < 0.0f)
		{
			switch (m_Tut2Ph)
			{
				case Tut2Ph.init:
					switch (m_PersistentState.m_Value)
					{
						case 0:
							m_Timer = 0.2f;
							m_Tut2Ph = Tut2Ph.initWait;
							m_UserControl.SetCar( null, true );
							TouchManager.GetInstance().Enable(false);
							m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
							break;

						case 1:
							TouchManager.GetInstance().Enable(false);
							m_Tut2Ph = Tut2Ph.waitBeforePlayback;
							break;

						case 2:
							m_Tut2Ph = Tut2Ph.end;
							break;

						default:
							break;
					}
					break;

				case Tut2Ph.initWait:
					m_HintWindow = new HintWindow(TextsDB.Get(36), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_Tut2Ph = Tut2Ph.firstScreen;
					m_Timer = 0.5f;
					break;

				case Tut2Ph.firstScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_Tut2Ph = Tut2Ph.wait2;
					}
					break;

				case Tut2Ph.wait2:
					m_HintWindow = new HintWindow(TextsDB.Get(37), new Vector2(0.2f, 0.3f), 0.4f, 0.04f, 0.008f, false);
					m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();
					m_Tut2Ph = Tut2Ph.secondScreen;
					m_Timer = 0.5f;
					break;

				case Tut2Ph.secondScreen:
					if (m_TouchFeedback.WasPressed())
					{
						DestroyHint();
						m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback);
						TouchManager.GetInstance().ForceWaitForNoTouch();
						m_UserControl.SetCar( m_UserCar, false );
						TouchManager.GetInstance().Enable(true);
						m_Tut2Ph = Tut2Ph.waitBeforePlayback;
					}
					break;

				case Tut2Ph.waitBeforePlayback:
					m_ControlsPlayback = m_UserControl.StartControlsPlayback("Ini/Tutorial/tut8_controls");
					InitPlaybackMenu();
					m_Tut2Ph = Tut2Ph.playbackRunning;
					break;

				case Tut2Ph.playbackRunning:
					// Playback time, not race time, drives these hints. Each border fires only
					// once because the previous value must be below it. For example, a previous
					// 6.98 and a current 7.01 fire at 7.0, while the next tick, with a previous
					// 7.01, does not.
					float playbackTime = m_ControlsPlayback.GetTime();
					if (TimeBorderCrossed(7.0f, m_PrevPlaybackTime, playbackTime))
					{
						m_HintWindow = new HintWindow(TextsDB.Get(38), new Vector2(0.2f, 0.7f), 0.4f, 0.04f, 0.008f, false);
					}
					// The border at 18.0 removes hint 38, and the one at 32.5 removes hint 39.
					if (TimeBorderCrossed(18.0f, m_PrevPlaybackTime, playbackTime))
					{
						DestroyHint();
					}
					if (TimeBorderCrossed(25.0f, m_PrevPlaybackTime, playbackTime))
					{
						m_HintWindow = new HintWindow(TextsDB.Get(39), new Vector2(0.2f, 0.7f), 0.4f, 0.04f, 0.008f, false);
					}
					if (TimeBorderCrossed(32.5f, m_PrevPlaybackTime, playbackTime))
					{
						DestroyHint();
					}
					// Must be updated on every tick, or a border compared against an old value
					// could fire again.
					m_PrevPlaybackTime = playbackTime;
					TickPlaybackRunning(ref action);
					break;

				case Tut2Ph.playbackFinished:
					TickPlaybackFinished(ref action);
					break;

				default:
					break;
			}
		}
	}

	// ----------------------------------------------------------------------------------
	private bool TimeBorderCrossed( float border, float prevTime, float curTime )
	{
		// True only on the tick where the time moves from below the border to at or above it. A
		// time that falls back below the border arms it again.
		return (prevTime < border && curTime >= border);
	}

	// ----------------------------------------------------------------------------------
	private void TestJustTapHint()
	{
		// Counts the taps the user control reports. The second tap (count reaches 2) replaces the
		// current hint with text 18 and records the race time. After that, once race time moves
		// past the recorded value, the hint is removed and counting starts again from 0.
		if (m_JustTapsCount < c_TapsCountToDisplayDifferentText)
		{
			if (m_UserControl.GetJustATapWasExecuted())
			{
				m_JustTapsCount++;
				if (m_JustTapsCount >= c_TapsCountToDisplayDifferentText)
				{
					DestroyHint();
					m_HintWindow = new HintWindow(TextsDB.Get(18), new Vector2(0.2f, 0.52f), 0.4f, 0.04f, 0.008f, false);
					m_JustTapDisplayTime = m_UserCar.GetRaceTime();
				}
			}
		}
		else if (m_UserCar.GetRaceTime() > m_JustTapDisplayTime)
		{
			DestroyHint();
			m_JustTapsCount = 0;
		}
	}

	// ----------------------------------------------------------------------------------
	private void InitPlaybackMenu()
	{
		// A single side button with id 0 on a background colour with zero alpha. The menu is kept
		// in m_PlaybackMenu and polled by TickPlaybackRunning.
		var buttons = new List<MenuBase.SideButton>(1);
		const float c_ButtonSize = 0.35f;
		const float c_DistFromEdge = 4.0f;
		buttons.Add(new MenuBase.SideButton(0, TextsDB.Get(22), true, c_ButtonSize, c_DistFromEdge, true, 1.0f, false, GuiSounds.E_Sound.guiClick));
		MenuBase.CustomBackground background = new MenuBase.CustomBackground( null, new Color(0.0f, 0.0f, 0.0f, 0.0f) );
		m_PlaybackMenu = new MenuBase(AutoGameplay.E_MenuBaseId.None, buttons, background, 1.5f);
	}

	// ----------------------------------------------------------------------------------
	private void InitPlaybackFinishedMenu()
	{
		// Buttons 0 and 1. The second button's size and edge distance are adjusted by MenuBase's
		// default spacing constants.
		var buttons = new List<MenuBase.SideButton>(2);
		const float c_ButtonSize = 0.35f;
		const float c_DistFromEdge = 4.0f;
		buttons.Add(new MenuBase.SideButton(0, TextsDB.Get(23), true, c_ButtonSize, c_DistFromEdge, true, 1.0f, false, GuiSounds.E_Sound.guiClick));
		buttons.Add(new MenuBase.SideButton(1, TextsDB.Get(24), true, c_ButtonSize - MenuBase.c_SideButtonDefaultHeightSpacing, c_DistFromEdge + MenuBase.c_SideButtonDefaultWidthChange, true, 1.0f, false, GuiSounds.E_Sound.guiClick));
		MenuBase.CustomBackground background = new MenuBase.CustomBackground( null, new Color(0.0f, 0.0f, 0.0f, 0.0f) );
		m_PlaybackMenu = new MenuBase(AutoGameplay.E_MenuBaseId.None, buttons, background, 1.5f);
	}

	// ----------------------------------------------------------------------------------
	private void TickPlaybackRunning( ref E_ActionToExecuteByCaller action )
	{
		// While the recording plays, button 0 or a forced back press sets value 2, so the
		// restarted tutorial skips playback, and asks for a restart. The playback object is left
		// for Destroy to release.
		if (m_ControlsPlayback.IsPlaybackActive())
		{
			if (m_PlaybackMenuForcePress || m_PlaybackMenu.GetPressedButton(0.02f) == 0)
			{
				m_PlaybackMenuForcePress = false;
				m_PersistentState.m_Value = 2;
				action = E_ActionToExecuteByCaller.RestartRace;
			}
		}
		else
		{
			// When the recording stops, the one-button menu is swapped for the two-button one.
			// Both phase fields are set because this helper serves tutorial 1 and the tutorials on
			// m_Tut2Ph, and each instance reads only one of them.
			m_PlaybackMenu.Destroy();
			m_PlaybackMenu = null;

			InitPlaybackFinishedMenu();
			m_Tut1Ph = Tut1Ph.playbackFinished;
			m_Tut2Ph = Tut2Ph.playbackFinished;
		}
	}

	// ----------------------------------------------------------------------------------
	private void TickPlaybackFinished( ref E_ActionToExecuteByCaller action )
	{
		// A forced back press overrides whatever was polled and counts as button 0.
		int pressedButton = m_PlaybackMenu.GetPressedButton(0.02f);
		if (m_PlaybackMenuForcePress)
		{
			pressedButton = 0;
			m_PlaybackMenuForcePress = false;
		}

		switch (pressedButton)
		{
			// Button 0 drops the playback and restarts with value 2, which skips playback.
			case 0:
				m_UserControl.DestroyControlsPlayback(ref m_ControlsPlayback);
				m_PersistentState.m_Value = 2;
				action = E_ActionToExecuteByCaller.RestartRace;
				break;

			// Button 1 restarts with value 1, so the next run goes straight back to playback. Any
			// other result leaves the menu waiting.
			case 1:
				m_UserControl.DestroyControlsPlayback(ref m_ControlsPlayback);
				m_PersistentState.m_Value = 1;
				action = E_ActionToExecuteByCaller.RestartRace;
				break;

			default:
				break;
		}
	}

	// ----------------------------------------------------------------------------------
	private void DestroyHint()
	{
		// Does nothing when no hint is shown. Clearing the field means later checks see that no
		// hint exists.
		if (m_HintWindow != null)
		{
			m_HintWindow.Destroy();
			m_HintWindow = null;
		}
	}
};
