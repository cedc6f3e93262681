/*
 * A developer start screen drawn with Unity's immediate-mode GUI. Its buttons switch to other game
 * states, run XML encode and decode, change the saved user status, write car stats to a file, and
 * start debug online requests. Each pending online request is kept in a field and polled on later
 * OnMyGUI or Tick calls, then cleared or reused depending on its state. Tick takes one step of a
 * fake-score submitter, walking a GameEventsDB that the GUI buttons fill. Activate creates a
 * MenuBase that Deactivate destroys, so Deactivate relies on Activate having run first.
 */
using System.Collections.Generic;
using UnityEngine;
using IO = System.IO;

public class GameStateDevStart : GameStates.State {
        /// <summary>
        /// Fake scores submitted per leaderboard event before Tick moves on to the next event. The
        /// user index is raised before each submission, so one event uses user indexes 1 to 200.
        /// </summary>
        const int c_ScoresCountToCreateForOnlineEvents = 200;

        /// <summary>
        /// Acts as both switch and counter for the batch of TestUser logins in DeveloperOnly. That
        /// batch only runs while the value is above zero, so the starting value of 0 keeps it idle.
        /// </summary>
        private int m_UsersCreationId = 0;
		private float m_UserCreationStartTime;
        /// <summary>
        /// Pending debug login. While it is non-null the login button starts no second request. It
        /// is cleared on the first GUI pass that sees a state other than InProgress.
        /// </summary>
        private OnlineSystems.I_ValidateUserResult m_ValidateUserResult = null;
        /// <summary>
        /// Counts the GUI passes the debug login has been pending, including the pass that clears
        /// it. It is only reset when a new login starts.
        /// </summary>
        private int m_ValidateUserResultTicks = 0;
		private OnlineSystems.I_LeaderboardSetScoreResult m_LeaderboardSetScoreResult = null;
        /// <summary>
        /// Random test scores still to submit. Each submission lowers it by one.
        /// </summary>
        private int m_SetScoreCounter = 0;
        private OnlineSystems.I_LeaderboardGetScoresResult m_GetScoresResult = null;
		private OnlineSystems.I_LeaderboardGetRankResult m_GetRankResult = null;

        /// <summary>
        /// Both lists hold in-flight batch requests. DeveloperOnly prunes finished entries and
        /// keeps at most 10 pending.
        /// </summary>
        private List<OnlineSystems.I_ValidateUserResult> m_MultiValidateUserResults = new List<OnlineSystems.I_ValidateUserResult>();
        private List<OnlineSystems.I_LeaderboardSetScoreResult> m_MultiSetScore = new List<OnlineSystems.I_LeaderboardSetScoreResult>();

        /// <summary>
        /// While non-null, Tick submits fake scores for its events and sets it back to null after
        /// the last event. It is filled either from the online-mode ini file or from a finished
        /// challenges request.
        /// </summary>
        private GameEventsDB m_OnlineEventsDB = null;
        private int m_OnlineEventsDBeventIndex = 0;
        /// <summary>
        /// Number of scores already submitted for the current event, running from 0 up to
        /// c_ScoresCountToCreateForOnlineEvents.
        /// </summary>
        private int m_OnlineEventsDBuserIndex = 0;
        /// <summary>
        /// The single in-flight fake-score submission. Tick starts no new one until this leaves
        /// InProgress.
        /// </summary>
        private OnlineSystems.I_LeaderboardSetScoreResult m_OnlineEventsSetScoreResult = null;
        private OnlineSystems.I_GetChallengesResult m_GetChallenges = null;

        /// <summary>
        /// These handles are only requested while null and are never reset here, so each list is
        /// fetched once per instance of this state. A Back button that returns to this same
        /// instance reuses them.
        /// </summary>
        private OnlineSystems.I_LeaderboardGetScoresResult m_GetTopOnlineScoresResult = null;
        private OnlineSystems.I_LeaderboardGetScoresResult m_GetTopOnlineAroundUserResult = null;

        private OnlineSystems.I_GetXMLResult m_GetNewsXML = null;

		private bool m_DoLongExec = false;

        MenuBase m_MenuBase;

		public GameStateDevStart() {
		}

