/*
 * Parses one racing event definition from XML and runs that event. GameEventDef reads child
 * elements into rewards, time-attack limits, a date window and a list of races, and derives from
 * which of these are present whether the event has AI opponents. GameMode builds a GameEvent from
 * a definition index and switches to the loading state. GameEvent tracks the current race and the
 * accumulated points per car. After each race a RaceInfo is built from the cars at the goal,
 * reading the standings from before the race; ApplyRaceInfo then adds this race's points and, on
 * the final race, pays rewards and stores the event status.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using UnityEngine;

public class GameEventDef
{
    //max val meens the best p1,p2,p3 static place
    public static int[] c_PointsPerPosition = new int[]{ 4, 2, 1, 0 }; 

    public class Rewards
    {
        /// <summary>
        /// Reward values for places 1 to 3, read from the p1, p2 and p3 attributes in that order.
        /// </summary>
        private int[] m_RacePosition = new int[3];
        public Rewards(XmlNode node)
        {
            XmlHelper.GetValueOfAttribute(node, "p1", out m_RacePosition[0], true);
            XmlHelper.GetValueOfAttribute(node, "p2", out m_RacePosition[1], true);
            XmlHelper.GetValueOfAttribute(node, "p3", out m_RacePosition[2], true);
        }
        public override string ToString()
        {
            return "(" + m_RacePosition[0] + " " + m_RacePosition[1] + " " + m_RacePosition[2] + ")";
        }
        public int Get(int position)
        {
            // Places 0 to 2 map to the stored values and any place from 3 up yields 0. For
            // example, Get(1) returns the p2 value and Get(3) returns 0.
            return position < 3 ? m_RacePosition[position] : 0; 
        }
    }

    public class TimeAttackLimits
    {
        /// <summary>
        /// Race-time thresholds for places 1 to 3. RaceInfo gives the player the first place whose
        /// threshold is above the finish time.
        /// </summary>
        public readonly float[] m_RacePosition = new float[3];
        public TimeAttackLimits(XmlNode node)
        {
            XmlHelper.GetValueOfAttribute(node, "p1", out m_RacePosition[0], true);
            XmlHelper.GetValueOfAttribute(node, "p2", out m_RacePosition[1], true);
            XmlHelper.GetValueOfAttribute(node, "p3", out m_RacePosition[2], true);
        }
        public override string ToString()
        {
            return RegionSettings.GetInstance().ConvertRaceTimeToString(m_RacePosition[0], "0", "00.00")
                   + " / " + RegionSettings.GetInstance().ConvertRaceTimeToString(m_RacePosition[1], "0", "00.00") 
                   + " / " + RegionSettings.GetInstance().ConvertRaceTimeToString(m_RacePosition[2], "0", "00.00");
        }
    }

    public class LimitDate
    {
        public enum E_State
        {
            Error,
	        NotStarted,
	        Active,
	        Finished
        }

        public readonly DateTime m_From;
        public readonly DateTime m_To;
        public readonly E_State m_State;

        /// <summary>
        /// Both dates must parse before the state attribute is read. If either parse fails, the
        /// state is Error whatever the state attribute says.
        /// </summary>
        public LimitDate(XmlNode node)
        {
            bool fail = false;
            string temp;
            XmlHelper.GetValueOfAttribute(node, "from", out temp, true);
            if (!DateTime.TryParse(temp, out m_From))
            {
                fail = true;
            }

            XmlHelper.GetValueOfAttribute(node, "to", out temp, true);
            if (!DateTime.TryParse(temp, out m_To))
            {
                fail = true;
            }

            if (fail)
            {
                m_State = E_State.Error;
            }
            else
            {
                XmlHelper.GetValueOfAttribute(node, "state", out temp, true);
                // Only the first character of the state attribute matters. '0', '1' and '2' map to
                // NotStarted, Active and Finished, and any other character maps to Error.
                switch (temp[0]) 
                {
                    case '0':
                        m_State = E_State.NotStarted;
                        break;
                    case '1':
                        m_State = E_State.Active;
                        break;
                    case '2':
                        m_State = E_State.Finished;
                        break;
                    default:
                        m_State = E_State.Error;
                        break;
               };
            }
        }
        public override string ToString()
        {
            // The D format prints each date in the current culture's long date pattern.
            return "(" + m_State + " " + m_From.ToString("D") + " " + m_To.ToString("D")+ ")";
        }
    }

    public class SingleRace
    {
        public readonly string m_TrackName;
        public readonly float m_AiTimeBest;
        public readonly float m_AiTimeWorst;
        public SingleRace(XmlNode node)
        {
            XmlHelper.GetValueOfAttribute(node, "track", out m_TrackName, true);
            XmlHelper.GetValueOfAttribute(node, "aiTimeBest", out m_AiTimeBest, false);
            XmlHelper.GetValueOfAttribute(node, "aiTimeWorst", out m_AiTimeWorst, false);
        }
        public override string ToString()
        {
            return m_TrackName;
        }
    }

    //------------------------------------

    public int m_ZoneId;
    public string m_Name;
    public string m_Id;
    public int m_TutorialId;
    public bool m_Leaderboard;
    public int m_ExpLimit;
    public CarPhysicsCreator.IniConfig m_CarToUseByUser;
    public string m_CarCategoriesUser;
    public string m_CarCategoriesAi;
    public TimeAttackLimits m_TimeAttackLimits;
    public bool m_WithAiOpponents;
    public Rewards  m_RewardMoney;
    public Rewards  m_RewardExp;
    public LimitDate m_LimitDate;
    public List<SingleRace> m_SingleRaces;

    public GameEventDef(XmlNode eventXmlNode, int zoneId)
    {
        m_ZoneId = zoneId;

        // Defaults are set before parsing so that an ExpLimit element, when present, overrides the
        // zero. Without one the limit stays 0.
        InitDefaultValues();
        InitFromXmlNode(eventXmlNode);
    }

    /// <summary>
    /// Returns the event id as the leaderboard name only when the leaderboard flag is on, otherwise
    /// null. GameEventsDB.GetEventByLeaderboard relies on that null to skip events.
    /// </summary>
    public string GetOnlineLeaderboardName()
    {
        return m_Leaderboard ? m_Id : null;
    }

    private void InitDefaultValues()
    {
        m_ExpLimit = 0;
    }

    private void InitFromXmlNode(XmlNode eventXmlNode)
    {
        // The list is created before the loop, so an event without Race elements gets an empty
        // list rather than null.
        m_SingleRaces = new List<SingleRace>();

        XmlNodeList nodes = eventXmlNode.ChildNodes;
        // Children are handled by element name in document order. A repeated element of the same
        // kind overwrites the earlier one, except Race, which appends, so race order follows the
        // XML. Comments, text nodes and unknown names are ignored.
        foreach (XmlNode node in nodes)
        {
            switch (node.Name) 
            {
                case "Name":
                    XmlHelper.GetValueOfAttribute(node, "val", out m_Name, true);
                    XmlHelper.GetValueOfAttribute(node, "id", out m_Id, true);
                    int lb;
                    XmlHelper.GetValueOfAttribute(node, "leaderboard", out lb, false);
                    XmlHelper.GetValueOfAttribute(node, "tutorial", out m_TutorialId, false);
                    // Only the value 1 turns the leaderboard on; any other value leaves it off.
                    m_Leaderboard = (1 == lb);
                    break;
                case "ExpLimit":
                    XmlHelper.GetValueOfAttribute(node, "val", out m_ExpLimit, true);
                    break;
                case "Cars":
                    XmlHelper.GetValueOfAttribute(node, "user", out m_CarCategoriesUser, false);
                    // When the ai attribute lookup reports failure, the AI car categories fall
                    // back to the user categories.
                    if (!XmlHelper.GetValueOfAttribute(node, "ai", out m_CarCategoriesAi, false))
                    {
                        m_CarCategoriesAi = m_CarCategoriesUser;
                    }
                    break;
                case "UserCar":
                    m_CarToUseByUser = new CarPhysicsCreator.IniConfig(node);
                    break;
                case "TimeAttack":
                    m_TimeAttackLimits = new TimeAttackLimits(node);
                    break;
                case "RewardMoney":
                    m_RewardMoney = new Rewards(node);
                    break;
                case "RewardExp":
                    m_RewardExp = new Rewards(node);
                    break;
                case "Race":
                    m_SingleRaces.Add(new SingleRace(node));
                    break;
                case "LimitDate":
                    m_LimitDate = new LimitDate(node); 
                    break;

                case "#comment":
                    break;
                case "#text":
                    break;

                default:
                    break;
            }
        }

        // Computed after the whole loop, so element order does not matter. An event has AI
        // opponents only when it has neither a LimitDate nor a TimeAttack element, so time-attack
        // and dated events are raced alone.
        m_WithAiOpponents = (null == m_LimitDate && null == m_TimeAttackLimits);

        CheckEventConsistency();
    }

    private void CheckEventConsistency()
    {
        if (m_Leaderboard)
        {
        }
    }
};

/// <summary>
/// Holds the events database and the user status. Each GameEvent it creates keeps a reference back
/// to it to reach the user status.
/// </summary>
public class GameMode
{
    //onscreen flow handling
    //onscreen sceen loading + gameplay

    private GameEventsDB m_EventsDB;
    private GameEvent m_EventInProgress;
    private UserStatus m_UserStatus;

    public GameMode(GameEventsDB eventsDB, UserStatus userStatus)
    {
        m_EventsDB = eventsDB;
        m_UserStatus = userStatus;
    }

    public GameEventsDB GetEventsDB()
    {
        return m_EventsDB;
    }

    public UserStatus GetUserStatus()
    {
        return m_UserStatus;
    }

    /// <summary>
    /// Creates the event from the definition at this global index, then switches to the loading
    /// state. The functor is kept in the event so that ActivateGameStateItWasCreatedFrom can bring
    /// back the state that started it.
    /// </summary>
    public void InitializeEvent(int eventIndex, Action originatingGameStateInitFunctor)
    {
        m_EventInProgress = new GameEvent(m_EventsDB.GetEventDef(eventIndex), this, originatingGameStateInitFunctor);
        GameStates.GetInstance().SwitchTo(new GameStateMenu2Loading(m_EventInProgress, null));
    }
};

public class GameEvent
{
    public class RaceInfo
    {
	    //only for single races
	    public List<Car> m_Cars;
        /// <summary>
        /// Set only when the event has AI opponents.
        /// </summary>
        public int[] m_CarsOrder; //index from best time to worst

        //common
	    public int m_PlayerPosition;
	    public GameEventDef.TimeAttackLimits m_TimeAttackLimits;
        public bool m_FinalRace;
        public bool m_IsOnlineChallenge;

        //event info 
        public bool m_MoreRacesInEvent;
        /// <summary>
        /// Each car's points before this race, in car index order, copied from the event's
        /// intermediate results. Set only with AI opponents.
        /// </summary>
        public int[] m_ScoreBeforeThisRace;

	    //only when race is final
	    public int m_FinalPosition;
	    public int m_PlayerRewardMoney;
	    public int m_PlayerRewardExp;

        //random number generators initial values for specific events
        public GameStateInGame.RandomSeeds m_RandomSeeds;

        private class Record
        {
            public int m_CarIndex;
            public float m_Time;
            public Record(int index, float time)
            {
                m_CarIndex = index;
                m_Time = time;
            }
        };

        /// <summary>
        /// The last car in carsAtGoal is treated as the player. With AI opponents the cars are
        /// ranked by finish time; in time attack the place comes from the thresholds; with neither,
        /// the place stays 0. This must be built before ApplyRaceInfo for the same race, because it
        /// reads the standings that ApplyRaceInfo then updates.
        /// </summary>
        public RaceInfo(List<Car> carsAtGoal, GameEvent gameEvent, GameStateInGame.RandomSeeds randomSeeds)
        {
            m_Cars = carsAtGoal;
            m_RandomSeeds = randomSeeds;

            m_TimeAttackLimits = gameEvent.GetTimeAttackLimits();
            m_IsOnlineChallenge = gameEvent.IsOnlineChallenge();

            if (gameEvent.WithAiOpponents())
            {
                List<Record> sortedResults = new List<Record>(m_Cars.Count);
                int index = 0;
                foreach (Car c in m_Cars)
                {
                    sortedResults.Add(new Record(index, c.GetFinalTimeAtGoal()));
                    index++;
                }
                // Sorts by ascending time. List.Sort is not stable, so cars with equal times may
                // come out in either order.
                sortedResults.Sort(CompareRecordsByTime);

                m_CarsOrder = new int[sortedResults.Count];
                for (int i = 0; i < sortedResults.Count; i++)
                {
                    m_CarsOrder[i] = sortedResults[i].m_CarIndex;
                    // The player is the last entry of m_Cars, so its place is the sorted position
                    // of index Count - 1.
                    if (sortedResults[i].m_CarIndex == m_Cars.Count -1)
                    {
                        m_PlayerPosition = i;
                    }
                }

                List<IntermediateResult> totalGameRes = gameEvent.GetIntermediateResults();
                m_ScoreBeforeThisRace = new int[totalGameRes.Count];
                for (int i = 0; i < totalGameRes.Count; ++i)
                {
                    m_ScoreBeforeThisRace[i] = totalGameRes[i].m_Points;
                }
            }
            else if (null != m_TimeAttackLimits)
            {
                // Time attack uses only the first car. The place is the first threshold the time
                // beats: with limits 45, 55, 65 and a time of 50, the check fails at 45 and passes
                // at 55, giving place 1. A time of 70 beats none and gives place 3, which
                // Rewards.Get turns into 0.
                float time = m_Cars[0].GetFinalTimeAtGoal();
                int i = 0;
                for (; i < m_TimeAttackLimits.m_RacePosition.Length; i++)
                {
                    if (time < m_TimeAttackLimits.m_RacePosition[i])
                    {
                        break;
                    }
                }

                m_PlayerPosition = i;
            }

            m_FinalRace = gameEvent.IsCurrentRaceTheLast();
            m_MoreRacesInEvent = !gameEvent.IsOneRaceInEvent();
            // The final position and the rewards are computed only on the last race of the event.
            if (m_FinalRace)
            {
                if (m_MoreRacesInEvent) 
                {
                    // The player's standing sits at the last index, matching the player being the
                    // last car.
                    int playerIndex = m_ScoreBeforeThisRace.Length - 1;
                    // This race's points are added here because the standings read above do not
                    // yet include this race. Example: standings 5, 3, 6, 4 (the player is car 3
                    // with 4) and order 2, 3, 0, 1, so the player gets 2 + 4 = 6. Car 2 gets 4 + 6
                    // = 10 and counts as ahead; car 0 gets 1 + 5 = 6, a tie, which does not count;
                    // car 1 gets 0 + 3 = 3. The final position is 1.
                    int playerPoints = GameEventDef.c_PointsPerPosition[m_PlayerPosition]
                        + m_ScoreBeforeThisRace[playerIndex];
                    m_FinalPosition = 0; 
                    for (int i = 0; i < m_CarsOrder.Length; i++)
                    {
                        if (m_CarsOrder[i] != playerIndex) 
                        {
                            int points = GameEventDef.c_PointsPerPosition[i]
                                + m_ScoreBeforeThisRace[m_CarsOrder[i]];
                            if (points > playerPoints) 
                            {
                                m_FinalPosition++;
                            }
                        }
                    }
                }
                else
                {
                    // With a single race, the final position is simply this race's place.
                    m_FinalPosition = m_PlayerPosition;
                }

                gameEvent.GetRewards(m_FinalPosition,
                    out m_PlayerRewardMoney, out m_PlayerRewardExp);
            }
        }

        /// <summary>
        /// Orders records by ascending time; equal times compare as 0.
        /// </summary>
        static private int CompareRecordsByTime(Record a, Record b)
        {
            if (a.m_Time < b.m_Time)
            {
                return -1;
            }
            else if (a.m_Time > b.m_Time)
            {
                return 1;
            }

            return 0;
        }
    };

    /// <summary>
    /// Accumulated points for one car. GameEvent's list of these is indexed like m_Cars, with the
    /// player last.
    /// </summary>
    private class IntermediateResult
    {
	    public int m_Points;
        public IntermediateResult ()
        {}
    };

    //------------------

    public GameEvent(GameEventDef def, GameMode gameMode,  Action functorToInitOriginatingGameState)
    {
        m_GameDef = def;
        m_CurrentRaceIndex = 0;
        m_GameMode = gameMode;
        m_FunctorToInitOriginatingGameState = functorToInitOriginatingGameState;

        // Opponents are chosen first because the results list below is sized from
        // GetOpponentsCount. It gets one entry per opponent plus one for the player, or a single
        // entry without AI.
        if (def.m_WithAiOpponents)
        {
            InitOpponents(def, (null != def.m_CarToUseByUser));
        }

        int numRes = 1 + GetOpponentsCount();
        m_IntermediateResults = new List<IntermediateResult>(numRes);
        for (int i = 0; i < numRes; i++)
        {
            m_IntermediateResults.Add(new IntermediateResult());
        }
    }

    public UserStatus GetUserStatus() 
    {
        return m_GameMode.GetUserStatus();
    }

    public GameEventDef GetEventDef() 
    { 
        return m_GameDef; 
    }
    /// <summary>
    /// Indexes the races with m_CurrentRaceIndex, which starts at 0 and is advanced only by
    /// SwitchToNextRace.
    /// </summary>
    public GameEventDef.SingleRace GetCurrentRace()
    {
        return m_GameDef.m_SingleRaces[m_CurrentRaceIndex];
    }
    public int GetTutorialId()
    {
        return m_GameDef.m_TutorialId;
    }
    public int GetCurrentRaceIndex() { return m_CurrentRaceIndex; }
    public bool IsCurrentRaceTheLast()
    {
        return m_CurrentRaceIndex == m_GameDef.m_SingleRaces.Count-1;
    }

    /// <summary>
    /// Money is the reward for the given place. Experience is summed over every place from the
    /// stored event status minus 1 down to the given place, so only improving on the stored status
    /// pays; with no stored status, the status counts as 3. Examples: no stored status and place 0
    /// gives Get(2) + Get(1) + Get(0); stored status 1 and place 0 gives Get(0) only; a place at or
    /// above the status gives 0.
    /// </summary>
    public void GetRewards(int playerPosition, out int rewardMoney, out int rewardExp)
    {
        UserStatus userStatus = m_GameMode.GetUserStatus();
        
        rewardMoney = 0;
        rewardExp = 0;
        if (null != m_GameDef.m_RewardMoney)
        {
            rewardMoney = m_GameDef.m_RewardMoney.Get(playerPosition);
        }
        if (null != m_GameDef.m_RewardExp)
        {
            int status;
            float time;
            if (!userStatus.GetEventStatus(m_GameDef.m_Id, out status, out time))
            {
                status = 3;
            }

            rewardExp = 0;
            for (int i = (status-1); i >= playerPosition; i--)
            {
                rewardExp += m_GameDef.m_RewardExp.Get(i);
            }
        }
    }
    public bool IsOneRaceInEvent()
    {
        return 1 == m_GameDef.m_SingleRaces.Count;
    }

    List<IntermediateResult> GetIntermediateResults()
    {
        return m_IntermediateResults;
    }
    
    public GameEventDef.TimeAttackLimits GetTimeAttackLimits()
    {
        return m_GameDef.m_TimeAttackLimits;
    }
    public bool IsOnlineChallenge()
    {
        // An event counts as an online challenge exactly when it has a date window.
        return null != m_GameDef.m_LimitDate;
    }
    public bool WithAiOpponents()
    {
        return m_GameDef.m_WithAiOpponents;
    }
    public string GetOnlineLeaderboardName()
    {
        return m_GameDef.GetOnlineLeaderboardName();
    }

    //---- AI opponents api

    public int GetOpponentsCount()
    {
        // Returns 0 while no opponents are set, which is the case for events without AI.
        return null != m_Opponents ? m_Opponents.Count : 0;
    }
    public OpponentsSelector.Opponent GetOpponent(int index)
    {
        return m_Opponents[index];
    }
    /// <summary>
    /// The intermediate results list keeps the size it was given in the constructor.
    /// </summary>
    public void SetOpponents(List<OpponentsSelector.Opponent> opponents)
    {
        m_Opponents = opponents;
    }

    public CarPhysicsCreator.IniConfig GetForcedCarForUser()
    {
        return m_GameDef.m_CarToUseByUser;
    }

    //---- private functional api 

    public void ActivateGameStateItWasCreatedFrom()
    {
        // Calls the functor passed at construction.
        m_FunctorToInitOriginatingGameState.Invoke();
    }

    public void SwitchToNextRace()
    {
        m_CurrentRaceIndex++;
    }

    /// <summary>
    /// Each car earns c_PointsPerPosition for its place. For example, order 2, 3, 0, 1 gives car 2
    /// four points, car 3 two, car 0 one and car 1 none. Time-attack races have no order and add
    /// nothing.
    /// </summary>
    public void ApplyRaceInfo(RaceInfo raceInfo)
    {
        if (raceInfo.m_CarsOrder != null)
        {
            for (int i = 0; i < raceInfo.m_CarsOrder.Length; i++)
            {
                int index = raceInfo.m_CarsOrder[i];
                int points = GameEventDef.c_PointsPerPosition[i];
                m_IntermediateResults[index].m_Points += points;
            }
        }

        // On the final race, the rewards computed by RaceInfo are paid and the final position is
        // stored under this event's id.
        if (raceInfo.m_FinalRace) 
        {
            m_GameMode.GetUserStatus().ChangeMoney(raceInfo.m_PlayerRewardMoney);
            m_GameMode.GetUserStatus().ChangeExp(raceInfo.m_PlayerRewardExp);
            float time = 0.0f;
            UserStatus.GhostRecord ghost = null;
            // A ghost of the first car, holding its time and copied history, is kept only for
            // events without AI opponents; otherwise null is passed.
            if (!m_GameDef.m_WithAiOpponents)
            {
                time = raceInfo.m_Cars[0].GetFinalTimeAtGoal();
                ghost = new UserStatus.GhostRecord(raceInfo.m_Cars[0].GetCarPhsIniConfig(), time);
                raceInfo.m_Cars[0].CopyHistory(ghost);
            }

            m_GameMode.GetUserStatus().UpdateEventStatus(m_GameDef.m_Id, raceInfo.m_FinalPosition, ghost);
        }
    }

    public UserStatus.GhostRecord GetGhostIfRecorded()
    {
        return m_GameMode.GetUserStatus().GetEventGhostRecord(m_GameDef.m_Id);
    }

	//------------------------------------------------ ai opponents generation
    
    private void InitOpponents(GameEventDef def, bool playerFixedStartPos)
    {
        const int maxOpponents = 3;

        // Loads one trajectory database per race, in race order, from a path built from the track
        // name.
        List<DbTrajectories> trajectories = new List<DbTrajectories>(def.m_SingleRaces.Count);
        foreach (GameEventDef.SingleRace race in def.m_SingleRaces)
        {
            trajectories.Add(new DbTrajectories("Trajectories/DbTrajectory_" + race.m_TrackName));
        }

        OpponentsSelector oppSelector = new OpponentsSelector(def, trajectories, maxOpponents, playerFixedStartPos);
        m_Opponents = oppSelector.GetOpponents();
    }

    //--------------------   

    private GameEventDef m_GameDef;
    private GameMode m_GameMode;
    private Action m_FunctorToInitOriginatingGameState;
    
    private int m_CurrentRaceIndex;
    private List<OpponentsSelector.Opponent> m_Opponents;
    private List<IntermediateResult> m_IntermediateResults;
};
