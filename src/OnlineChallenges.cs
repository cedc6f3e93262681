/*
 * Fetches the challenge list from the game server and parses it into a GameEventsDB. The caller
 * polls a Result object for the outcome. GetChallenges starts a coroutine and returns at once. The
 * coroutine posts the request and waits for the reply, then either stores the parsed database and
 * sets Done, or sets InternalError on a transport or parse failure. Until then the state keeps its
 * default, InProgress.
 */
using UnityEngine;
using System.Collections;

public class OnlineChallenges : MonoBehaviour
{
	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{
	}
	
	public void GetChallenges(string serverUrl, Result result)
	{
		StartCoroutine(GetChallengesInternal(serverUrl, result));
	}
	
	
	
	private IEnumerator GetChallengesInternal(string serverUrl, Result result)
	{
		WWWForm form = new WWWForm();
		form.AddField("cmd", "getChallenges");
		
		WWW www = new WWW(serverUrl, form);
		yield return www;
		if ( www.error == null )
		{
			GameEventsDB eventsDB = new GameEventsDB();
			try
			{
				// Any exception from parsing counts as a bad reply. The yield break then stops
				// Done from being set and leaves the database null.
				eventsDB.InitializeFromXML(www.text);
			}
			catch ( System.Exception )	// a malformed reply
			{
				result.SetState(OnlineSystems.E_StateGetChallenges.InternalError);
				yield break;
			}
			result.SetGameEventsDB(eventsDB);
			
			result.SetState(OnlineSystems.E_StateGetChallenges.Done);
		}
		else
		{
			result.SetState(OnlineSystems.E_StateGetChallenges.InternalError);
		}
		
		yield return null;
	}
	
	
	public class Result : OnlineSystems.I_GetChallengesResult
	{
		private OnlineSystems.E_StateGetChallenges		m_State;
		GameEventsDB	m_GameEventsDB = null;
		
		OnlineSystems.E_StateGetChallenges OnlineSystems.I_GetChallengesResult.GetState()
		{
			return m_State;
		}
		
		GameEventsDB OnlineSystems.I_GetChallengesResult.GetGameEventsDB()
		{
			return m_GameEventsDB;
		}
		
		public void		SetState(OnlineSystems.E_StateGetChallenges state)
		{
			m_State = state;
		}	
		
		public void		SetGameEventsDB(GameEventsDB eventsDB)
		{
			m_GameEventsDB = eventsDB;
		}	
	}
}
