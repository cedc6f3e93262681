/*
 * Asks whether to quit the game. Back or the first side button returns through m_BackAction, and
 * the second side button starts a short countdown after which the application quits.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GameStateMenu2ExitGame : GameStates.State
{
    private UserStatus m_UserStatus;
    private Action m_BackAction;

    private MenuBase m_MenuBase;
    private Menu2StatusBar m_StatusBar;

    /// <summary>
    /// Ticks left before quitting; 0 means no quit is pending.
    /// </summary>
    private int m_DoGameExit;

    public GameStateMenu2ExitGame(UserStatus userStatus, Action backAction)
    {
        m_UserStatus = userStatus;
        m_BackAction = backAction;
    }

    public override void Tick(float stepTimeSec)
    {
        if (InputWrapper.GetInstance().IsBackPressed())
        {
            m_BackAction();
            return;
        }

        m_StatusBar.Tick();

        int butIt = m_MenuBase.GetPressedButton(0.02f);
        switch (butIt)
        {
            case 0:
                {
                    m_BackAction();
                    return;
                }
            case 1:
                {
                    m_MenuBase.ResetMousePos();
                    // The quit waits for three more ticks without a press, counting 3, 2, 1, 0 and
                    // quitting on the third; pressing again restarts the countdown at 3.
                    m_DoGameExit = 3;
                    break;
                }
            default:
                {
                    if (m_DoGameExit > 0)
                    {
                        m_DoGameExit--;
                        if (m_DoGameExit == 0)
                        {
                            Application.Quit();
                        }
                    }
                    break;
                }
        }
    }

    public override void Activate()
    {
        List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);

        sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(102), true, 0.85f, 4.0f));
        sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get(175), false, 0.85f, 4.0f));
        // Button 2 is the caption.
        sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(104), false, 0.2f, 7.0f, false));

        m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons);

        m_StatusBar = new Menu2StatusBar(m_UserStatus);
    }

    public override void Deactivate()
    {
        m_MenuBase.Destroy(); m_MenuBase = null;
        m_StatusBar.Destroy(); m_StatusBar = null;
    }
}
