/*
 * Tracks whether the locally stored user is validated with the online service, and follows up on
 * leaderboard score submissions and finished challenges. The single instance loads UserStatus and
 * registers a small C_Update helper with Updater, which forwards each frame to the private Update.
 * Update polls at most one validation request, one score submission and one challenge fetch. Each
 * is a result object from OnlineSystems, polled until it leaves its in-progress state and then
 * dropped. A successful validation starts the challenge check, and an internal error on a score
 * submission sends the holder back to revalidating.
 */
using UnityEngine;
using System.Collections.Generic;

public class OnlineUserStatusHolder
{
    public static void CreateInstance()
    {
        s_Instance = new OnlineUserStatusHolder();
    }

    public static void DestroyInstance()
    {
        if ( null != s_Instance )
        {
            // Only the helper was registered with Updater, so the helper is what must be
            // unregistered.
            Updater.GetInstance().UnregisterToUpdate( s_Instance.m_Update );
        }
        s_Instance = null;
    }

    public static OnlineUserStatusHolder GetInstance()
    {
        return s_Instance;
    }

    public void	ValidatedOnline()
    {
        m_ValidatedOnline = E_OnlineStatus.Validated;
    }

    public bool IsValidatedOnline()
    {
        return ( E_OnlineStatus.Validated == m_ValidatedOnline );
    }

    public UserStatus GetUserStatus()
    {
        return m_UserStatus;
    }

    public string GetOnlineStatusInfo( out Color color )
    {
        // Status text is given only for a user whose name is locked; otherwise the caller gets
        // black and an empty string.
        if ( m_UserStatus.IsNameLocked() )
        {
            switch ( m_ValidatedOnline )
            {
                case E_OnlineStatus.Validated:
                    color = Menu2Colors.OnlineConnected();
                    return TextsDB.Get( 110 );
                case E_OnlineStatus.Connecting:
                    color = Menu2Colors.OnlineConnecting();
                    return TextsDB.Get( 111 );
                case E_OnlineStatus.InvalidPassword:
                    color = Menu2Colors.OnlineError();
                    return TextsDB.Get( 112 );
                case E_OnlineStatus.NetworkError:
                    color = Menu2Colors.OnlineError();
                    return TextsDB.Get( 113 );
                default:
                    color = Menu2Colors.OnlineError();
                    return "Interval error";
            }
        }
        color = Color.black;
        return string.Empty;
    }

    public OnlineSystems.I_LeaderboardSetScoreResult SubmitOnlineScore(  string userName, string leaderboardName, int score, string extInfo )
    {
        // Replaces any earlier submission, so only the newest one is polled here, though callers
        // keep the handle they were returned.
        m_OnlineScoreSubmit = OnlineSystems.GetInstance().LeaderboardSetScore( userName, leaderboardName, score, extInfo );
        return m_OnlineScoreSubmit;
    }

    public void SetIngameState( bool ingame )
    {
        // When true, the revalidation countdown runs at a tenth of real time.
        m_IngameUserValidationIntervalActive = ingame;
    }

    /// <summary>
    /// Forwards Updater calls to the holder's private Update, so the holder itself does not expose
    /// the interface.
    /// </summary>
    private class C_Update : Updater.I_ToUpdate
    {
        private readonly OnlineUserStatusHolder m_Instance;
        
        public C_Update( OnlineUserStatusHolder inst )
        {
            m_Instance = inst;
        }
        
        #region Updater.I_ToUpdate implementation
        void Updater.I_ToUpdate.Update ( float timeSec )
        {
            m_Instance.Update( timeSec );
        }
        #endregion
    }

    private OnlineUserStatusHolder()
    {
        m_Update = new C_Update( this );
        Updater.GetInstance().RegisterToUpdate( m_Update );
        m_UserStatus = UserStatus.Load();
        // Zero means the first Update that finds the user not validated sends a request right
        // away.
        m_TimeToValidateUser = 0f;
    }

    private void Update( float timeSec )
    {
        if ( null != m_ValidateUser )
        {
            switch ( m_ValidateUser.GetState() )
            {
                case OnlineSystems.E_StateValidateUser.InProgress:
                    // continue waiting
                    break;
                case OnlineSystems.E_StateValidateUser.NewUserCreated:
                // A newly created user counts as validated, and only at this point are finished
                // challenges checked.
                case OnlineSystems.E_StateValidateUser.Validated:
                    m_ValidatedOnline = E_OnlineStatus.Validated;
                    m_ValidateUser = null;
                    InitCheckFinishedChallenges();
                    break;
                case OnlineSystems.E_StateValidateUser.Failed:
                    m_ValidatedOnline = E_OnlineStatus.InvalidPassword;
                    m_ValidateUser = null;
                    break;
                default:
                    m_ValidatedOnline = E_OnlineStatus.NetworkError;
                    m_ValidateUser = null;
                    break;
            }
        }
        else if ( E_OnlineStatus.Validated != m_ValidatedOnline )
        {
            // not validated or in progress, wait for next check
            m_TimeToValidateUser -= timeSec * ( m_IngameUserValidationIntervalActive ? c_IntervalToReValidateUserInGameMult : 1f );
            if ( m_TimeToValidateUser < 0f )
            {
                string userName, userPassword;
                bool published;
                m_UserStatus.GetUserNamePassword( out userName, out userPassword, out published );
                // An unpublished name sends no request, yet the timer still restarts, so a name
                // published later is noticed within one interval.
                if ( published )
                {
                    m_ValidateUser = OnlineSystems.GetInstance().ValidateUser( userName, userPassword );
                }
                m_TimeToValidateUser = c_IntervalToReValidateUser;
            }
        }

        UpdateSubmitScore();

        // A failed fetch is simply dropped; a new fetch is started only after another successful
        // validation.
        if ( null != m_GetChallenges )
        {
            switch ( m_GetChallenges.GetState() )
            {
                case OnlineSystems.E_StateGetChallenges.Done:
                    CheckForFinishedChallenges( m_GetChallenges.GetGameEventsDB() );
                    m_GetChallenges = null;
                    break;
                case OnlineSystems.E_StateGetChallenges.InProgress:
                    break;
                default:
                    m_GetChallenges = null;
                    break;
            }
        }
    }

