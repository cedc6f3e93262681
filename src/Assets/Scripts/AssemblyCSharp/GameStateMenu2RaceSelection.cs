/*
 * Runs the race-selection menu. It groups the events database into on-screen pages, shows a grid
 * of race buttons for the selected page, and handles presses. BuildDisplayZones filters zones by
 * the player's EXP and splits their events into pages of 6 or 12. EventsListActivate turns the
 * selected page into buttons, trophies and labels. Tick polls those buttons: the side arrows
 * change page, a race button opens race info, and a locked race shows timed warnings. Changing
 * page means calling Deactivate then Activate, and the selected page is kept in the user status
 * between the two calls.
 */
using System.Collections.Generic;
using UnityEngine;

////////////////////////////////////////////////////////////////////
public class GameStateMenu2RaceSelection : GameStates.State
{
	/// <summary>
	/// Only stores the arguments; display zones and GUI objects are built in Activate, which also
	/// replaces the selected zone with the value saved in the user status.
	/// </summary>
	public GameStateMenu2RaceSelection(GameMode gameMode, System.Action backAction, bool isOffline)
	{
		m_GameMode = gameMode;
		m_BackAction = backAction;
		m_IsOfflineRacesSelection = isOffline;
		m_SelectedZone = 0;
	}

	////////////////////////////////////////////////////////////////
	public GameMode AutoGamePlayGetGameMode()
	{
		return m_GameMode;
	}

	////////////////////////////////////////////////////////////////
	public void AutoplayGetZoneIdAndButtonForEvent(string eventId, out int zoneId, out int buttonId, out int selectedZone)
	{
		// Searches every page in order; zoneId is the page index in m_DisplayZones and buttonId is
		// the event's position on that page, which matches the button order registered in
		// EventsListActivate.
		selectedZone = m_SelectedZone;
		for (int z = 0; z < m_DisplayZones.Count; z++)
		{
			DisplayZone zone = m_DisplayZones[z];
			for (int i = 0; zone.m_Events != null && i < zone.m_Events.Count; i++) // an online zone has no list until its challenges are downloaded
			{
				if (zone.m_Events[i].m_Id == eventId)
				{
					zoneId = z;
					buttonId = i;
					return;
				}
			}
		}

		// An event that is not found gives the first button of the first page.
		zoneId = 0;
		buttonId = 0;
	}
	////////////////////////////////////////////////////////////////
	public override void Tick(float stepTimeSec)
	{
		// download challenges
		if (m_OnlineChallengesPhase != E_OnlineChallengesPhase.NotActive)
		{
			// FillData means the zone had no events before the download, so only the list is built
			// into the existing menu; ResetMenu means events were already shown and the whole
			// screen is rebuilt, because the button count may change.
			E_ChallangedUpdateAction updateAction = DownloadChallenges();
			switch (updateAction)
			{
				case E_ChallangedUpdateAction.FillData:
					EventsListActivate(); // fill only events list
					break;

				case E_ChallangedUpdateAction.ResetMenu:
					// Deactivate saves m_SelectedZone to the user status and Activate reads it
					// back, so the same page is rebuilt.
					Deactivate();
					Activate();
					break;
			}
		}

		// status texts
		if (m_InfoText != null &&
		    !m_InfoText.Tick(stepTimeSec))
		{
			// InfoText.Tick returns false once its timer has run out.
			InfoText.Destroy(ref m_InfoText);
		}

		// Set to 2.8 s when a locked race is pressed; when it reaches zero the enlarged EXP label
		// of that race goes back to normal.
		if (m_TimerToIncreasedEXP > 0f)
		{
			m_TimerToIncreasedEXP -= stepTimeSec;
			if (m_TimerToIncreasedEXP <= 0f)
			{
				UndoModifyExpText();
			}
		}		
		
		// status bar
		m_StatusBar.Tick();

		// While the hint window is open, menu buttons are not polled; a touch after the minimum
		// time closes the window instead.
		if (m_HintWindow == null)
		{
			// always seek for a touch, but as "fake", so don't outset its state
			MenuBase.E_ButtonType buttonType;
			// A negative index means nothing is pressed; buttonType tells the side buttons apart
			// from the race buttons.
			int buttonIndex = m_MenuBase.GetPressedButton(out buttonType, 0.02f, false);

			// check menu
			if (buttonIndex >= 0)
			{
				switch (buttonType)
				{
				// top buttons
				case MenuBase.E_ButtonType.Side:
					switch (buttonIndex)
					{
					// LEFT zone
					case 0:
						// Wraps around: with 4 pages, going left from page 0 selects page 3.
						m_SelectedZone--;
						if (m_SelectedZone < 0)
						{
							m_SelectedZone = m_DisplayZones.Count - 1;
						}
						// Deactivate stores the new index in the user status, and Activate reads
						// it back and builds the side buttons for that page.
						Deactivate();
						Activate();
						break;

					// RIGHT zone
					case 1:
						m_SelectedZone++;
						if (m_SelectedZone >= m_DisplayZones.Count)
						{
							m_SelectedZone = 0;
						}
						Deactivate();
						Activate();
						break;

					// BACK
					case 2:
						// The zone is saved before m_BackAction runs, so the next visit to this
						// screen opens on the same page.
						m_GameMode.GetUserStatus().SetLastVisitedRaceSelectionScreenScreen(m_IsOfflineRacesSelection, m_SelectedZone, true);
						m_BackAction();
						break;
					}
					break;

				// races buttons
				case MenuBase.E_ButtonType.General:
					// cool down made it here because other menu was approached and it watches touch also (fake !!)
					if (IsEnoughExperienceForRace(buttonIndex)) // check if race could be entered
					{
						m_GameMode.GetUserStatus().SetLastVisitedRaceSelectionScreenScreen(m_IsOfflineRacesSelection, m_SelectedZone, true);
						// The race info screen's back action switches back to this same instance,
						// so Activate runs again. m_EventIndex maps the button position to the
						// index that GetZoneEvents reported for that event, which can differ from
						// buttonIndex on pages after the first.
						GameStates.GetInstance().SwitchTo(new GameStateMenu2RaceInfo(m_GameMode, new GameStates.ButtonSpecs(()=>{GetGameStates().SwitchTo(this); }, string.Empty),
							m_DisplayZones[m_SelectedZone].m_EventIndex[buttonIndex]));
					}
					else
					{
						// Clears the press so the same touch does not trigger the locked button
						// again on the next tick.
						m_MenuBase.ResetMousePos();
						m_MenuBase.GetPressedButton(0.02f); // nulify the touch state

						// add info hint
						m_TimerToIncreasedEXP = 2.8f;
						// The warning text lives for the same 2.8 s as the enlarged EXP label.
						SetIntoText(TextsDB.Get((int)TextsDB.E_Text.NotEnoughExperience), Menu2Colors.Error(), m_TimerToIncreasedEXP);
						// buttonIndex also indexes m_ExpTexts, which has one entry per button; the
						// entry is non-null here because the race is locked.
						ModifyExpText(buttonIndex);

						// add help windows?
						if (m_ExpHintCounter == 0)
						{
							// m_ExpHintCounter starts at 1, so the first refusal only counts down
							// to 0 and the second opens the hint. After that it is reset to 2, so
							// the hint opens on every third refusal: the 2nd, 5th, 8th and so on.
							m_HintWindow = new HintWindow(TextsDB.Get((int)TextsDB.E_Text.HintDrivers), new Vector2(0.25f, 0.35f), 0.5f, 0.04f, 0.008f, false);
							// Keeps the hint window open for at least 0.3 s, so the touch that
							// opened it cannot close it at once.
							m_HintWindowMinTimer = c_HintWindowMinTime;

							m_ExpHintCounter = c_ExpHintRepearCount;
						}
						else
						{
							m_ExpHintCounter--;
						}
					}
					break;
				}
			}
		}
		else
		{
			// The minimum time is counted down only while the hint window exists.
			m_HintWindowMinTimer -= stepTimeSec;
			if (m_HintWindowMinTimer < 0f &&
			    IsAnyTouch())
			{
				// nullify all previous touches
				TouchManager.GetInstance().ForceWaitForNoTouch();

				// Called after ForceWaitForNoTouch, so the touch that closes the hint does not
				// also press a menu button.
				DestroyHintWindow();
			}
		}
		
		// device Back
		if (InputWrapper.GetInstance().IsBackPressed())
		{
			// The device Back key does the same as the side Back button.
			m_GameMode.GetUserStatus().SetLastVisitedRaceSelectionScreenScreen(m_IsOfflineRacesSelection, m_SelectedZone, true);
			m_BackAction();
		}
	}

