/*
 * Shows the details of one event, picked by its index in the game mode's events DB. The screen
 * shows the title, the car rule, rewards, limits, the date window and the list of races, along
 * with Garage and Race buttons. When the event names an online leaderboard, it also shows scores.
 * The constructor starts two leaderboard queries once, and every OnMyGUI call redraws everything
 * from the events DB and polls the queries for results. The Garage screen's back delegate switches
 * to this same instance, so the pending queries and their results are kept rather than restarted.
 */
using UnityEngine;


public class GameStateMenuEventInfo : GameStates.State
{
	private GameMode m_GameMode;
	private GameStates.ButtonSpecs m_BackButton;
	private int m_EventIndex;
	
	private System.Action m_OriginatingGameStateInitFunctor;
	
	/// <summary>
	/// Results of the two leaderboard queries. Both are set together in InitGetScores and stay null
	/// when the event has no online leaderboard name.
	/// </summary>
	private OnlineSystems.I_LeaderboardGetScoresResult m_GetScoresAroundUser;
	private OnlineSystems.I_LeaderboardGetScoresResult m_GetScoresTop;
	
	private MenuStatusBar m_StatusBar;
	private MenuButtonsPos m_ButtonsPos = null;
	
	public GameStateMenuEventInfo(GameMode gameMode, GameStates.ButtonSpecs backButton, int eventIndex)
	{
		m_GameMode = gameMode;
		m_BackButton = backButton;
		m_EventIndex = eventIndex;
		
		m_StatusBar = new MenuStatusBar(m_GameMode.GetUserStatus());
		// A grid of 4 columns by 4 rows with 1% borders, addressed as (column, row); every
		// rectangle on this screen comes from it.
		m_ButtonsPos = new MenuButtonsPos(0.01f, 0.01f, 4, 4);
		
		// Runs once here, so returning to this instance through SwitchTo(this) reuses the queries
		// already in flight instead of issuing new ones.
		InitGetScores();
	}
	
	public override void Tick(float stepTimeSec)
	{
	}
	
	public override void OnMyGUI()
	{
		m_StatusBar.OnMyGUI();
		OnGUIEventTitle();
		OnGUIEventInfo();
		OnGUIButtons();
		OnGuiLeaderboards();
	}
	
