using UnityEngine;
using System;
using System.Xml;
using System.Collections.Generic;

/// <summary>
/// Main menu: starts offline or online play, options and shop, and rotates a news and leaderboard
/// panel over a background.
/// </summary>
public class GameStateMenu2Main : GameStates.State
{
	UserStatus m_UserStatus;
	MenuBase m_MenuBase = null;
	Menu2StatusBar m_StatusBar = null;
	GameObjectsHolder m_GoHolder = null;
	GameObjectsHolder m_GoHolderLeaderboard = null;

	float m_BackgroundXPosPixels;
	float m_BackgroundYPosPixels;
	float m_BackgroundHeightPixels;
	bool m_BackgroundInitialized = false;
	
	Vector2 m_InfoTextBegin01;

	OnlineSystems.I_LeaderboardGetScoresResult m_GetTopOnlineTop5Result = null;
	OnlineSystems.I_LeaderboardGetScoresResult m_GetTopOnlineAroundUserResult = null;
	OnlineSystems.I_GetXMLResult m_GetNewsXML = null;
	OnlineSystems.I_GetXMLResult m_GetLatestBuildXML = null;
	OnlineSystems.I_GetXMLResult m_StoredLatestBuildXML = null;

	bool m_DoActivateOnlineQueries = true;
	DateTime m_OnlineQueriesLastTime;
	
	const float c_CheckFailedDataDownloadInterval = 30f;
	float m_CheckFailedDataDownloadTimer = c_CheckFailedDataDownloadInterval;

	const float c_InfoDisplayFirstInterval = 8f;
	const float c_InfoDisplayDefaultIntervalNews = 20f;
	const float c_InfoDisplayDefaultIntervalLeaderboard = 8f;
	float m_InfoDisplaySwitchTimeLeft = c_InfoDisplayFirstInterval;
	HintWindow m_NewsWindow = null;
	bool m_FirstFadeOut = true;
	int m_ScreenFadingId;
	
	const float c_UpdateQueriesHoursInterval = 6f;
	
	enum E_DisplayState
	{
		Init,
		News,
		Leaderboards
	}
	E_DisplayState m_InfoDisplayStateNews = E_DisplayState.Init;
	
	public GameStateMenu2Main(UserStatus userStatus)
		: base()
	{
		m_UserStatus = userStatus;
		
		// Queries run on the first Activate. After a Deactivate they stay off until more than 6
		// hours have passed, which Activate checks.
		m_DoActivateOnlineQueries = true;

		MusicController.GetInstance().PlayMusic(MusicController.E_MusicType.Menus);
	}
	
	public override void OnMyGUI()
	{
	}
		
	public override void Tick(float stepTimeSec)
	{
		if (InputWrapper.GetInstance().IsBackPressed())
		{
			// Every return callback switches back to this same instance, so timers, requests and
			// the stored build result survive sub-menus.
			GetGameStates().SwitchTo(new GameStateMenu2ExitGame(m_UserStatus, delegate { GetGameStates().SwitchTo(this); } ));
			return;
		}

		m_StatusBar.Tick();
		
		TickUpdateDownloadedData(stepTimeSec);
		
		MenuBase.E_ButtonType btnType;
		int pressed = m_MenuBase.GetPressedButton(out btnType);
		switch(btnType)
		{
		case MenuBase.E_ButtonType.Side:
			switch(pressed)
			{
			case 0:
			{
				GameEventsDB evs = new GameEventsDB();
				evs.InitializeFromFile("Ini/Events/offlinemode");

				GetGameStates().SwitchTo(new GameStateMenu2RaceSelection(new GameMode(evs, m_UserStatus), delegate { GetGameStates().SwitchTo(this); }, true));
			}
				break;
			case 1:
			{
				GameEventsDB evs = new GameEventsDB();
				evs.InitializeFromFile("Ini/Events/onlinemode");

				// Online play goes through the version check unless a stored latest-build result
				// already passes it.
				System.Action onOnlineStateOk = () => GetGameStates().SwitchTo(new GameStateMenu2OnlineVersionCheck(new GameMode(evs, m_UserStatus),
				delegate { GetGameStates().SwitchTo(this); }, false));
				
				string name;
				string passwordMD5;
				bool validated;
				m_UserStatus.GetUserNamePassword(out name, out passwordMD5, out validated);
				
				// A user who is not validated goes to the login first, and the login calls
				// onOnlineStateOk on success.
				if (validated)
				{
					if (m_StoredLatestBuildXML != null && GameStateMenu2OnlineVersionCheck.IsVersionForOnlineOk(m_StoredLatestBuildXML))
					{
						GetGameStates().SwitchTo(new GameStateMenu2RaceSelection(new GameMode(evs, m_UserStatus), delegate { GetGameStates().SwitchTo(this); }, false));
					}
					else
					{
						onOnlineStateOk();
					}
				}
				else
				{
					GetGameStates().SwitchTo(new GameStateMenu2Login(m_UserStatus, onOnlineStateOk, delegate { GetGameStates().SwitchTo(this); }));			
				}
			}
				break;
			case 2:
				GetGameStates().SwitchTo(new GameStateMenu2Options(m_UserStatus, delegate { GetGameStates().SwitchTo(this); }));
				return;
			case 3:
				GetGameStates().SwitchTo(new GameStateMenu2Shop(m_UserStatus, delegate { GetGameStates().SwitchTo(this); }));
				return;
			case 10:
				Application.OpenURL("market://details?id=com.SybeVik.TBRacing");
				m_MenuBase.ResetMousePos();
				break;
			case 99:
				AutoGameplay.GetInstance().SwitchEnableDisable();
				break;
			}

			break;
		case MenuBase.E_ButtonType.General:
			switch(pressed)
			{
			case 0:
				SwitchNewsLeaderboards();
				break;
			}
			break;
		}
	}
	
