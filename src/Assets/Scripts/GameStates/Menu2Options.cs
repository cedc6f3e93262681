/*
 * Shows an options menu with side buttons that switch the unit system, menu music volume, in-game
 * music volume and sound volume, plus three buttons that open external pages. Activate builds
 * every button with a label read from the current settings. When a setting button is pressed, Tick
 * changes that setting, then calls Deactivate and Activate so that the labels are rebuilt from the
 * new values. The back key and button 0 both run the back action supplied by the caller.
 */
using System.Collections.Generic;
using UnityEngine;
using static AutoGameplay;

public class GameStateMenu2Options : GameStates.State
 {
    UserStatus m_UserStatus;
    System.Action m_BackAction;
    MenuBase m_MenuBase;
    Menu2StatusBar m_StatusBar;

    public GameStateMenu2Options(UserStatus userStatus, System.Action backAction)
    {
        m_UserStatus = userStatus;
        m_BackAction = backAction;
    }

    public override void Tick(float stepTimeSec)
    {
        if (InputWrapper.GetInstance().IsBackPressed())
        {
            m_BackAction();
        }
        else
        {
            m_StatusBar.Tick();
            switch (m_MenuBase.GetPressedButton())
            {
                case 0:
                    m_BackAction();
                    break;
                case 1:
                    RegionSettings regionSettings = RegionSettings.GetInstance();
                    regionSettings.SwitchMetricImperialUnits();

                    // Labels are fixed when Activate creates the buttons, so the menu is torn down
                    // and rebuilt to show the new unit label.
                    Deactivate();
                    Activate();

                    break;
                case 2:
                    m_UserStatus.SwitchMenuMusicVolume();
                    // The new volume is pushed to the music player at once, not just stored in the
                    // user status.
                    MusicController.GetInstance().SetMusicVolume(MusicController.E_MusicType.Menus, m_UserStatus.GetMenuMusicVolume());

                    Deactivate();
                    Activate();
                    break;
                case 3:
                    m_UserStatus.SwitchIngameMusicVolume();
                    MusicController.GetInstance().SetMusicVolume(MusicController.E_MusicType.Ingame, m_UserStatus.GetIngameMusicVolume());

                    Deactivate();
                    Activate();
                    break;
                case 4:
                    m_UserStatus.ToogleSoundsVolume();

                    Deactivate();
                    Activate();
                    // The sound is played after the menu has been rebuilt, with the volume already
                    // toggled.
                    GuiSounds.GetInstance().Play(GuiSounds.E_Sound.guiChangeSoundVolume);
                    break;

                case 10:
                    // The mouse position is reset on both sides of OpenURL, before leaving for the
                    // external page and after coming back.
                    m_MenuBase.ResetMousePos();
                    Application.OpenURL("https://plus.google.com/u/0/000000000000000000000");
                    m_MenuBase.ResetMousePos();
                    break;
                case 11:
                    m_MenuBase.ResetMousePos();
                    Application.OpenURL("https://www.facebook.com/ExampleGameStudio");
                    m_MenuBase.ResetMousePos();
                    break;
                case 12:
                    m_MenuBase.ResetMousePos();
                    Application.OpenURL("https://twitter.com/ExampleGameStudio");
                    m_MenuBase.ResetMousePos();
                    break;
            }
        }
    }
    public override void Activate()
    {
        // Each next button moves one row down (Y minus spacing) and right by the width change. The
        // unit switch sits 1.3 rows below the back button. With spacing s and width change w, the
        // rows fall at 0.85, 0.85-1.3s, 0.85-2.3s, 0.85-3.3s and 0.85-4.3s.
        List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);
        float currentY = 0.85f;
        float currentX = 4.50f;

        sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(102), true, currentY, currentX));

        const float regionSwitchJump = 1.3f;
        currentY -= regionSwitchJump * MenuBase.c_SideButtonDefaultHeightSpacing;
        currentX += regionSwitchJump * MenuBase.c_SideButtonDefaultWidthChange;

        // The label depends on whether metric units are active now, so each rebuild shows the
        // current choice.
        MenuBase.SideButton metricSwitch = new MenuBase.SideButton(1, TextsDB.Get(RegionSettings.GetInstance().IsMetricUnits() ? 178 : 177), true, currentY, currentX);
        metricSwitch.m_BorderAllignedTxt = TextsDB.Get(176);
        sideButtons.Add(metricSwitch);

        currentY -= MenuBase.c_SideButtonDefaultHeightSpacing;
        currentX += MenuBase.c_SideButtonDefaultWidthChange;
        MenuBase.SideButton menuMusicSwitch = new MenuBase.SideButton(2, TextsDB.Get(GetSoundVolumeTextId(m_UserStatus.GetMenuMusicVolume())), true, currentY, currentX);
        menuMusicSwitch.m_BorderAllignedTxt = TextsDB.Get(179);
        sideButtons.Add(menuMusicSwitch);

        currentY -= MenuBase.c_SideButtonDefaultHeightSpacing;
        currentX += MenuBase.c_SideButtonDefaultWidthChange;
        MenuBase.SideButton ingameMusicSwitch = new MenuBase.SideButton(3, TextsDB.Get(GetSoundVolumeTextId(m_UserStatus.GetIngameMusicVolume())), true, currentY, currentX);
        ingameMusicSwitch.m_BorderAllignedTxt = TextsDB.Get(180);
        sideButtons.Add(ingameMusicSwitch);

        currentY -= MenuBase.c_SideButtonDefaultHeightSpacing;
        currentX += MenuBase.c_SideButtonDefaultWidthChange;
        MenuBase.SideButton soundVolumeSwitch = new MenuBase.SideButton(4, TextsDB.Get(GetSoundVolumeTextId(m_UserStatus.GetSoundsVolume())), true, currentY, currentX);
        soundVolumeSwitch.m_BorderAllignedTxt = TextsDB.Get(181);
        sideButtons.Add(soundVolumeSwitch);

        // The link buttons climb back up through the same rows in reverse: the first uses the
        // in-game music row (0.85-3.3s), the next the menu music row, and the last the unit row.
        // Their X keeps growing from the sound button's 4.5+4.3w.
        float infoStartY = currentY + MenuBase.c_SideButtonDefaultHeightSpacing;
        sideButtons.Add(new MenuBase.SideButton(10, TextsDB.Get(283), false, infoStartY, currentX));

        infoStartY += MenuBase.c_SideButtonDefaultHeightSpacing;
        currentX += MenuBase.c_SideButtonDefaultWidthChange;
        sideButtons.Add(new MenuBase.SideButton(11, TextsDB.Get(284), false, infoStartY, currentX));

        infoStartY += MenuBase.c_SideButtonDefaultHeightSpacing;
        currentX += MenuBase.c_SideButtonDefaultWidthChange;
        sideButtons.Add(new MenuBase.SideButton(12, TextsDB.Get(285), false, infoStartY, currentX));

        sideButtons.Add(new MenuBase.SideButton(99, TextsDB.Get(107), false, 0.2f, 5.0f, false, 1.0f, false));
        m_MenuBase = new MenuBase(E_MenuBaseId.None, sideButtons, null);

        m_StatusBar = new Menu2StatusBar(m_UserStatus);
    }

    /// <summary>
    /// Maps each of the four volume levels to a text ID for its label; any other value returns 0.
    /// </summary>
    int GetSoundVolumeTextId(UserStatus.E_SoundsVolume volume)
    {
        int volumeTextId = 0;
        switch (volume)
        {
            case UserStatus.E_SoundsVolume.OFF:
                volumeTextId = 98;
                break;
            case UserStatus.E_SoundsVolume.LOW:
                volumeTextId = 95;
                break;
            case UserStatus.E_SoundsVolume.MID:
                volumeTextId = 96;
                break;
            case UserStatus.E_SoundsVolume.HIGH:
                volumeTextId = 97;
                break;
        }
        return volumeTextId;
    }

    /// <summary>
    /// Activate must run before this, because Deactivate uses both members without a null check;
    /// Tick's rebuilds always pair the two calls.
    /// </summary>
    public override void Deactivate()
    {
        m_MenuBase.Destroy();
        m_MenuBase = null;

        m_StatusBar.Destroy();
        m_StatusBar = null;
    }
}
