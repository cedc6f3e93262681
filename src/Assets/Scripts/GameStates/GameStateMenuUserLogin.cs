/*
 * Collects a user name and password, sends the hashed password to the online service for
 * validation or account creation, and on success stores the credentials and runs the login action.
 * The saved name, hash and lock flag are loaded at construction; a locked name can't be edited.
 * OnMyGUI issues the request and Tick polls it each frame, clearing it once an answer arrives.
 * While a request is pending the input fields and login button are disabled. In the offline build
 * an extra button stores only the name and runs the supplied offline action.
 */
using UnityEngine;

public class GameStateMenuUserLogin : GameStates.State
{
    public GameStateMenuUserLogin(UserStatus userStatus, System.Action onLoginAction, GameStates.ButtonSpecs notOnlineButton)
    {
        m_UserStatus = userStatus;
        m_OnLoginAction = onLoginAction;
        m_NotOnlineButton = notOnlineButton;
        m_StatusBar = new MenuStatusBar(userStatus);
        m_ButtonsPos = new MenuButtonsPos(0.01f, 0.01f,
                                          /*num rows*/4,
                                          /*col widths*/4);
        // fill up from user status
        m_UserStatus.GetUserNamePassword(out m_UserName, out m_PasswordMD5, out m_NameLocked);
    }
#region GameStates.State
    public override void Tick(float stepTimeSec)
    {
        // during login state
        if (m_ValidateUserResult != null &&
            m_ValidateUserResult.GetState() != OnlineSystems.E_StateValidateUser.InProgress)
        {
            // Reached only once the request leaves InProgress; both a validation and a newly
            // created account count as success.
            switch (m_ValidateUserResult.GetState())
            {
            case OnlineSystems.E_StateValidateUser.NewUserCreated:
            case OnlineSystems.E_StateValidateUser.Validated:
                m_UserStatus.SetUserNamePassword(/*isOnline*/true, m_UserName, m_PasswordMD5);
                m_UserStatus.DoSave();
                OnlineUserStatusHolder.GetInstance().ValidatedOnline();
                m_OnLoginAction();
                break;
            case OnlineSystems.E_StateValidateUser.Failed:
                m_VerifyInfo = "Invalid password";
                break;
            default:
                m_VerifyInfo = "Server connection failed.";
                break;
            }
            // Clearing the request re-enables the fields and button in OnMyGUI and lets a new
            // attempt start.
            m_ValidateUserResult = null; // for next login
        }
    }

