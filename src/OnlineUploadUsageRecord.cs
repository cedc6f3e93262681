/*
 * Sends one usage record to a statistics server and reports whether the request went through.
 * Upload starts a coroutine that posts an addResult command plus whatever fields the record writes
 * into the form. It waits for the reply, then sets Done or InternalError on the polled Result.
 */
using UnityEngine;
using System.Collections;

// Uploads usage records to usage statistics server
public class OnlineUploadUsageRecord : MonoBehaviour
{
	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{
	}
	
	
	public void Upload(string serverUrl, UsageStats.Record rec, Result result)
	{
		StartCoroutine(UploadInternal(serverUrl, rec, result));
	}
	
	
		
	private IEnumerator UploadInternal(string serverUrl, UsageStats.Record rec, Result result)
	{
		
		WWWForm form = new WWWForm();
		form.AddField("cmd", "addResult");
		rec.AddFieldsToWWWForm(form);
		
		
		WWW www = new WWW(serverUrl, form);
		yield return www;
		// The reply body is not inspected; only a transport error counts as failure.
		if ( www.error == null )
		{
			result.SetState(OnlineSystems.E_StateUploadUsageRecord.Done);
		}
		else
		{
			result.SetState(OnlineSystems.E_StateUploadUsageRecord.InternalError);
		}
		
		yield return null;
	}
	
	
	public class Result : OnlineSystems.I_UploadUsageRecordResult
	{
		private OnlineSystems.E_StateUploadUsageRecord		m_State;
		private string				m_XmlData;
		
		OnlineSystems.E_StateUploadUsageRecord OnlineSystems.I_UploadUsageRecordResult.GetState()
		{
			return m_State;
		}
		
		public void		SetState(OnlineSystems.E_StateUploadUsageRecord state)
		{
			m_State = state;
		}		
	}
}
