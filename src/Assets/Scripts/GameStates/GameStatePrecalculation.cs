/*
 * Precomputes AI driving trajectories: for each track, every combination of car, AI setting and
 * start position is driven by an AI Car until it reaches the goal, fails pathfinding or runs past
 * the history limit. In single-thread mode one Car advances one step per Tick and
 * SwitchToNextCalculation walks the combinations. In multithread mode GenerateJobs queues one
 * C_Job per combination to JobManager, and UpdateMT collects finished jobs into DbTrajectories,
 * saved either per track or once at the end. Progress is appended to a log file.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

/// <summary>
/// State for precalculating AI paths for cars as we are unhappy with current AI.
/// </summary>
public class GameStatePrecalculation : GameStates.State
{
    /// <summary>
    /// Start runs inside the constructor, so the settings file is loaded, the log is rewritten and
    /// the first track is built during construction; m_Jobs exists only in multithread mode, and
    /// only the multithread paths touch it.
    /// </summary>
    public GameStatePrecalculation(bool useMultithread, string definitionFileName, string dbTrajSaveFile, string dbTrajLoadFile, bool perTrackDb)
    {
        m_UseMultithread = useMultithread;

        m_DefinitionFileName = definitionFileName;
        m_DbTrajLoadFile = dbTrajLoadFile;
        m_DbTrajSaveFile = dbTrajSaveFile;
        m_PerTrackDb = perTrackDb;
        m_StepInSeconds = 1.0f;

        if (m_UseMultithread)
        {
            m_Jobs = new List<C_Job>();
        }

        Start(definitionFileName);
    }

    public override void Tick(float stepTimeSec)
    {
        m_DbgCalcStep++;

        if (!m_Finished)
        {
            if (m_UseMultithread)
            {
                UpdateMT();
            }
            else
            {
                // Single-thread mode advances the current car by one planned step per Tick.
                DoCalculation(0.5f);
            }
        }
    }

    //===================================================================
    void Start(string definitionFileName)
    {
        m_Finished = false;

        m_Settings = new PrecalcSettings(definitionFileName);

        m_DbgCalcStep = 0;
        m_CurrentTrack = 0;
        m_CurrentStartPos = 0;
        m_CurrentCar = 0;
        m_CurrentAi = 0;

        // The log lives in the platform's persistent data folder, and WriteAllText replaces any
        // log from an earlier run, so every later line is appended after this header.
        m_LogFilename = Application.persistentDataPath + "/precalclog.txt";
        File.WriteAllText(m_LogFilename, "Precalculation, cars: "+m_Settings.CarsCount
            + " tracks: " + m_Settings.TracksCount + " recalcOnlyTracks: " + m_Settings.OnlyRecalcTracksMode + " ai: " + m_Settings.AiSettingsCount + "\n");

        // With one shared database it is created once here and preloaded from the load file; in
        // per-track mode InitTrack creates an empty one for each track instead.
        if (m_PerTrackDb == false)
        {
            m_DbTrajectories = new DbTrajectories();
            m_DbTrajectories.PreInit(m_Settings, m_DbTrajLoadFile);
        }
        InitTrack();
        // Multithread mode builds its Cars inside the jobs, so only single-thread mode needs a Car
        // here; InitTrack must run first because the Car is placed on m_Track.
        if (!m_UseMultithread) 
        {
            InitPathfinding();
        }
    }

    //===================================================================
    public override void Deactivate()
    {
    }

    //===================================================================
    public override void OnMyGUI()
    {
        float iTextHeight = 20.0f;
        Rect textLayout = new Rect(20,20, 400, iTextHeight);

        GUI.Label(textLayout, "Ini file: "+m_DefinitionFileName); textLayout.y += iTextHeight;
        GUI.Label(textLayout, "step: "+m_DbgCalcStep); textLayout.y += iTextHeight;

        if (!m_UseMultithread)
        {
            GUI.Label(textLayout, "tracks: " + m_CurrentTrack + "/" + m_Settings.TracksCount + " cars: " + m_CurrentCar + "/" + m_Settings.CarsCount +
                                " ai: " + m_CurrentAi + "/" + m_Settings.AiSettingsCount + " startPos: " + m_CurrentStartPos + "/" + m_Track.GetStartPosCount()); textLayout.y += iTextHeight;
            GUI.Label(textLayout, "Carpos: " + m_Car.GetPos() + " AproxDriven: " + m_Car.GetAproxTrackDistanceFromStart()); textLayout.y += iTextHeight;
        }
        else
        {
            // Jobs done is derived from the queue length: 2 cars, 3 AI settings and 4 start
            // positions give 24 jobs, and with 10 still queued the label shows 14/24.
            int totalJobs = m_Settings.CarsCount * m_Settings.AiSettingsCount * m_Track.GetStartPosCount();
            GUI.Label(textLayout, "tracks: " + m_CurrentTrack + "/" + m_Settings.TracksCount + " jobs done: " + (totalJobs - m_Jobs.Count) + "/" + totalJobs); textLayout.y += iTextHeight;
        }

        // m_CurrentTrack reaches TracksCount only after the last track has been saved, which is
        // the end condition in both modes.
        if (m_CurrentTrack == m_Settings.TracksCount)
        {
            GUI.Label(textLayout, "   FINISHED");
            textLayout.y += iTextHeight;
        }
    }

    //===================================================================
    void UpdateMT()
    {
        // An empty queue means the current track has no jobs yet, so this Tick only generates them
        // and results are collected from the next Tick on.
        if (m_Jobs.Count == 0)
        {
            GenerateJobs();
        }
        else
        {
            // process result jobs
            while (m_Jobs.Count > 0 && m_Jobs[0].IsFinished())
            {
                // Results are taken strictly from the front, so a finished job waits behind an
                // unfinished one and trajectories enter the database in job creation order; the
                // result and the info text both read the job's Car, so they must come before
                // Destroy, and a null result means the goal was not reached.
                DbTrajectories.Trajectory resultTraj = m_Jobs[0].CreateResultTrajectory(m_DbTrajectories);
                if (resultTraj != null)
                {
                    LogAppend("   " + m_Jobs[0].GetResultInfoText() + "\n");
                    m_DbTrajectories.AddTrajectory(resultTraj);
                }
                else
                {
                    LogAppend("   " + m_Jobs[0].GetResultInfoText() + "FAILED\n");
                }
                m_Jobs[0].Destroy();
                m_Jobs.RemoveAt(0);
            }

            // generate next jobs when all of jobs are done
            if (m_Jobs.Count == 0)
            {
                // end of calculation of track, save results
                SaveFinishedCalculation();

                // init for next track
                m_CurrentTrack++;
                // Once the queue has drained and the track is saved, either the next track is
                // built, with its jobs generated on the next Tick, or, after the last track, the
                // shared database is written once and Tick stops calculating.
                if (m_CurrentTrack < m_Settings.TracksCount)
                {
                    InitTrack();
                }
                else
                {
                    m_Finished = true;

                    if (!m_PerTrackDb)
                    {
                        m_DbTrajectories.Save(m_DbTrajSaveFile);
                    }
                }
            }
        }
    }

    //===================================================================
    void GenerateJobs()
    {
        // Start positions vary fastest, then AI settings, then cars, which is the same order
        // single-thread mode walks; every job gets the same start vector for the current track.
        for (int iCar = 0; iCar < m_Settings.CarsCount; iCar++)
        {
            for (int iAi = 0; iAi < m_Settings.AiSettingsCount; iAi++)
            {
                for (int iStart = 0; iStart < m_Track.GetStartPosCount(); iStart++)
                {
                    Vector2 startMoveDir = GetStartMoveDirForCars();
                    C_Job job = new C_Job(m_Track, m_Settings, iCar, iAi, iStart, m_StepInSeconds, startMoveDir);
                    m_Jobs.Add(job);
                    JobManager.GetInstance().AddJob(job);
                }
            }
        }
    }

    //===================================================================
    void DoCalculation(float timeBudgetSec)
    {
        // A reached goal is detected only on the Tick after the step that reached it; that Tick
        // logs the run as successful and begins the next combination.
        if (!m_Car.IsGoalReached())
        {
            // do a single tick in race time
            m_Car.DoPlannedStep(true);

			m_Car.PreCalcForceMovementToFinish();

            // A run ends as failed when pathfinding fails or when the car's history holds more
            // than c_RaceTimeLimit (400) entries, so a car that never arrives cannot run forever.
            if (m_Car.IsPathfindingFailed() || m_Car.GetHistorySize() > c_RaceTimeLimit)
            {
                LogCalculatedPath(" FAILED ");

                if (!SwitchToNextCalculation())
                {
                    m_Finished = true;
                }
            }
        }
        else
        {
            LogCalculatedPath("");
            if (!SwitchToNextCalculation())
            {
                m_Finished = true;
            }
        }
    }

    //===================================================================
    void InitTrack()
    {
        if (m_Track != null)
        {
            m_Track.Destroy();
        }

        // Per-track mode starts each track with an empty database and no load file, so results
        // from different tracks are never mixed.
        if (m_PerTrackDb)
        {
            m_DbTrajectories = new DbTrajectories();
            m_DbTrajectories.PreInit(m_Settings, null);
        }

        m_Track = new TrackHolderVec(m_Settings.GetTrackName(m_CurrentTrack), true);

        LogAppend("Track: " + m_Settings.GetTrackName(m_CurrentTrack) + "\n");
    }

    //===================================================================
    Vector2 GetStartMoveDirForCars()
    {
        // The start vector keeps the track's start direction and takes its length from the track's
        // start speed; for example, direction (3,4) with speed 10 gives (6,8).
        float startSpeed = m_Settings.GetTrackStartSpeed(m_CurrentTrack);
        Vector2 startMoveDir = startSpeed * m_Track.GetStartMoveVectorForCars().normalized;
        return startMoveDir;
    }

    //===================================================================
    void InitPathfinding()
    {
        m_SingleCalcTimer = new HighResolutionTimer();

        Vector2 startMoveDir = GetStartMoveDirForCars();

        // The Car is built from the current car, AI and start-position indexes, so those indexes
        // must be advanced before this runs.
        m_Car = new Car(m_Settings.GetCar(m_CurrentCar), m_Track, m_Track.GetStartPos(m_CurrentStartPos), startMoveDir, "Precalc", Car.CarOwner.npc, 0.0f, 0);
        m_Car.ActivateAI(m_StepInSeconds, m_Settings.GetAiSetting(m_CurrentAi));
    }

    //===================================================================
    void LogCalculatedPath(string status)
    {
        LogAppend(" " + status + " Car: " + m_Settings.GetCar(m_CurrentCar)
            + " Ai: " + m_Settings.GetAiSetting(m_CurrentAi).m_InitXmlName
            + " StartPos: " + m_CurrentStartPos
            + (m_Car.IsGoalReached() ? " Time: " + m_Car.GetFinalTimeAtGoal().ToString("0.000") : "")
            );
    }

    //===================================================================
    void SaveFinishedCalculation()
    {
        if (m_PerTrackDb)
        {
            string trackName = m_Track.GetTrackName();
            // Each per-track database name is the save path plus the track name, e.g. save path Db
            // and track name Loop give Db_Loop.bytes.
            string trajDbFileName = m_DbTrajSaveFile + "_" + trackName + ".bytes";
            m_DbTrajectories.Save(trajDbFileName);
        }
    }

    //===================================================================
    bool SwitchToNextCalculation()
    {
        // The indexes roll over like an odometer: with 2 start positions and 3 AI settings, start
        // position 1 with AI 2 goes to start position 0, AI 0 and the next car.
        bool switchingPerformed = true;

        m_CurrentStartPos++;
        if (m_CurrentStartPos == m_Track.GetStartPosCount())
        {
            m_CurrentStartPos = 0;
            m_CurrentAi++;

            if (m_CurrentAi == m_Settings.AiSettingsCount)
            {
                m_CurrentAi = 0;
                m_CurrentCar++;

                if (m_CurrentCar == m_Settings.CarsCount)
                {
                    m_CurrentCar = 0;
                    // The track index advances and the finished track is saved before the end
                    // check, so the last track is saved too.
                    m_CurrentTrack++;

                    // end of calculation of track, save results
                    SaveFinishedCalculation();

                    if (m_CurrentTrack == m_Settings.TracksCount)
                    {
                        switchingPerformed = false;
                    }
                    else
                    {
                        InitTrack();
                    }
                }
            }
        }

        // No new Car is created after the last track, because m_CurrentTrack then equals
        // TracksCount and is past every track.
        if (switchingPerformed)
        {
            InitPathfinding();
        }

        return switchingPerformed;
    }

    //===================================================================
    void LogAppend(string txt)
    {
        File.AppendAllText(m_LogFilename, txt);
    }

    //===================================================================

    readonly bool m_UseMultithread;

    string m_DefinitionFileName;
    string m_DbTrajLoadFile;
    string m_DbTrajSaveFile;
    bool m_PerTrackDb;
    PrecalcSettings m_Settings;

    const float c_GameTickSimulateStep = 0.3f;
    const int c_RaceTimeLimit = 400;

    static int m_DbgCalcStep = 0;

    bool m_Finished;

    string m_LogFilename;

    float m_StepInSeconds;

    int m_CurrentTrack;
    int m_CurrentStartPos;
    int m_CurrentCar;
    int m_CurrentAi;

    TrackHolderVec m_Track;
    Car m_Car;
    DbTrajectories m_DbTrajectories;

    List<C_Job> m_Jobs;

    HighResolutionTimer m_SingleCalcTimer;

    /// <summary>
    /// Job for calculating single path
    /// </summary>
    private class C_Job : JobManager.Job
    {
        public C_Job(TrackHolderVec track, PrecalcSettings precalcSettings, int carIndex, int aiIndex, int startIndex, float stepInSeconds, Vector2 carStartMoveDir)
        {
            m_Track = track;
            m_PrecalcSettings = precalcSettings;
            m_CarIndex = carIndex;
            m_AiIndex = aiIndex;
            m_StartIndex = startIndex;
            m_StepInSeconds = stepInSeconds;

            // Each job builds its own Car from its indexes at construction, so jobs never share a
            // Car and all start from the same kind of state.
            m_Car = new Car(m_PrecalcSettings.GetCar(m_CarIndex), m_Track, m_Track.GetStartPos(m_StartIndex), carStartMoveDir, "Precalc", Car.CarOwner.npc, 0.0f, 0);
            m_Car.ActivateAI(m_StepInSeconds, m_PrecalcSettings.GetAiSetting(m_AiIndex));
        }

        // returns true if finished
        public override bool Execute()
        {
            // Mirrors DoCalculation: one planned step per call, returning true once the goal was
            // reached on an earlier call, or the run fails, or it exceeds c_RaceTimeLimit.
            bool finished = false;

            if (!m_Car.IsGoalReached())
            {
                // do a single tick in race time
                m_Car.DoPlannedStep(true);

				m_Car.PreCalcForceMovementToFinish();

                if (m_Car.IsPathfindingFailed() || m_Car.GetHistorySize() > c_RaceTimeLimit)
                {
                    finished = true;
                }
            }
            else
            {
                finished = true;
            }

            return finished;
        }

        public void Destroy()
        {
            m_Car.Destroy();
            m_Car = null;
        }

        public string GetResultInfoText()
        {
            return "Car: " + m_PrecalcSettings.GetCar(m_CarIndex)
                + " Ai: " + m_PrecalcSettings.GetAiSetting(m_AiIndex).m_InitXmlName
                + " StartPos: " + m_StartIndex
                + (m_Car.IsGoalReached() ? " Time: " + m_Car.GetFinalTimeAtGoal().ToString("0.000") : "")
                ;
        }

        public DbTrajectories.Trajectory CreateResultTrajectory(DbTrajectories forDbTrajectories)
        {
            if (m_Car.IsGoalReached())
            {
                CarPhysicsCreator.IniConfig carConfig = m_PrecalcSettings.GetCar(m_CarIndex);
                DbTrajectories.CarSpecification carSpecification = new DbTrajectories.CarSpecification();
                // A new IniConfig is built from the settings' config instead of storing the
                // settings' own object in the trajectory.
                carSpecification.m_CarConfig = new CarPhysicsCreator.IniConfig(carConfig);
                carSpecification.m_AiDef = m_PrecalcSettings.GetAiSetting(m_AiIndex).m_InitXmlName;

                // GetTrackIdAddIfNotThere gives the track's id in the target database and
                // registers the track name there first if needed; the start index is narrowed to
                // short.
                DbTrajectories.Trajectory newTrajectory = new DbTrajectories.Trajectory( 
                                                                    forDbTrajectories.GetTrackIdAddIfNotThere(m_Track.GetTrackName()), 
                                                                    (short)m_StartIndex, 
                                                                    carSpecification);

                m_Car.FillTrajectoryFromHistory(newTrajectory);
                newTrajectory.SetResultTime(m_Car.GetFinalTimeAtGoal());

                return newTrajectory;
            }
            else
            {
                return null;
            }
        }

        TrackHolderVec m_Track = null;
        PrecalcSettings m_PrecalcSettings;

        int m_CarIndex;
        int m_AiIndex;
        int m_StartIndex;
        float m_StepInSeconds;
        Car m_Car = null;
    };
}
