/*
 * Talks to the leaderboard server: it submits a score, fetches scores by rank range or around a
 * user, and looks up one user's rank. Each public method starts a coroutine and returns
 * immediately. The coroutine posts a form with a cmd field and waits for the reply. It then hands
 * the text to a parser, which reads the numeric code on the first matching response element into
 * the caller's result object. Transport errors and any exception during parsing both end as
 * InternalError. Until an outcome is written, the result reports InProgress.
 */
using UnityEngine;
using System.Collections;
using System.Xml;
using System.Collections.Generic;

public class OnlineLeaderboards : MonoBehaviour
{
	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{
	}
	
	public void SetScore(string serverUrl, string userName, string leaderboardName, int score, string extInfo, SetScoreResult result)
	{
		StartCoroutine(SetScoreInternal(serverUrl, userName, leaderboardName, score, extInfo, result));
	}
	
	
	public void GetScores(string serverUrl, string leaderboardName, bool isGlobalLeaderboard, int rankFrom, int rankTo, GetScoresResult result)
	{
		StartCoroutine(GetScoresInternal(serverUrl, leaderboardName, isGlobalLeaderboard, rankFrom, rankTo, result));
	}
	
	public void GetScores(string serverUrl, string leaderboardName, bool isGlobalLeaderboard, string aroundUserName, int countBetter, int countWorst, GetScoresResult result)
	{
		StartCoroutine(GetScoresInternal(serverUrl, leaderboardName, isGlobalLeaderboard, aroundUserName, countBetter, countWorst, result));
	}
	
	public void GetRank(string serverUrl, string leaderboardName, string userName, bool isGlobalLeaderboard, GetRankResult result)
	{
		StartCoroutine(GetRankInternal(serverUrl, leaderboardName, userName, isGlobalLeaderboard, result));
	}
	
	
	
	
	
	private IEnumerator SetScoreInternal(string serverUrl, string userName, string leaderboardName, int score, string extInfo, SetScoreResult result)
	{
		WWWForm form = new WWWForm();
		
		form.AddField("cmd", "setScore");
		form.AddField("username", userName);
		form.AddField("leaderboard", leaderboardName);
		form.AddField("score", score);
		form.AddField("extInfo", extInfo);
		
		
		WWW www = new WWW(serverUrl, form);
		yield return www;
		if ( www.error == null )
		{
			try
			{
				// Anything the parser throws, such as an XmlException for a body that is not XML,
				// is turned into InternalError below.
				SetScoreParseHtmlIntoResult(www.text, result);
			}
			catch ( System.Exception )	// a malformed reply
			{
				result.SetState(OnlineSystems.E_StateLeaderboardSetScore.InternalError);
			}
		}
		else
		{
			result.SetState(OnlineSystems.E_StateLeaderboardSetScore.InternalError);
		}
		
		// The state is already final here; this only yields one more frame before the coroutine
		// ends.
		yield return null;
	}
	
