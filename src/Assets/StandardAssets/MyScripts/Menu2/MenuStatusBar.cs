using UnityEngine;

public class MenuStatusBar
{
    UserStatus m_UserStatus;
    CarPhysicsCreator.IniConfig m_SelectedCarCheck;
    string m_SelectedCarName;
    public const int c_StatusBarHeightPix = 48;
    
    public MenuStatusBar(UserStatus userStatus)
    {
        m_UserStatus = userStatus;
        OnChange();
    }
    public void OnMyGUI()
    {
        // The car name is cached and read again only when GetSelectedCar returns a value unequal
        // to the one OnChange stored.
        if (m_SelectedCarCheck != m_UserStatus.GetSelectedCar())
        {
            OnChange();
        }

        Color color;
        string text = "Car: " + m_SelectedCarName + "   $" + m_UserStatus.GetMoney() + "   Exp:" + m_UserStatus.GetExp() + "   " + 
            OnlineUserStatusHolder.GetInstance().GetOnlineStatusInfo(out color);
        Rect rect = new Rect(0.0f, ScreenInfo.height - c_StatusBarHeightPix, ScreenInfo.width, c_StatusBarHeightPix);
        GUIStyle style = new GUIStyle(GUI.skin.label);
        style.alignment = TextAnchor.MiddleCenter;
        GUI.Label(rect, text, style);
    }
    public void OnChange()
    {
        m_SelectedCarCheck = m_UserStatus.GetSelectedCar();
        m_SelectedCarName = m_UserStatus.GetSelectedCarName();
    }
}
