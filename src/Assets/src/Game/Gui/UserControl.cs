/*
 * Turns player input (touch, mouse buttons or a recorded controls file) into the user car's next
 * planned step, draws the selected target and the next-move shape, and steers the camera. Each
 * frame Update ticks the recordings and advances the shape blend animation. It then runs
 * CheckUserInputRecordPlayback or CheckUserInput, and both of these end in DoRender. A target
 * flows from SelectTarget through OnTargetSelected, which raycasts the path against the track, to
 * MoveCar, which hands the step to the car and reports through the E_StepAllCars ref argument.
 * UpdateCamera, called separately, reads m_RenderedShape as left by DoRender to move the camera
 * and to feed the touch manager.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class UserControl
{
    /// <summary>
    /// Latches a single press for a caller that registered through RegisterForFullScreenPress.
    /// While registered, Update stops normal input and feeds SetState with IsAnyTouch every frame.
    /// </summary>
    public class TouchFeedback
    {
        public TouchFeedback()
        {
        }

        public bool WasPressed()
        {
            return m_WasPressed;
        }

        /// <summary>
        /// Because m_WaitingForRelease starts true, a touch already held at registration is
        /// ignored: SetState(true) keeps waiting, the first SetState(false) ends the wait, and only
        /// a later SetState(true) sets m_WasPressed. The flag is never cleared, so WasPressed stays
        /// true from then on.
        /// </summary>
        public void SetState(bool somethingIsPressed)
        {
            if (m_WaitingForRelease)
            {
                m_WaitingForRelease = somethingIsPressed;
            }
            else
            {
                if (somethingIsPressed)
                    m_WasPressed = true;
            }
        }

        private bool m_WasPressed;
        private bool m_WaitingForRelease = true;
    }

    /// <summary>
    /// Latches the first executed user turn for a caller registered through RegisterToUserTurn;
    /// MoveCar calls Set with the coefficients of the turn it just planned.
    /// </summary>
    public class UserTurnFeedback
    {
        public UserTurnFeedback()
        {
        }

        public bool WasTurnExecuted()
        {
            return m_TurnExecuted;
        }

        public NextMoveShape.S_Coefs GetCoefs()
        {
            return m_TargetCoef;
        }

        /// <summary>
        /// Each later call overwrites the coefficients, so GetCoefs returns those of the most
        /// recent turn while WasTurnExecuted stays true.
        /// </summary>
        public void Set(NextMoveShape.S_Coefs coefs)
        {
            m_TargetCoef = coefs;
            m_TurnExecuted = true;
        }

        private bool m_TurnExecuted;
        private NextMoveShape.S_Coefs m_TargetCoef;
    }

    /// <summary>
    /// Counts undo steps used against a fixed budget; the constructor of UserControl creates it
    /// with a budget of 2, and the remaining count is passed to the car info GUI to drive the undo
    /// button.
    /// </summary>
    class UndoState
    {
        public UndoState(int maxStepsBack)
        {
            m_MaxStepsBack = maxStepsBack;
            m_StepsBackUsed = 0;
        }

        public bool IsPossible()
        {
            return m_StepsBackUsed < m_MaxStepsBack;
        }

        public int GetPossibleUndos()
        {
            return m_MaxStepsBack - m_StepsBackUsed;
        }

        /// <summary>
        /// Increments with no upper check, so any limit on undo presses has to come from the
        /// caller.
        /// </summary>
        public void UndoExecuted() // called only by direct user execution !!!
        {
            m_StepsBackUsed += 1;
        }

        /// <summary>
        /// Each executed turn gives one undo step back, never going below zero. Example with a
        /// budget of 2: two undos leave 0 possible; one executed turn makes 1 possible again.
        /// </summary>
        public void TurnExecuted()
        {
            if (m_StepsBackUsed > 0)
            {
                m_StepsBackUsed -= 1;
            }
        }

        private int m_MaxStepsBack;
        private int m_StepsBackUsed;
    }

    /// <summary>
    /// Builds the font for the turn hint text, picks the target selection camera, loads the target
    /// texture and sets up the auto scroll area. It requires scene objects named
    /// ExternalControlCamera and ExternalControlCameraBackground, each with a Camera component.
    /// </summary>
    public UserControl(TrackHolderVec track, CarsManager carsManager, float nextMoveStepSeconds, GameEventDef.TimeAttackLimits timeAttackLimits)
    {
        m_Track = track;
        m_TimeAttackLimits = timeAttackLimits;
        m_CarsManager = carsManager;

        // Font height is 4.5 % of the screen height, raised to the platform minimum; on a 720
        // pixel high screen that is 32.4 pixels.
        m_FontHeight = c_InfoTextFontScale * Screen.height;
        if (m_FontHeight < ScreenInfo.GetFontMinPixelSize())
            m_FontHeight = ScreenInfo.GetFontMinPixelSize();

        m_Font = FontsManager.GetInstance().GetFont(m_FontHeight, out m_FontScale);

        m_NextMoveStepSeconds = nextMoveStepSeconds;

        m_SelectedTargetValid = false;

        // Only the listed platforms set the selection type; on any other platform the field keeps
        // its default value, and GetCameraForTargetTouchControl returns Camera.main only for the
        // mainCamera type.
        switch (Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsWebPlayer:
            case RuntimePlatform.WindowsEditor:
            {
                m_TargetSelectionType = TouchManager.E_TargetSelectionType.externalArea;
                break;
            }
            case RuntimePlatform.Android:
            {
                m_TargetSelectionType = TouchManager.E_TargetSelectionType.externalArea;
                break;
            }
        }

        // Allows two undo steps before a turn has to be executed to regain one.
        m_UndoState = new UndoState(2);

        m_ExternalControlCameraRender = GameObject.Find("ExternalControlCamera").GetComponent<Camera>();
        m_ExternalControlCameraBackGround = GameObject.Find("ExternalControlCameraBackground").GetComponent<Camera>();

        Shader shader = Shader.Find("texAlphaVertexColorUnlitFixedPipe");
        m_TargetMaterial = new Material(shader);

        m_TargetMaterial.mainTexture = Resources.Load("Textures/Gui/target") as Texture2D;

        InitRectangles();

        // Passing true clears the follow flags so the first camera tick re-seeds its reference
        // positions instead of jumping.
        ApplyCameraUpdateMode(true);

        // The fit rectangle is measured in pixels but its horizontal margins scale with screen
        // height. On 1280 by 720: left 0.17 * 720 = 122.4, top 0.1 * 720 = 72, width 1280 - 0.78 *
        // 720 = 718.4, height 0.8 * 720 = 576.
        float guiLeftRelStart = 0.17f;
        float guiRightRelEnd = 0.61f;
        float guiTopBotAdd = 0.1f;
        float pixelWidth = Screen.width;
        float pixelHeight = Screen.height;
        Rect rectToFit = new Rect(pixelHeight * guiLeftRelStart, pixelHeight * guiTopBotAdd, pixelWidth - pixelHeight * (guiLeftRelStart + guiRightRelEnd), pixelHeight * (1.0f - 2 * guiTopBotAdd));
        m_AutoCameraScroll = new AutoCameraScroll(rectToFit, track);

        // This camera is kept disabled so it never draws; TickCameraUpdateMode copies the main
        // camera into it and moves it to test a camera position before the real camera follows.
        m_GoTargetCamera = new GameObject("AutoScrollHelpCamera");
        m_GoTargetCamera.AddComponent("Camera");
        m_GoTargetCamera.camera.enabled = false;
    }

    private void InitRectangles()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsWebPlayer:
            case RuntimePlatform.WindowsEditor:
            case RuntimePlatform.Android:
            {
                break;
            }
        }
    }

    /// <summary>
    /// Loads a recorded controls file from resources and starts playing it; while
    /// m_ControlsRecPlayback is set, Update routes input through CheckUserInputRecordPlayback
    /// instead of reading the player.
    /// </summary>
    public ControlsRecording StartControlsPlayback(string resourceFilename)
    {
        m_ControlsRecPlayback = new ControlsRecording();
        m_ControlsRecPlayback.LoadFromResources(resourceFilename);
        m_ControlsRecPlayback.ActivatePlayback();

        return m_ControlsRecPlayback;
    }

    /// <summary>
    /// Clears both recording slots, so after this Update returns to plain player input.
    /// </summary>
    public void DestroyControlsPlayback(ref ControlsRecording controlsRec)
    {
        ControlsRecording.Destroy(ref controlsRec);
        m_ControlsRecPlayback = null;
        m_ControlsRecControlGameplay = null;
    }

    /// <summary>
    /// Moves the playback recording into the controlled-gameplay slot. From then on the player
    /// gives the input, but ControlledGameplayTryExecuteNextMove only lets a move through when it
    /// matches the recorded turn. The tick positions the recording at its first turn so its
    /// coefficients can be compared right away.
    /// </summary>
    public void SwitchControlsPlaybackToControlledGameplay(ref ControlsRecording controlsRec)
    {
        controlsRec.SwitchToControlledGameplay();
        m_ControlsRecControlGameplay = m_ControlsRecPlayback;
        m_ControlsRecPlayback = null;

        m_ControlsRecControlGameplay.TickToNextTurnExecution();
    }

    public void EnabledTurnHintInfo(bool enable)
    {
        m_TurnHintInfoEnabled = enable;
    }

    /// <summary>
    /// Only the car info panel keeps animating during pause; no input, recording or camera work
    /// happens here.
    /// </summary>
    public void UpdateWhenGamePaused(float timeSec)
    {
        if (m_InGameCarInfo != null)
        {
            m_InGameCarInfo.TickWhenGamePaused(timeSec);
        }
    }

    /// <summary>
    /// Returned to the caller of Update through a ref argument: no while a full screen press is
    /// awaited, immediatelly after MoveCar planned a step, atVisualNiceRate when the car is
    /// finished, recovering from a crash or missing, and undo after an undo press. In other cases
    /// the caller's value is left as passed in.
    /// </summary>
    public enum E_StepAllCars
    {
        no,
        immediatelly,
        atVisualNiceRate,
        undo
    }

    /// <summary>
    /// Ticks every active recording before input is read, so playback actions and
    /// controlled-gameplay turns are current for this frame's input check.
    /// </summary>
    public void Update(float timeSec, float raceTime, ref E_StepAllCars makeStepOfAllCars)
    {
        CpuProfiler.GetInstance().BeginBlock("UserControl.Update");
        if (main.AllowDebugOptions())
        {
            DbgCheckControlsRecording(timeSec);
        }

        if (m_ControlsRecording != null)
        {
            m_ControlsRecording.Tick(timeSec);
        }
        if (m_ControlsRecPlayback != null)
        {
            m_ControlsRecPlayback.Tick(timeSec);
        }
        if (m_ControlsRecControlGameplay != null)
        {
            m_ControlsRecControlGameplay.Tick(timeSec);
        }

        if (m_NextMoveShapeAnim_Active)
        {
            // The phase grows by 4 per second, so the blend between the previous and current
            // next-move shape lasts 0.25 seconds; at the end the previous shape reference is
            // dropped.
            m_NextMoveShapeAnim_Phase += 4.0f * timeSec;
            if (m_NextMoveShapeAnim_Phase >= 1.0f)
            {
                m_NextMoveShapeAnim_Active = false;
                m_NextMoveShapeAnim_PrevShape = null;
            }
        }

        // A registered full screen press takes over: no target selection or stepping happens until
        // the caller unregisters it.
        if (m_FullScreenPressFeedback == null)
        {
            if (m_ControlsRecPlayback != null)
                CheckUserInputRecordPlayback(ref makeStepOfAllCars);
            else
                CheckUserInput(ref makeStepOfAllCars);
        }
        else
        {
            makeStepOfAllCars = E_StepAllCars.no;
            m_FullScreenPressFeedback.SetState(IsAnyTouch());
        }

        // m_InGameCarInfo is created in SetCar whenever a car is set, so with m_Car present the
        // undo button can be hidden here once the goal is reached.
        if (m_Car != null)
        {
            if (m_Car.IsGoalReached())
            {
                m_InGameCarInfo.ShowUndo(false);
            }
        }

        if (m_InGameCarInfo != null)
        {
            // The outro flag is set while a recording is played back, and the panel follows the
            // replay car when one is being watched.
            bool outro = (m_ControlsRecPlayback != null);
            m_InGameCarInfo.Tick(timeSec, raceTime, m_UndoState.GetPossibleUndos(), outro, GetReplayOrUserCar().GetPos(), m_LastNMSCenterRendered);
        }

        // Both timers are reset in OnTargetSelected; they decide when a target snapshot is taken
        // and whether it is restored when the move is activated.
        m_TimeFromPrevNewTargetPos += timeSec;
        m_StableTargetTime += timeSec;
    }

    /// <summary>
    /// A positive forcedCameraDistance replaces the camera's own Z in autoCameraScroll mode; the
    /// default -1 means none.
    /// </summary>
    public void UpdateCamera(float timeSec, float forcedCameraDistance = -1)
    {
        CpuProfiler.GetInstance().BeginBlock("UserControl.UpdateCamera");
        TickCameraUpdateMode(timeSec, forcedCameraDistance);

        // Runs after the camera has moved so the screen position and scale handed to the touch
        // manager match this frame's view.
        SetInfoToTouchManager();
    }

    /// <summary>
    /// Releases the helper camera, meshes and hint text and disables both external control cameras;
    /// SetCar(null) also destroys the car info panel.
    /// </summary>
    public void Destroy()
    {
        UnityEngine.Object.Destroy(m_GoTargetCamera);
        m_GoTargetCamera = null;

        if (m_SelectedTargetMeshLines != null)
        {
            m_SelectedTargetMeshLines.Destroy();
            m_SelectedTargetMeshLines = null;
        }

        if (m_SelectedTargetMeshTarget != null)
        {
            m_SelectedTargetMeshTarget.Destroy();
            m_SelectedTargetMeshTarget = null;
        }

        if (m_NextMoveShapeMesh != null)
        {
            m_NextMoveShapeMesh.Destroy();
            m_NextMoveShapeMesh = null;
        }

        GameObjectCouple.Destroy(ref m_InfoTextCouple);

        m_ExternalControlCameraRender.enabled = false;
        m_ExternalControlCameraBackGround.enabled = false;

        SetCar(null);

        m_Track = null;
    }

    /// <summary>
    /// Only one listener is held; registering again replaces the previous one, whose object then
    /// stops receiving SetState calls.
    /// </summary>
    public TouchFeedback RegisterForFullScreenPress()
    {
        m_FullScreenPressFeedback = new TouchFeedback();
        return m_FullScreenPressFeedback;
    }

    /// <summary>
    /// Clears both the stored reference and the caller's variable.
    /// </summary>
    public void UnregisterForFullScreenPress(ref TouchFeedback feedback)
    {
        m_FullScreenPressFeedback = null;
        feedback = null;
    }

    public UserTurnFeedback RegisterToUserTurn()
    {
        m_UserTurnFeedback = new UserTurnFeedback();
        return m_UserTurnFeedback;
    }

    public void UnregisterToUserTurn(ref UserTurnFeedback feedback)
    {
        m_UserTurnFeedback = null;
        feedback = null;
    }


    public void OnMyGUI()
    {
        if (m_ControlsRecPlayback != null)
            m_ControlsRecPlayback.OnMyGUI();
        if (m_ControlsRecControlGameplay != null)
            m_ControlsRecControlGameplay.OnMyGUI();
    }

    /// <summary>
    /// Drops any selected target and rebuilds the car info panel with the current remaining undo
    /// count. The camera mode is applied without reset, so follow state that is already running
    /// continues.
    /// </summary>
    public void SetCar(Car car, bool disableUpdateCarsReturn = false)
    {
        m_SelectedTargetValid = false;
        m_Car = car;
        m_DisableUpdateCarsReturn = disableUpdateCarsReturn;
        ApplyCameraUpdateMode(false);

        if (m_InGameCarInfo != null)
        {
            m_InGameCarInfo.Destroy();
            m_InGameCarInfo = null;
        }
        if (car != null)
        {
            m_InGameCarInfo = new InGameCarInfo(car, m_TimeAttackLimits, m_UndoState.GetPossibleUndos(), m_CarsManager);
        }
    }

    public void SetReplayWatchCar(Car car)
    {
        m_ReplayWatchCar = car;
    }

    public float GetNextMoveStepSeconds()
    {
        return m_NextMoveStepSeconds;
    }

    /// <summary>
    /// The speed is the length of the movement vector at the last selected target; it is written
    /// even when the selection is invalid, so only the return value tells whether it applies.
    /// </summary>
    public bool GetSelectedTargetSpeed(out float outSpeed)
    {
        outSpeed = m_TargetMovementAtSelected.magnitude;
        return m_SelectedTargetValid;
    }

    public bool GetJustATapWasExecuted()
    {
        return m_TutorialJustATapWasExecuted;
    }

    /// <summary>
    /// Hands the touch manager the rendered shape's center in screen and world coordinates plus its
    /// on-screen scale. The listener is active only with a selection camera, a car still racing and
    /// a rendered shape; otherwise zero values are sent with the listener inactive.
    /// </summary>
    private void SetInfoToTouchManager()
    {
        Camera cameraForTargetSelection = GetCameraForTargetTouchControl();

        bool userListenerIsActive = false;
        Vector2 screenPos = new Vector2();
        Vector3 worldPos = new Vector3();
        float actualScreenSpaceSize = 0;
        NextMoveShape nms = null;
        if (cameraForTargetSelection != null)
        {
            if (m_Car != null)
            {
                if (!m_Car.IsGoalReached())
                {
                    nms = m_RenderedShape;
                    if (nms != null)
                    {
                        worldPos = nms.GetCenterWorldCoors();
                        screenPos = cameraForTargetSelection.WorldToScreenPoint(worldPos);
                        userListenerIsActive = true;

                        // compute actual screen space sice

                        Vector2 screenPosRight = cameraForTargetSelection.WorldToScreenPoint(worldPos + new Vector3(1, 0, 0));
                        // Pixels per world unit: the distance between the projections of the
                        // center and a point one unit along X. If that point lands 15 pixels away,
                        // the size is 15.
                        actualScreenSpaceSize = Vector2.Distance(screenPosRight, screenPos);
                    }
                }
            }
        }

        TouchManager.GetInstance().SetUserCar(nms, userListenerIsActive, screenPos, worldPos, actualScreenSpaceSize, m_TargetSelectionType, m_ExternalControlCameraRender, m_ExternalControlCameraBackGround);
    }

    /// <summary>
    /// Replays the recorded action for this frame in place of player input. While the car recovers
    /// from a crash, steps are only requested at visual rate and the recording is not read.
    /// </summary>
    void CheckUserInputRecordPlayback(ref E_StepAllCars makeStepOfAllCars)
    {
        if (m_Car.IsAfterCrashRecovery())
        {
            makeStepOfAllCars = E_StepAllCars.atVisualNiceRate;
        }
        else
        {
            ControlsRecording.E_PlaybackAction action = m_ControlsRecPlayback.GetPlaybackCurrentAction();
            switch (action)
            {
                case ControlsRecording.E_PlaybackAction.Nothing:
                    break;
                case ControlsRecording.E_PlaybackAction.TargetSelection:
                {
                    Vector2 screenPos = m_ControlsRecPlayback.GetPlaybackActionTargetSelection();
                    Camera camera = GetCameraForTargetTouchControl();
                    SelectTarget(camera, screenPos);
                    break;
                }
                case ControlsRecording.E_PlaybackAction.TargetInvalid:
                {
                    m_SelectedTargetValid = false;
                    m_ControlsRecPlayback.GetPlaybackActionTargetInvalid();
                    break;
                }
                case ControlsRecording.E_PlaybackAction.TurnExecution:
                {
                    // The recorded turn supplies every target field directly, so MoveCar plans
                    // exactly the recorded step without raycasting again. Setting the scroll
                    // counter to 1 makes the next camera tick recompute the auto scroll.
                    m_ControlsRecPlayback.GetPlaybackActionTurnExecution(out m_TargetPosSelected, out m_TargetPosReached, out m_TargetMovementAtSelected, out m_TargetState, out m_TargetStepTime, out m_TargetCoef, out m_DirAtCollision);
                    MoveCar(ref makeStepOfAllCars);
                    m_DoUpdateAutoCameraScroll = 1;
                    break;
                }
                case ControlsRecording.E_PlaybackAction.UndoExecuted:
                {
                    // Mirrors the player's undo path in CheckUserInput, including the visual press
                    // on the GUI button; 0 delays the camera recompute by one tick because the
                    // counter is incremented before it is tested again.
                    m_InGameCarInfo.GuiUndoForceVisualPress();
                    m_ControlsRecPlayback.GetPlaybackActionUndoExecuted();
                    m_UndoState.UndoExecuted();
                    m_ButtonUndoPressed = false;
                    m_SelectedTargetValid = false;
                    makeStepOfAllCars = E_StepAllCars.undo;
                    m_DoUpdateAutoCameraScroll = 0; // special value
                    break;
                }
            }
        }

        DoRender();
    }

    /// <summary>
    /// Reads one frame of player input. Touch drags update the target continuously and finishing
    /// the touch executes it; with mouse and keyboard, SelectTarget picks a point and ActivateMove
    /// executes it. Undo is taken from the GUI button in both cases. Input is skipped entirely
    /// while the debug module is active or when car updates are disabled by SetCar, but rendering
    /// still happens.
    /// </summary>
    void CheckUserInput(ref E_StepAllCars makeStepOfAllCars)
    {
        m_TutorialJustATapWasExecuted = false;

        if (!DebugControlModule.GetInstance().IsActive() && !m_DisableUpdateCarsReturn)
        {
            Camera cameraForTargetSelection = GetCameraForTargetTouchControl();

            if (cameraForTargetSelection != null)
            {
                if (m_Car != null)
                {
                    if (m_Car.IsGoalReached() || m_Car.IsAfterCrashRecovery())
                    {
                        makeStepOfAllCars = E_StepAllCars.atVisualNiceRate;
                    }
                    else
                    {
                        Vector2 screenPos;
                        // The tap flag is refreshed every frame, reset to false just above, so
                        // GetJustATapWasExecuted reports only the current frame.
                        TouchManager.E_TargetSelection touchManagerState = TouchManager.GetInstance().GetTargetSelectionState(out m_TutorialJustATapWasExecuted);
                        if (TouchManager.GetInstance().IsTouchControlActive())
                        {
                            if (TouchManager.GetInstance().GetTargetSelection(out screenPos))
                            {
                                SelectTarget(cameraForTargetSelection, screenPos);

                                if (m_ControlsRecording != null)
                                {
                                    if (m_ControlsRecording.IsRecordingActive())
                                    {
                                        m_ControlsRecording.TargetSelectionUpdated(screenPos);
                                    }
                                }   

                                // In controlled gameplay the recording is told on every drag
                                // whether the current target already matches the recorded turn.
                                if (m_ControlsRecControlGameplay != null)
                                {
                                    bool isOk = ControllerGameplayTargetIsOk();

                                    m_ControlsRecControlGameplay.SetControlledGameplayTargetOk(isOk ? ControlsRecording.E_ControlledGameplayTarget.ok : ControlsRecording.E_ControlledGameplayTarget.invalid);
                                }
                            }
                            else if (touchManagerState == TouchManager.E_TargetSelection.E_NotStarted)
                            {
                                m_SelectedTargetValid = false;

                                if (m_ControlsRecControlGameplay != null)
                                {
                                    m_ControlsRecControlGameplay.SetControlledGameplayTargetOk(ControlsRecording.E_ControlledGameplayTarget.notSet);
                                }

                                if (m_ControlsRecording != null)
                                {
                                    if (m_ControlsRecording.IsRecordingActive())
                                    {
                                        m_ControlsRecording.TargetSelectionInvalid();
                                    }
                                }

                                m_ButtonUndoPressed = m_InGameCarInfo.GuiUndoPressed(m_UndoState.GetPossibleUndos());
                            }
                        }
                        else
                        {
                            if (Input.GetButtonDown("SelectTarget"))
                            {
                                // A click on the undo button takes priority and does not select a
                                // target at that point.
                                if (m_InGameCarInfo.GuiUndoPressed(m_UndoState.GetPossibleUndos()))
                                {
                                    m_ButtonUndoPressed = true;
                                }
                                else
                                {
                                    SelectTarget(cameraForTargetSelection, Input.mousePosition);
                                }
                            }
                        }

                        bool touchFinished = TouchManager.E_TargetSelection.E_Finished == touchManagerState;
                        if (Input.GetButtonDown("ActivateMove") || touchFinished)
                        {
                            // If a snapshot was taken less than 0.25 seconds ago, the move uses
                            // the snapshot rather than the latest target. Target jitter just
                            // before the finger lifts or the key is pressed then does not change
                            // the executed turn; see OnTargetSelected for how snapshots are made.
                            if (m_StableTargetTime < 0.25f)
                            {
                                m_TargetPosSelected   = m_StableTargetPosSelected;
                                m_TargetPosReached    = m_StableTargetPosReached;
                                m_TargetMovementAtSelected = m_StableTargetMovementAtSelected;
                                m_TargetState         = m_StableTargetState;
                                m_TargetStepTime      = m_StableTargetStepTime;
                                m_TargetCoef          = m_StableTargetCoef;
                                m_DirAtCollision      = m_StableDirAtCollision;
                            }

                            if (m_ControlsRecording != null)
                            {
                                if (m_ControlsRecording.IsRecordingActive())
                                {
                                    m_ControlsRecording.TargetSelectionExecuted(m_TargetPosSelected, m_TargetPosReached, m_TargetMovementAtSelected, m_TargetState, m_TargetStepTime, m_TargetCoef, m_DirAtCollision);
                                }
                            }   

                            // Outside controlled gameplay this is always true; inside it, a
                            // mismatched target blocks the move and the recording is told the
                            // selection failed.
                            bool isMoveOk = ControlledGameplayTryExecuteNextMove();

                            if (isMoveOk)
                            {
                                // MoveCar does nothing when no valid target is selected, so
                                // activating without a target neither steps the cars nor touches
                                // the camera counter.
                                MoveCar(ref makeStepOfAllCars);
                                m_DoUpdateAutoCameraScroll = 1;
                            }
                        }
                        // The undo consumes one step of the budget; the caller performs the actual
                        // rollback after seeing E_StepAllCars.undo.
                        if (m_ButtonUndoPressed)
                        {
                            if (m_ControlsRecording != null)
                            {
                                if (m_ControlsRecording.IsRecordingActive())
                                {
                                    m_ControlsRecording.UndoHasBeenUsed();
                                }
                            }

                            m_UndoState.UndoExecuted();

                            if (m_ControlsRecControlGameplay != null)
                            {
                                m_ControlsRecControlGameplay.ControlledGameplayUndoPressed();
                            }

                            m_ButtonUndoPressed = false;
                            m_SelectedTargetValid = false;
                            makeStepOfAllCars = E_StepAllCars.undo;
                            m_DoUpdateAutoCameraScroll = 0; // special value
                        }
                    }
                }
                else
                {
                    makeStepOfAllCars = E_StepAllCars.atVisualNiceRate;
                }
            }

            if (DebugControlModule.GetInstance().GetState("UnderCursorInfo"))
            {
                DbgRenderMouseOverPosInfo();
            }
        }

        DoRender();
    }

    /// <summary>
    /// Compares the selected coefficients with the recorded turn on both axes, allowing a gap under
    /// 0.3. Example: accel 0.5 against 0.7 passes (0.2), but steer -0.2 against 0.15 fails (0.35).
    /// </summary>
    private bool ControllerGameplayTargetIsOk()
    {
        NextMoveShape.S_Coefs targetActionCoefs = m_ControlsRecControlGameplay.GetPlaybackActionTurnCoefs();
        float maxDelta = 3.0f / 10.0f; // want to have exactly the same, but due to recompression error
        bool isOk = (Mathf.Abs(m_TargetCoef.m_Accel - targetActionCoefs.m_Accel) < maxDelta) && (Mathf.Abs(m_TargetCoef.m_Steer - targetActionCoefs.m_Steer) < maxDelta);

        return isOk;
    }

    /// <summary>
    /// On success the recorded turn overwrites all target fields, so the executed step is the
    /// recorded one even though the player's target was only close. The recording then advances to
    /// its next turn and its target state resets to notSet.
    /// </summary>
    private bool ControlledGameplayTryExecuteNextMove()
    {
        bool isMoveOk = true;

        if (m_ControlsRecControlGameplay != null)
        {
            isMoveOk = ControllerGameplayTargetIsOk();
            if (isMoveOk)
            {
                m_ControlsRecControlGameplay.GetPlaybackActionTurnExecution(out m_TargetPosSelected, out m_TargetPosReached, out m_TargetMovementAtSelected, out m_TargetState, out m_TargetStepTime, out m_TargetCoef, out m_DirAtCollision);
                m_ControlsRecControlGameplay.TickToNextTurnExecution();
                m_ControlsRecControlGameplay.SetControlledGameplayTargetOk(ControlsRecording.E_ControlledGameplayTarget.notSet);
            }
            else
            {
                m_ControlsRecControlGameplay.ControlledGameplaySelectionFailed();
            }
        }

        return isMoveOk;
    }

    public bool GetPausePressed()
    {
        if (m_InGameCarInfo != null)
        {
            return m_InGameCarInfo.GuiPausePressed();
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the selected-target meshes every frame, creating each mesh on first use and
    /// updating it afterwards. The next-move shape mesh is rebuilt only when needed, and the hint
    /// text is destroyed and recreated each frame.
    /// </summary>
    private void DoRender()
    {
        CpuProfiler.GetInstance().BeginBlock("UserControl.DoRender");

        MeshRender.MeshInitData lines        = new MeshRender.MeshInitData();
        MeshRender.MeshInitData selectTarget = new MeshRender.MeshInitData();

        RenderSelectedTarget(lines, selectTarget);

        CpuProfiler.GetInstance().BeginBlock("Update Meshes");
        if (m_SelectedTargetMeshLines == null)
        {
            m_SelectedTargetMeshLines = new MeshRender.Mesh(lines, MeshRender.Mesh.E_Material.Lines, "selectedTarget_Lines", RenderOrderZCoords.c_SelectedTargetLines, MeshRender.E_Layers.Default, null);
        }
        else
        {
            m_SelectedTargetMeshLines.Update(lines);
        }

        if (m_SelectedTargetMeshTarget == null)
        {
            m_SelectedTargetMeshTarget = new MeshRender.Mesh(selectTarget, MeshRender.Mesh.E_Material.Custom, "selectedTarget_Target", RenderOrderZCoords.c_SelectedTargetTarget, MeshRender.E_Layers.Default, m_TargetMaterial);
        }
        else
        {
            m_SelectedTargetMeshTarget.Update(selectTarget);
        }

        // Rebuilding is skipped when the shape center moved by no more than 0.01 world units and
        // no blend is running. The stored center is frozen during the blend so the first frame
        // after it is compared against the pre-blend position.
        NextMoveShape nms = ShouldRenderNextMoveShape();
        if (nms != null)
        {
            // optimalization up|low 
            if (m_NextMoveShapeAnim_Active || (Vector2.Distance(m_LastNMSCenterRendered, nms.GetCenterWorldCoors()) > 0.01f)) 
            {
                CpuProfiler.GetInstance().BeginBlock("Update NMS");

                if (!m_NextMoveShapeAnim_Active)  
                {
                    m_LastNMSCenterRendered = nms.GetCenterWorldCoors();
                }

                lines = new MeshRender.MeshInitData();
                RenderNextMoveShape(lines, m_NextMoveShapeAnim_Active);

                CpuProfiler.GetInstance().BeginBlock("Update mesh");

                if (m_NextMoveShapeMesh == null)
                {
                    m_NextMoveShapeMesh = new MeshRender.Mesh(lines, MeshRender.Mesh.E_Material.Lines, "nextMoveShape", RenderOrderZCoords.c_NextMoveShape, MeshRender.E_Layers.Default, null);
                }
                else
                {
                    m_NextMoveShapeMesh.Update(lines);
                }
            }
        }
        else
        {
            // With no shape to show, the mesh is emptied and the stored center zeroed, so a shape
            // that appears later away from the origin is rebuilt at once.
            if (m_NextMoveShapeMesh != null)
            {
                lines = new MeshRender.MeshInitData();
                m_NextMoveShapeMesh.Update(lines);
                m_LastNMSCenterRendered = new Vector2();
            }
        }

        GameObjectCouple.Destroy(ref m_InfoTextCouple);

        float speed;
        if (m_TurnHintInfoEnabled && (nms != null) && GetSelectedTargetSpeed(out speed))
        {
            Vector3 guiPos = ScreenInfo.SwapInputAndGuiCoord(Camera.main.WorldToScreenPoint(m_SelectedTargetPos));
            Vector3 guiPosWidthHeightRel = new Vector3(guiPos.x / Screen.width, guiPos.y / Screen.height, -100);

            // Each coefficient is mapped to one of three text entries: (1 + c) * 1.49 truncated. A
            // coefficient of -1 gives 0, 0 gives 1.49 and so 1, and 1 gives 2.98 and so 2. The
            // 1.49 factor keeps the top value below 3, so accel uses entries 43 to 45 and steer 46
            // to 48.
            float accelDegree = (1 + m_TargetCoef.m_Accel) * (1.49f);
            float steerDegree = (1 + m_TargetCoef.m_Steer) * (1.49f);
            string info = "  " + TextsDB.Get(43 + (int)accelDegree) + TextsDB.Get(42) + TextsDB.Get(46 + (int)steerDegree) + "  ";
            Vector3 carGuiPos = ScreenInfo.SwapInputAndGuiCoord(Camera.main.WorldToScreenPoint(nms.GetCenterWorldCoors()));
            // When the car is in the left 40 % of the screen, the text is left-anchored at the
            // target, otherwise right-anchored.
            bool horizontalyOutside = carGuiPos.x < 0.4f * Screen.width;
            m_InfoTextCouple = Menu2Helper.GetInstance().CreateText(info, Color.white, m_Font, m_FontScale, m_FontHeight, horizontalyOutside ? TextAlignment.Left : TextAlignment.Right, horizontalyOutside ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, guiPosWidthHeightRel);
        }
    }

    private NextMoveShape ShouldRenderNextMoveShape()
    {
        // render only when not crashed (and not in goal)
        if (m_Car != null)
        {
            // Repeats the conditions checked in RenderNextMoveShape, so DoRender only asks for a
            // rebuild when that method would produce a shape.
            if (!m_Car.IsGoalReached())
            {
                if (!m_Car.IsAIActivated())
                {
                    if (!m_Car.IsAfterCrashRecovery())
                    {
                        return m_Car.GetNextMoveShape(false);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Stores in m_RenderedShape whatever it drew: the blended shape during the animation, the
    /// car's shape otherwise, or null when the car is finished, driven by AI or recovering. Later
    /// target selection, the touch manager and the camera all read that field.
    /// </summary>
    private void RenderNextMoveShape(MeshRender.MeshInitData initData, bool lowerDetails)
    {
        NextMoveShape shape = null;

        if (m_Car != null)
        {
            if (!m_Car.IsGoalReached())
            {
                if (!m_Car.IsAIActivated())
                {
                    if (!m_Car.IsAfterCrashRecovery())
                    {
                        // render only when not crashed (and not in goal)
                        shape = m_Car.GetNextMoveShape(false);
                        if (shape != null)
                        {
                            if (m_NextMoveShapeAnim_Active)
                            {
                                // Eased blend: phase 0 gives 0, 0.5 gives 0.5 and 1 gives 1, with
                                // zero slope at both ends. lowerDetails is true during the blend,
                                // so the interpolated shape is drawn more cheaply.
                                float blend = 0.5f + 0.5f * Mathf.Sin(m_NextMoveShapeAnim_Phase * Mathf.PI - 0.5f * Mathf.PI);
                                CpuProfiler.GetInstance().BeginBlock("NMS interpolation");
                                shape = new NextMoveShape(m_NextMoveShapeAnim_PrevShape, shape, blend);
                            }

                            CpuProfiler.GetInstance().BeginBlock("shape.RenderInside");
                            shape.RenderInside(initData, c_NextMoveShapeColorInside, lowerDetails);
                            CpuProfiler.GetInstance().BeginBlock("shape.RenderBorder");
                            shape.RenderBorder(initData, c_NextMoveShapeColorBorder, 0.3f, lowerDetails);
                        }
                    }
                }
            }
        }
        m_RenderedShape = shape;
    }

    /// <summary>
    /// Converts a screen point into a target for the car's next move. The ray from the camera is
    /// intersected with the plane z = 0, and points in the touch manager's disabled areas are
    /// ignored.
    /// </summary>
    private void SelectTarget(Camera activeCamera, Vector2 screenPos)
    {
        if (!TouchManager.GetInstance().IsInDisabledAreas(screenPos))
        {
            if (m_Car.GetNextMoveShape(false) != null)
            {
                // calc world coor on background plane
                Ray ray = activeCamera.ScreenPointToRay(screenPos);

                Plane p = new Plane(new Vector3(0, 0, 1), 0.0f);
                float enter;

                if (p.Raycast(ray, out enter))
                {
                    Vector2 globalCoor = new Vector2(ray.origin.x + enter * ray.direction.x, ray.origin.y + enter * ray.direction.y);

                    // During the blend the player sees the interpolated shape, not the real one.
                    // Adding the offset between the real and rendered centers keeps a touch at the
                    // same place relative to the visible shape.
                    if (m_NextMoveShapeAnim_Active)
                    {
                        Vector2 diff = m_Car.GetNextMoveShape(false).GetCenterWorldCoors() - m_RenderedShape.GetCenterWorldCoors();
                        globalCoor += diff;
                    }

                    NextMoveShape shape = m_Car.GetNextMoveShape(true);
                    if (shape != null)
                    {
                        Vector2 localInside;
                        Vector2 outside;
                        shape.GetNextMove(globalCoor, out localInside, out outside, out m_TargetCoef);
                        OnTargetSelected(localInside, outside, m_TargetCoef);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks the path from the car's start to the selected target against the track and reports
    /// where and when it ends. targetStepTime is the fraction of the step completed, and finalPos
    /// is where the car stops. With no hit they stay at 1.0 and the selected target.
    /// </summary>
    private E_RaycastResult TestRaycastOnCircle(out Vector2 finalPos, out float targetStepTime, ref Vector2 dirAtCollision)
    {
        E_RaycastResult result = E_RaycastResult._InvalidValue;

        finalPos = m_SelectedTargetPos;
        targetStepTime = 1.0f;

        const E_RaycastFilter raycastType = E_RaycastFilter.forUser;
        CircleMove circleMove = new CircleMove();

        if (circleMove.Init(m_Car.GetNextMoveShape(false).GetCarStartPos(), m_Car.GetNextMoveShape(false).GetCarStartMoveDir().normalized, m_SelectedTargetPos, m_TargetMovementAtSelected.normalized, 1000.0f))
        {
            // we curve to validate
            Vector2 prevPos = m_Car.GetNextMoveShape(false).GetCarStartPos();
            // On a curved path the arc is sampled at 0.1, 0.2, ... 0.9, and a last segment runs to
            // the exact target. Each segment is raycast, and the first obstacle or goal stops the
            // walk. Example: a hit 30 % along the segment ending at step 0.5 gives 0.4 + 0.1 * 0.3
            // = 0.43.
            float stepstep = 0.1f;
            float step = stepstep;
            bool execLast = true;
            while ((step < 0.95f) || execLast)
            {
                Vector2 pos;
                if (step < 0.95f)
                {
                    circleMove.Get(step, out pos);
                }
                else
                {
                    execLast = false;
                    pos = m_SelectedTargetPos;
                }
                Vector2 dir = pos - prevPos;
                Ray ray = new Ray(prevPos, dir);
                float maxLen = dir.magnitude;
                // After the call maxLen is used as the distance travelled along the segment before
                // the hit, which is why it is divided by the full segment length.
                result = m_Track.Raycast(ray, ref maxLen, m_Car.GetCheckpointToReachIdIncludingPlannedPath(), raycastType);
                switch (result)
                {
                    case E_RaycastResult.ObstacleCollision:
                    case E_RaycastResult.GoalReached:
                    {
                        targetStepTime = step - stepstep + stepstep * (maxLen / dir.magnitude);
                        finalPos = prevPos + maxLen * dir.normalized;
                        dirAtCollision = dir;
                        return result;
                    }
                    default:
                    {
                        prevPos = pos;
                        step += stepstep;
                        break;
                    }
                }
            }
        }
        else
        {
            // we are straight
            Vector2 prevPos = m_Car.GetNextMoveShape(false).GetCarStartPos();
            // When the circle cannot be set up, a single straight ray is used. Example: a hit
            // after 6 of 10 units gives a step time of 0.6, and the stop point lies 6 units along
            // the line.
            Vector2 dir = m_SelectedTargetPos - prevPos;
            dirAtCollision = dir;

            Ray ray = new Ray(prevPos, dir);
            float maxLen = dir.magnitude;
            result = m_Track.Raycast(ray, ref maxLen, m_Car.GetCheckpointToReachIdIncludingPlannedPath(), raycastType);

            targetStepTime = maxLen / dir.magnitude;
            finalPos = prevPos + maxLen * dir.normalized;
        }

        return result;
    }

    /// <summary>
    /// Stores a new target and classifies its path with TestRaycastOnCircle. When more than 0.25
    /// seconds passed since the previous target, the previous target is saved as a snapshot first.
    /// If the new coefficients are within 0.03 of the snapshot, the snapshot is refreshed to the
    /// new target; otherwise it stays as it was.
    /// </summary>
    private void OnTargetSelected(Vector2 targetInside, Vector2 nextMovementDir, NextMoveShape.S_Coefs coefs)
    {
        if (m_TimeFromPrevNewTargetPos > 0.25f)
        {
            // safety save, but only valid positions
            m_StableTargetPosSelected = m_TargetPosSelected;
            m_StableTargetPosReached = m_TargetPosReached;
            m_StableTargetMovementAtSelected = m_TargetMovementAtSelected;
            m_StableTargetState = m_TargetState;
            m_StableTargetStepTime = m_TargetStepTime;
            m_StableTargetCoef = m_TargetCoef;
            m_StableDirAtCollision = m_DirAtCollision;
            m_StableTargetTime = 0;
        } 

        m_TimeFromPrevNewTargetPos = 0;

        m_SelectedTargetPos = targetInside;
        m_TargetCoef = coefs;

        m_SelectedTargetValid = true;
        m_TargetMovementAtSelected = nextMovementDir;

        // Both position fields start from the selected point; m_TargetPosReached is then cut short
        // by the raycast when the path hits something.
        m_TargetPosSelected = m_SelectedTargetPos;
        E_RaycastResult raycastResult = TestRaycastOnCircle(out m_TargetPosReached, out m_TargetStepTime, ref m_DirAtCollision);
        // Results not listed here leave m_TargetState as it was.
        switch (raycastResult)
        {
            case E_RaycastResult.NoCollision:
            {
                m_TargetState = Pathfinding.E_ResultState.NoCollision;
                break;
            }
            case E_RaycastResult.ObstacleCollision:
            {
                m_TargetState = Pathfinding.E_ResultState.Collision;
                break;
            }
            case E_RaycastResult.GoalReached:
            {
                m_TargetState = Pathfinding.E_ResultState.Goal;
                break;
            }
        }

        // save targetSelection only for "fresh" targets
        if ((Mathf.Abs(m_StableTargetCoef.m_Accel - m_TargetCoef.m_Accel) < 0.03f) &&
            (Mathf.Abs(m_StableTargetCoef.m_Steer - m_TargetCoef.m_Steer) < 0.03f))
        {
            // Coefficients within 0.03 of the snapshot on both axes count as the same target, so
            // the snapshot follows small adjustments and its timer restarts.
            m_StableTargetPosSelected = m_TargetPosSelected;
            m_StableTargetPosReached = m_TargetPosReached;
            m_StableTargetMovementAtSelected = m_TargetMovementAtSelected;
            m_StableTargetState = m_TargetState;
            m_StableTargetStepTime = m_TargetStepTime;
            m_StableTargetCoef = m_TargetCoef;
            m_StableDirAtCollision = m_DirAtCollision;
            m_StableTargetTime = 0;
        }
    }

    /// <summary>
    /// Fills the line and target meshes for the selected target and returns whether one was drawn.
    /// The path is green when clear, red when it hits an obstacle and yellow when it reaches the
    /// goal. An open path also shows a yellow movement line beyond the target, which turns red
    /// after any obstacle.
    /// </summary>
    private bool RenderSelectedTarget(MeshRender.MeshInitData initData, MeshRender.MeshInitData initDataTarget)
    {
        if (m_SelectedTargetValid)
        {
            CpuProfiler.GetInstance().BeginBlock("RenderSelectedTarget");

            float lineAlpha = 0.6f;
            Color lineColorPath      = new Color(Color.green.r, Color.green.g, Color.green.b, lineAlpha);
            Color lineColorBroken    = new Color(Color.red.r, Color.red.g, Color.red.b, lineAlpha);
            Color lineColorNoCollision = new Color(Color.yellow.r, Color.yellow.g, Color.yellow.b, lineAlpha);

            // The target square is 1.2 units wide, aligned with the car's start direction; dirY is
            // that direction turned by a right angle.
            const float rectSize = 1.2f;
            Vector3 dirX = rectSize * Vector3.Normalize(m_Car.GetNextMoveShape(false).GetCarStartMoveDir());
            Vector3 dirY = new Vector3(dirX.y, -dirX.x, 0);
            float lineThickness = 1.0f;

            switch (m_TargetState)
            {
                case (Pathfinding.E_ResultState.NoCollision):
                {
                    Vector2 extendedTarget = new Vector2(m_SelectedTargetPos.x, m_SelectedTargetPos.y) + new Vector2(m_TargetMovementAtSelected.x, m_TargetMovementAtSelected.y);
                    Vector2 dir = m_TargetMovementAtSelected ;
                    Ray ray = new Ray(m_SelectedTargetPos, dir);
                    float maxLen = dir.magnitude;
                    E_RaycastResult result = m_Track.Raycast(ray, ref maxLen, m_Car.GetCheckpointToReachIdIncludingPlannedPath(), E_RaycastFilter.forUser);
                    if (result == E_RaycastResult.ObstacleCollision)
                    {
                        // The hit length becomes a fraction of the movement vector, so the yellow
                        // part ends at the obstacle and the red part continues to the extended
                        // target.
                        maxLen /= dir.magnitude;
                        initData.AddPrimitive(new MeshRender.LineDef(m_SelectedTargetPos, m_SelectedTargetPos + dir * maxLen, lineThickness, lineColorNoCollision));

                        initData.AddPrimitive(new MeshRender.LineDef(m_SelectedTargetPos + dir * maxLen, extendedTarget, lineThickness, lineColorBroken));
                    }
                    else
                    {
                        initData.AddPrimitive(new MeshRender.LineDef(m_SelectedTargetPos, extendedTarget, lineThickness, lineColorNoCollision));
                    }

                    break;
                }
                case (Pathfinding.E_ResultState.Collision):
                {
                    lineColorPath = lineColorBroken;

                    Vector3 pos3 = m_TargetPosReached;
                    // A colliding path gets an extra marker where the car stops, in addition to
                    // the one at the selected point.
                    initDataTarget.AddPrimitive(new MeshRender.Rectangle(pos3, dirX, dirY, 0, 0, 1.0f, 1.0f, lineColorPath));
                    break;
                }
                case (Pathfinding.E_ResultState.Goal):
                {
                    lineColorPath = lineColorNoCollision;
                    break;
                }
            }

            CircleMove circleMove = new CircleMove();
            if (circleMove.Init(m_Car.GetNextMoveShape(false).GetCarStartPos(), m_Car.GetNextMoveShape(false).GetCarStartMoveDir().normalized, m_SelectedTargetPos, m_TargetMovementAtSelected.normalized, 1000.0f))
            {
                // Eleven points (start, nine arc samples, target) make ten segments, and the
                // beginEnd line type takes two colors per segment, hence twenty.
                int lineCount = 10;
                List<Vector3> points = new List<Vector3>(lineCount + 1);
                List<Color> colors = new List<Color>(lineCount * 2);

                points.Add(m_Car.GetNextMoveShape(false).GetCarStartPos());
                for (float f = 0.1f; f < 0.95f; f += 0.1f)
                {
                    Vector2 pos;
                    circleMove.Get(f, out pos);
                    points.Add(pos);
                }
                points.Add(m_SelectedTargetPos);

                for (int i = 0; i < 2 * lineCount; ++i)
                {
                    colors.Add(lineColorPath);
                }

                initData.AddPrimitive(new MeshRender.LinesDef(points, colors, lineThickness, false, MeshRender.LinesDef.E_LineType.beginEnd, 1.0f, false));
            }
            else
            {
                initData.AddPrimitive(new MeshRender.LineDef(m_Car.GetNextMoveShape(false).GetCarStartPos(), m_SelectedTargetPos, lineThickness, lineColorPath));
            }

            // The marker at the selected point uses the path color at full opacity.
            initDataTarget.AddPrimitive(new MeshRender.Rectangle(m_SelectedTargetPos, dirX, dirY, 0, 0, 1.0f, 1.0f, new Color(lineColorPath.r, lineColorPath.g, lineColorPath.b, 1.0f)));
        }

        return m_SelectedTargetValid;
    }

    /// <summary>
    /// Plans the selected target as the car's next step and starts the shape blend from the shape
    /// held before this call. It gives back one undo step and reports the turn to a registered
    /// feedback listener. Without a valid target nothing happens, so repeated activation cannot
    /// plan the same target twice.
    /// </summary>
    private void MoveCar(ref E_StepAllCars makeStepOfAllCars)
    {
        // move car
        if (m_SelectedTargetValid)
        {
            CpuProfiler.GetInstance().BeginBlock("UserControl.MoveCar");
            m_UndoState.TurnExecuted();

            m_SelectedTargetValid = false;
            m_Car.SetNextPlannedStep(m_TargetPosSelected, m_TargetPosReached, m_TargetMovementAtSelected, m_TargetState, m_TargetStepTime, m_TargetCoef, m_DirAtCollision);
            makeStepOfAllCars = E_StepAllCars.immediatelly;

            m_NextMoveShapeAnim_PrevShape = m_Car.GetNextMoveShape(false);
            m_NextMoveShapeAnim_Active = true;
            m_NextMoveShapeAnim_Phase = 0.0f;

            if (m_UserTurnFeedback != null)
            {
                m_UserTurnFeedback.Set(m_TargetCoef);
            }
        }
    }

    /// <summary>
    /// Counts a mouse press only in the frame it starts, but a touch for as long as it is held.
    /// </summary>
    private bool IsAnyTouch()
    {
        if (Input.GetMouseButtonDown(0))
        {
            return true;
        }

        return (TouchManager.GetTouchesCount() > 0);
    }

    private void DbgRenderMouseOverPosInfo()
    {
    }

    /// <summary>
    /// Only the mainCamera selection type uses the main camera; every other type converts touches
    /// through the external control camera.
    /// </summary>
    private Camera GetCameraForTargetTouchControl()
    {
        if (m_TargetSelectionType == TouchManager.E_TargetSelectionType.mainCamera)
        {
            return Camera.main;
        }
        else
        {
            return m_ExternalControlCameraRender;
        }
    }

    /// <summary>
    /// Cycles through the modes in declaration order and wraps from the end back to passive,
    /// skipping the leading sentinel.
    /// </summary>
    private void SwitchToNextCameraUpdateMode()
    {
        m_CameraUpdateMode += 1;
        if (m_CameraUpdateMode == E_CameraUpdateMode._lastInvalid)
        {
            m_CameraUpdateMode = E_CameraUpdateMode.passive;
        }
        ApplyCameraUpdateMode(true);
    }

    /// <summary>
    /// Only carFollow passes the car to RtsCamera; every other mode passes null. Leaving strict or
    /// string follow turns the other follow off, and reset also clears the current mode's flag, so
    /// its next tick only records a reference point.
    /// </summary>
    private void ApplyCameraUpdateMode(bool reset)
    {
        Car userControlledCar = null;

        // reset states
        switch (m_CameraUpdateMode)
        {
            case E_CameraUpdateMode.carFollow:
            {
                userControlledCar = m_Car;
                break;
            }
            case E_CameraUpdateMode.strictNMS:
            {
                m_CameraUpdate_StringFollowActive = false;
                if (reset)
                {
                    m_CameraUpdate_StrictFollowActive = false;
                }
                break;
            }
            case E_CameraUpdateMode.stringFollowNMS:
            case E_CameraUpdateMode.stringFollowCar:
            case E_CameraUpdateMode.autoCameraScroll:
            {
                m_CameraUpdate_StrictFollowActive = false;
                if (reset)
                {
                    m_CameraUpdate_StringFollowActive = false;
                }
                break;
            }
        }

        RtsCamera.SetUserCarToFollow(userControlledCar);
    }

    private void DbgCheckControlsRecording(float timeStepSec)
    {
        // The R key starts a recording, and a second press saves it to controls.dat in the
        // persistent data folder and drops it. The T key loads that file and plays it back, or
        // stops a running playback.
        if (Input.GetKeyDown("r"))
        {
            if (m_ControlsRecording == null)
            {
                m_ControlsRecording = new ControlsRecording();
                m_ControlsRecording.ActivateRecording();
            }
            else
            {
                m_ControlsRecording.Save(Application.persistentDataPath + "/controls.dat");
                ControlsRecording.Destroy(ref m_ControlsRecording);
            }
        }
        if (Input.GetKeyDown("t"))
        {
            if (m_ControlsRecPlayback == null)
            {
                m_ControlsRecPlayback = new ControlsRecording();
                m_ControlsRecPlayback.Load(Application.persistentDataPath + "/controls.dat");
                m_ControlsRecPlayback.ActivatePlayback();
            }
            else
            {
                ControlsRecording.Destroy(ref m_ControlsRecPlayback);
            }
        }
    }

    /// <summary>
    /// Moves the camera according to the current mode. strictNMS applies the exact motion of the
    /// rendered shape. The string modes and autoCameraScroll only pick a destination point, and the
    /// shared follow code at the end moves toward it smoothly.
    /// </summary>
    private void TickCameraUpdateMode(float timeStepSec, float forcedCameraDistance = -1)
    {
        bool continueExec = false;
        Vector2 dst = new Vector2();
        switch (m_CameraUpdateMode)
        {
            case E_CameraUpdateMode.strictNMS:
            {
                // The first tick after activation only records the position, so the camera follows
                // later motion without jumping to the shape.
                Vector2 pos = m_RenderedShape.GetCenterWorldCoors();
                if (m_CameraUpdate_StrictFollowActive)
                {
                    Vector2 diff = pos - m_CameraUpdate_StrictFollowPrevPos;
                    RtsCamera.Move(diff);
                }
                else
                {
                    m_CameraUpdate_StrictFollowActive = true;
                }
                m_CameraUpdate_StrictFollowPrevPos = pos;

                break;
            }
            case E_CameraUpdateMode.stringFollowNMS:
            {
                if (m_RenderedShape != null)
                {
                    continueExec = true;
                    dst = m_RenderedShape.GetCenterWorldCoors();
                }
                break;
            }
            case E_CameraUpdateMode.stringFollowCar:
            {
                if (m_Car != null)
                {
                    continueExec = true;
                    dst = m_Car.GetRenderPos();
                }

                break;
            }
            case E_CameraUpdateMode.autoCameraScroll:
            {
                Car carToFollow = GetReplayOrUserCar();
                if (carToFollow != null)
                {
                    // A forced distance or a watched replay car keeps scrolling even when the car
                    // has no next-move shape.
                    if ((carToFollow.GetNextMoveShape(false) != null) || (forcedCameraDistance > 0) || (m_ReplayWatchCar != null))
                    {
                        float actualCameraZ = forcedCameraDistance > 0 ? forcedCameraDistance : Camera.main.transform.position.z;
                        // A Z change not made by this code sets the counter to at most 1, which
                        // forces a recompute. A forced distance sets it to 0 instead, so the
                        // recompute waits one tick.
                        if (actualCameraZ != m_AutoCameraScroll_LastCameraZ)
                        {
                            m_DoUpdateAutoCameraScroll = MathUtils.ClampToMax(m_DoUpdateAutoCameraScroll, 1);
                            m_AutoCameraScroll_LastCameraZ = actualCameraZ;
                            if (forcedCameraDistance > 0)
                            {
                                m_DoUpdateAutoCameraScroll = 0;
                            }
                        }
                        // The recompute runs when the counter is exactly 1, or on every tick while
                        // a replay car is watched. The counter is incremented at the end of each
                        // tick, so a 1 set after a move triggers one recompute and a 0 set after
                        // an undo triggers it one tick later.
                        if ((m_DoUpdateAutoCameraScroll == 1) || (m_ReplayWatchCar != null))
                        {
                            m_GoTargetCamera.camera.CopyFrom(Camera.main);

                            if (forcedCameraDistance <= 0)
                            {
                                // Above a speed of 25, the camera pulls back by 1 + (speed -
                                // 25)^1.2 / 80, capped at 1.8. Speed 45 gives 1 + 20^1.2 / 80,
                                // about 1.455; speed 57 gives 1 + 64 / 80 = 1.8.
                                const float c_CameraSlowDownSpeedThreshold  = 25.0f;
                                const float c_CameraSlowDownDelta = 80.0f;
                                NextMoveShape shape = carToFollow.GetNextMoveShape(false);
                                float speed = shape != null ? shape.GetCarStartMoveDir().magnitude : carToFollow.GetCurrentSpeed();
                                float cameraDistMovementSpeed = MathUtils.ClampToMin(speed - c_CameraSlowDownSpeedThreshold, 0);
                                
                                m_AutoCameraWantedCameraDistMult = 1 + Mathf.Pow(cameraDistMovementSpeed, 1.2f) / c_CameraSlowDownDelta;

                                if (m_AutoCameraWantedCameraDistMult > 1.8f)
                                    m_AutoCameraWantedCameraDistMult = 1.8f;
                            }
                            else
                            {
                                m_AutoCameraWantedCameraDistMult = 1;
                                m_AutoCameraCurrentCameraDistMult = 1;
                            }

                            // The helper camera is moved by the still-pending follow offset and
                            // zoomed by the wanted/current ratio, so AutoCameraScroll tests where
                            // the main camera will end up.
                            Vector3 targetCameraPos = m_GoTargetCamera.camera.transform.position + MathUtils.Vector2to3(m_CameraUpdate_StringFollowToMove);
                            targetCameraPos.z = actualCameraZ * m_AutoCameraWantedCameraDistMult / m_AutoCameraCurrentCameraDistMult;
                            m_GoTargetCamera.camera.transform.position = targetCameraPos;

                            Vector2 centerScreenChange = m_AutoCameraScroll.Execute(m_GoTargetCamera.camera, carToFollow);
                            m_AutoCameraScroll_CenterScreenFollowTarget += centerScreenChange;
                        }

                        // Each tick closes 1/(0.4 / timeStep) of the gap between the current and
                        // wanted multiplier. At 0.02 seconds per tick that is 5 % of the gap. The
                        // clamps stop overshoot when a tick is longer than 0.4 seconds.
                        if (Mathf.Abs(m_AutoCameraWantedCameraDistMult - m_AutoCameraCurrentCameraDistMult) > 0.001f)
                        {
                            float prevDistMult = m_AutoCameraCurrentCameraDistMult;
                            const float stepCountMinimal = 0.4f;
                            float stepCount = stepCountMinimal / timeStepSec;
                            float deltaStep = (m_AutoCameraWantedCameraDistMult - m_AutoCameraCurrentCameraDistMult) / stepCount;
                            if (m_AutoCameraWantedCameraDistMult > m_AutoCameraCurrentCameraDistMult)
                            {
                                m_AutoCameraCurrentCameraDistMult += deltaStep;
                                if (m_AutoCameraCurrentCameraDistMult > m_AutoCameraWantedCameraDistMult)
                                {
                                    m_AutoCameraCurrentCameraDistMult = m_AutoCameraWantedCameraDistMult;
                                }
                            }
                            else
                            {
                                m_AutoCameraCurrentCameraDistMult += deltaStep;
                                if (m_AutoCameraCurrentCameraDistMult < m_AutoCameraWantedCameraDistMult)
                                {
                                    m_AutoCameraCurrentCameraDistMult = m_AutoCameraWantedCameraDistMult;
                                }
                            }

                            // Scaling Z by the ratio of new to previous multiplier keeps the
                            // camera distance in step with the multiplier. Recording the new Z
                            // stops the next tick from treating this zoom as a change from
                            // elsewhere.
                            Camera.main.transform.position = new Vector3(Camera.main.transform.position.x, Camera.main.transform.position.y, m_AutoCameraCurrentCameraDistMult * Camera.main.transform.position.z / prevDistMult);
                            m_AutoCameraScroll_LastCameraZ = Camera.main.transform.position.z;
                        }

                        m_AutoCameraScroll.Render();
                        m_DoUpdateAutoCameraScroll += 1;
                        continueExec = true;

                        dst = m_AutoCameraScroll_CenterScreenFollowTarget;
                    }
                }
                break;
            }
        }

        // Movement of the destination since the last tick is added to a pending offset. Each tick
        // the camera moves by a timeStep / 0.4 share of it, about 5 % at 0.02 seconds per tick.
        // The first tick only records the destination and clears the offset.
        if (continueExec)
        {
            if (m_CameraUpdate_StringFollowActive)
            {
                m_CameraUpdate_StringFollowToMove += (dst - m_CameraUpdate_StringFollowPrevPos);
            }
            else
            {
                m_CameraUpdate_StringFollowActive = true;
                m_CameraUpdate_StringFollowToMove = new Vector2();
            }
            m_CameraUpdate_StringFollowPrevPos = dst;

            // in Meters/Second
            float stepsCount = c_CameraUpdate_StringFollow_TimeLimit / timeStepSec;
            Vector2 cameraMove = m_CameraUpdate_StringFollowToMove / stepsCount;
            float cameraMoveSize = cameraMove.magnitude;
            float curSpeed = cameraMoveSize / timeStepSec;
            float maxSpeedChange = c_CameraUpdate_StringFollowMaxAccPerSecond * timeStepSec;
            // The speed increase per tick is limited to 100000 * timeStep. When it is exceeded,
            // the move is scaled down to the allowed speed and the rest stays pending.
            if (curSpeed > m_CameraUpdate_StringFollowPrevMoveSpeed + maxSpeedChange)
            {
                float maxSpeed = (m_CameraUpdate_StringFollowPrevMoveSpeed + maxSpeedChange);
                cameraMove *= (timeStepSec * maxSpeed) / cameraMoveSize;
                cameraMoveSize = cameraMove.magnitude;
                curSpeed = cameraMoveSize / timeStepSec;
            }
            m_CameraUpdate_StringFollowPrevMoveSpeed = curSpeed;

            m_CameraUpdate_StringFollowToMove -= cameraMove;

            RtsCamera.Move(cameraMove);
        }
    }

    Car GetReplayOrUserCar()
    {
        return m_ReplayWatchCar != null ? m_ReplayWatchCar : m_Car;
    }

    /// <summary>
    /// The first and last members only bound the cycle in SwitchToNextCameraUpdateMode and are not
    /// modes themselves.
    /// </summary>
    enum E_CameraUpdateMode
    {
        _firstBeforeValid = 0,

        passive,
        carFollow,
        strictNMS,
        stringFollowNMS,
        stringFollowCar,
        autoCameraScroll,

        _lastInvalid
    }

    const float c_CameraUpdate_StringFollow_TimeLimit = 0.4f;
    const float c_CameraUpdate_StringFollowMaxAccPerSecond = 100000.0f;
    const float c_InfoTextFontScale = 0.045f;

    /// <summary>
    /// Auto scroll is the starting mode.
    /// </summary>
    E_CameraUpdateMode m_CameraUpdateMode = E_CameraUpdateMode.autoCameraScroll;

    /// <summary>
    /// Sum of the center shifts returned by AutoCameraScroll; in autoCameraScroll mode it is the
    /// destination for the follow code.
    /// </summary>
    Vector2 m_AutoCameraScroll_CenterScreenFollowTarget = new Vector2(0, 0);
    int m_DoUpdateAutoCameraScroll = -2; // 1 = yes, -2 default, -1 something else important

    /// <summary>
    /// The wanted multiplier is set on each recompute and the current one eases toward it; their
    /// ratio scales the camera Z.
    /// </summary>
    float m_AutoCameraWantedCameraDistMult = 1.0f;
    float m_AutoCameraCurrentCameraDistMult = 1.0f;
    /// <summary>
    /// Last Z seen or set by this code, compared each tick to detect zoom changes made elsewhere.
    /// </summary>
    float m_AutoCameraScroll_LastCameraZ;
    Material m_TargetMaterial;

    TrackHolderVec m_Track;
    readonly CarsManager m_CarsManager;

    // car-specific
    Car m_Car;
    /// <summary>
    /// When set, camera scrolling and the car info panel use this car instead of m_Car.
    /// </summary>
    Car m_ReplayWatchCar;
    GameEventDef.TimeAttackLimits m_TimeAttackLimits;

    // touch-specific
    bool m_SelectedTargetValid;
    /// <summary>
    /// Point inside the next-move shape where the player aimed; the target square and path lines
    /// are drawn to it.
    /// </summary>
    Vector2 m_SelectedTargetPos;

    /// <summary>
    /// Full description of the planned step, filled by OnTargetSelected or by a recording and
    /// passed unchanged to Car.SetNextPlannedStep. m_TargetStepTime is the fraction of the step
    /// completed before a hit.
    /// </summary>
    Pathfinding.E_ResultState m_TargetState;
    Vector2 m_TargetPosReached;
    Vector2 m_TargetPosSelected;
    Vector2 m_TargetMovementAtSelected;
    Vector2 m_DirAtCollision;
    float m_TargetStepTime;
    NextMoveShape.S_Coefs m_TargetCoef;

    TouchManager.E_TargetSelectionType m_TargetSelectionType;

    // button-specific
    bool m_ButtonUndoPressed;

    // timers
    float m_NextMoveStepSeconds;

    // rendering
    MeshRender.Mesh m_SelectedTargetMeshLines;
    /// <summary>
    /// Created on the first DoRender and updated afterwards; Destroy releases them.
    /// </summary>
    MeshRender.Mesh m_SelectedTargetMeshTarget;
    MeshRender.Mesh m_NextMoveShapeMesh;

    // rendering - nextMoveShape anim
    NextMoveShape m_NextMoveShapeAnim_PrevShape;
    /// <summary>
    /// The blend runs from the shape held at the last MoveCar to the car's current shape while the
    /// phase goes from 0 to 1.
    /// </summary>
    bool m_NextMoveShapeAnim_Active;
    float m_NextMoveShapeAnim_Phase;

    // rendering - nextMoveShape Adjustements
    NextMoveShape m_RenderedShape; // null if not rendered, can be temp goal circle
    /// <summary>
    /// Shape center at the last mesh rebuild; also passed to the car info panel.
    /// </summary>
    Vector2 m_LastNMSCenterRendered = new Vector2();
    /// <summary>
    /// Instance fields despite the constant-style prefix: white border and translucent light grey
    /// fill for the next-move shape.
    /// </summary>
    Color c_NextMoveShapeColorBorder = new Color(1, 1, 1);
    Color c_NextMoveShapeColorInside = new Color(0.8f, 0.8f, 0.8f, 0.7f);

    /// <summary>
    /// Set by the first tick of the strict mode; cleared by ApplyCameraUpdateMode to force a
    /// re-seed.
    /// </summary>
    bool m_CameraUpdate_StrictFollowActive;
    Vector2 m_CameraUpdate_StrictFollowPrevPos;

    /// <summary>
    /// State of the smooth follow: last destination, offset still to be travelled and last applied
    /// speed in units per second.
    /// </summary>
    bool m_CameraUpdate_StringFollowActive;
    Vector2 m_CameraUpdate_StringFollowPrevPos;
    Vector2 m_CameraUpdate_StringFollowToMove;
    float m_CameraUpdate_StringFollowPrevMoveSpeed;

    Camera m_ExternalControlCameraRender;
    Camera m_ExternalControlCameraBackGround;

    /// <summary>
    /// Set up with the pixel rectangle from the constructor; it shifts the view so the followed car
    /// stays inside that area.
    /// </summary>
    AutoCameraScroll m_AutoCameraScroll;

    GameObject m_GoTargetCamera;

    TouchFeedback m_FullScreenPressFeedback;
    /// <summary>
    /// At most one listener of each kind is held, and the only reference is kept here.
    /// </summary>
    UserTurnFeedback m_UserTurnFeedback;

    InGameCarInfo m_InGameCarInfo;

    /// <summary>
    /// Shared by both input paths and recreated only with UserControl, so the undo budget carries
    /// over when SetCar changes cars.
    /// </summary>
    UndoState m_UndoState;

    // safe recursion control (for enableMovements after undo)
    bool m_DisableUpdateCarsReturn;

    // target selection recovery

    float m_TimeFromPrevNewTargetPos; // small targets constant change recovery

    /// <summary>
    /// Target snapshot used when a move is activated within 0.25 seconds of it being taken; filled
    /// only in OnTargetSelected.
    /// </summary>
    float m_StableTargetTime; // time since last "stableposition change"
    Vector2 m_StableTargetPosSelected;
    Vector2 m_StableTargetPosReached;
    Vector2 m_StableTargetMovementAtSelected;
    Pathfinding.E_ResultState m_StableTargetState;
    float m_StableTargetStepTime;
    NextMoveShape.S_Coefs m_StableTargetCoef;
    Vector2 m_StableDirAtCollision;

    // debugs
    ControlsRecording m_ControlsRecording;
    /// <summary>
    /// Three separate roles: a recording being written, a recording driving the car, and a
    /// recording that checks the player's moves. Update ticks each one that is set.
    /// </summary>
    ControlsRecording m_ControlsRecPlayback;
    ControlsRecording m_ControlsRecControlGameplay;
    bool m_TutorialJustATapWasExecuted;

    GameObjectCouple m_InfoTextCouple;

    // Text for controls near target
    Vector2 m_FontScale;
    /// <summary>
    /// Computed once in the constructor from the screen height and reused for the turn hint text
    /// each frame.
    /// </summary>
    float m_FontHeight;
    Font m_Font;

    /// <summary>
    /// When false, DoRender creates no hint text.
    /// </summary>
    bool m_TurnHintInfoEnabled;
}
