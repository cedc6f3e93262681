/*
 * Checks whether this build may play online before race selection opens. Activate builds the menu,
 * starts fetching a build-info XML from a web URL and shows a waiting message. Tick then polls
 * that request every step. If the first source gives no data or an internal error, Tick retries
 * once through OnlineSystems.GetXML, then shows an error, a mismatch message with an extra update
 * button, or a success message. After success, a 1.5 second countdown runs in Tick before the
 * state switches to GameStateMenu2RaceSelection with the same mode, back action and offline flag.
 */
using System.Collections.Generic;
using System.Xml;
using UnityEngine;
using static AutoGameplay;

public class GameStateMenu2OnlineVersionCheck : GameStates.State
{
    System.Action m_BackAction;
    GameMode m_GameMode;
    bool m_IsOfflineRaceSelection;

    GameObjectCouple m_InfoText;

    MenuBase m_MenuBase;
    Menu2StatusBar m_StatusBar;

    /// <summary>
    /// True while the second source is still untried; after one fallback, or once it is used up,
    /// the next failure shows the error text.
    /// </summary>
    bool m_TryGetXMLFromGAE;

    const float c_VersionOkLiveTimeLimit = 1.5f;
    /// <summary>
    /// Negative means no countdown is running; Tick counts down only while the value is above zero.
    /// </summary>
    float m_VersionOkTimer = -1.0f;

    /// <summary>
    /// Pending build-info request; it is set to null once a result is handled, so each result is
    /// acted on only once.
    /// </summary>
    OnlineSystems.I_GetXMLResult m_GetLatestBuildXML;
    public GameStateMenu2OnlineVersionCheck(GameMode gameMode, System.Action backAction, bool isOfflineRaceSelection)
    {
        m_GameMode = gameMode;
        m_BackAction = backAction;
        m_IsOfflineRaceSelection = isOfflineRaceSelection;
    }


    /// <summary>
    /// Returns true only when the request is Done, the XML holds exactly one LatestBuild element
    /// and its requiredForOnline attribute is not above this build's ID. For example, a required
    /// 120 with build 125 passes, and a required 130 fails.
    /// </summary>
    public static bool IsVersionForOnlineOk(OnlineSystems.I_GetXMLResult buildXML)
    {
        if (buildXML.GetState() == OnlineSystems.E_StateGetXML.Done)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Without a resolver, LoadXml does not fetch external entities or DTDs named in the
            // downloaded text.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(buildXML.GetXML());

            XmlNodeList listOfBuildInfos = xmlDoc.GetElementsByTagName("LatestBuild");
            if (listOfBuildInfos.Count == 1)
            {
                int requiredForOnline;
                XmlHelper.GetValueOfAttribute(listOfBuildInfos[0], "requiredForOnline", out requiredForOnline);

                return requiredForOnline <= main.GetBuildID();  
            }
        }
        return false;
    }

    public override void Tick(float stepTimeSec)
    {
        // With a limit of 1.5 and steps of 1/60 s, the switch happens on about the 90th tick after
        // success. The return keeps the state from ticking its own widgets after it has been
        // replaced.
        if (m_VersionOkTimer > 0.0f)
        {
            m_VersionOkTimer -= stepTimeSec;
            if (m_VersionOkTimer <= 0.0f)
            {
                GetGameStates().SwitchTo(new GameStateMenu2RaceSelection(m_GameMode, m_BackAction, m_IsOfflineRaceSelection));
                return;
            }
        }
        if(InputWrapper.GetInstance().IsBackPressed())
        {
            m_BackAction();
        }
        else
        {
            m_StatusBar.Tick();
            switch(m_MenuBase.GetPressedButton())
            {
                case 0:
                    m_BackAction();
                    return;
                case 1:
                    // Button 1 exists only after a version mismatch, when Tick adds it in the Done
                    // branch below.
                    Application.OpenURL("market://details?id=com.gamestudio.game");
                    m_MenuBase.ResetMousePos();
                    return;
            }

            if (m_GetLatestBuildXML != null)
            {
                switch (m_GetLatestBuildXML.GetState())
                {
                    case OnlineSystems.E_StateGetXML.InProgress:
                        break;
                    case OnlineSystems.E_StateGetXML.NoData:
                    case OnlineSystems.E_StateGetXML.InternalError:

                        if (m_TryGetXMLFromGAE)
                        {
                            m_TryGetXMLFromGAE = false;
                            m_GetLatestBuildXML = OnlineSystems.GetInstance().GetXML("latest_build_id");
                        }
                        else
                        {
                            m_GetLatestBuildXML = null;
                            SetInfoText(TextsDB.Get(132), Menu2Colors.Error());
                        }
                        break;

                    case OnlineSystems.E_StateGetXML.Done:

                        // The request is tested again inside IsVersionForOnlineOk, which here sees
                        // Done and goes on to parse the XML.
                        if (IsVersionForOnlineOk(m_GetLatestBuildXML))
                        {
                            m_VersionOkTimer = c_VersionOkLiveTimeLimit;
                            SetInfoText(TextsDB.Get(272), Menu2Colors.OnlineConnected());
                        }
                        else
                        {
                            const float updateButtonY = 0.85f;
                            const float updateButtonWidthRatio = 5.0f;

                            m_MenuBase.AddSideButton(new MenuBase.SideButton(1, TextsDB.Get(114), false, updateButtonY, updateButtonWidthRatio));
                            SetInfoText(TextsDB.Get(271), Menu2Colors.Error());
                        }
                        m_GetLatestBuildXML = null;
                        break;
                }
            }
        }
    }
    public override void Activate()
    {
        List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);
        sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(102), true, 0.85f, 5.0f));

        sideButtons.Add(new MenuBase.SideButton(10, TextsDB.Get(270), false, 0.2f, 7.0f, false));
        m_MenuBase = new MenuBase(E_MenuBaseId.None, sideButtons, null);

        // The status bar must exist before SetInfoText below, because SetInfoText takes its font
        // from m_StatusBar.
        m_StatusBar = new Menu2StatusBar(m_GameMode.GetUserStatus());

        m_TryGetXMLFromGAE = true;
        m_GetLatestBuildXML = OnlineSystems.GetInstance().GetXMLFromUrl("http://www.gamestudio.example/gamedata/latest_build_id.xml");

        SetInfoText(TextsDB.Get(131), Menu2Colors.ButtonDefault());
    }

    public override void Deactivate()
    {
        m_MenuBase.Destroy();
        m_MenuBase = null;

        GameObjectCouple.Destroy(ref m_InfoText);

        m_StatusBar.Destroy();
        m_StatusBar = null;
    }

    /// <summary>
    /// Destroys the previous message first, so only one info text exists at a time, always centred
    /// at the same screen position.
    /// </summary>
    void SetInfoText(string info, Color color)
    {
        GameObjectCouple.Destroy(ref m_InfoText);
        Vector3 textPos = new Vector3(0.5f, 0.7f, 0.0f);

        Vector2 fontScale;
        float fontHeight;
        Font font = m_StatusBar.GetUsedFont(out fontScale, out fontHeight);
        m_InfoText = Menu2Helper.GetInstance().CreateText(info, color, font, fontScale, fontHeight, TextAlignment.Center, TextAnchor.MiddleCenter, textPos);
    }
}