    private void UpdateSubmitScore()
    {
        if ( null != m_OnlineScoreSubmit )
        {
            switch ( m_OnlineScoreSubmit.GetState() )
            {
                case OnlineSystems.E_StateLeaderboardSetScore.InProgress:
                    break;
                case OnlineSystems.E_StateLeaderboardSetScore.Set:
                case OnlineSystems.E_StateLeaderboardSetScore.NotSetAsLower:
                case OnlineSystems.E_StateLeaderboardSetScore.FailedToSet:
                case OnlineSystems.E_StateLeaderboardSetScore.ChallengeNotOpenYet:
                case OnlineSystems.E_StateLeaderboardSetScore.ChallengeClosed:
                case OnlineSystems.E_StateLeaderboardSetScore.ChallengeNotFound:
                    m_OnlineScoreSubmit = null;
                    break;
                // Treated as a lost session: validation is marked as failed so that the else-if
                // branch in Update sends a new validation request.
                case OnlineSystems.E_StateLeaderboardSetScore.InternalError:
                    m_OnlineScoreSubmit = null;
                    ResetUserValidation();
                    break;
            }
        }
    }

    /// <summary>
    /// With the timer at 1 s, the next request goes out about one second later, or about ten
    /// seconds later while in game.
    /// </summary>
    private void ResetUserValidation()
    {
        m_ValidatedOnline = E_OnlineStatus.NetworkError;
        // retry as soon as possible
        m_TimeToValidateUser = 1f;
    }

    private void InitCheckFinishedChallenges()
    {
        // A fetch is made only if the user took part in at least one challenge.
        if ( null != m_UserStatus.GetParticipatedChallenges() && 0 < m_UserStatus.GetParticipatedChallenges().Count )
        {
            m_GetChallenges = OnlineSystems.GetInstance().GetChallenges();
        }
    }

    private void CheckForFinishedChallenges( GameEventsDB eventsDB )
    {
        // Finished and not-yet-started challenges are removed from the user's list. Ongoing ones,
        // and leaderboards with no matching event, stay for a later check.
        List<string> lbParticipated = m_UserStatus.GetParticipatedChallenges();
        List<string> finishedLB = new List<string>();
        for ( int p = 0; p < lbParticipated.Count; p++ )
        {
            string lb = lbParticipated[p];
            GameEventDef evDef = eventsDB.GetEventByLeaderboard( lb );
            if ( null != evDef )
            {
                bool doClear = false;
                switch ( evDef.m_LimitDate.m_State )
                {
                    case GameEventDef.LimitDate.E_State.Finished:
                        finishedLB.Add( lb );
                        doClear = true;
                        break;
                    case GameEventDef.LimitDate.E_State.NotStarted:
                        doClear = true;
                        break;
                }
                if ( doClear )
                {
                    m_UserStatus.ClearParticipatedChallenge( lb );
                }
            }
        }
        // All finished challenges are reported in a single state switch, which keeps the current
        // state so the game can return to it.
        if ( 0 < finishedLB.Count )
        {
            GameStates.State prevState = GameStates.GetInstance().GetCurrentState();
            GameStates.GetInstance().SwitchTo( new GameStateChallengeClosed( finishedLB, eventsDB, prevState ) );
        }
    }

    private C_Update m_Update;
    private UserStatus m_UserStatus;
    private float m_TimeToValidateUser;
    private OnlineSystems.I_ValidateUserResult m_ValidateUser;
    private OnlineSystems.I_GetChallengesResult m_GetChallenges;
    private OnlineSystems.I_LeaderboardSetScoreResult m_OnlineScoreSubmit;

    private E_OnlineStatus m_ValidatedOnline = E_OnlineStatus.Connecting;

    private enum E_OnlineStatus
    {
        Validated,
        Connecting,
        InvalidPassword,
        NetworkError,
    }

    private const float c_IntervalToReValidateUser = 10f;
    private const float c_IntervalToReValidateUserInGameMult = 0.1f;

    private bool m_IngameUserValidationIntervalActive;

    private static OnlineUserStatusHolder s_Instance;
}
