/*
 * Runs one race as a game state. Activate builds the track, cars and user control from the game
 * event, or a fixed development setup when there is none. Tick advances everything each frame, and
 * Deactivate tears it all down; a restart is simply Deactivate followed by Activate. UserControl
 * decides when all cars take a move step, while CarsManager.Tick and Render run every frame.
 * Around that loop sit the pause/quit menu, the finished-race Continue menu, tutorials, debug
 * switches, a staged engine-start sound sequence, and a replay mode that drives the user car from
 * a recorded ghost. A nested helper first shows the whole track and then zooms to the car.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The constructor fixes data that survives restarts: game event, replay data, seeds, opponent
/// colours and tutorial persistent state. Activate and Deactivate rebuild everything else.
/// </summary>
public class GameStateInGame : GameStates.State
{
    // Following variables are initialized in Activate, so make sure they are filled.
    private UserControl m_UserControl;
    private TrackHolderVec m_Track;
    private CarsManager m_CarsManager;
    private InGameResults m_InGameResults;
    private Car m_UserCar;
    private int m_UserCarStartPosIndex;
    private GameEvent m_GameEvent;

    /// <summary>
    /// Non-null puts the state in replay mode. The user car follows the recorded ghost, back/pause
    /// and the replay menu switch to m_ReplayData.m_ReturnToGameState, and no results screen or
    /// usage stats are produced.
    /// </summary>
    private ReplayData m_ReplayData;

    #region Following variables are initialized in Tick, so make sure they are nulled when controlling GameState is ending
    /// <summary>
    /// Accumulates replay-scaled frame time toward the next automatic step of all cars. It is reset
    /// to zero on immediate steps and undos.
    /// </summary>
    private float m_TimeToStepAllCars;
    /// <summary>
    /// Grows only while every car is at goal. Results appear once it passes
    /// c_DelayBeforeRaceResultsSec.
    /// </summary>
    private float m_DelayBeforeRaceResultsTimer;
    private bool m_QuitMenuActive;

    private AreasRender m_AreaRender;
    #endregion

    #region Variables used for communication with GUI callbacks
    /// <summary>
    /// Raised by menus or the tutorial during Tick and acted on near the end of the same Tick,
    /// after the gameplay block.
    /// </summary>
    private bool m_QuitRace;
    private bool m_RestartRace;
    /// <summary>
    /// Marks a restart requested by the tutorial, so it is neither counted in m_RestartCounts nor
    /// reported to usage stats.
    /// </summary>
    private bool m_RestartRaceByTutorial;
    #endregion

    /// <summary>
    /// Handle from GuiScript.ObtainEnableHandle, used to disable this GUI while racing. Deactivate
    /// returns it.
    /// </summary>
    private int m_GuiScriptEnableHandle;

    private bool m_DbgActivated;

    private TutorialsManager m_TutorialManager;
    /// <summary>
    /// Created in the constructor and passed into every new TutorialsManager, so tutorial progress
    /// survives Deactivate/Activate restarts. Only the quit menu's Restart replaces it.
    /// </summary>
    private TutorialsManager.PersistentState m_TutorialPersistantState;

    private StartViewCameraUpdater m_StartViewCameraUpdater;

    private MenuBase m_QuitMenuBase;

    private const float c_StartEngineMinDelay = 0.15f;
    private const float c_StartEngineMaxDelay = 0.3f;
    private const float c_StartEngineFadeOutTime = 0.6f;

    /// <summary>
    /// Passed to UserControl and to CarsManager.Render as the length of one move step.
    /// </summary>
    private const float c_NextMoveStepSeconds = 1f;
    private const float c_IntervalToStepAllCarsSeconds = 1f;
    const float c_DelayBeforeRaceResultsSec = 2f;
    private float m_PrevMenuFadeAlpha = 1f;

    /// <summary>
    /// Set from outside by AutoGameplayActivateAI. The next CheckDebugControlsPreTick hands the
    /// user car over once, guarded by m_AutoGameplayActivateAIInitialized, and from then on
    /// multiplies every tick's step time by ten.
    /// </summary>
    private bool m_AutoGameplayActivateAI;
    private bool m_AutoGameplayActivateAIInitialized;

    /// <summary>
    /// Counts player-initiated restarts of this race, later passed to RateTheGameUpdate when
    /// results are shown.
    /// </summary>
    private  int m_RestartCounts;

    /// <summary>
    /// Index of the next car whose engine-start sound is due; -1 means the sequence is not running.
    /// </summary>
    private int m_StartEngineCarToPlay = -1;
    private const float c_PlayerAtGoalAlreadyLimitToDisplayMenu = 2.5f;
    /// <summary>
    /// Seconds since the user car was first seen at the goal; a negative value means it has not
    /// been seen there yet.
    /// </summary>
    private float m_PlayerAtGoalAlreadyTimer = -1;
    /// <summary>
    /// Raised when back/pause is pressed while the Continue menu exists, and treated the same as
    /// pressing its button.
    /// </summary>
    private bool m_MenuBaseContinueForceSelect;

    /// <summary>
    /// Menu of the previous state, shifted 200 in Z by the constructor and faded out over
    /// c_PrevMenuFadeTime during the first ticks.
    /// </summary>
    private MenuBase m_PrevMenuToFade;

    private MenuBase m_MenuBaseContinue;
    private MenuBase m_MenuBaseReplay;
    private E_ReplaySpeed m_ReplaySpeed;
    private bool m_ReplayPaused;


    private float m_StartEngineCarTimer;
    /// <summary>
    /// Three states: 0 means no fade has started, a positive value is the seconds of fade so far,
    /// and -1 means the fade has finished. StopCarsStartEngineSounds only starts a fade from 0.
    /// </summary>
    private float m_StartEngineCarFadeOut;
    /// <summary>
    /// One colour per opponent in game-event order. InitOpponentCarsColors fills it and
    /// InitFromGameEvent writes it into the opponent car configs.
    /// </summary>
    private List<Color> m_OpponentColors;

    private const float c_PrevMenuFadeTime = 0.5f;
    private bool m_DbgWhenNoGameEventUserCarFromGarage;

    /// <summary>
    /// Holds the seed for opponent colours. It is copied from the replay data so a replayed race
    /// gets the same colours.
    /// </summary>
    private RandomSeeds m_RandomSeeds;

    /// <summary>
    /// Sets up data shared by every Activate of this state. When a previous menu is given, its fade
    /// starts at full alpha. Seeds are drawn fresh or taken from the replay, and GlobalRandom is
    /// reseeded with the colour seed before opponent colours are picked, so the original race and
    /// its replay choose identical colours.
    /// </summary>
    public GameStateInGame(GameEvent gameEvent, MenuBase prevMenuToFade = null, ReplayData replayData = null,
        bool dbgWhenNoGameEventUserCarFromGarage = false)
    {
        m_GameEvent = gameEvent;
        m_PrevMenuToFade = prevMenuToFade;
        m_ReplayData = replayData;
        m_DbgWhenNoGameEventUserCarFromGarage = dbgWhenNoGameEventUserCarFromGarage;
        m_RestartCounts = 0;

        if (m_PrevMenuToFade != null)
        {
            m_PrevMenuFadeAlpha = 1f;
            m_PrevMenuToFade.MoveComponentsInZ(200f);
        }

        m_TutorialPersistantState = new TutorialsManager.PersistentState();


        // generate random seeds up here, on the same place for a replay
        if (replayData == null)
        {
            // The seed is drawn from GlobalRandom before GlobalRandom is reseeded with it below.
            m_RandomSeeds.InitRandom();
        }
        else
        {
            m_RandomSeeds = replayData.m_RandomSeeds;
        }

        // Need to set again, because for tutorials the collors are generated during Activate as user cars are collected from DB.
        GlobalRandom.GetInstance().SetSeed(m_RandomSeeds.m_Colors);
        InitOpponentCarsColors();
    }

    /// <summary>
    /// Builds a fresh race, and the order matters. CarsManager must exist before cars are created.
    /// The TutorialsManager must exist before InitFromGameEvent, because GetStartMoveVector and the
    /// start camera distance consult it. TutorialsManager.Init needs the control, user car and
    /// track that init produced. A tutorial or a replay suppresses the start-view overview.
    /// </summary>
    private void Activate(GameEvent gameEvent)
    {
        // Clears garbage from the previous state or race before the new race allocates.
        GC.Collect();

        TouchManager.Reset();

        OnlineUserStatusHolder.GetInstance().SetIngameState(true);
        // Resets per-race sound and finish state so a restart begins clean.
        m_StartEngineCarToPlay = -1;
        m_StartEngineCarFadeOut = 0f;
        m_CarsManager = new CarsManager();
        m_InGameResults = new InGameResults(m_CarsManager);

        bool bCreateStartViewCameraUpdater = true;
        if (gameEvent != null && gameEvent.GetTutorialId() != 0)
        {
            m_TutorialManager = new TutorialsManager(gameEvent.GetTutorialId(), m_TutorialPersistantState);
            MusicController.GetInstance().PlayMusic(MusicController.E_MusicType.Ingame, true, null);
            bCreateStartViewCameraUpdater = false;
        }

        if (m_ReplayData != null)
        {
            bCreateStartViewCameraUpdater = false;
            // In replay the engine-start sequence is armed here. It runs from Tick, after the cars
            // below are registered, because TickCarsStartEngineSounds indexes CarsManager.
            CreateReplayMenu();
            ActivateCarsStartEngineSounds();
        }

        m_PlayerAtGoalAlreadyTimer = -1f;
        m_MenuBaseContinueForceSelect = false;
        
        if (gameEvent == null)
        {
            // Without a game event a hard-coded development race is built.
            DevelopmentInit();
        }
        else
        {
            // These have to be set before InitFromGameEvent, as it sets u
            if (m_TutorialManager != null)
            {
                // When the tutorial reports that it changed the event, colours are recomputed from
                // the same seed so they match the changed opponent set.
                if (m_TutorialManager.ModifyGameEventToRun(m_GameEvent) == true)
                {
                    // Need to set again, because for tutorials the collors are generated during Activate as user cars are collected from DB.
                    GlobalRandom.GetInstance().SetSeed(m_RandomSeeds.m_Colors);
                    InitOpponentCarsColors();
                }
            }

            InitFromGameEvent(m_GameEvent, m_ReplayData);

        }

        if (m_TutorialManager != null)
        {
            m_TutorialManager.Init(m_UserControl, m_UserCar, m_Track);
        }

        // Debug switches are registered on every activation and unregistered in Deactivate, so a
        // restart registers them again.
        DebugControlModule.GetInstance().RegisterAction("Show Track trajectory helpers", "TrackTrajHelpers", DebugControlModule.E_ActionType.Switch);
        DebugControlModule.GetInstance().RegisterAction("Show Under cursor info", "UnderCursorInfo", DebugControlModule.E_ActionType.Switch);
        DebugControlModule.GetInstance().RegisterAction("Speed up game", "SpeedUpGame", DebugControlModule.E_ActionType.Switch);

        DebugControlModule.GetInstance().RegisterAction("Switch user control / AI", "HandleToAI", DebugControlModule.E_ActionType.Action);
        DebugControlModule.GetInstance().RegisterAction("Finish race 1st", "Finish1", DebugControlModule.E_ActionType.Action);
        DebugControlModule.GetInstance().RegisterAction("Finish race 2nd", "Finish2", DebugControlModule.E_ActionType.Action);
        DebugControlModule.GetInstance().RegisterAction("Finish race 3rd", "Finish3", DebugControlModule.E_ActionType.Action);
        DebugControlModule.GetInstance().RegisterAction("Dbg - Unity UnloadUnusedAssets", "UnloadUnusedAssets", DebugControlModule.E_ActionType.Action);

        // Enables CheckDebugControlsPreTick and CheckDebugControlsPostTick; Deactivate clears it.
        m_DbgActivated = true;

        if (bCreateStartViewCameraUpdater == true)
        {
            // Needs m_UserControl and m_UserCar from the init above. It detaches the car from
            // control until its BEGIN menu is dismissed.
            m_StartViewCameraUpdater = new StartViewCameraUpdater(m_Track, m_UserControl, m_UserCar, this);
        }

        // Hides both this state's handle and the default menu handle. Deactivate re-enables the
        // default one and returns this handle.
        m_GuiScriptEnableHandle = GuiScript.ObtainEnableHandle();
        GuiScript.EnableGUI(m_GuiScriptEnableHandle, false);
        GuiScript.EnableGUI(GuiScript.c_MenuDefaultHandle, false);    
        TouchManager.AllowMouseAsTouches(true);
    }

    /// <summary>
    /// Handles one frame. It fades the previous menu, runs the engine-start sounds and handles
    /// pause/back. It then runs either the gameplay block (tutorial, debug, stepping cars, camera,
    /// finish detection) or the paused block. Finally it acts on quit, restart and replay-menu
    /// requests. Branches that switch state return at once, skipping the rest of the frame.
    /// </summary>
    public override void Tick(float stepTimeSec)
    {
        if (m_AreaRender != null)
        {
            m_AreaRender.DbgTick();
        }

        if (m_PrevMenuToFade != null)
        {
            // The ratio of new to old alpha is passed, not the alpha itself. With 0.1 s frames,
            // alpha goes from 1 to 0.8 (mult 0.8), then from 0.8 to 0.6 (mult 0.75).
            float oldAlpha = m_PrevMenuFadeAlpha;
            m_PrevMenuFadeAlpha -= stepTimeSec / c_PrevMenuFadeTime;
            if (m_PrevMenuFadeAlpha > 0f)
            {
                float mult = m_PrevMenuFadeAlpha / oldAlpha;
                m_PrevMenuToFade.SetAlphaMult(mult);
            }
            else
            {
                // Once alpha would reach zero or below, the menu is destroyed instead of faded
                // further.
                m_PrevMenuToFade.Destroy();
                m_PrevMenuToFade = null;
            }
        }

        TickCarsStartEngineSounds(stepTimeSec);

        // Back/pause has one meaning per frame, in priority order: dismiss the start-view BEGIN
        // menu, confirm the finished-race Continue menu, let the tutorial consume it, toggle the
        // quit menu, or leave a replay.
        bool pausePressed = m_UserControl.GetPausePressed();
        if (pausePressed == true || InputWrapper.GetInstance().IsBackPressed() == true)
        {
            if (m_StartViewCameraUpdater != null && m_StartViewCameraUpdater.IsMenuDisplayed() == true)
            {
                MusicController.GetInstance().PlayMusic(MusicController.E_MusicType.Ingame, true, null); // as the begin button does
                m_StartViewCameraUpdater.SkipFirstMenu();
            }
            else if (m_MenuBaseContinue != null)
            {
                m_MenuBaseContinueForceSelect = true;
            }
            else
            {
                if (m_TutorialManager == null || m_TutorialManager.BackButtonPressed() == true)
                {
                    if (m_ReplayData == null)
                    {
                        m_QuitMenuActive = !m_QuitMenuActive;
                    }
                    else
                    {
                        GameStates.GetInstance().SwitchTo(m_ReplayData.m_ReturnToGameState);
                        return;
                    }


                }
            }

        }

        // Runs every frame so the quit menu is created or destroyed to match the flag, including
        // when the game is not paused.
        TickQuitMenu(m_QuitMenuActive);
        // Gameplay is frozen while the quit menu is shown or the replay is paused.
        if (m_QuitMenuActive == false && m_ReplayPaused == false)
        {
            if (m_TutorialManager != null)
            {
                TutorialsManager.E_ActionToExecuteByCaller next;
                m_TutorialManager.Tick(stepTimeSec, out next);
                if (next == TutorialsManager.E_ActionToExecuteByCaller.RestartRace)
                {
                    m_RestartRace = true;
                    m_RestartRaceByTutorial = true;
                }
            }

            // May multiply stepTimeSec by ten (auto gameplay, speed-up switch) for the rest of
            // this frame.
            CheckDebugControlsPreTick(ref stepTimeSec);

            // tick all cars with given step
            UserControl.E_StepAllCars stepAllCarsOption = UserControl.E_StepAllCars.no;
            // UserControl decides whether all cars step this frame: at once, at a steady rate, or
            // back through an undo.
            m_UserControl.Update(stepTimeSec, m_CarsManager.GetPlayerCurrentTime(), ref stepAllCarsOption);

            switch (stepAllCarsOption)
            {
                case UserControl.E_StepAllCars.immediatelly:
                    // An immediate step fades out the engine-start sounds and restarts the step
                    // accumulator.
                    StopCarsStartEngineSounds();
                    m_CarsManager.DoStepOfAllCars();
                    m_TimeToStepAllCars = 0f;
                    break;
                case UserControl.E_StepAllCars.atVisualNiceRate:
                    // Replay speed scales the accumulator. At X2 a 0.6 s frame adds 1.2, triggers
                    // a step and keeps 0.2 toward the next one; a paused replay adds nothing.
                    float stepAffected = ApplyReplayTimeInfluence(stepTimeSec);
                    m_TimeToStepAllCars += stepAffected;
                    if (m_TimeToStepAllCars >= c_IntervalToStepAllCarsSeconds)
                    {
                        m_TimeToStepAllCars -= c_IntervalToStepAllCarsSeconds;

                        m_CarsManager.DoStepOfAllCars();
                    }
                    break;
                case UserControl.E_StepAllCars.undo:
                    m_CarsManager.UndoStep();
                    m_TimeToStepAllCars = 0f;
                    break;
            }

            // IMPORTANT: this must be after step of cars, as the new state queries cars states
            BudgetHolder notUsedBudget = new BudgetHolder(10000);


            // The per-frame car tick also follows replay speed and pause.
            m_CarsManager.Tick(ApplyReplayTimeInfluence(stepTimeSec), notUsedBudget);
            m_CarsManager.Render(c_NextMoveStepSeconds);

            if (m_StartViewCameraUpdater != null)
            {
                // While the BEGIN menu shows, the state is FullControl and the camera is left
                // alone. During Zooming, UserControl still updates the camera with the zoom
                // target. On Finished the helper is destroyed, which reattaches the user car.
                StartViewCameraUpdater.E_State state = m_StartViewCameraUpdater.Tick(stepTimeSec);
                switch (state)
                {
                    case StartViewCameraUpdater.E_State.Zooming:
                        m_UserControl.UpdateCamera(stepTimeSec, m_StartViewCameraUpdater.GetTargetHeight());
                        break;
                    case StartViewCameraUpdater.E_State.Finished:
                        m_StartViewCameraUpdater.Destroy();
                        m_StartViewCameraUpdater = null;
                        break;
                    default:
                        //nothings, synchronously handled by late tick
                        break;
                }
            }
            else
            {
                m_UserControl.UpdateCamera(stepTimeSec);
            }

            // Guarded because Unity's Camera.main is null when no camera is tagged MainCamera.
            if(null != Camera.main)
            {
                RenderHelper.GetInstance().Update(stepTimeSec, Camera.main.transform.position);
            }

            if (m_UserCar != null)
            {
                // Replays skip the Continue menu and wait for all cars instead.
                if (m_UserCar.IsGoalReached() == true && m_ReplayData == null)
                {
                    if (m_PlayerAtGoalAlreadyTimer < 0f)
                    {
                        // The first frame at the goal only arms the timer; 0.01 makes it
                        // non-negative so later frames accumulate.
                        m_PlayerAtGoalAlreadyTimer = 0.01f;
                    }
                    else
                    {
                        m_PlayerAtGoalAlreadyTimer += stepTimeSec;
                        // After 2.5 s at the goal, the player is offered a Continue button to skip
                        // waiting for the cars still racing.
                        if (m_PlayerAtGoalAlreadyTimer > c_PlayerAtGoalAlreadyLimitToDisplayMenu)
                        {
                            if (m_MenuBaseContinue == null)
                            {
                                List<MenuBase.SideButton> buttons = new List<MenuBase.SideButton>(1);
                                float yPos = 0.8f;
                                buttons.Add(new MenuBase.SideButton(1, TextsDB.Get(101), false, yPos, 5f, true, 1f));
                                MenuBase.CustomBackground bck = new MenuBase.CustomBackground(null, new Color(0f, 0f, 0f, 0f));
                                m_MenuBaseContinue = new MenuBase(AutoGameplay.E_MenuBaseId.Ingame_finished, buttons, bck, 1.5f);

                                MusicController.GetInstance().StopMusic(true);
                            }
                            else
                            {
                                // Simulates the rest of the race in this frame, then presets the
                                // delay beyond c_DelayBeforeRaceResultsSec. The check below
                                // therefore switches to results in this same tick: 3 s plus the
                                // step is above 2 s.
                                if (m_MenuBaseContinueForceSelect == true || m_MenuBaseContinue.GetPressedButton() == 1)
                                {
                                    // Hit when not really finished
                                    ForceRaceToTickToEnd();

                                    m_DelayBeforeRaceResultsTimer = c_DelayBeforeRaceResultsSec + 1f; // plus extra small delay
                                }
                            }
                        }
                    }
                }
            }

            // Results wait c_DelayBeforeRaceResultsSec of frame time after every car has arrived.
            // That time includes any debug speed-up, but not replay speed.
            if (m_CarsManager.AllCarsAtGoal() == true)
            {
                m_DelayBeforeRaceResultsTimer += stepTimeSec;
                if (m_DelayBeforeRaceResultsTimer > c_DelayBeforeRaceResultsSec)
                {
                    // Snapshots the cars in CarsManager order for RaceInfo.
                    List<Car> cars = new List<Car>(m_CarsManager.GetCarsCount());
                    for (int i = 0; i < m_CarsManager.GetCarsCount(); i++)
                    {
                        cars.Add(m_CarsManager.GetCar(i));
                    }

                    MusicController.GetInstance().StopMusic(true);

                    if (m_GameEvent != null)
                    {
                        if (m_ReplayData == null)
                        {
                            GameEvent.RaceInfo info = new GameEvent.RaceInfo(cars, m_GameEvent, m_RandomSeeds);
                            SwitchToRaceResults(info);
                        }
                        else
                        {
                            GameStates.GetInstance().SwitchTo(m_ReplayData.m_ReturnToGameState);
                        }
                        
                    }
                    else
                    {
                        // dev crap
                        GetGameStates().SwitchTo(new GameStateDevStart());
                    }
                    // Returns right after switching state so nothing below touches this race.
                    return;
                }
            }

            CheckDebugControlsPostTick();
        }
        else
        {
            // Paused branch: the tutorial is disabled, car audio gets its paused tick and
            // UserControl gets its paused update.
            if (m_TutorialManager != null)
            {
                m_TutorialManager.Disable();
            }
            m_CarsManager.TickAllCarsAudioPaused(stepTimeSec);
            m_UserControl.UpdateWhenGamePaused(stepTimeSec);
        }


        // The quit menu's Exit button sets m_QuitRace.
        if (m_QuitRace == true)
        {
            MusicController.GetInstance().StopMusic(true);
            if (m_GameEvent != null)
            {
                AddUsageStatsRecord(UsageStats.Record.E_Result.Exited);
                m_GameEvent.GetUserStatus().RateTheGameUpdate(99, 99, null);

                // Goes back to whichever game state created the event. An ad is offered only to
                // users above the experience threshold.
                m_GameEvent.ActivateGameStateItWasCreatedFrom();
                if (m_GameEvent.GetUserStatus().GetExp() > AdsManager.c_RequiredExpToShowAd)
                {
                    AdsManager.GetInstance().GoodTimeToShowAd();
                }
            }
            else
            {
                GetGameStates().SwitchTo(new GameStateDevStart());
            }
        }

        if (m_RestartRace == true)
        {
            // Tutorial-driven restarts are neither counted nor reported.
            if (m_RestartRaceByTutorial == false)
            {
                if (m_GameEvent != null)
                {
                    AddUsageStatsRecord(UsageStats.Record.E_Result.Restarted);
                }
                m_RestartCounts++;
            }
            m_RestartRaceByTutorial = false;
            m_RestartRace = false;

            // A restart fully tears down and rebuilds this same object. The constructor's seeds,
            // colours and tutorial persistent state carry over.
            Deactivate();
            Activate();
        }

        if (m_MenuBaseReplay != null)
        {
            // Buttons come from CreateReplayMenu: 1 exits, 2 restarts the replay, 3 cycles speed,
            // 4 pauses or resumes. Speed and pause rebuild the menu so its labels match.
            switch(m_MenuBaseReplay.GetPressedButton())
            {
                case 1:
                    GameStates.GetInstance().SwitchTo(m_ReplayData.m_ReturnToGameState);
                    return;
                case 2:
                    Deactivate();
                    Activate();
                    break;
                case 3:
                    // Cycles NORMAL, X2, X4, and wraps at the _COUNT sentinel back to NORMAL.
                    m_ReplaySpeed++;
                    if (m_ReplaySpeed == E_ReplaySpeed._COUNT)
                    {
                        m_ReplaySpeed = E_ReplaySpeed.NORMAL;
                    }
                    CreateReplayMenu();
                    break;
                case 4:
                    m_ReplayPaused = !m_ReplayPaused;
                    CreateReplayMenu();
                    break;
            }
        }
    }

    /// <summary>
    /// Simulates the rest of the race synchronously in fixed 0.11 s slices until every car is at
    /// goal. Starting from an accumulator of zero, the tenth slice reaches 1.1, passes the interval
    /// and triggers a step, and the accumulator restarts at zero.
    /// </summary>
    private void ForceRaceToTickToEnd()
    {
        const float forcedStepSeconds = 0.11f;
        while (!m_CarsManager.AllCarsAtGoal())
        {

            m_TimeToStepAllCars += forcedStepSeconds;
            if (m_TimeToStepAllCars > c_IntervalToStepAllCarsSeconds)
            {
                m_TimeToStepAllCars = 0f;
                m_CarsManager.DoStepOfAllCars();
            }

            m_CarsManager.Tick(forcedStepSeconds, new BudgetHolder(10000));
            m_CarsManager.Render(c_NextMoveStepSeconds);
        }
    }

    /// <summary>
    /// Forwards immediate-mode GUI drawing to UserControl.
    /// </summary>
    public override void OnMyGUI()
    {
        m_UserControl.OnMyGUI();
    }

    /// <summary>
    /// Uses the event stored by the constructor, so every restart runs the same event.
    /// </summary>
    public override void Activate()
    {
        Activate(m_GameEvent);
    }

    /// <summary>
    /// Undoes Activate and leaves the object ready for another Activate. It also destroys the
    /// previous-menu fade if that is still running. The user car reference is dropped before
    /// UserControl, the track and the cars are destroyed; the cars are destroyed through
    /// CarsManager.
    /// </summary>
    public override void Deactivate()
    {
        TouchManager.AllowMouseAsTouches(false);

        if (m_PrevMenuToFade != null)
        {
            m_PrevMenuToFade.Destroy();
            m_PrevMenuToFade = null;
        }

        DestroyQuitMenuBase();

        GuiScript.EnableGUI(GuiScript.c_MenuDefaultHandle, true);
        GuiScript.ReturnEnableHandle(ref m_GuiScriptEnableHandle);
        m_DbgActivated = false;

        DebugControlModule.GetInstance().UnregisterAction("TrackTrajHelpers");
        DebugControlModule.GetInstance().UnregisterAction("UnderCursorInfo");
        DebugControlModule.GetInstance().UnregisterAction("SpeedUpGame");
        DebugControlModule.GetInstance().UnregisterAction("HandleToAI");
        DebugControlModule.GetInstance().UnregisterAction("Finish1");
        DebugControlModule.GetInstance().UnregisterAction("Finish2");
        DebugControlModule.GetInstance().UnregisterAction("Finish3");
        DebugControlModule.GetInstance().UnregisterAction("UnloadUnusedAssets");

        if (m_TutorialManager != null)
        {
            m_TutorialManager.Destroy();
            m_TutorialManager = null;
        }

        if (m_StartViewCameraUpdater != null)
        {
            // Destroying the start-view helper also restores camera Z limits and reattaches the
            // user car to the control that is destroyed below.
            m_StartViewCameraUpdater.Destroy();
            m_StartViewCameraUpdater = null;
        }


        // -- destroy gui stuff
        m_UserCar = null;

        m_UserControl.Destroy();
        m_UserControl = null;

        if (m_AreaRender != null)
        {
            m_AreaRender.Destroy();
            m_AreaRender = null;
        }

        if (m_MenuBaseContinue != null)
        {
            m_MenuBaseContinue.Destroy();
            m_MenuBaseContinue = null;
        }

        if (m_MenuBaseReplay != null)
        {
            m_MenuBaseReplay.Destroy();
            m_MenuBaseReplay = null;
        }

        m_Track.Destroy();
        m_Track = null;

        m_InGameResults = null;

        m_CarsManager.ClearAndDestroyCars();
        m_CarsManager = null;

        OnlineUserStatusHolder.GetInstance().SetIngameState(false);
        GC.Collect();
    }

    public Car GetPlayerCar()
    {
        return m_UserCar;
    }

    /// <summary>
    /// True while a TutorialsManager exists, that is, between Activate and Deactivate of a tutorial
    /// event.
    /// </summary>
    public bool IsTutorialActive()
    {
        return !(null == m_TutorialManager);
    }

    /// <summary>
    /// Used by automated play. In a tutorial the race is finished at once as first place; otherwise
    /// the AI takeover is deferred to the next CheckDebugControlsPreTick.
    /// </summary>
    public void AutoGameplayActivateAI()
    {
        if (m_TutorialManager == null)
        {
            m_AutoGameplayActivateAI = true;
        }
        else
        {
            DbgFinishRace(1);
        }
    }

    public Car AutoGameplayGetUserCar()
    {
        return m_UserCar;
    }

    /// <summary>
    /// Leaves by faking a third-place finish, which goes through the normal results path.
    /// </summary>
    public void AutoGameplayForceToExitTheRace()
    {
        DbgFinishRace(3);
    }


    /// <summary>
    /// Runs before the cars are stepped, so the ref-modified step time applies to the whole frame.
    /// The two tenfold multipliers stack to 100x.
    /// </summary>
    private void CheckDebugControlsPreTick(ref float stepTimeSec)
    {
        if (m_AutoGameplayActivateAI == true)
        {
            if (m_AutoGameplayActivateAIInitialized == false)
            {
                m_AutoGameplayActivateAIInitialized = true;

                m_UserControl.SetCar(null);
                // On Android the user car follows a stored trajectory chosen from the database.
                // Elsewhere it gets pathfinding AI with one of two settings files, because
                // UnityEngine.Random.Range with ints excludes the upper bound.
                if (Application.platform == RuntimePlatform.Android)
                {
                    // Use the AUTOROBOT trajectory
                    DbTrajectories.Trajectory autoRobotTrajectory = AutoPlayGameChooseTrajectoryForUserCar();
                    m_UserCar.SetPlannedPathFromTrajectory(autoRobotTrajectory);
                }
                else
                {
                    string SettingsFilePath = "ini/AiSettings/autogameplay_exp" + UnityEngine.Random.Range(0, 2);
                    AiPathfindSettings pathfindSettings = new AiPathfindSettings(SettingsFilePath);
                    m_UserCar.ActivateAI(1f, pathfindSettings);
                }
            }

            stepTimeSec *= 10f;
        }

        if (m_DbgActivated == true)
        {

            // Toggles between player control and AI on the user car. The car is detached from
            // UserControl while AI drives and reattached when AI is switched off.
            if (DebugControlModule.GetInstance().GetState("HandleToAI") == true)
            {
                if (m_UserCar.IsAIActivated() == true)
                {
                    m_UserControl.SetCar(m_UserCar);
                    m_UserCar.DeactivateAI();
                }
                else
                {
                    m_UserControl.SetCar(null);
                    AiPathfindSettings pathfindSettings = new AiPathfindSettings("ini/AiSettings/exp1");
                    m_UserCar.ActivateAI(1f, pathfindSettings);
                }
            }

            if (DebugControlModule.GetInstance().GetState("UnloadUnusedAssets") == true)
            {
                Resources.UnloadUnusedAssets();
            }

            if (DebugControlModule.GetInstance().GetState("SpeedUpGame") == true)
            {
                stepTimeSec *= 10f;
            }

            // Track debug drawing is requested each frame while the switch is on.
            if (DebugControlModule.GetInstance().GetState("TrackTrajHelpers") == true)
            {
                m_Track.DebugRender(RenderHelper.GetInstance());
            }
        }
    }

    /// <summary>
    /// At most one finish switch is honoured per frame, checked from first place to third, and each
    /// one ends the race through DbgFinishRace.
    /// </summary>
    private void CheckDebugControlsPostTick()
    {
        if (m_DbgActivated == true)
        {
            if (DebugControlModule.GetInstance().GetState("Finish1") == true)
            {
                DbgFinishRace(1);
            }
            else if (DebugControlModule.GetInstance().GetState("Finish2") == true)
            {
                DbgFinishRace(2);
            }
            else if (DebugControlModule.GetInstance().GetState("Finish3") == true)
            {
                DbgFinishRace(3);
            }
        }
    }

    /// <summary>
    /// Fixed test race used when no GameEvent exists. The user car starts at start position 2,
    /// using the garage car when the constructor flag asks for it. The AI car branch is off through
    /// its local flag.
    /// </summary>
    private void DevelopmentInit()
    {
        m_Track = new TrackHolderVec("scotland", false);
        m_AreaRender = new AreasRender(m_Track);

        bool playerCar = true;

        bool aiCar = false;

        float scale = 1f;

        float aiScale = 0.9f;

        m_UserControl = new UserControl(m_Track, m_CarsManager, c_NextMoveStepSeconds, null);

        if (playerCar == true)
        {
            m_UserCarStartPosIndex = 2;
            if (m_DbgWhenNoGameEventUserCarFromGarage == true)
            {
                CarPhysicsCreator.IniConfig garageConfig = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetSelectedCar();
                m_UserCar = new Car(garageConfig, m_Track, m_Track.GetStartPos(m_UserCarStartPosIndex), GetStartMoveVector(0), 
                    "DevPlayer", Car.CarOwner.user, scale, m_CarsManager.GetCarsCount());
            }
            else
            {
                CarPhysicsCreator.IniConfig config = new CarPhysicsCreator.IniConfig("F2", 3, 3, 4, Color.blue);

                m_UserCar = new Car(config, m_Track, m_Track.GetStartPos(m_UserCarStartPosIndex), GetStartMoveVector(0), 
                    "DevPlayer", Car.CarOwner.user, scale, m_CarsManager.GetCarsCount());
            }
            m_CarsManager.RegisterCar(m_UserCar);
            m_UserControl.SetCar(m_UserCar);
        }

        Car aiCarInst = null;
        if (aiCar == true)
        {
            CarPhysicsCreator.IniConfig config = new CarPhysicsCreator.IniConfig("B2", 0, 0, 0, Color.grey);

            aiCarInst = new Car(config, m_Track, m_Track.GetStartPos(3), GetStartMoveVector(0), 
                "AIcko", Car.CarOwner.npc, aiScale, m_CarsManager.GetCarsCount());
            m_CarsManager.RegisterCar(aiCarInst);

            AiPathfindSettings pathfindSettings = new AiPathfindSettings("ini/AiSettings/exp3");
            aiCarInst.ActivateAI(1f, pathfindSettings);
        }
        


        // Centres the camera on the user car, or on the AI car when only that one exists.
        RtsCamera.SetCamera((m_UserCar != null ? m_UserCar : aiCarInst).GetPos(), 200f);
    }

    /// <summary>
    /// Builds the track, opponents, user car, control and an optional ghost. Opponents follow their
    /// stored trajectories for the current race index and claim their start positions first. The
    /// user car takes the first free position found from index 1 upward. Replay and tutorial
    /// adjustments are applied here as well.
    /// </summary>
    private void InitFromGameEvent(GameEvent gameEvent, ReplayData replayData)
    {
        bool allowAi = false;
        m_Track = new TrackHolderVec(gameEvent.GetCurrentRace().m_TrackName, false);
        m_AreaRender = new AreasRender(m_Track);

        int startPosesCount = m_Track.GetStartPosCount();
        // Marks the start positions taken by opponents.
        bool[] startPosesFilled = new bool[startPosesCount];

        const float userCarSize = 1f;
        const float aiCarsSize = 0.3f;

        int raceIndex = gameEvent.GetCurrentRaceIndex();

        UserStatus userStatus = gameEvent.GetUserStatus();

        // Get the user's selected car - there can be a cheat with dev default.
        CarPhysicsCreator.IniConfig selectedCar = m_GameEvent.GetForcedCarForUser();
        if (selectedCar == null)
        {
            selectedCar = userStatus.GetSelectedCar();
        }


        // --- opponents ----
        for (int i = 0; i < gameEvent.GetOpponentsCount(); i++)
        {
            OpponentsSelector.Opponent opponent = gameEvent.GetOpponent(i);

            DbTrajectories.Trajectory trajectory = opponent.m_RaceTrajectories[raceIndex];
            // The start position comes from the trajectory, so each opponent's recorded path and
            // its placement agree.
            startPosesFilled[trajectory.GetStartPosIndex()] = true;


            // Writes the seeded colour into the opponent's car config object itself, replacing its
            // stored colour.
            opponent.m_Car.m_ColorR = m_OpponentColors[i].r;
            opponent.m_Car.m_ColorG = m_OpponentColors[i].g;
            opponent.m_Car.m_ColorB = m_OpponentColors[i].b;

            Car opponentCar = new Car(opponent.m_Car, m_Track, m_Track.GetStartPos(trajectory.GetStartPosIndex()), GetStartMoveVector(trajectory.GetStartPosIndex()), 
                opponent.m_Name, Car.CarOwner.npc, aiCarsSize, m_CarsManager.GetCarsCount());
            m_CarsManager.RegisterCar(opponentCar);

            // allowAi is a false local, so opponents follow their trajectories.
            if (allowAi == true)
            {
                AiPathfindSettings pathfindSettings = new AiPathfindSettings("ini/AiSettings/exp10");
                opponentCar.ActivateAI(1f, pathfindSettings);
            }
            else
            {
                opponentCar.SetPlannedPathFromTrajectory(trajectory);
            }
        }

        // Scans from 1 with wrap-around. With four positions and opponents on 0, 1 and 2, it
        // checks 1, then 2, and picks 3; position 0 is only tried after wrapping.
        int freeStartIndex = 1;
        while (startPosesFilled[freeStartIndex] != false)
        {
            freeStartIndex = (freeStartIndex + 1) % startPosesCount;
        }

        string userCarName;
        // The car is labelled with the locked user name, or otherwise with a text from TextsDB.
        if (OnlineUserStatusHolder.GetInstance().GetUserStatus().IsNameLocked())
        {
            userCarName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
        }
        else
        {
            userCarName = TextsDB.Get(173);
        }
        m_UserCarStartPosIndex = freeStartIndex;
        m_UserCar = new Car(selectedCar, m_Track, m_Track.GetStartPos(freeStartIndex), GetStartMoveVector(freeStartIndex), userCarName, Car.CarOwner.user, 
            userCarSize, m_CarsManager.GetCarsCount());
        m_CarsManager.RegisterCar(m_UserCar);

        // The event's time-attack limits go to UserControl.
        m_UserControl = new UserControl(m_Track, m_CarsManager, c_NextMoveStepSeconds, gameEvent.GetTimeAttackLimits());
        m_UserControl.SetCar(m_UserCar);

        float startCameraDist = 100f;
        if (m_TutorialManager != null)
        {
            m_TutorialManager.ModifyStartCameraDistance(ref startCameraDist);
        }
        RtsCamera.SetCamera(m_UserCar.GetPos(), startCameraDist);

        // In replay the user car follows the recorded ghost. UserControl is given the car as the
        // watched car instead of the controlled one.
        if (replayData != null)
        {
            m_UserCar.SetPlannedPathFromGhost(replayData.m_UserCarGhostRecord);
            m_UserControl.SetCar(null);
            m_UserControl.SetReplayWatchCar(m_UserCar);
        }

        // A recorded ghost is added only in events without AI opponents, outside tutorials and
        // replays.
        if (gameEvent.WithAiOpponents() == false &&
            m_TutorialManager == null && replayData == null)
        {
            // Play against ghost exclusive record
            UserStatus.GhostRecord ghost = gameEvent.GetGhostIfRecorded();
            if (ghost != null)
            {
                // Uses the same record-count test as ReplayData.dbgIsValidGhost: the record list
                // must be longer than the result time minus one. The ghost starts at its first
                // recorded position and uses the user's start direction.
                if (ghost.m_Records.Count > ghost.m_ResultTime - 1f)
                {
                    Car ghostCar = new Car(ghost.m_CarConfig, m_Track, ghost.m_Records[0].GetPos(), 
                        GetStartMoveVector(freeStartIndex), "Ghost", Car.CarOwner.ghost, aiCarsSize, m_CarsManager.GetCarsCount());
                    m_CarsManager.RegisterCar(ghostCar);
                    ghostCar.SetPlannedPathFromGhost(ghost);
                }
            }          
        }

        
    }

    /// <summary>
    /// Starts from the track's shared start direction and lets an active tutorial adjust it per
    /// start index. Callers rely on m_TutorialManager being set before cars are created.
    /// </summary>
    private Vector2 GetStartMoveVector(int startIndex)
    {
        Vector2 startMoveVector = m_Track.GetStartMoveVectorForCars(); // in this vector is saved also the left/right city road crop information

        if (m_TutorialManager != null)
        {
            m_TutorialManager.ModifyCarStartMoveVector(ref startMoveVector, startIndex);
        }

        return startMoveVector;
    }

    /// <summary>
    /// Puts every car at the goal with chosen times and goes straight to results. In time-attack
    /// events the user gets 0.01 s under the limit for the requested place, and every other car
    /// gets one second more than that.
    /// </summary>
    private void DbgFinishRace(int position1to3)
    {
        GameEventDef.TimeAttackLimits timeAttackEvent = m_GameEvent.GetTimeAttackLimits();
        
        if (timeAttackEvent != null)
        {
            float raceFinishTime = timeAttackEvent.m_RacePosition[position1to3 - 1] - 0.01f;
            for (int i = 0; i < m_CarsManager.GetCarsCount(); i++)
            {
                Car oneCar = m_CarsManager.GetCar(i);
                if (oneCar.IsUserCar() == true)
                {
                    oneCar.DbgSetInGoal(raceFinishTime);
                }
                else
                {
                    oneCar.DbgSetInGoal(raceFinishTime + 1f);
                }
            }
        }
        else
        {
            // Without time attack, columns follow car order in CarsManager. With three opponents
            // registered before the user, row 2 gives 15, 16, 17 and 15.5 for the user, placing
            // the user second. The table holds four columns, so at most four cars can be indexed.
            float[,] finishTimes = new float[,]  // position 1 2 3, opponent 1 2 3 user
                    {
                        { 15f, 16, 17, 10 },
                        { 15f, 16, 17, 15.5f },
                        { 15f, 16, 17, 16.5f },
                    };

            for (int i = 0; i < m_CarsManager.GetCarsCount(); i++)
            {
                Car oneCar = m_CarsManager.GetCar(i);
                oneCar.DbgSetInGoal(finishTimes[position1to3 - 1, i]);
            }
        }
        List<Car> cars = new List<Car>(m_CarsManager.GetCarsCount());
        for (int i = 0; i < m_CarsManager.GetCarsCount(); i++)
        {
            cars.Add(m_CarsManager.GetCar(i));
        }

        GameEvent.RaceInfo info = new GameEvent.RaceInfo(cars, m_GameEvent, m_RandomSeeds);
        SwitchToRaceResults(info);
    }

    /// <summary>
    /// Tutorial overlays are hidden while the quit menu is up. The menu is created on the first
    /// active frame and destroyed on the first inactive one. Continue only closes it; Restart also
    /// resets tutorial progress and raises m_RestartRace; Exit raises m_QuitRace. Both flags are
    /// handled at the end of Tick.
    /// </summary>
    private void TickQuitMenu(bool menuActive)
    {
        if (m_TutorialManager != null)
        {
            m_TutorialManager.EnableRender(!menuActive);
        }

        if (menuActive == true)
        {
            if (m_QuitMenuBase == null)
            {
                List<MenuBase.SideButton> buttons = new List<MenuBase.SideButton>(1);
                float yPos = 0.8f;
                buttons.Add(new MenuBase.SideButton(0, TextsDB.Get(148), true, yPos, 5f, true, 1f)); // Continue
                yPos -= 0.25f;
                buttons.Add(new MenuBase.SideButton(1, TextsDB.Get(146), true, yPos, 5f, true, 1f)); // Restart
                yPos -= MenuBase.c_SideButtonDefaultHeightSpacing;
                buttons.Add(new MenuBase.SideButton(2, TextsDB.Get(147), true, yPos, 5f, true, 1f)); // Exit Race
                yPos -= MenuBase.c_SideButtonDefaultHeightSpacing;
                MenuBase.CustomBackground bck = new MenuBase.CustomBackground(null, new Color(0f, 0f, 0f, 0f));
                m_QuitMenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.Ingame_pause, buttons, bck, 1.5f);
            }
            int button = m_QuitMenuBase.GetPressedButton();
            switch (button)
            {
                case 0:
                    m_QuitMenuActive = false;
                    break;
                case 1:
                    m_TutorialPersistantState = new TutorialsManager.PersistentState(); // restart will also restart the tutorial
                    m_RestartRace = true;
                    m_QuitMenuActive = false;
                    break;
                case 2:
                    m_QuitRace = true;
                    break;
            }
        }
        else
        {
            DestroyQuitMenuBase();
        }
    }

    private void DestroyQuitMenuBase()
    {
        if (m_QuitMenuBase != null)
        {
            m_QuitMenuBase.Destroy();
            m_QuitMenuBase = null;
        }
    }

    /// <summary>
    /// The user id is "@" plus the unique id, with the name appended when it is locked. The record
    /// also holds the event id, car info, experience, money, result, and the optional time and
    /// position, which default to -1. m_UserCar must be set.
    /// </summary>
    private void AddUsageStatsRecord(UsageStats.Record.E_Result result, float time = -1f, int position = -1)
    {
        if (m_GameEvent != null)
        {
            string uniqueId = "@" + m_GameEvent.GetUserStatus().GetUniqueId();
            if (m_GameEvent.GetUserStatus().IsNameLocked())
            {
                uniqueId += m_GameEvent.GetUserStatus().GetName();
            }

            string carInfo = m_UserCar.GetCarPhsIniConfig().GetExtInfoForScore();

            UsageStats.GetInstance().AddRecord(new UsageStats.Record(m_GameEvent.GetEventDef().m_Id, uniqueId, carInfo,
                m_GameEvent.GetUserStatus().GetExp(), m_GameEvent.GetUserStatus().GetMoney(), result, time, position));
        }
    }

    /// <summary>
    /// Arms the sequence at car 0 with a zero timer, so the first engine starts on the next tick
    /// that has a positive step.
    /// </summary>
    private void ActivateCarsStartEngineSounds()
    {
        m_StartEngineCarToPlay = 0;
        m_StartEngineCarTimer = 0f;
    }

    /// <summary>
    /// Cancels the remaining starts and begins a fade, but only from the idle value 0. Repeated
    /// immediate steps therefore neither restart a fade in progress nor revive a finished one.
    /// </summary>
    private void StopCarsStartEngineSounds()
    {
        if (m_StartEngineCarFadeOut == 0f)
        {
            m_StartEngineCarToPlay = -1;
            m_StartEngineCarFadeOut = 0.01f; // not zero, zero means inactive
        }
    }

    /// <summary>
    /// Starts engines one car at a time in CarsManager order, with random gaps of 0.15 to 0.3 s,
    /// and stops after the last car. The fade lowers every car's start-engine volume linearly over
    /// 0.6 s; for example, 0.3 s in gives 0.5. Once the volume reaches zero it stops the sounds.
    /// </summary>
    private void TickCarsStartEngineSounds(float timeStepSec)
    {
        if (m_StartEngineCarToPlay >= 0)
        {
            m_StartEngineCarTimer -= timeStepSec;
            if (m_StartEngineCarTimer < 0f)
            {
                // Volume is set to full before playing, since an earlier fade may have lowered it.
                m_CarsManager.GetCar(m_StartEngineCarToPlay).SetStartEngineVolume(1f);
                m_CarsManager.GetCar(m_StartEngineCarToPlay).PlayStartEngineSound();
                m_StartEngineCarToPlay++;
                if (m_StartEngineCarToPlay == m_CarsManager.GetCarsCount())
                {
                    m_StartEngineCarToPlay = -1;
                }
                else
                {
                    m_StartEngineCarTimer = GlobalRandom.GetInstance().GetFloat(c_StartEngineMinDelay, c_StartEngineMaxDelay);
                }
            }
        }
        else if (m_StartEngineCarFadeOut > 0f)
        {
            m_StartEngineCarFadeOut += timeStepSec;
            float vol = 1f - m_StartEngineCarFadeOut / c_StartEngineFadeOutTime;
            for (int i = 0; i < m_CarsManager.GetCarsCount(); i++)
            {
                if (vol > 0f)
                {
                    m_CarsManager.GetCar(i).SetStartEngineVolume(vol);
                }
                else
                {
                    m_CarsManager.GetCar(i).StopStartEngineSound();
                }
            }
            if (vol <= 0f)
            {
                m_StartEngineCarFadeOut = -1f; // -1f means inactive
            }
        }
    }

    /// <summary>
    /// Single exit for a finished race. Replays return to their return state. Events record usage
    /// stats and the rating, including the restart count, and then open race results. Development
    /// races go to the dev start state.
    /// </summary>
    private void SwitchToRaceResults(GameEvent.RaceInfo raceInfo)
    {
        MusicController.GetInstance().StopMusic(true);
        if (m_ReplayData != null)
        {
            GameStates.GetInstance().SwitchTo(m_ReplayData.m_ReturnToGameState);
        }
        else if (m_GameEvent != null)
        {
            AddUsageStatsRecord(UsageStats.Record.E_Result.Finished, m_UserCar.GetFinalTimeAtGoal(), raceInfo.m_PlayerPosition);
            m_GameEvent.GetUserStatus().RateTheGameUpdate(raceInfo.m_PlayerPosition, m_RestartCounts, m_GameEvent.GetEventDef());
            GameStates.GetInstance().SwitchTo(new GameStateMenu2RaceResults(m_GameEvent, raceInfo));
        }
        else
        {
            // dev crap
            GetGameStates().SwitchTo(new GameStateDevStart());
        }
    }

    /// <summary>
    /// Picks a stored trajectory for the user car. It loads the track's trajectory database and
    /// takes cars whose folder starts with the same first character as the user car's folder. It
    /// picks one of them at random, then tries cars in cyclic order until one has trajectories for
    /// this track and the user's start position, or until every car has been tried.
    /// </summary>
    private DbTrajectories.Trajectory AutoPlayGameChooseTrajectoryForUserCar()
    {
        string dbFileName = "Trajectories/DbTrajectory_" + m_Track.GetTrackName();

        DbTrajectories db = new DbTrajectories(dbFileName);
        string searchCategory = m_UserCar.GetCarPhsIniConfig().m_CarFolder.Substring(0, 1);
        List<CarPhysicsCreator.IniConfig> availCars = db.GetCarsOfCategories(searchCategory);


        int randomCarIndex = GlobalRandom.GetInstance().GetInt(availCars.Count - 1);


        List<DbTrajectories.Trajectory> availTrajectories = null;
        int dbgCarIndex = randomCarIndex;
        do
        {
            availTrajectories = db.GetTrajectoriesFor(m_Track.GetTrackName(), availCars[randomCarIndex], m_UserCarStartPosIndex);
            randomCarIndex = (randomCarIndex + 1) % availCars.Count;
        } while (availTrajectories.Count == 0 && randomCarIndex != dbgCarIndex);

        int randomTrajectoryIndex = GlobalRandom.GetInstance().GetInt(availTrajectories.Count - 1);

        return availTrajectories[randomTrajectoryIndex];
    }

    /// <summary>
    /// Picks one body colour per opponent from that car model's allowed colours, avoiding colours
    /// already used. The avoided list starts with the user car's colour and grows with each pick.
    /// Results repeat only because GlobalRandom was just seeded with m_RandomSeeds.m_Colors.
    /// Without an event, or with no opponents, m_OpponentColors is left as it was.
    /// </summary>
    private void InitOpponentCarsColors()
    {
        if (m_GameEvent != null)
        {
            if (m_GameEvent.GetOpponentsCount() == 0)
            {
                // no colors needed to be generated
                return;
            }

            m_OpponentColors = new List<Color>(3);

            UserStatus userStatus = m_GameEvent.GetUserStatus();

            // Same forced-or-selected car choice as InitFromGameEvent, so the avoided colour is
            // the one the user actually drives.
            CarPhysicsCreator.IniConfig selectedCar = m_GameEvent.GetForcedCarForUser();
            if (selectedCar == null)
            {
                selectedCar = userStatus.GetSelectedCar();
            }

            List<Color> otherColors = new List<Color>(4);
            otherColors.Add(selectedCar.GetColor());

            // --- opponents ----
            for (int i = 0; i < m_GameEvent.GetOpponentsCount(); i++)
            {
                OpponentsSelector.Opponent opponent = m_GameEvent.GetOpponent(i);
                CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(opponent.m_Car.m_CarFolder);
                List<Color> possibleColors = carData.m_CarPhysics.GetBodyPossibleColors();

                Color newColor = CarColors.GetRandomColor(possibleColors, otherColors, 0.4f);
                otherColors.Add(newColor);

                m_OpponentColors.Add(newColor);
            }
        }
    }

    /// <summary>
    /// Rebuilds the replay menu from scratch so its labels show the current speed and pause state.
    /// Each lower button gets a smaller y and x; the gap before the speed button is one and a half
    /// steps.
    /// </summary>
    private void CreateReplayMenu()
    {
        if(m_MenuBaseReplay != null)
        {
            m_MenuBaseReplay.Destroy();
            m_MenuBaseReplay = null;
        }

        List<MenuBase.SideButton> buttons = new List<MenuBase.SideButton>(5);
        float yPos = 0.9f;
        float xPos = 4f;
        buttons.Add(new MenuBase.SideButton(1, TextsDB.Get(294), false, yPos, xPos, true, 1f)); // Exit
        yPos -= MenuBase.c_SideButtonDefaultHeightSpacing;
        xPos -= MenuBase.c_SideButtonDefaultWidthChange;
        buttons.Add(new MenuBase.SideButton(2, TextsDB.Get(293), false, yPos, xPos, true, 1f)); // Replay
        yPos -= MenuBase.c_SideButtonDefaultHeightSpacing * 1.5f;
        xPos -= MenuBase.c_SideButtonDefaultWidthChange * 1.5f;
        MenuBase.SideButton speedButton = new MenuBase.SideButton(3, TextsDB.Get(292), false, yPos, xPos, true, 1f);
        speedButton.m_BorderAllignedTxt = GetReplaySpeedText();
        buttons.Add(speedButton);
        yPos -= MenuBase.c_SideButtonDefaultHeightSpacing;
        xPos -= MenuBase.c_SideButtonDefaultWidthChange;
        buttons.Add(new MenuBase.SideButton(4, TextsDB.Get(m_ReplayPaused ? 295 : 291), false, yPos, xPos, true, 1f)); // Pause/Resume
        MenuBase.CustomBackground bck = new MenuBase.CustomBackground(null, new Color(0f, 0f, 0f, 0f));
        m_MenuBaseReplay = new MenuBase(AutoGameplay.E_MenuBaseId.Ingame_finished, buttons, bck, 1.5f);
    }

    private string GetReplaySpeedText()
    {
        switch (m_ReplaySpeed)
        {
            case E_ReplaySpeed.X2:
                return "2x";
            case E_ReplaySpeed.X4:
                return "4x";
            case E_ReplaySpeed.NORMAL:
            default:
                return "1x";
        }
    }

    /// <summary>
    /// Outside replays the time is returned unchanged. In replays it is 0 while paused, otherwise
    /// multiplied by 1, 2 or 4 according to m_ReplaySpeed. Only car stepping and CarsManager.Tick
    /// use it; menus and the camera get unscaled time.
    /// </summary>
    private float ApplyReplayTimeInfluence(float inputTime)
    {
        if (m_ReplayData != null)
        {
            if (m_ReplayPaused == true)
            {
                inputTime = 0f;
            }
            else
            {
                switch (m_ReplaySpeed)
                {
                    case E_ReplaySpeed.NORMAL:
                        break;
                    case E_ReplaySpeed.X2:
                        inputTime *= 2f;
                        break;
                    case E_ReplaySpeed.X4:
                        inputTime *= 4f;
                        break;
                }
            }
        }

        return inputTime;
    }

    /// <summary>
    /// Opening sequence for normal races. It shows the whole track with the racing line and a BEGIN
    /// menu while the user car is detached from control. After BEGIN or back, it eases the camera
    /// down to the normal distance over c_ZoomingTime.
    /// </summary>
    private class StartViewCameraUpdater
    {
        /// <summary>
        /// FullControl while the menu is up, Zooming during the ease, and Finished when the owner
        /// should call Destroy.
        /// </summary>
        public enum E_State
        {
            FullControl,
            Zooming,
            Finished
        }

        /// <summary>
        /// Presses on BEGIN are ignored for this long after the menu appears.
        /// </summary>
        private const float c_ForceBeginDelay = 0.3f;

        TrackHolderVec m_Track;
        private UserControl m_UserControl;
        private Car m_UserCar;
        private GameStateInGame m_GameStateIngame;

        private float m_Timer;
        private float m_StartHeight;
        private float m_TargetHeight;

        private UserControl.TouchFeedback m_TouchFeedback;

        private const float c_ZoomingTime = 1.1f;

        MenuBase m_MenuBase = null;

        public StartViewCameraUpdater(TrackHolderVec track, UserControl userControl, Car userCar, GameStateInGame gameStateIngame)
        {
            m_Track = track;
            m_UserControl = userControl;
            m_UserCar = userCar;
            m_GameStateIngame = gameStateIngame;

            // Detaches the car from control until SkipFirstMenu or Destroy reattaches it.
            m_UserControl.SetCar(null);
            m_Timer = 0f;

            // center of track
            List<Vector2> trackHelper = track.GetTrackHelper();
            // Bounding box of the track helper points. For example, points spanning x 0–300 and y
            // 0–200 give centre (150, 100) and a start height of 300, the larger side.
            float trackMinX = float.MaxValue;
            float trackMinY = float.MaxValue;
            float trackMaxX = float.MinValue;
            float trackMaxY = float.MinValue;
            foreach (Vector2 onePoint in trackHelper)
            {
                if (onePoint.x < trackMinX)
                {
                    trackMinX = onePoint.x;
                }
                if (onePoint.y < trackMinY)
                {
                    trackMinY = onePoint.y;
                }
                if (onePoint.x > trackMaxX)
                {
                    trackMaxX = onePoint.x;
                }
                if (onePoint.y > trackMaxY)
                {
                    trackMaxY = onePoint.y;
                }
            }
            Vector2 trackCenter = new Vector2((trackMaxX + trackMinX) * 0.5f, (trackMaxY + trackMinY) * 0.5f);

            // ---- zooming to max and then to normal

            float trackWidth = MathUtils.MaxValue(trackMaxX - trackMinX, trackMaxY - trackMinY);
            m_StartHeight = trackWidth;
            // The requested distance is read before SetCamera is called below, and it becomes the
            // end point of the zoom.
            m_TargetHeight = RtsCamera.GetRequestedDistance();

            // Z limits stay off while the overview height is in use; Destroy restores them.
            RtsCamera.SetZcoordLimitsActive(false);
            RtsCamera.SetCamera(trackCenter, m_StartHeight);


            // The full-screen press registration is released in SkipFirstMenu.
            m_TouchFeedback = m_UserControl.RegisterForFullScreenPress();

            List<MenuBase.SideButton> buttons = new List<MenuBase.SideButton>(1);
            float yPos = 0.8f;
            buttons.Add(new MenuBase.SideButton(0, TextsDB.Get(100), true, yPos, 5f, true, 1f)); // BEGIN
            MenuBase.CustomBackground bck = new MenuBase.CustomBackground(null, new Color(0f, 0f, 0f, 0f));
            m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.Ingame_start, buttons, bck, 1.5f);

            m_Track.EnableOptimalRacingLineRender(true, new Color(0.7f, 0.3f, 0.35f, 0.7f), 8f);
        }

        /// <summary>
        /// Deactivate can call this before BEGIN was pressed, so it reattaches the car and removes
        /// the racing line and menu itself.
        /// </summary>
        public void Destroy()
        {
            RtsCamera.SetZcoordLimitsActive(true);
            m_UserControl.SetCar(m_UserCar);

            m_Track.EnableOptimalRacingLineRender(false);

            DestroyText(); // Happens only when player ends on results before the text disappeared
        }

        public bool IsMenuDisplayed()
        {
            return (null != m_MenuBase);
        }

        /// <summary>
        /// Leaves the overview. It reattaches the user car, waits for all touches to end, hides the
        /// racing line and menu, restarts the timer for the zoom and starts the engine sounds.
        /// </summary>
        public void SkipFirstMenu()
        {
            m_UserControl.UnregisterForFullScreenPress(ref m_TouchFeedback); // Must be before touch forbidding
            m_UserControl.SetCar(m_UserCar);
            TouchManager.GetInstance().ForceWaitForNoTouch();
            m_Track.EnableOptimalRacingLineRender(false);
            DestroyText();
            m_Timer = 0f;
            m_GameStateIngame.ActivateCarsStartEngineSounds();
        }

        /// <summary>
        /// The zoom eases with sin(t·π/2) over c_ZoomingTime. At 0.55 s the factor is about 0.71,
        /// so the distance is 0.71·target + 0.29·start. The timer grows after the distance is set,
        /// so the first zoom frame uses exactly the start height.
        /// </summary>
        public E_State Tick(float timeStepSec)
        {
            if (m_MenuBase != null)
            {
                m_Timer += timeStepSec;
                if (m_Timer > c_ForceBeginDelay)
                {
                    if (m_MenuBase.GetPressedButton() == 0)
                    {
                        MusicController.GetInstance().PlayMusic(MusicController.E_MusicType.Ingame, true, null);
                        SkipFirstMenu();
                    }

                }
            }
            else
            {
                if (m_Timer > c_ZoomingTime)
                {
                    return E_State.Finished;
                }
                else
                {
                    float autoTime = m_Timer / c_ZoomingTime;
                    autoTime = Mathf.Sin(autoTime * Mathf.PI * 0.5f);
                    float beforeCarPlacementTime = 1f - autoTime;

                    RtsCamera.ChangeDistance(m_TargetHeight * autoTime + m_StartHeight * beforeCarPlacementTime);

                    m_Timer += timeStepSec;
                    return E_State.Zooming;
                }
            }
            return E_State.FullControl;
     
        }

        public float GetTargetHeight()
        {
            return m_TargetHeight;
        }

        private void DestroyText()
        {
            if (m_MenuBase != null)
            {
                m_MenuBase.Destroy();
                m_MenuBase = null;
            }
        }
    }

    /// <summary>
    /// Seeds stored in RaceInfo with a race result and restored for its replay; only the colour
    /// seed exists.
    /// </summary>
    public struct RandomSeeds
    {
        public int m_Colors;

        public void InitRandom()
        {
            m_Colors = GlobalRandom.GetInstance().GetInt();
        }
    }

    /// <summary>
    /// Holds what a replay needs: the player's ghost record, the race seeds and the state to return
    /// to. The constructor does not set m_ReturnToGameState, so it must be assigned before the
    /// replay is ticked.
    /// </summary>
    public class ReplayData
    {
        public UserStatus.GhostRecord m_UserCarGhostRecord;
        public RandomSeeds m_RandomSeeds;
        public GameStates.State m_ReturnToGameState;

        /// <summary>
        /// Takes the last car in RaceInfo's list as the player's. It builds a ghost record from
        /// that car's config and final time and copies the car's history into it.
        /// </summary>
        public ReplayData(GameEvent.RaceInfo raceInfo)
        {
            Car playerCar = raceInfo.m_Cars[raceInfo.m_Cars.Count - 1];
            float playerTime = playerCar.GetFinalTimeAtGoal();
            m_UserCarGhostRecord = new UserStatus.GhostRecord(playerCar.GetCarPhsIniConfig(), playerTime);
            playerCar.CopyHistory(m_UserCarGhostRecord);

            m_RandomSeeds = raceInfo.m_RandomSeeds;
        }

        /// <summary>
        /// Same record-count test that InitFromGameEvent applies to stored ghosts.
        /// </summary>
        public bool dbgIsValidGhost()
        {
            return m_UserCarGhostRecord.m_Records.Count > m_UserCarGhostRecord.m_ResultTime - 1f;
        }
    }

    /// <summary>
    /// _COUNT is the wrap sentinel for cycling speeds, not a speed.
    /// </summary>
    private enum E_ReplaySpeed
    {
        NORMAL,
        X2,
        X4,
        _COUNT
    }
}