		/// <summary>
		/// Draws the two race-menu buttons, the debug block when allowed, the online leaderboard
		/// panel and the news. Each race button loads a fresh GameEventsDB from its ini file before
		/// switching to the events selection menu.
		/// </summary>
		public override void OnMyGUI() {
			float height = 20.0f;
			Rect screenPos = new Rect(20.0f, 20.0f, 200.0f, height);

			GUI.Label(screenPos,
				"Dev start " + ScreenInfo.width + "x" + ScreenInfo.height + " dpi:" + Screen.dpi);
			screenPos.y += 40.0f;

			// The two race-menu buttons are three rows tall. DeveloperOnly offsets its own layout
			// from that height.
			screenPos.height = height * 3.0f;
			if (GUI.Button(screenPos, "Menu - Offline Races")) {
                GameEventsDB eventsDB = new GameEventsDB();
                eventsDB.InitializeFromFile("Ini/Events/offlinemode");
                GetGameStates().SwitchTo(new GameStateMenuEventsSelection(
					"Offline Mode", 
					new GameMode(eventsDB, OnlineUserStatusHolder.GetInstance().GetUserStatus()),
                    new GameStates.ButtonSpecs(
						delegate() {
							// Back switches to this very object, not a new one, so pending
							// requests and the fake-score progress survive the trip.
							GetGameStates().SwitchTo(this);
						}, "Back"), true));
			}
			// Rect is a struct, so this is a copy. Moving it 220 units right does not affect the
			// first column.
			Rect secondColumnPos = screenPos;
			secondColumnPos.x += 220.0f;
            if (GUI.Button(secondColumnPos, "Menu - Online Races")) {
                GameEventsDB eventsDB = new GameEventsDB();
                eventsDB.InitializeFromFile("Ini/Events/onlinemode");
                GetGameStates().SwitchTo(new GameStateMenuEventsSelection(
					"Online Mode", 
                    new GameMode(eventsDB, OnlineUserStatusHolder.GetInstance().GetUserStatus()),
                    new GameStates.ButtonSpecs(
						delegate() {
							GetGameStates().SwitchTo(this);
						}, "Back"), false));
            }

            // The request polling sits at the end of DeveloperOnly. Without debug options, the
            // login, batch and challenge results are therefore never checked.
            if(main.AllowDebugOptions()) {
                DeveloperOnly(screenPos, secondColumnPos, height);
            }

			OnGuiTopOnlineLeaderboard();
			OnGuiNews();
		}

