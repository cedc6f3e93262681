using System.Collections.Generic;
using UnityEngine;

public class AutoGameplay : Updater.I_ToUpdate {

  /// <summary>
  /// The usual cycle runs Idle, NavigateToOfflineRaceSelection, SelectEventToPlay,
  /// NavigateToStartTheRace, Ingame_RacingInit, Ingame_RacingWaitToFinish, then back to
  /// SelectEventToPlay. NavigateToStartTheRace can detour through NavigateToUpgradeCar and
  /// BuyUpgrade and then return.
  /// </summary>
  enum E_CurrentGoal {
    Idle,
    NavigateToOfflineRaceSelection,
    SelectEventToPlay,
    NavigateToStartTheRace,
    Ingame_RacingInit,
    Ingame_RacingWaitToFinish,
    NavigateToUpgradeCar,
    BuyUpgrade,
  }

  /// <summary>
  /// Ids come from MenuBase.GetAutoGameplayId; each navigation method switches on the current id
  /// and does nothing for ids it has no case for.
  /// </summary>
  public enum E_MenuBaseId {
    None,
    Ingame_start,
    Ingame_pause,
    Ingame_finished,
    MainMenu,
    RaceSelectionZone,
    RaceInfo,
    RaceResults,
    Garage,
    BuyCar,
  }
  
  /// <summary>
  /// Seconds between two steps; SetCurrentGoal can set a different wait for the next step only.
  /// </summary>
  const float c_NextActionInterval = 1.0f;

  static AutoGameplay s_Instance;

  float m_NextActionTimer = c_NextActionInterval;

  GameMode m_GameMode;
  MenuBase m_MenuBase;

  E_CurrentGoal m_CurrentGoal;
  bool m_Active;

  /// <summary>
  /// Set by ChooseEventToRace and read by NavigateToMakeRaceSelection to locate the event and to
  /// choose between a tutorial start and an upgrade check.
  /// </summary>
  string m_EventToPlayEventId;
  bool m_EventToPlayIsTutorial;
  bool m_EventToPlayIsUsingCarFromGarage;

  /// <summary>
  /// Part chosen by IsCarUpgradePossible (0 body, 1 engine, 2 tires), used as the garage general
  /// button index.
  /// </summary>
  int m_UpgradePartType;

  /// <summary>
  /// Stuck detection state for WaitForRaceToFinish.
  /// </summary>
  Vector2 m_InGameCarPos;
  float m_InGameCarPosTimer;

  AutoGameplay() {
    Updater.GetInstance().RegisterToUpdate(this);
  }

  void Updater.I_ToUpdate.Update(float timeSec) {
    if (UnityEngine.Input.GetKeyDown(KeyCode.I)) {
      SwitchEnableDisable();
    }

    if (m_Active) {
      m_NextActionTimer -= timeSec;
      // The timer is reset before the step runs, so a SetCurrentGoal inside the step wins. For
      // example, SetCurrentGoal(Ingame_RacingInit, 3f) leaves the timer at 3, so the next step
      // comes three seconds later instead of one.
      if (m_NextActionTimer < 0.0f) {
        m_NextActionTimer = c_NextActionInterval;
        switch (m_CurrentGoal) {
          case E_CurrentGoal.Idle:
            SetCurrentGoal(E_CurrentGoal.NavigateToOfflineRaceSelection);
            break;

          case E_CurrentGoal.NavigateToOfflineRaceSelection:
            NavigateToOfflineRaceSelection();
            break;

          case E_CurrentGoal.SelectEventToPlay:
            ChooseEventToRace();
            SetCurrentGoal(E_CurrentGoal.NavigateToStartTheRace);
            break;

          case E_CurrentGoal.NavigateToStartTheRace:
            NavigateToMakeRaceSelection();
            break;

          case E_CurrentGoal.Ingame_RacingInit:
            ActivateIngameAIRacing();
            break;

          case E_CurrentGoal.Ingame_RacingWaitToFinish:
            WaitForRaceToFinish(timeSec);
            break;

          case E_CurrentGoal.NavigateToUpgradeCar:
            NavigateToUpgradeCar();
            break;

          case E_CurrentGoal.BuyUpgrade:
            BuyUpgrade();
            break;
        }

      }
    }
  }

#region PUBLIC_STATIC

  public static void CreateInstance() { s_Instance = new AutoGameplay(); }

  public static void DestroyInstance() {
    if (null != s_Instance) {
      s_Instance.Destroy();
      s_Instance = null;
    }
  }

  public static AutoGameplay GetInstance() { return s_Instance; }

#endregion


#region PUBLIC

  /// <summary>
  /// Turning on always restarts from Idle; turning off keeps the goal, but no steps run meanwhile.
  /// </summary>
  public void SwitchEnableDisable() {
    m_Active = !m_Active;
    if (m_Active) {
      m_CurrentGoal = E_CurrentGoal.Idle;
    }
  }

  public void RegisterMenuBase(MenuBase menuBase) {
    m_MenuBase = menuBase;
  }

#endregion



