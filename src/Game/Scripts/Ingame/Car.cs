/*
 * Simulates and draws one race car that moves in discrete one-second steps on a track. Steps come
 * from a queue of planned positions, which AI pathfinding, a recorded trajectory, a ghost
 * recording or the user through SetNextPlannedStep fills. DoPlannedStep dequeues one entry, and
 * ExecutePlannedPos at once commits the new logical position, the history entry and the checkpoint
 * progress. Tick then animates the render position from the previous spot over one unit of
 * movement time. The history list feeds undo, trajectory export and the trail mesh. For a manually
 * driven user car, the reachable area of the next step is built as a NextMoveShape from the
 * physics model, and its inner grid is filled over several ticks.
 */
#define ALLOW_RENDER_HELPER

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Car
{
    // config
    private const float c_MinimalSpeed = 0.01f;
    // judge propagation
    private const int c_NMSCalc_InsideHalfCount = 5;
    /// <summary>
    /// Samples per side along each edge of the next-move shape border. With 5, steer or
    /// acceleration runs from -1 to 1 in steps of 0.2, which gives 11 values on the full edges.
    /// </summary>
    private const int c_NMSCalc_BorderHalfCount = 5;
    private const bool c_AllowNMSMultiStepCalculation = true;
	
    /// <summary>
    /// user sets m_UserCar and ghost sets m_IsGhost; npc leaves both false.
    /// </summary>
    public enum CarOwner { user, npc, ghost }

    /// <summary>
    /// Queried for checkpoint crossing, border orientation at a collision, and distance from the
    /// start.
    /// </summary>
    private readonly TrackHolderVec m_Track;
    private readonly string m_DriverName;
    /// <summary>
    /// Selects how checkpoints are counted, which raycast filter is used at collisions, how undo
    /// behaves, whether the trail mesh is drawn, and the render order.
    /// </summary>
    private readonly bool m_UserCar;
    private readonly bool m_IsGhost;
    private readonly CarPhysicsCreator.IniConfig m_IniConfig;

    /// <summary>
    /// Logical position. It jumps to a step's target as soon as the step starts, while m_RenderPos
    /// catches up during the animation.
    /// </summary>
    private Vector2 m_Pos;
    /// <summary>
    /// Velocity per one-second step. Its magnitude is the speed that TestSimulateMovement receives,
    /// and it is replaced by m_MovementState_SetDirAtFinish when an animated step ends.
    /// </summary>
    private Vector2 m_MoveDir;
    /// <summary>
    /// Interpolated pose that the meshes are drawn at; SetRenderPosDir recomputes it on every
    /// Render.
    /// </summary>
    private Vector3 m_RenderPos;
    private Vector3 m_RenderDir;

    /// <summary>
    /// Index of the next checkpoint to cross. It is incremented by CheckpointCheck and decremented
    /// by UndoStep when the reverted segment had crossed the previous one.
    /// </summary>
    private int m_CheckpointToReachId;
    private bool m_GoalReached;
    /// <summary>
    /// Race time in steps at the goal: whole completed steps plus the fraction of the final step.
    /// </summary>
    private float m_FinalTimeAtGoal;

    private E_State m_State;
    /// <summary>
    /// Pose captured when a step starts, so the animation can interpolate from it toward m_Pos.
    /// </summary>
    private Vector2 m_MovementState_OriginPos;
    private Vector2 m_MovementState_OriginDir;
    /// <summary>
    /// Velocity at the end of the planned step. It is used for the audio speed blend and to build
    /// the circular path.
    /// </summary>
    private Vector2 m_MovementState_SelectedPosMovement;
    /// <summary>
    /// Value that m_MoveDir takes when the step's movement time reaches 1. For a collision it is a
    /// tiny vector along the border.
    /// </summary>
    private Vector2 m_MovementState_SetDirAtFinish;
    /// <summary>
    /// After a collision the car is snapped to m_MovementState_SetPosAtFinishPos at the end of the
    /// step, slightly away from the wall.
    /// </summary>
    private bool m_MovementState_SetPosAtFinishEnabled;
    private Vector2 m_MovementState_SetPosAtFinishPos;
    /// <summary>
    /// Normalised progress through the current step. It advances by real seconds times
    /// m_MovementState_TimeScaleBasedOnCollision and ends the step at 1.
    /// </summary>
    private float m_MovementState_Time;
    /// <summary>
    /// Smallest squared distance between the render position and m_Pos seen during this step. Ghost
    /// cars use it to stop the render position once it starts moving away again.
    /// </summary>
    private float m_MovementState_GhostLatestDistanceToPosSqr;
    /// <summary>
    /// Arc from the origin to the target; it stays null when CircleMove.Init rejects the geometry,
    /// and then the path is linear.
    /// </summary>
    private CircleMove m_CircleMove;

    private CarPhysics m_Physics;
    private CarAudio m_Audio;
    private CarAudio.C_MovementProperties m_AudioMovementProps;

    /// <summary>
    /// Best distance from the start reached so far. Normal steps only raise it; undo may lower it.
    /// </summary>
    private float m_TrackAproxDistanceFromStart;
    /// <summary>
    /// Lookup hint passed by ref to the track's distance queries, kept in step with
    /// m_TrackAproxDistanceFromStart.
    /// </summary>
    private int m_TrackAproxDistanceHelperIndex;
    /// <summary>
    /// Accumulated penalty subtracted from the reported track distance, 200 per
    /// ApplyCrashMalusToAproxTrackDistanceFromStart call.
    /// </summary>
    private float m_TrackAproxDistanceFromStartCrashMalus;

    private bool m_ControlledByGhost;
    /// <summary>
    /// Set by ActivateAI and also by SetPlannedPathFromTrajectory. It switches off the user-side
    /// shape calculation and the stamped checkpoint ids.
    /// </summary>
    private bool m_ControlledByAi;
    /// <summary>
    /// Step length handed to every Pathfinding instance created for this car.
    /// </summary>
    private float m_PathfindingStepInSeconds;
    private AiPathfindSettings m_AiPathfindSettings;
    /// <summary>
    /// Search in progress. It becomes null after a goal result, after a failure or on DeactivateAI.
    /// </summary>
    private Pathfinding m_Pathfinding;
    /// <summary>
    /// Shadow copy that is advanced by each search result, so the next search starts where the
    /// queued path ends rather than at the car's current position.
    /// </summary>
    private Car m_CarForPathfinding;
    private bool m_PathfindingDidFail;
    /// <summary>
    /// Steps waiting to be executed, in order; DoPlannedStep consumes them from the front.
    /// </summary>
    private Queue<C_PlannedPos> m_PlannedPath;
    private float m_MovingStepTimeSec;

    /// <summary>
    /// The first entry is the start position with zero coefficients, so Count - 1 is the number of
    /// committed steps, including crash-penalty steps.
    /// </summary>
    private List<S_HistoryItem> m_History;
    /// <summary>
    /// Counts seen at the last trail rebuild. Render rebuilds the mesh only when either count
    /// differs.
    /// </summary>
    private int m_LastRenderedHistoryCount;
    private int m_LastRenderedBufferedStepsCount;

    /// <summary>
    /// Reachable area for the next step. Null means it must be recalculated, so several methods
    /// clear it to force that.
    /// </summary>
    private NextMoveShape m_NextMoveShape;
    /// <summary>
    /// Minimum turn radius and minimum speed that limit TestSimulateMovement.
    /// </summary>
    private S_MovementProps m_MovementProps;
    private MeshRender.Mesh m_HistoryRenderMeshLines;
    /// <summary>
    /// Single listener slot, told about each logical move and each undo.
    /// </summary>
    private I_OnMoveNotification m_OnMoveNotification;
    /// <summary>
    /// Remaining steps without control after a crash. While it is above zero, DoPlannedStep records
    /// stationary steps instead of dequeuing.
    /// </summary>
    private int m_AfterCollisionNoControlSteps;
    /// <summary>
    /// Steps requested while the car was still animating. Tick starts one each time a step
    /// finishes; undo and shape calculation look ahead by this count.
    /// </summary>
    private int m_BufferedStepsCount;

    /// <summary>
    /// Order is shadow, then layers 1 to 3; SetRenderPosDir relies on the shadow being first to
    /// apply the offset only to it.
    /// </summary>
    private List<MeshRender.Mesh> m_RenderMeshes;
    private List<MeshRender.Mesh> m_BrakeLightsRenderMeshes;
    /// <summary>
    /// Light offsets relative to the car centre in render units, rotated with the car each frame.
    /// </summary>
    private List<Vector2> m_BrakeLightsCarRelativePos;
    /// <summary>
    /// True while the lights sit at the far-away hiding position, so they are not moved again until
    /// they must reappear.
    /// </summary>
    private bool m_BrakeLightsCarDisabled;

    /// <summary>
    /// Start state of a next-move shape whose inner rows are still pending. Null means no rows
    /// remain.
    /// </summary>
    private NMSCalcInput m_NMSMultiStep_Input;
    /// <summary>
    /// Next steer row index for TickNMSMultiStep, running from -c_NMSCalc_BorderHalfCount to
    /// c_NMSCalc_BorderHalfCount.
    /// </summary>
    private int m_NMSMultiStep_NextSteerIndex;

    private Material m_HistoryTargetMaterial;
    /// <summary>
    /// Above 1 when a step ends early, at a collision or at the goal, so the movement time reaches
    /// 1 sooner.
    /// </summary>
    private float m_MovementState_TimeScaleBasedOnCollision = 1f;
    /// <summary>
    /// Seconds since the current step began, or -1 when none is being timed. Tick resets it to -1
    /// once it reaches 1, and GetRaceTime adds the partial step.
    /// </summary>
    private float m_RealStepTime = -1f;
    /// <summary>
    /// Offset of the shadow quad from the car centre; a coloring theme of 1 shrinks it to 30%.
    /// </summary>
    private Vector3 c_ShadowRenderOffset = new Vector3(0.5f, 0.3f, 0f);

    /// <summary>
    /// Audio and its movement properties are created only for a positive volume; otherwise both
    /// stay null, and every audio path and GetCurrentSpeed checks for that.
    /// </summary>
    public Car(CarPhysicsCreator.IniConfig iniConfig, TrackHolderVec track, Vector2 pos, Vector2 moveDir, string driverName, CarOwner owner, float soundVolume01, int carOrderId)
	{
		m_State = E_State.Idle;

		m_Track = track;

	    m_DriverName = driverName;
		m_UserCar = CarOwner.user == owner;
        m_IsGhost = CarOwner.ghost == owner;
        m_IniConfig = iniConfig;

		m_Pos = pos;
	    m_MoveDir = moveDir;

        m_CheckpointToReachId = 0;
	    m_GoalReached = false;
        m_FinalTimeAtGoal = 0;

        // history
        m_History = new List<S_HistoryItem>(64);
		// Seeds history with the start pose, so the history count minus one equals the steps taken
		// and UndoStep always has an item to fall back to.
		m_History.Add(new S_HistoryItem(new DbTrajectories.Trajectory.S_Move(m_Pos, new NextMoveShape.S_Coefs()), m_MoveDir));

        // physics
        m_Physics = CarPhysicsCreator.CreateCarPhysics(iniConfig); // includes library access(loading data)

        // audio
        if (soundVolume01 > 0)
        {
            m_Audio = new CarAudio(m_Physics, "ini/cars/" + iniConfig.m_CarFolder + "/sounds"); // includes library access (loading sounds from disk)

            m_AudioMovementProps = new CarAudio.C_MovementProperties();
            m_AudioMovementProps.m_GlobalSoundVolume01 = soundVolume01;
        }

		// track position measurement
        m_TrackAproxDistanceFromStart = 0;
        m_TrackAproxDistanceHelperIndex = 0;
        m_TrackAproxDistanceFromStartCrashMalus = 0f;
		
        // AI: pathfinding
        m_PlannedPath = new Queue<C_PlannedPos>(64);

        // movement props
        m_MovementProps.InitDefault();
        
        // render
        InitRender(carOrderId, m_IsGhost, iniConfig.GetColor()); // includes library access (loading textures from disk)
        // Places the meshes at the start pose before the first Render; InitRender must have
        // created them first.
        SetRenderPosDir();
	}

    /// <summary>
    /// Light copy used as the pathfinding shadow car. It shares the physics object and copies pose,
    /// checkpoint and distance tracking, but creates no meshes, audio or planned-path queue, and
    /// its owner flags stay false, so its checkpoint progress is always tested geometrically.
    /// </summary>
    public Car(Car otherCar)
    {
        m_Track = otherCar.m_Track;

        m_Pos = otherCar.m_Pos;
        m_MoveDir = otherCar.m_MoveDir;

        m_CheckpointToReachId = otherCar.m_CheckpointToReachId;

        // history
        m_History = new List<S_HistoryItem>(64);
        m_History.Add(new S_HistoryItem(new DbTrajectories.Trajectory.S_Move(m_Pos, new NextMoveShape.S_Coefs()), m_MoveDir));
        
        // physics
        m_Physics = otherCar.m_Physics;

        // track position measurement
        m_TrackAproxDistanceFromStart = otherCar.m_TrackAproxDistanceFromStart;
        m_TrackAproxDistanceHelperIndex = otherCar.m_TrackAproxDistanceHelperIndex;
        m_TrackAproxDistanceFromStartCrashMalus = otherCar.m_TrackAproxDistanceFromStartCrashMalus;
    }

    /// <summary>
    /// Releases the body, brake-light and trail meshes and the audio; brake lights and audio exist
    /// only for some cars, hence the null checks.
    /// </summary>
    public void Destroy()
    {
        foreach (MeshRender.Mesh carRenderMesh in m_RenderMeshes)
        {
            carRenderMesh.Destroy();
        }
        m_RenderMeshes.Clear();

        if (null != m_BrakeLightsRenderMeshes)
        {
            foreach (MeshRender.Mesh brakeLightsRenderMesh in m_BrakeLightsRenderMeshes)
            {
                brakeLightsRenderMesh.Destroy();
            }
            m_BrakeLightsRenderMeshes.Clear();
        }
        
        if (null != m_HistoryRenderMeshLines)
        {
            m_HistoryRenderMeshLines.Destroy();
            m_HistoryRenderMeshLines = null;
        }

        if (m_Audio != null)
        {
            m_Audio.Destroy();
            m_Audio = null;
        }
    }

	public bool IsUserCar()
	{
		return m_UserCar;
	}

	/// <summary>
	/// True between ActivateAI and DeactivateAI, since only those two methods set or clear the
	/// settings.
	/// </summary>
	public bool IsAIActivated()
	{
		return null != m_AiPathfindSettings;
	}
	
	/// <summary>
	/// Drops queued and buffered steps, then starts a search from a fresh shadow copy of the
	/// current state. The shape is cleared because Render does not rebuild it while the AI drives.
	/// </summary>
	public void ActivateAI(float stepInSeconds, AiPathfindSettings aiPathfindSettings)
	{
        m_PlannedPath.Clear();
        m_BufferedStepsCount = 0;

	    m_ControlledByAi = true;

		m_PathfindingStepInSeconds = stepInSeconds;
		m_AiPathfindSettings = aiPathfindSettings;
		m_CarForPathfinding = new Car(this);
		m_Pathfinding = new Pathfinding(m_Track, m_CarForPathfinding, m_PathfindingStepInSeconds, aiPathfindSettings);
		m_PathfindingDidFail = false;
		m_NextMoveShape = null;
	}
	
	/// <summary>
	/// Stops searching and discards queued steps; the car keeps its current pose and any step
	/// already animating.
	/// </summary>
	public void DeactivateAI()
	{
	    m_ControlledByAi = false;
		m_AiPathfindSettings = null;
		m_CarForPathfinding = null;
		m_Pathfinding = null;
		m_PlannedPath.Clear();
        m_BufferedStepsCount = 0;
		m_PathfindingDidFail = false;
		m_NextMoveShape = null;
	}

    public bool IsPathfindingFailed()
    {
        return m_PathfindingDidFail;
    }

    public void SetMovementProps(S_MovementProps moveProps)
    {
        m_MovementProps = moveProps;
    }

    public CarPhysicsCreator.IniConfig GetCarPhsIniConfig()
    {
        return m_IniConfig;
    }

    public int GetCheckpointToReachId()
    {
        return m_CheckpointToReachId;
    }

    /// <summary>
    /// For a manually driven user car, queued entries carry the checkpoint id stamped by
    /// SetNextPlannedStep. Walking a copy of the queue in order advances the counter for each
    /// matching id: with 3 to reach and ids -1, 3, 4 queued, the result is 5. Other cars return the
    /// current value.
    /// </summary>
    public int GetCheckpointToReachIdIncludingPlannedPath()
    {
        int checkpointToReach = m_CheckpointToReachId;

        if (m_UserCar && !m_ControlledByAi)
        {
            Queue<C_PlannedPos> plannedPath = new Queue<C_PlannedPos>(m_PlannedPath.ToArray());
            C_PlannedPos pos = null;
            while (plannedPath.Count > 0)
            {
                pos = plannedPath.Dequeue();

                if (pos.m_CheckPointCrossedId == checkpointToReach)
                {
                    checkpointToReach++;
                }
            }
        }

        return checkpointToReach;
    }

    /// <summary>
    /// Same count as the overload, and it also returns the last queued position, or m_Pos when
    /// nothing is queued or the car is not a manual user car, as the start of the next segment to
    /// test.
    /// </summary>
    public int GetCheckpointToReachIdIncludingPlannedPath(out Vector2 currentCarOrLastPlannedPos)
    {
        int checkpointToReach = m_CheckpointToReachId;

        currentCarOrLastPlannedPos = m_Pos;

        if (m_UserCar && !m_ControlledByAi)
        {
            Queue<C_PlannedPos> plannedPath = new Queue<C_PlannedPos>(m_PlannedPath.ToArray());
            C_PlannedPos pos = null;
            while (plannedPath.Count > 0)
            {
                pos = plannedPath.Dequeue();
                if (pos.m_CheckPointCrossedId == checkpointToReach)
                {
                    checkpointToReach++;
                }
            }

            if (pos != null)
            {
                currentCarOrLastPlannedPos = pos.m_PosReached;
            }
        }

        return checkpointToReach;
    }
    
    #region MAIN MOVEMENT ONLY LOGIC
	/// <summary>
	/// Per-frame update. It advances one pending inner shape row, times the real step, advances the
	/// animation, starts a buffered step as soon as the current one finishes, then updates audio
	/// and lets pathfinding spend the given budget.
	/// </summary>
	public void Tick(float stepTimeSec, BudgetHolder timeBudget)
	{
        TickNMSMultiStep();

        // Counts real seconds since the step began and stops timing after one second.
        if (m_RealStepTime >= 0)
        {
            m_RealStepTime += stepTimeSec;
            if (m_RealStepTime >= 1f)
            {
                m_RealStepTime = -1f;
            }
        }

		switch (m_State)
		{
			case E_State.Movement:
            case E_State.Crashed:
				TickMovement(stepTimeSec);
                // Idle right after TickMovement means the step just finished, so a buffered step
                // starts in the same frame without a visible pause.
                if (E_State.Idle == m_State)
                {
                    if (m_BufferedStepsCount > 0)
                    {
                        m_BufferedStepsCount--;
                        DoPlannedStep();
                    }                    
                }
                break;
		}
	    
        if (null != m_Audio)
	    {
	        TickAudio(stepTimeSec);
	    }

		if (null != m_Pathfinding)
		{
			TickPathfinding(timeBudget);
		}
	}

    /// <summary>
    /// Keeps engine audio running at the current speed while the game is paused, marked as not
    /// actively moving.
    /// </summary>
    public void TickAudioPaused(float stepTimeSec)
    {
        if (null != m_Audio)
        {
            m_AudioMovementProps.m_ActiveMovement = false;
            m_AudioMovementProps.m_CurrentSpeed = m_MoveDir.magnitude;
            m_Audio.Tick(stepTimeSec, m_Pos, m_AudioMovementProps);
        }
    }

    /// <summary>
    /// Turns each stored position after the first into a collision-free step whose movement is the
    /// difference from the previous position. The last one is marked as the goal with the
    /// fractional part of the result time, so 42.37 gives 0.37. Steps are appended to whatever is
    /// already queued.
    /// </summary>
    public void SetPlannedPathFromTrajectory(DbTrajectories.Trajectory traj)
    {
        m_ControlledByAi = true;

        int cnt = traj.GetPositionsCount();

        Vector2 lastPos = traj.GetPosition(0);

        for (int i = 1; i < cnt; i++) // skip 0
        {
            NextMoveShape.S_Coefs coefs;
            Vector2 p = traj.GetPosition(i, out coefs);
            Pathfinding.E_ResultState resState;
            float timeToGoal = 1;
            if (i + 1 == cnt)
            {
                resState = Pathfinding.E_ResultState.Goal;
                timeToGoal = traj.GetResultTime() - Mathf.Floor(traj.GetResultTime());
            }
            else
            {
                resState = Pathfinding.E_ResultState.NoCollision;                
            }

            C_PlannedPos pos = new C_PlannedPos(p, p, resState, p - lastPos, timeToGoal, coefs, Vector2.zero);
            m_PlannedPath.Enqueue(pos);
            lastPos = p;
        }
    }

    /// <summary>
    /// Builds the queue from a ghost recording and reads records 0 and 1, so at least two are
    /// needed. A record closer than 0.5 to the previous one is treated as standing still after a
    /// crash. The first such record takes its direction from the next later move longer than 1, and
    /// following stationary records reuse the previous direction. Moves of 6, 0.2, 0.1 and 7 give
    /// the second and third steps the direction of the 7-long move.
    /// </summary>
    public void SetPlannedPathFromGhost(UserStatus.GhostRecord ghost)
    {
        m_ControlledByGhost = true;

        int cnt = ghost.m_Records.Count;

        Vector2 lastPos = ghost.m_Records[0].GetPos();

        Vector2 lastDirAfterStep = ghost.m_Records[1].GetPos() - ghost.m_Records[0].GetPos();
        bool doneAnAfterCollisionDirStraightening = false;

        for (int i = 1; i < cnt; i++) // skip 0
        {
            NextMoveShape.S_Coefs coefs = ghost.m_Records[i].m_Coefs;
            Vector2 p = ghost.m_Records[i].GetPos();
            Pathfinding.E_ResultState resState;
            float timeToGoal = 1;
            if (i + 1 == cnt)
            {
                resState = Pathfinding.E_ResultState.Goal;
                timeToGoal = ghost.m_ResultTime - Mathf.Floor(ghost.m_ResultTime);
            }
            else
            {
                resState = Pathfinding.E_ResultState.NoCollision;
            }

            Vector2 moveAfterStep = p - lastPos;

            if (moveAfterStep.magnitude < 0.5f) // car after collision
            {
                if (!doneAnAfterCollisionDirStraightening)
                {
                    // this manages to find real moveDir at end of bad luck pieces after crash recovery

                    for (int j = i + 1; j < cnt; j++)
                    {
                        Vector2 m = ghost.m_Records[j].GetPos() - ghost.m_Records[j - 1].GetPos();
                        if (m.magnitude > 1f)
                        {
                            moveAfterStep = m;
                            break;
                        }
                    }

                    doneAnAfterCollisionDirStraightening = true;
                }
                else
                {
                    moveAfterStep = lastDirAfterStep;
                }
            }
            else
            {
                doneAnAfterCollisionDirStraightening = false;
            }

            C_PlannedPos pos = new C_PlannedPos(p, p, resState, moveAfterStep, timeToGoal, coefs, Vector2.zero);
            m_PlannedPath.Enqueue(pos);
            lastPos = p;
            lastDirAfterStep = moveAfterStep;
        }
    }

    /// <summary>
    /// Stamps the checkpoint id when the segment from the last queued position to the reached
    /// position crosses the checkpoint the queue would next need. CheckpointCheck then advances
    /// without a geometric test.
    /// </summary>
    public void SetNextPlannedStep(Vector2 posSelected, Vector2 posReached, Vector2 movementAtSelected, Pathfinding.E_ResultState state, float goalReachedStepTime, NextMoveShape.S_Coefs coefs, Vector2 moveDirAtCollision)
    {
        Vector2 currentCarOrLastPlannedPos;
        int checkpointToReach = GetCheckpointToReachIdIncludingPlannedPath(out currentCarOrLastPlannedPos);

        C_PlannedPos pos = new C_PlannedPos(posSelected, posReached, state, movementAtSelected, goalReachedStepTime, coefs, moveDirAtCollision);
        if (m_Track.CheckpointCrossed(checkpointToReach, currentCarOrLastPlannedPos, posReached))
        {
            pos.m_CheckPointCrossedId = checkpointToReach;
        }

        m_PlannedPath.Enqueue(pos);
    }

    /// <summary>
    /// Starts the next step. Idle and not in crash penalty: it dequeues and executes, first running
    /// pathfinding synchronously with a fresh budget per pass if the queue is empty. In penalty it
    /// records a stationary step instead. If the car is still moving, the request is counted as
    /// buffered for Tick to start. A manually driven car then gets a new shape.
    /// </summary>
    public void DoPlannedStep(bool precalcRun = false)
    {
        CpuProfiler.GetInstance().BeginBlock("Car.DoPlannedStep");

        if(!IsGoalReached())
        {
            if (m_State == E_State.Idle)
            {
                if (0 == m_AfterCollisionNoControlSteps)
                {
                    if (m_PlannedPath.Count == 0 && !m_PathfindingDidFail)
                    {
                        do
                        {
                            // A fresh budget each pass lets the loop keep going until the search
                            // yields results or fails.
                            BudgetHolder budget = new BudgetHolder(20 * 1000);
                            TickPathfinding(budget);
                        } while (m_PlannedPath.Count == 0 && !m_PathfindingDidFail);
                    }

                    if (!m_PathfindingDidFail)
                    {
                        C_PlannedPos pos = m_PlannedPath.Dequeue();
                        
                        if (m_OnMoveNotification != null)
                        {
                            // The listener sees the move before ExecutePlannedPos overwrites
                            // m_Pos.
                            m_OnMoveNotification.OnMove(m_Pos, pos.m_PosReached);
                        }
                                    
                        ExecutePlannedPos(pos);
                    }
                }
                else
                {
                    // add dummy step to history indicating lost step

                    m_History.Add(new S_HistoryItem(new DbTrajectories.Trajectory.S_Move(m_Pos, new NextMoveShape.S_Coefs()), m_MoveDir, true));
                    // Each penalty step consumes one frozen step and plays a one-step Crashed
                    // animation without movement.
                    m_AfterCollisionNoControlSteps--;
                    InitializeMovementStateWhenNotMovingAfterCollision();
                }
            }
            else
            {
                m_BufferedStepsCount++; // to simulate step during pause;
            }
            
            // move shape
            if (!m_ControlledByAi && !m_ControlledByGhost)
            {                
                m_NMSMultiStep_Input = null;
                // Recalculated at once for the position after this step and any buffered ones; the
                // inner rows are then filled over the following ticks.
                m_NextMoveShape = CalculateNextMoveShape(1.0f, true);
            }
        }
    }

    /// <summary>
    /// Undoes one step. A buffered step is removed first: for a user car the last queued entry is
    /// dropped, and for other cars only the count falls. Otherwise the last committed step is
    /// reverted while history holds more than gameTimeSec + 1 items. With gameTimeSec 3 and five
    /// history items, four steps, it goes back to three steps; with four items nothing happens.
    /// </summary>
    public bool UndoStep(int gameTimeSec)
    {
        bool performed = true;
        if (m_BufferedStepsCount > 0)
        {
            m_BufferedStepsCount--;

            if (m_UserCar)
            {
                // next step is buffered, do not clear in full! (continue from history)

                int bufferedStepsToLeaveInPlannedPath = m_PlannedPath.Count - 1;
                // Keeps all but the most recently queued entry, which is the buffered step being
                // withdrawn.
                Queue<C_PlannedPos> toLeave = new Queue<C_PlannedPos>();
                for (int i = 0; i < bufferedStepsToLeaveInPlannedPath; i++)
                {
                    toLeave.Enqueue(m_PlannedPath.Dequeue());
                }

                m_PlannedPath = toLeave;

                // force re-calculating
                m_NextMoveShape = null;
                m_NMSMultiStep_Input = null;
            }
        }
        else if (m_History.Count > gameTimeSec + 1)
        {
            // MOVE REVERT IMPLEMENTATION

            S_HistoryItem latestCrushHistoryItemToRevert = m_History[m_History.Count - 1];

            if (m_UserCar)
            {
                if (latestCrushHistoryItemToRevert.m_AfterCollision)
                {
                    // there is last crush - do not allow to revert colliding step - do not let user cheat that easily!
                    performed = false;
                }
            }
            else // pathfind
            {
                // For a non-user car, the reverted move is pushed back to the front of the queue
                // from its history item, so it can be replayed. It is marked as the goal if the
                // goal had been reached.
                NextMoveShape.S_Coefs coefs = latestCrushHistoryItemToRevert.m_Move.m_Coefs;
                Vector2 posReached = latestCrushHistoryItemToRevert.m_Move.m_Pos;
                Pathfinding.E_ResultState resState;
                float timeToGoal = 1;
                if (m_GoalReached)
                {
                    resState = Pathfinding.E_ResultState.Goal;
                    timeToGoal = m_FinalTimeAtGoal - Mathf.Floor(m_FinalTimeAtGoal);
                }
                else
                {
                    resState = Pathfinding.E_ResultState.NoCollision;
                }

                Queue<C_PlannedPos> newPlannedPath = new Queue<C_PlannedPos>(m_PlannedPath.Count + 1);
                newPlannedPath.Enqueue(new C_PlannedPos(posReached, posReached, resState, latestCrushHistoryItemToRevert.m_MoveDir, timeToGoal, coefs, Vector2.zero));
                while (m_PlannedPath.Count != 0)
                {
                    newPlannedPath.Enqueue(m_PlannedPath.Dequeue());
                }

                m_PlannedPath = newPlannedPath;
            }
            
            m_History.RemoveAt(m_History.Count - 1);
            // Reads the new last item after removal; the seeded start item keeps this valid, since
            // the guard requires at least two items.
            S_HistoryItem prevHistoryItem = m_History[m_History.Count - 1];

            if (null != m_OnMoveNotification)
            {
                m_OnMoveNotification.OnMove(m_Pos, prevHistoryItem.m_Move.m_Pos);
            }

            // Tests whether the reverted segment crossed the checkpoint before the one now needed;
            // if so, that checkpoint counts as not passed again.
            if (m_CheckpointToReachId > 0 &&
                m_Track.CheckpointCrossed(m_CheckpointToReachId - 1, prevHistoryItem.m_Move.m_Pos, m_Pos))
            {
                // unpass checkpoint
                m_CheckpointToReachId--;
            }

            // apply
            m_Pos = prevHistoryItem.m_Move.m_Pos;
            m_MoveDir = prevHistoryItem.m_MoveDir;
            m_GoalReached = false;
            m_State = E_State.Idle;
            // Stops real-step timing so GetRaceTime returns the whole number of remaining steps.
            m_RealStepTime = -1;

            m_NextMoveShape = null;
            m_NMSMultiStep_Input = null;

            // Steps the lookup hint back and re-reads the distance, so progress can drop, unlike
            // after a forward step.
            UpdateAproxDistanceFromStartAfterUndo();
        }

        return performed;
    }

    /// <summary>
    /// Ghost cars never play the engine start sound.
    /// </summary>
    public void PlayStartEngineSound()
    {
        if (!m_IsGhost && null != m_Audio)
        {
            m_Audio.PlayStartEngineSound();
        }
    }

    public void StopStartEngineSound()
    {
        if (!m_IsGhost && null != m_Audio)
        {
            m_Audio.StopStartEngineSound();
        }
    }

    public void SetStartEngineVolume(float volume)
    {
        if (null != m_Audio)
        {
            m_Audio.SetStartEngineVolume(volume);
        }
    }

    public CarPhysics GetPhysics()
    {
        return m_Physics;
    }
	
    public Vector2 GetPos()
    {
        return m_Pos;
    }

    public Vector2 GetRenderPos()
    {
        return m_RenderPos;
    }

    public Vector2 GetMoveDir()
    {
        return m_MoveDir;
    }

    public string GetDriverName()
    {
        return m_DriverName;
    }

    public bool IsGoalReached()
    {
        return m_GoalReached;
    }
    
    public float GetFinalTimeAtGoal()
    {
        return m_FinalTimeAtGoal;
    }

    public void RegisterOnMoveNotification(I_OnMoveNotification notification)
    {
        m_OnMoveNotification = notification;
    }

    public void UnregisterOnMoveNotification(I_OnMoveNotification notification)
    {
        m_OnMoveNotification = null;
    }

    /// <summary>
    /// With the flag set, all pending inner rows are computed first, so the caller receives a
    /// complete shape.
    /// </summary>
    public NextMoveShape GetNextMoveShape(bool needAlsoInsideDataToBeReady = false)
    {
        if (needAlsoInsideDataToBeReady)
        {
            ForceFinishNMSMultiStep();
        }

        return m_NextMoveShape;
    }
    #endregion

    public bool IsAfterCrashRecovery()
    {
        return m_AfterCollisionNoControlSteps > 0;
    }

	/// <summary>
	/// Advances the current search. When a result is ready, it queues all results if the search
	/// ended at the goal or a collision, but at most m_StepsAheadToStorePerSearch if it ended
	/// collision-free. Each queued result is also executed on the shadow car, and a new search
	/// starts from there unless the goal was reached. Failure clears the search and sets the
	/// failure flag.
	/// </summary>
	private void TickPathfinding(BudgetHolder timeBudget)
	{
        Pathfinding.E_DoStepResult stepResult = m_Pathfinding.DoStep(timeBudget);
        switch (stepResult)
        {
            case Pathfinding.E_DoStepResult.E_ResultReady:
                int resultsCount = m_Pathfinding.GetResultsCount();

                Pathfinding.E_ResultState finalState = m_Pathfinding.GetLastResultState();
                if (Pathfinding.E_ResultState.NoCollision == finalState)
                {
                    resultsCount = Mathf.Min(resultsCount, m_AiPathfindSettings.m_StepsAheadToStorePerSearch);
                }

                for (int i = 0; i < resultsCount; i++)
                {
                    Pathfinding.E_ResultState resState;
                    float timeToGoal;
                    NextMoveShape.S_Coefs coefs;
                    Vector2 movement;
                    Vector2 posSelected;
                    Vector2 posReached = m_Pathfinding.GetResult(i, out posSelected, out resState, out movement, out timeToGoal, out coefs);

                    C_PlannedPos newPlannedPos = new C_PlannedPos(posSelected,posReached, resState, movement, timeToGoal, coefs, Vector2.zero);

                    m_PlannedPath.Enqueue(newPlannedPos);

                    m_CarForPathfinding.ExecutePlannedPos(newPlannedPos);
                }
                
                if (Pathfinding.E_ResultState.Goal != finalState)
                {
                    // restart
                    m_Pathfinding = new Pathfinding(m_Track, m_CarForPathfinding, m_PathfindingStepInSeconds, m_AiPathfindSettings);
                }
                else
                {
                    m_Pathfinding = null;
                }
                break;

            case Pathfinding.E_DoStepResult.E_Failed:
                m_Pathfinding = null;
                m_PathfindingDidFail = true;
                break;
        }
	}

	/// <summary>
	/// Computes the drawn pose and moves the meshes. While moving, position follows the arc or the
	/// line using acceleration-shaped time, and direction turns by spherical interpolation. A ghost
	/// step shorter than 0.5 uses plain linear time. For ghosts, once the render position stops
	/// approaching m_Pos, it snaps to the target.
	/// </summary>
	private void SetRenderPosDir()
	{
	    Vector2 pos;
	    Vector2 dir;
	    switch (m_State)
	    {
            case E_State.Idle:
                pos = m_Pos;
                dir = Vector3.Normalize(m_MoveDir);
                break;

            case E_State.Movement:
            case E_State.Crashed:
                {
                    float realT;
                    if (m_ControlledByGhost && (m_Pos - m_MovementState_OriginPos).magnitude < 0.5f)
                    {
                        // it was a collision - do not extrapolate, interpolate from origin to target
                        realT = m_MovementState_Time;
                        pos = m_MovementState_OriginPos * (1f - realT) + m_Pos * realT;
                    }
                    else
                    {
                        realT = GetMovementTimeModifiedByAcceleration();

                        if (m_CircleMove != null)
                        {
                            m_CircleMove.Get(realT, out pos);
                        }
                        else
                        {
                            pos = m_MovementState_OriginPos * (1f - realT) + m_Pos * realT;
                        }
                    }

                    dir = Vector3.Slerp(Vector3.Normalize(m_MovementState_OriginDir), Vector3.Normalize(m_MoveDir), realT);

                    if(m_ControlledByGhost)
                    {
                        Vector2 diff = pos - m_Pos;
                        float distSqr = diff.sqrMagnitude;
                        if (distSqr < m_MovementState_GhostLatestDistanceToPosSqr)
                        {
                            m_MovementState_GhostLatestDistanceToPosSqr = distSqr;
                        }
                        else
                        {
                            // regress poss backwards - it's probably already after last move
                            // (with Ghost there is drift that looks bad) [ends on jumping ahead]
                            // (without Ghost there are other problems (it's normal in finish moves))
                            pos = m_Pos;
                            dir = Vector3.Normalize(m_MoveDir);
                        }
                    }
                }
                break;

            default:
                pos = m_Pos;
                dir = Vector3.Normalize(m_MoveDir);
                break;
        }

		m_RenderPos = pos;
	    m_RenderDir = dir;
		
		// update render meshes
		float dirAngle = Mathf.Rad2Deg * Mathf.Atan2(m_RenderDir.y, m_RenderDir.x);
		Quaternion rot = Quaternion.Euler(new Vector3(0, 0, dirAngle));

        Vector3 offset = c_ShadowRenderOffset;
        if (1 == m_Physics.GetBodyColoringTheme())
        {
            offset = 0.3f * c_ShadowRenderOffset;
        }
        
        foreach (MeshRender.Mesh carRenderMesh in m_RenderMeshes)
        {
            carRenderMesh.SetTransform(m_RenderPos + offset, rot);
            // Only the first mesh, the shadow, gets the offset; the body layers sit at the centre.
            offset = Vector3.zero;
        }

        // brake lights
        bool braking = (null == m_AudioMovementProps) || (m_AudioMovementProps.m_Acceleration > 0.5f) || (!m_AudioMovementProps.m_ActiveMovement);
        // Repositions while lights are to be shown, or once to hide them; hidden lights are then
        // left alone.
        if (null != m_BrakeLightsCarRelativePos && (!braking || !m_BrakeLightsCarDisabled))
        {
            m_BrakeLightsCarDisabled = braking;

            // A set flag parks the lights far outside the view instead of disabling the meshes.
            Vector3 p = braking ? new Vector3(-10000, -10000, -10000) : m_RenderPos;
            for (int i = 0; i < m_BrakeLightsCarRelativePos.Count; i++)
            {
                Vector3 offset2 = rot * (Vector3)m_BrakeLightsCarRelativePos[i];
                m_BrakeLightsRenderMeshes[i].SetTransform(p + offset2, rot);
            }
        }
	}
	
	/// <summary>
	/// Updates the drawn pose, rebuilds a missing shape for a manually driven car that is neither
	/// finished nor in crash penalty, and rebuilds the trail mesh only when the history or buffered
	/// counts changed.
	/// </summary>
	public void Render(float movementSecondsAhead)
    {        
	    SetRenderPosDir();

        // move shape
        if (!m_GoalReached &&
            !m_ControlledByAi &&
            !m_ControlledByGhost &&
            !IsAfterCrashRecovery() &&
            null == m_NextMoveShape)
        {
            m_NMSMultiStep_Input = null;
            m_NextMoveShape = CalculateNextMoveShape(movementSecondsAhead, true);
        }        

        // refresh history render data - only when they changed
        if (m_LastRenderedHistoryCount != m_History.Count || m_LastRenderedBufferedStepsCount != m_BufferedStepsCount)
        {
            m_LastRenderedHistoryCount = m_History.Count;
            m_LastRenderedBufferedStepsCount = m_BufferedStepsCount;
            
            if (m_UserCar && !m_ControlledByGhost)
            {
                UpdateHistoryMesh();
            }
        }
	}
	
	/// <summary>
	/// Commits a collision-free step at once. The direction to apply at the end of the animation
	/// equals the new velocity, and the distance-from-start tracker is updated.
	/// </summary>
	public void DoStep(Vector2 targetPos, Vector2 movementAtTargetPos, NextMoveShape.S_Coefs coefs)
	{
		m_Pos = targetPos;
        m_MovementState_SetDirAtFinish = m_MoveDir = movementAtTargetPos;

        m_History.Add(new S_HistoryItem(new DbTrajectories.Trajectory.S_Move(m_Pos, coefs), m_MoveDir));
		
        UpdateAproxDistanceFromStart();
	}

    /// <summary>
    /// Exports every history item, including the start position and stationary crash-penalty steps.
    /// </summary>
    public void FillTrajectoryFromHistory(DbTrajectories.Trajectory tr)
    {
        foreach (S_HistoryItem item in m_History)
        {
            tr.AddPos(item.m_Move);
        }
    }

    public void CopyHistory(UserStatus.GhostRecord ghost)
    {
        foreach (S_HistoryItem item in m_History)
        {
            ghost.AddRecord(item.m_Move);
        }
    }



    public int GetHistorySize()
    {
        return m_History.Count;
    }

    /// <summary>
    /// Goal time is the steps completed before this one plus the fraction of this step: with ten
    /// history items, nine steps, and 0.4, it gives 9.4.
    /// </summary>
    private void DoStepToGoal(Vector2 targetPos, float reachedAtStepTime, NextMoveShape.S_Coefs coefs, Vector2 moveAtGoal)
	{
        m_FinalTimeAtGoal = reachedAtStepTime + (m_History.Count - 1);

        m_MoveDir = moveAtGoal;
        m_MovementState_SetDirAtFinish = m_MoveDir;
        
        m_Pos = targetPos;

		m_History.Add(new S_HistoryItem(new DbTrajectories.Trajectory.S_Move(m_Pos, coefs), m_MoveDir));
		
		UpdateAproxDistanceFromStart();

		m_GoalReached = true;
	}
	
	/// <summary>
	/// Commits a step that ends at a wall. It sets the penalty from the speed before the crash,
	/// picks the border normal that points against the impact direction, and ends the animation 0.3
	/// off the wall along it. It also leaves a 0.01-long velocity along the border in the direction
	/// of travel. During the animation m_MoveDir is the unit-length movement direction.
	/// </summary>
	public void DoStepWithCollision(Vector2 collisionPos, Vector2 movementAtColPos, Vector2 dirAtCollision, bool stopAheadObstacle, NextMoveShape.S_Coefs coefs, bool forPathfinding = false)
	{
        m_AfterCollisionNoControlSteps = GetAfterCollisionPenaltySteps(m_MoveDir.magnitude);
		
		Vector2 dir1;
		Vector2 dir2;
	    Vector2 colDir = m_Track.GetTrackBorderOrientation(collisionPos, m_UserCar ? E_RaycastFilter.forUser : E_RaycastFilter.includeAiObst);
	    {            
            // Rotating the border direction by 90 degrees gives a normal; it is swapped so dir1
            // points away from the impact.
            dir1 = new Vector2(-colDir.y, colDir.x); 
		    dir1.Normalize();
            dir2 = -dir1;

		    if (Vector2.Dot(dir1, dirAtCollision) > 0f)
		    {
			    Vector2 t = dir1;
			    dir1 = dir2;
			    dir2 = t;
		    }
	    }

        float epsilon = 0.3f;
		
		Vector2 checkDir = dir1;
		m_MovementState_SetPosAtFinishEnabled = true;
		m_MovementState_SetPosAtFinishPos = collisionPos + epsilon * checkDir;
		m_MoveDir = movementAtColPos.normalized;

        // Flips the border direction to match the travel direction, so the tiny leftover velocity
        // does not point backwards.
        if (Vector2.Dot(colDir, dirAtCollision) < 0f)
        {
            colDir = -colDir;
        }

		m_MovementState_SetDirAtFinish = c_MinimalSpeed * colDir.normalized;

		m_Pos = collisionPos;

		// History stores the tiny leftover velocity, so undo and export see the car nearly stopped
		// after the crash.
		m_History.Add(new S_HistoryItem(new DbTrajectories.Trajectory.S_Move(m_Pos, coefs), m_MovementState_SetDirAtFinish));
		
		UpdateAproxDistanceFromStart();
	}

	/// <summary>
	/// Progress used for ranking, minus the accumulated crash penalty.
	/// </summary>
	public float GetAproxTrackDistanceFromStart()
	{
		return m_TrackAproxDistanceFromStart - m_TrackAproxDistanceFromStartCrashMalus;
	}

    /// <summary>
    /// Works on a copy of the hint, and both the distance and the hint change only when the new
    /// reading is larger. Moving backwards never lowers progress or the hint.
    /// </summary>
    private void UpdateAproxDistanceFromStart()
    {
        int tmpIndex = m_TrackAproxDistanceHelperIndex;
        float curDistFromStart = m_Track.GetDistanceFromStart(ref tmpIndex, m_Pos);
        if (curDistFromStart > m_TrackAproxDistanceFromStart)
        {
            m_TrackAproxDistanceFromStart = curDistFromStart;
            m_TrackAproxDistanceHelperIndex = tmpIndex;
        }
    }

    private void UpdateAproxDistanceFromStartAfterUndo()
    {
        m_Track.UndoTrackAproxDistanceHelperIndex(ref m_TrackAproxDistanceHelperIndex, m_Pos);
        m_TrackAproxDistanceFromStart = m_Track.GetDistanceFromStart(ref m_TrackAproxDistanceHelperIndex, m_Pos);
    }

    public void ApplyCrashMalusToAproxTrackDistanceFromStart()
    {
        m_TrackAproxDistanceFromStartCrashMalus += 200f;
    }

    public int GetTrackTrajhelperIndex()
    {
        return m_TrackAproxDistanceHelperIndex;
    }

    public void DbgSetInGoal(float resultTime)
    {
        m_GoalReached = true;
        m_FinalTimeAtGoal = resultTime;
    }
    
    private Vector2 GetPointOnLine(float distanceToDrive, Vector2 zeroAngleWorldNormDir)
	{
		return distanceToDrive * zeroAngleWorldNormDir;
	}
	
	/// <summary>
	/// Point reached after driving distanceOnCircle along a circle of the given radius. The circle
	/// starts at the origin, tangent to the heading. The angle starts at pi/2 and falls by
	/// distance/radius; subtracting per puts the start at the origin. An orientation of +1 bends
	/// the path to the left of the heading.
	/// </summary>
	private Vector2 GetPointOnCircle(float circleRadius, float distanceOnCircle, Vector2 zeroAngleWorldNormDir, float orientation)
	{
		float circleCircumference = circleRadius * 2f * Mathf.PI;
		float angle = Mathf.PI / 2f - distanceOnCircle / circleCircumference * 2f * Mathf.PI;
		zeroAngleWorldNormDir *= circleRadius;
		Vector2 per = new Vector2(orientation * zeroAngleWorldNormDir.y, -orientation * zeroAngleWorldNormDir.x);
		Vector2 pOne = Mathf.Cos(angle) * zeroAngleWorldNormDir + Mathf.Sin(angle) * per;
		pOne -= per;
		return pOne;
	}

	// one step (1 s) of the car from zero pos: accel -1..1 (brake..throttle), steer -1..1 (right..left, 1 = min turn radius)
	private bool TestSimulateMovement(float curSpeed, NextMoveShape.S_Coefs coefs, Vector2 normMoveDir, out Vector2 resPos, out Vector2 resMove)
	{
		// One step under the physics table for the current speed. Positive accel scales
		// Acceleration and the gap up to SpeedMax; negative accel scales Deceleration and the gap
		// down to SpeedMin. If GetAccInfo gave Acceleration 2, DistanceMax 12 and SpeedMax 14 at
		// speed 10, accel 0.5 would cover 11 and end at speed 12.
		CarPhysics.S_AtSpeedAccInfo info;
		m_Physics.GetAccInfo(curSpeed, 1f, out info);
		float tableSpeed = info.m_DistanceMax - info.m_Acceleration;
		float distance, newSpeed;
		if (coefs.m_Accel >= 0f)
		{
			distance = curSpeed + coefs.m_Accel * info.m_Acceleration;
			newSpeed = curSpeed + coefs.m_Accel * (info.m_SpeedMax - tableSpeed);
		}
		else
		{
			distance = curSpeed + coefs.m_Accel * info.m_Deceleration;
			newSpeed = curSpeed + coefs.m_Accel * (tableSpeed - info.m_SpeedMin);
		}

		resPos = Vector2.zero;
		resMove = Vector2.zero;
		// Rejects moves that do not go forward or end below the larger of the configured minimum
		// speed and c_MinimalSpeed.
		if (distance <= 0f || newSpeed < MathUtils.MaxValue(m_MovementProps.m_MinSpeed, c_MinimalSpeed))
		{
			return false;
		}

		float steer = Mathf.Abs(coefs.m_Steer);
		if (steer < 0.001f)
		{
			resPos = GetPointOnLine(distance, normMoveDir);
			resMove = newSpeed * normMoveDir;
		}
		else
		{
			// A weaker steer divides into a larger radius: with a minimum of 4 and steer 0.5 the
			// radius is 8. The new velocity is the heading rotated by the arc angle
			// distance/radius, scaled to the new speed.
			float radius = MathUtils.MaxValue(m_Physics.GetMinTurnRadiusForSpeed(distance), m_MovementProps.m_MinTurnRadius) / steer;
			float orientation = coefs.m_Steer > 0f ? 1f : -1f;
			resPos = GetPointOnCircle(radius, distance, normMoveDir, orientation);
			float angle = orientation * distance / radius;
			resMove = newSpeed * new Vector2(normMoveDir.x * Mathf.Cos(angle) - normMoveDir.y * Mathf.Sin(angle), normMoveDir.x * Mathf.Sin(angle) + normMoveDir.y * Mathf.Cos(angle));
		}
		return true;
	}

	/// <summary>
	/// World-space result from the current position and velocity; only the position is offset by
	/// m_Pos, and the movement stays a velocity.
	/// </summary>
	public bool GetPossibleNextMove(float movementSecondsAhead, NextMoveShape.S_Coefs coefs, out Vector2 outResultPos, out Vector2 outResultMovement)
	{
	    float curSpeed = m_MoveDir.magnitude;
		bool possible = TestSimulateMovement(curSpeed, coefs, m_MoveDir / curSpeed, out outResultPos, out outResultMovement);
		outResultPos.x += m_Pos.x;
		outResultPos.y += m_Pos.y;

		return possible;
	}

    /// <summary>
    /// Same simulation at an arbitrary speed from the origin, heading along +y.
    /// </summary>
    public bool GetPossibleNextMoveRelative(float speed, float movementSecondsAhead, NextMoveShape.S_Coefs coefs, out Vector2 outResultPos, out Vector2 outResultMovement)
    {
        return TestSimulateMovement(speed, coefs, new Vector2(0f, 1f), out outResultPos, out outResultMovement);
    }
	
	/// <summary>
	/// Builds the reachable area of the next step. It starts from the queued entry the car will
	/// occupy after its buffered steps, or from the current pose. If that entry ends in a collision
	/// or at the goal, there is no shape. The border is traced in four edges with marks 1 to 40,
	/// and the inner grid is either deferred to TickNMSMultiStep or computed now.
	/// </summary>
	private NextMoveShape CalculateNextMoveShape(float movementSecondsAhead, bool allowMultiStepsCalc)
	{
        CpuProfiler.GetInstance().BeginBlock("Car.CalculateNextMoveShape");

        float curSpeed;
	    Vector2 normMoveDir;
        Vector2 curPos;

        NextMoveShape shape = new NextMoveShape();

        if (m_BufferedStepsCount > 0 && m_PlannedPath.Count > 0)
        {
            Queue<C_PlannedPos> plannedPath = new Queue<C_PlannedPos>(m_PlannedPath.ToArray());

            C_PlannedPos res = null;
            // Dequeuing bufferedSteps entries leaves res at the last buffered step, which is where
            // the shape has to start.
            for (int i = 0; i < m_BufferedStepsCount; i++)
            {
                res = plannedPath.Dequeue();
            }

            curSpeed = res.m_MovementAtSelectedPos.magnitude;
            normMoveDir = res.m_MovementAtSelectedPos / curSpeed;
            curPos = res.m_PosReached;

            switch (res.m_State)
            {
                case Pathfinding.E_ResultState.Collision:
                case Pathfinding.E_ResultState.Goal:
                    shape = null;
                    break;
            }
        }
        else
        {
            curSpeed = m_MoveDir.magnitude;
            normMoveDir = m_MoveDir / curSpeed;
            curPos = m_Pos;
        }

        if (null != shape)
        {
            // run multiple times the last group and propagate it forward

            NMSCalcInput input = new NMSCalcInput(curPos, normMoveDir, curSpeed); // all needed inputs for the calc

            if (allowMultiStepsCalc)
            {
                // Stores the start state so TickNMSMultiStep can fill rows -5 to 5 one per tick
                // into the returned shape.
                m_NMSMultiStep_Input = input;
                m_NMSMultiStep_NextSteerIndex = -c_NMSCalc_BorderHalfCount;
            }
            else
            {
                m_NMSMultiStep_Input = null;
                CalcNMSInside(shape, -c_NMSCalc_BorderHalfCount, c_NMSCalc_InsideHalfCount, input);
            }

            // border (shape) --------------------------

            // CC

            int mark = 1;
            Vector2 lastShapeVertex = new Vector2();
            for (int i = c_NMSCalc_BorderHalfCount; i >= -c_NMSCalc_BorderHalfCount; i--)
            {
                float steer = i / (float)c_NMSCalc_BorderHalfCount;//1f..-1f
                Vector2 resPos, resMove;
                if (TestSimulateMovement(curSpeed, new NextMoveShape.S_Coefs(1f, steer), normMoveDir, out resPos, out resMove))
                {
                    Vector2 resPos2 = resPos;
                    resPos2 += curPos;

                    shape.AddBorder(resPos2, resMove, new NextMoveShape.S_Coefs(1f, steer), mark);
                    // Straight-ahead full-throttle point, later averaged with the straight-ahead
                    // braking point to give the centre passed to Finalize.
                    if (0 == i)
                    {
                        lastShapeVertex = resPos2;
                    }
                }
                mark++;
            }

            // SS

            for (int ii = (c_NMSCalc_BorderHalfCount - 1); ii >= -(c_NMSCalc_BorderHalfCount - 1); ii--)
            {
                // Acceleration from 0.8 down to -0.8 at full right steer, leaving out the corners
                // the other edges already cover.
                float accel = ii / (float)c_NMSCalc_BorderHalfCount;

                Vector2 resPos, resMove;
                if (TestSimulateMovement(curSpeed, new NextMoveShape.S_Coefs(accel, -1f), normMoveDir, out resPos, out resMove))
                {
                    Vector2 resPos2 = resPos;
                    resPos2 += curPos;

                    shape.AddBorder(resPos2, resMove, new NextMoveShape.S_Coefs(accel, -1f), mark);
                }

                mark++;
            }

            // BB - according to steering!

            for (int i = -c_NMSCalc_BorderHalfCount; i <= c_NMSCalc_BorderHalfCount; i++)
            {
                float steer = i / (float)c_NMSCalc_BorderHalfCount;//-1f..1f
                float accel = -1f;
                Vector2 resPos;
                Vector2 resMove;
                Vector2 diNormMoveDir = normMoveDir;
                float bestSteer = 0f;
                float bestAccel = 0f;
                // When full braking would stop the car below the minimum speed, the least braking
                // that still works is searched instead.
                if (!TestSimulateMovement(curSpeed, new NextMoveShape.S_Coefs(accel, steer), normMoveDir, out resPos, out resMove))
                {
                    // binary search of the acceleration
                    float ssAccel = -1f;
                    float ssErr = 1f;
                    Vector2 diResPos = new Vector2(0f, 0f);
                    while (ssErr > 0.001f)
                    {
                        if (TestSimulateMovement(curSpeed, new NextMoveShape.S_Coefs(ssAccel + ssErr, steer), normMoveDir, out resPos, out resMove))
                        {
                            bestSteer = steer;
                            bestAccel = ssAccel + ssErr;
                            diResPos = resPos;
                            diNormMoveDir = resMove;
                        }
                        else
                        {
                            ssAccel += ssErr;
                        }

                        ssErr *= 0.5f;
                    }
                    resPos = diResPos;
                }
                else
                {
                    bestSteer = steer;
                    bestAccel = accel;
                    diNormMoveDir = resMove;
                }

                Vector2 resPos2 = resPos;
                resPos2 += curPos;

                // The stored movement is the resulting velocity from the successful simulation,
                // not a normalised direction.
                shape.AddBorder(resPos2, diNormMoveDir, new NextMoveShape.S_Coefs(bestAccel, bestSteer), mark);
                mark++;

                if (0 == i)
                {
                    Vector2 resPos3 = (resPos + curPos);
                    // Midway between the fastest and the slowest straight-ahead outcomes.
                    lastShapeVertex = 0.5f * (lastShapeVertex + resPos3);
                }
            }

            // EE
            for (int i = -c_NMSCalc_BorderHalfCount + 1; i <= (c_NMSCalc_BorderHalfCount - 1); i++)
            {
                // Acceleration from -0.8 up to 0.8 at full left steer, closing the loop back to
                // the full-throttle edge.
                float accel = i / (float)c_NMSCalc_BorderHalfCount;
                Vector2 resPos, resMove;
                if (TestSimulateMovement(curSpeed, new NextMoveShape.S_Coefs(accel, 1f), normMoveDir, out resPos, out resMove))
                {
                    Vector2 resPos2 = resPos;
                    resPos2 += curPos;

                    shape.AddBorder(resPos2, resMove, new NextMoveShape.S_Coefs(accel, 1f), mark);
                }

                mark++;
            }

            shape.Finalize(lastShapeVertex, curPos, normMoveDir * curSpeed);
        }

        return shape;
	}

	/// <summary>
	/// Fills the inner grid for the given steer rows. Steer is the row index over 6 and
	/// acceleration runs from -5/6 to 5/6 in steps of 1/6, so every sample lies strictly inside the
	/// ±1 border. A full pass takes up to 121 simulations.
	/// </summary>
	private void CalcNMSInside(NextMoveShape shape, int steerIndexFrom, int steerIndexToInlc, NMSCalcInput input)
	{
        CpuProfiler.GetInstance().BeginBlock("Car.CalcNMSInside " + steerIndexFrom + "->" + steerIndexToInlc);

        // do custom coef. selection
        for (int i = steerIndexFrom; i <= steerIndexToInlc; i++)
        {
            float steer = i / (float)(c_NMSCalc_InsideHalfCount + 1);

            for (int j = -c_NMSCalc_InsideHalfCount; j <= c_NMSCalc_InsideHalfCount; j++)
            {
                float accel = j / (float)(c_NMSCalc_InsideHalfCount + 1);
                Vector2 resPos;
                Vector2 resMove;
                if (TestSimulateMovement(input.m_CurSpeed, new NextMoveShape.S_Coefs(accel, steer), input.m_NormMoveDir, out resPos, out resMove))
                {
                    Vector2 resPos2 = resPos;
                    resPos2 += input.m_CurPos;

                    shape.AddInside(resPos2, resMove, new NextMoveShape.S_Coefs(accel, steer));
                }
            }
        }
    }

    /// <summary>
    /// Computes one steer row per call and clears the pending input after row 5, so a full inner
    /// grid needs eleven ticks. Callers that replace the shape clear the input first, so rows
    /// always land in the shape they belong to.
    /// </summary>
    private void TickNMSMultiStep()
    {
        if (null != m_NMSMultiStep_Input)
        {
            int stepToDo = 1;

            int tgtIndex = m_NMSMultiStep_NextSteerIndex + (stepToDo - 1);
            tgtIndex = MathUtils.MinValue(tgtIndex, c_NMSCalc_BorderHalfCount);

            CalcNMSInside(m_NextMoveShape, m_NMSMultiStep_NextSteerIndex, tgtIndex, m_NMSMultiStep_Input);

            m_NMSMultiStep_NextSteerIndex = tgtIndex + 1;

            if (tgtIndex == c_NMSCalc_BorderHalfCount)
            {
                m_NMSMultiStep_Input = null;
            }
        }
    }

    /// <summary>
    /// Computes all remaining rows at once when a caller needs the complete shape.
    /// </summary>
    private void ForceFinishNMSMultiStep()
    {
        if (null != m_NMSMultiStep_Input)
        {
            CpuProfiler.GetInstance().BeginBlock("Car.ForceFinishNMSMultiStep");

            CalcNMSInside(m_NextMoveShape, m_NMSMultiStep_NextSteerIndex, c_NMSCalc_BorderHalfCount, m_NMSMultiStep_Input);

            m_NMSMultiStep_Input = null;
        }
    }

	/// <summary>
	/// Draws the trail as up to ten segments from the newest position backwards, with alpha falling
	/// from the given alpha toward 0.01. With 25 items, points 24 to 15 plus 14 form ten segments.
	/// Each point after the first adds its colour twice, so every segment gets a start and an end
	/// colour.
	/// </summary>
	private void RenderHistory(MeshRender.MeshInitData initData, Color color)
	{
		int lenDraw = 10;
		float minAlpha = 0.01f;
		float colRange = color.a - minAlpha;
		float colA = 1f;
		float colStep = 1f / lenDraw;

		float borderWidth = 1.8f;

        if (m_History.Count > 1)
        {
            int firstIndex = m_History.Count > lenDraw ? m_History.Count - lenDraw : 1;
            List<Vector3> linePoints = new List<Vector3>(lenDraw);
            List<Color> lineColors = new List<Color>(2 * (m_History.Count - firstIndex));

            for (int i = m_History.Count - 1; i >= firstIndex; i--)
            {
                linePoints.Add(m_History[i].m_Move.m_Pos);

                color.a = minAlpha + colA * colRange;
                colA -= colStep;

                lineColors.Add(color);
                if (i < m_History.Count - 1)
                {
                    lineColors.Add(color);
                }
            }

            // The oldest point of the drawn window closes the last segment at the lowest alpha.
            linePoints.Add(m_History[firstIndex - 1].m_Move.m_Pos);
            color.a = minAlpha;
            lineColors.Add(color);

            initData.AddPrimitive(new MeshRender.LinesDef(linePoints, lineColors, borderWidth, false, MeshRender.LinesDef.E_LineType.beginEnd, 1f, false));
        }
	}

    /// <summary>
    /// Draws the buffered steps as a chain from the current position through their queued
    /// positions, capped at the queue length.
    /// </summary>
    private void RenderBufferedSteps(MeshRender.MeshInitData initData, Color color)
    {
        int bufferedSteps = m_BufferedStepsCount;
        if (bufferedSteps > 0)
        {
            float borderWidth = 1.8f;

            Queue<C_PlannedPos> plannedPath = new Queue<C_PlannedPos>(m_PlannedPath.ToArray());

            bufferedSteps = Mathf.Min(bufferedSteps, plannedPath.Count);
            Vector2 lastPos = m_Pos;
            while(bufferedSteps > 0)
            {
                C_PlannedPos curPlanned = plannedPath.Dequeue();
                Vector2 currentPos = curPlanned.m_PosReached;
        
                initData.AddPrimitive(new MeshRender.LineDef(
                                   lastPos,
                                   currentPos,
                                   borderWidth,
                                   color));

                lastPos = currentPos;
                bufferedSteps--;
            }
        }
    }

	/// <summary>
	/// Movement state and checkpoint test run before the step commits, because both need m_Pos as
	/// it was before the move.
	/// </summary>
	private void ExecutePlannedPos(C_PlannedPos plannedPos)
	{
		InitializeMovementState(plannedPos);
		
	    CheckpointCheck(plannedPos);

		switch (plannedPos.m_State)
		{
            case Pathfinding.E_ResultState.NoCollision:
                DoStep(plannedPos.m_PosReached, plannedPos.m_MovementAtSelectedPos, plannedPos.m_Coefs);
                break;
			
            case Pathfinding.E_ResultState.Collision:
                DoStepWithCollision(plannedPos.m_PosReached, plannedPos.m_MovementAtSelectedPos, plannedPos.m_DirAtCollision, true, plannedPos.m_Coefs);
				break;
			
            case Pathfinding.E_ResultState.Goal:
                DoStepToGoal(plannedPos.m_PosReached, plannedPos.m_GoalReachedAtStepTime, plannedPos.m_Coefs, plannedPos.m_MovementAtSelectedPos);
				break;
		}
	}

	/// <summary>
	/// A manually driven user car relies on the id stamped at enqueue time; every other car tests
	/// the segment from its current position to the reached position against the track.
	/// </summary>
	private void CheckpointCheck(C_PlannedPos plannedPos)
	{
        if (m_UserCar && !m_ControlledByAi)
        {
            if (plannedPos.m_CheckPointCrossedId == m_CheckpointToReachId)
            {
                m_CheckpointToReachId++;
            }
        }
        else
        {
	        int currentCheckpoint = m_CheckpointToReachId;
	        Vector2 previousPos = m_Pos;

            if (m_Track.CheckpointCrossed(currentCheckpoint, previousPos, plannedPos.m_PosReached))
            {
                m_CheckpointToReachId++;
            }
        }
	}

	/// <summary>
	/// Captures the origin for the animation, resets the timers and sets the time scale. A
	/// collision at 3 of a selected 12 gives ratio 0.25 and scale 4, ending the animation after
	/// 0.25 seconds; a goal at 0.4 gives scale 2.5.
	/// </summary>
	private void InitializeMovementState(C_PlannedPos plannedPos)
	{
        if (null != m_Audio)
        {
            SetMovementSoundProperties(plannedPos);
        }

		m_State = E_State.Movement;
		m_MovementState_OriginPos = m_Pos;
		m_MovementState_OriginDir = m_MoveDir;
		m_MovementState_SelectedPosMovement = plannedPos.m_MovementAtSelectedPos;
		m_MovementState_Time = 0f;
        m_RealStepTime = 0f;
	    m_MovementState_GhostLatestDistanceToPosSqr = float.MaxValue;

        // circular path calc
        m_CircleMove = new CircleMove();
		// Falls back to linear interpolation when no arc fits the start pose, target and end
		// velocity.
		if (!m_CircleMove.Init(m_Pos, m_MoveDir, plannedPos.m_PosReached, m_MovementState_SelectedPosMovement))
		{
		    m_CircleMove = null;
		}

		switch (plannedPos.m_State)
		{
            case Pathfinding.E_ResultState.NoCollision:
                m_MovementState_TimeScaleBasedOnCollision = 1f;
                break;
			
            case Pathfinding.E_ResultState.Collision:
                float fromOriginToColDist = Vector2.Distance(m_Pos, plannedPos.m_PosReached);
			    float fromOriginToTrgDist = Vector2.Distance(m_Pos, plannedPos.m_PosSelected);
                float trgDistDivBy = fromOriginToColDist / fromOriginToTrgDist;
                m_MovementState_TimeScaleBasedOnCollision = 1f / MathUtils.Clamp(trgDistDivBy, 0f, 1f);
			    break;
			
            case Pathfinding.E_ResultState.Goal:
                m_MovementState_TimeScaleBasedOnCollision = 1f / plannedPos.m_GoalReachedAtStepTime;
				break;
		}
	}

    /// <summary>
    /// Penalty step: the Crashed state lasts one unit of movement time with no motion, and
    /// TickAudio treats it as inactive.
    /// </summary>
    private void InitializeMovementStateWhenNotMovingAfterCollision()
    {
        m_State = E_State.Crashed;
        m_MovementState_OriginPos = m_Pos;
        m_MovementState_OriginDir = m_MoveDir;
        m_MovementState_SelectedPosMovement = m_MoveDir;
        m_MovementState_Time = 0f;
        m_RealStepTime = 0f;
        m_CircleMove = null;
        m_MovementState_TimeScaleBasedOnCollision = 1f;
        m_MovementState_GhostLatestDistanceToPosSqr = float.MaxValue;
    }

    private void SetMovementSoundProperties(C_PlannedPos plannedPos)
    {
        // Maps accel -1 to 1 onto 0 to 2, so values above 1 mean throttle; TickAudio and the brake
        // lights read it that way.
        m_AudioMovementProps.m_Acceleration = 1f + plannedPos.m_Coefs.m_Accel;
        m_AudioMovementProps.m_SideAcceleration = Mathf.Abs(plannedPos.m_Coefs.m_Steer);
    }

    /// <summary>
    /// Debug polyline through all queued positions: grey for free steps, red for collisions, yellow
    /// for the goal.
    /// </summary>
    private void RenderPlannedPath(RenderHelper renderHelper)
    {
        if (null != m_PlannedPath)
        {
            Vector2 currentPos = GetPos();

            Queue<C_PlannedPos> plannedPath = new Queue<C_PlannedPos>(m_PlannedPath.ToArray()); // copy path

            while (plannedPath.Count > 0)
            {
                C_PlannedPos plannedPos = plannedPath.Dequeue();

                Vector2 posReached = plannedPos.m_PosReached;
                Color color = Color.black;
                switch (plannedPos.m_State)
                {
                    case Pathfinding.E_ResultState.NoCollision:
                        color = Color.gray;
                        break;
                    case Pathfinding.E_ResultState.Collision:
                        color = Color.red;
                        break;
                    case Pathfinding.E_ResultState.Goal:
                        color = Color.yellow;
                        break;
                }

                renderHelper.AddLine(currentPos, posReached, color);

                currentPos = posReached;
            }
        }
    }
    
    /// <summary>
    /// While audio exists this is the speed blended during the step; without audio it is the
    /// magnitude of the stored velocity.
    /// </summary>
    public float GetCurrentSpeed()
    {
        return null != m_AudioMovementProps ? m_AudioMovementProps.m_CurrentSpeed : m_MoveDir.magnitude;
    }

	/// <summary>
	/// A hundred seconds pushes the movement time past 1 for any scale of at least 1, so the step
	/// finishes in one call. A Crashed step is left alone.
	/// </summary>
	public void PreCalcForceMovementToFinish()
	{
	    if (m_State == E_State.Movement)
	    {
            TickMovement(100f);
        }
	}

    /// <summary>
    /// History already holds the step being animated, so the time is the committed steps minus one
    /// plus the seconds elapsed: six items and 0.3 seconds into the step give 4.3.
    /// </summary>
    public float GetRaceTime()
    {
        float t = m_History.Count - 1;
        if (m_RealStepTime >= 0)
        {
            t += (m_RealStepTime - 1f);
        }

        return t;
    }

    #region EXTREME SCALLABLE  MOVEMENT SECONDS
    /// <summary>
    /// Ends the step at time 1 by going idle, applying the finish velocity and, after a collision,
    /// the position snapped off the wall. The crash sound plays only when a penalty is pending and
    /// the step was shortened.
    /// </summary>
    private void TickMovement(float stepTimeSec)
    {
        m_MovementState_Time += stepTimeSec * m_MovementState_TimeScaleBasedOnCollision;
        if (m_MovementState_Time >= 1f)
        {
            if (m_AfterCollisionNoControlSteps > 0 && m_MovementState_TimeScaleBasedOnCollision > 1)
            {
                // hard brake after crash
                GuiSounds.GetInstance().Play(GuiSounds.E_Sound.ingameCrash);
            }

            m_State = E_State.Idle;
            m_MovementState_Time = 0f;
            m_MoveDir = m_MovementState_SetDirAtFinish;
		
             // dir correction to finish on col - do not collide
            if (m_MovementState_SetPosAtFinishEnabled)
            {
                m_MovementState_SetPosAtFinishEnabled = false;
                m_Pos = m_MovementState_SetPosAtFinishPos;
            }
        }
    }
    
    private void TickAudio(float stepTimeSec)
    {
        bool active = m_State == E_State.Movement;
        if (active)
        {
            // Speed and position are blended linearly by the raw movement time, not by the
            // acceleration-shaped time used for rendering.
            float speed = (1f - m_MovementState_Time) * m_MovementState_OriginDir.magnitude + m_MovementState_Time * m_MovementState_SelectedPosMovement.magnitude;
            Vector2 pos = (1f - m_MovementState_Time) * m_MovementState_OriginPos + m_MovementState_Time * m_Pos;

            m_AudioMovementProps.m_ActiveMovement = true;
            m_AudioMovementProps.m_CurrentSpeed = speed;
            // Tire noise is computed only under throttle, from the physics limit for the current
            // speed.
            if (m_AudioMovementProps.m_Acceleration > 1)
            {
                m_AudioMovementProps.m_TiresBurnCoef = m_Physics.GetAccelerationLimitedByTires(m_AudioMovementProps.m_CurrentSpeed, m_AudioMovementProps.m_Acceleration - 1);
            }
            else
            {
                m_AudioMovementProps.m_TiresBurnCoef = 0f;
            }
            m_Audio.Tick(stepTimeSec, pos, m_AudioMovementProps);
        }
        else
        {
            m_AudioMovementProps.m_ActiveMovement = false;
            m_AudioMovementProps.m_CurrentSpeed = m_MoveDir.magnitude;
            m_Audio.Tick(stepTimeSec, m_Pos, m_AudioMovementProps);
        }
    }

    /// <summary>
    /// For example, speed 20 gives 2 + 2 = 4 steps, and speed 70 gives 10, clamped to 8.
    /// </summary>
    private int GetAfterCollisionPenaltySteps(float speed)
    {
        // 2 steps min, 8 steps max
        return MathUtils.Clamp(2 + (int)(speed / 8.0f), 2, 8);
    }
    
    /// <summary>
    /// For full-length steps it models constant acceleration over one second. Start speed v0 is the
    /// origin velocity length and D the step length, so the acceleration is 2(D - v0) and progress
    /// is (v0 t + a t²/2) / D, which reaches 1 at t = 1. With v0 10 and D 14, t 0.5 gives 6/14,
    /// about 0.43. Shortened steps and very short moves keep linear time.
    /// </summary>
    private float GetMovementTimeModifiedByAcceleration()
    {
        float realT;
        if (Mathf.Abs(1f - m_MovementState_TimeScaleBasedOnCollision) < 0.01f)
        {
            float carAcceleration = 1f;

            float t = m_MovementState_Time;
            float distance = (m_MovementState_OriginPos - m_Pos).magnitude;

            if (distance > 0.01f)
            {
                float originSpeed = m_MovementState_OriginDir.magnitude;

                float constantSpeedDist = carAcceleration * originSpeed;
                float addedSpeedDist = distance - constantSpeedDist;
                float addedSpeedAcceleration = 2f * addedSpeedDist / (carAcceleration * carAcceleration);

                float originDistanceConst = originSpeed * t;
                float originDistanceAcceleration = 0.5f * addedSpeedAcceleration * (t * t);

                float originDistance = originDistanceConst + originDistanceAcceleration;

                realT = originDistance / distance;
            }
            else
            {
                realT = m_MovementState_Time;
            }
        }
        else
        {
            realT = m_MovementState_Time;
        }

        return realT;
    }
    #endregion

    #region RENDER
    private void GetWorldTransformation(out Vector3 pos, out Quaternion rot)
	{
		rot = Quaternion.LookRotation(-m_RenderDir, new Vector3(0, 0, 1));
		pos = m_RenderPos;
	}

    /// <summary>
    /// Builds the trail and buffered-step lines into one mesh, creating it on first use and
    /// updating it afterwards.
    /// </summary>
    private void UpdateHistoryMesh()
    {
        CpuProfiler.GetInstance().BeginBlock("UpdateHistoryMesh");
	
        MeshRender.MeshInitData initData = new MeshRender.MeshInitData();
        {
            Color color = Color.gray;
            color.a = 0.2f;

            RenderHistory(initData, color);
            if (m_UserCar && !m_ControlledByAi)
            {
                RenderBufferedSteps(initData, color);
            }

            if (null == m_HistoryRenderMeshLines)
            {
                m_HistoryRenderMeshLines = new MeshRender.Mesh(initData, MeshRender.Mesh.E_Material.Lines, "carHistory", RenderOrderZCoords.c_History, MeshRender.E_Layers.Default, null);
            }
            else
            {
                m_HistoryRenderMeshLines.Update(initData);
            }
        }
    }

	/// <summary>
	/// Creates four textured quads per car: shadow, body tinted with the car colour, overlay tinted
	/// by the coloring theme, and a white top layer. Ghosts get every colour component halved,
	/// alpha included. Other cars shift their render order down by 4 per order id, so their three
	/// body layers never interleave with another car's. Brake lights are placed from pixel
	/// positions on the overlay texture.
	/// </summary>
	private void InitRender(int carOrderId, bool isGhost, Color carColor)
	{
        const string shader = "texAlphaVertexColorUnlitFixedPipe";
        m_HistoryTargetMaterial = new Material(Shader.Find(shader));
        m_HistoryTargetMaterial.mainTexture = Resources.Load("Textures/Gui/target") as Texture2D;

        // Core render data
        m_RenderMeshes = new List<MeshRender.Mesh>(5);
        float carSize = 0.5f * m_Physics.GetBodyTextureLengthInMeters();
        Texture2D bottomTexture = null;
        for (int i = 0; i < 4; ++i)
	    {
            Vector3 currentMeshPosOffset = new Vector3(0f, 0f, 0);
		    // Half-length and half-width of the quad, giving a body twice as long as wide.
		    Vector2 sizeWH = new Vector2(carSize, 0.5f * carSize);

            // car
            MeshRender.MeshDef meshDef = new MeshRender.MeshDef();

            // Two triangles over the four vertices below, which span the quad diagonal.
            int[] meshIndices = new int[6];
            meshIndices[0] = 0;
            meshIndices[1] = 2;
            meshIndices[2] = 1;
            meshIndices[3] = 0;
            meshIndices[4] = 1;
            meshIndices[5] = 3;

            meshDef.SetIndices(meshIndices);

            List<Vector3> meshVertices = new List<Vector3>(4);
            List<Vector2> meshUvs = new List<Vector2>(4);
            List<Color> meshColors = new List<Color>(4);

	        meshVertices.Add(currentMeshPosOffset + new Vector3(-sizeWH.x, -sizeWH.y, 0));
	        meshVertices.Add(currentMeshPosOffset + new Vector3(sizeWH.x, sizeWH.y, 0));
	        meshVertices.Add(currentMeshPosOffset + new Vector3(-sizeWH.x, sizeWH.y, 0));
	        meshVertices.Add(currentMeshPosOffset + new Vector3(sizeWH.x, -sizeWH.y, 0));

	        meshUvs.Add(new Vector2(0, 0));
	        meshUvs.Add(new Vector2(1, 1));
	        meshUvs.Add(new Vector2(0, 1));
	        meshUvs.Add(new Vector2(1, 0));

            Color meshCol;
            switch (i)
            {
                case 1:
                    meshCol = carColor; // body
                    break;

                case 2:
                    switch (m_Physics.GetBodyColoringTheme())
                    {
                        case 0: meshCol = Color.white; break;
                        case 1: meshCol = carColor; break;
                        default: meshCol = Color.red; break;
                    }
                    break; // overlay

                default:
                    meshCol = Color.white;
                    break;
            }

            if (isGhost)
            {
                meshCol *= 0.5f;
            }
            
            meshColors.Add(meshCol);
            meshColors.Add(meshCol);
            meshColors.Add(meshCol);
            meshColors.Add(meshCol);

            meshDef.SetVertices(meshVertices, meshUvs, meshColors);

	        MeshRender.MeshInitData meshInitData = new MeshRender.MeshInitData();
            meshInitData.AddPrimitive(meshDef);

	        Material mat = new Material(Shader.Find(shader));
            int orderDiffId = m_UserCar ? 0 : (carOrderId + 1);
            switch (i)
            {
                case 0:
                    mat.mainTexture = Resources.Load("Textures/Cars/" + m_Physics.GetBodyTextureName() + "_shadow") as Texture2D;
                    m_RenderMeshes.Add(new MeshRender.Mesh(meshInitData, MeshRender.Mesh.E_Material.Custom, "CarShadow_"+m_DriverName, RenderOrderZCoords.c_CarShadow - orderDiffId, MeshRender.E_Layers.Default, mat));
                    break;
                default:
                    mat.mainTexture = Resources.Load("Textures/Cars/" + m_Physics.GetBodyTextureName() + "_" + i.ToString()) as Texture2D;
                    // The overlay texture is kept because brake-light positions are given in its
                    // pixel coordinates.
                    if (i == 2) { bottomTexture = mat.mainTexture as Texture2D;  }
                    m_RenderMeshes.Add(new MeshRender.Mesh(meshInitData, MeshRender.Mesh.E_Material.Custom, "Car_" + m_DriverName, RenderOrderZCoords.c_Car - 4 * orderDiffId + i, MeshRender.E_Layers.Default, mat));
                    break;
            }
        }

        // brake lights
        int brakeLightsTextureId;
        bool underCar;
        List<Vector2> brakeLightsCarRelativePos = m_Physics.GetBodyBrakeLights(out brakeLightsTextureId, out underCar);
        if (null != brakeLightsCarRelativePos && brakeLightsCarRelativePos.Count > 0)
        {
            Texture2D brakeLightsTexture = Resources.Load("Textures/braking_light" + brakeLightsTextureId) as Texture2D;

            m_BrakeLightsCarRelativePos = new List<Vector2>(brakeLightsCarRelativePos.Count);
            m_BrakeLightsRenderMeshes = new List<MeshRender.Mesh>(brakeLightsCarRelativePos.Count);

            float txWidth = bottomTexture.width;
            float txHeigth = bottomTexture.height;

            foreach (Vector2 brakeLightsCarRelativePo in brakeLightsCarRelativePos)
            {
                float y = (brakeLightsCarRelativePo.y >= 0) ? brakeLightsCarRelativePo.y : (txHeigth - brakeLightsCarRelativePos[0].y);

                // Converts pixel coordinates to a centre-relative range of -0.5 to 0.5, then
                // scales to the quad size. A 256 by 128 texture, a light at (20, 30) and carSize 2
                // give an offset of about (-1.69, -0.53).
                Vector2 posOnTexNormalizedZeroCenter = new Vector2(
                    (brakeLightsCarRelativePo.x / txWidth) - 0.5f,
                    (y / txHeigth) - 0.5f
                    );
                Vector2 releaivePosToCarRenderOffset = new Vector2(
                    posOnTexNormalizedZeroCenter.x * 2 * carSize,
                    posOnTexNormalizedZeroCenter.y * 2 * carSize * (txHeigth / txWidth));

                m_BrakeLightsCarRelativePos.Add(releaivePosToCarRenderOffset);

                // Light quads are 1.6 units square, white at alpha 0.35, and drawn under or above
                // the car as the physics data specifies.
                float lightSize = 1.6f;
                Color meshCol = new Color(1f, 1f, 1f, 0.35f);
	            Vector3 currentMeshPosOffset = new Vector3(0f, 0f, 0);
		        Vector2 sizeWH = new Vector2(lightSize * 0.5f, lightSize * 0.5f);

                // light
                MeshRender.MeshDef meshDef = new MeshRender.MeshDef();

                int[] meshIndices = new int[6];
                meshIndices[0] = 0;
                meshIndices[1] = 2;
                meshIndices[2] = 1;
                meshIndices[3] = 0;
                meshIndices[4] = 1;
                meshIndices[5] = 3;

                meshDef.SetIndices(meshIndices);

                List<Vector3> meshVertices = new List<Vector3>(4);
                List<Vector2> meshUvs = new List<Vector2>(4);
                List<Color> meshColors = new List<Color>(4);

	            meshVertices.Add(currentMeshPosOffset + new Vector3(-sizeWH.x, -sizeWH.y, 0));
	            meshVertices.Add(currentMeshPosOffset + new Vector3(sizeWH.x, sizeWH.y, 0));
	            meshVertices.Add(currentMeshPosOffset + new Vector3(-sizeWH.x, sizeWH.y, 0));
	            meshVertices.Add(currentMeshPosOffset + new Vector3(sizeWH.x, -sizeWH.y, 0));

	            meshUvs.Add(new Vector2(0, 0));
	            meshUvs.Add(new Vector2(1, 1));
	            meshUvs.Add(new Vector2(0, 1));
	            meshUvs.Add(new Vector2(1, 0));
	            
                meshColors.Add(meshCol);
                meshColors.Add(meshCol);
                meshColors.Add(meshCol);
                meshColors.Add(meshCol);

                meshDef.SetVertices(meshVertices, meshUvs, meshColors);

	            MeshRender.MeshInitData meshInitData = new MeshRender.MeshInitData();
                meshInitData.AddPrimitive(meshDef);

	            Material mat = new Material(Shader.Find(shader));
                mat.mainTexture = brakeLightsTexture;

                m_BrakeLightsRenderMeshes.Add(new MeshRender.Mesh(meshInitData, MeshRender.Mesh.E_Material.Custom, "BrakeLight_"+m_DriverName, underCar ? RenderOrderZCoords.c_CarBrakeLightsUnderCar : RenderOrderZCoords.c_CarBrakeLightsAboveCar, MeshRender.E_Layers.Default, mat));
            }
        }
    }
    #endregion

    /// <summary>
    /// Start state saved with a pending shape, so rows computed on later ticks use the same origin
    /// as the border.
    /// </summary>
    private class NMSCalcInput
    {
        public Vector2 m_CurPos;
        public Vector2 m_NormMoveDir;
        public float m_CurSpeed;

        public NMSCalcInput(Vector2 curPos, Vector2 normMoveDir, float curSpeed)
        {
            m_CurPos = curPos;
            m_NormMoveDir = normMoveDir;
            m_CurSpeed = curSpeed;
        }
    }

    /// <summary>
    /// One queued step. Selected and reached positions differ only when a collision cuts the move
    /// short, and m_CheckPointCrossedId stays -1 unless a checkpoint was stamped at enqueue time.
    /// </summary>
    private class C_PlannedPos
    {
        public Vector2 m_PosSelected;
        public Vector2 m_PosReached;
        public Vector2 m_MovementAtSelectedPos;
        public Vector2 m_DirAtCollision;
        
        public Pathfinding.E_ResultState m_State;
        public float m_GoalReachedAtStepTime;

        public NextMoveShape.S_Coefs m_Coefs;

        public int m_CheckPointCrossedId = -1;

        public C_PlannedPos(Vector2 posSelected, Vector2 posReached, Pathfinding.E_ResultState state, Vector2 movementAtSelected, float goalReachedStepTime, NextMoveShape.S_Coefs coefs, Vector2 dirAtCollision)
        {
            m_PosSelected = posSelected;
            m_PosReached = posReached;
            m_State = state;
            m_MovementAtSelectedPos = movementAtSelected;
            m_GoalReachedAtStepTime = goalReachedStepTime;
            m_Coefs = coefs;

            m_DirAtCollision = dirAtCollision;
        }

        public override string ToString()
        {
            return "(posSel:" + m_PosSelected + " posReached:" + m_PosReached + " speed:" + m_MovementAtSelectedPos.magnitude.ToString("0.00") + " state:" + m_State;
        }
    }

	/// <summary>
	/// Idle accepts a new step; Movement animates a real move; Crashed animates a stationary
	/// penalty step.
	/// </summary>
	private enum E_State{Idle, Movement, Crashed};

    /// <summary>
    /// Receives the logical start and end of each step as it begins, and of each undo.
    /// </summary>
    public interface I_OnMoveNotification
    {
        void OnMove(Vector2 from, Vector2 to);
    }

    /// <summary>
    /// Limits applied in TestSimulateMovement: the turn radius is never below m_MinTurnRadius, and
    /// the speed after a step is never below m_MinSpeed or c_MinimalSpeed.
    /// </summary>
    public struct S_MovementProps
    {
        public float m_MinTurnRadius;
        public float m_MinSpeed;

        public S_MovementProps(float minTurnRadius, float minSpeed)
        {
            m_MinTurnRadius = minTurnRadius;
            m_MinSpeed = minSpeed;
        }

        public void InitDefault()
        {
            m_MinTurnRadius = 4f;
            m_MinSpeed = 0;
        }
    }

    /// <summary>
    /// Committed step. m_AfterCollision marks the stationary steps recorded during crash penalty.
    /// </summary>
    private struct S_HistoryItem
    {
        public DbTrajectories.Trajectory.S_Move m_Move;
        public Vector2 m_MoveDir;
        public bool m_AfterCollision;

        public S_HistoryItem(DbTrajectories.Trajectory.S_Move move, Vector2 dir)
        {
            m_Move = move;
            m_MoveDir = dir;
            m_AfterCollision = false;
        }

        public S_HistoryItem(DbTrajectories.Trajectory.S_Move move, Vector2 dir, bool afterCollision)
        {
            m_Move = move;
            m_MoveDir = dir;
            m_AfterCollision = afterCollision;
        }
    }
}