        /// <summary>
        /// The Rect arguments are value copies, so layout changes here never reach the caller.
        /// Buttons come first, then a polling section that checks every pending request once per
        /// pass.
        /// </summary>
        private void DeveloperOnly(Rect screenPos, Rect secondColumn, float height) {
            float additionalSpace = 10.0f;

            // Moves below the three-row race button plus one empty row. The Garage button keeps
            // that three-row height.
            screenPos.y += screenPos.height + height;
            if (GUI.Button(screenPos, "Garage")) {
                GameStates.GetInstance().SwitchTo(new GameStateMenuGarage2(
                    OnlineUserStatusHolder.GetInstance().GetUserStatus(), null,
                    new GameStates.ButtonSpecs(
                        delegate() {
                            GetGameStates().SwitchTo(this);
                        }, "Back"), null));
            }

            screenPos.height = height;

            secondColumn.height = height;
            // Starts the second column below the tall Online Races button: three rows plus the
            // spacing.
            secondColumn.y += additionalSpace + height * 3;
            if (GUI.Button(secondColumn, "User online login")) {

                GetGameStates().SwitchTo(new GameStateMenuUserLogin(
                    OnlineUserStatusHolder.GetInstance().GetUserStatus(), 
                    delegate () { GetGameStates().SwitchTo(this); },
                    new GameStates.ButtonSpecs(
                        delegate () {
                            GetGameStates().SwitchTo(this);
                        }, "Play offline")));
            }

            secondColumn.y += additionalSpace + height;
            if (GUI.Button(secondColumn, "Dbg SVG render")) {
                GetGameStates().SwitchTo(new GameStateDbgSvgRender());
            }

            secondColumn.y += additionalSpace + height;
            if(GUI.Button(secondColumn, "Encode XMLs")) {
                XmlHelper.EncodeXmlFiles();
            }

            secondColumn.y += additionalSpace + height;
            if(GUI.Button(secondColumn, "Decode XMLs")) {
                XmlHelper.DecodeXmlFiles();
            }

            secondColumn.y += additionalSpace + height;
            
            // Only this button is three rows tall; the height is restored right after. The
            // following y step adds three rows to clear it.
            secondColumn.height *= 3;
            if (GUI.Button(secondColumn, "Run Ingame Debug")) {
                GetGameStates().SwitchTo(new GameStateInGame(null, null, null, false));
            }
            secondColumn.height /= 3;

            secondColumn.y += additionalSpace + height * 3;
            if (GUI.Button(secondColumn, "Output all cars")) {
                DoOutputAllCars();
            }

            screenPos.y += additionalSpace + height * 3;
            if(GUI.Button(screenPos, "Online Dbg Login")) {
				// The null check stops repeated clicks from starting parallel logins.
				if(m_ValidateUserResult == null) {
					m_ValidateUserResultTicks = 0;
					m_ValidateUserResult = OnlineSystems.GetInstance().ValidateUser("DebugDriver", "<PASSWORD>");
				}
			}
			screenPos.y += additionalSpace + height;
            // Loading the file and zeroing both indices is all that is needed: the next Tick sees
            // a user index of 0 and begins submitting for event 0.
            if(GUI.Button(screenPos, "Online - Fake results TTs")) {
                m_OnlineEventsDB = new GameEventsDB();
                m_OnlineEventsDB.InitializeFromFile("Ini/Events/onlinemode");
                m_OnlineEventsDBeventIndex = 0;
                m_OnlineEventsDBuserIndex = 0;
			}
            screenPos.y += additionalSpace + height;
            // Only stores the handle. The polling at the end of this method copies its events into
            // m_OnlineEventsDB once it is Done.
            if(GUI.Button(screenPos, "Online - Fake results Challenges")) {
                m_GetChallenges = OnlineSystems.GetInstance().GetChallenges();
            }

            screenPos.y += additionalSpace + height;
            if(GUI.Button(screenPos, "UserStatus - CLEAR")) {
                UserStatus userStatus = OnlineUserStatusHolder.GetInstance().GetUserStatus();
                userStatus.Reset();
                userStatus.DoSave();
            }

            screenPos.y += additionalSpace + height;
            if(GUI.Button(screenPos, "UserStatus - Add 100 EXP")) {
                UserStatus userStatus = OnlineUserStatusHolder.GetInstance().GetUserStatus();
                userStatus.ChangeExp(100);
            }

            screenPos.y += additionalSpace + height;
            if(GUI.Button(screenPos, "UserStatus - $10000")) {
                UserStatus userStatus = OnlineUserStatusHolder.GetInstance().GetUserStatus();
                userStatus.ChangeMoney(10000);
            }

            screenPos.y += additionalSpace + height;
            if(GUI.Button(screenPos, "DbgTest Tracks starting")) {
            }

            // Polling section. It runs after the buttons on every pass, so a request started by a
            // click is first checked on the same pass.
            if(m_ValidateUserResult != null) {
                if(m_ValidateUserResult.GetState() != OnlineSystems.E_StateValidateUser.InProgress) {
					m_ValidateUserResult = null;
				}
				m_ValidateUserResultTicks++;
            }

			if(m_LeaderboardSetScoreResult != null) {
				if(m_LeaderboardSetScoreResult.GetState() != OnlineSystems.E_StateLeaderboardSetScore.InProgress) {
					m_LeaderboardSetScoreResult = null;
				}
			}

            // i is decremented after RemoveAt so the element shifted into slot i is not skipped.
            if(m_UsersCreationId > 0) {
                for(int i = 0; i < m_MultiValidateUserResults.Count; i++) {
                    if(m_MultiValidateUserResults[i].GetState() != OnlineSystems.E_StateValidateUser.InProgress) {
                        m_MultiValidateUserResults.RemoveAt(i);
                        i--;
                    }
                }
                // Starts at most one new login per pass. With 10 or more pending, creation waits
                // until some finish.
                if(m_MultiValidateUserResults.Count < 10) {
                    m_MultiValidateUserResults.Add(OnlineSystems.GetInstance().ValidateUser("TestUser" + m_UsersCreationId, "Heslo" + m_UsersCreationId));
                    m_UsersCreationId++;
                }
            }

            // Pruning continues after the counter reaches zero, until every pending submission has
            // left the list.
            if(m_SetScoreCounter > 0 || m_MultiSetScore.Count != 0) {
                for(int i = 0; i < m_MultiSetScore.Count; i++) {
                    if(m_MultiSetScore[i].GetState() != OnlineSystems.E_StateLeaderboardSetScore.InProgress) {
                        m_MultiSetScore.RemoveAt(i);
                        i--;
                    }
                }
                if(m_SetScoreCounter > 0 && m_MultiSetScore.Count < 10) {
                    // Each submission goes to the same test leaderboard with a random user name,
                    // score and info string.
                    m_MultiSetScore.Add(OnlineSystems.GetInstance().LeaderboardSetScore("User" + UnityEngine.Random.Range(1, 10000000), "tTestLeaderboard5", UnityEngine.Random.Range(1, 999999), "SomeInfo" + UnityEngine.Random.Range(1, 10000000)));
                    m_SetScoreCounter--;
                }
            }

			if(m_GetScoresResult != null && m_GetScoresResult.GetState() != OnlineSystems.E_StateLeaderboardGetScores.InProgress) {
				if(m_GetScoresResult.GetState() == OnlineSystems.E_StateLeaderboardGetScores.Done) {
					int scoresCount = m_GetScoresResult.GetScoresCount();
					Rect screenPos2 = new Rect(400.0f, 20.0f, 300.0f, height);
					GUI.Label(screenPos2, "Leaderboard size: " + m_GetScoresResult.GetTotalLeaderboardSize());
					screenPos2.y += height;
					for(int i = 0; i < scoresCount; i++) {
						OnlineSystems.Score result = m_GetScoresResult.GetScore(i);
						GUI.Label(screenPos2, result.m_Rank + ") " + result.m_UserName + " " + result.m_Score + " [" + result.m_ExtInfo + "]");
						screenPos2.y += height;
					}
				}
			}

			if(m_GetRankResult != null && m_GetRankResult.GetState() != OnlineSystems.E_StateLeaderboardGetRank.InProgress) {
				m_GetRankResult = null;
			}

            // Only Done is handled. Any other state leaves the handle in place, so it is checked
            // again on the next pass.
            if(m_GetChallenges != null) {
                if(m_GetChallenges.GetState() == OnlineSystems.E_StateGetChallenges.Done) {
                    m_OnlineEventsDB = m_GetChallenges.GetGameEventsDB();
                    m_OnlineEventsDBeventIndex = 0;
                    m_OnlineEventsDBuserIndex = 0;

                    m_GetChallenges = null;
                }
            }
        }