    public override void OnMyGUI()
    {
        m_StatusBar.OnMyGUI();

        Rect rect = m_ButtonsPos.GetButtonRect(0, 0);
        rect.width = 0.5f * rect.width;                        // left half width
        Rect userButton = m_ButtonsPos.GetButtonRect(3, 0);
        userButton.xMin = userButton.xMin + 0.5f * userButton.width; //  right half width
        // The title label runs from the middle of cell (0, 0) to the middle of cell (3, 0).
        Rect textRect = new Rect(rect.xMax, rect.yMin, userButton.xMin - rect.xMax, rect.height);

        GUIStyle loginStyle = new GUIStyle(GUI.skin.label);
        loginStyle.alignment = TextAnchor.MiddleCenter;
        FontsManager.GetInstance().SetFontToStyle(0.7f * textRect.height, loginStyle);

        GUI.Label(textRect, m_NameLocked ? registry.gui.login : registry.gui.createUser, loginStyle);

        // user name
        float heightMultpiplier = 0.6f; // default is a bit high
        rect = m_ButtonsPos.GetButtonRect(1, 1);
        Font textFont = FontsManager.GetInstance().GetFont(0.5f * rect.height);
        rect.height *= heightMultpiplier;
        GUIStyle textStyle = new GUIStyle(GUI.skin.label);
        textStyle.font = textFont;
        textStyle.alignment = TextAnchor.MiddleRight;
        GUI.Label(rect, registry.gui.yourName, textStyle);
        // The name can't be edited once locked or while a request is pending. The name field keeps
        // at most 10 characters and the password field at most 20.
        GUI.enabled = !m_NameLocked && (m_ValidateUserResult == null);
        userButton = m_ButtonsPos.GetButtonRect(2, 1);
        userButton.height *= heightMultpiplier;
        textStyle = new GUIStyle(GUI.skin.textField);
        textStyle.font = textFont;
        textStyle.alignment = TextAnchor.MiddleLeft;
        m_UserName = GUI.TextField(userButton, m_UserName, 10, textStyle);
        GUI.enabled = true;

        // password
        rect = m_ButtonsPos.GetButtonRect(1, 2);
        rect.height *= heightMultpiplier;
        textStyle = new GUIStyle(GUI.skin.label);
        textStyle.font = textFont;
        textStyle.alignment = TextAnchor.MiddleRight;
        GUI.Label(rect, registry.gui.password, textStyle);
        GUI.enabled = (m_ValidateUserResult == null);
        userButton = m_ButtonsPos.GetButtonRect(2, 2);
        userButton.height *= heightMultpiplier;
        textStyle = new GUIStyle(GUI.skin.textField);
        textStyle.font = textFont;
        textStyle.alignment = TextAnchor.MiddleLeft;
        m_PasswordSelection = GUI.TextField(userButton, m_PasswordSelection, 20, textStyle);
        userButton = m_ButtonsPos.GetButtonRect(2, 3);
        userButton.height *= heightMultpiplier;
        if (GUI.Button(userButton, m_NameLocked ? registry.gui.login : registry.gui.createUser))
        {
            if (VerifyUsernameAndPassword())
            {
                // Only the MD5 hash of the typed password is sent and kept; the plain text stays
                // in m_PasswordSelection.
                m_PasswordMD5 = UserStatus.GetMD5(m_PasswordSelection);
                m_VerifyInfo = registry.gh.t_connectingToServer;
                // request server to validate
                m_ValidateUserResult = OnlineSystems.GetInstance().ValidateUser(m_UserName, m_PasswordMD5);
            }
        }
        GUI.enabled = true;

        // not-online version
        if (main.GetVersion() == main.E_Version.Offline)
        {
            // The offline path checks the same length rules, but it stores an empty password and
            // marks the user as not online.
            userButton = m_ButtonsPos.GetButtonRect(1, 3);
            userButton.height *= heightMultpiplier;
            if (GUI.Button(userButton, m_NotOnlineButton.m_Info) && VerifyUsernameAndPassword())
            {
                m_UserStatus.SetUserNamePassword(/*isOnline*/false, m_UserName, string.Empty); // not important
                m_NotOnlineButton.m_ToExecute.Invoke();
            }
        }
        // bottom info
        userButton.y += 120f;
        // The message line sits 120 pixels below the last button placed in row 3 of the grid.
        userButton.width = 500f;
        GUI.Label(userButton, m_VerifyInfo);
    }
    public override void Deactivate()
    {
    }
#endregion // GameStates.State
    // ---- implementation details ----------------------------------------
    private bool VerifyUsernameAndPassword()
    {
        // The name is checked first, so when both are too short only the name error shows; e.g.
        // the name "abc" fails and "abcd" passes. Success clears any earlier message.
        if (m_UserName.Length < 4)
        {
            m_VerifyInfo = registry.gh.t_errUserNameTooShort;
            return false;
        }
        if (m_PasswordSelection.Length < 4)
        {
            m_VerifyInfo = registry.gh.t_errPasswordTooShort;
            return false;
        }
        m_VerifyInfo = string.Empty;
        return true;
    }

    private UserStatus m_UserStatus;
    private System.Action m_OnLoginAction;
    private string m_UserName = string.Empty;
    private string m_PasswordSelection = string.Empty;
    private string m_PasswordMD5 = string.Empty;
    private GameStates.ButtonSpecs m_NotOnlineButton;
    private string m_VerifyInfo = string.Empty;
    private bool m_NameLocked; // if true -> done login (can't change login)
    private OnlineSystems.I_ValidateUserResult m_ValidateUserResult = null;
    private MenuButtonsPos m_ButtonsPos;
    private MenuStatusBar m_StatusBar;
}
