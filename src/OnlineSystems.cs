using UnityEngine;

// Implements interface for online system operations.
//
// Example of usage
//		OnlineSystems onlineSystems = OnlineSystems.GetInstance();
//		OnlineSystems.I_ValidateUserResult result = onlineSystems.ValidateUser("Name4", "aaa");
//		while ( result.GetState() == OnlineSystems.E_StateValidateUser.InProgress )
//		{
//			yield return null;
//		}
//		
// 

public class OnlineSystems
{
	/// <summary>
	/// InProgress must stay the first value in every state enum. Result objects never initialise
	/// their state field, so its default of zero is what reports InProgress before the reply
	/// arrives.
	/// </summary>
	public enum E_StateValidateUser
	{
		InProgress,		// Do not have results yet
		NewUserCreated, // New user has been created
		Validated,		// User is validated (either exists + just created)
		Failed,				// User name exists and password does not match.
		InternalServerError,// Should never happen
		InternalError		// Should never happen
	};
	
	
	public enum E_StateLeaderboardSetScore
	{
		InProgress,		
		Set,		// Score has been set
		NotSetAsLower, // Score has not been set because there is already same user score, and it has higher score
		FailedToSet,	// Failed passwords does not match.
		ChallengeNotOpenYet,	// Could not set score for specified challenge because challenges is not open yet
		ChallengeClosed,		// Could not set score for specified challenge because challenges is closed
		ChallengeNotFound,		// Could not set score for specified challenge: no such challenge
		InternalError		// Should never happen
	};
	
	public enum E_StateLeaderboardGetScores 
	{
		InProgress,		
		Done,		// Done
		NoData,		// Such leaderboard does not exist
		InternalError,		// Should never happen
	};
	
	public enum E_StateLeaderboardGetRank 
	{
		InProgress,		
		Done,		// Done
		NotFound,		// Such leaderboard or user does not exist
		InternalError,		// Should never happen
	};
	
	
	public enum E_StateUploadUsageRecord
	{
		InProgress,		
		Done,		// Record has been uploaded
		InternalError		// Should never happen
	};
	
	public enum E_StateGetXML
	{
		InProgress,		
		Done,
		NoData,		
		InternalError		// Should never happen
	};
	
	public enum E_StateGetChallenges
	{
		InProgress,		
		Done,
		NoData,		
		InternalError		// Should never happen
	};
	
	
	
	public interface I_ValidateUserResult
	{
		E_StateValidateUser GetState();	// Call repeatedly after some timeout, while it is not InProgress
	}
	
	public interface I_LeaderboardSetScoreResult
	{
		E_StateLeaderboardSetScore GetState();	// Call repeatedly after some timeout, while it is not InProgress
	}
	
	public interface I_LeaderboardGetScoresResult 
	{
		E_StateLeaderboardGetScores GetState();	// Call repeatedly after some timeout, while it is not InProgress. Call GetScoresCount() and GetScore() to get scores
		int GetScoresCount();	
		Score GetScore(int index);
		int GetTotalLeaderboardSize();
	}
	
	
	public interface I_LeaderboardGetRankResult
	{
		E_StateLeaderboardGetRank GetState();	// Call repeatedly after some timeout, while it is not InProgress
		int					GetRank();
		int					GetScore();
	}
	
	
	public interface I_UploadUsageRecordResult
	{
		E_StateUploadUsageRecord GetState();	// Call repeatedly after some timeout, while it is not InProgress
	}
	
	public interface I_GetXMLResult
	{
		E_StateGetXML GetState();	// Call repeatedly after some timeout, while it is not InProgress
		string GetXML();
	}
	
	public interface I_GetChallengesResult 
	{
		E_StateGetChallenges GetState();
		GameEventsDB GetGameEventsDB();
	}
	
	private GameObject 			m_ValidateUserGO = null;
	private OnlineValidateUser	m_ValidateUserScript;
	
	/// <summary>
	/// Each request builds a new result object, so overlapping calls never share state. The object
	/// is returned at once and filled in later by the component's coroutine.
	/// </summary>
	public I_ValidateUserResult ValidateUser(string name, string password)
	{
		OnlineValidateUser.Result result = new OnlineValidateUser.Result();
		
		m_ValidateUserScript.ValidateUser(SERVER_URL, name, password, result);
		
		return result;
	}
	
	
	
	private GameObject 			m_LeaderboardsGO = null;
	private OnlineLeaderboards 	m_LeaderboardsScript;
	
	public I_LeaderboardSetScoreResult LeaderboardSetScore(string userName, string leaderboardName, int score, string extInfo)
	{
		OnlineLeaderboards.SetScoreResult result = new OnlineLeaderboards.SetScoreResult();
		
		m_LeaderboardsScript.SetScore(SERVER_URL, userName, leaderboardName, score, extInfo, result);
		
		return result;
	}
	
	public I_LeaderboardGetScoresResult LeaderboardGetScores(string leaderboardName, bool isGlobalLeaderboard, int rankFrom, int rankTo)
	{
		OnlineLeaderboards.GetScoresResult result = new OnlineLeaderboards.GetScoresResult();
		
		m_LeaderboardsScript.GetScores(SERVER_URL, leaderboardName, isGlobalLeaderboard, rankFrom, rankTo, result);
		
		return result;
	}
	
	/// <summary>
	/// Returns the same result type as the rank-range overload; only the request sent differs.
	/// </summary>
	public I_LeaderboardGetScoresResult LeaderboardGetScores(string leaderboardName, bool isGlobalLeaderboard, string aroundUserName, int countBetter, int countWorst)
	{
		OnlineLeaderboards.GetScoresResult result = new OnlineLeaderboards.GetScoresResult();
		
		m_LeaderboardsScript.GetScores(SERVER_URL, leaderboardName, isGlobalLeaderboard, aroundUserName, countBetter, countWorst, result);
		
		return result;
	}
	