        /// <summary>
        /// Quits on back press. Then it takes at most one step of the fake-score submitter: wait
        /// for the in-flight request, move to the next event, or submit one more score.
        /// </summary>
        public override void Tick(float stepTimeSec) {
            if(InputWrapper.GetInstance().IsBackPressed()) {
                Application.Quit();
            }

            if(m_OnlineEventsDB != null) {
                // While the in-flight request is pending, Tick does nothing more. When it finishes
                // the handle is cleared, and the next Tick submits again.
                if(m_OnlineEventsSetScoreResult != null) {
                    if(m_OnlineEventsSetScoreResult.GetState() != OnlineSystems.E_StateLeaderboardSetScore.InProgress) {
                        m_OnlineEventsSetScoreResult = null;
                    }
                } else if(m_OnlineEventsDBuserIndex == c_ScoresCountToCreateForOnlineEvents) {
                    m_OnlineEventsDBeventIndex++;
                    if(m_OnlineEventsDBeventIndex == m_OnlineEventsDB.GetEventsCount()) {
                        m_OnlineEventsDB = null;
                    } else {
                        if(m_OnlineEventsDB.GetEventDef(m_OnlineEventsDBeventIndex).m_Leaderboard) {
                            m_OnlineEventsDBuserIndex = 0;
                        } else {
                            // Skip this event as it has no stats information now.
                        }
                    }
                } else {        
                    // Raised before use, so the first name suffix cycle starts at index 1.
                    m_OnlineEventsDBuserIndex++;

                    string _leaderboardId = m_OnlineEventsDB.GetEventDef(m_OnlineEventsDBeventIndex).m_Id;
                    int score = 0;
                    // Events with time-attack limits get the first race-position time plus 0 to 20
                    // seconds. Others get a random 30 to 180 seconds. Either time is converted
                    // with TimeToScore.
                    if(m_OnlineEventsDB.GetEventDef(m_OnlineEventsDBeventIndex).m_TimeAttackLimits != null) {
                        float time = m_OnlineEventsDB.GetEventDef(m_OnlineEventsDBeventIndex).m_TimeAttackLimits.m_RacePosition[0];
                        score = LeaderboardTimeToScore.TimeToScore(time + UnityEngine.Random.Range(0.0f, 20.0f));
                    } else {
                        score = LeaderboardTimeToScore.TimeToScore(UnityEngine.Random.Range(30.0f, 180.0f));
                    }

                    int namesCount = NamesHolder.GetInstance().GetNamesCount();
                    // The name comes from the index modulo the name count, and the quotient is
                    // appended. For example, with 50 names, index 120 gives the name at index 20
                    // followed by "2".
                    int cycle = m_OnlineEventsDBuserIndex / namesCount;
                    string name = NamesHolder.GetInstance().GetNameOnIndex(m_OnlineEventsDBuserIndex % namesCount) + cycle;

                    m_OnlineEventsSetScoreResult = OnlineSystems.GetInstance().LeaderboardSetScore(
                        name, _leaderboardId, score, "XYZ");
                }
            }

		    if(m_DoLongExec) {
		        m_DoLongExec = false;

		        int first = 10;
		        int second = 20;
		        var timer = new HighResolutionTimer();
		        while(timer.GetTimeSeconds() < 3.1f) {
		            first += second;
		            second += first;
		        }
		    }
		}