  void Destroy() {
    Updater.GetInstance().UnregisterToUpdate(this);
  }

  /// <summary>
  /// Scans every event of every zone, skips those whose m_ExpLimit exceeds the user's exp, and
  /// keeps the highest weight. The weight is 40 with no stored status, otherwise 10 times the
  /// status, plus a random 1 to 8; ties keep the earlier event. Example: a new event scores 41 to
  /// 48 and a status-3 event 31 to 38, so the new one wins. Any eligible event beats the starting
  /// 0; with none eligible, the previous choice stays.
  /// </summary>
  void ChooseEventToRace() {
    GameEventsDB eventsDB = m_GameMode.GetEventsDB();
    int zonesCount = eventsDB.GetZonesCount();

    int bestEventWeight = 0;

    int expLevel = m_GameMode.GetUserStatus().GetExp();
    for (int zoneId = 0; zoneId < zonesCount; zoneId++) {
      List<int> eventOrderIndices = new List<int>();
      List<GameEventDef> zoneEvents = eventsDB.GetZoneEvents(zoneId, eventOrderIndices);
      for (int i = 0; i < zoneEvents.Count; i++) {
        var eventDef = zoneEvents[i];

        bool beyondExpLimit = eventDef.m_ExpLimit > expLevel;
        if (!beyondExpLimit) {
          int status;
          float percentage;
          int eventWeight = 40; // new event
          if (m_GameMode.GetUserStatus().GetEventStatus(eventDef.m_Id, out status, out percentage)) {
            // A stored status replaces the new-event weight rather than adding to it.
            eventWeight = 10 * status; // choose events with lower status
          }
          eventWeight += Random.Range(1, 9); // chose random events
          if (eventWeight > bestEventWeight) {
            bestEventWeight = eventWeight;
            m_EventToPlayEventId = eventDef.m_Id;

            m_EventToPlayIsTutorial = 0 != eventDef.m_TutorialId;
            m_EventToPlayIsUsingCarFromGarage = (null == eventDef.m_CarToUseByUser);
          }
        }
      }
    }

  }
  

  void NavigateToOfflineRaceSelection() {
    if (null != m_MenuBase) {
      switch (m_MenuBase.GetAutoGameplayId()) {
        case E_MenuBaseId.MainMenu:
          m_MenuBase.AutoPlayPressSideButton(0);
          break;

        case E_MenuBaseId.RaceSelectionZone:
          {
            // The as-cast result is used without a null check, so the current state must be
            // GameStateMenu2RaceSelection whenever this menu id is reported.
            GameStateMenu2RaceSelection state = GameStates.GetInstance().GetCurrentState() as GameStateMenu2RaceSelection;
            m_GameMode = state.AutoGamePlayGetGameMode();
            SetCurrentGoal(E_CurrentGoal.SelectEventToPlay);
            break;
          }
      }
    }
  }

  void NavigateToMakeRaceSelection() {
    if (null != m_MenuBase) {
      switch (m_MenuBase.GetAutoGameplayId()) {
        case E_MenuBaseId.RaceSelectionZone:
          {
            GameStateMenu2RaceSelection state = GameStates.GetInstance().GetCurrentState() as GameStateMenu2RaceSelection;
            int eventZoneId;
            int buttonToSelect;
            int selectedZone;
            state.AutoplayGetZoneIdAndButtonForEvent(m_EventToPlayEventId, out eventZoneId, out buttonToSelect, out selectedZone);
            // Moves one zone per step, pressing side button 1 when the event zone is higher and 0
            // when lower, then presses the event's button. From zone 0 to zone 2 that is two
            // presses of button 1, then the event button.
            if (selectedZone < eventZoneId) {
              m_MenuBase.AutoPlayPressSideButton(1);
            } else if (selectedZone > eventZoneId) {
              m_MenuBase.AutoPlayPressSideButton(0);
            } else {
              m_MenuBase.AutoPlayPressGeneralButton(buttonToSelect);
            }
            break;
          }
        case E_MenuBaseId.RaceInfo:

          // The upgrade check runs only for events played with the garage car, and it also stores
          // the chosen part in m_UpgradePartType.
          if (m_EventToPlayIsUsingCarFromGarage && IsCarUpgradePossible(out m_UpgradePartType)) {
            SetCurrentGoal(E_CurrentGoal.NavigateToUpgradeCar);
          } else {
            m_MenuBase.AutoPlayPressSideButton(0);
            // A tutorial goes straight to AI activation; any other event stays in this goal until
            // Ingame_start is reported.
            if (m_EventToPlayIsTutorial) {
              SetCurrentGoal(E_CurrentGoal.Ingame_RacingInit, 3f); // main menu is slow
            }
          }
          break;

        case E_MenuBaseId.Ingame_start:
          m_MenuBase.AutoPlayPressSideButton(0);
          SetCurrentGoal(E_CurrentGoal.Ingame_RacingInit, 3f); // main menu is slow
          break;

        case E_MenuBaseId.Garage:
          m_MenuBase.AutoPlayPressSideButton(0);
          break;
      }
    }
  }

