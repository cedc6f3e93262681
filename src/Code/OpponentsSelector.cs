/*
 * Picks AI opponents for a multi-race event from recorded trajectories, choosing one car, one AI
 * setting and one trajectory per race for each opponent. FillCars groups every trajectory whose
 * car is allowed for AI into CarHolder entries, then into AI entries per AI definition, then into
 * per-race lists. ChooseOpponents then draws cars at random against shared RaceState objects, one
 * per race, which record the start positions and result-time sections already taken, so that
 * opponents start apart and finish spread over the race's time window. Cars that cannot fill every
 * race cleanly are kept back and used by a best-score fallback, and the constructor repeats the
 * whole fill-and-choose cycle until it succeeds or runs out of attempts.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

using static CarPhysicsCreator;

public class OpponentsSelector
{
    /// <summary>
    /// Start slot reserved for the player when playerFixedStartPos is set. RaceState has
    /// opponentsCount + 1 start slots, so this index exists only when there are at least two
    /// opponents.
    /// </summary>
    private static int c_PlayerFixedStartPosIndex = 2;

#region INTERFACE***********************************************************
    /// <summary>
    /// One chosen opponent. m_RaceTrajectories holds one trajectory per race, in race order, all
    /// recorded with the same car and AI definition.
    /// </summary>
    public class Opponent
    {
        public IniConfig m_Car;
        public string m_Name;
        public List<DbTrajectories.Trajectory> m_RaceTrajectories;
        /// <summary>
        /// True when the opponent was placed in the first phase, which gave every race a free start
        /// slot and a free time section. False when the fallback phase placed it.
        /// </summary>
        public bool m_FullFit;    //<br> result time holded

        public Opponent(IniConfig carConfig, string name, int racesCount, bool fullFit)
        {
            m_Car = carConfig;
            m_Name = name;
            m_RaceTrajectories = new List<DbTrajectories.Trajectory>(racesCount);
            m_FullFit = fullFit;
        }

        /// <summary>
        /// Reads the first race trajectory, so it needs at least one race.
        /// </summary>
        public void DbgLog(string logFilename)
        {
            File.AppendAllText(logFilename, "Car: " + m_Car.ToString() + " Ai: " + m_RaceTrajectories[0].GetCarSpecification().m_AiDef +
                                            " Name: " + m_Name + "  " + m_RaceTrajectories[0].GetResultTime() + " fullfit:" + m_FullFit + "\n");
        }
    }

    /// <summary>
    /// Each attempt rebuilds the car pool, because ChooseOpponents removes cars from m_Cars and
    /// swaps the list out as it runs.
    /// </summary>
    public OpponentsSelector(GameEventDef eventDef, List<DbTrajectories> trajDbList, int opponentsCount, bool playerFixedStartPos)
    {
        const int maxAttempts = 100;
        int iter = maxAttempts;
        bool result = false;

        do
        {
            FillCars(eventDef, trajDbList);
            DbgLogCars();
            result = ChooseOpponents(eventDef, opponentsCount, playerFixedStartPos);
            // After 100 failed attempts the loop stops anyway. GetOpponents then returns whatever
            // the last attempt built, which can hold fewer than opponentsCount entries.
            if (--iter == 0)
            {
                break;
            }
        }
        while (!result);
    }

    /// <summary>
    /// Returns the list held by the selector, not a copy.
    /// </summary>
    public List<Opponent> GetOpponents()
    {
        return m_Result;
    }
#endregion

#region INTERNALS***********************************************************
    private List<Opponent> m_Result;
    /// <summary>
    /// Working pool of cars, rebuilt by FillCars and drained by ChooseOpponents.
    /// </summary>
    private List<CarHolder> m_Cars = new List<CarHolder>(16);

    /// <summary>
    /// The position of each trajectory database in trajDbList is used as the race index. It must
    /// therefore be below eventDef.m_SingleRaces.Count, the number of per-race lists each AI
    /// allocates.
    /// </summary>
    private void FillCars(GameEventDef eventDef, List<DbTrajectories> trajDbList)
    {
        //loading all trajectories grouped by car config
        m_Cars.Clear();
        for (int trackIter = 0; trackIter < trajDbList.Count; ++trackIter)
        {
            DbTrajectories db = trajDbList[trackIter];
            int numTraj = db.GetTrajectoriesCount();

            for (int trajIter = 0; trajIter < numTraj; trajIter++)
            {
                DbTrajectories.Trajectory traj = db.GetTrajectory(trajIter);
                DbTrajectories.CarSpecification carSpec = traj.GetCarSpecification();

                //checking if car can be used
                if (!carSpec.m_CarConfig.IsInCategories(eventDef.m_CarCategoriesAi))
                {
                    continue; //skipping this car
                }

                // Cars whose config is not in eventDef.m_CarCategoriesAi never enter the pool.
                AddTrajToCars(traj, eventDef.m_SingleRaces.Count, trackIter);
            }
        }
    }

    /// <summary>
    /// Returns false only when the fallback phase cannot give some opponent a trajectory for every
    /// race. The constructor then retries, and this method starts again from fresh RaceState
    /// objects.
    /// </summary>
    private bool ChooseOpponents(GameEventDef eventDef, int opponentsCount, bool playerFixedStartPos)
    {
        m_Result = new List<Opponent>(opponentsCount);

        //filling race states
        List<CarHolder> restCars = new List<CarHolder>(m_Cars.Count);
        List<RaceState> races = new List<RaceState>(eventDef.m_SingleRaces.Count);
        for (int raceIter = 0; raceIter < eventDef.m_SingleRaces.Count; raceIter++)
        {
            // Each race gets opponentsCount time sections over [m_AiTimeBest, m_AiTimeWorst] and
            // opponentsCount + 1 start slots, one of them for the player.
            races.Add(new RaceState(opponentsCount, opponentsCount+1, eventDef.m_SingleRaces[raceIter].m_AiTimeBest, eventDef.m_SingleRaces[raceIter].m_AiTimeWorst, playerFixedStartPos));
        }

        //iterating to find AIs that fit to both races
        List<string> pickedNames = NamesHolder.GetInstance().GetNames(opponentsCount);
        // Collects the cars removed by the same-folder cut in pass 0, and serves as the pool for
        // pass 1.
        List<CarHolder> fittedCars = new List<CarHolder>(64);
        // Pass 0 spreads opponents over car folders. Pass 1 gives the cut cars another chance,
        // with no cutting.
        for (int shrinkIteration = 0; shrinkIteration < 2; ++shrinkIteration)//2nd iteration with fitted cars
        {
            // Each round either adds an opponent, or moves the drawn car to restCars, so the pool
            // shrinks or the result grows until the result is full or the pool is empty.
            while ((m_Result.Count < opponentsCount) && (m_Cars.Count > 0))//if found less cars we have to pick only 1 trajs (at all)
            {
                int carIter = GlobalRandom.GetInstance().GetInt(m_Cars.Count);

                //checking for trajs to fit
                List<DbTrajectories.Trajectory> fittedTrajs;
                int fittedAiIndex;
                // anySection false demands a free time section as well as a free start slot in
                // every race.
                int score = m_Cars[carIter].GetScore(races, out fittedTrajs, out fittedAiIndex, false);

                //number of trajs depends on count of race events
                if (score == RaceState.MaxScore * races.Count)
                {
                    // Each race adds 0 or MaxScore, so only a car that fits all races gets here.
                    // With two races the score must be 2.
                    Opponent opp = new Opponent(m_Cars[carIter].m_CarConfig, pickedNames[m_Result.Count], races.Count, true);

                    for (int trajIter = 0; trajIter < races.Count; trajIter++)
                    {
                        DbTrajectories.Trajectory traj = fittedTrajs[trajIter];

                        //remove start pos
                        races[trajIter].m_StartPosUsed[traj.GetStartPosIndex()] = true;

                        //remove time section
                        int timeSectionIndex = races[trajIter].GetTimeSectionIndex(traj.GetResultTime());
                        // Marking the slot and section blocks every later opponent from taking the
                        // same ones.
                        races[trajIter].m_TimeSectionUsed[timeSectionIndex] = true;

                        //add traj to new opponent
                        opp.m_RaceTrajectories.Add(traj);
                    }

                    //adding new opponent
                    m_Result.Add(opp);

                    //cutting cars from same class
                    if (shrinkIteration == 0 && GlobalRandom.GetInstance().GetInt(10) < 8)
                    {
                        // When GetInt(10) is below 8, every car from the same folder, including
                        // the one just picked, leaves the pool for fittedCars. Otherwise the
                        // picked car stays and can be drawn again for another opponent.
                        string carFolder = m_Cars[carIter].m_CarConfig.m_CarFolder;
                        for (int iter = m_Cars.Count - 1; iter >= 0; --iter)
                        {
                            if (carFolder == m_Cars[iter].m_CarConfig.m_CarFolder)
                            {
                                fittedCars.Add(m_Cars[iter]);
                                m_Cars.RemoveAt(iter);
                            }
                        }
                    }
                }
                else
                {
                    //saving car for rest picking
                    restCars.Add(m_Cars[carIter]);
                    // A car that fails to fit every race is not tried again in the first phase,
                    // but stays a candidate for the fallback.
                    m_Cars.RemoveAt(carIter);
                }
            }

            //moving fitted cars back
            if (shrinkIteration == 0)
            {
                // Cars still in the pool after pass 0, which happens when the result filled up,
                // are dropped here. Only the cut cars remain for pass 1.
                m_Cars = fittedCars;
            }
        }

        //rest iteration
        while (m_Result.Count < opponentsCount)
        {
            //find car to pick with highest score for rest opponents
            int restBestScore = -1;
            int restBestScIndex = -1;
            int restBestAiIndex = - 1;
            List<DbTrajectories.Trajectory> restBestTrajs = null; 
            // Fallback phase: every kept-back car is scored with anySection true, so taken time
            // sections are ignored. The time still has to lie in the race window, and the start
            // slot still has to be free.
            for (int carIter = 0; carIter < restCars.Count; carIter++)
            {
                List<DbTrajectories.Trajectory> trajs;
                int fittedAiIndex;
                int score = restCars[carIter].GetScore(races, out trajs, out fittedAiIndex, true);

                // The strict comparison keeps the first car on ties. Since the best score starts
                // at -1, even a car scoring 0 is chosen, and no car is found only when restCars is
                // empty.
                if (score > restBestScore)
                {
                    restBestScore = score;
                    restBestScIndex = carIter;
                    restBestAiIndex = fittedAiIndex;
                    restBestTrajs = trajs;
                }
            }

            if (restBestScIndex < 0)//no car left to pick
            {
                return false;
            }

            // The car is not removed from restCars, so it can supply more than one fallback
            // opponent.
            CarHolder restCar = restCars[restBestScIndex];

            Opponent opp = new Opponent(restCar.m_CarConfig, pickedNames[m_Result.Count], races.Count, false);

            for (int raceIter = 0; raceIter < races.Count; ++raceIter)
            { 
                DbTrajectories.Trajectory traj = restBestTrajs[raceIter];

                if (traj == null)
                {
                    // For a race the chosen AI could not fit, take its trajectory with a free
                    // start slot whose time is closest to the window's midpoint. This may lie
                    // outside the window.
                    traj = restCar.m_AIs[restBestAiIndex].FindPossibleTrajectory(raceIter, races[raceIter]);
                }
                else
                {
                    int restIdx = races[raceIter].GetTimeSectionIndex(traj.GetResultTime());
                    // A trajectory found by scoring lies inside the window, so it also claims its
                    // time section, which narrows the choices left for the first-phase rule.
                    if (restIdx >= 0)//traj may not hasve had place for it's time and hense out of trafique time section
                    {
                        races[raceIter].m_TimeSectionUsed[restIdx] = true;
                    }
                }

                if (traj != null)
                {
                    races[raceIter].m_StartPosUsed[traj.GetStartPosIndex()] = true;
                    opp.m_RaceTrajectories.Add(traj);
                }
                else
                {
                    // The partly built opponent is discarded, but this race's earlier marks stay,
                    // so the whole attempt is abandoned.
                    return false;
                }
            }

            m_Result.Add(opp);
        }

        return true;
    }

    /// <summary>
    /// Finds the car by config Equals with a linear scan, then either adds the trajectory under
    /// that car or starts a new CarHolder.
    /// </summary>
    private void AddTrajToCars(DbTrajectories.Trajectory traj, int tracksCount, int trackEventIndex)
    {
        //searching for matching car
        int carIter = 0;
        while (carIter < m_Cars.Count)
        {
            if (traj.GetCarSpecification().m_CarConfig.Equals(m_Cars[carIter].m_CarConfig))
            {
                break;
            }
            ++carIter;
        }

        if (carIter == m_Cars.Count)
        {
            m_Cars.Add(new CarHolder(traj, tracksCount, trackEventIndex));
        }
        else
        {
            m_Cars[carIter].AddTraj(traj, tracksCount, trackEventIndex);
        }
    }

    /// <summary>
    /// Shared occupancy of one race during a single ChooseOpponents call: which time sections and
    /// start slots are taken, and the time window they divide.
    /// </summary>
    private class RaceState
    {
        /// <summary>
        /// Score for one race that got a fitting trajectory. A car's full score is therefore
        /// MaxScore times the race count.
        /// </summary>
        public const int MaxScore = 1;
        public bool[] m_TimeSectionUsed;
        public bool[] m_StartPosUsed;
        public float m_TimeBest;
        public float m_TimeWorst;

        public RaceState(int opponentsCount, int startPosCount, float timeBest, float timeWorst, bool playerFixedStartPos)
        {
            m_TimeSectionUsed = new bool[opponentsCount];
            m_StartPosUsed = new bool[startPosCount];
            if (playerFixedStartPos)
            {
                m_StartPosUsed[OpponentsSelector.c_PlayerFixedStartPosIndex] = true;
            }
            m_TimeBest = timeBest;
            m_TimeWorst = timeWorst;
        }

        /// <summary>
        /// A trajectory fits when its start slot is free and its result time is inside the window.
        /// Its time section must also be free unless anySection is set.
        /// </summary>
        public bool DoesTrafectoryFit(DbTrajectories.Trajectory traj, bool anySection)
        {
            if (!m_StartPosUsed[traj.GetStartPosIndex()])
            {
                int timeSectionIndex = GetTimeSectionIndex(traj.GetResultTime());
            
                if (timeSectionIndex >= 0 && (anySection || !m_TimeSectionUsed[timeSectionIndex]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits the window into equal sections, one per opponent. For example, best 60, worst 80
        /// and 4 sections give sections of 5, so time 67 maps to 7 / 5 = 1. A time outside the
        /// window gives -1.
        /// </summary>
        public int GetTimeSectionIndex(float resultTime)
        {
            if (resultTime >= m_TimeBest && resultTime <= m_TimeWorst)
            {
                float timeSectionDuration = (m_TimeWorst - m_TimeBest) / m_TimeSectionUsed.Length;
                float t = resultTime - m_TimeBest;

                int timeSectionIndex = (int)(t / timeSectionDuration);
                // A time equal to the worst time would compute index Length. With the example, 20
                // / 5 = 4, which is clamped to 3.
                return Mathf.Min(timeSectionIndex, m_TimeSectionUsed.Length - 1);
            }
            return -1;
        }
    }

    /// <summary>
    /// All trajectories recorded with one car config, split by AI definition. The constructor
    /// always adds one AI, so m_AIs is never empty.
    /// </summary>
    private class CarHolder
    {
        public IniConfig m_CarConfig;
        public List<AI> m_AIs;

        public CarHolder(DbTrajectories.Trajectory traj, int tracksCount, int trackEventIndex)
        {
            m_CarConfig = traj.GetCarSpecification().m_CarConfig;
            m_AIs = new List<AI>(4);
            m_AIs.Add(new AI(traj, tracksCount, trackEventIndex));
        }

        public void AddTraj(DbTrajectories.Trajectory traj, int tracksCount, int trackEventIndex)
        {
            //searching for matching AI
            for (int aiiter = 0; aiiter < m_AIs.Count; ++aiiter)
            {
                // AI definitions are matched by string equality. The trajectory goes into the list
                // for its race.
                if (m_AIs[aiiter].m_AiDef == traj.GetCarSpecification().m_AiDef)
                {
                    //fill track event
                    m_AIs[aiiter].m_TracksTrajs[trackEventIndex].Add(traj);
                    return;
                }
            }

            //new AI
            m_AIs.Add(new AI(traj, tracksCount, trackEventIndex));
        }

        public void DbgLog(string logFilename)
        {
            File.AppendAllText(logFilename, "Car: " + m_CarConfig.ToString() + "\n");
            foreach (AI ai in m_AIs)
            {
                ai.DbgLog(logFilename);
            }
        }

        /// <summary>
        /// Scores each AI on all races and returns the best score, with that AI's index and
        /// per-race trajectories, where null marks a race it could not fit. Ties between equally
        /// scored AIs are broken at random.
        /// </summary>
        public int GetScore(List<RaceState> races, out List<DbTrajectories.Trajectory> chosenTrajs, out int aiIndex, bool anySection)
        {
            int[] scores = new int[m_AIs.Count];
            List<List<DbTrajectories.Trajectory>> aisTrajs = new List<List<DbTrajectories.Trajectory>>(m_AIs.Count);

            for (int aiIter = 0; aiIter < m_AIs.Count; aiIter++)
            {
                List<DbTrajectories.Trajectory> tempTrajs;
                scores[aiIter] = m_AIs[aiIter].GetScore(races, out tempTrajs, anySection);
                aisTrajs.Add(tempTrajs);
            }

            int maxscore = scores[0];
            List<int> maxscoreAis = new List<int>(m_AIs.Count);
            maxscoreAis.Add(0);
            for (int aiIter = 1; aiIter < m_AIs.Count; aiIter++)
            {
                if (scores[aiIter] > maxscore)
                {
                    maxscore = scores[aiIter];
                    maxscoreAis.Clear();
                    maxscoreAis.Add(aiIter);
                }
                else if (scores[aiIter] == maxscore)
                {
                    maxscoreAis.Add(aiIter);
                }
            }

            int rand = GlobalRandom.GetInstance().GetInt(maxscoreAis.Count);
            aiIndex = maxscoreAis[rand];
            chosenTrajs = aisTrajs[aiIndex];
            return maxscore;
        }

        /// <summary>
        /// One AI definition for a car, holding its recorded trajectories per race.
        /// </summary>
        public class AI
        {
            public string m_AiDef;
            /// <summary>
            /// Outer index is the race, matching the RaceState list order. Inner lists hold
            /// trajectories recorded on that race.
            /// </summary>
            public List<List<DbTrajectories.Trajectory>> m_TracksTrajs;

            public AI(DbTrajectories.Trajectory traj, int tracksCount, int trackEventIndex)
            {
                m_AiDef = traj.GetCarSpecification().m_AiDef;
                m_TracksTrajs = new List<List<DbTrajectories.Trajectory>>(tracksCount);
                for (int iter = 0; iter < tracksCount; ++iter)
                {
                    m_TracksTrajs.Add(new List<DbTrajectories.Trajectory>(4));
                }
                m_TracksTrajs[trackEventIndex].Add(traj);
            }

            public void DbgLog(string logFilename)
            {
                File.AppendAllText(logFilename, "  AI: " + m_AiDef + "\n");
                for (int raceIter = 0; raceIter < m_TracksTrajs.Count; raceIter++)
                {
                    File.AppendAllText(logFilename, "    Track: " + raceIter + "\n");
                    foreach (DbTrajectories.Trajectory traj in m_TracksTrajs[raceIter])
                    {
                        File.AppendAllText(logFilename, "      traj, start: " + traj.GetStartPosIndex() + " time: " + (traj.GetResultTime() + "\n"));
                    }
                }
            }

            /// <summary>
            /// Sums the per-race scores. chosenTrajs always gets one entry per race, null where
            /// nothing fit.
            /// </summary>
            public int GetScore(List<RaceState> races, out List<DbTrajectories.Trajectory> chosenTrajs, bool anySection)
            {
                int rating = 0;
                chosenTrajs = new List<DbTrajectories.Trajectory>(races.Count);

                for (int raceIter = 0; raceIter < races.Count; ++raceIter)
                {
                    DbTrajectories.Trajectory fittedTraj;

                    rating += (GetScoreForRace(races[raceIter], m_TracksTrajs[raceIter], out fittedTraj, anySection));
                    chosenTrajs.Add(fittedTraj);
                }

                return rating;
            }

            /// <summary>
            /// Ignores time sections and the window bounds. For example, with window 60–80 the
            /// target is 70, so a trajectory of 72 beats one of 65. It returns null only when every
            /// trajectory's start slot is taken, or there are none.
            /// </summary>
            public DbTrajectories.Trajectory FindPossibleTrajectory(int raceIndex, RaceState raceState)
            {
                DbTrajectories.Trajectory bestFittedTraj = null;
                float bestDist = float.MaxValue;

                List<DbTrajectories.Trajectory> raceTrajs = m_TracksTrajs[raceIndex];

                for (int trajIter = 0; trajIter < raceTrajs.Count; trajIter++)
                {
                    if (raceState.m_StartPosUsed[raceTrajs[trajIter].GetStartPosIndex()])
                    {
                        continue;
                    }

                    float rt = raceTrajs[trajIter].GetResultTime();
                    float dist = Mathf.Abs(rt - 0.5f * (raceState.m_TimeBest + raceState.m_TimeWorst));
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestFittedTraj = raceTrajs[trajIter];//any traj at set startPos
                    }
                }

                return bestFittedTraj;
            }

            /// <summary>
            /// Returns MaxScore with the first fitting trajectory, or 0 with null.
            /// </summary>
            private int GetScoreForRace(RaceState raceState, List<DbTrajectories.Trajectory> trajs, out DbTrajectories.Trajectory selectedTraj, bool anySection)
            {
                if (trajs.Count == 0)//no trajectory of this AI for the race
                {
                    selectedTraj = null;
                    return 0;
                }

                //starting from random index
                int startInext = GlobalRandom.GetInstance().GetInt(trajs.Count);
                // The scan starts at a random index and wraps once around the list, so each
                // trajectory is tested exactly once. The random start keeps the same AI from
                // always offering the same trajectory.
                int trajIter = startInext;
                do
                {
                    if (raceState.DoesTrafectoryFit(trajs[trajIter], anySection))
                    {
                        selectedTraj = trajs[trajIter];
                        return RaceState.MaxScore;
                    }

                    ++trajIter;
                    if (trajs.Count == trajIter)
                    {
                        trajIter = 0;
                    }
                } while (trajIter != startInext);

                selectedTraj = null;
                return 0;
            }
        }
    }

    private void DbgLogCars()
    {
    }
#endregion
}
