/*
 * Offers links to three social pages plus a continue button. Each link button opens its page
 * through Application.OpenURL and stays in this state. Continue or the back key returns to the
 * state the GameEvent was created from. Activate builds the buttons, the status bar and two
 * centred text lines, and Deactivate destroys them.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameStateMenu2VisitSocialSites : GameStates.State
{
	/// <summary>
	/// Supplies the way back through ActivateGameStateItWasCreatedFrom.
	/// </summary>
	GameEvent m_GameEvent;
	UserStatus m_UserStatus;

	MenuBase m_MenuBase;
	Menu2StatusBar m_StatusBar;
	GameObjectsHolder m_GoHolder;

	public
	GameStateMenu2VisitSocialSites(GameEvent gameEvent, UserStatus userStatus)
	{
		m_GameEvent = gameEvent;
		m_UserStatus = userStatus;
	}

	//---------------------------------------------------------------------

	//=============================
	// GameStates.State interface
	//=============================

	override public
	void Tick(float stepTimeSec)
	{
		if (InputWrapper.GetInstance().IsBackPressed()) {
			DoContinue();
		} else {
			m_StatusBar.Tick();

			switch (m_MenuBase.GetPressedButton()) {
			case 0: {
				// The mouse position is reset on both sides of the OpenURL call. The state remains
				// active after the page opens.
				m_MenuBase.ResetMousePos();
				Application.OpenURL("https://gplus.example/page");
				m_MenuBase.ResetMousePos();
				break;
			}
			case 1: {
				m_MenuBase.ResetMousePos();
				Application.OpenURL("https://facebook.example/page");
				m_MenuBase.ResetMousePos();
				break;
			}
			case 2: {
				m_MenuBase.ResetMousePos();
				Application.OpenURL("https://twitter.example/page");
				m_MenuBase.ResetMousePos();
				break;
			}
			case 3: {
				DoContinue();
				break;
			}
			// Button 10 and no press land here and do nothing.
			default: break;
			}
		}
	}

	override public
	void Activate()
	{
		List<MenuBase.SideButton> sideButtons = new List<MenuBase.SideButton>(1);
		float posY = 0.6f;
		float widthRatio = 4;
		sideButtons.Add(new MenuBase.SideButton(0, TextsDB.Get(283), true, posY, widthRatio, true, 1, false, GuiSounds.E_Sound.guiClick));
		// Each further link button moves by the default spacing and narrows by the default width
		// change, giving a staggered column.
		posY += MenuBase.c_SideButtonDefaultHeightSpacing;
		widthRatio -= MenuBase.c_SideButtonDefaultWidthChange;
		sideButtons.Add(new MenuBase.SideButton(1, TextsDB.Get(284), true, posY, widthRatio, true, 1, false, GuiSounds.E_Sound.guiClick));
		posY += MenuBase.c_SideButtonDefaultHeightSpacing;
		widthRatio -= MenuBase.c_SideButtonDefaultWidthChange;
		sideButtons.Add(new MenuBase.SideButton(2, TextsDB.Get(285), true, posY, widthRatio, true, 1, false, GuiSounds.E_Sound.guiClick));
		// Continue shares the third link's height and width but has the side flag false.
		sideButtons.Add(new MenuBase.SideButton(3, TextsDB.Get(101), false, posY, widthRatio, true, 1, false, GuiSounds.E_Sound.guiClick));
		sideButtons.Add(new MenuBase.SideButton(10, TextsDB.Get(282), false, 0.2f, 7, false, 1, false, GuiSounds.E_Sound.guiClick));

		m_MenuBase = new MenuBase(AutoGameplay.E_MenuBaseId.None, sideButtons);
		m_StatusBar = new Menu2StatusBar(m_UserStatus);

		m_GoHolder = new GameObjectsHolder(16);
		Vector2 fontScale;
		float fontHeight;
		Font usedFont = m_StatusBar.GetUsedFont(out fontScale, out fontHeight);

		Vector3 pos = new Vector3(0.5f, 0.4f, 0);
		m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(TextsDB.Get(286), Menu2Colors.ButtonDefault(), usedFont, fontScale, fontHeight, TextAlignment.Center, TextAnchor.MiddleCenter, pos));
		// The second line sits two font heights away, in normalised screen units.
		pos.y += 2 * fontHeight / Screen.height;
		m_GoHolder.Add(Menu2Helper.GetInstance().CreateText(TextsDB.Get(287), Menu2Colors.ButtonDefault(), usedFont, fontScale, fontHeight, TextAlignment.Center, TextAnchor.MiddleCenter, pos));
	}

	override public
	void Deactivate()
	{
		m_MenuBase.Destroy();
		m_MenuBase = null;

		GameObjectsHolder.Destroy(ref m_GoHolder);

		m_StatusBar.Destroy();
		m_StatusBar = null;
	}

	//---------------------------------------------------------------------

	void
	DoContinue()
	{
		// Used by both the continue button and the back key.
		m_GameEvent.ActivateGameStateItWasCreatedFrom();
	}
}
