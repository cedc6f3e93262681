/*
 * Runs one active game state at a time: SwitchTo swaps states with Deactivate and Activate calls,
 * and Tick and OnMyGUI forward to whichever state is current. State is the base class with empty
 * virtual hooks and a back-reference to the owning GameStates. When debug options are allowed,
 * Tick first checks hotkeys that jump straight to precalculation, analyzer, viewer or in-game
 * states. ButtonSpecs pairs an action with an info string.
 */
using UnityEngine;

// all of the main game stuff (states/menus)
public class GameStates
{
	public class ButtonSpecs
	{
        public readonly System.Action	    m_ToExecute;
        public readonly string				m_Info;

        public ButtonSpecs(System.Action toExecute, string info)
        {
            m_ToExecute	= toExecute;
            m_Info		= info;
        }
    }


	public class State
	{
        private GameStates	m_GameStates;
		
        public State() {}

        public virtual void Tick(float stepTimeSec) {}
        public virtual void Activate() {}
        public virtual void Deactivate() {}
		
		public virtual void OnMyGUI()
		{
		}

        public void SetGameStates(GameStates gameStates)
		{
            m_GameStates = gameStates;
		}
		
		public GameStates GetGameStates() 
		{ 
            return m_GameStates; 
		}
	}
	
	
	private static GameStates	s_Instance;

	private State				m_CurrentState;


	/// <summary>
	/// The most recently constructed GameStates becomes the one GetInstance returns.
	/// </summary>
	public GameStates()
	{
		s_Instance = this;
	}

    public static GameStates GetInstance()
    {
        return s_Instance;
    }
	

	/// <summary>
	/// The new state's back-reference is set after Activate, so GetGameStates called inside its
	/// Activate still returns null. Switching to the current state object deactivates and then
	/// reactivates it.
	/// </summary>
	public void SwitchTo( State state )
	{
		if( m_CurrentState != null )
			m_CurrentState.Deactivate();
		
		state.Activate();
		m_CurrentState = state;
        m_CurrentState.SetGameStates(this);
	}

    public State GetCurrentState()
    {
        return m_CurrentState;
    }


	/// <summary>
	/// SwitchTo must have been called before the first Tick, because the current state is used
	/// without a check.
	/// </summary>
	public void Tick( float stepTimeSec )
	{
		CpuProfiler.GetInstance().BeginBlock("GameStates.Tick");

        if (main.AllowDebugOptions())
        {
            TestSwitching();
        }
        
        m_CurrentState.Tick(stepTimeSec);
	}

	public void OnMyGUI()
	{
		m_CurrentState.OnMyGUI();
	}


    void TestSwitching()
    {
        if( Input.GetKeyDown( "p" ) )
        {
            // Each hotkey compares the current state's type so pressing it again does not restart
            // that state; 'p' and 'k' share a type, so one does nothing while the other's state
            // runs.
            if (m_CurrentState.GetType() != typeof(GameStatePrecalculation))
            {
                SwitchTo(new GameStatePrecalculation(true, "ini/_PreCalc/1", Application.persistentDataPath + "/DbTrajectory", null, true));
            }
        }
        if (Input.GetKeyDown("k"))
        {
            if (m_CurrentState.GetType() != typeof(GameStatePrecalculation))
            {
                SwitchTo(new GameStatePrecalculation(true, "ini/_PreCalc/cars_analyzer", Application.persistentDataPath + "/DbCarsAnalyze.bytes", "D:\\DbCarsAnalyze.bytes", false));
            }
        }
        if( Input.GetKeyDown( "j" ) )
        {
            if( m_CurrentState.GetType() != typeof( GameStateCarsAnalyzer ) )
            {
                SwitchTo(new GameStateCarsAnalyzer("temp/DbCarsAnalyze" ));
            }
        }
        
        if( Input.GetKeyDown( "l" ) )
        {
            if( m_CurrentState.GetType() != typeof( GameStateViewerDbTraj ) )
            {
                SwitchTo(new GameStateViewerDbTraj( false ));
            }
        }

        if (Input.GetKeyDown("n"))
        {
            if (m_CurrentState.GetType() != typeof(GameStateViewerDbTraj))
            {
                SwitchTo(new GameStateViewerDbTraj(true));
            }
        }

        if( Input.GetKeyDown( "g" ) )
        {
            if( m_CurrentState.GetType() != typeof( GameStateInGame ) )
            {
                SwitchTo(new GameStateInGame(null, null, null, false));
            }
        }
        
        if( Input.GetKeyDown( "f" ) )
        {
            if( m_CurrentState.GetType() != typeof( GameStateInGame ) )
            {
                SwitchTo(new GameStateInGame(null, null, null, true));
            }
        }
    }
}
