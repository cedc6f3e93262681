/*
 * Downloads XML text for the caller in two ways and reports the outcome through a polled Result.
 * GetXML posts a command with an id to the game server. It checks that the reply parses as XML and
 * has no FileNotFound element, then stores the raw text. GetXMLFromWWW fetches any URL with a GET
 * and accepts the body only if it starts with a fixed marker. Both run as coroutines, so the state
 * stays InProgress until the reply arrives.
 */
using UnityEngine;
using System.Collections;
using System.Xml;


// Downloads XML data from server
public class OnlineGetXML : MonoBehaviour
{
	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{
	}
	
	public void GetXML(string serverUrl, string id, Result result)
	{
		StartCoroutine(GetXMLInternal(serverUrl, id, result));
	}
	
	private IEnumerator GetXMLInternal(string serverUrl, string id, Result result)
	{
		
		WWWForm form = new WWWForm();
		form.AddField("cmd", "getXML");
		form.AddField("id", id);
		
		WWW www = new WWW(serverUrl, form);
		yield return www;
		if ( www.error == null )
		{
			XmlDocument xmlDoc;
			xmlDoc = new XmlDocument();
			// With no resolver, the parser does not fetch external DTDs or entities while loading.
			xmlDoc.XmlResolver = null;
			try
			{
				xmlDoc.LoadXml(www.text);
			}
			catch ( XmlException )
			{
				result.SetState(OnlineSystems.E_StateGetXML.InternalError);
				yield break;
			}
			// The search covers every depth, so one FileNotFound element anywhere yields NoData.
			// What gets stored is the reply text, not the parsed document.
			XmlNodeList errors = xmlDoc.GetElementsByTagName("FileNotFound");
			if ( errors.Count == 0 )
			{
				result.SetXmlData(www.text);
				result.SetState(OnlineSystems.E_StateGetXML.Done);
			}
			else
			{
				result.SetState(OnlineSystems.E_StateGetXML.NoData);
			}
			
		}
		else
		{
			result.SetState(OnlineSystems.E_StateGetXML.InternalError);
		}
		
		yield return null;
	}
	
	
	public void GetXMLFromWWW(string url, Result result)
	{
		StartCoroutine(GetXMLFromWWWInternal(url, result));
	}
	
	private IEnumerator GetXMLFromWWWInternal(string url, Result result)
	{
		
		WWW www = new WWW(url);
		yield return www;
		if ( www.error == null )
		{
			// No XML parsing happens here; the prefix check alone decides between Done and NoData.
			if ( www.text.StartsWith("<!--TBR-->") )
			{
				result.SetXmlData(www.text);
				result.SetState(OnlineSystems.E_StateGetXML.Done);
			}
			else
			{
				result.SetState(OnlineSystems.E_StateGetXML.NoData);
			}
			
		}
		else
		{
			result.SetState(OnlineSystems.E_StateGetXML.InternalError);
		}
		
		yield return null;
	}
	
	
	
	public class Result : OnlineSystems.I_GetXMLResult
	{
		private OnlineSystems.E_StateGetXML		m_State;
		private string				m_XmlData;
		
		OnlineSystems.E_StateGetXML OnlineSystems.I_GetXMLResult.GetState()
		{
			return m_State;
		}
		
		string OnlineSystems.I_GetXMLResult.GetXML()
		{
			return m_XmlData;
		}
		
		public void		SetXmlData(string txt)
		{
			m_XmlData = txt;
		}
		
		public void		SetState(OnlineSystems.E_StateGetXML state)
		{
			m_State = state;
		}		
	}
}