	public override void Activate()
	{
		m_GoHolder = new GameObjectsHolder(16);

		List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(3);
		float yRatio = 0.41f;
		float widthRatio = 5f;
		sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(105), true, yRatio, widthRatio, true, 1f, false, GuiSounds.E_Sound.guiClick));

		// Each following button sits one spacing lower and one width step narrower.
		yRatio += MenuBase.c_SideButtonDefaultHeightSpacing;
		widthRatio -= MenuBase.c_SideButtonDefaultWidthChange;
		sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get(106), true, yRatio, widthRatio, true, 1f, false, GuiSounds.E_Sound.guiClick));
		
		yRatio += MenuBase.c_SideButtonDefaultHeightSpacing;
		widthRatio -= MenuBase.c_SideButtonDefaultWidthChange;
		sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(107), true, yRatio, widthRatio, true, 1f, false, GuiSounds.E_Sound.guiClick));
		
		yRatio += MenuBase.c_SideButtonDefaultHeightSpacing;
		widthRatio -= MenuBase.c_SideButtonDefaultWidthChange;
		sideButtons.Add(new MenuBase.SideButton(3, TextsDB.Get(103), true, yRatio, widthRatio, true, 1f, false, GuiSounds.E_Sound.guiClick));

		sideButtons.Add(new MenuBase.SideButton(90, TextsDB.Get(104), false, 0.2f, 7f, false, 1f, false, GuiSounds.E_Sound.guiClick));

		if (main.AllowDebugOptions())
		{
			sideButtons.Add(new MenuBase.SideButton(99, "Dev - autoGameplay", true, 0.05f, 5f, true, 1f, false, GuiSounds.E_Sound.guiClick));
		}

		m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.MainMenu, sideButtons);
		
		m_StatusBar = new Menu2StatusBar(m_UserStatus);

		m_InfoDisplayStateNews = E_DisplayState.Init;

		if (m_DoActivateOnlineQueries == false)
		{
			if ((DateTime.Now - m_OnlineQueriesLastTime).TotalHours > c_UpdateQueriesHoursInterval)
			{
				m_DoActivateOnlineQueries = true;
			}
		}
		
		// the menu is built anew: read the stored latest build again for its download button
		if (m_GetLatestBuildXML == null)
		{
			m_GetLatestBuildXML = m_StoredLatestBuildXML;
		}

		if (m_DoActivateOnlineQueries)
		{		
			m_OnlineQueriesLastTime = DateTime.Now;
			InitScoreNewRequests();
		}
		
		// Background
		InitBackgroundSizes(m_MenuBase.GetSideButtonHeightPixels() * 5f,
		                    0.35f * Screen.height,
		                    0.50f * Screen.height);
		
		// Fades in only on the first activation. -1 marks that no fader id is held, so Deactivate
		// returns nothing.
		if (m_FirstFadeOut == true)
		{
			m_FirstFadeOut = false;
	
			m_ScreenFadingId = ScreenFading.GetInstance().ObtainFaderId("mainMenu");
			ScreenFading.GetInstance().SetFader(m_ScreenFadingId, true, true);
			ScreenFading.GetInstance().SetFader(m_ScreenFadingId, false, false);
		}
		else
		{
			m_ScreenFadingId = -1;
		}
	}
	
	public override void Deactivate()
	{
		if (m_ScreenFadingId != -1)
		{
			ScreenFading.GetInstance().ReturnFaderId(ref m_ScreenFadingId);
		}
		
		m_MenuBase.Destroy();
		m_MenuBase = null;
		
		m_StatusBar.Destroy();
		m_StatusBar = null;
		
		DestroyLeadeboards();
		DestroyNews();
		
		GameObjectsHolder.Destroy(ref m_GoHolder);
		
		// The background lived in m_GoHolder, which is destroyed, so the next Activate must
		// rebuild it.
		m_BackgroundInitialized = false;
		m_DoActivateOnlineQueries = false;
	}
	
	void DestroyLeadeboards()
	{
		if (m_GoHolderLeaderboard != null)
		{
			GameObjectsHolder.Destroy(ref m_GoHolderLeaderboard);
		}
	}

	void DestroyNews()
	{
		if (m_NewsWindow != null)
		{
			m_NewsWindow.Destroy();
			m_NewsWindow = null;
		}
	}

	/// <summary>
	/// x starts after five side-button heights, y at 35% and height at 50% of the screen; the
	/// texture itself is created lazily by InitBackground.
	/// </summary>
	void InitBackgroundSizes(float xPosPixels, float yPosPixels, float heightPixels)
	{
		m_BackgroundXPosPixels = xPosPixels;
		m_BackgroundYPosPixels = yPosPixels;
		m_BackgroundHeightPixels = heightPixels;
	}
	
	/// <summary>
	/// The 1024x512 texture is scaled so that its 307 px band starting at y 102 matches
	/// m_BackgroundHeightPixels. E.g. height 360 and y 252: scale ≈1.173, rect y ≈132.4, size
	/// ≈1201x600.5. The text origin at (100,105) in the texture is scaled the same way and stored
	/// as a screen fraction.
	/// </summary>
	void InitBackground()
	{
		m_BackgroundInitialized = true;
		
		Texture2D texture = Resources.Load("Textures/Menus/bg_big") as Texture2D;
        float widthPx = 1024f;
        float heightPx = 512f;
		
		float screenW = Screen.width;
		float screenH = Screen.height;
		
		float yPosInPng = 102f;
		float HeightInPng = 307f;
		Vector2 textBeginPx = new Vector2(100f, 105f);
		
		float previewHToPngH = m_BackgroundHeightPixels/HeightInPng;
		Rect rect = new Rect(m_BackgroundXPosPixels, m_BackgroundYPosPixels - yPosInPng*previewHToPngH,
			previewHToPngH*widthPx, previewHToPngH*heightPx);
		
		GameObject goBackground = Menu2Helper.GetInstance().CreateTexture(texture, rect, new Color(50f/100f, 50f/100f, 50f/100f, 50f/100f), -50f);
		m_GoHolder.Add(goBackground);
		
		m_InfoTextBegin01 = new Vector2((rect.x + previewHToPngH*textBeginPx.x)/screenW, (rect.y + previewHToPngH*textBeginPx.y)/screenH);
		
		Rect rectHelper = new Rect(m_BackgroundXPosPixels, m_BackgroundYPosPixels,
		  screenW - m_BackgroundXPosPixels, m_BackgroundHeightPixels);
		// Registered as general button 0, so pressing the panel area calls SwitchNewsLeaderboards.
		GameObject goHelper = Menu2Helper.GetInstance().CreateTexture(null, rectHelper, Color.red, -200f);
		m_MenuBase.RegisterGeneralButton(new MenuBase.GeneralButton(goHelper.guiTexture));
	}
	
	void InitScoreNewRequests()
	{				
		// TopOnline
		m_GetTopOnlineTop5Result = OnlineSystems.GetInstance().LeaderboardGetScores("topOnline", true, 1, 5);
		// The around-user query exists only for a locked name; otherwise it stays null, and every
		// use checks for null.
		if (OnlineUserStatusHolder.GetInstance().GetUserStatus().IsNameLocked())
		{
			string userName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
			m_GetTopOnlineAroundUserResult = OnlineSystems.GetInstance().LeaderboardGetScores("topOnline", true, userName, 2, 2);
		}
		
		// News
		m_GetNewsXML = OnlineSystems.GetInstance().GetXMLFromUrl("http://www.racing-game.example/gamedata/news_buildid_" + main.GetBuildID() + ".xml");

		m_GetLatestBuildXML = OnlineSystems.GetInstance().GetXMLFromUrl("http://www.racing-game.example/gamedata/latest_build_id.xml");
	}
	
	void TickUpdateDownloadedData(float stepTimeSec)
	{
		// Every 30 s, requests that ended in InternalError are re-requested through GetXML or
		// LeaderboardGetScores.
		m_CheckFailedDataDownloadTimer -= stepTimeSec;
		if (m_CheckFailedDataDownloadTimer < 0f)
		{
			DoCheckFailedDataDownloads();
			
			m_CheckFailedDataDownloadTimer = c_CheckFailedDataDownloadInterval;
		}
		
		// Init shows news if it is ready, otherwise the leaderboards once top 5 is done and
		// nothing is in progress. After that, news shows 20 s and leaderboards 8 s (the first
		// period is 8 s). A switch waits for its data while the timer stays negative, so it
		// happens as soon as the data is done.
		m_InfoDisplaySwitchTimeLeft -= stepTimeSec;
		switch(m_InfoDisplayStateNews)
		{
		case E_DisplayState.Init:
			// m_GetNewsXML is set by InitScoreNewRequests on the first Activate and is never
			// nulled, so it is not checked for null here.
			if (OnlineSystems.E_StateGetXML.Done == m_GetNewsXML.GetState())
			{
				if (!m_BackgroundInitialized)
				{
					InitBackground();
				}
				InitNewsRender(m_GetNewsXML, m_InfoTextBegin01);

				m_InfoDisplaySwitchTimeLeft = c_InfoDisplayFirstInterval;
				m_InfoDisplayStateNews = E_DisplayState.News;
			}
			else
			{
				bool stateIsInProgress = m_GetTopOnlineAroundUserResult != null && (OnlineSystems.E_StateLeaderboardGetScores.InProgress == m_GetTopOnlineAroundUserResult.GetState());
				stateIsInProgress |= (OnlineSystems.E_StateLeaderboardGetScores.InProgress == m_GetTopOnlineTop5Result.GetState());

				if (stateIsInProgress == false && OnlineSystems.E_StateLeaderboardGetScores.Done == m_GetTopOnlineTop5Result.GetState())
				{
					InitLeaderboards();
					m_InfoDisplaySwitchTimeLeft = c_InfoDisplayFirstInterval;
					m_InfoDisplayStateNews = E_DisplayState.Leaderboards;
				}
			}
			break;
		case E_DisplayState.News:
			if (m_InfoDisplaySwitchTimeLeft < 0f)
			{
				if (m_GetTopOnlineTop5Result.GetState() == OnlineSystems.E_StateLeaderboardGetScores.Done)
				{
					DestroyNews();
					InitLeaderboards();
					m_InfoDisplaySwitchTimeLeft = c_InfoDisplayDefaultIntervalLeaderboard;
					m_InfoDisplayStateNews = E_DisplayState.Leaderboards;
				}
			}
			break;
		case E_DisplayState.Leaderboards:
			if (m_InfoDisplaySwitchTimeLeft < 0f)
			{
				if (m_GetNewsXML.GetState() == OnlineSystems.E_StateGetXML.Done)
				{
					DestroyLeadeboards();
					InitNewsRender(m_GetNewsXML, m_InfoTextBegin01);
					m_InfoDisplaySwitchTimeLeft = c_InfoDisplayDefaultIntervalNews;
					m_InfoDisplayStateNews = E_DisplayState.News;
				}
			}
			break;
		}
		// The result is parsed once, then moved to the stored field and cleared, so the download
		// button is added at most once per activation. Only a single LatestBuild element counts.
		if (m_GetLatestBuildXML != null && m_GetLatestBuildXML.GetState() == OnlineSystems.E_StateGetXML.Done)
		{
			XmlDocument xml = new XmlDocument();
			xml.XmlResolver = null;
			xml.LoadXml(m_GetLatestBuildXML.GetXML());
			XmlNodeList nodes = xml.GetElementsByTagName("LatestBuild");
			if (nodes.Count == 1)
			{
				int buildId;
				XmlHelper.GetValueOfAttribute(nodes[0], "id", out buildId, true);
				if (buildId > main.GetBuildID())
				{
					// add download button
					float yRatio = 0.5f;
					float widthRatio = 5f;

					float minRatioStep = 0.20f;
					float rest = yRatio - minRatioStep;
					
					// rest = 0.5 - 0.2 = 0.3. The width grows one step for each spacing in 0.3,
					// matching the side-button pattern at y 0.2.
					float jmp = rest/MenuBase.c_SideButtonDefaultHeightSpacing;
					widthRatio += jmp*MenuBase.c_SideButtonDefaultWidthChange;
					m_MenuBase.AddSideButton(new MenuBase.SideButton(10, TextsDB.Get(114), true, minRatioStep, widthRatio, true, 1f, false, GuiSounds.E_Sound.guiClick));
				}
			}

			m_StoredLatestBuildXML = m_GetLatestBuildXML;
			m_GetLatestBuildXML = null;
		}
	}

	void SwitchNewsLeaderboards()
	{
		// A negative time makes the next tick switch, as soon as the target data is done.
		m_InfoDisplaySwitchTimeLeft = -1f;
	}
	
	void DoCheckFailedDataDownloads()
	{
		if (OnlineSystems.E_StateGetXML.InternalError == m_GetNewsXML.GetState())
		{
			m_GetNewsXML = OnlineSystems.GetInstance().GetXML("news_buildid_" + main.GetBuildID());
		}

		if (m_GetLatestBuildXML != null && OnlineSystems.E_StateGetXML.InternalError == m_GetLatestBuildXML.GetState())
		{
			m_GetLatestBuildXML = OnlineSystems.GetInstance().GetXML("latest_build_id");
		}

		if (OnlineSystems.E_StateLeaderboardGetScores.InternalError == m_GetTopOnlineTop5Result.GetState())
		{
			m_GetTopOnlineTop5Result = OnlineSystems.GetInstance().LeaderboardGetScores("topOnline", true, 1, 5);
		}

		if (m_GetTopOnlineAroundUserResult != null && OnlineSystems.E_StateLeaderboardGetScores.InternalError == m_GetTopOnlineAroundUserResult.GetState())
		{
			string userName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
			m_GetTopOnlineAroundUserResult = OnlineSystems.GetInstance().LeaderboardGetScores("topOnline", true, userName, 2, 2);
		}

	}

	void InitLeaderboards()
	{
		if (!m_BackgroundInitialized)
		{
			InitBackground();
		}
		
		// E.g. background height 360 px on a 720 px screen gives 0.5.
		float centerToHorizontalSize01 = m_BackgroundHeightPixels/Screen.height;
		
		float xOffset = 0.08f;
		
		InitOnlineScore(m_GetTopOnlineTop5Result, new Vector2(m_InfoTextBegin01.x + xOffset, m_InfoTextBegin01.y), TextsDB.Get(108), centerToHorizontalSize01);

		if (m_GetTopOnlineAroundUserResult != null && m_GetTopOnlineAroundUserResult.GetState() == OnlineSystems.E_StateLeaderboardGetScores.Done)
		{
			// E.g. x 0.3: 1 - 0.42 * 0.78 = 0.6724.
			InitOnlineScore(m_GetTopOnlineAroundUserResult, new Vector2(1f - 0.42f*(1f - m_InfoTextBegin01.x + xOffset), m_InfoTextBegin01.y),
												TextsDB.Get(109), centerToHorizontalSize01);
		}
	}

	void InitOnlineScore(OnlineSystems.I_LeaderboardGetScoresResult results, Vector2 screenPos, string caption, float centerToHorizontalSize01)
	{
		if (m_GoHolderLeaderboard == null)
		{
			m_GoHolderLeaderboard = new GameObjectsHolder(16);
		}
		
		Vector2 fontScale;
		float heightByPixels;
		Font font = m_StatusBar.GetUsedFont(out fontScale, out heightByPixels);
		float heightByScreen = heightByPixels/Screen.height;
		
		float captionSpace = 7f * heightByScreen;
		float spaceBetweenTitleAndScores = centerToHorizontalSize01 - captionSpace;
		// Centres the block in the band: caption space is 7 line heights, and half the remaining
		// height is added on top.
		screenPos.y = screenPos.y + 0.5f*spaceBetweenTitleAndScores;
		
		m_GoHolderLeaderboard.Add(Menu2Helper.GetInstance().CreateText(caption, Menu2Colors.Gold(), font, fontScale, heightByPixels, TextAlignment.Left, TextAnchor.UpperLeft, screenPos));
		screenPos.y += 1.7f * heightByScreen;
		
		float x = screenPos.x;
		float y = screenPos.y;

		// Names are laid out first to find the widest one; scores then go in a column to its
		// right, with a 0.012 screen-width gap.
		int rankedScores = results.GetScoresCount();
		float maxXPos = 0f;
		
		string currentUserName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
		for(int i = 0; i < rankedScores; ++i)
		{
			OnlineSystems.Score score = results.GetScore(i);
			Vector3 pos = new Vector3(x, y, 0f);
			string scoreUser = score.m_UserName;
			string scoreWithName = score.m_Rank + ") " + scoreUser;
			bool isSelf = (scoreUser == currentUserName);
			GameObjectCouple scoreGo = Menu2Helper.GetInstance().CreateText(scoreWithName, isSelf? Menu2Colors.OnlineConnected() : Menu2Colors.ButtonDefault(),
				font, fontScale, heightByPixels, TextAlignment.Left, TextAnchor.UpperLeft, pos);
			// Width is in pixels here and converted to a screen fraction after the loop.
			maxXPos = MathUtils.MaxValue(maxXPos, scoreGo.m_ObjA.guiText.GetScreenRect().width);
			m_GoHolderLeaderboard.Add(scoreGo);
			
			y += heightByScreen;
		}
		
		y = screenPos.y;
		maxXPos /= Screen.width;
		maxXPos += 0.012f;
		x += maxXPos;
		for(int i=0; i<rankedScores; ++i)
		{
			OnlineSystems.Score score = results.GetScore(i);
			bool isSelf = (score.m_UserName == currentUserName);
			Vector3 pos = new Vector3(x, y, 0f);
			m_GoHolderLeaderboard.Add(Menu2Helper.GetInstance().CreateText(score.m_Score.ToString(), isSelf? Menu2Colors.OnlineConnected() : Menu2Colors.ButtonDefault(),
				font, fontScale, heightByPixels, TextAlignment.Left, TextAnchor.UpperLeft, pos));
			
			y += heightByScreen;
		}
	}

	void InitNewsRender(OnlineSystems.I_GetXMLResult getXml, Vector2 screenPos)
	{
		XmlDocument xml = new XmlDocument();
		xml.XmlResolver = null;
		xml.LoadXml(getXml.GetXML());
		XmlNodeList nodes = xml.GetElementsByTagName("News");
		
		string byLanguage = TextsDB.GetLanguage();
		string combinedText = string.Empty;
		
		// Runs at most twice: first the current language attribute, then "txt" if no News node had
		// text. Texts are joined with newlines.
		for(;;)
		{
			foreach(XmlNode node in nodes)
			{
				string text;
				if (XmlHelper.GetValueOfAttribute(node, byLanguage, out text, false))
				{
					combinedText += text;
					combinedText += "\n";
				}
			}
			if (combinedText == string.Empty && byLanguage != "txt") // try translation of primary language
			{
				byLanguage = "txt";
			}
			else
			{
				break;
			}
		}
		
		Vector2 fontScale;
		float heightPixels;
		Font font = m_StatusBar.GetUsedFont(out fontScale, out heightPixels);
		
		// The window spans from its x up to 95% of the screen width.
		m_NewsWindow = new HintWindow(combinedText, screenPos, 0.95f - screenPos.x, font, fontScale, heightPixels);

		float decreaseStepBegin = m_NewsWindow.GetTextHeight();
		
		// Centres the text vertically in the band. Text taller than the band gives a negative
		// value and moves it up.
		float decrInPixels = (m_BackgroundHeightPixels - decreaseStepBegin)/2f;
		m_NewsWindow.MoveByPixels(0f, decrInPixels);
	}
}