		/// <summary>
		/// The first call only issues each request. Later calls draw the result while Done, an
		/// error label for any state other than InProgress, or nothing while pending.
		/// </summary>
		private void OnGuiTopOnlineLeaderboard() {
			float height = 20.0f;
			float width = 240.0f;
			Rect screenPos = new Rect(500.0f, height, width, height);
			GUI.Label(screenPos, "Top 5 online players");
			screenPos.y += height;
			if(m_GetTopOnlineAroundUserResult == null) {
                m_GetTopOnlineAroundUserResult = OnlineSystems.GetInstance().LeaderboardGetScores("topOnline", 
                    true, 
					1, 
					100);
            } else {
                switch(m_GetTopOnlineAroundUserResult.GetState()) {
                case OnlineSystems.E_StateLeaderboardGetScores.Done:

                    string userName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();

                    screenPos.width = ScreenInfo.width / 2;

                    int scoresCount = m_GetTopOnlineAroundUserResult.GetScoresCount();

                    // While the result is Done, the whole list is written out again on every GUI
                    // pass. WriteAllText truncates the file and the appends add one line per
                    // score.
                    string path = Application.persistentDataPath + "/TopOnline.txt";
                    IO.File.WriteAllText(path, "TopOnline\n");
                    for(int i = 0; i < scoresCount; ++i) {
                        OnlineSystems.Score result = m_GetTopOnlineAroundUserResult.GetScore(i);
                        IO.File.AppendAllText(path, result.m_Rank + ") " + result.m_UserName + " " + result.m_Score +"\n");
                    }

                    // The file gets every returned score, but the panel shows at most five.
                    if(scoresCount > 5) {
                        scoresCount = 5;
                    }
                    for(int i = 0; i < scoresCount; ++i) {
                        OnlineSystems.Score result = m_GetTopOnlineAroundUserResult.GetScore(i);

                        GUIStyle style = new GUIStyle(GUI.skin.label);
                        // The current user's own row is drawn in red.
                        if(userName == result.m_UserName) {
                            style.normal.textColor = Color.red;
                        }
                        GUI.Label(screenPos, result.m_Rank + ") " + result.m_UserName
                            + " pts: " + result.m_Score, style);
                        screenPos.y += screenPos.height;
                    }

                    break; // Done. Continues in next block after switch(){}
                case OnlineSystems.E_StateLeaderboardGetScores.InProgress:
                    break;
                default:
                    GUI.Label(screenPos, "Reading results error: " + m_GetTopOnlineAroundUserResult.GetState());
                    break;
                }
            }
			screenPos.y += height;
			GUI.Label(screenPos, "Your position in Top online leaderboard:");
			screenPos.y += height;

			// Second request, keyed on the current user's name. Its rows are drawn below the top
			// list.
			if(m_GetTopOnlineScoresResult == null) {
                string userName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
                m_GetTopOnlineScoresResult = OnlineSystems.GetInstance().LeaderboardGetScores("topOnline", 
                    true, 
					userName, 
					5, 
					5);
            } else {
                switch(m_GetTopOnlineScoresResult.GetState()) {
                case OnlineSystems.E_StateLeaderboardGetScores.Done:
                    screenPos.width = ScreenInfo.width / 2;

                    int scoresCount = m_GetTopOnlineScoresResult.GetScoresCount();
                    for(int i = 0; i < scoresCount; ++i) {
                        string userName = OnlineUserStatusHolder.GetInstance().GetUserStatus().GetName();
                        OnlineSystems.Score result = m_GetTopOnlineScoresResult.GetScore(i);

                        GUIStyle style = new GUIStyle(GUI.skin.label);
                        if(userName == result.m_UserName) {
                            style.normal.textColor = Color.red;
                        }
                        GUI.Label(screenPos, result.m_Rank + ") " + result.m_UserName
                            + " pts: " + result.m_Score, style);
                        screenPos.y += screenPos.height;
                    }
                    break;
                case OnlineSystems.E_StateLeaderboardGetScores.InProgress:
                    break;
                default:
                    GUI.Label(screenPos, "Reading results error: " + m_GetTopOnlineScoresResult.GetState());
                    break;
                }
            }
        }