	public I_LeaderboardGetRankResult LeaderboardGetRank(string leaderboardName, bool isGlobalLeaderboard, string userName)
	{
		OnlineLeaderboards.GetRankResult result = new OnlineLeaderboards.GetRankResult();
		
		m_LeaderboardsScript.GetRank(SERVER_URL, leaderboardName, userName, isGlobalLeaderboard, result);
		
		return result;
	}
	
	
	
	private GameObject 			m_ChallengesGO = null;
	private OnlineChallenges 	m_ChallengesScript;
	
	public I_GetChallengesResult GetChallenges()
	{
		OnlineChallenges.Result result = new OnlineChallenges.Result();
			
		m_ChallengesScript.GetChallenges(SERVER_URL, result);
	
		return result;
	}
	
	
	
	
	private GameObject 			m_GetXMLGO = null;
	private OnlineGetXML	 	m_GetXMLScript;
	
	public I_GetXMLResult GetXML(string id)
	{
		OnlineGetXML.Result result = new OnlineGetXML.Result();
		
		m_GetXMLScript.GetXML(SERVER_URL, id, result);
	
		return result;
	}
	
	/// <summary>
	/// Fetches the given url, not SERVER_URL, and accepts the body only if it begins with the
	/// expected marker.
	/// </summary>
	public I_GetXMLResult GetXMLFromUrl(string url)
	{
		OnlineGetXML.Result result = new OnlineGetXML.Result();
		
		m_GetXMLScript.GetXMLFromWWW(url, result);
	
		return result;
	}
	
	
	
	private GameObject 							m_UploadUsageRecordGO = null;
	private OnlineUploadUsageRecord 	m_UploadUsageRecordScript;
	
	public I_UploadUsageRecordResult UploadUsageRecord(UsageStats.Record rec)
	{
		OnlineUploadUsageRecord.Result result = new OnlineUploadUsageRecord.Result();
		
		// Usage records go to the dev server when main.AllowDebugOptions() returns true, and to
		// the usage-stats server otherwise. All other requests use SERVER_URL.
		string usageStatsUrl = (main.AllowDebugOptions()) ? SERVER_URL_DEV : SERVER_URL_USAGE_STATS;
		
		m_UploadUsageRecordScript.Upload(usageStatsUrl, rec, result);
	
		return result;
	}
	
	
	
	
	/// <summary>
	/// Immutable row of a leaderboard reply. m_Rank is counted by the client from firstRank, not
	/// sent for each row.
	/// </summary>
	public class Score
	{
		public readonly int 	m_Rank;
		public readonly string	m_UserName;
		public readonly int 	m_Score;
		public readonly string 	m_ExtInfo;
		
		public Score(int rank, string userName, int score, string extInfo)
		{
			m_Rank = rank;
			m_UserName = userName;
			m_Score = score;
			m_ExtInfo = extInfo;
		}
	};
	
	
	
	private const string SERVER_URL = "https://leaderboards.example/game";
	private const string SERVER_URL_DEV = "https://usagestats-dev.example/game";
	private const string SERVER_URL_USAGE_STATS = "https://usagestats.example/game";

	
	//
	// Singleton code below
	//

	private OnlineSystems()
	{
		// Each service gets its own GameObject, because its coroutines need a MonoBehaviour to run
		// on.
		m_ValidateUserGO = new GameObject("OnlineValidateUser");
		m_ValidateUserScript = m_ValidateUserGO.AddComponent("OnlineValidateUser") as OnlineValidateUser;
		
		
		m_LeaderboardsGO = new GameObject("OnlineLeaderboards");
		m_LeaderboardsScript = m_LeaderboardsGO.AddComponent("OnlineLeaderboards") as OnlineLeaderboards;
		
		m_ChallengesGO = new GameObject("OnlineChallenges");
		m_ChallengesScript = m_ChallengesGO.AddComponent("OnlineChallenges") as OnlineChallenges;
		
		m_GetXMLGO = new GameObject("OnlineGetXML");
		m_GetXMLScript = m_GetXMLGO.AddComponent("OnlineGetXML") as OnlineGetXML;
		
		m_UploadUsageRecordGO = new GameObject("OnlineUploadUsageRecord");
		m_UploadUsageRecordScript = m_UploadUsageRecordGO.AddComponent("OnlineUploadUsageRecord") as OnlineUploadUsageRecord;
	}
	
	private static OnlineSystems	s_Instance = null;
	
	/// <summary>
	/// Must run before GetInstance is used, or GetInstance returns null. The constructor creates
	/// GameObjects, so call this from the main thread.
	/// </summary>
	public static void 	CreateInstance()
	{
		s_Instance = new OnlineSystems();
	}
	
	/// <summary>
	/// Destroying the GameObjects stops their coroutines, so any request still pending keeps
	/// reporting InProgress. When no instance exists, this only clears the field.
	/// </summary>
	public static void	DestroyInstance()
	{	
		if ( s_Instance != null )
		{
			GameObject.Destroy(s_Instance.m_ValidateUserGO);
			GameObject.Destroy(s_Instance.m_LeaderboardsGO);
			GameObject.Destroy(s_Instance.m_ChallengesGO);
			GameObject.Destroy(s_Instance.m_GetXMLGO);
			GameObject.Destroy(s_Instance.m_UploadUsageRecordGO);
		}
		s_Instance = null;
		
	}
	
	/// <summary>
	/// Returns null before CreateInstance and after DestroyInstance.
	/// </summary>
	public static OnlineSystems	GetInstance()
	{
		return s_Instance;
	}
}