	////////////////////////////////////////////////////////////////
	public override void OnMyGUI()
	{
	}

	////////////////////////////////////////////////////////////////
	public override void Activate()
	{
		// read events from GameEvents
		BuildDisplayZones();

		// fill the menu based on the particular zone with the title zoneName
		m_SelectedZone = ValidateZoneIndex(m_GameMode.GetUserStatus().GetLastVisitedRaceSelectionScreenScreen(m_IsOfflineRacesSelection));

		// is it the first time when the menu is called? (this test began to be used after the Tutorials are added)
		if (m_IsOfflineRacesSelection &&
		    m_SelectedZone == 0 && 
		    !m_GameMode.GetUserStatus().GetSwitchFromTutorialToBeginnersHappend() && 
		    AllTutorialsWon())
		{
			// The flag is set so that this jump to page 1 happens only once, on the first offline
			// visit after every event on page 0 has been won in first place.
			m_GameMode.GetUserStatus().SetSwitchFromTutorialToBeginnersHappend();
			m_SelectedZone = 1;
		}

		// initialize GOs holder
		m_GOHolder = new GameObjectsHolder(128); 

		// Filled in EventsListActivate with one entry per race button; it holds null for races
		// that are not locked.
		m_ExpTexts = new List<GameObjectCouple>(12);

		// menu elements
		List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(3);

		// The left arrow is added only when not on the first page, and the right arrow only when
		// not on the last. Button 3 shows the page name and is not handled in Tick.
		if (m_SelectedZone > 0)
		{
			sideButtons.Add(new MenuBase.SideButton(0, "<", true, 0.5f, 1.7f, true, 1.7f));  // left
		}
		if (m_SelectedZone < m_DisplayZones.Count - 1)
		{
			sideButtons.Add(new MenuBase.SideButton(1, ">", false, 0.5f, 1.7f, true, 1.7f)); // right
		}
		sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get((int)TextsDB.E_Text.ZoneBack), true, 0.9f, 3.5f, true, 1.0f));
		// m_SelectedZone must index an existing page here; ValidateZoneIndex limits only the upper
		// bound.
		sideButtons.Add(new MenuBase.SideButton(3, m_DisplayZones[m_SelectedZone].m_Name, false, 0.1f, 5f, false, 1f));
		m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.RaceSelectionZone, sideButtons, null, 1f);

		m_StatusBar = new Menu2StatusBar(m_GameMode.GetUserStatus());

		// fonts and buttons
		EventsListActivate();

		// Menus music
		MusicController.GetInstance().PlayMusic(MusicController.E_MusicType.Menus);
	}

	////////////////////////////////////////////////////////////////
	public override void Deactivate()
	{
		// save screen status
		m_GameMode.GetUserStatus().SetLastVisitedRaceSelectionScreenScreen(m_IsOfflineRacesSelection, m_SelectedZone, false);

		// Destroys every object that EventsListActivate added to the holder, including
		// backgrounds, texts, trophies and track previews.
		GameObjectsHolder.Destroy(ref m_GOHolder);
		DestroyTempDownloadingChallengesGo();
		InfoText.Destroy(ref m_InfoText);

		// the enlarged exp text belongs to the destroyed screen
		m_ModifiedExpTextIndex = -1;
		// Stops Tick from calling UndoModifyExpText on labels that no longer exist.
		m_TimerToIncreasedEXP = 0f;

		m_StatusBar.Destroy();
		m_StatusBar = null;

		m_MenuBase.Destroy();
		m_MenuBase = null;

		// The pages are dropped; Activate rebuilds them from the events database.
		m_DisplayZones.Clear();
		m_DisplayZones = null;

		// Closes an open hint window so that it does not outlive the screen.
		DestroyHintWindow();
	}

	////////////////////////////////////////////////////////////////
	private void DestroyHintWindow()
	{
		if (m_HintWindow != null)
		{
			m_HintWindow.Destroy();
			m_HintWindow = null;
		}
	}

	////////////////////////////////////////////////////////////////
	private void EventsListActivate()
	{
		// select events
		List<GameEventDef> events = m_DisplayZones[m_SelectedZone].m_Events;

		// init online if it is possible
		if (m_DisplayZones[m_SelectedZone].m_OnlineChallenges)
		{
			// An online zone with no events requests challenges at once (DoInit). One that already
			// has events goes to Updating, which requests again only after the zone's update time
			// has passed.
			if (events == null || events.Count == 0)
			{
				m_OnlineChallengesPhase = E_OnlineChallengesPhase.DoInit;
			}
			else
			{
				m_OnlineChallengesPhase = E_OnlineChallengesPhase.Updating;
			}
		}
		else
		{
			m_OnlineChallengesPhase = E_OnlineChallengesPhase.NotActive;
		}

		// show as much races as possible
		float fontSizeY = ScreenInfo.height;
		// One text line is 4% of the screen height, but never less than the minimum font size; on
		// a 720 px tall screen that is 28.8 px.
		float oneButtonHeight = 0.04f * fontSizeY;
		if (oneButtonHeight < ScreenInfo.GetFontMinPixelSize())
		{
			oneButtonHeight = ScreenInfo.GetFontMinPixelSize();
		}
		Vector2 fontScale;
		float fontSizePixels = oneButtonHeight;
		Font usedFont = FontsManager.GetInstance().GetFont(oneButtonHeight, out fontScale);

		// Stored as a fraction of the screen height; ModifyExpTextInternal uses it to compute the
		// shift for the enlarged label.
		m_ExpFontHeightPixels = oneButtonHeight / fontSizeY;
		m_ExpFontScale = fontScale;

		// is it any event in the zone
		if (events != null && events.Count > 0)
		{
			// races count
			int raceCount = events.Count;

			// get player's EXP
			int EXP = m_GameMode.GetUserStatus().GetExp();

			// trophy textures
			Texture2D[] texTrophy = 
			{
				Resources.Load("Textures/Menus/trophy1") as Texture2D,
				Resources.Load("Textures/Menus/trophy2") as Texture2D,
				Resources.Load("Textures/Menus/trophy3") as Texture2D,
			};

			Texture2D locked_race_texture = Resources.Load("Textures/Menus/locked_race") as Texture2D;

			// calc grid coordinations
			int screenCols;
			float gridGapsCols;
			float gridGapsRows;
			// Tablets use 4 columns by 3 rows (12 cells) and phones 3 by 2 (6 cells), which
			// matches buttonCountPerScreen in BuildDisplayZones, so each page fits on one grid.
			if (ScreenInfo.IsTabletSize())
			{
				screenCols = 4;
				gridGapsCols = 4f;
				gridGapsRows = 3f;
			}
			else
			{
				screenCols = 3;
				gridGapsCols = 3f;
				gridGapsRows = 2f;
			}

			// background texture
			Texture2D backTexture = Resources.Load("Textures/Menus/bg_circuit") as Texture2D;

			float backWidth = backTexture.width;
			float backHeight = backTexture.height;

			float margin = 0.1f;

			float backGXMin = 45f;
			float backGYMin = 22f;

			float texWidth = 256f;
			float texHeight = 140f;

			// The grid spans the screen width minus a 10% margin on each side, so each cell is 0.8
			// / 3 ≈ 0.267 of the width on phones.
			float gridCellWidth = (1f - 2f * margin) / gridGapsCols;
			
			float gridUseGapsWidth = (1f - 2f * margin);
			float gridUseGapsWidthPixels = gridUseGapsWidth * Screen.width;

			// The grid height keeps each cell at the 256:140 texture aspect ratio. On a 1280x720
			// phone: width 1024 px, height 1024 / 256 * 140 * (2 / 3) ≈ 373 px, which is about
			// 0.52 of the screen; each cell is then about 0.26 high and topMargin is about 0.24,
			// which centres the grid vertically.
			float gridUseGapsHeightPixels = gridUseGapsWidthPixels / texWidth * texHeight * (gridGapsRows / gridGapsCols);
			float gridUseGapsHeight = gridUseGapsHeightPixels / Screen.height;

			float gridCellHeight = gridUseGapsHeight / gridGapsRows;
			float topMargin = 0.5f * (1f - gridGapsRows * gridCellHeight);

			float gridCellWidthPixels = gridUseGapsWidthPixels / gridGapsCols;
			float gridCellHeightPixels = gridUseGapsHeightPixels / gridGapsRows;

			// offsets x,y to texture x,y in pixels
			float gridOffSetXPixels = 0.5f * (backWidth - texWidth);
			// The background is drawn larger than the cell by (backWidth - 256) horizontally and
			// (backHeight - 140) vertically, centred on the cell.
			float gridOffSetYPixels = 0.5f * (backHeight - texHeight);

			// backgrounds texture X,Y left_down negative
			Vector2 backXYPixelsOffset = new Vector2(backGXMin / backWidth, backGYMin / backHeight);

			// text x, y offsets to cell x,y
			Vector2 textXYsize = new Vector2(gridCellWidth * backXYPixelsOffset.x, gridCellHeight * backXYPixelsOffset.y);

			// locate races in the grid
			for (int raceIndex = 0; raceIndex < raceCount; raceIndex++)
			{
				GameEventDef raceEventDef = events[raceIndex];

				// is it locked?
				bool isLocked = raceEventDef.m_ExpLimit > EXP;

				// left middle of the cell
				float xCell = margin + gridCellWidth * (raceIndex % screenCols);
				// Cells fill row by row: on a phone, race index 4 lands in column 1 of row 1.
				float yCell = topMargin + gridCellHeight * (raceIndex / screenCols);

				// text Position
				Vector3 texturePosition = new Vector3(xCell + textXYsize.x, yCell + textXYsize.y, 0f);

				// race name
				Color nameColor = isLocked ? Menu2Colors.ButtonDisabled() : Menu2Colors.ButtonDefault();
				// Locked races show the locked text instead of their name.
				GameObjectCouple raceNameText = Menu2Helper.GetInstance().CreateText(
					isLocked ? TextsDB.Get((int)TextsDB.E_Text.Locked) : raceEventDef.m_Name,
				                                                                     nameColor, usedFont, fontScale, fontSizePixels,
				                                                                     TextAlignment.Left, TextAnchor.UpperLeft, texturePosition);

				// limited time?
				if (raceEventDef.m_LimitDate != null)
				{
					// Events with a date limit get an extra line with a start date or an end date.
					// Like the EXP and record lines below, it moves texturePosition by one line
					// height.
					Color limitColor = Menu2Colors.ButtonDefault();
					string limitText = string.Empty;
					switch (raceEventDef.m_LimitDate.m_State)
					{
						case GameEventDef.LimitDate.E_State.NotStarted:
							limitColor = Menu2Colors.ButtonDisabled();
							limitText = TextsDB.Get((int)TextsDB.E_Text.LimitFrom) + raceEventDef.m_LimitDate.m_From.ToString("d MMM yyyy");
							break;

						case GameEventDef.LimitDate.E_State.Finished:
							limitColor = Menu2Colors.ButtonDisabled();
							limitText = TextsDB.Get((int)TextsDB.E_Text.LimitEnded) + raceEventDef.m_LimitDate.m_To.ToString("d MMM yyyy");
							break;

						case GameEventDef.LimitDate.E_State.Active:
							limitColor = nameColor;
							limitText = TextsDB.Get((int)TextsDB.E_Text.LimitTo) + raceEventDef.m_LimitDate.m_To.ToString("d MMM yyyy");
							break;
					}
					texturePosition += new Vector3(0f, oneButtonHeight / fontSizeY, 0f);
					m_GOHolder.Add(Menu2Helper.GetInstance().CreateText(limitText,
					                                                    limitColor, usedFont, fontScale, fontSizePixels,
					                                                    TextAlignment.Left, TextAnchor.UpperLeft, texturePosition));
				}

				// record
				GameObjectCouple recordText = null;

				// access restriction
				GameObjectCouple limitExpText = null;

				// place for the trophy
				GameObject trophieLabel = null;
				// Locked races show the EXP they require on an extra line.
				if (isLocked)
				{
					// show race limit
					texturePosition += new Vector3(0f, oneButtonHeight / fontSizeY, 0f);
					limitExpText = Menu2Helper.GetInstance().CreateText(RegionSettings.GetInstance().ConvertToExpString(raceEventDef.m_ExpLimit),
					                                                    Menu2Colors.Exp(), usedFont, fontScale, fontSizePixels,
					                                                    TextAlignment.Left, TextAnchor.UpperLeft, texturePosition);
				}

				// event state
				int state;
				float record;
				// Trophies are shown only when a status exists and its state is below 3, the
				// number of trophy textures; the best time is shown only for races without AI
				// opponents.
				if (m_GameMode.GetUserStatus().GetEventStatus(raceEventDef.m_Id, out state, out record))
				{
					if (state < texTrophy.Length)
					{
						// create the label and texture for the race
						float trophyXFactor = 0.73f;
						float trophyYFactor = 0.49f;
						float trophySize = 0.25f;
						Rect trophyLabelRect = new Rect(xCell * Screen.width - gridOffSetXPixels + gridCellWidthPixels * trophyXFactor, 
						                                yCell * Screen.height - gridOffSetYPixels + gridCellHeightPixels * trophyYFactor, 
						                                gridCellWidthPixels * trophySize, 
						                                gridCellWidthPixels * trophySize);
						trophieLabel = Menu2Helper.GetInstance().CreateTexture(texTrophy[state],
						                                                       trophyLabelRect,
						                                                       new Color(0.5f, 0.5f, 0.5f, 0.5f),
						                                                       -20f);
					}

					// record text
					if (!raceEventDef.m_WithAiOpponents)
					{
						texturePosition += new Vector3(0f, oneButtonHeight / fontSizeY, 0f);
						recordText = Menu2Helper.GetInstance().CreateText(RegionSettings.GetInstance().ConvertRaceTimeToString(record, "0", "00.00"),
						                                                  Menu2Colors.ButtonDefault(), usedFont, fontScale, fontSizePixels,
						                                                  TextAlignment.Left, TextAnchor.UpperLeft, texturePosition);
					}
				}

				// background texture
				Rect backgroundTextureRect = new Rect(xCell * Screen.width - gridOffSetXPixels, 
				                                      yCell * Screen.height - gridOffSetYPixels, 
				                                      gridCellWidthPixels + 2f * gridOffSetXPixels, 
				                                      gridCellHeightPixels + 2f * gridOffSetYPixels);
				GameObject backgroundTexture = Menu2Helper.GetInstance().CreateTexture(backTexture,
				                                                                       backgroundTextureRect,
				                                                                       Menu2Colors.BackgroundTexture(), -50f);
				// Each object goes into m_GOHolder so that Deactivate can destroy it.
				m_GOHolder.Add(backgroundTexture);

				// connect with Gos
				m_GOHolder.Add(raceNameText);
				if (recordText != null)
				{
					m_GOHolder.Add(recordText);
				}
				if (null != trophieLabel)
				{
					m_GOHolder.Add(trophieLabel);
				}
				if (null != limitExpText)
				{
					m_GOHolder.Add(limitExpText);
				}

				// Added even when null, so that m_ExpTexts stays index-aligned with the registered
				// buttons.
				m_ExpTexts.Add(limitExpText);

				// menu button
				// texts
				List<MenuBase.GeneralButton.TextItem> bTexts = new List<MenuBase.GeneralButton.TextItem>(4);
				// Each text and texture item holds its normal colour and its colour when selected.
				bTexts.Add(new MenuBase.GeneralButton.TextItem(raceNameText.m_ObjA.guiText,
				                                               raceNameText.m_ObjA.guiText.material.color,
				                                               Menu2Colors.ButtonSelected()));

				// textures
				List<MenuBase.GeneralButton.TextureItem> bTextures = new List<MenuBase.GeneralButton.TextureItem>(1);
				bTextures.Add(new MenuBase.GeneralButton.TextureItem(backgroundTexture.guiTexture,
				                                                     backgroundTexture.guiTexture.color,
				                                                     Menu2Colors.BackgroundTextureSelected()));

				// locked race or the track screenshoot
				Texture2D texRace = null;
				if (isLocked)
				{
					texRace = locked_race_texture; // used for 'locked'
				}
				else
				{
					// An unlocked race previews the track of its first single race, and only when
					// that track has a texture name.
					TracksManager.TrackInfo tInfo = TracksManager.GetInstance().GetTrackInfo(raceEventDef.m_SingleRaces[0].m_TrackName);
					if (tInfo.m_TextureName != null)
					{
						texRace = Resources.Load("Textures/Tracks/"+tInfo.m_TextureName+"_s") as Texture2D; // for the first track when unlocked
					}
				}

				// show just locked or track-preview on the job
				if (null != texRace)
				{
					// The preview is a square 90% of the background's height, with its right edge
					// at 90% of the background's width, centred vertically.
					float trackTextureSize = backgroundTextureRect.height * 0.9f;
					Rect trackTextureRect = new Rect(backgroundTextureRect.x + (0.9f * backgroundTextureRect.width - trackTextureSize),
					                                 backgroundTextureRect.y + 0.5f * (backgroundTextureRect.height - trackTextureSize),
					                                 trackTextureSize,
					                                 trackTextureSize);
					Color defColor = new Color(0.5f, 0.5f, 0.5f, 0.08f);
					Color selColor = new Color(0.3f, 0.3f, 0.3f, 0.08f);

					GameObject trackTexture = Menu2Helper.GetInstance().CreateTexture(texRace,
					                                                                             trackTextureRect,
					                                                                             defColor,
					                                                                             -45f);
					m_GOHolder.Add(trackTexture);

					bTextures.Add(new MenuBase.GeneralButton.TextureItem(trackTexture.guiTexture,
					                                                     defColor,
					                                                     selColor));
				}

				// menu item
				MenuBase.GeneralButton mbGeneral = new MenuBase.GeneralButton(backgroundTexture.guiTexture,
				                                                              bTexts, bTextures);
				// Buttons are registered in raceIndex order, so a general button's index equals
				// the event's position in m_Events.
				m_MenuBase.RegisterGeneralButton(mbGeneral);
			}

			// Once the list is built, any "downloading" text left from an earlier empty state is
			// removed.
			DestroyTempDownloadingChallengesGo();
		}
		else
		{
			// show 'Downloading challenges'
			m_TempDownloadingChallengesGo = Menu2Helper.GetInstance().CreateText(TextsDB.Get((int)TextsDB.E_Text.DownloadingChallenges),
			                                                                     Menu2Colors.ButtonDisabled(), usedFont, fontScale, fontSizePixels,
			                                                                     TextAlignment.Center, TextAnchor.MiddleCenter, new Vector3(0.5f, 0.7f, 0f));
		}
	}

	////////////////////////////////////////////////////////////////
	private void DestroyTempDownloadingChallengesGo()
	{
		GameObjectCouple.Destroy(ref m_TempDownloadingChallengesGo);
	}

	////////////////////////////////////////////////////////////////
	private E_ChallangedUpdateAction DownloadChallenges()
	{
		E_ChallangedUpdateAction action = E_ChallangedUpdateAction.DoNothing;
		switch (m_OnlineChallengesPhase)
		{
			case E_OnlineChallengesPhase.DoInit:
				// DoInit sends the request once and moves straight to Updating, which then polls
				// the result on every tick.
				m_OnlineChallengesResult = OnlineSystems.GetInstance().GetChallenges();
				m_OnlineChallengesPhase = E_OnlineChallengesPhase.Updating;
				break;

			case E_OnlineChallengesPhase.Updating:
				// reset the request if it was done
				GameEventsDB gameEventsDB = m_GameMode.GetEventsDB();
				if (m_OnlineChallengesResult != null)
				{
					if (m_OnlineChallengesResult.GetState() == OnlineSystems.E_StateGetChallenges.Done)
					{
						// Checked before BuildDisplayZones replaces m_DisplayZones, so it
						// describes the zone as it was on screen.
						bool wasEmpty = m_DisplayZones[m_SelectedZone].m_Events == null || m_DisplayZones[m_SelectedZone].m_Events.Count == 0;
						// The page index in m_SelectedZone is kept, and the caller rebuilds the
						// list or the whole menu for that index.
						action = wasEmpty ? E_ChallangedUpdateAction.FillData : E_ChallangedUpdateAction.ResetMenu;

						// replace old content of the zone
						gameEventsDB.SetEventsForZone(m_DisplayZones[m_SelectedZone].m_OrigDbZoneId, m_OnlineChallengesResult.GetGameEventsDB(), 0);

						// do it once
						m_OnlineChallengesResult = null;

						// update zone system after insertion
						BuildDisplayZones();
					}
				}
				// check the expiration
				else
				{
					// took the time from current zone
					System.DateTime expiredTime = gameEventsDB.GetZoneToUpdateTime(m_DisplayZones[m_SelectedZone].m_OrigDbZoneId);
					// With no request pending, a new one is sent after the zone's update time has
					// passed, which brings the flow back into the Done branch above.
					if (expiredTime < System.DateTime.Now)
					{
						m_OnlineChallengesResult = OnlineSystems.GetInstance().GetChallenges();
					}
				}
				break;
		}
		return action;
	}

	////////////////////////////////////////////////////////////////
	private int ValidateZoneIndex(int index)
	{
		 // Clamps a saved index that is now too large: a saved 5 with 4 pages gives 3.
		 if (index >= m_DisplayZones.Count)
		{
			index = m_DisplayZones.Count - 1;
		}
		return index;
	}

	////////////////////////////////////////////////////////////////
	private void BuildDisplayZones()
	{
		// how much buttons/races to be on the single Screen
		int buttonCountPerScreen = ScreenInfo.IsTabletSize() ? 12 : 6;

		// fill zones based on available events in the EventsDB
		m_DisplayZones = new List<DisplayZone>();

		// The player's EXP decides which non-online zones are listed.
		int EXP = m_GameMode.GetUserStatus().GetExp();

		int zoneCount = m_GameMode.GetEventsDB().GetZonesCount();

		// remember the maximum level from record in previously showed zone
		int prevMaxEXP = 0;
		for (int z = 0; z < zoneCount; z++)
		{
			// let try what eventIndex will be if I will create it
			List<int> tmpEventIndex = new List<int>();
			// GetZoneEvents also fills tmpEventIndex, whose entries become each page's
			// m_EventIndex.
			List<GameEventDef> tmpEvents = m_GameMode.GetEventsDB().GetZoneEvents(z, tmpEventIndex);
			bool onlineChallenges = m_GameMode.GetEventsDB().IsZoneOnlineChallenges(z);

			// exp limits for zone racs
			int zoneMinEXP = tmpEvents.Count > 0 ? tmpEvents[0].m_ExpLimit : 0; // do not filter empty zones
			int zoneMaxEXP = tmpEvents.Count > 0 ? tmpEvents[tmpEvents.Count - 1].m_ExpLimit : 0;

			// add if something could be in the list
			bool addCurrZone = onlineChallenges || // online will be with the time
			                   (EXP >= zoneMinEXP) || // do not overjump
			                   (EXP >= prevMaxEXP); // the previous zone is fully reachable, so show the next one

			// Updated for every zone, whether or not it was added. If zone A's events run from 0
			// to 500 EXP and zone B starts at 800, a player with 600 EXP still sees B because 600
			// >= 500, but one with 400 does not.
			prevMaxEXP = zoneMaxEXP;

			if (addCurrZone)
			{
				// add pages
				if (tmpEvents.Count > 0)
				{
					// Number of pages, rounded up: 13 events with 6 per page gives 12 / 6 + 1 = 3
					// pages, named "Name 1/3" through "Name 3/3".
					int gridCount = (tmpEvents.Count - 1) / buttonCountPerScreen + 1;

					// divide into pages,
					int gridIndex = 1;
					int tmpEventIdx = 0;
					while (tmpEventIdx < tmpEvents.Count)
					{
						string zoneName = m_GameMode.GetEventsDB().GetZoneName(z);
						if (gridCount > 1)
						{
							zoneName = zoneName + " " + gridIndex + "/" + gridCount;
						}

						List<int> eventIndex = new List<int>();
						List<GameEventDef> events = new List<GameEventDef>();

						int eventCounter = 0;
						while (tmpEventIdx < tmpEvents.Count &&
							eventCounter < buttonCountPerScreen)
						{
							++eventCounter;

							eventIndex.Add(tmpEventIndex[tmpEventIdx]);
							events.Add(tmpEvents[tmpEventIdx]);

							++tmpEventIdx;
						}

						m_DisplayZones.Add(new DisplayZone(z, zoneName, eventIndex, events, onlineChallenges));

						++gridIndex;
					}
				}
				// only online
				else
				{
					// An empty offline zone adds no page. An empty online zone adds one page with
					// null lists, which EventsListActivate treats as waiting for a download.
					if (onlineChallenges)
					{
						m_DisplayZones.Add(new DisplayZone(z, m_GameMode.GetEventsDB().GetZoneName(z), null, null, onlineChallenges));
					}
				}
			}
		}
	}

	////////////////////////////////////////////////////////////////
	private void SetIntoText(string txt, Color color, float timer)
	{
		// Only one info text exists at a time; a new one replaces the old one.
		InfoText.Destroy(ref m_InfoText);
		m_InfoText = new InfoText(txt, color, timer);
	}

	////////////////////////////////////////////////////////////////
	private void ModifyExpText(int raceIndexOnScreen)
	{
		// Restores any label that is already enlarged first, so at most one label is enlarged at a
		// time.
		UndoModifyExpText();

		m_ModifiedExpTextIndex = raceIndexOnScreen;
		ModifyExpTextInternal(false);

		// status bar
		m_StatusBar.SetPropertiesOfEXP(true);
	}

	////////////////////////////////////////////////////////////////
	private void UndoModifyExpText()
	{
		if (m_ModifiedExpTextIndex >= 0)
		{
			// status bar
			m_StatusBar.SetPropertiesOfEXP(false);

			ModifyExpTextInternal(true);
			m_ModifiedExpTextIndex = -1;
		}
	}

	////////////////////////////////////////////////////////////////
	private void ModifyExpTextInternal(bool useDefault)
	{
		Color colorEXP;
		float XYCoef;
		float yShift = m_ExpFontHeightPixels * 0.15f;
		if (useDefault)
		{
			colorEXP = Menu2Colors.Exp();
			XYCoef = 1f;
			yShift = -yShift;
		}
		else
		{
			colorEXP = Menu2Colors.Error();
			XYCoef = 1.3f;
		}

		// go UP/DOWN
		Vector3 posExp = m_ExpTexts[m_ModifiedExpTextIndex].m_ObjA.guiText.transform.position;
		posExp.y += yShift;
		m_ExpTexts[m_ModifiedExpTextIndex].m_ObjA.guiText.transform.position = posExp;

		m_ExpTexts[m_ModifiedExpTextIndex].m_ObjA.guiText.transform.localScale = XYCoef * m_ExpFontScale;
		m_ExpTexts[m_ModifiedExpTextIndex].m_ObjA.guiText.material.color = colorEXP;

		// shadow
		posExp = m_ExpTexts[m_ModifiedExpTextIndex].m_ObjB.guiText.transform.position;
		posExp.y += yShift;
		m_ExpTexts[m_ModifiedExpTextIndex].m_ObjB.guiText.transform.position = posExp;
		m_ExpTexts[m_ModifiedExpTextIndex].m_ObjB.guiText.transform.localScale = XYCoef * m_ExpFontScale;
	}

	////////////////////////////////////////////////////////////////
	private bool IsEnoughExperienceForRace(int raceIndexOnScreen)
	{
		// Uses the same EXP rule that decided isLocked when the buttons were built.
		return m_GameMode.GetUserStatus().GetExp() >= m_DisplayZones[m_SelectedZone].m_Events[raceIndexOnScreen].m_ExpLimit;
	}

	////////////////////////////////////////////////////////////////
	private bool AllTutorialsWon()
	{
		// 1. first zone
		DisplayZone zone = m_DisplayZones[0];

		// 2. each event
		for (int i = 0; i < zone.m_Events.Count; i++)
		{
			int state;
			float t;
			if (!m_GameMode.GetUserStatus().GetEventStatus(zone.m_Events[i].m_Id, out state, out t) ||
				state != 0) // 0 is the first pos!!
			{
				return false;
			}
		}

		return true;
	}

	////////////////////////////////////////////////////////////////
	private bool IsAnyTouch()
	{
		// A mouse press or any active touch counts.
		if (Input.GetMouseButtonDown(0))
		{
			return true;
		}
		int touchesCount = TouchManager.GetTouchesCount();
		return touchesCount > 0;
	}

	////////////////////////////////////////////////////////////////
	private const float c_HintWindowMinTime = 0.3f; // minimal time the hint window is shown

	private GameMode m_GameMode;
	private System.Action m_BackAction;

	private MenuBase m_MenuBase;
	private Menu2StatusBar m_StatusBar;
	private GameObjectsHolder m_GOHolder;

	private GameObjectCouple m_TempDownloadingChallengesGo; //for a while show that the challenges are downloading

	/// <summary>
	/// One entry per race button on the current page, holding the EXP label of a locked race or
	/// null.
	/// </summary>
	private List<GameObjectCouple> m_ExpTexts;

	private class InfoText
	{
		////////////////////////////////////////////////////////////////
		public InfoText(string txt, Color color, float timer)
		{
			// The text is removed once Tick has counted this many seconds down to zero.
			m_Timer = timer;

			// Uses the same line size as the race list and is shown centred near the top, at 0.88
			// of the viewport height.
			float fontSizeY = ScreenInfo.height;
			float oneButtonHeight = 0.04f * fontSizeY;
			if (oneButtonHeight < ScreenInfo.GetFontMinPixelSize())
			{
				oneButtonHeight = ScreenInfo.GetFontMinPixelSize();
			}
			Vector2 fontScale;
			float fontSizePixels = oneButtonHeight;
			Font usedFont = FontsManager.GetInstance().GetFont(oneButtonHeight, out fontScale);

			// gui text stuff
			m_Couple = Menu2Helper.GetInstance().CreateText(txt, color, usedFont, fontScale, fontSizePixels,
				TextAlignment.Center, TextAnchor.MiddleCenter, new Vector3(0.5f, 0.88f, 0f));
		}

		////////////////////////////////////////////////////////////////
		public bool Tick(float stepTime)
		{
			m_Timer -= stepTime;
			return (m_Timer > 0f);
		}

		////////////////////////////////////////////////////////////////
		public static void Destroy(ref InfoText infoText)
		{
			// Does nothing when the reference is already null; otherwise it destroys the text
			// objects and clears the caller's reference.
			if (infoText != null)
			{
				GameObjectCouple.Destroy(ref infoText.m_Couple);
				infoText = null;
			}
		}

		////////////////////////////////////////////////////////////////
		float m_Timer;
		GameObjectCouple m_Couple;
	}

	private InfoText m_InfoText;

	/// <summary>
	/// -1 means that no EXP label is enlarged.
	/// </summary>
	private int m_ModifiedExpTextIndex = -1;
	private float m_TimerToIncreasedEXP;
	private Vector2 m_ExpFontScale;
	private float m_ExpFontHeightPixels; // in percentage of screen height

	////////////////////////////////////////////////////////////////
	private class DisplayZone
	{
		////////////////////////////////////////////////////////////////
		public DisplayZone(int origDbZoneId, string name, List<int> eventIndex, List<GameEventDef> events, bool onlineChallenges = false)
		{
			// One page of a database zone: m_EventIndex and m_Events run in parallel, and both are
			// null for an online zone that has not been downloaded yet.
			m_OrigDbZoneId = origDbZoneId;
			m_Name = name;
			m_EventIndex = eventIndex;
			m_Events = events;
			m_OnlineChallenges = onlineChallenges;
		}

		/// <summary>
		/// Used to write downloaded challenges back and to read the zone's update time.
		/// </summary>
		public int m_OrigDbZoneId; // origin DB zone
		public readonly string m_Name;
		public readonly List<int> m_EventIndex;
		public readonly List<GameEventDef> m_Events;
		public readonly bool m_OnlineChallenges;
	}

	/// <summary>
	/// Rebuilt by BuildDisplayZones in Activate and after a challenge download.
	/// </summary>
	private List<DisplayZone> m_DisplayZones;

	private bool m_IsOfflineRacesSelection;
	private int m_SelectedZone = 0; // remember selected zone to continue from it
	
	/// <summary>
	/// Set by EventsListActivate for every page shown, and advanced by DownloadChallenges.
	/// </summary>
	private E_OnlineChallengesPhase m_OnlineChallengesPhase;
	private OnlineSystems.I_GetChallengesResult m_OnlineChallengesResult;

	private HintWindow m_HintWindow;
	private float m_HintWindowMinTimer;

	/// <summary>
	/// Starts at 1, so the hint first appears on the second refused press.
	/// </summary>
	private int m_ExpHintCounter = 1;
	/// <summary>
	/// After a hint is shown, two more refusals pass before the next one.
	/// </summary>
	private const int c_ExpHintRepearCount = 2;


	private enum E_OnlineChallengesPhase
	{
		/// <summary>
		/// Offline zone; no download is polled.
		/// </summary>
		NotActive,
		/// <summary>
		/// A request must be sent on the next tick.
		/// </summary>
		DoInit,
		/// <summary>
		/// Waiting for a pending result or for the zone's update time.
		/// </summary>
		Updating
	}

	////////////////////////////////////////////////////////////////
	private enum E_ChallangedUpdateAction
	{
		/// <summary>
		/// Nothing new to show.
		/// </summary>
		DoNothing,
		/// <summary>
		/// The zone was empty; only the events list is built.
		/// </summary>
		FillData,
		/// <summary>
		/// The zone already had events; the whole screen is rebuilt.
		/// </summary>
		ResetMenu
	}
}
