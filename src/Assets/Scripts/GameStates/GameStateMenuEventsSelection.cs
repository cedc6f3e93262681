/*
 * Lists the events of one zone as a grid of buttons under a zone header with arrows for moving
 * between zones. Each button shows the event's name, its experience requirement when locked, the
 * best position and time, and its date window. Clicking an event opens GameStateMenuEventInfo,
 * whose back delegate returns to this same instance, so the chosen zone is kept. For the online
 * challenges zone, events are fetched from the server when the zone is empty or its update time
 * has passed, and the result is written back into the events DB.
 */
using UnityEngine;

using System.Collections.Generic;

public class GameStateMenuEventsSelection : GameStates.State
{
	/// <summary>
	/// Layout constants: events fill 4 columns by 3 rows, and the button grid gets one extra row on
	/// top for the zone header.
	/// </summary>
	private const float c_TopSideBorderPerc = 0.01f;
	private const float c_EventsButtonsBorderPerc = 0.01f;
	private const int c_EventsCountWidth = 4;
	private const int c_EventsCountHeight = 3;
	
	private string m_MenuName;
	private GameMode m_GameMode;
	private GameStates.ButtonSpecs m_BackButton;
	private MenuStatusBar m_StatusBar;
	
	private Vector2 m_EventsScrollPos;
	
	/// <summary>
	/// Index of the zone being shown; 0 unless the constructor jumps to the highest zone the user
	/// can play.
	/// </summary>
	private int m_SelectedZone = 0;
	
	/// <summary>
	/// The online challenges request in flight. It is non-null only between issuing the request and
	/// applying its result, which keeps a new request from starting while one is pending.
	/// </summary>
	private OnlineSystems.I_GetChallengesResult m_OnlineChallengesResult = null;
	
	private MenuButtonsPos m_ButtonsPos = null;
	
	public GameStateMenuEventsSelection(string menuName, GameMode gameMode, GameStates.ButtonSpecs backButton, bool goToHighestAvailableZone)
	{
		m_MenuName = menuName;
		m_GameMode = gameMode;
		m_BackButton = backButton;
		
		if (goToHighestAvailableZone)
		{
			m_SelectedZone = GetHighestAvailableZone();
		}		
		
		m_StatusBar = new MenuStatusBar(m_GameMode.GetUserStatus());
		
		m_ButtonsPos = new MenuButtonsPos(c_TopSideBorderPerc, c_EventsButtonsBorderPerc,
			c_EventsCountWidth, c_EventsCountHeight + 1);
	}
	
	public override void Tick(float stepTimeSec)
	{
	}
	
	public override void OnMyGUI()
	{
		m_StatusBar.OnMyGUI();
		
		float height = 20.0f;
		Rect labelRect = new Rect(20.0f, 20.0f, 400.0f, height);
		GUI.Label(labelRect, m_MenuName);
		
		OnGuiZonesSwitch();
		
		OnGuiEvents();
		
		// Back is handled after drawing, so this frame's GUI is still fully drawn.
		if (InputWrapper.GetInstance().IsBackPressed())
		{
			m_BackButton.m_ToExecute();
		}
	}
	
	public override void Deactivate()
	{
	}
	
	
	private void OnGuiZonesSwitch()
	{
		Rect leftRect = m_ButtonsPos.GetButtonRect(0, 0);
		leftRect.width = 0.5f * leftRect.width;
		// The left arrow is disabled at zone 0, and the right arrow when no next zone exists. For
		// example, with 3 zones and zone 2 shown, 3 > 3 is false, so ">" is greyed out.
		GUI.enabled = m_SelectedZone > 0;
		if (GUI.Button(leftRect, "<"))
		{
			--m_SelectedZone;
		}
		
		Rect rightRect = m_ButtonsPos.GetButtonRect(c_EventsCountWidth - 1, 0);
		rightRect.xMin = rightRect.xMin + 0.5f * rightRect.width;
		GameEventsDB eventsDB = m_GameMode.GetEventsDB();
		GUI.enabled = eventsDB.GetZonesCount() > m_SelectedZone + 1;
		if (GUI.Button(rightRect, ">"))
		{
			++m_SelectedZone;
		}
		
		GUI.enabled = true;
		
		Rect mainRect = new Rect(leftRect.xMax, leftRect.yMin,
			rightRect.xMin - leftRect.xMax, leftRect.height);
		GUIStyle centeredStyle = new GUIStyle(GUI.skin.label);
		centeredStyle.alignment = TextAnchor.MiddleCenter;
		FontsManager.GetInstance().SetFontToStyle(0.7f * mainRect.height,
			centeredStyle);
		GUI.Label(mainRect, eventsDB.GetZoneName(m_SelectedZone), centeredStyle);
	}
	
