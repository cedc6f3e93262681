/*
 * Shows the outcome of a finished race, submits the player's time to an online leaderboard and
 * then shows the scores ranked around the player. The constructor starts the submission. Tick
 * polls the pending request each frame and retries failed uploads a limited number of times. Once
 * the server gives a final answer, Tick drops that request and starts a fetch of nearby scores.
 * OnMyGUI draws results and status on the left half of the screen and the fetched leaderboard on
 * the right half. Its bottom button hands the race info back to the event and either returns to
 * the state the event came from or starts the next race.
 */
using UnityEngine;

public class GameStateMenuRaceResults : GameStates.State
{
    public GameStateMenuRaceResults(GameEvent eventInProgress,
                                    GameEvent.RaceInfo raceInfo)
    {
        m_EventInProgress = eventInProgress;
        m_RaceInfo = raceInfo;
        // The first-time flag lets the submission show its submitting message; retries leave the
        // failure text from Tick in place instead.
        SubmitOnlineScore(/*first time*/true);
    }

    public override void Tick(float stepTimeSec)
    {
        // Null when nothing was submitted (no leaderboard name, or user not validated online) or
        // after a final answer was handled, so the block then does nothing.
        if (m_OnlineScoreSubmit != null)
        {
            bool finishStatus = false;
            bool saveScoreInChallenge = false;
            switch (m_OnlineScoreSubmit.GetState())
            {
                case OnlineSystems.E_StateLeaderboardSetScore.InProgress:
                    break;
                case OnlineSystems.E_StateLeaderboardSetScore.Set:
                    // new time updated, great
                    m_StatusBar = "Your new best time updated!";
                    finishStatus = true;
                    saveScoreInChallenge = true;
                    break;
                case OnlineSystems.E_StateLeaderboardSetScore.NotSetAsLower:
                    // not updated because better time already exists.
                    m_StatusBar = "Better time already in DB";
                    finishStatus = true;
                    saveScoreInChallenge = true;
                    break;

                case OnlineSystems.E_StateLeaderboardSetScore.ChallengeNotOpenYet:
                    m_StatusBar = "Challenge not open yet";
                    finishStatus = true;
                    break;
                case OnlineSystems.E_StateLeaderboardSetScore.ChallengeClosed:
                    m_StatusBar = "Challenge closed";
                    finishStatus = true;
                    break;
                case OnlineSystems.E_StateLeaderboardSetScore.ChallengeNotFound:
                    m_StatusBar = "Challenge not found";
                    finishStatus = true;
                    break;

                case OnlineSystems.E_StateLeaderboardSetScore.FailedToSet:
                case OnlineSystems.E_StateLeaderboardSetScore.InternalError:
                    // With the limit of 5, failures one to five each issue a new request, shown as
                    // 1/5 to 5/5; from the sixth failure on no request is made and finishStatus
                    // stays false.
                    ++m_ScoreUpdateRetriesCount;
                    m_StatusBar = "Server communication failed (" + m_OnlineScoreSubmit.GetState() + ").";
                    if (m_ScoreUpdateRetriesCount <= c_ScoreUpdateRetriesCount)
                    {
                        SubmitOnlineScore();
                        m_StatusBar += "Retrying " + m_ScoreUpdateRetriesCount + "/" + c_ScoreUpdateRetriesCount;
                    }
                    break;
                default:
                    break;
            }
            // Only an accepted score or an already better stored score marks the challenge as
            // taken part in; the challenge-state answers finish without marking it.
            if (saveScoreInChallenge && m_RaceInfo.m_IsOnlineChallenge)
            {
                OnlineUserStatusHolder.GetInstance().GetUserStatus().SetParticipatedChallenge(m_EventInProgress.GetOnlineLeaderboardName());
            }
            if (finishStatus)
            {
                // Clearing the request first keeps this block from running on later ticks, so the
                // scores fetch starts just once.
                m_OnlineScoreSubmit = null;
                ActivateGetScores();
            }
        }
    }
    public override void OnMyGUI()
    {
        float fontHeight = 20f;
        Rect rect = new Rect(m_ScreenEdgeGap, m_ScreenEdgeGap, ScreenInfo.width / 2 - 2 * m_ScreenEdgeGap, fontHeight);
        if (!m_RaceInfo.m_IsOnlineChallenge)
        {
            // The position is zero-based, so 0 is shown as 1.
            GUI.Label(rect, "Your position: " + (m_RaceInfo.m_PlayerPosition + 1));
            rect.y += fontHeight;
        }
        // single player
        if (m_RaceInfo.m_CarsOrder == null)
        {
            // Without a finishing order only the player's car, at index 0, is listed.
            GUI.Label(rect, "Your time: " + RegionSettings.GetInstance().ConvertRaceTimeToString(m_RaceInfo.m_Cars[0].GetFinalTimeAtGoal()));
            rect.y += fontHeight;
            // time attack under user control
            if (m_RaceInfo.m_TimeAttackLimits != null)
            {
                GUI.Label(rect, "TimeAttack limits: " + m_RaceInfo.m_TimeAttackLimits);
                rect.y += fontHeight;
            }
        }
        else
        {
            // m_CarsOrder maps finishing position to car index; e.g. if m_CarsOrder[0] is 2, the
            // first row shows car 2's driver and time.
            for (int posIndex = 0; posIndex < m_RaceInfo.m_CarsOrder.Length; ++posIndex)
            {
                int carIdx = m_RaceInfo.m_CarsOrder[posIndex];
                Car car = m_RaceInfo.m_Cars[carIdx];

                string data = (posIndex + 1) + ") " + car.GetDriverName() + " " +
                              RegionSettings.GetInstance().ConvertRaceTimeToString(car.GetFinalTimeAtGoal());
                // Points are shown only while more races remain. The points table is indexed by
                // finishing position and the earlier total by car index, so a car with 12 points
                // whose position earns 8 reads "P: 12 + 8 = 20".
                if (m_RaceInfo.m_MoreRacesInEvent)
                {
                    int pointsAtT = GameEventDef.c_PointsPerPosition[posIndex];
                    string pointStr = " P: " + m_RaceInfo.m_ScoreBeforeThisRace[carIdx] + " + " + pointsAtT +
                                      " = " + (m_RaceInfo.m_ScoreBeforeThisRace[carIdx] + pointsAtT);
                    data += pointStr;
                }
                GUI.Label(rect, data);
                rect.y += fontHeight;
            }
            // A gap of three rows separates the standings from the lines drawn below.
            rect.y += 3 * fontHeight;
        }

        if (m_RaceInfo.m_FinalRace && !m_RaceInfo.m_IsOnlineChallenge)
        {
            GUI.Label(rect, "Your Reward $: " + m_RaceInfo.m_PlayerRewardMoney);
            rect.y += fontHeight;
            GUI.Label(rect, "Your Reward Exp: " + m_RaceInfo.m_PlayerRewardExp);
            rect.y += fontHeight;
        }
        rect.y += 2 * fontHeight;
        GUI.Label(rect, m_StatusBar);

        // The leaderboard column starts just right of the screen middle and uses the same width
        // and row height as the left column.
        rect = new Rect(ScreenInfo.width / 2 + m_ScreenEdgeGap, m_ScreenEdgeGap,
                              ScreenInfo.width / 2 - 2 * m_ScreenEdgeGap, fontHeight);
        OnGUILeaderboard(rect);

        float tipWidth = ScreenInfo.width / 4;
        float tipHeight = ScreenInfo.height / 8;
        // next race
        rect = new Rect((ScreenInfo.width - tipWidth - 2 * m_ScreenEdgeGap) / 2f, // left
                        ScreenInfo.height - m_ScreenEdgeGap - tipHeight,          // top
                        tipWidth, tipHeight);
        // The label depends on whether this was the final race. The race info is applied to the
        // event before either switch, so the event holds this race's results when it moves on.
        if (GUI.Button(rect, m_RaceInfo.m_FinalRace ? registry.gui.cont : registry.gui.nextRace))
        {
            m_EventInProgress.ApplyRaceInfo(m_RaceInfo);
            if (m_RaceInfo.m_FinalRace)
            {
                m_EventInProgress.ActivateGameStateItWasCreatedFrom();
            }
            else
            {
                m_EventInProgress.SwitchToNextRace();
                GameStates.GetInstance().SwitchTo(new GameStateInGame(m_EventInProgress));
            }
        }
    }
    // ---- implementation details --------------------------------------------
    private const int c_ScoreUpdateRetriesCount = 5;
    /// <summary>
    /// Sends the player's car time, converted to a leaderboard score, together with the car's extra
    /// info. Nothing is sent when the event has no online leaderboard name; a user not validated
    /// online only gets a status message.
    /// </summary>
    private void SubmitOnlineScore(bool firstTime = false)
    {
        string lbName = m_EventInProgress.GetOnlineLeaderboardName();
        if (lbName != null) // uploadible to DB?
        {
            // only if we are validated online
            if (OnlineUserStatusHolder.GetInstance().IsValidatedOnline())
            {
                Car playersCar = m_RaceInfo.m_Cars[0];
                string userName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
                int score = LeaderboardTimeToScore.TimeToScore(playersCar.GetFinalTimeAtGoal());
                string extInfo = playersCar.GetCarPhsIniConfig().GetExtInfoForScore();
                m_OnlineScoreSubmit = OnlineSystems.GetInstance().LeaderboardSetScore(userName, lbName, score, extInfo);
                if (firstTime)
                {
                    m_StatusBar = "Submiting result to server"; // display only first time
                }
            }
            else
            {
                m_StatusBar = "User not validated online";
            }
        }
    }
    /// <summary>
    /// Asks for up to 5 scores above and 5 below the current user on the event's leaderboard;
    /// OnGUILeaderboard draws them once the request is Done.
    /// </summary>
    private void ActivateGetScores()
    {
        string lbName = m_EventInProgress.GetOnlineLeaderboardName();
        string userName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
        m_OnlineGetScores = OnlineSystems.GetInstance().LeaderboardGetScores(lbName,
                                                                             /*lowerAreBetter*/false,
                                                                             userName,
                                                                             /*numMaxAbove*/5,
                                                                             /*numMaxBelow*/5);
    }
    private void OnGUILeaderboard(Rect rect)
    {
        // Draws nothing until the fetch has completed; each row converts the stored score back to
        // a race time and moves down by the row height passed in.
        if (m_OnlineGetScores != null && m_OnlineGetScores.GetState() == OnlineSystems.E_StateLeaderboardGetScores.Done)
        {
            int numScores = m_OnlineGetScores.GetScoresCount();
            for (int idx = 0; idx < numScores; ++idx)
            {
                OnlineSystems.Score score = m_OnlineGetScores.GetScore(idx);
                float timeSec = LeaderboardTimeToScore.ScoreToTime(score.m_Score);
                GUI.Label(rect, score.m_Rank + ") " +
                                RegionSettings.GetInstance().ConvertRaceTimeToString(timeSec, "0", "00.000") +
                                " " + score.m_UserName + " [" + score.m_ExtInfo + "]");
                rect.y += rect.height;
            }
        }
    }

    private string m_StatusBar = string.Empty;
    private GameEvent m_EventInProgress;
    private GameEvent.RaceInfo m_RaceInfo;
    /// <summary>
    /// Computed once when the state is created; e.g. on a 1280-pixel-wide screen the gap is 32
    /// pixels.
    /// </summary>
    private float m_ScreenEdgeGap = ScreenInfo.width / 40; // how much additional gap from edges of the screen
    private int m_ScoreUpdateRetriesCount = 0;              // under FailedToSet state
    private OnlineSystems.I_LeaderboardSetScoreResult m_OnlineScoreSubmit = null;
    private OnlineSystems.I_LeaderboardGetScoresResult m_OnlineGetScores = null;
}