	/// <summary>
	/// Maps the code attribute of the first SetScore element to a state. Code 0 gives FailedToSet,
	/// 1 NotSetAsLower and 2 Set. Codes 3 to 5 give the challenge not-open, closed and not-found
	/// cases, and any other value gives InternalError.
	/// </summary>
	private void SetScoreParseHtmlIntoResult(string text, SetScoreResult result)
	{
		XmlDocument doc = new XmlDocument();
		doc.XmlResolver = null;
		doc.LoadXml(text);
	
		XmlNodeList response = doc.GetElementsByTagName("SetScore");
		int		code;
		// GetElementsByTagName searches the whole document, so the first SetScore element in
		// document order is the one read.
		XmlHelper.GetValueOfAttribute(response[0], "code", out code, true );
		string info;
		XmlHelper.GetValueOfAttribute(response[0], "info", out info, true );
		
		switch ( code )
		{
		case 0:
			result.SetState(OnlineSystems.E_StateLeaderboardSetScore.FailedToSet);
			break;
		case 1:
			result.SetState(OnlineSystems.E_StateLeaderboardSetScore.NotSetAsLower);
			break;
		case 2:
			result.SetState(OnlineSystems.E_StateLeaderboardSetScore.Set);
			break;
		case 3:
			result.SetState(OnlineSystems.E_StateLeaderboardSetScore.ChallengeNotOpenYet);
			break;
		case 4:
			result.SetState(OnlineSystems.E_StateLeaderboardSetScore.ChallengeClosed);
			break;
		case 5:
			result.SetState(OnlineSystems.E_StateLeaderboardSetScore.ChallengeNotFound);
			break;
		default:
			result.SetState(OnlineSystems.E_StateLeaderboardSetScore.InternalError);
			break;
		}
		
				
	}
	
	
	 /// <summary>
	 /// Asks for the scores whose ranks run from rankFrom to rankTo. The reply has the same shape
	 /// as the around-user query, so both share GetScoresParseHtmlIntoResult.
	 /// </summary>
	 private IEnumerator GetScoresInternal(string serverUrl, string leaderboardName, bool isGlobalLeaderboard, int rankFrom, int rankTo, GetScoresResult result)
	{
		WWWForm form = new WWWForm();
		
		form.AddField("cmd", "getScores");
		form.AddField("leaderboard", leaderboardName);
		// The global flag is sent as the text 1 or 0.
		form.AddField("glb", isGlobalLeaderboard ? "1" : "0");
		form.AddField("rankFrom", rankFrom);
		form.AddField("rankTo", rankTo);
		
		
		WWW www = new WWW(serverUrl, form);
		yield return www;
		if ( www.error == null )
		{
			try
			{
				GetScoresParseHtmlIntoResult(www.text, result);
			}
			catch ( System.Exception )	// a malformed reply
			{
				result.SetState(OnlineSystems.E_StateLeaderboardGetScores.InternalError);
			}
		}
		else
		{
			result.SetState(OnlineSystems.E_StateLeaderboardGetScores.InternalError);
		}
		
		yield return null;
	}
	
	
	/// <summary>
	/// Sends aroundUserName with countBetter and countWorst under the getScoresAround command
	/// instead of a rank range.
	/// </summary>
	private IEnumerator GetScoresInternal(string serverUrl, string leaderboardName, bool isGlobalLeaderboard, string aroundUserName, int countBetter, int countWorst, GetScoresResult result)
	{
		WWWForm form = new WWWForm();
		
		form.AddField("cmd", "getScoresAround");
		form.AddField("leaderboard", leaderboardName);
		form.AddField("glb", isGlobalLeaderboard ? "1" : "0");
		form.AddField("aroundUser", aroundUserName);
		form.AddField("countBetter", countBetter);
		form.AddField("countWorst", countWorst);
		
		
		WWW www = new WWW(serverUrl, form);
		yield return www;
		if ( www.error == null )
		{
			try
			{
				GetScoresParseHtmlIntoResult(www.text, result);
			}
			catch ( System.Exception )	// a malformed reply
			{
				result.SetState(OnlineSystems.E_StateLeaderboardGetScores.InternalError);
			}
		}
		else
		{
			result.SetState(OnlineSystems.E_StateLeaderboardGetScores.InternalError);
		}
		
		yield return null;
	}
	
	
	/// <summary>
	/// Code 0 means NoData. Any other code is taken as success, so the state becomes Done and each
	/// Score child is added in document order.
	/// </summary>
	private void GetScoresParseHtmlIntoResult(string text, GetScoresResult result)
	{
		XmlDocument doc = new XmlDocument();
		doc.XmlResolver = null;
		doc.LoadXml(text);
	
		XmlNodeList response = doc.GetElementsByTagName("GetScores");
		int		code;
		XmlHelper.GetValueOfAttribute(response[0], "code", out code, true );
		string info;
		XmlHelper.GetValueOfAttribute(response[0], "info", out info, true );
		
		if ( code == 0 )
		{
			result.SetState(OnlineSystems.E_StateLeaderboardGetScores.NoData);
		}
		else
		{
			int firstRank;
			XmlHelper.GetValueOfAttribute(response[0], "firstRank", out firstRank, true );
			int leaderboardSize;
			XmlHelper.GetValueOfAttribute(response[0], "leaderboardSize", out leaderboardSize, true );
			// Size and Done are written before the scores are added. All of this happens inside
			// one synchronous call, so a poller cannot observe the gap. If a later Score entry
			// throws, the caller's catch replaces Done with InternalError, but the scores already
			// added stay in the list.
			result.SetTotalLeaderboardSize(leaderboardSize);
			result.SetState(OnlineSystems.E_StateLeaderboardGetScores.Done);
			XmlNodeList nodes = response[0].ChildNodes;
			// Ranks are not read per entry; they count up from firstRank. For example, firstRank
			// 11 with three Score children gives ranks 11, 12 and 13.
			int rank = firstRank;
			foreach ( XmlNode node in nodes )
			{
				switch(node.Name)
				{
				case "Score":
					{
						string		user;
						XmlHelper.GetValueOfAttribute(node, "user", out user, true );
						int			val;
						XmlHelper.GetValueOfAttribute(node, "val", out val, true );
						string		extInfo;
						XmlHelper.GetValueOfAttribute(node, "extInfo", out extInfo, false );
						result.AddScore(rank, user, val, extInfo);
						rank++;
					}
					break;
					
				// Comments, whitespace text and unknown elements are skipped and do not advance
				// the rank.
				case "#comment":
					break;
				case "#text":
					break;
				default:
					break;
				}
			}
				
		}
		
		
				
	}
	
	 private IEnumerator GetRankInternal(string serverUrl, string leaderboardName, string userName, bool isGlobalLeaderboard, GetRankResult result)
	{
		WWWForm form = new WWWForm();
		
		form.AddField("cmd", "getRank");
		form.AddField("leaderboard", leaderboardName);
		form.AddField("username", userName);
		form.AddField("glb", isGlobalLeaderboard ? "1" : "0");
		
		
		WWW www = new WWW(serverUrl, form);
		yield return www;
		if ( www.error == null )
		{
			try
			{
				GetRankParseHtmlIntoResult(www.text, result);
			}
			catch ( System.Exception )	// a malformed reply
			{
				result.SetState(OnlineSystems.E_StateLeaderboardGetRank.InternalError);
			}
		}
		else
		{
			result.SetState(OnlineSystems.E_StateLeaderboardGetRank.InternalError);
		}
		
		yield return null;
	}
	
