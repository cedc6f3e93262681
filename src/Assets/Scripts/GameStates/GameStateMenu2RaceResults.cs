/*
 * Shows the end-of-race results screen and, when the event has an online leaderboard, submits the
 * player's time and then shows nearby leaderboard entries. Activate builds the status bar and side
 * buttons, lays out the results with InitRaceInfo, and starts the first score submission. Each
 * Tick polls the pending leaderboard fetch, then the pending submission and its retry timer, and
 * then handles Continue, Replay or the back key. A finished submission starts the scores fetch,
 * which TickGetScores draws once as three columns. Deactivate destroys the menu, the status bar,
 * the separate status text and everything collected in m_GoHolder.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameStateMenu2RaceResults : GameStates.State
{
    /// <summary>
    /// Event that owns this race; it supplies the user status, the event definition and the
    /// leaderboard name, and it receives the race result in DoContinue.
    /// </summary>
    private GameEvent m_Event;
    private GameEvent.RaceInfo m_RaceInfo;

    /// <summary>
    /// Collects every results text and texture so that Deactivate can destroy them with one call;
    /// the online status text is kept apart in m_OnlineStatusInfoGO.
    /// </summary>
    private GameObjectsHolder m_GoHolder;

    private MenuBase m_MenuBase;
    private Menu2StatusBar m_StatusBar;

    private Font m_Font;
    private Vector2 m_FontScale;
    private float m_FontLineHeight;

    /// <summary>
    /// Normalized screen position (0..1 on both axes) set by InitRaceInfo; TickGetScores uses it as
    /// the leaderboard origin and the event title is placed relative to its y.
    /// </summary>
    private Vector2 m_ScreenCoordForLeaderBoards;

    // Online
    const int c_ScoreUpdateRetriesCount = 5;
    /// <summary>
    /// Seconds the retry timer must pass before a failed submission is sent again.
    /// </summary>
    const float c_DoRetrySubmitScoreInterval = 3.0f;
    private OnlineSystems.I_LeaderboardSetScoreResult m_OnlineScoreSubmit = null;
    private OnlineSystems.I_LeaderboardGetScoresResult m_OnlineGetScores = null;
    private GameObjectCouple m_OnlineStatusInfoGO = null;
    /// <summary>
    /// Counts failed submissions; with a limit of 5, failures 1 to 5 each schedule a retry and the
    /// sixth gives up, so at most six submissions are made.
    /// </summary>
    private int m_ScoreUpdateRetriesCount = 0;
    /// <summary>
    /// Stays at -1 while idle; a failure sets it just above zero so that TickScoreSubmit starts
    /// adding frame time to it.
    /// </summary>
    private float m_DoRetrySubmitScoreTimer = -1.0f; // Positive values mean that we have to Retry Submit Score
    
    public GameStateMenu2RaceResults(GameEvent gameEvent, GameEvent.RaceInfo raceInfo)
    {
        m_Event = gameEvent;
        m_RaceInfo = raceInfo;
    }

    public override void OnMyGUI()
    {

    }

    public override void Tick(float stepTimeSec)
    {
        // Scores are polled before the submission, so a fetch started by this frame's submit
        // result is first checked on the next Tick.
        m_StatusBar.Tick();
        TickGetScores();
        TickScoreSubmit(stepTimeSec);


        int pressedButtonId = m_MenuBase.GetPressedButton(0.02f);

        // Button ids are the ones given in Activate; ids other than 0 and 1, and frames with no
        // press, fall through to the back-key check, so back acts like Continue.
        switch (pressedButtonId)
        {
            case 0:
                DoContinue();
                break;
            case 1:
                WatchRaceReplay();
                break;
            default:
                if (InputWrapper.GetInstance().IsBackPressed())
                {
                    DoContinue();
                }
                break;
        }
    }

    public override void Activate()
    {
        // Created first because its font, scale and line height (filled through the out parameters
        // below) are used by every results and status text.
        m_StatusBar = new Menu2StatusBar(m_Event.GetUserStatus());
        m_GoHolder = new GameObjectsHolder (16);

        m_Font = m_StatusBar.GetUsedFont(out m_FontScale, out m_FontLineHeight);
        List<MenuBase.SideButton> buttons = new List<MenuBase.SideButton>(3);

        float buttonsPosY01 = 0.9f;
        buttons.Add(new MenuBase.SideButton(0, TextsDB.Get(TextsDBConsts.E_Texts.TEXT_CONTINUE),
            false, buttonsPosY01, 4.0f, true, 1.0f, false, GuiSounds.E_Sound.guiClick));

        // Replay is offered only outside tutorials, meaning tutorial id 0, and only when the
        // recorded ghost data checks as valid.
        if (m_Event.GetTutorialId() == 0)
        {
            GameStateInGame.ReplayData replayData = new GameStateInGame.ReplayData(m_RaceInfo);
            if (replayData.dbgIsValidGhost())
            {
                buttons.Add(new MenuBase.SideButton(1, TextsDB.Get(TextsDBConsts.E_Texts.TEXT_WATCH_REPLAY),
                    true, buttonsPosY01, 4.0f, true, 1.0f, false, GuiSounds.E_Sound.guiClick));
            }
        }

        buttons.Add(new MenuBase.SideButton(10, TextsDB.Get(TextsDBConsts.E_Texts.TEXT_SHARE_FB),
            false, 0.1f, 5.0f, false, 1.0f, false, GuiSounds.E_Sound.guiClick));

        // Must exist before InitRaceInfo, which reads the menu font from it for the totals, title
        // and reward texts.
        m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.RaceResults, buttons, null, 1.0f);
		
		InitRaceInfo();
        // Runs after InitRaceInfo so that the leaderboard origin is set before any fetched scores
        // are drawn; it does nothing when the event has no leaderboard.
        SubmitOnlineScore(true);

		MusicController.GetInstance().PlayMusic(MusicController.E_MusicType.Menus, false, "sfx-endrace");

		//Try to display ad 
			if (AdsManager.GetInstance() != null && m_RaceInfo.m_FinalPosition <= AdsManager.c_RequiredPositionZeroBasedToShowAd 
			&& m_Event.GetUserStatus().GetExp() > AdsManager.c_RequiredExpToShowAd)
			{
			AdsManager.GetInstance().GoodTimeToShowAd();
			}
    }

    public override void Deactivate()
    {
        m_MenuBase.Destroy();
        m_MenuBase = null;

        m_StatusBar.Destroy();
        m_StatusBar = null;

        // The status text is not held in m_GoHolder, so it needs its own destroy.
        DestroyOnlineStatusInfoGO();

        GameObjectsHolder.Destroy(ref m_GoHolder);
    }

    private void DoContinue()
    {
        // Register to the event result
        m_Event.ApplyRaceInfo(m_RaceInfo);

        if (m_Event.GetUserStatus().RateTheGameIsGoodTime())
        {
            GameStates.GetInstance().SwitchTo(new GameStateMenu2RateTheGame(m_Event));
        }
        else if (m_Event.GetUserStatus().VisitSocialIsGoodTime())
        {
            GameStates.GetInstance().SwitchTo(new GameStateMenu2VisitSocialSites(m_Event, m_Event.GetUserStatus()));
        }
        else
        {
            m_Event.ActivateGameStateItWasCreatedFrom();
        }
    }

    private void InitRaceInfo()
    {
        Texture2D bg = Resources.Load("Textures/Menus/bg_big") as Texture2D;
        // Pixel size of the background texture; the offsets below are pixel spots in it, turned
        // into screen pixels by dividing by this size and multiplying by the drawn background
        // size.
        float atlasSizeX = 1024.0f, atlasSizeY = 512.0f;

        float scrW = Screen.width, scrH = Screen.height, x, y; 
        float bgScale = 0.75f;
        float bgW = bgScale * scrW;

        x = 0.1f * scrW;
        // The background is 75% of the screen width wide and half that tall, placed 10% from the
        // left. For example, on a 1024x768 screen bgW is 768, the height is 384, x is 102.4 and y
        // is 0.45*(768-384)=172.8.
        y = 0.45f * (scrH - 0.5f * bgW);
        Rect rect = new Rect(x, y, bgW, 0.5f * bgW);
        m_GoHolder.Add(Menu2Helper.GetInstance().CreateTexture(bg, rect, new Color(0.5f, 0.5f, 0.5f, 0.5f), -50));
		
		//New structured info for raceinfo
		//new code - for display position on the race.
		
		Vector2 positionContainer = new Vector2(100, 126);
        Vector2 textContainer = new Vector2(400, 126);
        Vector2 currentTextPosInAtlas = new Vector2(500, 126);


		//Set texts for raceInfo
        GameEventDef eventDef = m_Event.GetEventDef();

        // Maps atlas spot (500,126) to the screen and normalizes it. In the 1024x768 example this
        // gives x=(102.4+375)/1024≈0.466 and y=(172.8+94.5)/768≈0.348.
        m_ScreenCoordForLeaderBoards = new Vector2((x + currentTextPosInAtlas.x / atlasSizeX * bgW) / scrW, (y + currentTextPosInAtlas.y / atlasSizeY * (0.5f * bgW)) / scrH);


        // Without a leaderboard the result lines start further right, at atlas x 400; with one
        // they start at x 100, which leaves room for the leaderboard columns at x 500.
        if (m_Event.GetOnlineLeaderboardName() == null)
        {
            x += textContainer.x / atlasSizeX * bgW;
            y += textContainer.y / atlasSizeY * (0.5f * bgW);
        }
        else
        {
            x += positionContainer.x / atlasSizeX * bgW;
            y += positionContainer.y / atlasSizeY * (0.5f * bgW);
        }

        Vector3 screenCoord = new Vector3(x / scrW, y / scrH, 0.0f);
		
		//Load trophy textures
		Texture2D[] trophy = new Texture2D[3];
		
		trophy[0] = Resources.Load("Textures/Menus/trophy1") as Texture2D;
		trophy[1] = Resources.Load("Textures/Menus/trophy2") as Texture2D;
		trophy[2] = Resources.Load("Textures/Menus/trophy3") as Texture2D;
		
		// Each result row is 1.3 status-bar font lines tall; this value sets both the row spacing
		// and the icon size.
		float defaultLineHeightIncrease = 1.3f;
		float linePadding = defaultLineHeightIncrease * m_FontLineHeight;
		
		//top 3 positions will have a position trophy 
		if ( ( m_RaceInfo.m_FinalPosition < 3) ) 
		{
			Vector2 positionPosInAtlas = new Vector2(0.87f, 0.62f);
			float scaleAtlasOnRace = 0.1f;
			
			Rect positionRect = new Rect(rect.x + rect.width * positionPosInAtlas.x, rect.y + rect.height * positionPosInAtlas.y, scaleAtlasOnRace * rect.width, scaleAtlasOnRace * rect.width);
			
			m_GoHolder.Add(Menu2Helper.GetInstance().CreateTexture(trophy[m_RaceInfo.m_FinalPosition], positionRect, new Color(0.5f, 0.5f, 0.5f, 0.5f), -40) );
		}

        Vector2 menuTextScale;
        float menuRealLineHeight;
        Font menuFont = m_MenuBase.GetUsedFont(out menuTextScale, out menuRealLineHeight);

        // Time-attack events first show the total time of car 0, which is treated as the user's
        // car here and in SubmitOnlineScore; y moves 0.7 plus 0.3 line paddings, one full row in
        // total.
        if (eventDef.m_TimeAttackLimits != null)
        {
            y += 0.7f * linePadding;
            screenCoord = new Vector3(x / scrW, y / scrH, 0.0f);
            Color color = Menu2Colors.GetPositionZeroBased(m_RaceInfo.m_FinalPosition);
            float time = m_RaceInfo.m_Cars[0].GetFinalTimeAtGoal();

            m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(
                TextsDB.Get(TextsDBConsts.E_Texts.TEXT_TOTAL_TIME) + RegionSettings.GetInstance().ConvertRaceTimeToString(time, "0", "00.000"), 
                color, menuFont, menuTextScale, menuRealLineHeight, 
                TextAlignment.Left, TextAnchor.MiddleLeft, screenCoord));

            y += 0.3f * linePadding;
        }

		if (eventDef.m_TimeAttackLimits != null)
		{
			// In time-attack mode the rows are indented by 4% of the screen width, below the total
			// time line.
			x += 0.04f * scrW;
		}
		
        // Always four rows. The first three get trophy icons, each text sits 1.5 paddings to the
        // right of its icon and is centered on the icon's height, and y advances for every row
        // even when it draws nothing.
        for (int i = 0; i < 4; i++)
        {
            y += linePadding;

            Rect iconRect = new Rect(x, y, linePadding, linePadding);
			if ( i < trophy.Length)
			{
				m_GoHolder.Add(Menu2Helper.GetInstance().CreateTexture(trophy[i], iconRect, new Color(0.5f, 0.5f, 0.5f, 0.5f), -40) );
			}
			
            float textX = (x + 1.5f * linePadding) / scrW;
            float textY = (y + 0.5f * linePadding) / scrH;

            if (eventDef.m_TimeAttackLimits != null)
            {
                // Only the three position time limits are listed, so the fourth time-attack row
                // stays empty; the limit whose index equals the player's position gets that
                // position's color.
                if (i < trophy.Length)
                {
                    screenCoord = new Vector3(textX, textY, 0.0f);
                    Color color = Menu2Colors.ButtonDefault();
                    if (i == m_RaceInfo.m_FinalPosition)
                    {
                        color = Menu2Colors.GetPositionZeroBased(i);
                    }
                    m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(RegionSettings.GetInstance().ConvertRaceTimeToString(eventDef.m_TimeAttackLimits.m_RacePosition[i], "0", "00.00"),
                        color, m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.MiddleLeft, screenCoord));
                }
            }
            else
            {
                // Rows follow the finishing order, so m_CarsOrder and m_Cars must hold at least
                // four entries; only the user's car is drawn in the position color.
                int carId = m_RaceInfo.m_CarsOrder[i];
                Car car = m_RaceInfo.m_Cars[carId];
                string text = RegionSettings.GetInstance().ConvertRaceTimeToString(car.GetFinalTimeAtGoal(), "0", "00.00") + "     " + car.GetDriverName();

                screenCoord = new Vector3(textX, textY, 0.0f);
                Color color = Menu2Colors.ButtonDefault();
                if (car.IsUserCar())
                {
                    color = Menu2Colors.GetPositionZeroBased(i);
                }

                m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(text, color, m_Font, m_FontScale, m_FontLineHeight,
                    TextAlignment.Left, TextAnchor.MiddleLeft, screenCoord));
            }
        }

        // The event name is centered horizontally, offset from the leaderboard origin's y by 0.6
        // of a menu line height.
        screenCoord = new Vector3(0.5f, m_ScreenCoordForLeaderBoards.y - 0.6f * menuRealLineHeight / scrH, 0.0f);
        m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(m_Event.GetEventDef().m_Name,
            Menu2Colors.Gold(), menuFont, menuTextScale, menuRealLineHeight,
            TextAlignment.Center, TextAnchor.LowerCenter, screenCoord));

        // When both rewards are non-zero they sit side by side at x 0.42 and 0.58; a single reward
        // is centered at 0.5.
        bool bothRewardsPresent = !(0 == m_RaceInfo.m_PlayerRewardMoney) && !(0 == m_RaceInfo.m_PlayerRewardExp);

        if (0 != m_RaceInfo.m_PlayerRewardMoney)
        {
            Vector3 screenCoordMoney = new Vector3(bothRewardsPresent ? 0.42f : 0.5f, 0.8f, 0.0f);
            m_GoHolder.Add(Menu2Helper.GetInstance().CreateText("+ " + RegionSettings.GetInstance().ConvertToIngamePriceString(m_RaceInfo.m_PlayerRewardMoney), 
                Menu2Colors.Money(), menuFont, menuTextScale, menuRealLineHeight,
                TextAlignment.Center, TextAnchor.LowerCenter, screenCoordMoney));
        }

        if (0 != m_RaceInfo.m_PlayerRewardExp)
        {
            Vector3 screenCoordExp = new Vector3(bothRewardsPresent ? 0.58f : 0.5f, 0.8f, 0.0f);
            m_GoHolder.Add(Menu2Helper.GetInstance().CreateText("+ " + RegionSettings.GetInstance().ConvertToExpString(m_RaceInfo.m_PlayerRewardExp), 
                Menu2Colors.Exp(), menuFont, menuTextScale, menuRealLineHeight,
                TextAlignment.Center, TextAnchor.LowerCenter, screenCoordExp));
        }
    }

    // Online -----------------------------------------------
    private void SubmitOnlineScore(bool firstTime)
    {
        // A null leaderboard name means the event is offline, and nothing is submitted or shown.
        string lbName = m_Event.GetOnlineLeaderboardName();
        if (lbName != null)
        {
            Car userCar = m_RaceInfo.m_Cars[0];
            string userStatusOnlineName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
            // The finish time of car 0 is converted into the integer leaderboard score;
            // TickGetScores converts scores back with ScoreToTime.
            int time = LeaderboardTimeToScore.TimeToScore(userCar.GetFinalTimeAtGoal());
            string extInfo = userCar.GetCarPhsIniConfig().GetExtInfoForScore();

            m_OnlineScoreSubmit = OnlineUserStatusHolder.GetInstance().SubmitOnlineScore(userStatusOnlineName, lbName, time, extInfo);

            // Only the first attempt shows the saving message, so retries keep the retry counter
            // message on screen.
            if (firstTime)
            {
                UpdateOnlineStatusInfo(TextsDB.Get(TextsDBConsts.E_Texts.TEXT_SAVING_RACE_TIME), Menu2Colors.ButtonDefault());
            }
        }
    }

    private void UpdateOnlineStatusInfo(string info, Color color)
    {
        // Only one status text exists at a time; each update destroys the previous one before
        // creating the new one.
        DestroyOnlineStatusInfoGO();

        Vector3 screenCoord = new Vector3(0.5f, 0.9f, 0.0f);
        m_OnlineStatusInfoGO = Menu2Helper.GetInstance().CreateText(info, color, m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Center, TextAnchor.LowerCenter, screenCoord);
    }

    private void DestroyOnlineStatusInfoGO()
    {
        GameObjectCouple.Destroy(ref m_OnlineStatusInfoGO);
    }

    private void TickScoreSubmit(float timeStepSec)
    {
        // - Score Submit
        if (m_OnlineScoreSubmit != null)
        {
            // Are we done?
            bool isDoneScoreSubmit = false;
            bool isSubmissionSuccessfulScoreSubmit = false;
            // States not listed here, like InProgress, leave the request pending so it is polled
            // again on the next Tick.
            switch (m_OnlineScoreSubmit.GetState())
            {
                case OnlineSystems.E_StateLeaderboardSetScore.InProgress:
                    {
                        break;
                    }
                case OnlineSystems.E_StateLeaderboardSetScore.Set:
                    {
                        UpdateOnlineStatusInfo(TextsDB.Get(TextsDBConsts.E_Texts.TEXT_RACE_TIME_SAVED), Menu2Colors.ButtonDefault());
                        isDoneScoreSubmit = true;
                        isSubmissionSuccessfulScoreSubmit = true;
                        break;
                    }
                case OnlineSystems.E_StateLeaderboardSetScore.NotSetAsLower:
                    {
                        // A score that was not stored because it was lower still counts as a
                        // success, but the status text is replaced with a null text instead of a
                        // saved message.
                        UpdateOnlineStatusInfo(null, Color.black);
                        isDoneScoreSubmit = true;
                        isSubmissionSuccessfulScoreSubmit = true;
                        break;
                    }
                // The challenge-window and not-found states end the submission without success, so
                // the leaderboard is still fetched but participation is not recorded.
                case OnlineSystems.E_StateLeaderboardSetScore.ChallengeNotOpenYet:
                case OnlineSystems.E_StateLeaderboardSetScore.ChallengeClosed:
                case OnlineSystems.E_StateLeaderboardSetScore.ChallengeNotFound:
                    {
                        UpdateOnlineStatusInfo(TextsDB.Get(TextsDBConsts.E_Texts.TEXT_COULD_NOT_SAVE_RACE_TIME), Menu2Colors.Error());
                        isDoneScoreSubmit = true;
                        break;
                    }
                case OnlineSystems.E_StateLeaderboardSetScore.FailedToSet:
                case OnlineSystems.E_StateLeaderboardSetScore.InternalError:
                    {
                        // Clearing the handle skips this block until the retry timer sends a new
                        // request.
                        m_OnlineScoreSubmit = null; // Forget about previous attempt, the result should not appear
                        ++m_ScoreUpdateRetriesCount;
                        if (m_ScoreUpdateRetriesCount <= c_ScoreUpdateRetriesCount)
                        {
                            m_DoRetrySubmitScoreTimer = 0.01f; // Minimal positive
                            UpdateOnlineStatusInfo(TextsDB.Get(TextsDBConsts.E_Texts.TEXT_COULD_NOT_SAVE_TRY_AGAIN) + m_ScoreUpdateRetriesCount + "/" + c_ScoreUpdateRetriesCount, Menu2Colors.Error());
                        }
                        else
                        {
                            // After the last retry fails, isDoneScoreSubmit stays false, so no
                            // leaderboard fetch is started.
                            UpdateOnlineStatusInfo(TextsDB.Get(TextsDBConsts.E_Texts.TEXT_COULD_NOT_SAVE_RACE_TIME_AFTER_RETRIES), Menu2Colors.Error());
                        }
                        break;
                    }
                default:
                    break;
            }

            // Participation is recorded only for a stored or lower-than-best score, and only in
            // online challenges.
            if (isSubmissionSuccessfulScoreSubmit && m_RaceInfo.m_IsOnlineChallenge)
            {
                OnlineUserStatusHolder.GetInstance().GetUserStatus().SetParticipatedChallenge(m_Event.GetOnlineLeaderboardName());
            }

            // Activate the get scores
            if (isDoneScoreSubmit)
            {
                m_OnlineScoreSubmit = null;
                ActivateGetScores();
            }
        }

        // - Retry timer for the score submit
        if (m_DoRetrySubmitScoreTimer > 0.0f)
        {
            // Timer example: starting at 0.01 with 1/60 s steps, it passes 3.0 after about 180
            // frames. While the user is not validated online the timer keeps growing, and the
            // retry fires on the first Tick after validation.
            m_DoRetrySubmitScoreTimer += timeStepSec;
            if (m_DoRetrySubmitScoreTimer > c_DoRetrySubmitScoreInterval && OnlineUserStatusHolder.GetInstance().IsValidatedOnline())
            {
                // Reset before resubmitting, so a later failure can start a fresh timer.
                m_DoRetrySubmitScoreTimer = -1.0f; // Done retrying
                SubmitOnlineScore(false);
            }
        }
    }

    private void ActivateGetScores()
    {
        string lbName = m_Event.GetOnlineLeaderboardName();
        string userStatusOnlineName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
        // The returned handle is polled by TickGetScores until it reports Done.
        m_OnlineGetScores = OnlineSystems.GetInstance().LeaderboardGetScores(lbName, false, userStatusOnlineName, 2, 2);
    }

    private void TickGetScores()
    {
        // Any state other than Done, including failures, keeps the request pending and nothing is
        // drawn.
        if (m_OnlineGetScores == null || m_OnlineGetScores.GetState() != OnlineSystems.E_StateLeaderboardGetScores.Done)
        {
            return;
        }

        // Setup
        float posX = m_ScreenCoordForLeaderBoards.x;
        float yStep = m_FontLineHeight / Screen.height;
        // Rows start two status-bar lines from the leaderboard origin and move one line per score.
        float posY = m_ScreenCoordForLeaderBoards.y + 2.0f * yStep;
        int countScores = m_OnlineGetScores.GetScoresCount();
        float maxWidth = 0.0f;
        

        // Times
        for (int i = 0; i < countScores; ++i)
        {
            OnlineSystems.Score score = m_OnlineGetScores.GetScore(i);
            float time = LeaderboardTimeToScore.ScoreToTime(score.m_Score);
            
            Vector3 screenCoord = new Vector3(posX, posY, 0.0f);
            string text = score.m_Rank + ") " + RegionSettings.GetInstance().ConvertRaceTimeToString(time, "0", "00.000");
            bool isUserStatus = score.m_UserName == OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
            GameObjectCouple scoreGO = Menu2Helper.GetInstance().CreateText(text, 
                ( isUserStatus ? Menu2Colors.OnlineConnected() : Menu2Colors.ButtonDefault() ), 
                m_Font, m_FontScale, m_FontLineHeight, 
                TextAlignment.Left, TextAnchor.UpperLeft,
                screenCoord);

            // Widths are taken in pixels from the created text's screen rect, and the widest one
            // sets where the next column begins.
            maxWidth = MathUtils.MaxValue<float>(maxWidth, scoreGO.m_ObjA.guiText.GetScreenRect().width);
            m_GoHolder.Add(scoreGO);

            posY += yStep;
        }

        // UserName
        posY = m_ScreenCoordForLeaderBoards.y + 2.0f * yStep;
        // The pixel width is turned into a screen fraction and a small gap is added; for example,
        // 150 px on a 1000 px screen moves the next column by 0.15+0.012=0.162.
        maxWidth /= Screen.width;
        maxWidth += 0.012f;
        posX += maxWidth;
        
        for (int i = 0; i < countScores; ++i)
        {
            OnlineSystems.Score score = m_OnlineGetScores.GetScore(i);

            Vector3 screenCoord = new Vector3(posX, posY, 0.0f);
            bool isUserStatus = score.m_UserName == OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();

            GameObjectCouple scoreGO = Menu2Helper.GetInstance().CreateText(score.m_UserName,
                ( isUserStatus ? Menu2Colors.OnlineConnected() : Menu2Colors.ButtonDefault() ),
                m_Font, m_FontScale, m_FontLineHeight, 
                TextAlignment.Left, TextAnchor.UpperLeft,
                screenCoord);

            maxWidth = MathUtils.MaxValue<float>(maxWidth, scoreGO.m_ObjA.guiText.GetScreenRect().width);
            m_GoHolder.Add(scoreGO);

            posY += yStep;
        }

        // Car name
        posY = m_ScreenCoordForLeaderBoards.y + 2.0f * yStep;
        // The car column is shifted right in the same way, starting from the maxWidth value left
        // by the name loop.
        maxWidth /= Screen.width;
        maxWidth += 0.012f;
        posX += maxWidth;

        for (int i = 0; i < countScores; ++i)
        {
            OnlineSystems.Score score = m_OnlineGetScores.GetScore(i);

            bool isUserStatus = score.m_UserName == OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();

            // The first two characters of the stored extra info select the car data; when no car
            // matches, the row is left blank but posY still advances so the columns stay aligned.
            CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(score.m_ExtInfo.Substring(0,2));
            if (carData != null)
            {
                Vector3 screenCoord = new Vector3(posX, posY, 0.0f);
                m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(carData.GetUserNameShort(),
                    (isUserStatus ? Menu2Colors.OnlineConnected() : Menu2Colors.ButtonDefault()),
                    m_Font, m_FontScale, m_FontLineHeight,
                    TextAlignment.Left, TextAnchor.UpperLeft,
                    screenCoord));
            }
            posY += yStep;
        }

        // Clearing the handle ensures the leaderboard is drawn only once.
        m_OnlineGetScores = null;
    }

    // - WatchRaceReplay 
    private void WatchRaceReplay()
    {
        if (AdsManager.GetInstance() != null)
        {
            // Any ad is hidden before leaving for the loading screen.
            AdsManager.GetInstance().ForceHideAd();
        }

        GameStateInGame.ReplayData replayData = new GameStateInGame.ReplayData(m_RaceInfo);
        // The replay comes back to this same state object instead of a new one.
        replayData.m_ReturnToGameState = this;
        GameStates.GetInstance().SwitchTo(new GameStateMenu2Loading(m_Event, replayData));
    }
}
