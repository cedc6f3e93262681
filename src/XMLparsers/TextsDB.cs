/*
 * Loads localized strings from the Ini/textdb XML into an array indexed by numeric id, choosing
 * the language attribute from the device language. They are served through the static Get once
 * CreateInstance has run.
 */
using System.Xml;
using UnityEngine;

public class TextsDB
{
	/// <summary>
	/// Members after ButtonYes count up from 300, with ButtonNo at 301 through
	/// DownloadingChallenges at 310, and the last three have explicit ids; Get takes an int, so
	/// these are cast.
	/// </summary>
	public enum E_Text { ButtonYes = 300, ButtonNo, RateGameLater, RateGame, RateGameHeader, RateGameAlert, NotEnoughExperience, HintDrivers, Locked, LimitTo, DownloadingChallenges, ZoneBack = 102, LimitFrom = 117, LimitEnded = 118 }
	public static class TextID { public const int CarCategoryA = 50, CarCategoryB = 51, CarCategoryC = 52; }

	private static TextsDB s_Instance = null;

	public static void CreateInstance()
	{
		s_Instance = new TextsDB();
	}

	public static void DestroyInstance()
	{
		s_Instance = null;
	}

	public static TextsDB GetInstance()
	{
		return s_Instance;
	}

	public static string Get(int id)
	{
		string ret = GetInstance().GetInternal(id);
		return null != ret ? ret : "NOTEXT";
	}

	public static string GetLanguage()
	{
		return s_Lang;
	}

	private static string s_Lang;
	private string[] m_Texts;

	private TextsDB()
	{
		// Only Czech maps to cze; every other language falls back to eng.
		SystemLanguage sysLang = Application.systemLanguage;
		switch(sysLang)
		{
		case SystemLanguage.Czech:
			s_Lang = "cze";
			break;

		default:
			s_Lang = "eng";
			break;
		}
		InitDB(s_Lang, "Ini/textdb", out m_Texts);
	}

	private string GetInternal(int id)
	{
		return m_Texts[id] != null ? m_Texts[id] : "NOTEXT";
	}

	private void InitDB(string lang, string xmlFullPath, out string[] texts)
	{
		XmlDocument xml = XmlHelper.ReadXML(xmlFullPath);
		XmlNodeList root = xml.GetElementsByTagName("Texts");
		XmlNodeList list = root[0].ChildNodes;

		// Find max id attribute first.
		int maxId = 0;
		foreach (XmlNode node in list)
		{
			if ("Text" == node.Name)
			{
				int id;
				XmlHelper.GetValueOfAttribute(node, "id", out id, true);
				if (id > maxId)
				{
					maxId = id;
				}
			}
		}
		// The array is sized by the largest id, so ids 3 and 7 give eight slots. Slots with no
		// entry, or with no attribute for the language, stay null and read as NOTEXT.
		texts = new string[maxId + 1];

		foreach (XmlNode node in list)
		{
			switch (node.Name)
			{
			case "Text":
			{
				int id;
				XmlHelper.GetValueOfAttribute(node, "id", out id, true);
				string text;
				if (XmlHelper.GetValueOfAttribute(node, lang, out text, false))
				{
					texts[id] = text;
				}
			}
				break;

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