	/// <summary>
	/// Code 0 gives NotFound. Code 1 reads rank and score into the result before setting Done. Any
	/// other code gives InternalError.
	/// </summary>
	private void GetRankParseHtmlIntoResult(string text, GetRankResult result)
	{
		XmlDocument doc = new XmlDocument();
		doc.XmlResolver = null;
		doc.LoadXml(text);
	
		XmlNodeList response = doc.GetElementsByTagName("GetRank");
		int		code;
		XmlHelper.GetValueOfAttribute(response[0], "code", out code, true );
		string info;
		XmlHelper.GetValueOfAttribute(response[0], "info", out info, true );
		
		switch ( code )
		{
		case 0:
			result.SetState(OnlineSystems.E_StateLeaderboardGetRank.NotFound);
			break;
		case 1:
			int		rank;
			XmlHelper.GetValueOfAttribute(response[0], "rank", out rank, true );
			int		score;
			XmlHelper.GetValueOfAttribute(response[0], "score", out score, true );
			result.Set(rank, score);
			result.SetState(OnlineSystems.E_StateLeaderboardGetRank.Done);
			break;
		default:
			result.SetState(OnlineSystems.E_StateLeaderboardGetRank.InternalError);
			break;
		}
		
				
	}
	
	
	/// <summary>
	/// Holds only the outcome state. Callers read it through the interface, while SetState is used
	/// by the coroutine.
	/// </summary>
	public class SetScoreResult	: OnlineSystems.I_LeaderboardSetScoreResult
	{
		private OnlineSystems.E_StateLeaderboardSetScore		m_State;
		
		
		
		OnlineSystems.E_StateLeaderboardSetScore OnlineSystems.I_LeaderboardSetScoreResult.GetState()
		{
			return m_State;
		}
		
		public void		SetState(OnlineSystems.E_StateLeaderboardSetScore state)
		{
			m_State = state;
		}		
	}
	
	/// <summary>
	/// Filled by GetScoresParseHtmlIntoResult. The total size stays -1 until a successful reply
	/// sets it. GetScore throws for an index outside 0 to GetScoresCount minus one, as List
	/// indexing does.
	/// </summary>
	public class GetScoresResult : OnlineSystems.I_LeaderboardGetScoresResult
	{
		private OnlineSystems.E_StateLeaderboardGetScores		m_State;
		private List<OnlineSystems.Score> m_Scores = new List<OnlineSystems.Score>();
		private int m_TotalLeaderboardSize = -1;
		
		OnlineSystems.E_StateLeaderboardGetScores OnlineSystems.I_LeaderboardGetScoresResult.GetState()
		{
			return m_State;
		}
		
		int OnlineSystems.I_LeaderboardGetScoresResult.GetTotalLeaderboardSize()
		{
			return m_TotalLeaderboardSize;
		}
		
		int OnlineSystems.I_LeaderboardGetScoresResult.GetScoresCount()
		{
			return m_Scores.Count;
		}
		
		OnlineSystems.Score OnlineSystems.I_LeaderboardGetScoresResult.GetScore(int index)
		{
			return m_Scores[index];
		}
		
		public void		SetState(OnlineSystems.E_StateLeaderboardGetScores state)
		{
			m_State = state;
		}	
		
		public void		AddScore(int rank, string userName, int score, string extInfo)
		{
			m_Scores.Add(new OnlineSystems.Score(rank, userName, score, extInfo));
		}
		
		public void		SetTotalLeaderboardSize(int val)
		{
			m_TotalLeaderboardSize = val;
		}
			
	}
	
	
	/// <summary>
	/// Rank and score start at -1 and change only through Set, which the parser calls only for code
	/// 1.
	/// </summary>
	public class GetRankResult : OnlineSystems.I_LeaderboardGetRankResult
	{
		private OnlineSystems.E_StateLeaderboardGetRank	m_State;
		private int						m_Rank = -1;
		private int						m_Score = -1;
		
		OnlineSystems.E_StateLeaderboardGetRank OnlineSystems.I_LeaderboardGetRankResult.GetState()
		{
			return m_State;
		}

		int OnlineSystems.I_LeaderboardGetRankResult.GetRank()
		{
			return m_Rank;
		}

		int OnlineSystems.I_LeaderboardGetRankResult.GetScore()
		{
			return m_Score;
		}

		
		public void		SetState(OnlineSystems.E_StateLeaderboardGetRank state)
		{
			m_State = state;
		}	
		
		public void		Set(int rank, int score)
		{
			m_Rank = rank;
			m_Score = score;
			
		}
			
	}
}