	private void OnGuiEvents()
	{
		GameEventsDB gameEventsDB = m_GameMode.GetEventsDB();
		List<int> indices = new List<int>();
		// indices is filled in parallel with zoneEvents with each event's index in the whole DB.
		// That index, not the position within the zone, is what the info screen needs.
		List<GameEventDef> zoneEvents = gameEventsDB.GetZoneEvents(m_SelectedZone, indices);
		
		// Check if online challenges zone, if so check for up-to-date data from the server
		if (gameEventsDB.IsZoneOnlineChallenges(m_SelectedZone))
		{
			// A pending request is polled every frame. While it runs, a status line is shown in
			// place of the events; once it is Done, its events replace the zone's and the request
			// is cleared.
			if (m_OnlineChallengesResult != null)
			{
				// Wait for server to respond
				if (m_OnlineChallengesResult.GetState() == OnlineSystems.E_StateGetChallenges.Done)
				{
					gameEventsDB.SetEventsForZone(m_SelectedZone, m_OnlineChallengesResult.GetGameEventsDB(), 0);
					m_OnlineChallengesResult = null;
				}
				else
				{
					Rect labelRect = m_ButtonsPos.GetButtonRect(1, 1);
					labelRect.width = 3.0f * labelRect.width;
					GUI.Label(labelRect, "Getting online challenges from server: " +
						m_OnlineChallengesResult.GetState());
				}
			}
			else if (zoneEvents.Count == 0)
			{
				// Get the data from server just once
				m_OnlineChallengesResult = OnlineSystems.GetInstance().GetChallenges();
			}
			else
			{
				System.DateTime zoneToUpdateTime = gameEventsDB.GetZoneToUpdateTime(m_SelectedZone);
				// Refresh when the zone's update time is earlier than the local current time.
				if (zoneToUpdateTime < System.DateTime.Now)
				{
					m_OnlineChallengesResult = OnlineSystems.GetInstance().GetChallenges();
				}
			}
		}
		
		if (zoneEvents != null)
		{
			int eventsCount = zoneEvents.Count;
			int userExp = m_GameMode.GetUserStatus().GetExp();
			
			for (int i = 0; i < eventsCount; i++)
			{			
				GameEventDef eventDef = zoneEvents[i];			
				
				// Event i goes to column i % 4 and row 1 + i / 4, since row 0 is the header. For
				// example, event 5 goes to cell (1,2).
				Rect eventLabelRect = m_ButtonsPos.GetButtonRect(i % c_EventsCountWidth, 1 + i / c_EventsCountWidth);
				
				string eventNameExtInfo = eventDef.m_Name;
				
				// An event is locked while its experience limit is above the user's experience.
				bool eventDisabled = eventDef.m_ExpLimit > userExp;
				if (eventDisabled)
				{
					eventNameExtInfo += "\nExp required: " + eventDef.m_ExpLimit;
				}
			
				int eventBestPos;
				float eventBestTime;
				if (m_GameMode.GetUserStatus().GetEventStatus(eventDef.m_Id, out eventBestPos, out eventBestTime))
				{
					if (eventDef.m_LimitDate == null)
					{
						// The stored position counts from zero and is shown from 1. It is hidden
						// for date-limited events, which show their date window instead.
						eventNameExtInfo += "\nBest pos: " + (eventBestPos + 1);
					}
					
					// Best time is shown only for events without AI opponents.
					if (!eventDef.m_WithAiOpponents)
					{	
						eventNameExtInfo += "\nBest time: " + RegionSettings.GetInstance().ConvertRaceTimeToString(eventBestTime,
							"0", "00.00");
					}
				}
				
				if (eventDef.m_LimitDate != null)
				{
					eventNameExtInfo += "\n" + eventDef.m_LimitDate.m_State + " (" + eventDef.m_LimitDate.m_From.ToString("d MMM yyyy") +
						" - " + eventDef.m_LimitDate.m_To.ToString("d MMM yyyy") + ")";
				}
				
				GUI.enabled = !eventDisabled;
				if (GUI.Button(eventLabelRect, eventNameExtInfo))
				{
					GameStates.GetInstance().SwitchTo(
						new GameStateMenuEventInfo(m_GameMode,
							new GameStates.ButtonSpecs(
							delegate
							{
								GetGameStates().SwitchTo(this);
							}, "Back"),
						indices[i]));
				}
				GUI.enabled = true;
			}
		}
	}
	
	/// <summary>
	/// Scans zones from the last one down to 1 and returns the first zone holding any event whose
	/// experience limit the user meets. Zone 0 is never checked and is the fallback. For example,
	/// with zones 0–3 and a qualifying event only in zone 2, the result is 2.
	/// </summary>
	private int GetHighestAvailableZone()
	{
		GameEventsDB gameEventsDB = m_GameMode.GetEventsDB();
		int userExp = m_GameMode.GetUserStatus().GetExp();
		
		for (int zone = gameEventsDB.GetZonesCount() - 1; zone > 0; --zone)
		{
			List<int> indices = new List<int>();
			List<GameEventDef> zoneEvents = gameEventsDB.GetZoneEvents(zone, indices);
			foreach (GameEventDef eventDef in zoneEvents)
			{			
				if (eventDef.m_ExpLimit <= userExp)
				{
					return zone;
				}
			}
		}
		
		return 0;
	}
}
