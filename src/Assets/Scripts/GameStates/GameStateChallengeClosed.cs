/*
 * Walks the player through a list of closed challenges one at a time. For the current challenge,
 * OnMyGUI shows the event name, starts a leaderboard score request on its first call, and polls
 * that request on later calls to list ranks, times and names. The Continue button or back input
 * drops the request and moves on. After the last challenge, the state switches to the one passed
 * to the constructor.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameStateChallengeClosed : GameStates.State
{
    List<string>                            m_ClosedChallenges;
    GameEventsDB                            m_EventsDB;
    GameStates.State                        m_ReturnToState;
    int                                     m_CurrentChallengeIndex;
    OnlineSystems.I_LeaderboardGetScoresResult m_GetScores;

    public GameStateChallengeClosed(List<string> closedChallenges, GameEventsDB eventsDB, GameStates.State returnToState)
    {
        m_ClosedChallenges      = closedChallenges;
        m_EventsDB              = eventsDB;
        m_ReturnToState         = returnToState;
        // The list must hold at least one name, since OnMyGUI reads index 0 before any check.
        m_CurrentChallengeIndex = 0;
    }

    public override void      Tick(float stepTimeSec)
    {
    }

    public override void      OnMyGUI()
    {
        GameEventDef eventDef = m_EventsDB.GetEventByLeaderboard(m_ClosedChallenges[m_CurrentChallengeIndex]);
        float        height   = 20.0f;
        float        width    = 240.0f;
        Rect         rect     = new Rect(20, 20, width, height);
        GUI.Label(rect, "Challenge closed: " + eventDef.m_Name);
        rect.y += 2*height;
        if ( m_GetScores  == null )
        {
            string myName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
            // This request is made only once per challenge. m_GetScores stays set until Continue
            // clears it, so later frames just poll its state.
            m_GetScores = OnlineSystems.GetInstance().LeaderboardGetScores(eventDef.GetOnlineLeaderboardName(), false, myName, 5, 5);
        }
        else
        {
            switch ( m_GetScores.GetState() )
            {
                case OnlineSystems.E_StateLeaderboardGetScores.Done:
                {
                    rect.width   = ScreenInfo.width / 2;
                    int scoresNumber = m_GetScores.GetScoresCount();
                    for (  int i = 0; i < scoresNumber; i++ )
                    {
                        OnlineSystems.Score score = m_GetScores.GetScore(i);
                        // Each score is turned back into a time with LeaderboardTimeToScore and
                        // printed with three decimals, one row per score, 20 pixels apart.
                        float time = LeaderboardTimeToScore.ScoreToTime(score.m_Score);
                        GUI.Label(rect, score.m_Rank + ") " + time.ToString("0.000") + " " + score.m_UserName + " [" + score.m_ExtInfo + "]");
                        rect.y         += rect.height;
                    }
                    break;
                }
                case OnlineSystems.E_StateLeaderboardGetScores.InProgress:
                    break;
                default:
                GUI.Label(rect, "Reading results error: " + m_GetScores.GetState());
                    break;
            }
        }
        rect = new Rect(20, ScreenInfo.height-20-height, width, height);
        if (GUI.Button(rect, "Continue") || InputWrapper.GetInstance().IsBackPressed())
        {
            // move to the next challenge
            m_GetScores = null;
            m_CurrentChallengeIndex++;
            // The index reaching Count means every challenge has been shown.
            if (m_ClosedChallenges.Count == m_CurrentChallengeIndex)
            {
                // We have no more closed challenges
                GameStates.GetInstance().SwitchTo(m_ReturnToState);
            }
        }
    }

    public override void      Deactivate()
    {
    }
}
