/*
 * Shows the details of one event on a scaled background panel and offers side buttons to start it,
 * go back or change car. The panel holds the track name, the allowed car categories, three trophy
 * rows with time limits and rewards, the best trophy already earned, and the online leaderboards.
 * Activate builds the status bar, font, buttons and panel, then starts two score queries. Each
 * Tick polls the buttons and draws each finished query once. IsRaceEnabled is shared by Activate,
 * which uses it for the start button and message, and Tick, which uses it to decide whether
 * starting proceeds. Every created GUI object goes into m_GoHolder, which Deactivate destroys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameStateMenu2RaceInfo : GameStates.State {
    private GameMode m_GameMode;
    /// <summary>
    /// m_ToExecute runs for button 1 and for the hardware back key, and is also handed to
    /// InitializeEvent when the race starts.
    /// </summary>
    private GameStates.ButtonSpecs m_BackButton;

    private int m_EventIndex; // This index is private because it is not the index of the local menus event array, but the one from the GameEventsDB

    private Action m_OriginatingGameStateInitFunctor;

    /// <summary>
    /// Owns every text and texture this state creates, including leaderboard lines added later in
    /// Tick, so Deactivate removes them all at once; it is recreated on each Activate.
    /// </summary>
    private GameObjectsHolder m_GoHolder;

    /// <summary>
    /// Pending score queries. They stay null when the event has no online leaderboard, and are set
    /// back to null once drawn so their texts are added only one time.
    /// </summary>
    private OnlineSystems.I_LeaderboardGetScoresResult m_GetScoresAroundUser;
    private OnlineSystems.I_LeaderboardGetScoresResult m_GetScoresTop;

    private MenuBase m_MenuBase;
    private Menu2StatusBar m_StatusBar;

    /// <summary>
    /// Font, scale and line height are taken from the status bar and reused for every text, so line
    /// spacing here matches the status bar.
    /// </summary>
    private Font m_Font;
    private Vector2 m_FontScale;
    private float m_FontLineHeight;
    /// <summary>
    /// Top-left corner of the leaderboard area as fractions of the screen, computed in InitRaceInfo
    /// and read by UpdateLeaderboardsRender and by the event title placement.
    /// </summary>
    private Vector2 m_ScreenCoordForLeaderBoards;
    /// <summary>
    /// Set by IsRaceEnabled only when the single remaining obstacle is not being validated online;
    /// Tick then rebuilds the screen once the user comes online.
    /// </summary>
    private bool m_ReinitOnUserBecomeOnline;

    /// <summary>
    /// Only stores the arguments; no GUI objects exist until Activate runs.
    /// </summary>
    public GameStateMenu2RaceInfo( GameMode gameMode, GameStates.ButtonSpecs backButton, int eventIndex ) {
        m_GameMode = gameMode;
        m_BackButton = backButton;
        m_EventIndex = eventIndex;
    }

    /// <summary>
    /// Left empty because everything is drawn through the GUI objects held in m_GoHolder.
    /// </summary>
    public override void OnMyGUI() {
    }

    public override void Tick( float stepTimeSec ) {
        m_StatusBar.Tick();
        UpdateLeaderboardsRender();

        // The returned id matches the ids given to the side buttons in Activate; id 3 and any
        // other value have no case here, so they do nothing.
        int pressedButtonId = m_MenuBase.GetPressedButton(0.02f);
        switch (pressedButtonId) {
            case 0: // Start race
                string disabledInfo;
                bool needToSwitchCarOnRace;
                // The check is repeated at press time so needToSwitchCarOnRace reflects the
                // current garage; when the race is disabled, pressing start does nothing.
                bool isRaceEnabled = IsRaceEnabled(out disabledInfo, out needToSwitchCarOnRace);
                if (isRaceEnabled) {
                    // The selected car is outside the event's categories, but the user owns one
                    // inside them, so that car is selected before the event starts.
                    if (needToSwitchCarOnRace) {
                        GameEventDef evDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);
                        m_GameMode.GetUserStatus().SwitchToBestCarToConfirmCategories(evDef.m_CarCategoriesUser);
                    }
                    m_GameMode.InitializeEvent(m_EventIndex, m_BackButton.m_ToExecute);
                }
                break;
            case 1:
                m_BackButton.m_ToExecute();
                break;
            case 2: // Change car
                if (m_GameMode.GetUserStatus().GetSelectedCar() == null) {
                    // The delegates capture this, so returning from the garage reactivates this
                    // same state object with its event index.
                    Action backAction = delegate {   // We need this special treatment because the GameStateMenu2CarsOverview does not support a back button
                        GameStates.GetInstance().SwitchTo(new GameStateMenu2Garage(m_GameMode, delegate { GameStates.GetInstance().SwitchTo(this); }));
                    };
                    GetGameStates().SwitchTo(new GameStateMenu2CarsOverview(m_GameMode, backAction));
                } else {
                    GameStates.GetInstance().SwitchTo(new GameStateMenu2Garage(m_GameMode, delegate { GameStates.GetInstance().SwitchTo(this); }));
                }
                break;
        }

        // The flag is cleared before Activate runs, so Activate's own IsRaceEnabled call can set
        // it again if needed. Deactivate and Activate rebuild the buttons, panel and score queries
        // now that the online check can pass.
        if (m_ReinitOnUserBecomeOnline && OnlineUserStatusHolder.GetInstance().IsValidatedOnline()) {
            m_ReinitOnUserBecomeOnline = false;
            Deactivate();
            Activate();
        }

        if (InputWrapper.GetInstance().IsBackPressed()) {
            m_BackButton.m_ToExecute();
        }
    }

    public override void Activate() {
        // The status bar is created first because the font, scale and line height used by all
        // later text come from it.
        m_StatusBar = new Menu2StatusBar(m_GameMode.GetUserStatus());

        // The holder must exist before any Add call below or in InitRaceInfo.
        m_GoHolder = new GameObjectsHolder(16);
        m_Font = m_StatusBar.GetUsedFont(out m_FontScale, out m_FontLineHeight);

        GameEventDef evDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);
        string disabledInfo;
        bool needToSwitchCarOnRace;
        bool isRaceEnabled = IsRaceEnabled(out disabledInfo, out needToSwitchCarOnRace);

        List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(3);

        float buttonY = 0.9f;

        // A disabled race whose limit-date state is neither NotStarted nor Finished leaves
        // disabledInfo empty, so no message is shown.
        if (!isRaceEnabled && string.Empty != disabledInfo) {
            // The message sits just under the start button row: 0.9 - 0.03125 = 0.86875.
            Vector3 textPos = new Vector3(0.5f, buttonY - 0.03125f, 0);
            m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(disabledInfo, Menu2Colors.Error(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Center, TextAnchor.MiddleCenter, textPos));
        }
        // isRaceEnabled and its negation are passed so button 0's appearance follows the same
        // check Tick uses.
        sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(116), false, buttonY, 3.5f, isRaceEnabled, 1f, !isRaceEnabled, GuiSounds.E_Sound.guiClick));
        sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get(102), true, buttonY, 3.5f, true, 1f, false, GuiSounds.E_Sound.guiClick));
        // Moves one row down so the change-car button sits below the start and back row.
        buttonY -= MenuBase.c_SideButtonDefaultHeightSpacing;
        // Changing car is offered only when the event does not impose its own car.
        if (evDef.m_CarToUseByUser == null) {
            sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(115), false, buttonY, 3.5f, true, 1f, false, GuiSounds.E_Sound.guiClick));
        }
        sideButtons.Add(new MenuBase.SideButton(3, TextsDB.Get(126), false, 0.1f, 5, false, 1f, false, GuiSounds.E_Sound.guiClick));

        // Must be built before InitRaceInfo, which reads m_MenuBase's font for the event title.
        m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.RaceInfo, sideButtons, null, 1f);
        InitRaceInfo();
        InitGetScores();
    }

    public override void Deactivate() {
        // Expects Activate to have run, since these fields are dereferenced without null checks.
        m_MenuBase.Destroy();
        m_MenuBase = null;
        m_StatusBar.Destroy();
        m_StatusBar = null;
        GameObjectsHolder.Destroy(ref m_GoHolder);
    }

    /// <summary>
    /// Returns null for events without an online leaderboard. Null skips the score queries, keeps
    /// the track preview, and drops the online requirement in IsRaceEnabled.
    /// </summary>
    private string GetOnlineLeaderBoardName() {
        GameEventDef evDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);
        return evDef.GetOnlineLeaderboardName();
    }

    /// <summary>
    /// Starts an around-the-user query and a top query for the same leaderboard. Both are polled in
    /// UpdateLeaderboardsRender until their state is Done.
    /// </summary>
    private void InitGetScores() {
        string onlineLeaderBoardName = GetOnlineLeaderBoardName();
        if (onlineLeaderBoardName != null) {
            string userName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
            m_GetScoresAroundUser = OnlineSystems.GetInstance().LeaderboardGetScores(onlineLeaderBoardName, false, userName, 2, 2);
            m_GetScoresTop = OnlineSystems.GetInstance().LeaderboardGetScores(onlineLeaderBoardName, false, 1, 1);
        }
    }

    private CarPhysicsCreator.IniConfig GetCarThatWillBeUsedForRace() {
        GameEventDef evDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);

        if (evDef.m_CarToUseByUser != null) {
            return evDef.m_CarToUseByUser;
        }

        CarPhysicsCreator.IniConfig ini = m_GameMode.GetUserStatus().GetSelectedCar();
        if (ini != null) {
            if (ini.IsInCategories(evDef.m_CarCategoriesUser)) {
                return ini;
            } else {
                if (m_GameMode.GetUserStatus().HasCarOfCategory(evDef.m_CarCategoriesUser, out ini)) {
                    return ini;
                }
            }
        }
        return null;
    }

    // needToSwitchCarOnRace indicates the the user possess a car that matches the car categories required for the race, but the currently selected car does not match
    // NOTE: This function ignores the time limit (and the fact that the user can reattempt the race)
    //       This is intended, the user should be able to see that the race would be possible if not for the time lock -> motivates the user to come back in the future for the race
    private bool IsRaceEnabled( out string disabledInfo, out bool needToSwitchCarOnRace ) {
        // Checks run in order (date window, then car, then online status), and the first failure
        // sets disabledInfo and returns false.
        disabledInfo = string.Empty;
        needToSwitchCarOnRace = false;

        GameEventDef evDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);

        // A null m_LimitDate means the event has no time window.
        if (evDef.m_LimitDate != null && evDef.m_LimitDate.m_State != GameEventDef.LimitDate.E_State.Active) {
            switch (evDef.m_LimitDate.m_State) {
                case GameEventDef.LimitDate.E_State.NotStarted:
                    // The date is written as day without leading zero, abbreviated month and
                    // four-digit year.
                    disabledInfo = TextsDB.Get(117) + evDef.m_LimitDate.m_From.ToString(@"d MMM yyyy") + ".";
                    break;
                case GameEventDef.LimitDate.E_State.Finished:
                    disabledInfo = TextsDB.Get(118) + evDef.m_LimitDate.m_To.ToString(@"d MMM yyyy") + ".";
                    break;
            }
            return false; // In these cases we don't even waste time checking user has correct car or online, because first the user should be able to use the available date range
        }

        CarPhysicsCreator.IniConfig ini = m_GameMode.GetUserStatus().GetSelectedCar();

        // An imposed car always qualifies; otherwise the selected car must match one of the
        // event's category letters.
        bool result = evDef.m_CarToUseByUser != null || (ini != null && ini.IsInCategories(evDef.m_CarCategoriesUser));
        // Only with a selected car is the rest of the garage searched. With no selected car,
        // result stays false and message 119 is used.
        if (!result && ini != null) {
            result = m_GameMode.GetUserStatus().HasCarOfCategory(evDef.m_CarCategoriesUser);
            needToSwitchCarOnRace = result;
        }

        if (result == false) {
            if (ini == null) {
                disabledInfo = TextsDB.Get(119);
            } else {
                disabledInfo = TextsDB.Get(120);
            }
            return false;
        }    

        // Being online is required only for leaderboard events; the flag lets Tick rebuild the
        // screen once the user is validated.
        if (evDef.GetOnlineLeaderboardName() != null && !OnlineUserStatusHolder.GetInstance().IsValidatedOnline()) {
            disabledInfo = TextsDB.Get(121);
            m_ReinitOnUserBecomeOnline = true;
            return false;
        }

        return true;
    }

    private void InitRaceInfo() {
        // Init background
        Texture2D backgroundTex = Resources.Load("Textures/Menus/bg_big") as Texture2D; // 1024x512 px
        // Worked example for a 1280x720 screen: the panel width is 0.75*1280 = 960 and its height
        // is 480, keeping the texture's 2:1 ratio. backX is 0.5*1280*0.25 = 160, and backY is
        // 0.45*(720-480) = 108, slightly above vertical centre.
        float backWidth = Screen.width;
        float backHeight = Screen.height;
        float sourceBackWidth = 1024;
        float sourceBackHeight = 512;
        float panelScreenRatio = 0.75f;
        float backX = 0.5f * backWidth * (1 - panelScreenRatio);
        float backScaledWidth = panelScreenRatio * backWidth;
        float backY = 0.45f * (backHeight - 0.5f * backScaledWidth);
        Rect backRect = new Rect(backX, backY, backScaledWidth, 0.5f * backScaledWidth);
        // The layer values -50, -45 and -40 order the background, the track preview and the
        // trophies relative to each other.
        m_GoHolder.Add(Menu2Helper.GetInstance().CreateTexture(backgroundTex, backRect, new Color(0.5f, 0.5f, 0.5f, 0.5f), -50f));
        // ~

        GameEventDef evDef = m_GameMode.GetEventsDB().GetEventDef(m_EventIndex);

        // The first single race's track represents the event, so m_SingleRaces must not be empty.
        TracksManager.TrackInfo trackInfo = TracksManager.GetInstance().GetTrackInfo(evDef.m_SingleRaces[0].m_TrackName);

        // Track preview image
        if (trackInfo.m_TextureName != null && GetOnlineLeaderBoardName() == null) { // If there is a leaderboard image we don't show the preview, but the leaderboard instead
            Texture2D trackTex = Resources.Load("Textures/Tracks/" + trackInfo.m_TextureName) as Texture2D;
            if (null != trackTex) {
                // A square 0.85 panel heights wide, starting at the panel's horizontal middle and
                // 15% down, so it fills the right half.
                float rectSide = 0.85f * backRect.height;
                Rect trackRect = new Rect(backRect.x + 0.5f * backRect.width, backRect.y + .15f * backRect.height, rectSide, rectSide);
                Color trackColor = new Color(1, 1, 1, 0.75f);
                // Halving the colour gives (0.5, 0.5, 0.5, 0.375), dimming the preview.
                m_GoHolder.Add(Menu2Helper.GetInstance().CreateTexture(trackTex, trackRect, 0.5f * trackColor, -45f));
            }
        }
        // ~

        Vector2 infoStartConstOffset = new Vector2(100, 126);        
        Vector2 leaderBoardsOffset = new Vector2(500, 126);
        // Offsets are in source-texture pixels (1024x512) scaled onto the panel, then divided by
        // the screen size. On 1280x720: x = (160 + 500/1024*960)/1280 ≈ 0.491 and y = (108 +
        // 126/512*480)/720 ≈ 0.314.
        m_ScreenCoordForLeaderBoards = new Vector2((backX + leaderBoardsOffset.x / sourceBackWidth * backScaledWidth) / backWidth, (backY + leaderBoardsOffset.y / sourceBackHeight * 0.5f * backScaledWidth) / backHeight);

        // Stays in pixels because textures below take pixel rects; text positions are divided by
        // the screen size. On 1280x720 this is 160 + 100/1024*960 = 253.75.
        float txtStartX = backX + infoStartConstOffset.x / sourceBackWidth * backScaledWidth; // Top left
        float txtStartY = backY + infoStartConstOffset.y / sourceBackHeight * 0.5f * backScaledWidth;

        Vector3 txtPos = new Vector3(txtStartX / backWidth, txtStartY / backHeight, 0);
        GameObjectCouple nameTxt = Menu2Helper.GetInstance().CreateText(TextsDB.Get(122) + trackInfo.GetLongUsername(), Menu2Colors.ButtonDefault(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.UpperLeft, txtPos);
        m_GoHolder.Add(nameTxt);

        string carCategories;

        List<char> carCategoriesList = new List<char>(3);

        // With an imposed car, its name replaces the category list.
        if (evDef.m_CarToUseByUser != null) {
            CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(evDef.m_CarToUseByUser.m_CarFolder);
            carCategories = TextsDB.Get(124) + carData.GetUserName();
            carCategoriesList.Add(evDef.m_CarToUseByUser.m_CarFolder[0]);
        } else {
            carCategories = string.Empty;
            // Tracks which of A, B and C appeared, in either case; letters outside these add no
            // name.
            bool[] gotCategories = new bool[3];
            gotCategories[0] = gotCategories[1] = gotCategories[2] = false;
            foreach (char c in evDef.m_CarCategoriesUser) {
                if (carCategories.Length > 0) {
                    carCategories += " / ";
                }
                switch (c) {
                    case 'A':
                    case 'a':
                        carCategories += TextsDB.Get(50);
                        gotCategories[0] = true;
                        break;
                    case 'B':
                    case 'b':
                        carCategories += TextsDB.Get(51);
                        gotCategories[1] = true;
                        break;
                    case 'C':
                    case 'c':
                        carCategories += TextsDB.Get(52);
                        gotCategories[2] = true;
                        break;
                    default:
                        break;
                }
                carCategoriesList.Add(c);
            }

            // "AbC" sets all three flags, so the single all-categories text replaces the list;
            // "AB" gives prefix 123 followed by text 50 / text 51.
            if (gotCategories[0] && gotCategories[1] && gotCategories[2]) {
                carCategories = TextsDB.Get(123) + TextsDB.Get(53);
            } else {
                carCategories = TextsDB.Get(123) + carCategories;
            }
        }

        // Moves the category line one line below the track name.
        txtStartY += m_FontLineHeight;

        txtPos = new Vector3(txtStartX / backWidth, txtStartY / backHeight, 0);
        GameObjectCouple carCategoriesTxt = Menu2Helper.GetInstance().CreateText(carCategories, Menu2Colors.ButtonDefault(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.UpperLeft, txtPos);
        m_GoHolder.Add(carCategoriesTxt);

        const int kFirstPlace = 0;
        const int kSecondPlace = 1;
        const int kThirdPlace = 2;
        Texture2D[] tex = new Texture2D[3];
        tex[kFirstPlace] = Resources.Load("Textures/Menus/trophy1") as Texture2D;
        tex[kSecondPlace] = Resources.Load("Textures/Menus/trophy2") as Texture2D;
        tex[kThirdPlace] = Resources.Load("Textures/Menus/trophy3") as Texture2D;

        // Trophy icons are 1.3 line heights square, and each reward row advances by this size.
        float imgSize = 1.3f * m_FontLineHeight;

        int userMaxStarsForEvent;
        float dummy;
        // If the user has no status for this event, int.MaxValue means no trophy picture and no
        // exp reward is greyed out.
        if (!m_GameMode.GetUserStatus().GetEventStatus(m_GameMode.GetEventsDB().GetEventDef(m_EventIndex).m_Id, out userMaxStarsForEvent, out dummy)) {
            userMaxStarsForEvent = int.MaxValue;
        }

        // The value indexes tex, with 0 for first place, so the range check keeps it inside the
        // three textures. For example, 1 shows the second-place cup.
        if (userMaxStarsForEvent <= kThirdPlace) { // Add trophy picture showing best position reached so far
            Vector2 botRightCornerOffsetScreenRatio = new Vector2(0.87f, 0.62f);
            float picScreenRatio = 0.1f;
            // A square cup, 10% of the panel width, placed at 87% across and 62% down the panel.
            Rect cupRect = new Rect(backRect.x + backRect.width * botRightCornerOffsetScreenRatio.x, backRect.y + backRect.height * botRightCornerOffsetScreenRatio.y, picScreenRatio * backRect.width, picScreenRatio * backRect.width);
            m_GoHolder.Add(Menu2Helper.GetInstance().CreateTexture(tex[userMaxStarsForEvent], cupRect, new Color(0.5f, 0.5f, 0.5f, 0.5f), -40f));
        }

        // Column x positions measured on the first row, so the second and third rows line up under
        // it.
        float[] cursorsX = new float[2];

        for (int i = kFirstPlace; i <= kThirdPlace; ++i) {
            // The step happens before drawing, so the first row starts one icon height below the
            // category line.
            txtStartY += imgSize;

            Rect posRect = new Rect(txtStartX, txtStartY, imgSize, imgSize);
            m_GoHolder.Add(Menu2Helper.GetInstance().CreateTexture(tex[i], posRect, new Color(0.5f, 0.5f, 0.5f, 0.5f), -40f));

            // The text starts 1.5 icon widths right of the icon's left edge and is vertically
            // centred on the icon.
            float cursorX = (txtStartX + 1.5f * imgSize) / backWidth;
            float cursorY = (txtStartY + 0.5f * imgSize) / backHeight;
            float cursorHorOffset = 0.02f;

            // Colons list
            if (evDef.m_TimeAttackLimits != null) {
                txtPos = new Vector3(cursorX, cursorY, 0);
                GameObjectCouple timeTxt = Menu2Helper.GetInstance().CreateText(RegionSettings.GetInstance().ConvertRaceTimeToString(evDef.m_TimeAttackLimits.m_RacePosition[i], "0", "00.00"), Menu2Colors.ButtonDefault(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.MiddleLeft, txtPos);
                m_GoHolder.Add(timeTxt);
                if (i == kFirstPlace) {
                    // Only the first-place text is measured; its width plus the 0.02 gap sets
                    // where the next column starts on every row.
                    Rect txtBounds = timeTxt.m_ObjA.guiText.GetScreenRect();
                    cursorX += txtBounds.width / backWidth + cursorHorOffset;
                    cursorsX[0] = cursorX;
                } else {
                    cursorX = cursorsX[0];
                }
            }

            // A zero first-place reward hides the whole money column, and the exp column then
            // shifts left into its place.
            if (evDef.m_RewardMoney != null && evDef.m_RewardMoney.Get(0) != 0) {
                txtPos = new Vector3(cursorX, cursorY, 0);
                GameObjectCouple moneyTxt = Menu2Helper.GetInstance().CreateText(RegionSettings.GetInstance().ConvertToIngamePriceString(evDef.m_RewardMoney.Get(i)), Menu2Colors.Money(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.MiddleLeft, txtPos);
                m_GoHolder.Add(moneyTxt);
                if (i == kFirstPlace) {
                    Rect txtBounds = moneyTxt.m_ObjA.guiText.GetScreenRect();
                    cursorX += txtBounds.width / backWidth + cursorHorOffset;
                    cursorsX[1] = cursorX;
                } else {
                    cursorX = cursorsX[1];
                }
            }

            if (evDef.m_RewardExp != null) {                
                txtPos = new Vector3(cursorX, cursorY, 0);
                // Rows at or below the best place reached are greyed. With a best of 1, rows 1 and
                // 2 are greyed and row 0 keeps the exp colour.
                m_GoHolder.Add(Menu2Helper.GetInstance().CreateText("+ " + RegionSettings.GetInstance().ConvertToExpString(evDef.m_RewardExp.Get(i)), i >= userMaxStarsForEvent ? Menu2Colors.ButtonDisabled() : Menu2Colors.Exp(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.MiddleLeft, txtPos));
            }
        }

        Vector2 titleFontScale;
        float titleFontLineHeight;
        Font titleUsedFont = m_MenuBase.GetUsedFont(out titleFontScale, out titleFontLineHeight);
        // The title is centred horizontally, with its bottom edge 0.6 title line heights before
        // the leaderboard's top y.
        Vector3 eventNamePos = new Vector3(0.5f, m_ScreenCoordForLeaderBoards.y - 0.6f * titleFontLineHeight / Screen.height, 0);
        GameObjectCouple eventNameTxt = Menu2Helper.GetInstance().CreateText(evDef.m_Name, Menu2Colors.Gold(), titleUsedFont, titleFontScale, titleFontLineHeight, TextAlignment.Center, TextAnchor.LowerCenter, eventNamePos);
        m_GoHolder.Add(eventNameTxt);
    }

    private void UpdateLeaderboardsRender() {
        // Polled on each Tick. The top entry is drawn only when exactly one score came back, and
        // the field is then nulled either way.
        if (m_GetScoresTop != null && m_GetScoresTop.GetState() == OnlineSystems.E_StateLeaderboardGetScores.Done) {
            int count = m_GetScoresTop.GetScoresCount();
            if (count == 1) {
                OnlineSystems.Score score = m_GetScoresTop.GetScore(0);
                // Leaderboard times are shown with three decimals, while the event's own limits
                // use two.
                float time = LeaderboardTimeToScore.ScoreToTime(score.m_Score);
                string timeText = RegionSettings.GetInstance().ConvertRaceTimeToString(time, "0", "00.000");
                Vector3 pos = new Vector3(m_ScreenCoordForLeaderBoards.x, m_ScreenCoordForLeaderBoards.y, 0);
                string text = TextsDB.Get(125) + timeText + "  " + score.m_UserName;
                // The first two characters of m_ExtInfo are looked up as car data; if no car
                // matches, the line has no car name.
                CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(score.m_ExtInfo.Substring(0, 2));
                if (carData != null) {
                    text += "   " + carData.GetUserNameShort();
                }
                m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(text, Menu2Colors.Gold(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.UpperLeft, pos));
            }
            m_GetScoresTop = null;
        }

        if (m_GetScoresAroundUser != null && m_GetScoresAroundUser.GetState() == OnlineSystems.E_StateLeaderboardGetScores.Done) {
            float posX = m_ScreenCoordForLeaderBoards.x;
            float lineHeight = m_FontLineHeight / Screen.height;
            // The around-user list begins two lines below the top-score line.
            float posY = m_ScreenCoordForLeaderBoards.y + 2 * lineHeight;
            int count = m_GetScoresAroundUser.GetScoresCount();

            // The list is drawn in three column passes. Each pass measures its widest text,
            // converts it to a screen fraction and adds a 0.012 margin to place the next column: a
            // 128 px wide rank on a 1280 px screen gives 0.1 + 0.012 = 0.112.
            var rankColMaxWidth = 0f;

            for (int i = 0; i < count; i++) {
                OnlineSystems.Score score = m_GetScoresAroundUser.GetScore(i);
                float time = LeaderboardTimeToScore.ScoreToTime(score.m_Score);
                Vector3 pos = new Vector3(posX, posY, 0);
                string text = score.m_Rank + ") " + RegionSettings.GetInstance().ConvertRaceTimeToString(time, "0", "00.000");
                // The user's own entry is found by name equality and highlighted in every column.
                bool isUserScore = (score.m_UserName == OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName());
                var rankTextObj = Menu2Helper.GetInstance().CreateText(text, isUserScore ? Menu2Colors.OnlineConnected() : Menu2Colors.ButtonDefault(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.UpperLeft, pos);
                rankColMaxWidth = MathUtils.MaxValue(rankColMaxWidth, rankTextObj.m_ObjA.guiText.GetScreenRect().width);
                m_GoHolder.Add(rankTextObj);
                posY += lineHeight;
            }

            posY = m_ScreenCoordForLeaderBoards.y + 2 * lineHeight;
            rankColMaxWidth /= Screen.width;
            var blankMarginBetweenCols = 0.012f;
            rankColMaxWidth += blankMarginBetweenCols;
            posX += rankColMaxWidth;

            var usrNameColMaxWidth = 0f;

            for (int i = 0; i < count; i++) {
                OnlineSystems.Score score = m_GetScoresAroundUser.GetScore(i);
                bool isUserScore = (score.m_UserName == OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName());
                Vector3 pos = new Vector3(posX, posY, 0);
                var userNameObj = Menu2Helper.GetInstance().CreateText(score.m_UserName, isUserScore ? Menu2Colors.OnlineConnected() : Menu2Colors.ButtonDefault(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.UpperLeft, pos);
                usrNameColMaxWidth = MathUtils.MaxValue(usrNameColMaxWidth, userNameObj.m_ObjA.guiText.GetScreenRect().width);
                m_GoHolder.Add(userNameObj);
                posY += lineHeight;
            }

            posY = m_ScreenCoordForLeaderBoards.y + 2 * lineHeight;
            usrNameColMaxWidth /= Screen.width;
            usrNameColMaxWidth += blankMarginBetweenCols;
            posX += usrNameColMaxWidth;

            for (int i = 0; i < count; i++) {
                OnlineSystems.Score score = m_GetScoresAroundUser.GetScore(i);
                bool isUserScore = (score.m_UserName == OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName());
                CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(score.m_ExtInfo.Substring(0, 2));
                // A row with an unknown car gets no car text, but posY still advances so the rows
                // stay aligned.
                if (carData != null) {
                    Vector3 pos = new Vector3(posX, posY, 0);
                    m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(carData.GetUserNameShort(), isUserScore ? Menu2Colors.OnlineConnected() : Menu2Colors.ButtonDefault(), m_Font, m_FontScale, m_FontLineHeight, TextAlignment.Left, TextAnchor.UpperLeft, pos));
                }
                posY += lineHeight;
            }

            // Nulling stops these texts from being added again on every later Tick.
            m_GetScoresAroundUser = null;
        }
    }
}