  void ActivateIngameAIRacing() {
    GameStateInGame gameState = GameStates.GetInstance().GetCurrentState() as GameStateInGame;
    gameState.AutoGameplayActivateAI();
    SetCurrentGoal(E_CurrentGoal.Ingame_RacingWaitToFinish);
  }

  /// <summary>
  /// Two independent checks run on each step. A RaceResults menu is dismissed, and the cycle
  /// returns to choosing an event. During the race, a user car that stays near its recorded
  /// position until the accumulated stepTimeSec passes 10 makes the race exit by force.
  /// </summary>
  void WaitForRaceToFinish(float stepTimeSec) {
    if (null != m_MenuBase) {
      if (E_MenuBaseId.RaceResults == m_MenuBase.GetAutoGameplayId()) {
        m_MenuBase.AutoPlayPressSideButton(0);
        SetCurrentGoal(E_CurrentGoal.SelectEventToPlay);
      }
    }

    var currentState = GameStates.GetInstance().GetCurrentState();
    if (currentState is GameStateInGame) {
      GameStateInGame gameState = currentState as GameStateInGame;
      Car userCar = gameState.AutoGameplayGetUserCar();
      if (null != userCar) {
        Vector2 userPos = userCar.GetPos();
        // The recorded position changes only once the car is 0.1 or farther from it, so slow
        // creeping counts as standing still until the total drift reaches 0.1.
        if (Vector2.Distance(userPos, m_InGameCarPos) < 0.1f) {
          m_InGameCarPosTimer += stepTimeSec;
          if (m_InGameCarPosTimer > 10.0f) {
            gameState.AutoGameplayForceToExitTheRace();
          }
        } else {
          m_InGameCarPos = userPos;
          m_InGameCarPosTimer = 0.0f;
        }
      }
    }
  }

  void SetCurrentGoal(E_CurrentGoal goal, float nextActionInterval = c_NextActionInterval) {
    m_CurrentGoal = goal;
    m_NextActionTimer = nextActionInterval;
  }

  /// <summary>
  /// Checks body, engine and tires in that order and reports the first whose next level exists and
  /// costs no more than the user's money. Index 0 of each cost list is the free base level, so body
  /// level 1 with costs [0, 500, 900] checks 900. With no selected car it returns false.
  /// </summary>
  bool IsCarUpgradePossible(out int upgradePartType) {
    CarPhysicsCreator.IniConfig carCfg = m_GameMode.GetUserStatus().GetSelectedCar();
    upgradePartType = 0;
    if (null != carCfg) {
      CarsBasicData.CarData carData = CarsBasicData.GetInstance().GetCarData(carCfg.m_CarFolder);
      int userMoney = m_GameMode.GetUserStatus().GetMoney();
      if (carData.m_Upgrades[0].Count > (carCfg.m_BodyUpgrade+1)) {
        int nextLevelCost = carData.m_Upgrades[0][carCfg.m_BodyUpgrade + 1];
        if (userMoney >= nextLevelCost) {
          upgradePartType = 0;
          return true;
        }
      }
      if (carData.m_Upgrades[1].Count > (carCfg.m_EngineUpgrade + 1)) {
        int nextLevelCost = carData.m_Upgrades[1][carCfg.m_EngineUpgrade + 1];
        if (userMoney >= nextLevelCost) {
          upgradePartType = 1;
          return true;
        }
      }
      if (carData.m_Upgrades[2].Count > (carCfg.m_TiresUpgrade + 1)) {
        int nextLevelCost = carData.m_Upgrades[2][carCfg.m_TiresUpgrade + 1];
        if (userMoney >= nextLevelCost) {
          upgradePartType = 2;
          return true;
        }
      }
      
    }
    return false;
  }
  
  /// <summary>
  /// Side button 2 is pressed from RaceInfo until the garage is reported; there the part button is
  /// pressed once, and buying follows on the next step.
  /// </summary>
  void NavigateToUpgradeCar() {
    if (null != m_MenuBase) {
      switch (m_MenuBase.GetAutoGameplayId()) {
      
        case E_MenuBaseId.RaceInfo:
          m_MenuBase.AutoPlayPressSideButton(2);
          break;

        case E_MenuBaseId.Garage:
          m_MenuBase.AutoPlayPressGeneralButton(m_UpgradePartType);
          SetCurrentGoal(E_CurrentGoal.BuyUpgrade);
          break;
      }
    }
  }

  /// <summary>
  /// Returning to NavigateToStartTheRace lets the upgrade check run again once RaceInfo is
  /// reported.
  /// </summary>
  void BuyUpgrade() {
    if (null != m_MenuBase) {
      switch (m_MenuBase.GetAutoGameplayId()) {
        case E_MenuBaseId.Garage:
          m_MenuBase.AutoPlayPressSideButton(2);
          SetCurrentGoal(E_CurrentGoal.NavigateToStartTheRace);
        break;
      }
    }
  }
}