        /// <summary>
        /// Requests the news XML once and then redraws its text on every call. Each News element
        /// contributes its txt attribute plus a newline. While pending, the label stays empty.
        /// </summary>
        private void OnGuiNews() {
            if(m_GetNewsXML == null) {
                m_GetNewsXML = OnlineSystems.GetInstance().GetXML("news");
            } else {
                string newsText = string.Empty;
                switch(m_GetNewsXML.GetState()) {
                case OnlineSystems.E_StateGetXML.Done:
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    // With no resolver, loading the downloaded XML does not fetch external DTDs or
                    // entities.
                    doc.XmlResolver = null;
                    doc.LoadXml(m_GetNewsXML.GetXML());
                    System.Xml.XmlNodeList nodes = doc.GetElementsByTagName("News");
                    foreach(System.Xml.XmlNode node in nodes) {
                        string txt;
                        XmlHelper.GetValueOfAttribute(node, "txt", out txt, true);
                        newsText += txt;
                        newsText += "\n";
                    }
                    break; // Done. Continues in next block after switch(){}
                case OnlineSystems.E_StateGetXML.NoData:
                    newsText = "News: No Data";
                    break;
                case OnlineSystems.E_StateGetXML.InternalError:
                    newsText = "News: No connection";
                    break;
                }

                float height = 120.0f;
                float width = 440.0f;
                // Anchored to the bottom-left corner, 120 units tall.
                Rect screenPos = new Rect(10, ScreenInfo.height - height, width, height);
                GUIStyle style = new GUIStyle(GUI.skin.label);
                GUI.Label(screenPos, newsText, style);
            }
        }
        public override void Activate() {
            m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, null, null, 1.0f);
        }

        public override void Deactivate() {
            m_MenuBase.Destroy();
            m_MenuBase = null;
        }

        /// <summary>
        /// Writes a stats file with one block per car. Every upgrade type is set to the last entry
        /// of that car's upgrade list, so a list of four engine entries gives engine level 3. The
        /// maxed physics is then compared with m_CarPhysics through CarStatsInfo2. The file is
        /// overwritten on each click.
        /// </summary>
        private void DoOutputAllCars() {
            var cars = CarsBasicData.GetInstance().GetDatas();

            string path = Application.persistentDataPath + "/CarsStats.txt";
            IO.File.WriteAllText(path, "Cars stats\n");
            foreach(var car in cars) {
                var cfg = new CarPhysicsCreator.IniConfig(car.m_CarCfg);
                // Walks every upgrade type from Engine up to, but not including, _Count. The same
                // integer indexes m_Upgrades.
                for(int i = (int)CarPhysicsCreator.IniConfig.E_UpgradeType.Engine; i < (int)CarPhysicsCreator.IniConfig.E_UpgradeType._Count; ++i) {
                    cfg.SetUpgrade((CarPhysicsCreator.IniConfig.E_UpgradeType)i, (short)(car.m_Upgrades[i].Count - 1));
                }
                var physics = CarPhysicsCreator.CreateCarPhysics(cfg);

                var statsInfo = new CarStatsInfo2(car.m_CarPhysics, physics);
                var data = statsInfo.GetInfoText();

                IO.File.AppendAllText(path, "\n");
                IO.File.AppendAllText(path, car.m_CarFolder + " " + car.GetUserName() + "\n");
                foreach(string str in data) {
                    IO.File.AppendAllText(path, str + "\n");
                }
            }
        }
    }