	/// <summary>
	/// Draws the title in the top row, between the arrow-sized half cells at each end, with the
	/// font sized to 70% of the row height.
	/// </summary>
	public void OnGUIEventTitle()
	{
		Rect leftRect = m_ButtonsPos.GetButtonRect(0, 0);
		// The left rectangle keeps the left half of cell (0,0) and the right one keeps the right
		// half of cell (3,0). The title spans the gap between them: from half a cell into column 0
		// to half a cell into column 3.
		leftRect.width = 0.5f * leftRect.width;
		Rect rightRect = m_ButtonsPos.GetButtonRect(3, 0);
		rightRect.xMin = rightRect.xMin + 0.5f * rightRect.width;
		Rect mainRect = new Rect(leftRect.xMax, leftRect.yMin,
			rightRect.xMin - leftRect.xMax, leftRect.height);
		GUIStyle centeredStyle = new GUIStyle(GUI.skin.label);
		centeredStyle.alignment = TextAnchor.MiddleCenter;
		FontsManager.GetInstance().SetFontToStyle(0.7f * mainRect.height,
			centeredStyle);
		GameEventDef eventDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);
		GUI.Label(mainRect, eventDef.m_Name, centeredStyle);
	}
	
	
	/// <summary>
	/// Fills the block from cell (1,1) to cell (2,2) with 20-pixel text lines. Optional lines move
	/// the cursor down only when they are drawn, so missing fields leave no gaps.
	/// </summary>
	private void OnGUIEventInfo()
	{
		GameEventDef eventDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);
		
		float height = 20.0f;
		Rect infoRect = m_ButtonsPos.GetButtonRect(1, 1);
		Rect infoRect2 = m_ButtonsPos.GetButtonRect(2, 2);
		infoRect.width = infoRect2.xMax - infoRect.xMin;
		infoRect.height = infoRect2.yMax - infoRect.yMin;
		
		if (eventDef.m_CarToUseByUser != null)
		{
			// A fixed car overrides the category list, so only one of the two lines is shown.
			GUI.Label(infoRect, "Set car: " + eventDef.m_CarToUseByUser);
		}
		else
		{
			string carCategories = string.Empty;
			// Each character names one category, read without regard to case. For example, "Ab"
			// becomes the A and B texts joined by " / ".
			foreach (char carCategory in eventDef.m_CarCategoriesUser)
			{
				if (carCategories.Length > 0)
				{
					carCategories += " / ";
				}
				
				switch (carCategory)
				{
				case 'A':
				case 'a':
					carCategories += TextsDB.Get(TextsDB.TextID.CarCategoryA);
					break;
					
				case 'B':
				case 'b':
					carCategories += TextsDB.Get(TextsDB.TextID.CarCategoryB);
					break;
				
				case 'C':
				case 'c':
					carCategories += TextsDB.Get(TextsDB.TextID.CarCategoryC);
					break;
				
				default:
					break;
				}
			}
			
			GUI.Label(infoRect, "Allowed cars: " + carCategories);
		}
		
		// The car line always takes one row, whether or not anything below it is shown.
		infoRect.y += height;
		if (eventDef.m_RewardMoney != null)
		{
			GUI.Label(infoRect, "Reward $: " + eventDef.m_RewardMoney);
			infoRect.y += height;
		}
		
		if (eventDef.m_RewardExp != null)
		{
			GUI.Label(infoRect, "Reward EXP: " + eventDef.m_RewardExp);
			infoRect.y += height;
		}
		
		if (eventDef.m_TimeAttackLimits != null)
		{
			GUI.Label(infoRect, "Time attack limits: " + eventDef.m_TimeAttackLimits);
			infoRect.y += height;
		}
		
		if (eventDef.m_LimitDate != null)
		{
			// The line shows the limit's state followed by its from–to dates, each written as day,
			// short month and year.
			string limitDateInfo = eventDef.m_LimitDate.m_State + " (" + eventDef.m_LimitDate.m_From.ToString("d MMM yyyy") +
				" - " + eventDef.m_LimitDate.m_To.ToString("d MMM yyyy") + ")";
			GUI.Label(infoRect, limitDateInfo);
			infoRect.y += height;
		}
		
		// Races are numbered from 1 in the order they appear in m_SingleRaces.
		int index = 1;
		foreach (GameEventDef.SingleRace singleRace in eventDef.m_SingleRaces)
		{
			GUI.Label(infoRect, index + ") " + singleRace);
			infoRect.y += height;
			++index;
		}
	}
	
	private void OnGUIButtons()
	{
		// The back input is checked before any button is drawn and calls the same callback that
		// InitializeEvent receives below.
		if (InputWrapper.GetInstance().IsBackPressed())
		{
			m_BackButton.m_ToExecute();
		}
		
		GameEventDef eventDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);
		
		// An event without a date limit is always available; otherwise its limit state must be
		// Active.
		bool eventIsAvailableByDate = (eventDef.m_LimitDate == null) ? true :
			eventDef.m_LimitDate.m_State == GameEventDef.LimitDate.E_State.Active;
		
		// This also greys out the Garage button below while the event is outside its date window.
		GUI.enabled = eventIsAvailableByDate;
		
		// Garage button for events that allow the user's own cars
		if (eventDef.m_CarToUseByUser == null)
		{
			Rect garageRect = m_ButtonsPos.GetButtonRect(0, 3);
			if (GUI.Button(garageRect, "Garage"))
			{
				// No continue button is passed, and the event's categories go in as the last
				// argument.
				GameStates.GetInstance().SwitchTo(
					new GameStateMenuGarage2(m_GameMode.GetUserStatus(), null,
						new GameStates.ButtonSpecs(
							delegate
							{
								GetGameStates().SwitchTo(this);
							}, "Back"),
						eventDef.m_CarCategoriesUser));
			}
		}
		
		// Check whether car can be used
		CarPhysicsCreator.IniConfig selectedConfig = m_GameMode.GetUserStatus().GetSelectedCar();
		// The race is allowed when the event supplies its own car, or when the selected car fits
		// the categories. If a car is selected but does not fit, the race is still allowed when
		// the user owns any car that fits; in that case selectBestCar makes the click switch cars
		// first. With no car selected at all, the button stays disabled.
		bool carCanBeUsed = (eventDef.m_CarToUseByUser != null) ||
			((selectedConfig != null) && (selectedConfig.IsInCategories(eventDef.m_CarCategoriesUser)));
		bool selectBestCar = false;
		
		if (!carCanBeUsed && (selectedConfig != null))
		{
			carCanBeUsed = m_GameMode.GetUserStatus().HasCarOfCategory(eventDef.m_CarCategoriesUser);
			selectBestCar = carCanBeUsed;
		}
		
		GUI.enabled = eventIsAvailableByDate && carCanBeUsed;
		
		Rect rect = m_ButtonsPos.GetButtonRect(3, 3);
		string buttonText = "Race!";
		if (eventDef.GetOnlineLeaderboardName() != null)
		{
			// Events with an online leaderboard also need a validated online user, and the reason
			// is added as a second line on the button.
			if (!OnlineUserStatusHolder.GetInstance().IsValidatedOnline())
			{
				GUI.enabled = false;
				buttonText += "\n(not connected)";
			}
		}
		if (GUI.Button(rect, buttonText))
		{
			if (selectBestCar)
			{
				// The car is switched only when Race is clicked, not while the screen is merely
				// being viewed.
				m_GameMode.GetUserStatus().SwitchToBestCarToConfirmCategories(eventDef.m_CarCategoriesUser);
			}
			
			m_GameMode.InitializeEvent(m_EventIndex, m_BackButton.m_ToExecute);
		}
		
		// Restored so that the leaderboard labels drawn after this, and the next frame's status
		// bar, are not greyed out.
		GUI.enabled = true;
	}
	
	/// <summary>
	/// Draws from cell (2,1) downward in 20-pixel rows: first the top scores, then a two-row gap,
	/// then the scores around the user. Each list appears only once its query reports Done. Only
	/// m_GetScoresTop is checked for null, since InitGetScores sets both queries together.
	/// </summary>
	private void OnGuiLeaderboards()
	{
		if (m_GetScoresTop != null)
		{
			float height = 20.0f;
			Rect labelRect = m_ButtonsPos.GetButtonRect(2, 1);
			labelRect.height = height;
			if (m_GetScoresTop.GetState() == OnlineSystems.E_StateLeaderboardGetScores.Done)
			{
				int scoresCount = m_GetScoresTop.GetScoresCount();
				for (int i = 0; i < scoresCount; ++i)
				{
					OnlineSystems.Score userScore = m_GetScoresTop.GetScore(i);
					// The stored leaderboard value is converted back to a race time, which is then
					// formatted through the region settings.
					float timeValue = LeaderboardTimeToScore.ScoreToTime(userScore.m_Score);
					GUI.Label(labelRect, "World record: " + RegionSettings.GetInstance().ConvertRaceTimeToString(timeValue, "0", "00.000") + 
						" " + userScore.m_UserName + " [" + userScore.m_ExtInfo + "]");
					labelRect.y += labelRect.height;
				}
			}
			

			// This gap is added even when the top list has not arrived yet, so the second list
			// always starts at the same height.
			labelRect.y += 2.0f * height; // additional separation
			
			if (m_GetScoresAroundUser.GetState() == OnlineSystems.E_StateLeaderboardGetScores.Done)
			{
				int scoresCount = m_GetScoresAroundUser.GetScoresCount();
				for (int i = 0; i < scoresCount; ++i)
				{
					OnlineSystems.Score userScore = m_GetScoresAroundUser.GetScore(i);
					float timeValue = LeaderboardTimeToScore.ScoreToTime(userScore.m_Score);
					GUI.Label(labelRect, userScore.m_Rank + ") " + RegionSettings.GetInstance().ConvertRaceTimeToString(timeValue, "0", "00.000") + 
						" " + userScore.m_UserName + " [" + userScore.m_ExtInfo + "]");
					labelRect.y += labelRect.height;
				}			
			}		
		}
	}
	
	public override void Deactivate()
	{
	}
	
	
	private void InitGetScores()
	{
		GameEventDef eventDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);
		string leaderboardName = eventDef.GetOnlineLeaderboardName();
		if (leaderboardName != null)
		{
			string userName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
			// Both queries ask for descending order. The first is centred on the online user's
			// name; the second is not, and its entries are shown as world records.
			m_GetScoresAroundUser = OnlineSystems.GetInstance().LeaderboardGetScores(leaderboardName, /*ascOrder = */ false, userName, 2, 2);
			m_GetScoresTop = OnlineSystems.GetInstance().LeaderboardGetScores(leaderboardName, /*ascOrder = */ false, 1, 1);
		}
	}
}
